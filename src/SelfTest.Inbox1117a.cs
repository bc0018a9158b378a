/*
 * Runs one self-test as a coroutine in four stages, and each stage builds its own objects, checks
 * them and removes them before the next stage begins. First, smashable hall props are measured to
 * see whether their drawn centre lines up with their box. Second, a rack's held item is checked
 * for renderers and for no physics or network parts. Third, the wanderer director is paused while
 * test wanderers are placed, audited and given one forced tick, and its world keys are saved
 * before this and restored afterwards. Fourth, two hall bosses are raised to at least level 97 and
 * their item damage is logged with the scaling factor applied.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Inbox 1117a: hall breakables are centred on their box, a rack's held item is drawn without
    /// collider, body or network object, the runemaster wanderer is adopted, strays are sent away
    /// and a wanderer in water moves on, and two hall bosses have their blows scaled at level 97.
    /// </summary>
    private static IEnumerator Inbox1117aStep(Player p)
    {
        ErrStart();
        Inbox1117aScope t = default;
        // The closing summary line reports t.bad as the problem count, so it starts at zero for
        // this run.
        t.bad = 0;
        Clear(p);
        p.SetGodMode(true);
        yield return ToArena(p);

        Vector3 forward = p.transform.forward;
        // The vertical part is dropped before normalizing so that everything spawned from forward
        // stays level even when the player looks up or down. If the player looks straight up,
        // forward becomes zero and every spawn point collapses onto the player.
        forward.y = 0f;
        forward.Normalize();
        // The prop and rack stages are parented under this group, 6 m ahead, so destroying the
        // group removes anything they leave behind.
        Transform group = new GameObject("PT_Test_Inbox1117a").transform;
        group.position = p.transform.position + forward * 6f;

        // t2328 - a hall's smashable barrel / crate / basket / urn: its drawn middle must sit on its box.
        foreach (string bkey in new[] { "=prop-break-barrel", "=prop-break-crate", "=prop-break-basket", "=prop-break-urn" })
        {
            HallMapProp prop = HallMapProp.Make(null, group, HmKind.Breakable, 0, 0,
                Vector3.zero, 0f, new[] { bkey },
                new Vector3(LumShare, 1.1f, LumShare), 1f);
            // The hasBounds flag stops the union from starting with default bounds at the world
            // origin. Starting there would drag the centre towards zero.
            bool hasBounds = false;
            Bounds bounds = default;
            foreach (Renderer renderer in prop.GetComponentsInChildren<Renderer>(false))
            {
                // Particle and disabled renderers are skipped, so effects and hidden meshes do not
                // stretch the measured shape.
                if (renderer is ParticleSystemRenderer || !renderer.enabled)
                {
                    continue;
                }
                if (!hasBounds)
                {
                    bounds = renderer.bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            BoxCollider box = prop.GetComponent<BoxCollider>();
            // Only the horizontal x/z distance is measured, so the prop's height does not count.
            // For example, a centre 0.2 m off in x and 0.1 m off in z gives about 0.22 and passes.
            // The -1 for "nothing drawn" would also be under 0.35, so the hasBounds term in the
            // check is what fails that case.
            float offset = hasBounds ? new Vector2(bounds.center.x - prop.transform.position.x,
                bounds.center.z - prop.transform.position.z).magnitude : -1f;
            Verify(hasBounds && box != null && offset < 0.35f,
                $"t2328 {bkey}: its drawn middle is {offset:0.00} m from its box (want < 0.35)", ref t);
            // Each prop is destroyed in the same pass, so the four kinds never overlap at the same
            // spot.
            Object.Destroy(prop.gameObject);
        }

        // t2308 - an item held on a rack is drawn, but has no collider, no body and no network object.
        HallMapProp rack = HallMapProp.Make(null, group, HmKind.Rack, 0, 0,
            Vector3.zero, 0f, new[] { "=prop-item-rack", "Pickable_SurtlingCoreStand" }, new Vector3(0.6f, 1.4f, 0.6f), 1f)
            .Hold(HallMapRun.RackShows[0]);
        GameObject held = rack.Held;
        // Inactive children are counted as well, so a held item whose renderers are switched off
        // still shows as drawn, and a hidden collider still fails the bare test.
        bool drawn = held != null && held.GetComponentsInChildren<Renderer>(true).Length > 0;
        bool bare = held != null && held.GetComponentsInChildren<Collider>(true).Length == 0
                && held.GetComponentsInChildren<Rigidbody>(true).Length == 0
                && held.GetComponentsInChildren<ZNetView>(true).Length == 0;
        Verify(drawn && bare, $"t2308 a rack holds {HallMapRun.RackShows[0]}: drawn {drawn}, "
            + $"no collider/body/network {bare}", ref t);
        Object.Destroy(rack.gameObject);
        Object.Destroy(group.gameObject);

        // === the runemaster wanderer ===
        WandererDirector.Paused = true;
        // The current values of both keys are saved here so the finally block can put them back
        // with KeyBack.
        string keyAt = KeyOf("pov_wand_at");
        string keyLast = KeyOf("pov_wand_last");
        // The finally block destroys every id gathered in t.made, even if the stage stops partway.
        t.made = new List<ZDOID>();
        try
        {
            Vector3 spot = p.transform.position + forward * 900f;

            // Clear what is there; the world's own wanderers are destroyed directly.
            List<ZDOID> present = ZdoRegistry.Of("PoV_Wanderer", null).Select(d => d.m_uid).ToList();
            foreach (ZDOID id in present)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null)
                {
                    EncounterWorld.Destroy(zdo);
                }
            }
            WorldKeys.Remove("pov_wand_at");
            // The waited counter grows by 0.25 each round, so the loop runs at most 16 times. It
            // ends sooner once the registry no longer lists any wanderer.
            for (float waited = 0f; waited < 4f && ZdoRegistry.Of("PoV_Wanderer", null).Count > 0; waited += 0.25f)
            {
                yield return W(0.25f);
            }
            Line($"  t2371 the world's own wanderers sent away: {present.Count}, still listed {ZdoRegistry.Of("PoV_Wanderer", null).Count}");

            // 1. A wanderer standing without a record is adopted; the second one moves on.
            ZDO first = MakeWandererRecord(spot, 990001, ref t);
            ZDO second = MakeWandererRecord(spot + Vector3.right * 40f, 990002, ref t);
            ZDOID firstId = first.m_uid;
            ZDOID secondId = second.m_uid;
            WandererDirector.Active audit = null;
            // The audit starts from a null record. Either test wanderer counts as a correct
            // adoption.
            bool audited = WandererDirector.Audit(ref audit);
            WandererDirector.Active adopted = WandererDirector.Read();
            bool adoptedOk = audited && adopted != null && (adopted.Zdo == firstId || adopted.Zdo == secondId);
            // The other id is whichever wanderer was not adopted. If nothing was adopted, it falls
            // back to the first one.
            ZDOID other = adopted != null && adopted.Zdo == firstId ? secondId : firstId;
            yield return W(ArenaBumpsMax);
            Verify(adoptedOk, "t2371 a wanderer standing without a record is adopted: record " + (adopted == null ? AgNone : adopted.Id), ref t);
            Verify(ZDOMan.instance.GetZDO(other) == null, "t2371 the second wanderer moves on (its record is gone)", ref t);

            // 2. A wanderer that is not the recorded one is sent away; the recorded one stays.
            ZDOID stray = MakeWandererRecord(spot + Vector3.left * 40f, 990003, ref t).m_uid;
            WandererDirector.Active current = WandererDirector.Read();
            WandererDirector.Audit(ref current);
            yield return W(ArenaBumpsMax);
            WandererDirector.Active now = WandererDirector.Read();
            // If there was never an adopted record, both sides of the comparison are null and
            // compare equal, so only the stray's removal decides the result.
            bool strayGone = ZDOMan.instance.GetZDO(stray) == null && now?.Zdo == adopted?.Zdo;
            Verify(strayGone, "t2371 a wanderer that is not the recorded one is sent away, the recorded one stays", ref t);

            // 3. A wanderer in water moves on after one server tick.
            ZDO record = adopted == null ? null : ZDOMan.instance.GetZDO(adopted.Zdo);
            if (record != null)
            {
                record.Set("pt.wand.wet", true);
                WandererDirector director = Game.instance != null ? Game.instance.GetComponent<WandererDirector>() : null;
                // The tick is private and is looked up by reflection. If the lookup finds nothing,
                // the check fails at the else branch instead of throwing.
                MethodInfo serverTick = typeof(WandererDirector).GetMethod("ServerTick", BindingFlags.Instance | BindingFlags.NonPublic);
                if (director != null && serverTick != null)
                {
                    // The tunable and the pause are changed only around the invoke. The finally
                    // restores both even if the tick throws.
                    Tunables.TestSet("wanderer.on", 1f);
                    WandererDirector.Paused = false;
                    try
                    {
                        serverTick.Invoke(director, null);
                    }
                    finally
                    {
                        WandererDirector.Paused = true;
                        Tunables.TestSet("wanderer.on", null);
                    }
                    ZDO after = ZDOMan.instance.GetZDO(adopted.Zdo);
                    WandererDirector.Active afterActive = WandererDirector.Read();
                    // Any one of three results counts as moving on: the record is gone, its state
                    // is 2, or the director now points at some other wanderer.
                    bool movedOn = after == null || after.GetInt("pt.enc.state", 0) == 2 || afterActive == null || afterActive.Zdo != adopted.Zdo;
                    Verify(movedOn, "t2309 a wanderer in water moves on: state "
                        + (after == null ? "record gone" : after.GetInt("pt.enc.state", 0).ToString())
                        + ", record now " + (afterActive == null ? AgNone : afterActive.Id), ref t);
                }
                else
                {
                    Verify(false, "t2309 the wanderer director runs", ref t);
                }
            }
            else
            {
                Verify(false, "t2309 the adopted record stands", ref t);
            }
            Line($"  t2309 the swamp needs {2f:0} m over the water at the place (the generator's height) and a body {ArenaBumpsMax:0.0} m under the water moves him on");
        }
        finally
        {
            foreach (ZDOID id in t.made)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null)
                {
                    EncounterWorld.Destroy(zdo);
                }
            }
            WandererDirector.Active left = WandererDirector.Read();
            // A remaining record with a serial of 990000 or more comes from this test, so its key
            // is cleared before the saved values are restored.
            if (left != null && left.Serial >= 990000)
            {
                WorldKeys.Remove("pov_wand_at");
            }
            KeyBack("pov_wand_at", keyAt);
            KeyBack("pov_wand_last", keyLast);
            WandererDirector.Paused = false;
        }

        // === hall bosses: their blows are scaled at a level-97 hall ===
        List<GameObject> spawned = new List<GameObject>();
        foreach (string boss in new[] { "PoV_HallsBoss_Geirrhafa", "PoV_HallsBoss_Brenna" })
        {
            // The bosses stand 14 m ahead, and each one is 6 m further right than the last. The
            // first is at offset 0 and the second at 6 m.
            Character mob = TgMob(spawned, boss, p.transform.position + forward * 14f + Vector3.right * (spawned.Count * 6f), -forward, RarityMods.Mod.None);
            if (mob == null)
            {
                Verify(false, "t2300 " + boss + " stands", ref t);
                continue;
            }
            int native = HallsBosses.NativeOf(boss);
            // The level is never set below the boss's own native level. For example, native 120
            // gives level 120, while native 60 gives level 97.
            CreatureLevels.Set(mob, Mathf.Max(97, native), native, true);
            EnemyDifficulty.Ensure(mob);
            yield return W(ArenaBumpsMax);

            float factor = EnemyDifficulty.DamageFactor(mob);
            Humanoid humanoid = mob as Humanoid;
            List<string> blows = new List<string>();
            float strongest = 0f;
            if (humanoid != null)
            {
                // A missing random-weapon array is replaced with an empty one, so only the default
                // items are read.
                foreach (GameObject item in humanoid.m_defaultItems.Concat(humanoid.m_randomWeapon ?? new GameObject[0]))
                {
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        continue;
                    }
                    float damage = drop.m_itemData.m_shared.m_damages.GetTotalDamage();
                    // Items with no damage are skipped, so they neither appear in the log nor
                    // affect the strongest value.
                    if (damage <= 0f)
                    {
                        continue;
                    }
                    Attack attack = drop.m_itemData.m_shared.m_attack;
                    string how = attack.m_attackProjectile != null
                        ? "projectile " + attack.m_attackProjectile.name
                        : attack.m_attackType.ToString();
                    blows.Add($"{item.name} {damage:0} ({how}) -> {damage * factor:0}");
                    // Each blow is reported after scaling. For example, 80 damage with a factor of
                    // 1.5 becomes 120.
                    strongest = Mathf.Max(strongest, damage * factor);
                }
            }
            Line($"  t2300 {boss} at level {CreatureLevels.Of(mob)} (native {native}): damage factor x{factor:0.00}, kd {HallsBosses.DamageFactor(boss):0.00}; blows: {string.Join("; ", blows)}");
            // To pass, a boss needs a factor above 1 and at least one item that does damage.
            Verify(factor > 1f && strongest > 0f,
                $"t2300 {boss}: its blows are scaled at a level-97 hall (factor x{factor:0.00}, strongest {strongest:0})", ref t);
        }

        foreach (GameObject go in spawned)
        {
            if (go == null)
            {
                continue;
            }
            Character character = go.GetComponent<Character>();
            if (character != null)
            {
                // Characters are removed through Gone4, and any other spawned object is simply
                // destroyed.
                Gone4(character);
            }
            else
            {
                Object.Destroy(go);
            }
        }
        Line("  inbox1117a: " + (t.bad != 0 ? t.bad + " problem(s)" : "OK") + "; errors: " + ErrStop());
    }
}
