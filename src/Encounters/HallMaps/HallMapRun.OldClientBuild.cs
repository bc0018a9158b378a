/*
 * Builds, maintains and tears down the client-side scenery of a hall map run: a lobby with its
 * props, then a grid of cells, seams and an optional arena built over several frames. ClientTick
 * drives all of it each frame. It tears everything down when the local player leaves the region
 * around Root. Otherwise it makes sure the interior zone and lobby exist and rebuilds the grid
 * whenever the wanted run key changes. On timers it toggles cell visibility and lights, particles
 * and audio by distance and grid adjacency. DestroyGrid clears only grid state and keeps lobby
 * props, while TearDown clears everything, including shop stall entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    public partial class HallMapRun : MonoBehaviour
    {
        /// <summary>
        /// Releases everything this run built on the client, so the next ClientTick inside the
        /// region rebuilds it all. Coroutines are stopped first so a BuildGrid in progress cannot
        /// keep adding cells.
        /// </summary>
        private void TearDown()
        {
            StopAllCoroutines();
            // Removes stall entries for destroyed merchants, whose keys compare equal to null once
            // destroyed, and for any transform under slotGo. ToList copies the keys so the
            // dictionary is not modified while it is being enumerated.
            foreach (Transform t in HallMapShop.Stalls.Keys.Where(t => t == null || (slotGo != null && t.IsChildOf(slotGo.transform))).ToList())
            {
                HallMapShop.Stalls.Remove(t);
            }
            // arenaGo is parented under gridRoot, so destroying gridRoot takes it along. The
            // remaining references are only cleared below.
            foreach (GameObject g in new[] { gridRoot, lobbySet, lobbyProps, env, slotGo })
            {
                if (g != null) Destroy(g);
            }
            gridRoot = lobbySet = lobbyProps = env = slotGo = arenaGo = arenaProps = null;
            envZone = null;
            cellGos.Clear();
            cellProps.Clear();
            props.Clear();
            cellFx.Clear();
            // An empty gridFor means no grid is held. The next ClientTick that wants a grid then
            // sees a different key and starts a build.
            gridFor = "";
            arenaKey = null;
            gridCells = 0;
            gridBuilt = false;
        }

        /// <summary>
        /// Drops the grid, the arena and their bookkeeping, but leaves the lobby, environment and
        /// slot in place. ClientTick calls it before every rebuild.
        /// </summary>
        private void DestroyGrid()
        {
            StopAllCoroutines();
            if (gridRoot != null) Destroy(gridRoot);
            gridRoot = arenaGo = arenaProps = null;
            cellGos.Clear();
            cellProps.Clear();
            cellFx.Clear();
            arenaKey = null;
            gridCells = 0;
            gridBuilt = false;
            // Props of destroyed cells are null and are removed, as are props of any other kind.
            // The book, lobby portal, world exit, merchant and lobby altar are kept because the
            // lobby builds them under lobbyProps, which outlives the grid.
            props.RemoveAll(p => p == null || (p.Kind != HmKind.Book && p.Kind != HmKind.Portal && p.Kind != HmKind.WorldExit
                && p.Kind != HmKind.Merchant && !p.LobbyAltar));
        }

        /// <summary>
        /// Per-frame client driver. It does nothing on a headless instance or when there is no
        /// local player.
        /// </summary>
        private void ClientTick(float dt)
        {
            if (Headless) return;
            Player me = Player.m_localPlayer;
            if (me == null) return;
            Vector3 mine = me.transform.position;
            // The player counts as present only above height 3000, within 200 of Root's height,
            // and with HallsRooms.Flat under 700 from a point 115 along z from Root. Example: y
            // 3150 with Root.y 3000 differs by 150 and passes the height tests. Outside this
            // region the run is torn down, and the slotGo check keeps it from repeating every
            // frame.
            if (!(mine.y > 3000f && Mathf.Abs(mine.y - Root.y) < 200f
                && HallsRooms.Flat(mine, Root + new Vector3(0f, 0f, 115f)) < 700f))
            {
                if (slotGo != null) TearDown();
                return;
            }

            if (env == null)
            {
                // The interior zone is scaled to 680 by 240 by 540 around the same point used by
                // the presence test. Its EnvZone is cached for the atmosphere pass below.
                env = HallsRun.Interior(Root + new Vector3(0f, 0f, 115f));
                if (env != null)
                {
                    env.name = "PT_HMapInterior";
                    env.transform.localScale = new Vector3(680f, 240f, 540f);
                    envZone = env.GetComponent<EnvZone>();
                }
            }
            if (lobbySet == null) BuildLobby();
            DropKept(mine);
            // The key joins RunId and Seq, so a new run or a new sequence forces a rebuild. When
            // WantGrid is false the key is empty: the grid is destroyed and nothing new starts.
            string want = WantGrid ? RunId + ":" + Seq : "";
            if (want != gridFor)
            {
                DestroyGrid();
                gridFor = want;
                if (want.Length > 0)
                {
                    StartCoroutine(BuildGrid());
                }
            }
            // Visibility and effect culling run every 0.5 seconds and cell refresh every 0.4
            // seconds, and both only while a grid root exists.
            if (gridRoot != null && Time.time >= nextCull)
            {
                nextCull = Time.time + 0.5f;
                Cull(mine);
                CullFx(mine);
                VeilPass();
            }
            if (gridRoot != null && Time.time >= nextProps)
            {
                nextProps = Time.time + 0.4f;
                RefreshCells();
            }
            // Destroyed props are purged before Refresh is called on each remaining one.
            props.RemoveAll(p => p == null);
            AltarTick(me);
            foreach (HallMapProp p in props) p.Refresh();
            // During Finishing, a player still in the grid is sent to the lobby once. The
            // move.HasValue test stops the effect and move from being reissued every frame while a
            // move is pending, and dead or teleporting players are left alone.
            if (Finishing && !move.HasValue && !me.IsDead() && !me.IsTeleporting() && InGrid(mine))
            {
                Fx("vfx_odin_despawn", mine);
                MoveTo(Dest.Lobby);
            }
            MoveTick(me);
            MineTick(me);
            KeepOut(me);
            BringFollowers(me);
            if (Inside(mine))
            {
                lastInside = Time.time;
                lastRun = this;
                // An exception in the atmosphere pass is logged once instead of aborting the rest
                // of the tick.
                try
                {
                    HallMapAtmo.Apply(this, envZone, mine);
                }
                catch (Exception e)
                {
                    LogOnce.Say("[Чертоги/карты]", "атмосфера: " + e.Message, true);
                }
            }
        }

        /// <summary>
        /// Runs at most once a second. It remembers a woken altar for this player and gate, and
        /// builds the lobby altar the first time Woke reports true while lobby props exist.
        /// </summary>
        private void AltarTick(Player me)
        {
            if (Time.time < nextAltar) return;
            nextAltar = Time.time + 1f;
            if (AltarWoke(me.GetPlayerID())) HallMapAltars.Remember(me, GateId);
            if (lobbyAltar == null && lobbyProps != null
                && HallMapAltars.Woke(me, GateId)) BuildLobbyAltar();
        }

        /// <summary>
        /// Uses the "altar" anchor when the layout has one, with its rotation or 270 degrees.
        /// Otherwise it mirrors the book anchor across x and turns to face the other way. Example:
        /// book at the default (-6, 0, -26) with no rotation gives the altar (6, 0, -26) and yaw 90
        /// + 180 = 270.
        /// </summary>
        private void BuildLobbyAltar()
        {
            Layout l = LobbyLayout(Theme);
            Vector3 at;
            float yaw;
            if (l.Anchors.ContainsKey("altar"))
            {
                at = l.Anchor("altar", Vector3.zero);
                yaw = l.AnchorRots.ContainsKey("altar") ? l.RotOf("altar", 0).y : 270f;
            }
            else
            {
                Vector3 book = l.Anchor("book", new Vector3(-6f, 0f, -26f));
                at = new Vector3(-book.x, 0f, book.z);
                yaw = (l.AnchorRots.ContainsKey("book") ? l.RotOf("book", 0).y : 90f) + 180f;
            }
            lobbyAltar = HallMapProp.Make(this, lobbyProps.transform, HmKind.Altar, -1, 0, at, yaw,
                new[] { "blackmarble_altar_crystal", "Vegvisir_placeofmystery_2" },
                new Vector3(1.6f, 1.3f, 1.6f), 1f).Light(new Color(1f, 0.85f, 0.5f), 6f, 1f, 1.6f);
            // Added to props so the per-frame Refresh loop includes it.
            props.Add(lobbyAltar);
        }

        internal HallMapProp LobbyAltarForTest { get { return lobbyAltar; } }

        /// <summary>
        /// Builds the lobby on demand outside the tick and logs a failure once. It then calls
        /// Physics.SyncTransforms so physics queries in the same frame see the new colliders.
        /// </summary>
        internal void EnsureLobby()
        {
            try
            {
                if (lobbySet == null && !Headless) BuildLobby();
            }
            catch (Exception e)
            {
                LogOnce.Say("[Чертоги/карты]", "лобби: " + e.Message, true);
            }
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Each lobby prop falls back to a default position and yaw when its anchor is absent. The
        /// Yaw helper returns the anchor rotation's y, or the given fallback.
        /// </summary>
        private void BuildLobby()
        {
            Layout l = LobbyLayout(Theme);
            Func<string, float, float> Yaw = (f, t) => l.AnchorRots.ContainsKey(f) ? l.RotOf(f, 0).y : t;
            lobbySet = new GameObject("PT_HMapLobby");
            lobbySet.transform.SetParent(Slot, false);
            lobbySet.transform.localPosition = HallMapPlan.Lobby;
            HallMapBuilder.BuildNow(l, lobbySet.transform, default(CellCtx), Theme);
            HallMapAtmo.Dress(lobbySet.transform, HallMapLayouts.Atmo(l, Theme),
                new Vector3(46f, HallMapLayouts.Ceiling(l, 12f), 36f),
                new Vector3(0f, 0f, -25f), 0.45f);

            lobbyProps = new GameObject("PT_HMapLobbyProps");
            lobbyProps.transform.SetParent(lobbySet.transform, false);
            Transform lp = lobbyProps.transform;
            // The book stands at the "book" anchor or (-6, 0, -26), facing 90 degrees by default.
            props.Add(HallMapProp.Make(this, lp, HmKind.Book, -1, 0,
                    l.Anchor("book", new Vector3(-6f, 0f, -26f)), Yaw("book", 90f),
                    new[] { "=prop-oath-lectern", "blackmarble_altar_crystal", "stone_pillar" },
                    new Vector3(1f, 1.3f, 1f), 1f)
                .Light(new Color(1f, 0.8f, 0.5f), 4f, 1.2f, 1.6f));
            // The merchant prefers a "merchant" anchor, then "keeper", then (8, 0, -30). Its yaw
            // is read from whichever anchor name supplied the position.
            HallMapProp merch = HallMapProp.Make(this, lp, HmKind.Merchant, -1, 0,
                    l.Anchors.ContainsKey("merchant")
                        ? l.Anchor("merchant", Vector3.zero)
                        : l.Anchor("keeper", new Vector3(8f, 0f, -30f)),
                    Yaw(l.Anchors.ContainsKey("merchant") ? "merchant" : "keeper", 270f),
                    new[] { "Haldor" }, new Vector3(1f, 2f, 1f), 1f)
                .Light(new Color(0.75f, 0.85f, 1f), 3.5f, 0.8f, 2.2f);
            merch.Body = KeeperModel.On(merch.transform, merch.Body);
            props.Add(merch);
            // Registers the merchant as a stall for this gate, keyed by its transform. TearDown
            // removes the entry when the merchant is destroyed.
            HallMapShop.Stalls[merch.transform] = GateId;
            string exit = l.Anchors.ContainsKey("exit") ? "exit" : "portal";
            props.Add(HallMapProp.Make(this, lp, HmKind.WorldExit, -1, 0,
                    l.Anchor(exit, new Vector3(0f, 0f, -41.5f)), Yaw(exit, 0f),
                    new[] { "portal_wood" }, new Vector3(2.4f, 3.2f, 0.6f), 1f)
                .Light(new Color(0.6f, 0.9f, 0.4f), 5f, 1.2f, 1.6f));

            // A layout with a gate gets a solid gate object. It has a collider and a HallMapGate,
            // and parts are moved so they sit relative to the gate position. A layout without one
            // gets its doors sealed and a portal placed by the back door.
            var tall = HallMapLayouts.Gate(l);
            if (tall != null)
            {
                GameObject gg = new GameObject("PT_HMapGate");
                gg.transform.SetParent(lobbySet.transform, false);
                gg.transform.localPosition = tall.Value.Pos;
                foreach (Layout.Part p in l.Parts)
                {
                    // Tags can hold several '+'-separated labels, so a tag such as "arch+gate"
                    // also counts as a gate part.
                    if (p.Tag == null || !p.Tag.Split('+').Contains("gate")) continue;
                    HallMapBuilder.Make(new Layout.Part
                    {
                        Prefab = p.Prefab, Pos = p.Pos - tall.Value.Pos, Rot = p.Rot, Scale = p.Scale
                    }, gg.transform, Theme, false);
                }
                // A gate size with x of 0.5 or less falls back to 8 by 9.5 by 0.6. The collider
                // depth is kept at least 0.4.
                Vector3 gs = tall.Value.Size.x > 0.5f ? tall.Value.Size : new Vector3(8f, 9.5f, 0.6f);
                BoxCollider area = gg.AddComponent<BoxCollider>();
                area.size = new Vector3(gs.x, gs.y, Mathf.Max(0.4f, gs.z));
                gg.layer = HallMapBuilder.SolidLayer;
                HallMapGate hg = gg.AddComponent<HallMapGate>();
                hg.Run = this;
                hg.Height = gs.y + 0.3f;
                hg.Size = gs;
            }
            else
            {
                // Seals every door anchor and tracks the one with the largest z as the back door.
                List<Layout.AnchorRow> dr = l.AnchorsWhere("door");
                int back = -1;
                float back_z = float.MinValue;
                for (int i = 0; i < dr.Count; i++)
                {
                    Shut(lobbySet.transform, l, i, dr[i].Pos, dr[i].Rot.y, dr[i].Size);
                    if (dr[i].Pos.z > back_z)
                    {
                        back_z = dr[i].Pos.z;
                        back = i;
                    }
                }
                Vector3 port;
                float portYaw;
                if (back >= 0)
                {
                    Layout.AnchorRow dor = dr[back];
                    // The portal stands 1.4 units along the door's rotated back direction and
                    // faces the opposite way. Example: a door at (0, 0, 20) with yaw 0 gives
                    // outDir (0, 0, -1), a portal at (0, 0, 18.6) and yaw 180.
                    Vector3 outDir = Quaternion.Euler(0f, dor.Rot.y, 0f) * Vector3.back;
                    port = dor.Pos + outDir * 1.4f;
                    portYaw = dor.Rot.y + 180f;
                }
                else
                {
                    port = new Vector3(0f, 0f, -8f);
                    portYaw = 180f;
                }
                props.Add(HallMapProp.Make(this, lp, HmKind.Portal, -1, 0,
                        port, portYaw, new[] { "portal_wood" }, new Vector3(2.6f, 3.2f, 0.6f), 1f)
                    .Light(new Color(0.55f, 0.85f, 1f), 7f, 1.4f, 1.8f));
            }
            // Lights are tamed once, after all lobby props exist, so every lobby light is covered.
            HallsLight.Tame(lobbySet.transform);
        }

        /// <summary>
        /// Seals door i with the parts tagged "shut" plus its index. Only when none of them spawns
        /// does it build a plain block wall with a matching collider. Example: size zero gives
        /// width 2.6 and height 3, so the block and collider are 2.7 by 3.05 by 0.5, centred 1.5 up
        /// so the wall rests on the anchor.
        /// </summary>
        private static void Shut(Transform root, Layout l, int i, Vector3 at, float yaw, Vector3 size)
        {
            string tag = "shut" + i;
            int alive = 0;
            foreach (Layout.Part p in l.Parts)
            {
                if (p.Tag != tag) continue;
                GameObject d = Decor.Local(p.Prefab, root, p.Pos, Quaternion.Euler(p.Rot), p.Scale);
                if (d != null)
                {
                    HallsProp.Gut(d);
                    alive++;
                }
            }
            if (alive > 0) return;
            float width = size.x > 0.5f ? size.x : 2.6f;
            float height = size.y > 1.5f ? size.y : 3f;
            GameObject wall = new GameObject("PT_HMapSealed" + i);
            wall.transform.SetParent(root, false);
            wall.transform.localPosition = at;
            wall.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            HallsProp.Block(wall.transform, new Vector3(width + 0.1f, height + 0.05f, 0.5f),
                new Color(0.16f, 0.15f, 0.14f, 1f));
            BoxCollider b = wall.AddComponent<BoxCollider>();
            b.size = new Vector3(width + 0.1f, height + 0.05f, 0.5f);
            b.center = new Vector3(0f, height / 2f, 0f);
        }

        /// <summary>
        /// Coroutine that builds the grid within a per-frame time budget, read from hmap.build-ms
        /// and clamped to 1 to 50 ms. Callbacks add up part counts and milliseconds for the
        /// statistics at the end.
        /// </summary>
        private IEnumerator BuildGrid()
        {
            HallMapPlan pl = Plan;
            if (pl == null) yield break;
            gridRoot = new GameObject("PT_HMapGrid");
            gridRoot.transform.SetParent(Slot, false);
            float budget = Mathf.Clamp(K("hmap.build-ms"), 1f, 50f);
            int parts = 0;
            double work = 0.0;
            int frame0 = Time.frameCount;
            Stopwatch wall = Stopwatch.StartNew();
            Player me = Player.m_localPlayer;
            Vector3 from = me != null ? Local(me.transform.position) : Vector3.zero;
            // Cells are built in order of HallsRooms.Flat from the player's local position, or
            // from the origin without a player, so nearby rooms appear first.
            foreach (PlacedCell cell in pl.Cells.OrderBy(c => HallsRooms.Flat(c.At, from)))
            {
                // After each yield the root may have been cleared by DestroyGrid or TearDown, and
                // the build then stops.
                if (gridRoot == null) yield break;
                GameObject go = new GameObject("PT_HMapCell " + cell.C + "," + cell.R);
                go.transform.SetParent(gridRoot.transform, false);
                go.transform.localPosition = cell.At;
                // Cell objects are keyed by cell index. Cull, CullFx, CellLights and seam
                // parenting all look them up there.
                cellGos[cell.Index] = go;
                Layout l = HallMapLayouts.CellOf(cell);
                yield return HallMapBuilder.BuildSpread(l, go.transform, cell.Ctx, cell.Biome, budget,
                    (n, ms) => { parts += n; work += ms; });
                Stopwatch dress = Stopwatch.StartNew();
                CellAtmo at = HallMapLayouts.Atmo(l, cell.Biome);
                HallMapAtmo.Dress(go.transform, at,
                    new Vector3(30f, HallMapLayouts.Ceiling(l, 9.5f), 30f), Vector3.zero, 0.8f);
                HallMapAtmo.Sky(go.transform, cell.Biome, at,
                    HallMapLayouts.Ceiling(l, 9.5f) + 2f, new Vector2(39.6f, 39.6f));
                if (cell.Biome == Theme.Ash || at.Particles.Contains("embers"))
                    HallMapAtmo.Embers(go.transform, l, cell.Ctx, 16);
                HallsLight.Tame(go.transform);
                // Settle gets the shadow setting rounded to an integer, and batching is on when
                // hmap.batch is at least 0.5. Dressing time is added to work.
                HallMapBuilder.Settle(go, Mathf.RoundToInt(K("hmap.shadows")), K("hmap.batch") >= 0.5f);
                work += dress.Elapsed.TotalMilliseconds;
                gridCells++;
            }
            // Each seam is built in one go with BuildNow, and a null layout skips it. It is then
            // reparented to cell A's object, keeping its world position, so it culls together with
            // that cell.
            foreach (PlacedSeam sv in pl.Seams)
            {
                if (gridRoot == null) yield break;
                Layout sl = HallMapLayouts.Seam(sv.A, sv.B);
                if (sl == null) continue;
                GameObject sg = new GameObject("PT_HMapSeam " + sv.CellA + "-" + sv.CellB);
                sg.transform.SetParent(gridRoot.transform, false);
                sg.transform.localPosition = sv.At;
                sg.transform.localRotation = Quaternion.Euler(0f, sv.Yaw, 0f);
                Stopwatch b = Stopwatch.StartNew();
                parts += HallMapBuilder.BuildNow(sl, sg.transform, default(CellCtx), sv.A);
                work += b.Elapsed.TotalMilliseconds;
                if (cellGos.TryGetValue(sv.CellA, out GameObject host)) sg.transform.SetParent(host.transform, true);
            }
            // The arena is spread over frames like a cell, as an open room with Open set to 4.
            if (pl.HasArena)
            {
                Layout al = HallMapLayouts.Arena(pl.ArenaBiome);
                arenaGo = new GameObject("PT_HMapArena");
                arenaGo.transform.SetParent(gridRoot.transform, false);
                arenaGo.transform.localPosition = pl.ArenaAt;
                yield return HallMapBuilder.BuildSpread(al, arenaGo.transform,
                    new CellCtx { Open = 4, Room = true }, pl.ArenaBiome, budget,
                    (n, ms) => { parts += n; work += ms; });
                CellAtmo aa = HallMapLayouts.Atmo(al, pl.ArenaBiome);
                float aceil = HallMapLayouts.Ceiling(al, 22f);
                HallMapAtmo.Dress(arenaGo.transform, aa,
                    new Vector3(60f, aceil, 66f), new Vector3(0f, 0f, 37f), 1.1f);
                HallMapAtmo.ArenaLights(arenaGo.transform, aa, al, aceil);
                HallsLight.Tame(arenaGo.transform);
            }
            // gridBuilt is set only after every cell, seam and the arena are placed, together with
            // the part count, work time, frame count and wall-clock time.
            Physics.SyncTransforms();
            BuildParts = parts;
            BuildMs = work;
            BuildFrames = Time.frameCount - frame0;
            BuildWall = wall.Elapsed.TotalMilliseconds;
            gridBuilt = true;
            Plugin.Log?.LogInfo($"[Чертоги/карты] {RunId}: подземелье построено - {pl.Cells.Count} клеток, "
                + $"{pl.Seams.Count} швов (с аркой {pl.Seams.Count(s => s.A != s.B)}), арена "
                + $"{(pl.HasArena ? pl.ArenaBiome.ToString() : "нет")}; {parts} частей, {work:0} мс работы за "
                + $"{BuildFrames} кадров ({BuildWall:0} мс по часам), "
                + $"{(pl.Cells.Any(c => HallMapLayouts.IsStandIn(HallMapLayouts.CellOf(c))) ? "временные комнаты" : "комнаты из Unity")}");
        }

        /// <summary>
        /// Cells within reach are active and others inactive, with reach at least 60 or hmap.view
        /// if larger. Example: at reach 60 a cell 75 away is hidden. The arena is tested at a point
        /// 36 along z with StrayReach added, and SetActive is called only on a change.
        /// </summary>
        private void Cull(Vector3 pos)
        {
            float reach = Mathf.Max(60f, K("hmap.view"));
            foreach (KeyValuePair<int, GameObject> kv in cellGos)
            {
                if (kv.Value == null) continue;
                bool owe = HallsRooms.Flat(kv.Value.transform.position, pos) < reach;
                if (kv.Value.activeSelf != owe) kv.Value.SetActive(owe);
            }
            if (arenaGo != null)
            {
                bool owe = HallsRooms.Flat(arenaGo.transform.position + new Vector3(0f, 0f, 36f), pos)
                    < reach + StrayReach;
                if (arenaGo.activeSelf != owe) arenaGo.SetActive(owe);
            }
        }

        public int ActiveCells
        {
            get { return cellGos.Values.Count(g => g != null && g.activeSelf); }
        }

        public int FxDark
        {
            get { return cellFx.Values.Count(f => !f.On); }
        }

        /// <summary>
        /// Turns the effects of one root on or off and remembers what it switched off; key -1 is
        /// the arena. Switching off an inactive root is skipped, because Darken searches only
        /// active children and would record nothing.
        /// </summary>
        private void SetFx(int key, GameObject root, bool on)
        {
            if (root == null || (!on && !root.activeInHierarchy)) return;
            if (!cellFx.TryGetValue(key, out CellFx f)) cellFx[key] = f = new CellFx();
            if (f.On == on) return;
            f.On = on;
            if (!on)
            {
                // Lists are cleared before Darken, so turning back on restores exactly what this
                // pass disabled.
                f.Lights.Clear();
                f.Fills.Clear();
                f.Ps.Clear();
                f.Au.Clear();
                Darken(f, root);
            }
            else
            {
                foreach (GameObject g in f.Fills) if (g != null) g.SetActive(true);
                foreach (Light l in f.Lights) if (l != null) l.enabled = true;
                foreach (ParticleSystem p in f.Ps) if (p != null) p.Play(false);
                foreach (AudioSource a in f.Au) if (a != null) a.enabled = true;
            }
        }

        /// <summary>
        /// Fill lights, marked by HallsLightCap.Fill, are switched off by deactivating their
        /// object, and other lights by disabling the component. Only lights, playing particles and
        /// audio that are currently on are recorded, so anything already off stays off when
        /// restored.
        /// </summary>
        private void Darken(CellFx f, GameObject root)
        {
            foreach (Light l in root.GetComponentsInChildren<Light>(false))
            {
                if (l == null || !l.enabled) continue;
                HallsLightCap cap = l.GetComponent<HallsLightCap>();
                if (cap != null && cap.Fill)
                {
                    f.Fills.Add(l.gameObject);
                    l.gameObject.SetActive(false);
                }
                else
                {
                    f.Lights.Add(l);
                    l.enabled = false;
                }
            }
            foreach (ParticleSystem p in root.GetComponentsInChildren<ParticleSystem>(false))
            {
                if (p != null && p.isPlaying)
                {
                    f.Ps.Add(p);
                    // StopEmittingAndClear also removes particles already alive, so a darkened
                    // cell shows none.
                    p.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            foreach (AudioSource a in root.GetComponentsInChildren<AudioSource>(false))
            {
                if (a != null && a.enabled)
                {
                    f.Au.Add(a);
                    a.enabled = false;
                }
            }
        }

        /// <summary>
        /// With hmap.light-cull at 0.5 or more, only cells within grid distance 1 of the player's
        /// cell keep effects on. Example: from cell (2,3), cells (2,4) and (3,3) stay lit but (3,4)
        /// at distance 2 goes dark. In the lobby only the entry cell is lit, and in the arena the
        /// cells next to the boss cell.
        /// </summary>
        private void CullFx(Vector3 pos)
        {
            HallMapPlan pl = Plan;
            if (pl == null) return;
            bool cull = K("hmap.light-cull") >= 0.5f;
            Vector3 local = Local(pos);
            PlacedCell me = pl.CellAt(local);
            bool inLobby = pl.InLobby(local);
            bool inArena = pl.InArena(local);
            PlacedCell bossC = pl.Cell(pl.BossIndex);
            foreach (PlacedCell c in pl.Cells)
            {
                bool lit = !cull || (me != null
                    ? Mathf.Abs(c.C - me.C) + Mathf.Abs(c.R - me.R) <= 1
                    : (inLobby ? c == pl.Entry
                        : (inArena && bossC != null
                           && Mathf.Abs(c.C - bossC.C) + Mathf.Abs(c.R - bossC.R) <= 1)));
                if (cellGos.TryGetValue(c.Index, out GameObject go)) SetFx(c.Index, go, lit);
            }
            // The arena stays lit when culling is off, when the player is inside it, or when the
            // player's cell is within distance 1 of the boss cell.
            if (arenaGo != null)
                SetFx(-1, arenaGo, !cull || inArena
                    || (me != null && bossC != null
                        && Mathf.Abs(me.C - bossC.C) + Mathf.Abs(me.R - bossC.R) <= 1));
        }

        /// <summary>
        /// Builds one text entry per built cell. Each gives column, row, biome, optional room type,
        /// then the total light count (inactive included) over the lights currently on. It also
        /// flags lights that sit on items.
        /// </summary>
        public string CellLights()
        {
            HallMapPlan pl = Plan;
            if (pl == null) return "";
            return string.Join(", ", pl.Cells.Where(c => cellGos.TryGetValue(c.Index, out GameObject g) && g != null).Select(c =>
            {
                Light[] ls = cellGos[c.Index].GetComponentsInChildren<Light>(true);
                int on = ls.Count(l => l.enabled && l.gameObject.activeInHierarchy);
                int onItems = ls.Count(l => l.enabled && l.gameObject.activeInHierarchy
                    && l.GetComponentInParent<ItemDrop>() != null);
                return $"{c.C},{c.R} {c.Biome}{(c.Room != null ? " " + c.Room.Type : "")}: {ls.Length}/{on} on{(onItems > 0 ? $" ({onItems} on items!)" : "")}";
            }));
        }

        /// <summary>
        /// Returns the total lights under the grid, inactive included, and how many are enabled on
        /// active objects; (0, 0) without a grid.
        /// </summary>
        public (int all, int on) GridLights()
        {
            if (gridRoot == null) return (0, 0);
            Light[] ls = gridRoot.GetComponentsInChildren<Light>(true);
            return (ls.Length, ls.Count(l => l != null && l.enabled && l.gameObject.activeInHierarchy));
        }
    }
}
