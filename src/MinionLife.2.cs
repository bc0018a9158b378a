using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>The tether and ageing of a bought companion. Born stamps the ZDO; after Life seconds it is gone.</summary>
    public sealed class MinionLife : MonoBehaviour
    {
        public const string BornKey = "pt_minion_born";
        public const string LifeKey = "pt_minion_life";
        public const string QualityKey = "pt_minion_q";
        public const string KeeperKey = "pt_minion_keeper";
        public const string CostKey = "pt_minion_cost";
        public const string BaseLifeKey = "pt_minion_life0";
        public const string QualityDoneKey = "pt_minion_qdone";
        Character c;
        ZNetView nv;
        MonsterAI ai;
        float baseSpeed, baseRun, baseWalk, baseAlert;
        float nextLook, nextStats, nextKeep, nextForm;
        bool scaled, sped;
        public static readonly UnityEngine.Color LowMarkColour = new UnityEngine.Color(0.55f, 1f, 0.82f);
        internal float Shield, ShieldMax;
        float nextMark;
        GameObject lowMark;
        const float LargestBody = 15f;
        public float WardLeft { get { return AppliedWard.LeftOn(GetComponent<Character>()); } }

        void Awake()
        {
            c = GetComponent<Character>();
            nv = GetComponent<ZNetView>();
            ai = GetComponent<MonsterAI>();
            if (c != null) { baseSpeed = c.m_speed; baseRun = c.m_runSpeed; baseWalk = c.m_walkSpeed; }
            if (ai != null) baseAlert = ai.m_alertRange;
        }

        public void Begin() { scaled = false; Scale(); }

        public bool Active { get { return nv != null && nv.IsValid() && nv.GetZDO().GetLong(BornKey, 0) != 0; } }
        public long Born { get { return nv != null && nv.IsValid() ? nv.GetZDO().GetLong(BornKey, 0) : 0; } }

        /// <summary>The player's word, not the expiry: takes back the plain dues it was paid with.</summary>
        public void Dismiss()
        {
            if (nv != null && nv.IsValid()) { MinionReserve.Drop(nv.GetZDO().m_uid); Expire(); }
        }

        public static bool IsActive(Character c) { var m = c != null ? c.GetComponent<MinionLife>() : null; return m != null && m.Active; }

        void Start() { StarterStaves.ClaimVanilla(c); }
        public float Elapsed
        {
            // Ticks are 100 ns units, so dividing by 1e7 gives seconds; a missing Born stamp
            // defaults to now and reads as zero elapsed.
            get { return nv != null && nv.IsValid() && ZNet.instance != null ? (float)((ZNet.instance.GetTime().Ticks - nv.GetZDO().GetLong(BornKey, ZNet.instance.GetTime().Ticks)) / 1e7) : 0f; }
        }
        /// <summary>
        /// An unset life reads as LargestBody seconds, the same fallback used for the base life.
        /// </summary>
        public float Life { get { return nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(LifeKey, LargestBody) : LargestBody; } }
        /// <summary>A negative life: there is no age to count.</summary>
        public bool Endless { get { return Life < 0f; } }
        public long KeeperId { get { return nv != null && nv.IsValid() ? nv.GetZDO().GetLong(KeeperKey, 0) : 0; } }
        public Player Keeper { get { long id = KeeperId; foreach (var p in Player.GetAllPlayers()) if (p != null && p.GetPlayerID() == id) return p; return null; } }

        void Scale()
        {
            // Only the owner scales, and only once per Begin; Update retries until ownership and a
            // valid view arrive.
            if (scaled || c == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            scaled = true;
            int q = nv.GetZDO().GetInt(QualityKey, 1);
            // Each quality step above 1 adds a quarter: quality 3 gives 1.5 times max health,
            // quality 1 or less gives none.
            float qMul = 1f + 0.25f * Mathf.Max(0, q - 1);
            var z = nv.GetZDO();
            // The ZDO flag keeps the health boost from stacking when another client takes
            // ownership and scales again.
            if (qMul > 1f && !z.GetBool(QualityDoneKey, false))
            {
                EnemyDifficulty.SetScaledMaxHealth(c, c.GetMaxHealth() * qMul);
                c.SetHealth(c.GetMaxHealth());
                z.Set(QualityDoneKey, true);
            }
            ShieldMax = CreatureBonuses.MinionShield(c);
            Shield = ShieldMax;
        }

        void Update()
        {
            if (c == null || nv == null || !nv.IsValid() || c.IsDead() || !Active) return;
            // Keep and the low mark run on every client, because they act for the local player;
            // everything below needs ownership.
            if (Time.time >= nextKeep) { nextKeep = Time.time + 1f; Keep(); }
            if (Time.time >= nextMark) { nextMark = Time.time + 0.25f; LowMark(); }
            if (!nv.IsOwner()) return;
            Scale();
            if (Time.time >= nextForm) { nextForm = Time.time + 0.5f; SkeletonForms.Keep(this, c, nv); }

            float e = Elapsed, life = Life;
            // A negative life is endless, so no expiry or fading applies.
            if (life >= 0)
            {
                if (e >= life) { Expire(); return; }
                /// <summary>Fading: health tapers to nothing across the duration.</summary>
                float cap = c.GetMaxHealth() * (1f - e / life);
                // Never drops health below 1 here, so fading alone does not kill; Expire removes
                // it when the time runs out.
                if (c.GetHealth() > cap) c.SetHealth(Mathf.Max(1f, cap));
            }

            if (Time.time >= nextStats) { nextStats = Time.time + 1f; Stats(); }

            float regen = CreatureBonuses.MinionRegen(c);
            // Regen is a fraction of max health per second: 0.02 heals 2% of max each second.
            if (regen > 0f && c.GetHealth() < c.GetMaxHealth()) c.Heal(c.GetMaxHealth() * regen * Time.deltaTime, false);
            // The shield waits 3 seconds after the last hit, then refills a fifth of its maximum
            // per second, full from empty in 5 seconds.
            if (ShieldMax > 0f && Shield < ShieldMax && Time.time - lastHit > 3f)
                Shield = Mathf.Min(ShieldMax, Shield + ShieldMax * 0.2f * Time.deltaTime);

            float spd = CreatureBonuses.MinionAttackSpeed(c);
            if (c.InAttack() && !Mathf.Approximately(spd, 0f))
            {
                // Attack speed is an offset from 1, floored so the animation never falls below 0.3
                // speed.
                c.m_zanim?.SetSpeed(Mathf.Max(0.3f, 1f + spd));
                sped = true;
            }
            else if (sped) { c.m_zanim?.SetSpeed(1f); sped = false; }

            if (Time.time >= nextLook) { nextLook = Time.time + 0.5f; Seek(); }
        }

        /// <summary>Whether the low-health mark is shown on this one.</summary>
        public bool LowMarked { get { return lowMark != null; } }

        void LowMark()
        {
            bool want = !Env.Headless && CreatureBonuses.LowHealthRows(c);
            // Acts only when the wanted state differs from what is shown, so the sparks are not
            // rebuilt every quarter second.
            if (want == (lowMark != null)) return;
            if (want)
            {
                var p = Player.m_localPlayer;
                if (p != null)
                {
                    lowMark = ChargedAttackFx.Sparks(p, transform, LowMarkColour);
                    // Raised to 60% of body height, at least 0.6 units.
                    if (lowMark != null) lowMark.transform.localPosition = Vector3.up * Mathf.Max(0.6f, c.GetHeight() * 0.6f);
                }
            }
            else
            {
                ChargedAttackFx.StopSparks(lowMark);
                lowMark = null;
            }
        }

        void Keep()
        {
            var p = Player.m_localPlayer;
            // Only the keeper's own client keeps the reserve and the throne trim for this one.
            if (p == null || KeeperId != p.GetPlayerID()) return;
            RadiusJewels.TrimThrone(p);
            var z = nv.GetZDO();
            // An endless companion starts ageing once the keeper loses the deathless stat: it is
            // stamped born now with a life worked from its base.
            bool start = Endless && !StarterStaves.Deathless(Progress.Current?.Stats) && nv.IsOwner();
            if (start)
            {
                float life = StarterStaves.LifeOf(z.GetFloat(BaseLifeKey, LargestBody), Progress.Current?.Stats);
                z.Set(BornKey, ZNet.instance.GetTime().Ticks);
                z.Set(LifeKey, life);
                MinionReserve.Hold(z.m_uid, z.GetFloat(CostKey, 0f), life, false);
            }
            else
            {
                float plain = z.GetFloat(CostKey, 0f);
                // Re-registers the paid cost after a reload or owner change, with the life that is
                // left, or -1 while endless.
                if (plain > 0f && !MinionReserve.Holds(z.m_uid))
                    MinionReserve.Hold(z.m_uid, plain, Endless ? -1f : Mathf.Max(0f, Life - Elapsed), false);
            }
        }

        void Stats()
        {
            // Movement is floored at a fifth of base speed however negative the bonus.
            float mul = Mathf.Max(0.2f, 1f + CreatureBonuses.MinionMoveSpeed(c));
            c.m_speed = baseSpeed * mul;
            c.m_runSpeed = baseRun * mul;
            c.m_walkSpeed = baseWalk * mul;

            ShieldMax = CreatureBonuses.MinionShield(c);
            if (Shield > ShieldMax) Shield = ShieldMax;

            // Alert range reaches at least 5 beyond the seek radius so found targets are engaged.
            if (ai != null) ai.m_alertRange = Mathf.Max(baseAlert, Radius() + 5f);
        }

        /// <summary>
        /// Base seek radius is 10; aggression scales it, floored at 2.
        /// </summary>
        public float Radius() { return 10f * Mathf.Max(0.2f, 1f + CreatureBonuses.MinionAggression(c)); }

        static readonly AccessTools.FieldRef<MonsterAI, Character> target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        static readonly System.Reflection.MethodInfo havePath = AccessTools.Method(typeof(BaseAI), "HavePath");
        static readonly List<Character> near = new List<Character>();

        void Seek()
        {
            // Never overrides a target the AI already has, nor one picked mid-swing.
            if (ai == null || target(ai) != null || c.InAttack()) return;
            var w = (c as Humanoid)?.GetCurrentWeapon();
            bool ranged = w?.m_shared?.m_attack != null && w.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile;
            float want = ranged ? Mathf.Max(Radius(), w.m_shared.m_aiAttackRange) : Radius();
            near.Clear();
            // Searches wider by LargestBody so big bodies whose edge is in reach are found;
            // distance below is measured to their edge.
            Character.GetCharactersInRange(transform.position, want + LargestBody, near);
            Character best = null;
            float bestD = float.MaxValue;
            foreach (var o in near)
            {
                if (o == null || o == c || o.IsDead() || !BaseAI.IsEnemy(c, o)) continue;
                float d = Mathf.Max(0f, Vector3.Distance(o.transform.position, transform.position) - o.GetRadius());
                if (d > want || d >= bestD) continue;
                // In sight for a ranged weapon, otherwise a path has to reach it.
                if ((ranged && ai.CanSeeTarget(o)) || havePath == null || (bool)havePath.Invoke(ai, new object[] { o.transform.position })) { best = o; bestD = d; }
            }
            if (best != null) { target(ai) = best; ai.Alert(); }
        }

        void Expire()
        {
            if (nv == null || !nv.IsValid()) return;
            // Tamed creatures are unsummoned over RPC for everyone; others are destroyed only by
            // the owner.
            if (GetComponent<Tameable>() != null) { nv.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon"); return; }
            if (!nv.IsOwner()) return;
            ZNetScene.instance?.Destroy(gameObject);
        }

        /// <summary>Resistances, armour, ward and shield, in that order, on a blow that reaches a charge.</summary>
        internal void Take(HitData hit)
        {
            lastHit = Time.time;
            // Elemental resistance is capped at 75%; physical damage is left to armour.
            float r = Mathf.Clamp(CreatureBonuses.MinionResist(c), 0f, 0.75f);
            if (r > 0f) { hit.m_damage.m_fire *= 1f - r; hit.m_damage.m_frost *= 1f - r; hit.m_damage.m_lightning *= 1f - r; hit.m_damage.m_poison *= 1f - r; hit.m_damage.m_spirit *= 1f - r; }
            float a = CreatureBonuses.MinionArmour(c);
            if (a > 0f) hit.ApplyArmor(a);
            /// <summary>Its own ward, before the shield behind it: what the ward takes the shield does not, and a thing with none loses nothing.</summary>
            AppliedWard.Of(c)?.Absorb(hit, c);
            // A blow the shield absorbs fully is scaled to zero; a partial one keeps the
            // remainder: shield 30 against 50 leaves 20, a factor of 0.4.
            if (Shield <= 0f) return;
            float d = hit.GetTotalDamage();
            if (d <= 0f) return;
            float take = Mathf.Min(Shield, d);
            Shield -= take;
            hit.m_damage.Modify(Mathf.Max(0f, (d - take) / d));
        }

        float lastHit = -99f;

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class Hits
        {
            /// <summary>
            /// Priority 600 runs this ahead of default patches so later ones see the reduced
            /// damage.
            /// </summary>
            [HarmonyPriority(600)]
            static bool Prefix(Character __instance, HitData hit)
            {
                // Only the owner applies damage, so rolls and shield draws happen once.
                if (__instance == null || hit == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return true;
                var l = __instance.GetComponent<MinionLife>();
                var atk = hit.GetAttacker();
                if (l != null && l.Active)
                {
                    /// <summary>A bought ally is one of the player's own people: a friendly player's blow does not hurt it, though a shield it carries still lands.</summary>
                    var pp = atk as Player;
                    if (pp != null && !BaseAI.IsEnemy(pp, __instance))
                    {
                        if (hit.m_statusEffectHash != 0 && ObjectDB.instance?.GetStatusEffect(hit.m_statusEffectHash) is SE_Shield) __instance.GetSEMan().AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
                        // Skipping the original drops the friendly blow entirely.
                        return false;
                    }
                    l.Take(hit);
                }
                var from = atk != null ? atk.GetComponent<MinionLife>() : null;
                if (from == null || !from.Active) return true;
                float crit = Mathf.Clamp01(CreatureBonuses.MinionCritChance(atk));
                // A crit multiplies damage by 1.5 plus the crit damage bonus: a 0.5 bonus makes it
                // double.
                if (crit > 0f && UnityEngine.Random.value < crit) hit.m_damage.Modify(1.5f + Mathf.Max(0f, CreatureBonuses.MinionCritDamage(atk)));
                return true;
            }
        }

    }
}
