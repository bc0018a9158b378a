/*
 * In-game self-test steps for the passive tree, each of which sets passive rows with Rows, waits
 * with W and reports a pass or fail through Ac or C1027. The item checks add or equip items on the
 * local player, then change shared item data or a look key and undo or remove them afterwards. The
 * combat block clears a failure counter, turns on god mode, moves to the arena and runs each
 * sub-test through Safe. The C1027Damage and C1027Rpc handlers (which take a Harmony-style
 * __instance) gather the damage dealt to c1027Target into c1027Seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Gear;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Checks that the Fitted Set mastery raises the bow prefab's max quality by exactly one and
    /// that the carried bow follows it, then that clearing the rows puts both back.
    /// </summary>
    private static System.Collections.IEnumerator Bugs1Fitted(Player p)
    {
        var inv = p.GetInventory();
        // Starting with no rows and syncing after the wait means that vanilla is read as the
        // unmodified limit. For example, 4 here means Fitted Set must give 5.
        Rows(Array.Empty<Mod>());
        yield return W(0.2f);
        CraftSmith.SyncLimits();

        var proto = ObjectDB.instance.GetItemPrefab("BowHuntsman")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        var it = inv.AddItem("BowHuntsman", 1, 1, 0, 0L, "", false, false);
        if (proto == null || it == null) { Ac(false, "t2075: no BowHuntsman"); yield break; }
        int vanilla = proto.m_maxQuality;

        Rows(new[] { new Mod(Stat.FittedSet, 1f, false) });
        yield return W(0.3f);
        CraftSmith.SyncLimits();
        // The carried bow must hold its own shared data object (not proto), yet its limit must
        // still equal the prefab's.
        Ac(it.m_shared != proto && proto.m_maxQuality == vanilla + 1 && it.m_shared.m_maxQuality == proto.m_maxQuality,
            $"t2075: Fitted Set - prefab {vanilla} -> {proto.m_maxQuality}, the carried bow {it.m_shared.m_maxQuality}");

        Rows(Array.Empty<Mod>());
        yield return W(0.3f);
        CraftSmith.SyncLimits();
        Ac(proto.m_maxQuality == vanilla && it.m_shared.m_maxQuality == vanilla,
            $"t2075: mastery gone - prefab {proto.m_maxQuality}, bow {it.m_shared.m_maxQuality} ({vanilla})");

        inv.RemoveItem(it);
    }

    private static System.Collections.IEnumerator Bugs1Quiver(Player p)
    {
        // The quiver check needs the equipment-cell module, so it is skipped while that module is
        // off.
        if (!Gear.Module.On) { Line("  t2111: equipment cells off - skipped"); yield break; }
        var inv = p.GetInventory();
        var q = Give(p, "PoV_QuiverLeather");
        yield return W(0.3f);
        // The 1.5 s wait gives equipping time to move the quiver into its slot cell. The check
        // then needs the worn item, the grid position and Gear.State to agree.
        p.UseItem(inv, q, true);
        yield return W(1.5f);
        var pos = EquipRows.Pos(inv, Gear.Slot.Quiver);
        Ac(QuiverSlot.Get(p) == q && q.m_gridPos == pos && Gear.State.Item(p, Gear.Slot.Quiver) == q,
            $"t2111: worn {QuiverSlot.Get(p) == q}, at {q.m_gridPos} - the quiver cell {pos}");

        // Setting the look key should, after a wait, make the ZDO int "pt.quiver.item" carry the
        // stable hash of the look prefab's name instead of the quiver's own.
        q.m_customData["selnotix.equipment.v1.look"] = "PoV_QuiverTroll:0";
        yield return W(1.5f);
        int worn = p.m_nview.GetZDO().GetInt("pt.quiver.item", 0);
        Ac(worn == "PoV_QuiverTroll".GetStableHashCode(),
            $"t2107: look PoV_QuiverTroll - worn model hash {worn} ({"PoV_QuiverTroll".GetStableHashCode()})");
        q.m_customData.Remove("selnotix.equipment.v1.look");
        yield return W(1.5f);
        worn = p.m_nview.GetZDO().GetInt("pt.quiver.item", 0);
        Ac(worn == "PoV_QuiverLeather".GetStableHashCode(),
            $"t2107: look reset - worn model is its own again {worn == "PoV_QuiverLeather".GetStableHashCode()}");

        // Unequipping before removing makes sure the item is not removed while it is worn.
        p.UnequipItem(q, true);
        yield return W(0.5f);
        inv.RemoveItem(q);
    }

    /// <summary>
    /// For each quiver kind, checks that the worn mesh's opening points upward in the space of its
    /// attach parent.
    /// </summary>
    private static void Bugs1QuiverUp()
    {
        foreach (var kind in Quivers.Kinds)
        {
            var go = ObjectDB.instance.GetItemPrefab(kind.Id);
            var mf = go != null
                ? go.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.name.StartsWith("PT_Worn_"))
                : null;
            // Unity only lets vertices be read from a mesh marked readable, so other meshes are
            // logged and skipped instead of failing.
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable)
            { Line($"  t2106: {kind.Id} - no readable worn mesh, skipped"); continue; }
            var attach = mf.transform.parent;
            var verts = mf.sharedMesh.vertices
                .Select(x => attach.InverseTransformPoint(mf.transform.TransformPoint(x))).ToArray();
            float low = verts.Min(x => x.y), high = verts.Max(x => x.y);
            var centre = new Vector3(verts.Average(x => x.x), 0f, verts.Average(x => x.z));
            float reach = verts.Max(x => (new Vector2(x.x - centre.x, x.z - centre.z)).magnitude);
            // The mouth is everything within 40% of the reach of the vertical axis.
            var lips = verts.Where(x => new Vector2(x.x - centre.x, x.z - centre.z).magnitude < 0.4f * reach).ToArray();
            // cap is the rise from the lowest vertex to the lowest vertex near the axis, and floor
            // is the drop from the highest vertex to the highest one near it. For example, with
            // vertices spanning y 0 to 0.6 and axis vertices only at y 0 to 0.02, cap is 0 and
            // floor is 0.58, so the check passes; a flipped mesh gives the reverse.
            float cap = lips.Length > 0 ? lips.Min(x => x.y) - low : 0f;
            float floor = lips.Length > 0 ? high - lips.Max(x => x.y) : 0f;
            Ac(lips.Length > 0 && cap < floor,
               $"t2106: {kind.Id} mouth up - the cap {cap:0.###} m from the bottom, the floor {floor:0.###} m under the mouth");
        }
    }

    /// <summary>
    /// Counts every non-zero modifier that has an icon and lists those that the icon registry
    /// cannot find.
    /// </summary>
    private static void Bugs1EnemyModIcons()
    {
        int total = 0;
        var missing = new List<string>();
        foreach (RarityMods.Mod m in Enum.GetValues(typeof(RarityMods.Mod)))
        {
            if ((long)m == 0) continue;
            string icon = RarityMods.Icon(m);
            if (icon == null) continue;
            total++;
            if (UI.IconRegistry.Maybe(icon) == null) missing.Add(icon);
        }
        // total must be above zero, so an enum with no icons at all fails instead of passing
        // vacuously.
        Ac(total > 0 && missing.Count == 0,
            $"t2096: modifier icons load - {total - missing.Count}/{total}" + (missing.Count > 0 ? ", missing " + string.Join(AgComma, missing) : ""));
    }

    /// <summary>
    /// Builds a one-entry drop table for each vein ore and needs both the scent compass and map
    /// sight to recognise it.
    /// </summary>
    private static void Bugs1VeinOres()
    {
        int total = 0;
        var missing = new List<string>();
        foreach (var v in RunicCraft.Veins.All)
        {
            var go = ObjectDB.instance.GetItemPrefab(v.Ore);
            // An ore with no item prefab still counts in total and is reported as missing.
            if (go == null) { total++; missing.Add(v.Ore + " (no item)"); continue; }
            var table = new DropTable { m_drops = new List<DropTable.DropData>
                { new DropTable.DropData { m_item = go, m_stackMin = 1, m_stackMax = 1, m_weight = 1f } } };
            total++;
            if (UI.ScentCompass.OreOf(table) == null || !MapSight.Sights(table))
                missing.Add(v.Ore);
        }
        Ac(total > 0 && missing.Count == 0,
            $"t2113: vein ores sensed and sighted - {total - missing.Count}/{RunicCraft.Veins.All.Count}" + (missing.Count > 0 ? ", blind to " + string.Join(AgComma, missing) : ""));
        // Each ore's map sight must be gated by the boss key shown here.
        Ac(MapSight.OreSightBoss("PT_OreThunderCopper") == "defeated_eikthyr"
            && MapSight.OreSightBoss("PT_OreWhisperSilver") == "defeated_goblinking",
            $"t2113: vein ores follow progression - thunder copper {MapSight.OreSightBoss("PT_OreThunderCopper")}, whisper silver {MapSight.OreSightBoss("PT_OreWhisperSilver")}");
    }

    /// <summary>
    /// Opens the tree window and asks it to fit a 5000 px tooltip. It passes when the shown height
    /// x is no taller than the window height y.
    /// </summary>
    private static System.Collections.IEnumerator Bugs1TallTip()
    {
        UI.TreeWindow.Ensure();
        var w = UI.TreeWindow.Instance;
        if (w == null) { Ac(false, "t2101: no tree window"); yield break; }
        w.Open();
        yield return W(1.0f);
        var fit = w.TestTipFit(5000f);
        Ac(fit.y > 0 && fit.x <= fit.y,
            $"t2101: a 5000 px tooltip shows {fit.x:0} px tall in a {fit.y:0} px window");
        // Toggle flips the window's state, so it is called only while the window is still open.
        if (UI.TreeWindow.IsOpen) w.Toggle();
    }

    private static bool Bugs1023bFirst() => !bugs1023bTakeClick;

    /// <summary>
    /// Appends one diagnostic line to chiselLog, only while logging is on and only for rocks that
    /// carry an AzuriteMark. Missing values are written as AgNone or "-".
    /// </summary>
    private static void Note(string when, MineRock5 r, HitData hit)
    {
        if (chiselLog == null || hit == null || r.GetComponent<AzuriteMark>() == null) return;
        var attacker = hit.GetAttacker() as Humanoid;
        var weapon = attacker != null ? attacker.GetCurrentWeapon() : null;
        chiselLog.AppendLine(string.Format("    {0}: tier {1}, attacker {2}, weapon {3}, chisel {4}, vein kind {5}, rune mark {6}",
            when,
            hit.m_toolTier,
            attacker?.name ?? AgNone,
            (weapon != null ? weapon.m_dropPrefab?.name : null) ?? AgNone,
            RuneVein.ChiselOf(weapon)?.Tier.ToString() ?? "-",
            AzuriteState.KindOf(r.gameObject),
            r.GetComponent<RuneVeinMark>() != null));
    }

    /// <summary>
    /// Sums the health of the non-null hit areas, counting negatives as zero, and returns -1 when
    /// the rock or its areas are absent. For example, areas at 50, -5 and 20 give 70.
    /// </summary>
    private static float VeinHealth(MineRock5 r)
    {
        if (r != null && r.m_hitAreas != null)
            return r.m_hitAreas.Where(a => a != null).Sum(a => Mathf.Max(0f, a.m_health));
        return -1f;
    }

    private static void C1027(bool ok, string text)
    {
        if (!ok) c1027Bad++;
        Line("  " + (ok ? "PASS " : "FAIL ") + text);
    }

    private static void C1027Damage(Character __instance, HitData hit)
    {
        if (__instance == c1027Target && hit != null && hit.GetAttacker() == Player.m_localPlayer)
            c1027Seen.Add(hit.m_damage);
    }

    /// <summary>
    /// Matches hits by a non-zero marker stored in m_backstabBonus rather than by attacker. A
    /// marker of 0 turns this path off.
    /// </summary>
    private static void C1027Rpc(Character __instance, HitData hit)
    {
        if (__instance == c1027Target && hit != null && c1027Marker != 0f && Mathf.Approximately(hit.m_backstabBonus, c1027Marker))
            c1027Seen.Add(hit.m_damage);
    }

    private static System.Collections.IEnumerator Combat1027Step(Player p)
    {
        ErrStart();
        c1027Bad = 0;
        Clear(p);
        Rows(Array.Empty<Mod>());
        // God mode keeps the player alive through the sub-tests, and the lines below reset it
        // along with the rows and inventory.
        p.SetGodMode(true);
        yield return ToArena(p);
        yield return Safe("t1890 Ground Strike on a pierce-only polearm", C1027Slam(p));
        yield return Safe("t1890 native sledge slam", C1027Sledge(p));
        yield return Safe("t1883 skill cooldown and Barbed Carapace", C1027Cooldown(p));
        yield return Safe("t1895 Staff of the Wild root damage", C1027Root(p));
        yield return Safe("t1876 projectile and the runic dome shell", C1027Dome(p));
        yield return Safe("t1871 player bleeding: dodge, evasion, status", C1027Bleed(p));
        yield return Safe("avoided hits apply nothing (IncomingHit gate)", C1027Avoid(p));
        yield return Safe("evasion after the scalers and the walls", C1027EvadeOrder(p));
        Clear(p);
        Rows(Array.Empty<Mod>());
        p.SetGodMode(false);
        Line("  t1027combat: " + (c1027Bad == 0 ? "OK" : c1027Bad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    /// <summary>
    /// Builds a hit as the mod's attack path would: the status-effect attack modifiers first, then
    /// the Prepare method of the nested Character_Damage type inside XpSources, which is called
    /// through reflection.
    /// </summary>
    private static HitData C1027Build(Player p, ItemDrop.ItemData w, Character target, bool slam, HitData.DamageTypes d)
    {
        var hit = new HitData { m_skill = w.m_shared.m_skillType };
        hit.SetAttacker(p);
        hit.m_damage = d;
        var tag = HitContext.Push(slam ? HitTag.Slam : HitTag.None);
        try
        {
            p.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
            AccessTools.Method(AccessTools.Inner(typeof(XpSources), "Character_Damage"), "Prepare")
                .Invoke(null, new object[] { target, hit });
        }
        finally
        {
            // The pop sits in finally so the slam tag does not stay on the HitContext stack if
            // either call throws.
            HitContext.Pop(tag);
        }
        return hit;
    }

    /// <summary>
    /// Spawns a Greydwarf the given distance ahead, facing the player, with 3000 health and calmed.
    /// The result is null if spawning fails, so callers must check it.
    /// </summary>
    private static Character C1027Dummy(Player p, float ahead)
    {
        var forward = p.transform.forward;
        var c = RcSpawn("Greydwarf", p.transform.position + forward * ahead, -forward);
        if (c != null)
        {
            c.SetMaxHealth(3000f);
            c.SetHealth(3000f);
            Calm(new List<Character> { c });
        }
        return c;
    }
}
