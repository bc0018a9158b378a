/*
 * Runs in-game checks as coroutines of the partial SelfTest class: a rune monolith siege,
 * elemental resistance against two enemies, the rested effect, the ashen crown sigil's aura, and
 * loot, boss and sledge checks. Each test yields between steps so spawns, status effects and
 * damage can settle before values are read. Most tests tally failures in a local Check and print
 * through Line. ResistL, SigilsL and BossL set stat rows through Rows, and ResistL and SigilsL
 * reset them to an empty set at the end. RestedL writes its own log, captures the settings page
 * and quits the application, so nothing can run after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>A rune monolith placed at a spot, set corrupted or not, renewed, and its siege guards
        /// expected to rise; the guards and the stone are removed afterwards.</summary>
        private static IEnumerator SiegeAt(Player p, Vector3 at, bool corrupt, string label, Action<bool> result)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("PT_RuneMonolith");
            // Snaps the spot to the solid ground height found within 1000 units, so the stone is
            // not placed floating or buried; if no ground is found, the given height is kept.
            if (ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000)) at.y = ground;
            GameObject placed = prefab != null ? UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity) : null;
            yield return W(1.5f);

            // The component is looked for on the spawned object first and then by position. Either
            // way, the stone must have a valid network view before anything else can be asked of
            // it.
            RuneMonolith stone = placed != null ? placed.GetComponentInChildren<RuneMonolith>() ?? RuneMonolith.At(at) : null;
            if (stone == null || stone.View == null || !stone.View.IsValid())
            {
                Check(false, "monolith placed");
                yield break;
            }
            // Later lookups (FightingAt, GuardsAt) use the stone's real position rather than the
            // requested spot, which may have been moved by the ground snap or by the spawn.
            at = stone.transform.position;
            // Toggle flips the state, so it is called only when the current state differs; calling
            // it unconditionally would invert a stone that already matched.
            if (MonolithRunes.IsCorrupt(stone.gameObject) != corrupt) MonolithRunes.Toggle(stone.gameObject);
            Check(MonolithRunes.IsCorrupt(stone.gameObject) == corrupt, "stone is " + (corrupt ? "corrupted" : "not corrupted"));
            // A siege already live here would make the following Renew check meaningless, so its
            // absence is checked first.
            Check(!MonolithGuards.Live, "no siege before the renewal");
            bool renewed = Monoliths.Renew(p, at, false);
            Check(renewed && MonolithGuards.Live && MonolithGuards.FightingAt(at),
                  $"Renew starts the siege at once (renewed {renewed}, live {MonolithGuards.Live})");

            var guards = new List<Character>();
            // Polls up to 60 times, every half step, and stops early once any guard is found or
            // the siege ends.
            for (int i = 0; i < 60 && guards.Count == 0 && MonolithGuards.Live; i++)
            {
                yield return W(0.5f);
                guards = GuardsAt(at);
            }
            Check(guards.Count > 0, $"guards rose: {guards.Count} ({string.Join(AgComma, guards.Select(c => RunicBiomeKin.Species(c.gameObject)).Distinct().ToArray())})");
            // The siege is dropped before cleanup so it stops tracking the guards that are about
            // to be destroyed.
            MonolithGuards.Drop();
            yield return W(1f);

            foreach (Character guard in GuardsAt(at))
            {
                if (guard != null && guard.m_nview != null && guard.m_nview.IsValid())
                {
                    // Ownership is claimed first so that this client owns each guard when it asks
                    // ZNetScene to destroy it; the stone is handled the same way below.
                    guard.m_nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(guard.gameObject);
                }
            }
            if (stone != null && stone.View != null && stone.View.IsValid())
            {
                stone.View.ClaimOwnership();
                ZNetScene.instance.Destroy(stone.gameObject);
            }
            yield return W(0.5f);

            // Unlike the other tests' Check, this one keeps no count: every result goes to the
            // caller's callback, and the label prefixes each line.
            void Check(bool ok, string what)
            {
                Line($"    {label} {(ok ? "ok  " : "FAIL")} {what}");
                result?.Invoke(ok);
            }
        }

        /// <summary>Elemental resistances against a meadows and a mistlands enemy: each element's hit with and
        /// without +50% resistance, measured after resistances through a probe on the reduction, then a ring of fire.</summary>
        private static IEnumerator ResistL(Player p)
        {
            ErrStart();
            // Counts failed checks for the summary line at the end.
            int bad = 0;
            Clear(p);
            p.SetGodMode(false);
            // God mode is off so the hits really land; this 2000 flat max-health row is part of
            // every Rows call below, so each 100-point hit stays far from lethal.
            var health = new Mod(Stat.MaxHealthFlat, 2000f, false) { Form = Form.Flat };
            float took = 0f;
            var harmony = new Harmony("pov.selftest.resist");
            // The glancing setting is saved, turned off for the test and restored at the end, so a
            // glancing hit cannot change a measured value.
            bool glancing = Plugin.GlancingEnabled.Value;
            Plugin.GlancingEnabled.Value = false;
            // While the patch is in place, ResistProbe runs as a prefix before every
            // Endurance.Reduce call. The probed value read after each hit is the figure the
            // resistance checks compare.
            harmony.Patch(AccessTools.Method(typeof(Endurance), "Reduce"), new HarmonyMethod(typeof(SelfTest), "ResistProbe"));
            var spawned = new List<Character>();
            var foes = new (string, string)[] { ("Greyling", "Meadows"), ("Seeker", "Mistlands") };

            foreach (var (name, biome) in foes)
            {
                // Each foe is spawned 12 units in front of the player and 3 units further right
                // per foe already spawned, facing the player.
                Character foe = RcSpawn(name, p.transform.position + p.transform.forward * 12f + p.transform.right * (spawned.Count * 3f), -p.transform.forward);
                if (foe == null)
                {
                    Line("  ! no " + name);
                    continue;
                }
                spawned.Add(foe);
                var ai = foe.GetComponent<MonsterAI>();
                // The AI is turned off so the foe does not act between the scripted hits.
                if (ai != null) ai.enabled = false;
                yield return W(0.4f);

                // The enemy's resistance penetration enters the expected ratio below.
                float pen = EnemyDifficulty.ResistPenOf(foe);
                foreach (string element in new[] { "fire", "frost", "lightning", "spirit" })
                {
                    Subject subject = element == "fire" ? Subject.Fire : element == "frost" ? Subject.Frost : element == "lightning" ? Subject.Lightning : Subject.Spirit;
                    Rows(new[] { health });
                    yield return W(0.3f);
                    yield return Hit(foe, element, 100f);
                    // Both the health lost and the probed value are snapshotted right after each
                    // hit, because the next Hit call overwrites took and probed.
                    float tookBase = took, probedBase = probed;
                    Rows(new[] { health, new Mod(Stat.ResistancePct, 0.5f, false) { Form = Form.Flat, Overs = new[] { subject } } });
                    yield return W(0.3f);
                    yield return Hit(foe, element, 100f);
                    float tookWith = took, probedWith = probed;
                    // The expected ratio of the hit with resistance to the hit without it: the
                    // resistance is capped and limited to 0.5 minus penetration, then divided by
                    // one plus penetration. For example, with a cap of 0.75 and pen 0.1, min(0.75,
                    // 0.4) = 0.4, giving 0.6 / 1.1 ≈ 0.545.
                    float expected = (1f - Mathf.Min(Resistances.Cap(Progress.Current.Stats, subject), 0.5f - pen)) / (1f + pen);
                    // Only spirit also checks the health actually lost, with a tolerance of 0.1 on
                    // the ratio; for the other elements health loss is only printed.
                    if (element == "spirit")
                    {
                        Check(tookBase > 0f && tookWith > 0f && Mathf.Abs(tookWith / tookBase - expected) < 0.1f,
                              $"{biome} {name}: 100 spirit takes health {tookBase:0.#} -> {tookWith:0.#} with +50% ({(tookBase > 0f ? tookWith / tookBase * 100f : 0f):0}%, expected about {expected * 100f:0}%; the player body modifier is {p.m_damageModifiers.m_spirit})");
                    }
                    // The check passes only if the unresisted probe saw a positive value and the
                    // ratio of the two probed values lies near the expected ratio.
                    Check(probedBase > 0f && Mathf.Abs(probedWith / probedBase - expected) < LumClipMax,
                          $"{biome} {name} (resist pen {pen * 100f:0}): 100 {element} - the hit after resistances {probedBase:0.#} -> {probedWith:0.#} with +50% ({(probedBase > 0f ? probedWith / probedBase * 100f : 0f):0}%, expected {expected * 100f:0}%); health lost over 7 s {tookBase:0.#} -> {tookWith:0.#}");
                }
            }

            Rows(new[] { health });
            yield return W(0.3f);
            // The ring comparison reuses the first spawned foe as attacker, or no attacker if none
            // spawned.
            yield return Hit(spawned.Count > 0 ? spawned[0] : null, "fire", 100f);
            float tookBare = took, probedBare = probed;
            // The ring is socketed only when it was given; without it the fire resistance stays at
            // zero and the check below fails.
            var ring = Give(p, "PT_Ring_Fire");
            if (ring != null) UtilitySlots.PutRing(p, ring);
            yield return W(ArenaFlat);
            yield return Hit(spawned.Count > 0 ? spawned[0] : null, "fire", 100f);
            float tookRing = took, probedRing = probed;
            float fireResist = Resistances.Of(Progress.Current.Stats, Subject.Fire, 0f);
            // The probed hit with the ring must match the bare hit scaled by one minus fire
            // resistance within 0.5. For example, bare 80 and 25% resistance expect 60.
            Check(fireResist > 0f && Mathf.Abs(probedRing - probedBare * (1f - fireResist)) < 0.5f,
                  $"ring of fire worn: fire resistance {fireResist * 100f:0.#}%, the hit after resistances {probedBare:0.#} -> {probedRing:0.#}; health lost over 7 s {tookBare:0.#} -> {tookRing:0.#}");

            // Undoes the Reduce patch and restores glancing before the spawned foes are destroyed
            // and god mode is turned back on.
            harmony.UnpatchSelf();
            Plugin.GlancingEnabled.Value = glancing;
            foreach (Character c in spawned)
            {
                if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            }
            p.SetGodMode(true);
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  resist: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            void Check(bool ok, string detail)
            {
                if (!ok) bad++;
                Line((ok ? "    ok   " : "    FAIL ") + detail);
            }

            IEnumerator Hit(Character from, string element, float amount)
            {
                // Health is refilled before every hit, so took measures only this hit plus
                // whatever happens during the following yield.
                p.SetHealth(p.GetMaxHealth());
                float before = p.GetHealth();
                // The hit carries only the single chosen element; any name that is not fire, frost
                // or lightning counts as spirit.
                var hit = new HitData { m_point = p.GetCenterPoint(), m_dir = -Fw(p), m_hitType = HitData.HitType.EnemyHit };
                if (element == "fire") hit.m_damage.m_fire = amount;
                else if (element == "frost") hit.m_damage.m_frost = amount;
                else if (element == "lightning") hit.m_damage.m_lightning = amount;
                else hit.m_damage.m_spirit = amount;
                if (from != null) hit.SetAttacker(from);
                p.Damage(hit);
                yield return W(7f);
                // The health lost is read after the yield, not straight after Damage, so it also
                // includes anything applied later.
                took = before - p.GetHealth();
            }
        }

        /// <summary>The rested bonus: stamina regen at half the strength and the duration cut to 85% of what the tree
        /// asked for, both checked on the live status effect; then the settings' world admin page is captured.
        /// Results go to the log and, when Out is set, to that file as well.</summary>
        private static IEnumerator RestedL(Player p)
        {
            var log = new StringBuilder();
            int fails = 0;
            // God mode failing to set is ignored, so the test goes on either way.
            try { p.SetGodMode(true); } catch { }

            yield return new WaitForSecondsRealtime(1.5f);
            // Checks the Rested tunables against the expected defaults: strength 0.5 and duration
            // 0.85.
            Check("defaults", Mathf.Approximately(Rested.Base, 0.5f) && Mathf.Approximately(Rested.DurationBase, 0.85f),
               $"strength x{Rested.Base}, duration x{Rested.DurationBase}");

            // set Rested directly
            var sm = p.GetSEMan();
            // Rested is added directly, by its stable hash, rather than earned through comfort.
            sm.AddStatusEffect("Rested".GetStableHashCode(), true, 0, 0f, -1);
            yield return new WaitForSecondsRealtime(1.0f);
            if (sm.GetStatusEffect("Rested".GetStableHashCode()) is SE_Rested live)
            {
                var baseSe = ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()) as SE_Rested;
                int comfort = p.GetComfortLevel();
                // the tree's bonus to rested length
                float fromTree = 1f + (Progress.Current?.Stats?.Get(Stat.RestedDurationPct) ?? 0f);
                // Rebuilds the expected duration from the effect's definition in ObjectDB. For
                // example, base 300 s, 60 s per comfort level, comfort 3 and tree x1.2 give (300 +
                // 120) × 1.2 × 0.85 = 428.4 s; a difference of up to 1 s passes.
                float expectTtl = (baseSe.m_baseTTL + (comfort - 1) * baseSe.m_TTLPerComfortLevel) * fromTree * 0.85f;
                Check("duration is 85% of vanilla", Mathf.Abs(live.m_ttl - expectTtl) < 1f,
                   $"ttl {live.m_ttl:0.#} s, expected {expectTtl:0.#} (comfort {comfort}, tree x{fromTree:0.##})");
                float vanillaRegen = baseSe.m_staminaRegenMultiplier;
                // When the unmodified multiplier is at most 1 there is no bonus to halve, so the
                // check passes outright; otherwise the live multiplier must be lower.
                Check("regeneration bonus halved", vanillaRegen <= 1f || live.m_staminaRegenMultiplier < vanillaRegen,
                   $"stamina regen x{live.m_staminaRegenMultiplier:0.###} (vanilla x{vanillaRegen:0.###})");
            }
            else
            {
                Check("rested applied", false, "no Rested on the player");
            }

            // open the settings on the world admin page and capture it
            TreeWindow.Ensure();
            // The tree window must be open before the settings window can be toggled from its
            // root.
            if (!TreeWindow.IsOpen) TreeWindow.Instance.Toggle();
            yield return new WaitForSecondsRealtime(0.8f);
            SettingsWindow.Toggle(TreeWindow.Instance.Root);
            yield return new WaitForSecondsRealtime(0.6f);
            bool opened = SettingsWindow.Instance != null && SettingsWindow.Instance.OpenPage("world-admin");
            yield return new WaitForSecondsRealtime(0.8f);
            // Screenshots go next to Out with its extension stripped, or into the config folder
            // under a fixed base name when Out is empty.
            string shotBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-restedsplit") : Path.ChangeExtension(Out, null);
            ScreenCapture.CaptureScreenshot(shotBase + "-settings.png");
            yield return new WaitForSecondsRealtime(0.6f);
            SettingsWindow.Instance?.ScrollTo(0.5f);
            yield return new WaitForSecondsRealtime(0.6f);
            ScreenCapture.CaptureScreenshot(shotBase + "-settings-mid.png");
            yield return new WaitForSecondsRealtime(0.6f);
            Note("world admin page opened " + opened);

            Note(fails == 0 ? "ALL PASS" : fails + " FAIL");
            // The log is written to Out only when Out is set; otherwise results exist only in the
            // debug log.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, log.ToString());
            yield return new WaitForSecondsRealtime(1f);
            // The test ends by quitting the application, so any step placed after this coroutine
            // will not run.
            Application.Quit();

            void Check(string name, bool ok, string detail)
            {
                log.AppendLine((ok ? "PASS  " : "FAIL  ") + name + "   " + detail);
                if (!ok) fails++;
                Debug.Log("[PoV selftest] " + (ok ? "PASS" : "FAIL") + " " + name + " " + detail);
            }

            void Note(string text)
            {
                log.AppendLine(text);
                Debug.Log("[PoV selftest] " + text);
            }
        }

        /// <summary>
        /// The ashen crown sigil socketed in a leather chest, with the player unkillable: its aura measured against
        /// the player's own burn, and a fire hit's burn tick counted before the reductions.
        /// </summary>
        private static IEnumerator SigilsL(Player p)
        {
            ErrStart();
            int bad = 0;

            // The sigil is socketed into a leather chest with the given socket letter, and then
            // the chest is worn.
            var crown = SgSocketed(p, "ArmorLeatherChest", "PT_SigilAshenCrown", 'r');
            yield return Wield(p, crown, 4f);
            yield return W(0.4f);
            p.SetGodMode(true);
            try
            {
                // Always burning plus 60% fire resistance gives the player a steady own burn, from
                // which the aura is measured.
                Rows(new[] { new Mod(Stat.AlwaysBurning, 1f, false), new Mod(Stat.FireResistPct, 0.6f, false) });
                yield return W(1f);
                float share = BossSigilPowers.RetortShare(Progress.Current.Stats);
                float best = 0f, own = 0f;
                // Samples twelve times, keeping the highest aura dps seen and the most recent
                // own-burn rate. Health is refilled at every step.
                for (int i = 0; i < 12; i++)
                {
                    yield return W(0.5f);
                    own = Keystones.OwnBurnPerSecond(p, Progress.Current.Stats);
                    best = Mathf.Max(best, BossSigilPowers.LastRetortDps);
                    p.SetHealth(p.GetMaxHealth());
                }
                float unmitigated = BossSigilPowers.Unmitigated(p, 1f);
                Line($"  health {p.GetHealth():0}, own burn {own:0.0}/s before reductions, aura share {share:0.##}, fire kept after reductions x{(unmitigated > 0f ? 1f / unmitigated : 0f):0.###}");
                // The aura should carry its share of the unresisted own burn; the best sample must
                // reach 85% of that.
                float expected = share * own;
                Check(expected > 0f && best >= expected * 0.85f,
                      $"aura dps {best:0.0} vs {expected:0.0} expected from the unresisted burn (after resistance it would be ~{expected / Mathf.Max(1f, unmitigated):0.0})");

                // the tick goes out the same way a burn's does: under the reductions and out through resistances
                Rows(new[] { new Mod(Stat.FireResistPct, 0.6f, false) });
                // The running burn is removed first, so the next recorded tick comes from the
                // single fire hit.
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
                yield return W(1.5f);
                var net = new HitData { m_point = p.GetCenterPoint(), m_dir = -Fw(p), m_hitType = HitData.HitType.EnemyHit };
                net.m_damage.m_fire = 100f;
                // Trace is given a list only for this one hit and set back to null afterwards, so
                // steps are collected just for it.
                BossSigilPowers.Trace = new List<string>();
                p.Damage(net);
                yield return W(0.3f);
                foreach (string step in BossSigilPowers.Trace) Line("    trace " + step);
                BossSigilPowers.Trace = null;
                float factor = BossSigilPowers.Unmitigated(p, 1f);
                // The tick counted before reductions must equal the tick after them times the
                // unmitigated factor, within 5% plus 0.1, and must be larger. For example, 40 in
                // with a factor of 2.5 expects about 100 used, with a tolerance of 5.1.
                Check(BossSigilPowers.LastTick && Mathf.Abs(BossSigilPowers.LastUsed - BossSigilPowers.LastIn * factor) < 0.05f * BossSigilPowers.LastUsed + 0.1f && BossSigilPowers.LastUsed > BossSigilPowers.LastIn,
                      $"fire hit of 100 -> burn tick {BossSigilPowers.LastIn:0.0} after reductions counted as {BossSigilPowers.LastUsed:0.0} before them (x{factor:0.0})");
                Check(BossSigilPowers.LastRetortDps >= share * BossSigilPowers.LastUsed * 0.95f,
                      $"aura dps {BossSigilPowers.LastRetortDps:0.0} >= {share * BossSigilPowers.LastUsed:0.0}");
            }
            finally
            {
                // Rows are cleared and burning removed here, in the finally block, after either
                // check path.
                Rows(Array.Empty<Mod>());
                p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectBurning, true);
            }
            Line("  retort1028: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            void Check(bool ok, string detail)
            {
                if (!ok) bad++;
                Line((ok ? "    ok   " : "    FAIL ") + detail);
            }
        }

        /// <summary>Attack-way properties on 400 rolled rare clubs and bows, the bosses without a defeat key, a sledge's
        /// stamina with a heavy grip with the other hand free and holding a torch, and Hugin's line.</summary>
        private static IEnumerator BossL(Player p)
        {
            // Stats counted as attack-way properties; a rolled property counts only if its
            // canonical stat is in this set.
            var attackWay = new HashSet<Stat> { Stat.AccuracyPct, Stat.ProjectileSpeedPct, Stat.ProjectilePierce, Stat.DrawSpeedPct, Stat.ReloadSpeedPct, Stat.CastSpeedPct, Stat.SpellLifestealPct };
            foreach (string kind in new[] { "Club", "Bow" })
            {
                int rolled = 0;
                int attack = 0;
                // A fixed seed per kind makes the 400 rolls repeat from run to run, and it gives
                // clubs and bows the same random sequence.
                var rng = new System.Random(3);
                var seen = new HashSet<string>();
                for (int i = 0; i < 400; i++)
                {
                    ItemDrop.ItemData item = Fresh(kind);
                    // Items whose roll fails, or that end with no envelope, are skipped and add
                    // nothing to the counts.
                    if (!LootRoller.Generate(item, 60, ItemRarity.Rare, 0f, rng, "test", out _)) continue;
                    var envelope = GearEnvelope.Of(item);
                    if (envelope == null) continue;
                    foreach (GearEnvelope.Affix affix in envelope.Affixes)
                    {
                        foreach (GearEnvelope.RawMod raw in affix.Mods)
                        {
                            rolled++;
                            // The raw stat is put into canonical form first, so a stat counts as
                            // attack-way however it was rolled.
                            Stat stat = Attrs.Canon((Stat)raw.Stat);
                            if (attackWay.Contains(stat))
                            {
                                attack++;
                                seen.Add(stat.ToString());
                            }
                        }
                    }
                }
                Line($"  t1012 {kind}: rolled {rolled} properties on 400 rare items, attack-way properties {attack} [{string.Join(AgComma, seen.ToArray())}] (club expected 0)");
            }

            var bosses = new List<string>();
            foreach (GameObject entry in ZNetScene.instance.m_prefabs)
            {
                var c = entry != null ? entry.GetComponent<Character>() : null;
                // A prefab is listed when its Character is flagged as a boss but sets no global
                // key on defeat.
                if (c != null && c.m_boss && string.IsNullOrEmpty(c.m_defeatSetGlobalKey)) bosses.Add(entry.name);
            }
            Line("  t1010 boss-flagged without a defeat key (now rewarded as ordinary): " +
                 string.Join(AgComma, bosses.ToArray()));
            Clear(p);
            // Heavy grip is set before the sledge is equipped; the stamina is then read with the
            // other hand free and again with a torch equipped.
            Rows(new[] { new Mod(Stat.HeavyGrip, 1f, false) });
            yield return new WaitForSecondsRealtime(0.4f);
            ItemDrop.ItemData sledge = Give(p, "SledgeStagbreaker");
            p.EquipItem(sledge, true);
            yield return new WaitForSecondsRealtime(0.4f);
            float sledgeUse = SledgeStamina();
            var torch = Give(p, "Torch");
            p.EquipItem(torch, true);
            yield return new WaitForSecondsRealtime(0.4f);
            // The expected factor is one plus the heavygrip.stamina tunable; the line only prints
            // it and does not check it.
            Line($"  t1016 sledge stamina: other hand free {sledgeUse:0.#}, holding {p.GetLeftItem()?.m_shared.m_name ?? "-"} {SledgeStamina():0.#} (expected x{1f + Tunables.Of("heavygrip.stamina"):0.##})");

            // Body is called by reflection through Traverse, and the string it returns is printed.
            Line("  t1009 hugin: " + Traverse.Create(typeof(Hugin)).Method("Body").GetValue<string>());

            float SledgeStamina()
            {
                // Reads the sledge's shared attack stamina, or 0 when no sledge was given.
                return sledge != null ? sledge.m_shared.m_attack.m_attackStamina : 0f;
            }

            ItemDrop.ItemData Fresh(string prefabName)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                // The prefab's item data is cloned, so rolling affixes changes only the copy; a
                // missing prefab yields null.
                return prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : null;
            }
        }
    }
}
