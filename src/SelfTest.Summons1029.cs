/*
 * Runs in-game checks as coroutines and reports each result as a PASS or FAIL line. T1027bAStep
 * patches Character.Damage and RPC_Damage with recorders, swings several weapons at pinned mobs,
 * then runs the pickaxe-oil check, and always removes its patches in a finally block. B1027a feeds
 * the shared counter b1027aBad, which the step resets first and reports last. Summons1029Step
 * checks staff tags, affix pools and thrall sheets with its own local counter. The Sa helpers read
 * a gem's numbers out of the skill view text, pick a probe kind, work out the damage multiplier a
 * support should give, and explain when a support cannot act on a skill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Records one check: a failure adds to b1027aBad, which T1027bAStep zeroes before its
        /// checks and prints at the end, and every check, passed or failed, writes an indented PASS
        /// or FAIL line.
        /// </summary>
        static void B1027a(bool ok, string text)
        {
            if (!ok) { b1027aBad++; }
            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }

        /// <summary>
        /// True only when w is both equipped and the current weapon, and the player is in no
        /// attack, dodge, minor action, stagger or knockback and can move; these are the conditions
        /// a fresh swing needs.
        /// </summary>
        static bool B1027aReady(Player p, ItemDrop.ItemData w)
        {
            return p.IsItemEquiped(w) && p.GetCurrentWeapon() == w && !p.InAttack() && !p.InDodge() && !p.InMinorAction()
                && !p.IsStaggering() && !p.IsKnockedBack() && p.CanMove();
        }

        /// <summary>
        /// Pins a character in place facing <c>look</c>, with its AI switched off.
        /// </summary>
        static void B1027aPin(Character c, Vector3 at, Vector3 look)
        {
            if (c == null) { return; }
            MonsterAI ai = c.GetComponent<MonsterAI>();
            // With the AI off the mob neither walks nor turns away from the spot it is given.
            if (ai != null) { ai.enabled = false; }
            Quaternion rot = Quaternion.LookRotation(look);
            if (c.m_body != null)
            {
                // A kinematic body with zero velocity is not moved by physics, and the body pose
                // is set along with the transform so the two match.
                c.m_body.isKinematic = true;
                c.m_body.linearVelocity = Vector3.zero;
                c.m_body.position = at;
                c.m_body.rotation = rot;
            }
            c.transform.SetPositionAndRotation(at, rot);
            // Pushes the new pose to the physics colliders right away, so a hit in the same frame
            // finds the mob where it was put.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// 1029: a summon staff is tagged `summon` and rolls no affix whose tag rule leaves `summon` out; other
        /// staves and weapons are not summon staves. A thrall at quality 3 has 1.5 times the health of quality 1
        /// and holds more eitr.
        /// </summary>
        static IEnumerator Summons1029Step(Player p)
        {
            // Counts this step's failures on its own, apart from b1027aBad.
            int bad = 0;
            void Check(bool ok, string text)
            {
                if (!ok) { bad++; }
                Line(((ok ? "PASS " : "FAIL ") + text));
            }
            ErrStart();
            // Makes sure the affix catalog is built before Affixes is read.
            PassiveTree.Loot.LootCatalog.Ensure();

            int[] levels = { 10, 40, 80, 140, 200 };

            foreach (string species in new[] { "StaffSkeleton", "StaffGreenRoots", "StaffRedTroll", "StaffSpiritCaller", "PT_StaffBoneCall" })
            {
                // A null item means the prefab is absent, which is reported as SKIP and not
                // counted as a failure.
                ItemDrop.ItemData staff = CloneItem(species, 1);
                if (staff == null) { Line("  " + species + ": SKIP, no prefab"); continue; }
                ItemTags tags = PassiveTree.Loot.ItemTags.Of(staff);
                // The pool is every catalog affix that FitsRandomTags allows for the staff's
                // tags.
                List<LootCatalog.AffixDef> pool = LootCatalog.Affixes.Where(d => d.FitsRandomTags(tags)).ToList();
                // No affix in the pool may have a tag rule that leaves `summon` out.
                List<string> forMinions = pool.Where(d => !d.AllowAll.Contains("summon") && !d.AllowAny.Contains("summon")
                    && (d.AllowAll.Length > 0 || d.AllowAny.Length > 0)).Select(d => d.Id).ToList();
                // forMinions holds affixes that have a tag rule naming neither list's "summon"; an
                // affix with both lists empty has no rule and is allowed. The check needs a summon
                // staff, a "summon" tag, a non-empty pool and an empty forMinions.
                Check(StarterStaves.IsSummonStaff(staff) && tags.Has("summon") && pool.Count > 0 && forMinions.Count == 0,
                    $"t1954 {species}: summon staff {StarterStaves.IsSummonStaff(staff)}, pool {pool.Count}, not for minions: {(forMinions.Count == 0 ? "none" : string.Join(", ", forMinions.Take(8)))}");
            }
            // The tag has to be what the staff *is*, not what its action does.
            foreach (string notSummon in new[] { "StaffFireball", "StaffIceShards", "StaffShield", "StaffLightning", "StaffClusterbomb", "SwordIron", "BowFineWood" })
            {
                // Damage staves, a sword and a bow must be neither a summon staff nor tagged
                // "summon".
                ItemDrop.ItemData w = CloneItem(notSummon, 1);
                if (w == null) { Line("  " + notSummon + ": SKIP, no prefab"); continue; }
                Check(!StarterStaves.IsSummonStaff(w) && !PassiveTree.Loot.ItemTags.Of(w).Has("summon"),
                    $"t1954 {notSummon}: not a summon staff ({PassiveTree.Loot.ItemTags.Of(w)})");
            }

            // The minion itself: quality 3 has 1.5 times the health of quality 1, and holds more eitr.
            if (StarterStaves.VanillaSummons)
            {
                // With that world switch on, the thrall check is skipped rather than failed.
                Line("  t1955: SKIP, world switch 'Vanilla summoning staves' is on");
            }
            else
            {
                foreach (string species in new[] { "StaffSkeleton", "StaffRedTroll", "PT_StaffBoneCall" })
                {
                    // Sheets for quality 1 and quality 3 of the same staff.
                    StarterStaves.MinionSheet a = StarterStaves.SheetOf(CloneItem(species, 1), null);
                    StarterStaves.MinionSheet b = StarterStaves.SheetOf(CloneItem(species, 3), null);
                    if (a == null || b == null) { Check(false, "t1955 " + species + ": no minion sheet"); continue; }
                    float wanted = a.Health * 1.5f;
                    // Health must be within 0.5 of 1.5 times quality 1, e.g. 100 to 150, where
                    // 149.6 passes and 149.4 fails, and the held eitr must be strictly higher.
                    Check(a.Health > 0f && Mathf.Abs(b.Health - wanted) < 0.5f && b.Reserve > a.Reserve,
                        $"t1955 {species}: thrall health q1 {a.Health:0} -> q3 {b.Health:0} (expected {wanted:0}), eitr held {a.Reserve:0.#} -> {b.Reserve:0.#}");
                }
            }
            Line((bad == 0 ? "  summons1029: OK" : $"  summons1029: {bad} FAIL") + "; errors: " + ErrStop());
            // Yields one frame at the end so the method works as a coroutine.
            yield return null;
        }

        /// <summary>
        /// One damage type's amount in a damage set, in the order <c>SaTypeIndex</c> uses.
        /// </summary>
        static float SaType(HitData.DamageTypes d, int i)
        {
            // Index 0 to 7 runs blunt, slash, pierce, fire, frost, lightning, poison, spirit; any
            // other index returns spirit.
            switch (i) { case 0: return d.m_blunt; case 1: return d.m_slash; case 2: return d.m_pierce;
                case 3: return d.m_fire; case 4: return d.m_frost; case 5: return d.m_lightning;
                case 6: return d.m_poison; default: return d.m_spirit; }
        }

        static int SaTypeIndex(HitData.DamageType t)
        {
            // Gives -1 for a damage type outside these eight, as Array.IndexOf does for a missing
            // value.
            return Array.IndexOf(new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
                HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison,
                HitData.DamageType.Spirit }, t);
        }

        /// <summary>
        /// Up to two decimals in the invariant culture: 1.5 gives "1.5", 2 gives "2" and 0.125
        /// gives "0.13".
        /// </summary>
        static string SaN(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>
        /// What the skill view says about one gem, read out of the view's own text rather than a second count
        /// of what it should say. A row is at most `name`, `value`, and — once it has been fed — the reading it
        /// layers on top; a value is `+n` (or the band `(min to max)`) first, and the reading second, which is how
        /// the view writes it.
        /// </summary>
        static Dictionary<string, (float a, float b)> SaWindow(Player p, PassiveTree.Gems.Node n, ItemDrop.ItemData w, out string text)
        {
            // Maps each row name to (value, value plus reading); when there is no reading both are
            // equal.
            var seen = new Dictionary<string, (float, float)>();
            text = "";
            // A null node gives an empty map and empty text, and a throwing view gives "! Type:
            // message" as the text with an empty map.
            if (n == null) { return seen; }
            try { text = PassiveTree.Gems.SkillStatsText.Gem(p, n, w) ?? ""; }
            catch (Exception e) { text = "! " + e.GetType().Name + ": " + e.Message; return seen; }
            foreach (string raw in text.Split('\n'))
            {
                // Only rows with a "<pos=" tag count: the text before it is the name and the text
                // after its '>' is the value.
                int pos = raw.IndexOf("<pos=", StringComparison.Ordinal);
                if (pos < 0) { continue; }
                string name = PassiveTree.UI.ItemTooltip.StripTags(raw.Substring(0, pos)).Trim();
                int gt = raw.IndexOf('>', pos);
                if (gt < 0) { continue; }
                // The Unicode minus is swapped for '-' so the pattern and float.Parse read
                // negative numbers.
                string value = PassiveTree.UI.ItemTooltip.StripTags(raw.Substring(gt + 1)).Replace('−', '-');
                MatchCollection nums = Regex.Matches(value, @"[+-]?\d+(\.\d+)?");
                if (nums.Count == 0) { continue; }
                // The first number is the value, or the band's lower end when the value is a band.
                float first = float.Parse(nums[0].Value, CultureInfo.InvariantCulture);
                float after = first;
                // The reading comes after the value.
                if (nums.Count > 1 && (nums[1].Value.StartsWith("+") || nums[1].Value.StartsWith("-")) && !value.Contains("("))
                    after = first + float.Parse(nums[1].Value, CultureInfo.InvariantCulture);
                else if (nums.Count > 1 && (nums[1].Value.StartsWith("+") || nums[1].Value.StartsWith("-")))
                {
                    int paren = value.IndexOf('(');
                    // With a band, a signed number counts only before the '(', e.g. "+10 +5 (2 to
                    // 3)" gives (10, 15) but "+10 (+2 to +4)" gives (10, 10).
                    if (nums[1].Index < paren) { after = first + float.Parse(nums[1].Value, CultureInfo.InvariantCulture); }
                }
                // When a name appears twice, the first row wins.
                if (!seen.ContainsKey(name)) { seen[name] = (first, after); }
            }
            return seen;
        }

        /// <summary>
        /// Maps a support gem's id to the kind of probe that tests it; several ids share a probe,
        /// and an unlisted id becomes Borrowed if it has a BorrowedTypes row and Rows if not.
        /// </summary>
        static SaProbe SaProbeOf(PassiveTree.Gems.GemDef s)
        {
            switch (s.Id)
            {
                case "extra-projectile": return SaProbe.Projectiles;
                case "pierce": return SaProbe.Pierce;
                case "chain": return SaProbe.Chain;
                case "wide": return SaProbe.Area;
                case "duration": return SaProbe.Duration;
                case "buildup": return SaProbe.Ailment;
                case "economy": return SaProbe.Cost;
                case "minion-life": return SaProbe.Minion;
                case "knockback": return SaProbe.Push;
                case "ailment-burst": return SaProbe.Burst;
                case "echo": return SaProbe.Echo;
                case "support-shock": return SaProbe.Shock;
                case "support-heart": return SaProbe.Heart;
                case "support-leech-life": case "support-leech-ward": case "support-leech-eitr": return SaProbe.Leech;
                case "support-armour-break": return SaProbe.ArmourBreak;
                case "support-aftershock": case "support-phantom-strike": return SaProbe.Extra;
                case "support-combo-finish": return SaProbe.Combo;
                case "support-link-fork": return SaProbe.Fork;
                case "support-link-reach": return SaProbe.Reach;
                case "support-physical-force": case "support-elemental-force": return SaProbe.Typed;
                case "support-lasting-torment": return SaProbe.Periodic;
                case "support-ailment-consume": return SaProbe.Consume;
                case "support-ailment-potency": return SaProbe.Damage;
                default: return PassiveTree.Gems.BorrowedTypes.Row(s.Id) >= 0 ? SaProbe.Borrowed : SaProbe.Rows;
            }
        }

        /// <summary>
        /// Only the two extra-strike supports have a chance knob, e.g.
        /// "gem.support-aftershock.chance"; every other gem gets null.
        /// </summary>
        static string SaChanceKnob(PassiveTree.Gems.GemDef s)
        {
            if (s.Id == "support-aftershock" || s.Id == "support-phantom-strike") { return "gem." + s.Id + ".chance"; }
            return null;
        }

        /// <summary>
        /// Gives a knob only for gems that SaProbeOf maps to Leech, e.g.
        /// "gem.support-leech-life.leech".
        /// </summary>
        static string SaLeechKnob(PassiveTree.Gems.GemDef s)
        {
            if (SaProbeOf(s) != SaProbe.Leech) { return null; }
            return "gem." + s.Id + ".leech";
        }

        /// <summary>
        /// The damage multiplier a support under test has to give a blow: its own `×`, times what its damage rows
        /// do to the base's typed shares. <c>how</c> says where it comes from and is empty when nothing scales.
        /// </summary>
        static float SaDamageExpect(PassiveTree.Gems.SupportMods m, SaObs b, out string how)
        {
            // The base's eight typed shares, in SaType order, weight the per-type row factors.
            float baseSum = 0f;
            for (int i = 0; i < 8; i++) { baseSum += b.Types[i]; }
            float expect = m.DamageMore;
            how = m.DamageMore != 1f ? "×" + SaN(m.DamageMore) : "";
            // With no base damage the rows have nothing to weigh, so only DamageMore is returned
            // and how names at most that.
            if (baseSum <= 0f) { return expect; }
            float rowSum = 0f;
            for (int i = 0; i < 8; i++)
            {
                float factor = 1f;
                foreach (Mod r in m.Rows)
                {
                    // Only "more" rows on DamagePct with From 0 count toward the multiplier.
                    if (r.Key != Stat.DamagePct || r.Form != Form.More || r.From != 0) { continue; }
                    // A row with no subjects scales all eight types.
                    if (r.Overs == null || r.Overs.Length == 0) { factor *= 1f + r.Value; continue; }
                    bool inSet = false, other = false;
                    foreach (Subject s in r.Overs)
                    {
                        // Elemental covers fire, frost and lightning (3 to 5) and Physical covers
                        // 0 to 2; one subject outside this list stops the row from counting for
                        // that type.
                        if (s == Subject.Elemental) { inSet |= i >= 3 && i <= 5; }
                        else if (s == Subject.Physical) { inSet |= i <= 2; }
                        else if (s == Subject.Poison) { inSet |= i == 6; }
                        else if (s == Subject.Spirit) { inSet |= i == 7; }
                        else if (s == Subject.Fire) { inSet |= i == 3; }
                        else if (s == Subject.Frost) { inSet |= i == 4; }
                        else if (s == Subject.Lightning) { inSet |= i == 5; }
                        else { other = true; }
                    }
                    // The factor is floored at 0, so a row of -1.5 zeroes a type instead of
                    // turning it negative.
                    if (inSet && !other) { factor *= Mathf.Max(0f, 1f + r.Value); }
                }
                rowSum += b.Types[i] * factor;
            }
            // The weighted change, e.g. 10 slash plus 10 fire with a fire-only 0.5 row gives 25 /
            // 20 = 1.25; with DamageMore 1.2 the result is 1.5 and how reads "×1.2 rows ×1.25".
            float rowMore = rowSum / baseSum;
            // Changes within 0.001 of 1 are left out of how, so rows that cancel out leave it
            // unchanged.
            if (Mathf.Abs(rowMore - 1f) > 0.001f) { how += (how.Length > 0 ? " " : "") + "rows ×" + SaN(rowMore); }
            return expect * rowMore;
        }

        /// <summary>Equal within a fraction, one value absent allowed: a share on the skill's own line reads 0.</summary>
        static bool SaNear(float got, float want, float tol = 0.12f)
        {
            // A relative check: with want 10 and the default 0.12, 11.1 passes and 11.3 fails;
            // with want at or below 0, got must be at most 0.01.
            if (want > 0f) { return Mathf.Abs(got / want - 1f) <= tol; }
            return got <= 0.01f;
        }

        /// <summary>
        /// Guards against a zero denominator: a near-zero b gives 99 when a is positive and 1 when
        /// both are near zero.
        /// </summary>
        static float SaRatio(float a, float b) { return b > 0.001f ? a / b : (a > 0.001f ? 99f : 1f); }

        /// <summary>
        /// Why a support can have no effect on a skill, or null when it can.
        /// </summary>
        static string SaDead(PassiveTree.Gems.GemDef s, PassiveTree.Gems.GemDef t, PassiveTree.Gems.SupportMods m)
        {
            // A technique or gift counts as affected if the support writes rows, changes cost, or
            // multiplies burst, echo or chain on a skill that shoots.
            bool rows = PassiveTree.Gems.GemTechniques.WritesRows(m);
            bool cost = m.CostMore != 1f;
            bool shoots = (m.BurstShare > 0f || m.EchoShare > 0f || m.ChainMore != 1f) && PassiveTree.Gems.SkillReach.Shoots(t);
            // On a raven skill, a borrowed-type support is dead only when the skill takes no type,
            // and live otherwise.
            if ((t.OwnTags & PassiveTree.Gems.Tag.Raven) != 0 && PassiveTree.Gems.BorrowedTypes.Row(s.Id) >= 0)
            {
                return t.Takes == 0 ? "the weapon's type on a raven skill that takes none" : null;
            }
            // For techniques and gifts, anything besides rows, cost or shooting only goes into the
            // reason's list of what the support would give.
            if (t.Role == PassiveTree.Gems.Role.Technique || t.Role == PassiveTree.Gems.Role.Gift)
            {
                if (rows || cost || shoots) { return null; }
                List<string> would = new List<string>();
                if (m.ShockMore != 1f) { would.Add("shock chance"); }
                if (m.HeartLifeShare > 0f) { would.Add("fire from health"); }
                for (int i = 0; i < PassiveTree.Gems.BorrowedTypes.All.Length; i++)
                    if (m.WeaponShare(i) > 0f) { would.Add("the weapon's " + PassiveTree.Gems.BorrowedTypes.All[i].Item2); }
                if (m.CurseEffectInc != 0f) { would.Add("curse effect"); }
                if (m.EffectInc != 0f) { would.Add("aura effect"); }
                if (m.CooldownMore != 1f) { would.Add("trigger rest"); }
                // A movement skill shoots none, so a support that multiplies its burst/echo has nothing to multiply.
                if (m.BurstShare > 0f || m.EchoShare > 0f) { would.Add("a projectile's burst/echo on a skill that shoots none"); }
                return "a " + t.Role + " reads its supports as rows and price only; this one gives " + (would.Count > 0 ? string.Join(", ", would) : "nothing");
            }
            // Spells and curses also respond to shock, heart, curse, effect and cooldown values,
            // and a weapon share needs a damage tag and a taken type.
            if (t.IsSpell || t.IsCurse)
            {
                bool has = rows || cost || shoots || m.ChainMore != 1f || m.ShockMore != 1f || m.HeartLifeShare > 0f
                    || m.CurseEffectInc != 0f || m.CurseDurationMore != 1f || m.EffectInc != 0f || m.CooldownMore != 1f;
                for (int i = 0; i < PassiveTree.Gems.BorrowedTypes.All.Length; i++)
                {
                    if (m.WeaponShare(i) <= 0f) { continue; }
                    if ((t.Tags & PassiveTree.Gems.Tag.Damage) == 0 || t.Takes == 0) { return "the weapon's " + PassiveTree.Gems.BorrowedTypes.All[i].Item2 + " on a spell that takes no damage of the weapon"; }
                    has = true;
                }
                if ((m.BurstShare > 0f || m.EchoShare > 0f) && !PassiveTree.Gems.SkillReach.Shoots(t)) { return "a projectile's burst/echo on a skill that shoots none"; }
                return has ? null : "no change at all";
            }
            // Skills of any other kind are always counted as affected.
            return null;
        }
    }
}
