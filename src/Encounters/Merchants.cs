/*
 * Runs merchant trades as a request and answer exchange between each client and the server's copy
 * of a merchant object. A client calls Send with an operation and a nonce. OnAsk on the server
 * checks the request, records accepted orders as Entry rows in a ledger string on the merchant's
 * ZDO, adjusts the purse and the finds stock, and Reply returns the result to OnAnswer, which runs
 * the callback waiting under that nonce and operation. Deliver then takes the buyer's coins,
 * unpacks or rolls the item, and sends Done or Cancel so the server drops the entry. Delivered
 * nonces and overflow items live in the player's custom data, and a Player.Update patch saves the
 * profile soon after a change and retries pending items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // Travelling merchants: gambles on a kind of item, a stall of finds and buying gear back. Every
    // order is decided on the server and kept in the merchant's ledger; coins are only taken once the
    // server has taken the order, because the server can say no.
    public static class Merchants
    {
        /// <summary>
        /// ZDO string key for the ledger: entries encoded by Entry.Encode and joined with ';'.
        /// Ledger parses the whole string and SaveLedger rewrites it whole, so each change reads
        /// and writes every entry.
        /// </summary>
        public const string LedgerKey = "pt.merch.ledger";

        /// <summary>
        /// Result codes carried in every answer. Gone means the merchant object is missing, a
        /// find's period or slot no longer matches, or a stock offer was refused. NoFunds means a
        /// sale would exceed the purse.
        /// </summary>
        public enum Code { Ok, Gone, Error, NoFunds, Timeout }

        /// <summary>
        /// Ask and Answer are the routed RPC names. registered remembers which ZRoutedRpc instance
        /// already has the handlers, so Register adds them once per instance and again when a new
        /// instance appears.
        /// </summary>
        private const string Ask = "PoV_MerchAsk";
        private const string Answer = "PoV_MerchAnswer";
        private static ZRoutedRpc registered;

        /// <summary>
        /// PurseKey holds the coins the merchant can still pay for bought-back gear, and
        /// PursePeriodKey holds the purse period it was last refilled for. DoneKey and PendingKey
        /// are keys in the player's custom data, not on the ZDO.
        /// </summary>
        public const string PurseKey = "pt.merch.purse";
        public const string PursePeriodKey = "pt.merch.pursep";
        private const string DoneKey = "pt.merch.done";
        private const string PendingKey = "pt.merch.pending";

        /// <summary>
        /// Written into the encoded entry as its int value, so these numbers must stay fixed for
        /// saved ledgers to decode to the same kind.
        /// </summary>
        public enum Kind { Gamble = 1, Find = 2, Sale = 3 }

        /// <summary>
        /// Sent as an int in every request and answer, and part of the waiting-callback key, so
        /// client and server must agree on these values.
        /// </summary>
        public enum Op { Gamble = 1, Find = 2, Stock = 3, Done = 4, Cancel = 5, Owed = 6, Sell = 7, TopUp = 8, Purse = 9 }

        // One kind per item shape, so the price knows what kind of thing it prices.
        public enum Cat
        {
            /// <summary>
            /// Order matters. GroupOf compares by position, CatOf returns the first kind that fits
            /// in this order, and Entry.Cat stores the index into Cats. Inserting or moving a value
            /// therefore changes prices and what saved gamble entries roll.
            /// </summary>
            Sword, Axe, Club, Spear, Atgeir, Knife, Bow, Crossbow, Staff,
            Shield, Helmet, Chest, Legs, Cape, Belt, Ring, Trinket
        }

        /// <summary>
        /// Every Cat in declaration order. An entry's Cat field indexes this array, and ItemOf
        /// clamps that index into its range.
        /// </summary>
        public static readonly Cat[] Cats = (Cat[])Enum.GetValues(typeof(Cat));
        private enum Group { Weapon, Shield, Armour, Jewel }
        /// <summary>
        /// Example: Bow is at or before Staff, so it is a Weapon. Legs is after Shield and at or
        /// before Cape, so it is Armour. Ring falls through to Jewel.
        /// </summary>
        private static Group GroupOf(Cat c) =>
            c <= Cat.Staff ? Group.Weapon : c == Cat.Shield ? Group.Shield : c <= Cat.Cape ? Group.Armour : Group.Jewel;

        /// <summary>
        /// Returns the prefab's shared item data, or null when the object, its ItemDrop or the item
        /// data is missing. Fits treats null as fitting no kind.
        /// </summary>
        private static ItemDrop.ItemData.SharedData S(GameObject g) =>
            g != null ? g.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;

        /// <summary>
        /// Accepts one-handed, two-handed, left-hand two-handed and bow item types. The weapon
        /// kinds then tell these apart by skill, so a crossbow or staff counts only when it also
        /// has one of these item types.
        /// </summary>
        private static bool Hand(ItemDrop.ItemData.ItemType t) =>
            t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow;

        // Whether an item prefab belongs to the kind.
        public static bool Fits(Cat c, GameObject g)
        {
            var shared = S(g);
            if (shared == null) return false;
            var type = shared.m_itemType;
            var skill = shared.m_skillType;
            // Rings are recognised by prefab name in the ring list, not by item type, so Ring
            // needs no type check and Belt can exclude every ring.
            bool ring = Rings.Find(g.name) != null;
            switch (c)
            {
                case Cat.Sword: return Hand(type) && skill == Skills.SkillType.Swords;
                case Cat.Axe: return Hand(type) && skill == Skills.SkillType.Axes;
                case Cat.Club: return Hand(type) && skill == Skills.SkillType.Clubs;
                case Cat.Spear: return Hand(type) && skill == Skills.SkillType.Spears;
                case Cat.Atgeir: return Hand(type) && skill == Skills.SkillType.Polearms;
                case Cat.Knife: return Hand(type) && skill == Skills.SkillType.Knives;
                case Cat.Bow: return Hand(type) && skill == Skills.SkillType.Bows;
                case Cat.Crossbow: return Hand(type) && skill == Skills.SkillType.Crossbows;
                // Staff covers both the elemental and the blood magic skill.
                case Cat.Staff: return Hand(type) && (skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic);
                case Cat.Shield: return type == ItemDrop.ItemData.ItemType.Shield;
                case Cat.Helmet: return type == ItemDrop.ItemData.ItemType.Helmet;
                case Cat.Chest: return type == ItemDrop.ItemData.ItemType.Chest;
                case Cat.Legs: return type == ItemDrop.ItemData.ItemType.Legs;
                case Cat.Cape: return type == ItemDrop.ItemData.ItemType.Shoulder;
                // A belt is any non-ring whose name is in the belt list, or the literal
                // BeltStrength prefab.
                case Cat.Belt: return !ring && (Belts.Find(g.name) != null || g.name == "BeltStrength");
                case Cat.Ring: return ring;
                // Trinket is the fallthrough: any item of trinket type. Because CatOf tries kinds
                // in order, a trinket-type item that is in the ring or belt list is reported as
                // Ring or Belt first.
                default: return type == ItemDrop.ItemData.ItemType.Trinket;
            }
        }

        // The first kind the prefab fits, or null.
        public static Cat? CatOf(GameObject g)
        {
            // The first match in Cats order wins, so an item that fits several kinds takes the
            // earliest. For example, a trinket-type item in the belt list comes back as Belt.
            foreach (var c in Cats)
                if (Fits(c, g)) return c;
            return null;
        }

        /// <summary>
        /// Display text for a kind: a localisation id with an English fallback. The default branch
        /// supplies the Trinket text.
        /// </summary>
        public static string CatName(Cat c)
        {
            switch (c)
            {
                case Cat.Sword: return L.Id("enc.merch.cat.sword", "Random Sword");
                case Cat.Axe: return L.Id("enc.merch.cat.axe", "Random Axe");
                case Cat.Club: return L.Id("enc.merch.cat.club", "Random Club");
                case Cat.Spear: return L.Id("enc.merch.cat.spear", "Random Spear");
                case Cat.Atgeir: return L.Id("enc.merch.cat.atgeir", "Random Atgeir");
                case Cat.Knife: return L.Id("enc.merch.cat.knife", "Random Knife");
                case Cat.Bow: return L.Id("enc.merch.cat.bow", "Random Bow");
                case Cat.Crossbow: return L.Id("enc.merch.cat.crossbow", "Random Crossbow");
                case Cat.Staff: return L.Id("enc.merch.cat.staff", "Random Staff");
                case Cat.Shield: return L.Id("enc.merch.cat.shield", "Random Shield");
                case Cat.Helmet: return L.Id("enc.merch.cat.helmet", "Random Helmet");
                case Cat.Chest: return L.Id("enc.merch.cat.chest", "Random Chest Armour");
                case Cat.Legs: return L.Id("enc.merch.cat.legs", "Random Leg Armour");
                case Cat.Cape: return L.Id("enc.merch.cat.cape", "Random Cape");
                case Cat.Belt: return L.Id("enc.merch.cat.belt", "Random Belt");
                case Cat.Ring: return L.Id("enc.merch.cat.ring", "Random Ring");
                default: return L.Id("enc.merch.cat.trinket", "Random Trinket");
            }
        }

        // Merchant knobs, read through [Tunables].
        internal static readonly Tunables.Knob[] Knobs =
        {
            new Tunables.Knob("ragn.cell", Stat.ItemQuantityPct, "Ragn: one stall at most in a square of this many zones a side", 10f, false, "zones"),
            new Tunables.Knob("ragn.chance", Stat.ItemQuantityPct, "Ragn: chance that a square has a stall", 0.25f, false, ""),
            new Tunables.Knob("ragn.discover", Stat.ItemQuantityPct, "Ragn: discovery distance of the map mark", 300f, false, "m"),
            new Tunables.Knob("ragn.common", Stat.ItemQuantityPct, "Ragn: weight of a common item", 0.5f, false, ""),
            new Tunables.Knob("ragn.magic", Stat.ItemQuantityPct, "Ragn: weight of a magic item", 0.35f, false, ""),
            new Tunables.Knob("ragn.rare", Stat.ItemQuantityPct, "Ragn: weight of a rare item", 0.145f, false, ""),
            new Tunables.Knob("ragn.unique", Stat.ItemQuantityPct, "Ragn: weight of a unique item (to Rare when the kind has none)", 0.005f, false, ""),

            // The prices and what they are paid in.
            new Tunables.Knob("merch.price.weapon", Stat.ItemQuantityPct, "Merchants: base price of a weapon", 80f, false, "coins"),
            new Tunables.Knob("merch.price.shield", Stat.ItemQuantityPct, "Merchants: base price of a shield", 70f, false, "coins"),
            new Tunables.Knob("merch.price.armour", Stat.ItemQuantityPct, "Merchants: base price of armour and capes", 70f, false, "coins"),
            new Tunables.Knob("merch.price.jewel", Stat.ItemQuantityPct, "Merchants: base price of belts, rings and trinkets", 120f, false, "coins"),
            new Tunables.Knob("merch.price.level", Stat.ItemQuantityPct, "Merchants: price added per level of the merchant's place (share of the base)", 0.04f, false, ""),

            // The finds stall.
            new Tunables.Knob("finds.count-min", Stat.ItemQuantityPct, "Haldor's finds: fewest items in the stock", 6f, false, ""),
            new Tunables.Knob("finds.count-max", Stat.ItemQuantityPct, "Haldor's finds: most items in the stock", 8f, false, ""),
            new Tunables.Knob("finds.days", Stat.ItemQuantityPct, "Haldor's finds: a new stock every this many in-game days", 3f, false, "days"),
            new Tunables.Knob("finds.rare", Stat.ItemQuantityPct, "Haldor's finds: share of rare items (the rest magic)", 0.4f, false, ""),
            new Tunables.Knob("finds.unique", Stat.ItemQuantityPct, "Haldor's finds: chance of a unique item in a place (when the level has one)", 0.05f, false, ""),
            new Tunables.Knob("finds.mult.magic", Stat.ItemQuantityPct, "Haldor's finds: price of a magic find, times the gamble price", 2.5f, false, "x"),
            new Tunables.Knob("finds.mult.rare", Stat.ItemQuantityPct, "Haldor's finds: price of a rare find, times the gamble price", 4f, false, "x"),
            new Tunables.Knob("finds.mult.unique", Stat.ItemQuantityPct, "Haldor's finds: price of a unique find, times the gamble price", 10f, false, "x"),

            // Merchants buy back the gear the scrolls produce: what an offer is worth here.
            new Tunables.Knob("merch.sell.magic", Stat.ItemQuantityPct, "Merchants buy: a magic item, jewel or skill gem", 3f, false, "coins"),
            new Tunables.Knob("merch.sell.rare", Stat.ItemQuantityPct, "Merchants buy: a rare item or jewel", 8f, false, "coins"),
            new Tunables.Knob("merch.sell.unique", Stat.ItemQuantityPct, "Merchants buy: a unique item", 25f, false, "coins"),
            new Tunables.Knob("merch.sell.cur1", Stat.ItemQuantityPct, "Merchants buy: one tier 1 currency item", 1f, false, "coins"),
            new Tunables.Knob("merch.sell.cur2", Stat.ItemQuantityPct, "Merchants buy: one tier 2 currency item", 2f, false, "coins"),
            new Tunables.Knob("merch.sell.cur3", Stat.ItemQuantityPct, "Merchants buy: one currency item of tier 3 and above", 3f, false, "coins"),
            new Tunables.Knob("merch.purse", Stat.ItemQuantityPct, "Merchants buy: coins in a merchant's purse, renewed with its stock (coins players pay it are added on top)", 200f, false, "coins"),
        };

        // Gamble weights, renormalised: no unique offered -> its weight joins rare.
        public static float[] Odds(Cat c, bool hasUnique)
        {
            // Negative tunables are clamped to zero. Example with the defaults
            // 0.5/0.35/0.145/0.005 and no unique on offer: rare becomes 0.15, the sum is 1.0, and
            // the result is {0.5, 0.35, 0.15, 0}.
            float a = Mathf.Max(0, K("ragn.common")), b = Mathf.Max(0, K("ragn.magic"));
            float d = Mathf.Max(0, K("ragn.rare")), e = Mathf.Max(0, K("ragn.unique"));
            // The unique share moves to rare before rare moves to magic. A trinket with no unique
            // therefore sends both shares to magic: {0.5, 0.5, 0, 0} with the defaults.
            if (!hasUnique) { d += e; e = 0; }
            // Trinkets roll no rare: that share joins magic.
            if (c == Cat.Trinket) { b += d; d = 0; }
            float sum = a + b + d + e;
            // If every weight is zero, the gamble is always common.
            if (sum <= 0) return new[] { 1f, 0f, 0f, 0f };
            // Single-rarity chances in the order common, magic, rare, unique, summing to 1.
            // RollGamble adds them up into cumulative thresholds.
            return new[] { a / sum, b / sum, d / sum, e / sum };
        }

        /// <summary>
        /// Reads a merchant tunable by id.
        /// </summary>
        private static float K(string id) => Tunables.Of(id);

        /// <summary>
        /// Picks the base coin price for the kind's group: weapon, shield, armour or, for belts,
        /// rings and trinkets, jewel.
        /// </summary>
        private static float Base(Cat c)
        {
            switch (GroupOf(c))
            {
                case Group.Weapon: return K("merch.price.weapon");
                case Group.Shield: return K("merch.price.shield");
                case Group.Armour: return K("merch.price.armour");
                default: return K("merch.price.jewel");
            }
        }

        // The merchant's asking price: the group's base, raised with the level of his place, rounded to
        // a whole five coins and never under five.
        public static int Price(Cat c, int level)
        {
            // Example: a weapon with base 80 at level 5 and 0.04 per level gives 80 * 1.2 = 96,
            // which /5 is 19.2, rounded to 19, times 5 is 95. A negative level counts as 0, and
            // the result never drops below 5.
            return Mathf.Max(5, Mathf.RoundToInt(Base(c) * (1f + Mathf.Max(0, level) * K("merch.price.level")) / 5f) * 5);
        }

        // The price of a find: the gamble price of its kind times the multiplier for its rarity.
        public static int FindPrice(ItemDrop.ItemData it, int level)
        {
            // Hall maps keep their own price.
            if (Encounters.HallMaps.HallMapItems.IsRoom(it))
                return Encounters.HallMaps.HallMapShop.Price(Encounters.HallMaps.HallMapItems.DefOf(it));

            // A missing item or prefab, or a prefab that fits no kind, gives null.
            // GetValueOrDefault turns null into Sword, the first value, so such finds are priced
            // with the weapon base.
            Merchants.Cat? kind = it?.m_dropPrefab == null ? (Merchants.Cat?)null : CatOf(it.m_dropPrefab);
            // A null item is priced as magic. Any rarity other than unique, legendary or rare uses
            // the magic multiplier.
            var rarity = it == null ? ItemRarity.Magic : Rarity.Of(it);
            // Legendary finds are priced with the unique multiplier.
            float mult = rarity == ItemRarity.Unique || rarity == ItemRarity.Legendary ? K("finds.mult.unique")
                : rarity == ItemRarity.Rare ? K("finds.mult.rare") : K("finds.mult.magic");
            // Example: a rare axe at level 5 gives Price 95 times 4 = 380, which /5 is 76, times 5
            // is 380. Multipliers below 1 are treated as 1, and the result is never under 5.
            return Mathf.Max(5, Mathf.RoundToInt(Price(kind.GetValueOrDefault(), level) * Mathf.Max(1f, mult) / 5f) * 5);
        }

        // ------------------------------------------------------------------ what a player may be sold

        // The gamble sells what the level's own gear list does, so that list is what it looks into.
        public static LootDrops.Context Ctx(Player buyer, string eventId, Vector3 pos, int level, string biome)
        {
            // Builds the loot context for a purchase. The level is raised to at least 1, an empty
            // biome becomes Meadows, the source is tagged "trader", and quantity and rarity are
            // fixed at 1 and 0. The buyer is passed as Gate and may be null.
            return new LootDrops.Context
            {
                Source = "trader", EventId = eventId, Pos = pos, Level = Mathf.Max(1, level),
                Gate = buyer, Biome = string.IsNullOrEmpty(biome) ? Heightmap.Biome.Meadows.ToString() : biome,
                Quantity = 1f, Rarity = 0f
            };
        }

        // The uniques of this kind the context may drop.
        public static List<LootCatalog.EntryDef> Uniques(Cat c, LootDrops.Context ctx) =>
            LootDrops.UniquesFor(ctx, g => Fits(c, g));

        // Gear of this kind the buyer can still be sold at this level.
        public static List<GameObject> Bases(Cat c, Player buyer, int level)
        {
            // Rings come from the ring list: those up to the level that are still open to the buyer.
            if (c == Cat.Ring)
            {
                // Ring branch: only rings whose level is at most max(1, level) and that RingOpen
                // allows for this buyer. With no ObjectDB, the list is empty.
                var rings = new List<GameObject>();
                var odb = ObjectDB.instance;
                if (odb == null) return rings;
                foreach (var r in Rings.All)
                {
                    if (r.Level > Mathf.Max(1, level)) continue;
                    if (!Merchants.RingOpen(buyer, r.Id, level)) continue;
                    // Rings whose prefab ObjectDB cannot find are skipped rather than added as
                    // null.
                    var prefab = odb.GetItemPrefab(r.Id);
                    if (prefab != null) rings.Add(prefab);
                }
                return rings;
            }
            // Other kinds filter the level's gear list by Fits. With no buyer the shared list is
            // used, otherwise the buyer's own open kinds. RollGamble returns null when nothing is
            // left.
            Func<GameObject, bool> ok = g => Fits(c, g);
            return buyer == null ? LootDrops.GearShared(level, ok) : LootDrops.GearKinds(buyer, level, ok);
        }

        // Whether a ring may be offered to this player: one that is not craftable, drops everywhere,
        // or is among the gear kinds still open to him at this level.
        public static bool RingOpen(Player p, string name, int level)
        {
            // A null player, a ring that is not craftable, or a ring that drops everywhere is
            // always open. Otherwise the ring must appear by exact name among the player's open
            // gear kinds at this level.
            if (p == null || !RingRecipes.Craftable(name) || Rings.DropsEverywhere(name)) return true;
            return LootDrops.GearKinds(p, level, g => g.name == name).Count > 0;
        }

        // Whether a merchant may show the player a copy of this exact pick. Uniques always are;
        // other gear is open while its kind is, at the selling level or its craft level if higher.
        public static bool OpenTo(Player p, ItemDrop.ItemData it, int level)
        {
            // A null player, a null item or an item with no drop prefab is never shown.
            if (p == null || it?.m_dropPrefab == null) return false;
            // Only Unique skips the check. Legendary and every other rarity goes through the
            // gear-kind test.
            if (Rarity.Of(it) == ItemRarity.Unique) return true;
            var prefab = it.m_dropPrefab.name;
            // Checks at the higher of the selling level and the item's craft level. Example:
            // selling level 3 and craft level 5 give a check at 5.
            int at = Math.Max(level, CraftLevel.OfPrefab(prefab));
            // Non-rings must appear by exact prefab name in the player's open gear kinds. Rings go
            // through RingOpen at the same level.
            if (Rings.Find(prefab) == null)
                return LootDrops.GearKinds(p, at, g => g.name == prefab).Count > 0;
            return RingOpen(p, prefab, at);
        }

        // ------------------------------------------------------------------ ledger

        public sealed class Entry
        {
            /// <summary>
            /// Order id chosen by the client. It finds the entry in the ledger, makes repeated
            /// requests return the same entry, keys the waiting callback and marks delivery in the
            /// player data.
            /// </summary>
            public string Nonce = "";
            /// <summary>
            /// Player id of the buyer, taken from the request. Deliver acts only when it equals the
            /// local player's id.
            /// </summary>
            public long Player;
            public Kind Kind;
            /// <summary>
            /// For Gamble and Find, the coins the buyer pays, which Done adds to the purse. For
            /// Sale, the coins the merchant pays: unit worth times count.
            /// </summary>
            public int Price;
            /// <summary>
            /// The merchant's level for Gamble, and the stock level for Find. For Sale the server
            /// stores the item count here.
            /// </summary>
            public int Level;
            /// <summary>
            /// For a Sale the server fills this with the id it passed to MerchantSale.Unit to price
            /// one item.
            /// </summary>
            public int Cat;       // index into Cats, for Gamble and Sale
            public int Seed;      // the offer's seed, for Gamble
            public string Biome = "";
            public string Item = "";   // encoded item, for Find
            public int Slot = -1; // the stall's place in the stock, for Find
            public int Period = -1;    // period it was bought in, for Find and Sale

            /// <summary>
            /// Eleven fields joined with '|', in the order Decode reads them. Item is the base64
            /// text from Pack, and numbers are written as plain integers.
            /// </summary>
            public string Encode() => string.Join("|", new[] {
                Nonce, Player.ToString(CultureInfo.InvariantCulture), ((int)Kind).ToString(), Price.ToString(), Level.ToString(),
                Cat.ToString(), Seed.ToString(CultureInfo.InvariantCulture), Biome ?? "", Item ?? "",
                Slot.ToString(), Period.ToString() });

            public static Entry Decode(string s)
            {
                // Fewer than eleven pieces, or any field that fails to parse, gives null, and
                // callers skip that entry. Pieces beyond the eleventh are ignored.
                var p = (s ?? "").Split('|');
                if (p.Length < 11) return null;
                try
                {
                    return new Entry
                    {
                        Nonce = p[0], Player = long.Parse(p[1], CultureInfo.InvariantCulture), Kind = (Kind)int.Parse(p[2]),
                        Price = int.Parse(p[3]), Level = int.Parse(p[4]), Cat = int.Parse(p[5]),
                        Seed = int.Parse(p[6], CultureInfo.InvariantCulture), Biome = p[7], Item = p[8],
                        Slot = int.Parse(p[9]), Period = int.Parse(p[10])
                    };
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// A null ZDO or an empty string gives an empty list. Undecodable pieces are dropped
        /// without notice.
        /// </summary>
        public static List<Entry> Ledger(ZDO z)
        {
            var list = new List<Entry>();
            string raw = z == null ? "" : z.GetString(LedgerKey, "");
            if (raw.Length == 0) return list;
            foreach (var piece in raw.Split(';'))
            {
                var e = Entry.Decode(piece);
                if (e != null) list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// Writes the whole list back. An empty list stores an empty string, which Ledger reads as
        /// no entries.
        /// </summary>
        private static void SaveLedger(ZDO z, List<Entry> list)
        {
            var sb = new StringBuilder();
            foreach (var e in list) { if (sb.Length > 0) sb.Append(';'); sb.Append(e.Encode()); }
            z.Set(LedgerKey, sb.ToString());
        }

        /// <summary>
        /// First 16 hex digits of a new GUID. It contains no '|', ';', ',' or ':' characters, which
        /// the ledger, the delivered list and the waiting keys use as separators.
        /// </summary>
        public static string NewNonce() => Guid.NewGuid().ToString("N").Substring(0, 16);

        // ------------------------------------------------------------------ transport

        private static readonly Dictionary<string, Action<Code, List<Entry>>> waiting = new();

        // Purses as the server last reported them, by merchant.
        private static readonly Dictionary<ZDOID, int> purses = new();

        /// <summary>
        /// Seeds gambles. Only the server draws from it; clients roll again from the seed stored in
        /// the entry.
        /// </summary>
        private static readonly System.Random serverRng = new System.Random();

        /// <summary>
        /// Counts the entries this copy's OnAsk created for Gamble, Find and Sell. Repeated nonces
        /// do not raise it.
        /// </summary>
        internal static int Decided { get; private set; }   // how many orders the server has taken

        // Whether this copy is still waiting on the answer to a sale with this nonce.
        internal static bool Waiting(string nonce) => waiting.ContainsKey(nonce + ":" + (int)Op.Sell);

        /// <summary>
        /// Does nothing without a ZRoutedRpc instance or when this instance already has the
        /// handlers. Called from Send and from the Game.Start patch.
        /// </summary>
        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(Ask, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(Answer, OnAnswer);
        }

        /// <summary>Ask the server's copy of a trader. Answers arrive later, via the callback.</summary>
        public static void Send(Op op, ZDOID zid, string nonce, int a, int b, string s = "", Action<Code, List<Entry>> done = null)
        {
            // Without routed RPC, the callback gets Error at once and nothing is sent.
            if (ZRoutedRpc.instance == null) { done?.Invoke(Code.Error, null); return; }
            Register();
            // Key is nonce plus ":" plus the op number. A second Send with the same nonce and op
            // replaces the earlier callback, so only the latest one is called.
            if (done != null) waiting[nonce + ":" + (int)op] = done;
            var pkg = new ZPackage();
            pkg.Write((int)op);
            pkg.Write(zid);
            pkg.Write(nonce ?? "");
            // The buyer id comes from the local player, or 0 when there is none. The server copies
            // it into the entry's Player.
            pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
            pkg.Write(a);
            pkg.Write(b);
            pkg.Write(s ?? "");
            // Always routed to the server peer, so the server's copy of the ZDO decides even when
            // this copy also holds the object.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Ask, pkg);
        }

        /// <summary>
        /// Writes op, nonce, code, entry count and encoded entries, then the merchant's ZDOID and
        /// current purse. Without an object it writes None and -1, so every answer also refreshes
        /// the client's purse cache.
        /// </summary>
        private static void Reply(long to, ZDO z, Op op, string nonce, Code code, List<Entry> entries)
        {
            var pkg = new ZPackage();
            pkg.Write((int)op);
            pkg.Write(nonce ?? "");
            pkg.Write((int)code);
            pkg.Write(entries?.Count ?? 0);
            if (entries != null) foreach (var e in entries) pkg.Write(e.Encode());
            pkg.Write(z != null ? z.m_uid : ZDOID.None);
            pkg.Write(z != null ? z.GetInt(PurseKey, 0) : -1);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, Answer, pkg);
        }

        private static void OnAnswer(long sender, ZPackage pkg)
        {
            try
            {
                var op = (Op)pkg.ReadInt();
                string nonce = pkg.ReadString();
                var code = (Code)pkg.ReadInt();
                int n = pkg.ReadInt();
                var entries = new List<Entry>();
                for (int i = 0; i < n; i++) { var e = Entry.Decode(pkg.ReadString()); if (e != null) entries.Add(e); }
                // The ZDOID and purse tail is read only if bytes remain after the entries.
                if (pkg.GetPos() < pkg.Size())
                {
                    var zid = pkg.ReadZDOID();
                    int purse = pkg.ReadInt();
                    // None ids and the -1 sent for a missing merchant are not cached.
                    if (!zid.IsNone() && purse >= 0) purses[zid] = purse;
                }

                string key = nonce + ":" + (int)op;
                // The callback is removed before it runs, so it fires once per request.
                if (waiting.TryGetValue(key, out var done)) { waiting.Remove(key); done?.Invoke(code, entries); }
                // An answer nobody here waits on is a gamble or find taken for another copy: each
                // entry names its player, and Deliver hands over only this player's.
                else if (code == Code.Ok && (op == Merchants.Op.Gamble || op == Merchants.Op.Find))
                {
                    // No merchant id is passed, so Deliver sends neither Done nor Cancel from
                    // here.
                    foreach (var e in entries) Deliver(e, null);
                }
            }
            catch (Exception e) { LogOnce.Say("[Торговцы]", "ответ: " + e.Message, true); }
        }

        private static void OnAsk(long sender, ZPackage pkg)
        {
            // Declared outside the try so the catch can still send an Error answer with whatever
            // op and nonce were read.
            Op op = 0;
            string nonce = "";
            try
            {
                op = (Op)pkg.ReadInt();
                var zid = pkg.ReadZDOID();
                nonce = pkg.ReadString();
                long player = pkg.ReadLong();
                int a = pkg.ReadInt();
                int b = pkg.ReadInt();
                string s = pkg.ReadString();
                // Only the server handles requests. Other copies read the packet and drop it
                // without answering.
                if (ZNet.instance != null && !ZNet.instance.IsServer()) return;

                // A merchant object that is not loaded or no longer exists answers Gone.
                var z = ZDOMan.instance?.GetZDO(zid);
                if (z == null) { Reply(sender, null, op, nonce, Code.Gone, null); return; }
                // The purse is checked before the ledger is read, because a new period clears Sale
                // entries from the stored ledger.
                EnsurePurse(z);
                var list = Ledger(z);

                switch (op)
                {
                    case Op.Gamble:
                    {
                        // A nonce already in the ledger returns the same entry, so a resent
                        // request never creates a second order.
                        var have = list.Find(e => e.Nonce == nonce);
                        if (have != null) { Reply(sender, z, op, nonce, Code.Ok, new List<Entry> { have }); return; }
                        // a is the kind index. Out-of-range kinds and empty nonces are refused.
                        if (a < 0 || a >= Cats.Length || nonce.Length == 0) { Reply(sender, z, op, nonce, Code.Error, null); return; }

                        // Level is cached on the ZDO by LevelOf, so every gamble at this merchant
                        // uses the same level.
                        int level = LevelOf(z);
                        // Price and seed are fixed now. The client later rolls the item from this
                        // seed, level and biome. Next draws from int.MinValue up to, but not
                        // including, int.MaxValue.
                        var e = new Entry { Nonce = nonce, Player = player, Kind = Kind.Gamble, Cat = a, Level = level,
                            Price = Price((Cat)a, level), Seed = serverRng.Next(int.MinValue, int.MaxValue),
                            Biome = BiomeOf(z.GetPosition()) };
                        list.Add(e);
                        SaveLedger(z, list);
                        Decided++;
                        Reply(sender, z, op, nonce, Code.Ok, new List<Entry> { e });
                        break;
                    }
                    case Op.Find:
                    {
                        var have = list.Find(e => e.Nonce == nonce);
                        if (have != null) { Reply(sender, z, op, nonce, Code.Ok, new List<Entry> { have }); return; }

                        // The period of the stock last accepted by Op.Stock, or -1 before any
                        // stock.
                        int current = z.GetInt("pt.finds.period", -1);
                        var items = Finds.Items(z);
                        var sold = Finds.Sold(z, items.Count);
                        // a is the period the client saw and b the slot. A stale period, an
                        // out-of-range slot or a slot already holding a nonce answers Gone.
                        if (a != current || b < 0 || b >= items.Count || sold[b].Length > 0 || nonce.Length == 0)
                        { Reply(sender, z, op, nonce, Code.Gone, null); return; }

                        // A stored item that cannot be unpacked answers Error and leaves the slot
                        // unsold.
                        var it = Unpack(items[b]);
                        if (it == null) { Reply(sender, z, op, nonce, Code.Error, null); return; }

                        // The find is priced at the stock's own level, which defaults to 1.
                        int lvl = z.GetInt("pt.finds.lvl", 1);
                        var e = new Entry { Nonce = nonce, Player = player, Kind = Kind.Find, Level = lvl,
                            Price = FindPrice(it, lvl), Item = items[b], Slot = b, Period = current };
                        // The slot holds this order's nonce, so Cancel can free it only when the
                        // same order still owns it.
                        sold[b] = nonce;
                        Finds.SetSold(z, sold);
                        list.Add(e);
                        SaveLedger(z, list);
                        Decided++;
                        Reply(sender, z, op, nonce, Code.Ok, new List<Entry> { e });
                        break;
                    }
                    case Op.Stock:
                    {
                        // a is the offered period, b the offered level, and s the comma-separated
                        // packed items. Example: now 4, stocked 3, a = 4 and b equal to LevelFor
                        // is accepted. A second offer for 4 then finds period 4 already stocked
                        // and is refused.
                        int current = Finds.PeriodNow(z);
                        int bought = z.GetInt("pt.finds.period", -1);
                        int next = Finds.LevelFor(z);
                        string reason =
                            a != current ? $"offered period {a}, now {current}"
                            : bought >= current ? $"period {bought} already stocked"
                            : b != next ? $"offered level {b}, place level {next}"
                            : string.IsNullOrEmpty(s) ? "empty offer" : null;
                        if (reason != null)
                        {
                            Plugin.Log?.LogInfo("[Находки] сервер: ассортимент отклонён (" + reason + ")");
                            Reply(sender, z, op, nonce, Code.Gone, null);
                            break;
                        }
                        // A new stock clears every sold mark. Find entries from older periods stay
                        // in the ledger, but Cancel no longer touches the new stock for them
                        // because their period differs.
                        z.Set("pt.finds.items", s);
                        z.Set("pt.finds.sold", "");
                        z.Set("pt.finds.lvl", next);
                        z.Set("pt.finds.period", current);
                        Plugin.Log?.LogInfo($"[Находки] сервер: новый ассортимент, период {current}, ур.{next}, вещей {s.Split(',').Length}");
                        Reply(sender, z, op, nonce, Code.Ok, null);
                        break;
                    }
                    case Op.Done:
                    {
                        // Removes the entry. For gambles and finds, the price the buyer paid goes
                        // into the purse. A sale's payout is not added back. The answer is Ok
                        // whether or not the nonce was found.
                        var e = list.Find(x => x.Nonce == nonce);
                        if (e != null) { list.Remove(e); SaveLedger(z, list); if (e.Kind != Kind.Sale) AddPurse(z, e.Price); }
                        Reply(sender, z, op, nonce, Code.Ok, null);
                        break;
                    }
                    case Op.Cancel:
                    {
                        // A cancelled order gives back what it held: a sale's coins to this period's
                        // purse, a find's slot to the current stock.
                        var e = list.Find(x => x.Nonce == nonce);
                        if (e != null)
                        {
                            list.Remove(e);
                            SaveLedger(z, list);
                            // A sale is refunded only within the same purse period, since a new
                            // period has already refilled the purse.
                            if (e.Kind == Kind.Sale && e.Period == PursePeriod(z)) z.Set(PurseKey, z.GetInt(PurseKey, 0) + e.Price);
                            // The slot is freed only for the current stock and only if it still
                            // holds this nonce.
                            if (e.Kind == Kind.Find && e.Period == z.GetInt("pt.finds.period", -1))
                            {
                                var sold = Finds.Sold(z, Finds.Items(z).Count);
                                if (e.Slot >= 0 && e.Slot < sold.Length && sold[e.Slot] == e.Nonce)
                                { sold[e.Slot] = ""; Finds.SetSold(z, sold); }
                            }
                        }
                        Reply(sender, z, op, nonce, Code.Ok, null);
                        break;
                    }
                    case Op.Owed:
                        // Returns every entry of this player, whatever its kind. Settle delivers
                        // or reconciles them.
                        Reply(sender, z, op, nonce, Code.Ok, list.FindAll(e => e.Player == player));
                        break;

                    case Op.Sell:
                    {
                        // A repeated nonce returns the existing sale entry without charging the
                        // purse again.
                        if (list.Find(e => e.Nonce == nonce) is Entry have) { Reply(sender, z, op, nonce, Code.Ok, new List<Entry> { have }); break; }
                        // a selects the item's unit worth and b is the count, allowed from 1 to
                        // 100000. Example: worth 8 and count 3 give 24.
                        int worth = MerchantSale.Unit(a);
                        if (worth <= 0 || b < 1 || b > 100000 || nonce.Length == 0) { Reply(sender, z, op, nonce, Code.Error, null); break; }
                        int total = worth * b, purse = z.GetInt(PurseKey, 0);
                        // If the total exceeds the purse, the answer is NoFunds and nothing
                        // changes.
                        if (total > purse) { Reply(sender, z, op, nonce, Code.NoFunds, null); break; }
                        // The purse is charged when the order is taken, before the player is paid.
                        // Cancel in the same period returns it.
                        z.Set(PurseKey, purse - total);
                        // Period records the purse period, so EnsurePurse can drop the entry and
                        // Cancel can decide on a refund.
                        var e = new Entry { Nonce = nonce, Player = player, Kind = Kind.Sale, Cat = a, Level = b, Price = total, Period = PursePeriod(z) };
                        list.Add(e);
                        SaveLedger(z, list);
                        Decided++;
                        Reply(sender, z, op, nonce, Code.Ok, new List<Entry> { e });
                        break;
                    }
                    case Op.TopUp:
                        // Only top-ups from 1 to 999999 are added. Others are ignored but still
                        // answered Ok.
                        if (a > 0 && a < 1000000) AddPurse(z, a);
                        Reply(sender, z, op, nonce, Code.Ok, null);
                        break;
                    // Changes nothing. The answer's tail carries the current purse to the asker's
                    // cache.
                    case Op.Purse:
                        Reply(sender, z, op, nonce, Code.Ok, null);
                        break;
                }
            }
            catch (Exception e) { LogOnce.Say("[Торговцы]", "запрос: " + e.Message, true); try { Reply(sender, null, op, nonce, Code.Error, null); } catch { } }
        }

        // ------------------------------------------------------------------ the deal

        private static int LevelOf(ZDO z)
        {
            // The level is cached under pt.enc.lvl. Zero or less means unset, and it is computed
            // once from the object's position.
            int lvl = z.GetInt("pt.enc.lvl", 0);
            if (lvl <= 0) { lvl = Encounter.LevelAt(z.GetPosition()); z.Set("pt.enc.lvl", lvl); }
            return lvl;
        }

        // ------------------------------------------------------------------ stand traders

        internal static string BiomeOf(Vector3 pos)
        {
            // With no world generator, None or Ocean, the result is Meadows, so every entry gets a
            // land biome name.
            var wg = WorldGenerator.instance;
            if (wg == null) return Heightmap.Biome.Meadows.ToString();
            var b = wg.GetBiome(pos);
            return (b == Heightmap.Biome.None || b == Heightmap.Biome.Ocean ? Heightmap.Biome.Meadows : b).ToString();
        }

        /// <summary>
        /// The purse tunable rounded to whole coins, never negative.
        /// </summary>
        private static int FullPurse() =>
            Mathf.Max(0, Mathf.RoundToInt(K("merch.purse")));

        // The period a purse lives through: Sigrid counts her own renewals, the hall map shop its
        // own period, every other merchant the finds period.
        internal static int PursePeriod(ZDO z) => z.GetPrefab() == Sigrid.Hash ? z.GetInt("pt.merch.renew", 0)
            : z.GetPrefab() == "PoV_HallMapShop".GetStableHashCode() ? HallMaps.HallMapShop.Period(z) : Finds.PeriodNow(z);

        // A new period fills the purse again and drops the sales of the old one.
        private static void EnsurePurse(ZDO z)
        {
            // Example: the finds period moves from 3 to 4. The purse is reset to the full amount
            // and every Sale entry is removed. Unfinished gamble and find entries stay.
            int period = PursePeriod(z);
            if (z.GetInt(PursePeriodKey, -1) == period) return;
            z.Set(PurseKey, FullPurse());
            z.Set(PursePeriodKey, period);
            var list = Ledger(z);
            if (list.RemoveAll(e => e.Kind == Kind.Sale) > 0) SaveLedger(z, list);
        }

        /// <summary>Pays coins into a trader's purse.</summary>
        internal static void AddPurse(ZDO z, int coins)
        {
            // Ignores a null object or non-positive coins. EnsurePurse runs first, so the coins
            // land on top of any refill instead of being wiped by it.
            if (z == null || coins <= 0) return;
            EnsurePurse(z);
            z.Set(PurseKey, z.GetInt(PurseKey, 0) + coins);
        }

        /// <summary>A trader's purse as the server last reported it to this copy. -1 while no answer
        /// has come.</summary>
        public static int PurseOf(ZDOID zid)
        {
            // The last purse an answer carried for this merchant, or -1 if none has arrived.
            purses.TryGetValue(zid, out int coins);
            return purses.ContainsKey(zid) ? coins : -1;
        }

        public static void AskPurse(ZDOID zid)
        {
            // Sends Op.Purse with no callback. The purse tail of the answer updates the cache.
            if (!zid.IsNone()) Send(Op.Purse, zid, NewNonce(), 0, 0, null, null);
        }

        public static void TopUp(ZDOID zid, int coins)
        {
            // Adds coins to the merchant's purse on the server. The server accepts only amounts
            // below one million.
            if (!zid.IsNone() && coins > 0) Send(Op.TopUp, zid, NewNonce(), coins, 0, null, null);
        }

        // Which orders this player has already been given - so an order never pays out twice, even if
        // the merchant comes back and the clients disagreed somewhere along the way.
        private static string Data(Player p, string key) =>
            p != null && p.m_customData != null && p.m_customData.TryGetValue(key, out var v) ? v : "";

        /// <summary>
        /// Creates the custom data dictionary on first use.
        /// </summary>
        private static void SetData(Player p, string key, string v)
        {
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            p.m_customData[key] = v;
        }

        /// <summary>
        /// Exact match against the comma-separated list of delivered nonces.
        /// </summary>
        public static bool WasDelivered(Player p, string nonce) =>
            Array.IndexOf(Data(p, DoneKey).Split(','), nonce) >= 0;

        internal static void MarkDelivered(Player p, string nonce)
        {
            // Keeps only the newest 60 nonces. Example: after the 61st delivery, the first nonce
            // is no longer recorded.
            var list = new List<string>(Data(p, DoneKey).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            list.Add(nonce);
            if (list.Count > 60) list.RemoveRange(0, list.Count - 60);
            SetData(p, DoneKey, string.Join(",", list));
        }

        // Bought items that did not fit - kept until there is room, and never lost.
        public static List<ItemDrop.ItemData> Pending(Player p)
        {
            // Decoded into a temporary 8 by 4 inventory. If the saved data fails to load, the
            // error is logged and the list comes back empty.
            var inv = new Inventory("pov-pending", null, 8, 4);
            string raw = Data(p, PendingKey);
            if (raw.Length > 0) { try { inv.Load(new ZPackage(raw)); } catch (Exception e) { LogOnce.Say("[Торговцы]", "ожидающие: " + e.Message, true); } }
            return new List<ItemDrop.ItemData>(inv.GetAllItems());
        }

        /// <summary>
        /// Appends the item and rewrites the whole pending list.
        /// </summary>
        internal static void AddPending(Player p, ItemDrop.ItemData it)
        {
            var list = Pending(p);
            list.Add(it);
            SetPending(p, list);
        }

        private static void SetPending(Player p, List<ItemDrop.ItemData> items)
        {
            // An empty list removes the key instead of storing an empty inventory.
            if (items.Count == 0) { p.m_customData?.Remove(PendingKey); return; }
            // Clones are added to a fresh 8 by 4 inventory and saved as base64 under the pending
            // key.
            var inv = new Inventory("pov-pending", null, 8, 4);
            foreach (var i in items) inv.AddItem(i.Clone());
            var pkg = new ZPackage();
            inv.Save(pkg);
            SetData(p, PendingKey, pkg.GetBase64());
        }

        /// <summary>
        /// Counts inventory items whose shared name equals the coin name. With no player or no coin
        /// name, the count is 0.
        /// </summary>
        public static int Coins(Player p)
        {
            string coin = CoinName();
            return p != null && coin != null ? ((Humanoid)p).GetInventory().CountItems(coin) : 0;
        }

        /// <summary>
        /// Prefers the store GUI's coin prefab, then ObjectDB's "Coins" prefab. Returns null when
        /// neither is available, which Deliver treats as not enough coins.
        /// </summary>
        private static string CoinName()
        {
            var coin = StoreGui.instance != null ? StoreGui.instance.m_coinPrefab : null;
            if (coin != null) return coin.m_itemData.m_shared.m_name;
            return ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
        }

        // The item an entry is worth. A find is the item packed with the order; a gamble is rolled
        // again from the seed recorded with the order, so every copy rolls the same item.
        public static ItemDrop.ItemData ItemOf(Entry e, Player buyer, Vector3 pos)
        {
            // Finds come out of the packed item. Every other entry is rolled as a gamble, with the
            // kind index clamped into range and "ragn:" plus the nonce as event id.
            return e.Kind == Kind.Find ? Unpack(e.Item) : RollGamble(buyer, (Cat)Mathf.Clamp(e.Cat, 0, Cats.Length - 1), e.Level, e.Seed, pos, e.Biome, "ragn:" + e.Nonce);
        }

        // ------------------------------------------------------------------ the gamble

        /// <summary>Rolls the item a gamble on this kind gives, from the order's seed.</summary>
        public static ItemDrop.ItemData RollGamble(Player buyer, Cat c, int level, int seed, Vector3 pos, string biome, string eventId)
        {
            // All randomness comes from this one seeded Random in a fixed order: rarity roll,
            // unique pick, base pick, then Materialize. Adding or moving a draw changes the item
            // that existing ledger entries produce.
            var rng = new System.Random(seed);
            var ctx = Ctx(buyer, eventId, pos, level, biome);

            var uniques = Uniques(c, ctx);
            // The rarity is rolled first, and the item shown is of that rarity.
            var odds = Odds(c, uniques.Count > 0);
            // Example: with odds {0.5, 0.35, 0.15, 0}, a roll of 0.7 is not below 0.5 but is below
            // 0.85, so the rarity is Magic.
            double roll = rng.NextDouble();
            var rarity = roll < odds[0] ? ItemRarity.Common
                : roll < odds[0] + odds[1] ? ItemRarity.Magic
                : roll < odds[0] + odds[1] + odds[2] ? ItemRarity.Rare : ItemRarity.Unique;
            // The unique pick can still be null. The base list is then used with the rarity
            // lowered to Rare.
            LootDrops.Reward pick = rarity == ItemRarity.Unique ? LootDrops.UniqueOf(uniques, rng) : null;

            List<ItemDrop.ItemData> items;
            if (pick == null)
            {
                var bases = Bases(c, buyer, level);
                // No base of this kind gives null, and Deliver cancels the order.
                if (bases.Count == 0) return null;
                if (rarity == ItemRarity.Unique) rarity = ItemRarity.Rare;   // none to give
                pick = new LootDrops.Reward { Prefab = bases[rng.Next(bases.Count)], Gear = true, Rarity = rarity };
            }
            items = LootDrops.Materialize(ctx, new List<LootDrops.Reward> { pick }, rng);
            // Null if Materialize produced nothing.
            return items.Count > 0 ? items[0] : null;
        }

        // ------------------------------------------------------------------ wares out of the save

        public static string Pack(ItemDrop.ItemData it)
        {
            // A null item packs to an empty string. The clone is set to grid 0,0 so it fits the 1
            // by 1 inventory, and the original's position is left unchanged.
            if (it == null) return "";
            var inv = new Inventory("pov-merch", null, 1, 1);
            var copy = it.Clone();
            copy.m_gridPos = Vector2i.zero;
            inv.AddItem(copy);
            var pkg = new ZPackage();
            inv.Save(pkg);
            return pkg.GetBase64();
        }

        public static ItemDrop.ItemData Unpack(string data)
        {
            // Empty data gives null. A load failure is logged and also gives null.
            if (string.IsNullOrEmpty(data)) return null;
            try
            {
                var inv = new Inventory("pov-merch", null, 1, 1);
                inv.Load(new ZPackage(data));
                var all = inv.GetAllItems();
                return all.Count > 0 ? all[0] : null;
            }
            catch (Exception e) { LogOnce.Say("[Торговцы]", "предмет не читается: " + e.Message, true); return null; }
        }

        // ------------------------------------------------------------------ delivery

        /// <summary>An order was handed to this player: the entry and the item it gave.</summary>
        public static event Action<Entry, ItemDrop.ItemData> Delivered;

        // Orders being delivered right now, by nonce, so one order is never handed out twice at once.
        internal static readonly HashSet<string> Delivering = new();

        /// <summary>Hands an order to the local player, if it is his: the coins are taken, then the item
        /// goes into the bag, or is kept pending when the bag is full. The merchant is told the order is
        /// done, or cancelled when the player cannot pay or nothing can be rolled.</summary>
        public static void Deliver(Entry e, ZDOID? where, Vector3 pos = default)
        {
            // Only the entry's own player acts. Every other copy returns at once.
            if (e == null || Player.m_localPlayer == null || e.Player != Player.m_localPlayer.GetPlayerID()) return;
            var self = where ?? ZDOID.None;
            // Already delivered, or already being delivered: no coins are taken, and only Done is
            // sent so the server drops the entry.
            if (WasDelivered(Player.m_localPlayer, e.Nonce) || !Delivering.Add(e.Nonce))
            { if (!self.IsNone()) Send(Op.Done, self, e.Nonce, 0, 0, null, null); return; }

            try
            {
                string coin = CoinName();
                // Coins are checked before the item is rolled, so a player who cannot pay never
                // gets an item.
                if (coin == null || Coins(Player.m_localPlayer) < e.Price)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, L.Id("enc.merch.no-coins", "Not enough coins - the purchase is cancelled"));
                    if (!self.IsNone()) Send(Op.Cancel, self, e.Nonce, 0, 0, null, null);   // the order comes back to the merchant
                    return;
                }

                // A null item means no base of the kind or an unreadable find.
                ItemDrop.ItemData it = ItemOf(e, Player.m_localPlayer, pos);
                if (it == null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, L.Id("enc.merch.failed", "The merchant has nothing of that kind for you - nothing was paid"));
                    if (!self.IsNone()) Send(Op.Cancel, self, e.Nonce, 0, 0, null, null);
                    return;
                }

                var inv = ((Humanoid)Player.m_localPlayer).GetInventory();
                // Coins are removed only once the item exists.
                inv.RemoveItem(coin, e.Price);
                // If the bag has no room, the item is kept pending rather than dropped.
                bool took = inv.CanAddItem(it) && inv.AddItem(it);
                if (!took) AddPending(Player.m_localPlayer, it);

                // Marked delivered before Done is sent, so a resent or rebroadcast entry is
                // skipped later.
                MarkDelivered(Player.m_localPlayer, e.Nonce);
                SaveSoon();
                if (!self.IsNone()) Send(Op.Done, self, e.Nonce, 0, 0, null, null);

                if (took) Player.m_localPlayer.ShowPickupMessage(it, it.m_stack);
                else Player.m_localPlayer.Message(MessageHud.MessageType.Center, L.Id("enc.merch.kept", "Your bag is full - the merchant keeps your purchase until you make room"));
                Plugin.Log?.LogInfo($"[Торговцы] {e.Kind} {e.Nonce}: {it.m_dropPrefab?.name} {Rarity.Of(it)} ур.{e.Level} за {e.Price}{(took ? "" : " (ждёт места)")}");
                // Exceptions from event handlers are logged and do not undo the delivery.
                try { Delivered?.Invoke(e, it); }
                catch (Exception ex) { LogOnce.Say("[Торговцы]", "после покупки: " + ex.Message, true); }
            }
            finally { Delivering.Remove(e.Nonce); }
        }

        /// <summary>Drops what is pending onto the player the moment the bag has room.</summary>
        public static int GivePending(Player p)
        {
            // Returns early when nothing is pending, without decoding.
            if (p == null || Data(p, PendingKey).Length == 0) return 0;
            var items = Pending(p);
            int given = 0;
            var inv = ((Humanoid)p).GetInventory();
            // Walks backwards so RemoveAt does not shift the items still to visit.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (!inv.CanAddItem(items[i])) continue;
                var it = items[i];
                items.RemoveAt(i);
                // If AddItem fails after all, the item goes back to the same place in the list.
                if (inv.AddItem(it)) { given++; ((Character)p).ShowPickupMessage(it, it.m_stack); }
                else items.Insert(i, it);
            }
            // The pending list is rewritten and a save scheduled only when something was handed
            // over.
            if (given > 0) { SetPending(p, items); SaveSoon(); }
            return given;
        }

        /// <summary>Asks the server for this player's orders at the merchant: sales are reconciled,
        /// the rest delivered.</summary>
        public static void Settle(ZDOID zid, Vector3 pos)
        {
            // Uses a fresh nonce with a callback. Sales go to MerchantSale.Reconcile. Everything
            // else is delivered with the merchant's id, so Done or Cancel reaches it.
            if (zid.IsNone()) return;
            Send(Op.Owed, zid, NewNonce(), 0, 0, null, (code, list) =>
            {
                if (code != Code.Ok || list == null) return;
                foreach (var e in list)
                    if (e.Kind == Kind.Sale) MerchantSale.Reconcile(e, zid);
                    else Deliver(e, zid, pos);
            });
        }

        /// <summary>
        /// Time of the next scheduled profile save. -1 means none is scheduled.
        /// </summary>
        private static float saveAt = -1f;

        /// <summary>
        /// Each call pushes the save one second later, so a burst of changes ends in a single save.
        /// </summary>
        internal static void SaveSoon() => saveAt = Time.unscaledTime + 1f;

        // Pending goods and delivered nonces live in the character save and only reach the disk when
        // the game saves - on quit, on portal and on its periodic save - so without this a merchant
        // paid just before a crash could kill the player's coins and then forget the goods.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Tick
        {
            /// <summary>
            /// Acts only for the local player.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // While the player is dead or teleporting, saveAt stays set and the check repeats
                // next frame.
                if (saveAt > 0 && Time.unscaledTime >= saveAt && !__instance.IsDead() && !__instance.IsTeleporting() && Game.instance != null)
                {
                    saveAt = -1;
                    // saveAt is cleared before saving, so a save that throws is not retried every
                    // frame.
                    try { Game.instance.SavePlayerProfile(false, false); }
                    catch (Exception e) { LogOnce.Say("[Торговцы]", "сохранение: " + e.Message, true); }
                }

                // Pending items are retried at most every three seconds.
                if (Time.unscaledTime >= nextPending)
                {
                    nextPending = Time.unscaledTime + 3f;
                    try { GivePending(__instance); } catch (Exception e) { LogOnce.Say("[Торговцы]", "ожидающие: " + e.Message, true); }
                }
            }
        }
        /// <summary>
        /// Starts at 0, so the first Update checks pending items right away.
        /// </summary>
        private static float nextPending;

        /// <summary>
        /// Registering at game start lets the server answer Ask before it has sent any request of
        /// its own.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class OnGame { private static void Postfix() => Register(); }
    }
}
