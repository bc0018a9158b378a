/*
 * Self-test coroutines that drive the game and log each result through Line. ShipStep spawns
 * burial ships and checks their level against the place. It then takes one ship through waking,
 * the guardian waves, defeat and emptying, and finally checks that a ship left alone reseals.
 * ShipWeight1141 packs vanilla ships into crates and compares crate weight with recipe weight plus
 * hold weight. ShowStep stages three timed perk showcases, and MonoCountStep echoes a console
 * command's output. Each check-heavy step wraps its work in an ErrStart/ErrStop pair so the
 * closing summary can report errors logged while it ran.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using Splatform;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    static IEnumerator ShipStep(Player p)
    {
        ErrStart();
        // Reset so the summary at the end reports only this step's failed checks.
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);
        var cam = GameCamera.instance;
        var fw = Fw(p);
        var side = Vector3.Cross(Vector3.up, fw);
        var ships = new List<BurialShip>();
        for (var i = 0; i < 6; i++)
        {
            // Ships sit 16 m ahead and are spread sideways by (i - 2.5) * 14, giving offsets of
            // -35, -21, -7, 7, 21 and 35 m.
            var at = p.transform.position + fw * 16f + side * ((i - 2.5f) * 14f);
            // Snaps the ship to the solid surface when one is found; otherwise it keeps the
            // player's height.
            if (ZoneSystem.instance.GetSolidHeight(at, out float gh)) at.y = gh;
            // The yaw is the player's facing plus 180 degrees, so each ship faces back toward the
            // player. Casting i covers the first six Cargo values in order.
            var s = BurialShip.SpawnAt(at, 180f + Quaternion.LookRotation(fw).eulerAngles.y,
                (BurialShip.Cargo)i, BurialShip.Hazard.None, 3, false);
            Ac(s != null, "ship " + (BurialShip.Cargo)i + " placed");
            if (s != null) ships.Add(s);
        }
        // Gives the spawned ships time to settle before Level and child parts are read.
        yield return W(1.5f);
        foreach (var s in ships)
        {
            var lv = s.Level;
            var expect = Encounter.LevelAt(s.transform.position);
            // A ship passes only if its level is positive and equals the level the encounter
            // system computes for its spot.
            Ac(lv == expect && lv > 0,
                $"{s.Kind}: level {lv} (place {expect}), {s.transform.childCount} parts");
            if (cam != null) cam.m_distance = 8f;
            // The camera stands 10 m back toward the player, 0.5 m above the ship's base, and
            // looks slightly downward.
            var spot = s.transform.position - fw * 10f;
            spot.y = s.transform.position.y + 0.5f;
            Move(p, spot);
            p.SetLookDir((s.transform.position - spot + Vector3.down * 2f).normalized);
            yield return W(ArenaFlat);
            yield return Shot("ship-" + s.Kind.ToString().ToLowerInvariant(), 0.3f);
        }
        var ship = ships[0];
        // Only the first ship is kept for the full encounter.
        foreach (var extra in ships.Skip(1)) ZNetScene.instance.Destroy(extra.gameObject);
        // Other creatures within 50 m are removed so later drops near the ship can only come from
        // guardians.
        foreach (var c in Character.GetAllCharacters().ToList())
            if (c != null && !c.IsPlayer() && !BurialShip.IsMob(c) &&
                Vector3.Distance(c.transform.position, ship.transform.position) < 50f)
                ZNetScene.instance.Destroy(c.gameObject);
        // Snapshot of existing drops so the checks below consider only items that appear
        // afterwards.
        var dropsBefore = new HashSet<ItemDrop>(
            UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
        var deaths = new List<Vector3>();
        var stand = ship.transform.position - fw * 9f;
        Move(p, stand + Vector3.up);
        p.SetLookDir((ship.transform.position - stand).normalized);
        yield return W(0.5f);
        // StateNow values as these checks use them: 0 sealed, 1 woken, 2 defeated, 4 emptied.
        Ac(ship.StateNow == 0, "sealed before waking");
        ship.Interact(p, false, false);
        yield return W(1.0f);
        Ac(ship.StateNow == 1, "woken: state " + ship.StateNow);
        yield return Shot("ship-woken", 0.5f);
        // the hold believes in one waking
        var second = true;
        // Asks the server to move the ship from state 0 to 1 again. The flag starts true, so a
        // missing answer within 0.6 s also fails the check.
        Encounter.Claim(ship.GetComponent<ZNetView>(), 0, 1, ok => second = ok);
        yield return W(0.6f);
        Ac(!second, "a second waking is refused by the server");
        var waves = ship.Waves;
        int seen = 0;
        float t = 0f;
        // The counter advances 0.5 per pass, so the loop gives up after 240 passes even if the
        // ship never leaves state 1.
        while (t < 120f && ship.StateNow == 1)
        {
            var mobs = Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && BurialShip.IsMob(c)).ToList();
            if (mobs.Count > 0)
            {
                // seen holds the highest wave already logged, so each wave is reported and
                // level-checked once.
                if (ship.Wave > seen)
                {
                    seen = ship.Wave;
                    var c = mobs[0];
                    Line($"  wave {seen}/{waves}: {mobs.Count} undead " +
                        $"({string.Join(", ", mobs.Select(x => Utils.GetPrefabName(x.gameObject)).Distinct())}), " +
                        $"level {CreatureLevels.Of(c)}, hp {c.GetMaxHealth():0}");
                    Ac(mobs.All(x => CreatureLevels.Of(x) == ship.Level), $"wave {seen}: every guardian has the ship's level {ship.Level}");
                    if (seen == 2) yield return Shot("ship-wave", 0.2f);
                }
                // Every live guardian is killed with 1e7 damage credited to the player, and its
                // position is kept for the drop check.
                foreach (var c in mobs)
                {
                    deaths.Add(c.transform.position);
                    c.Damage(new HitData { m_damage = { m_damage = 1e7f }, m_point = c.transform.position, m_attacker = p.GetZDOID() });
                }
            }
            yield return W(0.5f);
            t += 0.5f;
        }
        // A wave counts only if at least one of its guardians was alive during a pass, so a wave
        // that died between passes is missed.
        Ac(seen == waves, $"all {waves} waves came ({seen})");
        Ac(ship.StateNow == 2, "defeated after the last wave: state " + ship.StateNow);
        // New drops within 3 m of any recorded death count as guardian loot, which must be zero.
        var near = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d != null && !dropsBefore.Contains(d) &&
                        deaths.Any(x => Vector3.Distance(d.transform.position, x) < 3f)).ToList();
        // Other new drops within 30 m are only logged and do not fail the step.
        var stray = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => d != null && !dropsBefore.Contains(d) && !near.Contains(d) &&
                        Vector3.Distance(d.transform.position, ship.transform.position) < 30f).ToList();
        if (stray.Count > 0)
            Line("  other new items around the ship (not at a guardian's death): " +
                string.Join(", ", stray.Select(d => Utils.GetPrefabName(d.gameObject))));
        Ac(near.Count == 0, "the guardians dropped nothing of their own (" + near.Count +
            " items at " + deaths.Count + " deaths: " +
            string.Join(", ", near.Select(d => Utils.GetPrefabName(d.gameObject))) + ")");
        yield return Shot("ship-defeated", 0.3f);
        // the gifts come out as real world pieces and the hold empties itself
        ship.Interact(p, false, false);
        t = 0f;
        while (t < 20f && ship.StateNow != 4)
        {
            if (t > 1.3f && t < 1.6f) yield return Shot("ship-burst", 0f);
            yield return W(0.25f);
            t += 0.25f;
        }
        // Counts every drop within 80 m, not only new ones, and needs at least four.
        var gifts = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => Vector3.Distance(d.transform.position, ship.transform.position) < 80f).ToList();
        var munin = gifts.Count;
        Ac(ship.StateNow == 4 && munin >= 4,
            $"gifts ejected: {munin} items ({string.Join(", ", gifts.Select(d => Utils.GetPrefabName(d.gameObject) + "@" + Vector3.Distance(d.transform.position, ship.transform.position).ToString("0")))}), ship {ship.StateNow}");
        yield return Shot("ship-empty", 0.5f);
        var again = true;
        // Claiming the move from state 2 to 3 after emptying must also be refused.
        Encounter.Claim(ship.GetComponent<ZNetView>(), 2, 3, ok => again = ok);
        yield return W(0.6f);
        Ac(!again, "taking the gifts again is refused");
        // Drops within 30 m and the ship are cleared before the leave test.
        foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (Vector3.Distance(d.transform.position, ship.transform.position) < 30f)
                ZNetScene.instance.Destroy(d.gameObject);
        ZNetScene.instance.Destroy(ship.gameObject);
        // turning away seals it again
        Tunables.TestSet("ship.leave", 3f);
        // stand plus fw * 9 is the first ship's position, so the new Barrow ship takes the same
        // spot.
        var other = BurialShip.SpawnAt(stand + fw * 9f, 0, BurialShip.Cargo.Seafarer, BurialShip.Hazard.Barrow, 3, false);
        yield return W(0.6f);
        other.Interact(p, false, false);
        t = 0f;
        // Waits up to 8 s for at least one guardian to appear after waking.
        while (t < 8f && !Character.GetAllCharacters().Any(c => BurialShip.IsMob(c))) { yield return W(0.5f); t += 0.5f; }
        var before = Character.GetAllCharacters().Count(c => BurialShip.IsMob(c));
        // The Id is kept because moving 400 m away may unload the ship; the object is looked up
        // again by Id below.
        var otherId = other != null ? other.Id : "";
        // The player goes 400 m back and 30 m up for 8 s so the ship is left unattended.
        Move(p, stand - fw * 400f + Vector3.up * 30f);
        yield return W(8f);
        // sit in front and wait for the idlers to drift home
        Move(p, stand + Vector3.up);
        int dead = 0;
        t = 0f;
        while (t < 20f)
        {
            yield return W(1f);
            if (other == null) other = BurialShip.Ships.FirstOrDefault(x => x != null && x.Id == otherId);
            // Despite its name, dead counts guardians that are still alive.
            dead = Character.GetAllCharacters().Count(c => BurialShip.IsMob(c) && !c.IsDead());
            // t % 4 < 1 logs at t = 0, 4, 8, 12 and 16.
            if (t % 4f < 1f)
                Line($"  back at the ship +{t:0}s: state {(other != null ? other.StateNow : -1)}, " +
                    $"owner {other != null && other.GetComponent<ZNetView>().IsOwner()}, guardians {dead}");
            // Stops early once the ship is sealed again and no guardian is alive.
            if (other != null && other.StateNow == 0 && dead == 0) break;
            t += 1f;
        }
        // Diagnostic only: counts world records with the ship prefab hash and this encounter id,
        // to show whether the ship exists but is not loaded.
        if (other == null)
        {
            var recs = 0;
            foreach (var z in ZDOMan.instance.m_objectsByID.Values)
                if (z.GetPrefab() == "PoV_BurialShip".GetStableHashCode() &&
                    z.GetString("pt.enc.id", "") == otherId) recs++;
            Line($"  the ship {otherId} is not loaded back: records {recs}, ships loaded {BurialShip.Ships.Count}");
        }
        Ac(other != null && other.StateNow == 0 && dead == 0,
            $"everyone left: {before} guardians before, {dead} after, state {(other != null ? other.StateNow : -1)}");
        Tunables.TestSet("ship.leave", null);
        if (other != null) ZNetScene.instance.Destroy(other.gameObject);
        // Removes only the guardians this client owns.
        foreach (var c in Character.GetAllCharacters().ToList())
            if (c != null && BurialShip.IsMob(c) && c.m_nview.IsOwner())
                ZNetScene.instance.Destroy(c.gameObject);
        Clear(p);
        Line("  ship: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
    }

    /// <summary>
    /// Each of three cases (Karve with cargo, Karve empty, VikingShip with cargo) passes if packing
    /// succeeds, the crate weighs recipe plus hold within 0.01, and the bag grows by that amount
    /// within 0.5. The portal crate prefab is then compared with the portal recipe weight alone.
    /// </summary>
    static IEnumerator ShipWeight1141(Player p)
    {
        ErrStart();
        var scene = ZNetScene.instance;
        var bad = 0;
        foreach (var (shipName, cargo) in new[]
                     { ("Karve", true), ("Karve", false), ("VikingShip", true) })
        {
            var at = p.transform.position + p.transform.forward * 12f;
            // Places the ship 12 m ahead and 1 m above the ground.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 1f;
            var ship = UnityEngine.Object.Instantiate(scene.GetPrefab(shipName), at, Quaternion.identity);
            var piece = ship.GetComponent<Piece>();
            var hull = ship.GetComponentInChildren<Ship>();
            var hold = ship.GetComponentInChildren<Container>();
            // Marks the test player as the piece's builder before packing.
            piece.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            yield return new WaitForSecondsRealtime(0.3f);
            var recipe = ShipCrate.RecipeWeight(piece);
            var holdW = 0f;
            // Log text listing name, amount and unit weight for each recipe row.
            var recipeRows = string.Join(", ", piece.m_resources.Select(r =>
                r.m_resItem.name + " " + r.m_amount + "x" + r.m_resItem.m_itemData.m_shared.m_weight.ToString("0.##")));
            if (cargo && hold != null)
            {
                // like a raid: ore, scrap, a bit of wood and treasure
                foreach (var (item, n) in new[] { ("CopperOre", 30), ("IronScrap", 20), ("Wood", 50), ("Coins", 200) })
                    hold.GetInventory().AddItem(item, n, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                // Calls the container's non-public Save so the added items are written to its
                // stored data before packing reads the ship.
                Traverse.Create(hold).Method("Save").GetValue();
                foreach (var c in hold.GetInventory().GetAllItems()) holdW += c.GetWeight(-1);
            }
            var bagBefore = p.GetInventory().GetTotalWeight();
            // Pack is not public, so it is invoked by reflection with the player, the piece and
            // the hull.
            var packed = Traverse.Create(typeof(ShipCrate)).Method("Pack", p, piece, hull).GetValue<bool>();
            yield return new WaitForSecondsRealtime(0.3f);
            // The crate is found by its drop prefab name, PT_PackedShip_ followed by the ship
            // prefab name.
            var crate = p.GetInventory().GetAllItems().FirstOrDefault(x =>
                x.m_dropPrefab != null && x.m_dropPrefab.name == "PT_PackedShip_" + shipName);
            var crateW = crate != null ? crate.GetWeight(-1) : -1f;
            var expected = recipe + holdW;
            var bagAfter = p.GetInventory().GetTotalWeight();
            var shown = crate != null ? crate.GetTooltip(-1) : "";
            // The tooltip check looks for the weight with one decimal; it is reported but does not
            // affect ok.
            var inTip = crate != null && shown.Contains(crateW.ToString("0.0"));
            var ok = packed && crate != null && Mathf.Abs(crateW - expected) < 0.01f &&
                     Mathf.Abs(bagAfter - bagBefore - expected) < 0.5f;
            if (!ok) bad++;
            Line($"  t1141 {shipName} {(cargo ? "with cargo" : "empty hold")}: recipe [{recipeRows}] = {recipe:0.##}, " +
                $"hold {holdW:0.##}, crate weight {crateW:0.##} " +
                $"(expected {expected:0.##}), " +
                $"bag weight {bagBefore:0.#} -> {bagAfter:0.#} (expected +{expected:0.#}), weight in tooltip {inTip}{(ok ? "" : "  ! FAIL")}");
            // Removing the crate keeps the next case from carrying its weight.
            if (crate != null) p.GetInventory().RemoveItem(crate);
        }
        var portal = scene.GetPrefab("portal_wood");
        // Only the prefab's item data is weighed here; no portal is packed.
        var portalCrate = ObjectDB.instance.GetItemPrefab("PT_PackedPortal_portal_wood")
            ?.GetComponent<ItemDrop>()?.m_itemData;
        if (portal != null && portalCrate != null)
        {
            var recipe = ShipCrate.RecipeWeight(portal.GetComponent<Piece>());
            var crateW = portalCrate.GetWeight(-1);
            var ok = Mathf.Abs(crateW - recipe) < 0.01f;
            if (!ok) bad++;
            Line($"  t1141 portal crate: weight {crateW:0.##} (expected recipe {recipe:0.##}){(ok ? "" : "  ! FAIL")}");
        }
        else Line("  ! t1141 portal crate prefab not found");
        Line(bad == 0 ? "  t1141 packed weight: OK" : $"  t1141 packed weight: {bad} problem(s)");
        Line("  errors: " + ErrStop());
    }

    internal static void jmm(string s)
    {
        // Centered on-screen message, also written to the log.
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, s, 0, null, false, true);
        Line("  show: " + s);
    }

    /// <summary>
    /// Three showcases of 20 s each, with real-time waits: aftershock with a sledge, parry stun
    /// with a buckler, and mace stagger against one target.
    /// </summary>
    static IEnumerator ShowStep(Player p)
    {
        p.SetGodMode(true);
        var cam = GameCamera.instance;
        if (cam != null) cam.m_distance = 6f;
        Clear(p);
        var aft = Give(p, "SledgeIron");
        p.EquipItem(aft);
        Rows(new Mod(Stat.AftershockChance, 1f, false));
        yield return new WaitForSecondsRealtime(0.4f);
        var fwd = Fwd(p);
        var right = Right(p);
        var greys = new List<Character>();
        // Four greydwarfs stand in a row 2.2 m ahead at sideways offsets of -1.5, -0.5, 0.5 and
        // 1.5 m.
        for (int i = 0; i < 4; i++)
            greys.Add(RaMob("Greydwarf", p.transform.position + fwd * 2.2f + right * (i - 1.5f), 100000f));
        yield return new WaitForSecondsRealtime(ArenaFlat);
        Calm(greys);
        jmm("Aftershock - troll ground slam");
        float t1 = Time.realtimeSinceStartup + 20f;
        // One swing every 3.2 s over 20 s gives seven swings.
        while (Time.realtimeSinceStartup < t1)
        {
            RaSwing(p, false);
            yield return new WaitForSecondsRealtime(3.2f);
        }
        Gone(greys);
        yield return new WaitForSecondsRealtime(1f);
        Clear(p);
        var par = Give(p, "ShieldBronzeBuckler");
        p.EquipItem(par);
        // Thorns off so the enemies do not die and the flash stays visible
        Rows(Quiet(new[] { new Mod(Stat.ParryStunArea, 1f, false), Off(Stat.ParryThorns), Off(Stat.ParryDoubleThorns) }));
        yield return new WaitForSecondsRealtime(0.4f);
        fwd = Fwd(p);
        right = Right(p);
        var mpos = p.transform.position;
        // Places enemies 1.6 m ahead at a, 1.5 m to each side of a at b and c, and 1.5 m beyond a
        // at e.
        var a = mpos + fwd * 1.6f;
        var b = a + right * 1.5f;
        var c = a - right * 1.5f;
        var e = a + fwd * 1.5f;
        var gd = Spawn("Greydwarf", a, b, c, e);
        yield return new WaitForSecondsRealtime(ArenaFlat);
        Still(gd);
        jmm("Stunning Answer - parry flash on each staggered enemy");
        float t2 = Time.realtimeSinceStartup + 20f;
        while (Time.realtimeSinceStartup < t2)
        {
            // All four are put back in place at the start of each 3 s cycle.
            Put(gd[0], a, p);
            Put(gd[1], b, p);
            Put(gd[2], c, p);
            Put(gd[3], e, p);
            yield return new WaitForSecondsRealtime(0.3f);
            Take(p, gd[0], 10f, 2);
            yield return new WaitForSecondsRealtime(2.7f);
        }
        Gone(gd);
        yield return new WaitForSecondsRealtime(1f);
        Clear(p);
        var mace = Give(p, "MaceIron");
        p.EquipItem(mace);
        Rows(new Mod(Stat.MasteryStagger1, 1f, false));
        yield return new WaitForSecondsRealtime(0.4f);
        fwd = Fwd(p);
        var target = RaMob("Greydwarf", p.transform.position + fwd * 1.8f, 100000f);
        var one = new List<Character> { target };
        yield return new WaitForSecondsRealtime(ArenaFlat);
        Still(one);
        jmm("Crush - Elder stomp");
        float t3 = Time.realtimeSinceStartup + 20f;
        while (Time.realtimeSinceStartup < t3)
        {
            // Ends the showcase early if the target is gone.
            if (target == null) break;
            Put(target, p.transform.position + fwd * 1.8f, p);
            Look(p, target);
            var th = target.GetStaggerTreshold();
            // Sets stagger damage to the midpoint between the stagger.primed tunable and 1 of the
            // threshold; a tunable of 0.6 gives 0.8 times the threshold.
            target.m_staggerDamage = th * Mathf.Lerp(Tunables.Of("stagger.primed"), 1f, 0.5f);
            RaSwing(p, false);
            yield return new WaitForSecondsRealtime(3.2f);
        }
        Gone(one);
        Rows();
        Clear(p);
    }

    static IEnumerator MonoCountStep()
    {
        var con = Console.instance;
        if (con == null) { Line("  ! no console"); yield break; }
        // Remembers the buffer length so only lines the command adds within the next second are
        // echoed.
        int from = con.m_chatBuffer.Count;
        con.TryRunCommand("pt_monolith_count", false, true);
        yield return new WaitForSecondsRealtime(1f);
        for (int i = from; i < con.m_chatBuffer.Count; i++) Line("  console: " + con.m_chatBuffer[i]);
    }
}
