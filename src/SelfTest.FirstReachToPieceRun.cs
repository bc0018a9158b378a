/*
 * Small helper classes nested in SelfTest hold the state that in-game test coroutines share: the
 * player, targets, counters and lookup sets, plus the methods the tests call on them. The
 * coroutine helpers (RainRun, AnvilRun, TeleportRun, BallistaRun, GemDamageRun) yield while the
 * game runs and poll its state with time limits, so no wait can hang forever. Results go to a log
 * line through a Check or Ac call. The Check variants also count failures in a bad field and add a
 * FAIL marker to the line. The other classes are predicates and formatters over public fields,
 * such as a base count, a place, a name set or a Harmony patch record, which the caller must fill
 * before using them.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>In-game self tests: set up a situation, act in it, and check the result against what the game reports.</summary>
    public static partial class SelfTest
    {
        private sealed partial class FirstReach
        {
            internal float reach;
            internal void SetReach(float r) { reach = r; }
        }

        private sealed class SecondReach
        {
            public float reach;
            internal void SetReach(float x) { reach = x; }
        }

        private sealed class ThirdReach
        {
            public float reach;
            internal void SetReach(float x) { reach = x; }
        }

        /// <summary>
        /// Holds one Arrow Rain scenario: p and crowd must be set before RainUnderRoof runs, and
        /// bad counts its failed checks.
        /// </summary>
        private sealed class RainRun
        {
            /// <summary>Turns the player, body and view, to look at the point.</summary>
            internal void LookAt(Vector3 at)
            {
                // Unit vector from the eye to the point; its y is the sine of the elevation angle.
                Vector3 t = (at - p.GetEyePoint()).normalized;
                // Drops the vertical part so the body only turns about the vertical axis.
                Vector3 f = new Vector3(t.x, 0f, t.z);
                // When the point is almost straight above or below, the flattened vector is near
                // zero and gives no usable heading, so yaw keeps its old value and only pitch
                // changes.
                if (f.sqrMagnitude > 1e-4f)
                {
                    p.transform.rotation = Quaternion.LookRotation(f);
                    // The game's private look yaw is written by reflection as well as the
                    // transform, so body and view agree.
                    Traverse.Create(p).Field("m_lookYaw").SetValue(Quaternion.LookRotation(f));
                }
                // Clamp keeps rounding just past ±1 from making Asin return NaN; for a point 30
                // degrees above the eye, t.y is 0.5 and the pitch becomes -30.
                Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Asin(Mathf.Clamp(t.y, -1f, 1f)) * Mathf.Rad2Deg);
                p.SetLookDir(t);
            }
            public int bad;
            /// <summary>
            /// Logs the line indented; a false result increments bad and appends the FAIL marker.
            /// </summary>
            internal void Check(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
            public Player p;
            public List<Character> crowd;

            /// <summary>The crowd's health. A body that no longer exists counts nothing.</summary>
            internal float CrowdHealth()
            {
                float s = 0;
                // Destroyed Unity objects compare equal to null, so a killed target adds zero and
                // the total still falls when one dies.
                foreach (var c in crowd) if (c != null) s += c.GetHealth();
                return s;
            }

            /// <summary>Charges Arrow Rain at the feet under a roof and checks where the circle lies, where the arrows fall from, and what they hit.</summary>
            internal IEnumerator RainUnderRoof(string where, Vector3 feet, float floorY, float roofY, string shot)
            {
                // Counters are read before the cast so every later check compares the change since
                // this call, not totals left over from earlier runs.
                int fall0 = Marksman.Rain.Fallen;
                int hits0 = Marksman.Rain.RainHits;
                int spores0 = CreatedTargets.Made;
                float hp0 = CrowdHealth();
                LookAt(feet);
                yield return W(0.2f);
                yield return MkAltPress();
                Check(Marksman.Rain.Charging, $"t2224 {where}: Arrow Rain charging {Marksman.Rain.Charging} (expected True)");
                // Re-aims every frame while charging so the aim stays on the feet; the loop ends
                // when charging stops or after 8 s.
                float t0 = Time.time; while (Marksman.Rain.Charging && Time.time - t0 < 8f) { LookAt(feet); yield return null; }
                Vector3 zone = Marksman.Rain.ZoneAt;
                Line($"  t2224 {where}: aim {Marksman.Rain.LastAimHit}");
                // For floor 10 and roof 14, a circle at 10.3 passes and one at 14 (on the roof)
                // fails the 0.8 m tolerance.
                Check(Mathf.Abs(zone.y - floorY) < 0.8f, $"t2224 {where}: the circle lies on the floor at {zone.y:0.0} (floor {floorY:0.0}, roof {roofY:0.0}; expected the floor)");
                // Waits up to 4 s for the first arrow to change Fallen from its baseline.
                t0 = Time.time; while (Marksman.Rain.Fallen == fall0 && Time.time - t0 < 4f) yield return null;
                foreach (var s in Marksman.Rain.Spawns.Take(3)) Line($"  t2224 {where} spawn: {s}");
                // The camera sits 1.5 m behind and 0.3 m above the eye and looks at the circle.
                yield return FcCam(p.GetEyePoint() - p.transform.forward * 1.5f + Vector3.up * 0.3f, zone, shot, 0.45f);
                yield return W(1.5f);
                foreach (var h in Marksman.Rain.FirstHits.Take(4)) Line($"  t2224 {where} first hit: {h}");
                // The drop, shortened by 2 percent, must end under the roof: with the circle at 10
                // and roof 14, a drop of 3.5 reaches 13.43 and passes, while 4.2 reaches 14.12 and
                // fails.
                Check(Marksman.Rain.LastDrop > 1f && zone.y + Marksman.Rain.LastDrop * 0.98f < roofY,
                    $"t2224 {where}: arrows fall from under the ceiling - drop {Marksman.Rain.LastDrop:0.0} m from {zone.y:0.0} (roof {roofY:0.0})");
                // Needs both a rise in the hit counter and lower summed crowd health, so hits that
                // do no damage still fail.
                Check(Marksman.Rain.RainHits - hits0 > 0 && CrowdHealth() < hp0,
                    $"t2224 {where}: {Marksman.Rain.Fallen - fall0} arrows fell, {Marksman.Rain.RainHits - hits0} struck the {crowd.Count} targets, health {hp0:0} -> {CrowdHealth():0} (expected hits, lower)");
                var spr = CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.Spore).ToList();
                // off is the largest height gap of any living spore from the floor; with no spore
                // it is 99, so the check below fails.
                float off = spr.Count == 0 ? 99f : spr.Max(c => Mathf.Abs(c.transform.position.y - floorY));
                Check(CreatedTargets.Made > spores0 && off < 0.8f,
                    $"t2224 {where}: Sow with a Strike from the rain - {CreatedTargets.Made - spores0} spore(s) grown, {spr.Count} alive, farthest {off:0.0} m off the floor (expected 1+, on the floor)");
                // Spores are faded so the next run, which filters CreatedTargets.All the same way,
                // does not see them.
                foreach (var c in spr) CreatedTargets.Fade(c, false);
                // Returns only once Locked clears, or after 6 s, so a following call does not
                // start while the rain still reports Locked.
                t0 = Time.time; while (Marksman.Rain.Locked && Time.time - t0 < 6f) yield return null;
            }
        }

        private sealed class HallMapCapture
        {
            public PassiveTree.Encounters.HallMaps.HallMapRun run;
            internal void SetRun(PassiveTree.Encounters.HallMaps.HallMapRun x) { run = x; }
        }

        /// <summary>
        /// Anvil interaction case: me, c, p, zdo and gui must be set first; bad counts failed
        /// checks.
        /// </summary>
        private sealed class AnvilRun
        {
            public int bad;
            /// <summary>Own it or not, then use it, and check the window the game opens.</summary>
            internal IEnumerator UseAnvil(bool mine, string label)
            {
                // Sets the anvil's owner to this player, or to the fixed other ID for the
                // not-owned case, then waits a frame before reading IsOwner.
                zdo.SetOwner(mine ? me : 987654321L);
                yield return null;
                Check(c.IsOwner() == mine, $"{label}: owner of the anvil {c.IsOwner()} (expected {mine})");
                // E goes down before Interact and is released only three frames later, so the
                // interaction happens while Use is held; held and armed record that state.
                yield return FixUiKeyDown("Use", UnityEngine.InputSystem.Key.E);
                bool held = ZInput.GetButton("Use");
                // In the not-owned case ownership is written again before Interact and on every
                // waiting frame, so the window is tested while the anvil still belongs to the
                // other ID.
                if (!mine) zdo.SetOwner(987654321L);
                c.Interact(p, false, false);
                bool armed = gui.m_waitForContainerStack;
                for (int i = 0; i < 3; i++) { if (!mine) zdo.SetOwner(987654321L); yield return null; }
                yield return FixUiKeyUp("Use");
                // Counted in unscaled time, so the 0.6 s wait is not stretched or cut by the
                // game's time scale.
                for (float t = 0f; t < 0.6f; t += Time.unscaledDeltaTime) { if (!mine) zdo.SetOwner(987654321L); yield return null; }
                Check(InventoryGui.IsVisible() && gui.m_currentContainer == c, $"{label}: window open {InventoryGui.IsVisible()}, showing the anvil {gui.m_currentContainer == c}");
                // After release the window must have stopped waiting for a stack, requested the
                // cursor and left it unlocked.
                Check(!gui.m_waitForContainerStack && ZCursor.IsRequested && Cursor.lockState != CursorLockMode.Locked,
                    $"{label}: E held {held}, armed on open {armed}; after release wait-for-stack {gui.m_waitForContainerStack} (expected False), cursor requested {ZCursor.IsRequested} (expected True), lock {Cursor.lockState}, viewing {PassiveTree.RunicCraft.Anvil.Viewing(c)}");
                // Closing and waiting 0.4 s lets the next call start with no window open.
                gui.Hide();
                yield return W(0.4f);
            }
            public void Check(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
            public long me;
            public Container c;
            public Player p;
            public ZDO zdo;
            public InventoryGui gui;
        }

        private sealed class TeleportRun
        {
            public Player p;
            /// <summary>Retries the teleport until the game accepts it, then waits until it is over.</summary>
            internal IEnumerator Hop(Vector3 at, Quaternion rot, bool distant)
            {
                // Up to 40 attempts 0.25 s apart (about 10 s) until TeleportTo returns true; the
                // counter is then reused for up to 80 polls (about 20 s) while teleporting.
                // Hitting either limit ends the wait without any report.
                int n = 0;
                while (n++ < 40 && !p.TeleportTo(at, rot, distant)) yield return W(0.25f);
                n = 0;
                while (n++ < 80 && p.IsTeleporting()) yield return W(0.25f);
            }
        }

        private sealed class RoomScope
        {
            public SelfTest.TeleportRun mover;
            public Bounds box;
            /// <summary>
            /// Null-safe: a missing teleport is never in the box.
            /// </summary>
            internal bool InBox(Teleport t) { return t != null && box.Contains(t.transform.position); }
        }

        private sealed partial class BallistaRun
        {
            public int view;
            public Vector3 inside;
            public Vector3 fwd;
            public SelfTest.RoomScope room;
            /// <summary>
            /// Looks for a target spot at maxD, then 1 m closer each step down to 3 m, on 16
            /// bearings 22.5 degrees apart, and returns the first match, so farther spots win; maxD
            /// 9 gives 7 rings and 112 candidates. A spot needs a floor within ArenaFlat of the
            /// base height and clear lines from the eye to 1.6 m and to LumShare above that floor.
            /// </summary>
            internal bool FindSpot(Vector3 baseAt, Vector3 eyeAt, float maxD, out Vector3 spot)
            {
                spot = default(Vector3);
                for (float d = maxD; d >= 3f; d--)
                    for (int s = 0; s < 16; s++)
                {
                    Vector3 t = baseAt + Quaternion.Euler(0f, s * 22.5f, 0f) * Vector3.forward * d;
                    float floor;
                    if (!Levitate.SolidBelow(t + Vector3.up * 1f, out floor, null) || Mathf.Abs(floor - baseAt.y) > ArenaFlat) continue;
                    if (Physics.Linecast(eyeAt, new Vector3(t.x, floor + 1.6f, t.z), view, QueryTriggerInteraction.Ignore)) continue;
                    if (Physics.Linecast(eyeAt, new Vector3(t.x, floor + LumShare, t.z), view, QueryTriggerInteraction.Ignore)) continue;
                    spot = new Vector3(t.x, floor, t.z);
                    return true;
                }
                return false;
            }
            internal string Surroundings(Vector3 eyeAt)
            {
                var sb = new System.Text.StringBuilder();
                for (int s = 0; s < 8; s++)
                {
                    Vector3 d = Quaternion.Euler(0f, s * 45f, 0f) * Vector3.forward;
                    RaycastHit h;
                    sb.Append(s * 45).Append(':').Append(Physics.Raycast(eyeAt, (d * 6f + Vector3.up * 0.7f).normalized, out h, 6.04f, view, QueryTriggerInteraction.Ignore)
                        ? h.collider.name + "@" + h.distance.ToString("0.0") : "clear").Append(' ');
                }
                return sb.ToString();
            }
            /// <summary>
            /// Tries ballista points 2, 3, 4 and then 1 m from inside along 8 bearings around fwd,
            /// needing a floor within 1.5 m of inside.y. The eye is taken 0.84 m above the base,
            /// and the target spot must lie at least 5 m away.
            /// </summary>
            internal bool FindPlacement(out Vector3 at, out Vector3 spot)
            {
                at = spot = default(Vector3);
                foreach (var dist in new[] { 2f, 3f, 4f, 1f })
                    for (int s = 0; s < 8; s++)
                {
                    Vector3 d = inside + Quaternion.Euler(0f, s * 45f, 0f) * fwd * dist;
                    float fl;
                    if (!Levitate.SolidBelow(d + Vector3.up * 1f, out fl, null) || Mathf.Abs(fl - inside.y) > 1.5f) continue;
                    Vector3 b = new Vector3(d.x, fl, d.z);
                    Vector3 fs;
                    if (!FindSpot(b, b + Vector3.up * 0.84f, 9f, out fs) || Vector3.Distance(b, fs) < 5f) continue;
                    at = b; spot = fs; return true;
                }
                return false;
            }

            /// <summary>One shooting. <paramref name="withBlade"/> stands the pack's own blade between the ballista
            /// and the target; the ballista must still fire.</summary>
            internal IEnumerator Shoot(string label, bool withBlade, bool awake)
            {
                SelfTest.Clear(room.mover.p); yield return W(0.2f);
                Vector3 at, spot;
                // A failed search is reported as test setup, so it is not read as the ballista
                // refusing to fire.
                if (!FindPlacement(out at, out spot)) { Ac(false, label + ": no floor point with a clear 5 m line in this room (test setup, not a ballista result)"); yield break; }
                var bow = GiveRaw(room.mover.p, "CrossbowArbalest"); OnHotbar(room.mover.p, bow);
                var ammo = room.mover.p.GetInventory().AddItem("BoltIron", 100, 1, 0, 0, "", false, false);
                if (ammo != null) room.mover.p.EquipItem(ammo);
                Vector3 dirTo = spot - at; dirTo.y = 0f; dirTo.Normalize();
                // The piece is rotated with -dirTo, the reverse of the direction to the target.
                room.mover.p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), at, Quaternion.LookRotation(-dirTo), false, false);
                // Takes the latest ballista within 2 m of the placement point (squared distance
                // under 4).
                BallistaPiece ball = BallistaPiece.All.LastOrDefault(x => x != null && (x.transform.position - at).sqrMagnitude < 4f);
                if (ball == null) { Ac(false, label + ": no ballista set up"); yield break; }
                Vector3 eye = ball.Turret.m_eye.transform.position;
                Line($"  {label}: ballista at height {at.y:0.0}, eye +{eye.y - at.y:0.00}, target {Vector3.Distance(at, spot):0.0} m away; around the eye (6 m): {Surroundings(eye)}");

                Character mob = Mob(room.mover.p, "Skeleton", spot + Vector3.up * 0.2f);
                if (mob == null) { Ac(false, label + ": no target"); yield break; }
                // The very large health keeps the target alive through repeated shots.
                mob.SetMaxHealth(100000f); mob.SetHealth(100000f);
                MonsterAI ai = mob.GetComponent<MonsterAI>();
                // A sleeping target has its AI off, all speeds zeroed and a SiegeHold given its
                // current position; an awake one is alerted instead.
                if (!awake) { if (ai != null) ai.enabled = false; mob.m_speed = mob.m_runSpeed = mob.m_walkSpeed = 0f; mob.gameObject.AddComponent<SiegeHold>().At = mob.transform.position; }
                else if (ai != null) ai.Alert();

                GameObject ally = null; bool allyIsPick = false;
                if (withBlade)
                {
                    // The blade is placed ArenaFlat metres from the ballista toward the target, so
                    // it stands between them.
                    ally = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_ForgeBlade"), at + dirTo * ArenaFlat + Vector3.up * 0.2f, Quaternion.identity);
                    ZDO zdo = ally.GetComponent<ZNetView>().GetZDO();
                    zdo.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
                    zdo.Set("pt_minion_life", 1e12f);
                    zdo.Set("pt_minion_keeper", room.mover.p.GetPlayerID());
                    MonsterAI noAI = ally.GetComponent<MonsterAI>();
                    if (noAI != null) noAI.enabled = false;
                    // After 0.8 s the game's own closest-creature search runs with the turret's
                    // view settings; allyIsPick is the control showing the game would choose the
                    // ally.
                    yield return W(0.8f);
                    Character whom = BaseAI.FindClosestCreature(ball.Turret.transform, ball.Turret.m_eye.transform.position,
                        0f, ball.Turret.m_viewDistance, ball.Turret.m_horizontalAngle, false, false, true, false, false, true, null);
                    allyIsPick = whom != null && whom.gameObject == ally;
                    Line($"  {label}: the game's own pick is {(whom != null ? whom.m_name : AgNobody)} (the ally {allyIsPick})");
                }

                // Logged only; whether the line was blocked does not decide pass or fail.
                bool blocked = Physics.Linecast(eye, mob.GetCenterPoint(), view, QueryTriggerInteraction.Ignore);
                float t0 = Time.time, minOff = 999f; int samples = 0, withTarget = 0, inSight = 0;
                // Polls every 0.1 s for up to 14 s, ending at the first shot or if the ballista is
                // destroyed; the counts and the smallest angle between eye forward and target show
                // why it did or did not fire.
                while (ball != null && Time.time - t0 < 14f && ball.ShotsFired == 0)
                {
                    if (mob != null) { samples++; if (ball.Target != null) withTarget++; if (ball.TestCanSee(mob)) inSight++; minOff = Mathf.Min(minOff, Vector3.Angle(ball.Turret.m_eye.transform.forward, mob.GetCenterPoint() - ball.Turret.m_eye.transform.position)); }
                    yield return W(0.1f);
                }
                int fired = ball != null ? ball.ShotsFired : 0; float seen = Time.time - t0;
                Line($"  {label}: trace over {samples} samples: had a target {withTarget}, in sight {inSight}, nearest to the frame {minOff:0} deg");
                Line($"  {label}: why: {(ball != null ? SiegeMaster.Why(ball, mob) : "ballista fell")}; line blocked at the start {blocked}, target awake {awake}, target height {mob.transform.position.y - at.y:0.0}");
                // With the blade, the case passes only when the control held and at least one shot
                // followed.
                if (withBlade)
                    Ac(allyIsPick && fired >= 1, $"{label}: the game's pick was the ally {allyIsPick} (control), the ballista fired {fired} time(s) (first {seen:0.0} s), refusal {(ball != null ? ball.LastRefusal : "-")}");
                else
                    Ac(fired >= 1, $"{label}: fired {fired} time(s) within 14 s (first {seen:0.0} s), refusal {(ball != null ? ball.LastRefusal : "-")}, state {(ball != null ? ball.CurrentState.ToString() : "fallen")}");

                // Everything spawned is destroyed and 0.8 s allowed to pass, so the next shooting
                // starts in an empty room.
                if (ball != null) ZNetScene.instance.Destroy(ball.gameObject);
                if (mob != null) ZNetScene.instance.Destroy(mob.gameObject);
                if (ally != null) ZNetScene.instance.Destroy(ally);
                yield return W(0.8f);
            }
        }

        private sealed class KnownNames
        {
            public HashSet<string> known;
            /// <summary>
            /// Remove returns true only the first time a name is taken; a repeat or a null set
            /// gives false.
            /// </summary>
            internal bool TakeKnown(string n) { return known != null && known.Remove(n); }
        }

        private sealed class PatchInfo
        {
            public HarmonyLib.Patches info;
            /// <summary>One letter per kind of patch the owner has: P a prefix, p a postfix, T a transpiler, F a finalizer.</summary>
            internal string Letters(string who)
            {
                // Letters always come in the order P p T F, so an owner with a prefix and a
                // transpiler gives "PT", and an owner with no patches gives an empty string.
                return (info.Prefixes.Any(x => x.owner == who) ? "P" : "")
                    + (info.Postfixes.Any(x => x.owner == who) ? "p" : "")
                    + (info.Transpilers.Any(x => x.owner == who) ? "T" : "")
                    + (info.Finalizers.Any(x => x.owner == who) ? "F" : "");
            }
            internal string Describe(string o) { return o + " " + Letters(o); }
        }

        private sealed class DungeonScope
        {
            public DungeonReawaken.Place place;
            public HashSet<ZDOID> groundBefore;
            public Vector3 emptiedAt;
            public HashSet<string> oldLoot;
            internal void SetPlace(DungeonReawaken.Place x) { place = x; }
            /// <summary>Valid item drops within 80 m of the place.</summary>
            internal IEnumerable<ItemDrop> DropsNear()
            {
                // Keeps drops with a valid network view within 80 m measured flat, so height is
                // ignored.
                return UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None).Where(d =>
                    d != null && d.m_nview != null && d.m_nview.IsValid() && Utils.DistanceXZ(d.transform.position, place.Pos) < 80f);
            }
            /// <summary>
            /// Squared distance, enough for comparing containers by nearness without a square root.
            /// </summary>
            internal float SqrFromEmptied(Container c) { return (c.transform.position - emptiedAt).sqrMagnitude; }
            /// <summary>
            /// A drop is new when its ZDO id was not recorded in groundBefore.
            /// </summary>
            internal bool IsNew(ItemDrop d) { return !groundBefore.Contains(d.m_nview.GetZDO().m_uid); }
            internal bool WasOldLoot(string n) { return oldLoot.Contains(n); }
        }

        private sealed class OldPlace
        {
            public DungeonReawaken.Place op;
            public ZoneSystem.LocationInstance oli;
            internal void SetOld(DungeonReawaken.Place x) { op = x; }
            internal bool IsOldDungeon(DungeonGenerator g)
            {
                // Needs a generator within 64 m, measured flat, of the old location's position and
                // below a height of 1000.
                return g != null && Utils.DistanceXZ(g.transform.position, oli.m_position) < 64f && g.transform.position.y < 1000f;
            }
        }

        private sealed class EnchantCheck
        {
            public int bad;
            /// <summary>
            /// Counts a failed check in bad and logs the line with the FAIL marker.
            /// </summary>
            internal void Check(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : " ! FAIL")); }
            public PassiveTree.Loot.LootCatalog.AffixDef[] defs;
            internal bool Missing(string id, int i) { return defs[i] == null; }
            public string[] all;
            /// <summary>
            /// The id must be followed by a space or a colon in x, so an id that merely begins a
            /// longer word in x does not count.
            /// </summary>
            internal bool NamesAny(string x) { return all.Any(id => x.Contains(id + " ") || x.Contains(id + ":")); }

            public ItemDrop.ItemData pick, axe, battle, sword, hammer;
            public ItemDrop.ItemData[] withDur;
            /// <summary>
            /// True only when the pick has the enchant by ftk and none of the other four tools has
            /// it.
            /// </summary>
            internal bool PickOnly(string id) { return ftk(id, pick) && !ftk(id, axe) && !ftk(id, battle) && !ftk(id, sword) && !ftk(id, hammer); }
            internal bool AxesOnly(string id) { return ftk(id, axe) && ftk(id, battle) && !ftk(id, pick) && !ftk(id, sword) && !ftk(id, hammer); }
            internal bool OnAllDurable(string id) { return withDur.All(it => ftk(id, it)); }
            public PassiveTree.RunicCraft.Enchants.Theme gathering, craft;
            public Dictionary<string, PassiveTree.RunicCraft.Enchants.Tab> tab;
            /// <summary>
            /// The ?. keeps an id with no row from throwing.
            /// </summary>
            internal bool IsGathering(string id) { return PassiveTree.RunicCraft.Enchants.RowOf(id)?.Theme == gathering; }
            internal bool IsCraft(string id) { return PassiveTree.RunicCraft.Enchants.RowOf(id)?.Theme == craft; }
            /// <summary>
            /// tab must hold the keys "pickaxe", "axe", "tool" and "chest", or these lookups throw.
            /// </summary>
            internal bool PickaxeTabOnly(string id) { return PassiveTree.RunicCraft.Enchants.OnTab(PassiveTree.RunicCraft.Enchants.RowOf(id), tab["pickaxe"], null) && !PassiveTree.RunicCraft.Enchants.OnTab(PassiveTree.RunicCraft.Enchants.RowOf(id), tab["axe"], null); }
            internal bool AxeTabOnly(string id) { return PassiveTree.RunicCraft.Enchants.OnTab(PassiveTree.RunicCraft.Enchants.RowOf(id), tab["axe"], null) && !PassiveTree.RunicCraft.Enchants.OnTab(PassiveTree.RunicCraft.Enchants.RowOf(id), tab["pickaxe"], null); }
            internal bool ToolAndChest(string id) { return PassiveTree.RunicCraft.Enchants.OnTab(PassiveTree.RunicCraft.Enchants.RowOf(id), tab["tool"], null) && PassiveTree.RunicCraft.Enchants.OnTab(PassiveTree.RunicCraft.Enchants.RowOf(id), tab["chest"], null); }
            public Dictionary<string, float> got;
            /// <summary>
            /// got must contain the id; "0.###" prints at most three decimals, so 0.12345 shows as
            /// 0.123 and 1.5 as 1.5.
            /// </summary>
            internal string Show(string id) { return id + " " + got[id].ToString("0.###"); }
        }

        private sealed class GemHitRun
        {
            public Player p;
            public ItemDrop.ItemData club;
            public Character foe;
            public int act;
            /// <summary>
            /// Builds a hit with 10 blunt damage at the foe's centre, or 3 m ahead of the player
            /// when foe is null; act rises with each call so every event has a new action number.
            /// </summary>
            internal void Hit(Character foe) { var e = new PassiveTree.Gems.GemEvent { Kind = PassiveTree.Gems.TriggerEvent.Hit, Target = foe };
                e.Pos = foe != null ? foe.GetCenterPoint() : p.transform.position + p.transform.forward * 3f; e.Weapon = club; e.Action = ++act; e.HasHit = true;
                e.HitDamage = new HitData.DamageTypes { m_blunt = 10 }; PassiveTree.Gems.GemRuntime.Fire(e); }
        }

        private sealed class GemDamageRun
        {
            public System.Collections.Generic.Dictionary<string, float> dmg;
            public SelfTest.GemHitRun hitter;
            internal System.Collections.IEnumerator Measure(string key, params Mod[] rows)
            {
                Rows(rows);
                yield return W(0.3f);
                // Zeroing LastDamage first means a hit that deals nothing reads 0, not the
                // previous value.
                PassiveTree.Gems.GemCast.LastDamage = 0f;
                hitter.Hit(hitter.foe);
                // A repeated key overwrites the earlier measurement.
                dmg[key] = PassiveTree.Gems.GemCast.LastDamage;
                // Restoring the foe's health lets every measurement start from the same state.
                hitter.foe.SetHealth(2000f);
                yield return W(0.1f);
            }
        }

        private sealed class SlotCount
        {
            /// <summary>
            /// For baseCount 4, only a count of 7 passes.
            /// </summary>
            internal bool IsThreeMore(int c) { return c == baseCount + 3; }
            public int baseCount;
        }

        private sealed class GemScaling
        {
            public PassiveTree.Gems.GemDef g;
            internal bool Scales(System.Collections.Generic.KeyValuePair<string, float> k)
            { return k.Key != "capacity" && Mathf.Abs(PassiveTree.Gems.GemCatalog.Value(g, k.Key, 1) - PassiveTree.Gems.GemCatalog.Value(g, k.Key, 5)) > 1e-5f; }
            internal string Describe(System.Collections.Generic.KeyValuePair<string, float> k)
            { return $"{k.Key} {PassiveTree.Gems.GemCatalog.Value(g, k.Key, 1):0.###}->{PassiveTree.Gems.GemCatalog.Value(g, k.Key, 5):0.###}"; }
        }

        private sealed class SlotCountTwo
        {
            /// <summary>
            /// For baseCount 4, only a count of 6 passes.
            /// </summary>
            internal bool IsTwoMore(int n) { return n == baseCount + 2; }
            public int baseCount;
        }

        private sealed partial class PieceRun
        {
            public Player p;
        }
    }
}
