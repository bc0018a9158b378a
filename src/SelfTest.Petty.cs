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

    private static int MinionHudBarCount(ref aak a)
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
        var inBag = a.bag.GetAllItems().Last(x => x.m_dropPrefab == go);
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
    private static Beacon BeaconTick(ref Utility1113Scope a)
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

    private static GameObject PlacePiece(string id, Vector3 at, ref abz a)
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

    private static void gln(bool ok, string text, ref Xbow1024Tally a) { if (!ok) a.bad++; Line("  " + text + (ok ? "" : " ! FAIL")); }

    // The working values the checks above share, one struct per scenario.
    private struct zy { public int bad; }
    private struct aak { public int bad; public InventoryGui gui; public RectTransform weight, panel, bag; public GameObject bar; }
    private struct aap { public Inventory bag; }
    private struct aaz { public Player p; public Character m, foe; public Vector3 fwd; }
    private struct Utility1113Scope { public SE_Finder se; }
    private struct abh { public int bad; }
    private struct abi { public Fireplace fp; public System.Reflection.MethodInfo checkWet; public Collider ground; public RaycastHit gh; }
    private struct abk { public Player p; }
    private struct abp { public System.IFormatProvider inv; }
    private struct abu { public int bad; public Player p; }
    private struct abv { public TreeBase tb; }
    private struct abw { public ZNetView nv; }
    private struct abx { public int bad; }
    private struct abz { public int bad; public Player p; public List<GameObject> made; }
    private struct ach { public int bad; public System.Action<bool> result; public string label; }
    private struct acm { public int bad; public Player p; public ItemDrop.ItemData bolts; }
}
