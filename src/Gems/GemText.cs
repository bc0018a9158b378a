/*
 * Builds the texts a player sees for skill gem items: the item type line, the tooltip use hint,
 * the tooltip property rows and description rows, and the gem card. A Harmony postfix on
 * InventoryGui.Awake registers UseHint and Properties with ItemTooltip. Card first fills the
 * common metric rows through Metrics. When the structured layout is on and the gem has a row in
 * the embedded card table, StructuredCard then rewrites those rows from the table. The card table
 * is read once on first use and shared. EnsureTerms registers the wiki terms once, and Rows and
 * Card call it before writing text that links to those terms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Gems
{
    // Gem texts: the card and tooltip rows of a gem and the board terms in the wiki. Term keys such
    // as "gem:board" link only once EnsureTerms has registered them.
    public static class GemText
    {
        /// <summary>
        /// Keys of the wiki terms that EnsureTerms registers. RoleLink and the card's metric rows
        /// link to them by these exact strings.
        /// </summary>
        public const string TermBoard = "gem:board";
        public const string TermCapacity = "gem:capacity";
        public const string TermReserve = "gem:reserve";
        public const string TermTrigger = "gem:trigger";
        public const string TermEffect = "gem:effect";
        public const string TermSupport = "gem:support";
        public const string TermAura = "gem:aura";
        public const string TermCurse = "gem:curse";
        public const string TermGift = "gem:gift";
        public const string TermTechnique = "gem:technique";
        /// <summary>
        /// The same key that the spell and attack term texts link to as skill-buttons.
        /// </summary>
        public const string TermSkillButtons = "skill-buttons";
        /// <summary>
        /// Set on EnsureTerms' first run. Because the field is static, the terms are registered
        /// once per process.
        /// </summary>
        static bool terms;

        // The gem cards, read once from the embedded table: an Action text and the card's fields
        // per gem id.
        sealed class CardDefinition
        {
            /// <summary>
            /// The English action text from the table's second column. Action returns it only when
            /// no per-gem action text exists and the language is English or L.Raw is set.
            /// </summary>
            public string Action;
            /// <summary>
            /// One array per remaining column, split on '|'. StructuredCard reads element 0 as the
            /// value key, 1 as the unit and 2 as the label, so each field needs at least three
            /// parts.
            /// </summary>
            public string[][] Fields;
        }

        /// <summary>
        /// Nothing is read until the first access to Value. Lazy's default mode then runs
        /// ReadCardDefinitions once, even when several threads ask together.
        /// </summary>
        static readonly Lazy<Dictionary<string, CardDefinition>> cardDefinitions = new Lazy<Dictionary<string, CardDefinition>>(ReadCardDefinitions);

        static Dictionary<string, CardDefinition> ReadCardDefinitions()
        {
            // The ordinal comparer makes gem ids match exactly and case-sensitively, as in
            // GemDef.Id.
            var definitions = new Dictionary<string, CardDefinition>(StringComparer.Ordinal);
            // The table has to be embedded in this assembly under exactly this resource name.
            using (var stream = typeof(GemText).Assembly.GetManifestResourceStream("PassiveTree.gems.cards.tsv"))
            using (var reader = new System.IO.StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank lines and lines starting with '#' are skipped, so the table can carry
                    // comments.
                    if (line.Length == 0 || line[0] == '#') continue;
                    var cells = line.Split('\t');
                    // Example: the line "x\tHurls a bolt.\tradius|metres|blast-radius" gives id
                    // "x", Action "Hurls a bolt." and one field
                    // ["radius","metres","blast-radius"]. Dictionary.Add throws on a repeated id,
                    // and a line with one cell throws on cells[1].
                    definitions.Add(cells[0], new CardDefinition { Action = cells[1], Fields = cells.Skip(2).Select(f => f.Split('|')).ToArray() });
                }
            }
            return definitions;
        }

        /// <summary>
        /// The stats a skill gives its bearer while it runs. StructuredCard groups these own
        /// modifiers on the card's Rows list rather than on Details.
        /// </summary>
        static bool BearerAffix(Mod m) => m.Key == Stat.AttackSpeedPct || m.Key == Stat.StunChance || m.Key == Stat.CritChance || m.Key == Stat.CritDamagePct || m.Key == Stat.AilmentDurationPct || m.Key == Stat.AilmentDamagePct || m.Key == Stat.AilmentBuildPct || m.Key == Stat.HealingEffectPct || m.Key == Stat.AilmentEffectPct;

        // Lists a gem with no card, and card fields that name no known property.
        internal static System.Collections.Generic.IEnumerable<string> CheckCard(GemDef d)
        {
            // Imported skills take their card text from ImportedSkill, so they need no table row.
            if (d.ImportedSkill != null) yield break;
            if (!cardDefinitions.Value.TryGetValue(d.Id, out _)) { yield return d.Id + ": missing card"; yield break; }
            // The pseudo keys "=1" and "bell.now-relay" are answered directly by SchemaValue. A
            // key with a dot must name a tunable. Any other key must be one of the gem's own
            // Params.
            foreach (var field in cardDefinitions.Value[d.Id].Fields)
                if (field[0] != "=1" && field[0] != "bell.now-relay" && (field[0].Contains(".") ? Tunables.Find(field[0]) == null : !d.Params.Any(kv => kv.Key == field[0])))
                    yield return d.Id + ": unknown combat property " + field[0];
        }

        /// <summary>
        /// The "0.##" format keeps at most two decimals and drops trailing zeros: 1.234 gives
        /// "1.23", 2.50 gives "2.5" and 3.0 gives "3".
        /// </summary>
        static string CardNumber(float v) => v.ToString("0.##", L.Numbers);

        /// <summary>
        /// Maps a card field to the stat whose local modifiers scale its value, judged mostly by
        /// label. For example, "blast-radius" ends in "-radius" and maps to AreaPct, and "shards"
        /// maps to ExtraProjectiles. Null means the value is printed unscaled.
        /// </summary>
        static Stat? ModifierFor(string key, string label, GemDef d)
        {
            if (label == "extra-bolts") return Stat.LoadedBolts;
            if (label == "storm-radius" || label.EndsWith("-radius") || key == "radius") return Stat.AreaPct;
            if (label == "duration" || label.EndsWith("-duration") || label == "taunt" || label == "protection" || label == "burning-ground" || label == "time-to-detonation") return Stat.EffectDurationPct;
            if (label == "projectiles" || label == "shards" || label == "bomblets") return Stat.ExtraProjectiles;
            if (label == "retreat" || label == "height" || label == "cone-length" || label == "range") return Stat.RangePct;
            if (label == "knockback") return Stat.KnockbackPct;
            if (d.Id == "spell-tar-barrel" && key == "speed") return Stat.ProjectileSpeedPct;
            return null;
        }

        // The gem's own modifiers that scale the value printed in the card's action.
        static float LocalDelta(GemDef d, int rank, Stat? stat, string key)
        {
            // A field with no mapped stat gets no delta, so its value is printed as computed.
            if (stat == null) return 0;
            // Sums the unconditional local modifiers of that stat from the gem's own rows and its
            // level rows. For tech-pitch-grenade, an effect-duration modifier counts only if it
            // names Burn when the key is "burn", or Taunt for any other key.
            return d.Own.Concat(GemTechniques.LevelRows(d, rank)).Where(m => m.Key == stat.Value && !m.AnyCond && m.Kind == AffixKind.Standard && !(d.Id == "tech-pitch-grenade" && stat == Stat.EffectDurationPct && m.Overs?.Contains(key == "burn" ? Subject.Burning : Subject.Taunt) != true)).Sum(m => m.Value);
        }

        static string SchemaValue(GemDef d, int rank, Node n, string key, string unit, string label)
        {
            // Pseudo keys that carry no number of their own: "bell.now-relay" is taken from
            // Bells.Now, and "=1" always prints "1".
            if (key == "bell.now-relay") return Bells.Now(key);
            if (key == "=1") return "1";
            float value;
            bool pct;
            if (key.Contains("."))
            {
                // A dotted key is a tunable. An unknown one prints the key in braces through
                // Wiki.Live rather than throwing.
                var knob = Tunables.Find(key);
                if (knob == null) return Wiki.Live("{" + key + "}");
                value = Tunables.Of(key);
                // A tunable listed as a cost knob grows with GemCost.Factor. One listed as a grow
                // knob is multiplied by GemCatalog.Rank(d, 1, rank). Any other tunable is printed
                // unchanged.
                if (d.CostKnobs.Contains(key)) value *= GemCost.Factor(d, rank);
                else if (d.GrowKnobs.Contains(key)) value *= GemCatalog.Rank(d, 1, rank);
                pct = knob.Pct;
            }
            else { value = GemCatalog.Value(d, key, rank); d.PctParam.TryGetValue(key, out pct); }
            var stat = ModifierFor(key, label, d);
            float delta = LocalDelta(d, rank, stat, key);
            // "cry.taunt" prints the card taunt from InfernalCry alone. "cry.window" adds the
            // table value to it, so a taunt of 3 and a value of 2 print 5.
            if (key == "cry.taunt" || key == "cry.window")
            {
                float taunt = InfernalCry.CardTaunt(d, n);
                value = key == "cry.taunt" ? taunt : taunt + value;
            }
            else if (key == "cry.radius" && n != null)
            {
                // The area is computed inside the node's gem scope. The finally block makes sure
                // Leave gets the same depth even if the area call throws.
                int depth = GemScope.Enter(n);
                try { value = HandSkills.Area(value, new[] { Subject.Torch, Subject.Area }); }
                finally { GemScope.Leave(depth); }
            }
            else if (stat == Stat.ExtraProjectiles && n != null && SkillReach.Shoots(d)) value += SkillReach.Projectiles(n, false);
            else if (stat == Stat.LoadedBolts || stat == Stat.ExtraProjectiles) value += delta;
            else value *= 1 + delta;
            // Weapon-damage labels also take the node's "more damage" multiplier once the gem sits
            // in a cell.
            if ((label == "physical-weapon-damage" || label == "weapon-damage-as-physical") && n != null) value *= n.Mods.DamageMore;
            if (unit == "count") return "+" + CardNumber(value);
            if (unit == "seconds") return Secs(value);
            if (unit == "metres") return string.Format(L.Id("gem.prop.metres", "{0} m"), CardNumber(value));
            if (unit == "speed") return string.Format(L.Id("gem.card.speed-unit", "{0} m/s"), CardNumber(value));
            if (unit == "degrees") return CardNumber(value) + "°";
            if (unit == "factor") return "×" + CardNumber(value);
            // With no known unit, a percent value is shown times 100. Its sign is dropped except
            // for "resist": -0.3 prints "30%", but as resist it prints "-30%".
            return pct ? CardNumber((key == "resist" ? value : Mathf.Abs(value)) * 100) + "%" : CardNumber(value);
        }

        /// <summary>
        /// Returns the same texts that Metrics writes for its common rows. This lets StructuredCard
        /// see that a field is already on the card and skip it. Null means the label is always
        /// written.
        /// </summary>
        static string CommonProperty(string label) => label switch
        {
            "weapon-damage" => L.Id("gem.card.weapon-damage", "Weapon damage"),
            "eitr-cost" => L.Id("gem.card.eitr", "Eitr use"),
            "stamina-cost" => L.Id("gem.card.stamina", "Stamina use"),
            "cooldown" => L.Id("gem.card.cooldown", "Cooldown"),
            "activation-cost" => L.Id("gem.card.activation", "Activation cost"),
            "energy-per-event" => L.Id("gem.card.energy-per-hit", "Energy per hit"),
            "health-per-second" => L.Id("gem.card.regen", "Regeneration"),
            "less-speed" => L.Id("gem.card.slow", "Slow"),
            "duration" => L.Id("gem.card.duration", "Duration"),
            "increased-area" => L.Id("gem.card.area", "Area"),
            "less-damage-or-effect" => L.Id("gem.card.damage-or-effect", "Damage or effect"),
            _ => null
        };

        /// <summary>
        /// Gives the text for a gem at a rank, by priority: imported skill text first, then the
        /// card action in the structured layout, then the brief, and finally the catalog
        /// description. A null gem gives an empty string.
        /// </summary>
        public static string Description(GemDef d, int rank)
        {
            if (d == null) return "";
            if (d.ImportedSkill != null) return d.ImportedSkill.Description;
            if (ItemTooltip.CardsV2 && cardDefinitions.Value.TryGetValue(d.Id, out var def)) return Action(d, def, rank);
            return Brief(d.Id)?.Item1 ?? GemCatalog.Describe(d, rank);
        }

        static string Action(GemDef d, CardDefinition def, int rank)
        {
            // A per-gem action text for the current language wins over the table's English column.
            if (L.TryId("gem." + d.Id + ".action", out var text)) return text;
            // A language with no action text of its own gets the brief or the description; the
            // Action column is English.
            if (L.CurrentLanguage() != "english" && !L.Raw) return Brief(d.Id)?.Item1 ?? GemCatalog.Describe(d, rank);
            return def.Action;
        }

        // The card from its card data: the action, one metric per field, then the gem's own
        // modifiers as rows, rules or details. False when the gem has no card.
        static bool StructuredCard(GemCard c, GemDef d, Node n, int rank, string at)
        {
            // An imported skill keeps only its own description, and its card counts as structured.
            if (d.ImportedSkill != null)
            {
                c.Description = d.ImportedSkill.Description;
                return true;
            }
            if (!cardDefinitions.Value.TryGetValue(d.Id, out var def))
                return false;
            // Metrics has already filled c.Metrics before this runs. The removals and skips below
            // depend on that order.
            c.Description = Action(d, def, rank);
            // A radius field replaces the radius metric; a trigger's gain field replaces its energy metric.
            var range = Radius(d, rank, at);
            // The radius row comes from Radius; the removal uses that row's label, which differs
            // by radius kind, so the table's "radius" field shows the value instead of a
            // duplicate.
            if (range != null && def.Fields.Any(f => f[0] == "radius"))
                c.Metrics.RemoveAll(p => p.Key == range.Value.Key);
            if (d.Role == Role.Trigger && def.Fields.Any(f => f[0] == "gain"))
                c.Metrics.RemoveAll(p => ItemTooltip.StripTags(p.Key) == L.Id("gem.card.energy", "Energy gain"));
            // Every field in order, unless a common metric already shows it.
            foreach (var field in def.Fields)
            {
                // A label with no translation falls back to itself with dashes turned into spaces
                // and a capital first letter: "blast-radius" becomes "Blast radius".
                string key = field[0], unit = field[1], label = field[2];
                string common = CommonProperty(label);
                if (common == null || !c.Metrics.Any(p => ItemTooltip.StripTags(p.Key) == common))
                    Words(c, L.Id("gem.metric." + label, Up(label.Replace('-', ' '))),
                        key == "radius" && range != null ? range.Value.Value : SchemaValue(d, rank, n, key, unit, label));
            }
            // This gem's mosquito and sting numbers come from FirstSwarm rather than from the
            // table, and its damage and limit rules are added as card rules.
            if (d.Id == "granted-lesser-blood-swarm")
            {
                Words(c, L.Id("gem.metric.swarm-mosquito-health", "Mosquito health"), CardNumber(FirstSwarm.HealthAt(rank)));
                Words(c, L.Id("gem.metric.swarm-sting-pierce", "Sting pierce damage"), CardNumber(FirstSwarm.StingAt(rank)));
                Words(c, L.Id("gem.metric.swarm-sting-interval", "Time between stings"), string.Format(L.Id("gem.prop.seconds", "{0} s"), CardNumber(FirstSwarm.StingInterval)));
                c.Rules.Add(FirstSwarm.DamageRule());
                c.Rules.Add(FirstSwarm.LimitRule());
            }
            // Collects the stats that the card's fields already fold into their printed values, so
            // those own modifiers are not listed again under Details.
            var seen = new HashSet<Stat>();
            foreach (var field in def.Fields)
            {
                var fieldStat = ModifierFor(field[0], field[2], d);
                if (fieldStat != null) seen.Add(fieldStat.Value);
            }
            // The gem's own and level-scaled modifiers that no card field names stay written out.
            if (range != null) seen.Add(Stat.AreaPct);
            var own = d.Own.Concat(GemTechniques.LevelRows(d, rank)).ToList();
            string weapon = CommonProperty("weapon-damage");
            // The weapon-damage row that Metrics wrote is found by its text with tags stripped.
            // FindIndex gives -1 when there is none.
            int weaponRow = c.Metrics.FindIndex(p => ItemTooltip.StripTags(p.Key) == weapon);
            bool hasWeapon = weaponRow >= 0 && (d.Role == Role.Technique || d.IsSpell);
            if (hasWeapon)
            {
                // The skill's own weapon damage times its own unconditional more damage.
                float share = d.Role == Role.Technique ? d.WeaponDamage : GemCatalog.Value(d, "share", rank);
                foreach (var m in own.Where(m => m.Key == Stat.DamagePct && !m.AnyCond && m.Form == Form.More))
                    share *= 1 + m.Value;
                // The row is replaced in place so it keeps its position among the metrics.
                c.Metrics[weaponRow] = new KeyValuePair<string, string>(weapon, Pct(share));
            }
            // Each own or level row lands in exactly one place. Energy-consumed rows go to Rows.
            // Non-local, conditional or per-something rows go to Rules. Bearer stats go to Rows.
            // Projectile chances become metrics. Anything left that is not folded into a field,
            // not a flag, and not the more-damage already in the weapon row goes to Details.
            foreach (var r in own)
            {
                if (r.From == AffixSource.EnergyConsumed)
                    c.Rows.Add(OwnRow(d, r));
                else if (r.Kind != AffixKind.Standard || r.AnyCond || r.Per > 0)
                    c.Rules.Add(OwnRow(d, r));
                // The stats a skill's bearer has while the skill runs, grouped on their own row.
                else if (BearerAffix(r))
                    c.Rows.Add(OwnRow(d, r));
                else if (r.Key == Stat.AdditionalProjectileChance || r.Key == Stat.ProjectileChainChance)
                    Words(c, StatText.ShortName(r.Key), Pct(r.Value));
                else if (!seen.Contains(r.Key) && !StatText.IsFlag(r.Key) && !(hasWeapon && r.Key == Stat.DamagePct && r.Form == Form.More))
                    c.Details.Add(OwnRow(d, r));
            }
            return true;
        }

        // The item type line of a chisel, an uncut gem or a gem.
        public static string TypeWord(ItemDrop.ItemData it)
        {
            // Checked in this order: chisel, then uncut gem, then cut gem. An item that is none of
            // these gets an empty type line.
            if (GemItems.IsChisel(it)) return L.Id("ui.item.type.gem-chisel", "Skill board consumable");
            if (GemItems.IsUncut(it)) return L.Id("ui.item.type.gem-uncut", "Uncut skill gem");
            var d = GemItems.DefOf(it);
            return d != null ? string.Format(L.Id("ui.item.type.gem", "Skill gem - {0}"), GemCatalog.RoleLabel(d)) : "";
        }

        // The use hint in an item's tooltip: how a chisel, an uncut gem or a loose gem is used.
        // Null for anything else.
        public static string UseHint(ItemDrop.ItemData item)
        {
            // Uncut blanks get the hint for their role, and any role other than support or trigger
            // gets the effect hint. A cut gem gets the hint only while it sits in no board cell.
            if (item == null) return null;
            if (GemItems.IsChisel(item)) return L.Id("gem.chisel.how", "Awakening Chisels are out of the game: a locked cell of the skill board opens by its task - point at the cell to see which. A chisel left in a bag opens nothing.");
            if (GemItems.IsUncut(item))
                switch (GemItems.RoleOfUncut(item.m_dropPrefab.name))
                {
                    case Role.Support: return L.Id("gem.uncut.support", "Right-click to cut it into a support of its rank; each cut asks a character level.");
                    case Role.Trigger: return L.Id("gem.uncut.trigger", "Right-click to cut it into a trigger of its rank; each cut asks a character level.");
                    default: return L.Id("gem.uncut.effect", "Right-click to cut it into a spell, a curse or an aura of its rank; each cut asks a character level.");
                }
            if (GemItems.IsGem(item) && CellOf(item) == null) return L.Id("gem.use", "Right-click to put it into the first free open cell of the skill board");
            return null;
        }

        // The rows of an item that is a gem, an uncut gem or a chisel: a gem's description, its own
        // modifiers and its board state.
        public static List<string> Rows(ItemDrop.ItemData item)
        {
            var rows = new List<string>();
            if (item == null) return rows;
            // The description and rows can link to the wiki terms, so the terms are registered
            // first.
            EnsureTerms();
            int rank = GemItems.RankOf(item);
            var d = GemItems.DefOf(item);
            if (d != null)
            {
                // The description and level rows use the working level, which can differ from the
                // item's rank.
                int working = GemLevels.Working(new GemInstance { Def = d, Rank = rank });
                rows.Add(GemCatalog.Describe(d, working, true));
                foreach (var r in d.Own) rows.Add(OwnRow(d, r));
                foreach (var r in GemTechniques.LevelRows(d, working)) rows.Add(OwnRow(d, r));
                string cell = CellOf(item);
                // A gem in a cell also gets its board state rows, as produced by BoardRows.
                if (cell != null) BoardRows(rows, cell);
                return rows;
            }
            if (GemItems.IsUncut(item))
            {
                GemItems.RoleOfUncut(item.m_dropPrefab.name);
                rows.Add("<color=#9A9A9A>" + string.Format(L.Id("gem.rank", "Rank {0}"), rank) + "</color>");
                rows.Add("<color=#9A9A9A>" + L.Id("gem.uncut.rank", "A blank can also raise a cut gem of its kind one step, up to the blank's own rank: a support, trigger or aura by one rank, a skill gem to the next of its levels 1, 5, 8, 12, 15.") + "</color>");
                return rows;
            }
            if (GemItems.IsChisel(item))
                rows.Add("<color=#9A9A9A>" + L.Id("gem.chisel.capacity", "An open cell adds no capacity.") + "</color>");
            return rows;
        }

        // One of the gem's own modifiers as a row; a pierce with no subject names the gem's
        // projectile carrier.
        public static string OwnRow(GemDef d, Mod r)
        {
            // A projectile pierce row with no subject is given one, so that the text names what
            // pierces.
            if (r.Key == Stat.ProjectilePierce && (r.Overs == null || r.Overs.Length == 0))
            {
                var carriers = new[] { Subject.Spears, Subject.Knives, Subject.Throwing, Subject.Bows, Subject.Crossbows, Subject.Arrow, Subject.Bolt, Subject.ThrownAmmo };
                // Takes the gem's first chip that is a projectile carrier. FirstOrDefault gives
                // default(Subject) when none matches, which the next check replaces with
                // Projectile unless that default is itself a carrier.
                var carrier = d.Chips.FirstOrDefault(x => carriers.Contains(x));
                if (!carriers.Contains(carrier)) carrier = Subject.Projectile;
                // The row is written from a new Mod that carries the chosen subject, so r itself
                // is left as it was.
                return StatText.DescribeMod(new Mod(r.Key, r.Value, false) { Form = r.Form, Overs = new[] { carrier } });
            }
            return StatText.DescribeMod(r);
        }

        /// <summary>The gem's role label, linked to the wiki term of its role.</summary>
        public static string RoleLink(GemDef d) => Wiki.Wrap(
            d.IsCurse ? TermCurse
            : d.Role == Role.Trigger ? TermTrigger
            : d.Role == Role.Gift ? TermGift
            : d.Role == Role.Support ? TermSupport
            : d.IsAura && !d.IsSkill ? TermAura
            : d.Role == Role.Technique ? TermTechnique : TermEffect,
            GemCatalog.RoleLabel(d));

        // The tooltip's property rows of a gem item.
        public static IEnumerable<KeyValuePair<string, string>> Properties(ItemDrop.ItemData item)
        {
            var d = GemItems.DefOf(item);
            // A non-gem item gives no rows. A gem's rows are for its rank and, when it has one,
            // its board cell.
            return d == null ? Enumerable.Empty<KeyValuePair<string, string>>() : Properties(d, GemItems.RankOf(item), CellOf(item));
        }

        static string SupportNeeds(GemDef d)
        {
            string extra = "";
            // Builds a suffix for the supports line. Requires adds "; needs" with its tags and
            // Refuses adds "; not" with its tags. It is empty when both are zero.
            if (d.Requires != 0) extra += "; " + L.Id("gem.supports-needs", "needs") + " " + GemCatalog.TagWords(d.Requires);
            if (d.Refuses != 0) extra += "; " + L.Id("gem.supports-not", "not") + " " + GemCatalog.TagWords(d.Refuses);
            return extra;
        }

        // A gem's own radius as a card metric, where the gem has one, named for its kind:
        // explosion, aura, zone or area.
        public static KeyValuePair<string, string>? Radius(GemDef d, int rank, string at)
        {
            if (d == null) return null;
            Node schemeNode = null;
            // With no scheme, or no node at the cell, schemeNode stays null and the off-board
            // branches are used.
            if (at != null) GemPlayer.Scheme?.Nodes.TryGetValue(at, out schemeNode);
            ItemDrop.ItemData heldWeapon = Player.m_localPlayer?.GetCurrentWeapon();
            bool radiusLabel = d.Params.Exists(kv => kv.Key == "radius");
            float radius = 0;
            var radiusKind = d.RadiusOf;
            // The first source that applies sets the radius: the gem's RadiusNow delegate, then
            // the ranged group's card radius, then a staff spell, then an aura, an effect or a
            // technique with a "radius" parameter. A radiusKind of 0 means none chosen yet, and
            // each branch fills it only then.
            try
            {
                var staffSpell = StaffSpells.Of(d);
                if (d.RadiusNow != null) radius = d.RadiusNow(schemeNode, heldWeapon);
                else if (RangedGroup.RangedSkills.CardRadius(d.Id, out float groupRadius, out RadiusKind groupKind)) { radius = groupRadius; if (radiusKind == 0) radiusKind = groupKind; }
                else if (staffSpell != null)
                {
                    radius = StaffSpells.Radius(staffSpell, schemeNode, heldWeapon);
                    if (schemeNode == null && ItemTooltip.CardsV2)
                        radius *= 1 + LocalDelta(d, rank, Stat.AreaPct, "radius");
                    if (radiusKind == 0) radiusKind = RadiusKind.Blast;
                }
                else if (radiusLabel && d.IsAura)
                {
                    radius = schemeNode != null ? GemAuras.Radius(schemeNode) : GemCatalog.Value(d, "radius", rank);
                    if (radiusKind == 0) radiusKind = RadiusKind.Aura;
                }
                else if (radiusLabel && d.Role == Role.Effect) radius = schemeNode != null ? GemCast.Radius(schemeNode, d.P("radius")) : d.P("radius");
                else if (radiusLabel && d.Role == Role.Technique) radius = TechRadius(d, schemeNode, heldWeapon);
            }
            catch (Exception e) { Guard.Report("gem text: radius", e); return null; }
            // Radii of 0.01 m or less, including the default 0 when no branch applied, give no
            // row.
            if (radius <= 0.01f) return null;
            // With no kind chosen, projectile-tagged gems show an explosion radius and all others
            // show an area radius.
            if (radiusKind == 0) radiusKind = (d.Tags & Tag.Projectile) != 0 ? RadiusKind.Blast : RadiusKind.Area;
            string label = radiusKind switch
            {
                RadiusKind.Blast => L.Id("gem.prop.radius-blast", "Explosion radius"),
                RadiusKind.Aura => L.Id("gem.prop.radius-aura", "Aura radius"),
                RadiusKind.Zone => L.Id("gem.prop.radius-zone", "Zone radius"),
                _ => L.Id("gem.prop.radius-area", "Area radius"),
            };
            // The invariant format always prints a dot: 3.456 becomes "3.46 m".
            string value = string.Format(L.Id("gem.prop.metres", "{0} m"), radius.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            return new KeyValuePair<string, string>(label, value);
        }

        // A technique's radius, grown by the area factor of its scope: the held weapon's when the
        // gem is granted on it, otherwise a plain area.
        static float TechRadius(GemDef d, Node n, ItemDrop.ItemData held)
        {
            // Progress stats may be null here. The base radius is scaled only by the area factor
            // below.
            var p = Progress.Current?.Stats; float radius = d.P("radius");
            // The held weapon's scope is used only when the gem is granted on that very weapon.
            // Otherwise a plain Area scope applies.
            var heldMatch = held != null && GemGrants.OnItem(d, Player.m_localPlayer, held) ? held : null;
            var scope = heldMatch != null
                ? MeleeSkillsB.Scope(heldMatch, d.Replaces == ActionSlot.AltAttack, HitTag.Area)
                : Subjects.Of(Subject.Area);
            SkillReach.AddSkill(ref scope, d);
            // The factor is computed inside the node's gem scope, and the finally block restores
            // it even on a throw.
            int depth = GemScope.Enter(n);
            try { return radius * Blasts.AreaFactor(p, scope); }
            finally { GemScope.Leave(depth); }
        }

        // The property rows of a gem at a rank, and at its board cell when it has one.
        public static IEnumerable<KeyValuePair<string, string>> Properties(GemDef d, int rank, string at)
        {
            // Rows marked by details appear only while Alt is held.
            bool details = ItemTooltip.AltHeld;
            // What the gem is wanted for comes first.
            if (d.Role == Role.Support)
                yield return new KeyValuePair<string, string>(L.Id("gem.supports-tags", "Supports gems with"),
                    d.Id == "aura-self" ? GemCatalog.TagWords(Tag.BuffAura) + " (" + GemCatalog.RoleName(Role.Aura) + ")" : GemCatalog.TagWords(d.Accepts) + SupportNeeds(d));
            else
            {
                var tags = GemCatalog.ShownTags(d);
                // A gem whose node is triggered shows the Triggered tag as well as its own tags.
                if (at != null && GemPlayer.Scheme.Nodes.TryGetValue(at, out var triggerNode) && GemCast.Triggered(triggerNode)) tags |= Tag.Triggered;
                yield return new KeyValuePair<string, string>(L.Id("gem.tags", "Tags"), GemCatalog.TagWords(tags));
            }
            if (d.IsCastSpell)
            {
                yield return new KeyValuePair<string, string>(L.Id("gem.prop.eitr-cost", "Eitr cost"),
                    Mathf.RoundToInt(SpellGems.BaseCost(d, null) * GemCost.Factor(d, GemLevels.Working(new GemInstance { Def = d, Rank = rank }))).ToString());
                if (details && d.Takes != 0)
                    yield return new KeyValuePair<string, string>(L.Id("gem.prop.takes", "Takes from the weapon"), TypesWord(d.Takes));
                if (details)
                    yield return new KeyValuePair<string, string>(L.Id("gem.prop.cast-with", "Cast by hand with"), SpellGems.ToolWords(d));
            }
            var blast = Radius(d, rank, at);
            if (blast != null) yield return blast.Value;
            string limit = DropSpells.LimitWord(d, at);
            if (limit != null) yield return new KeyValuePair<string, string>(L.Id("gem.prop.limit", "Limit"), limit);
            string attachNeeds = GemWeapons.RequiresWord(d);
            if (details && attachNeeds.Length > 0)
                yield return new KeyValuePair<string, string>(L.Id("gem.prop.requires", "Requires"), attachNeeds);
            // A cast spell in a triggered cell shows no stamina row. Everything else asks
            // StaminaCost, which gives null when there is nothing to show.
            string stamina = (d.IsCastSpell && at != null && GemPlayer.Scheme.Nodes.TryGetValue(at, out var castNode) && GemCast.Triggered(castNode)) ? null : StaminaCost(d, GemLevels.Working(new GemInstance { Def = d, Rank = rank }));
            if (stamina != null) yield return new KeyValuePair<string, string>(L.Id("gem.prop.stamina-cost", "Stamina cost"), stamina);
            if (d.ImportedSkill != null) yield return new KeyValuePair<string, string>(L.Id("gem.prop.granted-by", "Granted by"), d.ImportedSkill.WeaponName);
            if (d.GrantedBy != null) yield return new KeyValuePair<string, string>(L.Id("gem.prop.granted-by", "Granted by"), StatText.AbilityName(d.GrantedBy.Value) ?? d.GrantedBy.Value.ToString());
            if (d.NeedsGemId != null) yield return new KeyValuePair<string, string>(L.Id("gem.prop.needs", "Needs on the board"), GemCatalog.Name(GemCatalog.Find(d.NeedsGemId)));
            if (d.Role == Role.Technique && !Mathf.Approximately(d.WeaponDamage, 1))
                yield return new KeyValuePair<string, string>(L.Id("gem.prop.weapon-damage", "Weapon damage"), Mathf.RoundToInt(d.WeaponDamage * 100).ToString() + "%");
            if (!d.Rankless && d.IsSkill)
            {
                // For example, rank 5 with a top rank of 12 that works at 8 reads "5 / 12 (works
                // at 8)". The suffix appears only when the two levels differ.
                int too = rank;
                int chars = GemLevels.Bonus(d, Progress.Current?.Stats);
                int effective = GemLevels.Working(new GemInstance { Def = d, Rank = too });
                yield return new KeyValuePair<string, string>(L.Id("gem.prop.level", "Level"),
                    too + " / " + d.TopRank + (effective != too ? " " + string.Format(L.Id("gem.prop.level-working", "(works at {0})"), effective) : ""));
            }
            yield return new KeyValuePair<string, string>(L.Id("gem.prop.capacity", "Capacity"), CapacityWord(d));
            if (d.Role == Role.Trigger)
            {
                yield return new KeyValuePair<string, string>(L.Id("gem.prop.energy", "Energy"),
                    string.Format(L.Id("gem.prop.energy-how", "+{0} per event, full at {1}"), Mathf.RoundToInt(GemCatalog.Value(d, "gain", rank)), Mathf.RoundToInt(d.P("energy"))));
                yield return new KeyValuePair<string, string>(L.Id("gem.prop.reserve", "Eitr reserve"), L.Id("gem.prop.meta-reserve", "the eitr costs of its spells"));
                float metaCooldown = MetaEnergy.Cooldown(d);
                if (metaCooldown > 0) yield return new KeyValuePair<string, string>(L.Id("gem.prop.cooldown", "Cooldown"), string.Format(L.Id("gem.prop.seconds", "{0} s"), metaCooldown.ToString("0.##")));
            }
            if (MetaEnergy.BuiltIn(d))
            {
                yield return new KeyValuePair<string, string>(L.Id("gem.prop.energy", "Energy"),
                    string.Format(L.Id("gem.prop.energy-steps", "+{0} per trigger, consumed in steps of {1}"), Mathf.RoundToInt(GemCatalog.Value(d, "gain", rank)), Mathf.RoundToInt(d.P("step"))));
                if (d.Params.Exists(kv => kv.Key == "eitr"))
                    yield return new KeyValuePair<string, string>(L.Id("gem.prop.eitr-use", "Eitr use"), string.Format(L.Id("gem.prop.eitr-per-trigger", "{0} per trigger"), Mathf.RoundToInt(GemCatalog.Value(d, "eitr", GemLevels.Working(new GemInstance { Def = d, Rank = rank })))));
            }
            // Only triggers with an Ext, a payer and a positive "cost" show this. A cost of 0.15
            // reads "+15% per effect".
            if (d.Role == Role.Trigger && d.Ext != null && d.Paid != PaidBy.None && d.P("cost") > 0)
                yield return new KeyValuePair<string, string>(d.Paid == PaidBy.Block ? L.Id("gem.prop.block-cost", "Block stamina cost") : L.Id("gem.prop.attack-cost", "Attack stamina cost"),
                    string.Format(L.Id("gem.prop.per-effect", "+{0}% per effect"), Mathf.RoundToInt(d.P("cost") * 100)));
            // The base reserve share of an aura, for example 0.25 as "25%". Metrics shows the
            // board value instead when the gem is in a cell.
            if (d.IsAura) yield return new KeyValuePair<string, string>(L.Id("gem.prop.reserve", "Eitr reserve"), Mathf.RoundToInt(d.P("reserve-share") * 100).ToString() + "%");
        }

        // A gem's own stamina bill per use; more multiplies it. weaponPercent writes a share as
        // "100% of weapon cost", otherwise a share reads "weapon attack ×0.9".
        public static string StaminaCost(GemDef d, int level, float more = 1f, bool weaponPercent = false)
        {
            // An imported skill's stamina scales with the cost factor and more. It gives null when
            // the skill has no stamina.
            if (d?.ImportedSkill != null)
                return d.ImportedSkill.Stamina > 0 ? N(d.ImportedSkill.Stamina * GemCost.Factor(d, level) * more) : null;
            bool spellCast = d != null && d.IsCastSpell && d.Role != Role.Technique;
            // Past this point only cast spells, and techniques whose shown tags lack Spell, get a
            // stamina text.
            if (d == null || (!spellCast && (d.Role != Role.Technique || (GemCatalog.ShownTags(d) & Tag.Spell) != 0))) return null;
            if (spellCast && d.Params.Exists(p => p.Key == "stamina")) return null;
            var price = d.Stamina;
            // A gem with no stamina price gives null if it has a press or hold setup; a price
            // marked None gives null.
            if (price == null && (d.TechPress != null || d.TechHold != null)) return null;
            if (price != null && price.None) return null;
            float factor = GemCost.Factor(d, level);
            string value;
            // An own price reads the gem parameter at this level when there is one. Otherwise it
            // reads the tunable times the cost factor. The result is rounded: 12 × 1.2 × 1 = 14.4
            // gives "14".
            if (price?.Own != null) value = Mathf.RoundToInt((d.Params.Exists(p => p.Key == price.Own) ? GemCatalog.Value(d, price.Own, level) : Tunables.Of(price.Own) * factor) * more).ToString();
            else
            {
                // The share is the cast stamina share for spells. Otherwise it is 1, or the named
                // parameter or tunable. It is scaled by the cost factor unless the price is
                // unscaled, and then by more.
                float share = (spellCast ? SpellGems.CastStaminaShare(d)
                    : price?.Share == null ? 1f : d.Params.Exists(p => p.Key == price.Share) ? d.P(price.Share) : Tunables.Of(price.Share))
                    * (price != null && price.Unscaled ? 1 : factor) * more;
                // A share of 0.9 reads "weapon attack ×0.9", or "90% of weapon cost" with
                // weaponPercent. A share of exactly 1 reads "weapon attack".
                value = weaponPercent ? string.Format(L.Id("gem.stats.stamina-share", "{0}% of weapon cost"), N(100 * share))
                    : Mathf.Approximately(share, 1)
                        ? L.Id("gem.prop.stamina-weapon-plain", "weapon attack")
                        : string.Format(L.Id("gem.prop.stamina-weapon", "weapon attack ×{0}"), share.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            }
            // A per-second or per-pulse price wraps the text in that suffix.
            if (price?.Per == "second") value = string.Format(L.Id("gem.prop.per-second", "{0} per second"), value);
            else if (price?.Per == "pulse") value = string.Format(L.Id("gem.prop.per-pulse", "{0} per pulse"), value);
            return value;
        }

        public static string TypesWord(HitData.DamageType t)
        {
            var words = new List<string>();
            // Adds the word for each damage type flag that t carries, in a fixed order.
            void W(HitData.DamageType k, string key, string en) { if ((t & k) != 0) words.Add(L.Id("gem.type." + key, en)); }
            W(HitData.DamageType.Blunt, "blunt", "blunt"); W(HitData.DamageType.Slash, "slash", "slash"); W(HitData.DamageType.Pierce, "pierce", "pierce");
            W(HitData.DamageType.Fire, "fire", "fire"); W(HitData.DamageType.Frost, "frost", "frost"); W(HitData.DamageType.Lightning, "lightning", "lightning");
            W(HitData.DamageType.Poison, "poison", "poison"); W(HitData.DamageType.Spirit, "spirit", "spirit");
            // When all eight listed types are set, the list is replaced by a single phrase.
            return words.Count >= 8 ? L.Id("gem.type.all", "all of the weapon's types") : string.Join(", ", words.ToArray());
        }

        // A short "what it does" text and an optional note for the gems that have one.
        static (string, string)? Brief(string id)
        {
            // Only these gem ids have a brief. Item1 is the action text and Item2 an optional
            // note; any other id gives null.
            switch (id)
            {
                case "spell-fireball": return (L.Id("gem.spell-fireball.brief", "The fireball bursts where it lands."), null);
                case "granted-smite": return (L.Id("gem.granted-smite.brief", "When <link=\"meta-energy\">activated</link>, lightning strikes the nearest enemy."), null);
                case "tech-axe-throw": return (L.Id("gem.tech-axe-throw.brief", "The thrown axe pierces enemies. Called back, it spends eitr every second and strikes the enemies on its way again. If the eitr runs out, the axe falls; walk up to it to take it back into your hand."), L.Id("gem.tech-axe-throw.brief-note", "Its additional projectiles are ethereal."));
                case "renewal-aura": return (L.Id("gem.renewal-aura.brief", "Restores health to you and your allies inside the aura."), null);
                case "activate-hit": return (L.Id("gem.activate-hit.brief", "A hit on one enemy or several gives energy once. When activated, the spells beside it fire in turn, one each activation."), null);
                case "curse-time": return (L.Id("gem.curse-time.brief", "The curse slows all of the target's actions: attacks, casts and movement."), L.Id("gem.curse-time.brief-note", "On bosses it is half as strong."));
                case "wide": return (L.Id("gem.wide.brief", "Widens the area of the linked skills at the cost of their strength. Each working link takes one capacity."), null);
            }
            return null;
        }

        /// <summary>
        /// Rounds to a whole percent: 0.256 gives "26%".
        /// </summary>
        static string Pct(float v) => Mathf.RoundToInt(v * 100) + "%";

        /// <summary>
        /// Always uses the invariant format, with at most two decimals: 1.5 gives "1.5 s".
        /// </summary>
        static string Secs(float v) => string.Format(L.Id("gem.prop.seconds", "{0} s"), v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>
        /// Capitalizes only the first letter. Null or empty input is returned unchanged.
        /// </summary>
        static string Up(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        /// <summary>
        /// Builds the gem card. Only gem items get one; other items return null.
        /// </summary>
        public static GemCard Card(ItemDrop.ItemData item)
        {
            var d = GemItems.DefOf(item);
            if (d == null) return null;
            EnsureTerms();
            int rank = GemItems.RankOf(item);
            string at = CellOf(item);
            Node n = null;
            if (at != null) GemPlayer.Scheme?.Nodes.TryGetValue(at, out n);
            int working = GemLevels.Working(new GemInstance { Def = d, Rank = rank });
            var p = Player.m_localPlayer;
            var held = p != null ? p.GetCurrentWeapon() : null;
            // Level keeps the item's rank. The working level is only used for values.
            var card = new GemCard { Def = d, Node = n, Level = rank, Icon = item.GetIcon() };
            card.Title = GemCatalog.Name(d) + (d.Rankless ? "" : " " + rank);
            card.Kind = KindWord(d);
            card.Status = StatusWord(d, at, n, rank, working);
            // Metrics has to run before StructuredCard, which removes, skips or rewrites the rows
            // filled here.
            Metrics(card, d, n, working, held, p);

            if (ItemTooltip.CardsV2 && StructuredCard(card, d, n, working, at))
                { if (at != null) { var boardRows = new List<string>(); BoardRows(boardRows, at); card.Board = boardRows.FirstOrDefault(); } }
            else
            {
                card.Description = Brief(d.Id)?.Item1 ?? GemCatalog.Describe(d, working);
                // The older layout adds the brief's note, the own and level rows, and all board
                // rows to Rows.
                if (Brief(d.Id)?.Item2 != null) card.Rows.Add(Brief(d.Id)?.Item2);
                foreach (var r in d.Own) card.Rows.Add(OwnRow(d, r));
                foreach (var r in GemTechniques.LevelRows(d, working)) card.Rows.Add(OwnRow(d, r));
                if (at != null) BoardRows(card.Rows, at);
            }
            // Staff and unslotted cast spells name their casting tools unless any weapon will do.
            // All other gems name the weapon they need.
            if (StaffSpells.Of(d) != null || (d.IsCastSpell && d.Replaces == ActionSlot.None))
            {
                if (!SpellGems.AnyWeapon(d)) card.Requires = Up(SpellGems.ToolWords(d));
            }
            else
            {
                string needs = GemWeapons.RequiresWord(d);
                if (needs.Length > 0) card.Requires = needs;
            }
            // The damage types the skill takes, and the weapon's own types that its board lends it.
            var took = d.Takes;
            if (took != 0)
            {
                // On the board, each borrowed type that the node gives a positive weapon share
                // adds its damage type flags to the list.
                if (n != null) for (int ti = 0; ti < BorrowedTypes.All.Length; ti++) if (n.Mods.WeaponShare(ti) > 0) took |= BorrowedTypes.All[ti].Item2;
                card.DamageTypes = Up(TypesWord(took));
            }
            // Supports list the tags they accept plus their needs. Other gems list their shown
            // tags, with Triggered added when the cell is triggered.
            card.Tags = d.Role == Role.Support ? GemCatalog.TagWords(d.Accepts) + SupportNeeds(d)
                : GemCatalog.TagWords(GemCatalog.ShownTags(d) | (n != null && GemCast.Triggered(n) ? Tag.Triggered : 0));
            card.Warning = Warning(d, n, held, p, GemItems.InstanceOf(item)?.Iid);
            // A support's capacity is per link, for example "Capacity 2 per link".
            card.Capacity = d.Role == Role.Support
                ? string.Format(L.Id("gem.card.capacity-link", "Capacity {0} per link"), d.P("capacity"))
                : string.Format(L.Id("gem.card.capacity", "Capacity {0}"), CapacityWord(d));
            return card;
        }

        public static string KindWord(GemDef d)
        {
            if (d.Role == Role.Support) return L.Id("gem.card.kind.support", "Support gem");
            string board = L.Id("gem.card.kind.skill", "Skill gem");
            // Texts are joined with " · ": a board aura reads "Skill gem · Aura". The checks run
            // in order, so the first one that matches decides.
            if (d.IsAura && !d.IsSkill) return board + " · " + L.Id("gem.card.kind.aura-word", "Aura");
            if (d.Role == Role.Trigger) return L.Id("gem.card.kind.trigger", "Trigger gem · Meta gem");
            if (d.IsCurse) return board + " · " + L.Id("gem.card.kind.curse-word", "Curse");
            // Imported spell techniques fall through to the spell branches. Meta-spell tags win
            // over gift, and anything else is a spell.
            string uses = d.Role == Role.Technique && (d.ImportedSkill == null || (d.Tags & Tag.Spell) == 0) ? L.Id("gem.card.kind.technique", "Technique")
                : (d.Tags & Tag.MetaSpell) != 0 ? L.Id("gem.card.kind.meta-spell", "Meta-Spell")
                : d.Role == Role.Gift && !d.IsCastSpell ? L.Id("gem.card.kind.gift", "Gift")
                : L.Id("gem.card.kind.spell", "Spell");
            return board + " · " + uses;
        }

        // A sleeping cell says so, a triggered gem says so, and a skill gem that works at a lower
        // level than its own says at which. Null when there is nothing to flag.
        static string StatusWord(GemDef d, string at, Node n, int rank, int working)
        {
            if (at != null && GemPlayer.Scheme != null && GemPlayer.Scheme.Dormant.TryGetValue(at, out var why))
                return L.Id("gem.card.status.asleep", "Asleep") + (ItemTooltip.CardsV2 ? "" : ": " + why);
            if (n != null && GemCast.Triggered(n)) return L.Id("gem.card.status.triggered", "Triggered by a meta gem");
            // The level text's parentheses are trimmed: "(works at 8)" becomes "works at 8".
            if (!d.Rankless && d.IsSkill && working != rank) return string.Format(L.Id("gem.prop.level-working", "(works at {0})"), working).Trim('(', ')');
            return null;
        }

        // Adds one metric row to the card, linked to a wiki term when one is given; an empty value
        // adds none.
        static void Words(GemCard c, string label, string value, string term = null)
        {
            // Because empty values are dropped, null results such as a missing stamina cost add no
            // row.
            if (string.IsNullOrEmpty(value)) return;
            c.Metrics.Add(new KeyValuePair<string, string>(term != null ? Wiki.Wrap(term, label) : label, value));
        }

        static void Metrics(GemCard c, GemDef d, Node n, int working, ItemDrop.ItemData held, Player p)
        {
            // Rounds an energy amount for display: 29.6 gives "30 en.".
            string en(float v) => string.Format(L.Id("gem.card.energy-value", "{0} en."), Mathf.RoundToInt(v));
            // Renewal-aura only breaks out of the switch, so it also gets the general rows below,
            // such as its eitr reserve. The other listed gems return with just their own rows.
            switch (d.Id)    // the built-ins the schema does not describe keep their own card
            {
                case "renewal-aura":
                    Words(c, L.Id("gem.card.regen", "Regeneration"), string.Format(L.Id("gem.card.hp-per-second", "{0} HP/s"), GemCatalog.Value(d, "regen", working).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)));
                    break;
                case "curse-time":
                    Words(c, L.Id("gem.card.slow", "Slow"), Pct(GemCatalog.Value(d, "slow", working)));
                    Words(c, L.Id("gem.card.duration", "Duration"), Secs(d.P("duration")));
                    return;
                case "wide":
                    Words(c, L.Id("gem.card.area", "Area"), "+" + Pct(GemCatalog.Value(d, "area", working)));
                    Words(c, L.Id("gem.card.damage-or-effect", "Damage or effect"), "−" + Pct(GemCatalog.Value(d, "less", working)));
                    return;
                case "activate-hit":
                    Words(c, L.Id("gem.card.energy-per-hit", "Energy per hit"), Mathf.RoundToInt(GemCatalog.Value(d, "gain", working)).ToString(), "meta-energy");
                    Words(c, L.Id("gem.card.activation", "Activation cost"), en(d.P("energy")), "meta-energy");
                    {
                        float cooldown = MetaEnergy.Cooldown(d);
                        if (cooldown > 0) Words(c, L.Id("gem.card.cooldown", "Cooldown"), Secs(cooldown));
                    }
                    return;
                case "tech-axe-throw":
                    Words(c, L.Id("gem.card.weapon-damage", "Weapon damage"), Pct(d.WeaponDamage));
                    Words(c, L.Id("gem.card.axe-return", "Axe return"), L.Id("gem.card.hold-block", "Hold block"));
                    return;
            }
            var staffSpell = StaffSpells.Of(d);
            if (d.ImportedSkill is { } imported)
            {
                // An imported skill's costs scale with the cost factor and, on the board, the
                // node's cost multiplier. No further rows are added after this branch.
                float mul = GemCost.Factor(d, working) * (n != null ? n.Mods.CostMore : 1);
                if (imported.Stamina > 0) Words(c, L.Id("gem.card.stamina", "Stamina use"), N(imported.Stamina * mul));
                if (imported.Eitr > 0) Words(c, L.Id("gem.card.eitr", "Eitr use"), N(imported.Eitr * mul));
                if ((d.Tags & Tag.Damage) != 0) Words(c, L.Id("gem.card.weapon-damage", "Weapon damage"), Pct(imported.DamageShare));
                return;
            }
            else if (d.Role == Role.Technique)
            {
                // A technique's stamina comes from StaminaCost, scaled by the node's cost
                // multiplier when the gem sits in a cell.
                Words(c, L.Id("gem.card.stamina", "Stamina use"), StaminaCost(d, working, n != null ? n.Mods.CostMore : 1));
                if ((d.Tags & Tag.Damage) != 0 && d.WeaponDamage > 0) Words(c, L.Id("gem.card.weapon-damage", "Weapon damage"), Pct(d.WeaponDamage));
            }
            // A damaging staff spell shows its share, times the node's "more damage" when on the
            // board.
            if (staffSpell != null && staffSpell.Damage) Words(c, L.Id("gem.card.weapon-damage", "Weapon damage"), Pct(GemCatalog.Value(d, "share", working) * (n != null ? n.Mods.DamageMore : 1)));
            if (SmiteGem.Is(d)) Words(c, L.Id("gem.card.weapon-damage", "Weapon damage"), "100%");
            if (MetaEnergy.BuiltIn(d)) Words(c, L.Id("gem.card.energy", "Energy gain"), L.Id("gem.card.on-attack-hit", "On attack hit"), "meta-energy");
            if (SmiteGem.Is(d))
            {
                // A held Sceptre sets its own price; otherwise the gem's eitr times the cost multiplier.
                float price = held != null && Sceptres.Is(held) ? SmiteGem.Price(p, held) : 0;
                if (price <= 0) price = GemCatalog.Value(d, "eitr", working) * (n != null ? n.Mods.CostMore : 1);
                Words(c, L.Id("gem.card.eitr", "Eitr use"), N(price));
            }
            else if (d.IsCastSpell && d.Role != Role.Technique)
            {
                // Off the board this is the base cost times the cost factor. On the board
                // GemCost.Eitr is asked with the held weapon and the triggered state.
                float eitr = n == null ? SpellGems.BaseCost(d, null) * GemCost.Factor(d, working) : GemCost.Eitr(n, held ?? p?.GetCurrentWeapon(), GemCast.Triggered(n));
                if (eitr > 0) Words(c, L.Id("gem.card.eitr", "Eitr use"), N(eitr));
                // A triggered cast spell shows no stamina use.
                if (n == null || !GemCast.Triggered(n))
                {
                    string stam = StaminaCost(d, working, n != null ? n.Mods.CostMore : 1);
                    if (stam != null) Words(c, L.Id("gem.card.stamina", "Stamina use"), stam);
                }
            }
            if (MetaEnergy.BuiltIn(d)) Words(c, L.Id("gem.card.activation", "Activation cost"), en(d.P("step")), "meta-energy");
            if (d.Role == Role.Trigger)
            {
                Words(c, L.Id("gem.card.energy", "Energy gain"), string.Format(L.Id("gem.prop.energy-how", "+{0} per event, full at {1}"), Mathf.RoundToInt(GemCatalog.Value(d, "gain", working)), Mathf.RoundToInt(d.P("energy"))), "meta-energy");
                Words(c, L.Id("gem.card.reserve", "Eitr reserve"), L.Id("gem.prop.meta-reserve", "the eitr costs of its spells"), GemText.TermReserve);
                float metaCooldown = MetaEnergy.Cooldown(d);
                if (metaCooldown > 0) Words(c, L.Id("gem.card.cooldown", "Cooldown"), Secs(metaCooldown));
            }
            if (d.IsAura)
            {
                // The support chain's addition to the reserve share is shown beside it.
                float reserveInc = n != null ? GemBoard.SupportReserveInc(n) : 0;
                // On the board this shows the node's reserve share and the supports' addition. For
                // example, 0.25 and 0.05 give "25% (+5%)". Off the board it shows the gem's base
                // share.
                Words(c, L.Id("gem.card.reserve", "Eitr reserve"),
                    n != null ? Pct(GemBoard.ReserveShare(n)) + (reserveInc > 0 ? " (+" + Pct(reserveInc) + ")" : "") : Pct(d.P("reserve-share")),
                    GemText.TermReserve);
            }
            // The cell name is recovered from the node by scanning the scheme, because Metrics
            // receives only the node.
            string attachLimit = DropSpells.LimitWord(d, n != null ? FindCell(n) : null);
            if (attachLimit != null) Words(c, L.Id("gem.card.limit", "Limit"), attachLimit);
            // The radius is computed at the working level, not at the item's rank.
            var blast = Radius(d, working, n != null ? FindCell(n) : null);
            if (blast != null) c.Metrics.Add(blast.Value);
        }

        /// <summary>
        /// Whole numbers print without decimals and others with one: 12.0 gives "12" and 12.34
        /// gives "12.3".
        /// </summary>
        static string N(float v) => v.ToString(Mathf.Approximately(v, Mathf.Round(v)) ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture);

        static string FindCell(Node n)
        {
            // Compares nodes by reference and returns the first cell that holds this node object,
            // or null.
            foreach (var kv in GemPlayer.Scheme.Nodes) if (kv.Value == n) return kv.Key;
            return null;
        }

        // Why the gem does not work now: skill gems switched off for the world, the wrong weapon,
        // or no skill button. Null when there is nothing to warn of.
        public static string Warning(GemDef d, Node n, ItemDrop.ItemData held, Player p, string iid = null)
            => d == null || p == null ? null : !GemSystem.On ? GemSystem.OffWords : WeaponWarning(d, n, held, p) ?? ButtonWarning(d, n, iid);

        // A bindable gem that is on no skill button and not triggered does nothing.
        public static bool Unbound(GemDef d, Node n, string iid)
            => d != null && iid != null && SkillButtons.Bindable(d) && (n == null || !GemCast.Triggered(n)) && SkillButtons.PlacesOf(iid).Count == 0;

        /// <summary>
        /// Gives the warning text only when Unbound holds, and otherwise null.
        /// </summary>
        static string ButtonWarning(GemDef d, Node n, string iid)
            => Unbound(d, n, iid) ? L.Id("gem.card.warn-button", "Not on a skill button: it does nothing.") : null;

        static string WeaponWarning(GemDef d, Node n, ItemDrop.ItemData held, Player p)
        {
            // Formats the "needs another weapon" warning around the requirement text.
            string other(string req) => string.Format(L.Id("gem.card.warn-weapon", "Needs another weapon: {0}."), req);
            bool triggered = n != null && GemCast.Triggered(n);
            var staffSpell = StaffSpells.Of(d);
            string noTypes = L.Id("gem.card.warn-types", "The weapon has no damage type this skill takes.");
            bool takesMissing = d.Takes != 0 && (d.Tags & Tag.Damage) != 0;
            // Smite works only with a held Sceptre, and no other check applies to it.
            if (SmiteGem.Is(d))
            {
                if (held == null || !Sceptres.Is(held)) return other(GemWeapons.RequiresWord(d));
                return null;
            }
            if (staffSpell != null || (d.IsCastSpell && d.Replaces == ActionSlot.None))
            {
                // A triggered spell may fire with any weapon, so only the types check below still
                // applies to it.
                if (!triggered)
                {
                    bool ok = staffSpell != null ? SpellGems.Caster(held)
                        : held != null && (SpellGems.MayCast(d, held) || SpellGems.Caster(held));
                    if (!ok && !SpellGems.AnyWeapon(d)) return other(SpellGems.ToolWords(d));
                }
                // A damaging spell that takes damage types warns when the held weapon has none of
                // them.
                if (takesMissing && held != null && !SpellGems.HasTypesOf(held, d.Takes)) return noTypes;
                return null;
            }
            // Shield gems warn when no shield is held, or when the weapon beside the shield is not
            // allowed by the gem's ShieldHands rule.
            switch (SkillButtons.ShieldNeed(d, p, held))
            {
                case SkillButtons.ShieldMiss.NoShield: return L.Id("gem.card.warn-shield", "Needs a shield in hand.");
                case SkillButtons.ShieldMiss.Beside:
                    return d.ShieldHands == ShieldOps.Beside.Free ? L.Id("gem.card.warn-shield-free", "Works only with no weapon beside the shield: put the weapon away (a second shield is fine).")
                        : L.Id("gem.card.warn-shield-onehand", "The weapon beside the shield must be one-handed or a torch.");
            }
            // Any other shield gem needs no further check.
            if (d.ShieldHands != null) return null;
            // A technique that does not fit the held weapon warns only when there is a requirement
            // text to show.
            return d.Role == Role.Technique && !SkillButtons.Fits(d, p, held) && GemWeapons.RequiresWord(d).Length > 0 ? other(GemWeapons.RequiresWord(d)) : null;
        }

        // The board cell holding this gem item, from its persisted instance id.
        public static string CellOf(ItemDrop.ItemData item)
        {
            // The instance id is stored in the item's custom data under "pt.gem.iid". A missing or
            // empty id means the gem is in no cell.
            if (item?.m_customData == null || !item.m_customData.TryGetValue("pt.gem.iid", out var iid) || string.IsNullOrEmpty(iid)) return null;
            // Scans every cell for the first one whose gem has this id, and returns its key.
            foreach (var kv in GemPlayer.State.Cells)
                if (kv.Value.Iid == iid) return kv.Key;
            return null;
        }

        static void BoardRows(List<string> rows, string cell)
        {
            var scheme = GemPlayer.Scheme;
            // A sleeping cell shows only "Asleep".
            if (scheme.Dormant.ContainsKey(cell)) { rows.Add("<color=#c8c0b0>" + L.Id("gem.state.dormant", "Asleep") + "</color>"); return; }
            // A cell that is not in the scheme's nodes adds nothing.
            if (!scheme.Nodes.TryGetValue(cell, out var node)) return;
            bool switchable = GemPlayer.SwitchKind(cell) != null;
            // A switchable cell that is off shows only the right-click hint.
            if (switchable && GemPlayer.IsOff(cell)) { rows.Add("<color=#c9dca8>" + L.Id("gem.click.rmb-activate", "Right-click: activate") + "</color>"); return; }
            // A node that does not work shows its state. A working node shows "Active" only if it
            // can be switched, and otherwise adds no row.
            if (!node.Works) rows.Add("<color=#ff8a6a>" + StateWord(node.State) + "</color>");
            else if (switchable) rows.Add("<color=#8fe08f>" + L.Id("gem.state.active", "Active") + "</color>");
        }

        public static string CapacityWord(GemDef d)
        {
            float c = d.P("capacity");
            // A support's capacity is per supported gem. Other gems show it with no decimals, so 2
            // gives "2".
            return d.Role == Role.Support ? string.Format(L.Id("gem.capacity-per-link", "{0} per supported gem"), c) : c.ToString("0");
        }

        public static string TriggerCost(GemDef d)
        {
            // Gives an empty string when nothing is paid. Otherwise the cost is shown as a percent
            // of block or attack stamina, for example 0.15 as "+15%".
            if (d.Paid == PaidBy.None) return "";
            return d.Paid == PaidBy.Block
                ? string.Format(L.Id("gem.cost.block", "Each effect it starts: +{0}% block stamina cost, paid on every block"), Mathf.RoundToInt(d.P("cost") * 100))
                : string.Format(L.Id("gem.cost.attack", "Each effect it starts: +{0}% attack stamina cost, paid on every attack, hit or miss"), Mathf.RoundToInt(d.P("cost") * 100));
        }

        /// <summary>
        /// The key is built from BossKey, with BossName or an empty string as the fallback text.
        /// </summary>
        public static string BossWord(GemDef d) => L.Id("gem.boss." + d.BossKey, d.BossName ?? "");

        public static string StateWord(NodeState s)
        {
            switch (s)
            {
                case NodeState.Working: return L.Id("gem.state.working", "Working");
                case NodeState.Idle: return L.Id("gem.state.idle", "Not connected");
                case NodeState.Off: return L.Id("gem.state.off", "Switched off");
                case NodeState.Suspended: return L.Id("gem.state.suspended", "Waiting for eitr");
                case NodeState.Incompatible: return L.Id("gem.state.incompatible", "Incompatible");
                // Every state not listed here reads as over capacity.
                default: return L.Id("gem.state.capacity", "Over capacity");
            }
        }

        public static void EnsureTerms()
        {
            // The flag is set before the first registration, so every later call returns at once.
            if (terms) return;
            terms = true;
            Wiki.Ensure(TermBoard, L.Id("gem.term.board.name", "Skill board"), L.Id("gem.term.board.text", "A hexagonal board of skill gems in the equipment window, tab Skills. Four cells are open from the start; each of nine more opens by its own task - a boss, rune monoliths, Looking-Glasses - shown when you point at the cell. The six corner cells are sealed for good: nothing opens them. Gems work through the cells they share a side with. The host can switch skill gems off for the world: then there is no board, no gem drops or gem skills, weapons keep their own attacks, and the gems you have stay in the bag doing nothing. A skill granted by a node, a class, a unique or a weapon then works straight from its line, as a plain property; a granted skill that needs the board says it is switched off."));
            Wiki.Ensure(TermCapacity, L.Id("gem.term.capacity.name", "Capacity"), L.Id("gem.term.capacity.text", "The limit of the skill board. Every gem on the board takes its share, connected or not; a support takes it for each gem it supports. Capacity grows with spent passive points, opening a cell does not add any."));
            Wiki.Ensure(TermReserve, L.Id("gem.term.reserve.name", "Reserved eitr"), L.Id("gem.term.reserve.text", "A switched-on aura keeps part of maximum eitr for itself while it works; each support linked to the aura increases its reserve by {gem.board.support-reserve-inc}. If maximum eitr falls, the last auras in board order wait until it fits again."));
            Wiki.Ensure(TermTrigger, L.Id("gem.term.trigger.name", "Trigger"), L.Id("gem.term.trigger.text", "A meta gem: its event - a hit, a critical hit, a block, a parry, a kill - fills its <link=\"meta-energy\">energy</link>; full, it triggers one spell next to it, in turn, and the spell pays its eitr. It reserves eitr for the spells next to it."));
            Wiki.Ensure(TermEffect, L.Id("gem.term.spell.name", "Spell"), L.Id("gem.term.spell.text", "A <link=\"spell-gems\">spell gem</link>: cast from a <link=\"skill-buttons\">skill button</link>, or triggered by a meta gem next to it with any weapon. It costs eitr each time. A curse gem is cast the same way or kept by a Circle of Malice."));
            Wiki.Ensure(TermSupport, L.Id("gem.term.support.name", "Support"), L.Id("gem.term.support.text", "A gem that changes the spells, skills and auras next to it, with its drawback; a meta gem's support changes the meta gems next to it. It never changes other supports, and it reaches nothing beyond its neighbours."));
            Wiki.Ensure(TermAura, L.Id("gem.term.aura.name", "Aura"), L.Id("gem.term.aura.text", "A gem that works by itself while switched on and reserves eitr. Supports next to it change it; the Circle of Gifts grants the aura forms of its supports, the Circle of Malice keeps its curses on enemies inside."));
            Wiki.Ensure(TermGift, L.Id("gem.term.gift.name", "Gift"), L.Id("gem.term.gift.text", "A gem a tree or class node grants and nothing else gives: it works by itself while it stands on the board and needs no trigger. One that deals damage has levels and is granted at its top level. Supports next to it change it. It lives in its own cell under the board when it is not on it, and never leaves the board for the bag."));
            // Each granted gem gets its own term "gem:" plus its id, described at level 1 without
            // details.
            foreach (var g in GemCatalog.Granted)
                Wiki.Ensure("gem:" + g.Id, GemCatalog.Name(g), GemCatalog.Describe(g, 1, colour: false));
            Wiki.Ensure(TermTechnique, L.Id("gem.term.technique.name", "Attack"), L.Id("gem.term.technique.text", "An attack skill gem: put on a <link=\"skill-buttons\">skill button</link>, it is what that button does with its weapons, with the weapon's damage and for stamina: the weapon's attack or a price of its own, shown on the gem as its stamina cost. It needs no trigger, and meta gems cannot start it: unlike a spell, which costs eitr and can be cast by a meta gem, an attack is always your own swing, shot or step. One that deals damage has levels: each level hits harder and costs more. Supports next to it change its action."));
            Wiki.Ensure(TermCurse, L.Id("gem.term.curse.name", "Curse"), L.Id("gem.term.curse.text", "A debuff on an enemy: lower resistance, weaker blows, slower actions or more build-up taken. One player keeps one curse on each enemy; a repeated curse refreshes itself, a new one replaces the oldest."));
            // Each staff curse whose gem exists gets a term. It adds the staff range and eitr
            // tunables to the curse's description.
            foreach (var c in StaffCurse.Kinds)
            {
                var d = GemCatalog.Find(c.Item2);
                if (d != null) Wiki.Ensure("gem:" + c.Item2, GemCatalog.Name(d), GemCatalog.Describe(d, 1, colour: false) + " " + string.Format(L.Id("gem.staff.term", "Cast by your staves' second attack at the enemy under the aim, up to {0} m away, for {1} eitr. With no enemy in sight nothing is cast and nothing is spent."), Tunables.Of("gem.staff.range"), Tunables.Of("gem.staff.eitr")));
            }
        }

        /// <summary>
        /// After InventoryGui.Awake, the hint and property providers are added to the tooltip
        /// lists.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        static class RegisterUseHint
        {
            static void Postfix()
            {
                // Method group delegates compare equal by method, so the Contains checks keep a
                // repeated Awake from adding the same provider twice.
                if (!ItemTooltip.UseHints.Contains(UseHint)) ItemTooltip.UseHints.Add(UseHint);
                if (!ItemTooltip.PropertyRows.Contains(Properties)) ItemTooltip.PropertyRows.Add(Properties);
            }
        }

        /// <summary>
        /// Holds what a card shows. The scalar fields are filled by Card and are null when not set,
        /// and the four lists are filled by Metrics and StructuredCard.
        /// </summary>
        public sealed class GemCard
        {
            public GemDef Def;
            public Node Node;
            public int Level;
            public Sprite Icon;
            public string Title;
            public string Kind;
            public string Status;
            public string Description;
            public string Requires;
            public string DamageTypes;
            public string Tags;
            public string Board;
            public string Warning;
            public string Capacity;
            /// <summary>
            /// Label and value pairs. The labels may carry wiki links or tags, so lookups compare
            /// them with tags stripped.
            /// </summary>
            public readonly List<KeyValuePair<string, string>> Metrics = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Rows for conditional, non-local or per-something modifiers, plus special rules such
            /// as FirstSwarm's.
            /// </summary>
            public readonly List<string> Rules = new List<string>();
            /// <summary>
            /// Own modifiers that no card field already folds into its value.
            /// </summary>
            public readonly List<string> Details = new List<string>();
            /// <summary>
            /// Description rows in the older layout. In the structured layout these are the
            /// energy-consumed and bearer modifier rows.
            /// </summary>
            public readonly List<string> Rows = new List<string>();
        }
    }
}
