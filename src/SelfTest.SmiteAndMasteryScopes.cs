/*
 * Holds the per-test state and helper routines that the self-test coroutines use. Each nested
 * scope class keeps the player, the objects it spawned and a running failure count for one test,
 * and exposes small predicates and coroutines that the test body calls. Results go through Check
 * methods, which log every line via Line, append a FAIL marker and increment bad, so the caller
 * can read bad afterwards to total the failures. Coroutine helpers such as Strike, Dig, Swing,
 * Draw, Bash and CrystalRun drive real game actions, then measure health, animation speed, draw
 * time or damage and report it. Some scopes hold an outer reference to share a player, foe or
 * weapon with the scope that created them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Compares one damage type of a storm hit against the share of weapon damage it should
        /// carry.
        /// </summary>
        private class StormShareCheck
        {
            public HitData.DamageTypes stormDamage;

            public HitData.DamageTypes weapon;

            /// <summary>
            /// Used together with phys as the ratio all/phys that rescales each physical weapon
            /// value before share is applied.
            /// </summary>
            public float all;

            public float phys;

            public float share;

            public StormShareCheck()
            {
            }

            /// <summary>
            /// A physical type must equal the weapon's value of that type times all/phys times
            /// share, and a non-physical type must be zero, within LumClipMax. For example, weapon
            /// slash 40, all 100, phys 80 and share 0.5 give an expected storm slash of
            /// 40*100/80*0.5 = 25.
            /// </summary>
            internal bool MatchesShare(DmgType type)
            {
                return Mathf.Abs(DamageModel.Get(ref stormDamage, type) - (DamageModel.IsPhysical(type) ? DamageModel.Get(ref weapon, type) * all / phys * share : 0f)) < LumClipMax;
            }
        }

        /// <summary>
        /// Holds the state for the mining tests: the spawned objects Dig must destroy, the player,
        /// the strike direction and the failure count.
        /// </summary>
        private class DigScope
        {
            public int bad;

            public List<GameObject> made;

            public Player p;

            public Vector3 fwd;

            public DigScope()
            {
            }

            /// <summary>
            /// Indents the line and, on failure, tags it with FAIL and counts it in bad. The other
            /// scopes' Check methods follow the same pattern.
            /// </summary>
            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + ((!ok) ? "  ! FAIL" : ""));
            }

            /// <summary>
            /// Logs and returns null when ZNetScene lacks the prefab. Otherwise the instance is
            /// recorded in made for cleanup, and the result is the first MineRock5, MineRock or
            /// Destructible found in its children, in that order of preference. It can be null even
            /// though an object was spawned.
            /// </summary>
            internal Component SpawnTarget(string prefab, Vector3 at)
            {
                GameObject prefab2 = ZNetScene.instance.GetPrefab(prefab);
                if (prefab2 == null)
                {
                    Line("  ! no prefab " + prefab);
                    return null;
                }
                GameObject gameObject = UnityEngine.Object.Instantiate(prefab2, imf(at), Quaternion.identity);
                made.Add(gameObject);
                return (Component)gameObject.GetComponentInChildren<MineRock5>() ?? ((Component)gameObject.GetComponentInChildren<MineRock>() ?? (Component)gameObject.GetComponentInChildren<Destructible>());
            }

            /// <summary>
            /// Clears the player, gives and equips the named tool, and then builds a hit aimed at a
            /// part of the target that still has health. The hit is delivered through
            /// HeldStrike.Hand, not through the target's own Damage, so the mod's held-strike path
            /// is what gets exercised.
            /// </summary>
            internal IEnumerator Strike(Component c, string tool)
            {
                Clear(p);
                ItemDrop.ItemData itemData = Give(p, tool);
                if (itemData != null)
                {
                    p.EquipItem(itemData, false);
                }
                yield return W(ArenaBumpsMax);
                if (c == null)
                {
                    yield break;
                }
                Collider collider = null;
                Vector3 hitPoint = c.transform.position + Vector3.up * 0.5f;
                if (c is MineRock5 mineRock)
                {
                    // Takes the first MineRock5 hit area with health above zero and a live
                    // collider. If there is none, the point stays half a metre above the object's
                    // origin and no collider is set.
                    collider = (mineRock.m_hitAreas?.FirstOrDefault((MineRock5.HitArea x) => x != null && x.m_health > 0f && (bool)x.m_collider))?.m_collider;
                    if (collider != null)
                    {
                        hitPoint = collider.bounds.center;
                    }
                }
                else if (c is MineRock mineRock2 && mineRock2.m_hitAreas != null && mineRock2.m_hitAreas.Length != 0)
                {
                    // A MineRock uses its first hit-area collider regardless of that area's state.
                    collider = mineRock2.m_hitAreas[0];
                    if (collider != null)
                    {
                        hitPoint = collider.bounds.center;
                    }
                }
                // Tool tier and damage come from the weapon actually equipped. If Give or
                // EquipItem failed, the hit carries tier 0 and default damage.
                ItemDrop.ItemData currentWeapon = p.GetCurrentWeapon();
                HitData hitData = new HitData
                {
                    m_point = hitPoint,
                    m_dir = fwd,
                    m_toolTier = (short)(currentWeapon?.m_shared?.m_toolTier ?? 0),
                    m_hitCollider = collider
                };
                if (currentWeapon != null)
                {
                    hitData.m_damage = currentWeapon.GetDamage();
                }
                hitData.SetAttacker((Character)p);
                HeldStrike.Hand((IDestructible)c, hitData, p);
                yield return W(0.6f);
            }

            /// <summary>
            /// Spawns a target, reads imh before and after a Strike, and passes when whether it was
            /// dug matches expectDig. A drop of more than 0.01 counts as dug: 300 -&gt; 240 is dug,
            /// while 300 -&gt; 299.995 counts as untouched.
            /// </summary>
            internal IEnumerator Dig(string label, string prefab, Vector3 at, string tool, bool expectDig)
            {
                Component c = SpawnTarget(prefab, at);
                yield return W(1f);
                if (c == null)
                {
                    Check(ok: false, label + ": no " + prefab);
                    yield break;
                }
                // The deposit kind from RuneVein.DepositOf is only printed in the log line. It
                // does not affect the verdict.
                string value = RuneVein.DepositOf(c).ToString();
                float before = imh(c);
                yield return Strike(c, tool);
                float after = imh(c);
                bool dug = after < before - 0.01f;
                Check(dug == expectDig, $"{label}: {prefab} ({c.GetType().Name}, {value}) health {before:0.#} -> {tool} {after:0.#} (expected {(expectDig ? "dug" : "untouched")})");
                // Destroys every spawned object and empties made whether or not the check passed,
                // so the next Dig starts from an empty list.
                foreach (GameObject obj in made)
                {
                    if (obj != null)
                    {
                        UnityEngine.Object.Destroy(obj);
                    }
                }
                made.Clear();
                yield return W(ArenaBumpsMax);
            }
        }

        /// <summary>
        /// Holds the state for the azurite vein tests: the affix definitions, three items for
        /// checking which gear an affix applies to, and the swing speed and stamina measured by
        /// Swing.
        /// </summary>
        private class AzuriteScope
        {
            public int bad;

            public LootCatalog.AffixDef[] defs;

            public ItemDrop.ItemData bronze;

            public ItemDrop.ItemData pick;

            public ItemDrop.ItemData sword;

            public Vector3 fwd;

            public Player p;

            public float maxSpeed;

            public float stamina;

            public AzuriteScope()
            {
            }

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + ((!ok) ? "  ! FAIL" : ""));
            }

            /// <summary>
            /// The id argument is ignored. The result depends only on whether defs holds null at
            /// index i.
            /// </summary>
            internal bool IsMissing(string id, int i)
            {
                return defs[i] == null;
            }

            /// <summary>
            /// True only when imi accepts id for the bronze item and rejects it for both pick and
            /// sword.
            /// </summary>
            internal bool OnlyBronze(string id)
            {
                return imi(id, bronze) && !imi(id, pick) && !imi(id, sword);
            }

            /// <summary>
            /// Strikes the first hit area that still has health and a collider, with 60 pickaxe
            /// damage at tool tier 0, through HeldStrike.Hand. When no such area remains, it aims
            /// at the rock's origin with no hit collider.
            /// </summary>
            internal void HitVein(MineRock5 r)
            {
                MineRock5.HitArea hitArea = r.m_hitAreas.FirstOrDefault((MineRock5.HitArea a) => a != null && a.m_health > 0f && (bool)a.m_collider);
                HitData hitData = new HitData
                {
                    m_point = ((hitArea != null) ? hitArea.m_collider.bounds.center : ((Component)r).transform.position),
                    m_dir = fwd,
                    m_toolTier = 0
                };
                hitData.m_damage.m_pickaxe = 60f;
                hitData.m_hitCollider = ((hitArea != null) ? hitArea.m_collider : null);
                hitData.SetAttacker((Character)p);
                HeldStrike.Hand(r, hitData, p);
            }

            /// <summary>
            /// Returns the MineRock5 on whatever RuneVein.Last holds after the spawn, or null when
            /// Last is null.
            /// </summary>
            internal MineRock5 SpawnVein(int kind)
            {
                RuneVein.Spawn(p, "PT_AzuriteVein", corrupt: false, kind);
                if (!(RuneVein.Last != null))
                {
                    return null;
                }
                return RuneVein.Last.GetComponent<MineRock5>();
            }

            /// <summary>
            /// Equips w, refills stamina and starts one primary attack. It then samples the
            /// animator speed every 0.05 s for 1.6 s while the attack runs, keeping the highest
            /// value in maxSpeed. Both measurements are reset to zero first, so a swing that fails
            /// to start leaves them at zero.
            /// </summary>
            internal IEnumerator Swing(ItemDrop.ItemData w)
            {
                yield return Wield(p, w, 4f);
                yield return W(ArenaBumpsMax);
                maxSpeed = 0f;
                stamina = 0f;
                ((Character)p).AddStamina(999f);
                if (!((Character)p).StartAttack(null, false))
                {
                    Line("  ! no swing with " + w.m_shared.m_name);
                    yield break;
                }
                if (((Humanoid)p).m_currentAttack != null)
                {
                    // Stores the stamina cost reported by the attack the game actually started.
                    stamina = ((Humanoid)p).m_currentAttack.GetAttackStamina();
                }
                for (float t = 0f; t < 1.6f; t += 0.05f)
                {
                    if (((Character)p).InAttack() && ((Character)p).m_animator != null)
                    {
                        maxSpeed = Mathf.Max(maxSpeed, ((Character)p).m_animator.speed);
                    }
                    yield return W(0.05f);
                }
                yield return W(0.6f);
            }
        }

        /// <summary>
        /// Holds the state for bow draw timing: a reflected field that holds the attack button, the
        /// bow, the skill level passed to DrawTime, and the vanilla draw time shown in the log.
        /// </summary>
        private class DrawScope
        {
            public int bad;

            public Player p;

            public FieldInfo hold;

            public ItemDrop.ItemData bow;

            public float skill;

            public float vanilla;

            public Node rainNode;

            public DrawScope()
            {
            }

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + ((!ok) ? "  ! FAIL" : ""));
            }

            /// <summary>
            /// Applies rows via Rows, then holds the draw every physics step until
            /// GetAttackDrawPercentage reaches 0.999, storing the elapsed time in result[0]. If
            /// GbClear seconds pass first, result[0] stays -1.
            /// </summary>
            internal IEnumerator Draw(string label, float[] result, params Mod[] rows)
            {
                Rows(rows);
                yield return W(0.4f);
                p.AddStamina(999f);
                float t0 = Time.time;
                float full = -1f;
                while (Time.time - t0 < GbClear)
                {
                    // Both the reflected hold field and f18Hold are set again on every fixed step
                    // while the loop runs.
                    hold.SetValue(p, value: true);
                    f18Hold = true;
                    if (((Humanoid)p).GetAttackDrawPercentage() >= 0.999f)
                    {
                        full = Time.time - t0;
                        break;
                    }
                    yield return new WaitForFixedUpdate();
                }
                // Both hold flags are released even after a timeout, so later steps do not start
                // with the draw still held.
                hold.SetValue(p, value: false);
                f18Hold = false;
                yield return W(ArenaFlat);
                // Shot speed and the tooltip draw time are computed from the current stats only
                // for the log line. The measured time is the only value returned.
                StatSet stats = Progress.Current?.Stats;
                float shotSpeed = ProjectileMods.ShotSpeed(bow, stats);
                float drawTime = ProjectileMods.DrawTime(bow, stats, skill);
                result[0] = full;
                Line($"  t1340 {label}: full draw in {full:0.00} s (tooltip {drawTime:0.00} s, shot speed x{shotSpeed:0.00}; vanilla {vanilla:0.00} s)");
            }

            /// <summary>
            /// Matches by Id, so a different Node object with the same Id also counts.
            /// </summary>
            internal bool IsRainNode(Node n)
            {
                return n.Id == rainNode.Id;
            }
        }

        private class DefenceScope
        {
            public int bad;

            public Player p;

            public DefenceScope()
            {
            }

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + ((!ok) ? "  ! FAIL" : ""));
            }

            /// <summary>
            /// Invalidates EquipmentDefences first, so the armour/evasion/rune shield string
            /// reflects the gear as it is now. Defences below reads Total without invalidating.
            /// </summary>
            internal string FreshDefences()
            {
                EquipmentDefences.Invalidate();
                DefenceValues defenceValues = EquipmentDefences.Total(p);
                return defenceValues.Armour + "/" + defenceValues.Evasion + "/" + defenceValues.RuneShield;
            }

            internal string Defences()
            {
                DefenceValues defenceValues = EquipmentDefences.Total(p);
                return defenceValues.Armour + "/" + defenceValues.Evasion + "/" + defenceValues.RuneShield;
            }
        }

        /// <summary>
        /// Holds the state for the smite arena: spawned objects, recorded points to compare
        /// against, the arena origin o and the troll target.
        /// </summary>
        private class SmiteArenaScope
        {
            public Player p;

            public int bad;

            public List<GameObject> objs;

            public List<Vector3> things;

            public Vector3 o;

            public Character troll;

            public SmiteArenaScope()
            {
            }

            /// <summary>
            /// Retries TeleportTo up to 40 times with W(0.25f) between tries, then polls
            /// IsTeleporting up to 80 times with W(0.5f) between polls. It reports nothing on
            /// failure, so callers must check the player's position themselves.
            /// </summary>
            internal IEnumerator Teleport(Vector3 at, Quaternion rot, bool distant)
            {
                int tries = 0;
                while (tries < 40 && !p.TeleportTo(at, rot, distant))
                {
                    yield return W(0.25f);
                    tries++;
                }
                tries = 0;
                while (tries < 80 && p.IsTeleporting())
                {
                    yield return W(0.5f);
                    tries++;
                }
            }

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + ((!ok) ? "  ! FAIL" : ""));
            }

            /// <summary>
            /// Moves the spawn point's y to RcGround(at) before instantiating, and records the
            /// object in objs. It logs and returns null for an unknown prefab.
            /// </summary>
            internal GameObject Place(string prefab, Vector3 at)
            {
                GameObject prefab2 = ZNetScene.instance.GetPrefab(prefab);
                if (prefab2 == null)
                {
                    Line("  ! no prefab " + prefab);
                    return null;
                }
                at.y = RcGround(at);
                GameObject gameObject = UnityEngine.Object.Instantiate(prefab2, at, Quaternion.identity);
                objs.Add(gameObject);
                return gameObject;
            }

            /// <summary>
            /// True when any recorded point lies within ArenaFlat of v measured on the horizontal
            /// plane. Height is ignored.
            /// </summary>
            internal bool NearThing(Vector3 v)
            {
                return things.Any((Vector3 t) => Utils.DistanceXZ(t, v) < ArenaFlat);
            }

            /// <summary>
            /// Formats each Smite.TestPoints entry as its horizontal distance from o, for example
            /// "(3.2m)", separated by spaces.
            /// </summary>
            internal string TestPointDistances()
            {
                return string.Join(" ", Smite.TestPoints.Select((Vector3 v) => $"({Utils.DistanceXZ(o, v):0.0}m)"));
            }

            /// <summary>
            /// Both this and IsOnTrollLater return ims(v, troll) for the troll held at the moment
            /// of the call.
            /// </summary>
            internal bool IsOnTroll(Vector3 v)
            {
                return ims(v, troll);
            }

            internal bool IsOnTrollLater(Vector3 v)
            {
                return ims(v, troll);
            }
        }

        private class GreyScope
        {
            public Character grey;

            public GreyScope()
            {
            }

            /// <summary>
            /// Both grey predicates return ims(v, grey) for the character held at the moment of the
            /// call.
            /// </summary>
            internal bool IsOnGrey(Vector3 v)
            {
                return ims(v, grey);
            }

            internal bool IsOnGreyLater(Vector3 v)
            {
                return ims(v, grey);
            }
        }

        private class PortalBoxScope
        {
            public Bounds box;

            public PortalBoxScope()
            {
            }

            /// <summary>
            /// False for a null teleport. Otherwise it tests the teleport's world position against
            /// box.
            /// </summary>
            internal bool InBox(Teleport t)
            {
                return t != null && box.Contains(((Component)t).transform.position);
            }
        }

        private class SmiteScope
        {
            public int bad;

            public Player p;

            public ItemDrop.ItemData sc;

            public SmiteScope()
            {
            }

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + ((!ok) ? "  ! FAIL" : ""));
            }
        }

        private class SmiteRunScope
        {
            public Character troll;

            public List<float> mults;

            public HitData.DamageTypes dmg;

            public SmiteScope outer;

            public SmiteRunScope()
            {
            }

            /// <summary>
            /// First records the outgoing multiplier for a club hit tagged Strike and Area. The tag
            /// is pushed and then popped in finally, so an exception cannot leave it in place. It
            /// then casts Smite on the troll 12 times and adds each cast's health loss to into.
            /// </summary>
            internal IEnumerator Run(List<float> into)
            {
                HitTag prev = HitContext.Push(HitTag.Strike | HitTag.Area);
                try
                {
                    mults.Add(Effects.ContextOutgoingMult(Skills.SkillType.Clubs, new HitData(), Progress.Current?.Stats, outer.p));
                }
                finally
                {
                    HitContext.Pop(prev);
                }
                for (int i = 0; i < 12; i++)
                {
                    // Refills the troll to a million before every cast, so each entry measures one
                    // cast from a fresh baseline and the troll does not die.
                    troll.SetHealth(1000000f);
                    yield return null;
                    float before = troll.GetHealth();
                    Smite.Cast(outer.p, outer.sc, dmg, new List<Character> { troll });
                    yield return W(0.25f);
                    into.Add(before - troll.GetHealth());
                }
            }
        }

        private class ProjectileScope
        {
            public int bad;

            public Player p;

            public ProjectileScope()
            {
            }

            internal void Check(bool ok, string line)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + line + ((!ok) ? "  ! FAIL" : ""));
            }
        }

        private class NewProjectileScope
        {
            public HashSet<Projectile> before;

            public ProjectileScope outer;

            public Func<Projectile, bool> isNew;

            public NewProjectileScope()
            {
            }

            /// <summary>
            /// A projectile counts only when it is non-null, absent from the before snapshot, and
            /// owned by the outer scope's player.
            /// </summary>
            internal bool IsNewOwn(Projectile x)
            {
                if (!(x != null) || before.Contains(x))
                {
                    return false;
                }
                return (UnityEngine.Object)x.m_owner == (UnityEngine.Object)outer.p;
            }
        }

        /// <summary>
        /// Holds the state for the shield bash tests. taken, takenN and lastBy are filled by
        /// OnDamaged through the tap delegate while a bash is running.
        /// </summary>
        private class BashScope
        {
            public int bad;

            public Player p;

            public ItemDrop.ItemData sword;

            public ItemDrop.ItemData sh;

            public float taken;

            public int takenN;

            public string lastBy;

            public Action<float, Character> tap;

            public BashScope()
            {
            }

            internal void Check(bool ok, string line)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + line + ((!ok) ? "  ! FAIL" : ""));
            }

            /// <summary>
            /// Returns false while the character exists and is alive. Otherwise it logs the loss,
            /// counts a failure itself and returns true, so callers only need to stop.
            /// </summary>
            internal bool Gone(Character c, string what)
            {
                if (c != null && !c.IsDead())
                {
                    return false;
                }
                Line("  ! t1259 " + what + " gone (destroyed or dead)");
                bad++;
                return true;
            }

            /// <summary>
            /// Shows each missing hand item as "-" and a missing bash shield as AgNone.
            /// </summary>
            internal string Hands()
            {
                return $"right {p.m_rightItem?.m_dropPrefab?.name ?? "-"}, left {p.m_leftItem?.m_dropPrefab?.name ?? "-"}, bash shield {ShieldOps.BashShield(p)?.m_dropPrefab?.name ?? AgNone}, stamina {p.GetStamina():0}";
            }

            /// <summary>
            /// Polls for at most 3 s while the player is attacking, dodging, unable to move,
            /// knocked back, staggering or in a minor action. It then re-equips the sword and
            /// shield if either is no longer equipped, and refills stamina.
            /// </summary>
            internal IEnumerator Ready()
            {
                for (float t = 0f; t < 3f && (p.InAttack() || p.InDodge() || !p.CanMove() || p.IsKnockedBack() || p.IsStaggering() || p.InMinorAction()); t += 0.1f)
                {
                    yield return RcWait(0.1f);
                }
                if (sword != null && !p.IsItemEquiped(sword))
                {
                    yield return Wield(p, sword, 4f);
                }
                if (sh != null && !p.IsItemEquiped(sh))
                {
                    yield return Wield(p, sh, 4f);
                }
                yield return RcWait(ArenaBumpsMax);
                ((Character)p).AddStamina(999f);
            }

            /// <summary>
            /// Accumulates every damage event on the target during a bash. A null attacker is
            /// recorded as AgNobody.
            /// </summary>
            internal void OnDamaged(float dmg, Character by)
            {
                taken += dmg;
                takenN++;
                lastBy = ((by != null) ? Utils.GetPrefabName(((Component)by).gameObject) : AgNobody);
            }

            /// <summary>
            /// Faces the target, resets the ShieldOps and Blasts diagnostics and the damage tally,
            /// attaches tap to the target's damage event and starts a secondary attack. It passes
            /// only if the attack started, BashTriggers rose, at least one target was struck and
            /// some damage was taken.
            /// </summary>
            internal IEnumerator Bash(Character target, string name, int k)
            {
                yield return Ready();
                if (Gone(target, $"{name} before bash {k}"))
                {
                    yield break;
                }
                // Turns the player toward the target using the horizontal direction from RcFlat.
                RcLook(p, RcFlat(((Component)target).transform.position - ((Component)p).transform.position));
                yield return null;
                if (Gone(target, $"{name} before bash {k}"))
                {
                    yield break;
                }
                float hp0 = target.GetHealth();
                ShieldOps.LastBashHits = -1;
                ShieldOps.BashWhy = "-";
                ShieldOps.BashLog = "-";
                Blasts.LastSurface = "-";
                // Snapshot of BashTriggers. A later increase marks the bash hit frame.
                int trig0 = ShieldOps.BashTriggers;
                taken = 0f;
                takenN = 0;
                lastBy = "-";
                target.m_onDamaged += tap;
                bool started = ((Character)p).StartAttack(null, true);
                string why = ShieldOps.BashWhy;
                string hands = Hands();
                bool was = false;
                // Waits at most 2.5 s and ends early once the bash triggers, or once an attack
                // that was seen running has finished.
                for (float t = 0f; t < 2.5f && ShieldOps.BashTriggers == trig0; t += 0.05f)
                {
                    if (((Character)p).InAttack())
                    {
                        was = true;
                    }
                    else if (was)
                    {
                        break;
                    }
                    yield return RcWait(0.05f);
                }
                yield return RcWait(0.15f);
                bool texists = target != null;
                // tap is detached only while the target reference is still non-null.
                if (texists)
                {
                    target.m_onDamaged -= tap;
                }
                bool fired = ShieldOps.BashTriggers > trig0;
                Check(started && fired && ShieldOps.LastBashHits >= 1 && taken > 0f, $"t1259 shield bash {k} on {name}: started {started} ({why}), hit frame {fired} ({ShieldOps.BashLog}), struck {ShieldOps.LastBashHits} [{Blasts.LastSurface}], took {taken:0.#} in {takenN} hit(s) (last from {lastBy}), health {hp0:0} -> {(texists ? target.GetHealth().ToString("0") : "gone")}; {hands} (expected hit frame, struck >= 1, damage taken)");
                yield return RcWait(ArenaBumpsMax);
            }
        }

        private class MasteryScope
        {
            public Progress pr;

            public float R;

            public MasteryScope()
            {
            }

            /// <summary>
            /// True for mastery notables that are not class nodes and that TreeAreas reports as
            /// visible for pr.
            /// </summary>
            internal bool IsVisibleMastery(Node n)
            {
                if (n.IsMasteryNotable && !ClassTrees.IsClassNode(n))
                {
                    return TreeAreas.Visible(n, pr);
                }
                return false;
            }
        }

        private class MasteryNeighbourScope
        {
            public Node c;

            public MasteryScope outer;

            public MasteryNeighbourScope()
            {
            }

            internal bool IsNear(Node m)
            {
                // Compares squared distances, so m is near when its distance from c is at most R
                // times the square root of LumShare. For example, if R*R*LumShare were 400, nodes
                // up to 20 units away would count.
                return (m.Pos - c.Pos).sqrMagnitude <= outer.R * outer.R * LumShare;
            }
        }

        private class SeriesScope
        {
            public int bad;

            public Character troll;

            public Player p;

            public int peak0;

            public int peak3;

            public SeriesScope()
            {
            }

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + ((!ok) ? "  ! FAIL" : ""));
            }

            /// <summary>
            /// Resets Series, then makes swings attacks at the troll, turning to face it
            /// horizontally before each one and retrying StartAttack up to 10 times. It records the
            /// highest Series.Stacks seen and passes that peak to done.
            /// </summary>
            internal IEnumerator Run(int swings, Action<int> done)
            {
                Series.Reset();
                int max = 0;
                for (int i = 0; i < swings; i++)
                {
                    if (troll != null)
                    {
                        Vector3 toTroll = ((Component)troll).transform.position - ((Component)p).transform.position;
                        toTroll.y = 0f;
                        ((Component)p).transform.rotation = Quaternion.LookRotation(toTroll);
                        p.SetLookDir(toTroll.normalized);
                    }
                    p.AddStamina(999f);
                    bool swung = false;
                    for (int j = 0; j < 10 && !swung; j++)
                    {
                        swung = p.StartAttack(troll, false);
                        if (!swung)
                        {
                            yield return W(0.1f);
                        }
                    }
                    // Samples for at least 0.5 s and for as long as the attack lasts, but breaks
                    // once t exceeds 3 s so a stuck attack cannot stall the run.
                    for (float t = 0f; t < 0.5f || ((Character)p).InAttack(); t += Time.deltaTime)
                    {
                        max = Mathf.Max(max, Series.Stacks);
                        if (t > 3f)
                        {
                            break;
                        }
                        yield return null;
                    }
                }
                done(max);
            }

            /// <summary>
            /// SetPeak0 and SetPeak3 are the done callbacks that store Run's peak for the two runs
            /// being compared.
            /// </summary>
            internal void SetPeak0(int m)
            {
                peak0 = m;
            }

            internal void SetPeak3(int m)
            {
                peak3 = m;
            }
        }

        private class CrystalScope
        {
            public Player p;

            public Character foe;

            public StatSet stats;

            public CrystalScope()
            {
            }

            internal float LifeOf(CreatedKind k)
            {
                return CreatedTargets.Life(k, p);
            }

            /// <summary>
            /// Returns -1 when foe is gone. Otherwise it returns the health lost since was.
            /// </summary>
            internal float DamageSince(float was)
            {
                if (!(foe != null))
                {
                    return -1f;
                }
                return was - foe.GetHealth();
            }

            /// <summary>
            /// Gives the foe 100000 health so it survives, creates an ice crystal 0.6 m to its
            /// right, and waits until tgt compares equal to null or seconds + 3 s have passed. It
            /// then asserts that exactly one expiry was counted, meaning the crystal went off by
            /// itself, and passes the foe's health loss to done.
            /// </summary>
            internal IEnumerator CrystalRun(float seconds, Action<float> done)
            {
                foe.SetMaxHealth(100000f);
                foe.SetHealth(100000f);
                yield return W(0.2f);
                CreatedTarget tgt = CreatedTargets.Create(CreatedKind.IceCrystal, ((Component)foe).transform.position + Vector3.right * 0.6f, 50f, p);
                int ex0 = CreatedTargets.Expired;
                float h0 = foe.GetHealth();
                float started = Time.time;
                while (tgt != null && Time.time - started < seconds + 3f)
                {
                    yield return W(0.1f);
                }
                yield return W(0.5f);
                Ac(tgt == null && CreatedTargets.Expired == ex0 + 1, $"a crystal nobody touched went off by itself after {Time.time - started:0.0} s (life {seconds:0.#})");
                done(DamageSince(h0));
            }

            /// <summary>
            /// Captures the hit against foe with stats first, because Read returns the burning
            /// ailment build percentage recorded for that same hit.
            /// </summary>
            internal float BurnBuild(HitData h)
            {
                CrossAilments.Capture(foe, h, stats, Subjects.None);
                return CrossAilments.Read(h, Stat.AilmentBuildPct, Subject.Burning);
            }
        }

        private class CrystalResultScope
        {
            public float plain;

            public float strong;

            public CrystalResultScope()
            {
            }

            /// <summary>
            /// SetPlain and SetStrong are the done callbacks that keep the crystal damage from the
            /// two runs for comparison.
            /// </summary>
            internal void SetPlain(float v)
            {
                plain = v;
            }

            internal void SetStrong(float v)
            {
                strong = v;
            }
        }

        private struct bna { public ZDO zd; public float max; public WearNTear wnt; }

        private partial class BallistaScope
        {
            public Vector3 spot;

            public BallistaPiece bp;

            public CrystalScope outer;

            public BallistaScope()
            {
            }

            /// <summary>
            /// True when the piece lies within about 1.41 m of spot, because the squared distance
            /// must be under 2.
            /// </summary>
            internal bool IsAtSpot(BallistaPiece x)
            {
                if ((UnityEngine.Object)x != (UnityEngine.Object)null)
                {
                    return (x.transform.position - spot).sqrMagnitude < 2f;
                }
                return false;
            }

            /// <summary>
            /// Builds a blunt-only enemy hit from the outer scope's foe, one metre above the
            /// ballista piece.
            /// </summary>
            internal HitData BluntHit(float blunt)
            {
                HitData hitData = new HitData
                {
                    m_damage = 
                    {
                        m_blunt = blunt
                    },
                    m_point = ((Component)bp).transform.position + Vector3.up
                };
                hitData.SetAttacker(outer.foe);
                hitData.m_hitType = HitData.HitType.EnemyHit;
                return hitData;
            }

            /// <summary>
            /// Resets the health stored under ZDOVars.s_health on a.zd to a.max, applies the hit
            /// through a.wnt.Damage, and returns the drop from a.max. A missing health value reads
            /// as a.max, which gives 0.
            /// </summary>
            internal float DamageTaken(float blunt, ref bna a)
            {
                a.zd.Set(ZDOVars.s_health, a.max);
                a.wnt.Damage(BluntHit(blunt));
                return a.max - a.zd.GetFloat(ZDOVars.s_health, a.max);
            }
        }

        private class SocketScope
        {
            public int bad;

            public Player p;

            public SocketScope()
            {
            }

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + ((!ok) ? "  ! FAIL" : ""));
            }

            /// <summary>
            /// An empty socket is a socket-sized node with no gem from Jewels for this player.
            /// </summary>
            internal bool IsEmptySocket(Node n)
            {
                if (n.Size == NodeSize.Socket)
                {
                    return Jewels.GemIn(p, n.Id) == null;
                }
                return false;
            }
        }

        private class SigilScope
        {
            public Player p;

            public ItemDrop.ItemData legs;

            public ItemDrop.ItemData cape;

            public SigilScope()
            {
            }

            /// <summary>
            /// Gives the prefab and adds sockets. If entry is "new", the named sigil is inserted
            /// through ItemSockets.Insert; any other non-null entry is written as raw pt.sigils
            /// data; null leaves sigils alone. Every item is then marked corrupt and its affixes
            /// invalidated so the new data is read. It returns null when Give fails.
            /// </summary>
            internal ItemDrop.ItemData Corrupted(string prefab, string entry)
            {
                ItemDrop.ItemData itemData = Give(p, prefab);
                if (itemData == null)
                {
                    return null;
                }
                ItemSockets.Add(itemData, ItemSockets.Runic);
                if (entry == "new")
                {
                    ItemSockets.Insert(itemData, "PT_SigilOathDevourer_Undying");
                }
                else if (entry != null)
                {
                    itemData.m_customData["pt.sigils"] = entry;
                }
                itemData.m_customData["pt.corrupt"] = "1";
                ItemAffixes.Invalidate(itemData);
                return itemData;
            }

            /// <summary>
            /// Equips legs, cape, helm and chest in that order, then recomputes stats so the tests
            /// read values from the full set.
            /// </summary>
            internal IEnumerator WearAll(ItemDrop.ItemData helm, ItemDrop.ItemData chest)
            {
                foreach (ItemDrop.ItemData w in new ItemDrop.ItemData[4] { legs, cape, helm, chest })
                {
                    yield return Wield(p, w, 4f);
                }
                yield return W(0.4f);
                Progress.Current.RecomputeStats();
                yield return W(0.2f);
            }
        }

        private class WoodScope
        {
            public int bad;

            public ResourceCells.Box wood;

            public Player p;

            public Vector3 fwd;

            public WoodScope()
            {
            }

            internal void Check(bool ok, string s)
            {
                if (!ok)
                {
                    bad++;
                }
                Line("  " + s + ((!ok) ? "  ! FAIL" : ""));
            }

            /// <summary>
            /// True when wood is null or its Items lacks w, so a missing box makes every item count
            /// as not wood.
            /// </summary>
            internal bool NotWood(string w)
            {
                if (wood != null)
                {
                    return !wood.Items.Contains(w);
                }
                return true;
            }
        }

        private class ProductScope
        {
            public string product;

            public GameObject go;

            public Func<ItemDrop, bool> match;

            public ProductScope()
            {
            }

            /// <summary>
            /// Matches drops whose prefab name equals product and that lie within 6 m of go.
            /// </summary>
            internal bool IsProductNear(ItemDrop d)
            {
                if (d != null && d.m_itemData?.m_dropPrefab?.name == product)
                {
                    return Vector3.Distance(((Component)d).transform.position, go.transform.position) < 6f;
                }
                return false;
            }
        }

        private partial class RockHealthScope
        {
            public MineRock5 rock;

            public WoodScope outer;

            public RockHealthScope()
            {
            }

            /// <summary>
            /// Sums hit-area health with negative values counted as zero, so areas of 50, -10 and
            /// 30 give 80. It returns -1 when the rock is gone or has no hit areas.
            /// </summary>
            internal float TotalHealth()
            {
                if (!(rock != null) || rock.m_hitAreas == null)
                {
                    return -1f;
                }
                return rock.m_hitAreas.Sum((MineRock5.HitArea a) => Mathf.Max(0f, a.m_health));
            }
        }
    }
}
