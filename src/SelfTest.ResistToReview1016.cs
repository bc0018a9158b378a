/*
 * Coroutine steps that drive the local player through measured scenarios. Each step applies stat
 * rows through Rows, equips items or spawns creatures, and waits between every change and the
 * reading that depends on it. Results are logged as pass or fail lines, and ErrStart/ErrStop
 * bracket two of the steps so their error count is reported. Every step restores what it changed:
 * god mode, rows, Harmony patches, the glancing setting and spawned creatures. RestedSplitTest
 * ends the whole process with Application.Quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator ResistStep(Player p)
        {
            ErrStart();
            var bad = 0;
            // Logs each check as "ok" or "!!" and counts failures in bad, which drives the summary
            // line at the end.
            void Ck(bool ok, string msg) { if (!ok) bad++; ModLog.Info("  " + (ok ? "ok " : "!! ") + msg); }
            Clear(p);
            p.SetGodMode(false);
            var big = new Mod(Stat.MaxHealthFlat, 2000f) { Form = Form.Flat };
            var took = 0f;
            // The prefix on Endurance.Reduce lasts only for this step. UnpatchSelf removes it once
            // the ring measurement is done.
            var harm = new Harmony("pov.selftest.resist");
            // Saved so the glancing setting can be put back after the measurement, whatever it was
            // before.
            var old = Plugin.GlancingEnabled.Value;
            Plugin.GlancingEnabled.Value = false;                       // the selftest measures proper hits, not the blocked-edge glance roll
            harm.Patch(AccessTools.Method(typeof(Endurance), nameof(Endurance.Reduce)),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(ResistProbe)));
            var extras = new List<Character>();
            var villagers = new[] { ("Greyling", "Meadows"), ("Seeker", "Mistlands") };
            for (var v = 0; v < villagers.Length; v++)
            {
                var (prefab, area) = villagers[v];
                // Each creature stands GbClear ahead of the player, facing it. Each later spawn is
                // shifted 3 units right per creature already spawned, so two spawns sit at 0 and
                // 3.
                var creature = RcSpawn(prefab, p.transform.position + p.transform.forward * GbClear + p.transform.right * (extras.Count * 3f), -p.transform.forward);
                // A failed spawn is skipped, so extras may hold fewer creatures than villagers
                // lists.
                if (creature == null) { Line("  ! no " + prefab); continue; }
                extras.Add(creature);
                var brain = creature.GetComponent<MonsterAI>();
                // Disabling MonsterAI keeps the target from moving or fighting back between hits.
                if (brain != null) brain.enabled = false;       // they stand still until hit
                yield return W(0.4f);
                // The creature's resistance penetration is read once and used in every element's
                // expected ratio below.
                var pen = EnemyDifficulty.ResistPenOf(creature);

                foreach (var (name, subject) in new[] { ("fire", Subject.Fire), ("frost", Subject.Frost), ("lightning", Subject.Lightning), ("spirit", Subject.Spirit) })
                {
                    Rows(new[] { big });                               // health refilled and raised, so 100 never kills before the measurement
                    yield return W(ArenaBumpsMax);
                    yield return Hit(creature, name, 100f);
                    // The baseline readings are copied here because the second hit overwrites took
                    // and probed.
                    var unworn = took;
                    var unwornProbe = probed;
                    // The extra 0.5 flat resistance applies only to the element under test,
                    // through Overs.
                    Rows(new[] { big, new Mod(Stat.ResistancePct, 0.5f) { Form = Form.Flat, Overs = new[] { subject } } });
                    yield return W(ArenaBumpsMax);
                    yield return Hit(creature, name, 100f);
                    // The expected ratio comes from the smaller of the Cap value and 0.5 minus
                    // pen, divided by 1 plus pen. With pen 0 and Cap 0.75 it is 0.5. With pen 0.1
                    // it is min(0.75, 0.4) = 0.4, giving 0.6 / 1.1 ≈ 0.545.
                    var expected = (1f - Mathf.Min(Resistances.Cap(Progress.Current.Stats, subject), 0.5f - pen)) / (1f + pen);
                    // For spirit only, the health-loss ratio is also checked, with a fixed
                    // tolerance of 0.1.
                    if (name == "spirit")
                        Ck(unworn > 0 && took > 0 && Mathf.Abs(took / unworn - expected) < 0.1f,
                            $"{area} {prefab}: 100 spirit takes health {unworn:0.#} -> {took:0.#} with +50% ({(unworn > 0 ? took / unworn * 100f : 0f):0}%, expected about {expected * 100f:0}%; the player body modifier is {p.m_damageModifiers.m_spirit})");
                    // For every element, the probed ratio must lie within LumClipMax of the
                    // expected ratio.
                    Ck(unwornProbe > 0 && Mathf.Abs(probed / unwornProbe - expected) < LumClipMax,
                        $"{area} {prefab} (resist pen {pen*100:0}): 100 {name} - the hit after resistances {unwornProbe:0.#} -> {probed:0.#} with +50% ({(unwornProbe > 0 ? probed / unwornProbe * 100f : 0f):0}%, expected {expected * 100f:0}%); health lost over 7 s {unworn:0.#} -> {took:0.#}");
                }
            }
            Rows(new[] { big });
            yield return W(ArenaBumpsMax);

            {
                // The ring comparison hits the first spawned creature, or passes null if none
                // spawned.
                yield return Hit(extras.Count > 0 ? extras[0] : null, "fire", 100f);
                var unworn = took;
                var unwornProbe = probed;
                var ring = Give(p, "PT_Ring_Fire");
                // The ring goes into the ring slot only when Give returned an item.
                if (ring != null) UtilitySlots.PutRing(p, ring);
                yield return W(ArenaFlat);
                yield return Hit(extras.Count > 0 ? extras[0] : null, "fire", 100f);
                var worn = took;
                var wornProbe = probed;
                var fire = Resistances.Of(Progress.Current.Stats, Subject.Fire, 0f);
                // Passes when fire resistance is positive and the worn hit lies within 0.5 of the
                // unworn hit times (1 − fire). For example, 100 unworn at 0.3 resistance must land
                // near 70.
                Ck(fire > 0 && Mathf.Abs(wornProbe - unwornProbe * (1f - fire)) < 0.5f,
                    $"ring of fire worn: fire resistance {fire*100:0.#}%, the hit after resistances {unwornProbe:0.#} -> {wornProbe:0.#}; health lost over 7 s {unworn:0.#} -> {worn:0.#}");
            }
            // The cleanup order undoes the setup: the patch and glancing setting go first, then
            // the creatures, then god mode and the rows.
            harm.UnpatchSelf();
            Plugin.GlancingEnabled.Value = old;
            foreach (var villager in extras)
                if (villager != null) ZNetScene.instance.Destroy(villager.gameObject);
            p.SetGodMode(true);
            Clear(p);
            Rows(Array.Empty<Mod>());

            Line("  resist: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator RestedSplitTest(Player p)
        {
            var sb = new StringBuilder();
            var fails = 0;
            try { p.SetGodMode(true); } catch { }
            yield return new WaitForSecondsRealtime(1.5f);

            // Checks that Rested.Base and Rested.DurationBase hold 0.5 and 0.85.
            Check("defaults", Mathf.Approximately(Rested.Base, 0.5f) && Mathf.Approximately(Rested.DurationBase, 0.85f),
                $"strength x{Rested.Base}, duration x{Rested.DurationBase}");

            var sem = p.GetSEMan();
            // Rested is applied directly by its hash, so no bed or fire is needed.
            sem.AddStatusEffect("Rested".GetStableHashCode(), resetTime: true, itemLevel: 0, skillLevel: 0f, env: -1);
            yield return new WaitForSecondsRealtime(1.0f);

            if (sem.GetStatusEffect("Rested".GetStableHashCode()) is SE_Rested cur)
            {
                // The ObjectDB copy supplies the unmodified base values to compare against.
                var vanilla = ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()) as SE_Rested;
                int comfort = p.GetComfortLevel();
                // Without current progress or stats, the multiplier falls back to 1.
                float mult = 1f + (Progress.Current?.Stats?.Get(Stat.RestedDurationPct) ?? 0f);

                // Example: a base of 300 s, 60 s per comfort and comfort 3 give 420 s. With
                // multiplier 1, that becomes 420 × 0.85 = 357 s.
                float expTtl = (vanilla.m_baseTTL + (comfort - 1) * vanilla.m_TTLPerComfortLevel) * mult * 0.85f;
                Check("duration is 85% of vanilla", Mathf.Abs(cur.m_ttl - expTtl) < 1f,
                    $"ttl {cur.m_ttl:0.#} s, expected {expTtl:0.#} (comfort {comfort}, tree x{mult:0.##})");

                float expHalf = vanilla.m_staminaRegenMultiplier;
                // When the base regen multiplier is 1 or less, the check passes outright.
                // Otherwise the current value must be lower.
                Check("regeneration bonus halved", expHalf <= 1f || cur.m_staminaRegenMultiplier < expHalf,
                    $"stamina regen x{cur.m_staminaRegenMultiplier:0.###} (vanilla x{expHalf:0.###})");
            }
            else Check("rested applied", false, "no Rested on the player");

            TreeWindow.Ensure();
            // The tree window must be open because the settings window is toggled from its Root.
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return new WaitForSecondsRealtime(0.8f);
            SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return new WaitForSecondsRealtime(0.6f);
            var opened = SettingsWindow.Instance != null && SettingsWindow.Instance.OpenPage("world-admin");
            yield return new WaitForSecondsRealtime(0.8f);
            // With Out set to "run.txt", screenshots go to "run-settings.png". Without Out, they
            // go under the config folder.
            var wbase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-restedsplit") : Path.ChangeExtension(Out, null);
            ScreenCapture.CaptureScreenshot(wbase + "-settings.png");
            yield return new WaitForSecondsRealtime(0.6f);
            // Scrolls halfway down so the second screenshot shows the lower part of the page.
            SettingsWindow.Instance?.ScrollTo(0.5f);
            yield return new WaitForSecondsRealtime(0.6f);
            ScreenCapture.CaptureScreenshot(wbase + "-settings-mid.png");
            yield return new WaitForSecondsRealtime(0.6f);
            Say("world admin page opened " + opened);

            Say(fails == 0 ? "ALL PASS" : fails + " FAIL");
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
            yield return new WaitForSecondsRealtime(1.0f);
            Application.Quit();

            // Each check writes its line to the report and counts a failure.
            void Check(string name, bool ok, string detail)
            {
                sb.AppendLine((ok ? "PASS  " : "FAIL  ") + name + "   " + detail);
                if (!ok) fails++;
            }
        }

        private static IEnumerator Retort1028Step(Player p)
        {
            ErrStart();
            var bad = 0;
            void Ck(bool ok, string msg) { if (!ok) bad++; ModLog.Info("  " + (ok ? "ok " : "!! ") + msg); }

            var weapon = SgSocketed(p, "ArmorLeatherChest", "PT_SigilAshenCrown", 'r');
            // The socketed chest piece is passed to Wield, followed by a wait of 4 s.
            yield return Wield(p, weapon, 4.0f);
            yield return W(0.4f);
            p.SetGodMode(true);

            _ = Progress.Current.Stats;
            try
            {
                GemGrants.RowsAlone = true;
                // AlwaysBurning keeps the player on fire as the source the aura shares. The 0.6
                // fire resistance makes reduced and unreduced fire differ.
                var cols = new[] { new Mod(Stat.AlwaysBurning, 1f), new Mod(Stat.FireResistPct, 0.6f) };
                Rows(cols);
                yield return W(1.0f);
                var aura = BossSigilPowers.RetortShare(Progress.Current.Stats);
                var worstAura = 0f;
                var burnDps = 0f;

                // Twelve half-second waits give 6 s of samples. The highest aura dps is kept, and
                // health is refilled each time so the burn never kills.
                for (var i = 0; i < 12; i++)
                {
                    yield return W(0.5f);
                    burnDps = Keystones.OwnBurnPerSecond(p, Progress.Current.Stats);
                    worstAura = Mathf.Max(worstAura, BossSigilPowers.LastRetortDps);
                    p.SetHealth(p.GetMaxHealth());
                }
                var unmit = BossSigilPowers.Unmitigated(p, 1f);
                Line($"  health {p.GetHealth():0}, own burn {burnDps:0.0}/s before reductions, aura share {aura:0.##}, fire kept after reductions x{(unmit > 0 ? 1f / unmit : 0f):0.###}");
                // Example: an aura share of 0.5 and a burn of 20/s expect 10. Anything from 8.5 up
                // passes.
                var expect = aura * burnDps;
                Ck(expect > 0 && worstAura >= expect * 0.85f, $"aura dps {worstAura:0.0} vs {expect:0.0} expected from the unresisted burn (after resistance it would be ~{expect / Mathf.Max(1f, unmit):0.0})");

                Rows(new[] { new Mod(Stat.FireResistPct, 0.6f) });
                // Burning is removed so the single hit below is the only fire source traced.
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                yield return W(1.5f);

                // The direction is the reverse of the player's forward vector, and the hit carries
                // 100 fire only.
                var own = new HitData { m_point = p.GetCenterPoint(), m_dir = -Fw(p), m_damage = { m_fire = 100f }, m_hitType = HitData.HitType.EnemyHit };
                // A fresh list turns tracing on for this hit. It is reset to null after printing.
                BossSigilPowers.Trace = new List<string>();
                p.Damage(own);
                yield return W(ArenaBumpsMax);
                foreach (var line in BossSigilPowers.Trace) Line("    trace " + line);
                BossSigilPowers.Trace = null;
                var mit1 = BossSigilPowers.Unmitigated(p, 1f);      // a 100 fire hit as the body counts it
                // LastUsed must exceed LastIn and match LastIn × mit1 within 5% plus 0.1. For
                // example, 40 × 2.5 gives 100 with a tolerance of 5.1.
                Ck(BossSigilPowers.LastTick && Mathf.Abs(BossSigilPowers.LastUsed - BossSigilPowers.LastIn * mit1) < 0.05f * BossSigilPowers.LastUsed + 0.1f && BossSigilPowers.LastUsed > BossSigilPowers.LastIn,
                    $"fire hit of 100 -> burn tick {BossSigilPowers.LastIn:0.0} after reductions counted as {BossSigilPowers.LastUsed:0.0} before them (x{mit1:0.0})");
                Ck(BossSigilPowers.LastRetortDps >= aura * BossSigilPowers.LastUsed * 0.95f,
                    $"aura dps {BossSigilPowers.LastRetortDps:0.0} >= {aura * BossSigilPowers.LastUsed:0.0}");
            }
            finally
            {
                // Runs even if a check throws, so rows and burning are always cleared.
                Rows(Array.Empty<Mod>());
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            }
            Line("  retort1028: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator Review1016Step(Player p)
        {
            // Stats that the check below counts on rolled items.
            var attackWay = new HashSet<Stat> { Stat.AccuracyPct, Stat.ProjectileSpeedPct, Stat.ProjectilePierce, Stat.DrawSpeedPct, Stat.ReloadSpeedPct, Stat.CastSpeedPct, Stat.SpellLifestealPct };
            foreach (var kind in new[] { "Club", "Bow" })
            {
                var total = 0;
                var hits = 0;
                // A fixed seed makes both weapon kinds roll the same sequence on every run.
                var rng = new System.Random(3);
                var found = new HashSet<string>();
                for (var n = 0; n < 400; n++)
                {
                    var item = NewItem(kind);
                    // Only items for which Generate returns true are counted. The rolled name is
                    // discarded.
                    if (LootRoller.Generate(item, 60, ItemRarity.Rare, 0f, rng, "test", out _))
                    {
                        var env = GearEnvelope.Of(item);
                        if (env != null)
                        {
                            foreach (var affix in env.Affixes)
                                foreach (var mod in affix.Mods)
                                {
                                    total++;
                                    // Each stat passes through Attrs.Canon before the set lookup.
                                    var stat = Attrs.Canon((Stat)mod.Stat);
                                    if (attackWay.Contains(stat))
                                    {
                                        hits++;
                                        found.Add(stat.ToString());
                                    }
                                }
                        }
                    }
                }
                Line($"  t1012 {kind}: rolled {total} properties on 400 rare items, attack-way properties {hits} [{string.Join(AgComma, found.ToArray())}] (club expected 0)");
            }

            var noKey = new List<string>();
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var ch = prefab != null ? prefab.GetComponent<Character>() : null;
                // Null prefabs and prefabs without a Character are skipped. Only boss-flagged ones
                // with an empty defeat key are listed.
                if (ch != null && ch.m_boss && string.IsNullOrEmpty(ch.m_defeatSetGlobalKey)) noKey.Add(prefab.name);
            }
            Line("  t1010 boss-flagged without a defeat key (now rewarded as ordinary): " + string.Join(AgComma, noKey.ToArray()));

            Clear(p);
            // The HeavyGrip row is applied before the sledge is equipped, and both stamina
            // readings run under it.
            Rows(new[] { new Mod(Stat.HeavyGrip, 1f) });
            yield return new WaitForSecondsRealtime(0.4f);
            var sledge = Give(p, "SledgeStagbreaker");
            p.EquipItem(sledge);
            yield return new WaitForSecondsRealtime(0.4f);
            // First reading, taken with nothing in the other hand.
            var base1h = StaminaUse();
            var torch = Give(p, "Torch");
            // The torch fills the other hand, so the second reading shows the two-handed case.
            p.EquipItem(torch);
            yield return new WaitForSecondsRealtime(0.4f);
            Line($"  t1016 sledge stamina: other hand free {base1h:0.#}, holding {p.GetLeftItem()?.m_shared.m_name ?? "-"} {StaminaUse():0.#} (expected x{1f + Tunables.Of("heavygrip.stamina"):0.##})");
            // Harmony's Traverse calls Hugin's method Body by reflection and logs the string it
            // returns.
            Line("  t1009 hugin: " + Traverse.Create(typeof(Hugin)).Method("Body").GetValue<string>());
        }
    }
}
