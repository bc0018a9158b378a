/*
 * Builds the rich-text stats panel for a weapon's own attack or for a gem, one section after
 * another. Attack and Gem start a build with Begin, which clears the shared Hovers and TickRows
 * and sets Src. The readers then append rows through Line, which registers a source breakdown for
 * each row and wraps the row's value in a "~src:n" link pointing into Hovers. Pace turns the hit,
 * the expected critical and the wave chance into a rate per second. When given a null builder, the
 * same readers only return that rate, which WeaponSlots uses for the three slot readouts without
 * starting a build. Src and Ail are static and shared, so two builds must not run interleaved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>
    /// The panels' stats text for a gem or for a weapon's own attack: damage, critical, usage, area and
    /// per second, every number linked to the sources that change it.
    /// </summary>
    internal static class SkillStatsText
    {
        // The source texts behind the rows' links ("~src:<n>" names an entry); each build starts it anew.
        internal static readonly List<(string Label, Func<string> Text)> Hovers = new();

        // The breakdown links under each damaging-ailment row, keyed by the row's own text.
        internal static readonly Dictionary<string, string[]> TickRows = new();

        // The colour of the labels and notes.
        private const string Muted = "#9A9080";

        // What the rows of this build are judged by: the weapon, the tags its blows carry, and its skill.
        internal sealed class Sources
        {
            public ItemDrop.ItemData Weapon;    // the weapon the rows are read against
            public Subjects Scope;              // the tags its blows carry (`HitContext.Of`)
            public Node Gem;                    // its skill, the sheet's rows' scope
            public bool Plain;                  // the weapon's own attack, not a gem's

            /// <summary>
            /// Composes one row's breakdown when its link is hovered. Every stat is claimed under
            /// the build's Scope plus the row's ailment, and the sheet is composed inside the
            /// weapon lens and the skill's scope. Scope is read here, not when the row was written,
            /// so a later ScopeOf changes the breakdown of every row of the build, including the
            /// rows written before it.
            /// </summary>
            public string Of(Stat[] stats, Subject ail)
            {
                var want = Scope;
                // Rows that are not about an ailment pass None, which adds nothing, so they claim
                // the blow's tags alone.
                if (ail != Subject.None) want.Add(ail);
                var claims = new (Stat, Subjects)[stats.Length];
                for (int i = 0; i < stats.Length; i++) claims[i] = (stats[i], want);
                bool lens = SkillLens.Enter(Player.m_localPlayer, Weapon);
                // A gem enters its own scope, and a plain weapon attack and a gem-less reading
                // each enter a raw scope with their own fixed argument; the returned value is what
                // Leave takes back.
                int scope = Gem != null ? GemScope.Enter(Gem) : Plain ? GemScope.EnterRaw(-1) : GemScope.EnterRaw(0);
                string lines;
                // The finally leaves the scope before the lens, the reverse of entering them, and
                // leaves the lens only when Enter returned true, so a throwing Compose leaves
                // neither one active.
                try { lines = PassiveTree.UI.CharacterSheet.Compose("", claims, null); }
                finally { GemScope.Leave(scope); if (lens) SkillLens.Leave(); }
                // An empty composition means no source touches these stats, so the muted note
                // shown instead says the value is the base one.
                if (!string.IsNullOrEmpty(lines)) return lines;
                return "<color=" + Muted + ">" + L.Id("gem.stats.no-sources", "Nothing changes it now: its own value.") + "</color>";
            }
        }

        /// <summary>
        /// Line links rows only while this is set. WeaponSlots reads rates without calling Begin
        /// and so runs on whatever the last build left here, but its rate-only reads never reach
        /// Line.
        /// </summary>
        private static Sources Src;    // the start of this build, while it is built
        /// <summary>
        /// Ailments sets this before each ailment row and resets it to None afterwards, so the
        /// row's link seals the right ailment and rows written outside Ailments claim none.
        /// </summary>
        private static Subject Ail;   // the ailment the row being read is about, while reading it

        /// <summary>
        /// The stats text of the weapon's own primary or secondary attack.
        /// </summary>
        public static string Attack(Player p, ItemDrop.ItemData w, bool secondary)
        {
            var sb = new StringBuilder();
            // Begin clears the previous build's links, so this text's link indexes count from
            // zero; the build is marked plain with no gem.
            Begin(null, true, w);
            ReadAttack(p, w, secondary, sb);
            // Head and Line end every piece with a newline, and trimming drops only the last one.
            return sb.ToString().TrimEnd('\n');
        }

        // Writes the block into sb when given one and returns the rate per second.
        // Null when the weapon has no attack or deals nothing.
        static float? ReadAttack(Player p, ItemDrop.ItemData w, bool secondary, StringBuilder sb)
        {
            var stats = Progress.Current?.Stats;
            if (w?.m_shared == null || stats == null) return null;
            // `??` binds tighter than `?:`, so the fallback to the weapon's own attack applies
            // only to the primary; a secondary with no effective attack stays null and ends the
            // reading on the next line.
            var base0 = secondary ? AltAttacks.Effective(w, stats) : AltAttacks.EffectivePrimary(w, stats) ?? w.m_shared.m_attack;
            if (base0 == null || base0.m_attackType == global::Attack.AttackType.None || string.IsNullOrEmpty(base0.m_attackAnimation)) return null;
            // The floor keeps a zero or negative multiplier from blanking every row: a multiplier
            // of 0 reads as 0.01.
            float mul = Mathf.Max(0.01f, base0.m_damageMultiplier);
            var types = w.GetDamage();
            // Preview.Total returns the full hit with stats and fills own and wave, which the
            // per-type rows below multiply together to get their full values.
            float hit = Preview.Total(w, stats, base0, out var own, out float wave) * mul;
            // When both the full hit and the base hit are under half a point, no row would show a
            // visible number, so the reading stops.
            if (hit < 0.5f && types.GetTotalDamage() * mul < 0.5f) return null;
            Preview.Crit(w, stats, out float critChance, out float critM, base0);
            bool projectile = ProjectileMods.IsProjectileAttack(base0);
            var blow = Wave(p, w, base0, stats, out float waveChance);
            bool magic0 = WeaponAffixes.For(w, projectile).Combat == CombatCategory.Spell;
            // With no builder only the rate is wanted, so Pace runs with no cooldown before any
            // scope or ailment work; nothing is written and no link is registered.
            if (sb == null) return Pace(null, w, stats, base0, hit, critChance, critM, 0f, blow, waveChance, magic0);
            sb.Append(Head(L.Id("charsheet.tab.damage", "Damage")));
            foreach (DmgType t in DamageModel.All)
            {
                // Each type shows its base share against its full share. Example: base slash 20
                // with mul 1.5 gives hv 30, and own slash 24 with wave 1 gives fv 36, so the row
                // reads 30 against 36. A type at zero on both sides gets no row.
                float hv = DamageModel.Get(ref types, t) * mul;
                float fv = DamageModel.Get(ref own, t) * wave * mul;
                if (hv <= 0f && fv <= 0f) continue;
                sb.Append(Line(PassiveTree.UI.CharacterSheet.TypeLabel(t), Val(hv, fv, "0")));
            }
            float perHit = types.GetTotalDamage() * mul;
            sb.Append(Line(L.Id("charsheet.gems.hit", "Damage per hit"), Val(perHit, hit, "0"), Stat.DamagePct));
            // Null stats give the chance from the weapon's affixes alone, clamped to 0..1, as the
            // left side of the critical-chance delta.
            float wc = Mathf.Clamp01(CriticalHits.Weapon(WeaponAffixes.For(w, projectile), null, Subjects.None));
            sb.Append(Head(L.Id("charsheet.gems.crit", "Critical hits")));
            sb.Append(Line(L.Id("charsheet.gems.crit-chance", "Critical chance"), Pct(wc, critChance), Stat.CritChance));
            // The multiplier's base is shown as a flat 150% against critM scaled to percent: critM
            // 1.8 reads 150% against 180%.
            sb.Append(Line(L.Id("charsheet.gems.crit-mult", "Critical multiplier"), Val(150f, critM * 100f, "0", "%"), Stat.CritDamagePct));
            // The weapon's blow is built once. ScopeOf puts its tags on Src, which every link of
            // this build reads when hovered, and the weapon's ailment section reads the same blow.
            var weaponBlow = WeaponBlow(p, w, base0, stats);
            // The default fallback only matters when there is no blow, in which case the scope
            // becomes empty.
            ScopeOf(weaponBlow, default);
            // Pace runs before the ailment sections so that the damage-per-second section sits
            // above them; a weapon attack has no cooldown.
            var pace = Pace(sb, w, stats, base0, hit, critChance, critM, 0f, blow, waveChance, magic0);
            Ailments(sb, p, stats, weaponBlow, critM, ofWave: false);
            // The wave may be null when the attack makes none, and Ailments then writes nothing.
            Ailments(sb, p, stats, blow, critM, ofWave: true);
            if (base0 != null && base0.m_attackStamina > 0f)
            {
                sb.Append(Head(L.Id("charsheet.gems.usage", "Usage")));
                // The attack's base stamina against the cost after stats; the row appears only
                // when the attack costs stamina.
                sb.Append(Line(L.Id("gem.prop.stamina-cost", "Stamina cost"), PassiveTree.UI.ItemTooltip.Delta(base0.m_attackStamina, Preview.Stamina(w, stats, base0), "0.#", "", "", true), Stat.CostPct));
            }
            var kind = WeaponAffixes.For(w, projectile).Kind;
            // Only attacks that fire a projectile get the projectile section; horizontal, vertical
            // and area swings get an area section instead, and other attacks get neither.
            if (projectile && ProjectileMods.FiresProjectile(base0, w))
            {
                sb.Append(Head(L.Id("gem.tag.projectile", "Projectile")));
                // The count is at least one, so an attack listing 0 projectiles reads 1. The flat
                // additions go through Discrete.Count into the full count, and any fractional
                // additional chance is shown after it by Chance.
                int n0 = Mathf.Max(1, base0.m_projectiles);
                sb.Append(Line(L.Id("charsheet.gems.projectiles", "Projectiles"), Val(n0, n0 + Discrete.Count(ProjectileMods.AdditionalFlat(kind, stats, base0)), "0") + Chance(ProjectileMods.AdditionalChance(kind, stats, base0)), Stat.ExtraProjectiles, Stat.AdditionalProjectileChance));
                sb.Append(Line(L.Id("charsheet.gems.speed", "Projectile speed"), Pct(1f, ProjectileMods.ShotSpeed(base0, stats, kind)), Stat.ProjectileSpeedPct));
            }
            else if (base0 != null && (base0.m_attackType == global::Attack.AttackType.Horizontal || base0.m_attackType == global::Attack.AttackType.Vertical || base0.m_attackType == global::Attack.AttackType.Area))
            {
                sb.Append(Head(L.Id("gem.tag.area", "Area")));
                // Pct shows the factor as a percentage: a factor of 1.25 reads 100% against 125%.
                sb.Append(Line(L.Id("charsheet.gems.area", "Area of effect"), Pct(1f, Blasts.AreaFactor(stats, Blasts.SwingScope(WeaponAffixes.For(w, false), false, Slams.IsSlam(base0)))), Stat.AreaPct));
            }
            // The returned rate is Pace's result, null when Pace found nothing dealt.
            return pace;
        }

        /// <summary>
        /// The leading newline leaves a gap above each heading.
        /// </summary>
        static string Head(string h) => "\n<color=#E8C06A><b>" + h + "</b></color>\n";
        /// <summary>
        /// A row gets a link only when it names stats and a build is running. The link's index is
        /// the new entry's position, Count − 1 after the add, so the first linked row of a build
        /// becomes "~src:0". `&lt;pos=58%&gt;` puts every value at the same column.
        /// </summary>
        static string Line(string label, string value, params Stat[] stats)
        {
            if (stats is { Length: > 0 } && Src != null)
            {
                var src = Src; var ail = Ail;     // the row's own ailment, sealed into its tooltip
                // The lambda runs only when the link is hovered; it uses the captured locals, so
                // later changes to Src or Ail do not reach it.
                Hovers.Add((label, () => src.Of(stats, ail)));
                value = "<link=\"~src:" + (Hovers.Count - 1) + "\">" + value + "</link>";
            }
            return "<color=" + Muted + ">" + label + "</color><pos=58%>" + value + "\n";
        }

        /// <summary>
        /// Must run before any row is written, because link indexes are positions in Hovers and a
        /// stale list would point links at another build's entries.
        /// </summary>
        static void Begin(Node gem, bool plain, ItemDrop.ItemData weapon)
        {
            Hovers.Clear();
            TickRows.Clear();
            Src = new Sources { Gem = gem, Plain = plain, Weapon = weapon };
            Ail = Subject.None;
        }
        static void ScopeOf(HitData blow, Subjects fallback)
        {
            if (Src == null) return;
            // Without a blow the fallback is used as it is; with one the blow's own context is the
            // starting set, and the loop below widens it.
            var s = blow != null ? HitContext.Of(blow) : fallback;
            if (blow != null)
            {
                var types = blow.m_damage;
                bool slash = false, fire = false;
                // Every damage type with a positive share adds its own subject, and the physical
                // or elemental groups are added on top. Example: 10 slash and 5 fire add slash,
                // fire, Physical and Elemental.
                foreach (var t in DamageModel.All)
                {
                    if (DamageModel.Get(ref types, t) <= 0f) continue;
                    s.Add(DamageModel.SubjectOf(t));
                    if (t == DmgType.Slash || t == DmgType.Blunt || t == DmgType.Pierce) slash = true;
                    if (t == DmgType.Fire || t == DmgType.Frost || t == DmgType.Lightning) fire = true;
                }
                if (slash) s.Add(Subject.Physical);
                if (fire) s.Add(Subject.Elemental);
            }
            // This one assignment changes what every link of the build claims, because Of reads
            // Scope at hover time.
            Src.Scope = s;
        }

        /// <summary>
        /// Whole values print without a decimal and others with one, in the invariant culture: 3.0
        /// gives "3" and 2.46 gives "2.5".
        /// </summary>
        static string N(float v) => v.ToString(Mathf.Approximately(v, Mathf.Round(v)) ? "0" : "0.#", CultureInfo.InvariantCulture);
        static string Val(float own, float full, string fmt = "0.#", string suffix = "") => PassiveTree.UI.ItemTooltip.Delta(own, full, fmt, "", suffix, false);
        /// <summary>
        /// Both sides are scaled to percent: Pct(1, 1.2) shows 100 against 120 with a "%" suffix.
        /// </summary>
        static string Pct(float own, float full) => Val(own * 100f, full * 100f, suffix: "%");
        /// <summary>
        /// Only the fractional part is shown as a chance, and parts of 0.005 or less give nothing.
        /// Example: 1.35 gives "(+35% chance of one more)", while 2.0 gives an empty string.
        /// </summary>
        static string Chance(float c) => c - Mathf.Floor(c) > 0.005f ? " " + string.Format(L.Id("gem.live.more", "(+{0} chance of one more)"), "<color=#9BD36A>" + Mathf.RoundToInt((c - Mathf.Floor(c)) * 100f) + "%</color>") : "";
        /// <summary>
        /// The parameters are scanned as key-value pairs, and P is read only after this check so
        /// that a missing parameter falls to each caller's default.
        /// </summary>
        static bool HasParam(GemDef d, string p) { foreach (var kv in d.Params) if (kv.Key == p) return true; return false; }

        // The gem's stats text: tags, description, its own numbers, critical, ailments, the use,
        // its projectiles, area and duration, then the supports.
        public static string Gem(Player p, Node n, ItemDrop.ItemData weapon)
        {
            var d = n.Def;
            var stats = Progress.Current?.Stats;
            var sb = new StringBuilder();
            Begin(n, false, weapon);
            // The skill's cast scope comes first; ReadGem replaces it with the blow's own tags
            // when it builds a blow.
            Src.Scope = GemCast.Scope(n);
            // The shape is read once and decides which of the projectile, chain, piece, area and
            // duration sections appear.
            var shape = SkillReach.Read(n);
            sb.Append("<color=" + Muted + ">" + L.Id("gem.tags", "Tags") + ":</color> " + GemCatalog.TagWords(GemCatalog.ShownTags(d)) + "\n");
            sb.Append("\n").Append(Wiki.Mark(GemText.Description(d, n.Rank))).Append('\n');
            // ReadGem writes the damage, critical and per-second sections and hands back the blows
            // and the critical multiplier that the two ailment sections read; its rate is not
            // needed here.
            ReadGem(p, n, weapon, sb, out var gemBlow, out var gemWave, out float gemCritM);
            Ailments(sb, p, stats, gemBlow, gemCritM, ofWave: false);
            Ailments(sb, p, stats, gemWave, gemCritM, ofWave: true);

            // Usage rows are gathered apart so that the heading appears only when at least one row
            // exists.
            var use = new StringBuilder();
            if (d.IsCastSpell)
            {
                // The base is the spell's own cost times GemCost.Of; the full cost uses the given
                // weapon, else the player's current one. The row is written only when the base is
                // above zero.
                float baseCost = SpellGems.BaseCost(d, n) * GemCost.Of(n);
                float full = GemCost.Eitr(n, weapon ?? p?.GetCurrentWeapon(), GemCast.Triggered(n));
                if (baseCost > 0f) use.Append(Line(L.Id("gem.prop.eitr-cost", "Eitr cost"), PassiveTree.UI.ItemTooltip.Delta(baseCost, full, "0", "", "", true), Stat.EitrCostPct));
            }
            var st = GemText.StaminaCost(d, n.Rank, n.Mods.CostMore, true);
            if (st != null) use.Append(Line(L.Id("gem.prop.stamina-cost", "Stamina cost"), st, Stat.CostPct));
            var limit = DropSpells.LimitWord(d, n.Cell?.Id);
            // A row with no stats gets no link, so the limit is plain text.
            if (limit != null) use.Append(Line(L.Id("gem.prop.limit", "Limit"), limit));
            if (use.Length > 0) sb.Append(Head(L.Id("charsheet.gems.usage", "Usage"))).Append(use);

            if (shape.HasProjectiles)
            {
                sb.Append(Head(L.Id("gem.tag.projectile", "Projectile")));
                // The count parameter is rounded and floored at one, and a gem without it counts
                // as a single projectile: 2.6 reads 3.
                int count = HasParam(d, "count") ? Mathf.Max(1, Mathf.RoundToInt(d.P("count"))) : 1;
                sb.Append(Line(L.Id("charsheet.gems.projectiles", "Projectiles"), Val(count, count + shape.Projectiles, "0") + Chance(shape.ProjectileChance), Stat.ExtraProjectiles, Stat.AdditionalProjectileChance));
                // With a speed parameter the row shows metres per second, the base against base
                // times shape.Speed; without one only the percentage is shown.
                if (HasParam(d, "speed"))
                    sb.Append(Line(L.Id("charsheet.gems.speed", "Projectile speed"), Val(d.P("speed"), d.P("speed") * shape.Speed, suffix: " " + L.Id("charsheet.unit.ms", "m/s")), Stat.ProjectileSpeedPct));
                else sb.Append(Line(L.Id("charsheet.gems.speed", "Projectile speed"), Pct(1f, shape.Speed), Stat.ProjectileSpeedPct));
                int pierce = HasParam(d, "pierce") ? Mathf.RoundToInt(d.P("pierce")) : 0;
                // The pierce row appears only when something pierces: base 0, nothing added and no
                // chance leaves it out.
                if (pierce > 0 || shape.Pierces > 0 || shape.PierceChance > 0f)
                    sb.Append(Line(L.Id("charsheet.gems.pierce", "Pierces"), Val(pierce, pierce + shape.Pierces, "0") + Chance(shape.PierceChance), Stat.ProjectilePierce, Stat.ProjectilePierceChance));
                if (shape.Ricochets > 0 || shape.RicochetChance > 0f)
                    sb.Append(Line(L.Id("charsheet.gems.ricochet", "Ricochets"), Val(0f, shape.Ricochets, "0") + Chance(shape.RicochetChance), Stat.ProjectileBounce, Stat.ProjectileBounceChance));
            }
            // Chain rows are skipped for skills tagged Link, even when the shape reports chains.
            if (shape.HasChains && (d.Tags & Tag.Link) == 0)
            { // the chain hops of a chaining skill
                int jumps = HasParam(d, "jumps") ? Mathf.RoundToInt(d.P("jumps")) : 0;
                if (jumps > 0 || shape.Chains > 0 || shape.ChainChance > 0f)
                    sb.Append(Line(L.Id("charsheet.gems.chains", "Chains"), Val(jumps, jumps + shape.Chains, "0") + Chance(shape.ChainChance), Stat.ProjectileChain, Stat.ProjectileChainChance));
            }
            if (GemCast.ChainLightningGem(d))
            { // the gem's own targets against the ones it reaches
                // The targets parameter is rounded for the gem's own count, and ChainTargets gives
                // the number it reaches from that count.
                int own = Mathf.RoundToInt(d.P("targets"));
                sb.Append(Line(L.Id("charsheet.gems.targets", "Enemies struck"), Val(own, GemCast.ChainTargets(n, own, false), "0")));
            }
            if (shape.Pieces > 0)
            {
                // A blades parameter is preferred over count; with neither, the own side is 0 and
                // the row shows only the pieces added.
                string eq = HasParam(d, "blades") ? "blades" : HasParam(d, "count") ? "count" : null;
                float own = eq != null ? d.P(eq) : 0f;                       // the gem's own reading of its pieces
                sb.Append(Line(L.Id("charsheet.gems.pieces", "Pieces"), Val(own, own + shape.Pieces, "0")));
            }
            if (shape.HasArea)
            {
                sb.Append(Head(L.Id("gem.tag.area", "Area")));
                if (HasParam(d, "radius"))
                {
                    float r0 = GemCatalog.Value(d, "radius", n.Rank);
                    // Auras take their radius from GemAuras, and every other skill scales its base
                    // radius through GemCast.
                    float r = d.IsAura ? GemAuras.Radius(n) : GemCast.Radius(n, r0);
                    sb.Append(Line(L.Id("charsheet.gems.radius", "Radius"), Val(r0, r, suffix: " " + L.Id("charsheet.unit.m", "m")), Stat.AreaPct));
                }
                sb.Append(Line(L.Id("charsheet.gems.area", "Area of effect"), Pct(1f, shape.Area), Stat.AreaPct));
            }
            if (shape.HasDuration)
            {
                sb.Append(Head(L.Id("gem.tag.duration", "Duration")));
                // Only the first of these parameters the gem has is shown, and techniques show
                // none; the effect-duration percentage below is written either way.
                foreach (string ds in new[] { "duration", "seconds", "life", "taunt", "immune" })
                    if (HasParam(d, ds) && d.Role != Role.Technique)
                    {
                        float sv = d.P(ds);
                        float fs = SkillReach.Duration(n, sv, SkillReach.Scope(n));
                        sb.Append(Line(L.Id("charsheet.gems.seconds", "Lasts"), Val(sv, fs, suffix: " " + L.Id("charsheet.unit.sec", "s")), Stat.EffectDurationPct));
                        break;
                    }
                sb.Append(Line(L.Id("charsheet.gems.duration", "Effect duration"), Pct(1f, shape.Duration), Stat.EffectDurationPct));
            }
            if (n.Supports.Count > 0)
            {
                sb.Append(Head(L.Id("charsheet.gems.supports", "Linked supports")));
                // Supports are listed by name only, with no links.
                foreach (var s in n.Supports) sb.Append("• ").Append(GemCatalog.Name(s.Def)).Append('\n');
            }
            return sb.ToString().TrimEnd('\n');
        }

        // The gem's own datum: the blow its rank writes, its critical, and its pace against its use.
        // Null where the gem has no damage of its own.
        static float? ReadGem(Player p, Node n, ItemDrop.ItemData weapon, StringBuilder sb, out HitData blow, out HitData wave, out float critM)
        {
            var d = n.Def;
            var stats = Progress.Current?.Stats;
            // The damage rows are buffered only when writing. `damage?.Append(Line(...))` and
            // `sb?.Append(...)` skip evaluating Line altogether when the target is null, so
            // rate-only reads register no links.
            var damage = sb == null ? null : new StringBuilder();
            blow = wave = null;
            // The default of 1.5 stays in effect when no critical section is read, and it feeds
            // Pace and the ailment rows.
            critM = 1.5f;
            Attack triggerAttack = null;
            float hit = 0f, critC = 0f, waveChance = 0f;
            // This branch is for cast spells that have a weapon and an action to take.
            if (d.IsCastSpell && weapon != null && d.Takes != 0)
            {
                if (HasParam(d, "share"))
                    damage?.Append(Line(L.Id("charsheet.gems.share", "Share of weapon damage"), N(GemCatalog.Value(d, "share", n.Rank) * 100f) + "%"));
                var cast = SpellGems.Base(n, weapon, p);
                // Dividing by DamageMore takes the gem's own more-multiplier back out for the left
                // side: a cast total of 120 with DamageMore 1.2 shows 100 against the built blow's
                // total.
                float total = cast.GetTotalDamage() / Mathf.Max(0.01f, n.Mods.DamageMore);
                if (total > 0f)
                {
                    blow = GemCast.Build(n, p, null, cast, p.GetCenterPoint(), p.transform.forward, 0f, SkillReach.Shoots(d), SkillReach.Spreads(d), true);
                    hit = blow.m_damage.GetTotalDamage();
                    damage?.Append(Line(L.Id("charsheet.gems.hit", "Damage per hit"), Val(total, hit, "0"), Stat.DamagePct));
                    // The captures and joined rows are made only when writing, because only the
                    // ailment and breakdown rows read them.
                    if (sb != null && stats != null) { CrossAilments.Capture(null, blow, stats, Subjects.None); GemHits.JoinRows(blow, n.Mods, n); }
                    triggerAttack = SpellAction(d, weapon, stats);
                }
            }
            else if (weapon != null && d.Role == Role.Technique && (d.Tags & Tag.Damage) != 0)
            { // a contact technique: the weapon-multiplied hit per swing, never its own coefficient as if it were a spell
                // The row appears only when the coefficient differs from one: 1.3 reads "130%".
                if (!Mathf.Approximately(d.WeaponDamage, 1f)) damage?.Append(Line(L.Id("gem.prop.weapon-damage", "Weapon damage"), N(d.WeaponDamage * 100f) + "%"));
                var attack = AttackOf(n, weapon, stats);
                if (attack != null)
                { // the weapon taken on this attack's own terms
                    float mul = Mathf.Max(0.01f, attack.m_damageMultiplier);
                    // own is the lasting multiplier from this node's declared mods. The fold is
                    // entered so that perHit, the full hit and the blow are all read without the
                    // gem's own coefficient, and own is then applied on top once.
                    float own = OwnDamage(n);
                    int fold = GemScope.EnterRaw(-1);      // the item's hit without this gem's own coefficient
                    float perHit = weapon.GetDamage().GetTotalDamage() * mul;
                    float full;
                    HitData sheetBlow;
                    try
                    {
                        full = Preview.Total(weapon, stats, attack) * mul * own;
                        sheetBlow = sb == null ? null : WeaponBlow(p, weapon, attack, stats);
                    }
                    finally { GemScope.Leave(fold); }
                    // Scaling the blow by own makes its ailment rows agree with the full hit
                    // shown.
                    sheetBlow?.m_damage.Modify(own);
                    if (perHit > 0f) damage?.Append(Line(L.Id("charsheet.gems.hit", "Damage per hit"), Val(perHit, full, "0"), Stat.DamagePct));
                    // Only a positive base hit counts as dealt damage; otherwise hit stays 0, Pace
                    // returns null and no wave is read.
                    if (perHit > 0f)
                    { hit = full; triggerAttack = attack; blow = sheetBlow; wave = Wave(p, weapon, attack, stats, out waveChance); }
                }
            }
            if (damage?.Length > 0) sb?.Append(Head(L.Id("charsheet.tab.damage", "Damage"))).Append(damage);
            // A skill with no hit of its own — a ward, a summon, a movement, a taunt — carries no
            // critical section: its chance would be a weapon's, and a critical of nothing.
            if ((d.Tags & Tag.Hit) != 0)
            {
                float w2, critC2;
                if (d.Role == Role.Technique)
                {
                    var on = AttackOf(n, weapon, stats);
                    if (on != null)
                    {
                        // Preview.Crit gives the chance and multiplier on this node's own attack;
                        // w2 is the weapon's chance before stats, for the left side of the delta.
                        Preview.Crit(weapon, stats, out critC2, out critM, on);
                        w2 = Mathf.Clamp01(CriticalHits.Weapon(WeaponAffixes.For(weapon, ProjectileMods.IsProjectileAttack(on)), null, Subjects.None));
                        sb?.Append(Head(L.Id("charsheet.gems.crit", "Critical hits")));
                        sb?.Append(Line(L.Id("charsheet.gems.crit-chance", "Critical chance"), Pct(w2, critC2), Stat.CritChance));
                        sb?.Append(Line(L.Id("charsheet.gems.crit-mult", "Critical multiplier"), Val(150f, critM * 100f, "0", "%"), Stat.CritDamagePct));
                        critC = critC2;
                    }
                }
                else
                {
                    bool areaOf = SkillReach.Spreads(d), shoots = SkillReach.Shoots(d);
                    var tagSet = GemCast.Tags(areaOf);
                    // The profile's crit is read under the gem's own tags; Pop in the finally
                    // restores the caller's context even if the reading throws.
                    var pop = HitContext.Replace(tagSet);   // the profile's own context, over the caller's sealed read
                    try
                    {
                        var profile = GemCast.Profile(d, weapon, p);
                        var sub = HitContext.Of(profile, HitContext.SourceOf(profile, tagSet), false, shoots, false, tagSet);
                        w2 = Mathf.Clamp01(CriticalHits.Weapon(profile, null, Subjects.None, false, null, sub));
                        critC2 = Mathf.Clamp01(CriticalHits.Weapon(profile, stats, Subjects.None, false, null, sub));
                        // The multiplier is 1.5 plus the stats' bonus: a bonus of 0.3 gives 1.8,
                        // shown as 150% against 180%.
                        critM = 1.5f + CriticalHits.Bonus(profile, stats, Subjects.None, false, sub);
                    }
                    finally { HitContext.Pop(pop); }
                    sb?.Append(Head(L.Id("charsheet.gems.crit", "Critical hits")));
                    sb?.Append(Line(L.Id("charsheet.gems.crit-chance", "Critical chance"), Pct(w2, critC2), Stat.CritChance));
                    sb?.Append(Line(L.Id("charsheet.gems.crit-mult", "Critical multiplier"), Val(150f, critM * 100f, "0", "%"), Stat.CritDamagePct));
                    critC = critC2;
                }
            }
            // Rewritten only when writing and only when a blow exists, which replaces the cast
            // scope set in Gem with the blow's tags.
            if (sb != null && blow != null) ScopeOf(blow, Src.Scope);
            // The gem's cooldown stretches the interval when it is longer than the use, and the
            // spell flag selects the cast-speed wording.
            return Pace(sb, weapon, stats, triggerAttack, hit, critC, critM, MetaEnergy.Cooldown(d), wave, waveChance, d.IsCastSpell);
        }

        internal static (string Name, Sprite Icon, float? Rate)[] WeaponSlots(Player player, ItemDrop.ItemData weapon)
        {
            // A set of −1 when the gem system is off makes every slot fall back to the weapon's
            // own readings.
            int s = GemSystem.On ? SkillButtons.SetOf(player, weapon) : -1;
            bool lens = SkillLens.Enter(player, weapon);    // the hits' own kind, not the current weapon's
            try
            {
                var sockets = new (string Name, Sprite Icon, float? Rate)[3];
                for (int k = 0; k < sockets.Length; k++)
                {
                    var gem = s < 0 ? null : SkillButtons.GemAtSet(GemPlayer.State, s, k, out _);
                    if (gem?.Def != null && SkillButtons.Fits(gem.Def, player, weapon))
                    {
                        // A gem whose node is not found keeps its name and icon but reads with no
                        // rate.
                        var node = GemPlayer.Scheme.Nodes.Values.FirstOrDefault(x => x.Gem?.Iid == gem.Iid);
                        float? rate = null;
                        if (node != null)
                        {
                            // A null builder makes ReadGem compute the rate only.
                            rate = ReadGem(player, node, SkillButtons.UsedBy(gem.Def, player, weapon), null, out _, out _, out _);
                        }
                        sockets[k] = (GemCatalog.Name(gem.Def), GemArt.Cut(gem.Def), rate);
                    }
                    else
                    {
                        string what = k switch
                        {
                            0 => L.Id("ui.item.tags.primary", "Primary attack"),
                            1 => L.Id("ui.item.tags.secondary", "Secondary attack"),
                            _ => L.Id("cat.block.u", "Block"),
                        };
                        // The third slot, block, gets no icon and no rate; the two attack slots
                        // read the weapon's primary and secondary.
                        sockets[k] = (what, k < 2 ? weapon.GetIcon() : null,
                            k < 2 && player != null ? ReadAttack(player, weapon, k == 1, null) : default(float?));
                    }
                }
                return sockets;
            }
            finally { if (lens) SkillLens.Leave(); }
        }

        // The weapon's own blow on the given attack, with its ailment captures and the item's rows.
        static HitData WeaponBlow(Player p, ItemDrop.ItemData w, Attack a, StatSet s)
        {
            if (p == null || w?.m_shared == null || s == null) return null;
            var skill = w.m_shared.m_skillType;
            // Skills without an attribute use a center of 1.
            float center = StatText.HasAttribute(skill) ? StatText.SkillCenter(skill, s, w) : 1f;
            var blow = Effects.DryBlow(p, w, a, s, center, true);
            if (blow == null) return null;
            // The blow's tags are pushed only for the capture, and Pop in the finally removes them
            // even if the capture throws; ItemRows runs after that.
            var pop = HitContext.Push(Preview.BlowTags(WeaponAffixes.For(w, blow.m_ranged), a));
            try { CrossAilments.Capture(null, blow, s, Subjects.None); }
            finally { HitContext.Pop(pop); }
            GemRuntime.ItemRows(blow, w);
            return blow;
        }

        // The lasting multiplier the declared mods of this tree node's abilities put on the hit those
        // abilities deal (`Mod.Overs`), applied over the node's fixed Inc (an inert More changes the total).
        static float OwnDamage(Node n)
        {
            var d = n?.Def;
            // With no chips no mod can be in scope, so the multiplier is 1.
            if (d == null || d.Chips.Length == 0) return 1f;
            var mods = new List<Mod>();
            // Support rows are gathered only when the node has supports or a rank above one.
            if (n.Supports.Count > 0 || n.Rank > 1) mods.AddRange(GemTechniques.SupportRows(n));
            if (d.Own.Length != 0) mods.AddRange(GemTechniques.OwnRows(d));
            float inc = 0f, more = 1f;
            foreach (var m in mods)
            {
                if (m.Key != Stat.DamagePct || m.Overs == null) continue;
                bool inScope = true;
                // A mod counts only when every one of its Overs is among the node's chips; a
                // single Over outside them drops the mod.
                foreach (var o in m.Overs) if (Array.IndexOf(d.Chips, o) < 0) { inScope = false; break; }
                if (!inScope) continue;
                // A More factor is floored at zero, so a value of −1.5 gives 0 rather than a
                // negative multiplier.
                if (m.Form == Form.More) more *= Mathf.Max(0f, 1f + m.Value);
                else if (m.Form == Form.Inc) inc += m.Value;
            }
            // Incs add and Mores multiply: Incs of 0.2 and 0.3 with a More of 0.5 give 1.5 × 1.5 =
            // 2.25.
            return Mathf.Max(0f, 1f + inc) * more;
        }

        // The dry-wave hit of the given attack, else the weapon's primary (null when there is no wave).
        static HitData Wave(Player p, ItemDrop.ItemData w, Attack a, StatSet s, out float chance)
        {
            // chance stays 0 whenever the wave is not read.
            chance = 0f;
            var primary = a ?? w?.m_shared?.m_attack;
            if (p == null || primary == null) return null;
            var clone = primary.Clone();
            clone.m_character = p;
            clone.m_weapon = w;
            // DryWave gets the clone with the player and weapon set on it, plus a factory that
            // builds the weapon's blow on the given attack.
            return BladeWaves.DryWave(clone, s, () => WeaponBlow(p, w, a, s), out chance);
        }

        // The attack a gem's action fires, for its pace: the secondary for a staff spell bound to it,
        // else the primary; the weapon's hand attack for a hand cast.
        static Attack SpellAction(GemDef d, ItemDrop.ItemData w, StatSet s)
        {
            if (w?.m_shared == null) return null;
            if (StaffSpells.Of(d) != null)
            {
                // A staff spell takes the primary unless its native slot is the alternate attack;
                // the primary falls back to the weapon's own attack.
                var chosen = SkillButtons.Native(d, w) != ActionSlot.AltAttack
                    ? AltAttacks.EffectivePrimary(w, s) ?? w.m_shared.m_attack
                    : AltAttacks.Effective(w, s);
                return chosen;
            }
            return SpellGems.HandAttack(w, d);
        }

        // The rate this use deals: the average hit, expected critical and blade wave included, over the
        // use's own pace or the cooldown, whatever takes longer, before the enemy's resistances. Null
        // where nothing is dealt per use.
        static float? Pace(StringBuilder sb, ItemDrop.ItemData w, StatSet s, Attack a, float hit, float critC, float critM, float cooldown, HitData wave, float waveChance, bool spell)
        {
            // No weapon means nothing is swung: that speed reads as zero and Max would turn this hit
            // into a rate that is never dealt.
            if (w == null || hit <= 0) return null;
            float swing = Preview.Swing(w, s, out bool projected, a);
            // The longer of the use and the cooldown sets the interval, floored at 0.05 s.
            float interval = Mathf.Max(0.05f, Mathf.Max(swing, cooldown));
            float crit = 1f + Mathf.Clamp01(critC) * Mathf.Max(0f, critM - 1f);
            float waveHit = wave != null ? wave.m_damage.GetTotalDamage() : 0f;
            // Example: a hit of 100, crit chance 0.2 and multiplier 1.5 give a crit factor of 1.1;
            // a wave of 50 at a 0.5 chance adds 25, so avg is 125 × 1.1 = 137.5, and a 1.25 s
            // swing gives 110 per second.
            float avg = (hit + Mathf.Clamp01(waveChance) * waveHit) * crit;
            float dps = avg / interval;
            if (sb == null) return dps;
            sb.Append(Head(L.Id("gem.stats.dps-head", "Damage per second")));
            string rateWord = spell ? L.Id("gem.stats.cast-rate", "Cast speed") : L.Id("charsheet.gems.attack-time", "Attack time");
            string interval_ = swing.ToString("0.##", CultureInfo.InvariantCulture) + " " + L.Id("charsheet.unit.sec", "s");
            // Spells show casts per second from the swing time alone (0.5 s reads 2 casts/s), and
            // attacks show the seconds; the "≈" mark appears when Preview reports the swing as
            // projected.
            string rate = spell ? (1f / Mathf.Max(0.05f, swing)).ToString("0.#", L.Numbers) + " " + L.Id("gem.stats.casts-sec", "casts/s") : interval_;
            var speedStat = spell ? Stat.SpellSpeedPct : Stat.AttackSpeedPct;
            sb.Append(Line(rateWord, rate + (projected ? " ≈" : ""), speedStat, Stat.SkillSpeedPct));
            if (spell)
            {   // the cast length, shown in its own card above the sources
                // The last hover is the speed row Line just added, because its stats always
                // produce a link while a build runs; the wrapped version puts the cast time above
                // that row's sources.
                var was = Hovers[Hovers.Count - 1];
                Hovers[Hovers.Count - 1] = (rateWord, () => L.Id("gem.stats.cast-time", "Cast time") + ": " + interval_ + "\n" + was.Text());
            }
            // The wave's chance is shown only when it is below 0.999.
            if (waveHit > 0f)
                sb.Append(Line(L.Id("gem.stats.wave", "Its wave"), waveHit.ToString("0", CultureInfo.InvariantCulture) + (waveChance < 0.999f ? " · " + string.Format(L.Id("gem.stats.ail-chance", "{0} chance"), (waveChance * 100f).ToString("0", CultureInfo.InvariantCulture) + "%") : "")));
            // The cooldown row appears only when it is longer than the swing, that is, when it is
            // what sets the interval.
            if (cooldown > swing) sb.Append(Line(L.Id("gem.card.cooldown", "Cooldown"), N(cooldown) + " " + L.Id("charsheet.unit.sec", "s")));
            sb.Append(Line(L.Id("gem.stats.avg-hit", "Average hit with crits"), "<color=#9BD36A>" + avg.ToString("0", CultureInfo.InvariantCulture) + "</color>", Stat.DamagePct, Stat.CritChance, Stat.CritDamagePct));
            Stat[] dpsStats = { Stat.DamagePct, Stat.CritChance, Stat.CritDamagePct, speedStat, Stat.SkillSpeedPct };
            sb.Append(Line(L.Id("gem.stats.dps", "About per second"), "≈" + dps.ToString("0", CultureInfo.InvariantCulture), dpsStats));
            sb.Append("<color=" + Muted + "><size=85%>" + L.Id("gem.stats.dps-note", "One target, one blow a use, before the enemy's armour and resistances; ailments not counted.") + "</size></color>\n");
            return dps;
        }

        /// <summary>
        /// The order of this array is the order of the ailment rows.
        /// </summary>
        static readonly Subject[] AilmentKinds =
        {
            Subject.Bleeding, Subject.Poisoning, Subject.Burning, Subject.Chill, Subject.Shock
        };

        // The blow's ailments as they would land: the chance or build-up of each, and for the damaging
        // ones what a hit and a critical deal per second, for how long, and in total. Each number links
        // to its own sources.
        static void Ailments(StringBuilder sb, Player p, StatSet s, HitData blow, float critM, bool ofWave)
        {
            // Any missing input writes nothing, which is how a null wave leaves out the wave's
            // section.
            if (p == null || s == null || blow == null) return;
            var lines = new StringBuilder();
            var t = blow.m_damage;
            foreach (var ail in AilmentKinds)
            {
                float v = AilmentDamage.Component(t, ail);
                // Pierce damage feeds bleeding when the character has an ailment source.
                bool bleedSource = ail == Subject.Bleeding && t.m_pierce > 0.05f && s.Has(Stat.AilmentSource);
                // A share of 0.05 or less skips the ailment, except bleeding fed by pierce damage
                // through an ailment source.
                if (v <= .05f && !bleedSource) continue;
                string name = SubjectText.Say(ail);
                if (name.Length > 0) name = char.ToUpper(name[0]) + name.Substring(1);
                float rate, full, sec; bool slow = false;
                string value;
                if (ail == Subject.Bleeding || ail == Subject.Poisoning)
                {
                    float chance = AilmentGauges.ShownChance(
                        ail == Subject.Bleeding ? AilmentGauges.Kind.Bleed : AilmentGauges.Kind.Poison,
                        blow, p, out _, out _, out _, out _);
                    value = string.Format(L.Id("gem.stats.ail-chance", "{0} chance"), "<color=#9BD36A>" + (chance * 100).ToString("0", CultureInfo.InvariantCulture) + "%</color>");
                    // A zero chance still gets its row, but no damage rows follow.
                    slow = chance <= 0f;
                }
                else
                {
                    value = string.Format(L.Id("gem.stats.ail-build", "build-up ×{0}"),
                        "<color=#9BD36A>" + AilmentGauges.ShownBuild(ail, blow, p, out _, out _).ToString("0.##", CultureInfo.InvariantCulture) + "</color>");
                }
                // Set before Line so the row's link, and the TraceLines below, claim this ailment.
                Ail = ail;
                lines.Append(Line(name, value, Stat.AilmentBuildPct));
                // Chill and shock deal no damage of their own.
                if (ail == Subject.Chill || ail == Subject.Shock || v <= .05f || slow) continue;
                // Show and Forget bracket the two Prepare calls, and the finally keeps Forget from
                // being missed when Prepare throws.
                PassiveTree.Ailments.Show(blow, p);
                try
                {
                    DamagingAilments.Prepare(ail, null, p, v, blow, out rate, out sec);
                    // The critical read scales the share by the multiplier, floored at one, and
                    // keeps the hit's duration.
                    DamagingAilments.Prepare(ail, null, p, v * Mathf.Max(1f, critM), blow, out full, out _);
                }
                finally { PassiveTree.Ailments.Forget(); }
                if (rate <= 0f) continue;
                AilLine(L.Id("gem.stats.ail-hit", "on a hit"), rate, critical: false);
                // The crit row is written only when a critical multiplies by more than one.
                if (critM > 1.001f) AilLine(L.Id("gem.stats.ail-crit", "on a crit"), full, critical: true);

                void AilLine(string source, float perSec, bool critical)
                {
                    Stat[] rateStats = critical ? new[] { Stat.AilmentDamagePct, Stat.CritDamagePct } : new[] { Stat.AilmentDamagePct };
                    Stat[] durStats = critical ? new[] { Stat.AilmentDamagePct, Stat.AilmentDurationPct, Stat.CritDamagePct } : new[] { Stat.AilmentDamagePct, Stat.AilmentDurationPct };
                    // The total is the rate times the duration: 4.5/s for 4 s reads 18.
                    string rv = perSec.ToString("0.#", L.Numbers), sv = sec.ToString("0.#", L.Numbers), tot = (perSec * sec).ToString("0", L.Numbers);
                    var row = Line(source, string.Format(L.Id("gem.stats.ail-damage", "{0}/s for {1} s: {2}"), rv, sv, tot), Stat.AilmentDamagePct, Stat.AilmentDurationPct);
                    // The row's text, without its newline, is the key. A second row with the same
                    // text replaces the first entry, and its value holds the source word and three
                    // links for the rate, the duration and the total.
                    TickRows[row.TrimEnd('\n')] = new[] { source,
                        TraceLine(name + " · " + source, rv, rateStats),
                        TraceLine(name + " · " + L.Id("gem.card.duration", "Duration"), sv + " " + L.Id("charsheet.unit.sec", "s"), Stat.AilmentDurationPct),
                        TraceLine(name + " · " + source, tot, durStats),
                    };
                    lines.Append(row);
                }
                // One number's own explanation, with the ailment it is about.
                string TraceLine(string label, string text, params Stat[] stats)
                {
                    var src = Src;
                    int index = Hovers.Count;
                    // foreach gives each iteration its own ail, so each lambda keeps the ailment
                    // of its own pass.
                    Hovers.Add((label, () => src.Of(stats, ail)));
                    return "<link=\"~src:" + index + "\">" + text + "</link>";
                }
            }
            // Reset so that rows written later claim no ailment.
            Ail = Subject.None;
            if (lines.Length == 0) return;
            sb.Append(Head(ofWave ? L.Id("gem.stats.ail-head-wave", "Ailments of its wave") : L.Id("gem.stats.ail-head", "Ailments"))).Append(lines);
            // The resistance note is written only under the blow's own ailments, not again under
            // the wave's.
            if (!ofWave) sb.Append("<color=" + Muted + "><size=85%>" + L.Id("gem.stats.ail-note", "Against an enemy with no resistance to them. Ignite, chill and shock: the share of the enemy's threshold a blow fills is their chance, so it is the enemy's.") + "</size></color>\n");
        }

        // The weapon's attack this technique node makes: the primary, else the secondary.
        static Attack AttackOf(Node n, ItemDrop.ItemData weapon, StatSet s)
        {
            if (weapon?.m_shared == null || s == null) return null;
            // The primary is tried before the secondary, and the first attack whose node is this
            // one wins.
            var chain = new[] { AltAttacks.EffectivePrimary(weapon, s), AltAttacks.Effective(weapon, s) };
            foreach (var mine in chain)
            {
                if (mine == null) continue;
                // A throw from the node lookup counts as no match, and the next attack is tried.
                try { if (GemTechniques.NodeOfAttack(mine, AltAttacks.MadeBy(mine), weapon) == n) return mine; }
                catch (Exception) { }
            }
            return null;
        }
    }
}
