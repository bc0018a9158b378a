/*
 * Adds three crossbow skills and the tar patches they leave behind. Register builds each skill's
 * attack, and later hooks tell the skills apart by the id of the player's current attack.
 * Projectile.Setup postfixes start each shot: the scatter fan, the AP bolt mark, or the flask
 * count. Projectile.OnHit hooks then scale fragment damage, apply corrosion, and lay a patch where
 * a flask lands. PitchPatch keeps this peer's patches in a live list that Player.Update ticks
 * every half second, and tracks other peers' patches through routed RPCs. Fire from character
 * damage, projectile hits or area effects calls FireAt to ignite nearby patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.RangedGroup
{
    /// <summary>
    /// The crossbow group. Scatter shot fires a fan of fragments whose damage falls off with the
    /// distance they travel. AP rounds turn a share of the bolt's pierce damage into corrosion on
    /// the target. Pitch grenade throws a flask as a crossbow attack: the flask is a copy of the
    /// engine's tar bomb shell with its own spawn stripped, and it lays a tar patch wherever it
    /// lands.
    /// </summary>
    public static class CrossbowSkills
    {
        /// <summary>
        /// Name given to the cloned tar bomb shell in FlaskPrefabObject.
        /// </summary>
        public const string FlaskPrefab = "PT_PitchFlask";

        /// <summary>Scatter shot: fragments fired and fragments that hit a character.</summary>
        public static int Fragments, FragmentHits;
        /// <summary>
        /// ApShots counts bolts marked at Setup; ApBreaks counts each time corrosion is applied to
        /// a target.
        /// </summary>
        public static int ApShots, ApBreaks;
        /// <summary>
        /// Tarred goes up once per enemy per tick, so one enemy that stands in a patch for four
        /// ticks adds 4.
        /// </summary>
        public static int Flasks, Patches, Ignitions, Tarred;
        /// <summary>
        /// Written by PitchPatch.Lay for the most recent patch; LastBreakShare is written by ApHit.
        /// </summary>
        public static Vector3 LastPatchAt;
        public static float LastPatchRadius, LastBreakShare;

        /// <summary>
        /// May be null; every caller here checks for that with ?. or an explicit test.
        /// </summary>
        private static StatSet S => RangedSkills.S;

        /// <summary>
        /// Each skill's attack factory receives the crossbow item and its own attack. AP rounds'
        /// last argument is 1 plus the pace value floored at 0, so a pace of 0.25 gives 1.25 and a
        /// negative pace gives 1.
        /// </summary>
        internal static void Register()
        {
            RangedSkills.Make("tech-scatter-bolt", RangedSkills.IsCrossbow, true,
                (it, own) => Priced(own, "tech-scatter-bolt"), 1f);
            RangedSkills.Make("tech-ap-rounds", RangedSkills.IsCrossbow, true,
                (it, own) => Priced(own, "tech-ap-rounds"),
                1f + Mathf.Max(0f, RangedSkills.Val("tech-ap-rounds", "pace")));
            // Pitch grenade builds its attack with Flask, which rewrites far more of the cloned
            // attack than Priced does.
            RangedSkills.Make("tech-pitch-grenade", RangedSkills.IsCrossbow, false, Flask, 1f);
        }

        /// <summary>
        /// Works on a clone, so the weapon's own attack keeps its values; only the stamina cost is
        /// replaced with the skill's base value.
        /// </summary>
        private static Attack Priced(Attack own, string id)
        {
            Attack fresh = own.Clone();
            fresh.m_attackStamina = RangedSkills.Base(id, "stamina");
            return fresh;
        }

        // --- Scatter shot ----------------------------------------------------------------

        /// <summary>Fires the fan: each copy is thrown along a point on a ±cone/2 arc with a small
        /// random lift, carrying a clone of the bolt's hit. The count is the fragments plus the
        /// extra projectile stats.</summary>
        private static void Scatter(Player p, Projectile bolt, Vector3 velocity, float noise,
            HitData hd, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
        {
            // Count is the rounded fragments value plus the counted extra-projectile stats, with a
            // floor of 1. For example, fragments 4.6 rounds to 5, and one extra projectile makes
            // 6.
            int count = Mathf.Max(1, Mathf.RoundToInt(RangedSkills.Val("tech-scatter-bolt", "fragments")) +
                RangedSkills.CountOf("tech-scatter-bolt", Stat.ExtraProjectiles,
                    Stat.AdditionalProjectileChance));
            // Cone is an angle in degrees held between 5 and 120; the falloff range is at least 3.
            float cone = Mathf.Clamp(RangedSkills.Val("tech-scatter-bolt", "cone"), 5f, 120f);
            float range = Mathf.Max(3f, RangedSkills.Val("tech-scatter-bolt", "range"));
            // The bolt has already been set with this attack's speed; the copies fly the same way.
            float speed = 60f * SkillFlight.SpeedOf(((Humanoid)p).m_currentAttack);
            // The prefab is looked up by the live shot's name.
            GameObject original = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(bolt.gameObject));
            // With no prefab there is no fan, but the bolt itself, already set up, still flies.
            if (original == null)
                return;
            Vector3 steer = velocity.normalized;
            Vector3 at = bolt.transform.position;
            // One cue for the whole burst.
            RangedFx.Play(RangedFx.Cue.ScatterMuzzle, at, steer);
            for (int n = 0; n < count; n++)
            {
                // Spaces the copies evenly across the arc. With count 4 and cone 60, t is 0.125,
                // 0.375, 0.625 and 0.875, and sweep is -22.5, -7.5, 7.5 and 22.5. A single copy
                // gets t 0.5 and flies straight.
                float t = count == 1 ? 0.5f : (n + 0.5f) / count;
                float sweep = Mathf.Lerp(-cone / 2f, cone / 2f, t);
                // Random vertical spread of up to a sixth of the cone either way (±10 for a 60
                // cone), applied by rotating about the horizontal axis that is perpendicular to
                // the aim.
                float lift = UnityEngine.Random.Range(-cone / 6f, cone / 6f);
                Vector3 dir = Quaternion.AngleAxis(sweep, Vector3.up) *
                    Quaternion.AngleAxis(lift, Vector3.Cross(steer, Vector3.up)) * steer;
                HitData copyData = hd.Clone();
                CriticalHits.CopyBudget(hd, copyData); // skill_raise_amount pays out once, from the bolt
                // With a zero raise amount, the fragments never raise the skill themselves.
                copyData.m_skillRaiseAmount = 0f;
                Projectile copy = RangedSkills.Launch(original, p, at, dir.normalized * speed,
                    copyData, weapon, ammo, noise, RangedLook.Kind.Fragment);
                // A failed launch is skipped and not counted in Fragments.
                if (copy == null)
                    continue;
                SkillFlight.Arc(copy, range, speed);
                copy.m_stayTTL = 0.4f;
                // FragmentHit reads Range to scale damage by the distance this copy has travelled.
                copy.gameObject.AddComponent<Fragment>().Range = range;
                Ethereal.Make(copy, copyData);
                Fragments++;
            }
        }

        // --- Pitch grenade ---------------------------------------------------------------

        // The flask prefab is instantiated under an inactive root with ZNetView init disabled,
        // so the copy does not awaken or register a network identity of its own.
        private static GameObject flask;
        /// <summary>
        /// Inactive root, kept across scene loads, that holds the flask prefab. Anything under it
        /// stays inactive in the hierarchy even when its own active flag is set.
        /// </summary>
        private static Transform shelf;

        /// <summary>
        /// Created on first use and reused after that.
        /// </summary>
        private static Transform Shelf()
        {
            if (shelf != null)
                return shelf;
            GameObject root = new GameObject("PT_RangedShelf");
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            return shelf = root.transform;
        }

        /// <summary>Builds the flask once from the tar bomb shell and registers it as a prefab.</summary>
        internal static GameObject FlaskPrefabObject(ZNetScene scene)
        {
            // Cached after the first success. Returns null while no scene or tar shell exists, so
            // Flask can give an attack with no projectile until one does.
            if (flask != null)
                return flask;
            GameObject shell = scene != null ? scene.GetPrefab("BombBlob_Tar_projectile") : null;
            if (shell == null)
                return null;
            // The flag is cleared in finally, so a failed build cannot leave network init disabled
            // for the rest of the game.
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject mine = UnityEngine.Object.Instantiate(shell, Shelf());
                mine.SetActive(false);
                mine.name = FlaskPrefab;
                Projectile p = mine.GetComponent<Projectile>();
                if (p != null)
                {
                    p.m_spawnOnHit = null;   // the shell's own spawn is not our patch
                    p.m_spawnOnHitChance = 0f;
                    p.m_ttl = 6f;            // a throw caught in midair still ends
                    p.m_respawnItemOnHit = false;
                }
                // Only shells of ours lay a patch when they land.
                mine.AddComponent<FlaskMark>();
                mine.SetActive(true);
                // The flask is cached only after registration; if anything above throws, flask
                // stays null and the next call tries again.
                Content.Prefab(mine);
                flask = mine;
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            return flask;
        }

        /// <summary>A crossbow attack that throws instead of loading: the flask as the attack's
        /// projectile, no reload, no draw, no ammo and no effects, held close and high like a
        /// throw. The crossbow's own attack is cloned for the shared fields.</summary>
        private static Attack Flask(ItemDrop.ItemData crossbow, Attack own)
        {
            // The clone keeps the crossbow's other fields, such as damage.
            Attack fresh = own.Clone();
            fresh.m_attackAnimation = "throw_bomb";
            fresh.m_attackType = Attack.AttackType.Projectile;
            // Builds the flask here if ZNetScene.Awake has not done it yet.
            fresh.m_attackProjectile = flask ?? FlaskPrefabObject(ZNetScene.instance);
            fresh.m_requiresReload = false;
            fresh.m_reloadAnimation = "";
            fresh.m_bowDraw = false;
            fresh.m_drawAnimationState = "";
            fresh.m_projectiles = 1;
            fresh.m_projectileBursts = 1;
            // Speed has a floor of 5. Setting the minimum equal to it, with zero accuracy spread
            // and no random velocity, makes every throw fly the same way.
            fresh.m_projectileVel = Mathf.Max(5f, RangedSkills.Val("tech-pitch-grenade", "speed"));
            fresh.m_projectileVelMin = fresh.m_projectileVel;
            fresh.m_projectileAccuracy = 0f;
            fresh.m_projectileAccuracyMin = 0f;
            fresh.m_randomVelocity = false;
            fresh.m_launchAngle = 0f;
            fresh.m_attackHeight = 1.5f;
            fresh.m_attackRange = 1.2f;
            fresh.m_attackOffset = 0.3f;
            fresh.m_attackStamina = RangedSkills.Base("tech-pitch-grenade", "stamina");
            fresh.m_attackEitr = 0f;
            // No item is consumed, and NoBolt also stops the ammo lookup, so the throw needs no
            // bolts.
            fresh.m_consumeItem = false;
            fresh.m_perBurstResourceUsage = false;
            // Empty lists replace the crossbow's burst and trigger effects.
            fresh.m_burstEffect = new EffectList();
            fresh.m_triggerEffect = new EffectList();
            return fresh;
        }

        /// <summary>Applied multiplier of the fragment being hit, for CriticalHits.</summary>
        public static float LastFragmentFactor = 1f;

        private sealed class Fragment : MonoBehaviour
        {
            /// <summary>
            /// Default only; Scatter overwrites it with the skill's range at launch.
            /// </summary>
            public float Range = 20f;
            public float Applied = 1f; // what OnHit has left applied, so repeated hits cannot compound
        }

        /// <summary>Runs the skill's half of a crossbow shot: scatter shot fires its fan, AP
        /// rounds mark the bolt.</summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        [HarmonyPriority(Priority.Low)]
        private static class Shot
        {
            /// <summary>
            /// Runs after every projectile Setup, but acts only for a local owner and an original
            /// shot, not a continuation.
            /// </summary>
            private static void Postfix(Projectile __instance, Character owner, Vector3 velocity,
                float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
            {
                // The Fragments themselves are crossbow shots too — without this guard they would
                // scatter again.
                if (!RangedSkills.Local(owner) || ProjMods.IsContinuation(__instance) || hitData == null)
                    return;
                Player p = (Player)owner;
                // The current attack's skill id decides which skill handles this bolt; other ids
                // do nothing here.
                string id = RangedSkills.IdOf(p.m_currentAttack);
                if (id == "tech-scatter-bolt")
                {
                    // A failure in the fan is reported, and the bolt that was just set up is left
                    // as it is.
                    try { Scatter(p, __instance, velocity, hitNoise, hitData, item, ammo); }
                    catch (Exception e) { Guard.Report("scatter bolt", e); }
                }
                else if (id == "tech-ap-rounds")
                {
                    // ApHit finds the bolt by this component and keeps its set of targets already
                    // broken.
                    __instance.gameObject.AddComponent<ApBolt>();
                    RangedLook.Mark(__instance, RangedLook.Kind.ApBolt);
                    ApShots++;
                    // The cue's pitch rises with the shots already used from the magazine.
                    int mag = CrossbowMagazine.ShotsUsed(item);
                    // Pitch is 1.1 plus 0.05 per shot used, with the count held to 0..2: 0 gives
                    // 1.1, 1 gives 1.15, and 2 or more gives 1.2.
                    RangedFx.Play(RangedFx.Cue.ApShot, __instance.transform.position, velocity,
                        1f, 1.1f + 0.05f * Mathf.Clamp(mag, 0, 2));
                }
            }
        }

        /// <summary>A scatter fragment's hit: its damage falls from full toward the "far" share over
        /// its range, the previously applied factor taken out first. Close hits add the skill's
        /// staggering build to the hit's stagger.</summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        [HarmonyPriority(Priority.High)]
        private static class FragmentHit
        {
            /// <summary>
            /// High priority and a prefix, so the damage is rescaled before OnHit deals the hit.
            /// </summary>
            private static void Prefix(Projectile __instance, Collider collider)
            {
                Fragment fragment = __instance.GetComponent<Fragment>();
                if (fragment == null || !RangedSkills.Local(__instance.m_owner))
                    return;
                // Straight-line distance from the launch point to where the fragment is now.
                float travelled = Vector3.Distance(__instance.m_startPoint, __instance.transform.position);
                float far = Mathf.Clamp01(RangedSkills.Val("tech-scatter-bolt", "far"));
                // With far 0.4, range 20 and 10 m travelled, factor = Lerp(1, 0.4, 0.5) = 0.7.
                // Beyond the range it stays at 0.4. The range floor of 1 keeps the division
                // finite.
                float factor = Mathf.Lerp(1f, far, Mathf.Clamp01(travelled / Mathf.Max(1f, fragment.Range)));
                // Divides by the factor applied last time. The first hit multiplies by 0.7; a
                // later hit at 0.5 multiplies by 0.5/0.7, so the damage ends at 0.5 of its base.
                __instance.m_damage.Modify(factor / fragment.Applied);
                fragment.Applied = factor;
                LastFragmentFactor = factor;
                // Only hits on a Character count toward FragmentHits.
                if (collider != null && Projectile.FindHitObject(collider)?.GetComponent<Character>() != null)
                    FragmentHits++;
                // Stagger multiplier is first raised to at least 1 and then scaled: 0.5 with a
                // bonus of 0.3 becomes 1.3.
                if (travelled <= RangedSkills.Val("tech-scatter-bolt", "near") && __instance.m_originalHitData != null)
                {
                    float bonus = S?.Get(Stat.AilmentBuildPct,
                        RangedSkills.Scope("tech-scatter-bolt", new[] { Subject.Staggering })) ?? 0f;
                    if (bonus > 0f)
                        __instance.m_originalHitData.m_staggerMultiplier =
                            Mathf.Max(__instance.m_originalHitData.m_staggerMultiplier, 1f) * (1f + bonus);
                }
            }
        }

        /// <summary>Marks an AP bolt; each target is broken at most once per bolt.</summary>
        private sealed class ApBolt : MonoBehaviour
        {
            /// <summary>
            /// Add returns false for a target already in the set, which ApHit uses to stop a second
            /// break.
            /// </summary>
            public readonly HashSet<Character> Done = new HashSet<Character>();
        }

        /// <summary>AP rounds' half of a landing shot: a share of the pierce damage builds
        /// corrosion on a hostile target.</summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        [HarmonyPriority(Priority.Last)]
        private static class ApHit
        {
            /// <summary>
            /// Runs last and after OnHit, and does nothing when an earlier prefix skipped the
            /// original.
            /// </summary>
            private static void Postfix(Projectile __instance, Collider collider, bool __runOriginal)
            {
                if (!__runOriginal || collider == null)
                    return;
                ApBolt bolt = __instance.GetComponent<ApBolt>();
                if (bolt == null || !RangedSkills.Local(__instance.m_owner))
                    return;
                GameObject hitObject = Projectile.FindHitObject(collider);
                Character target = hitObject != null ? hitObject.GetComponent<Character>() : null;
                // Done.Add is tried last, so only hostile characters are recorded.
                if (target == null || !HitBuilder.Hostile(__instance.m_owner, target) || !bolt.Done.Add(target))
                    return;
                StatSet set = S;
                if (set == null)
                    return;
                // Pierce 40 with a break value of 0.5 gives 20 to convert.
                float pierce = Mathf.Max(0f, __instance.m_damage.m_pierce) *
                    Mathf.Max(0f, RangedSkills.Val("tech-ap-rounds", "break"));
                if (pierce <= 0f)
                    return;
                // Skill-scoped corrosion build plus the unscoped build stat.
                float build = set.Get(Stat.AilmentBuildPct, RangedSkills.Scope("tech-ap-rounds", new[] { Subject.Corrosion })) +
                    set.Get(Stat.AilmentBuildPct);
                float grip = Ailments.Grip(pierce, target, build);
                if (grip <= 0f)
                    return;
                float before = Corrosion.On(target);
                // New grip adds to the corrosion already present, capped at 1. For example, 0.7
                // plus 0.5 gives 1.
                float share = Mathf.Clamp01(before + grip);
                Corrosion.Break(target, share, Corrosion.Duration(set));
                LastBreakShare = share;
                ApBreaks++;
                // Armour-break cue plays only on the hit that takes corrosion from below 1 to
                // full.
                if (share >= 1f && before < 1f)
                    WaveFx.Play(WaveFx.Cue.ArmourBreak, target.GetCenterPoint(), Vector3.up, 1f);
            }
        }

        /// <summary>A flask of ours marks its projectile, so the landing can find it.</summary>
        private sealed class FlaskMark : MonoBehaviour { }

        /// <summary>
        /// Tries to build the flask on each scene Awake; once it exists the call returns the cached
        /// copy. A failure is logged and retried on the next call.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class Scene
        {
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    FlaskPrefabObject(__instance);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("[PitchGrenade] flask: " + e.Message);
                }
            }
        }

        /// <summary>A throw has no bolt to load: the ammo lookup of the grenade attack is refused,
        /// so the inventory neither needs a bolt nor spends one.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
        private static class NoBolt
        {
            /// <summary>
            /// Returns false for the grenade, which skips the original UseAmmo; it reports success
            /// with no ammo item. Other attacks run the original.
            /// </summary>
            private static bool Prefix(Attack __instance, out ItemDrop.ItemData ammoItem, ref bool __result)
            {
                ammoItem = null;
                if (!RangedSkills.Is(__instance, "tech-pitch-grenade"))
                    return true;
                __instance.m_ammoItem = null;
                __result = true;
                return false;
            }
        }

        /// <summary>The right hand's item — the crossbow — is hidden for the throw, then comes
        /// back.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class HideCrossbow
        {
            private static void Postfix(Attack __instance, Humanoid character, bool __result)
            {
                // Acts only when the attack actually started, for the local player's grenade.
                if (!__result || !RangedSkills.Local(character) ||
                    !RangedSkills.Is(__instance, "tech-pitch-grenade"))
                    return;
                Player p = (Player)character;
                GameObject model = RangedSkills.RightHandModel(p);
                if (model != null)
                    p.StartCoroutine(Hidden(model));
            }

            /// <summary>
            /// Hides the model for 0.55 s. The null check covers a model destroyed in the meantime.
            /// </summary>
            private static IEnumerator Hidden(GameObject model)
            {
                model.SetActive(false);
                yield return new WaitForSeconds(0.55f);
                if (model != null)
                    model.SetActive(true);
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        [HarmonyPriority(Priority.Low)]
        private static class FlaskShot
        {
            /// <summary>
            /// Counts flask throws and nothing else; the patch comes from FlaskLanding.
            /// </summary>
            private static void Postfix(Projectile __instance, Character owner, HitData hitData)
            {
                if (!RangedSkills.Local(owner) ||
                    __instance.GetComponent<FlaskMark>() == null || hitData == null)
                    return;
                Flasks++;
            }
        }

        /// <summary>Where the flask finished: a patch is laid at the hit point; a water landing
        /// lays nothing.</summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        [HarmonyPriority(Priority.Last)]
        private static class FlaskLanding
        {
            private static void Postfix(Projectile __instance, Vector3 hitPoint, bool water, bool __runOriginal)
            {
                // Needs a real hit on land by this peer's own flask. A water landing, or an OnHit
                // skipped by another patch, lays nothing.
                if (!__runOriginal || water || __instance.GetComponent<FlaskMark>() == null ||
                    !RangedSkills.Local(__instance.m_owner) || !__instance.m_didHit)
                    return;
                // One patch per flask.
                FlaskMark mark = __instance.GetComponent<FlaskMark>();
                if (mark == null)
                    return;
                // Removing the mark is what stops this flask from laying a second patch.
                UnityEngine.Object.Destroy(mark);
                // Patch damage is the total of the flask's original hit if it has one, otherwise
                // its current damage. Ignite later takes its share of this value.
                PitchPatch.Lay((Player)__instance.m_owner, hitPoint,
                    __instance.m_originalHitData != null ? __instance.m_originalHitData.GetTotalDamage()
                                                         : __instance.m_damage.GetTotalDamage());
            }
        }
    }

    /// <summary>
    /// The pitch grenade's tar patches: every half second each unlit patch tars the enemies
    /// standing in it, until it runs out or fire reaches it. A lit patch becomes a burning ground
    /// effect. Patches are announced to the other peers, so fire on any peer can ask the owner to
    /// ignite them.
    /// </summary>
    public static class PitchPatch
    {
        /// <summary>Fire requests sent to the owner of a remote patch.</summary>
        public static int FireAsks;
        /// <summary>
        /// Shared throttle for Run, moved half a second ahead each time it fires.
        /// </summary>
        private static float nextTick;

        /// <summary>
        /// Patches laid by this peer; only it tars enemies with them and ignites them.
        /// </summary>
        private static readonly List<Patch> live = new List<Patch>();
        /// <summary>Patches laid by other peers, known here by their place and lifetime.</summary>
        private static readonly Dictionary<long, Known> known = new Dictionary<long, Known>();

        /// <summary>
        /// Until is the expiry time, reset to the burn duration on ignition. Id is shared with
        /// other peers and names the effects.
        /// </summary>
        private sealed class Patch
        {
            public Vector3 At;
            public float Radius, Until, Damage;
            public bool Lit;
            public long Id;
        }

        private sealed class Known
        {
            public Vector3 At;
            /// <summary>
            /// AskedAt starts at -9, so the first ask is never held back by the half-second
            /// throttle.
            /// </summary>
            public float Radius, Until, AskedAt = -9f;
        }

        public static int Live => live.Count;

        public static int Lit
        {
            get
            {
                int n = 0;
                foreach (var p in live)
                    if (p.Lit)
                        n++;
                return n;
            }
        }

        /// <summary>
        /// Snaps the point to the floor below, probing from 0.3 m up, and adds the patch to live
        /// and to every peer's known list.
        /// </summary>
        public static void Lay(Player p, Vector3 at, float damage)
        {
            Vector3 at2 = Floor.Under(at + Vector3.up * 0.3f, 3f, 8f);
            float r = RangedSkills.Radius("tech-pitch-grenade", "radius", Subject.Area);
            float secs = RangedSkills.Seconds("tech-pitch-grenade", "seconds", Subject.GroundEffect);
            var id = RangedFx.NewId();
            live.Add(new Patch { At = at2, Radius = r, Until = Time.time + secs, Damage = damage, Id = id });
            CrossbowSkills.Patches++;
            CrossbowSkills.LastPatchRadius = r;
            CrossbowSkills.LastPatchAt = at2;
            RangedFx.Area(RangedFx.Cue.PitchSplash, at2, r, secs, id);
            Net.Lay(id, at2, r, secs);
        }

        /// <summary>
        /// Linear search of live. A null result means the id is not one of this peer's patches.
        /// </summary>
        private static Patch Own(long id)
        {
            foreach (var p in live)
                if (p.Id == id)
                    return p;
            return null;
        }

        /// <summary>The patch's disc widened by half a metre, within 2.5 m of height.</summary>
        private static bool Near(Vector3 c, float r, Vector3 at) =>
            new Vector2(c.x - at.x, c.z - at.z).sqrMagnitude <= (r + 0.5f) * (r + 0.5f) && Mathf.Abs(c.y - at.y) <= 2.5f;

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next entry. An expired unlit patch plays
        /// its end cue and is retracted; a lit one was already retracted by Ignite.
        /// </summary>
        private static void Run(Player me)
        {
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Patch p = live[i];
                if (Time.time >= p.Until)
                {
                    live.RemoveAt(i);
                    if (!p.Lit)
                    {
                        RangedFx.Play(RangedFx.Cue.PitchGone, p.At, Vector3.up, 1f, 0f, p.Id);
                        Net.Out(p.Id);
                    }
                    continue;
                }
                // A lit patch burns on its own; only unlit ones tar.
                if (p.Lit)
                    continue;
                foreach (Character c in RangedSkills.Enemies(me, p.At, p.Radius))
                {
                    // Only grounded enemies within 1.5 m of the patch's height are tarred.
                    if (!c.IsOnGround() || Mathf.Abs(c.transform.position.y - p.At.y) > 1.5f)
                        continue;
                    Tar(c);
                    CrossbowSkills.Tarred++;
                }
            }
        }

        /// <summary>The owner of the target applies the tar directly; any other peer asks the
        /// owner over the target's RPC.</summary>
        private static void Tar(Character c)
        {
            ZNetView nview = c.m_nview;
            if (nview == null || !nview.IsValid())
                return;
            // The owner applies the tarred status directly; any other peer sends the RPC to the
            // character's owner.
            if (nview.IsOwner())
            {
                c.GetSEMan()?.AddStatusEffect(SEMan.s_statusEffectTared, true);
                return;
            }
            nview.InvokeRPC("RPC_AddStatusEffect", SEMan.s_statusEffectTared, true, 0, 0f, (short)-1);
        }

        /// <summary>Fire landed at a point: local patches near it ignite, and the owners of
        /// known remote patches near it are asked to ignite theirs, at most twice a second each.</summary>
        public static void FireAt(Vector3 at)
        {
            // Local patches can only be lit while a local player exists to own the burning ground.
            Player me = Player.m_localPlayer;
            if (me != null)
                foreach (var p in live)
                    if (!p.Lit && Near(p.At, p.Radius, at))
                        Ignite(me, p);
            if (known.Count == 0)
                return;
            // Expired ids are collected and removed after the loop, because changing a Dictionary
            // while enumerating it throws.
            List<long> dead = null;
            foreach (var kv in known)
            {
                Known k = kv.Value;
                if (Time.time >= k.Until)
                {
                    (dead ??= new List<long>()).Add(kv.Key);
                    continue;
                }
                // At most one ask per known patch per half second; the entry stays until the
                // owner's retraction arrives or it expires.
                if (!Near(k.At, k.Radius, at) || Time.time - k.AskedAt < 0.5f)
                    continue;
                k.AskedAt = Time.time;
                Net.Fire(kv.Key);
            }
            if (dead != null)
                foreach (long id in dead)
                    known.Remove(id);
        }

        /// <summary>Lit: the patch becomes a burning ground layer whose damage is a share of the
        /// flask's hit, scaled by the fire and ground effect stats.</summary>
        private static void Ignite(Player me, Patch p)
        {
            // Lit is set first, so repeated fire requests do nothing. Out tells the other peers to
            // stop asking.
            p.Lit = true;
            CrossbowSkills.Ignitions++;
            Net.Out(p.Id);
            float secs = RangedSkills.Seconds("tech-pitch-grenade", "burn", Subject.Burning);
            // Until now means the end of the burn. Run removes the patch then without sending
            // another Out.
            p.Until = Time.time + secs;
            StatSet set = RangedSkills.S;
            // Burn build is a share of the flask's damage: 50 damage with a share of 0.4 gives 20.
            // Dps scales this by the fire dot multiplier, or by 1 when there is no stat set.
            float build = Mathf.Max(0f, p.Damage) * Mathf.Max(0f, RangedSkills.Val("tech-pitch-grenade", "share"));
            var layer = new GroundLayer
            {
                Type = GroundType.Fire,
                Dps = build * (set != null ? DotMultiplier.Of(set, DmgType.Fire, Subject.GroundEffect) : 1f),
                Build = build,
                BuildBonus = set != null
                    ? set.Get(Stat.AilmentBuildPct, Subjects.Of(Subject.GroundEffect, Subject.Burning))
                    : 0f,
                Effect = 1f,
                Ref = build
            };
            GroundEffects.Legacy(me, GroundSource.EmberTrail, p.At, p.Radius, secs, new[] { layer }, 1);
            RangedFx.Play(RangedFx.Cue.PitchIgnite, p.At, Vector3.up, 1f, 0f, p.Id);
        }

        /// <summary>
        /// Plays the end cue for unlit patches and retracts every patch, lit ones included, before
        /// emptying the list.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (var p in live)
            {
                if (!p.Lit)
                    RangedFx.Play(RangedFx.Cue.PitchGone, p.At, Vector3.up, 1f, 0f, p.Id);
            }
            foreach (var p in live)
                Net.Out(p.Id);
            live.Clear();
        }

        /// <summary>Routed RPCs announcing patches to every peer, retracting them, and asking
        /// a patch's owner to ignite it.</summary>
        private static class Net
        {
            /// <summary>
            /// These names must match on every peer for the handlers to fire.
            /// </summary>
            private const string LayRpc = "PT_PitchLay";
            private const string OutRpc = "PT_PitchOut";
            private const string FireRpc = "PT_PitchFire";
            /// <summary>
            /// The instance the handlers were registered on; a new ZRoutedRpc instance causes them
            /// to be registered again.
            /// </summary>
            private static ZRoutedRpc registered;

            internal static void Register()
            {
                var rpc = ZRoutedRpc.instance;
                if (rpc == null || registered == rpc)
                    return;
                rpc.Register<long, Vector3, float, float>(LayRpc, (long sender, long id, Vector3 at, float r, float secs) =>
                {
                    // Ignores announcements of this peer's own patches. A remote radius is held to
                    // 0..30 and a lifetime to 0..120 s.
                    if (Own(id) == null)
                        known[id] = new Known
                        {
                            At = at,
                            Radius = Mathf.Clamp(r, 0f, 30f),
                            Until = Time.time + Mathf.Clamp(secs, 0f, 120f)
                        };
                });
                // Removing an unknown id does nothing.
                rpc.Register<long>(OutRpc, (long sender, long id) => known.Remove(id));
                rpc.Register<long>(FireRpc, (long sender, long id) =>
                {
                    try
                    {
                        // Only the owner finds the patch in its live list; every other peer
                        // ignores the request.
                        Patch mine = Own(id);
                        Player me = Player.m_localPlayer;
                        if (mine != null && !mine.Lit && me != null)
                            Ignite(me, mine);
                    }
                    catch (Exception e)
                    {
                        Guard.Report("pitch grenade fire", e);
                    }
                });
                registered = rpc;
            }

            internal static void Lay(long id, Vector3 at, float r, float secs)
            {
                // Registering before each send means the handlers exist on this peer even if
                // OnSpawned has not run.
                Register();
                // Target 0 sends the RPC to every peer.
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, LayRpc, id, at, r, secs);
            }

            internal static void Out(long id)
            {
                Register();
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, OutRpc, id);
            }

            /// <summary>Asks a remote patch's owner to ignite it; only the owner has it in its
            /// live list.</summary>
            internal static void Fire(long id)
            {
                Register();
                FireAsks++;
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, FireRpc, id);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class HookSpawn
        {
            private static void Postfix() => Net.Register();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Tick
        {
            /// <summary>
            /// Local player only, and skipped while there are no patches. nextTick moves before
            /// Run, so a throwing Run still waits half a second.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (!RangedSkills.Local(__instance) || live.Count == 0 || Time.time < nextTick)
                    return;
                nextTick = Time.time + 0.5f;
                try
                {
                    Run(__instance);
                }
                catch (Exception e)
                {
                    Guard.Report("pitch grenade", e);
                }
            }
        }

        /// <summary>Fire damage on a character ignites patches around it.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class FireHit
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // Any damage carrying more than 0.01 fire ignites patches around the damaged
                // character, on whichever peer processes the damage.
                if (live.Count + known.Count == 0 || hit == null || __instance == null ||
                    hit.m_damage.m_fire <= 0.01f)
                    return;
                FireAt(__instance.transform.position);
            }
        }

        /// <summary>A fire projectile landing ignites patches around the landing, on the peer
        /// that owns the projectile.</summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        [HarmonyPriority(Priority.Last)]
        private static class FireShot
        {
            private static void Postfix(Projectile __instance, Vector3 hitPoint, bool water, bool __runOriginal)
            {
                if (!__runOriginal || water || live.Count + known.Count == 0 ||
                    __instance.m_damage.m_fire <= 0.01f)
                    return;
                // Only the peer that owns the projectile, or a projectile without a valid network
                // view, ignites patches, so one landing is not handled on several peers.
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && !nview.IsOwner())
                    return;
                FireAt(hitPoint);
            }
        }

        /// <summary>A fire area effect ignites patches around it, on the peer that owns it.</summary>
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
        [HarmonyPriority(Priority.Last)]
        private static class FireBlast
        {
            private static void Postfix(Aoe __instance, Character owner)
            {
                if (live.Count + known.Count == 0 || __instance.m_damage.m_fire <= 0.01f)
                    return;
                // The network view may sit on a parent of the area effect.
                ZNetView nview = __instance.GetComponentInParent<ZNetView>();
                if (nview != null && nview.IsValid() && !nview.IsOwner())
                    return;
                FireAt(__instance.transform.position);
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class Exit
        {
            private static void Prefix()
            {
                // Clears patch state so it does not carry into the next session. Register notices
                // the new RPC instance by itself.
                live.Clear();
                known.Clear();
            }
        }
    }
}
