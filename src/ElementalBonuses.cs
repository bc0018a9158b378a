/*
 * Publishes the local player's passive-tree stat values into its ZDO as floats and reads them back
 * for any attacker. The local player's values are read live from Progress.Current.Stats, and every
 * other player's values come from its ZDO. The Publish patch runs after each Player.FixedUpdate on
 * the owning peer, at most every 0.25 s or at once when the alive/dead state flips. For each
 * listed stat and subject it writes the combined value, the flat sum, the increased share and the
 * more share, each under its own hashed key. The Read* methods build those same keys, so a stat
 * must sit in the matching publish list for remote readers to see anything but 0.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;


namespace PassiveTree;

// Publishes the local player's passive-tree bonuses onto its zdo, so whichever peer computes a hit can
// read the attacker's values: the local player reads its own stats directly, everyone else reads the zdo.
public static class ElementalBonuses
{
    /// <summary>
    /// Each prefix names one family of ZDO keys: combined value, flat sum, increased share and more
    /// share. Hash(prefix, stat, over) tells the families apart by the letter before the trailing
    /// underscore ('s', 'F', 'I', 'M') and by the length (18 or 19), so a new prefix must differ in
    /// one of those.
    /// </summary>
    const string KeyPrefix = "PT_ElementalBonus_";
    const string FlatPrefix = "PT_ElementalBonusF_";
    const string IncPrefix = "PT_ElementalBonusI_";
    const string MorePrefix = "PT_ElementalBonusM_";

    // Stats mirrored onto the player's zdo as their combined value, per subject.
    static readonly (Stat, Subject)[] Replicated =
    [
        (Stat.CarefulBuilder, Subject.None), (Stat.AilmentBuildPct, Subject.None), (Stat.AilmentBuildPct, Subject.Bleeding),
        (Stat.AilmentBuildPct, Subject.Burning), (Stat.AilmentBuildPct, Subject.Poisoning), (Stat.AilmentBuildPct, Subject.Chill),
        (Stat.AilmentBuildPct, Subject.Shock), (Stat.AilmentBuildPct, Subject.Corrosion),
        (Stat.AilmentDamagePct, Subject.None), (Stat.AilmentDamagePct, Subject.Bleeding), (Stat.AilmentDamagePct, Subject.Burning),
        (Stat.AilmentDamagePct, Subject.Poisoning), (Stat.AilmentDamagePct, Subject.Chill), (Stat.AilmentDamagePct, Subject.Shock),
        (Stat.AilmentDurationPct, Subject.None), (Stat.AilmentDurationPct, Subject.Burning), (Stat.AilmentDurationPct, Subject.Poisoning),
        (Stat.AilmentDurationPct, Subject.Chill),
        (Stat.DamagePct, Subject.Fire), (Stat.DamagePct, Subject.Elemental), (Stat.DamagePct, Subject.Poison),
        (Stat.DamagePct, Subject.Physical), (Stat.DamagePct, Subject.Area), (Stat.PoisonHealthPct, Subject.None),
        (Stat.MasteryLink3, Subject.None), (Stat.MasteryStagger1, Subject.None), (Stat.MasteryClubs2, Subject.None),
        (Stat.MasteryStagger2, Subject.None), (Stat.MasteryIgnite1, Subject.None), (Stat.MasteryIgnite2, Subject.None),
        (Stat.MasteryBleed1, Subject.None),
        (Stat.Restore, Subject.OfEitr), (Stat.Restore, Subject.OfHealth),
        (Stat.AilmentDamagePct, Subject.VsMoving), (Stat.BleedWhileMoving, Subject.None), (Stat.StatusDurationPct, Subject.None),
        (Stat.TamedDamagePct, Subject.None), (Stat.TamedDamagePct, Subject.FedCompanion), (Stat.MinionDamagePct, Subject.NearKeeper),
        (Stat.TamingSpeedPct, Subject.None), (Stat.FeedDurationPct, Subject.None), (Stat.BreedChancePct, Subject.None),
        (Stat.MinionDamagePct, Subject.None),
        (Stat.ThornsBurstPct, Subject.None),
        (Stat.AreaPct, Subject.None),
        (Stat.BleedBurstPct, Subject.None),
        (Stat.ItemQuantityPct, Subject.None), (Stat.ExtraChance, Subject.BossFragment),
        (Stat.DamagePct, Subject.None), (Stat.DamagePct, Subject.Frost), (Stat.DamagePct, Subject.Blunt),
        (Stat.Limit, Subject.None), (Stat.Limit, Subject.Spore), (Stat.Limit, Subject.IceCrystal),
        (Stat.StatusDurationPct, Subject.Spore), (Stat.StatusDurationPct, Subject.IceCrystal),
        (Stat.AreaPct, Subject.Spore), (Stat.AreaPct, Subject.IceCrystal),
        (Stat.CraftDurabilityPct, Subject.Construct), (Stat.CraftDurabilityPct, Subject.Spore), (Stat.CraftDurabilityPct, Subject.IceCrystal),
        (Stat.MaxHealthPct, Subject.Construct), (Stat.MaxHealthPct, Subject.Spore), (Stat.MaxHealthPct, Subject.IceCrystal),
        (Stat.EffectDurationPct, Subject.Construct), (Stat.EffectDurationPct, Subject.Spore), (Stat.EffectDurationPct, Subject.IceCrystal),
        (Stat.DurabilityLossPct, Subject.Construct), (Stat.DurabilityLossPct, Subject.Spore), (Stat.DurabilityLossPct, Subject.IceCrystal),
        (Stat.DamagePct, Subject.Construct), (Stat.SporeRelay, Subject.None),
        (Stat.MasteryPickaxes2, Subject.None),
        (Stat.CrystalImpact, Subject.None), (Stat.CrystalObstacle, Subject.None), (Stat.CrystalOnFreeze, Subject.None),
        (Stat.CrystalOnColdKill, Subject.None),
        (Stat.MasteryArmourbreak2, Subject.None),
        (Stat.ProjectileChainCreated, Subject.None), (Stat.MinionInstability, Subject.None),
        (Stat.KillExplosionChance, Subject.VsBurning), (Stat.KillExplosionChance, Subject.VsBleeding),
        (Stat.KillExplosionShare, Subject.VsBurning), (Stat.KillExplosionShare, Subject.VsBleeding),
        (Stat.DamageOverTimeMultiplier, Subject.None),
        (Stat.DamageOverTimeMultiplier, Subject.Fire), (Stat.DamageOverTimeMultiplier, Subject.Frost),
        (Stat.DamageOverTimeMultiplier, Subject.Lightning), (Stat.DamageOverTimeMultiplier, Subject.Poison),
        (Stat.DamageOverTimeMultiplier, Subject.Physical), (Stat.DamageOverTimeMultiplier, Subject.Spirit),
        (Stat.AilmentDurationPct, Subject.Bleeding),
        (Stat.AilmentDurationPct, Subject.Shock),
        (Stat.AilmentDurationPct, Subject.Staggering),
        (Stat.Limit, Subject.Poisoning),
    ];

    // Stats whose flat sum is also published, under its own key.
    static readonly (Stat, Subject)[] ReplicatedFlat =
    [
        (Stat.AilmentDamagePct, Subject.None), (Stat.AilmentDamagePct, Subject.Burning), (Stat.AilmentDamagePct, Subject.Poisoning),
        (Stat.AilmentDamagePct, Subject.Shock), (Stat.AilmentDamagePct, Subject.Bleeding), (Stat.AilmentDamagePct, Subject.VsMoving),
        (Stat.TamedDamagePct, Subject.None), (Stat.TamedDamagePct, Subject.FedCompanion), (Stat.MinionDamagePct, Subject.NearKeeper),
        (Stat.MinionDamagePct, Subject.None),
        (Stat.AilmentBuildPct, Subject.None), (Stat.AilmentBuildPct, Subject.Bleeding), (Stat.AilmentBuildPct, Subject.Poisoning),
        (Stat.AilmentBuildPct, Subject.Burning), (Stat.AilmentBuildPct, Subject.Shock),
    ];

    /// <summary>
    /// Returns the stable hash of prefix plus the stat's number, for example KeyPrefix with stat 12
    /// gives the hash of "PT_ElementalBonus_12". The result is memoised per stat in the given
    /// cache, so each cache must only ever be used with one prefix.
    /// </summary>
    static int Hash(Dictionary<Stat, int> cache, string prefix, Stat stat)
    {
        if (cache.TryGetValue(stat, out int hash)) return hash;
        hash = (prefix + ((int)stat).ToString()).GetStableHashCode();
        cache[stat] = hash;
        return hash;
    }

    /// <summary>
    /// Subject-less keys go to the per-prefix stat caches; a named subject hashes "prefix
    /// stat/subject" and caches the result under a packed long.
    /// </summary>
    static int Hash(string prefix, Stat stat, Subject over)
    {
        // The prefix is matched by string equality; any prefix other than the first three falls
        // through to moreHash.
        if (over == Subject.None)
            return Hash(prefix == KeyPrefix ? keyHash : prefix == FlatPrefix ? flatHash : prefix == IncPrefix ? incHash : moreHash, prefix, stat);

        // Packs the prefix's letter into bits 48 and up, its length into bits 40 and up, the stat
        // from bit 8, and the subject into the low bits. Example: IncPrefix gives 'I' (73) << 48 |
        // 19 << 40 | stat << 8 | subject.
        long cached = (long)prefix[prefix.Length - 2] << 48 | (long)prefix.Length << 40 | (long)(int)stat << 8 | (int)over;
        if (slotHash.TryGetValue(cached, out int known)) return known;
        // GetStableHashCode gives the same int on every peer, which the lookup needs: the reader
        // rebuilds the key the writer used.
        known = (prefix + ((int)stat).ToString() + "/" + ((int)over).ToString()).GetStableHashCode();
        slotHash[cached] = known;
        return known;
    }

    /// <summary>
    /// Memo caches for subject-less keys, one per prefix. They are filled lazily on first use and
    /// never cleared.
    /// </summary>
    static readonly Dictionary<Stat, int> keyHash = [], flatHash = [], moreHash = [], incHash = [];
    static readonly Dictionary<long, int> slotHash = [];
    /// <summary>
    /// Cache for the combined-value keys of subject pairs, used by Key(stat, a, b).
    /// </summary>
    static readonly Dictionary<long, int> pairHash = [];

    /// <summary>
    /// Combined-value key. Subject.None yields the character-wide key, and any other subject yields
    /// the per-subject key.
    /// </summary>
    static int Key(Stat stat, Subject over = Subject.None) => Hash(KeyPrefix, stat, over);

    // Stats published for a combination of two subjects, both of which must apply.
    static readonly (Stat, Subject, Subject)[] ReplicatedPairs =
    [
        (Stat.AilmentBuildPct, Subject.Poisoning, Subject.Knives),
        (Stat.AilmentDamagePct, Subject.Bleeding, Subject.VsMoving),
        (Stat.AilmentSource, Subject.Piercing, Subject.Bleeding), (Stat.SourceShare, Subject.Piercing, Subject.Bleeding),
        (Stat.Conversion, Subject.Burning, Subject.Spirit),
    ];

    /// <summary>
    /// Pair-key caches for the increased share and the flat sum, chosen inside PairKey.
    /// </summary>
    static readonly Dictionary<long, int> pairIncHash = [];
    static readonly Dictionary<long, int> pairFlatHash = [];

    /// <summary>
    /// Pair-key cache for the more share, used by MoreKey(stat, a, b).
    /// </summary>
    static readonly Dictionary<long, int> pairMoreHash = [];

    // Stats published split into their increased and more shares.
    static readonly (Stat, Subject)[] BurningForms =
    [
        (Stat.AilmentDamagePct, Subject.None), (Stat.AilmentDamagePct, Subject.Burning), (Stat.EffectDurationPct, Subject.None),
        (Stat.AilmentDamagePct, Subject.Poisoning), (Stat.AilmentDamagePct, Subject.Bleeding), (Stat.AilmentDamagePct, Subject.Shock),
        (Stat.AilmentEffectPct, Subject.None), (Stat.AilmentEffectPct, Subject.Shock),
        (Stat.AilmentBuildPct, Subject.None), (Stat.AilmentBuildPct, Subject.Bleeding), (Stat.AilmentBuildPct, Subject.Poisoning),
        (Stat.AilmentBuildPct, Subject.Burning), (Stat.AilmentBuildPct, Subject.Shock), (Stat.AilmentBuildPct, Subject.Chill),
    ];

    // Damage-over-time speed, per form.
    static readonly (Stat, Subject)[] DotSpeedForms =
    [
        (Stat.DamageOverTimeSpeedPct, Subject.None), (Stat.DamageOverTimeSpeedPct, Subject.Burning),
        (Stat.DamageOverTimeSpeedPct, Subject.Poisoning), (Stat.DamageOverTimeSpeedPct, Subject.Bleeding),
    ];

    /// <summary>
    /// Static initializers run in text order, so this line must stay below BurningForms and
    /// DotSpeedForms; otherwise Concat would receive null.
    /// </summary>
    static readonly (Stat, Subject)[] IncMoreForms = BurningForms.Concat(DotSpeedForms).ToArray();

    // Child-side push: own stats onto the zdo while awake, and once more at the moment of dying so the
    // published figures drop to zero.
    [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
    static class Publish
    {
        /// <summary>
        /// Shared static throttle state. Only the local player gets past the first check, so in
        /// practice it belongs to that one player.
        /// </summary>
        static float next;
        static bool wasDead;

        static void Postfix(Player __instance)
        {
            // Only the owner of the local player's net view writes, since remote copies of the
            // player must not publish their own stats.
            if (__instance != Player.m_localPlayer || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;

            bool dead = __instance.IsDead();
            // A refresh waiting out a transition can't be dropped, or a point spent inside it never arrives.
            if (Time.time < next && dead == wasDead) return;
            // The timer and the death flag advance before the ZDO check, so a null ZDO still
            // consumes this refresh.
            next = Time.time + 0.25f;
            wasDead = dead;

            ZDO zdo = __instance.m_nview.GetZDO();
            // A null ZDO returns here, before anything is written.
            if (zdo == null) return;

            // Stats can be null when no progress is loaded; every value below then falls back to 0
            // through the null-coalescing operators.
            StatSet stats = Progress.Current?.Stats;
            // Passing null while dead lets these two publishers clear their own entries, matching
            // the zeros written below.
            AilmentTargets.Publish(zdo, __instance.IsDead() ? null : stats);
            Penetration.Publish(zdo, __instance.IsDead() ? null : stats);
            foreach ((Stat stat, Subject over) in Replicated)
            {
                // Subject.None uses the character-wide Get, and any other subject is restricted to
                // that single subject's slot.
                float value = __instance.IsDead() ? 0f :
                    over == Subject.None ? stats?.Get(stat) ?? 0f : stats?.Get(stat, Only(over)) ?? 0f;
                int key = Key(stat, over);
                // Writes only when the stored figure differs, so an unchanged stat does not
                // rewrite its key on every tick.
                if (!Mathf.Approximately(zdo.GetFloat(key, 0f), value)) zdo.Set(key, value);
            }

            // The flat twin of each published fraction, under its own key.
            foreach ((Stat stat, Subject over) in ReplicatedFlat)
            {
                // Same shape as the combined values, but Flat returns only the flat sum, published
                // under the F-prefixed key.
                float value = __instance.IsDead() ? 0f :
                    over == Subject.None ? stats?.Flat(stat) ?? 0f : stats?.Flat(stat, Only(over)) ?? 0f;
                int key = FlatKey(stat, over);
                if (!Mathf.Approximately(zdo.GetFloat(key, 0f), value)) zdo.Set(key, value);
            }

            // The two-class shape of each fraction, same keys the aggressor reads them under.
            foreach ((Stat stat, Subject over) in IncMoreForms)
            {
                // Total and MoreShare give the increased and more parts, which ReadInc and
                // ReadMore return on remote peers.
                Subjects slots = over == Subject.None ? Subjects.None : Only(over);
                float inc = __instance.IsDead() ? 0f : stats?.Total(stat, slots) ?? 0f;
                float more = __instance.IsDead() ? 0f : stats?.MoreShare(stat, slots) ?? 0f;
                // IncKey and MoreKey come from the same Hash path as the readers, so both sides
                // agree on the key.
                int incKey = IncKey(stat, over), moreKey = MoreKey(stat, over);
                if (!Mathf.Approximately(zdo.GetFloat(incKey, 0f), inc)) zdo.Set(incKey, inc);
                if (!Mathf.Approximately(zdo.GetFloat(moreKey, 0f), more)) zdo.Set(moreKey, more);
            }

            // Each pair stat publishes four keys: combined value, more share, increased share and
            // flat sum. All four use the slot set where both subjects must apply.
            foreach ((Stat stat, Subject a, Subject b) in ReplicatedPairs)
            {
                // Subjects.Of(a, b).Slotted() is the same slot set the local-player branches of
                // the pair readers use, so local and remote readers get the same number.
                float value = __instance.IsDead() ? 0f : stats?.Get(stat, Subjects.Of(a, b).Slotted()) ?? 0f;
                int key = Key(stat, a, b);
                if (!Mathf.Approximately(zdo.GetFloat(key, 0f), value)) zdo.Set(key, value);

                // The pair shape behind that sum - the aggressor reads the pair keys.
                float more = __instance.IsDead() ? 0f : stats?.MoreShare(stat, Subjects.Of(a, b).Slotted()) ?? 0f;
                int moreKey = MoreKey(stat, a, b);
                if (!Mathf.Approximately(zdo.GetFloat(moreKey, 0f), more)) zdo.Set(moreKey, more);

                // The slot set is rebuilt here for the increased and flat pair values; it equals
                // the one used just above.
                Subjects slots = Subjects.Of(a, b).Slotted();
                float pairInc = __instance.IsDead() ? 0f : stats?.Total(stat, slots) ?? 0f;
                float pairFlat = __instance.IsDead() ? 0f : stats?.Flat(stat, slots) ?? 0f;
                int pairIncKey = PairKey(IncPrefix, stat, a, b), pairFlatKey = PairKey(FlatPrefix, stat, a, b);
                if (!Mathf.Approximately(zdo.GetFloat(pairIncKey, 0f), pairInc)) zdo.Set(pairIncKey, pairInc);
                if (!Mathf.Approximately(zdo.GetFloat(pairFlatKey, 0f), pairFlat)) zdo.Set(pairFlatKey, pairFlat);
            }
        }
    }

    /// <summary>
    /// Pair keys hash "prefix stat/a+b"; the '+' keeps them textually apart from single-subject
    /// keys. Only IncPrefix and FlatPrefix are passed in, and the cache is chosen by whether the
    /// prefix is FlatPrefix.
    /// </summary>
    static int PairKey(string prefix, Stat stat, Subject a, Subject b)
    {
        Dictionary<long, int> cache = prefix == FlatPrefix ? pairFlatHash : pairIncHash;
        // Packs the stat from bit 20, a from bit 10 and b in the low bits as the memo key.
        long cached = (long)(int)stat << 20 | (long)(int)a << 10 | (int)b;
        if (cache.TryGetValue(cached, out int hash)) return hash;
        hash = (prefix + ((int)stat).ToString() + "/" + ((int)a).ToString() + "+" + ((int)b).ToString()).GetStableHashCode();
        cache[cached] = hash;
        return hash;
    }

    static int MoreKey(Stat stat, Subject a, Subject b)
    {
        long cached = (long)(int)stat << 20 | (long)(int)a << 10 | (int)b;
        if (pairMoreHash.TryGetValue(cached, out int hash)) return hash;
        // The literal equals MorePrefix, so pair more-share keys belong to the same M family as
        // single-subject ones.
        hash = ("PT_ElementalBonusM_" + ((int)stat) + "/" + ((int)a) + "+" + ((int)b)).GetStableHashCode();
        pairMoreHash[cached] = hash;
        return hash;
    }

    static int Key(Stat stat, Subject a, Subject b)
    {
        long cached = (long)(int)stat << 20 | (long)(int)a << 10 | (int)b;
        if (pairHash.TryGetValue(cached, out int hash)) return hash;
        // The literal equals KeyPrefix; pair combined keys take the form
        // "PT_ElementalBonus_stat/a+b".
        hash = ("PT_ElementalBonus_" + ((int)stat) + "/" + ((int)a) + "+" + ((int)b)).GetStableHashCode();
        pairHash[cached] = hash;
        return hash;
    }

    /// <summary>A pairwise stat's published number - both subjects satisfied, not either.</summary>
    public static float Read(Player attacker, Stat stat, Subject a, Subject b)
    {
        if (attacker == null) return 0f;
        // The local player reads live stats, without the 0.25 s publish delay and unaffected by
        // death zeroing.
        if (attacker == Player.m_localPlayer) return Progress.Current?.Stats?.Get(stat, Subjects.Of(a, b).Slotted()) ?? 0f;
        // A missing net view or ZDO, or a key never written, returns 0.
        return attacker.m_nview?.GetZDO()?.GetFloat(Key(stat, a, b), 0f) ?? 0f;
    }

    /// <summary>A pairwise stat's more share.</summary>
    public static float ReadMore(Player attacker, Stat stat, Subject a, Subject b)
    {
        if (attacker == null) return 0f;
        if (attacker == Player.m_localPlayer)
            return Progress.Current?.Stats?.MoreShare(stat, Subjects.Of(a, b).Slotted()) ?? 0f;
        // Reads the key Publish writes through MoreKey(stat, a, b).
        return attacker.m_nview?.GetZDO()?.GetFloat(MoreKey(stat, a, b), 0f) ?? 0f;
    }

    /// <summary>
    /// A pairwise stat's increased share: live Total for the local player, otherwise the I-prefixed
    /// pair key.
    /// </summary>
    public static float ReadInc(Player attacker, Stat stat, Subject a, Subject b)
    {
        if (attacker == null) return 0f;
        if (attacker == Player.m_localPlayer)
            return Progress.Current?.Stats?.Total(stat, Subjects.Of(a, b).Slotted()) ?? 0f;
        // Reads the key Publish writes through PairKey(IncPrefix, stat, a, b).
        return attacker.m_nview?.GetZDO()?.GetFloat(PairKey(IncPrefix, stat, a, b), 0f) ?? 0f;
    }

    /// <summary>
    /// A pairwise stat's flat sum: live Flat for the local player, otherwise the F-prefixed pair
    /// key.
    /// </summary>
    public static float ReadFlat(Player attacker, Stat stat, Subject a, Subject b)
    {
        if (attacker == null) return 0f;
        if (attacker == Player.m_localPlayer)
            return Progress.Current?.Stats?.Flat(stat, Subjects.Of(a, b).Slotted()) ?? 0f;
        // Reads the key Publish writes through PairKey(FlatPrefix, stat, a, b).
        return attacker.m_nview?.GetZDO()?.GetFloat(PairKey(FlatPrefix, stat, a, b), 0f) ?? 0f;
    }
    /// <summary>
    /// Subject.None goes straight to the moreHash cache; any other subject uses the packed
    /// per-subject cache.
    /// </summary>
    static int MoreKey(Stat stat, Subject over = Subject.None) =>
        over == Subject.None ? Hash(moreHash, MorePrefix, stat) : Hash(MorePrefix, stat, over);

    /// <summary>Only the more portion of a fraction-valued published bonus.</summary>
    public static float ReadMore(Player attacker, Stat stat, Subject over = Subject.None)
    {
        if (attacker == null) return 0f;
        // Subject.None calls the character-wide MoreShare, and any other subject restricts it to
        // that subject's slot, as Publish does.
        if (attacker == Player.m_localPlayer)
            return over == Subject.None ? Progress.Current?.Stats?.MoreShare(stat) ?? 0f : Progress.Current?.Stats?.MoreShare(stat, Only(over)) ?? 0f;
        return attacker.m_nview?.GetZDO()?.GetFloat(MoreKey(stat, over), 0f) ?? 0f;
    }

    /// <summary>
    /// Increased-share key; Subject.None maps to the incHash cache through Hash.
    /// </summary>
    static int IncKey(Stat stat, Subject over) => Hash(IncPrefix, stat, over);

    /// <summary>True while a stat's published number, its increased share, its more share and its flat
    /// sum live under four distinct keys.</summary>
    public static bool KeysDistinct(Stat stat, Subject over)
    {
        // Builds all four keys for the same stat and subject; any two colliding would make one
        // published value overwrite another.
        int inc = IncKey(stat, over), flat = FlatKey(stat, over), more = MoreKey(stat, over), sum = Key(stat, over);
        return inc != flat && inc != more && flat != more && sum != inc && sum != flat && sum != more;
    }

    /// <summary>Just the increased half of the same stat's published total.</summary>
    public static float ReadInc(Player attacker, Stat stat, Subject over = Subject.None)
    {
        if (attacker == null) return 0f;
        if (attacker == Player.m_localPlayer)
            return Progress.Current?.Stats?.Total(stat, over == Subject.None ? Subjects.None : Only(over)) ?? 0f;
        return attacker.m_nview?.GetZDO()?.GetFloat(IncKey(stat, over), 0f) ?? 0f;
    }

    /// <summary>The additive folding, floored at zero.</summary>
    public static float Combined(float general, float state) => Mathf.Max(0f, 1f + general + state);

    /// <summary>The scale a state's contribution resolves to under the folding, relative to the general
    /// value alone.</summary>
    public static float StateScale(float general, float state) =>
        Combined(general, state) / Mathf.Max(0.0001f, Combined(general, 0f));

    /// <summary>
    /// A slot set holding just this one subject, the same shape Publish uses for per-subject
    /// values.
    /// </summary>
    static Subjects Only(Subject over) => Subjects.Of(over).Slotted();

    /// <summary>An elemental bonus's published number for one subject.</summary>
    public static float Read(Player attacker, Stat stat, Subject over)
    {
        if (attacker == null) return 0f;
        // Subject.None is routed to the character-wide overload so it reads the same key that
        // Publish writes for None.
        if (over == Subject.None) return Read(attacker, stat);
        if (attacker == Player.m_localPlayer) return Progress.Current?.Stats?.Get(stat, Only(over)) ?? 0f;
        // Reads the key written for (stat, over) in the Replicated loop.
        return attacker.m_nview?.GetZDO()?.GetFloat(Key(stat, over), 0f) ?? 0f;
    }

    /// <summary>The character-wide share - no damage type involved.</summary>
    public static float Read(Player attacker, Stat stat)
    {
        if (attacker == null) return 0f;
        if (attacker == Player.m_localPlayer) return Progress.Current?.Stats?.Get(stat) ?? 0f;
        // Key(stat, Subject.None) resolves through the keyHash cache, the same key Publish writes
        // for None entries.
        return attacker.m_nview?.GetZDO()?.GetFloat(Key(stat, Subject.None), 0f) ?? 0f;
    }

    /// <summary>An elemental bonus's published flat total.</summary>
    public static float ReadFlat(Player attacker, Stat stat, Subject over)
    {
        if (attacker == null) return 0f;
        // Subject.None is routed to the character-wide flat overload, matching the loop that
        // publishes flat sums.
        if (over == Subject.None) return ReadFlat(attacker, stat);
        if (attacker == Player.m_localPlayer) return Progress.Current?.Stats?.Flat(stat, Only(over)) ?? 0f;
        return attacker.m_nview?.GetZDO()?.GetFloat(FlatKey(stat, over), 0f) ?? 0f;
    }

    /// <summary>
    /// Flat-sum key; Subject.None resolves through the flatHash cache.
    /// </summary>
    static int FlatKey(Stat stat, Subject over = Subject.None) => Hash(FlatPrefix, stat, over);

    /// <summary>The character-wide flat sum - no damage type involved.</summary>
    public static float ReadFlat(Player attacker, Stat stat)
    {
        if (attacker == null) return 0f;
        if (attacker == Player.m_localPlayer) return Progress.Current?.Stats?.Flat(stat) ?? 0f;
        // Remote peers see only stats listed in ReplicatedFlat; any other stat returns the default
        // 0 here.
        return attacker.m_nview?.GetZDO()?.GetFloat(FlatKey(stat, Subject.None), 0f) ?? 0f;
    }
}
