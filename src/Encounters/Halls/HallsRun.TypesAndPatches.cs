/*
 * Holds HallsRun's fixed positions, static registries and per-run bookkeeping, plus two Harmony
 * patches. The ZNetScene.Awake patch builds the run's network prefab once at runtime under a
 * hidden shelf object that survives scene loads, then registers it with Content again in every
 * world. The Player.Update patch sweeps Kept at most once a second for the local player. Each
 * sweep destroys entries whose object is gone, entries farther than Reach from where they were
 * kept, and all of them once the player is below y 3000.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree.Encounters.Halls;

public partial class HallsRun : MonoBehaviour
{
    public static readonly Vector3 StartAt = new(85f, 0f, -16f);

    public static readonly Vector3 LobbyAt = new(-85f, 0f, -16f);
    /// <summary>
    /// Also passed as the room origin to DoorBlocked when HallsLanes places its kit pieces.
    /// </summary>
    public static readonly Vector3 RoomAt = new(0f, 0f, -80f);
    public static readonly Vector3 TreasuryAt = new(0f, 0f, 76f);

    public static readonly List<HallsRun> Runs = [];
    private readonly List<HallsProp> props = [];
    private int lobbySetFloor = -1;
    /// <summary>
    /// Objects kept by string id, with the position each was kept at; SweepKept clears them.
    /// </summary>
    internal static readonly Dictionary<string, (GameObject go, Vector3 at)> Kept =
        new();
    private int goWho = -1;
    private int goNode = -1;
    private readonly Dictionary<Hazard, float> nextHazard = [];

    private static readonly string[] breakables =
        ["=prop-break-barrel", "=prop-break-urn", "=prop-break-crate",
         "=prop-break-basket", "=prop-break-rack"];
    private static int floorMask = -1;

    private static readonly Dictionary<string, bool> live = [];
    private static readonly Dictionary<string, List<(string, Vector3, Quaternion)>> roomPicks = [];

    private sealed class Pending
    {
        public float At;
        public string Id;
        public Vector3 Pos;
        public int Role;
        public int Idx;
        public int Native;
        public bool Elite;
        public bool Boss;
        public bool Mist;
    }
    private readonly List<Pending> pending = [];
    private string idSeen = "";
    private float awaySince = -1f;
    private readonly Dictionary<ZDOID, (int role, Vector3 pos, bool bullet)> known = new();
    private readonly Dictionary<long, System.Action<bool, string>> waiting = new();

    public enum Act
    {
        Vote,
        Died,
        Quit,
        Open,
        Take,
        Break,
        Hit,
        Light,
        Relic,
        Place,
        Seal,
        Back,
        Altar,
        Lever,
        Vault,
    }

    public enum FxKind
    {
        Message,
        Decision,
        Go,
        Mark,
        Strike,
        Pool,
        Blizzard,
        Wisp,
        Plate,
        Mine,
        Darts,
        Tile,
        Key,
        Pay,
        Clear,
        Claim,
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class RegisterPrefab
    {
        private static void Postfix()
        {
            try
            {
                /// Built at runtime, like every other network prefab we make:
                /// no asset or bundle needed. Persistent and distant.
                if (prefab == null) {
                    // The shelf is inactive and kept across scene loads, so the template under it
                    // stays dormant and is not unloaded between worlds.
                    if (shelf == null)
                    {
                        GameObject tpl = new("PoV_Halls_Templates");
                        tpl.SetActive(false);
                        Object.DontDestroyOnLoad(tpl);
                        shelf = tpl.transform;
                    }
                    // The prefab is static, so the template is built once and the same object is
                    // reused in later worlds.
                    GameObject go = new(PrefabId);
                    go.transform.SetParent(shelf, false);
                    ZNetView nv = go.AddComponent<ZNetView>();
                    nv.m_persistent = true;
                    nv.m_type = ZDO.ObjectType.Default;
                    nv.m_distant = true;
                    // HallsRun sits on the template, so every spawned copy carries its run
                    // component.
                    go.AddComponent<HallsRun>();
                    prefab = go;
                }
                // re-registered every world: a fresh world has a new scene
                Content.Prefab(prefab);
            }
            catch (System.Exception e) { Plugin.Log?.LogWarning(
                "[Чертоги] префаб забега: " + e.Message); }
        }
    }

    /// One throttled sweep a second while anything is kept: each pass drops
    /// what is already gone, what was left beyond reach, and everything once
    /// the player is below the halls' height.
    [HarmonyPatch(typeof(Player), "Update")]
    private static class SweepKept
    {
        /// <summary>
        /// Time of the next allowed sweep; a single static value for the whole patch.
        /// </summary>
        private static float next;
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer
                || Kept.Count == 0 || Time.time < next)
                return;
            next = Time.time + 1f;
            // The keys are copied to a list, so entries can be removed while looping.
            foreach (string id in Kept.Keys.ToList())
            {
                (GameObject go, Vector3 at) = Kept[id];
                // Entries whose object was already destroyed are removed too, so no null objects
                // remain in Kept after a sweep.
                if (go == null || HallsRooms.Flat(__instance.transform.position, at)
                    > Reach || __instance.transform.position.y < 3000f)
                {
                    // The object is destroyed only if it still exists; the entry is removed in
                    // both cases.
                    if (go != null) Object.Destroy(go);
                    Kept.Remove(id);
                }
            }
        }
    }
}
