/*
 * Supplies the map affix definitions, each pairing a tiered bonus with an optional tiered danger.
 * When the loot catalog has affix rows, each row becomes a definition with its tiers put in rank
 * order, and the list is cached until the catalog's load count changes. With no rows, a fixed
 * fallback list is served instead. Definitions missing effects, both catalog ones and every
 * fallback entry, are completed by Spec.Fill. Fill matches on the affix id and fills only the
 * parts still empty. Get looks an affix up by id through the same path.
 */
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;

namespace PassiveTree.Encounters.HallMaps
{
    // ------------------------------------------------------------
    // Map affixes: permanent boons and dangers, with tiers, a minimum level per tier and a weight per tier.
    // The loot catalog is the source for the names the player sees, the affix text, the effects and the
    // tiers; below are fallbacks for when the catalog has no rows.
    // ------------------------------------------------------------
    public static class MapAffixes
    {
        /// <summary>
        /// Definitions built from catalog rows; All reuses them while builtFor still equals
        /// LootCatalog.Loads.
        /// </summary>
        static List<MapAffixDef> built;
        /// <summary>
        /// Load count the cache was built for; -1 matches no load.
        /// </summary>
        static int builtFor = -1;

        /// <summary>
        /// Returns the catalog-backed list whenever any rows exist, otherwise Fallback. Callers
        /// share the cached list instance itself. Example: after a build at Loads 2, every call
        /// returns the same list until a catalog reload makes Loads 3, and then the rows are
        /// converted again.
        /// </summary>
        public static List<MapAffixDef> All
        {
            get
            {
                var rows = LootCatalog.MapAffixes;
                // An empty catalog leaves the cache neither cleared nor rebuilt.
                if (rows.Count == 0) return Fallback;

                // Built the first time this catalog's rows are seen, and again only when the catalog changes.
                if (built == null || builtFor != LootCatalog.Loads)
                {
                    built = rows.Select(FromRow).ToList();
                    builtFor = LootCatalog.Loads;
                }

                return built;
            }
        }

        /// <summary>
        /// Converts one catalog row. Every per-tier array comes from the same sorted tier list, so
        /// index k in Bonus, Danger, Ranks, TierMinLevel and TierWeight always describes the same
        /// tier, lowest rank first.
        /// </summary>
        static MapAffixDef FromRow(LootCatalog.MapAffixRow r)
        {
            // Rows may list tiers in any order; sorting by TierNames.Rank fixes the order before
            // the parallel arrays are built.
            var tiers = r.Tiers.OrderBy(t => TierNames.Rank(t.Id)).ToList();
            // An empty Family falls back to the id, an empty Needs becomes null, and missing lists
            // become empty ones. MinLevel is the lowest tier minimum: tiers needing 10, 3 and 20
            // give 3, and a row with no tiers gives 0.
            var d = new MapAffixDef
            {
                Id = r.Id,
                Family = string.IsNullOrEmpty(r.Family) ? r.Id : r.Family,
                Weight = r.Weight,
                Needs = string.IsNullOrEmpty(r.Needs) ? null : r.Needs,
                OneTier = r.OneTier,
                Excludes = r.Excludes ?? new string[0],
                Text = r.Text,
                DangerText = r.DangerText,
                Name = r.Name,
                Mods = r.Mods ?? new List<LootCatalog.ModTemplate>(),
                DangerMods = r.DangerMods ?? new List<LootCatalog.ModTemplate>(),
                BonusRound = r.BonusRound ?? "",
                DangerRound = r.DangerRound ?? "",
                Bonus = tiers.Select(t => t.Bonus).ToArray(),
                Danger = tiers.Select(t => t.Danger).ToArray(),
                Ranks = tiers.Select(t => TierNames.Rank(t.Id)).ToArray(),
                TierMinLevel = tiers.Select(t => t.MinLevel).ToArray(),
                TierWeight = tiers.Select(t => t.Weight).ToArray(),
                MinLevel = tiers.Count > 0 ? tiers.Min(t => t.MinLevel) : 0,
            };

            // A row without mods has no effect. Self-heal: keep the name and text from the catalog,
            // take the effects the code has.
            if (d.Mods.Count == 0)
            {
                // Fill adds mods only for ids it knows; for any other id the mods stay empty and
                // nothing is reported. Name and text taken from the row are kept, because Set
                // fills only empty ones.
                Spec.Fill(d);
                // A problem is recorded only when the fallback actually supplied mods.
                if (d.Mods.Count > 0) LootCatalog.Problems.Add("map affix " + d.Id + ": no mods - fallback ones used (update the catalog row)");
            }

            return d;
        }

        /// <summary>
        /// Built-in affixes served when the catalog has no rows, each with five tier values.
        /// Entries without Danger have no danger side and get an empty DangerMods from Set. Their
        /// names, texts and mods come from Spec.Fill in the static constructor.
        /// </summary>
        static readonly List<MapAffixDef> Fallback = new List<MapAffixDef>
        {
            new MapAffixDef { Id = "racks-elites", Family = "racks", Bonus = new[]{1f,2f,2f,3f,3f}, Danger = new[]{1f,2f,2f,3f,3f} },
            new MapAffixDef { Id = "chests-health", Family = "chests", Bonus = new[]{20f,30f,40f,50f,60f}, Danger = new[]{20f,27f,35f,42f,50f} },
            new MapAffixDef { Id = "rarity-damage", Family = "rarity", Bonus = new[]{20f,27f,35f,42f,50f}, Danger = new[]{16f,22f,28f,34f,40f} },
            new MapAffixDef { Id = "veins-rockfall", Family = "veins", Needs = "OreHall", Bonus = new[]{1f,2f,2f,3f,3f}, Danger = new[]{1f,1f,1f,1f,1f} },
            new MapAffixDef { Id = "extra-undead", Family = "extra", Needs = "Burial", Bonus = new[]{6f,8f,10f,12f,15f}, Danger = new[]{20f,27f,35f,42f,50f} },
            new MapAffixDef { Id = "gold-mines", Family = "gold", Bonus = new[]{30f,40f,50f,65f,80f}, Danger = new[]{2f,2f,3f,3f,4f} },
            new MapAffixDef { Id = "stars-all", Family = "stars", Bonus = new[]{1f,1f,1f,2f,2f} },
            new MapAffixDef { Id = "boss-stars", Family = "boss-stars", Weight = 0.8f, Needs = "top-boss", Bonus = new[]{1f,1f,2f,2f,3f} },
            new MapAffixDef { Id = "kill-loot", Family = "kill-loot", Bonus = new[]{10f,16f,22f,30f,40f}, Danger = new[]{15f,22f,30f,40f,50f} },
            new MapAffixDef { Id = "extra-bosses", Family = "extra-bosses", Weight = 0.4f, Needs = "boss-room", Bonus = new[]{1f,1f,1f,1f,2f} },
            new MapAffixDef { Id = "unique-sure", Family = "unique-sure", Weight = 0.03f, OneTier = true, Bonus = new[]{1f,1f,1f,1f,1f} },
        };

        /// <summary>
        /// Static field initializers run before this body, so Fallback already exists when each
        /// entry is completed here, before any member of the class is used.
        /// </summary>
        static MapAffixes()
        {
            foreach (var d in Fallback) Spec.Fill(d);
        }

        /// <summary>
        /// Linear search over whichever list All serves. Returns null for an id that is not in that
        /// list.
        /// </summary>
        public static MapAffixDef Get(string id) => All.FirstOrDefault(a => a.Id == id);

        // Effects for the fallback list and the self-heal.
        internal static class Spec
        {
            /// <summary>
            /// Builds a mod template; with no subjects passed, Overs is null rather than an empty
            /// array.
            /// </summary>
            static LootCatalog.ModTemplate M(Stat s, Form f, float scale, params Subject[] chips) =>
                new LootCatalog.ModTemplate { Stat = s, Form = f, Scale = scale, Overs = chips.Length > 0 ? chips : null };

            /// <summary>
            /// Chooses effects and wording by affix id; an id not in the switch leaves the
            /// definition unchanged.
            /// </summary>
            internal static void Fill(MapAffixDef d)
            {
                switch (d.Id)
                {
                    case "racks-elites":
                        Set(d, "Armed Watch",
                            "+{0} item racks in the rooms", "+{0} elite guards",
                            "whole", "whole",
                            M(Stat.MapExtra, Form.Native, 1f, Subject.ItemRack),
                            M(Stat.MapExtra, Form.Native, 1f, Subject.EliteGuard)); break;
                    case "chests-health":
                        Set(d, "Heavy Coffers",
                            "{0}% more items from chests", "enemies have {0}% more health",
                            "", "",
                            M(Stat.ItemQuantityPct, Form.Native, 0.01f, Subject.AtChest),
                            M(Stat.MaxHealthPct, Form.More, 0.01f, Subject.HallsEnemy)); break;
                    case "rarity-damage":
                        Set(d, "Gilded Peril",
                            "{0}% increased rarity of items found", "enemies deal {0}% more damage",
                            "", "",
                            M(Stat.ItemRarityPct, Form.Native, 0.01f),
                            M(Stat.DamagePct, Form.More, 0.01f, Subject.HallsEnemy)); break;
                    case "veins-rockfall":
                        Set(d, "Restless Stone",
                            "+{0} ore veins in the ore halls", "rockfalls in the fight rooms",
                            "whole", "whole",
                            M(Stat.MapExtra, Form.Native, 1f, Subject.OreVein),
                            M(Stat.MapRockfall, Form.Native, 1f)); break;
                    case "extra-undead":
                        Set(d, "Grave Spoils",
                            "{0}% chance of extra equipment from fitting kills", "undead groups {0}% stronger",
                            "", "",
                            M(Stat.ExtraChance, Form.Native, 0.01f, Subject.HallsKill),
                            M(Stat.MaxHealthPct, Form.More, 0.01f, Subject.HallsEnemy, Subject.VsUndead)); break;
                    case "gold-mines":
                        Set(d, "Runed Hoard",
                            "{0}% more gold", "{0} rune mines in every fight room",
                            "", "whole",
                            M(Stat.ItemQuantityPct, Form.Native, 0.01f, Subject.GoldCoins),
                            M(Stat.MapExtra, Form.Native, 1f, Subject.Mines)); break;
                    // Bonus-only affixes pass an empty danger text and a null danger mod.
                    case "stars-all":
                        Set(d, "Rising Host",
                            "+{0} stars to every enemy, bosses too (more loot from each)", "",
                            "tier", "",
                            M(Stat.MapStars, Form.Native, 1f), null); break;
                    case "boss-stars":
                        Set(d, "Crowned Guardian",
                            "+{0} stars to the final boss", "",
                            "tier", "",
                            M(Stat.MapStars, Form.Native, 1f, Subject.FinalBoss), null); break;
                    case "kill-loot":
                        Set(d, "Spoils of the Fallen",
                            "{0}% more items and {1}% more rarity from kills", "",
                            "", "",
                            M(Stat.ItemQuantityPct, Form.Native, 0.01f, Subject.HallsKill),
                            M(Stat.ItemRarityPct, Form.Native, 0.01f, Subject.HallsKill)); break;
                    case "extra-bosses":
                        Set(d, "Twin Thrones",
                            "+{0} bosses in every boss room", "",
                            "tier", "",
                            M(Stat.MapExtra, Form.Native, 1f, Subject.ExtraBoss), null); break;
                    case "unique-sure":
                        Set(d, "Fated Treasure",
                            "Every boss and unique enemy drops a unique item", "",
                            "tier", "",
                            M(Stat.MapUniqueSure, Form.Native, 1f), null); break;
                }
            }

            /// <summary>
            /// Name, text and danger text are filled only where empty, so catalog wording wins.
            /// Mods, danger mods and both rounding settings are replaced together, and only when
            /// there are no mods yet, so each rounding setting stays with its mod. A null dmod
            /// gives an empty danger list.
            /// </summary>
            static void Set(MapAffixDef d, string name, string text, string danger,
                        string br, string dr,
                        LootCatalog.ModTemplate bonus, LootCatalog.ModTemplate dmod)
            {
                if (string.IsNullOrEmpty(d.Name)) d.Name = name;
                if (string.IsNullOrEmpty(d.Text)) d.Text = text;
                if (string.IsNullOrEmpty(d.DangerText)) d.DangerText = danger;
                if (d.Mods == null || d.Mods.Count == 0)
                {
                    d.BonusRound = br; d.DangerRound = dr;
                    d.Mods = new List<LootCatalog.ModTemplate> { bonus };
                    d.DangerMods = dmod == null ? new List<LootCatalog.ModTemplate>() : new List<LootCatalog.ModTemplate> { dmod };
                }
            }
        }

        public const int Max = 6;
    }
}
