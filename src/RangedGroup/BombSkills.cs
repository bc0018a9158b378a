/*
 * Registers three bomb skills and hooks the game's projectile, blast, player and attack code to
 * give them their effects. A cluster charge that lands on ground splits into fanned bomblets
 * carrying a share of its hit. A flash charge deals no damage and, on landing, sends a daze to
 * nearby non-boss enemies. A cooked fuse becomes a held draw: Hold tracks it each frame and blows
 * it up in hand past the cap, CookRelease records its length, and MarkBombs reads and clears that
 * length to add damage. During a hit, thread-static flags tell the Aoe.Setup patch how large the
 * blast and its effects are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;
namespace PassiveTree.RangedGroup
{
    public static class BombSkills
    {
        /// <summary>
        /// Arc holds the cluster charge id and Smoke the cooked fuse id; each is compared against
        /// the skill id of the attack that threw a projectile.
        /// </summary>
        const string Arc = "tech-cluster-charge", Smoke = "tech-cooked-fuse", Flash = "tech-flash-powder";
        public const string FlashPrefab = "PT_FlashCharge";
        /// <summary>
        /// Counters that only ever increase, plus Last* readouts of the most recent flash and
        /// cooked throw, kept for outside readers.
        /// </summary>
        public static int Splits, Bomblets, BombletBlasts, Flashes, Dazed, Cooks, CookedThrows, HandBlasts;
        public static Vector3 LastFlashAt;
        public static float LastCookBonus, LastCookHeld, LastFlashRadius;
        /// <summary>
        /// cookHeld carries the hold time from CookRelease to MarkBombs and is zeroed once read;
        /// cookShown is the Time.time of the last status refresh, throttling it to every 0.2 s.
        /// </summary>
        static float cookHeld, cookShown;
        static StatSet S { get { return RangedSkills.S; } }

        internal static void Register()
        {
            // The cluster charge keeps the bomb's own attack unchanged; its split comes from the
            // OnHit patches below.
            RangedSkills.Make(Arc, RangedSkills.IsBomb, true, (it, own) => own.Clone(), 1f);
            RangedSkills.Make(Flash, RangedSkills.IsBomb, false, FlashAttack, 1.3f);
            RangedSkills.Make(Smoke, RangedSkills.IsBomb, true, CookedAttack, 1f);
        }

        /// <summary>
        /// Spawns bomblets at the landing point from the parent bomb's prefab, each with a cloned,
        /// scaled copy of its hit. Headings spread evenly from a random start with ±15° jitter: 4
        /// pieces from 30° aim near 30°, 120°, 210° and 300°. Horizontal speed is scatter ×
        /// 0.8–1.2, plus 5 upward.
        /// </summary>
        static void Scatter(Player p, Projectile bomb, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(bomb.gameObject));
            if (prefab == null) return;
            // At least one bomblet, even if the value plus extra pieces rounds to zero or less.
            int pieces = Mathf.Max(1, Mathf.RoundToInt(RangedSkills.Val(Arc, "bomblets")) + RangedSkills.PiecesOf(Arc));
            GemDef gem = GemCatalog.Find(Arc);
            // The share is divided by the gem's weapon-damage factor, floored at 0.05 so a zero
            // factor cannot divide by zero; a share of 0.3 with a factor of 1.5 scales each
            // bomblet to 0.2 of the parent hit. A missing gem divides by 1.
            float share = Mathf.Max(0f, RangedSkills.Val(Arc, "share")) / Mathf.Max(0.05f, gem != null ? gem.WeaponDamage : 1f);
            float scatter = Mathf.Max(1f, RangedSkills.Val(Arc, "scatter"));
            HitData orig = bomb.m_originalHitData;
            // Without the parent's hit data there is nothing to clone, and no split is counted.
            if (orig == null) return;
            Splits++;
            RangedFx.Play(RangedFx.Cue.ClusterSplit, at + Vector3.up * 0.3f, Vector3.up);
            float start = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < pieces; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, start + 360f * i / pieces + UnityEngine.Random.Range(-15f, 15f), 0f) * Vector3.forward;
                Vector3 vel = dir * (scatter * UnityEngine.Random.Range(0.8f, 1.2f)) + Vector3.up * 5f;
                HitData data = orig.Clone();
                CriticalHits.CopyBudget(orig, data);
                data.m_damage.Modify(share);
                // Bomblets raise no skill, so one throw does not train it once per piece.
                data.m_skillRaiseAmount = 0f;
                Projectile proj = RangedSkills.Launch(prefab, p, at + Vector3.up * 0.4f + dir * 0.3f, vel, data,
                    bomb.m_weapon, null, bomb.m_hitNoise, RangedLook.Kind.Bomblet);
                // A failed launch just yields fewer bomblets; Bomblets counts only launched ones.
                if (proj == null) continue;
                ProjectileAdrenaline.Suppress(proj);
                // The projectile's own damage is set to the scaled figure as well as its hit data.
                proj.m_damage = data.m_damage;
                // This marker is what BombletTouch looks for to shrink the blast; bomblets get no
                // ClusterBomb, so they never split again.
                proj.gameObject.AddComponent<Bomblet>();
                ProjMods mods = proj.GetComponent<ProjMods>();
                // Bomblets neither bounce nor carry an extra damage multiplier.
                if (mods != null) { mods.Bounce = 0; mods.DamageMult = 1f; }
                Bomblets++;
            }
        }

        // ----- the flash as a projectile -----
        static GameObject flashCharge;

        static Transform shelf;

        /// <summary>
        /// Lazily makes one inactive holder that survives scene loads; anything parented under it
        /// stays inactive in the hierarchy, so a template kept there never runs as a live object.
        /// </summary>
        static Transform Shelf()
        {
            if (shelf != null) return shelf;
            GameObject holder = new GameObject("PT_BombShelf2");
            holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
            return shelf = holder.transform;
        }

        /// <summary>
        /// Builds the flash-charge template once from the dynamite projectile and caches it;
        /// returns null, and retries on the next call, while the scene or source prefab is missing.
        /// </summary>
        internal static GameObject FlashPrefabObject(ZNetScene scene)
        {
            if (flashCharge != null) return flashCharge;
            GameObject source = scene != null ? scene.GetPrefab("bombdynamite_projectile") : null;
            if (source == null) return null;
            // The forced-disable flag keeps the clone's ZNetView from registering while it is
            // instantiated; the finally block always clears it, even if building throws.
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject g = UnityEngine.Object.Instantiate(source, Shelf());
                g.SetActive(false);
                g.name = FlashPrefab;
                Projectile p = g.GetComponent<Projectile>();
                // Clearing spawn-on-hit makes the charge land without the dynamite's explosion,
                // with a 5 s lifetime and no item dropped back.
                if (p != null) { p.m_spawnOnHit = null; p.m_spawnOnHitChance = 0f; p.m_ttl = 5f; p.m_respawnItemOnHit = false; }
                Color warm = new Color(0.93f, 0.9f, 0.84f);
                // Only mesh-type renderers are tinted; particle and trail renderers keep their
                // colours. Reading materials gives each renderer its own material instances.
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer || r is TrailRenderer) continue;
                    foreach (Material m in r.materials)
                    {
                        if (m.HasProperty("_Color")) m.SetColor("_Color", warm);
                        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", warm * 0.6f);
                    }
                }
                // FlashMark is how FlashLanding tells this charge from any other projectile.
                g.AddComponent<FlashMark>();
                // Active again but still under the inactive shelf, so it stays dormant until
                // instantiated elsewhere.
                g.SetActive(true);
                Content.Prefab(g);
                flashCharge = g;
            }
            finally { ZNetView.m_forceDisableInit = false; }
            return flashCharge;
        }

        /// <summary>
        /// Throw attack for the flash charge, built on the bomb's own primary attack when it has
        /// one.
        /// </summary>
        static Attack FlashAttack(ItemDrop.ItemData bomb, Attack own)
        {
            Attack a = (AltAttacks.OwnPrimary(bomb.m_shared) ?? own).Clone();
            a.m_attackAnimation = "throw_bomb";
            a.m_attackType = Attack.AttackType.Projectile;
            a.m_attackProjectile = flashCharge != null ? flashCharge : FlashPrefabObject(ZNetScene.instance);
            // The throw does not use up the bomb; one charge per throw, no speed spread, at the
            // highest of 5, the skill's speed and the base speed.
            a.m_consumeItem = false;
            a.m_projectiles = 1;
            a.m_projectileBursts = 1;
            a.m_projectileVel = Mathf.Max(5f, RangedSkills.Val(Flash, "speed"), a.m_projectileVel);
            a.m_projectileVelMin = a.m_projectileVel;
            a.m_randomVelocity = false;
            a.m_attackStamina = RangedSkills.Base(Flash, "stamina");
            // The charge itself deals nothing; its only effect is the daze from Pop on landing.
            a.m_damageMultiplier = 0f;
            return a;
        }

        /// <summary>
        /// Gathers enemies within the radius of the landing point and sends one daze message
        /// listing them with the duration and stagger. Bosses and characters without a valid
        /// network view are skipped, so Dazed counts only those sent; an empty list is still sent.
        /// </summary>
        static void Pop(Player me, Vector3 at)
        {
            float radius = RangedSkills.Radius(Flash, "radius", Subject.Area);
            float seconds = RangedSkills.Seconds(Flash, "seconds");
            // Stagger is the skill value, floored at zero, times the player's increase to stagger
            // build-up.
            float stagger = Mathf.Max(0f, RangedSkills.Val(Flash, "stagger"))
                * RangedSkills.IncOf(Flash, Stat.AilmentBuildPct, Subject.Staggering);
            Flashes++;
            LastFlashRadius = radius;
            LastFlashAt = at;
            RangedFx.Play(RangedFx.Cue.FlashBurst, at + Vector3.up * 0.6f, Vector3.up);
            List<ZDOID> caught = new List<ZDOID>();
            foreach (Character c in RangedSkills.Enemies(me, at, radius))
            {
                if (c.IsBoss() || c.m_nview == null || !c.m_nview.IsValid()) continue;
                caught.Add(c.m_nview.GetZDO().m_uid);
            }
            Daze.Send(caught, seconds, stagger, at);
            Dazed += caught.Count;
        }

        static Attack CookedAttack(ItemDrop.ItemData bomb, Attack own)
        {
            Attack a = own.Clone();
            // The 0.01 s minimum lets an almost instant release still throw.
            a.m_bowDraw = true;                      // draw up to the let-go
            a.m_drawDurationMin = 0.01f;
            a.m_drawAnimationState = "";
            return a;
        }

        /// <summary>
        /// Longest hold in seconds before the fuse goes off in hand, with channeling increases
        /// applied.
        /// </summary>
        public static float Cap()
        {
            return RangedSkills.Seconds(Smoke, "cap", Subject.Channeling);
        }

        public static bool Cooking { get; private set; }

        /// <summary>How long the local player has been holding the cooked fuse; 0 when not cooking.</summary>
        public static float Held
        {
            get { return Player.m_localPlayer != null && Cooking ? Player.m_localPlayer.m_attackDrawTime : 0f; }
        }

        /// <summary>
        /// Blows the held bomb up at the player's side once the hold passes the cap. The blast is
        /// the bomb projectile's spawn-on-hit prefab, dealing the bomb's damage times 1 plus the
        /// full cooking maximum, sparing owner and allies. The player then takes a self hit worth
        /// the self fraction, clamped to 0–1, of that damage. One bomb is removed unless
        /// ThrownAmmo.Saved reports it kept.
        /// </summary>
        static void HandBlast(Player p, ItemDrop.ItemData bomb)
        {
            HandBlasts++;
            GameObject smoke = bomb?.m_shared?.m_attack?.m_attackProjectile;
            GameObject blast = smoke != null ? smoke.GetComponent<Projectile>()?.m_spawnOnHit : null;
            Vector3 at = p.GetCenterPoint() + p.transform.right * 0.3f;
            HitData.DamageTypes b = bomb.GetDamage();
            b.Modify(1f + Mathf.Max(0f, RangedSkills.Val(Smoke, "max")));
            if (!ThrownAmmo.Saved(Subject.Bombs)) p.GetInventory().RemoveItem(bomb, 1);
            if (blast != null)
            {
                GameObject g = UnityEngine.Object.Instantiate(blast, at, Quaternion.identity);
                Aoe aoe = g.GetComponent<Aoe>();
                if (aoe != null)
                {
                    aoe.m_hitOwner = false; aoe.m_hitFriendly = false;
                    HitData h = new HitData { m_damage = b, m_pushForce = bomb.m_shared.m_attackForce, m_skill = bomb.m_shared.m_skillType };
                    h.SetAttacker(p);
                    // The channelled tag is pushed only for Setup and popped in finally, so it
                    // cannot outlast a failing setup.
                    HitTag t = HitContext.Push(HitTag.Channelled);
                    try { aoe.Setup(p, Vector3.zero, -1f, h, bomb, null); }
                    finally { HitContext.Pop(t); }
                    // Size 1 keeps the hand blast at full scale while its effects are still
                    // thinned and dimmed.
                    BlastLook.Mark(aoe, 1f);
                }
                else ZNetScene.instance?.Destroy(g);
            }
            HitData sh = HitKinds.SkillSelfHit(p);
            sh.m_damage = b;
            sh.m_damage.Modify(Mathf.Clamp01(RangedSkills.Val(Smoke, "self")));
            p.Damage(sh);
            RangedFx.Play(RangedFx.Cue.CookBlow, at, Vector3.up);
        }

        /// <summary>The area scale the last bomblet went off with.</summary>
        public static float LastBombletArea = 1f;

        sealed class ClusterBomb : MonoBehaviour { public bool Split; }
        sealed class Bomblet : MonoBehaviour { }

        /// <summary>
        /// Tags the local player's projectiles as they are set up. Low priority runs it after other
        /// Setup postfixes; continuation projectiles are skipped so only the thrown bomb is tagged.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        static class MarkBombs
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Projectile __instance, Character owner, HitData hitData)
            {
                if (!RangedSkills.Local(owner) || ProjMods.IsContinuation(__instance) || hitData == null) return;
                string sk = RangedSkills.IdOf((owner as Humanoid)?.m_currentAttack);
                if (sk == Arc)
                {
                    __instance.gameObject.AddComponent<ClusterBomb>();
                    return;
                }
                if (sk != Smoke) return;
                // Takes the hold time CookRelease stored and clears it, so a later cooked
                // projectile without a new release gets no bonus.
                float held = Mathf.Max(0f, cookHeld);
                cookHeld = 0f;
                float step = Mathf.Max(0.1f, RangedSkills.Val(Smoke, "step"));
                float per = Mathf.Max(0f, RangedSkills.Val(Smoke, "bonus"));
                // The bonus grows by bonus per whole step held and stops at max. With step 0.5,
                // bonus 0.1 and max 0.5, a 2.3 s hold gives floor(4.6) × 0.1 = 0.4, so damage ×
                // 1.4; a 4 s hold reaches the 0.5 cap.
                float extra = Mathf.Min(Mathf.Max(0f, RangedSkills.Val(Smoke, "max")), Mathf.Floor(held / step) * per);
                if (extra > 0f)
                {
                    // Hit data and the projectile's own damage are scaled together so they agree.
                    hitData.m_damage.Modify(1f + extra);
                    __instance.m_damage.Modify(1f + extra);
                }
                CookedBomb cb = __instance.gameObject.AddComponent<CookedBomb>();
                cb.Held = held; cb.More = extra;
                ProjMods mine = __instance.GetComponent<ProjMods>();
                if (mine != null) mine.Bounce = 0;
                RangedLook.Mark(__instance, RangedLook.Kind.Cooked);
                LastCookBonus = extra;
                LastCookHeld = held;
                CookedThrows++;
                RangedFx.Play(RangedFx.Cue.CookEnd, owner.transform.position, Vector3.up, 1f, 0f,
                    (owner as Player)?.GetPlayerID() ?? 0);
            }
        }

        /// <summary>
        /// Splits a cluster charge the first time it lands on anything that is not a character; a
        /// direct hit on a creature explodes without bomblets. Skipped if another prefix cancelled
        /// the hit, or on water.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        static class Split
        {
            static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, bool __runOriginal)
            {
                if (!__runOriginal || water || !RangedSkills.Local(__instance.m_owner)) return;
                ClusterBomb cb = __instance.GetComponent<ClusterBomb>();
                if (cb == null || cb.Split) return;
                if (collider != null && collider.GetComponentInParent<Character>() != null) return;
                // Set before scattering, so a repeated hit, or a Scatter that throws, never splits
                // the same bomb twice.
                cb.Split = true;
                // Errors are reported and swallowed so the engine's own hit still runs.
                try { Scatter((Player)(object)__instance.m_owner, __instance, hitPoint); }
                catch (Exception ex) { Guard.Report("cluster charge", ex); }
            }
        }

        /// <summary>Sets the blast scale for bomblets, cluster charges and cooked bombs while the engine's
        /// hit runs.</summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        static class BombletTouch
        {
            /// <summary>Holds the guard across the engine's own hit, whichever way it exits.</summary>
            [HarmonyPriority(Priority.High)]
            static void Prefix(Projectile __instance, out int __state)
            {
                // State bits: 1 clears bombletBlast, 2 clears the cooked flag and pops its tag, 4
                // resets skillBlast. The flags set here are read by the Aoe.Setup patch when the
                // engine's hit spawns the blast.
                __state = 0;
                if (!RangedSkills.Local(__instance.m_owner)) return;
                if (__instance.GetComponent<Bomblet>() != null)
                {
                    bombletBlast = true;
                    __state = 1;
                    skillBlast = 0.6f;          // each one a little smaller than a round ball goes off
                    RangedFx.Play(RangedFx.Cue.BombletPop, __instance.transform.position, Vector3.up);
                }
                else if (__instance.GetComponent<ClusterBomb>() != null)
                {
                    skillBlast = 1f;
                    __state |= 4;
                }
                CookedBomb cb = __instance.GetComponent<CookedBomb>();
                if (cb != null)
                {
                    // Cooked blasts grow with the hold, 1 + held / cap with cap floored at 0.5;
                    // 1.5 s of a 3 s cap gives 1.5, which Mark later clamps to 1.3.
                    cookBlast = 1f + cb.Held / Mathf.Max(0.5f, RangedSkills.Val(Smoke, "cap"));
                    skillBlast = cookBlast;
                    __state |= 2;
                    // The tag is kept on the component so the finalizer pops exactly what was
                    // pushed.
                    cb.Tags = HitContext.Push(HitTag.Channelled);
                }
                // Any marked blast, bomblets included, also needs skillBlast reset afterwards.
                if (__state != 0) __state |= 4;
            }
            /// <summary>
            /// Runs whether the hit returns or throws and undoes only what the prefix set, so no
            /// flag or tag outlives this hit.
            /// </summary>
            static void Finalizer(Projectile __instance, int __state)
            {
                if ((__state & 1) != 0) bombletBlast = false;
                if ((__state & 2) != 0)
                {
                    cookBlast = 0f;
                    CookedBomb cb = __instance.GetComponent<CookedBomb>();
                    if (cb != null) HitContext.Pop(cb.Tags);
                }
                if ((__state & 4) != 0) skillBlast = 0f;
            }
        }

        /// <summary>
        /// Thread-static, and non-zero only between BombletTouch's prefix and finalizer, so only
        /// blasts set up during that hit see them.
        /// </summary>
        [ThreadStatic] static bool bombletBlast;
        [ThreadStatic] static float cookBlast, skillBlast;

        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
        static class Blast
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Aoe __instance, Character owner, ItemDrop.ItemData item)
            {
                if (!RangedSkills.Local(owner)) return;
                if (bombletBlast)
                {
                    StatSet s = S;
                    float own = 1f;
                    if (s != null)
                    {
                        // The bomblet's area factor is the area increase with the bomb-shot and
                        // gem subjects over the increase with area alone, each as 1 + pct floored
                        // at 0.1: 0.2 alone and 0.5 with them gives 1.5 / 1.2 = 1.25.
                        Subjects mine = Subjects.Fighting(WeaponAffixes.For(item, true, false, null));
                        mine.Add(Subject.Area);
                        float was = s.Get(Stat.AreaPct, mine);
                        mine.Add(Subject.BombShot);
                        foreach (Subject sub in GemCatalog.Find(Arc)?.Chips ?? new Subject[0]) mine.Add(sub);
                        own = Mathf.Max(0.1f, 1f + s.Get(Stat.AreaPct, mine)) / Mathf.Max(0.1f, 1f + was);
                    }
                    // The skill's area value, clamped to 0.1–2, times that factor; 0.6 × 1.25 =
                    // 0.75.
                    float area = Mathf.Clamp(RangedSkills.Val(Arc, "area"), 0.1f, 2f) * own;
                    Blasts.Grow(__instance, area);
                    LastBombletArea = area;
                    BombletBlasts++;
                }
                // Every skill blast has its effects tamed to the same scale, bomblets at 0.6.
                if (skillBlast > 0f) BlastLook.Mark(__instance, skillBlast);
            }
        }

        sealed class FlashMark : MonoBehaviour { }

        /// <summary>
        /// Builds the flash template when the scene wakes so it exists before any flash throw; on
        /// failure it is logged and FlashAttack tries again.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class Scene
        {
            static void Postfix(ZNetScene __instance)
            {
                try { FlashPrefabObject(__instance); }
                catch (Exception ex) { Plugin.Log?.LogWarning("[FlashPowder] charge: " + ex.Message); }
            }
        }

        /// <summary>
        /// Pops the flash where the charge hit. Last priority runs it after other OnHit postfixes,
        /// and removing the marker makes each charge pop once.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        static class FlashLanding
        {
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Projectile __instance, Vector3 hitPoint, bool water, bool __runOriginal)
            {
                if (!__runOriginal || !RangedSkills.Local(__instance.m_owner)) return;
                FlashMark fm = __instance.GetComponent<FlashMark>();
                if (fm == null || !__instance.m_didHit) return;
                UnityEngine.Object.Destroy(fm);
                try { Pop((Player)(object)__instance.m_owner, hitPoint); }
                catch (Exception ex) { Guard.Report("flash powder", ex); }
            }
        }

        /// <summary>
        /// Held and More record the hold time and bonus; Tags is the hit tag BombletTouch pushes
        /// and pops around the blast.
        /// </summary>
        sealed class CookedBomb : MonoBehaviour { public float Held, More; public HitTag Tags; }

        /// <summary>
        /// Watches the local player each frame for a held cooked fuse, playing start and end cues
        /// on each change, refreshing the countdown, and blowing the bomb up in hand once the hold
        /// passes the cap.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class Hold
        {
            static void Postfix(Player __instance)
            {
                if (!RangedSkills.Local(__instance)) return;
                ItemDrop.ItemData it = __instance.GetCurrentWeapon();
                // Cooking needs a bomb in hand whose active skill is the cooked fuse and a
                // positive draw time.
                bool on = RangedSkills.IsBomb(it) && RangedSkills.OnWeapon(it, false) == Smoke && __instance.m_attackDrawTime > 0f;
                if (on && !Cooking)
                {
                    Cooking = true;
                    Cooks++;
                    cookShown = Time.time;
                    RangedFx.Play(RangedFx.Cue.CookStart, __instance.transform.position, Vector3.up, Cap(), 0f, __instance.GetPlayerID());
                }
                if (!on && Cooking)
                {
                    Cooking = false;
                    // Leaves no negative draw time behind when cooking ends.
                    if (__instance.m_attackDrawTime < 0f) __instance.m_attackDrawTime = 0f;
                    RangedFx.Play(RangedFx.Cue.CookEnd, __instance.transform.position, Vector3.up, 1f, 0f, __instance.GetPlayerID());
                }
                if (!on) return;
                float held = __instance.m_attackDrawTime;
                float cap = Cap();
                // The status refreshes every 0.2 s, showing the seconds left before the cap, never
                // below zero.
                if (Time.time - cookShown > 0.2f)
                {
                    cookShown = Time.time;
                    TimedStatus.Show("RS.Cook", GemCatalog.Name(GemCatalog.Find(Smoke)),
                        L.Id("rs.cook.tip", "The fuse is burning: let go to throw."), "v2:torch", 0.4f, false,
                        Mathf.Max(0f, cap - held).ToString("0.0"));
                }
                if (held <= cap) return;
                // A negative draw time ends the hold, so on the next frame the draw-time check
                // fails and cooking stays off.
                __instance.m_attackDrawTime = -1f;
                Cooking = false;
                try { HandBlast(__instance, it); }
                catch (Exception ex) { Guard.Report("cooked fuse", ex); }
                RangedFx.Play(RangedFx.Cue.CookEnd, __instance.transform.position, Vector3.up, 1f, 0f, __instance.GetPlayerID());
            }
        }

        /// <summary>
        /// When a cooked fuse attack actually starts, records how long it was drawn for MarkBombs
        /// to read as the projectile is set up.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        static class CookRelease
        {
            static void Postfix(Attack __instance, Humanoid character, bool __result)
            {
                if (!__result || !RangedSkills.Local(character) || !RangedSkills.Is(__instance, Smoke)) return;
                cookHeld = ((Player)character).m_attackDrawTime;
            }
        }
    }
}
