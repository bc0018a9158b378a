/*
 * Runs the fight in a single hall cell, with every shared value stored on the run's ZDO under keys
 * built by C(cell.Index, …). StartFight sets the cell to fighting (st = 1), records the party, the
 * planned enemy total and the spawned count, and queues the elites and the first wave.
 * SpecialStart then adds the keeper, guard or boss mobs that the room's rule asks for. TopUp,
 * SpawnBatch, SpecialTick, DangerTick and Leash serve the cell while it fights, and ClearCell
 * moves it to 2 once. MineAsk, MinePoints and SpecialMay answer questions about mines and about
 * which chests or racks may be taken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters.BossRush;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using PassiveTree.Net;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public partial class HallMapRun : MonoBehaviour
    {
        private readonly Dictionary<long, Action<bool, string>> waiting =
            new Dictionary<long, Action<bool, string>>();
        private readonly Dictionary<int, GameObject> cellGos = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, (GameObject, string)> cellProps = new Dictionary<int, (GameObject, string)>();
        private readonly List<HallMapProp> props = new List<HallMapProp>();
        private string gridFor = "";
        private readonly Dictionary<int, HallMapRun.CellFx> cellFx = new Dictionary<int, HallMapRun.CellFx>();
        private readonly HashSet<Collider> passing = new HashSet<Collider>();
        private readonly HashSet<string> mineAsked = new HashSet<string>();
        private int affxLoads = -1;
        private readonly List<HallMapRun.Pending> pending = new List<HallMapRun.Pending>();
        private string pendingSeen = "";
        private readonly Dictionary<ZDOID, float> unseenSince = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Per-cell Time.time before which DangerTick will not drop another rock.
        /// </summary>
        private readonly Dictionary<int, float> nextRock = new Dictionary<int, float>();
        private readonly Dictionary<int, float> nextReinforce = new Dictionary<int, float>();
        private readonly Dictionary<int, int> noSpot = new Dictionary<int, int>();

        /// <summary>
        /// Returns the IDs of the given players standing inside a box around the cell centre, 14.5
        /// units each way on x and z and 6 on y. This is tighter than the 16.5 bound that Leash
        /// enforces.
        /// </summary>
        private List<long> InHall(PlacedCell cell, List<Player> living) {
            return living.Where(p => {
                Vector3 local = Local(p.transform.position) - cell.At;
                return Mathf.Abs(local.x) < 14.5f
                    && Mathf.Abs(local.z) < 14.5f
                    && Mathf.Abs(local.y) < 6f;
            }).Select(p => p.GetPlayerID()).ToList();
        }

        /// <summary>
        /// Total enemies planned for a room fought by a party of n. It adds the party-scaled base
        /// count (the room-mobs setting, never below 4), the flat elites from settings and affixes,
        /// and the per-party elites.
        /// </summary>
        private int RoomNumber(int n) {
            return HallsParty.Count(Mathf.Max(4, Mathf.RoundToInt(K("hmap.room-mobs"))), n, HallsDefs.K("halls.party.count"))
                + Mathf.RoundToInt(K("hmap.elites") + Affixes.Elites)
                + HallsParty.Elites(n, HallsDefs.K("halls.party.elite-per"));
        }

        /// <summary>
        /// Adds players who walk into a running fight to the stored party list ("pm") and raises
        /// the planned total by however much RoomNumber grows. The plan is never lowered.
        /// </summary>
        private void TopUp(PlacedCell cell, List<Player> living) {
            List<long> counted = Ids(Z.GetString(C(cell.Index, "pm"), ""));
            List<long> fresh = InHall(cell, living).Where(id => !counted.Contains(id)).ToList();
            if (fresh.Count == 0) return;
            // An empty stored list is priced as a party of one. Otherwise the first newcomer would
            // be compared against a size of zero and the difference would be wrong.
            int oldNumber = RoomNumber(Mathf.Max(1, counted.Count));
            counted.AddRange(fresh);
            int newNumber = RoomNumber(counted.Count);
            Z.Set(C(cell.Index, "pm"), Join(counted));
            // Example: if RoomNumber gives 10 for two players and 12 for three, a third player
            // arriving adds 2 to "plan". If the number does not grow, nothing is added.
            if (newNumber > oldNumber)
                Z.Set(C(cell.Index, "plan"), Z.GetInt(C(cell.Index, "plan"), 0) + (newNumber - oldNumber));
            Plugin.Log?.LogInfo(
                $"[Чертоги/карты] {RunId}: в бой клетки {cell.C},{cell.R} вошли ещё {fresh.Count}: отряд в комнате {counted.Count}, число {oldNumber} -> {newNumber}");
        }

        /// <summary>
        /// Seals a cell into combat. It writes the fight keys, queues the elites and then the first
        /// regular wave, optionally lays mines, and hands off to SpecialStart for rule-specific
        /// mobs.
        /// </summary>
        private void StartFight(PlacedCell cell, List<Player> present) {
            ZDO z = Z;
            Affx afx = Affixes;
            int party = PartyIn(cell.Index);
            int count = HallsParty.Count(Mathf.Max(4, Mathf.RoundToInt(K("hmap.room-mobs"))), party, HallsDefs.K("halls.party.count"));
            int elites = Mathf.RoundToInt(K("hmap.elites") + afx.Elites)
                + HallsParty.Elites(party, HallsDefs.K("halls.party.elite-per"));
            // The party list is taken from players whose plan cell is this one. It is not taken
            // from the InHall box that TopUp uses.
            z.Set(C(cell.Index, "pm"),
                Join(Present().Where(p => Living.Contains(p.GetPlayerID())
                    && Plan.CellAt(Local(p.transform.position))?.Index == cell.Index)
                    .Select(p => p.GetPlayerID())));
            // st 1 means fighting, and both ClearCell and MineAsk check for it. "sp" and "ids" are
            // reset here, so later batches count from zero.
            z.Set(C(cell.Index, "st"), 1);
            z.Set(C(cell.Index, "plan"), count + elites);
            z.Set(C(cell.Index, "sp"), 0);
            z.Set(C(cell.Index, "ids"), "");

            Layout layout = HallMapLayouts.CellOf(cell);
            // Seeded from the run ID and cell index, so the mine layout chosen below comes out the
            // same for the same run and cell.
            var rng = new System.Random(LootDrops.SeedOf(RunId + ":fight:" + cell.Index));
            OpenDoors(cell);
            List<Vector3> eliteSpots = layout.AnchorsWhere("elite", t => HallMapTags.Anchor(t, cell.Ctx))
                .Select(a => World(cell.At + a.Pos)).ToList();
            int spawnedNow = 0;
            // Elites cycle through the elite anchors. Every pass after the first is offset by
            // (1.5, 0, 1.5), so extra elites do not stack on the anchor itself. With no anchors
            // they go 6 units off the centre on x and z.
            for (int j = 0; j < elites; j++) {
                Vector3 at = eliteSpots.Count > 0
                    ? eliteSpots[j % eliteSpots.Count] + (j >= eliteSpots.Count ? new Vector3(1.5f, 0f, 1.5f) : Vector3.zero)
                    : World(cell.At + new Vector3(6f, 0f, 6f));
                // In blight rooms each elite becomes a Mistlands brute, or a special if no brute
                // is found, at the Mistlands level. Otherwise the biome's elite is used with level
                // 0.
                GameObject mistE = RuleOf(cell) == "blight"
                    ? BlightMist.MistKin(RunicBiomeKin.Slot.Brute, 1f)
                        ?? BlightMist.MistKin(RunicBiomeKin.Slot.Special, 1f)
                    : null;
                // Role 1 marks an elite. The spawn delay grows by 0.2 per elite, so they appear
                // one after another.
                Queue(mistE != null ? mistE.name : HallMapSpawns.EliteFor(cell.Biome, cell.Room.Type),
                    Ground(at), cell.Index, 1,
                    mistE != null ? BiomeLevels.Of(Heightmap.Biome.Mistlands) : 0,
                    1.6f + j * 0.2f, -1);
                spawnedNow++;
            }
            z.Set(C(cell.Index, "sp"), spawnedNow);
            // The first wave is the smallest of three values: the cap minus the elites, the
            // party-scaled first-wave size, and the whole planned count. Example: cap 12, 2
            // elites, a scaled first wave of 6 and a count of 10 gives 6.
            int wave = Mathf.Min(Mathf.Min(Mathf.RoundToInt(K("hmap.cap")) - elites,
                HallsParty.Count(Mathf.Max(4, Mathf.RoundToInt(K("hmap.first-wave"))), party,
                HallsDefs.K("halls.party.count"))), count);
            SpawnBatch(cell, wave, present, true);

            if (afx.Mines > 0f) {
                // Mines come from every spawn-group point, shuffled with the seeded rng, cut to
                // the rounded affix value, and turned back into cell-local positions.
                List<Vector3> mines = Groups(layout, cell.At, cell.Ctx).SelectMany(g => g)
                    .OrderBy(_ => rng.Next())
                    .Take(Mathf.RoundToInt(afx.Mines))
                    .Select(w => Local(w)).ToList();
                // Stored as "x,z;x,z" with one decimal in invariant culture, the format MinePoints
                // parses. Height is not kept.
                z.Set(C(cell.Index, "mn"), string.Join(";", mines.Select(p =>
                    p.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + p.z.ToString("0.0", CultureInfo.InvariantCulture))));
            }
            SpecialStart(cell);
            Broadcast(HallMapRun.FxKind.Sealed, World(cell.At), 0f, 3f, cell.Index.ToString(CultureInfo.InvariantCulture));
            Plugin.Log?.LogInfo(
                $"[Чертоги/карты] {RunId}: бой в клетке {cell.C},{cell.R} ({cell.Room.Id}): {count} врагов + {elites} элит, отряд {party}");
        }

        /// <summary>
        /// Queues up to count regular mobs at spots picked from the cell's spawn groups and returns
        /// how many were queued. That number can be below count if Spots finds fewer places.
        /// </summary>
        private int SpawnBatch(PlacedCell cell, int count, List<Player> present, bool first) {
            if (count <= 0) return 0;
            Layout layout = HallMapLayouts.CellOf(cell);
            int spawned = Z.GetInt(C(cell.Index, "sp"), 0);
            // The seed includes the current spawned count, so each batch in one fight draws
            // different spots and mobs, yet a replay of the same run repeats them.
            var rng = new System.Random(LootDrops.SeedOf(RunId + ":spawn:" + cell.Index + ":" + spawned));
            List<Vector3> spots = Spots(Groups(layout, cell.At, cell.Ctx), count, OpenDoors(cell), present, rng);
            string[] roster = HallMapSpawns.For(cell.Biome, cell.Room.Type);
            bool blight = RuleOf(cell) == "blight";
            for (int i = 0; i < spots.Count; i++) {
                // In blight rooms every fourth mob (i % 4 == 3) is a Mistlands special and the
                // rest use the default slot. Otherwise a random entry from the biome and room
                // roster is taken.
                GameObject mist = blight ? BlightMist.MistKin(i % 4 == 3 ? RunicBiomeKin.Slot.Special : default(RunicBiomeKin.Slot), (float)rng.NextDouble()) : null;
                // Role 0 is a regular mob. Delays start at 1.3 s for the opening wave and 1.1 s
                // for later batches, then rise by 0.12 s per mob.
                Queue(mist != null ? mist.name : roster[rng.Next(roster.Length)], spots[i], cell.Index, 0,
                    mist != null ? BiomeLevels.Of(Heightmap.Biome.Mistlands) : 0,
                    first ? 1.3f + i * 0.12f : 1.1f + i * 0.12f, -1);
            }
            // "sp" counts only what was actually queued, not the requested count.
            Z.Set(C(cell.Index, "sp"), spawned + spots.Count);
            if (spots.Count > 0) Fx("sfx_DraugrSpawn", spots[0]);
            return spots.Count;
        }

        /// <summary>
        /// Pulls this client's own mobs back if they stray more than 16.5 units from the centre on
        /// x or z, or more than 6 below or 12 above it. Each is dropped within 6 units of the
        /// centre, 0.4 units up, and its rigidbody is put to sleep.
        /// </summary>
        private void Leash(PlacedCell cell) {
            foreach (Character c in Mobs(cell.Index)) {
                if (!c.m_nview.IsOwner()) continue;
                Vector3 local = Local(c.transform.position) - cell.At;
                if (Mathf.Abs(local.x) > 16.5f
                    || Mathf.Abs(local.z) > 16.5f
                    || local.y < -6f || local.y > 12f) {
                    c.transform.position = World(cell.At + new Vector3(UnityEngine.Random.Range(-6f, 6f), 0f, UnityEngine.Random.Range(-6f, 6f)) + new Vector3(0f, 0.4f, 0f));
                    c.m_body?.Sleep();
                }
            }
        }

        /// <summary>
        /// Moves a fighting cell to cleared. The state check means rewards, effects and the log
        /// entry happen once, even if this is called again.
        /// </summary>
        private void ClearCell(PlacedCell cell) {
            ZDO z = Z;
            if (CellState(cell.Index) != 1) return;
            z.Set(C(cell.Index, "st"), 2);
            PlaceRewards(cell);
            Broadcast(HallMapRun.FxKind.Cleared, World(cell.At), 0f, 4f, cell.Index.ToString(CultureInfo.InvariantCulture));
            Fx("sfx_offering", World(cell.At + Vector3.up));
            Plugin.Log?.LogInfo($"[Чертоги/карты] {RunId}: клетка {cell.C},{cell.R} зачищена");
        }

        /// <summary>
        /// Rockfall affix. It drops a rock near a random player inside the cell at most once per
        /// cooldown, and the cooldown is max(4, 12 / Rockfall) seconds.
        /// </summary>
        private void DangerTick(PlacedCell cell, List<Player> living) {
            Affx afx = Affixes;
            if (afx.Rockfall <= 0f) return;
            if (nextRock.TryGetValue(cell.Index, out float due) && Time.time < due) return;
            // Example: Rockfall 2 gives 6 s, while Rockfall 4 gives 3 s, which is raised to 4 s.
            // The timer is reset even when nobody is inside, so an empty cell still spends its
            // turn.
            nextRock[cell.Index] = Time.time + Mathf.Max(4f, 12f / afx.Rockfall);
            List<Player> inside = living.Where(p => Plan.CellAt(Local(p.transform.position))?.Index == cell.Index).ToList();
            if (inside.Count == 0) return;
            Player target = inside[UnityEngine.Random.Range(0, inside.Count)];
            // The rock lands 1.5–4 units ahead of the target, with up to 1.5 units of sideways
            // jitter.
            Vector3 at = target.transform.position + target.transform.forward * UnityEngine.Random.Range(1.5f, 4f)
                + new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 0f, UnityEngine.Random.Range(-1.5f, 1.5f));
            // No rock falls if HallsRooms.Flat puts the spot within 3.5 of any door that OpenDoors
            // returns.
            if (OpenDoors(cell).Any(d => HallsRooms.Flat(d, at) < 3.5f)) return;
            Broadcast(HallMapRun.FxKind.Rock, at, 1.8f, 1.6f, "");
        }

        /// <summary>
        /// Handles a request to set off mine idx in a cell. The run status must be 3, the cell must
        /// be fighting or cleared, and the index must be valid. TakeBit on "mnm" must succeed, so a
        /// mine that has already been taken is refused. payload is always empty.
        /// </summary>
        private bool MineAsk(int cell, int idx, out string payload) {
            payload = "";
            if (Status != 3 || (CellState(cell) != 1 && CellState(cell) != 2)) return false;
            List<Vector3> points = MinePoints(cell);
            if (idx < 0 || idx >= points.Count) return false;
            if (!TakeBit(C(cell, "mnm"), idx)) return false;
            Broadcast(HallMapRun.FxKind.Mine, World(points[idx]), 3f, 0.9f, "");
            return true;
        }

        internal List<Vector3> MinePoints(int cell) {
            List<Vector3> points = new List<Vector3>();
            // A missing ZDO or key gives an empty list. Entries without exactly two parseable
            // numbers are skipped, and y is always 0.
            foreach (string entry in (Z?.GetString(C(cell, "mn"), "") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] parts = entry.Split(',');
                if (parts.Length == 2
                    && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float zPos))
                    points.Add(new Vector3(x, 0f, zPos));
            }
            return points;
        }

        /// <summary>
        /// Returns "" for a null cell, a cell without a room, or a room without a rule, so callers
        /// can compare strings without null checks.
        /// </summary>
        internal static string RuleOf(PlacedCell c) {
            return c?.Room == null ? "" : (c.Room.Rule ?? "");
        }
        internal string RuleAt(int cell) {
            return RuleOf(Plan?.Cell(cell));
        }

        /// <summary>
        /// All three branches return the same prefab name, so the rare keeper does not vary by
        /// theme.
        /// </summary>
        private static string Keeper(Theme t) {
            switch (t) {
                case Theme.Swamp: return "Draugr_Elite";
                case Theme.Mist: return "Draugr_Elite";
                default: return "Draugr_Elite";
            }
        }

        /// <summary>
        /// Queues the extra mobs for boss rooms and for the rare-keeper, monoliths and rune-racks
        /// rules, and sets that rule's ZDO keys. Whatever it adds is added to both "plan" and "sp",
        /// so the two counts stay in step.
        /// </summary>
        private void SpecialStart(PlacedCell cell) {
            ZDO z = Z;
            Layout layout = HallMapLayouts.CellOf(cell);
            bool Fits(string t) => HallMapTags.Anchor(t, cell.Ctx);
            List<Vector3> AnchorPoints(string tag) =>
                layout.AnchorsWhere(tag, Fits).Select(a => Ground(World(cell.At + a.Pos))).ToList();
            string rule = RuleOf(cell);
            int added = 0;
            // Boss rooms that are not marked Unique get their boss list. A boss whose prefab
            // ZNetScene does not know is skipped, but it still uses up its index h.
            if (cell.Room.Type == RoomType.BossRoom && !cell.Room.Unique) {
                List<string> bosses = HallMapBossRules.BossesOf(Map, cell.Room.Id, cell.Room.Biome);
                List<Vector3> spots = AnchorPoints("boss-extra");
                Vector3 centre = spots.Count > 0 ? spots[0] : Ground(World(cell.At));
                for (int h = 0; h < bosses.Count; h++) {
                    if (ZNetScene.instance?.GetPrefab(bosses[h]) == null) continue;
                    // Bosses beyond the extra anchors are placed 5 units from the first anchor, or
                    // from the cell centre, turned 120° per index.
                    Vector3 at = h < spots.Count
                        ? spots[h]
                        : centre + Quaternion.Euler(0f, h * 120f, 0f) * new Vector3(0f, 0f, 5f);
                    Queue(bosses[h], at, cell.Index, 4, HallsBosses.NativeOf(bosses[h]), 2.2f + h * 0.4f, -1);
                    added++;
                }
                Plugin.Log?.LogInfo(
                    $"[Чертоги/карты] {RunId}: комната босса {cell.C},{cell.R}: {string.Join(", ", bosses)}");
            } else if (rule == "rare-keeper") {
                List<Vector3> guardians = AnchorPoints("guardian");
                Vector3 at = guardians.Count > 0 ? guardians[0] : Ground(World(cell.At));
                // Role 4 marks the keeper. SpecialMay keeps the chests locked while it lives. "ch"
                // allows at most 3 chests, "chm" is a zeroed mask and "pre" is set to 1.
                Queue(Keeper(cell.Biome), at, cell.Index, 4, 0, 2.2f, -1);
                added++;
                z.Set(C(cell.Index, "ch"), Mathf.Min(3, layout.AnchorsOf("chest").Count));
                z.Set(C(cell.Index, "chm"), 0L);
                z.Set(C(cell.Index, "pre"), 1);
            } else if (rule == "monoliths") {
                // Each guard is tied to the rack slot nearest it by squared distance, and that
                // slot index is stored on the mob. The loop stops if there are no slots.
                List<Layout.AnchorRow> slots = Slots(cell, HallMapRun.Src.Rack);
                List<Layout.AnchorRow> guards = layout.AnchorsWhere("guard", Fits);
                for (int n = 0; n < guards.Count && slots.Count > 0; n++) {
                    int nearest = 0;
                    float best = float.MaxValue;
                    for (int q = 0; q < slots.Count; q++) {
                        float dist = (slots[q].Pos - guards[n].Pos).sqrMagnitude;
                        if (dist < best) {
                            best = dist;
                            nearest = q;
                        }
                    }
                    Queue(HallMapSpawns.EliteFor(cell.Biome, RoomType.Armory), Ground(World(cell.At + guards[n].Pos)),
                        cell.Index, 5, 0, 1.8f + n * 0.2f, nearest);
                    added++;
                }
                // Up to 3 monoliths. mt is the current trial, mw is 1 once that trial's wave has
                // been queued, and mo is the bitmask of closed monoliths that MonolithOpen reads.
                z.Set(C(cell.Index, "rk"), Mathf.Min(3, slots.Count));
                z.Set(C(cell.Index, "rkm"), 0L);
                z.Set(C(cell.Index, "pre"), 1);
                z.Set(C(cell.Index, "mt"), 0);
                z.Set(C(cell.Index, "mw"), 0);
                z.Set(C(cell.Index, "mo"), 0);
            } else if (rule == "rune-racks") {
                // Guard u gets slot u. SpecialMay maps rack idx to guard idx / 2, so guard u
                // watches racks 2u and 2u + 1. At most 8 racks are counted.
                List<Vector3> guards = AnchorPoints("guard");
                for (int u = 0; u < guards.Count; u++) {
                    Queue(HallMapSpawns.EliteFor(cell.Biome, RoomType.Armory), guards[u], cell.Index, 5, 0, 1.8f + u * 0.25f, u);
                    added++;
                }
                z.Set(C(cell.Index, "rk"), Mathf.Min(8, layout.AnchorsOf("rack").Count));
                z.Set(C(cell.Index, "rkm"), 0L);
                z.Set(C(cell.Index, "pre"), 1);
            }
            if (added > 0) {
                z.Set(C(cell.Index, "plan"), z.GetInt(C(cell.Index, "plan"), 0) + added);
                z.Set(C(cell.Index, "sp"), z.GetInt(C(cell.Index, "sp"), 0) + added);
            }
        }

        /// <summary>
        /// True while a fighting cell has one of the three rules that let chests or racks be used
        /// before it is cleared.
        /// </summary>
        private bool SpecialEarly(int cell) {
            string rule = RuleAt(cell);
            return (rule == "rare-keeper" || rule == "rune-racks" || rule == "monoliths") && CellState(cell) == 1;
        }

        /// <summary>
        /// Cells without the monoliths rule are always done. A monoliths cell is done once its
        /// trial counter reaches the number of rack items.
        /// </summary>
        private bool SpecialDone(PlacedCell cell) {
            return RuleOf(cell) != "monoliths"
                || Z.GetInt(C(cell.Index, "mt"), 0) >= Count(cell.Index, HallMapRun.Src.Rack);
        }

        /// <summary>
        /// Steps the monolith trials one at a time. The first tick of a trial queues a ring of
        /// runic kin around its stone and sets mw. Later ticks close the trial once nothing tied to
        /// its slot is pending or alive.
        /// </summary>
        private void SpecialTick(PlacedCell cell) {
            if (RuleOf(cell) != "monoliths") return;
            ZDO z = Z;
            int trial = z.GetInt(C(cell.Index, "mt"), 0);
            int total = Count(cell.Index, HallMapRun.Src.Rack);
            if (trial >= total) return;
            List<Layout.AnchorRow> slots = Slots(cell, HallMapRun.Src.Rack);
            if (trial >= slots.Count) return;
            Vector3 stone = Ground(World(cell.At + slots[trial].Pos));
            if (z.GetInt(C(cell.Index, "mw"), 0) == 0) {
                int kin = HallsParty.Count(Mathf.Max(1, Mathf.RoundToInt(K("hmap.mono-kin"))), PartyIn(cell.Index), HallsDefs.K("halls.party.count"));
                Heightmap.Biome biome = HallsDefs.BiomeOf(cell.Biome);
                int queued = 0;
                for (int i = 0; i < kin; i++) {
                    // The slot pattern repeats every four mobs as default, default, Special,
                    // Brute.
                    RunicBiomeKin.Slot slot = i % 4 == 3 ? RunicBiomeKin.Slot.Brute
                        : i % 4 == 2 ? RunicBiomeKin.Slot.Special
                        : default(RunicBiomeKin.Slot);
                    // Meadows and Black Forest always use the generic RunicKin of the matching
                    // rank, and so does any biome with no kin prefab. Those mobs use the Black
                    // Forest level.
                    GameObject prefab = biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest
                        ? null
                        : RunicBiomeKin.For(biome, slot, (uint)UnityEngine.Random.Range(0, 997));
                    int level = BiomeLevels.Of(biome);
                    if (prefab == null) {
                        RunicKin.Rank rank = slot == RunicBiomeKin.Slot.Special ? RunicKin.Rank.Special
                            : slot == RunicBiomeKin.Slot.Brute ? RunicKin.Rank.Brute
                            : RunicKin.Rank.Grunt;
                        prefab = RunicKin.Ensure(rank);
                        level = BiomeLevels.Of(Heightmap.Biome.BlackForest);
                    }
                    if (prefab == null) continue;
                    // The mobs are spread evenly on a circle of radius 5.5 around the stone.
                    // Example: 4 kin sit at 0°, 90°, 180° and 270°.
                    float angle = (float)i / Mathf.Max(1, kin) * Mathf.PI * 2f;
                    Queue(prefab.name, Ground(stone + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 5.5f),
                        cell.Index, 3, level, 1.3f + i * 0.15f, trial);
                    queued++;
                }
                z.Set(C(cell.Index, "mw"), 1);
                z.Set(C(cell.Index, "plan"), z.GetInt(C(cell.Index, "plan"), 0) + queued);
                z.Set(C(cell.Index, "sp"), z.GetInt(C(cell.Index, "sp"), 0) + queued);
                Fx("sfx_runestone_activate", stone);
                Broadcast(HallMapRun.FxKind.Message, Vector3.zero, 0f, 3f, "monolith-wake:" + (trial + 1));
                Plugin.Log?.LogInfo(
                    $"[Чертоги/карты] {RunId}: клетка {cell.C},{cell.R}: испытание монолита {trial + 1}/{total} - {queued} рунных стражей");
                return;
            }
            // Any mob with this slot keeps the trial open, whether it is still queued or alive.
            // That includes a guard whose nearest slot is this one, and a mob with no health value
            // counts as alive.
            if (Pend.Any(x => x.Cell == cell.Index && x.Slot == trial)) return;
            foreach (ZDOID id in IdList(z.GetString(C(cell.Index, "ids"), ""))) {
                ZDO mob = ZDOMan.instance.GetZDO(id);
                if (mob != null && mob.GetInt(MobSlot, -1) == trial && mob.GetFloat(ZDOVars.s_health, 1f) > 0f) return;
            }
            // Example: closing trial 1 sets bit 2 in "mo" and moves "mt" to 2. Clearing "mw" lets
            // the next tick spawn the next wave.
            z.Set(C(cell.Index, "mo"), z.GetInt(C(cell.Index, "mo"), 0) | (1 << trial));
            z.Set(C(cell.Index, "mt"), trial + 1);
            z.Set(C(cell.Index, "mw"), 0);
            Fx("vfx_stonegolem_wakeup", stone);
            Fx("sfx_runestone_activate", stone);
            Broadcast(HallMapRun.FxKind.Message, Vector3.zero, 0f, 3f, "monolith-closed:" + (trial + 1));
            Plugin.Log?.LogInfo(
                $"[Чертоги/карты] {RunId}: клетка {cell.C},{cell.R}: монолит {trial + 1}/{total} закрыт");
        }

        internal bool MonolithOpen(int cell, int i) {
            return (Z.GetInt(C(cell, "mo"), 0) & (1 << i)) != 0;
        }

        /// <summary>
        /// Lists (role, slot, alive) for keeper (4) and guard (5) mobs still in the cell's ID list.
        /// IDs whose ZDO cannot be found are skipped.
        /// </summary>
        internal List<(int, int, bool)> Specials(int cell) {
            List<(int, int, bool)> found = new List<(int, int, bool)>();
            foreach (ZDOID id in IdList(Z.GetString(C(cell, "ids"), ""))) {
                ZDO mob = ZDOMan.instance.GetZDO(id);
                if (mob == null) continue;
                int role = mob.GetInt(MobRole, 0);
                if (role == 4 || role == 5)
                    found.Add((role, mob.GetInt(MobSlot, -1), mob.GetFloat(ZDOVars.s_health, 1f) > 0f));
            }
            return found;
        }

        /// <summary>
        /// Decides whether item idx from source s may be taken, giving a reason code when it may
        /// not. The rule locks come first, then the general ban while the fight runs.
        /// </summary>
        private bool SpecialMay(int cell, HallMapRun.Src s, int idx, out string why) {
            why = "";
            string rule = RuleAt(cell);
            if (rule == "rare-keeper" && s == HallMapRun.Src.Chest
                && Specials(cell).Any(x => x.Item1 == 4 && x.Item3)) {
                why = "locked";
                return false;
            }
            if (rule == "rune-racks" && s == HallMapRun.Src.Rack
                && Specials(cell).Any(x => x.Item1 == 5 && x.Item2 == idx / 2 && x.Item3)) {
                why = "guarded";
                return false;
            }
            if (rule == "monoliths" && s == HallMapRun.Src.Rack && !MonolithOpen(cell, idx)) {
                why = "trial";
                return false;
            }
            // While fighting, only the rule's own source may be used, and only once the locks
            // above allow it. Example: in a rune-racks cell, rack 5 is refused as "guarded" while
            // guard slot 2 lives.
            if (CellState(cell) == 1
                && !(rule == "rare-keeper" && s == HallMapRun.Src.Chest)
                && !((rule == "rune-racks" || rule == "monoliths") && s == HallMapRun.Src.Rack))
                return false;
            return true;
        }
    }
}
