/*
 * Private nested classes of SelfTest that hold the state and tests used by in-game checks of hall
 * maps, halls runs, traps, gates, entrance sites, the passive tree, gear and rings. The caller
 * fills public fields first. The methods then only read those fields and live game objects, so
 * they can be handed out as predicates, as (ok, why) callbacks or as coroutines that a test
 * yields. Answer and Result methods store what a callback reports into fields that later steps
 * read. Several classes link to another one through a field, such as TrapHit to TrapKind to
 * HallsRunCheck, so one run is shared along the chain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class TrashpileCount
    {
        /// <summary>
        /// Must be set before either predicate runs, because the default Bounds is empty at the
        /// origin.
        /// </summary>
        public Bounds box;

        internal bool IsTrashpileInBox(Destructible d)
        {
            // A null d short-circuits before transform is touched. The prefab name must match
            // exactly.
            return d != null && box.Contains(d.transform.position) && Utils.GetPrefabName(d.gameObject) == "elaking_trashpile";
        }

        internal bool IsTrashpileStillInBox(Destructible d)
        {
            // Runs the same test as IsTrashpileInBox, so both give the same answer for the same
            // object at the same moment.
            return d != null && box.Contains(d.transform.position) && Utils.GetPrefabName(d.gameObject) == "elaking_trashpile";
        }
    }

    private sealed class RubbleAfter
    {
        public List<Destructible> after;

        internal bool HasRubbleAt(Vector3 v)
        {
            // Compares squared distance to 0.01, so the match radius is 0.1. An offset of (0.05,
            // 0, 0.05) gives 0.005 and matches, while 0.1 on one axis gives exactly 0.01 and does
            // not.
            return after.Exists(d => (d.transform.position - v).sqrMagnitude < 0.01f);
        }
    }

    private sealed class WalkResult
    {
        public string how;

        /// <summary>
        /// Each call overwrites how, so only the last outcome is kept, prefixed "ok " or "fail ".
        /// </summary>
        internal void Record(bool ok, string s) { how = (ok ? "ok " : "fail ") + s; }
    }

    private sealed class AskResult
    {
        public string got;
        public bool done;

        /// <summary>
        /// Fits an (ok, why) callback. done turns true on the first answer and stays true, and
        /// later answers only replace got.
        /// </summary>
        internal void Answer(bool ok, string why)
        {
            got = (ok ? "yes " : "no ") + why;
            done = true;
        }

        internal bool IsDone() { return done; }
    }

    private sealed class HallMapRunCheck
    {
        /// <summary>
        /// Written by every numbered Status method, so only the most recent status survives.
        /// </summary>
        public string sB;
        public HallMapRun run;
        public PlacedCell room;
        public string a1;
        public bool d1;
        public string a2;
        public bool d2;
        public string b1;
        public string b2;
        public Func<PlacedCell, bool> openFight;

        internal void Status1(string s) { sB = s; }
        internal bool HasRun() { return run.HasRun; }
        internal bool HasRunAgain() { return run.HasRun; }
        /// <summary>
        /// Door 2 is read as open here and 0 as shut in IsDoorShut. Any other value makes both
        /// false.
        /// </summary>
        internal bool IsDoorOpen() { return run.Door == 2; }
        internal void Status2(string s) { sB = s; }
        internal bool IsDoorShut() { return run.Door == 0; }
        internal PlacedCell CellAt(int i) { return run.Plan.Cell(i); }
        internal void Status3(string s) { sB = s; }
        /// <summary>
        /// Cell state 1 counts as fighting. IsUnclearedFight treats state 2 as cleared.
        /// </summary>
        internal bool IsRoomFighting() { return run.CellState(room.Index) == 1; }
        internal void Status4(string s) { sB = s; }
        internal void Status5(string s) { sB = s; }
        internal void Status6(string s) { sB = s; }
        /// <summary>
        /// Counts every fight cell not in state 2, so fights not yet started and fights in progress
        /// both qualify.
        /// </summary>
        internal bool IsUnclearedFight(PlacedCell c) { return c.Fight && run.CellState(c.Index) != 2; }
        internal void Status7(string s) { sB = s; }
        internal bool BossHasMobs() { return run.Mobs(run.Plan.BossIndex).Any(); }

        /// <summary>
        /// a1/d1 and a2/d2 are separate slots, so two asks can be awaited independently without one
        /// answer hiding the other.
        /// </summary>
        internal void AnswerFirst(bool ok, string why)
        {
            a1 = (ok ? "yes " : "no ") + why;
            d1 = true;
        }

        internal bool FirstDone() { return d1; }

        internal void AnswerSecond(bool ok, string why)
        {
            a2 = (ok ? "yes " : "no ") + why;
            d2 = true;
        }

        internal bool SecondDone() { return d2; }
        internal void SetFirstBanner(string s) { b1 = s; }
        internal void SetSecondBanner(string s) { b2 = s; }
        internal void Status8(string s) { sB = s; }
    }

    private sealed class HallRoomPick
    {
        public int k0;
        public Func<ItemDrop.ItemData, bool> pick;

        internal bool IsHallRoomItem(ItemDrop.ItemData x)
        {
            // Prefabs are checked for null before their name is read. Even k0 wants a Treasury
            // room and odd wants an Armory. For example, k0 = 3 picks Armory, and a negative odd
            // k0 gives -1 here, so it also picks Armory.
            return x.m_dropPrefab != null
                && x.m_dropPrefab.name.StartsWith("PT_HallRoom_")
                && (k0 % 2 == 0 ? x.m_dropPrefab.name.Contains("Treasury") : x.m_dropPrefab.name.Contains("Armory"));
        }
    }

    private sealed class AskFlag
    {
        public bool aOk;
        public bool asked;

        /// <summary>
        /// The reason text is dropped; only the verdict and the fact that an answer arrived are
        /// kept.
        /// </summary>
        internal void Answer(bool ok, string why)
        {
            aOk = ok;
            asked = true;
        }

        internal bool IsAsked() { return asked; }
    }

    private sealed partial class TreeCheck
    {
        public int bad;
        public Player p;
        public float radius;
        public Dictionary<string, (string, string, Mod[])> original;
        public Dictionary<string, Sprite> icons;

        /// <summary>
        /// Failed checks raise bad and add " ! FAIL" to the printed line, which is indented two
        /// spaces.
        /// </summary>
        internal void Check(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : " ! FAIL")); }

        /// <summary>
        /// A socket counts as empty when Jewels.GemIn reports no gem for this player there.
        /// </summary>
        internal bool IsEmptySocket(Node n) { return n.Size == NodeSize.Socket && Jewels.GemIn(p, n.Id) == null; }

        internal int CountInRadius(Node s)
        {
            // Compares squared distances to avoid a square root. With radius 3 the threshold is 9.
            // Only Small and Notable nodes count, so the socket itself is excluded.
            return Tree.Nodes.Values.Count(n => (n.Pos - s.Pos).sqrMagnitude < radius * radius && (n.Size == NodeSize.Small || n.Size == NodeSize.Notable));
        }

        internal bool IsRestored(string id)
        {
            // Restored means no fallen rune still claims the node and its name, icon and mod
            // sequence match the snapshot in original. A missing id in either dictionary throws
            // KeyNotFoundException.
            return FallenRunes.SourceOf(id) == null
                && Tree.Nodes[id].Name == original[id].Item1
                && Tree.Nodes[id].Icon == original[id].Item2
                && Tree.Nodes[id].Mods.SequenceEqual(original[id].Item3);
        }
    }

    private sealed class IconCheck
    {
        public Dictionary<string, Sprite> now;
        public TreeCheck tree;

        internal bool IconUnchanged(string id)
        {
            // An id absent from now gives false before tree.icons is read, so only ids present in
            // now must exist in tree.icons.
            return now.TryGetValue(id, out Sprite a) && a == tree.icons[id];
        }
    }

    private sealed class HallsCensus
    {
        public HashSet<string> single;
        public int records0;
        public Dictionary<string, int> census1;

        internal List<string> StrayHalls()
        {
            // Collects root objects whose names start with "PT_Halls" and that are not listed in
            // single. Each duplicate name appears once per object.
            return UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Where(t => t.name.StartsWith("PT_Halls") && t.parent == null && !single.Contains(t.name))
                .Select(t => t.name)
                .ToList();
        }

        internal int StrayHallCount() { return StrayHalls().Count; }

        internal (string, int) Delta(KeyValuePair<string, int> kv)
        {
            // Subtracts the earlier count, or 0 when the key is new. For example ("x", 5) against
            // census1 x = 3 gives ("x", 2), and against no x entry gives ("x", 5).
            return (kv.Key, kv.Value - (census1.TryGetValue(kv.Key, out int a) ? a : 0));
        }
    }

    private sealed class HallGone
    {
        public string id;
        public string what;
        public HallsCensus census;

        internal bool IsGone()
        {
            // A hall is gone when the id lookup fails and the record count has not grown past
            // records0, allowing one extra record when what contains "renounced". For example,
            // with records0 = 4, a renounced hall passes at 5 but fails at 6, and any other hall
            // fails at 5.
            return HallsRun.ById(id) == null && !(HRecordCount() > census.records0 + (what.Contains("renounced") ? 1 : 0));
        }
    }

    private sealed class QuitFlag
    {
        public bool quit;

        /// <summary>
        /// Only ok is kept, and each answer overwrites the last.
        /// </summary>
        internal void Answer(bool ok, string a) { quit = ok; }
        internal bool HasQuit() { return quit; }
    }

    private sealed class HallMapCheck
    {
        public PassiveTree.Encounters.HallMaps.HallMap m;
        public PassiveTree.Encounters.HallMaps.HallMapRun run;
        public string[] want;
        public Encounters.HallMaps.PlacedCell boss;
        /// <summary>
        /// Filled by the Result methods. Result4, Result5 and ResultC keep only the verdict and
        /// drop the text.
        /// </summary>
        public bool o1; public string w1;
        public bool o2; public string w2;
        public bool o3; public string w3;
        public bool o4;
        public bool o5;
        public bool o6; public string w6;
        public Encounters.HallMaps.PlacedCell mono;
        public bool oc;

        internal void SetCell(int c, int r, string id)
        {
            // Removes any cell at (c, r) before adding, so repeated calls leave one entry per
            // coordinate.
            m.Cells.RemoveAll(x => x.C == c && x.R == r);
            m.Cells.Add(new Encounters.HallMaps.MapCell { C = c, R = r, Room = id });
        }

        internal void SetRun(HallMapRun x) { run = x; }

        internal bool IsDoorOpen() { return run.Door == 2; }

        internal IEnumerator Ask(HallMapRun.Act act, int cell, int idx, Action<bool, string> got)
        {
            bool done = false;
            // The wrapper forwards the answer first and then sets done, which lets Until stop
            // waiting. Until is given a 6 limit.
            run.Ask(act, cell, idx, (ok, why) => { got( ok, why); done = true; });
            yield return Until(() => done, 6f);
        }

        internal IEnumerator Aggro(Encounters.HallMaps.PlacedCell c)
        {
            // Offsets are added to the cell's local point before run.World converts them. The walk
            // approaches from 12 units back on -z and then moves to (-2, 0, -6). Only failed walks
            // are logged.
            yield return HmWalk(run, run.World(c.At + new Vector3(0, 0, -12)), 60, (ok, s) => { if (!ok) Line("    walk: " + s); }, false, true);
            yield return HmWalk(run, run.World(c.At + new Vector3(-2, 0, -6)), 30, (ok, s) => { if (!ok) Line("    walk: " + s); }, false, true);
            // Waits for the cell to reach the fighting state, then gives the fight 4 more.
            yield return Until(() => run.CellState(c.Index) == 1, 6f);
            yield return W(4);
        }

        internal void Kill(int cell, Func<ZDO, bool> pick)
        {
            // The damage comes from HKill with the local player, and only mobs whose ZDO passes
            // pick are hit.
            foreach (var c in run.Mobs(cell))
                if (pick(c.m_nview.GetZDO())) c.Damage(HKill(Player.m_localPlayer, c.transform.position));
        }

        //Until the room dies - or a minute.
        internal IEnumerator ClearRoom(Encounters.HallMaps.PlacedCell c)
        {
            // Kills every mob in the cell each half second while it stays in state 1, for at most
            // 120 rounds.
            for (float t = 0; t < 60 && run.CellState(c.Index) == 1; t += 0.5f) { Kill(c.Index, _ => true); yield return W(0.5f); }
        }

        internal bool IsWanted(Character c) { return want.Contains(Utils.GetPrefabName(c.gameObject)); }

        internal bool IsHallBoss(Character c)
        {
            // A hall boss has no boss event and no defeat key, and its level is the higher of the
            // map level and its native level. For example, map level 3 with native 5 expects 5.
            return c.IsBoss()
                && c.m_bossEvent == ""
                && c.m_defeatSetGlobalKey == ""
                && CreatureLevels.Of(c) == Mathf.Max(m.Level, Encounters.Halls.HallsBosses.NativeOf(Utils.GetPrefabName(c.gameObject)));
        }

        internal bool IsInBossRoom(Encounters.HallMaps.HallMapProp a) { return a.Cell == boss.Index; }
        internal void Result1(bool o, string w) { o1 = o; w1 = w; }
        internal void Result2(bool o, string w) { o2 = o; w2 = w; }
        internal void Result3(bool o, string w) { o3 = o; w3 = w; }
        internal void Result4(bool o, string w) { o4 = o; }
        internal void Result5(bool o, string w) { o5 = o; }
        internal void Result6(bool o, string w) { o6 = o; w6 = w; }
        internal void ResultC(bool o, string w) { oc = o; } }

    private sealed class BowlCheck
    {
        public bool ok;

        internal void Answer(bool o, string w) { ok = o; }}

    private sealed class TempoCheck
    {
        public int t;
        public HallMapCheck check;
        public Func<Character, bool> atTempo;
        public Func<ZDO, bool> zdoAtTempo;

        internal bool AnyAtTempo()
        {
            // The first call stores IsAtTempo in atTempo, and later calls reuse whatever delegate
            // is in the field. A caller-set atTempo therefore replaces the default test.
            return check.run.Mobs(check.mono.Index).Any(atTempo ?? (atTempo = IsAtTempo));
        }

        internal bool IsAtTempo(Character c) { return MapRole(c.m_nview.GetZDO()) == 3 && MapSlot(c.m_nview.GetZDO()) == t; }
        internal bool IsAtTempoAgain(Character c) { return MapRole(c.m_nview.GetZDO()) == 3 && MapSlot(c.m_nview.GetZDO()) == t; }
        /// <summary>
        /// Role 3 with a slot beyond t, unlike IsAtTempo, which needs the slot equal to t.
        /// </summary>
        internal bool IsPastTempo(Character c) { return MapRole(c.m_nview.GetZDO()) == 3 && MapSlot(c.m_nview.GetZDO()) > t; }
        /// <summary>
        /// Checks only the slot, not role 3.
        /// </summary>
        internal bool ZdoAtTempo(ZDO z) { return MapSlot(z) == t; }
    }

    private sealed class PairResult
    {
        public bool oa;
        public string wa;
        public bool ob;

        internal void ResultA(bool o, string w) { oa = o; wa = w; }
        internal void ResultB(bool o, string w) { ob = o; }
    }

    private sealed class TrapDodge
    {
        public List<HallsSuite.Trap> holes;
        public Encounters.Layout l;
        public List<HallsSuite.Box> chambers;
        public HallsRun run;

        //Moves a point out of every trap it stands on: along the travel direction past a trap that spans the chamber, otherwise to the side with room.
        internal Vector3 AroundTraps(Vector3 q, Vector3 travel)
        {
            // Traps are handled in list order, and each sees q as already moved by the traps
            // before it.
            foreach (var b in holes)
            {
                Vector3 offset = q - b.Pos;
                float along = Vector3.Dot(offset, b.Forward);
                float across = Vector3.Dot(offset, b.Right);
                // The half extent along the trap adds a 1 margin. Pits use Size.x with a floor of
                // 0.5; other traps use Size.z with a floor of 2. For example, a pit with Size.x 3
                // gives 2.5, and a non-pit with Size.z 1 gives 2.
                float halfLength = (b.Kind == "pit" ? Mathf.Max(0.5f, b.Size.x) : Mathf.Max(2f, b.Size.z)) / 2f + 1f;
                float halfWidth = (b.Kind == "pit" ? Mathf.Max(0.5f, b.Size.z) : Mathf.Max(2f, b.Size.x)) / 2f + 1f;
                // Traps whose padded rectangle does not contain q leave it unchanged.
                if (Mathf.Abs(along) > halfLength || Mathf.Abs(across) > halfWidth) continue;

                int chamber = HallsSuite.ChamberOf(l, q);
                // Chamber numbers are 1-based into chambers and 0 means none. The fallback is
                // half-width 6 around the world origin.
                float halfRoom = chamber > 0 ? chambers[chamber - 1].Size.x / 2f - 0.6f : 6f;
                Vector3 centre = chamber > 0 ? chambers[chamber - 1].Centre : Vector3.zero;
                float rightEdge = Vector3.Dot(b.Pos + b.Right * halfWidth - centre, b.Right);
                float leftEdge = Vector3.Dot(b.Pos - b.Right * halfWidth - centre, b.Right);
                // When both padded trap edges lie beyond the chamber's walkable half-width, there
                // is no side gap, so q moves past the trap's end in the travel direction and keeps
                // its sideways offset. For example, with halfRoom 5 and edges at 6 and -6, the
                // point is moved along the trap.
                if (Mathf.Abs(rightEdge) > halfRoom && Mathf.Abs(leftEdge) > halfRoom)
                {
                    float dir = Vector3.Dot(travel, b.Forward) >= 0f ? 1f : -1f;
                    q = b.Pos + b.Forward * dir * (halfLength + 0.3f) + b.Right * across;
                }
                else
                {
                    // Steps to the right when the right edge still lies inside the room, otherwise
                    // to the left. The new point lands 0.2 beyond the padded side.
                    float side = Mathf.Abs(rightEdge) <= halfRoom ? 1f : -1f;
                    q = b.Pos + b.Forward * along + b.Right * side * (halfWidth + 0.2f);
                }
            }
            return q;
        }
    }

    private sealed class GateCheck
    {
        public HallsSuite.Gate g;
        public TrapDodge dodge;

        internal bool IsGateProp(HallsProp x) { return x.Ref == g.N; }
        internal bool IsGateOpen() { return dodge.run.GateOpen(g.N); }
    }

    private sealed class HallsRunCheck
    {
        public HallsRun run;

        /// <summary>
        /// Reads the "h.su" flag on the run's Z, defaulting to false when it is absent.
        /// </summary>
        internal bool IsSetUp() { return run.Z.GetBool("h.su", false); }

        internal void KillAll()
        {
            foreach (Character b in run.Mobs(-1, -1))
                b.Damage(HKill(Player.m_localPlayer, b.transform.position));
        }

        internal bool IsPhaseTwo() { return run.Phase == 2; }
    }

    private sealed class TrapKind
    {
        public string kind;
        public HallsRunCheck halls;

        internal bool IsKind(HallsSuite.Trap t) { return t.Kind == kind; }
    }

    private sealed class TrapHit
    {
        public HallsSuite.Trap d;
        public float hpA;
        public TrapKind trapKind;

        internal string Outcome()
        {
            // With no matching census entry, FirstOrDefault yields a default tuple whose Item3 is
            // null. Teleported and WasHit then return false.
            return HallsTraps.Census(trapKind.halls.run).FirstOrDefault(c => c.Item1 == trapKind.kind && c.Item2 == d.Idx).Item3;
        }

        internal bool Teleported() { return Outcome() == "tele"; }
        internal bool TeleportedAgain() { return Outcome() == "tele"; }
        /// <summary>
        /// Needs a "hit" outcome and a health drop of more than 0.5 from hpA. For example, hpA 100
        /// and health 99.6 does not count.
        /// </summary>
        internal bool WasHit() { return Outcome() == "hit" && Player.m_localPlayer.GetHealth() < hpA - 0.5f; }
    }

    private sealed class CheckpointCheck
    {
        public int cp;
        public TrapHit trap;

        internal bool AtCheckpoint()
        {
            // Counts as arrived within 3 of the checkpoint, as measured by HallsRooms.Flat.
            return HallsRooms.Flat(Player.m_localPlayer.transform.position, trap.trapKind.halls.run.CheckpointWorld(cp)) < 3f;
        }

        internal bool AtCheckpointAgain()
        {
            return HallsRooms.Flat(Player.m_localPlayer.transform.position, trap.trapKind.halls.run.CheckpointWorld(cp)) < 3f;
        }
    }

    private sealed class EntranceSites
    {
        public List<HallsGate.EntranceSite> sites;
        public ZoneSystem zs;
        public Heightmap.Biome bf;
        public Vector3 at;

        internal int PinnedIn(Heightmap.Biome b) { return sites.Count(s => s.Biome == b && Encounters.Pins.Has(s.Key, out bool _)); }
        internal int PinnedCount() { return sites.Count(s => Encounters.Pins.Has(s.Key, out bool _)); }
        /// <summary>
        /// A site counts as open if it is exact or its zone has not been generated yet.
        /// </summary>
        internal int OpenIn(Heightmap.Biome b) { return sites.Count(s => s.Biome == b && (s.Exact || !zs.IsZoneGenerated(ZoneSystem.GetZone(s.Pos)))); }
        /// <summary>
        /// Applies the same open test as OpenIn, for the biome stored in bf.
        /// </summary>
        internal bool IsOpenInBiome(HallsGate.EntranceSite s) { return s.Biome == bf && (s.Exact || !zs.IsZoneGenerated(ZoneSystem.GetZone(s.Pos))); }
        internal float DistanceTo(HallsGate.EntranceSite s) { return Utils.DistanceXZ(s.Pos, at); }
    }

    private sealed class RestCheck
    {
        public SEMan sem;
        public Player p;

        internal bool IsResting() { return sem.HaveStatusEffect(SEMan.s_statusEffectResting); }

        internal IEnumerator SitByFire(float seconds)
        {
            // Every frame it signals a nearby fire at the player's spot and reissues the sit
            // emote, adding deltaTime until seconds is reached. A value of 0 or less ends at once.
            float t = 0f;
            while (t < seconds)
            {
                p.OnNearFire(p.transform.position);
                p.StartEmote("sit", false);
                yield return null;
                t += Time.deltaTime;
            }
        }
    }

    private sealed class TreeProgress
    {
        public Progress pr;
        public string own;
        public Player p;
        public List<Character> made;
        public Func<Node, List<string>> routeTo;
        public Func<Node, bool> openNotable;
        public Func<Node, bool> takenNotable;

        internal bool GateAllowed(string g) { return pr.GateAllowedOwn(g); }
        internal List<string> RouteTo(Node s) { return PathBetween(own, s.Id); }
        internal bool IsOpenNotable(Node n) { return n.Size == NodeSize.Notable && !pr.IsAllocated(n.Id); }
        internal bool IsTakenNotable(Node n) { return n.Size == NodeSize.Notable && pr.IsAllocated(n.Id); }
        internal float MoveSpeed() { return pr.Stats.Get(Stat.MoveSpeedPct); }
        internal float AttackSpeed() { return pr.Stats.Get(Stat.AttackSpeedPct); }
        internal float Armor() { return pr.Stats.Get(Stat.ArmorPct); }

        //Spawns a Greydwarf of the given level, tier and mods, then kills it by hand.
        internal IEnumerator SpawnAndKill(int level, ItemRarity tier, RarityMods.Mod mods)
        {
            Character c = RaMob("Greydwarf", p.transform.position + Fw(p) * 6f, 30f);
            // A failed spawn ends the coroutine before anything is added to made.
            if (c == null) yield break;
            made.Add(c);
            yield return W(0.5f);
            // Level, rarity and mods are set, set again after 0.6, and then logged after 0.3.
            c.SetLevel(level);
            CreatureRarity.Set(c, tier);
            RarityMods.Set(c, mods);
            yield return W(0.6f);
            c.SetLevel(level);
            CreatureRarity.Set(c, tier);
            RarityMods.Set(c, mods);
            yield return W(0.3f);
            Line($"    spawned {c.m_name}: stars {CreatureStars.Of(c)}, tier {CreatureRarity.Of(c)}, mods [{RarityMods.Names(RarityMods.On(c))}]");
            // Deals up to 30 player hits of 100000 damage, 0.1 apart, stopping once the creature
            // is null, dead or at zero health.
            for (int k = 0; k < 30 && c != null && !c.IsDead() && c.GetHealth() > 0f; k++)
            {
                var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = Fw(p), m_skill = Skills.SkillType.Swords, m_hitType = HitData.HitType.PlayerHit };
                hit.m_damage.m_damage = 100000f;
                hit.SetAttacker(p);
                c.Damage(hit);
                yield return W(0.1f);
            }
            yield return W(0.8f);
        }
    }

    private sealed class AreaRoute
    {
        public List<string> route;

        /// <summary>
        /// route.Last throws on an empty route.
        /// </summary>
        internal bool IsRouteEnd(TreeAreas.Area a) { return a.Source == route.Last(); }
    }

    private sealed partial class RecipeMatch
    {
        public Recipe recipe;

        internal bool IsRecipe((GameObject, Recipe) c) { return c.Item2 == recipe; }
    }

    private sealed class GearCheck
    {
        public int bad;
        public Player p;
        public ZoneSystem zs;
        public Inventory inv;

        /// <summary>
        /// Prints two spaces before "! FAIL", unlike TreeCheck's single space.
        /// </summary>
        internal void Check(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        internal string Worn(Gear.Slot sl) { return Gear.State.Prefab(Gear.EquipRows.At(p, sl)); }

        internal bool HasKey(GlobalKeys k) { return zs.GetGlobalKey(k); }
        /// <summary>
        /// Setting true adds the global key and false removes it.
        /// </summary>
        internal void SetKey(GlobalKeys k, bool on) { if (on) zs.SetGlobalKey(k); else zs.RemoveGlobalKey(k); }

        /// <summary>
        /// Sums stack sizes, while DemisterSlots counts inventory entries and DemistersDropped
        /// counts world drops within 12 of the player.
        /// </summary>
        internal int DemisterStack() { return inv.GetAllItems().Where(i => Gear.State.Prefab(i) == "Demister").Sum(i => i.m_stack); }
        internal int DemisterSlots() { return inv.m_inventory.Count(i => Gear.State.Prefab(i) == "Demister"); }
        internal int DemistersDropped() { return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d != null && d.m_itemData?.m_dropPrefab != null && d.m_itemData.m_dropPrefab.name == "Demister" && Vector3.Distance(d.transform.position, p.transform.position) < 12f); }
    }

    private sealed class FoodMatch
    {
        public string food;
        public Func<ItemDrop.ItemData, bool> isFood;

        internal bool IsFood(ItemDrop.ItemData i) { return Gear.State.Prefab(i) == food; }
        internal bool IsFoodAgain(ItemDrop.ItemData i) { return Gear.State.Prefab(i) == food; }
    }

    private sealed class NewTombStones
    {
        public List<TombStone> olds;

        /// <summary>
        /// Objects absent from the earlier snapshot count as new, using a linear search of olds.
        /// </summary>
        internal bool IsNew(TombStone t) { return !olds.Contains(t); }
    }

    private sealed partial class RingCheck
    {
        public int bad;
        public Player p;
        public ZoneSystem zs;
        public Inventory inv;
        public string ringId;
        public Func<ItemDrop.ItemData, bool> pickA, pickB, pickC;

        /// <summary>
        /// Counts failures in bad the same way GearCheck does.
        /// </summary>
        internal void Check(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        internal string Worn(Gear.Slot sl) { return Gear.State.Prefab(Gear.EquipRows.At(p, sl)); }
    }
}
