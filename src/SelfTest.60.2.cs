using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree {
    ///   povselftest reviewc the live checks for wave 20: auras (t918), the
    ///                      companion and its horn (t920), the shield charge and
    ///                      shield masteries (t926) and the movement changes (t929),
    ///                      each on the arena, reported for review.
    public static partial class SelfTest {
        /// <summary>
        /// Runs the four wave-20 checks in a fixed order, each from a fresh arena position, and
        /// writes observations rather than pass/fail; the reader compares each line with its stated
        /// expectation.
        /// </summary>
        private static System.Collections.IEnumerator ReviewC(Player p) {
            // The note buffer and its output folder are set only when still unset, so a run
            // started after another keeps adding to the same notes and folder.
            nt ??= new System.Text.StringBuilder();
            if (string.IsNullOrEmpty(ntBase))
                ntBase = string.IsNullOrEmpty(Out)
                    ? Path.Combine(Paths.ConfigPath, "pov-reviewc") : Out;
            // God mode keeps the player alive through the enemy hits and falls the checks provoke,
            // so a death cannot end the run halfway.
            p.SetGodMode(true);
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
            ErrStart();

            yield return ToArena(p);
            // RcRelease follows every check, even one that failed inside Safe, so a button left
            // pressed, a held shield or a block flag cannot carry over into the next check.
            yield return Safe("t918 Auras", RcAuras(p)); RcRelease();
            Rows();
            yield return ToArena(p);
            yield return Safe("t920 Companion and horn", RcCompanion(p)); RcRelease();
            Rows();
            yield return ToArena(p);
            yield return Safe("t926 Shield charge and shield masteries", RcShields(p)); RcRelease();
            Rows();
            yield return ToArena(p);
            yield return Safe("t929 Movement", RcMovement(p)); RcRelease();
            Rows();
            Line("  reviewc: OK (observations above; read each line against its expectation)");
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// One sledge swing into four greydwarfs must pay each on-hit and on-crit reward once, not
        /// once per creature struck.
        /// </summary>
        private static System.Collections.IEnumerator T936(Player p) {
            Clear(p);
            ItemDrop.ItemData sledge = Give(p, "SledgeIron");
            yield return Wield(p, sledge, 4f);
            yield return new WaitForSecondsRealtime(.5f);
            Vector3 f = Fwd(p);
            Vector3 r = Right(p);
            Vector3 me = p.transform.position;
            p.transform.rotation = Quaternion.LookRotation(f);
            p.SetLookDir(f, 0f);
            // A first, calibration swing counts its hit areas and records their centre, so the
            // targets can be placed where this weapon's slam actually lands.
            raAreas = 0;
            yield return Go(p, null, false, 4f, true);
            string calib = Started();
            yield return Done(p, 4f);
            Move(p, me);
            p.transform.rotation = Quaternion.LookRotation(f);
            p.SetLookDir(f, 0f);
            // With no recorded area the centre falls back to the weapon's attack range straight
            // ahead, with no sideways offset.
            float ahead = raAreas > 0 ? Vector3.Dot(raCentre - me, f) : sledge.m_shared.m_attack.m_attackRange;
            float aside = raAreas > 0 ? Vector3.Dot(raCentre - me, r) : 0f;
            Vector3 centre = me + f * ahead + r * aside;
            centre.y = me.y;
            // Two targets stand 0.3 m behind the centre and 0.7 m to each side, two stand 0.5 m
            // ahead and 0.4 m to each side, so one slam should reach several of them.
            Vector3[] at = {
                centre - f * .3f + r * .7f, centre - f * .3f - r * .7f,
                centre + f * .5f + r * .4f, centre + f * .5f - r * .4f
            };
            List<Character> gd = Spawn("Greydwarf", at);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Still(gd);
            // Health +10 on hit, stamina +10 on crit, crit chance 1 so every swing crits, and rage
            // +5 on hit; with one payout per swing, the expected totals are exactly these amounts.
            Rows(Quiet(new Mod[] {
                OnEvent(Stat.Restore, 10f, Trigger.Hit, new[] { Subject.OfHealth }),
                OnEvent(Stat.Restore, 10f, Trigger.Crit, new[] { Subject.OfStamina }),
                new Mod(Stat.CritChance, 1f, false),
                OnEvent(Stat.RageGain, 5f, Trigger.Hit, Array.Empty<Subject>())
            }));
            yield return new WaitForSecondsRealtime(.5f);
            // Targets can drift while they settle, so each one is put back at its spot before the
            // swing.
            for (int g = 0; g < gd.Count; g++) Put(gd[g], at[g], p);

            Attack attack = sledge.m_shared.m_attack.Clone();
            attack.m_character = p;
            attack.m_weapon = sledge;
            float attackCost = Traverse.Create(attack).Method("GetAttackStamina").GetValue<float>();
            // The cleanup below leaves only the attack cost plus one point of stamina, so maximum
            // stamina must cover the cost with about 10 to spare; food raises the maximum when it
            // does not.
            if (p.GetMaxStamina() < attackCost + 10f) {
                var meat = Give(p, "CookedMeat");
                if (meat != null) p.EatFood(meat);
                yield return null;
            }
            // Damage to half of maximum health leaves room for the +10 health payout to show; the
            // following loop waits up to 4 s for the resulting reaction to end.
            Take(p, gd[0], p.GetMaxHealth() * .5f, 0);
            for (float t = 0f; t < 4f && Busy(p).Length > 0; t += .1f)
                yield return new WaitForSecondsRealtime(.1f);
            // Stagger is cleared so this hit cannot stagger the player during the measured swing.
            p.m_staggerDamage = 0f;
            p.AddStamina(999f);
            // Stamina drops to cost + 1, capped at half the maximum: for a maximum of 100 and a
            // cost of 20 the swing starts at 79 with 21 used, or at 50 if 50 would be more than
            // half. A full bar could hide the +10 stamina payout.
            p.UseStamina(Mathf.Clamp(p.GetMaxStamina() - attackCost - 1f, 0f, p.GetMaxStamina() * .5f));
            for (int g = 0; g < gd.Count; g++) Put(gd[g], at[g], p);

            // The player faces the midpoint of the two rear targets, measured on the ground plane
            // only.
            Vector3 d = (at[0] + at[1]) * .5f - p.transform.position;
            d.y = 0f;
            d.Normalize();
            p.transform.rotation = Quaternion.LookRotation(d);
            p.m_lookDir = d;
            p.SetLookDir(d, 0f);
            yield return null;

            List<float> hp = gd.Select(c => c.GetHealth()).ToList();
            float h0 = p.GetHealth();
            float s0 = p.GetStamina();
            float rage0 = Rage.Current;
            int hit0 = Fired(Trigger.Hit);
            int crit0 = Fired(Trigger.Crit);
            raProbe = "no slam";
            yield return Go(p, null, false, 4f, false);
            string swung = Started();
            yield return Shot("t936-sledge", .6f);
            yield return Done(p, 4f);
            // A target counts as struck only when it lost more than 0.01 health during the swing.
            int struck = gd.Where((c, i) => c != null && hp[i] - c.GetHealth() > .01f).Count();
            Line("  t936 one sledge swing (started " + swung + ") struck " + struck + " of " + gd.Count
                + " greydwarfs: on-hit payouts " + (Fired(Trigger.Hit) - hit0)
                + ", on-crit payouts " + (Fired(Trigger.Crit) - crit0)
                + "; health " + F(h0) + " -> " + F(p.GetHealth())
                + ", stamina " + F(s0) + " -> " + F(p.GetStamina()) + " (attack cost " + F(attackCost) + ")"
                + ", rage " + F(rage0) + " -> " + F(Rage.Current)
                + " [calibration swing " + calib + ", centre " + F(ahead) + " m ahead, " + F(aside) + " m right; slam " + raProbe + "]"
                + " (expected struck >= 2, payouts 1 and 1, health +10, stamina +10 - attack cost, rage +5 once"
                + (Rage.Max <= 0f ? " - rage max is 0 here, so no rage" : "") + ")");
            Gone(gd);
            Rows();
            p.SetHealth(p.GetMaxHealth());
        }

        /// <summary>
        /// Reserved mastery options must be neither pickable nor shown as live: row display,
        /// automatic picks, Choose, CycleChoice, Allocate and a real window click are each tested.
        /// </summary>
        private static System.Collections.IEnumerator T935(Player p) {
            List<Node> reserved = Tree.Nodes.Values
                .Where(n => n.IsMastery && n.Options != null && n.Options.Any(o => o.Reserved)).ToList();
            int options = reserved.Sum(n => n.Options.Count(o => o.Reserved));
            Line("  t935 nodes with reserved options: " + reserved.Count + " (" + options + " options; e.g. "
                + string.Join(AgComma, reserved.Take(4).Select(n => n.Id + "/" + n.Name)) + ")"
                + (reserved.Count == 0 ? " - NOTHING TO CHECK" : ""));
            // Without reserved options nothing further can be checked.
            if (reserved.Count == 0) yield break;

            TreeWindow.Ensure();
            TreeWindow tw = TreeWindow.Instance;
            MethodInfo mainRow = AccessTools.Method(typeof(TreeWindow), "MainOptionRow");
            int muted = 0, labelled = 0, total = 0;
            string rowErr = null;
            foreach (Node n in reserved) {
                for (int i = 0; i < n.Options.Count; i++) {
                    if (!n.Options[i].Reserved) continue;
                    total++;
                    try {
                        // MainOptionRow returns a tuple; Item2 is read as the row text and Item3
                        // as its state, and a state named Broken counts as muted.
                        object row = mainRow.Invoke(tw, new object[] { n, i, -1 });
                        Type rowType = row.GetType();
                        string text = (string)rowType.GetField("Item2").GetValue(row);
                        if (rowType.GetField("Item3").GetValue(row).ToString() == "Broken") muted++;
                        if (text != null && text.Contains(L.Id("ui.tree.reserved-option", "A reserved place in this mastery: it has no effect yet and cannot be chosen.")))
                            labelled++;
                    } catch (Exception ex) {
                        // Only the first error is kept, so one message stands for all the rows
                        // that failed.
                        rowErr ??= (ex.InnerException ?? ex).Message;
                    }
                }
            }
            Line("  t935 option rows: muted " + muted + "/" + total + ", labelled reserve " + labelled + "/" + total
                + (rowErr != null ? " [" + rowErr + "]" : "") + " (expected " + total + "/" + total + " both)");

            var taken = new List<string> { "root" };
            var counts = new Dictionary<string, int>();
            int reservedPicks = 0, picks = 0;
            foreach (Node n in reserved) {
                for (int start = 0; start < n.Options.Count; start++) {
                    // Automatic picks are tried from every start index, so no scan order can reach
                    // a reserved option.
                    int pick = Masteries.FirstUnused(n, taken, counts, null, start);
                    picks++;
                    if (pick >= 0 && n.Options[pick].Reserved) reservedPicks++;
                }
            }
            int reservedDefaults = reserved.Count(n => n.DefaultChoice >= 0 && n.DefaultChoice < n.Options.Count && n.Options[n.DefaultChoice].Reserved);
            Line("  t935 FirstUnused from every start: " + reservedPicks + " of " + picks + " picks are reserved (expected 0); nodes whose default option is reserved: " + reservedDefaults);

            // A separate Progress made with a null player acts as a spy: its choices never touch
            // the live build, and its set and choice entries are removed after each try.
            rbSpy = (Progress)AccessTools.Constructor(typeof(Progress), new[] { typeof(Player) }).Invoke(new object[1]);
            int accepted = 0, chosen = 0, cycleReserve = 0, cycles = 0, cycleNone = 0, keptReserve = 0, allocs = 0, twoStep = 0;
            string spyErr = null;
            foreach (Node n in reserved) {
                int count = n.Options.Count;
                for (int ch = 0; ch < count; ch++) {
                    if (!n.Options[ch].Reserved) continue;
                    try {
                        rbIntercept = false;
                        chosen++;
                        if (rbSpy.Choose(n.Id, ch)) accepted++;
                    } catch (Exception ex) {
                        spyErr ??= "Choose: " + (ex.InnerException ?? ex).Message;
                    }
                    rbSpy.Allocated.Remove(n.Id);
                    rbSpy.Choices.Remove(n.Id);

                    // Walks backwards, wrapping around, to the nearest option that is not Closed,
                    // so cycling forward from it has the reserve as its next step. For 4 options
                    // with the reserve at 0 it tries 3, then 2, then 1.
                    int before = -1;
                    for (int back = 1; back < count; back++) {
                        int o = (ch - back + count) % count;
                        if (!n.Options[o].Closed) { before = o; break; }
                    }
                    if (before >= 0) {
                        try {
                            rbSpy.Allocated.Add(n.Id);
                            rbSpy.Choices[n.Id] = before;
                            rbSpyChose.Clear();
                            // With interception on, CycleChoice records its target in rbSpyChose
                            // in place of applying it, so landing on a reserve can be seen.
                            rbIntercept = true;
                            cycles++;
                            rbSpy.CycleChoice(n.Id);
                            if (rbSpyChose.Count == 0) cycleNone++;
                            else if (n.Options[rbSpyChose[0]].Reserved) cycleReserve++;
                        } catch (Exception ex) {
                            spyErr ??= "CycleChoice: " + (ex.InnerException ?? ex).Message;
                        }
                        rbIntercept = false;
                        rbSpy.Allocated.Remove(n.Id);
                        rbSpy.Choices.Remove(n.Id);
                    }

                    try {
                        rbSpy.Choices[n.Id] = ch;
                        allocs++;
                        try {
                            rbSpy.Allocate(n.Id);
                        } catch (Exception ex) {
                            spyErr ??= "Allocate (after the choice): " + (ex.InnerException ?? ex).Message;
                        }
                        // -2 marks a node left with no saved choice after Allocate.
                        int now = rbSpy.Choices.TryGetValue(n.Id, out int kept) ? kept : -2;
                        // Two-step notables should keep no option at all until bought, so any kept
                        // choice counts; other nodes count only a kept reserve.
                        if (Progress.TwoStep(n)) {
                            twoStep++;
                            if (now >= 0) keptReserve++;
                        } else if (now >= 0 && now < count && n.Options[now].Reserved) {
                            keptReserve++;
                        }
                    } catch (Exception ex) {
                        spyErr ??= "Allocate: " + (ex.InnerException ?? ex).Message;
                    }
                    rbSpy.Allocated.Remove(n.Id);
                    rbSpy.Choices.Remove(n.Id);
                }
            }
            // Interception and the spy are cleared so later code sees a normal Progress.
            rbIntercept = false;
            rbSpy = null;
            Line("  t935 Choose(reserve): accepted " + accepted + " of " + chosen + " (expected 0)");
            Line("  t935 CycleChoice from the option before a reserve: landed on a reserve " + cycleReserve + " of " + cycles + ", nothing chosen " + cycleNone + " (expected 0 on a reserve)");
            Line("  t935 taking a node whose saved choice is a reserve: kept the reserve " + keptReserve + " of " + allocs + " (" + twoStep
                + " two-step notables: expected no option until bought; others: expected a free option) (expected 0)"
                + (spyErr != null ? " [" + spyErr + "]" : ""));

            Progress pr = Progress.Current;
            // Only a node this character has not taken is clicked, since a click on a taken one
            // would buy again.
            Node target = reserved.FirstOrDefault(n => !pr.Allocated.Contains(n.Id));
            if (target == null) {
                Line("  t935 SKIP click on a reserve: every node with a reserve is taken by this character - a click there would re-buy a real option");
                yield break;
            }
            tw.Open();
            yield return new WaitForSecondsRealtime(ArenaFlat);
            int idx = target.Options.FindIndex(o => o.Reserved);
            Traverse win = Traverse.Create(tw);
            bool bound = win.Field("bound").GetValue() != null;
            var pendingChoice = win.Field<Dictionary<string, int>>("pendingChoice").Value;
            var pendingAdd = win.Field<OrderedNodeSelection>("pendingAdd").Value;
            // Pending entries that existed before the click are noted, so only new entries count
            // as queued and only those are removed afterwards.
            bool hadChoice = pendingChoice != null && pendingChoice.ContainsKey(target.Id);
            bool hadAdd = pendingAdd != null && pendingAdd.Contains(target.Id);
            int choiceBefore = pr.ChoiceOf(target.Id);
            // PickOption acts on the node under the tooltip, so the tooltip node is set first.
            win.Field("tipNode").SetValue(target);
            AccessTools.Method(typeof(TreeWindow), "PickOption").Invoke(tw, new object[] { idx });
            bool queued = (pendingChoice != null && pendingChoice.TryGetValue(target.Id, out int pending) && pending == idx && !hadChoice)
                || (pendingAdd != null && pendingAdd.Contains(target.Id) && !hadAdd);
            bool changed = pr.ChoiceOf(target.Id) != choiceBefore || pr.Allocated.Contains(target.Id);
            if (!hadChoice) pendingChoice?.Remove(target.Id);
            if (!hadAdd) pendingAdd?.Remove(target.Id);
            yield return Shot("t935-tree", .2f);
            tw.Close();
            Line("  t935 click on reserve option " + idx + " of " + target.Id + " (window bound to the build " + bound + "): queued " + queued + ", build changed " + changed + " (expected bound True; False, False)");
        }

        private static void RcBtn(string name, bool down) {
            var b = ZInput.instance != null ? ZInput.instance.GetButtonDef(name) : null;
            if (b == null) { Line("  ! no input button " + name); return; }
            if (down) b.Press();
            else b.Release();
        }

        private static void RcRelease() {
            if (ZInput.instance == null) return;
            foreach (string b in rcButtons) ZInput.instance.GetButtonDef(b)?.Release();
            ShieldOps.TestHold = false;
            Player p = Player.m_localPlayer;
            if (p != null) p.m_blocking = false;
        }

        private static object RcWait(float s) { return (object)new WaitForSecondsRealtime(s); }
        private static Vector3 RcFlat(Vector3 v) { v.y = 0f; return v; }
        private static float RcPitch(Player p) { return Traverse.Create(p).Field("m_lookPitch").GetValue<float>(); }

        private static void RcLook(Player p, Vector3 dir) {
            // A near-zero direction cannot be normalised and is ignored.
            if (dir.sqrMagnitude < 0.0001f) return;
            dir.Normalize();
            Vector3 flat = RcFlat(dir);
            // A straight up or down view has no horizontal heading, so the current facing is kept.
            if (flat.sqrMagnitude < 0.0001f) flat = p.transform.forward;
            p.SetLookDir(flat.normalized, 0f);
            p.transform.rotation = Quaternion.LookRotation(flat.normalized);
            // Pitch is negative for an upward look: a direction with y = 0.5 gives -30 degrees.
            Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Four passes of two frames each, because the camera eye moves after each turn and the
        /// pitch is worked out again from its new place.
        /// </summary>
        private static System.Collections.IEnumerator RcAimAt(Player p, Vector3 point) {
            for (int pass = 0; pass < 4; pass++) {
                Vector3 eye = GameCamera.instance != null ? GameCamera.instance.transform.position : p.m_eye.position;
                Vector3 flat = RcFlat(point - p.transform.position);
                if (flat.sqrMagnitude > .001f) {
                    p.SetLookDir(flat.normalized, 0f);
                    p.transform.rotation = Quaternion.LookRotation(flat.normalized);
                }
                Vector3 dir = (point - eye).normalized;
                Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg);
                yield return null;
                yield return null;
            }
        }

        /// Turns to the open ground around and returns the way chosen.
        private static Vector3 RcOpen(Player p, float need = 20f) {
            // Sixteen headings 22.5 degrees apart cover the full circle; each is scored by how far
            // a 0.5 m sphere can travel from 1 m above the feet before it hits something.
            int raw = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            Vector3 best = p.transform.forward;
            float bestScore = -1f;
            for (int i = 0; i < 16; i++) {
                var dir = Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward;
                float clear = Physics.SphereCast(p.transform.position + Vector3.up * 1f, .5f, dir, out var rh, need, raw, QueryTriggerInteraction.Ignore) ? rh.distance : need;
                var pos = p.transform.position + dir * need;
                float drop = 0f;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out var gy)) drop = Mathf.Abs(gy - p.transform.position.y);
                // Clear ground beats a long drop: each metre of drop beyond two
                // counts three metres against the clear distance.
                float score = clear - Mathf.Max(0f, drop - 2f) * 3f;
                if (score > bestScore) { bestScore = score; best = dir; }
            }
            RcLook(p, best);
            return best;
        }

        private static Character RcSpawn(string prefab, Vector3 at, Vector3 face) {
            var pref = ZNetScene.instance.GetPrefab(prefab);
            if (pref == null) { Line($"  ! no prefab {prefab}"); return null; }
            // The creature is placed 0.2 m above the ground at that spot so it does not start
            // inside the terrain.
            at.y = CreatureGround(at) + .2f;
            Vector3 f = RcFlat(face);
            if (f.sqrMagnitude < .001f) f = Vector3.forward;
            return UnityEngine.Object.Instantiate(pref, at, Quaternion.LookRotation(f)).GetComponent<Character>();
        }

        private static void RcPut(Character c, Vector3 at) {
            if (c == null) return;
            at.y = CreatureGround(at) + .2f;
            c.transform.position = at;
            // The body's position and velocity are also reset, or physics would move the creature
            // back or let it keep sliding.
            if (c.m_body != null) { c.m_body.position = at; c.m_body.linearVelocity = Vector3.zero; }
        }

        private static float RcGround(Vector3 at) {
            // Gives NaN when no solid ground is found; a NaN fails every comparison, so callers
            // must test for it.
            return Levitate.SolidBelow(at, out var ground, Player.m_localPlayer != null ? Player.m_localPlayer.transform : null)
                ? ground : float.NaN;
        }

        private static bool RcHasAura(Character c) {
            return c != null && c.GetSEMan().GetStatusEffects().Any(se => se != null && se.name == "PT_AuraTest");
        }

        private static float RcAuraRegen(Character c) {
            var se = c != null ? c.GetSEMan().GetStatusEffects().FirstOrDefault(x => x != null && x.name == "PT_AuraTest") : null;
            return se is SE_Stats st ? st.m_healthRegenMultiplier : 0f;
        }

        private static bool RcHitFront(Player p, Character from, System.Action<HitData> tweak = null) {
            // A block is read as the block counter rising during this one hit.
            int before = rcBlocks;
            // The hit comes from 0.4 m in front, aimed back at the player, so a raised shield
            // faces it.
            var hit = new HitData {
                m_point = p.GetCenterPoint() + p.transform.forward * .4f,
                m_dir = -p.transform.forward,
                m_blockable = true, m_dodgeable = true,
                m_hitType = HitData.HitType.EnemyHit
            };
            hit.m_damage.m_blunt = 10f;
            if (from != null) hit.SetAttacker(from);
            tweak?.Invoke(hit);
            p.Damage(hit);
            return rcBlocks > before;
        }

        private static System.Collections.IEnumerator RcAttackEnd(Player p, float max = 3f) {
            float t = 0f;
            while (p.InAttack() && t < max) { t += .1f; yield return RcWait(.1f); }
            yield return RcWait(.15f);
        }

        private static System.Collections.IEnumerator RcLoaded(Player p, ItemDrop.ItemData xbow) {
            // Waits up to 8 s for reloading to finish, then marks the crossbow loaded anyway so
            // the next shot cannot be held up.
            for (float t = 0f; t < 8f && (p.InMinorAction() || (!p.IsWeaponLoaded() && p.m_actionQueue.Count > 0)); t += .1f)
                yield return RcWait(.1f);
            if (xbow != null) Traverse.Create(p).Method("SetWeaponLoaded", new Type[] { typeof(ItemDrop.ItemData) }).GetValue(xbow);
            p.AddStamina(999f);
            yield return new WaitForFixedUpdate();
        }

        private static void RcEitr(Player p) {
            foreach (string prefab in new[] { "YggdrasilPorridge", "MushroomMagecap", "MushroomJotunPuffs" }) {
                // Food is eaten only until maximum eitr reaches 60; each food is removed from the
                // inventory after eating.
                if (p.GetMaxEitr() >= 60f) break;
                var c = GiveRaw(p, prefab);
                if (c == null) continue;
                p.EatFood(c);
                p.GetInventory().RemoveItem(c);
            }
            p.AddEitr(999f);
        }

        private static ItemDrop.ItemData RcEquip(Player p, string prefab) {
            var item = Give(p, prefab);
            if (item != null) p.EquipItem(item, triggerEquipEffects: true);
            return item;
        }

        private static void RcAmmo(Player p, string prefab, int n) {
            p.GetInventory().AddItem(prefab, n, 1, 0, p.GetPlayerID(), p.GetPlayerName());
        }

        private static Vector3 RcVel(Player p) {
            return p.m_body != null ? p.m_body.linearVelocity : Vector3.zero;
        }

        private static string B(bool v) { return v ? "True" : "False"; }
    }
}
