using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>Sibling-indexed path of up to six transforms ending at t.</summary>
    internal static string WalkLabelOf(Transform t)
    {
        var path = new List<string>();
        // Walks upward from t, so the path keeps the six nearest ancestors and t is last; sibling
        // indexes tell apart objects that share a name.
        for (var c = t; c != null && path.Count < 6; c = c.parent) path.Insert(0, c.name + "#" + c.GetSiblingIndex());
        return string.Join("/", path.ToArray());
    }

    /// <summary>True when the first step of a " > " chain ends with a star.</summary>
    internal static bool HitStarred(string hits) => hits.Split(new[] { " > " }, System.StringSplitOptions.None)[0].EndsWith("*");

    /// <summary>Strips markup tags from a readout.</summary>
    internal static string PlainOf(string l) => System.Text.RegularExpressions.Regex.Replace(l ?? "", "<[^>]+>", "");

    private static void T(bool ok, string s, ref zy a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

    /// <summary>Births without and with the splinter tag, middle hit delay, whether every hit was flagged, and the hit count.</summary>
    internal static (int born, int splinters, float over100ms, bool allShieldbreaker, int samples) VennerClockOf()
    {
        // The middle of the sorted delays is taken; with an even count this is the upper of the
        // two middle values, e.g. 4 delays give index 2.
        var deltas = u24Hits.Select(x => x.Item1).OrderBy(x => x).ToList();
        return (u24Born.Count(n => !n.Contains("splinter")), u24Born.Count(n => n.Contains("splinter")),
            deltas.Count > 0 ? deltas[deltas.Count / 2] : 0f, u24Hits.All(x => x.Item2), u24Hits.Count);
    }

    /// <summary>Leading number and signed adjustment from a "total N ±M" probe, else from a "| name N ±M" readout; (-1, 0) when neither matches.</summary>
    internal static (int meal, int liquid) MealOf(string probe)
    {
        var m = System.Text.RegularExpressions.Regex.Match(probe ?? "", @"^total (\d+)(?: ([+−])(\d+))?");
        if (!m.Success) m = System.Text.RegularExpressions.Regex.Match(probe ?? "", @"\| \w+ (\d+)(?: ([+−])(\d+))?");
        if (!m.Success) return (-1, 0);
        // The sign may be an ASCII plus or a Unicode minus; anything but "+" counts as negative,
        // so "total 12 −3" gives (12, -3).
        int monee = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) * (m.Groups[2].Value == "+" ? 1 : -1) : 0;
        return (int.Parse(m.Groups[1].Value), monee);
    }

    private static void O(bool ok, string s, ref aak a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

    private static RectTransform Region(string name, ref aak a)
    {
        RectTransform r = name switch
        {
            "Armour" => a.gui.m_armor ? a.gui.m_armor.transform.parent as RectTransform : null,
            "Weight" => a.weight,
            _ => a.panel.Find(name) as RectTransform,
        };
        // Regions that are missing or hidden in the hierarchy come back as null, so a caller can
        // tell they are not shown.
        return (r != null && r.gameObject.activeInHierarchy) ? r : null;
    }

    /// <summary>Panel-local rect of the bag.</summary>
    private static Rect FirstArmourCell(ref aak a)
    {
        var corners = new Vector3[4];
        a.bag.GetWorldCorners(corners);
        // Corner 0 is bottom-left and corner 2 is top-right, converted into panel space so the
        // rect can be compared with other panel-local rects.
        Vector2 min = a.panel.InverseTransformPoint(corners[0]), max = a.panel.InverseTransformPoint(corners[2]);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    private static int HudBars(ref aak a)
    {
        Transform root = a.bar ? a.bar.transform.Find("PT_MinionHud") : null, bars = root ? root.Find("bars") : null;
        int n = 0;
        if (bars) foreach (Transform t in bars) if (t.gameObject.activeSelf) n++;
        return n;
    }

    /// <summary>Adds one of go to the bag and returns the bag's copy with durability at share of its maximum.</summary>
    private static ItemDrop.ItemData PackLoot(GameObject go, float share, ref aap a)
    {
        var it = go.GetComponent<ItemDrop>().m_itemData.Clone();
        it.m_dropPrefab = go;
        it.m_stack = 1;
        a.bag.AddItem(it);
        // The copy in the bag is looked up again because the bag may stack or store the item as
        // its own object; durability is set on that copy.
        var inBag = a.bag.GetAllItems().First(x => x.m_dropPrefab == go);
        inBag.m_durability = inBag.GetMaxDurability() * share;
        return inBag;
    }

    internal static float RolledOf(ItemDrop.ItemData it, string def) => GearEnvelope.Of(it)?.Affixes.FirstOrDefault(x => x.Def == def) is { Mods.Count: > 0 } affix ? affix.Mods[0].Rolled : 0f;

    /// <summary>Whether the set mentions x, has a rule keyed on it or its flat form, or carries a value for it.</summary>
    internal static bool StatSetsTouch(StatSet st, Stat x)
    {
        // Rules may be keyed on the flat form of the stat, so both keys are checked.
        Stat pair = Attrs.Normalize(x, Form.Flat).Item1;
        return st.Mentions(x) || st.Rules.Any(r => r.Key == x || r.Key == pair) || st.Get(x) != 0 || st.Flat(x) != 0;
    }

    internal static bool Near(float a, float b, float d = 0.02f) => Mathf.Abs(a - b) <= d;

    /// <summary>Sets the minion's life value to 9999.</summary>
    internal static void KeepAlive(Character c) => c.GetComponent<ZNetView>().GetZDO().Set("pt_minion_life", 9999f);

    /// <summary>Five 100-slash hits on the foe from the minion placed 1.5m ahead of the player; returns the least slash left after a hit.</summary>
    private static float HitThrough(ref aaz a)
    {
        a.m.transform.position = a.p.transform.position + a.fwd * 1.5f;
        float least = float.MaxValue;
        for (int i = 0; i < 5; i++)
        {
            var hit = new HitData { m_point = a.foe.GetCenterPoint(), m_dir = a.fwd };
            hit.m_damage.m_slash = 100f;
            hit.SetAttacker(a.m);
            a.foe.Damage(hit);
            // The hit's slash is read after Damage, so the lowest value shows how much the foe's
            // defenses let through across the five hits.
            least = Mathf.Min(least, hit.m_damage.m_slash);
        }
        return least;
    }

    /// <summary>Undodgeable, unblockable million-slash hit from the foe.</summary>
    private static void PackHall(Character c, ref aaz a)
    {
        var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = a.fwd, m_hitType = HitData.HitType.EnemyHit, m_dodgeable = false, m_blockable = false };
        hit.m_damage.m_slash = 1e6f;
        hit.SetAttacker(a.foe);
        c.Damage(hit);
    }

    /// <summary>Forces the status effect to poll for a beacon right away and returns what it found.</summary>
    private static Beacon BeaconTick(ref abd a)
    {
        // A timer of 2 and a cleared beacon force the next short update to run a fresh beacon
        // search instead of keeping the old result.
        a.se.m_updateBeaconTimer = 2f;
        a.se.m_beacon = null;
        a.se.UpdateStatusEffect(0.01f);
        return a.se.m_beacon;
    }

    internal static string PctOf(float v) => (v * 100f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>4 Spirit, 3 Poison, 2 Lightning, 1 Frost, 0 Fire; -1 for anything else.</summary>
    internal static int ElementIndex(HitData.DamageType t) => t switch
    {
        HitData.DamageType.Spirit => 4, HitData.DamageType.Poison => 3, HitData.DamageType.Lightning => 2,
        HitData.DamageType.Frost => 1, HitData.DamageType.Fire => 0, _ => -1
    };

    private static void T(bool ok, string s, ref abh a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

    /// <summary>Runs the fireplace's wet check and reads back its private m_wet.</summary>
    private static bool CheckWetOf(ref abi a)
    {
        if (a.fp == null) return false;
        a.checkWet.Invoke(a.fp, null);
        // m_wet is private, so it is read by reflection right after the wet check has run.
        return HarmonyLib.Traverse.Create(a.fp).Field("m_wet").GetValue<bool>();
    }

    private static bool OkFire(ref abi a) => a.ground != null && Cinder.CanBurn(a.ground, a.gh.point, out _, 1f);

    /// <summary>Instantiates the named prefab at pos, or returns null if it isn't registered.</summary>
    internal static GameObject Spawn(string id, Vector3 pos)
    {
        var prefab = ZNetScene.instance.GetPrefab(id);
        return prefab == null ? null : Object.Instantiate(prefab, pos, Quaternion.identity);
    }

    private static bool SolidIgnored(GameObject go, ref abk a)
    {
        if (go == null) return false;
        // First throws when the player has no solid collider; the piece side uses FirstOrDefault
        // and gives false when it has none.
        var pc = a.p.GetComponentsInChildren<Collider>().First(c => !c.isTrigger);
        var gc = go.GetComponentsInChildren<Collider>().FirstOrDefault(c => !c.isTrigger);
        return gc != null && Physics.GetIgnoreCollision(pc, gc);
    }

    private static string F(float v, ref abp a) => v.ToString("0.##", a.inv);

    /// <summary>Double-quotes v, turning inner double quotes into single ones.</summary>
    internal static string Q(string v) => "\"" + (v ?? "").Replace("\"", "'") + "\"";

    internal static string SeedFor(string crop) => CraftItems.SeedFor(crop)?.name ?? "-";

    private static void T(bool ok, string s, ref abu a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

    /// <summary>
    /// Health falls back to the target's configured health when the network object has no stored
    /// value yet.
    /// </summary>
    private static float Hp(ref abv a, ref abw b) => b.nv.GetZDO().GetFloat(ZDOVars.s_health, a.tb.m_health);

    /// <summary>Fire hit of SweepRadius at the target, dealt by the player.</summary>
    private static HitData BoltHit(bool ranged, Skills.SkillType skill, ref abu a, ref abv b)
    {
        var hit = new HitData
        {
            m_point = b.tb.transform.position + Vector3.up,
            m_dir = ((Character)a.p).transform.forward,
            m_ranged = ranged,
            m_skill = skill,
            m_toolTier = 0,
        };
        hit.m_damage.m_fire = SweepRadius;
        hit.SetAttacker((Character)a.p);
        return hit;
    }

    private static void T(bool ok, string s, ref abx a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

    internal static bool NearEq(float a, float b) => Mathf.Abs(a - b) < 0.001f;

    private static void T(bool ok, string s, ref abz a) { if (!ok) a.bad++; Line("  " + (ok ? "PASS " : "FAIL ") + s); }

    private static GameObject Piece(string id, Vector3 at, ref abz a)
    {
        var prefab = ZNetScene.instance.GetPrefab(id);
        if (prefab == null) { Line("  ! no prefab " + id); return null; }
        // The piece is dropped onto the ground height when the zone system can report it;
        // otherwise the given height stays.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float g)) at.y = g;
        var go = Object.Instantiate(prefab, at, Quaternion.identity);
        a.made.Add(go);
        // Setting the creator to the test player marks the piece as built by that player.
        go.GetComponent<global::Piece>()?.SetCreator(a.p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        return go;
    }

    private static void T(bool ok, string text, ref ach a)
    {
        a.result.Invoke(ok);
        Line("  " + (ok ? "OK   " : "FAIL ") + a.label + ": " + text);
    }

    private static void T(bool ok, string s, ref acm a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

    internal static Mod ExtraShotsMod(float n) => new Mod(Stat.ExtraProjectiles, n, false) { Form = Form.Flat };

    /// <summary>
    /// With no bolts item the count is taken for an empty name.
    /// </summary>
    private static int BoltsInBag(ref acm a) => a.p.GetInventory().CountItems(a.bolts != null ? a.bolts.m_shared.m_name : "", -1, true);

    private static void T(bool ok, string text, ref acn a) { if (!ok) a.bad++; Line("  " + text + (ok ? "" : " ! FAIL")); }

    private static class BerserkerShowcase
    {
        public static bool On;
        public static Player Player;
        public static Character Focus;
        public static Vector3 Forward;

        private static int mask;

        private static bool Blocked(Vector3 from, Vector3 to)
        {
            // The mask is built on first use; a mask of 0 means it has not been built yet.
            if (mask == 0) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            var off = to - from;
            // A 0.25m sphere rather than a ray also catches gaps too narrow for the camera to see
            // through.
            return Physics.SphereCast(from, 0.25f, off.normalized, out _, off.magnitude, mask, QueryTriggerInteraction.Ignore);
        }

        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class Place
        {
            private static bool Prepare() => true;

            /// <summary>Seats the camera behind and beside the player, aimed between the player and a nearby focus; tries the other side, then straight behind, when the view is blocked.</summary>
            private static void Postfix(GameCamera __instance)
            {
                if (!On || Player == null) return;

                Vector3 fwd = Forward;
                fwd.y = 0f;
                // A near-zero horizontal Forward, such as one pointing straight up or never set,
                // falls back to the player's facing so Normalize has a direction to work with.
                if (fwd.sqrMagnitude < 1e-4f) fwd = Player.transform.forward;
                fwd.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, fwd);

                // The view aims midway between the player and the focus only while the focus is
                // within 6m (36 is 6 squared); otherwise it aims just ahead of the player.
                Vector3 aim = Focus != null && (Focus.transform.position - Player.transform.position).sqrMagnitude < 36f
                    ? (Player.transform.position + Focus.transform.position) * 0.5f
                    : Player.transform.position + fwd * 0.6f;
                aim += Vector3.up * 1.0f;

                // The camera tries the right shoulder first, then the left, and last a close spot
                // straight behind that is used without a blocked check.
                Vector3 eye = Player.transform.position - fwd * ArenaFlat + side * 2.6f + Vector3.up * 1.6f;
                if (Blocked(aim, eye))
                {
                    Vector3 other = Player.transform.position - fwd * ArenaFlat - side * 2.6f + Vector3.up * 1.6f;
                    eye = !Blocked(aim, other) ? other : Player.transform.position - fwd * 2.8f + Vector3.up * 1.9f;
                }

                __instance.transform.position = eye;
                __instance.transform.rotation = Quaternion.LookRotation(aim - eye);
            }
        }
    }

    /// <summary>Adds a network QA note with the mead jarl counters once the local player has spawned.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class MeadJarlNotes
    {
        private static bool added;

        private static bool Prepare() => true;

        private static void Postfix(Player __instance)
        {
            // The note is added once per session, only for the local player; later spawns and
            // other players are skipped.
            if (added || __instance != Player.m_localPlayer) return;
            added = true;
            NetQA.HelperNotes.Add(() => "meadjarl: " + MeadJarlGift.LastNote + ", aura applied " + MeadJarlBarrel.AuraApplied + ", brew poisonings " + MeadJarl.BrewPoisonings);
        }
    }

    [HarmonyPatch(typeof(AudioMan), "Update")]
    private static class Silent
    {
        private static void Postfix()
        {
            // Volume is forced to zero after every audio update, since the audio manager's own
            // update runs first each frame.
            if (On) AudioListener.volume = 0f;
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class Vanilla
    {
        /// <summary>
        /// The high priority runs this prefix before lower-priority ones, so the list holds the
        /// item names present before they can add to it; it fills once per run, when the list is
        /// empty.
        /// </summary>
        [HarmonyPriority(900)]
        private static void Prefix(ObjectDB __instance)
        {
            if (!On || vanilla.Count > 0 || __instance.m_items == null) return;
            foreach (var g in __instance.m_items)
                if (g != null) vanilla.Add(g.name);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "Update")]
    private static class Menu
    {
        private static void Postfix(FejdStartup __instance)
        {
            if (!On || Time.time < at) return;
            try
            {
                var t = Traverse.Create(__instance);
                // The network host phase runs once: step moves to 9 before the server arguments
                // are parsed, so a failed parse or a throw never retries on the next frame.
                if (Phase == "nethost534")
                {
                    if (step != 0) return;
                    step = 9;
                    if ((bool)AccessTools.Method(typeof(FejdStartup), "ParseServerArguments").Invoke(__instance, null))
                    {
                        ZNet.m_onlineBackend = OnlineBackendType.CustomSocket;
                        AccessTools.Method(typeof(FejdStartup), "LoadMainScene").Invoke(__instance, null);
                    }
                    return;
                }
                // A reconnect request from step 2 or later drops back to step 1 with a
                // three-second wait, so the next frame that passes the time gate rejoins the host.
                if (NetworkClient && hmReconnect && step >= 2)
                {
                    hmReconnect = false;
                    step = 1;
                    inWorldSince = -1f;
                    at = Time.time + 3f;
                    Say("переподключение");
                    return;
                }
                if (NetworkClient && step == 1)
                {
                    // The client clears any server role before pointing at the loopback host on
                    // QaPort, then loads the main scene and moves to step 2.
                    ZNet.SetServer(false, false, false, "", "");
                    ZNet.SetServerHost("127.0.0.1", QaPort, OnlineBackendType.CustomSocket);
                    AccessTools.Method(typeof(FejdStartup), "LoadMainScene").Invoke(__instance, null);
                    step = 2;
                    return;
                }
                // Step 0 picks the character, step 1 picks and starts the world, and 9 stops the
                // menu driver; the at time gates each step so the menu can settle between them.
                if (step == 0)
                {
                    if (!PlayerProfile.HaveProfile(ProfileName))
                    {
                        var p = new PlayerProfile(ProfileName, FileHelpers.FileSource.Local);
                        p.SetName(ProfileName == Name ? "PoVSelfTest" : "PoVSelfTestB");
                        p.Save();
                        SaveSystem.InvalidateCache(SaveDataType.Character);
                        // Clearing the cached profile list makes the menu reload it, so the
                        // profile just saved can be selected by name.
                        t.Field("m_profiles").SetValue(null);
                    }
                    t.Method("SetSelectedProfile", [ProfileName]).GetValue();
                    __instance.OnCharacterStart();
                    step = 1;
                    at = Time.time + 2f;
                    Say("персонаж выбран");
                }
                else if (step == 1)
                {
                    if (!global::World.HaveWorld(World))
                    {
                        new global::World(World, "PoVTest01") { m_fileSource = FileHelpers.FileSource.Local, m_needsDB = false }
                            .SaveWorldFWLData(System.DateTime.Now);
                        SaveSystem.InvalidateCache(SaveDataType.World);
                    }
                    // The world list is refreshed after the save so the new world can be found by
                    // name; when it is missing the driver stops at step 9 rather than starting
                    // another world.
                    t.Method("UpdateWorldList", [true]).GetValue();
                    var worlds = t.Field("m_worlds").GetValue<List<global::World>>();
                    int i = worlds.FindIndex(w => w.m_name == World);
                    if (i < 0)
                    {
                        Say("мир не найден");
                        step = 9;
                        return;
                    }
                    t.Method("SetSelectedWorld", [i, false]).GetValue();
                    __instance.OnWorldStart();
                    // A listening run turns the started world into a server on the custom socket
                    // backend.
                    if (NetworkListen)
                    {
                        ZNet.m_onlineBackend = OnlineBackendType.CustomSocket;
                        ZNet.SetServer(true, true, false, World, "", worlds[i]);
                    }
                    step = 2;
                    Say("мир запущен");
                }
            }
            catch (System.Exception e)
            {
                Say("меню: " + e);
                step = 9;
            }
        }
    }
}
