/*
 * Declares the API's shared enums and one interface, IStorageProvider, through which an item in a
 * named cell is read, put or taken out for a player.
 */
namespace Selnotix.Api
{
	public enum AffixPlace { Prefix, Suffix, Unique, Reflected, Rolled, Craftable }

	public enum CellKind { Armour, Belt, Quiver, Trinket, Utility, Food, Potion, Arrow, Tool, Purse, Key, Ring, Siege }

	public enum CustomNodeKind { Start, Small, Notable, Keystone }

	/// <summary>
	/// Cells are addressed by string, not by the CellKind enum.
	/// </summary>
	public interface IStorageProvider
	{
		string Id { get; }
		int Contract { get; }
		ItemDrop.ItemData ItemIn(Player player, string cell);
		bool Put(Player player, string cell, ItemDrop.ItemData item);
		bool TakeOut(Player player, string cell);
	}

	/// <summary>
	/// Common is 0, and the values rise through Legendary = 4.
	/// </summary>
	public enum Rarity { Common, Magic, Rare, Unique, Legendary }

	public enum XpKind { Combat, Kills, Crafting, Gathering, Mining, Building, Travel, Map }
}
