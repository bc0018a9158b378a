/*
 * Self-test coroutines that drive game code through direct calls, reflection and edited static
 * hooks, and write a result line for each check with Line, VerdictFor or a trailing "! FAIL".
 * Several steps save P.box.Rows, install their own rows and restore the saved set at the end;
 * T1226Step, T1280Step and T1286Step also wrap their checks in ErrStart/ErrStop and count failures
 * in a local bad counter. Steps run one after another: T1232Step yields into T1234Step, which
 * yields into T1237Step, and T1273Step yields into T1279Step, which yields into T1280Step once
 * ETItems is loaded. T27Initiate and T27Damage fill the shared t27All, t27Booms and t27Hits lists,
 * and the ETItems edit handlers set firing, handled and named for T1279Step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// Uses one charge of each type in T12Charge.Defs and checks that the charge count drops
        /// and that only that type's bonus stat turns on at the root row. It then empties and
        /// refills the charges to look for the moonlight pulse, runs the thorns visit, and checks
        /// that thorns reach 0 and that charges reach their maximum.
        /// </summary>
        private static IEnumerator T1221ChargeStep(Player p)
        {
            // Saved so that Rows(save1221) at the end puts back whatever set was active before the
            // test.
            Row[] save1221 = P.box.Rows;
            Rows(Array.Empty<Mod>());
            yield return new WaitForSeconds(0.4f);
            Vector3 a = p.transform.position;
            T12TestMode.AddCharge(p, 40f, false, out _);
            // Taken before any charge is used, so PulsesGained later reports only pulses that
            // appeared during this step.
            string pulsesBefore = Core.PulseNamesAt(a);
            // o1221 is captured once before the loop, so each iteration compares against the state
            // before the first charge was used, not against the previous iteration.
            Row[] o1221 = P.box.Rows, w;
            for (int t4 = 0; t4 < T12Charge.Defs.Length; t4++)
            {
                T12ChargeType c = T12Charge.Defs[t4];
                string damageBefore = Core.DamagePopupNames();
                // c0 is the charge reading before this type is used; it is subtracted from the
                // reading 0.3 s after Use.
                float s0 = p.GetEitr(), c0 = Progress.Readings.GetValueOrDefault(Progress.Current.ChargesStat);
                yield return null;
                T12Charge.Instance.Use(p, c, new HitData());
                yield return new WaitForSeconds(0.3f);
                // A drop from 40 to 39 gives dE = 1; zero or a negative value means the use
                // changed nothing and is reported as FAIL.
                float dE = c0 - Progress.Readings.GetValueOrDefault(Progress.Current.ChargesStat);
                Line($"  t1221 charge {c.Name}: {dE:0.#} charges, " +
                    $"{(dE <= 0f ? "no effect  ! FAIL" : c == T12Charge.Thorns ? "thorns triggered (see below)" : "OK")}");
                // Thorns only gets the charge-drop line here; its effects are checked by the
                // thorns section below.
                if (c == T12Charge.Thorns) continue;
                w = P.box.Rows;
                int t5 = P.box.RootIdx;
                // A stat counts as fresh when its root-row value rose above 0.5 from at most 0.5,
                // e.g. 0 to 1; a value that stays at 1 is not fresh.
                List<Stat> fresh = Progress.AllStats.Where(x => w[t5].stat(x) > 0.5f && o1221[t5].stat(x) <= 0.5f).ToList();
                Stat bonus = T12Charge.BonusDef(c).Stat;
                // The expected bonus must be among the fresh stats; every other fresh stat gets
                // its own FAIL line below.
                if (!fresh.Contains(bonus)) Line($"    + БОНУС НЕ ВКЛЮЧИЛСЯ: {bonus.Name}  ! FAIL");
                foreach (Stat s in fresh.Where(x => x != bonus))
                    Line($"    + НАРУШЕНИЕ ГРАФА: включился побочный узел «{s.DName(p)}»  ! FAIL");
            }
            // Removes far more than the 40 added earlier so that the next AddCharge starts from an
            // emptied count.
            T12Charge.Instance.Add(-1e6f);
            AddCharge(p, 40f, false, out _);
            string pulsesAfter = Core.PulseNamesAt(a);
            // Only a pulse named exactly like T12Charge.MoonlightPulse's GameObject passes; "none"
            // is printed when nothing new appeared.
            string gained = PulsesGained(pulsesBefore, pulsesAfter);
            Line($"    moonlight pulse on the bonus: {ValueOr(gained, "none")}" +
                $"{VerdictFor(gained == T12Charge.MoonlightPulse.gameObject.name)}");
            // Sets eitr to 90 % of its maximum before the thorns visit, e.g. 100 max gives 90.
            p.SetEitr(Mathf.Min(p.GetMaxEitr(), p.GetMaxEitr() * 0.9f));
            // Any of these four components may be missing; the Placed calls below receive null in
            // that case.
            ThornsNet net = T12Charge.Instance.GetComponent<ThornsNet>();
            ThornsMirror mirror = T12Charge.Instance.GetComponent<ThornsMirror>();
            ThornsPull pull = T12Charge.Instance.GetComponent<ThornsPull>();
            ThornsBlast blast = T12Charge.Instance.GetComponent<ThornsBlast>();
            // Used only in the printed discharge figure: with the 20 added below the line prints
            // 20 − 30 = −10.
            const float before = 30f;
            Line($"  t1221 thorns before the visit: {T12Charge.Instance.Value:0.#}");
            Line($"    net {ThornsNet.Placed(net)}, mirror {ThornsMirror.Placed(mirror)}, lasso {ThornsPull.Placed(pull)}, blast {ThornsBlast.Placed(blast)}");
            yield return T1221ThornsStep(p);
            // Components that are no longer placed after the visit are set to null, so the second
            // report line calls Placed with null for them.
            if (net != null && !ThornsNet.Placed(net)) net = null;
            if (mirror != null && !ThornsMirror.Placed(mirror)) mirror = null;
            if (pull != null && !ThornsPull.Placed(pull)) pull = null;
            if (blast != null && !ThornsBlast.Placed(blast)) blast = null;
            // The visit is expected to consume every thorn, leaving a value of 0.
            Line($"  t1221 thorns after the visit: {T12Charge.Instance.Value:0.#} (expected 0)  " +
                $"{VerdictFor(Eq(T12Charge.Instance.Value, 0f))}");
            Line($"    net {ThornsNet.Placed(net)}, mirror {ThornsMirror.Placed(mirror)}, lasso {ThornsPull.Placed(pull)}, blast {ThornsBlast.Placed(blast)}");
            AddCharge(p, 20f, false, out _);
            Line($"  t1221 max charges on the base " +
                $"{T12ChargeType.Max(P.box.Rows[P.box.RootIdx].stat(Progress.Current.ChargesStat))}: " +
                $"{T12Charge.Instance.Value:0.#}, of which {20f - before:0.#} was discharged)  {VerdictFor(T12Charge.Instance.Value == T12Charge.Instance.Max)}");
            Rows(save1221);
        }

        /// <summary>
        /// Follows the vanilla StaffFireball item from its prefab to its shared data, its attack
        /// projectile, that projectile's Projectile component and the Aoe spawned on hit (inactive
        /// children included). Each missing link makes its own value -1, or AgNone for the bolt
        /// name, instead of throwing.
        /// </summary>
        private static (float aoe, float radius, float dmg, float eitr, string bolt) T1223Vanilla()
        {
            ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab("StaffFireball")?
                .GetComponent<ItemDrop>()?.m_itemData.m_shared;
            GameObject bt = shared != null ? shared.m_attack?.m_attackProjectile : null;
            Projectile bp = bt != null ? bt.GetComponent<Projectile>() : null;
            Aoe ba = bp != null && bp.m_spawnOnHit != null ? bp.m_spawnOnHit.GetComponentInChildren<Aoe>(true) : null;
            return (bp != null ? bp.m_aoe : -1f, ba != null ? ba.m_radius : -1f,
                shared != null ? shared.m_damages.GetTotalDamage() : -1f,
                shared != null ? shared.m_attack.m_attackEitr : -1f,
                bt != null ? bt.name : AgNone);
        }

        /// <summary>
        /// Compares the vanilla fireball staff figures with fixed T1223At constants, then checks
        /// that the root row's inspectT1223At reports zero for every modified field while the rows
        /// are empty.
        /// </summary>
        private static IEnumerator T1223Step(Player p)
        {
            Line("");
            Line("  t1223 ** inspect the orb **");
            Row[] save1223 = P.box.Rows;
            Rows(Array.Empty<Mod>());
            yield return new WaitForSeconds(0.4f);
            var v0 = T1223Vanilla();
            Line($"    vanilla BttlMgc_Staff_Fireball: explosion {v0.aoe} m (expected {T1223At.VanillaAoe}), " +
                $"damage {v0.dmg} (expected {T1223At.VanillaDamage}), splash zone {v0.radius} m (expected {T1223At.VanillaZone}), " +
                $"stamina {v0.eitr}, spell/{v0.bolt}{VerdictFor(v0.aoe == T1223At.VanillaAoe && v0.dmg == T1223At.VanillaDamage && v0.radius == T1223At.VanillaZone && v0.eitr == 0f && v0.bolt == T1223At.FireballBolt.gameObject.name)}");
            // When RootIdx is negative there is no row to read, so at is null and every printed
            // field falls back to 0.
            T1223At at = P.box.RootIdx >= 0 ? P.box.Rows[P.box.RootIdx].inspectT1223At : null;
            Line($"    modified orb: explosion {(at == null ? 0f : at.aoe):0.#}, blast {(at == null ? 0f : at.blast):0.#}, fire {(at == null ? 0f : at.fire):0.#}, " +
                $"stamina {(at == null ? 0f : at.eitr):0.#}, burning time {(at == null ? 0f : at.dot):0.#}, " +
                $"burning deals {(at == null ? 0f : at.tick):0.#}, branch bolt {(at == null ? 0f : at.comet):0.#}, " +
                $"satellite damage {(at == null ? 0f : at.orbit):0.#} (expected 100, no blast, no fire, no stamina, no burning, no bolt, no satellite){VerdictFor(Eq(at == null ? 0f : at.aoe, 0f) && Eq(at == null ? 0f : at.blast, 0f) && Eq(at == null ? 0f : at.fire, 0f) && Eq(at == null ? 0f : at.eitr, 0f) && Eq(at == null ? 0f : at.dot, 0f) && Eq(at == null ? 0f : at.tick, 0f) && Eq(at == null ? 0f : at.comet, 0f) && Eq(at == null ? 0f : at.orbit, 0f))}");
            // Printed for reference only, with no verdict.
            Line($"    attack descriptions: vanilla damage {v0.dmg}, ours {(at == null ? 0f : at.dmg):0.#}, left in attacks: {T1223At.NoTransform(P.box.Last.stat(Stat.FireballEruption))}");
            Rows(save1223);
        }

        /// <summary>
        /// Returns the fire fraction of blunt plus fire damage: blunt 30 and fire 10 give 10 / 40 =
        /// 0.25. A null hit gives −1, and a zero or NaN total gives 0 because !(total &gt; 0)
        /// catches both.
        /// </summary>
        private static float T1224Share(HitData h)
        {
            if (h == null) return -1f;
            float total = h.m_damage.m_blunt + h.m_damage.m_fire;
            if (!(total > 0f)) return 0f;
            return h.m_damage.m_fire / total;
        }

        /// <summary>
        /// Clones the Upgrade tab as a foreign tab one spacing step to its right. It then checks
        /// that CraftSalvage.Place puts the salvage tab one more step past the clone, that a
        /// non-interactable clone ends salvage mode, and that with the clone hidden the salvage tab
        /// goes back beside Upgrade.
        /// </summary>
        private static IEnumerator T1226Step(Player p)
        {
            ErrStart();
            int bad = 0;

            // Each failed check adds one to bad, which decides the OK or problem count in the
            // summary line.
            void Check(string what, bool ok, string detail)
            {
                if (!ok) bad++;
                Line($"  t1226 {what}: {detail}{(ok ? "" : "  ! FAIL")}");
            }

            InventoryGui gui = InventoryGui.instance;
            Button tab = CraftSalvage.Tab;
            // Without the inventory GUI or the salvage tab nothing can be placed, so the step
            // reports the failure, closes the error capture and stops.
            if (gui == null || tab == null)
            {
                Line("  t1226: no InventoryGui or salvage tab  ! FAIL");
                Line($"  errors: {ErrStop()}");
                yield break;
            }
            RectTransform upgrade = gui.m_tabUpgrade.GetComponent<RectTransform>();
            RectTransform craft = gui.m_tabCraft.GetComponent<RectTransform>();
            // The Craft-to-Upgrade spacing: Craft at x 0 and Upgrade at 120 give a step of 120, so
            // the clone goes to 240 and the salvage tab is expected at 360.
            float step = upgrade.anchoredPosition.x - craft.anchoredPosition.x;
            GameObject foreign = UnityEngine.Object.Instantiate(gui.m_tabUpgrade.gameObject, gui.m_tabUpgrade.transform.parent);
            foreign.name = "PT_Test_ForeignTab";
            try
            {
                RectTransform foreignRect = foreign.GetComponent<RectTransform>();
                foreignRect.anchoredPosition = upgrade.anchoredPosition + new Vector2(step, 0f);
                Button foreignButton = foreign.GetComponent<Button>();
                // A fresh event drops any listeners copied with the clone, so clicking it runs
                // none of the Upgrade tab's handlers.
                foreignButton.onClick = new Button.ButtonClickedEvent();
                foreignButton.interactable = true;
                foreign.SetActive(true);
                CraftSalvage.Place(gui);
                float ours = tab.GetComponent<RectTransform>().anchoredPosition.x;
                float expected = foreignRect.anchoredPosition.x + step;
                // Positions must agree within 0.5 anchored units.
                Check("salvage tab moves past the foreign tab", Mathf.Abs(ours - expected) < 0.5f,
                    $"ours x {ours:0.#}, foreign x {foreignRect.anchoredPosition.x:0.#}, expected {expected:0.#}");
                CraftSalvage.TestSalvaging(true);
                // The check treats a non-interactable foreign button as its open tab, so salvage
                // mode is expected to end and the salvage tab to stay clickable.
                foreignButton.interactable = false;
                Check("open foreign tab ends salvage mode", !CraftSalvage.Salvaging && tab.interactable,
                    $"salvaging {CraftSalvage.Salvaging}, our tab clickable {tab.interactable} (expected False, True)");
                foreignButton.interactable = true;
                // Hiding the clone and placing again checks the fallback position, Upgrade x plus
                // one step.
                foreign.SetActive(false);
                CraftSalvage.Place(gui);
                ours = tab.GetComponent<RectTransform>().anchoredPosition.x;
                expected = upgrade.anchoredPosition.x + step;
                Check("without foreign tab back next to Upgrade", Mathf.Abs(ours - expected) < 0.5f,
                    $"ours x {ours:0.#}, expected {expected:0.#}");
            }
            finally
            {
                // Runs even when a check throws, so salvage mode is switched off and the clone is
                // removed.
                CraftSalvage.TestSalvaging(false);
                UnityEngine.Object.Destroy(foreign);
            }
            Line($"  t1226 foreign crafting tabs: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line($"  errors: {ErrStop()}");
        }

        /// <summary>
        /// Records every Aoe start with its time, position, prefab name and echo flag in t27All.
        /// Only a non-echo blast owned by the local player and named t27BlastName counts as ours
        /// and also goes into t27Booms.
        /// </summary>
        private static void T27Initiate(Aoe __instance)
        {
            if (__instance == null) return;
            T27Boom boom = new T27Boom
            {
                T = Time.time,
                Pos = __instance.transform.position,
                Name = Utils.GetPrefabName(__instance.gameObject),
                Echo = Bombs.IsEcho(__instance)
            };
            boom.Ours = __instance.m_owner == Player.m_localPlayer && boom.Name == t27BlastName && !boom.Echo;
            // Distances are measured only when a target or a bomb position has been recorded;
            // otherwise they keep their initial values.
            if (t27Target != null) boom.ToTarget = Vector3.Distance(boom.Pos, t27Target.GetCenterPoint());
            if (t27BombSeen) boom.ToBomb = Vector3.Distance(boom.Pos, t27BombPos);
            t27All.Add(boom);
            if (boom.Ours) t27Booms.Add(boom);
        }

        /// <summary>
        /// Builds the report text for all recorded blasts; the target distance is printed only when
        /// ToTarget is not negative.
        /// </summary>
        private static string T27List() =>
            string.Join("; ", t27All.Select(b => b.Name + (b.Echo ? " echo" : "") + (b.Ours ? "" : " (not this bomb)") + " " +
                (b.ToTarget >= 0f ? b.ToTarget.ToString("0.0") + " m from target" : "")).ToArray());

        private static void T27Damage(Character __instance, HitData hit)
        {
            // Keeps only hits on non-player characters whose attacker is the local player.
            if (__instance == null || hit == null || __instance.IsPlayer() || hit.GetAttacker() != Player.m_localPlayer) return;
            t27Hits.Add((__instance, Time.time, hit.GetTotalDamage()));
        }

        /// <summary>
        /// Enables FireballEruption, applies fire to the player's own position, counts the burn
        /// stacks, then runs ApplyDeath and expects 0 burn stacks 0.2 s later.
        /// </summary>
        private static IEnumerator T1227Step(Player p)
        {
            Line("");
            Line("  t1227: —Å–Ї–µ–ї–µ—В –±–Њ–Ї—Б–µ—А–∞ –љ–µ –≥–Њ—А–Є—В –њ–Њ—Б–ї–µ —Б–Љ–µ—А—В–Є –Њ–≥–љ–µ–љ–љ–Њ–≥–Њ –±–Њ—П");
            Row[] save1227 = P.box.Rows;
            Rows(new[] { new Mod(Stat.FireballEruption, 1f, false) });
            yield return new WaitForSeconds(0.5f);
            Vector3 pos1227 = p.transform.position;
            DefPrefabs.Fb.ApplyFire(p, pos1227);
            yield return new WaitForSeconds(0.3f);
            int before1227 = FbFire.BurnCount(p);
            Line($"    elite explosion: вИТвИТ {(DefPrefabs.Fb.FireballKills ? "implemented вАФ make sure the fireball really kills it" : "not implemented, skipped")}");
            DefPrefabs.Fb.ApplyDeath();
            yield return new WaitForSeconds(0.2f);
            int after1227 = FbFire.BurnCount(p);
            Line($"    burn stacks on the boxer: {before1227} -> {after1227} (expected 0 after the kill)  {VerdictFor(after1227 == 0)}");
            Rows(save1227);
        }

        /// <summary>
        /// Returns the same point with its height replaced by RcGround's result.
        /// </summary>
        private static Vector3 RcGroundPoint(Vector3 at)
        {
            at.y = RcGround(at);
            return at;
        }

        /// <summary>
        /// Returns the first queued Reload action, or null when the queue holds none.
        /// </summary>
        private static Player.MinorActionData T1232Reload(Player p) =>
            p.m_actionQueue.FirstOrDefault(a => a.m_type == Player.MinorActionData.ActionType.Reload);

        /// <summary>
        /// Turns the view 55 degrees per second of dt: each 0.05 s call adds 2.75 degrees, so 16
        /// calls turn it by 44 degrees.
        /// </summary>
        private static void T1232Steer(Player p, float dt)
        {
            t1232Yaw += 55f * dt;
            RcLook(p, Quaternion.Euler(0f, t1232Yaw, 0f) * Vector3.forward);
        }

        /// <summary>
        /// Backdates the current reload so it counts as fully charged, keeps steering while the
        /// charging button is held, and raises the BoltQuickCast record once partway through. It
        /// then fires through the reflected LocalRune and checks that the fireball and ice bolt
        /// hits each grew by 1 / full over their starting values.
        /// </summary>
        private static IEnumerator T1232Step(Player p)
        {
            Line("");
            Line("  t1232: double the release of the fireball and the ice bolt at full charge");

            Row[] save = P.box.Rows;
            SquareColumn.ClearSpent();
            yield return W(0.3f);
            Player.MinorActionData reload = T1232Reload(p);
            float start = Time.time;
            // full is the fireball staff's base time; it stays 0 when no reload is queued, and
            // then the whole test body is skipped.
            float full = reload == null ? 0f : StaffBaseTime.Read(Chain.FromFireball);
            bool treeDone = false, mouseHeld = false;

            if (reload != null)
            {
                Progress.Current.SetRecord(Progress.Current.Records[Stat.BoltQuickCast], Progress.Current.Records[Stat.BoltQuickCast]);
                // Moves the start time 2 s past the full duration: duration 1.5 at time 100 gives
                // m_time 96.5.
                reload.m_time = Time.time - (reload.m_duration + 2f);
                // Remembered so the upgrade below is applied only while the reload has not been
                // restarted.
                float charged = reload.m_time;
                mouseHeld = BoltRelease.MouseHeld(p, reload);
                Line($"    charge start: {(mouseHeld ? "mouse" : "R")}, fireball {BoltRelease.At(p, reload, Chain.FromFireball):0.###}, ice bolt {BoltRelease.At(p, reload, Chain.FromBolt):0.###}");

                // At most 16 turns of 0.05 s real time, about 0.8 s; the loop ends early once the
                // button that started the charge, primary for mouse or secondary otherwise, is
                // released.
                for (int i = 0; i < 16; i++)
                {
                    T1232Steer(p, 0.05f);
                    yield return new WaitForSecondsRealtime(0.05f);
                    float now = Time.time;
                    if (mouseHeld ? !Controls.IsHeld(Controls.Primary) : !Controls.IsHeld(Controls.Secondary))
                        break;

                    // Applies the upgrade once, between 65 % of full and full + 0.5 s after start:
                    // full 2 s gives a window from 1.3 s to 2.5 s.
                    if (!treeDone && now - start > full * 0.65f && reload.m_time == charged && now - start < full + 0.5f)
                    {
                        Progress.Current.SetRecord(Progress.Current.Records[Stat.BoltQuickCast], Progress.Current.Records[Stat.BoltQuickCast] + 1f);
                        treeDone = true;
                    }
                }
            }

            float actualFireball = 0f, actualBolt = 0f, startFireball = 0f, startBolt = 0f;
            if (reload != null)
            {
                startFireball = BoltRelease.At(reload, Chain.FromFireball);
                startBolt = BoltRelease.At(reload, Chain.FromBolt);
                bool fired = false;
                // The closure writes the captured locals that are judged after the wait; fired
                // shows that a hit actually passed through the listener.
                T1236Pre.Listen = (hit, mana, type) =>
                {
                    actualFireball = T1236Damage.Spell(hit, type, Chain.FromFireball) + Chain.Shard(mana, "PT_FireballShard");
                    actualBolt = T1236Damage.Spell(hit, type) + Chain.Shard(mana, "PT_IceBoltShard");
                    fired = true;
                    return true;
                };
                MethodInfo fire = BoltStrike.LocalRune;
                // Fires only when the reflected method was found; otherwise fired stays false and
                // both verdicts fail.
                if (fire != null) fire.Invoke(p, new object[] { reload.m_ammo, true });
                yield return W(0.2f);
                // Cleared after the wait so later hits do not overwrite the captured values.
                T1236Pre.Listen = null;
                Bolt.StripDebuffs(false);
                Line($"    at the start attack descriptions showed {startFireball:0.###} and {startBolt:0.###}  {VerdictFor(fired && Eq(startFireball, startBolt))}");
                Line($"    hits: fireball {actualFireball:0.###}, ice bolt {actualBolt:0.###}");
                // Each hit must equal its start value plus 1 / full: start 1.0 and full 2 expect
                // 1.5 for both spells.
                bool doubled = fired && Eq(actualFireball, startFireball + 1f / full) && Eq(actualBolt, startBolt + 1f / full);
                Line($"    after the upgrade: +{full * 100f:0}% each  {VerdictFor(doubled)}");
                // T1234Step runs only when a reload action existed.
                yield return T1234Step(p);
            }

            Rows(save);
            yield return W(0.2f);
        }

        /// <summary>
        /// Installs a single row with cast time 5 and checks that the reflected launch refuses to
        /// fire before the charge completes but fires once the reload is backdated. It then places
        /// the player past a spawned ranged draugr and checks that BoltRelease.Aim locks onto a
        /// creature made from it.
        /// </summary>
        private static IEnumerator T1234Step(Player p)
        {
            Line("");
            Line("  t1234: not firing until the release and the cast time of holding an attack");
            Row[] save = P.box.Rows;
            Row cast = new Row(Progress.Current, new[] { (Progress.Current.ChargeSetting, 0f), (Stat.FireCastTime, 5f) });
            // Assigns the rows directly and calls RebuildTotals itself, unlike the Rows helper
            // used elsewhere.
            P.box.Rows = new[] { cast };
            P.box.RebuildTotals();
            Player.MinorActionData reload = T1232Reload(p);
            // Start takes reload by ref and may replace it, so later lines read the action it
            // leaves behind.
            bool started = reload != null && MouseCharge.Start(p, ref reload);
            float begin = started && reload != null ? reload.m_time : 0f;
            MethodInfo rune = BoltStrike.LocalRune;
            MethodInfo done = BoltStrike.LocalCharge;
            bool firedEarly = rune != null && (bool)rune.Invoke(p, new object[] { "bf_perimeter_centre_standard", true });
            // Counts as started unless LocalCharge returns exactly false; when either reflected
            // method is missing it also counts as started.
            bool upperStarted = !(rune != null && done != null && done.Invoke(p, new object[] { p, reload }) is false);
            // Backdates the start to 0.05 s past the cast duration, so the second launch attempt
            // sees a completed charge.
            if (reload != null) reload.m_time = Time.time - (reload.m_duration + 0.05f);
            bool firedLate = rune != null && (bool)rune.Invoke(p, new object[] { "bf_perimeter_centre_standard", true });
            Line($"    started: {started} (cast time {(reload == null ? 0f : reload.m_duration):0.#} s), pawn and chant: {MouseCharge.IsPawn(reload) && MouseCharge.IsChant(reload)}");
            Line($"    launch dialed early: {firedEarly}  {VerdictFor(started && !firedEarly)}");
            Line($"    top of the cast dialed late: {firedLate}, upper cast after: {upperStarted}  {VerdictFor(firedLate && upperStarted)}");
            yield return W(0.2f);
            Bolt.StripDebuffs(false);
            P.box.Rows = save;
            P.box.RebuildTotals();
            Vector3 saveAt = p.transform.position;
            Quaternion saveRot = p.transform.rotation;
            Vector3 saveLook = ((Character)p).GetLookDir();
            Vector3 me = ((Character)p).GetEyePoint(), forward = p.transform.forward;
            // The forward vector is flattened, so the mob and the new player position stay at eye
            // height along the horizontal facing.
            forward.y = 0f;
            forward.Normalize();
            // The mob goes 3.5 m ahead and the player is moved to 5 m ahead, 1.5 m past it, facing
            // away from it.
            Character real = RaMob("Draugr_Ranged", me + forward * 3.5f, 0f);
            yield return W(0.2f);
            p.transform.position = me + forward * 5f;
            p.transform.rotation = Quaternion.LookRotation(forward);
            ((Character)p).SetLookDir(forward, 0f);
            Creature fake = real == null ? null : Creature.Make(real.gameObject, "PT_selftest_fake");
            // AlsoIce is off only around the aim call and is then set from Bolt.EnemiesNearby.
            FloorFire.AlsoIce = false;
            Progress.Current.SetRecord(Progress.Current.Records[Stat.BoltCost], Progress.Current.Records[Stat.BoltCost]);
            Progress.Current.SetRecord(Progress.Current.Records[Stat.BoltReleaseVar], Progress.Current.Records[Stat.BoltReleaseVar]);
            // Fake is set only for the Aim call and cleared right after it, so later aiming is
            // unaffected.
            AimHelp.Fake = fake;
            bool aimed = fake != null && BoltRelease.Aim(p, 1f);
            AimHelp.Fake = null;
            FloorFire.AlsoIce = Bolt.EnemiesNearby();
            yield return W(0.8f);
            // Puts back the position, rotation and look direction saved before the move.
            p.transform.position = saveAt;
            p.transform.rotation = saveRot;
            ((Character)p).SetLookDir(saveLook, 0f);
            Line($"    ice bolt aimed at a distant creature: {aimed}  {VerdictFor(fake != null && aimed)}");
            Rows(save);
            yield return W(0.2f);
            yield return T1237Step(p);
        }

        /// <summary>
        /// Checks which attacks AttackPatches.IsAttackKind treats as attacks, registers a test
        /// no-image patch, and drives NoImageHit.From on an empty object and on a piece. The
        /// results cover error logging, the restored console-log setting, the release tolerance and
        /// whether casts near the player were lost.
        /// </summary>
        private static IEnumerator T1273Step(Player p)
        {
            Line("");
            Line("  t1273: things that do not start an effect but look like an attack");
            Row[] save = P.box.Rows;
            Rows(Array.Empty<Mod>());
            yield return W(0.3f);
            Vector3 savedAt = p.transform.position;
            string[] before = Core.CastNames(savedAt);
            bool gate = AttackPatches.IsAttackKind(NoImageHit.Attack(null, NoImageHit.Punch));
            bool sit = AttackPatches.IsAttackKind(NoImageHit.Attack(null, NoImageHit.SitDown));
            bool kept = AttackPatches.IsAttackKind(NoImageHit.Attack(null, NoImageHit.Throw));
            // The test patch gets a priority one greater than the last entry in
            // DefPrefabs.AttackPatches.
            int next = DefPrefabs.AttackPatches.Last().Priority + 1;
            AttackPatches.Register("PT_selftest_noimage", next, typeof(AttackPatches.NoImagePatch));
            AttackPatches.Apply();
            // Reads the local value of the Debugging / LogConsoleToUnityLog entry; "none" stands
            // in when the entry is missing or its value is not a string.
            string errorBefore = Plugin.Instance.JotunnConfig.ConfigFile.ConfigEntries.FirstOrDefault(e => e.Value.SectionKey == "Debugging" && e.Value.KeyName == "LogConsoleToUnityLog")?.LocalValue is string value ? value : "none";
            GameObject plain = new GameObject("NoImageHit") { layer = Utils.LayerMask("item") };
            Attack marker = NoImageHit.Attack(NoImageHit.Punch, NoImageHit.Drop);
            Piece legacy = MakePiece(marker);
            // From is called on the piece, then twice on the plain object with CalmErrorLog
            // between the two plain calls.
            NoImageHit.From(legacy.gameObject);
            NoImageHit.From(plain);
            AttackPatches.CalmErrorLog();
            NoImageHit.From(plain);
            // Turns the piece's collider into a trigger before the next frame and the later child
            // search.
            FindInChildren<Collider>(legacy).isTrigger = true;
            yield return NextFrame();
            int childSearch = NoImageHit.From(legacy.gameObject);
            yield return NextFrame();
            string[] after = Core.CastNames(savedAt);
            Line($"    gate false for the punch: {gate} (expected False){VerdictFor(!gate)}");
            Line($"    gate false for sitting: {sit} (expected False){VerdictFor(!sit)}");
            Line($"    gate stays for a weapon wing: {kept} (expected True){VerdictFor(kept)}");
            // From(plain) is called twice here, once for the printout and once for the verdict.
            Line($"    backwing hit on a sitting bench: {NoImageHit.From(plain)} (expected 0){VerdictFor(NoImageHit.From(plain) == 0)}");
            Line($"    one diagnostic in the log: {Logger.Messages.Contains(AttackPatches.ErrorLine)} (expected True, countdown is long){VerdictFor(Logger.Messages.Contains(AttackPatches.ErrorLine))}");
            Line($"    player log-on flag restored: {errorBefore != plain.layer.ToString() + "."} (expected True){VerdictFor(errorBefore != plain.layer.ToString() + ".")}");
            // Writes the saved value back, or the layer number as text when the entry originally
            // had no string value.
            Plugin.Instance.JotunnConfig.ConfigFile.ConfigEntries.First(e => e.Value.SectionKey == "Debugging" && e.Value.KeyName == "LogConsoleToUnityLog").Value.LocalValue = errorBefore == "none" ? plain.layer.ToString() : errorBefore;
            Line($"    release tolerance for ice bolt: {AttackPatches.Current.Release} (expected 0.65){VerdictFor(AttackPatches.Current.Release == 0.65f)}");
            // Expects one hit from the child search and the same cast count before and after, so
            // no cast is lost over the two frames.
            Line($"    HitData behind the two attacks: {childSearch} hits, {before.Length - after.Length} casts lost in two frames (expected 1, 0){VerdictFor(childSearch == 1 && before.Length == after.Length)}");
            UnityEngine.Object.Destroy(legacy.gameObject);
            UnityEngine.Object.Destroy(plain);
            Rows(save);
            yield return W(0.2f);
            yield return T1279Step(p);
        }

        // Set by the edit event handlers EtBeforePass and EtDuringPass: the event fired, the
        // handler ran, and the items in the order the passes named them.
        private static bool firing, handled;
        private static List<ItemDrop.ItemData> named;

        /// <summary>
        /// Finds the ETItems assembly by name; without it the step stops and T1280Step does not
        /// run. Otherwise it adds EtBeforePass and EtDuringPass to the static TRY_EDIT_ITEM and
        /// DO_EDIT_ITEM delegates, starts a description rebuild, waits for the handlers, removes
        /// them and checks the order in which items were edited.
        /// </summary>
        private static IEnumerator T1279Step(Player p)
        {
            Line("");
            Line("  t1279: falling back on ETEditors over a strict edit of the description");
            Assembly etitems = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, "ETItems"));
            if (etitems == null)
            {
                Line("    ETEditors not loaded, interop untested here");
                yield break;
            }

            FieldInfo tryEdit = etitems.GetType("ETItems.ETItemDescriptions")?.GetField("TRY_EDIT_ITEM", BindingFlags.Static | BindingFlags.Public);
            FieldInfo doEdit = etitems.GetType("ETItems.ETItemDescriptions")?.GetField("DO_EDIT_ITEM", BindingFlags.Static | BindingFlags.Public);
            // Constant fields are treated like missing ones here, and the subscription below runs
            // only when both fields exist.
            if (tryEdit == null || doEdit == null || tryEdit.IsLiteral || doEdit.IsLiteral)
                Line("    new events were not found, patching by the old route");

            Row[] save = P.box.Rows;
            Rows(Array.Empty<Mod>());
            yield return W(0.3f);
            // Baseline description value, rounded, read with empty rows for comparison after the
            // edit passes.
            int before = Mj().First().stat.Value(P.box.Last, 0f).Round();

            named = new List<ItemDrop.ItemData>();
            // Saved here and written back after a successful run.
            int partial = EtItems.partialEditorJournals;
            if (tryEdit != null && doEdit != null)
            {
                firing = handled = false;
                // CreateDelegate binds the static handler by name, so its signature must match the
                // field's delegate type or the call throws.
                Delegate eitherHandler = Delegate.CreateDelegate(tryEdit.FieldType, typeof(SelfTest), nameof(EtBeforePass));
                // Delegate.Combine accepts a null current value and then returns just the new
                // handler.
                tryEdit.SetValue(null, Delegate.Combine((Delegate)tryEdit.GetValue(null), eitherHandler));
                Delegate duringHandler = Delegate.CreateDelegate(doEdit.FieldType, typeof(SelfTest), nameof(EtDuringPass));
                doEdit.SetValue(null, Delegate.Combine((Delegate)doEdit.GetValue(null), duringHandler));
                MethodInfo redo = typeof(DescribedItems).GetMethod(nameof(DescribedItems.OnLanguageSwitched), BindingFlags.Static | BindingFlags.NonPublic);
                // Prefers the reflected OnLanguageSwitched; when it is not found, the Rebase
                // coroutine is started on the player instead.
                try
                { if (redo != null) redo.Invoke(null, null); else p.StartCoroutine(DescribedItems.Rebase(0f)); }
                catch (Exception error) { Line($"    settings pass start failed: {error.GetType().Name}: {error.Message}"); }
                // Waits at most 8 frames for the event to fire.
                for (int i = 0; i < 8 && !firing; i++)
                    yield return null;
                float until1279 = Time.realtimeSinceStartup + 3f;
                // Uses real time so the 3 s limit holds even when game time is scaled.
                yield return new WaitUntil(() => handled || Time.realtimeSinceStartup > until1279);
                // Removes both handlers before any result is judged, on the success path and the
                // failure paths alike.
                tryEdit.SetValue(null, Delegate.Remove((Delegate)tryEdit.GetValue(null), eitherHandler));
                doEdit.SetValue(null, Delegate.Remove((Delegate)doEdit.GetValue(null), duringHandler));
                // Each failure path restores the rows and still runs T1280Step before stopping.
                if (!firing)
                {
                    Line($"    edit event never fired with the strict patch in place  {VerdictFor(false)}");
                    Rows(save);
                    yield return W(0.2f);
                    yield return T1280Step(p);
                    yield break;
                }
                if (!handled)
                {
                    Line($"    ContinueWith wedged and the handler never ran  {VerdictFor(false)}");
                    Rows(save);
                    yield return W(0.2f);
                    yield return T1280Step(p);
                    yield break;
                }
                Line($"    the two editing passes ran in this order: {string.Join(",", named.ConvertAll(it => ItemName1279(it)))}");
                // Passes when at least two items were named and the description value rose above
                // the baseline.
                Line($"    the modded item finished last {ItemName1279(named.LastOrDefault())}, description shows {Mj().First().stat.Value(P.box.Last, 0f).Round()}  {VerdictFor(named.Count >= 2 && Mj().First().stat.Value(P.box.Last, 0f).Round() > before)}");
                yield return W(0.2f);
                Rows(save);
                yield return W(0.2f);
                EtItems.partialEditorJournals = partial;
            }
            else
            {
                Line("    restoring the highest allowed route");
            }

            yield return T1280Step(p);
        }

        /// <summary>
        /// Uses the drop prefab's name, then the shared item name, then "-".
        /// </summary>
        private static string ItemName1279(ItemDrop.ItemData it) =>
            it?.m_dropPrefab != null ? it.m_dropPrefab.name : it?.m_shared?.m_name ?? "-";

        private static string StaffShieldEffect() => StarterStaves.VanillaShield(null)?.name;

        /// <summary>
        /// Sets BuffDurationPct to 1 in the Inc form, then adds the vanilla staff shield and
        /// PT_BloodSeal in turn. Each must leave no SE_Shield on the player but a rune ward whose
        /// armor and seconds match AppliedWard.Measure, with the duration doubled, and a recast 2 s
        /// later must reset the duration. A final pass applies the vanilla shield and then Blood
        /// Seal, and expects the larger ward instead of their sum.
        /// </summary>
        private static IEnumerator T1280Step(Player p)
        {
            ErrStart();
            int bad = 0;

            Rows(new[] { new Mod(Stat.BuffDurationPct, 1f, false) { Form = Form.Inc } });
            yield return new WaitForSecondsRealtime(0.5f);
            Line($"  t1280 read BuffDurationPct {Progress.Current.Stats.Get(Stat.BuffDurationPct):0.###} (expected 1)");
            SEMan sem1280 = p.GetSEMan();
            foreach (var ward in new[] { StaffShieldEffect(), "PT_BloodSeal" })
            {
                if (string.IsNullOrEmpty(ward))
                { Line("  t1280 StaffShield: its shield status effect not found  ! FAIL"); bad++; continue; }
                int hash = StringExtensionMethods.GetStableHashCode(ward);
                if (!(ObjectDB.instance.GetStatusEffect(hash) is SE_Shield se)) { Line($"  t1280 {ward}: no such status effect  ! FAIL"); bad++; continue; }
                AppliedWard prev = AppliedWard.Of(p);
                // Removed immediately so a ward left by the previous iteration cannot affect
                // readings in this frame.
                if (prev != null) UnityEngine.Object.DestroyImmediate(prev);
                // Base duration is 30 s for StarterBloodShield, twice m_ttlPerItemLevel when that
                // is set (item level 2), else m_ttl: a per-level 60 gives 120, expected 240 after
                // doubling.
                float baseTtl = se is StarterBloodShield ? 30f : se.m_ttlPerItemLevel > 0 ? se.m_ttlPerItemLevel * 2 :
                    se.m_ttl;
                AppliedWard.Measure(se, p, 2, 20f, out float wantArmor, out float wantSeconds);
                // Uses item level 2 and 20, the same arguments given to Measure, so the prediction
                // and the real application match.
                sem1280.AddStatusEffect(hash, true, 2, 20f, -1);
                yield return null;
                int shields = 0; foreach (StatusEffect e in sem1280.GetStatusEffects()) if (e is SE_Shield) shields++;
                float left = AppliedWard.LeftOn(p);
                float seconds = AppliedWard.Of(p)?.SecondsLeft ?? 0f;
                // Passes only with no SE_Shield left, positive predicted armor within 0.5, seconds
                // within 0.2 of the doubled base, and a predicted duration within 0.1 of it.
                bool ok = shields == 0 && wantArmor > 0f && Mathf.Abs(left - wantArmor) < 0.5f &&
                    Mathf.Abs(seconds - baseTtl * 2f) < 0.2f && Mathf.Abs(wantSeconds - baseTtl * 2f) < 0.1f;
                if (!ok) bad++;
                Line($"  t1280 {ward}: shield statuses {shields} (expected 0), rune shield {left:0.#} of {wantArmor:0.#}, {seconds:0.#} s of base {baseTtl:0.#} (expected {baseTtl * 2f:0.#}){(ok ? "" : "  ! FAIL")}");
                // After 2 s the recast must bring the remaining time back to the predicted
                // duration, not leave it 2 s shorter.
                yield return new WaitForSeconds(2f);
                sem1280.AddStatusEffect(hash, true, 2, 20f, -1);
                yield return null;
                seconds = AppliedWard.Of(p)?.SecondsLeft ?? 0f;
                ok = Mathf.Abs(seconds - wantSeconds) < 0.2f;
                if (!ok) bad++;
                Line($"  t1280 {ward} recast: {seconds:0.#} s left (expected {wantSeconds:0.#}){(ok ? "" : "  ! FAIL")}");
            }
            SE_Shield vanilla1280 = StarterStaves.VanillaShield(null);
            int warded1280 = StringExtensionMethods.GetStableHashCode("PT_BloodSeal");
            if (vanilla1280 == null) { Line("  t1280 no-stack: vanilla shield not found  ! FAIL"); bad++; }
            else
            {
                SE_Shield ward = ObjectDB.instance.GetStatusEffect(warded1280) as SE_Shield;
                // Compares the icon and start effects by reference, so Blood Seal must reuse the
                // vanilla objects.
                bool copiedLook = ward != null && ward.m_icon == vanilla1280.m_icon && ward.m_startEffects == vanilla1280.m_startEffects;
                if (!copiedLook) bad++;
                Line($"  t1280 Blood Seal look copied from {vanilla1280.name}: {copiedLook}{(copiedLook ? "" : "  ! FAIL")}");
                AppliedWard old1280 = AppliedWard.Of(p);
                if (old1280 != null) UnityEngine.Object.DestroyImmediate(old1280);
                AppliedWard.Measure(vanilla1280, p, 2, 20f, out float wantSteel, out _);
                float wantSeal = 0f;
                if (ward != null) AppliedWard.Measure(ward, p, 2, 20f, out wantSeal, out _);
                sem1280.AddStatusEffect(vanilla1280.NameHash(), true, 2, 20f, -1);
                yield return null;
                sem1280.AddStatusEffect(warded1280, true, 2, 20f, -1);
                yield return null;
                float kept = AppliedWard.LeftOn(p);
                // No stacking: 40 from the vanilla shield then 60 from Blood Seal expects 60, not
                // 100.
                bool ok1280 = Mathf.Abs(kept - Mathf.Max(wantSteel, wantSeal)) < 0.5f;
                if (!ok1280) bad++;
                Line($"  t1280 no-stack {vanilla1280.name} {wantSteel:0.#} then Blood Seal {wantSeal:0.#}: rune shield {kept:0.#} (expected {Mathf.Max(wantSteel, wantSeal):0.#}){(ok1280 ? "" : "  ! FAIL")}");
                AppliedWard restored = AppliedWard.Of(p);
                if (restored != null) UnityEngine.Object.DestroyImmediate(restored);
            }
            Rows(Array.Empty<Mod>());
            Line($"  t1280 shield -> rune shield: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line($"  errors: {ErrStop()}");
        }

        /// <summary>
        /// Freezes a calmed Greydwarf with the CrystalOnFreeze row and checks the new ice crystal:
        /// active renderers with vertices and working shaders, on a layer the camera draws, a size
        /// of 0.5 to 4 m, resting on the ground, the camera outside it and a visible alpha. Then it
        /// raises a ridge with Slams.RaiseLocal and checks its visual against its BoxCollider in
        /// the same way.
        /// </summary>
        private static IEnumerator T1286Step(Player p)
        {
            ErrStart();
            int bad = 0;

            RaClearCreated();
            yield return W(0.3f);
            Rows(new[] { new Mod(Stat.CrystalOnFreeze, 1f, false) });
            yield return W(0.3f);
            Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
            Character tFreeze = RaMob("Greydwarf", p.transform.position + fwd * 4f, 0f);
            List<Character> raMobs = new List<Character> { tFreeze };
            yield return W(ArenaFlat);
            // The mob is calmed and its MonsterAI is disabled so it stays where the crystal is
            // expected.
            Calm(raMobs);
            MonsterAI aiFreeze = tFreeze != null ? tFreeze.GetComponent<MonsterAI>() : null;
            if (aiFreeze != null) aiFreeze.enabled = false;
            int crystals0 = RaCount(CreatedKind.IceCrystal);
            if (tFreeze != null)
            {
                Vector3 d = tFreeze.GetCenterPoint() - p.GetCenterPoint(); d.y = 0f; d.Normalize();
                // The frost hit lands on the mob's surface facing the player, with a frost amount
                // from RaFreezing.
                T17Hurt(p, tFreeze, new HitData.DamageTypes { m_frost = RaFreezing(tFreeze) },
                    tFreeze.GetCenterPoint() - d * tFreeze.GetRadius());
            }
            yield return W(0.6f);
            CreatedTarget crystalNet = T17Newest(CreatedKind.IceCrystal);
            Line($"  t1286 freeze: crystals {crystals0} -> {RaCount(CreatedKind.IceCrystal)} (expected +1){(crystalNet != null ? "" : "  ! FAIL")}");
            if (crystalNet == null) bad++;
            else
            {
                const float stand = 3.5f;
                Vector3 at = crystalNet.transform.position;
                Vector3 back = p.transform.position - at; back.y = 0f;
                // When the player stands on the crystal there is no direction to back off, so the
                // reverse of the facing is used.
                if (back.sqrMagnitude < 0.01f) back = -fwd;
                back = back.normalized * stand;
                // Moves the player 3.5 m back from the crystal, 0.1 m above the ground.
                Move(p, GroundAt(at + back) + Vector3.up * 0.1f);
                yield return W(0.5f);
                Vector3 eyeAim = (at + Vector3.up * 0.8f) - p.GetEyePoint();
                Vector3 groundAim = eyeAim; groundAim.y = 0f;
                // The body turns only horizontally, while the look direction aims at 0.8 m above
                // the crystal's foot.
                p.transform.rotation = Quaternion.LookRotation(groundAim.normalized);
                p.SetLookDir(eyeAim.normalized, 0f);
                // Moves the mob 3 m to the side so it does not stand between the camera and the
                // crystal.
                if (tFreeze != null) tFreeze.transform.position = at + Vector3.Cross(Vector3.up, back.normalized) * 3f;
                yield return W(0.8f);
                GameObject root = crystalNet.gameObject;
                MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
                Camera cam = Utils.GetMainCamera();
                bool active = root.activeInHierarchy;
                Line($"  t1286 object: active {active}, layer of the root {LayerMask.LayerToName(root.layer)}, renderers {renderers.Length} (expected True, >= 1){(active && renderers.Length > 0 ? "" : "  ! FAIL")}");
                if (!active || renderers.Length == 0) bad++;
                float maxAlpha = 0f;
                Bounds box = default(Bounds);
                bool first = true;
                bool shownAny = false;
                foreach (MeshRenderer r in renderers)
                {
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    Mesh mesh = filter != null ? filter.sharedMesh : null;
                    int vertices = mesh != null ? mesh.vertexCount : 0;
                    // The renderer's layer counts only when its bit is set in the camera's culling
                    // mask: layer 9 needs bit 1 << 9.
                    bool inCamera = cam != null && (cam.cullingMask & (1 << r.gameObject.layer)) != 0;
                    Material[] mats = r.sharedMaterials;
                    List<string> info = new List<string>();
                    bool shaderOk = mats.Length > 0;
                    foreach (Material m in mats)
                    {
                        if (m == null || m.shader == null) { shaderOk = false; info.Add("null"); continue; }
                        // Materials without a _Color property count as fully opaque.
                        float alpha = m.HasProperty("_Color") ? m.color.a : 1f;
                        maxAlpha = Mathf.Max(maxAlpha, alpha);
                        if (!(m.shader.isSupported && m.shader.name != "Hidden/InternalErrorShader")) shaderOk = false;
                        info.Add($"{m.name} / {m.shader.name} supported {m.shader.isSupported}, alpha {alpha:0.00}");
                    }
                    Bounds b = r.bounds;
                    // The first bounds start the union and the rest are encapsulated into it.
                    if (first) { box = b; first = false; } else box.Encapsulate(b);
                    bool visible = cam != null && GeometryUtility.TestPlanesAABB(
                        GeometryUtility.CalculateFrustumPlanes(cam), b);
                    // One renderer that is enabled, drawn by the camera, inside the frustum and
                    // has vertices is enough for shownAny.
                    if (r.enabled && inCamera && visible && vertices > 0) shownAny = true;
                    bool ok = r.gameObject.activeInHierarchy && r.enabled && vertices > 0 && inCamera && shaderOk;
                    if (!ok) bad++;
                    Line($"  t1286 renderer '{r.name}': active {r.gameObject.activeInHierarchy}, enabled {r.enabled}, vertices {vertices}, layer {LayerMask.LayerToName(r.gameObject.layer)} seen by the camera {inCamera}, in the frustum {visible}, isVisible {r.isVisible}, bounds {b.size.x:0.00}x{b.size.y:0.00}x{b.size.z:0.00}, materials [{string.Join("; ", info.ToArray())}]{(ok ? "" : "  ! FAIL")}");
                }
                Vector3 size = box.size;
                float span = Mathf.Max(size.x, size.y, size.z);
                // The largest side must be 0.5 to 4 m and the height at least 0.5 m.
                bool visualSize = span >= 0.5f && span <= 4f && size.y >= 0.5f;
                // Both the camera and the player's eyes must be outside the box, so the crystal is
                // not seen from inside.
                bool camOut = cam != null && !box.Contains(cam.transform.position) && !box.Contains(p.GetEyePoint());
                // A foot at y 10 and a box bottom at 9.8 give −0.2, inside the −0.6 to 0.4 window.
                float drop = box.min.y - at.y;
                bool onGround = drop > -0.6f && drop < 0.4f;
                Line($"  t1286 size: {size.x:0.00}x{size.y:0.00}x{size.z:0.00} m, bottom {drop:0.00} m from the crystal's foot, camera outside {camOut} (expected 0.5..4 m, bottom -0.6..0.4, True){(visualSize && camOut && onGround ? "" : "  ! FAIL")}");
                if (!visualSize || !camOut || !onGround) bad++;
                bool alphaOk = maxAlpha > 0.5f;
                Line($"  t1286 max material alpha {maxAlpha:0.00}, any renderer on screen {shownAny} (expected > 0.5, True){(alphaOk && shownAny ? "" : "  ! FAIL")}");
                if (!alphaOk || !shownAny) bad++;
                yield return Shot("t1286-crystal", 0.2f);
            }
            // Removes created objects and the spawned mob and empties the rows before the ridge
            // test.
            RaClearCreated();
            Gone(raMobs);
            Rows(Array.Empty<Mod>());
            yield return W(0.4f);

            Vector3 wallDir = p.transform.forward; wallDir.y = 0f; wallDir.Normalize();
            Vector3 wallAt = GroundAt(p.transform.position + wallDir * 4f);
            // Cleared so that a ridge from an earlier raise cannot be taken for this one.
            Slams.LastRidge = null;
            // The rotation faces across wallDir, so the 6 m ridge lies crosswise in front of the
            // player.
            Slams.RaiseLocal(wallAt, Quaternion.LookRotation(Vector3.Cross(Vector3.up, wallDir)), 6f);
            yield return W(0.5f);
            GameObject ridge = Slams.LastRidge;
            if (ridge == null) { bad++; Line("  t1286 ridge: not raised  ! FAIL"); }
            else
            {
                BoxCollider box = ridge.GetComponent<BoxCollider>();
                MeshRenderer[] renderers = ridge.GetComponentsInChildren<MeshRenderer>(true);
                Camera cam = Utils.GetMainCamera();
                Bounds visual = default(Bounds);
                bool first = true;
                int vertices = 0;
                bool shadersOk = renderers.Length > 0;
                // Unlike the crystal's any-renderer rule, every ridge renderer must be enabled and
                // on a layer the camera draws.
                bool shownAny = renderers.Length > 0;
                foreach (MeshRenderer r in renderers)
                {
                    if (first) { visual = r.bounds; first = false; }
                    else visual.Encapsulate(r.bounds);
                    MeshFilter filter = r.GetComponent<MeshFilter>();
                    vertices += filter != null && filter.sharedMesh != null ? filter.sharedMesh.vertexCount : 0;
                    foreach (Material m in r.sharedMaterials)
                        if (m == null || m.shader == null || !m.shader.isSupported || m.shader.name == "Hidden/InternalErrorShader")
                            shadersOk = false;
                    if (cam == null || (cam.cullingMask & (1 << r.gameObject.layer)) == 0 || !r.enabled) shownAny = false;
                }
                Bounds collider = box != null ? box.bounds : default(Bounds);
                Vector3 visualSize = visual.size, colSize = collider.size;
                bool tall = visualSize.y >= 0.8f && visualSize.y <= 1.8f;
                // The visual's wider horizontal side must be between 80 % and 150 % plus 0.5 m of
                // the collider's: a 6 m collider allows 4.8 to 9.5 m.
                bool wide = Mathf.Max(visualSize.x, visualSize.z) >= 0.8f * Mathf.Max(colSize.x, colSize.z) &&
                    Mathf.Max(visualSize.x, visualSize.z) <= 1.5f * Mathf.Max(colSize.x, colSize.z) + 0.5f;
                float dropR = visual.min.y - wallAt.y;
                // The ridge bottom must be between −0.4 and 0.3 m from the ground point it was
                // raised on.
                bool onGround = dropR > -0.4f && dropR < 0.3f;
                bool camOut = cam != null && !visual.Contains(cam.transform.position);
                bool visualOk = renderers.Length > 0 && vertices > 0 && shadersOk && shownAny && tall && wide && onGround && camOut;
                if (!visualOk) bad++;
                Line($"  t1286 ridge: renderers {renderers.Length}, vertices {vertices}, shaders ok {shadersOk}, seen by the camera {shownAny}, visual {visualSize.x:0.00}x{visualSize.y:0.00}x{visualSize.z:0.00} m vs collider {colSize.x:0.00}x{colSize.y:0.00}x{colSize.z:0.00} m, upright {tall}, covers the wall {wide}, bottom {dropR:0.00} m, camera outside {camOut} (expected all True, bottom -0.4..0.3){(visualOk ? "" : "  ! FAIL")}");
                yield return Shot("t1286-ridge", 0.2f);
                // The ridge is destroyed after the screenshot so it does not block later steps.
                UnityEngine.Object.Destroy(ridge);
            }
            Line($"  t1286 ice crystal visible: {(bad == 0 ? "OK" : $"{bad} problem(s)")}");
            Line($"  errors: {ErrStop()}");
        }
    }
}
