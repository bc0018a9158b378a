/*
 * Two coroutine self-tests run in game time and yield waits between steps. Each one brackets its
 * work with ErrStart and ErrStop and keeps a failure count that its closing summary line reports,
 * zero meaning OK. RegrowNetStep needs a second client that answers the HmNet commands. It spawns
 * a bush that this client owns and has the peer pick it. It then checks that the picked timestamp
 * was moved back by the peer's regrowth speed. Reload1102Step drives a crossbow through manual
 * reloads by calling CrossbowMagazine test hooks and reading the head of the player's action
 * queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The reply of client B to an HmNet command, read as "key=value" fields.
        private sealed class NetReply
        {
            public string sB;

            // The number after "key=", or -1 when the reply has no such field.
            internal float Num(string key)
            {
                foreach (string f in (sB ?? "").Split(' '))
                    if (f.StartsWith(key + "=") && float.TryParse(f.Substring(key.Length + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)) return v;
                return -1f;
            }
        }

        private struct ReloadTally { public int bad; }

        private static void Jj(bool ok, string s, ref ReloadTally tally)
        {
            if (!ok) tally.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        private static IEnumerator RegrowNetStep(Player p)
        {
            var reply = new NetReply();
            ErrStart();
            acBad = 0;

            HmNetRegister();
            hmNetPeer = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);

            GameObject bush = null;
            reply.sB = "";
            try
            {
                float waited = 0;
                // The loop keeps waiting while no peer has answered or the last word from it is
                // more than 5 s old, polling every 0.5 s for at most 180 s.
                while (waited < 180 && (hmNetPeer == 0 || Time.time - hmNetHeard > 5))
                {
                    yield return W(0.5f);
                    waited += 0.5f;
                }
                Ac(hmNetPeer != 0, "client B answers: " + hmNetName + " player " + hmNetPid + " at " + hmNetAt.ToString("0"));
                // The yield break leaves from inside the try, so the finally still removes nothing
                // and clears the player. The summary line is written here first, and the "done"
                // command below never runs.
                if (hmNetPeer == 0)
                 { Line("  netregrow: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop()); yield break; }
                // When the player is more than 6 m from the peer, it is moved to 3 m beside it.
                // After the teleport, p is read again from Player.m_localPlayer and used from then
                // on.
                if (Vector3.Distance(p.transform.position, hmNetAt) > 6)
                 { p.TeleportTo(hmNetAt + Vector3.right * 3f + Vector3.up * 0.5f, Quaternion.identity, true);
                   yield return Until(() => !Player.m_localPlayer.IsTeleporting(), 30); yield return W(2); p = Player.m_localPlayer; }

                Rows();
                // The bush is instantiated on this client, so this client's view owns it, which
                // the check below confirms before the peer acts.
                bush = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("RaspberryBush"), p.transform.position + Vector3.right * 1.5f, Quaternion.identity);
                yield return W(3);

                Pickable pk = bush.GetComponent<Pickable>();
                ZDO zdo = pk.m_nview.GetZDO();
                Ac(pk.m_nview.IsOwner() && !zdo.GetBool(ZDOVars.s_picked), "A owns the fresh bush " + zdo.m_uid);

                // The command carries both parts of the bush's ZDO uid so the peer can find the
                // same object. The reply text is stored in reply.sB, and Num reads the fields from
                // it.
                yield return HmNetCmd("regrow " + zdo.m_uid.UserID + " " + zdo.m_uid.ID, s => reply.sB = s, 30f);
                yield return W(1);
                float speed = reply.Num("speed"), respawn = reply.Num("respawn");
                // Expected shift is respawn × (1 − 1/speed). For example, speed 2 and respawn 300
                // give 150. At speed 1 or below it is 0, so the check at the end fails because it
                // needs expected above 1.
                double expected = speed > 1 ? respawn * (1 - 1.0 / speed) : 0;
                // At 100 ns per tick, 600,000,000 ticks is one minute, so movedBack is the minutes
                // between now and the stored picked time. A match is accepted within one minute of
                // expected.
                double movedBack = (ZNet.instance.GetTime().Ticks - zdo.GetLong(ZDOVars.s_pickedTime)) / 600000000.0;
                // The check passes only if the peer reports owner 0 and the bush is picked while
                // this client still owns it.
                Ac(reply.Num("owner") == 0 && zdo.GetBool(ZDOVars.s_picked) && pk.m_nview.IsOwner(),
                    "B picked a bush it does not own: " + reply.sB
                    + "; A still owns it, picked " + zdo.GetBool(ZDOVars.s_picked));
                Line("  info A received " + Farming.Regrowth.Received + " regrowth call(s), last: " + Farming.Regrowth.Last);
                Ac(expected > 1 && Math.Abs(movedBack - expected) < 1, "the owner moved the picked stamp by B's speed: "
                    + movedBack.ToString("0.#") + " min back (expected " + expected.ToString("0.#") + "; before the fix it stayed at 0)");
            }
            finally
            {
                // Cleanup runs on every exit, including the early break when no peer answers.
                if (bush != null) ZNetScene.instance.Destroy(bush);
                Clear(p);
            }

            // The peer is only told "done" when one actually answered.
            if (hmNetPeer != 0)
             { yield return HmNetCmd("done", s => { }, 10); }
            Line("  netregrow: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        private static IEnumerator Reload1102Step(Player p)
        {
            var tally = new ReloadTally();
            ErrStart();
            // tally.bad is what the closing summary line reports.
            tally.bad = 0;

            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            Clear(p);
            Rows();
            // Emptying the action queue keeps a left-over action from being read as the reload
            // under test.
            p.m_actionQueue.Clear();
            yield return W(ArenaBumpsMax);
            yield return ToArena(p);

            // the crossbow under test goes in first, with its own iron bolts
            ItemDrop.ItemData xb = Give(p, "CrossbowArbalest");
            p.GetInventory().AddItem("BoltIron", 100, 1, 0, 0, "", false, false);

            yield return Wield(p, xb, 4f);
            yield return RlWaitLoaded(p, 10);
            yield return RlIdle(p, "after equip");
            // full is the magazine count after equip and is the target every later refill is
            // measured against.
            int full = CrossbowMagazine.Remaining(xb);
            Jj(p.IsWeaponLoaded() && full >= 1, "crossbow loads on equip: loaded " + p.IsWeaponLoaded()
                + ", magazine " + full + " (want True, >= 1)", ref tally);

            // part-empty: the reload must let one bolt roll in
            int size = Mathf.Max(2, full);
            // The magazine is set to one bolt in a capacity of at least two, so R has exactly one
            // fill to perform. Rolls is counted before and after to prove that.
            CrossbowMagazine.TestWrite(xb, 1, size, "BoltIron");
            yield return W(0.2f);
            int f0 = CrossbowMagazine.Rolls;
            yield return RlIdle(p, "before R");
            yield return RlPress(p);
            Player.MinorActionData reload = RlHead(p);
            Jj(reload != null && !p.IsWeaponLoaded(), "R with a part-empty magazine: reload queued " + (reload != null)
                + ", weapon unloaded " + !p.IsWeaponLoaded()
                + " (want True, True; refusal «" + (CrossbowMagazine.LastManualBlock ?? AgNone)
                + "», state " + RlBusy(p) + ")", ref tally);
            // A missing reload gives duration 0, so the duration check fails instead of throwing.
            float duration = reload != null ? reload.m_duration : 0;
            float loadingTime = xb.GetWeaponLoadingTime();
            Jj(reload != null && Mathf.Abs(duration - loadingTime) < 0.01f,
                "reload duration " + duration.ToString("0.00") + "s (want the crossbow's loading time "
                + loadingTime.ToString("0.00") + "s)", ref tally);
            float started = Time.time;
            yield return RlWaitLoaded(p, duration + 3);
            float took = Time.time - started;
            // A single reload should finish roughly in its duration plus ArenaBumpsMax, which is
            // what the message reports as the wanted time.
            Jj(p.IsWeaponLoaded() && CrossbowMagazine.Remaining(xb) == full && CrossbowMagazine.Rolls == f0 + 1,
                "R reload completes: loaded " + p.IsWeaponLoaded() + ", magazine " + CrossbowMagazine.Remaining(xb)
                + " (want " + full + "), fills " + (CrossbowMagazine.Rolls - f0) + " (want 1), took "
                + took.ToString("0.00") + "s (want ~" + (duration + ArenaBumpsMax).ToString("0.00") + ")", ref tally);

            // full magazine: a stray R must not start a reload
            yield return RlIdle(p, "before R on a full magazine");
            yield return RlPress(p);
            // A full magazine must leave the queue head empty and record "magazine full" as the
            // refusal reason.
            Jj(RlHead(p) == null && CrossbowMagazine.LastManualBlock == "magazine full",
                "R with a full magazine: reload queued " + (RlHead(p) != null)
                + ", refusal «" + CrossbowMagazine.LastManualBlock + "» (want False, «magazine full»)", ref tally);

            // R pressed mid-shot must reload once the shot is over
            CrossbowMagazine.TestWrite(xb, 3, Mathf.Max(4, full), "BoltIron");
            // The attack is started before TestPress is set, so the press lands while the shot is
            // running. Each frame for up to 2.5 s, the loop then looks for a reload at the queue
            // head.
            p.StartAttack(null, false);
            yield return W(0.05f);
            bool inAttack = p.InAttack();
            CrossbowMagazine.TestPress = true;
            float pressedAt = Time.time;
            Player.MinorActionData queued = null;
            while (Time.time - pressedAt < 2.5f && (queued = RlHead(p)) == null)
                yield return null;
            Jj(queued != null, "R pressed during a shot (in attack " + inAttack + "): reload started after "
                + (Time.time - pressedAt).ToString("0.00") + "s (want within " + Tunables.Of("reload.key-buffer").ToString("0.0")
                + "s; last refusal «" + (CrossbowMagazine.LastManualBlock ?? AgNone) + "»)", ref tally);
            yield return RlWaitLoaded(p, 10);

            // rolling through a reload must not restart it
            CrossbowMagazine.TestWrite(xb, 1, size, "BoltIron");
            yield return RlIdle(p, "before the roll test");
            yield return RlPress(p);
            Player.MinorActionData rollReload = RlHead(p);
            if (rollReload == null)
             { Jj(false, "roll test: no reload to roll in (refusal «"
                    + CrossbowMagazine.LastManualBlock + "»)", ref tally); }
            else
            {
                // The wait ends when the reload is half done or when it leaves the head of the
                // queue, whichever comes first.
                float half = rollReload.m_duration * 0.5f;
                while (rollReload.m_time < half && RlHead(p) == rollReload) yield return null;
                float progress = rollReload.m_time;
                int rollsBefore = CrossbowMagazine.Rolls;
                // Dodge is reached through reflection with AccessTools and invoked on the player.
                var dodge = HarmonyLib.AccessTools.Method(typeof(Player), "Dodge");
                dodge.Invoke(p, new object[] { -Fw(p) });
                float dodgeStart = Time.time;
                bool dodged = false;
                // For up to one second the loop notes whether a dodge was seen. It stops early
                // once the head action changes after the dodge.
                while (Time.time - dodgeStart < 1f)
                {
                    if (p.InDodge()) dodged = true;
                    if (dodged && RlHead(p) != rollReload) break;
                    yield return null;
                }
                Player.MinorActionData after = RlHead(p);
                Jj(dodged, "the roll happened: in dodge " + dodged + " (want True)", ref tally);
                // Progress that is the same or higher after the roll shows the same reload went on
                // rather than starting over.
                Jj(after == rollReload && after.m_time >= progress, "roll mid-reload: same reload kept " + (after == rollReload)
                    + ", progress " + progress.ToString("0.00") + "s -> " + (after != null ? after.m_time : -1).ToString("0.00")
                    + "s of " + rollReload.m_duration.ToString("0.00") + "s (want same action, not reset)", ref tally);
                yield return RlWaitLoaded(p, rollReload.m_duration + 3);
                yield return W(0.5f);
                // An empty queue head after completion shows the rolled-through reload did not
                // queue a second one.
                Jj(p.IsWeaponLoaded() && CrossbowMagazine.Rolls == rollsBefore + 1 && RlHead(p) == null,
                    "the rolled-through reload completes once: loaded " + p.IsWeaponLoaded() + ", fills "
                    + (CrossbowMagazine.Rolls - rollsBefore) + " (want 1), another reload queued " + (RlHead(p) != null)
                    + " (want False)", ref tally);
            }

            Rows();
            yield return W(ArenaBumpsMax);

            // Faster Reloads on crossbows shortens the manual reload too
            float baseTime = xb.GetWeaponLoadingTime();
            // A 50% increased reload speed on crossbows should divide the loading time by 1.5. For
            // example, 3 s becomes 2 s, checked within LumClipMax for both the weapon and the
            // queued reload.
            Rows(new Mod(Stat.ReloadSpeedPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Crossbows } });
            yield return W(ArenaBumpsMax);
            float fastTime = xb.GetWeaponLoadingTime();
            CrossbowMagazine.TestWrite(xb, 1, size, "BoltIron");
            yield return RlIdle(p, "before the speed test");
            yield return RlPress(p);
            Player.MinorActionData fastReload = RlHead(p);
            float queuedTime = fastReload != null ? fastReload.m_duration : 0;
            Jj(Mathf.Abs(fastTime - baseTime / 1.5f) < LumClipMax && Mathf.Abs(queuedTime - fastTime) < LumClipMax,
                "+50% crossbow reload speed: loading time " + baseTime.ToString("0.00") + "s -> "
                + fastTime.ToString("0.00") + "s (want " + (baseTime / 1.5f).ToString("0.00")
                + "s), the queued reload " + queuedTime.ToString("0.00") + "s (want the same)", ref tally);
            float fastStart = Time.time;
            yield return RlWaitLoaded(p, baseTime + 3);
            // The bound is baseTime × 0.85 + 0.4. For a 3 s base that is 2.95 s, so a reload at
            // the base speed fails while a 2 s reload passes.
            Jj(p.IsWeaponLoaded() && Time.time - fastStart < baseTime * 0.85f + 0.4f,
                "the faster reload finishes in " + (Time.time - fastStart).ToString("0.00") + "s (want ~"
                + fastTime.ToString("0.00") + "s, base " + baseTime.ToString("0.00") + "s)", ref tally);

            // Modifiers, inventory and queued actions are reset so later steps start clean.
            Rows();
            Clear(p);
            p.m_actionQueue.Clear();
            Line("  reload1102: " + (tally.bad == 0 ? "OK" : tally.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
