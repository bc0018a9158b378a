/*
 * Runs as a coroutine that drives one player through the whole life of timed mirror encounters and
 * tallies each outcome into acBad, which the last line reports. It first clears nearby mirrors and
 * sets the timer tunable to 25 s. It then spawns a mirror and compares its clock with the map
 * mark, steps inside to see the clock held, and tries a wall and a ballista under the far-side
 * building rules. Next it lets the mirror expire, plants a distant record for the host to close,
 * and repeats the expiry with a Great mirror whose anvil items must land outside. A finally block
 * puts the room, tunable and spawned objects back whichever way the run ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Mirror;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The mirrortimer1205 self-test: a new mirror carries its clock, and its mark shows the time left under its
        // sign. While a player is inside, the clock stands still. The far side refuses a wall but lets a ballista be set
        // up. Back in the world that ban is gone and the clock runs again. When its time is up, the mirror breaks and its
        // record and mark go. A record 2.5 km away is closed by the host. A Great one carries the same clock, and what
        // lay on its anvil ends up on the ground outside.

        static IEnumerator MirrorTimer1205Step(Player p)
        {
            // ErrStart here is paired with ErrStop in the summary line at the very end, and acBad
            // is zeroed so that the final OK or FAIL count covers only this run.
            ErrStart();
            acBad = 0;
            yield return ToArena(p);
            Clear(p);
            Rows();
            p.SetGodMode(true);
            // Removes any mirror within 120 m on the horizontal plane so that earlier encounters
            // cannot answer the checks below; farther ones are left alone. The loop walks a
            // ToArray snapshot, so any change to All during destruction does not disturb it.
            // Ownership is claimed before each destroy, the same pattern used for every networked
            // object this test removes.
            foreach (var harvest in MirrorEncounter.All.ToArray())
            {
                if (harvest == null || Utils.DistanceXZ(harvest.transform.position, p.transform.position) > 120f) continue;
                var nv = harvest.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(harvest.gameObject);
                }
            }

            yield return W(1f);
            var zs = ZoneSystem.instance;
            var scene = ZNetScene.instance;
            var at = p.transform.position;
            var fwd = Fw(p);
            var side = Vector3.Cross(Vector3.up, fwd);
            // The 25 s timer stays in force until the finally block resets it with null.
            Tunables.TestSet("mirror.timer", 25f);
            MirrorEncounter a = null;
            MirrorEncounter b = null;
            GameObject farGold = null;
            // Everything from here is wrapped so that the finally block always leaves the room,
            // resets the timer, and removes the ballista and both mirrors.
            try
            {
                var at2 = p.transform.position + fwd * 8f;
                a = Stone(at2);
                yield return W(2.5f);
                // The clock reads on the record; the mark carries it on the map.
                var mark = a != null ? MirrorEncounter.MarkOf(a.Id) : "";
                // Of a 25 s timer, about 2.5 s has passed, so roughly 22.5 s should remain; the
                // window 18 to 25 allows for spawn delay while still proving the clock has
                // started.
                Ac(a != null && a.Timed && a.TimeLeft < 25f && a.TimeLeft > 18f && !a.TimeHeld, $"a new mirror's clock runs ({(a != null ? a.TimeLeft : 0):0.0} s of 25 left)");
                // Without the first mirror nothing below can be read; the check above has counted
                // the failure, and the run goes on to the cleanup and the summary.
                if (a == null) goto done;
                // The mark text is read twice, 2.1 s apart, so the mm:ss countdown must have
                // changed between nameHigh and nameNow.
                var nameHigh = Pins.Shown(mark);
                yield return W(2.1f);
                var nameNow = Pins.Shown(mark);
                var marked = Pins.ClockOf(mark, out var remainMark, out var mHeld);
                Line($"  the mark reads «{nameHigh?.Replace("\n", " / ")}», then «{nameNow?.Replace("\n", " / ")}»");
                // The mark's own clock may drift from the record by at most 1.5 s and must not be
                // flagged as held while the player is outside.
                Ac(marked && !mHeld && Mathf.Abs(remainMark - a.TimeLeft) < 1.5f,
                    $"the mark carries the clock ({remainMark:0.0} s, the record {a.TimeLeft:0.0} s)");
                Ac(nameHigh != null && nameNow != null && nameHigh.Contains(L.Id("enc.mirror.name", "Looking-Glass"))
                        && nameNow.Contains(":") && nameHigh != nameNow,
                    "under the mirror's sign: its name and the time left, mm:ss, going down");
                yield return MirrorStep(p, a, at2);
                Ac(MirrorRoom.Active != null, "stepped through to the far side");
                yield return Until(() => p.InMirrorRoom(), 5f);
                // Two readings 4 s apart while inside must differ by under 0.01 s, both for the
                // record and for the mark text.
                var before = a.TimeLeft;
                var nameHeld = Pins.Shown(mark);
                yield return W(4f);
                var stillInside = a.TimeLeft;
                var nameHeld2 = Pins.Shown(mark);
                Ac(a.TimeHeld && Mathf.Abs(before - stillInside) < 0.01f,
                    $"while a player is inside the clock stands still ({before:0.0} s, 4 s later {stillInside:0.0} s)");
                Ac(Pins.ClockOf(mark, out _, out var heldFlag) && heldFlag && nameHeld == nameHeld2 && nameHeld != null,
                    $"the mark shows the same time, not moving («{nameHeld2?.Replace("\n", " / ")}»)");
                if (MirrorRoom.Active != null)
                {
                    // No Bounds is on (the craft tree's «No Bounds»): the far side still refuses a wall.
                    Rows(new Mod(Stat.BuildForbidden, 1f, false));
                    yield return W(ArenaBumpsMax);
                    var nb = Progress.Current?.Stats;
                    Ac(nb != null && nb.Has(Stat.BuildForbidden), "the craft tree's «No Bounds» (build where the game forbids) is on");
                    var wallPiece = scene.GetPrefab("woodwall")?.GetComponent<Piece>();
                    var blHammer = Give(p, "Hammer");
                    yield return Wield(p, blHammer, 4f);
                    yield return W(ArenaBumpsMax);
                    // The refusal counter is snapshotted so the wall attempt must raise it by
                    // exactly one and leave the far-side message as NoBuild.Last.
                    var refusedBefore = NoBuild.Refused;
                    var placed = wallPiece != null && p.TryPlacePiece(wallPiece);
                    Ac(wallPiece != null && !placed && NoBuild.Refused == refusedBefore + 1
                            && NoBuild.Last == L.Id("enc.mirror.no-build", "Nothing can be built on the far side"),
                        $"a wooden wall on the far side is refused with «No Bounds» on («{NoBuild.Last}»)");
                    // A ballista is not a building: on the far side it is set up.
                    var blPiece = Ballista.PiecePrefab != null ? Ballista.PiecePrefab.GetComponent<Piece>() : null;
                    // A null from Why means no refusal reason, so the ballista is allowed before
                    // any placement is tried.
                    Ac(blPiece != null && NoBuild.Why(p, blPiece) == null,
                        "the far side lets the ballista be set up (a construct, not a building)");
                    var blCrossbow = Give(p, "CrossbowArbalest");
                    var blSiege = Give(p, "PT_SiegeHammer");
                    // Each resource the ballista piece requires is added in its listed amount, so
                    // the placement below is not blocked by cost.
                    if (blPiece != null)
                        foreach (var req in blPiece.m_resources)
                        {
                            var rp = req?.m_resItem;
                            if (rp != null)
                                p.GetInventory().AddItem(rp.gameObject.name, req.m_amount, 1, 0, 0, "", false, false);
                        }
                    foreach (var stale in BallistaPiece.All.ToArray())
                        if (stale != null && stale.Builder == p.GetPlayerID())
                            scene.Destroy(stale.gameObject);
                    yield return W(0.5f);
                    Ballista.Refresh(true);
                    yield return W(0.5f);
                    yield return Wield(p, blSiege, 4f);
                    yield return W(0.4f);
                    if (blPiece != null)
                        p.SetSelectedPiece(blPiece);
                    yield return W(0.4f);
                    var blAt = Ground(p.transform.position + Fw(p) * 4f);
                    // Aims at a ground point 4 m ahead for three frames, measured from the game
                    // camera or, with no camera, from 1.6 m above the player.
                    for (var k = 0; k < 3; k++)
                    {
                        HmAim(p, blAt - (GameCamera.instance != null ? GameCamera.instance.transform.position : p.transform.position + Vector3.up * 1.6f));
                        yield return null;
                    }
                    yield return W(0.15f);
                    var refused = NoBuild.Refused;
                    var blPlaced = blPiece != null && p.TryPlacePiece(blPiece);
                    yield return W(1f);
                    var blGiven = BallistaPiece.All.FirstOrDefault(v => v != null && v.Builder == p.GetPlayerID());
                    farGold = blGiven != null ? blGiven.gameObject : null;
                    // Success needs the game placement to report true, a ballista owned by this
                    // player to exist, and the refusal counter to stay unchanged.
                    Ac(blPiece != null && blPlaced && blGiven != null && NoBuild.Refused == refused,
                        $"a ballista is set up on the far side through the game's own placement (placed {blPlaced}, made {blGiven != null})");
                    // Aiming tilted the view, so pitch is levelled again for later steps.
                    p.m_lookPitch = 0f;
                    Rows();
                    if (blCrossbow != null) p.GetInventory().RemoveItem(blCrossbow);
                }
                yield return MirrorSeed();
                // Back in the world, the far side's ban is gone.
                Ac(NoBuild.Why(p, scene.GetPrefab("woodwall")?.GetComponent<Piece>()) == null
                        && NoBuild.Why(p, Ballista.PiecePrefab?.GetComponent<Piece>()) == null,
                    "back in the world the far side's ban is gone, for a wall and a ballista");
                // Tear the far-side ballista down before the rest.
                if (farGold != null)
                {
                    // The ballista is removed here, and farGold is nulled so the finally block
                    // does not try to destroy it a second time.
                    var fnv = farGold.GetComponent<ZNetView>();
                    if (fnv != null && fnv.IsValid())
                    {
                        fnv.ClaimOwnership();
                        scene.Destroy(farGold);
                    }
                    farGold = null;
                }
                yield return Until(() => !p.InMirrorRoom(), 5f);
                Ac(a != null && !a.TimeHeld, "the last one out: the clock runs again");
                a.TestClock(2f);

                // Expired while empty: the record goes and the mark ends.
                var gone = false;
                var t0 = Time.time;
                // Polls every 0.25 s; gone latches true the first time Over is seen, and the loop
                // ends early once the destroyed mirror compares equal to null under Unity's
                // overloaded equality, or after GbClear seconds.
                while (Time.time - t0 < GbClear && a != null)
                {
                    if (a.Over) gone = true;
                    yield return W(0.25f);
                }
                Ac(gone, "its time up with nobody inside: the mirror breaks (the same Broken as a beaten one)");
                yield return W(1f);
                // Relies on the same Unity null comparison: a destroyed mirror object reads as
                // null here.
                Ac(a == null, "the broken mirror's record is gone");
                Ac(!Pins.Has(mark, out _), "its mark is off the map");
                // A record 2.5 km away, its time up, is closed by the host.
                var farZdo = MirrorEncounter.TestRecordAt(at + fwd * 2500f, 1f);
                var farId = farZdo != null ? farZdo.m_uid : ZDOID.None;
                var closedBefore = MirrorEncounter.ClosedUnseen;
                // Success needs both a rise in ClosedUnseen past its snapshot and the record's ZDO
                // no longer found, within 14 s.
                yield return Until(() => MirrorEncounter.ClosedUnseen > closedBefore && ZDOMan.instance.GetZDO(farId) == null, 14f);
                Ac(farZdo != null && MirrorEncounter.ClosedUnseen > closedBefore && ZDOMan.instance.GetZDO(farId) == null,
                    "a mirror 2.5 km away, its time up, is closed by the host and its record removed");

                // The same flow through a Great one: it carries the same clock, and its far side has an anvil.
                var gt = at + fwd * 8f + side * 14f;
                b = Stone(gt);
                yield return W(1f);
                // The wait allows up to 14 s for the Great and Timed flags to both hold after
                // MakeGreat.
                if (b != null) b.MakeGreat();
                yield return Until(() => b != null && b.Great && b.Timed, 14f);
                Ac(b != null && b.Great && b.Timed, "a Great Looking-Glass carries the same clock");
                yield return MirrorStep(p, b, b.transform.position);
                Ac(MirrorRoom.Active != null && b.ForgeChest != null, "stepped through to the Great one's far side, its anvil there");
                if (b.ForgeChest != null)
                {
                    var store = b.ForgeChest.GetInventory();
                    store.RemoveAll();
                    store.AddItem("Wood", 7, 1, 0, 0, "", false, false);
                    store.AddItem("Flint", 3, 1, 0, 0, "", false, false);
                }
                yield return W(1f);
                yield return MirrorSeed();
                var gtBase = b.transform.position;
                var back = b.transform.forward;
                // Puts the player 14 m behind the Great mirror's facing and 6 m to the side, then
                // syncs physics so the new position counts at once.
                p.transform.position = Ground(gtBase - back * 14f + side * 6f);
                Physics.SyncTransforms();
                yield return Until(() => !p.InMirrorRoom(), 5f);
                b.TestClock(2f);
                gone = false;
                t0 = Time.time;
                while (Time.time - t0 < GbClear && b != null)
                {
                    if (b.Over) gone = true;
                    yield return W(0.25f);
                }
                Ac(gone && b == null, "its time up: the Great one breaks and its record goes");
                yield return W(1.5f);
                // Every Wood and Flint drop in the scene is gathered and their stack sizes summed,
                // so the totals must come to exactly 7 and 3.
                var leftover = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => d.m_itemData.m_dropPrefab.name == "Wood" || d.m_itemData.m_dropPrefab.name == "Flint")
                    .ToList();
                var pieceWood = leftover.Where(d => d.m_itemData.m_dropPrefab.name == "Wood").Sum(d => d.m_itemData.m_stack);
                var pieceFlint = leftover.Where(d => d.m_itemData.m_dropPrefab.name == "Flint").Sum(d => d.m_itemData.m_stack);
                Ac(pieceWood == 7 && pieceFlint == 3,
                    $"what lay on the anvil lies on the ground where the mirror stood, outside ({pieceWood} wood of 7, {pieceFlint} flint of 3)");
                foreach (var d in leftover)
                {
                    var lnv = d.GetComponent<ZNetView>();
                    if (lnv != null && lnv.IsValid())
                    {
                        lnv.ClaimOwnership();
                        scene.Destroy(d.gameObject);
                    }
                }
            }
            finally
            {
                // Each cleanup step checks its own state first, so the block works whether the run
                // finished or stopped partway.
                if (MirrorRoom.Active != null) MirrorRoom.Leave();
                Tunables.TestSet("mirror.timer", null);
                Rows();
                if (farGold != null)
                {
                    var fnv = farGold.GetComponent<ZNetView>();
                    if (fnv != null && fnv.IsValid())
                    {
                        fnv.ClaimOwnership();
                        scene.Destroy(farGold);
                    }
                }
                Take(a);
                Take(b);
                p.m_lookPitch = 0f;
            }

            done:
            yield return W(1f);
            Clear(p);
            // Reports OK when acBad is zero, otherwise the count of failures, along with what
            // ErrStop returns.
            Line($"  mirrortimer1205: {(acBad == 0 ? "OK" : acBad.ToString() + " FAIL(s)")}; errors: {ErrStop()}");
        }
    }
}
