/*
 * Runs a scripted in-game self test as a hand-written iterator state machine, yielding waits
 * between steps. It first checks where breakable props draw relative to their centre, and that an
 * item held on a rack has no collider, body or network view. It then clears the world's wanderers,
 * spawns test ones and checks which one the WandererDirector adopts, sends away or moves on from
 * water. Last, it spawns hall bosses at a raised level and logs how their weapon damage scales.
 * Shared fields carry state across yields: zoc collects results, zoe/zof hold saved world keys,
 * and zog lists spawned objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private sealed partial class bsj : IEnumerator<object>, IDisposable, IEnumerator
    {
        /// <summary>
        /// Each call resumes at the step stored in zoa and runs until the next yield. Setting zoa
        /// to -1 first means a step that throws or returns without a new state is not re-entered.
        /// -3 is an internal marker that sends control to the wanderer sweep after the switch.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            try
            {
                switch (zoa)
                {
                    case 0:
                    {
                        // With zoc.bad reset, the final report counts only problems found in this
                        // run.
                        zoa = -1;
                        ErrStart();
                        zoc.bad = 0;
                        Clear(p);
                        p.SetGodMode(true);
                        // Yields the arena move so the player has arrived before anything is
                        // measured relative to the player's position.
                        zob = ToArena(p);
                        zoa = 1;
                        return true;
                    }
                    case 1:
                    {
                        zoa = -1;
                        // Flattening and normalising the forward vector keeps every later offset
                        // level, so a player looking up or down still places items at the stated
                        // distances.
                        zod = p.transform.forward;
                        zod.y = 0f;
                        zod.Normalize();
                        // A temporary parent 6 m ahead holds every test prop, so destroying it
                        // afterwards removes anything left behind.
                        Transform inbox = new GameObject("PT_Test_Inbox1117a").transform;
                        inbox.position = p.transform.position + zod * 6f;
                        string[] breakables = { "=prop-break-barrel", "=prop-break-crate", "=prop-break-basket", "=prop-break-urn" };
                        foreach (string prefab in breakables)
                        {
                            HallMapProp prop = HallMapProp.Make(null, inbox, HmKind.Breakable, 0, 0, Vector3.zero, 0f, new[] { prefab }, new Vector3(LumShare, 1.1f, LumShare), 1f);
                            bool any = false;
                            Bounds box = default(Bounds);
                            // Only enabled, non-particle renderers count, so effects and hidden
                            // parts don't pull the drawn bounds away from the mesh.
                            foreach (Renderer renderer in prop.GetComponentsInChildren<Renderer>(false))
                            {
                                if (renderer is ParticleSystemRenderer || !renderer.enabled)
                                {
                                    continue;
                                }
                                if (!any)
                                {
                                    box = renderer.bounds;
                                    any = true;
                                }
                                else
                                {
                                    box.Encapsulate(renderer.bounds);
                                }
                            }
                            BoxCollider collider = prop.GetComponent<BoxCollider>();
                            // The offset is the horizontal (XZ) distance between the drawn bounds
                            // centre and the prop's own position. -1 marks a prop that draws
                            // nothing, and the check fails then because it also needs any to be
                            // true.
                            float offset = any
                                ? new Vector2(box.center.x - prop.transform.position.x, box.center.z - prop.transform.position.z).magnitude
                                : -1f;
                            fwv(any && collider != null && offset < 0.35f, string.Format("t2328 {0}: its drawn middle is {1:0.00} m from its box (want < 0.35)", prefab, offset), ref zoc);
                            UnityEngine.Object.Destroy(prop.gameObject);
                        }

                        // A rack is built holding the first entry of RackShows. The held object
                        // passes only if it has at least one renderer and no collider, rigidbody
                        // or ZNetView anywhere under it, inactive children included.
                        HallMapProp rack = HallMapProp.Make(null, inbox, HmKind.Rack, 0, 0, Vector3.zero, 0f, new[] { "=prop-item-rack", "Pickable_SurtlingCoreStand" }, new Vector3(0.6f, 1.4f, 0.6f), 1f).Hold(HallMapRun.RackShows[0]);
                        GameObject held = rack.Held;
                        bool drawn = held != null && held.GetComponentsInChildren<Renderer>(true).Length != 0;
                        bool inert = held != null
                            && held.GetComponentsInChildren<Collider>(true).Length == 0
                            && held.GetComponentsInChildren<Rigidbody>(true).Length == 0
                            && held.GetComponentsInChildren<ZNetView>(true).Length == 0;
                        fwv(drawn & inert, string.Format("t2308 a rack holds {0}: drawn {1}, no collider/body/network {2}", HallMapRun.RackShows[0], drawn, inert), ref zoc);
                        UnityEngine.Object.Destroy(rack.gameObject);
                        UnityEngine.Object.Destroy(inbox.gameObject);

                        // Pausing the director and saving both world keys lets zot put things back
                        // when the wanderer checks end.
                        WandererDirector.Paused = true;
                        zoe = KeyOf("pov_wand_at");
                        zof = KeyOf("pov_wand_last");
                        zoc.made = new List<ZDOID>();
                        // -3 skips any yield here and goes straight to the sweep after the switch.
                        zoa = -3;
                        // The wanderer tests are placed 900 m ahead so they stay well away from
                        // the arena.
                        zoh = p.transform.position + zod * 900f;
                        // Every wanderer already in the world is destroyed first, so the audit
                        // sees only the test ones. The id list is kept so the later log line can
                        // report how many were removed.
                        zoi = ZdoRegistry.Of("PoV_Wanderer", null).Select(w => w.m_uid).ToList();
                        foreach (ZDOID id in zoi)
                        {
                            ZDO zdo = ZDOMan.instance.GetZDO(id);
                            if (zdo != null)
                            {
                                EncounterWorld.Destroy(zdo);
                            }
                        }
                        WorldKeys.Remove("pov_wand_at");
                        // zon counts seconds spent waiting for the registry to empty. Each pass of
                        // case 2 adds 0.25 to match the 0.25 s wait.
                        zon = 0f;
                        break;
                    }
                    case 2:
                    {
                        zoa = -3;
                        zon += 0.25f;
                        break;
                    }
                    case 3:
                    {
                        zoa = -3;
                        // zok and zol were set in the sweep branch. The first check needs the
                        // audit to have recorded one of the two spawned wanderers, and the second
                        // needs the other one's ZDO to be gone.
                        fwv(zok, "t2371 a wanderer standing without a record is adopted: record " + (zoj == null ? AgNone : zoj.Id), ref zoc);
                        fwv(ZDOMan.instance.GetZDO(zol) == null, "t2371 the second wanderer moves on (its record is gone)", ref zoc);
                        // A third wanderer is spawned after a record already exists, to check that
                        // the audit keeps the recorded one and removes the newcomer.
                        zom = fww(zoh + Vector3.left * SweepRadius, 990003, ref zoc).m_uid;
                        WandererDirector.Active current = WandererDirector.Read();
                        WandererDirector.Audit(ref current);
                        zob = W(0.3f);
                        zoa = 4;
                        return true;
                    }
                    case 4:
                    {
                        zoa = -3;
                        bool kept = false;
                        // kept is true only if the third ZDO is gone and the record still points
                        // at the same ZDO. Comparing the two nullable ids also counts two missing
                        // records as equal.
                        if (ZDOMan.instance.GetZDO(zom) == null)
                        {
                            ZDOID? now = WandererDirector.Read()?.Zdo;
                            ZDOID? before = zoj?.Zdo;
                            kept = now == before;
                        }
                        fwv(kept, "t2371 a wanderer that is not the recorded one is sent away, the recorded one stays", ref zoc);

                        ZDO adopted = zoj == null ? null : ZDOMan.instance.GetZDO(zoj.Zdo);
                        if (adopted != null)
                        {
                            // Setting the wet flag on the adopted wanderer sets up the check that
                            // a wanderer in water is moved on.
                            adopted.Set("pt.wand.wet", true);
                            WandererDirector director = Game.instance != null ? Game.instance.GetComponent<WandererDirector>() : null;
                            // ServerTick is non-public, so it is reached through reflection. If
                            // either the director or the method is missing, the check is recorded
                            // as failed rather than skipped.
                            MethodInfo tick = typeof(WandererDirector).GetMethod("ServerTick", BindingFlags.Instance | BindingFlags.NonPublic);
                            if (director != null && tick != null)
                            {
                                Tunables.TestSet("wanderer.on", 1f);
                                WandererDirector.Paused = false;
                                // The finally block re-pauses the director and clears the tunable
                                // override even if the tick throws, so later steps run with the
                                // director held still.
                                try
                                {
                                    tick.Invoke(director, null);
                                }
                                finally
                                {
                                    WandererDirector.Paused = true;
                                    Tunables.TestSet("wanderer.on", null);
                                }
                                ZDO after = ZDOMan.instance.GetZDO(zoj.Zdo);
                                WandererDirector.Active record = WandererDirector.Read();
                                // Any one of four outcomes counts as moving on: the ZDO is gone,
                                // its state is 2, there is no record, or the record now names a
                                // different ZDO.
                                bool movedOn = after == null || after.GetInt("pt.enc.state", 0) == 2 || record == null || record.Zdo != zoj.Zdo;
                                fwv(movedOn, "t2309 a wanderer in water moves on: state "
                                    + (after == null ? "record gone" : after.GetInt("pt.enc.state", 0).ToString())
                                    + ", record now " + (record == null ? AgNone : record.Id), ref zoc);
                            }
                            else
                            {
                                fwv(false, "t2309 the wanderer director runs", ref zoc);
                            }
                        }
                        else
                        {
                            fwv(false, "t2309 the adopted record stands", ref zoc);
                        }
                        Line(string.Format("  t2309 the swamp needs {0:0} m over the water at the place (the generator's height) and a body {1:0.0} m under the water moves him on", 2f, 0.5f));
                        zoi = null;
                        zoj = null;
                        // zot also resets zoa to -1. After the break, control therefore skips the
                        // -3 sweep and falls through to the boss loop.
                        zot();
                        zog = new List<GameObject>();
                        zoo = new[] { "PoV_HallsBoss_Geirrhafa", "PoV_HallsBoss_Brenna" };
                        zop = 0;
                        break;
                    }
                    case 5:
                    {
                        zoa = -1;
                        // The factor comes from the boss as already spawned and set to its level,
                        // during the yield that led here.
                        float factor = EnemyDifficulty.DamageFactor(zor);
                        Humanoid humanoid = zor as Humanoid;
                        List<string> blows = new List<string>();
                        float strongest = 0f;
                        if (humanoid != null)
                        {
                            // Both default items and random weapons are scanned. Entries without
                            // an ItemDrop, or with no damage, are skipped, so strongest stays 0
                            // for a boss without a damaging weapon and the check fails.
                            foreach (GameObject item in humanoid.m_defaultItems.Concat(humanoid.m_randomWeapon ?? new GameObject[0]))
                            {
                                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                                if (drop == null)
                                {
                                    continue;
                                }
                                float total = drop.m_itemData.m_shared.m_damages.GetTotalDamage();
                                if (total <= 0f)
                                {
                                    continue;
                                }
                                Attack attack = drop.m_itemData.m_shared.m_attack;
                                string how = attack.m_attackProjectile != null
                                    ? "projectile " + attack.m_attackProjectile.name
                                    : attack.m_attackType.ToString();
                                blows.Add(string.Format("{0} {1:0} ({2}) -> {3:0}", item.name, total, how, total * factor));
                                strongest = Mathf.Max(strongest, total * factor);
                            }
                        }
                        Line(string.Format("  t2300 {0} at level {1} (native {2}): damage factor x{3:0.00}, kd {4:0.00}; blows: {5}",
                            zoq, CreatureLevels.Of(zor), zos, factor, HallsBosses.DamageFactor(zoq), string.Join("; ", blows)));
                        // The pass needs a factor above 1 and at least one blow. For example, a
                        // factor of 1.50 on a 40-damage weapon logs 40 -> 60, and strongest is 60.
                        fwv(factor > 1f && strongest > 0f, string.Format("t2300 {0}: its blows are scaled at a level-97 hall (factor x{1:0.00}, strongest {2:0})", zoq, factor, strongest), ref zoc);
                        zor = null;
                        zoq = null;
                        // The loop's own increment doesn't run when a step yields from inside the
                        // for, so the index is advanced here before the loop picks up the next
                        // boss.
                        zop++;
                        break;
                    }
                    default:
                        return false;
                }

                if (zoa == -3)
                {
                    // The wait ends once the registry is empty or after 4 s (16 waits of 0.25 s),
                    // whichever comes first. The test then goes on even if some wanderers are
                    // still listed.
                    if (zon < 4f && ZdoRegistry.Of("PoV_Wanderer", null).Count > 0)
                    {
                        zob = W(0.25f);
                        zoa = 2;
                        return true;
                    }
                    Line(string.Format("  t2371 the world's own wanderers sent away: {0}, still listed {1}", zoi.Count, ZdoRegistry.Of("PoV_Wanderer", null).Count));
                    // Two wanderers are spawned SweepRadius apart, with the numbers 990001 and
                    // 990002. The audit should adopt one of them and send the other away.
                    ZDO first = fww(zoh, 990001, ref zoc);
                    ZDO second = fww(zoh + Vector3.right * SweepRadius, 990002, ref zoc);
                    ZDOID firstId = first.m_uid;
                    ZDOID secondId = second.m_uid;
                    WandererDirector.Active audited = null;
                    bool audit = WandererDirector.Audit(ref audited);
                    zoj = WandererDirector.Read();
                    zok = audit && zoj != null && (zoj.Zdo == firstId || zoj.Zdo == secondId);
                    // zol is whichever of the two was not recorded. If nothing was recorded, it is
                    // the first one.
                    zol = zoj != null && zoj.Zdo == firstId ? secondId : firstId;
                    zob = W(0.3f);
                    zoa = 3;
                    return true;
                }

                // Each boss is spawned, raised to its level, and then the loop yields once. Case 5
                // measures it and comes back here for the next name.
                for (; zop < zoo.Length; zop++)
                {
                    zoq = zoo[zop];
                    // Bosses stand 14 m ahead, and each new one is moved 6 m further right by the
                    // count of objects already in zog, so they don't overlap.
                    zor = TgMob(zog, zoq, p.transform.position + zod * 14f + Vector3.right * (zog.Count * 6f), -zod, RarityMods.Mod.None);
                    if (zor == null)
                    {
                        fwv(false, "t2300 " + zoq + " stands", ref zoc);
                        continue;
                    }
                    zos = HallsBosses.NativeOf(zoq);
                    // The level is at least 97 and never below the boss's native level.
                    CreatureLevels.Set(zor, Mathf.Max(97, zos), zos, true);
                    EnemyDifficulty.Ensure(zor);
                    zob = W(0.3f);
                    zoa = 5;
                    return true;
                }
                zoo = null;
                // Spawned objects are cleaned up last. Null entries are skipped, and characters go
                // through Gone4 instead of a plain Destroy.
                foreach (GameObject made in zog)
                {
                    if (made == null)
                    {
                        continue;
                    }
                    Character character = made.GetComponent<Character>();
                    if (character != null)
                    {
                        Gone4(character);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(made);
                    }
                }
                Line("  inbox1117a: " + (zoc.bad != 0 ? zoc.bad.ToString() + " problem(s)" : "OK") + "; errors: " + ErrStop());
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                // The state machine is disposed before the exception is passed on, so its state
                // isn't left set to a step that could be resumed.
                throw;
            }
        }

        /// <summary>
        /// Removes every ZDO listed in zoc.made. It clears the current world key only when the
        /// active record's Serial is at least 990000, a threshold below the 990001 to 990003 used
        /// above. It then restores both saved keys and unpauses the director.
        /// </summary>
        private void zot()
		{
			zoa = -1;
			foreach (ZDOID zdoID in zoc.made)
			{
				ZDO zdo = ZDOMan.instance.GetZDO(zdoID);
				if (zdo != null)
				{
					EncounterWorld.Destroy(zdo);
				}
			}
			WandererDirector.Active active = WandererDirector.Read();
			if (active != null && active.Serial >= 990000)
			{
				WorldKeys.Remove("pov_wand_at");
			}
			KeyBack("pov_wand_at", zoe);
			KeyBack("pov_wand_last", zof);
			WandererDirector.Paused = false;
		}

        /// <summary>
        /// Both Current properties return the last yielded wait or move held in zob.
        /// </summary>
        [DebuggerHidden] object IEnumerator<object>.Current => zob;
        [DebuggerHidden]
        void IEnumerator.Reset() => throw new NotSupportedException();
        [DebuggerHidden] object System.Collections.IEnumerator.Current => zob;

    }

    private sealed partial class bsl : System.Collections.Generic.IEnumerator<object>, System.IDisposable, System.Collections.IEnumerator
    {
        /// <summary>
        /// zpi is the step state. It is set from the constructor and set to -2 by Dispose. zpj is
        /// not read or written in the members here.
        /// </summary>
        private int zpi;
        private object zpj;
        public Player p;

        /// <summary>
        /// The constructor only stores the starting state. The player p is a public field assigned
        /// after construction.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public bsl(int a)
        {
            zpi = a;
        }

        /// <summary>
        /// Dispose drops all reference fields and sets the state to -2. Value fields such as the
        /// vectors and counters are left as they were.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        void System.IDisposable.Dispose()
        {
            zpl = null;
            zpo = null;
            zpp = null;
            zpq = null;
            zpr = null;
            zpw = null;
            zpi = -2;
        }

        /// <summary>
        /// These fields keep the iterator's working values between yields.
        /// </summary>
        private axd zpk;
        private string zpl;
        private Vector3 zpm;
        private Vector3 zpn;
        private Character zpo;
        private Character zpp;
        private Character zpq;
        private PassiveTree.Gems.Cell zpr;
        private float zps;
        private float zpt;
        private int zpu;
        private int zpv;
        private UnityEngine.GameObject zpw;
    }
}
