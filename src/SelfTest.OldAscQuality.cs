/*
 * Runs a scripted in-game check, as a Unity coroutine, of how a set of skill effects look, sound
 * and scale. The effects are slams, aftershocks, leaps, fissures, ground memory, wall pins,
 * stances, fortification, ally links, spectral copies, shared damage, attack damage rows and
 * trinkets. Each section follows the same pattern: apply stat rows with Rows, wait a little,
 * snapshot a counter and the cue count in AscFxRec.Seen, trigger the effect, take a screenshot
 * with AscShot, then compare the counters and cue names. Scaling sections trigger the effect
 * twice, once with and once without an extra row, and check the ratio of the two readings. Shared
 * state lives in Rig and in static fields (qbad, steady, ascOut, ascTarget). A finally block
 * restores the time of day and removes the test wolf.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class Rig
        {
            /// <summary>
            /// The player under test; every helper in the method acts on it.
            /// </summary>
            public Player p;
            /// <summary>
            /// Companion wolf used by the link sections; it is destroyed in the finally block if it
            /// still exists.
            /// </summary>
            public Character wolf;
            /// <summary>
            /// Direction used to place targets, walls and screenshot points ahead of the player. It
            /// is recomputed with RcOpen after every move to a new spot.
            /// </summary>
            public Vector3 fwd;
        }

        /// <summary>
        /// Drives the whole sequence by yielding waits, swings and screenshots. Each Check compares
        /// a counter taken just before a step with the same counter after it, so counts left over
        /// from earlier tests do not affect the result. Where a Check cannot run at all, for
        /// example because a spawn failed, qbad is raised by hand and a FAIL line is printed
        /// instead.
        /// </summary>
        private static IEnumerator AscQuality(Player p)
        {
            var rig = new Rig { p = p };
            Line("  -- quality: look, sound, scaling");
            // Cue recording starts here; each section stores AscFxRec.Seen.Count beforehand and
            // passes it to CheckCues, which looks only at cues seen after that point.
            AscFxRec.Start();
            AscFx.Spawned.Clear();
            EnvMan env = EnvMan.instance;
            // The current debug time settings are saved so the finally block can put them back.
            bool hadDebugTime = env != null ? env.m_debugTimeOfDay : false;
            float oldDebugTime = env != null ? env.m_debugTime : 0f;
            if (env != null)
            {
                // Pins the clock to 0.5 and forces the "Clear" environment, so every screenshot is
                // taken under the same light and weather.
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                env.SetForceEnvironment("Clear");
            }

            Character greyling = null;
            rig.wolf = null;
            GameObject wall = null;
            rig.fwd = RcOpen(rig.p, 16f);
            try
            {
                // God mode keeps the player alive through the slams and hits; it is turned off
                // later, before the link tests, where the player has to take real damage.
                rig.p.SetGodMode(true);
                Clear(rig.p);
                // The armour set is only equipped; a name that GiveRaw cannot provide is skipped.
                string[] armour = new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeTrollHide" };
                for (int i = 0; i < armour.Length; i++)
                {
                    ItemDrop.ItemData piece = GiveRaw(rig.p, armour[i]);
                    if (piece != null)
                    {
                        rig.p.EquipItem(piece, true);
                    }
                }

                ItemDrop.ItemData sledge = GiveRaw(rig.p, "SledgeStagbreaker");
                yield return Wield(rig.p, sledge, 4f);
                yield return W(0.4f);
                // If the sledge is not in hand, the message shows the name of whatever weapon is
                // held, or AgNone when nothing is.
                Check(rig.p.GetCurrentWeapon() == sledge,
                    "quality: sledge in hand " + (rig.p.GetCurrentWeapon()?.m_shared?.m_name ?? AgNone));
                // A single charge-interval row of 1, limited to Slam, so that every slam should
                // count toward a Rhythm charge.
                Rows(new[] { new Mod(Stat.ChargeEveryNth, 1f, false) { Overs = new[] { Subject.Slam } } });
                yield return W(0.3f);

                int cues = AscFxRec.Seen.Count;
                int charges = JotunHeir.RhythmCharges;
                // Two slams 2.3 s apart; the check below only requires the charge count to rise by
                // at least one.
                yield return rig.Swing(false);
                yield return W(2.3f);
                yield return rig.Swing(false);
                yield return AscShot("jotun-rhythm_n", rig.p, rig.p.transform.position + rig.fwd * 1.5f, 0.35f);
                yield return W(2f);
                Check(JotunHeir.RhythmCharges > charges,
                    string.Format("Rhythm of the Giant: charges {0} (expected 1+)", JotunHeir.RhythmCharges - charges));
                CheckCues("Rhythm of the Giant", cues, new[] { "vfx_perfectblock", "ring", "sfx_gdking_stomp" });
                Line("  Rhythm of the Giant: scales by charged-attack rows (ChargedAttacks); the count is the knob jotun.charge-every");
                // Base aftershock area first, so LastRadius after the next swing gives the
                // reference radius.
                AftershockAreaRows(0f);
                yield return W(0.3f);

                cues = AscFxRec.Seen.Count;
                int erupted = Aftershock.Erupted;
                yield return rig.Swing(false);
                yield return W(LumShare);
                // The radius is read right after the first swing, before the +50% area row is
                // applied below.
                float radius = Aftershock.LastRadius;
                yield return AscShot("jotun-second_n", rig.p, rig.p.transform.position + rig.fwd * 2f, 0.05f);
                yield return W(1.6f);
                CheckCues("Second Tremor (aftershock)", cues, new[]
                {
                    "vfx_troll_groundslam", "vfx_seekerbrute_groundslam", "sfx_jotunwarrior_impact_ground",
                    "sfx_seeker_brute_groundslam_impact"
                });
                // Adds +50% area. Two swings have then run since `erupted` was taken, hence the
                // ">= 2" in the check.
                AftershockAreaRows(0.5f);
                yield return W(0.3f);
                yield return rig.Swing(false);
                yield return W(2.5f);
                float radius2 = Aftershock.LastRadius;
                // A 1.3 threshold for an expected ×1.5: with a 4 m base the expected radius is 6
                // m, and anything above 5.2 m passes.
                Check(Aftershock.Erupted - erupted >= 2 && radius2 > radius * 1.3f,
                    string.Format("Second Tremor: aftershock radius {0:0.##} -> {1:0.##} m with +50% area (expected ×1.5 of the base; increases add)", radius, radius2));
                // Aftershock chance and repeat chance are both set to 1, so a single slam should
                // both erupt and repeat.
                Rows(new[]
                {
                    new Mod(Stat.AftershockChance, 1f, false) { Overs = new[] { Subject.Slam } },
                    new Mod(Stat.RepeatChance, 1f, false) { Overs = new[] { Subject.Aftershock } }
                });
                yield return W(0.3f);

                int repeated = Aftershock.Repeated;
                cues = AscFxRec.Seen.Count;
                yield return rig.Swing(false);
                yield return W(1.6f);
                yield return AscShot("jotun-rumble_n", rig.p, rig.p.transform.position + rig.fwd * 2f, 0.05f);
                yield return W(1f);
                Check(Aftershock.Repeated > repeated,
                    string.Format("Deep Rumble: repeats {0} at 100% (expected 1+)", Aftershock.Repeated - repeated));
                CheckCues("Deep Rumble (repeat)", cues, new[] { "vfx_troll_groundslam", "vfx_seekerbrute_groundslam" });

                // The leap sections switch to a club and call Swing(true), while the slam sections
                // use Swing(false).
                ItemDrop.ItemData club = GiveRaw(rig.p, "Club");
                yield return Wield(rig.p, club, 4f);
                LeapDistanceRows(0f);
                yield return W(0.4f);
                cues = AscFxRec.Seen.Count;
                Vector3 start = rig.p.transform.position;
                yield return rig.Swing(true);
                yield return AscShot("jotun-leap_n", rig.p, rig.p.transform.position + rig.fwd * 3f, 0.12f);
                yield return W(2.4f);
                // Only the horizontal part of the displacement counts, because y is zeroed; a
                // height change at landing does not lengthen the leap.
                Vector3 leap = rig.p.transform.position - start;
                leap.y = 0f;
                // The landing-area factor is stored now, because the second leap below overwrites
                // JotunHeir.LastLeapArea.
                float landing = JotunHeir.LastLeapArea;
                CheckCues("Giant's Leap (push-off)", cues, new[] { "fx_perfectdodge", "fx_footstep" });
                // The landing check reuses the same starting cue count as the push-off check, so
                // both look over the same window of cues.
                CheckCues("With All the Weight (landing slam)", cues, new[]
                {
                    "vfx_troll_groundslam", "vfx_lox_groundslam", "sfx_seeker_brute_groundslam_impact",
                    "sfx_gdking_stomp", "vfx_sledge_hit", "fx_"
                });
                Vector3 origin = start;
                LeapDistanceRows(0.5f);
                yield return W(0.4f);
                // The player is moved back to the first start point, and Physics.SyncTransforms
                // pushes that transform change into the physics scene before the next leap. Both
                // leaps therefore start from the same place and run the same way.
                Move(rig.p, origin);
                Physics.SyncTransforms();
                yield return W(0.5f);
                start = rig.p.transform.position;
                yield return rig.Swing(true);
                yield return W(2.6f);
                Vector3 leap2 = rig.p.transform.position - start;
                leap2.y = 0f;
                Check(leap2.magnitude > leap.magnitude * ArenaFlat,
                    string.Format("Giant's Leap: leap {0:0.0} -> {1:0.0} m with +50% leap distance, same start and way ({2}) (expected longer)", leap.magnitude, leap2.magnitude, JotunHeir.LastLeap));
                // The landing factor must be at least 1; the message reports it together with
                // JotunHeir.LastLeap.
                Check(landing >= 1f,
                    string.Format("With All the Weight: landing radius ×{0:0.##} from the fall ({1}) - joins the area sum (expected ≥ 1)", landing, JotunHeir.LastLeap));
                yield return Wield(rig.p, sledge, 4f);
                yield return W(0.4f);
                rig.fwd = RcOpen(rig.p, 16f);
                // With the sledge back in hand and fwd taken again, the leap timing sub-test runs
                // as its own coroutine before the fissure section.
                yield return AscLeapTiming(rig.p, sledge);

                Rows(new[] { new Mod(Stat.GroundFissure, 1f, false) });
                yield return W(0.3f);
                cues = AscFxRec.Seen.Count;
                // Counter at index 4 of AscFx.Played, compared before and after the slam to show
                // that the crack was drawn.
                int cracks = AscFx.Played[4];
                yield return rig.Swing(false);
                yield return W(ArenaFlat);
                float fissure = JotunHeir.LastFissureLength;
                yield return AscShot("jotun-crack_n", rig.p, rig.p.transform.position + rig.fwd * 4f, 0.1f);
                yield return W(ArenaFlat);
                Check(AscFx.Played[4] > cracks,
                    string.Format("Split the Earth: crack drawn {0} time(s) (expected 1+)", AscFx.Played[4] - cracks));
                CheckCues("Split the Earth", cues, new[] { "vfx_troll_log_hitground", "vfx_RockHit", "sfx_rock_hit" });
                // The fissure row is kept and +50% increased Slam area is added, so fissure length
                // should scale with slam area: a 6 m crack should come out near 9 m and must
                // exceed 8.4 m.
                Rows(new[]
                {
                    new Mod(Stat.GroundFissure, 1f, false),
                    new Mod(Stat.AreaPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Slam } }
                });
                yield return W(0.3f);
                yield return rig.Swing(false);
                yield return W(2.4f);
                float fissure2 = JotunHeir.LastFissureLength;
                Check(fissure2 > fissure * 1.4f,
                    string.Format("Split the Earth: fissure length {0:0.#} -> {1:0.#} m with +50% slam area (expected ×1.5)", fissure, fissure2));

                // Only the memory row is active here, because Rows replaces the earlier fissure
                // and area rows.
                Rows(new[] { new Mod(Stat.EarthMemory, 1f, false) });
                yield return W(0.3f);
                greyling = rig.Greyling(rig.p.transform.position + rig.fwd * 2f);
                yield return W(0.5f);
                if (greyling == null)
                {
                    qbad = qbad + 1;
                    Line("  The Earth Remembers: no Greyling  ! FAIL");
                }
                else
                {
                    // The Greyling gets a large Ignite before the slam, so there is an ailment for
                    // the ground memory to take a share of.
                    AilmentOps.Give(greyling, AilmentGauges.Kind.Ignite, 400f, rig.p);
                    yield return W(0.2f);
                    cues = AscFxRec.Seen.Count;
                    int remembered = JotunHeir.Remembered;
                    yield return rig.Swing(false);
                    yield return W(1f);
                    yield return AscShot("jotun-memory_n", rig.p, rig.p.transform.position + rig.fwd * 2f, 0.1f);
                    yield return W(ArenaFlat);
                    Check(JotunHeir.Remembered > remembered,
                        string.Format("The Earth Remembers: ground areas {0} (expected 1+)", JotunHeir.Remembered - remembered));
                    CheckCues("The Earth Remembers", cues, new[] { "vfx_RockDestroyed", "vfx_RockHit", "ring" });
                    Line("  The Earth Remembers: radius = the slam's own (all slam area rows) × jotun.memory-area, life × ground effect duration (EffectDuration.Area), damage = the taken share of the ailment as it was");
                    // The Greyling is destroyed and the variable set to null, so the wall-pin loop
                    // starts from no Greyling.
                    ZNetScene.instance.Destroy(greyling.gameObject);
                    greyling = null;
                }

                // Prefab looked up once; if the lookup returns null, the pin loop reports a
                // failure and stops.
                GameObject wallPrefab = ZNetScene.instance.GetPrefab("stone_wall_4x2");
                float[] build = new float[2];
                yield return ToArena(rig.p);
                rig.fwd = RcOpen(rig.p, 16f);
                yield return W(0.3f);
                // Turned on before the two pin runs; LastPin is cleared before each swing and
                // printed after it.
                JotunHeir.PinDiagnostics = true;
                // Two runs with a fresh Greyling and wall each time: run 0 with base knockback,
                // run 1 with +100% knockback from KnockbackRows(1f).
                for (int pin = 0; pin < 2; pin++)
                {
                    KnockbackRows(pin != 0 ? 1f : 0f);
                    yield return W(0.3f);
                    Vector3 spot = rig.p.transform.position + rig.fwd * 3.2f;
                    greyling = rig.Greyling(spot);
                    // The wall stands 1 m beyond the Greyling along fwd, so the knockback pushes
                    // the Greyling into it. When a ground height is found, the wall is sunk 0.2 m
                    // below the ground.
                    Vector3 wallAt = spot + rig.fwd * 1f;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(wallAt, out float ground))
                    {
                        wallAt.y = ground - 0.2f;
                    }

                    if (wallPrefab != null)
                    {
                        wall = UnityEngine.Object.Instantiate(wallPrefab, wallAt, Quaternion.LookRotation(rig.fwd));
                    }

                    yield return W(0.6f);
                    // If either spawn failed, the wall (if any) is removed and the loop breaks;
                    // build then keeps 0 for the runs that did not happen.
                    if (greyling == null || wall == null)
                    {
                        qbad = qbad + 1;
                        Line("  Pin to the Wall: no Greyling or wall prefab  ! FAIL");
                        if (wall != null)
                        {
                            ZNetScene.instance.Destroy(wall);
                            wall = null;
                        }

                        break;
                    }

                    cues = AscFxRec.Seen.Count;
                    int pinned = JotunHeir.Pinned;
                    // m_staggerDamage is private, so Harmony's Traverse reads it by reflection.
                    // The build-up for a run is the value after the swing minus this value before
                    // it.
                    float stagger = Traverse.Create(greyling).Field("m_staggerDamage").GetValue<float>();
                    Line(string.Format("    pin {0} before: Greyling {1:0.0} m ahead, wall {2:0.0} m behind it, wall colliders {3}",
                        pin,
                        (greyling.transform.position - rig.p.transform.position).magnitude,
                        (wall.transform.position - greyling.transform.position).magnitude,
                        wall.GetComponentsInChildren<Collider>().Length));
                    JotunHeir.LastPin = "";
                    yield return rig.Swing(false);
                    yield return W(0.55f);
                    if (pin == 0)
                    {
                        // Only the first run takes a screenshot and checks cues; the second run
                        // exists only to compare the numbers.
                        yield return AscShot("jotun-wall_n", rig.p, spot, 0.05f);
                    }

                    yield return W(1.6f);
                    build[pin] = (greyling != null
                        ? Traverse.Create(greyling).Field("m_staggerDamage").GetValue<float>()
                        : 0f) - stagger;
                    Line(string.Format("    pin {0}: Greyling {1} m away, wall {2} m behind it; last: {3}",
                        pin,
                        greyling != null
                            ? (greyling.transform.position - rig.p.transform.position).magnitude.ToString("0.0")
                            : "-",
                        wall != null && greyling != null
                            ? (wall.transform.position - greyling.transform.position).magnitude.ToString("0.0")
                            : "-",
                        JotunHeir.LastPin));
                    Check(JotunHeir.Pinned > pinned,
                        string.Format("Pin to the Wall: pins {0} with knockback +{1}% (expected 1+)", JotunHeir.Pinned - pinned, pin != 0 ? 100 : 0));
                    if (pin == 0)
                    {
                        CheckCues("Pin to the Wall", cues, new[] { "vfx_troll_log_hitground", "vfx_RockHit", "sfx_rock_hit" });
                    }

                    if (greyling != null)
                    {
                        ZNetScene.instance.Destroy(greyling.gameObject);
                    }

                    greyling = null;
                    if (wall != null)
                    {
                        ZNetScene.instance.Destroy(wall);
                    }

                    wall = null;
                    yield return W(0.3f);
                }

                // Printed as a line rather than checked: it compares the stagger build-up of the
                // two runs.
                Line(string.Format("  Pin to the Wall: stagger build-up {0:0.#} -> {1:0.#} with +100% knockback (expected more; the push is the knockback)", build[0], build[1]));

                // Mountain Stance rows: 30% more armour and a flat 0.3 stagger resistance, both
                // limited to Slam.
                Rows(new[]
                {
                    new Mod(Stat.ArmorPct, 0.3f, false) { Form = Form.More, Overs = new[] { Subject.Slam } },
                    new Mod(Stat.StaggerResistPct, 0.3f, false) { Form = Form.Flat, Overs = new[] { Subject.Slam } }
                });
                yield return W(0.3f);
                cues = AscFxRec.Seen.Count;
                int stances = JotunHeir.Stances;
                yield return rig.Swing(false);
                yield return AscShot("jotun-stance_n", rig.p, rig.p.transform.position + rig.fwd * 1.5f, 0.25f);
                yield return W(2.2f);
                Check(JotunHeir.Stances > stances,
                    string.Format("Mountain Stance: stance slams {0} (expected 1)", JotunHeir.Stances - stances));
                CheckCues("Mountain Stance", cues, new[] { "ring", "vfx_RockHit", "sfx_rock_hit" });
                Line("  Mountain Stance: armour / stagger / knockback resistance through their own sums with the Slam chip (more ×1.3 on armour)");

                // A flat Restore of 3 that applies to fortification and slam subjects. Its gate
                // fires only on a Stagger trigger.
                Rows(new[]
                {
                    new Mod(Stat.Restore, 3f, false)
                    {
                        Form = Form.Flat,
                        Overs = new[] { Subject.OfFortification, Subject.Slam },
                        Gates = new[] { Gate.On(Trigger.Stagger, 0f, Subject.None) }
                    }
                });
                yield return W(0.3f);
                cues = AscFxRec.Seen.Count;
                int fortified = JotunHeir.Fortified;
                // A Stagger event is raised locally instead of staggering the player, so the gated
                // row runs without a real hit.
                EventNet.Local(Trigger.Stagger, true, Subject.None, 1);
                yield return AscShot("jotun-fortress_n", rig.p, rig.p.transform.position + rig.fwd * 1.5f, 0.1f);
                Check(JotunHeir.Fortified > fortified,
                    string.Format("Fortress of the Blow: fortified {0} (expected 1)", JotunHeir.Fortified - fortified));
                CheckCues("Fortress of the Blow", cues, new[]
                {
                    "vfx_RockDestroyed", "vfx_RockHit", "ring", "sfx_rock_destroyed", "sfx_rock_hit"
                });
                Line("  Fortress of the Blow: amount = Restore rows on stagger with the blow's chip; limit FortFlat/FortPct, effect FortEffectPct, duration EffectDuration");
                Line("  Giant's Shoulders, Stone Skin, Blood of the Ancients: passive numbers (carry, chest armour, small nodes) - no event to show");

                // The link tests move to the arena and take fwd again for the new spot.
                yield return ToArena(rig.p);
                rig.fwd = RcOpen(rig.p, 16f);
                yield return W(0.3f);
                // Link rows together with large flat max eitr and health. Each later set repeats
                // these rows and adds one more, because Rows replaces the whole set each time.
                Rows(new[]
                {
                    new Mod(Stat.MasteryLink2, 1f, false),
                    new Mod(Stat.LinkPersistence, 1f, false),
                    new Mod(Stat.LinkGraceSeconds, 120f, false),
                    new Mod(Stat.MaxEitrFlat, 400f, false) { Form = Form.Flat },
                    new Mod(Stat.MaxHealthFlat, 1500f, false) { Form = Form.Flat }
                });
                // Food values are recomputed so the new max health and eitr rows are taken in
                // before health is filled to the maximum.
                Effects.RecomputeFood(rig.p);
                yield return W(0.3f);
                rig.p.AddEitr(9999f);
                // God mode goes off here, so the shared-damage section can measure real damage to
                // the player.
                rig.p.SetGodMode(false);
                rig.p.SetHealth(rig.p.GetMaxHealth());
                // The wolf spawns 2 m to the player's right. After it becomes a companion, its AI
                // is disabled so it stays where it was placed.
                rig.wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"),
                    rig.p.transform.position + rig.p.transform.right * 2f, Quaternion.identity).GetComponent<Character>();
                yield return W(0.5f);
                Companions.MakeCompanion(rig.wolf, "Link test");
                rig.wolf.GetComponent<BaseAI>().enabled = false;
                cues = AscFxRec.Seen.Count;
                // Counter at index 13 of WaveFx.Shown; the link check passes if it rose or if the
                // wolf is linked.
                int linkCues = WaveFx.Shown[13];
                AllyLinks.Contact(rig.p, rig.wolf);
                RcLook(rig.p, rig.wolf.transform.position - rig.p.transform.position);
                yield return AscShot("warden-link-warden-memory", rig.p, rig.wolf.transform.position, 0.3f);
                yield return W(LumShare);
                CheckCues("Thread of Memory (link made)", cues, new[]
                {
                    "fx_lightningstaff_charge", "fx_chainlightning_hit", "sfx_StaffLightning_charge"
                });
                // Retention and CircleRadius take the stat set as an argument and are read right
                // after Rows with no wait in between, so each pair differs only in the one added
                // row.
                float hold = AllyLinks.Retention(Progress.Current.Stats);
                Rows(new[]
                {
                    new Mod(Stat.MasteryLink2, 1f, false),
                    new Mod(Stat.LinkPersistence, 1f, false),
                    new Mod(Stat.LinkGraceSeconds, 120f, false),
                    new Mod(Stat.MaxEitrFlat, 400f, false) { Form = Form.Flat },
                    new Mod(Stat.MaxHealthFlat, 1500f, false) { Form = Form.Flat },
                    new Mod(Stat.BuffDurationPct, 0.5f, false) { Form = Form.Inc }
                });
                float hold2 = AllyLinks.Retention(Progress.Current.Stats);
                Check(WaveFx.Shown[13] > linkCues || AllyLinks.IsLinked(rig.wolf), "Thread of Memory: link cue shown / wolf linked");
                Check(hold2 > hold * 1.3f,
                    string.Format("Thread of Memory: hold {0:0.#} -> {1:0.#} s with +50% buff duration (expected ×1.5)", hold, hold2));
                float circle = AllyLinks.CircleRadius(Progress.Current.Stats);
                Rows(new[]
                {
                    new Mod(Stat.MasteryLink2, 1f, false),
                    new Mod(Stat.LinkPersistence, 1f, false),
                    new Mod(Stat.LinkGraceSeconds, 120f, false),
                    new Mod(Stat.MaxEitrFlat, 400f, false) { Form = Form.Flat },
                    new Mod(Stat.MaxHealthFlat, 1500f, false) { Form = Form.Flat },
                    new Mod(Stat.LinkRangePct, 0.5f, false) { Form = Form.Inc }
                });
                float circle2 = AllyLinks.CircleRadius(Progress.Current.Stats);
                // A 1.4 threshold for an expected ×1.5: a 10 m circle should become 15 m and must
                // exceed 14 m.
                Check(circle2 > circle * 1.4f,
                    string.Format("Shared Circle: radius {0:0.#} -> {1:0.#} m with +50% link range (expected ×1.5)", circle, circle2));
                Line("  Shared Fate / Strong Circle: +1 link each (AllyLinks.Limit, LinkedAlly rows only); each new link shows the link cue");
                Line("  Shared Circle: links made by the circle show the link cue; effectiveness ×0.4 dims every tether and scales every link effect (incl. Spectral Response)");

                ItemDrop.ItemData sword = GiveRaw(rig.p, "SwordIron");
                yield return Wield(rig.p, sword, 4f);
                yield return W(0.3f);
                greyling = rig.Greyling(rig.p.transform.position + rig.fwd * 4f);
                yield return W(0.5f);
                // The skill roll is pinned and a Harmony prefix is placed on CriticalHits.Chance,
                // so the copy damage of the three runs can be compared without random spread.
                PinSkillRoll();
                steady = new Harmony("pov.selftest.ascjw.steady");
                steady.Patch(AccessTools.Method(typeof(CriticalHits), "Chance"),
                    new HarmonyMethod(typeof(SelfTest), "AscNoCrit"));
                float[] copyDamage = new float[3];
                // Run 0 is the baseline, run 1 adds 0.5 through the first argument of
                // SpectralRows, and run 2 passes -0.6 as the second argument, the 40%
                // effectiveness case. The loop stops early if the Greyling or the wolf is gone.
                for (int run = 0; run < 3 && greyling != null && rig.wolf != null; run++)
                {
                    SpectralRows(run == 1 ? 0.5f : 0f, run == 2 ? -0.6f : 0f);
                    rig.p.AddEitr(9999f);
                    // Eitr is refilled and the link renewed before every run, so each copy starts
                    // under the same conditions.
                    AllyLinks.Contact(rig.p, rig.wolf);
                    yield return W(1f);
                    cues = AscFxRec.Seen.Count;
                    int made = LinkWardenSpectral.Made;
                    RcLook(rig.p, greyling.transform.position - rig.p.transform.position);
                    // The Greyling takes a hand-built 1-point slash hit with the wolf as attacker,
                    // so the triggering blow comes from the linked ally and not from the player.
                    HitData hit = new HitData
                    {
                        m_point = greyling.GetCenterPoint(),
                        m_dir = rig.fwd,
                        m_hitType = HitData.HitType.EnemyHit
                    };
                    hit.m_damage.m_slash = 1f;
                    hit.SetAttacker(rig.wolf);
                    greyling.Damage(hit);
                    if (run == 0)
                    {
                        // The screenshot waits for 0.55 of the tunable spectral delay, which
                        // places it partway through that delay.
                        yield return AscShot("warden-link-warden-weapon", rig.p, greyling.transform.position,
                            Tunables.Of("linkwarden.spectral-delay") * 0.55f);
                    }

                    yield return W(ArenaFlat);
                    // A run without a new copy records 0, which makes the damage checks below
                    // fail.
                    copyDamage[run] = LinkWardenSpectral.Made > made ? LinkWardenSpectral.LastDamage : 0f;
                    if (run == 0)
                    {
                        Check(LinkWardenSpectral.Made > made, "Spectral Response: copy struck (" + LinkWardenSpectral.Last + ")");
                        CheckCues("Spectral Response (flight)", cues, new[] { "ghost:SwordIron", "sfx_spear_throw", "sfx_bomb_throw" });
                        CheckCues("Spectral Response (impact)", cues, new[] { "vfx_HitSparks", "sfx_wraith_hit", "sfx_ghost_hit", "sfx_hit" });
                    }
                }

                // The crit patch and the skill pin are removed as soon as the spectral runs are
                // done.
                steady?.UnpatchSelf();
                steady = null;
                UnpinSkillRoll();
                // The ratio must lie between 1.35 and 1.65: with a 20-point baseline, run 1 must
                // fall between 27 and 33.
                Check(copyDamage[1] > copyDamage[0] * 1.35f && copyDamage[1] < copyDamage[0] * 1.65f && copyDamage[0] > 0f,
                    string.Format("Spectral Response: copy damage {0:0.#} -> {1:0.#} with +50% attack damage (expected ×1.5; skill roll at its midpoint, no crits)", copyDamage[0], copyDamage[1]));
                // Run 2 must be positive and below 0.6 of the baseline, for example under 12 for a
                // 20-point baseline.
                Check(copyDamage[2] > 0f && copyDamage[2] < copyDamage[0] * 0.6f,
                    string.Format("Spectral Response: copy damage {0:0.#} -> {1:0.#} at 40% link effectiveness (expected ×0.4)", copyDamage[0], copyDamage[2]));
                Line("  Spectral Response: rate limit linkwarden.spectral-cooldown × cooldown recovery (Cooldowns.Of)");

                // The Last Thread needs a living wolf; otherwise the section counts as one
                // failure.
                if (rig.wolf != null && !rig.wolf.IsDead())
                {
                    Rows(new[]
                    {
                        new Mod(Stat.MasteryLink2, 1f, false),
                        new Mod(Stat.LinkPersistence, 1f, false),
                        new Mod(Stat.LinkGraceSeconds, 120f, false),
                        new Mod(Stat.MaxEitrFlat, 400f, false) { Form = Form.Flat },
                        new Mod(Stat.MaxHealthFlat, 1500f, false) { Form = Form.Flat },
                        new Mod(Stat.LinkUnbroken, 1f, false)
                    });
                    rig.p.AddEitr(9999f);
                    AllyLinks.Contact(rig.p, rig.wolf);
                    yield return W(1f);
                    cues = AscFxRec.Seen.Count;
                    RcLook(rig.p, rig.wolf.transform.position - rig.p.transform.position);
                    // First cost taken with SweepRadius as the argument. The second call passes
                    // 80, and that cost must be more than 1.8 times the first.
                    float paid = rig.BearerCost(SweepRadius);
                    yield return AscShot("warden-link-warden-last-thread", rig.p, rig.wolf.transform.position, 0.2f);
                    yield return W(0.8f);
                    CheckCues("The Last Thread (held)", cues, new[] { "fx_StaffShield_Hit", "vfx_StaffShield", "sfx_shieldgenerator_hit" });
                    CheckCues("The Last Thread (paid)", cues, new[] { "thread", "sfx_weapons_blood_enable" });
                    float paid2 = rig.wolf != null ? rig.BearerCost(80f) : 0f;
                    yield return W(0.5f);
                    Check(paid > 0f && paid2 > paid * 1.8f,
                        string.Format("The Last Thread: bearer paid {0:0.#} for 40 and {1:0.#} for 80 damage (expected 200% of the damage the ally takes, doubling)", paid, paid2));
                }
                else
                {
                    qbad = qbad + 1;
                    Line("  The Last Thread: the wolf is gone  ! FAIL");
                }

                // A fresh Greyling becomes the dummy for the attack-row tests.
                Character target = rig.Greyling(rig.p.transform.position + rig.fwd * 2f);
                yield return W(0.5f);
                if (target == null)
                {
                    qbad = qbad + 1;
                    Line("  attack rows: no Greyling  ! FAIL");
                }
                else
                {
                    // Three patches are applied for this section: no crits, a priority-0 prefix on
                    // Character.Damage (AscOutgoing) and a priority-0 prefix on Player.SetControls
                    // (F18Ctl).
                    PinSkillRoll();
                    steady = new Harmony("pov.selftest.ascjw.steady");
                    steady.Patch(AccessTools.Method(typeof(CriticalHits), "Chance"),
                        new HarmonyMethod(typeof(SelfTest), "AscNoCrit"));
                    steady.Patch(AccessTools.Method(typeof(Character), "Damage"),
                        new HarmonyMethod(typeof(SelfTest), "AscOutgoing") { priority = 0 });
                    steady.Patch(AccessTools.Method(typeof(Player), "SetControls"),
                        new HarmonyMethod(typeof(SelfTest), "F18Ctl") { priority = 0 });
                    ascTarget = target;
                    // Three row sets: none, +50% increased and ×1.5 more, each applied on its own.
                    // Rows 1 and 2 should therefore both deal 1.5 times row 0.
                    Mod[][] rowSets = new Mod[][]
                    {
                        new Mod[0],
                        new[] { new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Attack } } },
                        new[] { new Mod(Stat.DamagePct, 0.5f, false) { Form = Form.More, Overs = new[] { Subject.Attack } } }
                    };
                    string[] rowNames = new[] { AgNone, "+50% increased", "x1.5 more" };
                    ItemDrop.ItemData meleeSword = GiveRaw(rig.p, "SwordIron");
                    ItemDrop.ItemData bow = GiveRaw(rig.p, "BowFineWood");
                    ItemDrop.ItemData arrows = rig.p.GetInventory().AddItem("ArrowWood", 100, 1, 0, rig.p.GetPlayerID(), rig.p.GetPlayerName(), false, false);
                    ItemDrop.ItemData[] weapons = new[] { meleeSword, bow };
                    // The sword and the bow go through the same three row sets; a weapon that
                    // GiveRaw did not provide is skipped.
                    for (int i = 0; i < weapons.Length; i++)
                    {
                        ItemDrop.ItemData weapon = weapons[i];
                        if (weapon == null)
                        {
                            continue;
                        }

                        yield return Wield(rig.p, weapon, 4f);
                        if (weapon == bow && arrows != null)
                        {
                            rig.p.EquipItem(arrows, true);
                        }

                        yield return W(0.4f);
                        float[] dealt = new float[3];
                        for (int row = 0; row < 3; row++)
                        {
                            Rows(rowSets[row]);
                            yield return W(0.3f);
                            // Waits, up to 3 s, until any attack still running has finished, so
                            // the next hit is not mixed up with the previous one.
                            for (float t = 0f;
                                 t < 3f && (rig.p.InAttack() || rig.p.m_currentAttack != null && !rig.p.m_currentAttack.IsDone());
                                 t += 0.1f)
                            {
                                yield return W(0.1f);
                            }

                            yield return W(1.5f);
                            // ascOut is set to -1 before each hit. The wait below ends once it is
                            // non-negative, and whatever it holds is recorded, still -1 if no hit
                            // arrived within 4 s.
                            ascOut = -1f;
                            // Before each row the target is healed, set 1.8 m ahead just above the
                            // ground, and its push force and body velocity are cleared. Every row
                            // therefore hits the same target in the same state and place.
                            target.SetHealth(target.GetMaxHealth());
                            Vector3 at = rig.p.transform.position + rig.fwd * 1.8f;
                            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float height))
                            {
                                at.y = height + 0.05f;
                            }

                            target.transform.position = at;
                            target.m_pushForce = Vector3.zero;
                            if (target.m_body != null)
                            {
                                target.m_body.position = at;
                                target.m_body.linearVelocity = Vector3.zero;
                            }

                            yield return W(0.3f);
                            RcLook(rig.p, target.GetCenterPoint() - rig.p.GetEyePoint());
                            if (weapon == meleeSword)
                            {
                                bool started = false;
                                // StartAttack is retried every 0.1 s for up to 2 s, with stamina
                                // and aim refreshed on each try; if it never starts, only a line
                                // is printed.
                                for (float t = 0f; t < 2f && !started; t += 0.1f)
                                {
                                    rig.p.AddStamina(999f);
                                    RcLook(rig.p, target.GetCenterPoint() - rig.p.GetEyePoint());
                                    started = rig.p.StartAttack(target, false);
                                    if (!started)
                                    {
                                        yield return W(0.1f);
                                    }
                                }

                                if (!started)
                                {
                                    Line("    ! the swing did not start");
                                }
                            }
                            else
                            {
                                yield return MkShoot(rig.p, rig.fwd, target, 0f, 0.2f);
                            }

                            for (float t = 0f; t < 4f && ascOut < 0f; t += 0.1f)
                            {
                                yield return W(0.1f);
                            }

                            dealt[row] = ascOut;
                        }

                        string how = weapon != meleeSword ? "bow shot" : "melee (iron sword)";
                        // Each ratio must lie within 0.05 of 1.5: with a 40-point base, both
                        // modified hits must land between 58 and 62.
                        Check(dealt[0] > 0f && Mathf.Abs(dealt[1] / dealt[0] - 1.5f) < 0.05f && Mathf.Abs(dealt[2] / dealt[0] - 1.5f) < 0.05f,
                            string.Format("attack rows, {0}: {1:0.##} / {2:0.##} ({3}) / {4:0.##} ({5}) -> ×{6:0.00} / ×{7:0.00} (expected ×1.50 / ×1.50: increased adds once, more multiplies once)",
                                how, dealt[0], dealt[1], rowNames[1], dealt[2], rowNames[2],
                                dealt[0] > 0f ? dealt[1] / dealt[0] : 0f,
                                dealt[0] > 0f ? dealt[2] / dealt[0] : 0f));
                    }

                    // Section cleanup: remove the patches, release f18Hold, clear ascTarget, unpin
                    // the skill roll, drop all rows, destroy the dummy and go back to the sledge.
                    steady?.UnpatchSelf();
                    steady = null;
                    f18Hold = false;
                    ascTarget = null;
                    UnpinSkillRoll();
                    Rows(Array.Empty<Mod>());
                    ZNetScene.instance.Destroy(target.gameObject);
                    yield return Wield(rig.p, sledge, 4f);
                }

                // The last checks only read stats, so they run without waits. Apply on a base of
                // 10 should give 15 with +50%, and the check needs more than 14.
                Rows(Array.Empty<Mod>());
                StatSet before = Progress.Current.Stats;
                float gain = before.Apply(Stat.AdrenalineGainPct, 10f);
                float strength = TrinketEffects.Strength(before, false, false);
                Rows(new[]
                {
                    new Mod(Stat.AdrenalineGainPct, 0.5f, false) { Form = Form.Inc },
                    new Mod(Stat.PotencyPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.Trinket } },
                    new Mod(Stat.EquipmentSlots, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.Trinket } }
                });
                StatSet after = Progress.Current.Stats;
                float gain2 = after.Apply(Stat.AdrenalineGainPct, 10f);
                float strength2 = TrinketEffects.Strength(after, false, false);
                Check(gain2 > gain * 1.4f,
                    string.Format("Shared Pulse: adrenaline per gain {0:0.#} -> {1:0.#} with +50% (expected ×1.5; the vanilla adrenaline bar shows it)", gain, gain2));
                // Besides ×1.5 trinket strength, the single +1 EquipmentSlots row must leave
                // Trinkets.OrdinarySlots at exactly 2.
                Check(strength2 > strength * 1.4f && Trinkets.OrdinarySlots == 2,
                    string.Format("Power / Bearer of Charms: trinket strength ×{0:0.##} -> ×{1:0.##}, slots {2} (expected ×1.5, 2; the trinket's own effects and the slot show them)", strength, strength2, Trinkets.OrdinarySlots));
            }
            finally
            {
                // Because this is an iterator, the block runs when the enumeration finishes or
                // when the enumerator is disposed while suspended inside the try. It puts back the
                // saved debug time flag and value and calls SetForceEnvironment again, replacing
                // "Clear".
                if (env != null)
                {
                    env.m_debugTimeOfDay = hadDebugTime;
                    env.m_debugTime = oldDebugTime;
                    env.SetForceEnvironment("");
                }

                // The test wolf is destroyed here, provided it and the scene still exist.
                if (rig.wolf != null && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(rig.wolf.gameObject);
                    rig.wolf = null;
                }
            }
        }
    }
}
