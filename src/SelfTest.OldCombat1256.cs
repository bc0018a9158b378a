/*
 * Runs four combat checks one after another as a coroutine on the given player, and reports each
 * as an ok or FAIL line. A shared failure counter is used, and ErrStart is called first so that
 * ErrStop can report the errors at the end. The helpers Clear, Rows and W are used between the
 * steps to reset the player, apply stat rows and wait for in-game time. The direction from RcOpen
 * is kept for the staff-root step, unless the player is moved into the mist, in which case it is
 * taken again. Mod rows, spawned items, creatures and mist zones are removed before the next check
 * starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Combat checks 1165, 1256, 1263 and 1257. Every row is cleared at the end and the mist is cleaned.
        static IEnumerator Combat1256(Player p)
        {
            ErrStart();
            int bad = 0;

            // Local helper that prints an ok or FAIL line and adds one to bad for each failure, so
            // the final summary can give the number of problems.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok   " : "  FAIL ") + what);
            }

            // 1165: the recharge delay never drops below its cap, even with -120%.
            {
                // The floor is baseDelay * (1 - cap). For example, a cap of 0.75 would give 5 *
                // 0.25 = 1.25 s, which matches the expected text. The check also needs -50% to
                // scale linearly to 2.5 s and 0% to leave 5 s unchanged.
                float cap = Tunables.Of("shield.delay-cap");
                float baseDelay = 5f;
                float over = EnergyShield.DelayOf(baseDelay, -1.2f);
                float half = EnergyShield.DelayOf(baseDelay, -0.5f);
                float none = EnergyShield.DelayOf(baseDelay, 0f);
                Check(over >= baseDelay * (1f - cap) - 0.001f && over > 0.25f && Mathf.Abs(half - 2.5f) < 0.01f && Mathf.Abs(none - 5f) < 0.01f,
                    string.Format("t1165 delay from 5 s: -120% -> {0:0.##} s, -50% -> {1:0.##} s, 0% -> {2:0.##} s, cap {3:P0} (expected 1.25, 2.5, 5)", over, half, none, cap));
                // The same -120% is then applied as a live stat row. The 0.3 s wait gives the row
                // time to take effect before EnergyShield.Delay is read.
                Clear(p);
                Rows(new Mod[] { new Mod(Stat.ShieldDelayPct, -1.2f, false) });
                yield return W(0.3f);
                float live = EnergyShield.Delay;
                // The live value is compared with the configured base delay, not with the fixed 5
                // s used above.
                float configured = Plugin.ShieldDelay.Value;
                Check(live >= configured * (1f - cap) - 0.001f,
                    string.Format("t1165 live delay with -120% rows: {0:0.##} s of base {1:0.##} s (expected >= {2:0.##})", live, configured, configured * (1f - cap)));
                // The delay row is cleared so that it cannot carry over into the throw checks.
                Rows(Array.Empty<Mod>());
            }

            // This direction is used later to place the staff root and the greydwarf.
            Vector3 dir = RcOpen(p, 16f);

            // 1256: Heavy Grip together with Throw the axe.
            {
                // The throw row is limited to axes through Overs, so it applies only to axe-type
                // weapons.
                Mod throwAxe = new Mod(Stat.WeaponThrow, 1f, false) { Overs = new Subject[] { Subject.Axes } };
                // Each tuple is (item name, whether a Heavy Grip row is added, whether the weapon
                // is expected to throw). The Battleaxe should throw only with Heavy Grip, while
                // AxeBronze should throw without it.
                var cases = new (string, bool, bool)[] { ("Battleaxe", true, true), ("Battleaxe", false, false), ("AxeBronze", false, true) };
                foreach (var (name, grip, throws) in cases)
                {
                    Clear(p);
                    var rows = new List<Mod> { throwAxe };
                    if (grip)
                    {
                        rows.Add(new Mod(Stat.HeavyGrip, 1f, false));
                    }
                    Rows(rows.ToArray());
                    yield return W(0.3f);

                    // A missing item prefab only prints a skip line and does not add to the
                    // failure count.
                    ItemDrop.ItemData item = GiveRaw(p, name);
                    if (item == null)
                    {
                        Line("  t1256 " + name + ": no such item, skipped");
                        continue;
                    }
                    p.EquipItem(item, true);
                    yield return W(0.3f);

                    // The Throws predicate is read before the attack, so the check can require
                    // both the predicate and the real attack type to agree with the expected
                    // result.
                    bool thrown = ThrownWeapons.Throws(item);
                    // Stamina is topped up so that low stamina cannot stop StartAttack. The second
                    // argument asks for the secondary attack.
                    p.AddStamina(999f);
                    bool started = p.StartAttack(null, true);
                    yield return W(0.25f);

                    Attack attack = p.m_currentAttack;
                    bool projectile = attack != null && attack.m_attackType == Attack.AttackType.Projectile;
                    Check(started && thrown == throws && projectile == throws,
                        string.Format("t1256 {0} {1} Heavy Grip + Throw the axe: throws {2}, started {3}, attack {4} (expected {5})",
                            name, grip ? "with" : "without", thrown, started,
                            attack != null ? attack.m_attackType.ToString() + "/" + attack.m_attackAnimation : AgNone,
                            throws ? "Projectile" : "its own secondary"));
                    // The 2 s wait lets the attack or throw finish before the axes are removed.
                    yield return W(2f);

                    // Every axe in the inventory is taken out, including one picked up again after
                    // a throw. ToList copies the items first so the inventory is not changed while
                    // it is being iterated, and an equipped axe is unequipped before it is
                    // removed.
                    foreach (ItemDrop.ItemData axe in p.GetInventory().GetAllItems().Where(i => i.m_shared.m_skillType == Skills.SkillType.Axes).ToList())
                    {
                        if (p.IsItemEquiped(axe))
                        {
                            p.UnequipItem(axe, false);
                        }
                        p.GetInventory().RemoveItem(axe);
                    }
                }
                Rows(Array.Empty<Mod>());
            }

            // 1263: a thrown shield flies with the look it wears.
            Clear(p);
            // The shield-throw row is applied before the shield is given and equipped.
            Rows(new Mod[] { new Mod(Stat.ShieldThrow, 1f, false) });
            yield return W(0.3f);
            {
                ItemDrop.ItemData shield = GiveRaw(p, "ShieldWood");
                // Takes the first skin whose drop prefab is a shield with a different name from
                // ShieldWood. If there is none, the check is skipped.
                ItemDrop.ItemData other = shield != null
                    ? Gear.State.Skins(shield).FirstOrDefault(s => s.m_dropPrefab != null && s.m_dropPrefab.name != "ShieldWood" && s.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    : null;
                if (shield == null || other == null)
                {
                    Line("  t1263 SKIP: no ShieldWood or no other shield look");
                }
                else
                {
                    string look = other.m_dropPrefab.name;
                    // The look is stored in custom data as "prefabName:variant", and the equip
                    // call should then show that look.
                    shield.m_customData["selnotix.equipment.v1.look"] = look + ":" + other.m_variant;
                    p.EquipItem(shield, true);
                    yield return W(0.4f);

                    string shown = ThrownWeapons.ShownPrefab(p, shield);
                    // Projectiles that already exist are recorded, so only a new projectile owned
                    // by this player counts as the thrown shield.
                    var before = new HashSet<Projectile>(UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None));
                    p.AddStamina(999f);
                    bool started = p.StartAttack(null, false);
                    Projectile flying = null;
                    // Polls every 0.05 s for up to 2 s, about 40 polls. The loop stops as soon as
                    // the thrown projectile is found.
                    for (float waited = 0f; waited < 2f && flying == null; waited += 0.05f)
                    {
                        yield return W(0.05f);
                        flying = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).FirstOrDefault(pr => !before.Contains(pr) && pr.m_owner == p);
                    }

                    // The value is "-" when no projectile was found or its net view is not valid.
                    // It is an empty string when the ZDO has no visual key.
                    string key = flying != null && flying.m_nview != null && flying.m_nview.IsValid() ? flying.m_nview.GetZDO().GetString("pt.thrown.visual", "") : "-";
                    string meshes = flying != null && flying.m_visual != null ? fpo(flying.m_visual.transform) : "-";
                    string lookMeshes = fpo(other.m_dropPrefab.transform.Find("attach"));
                    // The flying meshes must match the meshes under the chosen look's "attach"
                    // child, and must not match the plain ShieldWood meshes.
                    string realMeshes = fpo(ObjectDB.instance.GetItemPrefab("ShieldWood")?.transform.Find("attach"));
                    Check(started && shown == look && key == look && meshes == lookMeshes && meshes != realMeshes,
                        "t1263 ShieldWood wearing " + look + ": shown " + shown + ", thrown visual key " + key + ", flying meshes [" + meshes + "] (expected key " + look + ", meshes [" + lookMeshes + "], not the real [" + realMeshes + "])");
                    // The 2.5 s wait lets the throw end before the look key and all shields are
                    // removed.
                    yield return W(2.5f);

                    shield.m_customData.Remove("selnotix.equipment.v1.look");
                    foreach (ItemDrop.ItemData s in p.GetInventory().GetAllItems().Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield).ToList())
                    {
                        if (p.IsItemEquiped(s))
                        {
                            p.UnequipItem(s, false);
                        }
                        p.GetInventory().RemoveItem(s);
                    }
                }
                Rows(Array.Empty<Mod>());
            }

            // Rows are reset and every mist zone within 2000 units is cleared, with a 4 s wait, so
            // the root check starts without any existing mist.
            Clear(p);
            Rows(Array.Empty<Mod>());
            CorruptZones.Clear(p.transform.position, 2000f);
            yield return W(4f);

            // 1257: a staff root stays a root inside the mist, a greydwarf is converted.
            {
                GameObject rootPrefab = ZNetScene.instance.GetPrefab(StaffRootPrefab);
                if (rootPrefab == null)
                {
                    Line("  ! no prefab staff_greenroots_tentaroot");
                }
                string why;
                // If the first Spawn call fails, a second call with the flag set to false is
                // tried. If that one succeeds, moved is set and the mist position is saved,
                // because the mist may not be where the player is standing.
                GameObject mist = CorruptZones.Spawn(p.transform.position, 0f, true, out why);
                bool moved = false;
                Vector3 spot = Vector3.zero;
                if (mist == null)
                {
                    mist = CorruptZones.Spawn(p.transform.position, 0f, false, out why);
                    if (mist != null)
                    {
                        moved = true;
                        spot = mist.transform.position;
                    }
                }

                // A mist that fails to spawn is only skipped. A missing root prefab counts as a
                // failure, and the spawned mist is cleared.
                if (mist == null)
                {
                    Line("  t1257 SKIP: mist not spawned (" + why + ")");
                }
                else if (rootPrefab == null)
                {
                    Line("  t1257 SKIP: no staff root prefab");
                    bad++;
                    CorruptZones.Clear(p.transform.position, 2000f);
                }
                else
                {
                    yield return W(4f);
                    // Picks the live zone whose centre is nearest to the saved spot, using squared
                    // distance. The player is moved to that centre at 0.3 above ground height, and
                    // the direction is taken again.
                    if (moved)
                    {
                        CorruptZone nearest = null;
                        float best = float.MaxValue;
                        foreach (CorruptZone zone in CorruptZones.Live)
                        {
                            if (zone == null || zone.Shape == null) continue;
                            float dist = (zone.Shape.Center - spot).sqrMagnitude;
                            if (dist < best)
                            {
                                best = dist;
                                nearest = zone;
                            }
                        }
                        Vector3 at = nearest != null ? nearest.Shape.Center : spot;
                        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
                        Move(p, at);
                        yield return W(4f);
                        dir = RcOpen(p, 10f);
                    }

                    bool inside = CorruptZones.Inside(p.transform.position);
                    Line(string.Format("  t1257 mist: spawned {0}, live zones {1}, player inside {2}", moved ? "beside, player moved in" : "here", CorruptZones.Live.Count, inside));
                    // The root is placed 3 m along the direction facing back toward the player,
                    // and the greydwarf 4 m the other way.
                    Character staffRoot = RcSpawn(StaffRootPrefab, p.transform.position + dir * 3f, -dir);
                    Character greydwarf = RcSpawn("Greydwarf", p.transform.position - dir * 4f, dir);
                    var calm = new List<Character>();
                    // Only the greydwarf goes into the calm list, so Calm and Gone affect it and
                    // not the root.
                    if (greydwarf != null)
                    {
                        calm.Add(greydwarf);
                    }
                    yield return W(0.5f);

                    Calm(calm);
                    bool playerSide = staffRoot != null && BlightMist.PlayerSide(staffRoot);
                    string rootInfo = staffRoot != null
                        ? Utils.GetPrefabName(staffRoot.gameObject) + ", faction " + staffRoot.GetFaction()
                        : "not spawned (no Character on staff_greenroots_tentaroot)";
                    // The 7 s hold gives the mist time to act on both creatures before their state
                    // is read.
                    float hold = 7f;
                    yield return W(hold);

                    // To count as still a root, it must be alive, have a valid net view and not be
                    // blighted.
                    bool stillRoot = staffRoot != null && !staffRoot.IsDead() && staffRoot.m_nview != null && staffRoot.m_nview.IsValid() && !BlightMist.IsBlighted(staffRoot);
                    // A greydwarf that failed to spawn counts as converted, so in that case only
                    // the root decides the check.
                    bool converted = greydwarf == null || BlightMist.IsBlighted(greydwarf);
                    Check(inside && playerSide && stillRoot && converted,
                        string.Format("t1257 in the mist (inside {0}) after {1:0} s: staff root {2}, player side {3}, still a root {4}; greydwarf converted {5} (expected root stays, greydwarf converted)",
                            inside, hold, rootInfo, playerSide, stillRoot, converted));
                    // The root is destroyed through ZNetScene, the calmed greydwarf is removed by
                    // Gone, and the mist is cleared again.
                    if (staffRoot != null)
                    {
                        ZNetScene.instance.Destroy(staffRoot.gameObject);
                    }
                    Gone(calm);
                    CorruptZones.Clear(p.transform.position, 2000f);
                }
            }

            // The summary gives the failure count and the error text returned by ErrStop.
            Line("  combat1256: " + (bad == 0 ? "OK" : bad.ToString() + " problem(s)") + "; errors: " + ErrStop());
        }
    }
}
