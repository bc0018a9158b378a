/*
 * Runs one scripted pass through the mirror boss fight as a coroutine. It raises an end-boss
 * altar's Looking-Glass behind the player, crosses it, and then drives the Reflection's moves one
 * at a time by setting its mind to manual and calling Force. Each expectation is written as a
 * condition paired with a sentence. A second altar tests the hunt, the player's fall inside and
 * the reset on the way out. Objects then get far-side tags in their network data while the player
 * is outside, to test that they stay unseen and harmless. A last crossing is ended by teleport,
 * the finally block removes every creature, haze and altar the step made, and the acBad tally
 * decides PASS or FAIL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.Mirror;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Every early yield break still runs the finally block, because a C# iterator runs its finally
    /// when iteration ends or the enumerator is disposed, so cleanup happens on any early stop.
    /// </summary>
    private static IEnumerator MirrorBoss1210Step(Player p)
    {
        ErrStart();
        // Zeroed here so the failure count printed at the end covers this step alone.
        acBad = 0;

        yield return ToArena(p);
        Clear(p);
        // God mode keeps the fight from killing the player; the hunt check turns it off for a
        // single deliberate blow and turns it back on at once.
        p.SetGodMode(true);

        var zs = ZoneSystem.instance;
        var scene = ZNetScene.instance;
        // Flattening the facing keeps every offset built from fwd and right horizontal; heights
        // come from the ground lookups. For fwd (0,0,1), Cross(up, fwd) gives (1,0,0), the
        // player's right.
        var fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
        var right = Vector3.Cross(Vector3.up, fwd);
        // The starting spot is the base for both altars and the far teleport, and the player is
        // sent back to it at the end.
        var origin = p.transform.position;

        MirrorEncounter first = null, again = null;
        Character cre = null;
        // The query runs again on every call, so it finds the fresh Reflection after the second
        // crossing and returns null once none is left alive.
        Func<Character> Reflection = () => Character.GetAllCharacters()
            .FirstOrDefault(c => c != null && !c.IsDead() && MirrorBoss.Is(c));

        try
        {
            // An end-boss altar's Looking-Glass behind the player; step through it.
            var at = origin - fwd * 14f;
            // The altar stands 14 m behind the player and drops to the ground only when a height
            // is found; otherwise it keeps the player's height.
            if (zs != null && zs.GetGroundHeight(at, out var gh)) at.y = gh;
            // The yaw comes from the flattened facing, so the glass faces the same way the player
            // does.
            first = MirrorEncounter.SpawnBossMirror(at, Quaternion.LookRotation(fwd).eulerAngles.y,
                30, 0);
            yield return W(2.4f);

            // The glass is looked up by position nearest the altar point, not taken from the
            // returned encounter.
            var around = MirrorGlass.Nearest(at);
            var passage = around != null ? around.GetComponent<MirrorPassage>() : null;
            var fl = around != null ? around.GetComponent<MirrorFloat>() : null;
            Ac(first != null && first.BossOnly && passage != null && fl != null && fl.Whole,
                "an altar's Looking-Glass stands behind, open");
            // Without the passage or its float nothing further can be driven, so the step stops
            // here and the finally block cleans up.
            if (passage == null || fl == null) yield break;

            // The player stands 2 m beyond the glass, 16 m behind the start. SyncTransforms pushes
            // that move into the physics scene before the crossing runs.
            Move(p, at - fwd * 2f);
            Physics.SyncTransforms();
            yield return W(0.5f);
            passage.Cross(p);
            // The wait ends early once a room is active or gives up after 8 s; the check below
            // decides the result.
            yield return Until(() => MirrorRoom.Active != null, 8f);
            Ac(MirrorRoom.Active != null, "stepped through to the far side");
            if (MirrorRoom.Active == null) yield break;

            var centre = MirrorRoom.Active.Centre;
            yield return W(1.5f);
            // After the step in, the float must be fully closed and nearly shrunk away; three
            // seconds later it is held to a tighter size bound while the Reflection stands.
            Ac(fl.Open == 0f && fl.Size < 0.2f && !fl.Whole,
                $"the glass folds away on the step in (open {fl.Open}, size {fl.Size:0.00})");

            Character boss = null;
            yield return Until(() => { boss = Reflection(); return boss != null; }, 25f);
            Ac(boss != null, "the Reflection comes");
            if (boss == null) yield break;
            var mind = boss.GetComponent<MirrorBossMind>();
            if (mind != null) mind.Manual = true;
            yield return W(3f);
            Ac(fl.Open == 0f && fl.Size < 0.05f,
                $"and the glass stays folded while it stands (size {fl.Size:0.00} 3 s later)");

            // A creature of the world outside the room: nobody across the glass is an enemy.
            var g = centre + right * (MirrorRoom.Radius + 6f);
            if (zs != null && zs.GetGroundHeight(g, out var gg)) g.y = gg;
            cre = RcSpawn("Boar", g, centre - g);
            yield return W(0.6f);
            Ac(cre != null && !MirrorRules.OnFar(cre) && MirrorRules.OnFar(p) && MirrorRules.OnFar(boss),
                "the boar is of the world, the player and the Reflection of the far side");
            Ac(cre != null && !BaseAI.IsEnemy(boss, cre) && !BaseAI.IsEnemy(cre, boss)
                && BaseAI.IsEnemy(boss, p),
                "across the glass nobody is an enemy: the Reflection and the boar leave each other be, the player inside is its enemy");
            var ai = boss.GetComponent<MonsterAI>();
            // The boar is forced in as the Reflection's target and its static target cleared.
            // After the wait the target must have gone back to the player.
            if (ai != null && cre != null) { ai.m_targetCreature = cre; ai.m_targetStatic = null; }
            yield return W(ArenaFlat);
            Ac(ai != null && ai.m_targetCreature != cre && ai.m_targetCreature == p,
                "set on the boar, the Reflection turns back to the player inside " +
                    $"(target {(ai != null && ai.m_targetCreature != null ? ai.m_targetCreature.name : AgNone)})");

            // The raised army: the far side's, of its band, of its level.
            var raised0 = MirrorBossMind.Raised;
            if (mind != null) mind.Force("plant");
            yield return W(8.5f);
            var raised = mind != null ? mind.Raised_.Where(c => c != null && !c.IsDead()).ToList()
                : new List<Character>();
            var lv = mind != null ? mind.Level : 0;
            Ac(MirrorBossMind.Raised - raised0 >= 3 && raised.Count >= 3,
                $"its souls stood up ({MirrorBossMind.Raised - raised0} raised, {raised.Count} standing)");
            Ac(raised.All(c => MirrorRules.OfMirror(c) && c.m_group == "pov-mirror"),
                "each the far side's, of its band (" + string.Join(AgComma,
                    raised.Select(c => c.name + " " + c.m_group)) + ")");
            Ac(raised.All(c => CreatureLevels.Of(c) == lv),
                $"each of the mirror's level {lv} (" + string.Join(AgComma,
                    raised.Select(c => CreatureLevels.Of(c).ToString())) + ")");
            Ac(raised.All(c => !BaseAI.IsEnemy(boss, c) && BaseAI.IsEnemy(c, p)),
                "none of them turns on the Reflection; each is the player's enemy");
            Ac(raised.All(c => MirrorRoom.Active != null && Vector3.ProjectOnPlane(c.transform.position - MirrorRoom.Active.Centre, Vector3.up).magnitude <= MirrorRoom.Radius), "all of them inside the room");
            // Each raised creature is slain so that planting can end; the next wait expects
            // Planting to clear within 6 s.
            foreach (var s in raised) Slay(s, p);
            yield return Until(() => mind != null && !mind.Planting, 6f);
            Ac(mind != null && !mind.Planting, "the last of them slain, the sword comes out of the ground");

            // The Fan: its shards carry the room and are seen on its far side.
            var humanoid = boss as Humanoid;
            // The Fan is found in the boss's inventory and equipped. One frame passes before the
            // attack is started at the player.
            var item = humanoid != null ? humanoid.GetInventory().GetAllItems()
                .FirstOrDefault(MirrorBoss.IsFan) : null;
            var shards0 = MirrorBoss.FanShards;
            if (item != null)
            {
                humanoid.EquipItem(item);
                yield return null;
                humanoid.StartAttack(p, false);
            }
            // Shards are counted by a static total. The check needs exactly 7 from this baseline,
            // at least one still in the scene by its name prefix, and every one of those marked
            // Seen.
            yield return Until(() => MirrorBoss.FanShards - shards0 >= 7, 4f);
            yield return null;
            // Sorting is skipped because only membership matters. Instantiated copies carry the
            // prefab name as a prefix, hence StartsWith.
            var shards = UnityEngine.Object.FindObjectsByType<MirrorRules.FarOnly>(
                FindObjectsSortMode.None).Where(f => f != null
                && f.name.StartsWith("PoV_MirrorBoss_Shard")).ToList();
            Ac(MirrorBoss.FanShards - shards0 == 7 && shards.Count >= 1
                && shards.All(f => f.Shown),
                $"the Fan's shards carry the room and are seen on its far side " +
                    $"({MirrorBoss.FanShards - shards0} thrown, {shards.Count} still flying)");
            RcPut(boss, centre + fwd * 6f);
            yield return W(ArenaBumpsMax);

            // The clouds float over the arena and hold where they are now.
            if (mind != null) mind.Force("clouds");
            yield return W(1.5f);
            // Clouds and their centres are captured together, so from[i] belongs to clouds[i]. The
            // later loop relies on that index pairing.
            var clouds = MirrorHaze.All.Where(h => h != null && h.Kind == MirrorHaze.Kind.Cloud)
                .ToList();
            var from = clouds.Select(h => h.Centre).ToList();
            yield return W(5f);
            float moved = 0f;
            bool inside = true, holding = true;
            // moved keeps the largest horizontal drift over the 5 s. The edge bound is Radius -
            // 5.9; for a radius of 30 that is 24.1 m. Holding passes only if a cloud holds its
            // current centre and not a point 4.5 m to the right, which shows its hold travels with
            // it.
            for (int i = 0; i < clouds.Count; i++)
            {
                // A destroyed Unity object compares equal to null, so clouds removed during the
                // wait are skipped.
                if (clouds[i] == null) continue;
                moved = Mathf.Max(moved, Utils.DistanceXZ(clouds[i].Centre, from[i]));
                if (Utils.DistanceXZ(clouds[i].Centre, centre)
                    > MirrorRoom.Radius - 2.5f - 3.5f + 0.1f)
                    inside = false;
                if (!clouds[i].Holds(clouds[i].Centre)
                    || clouds[i].Holds(clouds[i].Centre + right * 4.5f))
                    holding = false;
            }
            Ac(clouds.Count >= 3 && moved > 0.8f, $"the clouds float over the arena " +
                $"({clouds.Count} clouds, the farthest went {moved:0.0} m in 5 s)");
            Ac(inside, "none of them past the arena's edge");
            Ac(holding && clouds.All(h => h.Seen),
                "what holds is where the cloud is now, and those on the far side see it");

            // The haze list is copied before the loop because objects are destroyed inside it.
            // Ownership is claimed first so this client may remove each networked object.
            foreach (var h in MirrorHaze.All.ToArray())
            {
                if (h == null) continue;
                h.GetComponent<ZNetView>().ClaimOwnership();
                scene.Destroy(h.gameObject);
            }
            yield return W(ArenaBumpsMax);

            // The Reflection falls: the mirror pays once and the glass unfolds.
            var rewards0 = MirrorFight.Rewards;
            Slay(boss, p);
            yield return Until(() => boss != null && boss.IsDead(), 15f);
            Ac(MirrorFight.Rewards == rewards0 + 1, "the Reflection falls, the mirror pays once");
            yield return Until(() => fl.Open == 1f, 4f);
            Ac(fl != null && fl.Open == 1f && fl.Whole, "the glass unfolds: the way out stands again");

            // A second end-boss altar elsewhere on the stage.
            if (MirrorRoom.Active != null) MirrorRoom.Leave();
            yield return W(1.5f);
            var far2 = origin + right * 30f - fwd * 6f;
            if (zs != null && zs.GetGroundHeight(far2, out var gj)) far2.y = gj;
            again = MirrorEncounter.SpawnBossMirror(far2, Quaternion.LookRotation(fwd).eulerAngles.y,
                30, 0);
            yield return W(2.4f);
            var around2 = MirrorGlass.Nearest(far2);
            var passage2 = around2 != null ? around2.GetComponent<MirrorPassage>() : null;
            var fl2 = around2 != null ? around2.GetComponent<MirrorFloat>() : null;
            Ac(again != null && passage2 != null && fl2 != null, "a second altar's Looking-Glass");
            if (passage2 == null) yield break;
            Move(p, far2 - fwd * 2f);
            Physics.SyncTransforms();
            yield return W(0.5f);
            passage2.Cross(p);
            yield return Until(() => MirrorRoom.Active != null, 8f);
            // boss is cleared so the wait cannot be satisfied by the dead Reflection from the
            // first fight.
            boss = null;
            yield return Until(() => { boss = Reflection(); return boss != null; }, 25f);
            Ac(MirrorRoom.Active != null && boss != null, "through it, the Reflection comes");
            if (boss == null || MirrorRoom.Active == null) yield break;
            var centre2 = MirrorRoom.Active.Centre;
            mind = boss.GetComponent<MirrorBossMind>();
            if (mind != null) mind.Manual = true;

            // The hunt: fog on the player and a spike inside the room.
            RcPut(boss, p.transform.position + fwd * 8f);
            yield return W(ArenaBumpsMax);
            if (mind != null) mind.Force("hunt");
            yield return W(3f);
            var fog = MirrorHaze.All.FirstOrDefault(h => h != null && h.Kind == MirrorHaze.Kind.Fog);
            // The spike is searched within 60 m of the second room's centre. It must lie at most
            // Radius - 3.9 from that centre to be within reach.
            var stub = MirrorBoss.AnchorNear(centre2, 60f);
            Ac(fog != null && fog.Seen && stub != null && stub.Seen
                && MirrorHaze.Fogged > 0f,
                $"the hunt: the fog is up and veils the sight ({MirrorHaze.Fogged:0.00}), " +
                    $"its spike stands");
            Ac(stub != null && Utils.DistanceXZ(stub.transform.position, centre2)
                <= MirrorRoom.Radius - 3.9f,
                $"the spike stands inside the room, within reach " +
                    $"({(stub != null ? Utils.DistanceXZ(stub.transform.position, centre2) : -1f):0.0} m from its middle)");

            // LetDie is set and god mode dropped only around this one blow of 10,000,000 damage.
            // Both are restored right after, and again in finally.
            LetDie = true;
            p.SetGodMode(false);
            var blow = new HitData { m_point = p.GetCenterPoint() };
            blow.m_damage.m_damage = 10000000f;
            p.Damage(blow);
            yield return Until(() => !MirrorRoom.Flipped, 5f);
            LetDie = false;
            p.SetGodMode(true);
            Ac(!MirrorRoom.Flipped && !p.IsDead(), "fallen in the hunt: cast out, alive");
            // The hold status effect is looked up by the stable hash of its name, the same way the
            // game keys status effects.
            Ac(MirrorHaze.Fogged == 0f && MirrorHaze.Dread == 0f && !MirrorHaze.Inside
                && p.GetSEMan().GetStatusEffect("PoV_MirrorHazeHold".GetStableHashCode()) == null,
                $"the veil on the sight and the hold are gone at once " +
                    $"(veil {MirrorHaze.Fogged:0.00}, hold {MirrorHaze.Dread:0.00})");

            yield return W(2f);
            Ac(MirrorRoom.Active == null && MirrorHaze.Fogged == 0f,
                "the far side's look is gone, and the veil stays off");
            // Hazes and spikes are counted within 60 m of the second room. The Reflection must
            // also be gone, leaving nothing of the fight in the world.
            var hazes = MirrorHaze.All.Count(h => h != null && Utils.DistanceXZ(h.Centre, centre2) <= 60f);
            var spikes = MirrorBoss.SpikesStanding(centre2, 60f);
            Ac(hazes == 0 && spikes == 0 && Reflection() == null,
                $"nothing of the fight is left in the world (hazes {hazes}, spikes {spikes}, " +
                    $"the Reflection {(Reflection() != null ? "stands" : "gone")})");
            // The glass outside must be whole again and must not bar the player who fell.
            yield return Until(() => fl2.Whole && !again.Barred(p), 4f);
            Ac(fl2.Whole && !again.Barred(p), "outside the glass stands open, and takes the fallen again");

            // What belongs to the far side while the player is not there: a cloud at the
            // player's feet, a prison of spikes and one of the Reflection's own creatures.
            var here = p.transform.position;
            var cl = MirrorHaze.Spawn(here, MirrorHaze.Kind.Cloud, 3.5f, 20f, 0f, 0f, null);
            if (cl != null)
            {
                var zd = cl.GetComponent<ZNetView>().GetZDO();
                zd.Set("pt.mirror.home", centre2);
                zd.Set("pt.mirror.reach", MirrorRoom.BaseRadius);
            }
            // Every spike found in the scene gets the far-side tags, not only those of this
            // prison.
            MirrorBoss.RaisePrison(here, 30, 8f, 8, 4f, null);
            foreach (var sp in UnityEngine.Object.FindObjectsByType<MirrorBoss.Spike>(FindObjectsSortMode.None))
            {
                var nv = sp.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    nv.GetZDO().Set("pt.mirror.home", centre2);
                    nv.GetZDO().Set("pt.mirror.reach", MirrorRoom.BaseRadius);
                }
            }
            // The image is spawned 5 m ahead, facing the player, and also marked with
            // pt.mirror.of.
            var img = RcSpawn("PoV_MirrorImage", here + fwd * 5f, -fwd);
            if (img != null)
            {
                var zd = img.m_nview.GetZDO();
                zd.Set("pt.mirror.of", 1);
                zd.Set("pt.mirror.home", centre2);
                zd.Set("pt.mirror.reach", MirrorRoom.BaseRadius);
            }
            // Shown is read before the send. A send that is counted in Sent but leaves Shown
            // unchanged means the move was not displayed in the world.
            var shown0 = MirrorBossShow.Shown;
            if (img != null)
                MirrorBossShow.Send(MirrorBossShow.Kind.Clouds, img, img.transform.position, fwd,
                    LumShare, 0f, 0f, "");
            Ac(img != null && MirrorBossShow.Sent > 0 && MirrorBossShow.Shown == shown0
                && !BaseAI.IsEnemy(img, p) && !BaseAI.IsEnemy(p, img),
                "its creature's moves are not shown in the world, and it is nobody's enemy there");
            // The image is removed at once; the spikes near the player are collected after 2.5 s
            // for the prison check below.
            if (img != null) { img.m_nview.ClaimOwnership(); scene.Destroy(img.gameObject); }
            yield return W(2.5f);
            var spk = UnityEngine.Object.FindObjectsByType<MirrorBoss.Spike>(FindObjectsSortMode.None)
                .Where(sp => sp != null && Utils.DistanceXZ(sp.transform.position, here) < 12f).ToList();
            Ac(cl != null && !cl.Seen && !MirrorHaze.Inside && MirrorHaze.Dread == 0f,
                $"a cloud of that far side at the player's feet: not seen, holds nobody in the world " +
                    $"(hold {MirrorHaze.Dread:0.00})");

            // A shard of that far side against one of no room.
            GameObject Shard(bool ofRoom)
            {
                // The tagged shard sits 7 m ahead and the untagged one 9 m ahead, so the two are
                // compared side by side.
                var prefab = scene.GetPrefab("PoV_MirrorBoss_Shard");
                if (prefab == null) return null;
                var go = UnityEngine.Object.Instantiate(prefab, here + fwd * (ofRoom ? 7f : 9f),
                    Quaternion.LookRotation(-fwd));
                var view = go.GetComponent<ZNetView>();
                if (ofRoom && view != null && view.IsValid())
                {
                    view.GetZDO().Set("pt.mirror.home", centre2);
                    view.GetZDO().Set("pt.mirror.reach", MirrorRoom.BaseRadius);
                }
                return go;
            }
            var alone = Shard(true);
            var alone2 = Shard(false);
            yield return W(ArenaBumpsMax);
            var afa = alone != null ? alone.GetComponent<MirrorRules.FarOnly>() : null;
            var afb = alone2 != null ? alone2.GetComponent<MirrorRules.FarOnly>() : null;
            // The true argument includes inactive children, so nothing under the shard may be
            // drawn or lit.
            Ac(afa != null && !afa.Shown && alone.GetComponentsInChildren<Renderer>(true)
                .All(r => !r.enabled)
                && alone.GetComponentsInChildren<Light>(true).All(l => !l.enabled),
                "a Fan shard of that far side is neither drawn nor lit in the world");
            Ac(afb != null && afb.Shown && alone2.GetComponentsInChildren<Renderer>(true)
                .Any(r => r.enabled),
                "one of no room is drawn as before");
            foreach (var go in new[] { alone, alone2 })
                if (go != null)
                {
                    var nv = go.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); scene.Destroy(go); }
                }
            // The spike list was gathered before the shard checks. It must hold exactly 8, each
            // unseen, with every collider and renderer off, so none acts as a wall.
            Ac(spk.Count == 8 && spk.All(sp =>
                !sp.Seen
                && sp.GetComponentsInChildren<Collider>(true).All(c => !c.enabled)
                && sp.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled)),
                $"its prison: {spk.Count} spikes neither seen nor a wall in the world");
            if (cl != null) { cl.GetComponent<ZNetView>().ClaimOwnership(); scene.Destroy(cl.gameObject); }
            foreach (var sp in spk)
            {
                sp.GetComponent<ZNetView>().ClaimOwnership();
                scene.Destroy(sp.gameObject);
            }

            // Back through the glass once more, then away by teleport.
            Move(p, far2 - fwd * 2f);
            Physics.SyncTransforms();
            yield return W(0.6f);
            passage2.Cross(p);
            yield return Until(() => MirrorRoom.Flipped, 8f);
            Ac(MirrorRoom.Flipped, "stepped through again");
            boss = null;
            yield return Until(() => { boss = Reflection(); return boss != null; }, 25f);
            if (boss != null)
            {
                mind = boss.GetComponent<MirrorBossMind>();
                if (mind != null) mind.Manual = true;
            }

            // The teleport goes 300 m to the right, half a metre above the ground when a height is
            // found. Leaving that way must clear the far side within 6 s.
            var away = origin + right * 300f;
            if (zs != null && zs.GetGroundHeight(away, out var ga)) away.y = ga + 0.5f;
            p.TeleportTo(away, p.transform.rotation, true);
            yield return Until(() => !MirrorRoom.Flipped, 6f);
            Ac(!MirrorRoom.Flipped && MirrorHaze.Fogged == 0f,
                "a teleport takes the player off the far side, as the step out does");

            // The step waits up to 30 s for the Reflection to vanish, then sends the player back
            // to the start.
            yield return Until(() => Reflection() == null, 30f);
            p.TeleportTo(origin, p.transform.rotation, true);
            yield return W(1f);
            yield return Until(() => boss != null, 30f);
        }
        finally
        {
            // Cleanup runs whether the step passed, stopped early or threw. It restores the
            // player, leaves any room, and removes the boar, every non-player creature of the
            // mirror, every haze and both altars, claiming ownership before each removal.
            LetDie = false;
            p.SetGodMode(true);
            if (MirrorRoom.Active != null) MirrorRoom.Leave();
            if (cre != null && cre.m_nview != null && cre.m_nview.IsValid())
            { cre.m_nview.ClaimOwnership(); scene.Destroy(cre.gameObject); }
            // The creature query is copied with ToList before anything is destroyed, and players
            // are excluded.
            foreach (var ch in Character.GetAllCharacters()
                .Where(c => c != null && !(c is Player) && MirrorRules.OfMirror(c)
                    && c.m_nview != null && c.m_nview.IsValid()).ToList())
            { ch.m_nview.ClaimOwnership(); scene.Destroy(ch.gameObject); }
            foreach (var h in MirrorHaze.All.ToArray())
            {
                if (h == null) continue;
                var nv = h.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); scene.Destroy(h.gameObject); }
            }
            foreach (var e in new[] { first, again })
            {
                if (e == null) continue;
                var nv = e.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); scene.Destroy(e.gameObject); }
            }
        }

        // One second passes after cleanup. Then the fail tally and the errors gathered since
        // ErrStart are printed, and the tally alone picks PASS or FAIL.
        yield return W(1f);
        Line($"  mirrorboss1210: {acBad} FAIL(s); errors: {ErrStop()}");
        Line(acBad == 0 ? "PASS mirrorboss1210" : "FAIL mirrorboss1210");
    }
}
