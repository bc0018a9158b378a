#if DEV
#pragma warning disable CS0618, CS0612, CS0628, CS0672
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using PassiveTree.Compat;
using PassiveTree.Encounters.Mirror;
using PassiveTree.UI;

namespace PassiveTree
{
    /// <summary>The dev build's in-game step checks. Each check records its verdicts and cleans up
    /// what it built when it ends.</summary>
    public static partial class SelfTest
    {
        /// <summary>The far side of a Looking-Glass: a creature born there knows its room as home,
        /// its totems stay inside the room, and walking out removes the far-side creatures left behind.</summary>
        private static IEnumerator FarSide1204Step(Player p)
        {
            ErrStart();
            acBad = 0;
            yield return ToArena(p);
            p.SetGodMode(true);
            var made = new List<Character>();
            try
            {
                // 1) The nearest glass, with a creature of the world standing near it.
                Line("  " + MirrorCommand.Run(p, new string[0]));
                var glass = MirrorGlass.Nearest(p.transform.position);
                var base_ = glass != null ? Summon(p, made, "Boar", glass.Centre + glass.Normal * -9f, false) : null;

                // 2) Stepping through: the run is in a room now.
                yield return IntoMirror(p);
                var room = MirrorRoom.Active;
                Ac(room != null && glass != null, "stepped through a Looking-Glass");
                if (room == null || glass == null) { yield break; }
                // The boss is held for the duration of the check.
                var fight = room.GetComponent<MirrorFight>();
                if (fight != null) { fight.enabled = false; }
                var c0 = room.Centre;
                var room_r = MirrorRoom.Radius;
                var normal = glass.Normal * -1f; normal.y = 0f; normal.Normalize();
                var off = Vector3.Cross(Vector3.up, normal);       // across the room, at the wall
                var near = Summon(p, made, "Greyling", c0 + off * (room_r - 7f), true);
                yield return W(ArenaFlat);

                // 3) Its circle is the room: its totems are set inside.
                bool home = MirrorRules.HomeOf(near, out var hc, out var hr);
                Ac(home && Utils.DistanceXZ(hc, c0) < 0.5f && Mathf.Abs(hr - room_r) < 0.1f,
                    "a far-side creature knows its room: " + home + ", centre off by " + Utils.DistanceXZ(hc, c0).ToString("0.0") + " m, reach " + hr.ToString("0") + " (room " + room_r.ToString("0") + ")");
                var raised = RarityMods3.RaiseTotems(near);
                yield return W(0.5f);
                var totems = RarityMods3.Totem.All.Where(t => Utils.DistanceXZ(t.transform.position, c0) < room_r + 42f).ToList();
                var far = totems.Count > 0 ? totems.Max(t => Utils.DistanceXZ(t.transform.position, c0)) : 0f;
                Ac(raised >= 2 && totems.Count == raised && far <= room_r - 3f,
                    "its totems: " + raised + " raised, the farthest " + far.ToString("0.0") + " m from the centre (the wall holds the player at " + (room_r - 2.5f).ToString("0.0") + " m)");
                foreach (var t in totems)
                {
                    var znv = t.GetComponent<ZNetView>();
                    if (znv != null && znv.IsValid()) { ZNetScene.instance.Destroy(t.gameObject); }
                }
                // A point far outside the room: the rule pulls a far-side creature's things in, not ours.
                var far_side = new Vector3(c0.x + 300f, c0.y, c0.z);
                Ac(MirrorRules.Keep(near, far_side, 4f) != far_side && MirrorRules.Keep(p, far_side, 4f) == far_side,
                    "the rule pulls in a far-side creature's things only");

                // 4) A new one born on the far side fights there; the world's creature is put away.
                var born = Summon(p, made, "Greyling", c0 + normal * 5f, false);
                yield return W(ArenaFlat);
                Ac(born != null && MirrorRules.OfMirror(born) && born.gameObject.activeSelf && born.m_group == "pov-mirror",
                    "born on the far side (an escort, a call): it is the far side's (" + (born != null && MirrorRules.OfMirror(born)) + ") and fights there (shown " + (born != null && born.gameObject.activeSelf) + ")");
                Ac(base_ != null && !MirrorRules.OfMirror(base_) && !base_.gameObject.activeSelf,
                    "a creature of the world that stood there is put away (shown " + (base_ != null && base_.gameObject.activeSelf) + ")");

                // 5) Stepping back out: a far-side creature past the wall is removed.
                RcPut(near, c0 + off * (room_r + GbClear));
                int gone = MirrorRules.Removed;
                yield return OutOfMirror(p);
                yield return W(1.5f);
                Ac(MirrorRoom.Active == null && IsGone(near) && MirrorRules.Removed > gone,
                    "walked out: the far-side creature " + (room_r + GbClear).ToString("0") + " m off is gone from the world (" + (IsGone(near) ? "gone" : "still there") + ", removed " + (MirrorRules.Removed - gone) + ")");
                Ac(base_ != null && base_.gameObject.activeSelf && !IsGone(base_), "the world's own creature is back");

                // 6) A far-side creature that was never in a room is left alone.
                var stray = Summon(p, made, "Greyling", p.transform.position + p.transform.forward * 40f, true);
                yield return W(1.5f);
                Ac(!IsGone(stray), "a far-side body that was never in a room (a dev scene) is not swept");
            }
            finally
            {
                foreach (var c in made)
                {
                    if (c != null && c.m_nview != null && c.m_nview.IsValid())
                    {
                        c.gameObject.SetActive(true);
                        ZNetScene.instance.Destroy(c.gameObject);
                    }
                }
                if (MirrorRoom.Active != null) { MirrorRoom.Leave(); }
                MirrorCommand.Run(p, new[] { "clear" });
            }
            Line("  farside1204: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>A fireball from the Staff of Embers with the ground-creation node lands as a burning patch
        /// that hurts a boar standing in it; a hit on the boar, or a shot without the node, leaves none.
        /// The compatibility settings page lists Better Archery when it is installed.</summary>
        private static IEnumerator Fire1023Step(Player p)
        {
            ErrStart();
            int bad = 0;
            var id = p.GetPlayerID();
            void Check(bool ok, string what)
            {
                if (!ok) { bad++; }
                Ac(ok, what);
            }
            int PatchesAt(Vector3 at, float r) =>
                GroundEffects.All.Count(g => g != null && g.Valid && Utils.DistanceXZ(g.transform.position, at) < r);

            var gb = new Mod(Stat.CreateGround, 1f) { Form = Form.Flat, Overs = new[] { Subject.Spell, Subject.Fire } };
            Character boar = null;
            bool opened = false;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffFireball") : null;
            var staff = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.Clone() : null;
            if (staff != null) { staff.m_dropPrefab = prefab; }
            var shot = staff?.m_shared?.m_attack?.m_attackProjectile;
            staffLanded = false;
            staffAimed = Vector3.zero;
            try
            {
                Check(staff != null && shot != null, "Staff of Embers and its fireball found: " + (staff != null) + "/" + (shot != null));
                if (staff == null || shot == null) { yield break; }
                var w = WeaponAffixes.For(staff, true, false, null);
                Check(w.Combat == CombatCategory.Spell, "Staff of Embers counts as a spell weapon: " + w.Kind + "/" + w.Combat);
                ClearAllocation();
                Rows(gb);
                yield return W(0.8f);

                // A punching bag straight ahead, still, so its health is read before and after.
                boar = Spawn("Boar", p.transform.position + Fwd(p) * 7f).FirstOrDefault();
                if (boar != null)
                {
                    Still(new List<Character> { boar });
                    boar.SetMaxHealth(100000f);
                    boar.SetHealth(100000f);
                }
                if (boar != null) { yield return WaitReady(boar, 6f); }
                Check(boar != null && targetReady, "boar spawned and settled as the target: " + (boar == null ? "no boar" : targetWhy));
                if (boar == null) { yield break; }

                // With the node: a fireball on the ground leaves a burning patch.
                yield return FireStaff(p, staff, shot, boar, true);
                var patch = GroundEffects.All.FirstOrDefault(g => g != null && Utils.DistanceXZ(g.transform.position, staffAimed) < 3f);
                Check(staffLanded && patch != null && patch.LayerCount > 0 && patch.Layers[0].Type == GroundType.Fire,
                    "fireball on the ground with Ground Creation + fire: " + PatchesAt(staffAimed, 3f) + " burning patch(es) at the impact (" + GroundEffects.LastImpact + ")");
                if (patch != null)
                {
                    // The boar is held in the patch while it burns.
                    var spot = patch.transform.position + Vector3.up * 0.05f;
                    Put(boar, spot, p);
                    yield return W(0.4f);
                    GroundEffects.LastPaid = null;
                    var before = boar.GetHealth();
                    var t0 = Time.realtimeSinceStartup;
                    while (Time.realtimeSinceStartup - t0 < 2.6f && patch != null && patch.Valid)
                    {
                        var drift = boar.transform.position - spot;
                        drift.y = 0f;
                        if (drift.sqrMagnitude > 0.2f * 0.2f) { Put(boar, spot, p); }
                        yield return null;
                    }
                    var dist = new Vector2(boar.transform.position.x - spot.x, boar.transform.position.z - spot.z).magnitude;
                    var after = boar.GetHealth();
                    var paid = GroundEffects.LastPaid;
                    Check(dist < patch.Radius,
                        string.Format("the boar stands in it: {0:0.##} m from the centre, radius {1:0.##} m, on the ground {2}", dist, patch.Radius, boar.IsOnGround()));
                    Check(after < before && paid != null && !HitKinds.IsDirect(paid),
                        string.Format("the boar on the burning ground loses health: {0:0} -> {1:0}, ground payment {2}", before, after, paid == null ? AgNone : "direct hit " + HitKinds.IsDirect(paid)));
                }

                // A hit on the boar itself leaves no patch.
                yield return FireStaff(p, staff, shot, boar, false);
                Check(staffLanded, "fireball hit the boar itself (no terrain impact)");
                Check(PatchesAt(boar.transform.position, 4f) == 0,
                    "hit on the boar with the node: " + PatchesAt(boar.transform.position, 4f) + " patch(es) at the boar (expected none)");

                // Without the node: the ground stays clean.
                Rows();
                yield return W(0.8f);
                yield return FireStaff(p, staff, shot, boar, true);
                Check(staffLanded && PatchesAt(staffAimed, 3f) == 0 && GroundEffects.LastImpact.Contains("no CreateGround"),
                    string.Format("fireball on the ground without the node: impact seen {0}, {1} patch(es) (expected none) - {2}", staffLanded, PatchesAt(staffAimed, 3f), GroundEffects.LastImpact));

                // The compatibility modes and their settings page.
                var archery = CompatModes.All.FirstOrDefault(m => m.Name == "Better Archery");
                bool archeryIn = archery != null && CompatModes.Installed(archery);
                Check(archery?.Full != null, "Better Archery registered with its world setting: " + (archery?.Full != null));
                bool applied = true;
                try { CompatModes.ApplyAll(); }
                catch (Exception e)
                {
                    applied = false;
                    Line("  ApplyAll: " + e.Message);
                }
                Check(applied, "applying compatibility modes throws nothing");
                TreeWindow.Ensure();
                if (!TreeWindow.IsOpen)
                {
                    TreeWindow.Instance.Toggle();
                    opened = true;
                }
                yield return new WaitForSecondsRealtime(0.6f);
                if (SettingsWindow.Instance == null || !SettingsWindow.IsOpen) { SettingsWindow.Toggle(TreeWindow.Instance.Root); }
                yield return new WaitForSecondsRealtime(0.6f);
                var settings = SettingsWindow.Instance;
                bool page = settings != null && settings.OpenPage("compat");
                Check(page, "settings page «Compatibility» opens");
                Check(SettingsWindow.CompatRows == (archeryIn ? 1 : 0),
                    string.Format("Better Archery installed {0}: {1} mod row(s) on the page (expected {2})", archeryIn, SettingsWindow.CompatRows, archeryIn ? 1 : 0));
                yield return new WaitForSecondsRealtime(0.4f);
            }
            finally
            {
                SettingsWindow.Hide();
                if (opened && TreeWindow.IsOpen) { TreeWindow.Instance.Toggle(); }
                Rows();
                ClearAllocation();
                if (boar != null && boar.m_nview != null && boar.m_nview.IsValid())
                {
                    ZNetScene.instance.Destroy(boar.gameObject);
                }
            }
            Line("  fire1023: " + (bad == 0 ? "OK" : "FAIL, " + bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
#endif
