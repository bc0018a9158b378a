/*
 * Decides how saved passive-tree allocations and mastery choices carry over when the tree's node
 * data changes. Capture packs a node's links, stat themes, option count, chosen option key and
 * category into a Base64 record, and Fields unpacks it. CompatibleRemote and Restore use the
 * option key inside that record to realign a mastery choice whose index no longer fits. Restore
 * rebuilds the allocated set and choice map from a comma list, after which RefundEmptied and
 * PruneDisconnected drop empty nodes and anything no longer linked to the root. The families
 * table, filled once in the static constructor, feeds the theme strings that the records and
 * CompatibleStrict compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree
{
    public static class NodeUpdatePolicy
    {
        public const string SaveKey = "pt.nodeIdentity.r";
        /// <summary>
        /// Sentinel stored in place of a choice index. It sits far below -1, so it is distinct from
        /// both "no choice" and any real option index. Restore and CompatibleRemote treat it as a
        /// choice that must be found again by option key.
        /// </summary>
        public const int RemovedChoice = -1000;
        /// <summary>
        /// Maps each stat to exactly one family key. Registering a stat twice makes Dictionary.Add
        /// throw inside the static constructor.
        /// </summary>
        static readonly Dictionary<Stat, string> families = new Dictionary<Stat, string>();
        /// <summary>
        /// Families that describe general upkeep; Themes drops them whenever any other family is
        /// present.
        /// </summary>
        static readonly HashSet<string> neutral = new HashSet<string> { "attributes", "health", "stamina", "eitr", "utility" };
        /// <summary>
        /// Maps alternate category spellings to the canonical ones returned by CanonCategory.
        /// Lookup is ordinal, so a spelling must match exactly, and two different spellings map to
        /// gathering.
        /// </summary>
        static readonly Dictionary<string,string> CategoryAlias = new Dictionary<string,string>(StringComparer.Ordinal) { {"блокирование","blocking"},{"строительство","building"},{"дубина","club"},{"земледелие","farming"},{"огонь-и-поджог","fire-and-ignition"},{"рыбалка","fishing"},{"здоровье","health"},{"ближний-бой","melee"},{"парирование","parry"},{"плавание","swimming"},{"кулаки","unarmed"},{"добыча-древесины","woodcutting"},{"броня","armour"},{"сбор-ресурсов","gathering"},{"добыча","gathering"},{"охота","hunting"},{"добыча-руды","ore-mining"},{"кузнечное-дело","smithing"},{"выносливость","stamina"},{"скрытность","stealth"} };
        /// <summary>
        /// Registers every stat family once, before any member runs. Keys such as fire, frost,
        /// poison, secondary and night are given no stats, so no stat ever resolves to them.
        /// </summary>
        static NodeUpdatePolicy()
        {
            // All stats of one weapon class share one key, so a node mixing damage, speed and cost
            // for that class still yields a single theme.
            Family("weapon:Pickaxes", Stat.Dmg_Pickaxes, Stat.Spd_Pickaxes, Stat.CritChance_Pickaxes, Stat.CritDamage_Pickaxes, Stat.StunChance_Pickaxes, Stat.Stagger_Pickaxes);
            Family("weapon:Swords", Stat.Dmg_Swords, Stat.Spd_Swords, Stat.CritChance_Swords, Stat.CritDamage_Swords, Stat.StunChance_Swords, Stat.Stagger_Swords, Stat.Cost_Swords);
            Family("weapon:Knives", Stat.Dmg_Knives, Stat.Spd_Knives, Stat.CritChance_Knives, Stat.CritDamage_Knives, Stat.StunChance_Knives, Stat.Stagger_Knives, Stat.KnifeAltThrow, Stat.Cost_Knives);
            Family("weapon:Clubs", Stat.Dmg_Clubs, Stat.Spd_Clubs, Stat.CritChance_Clubs, Stat.CritDamage_Clubs, Stat.StunChance_Clubs, Stat.Stagger_Clubs, Stat.Cost_Clubs);
            Family("weapon:Polearms", Stat.Dmg_Polearms, Stat.Spd_Polearms, Stat.CritChance_Polearms, Stat.CritDamage_Polearms, Stat.StunChance_Polearms, Stat.Stagger_Polearms, Stat.Cost_Polearms);
            Family("weapon:Spears", Stat.Dmg_Spears, Stat.Spd_Spears, Stat.CritChance_Spears, Stat.CritDamage_Spears, Stat.StunChance_Spears, Stat.Stagger_Spears, Stat.Cost_Spears);
            Family("weapon:Axes", Stat.Dmg_Axes, Stat.Spd_Axes, Stat.CritChance_Axes, Stat.CritDamage_Axes, Stat.StunChance_Axes, Stat.Stagger_Axes, Stat.Cost_Axes);
            Family("weapon:Unarmed", Stat.Dmg_Unarmed, Stat.BareHandDamageFlat, Stat.Spd_Unarmed, Stat.CritChance_Unarmed, Stat.CritDamage_Unarmed, Stat.StunChance_Unarmed, Stat.Stagger_Unarmed, Stat.UnarmedMightScale);
            Family("weapon:Bows", Stat.ExtraArrowsKeystone, Stat.BowDrawSpeedPct, Stat.ExtraArrows, Stat.Dmg_Bows, Stat.CritChance_Bows, Stat.CritDamage_Bows, Stat.StunChance_Bows, Stat.Stagger_Bows, Stat.DrawSpeedPct, Stat.ArrowRecoverChance, Stat.ArrowRangePct, Stat.AccuracyPct, Stat.Cost_Bows);
            Family("weapon:Crossbows", Stat.ExtraBolts, Stat.LoadedBolts, Stat.FireRatePct, Stat.Dmg_Crossbows, Stat.CritChance_Crossbows, Stat.CritDamage_Crossbows, Stat.StunChance_Crossbows, Stat.Stagger_Crossbows, Stat.Cost_Crossbows);
            Family("weapon:ElementalMagic", Stat.Dmg_ElementalMagic, Stat.CritChance_ElementalMagic, Stat.CritDamage_ElementalMagic, Stat.StunChance_ElementalMagic, Stat.Stagger_ElementalMagic, Stat.Cost_ElementalMagic);
            Family("weapon:BloodMagic", Stat.Dmg_BloodMagic, Stat.CritChance_BloodMagic, Stat.CritDamage_BloodMagic, Stat.StunChance_BloodMagic, Stat.Stagger_BloodMagic, Stat.Cost_BloodMagic);
            Family("weapon:Staves", Stat.Dmg_Staves, Stat.CritChance_Staves, Stat.CritDamage_Staves);
            Family("weapon:BareHands", Stat.CritChance_BareHands, Stat.CritDamage_BareHands, Stat.StunChance_BareHands, Stat.Stagger_BareHands, Stat.BareHandDamagePct);
            Family("weapon:Bombs", Stat.CritChance_Bombs, Stat.CritDamage_Bombs, Stat.StunChance_Bombs, Stat.Stagger_Bombs, Stat.BlastRadiusPct, Stat.DoubleBlastChance, Stat.BombMine, Stat.BombReturnBlast);
            Family("weapon:Scepters", Stat.CritChance_Scepters, Stat.CritDamage_Scepters, Stat.StunChance_Scepters, Stat.Stagger_Scepters, Stat.Dmg_Scepters, Stat.Spd_Scepters, Stat.Cost_Scepters);
            Family("weapon:Traps", Stat.CritChance_Traps, Stat.CritDamage_Traps, Stat.StunChance_Traps, Stat.Stagger_Traps, Stat.Dmg_Traps, Stat.Spd_Traps, Stat.Cost_Traps);
            Family("weapon:OneHanded", Stat.Dmg_OneHanded, Stat.Spd_OneHanded, Stat.Cost_OneHanded);
            Family("weapon:TwoHanded", Stat.Dmg_TwoHanded, Stat.Spd_TwoHanded, Stat.Cost_TwoHanded);
            Family("weapon:Paired", Stat.Dmg_Paired, Stat.Spd_Paired, Stat.Cost_Paired);
            Family("weapon:Shooting", Stat.Dmg_Shooting, Stat.Cost_Shooting);
            Family("weapon:Magical", Stat.Dmg_Magical, Stat.Spd_Magical, Stat.Cost_Magical);
            Family("weapon:Throwing", Stat.Dmg_Throwing, Stat.Spd_Throwing, Stat.Cost_Throwing, Stat.ThrownReturnOnImpact, Stat.ThrownReturnOnKill);
            Family("weapon:Torch", Stat.Spd_Torch);
            Family("attributes", Stat.AttrMight, Stat.AttrFinesse, Stat.AttrSpirit);
            Family("health", Stat.MaxHealthFlat, Stat.MaxHealthPct, Stat.HealthRegenPct, Stat.HealthRegenFlat, Stat.HealthRegenTickRatePct);
            Family("stamina", Stat.MaxStaminaFlat, Stat.MaxStaminaPct, Stat.StaminaRegenPct);
            Family("eitr", Stat.MaxEitrFlat, Stat.MaxEitrPct, Stat.EitrRegenPct);
            Family("armor", Stat.ArmorFlat, Stat.ArmorPct, Stat.EquipmentMovePenaltyReductionPct);
            Family("shield", Stat.ShieldFlat, Stat.ShieldPct);
            Family("resistance", Stat.FireResistPct, Stat.FrostResistPct, Stat.PoisonResistPct, Stat.LightningResistPct, Stat.ElementalResistPct, Stat.AilmentResistPct);
            Family("weather", Stat.ColdResistPct, Stat.WetResistPct, Stat.DryingPct);
            Family("defense", Stat.DamageTakenPct, Stat.StaggerResistPct, Stat.GlancingChance, Stat.UnarmedDamageTakenPct);
            Family("block", Stat.BlockPowerPct, Stat.DualShield, Stat.ShieldBlockThorns);
            Family("parry", Stat.ParryBonusPct, Stat.ParryRecoverPct, Stat.ParryStunArea, Stat.ParryThorns, Stat.ParryDoubleThorns);
            Family("dodge", Stat.DodgeChance, Stat.DodgeSpeedPct, Stat.EvasionRating, Stat.EvasionRatingPct);
            Family("fire"); Family("frost"); Family("corrosion", Stat.CorrosionStun, Stat.CorrosionThorns);
            Family("poison"); Family("lightning", Stat.ShockStunChance); Family("bleed", Stat.BleedBurstPct);
            Family("ailment", Stat.AilmentDurationPct, Stat.DamageOverTimeSpeedPct);
            Family("thorns", Stat.ThornsPoison, Stat.ThornsPct, Stat.ThornsElemental); Family("crit", Stat.CritChance, Stat.CritDamagePct);
            Family("combat", Stat.DamagePct, Stat.AttackSpeedPct, Stat.SkillSpeedPct, Stat.StunChance, Stat.OnslaughtChance, Stat.OnslaughtPowerPct, Stat.KnockbackPct, Stat.LifestealPct, Stat.AreaPct, Stat.SeriesLimit);
            Family("secondary"); Family("melee", Stat.MeleeAttackSpeedPct); Family("spell", Stat.CastSpeedPct, Stat.EitrCostPct);
            Family("projectile", Stat.ExtraProjectiles, Stat.ProjectilePierce, Stat.ProjectileChain, Stat.ProjectileBounce, Stat.AdditionalProjectileChance, Stat.ProjectilePierceChance, Stat.ProjectileChainChance, Stat.ProjectileBounceChance, Stat.ProjectileSpeedPct);
            Family("woodcutting", Stat.WoodDropChance, Stat.WoodcuttingSpeedPct, Stat.TreeOneHitChance, Stat.DoubleTreeCritChance);
            Family("mining", Stat.OreDropChance, Stat.ExtraBarChance, Stat.MiningSpeedPct, Stat.OreBlockOneHitChance, Stat.MineAreaDamagePct);
            Family("gathering", Stat.ExtraPickupChance, Stat.PickupRangePct, Stat.MassPickupRadius, Stat.UnarmedGather, Stat.UnarmedToolTier, Stat.GatheringSpeedPct);
            Family("farming", Stat.ExtraHarvestChance, Stat.GrowSpeedPct, Stat.CropYieldChance, Stat.PlantWild, Stat.SowWild, Stat.MassPlant, Stat.PlantCrowding, Stat.CultivatorStaminaPct);
            Family("fishing", Stat.FishBiteChance, Stat.FishStaminaPct, Stat.ExtraFishChance); Family("hunting", Stat.HunterDropChance);
            Family("livestock", Stat.TamingSpeedPct, Stat.FeedDurationPct, Stat.BreedChancePct, Stat.TamedDamagePct);
            Family("beekeeping", Stat.HoneyYieldPct, Stat.HiveSpeedPct);
            Family("building", Stat.BuildCostReductionPct, Stat.BuildRainReductionPct, Stat.BuildRangeFlat, Stat.BuildDurabilityPct, Stat.MassRepair, Stat.CraftNoRoof);
            Family("smithing", Stat.CraftDurabilityPct, Stat.SmeltSpeedPct); Family("cooking", Stat.CookSpeedPct, Stat.NoOvercook, Stat.FoodCraftPct, Stat.FoodExtraChance); Family("potion", Stat.PotionPowerPct);
            Family("mead", Stat.FermentSpeedPct, Stat.MeadPowerPct, Stat.OilPowerPct, Stat.OilKeepPct, Stat.OilOnFists, Stat.OilOnClubs, Stat.OilOnMove);
            Family("consumption", Stat.DoubleFoodChance, Stat.FoodNoDecay, Stat.FoodPhysicalPerHealth, Stat.FoodSpeedPerStamina, Stat.FoodElementalPerEitr, Stat.RawFoodSafe, Stat.FoodPowerPct, Stat.FoodDurationPct, Stat.PotionDurationPct, Stat.MeadKeepPct);
            Family("sailing", Stat.SailSpeedPct, Stat.SailControlPct, Stat.SmallTailwindChance); Family("swimming", Stat.SwimSpeedPct, Stat.WaterMelee);
            Family("exploration", Stat.ExploreRadiusPct, Stat.TorchBurnPct); Family("stealth", Stat.NoisePct, Stat.StealthPct, Stat.BackstabPct);
            Family("movement", Stat.MoveSpeedPct, Stat.RunStaminaPct, Stat.CartPullPct, Stat.Slide); Family("jump", Stat.JumpPct, Stat.JumpRangePct, Stat.FallDamagePct, Stat.DoubleJump, Stat.SafeFall); Family("air", Stat.Glide, Stat.GlideLow, Stat.GlideCloud, Stat.GlideStorm, Stat.GlideRain, Stat.GlideWetStorm); Family("night");
            Family("comfort", Stat.ComfortFlat, Stat.ComfortWoodChance, Stat.ComfortWoodcuttingSpeedPct, Stat.ComfortHarvestChance, Stat.RestedDurationPct);
            Family("utility", Stat.FloorAsRoof, Stat.CarryWeightFlat, Stat.CraftFromChests, Stat.PushDoors, Stat.AutoRefuel, Stat.PortalMetal, Stat.SleepByFire, Stat.DualUtility, Stat.DeathPin, Stat.BuffDurationPct, Stat.StatusDurationPct, Stat.XpGainPct);
        }
        /// <summary>
        /// Adds each stat under key. A duplicate stat throws ArgumentException, which surfaces as a
        /// type-initialization failure of this class.
        /// </summary>
        static void Family(string key, params Stat[] stats) { foreach (Stat st in stats) families.Add(st, key); }
        /// <summary>
        /// Unregistered stats get a per-stat key; for example, stat value 57 becomes "stat:57",
        /// which counts as non-neutral in Themes.
        /// </summary>
        public static string FamilyOf(Stat stat) { return families.TryGetValue(stat, out string k) ? k : "stat:" + (int)stat; }
        /// <summary>
        /// Builds the theme from the node's own mods plus the mods of every option, so a mastery's
        /// theme covers all of its options, not just the chosen one.
        /// </summary>
        static string Theme(Node node)
        {
            // Travel nodes are treated as attributes whatever their mods are.
            if (node.Size == NodeSize.Travel) return "attributes";
            // These three ids with a single cost or flat eitr mod are forced into spell instead of
            // whatever Themes would derive from that mod.
            if ((node.Id == "g0_b_i1" || node.Id == "g0_b_i2" || node.Id == "g0_b_i3") && node.Mods.Count == 1 && (node.Mods[0].Key == Stat.CostPct || node.Mods[0].Key == Stat.MaxEitrFlat)) return "spell";
            IEnumerable<Stat> stats = node.Mods.Select(m => m.Key);
            if (node.Options != null) stats = stats.Concat(node.Options.SelectMany(o => o.Mods).Select(m => m.Key));
            return Themes(stats);
        }
        /// <summary>
        /// Turns stats into a sorted, semicolon-joined set of family keys after the neutral-family
        /// rules below.
        /// </summary>
        static string Themes(IEnumerable<Stat> stats)
        {
            var themes = new HashSet<string>(stats.Select(FamilyOf), StringComparer.Ordinal);
            // Neutral families count only when nothing else is present, so {health, crit,
            // attributes} becomes "crit".
            if (themes.Any(t => !neutral.Contains(t))) themes.RemoveWhere(neutral.Contains);
            else if (themes.Count > 0 && themes.All(t => t == "health" || t == "stamina" || t == "eitr")) { themes.Clear(); themes.Add("resources"); }
            // Ordinal sorting makes the string independent of mod order, so equal stat sets always
            // give equal themes; an empty set gives an empty string.
            return string.Join(";", themes.OrderBy(t => t, StringComparer.Ordinal));
        }
        /// <summary>
        /// Duplicate links collapse and their order is fixed, so a saved links field compares equal
        /// as long as the neighbor set is unchanged.
        /// </summary>
        static string Links(Node node) { return string.Join(";", node.Links.Distinct().OrderBy(id => id, StringComparer.Ordinal)); }
        /// <summary>
        /// Identifies an option by the stats it touches, not by magnitudes or position. Mods on
        /// stats 12, 5 and 12 give "5;12". Options with the same stat set share a key, and the
        /// searches below take the first matching index.
        /// </summary>
        public static string OptionKey(NodeOption option) { return string.Join(";", option.Mods.Select(m => (int)m.Key).Distinct().OrderBy(i => i)); }
        /// <summary>
        /// UTF-8 then Base64, so the newline-separated record contains no commas or colons and
        /// survives the comma and colon splitting in Read and Restore.
        /// </summary>
        static string Encode(string value) { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value)); }
        /// <summary>
        /// Record fields in order are version "2", links, theme, option count, key of the chosen
        /// option, and category. The key is empty when there are no options or choice lies outside
        /// 0..count-1, which includes RemovedChoice.
        /// </summary>
        public static string Capture(Node node, int choice) { int count=node.Options?.Count??0; string key=count>0&&choice>=0&&choice<count?OptionKey(node.Options[choice]):"";
            return Encode("2\n"+Links(node)+"\n"+Theme(node)+"\n"+count.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\n"+key+"\n"+TreeRemote.CategoryOf(node.Id)); }
        /// <summary>
        /// Returns field 5 only for version-2 records with at least six fields. Short records,
        /// other versions and text that is not valid Base64 all give null.
        /// </summary>
        public static string SavedCategory(string saved) { string[] p=Fields(saved); return p==null||p.Length<6||p[0]!="2"?null:p[5]; }
        /// <summary>
        /// Decodes a Capture record into its fields. Only malformed Base64, which raises
        /// FormatException, is turned into null.
        /// </summary>
        static string[] Fields(string saved)
        {
            try
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(saved)).Split('\n');
            }
            catch (FormatException)
            {
                return null;
            }
        }
        /// <summary>
        /// Null or empty input and unlisted names are returned unchanged; only listed spellings are
        /// replaced by their canonical name.
        /// </summary>
        public static string CanonCategory(string category) { return string.IsNullOrEmpty(category) || !CategoryAlias.TryGetValue(category, out string canon) ? category : canon; }
        /// <summary>
        /// Always returns true; only the out choice varies. For a mastery, a valid old index wins,
        /// then the first option whose key matches saved field 4, then the fixed convenience
        /// choice, then -1. Example: RemovedChoice with saved key "5;12" and option keys "3" and
        /// "5;12" gives choice 1.
        /// </summary>
        public static bool CompatibleRemote(Node node, string saved, int oldChoice, out int choice)
        {
            // The fixed choice is computed up front but used only when neither the old index nor
            // the saved key applies.
            choice = oldChoice; int fixedChoice = Masteries.IsConvenience(node) ? Masteries.AttributesChoice(node) : -1;
            // Non-mastery nodes keep their old value, except that RemovedChoice is reset to -1.
            if (!node.IsMastery) { if (oldChoice==RemovedChoice) choice=-1; return true; }
            // A record that fails to decode or has fewer than five fields leaves the key empty,
            // which skips the key search below.
            string[] parts=Fields(saved); string saveKey=parts!=null&&parts.Length>=5?parts[4]:""; int count=node.Options!=null?node.Options.Count:0;
            // Any in-range index is kept even if the option at that index changed. The key is
            // consulted only for negative, removed or out-of-range choices.
            if (oldChoice != RemovedChoice && oldChoice >= 0 && oldChoice < count) return true;
            if(!string.IsNullOrEmpty(saveKey)){for(int m=0;m<count;m++) if(OptionKey(node.Options[m])==saveKey){choice=m;return true;}}
            choice=fixedChoice>=0?fixedChoice:-1; return true;
        }
        /// <summary>
        /// Parses comma-separated "id:value" entries, splitting each at its first colon so values
        /// may contain colons. Entries without a colon or starting with one are skipped, and a
        /// later duplicate id overwrites an earlier one. Null or empty text gives an empty map.
        /// </summary>
        public static Dictionary<string,string> Read(string text) { var d=new Dictionary<string,string>(StringComparer.Ordinal); if(!string.IsNullOrEmpty(text)) foreach(string e in text.Split(',')){int i=e.IndexOf(':');if(i>0)d[e.Substring(0,i)]=e.Substring(i+1);} return d; }
        /// <summary>
        /// Delegates to CompatibleRemote, so it likewise never rejects a saved choice.
        /// </summary>
        public static bool Compatible(Node node, string saved, int oldChoice, out int choice) { return CompatibleRemote(node,saved,oldChoice,out choice); }
        /// <summary>
        /// Stricter check that can return false. The record must decode, be version 1 or 2 with at
        /// least five fields, list exactly the node's current links, and share at least one theme
        /// with the node.
        /// </summary>
        static bool CompatibleStrict(Node node, string saved, int oldChoice, out int choice)
        {
            choice = oldChoice; string[] parts = Fields(saved);
            if (parts == null) return false;
            if (parts.Length < 5 || (parts[0] != "1" && parts[0] != "2") ||
                parts[1] != Links(node)) return false;
            // Two empty theme strings each split to a single empty entry, so they count as
            // overlapping.
            if (!new HashSet<string>(parts[2].Split(';'), StringComparer.Ordinal).Overlaps(Theme(node).Split(';'))) return false;
            int count = node.Options?.Count ?? 0;
            // NumberStyles.None rejects signs, spaces and separators, so only a plain digit string
            // parses.
            if (!int.TryParse(parts[3], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int saved_count)) return false;
            // A node saved without options stays compatible only if it still has none.
            if (saved_count == 0) return count == 0;
            // count is never negative, so any negative old choice is accepted here without looking
            // at the options.
            if (oldChoice < 0) return count >= 0;
            // An index at or past the saved option count cannot have come from this record.
            if (count == 0 || oldChoice >= saved_count) return false;
            // If the option at the old index still has the saved key, the choice is kept.
            // Otherwise the loop below moves choice to the first option with that key.
            if (oldChoice < count && OptionKey(node.Options[oldChoice]) == parts[4]) return true;
            for (int i = 0; i < count; i++) if (OptionKey(node.Options[i]) == parts[4]) { choice = i; return true; }
            // With no key match, the theme fallback applies only when the option count is
            // unchanged and the old index still exists.
            if (count != saved_count || oldChoice >= count) return false;
            var oldStats = new List<Stat>();
            // An empty or non-numeric saved key fails parsing and rejects the record.
            foreach (var value in parts[4].Split(';')) { if (!int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int raw)) return false; oldStats.Add((Stat)raw); }
            // Accepts when the saved stats and the option now at the old index share a theme. For
            // example, saved stats resolving to "combat" against a current option resolving to
            // "combat;crit" overlap, and the old index is kept.
            return new HashSet<string>(Themes(oldStats).Split(';'), StringComparer.Ordinal).Overlaps(Themes(node.Options[oldChoice].Mods.Select(m => m.Key)).Split(';'));
        }
        /// <summary>
        /// Rebuilds allocated and choices from a comma list of "id" or "id:value" entries, adding
        /// to what they already hold. The return value counts only ids that no longer exist in the
        /// tree; skipped root, already-allocated and free-gate entries are not counted.
        /// </summary>
        public static int Restore(string text,IDictionary<string,string> identities,bool unsignedPortalRemoved,ISet<string> allocated,IDictionary<string,int> choices,List<string> rejected=null)
        {
            int cleared=0;
            if(string.IsNullOrEmpty(text))return cleared;
            foreach(string part in text.Split(',')){
                if(string.IsNullOrEmpty(part))continue;
                // The last colon separates the value, so ids may contain colons themselves. A part
                // that starts with a colon is taken whole as the id.
                int colon=part.LastIndexOf(':');string id=colon>0?part.Substring(0,colon):part;
                if(id=="root"||allocated.Contains(id))continue;
                // Unknown ids drop any stored choice and are reported through rejected when a list
                // is passed.
                if(!Tree.Nodes.TryGetValue(id,out Node node)){choices.Remove(id);cleared++;rejected?.Add(id);continue;}
                // With free gates on, gate ids are not added to allocated; PruneDisconnected walks
                // through them anyway.
                if(Tree.FreeGates&&Tree.IsGate(id))continue;
                // Without a stored choice, two-step nodes start at -1 and other nodes at their
                // DefaultChoice.
                int saved=choices.TryGetValue(id,out int old)?old:Progress.TwoStep(node)?-1:node.DefaultChoice;
                // A removed choice is realigned by matching the old option key from the identity
                // record. The warning is logged whether or not a match is found.
                if(saved==RemovedChoice&&node.Options!=null&&identities.TryGetValue(id,out string oldSave)){
                    string[] oldSaved=Fields(oldSave);
                    string oldKey=oldSaved!=null&&oldSaved.Length>=5?oldSaved[4]:"";
                    int realign=-1;
                    if(!string.IsNullOrEmpty(oldKey))
                        for(int i=0;i<node.Options.Count;i++)if(OptionKey(node.Options[i])==oldKey){realign=i;break;}
                    Plugin.Log?.LogWarning($"[Tree] {id}: saved mastery option id not in this tree; by its effect "
                        +(realign>=0?$"found option {realign}":"nothing matches - the option is to be picked again"));
                    // Without a match, saved stays RemovedChoice, which the mastery branch below
                    // treats as out of range.
                    if(realign>=0)saved=realign;
                }
                // Two-step nodes with no choice yet are allocated with -1 stored explicitly,
                // bypassing the mastery fallback.
                if(Progress.TwoStep(node) && saved<0){choices[id]=-1;allocated.Add(id);continue;}
                if(node.IsMastery){
                    int pick=saved;
                    // The value after the colon is used only for masteries without an identity
                    // record, and only when Masteries.RetiredPortalChoice yields a non-negative
                    // index.
                    if(!identities.ContainsKey(id)&&colon>0&&int.TryParse(part.Substring(colon+1),out int oldPair)&&Masteries.RetiredPortalChoice(node,oldPair,saved,out int valueCorrect)&&valueCorrect>=0)pick=valueCorrect;
                    // Out-of-range picks, including RemovedChoice, fall back to the fixed
                    // convenience choice or the clamped default. With 4 options and DefaultChoice
                    // 7 the pick is 3, and with 0 options it is 0.
                    if(pick<0||pick>=node.Options.Count){
                        int fixedChoice=Masteries.IsConvenience(node)?Masteries.AttributesChoice(node):-1;
                        pick=fixedChoice>=0?fixedChoice:UnityEngine.Mathf.Clamp(node.DefaultChoice,0,UnityEngine.Mathf.Max(0,node.Options.Count-1));
                    }
                    choices[id]=pick;
                }
                // Non-mastery, non-two-step nodes are allocated without any change to choices.
                allocated.Add(id);
            }
            return cleared;
        }
        /// <summary>
        /// Removes allocated Empty nodes whose removal would disconnect nothing else, and returns
        /// how many were removed. In root–B–A with both empty, B is kept while A depends on it and
        /// goes once A is gone.
        /// </summary>
        public static int RefundEmptied(ISet<string> allocated,IDictionary<string,int> choices,Func<string,bool> gateOpen=null,IEnumerable<string> anchors=null,Func<string,bool> inZone=null)
        {
            int totalCleared=0;
            bool again=true;
            List<string> anchorList=anchors!=null?anchors.ToList():null;
            while(again){
                again=false;
                // Iterates a snapshot because allocated is modified inside the loop.
                foreach(string r in allocated.ToList()){
                    if(r=="root"||Tree.IsGate(r))continue;
                    if(!Tree.Nodes.TryGetValue(r,out Node node))continue;
                    if(!node.Empty)continue;
                    // The root, gates, masteries and external bonuses are never refunded by emptiness.
                    if(node.Size!=NodeSize.Small&&node.Size!=NodeSize.Notable&&node.Size!=NodeSize.Keystone)continue;
                    // The trial runs on copies of allocated and choices, so a rejected removal
                    // leaves both untouched.
                    var withoutIt=new HashSet<string>(allocated,StringComparer.Ordinal);
                    withoutIt.Remove(r);
                    var testChoices=new Dictionary<string,int>(choices);
                    // Any node that PruneDisconnected would drop means r is still needed as a
                    // link, so r stays.
                    if(PruneDisconnected(withoutIt,testChoices,gateOpen,anchorList,inZone)>0)continue;
                    // Any removal forces another full pass. Each repeated pass either removes at
                    // least one node or ends the loop, so the loop terminates.
                    allocated.Remove(r);choices.Remove(r);totalCleared++;again=true;
                }
            }
            return totalCleared;
        }
        /// <summary>
        /// Keeps only allocated nodes reachable from root and removes the rest. It then drops
        /// choices for every id not left in allocated and returns how many allocated ids were
        /// removed. With no root node in the tree it changes nothing and returns 0.
        /// </summary>
        public static int PruneDisconnected(ISet<string> allocated, IDictionary<string, int> choices, Func<string, bool> gateOpen = null, IEnumerable<string> anchors = null, Func<string, bool> inZone = null)
        {
            if (!Tree.Nodes.ContainsKey("root")) return 0;
            var seen = new HashSet<string> { "root" };
            var queue = new Queue<string>(); queue.Enqueue("root");
            HashSet<string> fromAnchors = null;
            // With both anchors and inZone, a separate walk starts at each allocated anchor and
            // spreads only through allocated nodes for which inZone is true. Those nodes are kept,
            // but they do not seed the root walk.
            if (anchors != null && inZone != null)
            {
                var aq = new Queue<string>(); var aseen = new HashSet<string>();
                foreach (string a in anchors) if (allocated.Contains(a) && aseen.Add(a)) aq.Enqueue(a);
                while (aq.Count > 0)
                {
                    string id = aq.Dequeue();
                    if (!Tree.Nodes.TryGetValue(id, out Node c)) continue;
                    foreach (string nb in TreeTraversal.Outgoing(c))
                        if (allocated.Contains(nb) && inZone(nb) && aseen.Add(nb)) aq.Enqueue(nb);
                }
                fromAnchors = aseen;
            }
            else if (anchors != null) { foreach (string a in anchors) if (allocated.Contains(a) && seen.Add(a)) queue.Enqueue(a); }
            while (queue.Count > 0)
            {
                string id = queue.Dequeue();
                if (!Tree.Nodes.TryGetValue(id, out Node n)) continue;
                foreach (string nb in TreeTraversal.Outgoing(n))
                {
                    if (!Tree.Nodes.ContainsKey(nb)) continue;
                    // A step enters allocated nodes, and also free gates when gateOpen is null or
                    // returns true. An unallocated gate is walked through but never counted, since
                    // only allocated ids are removed.
                    if (!allocated.Contains(nb)
                        && !(Tree.FreeGates && Tree.IsGate(nb) && (gateOpen == null || gateOpen(nb)))) continue;
                    if (seen.Add(nb)) queue.Enqueue(nb);
                }
            }
            // root is always in seen, so an allocated root is never removed.
            if (fromAnchors != null) seen.UnionWith(fromAnchors);
            int cleared = allocated.Count(id => !seen.Contains(id));
            foreach (string id in allocated.Where(id => !seen.Contains(id)).ToList()) allocated.Remove(id);
            // Choices are cleaned even when no node was removed, dropping entries for any id not
            // currently allocated.
            foreach (string id in choices.Keys.Where(id => !allocated.Contains(id)).ToList()) choices.Remove(id);
            return cleared;
        }
    }
}
