/*
 * Runs the mirror boss through every attack and phase as one coroutine, in a fixed order: prefab
 * checks, a spawn 10 m in front of the player, then Fan, Wave, Step, Guard, phases two and three,
 * Prison, Beam, clouds, storm, plant, Hunt and death. Each attack is forced through the boss's
 * MirrorBossMind with its MonsterAI switched off. Each is then judged by static counters on
 * MirrorBoss, MirrorBossMind, MirrorBossShow and MirrorHaze, read before and after so that only
 * the change counts. The player is moved between steps to stand where each attack should reach
 * them. Later steps depend on what earlier ones leave behind, such as lowered health or hazes and
 * summons cleared away, so the order of steps matters.
 */
using System;
using System.Linq;
using System.Collections;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Encounters.Mirror;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static System.Collections.IEnumerator MirrorBoss1201Step(Player p)
        {
            // ErrStart is matched by ErrStop in each of the three exit lines, which prints its
            // result after "errors:", so every way out closes the pair.
            ErrStart();
            // acBad starts at zero here, and the final line reports it as the count of failures.
            acBad = 0;
            yield return ToArena(p);

            // With no ZNetScene both lookups stay null, and the run stops at the next check.
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("PoV_MirrorBoss") : null;
            var image = ZNetScene.instance ? ZNetScene.instance.GetPrefab("PoV_MirrorImage") : null;
            Ac(prefab != null && image != null
                && ZNetScene.instance.GetPrefab("PoV_MirrorSpike") != null
                && ZNetScene.instance.GetPrefab("PoV_MirrorBoss_Shard") != null,
                "the Reflection, its Image, its spike and its shard are registered");
            // Only the boss prefab is required to go on, since later steps read from it; a missing
            // Image prefab only fails the checks that need it.
            if (prefab == null) { Line($"  mirrorboss1201: {acBad} FAIL(s); errors: {ErrStop()}"); yield break; }

            var hum = prefab.GetComponent<Humanoid>();
            // Null entries are dropped before taking names, and a missing Humanoid or default-item
            // array gives an empty list, so the Contains checks fail instead of throwing.
            var items = hum != null && hum.m_defaultItems != null
                ? hum.m_defaultItems.Where(i => i != null).Select(i => i.name).ToList()
                : new System.Collections.Generic.List<string>();
            Ac(items.Contains("PoV_MirrorBoss_Fan")
                && items.Contains("PoV_MirrorBoss_Wave")
                && items.Any(n => n.Contains("greatsword")),
                "its attacks: the sword's and ours (" + string.Join(AgComma, items) + ")");
            var img = image != null ? image.GetComponent<Humanoid>() : null;
            var imgItems = img != null && img.m_defaultItems != null
                ? img.m_defaultItems.Where(i => i != null).Select(i => i.name).ToList()
                : new System.Collections.Generic.List<string>();
            // When image is null, imgItems is empty and the first Contains is false, so the
            // short-circuit never reaches image.GetComponent.
            Ac(imgItems.Contains("PoV_MirrorBoss_Fan") && !imgItems.Contains("PoV_MirrorBoss_Wave")
                && image.GetComponent<MirrorBossMind>() == null
                && !image.GetComponent<Character>().m_boss,
                "an Image: the sword and the Fan only, no Wave, no mind, no boss bar");
            var fanItem = MirrorBoss.Fan != null ? MirrorBoss.Fan.GetComponent<ItemDrop>().m_itemData : null;
            // The seven projectiles required here are the same seven shards counted after the
            // throw further down.
            Ac(fanItem != null && MirrorBoss.IsFan(fanItem) && fanItem.m_shared.m_attack.m_attackAnimation == "attack_throw"
                && fanItem.m_shared.m_attack.m_projectiles == 7 && fanItem.m_shared.m_attack.m_attackProjectile != null
                && fanItem.m_shared.m_attack.m_attackProjectile.name == "PoV_MirrorBoss_Shard",
                "the Fan: the warrior's throw, seven glass shards");

            // Flattening forward and normalising it puts the spawn 10 m away horizontally even if
            // the player looks up or down; the boss is turned to face back toward the player.
            var at = p.transform.forward; at.y = 0f; at.Normalize();
            var spot = p.transform.position + at * 10f;
            var boss = RcSpawn("PoV_MirrorBoss", spot, p.transform.position - spot);
            Ac(boss != null, "the Reflection stands 10 m in front");
            if (boss == null) { Line($"  mirrorboss1201: {acBad} FAIL(s); errors: {ErrStop()}"); yield break; }

            // The same power value is passed again later to GuardReturn, ImagesFor and similar
            // calls, so the expected numbers match what Strengthen set.
            int power = 50;
            MirrorBoss.Strengthen(boss, power, null);
            EnemyDifficulty.Ensure(boss);
            boss.SetHealth(boss.GetMaxHealth());
            var bai = boss.GetComponent<MonsterAI>();
            // A disabled Unity component gets no updates, so the boss's own AI does not act
            // between the forced steps.
            if (bai != null) bai.enabled = false;
            var bhum = boss as Humanoid;
            var mind = boss.GetComponent<MirrorBossMind>();
            var body = boss.GetComponent<MirrorBoss.Body>();
            if (mind != null) mind.Manual = true;

            yield return W(ArenaFlat);

            // In a headless run the shroud's mesh count is not required.
            Ac(mind != null && body != null && (Env.Headless || body.Covers > 0),
               $"mind and body on it, the shroud over {(body != null ? body.Covers : -1)} meshes");
            var tint = body != null ? body.Tint : Color.white;
            // Color.grayscale is 0.299r + 0.587g + 0.114b; a tint of (0.20, 0.20, 0.25) gives
            // about 0.21, inside the band, and a blue-red gap of 0.05, under 0.12, so it passes.
            Ac(tint.grayscale < 0.45f && tint.grayscale > 0.05f
               && Mathf.Abs(tint.b - tint.r) < 0.12f,
               string.Format("the body is dark silvered glass (tint {0:0.00} {1:0.00} {2:0.00}), neither"
                   + " the pale glass nor the blue ice of the first looks",
                   tint.r, tint.g, tint.b));
            Ac(body != null && body.GlowsOnlyByMask,
               "no material glows without a glow map (the blown-out white of 30.11)");

            // The materials it wears, into the log.
            foreach (var r in boss.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are left out of the listing.
                if (r is ParticleSystemRenderer) continue;
                foreach (var m in r.sharedMaterials)
                {
                    // Empty material slots are skipped so the name and shader reads never touch a
                    // null.
                    if (m == null) continue;
                    // Each property is read only when the shader has it, otherwise "-" is printed.
                    Line("  wears " + r.gameObject.name + ": " + m.name + " [" + (m.shader != null ? m.shader.name : "-")
                        + "] color " + (m.HasProperty("_Color") ? m.GetColor("_Color").ToString("0.00") : "-")
                        + " emission " + (m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor").ToString("0.00") : "-")
                        + " " + (m.IsKeywordEnabled("_EMISSION") ? "EMISSION" : "")
                        + " metallic " + (m.HasProperty("_Metallic") ? m.GetFloat("_Metallic").ToString("0.00") : "-"));
                }
            }
            int have = bhum != null ? bhum.GetInventory().GetAllItems().Count : 0;
            Ac(have >= 3, $"it carries its items ({have})");

            // The Fan, thrown once.
            var pre = MirrorBoss.FanShots;
            var preShard = MirrorBoss.FanShards;
            var preSeen = MirrorBossShow.Shown;
            ItemDrop.ItemData fan = bhum != null ? bhum.GetInventory().GetAllItems().FirstOrDefault(MirrorBoss.IsFan) : null;
            if (fan != null)
            {
                bhum.EquipItem(fan);
                // One frame passes between equipping the Fan and starting the attack.
                yield return null;
                ((Character)bhum).StartAttack((Character)p, false);
            }
            yield return W(2.2f);
            // Exactly one throw and exactly seven new shards must appear within the 2.2 s.
            Ac(fan != null && MirrorBoss.FanShots == pre + 1 && MirrorBoss.FanShards == preShard + 7,
               $"the Fan threw once, seven shards in a fan ({MirrorBoss.FanShards - preShard})");
            Ac(MirrorBossShow.Shown > preSeen, "and everybody saw the sword flare before it");
            yield return W(1f);

            // Now the Wave.
            RcPut(p, boss.transform.position
                + (p.transform.position - boss.transform.position).normalized * 5f);
            yield return W(0.4f);
            var preW = MirrorBoss.Waves;
            var preHits = MirrorBossShow.WaveHits;
            var pre2 = GroundTelegraph.Living;
            ItemDrop.ItemData wave = bhum != null ? bhum.GetInventory().GetAllItems().FirstOrDefault(MirrorBoss.IsWave) : null;
            if (wave != null)
            {
                bhum.EquipItem(wave);
                yield return null;
                ((Character)bhum).StartAttack((Character)p, false);
            }
            yield return W(0.5f);
            // Ground marks are counted as a difference from before the attack, and the check is
            // skipped when headless.
            Ac(Env.Headless || GroundTelegraph.Living > pre2, $"the ring of the Wave draws on the ground for the windup ({GroundTelegraph.Living - pre2} marks)");
            yield return W(2.6f);
            // Both the Wave count and the hit count must rise by exactly one.
            Ac(wave != null && MirrorBoss.Waves == preW + 1 && MirrorBossShow.WaveHits == preHits + 1,
               $"the Wave ran out once and hit the player standing in its way ({MirrorBossShow.WaveHits - preHits} hits)");

            // The Step, forced.
            RcPut(p, boss.transform.position
                + (p.transform.position - boss.transform.position).normalized * 9f);
            yield return W(0.4f);
            var preStep = MirrorBossMind.Steps;
            // Force returns a string that is shown in the message; "-" means there was no mind.
            var stepped = mind != null ? mind.Force("step") : "-";
            yield return W(ArenaBumpsMax);
            Ac(mind != null && mind.Stepping && body.Hidden, $"the Step: «{stepped}», the body is away ({body.Hidden})");
            yield return W(1.6f);
            // The target spot is 3 m behind the player along their facing, and the boss must
            // finish within 1.5 m of it on the ground plane.
            var behind = p.transform.position - p.transform.forward * 3f;
            float off = Utils.DistanceXZ(boss.transform.position, behind);
            Ac(MirrorBossMind.Steps == preStep + 1 && !mind.Stepping && !body.Hidden && off < 1.5f,
               $"the body rose behind the player ({off:0.0} m off the spot) and is seen again");

            // The Guard: the blow comes back.
            var hp0 = boss.GetHealth();
            var ret0 = MirrorBossMind.Returned;
            mind.Force("guard");
            yield return W(ArenaBumpsMax);
            Ac(mind.Guarding && body.Glassed, $"the Guard stands: the body is glass");
            // A 1000 slash blow during the Guard must leave health within 1 point of hp0, while
            // the Returned counter rises.
            var hit = new HitData(); hit.m_damage.m_slash = 1000f;
            hit.m_point = boss.GetCenterPoint(); hit.SetAttacker(p);
            boss.Damage(hit);
            yield return W(0.5f);
            Ac(Mathf.Abs(boss.GetHealth() - hp0) < 1f && MirrorBossMind.Returned > ret0,
               $"the blow is not taken (health {hp0:0} -> {boss.GetHealth():0}) and {MirrorBossMind.Returned - ret0:0} of it comes back"
               + $" as frost and spirit ({MirrorBoss.GuardReturn(power) * 100f:0}%)");

            // The Guard ends.
            yield return W(3f);
            Ac(!mind.Guarding && !body.Glassed, "the Guard ends in its three seconds");
            // The same blow after the Guard must bring health more than 1 point below hp0.
            hit = new HitData(); hit.m_damage.m_slash = 1000f;
            hit.m_point = boss.GetCenterPoint(); hit.SetAttacker(p);
            boss.Damage(hit);
            yield return W(0.4f);
            Ac(boss.GetHealth() < hp0 - 1f, $"and a blow after it lands ({hp0:0} -> {boss.GetHealth():0})");

            // Phase two: 60%.
            boss.SetHealth(boss.GetMaxHealth() * 0.6f);
            yield return W(ArenaBumpsMax);
            Ac(mind.Phase == 2, $"at 60% health the second phase ({mind.Phase})");
            mind.Force("images");
            yield return W(1.6f);
            // The Image count for this boss must equal what ImagesFor gives for the same power.
            int want = MirrorBossMind.ImagesOf(boss);
            int expect = MirrorBoss.ImagesFor(power);
            var img0 = Character.GetAllCharacters().FirstOrDefault(MirrorBoss.IsImage);
            Ac(want == expect && img0 != null && MirrorRules.OfMirror(img0) && img0.GetMaxHealth() < boss.GetMaxHealth() * ArenaBumpsMax && img0.GetMaxHealth() > 0f,
               $"the Images: {want} of {expect}, the mirror's own, health {(img0 != null ? img0.GetMaxHealth() : 0f):0} against the boss's {boss.GetMaxHealth():0}");

            // Phase three.
            float preSpeed = prefab.GetComponent<Character>().m_runSpeed;
            boss.SetHealth(boss.GetMaxHealth() * ArenaBumpsMax);
            yield return W(ArenaBumpsMax);
            Ac(mind.Phase == 3 && boss.m_runSpeed > preSpeed * 1.15f,
               $"at 30% the third phase ({mind.Phase}), faster (run {preSpeed:0.0} -> {boss.m_runSpeed:0.0})");

            // The prison: a ring of glass round the player, and one of them breaks to a blow.
            var prePrison = MirrorBossMind.Prisons;
            mind.Force("prison");
            yield return W(1.4f);
            // Spikes are counted within 7 m of the player, and a full ring is eight.
            int ring = MirrorBoss.SpikesStanding(p.transform.position, 7f);
            Ac(MirrorBossMind.Prisons == prePrison + 1 && ring == 8,
               $"the Prison: {ring} spikes of glass round the player");
            // The first Spike found is struck with a blunt blow far beyond any health, aimed 1 m
            // above its base, so the ring should drop to seven.
            var spike = UnityEngine.Object.FindObjectsByType<MirrorBoss.Spike>(FindObjectsSortMode.None).FirstOrDefault();
            if (spike != null)
            {
                var blow = new HitData(); blow.m_damage.m_blunt = 1000000f;
                blow.m_point = spike.transform.position + Vector3.up; blow.SetAttacker(p);
                spike.GetComponent<Destructible>().Damage(blow);
            }
            yield return W(0.5f);
            Ac(MirrorBoss.SpikesStanding(p.transform.position, 7f) == 7,
               $"a spike breaks to a blow ({MirrorBoss.SpikesStanding(p.transform.position, 7f)} stand)");
            // The rest go in their six seconds.
            float gb = 0f;
            // The loop checks every 0.5 s and stops when no spikes stand or gb reaches GbClear; gb
            // holds the seconds waited, for example 1.5 after three waits.
            while (gb < GbClear && MirrorBoss.SpikesStanding(p.transform.position, 7f) > 0)
            { gb += 0.5f; yield return W(0.5f); }
            Ac(MirrorBoss.SpikesStanding(p.transform.position, 7f) == 0,
               $"the rest go in their six seconds ({MirrorBoss.SpikesStanding(p.transform.position, 7f)} left after {gb:0.0} s)");

            // The Beam: the player stands in front of it.
            RcPut(p, boss.transform.position + boss.transform.forward * 8f);
            yield return W(ArenaBumpsMax);
            var preB = MirrorBossMind.Beams;
            var preBH = MirrorBossShow.BeamHits;
            mind.Force("beam");
            yield return W(0.5f);
            Ac(mind.Beaming, "the Beam winds up");
            yield return W(6.3f);
            Ac(MirrorBossMind.Beams == preB + 1 && MirrorBossShow.BeamHits > preBH,
               $"the Beam swept its arc and hit the player standing in it ({MirrorBossShow.BeamHits - preBH} ticks)");
            yield return W(1f);
            Ac(!mind.Beaming, "and ended");

            // The clouds, and a walk into one.
            RcPut(p, boss.transform.position + boss.transform.forward * 20f);
            yield return W(ArenaBumpsMax);
            int preCl = MirrorBossMind.Clouds;
            mind.Force("clouds");
            yield return W(ArenaFlat);
            int clouds = MirrorHaze.Count(MirrorHaze.Kind.Cloud);
            Ac(MirrorBossMind.Clouds == preCl + 1 && clouds == 3,
               $"the clouds: {clouds} of 3 called onto the arena");
            // The first living cloud is used, and the player waits at its centre for 2.5 s so the
            // hold can build.
            var myCloud = MirrorHaze.All.Find(x => x != null && x.Kind == MirrorHaze.Kind.Cloud);
            if (myCloud != null)
            {
                RcPut(p, myCloud.Centre);
                yield return W(2.5f);
            }
            // Dread and the refused count are read before the jump, so exactly one more refusal
            // must follow it within a frame.
            float dread = MirrorHaze.Dread;
            int refused = MirrorHaze.Refused;
            p.Jump(false);
            yield return null;
            Ac(myCloud != null && MirrorHaze.Inside && dread > 0.15f && MirrorHaze.Refused == refused + 1,
               $"inside a cloud the hold grows ({dread:0.00} after 2.5 s) and a jump is refused");
            // The hold, and what it does to a step.
            var holdSe = (p.GetSEMan().GetStatusEffect(("PoV_MirrorHazeHold".GetStableHashCode()))) as MirrorHaze.SE_MirrorHaze;
            float spd = 1f;
            if (holdSe != null) holdSe.ModifySpeed(1f, ref spd, p, Vector3.forward);
            Ac(holdSe != null && spd < LumShare, $"the player is slower by the hold ({spd:0.00} of the speed)");

            // And it goes, and the dread with it.
            RcPut(p, boss.transform.position + boss.transform.forward * 20f);
            yield return W(1.5f);
            float left = MirrorHaze.Dread;
            Ac(!MirrorHaze.Inside && left < dread && left > 0f, $"outside the hold lets go slowly ({dread:0.00} -> {left:0.00} after 1.5 s)");
            // The loop walks a copy of All, so destroying objects cannot disturb it; each haze is
            // claimed by this peer before ZNetScene is asked to destroy it.
            foreach (var c in MirrorHaze.All.ToArray())
                if (c != null) { c.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
            yield return W(ArenaBumpsMax);

            // The storm: on the body, and it grows.
            int preSt = MirrorBossMind.Storms;
            // home is the boss's position when the storm is called, to measure how far it moves
            // while calling it.
            var home = boss.transform.position;
            mind.Force("storm");
            yield return W(2f);
            var storm = MirrorHaze.All.Find(x => x != null && x.Kind == MirrorHaze.Kind.Storm);
            // The radius is read after 2 s and again after 3 more, and it must grow by over 1 m
            // between the two reads.
            float s0 = storm != null ? storm.Radius : 0f;
            yield return W(3f);
            float s1 = storm != null ? storm.Radius : 0f;
            Ac(MirrorBossMind.Storms == preSt + 1 && storm != null && s1 > s0 + 1f,
               $"the storm stands round the body and grows ({s0:0.0} -> {s1:0.0} m in 3 s, to {17.5f} m)");
            Ac(mind.Storming && Utils.DistanceXZ(boss.transform.position, home) < 2.6f,
               $"the body stands and calls it ({Utils.DistanceXZ(boss.transform.position, home):0.0} m moved in 5 s - the swing's own step at most, 1.0-2.0 m on the runs of 01.12)");
            yield return W(12.5f);
            // The centre is read about 17.5 s after the call, and over the next 2 s it must move
            // more than 4 m while the mind stops storming.
            var centre = storm != null ? storm.Centre : Vector3.zero;
            yield return W(2f);
            Ac(!mind.Storming && storm != null && Utils.DistanceXZ(storm.Centre, centre) > 4f,
               $"at its full size the storm is sent away ({(storm != null ? Utils.DistanceXZ(storm.Centre, centre) : 0f):0.0} m in 2 s) and the body is free");
            foreach (var c in MirrorHaze.All.ToArray())
                if (c != null) { c.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
            yield return W(ArenaBumpsMax);

            // The plant: the sword in the ground, four raised.
            int prePl = MirrorBossMind.Plants, preRaised = MirrorBossMind.Raised;
            // hp1 is the health before planting, and a 1000 slash blow while planted must leave it
            // unchanged within 1 point.
            var hp1 = boss.GetHealth();
            mind.Force("plant");
            yield return W(0.6f);
            Ac(mind.Planting && mind.Planted && body.Planted, "the sword is planted: the body stands");
            var dmg = new HitData(); dmg.m_damage.m_slash = 1000f; dmg.m_point = boss.GetCenterPoint(); dmg.SetAttacker(p);
            boss.Damage(dmg);
            yield return W(0.4f);
            Ac(Mathf.Abs(boss.GetHealth() - hp1) < 1f, $"and nothing hurts it meanwhile ({hp1:0} -> {boss.GetHealth():0})");
            yield return W(8.5f);
            // After 8.5 s exactly four creatures must have been raised, at least three still
            // alive, and the mind still planting.
            int raised = MirrorBossMind.Raised - preRaised;
            int alive = MirrorBossMind.PlantedAlive(mind);
            Ac(MirrorBossMind.Plants == prePl + 1 && mind.Planting && raised == 4 && alive >= 3,
               $"four souls left it and stood up as creatures of the land ({raised} raised, {alive} standing) - and the sword stays in the ground");
            // The raised list is copied before the kills, and each living one takes 10,000,000
            // untyped damage.
            foreach (var c in new System.Collections.Generic.List<Character>(mind.Raised_))
                if (c != null && !c.IsDead()) { var kill = new HitData(); kill.m_damage.m_damage = 10000000f; kill.m_point = c.transform.position; kill.SetAttacker(p); c.Damage(kill); }
            // The planted sword, once its company is down.
            yield return W(2f);
            Ac(!mind.Planting && !mind.Planted, "the last of them slain, the sword comes out of the ground");
            // Clear before the Hunt.
            foreach (var c in Character.GetAllCharacters().Where(c => c != null && !(c is Player)
                       && MirrorRules.OfMirror(c) && !MirrorBoss.Is(c) && c.m_nview != null && c.m_nview.IsValid()).ToList())
            { c.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
            yield return W(ArenaBumpsMax);
            // The player is placed 8 m in front of the boss before the Hunt begins.
            RcPut(p, boss.transform.position + boss.transform.forward * 8f);
            yield return W(ArenaBumpsMax);

            // The Hunt: it fades out and runs itself - first the fog, then the anchor.
            int preH = MirrorBossMind.Hunts, preHS = MirrorBossMind.HuntStrikes;
            mind.Force("hunt");
            yield return W(2.2f);
            // After 2.2 s exactly one fog must stand and the body must be hidden.
            Ac(mind.Hunting && body.Hidden && MirrorHaze.Count(MirrorHaze.Kind.Fog) == 1,
               $"the hunt: the fog is up ({MirrorHaze.Count(MirrorHaze.Kind.Fog)}), the body unseen ({body.Hidden})");
            yield return W(7f);
            // At least two strikes must land in the first 9 s of the Hunt.
            Ac(MirrorBossMind.HuntStrikes - preHS >= 2,
               $"it struck from the fog {MirrorBossMind.HuntStrikes - preHS} times in 9 s");
            // The anchor is looked for within 60 m of the boss.
            var anchor = MirrorBoss.AnchorNear(boss.transform.position, 60f);
            Ac(anchor != null && mind.Hunting && mind.Anchor != null && mind.Anchor.IsValid(),
               $"the anchor stands in the fog ({(anchor != null ? Utils.DistanceXZ(anchor.transform.position, boss.transform.position) : 0f):0.0} m off) and the hunt goes on until it breaks");
            if (anchor != null)
            {
                // Breaking the anchor with a blunt blow far beyond its health should end the Hunt
                // within 2.5 s and leave no anchor in range.
                var brk = new HitData(); brk.m_damage.m_blunt = 1000000f;
                brk.m_point = anchor.transform.position + Vector3.up; brk.SetAttacker(p);
                anchor.GetComponent<Destructible>().Damage(brk);
            }
            yield return W(2.5f);
            Ac(MirrorBossMind.Hunts == preH + 1 && !mind.Hunting && !body.Hidden
               && MirrorBoss.AnchorNear(boss.transform.position, 60f) == null,
               "the anchor breaks: the hunt ends and the body is seen again");
            foreach (var c in MirrorHaze.All.ToArray())
                if (c != null) { c.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
            yield return W(ArenaBumpsMax);

            // The death, and with it the whole of it.
            var kf = new HitData(); kf.m_damage.m_damage = 1000000000f; kf.m_point = boss.transform.position;
            boss.Damage(kf);
            yield return W(2f);
            // Within 2 s no living Images and no Ragdoll objects may remain.
            int left2 = Character.GetAllCharacters().Count(c => c != null && !c.IsDead() && MirrorBoss.IsImage(c));
            int ragdolls = UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Count(r => r != null);
            Ac(boss.IsDead() && left2 == 0 && ragdolls == 0,
               $"it falls, its Images with it ({left2} left), no ragdoll ({ragdolls})");

            // The boss and any Images are removed afterwards, each claimed by this peer first, so
            // the arena is empty for whatever runs next.
            foreach (var c in Character.GetAllCharacters().Where(c => c != null
                     && (MirrorBoss.IsImage(c) || MirrorBoss.Is(c)) && c.m_nview != null && c.m_nview.IsValid()).ToList())
            { c.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
            yield return W(0.5f);
            // "OK" is printed only when acBad is still zero; otherwise the number of failures is
            // printed.
            Line($"  mirrorboss1201: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
        }
    }
}
