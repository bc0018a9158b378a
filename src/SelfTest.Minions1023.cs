/*
 * Runs an in-game coroutine that checks the summoning staves and rings and reports pass/fail
 * lines. Every check goes through the local Yes closure, which counts failures for the closing
 * summary. ErrStart and ErrStop bracket the whole run, and ErrStop's result is printed last. The
 * steps run in order: icons are dumped to PNG, then items, recipes and rolled affixes are checked,
 * then a thrall is cast and its eitr reservation, weapon, owner, count limit and lifetime are
 * tested. Tree mods passed to Rows then change minion duration and aggression before the hunting
 * check, with screenshots between steps and cleanup at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator Minions1023Step(Player p)
        {
            var bad = 0;
            // Folds each result into the shared bad counter and prints an OK or FAIL prefix, so
            // one failed check does not stop the later ones.
            void Yes(bool ok, string text)
            {
                if (!ok) bad++;
                Line((ok ? "[  OK  ] " : "[ FAIL ] ") + text);
            }

            ErrStart();
            bad = 0;
            // Fixes the debug time of day at 0.5 so every screenshot in the run is taken under the
            // same lighting.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);

            // Their icons, written out as images.
            var db = ObjectDB.instance;
            foreach (var sid in new[] { "PT_StaffBoneCall", "PT_StaffGraveCall", "PT_Ring_GraveCall" })
            {
                // A missing prefab, ItemDrop component or icon only skips that item's PNG and is
                // not counted as a failure.
                var sico = db.GetItemPrefab(sid)?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                if (sico == null) { continue; }
                var sr = sico.textureRect;
                // The icon's texture is copied on the GPU into a temporary render texture, because
                // ReadPixels reads from the active render texture and not from the source texture.
                var rtt = RenderTexture.GetTemporary(sico.texture.width, sico.texture.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(sico.texture, rtt);
                var prevT = RenderTexture.active;
                RenderTexture.active = rtt;
                var tex = new Texture2D((int)sr.width, (int)sr.height, TextureFormat.ARGB32, false);
                // The read rectangle's y counts from the bottom edge, as the sprite rect's does:
                // for a sprite at y 64 and 64 high, reading starts at row 64.
                tex.ReadPixels(new Rect(sr.x, sr.y, sr.width, sr.height), 0, 0);
                tex.Apply();
                // The previous active render texture is restored before the temporary one is
                // released, so later rendering does not target a released texture.
                RenderTexture.active = prevT;
                RenderTexture.ReleaseTemporary(rtt);
                File.WriteAllBytes(ntBase + "-icon-" + sid + ".png", tex.EncodeToPNG());
                UnityEngine.Object.Destroy(tex);
            }

            // Each call has its item, its thrall prefab and its recipe.
            foreach (var call in StarterStaves.Calls)
            {
                var item = db.GetItemPrefab(call.Id);
                var prefab = ZNetScene.instance.GetPrefab(call.Thrall);
                // The recipe is found by its output item's name equal to the call id; null recipes
                // or outputs are skipped and the first match wins.
                var recipe = db.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == call.Id);
                Yes(item != null && prefab != null && recipe != null,
                    call.Id + ": item " + (item != null) + ", thrall " + (prefab != null) + ", recipe " + (recipe != null
                        ? string.Join(" ", recipe.m_resources.Select(x => x.m_resItem.name + "x" + x.m_amount))
                        : AgNone));
            }

            // A rare Bone Call staff rolls only summon.* and gear.potential affixes.
            var rollStaff = Give(p, "PT_StaffBoneCall");
            // The fixed seed 7 makes the rolled affixes the same on every run. A missing staff or
            // a failed Generate yields an empty list, which fails the check below.
            var rolled = rollStaff != null && global::PassiveTree.Loot.LootRoller.Generate(rollStaff, 100, ItemRarity.Rare,
                0f, new System.Random(7), "selftest", out _)
                ? global::PassiveTree.Loot.GearEnvelope.Of(rollStaff).Affixes.Select(a => a.Def).ToList()
                : new List<string>();
            // Passes only if at least one affix rolled and every def starts with "summon." or is
            // exactly "gear.potential".
            Yes(rolled.Count > 0 && rolled.All(d => d.StartsWith("summon.") || d == "gear.potential"),
                "rare Bone Call staff affixes: " + string.Join(AgComma, rolled) + " (expected only summon.* and gear.potential)");
            // Grave Call rings roll minion affixes and no ring damage affixes.
            var ring = Give(p, "PT_Ring_GraveCall");
            var ringAffixes = 0;
            var ringHasDamage = false;
            var ringHasSummon = false;
            // Twelve rare rolls use seeds 100 to 111, and the counts are pooled over all of them.
            // The loop does not run at all if the first ring could not be given.
            for (var attempt = 0; attempt < 12 && ring != null; attempt++)
            {
                // A fresh one per roll.
                var fresh = Give(p, "PT_Ring_GraveCall");
                if (fresh == null) { break; }
                if (global::PassiveTree.Loot.LootRoller.Generate(fresh, 100, ItemRarity.Rare, 0f,
                    new System.Random(100 + attempt), "selftest", out _))
                {
                    foreach (var a in global::PassiveTree.Loot.GearEnvelope.Of(fresh).Affixes)
                    {
                        ringAffixes++;
                        if (a.Def.StartsWith("ring.added-") || a.Def.StartsWith("ring.damage-")) { ringHasDamage = true; }
                        if (a.Def.StartsWith("summon.")) { ringHasSummon = true; }
                    }
                }
                p.GetInventory().RemoveItem(fresh);
            }
            // Needs at least one affix in total, no ring.added- or ring.damage- def in any roll,
            // and a summon. def in at least one roll.
            Yes(ringAffixes > 0 && !ringHasDamage && ringHasSummon,
                $"12 rare Grave Call rings: {ringAffixes} affixes, ring damage affixes {ringHasDamage}, minion affixes {ringHasSummon} (expected false, true)");
            // The tags come from the first, unrolled ring; the rolled copies have already been
            // removed.
            var ringTags = global::PassiveTree.Loot.ItemTags.Of(ring);
            Yes(ringTags.Has("summon") && ringTags.Has("ring"), "ring tags: " + ringTags);
            Clear(p);

            // Eitr: a living thrall reserves part of the maximum.
            Rows(new Mod(Stat.MaxEitrFlat, 10f, false) { Form = Form.Flat });
            // Effects.RecomputeFood and the eitr refill run only after this pause, so that max0 is
            // read with the +10 eitr mod already applied.
            yield return W(0.5f);
            Effects.RecomputeFood(p);
            p.AddEitr(999f);
            yield return W(ArenaBumpsMax);
            var max0 = p.GetMaxEitr();
            var st = Progress.Current?.Stats;
            var booked = StarterStaves.CallOf("PT_StaffBoneCall");
            // The reservation for one Bone Thrall is logged beside max0 so the -5 check below can
            // be compared by eye.
            Line($"  max eitr with +10 from the tree: {max0:0.0}; one Bone Thrall reserves {StarterStaves.ReserveOf(booked, st, 1):0.0}");
            var staff = Give(p, "PT_StaffBoneCall");
            p.EquipItem(staff);
            yield return W(ArenaFlat);

            // The staff model is in the hand and visible.
            var inHand = Utils.FindChild(p.transform, "PT_Model_staffbonecall", Utils.IterativeSearchType.DepthFirst);
            Yes(inHand != null && inHand.GetComponent<MeshRenderer>()?.enabled == true,
                "Bone Call staff model in the hand: " + (inHand != null));

            // Close-ups of the staff in the hand, from the side and from the front.
            var rightHand = Utils.FindChild(p.transform, "RightHand", Utils.IterativeSearchType.DepthFirst);
            if (rightHand != null && GameCamera.instance != null)
            {
                var camT = GameCamera.instance.transform;
                var wasOn = GameCamera.instance.enabled;
                GameCamera.instance.enabled = false; // else it drags the angle back between shots
                var cam = Camera.main;
                // Falls back to 65 degrees when there is no main camera, so the restore below
                // always has a value.
                var fov0 = cam != null ? cam.fieldOfView : 65f;
                if (cam != null) { cam.fieldOfView = 30f; }
                var at = rightHand.position;

                // The side shot sits 2.2 m to the player's right, 0.6 m ahead and 0.2 m up from
                // the right hand.
                camT.position = at + p.transform.right * 2.2f + p.transform.forward * 0.6f + Vector3.up * 0.2f;
                camT.LookAt(at);
                yield return Shot("minions1023-staff-side", 0.4f);

                camT.position = at + p.transform.forward * 2.4f + Vector3.up * 0.4f;
                camT.LookAt(at);
                yield return Shot("minions1023-staff-front", 0.4f);

                if (cam != null) { cam.fieldOfView = fov0; }
                GameCamera.instance.enabled = wasOn;
            }

            // A thrall springs from the staff in hand.
            var forward = p.transform.forward;
            // Forward is flattened to the horizontal, so the summon and enemy points built from it
            // keep the player's height.
            forward.y = 0f;
            forward.Normalize();
            // The cast uses the equipped staff with no target. The loop then polls MinionHud.Mine
            // up to about twenty times, 0.2 apart, for the first thrall.
            var summoned = p.StartAttack(null, false);
            Character thrall = null;
            for (var frame = 0f; frame < 4f && thrall == null; frame += 0.2f)
            {
                yield return W(0.2f);
                thrall = PassiveTree.UI.MinionHud.Mine(p).FirstOrDefault();
            }
            Yes(summoned && thrall != null, "cast from the staff in hand: attack started " + summoned + ", thrall born " + (thrall != null));
            var max1 = p.GetMaxEitr();
            // Expects the maximum to fall by 5 within 0.6: with max0 25, max1 must lie between
            // 19.4 and 20.6.
            Yes(Mathf.Abs(max0 - max1 - 5f) < 0.6f, $"max eitr {max0:0.0} -> {max1:0.0} while the thrall lives (expected -5)");
            if (thrall != null)
            {
                // Scale, weapon, follow target and owner.
                var died = thrall as Humanoid;
                // died is the thrall cast to Humanoid; if that cast fails the weapon stays null
                // and the weapon check fails.
                var thisItem = died != null ? died.GetCurrentWeapon() : null;
                var follower = thrall.GetComponent<MonsterAI>();
                Yes(Mathf.Abs(thrall.transform.localScale.x - 0.65f) < LumClipMax,
                    $"thrall scale {thrall.transform.localScale.x:0.00} (expected 0.65)");
                // The weapon must come from a drop prefab ending in "_Fists" and deal blunt damage
                // with zero slash.
                Yes(thisItem != null && thisItem.m_dropPrefab != null && thisItem.m_dropPrefab.name.EndsWith("_Fists")
                    && thisItem.m_shared.m_damages.m_blunt > 0f
                    && thisItem.m_shared.m_damages.m_slash == 0f,
                    $"thrall weapon {thisItem?.m_dropPrefab?.name} blunt {thisItem?.m_shared.m_damages.m_blunt} slash {thisItem?.m_shared.m_damages.m_slash} (expected fists, blunt only)");
                Yes(follower != null && follower.GetFollowTarget() == p.gameObject,
                    "thrall follows the summoner: " + (follower?.GetFollowTarget()?.name ?? AgNobody));
                Yes(CreatureTags.Minion(thrall) && TamingHunting.Keeper(thrall) == p,
                    "thrall is a minion of the summoner: " + CreatureTags.Say(thrall) + ", keeper " + TamingHunting.Keeper(thrall)?.GetPlayerName());
            }

            // A second thrall fits in the eitr; a third is refused.
            StarterStaves.Summon(p, booked, 1, p.transform.position + forward * 2.5f + p.transform.right * 1.5f, out Character thrall2, false);
            yield return W(1f);
            // The HUD count of 2 includes the first, cast thrall.
            Yes(thrall2 != null && PassiveTree.UI.MinionHud.Shown == 2,
                $"second thrall {thrall2 != null}, HUD shows {PassiveTree.UI.MinionHud.Shown} (expected 2)");
            // With the same +10 eitr the third Summon must return false, so refused being true
            // means the limit was not enforced.
            var refused = StarterStaves.Summon(p, booked, 1, p.transform.position + forward * 2.5f, out _, false);
            Yes(!refused, "a third thrall with +10 eitr: " + (refused ? "summoned" : "refused, no free eitr") + " (expected refused)");
            yield return W(2f);

            // A shot of both thralls from the summoner's side.
            if (GameCamera.instance != null && thrall != null)
            {
                var camT = GameCamera.instance.transform;
                var was = GameCamera.instance.enabled;
                GameCamera.instance.enabled = false;
                // The camera aims at the midpoint of the two thralls, or at the first thrall alone
                // if the second is missing.
                var mid = thrall.transform.position + (thrall2 != null ? (thrall2.transform.position - thrall.transform.position) * 0.5f : Vector3.zero);
                camT.position = mid + (p.transform.position - mid).normalized * 4.5f + Vector3.up * 2.2f;
                camT.LookAt(mid + Vector3.up * 0.4f);
                yield return Shot("minions1023-thralls", 0.4f);
                GameCamera.instance.enabled = was;
            }

            // The first thrall's health follows its lifetime, and it is gone when that runs out.
            if (thrall != null)
            {
                var life = thrall.GetComponent<MinionLife>();
                var lifeSpan = life.Life;
                // Waits until half the lifetime has passed; with a 15 s life the health is read at
                // 7.5 s and must lie between 38% and 62%.
                while (life != null && life.Elapsed < lifeSpan * 0.5f)
                {
                    yield return W(0.2f);
                }
                var hp = thrall.GetHealth() / thrall.GetMaxHealth();
                Yes(hp > 0.38f && hp < 0.62f, $"health at half the lifetime ({lifeSpan:0.0} s): {hp * 100f:0}% (expected ~50%)");
                // Stops waiting when the thrall dies, is destroyed, or 1.5 s past its lifetime has
                // elapsed, so a thrall that never expires cannot stall the run.
                while (thrall != null && !thrall.IsDead() && life != null && life.Elapsed < lifeSpan + 1.5f)
                {
                    yield return W(0.25f);
                }
                yield return W(1f);
                // Unity's overloaded null test also treats a destroyed thrall as gone.
                var gone = thrall == null || thrall.IsDead();
                Yes(gone, "after its lifetime the thrall is gone: " + gone);
                life = null;
            }
            yield return W(4f);

            // After 4 more seconds both thralls must be gone and the maximum eitr must be back
            // within 0.6 of max0, which shows the reservations were released.
            Yes(PassiveTree.UI.MinionHud.Mine(p).Count == 0 && Mathf.Abs(p.GetMaxEitr() - max0) < 0.6f,
                $"all thralls gone: HUD {PassiveTree.UI.MinionHud.Mine(p).Count}, max eitr back {p.GetMaxEitr():0.0} (expected {max0:0.0})");

            // Minion duration and aggression from the tree.
            Rows(new Mod(Stat.MaxEitrFlat, 10f, false) { Form = Form.Flat },
                new Mod(Stat.EffectDurationPct, 1f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } },
                new Mod(Stat.AggressionPct, 1f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Minion } });
            yield return W(1.5f);
            Effects.RecomputeFood(p);
            p.AddEitr(999f);
            // The check expects a lifetime of 30 s with the +100% increased minion duration mod
            // active.
            var lifeTime = StarterStaves.LifeOf(booked, Progress.Current?.Stats);
            Yes(Mathf.Abs(lifeTime - 30f) < 0.5f, $"lifetime with +100% minion duration: {lifeTime:0.0} s (expected 30)");

            // A passive enemy behind the summoner; a fresh thrall has to find and hit it.
            var enemyAt = p.transform.position - forward * 16f;
            var enemy = Mob(p, "Greyling", enemyAt);
            if (enemy != null)
            {
                var enemyAi = enemy.GetComponent<MonsterAI>();
                // Disabling its MonsterAI keeps the greyling in place, so only the thrall's own
                // search can bring them together.
                if (enemyAi != null) { enemyAi.enabled = false; }
            }
            StarterStaves.Summon(p, booked, 1, p.transform.position + forward * 2f, out Character fighter, false);
            yield return W(1f);
            // The health baseline is read after the pause, and any later drop below it counts as a
            // hit.
            var enemyHp0 = enemy != null ? enemy.GetHealth() : 0f;
            var fighterLife = fighter != null ? fighter.GetComponent<MinionLife>() : null;
            // The seeking radius is logged so it can be compared with the 16 m distance.
            Line($"  thrall seeking radius with +100% aggression: {(fighterLife != null ? fighterLife.Radius() : 0f):0.0} m (enemy 16 m off)");
            // Polls in steps of 0.25 until GbClear is reached or the enemy is gone, dead or has
            // lost health.
            for (var waited = 0f; waited < GbClear && enemy != null && !enemy.IsDead() && enemy.GetHealth() >= enemyHp0; waited += 0.25f)
            {
                yield return W(0.25f);
            }
            // A missing enemy also counts as hit.
            var hit = enemy == null || enemy.IsDead() || enemy.GetHealth() < enemyHp0;
            Yes(hit, $"the thrall found and hit an enemy 16 m behind the summoner: greyling {enemyHp0:0} -> {(enemy != null ? enemy.GetHealth() : 0f):0}");
            if (GameCamera.instance != null && fighter != null)
            {
                var camT = GameCamera.instance.transform;
                var was = GameCamera.instance.enabled;
                GameCamera.instance.enabled = false;
                var at = fighter.transform.position;
                camT.position = at + (p.transform.position - at).normalized * 3.5f + Vector3.up * 1.6f;
                camT.LookAt(at + Vector3.up * 0.4f);
                yield return Shot("minions1023-fight", ArenaBumpsMax);
                GameCamera.instance.enabled = was;
            }
            if (enemy != null && !enemy.IsDead())
            {
                var nview = enemy.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid())
                {
                    // Ownership is claimed first, because ZNetScene only destroys network objects
                    // that this client owns.
                    nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(enemy.gameObject);
                }
            }
            yield return Shot("minions1023-hud", ArenaBumpsMax);

            Rows();
            // The staff is unequipped before Clear, so nothing is left in the hand for the next
            // step.
            if (p.GetRightItem() != null) { p.UnequipItem(p.GetRightItem(), false); }
            Clear(p);
            yield return W(0.5f);

            // Passing Yes lets the ring shots add their failures to the same bad counter.
            yield return GraveRingShots(p, Yes);

            Clear(p);
            Rows();
            // Reports OK only if no check failed across the whole run, including GraveRingShots.
            Line("  minions1023: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
