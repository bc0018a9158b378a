/*
 * Runs the aura section of an in-game self-test and writes its measured values next to the
 * expected ones, and holds the shared probes and helpers the self-test uses. The Harmony-style
 * hooks (parameters named __instance, __result) record the local player's projectile setups,
 * explosions, outgoing hits, area attacks and self-damage into the shared dShots, dBooms, dHits,
 * dArea and dSelf state; two more override run input and armour. Shoot sets dFiring around
 * Projectile.Setup so DSetupPost can tell its own shots from copies. Go leaves dGo and dWhy for
 * Started to report. DPoll updates the recorded shots each time it is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>The aura section (task 918): eitr handling, allies in radius, Guarding Pulse and
        /// the Remote Bearer link.</summary>
        private static IEnumerator RcAuras(Player p)
        {
            // Setup runs before anything spawns so an earlier section's state does not leak in;
            // Auras.EnsureTest comes before the Stop and Start calls that use the "test" key.
            Clear(p);
            RcRelease();
            RcEitr(p);
            List<Character> made = new List<Character>();
            Auras.EnsureTest();
            Auras.Stop("test");
            AllyLinks.Clear();
            // Reset the Guarding Pulse burst so an earlier run does not carry over.
            Traverse t918 = Traverse.Create(typeof(Auras));
            t918.Field("burstUntil").SetValue(0f);
            t918.Field("burstReady").SetValue(0f);

            Rows();
            yield return RcWait(0.5f);
            // Max eitr is sampled with no rows applied, so the report can compare it with the
            // value after ReservationEfficiencyPct is added.
            float max0 = ((Character)p).GetMaxEitr();
            Rows(new Mod(Stat.ReservationEfficiencyPct, 0.25f, false));
            yield return RcWait(0.5f);
            string err918;
            // A start failure is shown only through err918, which appears in brackets after the
            // result when it is non-null.
            bool startOk918 = Auras.Start("test", out err918);
            yield return RcWait(ArenaFlat);
            Line(string.Format(
                "  t918 eitr handling: started {0}{1}, reserved {2:0.#}%, efficiency {3:0.##}, max eitr {4:0} -> {5:0} with ReservationEfficiencyPct=0.25 (expected per current code: auras never reserve eitr - reserved 0%, max eitr unchanged, the efficiency row does nothing for auras)",
                B(startOk918), err918 != null ? " (" + err918 + ")" : "", Auras.Reserved * 100f, Auras.Efficiency(Progress.Current.Stats), max0, p.GetMaxEitr()));

            // A companion wolf close by, a tamed wolf out of range and a wild boar behind you.
            Vector3 f918 = RcOpen(p, 16f);
            // Vector3.Cross(up, forward) gives the horizontal right-hand direction, used later to
            // move the companion sideways.
            Vector3 right918 = Vector3.Cross(Vector3.up, f918);
            // The wolves sit 3 m and 14 m ahead and the boar 3 m behind; each last argument points
            // from its spawn back toward the player.
            Character wolf = RcSpawn("Wolf", p.transform.position + f918 * 3f, -f918);
            made.Add(wolf);
            Character farWolf = RcSpawn("Wolf", p.transform.position + f918 * 14f, -f918);
            made.Add(farWolf);
            Character boar = RcSpawn("Boar", p.transform.position - f918 * 3f, f918);
            made.Add(boar);
            yield return RcWait(1f);
            // Taming waits a second after spawning, and the null-conditionals skip any creature
            // that failed to spawn.
            wolf?.GetComponent<Tameable>()?.Tame();
            farWolf?.GetComponent<Tameable>()?.Tame();
            yield return RcWait(0.5f);
            if (wolf != null)
            {
                // Only the near wolf becomes a companion, so the expected pattern is companion
                // True, distant tamed wolf False, wild boar False, player True.
                Companions.MakeCompanion(wolf, "Auric");
            }
            Calm(made);
            yield return RcWait(1.5f);
            Dictionary<string, Auras.AuraDef> defs918 = t918.Field("defs").GetValue<Dictionary<string, Auras.AuraDef>>();
            // The radius comes from the private defs dictionary through Traverse; -1 stands for a
            // missing dictionary or a missing "test" entry.
            float radius918 = defs918 != null && defs918.TryGetValue("test", out Auras.AuraDef d918) ? Auras.Radius(d918, Progress.Current.Stats) : -1f;
            Line(string.Format("  t918 allies in radius ({0:0.#} m): companion wolf at 3 m {1}, tamed wolf at 14 m {2}, wild boar at 3 m {3}, you {4}; wolf tamed {5}, companion {6} (expected True, False, False, True)", radius918, B(RcHasAura(wolf)), B(RcHasAura(farWolf)), B(RcHasAura(boar)), B(RcHasAura(p)), B(wolf != null && wolf.IsTamed()), B(Companions.Mine() == wolf)));
            yield return Shot("t918-aura", 0.2f);

            // Guarding Pulse: block a hit while the aura runs.
            Rows(new Mod(Stat.ReservationEfficiencyPct, 0.25f, false), new Mod(Stat.MasteryAuras2, 1f, false));
            // The burst fields are zeroed again after MasteryAuras2 is added, so no burst is
            // running and the ally should lack the aura before the block.
            t918.Field("burstUntil").SetValue(0f);
            t918.Field("burstReady").SetValue(0f);
            // A shield and a weapon are equipped so a block can happen; the 1.6 s wait lets
            // equipping settle before the first sample.
            RcEquip(p, "ShieldBronzeBuckler");
            RcEquip(p, "Club");
            yield return RcWait(1.6f);
            bool before918 = RcHasAura(wolf);
            // Block is held for 0.45 s before the hit, so the hit from the boar arrives during the
            // block.
            RcBtn("Block", true);
            yield return RcWait(0.45f);
            bool blocked918 = RcHitFront(p, boar, null);
            yield return RcWait(0.8f);
            bool after918 = RcHasAura(wolf);
            // The expected multiplier printed below is 1 + 0.25 × aura.burst-strength; with a
            // strength of 2 that gives x1.50.
            float mult918 = RcAuraRegen(wolf);
            RcBtn("Block", false);
            // The wait is the burst length plus ArenaFlat, so the burst should have ended and the
            // aura should be gone from the wolf again.
            yield return RcWait(Tunables.Of("aura.burst-seconds") + ArenaFlat);
            bool lapsed918 = RcHasAura(wolf);
            Line(string.Format("  t918 Guarding Pulse: ally has the aura before the block {0}, block landed {1}, after the block {2} (regen x{3:0.00}), {4:0.#} s later {5} (expected False, True, True x{6:0.00}, False)", B(before918), B(blocked918), B(after918), mult918, Tunables.Of("aura.burst-seconds"), B(lapsed918), 1f + 0.25f * Tunables.Of("aura.burst-strength")));

            // Remote Bearer: the linked companion carries the aura away from you.
            Rows(new Mod(Stat.MasteryAuras1, 1f, false), new Mod(Stat.MasteryLink2, 1f, false), new Mod(Stat.LinkPersistence, 1f, false));
            ((Character)p).AddEitr(999f);
            // The companion is moved 10 m to the side, so the player is only inside the aura if it
            // is centred on the companion.
            RcPut(wolf, p.transform.position + right918 * 10f);
            // Eight rounds of 0.25 s give about two seconds of repeated contact, with a 5 eitr
            // top-up each round.
            for (int i = 0; i < 8; i++)
            {
                if (wolf != null)
                {
                    AllyLinks.Contact(p, wolf);
                }
                ((Character)p).AddEitr(5f);
                yield return RcWait(0.25f);
            }
            // The bearer is printed as "companion", "you", its m_name, or AgNone when there is
            // none.
            Character near = Auras.Bearer();
            // The bond is found by matching the wolf's ZDOID against the targets in
            // AllyLinks.Bonds.
            bool bond918 = wolf != null && AllyLinks.Bonds.Any(b => b.Target == wolf.GetZDOID());
            bool wolfAura918 = RcHasAura(wolf);
            bool selfAura918 = RcHasAura(p);
            float wolfAt918 = wolf != null ? Vector3.Distance(wolf.transform.position, p.transform.position) : -1f;
            Line(string.Format("  t918 Remote Bearer: link to the companion {0}, bearer {1}, companion {2:0} m away has the aura {3}, you {4} (expected True, companion, True, False - you are outside the radius around the companion)", B(bond918), near == null ? AgNone : near == wolf ? "companion" : near == p ? "you" : near.m_name, wolfAt918, B(wolfAura918), B(selfAura918)));
            yield return Shot("t918-remote-bearer", 0.2f);
            // Teardown clears the links, stops the aura, resets the rows and removes the spawned
            // creatures.
            AllyLinks.Clear();
            Auras.Stop("test");
            Rows();
            Gone(made);
            yield return RcWait(0.5f);
        }

        private static float RcPower(ItemDrop.ItemData sh)
        {
            return ShieldOps.Power(Progress.Current.Stats, sh);
        }

        /// <summary>
        /// Records only projectiles owned by the local player. Copy is true unless Shoot is inside
        /// its Setup call, so projectiles spawned by other code count as copies. Power falls back
        /// to 0 when there is no original hit data.
        /// </summary>
        private static void DSetupPost(Projectile __instance, Character owner)
        {
            if (owner == null || owner != Player.m_localPlayer || __instance == null)
            {
                return;
            }
            dShots.Add(new DShot
            {
                P = __instance,
                Pos = __instance.transform.position,
                Vel = __instance.m_vel,
                T = Time.time,
                Ttl = __instance.m_ttl,
                Copy = !dFiring,
                Power = __instance.m_originalHitData != null ? __instance.m_originalHitData.m_damage.GetTotalDamage() : 0f
            });
        }

        /// <summary>
        /// Records only explosive projectiles of the local player, meaning those with m_spawnOnHit.
        /// Power is -1 when there is no hit data, which keeps it distinct from a real zero.
        /// </summary>
        private static void DBoomPre(Projectile __instance)
        {
            if (__instance == null || __instance.m_owner != Player.m_localPlayer || __instance.m_spawnOnHit == null)
            {
                return;
            }
            dBooms.Add(new DBoom
            {
                T = Time.time,
                Pos = __instance.transform.position,
                Power = __instance.m_originalHitData != null ? __instance.m_originalHitData.m_damage.GetTotalDamage() : -1f
            });
        }

        /// <summary>
        /// Logs hits the local player deals to other characters; hits on the player are excluded.
        /// Took later sums these entries per character.
        /// </summary>
        private static void DHitPre(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null || __instance == Player.m_localPlayer || hit.GetAttacker() != Player.m_localPlayer)
            {
                return;
            }
            dHits.Add(new DHit
            {
                C = __instance,
                T = Time.time,
                D = hit.m_damage,
                Push = hit.m_pushForce,
                Stagger = hit.m_staggerMultiplier,
                Flags = HitFlags.Of(hit)
            });
        }

        /// <summary>
        /// Keeps only the latest area attack, overwriting dArea each time. The slam point offset is
        /// projected onto the player's forward and right; a slam 2 m ahead and 1 m to the left
        /// gives Ahead 2 and Side -1.
        /// </summary>
        private static void DAreaPost(Attack __instance)
        {
            if (__instance?.m_character != Player.m_localPlayer)
            {
                return;
            }
            Transform self = __instance.m_character.transform;
            Vector3 toSlam = Slams.SlamPoint(__instance) - self.position;
            dArea = new DArea
            {
                Width = __instance.m_attackRayWidth,
                Extra = __instance.m_attackRayWidthCharExtra,
                Range = __instance.m_attackRange,
                Height = __instance.m_attackHeight,
                Offset = __instance.m_attackOffset,
                Ahead = Vector3.Dot(toSlam, self.forward),
                Side = Vector3.Dot(toSlam, self.right)
            };
        }

        /// <summary>
        /// Appends one text line for each hit on the local player, and unlike DSelfHealth it has no
        /// size cap.
        /// </summary>
        private static void DSelfHit(Character __instance, HitData hit)
        {
            if (__instance != Player.m_localPlayer || hit == null)
            {
                return;
            }
            Character attacker = hit.GetAttacker();
            dSelf.Add("hit " + hit.m_hitType.ToString() + " from " + (attacker != null ? attacker.m_name : "-") + " " + F(hit.GetTotalDamage(), "0.#"));
        }

        /// <summary>
        /// Stops logging once dSelf has more than 40 entries. Only drops of more than 0.5 are
        /// logged: with current health 100, a new value of 99.6 is skipped, while 90 logs "-10 via
        /// …".
        /// </summary>
        private static void DSelfHealth(Character __instance, float health)
        {
            if (__instance != Player.m_localPlayer || dSelf.Count > 40)
            {
                return;
            }
            float now = __instance.GetHealth();
            if (health > now - 0.5f)
            {
                return;
            }
            // Skips this frame and any SetHealth frames, then names the next three callers,
            // innermost first; GetFrames may return null, hence the empty fallback.
            IEnumerable<string> callers = (new System.Diagnostics.StackTrace(1, false).GetFrames() ?? new System.Diagnostics.StackFrame[0])
                .Select(f => f.GetMethod())
                .Where(m => m != null && m.Name != "SetHealth")
                .Take(3)
                .Select(m => (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name);
            dSelf.Add("-" + F(now - health, "0.#") + " via " + string.Join(" < ", callers.ToArray()));
        }

        /// <summary>
        /// While dRun is set, the local player's movement input is replaced through the ref
        /// parameters with forward plus run.
        /// </summary>
        private static void DRunCtl(Player __instance, ref Vector3 movedir, ref bool run)
        {
            if (!dRun || __instance != Player.m_localPlayer)
            {
                return;
            }
            movedir = Vector3.forward;
            run = true;
        }

        /// <summary>
        /// Replaces the armour result with dArmour only for the character held in dArmourOn.
        /// </summary>
        private static void DArmourPost(Character __instance, ref float __result)
        {
            if (dArmourOn != null && __instance == dArmourOn)
            {
                __result = dArmour;
            }
        }

        /// <summary>
        /// Builds a mod gated on trigger t; with no chips Overs is null, whereas Chip always
        /// assigns the array even when it is empty.
        /// </summary>
        private static Mod Ev(Stat s, float v, Trigger t, params Subject[] chips)
        {
            return new Mod(s, v, false)
            {
                Overs = chips.Length != 0 ? chips : null,
                Gates = new[] { Gate.On(t, 0f, Subject.None) }
            };
        }

        private static Mod Chip(Stat s, float v, params Subject[] chips)
        {
            return new Mod(s, v, false) { Overs = chips };
        }

        private static WaitForSecondsRealtime W(float s)
        {
            return new WaitForSecondsRealtime(s);
        }

        /// <summary>
        /// Returns the flattened forward direction, with world forward as the fallback when the
        /// horizontal length is under 0.1 (looking straight up or down).
        /// </summary>
        private static Vector3 Fw(Player p)
        {
            Vector3 forward = p.transform.forward;
            forward.y = 0f;
            if (!(forward.sqrMagnitude < 0.01f))
            {
                return forward.normalized;
            }
            return Vector3.forward;
        }

        /// <summary>
        /// For forward (0,0,1), Cross(up, forward) gives (1,0,0), the player's right.
        /// </summary>
        private static Vector3 Rt(Player p)
        {
            return Vector3.Cross(Vector3.up, Fw(p));
        }

        /// <summary>
        /// Logs the problem and returns null when the prefab is unknown. The spawn faces the player
        /// unless it is within 0.1 m horizontally, and the result is null if the prefab has no
        /// Character.
        /// </summary>
        private static Character Mob(Player p, string prefab, Vector3 at)
        {
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            if (source == null)
            {
                Line("  ! no prefab " + prefab);
                return null;
            }
            Vector3 toPlayer = p.transform.position - at;
            toPlayer.y = 0f;
            return UnityEngine.Object.Instantiate(source, at, toPlayer.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toPlayer) : Quaternion.identity).GetComponent<Character>();
        }

        /// <summary>
        /// Calms the creatures, then disables their MonsterAI so they stay put; null entries are
        /// skipped.
        /// </summary>
        private static void Hold(List<Character> list)
        {
            Calm(list);
            foreach (Character c in list)
            {
                MonsterAI ai = c != null ? c.GetComponent<MonsterAI>() : null;
                if (ai != null)
                {
                    ai.enabled = false;
                }
            }
        }

        /// <summary>
        /// Sets both the transform and the rigidbody position and zeroes the velocity, so the next
        /// physics step neither restores the old spot nor keeps the old momentum.
        /// </summary>
        private static void PutAt(Character c, Vector3 at)
        {
            if (c == null)
            {
                return;
            }
            c.transform.position = at;
            Rigidbody body = c.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Sets the rotation, m_lookDir and SetLookDir together; targets within 0.1 m horizontally
        /// are ignored because they give no usable direction.
        /// </summary>
        private static void Look(Player p, Vector3 at)
        {
            Vector3 dir = at - p.transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                return;
            }
            p.transform.rotation = Quaternion.LookRotation(dir);
            p.m_lookDir = dir.normalized;
            p.SetLookDir(dir.normalized, 0f);
        }

        /// <summary>
        /// Clears any current attack and refills stamina and eitr before StartAttack, then returns
        /// whether the attack started.
        /// </summary>
        private static bool Swing(Player p, Character target, bool secondary)
        {
            if (target != null)
            {
                Look(p, target.transform.position);
            }
            p.m_currentAttack = null;
            p.AddStamina(999f);
            p.AddEitr(999f);
            return p.StartAttack(null, secondary);
        }

        /// <summary>
        /// An empty string means none of the checked states block the player; Go treats any
        /// non-empty result as busy.
        /// </summary>
        private static string Busy(Player p)
        {
            List<string> reasons = new List<string>();
            if (p.InAttack())
            {
                reasons.Add("in attack");
            }
            if (p.InDodge())
            {
                reasons.Add("in dodge");
            }
            if (!p.CanMove())
            {
                reasons.Add("cannot move");
            }
            if (p.IsKnockedBack())
            {
                reasons.Add("knocked back");
            }
            if (p.IsStaggering())
            {
                reasons.Add("staggering");
            }
            if (p.InMinorAction())
            {
                reasons.Add("minor action");
            }
            return string.Join("/", reasons.ToArray());
        }

        /// <summary>
        /// Runs in two phases: first it waits up to patience seconds of real time for Busy to
        /// clear, then it retries StartAttack every frame for about one second. Success sets dGo;
        /// otherwise dWhy keeps the last reason with stamina and eitr figures.
        /// </summary>
        private static IEnumerator Go(Player p, Character target, bool secondary, float patience = 4f, bool topUp = true)
        {
            dGo = false;
            dWhy = "";
            float t0 = Time.realtimeSinceStartup;
            while (Busy(p).Length > 0 && Time.realtimeSinceStartup - t0 < patience)
            {
                yield return null;
            }
            float t1 = Time.realtimeSinceStartup;
            while (true)
            {
                if (target != null)
                {
                    Look(p, target.transform.position);
                }
                ItemDrop.ItemData weapon = p.GetCurrentWeapon();
                Attack attack = weapon == null ? null : secondary ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
                float staminaCost = 0f;
                float eitrCost = 0f;
                if (attack != null)
                {
                    // Costs are read from a clone with its character and weapon set, so the
                    // weapon's shared attack object is never changed.
                    Attack copy = attack.Clone();
                    copy.m_character = p;
                    copy.m_weapon = weapon;
                    staminaCost = copy.GetAttackStamina();
                    eitrCost = copy.GetAttackEitr();
                }
                if (topUp)
                {
                    p.AddStamina(999f);
                    // Resources are raised to at least twice the cost plus one; a stamina cost of
                    // 20 guarantees 41.
                    if (p.GetStamina() < staminaCost * 2f + 1f)
                    {
                        p.m_stamina = staminaCost * 2f + 1f;
                    }
                    p.AddEitr(999f);
                    if (eitrCost > 0f && p.GetEitr() < eitrCost * 2f + 1f)
                    {
                        p.m_eitr = eitrCost * 2f + 1f;
                    }
                }
                if (p.StartAttack(null, secondary))
                {
                    dGo = true;
                    yield break;
                }
                string busy = Busy(p);
                dWhy = (weapon == null ? "no weapon" : busy.Length > 0 ? busy : "refused")
                    + ", stamina " + F(p.GetStamina(), "0") + "/" + F(p.GetMaxStamina(), "0") + " cost " + F(staminaCost, "0.#")
                    + ", eitr " + F(p.GetEitr(), "0") + "/" + F(p.GetMaxEitr(), "0") + " cost " + F(eitrCost, "0.#");
                // After a second of refusals it gives up, leaving dGo false for Started to report.
                if (Time.realtimeSinceStartup - t1 > 1f)
                {
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Yields one frame first so a just-started attack is visible, waits until it ends or max
        /// seconds pass, then adds 0.15 s.
        /// </summary>
        private static IEnumerator Done(Player p, float max = 4f)
        {
            float t0 = Time.realtimeSinceStartup;
            yield return null;
            while ((p.InAttack() || p.m_currentAttack != null && !p.m_currentAttack.IsDone()) && Time.realtimeSinceStartup - t0 < max)
            {
                yield return null;
            }
            yield return W(0.15f);
        }

        private static string Started()
        {
            if (!dGo)
            {
                return "False (" + dWhy + ")";
            }
            return "True";
        }

        /// <summary>
        /// Builds the hit from the weapon and adds the ammo damage when there is ammo. A spawned
        /// object with no Projectile is destroyed. The finally block resets dFiring even if Setup
        /// throws, so later projectiles are not mistaken for Shoot's own.
        /// </summary>
        private static Projectile Shoot(Player p, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, GameObject prefab, Vector3 from, Vector3 vel)
        {
            if (prefab == null || weapon == null)
            {
                Line("  ! nothing to shoot");
                return null;
            }
            GameObject shot = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(vel.normalized));
            Projectile proj = shot.GetComponent<Projectile>();
            if (proj == null)
            {
                ZNetScene.instance.Destroy(shot);
                Line("  ! " + prefab.name + " has no Projectile");
                return null;
            }
            HitData hit = new HitData
            {
                m_damage = weapon.GetDamage(),
                m_skill = weapon.m_shared.m_skillType,
                m_pushForce = weapon.m_shared.m_attackForce,
                m_hitType = HitData.HitType.PlayerHit,
                m_dodgeable = true,
                m_blockable = true,
                m_backstabBonus = weapon.m_shared.m_backstabBonus
            };
            if (ammo != null)
            {
                hit.m_damage.Add(ammo.GetDamage(), 1);
            }
            hit.SetAttacker(p);
            dFiring = true;
            try
            {
                proj.Setup(p, vel, -1f, hit, weapon, ammo);
            }
            finally
            {
                dFiring = false;
            }
            return proj;
        }

        /// <summary>
        /// Skips destroyed projectiles. Closest tracks the smallest distance to the player while
        /// the projectile is returning, and the stuck time is recorded only the first time the
        /// projectile is seen stuck.
        /// </summary>
        private static void DPoll(Player p)
        {
            foreach (DShot shot in dShots)
            {
                if (shot.P == null)
                {
                    continue;
                }
                ProjMods mods = shot.P.GetComponent<ProjMods>();
                if (mods != null && mods.Returning)
                {
                    shot.Returning = true;
                    shot.Closest = Mathf.Min(shot.Closest, Vector3.Distance(shot.P.transform.position, p.GetCenterPoint()));
                }
                if (!shot.Stuck && ProjectileOps.IsStuck(shot.P))
                {
                    shot.Stuck = true;
                    shot.StuckAt = Time.time;
                }
            }
        }

        /// <summary>
        /// Returns -1 for a missing character so callers can print it without a null check.
        /// </summary>
        private static float Hp(Character c)
        {
            if (c == null)
            {
                return -1f;
            }
            return c.GetHealth();
        }

        private static string F(float v, string f = "0.##")
        {
            return v.ToString(f);
        }

        /// <summary>
        /// Sums every recorded hit on c since dHits was last cleared.
        /// </summary>
        private static float Took(Character c)
        {
            return dHits.Where(h => h.C == c).Sum(h => h.D.GetTotalDamage());
        }

        /// <summary>
        /// Reads the private static "patches" field of AilmentOps; the result is null when that
        /// value is not an IList.
        /// </summary>
        private static IList Pools()
        {
            return Traverse.Create(typeof(AilmentOps)).Field("patches").GetValue() as IList;
        }
    }
}
