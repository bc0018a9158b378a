/*
 * Runs in-game self-test steps as coroutines, each yielding while the world, the player or the
 * arena settles. Every step calls ErrStart, zeroes acBad, sets its own scene up, checks what
 * results and ends with one summary line that reads OK only when acBad is still zero, followed by
 * ErrStop's result. The mirror steps place an encounter next to the player, walk through its
 * glass, and count and fill mirror records across the generated zones. The sword step equips a
 * unique item and reads the wearer's stats under two armour values, and the zone step walks fixed
 * points toward a stone at the origin. Cleanup sits in finally blocks, or at the end of a step, so
 * a failed step still gives back control, items and placed objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
    /// <summary>
    /// Places a mirror ahead of the player, waits until its variant is ready, steps through the
    /// glass, inspects the far side's ghosts and then leaves; the finally block runs even when the
    /// step exits early or throws.
    /// </summary>
    static IEnumerator MirrorSurroundStep(Player p)
    {
        ErrStart();
        // Zeroed here so the summary at the end counts only this step's failed checks.
        acBad = 0;
        yield return ToArena(p);
        // Leave any far side still open from an earlier step before acting.
        if (MirrorRoom.Active != null) MirrorRoom.Leave();
        // Polls for Active to become null, with 5 s as the bound, so that no earlier far side is
        // open when the mirror is placed.
        yield return Until(() => MirrorRoom.Active == null, 5f);
        // God mode and a disabled PlayerController hold the player still while the step teleports
        // and turns them; the finally block turns the controller back on, behind the same null
        // check.
        p.SetGodMode(true);
        PlayerController controller = p.GetComponent<PlayerController>();
        if (controller != null) controller.enabled = false;
        MirrorEncounter record = null;
        try
        {
        // Place the encounter directly rather than waiting on the world's roll.
        Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
        // Zeroing y before Normalize keeps the spot 8 m ahead on flat ground even when the player
        // is looking up or down.
        Vector3 at = p.transform.position + fwd * 8f;
        // When a ground height is found, the spot drops onto it; otherwise it keeps the player's
        // height.
        if (ZoneSystem.instance.GetGroundHeight(at, out float group)) at.y = group;
        // The mirror's yaw is taken from -fwd, so it faces back toward the player: a player facing
        // +Z gives a yaw of 180.
        record = MirrorEncounter.SpawnAt(at, Quaternion.LookRotation(-fwd).eulerAngles.y);
        MirrorGlass glass = null;
        yield return Until(() =>
        {
            // The predicate is run again on each poll, so glass ends up holding the nearest glass
            // from the last poll.
            if (record == null || !record.VariantReady) return false;
            glass = MirrorGlass.Nearest(at);
            MirrorFloat map = glass != null ? glass.GetComponent<MirrorFloat>() : null;
            // A glass with no MirrorFloat passes; one that has it must report Whole, and the glass
            // must belong to the record just placed.
            return glass != null
                && MirrorEncounter.Of(glass) == record
                && (map == null || map.Whole);
        }, 15f);
        Ac(record != null && record.VariantReady && glass != null, "mirror has finished choosing and growing its variant");
        if (glass != null && record != null && record.VariantReady)
        {
            // Stand 4 m out along the glass's normal, then step through it.
            Vector3 inside = at + glass.Normal * 4f;
            // The player is placed 0.1 m above the ground height found 4 m out along the glass
            // normal.
            if (ZoneSystem.instance.GetGroundHeight(inside, out float ground)) inside.y = ground + 0.1f;
            Move(p, inside);
            // Pushes the moved transform into the physics scene at once, so anything Enter queries
            // in the same frame sees the new position.
            Physics.SyncTransforms();
            // Enter's return value is only logged; whether entry worked is decided by the wait
            // that follows.
            Line("  mirror entry: " + MirrorRoom.Enter(glass));
            yield return Until(() => MirrorRoom.Active != null
                && MirrorRoom.Active.Glass == glass
                && MirrorRoom.Active.GetComponent<MirrorSky>() != null, 8f);
            MirrorRoom room = MirrorRoom.Active;
            // The sky is read only if the active room still sits on this glass, so a room opened
            // on some other glass yields null and fails the check.
            MirrorSky sky = room != null && room.Glass == glass
                ? room.GetComponent<MirrorSky>() : null;
            Ac(sky != null, "the far side has ambient ghosts");
            if (sky != null)
            {
                // The sky's ghosts, found by their name.
                Transform[] ghosts = sky.GetComponentsInChildren<Transform>()
                    .Where(t => t.name == "PoV_MirrorSkyGhost").ToArray();
                // Near ghosts sit below 6 m over the mirror's ground; far ones
                // hang more than GbClear above it.
                Transform[] low = ghosts.Where(t => t.position.y - at.y < 6f).ToArray();
                int high = ghosts.Count(t => t.position.y - at.y > GbClear);
                // Needs exactly 64 ghosts, at least 20 of them low and more than 10 above GbClear;
                // ghosts between the two heights are not checked.
                Ac(ghosts.Length == 64 && low.Length >= 20 && high > 10,
                    ghosts.Length + " ghosts, " + low.Length + " near eye level, " + high + " overhead");
                // Passing true includes inactive children, so even a disabled Character or
                // Collider fails the check.
                Ac(ghosts.All(t => t.GetComponentInChildren<Character>(true) == null
                    && t.GetComponentInChildren<Collider>(true) == null),
                    "ambient ghosts have no combat bodies or colliders");
                // Each quarter around the mirror holds its own low crowd.
                foreach (float heading in new[] { 0f, 90f, 180f, 270f })
                {
                    // Rotates the flat forward about the up axis: heading 90 turns a forward of +Z
                    // into +X.
                    Vector3 direction = Quaternion.AngleAxis(heading, Vector3.up) * fwd;
                    // Offsets are flattened before the angle is taken, so height never affects the
                    // sector. A 45° limit either side gives four 90° wedges that cover the circle,
                    // and a ghost lying exactly on a boundary counts in both wedges.
                    int sector = low.Count(t => t != null && Vector3.Angle(direction,
                        Vector3.ProjectOnPlane(t.position - at, Vector3.up)) <= 45f);
                    Ac(sector >= 3, sector + " low ghosts in sector " + heading + "°");
                    // Face that sector and capture it.
                    p.transform.rotation = Quaternion.LookRotation(direction);
                    // The body rotation, the look yaw, the pitch and the look direction are all
                    // set to the wedge's heading before the capture; the 0.05 up term lifts the
                    // look slightly above the horizon.
                    p.m_lookYaw = p.transform.rotation;
                    p.m_lookPitch = -3f;
                    p.SetLookDir((direction + Vector3.up * 0.05f).normalized);
                    // The capture is named by its whole-number heading, for example
                    // mirror-surround-90.
                    yield return Shot("mirror-surround-" + heading.ToString("0"), 0.65f);
                }
                // The farthest low ghost keeps its size and keeps moving as
                // the player walks up to it.
                if (MirrorRoom.Active == room && low.Length > 0)
                {
                    // Ordering by squared distance gives the same order as by true distance
                    // without taking square roots.
                    Transform ghost = low.OrderByDescending(t => (t.position - at).sqrMagnitude).First();
                    Vector3 start = ghost.position;
                    Vector3 size = ghost.localScale;
                    // The player is put 1 m below the ghost's start point, so the ghost should sit
                    // within 3 m of the player's centre after the wait.
                    Move(p, start - Vector3.up);
                    Physics.SyncTransforms();
                    yield return W(ArenaBumpsMax);
                    // A destroyed ghost compares equal to null, so both checks fail rather than
                    // throw. Unity's Vector3 == compares within a small tolerance, not bit for
                    // bit.
                    Ac(ghost != null && Vector3.Distance(ghost.position, p.GetCenterPoint()) < 3f
                        && ghost.localScale == size, "ghost retains its size as the player approaches");
                    // More than 0.15 m from the start point after the wait counts as still moving.
                    Ac(ghost != null && Vector3.Distance(ghost.position, start) > 0.15f,
                        "ghost continues along its orbit beside the player");
                }
                MirrorRoom.Leave();
                yield return Until(() => MirrorRoom.Active == null, 5f);
                // A destroyed sky compares equal to null, so this proves it was removed.
                Ac(MirrorRoom.Active == null && sky == null, "ambient ghosts are removed when leaving the far side");
            }
        }
        }
        finally
        {
            // Closes the far side even when the checks above were skipped or threw.
            if (MirrorRoom.Active != null) MirrorRoom.Leave();
            ZNetView view = record != null ? record.GetComponent<ZNetView>() : null;
            // The record is destroyed only by the peer that owns its ZNetView.
            if (view != null && view.IsOwner()) ZNetScene.instance.Destroy(record.gameObject);
            if (controller != null) controller.enabled = true;
        }
        // The step reports OK only when acBad is zero; otherwise it gives the number of failed
        // checks.
        Line("  mirrorsurround: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }



        /// <summary>The mirror sword: the catalogue lists it as a looted unique
        /// sword with four rows, the item rolls all four in its own tier, the
        /// tooltip reads «increased attack damage per 8 points of current armour»,
        /// the wearer gains 1% increased attack damage per 8 armour, its attack
        /// speed is real, it never crits, and an iron sword still does.</summary>
        static IEnumerator MirrorSword1205Step(Player p)
        {
            ErrStart();
            acBad = 0;
            // The step starts with Rows given an empty array and ends the same way; between those
            // calls Rows receives 800 flat armour, then 1500.
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return ToArena(p);
            UniqueGear.Def def = UniqueGear.Find("PT_Unique_MirrorSword");
            Ac(def != null && def.Kind == "sword" && def.Loot && def.Rows.Count == 4,
                "catalogue: a unique sword in loot with four rows" + (def != null ? " (" + def.Rows.Count + ")" : ""));
            ItemDrop.ItemData sword = GiveRaw(p, "PT_Unique_MirrorSword");
            yield return null;
            // The key is taken out of the item's custom data before the checks; the ?. operator
            // skips this when the item or its data is null.
            if (sword?.m_customData != null) sword.m_customData.Remove("pt.unid");
            Ac(sword != null && Rarity.Of(sword) == ItemRarity.Unique, "the item exists and is unique");
            // Leaves with the summary line at once, so the checks below never run on a missing
            // item.
            if (sword == null)
            {
                Line("  mirrorsword1205: " + acBad + " FAIL(s); errors: " + ErrStop());
                yield break;
            }

            // The four rows come from its own tier's lists and are kept on it.
            GearEnvelope en = GearEnvelope.Of(sword);
            Ac(en != null && en.Affixes.Count == 4
                && en.Affixes.All(a => a.Tier == def.TierId),
                "four rows rolled in the sword's own tier " + def.TierId);
            // Its own blade: slashing only, with no spirit or fire damage.
            Ac(sword.m_shared.m_damages.m_slash > 70f
                && sword.m_shared.m_damages.m_spirit == 0f && sword.m_shared.m_damages.m_fire == 0f,
                string.Format("its own blade: {0} slashing and nothing else", sword.m_shared.m_damages.m_slash));
            // Each row is stripped of tags and all rows are joined with " / ", so the substring
            // checks below run on plain text across every row together.
            string rowsText = string.Join(" / ", ItemTooltip.AffixProbe(sword, null).Select(ItemTooltip.StripTags).ToArray());
            Line("  rows: " + rowsText);
            Ac(rowsText.Contains("attack damage") && rowsText.Contains("per 8 points of current armour"),
                "the tooltip reads «increased attack damage per 8 points of current armour»");
            // Also requires that no "×0" text appears anywhere in the rows.
            Ac(rowsText.Contains("armour") && rowsText.Contains("attack speed")
                && rowsText.Contains("never critical strikes") && !rowsText.Contains("×0"),
                "armour, attack speed and the crit price are written");

            // In hand: its rows ride on the wearer.
            p.UnequipAllItems();
            yield return W(0.2f);
            p.EquipItem(sword);
            yield return W(ArenaBumpsMax);
            // The sword's rows as they apply to the wearer; at least four must be present.
            List<Mod> own = GearEvaluator.CharacterRows(sword);
            Ac(p.IsItemEquiped(sword) && own.Count >= 4, "worn in hand; its rows on the wearer: "
                + string.Join(AgComma, own.Select(m => m.Key + " " + m.Value.ToString("0.###")).ToArray()));

            // With 800 flat armour: the sword's own increased armour is 20-30%,
            // and the body armour reflects all increased armour.
            Rows(new[] { new Mod(Stat.ArmorFlat, 800f) });
            yield return W(0.8f);
            // stats is taken once here and read again after the change to 1500 flat armour.
            StatSet stats = Progress.Current.Stats;
            float armour = p.GetBodyArmor();
            float fromGuard = own.Where(m => m.Key == Stat.ArmorPct).Sum(m => m.Value);
            float increased = stats.Get(Stat.ArmorPct);
            // The sword's own share must be 20–30% with a small margin, and the body armour must
            // be within 5% of 800 × (1 + all increased). With 0.25 increased, that is 1000, so
            // anything from 950 to 1050 passes.
            Ac(fromGuard >= 0.199f && fromGuard <= 0.301f
                && Mathf.Abs(armour / (800f * (1f + increased)) - 1f) < 0.05f,
                string.Format("the sword's own {0:P0} increased armour (all {1:P0}): 800 -> {2:0}",
                    fromGuard, increased, armour));
            Subjects attack = Subjects.Of(Subject.Attack);
            float fromArmour = stats.FromSource(Stat.DamagePct, AffixSource.Armour, attack);
            float total = stats.Get(Stat.DamagePct, attack);
            // One percent per 8 armour, written as a fraction: 1000 armour gives 1.25, that is
            // 125%. The total must be at least this share, less a small margin.
            float expected = armour / 8f * 0.01f;
            Ac(Mathf.Abs(fromArmour - expected) < 0.015f && total >= fromArmour - 0.001f,
                string.Format("1% increased attack damage per 8 armour: {0:P0} from {1:0} armour (total increased {2:P0})",
                    fromArmour, armour, total));
            // The attack speed is real.
            float speed = stats.Get(Stat.AttackSpeedPct);
            // Accepts 8%–12% increased attack speed, with a small margin at each end.
            Ac(speed >= 0.079f && speed <= 0.121f,
                string.Format("{0:P0} increased attack speed", speed));
            float crit = CriticalHits.Weapon(WeaponAffixes.For(sword, false), stats, Subjects.None);
            // A chance of 0.0001 or less counts as no crits.
            Ac(crit <= 0.0001f, string.Format("no critical strikes with it: chance {0:P1}", crit));

            // More armour, more damage: the scaling is on the wearer's value.
            Rows(new[] { new Mod(Stat.ArmorFlat, 1500f) });
            yield return W(0.8f);
            float armourMore = p.GetBodyArmor();
            float fromArmourMore = stats.FromSource(Stat.DamagePct, AffixSource.Armour, attack);
            // Going from 800 to 1500 flat raises the armour by a factor of 1.875 before increases,
            // so the armour share must grow by more than half and still match armour / 8 %. For
            // example, 1875 armour gives about 2.34.
            Ac(armourMore > armour && fromArmourMore > fromArmour * 1.5f
                && Mathf.Abs(fromArmourMore - armourMore / 8f
                    * 0.01f) < 0.015f,
                string.Format("more armour, more damage: {0:0} armour -> {1:P0}", armourMore, fromArmourMore));

            // The no-crit rule touches only this sword: an iron one in hand crits
            // as it always did.
            ItemDrop.ItemData iron = GiveRaw(p, "SwordIron");
            yield return null;
            if (iron != null)
            {
                p.EquipItem(iron);
                yield return W(ArenaBumpsMax);
                // The flat armour is set again with the iron sword in hand, and its crit chance is
                // read from the current stats.
                Rows(new[] { new Mod(Stat.ArmorFlat, 800f) });
                yield return W(0.6f);
                float ironCrit = CriticalHits.Weapon(WeaponAffixes.For(iron, false), Progress.Current.Stats, Subjects.None);
                Ac(ironCrit > 0.0001f, string.Format("an iron sword in hand crits as before: {0:P1}", ironCrit));
            }
            MirrorBossRoll("PT_Unique_MirrorSword", 5, Ac);
            // Unequips everything, clears the player and empties the rows, so later steps start
            // without this step's items.
            p.UnequipAllItems();
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(0.2f);
            Line("  mirrorsword1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>Every mirror record this peer knows of, fetched by prefab
        /// in iterative batches.</summary>
    static List<ZDO> MirrorRecords()
    {
        List<ZDO> all = new List<ZDO>();
        int sector = 0;
        // Repeats the call until it returns true; sector carries its place between calls by ref,
        // and each call adds to the same list.
        do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_Mirror", all, ref sector));
        return all;
    }

        /// <summary>The mirror's zone roll, asked of the seed: it agrees with
        /// itself asked twice for every zone the game has made, the fill puts
        /// exactly the missing mirrors, no zone holds two, a second fill puts
        /// nothing, the nearest standing mirror gets a map pin, and a mirror
        /// set by hand is counted and is the nearest.</summary>
    static IEnumerator MirrorWorld1130Step(Player p)
    {
        ErrStart();
        acBad = 0;
        ZoneSystem zs = ZoneSystem.instance;
        // The fill and the census below need this peer to host the world and to have generated
        // zones.
        Ac(ZNet.instance != null && ZNet.instance.IsServer() && zs != null
            && zs.m_generatedZones.Count > 0,
            "the test world is hosted here with made zones (" + (zs != null ? zs.m_generatedZones.Count : -1) + ")");

        // The seed tells the same place twice, to the metre, for every zone
        // made so far; owed counts the zones the roll passes.
        int owed = 0, match = 0;
        // A copy of the generated zones, so every loop below walks one fixed set even if the game
        // generates more zones meanwhile.
        List<Vector2s> made = new List<Vector2s>(zs.m_generatedZones);
        foreach (Vector2s zone in made)
        {
            bool passes = MirrorEncounter.Roll(zone, out Vector3 at0, out float lvl0);
            bool repeat = MirrorEncounter.Roll(zone, out Vector3 at1, out float lvl1);
            if (passes) owed++;
            if (passes != repeat) continue;
            // A zone matches when both rolls agree on passing and, if it passes, give the same
            // spot exactly and the same level within Approximately. A zone that passes once and
            // fails once is skipped and never matched.
            if (!passes || (at1 == at0 && Mathf.Approximately(lvl1, lvl0))) match++;
        }
        Ac(match == made.Count, "the seed's roll is the same asked twice for every made zone (" + match + "/" + made.Count + "; owed " + owed + ")");

        // Part by part, so a zero names what kept it from being owed:
        // the chance, the land, and room free of things.
        int c0 = 0, g0 = 0, s0 = 0, f0 = 0;
        WorldGenerator wg = WorldGenerator.instance;
        float chance = Tunables.Of("mirror.per-zone");
        foreach (Vector2s zone in made)
        {
            // Each zone gets its own repeatable sequence, seeded from the world seed, its
            // coordinates and fixed constants. Multiplication binds tighter than ^, so each
            // coordinate is scaled before the XOR.
            System.Random r = new System.Random(wg.GetSeed() ^ zone.x * 73471 ^ zone.y * 51803 ^ 202538);
            // NextDouble lies in [0, 1), so a chance of 0.1 lets about one zone in ten go on.
            if (r.NextDouble() >= chance) continue;
            c0++;
            Vector3 zc = ZoneSystem.GetZonePos(zone);
            bool beside = false, fits = false, free = false;
            for (int i = 0; i < 24; i++)
            {
                // Each of the 24 candidates falls in a square of ±28 m around the zone centre,
                // because r.NextDouble() * 2 - 1 lies in [-1, 1).
                Vector3 g = zc + new Vector3((float)(r.NextDouble() * 2 - 1) * 28f, 0f, (float)(r.NextDouble() * 2 - 1) * 28f);
                if (Encounters.Encounter.LandFits(g, 9f, ArenaFlat, out float h2)) beside = true;
                // Free is tried only on a candidate that fits, after moving it to the fitted
                // height. The three flags stay set once any candidate sets them, so each zone
                // counts at most once per part.
                if (Encounters.Encounter.LandFits(g, 4f, 2.5f, out float h)) { fits = true; g.y = h; if (Encounters.Encounter.Free(g, 4f, 0f, false)) free = true; }
            }
            if (fits) g0++;
            if (beside) s0++;
            if (free) f0++;
        }
        Line($"  roll parts: chance {chance:0.###} passes {c0} of {made.Count}; land fits (4 m ring, 2.5 m) {g0} (the old 9 m ring within 1.2 m: {s0}); free of things {f0}; owed {owed}");

        Ac(owed >= 10, "a world of " + made.Count + " made zones owes a fair number of mirrors (" + owed + "; chance " + c0 + ", land " + g0 + ", free " + f0 + ")");
        // The before is counted from where the player stands.
        MirrorEncounter.Census before = MirrorEncounter.Count(p.transform.position);
        Line($"  before: records {before.Records} (standing {before.Standing}, broken {before.Broken}), zones {before.Zones}, owed {before.Due}, missing {before.Missing}");
        int put = MirrorEncounter.Fill();
        // Waits one frame after the fill before counting again.
        yield return null;
        MirrorEncounter.Census after = MirrorEncounter.Count(p.transform.position);
        // The game may make mirrors of its own meanwhile, so the records may
        // grow by more than the fill put; no zone may hold two.
        Dictionary<Vector2s, int> perZone = new Dictionary<Vector2s, int>();
        foreach (ZDO z in after.List)
        {
            if (z == null || !z.IsValid()) continue;
            Vector2s zone = ZoneSystem.GetZone(z.GetPosition());
            // Counts records per zone: the first record in a zone gives 1 and each further one
            // adds one.
            perZone[zone] = perZone.TryGetValue(zone, out int n) ? n + 1 : 1;
        }
        int doubled = 0;
        foreach (KeyValuePair<Vector2s, int> pair in perZone)
        {
            if (pair.Value <= 1) continue;
            // For every zone holding two or more, all its records are listed with position, owner
            // and uid.
            doubled++;
            List<string> spots = new List<string>();
            foreach (ZDO z in after.List)
            {
                if (z != null && z.IsValid() && ZoneSystem.GetZone(z.GetPosition()) == pair.Key)
                    spots.Add(string.Format("{0:0.#},{1:0.#} by {2} uid {3}", z.GetPosition().x, z.GetPosition().z, z.GetOwner(), z.m_uid));
            }
            Line(string.Format("  zone {0} holds {1}: {2}", pair.Key, pair.Value, string.Join(" | ", spots.ToArray())));
        }
        // The records may grow by more than the fill put, but the fill must put exactly the
        // missing count, leave none missing and leave no zone with two.
        Ac(put == before.Missing && after.Missing == 0
            && after.Records >= before.Records + put && doubled == 0,
            string.Format("the fill puts exactly the missing ones: put {0}, missing {1} -> {2}, records {3} -> {4} (made by the game meanwhile {5}), zones with two {6}",
                put, before.Missing, after.Missing, before.Records, after.Records, after.Records - before.Records - put, doubled));

        // Asked again for the same world it puts nothing: the records are met.
        int again = MirrorEncounter.Fill();
        yield return null;
        MirrorEncounter.Census settled = MirrorEncounter.Count(p.transform.position);
        Ac(again == 0 && settled.Records == after.Records,
            "a second fill puts nothing (" + again + "), records stay " + settled.Records);

        // Every record still where the seed puts it.
        int seedDrift = 0;
        foreach (ZDO z in after.List)
        {
            if (z == null || !z.IsValid()) continue;
            // Counts records whose zone no longer passes the roll, or whose spot is more than 0.5
            // m on the ground plane from the roll's spot. This count is only logged, and it walks
            // the census taken before the second fill.
            if (!MirrorEncounter.Roll(ZoneSystem.GetZone(z.GetPosition()), out Vector3 want, out float lvl)
                || Utils.DistanceXZ(want, z.GetPosition()) > 0.5f) seedDrift++;
        }
        Line($"  records off the seed's spot (set by hand or by an older roll): {seedDrift} of {after.Records}");

        // A standing mirror among them: the nearest one gets a map pin.
        if (after.Standing > 0)
        {
            // MarkNearest returns the record and its distance; a distance below float.MaxValue
            // shows that one was found, and the pin is looked up under "mirror:" plus its uid.
            ZDO near = MirrorEncounter.MarkNearest(p, out float nameAt);
            Ac(near != null && Encounters.Pins.Has("mirror:" + near.m_uid, out bool _)
                && nameAt < float.MaxValue,
                "the nearest standing mirror is marked on the map: " + (near != null ? nameAt.ToString("0") : "-") + " m, level " + (near != null ? near.GetInt("pt.enc.lvl", 0) : 0));
        }
        else { Line("  no standing mirror in the test world to mark"); }

        // A mirror set by hand is counted and is the nearest one.
        Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
        Vector3 at3 = p.transform.position + fwd * 8f;
        if (zs.GetGroundHeight(at3, out float g3)) at3.y = g3;
        // Set 8 m ahead on the ground, like the mirror in the surround step, with a yaw of 0.
        MirrorEncounter byHand = MirrorEncounter.SpawnAt(at3, 0f);
        yield return W(0.5f);
        MirrorEncounter.Census after2 = MirrorEncounter.Count(p.transform.position);
        // Exactly one more record must be counted, and the nearest mirror must now be closer than
        // GbClear.
        Ac(byHand != null && after2.Records == after.Records + 1 && after2.NearDistance < GbClear,
            "a mirror set by hand is counted and is the nearest: records " + after2.Records + ", nearest " + after2.NearDistance.ToString("0.#") + " m");
        if (byHand != null && ZNetScene.instance != null)
        {
            // Ownership is claimed first, so this peer owns the object when it asks ZNetScene to
            // destroy it.
            byHand.GetComponent<ZNetView>().ClaimOwnership();
            ZNetScene.instance.Destroy(byHand.gameObject);
        }

        yield return W(ArenaBumpsMax);
        Line("  mirrorworld1130: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

        /// <summary>A fresh copy of an item prefab's data, at the current
        /// world level.</summary>
        static ItemDrop.ItemData Template(string id)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
        // Clone gives a separate ItemData object, so the prefab's own m_itemData is not the one
        // returned.
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        // Stamped with the current world level, cast to a byte.
        item.m_worldLevel = (byte)Game.m_worldLevel;
        return item;
    }

        /// <summary>Whether a static building-to-stat table of the craft
        /// masteries maps the given name to the given stat. Read by reflection,
        /// as the tables may be private.</summary>
        static bool CraftMasteriesMaps(string name, Stat want)
    {
        try
        {
            // Walks every static field, public or not, and stops at the first dictionary of string
            // to Stat that holds the name; the answer is whether that entry equals want.
            foreach (System.Reflection.FieldInfo f in typeof(CraftMasteries).GetFields(
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                // Not every static table is by building
                if (f.GetValue(null) is Dictionary<string, Stat> map && map.TryGetValue(name, out Stat s))
                    return s == want;
            }
        }
        catch { }
        // Reached when no such dictionary holds the name, or when the reflection above threw.
        return false;
    }

    /// <summary>The monolith zone's circle as a player comes toward the stone:
    /// its edge on the player's line, no jump when walking in at the edge, and
    /// a teleport in counts as an entry at the edge, narrowing the circle at
    /// once to as tight as the walk would leave it.</summary>
    static IEnumerator MonoZone1603(Player p)
    {
        ErrStart();
        acBad = 0;
        try
        {
            // The stone at the origin, entered from 200 m out.
            Vector3 st = Vector3.zero;
            Vector3 entry = new Vector3(200f, 0f, 0f);
            float peak = 640f;
            // The expected 440 is the 640 peak less the entry's 200 m distance from the stone.
            float edge = MonolithZones.EdgeFrom(st, new Vector3(-50f, 0f, 0f), entry, peak);
            Ac(Mathf.Abs(edge - 440f) < 0.5f,
                "the edge from the stone on the player's line: " + edge.ToString("0.0") + " m (expected 440)");
            // Walked in from the edge ten metres a step, down to 9 m.
            Vector3[] inward = Enumerable.Range(0, 44).Select(i => new Vector3(-439f + i * 10f, 0f, 0f)).ToArray();
            // Teleported in at 30 m, then stepping to 9 m.
            Vector3[] nearIn = new[] { new Vector3(-30f, 0f, 0f), new Vector3(-20f, 0f, 0f), new Vector3(-9f, 0f, 0f) };
            // The walk runs through 44 points from -439 m to -9 m in steps of 10 m: -439 + 43 × 10
            // = -9.
            float[] walked = MonolithZones.TestWalk(st, entry, peak, inward);
            float[] near = MonolithZones.TestWalk(st, entry, peak, nearIn);
            Line("  walked in: " + walked[0].ToString("0") + " -> " + walked[walked.Length - 1].ToString("0")
                + " m; teleported in at 30 m: " + string.Join(" -> ", near.Select(x => x.ToString("0")).ToArray()) + " m");
            // The first value may fall at most 1 m below the peak, so entering at the edge does
            // not jump.
            Ac(walked[0] >= peak - 1f, "walking in at the edge: no jump on entry (" + walked[0].ToString("0") + " of " + peak.ToString("0") + ")");
            Ac(near[near.Length - 1] <= walked[walked.Length - 1] + 1f, "9 m from the stone the circle is as tight after a teleport as after the walk (" + near[near.Length - 1].ToString("0") + " vs " + walked[walked.Length - 1].ToString("0") + ")");
            // The teleport's first value must already be below 0.2 × 640 = 128.
            Ac(near[0] < peak * 0.2f, "a teleport in at 30 m counts as an entry at the edge: the circle narrows at once (" + near[0].ToString("0") + ")");
        }
        finally
        {
            // Writes the summary line even when a call above throws.
            Line("  monozone1603: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
        }
        // Makes the method an iterator that never yields, so the whole step runs on the first
        // MoveNext.
        yield break;
    }
}
}
