using System;

namespace PassiveTree.Gems
{
	/// <summary>
	/// The default value of a field of this type is Working, the first member.
	/// </summary>
	public enum NodeState { Working, Idle, Off, Suspended, Incompatible, OverCapacity }

	public enum Role { Trigger, Effect, Support, Aura }

	/// <summary>
	/// Flag values double each step, from 1 up to Spell = 16777216 (1 &lt;&lt; 24). They stay
	/// within int, and a gem can carry any combination.
	/// </summary>
	[Flags]
	public enum Tag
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
		Spell = 16777216
	}
}
