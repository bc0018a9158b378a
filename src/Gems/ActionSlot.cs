// The game action a technique or spell gem takes over; None, the default, takes over none.
namespace PassiveTree.Gems
{
	/// <summary>
	/// SkillButtons keeps one route per value, in an array of eight, so the values stay below
	/// eight.
	/// </summary>
	public enum ActionSlot { None, Attack, AltAttack, Block, BlockAlt, BlockSprint, HotbarKey }
}
