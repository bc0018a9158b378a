/*
 * Plays a generated hall map as one test build and checks that the halls' cool-down rests a gate,
 * refuses new runs and wakes again. HmPickBuild chooses the build, and HmWear puts it on while
 * saving the carry limit, the class gate state and the kept item ids in shared static fields.
 * HmUnwear reads those fields back, so it only restores what an earlier HmWear saved, and
 * HmFightStep calls it from a finally. The aiming helpers (HmEye, HmAim, HmLead, HmSees, HmBodyOf)
 * turn positions into look directions for the fights and for ballista placement. ClearView hides
 * renderers, and Restore shows them again from the list ClearView returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The build to play the hall map as. The caller's string if it names
        /// one, otherwise the next in rotation, which is remembered in the
        /// world folder, so repeated runs cover every build.
        /// </summary>
        internal static HmBuild HmPickBuild(string want)
        {
            if (!string.IsNullOrEmpty(want))
            {
                // Exact, case-sensitive match on Name; if several builds share a name, the first
                // in the list wins.
                HmBuild named = HmBuilds.FirstOrDefault(x => x.Name == want);
                if (named != null)
                    return named;

                // An unknown name does not fail the step; it falls through to the rotation below.
                Line("  ! no build «" + want + "», rotating");
            }

            // If the file is missing, unreadable or not a number, i stays 0, because TryParse also
            // writes 0 when it fails. The rotation then starts at the first build.
            int i = 0;
            try
            {
                if (File.Exists(HmBuildFile))
                    int.TryParse(File.ReadAllText(HmBuildFile).Trim(), out i);
            }
            catch { }
            // HmBuilds must hold at least one build, because a count of zero divides by zero. The
            // double modulo keeps a negative counter in range: with 3 builds and a stored -1, -1 %
            // 3 is -1, adding 3 gives 2, and 2 % 3 is 2, the last build.
            HmBuild pick = HmBuilds[((i % HmBuilds.Count) + HmBuilds.Count) % HmBuilds.Count];
            // The raw counter i+1 is stored, not the wrapped index, so the next run picks the
            // following build. If the write fails, the same build comes up again.
            try { File.WriteAllText(HmBuildFile, (i + 1).ToString()); }
            catch { }
            return pick;
        }

        /// <summary>
        /// Puts a build on: its subclass (gate open for the test, restored
        /// after), its skills, its rows, its weapon, its worn armour and its
        /// bag.
        /// </summary>
        internal static IEnumerator HmWear(Player p, HmBuild b)
        {
            Line("[hmap] build=" + b.Name + (b.Class != null ? " class " + b.Class : "") + " weapon " + b.Weapon);

            if (b.Class != null)
            {
                Subclasses.Def cls = Subclasses.Find(b.Class);
                if (cls != null)
                {
                    // hmGateWas keeps the gate's earlier state before it is opened. A non-null
                    // hmGateOpen is what tells HmUnwear there is a gate to put back.
                    hmGateOpen = Subclasses.GateOf(cls);
                    hmGateWas = Link.Allowed(hmGateOpen);
                    Link.Allow(hmGateOpen, true);
                }
                else
                {
                    // Reports the missing class as a failed check and carries on, so the rest of
                    // the build is still worn.
                    Ac(false, "build " + b.Name + ": no class " + b.Class);
                }
            }

            // The stats that police the weapon and the gear, before either is
            // put on.
            foreach ((string skill, float level) in b.Skills)
            {
                p.GetSkills().CheatRaiseSkill(skill, level, false);
            }

            // Rows go in before the wait so they can take effect. Food, health and stamina are
            // refilled only afterwards, so the refills use the maxima the rows give.
            Rows(b.Rows());
            Gems.GemGrants.RowsAlone = true;
            yield return W(ArenaBumpsMax);
            Effects.RecomputeFood(p);
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(9999);

            // Whatever goes on after this asks about the weight it is carrying,
            // so the limit is left far above what the test carries. Put back
            // when worn off.
            hmCarryWas = p.m_maxCarryWeight;
            // hmCarryWas holds the old limit for HmUnwear. Mathf.Max never lowers a limit that is
            // already above 5000.
            p.m_maxCarryWeight = Mathf.Max(p.m_maxCarryWeight, 5000f);

            // A weapon that cannot be given is a failed check, but the armour and bag are still
            // handed out.
            ItemDrop.ItemData weapon = GiveRaw(p, b.Weapon);
            if (weapon == null)
                Ac(false, "build " + b.Name + ": no weapon " + b.Weapon);
            else
                yield return Wield(p, weapon, 4f);

            foreach (string id in b.Wear)
            {
                ItemDrop.ItemData d = GiveRaw(p, id);
                // Worn pieces that cannot be given are skipped without a report, unlike the
                // weapon.
                if (d != null) p.EquipItem(d, false);
            }

            // Only what the build put on and brought stays.
            hmKeep.Clear();
            // The kept set is emptied first so ids from an earlier build do not carry over.
            // HmPlaceBallistas later adds the ballista materials to it.
            hmKeep.Add(b.Weapon);
            foreach (string id in b.Wear)
                hmKeep.Add(id);

            // The build's bag, kept along with the gear.
            foreach ((string id, int n) in b.Bag)
            {
                // Each bag id joins the kept set whatever count was added.
                p.GetInventory().AddItem(id, n, 1, 0, 0, "");
                hmKeep.Add(id);
            }

            // The optional per-build hook runs last, after everything is worn, and is followed by
            // another settling wait.
            if (b.Setup != null)
                b.Setup(p);
            yield return W(ArenaBumpsMax);
        }

        /// <summary>
        /// Clears the build's rows and what is kept, and puts the carry limit
        /// and the class gate back as they were.
        /// </summary>
        internal static void HmUnwear()
        {
            // An empty row list takes the build's rows off.
            Rows(new Mod[0]);
            hmKeep.Clear();
            {
                Player wp = Player.m_localPlayer;
                // A value at or below zero means nothing was saved. Resetting it to -1 makes a
                // second call leave the limit alone. With no local player, the saved value is kept
                // for a later call.
                if (hmCarryWas > 0 && wp != null)
                {
                    wp.m_maxCarryWeight = hmCarryWas;
                    hmCarryWas = -1f;
                }
            }
            if (hmGateOpen != null)
            {
                // Puts the gate back to its earlier state and clears the field, so calling this
                // again does nothing to the gate.
                Link.Allow(hmGateOpen, hmGateWas);
                hmGateOpen = null;
            }
        }

        /// <summary>The build's weapon, wherever it ended up.</summary>
        private static ItemDrop.ItemData HmWeaponOf(Player p, HmBuild b) => One(p, b.Weapon);

        private static void HmAim(Player p, Vector3 dir)
        {
            // Directions shorter than 0.01 (squared length under 1e-4) are ignored and the look is
            // left as it was.
            if (dir.sqrMagnitude < 1e-4f) return;
            dir.Normalize();
            p.SetLookDir(dir);
            // Pitch comes from the vertical part of the direction, with the sign flipped. For
            // dir.y = 0.5, Asin gives 30 degrees and the pitch is -30. Clamping y first keeps Asin
            // defined under rounding, and the ±89 limit stops short of straight up or down.
            p.m_lookPitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg, -89f, 89f);
            // Applies the new look direction and pitch to the eye at once.
            p.UpdateEyeRotation();
        }

        /// <summary>
        /// Aims at where a shot from the player's weapon would reach a target
        /// that keeps walking, with the drop the projectile has over the time
        /// it would take to get there. Enough to hit at the test's ranges.
        /// </summary>
        private static Vector3 HmLead(Player p, Character t)
        {
            Vector3 eye = HmEye(p);
            Vector3 c = t.GetCenterPoint();
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            ItemDrop.ItemData ammo = p.GetAmmoItem();
            // Speed is the weapon's projectile velocity plus the ammo's. Under 5, as for a melee
            // weapon with 0, the aim goes straight at the target's centre.
            float spd = w?.m_shared?.m_attack != null ? w.m_shared.m_attack.m_projectileVel : 0f;
            if (ammo?.m_shared?.m_attack != null) spd += ammo.m_shared.m_attack.m_projectileVel;
            if (spd < 5f) return (c - eye).normalized;

            // The ammo's projectile is preferred over the weapon's when it has one.
            GameObject prefab = ammo?.m_shared?.m_attack?.m_attackProjectile ?? w?.m_shared?.m_attack?.m_attackProjectile;
            float grav = prefab != null && prefab.GetComponent<Projectile>() != null ? prefab.GetComponent<Projectile>().m_gravity : 0f;
            // Flight time comes from straight-line distance and ignores the arc. For example, 30 m
            // at 60 m/s gives 0.5 s.
            float time = Vector3.Distance(eye, c) / spd;
            // Vertical velocity is dropped so a jumping or falling target does not skew the lead.
            Vector3 v = t.GetVelocity(); v.y = 0f;
            // Leads by the target's walk and raises the aim by half g t². At 4 m/s, with gravity 5
            // and t = 0.5, the aim is 2 m ahead and 0.625 m higher.
            Vector3 aim = c + v * time + Vector3.up * (0.5f * grav * time * time);
            return (aim - eye).normalized;
        }

        /// <summary>The middle of what a character can be hit at, or a guess if it has no body.</summary>
        private static Vector3 HmBodyOf(Component c, int mask, Vector3 fallback)
        {
            // With no component, the fallback point raised 0.8 is the guess.
            if (c == null) return fallback + Vector3.up * 0.8f;
            Bounds? b = null;
            foreach (Collider col in c.GetComponentsInChildren<Collider>())
            {
                if (col == null || col.isTrigger) continue;
                // Triggers are skipped, and so is any collider whose layer bit is not set in the
                // mask.
                if ((1 << col.gameObject.layer & mask) == 0) continue;
                if (b == null)
                {
                    b = col.bounds;
                }
                else
                {
                    // Bounds is a struct, so the value is copied out, grown and stored back.
                    // Calling Encapsulate on b.Value directly would only change a copy.
                    Bounds grown = b.Value;
                    grown.Encapsulate(col.bounds);
                    b = grown;
                }
            }
            // If no collider matched, the same raised-fallback guess is used as for a null
            // component.
            return b == null ? fallback + Vector3.up * 0.8f : b.Value.center;
        }

        private static Vector3 HmEye(Player p)
            => p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;

        /// <summary>Straight line from a player's eyes to a character's middle, nothing built in the way.</summary>
        private static bool HmSees(Player p, Character c)
        {
            Vector3 from = HmEye(p);
            Vector3 to = c.GetCenterPoint();
            // True when nothing on SolidMask lies between the eye and the target's centre; trigger
            // colliders are ignored.
            return !Physics.Linecast(from, to, Encounters.HallMaps.HallMapRun.SolidMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Places up to <paramref name="want"/> ballistas with the siege
        /// hammer, fanned 32 degrees apart in front of the player, with the
        /// materials given; reports how many went up and why one did not.
        /// </summary>
        private static IEnumerator HmPlaceBallistas(PassiveTree.Encounters.HallMaps.HallMapRun run, Player p, HmBuild b,
            int want, Action<int, string> done)
        {
            // The count and reason are handed back through done, since an iterator cannot return a
            // value.
            int placed = 0;
            string why = "";

            ItemDrop.ItemData hammer = One(p, "PT_SiegeHammer");
            var piece = Ballista.PiecePrefab != null ? Ballista.PiecePrefab.GetComponent<Piece>() : null;
            // With no hammer or piece, done is called once with 0 and the step ends early.
            if (hammer == null || piece == null)
            {
                done(0, "no siege hammer / ballista piece");
                yield break;
            }

            // Material on hand; on a real run the player carries it in.
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r != null && r.m_resItem != null)
                {
                    string id = r.m_resItem.gameObject.name;
                    // Only the shortfall is added. If a piece needs 3 of an item, want is 2 and 4
                    // are carried, then 6 - 4 = 2 are given.
                    int need = r.m_amount * want - Have(p, id);
                    if (need > 0) p.GetInventory().AddItem(id, need, 1, 0, 0, "");
                    hmKeep.Add(id);
                }
            }

            yield return Wield(p, hammer, 4f);
            yield return W(0.4f);

            // The piece is selected only after the hammer is in hand.
            p.SetSelectedPiece(piece);
            yield return W(0.4f);

            Vector3 fw = Fw(p);
            for (int i = 0; i < want; i++)
            {
                // Offsets are centred on the player's forward direction. With want 2 they are -16
                // and +16 degrees; with want 3 they are -32, 0 and +32.
                float off = (i - (want - 1) * 0.5f) * 32f;
                Vector3 spot = p.transform.position + Quaternion.Euler(0, off, 0) * fw * 4.2f;
                // What gets placed follows what is being looked at. Settle
                // across a few frames before asking.
                for (int pass = 0; pass < 3; pass++)
                {
                    // Three passes of two frames each re-aim from the camera as it moves with the
                    // look.
                    Vector3 cam = GameCamera.instance != null ? GameCamera.instance.transform.position : HmEye(p);
                    HmAim(p, spot - cam);
                    yield return null;
                    yield return null;
                }
                yield return W(0.15f);
                // A spot that fails the requirement check records why and is skipped; the later
                // spots are still tried.
                if (!p.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                {
                    why = "requirements (a station or materials)";
                    continue;
                }
                if (p.TryPlacePiece(piece))
                {
                    // Materials are taken here, only after the placement succeeded.
                    p.ConsumeResources(piece.m_resources, 0, -1, 1);
                    placed++;
                    yield return W(0.5f);
                }
                else
                {
                    // why keeps the last failure even if later spots succeed, so a non-empty
                    // reason can come with a non-zero count.
                    why = p.m_placementStatus.ToString();
                    // What the placement actually looked at, and what hit it,
                    // from the camera, the one their check starts from.
                    Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
                    if (cam != null)
                    {
                        // A 50 m probe on the placement mask, used only for the log line below.
                        bool had = Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, p.m_placeRayMask);
                        Line($"    placement ray: camera {run.Local(cam.position):0.0} fwd {cam.forward:0.00}, spot {run.Local(spot):0.0}, hit {(had ? hit.collider.name + " layer " + LayerMask.LayerToName(hit.collider.gameObject.layer) + " at " + run.Local(hit.point).ToString("0.0") + " rb " + (hit.collider.attachedRigidbody != null) + " eye dist " + Vector3.Distance(HmEye(p), hit.point).ToString("0.0") : "nothing")}, max {p.m_maxPlaceDistance}, ghost {(p.m_placementGhost != null ? p.m_placementGhost.name : AgNone)}");
                    }
                }
            }

            // Levels the look and gives the build its own weapon back before reporting.
            p.m_lookPitch = 0f;
            ItemDrop.ItemData back = HmWeaponOf(p, b);
            if (back != null) yield return Wield(p, back, 4f);
            done(placed, why);
        }

        /// <summary>
        /// A hall map played as one build: a demo map launched and entered,
        /// the first fight room fought, for a siege build two ballistas put
        /// up there and checked to be taken down once the room is left, every
        /// room then cleared, the main path walked to the arena and the boss
        /// fought.
        /// </summary>
        private static IEnumerator HmFightStep(Player p)
        {
            // Resets the error log and the failed-check count for this step.
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);

            yield return ToArena(p);
            HmPurgeMine(p);

            // The build the whole journey is played as: the caller's string
            // if it names one, otherwise the next in rotation.
            HmBuild build = HmPickBuild(hmBuildArg);
            // The argument is used up, so the next run rotates unless it is set again.
            hmBuildArg = null;

            // No damage flash over the run.
            Image flash = Hud.instance != null ? Hud.instance.m_damageScreen : null;
            if (flash != null) flash.enabled = false;
            // The finally runs when the iterator ends, breaks out, throws or is disposed. That way
            // the build comes off and the damage flash returns on every exit, including the yield
            // breaks below.
            try
            {
            yield return HmWear(p, build);
            PassiveTree.Encounters.HallMaps.HallMap hm = PassiveTree.Encounters.HallMaps.HallMapDemo.Make(PassiveTree.Encounters.Halls.Theme.Ash, 0, 0, null, "");
            // The map id is recorded in hmTestMaps.
            hmTestMaps.Add(hm.Id);
            (bool launched, string said, _) = HmLaunch(hm, p.GetPlayerID());
            // A failed launch is only reported; the lobby entry is still tried.
            Ac(launched, "demo launched: " + said);

            // The lobby first, like a player going in.
            PassiveTree.Encounters.HallMaps.HallMapRun run = null;
            // The run arrives through the callback. If it stays null, the lobby was not entered
            // and the step ends through the finally.
            yield return HmEnterLobby(p, hm, r => run = r);
            if (run == null)
            {
                Ac(false, "no lobby");
                yield break;
            }
            // Waits at most 60 seconds for the run's Door value to reach 2.
            yield return Until(() => run.Door == 2, 60f);

            // First throws if the plan has no cell at column 2, row 1.
            PassiveTree.Encounters.HallMaps.PlacedCell room = run.Plan.Cells.First(c => c.C == 2 && c.R == 1);
            // Walks 6 units short of the entry first, then into the room corner. Failures in these
            // two walks are ignored.
            yield return HmWalk(run, run.World(run.Plan.Entry.At + new Vector3(0, 0, -6)), 40f, (ok, s) => { }, true, false);
            yield return HmWalk(run, run.World(room.At + new Vector3(-3, 0, -3)), 40f, (ok, s) => { }, true, false);
            // Waits up to 6 seconds for the room to turn Red before fighting.
            yield return Until(() => run.CellState(room.Index) == Encounters.HallMaps.HallMapRun.State.Red, 6f);
            yield return W(1.5f);
            // DefaultIfEmpty makes an empty room report 0 instead of Average throwing.
            Line($"  [hmap] build={build.Name} room {room.C},{room.R} {room.Biome}: {run.Mobs(room.Index).Count} enemies up at level {hm.Level}, hp ~{run.Mobs(room.Index).Select(c => (float)c.GetMaxHealth()).DefaultIfEmpty(0).Average():0}");
            yield return HmFightAs(run, room.Index, build, 120f,
                $"room {room.C},{room.R} {room.Biome}");
            // A siege build puts two ballistas up in the room.

            #region the pack
            if (build.Style == SelfTest.HmStyle.Siege)
            {
                yield return HmPackBallistas(run, build, $"room {room.C},{room.R}", new Vector3?(run.World(room.At)), 2);

                // A cleared room is left: step off it, and only then read the
                // count.
                int left = BallistaPiece.All.Count(x => x != null && x.Builder == Player.m_localPlayer.GetPlayerID() && run.Inside(x.transform.position));
                // The refund count is taken before leaving, so the difference counts only refunds
                // caused by leaving.
                int ref0 = PassiveTree.Encounters.HallMaps.HallMapConstructs.Refunds;
                // Picks the first main-path cell that is not this room, the entry or the boss
                // cell. If there is none, no walk happens and the wait below can only time out.
                PassiveTree.Encounters.HallMaps.PlacedCell other = run.Plan.MainPath().Select(i => run.Plan.Cell(i))
                    .FirstOrDefault(c => c != null && c.Index != room.Index && !c.Entry && c.Index != run.Plan.BossIndex);
                if (other != null)
                    yield return HmWalk(run, run.World(other.At + new Vector3(-2, 0, -2)), 40f, (ok, s) => { }, true, false);
                yield return Until(() => !BallistaPiece.All.Any(x => x != null && x.Builder == Player.m_localPlayer.GetPlayerID() && run.Inside(x.transform.position)), 10f);
                int after = BallistaPiece.All.Count(x => x != null && x.Builder == Player.m_localPlayer.GetPlayerID() && run.Inside(x.transform.position));
                Line($"  [hmap] build={build.Name}: left behind {left}, after leaving the cleared room {after}, refunds {PassiveTree.Encounters.HallMaps.HallMapConstructs.Refunds - ref0}");
                // Passes when none remain and, if any had been left, the refund count rose. With 2
                // left, 0 after and no new refunds, it fails.
                Ac(after == 0 && (left == 0 || PassiveTree.Encounters.HallMaps.HallMapConstructs.Refunds > ref0),
                    $"build {build.Name}: the ballistas left in a cleared room are taken down once it is left ({left} -> {after})");
            }

            // Everything still standing is killed, and every fight room is
            // marked cleared with its rewards placed.
            foreach (Character mob in run.Mobs(-1))
                mob.Damage(HKill(Player.m_localPlayer, mob.transform.position));
            // Fight rooms not yet cleared get the Cleared state written directly and their rewards
            // placed. Rooms that are already cleared are left alone, so their rewards are not
            // placed twice.
            foreach (PassiveTree.Encounters.HallMaps.PlacedCell cell in run.Plan.Cells.Where(c => c.Fight && run.CellState(c.Index) != Encounters.HallMaps.HallMapRun.State.Cleared))
            {
                run.Z.Set(run.C(cell.Index, "st"), (int)Encounters.HallMaps.HallMapRun.State.Cleared);
                run.PlaceRewards(cell);
            }
            yield return W(1f);
            #endregion
            // Walks the main path cell by cell and stops before the boss cell. Failed walks are
            // logged but do not stop the step.
            foreach (int i in run.Plan.MainPath())
            {
                if (i == run.Plan.BossIndex) break;
                PassiveTree.Encounters.HallMaps.PlacedCell c = run.Plan.Cell(i);
                yield return HmWalk(run, run.World(c.At + new Vector3(-2, 0, -2)), 60f, (ok, s) => { if (!ok) Line("    walk: " + s); }, true, false);
            }
            // Approaches the arena from 14 units along z, then waits up to 10 seconds for the boss
            // to spawn.
            yield return HmWalk(run, run.World(run.Plan.ArenaAt + new Vector3(0, 0, 14)), 60f, (ok, s) => { }, true, false);
            yield return Until(() => run.Mobs(run.Plan.BossIndex).Any(), 10f);
            yield return W(1.5f);
            yield return HmFightAs(run, run.Plan.BossIndex, build, 150f,
                "the arena");

            // Gives the run up to 15 seconds to reach Status 4 before the check.
            yield return Until(() => run.Status == 4, 15f);
            Ac(run.Status == 4, "build " + build.Name + ": the boss falls to the build's own play");
            }
            finally
            {
                HmUnwear();

                #region cleanup
                if (flash != null) flash.enabled = true;
                Player wp = Player.m_localPlayer;
                // A player left above 3000 in height is sent back to the saved arena point, if
                // there is one.
                if (wp != null && arena != null && wp.transform.position.y > 3000f)
                    wp.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                Line("  hmapfight: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
                #endregion
            }
        }

        /// <summary>
        /// The halls' cool-down: the first trial room puts a gate's halls to
        /// rest, my own living run can still be gone back into, a new run is
        /// refused for me and for a fellow, another gate is untouched, a world
        /// day later they wake, and the rune wakes resting halls for everyone.
        /// </summary>
        private static IEnumerator HallsCooldownStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);

            p.SetGodMode(true);
            yield return ToArena(p);
            HPurgeMine(p);
            // Test mode and a one-day cool-down are switched on here and switched off in the
            // finally; null clears the override.
            HTests(true);
            // A cool-down of one world day.
            Tunables.TestSet("halls.cooldown-days", 1f);

            long me = p.GetPlayerID();
            HallsGate gate = null;
            try
            {
                // A fresh gate is made for this step; a second one is made later for comparison.
                gate = HGate(p, 10);
                yield return W(1f);
                yield return HEnter(Player.m_localPlayer, gate, true);
                // From here on, the step reads the player from Player.m_localPlayer after
                // entering.
                p = Player.m_localPlayer;
                var run = HallsRun.Mine;
                if (run == null)
                {
                    Ac(false, "no run");
                    yield break;
                }
                // The id is kept so the re-entry below can be shown to reach the same run.
                string runId = run.Id;

                // The first trial room rests this gate's halls: staged here
                // and walked into.
                run.TestStage(HRoute(1, Encounters.Halls.Trial.Watch, Encounters.Halls.Trial.Seals), 0, me, p.GetPlayerName());
                yield return HIntoRoom(run, 25f);
                yield return Until(() => HallsCooldown.Resting(gate), 15f);
                Ac(HallsCooldown.Resting(gate), "the first trial room puts this gate's halls to rest: "
                    + HallsCooldown.Text(HallsCooldown.Left(gate.Zdo)) + " of game time");

                // Changing a mind is not a refusal: back into the same awake
                // run while the halls rest, then off the plan again without
                // finishing it.
                yield return iwl(run);
                yield return iwm(gate, false);
                // Passes only if a run is mine and it has the same id as before.
                Ac(HallsRun.Mine != null && HallsRun.Mine.Id == runId, "back into my own living run while the halls rest (" + HallsUI.lastSaid + ")");
                if (HallsRun.Mine != null)
                {
                    bool quit = false;
                    // Asks to quit and waits up to 4 seconds for the callback to report success.
                    HallsRun.Mine.Ask(HallsRun.Act.Quit, 0, 0, (ok, _) => quit = ok);
                    yield return Until(() => quit, 4f);
                    yield return iwl(HallsRun.Mine);
                }

                // A new run while they rest: the gate prompt names halls
                // that are asleep, and an entry arriving anyway (mine or a
                // fellow's) gets the refusal and opens nothing.
                Move(Player.m_localPlayer, gate.transform.position + gate.transform.forward * -3f + Vector3.up * 0.5f);
                HLook(Player.m_localPlayer, gate.transform.position + Vector3.up * 1.5f);
                yield return W(0.5f);
                string hover = gate.GetHoverText();
                yield return Shot("hallscooldown-gate-resting", 0.2f);
                yield return iwm(gate, true);
                bool mine = Player.m_localPlayer.transform.position.y < 3000f
                    ? (HallsUI.lastSaid ?? "").StartsWith("cooldown")
                    : false;
                // The fellow's entry goes straight to the server under a different player id;
                // Item2 is the answer text.
                string fellow = HallsGate.ServerEnter(gate.Zdo.m_uid, me + 7777, "Fellow", false, "").Item2;
                Ac(mine && fellow.StartsWith("cooldown"), "the resting halls refuse a new run - me (" + HallsUI.lastSaid + ") and a fellow (" + fellow + "); hover: " + hover.Replace("\n", " | "));

                // Only this gate's halls lie down: another gate's own are
                // untouched, and a run starts in them as any time.
                var other = HGate(Player.m_localPlayer, 10);
                yield return W(1f);
                Ac(!HallsCooldown.Resting(other), "another gate's halls are not resting");
                // An entry at the untouched gate must answer "new".
                string answer = HallsGate.ServerEnter(other.Zdo.m_uid, me + 8888, "Other", true, "").Item2;
                Ac(answer == "new", "another gate starts a run (" + answer + ")");

                // A world day later the halls wake again: the net clock is
                // moved past the day instead of waited through.
                double day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200;
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + day + 5);
                yield return W(1f);
                Ac(!HallsCooldown.Resting(gate), "a world day later the halls are awake again");

                // Sealed again, the rune at the gate wakes the halls for
                // everyone.
                HallsCooldown.Seal(gate.Zdo);
                yield return W(0.5f);
                var rune = ObjectDB.instance.GetItemPrefab("PT_RuneOpenGate");
                Ac(rune != null && HallsCooldown.Resting(gate), "the rune exists; the gate rests again");
                if (rune != null)
                {
                    var inv = Player.m_localPlayer.GetInventory();
                    // Two runes are given so the check can show that exactly one was used (had to
                    // had - 1) rather than the stack being emptied.
                    inv.AddItem(rune, 2);
                    int had = iwk();
                    gate.Interact(Player.m_localPlayer, false, false);
                    yield return Until(() => !HallsCooldown.Resting(gate) && iwk() == had - 1, 6f);
                    Ac(!HallsCooldown.Resting(gate) && iwk() == had - 1, "the rune at the gate wakes the halls for everyone: resting " + HallsCooldown.Resting(gate) + ", runes " + had + " -> " + iwk());
                    string fellow2 = HallsGate.ServerEnter(gate.Zdo.m_uid, me + 9999, "Fellow", true, "").Item2;
                    Ac(fellow2 == "new", "after the rune a fellow starts a run here at once (" + fellow2 + ")");
                    // Every rune left in the inventory goes.
                    foreach (var leftover in inv.GetAllItems().Where(i => i?.m_dropPrefab != null && i.m_dropPrefab.name == "PT_RuneOpenGate").ToList())
                        inv.RemoveItem(leftover);
                }
            }
            finally
            {
                // Undoes the test mode and the cool-down override, then cleans up, even when the
                // step ended early.
                HTests(false);
                Tunables.TestSet("halls.cooldown-days", null);
                HCleanup();
                Line("  hallscooldown: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
            // A player left standing above the overworld is put back in the
            // arena.
            var pl = Player.m_localPlayer;
            // A yield break in the try ends the iterator after the finally, so this return to the
            // arena runs only when the step reaches its end.
            if (pl != null && pl.transform.position.y > 3000f)
                yield return ToArena(pl);
        }

        /// <summary>
        /// Hides every renderer on the line from the camera to the door, or
        /// right at the camera, apart from the gate's own, particles and
        /// terrain, and returns what was hidden so it can be shown again.
        /// </summary>
        private static List<Renderer> ClearView(Transform gate, Vector3 cam, Vector3 door)
        {
            List<Renderer> hid = new List<Renderer>();
            Vector3 toDoor = door - cam;
            float dist = toDoor.magnitude;
            Ray ray = new Ray(cam, toDoor / dist);
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                // The gate's own renderers and particle renderers always stay visible.
                if (r.transform.IsChildOf(gate) || r is ParticleSystemRenderer) continue;
                // Terrain is never hidden.
                if (r.GetComponentInParent<Heightmap>() != null) continue;
                Bounds bounds = r.bounds;
                // Renderers centred more than 90 m from the camera (8100 = 90²) are ignored.
                if ((bounds.center - cam).sqrMagnitude > 8100f) continue;
                // A renderer counts as in the way only if the ray meets its bounds over a metre
                // short of the door. With the door 20 m away, a hit at 18 m is hidden and one at
                // 19.5 m stays.
                bool inLine = bounds.IntersectRay(ray, out float hitAt) && hitAt < dist - 1f;
                // Anything within 2.5 m of the camera (6.25 = 2.5²) is hidden whether or not it is
                // in line.
                bool close = bounds.SqrDistance(cam) < 6.25f;
                if (inLine || close)
                {
                    r.enabled = false;
                    hid.Add(r);
                }
            }
            if (hid.Count > 0)
                Line($"    hidden in front of the door: {string.Join(AgComma, hid.Select(x => x.name).Distinct().Take(8))}{(hid.Count > 8 ? " ..." : "")} ({hid.Count})");
            return hid;
        }

        /// <summary>Shows again what <see cref="ClearView"/> hid.</summary>
        private static void Restore(List<Renderer> hid)
        {
            // A null list is ignored, and renderers destroyed in the meantime are skipped.
            if (hid == null) return;
            foreach (Renderer r in hid)
            {
                if (r != null) r.enabled = true;
            }
        }
    }
}
