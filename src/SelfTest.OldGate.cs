/*
 * Two coroutine self-tests cover a gate prefab that is inscribed with a target portal. Gate2063
 * places wooden portals and gates and inscribes each gate onto one portal. After each wait it
 * checks that tags stay as set, that the gate's link and destination stay valid, and that portal
 * pairs are kept or freed in the expected cases. GateWire533 runs a routed travel request through
 * an inscribed gate, then demolishes the portal and the gate and checks that travel is refused.
 * Both tests pass a run struct by ref to their check helpers and print a summary line plus the
 * errors collected between ErrStart and ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Gate2063 passes this by ref to Place and Check, so the helpers and the coroutine share
        /// one tally, one list of spawned objects and one orientation.
        /// </summary>
        private struct InscribeRun
        {
            public Player p;
            /// <summary>
            /// The summary prints OK only while this is zero; otherwise it prints this number as
            /// the problem count.
            /// </summary>
            public int bad;
            /// <summary>
            /// At the end, each non-null entry with a valid ZNetView is claimed and destroyed.
            /// </summary>
            public List<GameObject> made;
            /// <summary>
            /// Returned by RcOpen; right is Cross(up, fwd), so it is horizontal and perpendicular
            /// to fwd.
            /// </summary>
            public Vector3 fwd;
            public Vector3 right;
            /// <summary>
            /// Set to zero before the first Place call.
            /// </summary>
            public int n;
        }

        /// <summary>
        /// GateWire533 passes this by ref to RequestTravel and Expect, so they share the tally and
        /// the gate's ZDO and TeleportWorld.
        /// </summary>
        private struct WireRun
        {
            public int bad;
            public ZDO gz;
            public TeleportWorld tw;
        }

        /// <summary>
        /// Each scenario places objects, waits 0.8 s, inscribes, waits through Settle and then
        /// checks. Nothing is removed until the cleanup loop at the end.
        /// </summary>
        private static IEnumerator Gate2063(Player p)
        {
            InscribeRun run = default(InscribeRun);
            run.p = p;
            ErrStart();
            run.bad = 0;
            run.made = new List<GameObject>();
            run.fwd = RcOpen(run.p, 16f);
            run.right = Vector3.Cross(Vector3.up, run.fwd);
            ZNetScene scene = ZNetScene.instance;
            GameObject wood = scene.GetPrefab("portal_wood");
            GameObject gate = scene.GetPrefab("PT_GoldlightGate");
            // If either prefab is missing, one failure is recorded and the test stops before
            // anything is placed.
            if (wood == null || gate == null) {
                Check(false, "prefabs", ref run);
                Clear(run.p);
                Line("  errors: " + ErrStop());
                yield break;
            }
            run.n = 0;
            // Range with int bounds excludes the upper bound, so the suffix runs from 10000 to
            // 99998. For example, 41234 gives target tag "a41234" and other tag "b41234".
            string tag = UnityEngine.Random.Range(10000, 99999).ToString();
            ZDO target = Place(wood, "a" + tag, ref run);
            ZDO other = Place(wood, "b" + tag, ref run);
            ZDO gateZdo = Place(gate, "", ref run);
            yield return RcWait(0.8f);
            GoldlightGate.Inscribe(gateZdo.m_uid, target.m_uid);
            yield return Settle();
            // Inscribing must not rewrite any tag; the gate's tag must stay empty.
            Check(TagOf(target) == "a" + tag && TagOf(other) == "b" + tag && TagOf(gateZdo) == "",
                "tags unchanged by inscribing: target '" + TagOf(target) + "', other '"
                + TagOf(other) + "', gate '" + TagOf(gateZdo) + "'", ref run);
            // The link and destination must be valid even though the gate and target share no tag.
            Check(GoldlightGate.LinkOf(gateZdo).Valid
                && GoldlightGate.CheckedDestination(gateZdo, false).Valid
                && TagOf(gateZdo) != TagOf(target),
                string.Format("link without a shared tag: link {0}, destination {1}",
                    GoldlightGate.LinkOf(gateZdo).Valid,
                    GoldlightGate.CheckedDestination(gateZdo, false).Valid), ref run);
            Check(PairOf(target).IsNone() && PairOf(other).IsNone() && GoldlightGate.LeadsBack(target),
                string.Format("no pair from the gate: target pair none {0}, other pair none {1}, target leads back {2}",
                    PairOf(target).IsNone(), PairOf(other).IsNone(), GoldlightGate.LeadsBack(target)), ref run);
            // After the rename, the link's Name must show the new tag "r" + tag.
            target.Set(ZDOVars.s_tag, "r" + tag);
            yield return Settle();
            Check(GoldlightGate.LinkOf(gateZdo).Valid && GoldlightGate.LinkOf(gateZdo).Name == "r" + tag
                && GoldlightGate.CheckedDestination(gateZdo, false).Valid,
                string.Format("target renamed: link {0}, name in snapshot '{1}', destination {2}",
                    GoldlightGate.LinkOf(gateZdo).Valid, GoldlightGate.LinkOf(gateZdo).Name,
                    GoldlightGate.CheckedDestination(gateZdo, false).Valid), ref run);
            // Two portals with the same tag are joined by ConnectPortals. Inscribing own1 must
            // keep that pair, leave own1 unbound and not make it lead back.
            ZDO own1 = Place(wood, "o" + tag, ref run);
            ZDO own2 = Place(wood, "o" + tag, ref run);
            ZDO gate2 = Place(gate, "", ref run);
            yield return RcWait(0.8f);
            Game.instance.ConnectPortals();
            yield return RcWait(0.4f);
            GoldlightGate.Inscribe(gate2.m_uid, own1.m_uid);
            yield return Settle();
            Check(PairOf(own1) == own2.m_uid && PairOf(own2) == own1.m_uid && !GoldlightGate.Bound(own1)
                && !GoldlightGate.LeadsBack(own1) && GoldlightGate.CheckedDestination(gate2, false).Valid,
                string.Format("own name keeps its pair: pair {0}/{1}, bound {2}, leads back {3}, gate works {4}",
                    PairOf(own1) == own2.m_uid, PairOf(own2) == own1.m_uid, GoldlightGate.Bound(own1),
                    GoldlightGate.LeadsBack(own1), GoldlightGate.CheckedDestination(gate2, false).Valid), ref run);
            // Once own2 takes another tag, own1 loses its pair and must lead back, while gate2
            // still works.
            own2.Set(ZDOVars.s_tag, "x" + tag);
            yield return Settle();
            Check(PairOf(own1).IsNone() && GoldlightGate.LeadsBack(own1)
                && GoldlightGate.CheckedDestination(gate2, false).Valid,
                string.Format("partner redirected elsewhere: own1 pair none {0}, leads back {1}, gate works {2}",
                    PairOf(own1).IsNone(), GoldlightGate.LeadsBack(own1),
                    GoldlightGate.CheckedDestination(gate2, false).Valid), ref run);
            // The gate shares the portals' tag here, and PairUp joins them after inscribing. The
            // expected repair leaves all three tags as set, binds old1, frees both partners and
            // keeps the way back valid.
            ZDO old1 = Place(wood, "s" + tag, ref run);
            ZDO old2 = Place(wood, "s" + tag, ref run);
            ZDO oldGate = Place(gate, "s" + tag, ref run);
            yield return RcWait(0.8f);
            GoldlightGate.Inscribe(oldGate.m_uid, old1.m_uid);
            PairUp(old1, old2);
            yield return Settle();
            Check(TagOf(old1) == "s" + tag && TagOf(old2) == "s" + tag && TagOf(oldGate) == "s" + tag,
                "old world: tags untouched '" + TagOf(old1) + "'/'" + TagOf(old2) + "'/'"
                + TagOf(oldGate) + "'", ref run);
            Check(GoldlightGate.Bound(old1) && GoldlightGate.LeadsBack(old1) && PairOf(old1) != old2.m_uid
                && PairOf(old2) != old1.m_uid && GoldlightGate.CheckedDestination(oldGate, false).Valid
                && GoldlightGate.CheckedDestination(old1, true).Valid,
                string.Format("old world repaired: bound {0}, leads back {1}, freed {2}/{3}, gate works {4}, way back {5}",
                    GoldlightGate.Bound(old1), GoldlightGate.LeadsBack(old1), PairOf(old1) != old2.m_uid,
                    PairOf(old2) != old1.m_uid, GoldlightGate.CheckedDestination(oldGate, false).Valid,
                    GoldlightGate.CheckedDestination(old1, true).Valid), ref run);
            // This repeats the repair case with empty tags, and bare1's tag must stay empty.
            ZDO bare1 = Place(wood, "", ref run);
            ZDO bare2 = Place(wood, "", ref run);
            ZDO bareGate = Place(gate, "", ref run);
            yield return RcWait(0.8f);
            GoldlightGate.Inscribe(bareGate.m_uid, bare1.m_uid);
            PairUp(bare1, bare2);
            yield return Settle();
            Check(GoldlightGate.Bound(bare1) && GoldlightGate.LeadsBack(bare1) && PairOf(bare1) != bare2.m_uid
                && PairOf(bare2) != bare1.m_uid && TagOf(bare1) == "",
                string.Format("unnamed target: bound {0}, leads back {1}, freed {2}/{3}",
                    GoldlightGate.Bound(bare1), GoldlightGate.LeadsBack(bare1),
                    PairOf(bare1) != bare2.m_uid, PairOf(bare2) != bare1.m_uid), ref run);
            // Ownership is claimed before Destroy; null entries and views that are no longer valid
            // are skipped.
            foreach (GameObject made in run.made) {
                if (made != null) {
                    ZNetView view = made.GetComponent<ZNetView>();
                    if (view != null && view.IsValid()) {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(made);
                    }
                }
            }
            Clear(run.p);
            Rows(Array.Empty<Mod>());
            Line("  gate2063: " + (run.bad == 0 ? "OK" : run.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// The teleport step polls for up to 35 s of real time, in 0.2 s steps. God mode and the
        /// arena move come first, and the portal is spawned 10 m forward and the gate 4 m right of
        /// the start position.
        /// </summary>
        private static IEnumerator GateWire533(Player p)
        {
            WireRun run = default(WireRun);
            ErrStart();
            run.bad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            yield return ToArena(p);
            Vector3 home = p.transform.position;
            GameObject portal = UnityEngine.Object.Instantiate<GameObject>(
                ZNetScene.instance.GetPrefab("portal_wood"), home + Vector3.forward * 10f, Quaternion.identity);
            GameObject gate = UnityEngine.Object.Instantiate<GameObject>(
                ZNetScene.instance.GetPrefab("PT_GoldlightGate"), home + Vector3.right * 4f, Quaternion.identity);
            // The ZDOs are read only after this wait.
            yield return W(0.6f);
            ZDO portalZdo = portal.GetComponent<ZNetView>().GetZDO();
            run.gz = gate.GetComponent<ZNetView>().GetZDO();
            run.tw = gate.GetComponent<TeleportWorld>();
            // The finally block runs when the iterator finishes or is disposed; it removes the
            // spawned objects and clears the player.
            try {
                GoldlightGate.Inscribe(run.gz.m_uid, portalZdo.m_uid);
                yield return W(0.4f);
                RequestTravel(ref run);
                yield return W(0.4f);
                float t0 = Time.realtimeSinceStartup;
                while (p.IsTeleporting() && Time.realtimeSinceStartup - t0 < 35f) {
                    yield return W(0.2f);
                }
                // Success means the teleport has ended with the player within 5 m of the portal in
                // the XZ plane.
                Expect(!p.IsTeleporting()
                    && Utils.DistanceXZ(p.transform.position, portal.transform.position) < 5f,
                    "t1807 routed request/response validates live portal and completes native teleport", ref run);
                // The player goes back home and the test waits for that teleport to end before the
                // portal is demolished.
                p.TeleportTo(home, Quaternion.identity, true);
                yield return W(0.4f);
                t0 = Time.realtimeSinceStartup;
                while (p.IsTeleporting() && Time.realtimeSinceStartup - t0 < 35f) {
                    yield return W(0.2f);
                }
                ZNetScene.instance.Destroy(portal);
                yield return W(0.2f);
                // A refused request must leave the player within 1 m of this point, not
                // teleporting, and the gate's link invalid.
                Vector3 before = p.transform.position;
                RequestTravel(ref run);
                yield return W(0.4f);
                Expect(!p.IsTeleporting() && Utils.DistanceXZ(p.transform.position, before) < 1f
                    && !GoldlightGate.LinkOf(run.gz).Valid,
                    "t1807 routed request rejects demolished portal without starting teleport", ref run);
                // A new portal 5 m forward is inscribed so that it gets a return link through
                // BackOf.
                GameObject plain = UnityEngine.Object.Instantiate<GameObject>(
                    ZNetScene.instance.GetPrefab("portal_wood"), home + Vector3.forward * 5f, Quaternion.identity);
                yield return W(0.4f);
                ZDO plainZdo = plain.GetComponent<ZNetView>().GetZDO();
                GoldlightGate.Inscribe(run.gz.m_uid, plainZdo.m_uid);
                yield return W(0.5f);
                Expect(GoldlightGate.BackOf(plainZdo).Valid,
                    "t1807 ordinary portal has inscribed return link", ref run);
                ZNetScene.instance.Destroy(gate);
                yield return W(0.2f);
                // With the gate gone, both the return destination and BackOf must be invalid right
                // away.
                Expect(!GoldlightGate.CheckedDestination(plainZdo, true).Valid && !GoldlightGate.BackOf(plainZdo).Valid,
                    "t1807 demolished inscription gate also invalidates return travel immediately", ref run);
                ZNetScene.instance.Destroy(plain);
            } finally {
                // Unity's overloaded == treats destroyed objects as null, so objects the test
                // already removed are skipped here.
                if (portal != null) { ZNetScene.instance.Destroy(portal); }
                if (gate != null) { ZNetScene.instance.Destroy(gate); }
                Clear(p);
                Rows(Array.Empty<Mod>());
            }
            // Prints OK or the problem count, then the collected errors.
            Line("  gatewire533: " + (run.bad == 0 ? "OK" : run.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
