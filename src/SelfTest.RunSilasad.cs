/*
 * Runs a scripted coroutine that walks a player through a series of jotun_heir passive-tree
 * scenarios and logs the outcome at the end. It first clears the player's pt.class. entries and
 * pt.sub.active from m_customData, moves the player 35 units along the direction from RcOpen,
 * snaps them to the ground and enables god mode. Each scenario then follows the same order: Rows
 * with the chosen nodes, an optional EquipItem, sls calls, a slt caption, one or more slu calls
 * with W waits, Shot calls tagged show-, and finally slr. ErrStart at the beginning pairs with
 * ErrStop at the end, whose result goes into the final log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        public static IEnumerator<object> RunSilasad(Player p)
        {
            // c carries the player, class tree, direction and mob list that the later c.sl* calls
            // share.
            ayv c = new ayv();
            c.p = p;
            ErrStart();
            // If ClassTrees.Of returns null, the coroutine logs and stops before any player data
            // has been changed.
            c.def = ClassTrees.Of("jotun_heir");
            if (c.def == null)
            {
                Line("  ! no jotun_heir class tree");
                yield break;
            }
            // ToList takes a copy of the matching keys, so the removals below do not modify the
            // collection that is being enumerated.
            List<string> array = c.p.m_customData.Keys.Where((string k) => k.StartsWith("pt.class.")).ToList();
            for (int i = 0; i < array.Count; i++)
            {
                c.p.m_customData.Remove(array[i]);
            }
            c.p.m_customData.Remove("pt.sub.active");
            c.dir = RcOpen(c.p, SweepRadius);
            // The target is 35 units along c.dir. If ZoneSystem is present and a solid height is
            // found, y becomes 0.3 above it (a height of 40 gives 40.3); otherwise the player's
            // current y is kept.
            Vector3 point = c.p.transform.position + c.dir * 35f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(point, out var h3, 1000))
            {
                point.y = h3 + 0.3f;
            }
            c.p.transform.position = point;
            // The rigidbody is moved to the same point and its velocity is zeroed, so any existing
            // motion does not carry over after the teleport.
            if (c.p.m_body != null)
            {
                c.p.m_body.position = point;
                c.p.m_body.linearVelocity = Vector3.zero;
            }
            yield return W(2f);
            // The direction is recomputed at the new spot after the two-second wait, this time
            // with radius 20.
            c.dir = RcOpen(c.p, 20f);
            GameCamera cam = GameCamera.instance;
            if (cam != null)
            {
                cam.m_distance = 6f;
            }
            c.mobs = new List<Character>();
            ItemDrop.ItemData sledge = GiveRaw(c.p, "SledgeStagbreaker");
            ItemDrop.ItemData club = GiveRaw(c.p, "MaceBronze");
            c.p.SetGodMode(godMode: true);
            Rows(c.slp("rhythm", "second"));
            c.p.EquipItem(sledge);
            yield return W(0.5f);
            // These two sls calls differ only in the sign of their second argument, -1 and 1; the
            // same pattern recurs in later scenarios.
            c.sls(2.5f, -1f);
            c.sls(2.5f, 1f);
            yield return W(0.5f);
            yield return c.slt("Rhythm of the Giant + Second Tremor", "every second slam is charged and leaves a delayed aftershock");
            // Four slu passes run, and Shot is taken only after the second one (i == 1).
            for (int i = 0; i < 4; i++)
            {
                yield return c.slu(false);
                if (i == 1)
                {
                    yield return Shot("show-1-rhythm", 0.4f);
                }
                yield return W(1.3f);
            }
            c.slr();
            Rows(c.slp("leap", "weight"));
            c.p.EquipItem(club);
            yield return W(0.5f);
            c.sls(7f, -1f);
            c.sls(7f, 1f);
            yield return W(0.5f);
            yield return c.slt("Giant's Leap + With All the Weight", "the club's alternate attack leaps forward and slams on landing");
            for (int i = 0; i < 2; i++)
            {
                // This is the only scenario that passes true to slu.
                yield return c.slu(true);
                yield return W(0.3f);
                yield return Shot("show-3-leap-" + i, 0.1f);
                yield return W(2.2f);
                // After each leap the player faces -c.dir, is shifted 6 units back against c.dir,
                // and then faces c.dir again before the next pass.
                RcLook(c.p, -c.dir);
                yield return W(0.2f);
                c.p.transform.position -= c.dir * 6f;
                RcLook(c.p, c.dir);
                yield return W(0.6f);
            }
            c.slr();
            Rows(c.slp("crack"));
            c.p.EquipItem(sledge);
            yield return W(0.5f);
            // Three sls calls are made at distances 4, 6.5 and 9, all with 0 as the second
            // argument.
            c.sls(4f, 0f);
            c.sls(6.5f, 0f);
            c.sls(9f, 0f);
            yield return W(0.5f);
            yield return c.slt("Split the Earth", "a slam leaves a fissure; the next slam runs along it");
            yield return c.slu(false);
            // Two slu calls are made, separated by a wait of ArenaFlat, with a Shot after each
            // one.
            yield return W(ArenaFlat);
            yield return Shot("show-5-fissure", 0.1f);
            yield return c.slu(false);
            yield return W(0.4f);
            yield return Shot("show-5-fissure-run", 0.1f);
            yield return W(1.5f);
            c.slr();
            Rows(c.slp("memory"));
            yield return W(0.4f);
            // sls returns a Character here. Null results are skipped, and each remaining one
            // receives a 400 Ignite from the player before the slam.
            foreach (Character item2 in new Character[2]
            {
                c.sls(2.5f, -1f),
                c.sls(2.5f, 1f)
            })
            {
                if (item2 != null)
                {
                    AilmentOps.Give(item2, AilmentGauges.Kind.Ignite, 400f, c.p);
                }
            }
            yield return c.slt("The Earth Remembers", "burning on the enemies is moved onto the ground");
            yield return c.slu(false);
            yield return W(0.8f);
            yield return Shot("show-6-memory", 0.1f);
            yield return W(2.5f);
            c.slr();
            // An extra Mod is appended to the "rumble" set: AftershockChance 1, limited to the
            // Slam subject.
            Rows(c.slp("rumble").Concat(new Mod[1]
            {
                new Mod(Stat.AftershockChance, 1f, false)
                {
                    Overs = new Subject[1] { Subject.Slam }
                }
            }).ToArray());
            yield return W(0.4f);
            c.sls(2.5f, -1f);
            c.sls(2.5f, 1f);
            yield return W(0.5f);
            yield return c.slt("Deep Rumble", "aftershocks repeat at half damage");
            yield return c.slu(false);
            yield return W(0.6f);
            yield return Shot("show-7-rumble", 0.1f);
            yield return W(2.5f);
            c.slr();
            Rows(c.slp("wall"));
            yield return W(0.4f);
            // The 4x2 stone wall is used if it exists, otherwise the 1x1. If neither prefab
            // exists, no wall is placed and the scenario still runs.
            GameObject gameObject = ZNetScene.instance.GetPrefab("stone_wall_4x2") ?? ZNetScene.instance.GetPrefab("stone_wall_1x1");
            GameObject gameObject2 = null;
            if (gameObject != null)
            {
                // The wall stands 4.2 units ahead along c.dir, on solid ground when the height
                // lookup succeeds, and is rotated to face c.dir.
                Vector3 position = c.p.transform.position + c.dir * 4.2f;
                if (ZoneSystem.instance.GetSolidHeight(position, out var num2, 1000))
                {
                    position.y = num2;
                }
                gameObject2 = UnityEngine.Object.Instantiate(gameObject, position, Quaternion.LookRotation(c.dir));
            }
            c.sls(2.6f, 0f);
            yield return W(0.5f);
            yield return c.slt("Pin to the Wall", "knockback into a wall turns into stagger");
            yield return c.slu(false);
            yield return W(0.5f);
            yield return Shot("show-9-pin", 0.1f);
            yield return W(1.5f);
            c.slr();
            // The wall is removed through ZNetScene after slr has been called.
            if (gameObject2 != null)
            {
                ZNetScene.instance.Destroy(gameObject2);
            }
            Rows(c.slp("stance", "fortress"));
            yield return W(0.4f);
            c.sls(2.5f, -1f);
            c.sls(2.5f, 1f);
            yield return W(0.5f);
            yield return c.slt("Mountain Stance + Fortress of the Blow", "tougher while slamming; staggering with a slam gives fortification");
            // Three slu passes run here, and a single Shot is taken after all of them.
            for (int i = 0; i < 3; i++)
            {
                yield return c.slu(false);
                yield return W(1.4f);
            }
            yield return Shot("show-11-fortress", 0.1f);
            c.slr();
            ItemDrop.ItemData item = GiveRaw(c.p, "ArmorBronzeChest");
            c.p.EquipItem(item);
            // Rows() with no arguments comes before the "before" Shot. Rows is then called with
            // shoulders and stoneskin for the "after" Shot.
            Rows();
            yield return W(0.4f);
            InventoryGui.instance.Show(null);
            yield return W(1f);
            yield return c.slt("Giant's Shoulders + Stone Skin", "before: carry weight and armour");
            yield return Shot("show-8-before", 0.3f);
            Rows(c.slp("shoulders", "stoneskin"));
            yield return W(1f);
            c.p.Message(MessageHud.MessageType.Center, "Giant's Shoulders + Stone Skin\nafter: +50% carry weight, chest armour x1.5");
            yield return W(2.5f);
            yield return Shot("show-8-after", 0.3f);
            InventoryGui.instance.Hide();
            Rows();
            // Rows() is called again before this line, so the logged carry weight (rounded to a
            // whole number) and body armour (one decimal) are read after it.
            Line($"  shown; weight {c.p.GetMaxCarryWeight():0}, body armour {c.p.GetBodyArmor():0.#}");
            Line("  errors: " + ErrStop());
        }
    }
}
