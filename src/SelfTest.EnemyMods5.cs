/*
 * Runs a staged in-game test of the deathward modifier as a coroutine. It finds an open spot near
 * the player, spawns a bearer and eight Greydwarfs, gives the bearer the modifier, and then moves,
 * kills, walls off and hands over members while checking the linked group and the bytes kept in
 * the bearer's ZDO. All shared state lives on one RlogTest object, whose bad counter tallies
 * failed Want checks. The stages must run in this order, because each expected index set assumes
 * the removals made before it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Yields waits between steps so the modifier's own updates can run, so it must be driven as a
    /// Unity coroutine; failures are reported through Want and Line rather than thrown.
    /// </summary>
    private static IEnumerator EnemyMods5Step(Player p)
    {
        var h = new RlogTest();
        ErrStart();
        h.bad = 0;
        var made = new List<GameObject>();
        Clear(p);
        p.SetGodMode(true);
        // Forward is flattened before normalising so the ring and the right vector stay level even
        // when the player looks up or down.
        h.fwd = p.transform.forward; h.fwd.y = 0f; h.fwd.Normalize();
        h.right = Vector3.Cross(Vector3.up, h.fwd);
        h.origin = p.transform.position;
        h.reach = ModifierTuning.DeathwardReach.Value;
        bool spot = false;
        Vector3 pl = p.transform.position;
        // Tries behind, right, left and then ahead, each at growing radii, and stops at the first
        // candidate h.Open accepts; if none is accepted, origin stays at the last candidate and
        // spot stays false, which later skips every creature stage.
        foreach (Vector3 d in new[] { -h.fwd, h.right, -h.right, h.fwd })
        {
            foreach (float r in new[] { 9f, GbClear, 18f, 26f })
            {
                h.origin = pl + d * r;
                if (h.Open()) { spot = true; break; }
            }
            if (spot) break;
        }
        Line("  spot " + (spot ? "found" : "NOT found") + AgComma + Vector3.Distance(h.origin, pl).ToString("0") + " m from the player");
        h.Want(spot, "an open spot for the ring");
        // The knob is read as a float and rounded, and the next check needs that number to appear
        // in the modifier's text with no unfilled brace left in it.
        int links = Mathf.RoundToInt(Tunables.Of("deathward.links"));
        h.Want(links == 5, "the knob deathward.links defaults to 5: " + links);
        RarityMods.Listed deathward = RarityMods.All().FirstOrDefault(m => m.Id == "deathward");
        h.Want(deathward.About != null && deathward.About.Contains(links.ToString()) && deathward.About.IndexOf('{') < 0,
            "the modifier's text says how many: " + deathward.About);
        var rel = ModifierTuning.DeathwardRelink;
        h.Want(Mathf.Approximately(rel.Default, 25f) && deathward.About != null && deathward.About.Contains("25"),
            "the relink time defaults to 25 s and the text says it: " + rel.Default);
        // A zero relink wait lets freed places refill at once in the early stages; the wait stage
        // later sets 3 s.
        rel.TestValue = 0f;
        h.bearer = TgMob(made, "Greydwarf", h.origin, h.fwd);
        h.ring = new List<Character>();
        // The second Spot argument grows as 3 + i, from 3 for index 0 to 10 for index 7, and every
        // Linked check below expects index order to match nearness.
        for (int i = 0; i < 8; i++) h.ring.Add(TgMob(made, "Greydwarf", h.Spot(i, 3f + i), h.fwd));
        if (spot && h.bearer != null && h.ring.All(c => c != null))
        {
            yield return W(ArenaBumpsMax);
            // Polls at most 30 times at 0.1 s (about 3 s) for all eight to exist and live, then
            // carries on either way.
            for (int k = 0; k < 30 && !h.ring.All(c => c != null && !c.IsDead()); k++) yield return W(0.1f);
            // Only logs: any solid collider between the bearer and a member is named, since a
            // blocked line changes which members can link.
            foreach (Character c in h.ring)
                if (Physics.Linecast(h.bearer.GetCenterPoint(), c.GetCenterPoint(), out RaycastHit hit, HallMapRun.SolidMask, QueryTriggerInteraction.Ignore))
                    Line("  ring " + h.ring.IndexOf(c) + " blocked by " + hit.collider.name + " on layer " + LayerMask.LayerToName(hit.collider.gameObject.layer));
            // Calls Gone4 on stray non-player creatures within reach + 8 m so only the bearer and
            // the ring can be chosen; ToArray takes a copy before anything is removed.
            foreach (Character c in RarityMods2.Around(h.origin, h.reach + 8f).ToArray())
                if (c != h.bearer && !h.ring.Contains(c) && !(c is Player)) Gone4(c);
            RarityMods.Set(h.bearer, RarityMods.Mod.Deathward);
            yield return W(ArenaFlat);
            h.presence = RarityMods3.Presence.Of(h.bearer);
            h.zdo = h.bearer.m_nview.GetZDO();
            h.Want(h.presence != null, "the bearer stands");
            if (h.presence != null)
            {
                var presence = h.presence;
                ZDO zdo = h.zdo;
                h.keep = new List<Character>();
                // With a cap of 5 and eight candidates, indices 0 to 4 must be linked and index 5,
                // the nearest left out, must have no ward floor.
                h.Want(presence.Warded.Count == 5, "exactly 5 of 8 others are linked: " + presence.Warded.Count);
                h.Want(h.Linked(0, 1, 2, 3, 4), "the nearest ones are chosen: " + h.Got(presence.Warded));
                h.Want(h.Written(), "the group lies in the bearer's ZDO, as other clients read it");
                h.Want(presence.Warded.All(c => RarityMods3.WardFloor(c) > 0f) && RarityMods3.WardFloor(h.ring[5]) <= 0f,
                    "the lock holds members and no one past the cap");
                // Samples the ward bytes ten times at 0.25 s and counts a change only when both
                // the array reference and its contents differ.
                int writes = 0;
                byte[] prev = zdo.GetByteArray(RarityMods3.WardKey);
                for (int i = 0; i < 10; i++)
                {
                    yield return W(0.25f);
                    byte[] cur = zdo.GetByteArray(RarityMods3.WardKey);
                    if (cur != prev && !cur.SequenceEqual(prev)) writes++;
                    prev = cur;
                }
                h.Want(writes == 0 && h.Linked(0, 1, 2, 3, 4), "the group holds still for 2.5 s: " + writes + " changes");
                // Index 7 moves to 1.5 m, nearer than every member, yet the full group must stay 0
                // to 4.
                RcPut(h.ring[7], h.Spot(7, 1.5f));
                yield return W(1f);
                h.Want(h.Linked(0, 1, 2, 3, 4), "a nearer newcomer takes no one's place: " + h.Got(presence.Warded));
                h.Mark();
                // Resist is raised on everyone around the kill of index 2 and set back to 1 only
                // on survivors.
                Resist(h.bearer, LumClipMax);
                foreach (Character c in h.ring) Resist(c, LumClipMax);
                yield return W(0.2f);
                TgKill(h.ring[2], p);
                yield return W(1f);
                Resist(h.bearer, 1f);
                foreach (Character c in h.ring)
                    if (c != null && !c.IsDead()) Resist(c, 1f);
                // The freed place goes to index 7 rather than 5 because 7 now stands at 1.5 m.
                h.Want(h.Linked(0, 1, 3, 4, 7), "a dead member's place goes to the nearest outsider: " + h.Got(presence.Warded));
                h.Want(h.Written(), "the new group is written");
                h.Mark();
                Vector3 from = h.bearer.GetCenterPoint();
                Vector3 to = h.ring[1].GetCenterPoint();
                // A 2 by 6 by 0.4 m cube on the static_solid layer sits midway and faces along the
                // bearer-to-member line so it crosses it; SyncTransforms lets physics queries see
                // it before the next simulation step.
                GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.layer = LayerMask.NameToLayer("static_solid");
                wall.transform.position = (from + to) * 0.5f;
                wall.transform.rotation = Quaternion.LookRotation((to - from).normalized);
                wall.transform.localScale = new Vector3(2f, 6f, 0.4f);
                made.Add(wall);
                Physics.SyncTransforms();
                yield return W(0.15f);
                h.Want(!RarityMods3.InSight(from, to), "the wall stands between the bearer and one member");
                // About 0.55 s after the wall appears the member must still be linked, and only
                // after ArenaFlat more must it leave; index 5 takes the place since 7 is already
                // in.
                yield return W(0.4f);
                h.Want(presence.Warded.Contains(h.ring[1]), "a blink behind a wall frees nothing yet");
                yield return W(ArenaFlat);
                h.Want(!presence.Warded.Contains(h.ring[1]) && h.Linked(0, 3, 4, 5, 7),
                    "a member behind a wall leaves, the next nearest takes the place: " + h.Got(presence.Warded));
                h.Mark();
                // Just past the reach the member stays, but at reach + 3 m it leaves and index 6
                // fills in, giving 0, 4, 5, 6, 7.
                RcPut(h.ring[3], h.Spot(3, h.reach + 0.8f));
                yield return W(0.8f);
                h.Want(presence.Warded.Contains(h.ring[3]), "a member a step past the reach stays");
                RcPut(h.ring[3], h.Spot(3, h.reach + 3f));
                yield return W(0.8f);
                h.Want(!presence.Warded.Contains(h.ring[3]) && h.Linked(0, 4, 5, 6, 7), "a member past the margin leaves: " + h.Got(presence.Warded));
                h.Mark();
                // With the cap at 2, index 7 at 1.5 m and index 0 at 3 m are the two nearest.
                Tunables.TestSet("deathward.links", 2f);
                yield return W(0.8f);
                h.Want(h.Linked(0, 7), "knob lowered to 2: the two nearest stay: " + h.Got(presence.Warded));
                h.Mark();
                Tunables.TestSet("deathward.links", null);
                yield return W(0.8f);
                h.Want(presence.Warded.Count == 5, "knob restored: the places fill again: " + h.Got(presence.Warded));
                h.Mark();
                // Each try hands the ZDO to owner 999 and writes a list of only 4 and 6, checks
                // that this client follows it, then reclaims ownership; at most three tries.
                var others = new List<Character> { h.ring[4], h.ring[6] };
                bool seen = false;
                for (int i = 0; i < 3 && !seen; i++)
                {
                    zdo.SetOwner(999L);
                    zdo.Set(RarityMods3.WardKey, RarityMods3.Presence.WardBytes(others));
                    yield return W(0.35f);
                    seen = h.Linked(4, 6);
                    h.bearer.m_nview.ClaimOwnership();
                    yield return W(0.05f);
                }
                h.Want(seen, "another owner's list is what this client uses");
                yield return W(0.8f);
                h.Want(presence.Warded.Count == 5, "the owner again: its own choice returns: " + h.Got(presence.Warded));
                h.Mark();
                // Two spares stand at 2.2 and 2.4 m, nearer than some members, and must still stay
                // out of a full group.
                h.spare = new List<Character> { TgMob(made, "Greydwarf", h.Spot(1, 2.2f), h.fwd), TgMob(made, "Greydwarf", h.Spot(6, 2.4f), h.fwd) };
                h.keep.AddRange(h.spare);
                yield return W(0.8f);
                h.Want(h.spare.All(h.Outside) && presence.Warded.Count == 5, "newcomers by a full group stay outside: " + presence.Warded.Count);
                // Now a 3 s wait: the first freed place fills at once because no wait was running,
                // and that fill stores an absolute NetMs deadline, so about 1 s later between 0.5
                // and 3 s must remain.
                rel.TestValue = 3f;
                h.Mark();
                Character back = presence.Warded[0];
                h.Vanish(back);
                yield return W(0.2f);
                TgKill(back, p);
                yield return W(0.8f);
                h.Sync();
                long left = zdo.GetLong(RarityMods3.WardRelinkKey, 0L) - RarityMods3.NetMs();
                h.Want(presence.Warded.Count == 5 && !presence.Warded.Contains(back),
                    "the wait had run out: the freed place filled at once: " + presence.Warded.Count);
                h.Want(left > 500L && left <= 3000L, "that fill started the wait, kept in the bearer's ZDO for any new owner: " + left + " ms left");
                // A second member freed while the wait runs leaves the group at 4.
                Character next = presence.Warded[0];
                h.Vanish(next);
                yield return W(0.2f);
                TgKill(next, p);
                yield return W(0.5f);
                h.Sync();
                h.Want(presence.Warded.Count == 4 && !presence.Warded.Contains(next), "a place freed during the wait stays empty: " + presence.Warded.Count);
                // Index 3 walks back in to 3.5 m during the wait and must not be linked yet.
                RcPut(h.ring[3], h.Spot(3, 3.5f));
                h.Mark();
                yield return W(ArenaBumpsMax);
                h.Want(!presence.Warded.Contains(h.ring[3]), "an outsider walking in during the wait is not linked yet: " + h.Got(presence.Warded));
                // Handing ownership away and back must keep both the count of 4 and a deadline
                // still in the future.
                zdo.SetOwner(999L);
                yield return W(0.1f);
                h.bearer.m_nview.ClaimOwnership();
                yield return W(0.1f);
                h.Want(presence.Warded.Count == 4 && zdo.GetLong(RarityMods3.WardRelinkKey, 0L) > RarityMods3.NetMs(),
                    "an owner change keeps the wait: " + presence.Warded.Count);
                // 3.2 s outlasts the 3 s wait, so the empty place must fill.
                yield return W(3.2f);
                h.Want(presence.Warded.Count == 5, "after the wait the place fills again: " + h.Got(presence.Warded));
                // The wait returns to zero so the second bearer can fill its group at once.
                rel.TestValue = 0f;
                List<Character> before = new List<Character>(presence.Warded);
                Character other = TgMob(made, "Greydwarf", h.Spot(5, 2f), h.fwd, RarityMods.Mod.Deathward);
                yield return W(ArenaFlat);
                h.other2 = RarityMods3.Presence.Of(other);
                h.Want(h.other2 != null, "the second bearer stands");
                if (h.other2 != null)
                {
                    h.Want(!presence.Warded.Contains(other) && !h.other2.Warded.Contains(h.bearer), "two bearers are not in each other's group");
                    h.Want(h.other2.Warded.Count > 0 && h.other2.Warded.Count <= 5, "the second bearer has its own group: " + h.other2.Warded.Count);
                    h.Want(before.SequenceEqual(presence.Warded), "the first bearer's group is not disturbed");
                    // The stricter-lock check only runs when some creature sits in both groups.
                    Character shared = presence.Warded.FirstOrDefault(h.Shared);
                    if (shared != null)
                        h.Want(RarityMods3.WardFloor(shared) > 0f, "a creature in both groups is held by the stricter one");
                }
            }
        }
        else h.Want(false, "no creatures to test with");

        // Cleanup runs on every path, including when no creatures were made; networked objects are
        // claimed before ZNetScene destroys them, and the rest go through Unity's Destroy.
        Tunables.TestSet("deathward.links", null);
        rel.TestValue = null;
        foreach (GameObject o in made) if (o != null) { var v = o.GetComponent<ZNetView>(); if (v != null && v.IsValid()) { v.ClaimOwnership(); ZNetScene.instance.Destroy(o); } else UnityEngine.Object.Destroy(o); }
        Clear(p);
        Line("  enemymods5: " + (h.bad == 0 ? "OK" : h.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
