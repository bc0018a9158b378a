/*
 * Three bow skills are wired into the game through Harmony patches, and a set of static tallies
 * records what they do. A fresh secondary press with a bow either looses a spore arrow at once or
 * starts a backward leap that fires its shot mid-air. A barrage is reshaped when its attack
 * starts: every burst after the first is flagged through a thread-static field so Projectile.Setup
 * can turn its arrow ethereal, and bursts the attack leaves unfired are finished by a coroutine.
 * Spore and escape arrows carry a component that the landing patch reads to plant pods or apply a
 * chill. Pods are created targets tagged through ZDO keys, and a throttled scan on the local
 * player bursts them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.RangedGroup
{
    // The skills that change the shape of a shot: the second volley, the
    // plants left behind, and the backstep that takes an arrow back with it.
    public static class BowSkills
    {
        /// <summary>
        /// Each tally is raised here as its event happens, and nothing in this class resets them.
        /// </summary>
        public static int BarrageBursts, BarrageEthereal, PodsPlanted, PodBursts,
                          PodHits, Hops, EscapeShots, EscapeChills;
        /// <summary>
        /// LastHop is the leap distance, LastPodDamage is the total damage one pod stores, and
        /// LastBarrageInterval is the clamped number of seconds between bursts.
        /// </summary>
        public static float LastHop, LastPodDamage, LastBarrageInterval;
        public static int LastBarrageCount;

        // Whether the secondary button was down on the last input frame, so a
        // skill starts only on a fresh press.
        static bool held;
        internal static bool TestPress;

        /// <summary>
        /// This is true only while BarrageBurst is inside a later burst's FireProjectileBurst call,
        /// so the Projectile.Setup postfix that runs during that call can see it. The finalizer
        /// clears it even when the burst throws.
        /// </summary>
        [ThreadStatic] static bool etherealBurst;

        /// <summary>
        /// A value of 1 under this key is what separates a pod from any other spore target.
        /// </summary>
        const string PodKey = "pt.rs.pod";
        /// <summary>
        /// Holds the packed damage string written by Pack.
        /// </summary>
        const string PodDamageKey = "pt.rs.pod.d";

        static StatSet S => RangedSkills.S;

        /// <summary>
        /// The barrage keeps a plain clone of the bow's attack and is reshaped later in
        /// Attack.Start. The other two skills get a draw-free shot from Quick, with their speed and
        /// stamina read from the tree.
        /// </summary>
        internal static void Register()
        {
            RangedSkills.Make("tech-barrage", RangedSkills.IsBow, true, (it, own) => own.Clone());
            RangedSkills.Make("tech-spore-arrow", RangedSkills.IsBow, false,
                (it, own) => Quick(it, own, RangedSkills.Val("tech-spore-arrow", "draw"),
                                            RangedSkills.Base("tech-spore-arrow", "stamina")));
            RangedSkills.Make("tech-escape-shot", RangedSkills.IsBow, false,
                (it, own) => Quick(it, own, RangedSkills.Val("tech-escape-shot", "speed"),
                                            RangedSkills.Base("tech-escape-shot", "stamina")));
        }

        // A loose that does not have to be drawn first. Built from the bow's
        // own primary where there is one; only the draw is taken off.
        static Attack Quick(ItemDrop.ItemData bow, Attack own, float speed, float stamina)
        {
            // The clone keeps the changes below off the shared attack definition.
            Attack a = (AltAttacks.OwnPrimary(bow.m_shared) ?? own).Clone();
            a.m_bowDraw = false;
            a.m_drawDurationMin = 0;
            a.m_drawAnimationState = "";
            a.m_attackAnimation = "bow_fire";
            // The speed factor can only slow the arrow, and the velocity never drops below 5. For
            // example, 60 × 0.5 gives 30, while 20 × 0.2 gives 4, which is raised to 5.
            a.m_projectileVel = Mathf.Max(5f, a.m_projectileVel * Mathf.Clamp(speed, 0.2f, 1f));
            a.m_attackStamina = stamina;
            return a;
        }

        // Start an attack, first relaxing a bow that is partly drawn.
        static bool Loose(Player p, bool secondary)
        {
            // A half-drawn bow would otherwise keep its draw time and animation flag into the new
            // attack.
            if (p.m_attackDrawTime > 0)
            {
                p.m_attackDrawTime = 0;
                string st = p.GetCurrentWeapon()?.m_shared?.m_attack?.m_drawAnimationState;
                if (!string.IsNullOrEmpty(st)) p.m_zanim.SetBool(st, false);
            }
            bool go = p.StartAttack(null, secondary);
            // Clearing the timer stops a queued follow-up attack from firing after the skill.
            if (go) p.m_queuedSecondAttackTimer = 0;
            return go;
        }

        // Fires the bursts of a barrage that are still left once the attack
        // itself is done.
        static IEnumerator Rest(Attack a)
        {
            // The method is looked up once. Each pass waits at least 0.04 s, fires one burst and
            // counts it, and the loop stops once every burst has fired.
            var fire = Traverse.Create(a).Method("FireProjectileBurst");
            while (a.m_character != null && a.m_projectileBurstsFired < a.m_projectileBursts)
            {
                yield return new WaitForSeconds(Mathf.Max(0.04f, a.m_burstInterval));
                // If the character is gone or dead, the remaining bursts are dropped.
                if (a.m_character == null || a.m_character.IsDead()) yield break;
                try { fire.GetValue(); }
                catch (Exception e) { Guard.Report("barrage: the line goes on", e); yield break; }
                // The count rises only after firing, so the BarrageBurst prefix sees n ≥ 1 here
                // and the arrow is made ethereal.
                a.m_projectileBurstsFired++;
            }
        }

        // ---- spore arrows -------------------------------------------------

        public static bool IsPod(CreatedTarget c) =>
            c != null && c.Kind == CreatedKind.Spore && c.View != null && c.View.IsValid() &&
            c.View.GetZDO().GetInt(PodKey, 0) == 1;

        /// <summary>
        /// Counts every pod in CreatedTargets, including pods made by other players, because IsPod
        /// does not check the creator.
        /// </summary>
        public static int Pods
        {
            get
            {
                int n = 0;
                foreach (var c in CreatedTargets.All) if (IsPod(c)) n++;
                return n;
            }
        }

        static void Plant(Player p, Vector3 at, HitData hit, ItemDrop.ItemData bow)
        {
            // At least one pod is planted. For example, a "pods" value of 2.6 rounds to 3, and one
            // piece adds one more, giving 4.
            int count = Mathf.Max(1, Mathf.RoundToInt(RangedSkills.Val("tech-spore-arrow", "pods")) +
                                     RangedSkills.PiecesOf("tech-spore-arrow"));
            // The whole hit, not one number: a blend of damage types is kept as
            // it is and scaled together.
            var dmg = hit.m_damage;
            // A negative "pod" value is floored at zero, so a pod never carries negative damage.
            dmg.Modify(Mathf.Max(0, RangedSkills.Val("tech-spore-arrow", "pod")));
            float life = RangedSkills.Seconds("tech-spore-arrow", "life", Subject.Spore);
            float yaw = UnityEngine.Random.Range(0, 360f);
            for (int i = 0; i < count; i++)
            {
                // Pods are spread evenly from a random starting angle. With 4 pods they sit 90°
                // apart, 1.5 m out, and each is dropped to the floor from half a metre up.
                Vector3 dir = Quaternion.Euler(0, yaw + 360f * i / count, 0) * Vector3.forward;
                Vector3 spot = Floor.Under(at + dir * 1.5f + Vector3.up * 0.5f, 1f, 4f);
                CreatedTarget t = CreatedTargets.Create(CreatedKind.Spore, spot, 0, p, null, count);
                // A target that failed to spawn is skipped, so PodsPlanted counts only pods that
                // were actually created.
                if (t == null || t.View == null || !t.View.IsValid()) continue;
                var z = t.View.GetZDO();
                z.Set(PodKey, 1);
                z.Set(PodDamageKey, Pack(dmg));
                z.Set("pt.ct.life", life);
                PodsPlanted++;
            }
            RangedFx.Play(RangedFx.Cue.SporePlant, at + Vector3.up * 0.3f, Vector3.up, 1f, 0f);
            // This records the damage of a single pod, not the total across all of them.
            LastPodDamage = dmg.GetTotalDamage();
        }

        // A round-trip through strings because the ZDO holds no more than that
        // and a pod can outlive the force that made it.
        static string Pack(HitData.DamageTypes d) =>
            string.Join(";", Array.ConvertAll(new[] { d.m_blunt, d.m_slash, d.m_pierce, d.m_fire,
                d.m_frost, d.m_lightning, d.m_poison, d.m_spirit, d.m_damage, d.m_chop, d.m_pickaxe }, F));
        /// <summary>
        /// The round-trip format and the invariant culture keep the string the same on every
        /// machine, whatever its decimal separator.
        /// </summary>
        static string F(float v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// The eleven slots must stay in the same order as in Pack. A missing or unparsable slot
        /// becomes 0, and an empty string yields all zeros.
        /// </summary>
        static HitData.DamageTypes Unpack(string s)
        {
            var d = new HitData.DamageTypes();
            if (string.IsNullOrEmpty(s)) return d;
            string[] parts = s.Split(';');
            float At(int i) => i < parts.Length &&
                float.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0;
            d.m_blunt = At(0); d.m_slash = At(1); d.m_pierce = At(2); d.m_fire = At(3);
            d.m_frost = At(4); d.m_lightning = At(5); d.m_poison = At(6); d.m_spirit = At(7);
            d.m_damage = At(8); d.m_chop = At(9); d.m_pickaxe = At(10);
            return d;
        }

        // A pod of the local player's bursts when a hostile, non-player
        // character comes within its trigger distance.
        static void Scan(Player me)
        {
            // Trigger distance is measured from the pod to the near edge of a character.
            float trigger = RangedSkills.Val("tech-spore-arrow", "trigger");
            // The loop walks a copy because bursting a pod destroys it while the loop is running.
            foreach (var t in new List<CreatedTarget>(CreatedTargets.All))
            {
                // Only pods this client owns and this player created are checked, so a pod bursts
                // on one machine only.
                if (!IsPod(t) || !t.View.IsOwner() || t.Creator != me) continue;
                near.Clear();
                // The search radius is padded by 1.5 to catch large characters. The exact test
                // below then adds each one's radius. For example, with a trigger of 2, a body of
                // radius 1 standing 2.8 away sets the pod off.
                Character.GetCharactersInRange(t.transform.position, trigger + 1.5f, near);
                Character hit = null;
                foreach (var c in near)
                {
                    if (!HitBuilder.Hostile(me, c) || c.IsPlayer()) continue;
                    if ((c.transform.position - t.transform.position).magnitude
                        <= trigger + c.GetRadius()) { hit = c; break; }
                }
                // near is one static list shared by every pod, so it is emptied before and after
                // each use.
                near.Clear();
                if (hit != null) BurstPod(me, t);
            }
        }

        // The damage here is the arrow's, stored on the pod when it was planted.
        static void BurstPod(Player me, CreatedTarget t)
        {
            Vector3 at = t.transform.position;
            // A pod with no stored string unpacks to zero damage.
            HitData.DamageTypes dmg = Unpack(t.View.GetZDO().GetString(PodDamageKey, ""));
            float r = RangedSkills.Radius("tech-spore-arrow", "radius", Subject.Area);
            WaveFx.Area(WaveFx.Cue.SporeBurst, at + Vector3.up * 0.4f, Vector3.up, r);
            PodBursts++;
            foreach (var c in RangedSkills.Enemies(me, at, r))
            {
                // Every enemy gets its own HitData carrying the same damage. The hit cannot be
                // blocked or dodged, has no push, raises no skill and staggers at half strength.
                var hit = new HitData
                {
                    m_damage = dmg, m_point = c.GetCenterPoint(),
                    m_dir = RangedSkills.Flat(c.transform.position - at),
                    m_hitType = HitData.HitType.PlayerHit, m_ranged = true, m_pushForce = 0f,
                    m_skill = Skills.SkillType.Bows, m_skillRaiseAmount = 0f,
                    m_blockable = false, m_dodgeable = false, m_staggerMultiplier = 0.5f
                };
                hit.SetAttacker(me);
                CriticalHits.NoCrit(hit);
                // The scope tags the hit as an area, spore and created-target hit for the handlers
                // it passes through. The finally block pops the tag even if Damage throws.
                var scope = HitContext.Push(HitTag.Area | HitTag.Spore | HitTag.Created);
                try { me.GetSEMan().ModifyAttack(Skills.SkillType.Bows, ref hit); c.Damage(hit); }
                finally { HitContext.Pop(scope); }
                PodHits++;
            }
            // The target is silenced before being destroyed through ZNetScene.
            CreatedTargets.Silence(t);
            ZNetScene.instance?.Destroy(t.gameObject);
        }

        // ---- escape shot --------------------------------------------------

        static IEnumerator Hop(Player p)
        {
            // A second leap is refused while a Motion is still running.
            if (Motion.Active) yield break;
            // The hop value is scaled by the range increase.
            float dist = RangedSkills.Val("tech-escape-shot", "hop") *
                         RangedSkills.IncOf("tech-escape-shot", Stat.RangePct);
            Vector3 away = -RangedSkills.Flat(p.GetLookDir());
            // The horizontal speed is chosen so the flight covers dist in 0.55 s. For example, a
            // dist of 5.5 gives 10 m/s backward, plus 4.4 upward.
            Motion.Launch(p, away * (dist / 0.55f) + Vector3.up * 4.4f, 0.55f);
            p.m_zanim.SetTrigger("jump");
            Hops++;
            LastHop = dist;
            RangedFx.Play(RangedFx.Cue.EscapeTakeoff, p.transform.position + Vector3.up * 0.2f, away);
            yield return new WaitForSeconds(0.25f);   // let the leap clear the floor
            if (p == null || p.IsDead()) yield break;
            // Fires the secondary attack in the air; if it is refused, only a log line is written.
            if (!Loose(p, true))
                Plugin.Log?.LogInfo("[EscapeShot] the shot refused at the apex (in attack " + p.InAttack() + ")");
            // Wait for the landing, at most a second and a half.
            float t0 = Time.time;
            while (Time.time - t0 < 1.5f && (Time.time - t0 <= 0.3f || !p.IsOnGround())) yield return null;
            if (p != null && !p.IsDead())
                RangedFx.Play(RangedFx.Cue.EscapeLand, p.transform.position, Vector3.up, 0.8f, 0f);
        }

        /// <summary>
        /// The chill equals the arrow's launch-time total damage times the "chill" fraction. For
        /// example, 40 × 0.5 gives 20. Build is 0 when there is no stat set, and a zero amount
        /// applies nothing.
        /// </summary>
        static void Chill(Player p, Character c, HitData hit, Vector3 at)
        {
            float frac = Mathf.Max(0, RangedSkills.Val("tech-escape-shot", "chill"));
            float build = S?.Get(Stat.AilmentBuildPct,
                                 RangedSkills.Scope("tech-escape-shot", Subject.Chill)) ?? 0;
            float amount = hit.GetTotalDamage() * frac;
            if (amount <= 0) return;
            AilmentGauges.Put(c, AilmentGauges.Kind.Chill, amount, build, p);
            EscapeChills++;
            RangedFx.Play(RangedFx.Cue.EscapeHit, at, Vector3.up);
        }

        /// <summary>
        /// Marks attacks whose remaining bursts were handed to Rest, so the hand-off happens once
        /// per attack. The table is weak, so an entry lapses with its attack.
        /// </summary>
        static readonly ConditionalWeakTable<Attack, object> lineGoesOn = new ConditionalWeakTable<Attack, object>();
        static readonly List<Character> near = new List<Character>();

        // ---- the variants' wiring ------------------------------------------

        // A fresh press of the secondary button with a bow starts the skill
        // on the weapon: the spore arrow is loosed at once, the escape shot
        // leaps first.
        [HarmonyPatch(typeof(Player), nameof(Player.PlayerAttackInput))]
        static class BowAlt
        {
            static void Postfix(Player __instance)
            {
                if (!RangedSkills.Local(__instance)) return;
                // held is updated before any other check, so a press that is ignored still counts
                // as down, and holding the button never starts a second skill.
                bool down = __instance.m_secondaryAttack || __instance.m_secondaryAttackHold;
                bool fresh = down && !held;
                held = down;
                if (!fresh || __instance.InPlaceMode()) return;
                var bow = __instance.GetCurrentWeapon();
                if (!RangedSkills.IsBow(bow)) return;
                string id = RangedSkills.OnWeapon(bow, true);
                if (id == null) return;
                // The skill is also refused while the player is attacking, dodging, blocking,
                // swimming or staggered.
                if (__instance.InAttack() || __instance.InDodge() || __instance.IsBlocking() ||
                    __instance.IsSwimming() || __instance.IsStaggering()) return;

                // The spore arrow is the secondary attack fired at once, while the escape shot
                // fires from inside the Hop coroutine.
                if (id == "tech-spore-arrow") { Loose(__instance, true); return; }
                if (id == "tech-escape-shot") __instance.StartCoroutine(Hop(__instance));
            }
        }

        // Barrage: the arrow count and the interval are taken from the tree,
        // and extra projectiles of the attack become extra bursts.
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        static class BarrageStart
        {
            /// <summary>
            /// Low priority runs this after other Start postfixes, so their extra projectiles are
            /// counted.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Attack __instance, Humanoid character, bool __result)
            {
                if (!__result || !RangedSkills.Local(character) ||
                    !RangedSkills.Is(__instance, "tech-barrage")) return;
                // Extra projectiles become extra bursts. For example, 3 arrows on an attack with 3
                // projectiles gives 3 + 2 = 5 bursts of one arrow each.
                int count = Mathf.Max(1, Mathf.RoundToInt(RangedSkills.Val("tech-barrage", "arrows"))) +
                            Mathf.Max(0, __instance.m_projectiles - 1);
                // One per burst; the spread of a burst's pellets is taken away,
                // since a barrage is depth rather than width.
                __instance.m_projectiles = 1;
                __instance.m_projectileBursts = count;
                __instance.m_burstInterval = Mathf.Max(0.04f, RangedSkills.Val("tech-barrage", "interval"));
                LastBarrageCount = count;
                LastBarrageInterval = __instance.m_burstInterval;
            }
        }

        // Once the attack is done with bursts still to fire, the rest of the
        // volley is walked from here, once per attack.
        [HarmonyPatch(typeof(Attack), nameof(Attack.Update))]
        static class BarrageLine
        {
            static void Postfix(Attack __instance)
            {
                if (__instance == null || !__instance.IsDone() ||
                    !RangedSkills.Local(__instance.m_character) ||
                    !RangedSkills.Is(__instance, "tech-barrage")) return;
                // The coroutine takes over only after the game has fired at least one burst, while
                // some remain, and only once per attack.
                if (__instance.m_projectileBurstsFired <= 0 ||
                    __instance.m_projectileBurstsFired >= __instance.m_projectileBursts ||
                    lineGoesOn.TryGetValue(__instance, out _)) return;
                lineGoesOn.Add(__instance, null);
                __instance.m_character.StartCoroutine(Rest(__instance));
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
        static class BarrageBurst
        {
            /// <summary>
            /// Running first sets the flag before any other prefix on the burst.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(Attack __instance, out bool __state)
            {
                __state = false;
                if (!RangedSkills.Local(__instance.m_character) ||
                    !RangedSkills.Is(__instance, "tech-barrage")) return;
                int n = __instance.m_projectileBurstsFired;
                BarrageBursts++;
                // The first burst keeps the game's own arrow and draws no cue.
                if (n == 0) return;     // the first volley is the game's own
                etherealBurst = __state = true;
                // In a barrage of four or more, the second burst plays the beat cue; every other
                // later burst plays the release cue.
                RangedFx.Play(n == 1 && __instance.m_projectileBursts >= 4
                    ? RangedFx.Cue.BarrageSnap : RangedFx.Cue.BarrageVolley,
                    RangedSkills.Muzzle(__instance.m_character), __instance.m_character.GetLookDir());
            }
            static void Finalizer(bool __state)
            {
                if (__state) etherealBurst = false;
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        static class BarrageArrow
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Projectile __instance, Character owner, HitData hitData)
            {
                // Only projectiles created inside a flagged burst are changed, and continuation
                // projectiles are left alone.
                if (!etherealBurst || !RangedSkills.Local(owner) ||
                    ProjMods.IsContinuation(__instance)) return;
                if (Ethereal.Make(__instance, hitData)) BarrageEthereal++;
                RangedLook.Mark(__instance, RangedLook.Kind.BarrageArrow);
            }
        }

        // Carried by a spore arrow: the hit it was loosed with, and whether it
        // has planted its pods yet.
        sealed class SporeShot : MonoBehaviour
        {
            /// <summary>
            /// Planted ensures one arrow plants its pods only once, even if OnHit runs again.
            /// </summary>
            public HitData Hit;
            public bool Planted;
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        static class MarkShots
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Projectile __instance, Character owner, HitData hitData)
            {
                if (!RangedSkills.Local(owner) || ProjMods.IsContinuation(__instance) ||
                    hitData == null) return;
                // Which skill made the shot is read from the owner's current attack when the
                // projectile is set up.
                string id = RangedSkills.IdOf((owner as Humanoid)?.m_currentAttack);
                if (id == "tech-spore-arrow")
                {
                    // A clone is stored, so later changes to hitData do not alter what the pods
                    // inherit.
                    __instance.gameObject.AddComponent<SporeShot>().Hit = hitData.Clone();
                    RangedLook.Mark(__instance, RangedLook.Kind.SporeTrail);
                }
                else if (id == "tech-escape-shot")
                {
                    // Backstep, take the arrow with it: the shot that lands
                    // chills as well as it hits.
                    __instance.gameObject.AddComponent<EscapeArrow>().Hit = hitData.Clone();
                    RangedLook.Mark(__instance, RangedLook.Kind.EscapeFrost);
                    EscapeShots++;
                }
            }
        }

        // Spore arrows plant their pods where they land; escape arrows chill
        // the hostile character they hit.
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        static class Landing
        {
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, bool __runOriginal)
            {
                // Hits on water, skipped originals and other players' arrows are ignored.
                if (!__runOriginal || water || !RangedSkills.Local(__instance.m_owner)) return;
                var ss = __instance.GetComponent<SporeShot>();
                // Pods are planted only where the arrow actually struck.
                if (ss != null && !ss.Planted && __instance.m_didHit)
                {
                    ss.Planted = true;
                    Plant((Player)(object)__instance.m_owner, hitPoint, ss.Hit, __instance.m_weapon);
                }
                var ea = __instance.GetComponent<EscapeArrow>();
                if (ea != null && collider != null)
                {
                    // The chill applies only to a Character on the struck object that is hostile
                    // to the shooter.
                    GameObject o = Projectile.FindHitObject(collider);
                    if (o != null && o.TryGetComponent(out Character c) &&
                        HitBuilder.Hostile(__instance.m_owner, c)) Chill((Player)(object)__instance.m_owner, c, ea.Hit, hitPoint);
                }
            }
        }

        // Pods are left to the scan below rather than to the spore tick.
        [HarmonyPatch(typeof(Spores), nameof(Spores.Tick))]
        static class NoPresence
        {
            /// <summary>
            /// Returning false skips the spore tick for pods only, which leaves their bursting
            /// entirely to Scan.
            /// </summary>
            static bool Prefix(CreatedTarget c) => !IsPod(c);
        }

        static float nextScan;

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class PodWatch
        {
            static void Postfix(Player __instance)
            {
                if (!RangedSkills.Local(__instance) || Time.time < nextScan) return;
                // Scans at most once every 0.15 s, about seven times a second.
                nextScan = Time.time + 0.15f;
                // A failing scan is reported and does not break Player.Update.
                try { Scan(__instance); }
                catch (Exception e) { Guard.Report("spore arrow: pods", e); }
            }
        }
        /// <summary>
        /// Hit is the launch-time hit that Chill scales from.
        /// </summary>
        sealed class EscapeArrow : MonoBehaviour
        {
            public HitData Hit;
            public bool Chilled;
        }
    }
}
