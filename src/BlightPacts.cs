/*
 * Turns pact ids into effects on one corrupted mist zone. The server seals a pact by appending its
 * id to the zone's comma-separated pact list. Every reader rebuilds a Sum from that list, cached
 * per list string and dropped when Tunables.Edited changes. Drawn pacts join a gift and a price
 * picked by weight and tier, while old pacts resolve by a fixed id with their own knobs. The Sum
 * feeds Harmony patches on creature speed and hits, the local player's stat set, and loot hooks
 * that widen the drop context and add seeded extra drops, while a half-second tick rebuilds the
 * status and re-registers the RPCs each session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree {

    /// <summary>
    /// Everything here is static: caches of resolved pacts and sums, the RPC instance the handlers
    /// sit on, and what the local status last showed.
    /// </summary>
    public static class BlightPacts {
        // Separates a drawn pact's gift from its price in the pact's id.
        public const char Join = '+';

        // ---------- the pacts ----------
        // A pact is a gift from one pool and a price from another, so every pact is two small
        // effects added together.
        // Whom a side acts on.
        public enum To {
            Kills,
            Enemies,
            Players
        }

        // What a side's value does once summed.
        public enum Fx {
            Quantity,   // +kill item count
            Rarity,     // increased item rarity
            /// <summary>
            /// Gear, Currency, Jewels and Glyphs are summed and added by Scope to the loot
            /// context's matching increases.
            /// </summary>
            Gear,
            Currency,
            Jewels,
            Glyphs,
            Gold,       // a percent chance of a pile of coins
            Rune,       // a percent chance of one extra rune
            Glyph,      // a percent chance of one extra glyph
            Uncut,      // a percent chance of one of an uncut gem named on the pact
            Health,     // x (1 + sum) on the creature's health
            /// <summary>
            /// Damage, like Health, multiplies: each side becomes a factor of 1 + value.
            /// </summary>
            Damage,
            Stars,      // stars added to the mist's new creatures
            /// <summary>
            /// Stagger, Speed and AttackSpeed are summed; Speed and AttackSpeed later become a rate
            /// of 1 + sum, floored at 0.1.
            /// </summary>
            Stagger,
            Speed,
            AttackSpeed,
            Extra,      // a share of the creature's own damage, as one named element
            Armour,     // x (1 + sum) on the creature's armour rating
            Resist,     // points added to every resistance
            Taken,      // a player's increased damage taken
            Regen       // a player's health regeneration, minus
        }

        /// <summary>
        /// A side is shared by every pact that uses it and by the lookup cache, so its fields are
        /// set once when built and only read after.
        /// </summary>
        public sealed class Side {
            public string Id;
            public string Knob;   // the Tunables.Knob this side's value comes from, read live
            public Func<string> NameOf;  // the side's own name, as pact names compose one
            public Func<string> TextOf;  // the plain clause for a pact that uses this side
            public bool Gift;       // which of the pact's two halves this belongs to
            public To Target;
            public Fx Fx;
            public string Item;   // for Fx.Uncut: the uncut gem's prefab name
            public HitData.DamageType Element; // for Fx.Extra
            /// <summary>
            /// Computed at every read rather than stored, so an edited knob shows in the next sum.
            /// The percent-chance effects divide by 100, so a Coin Tithe knob of 10 becomes a 0.1
            /// chance per kill.
            /// </summary>
            public float Value => Tunables.Of(Knob)
                * (Fx == Fx.Gold || Fx == Fx.Rune || Fx == Fx.Glyph || Fx == Fx.Uncut ? 0.01f : 1f);
            /// <summary>
            /// For example, a tier 3 gem gift never meets a tier 1 price such as Red Famine.
            /// </summary>
            public int Tier = 1;     // gifts and prices pair at most one tier apart
            /// <summary>
            /// Draw skips sides with zero or negative weight; the gem gifts and elemental prices
            /// use 0.4, so each is drawn 0.4 times as often as a weight-1 side in the same pool.
            /// </summary>
            public float Weight = 1f; // the side's weight when drawn at random
        }

        /// <summary>
        /// Comes in two shapes: a drawn pact sets Gift and Price and leaves every key null, so its
        /// name and texts are composed from the sides; an old pact sets Gifts, Prices and all six
        /// key and English fields.
        /// </summary>
        public sealed class Pact {
            public string Id;
            public Side Gift;
            public Side Price;
            public Side[] Gifts;
            public Side[] Prices;
            public string NameKey;
            public string NameEn;
            public string GiftKey;
            public string GiftEn;
            public string PriceKey;
            public string PriceEn;

            /// <summary>
            /// Decides by Gifts alone: null means a drawn pact with one side each; otherwise both
            /// arrays are joined, so Hoarder's Folly yields four sides.
            /// </summary>
            public IEnumerable<Side> Sides => Gifts == null
                ? (IEnumerable<Side>)new[] { Gift, Price }
                : Gifts.Concat(Prices);
        }

        /// <summary>
        /// One Sum per distinct pact list, handed out from the cache to every caller, so changing
        /// one changes what every later caller sees for that list.
        /// </summary>
        public sealed class Sum {
            public float Qty;
            public float Rarity;
            public float Gear;
            public float Currency;
            public float Jewels;
            public float Glyphs;
            public float Gold;
            public float Rune;
            public float Glyph;
            /// <summary>
            /// Whole stars only: each side's value is rounded before it is added.
            /// </summary>
            public int Stars;
            public float Stagger;
            public float Speed;
            public float AttackSpeed;
            public float Resist;
            /// <summary>
            /// Counts pacts that resolved, not sides; at zero, Scope and OfCreature treat the mist
            /// as having no pacts.
            /// </summary>
            public int Count;
            /// <summary>
            /// True when any extra-drop roll can succeed, letting the loot hooks skip building a
            /// random source otherwise.
            /// </summary>
            public bool Extras => Gold > 0f || Rune > 0f || Glyph > 0f || Uncut.Count > 0;
            /// <summary>
            /// True when a creature's hits need changing: some stagger, or any element share above
            /// zero.
            /// </summary>
            public bool OnHits => Stagger > 0f || Extra.Any(x => x > 0f);
            public readonly Dictionary<string, float> Uncut = new Dictionary<string, float>();
            /// <summary>
            /// Hp, Dmg and ArmourMore start at 1 because they are products: two health sides of 0.3
            /// give 1.3 × 1.3 = 1.69.
            /// </summary>
            public float Hp = 1f;
            public float Dmg = 1f;
            public float ArmourMore = 1f;
            /// <summary>
            /// Indexed in Elements order, fire at 0 through spirit at 4; Add finds the slot and
            /// Apply reads the same slots.
            /// </summary>
            public readonly float[] Extra = new float[5];
            /// <summary>
            /// Stat mods added to the local player's StatSet while they stand in the mist.
            /// </summary>
            public List<Mod> Players = new List<Mod>();
        }

        // A gift: what it gives the player, and which side it belongs to.
        private static Side G(string id, Func<string> name, Fx fx, int tier, Func<string> text,
            float weight = 1f, string item = null)
            => new Side { Id = id, NameOf = name, TextOf = text, Knob = "blight.gift." + id,
                Gift = true, Tier = tier, Weight = weight, Target = To.Kills, Fx = fx, Item = item };

        // A price, on the mist's creatures or the players inside.
        private static Side P(string id, Func<string> name, To to, Fx fx, int tier, Func<string> text,
            float weight = 1f, HitData.DamageType el = HitData.DamageType.Fire)
            => new Side { Id = id, NameOf = name, TextOf = text, Knob = "blight.price." + id,
                Gift = false, Tier = tier, Weight = weight, Target = to, Fx = fx, Element = el };

        // The old fixed pacts - one effect each (two for Hoarder's Folly). Sealed pacts are saved
        // by id, so every pact sealed before has to keep resolving; each keeps its own keys for
        // the name, the bonus and the danger.
        private static Side Lg(string knob, To to, Fx fx, bool gift)
            => new Side { Id = knob, Knob = knob, Gift = gift, Target = to, Fx = fx };

        /// <summary>
        /// Builds each key from the id, so "tithe" gets blight.pact.tithe.name, .bonus and .danger;
        /// the bonus and danger keys double as the knob names B and D read.
        /// </summary>
        private static Pact Old(string id, string name, string gift, string price,
            Side[] gifts, Side[] prices)
            => new Pact { Id = id, Gifts = gifts, Prices = prices, NameKey = "blight.pact." + id + ".name", NameEn = name,
                GiftKey = "blight.pact." + id + ".bonus", GiftEn = gift, PriceKey = "blight.pact." + id + ".danger", PriceEn = price };

        /// <summary>
        /// Every bonus side of an old pact reads the same knob, and so does every danger side, so
        /// Hoarder's Folly gives one value to both quantity and rarity.
        /// </summary>
        private static Side B(string id, Fx fx) => Lg("blight.pact." + id + ".bonus", To.Kills, fx, true);
        private static Side D(string id, To to, Fx fx) => Lg("blight.pact." + id + ".danger", to, fx, false);

        /// <summary>
        /// Get and Draw scan this order. Each id must stay unique and free of Join, since Get
        /// splits a drawn id at its first Join and finds each half by id.
        /// </summary>
        public static readonly Side[] Gifts = new[] {
            G("quantity", () => L.Id("blight.gift.quantity.name", "Bountiful Tithe"), Fx.Quantity, 2,
                () => L.Id("blight.gift.quantity.text", "{blight.gift.quantity} increased quantity of items from kills and chests in this mist")),
            G("rarity", () => L.Id("blight.gift.rarity.name", "Gilded Tithe"), Fx.Rarity, 2,
                () => L.Id("blight.gift.rarity.text", "{blight.gift.rarity} increased rarity of items from kills and chests in this mist")),
            G("gear", () => L.Id("blight.gift.gear.name", "Armoury Tithe"), Fx.Gear, 2,
                () => L.Id("blight.gift.gear.text", "{blight.gift.gear} increased chance of equipment from kills and chests in this mist")),
            G("currency", () => L.Id("blight.gift.currency.name", "Coffer Tithe"), Fx.Currency, 2,
                () => L.Id("blight.gift.currency.text", "{blight.gift.currency} increased chance of currency from kills and chests in this mist")),
            G("gold", () => L.Id("blight.gift.gold.name", "Coin Tithe"), Fx.Gold, 1,
                () => L.Id("blight.gift.gold.text", "{blight.gift.gold}% chance of a pile of coins from each kill or chest in this mist")),
            G("jewels", () => L.Id("blight.gift.jewels.name", "Jewel Tithe"), Fx.Jewels, 1,
                () => L.Id("blight.gift.jewels.text", "{blight.gift.jewels} increased chance of jewels from kills and chests in this mist")),
            G("glyphs", () => L.Id("blight.gift.glyphs.name", "Carver's Tithe"), Fx.Glyphs, 1,
                () => L.Id("blight.gift.glyphs.text", "{blight.gift.glyphs} increased chance of glyphs from kills and chests in this mist")),
            G("glyph", () => L.Id("blight.gift.glyph.name", "Glyph Tithe"), Fx.Glyph, 2,
                () => L.Id("blight.gift.glyph.text", "{blight.gift.glyph}% chance of an extra glyph from each kill or chest in this mist")),
            G("rune", () => L.Id("blight.gift.rune.name", "Rune Tithe"), Fx.Rune, 2,
                () => L.Id("blight.gift.rune.text", "{blight.gift.rune}% chance of an extra rune from each kill or chest in this mist")),
            G("uncut-trigger", () => L.Id("blight.gift.uncut-trigger.name", "Trigger Gem Tithe"), Fx.Uncut, 3,
                () => L.Id("blight.gift.uncut-trigger.text", "{blight.gift.uncut-trigger}% chance of an extra Uncut Trigger Gem from each kill or chest in this mist"),
                0.4f, "PT_GemUncutTrigger"),
            G("uncut-effect", () => L.Id("blight.gift.uncut-effect.name", "Skill Gem Tithe"), Fx.Uncut, 3,
                () => L.Id("blight.gift.uncut-effect.text", "{blight.gift.uncut-effect}% chance of an extra Uncut Skill Gem from each kill or chest in this mist"),
                0.4f, "PT_GemUncutEffect"),
            G("uncut-support", () => L.Id("blight.gift.uncut-support.name", "Support Gem Tithe"), Fx.Uncut, 3,
                () => L.Id("blight.gift.uncut-support.text", "{blight.gift.uncut-support}% chance of an extra Uncut Support Gem from each kill or chest in this mist"),
                0.4f, "PT_GemUncutSupport"),
        };

        /// <summary>
        /// Elemental prices carry a damage type whose position in Elements decides which Extra slot
        /// they feed; any other type is ignored by Add.
        /// </summary>
        public static readonly Side[] Prices = new[] {
            P("damage", () => L.Id("blight.price.damage.name", "of Sharp Fangs"), To.Enemies, Fx.Damage, 2,
                () => L.Id("blight.price.damage.text", "Its creatures deal {blight.price.damage} more damage")),
            P("health", () => L.Id("blight.price.health.name", "of Swollen Flesh"), To.Enemies, Fx.Health, 2,
                () => L.Id("blight.price.health.text", "Its creatures have {blight.price.health} more health")),
            P("stars", () => L.Id("blight.price.stars.name", "of the Crowned Host"), To.Enemies, Fx.Stars, 3,
                () => L.Id("blight.price.stars.text", "Its new creatures rise with +{blight.price.stars} star")),
            P("taken", () => L.Id("blight.price.taken.name", "of Thin Skin"), To.Players, Fx.Taken, 2,
                () => L.Id("blight.price.taken.text", "Players inside take {blight.price.taken} increased damage")),
            P("regen", () => L.Id("blight.price.regen.name", "of Red Famine"), To.Players, Fx.Regen, 1,
                () => L.Id("blight.price.regen.text", "Players inside have {blight.price.regen} reduced health regeneration")),
            P("stagger", () => L.Id("blight.price.stagger.name", "of Crushing Blows"), To.Enemies, Fx.Stagger, 1,
                () => L.Id("blight.price.stagger.text", "Its creatures' hits have {blight.price.stagger} increased stagger power")),
            P("speed", () => L.Id("blight.price.speed.name", "of Swift Hunters"), To.Enemies, Fx.Speed, 2,
                () => L.Id("blight.price.speed.text", "Its creatures have {blight.price.speed} increased movement speed")),
            P("attack", () => L.Id("blight.price.attack.name", "of Frenzied Claws"), To.Enemies, Fx.AttackSpeed, 2,
                () => L.Id("blight.price.attack.text", "Its creatures have {blight.price.attack} increased attack speed")),
            P("fire", () => L.Id("blight.price.fire.name", "of Burning Blood"), To.Enemies, Fx.Extra, 2,
                () => L.Id("blight.price.fire.text", "Its creatures gain {blight.price.fire} of their damage as extra fire damage"),
                0.4f, HitData.DamageType.Fire),
            P("frost", () => L.Id("blight.price.frost.name", "of Frozen Blood"), To.Enemies, Fx.Extra, 2,
                () => L.Id("blight.price.frost.text", "Its creatures gain {blight.price.frost} of their damage as extra frost damage"),
                0.4f, HitData.DamageType.Frost),
            P("lightning", () => L.Id("blight.price.lightning.name", "of Storm Blood"), To.Enemies, Fx.Extra, 2,
                () => L.Id("blight.price.lightning.text", "Its creatures gain {blight.price.lightning} of their damage as extra lightning damage"),
                0.4f, HitData.DamageType.Lightning),
            P("poison", () => L.Id("blight.price.poison.name", "of Venom Blood"), To.Enemies, Fx.Extra, 2,
                () => L.Id("blight.price.poison.text", "Its creatures gain {blight.price.poison} of their damage as extra poison damage"),
                0.4f, HitData.DamageType.Poison),
            P("spirit", () => L.Id("blight.price.spirit.name", "of Grave Blood"), To.Enemies, Fx.Extra, 2,
                () => L.Id("blight.price.spirit.text", "Its creatures gain {blight.price.spirit} of their damage as extra spirit damage"),
                0.4f, HitData.DamageType.Spirit),
            P("armour", () => L.Id("blight.price.armour.name", "of Iron Hides"), To.Enemies, Fx.Armour, 2,
                () => L.Id("blight.price.armour.text", "Its creatures have {blight.price.armour} more armour")),
            P("resist", () => L.Id("blight.price.resist.name", "of Warded Flesh"), To.Enemies, Fx.Resist, 2,
                () => L.Id("blight.price.resist.text", "Its creatures have +{blight.price.resist} to all resistances")),
        };

        /// <summary>
        /// Get checks these ids before splitting on Join, so an old id always resolves to its fixed
        /// pact.
        /// </summary>
        public static readonly Pact[] Legacy = new[] {
            Old("tithe", "Blood Tithe", "{blight.pact.tithe.bonus} more items from kills and chests in this mist",
                "Its creatures deal {blight.pact.tithe.danger} more damage",
                new[] { B("tithe", Fx.Quantity) }, new[] { D("tithe", To.Enemies, Fx.Damage) }),
            Old("gilded", "Gilded Rot", "{blight.pact.gilded.bonus} increased rarity of items from kills and chests in this mist",
                "Its creatures have {blight.pact.gilded.danger} more health",
                new[] { B("gilded", Fx.Rarity) }, new[] { D("gilded", To.Enemies, Fx.Health) }),
            Old("teeming", "Crowned Host", "{blight.pact.teeming.bonus} more items from kills and chests in this mist",
                "Its new creatures rise with +{blight.pact.teeming.danger} star",
                new[] { B("teeming", Fx.Quantity) }, new[] { D("teeming", To.Enemies, Fx.Stars) }),
            Old("bitter", "Bitter Harvest", "{blight.pact.bitter.bonus} increased rarity of items from kills and chests in this mist",
                "Players inside take {blight.pact.bitter.danger} increased damage",
                new[] { B("bitter", Fx.Rarity) }, new[] { D("bitter", To.Players, Fx.Taken) }),
            Old("famine", "Red Famine", "{blight.pact.famine.bonus} more items from kills and chests in this mist",
                "Players inside have {blight.pact.famine.danger} reduced health regeneration",
                new[] { B("famine", Fx.Quantity) }, new[] { D("famine", To.Players, Fx.Regen) }),
            Old("hoard", "Hoarder's Folly", "{blight.pact.hoard.bonus} more items and {blight.pact.hoard.bonus} increased rarity from kills and chests in this mist",
                "Its creatures have {blight.pact.hoard.danger} more health and deal {blight.pact.hoard.danger} more damage",
                new[] { B("hoard", Fx.Quantity), B("hoard", Fx.Rarity) }, new[] { D("hoard", To.Enemies, Fx.Health), D("hoard", To.Enemies, Fx.Damage) }),
        };

        // One way to get a pact from its Id: a drawn pact's is gift + Join + price, an old
        // pact's is its one-word id.
        private static readonly Dictionary<string, Pact> made = new Dictionary<string, Pact>();

        /// <summary>
        /// Gift "quantity" and price "damage" give "quantity+damage".
        /// </summary>
        public static string IdOf(Side gift, Side price) => gift.Id + Join + price.Id;

        public static Pact Get(string id) {
            if (string.IsNullOrEmpty(id)) return null;
            // Every call for an id gets the same Pact object. Ids that fail are never stored, so
            // they are parsed again on each call.
            if (made.TryGetValue(id, out Pact p)) return p;
            // Old ids are found by a scan and cached on first use.
            foreach (Pact o in Legacy) if (o.Id == id) return made[id] = o;
            int i = id.IndexOf(Join);
            // A Join at either end fails, so "+damage" and "quantity+" return null; with no Join,
            // i is -1 and fails too.
            if (i <= 0 || i >= id.Length - 1) return null;
            // Splits at the first Join: "quantity+damage" gives i = 8, gid "quantity" and pid
            // "damage".
            string gid = id.Substring(0, i), pid = id.Substring(i + 1);
            Side g = Gifts.FirstOrDefault(x => x.Id == gid), r = Prices.FirstOrDefault(x => x.Id == pid);
            // Either half unknown makes the whole id unresolvable, and Of then drops it.
            if (g == null || r == null) return null;
            return made[id] = new Pact { Id = id, Gift = g, Price = r };
        }

        /// <summary>
        /// Old pact sides have no name function, so they give an empty string here.
        /// </summary>
        public static string NameOf(Side s) =>
            s == null || s.NameOf == null ? "" : s.NameOf();

        /// <summary>
        /// Each clause names its side's knob in braces, such as {blight.price.damage}, and goes
        /// through Wiki.Live before display.
        /// </summary>
        public static string TextOf(Side s) =>
            s == null || s.TextOf == null ? "" : Wiki.Live(s.TextOf());

        /// <summary>
        /// A drawn pact composes gift name then price name through blight.pact.compose: "Bountiful
        /// Tithe" and "of Sharp Fangs" give "Bountiful Tithe of Sharp Fangs". An old pact uses its
        /// own name key.
        /// </summary>
        public static string Name(Pact p) =>
            p == null ? "" : p.NameKey == null
                ? string.Format(L.Id("blight.pact.compose", "{0} {1}"), NameOf(p.Gift), NameOf(p.Price))
                : L.Id(p.NameKey, p.NameEn);

        /// <summary>
        /// A null key marks a drawn pact, whose single gift or price supplies the clause.
        /// </summary>
        public static string Gift(Pact p) => p == null ? "" : p.GiftKey == null
            ? TextOf(p.Gift) : Wiki.Live(L.Id(p.GiftKey, p.GiftEn));
        public static string Cost(Pact p) => p == null ? "" : p.PriceKey == null
            ? TextOf(p.Price) : Wiki.Live(L.Id(p.PriceKey, p.PriceEn));

        // Two tiers apart is never drawn: a deep harm for a small fee is no choice at all.
        // Draws up to two pacts, each a gift paired with a price.
        public static string Draw(System.Random rng) {
            // Returns a comma-separated list such as "gold+regen,rune+speed", with zero, one or
            // two ids.
            List<string> picks = new List<string>();
            Side lastG = null, lastP = null;
            for (int i = 0; i < 2; i++) {
                // The second round leaves out the first gift, so the two pacts never share one.
                List<Side> gs = Gifts.Where(x => x != lastG && x.Weight > 0f).ToList();
                if (gs.Count == 0) break;
                Side g = Pick(gs, rng);
                // A tier 1 gift such as Coin Tithe meets tier 1 and 2 prices but not the tier 3
                // Crowned Host; a tier 3 gem gift meets tier 2 and 3 only.
                List<Side> ps = Prices.Where(x => x.Weight > 0f && Mathf.Abs(x.Tier - g.Tier) <= 1).ToList();
                // The second pact skips the price the first one drew, unless it is the only one.
                if (ps.Count > 1 && lastP != null) ps.Remove(lastP);
                // With no price left in range, this round adds nothing and lastG and lastP keep
                // the earlier pick.
                if (ps.Count == 0) continue;
                Side p = Pick(ps, rng);
                // Each round takes the gift roll before the price roll, so one seed always replays
                // the same draw.
                picks.Add(IdOf(g, p)); lastG = g; lastP = p;
            }
            return string.Join(",", picks.ToArray());
        }

        /// <summary>
        /// Weighted roulette: the roll lands in [0, total) and each weight is subtracted in pool
        /// order until the roll reaches zero. With weights 1, 1 and 0.4 (total 2.4), a roll of 1.5
        /// goes to 0.5, then -0.5, picking the second. The pool must not be empty; both callers
        /// check that first.
        /// </summary>
        private static Side Pick(List<Side> pool, System.Random rng) {
            float total = 0f; foreach (Side s in pool) total += s.Weight;
            float roll = (float)rng.NextDouble() * total;
            foreach (Side s in pool) { roll -= s.Weight; if (roll <= 0f) return s; }
            // Reached when float rounding leaves the roll above zero after the last weight; the
            // last side is returned so a pick still happens.
            return pool[pool.Count - 1];
        }

        /// <summary>
        /// Unknown and empty entries are dropped, so "tithe,,nope+x" yields only Blood Tithe;
        /// duplicates stay, so a pact listed twice counts twice.
        /// </summary>
        public static List<Pact> Of(string list) {
            List<Pact> found = new List<Pact>();
            if (string.IsNullOrEmpty(list)) return found;
            foreach (string id in list.Split(',')) {
                Pact p = Get(id);
                if (p != null) found.Add(p);
            }
            return found;
        }

        // One list carries every pact sealed in a Blight Mist.
        public static Sum Total(string list) {
            // A null list becomes empty, which sums to Count 0 with neutral multipliers.
            list = list ?? "";
            // Cached sums hold knob values read when they were built, so any change in
            // Tunables.Edited throws every one away.
            if (Tunables.Edited != sumsFor) { sums.Clear(); sumsFor = Tunables.Edited; }
            if (sums.TryGetValue(list, out Sum s)) return s;
            s = new Sum();
            foreach (Pact p in Of(list)) {
                // Counted once per pact, even when the pact has several sides.
                s.Count++;
                foreach (Side side in p.Sides) Add(s, side, side.Value);
            }
            // The raw string is the key, so the same pacts in another order get their own entry.
            return sums[list] = s;
        }

        /// <summary>
        /// Loot, speed and resistance values add, while health, damage and armour multiply, so two
        /// 0.2 damage prices give 1.44 rather than 1.4.
        /// </summary>
        private static void Add(Sum s, Side side, float v) {
            switch (side.Fx) {
                case Fx.Quantity: s.Qty += v; break;
                case Fx.Rarity: s.Rarity += v; break;
                case Fx.Gear: s.Gear += v; break;
                case Fx.Currency: s.Currency += v; break;
                case Fx.Jewels: s.Jewels += v; break;
                case Fx.Glyphs: s.Glyphs += v; break;
                case Fx.Gold: s.Gold += v; break;
                case Fx.Rune: s.Rune += v; break;
                case Fx.Glyph: s.Glyph += v; break;
                // Gem chances are summed per prefab name; a side without an item adds nothing.
                case Fx.Uncut: if (side.Item != null) { s.Uncut.TryGetValue(side.Item, out float u); s.Uncut[side.Item] = u + v; } break;
                case Fx.Health: s.Hp *= 1f + v; break;
                case Fx.Damage: s.Dmg *= 1f + v; break;
                // Rounds each side on its own, so a knob of 1.4 adds one star per pact.
                case Fx.Stars: s.Stars += Mathf.RoundToInt(v); break;
                case Fx.Stagger: s.Stagger += v; break;
                case Fx.Speed: s.Speed += v; break;
                case Fx.AttackSpeed: s.AttackSpeed += v; break;
                // A damage type not found in Elements adds nothing.
                case Fx.Extra: { int n = Array.IndexOf(Elements, side.Element); if (n >= 0) s.Extra[n] += v; break; }
                case Fx.Armour: s.ArmourMore *= 1f + v; break;
                case Fx.Resist: s.Resist += v; break;
                // Both player prices become Inc mods; Regen's value is negated, so a knob of 0.5
                // becomes a -0.5 increase to health regeneration.
                case Fx.Taken: s.Players.Add(new Mod(Stat.DamageTakenPct, v) { Form = Form.Inc }); break;
                case Fx.Regen: s.Players.Add(new Mod(Stat.HealthRegenPct, -v) { Form = Form.Inc }); break;
            }
        }

        /// <summary>
        /// A null zone counts as having no pacts.
        /// </summary>
        public static Sum Total(CorruptZone z) => Total(z != null ? z.Pacts : "");

        // The pacts of the mist with this id.
        public static Sum OfUid(string uid) => Total(BlightMist.Find(uid));

        // A mist multiplier on an enemy's own health or damage, or 1.
        public static float EnemyMore(string uid, bool hp) {
            // A creature with no mist uid keeps its own health and damage: 1 changes nothing.
            if (string.IsNullOrEmpty(uid)) return 1f;
            Sum s = OfUid(uid);
            return hp ? s.Hp : s.Dmg;
        }

        public static int Stars(string uid) => string.IsNullOrEmpty(uid) ? 0 : OfUid(uid).Stars;

        // The zone at a position when it still counts: mist that has not spread yet counts,
        // dissipating or gone does not.
        private static CorruptZone LiveAt(Vector3 at) {
            // States 3 and above are dropped, the same cut ServerSeal uses on the zone record.
            CorruptZone z = CorruptZones.At(at);
            return z != null && z.State < 3 ? z : null;
        }

        /// <summary>
        /// Caches one creature's Sum and the game time it expires; -1 forces a lookup on first use.
        /// </summary>
        private sealed class Held { public Sum S; public float Until = -1f; }
        /// <summary>
        /// The table holds an entry only while its Character is alive, so destroyed creatures leave
        /// no entries behind.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Held> held = new ConditionalWeakTable<Character, Held>();

        // What a creature carries from the mist it was raised in, if the mist still counts.
        public static Sum OfCreature(Character c) {
            // Players never carry pacts, and with no live zone nothing is looked up.
            if (c == null || c is Player || CorruptZones.Live.Count == 0) return null;
            Held h = held.GetValue(c, _ => new Held());
            float now = Time.time;
            // Returns the cached answer, a cached null included, for up to one second of game
            // time.
            if (now < h.Until) return h.S;
            // Sets the expiry before any early return, so a failed lookup is also held for a
            // second instead of repeated every frame.
            h.Until = now + 1f; h.S = null;
            ZNetView nv = c.m_nview;
            if (nv == null || !nv.IsValid()) return null;
            // The creature's own network record names the mist it was raised in; an empty uid
            // means none.
            string uid = BlightMist.PactZone(nv.GetZDO());
            if (uid == "") return null;
            Sum s = OfUid(uid);
            // A mist with no sealed pacts is stored as null, so callers check only for null.
            return h.S = s.Count > 0 ? s : null;
        }

        /// <summary>
        /// The rate is 1 + sum with a floor of 0.1: a 0.2 sum gives 1.2, and a sum of -2 gives 0.1
        /// rather than a negative rate.
        /// </summary>
        public static float AttackRate(Character c) { Sum s = OfCreature(c); return s == null ? 1f : Mathf.Max(0.1f, 1f + s.AttackSpeed); }
        public static float MoveRate(Character c) { Sum s = OfCreature(c); return s == null ? 1f : Mathf.Max(0.1f, 1f + s.Speed); }

        // The creature's own armour, raised by the mist's more: at least a share of a full
        // creature armour rating, so thin armour still grows.
        public static float ArmourShare(Character c, float own, float full) {
            // Takes the larger of scaled own armour and own plus a share of full. With own 10,
            // full 100 and ArmourMore 2, the result is max(20, 110) = 110; with own 200 it is
            // max(400, 300) = 400. At 1 or below, own comes back unchanged.
            Sum s = OfCreature(c);
            if (s == null || s.ArmourMore <= 1f) return own;
            return Mathf.Max(own * s.ArmourMore, own + full * (s.ArmourMore - 1f));
        }

        /// <summary>
        /// One Warded Flesh gives 0.25; four would sum to 1.0 and are held to 0.75, and a negative
        /// sum gives 0.
        /// </summary>
        public static float Resist(Character c) { Sum s = OfCreature(c); return s == null ? 0f : Mathf.Clamp(s.Resist, 0f, 0.75f); }

        /// <summary>
        /// Written by the hit patch after each changed hit: the hit's final damage and stagger, and
        /// a running count of hits changed.
        /// </summary>
        internal static HitData.DamageTypes LastDamage;
        internal static float LastStagger;
        internal static int LastHits;

        internal static void Apply(Sum s, HitData hit) {
            // Stagger is scaled only while the multiplier is below 100: with 0.5 stagger, a
            // multiplier of 1 becomes 1.5.
            if (s.Stagger > 0f && hit.m_staggerMultiplier < 100f) hit.m_staggerMultiplier *= 1f + s.Stagger;
            // The base for extra damage is what RarityMods.Combat reports for the hit; at zero or
            // below, no element is added, though stagger is already changed.
            float d = RarityMods.Combat(hit);
            if (d <= 0f) return;
            HitData.DamageTypes t = hit.m_damage;
            // Each element adds base × its share: a base of 100 with fire at 0.2 adds 20 fire.
            t.m_fire += d * s.Extra[0]; t.m_frost += d * s.Extra[1]; t.m_lightning += d * s.Extra[2];
            t.m_poison += d * s.Extra[3]; t.m_spirit += d * s.Extra[4];
            hit.m_damage = t;
        }

        // ---------- the player's head ----------

        // The player's share of the pacts of the mist they stand in.
        public static void AddStats(StatSet target, Player who) {
            // Only the local player gets these, and never inside an interior.
            if (target == null || who == null || who != Player.m_localPlayer || who.InInterior()) return;
            CorruptZone z = LiveAt(who.transform.position);
            if (z == null) return;
            Sum s = Total(z);
            // Pacts that only touch creatures or loot leave the player's stats alone.
            if (s.Players.Count > 0) target.AddAll(s.Players);
        }

        // ---------- the drops ----------

        public static readonly HitData.DamageType[] Elements = {
            HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
            HitData.DamageType.Poison, HitData.DamageType.Spirit,
        };

        /// <summary>
        /// A mist with no resolved pacts leaves the context as it was; otherwise each sum is added
        /// to its matching field.
        /// </summary>
        internal static void Scope(LootDrops.Context ctx, CorruptZone z) {
            if (ctx == null || z == null) return;
            Sum s = Total(z);
            if (s.Count == 0) return;
            ctx.Quantity += s.Qty;
            ctx.Rarity += s.Rarity;
            ctx.GearInc += s.Gear;
            ctx.CurrencyInc += s.Currency;
            ctx.JewelInc += s.Jewels;
            ctx.GlyphInc += s.Glyphs;
        }

        /// <summary>
        /// The blocks always run in this order, runes, gems by name, glyphs, then coins, so one
        /// seed always yields the same rewards.
        /// </summary>
        internal static List<LootDrops.Reward> Extras(Sum s, LootDrops.Context ctx, System.Random rng) {
            List<LootDrops.Reward> self = new List<LootDrops.Reward>();
            // The source's currency permission gates runes, gems and glyphs; coins are rolled
            // whatever it says.
            bool money = LootSystem.Allows(LootSystem.Group.Currency, ctx.Source);

            if (money) {
                // Rolls draws one number for any positive chance, and the lookups get the same
                // rng, so skipping or reordering a block changes every later result.
                for (int n = Rolls(rng, s.Rune); n > 0; n--)
                    Put(self, LootDrops.CurrencyWhere(ctx, c => c.Family == "runes", rng));
            }

            // Named IDs in a fixed order, so the seed sequence replays alike.
            if (money) {
                // Each gem id is copied to a local before the lambda, so the match is for that gem
                // alone.
                foreach (var kv in s.Uncut.OrderBy(k => k.Key, StringComparer.Ordinal)) {
                    string id = kv.Key;
                    for (int n = Rolls(rng, kv.Value); n > 0; n--)
                        Put(self, LootDrops.CurrencyWhere(ctx, c => c.Id == id, rng));
                }
            }

            if (money) {
                for (int n = Rolls(rng, s.Glyph); n > 0; n--) {
                    // A null id or missing prefab skips that glyph without a reward.
                    string id = RunicCraft.GlyphLoot.Pick(ctx, rng);
                    GameObject prefab = id != null ? LootDrops.ItemPrefab(id) : null;
                    if (prefab) self.Add(new LootDrops.Reward { Prefab = prefab, Stack = 1 });
                }
            }

            // Last, and whatever the source allows.
            for (int n = Rolls(rng, s.Gold); n > 0; n--) Put(self, LootExt.CoinPile(ctx, rng));
            // The list may be empty; the hooks add it to the drops as it is.
            return self;
        }

        /// <summary>
        /// Null rewards from a failed lookup are dropped.
        /// </summary>
        private static void Put(List<LootDrops.Reward> list, LootDrops.Reward r) { if (r != null) list.Add(r); }

        /// <summary>
        /// The whole part is certain and the fraction is a chance: p = 2.35 gives 2, plus a third
        /// with probability 0.35; p = 0.1 gives one with probability 0.1. Never more than 16 per
        /// call.
        /// </summary>
        private static int Rolls(System.Random rng, float p) {
            if (p <= 0f) return 0;
            return Mathf.Min(16, Mathf.FloorToInt(p) + (rng.NextDouble() < p - Mathf.Floor(p) ? 1 : 0));
        }

        /// <summary>
        /// Sums keyed by the raw pact list and shared with every caller; see Total.
        /// </summary>
        private static readonly Dictionary<string, Sum> sums = new Dictionary<string, Sum>();
        /// <summary>
        /// Tunables.Edited when the cache was last cleared; -1 before the first Total.
        /// </summary>
        private static int sumsFor = -1;
        /// <summary>
        /// Set on the first Game.Start, so a later start does not add the loot handlers twice.
        /// </summary>
        private static bool hooked;
        /// <summary>
        /// The RPC instance that holds the handlers; a new instance means a new session that needs
        /// registering again.
        /// </summary>
        private static ZRoutedRpc registered;
        private const string StatusKey = "BlightPacts";
        /// <summary>
        /// A stable hash, so every peer reads and writes the same ZDO field for a zone's pact list.
        /// </summary>
        public static readonly int PactsKey = "pt_blight_pacts".GetStableHashCode();
        /// <summary>
        /// The pact list of the mist Watch last saw, used to tell whether leaving it takes player
        /// mods away.
        /// </summary>
        private static string Last = "";

        // ---------- sealing ----------
        // Over the wire: a client only asks, the server writes the altar and the zone.
        internal static void Register() {
            // Comparing instances lets Register run every tick and on every ask while registering
            // once per instance.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;

            // PT_BlightPact takes altar id, offer index and the asker's name to the server;
            // PT_BlightPactSealed takes mist uid, pact id, name and altar position to everyone.
            ZRoutedRpc.instance.Register<ZDOID, int, string>("PT_BlightPact", (sender, id, pick, who) => ServerSeal(sender, id, pick, who));
            ZRoutedRpc.instance.Register<string, string, string, Vector3>("PT_BlightPactSealed", (sender, uid, pact, who, at) => Sealed(uid, pact, who, at));
        }

        // Local intent only - the server checks it before sealing.
        public static void Ask(ZDOID shrine, int pick) {
            Register(); if (ZRoutedRpc.instance == null) return;
            string who = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
            // The client sends only an index into the offer; the server reads the altar's offer
            // itself.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "PT_BlightPact", shrine, pick, who);
        }

        private static void ServerSeal(long sender, ZDOID id, int pick, string who) {
            // Runs only on the server, which alone writes the altar and zone.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
            ZDO shrine = ZDOMan.instance.GetZDO(id);
            if (shrine == null || !shrine.IsValid()) { Plugin.Log?.LogWarning("[BlightPact] no altar " + id); return; }

            // An altar that already holds a pact ignores further picks, so two players choosing at
            // once seal just one.
            if (shrine.GetString(BlightShrines.TakenKey, "") != "") return;
            string[] offer = BlightShrines.Offer(shrine);
            // The index must fall inside the altar's own offer.
            if (pick < 0 || pick >= offer.Length) return;
            string uid = shrine.GetString(BlightMist.UidKey, "");
            ZDO zone = BlightMist.ZoneRecord(uid);
            // No mist record, or one at state 3 or above, means nothing is sealed.
            if (zone == null || zone.GetInt(BlightMist.StateKey, 0) >= 3) return;
            if (!shrine.IsOwner()) shrine.SetOwner(ZDOMan.GetSessionID());
            // The pact id on the altar marks it taken for every later ask.
            shrine.Set(BlightShrines.TakenKey, offer[pick]);
            string pacts = zone.GetString(PactsKey, "");
            // Appends to the list Of and Total read; the first pact is written without a leading
            // comma, for example "gold+regen" then "gold+regen,rune+speed".
            zone.Set(PactsKey, pacts.Length == 0 ? offer[pick] : pacts + "," + offer[pick]);
            CorruptMap.Resend();
            Plugin.Log?.LogInfo("[BlightPact] " + uid + ": " + who + " sealed " + offer[pick] + " -> " + zone.GetString(PactsKey, ""));
            // Target 0 sends the notice to every peer; each decides locally whether to show it.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PT_BlightPactSealed", uid, offer[pick],
                who ?? "", shrine.GetPosition());
        }

        private static void Sealed(string uid, string pact, string who, Vector3 at) {
            // With no local player, as on a headless server, nothing is shown.
            Player me = Player.m_localPlayer; if (me == null) return;
            CorruptZone zone = BlightMist.Find(uid);
            // Whoever is nearby hears it, in and out of the mist: a pact raises the whole mist's
            // difficulty, so the raid outside wants to know it just happened.
            if (Vector3.Distance(me.transform.position, at) >= 450f
                && (zone == null || CorruptZones.At(me.transform.position) != zone)) return;
            // Reached when the player is under 450 m from the altar or stands in the same mist. An
            // unknown pact id still shows, with an empty name.
            Pact p = Get(pact);
            RuneReveal.Show(string.Format(L.Id("blight.pact.sealed", "{0} sealed a pact: {1}"), string.IsNullOrEmpty(who) ? "?" : who, Name(p)), true);
            // A visual beat beyond the banner - the wave's own offering burst - and no other sound.
            GameObject burst = WaveFx.Resolve("vfx_offering");
            // Shown only when the effect is found and the build is not headless.
            if (burst != null && !Env.Headless) UnityEngine.Object.Instantiate(burst, at + Vector3.up, Quaternion.identity);
            shown = null;                     // the status is rebuilt on the next look
        }

        /// <summary>
        /// The key of what the status last showed; null never matches a key, so clearing it forces
        /// the next Watch to rebuild.
        /// </summary>
        private static string shown = null;
        /// <summary>
        /// Game time of the next Watch, shared by every Tick call.
        /// </summary>
        private static float nextLook = 0f;

        // Shows the pacts of the mist the player stands in, and refreshes their stats when a
        // pact on players comes or goes.
        private static void Watch(Player me) {
            // Interiors count as being in no mist.
            CorruptZone zone = me.InInterior() ? null : LiveAt(me.transform.position);
            // Holds uid and pact list, so a new seal or a move to another mist both change it; ""
            // means no mist.
            string key = zone == null ? "" : zone.Uid + "|" + zone.Pacts;
            if (key == shown) return;

            // Checks both the mist just left and the one entered, since mods must be removed as
            // well as added; stats are only recomputed when either has player mods.
            bool player = Total(BlightPacts.Last).Players.Count > 0
                || (zone != null && Total(zone).Players.Count > 0);
            shown = key; Last = zone != null ? zone.Pacts : "";
            if (player) { Progress.Current?.RecomputeStats(); Effects.Refresh(me); }

            List<Pact> list = zone != null ? Of(zone.Pacts) : new List<Pact>();
            // No mist, or a mist with no resolved pacts, hides the status.
            if (list.Count == 0) { TimedStatus.Hide(StatusKey); return; }
            string lines = Tooltip(list);
            TimedStatus.Show(StatusKey, "Pacts with the Blight", lines, "hmap:tablet-mist", 0f, true,
                list.Count.ToString(), true, false, null, null);
            TimedStatus.Retip(StatusKey, lines);
        }

        /// <summary>
        /// One header, then for each pact a name line and two indented lines, gift then cost, each
        /// in its own colour.
        /// </summary>
        public static string Tooltip(List<Pact> list) {
            StringBuilder sb = new StringBuilder(L.Id("blight.pact.status", "Pacts with the Blight sealed in this Blight Mist, for everyone inside it:"));
            foreach (Pact p in list)
                sb.Append("\n<color=#e5c581>").Append(Name(p))
                  .Append("</color>\n  <color=#b7cd8b>").Append(Gift(p))
                  .Append("</color>\n  <color=#e0a060>").Append(Cost(p)).Append("</color>");
            return sb.ToString();
        }

        // ---------- the creature's claws ----------

        // Read at use, every call: the pact rides on the zone, so a client that never saw the
        // seal still sees its effect.
        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
        private static class RunSpeed {
            private static void Postfix(Character __instance, ref float __result) {
                // Multiplies the game's own factor; MoveRate returns 1 for creatures outside a
                // counting mist.
                if (CorruptZones.Live.Count > 0) __result *= MoveRate(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
        private static class JogSpeed {
            private static void Postfix(Character __instance, ref float __result) {
                // Same rule as the run factor, applied to jogging.
                if (CorruptZones.Live.Count > 0) __result *= MoveRate(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Hits {
            private static void Prefix(Character __instance, HitData hit) {
                // Skips hits IncomingHit marks avoided, and every hit when no mist is live.
                if (__instance == null || hit == null || CorruptZones.Live.Count == 0 || IncomingHit.Avoided) return;
                // Only the peer that owns the victim's network view changes the hit.
                ZNetView nv = __instance.m_nview; if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                Character a = hit.GetAttacker();
                // Hits from players, or with no attacker, are left alone; only creatures carry
                // pacts.
                if (a == null || a is Player) return;
                Sum s = OfCreature(a); if (s == null || !s.OnHits) return;
                Apply(s, hit);
                // Records the changed hit and counts it, after Apply has run.
                LastDamage = hit.m_damage; LastStagger = hit.m_staggerMultiplier; LastHits++;
            }
        }

        // ---------- hooks ----------

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Hook {
            private static void Postfix() {
                if (hooked) return; hooked = true;
                // Kill and chest scopes both use the mist at the drop position, and only while it
                // still counts.
                LootDrops.KillScope += ctx => { if (ctx != null) Scope(ctx, LiveAt(ctx.Pos)); };
                LootDrops.KillExtra += (ctx, items) => {
                    if (ctx == null || items == null) return;
                    CorruptZone z = LiveAt(ctx.Pos); if (z == null) return;
                    Sum s = Total(z); if (!s.Extras) return;
                    // Seeded from the event id plus ":pact", so one event always gives the same
                    // extras.
                    System.Random rng = new System.Random(LootDrops.SeedOf(ctx.EventId + ":pact"));
                    List<LootDrops.Reward> rs = Extras(s, ctx, rng);
                    // The same rng carries on into Materialize after the rolls.
                    if (rs.Count > 0) items.AddRange(LootDrops.Materialize(ctx, rs, rng));
                };
                LootDrops.ChestScope += ctx => Scope(ctx, LiveAt(ctx.Pos));
                LootDrops.ChestExtra += (ctx, rewards) => {
                    CorruptZone z = LiveAt(ctx.Pos); if (z == null) return;
                    Sum s = Total(z); if (!s.Extras) return;
                    // Chest extras are added as rewards and are not materialized here.
                    rewards.AddRange(Extras(s, ctx, new System.Random(LootDrops.SeedOf(ctx.EventId + ":pact"))));
                };
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Tick {
            // Twice a second, for the local player only.
            private static void Postfix(Player __instance) {
                // Runs for the local player only, at most every half second of game time.
                if (__instance != Player.m_localPlayer || Time.time < nextLook) return;
                nextLook = Time.time + 0.5f;
                try {
                    Register();                     // registers again for a new session
                    // Errors go to LogOnce under one key, so a failing tick doesn't flood the log.
                    Watch(__instance);
                } catch (Exception e) { LogOnce.Say("blight-pact", "[BlightPact] tick: " + e.Message, true); }
            }
        }

        // ---------- tunables ----------

        public static readonly Tunables.Knob[] Knobs = {
            new Tunables.Knob("blight.shrine.area", Stat.DungeonSight,
                "Blight Mist pacts: square metres of mist per Altar of the Pact (one pact each)", 65000f),
            new Tunables.Knob("blight.shrines.max", Stat.DungeonSight,
                "Blight Mist pacts: most Altars of the Pact in one mist", 7f),

            // The old pacts keep the values they shipped with.
            new Tunables.Knob("blight.pact.tithe.bonus", Stat.DungeonSight, "Old pact Blood Tithe: item quantity of kills in the mist", 0.4f, true),
            new Tunables.Knob("blight.pact.tithe.danger", Stat.DungeonSight, "Old pact Blood Tithe: more damage of the mist's creatures", 0.2f, true),

            new Tunables.Knob("blight.pact.gilded.bonus", Stat.DungeonSight, "Old pact Gilded Rot: item rarity of kills in the mist", 0.6f, true),
            new Tunables.Knob("blight.pact.gilded.danger", Stat.DungeonSight, "Old pact Gilded Rot: more health of the mist's creatures", 0.3f, true),

            new Tunables.Knob("blight.pact.teeming.bonus", Stat.DungeonSight, "Old pact Crowned Host: item quantity of kills in the mist", 0.25f, true),
            new Tunables.Knob("blight.pact.teeming.danger", Stat.DungeonSight, "Old pact Crowned Host: stars added to the mist's new creatures", 1f),

            new Tunables.Knob("blight.pact.bitter.bonus", Stat.DungeonSight, "Old pact Bitter Harvest: item rarity of kills in the mist", 0.45f, true),
            new Tunables.Knob("blight.pact.bitter.danger", Stat.DungeonSight, "Old pact Bitter Harvest: increased damage taken by players inside", 0.15f, true),

            new Tunables.Knob("blight.pact.famine.bonus", Stat.DungeonSight, "Old pact Red Famine: item quantity of kills in the mist", 0.3f, true),
            new Tunables.Knob("blight.pact.famine.danger", Stat.DungeonSight,
                "Old pact Red Famine: reduced health regeneration of players inside", 0.5f, true),

            new Tunables.Knob("blight.pact.hoard.bonus", Stat.DungeonSight, "Old pact Hoarder's Folly: item quantity and rarity of kills in the mist", 0.35f, true),
            new Tunables.Knob("blight.pact.hoard.danger", Stat.DungeonSight, "Old pact Hoarder's Folly: more health and damage of the mist's creatures", 0.25f, true),

            // The gifts...
            new Tunables.Knob("blight.gift.quantity", Stat.DungeonSight, "Blight pact gift Bountiful Tithe (tier 2): item quantity of kills in the mist", 0.3f, true),
            new Tunables.Knob("blight.gift.rarity", Stat.DungeonSight, "Blight pact gift Gilded Tithe (tier 2): item rarity of kills in the mist", 0.5f, true),
            new Tunables.Knob("blight.gift.gear", Stat.DungeonSight, "Blight pact gift Armoury Tithe (tier 2): increased equipment drops of kills in the mist", 0.6f, true),
            new Tunables.Knob("blight.gift.currency", Stat.DungeonSight, "Blight pact gift Coffer Tithe (tier 2): increased currency drops of kills in the mist", 0.6f, true),
            new Tunables.Knob("blight.gift.gold", Stat.DungeonSight, "Blight pact gift Coin Tithe (tier 1): chance (percent) of a pile of coins per kill in the mist", 10f, unit: "%"),
            new Tunables.Knob("blight.gift.jewels", Stat.DungeonSight, "Blight pact gift Jewel Tithe (tier 1): increased jewel drops of kills in the mist", 1f, true),
            new Tunables.Knob("blight.gift.glyphs", Stat.DungeonSight, "Blight pact gift Carver's Tithe (tier 1): increased glyph chance of kills in the mist (elites and bosses roll glyphs)", 1f, true),
            new Tunables.Knob("blight.gift.glyph", Stat.DungeonSight, "Blight pact gift Glyph Tithe (tier 2): chance (percent) of an extra glyph per kill in the mist", 1.5f, unit: "%"),
            new Tunables.Knob("blight.gift.rune", Stat.DungeonSight, "Blight pact gift Rune Tithe (tier 2): chance (percent) of an extra rune of the common pool per kill in the mist", 1f, unit: "%"),
            new Tunables.Knob("blight.gift.uncut-trigger", Stat.DungeonSight, "Blight pact gift Trigger Gem Tithe (tier 3): chance (percent) of an extra Uncut Trigger Gem per kill in the mist", 0.5f, unit: "%"),
            new Tunables.Knob("blight.gift.uncut-effect", Stat.DungeonSight, "Blight pact gift Skill Gem Tithe (tier 3): chance (percent) of an extra Uncut Skill Gem per kill in the mist", 0.5f, unit: "%"),
            new Tunables.Knob("blight.gift.uncut-support", Stat.DungeonSight, "Blight pact gift Support Gem Tithe (tier 3): chance (percent) of an extra Uncut Support Gem per kill in the mist", 0.5f, unit: "%"),

            // ...and the prices.
            new Tunables.Knob("blight.price.damage", Stat.DungeonSight, "Blight pact price of Sharp Fangs (tier 2): more damage of the mist's creatures", 0.2f, true),
            new Tunables.Knob("blight.price.health", Stat.DungeonSight, "Blight pact price of Swollen Flesh (tier 2): more health of the mist's creatures", 0.3f, true),
            new Tunables.Knob("blight.price.stars", Stat.DungeonSight, "Blight pact price of the Crowned Host (tier 3): stars added to the mist's new creatures", 1f),
            new Tunables.Knob("blight.price.taken", Stat.DungeonSight, "Blight pact price of Thin Skin (tier 2): increased damage taken by players inside", 0.15f, true),
            new Tunables.Knob("blight.price.regen", Stat.DungeonSight, "Blight pact price of Red Famine (tier 1): reduced health regeneration of players inside", 0.5f, true),
            new Tunables.Knob("blight.price.stagger", Stat.DungeonSight, "Blight pact price of Crushing Blows (tier 1): increased stagger power of the mist creatures' hits", 0.5f, true),
            new Tunables.Knob("blight.price.speed", Stat.DungeonSight, "Blight pact price of Swift Hunters (tier 2): increased movement speed of the mist's creatures", 0.2f, true),
            new Tunables.Knob("blight.price.attack", Stat.DungeonSight, "Blight pact price of Frenzied Claws (tier 2): increased attack speed of the mist's creatures", 0.2f, true),
            new Tunables.Knob("blight.price.fire", Stat.DungeonSight, "Blight pact price of Burning Blood (tier 2): damage of the mist's creatures gained as extra fire", 0.2f, true),
            new Tunables.Knob("blight.price.frost", Stat.DungeonSight, "Blight pact price of Frozen Blood (tier 2): damage of the mist's creatures gained as extra frost", 0.2f, true),
            new Tunables.Knob("blight.price.lightning", Stat.DungeonSight, "Blight pact price of Storm Blood (tier 2): damage of the mist's creatures gained as extra lightning", 0.2f, true),
            new Tunables.Knob("blight.price.poison", Stat.DungeonSight, "Blight pact price of Venom Blood (tier 2): damage of the mist's creatures gained as extra poison", 0.2f, true),
            new Tunables.Knob("blight.price.spirit", Stat.DungeonSight, "Blight pact price of Grave Blood (tier 2): damage of the mist's creatures gained as extra spirit", 0.2f, true),
            new Tunables.Knob("blight.price.armour", Stat.DungeonSight, "Blight pact price of Iron Hides (tier 2): more armour of the mist's creatures (a share of a full creature armour in every land)", 1f, true),
            new Tunables.Knob("blight.price.resist", Stat.DungeonSight, "Blight pact price of Warded Flesh (tier 2): resistance points of the mist's creatures against fire, frost, lightning, poison and spirit", 0.25f, true),
        };
    }
}
