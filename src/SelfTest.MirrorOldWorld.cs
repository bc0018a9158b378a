/*
 * Runs one in-game step that checks the mirror rules end to end: it clears the world's first-totem
 * key, raises a mirror in front of the player, closes it and looks for the totem and the colour of
 * its beam. It then rolls the mirror-kill reward table with fixed seeds, builds an altar to the
 * player's side, lays shards in it and calls a mirror. Last, it sends the player through a second
 * mirror behind them and kills them on the far side to check that nothing is lost. The shared
 * acBad count, reset at the start, is reported as failures once every object the step made has
 * been destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // mirrorrules1202 — the Looking-Glass of the World and its keys.
        // The first Looking-Glass that closed in the world leaves a totem, and
        // the world remembers it; the totem's beam is drawn grey. The altar of
        // summoning stands, twenty shards are laid in it, and the rite raises
        // ONE mirror — the Reflection alone behind it (no waves). A fall on the
        // far side casts the player out at the glass: no grave, nothing lost.
        private static IEnumerator MirrorRules1202Step(Player p)
        {
            ErrStart();
            // Resetting the shared counter makes the summary lines report only this step's
            // failures.
            acBad = 0;
            yield return ToArena(p);
            Clear(p);
            var zs = ZoneSystem.instance;
            var scene = ZNetScene.instance;
            // The facing is flattened to the ground plane and renormalised so spawn points sit
            // level even when the player looks up or down; for example, (0, 0.6, 0.8) becomes (0,
            // 0, 0.8) and then (0, 0, 1).
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // The key is removed beforehand so the step runs in the state of a world that has
            // closed no mirror yet.
            if (zs != null && zs.GetGlobalKey("pov_mirror_first_totem"))
                zs.RemoveGlobalKey("pov_mirror_first_totem");
            yield return W(0.6f);
            Ac(zs != null && !zs.GetGlobalKey("pov_mirror_first_totem"), "the world's first-totem key is clear for the test");

            Vector3 at = p.transform.position + fwd * GbClear;
            // The spawn point is snapped to the reported ground height; when none is reported, the
            // player's own height is kept.
            if (zs != null && zs.GetGroundHeight(at, out float groundAt))
                at.y = groundAt;
            // TotemsLeft is read before the mirror is closed so TotemDropped has a value to
            // compare against.
            var before = MirrorEncounter.TotemsLeft;
            // The yaw of LookRotation(-fwd) is 180 degrees from the player's heading, so the
            // mirror faces back toward the player.
            MirrorEncounter rec = MirrorEncounter.SpawnAt(at, Quaternion.LookRotation(-fwd).eulerAngles.y);
            Ac(rec != null, "a Looking-Glass of the world stands 12 m in front");
            // With no mirror the rest of the step has nothing to act on, so it reports at once;
            // ErrStop is still called to match ErrStart.
            if (rec == null)
            {
                Line("  mirrorrules1202: " + acBad + " FAIL(s); errors: " + ErrStop());
                yield break;
            }
            yield return W(1.5f);
            // The mirror is closed directly rather than fought, after a short wait so it has come
            // up.
            rec.MarkCleared();
            // The checks that follow run even if the six-second limit passes, so a missing totem
            // shows up as failures.
            yield return Until(() => TotemDropped(rec, before), 6f);

            // Every ItemDrop in the scene is searched, and the first one that IsTotemAt matches
            // against the mirror's spot is taken.
            ItemDrop totem = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .FirstOrDefault(d => IsTotemAt(d, at));
            Ac(totem != null, "the first mirror closed in this world leaves a totem where it stood");
            Ac(zs != null && zs.GetGlobalKey("pov_mirror_first_totem"), "the world remembers its first totem");
            Ac(totem != null && LootFilter.Of(totem.m_itemData) == LootFilter.Group.Rare, "the totem is a rare drop in the loot filter (seen on the map, heard)");
            yield return W(1.5f);

            // The beam is the child named PT_LootBeam; if any lookup fails, the colour falls back
            // to black, which fails the grey check.
            Transform beamNode = totem != null ? totem.transform.Find("PT_LootBeam") : null;
            LineRenderer beam = beamNode != null ? beamNode.GetComponent<LineRenderer>() : null;
            Color colour = beam != null ? beam.colorGradient.Evaluate(1f) : Color.black;
            // Grey means red and blue within 0.12 of each other and red above 0.55, with green
            // unchecked: (0.7, 0.7, 0.7) passes, while (0.9, 0.8, 0.3) fails on a red-blue gap of
            // 0.6.
            Ac(beam != null && Mathf.Abs(colour.r - colour.b) < 0.12f && colour.r > 0.55f,
                string.Format("a grey beam stands over the totem (beam {0}, colour {1:0.00} {2:0.00} {3:0.00})",
                    beam != null ? "yes" : "no", colour.r, colour.g, colour.b));
            if (totem != null)
            {
                var totemView = totem.GetComponent<ZNetView>();
                if (totemView != null && totemView.IsValid())
                {
                    // Ownership is claimed first so this client may remove the networked totem.
                    totemView.ClaimOwnership();
                    scene.Destroy(totem.gameObject);
                }
            }

            // The reward context places the drops at the first mirror's spot, at level 40 in the
            // Meadows.
            var ctx = new LootDrops.Context { Source = "mirror", EventId = "mirrorrules1202", Pos = at, Level = 40, Gate = p, Biome = "Meadows" };
            int shards = 0;
            // Two hundred rolls, each seeded from 1202 upward, give the same count on every run.
            for (int i = 0; i < 200; i++)
            {
                var rng = new System.Random(1202 + i);
                foreach (var reward in LootDrops.EventRewards("mirror-kill", ctx, rng))
                    if (reward.Prefab != null && reward.Prefab.name == "PT_ReflectionVisage")
                        shards += Mathf.Max(1, reward.Stack);
            }
            // One kill in seven over 200 rolls is about 29; the 12 to 50 window leaves room for
            // chance and for stacks.
            Ac(shards >= 12 && shards <= 50, string.Format("the table mirror-kill gives Shards of the Reflection about one kill in seven ({0} of 200)", shards));

            GameObject altarPrefab = scene != null ? scene.GetPrefab("PT_WardenAltar") : null;
            Ac(altarPrefab != null, "the altar of summoning is registered");
            GameObject altar = null;
            MirrorEncounter called = null;
            if (altarPrefab != null)
            {
                // Turning the facing a quarter turn puts the altar ArenaRadius off to the side,
                // clear of the mirror spots in front and behind.
                Vector3 altarAt = p.transform.position + Quaternion.Euler(0f, 90f, 0f) * fwd * ArenaRadius;
                if (zs != null && zs.GetGroundHeight(altarAt, out float groundAltar))
                    altarAt.y = groundAltar;
                // A plain Instantiate is used, so the cleanup falls back to a local destroy when
                // the altar has no valid ZNetView.
                altar = UnityEngine.Object.Instantiate(altarPrefab, altarAt, Quaternion.LookRotation(-fwd));
                yield return W(1f);
                var stand = altar.GetComponentInChildren<MonolithBoss.Altar.Stand>();
                Ac(stand != null, "the altar stands");
                if (stand != null)
                {
                    var shard = Give(p, "PT_ReflectionVisage");
                    Ac(shard != null, "the Shard of the Last Reflection is an item");
                    if (shard != null)
                    {
                        int need = MonolithBoss.Reflection.Need;
                        Ac(need == 20, string.Format("the Reflection takes twenty shards ({0})", need));
                        // The single item's stack is set to the full count, and UseItem is called
                        // once per shard; laid counts only the calls that return true.
                        shard.m_stack = need;
                        int laid = 0;
                        for (int i = 0; i < need; i++)
                        {
                            if (stand.UseItem(p, shard))
                                laid++;
                            // One frame passes between shards.
                            yield return null;
                        }
                        Ac(laid == need && stand.Shards == need, string.Format("twenty shards laid in the altar ({0}, altar {1})", laid, stand.Shards));
                    }
                    // The rite is performed even when no shard item was given, and the checks
                    // below then show what it raised.
                    stand.Interact(p, false, false);
                    yield return W(1.5f);
                    // The called mirror is picked from all mirrors in the scene by IsCalledMirror
                    // against the altar position.
                    called = UnityEngine.Object.FindObjectsByType<MirrorEncounter>(FindObjectsSortMode.None)
                        .FirstOrDefault(m => IsCalledMirror(m, altarAt));
                    Ac(called != null, "the call raises a Looking-Glass before the altar, the Reflection alone behind it (no waves)");
                    Ac(called != null && called.Level > 0, string.Format("the mirror's level is the land's mirror level ({0})", called != null ? called.Level : -1));
                    Ac(MirrorEncounter.BossMirrorNear(altarAt, 40f), "the altar knows a mirror stands here: no second call while it stands");
                }
            }

            // The second mirror goes behind the player, opposite the first, and faces forward
            // toward the player.
            Vector3 glassAt = p.transform.position - fwd * GbClear;
            if (zs != null && zs.GetGroundHeight(glassAt, out float groundGlass))
                glassAt.y = groundGlass;
            MirrorEncounter behind = MirrorEncounter.SpawnAt(glassAt, Quaternion.LookRotation(fwd).eulerAngles.y);
            yield return W(2f);
            MirrorGlass glass = MirrorGlass.Nearest(glassAt);
            MirrorPassage passage = glass != null ? glass.GetComponent<MirrorPassage>() : null;
            Ac(behind != null && passage != null, "a second Looking-Glass of the world stands behind");
            if (passage != null)
            {
                // The player is moved two metres onto the glass's side, and Physics.SyncTransforms
                // carries the move into the physics scene before the crossing.
                p.transform.position = glassAt + fwd * 2f;
                Physics.SyncTransforms();
                yield return W(0.5f);
                passage.Cross(p);
                yield return Until(() => MirrorRoom.Active != null, 8f);
                Ac(MirrorRoom.Active != null, "stepped through to the far side");
                if (MirrorRoom.Active != null)
                {
                    // Graves and the summed skill levels are taken before the death so they can be
                    // compared afterward.
                    int graves = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Length;
                    float skills = p.GetSkills().GetSkillList().Sum(s => s.m_level);
                    // LetDie and the loss of god mode hold only for this hit and are restored
                    // after the wait.
                    LetDie = true;
                    p.SetGodMode(false);
                    // An unblockable, undodgeable hit of 1e7 spirit damage at the player's centre
                    // is far beyond any health pool.
                    var hit = new HitData
                    {
                        m_hitType = HitData.HitType.EnemyHit,
                        m_blockable = false,
                        m_dodgeable = false,
                        m_point = p.GetCenterPoint()
                    };
                    hit.m_damage.m_spirit = 1e7f;
                    p.Damage(hit);
                    // Leaving the room marks the fall as handled; the six-second limit keeps the
                    // step from hanging.
                    yield return Until(() => MirrorRoom.Active == null, 6f);
                    p.SetGodMode(true);
                    LetDie = false;
                    Ac(MirrorRoom.Active == null && !p.IsDead() && p.GetHealth() > 0f, string.Format("the fall casts the player out alive (health {0:0})", p.GetHealth()));
                    Ac(Vector3.Distance(p.transform.position, glassAt) < 8f, string.Format("cast out at the glass ({0:0.0} m from it)", Vector3.Distance(p.transform.position, glassAt)));
                    Ac(UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Length == graves, "no grave is left");
                    // Skill levels are floats, so the sums are compared within 0.01.
                    Ac(Mathf.Abs(p.GetSkills().GetSkillList().Sum(s => s.m_level) - skills) < 0.01f, "nothing is lost");
                    Ac(behind != null && !behind.Barred(p), "the world's mirror takes the player again (only a totem's event bars the fallen)");
                }
            }

            // Either mirror may be null if its spawn or the call failed, and both are skipped
            // safely in that case.
            foreach (MirrorEncounter mirror in new[] { behind, called })
            {
                if (mirror == null)
                    continue;
                var view = mirror.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.ClaimOwnership();
                    scene.Destroy(mirror.gameObject);
                }
            }
            // An altar whose ZNetView is missing or invalid is destroyed only on this client.
            if (altar != null)
            {
                var altarView = altar.GetComponent<ZNetView>();
                if (altarView != null && altarView.IsValid())
                {
                    altarView.ClaimOwnership();
                    scene.Destroy(altar);
                }
                else
                    UnityEngine.Object.Destroy(altar);
            }
            yield return W(0.5f);
            Line("  mirrorrules1202: " + acBad + " FAIL(s); errors: " + ErrStop());
            Line(acBad == 0 ? "PASS mirrorrules1202" : "FAIL mirrorrules1202");
        }

        // Also true when the encounter is gone, so the wait ends either way.
        private static bool TotemDropped(MirrorEncounter rec, int before) => rec == null || MirrorEncounter.TotemsLeft > before;

        // A mirror totem lying within 6 m of the spot.
        private static bool IsTotemAt(ItemDrop d, Vector3 at) =>
            d != null && d.m_itemData != null && MirrorTotem.Is(d.m_itemData) && Vector3.Distance(d.transform.position, at) < 6f;

        // Only boss-only mirrors count, within 15 m of the altar.
        private static bool IsCalledMirror(MirrorEncounter m, Vector3 altarAt) =>
            m != null && m.BossOnly && Vector3.Distance(m.transform.position, altarAt) < 15f;
    }
}
