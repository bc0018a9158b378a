using System;

namespace PassiveTree.Gems
{
	/// <summary>
	/// The default value of a field of this type is Working, the first member.
	/// </summary>
	public enum NodeState { Working, Idle, Off, Suspended, Incompatible, OverCapacity }

	public enum Role { Trigger, Effect, Support, Aura, Gift, Technique, Meta, None, Hidden, Filter }

	/// <summary>What a trigger's stamina cost is paid by; None, the default, pays none.</summary>
	public enum PaidBy { None, Attack, Block, Custom }

	/// <summary>Which radius a gem's card names; Auto, the default, lets the card choose.</summary>
	public enum RadiusKind { Auto, Area, Blast, Zone, Aura }

	/// <summary>
	/// Flag values double each step, from 1 up to Meta = 549755813888 (1 &lt;&lt; 39), so the
	/// enum is a long, and a gem can carry any combination.
	/// </summary>
	[Flags]
	public enum Tag : long
	{
		None = 0,
		Damage = 1,
		Hit = 2,
		Area = 4,
		Projectile = 8,
		Chain = 16,
		Duration = 32,
		Ailment = 64,
		Minion = 128,
		Knockback = 256,
		BuffAura = 512,
		Lightning = 1024,
		Fire = 2048,
		Cold = 4096,
		Physical = 8192,
		Poison = 16384,
		Curse = 32768,
		Heal = 65536,
		Retaliation = 131072,
		Periodic = 262144,
		Spirit = 524288,
		Attack = 1048576,
		Block = 2097152,
		Kill = 4194304,
		Aura = 8388608,
		Spell = 16777216,
		Construct = 33554432,
		SelfHarm = 67108864,
		MetaSpell = 134217728,
		Channeling = 268435456,
		Ethereal = 536870912,
		Link = 1073741824,
		Movement = 2147483648,
		Triggered = 4294967296,
		Melee = 8589934592,
		Raven = 17179869184,
		Transformation = 34359738368,
		Slam = 68719476736,
		Strike = 137438953472,
		Wave = 274877906944,
		Meta = 549755813888
	}
}
