/*
 * Runs two coroutine self-tests against the live game and reports the results as text lines. The
 * shield test places targets in front of the player and bashes them. It then hooks damage and
 * projectile setup with temporary Harmony patches to read the fire and blunt damage each bash,
 * mode or throw deals. Finally it compares crit previews for a bow before and after crit rows are
 * added. The ship test sets shipyard state on a Karve and packs it into an item. It round-trips
 * that item through an inventory save, rewrites its record in each format version and unpacks it
 * into a fresh Karve, comparing every field. Each step adds its failures to a local count and
 * prints one summary line.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs its steps in a fixed order: static targets, then the damage probes on one tough
        /// Greydwarf, then the thrown shield and the bow preview. Each later step relies on the
        /// rows and equipment the step before it left behind.
        /// </summary>
        static IEnumerator Shields1020Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // Holds every placed target so the final sweep can remove any that are still alive.
            var made = new List<GameObject>();
            var dir = RcOpen(p, 16f);
            Clear(p);
            RcRelease();
            Rows();
            yield return RcWait(0.5f);

            var sh = GiveRaw(p, "ShieldBronzeBuckler");
            var sword = GiveRaw(p, "SwordIron");
            // The sword is wielded before the shield, so the shield is equipped alongside a
            // one-handed weapon.
            yield return Wield(p, sword, 4f);
            yield return Wield(p, sh, 4f);

            // This parry-gated extra-fire mod is reused for both the parried bash and the thrown
            // shield.
            var dur = new Mod(Stat.GainAsExtra, 0.27f, false)
            { Form = Form.Inc, Gates = new[] { new Gate(Condition.NextHitAfterParry, 0f) }, Overs = new[] { Subject.Blunt, Subject.Fire } };
            Rows(new Mod(Stat.MasteryBlock2, 1f, false));
            yield return RcWait(0.5f);
            var shieldEntries = new (string, string)[] {
                ("piece_TrainingDummy", "training dummy"),
                ("Beech1", "beech tree"),
                ("rock4_copper", "copper deposit"),
            };
            for (int i = 0; i < shieldEntries.Length; i++)
            {
                var (prefabName, label) = shieldEntries[i];
                var prefab = ZNetScene.instance.GetPrefab(prefabName);
                // A prefab missing from this game setup is skipped with a note rather than counted
                // as a failure.
                if (prefab == null)
                {
                    Line($"  t1437 SKIP: no {prefabName}");
                    continue;
                }
                GameObject target = UnityEngine.Object.Instantiate(prefab,
                    p.transform.position + dir * 1.8f,
                    Quaternion.LookRotation(-dir));
                made.Add(target);
                yield return RcWait(1f);
                // Only targets with no Character, such as the tree or the deposit, are
                // repositioned. A dummy keeps its spawn spot.
                if (target != null && target.GetComponentInChildren<Character>() == null)
                {
                    target.transform.position = p.transform.position + dir * GbClear;
                    yield return RcWait(0.5f);

                    Vector3 wall = p.transform.position + Vector3.up * 1f;
                    float hit = float.MaxValue;
                    // Casts from chest height along the facing direction and keeps the nearest hit
                    // on any collider of the target. This finds the target's near face whatever
                    // the shape of its mesh.
                    var hits = Physics.RaycastAll(wall, dir, 25f, -1,
                        QueryTriggerInteraction.Ignore);
                    for (int j = 0; j < hits.Length; j++)
                    {
                        var h = hits[j];
                        if (h.collider == null || !h.collider.transform.IsChildOf(target.transform)) continue;
                        hit = Mathf.Min(hit, h.distance);
                    }
                    // Shifts the target so its near face ends 1 m from the ray origin. If the face
                    // is 3.2 m ahead, travel is 1 - 3.2 = -2.2, pulling the target 2.2 m back
                    // toward the player. With no hit, nothing moves.
                    float travel = hit == float.MaxValue ? 0f : 1f - hit;
                    if (hit != float.MaxValue)
                    {
                        target.transform.position += dir * travel;
                        yield return RcWait(0.5f);
                    }
                    Line($"  t1437 {label}: near face {(hit == float.MaxValue ? "not found" : hit.ToString("0.0") + " m ahead")}, moved {travel:0.0} m");
                }
                var c = target.GetComponentInChildren<Character>();
                float healthBefore = c != null ? c.GetHealth() : 0f;
                // Characters are aimed at their center point. Other objects are aimed 1 m above
                // their pivot.
                Vector3 shieldStart = c != null ? c.GetCenterPoint() : target.transform.position + Vector3.up;
                yield return BashAt(p, shieldStart);
                int struck = ShieldOps.LastBashHits;
                // A bash passes if it registered at least one hit. Health is printed only for
                // Characters.
                bad += Bump(struck >= 1,
                    $"t1437 shield bash on a {label}: struck {struck}" +
                    (c != null ? $", health {healthBefore:0} -> {c.GetHealth():0}" : "") +
                    " (expected >= 1)");
                // Unity's overloaded null check is false for an object that is already destroyed.
                // Claiming ownership first lets the networked destroy go through; objects with no
                // valid view are destroyed locally.
                if (target != null)
                {
                    var tnv = target.GetComponent<ZNetView>();
                    if (tnv != null && tnv.IsValid())
                    {
                        tnv.ClaimOwnership();
                        ZNetScene.instance.Destroy(target);
                    }
                    else UnityEngine.Object.Destroy(target);
                }
                yield return RcWait(0.5f);
            }

            // Uses its own Harmony id so that the UnpatchSelf in the finally block removes only
            // these two probes.
            var dmgProbe = new Harmony("pov.selftest.shields1020");
            dmgProbe.Patch(AccessTools.Method(typeof(Character), "Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(ShieldsFireProbe)));
            dmgProbe.Patch(AccessTools.Method(typeof(Projectile), "Setup"),
                postfix: new HarmonyMethod(typeof(SelfTest), nameof(ShieldsLaunchProbe)));
            try
            {
                Character baddie = RcSpawn("Greydwarf", p.transform.position + dir * 1.4f, -dir);
                if (baddie == null)
                {
                    Line("  ! no Greydwarf");
                    bad++;
                }
                else
                {
                    var bai = baddie.GetComponent<MonsterAI>();
                    // The AI is disabled and health is raised to 5000 so the target stays put and
                    // survives every bash in the loop below.
                    if (bai != null) bai.enabled = false;
                    baddie.SetMaxHealth(5000f);
                    baddie.SetHealth(5000f);
                    Rows(new Mod(Stat.MasteryBlock2, 1f, false), dur);
                    yield return RcWait(0.4f);
                    // -1 means no reading. Each measurement resets the value first, so a leftover
                    // from an earlier hit can't pass a check.
                    shFire = -1f;
                    yield return BashAt(p, baddie.GetCenterPoint());
                    float unparried = shFire;
                    shFire = -1f;
                    // The second bash comes right after a recorded parry. A fire value of zero
                    // without the parry and above zero with it shows the gate works.
                    Tokens.Parried();
                    yield return BashAt(p, baddie.GetCenterPoint());
                    float parried = shFire;
                    bad += Bump(unparried >= 0f && unparried <= 0.01f && parried > 0f,
                        $"t1437 Ember of the Maul on a shield bash: fire without a parry {unparried:0.#}, right after a parry {parried:0.#} (expected 0, > 0)");
                    float baseline = 0f;
                    // Mode 0 has +0% damage and sets the blunt baseline. Modes 1 and 2 add +100%
                    // melee or blunt, and blunt must exceed 1.4 times the baseline: with a
                    // baseline of 10, it must go above 14. Mode 3 converts blunt to fire and
                    // passes only when blunt is under 0.01 and fire is above 0. The flat -1 crit
                    // chance keeps crits from skewing the numbers.
                    for (int s = 0; s < 4; s++)
                    {
                        Rows(new Mod(Stat.MasteryBlock2, 1f, false),
                            new Mod(Stat.CritChance, -1f, false)
                            { Form = Form.Flat },
                            s == 3 ? new Mod(Stat.Conversion, 1f, false)
                            { Overs = new[] { Subject.Blunt, Subject.Fire } } :
                            new Mod(Stat.DamagePct, s == 0 ? 0f : 1f, false)
                            { Overs = new[] { s == 1 ? Subject.Melee : Subject.Blunt } });
                        yield return RcWait(0.4f);
                        shFire = -1f; shBlunt = -1f;
                        yield return BashAt(p, baddie.GetCenterPoint());
                        if (s == 0) baseline = shBlunt;
                        bad += Bump(s == 0 ? baseline > 0f
                            : s == 3 ? shBlunt < 0.01f ? shFire > 0f : false
                            : shBlunt > baseline * 1.4f,
                            $"t1684 actual bash mode {s} (base/melee/blunt/conversion): blunt {shBlunt:0.###}, " +
                            $"fire {shFire:0.###}, baseline {baseline:0.###}");
                    }
                    ZNetScene.instance.Destroy(baddie.gameObject);
                }
                // The shield and sword are removed before the throw test, so the next attack
                // starts from a bare-handed state with the ShieldThrow row active.
                yield return Unshield(p, sh);
                if (sword != null && p.IsItemEquiped(sword)) p.UnequipItem(sword, false);

                Rows(new Mod(Stat.ShieldThrow, 1f, false), dur);
                yield return RcWait(0.5f);
                shFire = -1f;
                Tokens.Parried();
                p.AddStamina(999f);
                bool started = p.StartAttack(null, false);
                // Polls every 0.05 s for up to 2 s and stops as soon as the probe records fire.
                // The throw's hit arrives after a delay, not within the same frame.
                for (float t = 0f; t < 2f && shFire < 0f; t += 0.05f)
                {
                    yield return RcWait(0.05f);
                }
                bad += Bump(started && shFire > 0f,
                    $"t1437 Ember of the Maul on a thrown shield after a parry: started {started}, fire on the throw {shFire:0.#} (expected > 0)");
                yield return RcWait(2.5f);
            }
            finally
            {
                // An iterator's finally runs when enumeration completes or the enumerator is
                // disposed, so the probes come off in either case.
                dmgProbe.UnpatchSelf();
            }
            Line("  t1437 charged bash/throw/charge: not implemented (design question for the owner)");
            Clear(p);
            Rows();
            yield return RcWait(ArenaBumpsMax);

            var bow = GiveRaw(p, "BowFineWood");
            if (bow == null)
            {
                Line("  ! no BowFineWood");
                bad++;
            }
            else
            {
                // The preview is computed from the current stats before and after the projectile
                // crit rows are applied. Both the chance and the multiplier must rise by more than
                // 0.0001.
                Preview.Crit(bow, Progress.Current.Stats, out float chanceBefore, out float multBefore, null);
                Rows(new Mod(Stat.CritChance, ArenaBumpsMax, false)
                    { Form = Form.Inc, Overs = new[] { Subject.Projectile } },
                    new Mod(Stat.CritDamagePct, 0.08f, false)
                    { Overs = new[] { Subject.Projectile } });
                yield return RcWait(ArenaBumpsMax);
                Preview.Crit(bow, Progress.Current.Stats, out float chanceAfter, out float multAfter, null);
                bad += Bump(chanceAfter > chanceBefore + 0.0001f && multAfter > multBefore + 0.0001f,
                    $"t1436 fine bow in the node preview: crit chance {chanceBefore * 100f:0.##}% -> {chanceAfter * 100f:0.##}% with +30% projectile crit, " +
                    $"multiplier x{multBefore:0.00} -> x{multAfter:0.00} with +8% projectile crit damage (expected both up)");
            }
            Rows();

            UnityEngine.Sprite keyIcon = PassiveTree.UI.UiKit.IconByKey("v2m:newtry-keystone-own13710");
            bad += Bump(keyIcon != null, $"t1445 Heavy Grip keystone icon v2m:newtry-keystone-own13710 resolves to a sprite: {keyIcon != null}");
            // Targets already destroyed in the first loop compare equal to null and are skipped.
            // Only survivors with a valid network view are removed here.
            foreach (var baddieObj in made)
            {
                if (baddieObj != null)
                {
                    var nv = baddieObj.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        nv.ClaimOwnership();
                        ZNetScene.instance.Destroy(baddieObj);
                    }
                }
            }
            Clear(p);
            Rows();
            Line("  shields1020: " + (bad == 0 ? "OK" : $"{bad} problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Runs once for a bare ship and once for an upgraded ship. Each pass packs the ship, then
        /// checks three record versions against the source ship's state.
        /// </summary>
        static IEnumerator Ship534Step(Player p)
        {
            ErrStart();
            var bad = 0;
            Clear(p);
            Rows();
            foreach (var upgraded in new[] { false, true })
            {
                GameObject karve = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"),
                    p.transform.position + p.transform.forward * 20f + Vector3.up * 3f,
                    Quaternion.identity);
                yield return W(0.5f);
                var ship = karve.GetComponent<Ship>();
                // The shipyard component is found by its full type name, and its nested enum and
                // key types come from that component's own assembly. The test needs no
                // compile-time reference to that add-on.
                var ext = karve.GetComponents<Component>().FirstOrDefault(c => c != null && c.GetType().FullName == "BalrondShipyard.ShipExtensionManager");
                if (ext == null)
                {
                    Check(false, "t1841 Balrond Shipyard missing", ref bad);
                    ZNetScene.instance.Destroy(karve);
                    // A missing add-on counts as one problem per pass, so both passes report it.
                    continue;
                }
                var extType = ext.GetType().Assembly.GetType("BalrondShipyard.ShipExtension+ShipExtensionType");
                var keyType = ext.GetType().Assembly.GetType("BalrondShipyard.ShipExtensionStateKeys");
                var types = Enum.GetValues(extType);
                var source = ship.m_nview.GetZDO();
                if (upgraded)
                {
                    // Five upgrade flags are set to installed and one paint slot gets an int. The
                    // bare pass leaves every key unset.
                    foreach (var n in new[] { "Health", "Light", "Shelter", "Armor", "Oars" }) source.Set(StateKey(Enum.Parse(extType, n), keyType), true);
                    source.Set(StateKey(Enum.Parse(extType, "PaintOne"), keyType), 3);
                }
                source.Set("ShipName", "Ship534");
                var item = GiveRaw(p, "PT_PackedShip_Karve");
                ShipyardCrate.Pack(ship, item);

                // Inventory.Load rebuilds live items from saved customData.
                var inv = new Inventory("test", null, 8, 4);
                // A clone is saved, and the item is replaced by the copy loaded from the saved
                // bytes. Everything below tests only what survives a real save and load.
                inv.AddItem(item.Clone());
                var pkg = new ZPackage();
                inv.Save(pkg);
                var cloned = new Inventory("restored", null, 8, 4);
                cloned.Load(new ZPackage(pkg.GetArray()));
                item = cloned.GetAllItems()[0];
                // Keeps the record as the pack produced it, so version 3 can be restored verbatim
                // after the hand-built versions overwrite it.
                var original = item.m_customData["pt.ship.shipyard"];
                foreach (var v in new[] { 1, 2, 3 })
                {
                    if (v < 3)
                    {
                        // Versions 1 and 2 are written by hand: version number, entry count, then
                        // name, bool and int (-1 when unset) for each enum value. Version 2 also
                        // appends the ship name.
                        var map = new ZPackage();
                        map.Write(v);
                        map.Write(types.Length);
                        foreach (var t in types)
                        {
                            int key = StateKey(t, keyType);
                            map.Write(t.ToString());
                            map.Write(source.GetBool(key));
                            map.Write(source.GetInt(key, -1));
                        }
                        if (v == 2) map.Write("Ship534");
                        item.m_customData["pt.ship.shipyard"] = map.GetBase64();
                    }
                    else item.m_customData["pt.ship.shipyard"] = original;
                    var dest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"),
                        p.transform.position + p.transform.right * 20f + Vector3.up * 3f,
                        Quaternion.identity);
                    yield return W(ArenaBumpsMax);
                    ShipyardCrate.Unpack(dest.GetComponent<Ship>(), item);
                    yield return W(ArenaBumpsMax);
                    var restored = dest.GetComponent<ZNetView>().GetZDO();
                    bool ok = true;
                    foreach (var t in types)
                    {
                        var n = t.ToString();
                        int k = StateKey(t, keyType);
                        // Appearance fields hold ints and are compared as ints. All other fields
                        // are compared as installed flags, so a flag that is absent must also stay
                        // absent.
                        bool appearance = n == "PaintOne" || n == "Head";
                        ok &= appearance
                            ? restored.GetInt(k, -1) == source.GetInt(k, -1)
                            : restored.GetBool(k) == source.GetBool(k);
                    }
                    // The ship name is checked only for versions 2 and 3, because the version 1
                    // record carries no name.
                    Check(ok && (v == 1 || restored.GetString("ShipName", "") == "Ship534"),
                        $"t1841 actual Shipyard {(upgraded ? "partly upgraded" : "bare")} ship, record v{v}: installed/absent fields and appearance retained", ref bad);
                    ZNetScene.instance.Destroy(dest);
                }
                ZNetScene.instance.Destroy(karve);
                Clear(p);
            }
            Line("  ship534: " + (bad == 0 ? "OK" : $"{bad} problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
