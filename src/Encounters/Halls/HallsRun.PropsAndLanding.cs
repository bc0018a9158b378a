/*
 * Builds rooms and places the player in a Halls run on the client. Each frame, ClientTick checks
 * whether the local player is inside the run; if so, it refreshes atmosphere and light and
 * finishes any pending landing, either a deferred move or a move through a door to another node.
 * RoomProps and SourceProps spawn a room's doors, crates, trial pieces and loot. They read counts
 * from integers and strings stored under per-node keys and positions from the layout's named
 * anchors, so every count is capped by how many anchors the layout has. Every landing point goes
 * through LandingAt, which turns layout-local tries into world points and probes them with
 * raycasts; Landing and SafePlace only choose the order of tries. TearDown destroys the built sets
 * and clears cached keys and props, and Interior clones a cave interior from the world's
 * locations.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// Одна вылазка в Чертоги: наборы комнат, их детали и посадка гостей.
    /// </summary>
    public partial class HallsRun : MonoBehaviour
    {
        /// <summary>
        /// Открыты ли выходы на лифты.
        /// </summary>
        public bool ExitOpen => Phase == 2 || Phase == 3;

        /// <summary>
        /// Does its work only while the local player stands inside the run; lastInside and lastRun
        /// record the time and run of the latest such tick. Atmosphere and light errors are caught
        /// and logged through LogOnce, so a failing effect cannot stop the landing steps further
        /// down.
        /// </summary>
        void ClientTick(float dt)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Inside(p.transform.position)) return;

            lastInside = Time.time;
            lastRun = this;
            try { HallsAtmosphere.Apply(this, envZone, FloorHere(p.transform.position), KindHere(p.transform.position)); }
            catch (Exception e) { LogOnce.Say("[Чертоги]", "атмосфера: " + e.Message, true); }

            if (Time.time >= nextTame)
            {
                // Light is re-tamed at most once every two seconds rather than every frame;
                // nextTame holds the earliest time of the next call.
                nextTame = Time.time + 2f;
                try { HallsLight.Tame(Slot); }
                catch (Exception e) { LogOnce.Say("[Чертоги]", "свет: " + e.Message, true); }
            }

            // Отложенная посадка: ждём, пока под одной из точек найдётся пол.
            if (moveTo.HasValue && !p.IsTeleporting())
            {
                var (far, to, anchor, depth) = moveTo.Value;
                // The trial follows the target kind: a plain room uses the current trial, a
                // treasury uses Trial.Treasury, and any other kind gets Trial.Watch.
                Trial t = to == HallsRooms.Kind.Room ? CurrentTrial
                        : to == HallsRooms.Kind.Treasury ? Trial.Treasury : Trial.Watch;
                // A move whose origin is StartAt reads the start layout; all others read the
                // layout for the target kind and trial.
                Layout l = far == StartAt ? StartLayout : LayoutOf(to, t);
                // Tries run in this order: the named anchor (fallback two units in) pushed depth
                // units forward, the safe anchor, two units past the entry, then the middle of the
                // space's depth. For a 30-deep room the last try is (0, 0, 15).
                Vector3[] tries = new[] { l.Anchor(anchor, new Vector3(0, 0, 2)) + Vector3.forward * depth,
                                          l.Anchor("safe", new Vector3(0, 0, 3)),
                                          l.Anchor("entry", new Vector3(0, 0, 1.6f)) + Vector3.forward * 2f,
                                          new Vector3(0, 0, HallsRooms.Size(to, l).z * 0.5f) };
                // Через шесть секунд без пола — садим куда получится.
                if (LandingAt(far, tries, Time.time - moveAt > 6f) is Vector3 land) { Place(p, land); moveTo = null; }
            }

            // Ждём, пока сервер подтвердит комнату; через восемь секунд лезем всё равно.
            if (goNode >= 0 && ((Node == goNode && roomReady) || Time.time - goAt > 8f))
            {
                // Kind and layout are looked up for the target node goNode, not the current one;
                // if Route or its entry for that node is null, the default Trial is used.
                HallsRooms.Kind kind = KindAt(goNode);
                Layout lay = LayoutAt(kind, Route?[goNode]?.Trial ?? default, goNode);
                // Нет места у входа — через десять секунд сажаем куда получится.
                Vector3? landed = Landing(lay)
                                  ?? (Time.time - goAt > 10f
                                      ? LandingAt(RoomAt, new[] { lay.Anchor("safe", new Vector3(0, 0, 3)),
                                                                  lay.Anchor("entry", new Vector3(0, 0, 1.6f)) + Vector3.forward * 1.2f,
                                                                  new Vector3(0, 0, HallsRooms.Size(kind, lay).z * 0.5f) },
                                            true) : (Vector3?)null);
                // This runs on every tick the branch is entered, even on ticks where no landing
                // point is found yet.
                HallsUse.StripRelic(p, false);   // реликвию через дверь не выносят
                // If no point is found, the branch is retried each tick until 30 seconds after
                // goAt, and then the move is dropped.
                if (landed is Vector3 at)
                {
                    Place(p, at);
                    goCheck = Time.time + 3f;         // проверим — на месте ли оказались
                    // goTries counts placements for this move, goWho keeps the target node for the
                    // check below, and goNode = -1 ends the waiting.
                    goTries++;
                    goWho = goNode;
                    goNode = -1;
                }
                else if (Time.time - goAt > 30f) goNode = -1;
            }
            // На месте ли оказались? Нет — ещё попытка, но не больше трёх.
            if (goWho >= 0 && Time.time > goCheck && !p.IsTeleporting())
            {
                // A retry happens only if the run is still in phase 1, the node is unchanged and
                // the player landed outside the room; any other outcome resets the counter.
                // Retries are allowed while goTries is 1 or 2, so a move gets at most three
                // placements.
                if (Phase == 1 && Node == goWho && !InRoom(p.transform.position) && goTries < 3)
                {
                    // Setting goAt nine seconds back means the eight-second wait has already
                    // passed, so the retry does not wait for the server. Strict landing is tried
                    // for one second, the loose fallback starts at ten, and 21 seconds remain
                    // before the 30-second give-up.
                    goNode = goWho; goAt = Time.time - 9f;
                }
                else goTries = 0;
                goWho = -1;
            }

            // Local hazard effects run last, on every tick the player is inside, whatever state
            // any landing is in.
            HallsHazardFx.Local(this, p, dt);
        }

        // ===================================================================
        // Страны и детали.
        // ===================================================================

        /// <summary>Детали комнаты: выходы, ящики, испытание, добыча и финал.</summary>
        void RoomProps(Transform root, int node, int phase)
        {
            // The trial comes from the node being built, while the kind comes from SetKind(). Each
            // Anchor call pairs a name with a fallback point used when the layout lacks that
            // anchor.
            Trial trial = CurrentTrialOf(node);
            HallsRooms.Kind kind = SetKind();
            Layout lay = LayoutOf(kind, trial);

            // Выход — у дальней стены, возврат — у входа.
            float z = HallsRooms.Size(kind).z;
            // The fallback exit point sits 1.2 units short of the room depth, for example z = 28.8
            // in a room 30 deep.
            Vector3 exit = lay.Anchor("exit", new Vector3(0, 0, z - 1.2f));
            Fit(Add(HallsProp.Make(this, root, PropKind.Exit, node, 0, exit,
                    lay.RotOf("exit").y, null, new Vector3(2.8f, 3.0f, 0.25f)),
                new Color(0.5f, 0.15f, 0.12f), 3f, 1.0f, 2f), lay.SizeOf("exit"));

            Vector3 entry = lay.Anchor("entry", new Vector3(0, 0, 1.6f));
            // When the layout gives the entry a size, the back door sits at z = 0; otherwise it
            // sits 0.2 behind the entry point, for example 1.4 for the 1.6 fallback. Its yaw is
            // 180 plus the entry yaw, so it faces the opposite way.
            Vector3 back = new Vector3(entry.x, entry.y, lay.SizeOf("entry").x > 0 ? 0 : entry.z - 0.2f);
            Fit(Add(HallsProp.Make(this, root, PropKind.Back, node, 0, back,
                    180f + lay.RotOf("entry").y, null, new Vector3(2.8f, 3.0f, 0.25f)),
                new Color(0.6f, 0.75f, 1f), 3f, 0.8f, 2f), lay.SizeOf("entry"));

            // Сколько ящиков — решает сервер.
            int boxes = Z.GetInt(R("brk", node), 0);
            // Boxes take anchors in list order, so 5 boxes with 3 anchors builds 3. Each box gets
            // yaw i * 47, and every third one (i = 0, 3, 6) lists CargoCrate as its second name;
            // the rest list barrell.
            var anch = lay.AnchorsOf("breakable");
            for (int i = 0; i < boxes && i < anch.Count; i++)
                Add(HallsProp.Make(this, root, PropKind.Breakable, node, i, anch[i],
                                   i * 47f, new[] { Breakable(i), i % 3 == 0 ? "CargoCrate" : "barrell" },
                                   new Vector3(0.9f, 1.1f, 0.9f)), default, 4f, 1f, 1.2f);

            // Испытание камеры.
            if (trial == Trial.Altars)
            {
                // AltarAnchors decides how many altars appear; each one is turned i * 63 degrees.
                var picks = AltarAnchors();
                for (int i = 0; i < picks.Count; i++)
                    Add(HallsProp.Make(this, root, PropKind.Altar, node, i, picks[i], i * 63f,
                                       new[] { "Vegvisir_placeofmystery_2", "Vegvisir_placeofmystery",
                                               "blackmarble_altar_crystal", "stone_pillar" },
                                       new Vector3(1.0f, 1.6f, 1.0f), 0.55f),
                        new Color(0.5f, 0.85f, 1f), 3f, 0.25f, 1.2f);
            }
            if (trial == Trial.Monolith)
                Add(HallsProp.Make(this, root, PropKind.Monolith, node, 0,
                                   lay.Anchor("monolith", new Vector3(0, 0, 20)), 0f,
                                   new[] { "highstone", "Vegvisir_placeofmystery_3", "stone_pillar" },
                                   new Vector3(2.0f, 4.0f, 2.0f)),
                    new Color(0.35f, 0.75f, 1f), 9f, 1.6f, 3f);
            if (trial == Trial.Blight)
            {
                var cores = CoreAnchors();
                for (int i = 0; i < cores.Count; i++)
                {
                    // One core per anchor from CoreAnchors. Each core gets a mist effect as a
                    // child, renamed mist when it is created, and a kit turned from the core
                    // toward the room's middle at half the Room depth. The kit is filtered by
                    // DoorBlocked with the Room kind and RoomAt origin.
                    var c = Add(HallsProp.Make(this, root, PropKind.Core, node, i, cores[i], 0f,
                                               new[] { "Vegvisir_placeofmystery_3", "stone_pillar" },
                                               new Vector3(1.2f, 2.0f, 1.2f), 0.6f),
                        new Color(0.75f, 0.35f, 1f), 7f, 1.8f, 1.5f);
                    // Туман вокруг ядра и обкладка, повёрнутая к середине зала.
                    var mist = Decor.Local("vfx_swamp_mist", c.transform, Vector3.zero, Quaternion.identity, Vector3.one * 0.5f);
                    if (mist) mist.name = "mist";
                    HallsKits.Place("halls-kit-mist", c.transform, Vector3.zero,
                                    HallsKits.Toward(cores[i], new Vector3(0, 0, HallsRooms.Size(HallsRooms.Kind.Room, lay).z * 0.5f)),
                                    null, 1f,
                                    wp => DoorBlocked(wp, HallsRooms.Kind.Room, lay, RoomAt));
                }
            }
            if (trial == Trial.Seals || trial == Trial.Rift)
            {
                var picks = lay.AnchorsOf("pillar");
                // Seals use three pillar anchors and Rift uses two, or fewer if the layout has
                // fewer.
                int cnt = trial == Trial.Seals ? 3 : 2;
                for (int i = 0; i < cnt && i < picks.Count; i++)
                    Add(HallsProp.Make(this, root, PropKind.Seal, node, i, picks[i], 0f,
                                       new[] { "=prop-seal-pillar", "stone_pillar" },
                                       new Vector3(1.0f, 2.6f, 1.0f)),
                        new Color(0.4f, 0.6f, 1f), 5f, 1.4f, 1.8f);
            }
            // Only the first three bowl anchors are used, each indexed by its position in that
            // list.
            if (trial == Trial.Bowls)
                foreach (var (a, i) in lay.AnchorsOf("bowl").Take(3).Select((a, i) => (a, i)))
                    Add(HallsProp.Make(this, root, PropKind.Bowl, node, i, a, 0f,
                                       new[] { "=prop-burial-bowl", "MountainKit_brazier" },
                                       new Vector3(1.0f, 1.1f, 1.0f)),
                        new Color(0.75f, 0.9f, 1f), 6f, 0.6f, 1.2f);
            if (trial == Trial.Hearths)
                foreach (var (a, i) in lay.AnchorsOf("brazier").Take(3).Select((a, i) => (a, i)))
                {
                    var b = Add(HallsProp.Make(this, root, PropKind.Brazier, node, i, a, 0f,
                                               new[] { "=prop-trial-brazier", "piece_brazierfloor01" },
                                               new Vector3(1.0f, 1.3f, 1.0f)),
                        new Color(1f, 0.6f, 0.25f), 8f, 2.2f, 1.4f);
                    b.Glow.enabled = false;   // горят по состоянию, а не с появления
                }

            // Костёр для разговора.
            if (trial == Trial.Talk)
                Add(HallsProp.Make(this, root, PropKind.Fire, node, 0,
                                   lay.Anchor("fire", new Vector3(0, 0, 15)), 0f,
                                   new[] { "bonfire", "fire_pit" }, new Vector3(1.6f, 0.6f, 1.6f)),
                    new Color(1f, 0.55f, 0.2f), 12f, 2.5f, 1.4f);
            if (trial == Trial.Embers)
            {
                // Embers adds no props here; it attaches a HallsLanes component to the room root
                // and sets its Run to this run.
                var l = root.gameObject.AddComponent<HallsLanes>();
                l.Run = this;
            }
            if (trial == Trial.Relic)
            {
                // The relic niche has fallback (-11.5, 0, 26.5) and a yaw of 90 degrees; the
                // pedestal's fallback is nine units in, facing straight ahead.
                Add(HallsProp.Make(this, root, PropKind.Niche, node, 0,
                                   lay.Anchor("relic-niche", new Vector3(-11.5f, 0, 26.5f)), 90f,
                                   new[] { "stone_pillar" }, new Vector3(1.0f, 1.5f, 1.0f), 0.6f),
                    new Color(0.9f, 0.8f, 1f), 3f, 1.2f, 1.6f);
                Add(HallsProp.Make(this, root, PropKind.Pedestal, node, 0,
                                   lay.Anchor("relic-pedestal", new Vector3(0, 0, 9)), 0f,
                                   new[] { "=prop-relic-pedestal", "blackmarble_altar_crystal", "stone_pillar" },
                                   new Vector3(0.9f, 0.6f, 0.9f)),
                    new Color(1f, 0.85f, 0.5f), 4f, 1.0f, 1.4f);
            }

            // Свойства узла.
            SuiteProps(root, node, lay, phase);

            // Ловушки — только в первой фазе.
            if (phase == 1) HazardProps(root, node, lay);

            // Добыча — вне первой фазы.
            if (phase != 1 && trial != Trial.Boss) SourceProps(root, node, lay, treasury: false);

            // Финал: добыча, хранилище и алтарь.
            if (phase != 1 && trial == Trial.Boss)
            {
                // After phase 1, boss rooms get the usual loot, then vault props added with a null
                // colour, then the shrine.
                SourceProps(root, node, lay, treasury: false);
                HallsVault.Props(this, root, node, lay, p => Add(p, null, 4f, 1f, 1.2f));
                // The shrine's index is RunFloor(node), not a running count like the other props.
                var shrine = Add(HallsProp.Make(this, root, PropKind.Shrine, node, RunFloor(node),
                    lay.Anchor("boss", new Vector3(0, 0, 20)),
                    180f, new[] { "blackmarble_altar_crystal", "Vegvisir_placeofmystery_2" }, new Vector3(2.2f, 1.8f, 2.2f), 1.4f), new Color(1f, 0.85f, 0.5f), 10f, 3f, 2.2f);
                // Four 2x2 floor tiles are set at the shrine's corners, half a unit below it, and
                // each is gutted. The floor-specific altar kit is tried next; only if
                // HallsKits.Place returns null are braziers added at x = ±2.2, using
                // CastleKit_brazier or, if that yields nothing, Brazier.
                foreach (var c in new[] { new Vector3(-1, -0.5f, -1), new Vector3(1, -0.5f, -1),
                                          new Vector3(-1, -0.5f, 1), new Vector3(1, -0.5f, 1) })
                    if (Decor.Local("stone_floor_2x2", shrine.transform, c) is var fl && fl) HallsProp.Gut(fl);
                // Обкладка алтаря; без неё — пара жаровен по бокам.
                if (HallsKits.Place(HallsKits.Floor("altar", RunFloor(node)), shrine.transform, Vector3.zero, Quaternion.identity,
                                    null, 1f, wp => DoorBlocked(wp, HallsRooms.Kind.Boss, lay, RoomAt)) == null)
                foreach (var bx in new[] { -2.2f, 2.2f })
                    if ((Decor.Local("CastleKit_brazier", shrine.transform, new Vector3(bx, 0, 0.4f))
                        ?? Decor.Local("Brazier", shrine.transform, new Vector3(bx, 0, 0.4f))) is var br && br)
                        HallsProp.Gut(br);
            }
        }

        /// <summary>Добыча комнаты: сундуки, стойки, жилы, в сокровищнице — ещё и ящики.</summary>
        void SourceProps(Transform root, int node, Layout l, bool treasury)
        {
            // Chest, rack and vein counts come from the per-node keys ch, rk and vn. A missing key
            // gives 0 or an empty string, and each count is capped by its anchors.
            string[] look = ChestLook();
            int n = Z.GetInt(R("ch", node), 0);
            var picks = l.AnchorsOf("chest");
            for (int i = 0; i < n && i < picks.Count; i++)
            {
                // Anchors with negative x get yaw 90 and the others -90, so pieces on the two
                // sides face opposite ways across the room.
                Add(HallsProp.Make(this, root, PropKind.Chest, node, i, picks[i],
                                   picks[i].x < 0 ? 90f : -90f, look,
                                   new Vector3(1.4f, 1f, 1f)),
                    new Color(1f, 0.8f, 0.45f), 2.5f, 0.8f, 1f);
            }

            // Стойки с добычей.
            var rack = HallsLoot.Racks(Z.GetString(R("rk", node), ""));
            // Rack entries come from parsing the rk string with HallsLoot.Racks; each rack that is
            // built is dressed with the entry at the same index.
            var racks = l.AnchorsOf("rack");
            for (int i = 0; i < rack.Count && i < racks.Count; i++)
                HallsLoot.DressRack(Add(HallsProp.Make(this, root, PropKind.Rack, node, i, racks[i],
                                                       racks[i].x < 0 ? 90f : -90f,
                                                       new[] { "=prop-item-rack", "Pickable_SurtlingCoreStand" },
                                                       new Vector3(0.6f, 1.4f, 0.6f)),
                    new Color(1f, 0.6f, 0.3f), 2f, 0.6f, 1.3f), rack[i]);

            int n2 = Z.GetInt(R("vn", node), 0);
            var v = l.AnchorsOf("vein");
            // Veins turn i * 70 degrees, and their first look depends on Level.
            for (int i = 0; i < n2 && i < v.Count; i++)
                Add(HallsProp.Make(this, root, PropKind.Vein, node, i, v[i], i * 70f,
                                   new[] { HallsLoot.VeinLook(Level), "Rock4" },
                                   new Vector3(1.6f, 1.4f, 1.6f), 0.7f), default, 4f, 1f, 1.2f);

            // Only the treasury adds breakables here, using the same brk count and breakable
            // anchors as RoomProps.
            if (treasury)
            {
                int boxes = Z.GetInt(R("brk", node), 0);
                var anch = l.AnchorsOf("breakable");
                for (int i = 0; i < boxes && i < anch.Count; i++)
                    Add(HallsProp.Make(this, root, PropKind.Breakable, node, i, anch[i],
                                       i * 47f, new[] { Breakable(i), i % 3 == 0 ? "CargoCrate" : "barrell" },
                                       new Vector3(0.9f, 1.1f, 0.9f)), default, 4f, 1f, 1.2f);
            }
        }

        /// <summary>
        /// The index wraps by modulo, so with an array of length n, index n + 1 picks entry 1.
        /// </summary>
        static string Breakable(int i) => breakables[i % breakables.Length];

        /// <summary>
        /// Each listed theme maps to one treasure-chest name, with piece_chest_wood second; any
        /// other theme falls back to TreasureChest_mountains.
        /// </summary>
        string[] ChestLook() => Theme switch
        {
            Theme.Meadows => new[] { "TreasureChest_meadows", "piece_chest_wood" },
            Theme.Forest => new[] { "TreasureChest_forestcrypt", "piece_chest_wood" },
            Theme.Swamp => new[] { "TreasureChest_sunkencrypt", "piece_chest_wood" },
            Theme.Mountain => new[] { "TreasureChest_mountaincave", "piece_chest_wood" },
            Theme.Plains => new[] { "TreasureChest_plains_stone", "piece_chest_wood" },
            Theme.Mist => new[] { "TreasureChest_dvergrtown", "piece_chest_wood" },
            Theme.Ash => new[] { "TreasureChest_charredfortress", "piece_chest_wood" },
            _ => new[] { "TreasureChest_mountains", "piece_chest_wood" }
        };

        // ===================================================================
        // Страны и детали.
        // ===================================================================
        void TearDown(bool all)
        {
            // Unity's bool test skips objects that are null or already destroyed. Afterwards every
            // reference is nulled, the cached keys are cleared and props is emptied, so a later
            // build starts from nothing.
            foreach (var o in new[] { roomSet, roomProps, treasurySet, treasuryProps,
                                      lobbyProps, startProps,
                                      startSet, lobbySet, env, slot })
                if (o) Destroy(o);
            slot = null;
            roomSet = roomProps = treasurySet = treasuryProps = lobbyProps = startProps =
                startSet = lobbySet = env = null;
            roomKey = lobbyKey = roomPropsKey = treasuryKey = null;
            props.Clear();
            // HallsHazardFx is told to forget this run, so its state does not outlive the
            // torn-down sets.
            HallsHazardFx.Forget(this);
        }

        // Интерьер одной из пещер мира, растянутый под Чертоги; ищем по локациям мира.
        internal static GameObject Interior(Vector3 centre)
        {
            // Returns null while the zone system does not exist. Locations are scanned in the
            // order of the five names, so Crypt2 wins whenever its interior can be loaded.
            var zs = ZoneSystem.instance;
            if (zs == null) return null;
            foreach (var pre in new[] { "Crypt2", "Crypt3", "Crypt4", "MountainCave02",
                                        "SunkenCrypt4" })
                foreach (var zl in zs.m_locations)
                {
                    if (zl == null || zl.m_prefabName != pre) continue;
                    // An error on one location is logged as a warning and the scan moves on to the
                    // next location.
                    try
                    {
                        // The location prefab is loaded on demand; a location with no Location
                        // component or no interior prefab is skipped.
                        if (zl.m_prefab.Asset == null) zl.m_prefab.Load();
                        var loc = zl.m_prefab.Asset ? zl.m_prefab.Asset.GetComponent<Location>() : null;
                        if (loc == null || loc.m_interiorPrefab == null) continue;
                        var go = UnityEngine.Object.Instantiate(loc.m_interiorPrefab, centre, Quaternion.identity);
                        go.name = "PT_HallsInterior";
                        // A scale of 280 x 240 x 280 stretches the cave interior; an EnvZone with
                        // no environment set is given Crypt.
                        go.transform.localScale = new Vector3(280f, 240f, 280f);
                        var ez = go.GetComponent<EnvZone>();
                        if (ez != null && string.IsNullOrEmpty(ez.m_environment)) ez.m_environment = "Crypt";
                        return go;
                    }
                    catch (Exception e) { Plugin.Log?.LogWarning("[Чертоги] среда интерьера: " + e.Message); }
                }
            // Reached only when no listed location has a usable interior.
            return null;
        }

        // Место для входящего: у входа, в безопасной точке, глубже, в середине зала;
        // у рейда — ещё и перед боссом.
        Vector3? Landing(Layout lay) =>
            LandingAt(RoomAt, new[] { lay.Anchor("entry", new Vector3(0, 0, 1.6f)) + Vector3.forward * 1.2f,
                                      lay.Anchor("safe", new Vector3(0, 0, 3)),
                                      lay.Anchor("entry", new Vector3(0, 0, 1.6f)) + Vector3.forward * 4f,
                                      new Vector3(0, 0, HallsRooms.Size(SetKind(), lay).z * 0.5f) }
                      .Concat(lay.Anchors.ContainsKey("boss")
                          ? new[] { lay.Anchor("boss", new Vector3(0, 0, 20)) + Vector3.back * 6f }
                          : Array.Empty<Vector3>()));

        // Попытки — относительно точки страны: пол под ногами и свободно над головой.
        // loose — если так не вышло, любая твердь ниже, а нет и её — сама точка.
        internal Vector3? LandingAt(Vector3 origin, IEnumerable<Vector3> tries) =>
            LandingAt(origin, tries, false);

        /// <summary>
        /// Makes up to three passes over the same tries, so the enumerable is copied to a list
        /// once. Pass one casts down from 3 units above each try for 6 units against floor layers.
        /// It accepts a hit only if 1.8 units above it, starting 0.2 up, are clear, and returns a
        /// point 0.3 above the hit. For a try at y = 10, floor is found between y = 13 and y = 7.
        /// </summary>
        internal Vector3? LandingAt(Vector3 origin, IEnumerable<Vector3> tries, bool loose)
        {
            // floorMask starts at -1 and is computed on first use, then reused.
            if (floorMask == -1)
                floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            var list = tries.ToList();
            foreach (var local in list)
            {
                Vector3 w = World(origin, local);
                if (Physics.Raycast(w + Vector3.up * 3f, Vector3.down, out var hit, 6f, floorMask, QueryTriggerInteraction.Ignore))
                    if (!Physics.Raycast(hit.point + Vector3.up * 0.2f, Vector3.up, 1.8f, floorMask, QueryTriggerInteraction.Ignore))
                        return hit.point + Vector3.up * 0.3f;
            }
            // Strict calls end here, which is why Landing and SafePlace can return null.
            if (!loose) return null;
            // The loose mask covers every layer except characters, items, water, triggers, effects
            // and similar. Rays start 6 units up and run 18, reaching 12 below the try, with no
            // headroom check.
            int climb = ~LayerMask.GetMask("character", "character_trigger", "character_net",
                "character_ghost", "item", "Water", "WaterVolume", "UI", "Ignore Raycast",
                "viewblock", "pathblocker", "weapon", "projectile", "hitbox", "smoke", "ghost",
                "blocker", "effect");
            foreach (var local in list)
            {
                Vector3 w = World(origin, local);
                if (Physics.Raycast(w + Vector3.up * 6f, Vector3.down, out var hit, 18f, climb, QueryTriggerInteraction.Ignore))
                    return hit.point + Vector3.up * 0.3f;
            }
            // As a last resort, the first try itself is used half a unit up and logged once; an
            // empty list returns null.
            if (list.Count > 0)
            {
                Vector3 w = World(origin, list[0]);
                LogOnce.Say("[Чертоги]", $"нет пола под точками входа у {Local(w):0} - ставим на саму точку", true);
                return w + Vector3.up * 0.5f;
            }
            return null;
        }

        // ===================================================================
        // Зона снаружи и тона внутри.
        // ===================================================================
        public string KindHere(Vector3 p)
        {
            // The result is fed to HallsAtmosphere.Apply. Lobby checks come first, then the
            // treasury, then the current room, whose trial picks blight, monolith or boss; every
            // other point, including one outside any set, counts as room.
            if (InStartLobby(p) || InLobby(p)) return "lobby";
            if (InTreasury(p)) return "treasury";
            if (Node >= 0 && InRoom(p)) return CurrentTrial switch
            {
                Trial.Blight => "blight",
                Trial.Monolith => "monolith",
                Trial.Boss => "boss",
                _ => "room"
            };
            return "room";
        }

        // ===================================================================
        // Безопасное место — на случай гибели или разрыва.
        // ===================================================================
        internal Vector3? SafePlace(Player me)
        {
            // mine is true only for players whose ID is still in Living.
            long id = me.GetPlayerID();
            bool mine = Living.Contains(id);
            // A living player in phase 1 with a ready room lands at the room's points; in phase 3
            // with a built treasury, at its entry or two units before the portal. If those probes
            // find no floor, the code falls through.
            if (mine && Phase == 1 && roomReady)
                if (Landing(LayoutOf(SetKind(), CurrentTrial)) is Vector3 p) return p;
            // В сокровищнице — туда же.
            if (mine && Phase == 3 && treasurySet != null)
            {
                Layout tl = LayoutOf(HallsRooms.Kind.Treasury, Trial.Treasury);
                if (LandingAt(TreasuryAt, new[] {
                        tl.Anchor("entry", new Vector3(0, 0, 1.6f)) + Vector3.forward * 1.2f,
                        tl.Anchor("portal", new Vector3(0, 0, 10)) + Vector3.back * 2f }) is Vector3 tp) return tp;
            }
            // Before the run starts (Status 0), or for players not in Living, the start area is
            // used; otherwise the lobby. The tries are the player spawn, the safe anchor and two
            // units before the book, and strict probing means null is possible.
            bool start = Status == 0 || !mine;
            Layout lay = start ? StartLayout : LayoutOf(HallsRooms.Kind.Lobby, Trial.Watch);
            return LandingAt(start ? StartAt : LobbyAt,
                             new[] { lay.Anchor("spawn-player", new Vector3(0, 0, 2.4f)),
                                     lay.Anchor("safe", new Vector3(0, 0, 4)),
                                     lay.Anchor("book", new Vector3(0, 0, 7)) + Vector3.back * 2f });
        }

        /// <summary>
        /// Lane k sits at depth * (0.25 + 0.16k); for depth 30, lanes 0, 1 and 2 fall at 7.5, 12.3
        /// and 17.1.
        /// </summary>
        internal static float LaneZ(int k, float depth) => depth * (0.25f + 0.16f * k);
    }
}
