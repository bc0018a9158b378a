/*
 * Runs a scripted coroutine test of the crossbow magazine on a live player, plus two camera
 * patches that can frame the player during such runs. The test equips a crossbow and bolts, swaps
 * the active mod rows with Rows between phases, and waits on game time with W between actions so
 * reloads, attacks and dodges can finish. Each Check adds to a shared problem count that is logged
 * at the end alongside the text returned by ErrStop. Both camera classes postfix
 * GameCamera.LateUpdate and overwrite the camera pose only while their static On flag is set.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Crossbow magazine mod tests.
        private static IEnumerator Xbow1024Step(Player p)
        {
            // ErrStart is paired with the ErrStop call at the end, whose result is logged as this
            // test's errors.
            ErrStart();
            var bad = 0;
            Clear(p);
            var xbow = Give(p, "CrossbowArbalest");
            var bolts = Give(p, "BoltIron");
            // 100 bolts keep inventory ammo from limiting any reload; the stack is counted again
            // later to prove dodge reloads spend none.
            bolts.m_stack = 100;
            var flatStamina = new Mod(Stat.MaxStaminaFlat, 500f, false) { Form = Form.Flat };
            var extra = new Mod(Stat.ExtraProjectiles, 2f, false) { Form = Form.Flat };
            // This reload row is limited to crossbows and gated on the Dodge trigger, so later
            // phases turn dodge reloading on and off by including or dropping it.
            var reload = new Mod(Stat.Reload, 1f, false)
            {
                Overs = new[] { Subject.Crossbows },
                Gates = new[] { Gate.On(Trigger.Dodge) },
            };
            Rows(flatStamina, extra, reload);
            yield return Wield(p, xbow);
            yield return W(0.5f);
            p.SetWeaponLoaded(xbow);
            var baseBoltCount = p.GetInventory().CountItems(bolts.m_shared.m_name);
            Check(CrossbowMagazine.Remaining(xbow) == 3 && CrossbowMagazine.ShotPosition(xbow) == HitTag.FirstLoadedShot,
                "new magazine starts with first-shot tag, 3 bolts", ref bad);
            // The queue is emptied first so the Any check below only sees a reload queued by
            // DodgeReload.
            p.m_actionQueue.Clear();
            // A dodge event is recorded before the call, matching the Dodge gate on the reload
            // row.
            Events.Mark(Trigger.Dodge);
            var accepted = CrossbowMagazine.DodgeReload(p);
            Check(accepted && System.Linq.Enumerable.Any(p.m_actionQueue, q => q.m_type == Player.MinorActionData.ActionType.Reload),
                "dodge ability queues real reload of full magazine: " + CrossbowMagazine.LastDodgeReloadBlock, ref bad);
            // Polls until the weapon reports loaded, capped at 80 steps of W(0.1f), topping up
            // stamina each step so stamina never stalls the reload.
            for (var waited = 0f; waited < 8f && !p.IsWeaponLoaded(); waited += 0.1f)
            {
                p.AddStamina(999f);
                yield return W(0.1f);
            }
            Check(p.IsWeaponLoaded() && CrossbowMagazine.Remaining(xbow) == 3 && p.GetInventory().CountItems(bolts.m_shared.m_name) == baseBoltCount,
                "reload completes, refills 3 without spending inventory bolts", ref bad);
            // A real dodge is used here instead of calling DodgeReload directly; either a queued
            // reload or an already-loaded weapon within 0.35 counts as success.
            p.Dodge(p.transform.forward);
            yield return W(0.35f);
            Check(Events.Since(Trigger.Dodge) < 0.5f
                && (System.Linq.Enumerable.Any(p.m_actionQueue, q => q.m_type == Player.MinorActionData.ActionType.Reload) || p.IsWeaponLoaded()),
                "real native dodge invokes reload mastery", ref bad);
            // Waits for both the reload and the dodge to end, so the attack loop below does not
            // start mid-dodge.
            for (var waited = 0f; waited < 8f && (!p.IsWeaponLoaded() || p.InDodge()); waited += 0.1f)
            {
                p.AddStamina(999f);
                yield return W(0.1f);
            }
            // A refund chance of 1 on shooting makes the next shot a saved bolt: one shot is
            // counted as used while the magazine still reports 3 remaining.
            Rows(flatStamina, extra, reload, new Mod(Stat.RefundChance, 1f, false) { Overs = new[] { Subject.Shooting } });
            yield return W(0.2f);
            var baseShots = CrossbowMagazine.ShotsFired;
            CrossbowMagazine.TestResetTiming(xbow);
            // Attacks repeatedly until ShotsFired moves past its baseline, giving up once the
            // summed LumClipMax steps reach 4.
            for (var waited = 0f; waited < 4f && CrossbowMagazine.ShotsFired == baseShots; waited += LumClipMax)
            {
                p.AddStamina(999f);
                p.StartAttack(null, false);
                yield return W(LumClipMax);
            }
            Check(CrossbowMagazine.ShotsFired == baseShots + 1 && CrossbowMagazine.Remaining(xbow) == 3 && CrossbowMagazine.ShotsUsed(xbow) == 1,
                "saved bolt commits one shot and leaves 3 loaded", ref bad);
            // The first-shot tag must clear after the first shot even though the bolt was
            // refunded.
            Check((CrossbowMagazine.ShotPosition(xbow) & HitTag.FirstLoadedShot) == 0,
                "saved first shot does not retain first-shot bonus", ref bad);
            Check(AmmoVariety.BoltCount >= 1, "recent bolt source counts actual fired bolt", ref bad);
            var shotTime = Time.time;
            // Waits until GbClear or 3.25 of game time has passed since the shot; the failure
            // message reports the elapsed time to help tell a slow expiry from a stuck count.
            for (var waited = 0f; waited < GbClear && Time.time - shotTime < 3.25f; waited += 0.1f)
                yield return W(0.1f);
            Check(AmmoVariety.BoltCount == 0,
                "recent bolts expire: game dt=" + (Time.time - shotTime) + ", remaining=" + AmmoVariety.BoltCount, ref bad);
            // The row swap below waits for the current attack to finish.
            while (p.InAttack())
                yield return W(0.1f);
            // Dropping the extra-projectile row leaves a one-bolt magazine, as the Remaining == 1
            // check expects, and the ReloadStart-gated instant-action chance of 1 lets the dodge
            // reload finish within one ArenaBumpsMax wait.
            Rows(flatStamina, reload, new Mod(Stat.InstantActionChance, 1f, false)
            {
                Overs = new[] { Subject.Crossbows },
                Gates = new[] { Gate.On(Trigger.ReloadStart) },
            });
            yield return W(ArenaBumpsMax);
            p.m_actionQueue.Clear();
            Events.Mark(Trigger.Dodge);
            accepted = CrossbowMagazine.DodgeReload(p);
            yield return W(ArenaBumpsMax);
            Check(accepted && p.IsWeaponLoaded() && CrossbowMagazine.Remaining(xbow) == 1,
                "dodge reload uses normal instant-reload chance: " + CrossbowMagazine.LastDodgeReloadBlock, ref bad);
            // With one bolt, that shot carries both position tags at once.
            Check(CrossbowMagazine.ShotPosition(xbow) == (HitTag.FirstLoadedShot | HitTag.LastLoadedShot),
                "one-bolt magazine is both first and last", ref bad);
            var evadeStats = new StatSet();
            evadeStats.AddAll(new[] { new Mod(Stat.CostPct, -0.1f, false) { Overs = new[] { Subject.Evade } } });
            // The evade cost with a -0.1 CostPct row is compared against the unmodified cost
            // scaled by LumShare.
            Check(Mathf.Abs(Evasion.StaminaCost(p, evadeStats) - Evasion.StaminaCost(p, null) * LumShare) < 0.001f,
                "registered evade-cost chip reduces the actual stamina-cost calculation", ref bad);
            var profile = WeaponAffixes.For(xbow, true, false, null);
            var critStats = new StatSet();
            critStats.AddAll(new[]
            {
                new Mod(Stat.CritChance, 0.4f, false) { Form = Form.Inc, Overs = new[] { Subject.Crossbows, Subject.FirstLoadedShot } },
            });
            var plainShot = HitContext.Of(profile, HitSource.Attack, false, true, false, HitTag.None);
            var firstShot = HitContext.Of(profile, HitSource.Attack, false, true, false, HitTag.FirstLoadedShot);
            // plainShot and firstShot differ only in their HitTag, so any crit difference comes
            // from the FirstLoadedShot subject on the 0.4 Inc row.
            var baseCrit = CriticalHits.Weapon(profile, critStats, Subjects.None, false, null, plainShot);
            // A 0.4 increase must scale the plain chance by exactly 1.4; applying it twice would
            // give 1.96.
            Check(Mathf.Abs(CriticalHits.Weapon(profile, critStats, Subjects.None, false, null, firstShot) - baseCrit * 1.4f) < 0.0001f,
                "first-shot crit chance uses existing crit formula exactly once", ref bad);
            var critDamageStats = new StatSet();
            critDamageStats.AddAll(new[]
            {
                new Mod(Stat.CritDamagePct, 0.2f, false) { Form = Form.Flat, Overs = new[] { Subject.Crossbows } },
                new Mod(Stat.CritDamagePct, 0.4f, false) { Form = Form.Inc, Overs = new[] { Subject.Crossbows, Subject.LastLoadedShot } },
            });
            var lastShot = HitContext.Of(profile, HitSource.Attack, false, true, false, HitTag.LastLoadedShot);
            // Worked numbers: last shot gives (0.5 + 0.2) x 1.4 = 0.98, so 1.5 + 0.98 = 1.98; a
            // plain shot gets only the flat 0.2, so 0.5 + 0.2 = 0.7 and 1.5 + 0.7 = 1.7.
            Check(Mathf.Abs(1.5f + CriticalHits.MagazineCritBonus(critDamageStats, lastShot, 0.2f) - 1.98f) < 0.0001f
                && Mathf.Abs(1.5f + CriticalHits.MagazineCritBonus(critDamageStats, plainShot, 0.2f) - 1.7f) < 0.0001f,
                "last-shot critical damage: (50% base + 20pp) x 1.4; ordinary attacks unchanged", ref bad);
            Check(!plainShot.Fits(Subject.FirstLoadedShot) && firstShot.Fits(Subject.FirstLoadedShot),
                "shot-position chips cannot leak to ordinary attacks", ref bad);
            // Keystone rows: LoadedBolts doubles the three-bolt magazine to 6, and the -0.6
            // DamagePct row is expected to give a multiplier of 1 - 0.6 = 0.4.
            Rows(flatStamina, extra, new Mod(Stat.LoadedBolts, 1f, true), new Mod(Stat.FireRatePct, ArenaBumpsMax, true),
                new Mod(Stat.DamagePct, -0.6f, true) { Overs = new[] { Subject.Crossbows } });
            yield return W(ArenaBumpsMax);
            // FireRate times BaseInterval isolates the multiplier, which must be 1.3.
            Check(CrossbowMagazine.Capacity(xbow, Progress.Current.Stats, false, out _) == 6
                && Mathf.Abs(CrossbowMagazine.FireRate(xbow, Progress.Current.Stats) * CrossbowMagazine.BaseInterval(xbow) - 1.3f) < 0.001f,
                "keystone doubles magazine and multiplies fire rate by 1.3", ref bad);
            Check(Mathf.Abs(Progress.Current.Stats.MulOf(Stat.DamagePct, Subjects.Of(new[] { Subject.Crossbows })) - 0.4f) < 0.0001f,
                "keystone damage price is x0.4", ref bad);
            // With only the stamina row active, the dodge-gated reload row is gone and DodgeReload
            // must refuse.
            Rows(flatStamina);
            yield return W(0.2f);
            Check(!CrossbowMagazine.DodgeReload(p), "without mastery dodge cannot force reload", ref bad);
            // Restores the base rows and a loaded weapon so the screenshot shows a full magazine.
            Rows(flatStamina, extra, reload);
            p.m_actionQueue.Clear();
            p.SetWeaponLoaded(xbow);
            yield return W(0.5f);
            UnityEngine.ScreenCapture.CaptureScreenshot(ntBase + "-magazine.png");
            yield return W(1f);
            p.UnequipItem(xbow, false);
            Clear(p);
            // Rows with no arguments clears every active row so later steps start unmodified.
            Rows();
            Line("  xbow1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Fixed over-the-shoulder framing of Player, aimed toward Focus when one is set.
        /// </summary>
        private static class ArenaShowcase
        {
            /// <summary>
            /// Player, Focus and Forward are read every frame while On is true.
            /// </summary>
            public static bool On;
            public static Player Player;
            public static Character Focus;
            public static Vector3 Forward;

            [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
            private static class Place
            {
                /// <summary>
                /// Returning true lets Harmony apply this postfix.
                /// </summary>
                static bool Prepare() { return true; }
                static void Postfix(GameCamera __instance)
                {
                    // The cast to Object uses Unity's null check, which also treats a destroyed
                    // player as null.
                    if (!On || (Object)Player == null) return;
                    var fwd = Forward;
                    fwd.y = 0;
                    // A flat or zero Forward falls back to the player's facing so Normalize and
                    // the right vector stay valid.
                    if (fwd.sqrMagnitude < 1e-4f) fwd = Player.transform.forward;
                    fwd.Normalize();
                    // Cross(up, fwd) gives the horizontal right-hand direction in Unity's
                    // left-handed coordinates.
                    var right = Vector3.Cross(Vector3.up, fwd);
                    // With a Focus, the camera aims at the midpoint between player and target;
                    // otherwise it aims at a point ArenaFlat ahead of the player.
                    var look = (Object)Focus != null
                        ? (Player.transform.position + Focus.transform.position) * 0.5f
                        : Player.transform.position + fwd * ArenaFlat;
                    look += Vector3.up * 1.0f;
                    // The camera sits 1.4 behind the player, 2.8 to the right and 1.7 up.
                    var at = Player.transform.position - fwd * 1.4f + right * 2.8f + Vector3.up * 1.7f;
                    __instance.transform.position = at;
                    __instance.transform.rotation = Quaternion.LookRotation(look - at);
                }
            }
        }

        /// <summary>
        /// Places the camera at At looking at Look, or in Shoulder mode computes both from Who and
        /// Ragn each frame.
        /// </summary>
        private static class RagnCam
        {
            public static bool On, Shoulder;
            public static Vector3 At, Look;
            public static Player Who;
            public static Transform Ragn;
            [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
            private static class Place
            {
                /// <summary>
                /// Returning false makes Harmony skip this patch, so this postfix is not applied.
                /// </summary>
                static bool Prepare() { return false; }
                static void Postfix(GameCamera __instance)
                {
                    if (!On) return;
                    var at = At;
                    var look = Look;
                    if (Shoulder && (Object)Who != null && (Object)Ragn != null)
                    {
                        var toBoss = Ragn.position - Who.transform.position;
                        toBoss.y = 0f;
                        // Near-coincident positions fall back to the player's facing to avoid
                        // normalizing a near-zero vector.
                        if (toBoss.sqrMagnitude < 0.01f) toBoss = Who.transform.forward;
                        toBoss.Normalize();
                        var right = Vector3.Cross(Vector3.up, toBoss);
                        var dist = Vector3.Distance(Who.transform.position, Ragn.position);
                        // Below 4.5 apart, the camera moves closer: for example, at a distance of
                        // 3 it sits 1.0 back, 0.55 right and 2.0 up, versus 1.9, 0.75 and 2.1
                        // farther out.
                        var back = dist < 4.5f ? 1.0f : 1.9f;
                        var height = dist < 4.5f ? 2.0f : 2.1f;
                        var side = dist < 4.5f ? 0.55f : 0.75f;
                        at = Who.transform.position - toBoss * back + right * side + Vector3.up * height;
                        // The aim point is weighted 75% toward Ragn (raised by 0.8 x RagnK) and
                        // 25% toward Who (raised by ArenaFlat).
                        look = (Ragn.position + Vector3.up * 0.8f * RagnK) * 0.75f
                            + (Who.transform.position + Vector3.up * ArenaFlat) * 0.25f;
                    }
                    __instance.transform.position = at;
                    __instance.transform.rotation = Quaternion.LookRotation(look - at);
                }
            }
        }

    }
}
