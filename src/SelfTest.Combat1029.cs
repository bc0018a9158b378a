/*
 * Runs in-game combat checks as coroutines. Each check spawns test creatures in front of the
 * player, calms them, and fills their health pools. It then installs a Harmony prefix that records
 * damage into static fields, deals a crafted hit or makes a real throw, and waits. Afterwards it
 * compares the recorded totals against expected values, reporting through C1027 or C1029, which
 * count failures. The static probe fields must be set before each hit and cleared in a finally
 * block. The same finally block removes every patch, so a failed or aborted step leaves neither
 * patches nor stat rows behind.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // The same measurement for a Rotstaff root. The expectation can't be a
        // constant -- it is read off the sown root, and the tooltip line that
        // also carries it.
        static System.Collections.IEnumerator C1027Rot(Player p)
        {
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);
            Vector3 fwd = p.transform.forward;
            Character root = RcSpawn("PT_RootRot_0",
                p.transform.position + fwd * 3f, -fwd);
            Character target = RcSpawn("Greydwarf",
                p.transform.position + fwd * 5f, fwd);
            if (root == null || target == null) {
                C1027(false, "Rotstaff root or target not spawned");
                if (root != null) ZNetScene.instance.Destroy(root.gameObject);
                if (target != null) ZNetScene.instance.Destroy(target.gameObject);
                yield break;
            }
            target.SetMaxHealth(3000f);
            target.SetHealth(3000f);
            Calm(new List<Character> { target });
            // The root's AI components are switched off before measuring.
            C1027NoAi(root);
            // A bare spawn names no tamer; give it this player.
            root.m_nview.GetZDO().Set("pt_tamer", p.GetPlayerID());

            // SownOf is read once, before patching. When it returns null, the checks fall back to
            // 34 damage and the Common stage.
            var sown = StarterStaves.SownOf(root);

            var probe = new Harmony("pov.selftest.c1027rot");
            probe.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                        prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1027Rpc)) { priority = Priority.Last });
            float[] got = new float[2];
            try {
                yield return W(0.5f);
                C1027(sown != null && CreatureTags.Minion(root),
                      $"PT_RootRot_0 is a sown root ({sown?.Staff}, stage {sown?.Stage}) and a minion {CreatureTags.Minion(root)}");
                for (int k = 0; k < 2; k++) {
                    Rows(k == 0 ? new Mod[0] : new[] { new Mod(Stat.MinionDamagePct, 1f) });
                    yield return W(0.4f);
                    c1027Target = target;
                    c1027Seen.Clear();
                    c1027Marker = 5.4321f + k;
                    var hit = new HitData
                    {
                        m_backstabBonus = c1027Marker, m_point = target.GetCenterPoint(),
                        m_dir = fwd, m_hitType = HitData.HitType.EnemyHit
                    };
                    // Only 1 blunt goes in. The expectation below is sown.Damage × factor, not
                    // this input.
                    hit.m_damage.m_blunt = 1f;
                    hit.SetAttacker(root);
                    target.Damage(hit);
                    yield return W(ArenaBumpsMax);
                    float d = 0f;
                    foreach (var dt in c1027Seen) d += dt.GetTotalDamage();
                    got[k] = d;
                }
            } finally {
                probe.UnpatchSelf();
                c1027Target = null; c1027Marker = 0f;
                Rows();
            }
            var got1 = got[0];
            var got2 = got[1];
            float damage = sown != null ? sown.Damage : 34f;
            float factor = EnemyDifficulty.DamageFactor(root);
            // The expected factor is the stage factor times the tunable
            // "summon.power-damage.PT_StaffRot". The root's DamageFactor must match it within 1%;
            // for example, expect 2.0 accepts 1.98 to 2.02.
            float expect = EnemyDifficulty.MinionStageFactor(
                               sown != null ? (EnemyDifficulty.Stage)sown.Stage : EnemyDifficulty.Stage.Meadows)
                         * Tunables.Of("summon.power-damage.PT_StaffRot");
            // The factor the hit carries must be the scaling the tooltip prices.
            C1027(Mathf.Abs(factor - expect) <= expect * 0.01f,
                  $"root DamageFactor {factor:0.###} = its staff's biome x power {expect:0.###}");
            // With the fallback 34 and a factor of 2, the reading must be 68 within 68 ×
            // LumClipMax.
            C1027(got1 > 0f && Mathf.Abs(got1 - damage * factor) <= damage * factor * LumClipMax,
                  $"root hit = {damage:0} x {factor:0.###}: {got1:0.##}");
            C1027(got1 > 0f && Mathf.Abs(got2 / got1 - 2f) < 0.1f,
                  $"+100% minion damage doubles the root's hit: {got1:0.##} -> {got2:0.##}");
            ZNetScene.instance.Destroy(root.gameObject);
            ZNetScene.instance.Destroy(target.gameObject);

            // And the tooltip itself, read back off a real instance: the same
            // line the player sees, so what's checked here IS the number.
            var one = GiveRaw(p, "PT_StaffRot");
            var sheet = one != null ? StarterStaves.SownSheet(one, Progress.Current.Stats) : null;
            C1027(sheet != null && Mathf.Abs(sheet.Damage - damage * expect) <= 0.05f + damage * expect * 0.01f,
                  $"Rotstaff tooltip root damage {(sheet != null ? sheet.Damage.ToString("0.##") : "none")} = {damage:0} x {expect:0.###}");
            Clear(p);
        }

        // The statuses the player carries, as a comma list.
        static string C1027Carried(Player p)
        {
            SEMan se = p.GetSEMan();
            var names = new List<string>();
            if (se.HaveStatusEffect(SEMan.s_statusEffectBurning)) names.Add("burning");
            if (se.HaveStatusEffect(SEMan.s_statusEffectPoison)) names.Add("poison");
            if (se.HaveStatusEffect(SEMan.s_statusEffectWet)) names.Add("wet");
            if (Combat.Bleeding(p)) names.Add("bleeding");
            // Names appear in the fixed order burning, poison, wet, bleeding. The result is an
            // empty string when none apply.
            return string.Join(",", names.ToArray());
        }

        /// <summary>
        /// Removes every status listed in c1027Statuses, resets bleeding and the blight gauge, and
        /// zeroes the stagger damage built up on the player.
        /// </summary>
        static void C1027Clean(Player p)
        {
            SEMan se = p.GetSEMan();
            foreach (int status in c1027Statuses)
                se.RemoveStatusEffect(status, true);
            C1027BleedReset(p);
            p.m_staggerDamage = 0f;
        }

        static System.Collections.IEnumerator Combat1029Step(Player p)
        {
            // Error capture and the failure count are reset first, so the summary covers only this
            // run. God mode keeps the player alive through the throws and hits.
            ErrStart();
            c1029Bad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);
            // Each sub-test runs through Safe under its own label. The summary then reports the
            // failure count and whatever ErrStop returns.
            yield return Safe("t1932 thrown Butcher Knife keeps tamed-only", C1029Throw(p));
            yield return Safe("t1973 life leech from physical attack damage", C1029Leech(p));
            yield return Safe("t1977 shared armour break only builds up", C1029Share(p));
            yield return Safe("t1944 crossbow damage and bolt share", C1029Crossbow(p));
            Clear(p);
            Rows();
            Line("  combat1029: " + (c1029Bad == 0 ? "OK" : c1029Bad + " problem(s)") + "; errors: " + ErrStop());
        }

        // A spear projectile set up as a throw of `item`, left where it is.
        static Projectile C1029Shot(Player p, ItemDrop.ItemData item, Vector3 start, float slash, float chop)
        {
            // The projectile prefab is borrowed from SpearFlint's secondary attack. Without it,
            // the method returns null and callers report that instead.
            Attack spear = ObjectDB.instance?.GetItemPrefab("SpearFlint")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack;
            if (spear?.m_attackProjectile == null) return null;
            Projectile shot = UnityEngine.Object.Instantiate(spear.m_attackProjectile, start,
                Quaternion.LookRotation(p.transform.forward)).GetComponent<Projectile>();
            var hit = new HitData { m_skill = item.m_shared.m_skillType, m_skillRaiseAmount = 1f };
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_chop = chop;
            // Chop and pickaxe both take the chop value, and tool tier 10 is set, so the same shot
            // covers both trees and rocks.
            hit.m_damage.m_pickaxe = chop;
            hit.m_toolTier = 10;
            hit.SetAttacker(p);
            // Setup is given zero velocity, so the projectile stays at start. Clearing the spawn
            // item and the respawn flag keeps a hit from dropping a knife.
            shot.Setup(p, Vector3.zero, 0f, hit, item, null);
            shot.m_spawnItem = null;
            shot.m_respawnItemOnHit = false;
            return shot;
        }

        // The Butcher Knife is tamed-only: thrown, it must spare wild
        // creatures, trees and rocks, while a flint knife hurts them.
        static System.Collections.IEnumerator C1029Throw(Player p)
        {
            Clear(p);
            var butcher = GiveRaw(p, "KnifeButcher");
            var flint = GiveRaw(p, "KnifeFlint");
            if (butcher == null || flint == null) {
                C1029(false, $"items: KnifeButcher {butcher != null}, KnifeFlint {flint != null}");
                yield break;
            }
            // The rule must hold in the item data itself, not only in the mod's own checks.
            C1029(butcher.m_shared.m_tamedOnly,
                  $"KnifeButcher is tamed-only in the game data: {butcher.m_shared.m_tamedOnly}");
            Character wild = C1029Dummy(p, 4f);
            Character tame = C1029Dummy(p, -4f);
            Vector3 fwd = p.transform.forward;
            // The finally block destroys both creatures and resets stat rows, even if a check
            // breaks out early.
            try {
                if (wild == null || tame == null) {
                    C1029(false, "could not spawn the test creatures");
                    yield break;
                }
                tame.SetTamed(true);
                yield return W(ArenaBumpsMax);
                // First the rule function alone: the Butcher Knife spares the wild target and
                // hurts the tamed one, while the flint knife hurts the wild one.
                C1029(!ThrownWeapons.WeaponCanHurt(butcher, wild) && ThrownWeapons.WeaponCanHurt(butcher, tame) &&
                      ThrownWeapons.WeaponCanHurt(flint, wild),
                      $"rule: Butcher Knife hurts wild {ThrownWeapons.WeaponCanHurt(butcher, wild)}, tamed {ThrownWeapons.WeaponCanHurt(butcher, tame)}; flint knife hurts wild {ThrownWeapons.WeaponCanHurt(flint, wild)}");

                // Next the projectile's own target filter, tested on shots that never fly. Both
                // are destroyed right after.
                Projectile butcherShot = C1029Shot(p, butcher, p.transform.position + Vector3.up * 1.5f, 1000f, 0f);
                Projectile flintShot = C1029Shot(p, flint, p.transform.position + Vector3.up * 1.5f, 10f, 0f);
                if (butcherShot != null && flintShot != null) {
                    C1029(!butcherShot.IsValidTarget(wild) && butcherShot.IsValidTarget(tame) && flintShot.IsValidTarget(wild),
                          $"projectile targets: thrown Butcher Knife -> wild {butcherShot.IsValidTarget(wild)}, tamed {butcherShot.IsValidTarget(tame)}; thrown flint knife -> wild {flintShot.IsValidTarget(wild)}");
                } else {
                    C1029(false, "no spear projectile prefab to test with");
                }
                if (butcherShot != null) ZNetScene.instance.Destroy(butcherShot.gameObject);
                if (flintShot != null) ZNetScene.instance.Destroy(flintShot.gameObject);

                // Live throws, with the knife alt-throw and no crits.
                Rows(new[] { new Mod(Stat.KnifeAltThrow, 1f), new Mod(Stat.CritNoBonus, 1f) });
                yield return W(0.4f);
                // Each row gives the name used in reports, whether damage is expected, and the
                // target to aim at.
                var throws = new (string Name, bool Wants, Character Aim)[]
                {
                    ("Butcher Knife", false, wild),
                    ("flint knife", true, wild),
                    ("Butcher Knife (tamed target)", true, tame)
                };
                foreach (var (name, wants, aim) in throws) {
                    // A thrown knife may have been given back as a new item.
                    var item = name.StartsWith("flint") ? flint : butcher;
                    yield return Wield(p, item, 4f);
                    if (aim == null || aim.IsDead()) {
                        C1029(false, name + ": target gone");
                        continue;
                    }
                    // The player is turned to the target and stamina is topped up before each
                    // throw.
                    Face(p, aim, true);
                    p.AddStamina(999f);
                    c1029Victim = aim;
                    c1029VictimDamage = 0f;
                    c1029VictimHits = 0;
                    // The victim probe exists only for the 2.5 s after the attack starts. The
                    // finally block unpatches it and clears c1029Victim, so later damage is not
                    // counted.
                    var hp = new Harmony("pov.selftest.c1029victim");
                    hp.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
                             prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1029VictimProbe)));
                    bool started;
                    try {
                        // The true argument requests the secondary attack, which with the
                        // KnifeAltThrow row is the throw.
                        started = p.StartAttack(null, true);
                        yield return W(2.5f);
                    } finally {
                        hp.UnpatchSelf();
                        c1029Victim = null;
                    }
                    // Either way, 0.5 is the dividing line: a wanted hit must exceed it and a
                    // spared target must stay below it.
                    C1029(started && (wants ? c1029VictimDamage > 0.5f : c1029VictimDamage < 0.5f),
                          $"live throw of the {name}: started {started}, hits reaching it {c1029VictimHits}, damage {c1029VictimDamage:0.#} (expected {(wants ? "> 0" : "0")})");
                    // Pick the thrown knife back up.
                    foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) {
                        if (drop == null || drop.m_itemData?.m_dropPrefab == null) continue;
                        if (drop.m_itemData.m_dropPrefab.name != item.m_dropPrefab?.name) continue;
                        ZNetView nv = drop.GetComponent<ZNetView>();
                        if (nv != null && nv.IsValid()) {
                            nv.ClaimOwnership();
                            p.GetInventory().AddItem(drop.m_itemData.Clone());
                            ZNetScene.instance.Destroy(drop.gameObject);
                        }
                    }
                    // If the original item object is no longer carried, a fresh one is given. The
                    // butcher or flint variable is rebound, so later throws and the tree and rock
                    // shots use an item that exists.
                    if (!p.GetInventory().ContainsItem(item)) {
                        var again = GiveRaw(p, item.m_dropPrefab.name);
                        if (item == butcher) butcher = again;
                        else flint = again;
                    }
                }

                // Trees and rocks: the thrown Butcher Knife must do nothing.
                Rows();
                yield return W(ArenaBumpsMax);
                var probe = new Harmony("pov.selftest.c1029thing");
                foreach (Type t in new[] { typeof(TreeBase), typeof(MineRock), typeof(MineRock5), typeof(Destructible) }) {
                    // Damage(HitData) is patched on each type that has it; a type without it is
                    // skipped.
                    MethodInfo m = AccessTools.Method(t, "Damage", new[] { typeof(HitData) });
                    if (m != null)
                        probe.Patch(m, prefix: new HarmonyMethod(typeof(SelfTest), nameof(C1029ThingProbe)));
                }
                try {
                    foreach (string prefabName in new[] { "Beech1", "MineRock_Tin", "rock4_copper" }) {
                        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                        if (prefab == null) {
                            // A missing prefab is only noted, not counted as a failure.
                            Line("  (no " + prefabName + " prefab, skipped)");
                            continue;
                        }
                        GameObject thing = UnityEngine.Object.Instantiate(prefab,
                            p.transform.position + fwd * 6f + p.transform.right * 3f, Quaternion.identity);
                        yield return W(0.5f);
                        Collider col = thing.GetComponentInChildren<Collider>();
                        if (col == null) {
                            C1029(false, prefabName + ": no collider");
                            ZNetScene.instance.Destroy(thing);
                            continue;
                        }
                        Vector3 center = col.bounds.center;
                        c1029Thing = thing;
                        c1029ThingDamage = 0f;
                        // Both shots start 1 m before the collider centre and are applied by
                        // calling OnHit directly, without flight. The damage sum is read and reset
                        // between them. The 1000-point Butcher shot must still deal at most 0.01,
                        // while the 10-point flint shot must deal more than 0.
                        Projectile heavy = C1029Shot(p, butcher, center - fwd, 1000f, 1000f);
                        if (heavy != null) heavy.OnHit(col, center, false, -fwd);
                        float butcherDamage = c1029ThingDamage;
                        c1029ThingDamage = 0f;
                        Projectile light = C1029Shot(p, flint, center - fwd, 10f, 10f);
                        if (light != null) light.OnHit(col, center, false, -fwd);
                        float flintDamage = c1029ThingDamage;
                        c1029Thing = null;
                        C1029(heavy != null && light != null && butcherDamage <= 0.01f && flintDamage > 0f,
                              $"{prefabName}: thrown Butcher Knife deals {butcherDamage:0.##} (expected 0), thrown flint knife {flintDamage:0.##} (expected > 0)");
                        // Shots and the object are destroyed only while their network view is
                        // still valid, since a hit may already have removed them.
                        foreach (Component shot in new Component[] { heavy, light }) {
                            if (shot != null && (shot.GetComponent<ZNetView>()?.IsValid() ?? false))
                                ZNetScene.instance.Destroy(shot.gameObject);
                        }
                        if (thing != null && (thing.GetComponent<ZNetView>()?.IsValid() ?? false))
                            ZNetScene.instance.Destroy(thing);
                    }
                } finally {
                    probe.UnpatchSelf();
                    c1029Thing = null;
                }
            } finally {
                if (wild != null) ZNetScene.instance.Destroy(wild.gameObject);
                if (tame != null) ZNetScene.instance.Destroy(tame.gameObject);
                Clear(p);
                Rows();
            }
        }

        // A shared ailment value only builds up until it runs out.
        static System.Collections.IEnumerator C1029Share(Player p)
        {
            Character target = C1029Dummy(p, 3f);
            try {
                if (target == null) {
                    C1029(false, "no target");
                    yield break;
                }
                yield return W(ArenaBumpsMax);
                ZNetView nview = target.m_nview;
                ZDO zdo = nview.GetZDO();
                MethodInfo store = AccessTools.Method(typeof(AilmentShare), "Store");
                // Times are network time in milliseconds, matching the long end times passed to
                // Store.
                long now = (long)(ZNet.instance.GetTimeSeconds() * 1000d);
                // Store is called by reflection with (view, value key, value, end-time key, end
                // time). The boxed argument types must match its parameters exactly: float for the
                // value, long for the end time.
                store.Invoke(null, new object[] { nview, "pt.corr", 0.6f, "pt.corr.till", now + 8000L });
                // A weaker write with an earlier end must change nothing: the value stays 0.6 and
                // the end stays exactly now + 8000.
                store.Invoke(null, new object[] { nview, "pt.corr", 0.3f, "pt.corr.till", now + 4000L });
                float corr = zdo.GetFloat("pt.corr", 0f);
                long till = zdo.GetLong("pt.corr.till", 0L);
                C1029(Mathf.Abs(corr - 0.6f) < 0.001f && till == now + 8000L,
                      $"live armour break 0.6 then a second write 0.3: stays {corr:0.##}, ends +{(till - now) / 1000f:0.#} s (expected 0.6, +8 s)");
                store.Invoke(null, new object[] { nview, "pt.corr", 0.8f, "pt.corr.till", now + 8000L });
                corr = zdo.GetFloat("pt.corr", 0f);
                C1029(Mathf.Abs(corr - 0.8f) < 0.001f,
                      $"a larger write raises it: {corr:0.##} (expected 0.8)");
                C1029(Mathf.Abs(Corrosion.On(target) - 0.8f) < 0.001f,
                      $"Corrosion.On reads the shared value: {Corrosion.On(target):0.##}");
                // The end time is moved 1 s into the past, so the next write finds the value
                // expired and replaces it with 0.2, even though 0.2 is smaller.
                zdo.Set("pt.corr.till", now - 1000L);
                store.Invoke(null, new object[] { nview, "pt.corr", 0.2f, "pt.corr.till", now + 8000L });
                corr = zdo.GetFloat("pt.corr", 0f);
                C1029(Mathf.Abs(corr - 0.2f) < 0.001f,
                      $"after expiry a new write starts over: {corr:0.##} (expected 0.2)");
                // The same rule on another key: 3 followed by 1 keeps 3.
                store.Invoke(null, new object[] { nview, "pt.impale", 3f, "pt.impale.till", now + 6000L });
                store.Invoke(null, new object[] { nview, "pt.impale", 1f, "pt.impale.till", now + 6000L });
                C1029(Mathf.Abs(zdo.GetFloat("pt.impale", 0f) - 3f) < 0.001f,
                      $"impale 3 then a second write 1: stays {zdo.GetFloat("pt.impale", 0f):0} (expected 3)");
                // Both end times are zeroed before the target is destroyed.
                zdo.Set("pt.corr.till", 0L);
                zdo.Set("pt.impale.till", 0L);
            } finally {
                if (target != null) ZNetScene.instance.Destroy(target.gameObject);
            }
        }
    }
}
