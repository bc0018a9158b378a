/*
 * Self-test coroutines that drive a live player through checks and log one line per result.
 * ShipStep places one burial ship per cargo kind and checks each ship's level against its spot. It
 * then keeps a single ship and walks it through waking, its guardian waves, defeat, the gift burst
 * and the refusal of repeat claims. Last, it leaves and returns to check that a second ship
 * reseals. ShipWeight1141 packs real ships and compares crate weight with build cost plus hold
 * contents. ShowStep plays three talents for twenty seconds each, and MonoCountStep echoes a
 * console command's output.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator ShipStep(Player p)
    {
        // ErrStart here pairs with ErrStop in the closing summary line, so the error count
        // reported covers exactly this step.
        ErrStart();
        // Reset so the closing summary, which prints acBad as the number of problems, counts only
        // this step's checks.
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);
        // Yielding the nested enumerator holds this step until the arena move has finished, before
        // any position is read from the player.
        yield return ToArena(p);
        var cam = GameCamera.instance;
        var fw = Fw(p);
        // Cross(up, forward) gives the horizontal right-hand direction in Unity's left-handed
        // axes, used to spread the ships sideways.
        var right = Vector3.Cross(Vector3.up, fw);
        var ships = new List<Encounters.BurialShip>();
        // The loop casts 0 through 5 to Cargo, so one ship is placed for each of six cargo values.
        for (var i = 0; i < 6; i++)
        {
            // The ships sit 14 m apart on a row 16 m ahead, centred on the player: i=0 gives an
            // offset of -2.5×14 = -35 m and i=5 gives +35 m.
            var at = p.transform.position + fw * 16f + right * ((i - 2.5f) * 14f);
            // When no solid height is found, the point keeps the player's own height.
            if (ZoneSystem.instance.GetSolidHeight(at, out var h, 1000)) at.y = h;
            // The yaw is the player's facing plus 180°, so each ship is turned to face back toward
            // the player.
            var placed = Encounters.BurialShip.SpawnAt(at, 180f + Quaternion.LookRotation(fw).eulerAngles.y,
                (Encounters.BurialShip.Cargo)i, Encounters.BurialShip.Hazard.None, 3, false);
            Ac(placed != null, $"ship {(Encounters.BurialShip.Cargo)i} placed");
            if (placed != null) ships.Add(placed);
        }

        // Time passes before level and part count are read from the freshly spawned ships.
        yield return W(1.5f);

        foreach (var s in ships)
        {
            var lv = s.Level;
            // A ship passes only when its level equals the level computed for its position and
            // that level is above zero.
            var want = Encounters.Encounter.LevelAt(s.transform.position);
            Ac(lv == want && lv > 0, $"{s.Kind}: level {lv} (place {want}), {s.transform.childCount} parts");
            if (cam != null) cam.m_distance = 8f;
            // The viewpoint is 10 m on the player's side of the ship, half a metre above its base,
            // and looks slightly downward.
            var stand = s.transform.position - fw * 10f;
            stand.y = s.transform.position.y + 0.5f;
            Move(p, stand);
            p.SetLookDir((s.transform.position - stand + Vector3.down * 2f).normalized);
            yield return W(1.2f);
            yield return Shot("ship-" + s.Kind.ToString().ToLowerInvariant(), ArenaBumpsMax);
        }

        // The rest of the step needs at least one placed ship, and it uses the first one.
        var ship = ships[0];
        // one at a time for the rest: two ships on one ground is three tides of roaming undead and thirty problems
        foreach (var extra in ships.Skip(1))
            ZNetScene.instance.Destroy(extra.gameObject);
        // the ground around, so every undead found after this is one of this wake's
        foreach (var c in Character.GetAllCharacters().ToList())
        {
            // The ship's own guardians and players are spared; any other character within 50 m is
            // removed.
            if (c == null || c.IsPlayer() || Encounters.BurialShip.IsMob(c)) continue;
            if (Vector3.Distance(c.transform.position, ship.transform.position) < 50f)
                ZNetScene.instance.Destroy(c.gameObject);
        }
        // Drops already in the world are recorded so that every later count can tell new items
        // from old ones.
        var dropsBefore = new HashSet<ItemDrop>(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
        var deaths = new List<Vector3>();
        var stand2 = ship.transform.position - fw * 9f;
        Move(p, stand2 + Vector3.up);
        p.SetLookDir((ship.transform.position - stand2).normalized);
        yield return W(0.5f);
        Ac(ship.StateNow == (int)Encounters.Encounter.State.Sealed, "sealed before waking");

        // First interaction wakes the sealed ship.
        ship.Interact(p, false, false);
        yield return W(1.0f);
        Ac((Encounters.Encounter.State)ship.StateNow == Encounters.Encounter.State.Active, $"woken: state {ship.StateNow}");
        yield return Shot("ship-woken", 0.5f);
        // The flag starts true, so the refusal check passes only if the callback runs within the
        // wait and reports false. The claim asks for Sealed to Active on a ship that is already
        // Active.
        var second = true;
        Encounters.Encounter.Claim(ship.GetComponent<ZNetView>(), (int)Encounters.Encounter.State.Sealed,
            (int)Encounters.Encounter.State.Active, ok => second = ok);
        yield return W(0.6f);
        Ac(!second, "a second waking is refused by the server");

        // kill each wave as they come, and count the gifts at the end; a wave is noted as it appears
        var waves = ship.Waves;
        var seen = 0;
        var t = 0f;
        // Runs for at most 120 s of counted waits and ends early once the ship leaves Active.
        while (t < 120f && (Encounters.Encounter.State)ship.StateNow == Encounters.Encounter.State.Active)
        {
            var mobs = Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && Encounters.BurialShip.IsMob(c)).ToList();
            if (mobs.Count > 0)
            {
                // A wave is logged when the ship's wave counter moves past the last one seen. If
                // the counter jumps from 1 to 3 between polls, only wave 3 is logged, and seen
                // still ends at 3.
                if (ship.Wave > seen)
                {
                    seen = ship.Wave;
                    var first = mobs[0];
                    Line($"  wave {seen}/{waves}: {mobs.Count} undead " +
                         $"({string.Join(", ", mobs.Select(x => Utils.GetPrefabName((Object)x.gameObject)).Distinct())}), " +
                         $"level {CreatureLevels.Of(first)}, hp {first.GetMaxHealth():0}");
                    // Every live guardian, not only the first one logged, must share the ship's
                    // level.
                    Ac(mobs.All(x => CreatureLevels.Of(x) == ship.Level),
                        $"wave {seen}: every guardian has the ship's level {ship.Level}");
                    // Only the second wave is photographed.
                    if (seen == 2) yield return Shot("ship-wave", 0.2f);
                }
                // one swing a mob
                foreach (var m in mobs)
                {
                    // Each position is stored before the killing hit, so drops found later within
                    // 3 m of it can be attributed to a guardian's death.
                    deaths.Add(m.transform.position);
                    // Ten million plain damage, credited to the player's ZDOID, kills any guardian
                    // in one hit.
                    var hit = new HitData { m_damage = new HitData.DamageTypes { m_damage = 10000000f },
                        m_point = m.transform.position, m_attacker = p.GetZDOID() };
                    m.Damage(hit);
                }
            }

            yield return W(0.5f);
            // t adds the requested wait rather than measured time, so the 120 s bound counts loop
            // passes at 0.5 s each.
            t += 0.5f;
        }

        // Passes only if the last wave was seen while the ship was still Active.
        Ac(seen == waves, $"all {waves} waves came ({seen})");
        Ac((Encounters.Encounter.State)ship.StateNow == Encounters.Encounter.State.Defeated,
            $"defeated after the last wave: state {ship.StateNow}");
        // New drops lying within 3 m of any recorded death position.
        var near = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d =>
            d != null && !dropsBefore.Contains(d) && deaths.Any(x => Vector3.Distance(d.transform.position, x) < 3f)).ToList();
        // New drops within 30 m that are not beside a death are only logged, never failed.
        var stray = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d =>
            d != null && !dropsBefore.Contains(d) && !near.Contains(d) &&
            Vector3.Distance(d.transform.position, ship.transform.position) < 30f).ToList();
        if (stray.Count > 0)
            Line("  other new items around the ship (not at a guardian's death): " +
                 string.Join(", ", stray.Select(d => Utils.GetPrefabName((Object)d.gameObject))));
        // the guardians drop nothing: no item the fight spilled is confused with the ship's gifts
        Ac(near.Count == 0, $"the guardians dropped nothing of their own " +
                            $"({near.Count} items at {deaths.Count} deaths: {string.Join(", ", near.Select(d => Utils.GetPrefabName((Object)d.gameObject)))})");
        yield return Shot("ship-defeated", ArenaBumpsMax);
        // Interacting again, now that the ship is Defeated, starts the opening; the loop waits up
        // to 20 s for Empty.
        ship.Interact(p, false, false);
        t = 0f;
        while (t < 20f && (Encounters.Encounter.State)ship.StateNow != Encounters.Encounter.State.Empty)
        {
            // With t stepping by 0.25, only t = 1.5 lies inside (1.3, 1.6), so exactly one burst
            // photo is taken.
            if (t > 1.3f && t < 1.6f)
                yield return Shot("ship-burst", 0f);
            yield return W(0.25f);
            t += 0.25f;
        }

        // what the cargo yields, counted
        var gifts = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => Vector3.Distance(d.transform.position, ship.transform.position) < 80f).ToList();
        var got = gifts.Count;
        Ac((Encounters.Encounter.State)ship.StateNow == Encounters.Encounter.State.Empty && got >= 4,
            $"gifts ejected: {got} items ({string.Join(", ", gifts.Select(d => Utils.GetPrefabName((Object)d.gameObject) + "@" + Vector3.Distance(d.transform.position, ship.transform.position).ToString("0")))}), " +
            $"ship {ship.StateNow}");
        yield return Shot("ship-empty", 0.5f);
        // Same pattern as the waking claim: the flag starts true, and a Defeated-to-Opening claim
        // on an emptied ship must be refused within the wait.
        var again = true;
        Encounters.Encounter.Claim(ship.GetComponent<ZNetView>(), (int)Encounters.Encounter.State.Defeated,
            (int)Encounters.Encounter.State.Opening, ok => again = ok);
        yield return W(0.6f);
        Ac(!again, "taking the gifts again is refused");

        // Drops within 30 m and then the ship are removed, so the leave test starts on empty
        // ground.
        foreach (var d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (Vector3.Distance(d.transform.position, ship.transform.position) < 30f)
                ZNetScene.instance.Destroy(d.gameObject);
        ZNetScene.instance.Destroy(ship.gameObject); // reset for the leave test

        // leave the arena, the company still standing
        Tunables.TestSet("ship.leave", 3f);
        // stand2 is 9 m in front of the old ship, so stand2 + fw×9 is the old ship's own spot.
        // This ship has Seafarer cargo and the Barrow hazard.
        var other = Encounters.BurialShip.SpawnAt(stand2 + fw * 9f, 0f, Encounters.BurialShip.Cargo.Seafarer,
            Encounters.BurialShip.Hazard.Barrow, 3, false);
        yield return W(0.6f);
        other.Interact(p, false, false);                 // the undead are awake and chasing
        t = 0f;
        // Waits up to 8 s for the first guardian to appear after waking.
        while (t < 8f && !Character.GetAllCharacters().Any(c => Encounters.BurialShip.IsMob(c)))
        {
            yield return W(0.5f);
            t += 0.5f;
        }

        var before = Character.GetAllCharacters().Count(c => Encounters.BurialShip.IsMob(c));
        // The Id is kept because the ship object can unload while the player is away; it is empty
        // if spawning gave null.
        var otherId = other != null ? other.Id : "";
        // The player goes 400 m back and 30 m up, stays 8 s, then returns to the ship's front.
        Move(p, stand2 - fw * 400f + Vector3.up * 30f);
        yield return W(8f);
        Move(p, stand2 + Vector3.up);
        var after = 0;
        t = 0f;
        while (t < 20f)
        {
            yield return W(1f);
            // A destroyed Unity object compares equal to null, so a reloaded ship is looked up
            // again by its saved Id.
            if (other == null) other = Encounters.BurialShip.Ships.FirstOrDefault(x => x != null && x.Id == otherId);
            after = Character.GetAllCharacters().Count(c => Encounters.BurialShip.IsMob(c) && !c.IsDead());
            // With t stepping by 1, the remainder is below 1 only at t = 0, 4, 8, 12 and 16, so a
            // status line is logged every four seconds.
            if (t % 4f < 1f)
                Line($"  back at the ship +{t:0}s: state {(other != null ? other.StateNow : -1)}, owner {other != null && other.GetComponent<ZNetView>().IsOwner()}, guardians {after}");
            // The wait ends as soon as the ship is Sealed again and no live guardian remains.
            if (other != null && (Encounters.Encounter.State)other.StateNow == Encounters.Encounter.State.Sealed && after == 0) break;
            t += 1f;
        }

        // When the ship never reloads, the saved ZDOs for the ship prefab carrying this Id are
        // counted, to tell an unloaded record from a lost one.
        if (other == null)
        {
            var records = 0;
            foreach (var z in ZDOMan.instance.m_objectsByID.Values)
                if (z.GetPrefab() == "PoV_BurialShip".GetStableHashCode() &&
                    z.GetString("pt.enc.id") == otherId) records++;
            Line($"  the ship {otherId} is not loaded back: records {records}, ships loaded {Encounters.BurialShip.Ships.Count}");
        }
        // Passes only with the ship reloaded, Sealed and no live guardians left.
        Ac(other != null && (Encounters.Encounter.State)other.StateNow == Encounters.Encounter.State.Sealed && after == 0,
            $"everyone left: {before} guardians before, {after} after, state {(other != null ? other.StateNow : -1)}");
        Tunables.TestSet("ship.leave", null);
        if (other != null)
            ZNetScene.instance.Destroy(other.gameObject);
        // Leftover guardians are destroyed only where this client owns their network view.
        foreach (var c in Character.GetAllCharacters().ToList())
            if (c != null && Encounters.BurialShip.IsMob(c) && c.m_nview.IsOwner())
                ZNetScene.instance.Destroy(c.gameObject);

        Clear(p);
        Line($"  ship: {(acBad == 0 ? "OK" : acBad + " problem(s)")}; errors: {ErrStop()}");
    }

    // ---- Aftershock, Stunning Answer, Crush, each shown for twenty seconds ----
    private static IEnumerator ShowStep(Player p)
    {
        // God mode keeps the player alive through twenty seconds of enemies for each talent.
        p.SetGodMode(true);
        var cam = GameCamera.instance;
        if (cam != null) cam.m_distance = 6f;

        // ---- 1126 Aftershock ----
        Clear(p);
        var axe = Give(p, "SledgeIron");
        p.EquipItem(axe, true);
        // Rows sets the talent rows for the demo that follows; it is called with no mods after the
        // last one.
        Rows(new Mod(Stat.AftershockChance, 1f, false));
        yield return new WaitForSecondsRealtime(0.4f);
        var fwd = Fwd(p);
        var right = Right(p);
        var greys = new List<Character>();
        // Four greydwarfs stand in a row 2.2 m ahead, at sideways offsets of -1.5, -0.5, 0.5 and
        // 1.5 m.
        for (var i = 0; i < 4; i++)
            greys.Add(RaMob("Greydwarf", p.transform.position + fwd * 2.2f + right * (i - 1.5f), 100000f));
        yield return new WaitForSecondsRealtime(1.2f);
        Calm(greys);

        jmm("Aftershock - troll ground slam");
        // A swing every 3.2 s against a 20 s real-time deadline gives seven swings, at 0, 3.2, …
        // 19.2 s.
        var end = Time.realtimeSinceStartup + 20f;
        while (Time.realtimeSinceStartup < end)
        {
            RaSwing(p, false);
            yield return new WaitForSecondsRealtime(3.2f);
        }

        Gone(greys);
        yield return new WaitForSecondsRealtime(1f);
        Clear(p);

        // ---- 1128 Stunning Answer ----
        var d = Give(p, "ShieldBronzeBuckler");
        p.EquipItem(d, true);
        // Parry stun area is enabled, and both thorn stats are passed through Off.
        Rows(Quiet(
            new Mod(Stat.ParryStunArea, 1f, false),
            Off(Stat.ParryThorns), Off(Stat.ParryDoubleThorns)));
        yield return new WaitForSecondsRealtime(0.4f);
        fwd = Fwd(p);
        right = Right(p);
        var at = p.transform.position;
        // Layout: a stands 1.6 m ahead, b and c stand 1.5 m to each side of a, and d stands 1.5 m
        // behind a.
        var aAt = at + fwd * 1.6f;
        var bAt = aAt + right * 1.5f;
        var cAt = aAt - right * 1.5f;
        var dAt = aAt + fwd * 1.5f;
        var gd = Spawn("Greydwarf", aAt, bAt, cAt, dAt);
        yield return new WaitForSecondsRealtime(1.2f);
        Still(gd);

        jmm("Stunning Answer - parry flash on each staggered enemy");
        end = Time.realtimeSinceStartup + 20f;
        while (Time.realtimeSinceStartup < end)
        {
            // All four enemies are put back at their spots each round, before the single Take on
            // the first one, about every 3 s.
            Put(gd[0], aAt, p); Put(gd[1], bAt, p); Put(gd[2], cAt, p); Put(gd[3], dAt, p);
            yield return new WaitForSecondsRealtime(0.3f);
            Take(p, gd[0], 10f, 2);
            yield return new WaitForSecondsRealtime(2.7f);
        }

        Gone(gd);
        yield return new WaitForSecondsRealtime(1f);
        Clear(p);

        // ---- 1134 Crush ----
        var mace = Give(p, "MaceIron");
        p.EquipItem(mace, true);
        Rows(new Mod(Stat.MasteryStagger1, 1f, false));
        yield return new WaitForSecondsRealtime(0.4f);
        fwd = Fwd(p);
        var target = RaMob("Greydwarf", p.transform.position + fwd * 1.8f, 100000f);
        var one = new List<Character> { target };
        yield return new WaitForSecondsRealtime(1.2f);
        Still(one);

        jmm("Crush - Elder stomp");
        end = Time.realtimeSinceStartup + 20f;
        while (Time.realtimeSinceStartup < end)
        {
            // The demo ends early if the target has been destroyed.
            if (target == null) break;
            Put(target, p.transform.position + fwd * 1.8f, p);
            Look(p, target);
            var th = target.GetStaggerTreshold();
            // Stagger is primed halfway between stagger.primed and the full threshold: with
            // stagger.primed at 0.6, Lerp gives 0.8, so stagger damage becomes 80% of the
            // threshold before each swing.
            target.m_staggerDamage = th * Mathf.Lerp(Tunables.Of("stagger.primed"), 1f, 0.5f);
            RaSwing(p, false);
            yield return new WaitForSecondsRealtime(3.2f);
        }

        Gone(one);
        Rows();
        Clear(p);
    }

    private static IEnumerator MonoCountStep()
    {
        var con = Console.instance;
        // Without a console, one line is logged and the step ends.
        if (con == null)
        {
            Line("  ! no console");
            yield break;
        }

        // The buffer length is taken before the command runs, so only lines added in the following
        // second are echoed.
        var from = con.m_chatBuffer.Count;
        con.TryRunCommand("pt_monolith_count", false, true);
        yield return new WaitForSecondsRealtime(1f);
        for (var i = from; i < con.m_chatBuffer.Count; i++)
            Line("  console: " + con.m_chatBuffer[i]);
    }
}
