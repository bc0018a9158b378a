/*
 * Two coroutine self-tests build portals and gates near the player, inscribe a gate onto a portal
 * through GoldlightGate, and then check tags, pairs, links and return routes after each change.
 * Every check goes through Expect or ExpectWire with a state record passed by ref. The closing
 * lines print that record's bad count as OK or as a number of problems, along with the count from
 * ErrStart to ErrStop. The first test ends by destroying every object listed in s.made. The second
 * keeps its objects in locals and removes them in a finally block, because demolishing them
 * partway through is part of what it checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Gate inscription against ordinary portals:
        // - Inscribing leaves every tag as it was and links the gate without
        //   a shared tag; renaming the target only refreshes the gate's
        //   snapshot.
        // - A target that keeps its own pair is not bound to the gate.
        // - An old world whose target is still paired by tag is repaired:
        //   the pair is freed and the target leads back to the gate.
        private static IEnumerator Gate2063Step(Player p)
        {
            ErrStart();
            S s = new S();
            s.p = p;
            s.bad = 0;
            s.made = new List<GameObject>();
            // s.right is Cross(up, fwd), so it stays horizontal and perpendicular to fwd; for fwd
            // (0,0,1) it gives (1,0,0).
            s.fwd = RcOpen(s.p, 16f);
            s.right = Vector3.Cross(Vector3.up, s.fwd);

            ZNetScene scene = ZNetScene.instance;
            GameObject portal = scene.GetPrefab("portal_wood");
            GameObject gate = scene.GetPrefab("PT_GoldlightGate");
            // Both prefabs are required; if either is missing, a single failure is recorded and
            // the coroutine ends before anything is placed.
            if (portal == null || gate == null)
            {
                Expect(false, "prefabs", ref s);
                Clear(s.p);
                Line("  errors: " + ErrStop());
                yield break;
            }

            string cap;
            s.n = 0;
            // Range with ints excludes the upper bound, so cap runs from 10000 to 99998. Prefixing
            // it with letters keeps each case's tags apart, such as "a12345" versus "b12345".
            cap = UnityEngine.Random.Range(10000, 99999).ToString();

            // --- Named target, unnamed gate.
            ZDO own1 = Place(portal, "a" + cap, ref s);
            ZDO other1 = Place(portal, "b" + cap, ref s);
            ZDO gw = Place(gate, "", ref s);
            yield return RcWait(0.8f);

            GoldlightGate.Inscribe(gw.m_uid, own1.m_uid);
            yield return Settle();

            // Inscribing touches no tag and gives the target no pair.
            Expect(TagOf(own1) == "a" + cap && TagOf(other1) == "b" + cap && TagOf(gw) == "", "tags unchanged by inscribing: target '" + TagOf(own1) + "', other '" + TagOf(other1) + "', gate '" + TagOf(gw) + "'", ref s);
            Expect(GoldlightGate.LinkOf(gw).Valid && GoldlightGate.CheckedDestination(gw, false).Valid && TagOf(gw) != TagOf(own1), "link without a shared tag: link " + GoldlightGate.LinkOf(gw).Valid + ", destination " + GoldlightGate.CheckedDestination(gw, false).Valid, ref s);
            // Neither plain portal may gain a pair, not even with the other, while the target must
            // lead back to the gate.
            Expect(PairOf(own1).IsNone() && PairOf(other1).IsNone() && GoldlightGate.LeadsBack(own1), "no pair from the gate: target pair none " + PairOf(own1).IsNone() + ", other pair none " + PairOf(other1).IsNone() + ", target leads back " + GoldlightGate.LeadsBack(own1), ref s);

            // Renaming the target only refreshes the gate's snapshot.
            own1.Set(ZDOVars.s_tag, "r" + cap);
            yield return Settle();
            Expect(GoldlightGate.LinkOf(gw).Valid && GoldlightGate.LinkOf(gw).Name == "r" + cap && GoldlightGate.CheckedDestination(gw, false).Valid, "target renamed: link " + GoldlightGate.LinkOf(gw).Valid + ", name in snapshot '" + GoldlightGate.LinkOf(gw).Name + "', destination " + GoldlightGate.CheckedDestination(gw, false).Valid, ref s);

            // --- Two portals paired by a shared tag keep their pair when a
            // gate is inscribed onto one of them.
            ZDO own2 = Place(portal, "o" + cap, ref s);
            ZDO other2 = Place(portal, "o" + cap, ref s);
            ZDO gw2 = Place(gate, "", ref s);
            yield return RcWait(0.8f);
            // ConnectPortals runs after placement, so the two "o"-tagged portals start out paired
            // before the gate is inscribed; the check then requires that pair to survive and own2
            // to be neither bound nor leading back.
            Game.instance.ConnectPortals();
            yield return RcWait(0.4f);
            GoldlightGate.Inscribe(gw2.m_uid, own2.m_uid);
            yield return Settle();
            Expect(PairOf(own2) == other2.m_uid && PairOf(other2) == own2.m_uid && !GoldlightGate.Bound(own2) && !GoldlightGate.LeadsBack(own2) && GoldlightGate.CheckedDestination(gw2, false).Valid, "own name keeps its pair: pair " + (PairOf(own2) == other2.m_uid) + "/" + (PairOf(other2) == own2.m_uid) + ", bound " + GoldlightGate.Bound(own2) + ", leads back " + GoldlightGate.LeadsBack(own2) + ", gate works " + GoldlightGate.CheckedDestination(gw2, false).Valid, ref s);

            // Retagging the partner to "x" + cap breaks the shared tag, so after settling the
            // expectation flips: own2 has no pair and must now lead back to the gate, while the
            // gate's route stays valid.
            other2.Set(ZDOVars.s_tag, "x" + cap);
            yield return Settle();
            Expect(PairOf(own2).IsNone() && GoldlightGate.LeadsBack(own2) && GoldlightGate.CheckedDestination(gw2, false).Valid, "partner redirected elsewhere: own1 pair none " + PairOf(own2).IsNone() + ", leads back " + GoldlightGate.LeadsBack(own2) + ", gate works " + GoldlightGate.CheckedDestination(gw2, false).Valid, ref s);

            // --- An old world repair: three portals sharing one tag, the
            // gate inscribed onto one of a half formed pair.
            ZDO own3 = Place(portal, "s" + cap, ref s);
            ZDO other3 = Place(portal, "s" + cap, ref s);
            // The gate carries the same tag as both portals, giving three objects one tag, and no
            // ConnectPortals call comes before the inscription here.
            ZDO gw3 = Place(gate, "s" + cap, ref s);
            yield return RcWait(0.8f);
            GoldlightGate.Inscribe(gw3.m_uid, own3.m_uid);
            // RepairViaEngine runs right after Inscribe and before the settle, so the checks below
            // see its outcome. All three tags must stay as they were, the old pair must be freed
            // in both directions, and own3 must give a valid way back through CheckedDestination
            // with true.
            RepairViaEngine(own3, other3);
            yield return Settle();
            Expect(TagOf(own3) == "s" + cap && TagOf(other3) == "s" + cap && TagOf(gw3) == "s" + cap, "old world: tags untouched '" + TagOf(own3) + "'/'" + TagOf(other3) + "'/'" + TagOf(gw3) + "'", ref s);
            Expect(GoldlightGate.Bound(own3) && GoldlightGate.LeadsBack(own3) && PairOf(own3) != other3.m_uid && PairOf(other3) != own3.m_uid && GoldlightGate.CheckedDestination(gw3, false).Valid && GoldlightGate.CheckedDestination(own3, true).Valid, "old world repaired: bound " + GoldlightGate.Bound(own3) + ", leads back " + GoldlightGate.LeadsBack(own3) + ", freed " + (PairOf(own3) != other3.m_uid) + "/" + (PairOf(other3) != own3.m_uid) + ", gate works " + GoldlightGate.CheckedDestination(gw3, false).Valid + ", way back " + GoldlightGate.CheckedDestination(own3, true).Valid, ref s);

            // Unnamed target: the repair frees the pair and leaves the tag empty.
            ZDO own4 = Place(portal, "", ref s);
            // With both portals and the gate untagged, the repair has no name to keep, and the
            // target's tag must remain the empty string.
            ZDO other4 = Place(portal, "", ref s);
            ZDO gw4 = Place(gate, "", ref s);
            yield return RcWait(0.8f);
            GoldlightGate.Inscribe(gw4.m_uid, own4.m_uid);
            RepairViaEngine(own4, other4);
            yield return Settle();
            Expect(GoldlightGate.Bound(own4) && GoldlightGate.LeadsBack(own4) && PairOf(own4) != other4.m_uid && PairOf(other4) != own4.m_uid && TagOf(own4) == "", "unnamed target: bound " + GoldlightGate.Bound(own4) + ", leads back " + GoldlightGate.LeadsBack(own4) + ", freed " + (PairOf(own4) != other4.m_uid) + "/" + (PairOf(other4) != own4.m_uid), ref s);

            // --- Finish.
            foreach (GameObject o in s.made)
            {
                // Unity's null check skips objects that are already destroyed, and IsValid skips
                // views without a live ZDO; ownership is claimed before ZNetScene.Destroy so that
                // this client owns each object when it is removed.
                if (o != null)
                {
                    ZNetView v = o.GetComponent<ZNetView>();
                    if (v != null && v.IsValid())
                    {
                        v.ClaimOwnership();
                        ZNetScene.instance.Destroy(o);
                    }
                }
            }
            Clear(s.p);
            Rows(new Mod[0]);
            Line("  gate2063: " + (s.bad == 0 ? "OK" : s.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
        // t1807 — an ordinary portal inscribed into a gate: a routed request
        // completes a native teleport to the live portal; once that portal is
        // demolished a request is rejected without teleporting. A fresh
        // inscription gives the portal a return link, which demolishing the
        // gate invalidates immediately.
        private static IEnumerator GateWire533Step(Player p)
        {
            ErrStart();
            WireState s = new WireState();
            s.bad = 0;
            Clear(p);
            Rows(new Mod[0]);
            p.SetGodMode(true);
            yield return ToArena(p);

            Vector3 origin = p.transform.position;
            // The portal sits 10 m ahead and the gate 4 m to the right, so ending within 5 m of
            // the portal in XZ can only come from a completed teleport, since the origin is 10 m
            // away.
            GameObject ordinary = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), origin + Vector3.forward * 10f, Quaternion.identity);
            GameObject cartPortal = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_GoldlightGate"), origin + Vector3.right * 4f, Quaternion.identity);
            yield return W(0.6f);
            ZDO ordinaryZDO = ordinary.GetComponent<ZNetView>().GetZDO();
            s.gz = cartPortal.GetComponent<ZNetView>().GetZDO();
            s.tw = cartPortal.GetComponent<TeleportWorld>();
            GameObject newlyDemolished = null;

            try
            {
                GoldlightGate.Inscribe(s.gz.m_uid, ordinaryZDO.m_uid);
                yield return W(0.4f);
                RequestRoute(ref s);
                yield return W(0.4f);
                // The loop polls every 0.2 s against real time and gives up after 35 s, so a
                // teleport that never ends still reaches the check, where IsTeleporting makes it
                // fail.
                float started = UnityEngine.Time.realtimeSinceStartup;
                while (p.IsTeleporting() && UnityEngine.Time.realtimeSinceStartup - started < 35f)
                {
                    yield return W(0.2f);
                }
                ExpectWire(!p.IsTeleporting() && Utils.DistanceXZ(p.transform.position, ordinary.transform.position) < 5f,
                    "t1807 routed request/response validates live portal and completes native teleport", ref s);
                // The player goes back to the origin, and the test waits for that teleport to
                // finish before demolishing, so the rejection check starts away from the portal.
                p.TeleportTo(origin, Quaternion.identity, true);
                yield return W(0.4f);
                started = UnityEngine.Time.realtimeSinceStartup;
                while (p.IsTeleporting() && UnityEngine.Time.realtimeSinceStartup - started < 35f)
                {
                    yield return W(0.2f);
                }
                ZNetScene.instance.Destroy(ordinary);
                yield return W(0.2f);

                // The position is taken after the demolition; rejection then means under 1 m of XZ
                // drift, no teleport in progress, and an invalid gate link.
                Vector3 before = p.transform.position;
                RequestRoute(ref s);
                yield return W(0.4f);
                ExpectWire(!p.IsTeleporting() && Utils.DistanceXZ(p.transform.position, before) < 1f && !GoldlightGate.LinkOf(s.gz).Valid,
                    "t1807 routed request rejects demolished portal without starting teleport", ref s);

                // A second portal, 5 m ahead, receives a fresh inscription from the same gate, so
                // it should get a return link of its own.
                newlyDemolished = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), origin + Vector3.forward * 5f, Quaternion.identity);
                yield return W(0.4f);
                ZDO newlyDemolishedZDO = newlyDemolished.GetComponent<ZNetView>().GetZDO();
                GoldlightGate.Inscribe(s.gz.m_uid, newlyDemolishedZDO.m_uid);
                yield return W(0.5f);
                ExpectWire(GoldlightGate.BackOf(newlyDemolishedZDO).Valid,
                    "t1807 ordinary portal has inscribed return link", ref s);
                // Only 0.2 s passes between destroying the gate and the check, and both the
                // checked way back and BackOf must already be invalid.
                ZNetScene.instance.Destroy(cartPortal);
                yield return W(0.2f);
                ExpectWire(!GoldlightGate.CheckedDestination(newlyDemolishedZDO, true).Valid && !GoldlightGate.BackOf(newlyDemolishedZDO).Valid,
                    "t1807 demolished inscription gate also invalidates return travel immediately", ref s);
                ZNetScene.instance.Destroy(newlyDemolished);
            }
            finally
            {
                // The finally block runs both on normal completion and when the coroutine is
                // disposed early; objects destroyed earlier compare equal to null here, so they
                // are not destroyed twice.
                if (ordinary != null)
                {
                    ZNetScene.instance.Destroy(ordinary);
                }
                if (cartPortal != null)
                {
                    ZNetScene.instance.Destroy(cartPortal);
                }
                if (newlyDemolished != null)
                {
                    ZNetScene.instance.Destroy(newlyDemolished);
                }
                Clear(p);
                Rows(new Mod[0]);
            }
            // The summary is printed after the finally block, so it comes after cleanup and
            // reports every ExpectWire failure counted in s.bad.
            Line("  gatewire533: " + (s.bad == 0 ? "OK" : s.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
