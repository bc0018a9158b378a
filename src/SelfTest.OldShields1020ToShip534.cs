/*
 * Self-test coroutines that drive the live game and report PASS/FAIL lines. Run checks shield
 * bashes on three kinds of target, whether a parry-gated fire bonus reaches bashes and thrown
 * shields, four bash damage modes, bow crit in the node preview and one keystone icon. RunShip534
 * packs shipyard ships into a crate, saves and reloads it, then unpacks older hand-built record
 * layouts and the saved layout onto fresh ships. Both share the problem counter bad, which each
 * run resets and reports in its closing summary line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    /// <summary>
    /// Runs proofs against the live game and reports PASS/FAIL in one place, on top
    /// of the overlay so a transcript is enough. Pieces are spawned from the live
    /// prefab list and destroyed afterwards.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>
        /// Problem count for the current run's summary line; it is reset at the start of each
        /// coroutine and bumped directly when a required spawn or item is missing.
        /// </summary>
        static int bad;

        /// <summary>
        /// Several checks read the -1 sentinels shFire and shBlunt, which are cleared just before
        /// each strike, so any value of 0 or more means a reading arrived after that strike.
        /// </summary>
        static IEnumerator Run(Player p)
        {
            ErrStart();
            bad = 0;
            List<GameObject> temps = new List<GameObject>();
            Vector3 fwd = RcOpen(p, 16f);
            Clear(p);
            RcRelease();
            Rows();
            yield return RcWait(0.5f);

            ItemDrop.ItemData sh = GiveRaw(p, "ShieldBronzeBuckler"), sword = GiveRaw(p, "SwordIron");
            yield return Wield(p, sword, 4f);
            yield return Wield(p, sh, 4f);
            // Built once and reused by the Greydwarf parry check and the thrown-shield check. Its
            // NextHitAfterParry gate is what makes fire appear only after Tokens.Parried().
            Mod bashMod = new Mod(Stat.GainAsExtra, 0.27f) { Form = Form.Inc, Gates = new[] { new Gate(Condition.NextHitAfterParry, 0f) },
                Overs = new[] { Subject.Blunt, Subject.Fire } };
            Rows(new Mod(Stat.MasteryBlock2, 1f));
            yield return RcWait(0.5f);
            (string prefab, string what)[] bashTargets = {
                ("piece_TrainingDummy", "training dummy"),
                ("Beech1", "beech tree"),
                ("rock4_copper", "copper deposit"),
            };
            // A missing prefab prints SKIP and moves on without touching bad.
            foreach ((string prefab, string what) in bashTargets)
            {
                GameObject prefabObj = ZNetScene.instance.GetPrefab(prefab);
                if (prefabObj == null) { Line($"  t1437 SKIP: no {prefab}"); continue; }
                GameObject target = UnityEngine.Object.Instantiate(prefabObj,
                    p.transform.position + fwd * 1.8f, Quaternion.LookRotation(-fwd));
                temps.Add(target);
                yield return RcWait(1f);
                // Only a target with no Character, such as the tree or the deposit, is re-aimed. A
                // creature is struck where it stands.
                if (target != null && target.GetComponentInChildren<Character>() == null)
                {
                    // A destructible object came out still intact: move it along the
                    // strike line until the ray's near face is about one metre ahead.
                    target.transform.position = p.transform.position + fwd * 12f;
                    yield return RcWait(0.5f);
                    // The ray starts one metre above the player's feet so it meets the object at
                    // strike height and not at ground level.
                    Vector3 origin = p.transform.position + Vector3.up * 1f;
                    float nearFace = float.MaxValue;
                    // A mask of ~0 tests every layer, and ignoring triggers keeps trigger volumes
                    // from passing for the near face.
                    RaycastHit[] hits = Physics.RaycastAll(origin, fwd, 25f, ~0, QueryTriggerInteraction.Ignore);
                    foreach (RaycastHit h in hits)
                        if (h.collider != null && h.collider.transform.IsChildOf(target.transform))
                            nearFace = Mathf.Min(nearFace, h.distance);
                    // Worked case: a near face found 12.4 m ahead gives moved = 1 - 12.4 = -11.4,
                    // which pulls the object back so its face sits 1 m ahead. If no face is hit,
                    // moved stays 0 and the object is left at 12 m.
                    float moved = nearFace != float.MaxValue ? 1f - nearFace : 0f;
                    if (nearFace != float.MaxValue)
                    {
                        target.transform.position += fwd * moved;
                        yield return RcWait(0.5f);
                    }
                    Line($"  t1437 {what}: near face {(nearFace != float.MaxValue ? nearFace.ToString("0.0") + " m ahead" : "not found")}, moved {moved:0.0} m");
                }
                // For a non-creature, hostile is null, the health figures are dropped from the
                // message and the aim point is one metre above the object's origin.
                Character hostile = target.GetComponentInChildren<Character>();
                float before = hostile != null ? hostile.GetHealth() : 0f;
                Vector3 aim = hostile != null ? hostile.GetCenterPoint() : target.transform.position + Vector3.up;
                yield return p.RcDamage(aim);
                // Read right after the strike coroutine finishes, so the count belongs to this
                // strike.
                int struck = ShieldOps.LastBashHits;
                Check(struck >= 1, $"t1437 shield bash on a {what}: struck {struck}"
                    + (hostile != null ? $", health {before:0} -> {hostile.GetHealth():0}" : "") + " (expected >= 1)");
                if (target != null)
                {
                    // A networked object is claimed before ZNetScene destroys it. Anything without
                    // a valid ZNetView is removed with a plain Unity destroy.
                    ZNetView nv = target.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(target); }
                    else UnityEngine.Object.Destroy(target);
                }
                yield return RcWait(0.5f);
            }
            // Character.Damage gets a prefix probe and Projectile.Setup gets a postfix probe for
            // the fire and blunt readings below. The patches stay on only for the span of the try
            // block.
            Harmony harmony = new Harmony("pov.selftest.shields1020");
            harmony.Patch(AccessTools.Method(typeof(Character), "Damage"), new HarmonyMethod(typeof(SelfTest), "ShieldsFireProbe"));
            harmony.Patch(AccessTools.Method(typeof(Projectile), "Setup"), null, new HarmonyMethod(typeof(SelfTest), "ShieldsLaunchProbe"));
            // The finally runs when the block completes, when the enumerator is disposed or when
            // an exception escapes, so the probes never outlive this section.
            try
            {
                Character greydwarf = RcSpawn("Greydwarf", p.transform.position + fwd * 1.4f, -fwd);
                if (greydwarf == null) { Line("  ! no Greydwarf"); bad++; }
                else
                {
                    MonsterAI ai = greydwarf.GetComponent<MonsterAI>();
                    // With its AI off the Greydwarf stays put at 1.4 m, so every strike below
                    // lands on the same center point.
                    if (ai != null) ai.enabled = false;
                    // 5000 health survives the six strikes that follow, so no reading is lost to a
                    // death.
                    greydwarf.SetMaxHealth(5000f); greydwarf.SetHealth(5000f);
                    Rows(new Mod(Stat.MasteryBlock2, 1f), bashMod);
                    yield return RcWait(0.4f);
                    // A bash with no prior parry must come out without the fire ride-along.
                    shFire = -1f;
                    yield return p.RcDamage(greydwarf.GetCenterPoint());
                    float fireWithoutParry = shFire;
                    shFire = -1f;
                    Tokens.Parried();
                    yield return p.RcDamage(greydwarf.GetCenterPoint());
                    float fireAfterParry = shFire;
                    // Without a parry, fire must have been read (at least 0) and stay within 0.01.
                    // Right after the parry it must be above 0.
                    Check(fireWithoutParry >= 0f && fireWithoutParry <= 0.01f && fireAfterParry > 0f,
                        $"t1437 Ember of the Maul on a shield bash: fire without a parry {fireWithoutParry:0.#}, right after a parry {fireAfterParry:0.#} (expected 0, > 0)");
                    float shBaseline = 0f;
                    // Mode 0 turns the parry-effective stat off on Blunt to get a baseline. Mode 1
                    // turns it on for Melee and mode 2 for Blunt. Mode 3 converts all Blunt to
                    // Fire instead.
                    for (int mode = 0; mode < 4; mode++)
                    {
                        Mod gateOff = mode != 3 ? new Mod(Stat.NextHitAfterParryEffective,
                            mode != 0 ? 1f : 0f) { Overs = new[] { mode != 1 ? Subject.Blunt : Subject.Melee } }
                            : new Mod(Stat.Conversion, 1f) { Overs = new[] { Subject.Blunt, Subject.Fire } };
                        // The flat -1 crit chance rules out crits, so a doubled blunt figure can
                        // only come from the mode's row.
                        Rows(new Mod(Stat.MasteryBlock2, 1f), new Mod(Stat.CritChance, -1f) { Form = Form.Flat }, gateOff);
                        yield return RcWait(0.4f);
                        shBlunt = -1f; shFire = -1f;
                        yield return p.RcDamage(greydwarf.GetCenterPoint());
                        if (mode == 0) shBaseline = shBlunt;
                        const float fireEpsilon = 0.01f;
                        // Worked case: with a baseline of 10, modes 1 and 2 pass only above 14.
                        // Mode 3 passes with blunt under 0.01 and any fire above 0.
                        bool passed = mode == 0 ? shBaseline > 0f
                            : mode != 3 ? shBlunt > shBaseline * 1.4f
                            : shBlunt < fireEpsilon && shFire > 0f;
                        Check(passed, $"t1684 actual bash mode {mode} (base/melee/blunt/conversion): blunt {shBlunt:0.###}, fire {shFire:0.###}, baseline {shBaseline:0.###}");
                    }
                    // The Greydwarf is removed only when it was spawned, and before the throw test
                    // starts.
                    ZNetScene.instance.Destroy(greydwarf.gameObject);
                }
                yield return RcReset();
                // The sword comes off so the primary attack below is made with the shield alone.
                if (sword != null && p.IsItemEquiped(sword)) p.UnequipItem(sword, false);
                Rows(new Mod(Stat.ShieldThrow, 1f), bashMod);
                yield return RcWait(0.5f);
                shFire = -1f;
                Tokens.Parried();
                // The stamina top-up keeps a low bar from stopping the attack, which would
                // otherwise fail the check with started false.
                p.AddStamina(999f);
                // The second argument false asks for the primary attack. The returned flag is part
                // of the check.
                bool started = p.StartAttack(null, false);
                float throwWait = 0f;
                // Polls every 0.05 s for up to 2 s. It stops as soon as shFire leaves -1,
                // including a reading of exactly 0, which the check then fails.
                while (throwWait < 2f && shFire < 0f) { yield return RcWait(0.05f); throwWait += 0.05f; }
                Check(started && shFire > 0f, $"t1437 Ember of the Maul on a thrown shield after a parry: started {started}, fire on the throw {shFire:0.#} (expected > 0)");
                // Gives the throw time to play out before the finally removes the probes.
                yield return RcWait(2.5f);
            }
            finally
            {
                harmony.UnpatchSelf();
            }
            // Informational only: this line does not touch bad.
            Line("  t1437 charged bash/throw/charge: not implemented (design question for the owner)");
            Clear(p);
            Rows();
            yield return RcWait(0.3f);
            // --- t1436 fine bow crit in the node preview: a projectile-scoped crit
            // increase and a projectile +% crit damage each move the sampled figure ---
            ItemDrop.ItemData fineBow = GiveRaw(p, "BowFineWood");
            if (fineBow == null) { Line("  ! no BowFineWood"); bad++; }
            else
            {
                // The crit figures are sampled before and after the projectile rows take effect.
                // The 1e-4 margin keeps float noise from counting as a rise.
                Preview.Crit(fineBow, Progress.Current.Stats, out float chanceBefore, out float multBefore);
                Rows(new Mod(Stat.CritChance, 0.3f) { Form = Form.Inc, Overs = new[] { Subject.Projectile } },
                    new Mod(Stat.CritDamagePct, 0.08f) { Overs = new[] { Subject.Projectile } });
                yield return RcWait(0.3f);
                Preview.Crit(fineBow, Progress.Current.Stats, out float chanceAfter, out float multAfter);
                Check(chanceAfter > chanceBefore + 1e-4f && multAfter > multBefore + 1e-4f,
                    $"t1436 fine bow in the node preview: crit chance {chanceBefore * 100f:0.##}% -> {chanceAfter * 100f:0.##}% with +30% projectile crit, multiplier x{multBefore:0.00} -> x{multAfter:0.00} with +8% projectile crit damage (expected both up)");
            }
            Rows();
            // The keystone icon is looked up by its asset key. A null sprite fails the check.
            Sprite heavyGripIcon = UiKit.IconByKey("v2m:newtry-keystone-own13710");
            Check(heavyGripIcon != null, $"t1445 Heavy Grip keystone icon v2m:newtry-keystone-own13710 resolves to a sprite: {heavyGripIcon != null}");
            // Targets already destroyed in the loop compare equal to null under Unity's overloaded
            // ==, so they are skipped. Only networked leftovers are claimed and destroyed here.
            foreach (GameObject tmp in temps)
                if (tmp != null) { ZNetView nv = tmp.GetComponent<ZNetView>(); if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(tmp); } }
            Clear(p);
            Rows();
            Line($"  shields1020: {(bad != 0 ? bad + " problem(s)" : "OK")}");
        }

        /// <summary>
        /// Packs a bare and a partly upgraded shipyard ship into a crate, round-trips the
        /// crate through an inventory save, and unpacks each record version onto a fresh
        /// ship, checking that the installed/absent fields and the name come back.
        /// </summary>
        static IEnumerator RunShip534(Player p)
        {
            ErrStart();
            bad = 0;
            Clear(p);
            Rows();
            // A bare ship runs first, then one with five flags set and a paint index, so the test
            // covers both absent and installed fields.
            foreach (bool upgraded in new[] { false, true })
            {
                GameObject original = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"),
                    p.transform.position + p.transform.forward * 20f + Vector3.up * 3f, Quaternion.identity);
                yield return W(0.5f);
                Ship ship = original.GetComponent<Ship>();
                // The manager is found by its full type name, so this code needs no compile-time
                // reference to the shipyard assembly.
                Component manager = original.GetComponents<Component>()
                    .FirstOrDefault(c => c != null && c.GetType().FullName == "BalrondShipyard.ShipExtensionManager");
                if (manager == null)
                {
                    // When the shipyard component is missing, the pass reports failure, removes
                    // its ship and goes on to the next pass.
                    Check(false, "t1841 Balrond Shipyard missing");
                    ZNetScene.instance.Destroy(original);
                    continue;
                }
                // The + in the name is the reflection separator for a nested type. The enum's
                // values drive both the record writer and the comparison below.
                Type extensionType = manager.GetType().Assembly.GetType("BalrondShipyard.ShipExtension+ShipExtensionType");
                Type keyType = manager.GetType().Assembly.GetType("BalrondShipyard.ShipExtensionStateKeys");
                Array extensions = Enum.GetValues(extensionType);
                ZDO zdo = ship.m_nview.GetZDO();
                if (upgraded)
                {
                    foreach (string name in new[] { "Health", "Light", "Shelter", "Armor", "Oars" })
                        zdo.Set(StateKey(Enum.Parse(extensionType, name), keyType), true);
                    // PaintOne holds an int where the five flags hold bools, which is why the
                    // comparison treats it as numeric.
                    zdo.Set(StateKey(Enum.Parse(extensionType, "PaintOne"), keyType), 3, false);
                }
                // The name is set on the source ship so versions 2 and 3 can prove it comes back.
                zdo.Set("ShipName", "Ship534");
                ItemDrop.ItemData crate = GiveRaw(p, "PT_PackedShip_Karve");
                ShipyardCrate.Pack(ship, crate);
                // The crate goes through a real Save and Load via a byte array, so the unpack step
                // sees customData as it would after a game reload.
                Inventory saved = new Inventory("test", null, 8, 4);
                saved.AddItem(crate.Clone());
                ZPackage package = new ZPackage();
                saved.Save(package);
                Inventory restored = new Inventory("restored", null, 8, 4);
                restored.Load(new ZPackage(package.GetArray()));
                // The restored inventory holds only the crate, so index 0 is that crate.
                crate = restored.GetAllItems()[0];
                // The saved record is kept because versions 1 and 2 overwrite the same key on the
                // same crate. Version 3 puts it back.
                string currentRecord = crate.m_customData["pt.ship.shipyard"];
                foreach (int version in new[] { 1, 2, 3 })
                {
                    if (version < 3)
                    {
                        // The hand-built layout is the version, then the value count, then for
                        // each value its name, bool and int. Only version 2 appends the ship name.
                        ZPackage record = new ZPackage();
                        record.Write(version);
                        record.Write(extensions.Length);
                        foreach (object value in extensions)
                        {
                            int key = StateKey(value, keyType);
                            record.Write(value.ToString());
                            record.Write(zdo.GetBool(key, false));
                            record.Write(zdo.GetInt(key, -1));
                        }
                        if (version == 2) record.Write("Ship534");
                        crate.m_customData["pt.ship.shipyard"] = record.GetBase64();
                    }
                    else crate.m_customData["pt.ship.shipyard"] = currentRecord;
                    // Each unpack targets a fresh Karve 20 m to the player's right, away from the
                    // source ship ahead.
                    GameObject copy = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"),
                        p.transform.position + p.transform.right * 20f + Vector3.up * 3f, Quaternion.identity);
                    yield return W(0.3f);
                    ShipyardCrate.Unpack(copy.GetComponent<Ship>(), crate);
                    yield return W(0.3f);
                    ZDO copyZdo = copy.GetComponent<ZNetView>().GetZDO();
                    bool same = true;
                    foreach (object value in extensions)
                    {
                        string name = value.ToString();
                        int key = StateKey(value, keyType);
                        // PaintOne and Head are compared as ints and the rest as bools, always
                        // against the source ship's ZDO.
                        bool numeric = name == "PaintOne" || name == "Head";
                        same &= numeric ? copyZdo.GetInt(key, -1) == zdo.GetInt(key, -1) : copyZdo.GetBool(key, false) == zdo.GetBool(key, false);
                    }
                    // A version 1 record carries no name, so only versions 2 and 3 must restore
                    // "Ship534".
                    Check(same && (version == 1 || copyZdo.GetString("ShipName", "") == "Ship534"),
                        "t1841 actual Shipyard " + (upgraded ? "partly upgraded" : "bare") + " ship, record v" + version + ": installed/absent fields and appearance retained");
                    // Each copy is destroyed before the next version so unpacks never stack up.
                    ZNetScene.instance.Destroy(copy);
                }
                ZNetScene.instance.Destroy(original);
                Clear(p);
            }
            Line("  ship534: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            // Closes the error capture opened by ErrStart and prints what it caught.
            Line("  errors: " + ErrStop());
        }
    }
}
