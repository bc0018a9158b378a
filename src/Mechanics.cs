/*
 * Melee hits from the local player queue delayed copies in a shared pending list. A Player.Update
 * postfix draws each copy's ghost shortly before it is due, then strikes a hostile near the first
 * target and spreads to extra nearby foes. When chains are bought, a copy that lands can queue the
 * next generation through Continue. Copies carry a sentinel skill level so other code can tell
 * them apart, and a weak table ties each delivered copy back to its queued entry. Terrain-shaping
 * prefabs are cloned at scaled radii when the object database fills and swapped in when pickaxes
 * hit ground or soil pieces are placed, while finalizers around picking, player update steps and
 * food totals report and swallow throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;

namespace PassiveTree
{
    /// A strike from nowhere: the attack already in your hand, arriving again a
    /// fraction of a second later near the target it hit. It carries the damage
    /// you dealt and the weapon's stagger.
    public static class Phantoms
    {
        /// <summary>
        /// One queued copy. Attack is who swings, and Near is where to search, with Around as the
        /// fallback once Near is dead. AttackId and Generation place it in an action and a chain.
        /// Damage and Stagger are what it carries, Chance and Decay are the odds passed to later
        /// generations, When is the due time, and Target is the foe chosen when its ghost was
        /// drawn.
        /// </summary>
        class Pending
        {
            public Attack Attack;
            public Character Near;
            public Vector3 Around;
            public int AttackId;
            public int Generation;
            public HitData.DamageTypes Damage;
            public HitData Source;
            public float Chance;
            public float Decay;
            public float When;
            public float Stagger;
            public bool Chain;
            public bool Shown;
            public Character Target;
        }
        /// <summary>
        /// Shared queue of waiting copies. Enqueue fills it, Tick drains it newest first, and it is
        /// emptied on local death or on shutdown; it never grows past MaxPending.
        /// </summary>
        static readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Links each delivered copy's HitData to the entry that made it, so Continue can read its
        /// chain settings when the copy lands. Weak keys let an entry go along with its hit.
        /// </summary>
        static readonly ConditionalWeakTable<HitData, Pending> copies =
            new ConditionalWeakTable<HitData, Pending>();
        /// <summary>
        /// Sentinel written into m_skillLevel of every copy. Is compares against it exactly, so
        /// Copy and Is must keep using this same constant.
        /// </summary>
        const float Marker = -314162.25f;
        /// <summary>
        /// Running totals of copies struck and of those whose crit factor differed from 1;
        /// LastStagger keeps the stagger multiplier of the latest copy.
        /// </summary>
        public static int Made;
        public static int Crits;
        public static float LastStagger;
        const int MaxPending = 96;

        /// Whether a hit is a copy, told apart by its marker skill level.
        public static bool Is(HitData hit)
        {
            // All three fields that Copy sets must match together; the exact sentinel level is
            // what sets a copy apart from an ordinary skill-less hit.
            return hit != null
                && hit.m_skill == Skills.SkillType.None
                && hit.m_skillRaiseAmount == 0f
                && hit.m_skillLevel == Marker;
        }

        /// <summary>
        /// Builds a fresh player hit with the given damage scaled by phantom.damage and the stagger
        /// scaled by phantom.stagger, and writes the marker fields that Is checks.
        /// </summary>
        public static HitData Copy(HitData.DamageTypes damage, Character attacker,
                                   Vector3 point, Vector3 direction, float stagger)
        {
            HitData hit = new HitData();
            hit.m_damage = damage;
            hit.m_point = point;
            hit.m_dir = direction;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.m_backstabBonus = 1f;
            hit.m_staggerMultiplier = stagger * Tunables.Of("phantom.stagger");
            hit.m_skill = Skills.SkillType.None;
            hit.m_skillRaiseAmount = 0f;
            hit.m_skillLevel = Marker;
            hit.m_hitType = HitData.HitType.PlayerHit;
            // Modify scales every damage type at once: with phantom.damage at 0.5, a hit of 40
            // slash and 10 fire becomes 20 slash and 5 fire.
            hit.m_damage.Modify(Tunables.Of("phantom.damage"));
            hit.SetAttacker(attacker);
            return hit;
        }

        /// A copy that landed queues the next generation, while chains are bought.
        public static void Continue(Character target, HitData hit)
        {
            // The chain goes on only for a marked copy found in the table whose entry chains and
            // which landed on a valid target; anything else ends it.
            if (!Is(hit) || !copies.TryGetValue(hit, out Pending origin)
                || !origin.Chain || !ChargedAttacks.ValidTarget(target, hit))
            {
                return;
            }
            // The next generation inherits every setting but is one higher, so the decay power in
            // Enqueue grows by one each step and the count shrinks toward zero.
            Enqueue(origin.Attack, target, origin.AttackId, origin.Generation + 1,
                    origin.Damage, origin.Source, origin.Stagger, origin.Chance,
                    origin.Decay, true);
        }

        /// <summary>
        /// Scratch lists reused by Pick and Spread. Each clears both before filling them, so a call
        /// must be done with them before the other runs.
        /// </summary>
        static readonly List<Character> near = new List<Character>();
        static readonly List<Character> pool = new List<Character>();

        /// Copies for a fractional value. The whole part happens and the rest
        /// happens on the roll: 3.5 is three or four, never more.
        public static int Count(float chance)
        {
            if (chance <= 0f)
            {
                return 0;
            }
            // The small epsilon keeps values a hair under a whole number from losing a copy:
            // 1.99995 floors to 2 and leaves no part to roll. For 3.5, the floor is 3 and the part
            // is 0.5, and a Random.value under 0.5 makes it 4.
            float chosen = Mathf.Floor(chance + 0.0001f);
            float part = chance - chosen;
            if (part > 0.0001f && UnityEngine.Random.value < part)
            {
                chosen += 1f;
            }
            return (int)chosen;
        }

        /// <summary>
        /// Entry point for a real melee hit. It checks the hit and target, reads the copy count and
        /// chain stats for this hit's subject, reshapes stagger, strips any crit from the damage,
        /// then queues generation one for the local player's current or previous attack.
        /// </summary>
        public static void OnHit(Character target, HitData hit, StatSet s)
        {
            if (s == null || target == null || hit == null)
            {
                return;
            }
            if (!HitKinds.IsMeleeAttackHit(hit))
            {
                return;
            }
            if (!ChargedAttacks.ValidTarget(target, hit))
            {
                return;
            }
            Subjects subject = HitContext.Of(hit);
            // One value decides how many, and a kind with none set at all stays off
            // without asking the hook. The hook can grant extra copies without the
            // tree knowing about it.
            float chance = s.Get(Stat.PhantomStrikeChance, subject);
            if (chance <= 0f && Extra == null)
            {
                return;
            }
            // Copies replay the local player's own attack. A hit whose attack belongs to another
            // character, or that has no weapon, queues nothing.
            Player player = Player.m_localPlayer;
            Attack attack = player != null
                ? (player.m_currentAttack ?? player.m_previousAttack) : null;
            if (attack == null || attack.m_weapon == null || attack.m_character != player)
            {
                return;
            }
            int granted = 0;
            if (Extra != null)
            {
                // Extra is asked only here, after the attack checks; a negative answer counts as
                // zero.
                granted = Mathf.Max(0, Extra(target, hit, s));
            }
            if (chance <= 0f && granted <= 0)
            {
                return;
            }
            bool chain = s.Get(Stat.PhantomStrikeChain, subject) > 0f;
            // Decay is the chain chance multiplier read for phantom strikes. Without chains it is
            // 1, and only generation one is ever queued anyway.
            float decay = chain ? s.MulOf(Stat.ProcChainChancePct,
                                          Subjects.Of(Subject.PhantomStrike)) : 1f;
            // A multiplier of 100 or more is replaced by Effects.StaggerShare rather than carried
            // over.
            float stagger = hit.m_staggerMultiplier >= 100f ? Effects.StaggerShare : hit.m_staggerMultiplier;
            WeaponProfile profile = CriticalHits.WeaponOf(hit);
            bool alt = CriticalHits.IsAlternative(hit);
            // The stagger increase is computed twice, once as the hit stands and once with the
            // Phantom tag pushed, and the copy keeps their ratio. For example, 1.5 plain and 1.2
            // as a phantom scale stagger by 0.8. The 0.01 floor keeps the divisor above zero.
            float requested = Math.Max(0.01f, 1f + Effects.StaggerInc(profile, s, alt, hit.m_damage));
            HitTag tag = HitContext.Push(HitTag.Phantom);
            float granted_;
            // The finally pops the tag even if the stat lookup throws, so the context stack stays
            // balanced.
            try { granted_ = 1f + Effects.StaggerInc(profile, s, alt, hit.m_damage); }
            finally { HitContext.Pop(tag); }
            stagger *= Math.Max(0f, granted_) / requested;
            HitData.DamageTypes copyDamage = hit.m_damage;
            // Damage is divided by the crit factor so copies start from the uncritical value: a
            // 120 hit with factor 2 queues 60. Strike rolls its own crit later.
            float crit = CriticalHits.CritFactorOf(hit);
            if (crit > 0f && !Mathf.Approximately(crit, 1f))
            {
                copyDamage.Modify(1f / crit);
            }
            Enqueue(attack, target, CriticalHits.AttackOf(hit), 1,
                copyDamage, hit, stagger, chance, decay, chain, granted);
        }

        static void Enqueue(Attack attack, Character target, int attackId, int generation,
                            HitData.DamageTypes damage, HitData source, float stagger,
                            float chance, float decay, bool chain, int extra = 0)
        {
            // Chance fades by decay for each generation past the first. With chance 1.5, decay 0.5
            // and generation 3, the value is 1.5 × 0.25 = 0.375, giving zero or one copy plus any
            // extra.
            int count = Count(chance * Mathf.Pow(decay, generation - 1)) + Mathf.Max(0, extra);
            float delay = Tunables.Of("phantom.delay");
            float interval = Tunables.Of("phantom.interval");
            // Entries past the cap are dropped. Copies are spaced by interval after the first
            // delay, so i = 2 is due at delay + 2 × interval.
            for (int i = 0; i < count && pending.Count < MaxPending; i++)
            {
                pending.Add(new Pending
                {
                    Attack = attack,
                    Near = target,
                    Around = target.transform.position,
                    AttackId = attackId,
                    Generation = generation,
                    Damage = damage,
                    Source = source,
                    Stagger = stagger,
                    Chance = chance,
                    Decay = decay,
                    Chain = chain,
                    When = Time.time + delay + interval * i
                });
            }
        }

        /// Strikes are an area, not a lock: a copy picks among the hostiles around
        /// the first target, or around where it stood once it has died.
        static Character Pick(Character me, Pending p)
        {
            // The search centres on the first target while it lives, else on the position saved
            // when the entry was queued.
            Vector3 around = p.Near != null && !p.Near.IsDead()
                ? p.Near.transform.position : p.Around;
            near.Clear();
            pool.Clear();
            AreaReach.InRange(around, Radius(), near);
            foreach (Character character in near)
            {
                if (HitBuilder.Hostile(me, character) && !character.IsTeleporting())
                {
                    pool.Add(character);
                }
            }
            if (pool.Count == 0)
            {
                return null;
            }
            // Choose may name any pool member or return null to fall back to a uniform random
            // pick. It is given the first target only while that target is alive.
            if (Choose != null)
            {
                Character chosen = Choose(me, p.Near != null && !p.Near.IsDead() ? p.Near : null,
                                          pool);
                if (chosen != null)
                {
                    return chosen;
                }
            }
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        /// <summary>
        /// Delivers one due copy. It keeps the target picked at ghost time if Still approves, else
        /// picks afresh, then builds a marked hit, applies a fresh crit roll, records the entry,
        /// plays effects unless OwnImpact handles them, delivers the hit and spreads it.
        /// </summary>
        static void Strike(Pending p)
        {
            Attack attack = p.Attack;
            Humanoid me = attack != null ? attack.m_character : null;
            if (me == null || me.IsDead() || attack.m_weapon == null)
            {
                return;
            }
            Character target = Still(me, p) ? p.Target : Pick(me, p);
            if (target == null)
            {
                return;
            }
            Vector3 aim = target.GetCenterPoint() - me.GetCenterPoint();
            // The hit point sits on the target's side facing the attacker, at most 0.6 units in
            // from its centre along the aim line.
            Vector3 point = target.GetCenterPoint() - aim.normalized
                * Mathf.Min(target.GetRadius(), 0.6f);
            HitData hit = Copy(p.Damage, me, point, aim.normalized, p.Stagger);
            // The copy strikes again, so a critical hit is allowed to reach it.
            float crit = CriticalHits.PhantomCrit(target, p.Source, Progress.Current?.Stats);
            if (!Mathf.Approximately(crit, 1f))
            {
                hit.m_damage.Modify(crit);
                Crits++;
            }
            LastStagger = hit.m_staggerMultiplier;
            // The entry is registered before delivery, so Continue can find it once this hit
            // lands.
            copies.Add(hit, p);
            if (Shape != null)
            {
                Shape(target, hit, p.Source, p.AttackId);
            }
            // When OwnImpact returns true, both the weapon hit effect and the wave cue are
            // skipped.
            if (OwnImpact == null || !OwnImpact())
            {
                attack.m_weapon.m_shared.m_hitEffect.Create(point, Quaternion.identity,
                    null, 1f, -1, me.GetZDOID());
                WaveFx.Play(WaveFx.Cue.Phantom, point, aim, 0.8f);
            }
            HitBuilder.Deliver(target, hit, HitTag.Phantom);
            Made++;
            Link.Count("mech.phantom", 1);
            // The crit rolled for this copy is passed along so the spread hits match it.
            Spread(p, me, target, crit);
        }

        /// Extra targets around the struck one, nearest first, each take a copy of
        /// the same hit.
        static void Spread(Pending p, Character me, Character target, float crit)
        {
            StatSet s = Progress.Current?.Stats;
            if (s == null)
            {
                return;
            }
            // StrikeTargets for phantom strikes sets how many extra foes take the hit, closest
            // first. Spread hits copy damage and crit but are never added to copies, so Continue
            // lets none of them chain.
            int targets = Discrete.Count(s.Get(Stat.StrikeTargets, Subjects.Of(Subject.PhantomStrike).Require(Subject.PhantomStrike, Subject.None)));
            if (targets <= 0)
            {
                return;
            }
            near.Clear();
            pool.Clear();
            AreaReach.InRange(target.transform.position, Radius(), near);
            foreach (Character character in near)
            {
                if (character != target && HitBuilder.Hostile(me, character)
                    && !character.IsDead() && !character.IsTeleporting())
                {
                    pool.Add(character);
                }
            }
            Vector3 at = target.transform.position;
            // Comparing squared distances gives the same order as true distances without taking a
            // square root.
            pool.Sort((x, y) =>
            {
                float dx = (x.transform.position - at).sqrMagnitude;
                return dx.CompareTo((y.transform.position - at).sqrMagnitude);
            });
            for (int i = 0; i < pool.Count && i < targets; i++)
            {
                Character next = pool[i];
                Vector3 direction = (next.GetCenterPoint() - me.GetCenterPoint()).normalized;
                Vector3 point = next.GetCenterPoint()
                    - direction * Mathf.Min(next.GetRadius(), 0.6f);
                HitData hit = Copy(p.Damage, me, point, direction, p.Stagger);
                if (!Mathf.Approximately(crit, 1f))
                {
                    hit.m_damage.Modify(crit);
                }
                WaveFx.Play(WaveFx.Cue.Phantom, point, direction, 0.6f);
                HitBuilder.Deliver(next, hit, HitTag.Phantom);
                Spreads++;
            }
        }

        /// <summary>
        /// A target chosen at ghost time stays valid only while it is alive, not teleporting,
        /// hostile and still inside the radius around the current search centre; otherwise Strike
        /// picks again.
        /// </summary>
        static bool Still(Character me, Pending p)
        {
            Character target = p.Target;
            if (target == null || target.IsDead() || target.IsTeleporting()
                || !HitBuilder.Hostile(me, target))
            {
                return false;
            }
            Vector3 around = p.Near != null && !p.Near.IsDead()
                ? p.Near.transform.position : p.Around;
            float range = Radius();
            return (target.transform.position - around).sqrMagnitude <= range * range;
        }

        /// The search radius, scaled by the reach hook within bounds.
        static float Radius()
        {
            float radius = Tunables.Of("phantom.radius");
            // The Reach factor is clamped to between 0.05 and 4, so a base radius of 3 can span
            // from 0.15 to 12.
            return Reach != null
                ? radius * Mathf.Clamp(Reach(), 0.05f, 4f) : radius;
        }

        public static int Spreads;

        /// <summary>
        /// Optional hooks: Extra grants copies per hit, Shape adjusts a copy before delivery,
        /// Choose overrides the target choice, Reach scales the radius, and OwnImpact takes over
        /// impact effects.
        /// </summary>
        public static Func<Character, HitData, StatSet, int> Extra;
        public static Action<Character, HitData, HitData, int> Shape;
        public static Func<Character, Character, List<Character>, Character> Choose;
        public static Func<float> Reach;
        public static Func<bool> OwnImpact;

        public static bool Builds(HitData hit)
        {
            return Is(hit) && (HitFlags.Of(hit) & 0x1000000) != 0;
        }

        public static Func<ItemDrop.ItemData, Character, Character, Character, float, bool> Ghost;

        /// The ghost hook draws the ghost if it can; otherwise the default one does.
        static void ShowGhost(Pending q, Character me)
        {
            if (Ghost != null && Ghost(q.Attack.m_weapon, me, q.Target, q.Near, q.When))
            {
                return;
            }
            PhantomGhosts.Show(q.Attack.m_weapon, me, q.Target, q.When);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            /// <summary>
            /// Runs only for the local player's update, so queued copies advance once per frame.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || pending.Count == 0)
                {
                    return;
                }
                // Newest first, so striking removing its own entry never loses
                // the ones still waiting.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    // If the list has shrunk during this pass, the stale index is skipped rather
                    // than read.
                    if (i >= pending.Count)
                    {
                        continue;
                    }
                    // The ghost shows 0.16 seconds before the strike is due. Picking the target
                    // here lets Strike reuse it, so the ghost and the blow agree.
                    if (!pending[i].Shown && Time.time >= pending[i].When - 0.16f)
                    {
                        Pending q = pending[i];
                        // A ghost is drawn once.
                        q.Shown = true;
                        try
                        {
                            Humanoid me = q.Attack?.m_character;
                            if (me != null && !me.IsDead() && q.Attack.m_weapon != null)
                            {
                                q.Target = Pick(me, q);
                                if (q.Target != null)
                                {
                                    ShowGhost(q, me);
                                }
                            }
                        }
                        catch (Exception ex) { Guard.Report("phantom strike ghost", ex); }
                    }
                    // An entry that is both shown and due in the same frame is struck at once.
                    if (Time.time >= pending[i].When)
                    {
                        Pending p = pending[i];
                        // The entry is removed before striking, so a throw in Strike cannot leave
                        // it to fire again every frame.
                        pending.RemoveAt(i);
                        HitTag mine = HitContext.Push(HitTag.Phantom);
                        int priorAction = HitContext.ActionOverride;
                        // During the strike, hit handling sees the original attack's id. The
                        // previous override and the tag are restored in finally, even after a
                        // throw.
                        HitContext.ActionOverride = p.AttackId;
                        try
                        {
                            Strike(p);
                        }
                        catch (Exception ex)
                        {
                            Guard.Report("phantom strike", ex);
                        }
                        finally
                        {
                            HitContext.Pop(mine);
                            HitContext.ActionOverride = priorAction;
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        static class Death
        {
            static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    // Copies still waiting at death are dropped, so none fire for a dead player or
                    // after a respawn.
                    pending.Clear();
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class ExitWorld
        {
            /// <summary>
            /// Leaving the world drops the queue, since its entries hold characters and attacks
            /// from that world.
            /// </summary>
            static void Prefix() { pending.Clear(); }
        }
    }

    /// Widens the ground a pickaxe or a soil tool shapes by the Area stat, in 10%
    /// steps. Each step is a copy of the terrain operation with its radii scaled,
    /// kept on an inactive shelf and registered with the object database so the
    /// game finds it by its hash. Pickaxes go up to +150%, soil pieces to +40%.
    public static class PickaxeDigArea
    {
        const int Step = 10;
        const int MaxPct = 150;
        const int SoilMaxPct = 40;
        static Transform shelf;
        /// <summary>
        /// Cache of built copies keyed by source prefab name and percent, kept across database
        /// instances.
        /// </summary>
        static readonly Dictionary<(string, int), GameObject> variants =
            new Dictionary<(string, int), GameObject>();

        /// <summary>
        /// The holder is inactive and kept across scene loads, so copies parented to it stay
        /// dormant but persist.
        /// </summary>
        static Transform Shelf()
        {
            if (shelf != null)
            {
                return shelf;
            }
            GameObject holder = new GameObject("PT_PickaxeDigOps");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            shelf = holder.transform;
            return shelf;
        }

        /// <summary>
        /// Only the level, raise, smooth and paint radii scale; every other setting keeps its
        /// value.
        /// </summary>
        static void Scale(TerrainOp.Settings s, float k)
        {
            s.m_levelRadius *= k;
            s.m_raiseRadius *= k;
            s.m_smoothRadius *= k;
            s.m_paintRadius *= k;
        }

        static GameObject Variant(ObjectDB db, GameObject prefab, int pct)
        {
            string name = Utils.GetPrefabName(prefab);
            // A cached copy is reused while Unity still holds it, and a destroyed one compares
            // equal to null and is rebuilt. Registration repeats because the database asking may
            // be a new instance.
            if (variants.TryGetValue((name, pct), out GameObject known) && known != null)
            {
                Register(db, known);
                return known;
            }
            GameObject copy = UnityEngine.Object.Instantiate(prefab, Shelf());
            copy.name = name + "_pt" + pct;
            foreach (TerrainOp op in copy.GetComponentsInChildren<TerrainOp>(true))
            {
                // The factor is 1 + pct/100, so the 30% step turns a level radius of 2 into 2.6.
                Scale(op.m_settings, 1f + pct / 100f);
            }
            variants[(name, pct)] = copy;
            Register(db, copy);
            return copy;
        }

        static void Register(ObjectDB db, GameObject copy)
        {
            if (db == null || copy == null)
            {
                return;
            }
            TerrainOp op = copy.GetComponent<TerrainOp>();
            if (op == null)
            {
                return;
            }
            if (!db.m_terrainOps.Contains(op))
            {
                db.m_terrainOps.Add(op);
            }
            // The copy is assigned by its hash rather than added, so a repeat registration
            // overwrites the entry instead of throwing.
            db.m_terrainOpsByHash[db.GetPrefabHash(copy)] = op;
        }

        static void Prepare(ObjectDB db)
        {
            if (db == null || db.m_items == null)
            {
                return;
            }
            // Placed soil pieces, not the copies already on the shelf.
            foreach (TerrainOp op in db.m_terrainOps.ToArray())
            {
                // The loop walks a snapshot because Variant adds ops to m_terrainOps. Shelf copies
                // and ops without a Piece are skipped, so copies are never copied again.
                if (op == null || (shelf != null && op.transform.parent == shelf)
                    || op.GetComponent<Piece>() == null)
                {
                    continue;
                }
                // Soil pieces get copies at 10%, 20%, 30% and 40%.
                for (int pct = Step; pct <= SoilMaxPct; pct += Step)
                {
                    Variant(db, op.gameObject, pct);
                }
            }
            // What pickaxes spawn where they hit the ground.
            HashSet<GameObject> seen = new HashSet<GameObject>();
            foreach (GameObject item in db.m_items)
            {
                ItemDrop.ItemData.SharedData shared = item != null
                    ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                GameObject spawn = shared != null ? shared.m_spawnOnHitTerrain : null;
                // seen keeps a single set of copies per spawn prefab when several pickaxes share
                // one; each such prefab gets fifteen copies, from 10% up to 150%.
                if (shared == null || shared.m_skillType != Skills.SkillType.Pickaxes
                    || spawn == null || !seen.Add(spawn)
                    || spawn.GetComponent<TerrainOp>() == null)
                {
                    continue;
                }
                for (int pct = Step; pct <= MaxPct; pct += Step)
                {
                    Variant(db, spawn, pct);
                }
            }
        }

        /// <summary>
        /// Both Awake and CopyOtherDB fill the database, so copies are built or re-registered after
        /// each of them.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class DB_Awake
        {
            static void Postfix(ObjectDB __instance) { Prepare(__instance); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class DB_Copy
        {
            static void Postfix(ObjectDB __instance) { Prepare(__instance); }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        static class PlaceSoil
        {
            /// <summary>
            /// Swapping the ref argument makes the game place the scaled copy instead of the chosen
            /// piece.
            /// </summary>
            static void Prefix(Player __instance, ref Piece piece)
            {
                if (__instance != Player.m_localPlayer || piece == null
                    || piece.GetComponent<TerrainOp>() == null)
                {
                    return;
                }
                ItemDrop.ItemData item = __instance.GetRightItem();
                if (item == null)
                {
                    return;
                }
                Loot.ItemTags tags = Loot.ItemTags.Of(item);
                if (!tags.Has("work.soil") && !tags.Has("work.plant"))
                {
                    return;
                }
                float? area = Progress.Current?.Stats?.Get(Stat.AreaPct,
                    Subjects.Of(Subject.Tool).Require(Subject.Tool, Subject.None));
                // The stat is a fraction rounded to whole 10% steps. For 0.34, that is 3.4, which
                // rounds to 3 and gives 30%. A value of 0.6 gives 60, which is clamped to 40.
                int pct = Mathf.Clamp(Mathf.RoundToInt((area ?? 0f) * 100f / 10f) * Step, 0, SoilMaxPct);
                if (pct > 0)
                {
                    piece = Variant(ObjectDB.instance, piece.gameObject, pct).GetComponent<Piece>();
                }
            }
        }

        [HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain")]
        static class Attack_SpawnOnHitTerrain
        {
            static void Prefix(Character character, ItemDrop.ItemData weapon, ref GameObject prefab)
            {
                if (prefab == null || character == null || character != Player.m_localPlayer
                    || weapon?.m_shared == null)
                {
                    return;
                }
                if (weapon.m_shared.m_skillType != Skills.SkillType.Pickaxes
                    || prefab.GetComponent<TerrainOp>() == null)
                {
                    return;
                }
                StatSet s = Progress.Current?.Stats;
                if (s == null)
                {
                    return;
                }
                // Pickaxes use the same rounding with the higher cap: 0.34 becomes 30%, and 2.0
                // becomes 200, which is clamped to 150. A value of 0.04 rounds to 0 and leaves the
                // prefab alone.
                int pct = Mathf.Clamp(Mathf.RoundToInt(s.Get(Stat.AreaPct, Subjects.Of(Subject.Pickaxes).Slotted()) * 100f / 10f) * Step, 0, MaxPct);
                if (pct <= 0)
                {
                    return;
                }
                GameObject variant = Variant(ObjectDB.instance, prefab, pct);
                if (variant != null)
                {
                    prefab = variant;
                }
            }
        }
    }

    /// A throw from Pickable.Interact is swallowed so bulk picking carries on,
    /// and reported once a session.
    [HarmonyPatch(typeof(Pickable), "Interact")]
    internal static class PickGuard
    {
        /// <summary>
        /// Set on the first throw and never reset, so only one warning is logged per session.
        /// </summary>
        static bool told;

        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(Exception __exception)
        {
            if (__exception == null)
            {
                return null;
            }
            if (!told)
            {
                told = true;
                Debug.LogWarning("[PassiveTree] Pickable.Interact threw; skipped so bulk picking continues: " + __exception);
            }
            // Returning null discards the exception so the caller carries on.
            return null;
        }
    }

    /// A throw in one of the steps Player.Update runs is reported and swallowed
    /// for the local player, so the rest of the frame still runs. Patched per step
    /// rather than through Update itself so the culprit's name reaches the report.
    [HarmonyPatch]
    internal static class PlayerFrameGuard
    {
        static readonly string[] Steps =
        {
            "UpdateActionQueue", "PlayerAttackInput", "UpdateAttach", "UpdateDoodadControls",
            "UpdateCrouch", "UpdateDodge", "UpdateCover", "UpdateStations",
            "UpdateGuardianPower", "UpdateBaseValue", "UpdateTeleport", "AutoPickup",
            "EdgeOfWorldKill", "UpdateBiome", "UpdateStealth", "UpdateModifiers",
            "UpdateFood", "UpdateEnvStatusEffects"
        };

        /// <summary>
        /// Resolves each step by name. A lookup that throws or finds nothing, or a method inherited
        /// rather than declared on Player, is left unpatched.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in Steps)
            {
                MethodInfo m = null;
                try { m = AccessTools.Method(typeof(Player), name); } catch (Exception) { }
                if (m != null && m.DeclaringType == typeof(Player))
                {
                    yield return m;
                }
            }
        }

        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(Player __instance, Exception __exception, MethodBase __originalMethod)
        {
            if (__exception == null)
            {
                return null;
            }
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                // Never swallow what belongs to someone else's player object.
                return __exception;
            }
            // Reports the throw with the failing step's name, then returns null so Update
            // continues with its next step.
            Guard.Report("player frame: " + (__originalMethod != null ? __originalMethod.Name : "?"), __exception);
            return null;
        }
    }

    /// When Player.GetTotalFoodValue throws, the totals are rebuilt from the base
    /// values and every food entry, so the figures stay available.
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class FoodTotalGuard
    {
        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(Player __instance, Exception __exception, ref float hp, ref float stamina, ref float eitr)
        {
            // Without a throw, or with no player to rebuild from, the original outcome passes
            // through unchanged.
            if (__exception == null || __instance == null)
            {
                return __exception;
            }
            Guard.Report("food sum", __exception);

            // Totals restart from base health and stamina with no base eitr, then add each
            // non-null food: a base of 25 health plus foods of 30 and 20 gives 75.
            hp = __instance.m_baseHP;
            stamina = __instance.m_baseStamina;
            eitr = 0f;
            if (__instance.m_foods != null)
            {
                foreach (Player.Food food in __instance.m_foods)
                {
                    if (food == null)
                    {
                        continue;
                    }
                    hp += food.m_health;
                    stamina += food.m_stamina;
                    eitr += food.m_eitr;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// On every player object's Awake, a spirit modifier of Immune is lowered to Normal; any other
    /// value is left as it is.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerSpirit
    {
        static void Postfix(Player __instance)
        {
            if (__instance != null && __instance.m_damageModifiers.m_spirit == HitData.DamageModifier.Immune)
            {
                __instance.m_damageModifiers.m_spirit = HitData.DamageModifier.Normal;
            }
        }
    }
}
