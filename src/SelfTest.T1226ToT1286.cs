/*
 * Runs in-game checks for a passive skill tree add-on and prints one result line per check. Each
 * step coroutine calls ErrStart, changes game state (tree rows, spawned mobs, status effects, a
 * cloned UI tab), yields so frames pass, measures the outcome, and writes lines that end in "!
 * FAIL" on a mismatch. Each step closes with ErrStop. Static hooks, shaped as Harmony postfixes by
 * their __instance and __runOriginal parameters, collect blasts, impacts and hits into shared t27
 * lists that a step reads later. Smaller helpers read vanilla staff data and compute damage
 * shares, and one checks by reflection that every name the Link bridge relies on exists in this
 * assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static PassiveTree.Combat;
using static PassiveTree.ProjectileOps;

namespace PassiveTree;

public static partial class SelfTest
{
    // --- t1223 ---------------------------------------------------------------------------

    /// (projectile aoe, blast radius, damage, eitr, projectile prefab).
    static (float, float, float, float, string) T1223Vanilla()
    {
        // If the prefab or any link in this chain is missing, the ?. chain yields null, and every
        // tuple part falls back to -1 or AgNone instead of throwing.
        ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab("StaffFireball")
            ?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
        GameObject projectile = shared?.m_attack?.m_attackProjectile;
        Projectile p = projectile != null ? projectile.GetComponent<Projectile>() : null;
        // Passing true makes GetComponentInChildren search inactive children of the on-hit spawn
        // prefab too.
        Aoe a = p != null && p.m_spawnOnHit != null ? p.m_spawnOnHit.GetComponentInChildren<Aoe>(true) : null;
        // A -1 marks a value that could not be read, so a caller can tell it from a real zero.
        return (p != null ? p.m_aoe : -1f, a != null ? a.m_radius : -1f,
                shared != null ? shared.m_damages.GetTotalDamage() : -1f,
                shared != null ? shared.m_attack.m_attackEitr : -1f,
                projectile != null ? projectile.name : AgNone);
    }

    /// The fire share of a hit's blunt and fire damage.
    static float T1224Share(HitData h)
    {
        // A null hit gives -1, outside the 0..1 range of a real share.
        if (h == null) return -1f;
        float other = h.m_damage.m_blunt + h.m_damage.m_fire;
        // Writing !(other > 0f) also catches NaN, so the result is 0 instead of a division by
        // zero. Example: blunt 30 and fire 10 give 10 / 40 = 0.25.
        return !(other > 0f) ? 0f : h.m_damage.m_fire / other;
    }

    // ---------------------------------------------------------------------------- t1226

    // T1226's check tally (lost; written from its calls, its line as SelfTest.T1221ChargeToT1286.cs's copy of the step writes it).
    sealed class St
    {
        public int Bad;
        public void Assert(string what, bool ok, string detail)
        {
            if (!ok) Bad++;
            Line($"  t1226 {what}: {detail}{(ok ? "" : "  ! FAIL")}");
        }
    }

    static IEnumerator T1226Step(Player p)
    {
        ErrStart();
        var r = new St();
        InventoryGui iv = InventoryGui.instance;
        Button salvage = CraftSalvage.Tab;
        // With either part missing there is nothing to measure, but ErrStop is still called so
        // error capture is closed.
        if (iv == null || salvage == null)
        {
            Line("  t1226: no InventoryGui or salvage tab  ! FAIL");
            Line("  errors: " + ErrStop());
            yield break;
        }

        RectTransform sourceTab = iv.m_tabUpgrade.GetComponent<RectTransform>();
        RectTransform vanillaModes = iv.m_tabCraft.GetComponent<RectTransform>();
        // The gap between Craft and Upgrade is used as the tab pitch. Example: Craft at x 100 and
        // Upgrade at x 250 give a spacing of 150.
        float spacing = sourceTab.anchoredPosition.x - vanillaModes.anchoredPosition.x;
        // A copy of the Upgrade tab under the same parent acts as a foreign tab placed one pitch
        // right of Upgrade.
        GameObject foreign = UnityEngine.Object.Instantiate(iv.m_tabUpgrade.gameObject, iv.m_tabUpgrade.transform.parent);
        foreign.name = "PT_Test_ForeignTab";
        // The finally block turns salvage mode off and removes the clone even if an assert throws
        // partway.
        try
        {
            RectTransform ft = foreign.GetComponent<RectTransform>();
            ft.anchoredPosition = sourceTab.anchoredPosition + new Vector2(spacing, 0f);
            Button ftButton = foreign.GetComponent<Button>();
            // A fresh click event drops the listeners copied from Upgrade, so clicking the clone
            // does nothing.
            ftButton.onClick = new Button.ButtonClickedEvent();
            ftButton.interactable = true;
            foreign.SetActive(true);

            // With the foreign tab at 400 (250 + 150), Place must put salvage at 550, within 0.5.
            CraftSalvage.Place(iv);
            float ourX = salvage.GetComponent<RectTransform>().anchoredPosition.x;
            float expectedX = ft.anchoredPosition.x + spacing;
            r.Assert("salvage tab moves past the foreign tab", Mathf.Abs(ourX - expectedX) < 0.5f,
                $"ours x {ourX:0.#}, foreign x {ft.anchoredPosition.x:0.#}, expected {expectedX:0.#}");

            CraftSalvage.TestSalvaging(true);
            // Turning the foreign tab non-interactable marks it as opened. No frame passes before
            // the assert, so the reaction has to show up at once.
            ftButton.interactable = false;
            r.Assert("open foreign tab ends salvage mode", !CraftSalvage.Salvaging && salvage.interactable,
                $"salvaging {CraftSalvage.Salvaging}, our tab clickable {salvage.interactable} (expected False, True)");
            // The foreign tab is made clickable again so the next Place sees it as an ordinary
            // tab.
            ftButton.interactable = true;

            // With the clone hidden, Place must skip it and return salvage to Upgrade plus one
            // pitch, for example 400.
            foreign.SetActive(false);
            CraftSalvage.Place(iv);
            ourX = salvage.GetComponent<RectTransform>().anchoredPosition.x;
            expectedX = sourceTab.anchoredPosition.x + spacing;
            r.Assert("without foreign tab back next to Upgrade", Mathf.Abs(ourX - expectedX) < 0.5f,
                $"ours x {ourX:0.#}, expected {expectedX:0.#}");
        }
        finally
        {
            CraftSalvage.TestSalvaging(false);
            // Destroy defers removal to the end of the frame.
            UnityEngine.Object.Destroy(foreign);
        }

        Line("  t1226 foreign crafting tabs: " + (r.Bad == 0 ? "OK" : r.Bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }


    // --- t1227 ---------------------------------------------------------------------------

    static void T27Initiate(Aoe __instance)
    {
        if (__instance == null) return;
        // Every blast is recorded with its time, position, prefab name and echo flag.
        T27Boom b = new()
        {
            T = Time.time,
            Pos = __instance.transform.position,
            Name = Utils.GetPrefabName(__instance.gameObject),
            Echo = Bombs.IsEcho(__instance)
        };
        // A blast counts as ours only when the local player owns it, its name matches t27BlastName
        // and it is not an echo. Only those go into t27Booms, while t27All keeps every blast for
        // T27List.
        b.Ours = __instance.m_owner == Player.m_localPlayer && b.Name == t27BlastName && !b.Echo;
        // The distances are left unset when there is no target or bomb. T27List prints a target
        // distance only when ToTarget >= 0.
        if (t27Target != null) b.ToTarget = Vector3.Distance(b.Pos, t27Target.GetCenterPoint());
        if (t27BombSeen) b.ToBomb = Vector3.Distance(b.Pos, t27BombPos);
        t27All.Add(b);
        if (b.Ours) t27Booms.Add(b);
    }

    /// <summary>
    /// Builds one diagnostic string separated by semicolons, for example "X echo (not this bomb)
    /// 3.2 m from target".
    /// </summary>
    static string T27List() => string.Join("; ", t27All.Select(b =>
        b.Name + (b.Echo ? " echo" : "") + (b.Ours ? "" : " (not this bomb)")
        + " " + (b.ToTarget >= 0f ? b.ToTarget.ToString("0.0") + " m from target" : "")).ToArray());

    /// A projectile of the player's that hit something without sticking counts as an impact.
    static void T27OnHitPost(Projectile __instance, bool __runOriginal)
    {
        // Skips calls where the original method did not run, and projectiles the local player does
        // not own.
        if (!__runOriginal || __instance == null || __instance.m_owner != Player.m_localPlayer) return;
        // A stuck projectile is not an impact. Only the time of an impact is stored.
        if (!__instance.m_didHit || ProjectileOps.IsStuck(__instance)) return;
        t27Impacts.Add(Time.time);
    }

    static void T27Damage(Character __instance, HitData hit)
    {
        // Only non-player characters hit by the local player are recorded, as (victim, time, total
        // damage).
        if (__instance == null || hit == null || __instance.IsPlayer()
            || hit.GetAttacker() != Player.m_localPlayer) return;
        t27Hits.Add((__instance, Time.time, hit.GetTotalDamage()));
    }

    static Vector3 RcGroundPoint(Vector3 at)
    {
        // Only y is replaced by the ground height, and x and z are kept.
        at.y = RcGround(at);
        return at;
    }

    /// <summary>
    /// Returns the first queued Reload action, or null when none is queued.
    /// </summary>
    static Player.MinorActionData T1232Reload(Player p) =>
        p.m_actionQueue.FirstOrDefault(a => a.m_type == Player.MinorActionData.ActionType.Reload);

    static void T1232Steer(Player p, float dt)
    {
        // Yaw grows by 55 degrees per second scaled by dt. Example: a dt of 0.02 adds 1.1 degrees,
        // so a full turn takes about 6.5 s.
        t1232Yaw += 55f * dt;
        RcLook(p, Quaternion.Euler(0f, t1232Yaw, 0f) * Vector3.forward);
    }

    // --- t1279 ---------------------------------------------------------------------------
    static string ItemName1279(ItemDrop.ItemData it) =>
        it?.m_dropPrefab ? it.m_dropPrefab.name : it?.m_shared?.m_name ?? "-";
    /// <summary>
    /// Name of the vanilla staff shield effect, or null when VanillaShield returns none.
    /// </summary>
    static string StaffShieldEffect() => StarterStaves.VanillaShield(null)?.name;

    // ---------------------------------------------------------------------------- t1280

    static IEnumerator T1280Step(Player p)
    {
        ErrStart();
        int bad = 0;
        // One Inc row of BuffDurationPct 1 is the setup behind the later checks, which expect
        // every shield duration to be twice its base.
        Rows(new Mod(Stat.BuffDurationPct, 1f) { Form = Form.Inc });
        // This wait runs on real time, so it is not scaled by Time.timeScale.
        yield return new WaitForSecondsRealtime(0.5f);
        Line($"  t1280 read BuffDurationPct {Progress.Current.Stats.Get(Stat.BuffDurationPct):0.###} (expected 1)");

        SEMan sem = p.GetSEMan();
        foreach (string name in new[] { StaffShieldEffect(), "PT_BloodSeal" })
        {
            // A missing vanilla shield name counts as a failure, and the loop moves on to the next
            // shield.
            if (string.IsNullOrEmpty(name)) { Line("  t1280 StaffShield: its shield status effect not found  ! FAIL"); bad++; continue; }
            int hash = name.GetStableHashCode();
            if (!(ObjectDB.instance.GetStatusEffect(hash) is SE_Shield se)) { Line($"  t1280 {name}: no such status effect  ! FAIL"); bad++; continue; }
            AppliedWard prev = AppliedWard.Of(p);
            // DestroyImmediate removes any earlier ward at once, so Measure and the cast below
            // start from a clean player in the same frame.
            if (prev != null) UnityEngine.Object.DestroyImmediate(prev);

            // The base duration is 30 for StarterBloodShield, otherwise m_ttlPerItemLevel times
            // the item level 2 when set, otherwise m_ttl. Example: m_ttlPerItemLevel 60 gives a
            // base of 120 and an expected 240.
            float baseTtl = se is StarterBloodShield ? 30f : se.m_ttlPerItemLevel > 0 ? se.m_ttlPerItemLevel * 2f : se.m_ttl;
            // Measure is given the same level 2 and 20 as the cast below, and it returns the
            // expected shield amount and seconds.
            AppliedWard.Measure(se, p, 2, 20f, out float want, out float wantSecs);
            sem.AddStatusEffect(hash, true, 2, 20f, -1);
            yield return null;
            int baseShields = 0;
            foreach (StatusEffect e in sem.GetStatusEffects()) if (e is SE_Shield) baseShields++;
            float left = AppliedWard.LeftOn(p);
            float secs = AppliedWard.Of(p)?.SecondsLeft ?? 0;
            // Passing needs no SE_Shield left on the player, an amount within 0.5 of Measure, a
            // time within 0.2 of the doubled base, and Measure's own time within 0.1 of it.
            bool ok = baseShields == 0 && want > 0 && Mathf.Abs(left - want) < 0.5f
                      && Mathf.Abs(secs - baseTtl * 2f) < 0.2f && Mathf.Abs(wantSecs - baseTtl * 2f) < 0.1f;
            if (!ok) bad++;
            Line($"  t1280 {name}: shield statuses {baseShields} (expected 0), rune shield {left:0.#} of {want:0.#}, {secs:0.#} s of base {baseTtl:0.#} (expected {baseTtl * 2f:0.#}){(ok ? "" : "  ! FAIL")}");

            // After 2 s the ward has run down, so the recast must reset the time to the full
            // wantSecs instead of keeping what was left.
            yield return new WaitForSeconds(2f);
            sem.AddStatusEffect(hash, true, 2, 20f, -1);
            yield return null;
            secs = AppliedWard.Of(p)?.SecondsLeft ?? 0;
            bool fresh = Mathf.Abs(secs - wantSecs) < 0.2f;
            if (!fresh) bad++;
            Line($"  t1280 {name} recast: {secs:0.#} s left (expected {wantSecs:0.#}){(fresh ? "" : "  ! FAIL")}");
        }

        SE_Shield vanilla = StarterStaves.VanillaShield(null);
        int wardHash = "PT_BloodSeal".GetStableHashCode();
        if (vanilla == null) { Line("  t1280 no-stack: vanilla shield not found  ! FAIL"); bad++; }
        else
        {
            SE_Shield ward = ObjectDB.instance.GetStatusEffect(wardHash) as SE_Shield;
            // ReferenceEquals demands the very same icon and start-effect objects as the vanilla
            // shield, not equal copies.
            bool look = ward != null
                        && ReferenceEquals(ward.m_icon, vanilla.m_icon)
                        && ReferenceEquals(ward.m_startEffects, vanilla.m_startEffects);
            if (!look) bad++;
            Line($"  t1280 Blood Seal look copied from {vanilla.name}: {look}{(look ? "" : "  ! FAIL")}");

            AppliedWard prev = AppliedWard.Of(p);
            if (prev != null) UnityEngine.Object.DestroyImmediate(prev);
            // Both expected amounts are measured before either cast. When the Blood Seal effect is
            // missing, its amount stays 0.
            AppliedWard.Measure(vanilla, p, 2, 20f, out float baseExpect, out _);
            float wardExpect = 0f;
            if (ward != null) AppliedWard.Measure(ward, p, 2, 20f, out wardExpect, out _);
            sem.AddStatusEffect(vanilla.NameHash(), true, 2, 20f, -1);
            yield return null;
            sem.AddStatusEffect(wardHash, true, 2, 20f, -1);
            yield return null;
            float got = AppliedWard.LeftOn(p);
            // Two shields must not add up. Example: 100 then 60 must leave 100, and 160 fails.
            bool ok = Mathf.Abs(got - Mathf.Max(baseExpect, wardExpect)) < 0.5f;
            if (!ok) bad++;
            Line($"  t1280 no-stack {vanilla.name} {baseExpect:0.#} then Blood Seal {wardExpect:0.#}: rune shield {got:0.#} (expected {Mathf.Max(baseExpect, wardExpect):0.#}){(ok ? "" : "  ! FAIL")}");
            prev = AppliedWard.Of(p);
            if (prev != null) UnityEngine.Object.DestroyImmediate(prev);
        }

        // Rows is called with no arguments so the buff row set at the start does not carry into
        // later steps.
        Rows();
        Line("  t1280 shield -> rune shield: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    // ---------------------------------------------------------------------------- t1286

    static IEnumerator T1286Step(Player p)
    {
        ErrStart();
        int bad = 0;
        RaClearCreated();
        yield return W(ArenaBumpsMax);
        // This row is what lets the frost hit below create an ice crystal.
        Rows(new Mod(Stat.CrystalOnFreeze, 1f));
        yield return W(ArenaBumpsMax);

        Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
        Character g = RaMob("Greydwarf", p.transform.position + fwd * 4f);
        List<Character> gl = [g];
        yield return W(ArenaFlat);
        // The mob is calmed and its AI turned off so it stays where it was placed while the checks
        // run.
        Calm(gl);
        MonsterAI ai = g != null ? g.GetComponent<MonsterAI>() : null;
        if (ai != null) ai.enabled = false;

        int c0 = RaCount(CreatedKind.IceCrystal);
        if (g != null)
        {
            Vector3 away = g.GetCenterPoint() - p.GetCenterPoint(); away.y = 0f; away.Normalize();
            // Frost damage sized by RaFreezing lands on the mob's surface point facing the player,
            // which is its center moved back by its radius.
            T17Hurt(p, g, new HitData.DamageTypes { m_frost = RaFreezing(g) },
                    g.GetCenterPoint() - away * g.GetRadius());
        }
        yield return W(0.6f);
        CreatedTarget cr = T17Newest(CreatedKind.IceCrystal);
        Line($"  t1286 freeze: crystals {c0} -> {RaCount(CreatedKind.IceCrystal)} (expected +1){(cr != null ? "" : "  ! FAIL")}");

        // Stand clear of it, then look straight at it, the way it actually reads on screen.
        if (cr == null) bad++;
        else
        {
            Vector3 crystalAt = cr.transform.position;
            Vector3 back = p.transform.position - crystalAt; back.y = 0f;
            // If the player stands on the crystal, the offset is near zero, so the direction falls
            // back to straight behind.
            if (back.sqrMagnitude < 0.01f) back = -fwd;
            back = back.normalized * 3.5f;
            // The player is raised 0.1 m so the move does not sink into the ground.
            Move(p, RcGroundPoint(crystalAt + back) + Vector3.up * 0.1f);
            yield return W(0.5f);
            Vector3 toCrystal = crystalAt + Vector3.up * 0.8f - p.GetEyePoint();
            Vector3 flat = toCrystal; flat.y = 0f;
            // The body turns only in yaw, while the look direction also tilts toward a point 0.8 m
            // above the crystal's foot.
            p.transform.rotation = Quaternion.LookRotation(flat.normalized);
            p.SetLookDir(toCrystal.normalized);
            // The mob is moved 3 m to the side of the sight line so it does not block the view.
            if (g != null) g.transform.position = crystalAt + Vector3.Cross(Vector3.up, back.normalized) * 3f;
            yield return W(0.8f);

            GameObject obj = cr.gameObject;
            MeshRenderer[] rs = obj.GetComponentsInChildren<MeshRenderer>(true);
            Camera cam = Utils.GetMainCamera();
            bool active = obj.activeInHierarchy;
            Line($"  t1286 object: active {active}, layer of the root {LayerMask.LayerToName(obj.layer)}, renderers {rs.Length} (expected True, >= 1){(active && rs.Length > 0 ? "" : "  ! FAIL")}");
            if (!active || rs.Length == 0) bad++;

            float maxAlpha = 0f;
            Bounds box = default; bool boxStart = true;
            bool anyOnScreen = false;
            foreach (MeshRenderer r in rs)
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                int verts = mesh != null ? mesh.vertexCount : 0;
                // A renderer is seen only when the bit for its layer is set in the camera's
                // culling mask.
                bool camSees = cam != null && (cam.cullingMask & (1 << r.gameObject.layer)) != 0;
                Material[] mats = r.sharedMaterials;
                List<string> det = new();
                bool shadersOk = mats.Length > 0;
                foreach (Material m in mats)
                {
                    if (m == null || m.shader == null) { shadersOk = false; det.Add("null"); continue; }
                    // A material without _Color counts as fully opaque, alpha 1.
                    float a = m.HasProperty("_Color") ? m.color.a : 1f;
                    maxAlpha = Mathf.Max(maxAlpha, a);
                    // An unsupported shader or the error shader fails this renderer, but it is
                    // still listed.
                    if (!m.shader.isSupported || m.shader.name == "Hidden/InternalErrorShader") { shadersOk = false; }
                    det.Add($"{m.name} / {m.shader.name} supported {m.shader.isSupported}, alpha {a:0.00}");
                }

                Bounds b = r.bounds;
                // The first renderer's bounds start the box, because default Bounds would pull in
                // the world origin.
                if (boxStart) { box = b; boxStart = false; } else box.Encapsulate(b);
                bool inFrustum = cam != null && GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(cam), b);
                // Only one renderer has to be enabled, culled in, inside the frustum and non-empty
                // for the crystal to count as on screen.
                if (r.enabled && camSees && inFrustum && verts > 0) anyOnScreen = true;

                bool fine = r.gameObject.activeInHierarchy && r.enabled && verts > 0 && camSees && shadersOk;
                if (!fine) bad++;
                Line($"  t1286 renderer '{r.name}': active {r.gameObject.activeInHierarchy}, enabled {r.enabled}, vertices {verts}, layer {LayerMask.LayerToName(r.gameObject.layer)} seen by the camera {camSees}, in the frustum {inFrustum}, isVisible {r.isVisible}, bounds {b.size.x:0.00}x{b.size.y:0.00}x{b.size.z:0.00}, materials [{string.Join("; ", det.ToArray())}]{(fine ? "" : "  ! FAIL")}");
            }

            Vector3 size = box.size;
            float biggest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // The largest side must be 0.5..4 m and the height at least 0.5 m. With no renderers
            // the box stays zero, so this fails.
            bool about = biggest >= 0.5f && biggest <= 4f && size.y >= 0.5f;
            bool inside = cam != null && !box.Contains(cam.transform.position) && !box.Contains(p.GetEyePoint());
            // The seat is the box bottom relative to the crystal's foot, and -0.6..0.4 counts as
            // grounded.
            float seat = box.min.y - crystalAt.y;
            bool grounded = seat > -0.6f && seat < 0.4f;
            if (!about || !inside || !grounded) bad++;
            Line($"  t1286 size: {size.x:0.00}x{size.y:0.00}x{size.z:0.00} m, bottom {seat:0.00} m from the crystal's foot, camera outside {inside} (expected 0.5..4 m, bottom -0.6..0.4, True){(about && inside && grounded ? "" : "  ! FAIL")}");
            bool visible = maxAlpha > 0.5f;
            if (!visible || !anyOnScreen) bad++;
            Line($"  t1286 max material alpha {maxAlpha:0.00}, any renderer on screen {anyOnScreen} (expected > 0.5, True){(visible && anyOnScreen ? "" : "  ! FAIL")}");
            yield return Shot("t1286-crystal");
        }

        RaClearCreated();
        Gone(gl);

        Rows();
        yield return W(0.4f);
        Vector3 fwd2 = p.transform.forward; fwd2.y = 0f; fwd2.Normalize();
        Vector3 ridgeAt = RcGroundPoint(p.transform.position + fwd2 * 4f);
        // LastRidge is cleared first so a ridge left from an earlier raise cannot be read as this
        // one.
        Slams.LastRidge = null;
        // The forward axis is set to the player's right, across the player's facing, and 6 is
        // passed as the last argument.
        Slams.RaiseLocal(ridgeAt, Quaternion.LookRotation(Vector3.Cross(Vector3.up, fwd2)), 6f);
        yield return W(0.5f);
        GameObject ridge = Slams.LastRidge;
        if (ridge == null) { bad++; Line("  t1286 ridge: not raised  ! FAIL"); }
        else
        {
            BoxCollider col = ridge.GetComponent<BoxCollider>();
            MeshRenderer[] rs = ridge.GetComponentsInChildren<MeshRenderer>(true);
            Camera cam = Utils.GetMainCamera();
            Bounds box = default; bool boxStart = true;
            int verts = 0;
            bool shadersOk = rs.Length > 0;
            // camSees starts true only when there are renderers, and any disabled or culled
            // renderer turns it false.
            bool camSees = rs.Length > 0;
            foreach (MeshRenderer r in rs)
            {
                if (boxStart) { box = r.bounds; boxStart = false; } else box.Encapsulate(r.bounds);
                MeshFilter mf = r.GetComponent<MeshFilter>();
                verts += mf != null && mf.sharedMesh != null ? mf.sharedMesh.vertexCount : 0;
                foreach (Material m in r.sharedMaterials)
                    if (m == null || m.shader == null || !m.shader.isSupported || m.shader.name == "Hidden/InternalErrorShader") shadersOk = false;
                if (cam == null || (cam.cullingMask & (1 << r.gameObject.layer)) == 0 || !r.enabled) camSees = false;
            }
            // The collider's bounds give the intended size. Without a collider the size is zero.
            Bounds wanted = col != null ? col.bounds : new Bounds();
            Vector3 size = box.size, asked = wanted.size;
            bool about = size.y >= 0.8f && size.y <= 1.8f;
            // The visual's horizontal extent must be between 80% and 150% plus 0.5 m of the
            // collider's. Example: a 6 m collider allows 4.8..9.5 m.
            bool fitsTheWall = Mathf.Max(size.x, size.z) >= 0.8f * Mathf.Max(asked.x, asked.z)
                               && Mathf.Max(size.x, size.z) <= 1.5f * Mathf.Max(asked.x, asked.z) + 0.5f;
            float seat = box.min.y - ridgeAt.y;
            // The ridge's bottom must sit between 0.4 m below and 0.3 m above the ground point it
            // was raised on.
            bool grounded = seat > -0.4f && seat < 0.30f;
            bool inside = cam != null && !box.Contains(cam.transform.position);
            bool ok = rs.Length > 0 && verts > 0 && shadersOk && camSees && about && fitsTheWall && grounded && inside;
            if (!ok) bad++;
            Line($"  t1286 ridge: renderers {rs.Length}, vertices {verts}, shaders ok {shadersOk}, seen by the camera {camSees}, visual {size.x:0.00}x{size.y:0.00}x{size.z:0.00} m vs collider {asked.x:0.00}x{asked.y:0.00}x{asked.z:0.00} m, upright {about}, covers the wall {fitsTheWall}, bottom {seat:0.00} m, camera outside {inside} (expected all True, bottom -0.4..0.3){(ok ? "" : "  ! FAIL")}");
            yield return Shot("t1286-ridge");
            UnityEngine.Object.Destroy(ridge);
        }

        Line("  t1286 ice crystal visible: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    // ---------------------------------------------------------------------------- t1291

    static int T1291Bridge()
    {
        Assembly mine = typeof(Plugin).Assembly;
        List<string> missing = new();
        // Each entry is split at its last dot into a type name and a member, so "A.B.C" checks
        // type "A.B" for member "C".
        foreach (string use in LinkUses)
        {
            int dot = use.LastIndexOf('.');
            var type = mine.GetType(use.Substring(0, dot));
            // A missing type is recorded once, and its member is not looked up.
            if (type == null) { missing.Add(use.Substring(0, dot)); continue; }
            string member = use.Substring(dot + 1);
            // An entry ending in a dot checks only that the type exists.
            if (member.Length == 0) continue;
            if (type.GetMember(member, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Length == 0)
                missing.Add(use);
        }

        MethodInfo openCorner = typeof(Link).GetMethod("CompanionCorner", BindingFlags.Public | BindingFlags.Static);
        ParameterInfo[] pn = openCorner?.GetParameters();
        // CompanionCorner must return bool and take exactly two out parameters. GetElementType
        // unwraps each by-ref type to GameObject and RectTransform.
        if (openCorner == null || openCorner.ReturnType != typeof(bool) || pn.Length != 2
            || pn.Any(p => !p.IsOut) || pn[0].ParameterType.GetElementType() != typeof(GameObject)
            || pn[1].ParameterType.GetElementType() != typeof(RectTransform))
            missing.Add("Link.CompanionCorner(out GameObject, out RectTransform) signature");

        // The found count subtracts only missing names, not the signature entry, while the
        // returned total includes that entry too.
        Line($"  t1291 bridge: {LinkUses.Length - missing.Count(m => !m.EndsWith("signature"))} of {LinkUses.Length} names Link uses are here, contract {Link.Contract}" + (missing.Count == 0 ? "" : "  ! FAIL missing: " + string.Join(AgComma, missing)));
        return missing.Count;
    }
}
