using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        internal static HmBuild HmPickBuild(string want)
        {
            // A build found by name wins, and the rotation counter is left alone.
            if (!string.IsNullOrEmpty(want))
            {
                var named = HmBuilds.FirstOrDefault(x => x.Name == want);
                if (named != null) return named;
                Line("  ! no build «" + want + "», rotating");
            }
            int at = 0;
            // A missing, unreadable or unparsable file leaves at at 0, so the rotation starts from
            // the first build.
            try { if (File.Exists(HmBuildFile)) int.TryParse(File.ReadAllText(HmBuildFile).Trim(), out at); }
            catch { }
            // The double modulo keeps a negative count in range. For example, with at = -1 and
            // four builds, (-1 % 4 + 4) % 4 = 3. The plain % would give -1 and fail the index.
            var build = HmBuilds[((at % HmBuilds.Count) + HmBuilds.Count) % HmBuilds.Count];
            // The counter is advanced even when a build was asked for by a name that does not
            // exist. If the write fails, the same build comes up again next time.
            try { File.WriteAllText(HmBuildFile, (at + 1).ToString()); } catch { }
            return build;
        }

        internal static IEnumerator HmWear(Player p, HmBuild b)
        {
            Line("[hmap] build=" + b.Name + (b.Class != null ? " class " + b.Class : "")
                + " weapon " + b.Weapon);
            if (b.Class != null)
            {
                var pick = Subclasses.Find(b.Class);
                if (pick != null)
                {
                    hmGateOpen = Subclasses.GateOf(pick);
                    // The gate's earlier allowance is remembered so HmUnwear can put it back as it
                    // was, not just close it.
                    hmGateWas = Link.Allowed(hmGateOpen);
                    Link.Allow(hmGateOpen, true);
                }
                else Ac(false, "build " + b.Name + ": no class " + b.Class);
            }
            foreach (var (skill, lvl) in b.Skills) p.GetSkills().CheatRaiseSkill(skill, lvl, false);
            Rows(b.Rows());
            // The pause lets the rows take effect before food is recomputed. Health is then filled
            // to the maximum that includes the build.
            yield return W(0.3f);
            Effects.RecomputeFood(p);
            p.SetHealth(p.GetMaxHealth());
            p.AddStamina(9999f);
            // The old carry weight is kept for HmUnwear. Max keeps a carry weight that is already
            // higher than 5000.
            hmCarryWas = p.m_maxCarryWeight;
            p.m_maxCarryWeight = Mathf.Max(p.m_maxCarryWeight, 5000f);
            var weapon = GiveRaw(p, b.Weapon);
            if (weapon == null) Ac(false, "build " + b.Name + ": no weapon " + b.Weapon);
            else yield return Wield(p, weapon);
            foreach (var w in b.Wear)
            {
                var item = GiveRaw(p, w);
                if (item != null) p.EquipItem(item, false);
            }
            hmKeep.Clear();
            hmKeep.Add(b.Weapon);
            foreach (var w in b.Wear) hmKeep.Add(w);
            foreach (var (bag, n) in b.Bag)
            {
                p.GetInventory().AddItem(bag, n, 1, 0, 0L, "", false, false);
                hmKeep.Add(bag);
            }
            b.Setup?.Invoke(p);
            yield return W(0.3f);
        }

        internal static void HmUnwear()
        {
            Rows(Array.Empty<Mod>());
            hmKeep.Clear();
            if (hmCarryWas > 0f && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.m_maxCarryWeight = hmCarryWas;
                // Set to -1 so a second HmUnwear does not restore a stale value over a later
                // change.
                hmCarryWas = -1f;
            }
            if (hmGateOpen != null) { Link.Allow(hmGateOpen, hmGateWas); hmGateOpen = null; }
        }

        private static ItemDrop.ItemData HmWeaponOf(Player p, HmBuild b)
            => One(p, b.Weapon);

        private static void HmAim(Player p, Vector3 dir)
        {
            // A near-zero direction is skipped, because normalising it gives no usable direction.
            if (dir.sqrMagnitude < 1e-4f) return;
            dir.Normalize();
            p.SetLookDir(dir, 0f);
            // The inner clamp guards Asin against rounding just past ±1. The sign makes an upward
            // aim a negative pitch: dir.y = 0.5 gives -30 degrees. The outer clamp avoids looking
            // straight up or down.
            p.m_lookPitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg, -89f, 89f);
            p.UpdateEyeRotation();
        }

        // Where to aim to meet the target: the weapon's and the ammo's
        // projectile speed, gravity from the projectile component, and the
        // direct line when the speed is too low to work from.
        private static Vector3 HmLead(Player p, Character t)
        {
            var eye = HmEye(p);
            var place = t.GetCenterPoint();
            var item = p.GetCurrentWeapon();
            var ammo = p.GetAmmoItem();
            // Weapon and ammo speeds add. A bow at 50 with arrows at 10 counts as 60.
            float speed = (item?.m_shared?.m_attack?.m_projectileVel ?? 0f)
                + (ammo?.m_shared?.m_attack?.m_projectileVel ?? 0f);
            // Below 5 the flight time would be unreliable, so the aim is the straight line to the
            // target.
            if (speed < 5f) return (place - eye).normalized;
            // The ammo's projectile is preferred over the weapon's for the gravity value.
            var weapon = ammo?.m_shared?.m_attack?.m_attackProjectile
                ?? item?.m_shared?.m_attack?.m_attackProjectile;
            float gravity = weapon != null && weapon.GetComponent<Projectile>() != null
                ? weapon.GetComponent<Projectile>().m_gravity : 0f;
            // Flight time is taken over the straight distance, a single estimate that is not
            // refined.
            float time = Vector3.Distance(eye, place) / speed;
            var moving = t.GetVelocity();
            // Only horizontal movement is led, so a jumping or falling target is aimed at its
            // current height.
            moving.y = 0f;
            // The aim is raised by the drop. At 30 m and 60 m/s, t = 0.5 s, and a gravity of 5
            // raises the aim by 0.625 m.
            var aim = place + moving * time + Vector3.up * (0.5f * gravity * time * time);
            return (aim - eye).normalized;
        }

        // The centre of a body's solid colliders on the given layers, or a
        // point just above the fallback when there are none.
        private static Vector3 HmBodyOf(Component c, int mask, Vector3 fallback)
        {
            if (c == null) return fallback + Vector3.up * 0.8f;
            Bounds? seen = null;
            foreach (var k in c.GetComponentsInChildren<Collider>())
            {
                if (k == null || k.isTrigger) continue;
                // Colliders on layers outside the mask are ignored.
                if (((1 << k.gameObject.layer) & mask) == 0) continue;
                // The first box seeds the union. Encapsulating into a default Bounds would pull
                // the world origin into the centre.
                if (!seen.HasValue) seen = k.bounds;
                else { var g = seen.Value; g.Encapsulate(k.bounds); seen = g; }
            }
            return seen.HasValue ? seen.Value.center : fallback + Vector3.up * 0.8f;
        }

        private static Vector3 HmEye(Player p)
            => p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;

        // Whether the player's eye has a clear line to the body's centre.
        private static bool HmSees(Player p, Character c)
        {
            var eye = HmEye(p);
            var there = c.GetCenterPoint();
            return !Physics.Linecast(eye, there, HallMapRun.SolidMask, QueryTriggerInteraction.Ignore);
        }

        private static IEnumerator HmPlaceBallistas(
            HallMapRun run, Player p, HmBuild b, int want, Action<int, string> done)
        {
            int placed = 0;
            string why = "";
            var hammer = One(p, "PT_SiegeHammer");
            var piece = Ballista.PiecePrefab != null ? Ballista.PiecePrefab.GetComponent<Piece>() : null;
            if (hammer == null || piece == null)
            {
                // done is called on every path, including this early exit, so the caller always
                // gets a count and a reason.
                done(0, "no siege hammer / ballista piece");
                yield break;
            }
            // Stock the materials before the hammer is drawn, and keep them.
            foreach (var req in piece.m_resources)
            {
                if (req?.m_resItem == null) continue;
                string name = req.m_resItem.gameObject.name;
                // Only the shortfall for all the turrets is added. With 10 per turret, three
                // wanted and 12 held, 18 are added.
                int have = Have(p, name), need = req.m_amount * want - have;
                if (need > 0) p.GetInventory().AddItem(name, need, 1, 0, 0L, "", false, false);
                hmKeep.Add(name);
            }
            yield return Wield(p, hammer);
            yield return W(0.4f);
            p.SetSelectedPiece(piece);
            yield return W(0.4f);
            var fw = Fw(p);
            for (int i = 0; i < want; i++)
            {
                // Aimed at different floor, 32 degree steps at four metres,
                // so each ghost stands apart from the last.
                float a = (i - (want - 1) * 0.5f) * 32f;
                var spot = p.transform.position + Quaternion.Euler(0f, a, 0f) * fw * 4.2f;
                for (int f = 0; f < 3; f++)
                {
                    // The aim is recomputed from the camera's position on each of the three
                    // passes, since the camera moves as the look changes.
                    var from = GameCamera.instance != null ? GameCamera.instance.transform.position : HmEye(p);
                    HmAim(p, spot - from);
                    yield return null;
                    yield return null;
                }
                yield return W(0.15f);
                // The requirements are checked first, so a refusal can say why.
                if (!p.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                { why = "requirements (a station or materials)"; }
                else if (p.TryPlacePiece(piece)) { p.ConsumeResources(piece.m_resources, 0, -1, 1); placed++; yield return W(0.5f); }
                else
                {
                    // Only the last refusal's reason is reported.
                    why = p.m_placementStatus.ToString();
                    // Where the camera ray actually lands, against where the
                    // spot is.
                    var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
                    if (cam != null)
                    {
                        bool hit = Physics.Raycast(
                            cam.position, cam.forward, out RaycastHit rh, 50f, p.m_placeRayMask);
                        Line($"    placement ray: camera {run.Local(cam.position):0.0} fwd {cam.forward:0.00}, spot {run.Local(spot):0.0}, hit {(hit ? rh.collider.name + " layer " + LayerMask.LayerToName(rh.collider.gameObject.layer) + " at " + run.Local(rh.point).ToString("0.0") + " rb " + (rh.collider.attachedRigidbody != null) + " eye dist " + Vector3.Distance(HmEye(p), rh.point).ToString("0.0") : "nothing")}, max {p.m_maxPlaceDistance}, ghost {(p.m_placementGhost ? p.m_placementGhost.name : AgNone)}");
                    }
                }
            }
            // Pitch is levelled after building so the fight does not start looking at the floor.
            p.m_lookPitch = 0f;
            var weapon = HmWeaponOf(p, b);
            if (weapon != null) yield return Wield(p, weapon);
            done(placed, why);
        }

        private static IEnumerator HmFightStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HmPurgeMine(p);
            // The build named by the command, or the next one in rotation.
            var build = HmPickBuild(hmBuildArg);
            // Cleared so the next run without a name takes the rotation.
            hmBuildArg = null;
            var flash = Hud.instance != null ? Hud.instance.m_damageScreen : null;
            // The damage flash is switched off for the run and switched back on in finally.
            if (flash != null) flash.enabled = false;
            // finally also runs when the step ends early through yield break. The build, carry
            // weight, gate allowance and flash are restored either way.
            try
            {
            yield return HmWear(p, build);
            var on = HallMapDemo.Make(Theme.Ash, 0, 0, null, "");
            hmTestMaps.Add(on.Id);
            var launch = HmLaunch(on, p.GetPlayerID());
            Ac(launch.Item1, "demo launched: " + launch.Item2);
            HallMapRun run = null;
            yield return HmEnterLobby(p, on, x => run = x);
            if (run == null) { Ac(false, "no lobby"); yield break; }
            yield return Until(() => run.Door == 2, 60f);
            // First throws if the plan has no cell at column 2, row 1.
            var trial = run.Plan.Cells.First(c => c.C == 2 && c.R == 1);
            yield return HmWalk(run, run.World(run.Plan.Entry.At + new Vector3(0f, 0f, -6f)),
                SweepRadius, (_, _) => { }, spine: true);
            yield return HmWalk(run, run.World(trial.At + new Vector3(-3f, 0f, -3f)),
                SweepRadius, (_, _) => { }, spine: true);
            yield return Until(() => run.CellState(trial.Index) == 1, 6f);
            yield return W(1.5f);
            Line($"  [hmap] build={build.Name} room {trial.C},{trial.R} {trial.Biome}: " +
                $"{run.Mobs(trial.Index).Count} enemies up at level {on.Level}, hp ~{run.Mobs(trial.Index).Select(c => c.GetMaxHealth()).DefaultIfEmpty(0f).Average():0}");
            yield return HmFightAs(run, trial.Index, build, 120f, $"room {trial.C},{trial.R} {trial.Biome}");
            if (build.Style == HmStyle.Siege)
            {
                yield return HmPackBallistas(run, build,
                    $"room {trial.C},{trial.R}", run.World(trial.At), most: 2);
                int left = BallistaPiece.All.Count(x => x != null
                    && x.Builder == Player.m_localPlayer.GetPlayerID() && run.Inside(x.transform.position));
                // Refunds are counted from here, so only those caused by leaving the room are
                // measured.
                int r0 = HallMapConstructs.Refunds;
                // Leave the cleared room and go to the next one kept: the
                // turrets cannot follow, so the room closes out.
                var past = run.Plan.MainPath().Select(run.Plan.Cell)
                    .FirstOrDefault(c => c != null && c.Index != trial.Index
                        && !c.Entry && c.Index != run.Plan.BossIndex);
                if (past != null) yield return HmWalk(run, run.World(past.At + new Vector3(-2f, 0f, -2f)),
                    SweepRadius, (_, _) => { }, spine: true);
                yield return Until(() => !BallistaPiece.All.Any(x => x != null
                    && x.Builder == Player.m_localPlayer.GetPlayerID() && run.Inside(x.transform.position)),
                    10f);
                int after = BallistaPiece.All.Count(x => x != null
                    && x.Builder == Player.m_localPlayer.GetPlayerID() && run.Inside(x.transform.position));
                Line($"  [hmap] build={build.Name}: left behind {left}, after leaving the cleared room {after}, refunds {HallMapConstructs.Refunds - r0}");
                // It passes when no turret is left in the run. Turrets that were up must have
                // brought at least one refund.
                Ac(after == 0 && (left == 0 || HallMapConstructs.Refunds > r0),
                    $"build {build.Name}: the ballistas left in a cleared room are taken down once it is left ({left} -> {after})");
            }
            // Whatever is still up is killed, and every fight room not yet
            // cleared is marked cleared with its rewards placed.
            foreach (var c in run.Mobs(-1))
                c.Damage(HKill(Player.m_localPlayer, c.transform.position));
            // State 2 marks a room cleared. Rooms already at 2 are skipped so their rewards are
            // not placed twice.
            foreach (var c in run.Plan.Cells.Where(c => c.Fight && run.CellState(c.Index) != 2))
            {
                run.Z.Set(run.C(c.Index, "st"), 2);
                run.PlaceRewards(c);
            }
            yield return W(1f);
            foreach (var i in run.Plan.MainPath())
            {
                // The walk stops before the boss room, which is entered through the arena approach
                // below.
                if (i == run.Plan.BossIndex) break;
                var c = run.Plan.Cell(i);
                // Walk the main path up to the boss room, saying when a walk
                // fails.
                yield return HmWalk(run, run.World(c.At + new Vector3(-2f, 0f, -2f)), 60f,
                    (ok, s) => { if (!ok) Line("    walk: " + s); }, spine: true);
            }
            yield return HmWalk(run, run.World(run.Plan.ArenaAt + new Vector3(0f, 0f, 14f)),
                60f, (_, _) => { }, spine: true);
            yield return Until(() => run.Mobs(run.Plan.BossIndex).Any(), 10f);
            yield return W(1.5f);
            yield return HmFightAs(run, run.Plan.BossIndex, build, 150f, "the arena");
            yield return Until(() => run.Status == 4, 15f);
            Ac(run.Status == 4, "build " + build.Name + ": the boss falls to the build's own play");
            }
            finally
            {
                HmUnwear();
                if (flash != null) flash.enabled = true;
                Player p3 = Player.m_localPlayer;
                if (p3 != null && arena.HasValue && p3.transform.position.y > 3000f)
                    p3.TeleportTo(arena.Value + Vector3.up, Quaternion.identity, true);
                Line("  hmapfight: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
        }

        // The trial halls rest once a trial room is cleared: the gate then
        // refuses new runs from anyone, lets its own living run back in,
        // leaves other gates open, and wakes again a world day later or
        // when the rune is used at it.
        private static IEnumerator HallsCooldownStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HPurgeMine(p);
            HTests(true);
            // A one-day rest, reset to the default in finally.
            Tunables.TestSet("halls.cooldown-days", 1f);
            long me = p.GetPlayerID();
            HallsGate gate = null;
            try
            {
                gate = HGate(p, 10);
                yield return W(1f);
                yield return HEnter(Player.m_localPlayer, gate, true);
                // The local player is read again after entering and used from here on.
                p = Player.m_localPlayer;
                var run = HallsRun.Mine;
                if (run == null) { Ac(false, "no run"); yield break; }
                // The id is kept to prove that re-entering returns the same run, not a new one.
                string runId = run.Id;
                run.TestStage(HRoute(1, new[] { Trial.Watch, Trial.Seals }), 0, me, p.GetPlayerName());
                yield return HIntoRoom(run, 25f);
                yield return Until(() => HallsCooldown.Resting(gate), 15f);
                Ac(HallsCooldown.Resting(gate), "the first trial room puts this gate's halls to rest: "
                    + HallsCooldown.Text(HallsCooldown.Left(gate.Zdo)) + " of game time");
                yield return HWaitOut(run);
                yield return HUseGate(gate, false);
                Ac(HallsRun.Mine != null && HallsRun.Mine.Id == runId,
                    "back into my own living run while the halls rest (" + HallsUI.lastSaid + ")");
                if (HallsRun.Mine != null)
                {
                    bool quit = false;
                    HallsRun.Mine.Ask(HallsRun.Act.Quit, 0, 0, (ok, _) => quit = ok);
                    yield return Until(() => quit, 4f);
                    yield return HWaitOut(HallsRun.Mine);
                }
                Move(Player.m_localPlayer, gate.transform.position + gate.transform.forward * -3f + Vector3.up * 0.5f);
                HLook(Player.m_localPlayer, gate.transform.position + Vector3.up * 1.5f);
                yield return W(0.5f);
                string hover = gate.GetHoverText();
                yield return Shot("hallscooldown-gate-resting", 0.2f);
                yield return HUseGate(gate, true);
                // Refused means the player was not moved up into the halls and the last message
                // begins with "cooldown".
                bool refused = Player.m_localPlayer.transform.position.y < 3000f
                    && (HallsUI.lastSaid ?? "").StartsWith("cooldown");
                // A made-up second player id tests that the rest applies to anyone, not only the
                // owner.
                string fellow = HallsGate.ServerEnter(gate.Zdo.m_uid, me + 7777L, "Fellow", false, "").Item2;
                Ac(refused && fellow.StartsWith("cooldown"), "the resting halls refuse a new run - me ("
                    + HallsUI.lastSaid + ") and a fellow (" + fellow + "); hover: " + hover.Replace("\n", " | "));
                var other = HGate(Player.m_localPlayer, 10);
                yield return W(1f);
                Ac(!HallsCooldown.Resting(other), "another gate's halls are not resting");
                string elsewhere = HallsGate.ServerEnter(other.Zdo.m_uid, me + 8888L, "Other", true, "").Item2;
                Ac(elsewhere == "new", "another gate starts a run (" + elsewhere + ")");
                // When no EnvMan is present, 1200 seconds stands in for a day.
                double day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200L;
                // Time is moved a day plus 5 seconds, just past the one-day rest set above.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + day + 5d);
                yield return W(1f);
                Ac(!HallsCooldown.Resting(gate), "a world day later the halls are awake again");
                // The gate is put back to rest so the rune has something to wake.
                HallsCooldown.Seal(gate.Zdo);
                yield return W(0.5f);
                var rune = ObjectDB.instance.GetItemPrefab("PT_RuneOpenGate");
                Ac(rune != null && HallsCooldown.Resting(gate), "the rune exists; the gate rests again");
                if (rune != null)
                {
                    // Two runes are given so that using one leaves a count to compare: r0 - 1.
                    Player.m_localPlayer.GetInventory().AddItem(rune, 2);
                    int r0 = RuneCount();
                    gate.Interact(Player.m_localPlayer, false, false);
                    yield return Until(() => !HallsCooldown.Resting(gate) && RuneCount() == r0 - 1, 6f);
                    Ac(!HallsCooldown.Resting(gate) && RuneCount() == r0 - 1,
                        $"the rune at the gate wakes the halls for everyone: resting {HallsCooldown.Resting(gate)}, runes {r0} -> {RuneCount()}");
                    string after = HallsGate.ServerEnter(gate.Zdo.m_uid, me + 9999L, "Fellow", true, "").Item2;
                    Ac(after == "new", "after the rune a fellow starts a run here at once (" + after + ")");
                    // ToList copies the matches before removal, so the inventory is not changed
                    // while being enumerated.
                    foreach (var item in Player.m_localPlayer.GetInventory().GetAllItems()
                        .Where(i => i?.m_dropPrefab != null && i.m_dropPrefab.name == "PT_RuneOpenGate").ToList())
                        Player.m_localPlayer.GetInventory().RemoveItem(item);
                }
            }
            finally
            {
                HTests(false);
                Tunables.TestSet("halls.cooldown-days", null);
                HCleanup();
                Line("  hallscooldown: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
            }
            var back = Player.m_localPlayer;
            // This runs after the cleanup and returns a player still up in the halls to the arena.
            if (back != null && back.transform.position.y > 3000f) yield return ToArena(back);
        }
    }
}
