/*
 * Coroutine self-tests run inside the game, each placing a dummy (Greydwarf or Boar) in front of
 * the player, setting the active modifiers through Rows, then applying ailments, hits or attacks
 * and comparing the observed state against the expectation written into each message. Rows is
 * shared state: every test sets its modifiers before acting and waits briefly so they apply, and
 * most reset it with an empty array afterwards. The fields exBad, targetReady, targetWhy, f18Shots
 * and f18Hold carry results or control between these coroutines and code elsewhere in the class.
 * Dummies are removed through ZNetScene or Gone at the end of each case, so later cases start from
 * an empty arena.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Checks four things in order: chill can freeze a target that is already burning, a frozen
        /// target loses no health while burning's time keeps running, thawing lets burning hurt
        /// again, and FlameRelease ends the freeze whenever it surges.
        /// </summary>
        static IEnumerator ExIce(Player p)
        {
            Vector3 fwd = p.transform.forward;
            // Spawned 3 units ahead, facing back toward the player (-fwd).
            Character t = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
            if (t == null) { Ex(false, "a dummy did not spawn"); yield break; }
            // 5000 health leaves room for 400 burning plus the later reapplication without the
            // dummy dying mid-test.
            t.SetMaxHealth(5000f); t.SetHealth(5000f);
            Calm(new List<Character> { t });
            // Resets resistances to the struct's default values so the Greydwarf's own modifiers
            // cannot scale the burning damage being measured.
            t.m_damageModifiers = default(HitData.DamageModifiers);
            yield return W(0.3f);
            DamagingAilments.Give(Subject.Burning, t, p, 400f);
            yield return W(0.2f);
            AilmentGauges.Hold(t, AilmentGauges.Kind.Chill);
            // The frost carrier's lifetime is raised to 30 s so it outlasts the 2.5 s frozen
            // window and only Thaw ends it; if no carrier comes back, the later frozen checks fail
            // instead.
            StatusEffect frost = AilmentGauges.Carrier(t, SEMan.s_statusEffectFrost, -1);
            if (frost != null) frost.m_ttl = 30f;
            yield return W(0.2f);
            Ex(DamageNet.Has(t, SEMan.s_statusEffectFrost) && DamageNet.Has(t, SEMan.s_statusEffectBurning),
                string.Format("chill on a burning target: frozen {0}, burning {1} (both expected)", DamageNet.Has(t, SEMan.s_statusEffectFrost), DamageNet.Has(t, SEMan.s_statusEffectBurning)));
            // Baselines for the frozen window: health, burning packets still queued, and the
            // running count of ticks swallowed while frozen.
            float h0 = t.GetHealth();
            float left0 = DamagingAilments.PacketsLeft(t, Subject.Burning);
            int swallowed0 = AilmentDamage.FrozenTicks;
            yield return W(2.5f);
            float h1 = t.GetHealth();
            float left1 = DamagingAilments.PacketsLeft(t, Subject.Burning);
            // Passes only if health moved less than 0.01, the swallowed-tick counter rose, and
            // packets left fell, i.e. burning's duration elapsed while its damage was withheld.
            Ex(DamageNet.Has(t, SEMan.s_statusEffectFrost) && Mathf.Abs(h1 - h0) < 0.01f && AilmentDamage.FrozenTicks > swallowed0 && left1 < left0,
                string.Format("2.5 s frozen: health {0:0.#} -> {1:0.#} (no loss), burning ticks swallowed {2}, burning left {3:0} -> {4:0} (its time runs)", h0, h1, AilmentDamage.FrozenTicks - swallowed0, left0, left1));
            AilmentGauges.Thaw(t);
            yield return W(2.5f);
            float h2 = t.GetHealth();
            // After Thaw the target must be unfrozen and at least 1 point lower than at h1.
            Ex(!DamageNet.Has(t, SEMan.s_statusEffectFrost) && h2 < h1 - 1f,
                string.Format("after the thaw: frozen {0}, health {1:0.#} -> {2:0.#} (the burning hurts again)", DamageNet.Has(t, SEMan.s_statusEffectFrost), h1, h2));
            // Re-freezes and re-burns so FlameRelease has both effects to act on.
            AilmentGauges.Hold(t, AilmentGauges.Kind.Chill);
            AilmentGauges.Carrier(t, SEMan.s_statusEffectFrost, -1);
            DamagingAilments.Give(Subject.Burning, t, p, 400f);
            yield return W(0.2f);
            float surge = ElementWeaver.FlameRelease(t, p, 4f);
            // A surge of zero or less passes regardless of frost; only a positive surge requires
            // the freeze to be gone.
            Ex(surge <= 0f || !DamageNet.Has(t, SEMan.s_statusEffectFrost),
                string.Format("Memory of Flame: surge {0:0.#}, frozen after it {1} (False expected when it surged)", surge, DamageNet.Has(t, SEMan.s_statusEffectFrost)));
            ZNetScene.instance.Destroy(t.gameObject);
            yield return W(0.2f);
        }

        /// <summary>
        /// Runs two passes with a 100% instant-freeze row and crits stripped of bonus: pass 0 burns
        /// the dummy first, pass 1 does not, and both take the same single 2-frost hit.
        /// </summary>
        static IEnumerator ExFreeze(Player p)
        {
            Rows(new Mod[] { FreezeRow(1f), new Mod(Stat.CritNoBonus, 1f, false) });
            yield return W(0.4f);
            // 2 frost is deliberately tiny, so the unburnt pass can only freeze through the
            // instant-freeze rule, which the test expects not to happen.
            HitData.DamageTypes cold = new HitData.DamageTypes { m_frost = 2f };
            for (int i = 0; i < 2; i++)
            {
                bool burning = i == 0;
                Vector3 fwd = p.transform.forward;
                Character t = RcSpawn("Greydwarf", p.transform.position + fwd * 3f, -fwd);
                if (t == null) { Ex(false, "a dummy did not spawn"); yield break; }
                t.SetMaxHealth(3000f); t.SetHealth(3000f);
                Calm(new List<Character> { t });
                t.m_damageModifiers = default(HitData.DamageModifiers);
                yield return W(0.2f);
                if (burning) DamagingAilments.Give(Subject.Burning, t, p, 200f);
                yield return W(0.2f);
                // Sampled before the cold hit so a burning that never landed is reported
                // separately from a failed freeze.
                bool wasBurning = DamageNet.Has(t, SEMan.s_statusEffectBurning);
                // Unarmed skill with the player as attacker, aimed at the dummy's center point.
                HitData hit = new HitData { m_skill = Skills.SkillType.Unarmed, m_point = t.GetCenterPoint(), m_dir = fwd, m_damage = cold };
                hit.SetAttacker(p);
                t.Damage(hit);
                yield return W(0.4f);
                bool frozen = DamageNet.Has(t, SEMan.s_statusEffectFrost);
                bool stillBurning = DamageNet.Has(t, SEMan.s_statusEffectBurning);
                float gauge = AilmentGauges.Level(t, AilmentGauges.Kind.Chill);
                if (burning)
                {
                    Ex(wasBurning, "the dummy was burning before the cold hit");
                    // On the burning pass the freeze must not remove burning; the message also
                    // shows the chill gauge and the freeze chance last read by HitVerdicts.
                    Ex(frozen && stillBurning, string.Format("burning target, 100% instant freeze, one 2-cold hit: frozen {0}, still burning {1}, chill gauge {2:P0} (chance read {3:P0})", frozen, stillBurning, gauge, HitVerdicts.LastFreezeChance));
                }
                else
                    Ex(!frozen, string.Format("target not burning: a 2-cold hit does not freeze it at once (frozen {0}, gauge {1:P0}, chance read {2:P0})", frozen, gauge, HitVerdicts.LastFreezeChance));
                ZNetScene.instance.Destroy(t.gameObject);
                yield return W(0.2f);
            }
            // Clears the freeze rows set at the start.
            Rows(new Mod[0]);
        }

        /// <summary>
        /// Waits up to max real-time seconds for c to settle and reports through targetReady and
        /// targetWhy, which are reset first so stale values never leak from a previous call.
        /// </summary>
        static IEnumerator WaitReady(Character c, float max = 6f)
        {
            targetReady = false;
            targetWhy = "";
            // Real time and unscaled delta are used, so a changed Time.timeScale does not stretch
            // or shrink the wait.
            float t0 = Time.realtimeSinceStartup;
            float still = 0f;
            Vector3 last = c != null ? c.transform.position : Vector3.zero;
            while (Time.realtimeSinceStartup - t0 < max)
            {
                // Any of these ends the wait at once with targetReady still false.
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid()) { targetWhy = "target gone"; yield break; }
                Vector3 pos = c.transform.position;
                // 0.0009 is 0.03 squared: a frame counts as still when on the ground and moving
                // under 0.03 units; any other frame resets the accumulated stillness.
                if (c.IsOnGround() && (pos - last).sqrMagnitude < 0.0009f) still += Time.unscaledDeltaTime;
                else still = 0f;
                last = pos;
                // 0.3 s of continuous stillness, e.g. about 18 frames at 60 fps, marks the target
                // ready.
                if (still >= 0.3f)
                {
                    targetReady = true;
                    targetWhy = string.Format("settled after {0:0.0} s", Time.realtimeSinceStartup - t0);
                    yield break;
                }
                yield return null;
            }
            targetWhy = string.Format("not settled in {0:0} s (on ground {1}, timeScale {2:0.##})", max, c.IsOnGround(), Time.timeScale);
        }

        /// <summary>
        /// For each trigger case, gives FistDash plus a ChargeNextAttack gated on that trigger,
        /// fires the trigger, then makes a bare-handed attack at a boar 5 m away and checks that
        /// the charge was ready, spent by the attack, and turned into a dash that moved the player.
        /// </summary>
        static IEnumerator FistCharge1105Step(Player p)
        {
            ErrStart();
            exBad = 0;
            Clear(p);
            Rows(new Mod[0]);
            p.SetGodMode(true);
            yield return ToArena(p);
            // Both hands are emptied so StartAttack is a bare-handed attack.
            if (p.GetRightItem() != null) p.UnequipItem(p.GetRightItem(), true);
            if (p.GetLeftItem() != null) p.UnequipItem(p.GetLeftItem(), true);
            (string name, Trigger trigger, Action grant)[] cases = new (string, Trigger, Action)[]
            {
                ("on hit", Trigger.Hit, () => ChargedAttacks.Grant(Trigger.Hit, Subjects.Of(new[] { Subject.Attack }))),
                ("on crit", Trigger.Crit, () => ChargedAttacks.Grant(Trigger.Crit, Subjects.None)),
                ("parry", Trigger.Parry, () => ChargedAttacks.Grant(Trigger.Parry, Subjects.None)),
                ("cast", Trigger.Cast, () => ChargedAttacks.Grant(Trigger.Cast, Subjects.Of(new[] { Subject.Cast }))),
                ("event (stagger)", Trigger.Stagger, () => EventNet.Local(Trigger.Stagger, false, Subject.None, 0)),
                ("trinket", Trigger.TrinketActivation, () => ChargedAttacks.Grant(Trigger.TrinketActivation, Subjects.Of(new[] { Subject.Trinket }))),
                ("sprint", Trigger.Sprint, () => ChargedAttacks.GrantFrom(Trigger.Sprint)),
                ("perfect dodge", Trigger.Dodge, () => ChargedAttacks.PerfectDodge()),
                ("forced (Rhythm of the Giant)", Trigger.None, () => ChargedAttacks.ForceGrant(Trigger.None)),
                ("no charge", Trigger.None, (Action)null)
            };
            foreach (var entry in cases)
            {
                string name = entry.name;
                Trigger t = entry.trigger;
                Action grant = entry.grant;
                List<Mod> mods = new List<Mod> { new Mod(Stat.FistDash, 1f, false) };
                // Trigger.None cases get only FistDash: the forced case must charge through
                // ForceGrant alone, and the no-charge case must not dash at all.
                if (t != Trigger.None)
                    mods.Add(new Mod(Stat.ChargeNextAttack, 1f, false) { Gates = new[] { Gate.On(t, 0f, Subject.None) } });
                Rows(mods.ToArray());
                yield return W(0.4f);
                // Called after the rows settle so charge state from the previous case cannot carry
                // over.
                ChargedAttacks.ResetForTest();
                Vector3 fwd = p.transform.forward;
                // Flattened so the boar is placed level with the player even when looking up or
                // down.
                fwd.y = 0f;
                fwd.Normalize();
                Character boar = RcSpawn("Boar", p.transform.position + fwd * 5f, -fwd);
                if (boar == null) { Ex(false, "no boar"); yield break; }
                boar.SetMaxHealth(10000f); boar.SetHealth(10000f);
                yield return W(0.6f);
                Calm(new List<Character> { boar });
                if (t != Trigger.None) Events.Mark(t);
                if (grant != null) grant();
                // Read right after the grant, before the attack, so spent below means the attack
                // consumed it.
                bool ready = ChargedAttacks.Ready;
                p.SetLookDir((boar.GetCenterPoint() - p.GetEyePoint()).normalized, 0f);
                Vector3 start = p.transform.position;
                // Full stamina so a failed attack reflects the charge logic, not exhaustion.
                p.AddStamina(p.GetMaxStamina());
                int dashes = FistDash.Dashes;
                bool ok = p.StartAttack(boar, false);
                yield return W(1.3f);
                float moved = Vector3.Distance(start, p.transform.position);
                bool dashed = FistDash.Dashes > dashes;
                bool spent = ready && !ChargedAttacks.Ready;
                if (grant == null)
                    Ex(ok && !ready && !dashed && moved < 1.5f, string.Format("{0}: attack {1}, charged {2}, dashed {3}, moved {4:0.0} m (no dash expected)", name, ok, ready, dashed, moved));
                else
                    Ex(ok && ready && spent && dashed && moved > 2f, string.Format("{0}: charged {1}, the bare-handed attack spent it {2}, dashed {3}, moved {4:0.0} m; {5}", name, ready, spent, dashed, moved, ChargedAttacks.Last));
                ZNetScene.instance.Destroy(boar.gameObject);
                // Restores the start point so every case's boar is spawned from the same place.
                p.transform.position = start;
                yield return W(0.4f);
            }
            Clear(p);
            Rows(new Mod[0]);
            ChargedAttacks.ResetForTest();
            // Reports the count in exBad and the errors collected since ErrStart.
            Line("  fistcharge1105: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// With spell charge applicability, a 100% repeat after 0.2 s on charged attacks, two extra
        /// projectiles, +50% cast speed and +300 eitr, holds the charged ice-shard attack for 1.5 s
        /// and counts bursts through f18Shots while f18Hold is set.
        /// </summary>
        static IEnumerator F18IceShards(Player p)
        {
            Clear(p);
            Rows(new Mod[]
            {
                new Mod(Stat.ChargeApplicability, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Spell } },
                new Mod(Stat.RepeatChance, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.ChargedAttack } },
                new Mod(Stat.RepeatDelaySeconds, 0.2f, false) { Form = Form.Flat, Overs = new[] { Subject.ChargedAttack } },
                new Mod(Stat.ExtraProjectiles, 2f, false) { Form = Form.Flat },
                new Mod(Stat.CastSpeedPct, 0.5f, false),
                new Mod(Stat.MaxEitrFlat, 300f, false)
            });
            ItemDrop.ItemData staff = Give(p, "StaffIceShards");
            if (staff == null) yield break;
            p.EquipItem(staff, true);
            yield return W(0.6f);
            Line("  ice shards attack: looping " + staff.m_shared.m_attack.m_loopingAttack + ", bursts " + staff.m_shared.m_attack.m_projectileBursts + " x " + staff.m_shared.m_attack.m_burstInterval + " s");
            // Waits the tuned charge cooldown so GrantFrom is not refused by a cooldown left by
            // earlier tests.
            yield return new WaitForSeconds(Tunables.Of("charge.cooldown"));
            ChargedAttacks.GrantFrom(Trigger.Hit);
            p.AddEitr(999f);
            p.AddStamina(999f);
            int echo0 = SpellEcho.Fired;
            f18Shots = 0;
            f18Hold = true;
            // Eitr is refilled every 0.1 s step of the hold so running dry cannot cut the burst
            // count short.
            for (float t = 0f; t < 1.5f; t += 0.1f)
            {
                p.AddEitr(999f);
                yield return W(0.1f);
            }
            int held = f18Shots;
            f18Hold = false;
            yield return W(0.5f);
            int afterTail = f18Shots;
            yield return W(3f);
            // Bursts counted between 0.5 s and 3.5 s after release; any nonzero value means firing
            // continued after the tail.
            int late = f18Shots - afterTail;
            Line("  t1100 held 1.5 s: bursts " + held + ", echoes " + (SpellEcho.Fired - echo0) + "; " + SpellEcho.Last + "; " + ChargedAttacks.Last);
            Line("  t1100 bursts in the 0.5 s after release (echo tail): " + (afterTail - held));
            Line("  t1100 bursts 0.5-3.5 s after release: " + late + " (expected 0); attack done " + (p.m_currentAttack == null || p.m_currentAttack.IsDone()) + " (expected True)");
            p.UnequipItem(staff, true);
            Rows(new Mod[0]);
        }

        /// <summary>
        /// Runs three subtests in sequence under Safe labels, clearing rows and the player and
        /// restoring god mode between them; the finally block clears rows even if the enumeration
        /// stops early.
        /// </summary>
        static IEnumerator Fix1020b(Player p)
        {
            ErrStart();
            try
            {
                yield return Safe("t1126 dagger throw keeps the pair", F20bPair(p));
                Rows(new Mod[0]);
                Clear(p);
                p.SetGodMode(true);
                yield return Safe("t1127 rune on a jewel in a chest", F20bChest(p));
                Rows(new Mod[0]);
                Clear(p);
                p.SetGodMode(true);
                yield return Safe("t1124 jagged breach gain as extra", F20bGain(p));
            }
            finally
            {
                Rows(new Mod[0]);
            }
            Line("  errors: " + ErrStop());
            // Writes the nt buffer next to ntBase; any exception from the write is swallowed so it
            // cannot end the coroutine.
            try { File.WriteAllText(ntBase + "-fix1020b.txt", nt.ToString()); } catch { }
        }

        static string Hands(Player p)
        {
            // Formats as "R=<prefab> L=<prefab>", with "-" when a hand is empty or its item has no
            // drop prefab.
            return "R=" + (p.m_rightItem?.m_dropPrefab?.name ?? "-") + " L=" + (p.m_leftItem?.m_dropPrefab?.name ?? "-");
        }

        /// <summary>
        /// Checks that with free dual wield, knife alternate throw and return on impact, a
        /// main-hand knife thrown while a second knife is held keeps the off-hand equipped, is
        /// reserved in flight, and comes back to the hand and the same inventory cell.
        /// </summary>
        static IEnumerator F20bPair(Player p)
        {
            Clear(p);
            Rows(new Mod[] { new Mod(Stat.FreeDualWield, 1f, false), new Mod(Stat.KnifeAltThrow, 1f, false), new Mod(Stat.ThrownReturnOnImpact, 1f, false) });
            yield return W(0.3f);
            ItemDrop.ItemData main = Give(p, "KnifeFlint");
            ItemDrop.ItemData off = Give(p, "KnifeCopper");
            if (main == null || off == null) yield break;
            p.EquipItem(main, true);
            yield return W(0.2f);
            p.EquipItem(off, true);
            yield return W(0.3f);
            Line("  pair: " + Hands(p) + " (expected R=KnifeFlint L=KnifeCopper)");
            // Unequipping and re-equipping the main knife must not push the off-hand knife out.
            p.UnequipItem(main, false);
            yield return W(0.2f);
            bool back = p.EquipItem(main, false);
            yield return W(0.2f);
            Line("  main knife re-equipped (" + back + "): " + Hands(p) + ", off-hand kept " + p.IsItemEquiped(off) + " (expected R=KnifeFlint L=KnifeCopper, True)");
            // Recorded before the throw to compare the inventory cell after the return.
            Vector2i pos = main.m_gridPos;
            List<Character> boars = Tough(Boars(p, 1, 5f, 1.4f));
            yield return W(1f);
            Calm(boars);
            Face(p, boars[0]);
            // No target, second argument true, which in this game's API starts the secondary
            // attack, here the knife throw.
            bool started = p.StartAttack(null, true);
            float t = 0f;
            // Waits up to 3 s for the slot to become reserved.
            while (t < 3f && !ThrownSlots.Locked(main)) { yield return W(0.1f); t += 0.1f; }
            Line("  throw started " + started + ", in flight: reserved " + ThrownSlots.Locked(main) + AgComma + Hands(p) + " (expected reserved True, L=KnifeCopper)");
            bool offHandHeld = true;
            t = 0f;
            // Samples every 0.1 s for up to 10 s while reserved; a single sample without the
            // off-hand clears offHandHeld.
            while (t < 10f && ThrownSlots.Locked(main))
            {
                if (!p.IsItemEquiped(off)) offHandHeld = false;
                yield return W(0.1f);
                t += 0.1f;
            }
            Line("  off-hand stayed in hand the whole flight: " + offHandHeld + " (expected True)");
            t = 0f;
            while (t < 3f && !p.IsItemEquiped(main)) { yield return W(0.1f); t += 0.1f; }
            yield return W(1f);
            Line("  after return: " + Hands(p) + ", thrown in hand " + p.IsItemEquiped(main) + ", off-hand in hand " + p.IsItemEquiped(off) + ", same cell " + (main.m_gridPos == pos) + " (expected both True, same cell True)");
            Gone(boars);
        }

        /// <summary>
        /// Exercises GainAsExtra, where the Overs pair reads source then target type: the stat
        /// text, ungated and gated conversion, and a single Overs entry meaning all physical
        /// damage.
        /// </summary>
        static IEnumerator F20bGain(Player p)
        {
            Mod gated = new Mod(Stat.GainAsExtra, 0.225f, false) { Form = Form.Inc, Gates = new[] { new Gate(Condition.NextHitOnBrokenTarget, 0f) }, Overs = new[] { Subject.Blunt, Subject.Slashing } };
            Line("  text: " + StatText.DescribeMod(gated) + " (expected blunt -> slashing, not «physical»)");
            Rows(new Mod[] { new Mod(Stat.GainAsExtra, 0.225f, false) { Form = Form.Inc, Overs = new[] { Subject.Blunt, Subject.Slashing } } });
            yield return W(0.3f);
            // 100 blunt × 0.225 gives 22.5 slashing added on top, blunt staying 100.
            Line("  ungated 22.5% blunt as slashing, 100 blunt: " + fry(frx(100f, 0f)) + " (expected blunt 100, slash 22.5)");
            Rows(new Mod[] { gated });
            yield return W(0.3f);
            List<Character> boars = Tough(Boars(p, 1, 4f, 1.4f));
            yield return W(1f);
            Calm(boars);
            Line("  gated, armour not broken: " + fry(frx(100f, 0f)) + " (expected slash 0)");
            // Marks the boar broken and opens a token context on it so the NextHitOnBrokenTarget
            // gate can pass; End in finally closes the context even if the line throws.
            Tokens.Broke(boars[0]);
            Tokens.Begin(boars[0]);
            try { Line("  gated, armour broken: " + fry(frx(100f, 0f)) + " (expected slash 22.5)"); }
            finally { Tokens.End(); }
            Gone(boars);
            Rows(new Mod[] { new Mod(Stat.GainAsExtra, 0.27f, false) { Form = Form.Inc, Overs = new[] { Subject.Blunt, Subject.Fire } } });
            yield return W(0.3f);
            // Only blunt converts: 50 × 0.27 = 13.5 fire, the 50 slash adds nothing.
            Line("  27% blunt as fire, 50 blunt + 50 slash: " + fry(frx(50f, 50f)) + " (expected fire 13.5)");
            Rows(new Mod[] { new Mod(Stat.GainAsExtra, 0.1f, false) { Form = Form.Inc, Overs = new[] { Subject.Fire } } });
            yield return W(0.3f);
            // With only Fire listed, both physical parts count: (50 + 50) × 0.1 = 10 fire.
            Line("  10% physical as fire, 50 blunt + 50 slash: " + fry(frx(50f, 50f)) + " (expected fire 10)");
        }

    }
}
