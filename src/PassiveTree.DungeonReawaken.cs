/*
 * Lets a player holding the Great Rune of Awakening reset a cleared dungeon interior or one of a
 * fixed list of ruined world locations. Harmony patches on teleport and door hover and interact
 * add a Shift-use prompt and turn that use into a request. The requester removes a rune, records a
 * pending entry under a sequence id with a unique token, invokes an RPC on the generator's or
 * location proxy's network view, and starts a watcher that refunds the rune if no success seal
 * arrives. Handlers registered in Awake postfixes run on the owner: they verify the request, take
 * a lease on the ZDO and step through RebuildSteps or PlaceSteps one frame at a time inside Renew,
 * which seals success with the token and sends the result back. The static pending, running, own,
 * layouts and respawning state is shared across these paths, and pending and running are emptied
 * when the network scene is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace PassiveTree
{
    // The Great Rune of Awakening renews a cleared dungeon or a ruined place: what was
    // opened, looted and spawned is cleared and built again from its saved layout, while
    // pieces players built stay. The owner of the dungeon does the work, and the
    // requester gets the rune back whenever the renewal fails.
    public static class DungeonReawaken
    {
        /// <summary>
        /// Maximum distance between a door and a dungeon teleport for EntranceOf to pair them. It
        /// is also the starting best distance, so only teleports strictly closer than 3 units can
        /// win.
        /// </summary>
        private const float GateReach = 3f;

        /// <summary>
        /// ZDO float key holding the network time until which a renewal counts as running. Renew
        /// pushes it 30 seconds ahead on every step and sets it to 0 at the end, and Renewing
        /// compares it with the current network time.
        /// </summary>
        private const string Lease = "pt.dungeon.renew-until";
        /// <summary>
        /// ZDO string key where the owner writes the request token once a renewal completes. Watch
        /// and the result handler both compare it with their own token, so a success still counts
        /// when the result RPC is never seen.
        /// </summary>
        private const string Done = "pt.dungeon.renew-done";
        /// <summary>
        /// Registered on each DungeonGenerator view in the RenewRpc postfix and invoked by Send.
        /// </summary>
        private const string RequestRpc = "PT_DungeonRenew";
        /// <summary>
        /// Registered on both dungeon and place views by RegisterResult, and sent back by Renew and
        /// by every refusal.
        /// </summary>
        private const string ResultRpc = "PT_DungeonRenewed";
        /// <summary>
        /// Registered on LocationProxy views in the PlaceRpc postfix and invoked by
        /// UsePlaceFromBag.
        /// </summary>
        private const string PlaceRequestRpc = "PT_PlaceRenew";
        internal const string TestDoneKey = "pt.dungeon.renew-done";
        /// <summary>
        /// Added, together with a further 4 units, to a place's radius for the owner's distance
        /// check. A place with radius 20 accepts requests whose actor and point lie within 28 units
        /// on the ground plane.
        /// </summary>
        internal const float PlaceMargin = 4f;
        /// <summary>
        /// Counter that gives each local request an id. The id keys the pending dictionary and
        /// travels in the RPC, which lets the result be matched to its request.
        /// </summary>
        private static int sequence;

        // The hover and the click of the same door resolve to the same gate for two seconds.
        private static Door lastDoor;
        private static Teleport lastGate;
        /// <summary>
        /// Starts at -99 so that on the first call Time.time - lastAt is at least 99, well over the
        /// 2 seconds, and the cache cannot match.
        /// </summary>
        private static float lastAt = -99f;

        /// <summary>
        /// Returns the first inventory item whose drop prefab is named PT_GreatRuneOfAwakening, or
        /// null for a null player or when none is carried.
        /// </summary>
        private static ItemDrop.ItemData Rune(Player p)
            => p?.GetInventory().GetAllItems().Find(i => i?.m_dropPrefab != null && i.m_dropPrefab.name == "PT_GreatRuneOfAwakening");

        private static bool HasRune(Player p) => Rune(p) != null;

        /// The dungeon gate nearest to a door, within reach.
        internal static Teleport EntranceOf(Door d)
        {
            // A null door returns at once and leaves the cache as it is.
            if (d == null) return null;
            // A cache hit returns the stored gate even when it is null, so a door with no gate
            // near it is not scanned again for 2 seconds.
            if (d == lastDoor && Time.time - lastAt < 2f) return lastGate;

            // The search keeps the nearest teleport found so far, and bestD shrinks each time a
            // closer one is accepted.
            Teleport best = null;
            float bestD = GateReach;
            // Only doors outside, below the interior layer.
            if (d.transform.position.y < 3000f)
                foreach (var t in Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
                {
                    // Destroyed or disabled teleports are skipped.
                    if (t == null || !t.isActiveAndEnabled) continue;
                    float dist = Vector3.Distance(t.transform.position, d.transform.position);
                    // Only teleports for which Dungeons.InteriorOf returns a generator count as
                    // dungeon gates.
                    if (dist < bestD && Dungeons.InteriorOf(t.transform.position, out _, out _) != null)
                    {
                        best = t;
                        bestD = dist;
                    }
                }

            // The result is cached whether or not a gate was found. This includes doors at or
            // above height 3000, which skip the scan and cache null.
            lastDoor = d;
            lastGate = best;
            lastAt = Time.time;
            return best;
        }

        private static string WithPrompt(Teleport entrance, string text)
        {
            // Text passes through unchanged unless the local player carries a rune and the
            // entrance resolves to a dungeon generator.
            if (!HasRune(Player.m_localPlayer) || Dungeons.InteriorOf(entrance.transform.position, out _, out _) == null)
                return text;
            // Existing text gets a newline before the prompt line. Null or empty text gets the
            // prompt alone.
            text = (string.IsNullOrEmpty(text) ? "" : text + "\n") + "[<color=yellow><b>Shift + $KEY_Use</b></color>] "
                + L.Id("rune.dungeon.reawaken", "Reawaken the dungeon (Great Rune of Awakening)");
            // The whole text is localized so the $KEY_Use token in the prompt is resolved. Without
            // a Localization instance the raw text is returned.
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        /// <summary>
        /// Returns true when it has handled the interaction and set result, and false to let the
        /// normal interaction run. The teleport flag is true only from the Teleport.Interact
        /// prefix, so the renewal block below applies to teleports and not to doors.
        /// </summary>
        private static bool AtEntrance(Teleport entrance, Humanoid character, bool hold, bool alt, ref bool result, bool teleport)
        {
            var p = character as Player;
            // While a lease is running, any player who uses the teleport gets a message and is
            // kept out. RebuildSteps gives up once the dungeon is occupied.
            if (teleport && p != null && Renewing(Dungeons.InteriorOf(entrance.transform.position, out _, out _)))
            {
                p.Message(MessageHud.MessageType.Center, L.Id("rune.dungeon.renewing", "The dungeon is being reawakened"));
                result = true;
                return true;
            }
            // Only a Shift use that is not a hold, by the local player while carrying a rune, goes
            // on. Every other case falls through to the normal interaction.
            if (!alt || hold || p == null || p != Player.m_localPlayer || !HasRune(p)) return false;
            var gen = Dungeons.InteriorOf(entrance.transform.position, out var box, out var key);
            if (gen == null) return false;
            // From here the use is consumed even when the renewal is refused, so a Shift use never
            // also teleports the player.
            result = true;
            if (LootSystem.Disabled)
            {
                p.Message(MessageHud.MessageType.Center, L.Id("loot.why.disabled", "The loot system is disabled on this server"));
                return true;
            }
            // The world key that InteriorOf returns for this dungeon must already be set. Without
            // it the dungeon counts as not cleared.
            if (ZoneSystem.instance == null || !WorldKeys.Has(key))
            {
                p.Message(MessageHud.MessageType.Center, L.Id("rune.dungeon.not-cleared", "This dungeon is not cleared yet"));
                return true;
            }
            // Request checks occupancy, removes one rune and sends the RPC.
            Request(p, gen, box, key, entrance.transform.position);
            return true;
        }

        internal static Teleport EntranceNear(Player p)
        {
            // Players inside an interior get null, because the search is only meant from outside.
            if (p == null || p.InInterior()) return null;
            Teleport best = null;
            // The limit is the tunable Reach, which is never below 2, and the nearest qualifying
            // teleport wins.
            float bestD = Reach;
            foreach (var t in Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
            {
                if (t == null || !t.isActiveAndEnabled) continue;
                float d = Vector3.Distance(t.transform.position, p.transform.position);
                if (d < bestD && Dungeons.InteriorOf(t.transform.position, out _, out _) != null)
                {
                    best = t;
                    bestD = d;
                }
            }
            return best;
        }

        /// <summary>Start a renewal from a bag item without needing a gate object.</summary>
        internal static bool UseFromBag(Player p, Teleport entrance, out string why)
        {
            // why stays null for failures that carry no message: a null player or entrance, or a
            // gate without a generator.
            why = null;
            if (p == null || entrance == null) return false;
            var gen = Dungeons.InteriorOf(entrance.transform.position, out var box, out var key);
            if (gen == null) return false;
            // Checks run in this order: already renewing, not cleared, then occupied. The first
            // that applies supplies the message.
            if (Renewing(gen)) { why = L.Id("rune.dungeon.renewing", "The dungeon is being reawakened"); return false; }
            if (ZoneSystem.instance == null || !WorldKeys.Has(key))
            {
                why = L.Id("rune.dungeon.not-cleared", "This dungeon is not cleared yet");
                return false;
            }
            if (Occupied(box)) { why = L.Id("rune.dungeon.occupied", "Everyone must leave the dungeon before it can be reawakened"); return false; }

            // If the prefab is missing the refund is null, and Finish then gives nothing back on
            // failure.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening") : null;
            var refund = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.Clone() : null;
            if (refund != null) { refund.m_dropPrefab = prefab; refund.m_stack = 1; }
            // Returns false only when the generator's network view is missing or invalid;
            // otherwise the request has been sent.
            return Send(p, gen, entrance.transform.position, refund);
        }

        /// <summary>
        /// Runs every step at once and returns how many spawners, chests and pickables were reset,
        /// because each reset yields 1.
        /// </summary>
        public static int Reawaken(Bounds box)
        {
            int total = 0;
            foreach (int n in ReawakenSteps(box)) total += n;
            return total;
        }

        // Resets spawners, refills emptied natural chests and regrows picked pickables inside the box.
        internal static IEnumerable<int> ReawakenSteps(Bounds box)
        {
            // Spawners in the box have their Spawned connection cleared, so they no longer point
            // at a creature they made. Ownership is claimed first so the ZDO write is made as
            // owner.
            foreach (var s in Registry.Live<CreatureSpawner>(Registry.Spawners, new List<CreatureSpawner>()))
            {
                if (s == null || !s.gameObject.activeInHierarchy || !box.Contains(s.transform.position)) continue;
                var nv = s.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                nv.ClaimOwnership();
                nv.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Spawned, ZDOID.None);
                yield return 1;
            }
            // Chests with a non-zero creator are player-built and are skipped. So are chests that
            // have no default item list.
            foreach (var c in Registry.Live<Container>(Registry.Chests, new List<Container>()))
            {
                if (c == null || !c.gameObject.activeInHierarchy || !box.Contains(c.transform.position)) continue;
                var piece = c.GetComponent<Piece>();
                if (piece != null && piece.GetCreator() != 0L) continue;
                var nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || c.m_defaultItems == null) continue;
                nv.ClaimOwnership();
                // Ownership is claimed before this check, so chests that still hold items are
                // skipped but end up owned here.
                if (c.GetInventory().NrOfItems() != 0) continue;
                // AddDefaultItems and Save are called by reflection. If either method is not
                // found, the null-conditional call skips it.
                AccessTools.Method(typeof(Container), "AddDefaultItems")?.Invoke(c, null);
                // Marks the ZDO as having received its default items, matching the refill just
                // done.
                nv.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
                AccessTools.Method(typeof(Container), "Save")?.Invoke(c, null);
                yield return 1;
            }
            foreach (var pick in Registry.Live<Pickable>(Registry.Pickables, new List<Pickable>()))
            {
                // Only pickables in the box that are currently picked are reset. Each one yields 1
                // toward the total.
                if (pick == null || !pick.gameObject.activeInHierarchy || !box.Contains(pick.transform.position) || !pick.GetPicked()) continue;
                var nv = pick.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                nv.ClaimOwnership();
                pick.SetPicked(false);
                yield return 1;
            }
        }

        private static int Restore(DungeonGenerator gen, Bounds box)
        {
            // Returns 0 when the generator has no valid ZDO or either scene or dungeon database is
            // missing.
            var zdo = gen?.m_nview != null && gen.m_nview.IsValid() ? gen.m_nview.GetZDO() : null;
            if (zdo == null || ZNetScene.instance == null || DungeonDB.instance == null) return 0;
            return RestoreRooms(Rooms(zdo), box, gen);
        }

        /// <summary>
        /// With a generator the prefab's RandomSpawns are replayed with the dungeon's seed; without
        /// one, randomly spawned destructibles are skipped. The return value counts the
        /// destructibles instantiated.
        /// </summary>
        internal static int RestoreRooms(List<(int, Vector3, Quaternion)> rooms, Bounds box, DungeonGenerator generator = null)
        {
            int total = 0;
            foreach (int n in RestoreSteps(rooms, box, generator)) total += n;
            return total;
        }

        // Puts back the destructibles of every saved room that no longer stand where the room prefab has them.
        private static IEnumerable<int> RestoreSteps(List<(int, Vector3, Quaternion)> rooms, Bounds box, DungeonGenerator generator)
        {
            var scene = ZNetScene.instance;
            // Without the scene or dungeon database nothing is restored.
            if (scene == null || DungeonDB.instance == null) yield break;

            // The standing destructibles in the box are listed once, before any room is handled.
            // Objects spawned by this pass are not added to the list.
            var standing = new List<Destructible>();
            foreach (var d in Registry.Live<Destructible>(Registry.Destructibles, new List<Destructible>()))
                if (d != null && d.gameObject.activeInHierarchy && box.Contains(d.transform.position)) standing.Add(d);

            foreach (var (hash, pos, rot) in rooms)
            {
                // Room hashes unknown to DungeonDB are skipped.
                var rd = DungeonDB.instance.GetRoom(hash);
                if (rd == null) continue;
                // Every Load is paired with the Release in the finally block below.
                rd.m_prefab.Load();
                // RandomSpawn toggles objects on the shared prefab asset. The active flags of all
                // its children are recorded so the finally block can put the asset back.
                var active = new Dictionary<GameObject, bool>();
                var spawns = new List<(GameObject, Vector3, Quaternion)>();
                try
                {
                    var asset = rd.m_prefab.Asset;
                    var room = asset != null ? asset.GetComponent<Room>() : null;
                    if (room == null) continue;
                    var origin = room.transform.position;
                    // Prefab points map to the world as pos + rot * (inv * (p - origin)). A child
                    // 2 units along x from an unrotated origin, in a room turned 90 degrees about
                    // y, lands at pos + (0, 0, -2).
                    var inv = Quaternion.Inverse(room.transform.rotation);
                    var views = Utils.GetEnabledComponentsInChildren<ZNetView>(asset);
                    if (generator != null)
                    {
                        foreach (var t in asset.GetComponentsInChildren<Transform>(true)) active[t.gameObject] = t.gameObject.activeSelf;
                        var randoms = Utils.GetEnabledComponentsInChildren<RandomSpawn>(asset);
                        // The seed comes from the room position truncated to integers, taken
                        // relative to the generator when it uses a custom interior transform.
                        // Local (10.7, 5.2, -3.9) gives 10*4271 + 5*9187 - 3*2134 = 82243.
                        var local = generator.m_useCustomInteriorTransform ? pos - generator.transform.position : pos;
                        int seed = (int)local.x * 4271 + (int)local.y * 9187 + (int)local.z * 2134;
                        if (generator.m_addBaseSeedToRandomSpawn) seed += generator.GetSeed();
                        // Unity's global random state is saved and restored, so the replay leaves
                        // the random sequence of other code as it was.
                        var state = Random.state;
                        try
                        {
                            Random.InitState(seed);
                            // All RandomSpawns are prepared before any is randomized, and each is
                            // given its world position in the placed room.
                            foreach (var r in randoms) r.Prepare();
                            foreach (var r in randoms) r.Randomize(pos + rot * (inv * (r.transform.position - origin)), null, generator);
                        }
                        finally { Random.state = state; }
                    }
                    foreach (var nv in views)
                    {
                        // After the replay, only active objects that carry a Destructible are
                        // considered.
                        if (nv == null || !nv.gameObject.activeSelf || nv.GetComponent<Destructible>() == null) continue;
                        // Without a generator the outcome of a RandomSpawn cannot be replayed, so
                        // those objects are left out.
                        if (generator == null && nv.GetComponent<RandomSpawn>() != null) continue;
                        // A RandomSpawn nested under a RandomObject is skipped in either case.
                        if (nv.GetComponent<RandomSpawn>() != null && nv.GetComponentInParent<RandomObject>(true) != null) continue;
                        string name = PrefabName(nv.gameObject.name);
                        // The instance-name suffix is cut off to find the network prefab. Names
                        // with no prefab registered are skipped.
                        var prefab = scene.GetPrefab(name);
                        if (prefab == null) continue;
                        var at = pos + rot * (inv * (nv.transform.position - origin));
                        // A spawn is queued when its point lies in the box and no standing
                        // destructible of the same prefab is within 1.5 units (1.5 squared is
                        // 2.25).
                        if (box.Contains(at) && !standing.Exists(d => d != null && Utils.GetPrefabName(d.gameObject) == name
                                && (d.transform.position - at).sqrMagnitude < 2.25f))
                            spawns.Add((prefab, at, rot * (inv * nv.transform.rotation)));
                    }
                }
                finally
                {
                    // The prefab's active flags are put back before it is released, even when the
                    // room was skipped or an exception was thrown.
                    foreach (var a in active) if (a.Key != null) a.Key.SetActive(a.Value);
                    rd.m_prefab.Release();
                }
                // Objects are instantiated after the prefab is released, one per step, so each
                // step yields 1.
                foreach (var s in spawns)
                {
                    Object.Instantiate(s.Item1, s.Item2, s.Item3);
                    yield return 1;
                }
                // Each room also yields 0, so a room with nothing to restore still takes a step.
                yield return 0;
            }
        }

        private static string PrefabName(string objectName)
        {
            // Ordinal search for the " (" that starts a suffix such as a clone or copy number.
            int cut = objectName.IndexOf(" (", StringComparison.Ordinal);
            // "Rock (1)" becomes "Rock". When there is no match, or the match is at index 0, the
            // name is returned unchanged.
            return cut <= 0 ? objectName : objectName.Substring(0, cut);
        }

        /// <summary>
        /// Reads the saved room layout in one of two forms. When the s_roomData byte array is
        /// present it holds a count followed by that many hash, position and rotation records.
        /// Otherwise the count is in s_rooms and each room i sits under keys such as "room3",
        /// "room3_pos" and "room3_rot". Missing values fall back to 0, zero and identity.
        /// </summary>
        private static List<(int, Vector3, Quaternion)> Rooms(ZDO zdo)
        {
            var rooms = new List<(int, Vector3, Quaternion)>();
            if (zdo.GetByteArray(ZDOVars.s_roomData, out byte[] data) && data != null)
            {
                using (var reader = new BinaryReader(new MemoryStream(data)))
                {
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        int hash = reader.ReadInt32();
                        var pos = Utils.ReadVector3(reader);
                        var rot = Utils.ReadQuaternion(reader);
                        rooms.Add((hash, pos, rot));
                    }
                }
                return rooms;
            }
            int n = zdo.GetInt(ZDOVars.s_rooms, 0);
            for (int i = 0; i < n; i++)
            {
                string k = "room" + i;
                rooms.Add((zdo.GetInt(k, 0), zdo.GetVec3(k + "_pos", Vector3.zero), zdo.GetQuaternion(k + "_rot", Quaternion.identity)));
            }
            return rooms;
        }

        private static Bounds InteriorBounds(DungeonGenerator gen)
        {
            // The box is centred on the zone that holds the generator, at the generator's height,
            // and sized by its zone size.
            var center = ZoneSystem.GetZonePos(ZoneSystem.GetZone(gen.transform.position));
            center.y = gen.transform.position.y;
            return new Bounds(center, gen.m_zoneSize);
        }

        /// <summary>
        /// A player counts as inside when a local Player object stands in the box or when the
        /// network player list reports a position there.
        /// </summary>
        internal static bool Occupied(Bounds box)
            => Player.GetAllPlayers().Any(p => p != null && box.Contains(p.transform.position))
               || ZNet.instance != null && ZNet.instance.GetPlayerList().Any(p => box.Contains(p.m_position));

        internal static bool Renewing(DungeonGenerator gen) => Renewing(gen?.m_nview);

        /// <summary>
        /// When there is no ZNet the current time is taken as 0, so any positive lease counts as
        /// running.
        /// </summary>
        internal static bool Renewing(ZNetView nv)
            => nv != null && nv.IsValid()
               && nv.GetZDO().GetFloat(Lease, 0f) > (float)(ZNet.instance?.GetTimeSeconds() ?? 0d);

        private static void Request(Player p, DungeonGenerator gen, Bounds box, string key, Vector3 entrance)
        {
            // A running renewal is refused with the same message as an occupied dungeon.
            if (Occupied(box) || Renewing(gen))
            {
                p.Message(MessageHud.MessageType.Center, L.Id("rune.dungeon.occupied", "Everyone must leave the dungeon before it can be reawakened"));
                return;
            }
            var nv = gen.m_nview;
            if (nv == null || !nv.IsValid()) return;
            var rune = Rune(p);
            if (rune == null) return;
            // The refund is a one-item clone taken before the rune is removed. If removal fails,
            // nothing is sent.
            var refund = rune.Clone();
            refund.m_stack = 1;
            if (!p.GetInventory().RemoveItem(rune, 1)) return;
            Send(p, gen, entrance, refund);
        }

        private static bool Send(Player p, DungeonGenerator gen, Vector3 entrance, ItemDrop.ItemData refund)
            => SendTo(p, gen != null ? gen.m_nview : null, RequestRpc, entrance, refund, false);

        /// <summary>
        /// Sends a request and records it as pending. It returns false only for a missing or
        /// invalid view.
        /// </summary>
        private static bool SendTo(Player p, ZNetView nv, string rpc, Vector3 entrance, ItemDrop.ItemData refund, bool place)
        {
            if (nv == null || !nv.IsValid()) return false;
            // Ownership is claimed before the RPC is invoked. The handler refuses any request
            // unless it runs on the owner.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            int id = ++sequence;
            // The token joins the session id, the request id and the current tick count. A seal
            // left by an earlier renewal of the same generator therefore does not match a new
            // request.
            string token = (ZNet.instance != null ? ZNet.GetUID() : 0L) + ":" + id + ":" + DateTime.UtcNow.Ticks;
            // The generator's ZDO id is stored so that result RPCs and the seal can be checked
            // against the right object.
            pending[id] = new Pending { Player = p, Rune = refund, Generator = nv.GetZDO().m_uid, Token = token, Place = place };
            nv.InvokeRPC(rpc, id, p.GetZDOID(), entrance, token);
            // The watcher runs as a coroutine on the player object.
            if (p != null) p.StartCoroutine(Watch(id));
            return true;
        }

        // Waits for the renewal's seal; a running lease extends the wait, silence refunds the rune.
        private static IEnumerator Watch(int id)
        {
            // The first deadline is Wait seconds away, 45 by default.
            float until = Time.time + Wait;
            while (true)
            {
                // The seal and lease are checked once a second.
                yield return new WaitForSeconds(1f);
                // A missing entry means Finish has already run, through the result RPC or after a
                // scene reset.
                if (!pending.TryGetValue(id, out var p)) yield break;
                var zdo = ZDOMan.instance?.GetZDO(p.Generator);
                // A matching seal counts as success even when the result RPC never arrived.
                if (zdo != null && zdo.GetString(Done, "") == p.Token)
                {
                    Finish(id, true);
                    yield break;
                }
                if (Time.time < until) continue;
                // Past the deadline, a lease that is still running buys 10 more seconds. Otherwise
                // the loop ends and the rune is refunded. A renewal still working at 45 seconds is
                // checked again until 55.
                if (zdo == null || !(zdo.GetFloat(Lease, 0f) > (float)(ZNet.instance?.GetTimeSeconds() ?? 0d))) break;
                until = Time.time + 10f;
            }
            Plugin.Log?.LogWarning("[Подземелья] пробуждение: ответа нет за " + Wait + " с - руна возвращена");
            Finish(id, false);
        }

        /// <summary>
        /// Registers a pending entry and starts its watcher without sending any RPC. Place stays
        /// false.
        /// </summary>
        internal static int TestPend(Player p, ZDOID gen, ItemDrop.ItemData rune, string token)
        {
            int id = ++sequence;
            pending[id] = new Pending { Player = p, Rune = rune, Generator = gen, Token = token };
            p.StartCoroutine(Watch(id));
            return id;
        }

        internal static bool TestPending(int id) => pending.ContainsKey(id);

        private static void Finish(int id, bool ok)
        {
            // The entry is removed before anything else, so a second call for the same id, from
            // the RPC or from Watch, does nothing.
            if (!pending.TryGetValue(id, out var p)) return;
            pending.Remove(id);
            var player = p.Player;
            if (player == null) return;
            // The rune is refunded only on failure. When the inventory refuses it, the rune is
            // dropped one unit above the player.
            if (!ok && p.Rune != null && !player.GetInventory().AddItem(p.Rune))
                ItemDrop.DropItem(p.Rune, 1, player.transform.position + Vector3.up, Quaternion.identity);
            // The message depends on whether a place or a dungeon was asked for, and on the
            // outcome.
            player.Message(MessageHud.MessageType.Center, p.Place
                ? (ok ? L.Id("rune.place.reawakened", "The place stands as on its first day")
                      : L.Id("rune.place.failed", "The place could not be reawakened; the rune was returned"))
                : (ok ? L.Id("rune.dungeon.reawakened", "The dungeon stirs again")
                      : L.Id("rune.dungeon.failed", "The dungeon could not be reawakened; the rune was returned")));
        }

        /// <summary>
        /// Keys of renewals this owner is running. A second Add of the same key fails, which
        /// refuses a parallel request.
        /// </summary>
        private static readonly HashSet<string> running = new HashSet<string>();
        /// <summary>
        /// Requests this client has sent and not yet finished, keyed by sequence id.
        /// </summary>
        private static readonly Dictionary<int, Pending> pending = new Dictionary<int, Pending>();
        /// <summary>
        /// Seconds the watcher waits before it looks at the lease. It is mutable so it can be
        /// shortened.
        /// </summary>
        internal static float Wait = 45f;
        /// <summary>
        /// For each generator view, the RPC hashes it had right after the Awake postfix registered
        /// its handlers. The weak table lets an entry go away with its view.
        /// </summary>
        private static readonly ConditionalWeakTable<ZNetView, HashSet<int>> own = new ConditionalWeakTable<ZNetView, HashSet<int>>();

        private sealed class Pending
        {
            public Player Player;
            public ItemDrop.ItemData Rune;
            public ZDOID Generator;
            public string Token;
            public bool Place;
        }
        /// <summary>
        /// Reflection handle for the view's private table of registered RPC handlers.
        /// </summary>
        private static readonly FieldInfo functions = AccessTools.Field(typeof(ZNetView), "m_functions");

        // Drops the RPC handlers registered after Awake, such as those of rooms placed
        // earlier, and keeps the ones the prefab registers itself.
        internal static int DropRoomHandlers(ZNetView nv)
        {
            // Views that were never recorded lose nothing and return 0.
            if (nv == null || !own.TryGetValue(nv, out var mine)) return 0;
            var fns = Functions(nv);
            var stale = new List<object>();
            // The stale keys are gathered first, because removing entries while enumerating Keys
            // would throw.
            foreach (var key in fns.Keys) if (key is int k && !mine.Contains(k)) stale.Add(key);
            foreach (var key in stale) fns.Remove(key);
            return stale.Count;
        }

        // One result path for dungeon and place renewals.
        private static void RegisterResult(ZNetView nv)
        {
            // Unknown ids, and results whose view differs from the request's generator, are
            // ignored. A false result still counts as success when the seal already matches.
            nv.Register<int, bool>(ResultRpc, (_, id, ok) =>
            {
                if (!pending.TryGetValue(id, out var p) || p.Generator != nv.GetZDO().m_uid) return;
                Finish(id, ok || nv.GetZDO().GetString(Done, "") == p.Token);
            });
        }

        // Runs the work one step per frame, renewing the lease; at the end it clears the
        // lease, seals a success with the token and answers the requester either way.
        private static IEnumerator Renew(ZNetView anchor, IEnumerable<int> work, string what, string key, long sender, int request, string token)
        {
            // done is set only when the steps ran to the end without throwing.
            bool done = false;
            try
            {
                using (var steps = work.GetEnumerator())
                {
                    while (true)
                    {
                        bool more;
                        // MoveNext sits in its own try and catch because C# does not allow yield
                        // return inside a try that has a catch. Any exception from the steps is
                        // logged and ends the renewal as a failure.
                        try { more = steps.MoveNext(); }
                        catch (Exception e)
                        {
                            Plugin.Log?.LogError(what + ": " + e);
                            break;
                        }
                        if (!more) { done = true; break; }
                        // The lease is pushed 30 seconds ahead after every step, for as long as
                        // this client owns the view.
                        if (anchor != null && anchor.IsValid() && anchor.IsOwner())
                            anchor.GetZDO().Set(Lease, (float)ZNet.instance.GetTimeSeconds() + 30f);
                        // One step per frame.
                        yield return null;
                    }
                }
            }
            finally
            {
                // The running key is freed on every exit from the loop, including failures.
                running.Remove(key);
                if (anchor != null && anchor.IsValid())
                {
                    if (anchor.IsOwner())
                    {
                        anchor.GetZDO().Set(Lease, 0f);
                        // The seal is written only on success; a null token is stored as an empty
                        // string.
                        if (done) anchor.GetZDO().Set(Done, token ?? "");
                    }
                    // The requester gets the outcome only while the view is valid. Otherwise it
                    // falls back on Watch's timeout.
                    anchor.InvokeRPC(sender, ResultRpc, request, done);
                }
            }
        }

        // Clears everything natural inside the dungeon and places its saved rooms and doors again.
        internal static IEnumerable<int> RebuildSteps(DungeonGenerator gen, Bounds box)
        {
            // Every refusal here throws, which Renew catches and reports as failure.
            if (gen == null || gen.m_nview == null || !gen.m_nview.IsValid() || !gen.m_nview.IsOwner() || Occupied(box))
                throw new InvalidOperationException("Dungeon unavailable or occupied");
            var rooms = Rooms(gen.m_nview.GetZDO());
            if (rooms.Count == 0 || DungeonDB.instance == null || ZNetScene.instance == null)
                throw new InvalidOperationException("No saved dungeon rooms");

            var loaded = new List<DungeonDB.RoomData>();
            try
            {
                // All room prefabs are loaded before anything is destroyed. loaded stays
                // index-aligned with rooms, because each room either adds one entry or throws.
                foreach (var r in rooms)
                {
                    var rd = DungeonDB.instance.GetRoom(r.Item1);
                    if (rd == null) throw new InvalidOperationException("Unknown saved room " + r.Item1);
                    rd.m_prefab.Load();
                    loaded.Add(rd);
                    if (rd.m_prefab.Asset?.GetComponent<Room>() == null)
                        throw new InvalidOperationException("Room asset unavailable");
                }

                var near = new List<ZDO>();
                // The search radius in zones is the box's larger ground extent over 64, rounded
                // up, plus 1. A box 64 wide gives 2.
                int zones = Mathf.CeilToInt(Mathf.Max(box.size.x, box.size.z) / 64f) + 1;
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(box.center), new SimulationDistance(zones, 0, true), near, null);
                // Any ZDO in the box that has a prefab but no instance yet means content is still
                // loading. The rebuild stops before anything is cleared.
                if (near.Any(z => z != null && box.Contains(z.GetPosition()) && z.GetPrefab() != 0
                        && !ZNetScene.instance.m_instances.ContainsKey(z)))
                    throw new InvalidOperationException("Dungeon content still loading");

                // The natural objects are listed once, before any is destroyed.
                var doomed = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Where(v => Natural(v, gen, box)).ToArray();
                foreach (var nv in doomed)
                {
                    if (nv == null || !nv.IsValid()) continue;
                    // Occupancy is checked again before each removal, because players can enter
                    // between frames.
                    if (Occupied(box)) throw new InvalidOperationException("Dungeon became occupied");
                    nv.ClaimOwnership();
                    // If ownership cannot be taken the rebuild stops, rather than destroy an
                    // object this client does not own.
                    if (!nv.IsOwner()) throw new InvalidOperationException("Could not own dungeon object");
                    var c = nv.GetComponent<Container>();
                    // A chest that still holds items has them dropped into the world before it is
                    // destroyed.
                    if (c != null && c.GetInventory() != null && c.GetInventory().NrOfItems() > 0)
                        AccessTools.Method(typeof(Container), "DropAllItems", Type.EmptyTypes).Invoke(c, null);
                    // One object is destroyed per step.
                    ZNetScene.instance.Destroy(nv.gameObject);
                    yield return 1;
                }
                if (Occupied(box)) throw new InvalidOperationException("Dungeon became occupied");

                // After the generator is cleared, handlers that rooms added to its view are
                // dropped so the rooms placed again can register theirs.
                gen.Clear();
                DropRoomHandlers(gen.m_nview);
                var placed = new List<Room>();
                // PlaceRoom is found by reflection with its exact parameter list.
                var placeRoom = AccessTools.Method(typeof(DungeonGenerator), "PlaceRoom",
                    new[] { typeof(DungeonDB.RoomData), typeof(Vector3), typeof(Quaternion), typeof(RoomConnection), typeof(ZoneSystem.SpawnMode) });
                for (int i = 0; i < rooms.Count; i++)
                {
                    if (!gen.m_nview.IsOwner()) throw new InvalidOperationException("Dungeon ownership changed");
                    if (Occupied(box)) throw new InvalidOperationException("Dungeon became occupied");
                    var room = rooms[i];
                    var data = loaded[i];
                    // The room prefab's active flags are recorded so any changes made while
                    // placing can be undone on the shared asset.
                    var active = data.m_prefab.Asset.GetComponentsInChildren<Transform>(true)
                        .ToDictionary(t => t.gameObject, t => t.gameObject.activeSelf);
                    var state = Random.state;
                    try
                    {
                        // The room goes to its saved position and rotation with no connection, in
                        // Full spawn mode, inside BossStars.Reborn and with the generator's shared
                        // lists emptied by NativeScratch.
                        BossStars.Reborn(() => NativeScratch(() =>
                            placed.Add((Room)placeRoom.Invoke(gen, new object[] { data, room.Item2, room.Item3, null, ZoneSystem.SpawnMode.Full }))));
                    }
                    finally
                    {
                        // The random state and the prefab's active flags are restored after every
                        // room, even when placement throws.
                        Random.state = state;
                        foreach (var a in active) if (a.Key != null) a.Key.SetActive(a.Value);
                    }
                    yield return 1;
                }

                // Pairs of connections from different rooms that share a type, lie within 0.1
                // units of each other (squared 0.01) and face opposite ways get a door. Forward
                // vectors (0,0,1) and (0,0,-1) give a dot of -1 and pass; perpendicular ones give
                // 0 and fail.
                var connections = placed.SelectMany(r => r.GetConnections()).ToArray();
                var doors = new List<RoomConnection>();
                for (int i = 0; i < connections.Length; i++)
                    for (int j = i + 1; j < connections.Length; j++)
                    {
                        var x = connections[i];
                        var y = connections[j];
                        if (x.transform.parent == y.transform.parent || x.m_type != y.m_type) continue;
                        if ((x.transform.position - y.transform.position).sqrMagnitude > 0.01f
                            || Vector3.Dot(x.transform.forward, y.transform.forward) > -0.9f) continue;
                        // The door goes on x when x allows one and either has no mutual rule or y
                        // also allows one; otherwise y by the same rule. Each pair adds at most
                        // one door.
                        if (x.m_allowDoor && (!x.m_doorOnlyIfOtherAlsoAllowsDoor || y.m_allowDoor)) doors.Add(x);
                        else if (y.m_allowDoor && (!y.m_doorOnlyIfOtherAlsoAllowsDoor || x.m_allowDoor)) doors.Add(y);
                    }

                // Doors are placed with Unity's random state seeded from the generator's seed, and
                // the earlier state is put back afterwards.
                var seeded = Random.state;
                try
                {
                    Random.InitState(gen.GetSeed());
                    NativeScratch(() =>
                    {
                        // The matched doors are the only entries in m_doorConnections while
                        // PlaceDoors runs.
                        DungeonGenerator.m_doorConnections.AddRange(doors);
                        AccessTools.Method(typeof(DungeonGenerator), "PlaceDoors").Invoke(gen, new object[] { ZoneSystem.SpawnMode.Full });
                    });
                }
                finally { Random.state = seeded; }
            }
            finally
            {
                // Every loaded room prefab is released, whether the rebuild finished or threw.
                foreach (var rd in loaded) rd.m_prefab.Release();
            }
        }

        // The generator's shared lists are emptied for the action and put back afterwards.
        private static void NativeScratch(Action action)
        {
            // Copies of the three shared lists are taken before they are cleared. Anything the
            // action adds is replaced by the copies afterwards, even if the action throws.
            var rooms = new List<Room>(DungeonGenerator.m_placedRooms);
            var open = new List<RoomConnection>(DungeonGenerator.m_openConnections);
            var doors = new List<RoomConnection>(DungeonGenerator.m_doorConnections);
            DungeonGenerator.m_placedRooms.Clear();
            DungeonGenerator.m_openConnections.Clear();
            DungeonGenerator.m_doorConnections.Clear();
            try
            {
                action();
            }
            finally
            {
                DungeonGenerator.m_placedRooms.Clear();
                DungeonGenerator.m_placedRooms.AddRange(rooms);
                DungeonGenerator.m_openConnections.Clear();
                DungeonGenerator.m_openConnections.AddRange(open);
                DungeonGenerator.m_doorConnections.Clear();
                DungeonGenerator.m_doorConnections.AddRange(doors);
            }
        }

        internal static bool Natural(ZNetView view, DungeonGenerator gen, Bounds box)
        {
            // Only valid, active views inside the box count. The generator's own view is excluded.
            if (view == null || !view.IsValid() || !view.gameObject.activeInHierarchy
                || !box.Contains(view.transform.position) || view == gen.m_nview) return false;
            // Other generators and anything PlayersThing accepts are left standing.
            return view.GetComponent<DungeonGenerator>() == null && !PlayersThing(view.gameObject);
        }

        internal static bool PlayersThing(GameObject go)
        {
            // Item drops, tombstones, ships, Vagon carts and rune chests always belong to players.
            if (go.GetComponent<ItemDrop>() != null || go.GetComponent<TombStone>() != null || go.GetComponent<Ship>() != null
                || go.GetComponent<Vagon>() != null || RuneChest.Is(go.GetComponent<Container>()))
                return true;
            var piece = go.GetComponent<Piece>();
            // Any piece with a non-zero creator was built by a player.
            if (piece != null && piece.GetCreator() != 0L) return true;
            var c = go.GetComponent<Character>();
            // Characters belong to players when they are players, when Dungeons.PlayersOwn accepts
            // them, or when they are of the Players faction.
            return c != null && (c.IsPlayer() || Dungeons.PlayersOwn(c) || c.GetFaction() == Character.Faction.Players);
        }

        /// <summary>
        /// The tunable value is raised to at least 2.
        /// </summary>
        internal static float Reach => Mathf.Max(2f, Tunables.Of("dungeon.reawaken-reach"));

        [HarmonyPatch(typeof(Teleport), nameof(Teleport.GetHoverText))]
        private static class Hover
        {
            /// <summary>
            /// Adds the rune prompt to a teleport's hover text.
            /// </summary>
            private static void Postfix(Teleport __instance, ref string __result)
                => __result = WithPrompt(__instance, __result);
        }

        [HarmonyPatch(typeof(Teleport), nameof(Teleport.Interact))]
        private static class Use
        {
            /// <summary>
            /// Returning false skips the original Interact. That happens whenever AtEntrance
            /// handled the use.
            /// </summary>
            private static bool Prefix(Teleport __instance, Humanoid character, bool hold, bool alt, ref bool __result)
                => !AtEntrance(__instance, character, hold, alt, ref __result, true);
        }

        [HarmonyPatch(typeof(Door), nameof(Door.GetHoverText))]
        private static class GateHover
        {
        private static void Postfix(Door __instance, ref string __result)
        {
            // The rune is checked first, so players without one never trigger EntranceOf's search
            // for a teleport.
            if (!HasRune(Player.m_localPlayer)) return;
            var entrance = EntranceOf(__instance);
            if (entrance != null) __result = WithPrompt(entrance, __result);
        }
        }

        [HarmonyPatch(typeof(Door), nameof(Door.Interact))]
        private static class GateUse
        {
            /// <summary>
            /// Ordinary door use returns before EntranceOf. teleport is passed as false, so a
            /// running renewal does not block opening doors.
            /// </summary>
            private static bool Prefix(Door __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                if (!alt || hold || !HasRune(character as Player)) return true;
                var entrance = EntranceOf(__instance);
                if (entrance == null) return true;
                return !AtEntrance(entrance, character, hold, alt, ref __result, false);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        private static class Exit
        {
            /// <summary>
            /// Watchers still running then find no entry and end without a refund or message.
            /// </summary>
            private static void Prefix() { running.Clear(); pending.Clear(); }
        }

        /// <summary>The owner of the dungeon renews it and answers the requester either way.</summary>
        [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Awake))]
        private static class RenewRpc
        {
            private static void Postfix(DungeonGenerator __instance)
            {
                var gen = __instance;
                var nv = gen.m_nview;
                if (nv == null || !nv.IsValid()) return;
                nv.Register<int, ZDOID, Vector3, string>(RequestRpc, (sender, id, actor, entrance, token) =>
                {
                    // Every refusal answers at once with false, so the requester finishes without
                    // waiting for the timeout.
                    if (!nv.IsOwner() || LootSystem.Disabled)
                    {
                        Plugin.Log?.LogInfo("[Подземелья] пробуждение отклонено: " + (nv.IsOwner() ? "лут выключен" : "не хозяин"));
                        nv.InvokeRPC(sender, ResultRpc, id, false);
                        return;
                    }
                    var who = ZDOMan.instance?.GetZDO(actor);
                    // The actor's ZDO must be owned by the sender, and the entrance must be finite
                    // and within max(6, Reach + 2) of the actor. It must also lie in the
                    // generator's zone, and the generator must sit above height 1000. With Reach 3
                    // the limit is 6; with Reach 8 it is 10.
                    bool verified = who != null && who.GetOwner() == sender && !float.IsNaN(entrance.sqrMagnitude)
                        && !float.IsInfinity(entrance.sqrMagnitude)
                        && Vector3.Distance(who.GetPosition(), entrance) < Mathf.Max(6, Reach + 2f)
                        && ZoneSystem.GetZone(entrance) == ZoneSystem.GetZone(gen.transform.position)
                        && gen.transform.position.y > 1000f;
                    // The generator's ZDO id is the running key.
                    string key = nv.GetZDO().m_uid.ToString();
                    var box = InteriorBounds(gen);
                    // running.Add is evaluated last, so a request refused earlier leaves no key
                    // behind.
                    if (!verified || Occupied(box) || Renewing(gen) || !running.Add(key))
                    {
                        Plugin.Log?.LogInfo("[Подземелья] пробуждение отклонено: "
                            + (!verified ? "проверка просьбы" : Occupied(box) ? "внутри люди" : "уже идёт"));
                        nv.InvokeRPC(sender, ResultRpc, id, false);
                        return;
                    }
                    // The lease is set before the coroutine starts, so Renewing is already true
                    // for any request that arrives in between.
                    nv.GetZDO().Set(Lease, (float)ZNet.instance.GetTimeSeconds() + 30f);
                    gen.StartCoroutine(Renew(nv, RebuildSteps(gen, box), "Dungeon renewal", key, sender, id, token));
                });
                RegisterResult(nv);

                // Remember which handlers the prefab registers itself.
                own.Remove(nv);
                // The snapshot is taken after RequestRpc and ResultRpc are registered, so
                // DropRoomHandlers keeps both. Remove comes first because adding an existing key
                // to a ConditionalWeakTable throws.
                own.Add(nv, new HashSet<int>(Functions(nv).Keys.Cast<int>()));
            }
        }

        [HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.Awake))]
        private static class PlaceRpc
        {
            private static void Postfix(LocationProxy __instance)
            {
                var proxy = __instance;
                var nv = proxy.m_nview;
                if (nv == null || !nv.IsValid()) return;
                nv.Register<int, ZDOID, Vector3, string>(PlaceRequestRpc, (sender, id, actor, at, token) =>
                {
                    // The place is resolved when the request arrives. Proxies whose location is
                    // not in the list are refused.
                    var place = PlaceOf(proxy);
                    if (!nv.IsOwner() || LootSystem.Disabled || place == null)
                    {
                        Plugin.Log?.LogInfo("[Places] reawakening refused: "
                            + (place == null ? "not a listed place" : nv.IsOwner() ? "loot disabled" : "not the owner"));
                        nv.InvokeRPC(sender, ResultRpc, id, false);
                        return;
                    }
                    var who = ZDOMan.instance?.GetZDO(actor);
                    // Radius plus PlaceMargin plus 4; a radius of 20 gives 28.
                    float reach = place.Radius + PlaceMargin + 4f;
                    // Both the actor and the requested point are measured on the ground plane
                    // only, so height is not checked.
                    bool verified = who != null && who.GetOwner() == sender && !float.IsNaN(at.sqrMagnitude)
                        && !float.IsInfinity(at.sqrMagnitude)
                        && Utils.DistanceXZ(who.GetPosition(), place.Pos) <= reach
                        && Utils.DistanceXZ(at, place.Pos) <= reach;
                    // The "place:" prefix keeps place keys apart from dungeon keys in the shared
                    // running set.
                    string key = "place:" + nv.GetZDO().m_uid;
                    if (!verified || Renewing(nv) || !running.Add(key))
                    {
                        Plugin.Log?.LogInfo("[Places] reawakening refused: " + (!verified ? "request check" : "already running"));
                        nv.InvokeRPC(sender, ResultRpc, id, false);
                        return;
                    }
                    nv.GetZDO().Set(Lease, (float)ZNet.instance.GetTimeSeconds() + 30f);
                    proxy.StartCoroutine(Renew(nv, PlaceSteps(place), "Place renewal", key, sender, id, token));
                });
                RegisterResult(nv);
            }
        }

        /// <summary>
        /// When the field is not found or is not a dictionary, an empty dictionary is returned, and
        /// DropRoomHandlers then removes nothing.
        /// </summary>
        private static IDictionary Functions(ZNetView nv)
            => functions?.GetValue(nv) as IDictionary ?? new Dictionary<int, int>();

        // World locations that can be reawakened as a whole.
        private static readonly HashSet<string> Places = new HashSet<string>
        {
            "CharredFortress", "FortressRuins", "Hildir_plainsfortress",
            "Mistlands_GuardTower1_ruined_new", "Mistlands_GuardTower1_ruined_new2",
            "Mistlands_GuardTower3_ruined_new",
        };

        /// <summary>
        /// Null names are never places.
        /// </summary>
        internal static bool PlaceKind(string prefab) => prefab != null && Places.Contains(prefab);

        // Everything that would change the rebuild if it did: where the place stands and
        // which way round, the seed it was built with and the prefab it stands built from.
        internal sealed class Place
        {
            public LocationProxy Proxy;
            public ZNetView View;
            public ZoneSystem.ZoneLocation Zone;
            public Vector3 Pos;
            public Quaternion Rot;
            /// <summary>
            /// The seed saved on the proxy's ZDO, 0 when absent, which Respawn passes to
            /// SpawnLocation.
            /// </summary>
            public int Seed;
            /// <summary>
            /// Used for the owner's distance check on requests.
            /// </summary>
            public float Radius;
            public string Name => Zone?.m_prefabName;
        }

        internal static Place PlaceOf(LocationProxy proxy)
        {
            var nv = proxy?.m_nview;
            if (nv == null || !nv.IsValid() || ZoneSystem.instance == null) return null;
            int hash = nv.GetZDO().GetInt(ZDOVars.s_location, 0);
            // A proxy whose ZDO carries no location hash is not a place.
            if (hash == 0) return null;

            // The kind always comes from what the zone system holds.
            var zl = ZoneSystem.instance.GetLocation(hash);
            // The location must be known to the zone system, be in the list and have a valid
            // prefab reference.
            if (zl == null || !PlaceKind(zl.m_prefabName) || !zl.m_prefab.IsValid) return null;
            // The spawned Location, if any, supplies the second radius.
            var inst = proxy.m_instance != null ? proxy.m_instance.GetComponent<Location>() : null;
            return new Place {
                Proxy = proxy, View = nv, Zone = zl, Pos = proxy.transform.position,
                Rot = proxy.transform.rotation, Seed = nv.GetZDO().GetInt(ZDOVars.s_seed, 0),
                // The larger of the listed and the spawned exterior radius.
                Radius = Mathf.Max(zl.m_exteriorRadius, inst != null ? inst.m_exteriorRadius : 0f),
            };
        }

        /// <summary>
        /// Finds the nearest listed location whose ground distance from the player is within its
        /// exterior radius plus 4 and which sits under a LocationProxy. With radius 20, a player 23
        /// units away qualifies and one 25 away does not.
        /// </summary>
        internal static LocationProxy PlaceNear(Player p)
        {
            if (p == null || p.InInterior()) return null;
            LocationProxy best = null;
            float bestR = float.MaxValue;
            foreach (var l in Location.s_allLocations)
            {
                if (l == null || !PlaceKind(Utils.GetPrefabName(l.gameObject))) continue;
                var proxy = l.GetComponentInParent<LocationProxy>();
                if (proxy == null) continue;
                float d = Utils.DistanceXZ(l.transform.position, p.transform.position);
                if (d <= l.m_exteriorRadius + 4f && d < bestR) { best = proxy; bestR = d; }
            }
            return best;
        }

        /// <summary>
        /// ScanPlace compares these hashes with the values ZDO.GetPrefab returns.
        /// </summary>
        private static int Hash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();

        private static void NoteCreatures(GameObject go, HashSet<int> into)
        {
            // A character prefab counts itself, and a creature spawner counts the creature it
            // makes.
            if (go.GetComponent<Character>() != null) into.Add(Hash(go));
            var cs = go.GetComponent<CreatureSpawner>();
            if (cs != null && cs.m_creaturePrefab != null) into.Add(Hash(cs.m_creaturePrefab));

            // Every creature a spawn area can pick counts.
            var sa = go.GetComponent<SpawnArea>();
            if (sa != null && sa.m_prefabs != null)
                foreach (var d in sa.m_prefabs)
                    if (d?.m_prefab != null) into.Add(Hash(d.m_prefab));
        }

        // What one ruin stands built from, known without touching the world: where
        // everything in it stands, the destructibles with loot that always spawn, the
        // creatures that belong to it and the radius within which anything of it lies.
        private sealed class Layout
        {
            /// <summary>
            /// Starts at the listed exterior radius and grows to the farthest child's ground
            /// distance from the root.
            /// </summary>
            public float Reach;
            /// <summary>
            /// For each prefab hash, the positions of its copies relative to the root, in the
            /// root's unrotated frame.
            /// </summary>
            public readonly Dictionary<int, List<Vector3>> Spots = new Dictionary<int, List<Vector3>>();
            /// <summary>
            /// For each prefab hash, how many destructibles with guaranteed drops the blueprint
            /// holds.
            /// </summary>
            public readonly Dictionary<int, int> Always = new Dictionary<int, int>();
            public readonly HashSet<int> Creatures = new HashSet<int>();
        }

        /// <summary>
        /// Layouts by location prefab name, built once and then reused.
        /// </summary>
        private static readonly Dictionary<string, Layout> layouts = new Dictionary<string, Layout>();

        private static Layout LayoutOf(ZoneSystem.ZoneLocation zl)
        {
            if (zl == null) return null;
            // A cached layout is returned without loading the prefab.
            if (layouts.TryGetValue(zl.m_prefabName, out var known)) return known;
            zl.m_prefab.Load();
            try
            {
                var root = zl.m_prefab.Asset;
                // A missing asset returns null without caching, so a later call tries again.
                if (root == null) return null;
                var l = new Layout { Reach = zl.m_exteriorRadius };
                var at = root.transform.position;
                var inv = Quaternion.Inverse(root.transform.rotation);
                foreach (var nv in Utils.GetEnabledComponentsInChildren<ZNetView>(root))
                {
                    var go = nv.gameObject;
                    int prefab = Hash(go);
                    // Each child's offset is rotated into the root's unrotated frame, so it can be
                    // compared with offsets from a placed copy that has been turned back the same
                    // way.
                    Vector3 rel = inv * (go.transform.position - at);
                    if (!l.Spots.TryGetValue(prefab, out var spots)) l.Spots[prefab] = spots = new List<Vector3>();
                    spots.Add(rel);
                    // A child at relative (6, 2, 8) sits 10 units out on the ground plane, so
                    // Reach becomes at least 10.
                    l.Reach = Mathf.Max(l.Reach, new Vector2(rel.x, rel.z).magnitude);
                    NoteCreatures(go, l.Creatures);

                    // Destructibles with drops that are never left to chance, such as altars.
                    var drop = go.GetComponent<DropOnDestroyed>();
                    // A destructible counts when it is not a building piece, drops at least one
                    // item and is not under a RandomSpawn or RandomObject, so it is always present
                    // in the blueprint.
                    if (go.GetComponent<Destructible>() != null && go.GetComponent<WearNTear>() == null
                        && drop?.m_dropWhenDestroyed?.m_drops != null && drop.m_dropWhenDestroyed.m_drops.Count > 0
                        && go.GetComponentInParent<RandomSpawn>(true) == null
                        && go.GetComponentInParent<RandomObject>(true) == null)
                        l.Always[prefab] = l.Always.TryGetValue(prefab, out int n) ? n + 1 : 1;
                }
                layouts[zl.m_prefabName] = l;
                return l;
            }
            finally { zl.m_prefab.Release(); }
        }

        /// <summary>One ruin's reading of the world: what stands where its blueprint does, what lies
        /// among its rooms, and how much of it has been touched.</summary>
        internal sealed class PlaceScan
        {
            public readonly List<ZNetView> Natural = new List<ZNetView>();
            public readonly List<Character> Creatures = new List<Character>();
            public readonly List<ZDO> FarCreatures = new List<ZDO>();
            /// <summary>
            /// Number of containers found among the natural objects.
            /// </summary>
            public int Chests;
            /// <summary>
            /// Containers that had their default items added and now hold nothing.
            /// </summary>
            public int EmptyChests;
            public int AltarsMissing;
            public bool Loading;
            /// <summary>
            /// A place counts as spent when a chest has been emptied or a guaranteed destructible
            /// is gone.
            /// </summary>
            public bool Spent => EmptyChests > 0 || AltarsMissing > 0;
        }

        /// <summary>
        /// One saved room as a box: its position, inverse rotation and half-size with margin.
        /// </summary>
        private struct RoomBox { public Vector3 Pos; public Quaternion Inv; public Vector3 Half; }

        private static bool InRooms(List<RoomBox> rooms, Vector3 at)
        {
            foreach (var r in rooms)
            {
                // The point is moved into the room's own frame and tested against the half-size on
                // each axis.
                Vector3 rel = r.Inv * (at - r.Pos);
                if (Mathf.Abs(rel.x) <= r.Half.x && Mathf.Abs(rel.y) <= r.Half.y && Mathf.Abs(rel.z) <= r.Half.z)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds the generator's door prefabs, and the network prefabs of every saved room, to the
        /// names. It also adds each room as a box and its creature kinds to creatures.
        /// </summary>
        private static void AddRooms(DungeonGenerator g, List<RoomBox> rooms, HashSet<int> names, HashSet<int> creatures)
        {
            var zdo = g.m_nview != null && g.m_nview.IsValid() ? g.m_nview.GetZDO() : null;
            if (zdo == null || DungeonDB.instance == null) return;
            foreach (var dt in g.m_doorTypes)
                if (dt?.m_prefab != null) names.Add(Hash(dt.m_prefab));
            foreach (var r in Rooms(zdo))
            {
                var p = r.Item1;
                var pos = r.Item2;
                var rot = r.Item3;
                var rd = DungeonDB.instance.GetRoom(p);
                if (rd == null) continue;
                rd.m_prefab.Load();
                try
                {
                    var room = rd.m_prefab.Asset != null ? rd.m_prefab.Asset.GetComponent<Room>() : null;
                    if (room == null) continue;
                    rooms.Add(new RoomBox { Pos = pos, Inv = Quaternion.Inverse(rot),
                        Half = new Vector3(room.m_size.x, room.m_size.y, room.m_size.z) * 0.5f + Vector3.one * 1.5f });
                    foreach (var nv in rd.m_prefab.Asset.GetComponentsInChildren<ZNetView>(true))
                    {
                        names.Add(Hash(nv.gameObject));
                        NoteCreatures(nv.gameObject, creatures);
                    }
                }
                finally { rd.m_prefab.Release(); }
            }
        }

        /// <summary>What a ruin stands as right now, read read-only.</summary>
        internal static PlaceScan ScanPlace(Place place)
        {
            var scan = new PlaceScan();
            var layout = LayoutOf(place?.Zone);
            // Without a layout no scan is made and the caller gets null.
            if (layout == null) return null;

            var inv = Quaternion.Inverse(place.Rot);
            // 3 units of slack beyond the layout's reach.
            float reach = layout.Reach + 3f;

            var allObjects = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
            var candidates = new HashSet<ZNetView>();
            foreach (var nv in allObjects)
            {
                // The proxy's own view is never a candidate.
                if (nv == null || !nv.IsValid() || !nv.gameObject.activeInHierarchy || nv == place.View) continue;
                var at = nv.transform.position;
                if (Utils.DistanceXZ(at, place.Pos) > reach) continue;
                // Only prefabs that appear in the blueprint are considered.
                if (!layout.Spots.TryGetValue(nv.GetZDO().GetPrefab(), out var spots)) continue;
                Vector3 rel = inv * (at - place.Pos);
                bool near = false;
                foreach (var s in spots)
                {
                    float dx = s.x - rel.x, dz = s.z - rel.z;
                    // A view qualifies when some blueprint spot of its prefab is within 2.5 units
                    // on the ground (squared 6.25) and 8 vertically. Spot (4, 0, 0) and offset
                    // (5.5, 1, 1) differ by 1.5 and 1, which gives 3.25.
                    if (dx * dx + dz * dz < 6.25f && Mathf.Abs(s.y - rel.y) < 8f) { near = true; break; }
                }
                if (near) candidates.Add(nv);
            }

            var rooms = new List<RoomBox>();
            var dungeonNames = new HashSet<int>();
            var creatures = new HashSet<int>(layout.Creatures);
            // Dungeon generators among the candidates add their rooms and kinds.
            foreach (var nv in candidates)
            {
                var g = nv.GetComponent<DungeonGenerator>();
                if (g != null) AddRooms(g, rooms, dungeonNames, creatures);
            }
            // A second pass adds objects of dungeon prefab kinds that stand inside one of those
            // rooms, wherever they are relative to the blueprint spots.
            if (rooms.Count > 0)
                foreach (var nv in allObjects)
                {
                    if (nv == null || !nv.IsValid() || !nv.gameObject.activeInHierarchy
                        || nv == place.View || candidates.Contains(nv)) continue;
                    if (dungeonNames.Contains(nv.GetZDO().GetPrefab()) && InRooms(rooms, nv.transform.position))
                        candidates.Add(nv);
                }

            var prefabSeen = new Dictionary<int, int>();
            var boundSpawners = new HashSet<ZDOID>();
            foreach (var nv in candidates)
            {
                var go = nv.gameObject;
                // Player-owned objects are neither cleared nor counted.
                if (DungeonReawaken.PlayersThing(go)) continue;
                if (go.GetComponent<Character>() != null) continue;       // counted from the character registry below
                scan.Natural.Add(nv);
                int prefab = nv.GetZDO().GetPrefab();
                // Counts of each prefab found, for the guaranteed-destructible check below.
                prefabSeen[prefab] = prefabSeen.TryGetValue(prefab, out int n) ? n + 1 : 1;

                var c = go.GetComponent<Container>();
                if (c != null)
                {
                    scan.Chests++;
                    // A chest counts as emptied only if its default items were added and it now
                    // holds nothing. A chest never filled does not count.
                    if (nv.GetZDO().GetBool(ZDOVars.s_addedDefaultItems, false) && c.GetInventory() != null
                        && c.GetInventory().NrOfItems() == 0)
                        scan.EmptyChests++;
                }

                if (go.GetComponent<CreatureSpawner>() != null)
                {
                    // The id of the creature this spawner made, if any.
                    var boundZ = nv.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
                    if (!boundZ.IsNone()) boundSpawners.Add(boundZ);
                }
            }

            // Always-present residue is read as a count: a take-away leaves instances
            // missing even when their prefab still appears elsewhere in the zone.
            foreach (var need in layout.Always)
            {
                // Three guaranteed altars in the blueprint and one found means two are missing.
                int have = prefabSeen.TryGetValue(need.Key, out int n) ? n : 0;
                if (have < need.Value) scan.AltarsMissing += need.Value - have;
            }

            // A living creature belongs to the ruin when one of its spawners made it, or when
            // it is of the ruin's creature kinds and stands within reach or inside its rooms.
            foreach (Character c in Character.GetAllCharacters())
            {
                // Players and dead characters are never part of the ruin.
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                if (PlayersThing(c.gameObject)) continue;
                var zc = c.GetComponent<ZNetView>();
                if (zc == null || !zc.IsValid()) continue;
                var zid = zc.GetZDO().m_uid;
                // Removing the id marks a spawner's creature as found here. The ids left
                // afterwards are creatures with no character in the loaded list.
                if (!boundSpawners.Remove(zid)
                    && !(creatures.Contains(zc.GetZDO().GetPrefab())
                        && (Utils.DistanceXZ(c.transform.position, place.Pos) <= reach
                            || InRooms(rooms, c.transform.position))))
                    continue;
                scan.Creatures.Add(c);
            }

            // Leftover spawned creatures are taken when their ZDO exists, is not player-owned and
            // has no instance in the scene.
            foreach (var zid in boundSpawners)
            {
                var zdo = ZDOMan.instance?.GetZDO(zid);
                if (zdo == null || Dungeons.PlayersOwn(zdo)) continue;
                // Only those without an instance here.
                if (ZNetScene.instance.FindInstance(zid) != null) continue;
                scan.FarCreatures.Add(zdo);
            }

            // Anything of the place that has no instance yet means it is still loading.
            var loaded = new List<ZDO>();
            // The same zone-radius rule as in RebuildSteps, applied to the scan reach.
            int zones = Mathf.CeilToInt(reach / 64f) + 1;
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(place.Pos),
                new SimulationDistance(zones, 0, true), loaded, null);
            foreach (var z in loaded)
            {
                // Instantiated ZDOs are skipped; only ZDOs without an instance matter here.
                if (z == null || ZNetScene.instance.m_instances.ContainsKey(z)) continue;
                int prefab = z.GetPrefab();
                var at = z.GetPosition();
                if ((layout.Spots.ContainsKey(prefab) && Utils.DistanceXZ(at, place.Pos) <= reach)
                    || (dungeonNames.Contains(prefab) && InRooms(rooms, at)))
                {
                    // One ZDO of the place that has no instance is enough to mark the scan as
                    // loading.
                    scan.Loading = true;
                    break;
                }
            }

            return scan;
        }

        internal static bool UsePlaceFromBag(Player p, LocationProxy proxy, out string why)
        {
            why = null;
            var place = PlaceOf(proxy);
            if (p == null || place == null) return false;
            // Checks run in order: already renewing, no layout, loading, untouched. Each can stop
            // the request before any rune is sent.
            if (Renewing(place.View)) { why = L.Id("rune.place.renewing", "This place is being reawakened"); return false; }
            var scan = ScanPlace(place);
            if (scan == null) return false;
            if (scan.Loading) { why = L.Id("rune.place.loading", "This place is still loading, try again in a moment"); return false; }
            if (!scan.Spent) { why = L.Id("rune.place.untouched", "This place still holds its loot"); return false; }

            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("PT_GreatRuneOfAwakening") : null;
            var refund = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.Clone() : null;
            if (refund != null) { refund.m_dropPrefab = prefab; refund.m_stack = 1; }
            // The player's own position is sent as the requested point.
            return SendTo(p, place.View, PlaceRequestRpc, p.transform.position, refund, true);
        }

        internal static IEnumerable<int> PlaceSteps(Place place)
        {
            var nv = place?.View;
            // Every refusal throws, which Renew reports as failure.
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
                throw new InvalidOperationException("Place unavailable");
            var scan = ScanPlace(place);
            if (scan == null) throw new InvalidOperationException("Place layout unavailable");
            if (scan.Loading) throw new InvalidOperationException("Place content still loading");
            if (!scan.Spent) throw new InvalidOperationException("Place still holds its loot");
            // Yielding here puts the checks and the clearing in separate frames. Renew extends the
            // lease in between.
            yield return 0;
            // The place is scanned again because a frame has passed since the checks.
            int removed = Clear(place, ScanPlace(place));
            Respawn(place);
            Plugin.Log?.LogInfo($"[Places] {place.Name} at {place.Pos} reawakened: {removed} old objects removed, spawned again with seed {place.Seed}");
            // The number of removed objects is yielded as the last step.
            yield return removed;
        }

        private static int Clear(Place place, PlaceScan scan)
        {
            int removed = 0;
            foreach (Character c in scan.Creatures)
            {
                // Creatures that have an instance are claimed and destroyed through the scene.
                var z = c != null ? c.GetComponent<ZNetView>() : null;
                if (z == null || !z.IsValid()) continue;
                z.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                removed++;
            }
            foreach (var zdo in scan.FarCreatures)
            {
                // Creatures with no instance are taken over by this session and their ZDOs
                // destroyed directly.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                removed++;
            }
            foreach (var nv in scan.Natural)
            {
                if (nv == null || !nv.IsValid()) continue;
                nv.ClaimOwnership();
                var c = nv.GetComponent<Container>();
                // Chest contents are removed, not dropped, before the chest is destroyed.
                if (c != null && c.GetInventory() != null && c.GetInventory().NrOfItems() > 0) c.GetInventory().RemoveAll();
                var stand = nv.GetComponent<ItemStand>();
                // An item stand drops what it holds before it is destroyed.
                if (stand != null && stand.HaveAttachment()) stand.DropItem();
                ZNetScene.instance.Destroy(nv.gameObject);
                removed++;
            }
            return removed;
        }

        private static void Respawn(Place place)
        {
            var restore = Random.state;
            // respawning is set for the length of SpawnLocation, so KeepProxy and FreshRolls act
            // only during this spawn. The flag is cleared and the random state restored even if
            // spawning throws.
            respawning = true;
            try
            {
                // The location is spawned again from its saved seed, position and rotation in Full
                // mode, inside BossStars.Reborn.
                BossStars.Reborn(() => ZoneSystem.instance.SpawnLocation(place.Zone, place.Seed, place.Pos,
                    place.Rot, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false));
            }
            finally { respawning = false; Random.state = restore; }
        }

        /// <summary>Set while a place is spawned again: no new proxy is made for it and its
        /// chests roll their contents afresh.</summary>
        private static bool respawning = false;

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CreateLocationProxy))]
        private static class KeepProxy
        {
            /// <summary>
            /// Returning false skips the original, so no new proxy is made while a place is spawned
            /// again.
            /// </summary>
            private static bool Prefix() => !respawning;
        }

        /// <summary>
        /// Separate from UnityEngine.Random, so drawing a fresh seed does not advance the Unity
        /// sequence.
        /// </summary>
        private static readonly System.Random rolls = new System.Random();

        [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
        private static class FreshRolls
        {
            private static void Prefix(out Random.State __state)
            {
                // The Unity state is saved in every case. While respawning it is reseeded from
                // rolls, so chest contents differ from the seeded layout.
                __state = Random.state;
                if (respawning) Random.InitState(rolls.Next());
            }
            /// <summary>
            /// The saved state is put back after the chest is filled, so the rest of the seeded
            /// spawn goes on with the sequence it had.
            /// </summary>
            private static void Postfix(Random.State __state) { if (respawning) Random.state = __state; }
        }

    }
}
