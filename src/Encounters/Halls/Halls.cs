/*
 * Declares the halls' plain enums: bonuses, hazards, payout timings, sources, themes and trials.
 * Each enum is numbered from 0 in the order its members are written.
 */
namespace PassiveTree.Encounters.Halls
{
	public enum Bonus
	{
		/// <summary>
		/// There are 39 members, HunterShare = 0 through KeepOnDeath = 38. Adding one anywhere but
		/// the end shifts every later value.
		/// </summary>
		HunterShare, HunterEye, FullCoffers, JarlLegacy, OpenStores, AncestorLamps, CarverGift, FallenArms, ForgottenArmour, SagaSign, SagaLegacy, BarrowGold, FallenCoin, VaultVein, DeepAlloy, UntouchedStores, HiddenStores, ForgottenWorth, SeekerShare, SeafarerTrail, PromiseRoom, PromiseFloor, PromiseHalls, KeyPerRoom, EliteKeys, KeyBronzeUp, KeySilverUp, KeySaver, VaultMore, VaultRarity, VaultUnique, ChestRune, KillGear, VaultMap, FinalSocket, TreasuryUnique, TreasuryOpenGate, LastFloorDouble, KeepOnDeath
	}

	public enum Hazard
	{
		/// <summary>
		/// There are twelve members, StoneFlesh = 0 through ChasingFire = 11.
		/// </summary>
		StoneFlesh, GrimOath, SwiftShadows, BarrowGuard, RotGround, StoneTeeth, SleepingEmbers, WinterBreath, VaultWrath, AshRemains, StormRunes, ChasingFire
	}

	/// <summary>
	/// Always is 0, so a PayAt that is never set reads as Always.
	/// </summary>
	public enum PayAt { Always, Room, Floor, Halls, Death }

	public enum Source { Kills, Chests, Racks, Breakables, Veins, Gold, Lobby }

	public enum Theme { Meadows, Forest, Swamp, Mountain, Plains, Mist, Ash, North }

	public enum Trial
	{
		Watch, Seals, Embers, Bowls, Gatekeeper, Hearths, Relic, Rift, Hunt, Boss, Treasury, Altars, Monolith, Blight, Talk
	}
}
