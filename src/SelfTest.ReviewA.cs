/*
 * Test helpers for a scripted self-test in an arena. Harmony patch bodies (the `Ra*`, `Rb*`, probe
 * and prefix methods) write what they observe into shared static fields such as raHits,
 * raStaggers, raProbe, raBefore and rbFired. Small helpers spawn, freeze, place, aim and hurt
 * creatures so scenarios can read those fields afterwards. ReviewA installs its patches first,
 * runs three scenario coroutines with a reset between each, then removes the patches and clears
 * the records before writing the collected text to a file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Null entries are skipped. A projectile with a valid network view is removed through the
        /// network scene, and anything else is destroyed as a plain Unity object.
        /// </summary>
        private static void R22Kill(IEnumerable<Projectile> list)
        {
            foreach (Projectile shot in list)
            {
                if (shot != null)
                {
                    ZNetView view = shot.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        // Ownership is claimed before the network destroy so the local peer acts
                        // as the owner of the object it removes.
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(shot.gameObject);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(shot.gameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Fire damage is added only for hits landing on blastOn. blastFire keeps growing across
        /// hits until something else resets it.
        /// </summary>
        private static void BlastProbe(Character __instance, HitData hit)
        {
            if (blastOn != null && __instance == blastOn && hit != null)
            {
                blastFire += hit.m_damage.m_fire;
            }
        }

        /// <summary>
        /// A Harmony prefix. While fakeHover is null the original runs unchanged. Otherwise
        /// returning false skips the original and hands back fakeHover as its result.
        /// </summary>
        private static bool HoverPrefix(ref GameObject __result)
        {
            if (fakeHover == null)
            {
                return true;
            }
            __result = fakeHover;
            return false;
        }

        /// <summary>
        /// The exception fires only while t1630Throw is set, and only for the local player, so
        /// other players pass through untouched.
        /// </summary>
        private static void T1630Throw(Player __instance)
        {
            if (t1630Throw && __instance == Player.m_localPlayer)
            {
                throw new InvalidOperationException("selftest t1630: a broken step before UpdateTeleport");
            }
        }

        /// <summary>
        /// Each call adds the offset again instead of setting a fixed position, so repeated calls
        /// move the bar further up.
        /// </summary>
        private static void T1630Lift(Hud __instance)
        {
            if (t1630Lift != 0f && __instance.m_eitrBarRoot != null)
            {
                __instance.m_eitrBarRoot.position += Vector3.up * t1630Lift;
            }
        }

        /// <summary>
        /// A postfix on Character.Damage. It keeps only hits the local player deals to some other
        /// character. Because it runs after the original, it reads the hit's fields as Damage left
        /// them.
        /// </summary>
        private static void RaRecord(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || hit.GetAttacker() != Player.m_localPlayer || __instance == Player.m_localPlayer)
            {
                return;
            }
            raHits.Add(new RaHit
            {
                C = __instance,
                Tags = CriticalHits.TagsOf(hit),
                Total = hit.GetTotalDamage(),
                Slash = hit.m_damage.m_slash,
                Poison = hit.m_damage.m_poison,
                Frost = hit.m_damage.m_frost,
                Stagger = hit.m_staggerMultiplier,
                T = Time.time,
                Skill = hit.m_skill
            });
        }

        private static void RaStagger(Character __instance)
        {
            if (__instance == null)
            {
                return;
            }
            // TryGetValue leaves count at 0 for an unseen character, so the first stagger stores
            // 1.
            raStaggers.TryGetValue(__instance, out int count);
            raStaggers[__instance] = count + 1;
        }

        /// <summary>
        /// A postfix on DoAreaAttack, for the local player only. It counts area attacks and
        /// describes the slam centre relative to the player's facing. For example, a centre 2 m
        /// straight ahead of a player facing world +z gives "centre 2.0 ahead/0.0 right/0.0 up".
        /// </summary>
        private static void RaArea(Attack __instance)
        {
            if (__instance == null || __instance.m_character != Player.m_localPlayer)
            {
                return;
            }
            raRay = __instance.m_attackRayWidth;
            raAreas++;
            Transform self = __instance.m_character.transform;
            raCentre = Slams.SlamPoint(__instance);
            Vector3 offset = raCentre - self.position;
            // Counts colliders on the listed layers within the ray width of the centre. The "/128"
            // in the text below is fixed text, not a computed value.
            int colliders = Physics.OverlapSphere(raCentre, __instance.m_attackRayWidth, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle")).Length;
            List<string> near = new List<string>();
            foreach (Character other in Character.GetAllCharacters())
            {
                // The filter uses transform position with 3 m of slack, but the reported distance
                // uses the centre point, so a listed value can differ from the distance that
                // admitted the creature.
                if (other != null && other != __instance.m_character && Vector3.Distance(other.transform.position, raCentre) < __instance.m_attackRayWidth + 3f)
                {
                    near.Add(Vector3.Distance(other.GetCenterPoint(), raCentre).ToString("0.0"));
                }
            }
            raProbe = "centre " + Vector3.Dot(offset, self.forward).ToString("0.0") + " ahead/" + Vector3.Dot(offset, self.right).ToString("0.0") + " right/" + offset.y.ToString("0.0") + " up, r " + __instance.m_attackRayWidth.ToString("0.0") + "+" + __instance.m_attackRayWidthCharExtra.ToString("0.0") + ", colliders " + colliders + "/128, creatures at [" + string.Join(" ", near.ToArray()) + "] m";
        }

        /// <summary>
        /// A prefix registered at priority 800. It records the state before the area attack runs:
        /// ray width, plus each created target's kind and distance from the slam point. Targets not
        /// owned by the local player are tagged with their owner id.
        /// </summary>
        private static void RaAreaPre(Attack __instance)
        {
            if (__instance == null || __instance.m_character != Player.m_localPlayer)
            {
                return;
            }
            Vector3 at = Slams.SlamPoint(__instance);
            long me = Player.m_localPlayer.GetPlayerID();
            string[] created = CreatedTargets.All
                .Where(c => c != null)
                .Select(c => c.Kind + " " + Vector3.Distance(c.transform.position, at).ToString("0.0") + " m" + (c.Owner == me ? "" : " (owner " + c.Owner + ")"))
                .ToArray();
            raBefore = "r " + __instance.m_attackRayWidth.ToString("0.0") + ", created [" + string.Join(AgComma, created) + "]";
        }

        /// <summary>
        /// Calms the creatures and turns off their monster AI so they stay put. Unlike Still, it
        /// leaves their health alone.
        /// </summary>
        private static void RaHold(List<Character> list)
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
        /// Moves the player first, then sets both the transform rotation and the look direction, so
        /// body and aim agree on fwd.
        /// </summary>
        private static void RaAim(Player p, Vector3 at0, Vector3 fwd)
        {
            Move(p, at0);
            p.transform.rotation = Quaternion.LookRotation(fwd);
            p.SetLookDir(fwd, 0f);
        }

        /// <summary>
        /// Flattens the facing onto the ground plane. A near-vertical facing (horizontal length
        /// under 0.01) falls back to world forward instead of normalising a tiny vector.
        /// </summary>
        private static Vector3 RaFwd(Player p)
        {
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            if (!(fwd.sqrMagnitude < 0.0001f))
            {
                return fwd.normalized;
            }
            return Vector3.forward;
        }

        private static Vector3 RaGround(Vector3 at)
        {
            // Floor.Under returning the same point is treated as "nothing found". In that case the
            // zone's solid height is tried, and failing that the point comes back unchanged.
            Vector3 under = Floor.Under(at, 2f, SweepRadius);
            if (under != at)
            {
                return under;
            }
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float height, 1000))
            {
                at.y = height;
            }
            return at;
        }

        /// <summary>
        /// Spawns a creature on the ground. A missing prefab is logged and yields null. An hp of
        /// zero or less keeps the prefab's own health, otherwise both maximum and current health
        /// are set to hp.
        /// </summary>
        private static Character RaMob(string prefab, Vector3 at, float hp = 100000f)
        {
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            if (source == null)
            {
                Line("  ! no prefab " + prefab);
                return null;
            }
            Character mob = UnityEngine.Object.Instantiate(source, RaGround(at), Quaternion.identity).GetComponent<Character>();
            if (mob != null && hp > 0f)
            {
                mob.SetMaxHealth(hp);
                mob.SetHealth(hp);
            }
            return mob;
        }

        private static void RaClearCreated()
        {
            // Walks a copy of the list, so the loop stays valid even if fading removes entries
            // from CreatedTargets.All.
            foreach (CreatedTarget target in CreatedTargets.All.ToList())
            {
                if (target != null)
                {
                    CreatedTargets.Fade(target, false);
                }
            }
        }

        private static int RaCount(CreatedKind k)
        {
            return CreatedTargets.All.Count(c => c != null && c.Kind == k);
        }

        /// <summary>
        /// Builds a blunt-only player hit aimed straight down at the destructible's own position,
        /// with tool tier 100 unless given.
        /// </summary>
        private static void RaHitAt(Player p, Destructible d, float blunt, Skills.SkillType skill = Skills.SkillType.None, short tier = 100)
        {
            HitData hit = new HitData
            {
                m_point = d.transform.position,
                m_dir = Vector3.down,
                m_toolTier = tier,
                m_skill = skill,
                m_hitType = HitData.HitType.PlayerHit
            };
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(p);
            d.Damage(hit);
        }

        private static void RaHurt(Player p, Character c, HitData.DamageTypes dmg)
        {
            if (c == null)
            {
                return;
            }
            Vector3 dir = c.transform.position - p.transform.position;
            dir.y = 0f;
            // The flattened direction from player to target falls back to world forward when the
            // two stand on the same spot.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            HitData hit = new HitData
            {
                m_point = c.GetCenterPoint() - dir * c.GetRadius(),
                m_dir = dir,
                m_hitType = HitData.HitType.PlayerHit,
                m_damage = dmg
            };
            hit.SetAttacker(p);
            c.Damage(hit);
        }

        /// <summary>
        /// Clearing the current attack and topping up stamina and eitr removes those as reasons for
        /// the attack not to start. The return value is StartAttack's own result.
        /// </summary>
        private static bool RaSwing(Player p, bool secondary)
        {
            p.m_currentAttack = null;
            p.AddStamina(999f);
            p.AddEitr(999f);
            return p.StartAttack(null, secondary);
        }

        /// <summary>
        /// The smaller of two values: base maximum health times Ailments.Full times 1.4, or current
        /// health times LumShare.
        /// </summary>
        private static float RaFreezing(Character c)
        {
            return Mathf.Min(EnemyDifficulty.BaseMaxHealth(c) * Ailments.Full * 1.4f, c.GetHealth() * LumShare);
        }

        /// <summary>
        /// A null character (including a destroyed Unity object) reads "gone", a dead one "dead",
        /// and otherwise health rounded to a whole number.
        /// </summary>
        private static string RaHp(Character c)
        {
            if (c != null)
            {
                if (!c.IsDead())
                {
                    return c.GetHealth().ToString("0");
                }
                return "dead";
            }
            return "gone";
        }

        private static IEnumerator ReviewA(Player p)
        {
            if (nt == null)
            {
                nt = new StringBuilder();
            }
            if (string.IsNullOrEmpty(ntBase))
            {
                // With Out empty the report lands in the config folder. For example, ntBase ends
                // in "pov-review-a" and the file written below ends in
                // "pov-review-a-review-a.txt".
                ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-review-a") : Out;
            }
            p.SetGodMode(true);
            ErrStart();
            // All three patches share this id, so UnpatchSelf in the finally block removes exactly
            // these.
            Harmony h = new Harmony("pov.selftest.reviewa");
            h.Patch(AccessTools.Method(typeof(Character), "Damage"), postfix: new HarmonyMethod(typeof(SelfTest), nameof(RaRecord)));
            h.Patch(AccessTools.Method(typeof(Character), "Stagger", new[] { typeof(Vector3) }), postfix: new HarmonyMethod(typeof(SelfTest), nameof(RaStagger)));
            h.Patch(AccessTools.Method(typeof(Attack), "DoAreaAttack"), prefix: new HarmonyMethod(typeof(SelfTest), nameof(RaAreaPre)) { priority = 800 }, postfix: new HarmonyMethod(typeof(SelfTest), nameof(RaArea)));
            try
            {
                yield return ToArena(p);
                yield return Safe("t922 Strikes", RaStrikes(p));
                // Between scenarios, rows are emptied, the arena is cleared, half a real-time
                // second passes and the player is moved to the arena again, so each scenario
                // starts from the same state.
                Rows(Array.Empty<Mod>());
                Clear(p);
                yield return new WaitForSecondsRealtime(0.5f);
                yield return ToArena(p);
                yield return Safe("t921 Slams", RaSlams(p));
                Rows(Array.Empty<Mod>());
                Clear(p);
                // Created targets left by the slams are faded out so the spores/crystals/shards
                // scenario starts with none.
                RaClearCreated();
                yield return new WaitForSecondsRealtime(0.5f);
                yield return ToArena(p);
                yield return Safe("t923 Spores / ice crystals / armour shards", RaCreated(p));
            }
            finally
            {
                // Runs when the try block exits, including by exception, so the patches and
                // recorded hits and staggers do not outlive this run.
                h.UnpatchSelf();
                Rows(Array.Empty<Mod>());
                RaClearCreated();
                raHits.Clear();
                raStaggers.Clear();
            }
            Line("  errors: " + ErrStop());
            // A failed write is silently ignored. The error count line above is still produced.
            try
            {
                File.WriteAllText(ntBase + "-review-a.txt", nt.ToString());
            }
            catch
            {
            }
        }

        private static void RbFire(Trigger t)
        {
            // Counts each firing of a trigger. Fired reads these counts back, with 0 for a trigger
            // never seen.
            rbFired[t] = (rbFired.TryGetValue(t, out int count) ? count : 0) + 1;
        }

        private static void RbStagger(Character __instance)
        {
            if (__instance != null)
            {
                rbStaggered.Add(__instance);
            }
        }

        /// <summary>
        /// A postfix on a float roll. Every call counts as a roll, and any positive result counts
        /// as a glance.
        /// </summary>
        private static void RbRoll(float __result)
        {
            rbRolls++;
            if (__result > 0f)
            {
                rbGlances++;
            }
        }

        /// <summary>
        /// Only successful evasions are counted, and their time is kept in rbLastEvade.
        /// </summary>
        private static void RbEvade(bool __result)
        {
            if (__result)
            {
                rbEvades++;
                rbLastEvade = Time.time;
            }
        }

        /// <summary>
        /// Active only while rbIntercept is set and the instance is exactly rbSpy. It then records
        /// the index, reports success and skips the original. Every other Progress runs normally.
        /// </summary>
        private static bool RbChoose(Progress __instance, int index, ref bool __result)
        {
            if (!rbIntercept || rbSpy == null || !ReferenceEquals(__instance, rbSpy))
            {
                return true;
            }
            rbSpyChose.Add(index);
            __result = true;
            return false;
        }

        /// <summary>
        /// Returning false skips the original after-change handling for rbSpy only.
        /// </summary>
        private static bool RbAfterChange(Progress __instance)
        {
            return rbSpy == null || !ReferenceEquals(__instance, rbSpy);
        }

        /// <summary>
        /// Forces a true result for rbSpy and skips the original check. Other instances are
        /// unaffected.
        /// </summary>
        private static bool RbCanAllocate(Progress __instance, ref bool __result)
        {
            if (rbSpy == null || !ReferenceEquals(__instance, rbSpy))
            {
                return true;
            }
            __result = true;
            return false;
        }

        private static int Fired(Trigger t)
        {
            if (!rbFired.TryGetValue(t, out int count))
            {
                return 0;
            }
            return count;
        }

        private static Mod[] Quiet(params Mod[] more)
        {
            // Every returned array starts with these two mods: -5 flat glancing chance and -1 with
            // the true flag on evasion rating percent. The caller's mods follow.
            List<Mod> mods = new List<Mod> { new Mod(Stat.GlancingChance, -5f, false), new Mod(Stat.EvasionRatingPct, -1f, true) };
            mods.AddRange(more);
            return mods.ToArray();
        }

        /// <summary>
        /// Builds the same -1, true form used for evasion in Quiet, for any stat.
        /// </summary>
        private static Mod Off(Stat s)
        {
            return new Mod(s, -1f, true);
        }

        /// <summary>
        /// Overs is set only when subjects are passed, so with none it keeps its default. The
        /// single gate ties the mod to trigger t with 0 and Subject.None.
        /// </summary>
        private static Mod OnEvent(Stat s, float v, Trigger t, params Subject[] over)
        {
            Mod mod = new Mod(s, v, false);
            if (over.Length != 0)
            {
                mod.Overs = over;
            }
            mod.Gates = new Gate[] { Gate.On(t, 0f, Subject.None) };
            return mod;
        }

        private static Vector3 Fwd(Player p)
        {
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            // Same flattening as RaFwd but with a looser cut-off: a horizontal length under 0.1
            // falls back to world forward.
            if (!(fwd.sqrMagnitude < 0.01f))
            {
                return fwd.normalized;
            }
            return Vector3.forward;
        }

        private static Vector3 Right(Player p)
        {
            // In Unity's coordinates, up crossed with forward points right. For example, forward
            // (0,0,1) gives (1,0,0).
            return Vector3.Cross(Vector3.up, Fwd(p));
        }

        /// <summary>
        /// Unlike RaMob, this neither snaps positions to the ground nor checks the prefab.
        /// Instances without a Character are left out of the returned list.
        /// </summary>
        private static List<Character> Spawn(string prefab, params Vector3[] at)
        {
            List<Character> spawned = new List<Character>();
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            foreach (Vector3 pos in at)
            {
                Character c = UnityEngine.Object.Instantiate(source, pos, Quaternion.identity).GetComponent<Character>();
                if (c != null)
                {
                    spawned.Add(c);
                }
            }
            return spawned;
        }

        /// <summary>
        /// Calms the creatures, gives each 5000 maximum and current health, and disables monster
        /// AI, so they survive many test hits without moving.
        /// </summary>
        private static void Still(List<Character> list)
        {
            Calm(list);
            foreach (Character c in list)
            {
                if (c != null)
                {
                    c.SetMaxHealth(5000f);
                    c.SetHealth(5000f);
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    if (ai != null)
                    {
                        ai.enabled = false;
                    }
                }
            }
        }

        private static void Put(Character c, Vector3 at, Player p)
        {
            if (c == null)
            {
                return;
            }
            c.transform.position = at;
            Rigidbody body = c.GetComponent<Rigidbody>();
            if (body != null)
            {
                // The rigidbody is moved and its velocity zeroed as well, so physics does not
                // carry the creature away from the new spot.
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
            Vector3 toPlayer = p.transform.position - at;
            toPlayer.y = 0f;
            // The creature turns to face the player unless the two are within 0.1 m horizontally,
            // where no direction can be taken.
            if (toPlayer.sqrMagnitude > 0.01f)
            {
                c.transform.rotation = Quaternion.LookRotation(toPlayer);
            }
        }

        /// <summary>
        /// Turns the player toward c through rotation, the m_lookDir field and SetLookDir. It does
        /// nothing when c is null or the two are within 0.1 m horizontally.
        /// </summary>
        private static void Look(Player p, Character c)
        {
            if (c == null)
            {
                return;
            }
            Vector3 dir = c.transform.position - p.transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                return;
            }
            dir.Normalize();
            p.transform.rotation = Quaternion.LookRotation(dir);
            p.m_lookDir = dir;
            p.SetLookDir(dir, 0f);
        }

        /// <summary>
        /// Builds a dodgeable enemy blunt hit from `from` on the player's centre. When the two
        /// overlap, the direction falls back to the reverse of the player's facing.
        /// </summary>
        private static HitData Blow(Player p, Character from, float blunt, bool blockable)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hit.m_point = p.GetCenterPoint();
            Vector3 dir = p.transform.position - from.transform.position;
            dir.y = 0f;
            hit.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : -Fwd(p);
            hit.m_blockable = blockable;
            hit.m_dodgeable = true;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.SetAttacker(from);
            return hit;
        }

        /// <summary>
        /// guard 0 takes the blow unguarded. guard 1 blocks with a 1 s block timer. guard 2 blocks
        /// with a 0.05 s block timer. The blow is blockable only when guarding.
        /// </summary>
        private static void Take(Player p, Character from, float blunt, int guard)
        {
            Look(p, from);
            if (guard > 0)
            {
                p.m_blocking = true;
                p.m_blockTimer = guard == 2 ? 0.05f : 1f;
            }
            try
            {
                p.Damage(Blow(p, from, blunt, guard > 0));
            }
            finally
            {
                // Blocking is switched off in finally, so a throwing Damage call cannot leave the
                // player stuck blocking.
                p.m_blocking = false;
            }
        }
    }
}
