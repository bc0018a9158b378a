using HarmonyLib;
using UnityEngine;

namespace PassiveTree;
/// <summary>
/// What a hit decided on the shooter side: the execute threshold, the freeze flag,
/// the heal block, the heavy bleed and poison shares and the share absorbed. These
/// are carried in a trailer after the hit's serialised data, so they survive the
/// trip to the host that applies the hit.
///
/// The trailer is read only when there are enough bytes left for it and it starts
/// with a known tag. A peer that does not write it is therefore unaffected.
/// </summary>
public static class HitVerdicts
{
    const int Tag3 = 1346917939;
    const int Tag4 = 1346917940;

    const int Tag = 1346917941;

    /// <summary>The threshold computed by the last Capture: zero when nothing
    /// executes.</summary>
    internal static float LastThreshold;

    /// <summary>The chill chance from the last Capture that saw frost damage.</summary>
    internal static float LastFreezeChance;

    /// <summary>The heal block length from the last Capture.</summary>
    internal static float LastHealBlock;

    /// <summary>RPC by which the owner of the attacking player is told that its
    /// hit executed a creature.</summary>
    const string ExecutedRpc = "PT_Executed";

    static ZRoutedRpc executedOn;

    /// <summary>Heal blocks applied, for diagnosis.</summary>
    internal static int HealBlocks;

    /// <summary>Executions applied, for diagnosis.</summary>
    internal static int Executions;

    /// <summary>Health fraction at or below which a hit carrying <paramref name="row"/>
    /// (a fraction) executes a target of this tier: a hit reduces a creature straight
    /// to zero once it is this close to death, with no grace.</summary>
    public static float Threshold(float row, ItemRarity tier)
    {
        return Mathf.Clamp01(row) * tier switch
        {
            _ when (int)tier >= 3 => Tunables.Of("execute.unique-factor"),
            ItemRarity.Rare => Tunables.Of("execute.rare-factor"),
            ItemRarity.Magic => Tunables.Of("execute.magic-factor"),
            _ => 1f,
        };
    }

    /// <summary>The rarity that scales a target's execute threshold: a boss is
    /// Unique, any other creature follows its stars.</summary>
    public static ItemRarity TierOf(Character target)
    {
        if (target == null) return ItemRarity.Common;
        return target.IsBoss() ? ItemRarity.Unique : CreatureStars.Tier(CreatureStars.Of(target));
    }

    /// <summary>The threshold a full <paramref name="row"/> hit carries against
    /// this target, tier applied; zero when nothing executes.</summary>
    public static float Threshold(float row, Character target)
    {
        return target == null ? 0f : Threshold(row, TierOf(target));
    }

    /// <summary>Whether the target's remaining health is within the threshold, so the
    /// hit that lands it also kills it.</summary>
    public static bool Executes(float health, float max, float threshold) =>
        threshold > 0f && health > 0f && max > 0f && health <= threshold * max;

    /// <summary>Decides the verdicts of <paramref name="hit"/> against
    /// <paramref name="target"/> from the attacker's stats and marks the hit with
    /// them. Against a player only the absorbed share is carried.</summary>
    public static void Capture(Character target, HitData hit, StatSet s, Subjects against, float spentDamage = 0f)
    {
        if (hit == null) return;
        payloads.Remove(hit);
        LastThreshold = 0f;
        LastFreezeChance = 0f;
        if (s == null || target == null || target.IsTamed()) return;

        if (target.IsPlayer())
        {
            float damage = hit.m_damage.GetTotalDamage();
            if (spentDamage > 0f && damage > 0f)
                payloads.Add(hit, new Payload { Spent = Mathf.Clamp01(spentDamage / damage) });
            return;
        }

        Subjects subjects = HitContext.Of(hit);
        subjects.AddAll(against);
        subjects.AddAll(Subjects.TypesOn(hit.m_damage));
        float row = s.Get(Stat.Execute, subjects);
        float threshold = row > 0f ? Threshold(row, target) : 0f;

        bool freeze = false;
        if (hit.m_damage.m_frost > 0f)
        {
            Subjects chill = subjects;
            chill.Add(Subject.Chill);
            float chance = s.Get(Stat.InstantChance, chill.Require(Subject.Chill, Subject.None));
            LastFreezeChance = chance;
            freeze = chance > 0f && UnityEngine.Random.value < chance;
        }
        LastThreshold = threshold;

        float unhealable = CriticalHits.CritOf(hit, out _) ? s.Get(Stat.Unhealable, subjects) : 0f;
        LastHealBlock = unhealable;

        Subjects bleeding = subjects;
        bleeding.Add(Subject.FromAllDamage);
        bleeding.Add(Subject.Bleeding);
        float bleedAll = Mathf.Max(0f, s.Get(Stat.SourceShare,
            bleeding.Slotted().Require(Subject.FromAllDamage, Subject.Bleeding)));

        Subjects poisoning = subjects;
        poisoning.Add(Subject.FromAllDamage);
        poisoning.Add(Subject.Poisoning);
        float poisonAll = Mathf.Max(0f, s.Get(Stat.SourceShare,
            poisoning.Slotted().Require(Subject.FromAllDamage, Subject.Poisoning)));

        float total = hit.m_damage.GetTotalDamage();
        float spent = spentDamage > 0f && total > 0f ? Mathf.Clamp01(spentDamage / total) : 0f;

        if (threshold <= 0f && !freeze && unhealable <= 0f && bleedAll <= 0f && spent <= 0f && poisonAll <= 0f)
            return;

        payloads.Add(hit, new Payload
        {
            Execute = threshold, Freeze = freeze, Unhealable = unhealable,
            BleedAll = bleedAll, Spent = spent, PoisonAll = poisonAll
        });
    }

    public static float BleedAllOf(HitData hit)
    {
        if (hit == null || !payloads.TryGetValue(hit, out var v)) return 0f;
        return v.BleedAll;
    }

    public static float PoisonAllOf(HitData hit)
    {
        if (hit == null || !payloads.TryGetValue(hit, out var v)) return 0f;
        return v.PoisonAll;
    }

    public static float SpentOf(HitData hit)
    {
        if (hit == null || !payloads.TryGetValue(hit, out var v)) return 0f;
        return v.Spent;
    }

    public static float ExecuteOf(HitData hit)
    {
        if (hit == null || !payloads.TryGetValue(hit, out var v)) return 0f;
        return v.Execute;
    }

    public static bool FreezeOf(HitData hit)
    {
        return hit != null && payloads.TryGetValue(hit, out var v) && v.Freeze;
    }

    internal static void TestMark(HitData hit, float execute, bool freeze)
    {
        payloads.Remove(hit);
        payloads.Add(hit, new Payload { Execute = execute, Freeze = freeze });
    }

    sealed class Payload
    {
        public float Execute;
        public bool Freeze;
        /// <summary>Seconds the target's healing is blocked for; set only on a
        /// critical hit, zero otherwise.</summary>
        public float Unhealable;
        /// <summary>Heavy-bleed share across all damage sources.</summary>
        public float BleedAll;
        /// <summary>The share of the hit's damage that was absorbed, 0..1.</summary>
        public float Spent;
        /// <summary>Heavy-poison share across all damage sources.</summary>
        public float PoisonAll;
    }

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HitData, Payload>
        payloads = new();

    /// <summary>Registers the execute RPC once per RPC instance.</summary>
    static void RegisterExecuted()
    {
        if (ZRoutedRpc.instance == null || executedOn == ZRoutedRpc.instance) return;
        ZRoutedRpc.instance.Register(ExecutedRpc,
            new System.Action<long>(_ => { try { Executed?.Invoke(); }
                                           catch (System.Exception e) { Guard.Report("executed", e); } }));
        executedOn = ZRoutedRpc.instance;
    }

    /// <summary>Raised when a player's hit executed a creature: directly for the
    /// local player, or on the attacker's owner through the RPC.</summary>
    public static event System.Action Executed;

    /// <summary>Tells the attacking player of an execute: raises the event when it is
    /// the local player, otherwise sends the RPC to the player's owner.</summary>
    static void Tell(HitData hit)
    {
        Player player = hit?.GetAttacker() as Player;
        if (player == null) return;

        if (player == Player.m_localPlayer)
        {
            try { Executed?.Invoke(); }
            catch (System.Exception e) { Guard.Report("executed", e); }
            return;
        }

        long owner = player.m_nview != null && player.m_nview.IsValid()
            ? player.m_nview.GetZDO().GetOwner() : 0;
        if (ZRoutedRpc.instance != null && owner != 0)
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, ExecutedRpc, System.Array.Empty<object>());
    }

    // The network clock when connected, the local clock otherwise.
    static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    static readonly int HealBlockKey = "pt.healblock.until".GetStableHashCode();

    /// <summary>Starts or extends the no-heal wound, kept on the target's ZDO as the
    /// time it ends.</summary>
    public static void BlockHeal(Character c, float seconds)
    {
        ZDO zdo = c?.m_nview?.GetZDO();
        if (zdo == null || seconds <= 0f) return;
        float until = (float)(Now + seconds);
        if (until > zdo.GetFloat(HealBlockKey, 0f)) zdo.Set(HealBlockKey, until);
        HealBlocks++;
    }

    /// <summary>Whether <paramref name="c"/> still holds a no-heal wound.</summary>
    public static bool HealBlocked(Character c)
    {
        ZDO zdo = c?.m_nview?.GetZDO();
        return zdo != null && zdo.GetFloat(HealBlockKey, 0f) > Now;
    }

    /// <summary>Extra gauge filled by a hit that carries a freeze verdict: enough to
    /// fill the chill gauge completely.</summary>
    internal static float Fill(Character target, AilmentGauges.Kind kind, Player from, float before)
    {
        if (kind != AilmentGauges.Kind.Chill || !FreezeOf(Ailments.Hit)) return 0f;
        return Mathf.Max(0f, 1f - before) + 0.001f;
    }

    /// <summary>Writes the verdicts after whatever the engine wrote, tag first.</summary>
    public static void Write(HitData hit, ZPackage pkg)
    {
        if (hit == null || !payloads.TryGetValue(hit, out var v)) return;
        pkg.Write(Tag);
        pkg.Write(v.Execute);
        pkg.Write(v.Freeze ? 1 : 0);
        pkg.Write(v.Unhealable);
        pkg.Write(v.BleedAll);
        pkg.Write(v.Spent);
        pkg.Write(v.PoisonAll);
    }

    /// <summary>Reads the trailer back when one is there, dropping any payload left
    /// on a reused instance.</summary>
    public static void ReadTrailer(HitData hit, ZPackage pkg)
    {
        payloads.Remove(hit);
        int pos = pkg.GetPos();
        if (pkg.Size() - pos < 20)
            return;
        int tag = pkg.ReadInt();
        if (tag != Tag && tag != Tag4 && tag != Tag3
            || (tag == Tag4 && pkg.Size() - pos < 24)
            || (tag == Tag && pkg.Size() - pos < 28))
        {
            pkg.SetPos(pos);
            return;
        }
        float execute = pkg.ReadSingle();
        bool freeze = pkg.ReadInt() != 0;
        float heal = pkg.ReadSingle();
        float bleed = pkg.ReadSingle();
        // The absorb share and the poison share are optional, so a peer on an older
        // tag still reads clean.
        float spent = tag != Tag3 ? pkg.ReadSingle() : 0f;
        float poison = tag == Tag ? pkg.ReadSingle() : 0f;
        // A crafted packet may not put NaN or infinity into a verdict.
        if (float.IsNaN(poison) || float.IsInfinity(poison)) poison = 0f;
        if (float.IsNaN(spent) || float.IsInfinity(spent)) spent = 0f;
        if (float.IsNaN(bleed) || float.IsInfinity(bleed)) bleed = 0f;
        if (float.IsNaN(execute) || float.IsInfinity(execute)) execute = 0f;
        if (float.IsNaN(heal) || float.IsInfinity(heal)) heal = 0f;
        payloads.Add(hit, new Payload
        {
            Execute = Mathf.Clamp01(execute), Freeze = freeze, Unhealable = Mathf.Clamp(heal, 0f, 60f),
            BleedAll = Mathf.Clamp(bleed, 0f, 10f),
            Spent = Mathf.Clamp01(spent),
            PoisonAll = Mathf.Clamp(poison, 0f, 10f)
        });
    }

    /// <summary>On the target's owner: applies the hit's heal block, and kills a
    /// creature the hit left within its execute threshold.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class Execute
    {
        static void Prefix(Character __instance, HitData hit, out float __state)
        {
            __state = -1f;
            if (__instance != null && hit != null
                && payloads.TryGetValue(hit, out var stored)
                && (stored.Execute > 0f || stored.Unhealable > 0f)
                && __instance.m_nview != null && __instance.m_nview.IsOwner())
                __state = __instance.GetHealth();
        }

        [HarmonyPriority(Priority.Low)]
        static void Postfix(Character __instance, HitData hit, float __state)
        {
            try
            {
                if (__state <= 0f || __instance == null || __instance.IsDead()
                    || __instance.IsPlayer() || __instance.IsTamed()) return;
                float now = __instance.GetHealth();
                if (now >= __state) return;
                if (payloads.TryGetValue(hit, out var pv) && pv.Unhealable > 0f)
                    BlockHeal(__instance, pv.Unhealable);
                if (!Executes(now, __instance.GetMaxHealth(), ExecuteOf(hit)))
                    return;

                __instance.m_lastHit = hit;
                __instance.SetHealth(0f);
                Executions++;
                WaveFx.Play(WaveFx.Cue.Execute,
                    __instance.GetCenterPoint(), Vector3.up, 1f);
                Tell(hit);
            }
            catch (System.Exception e) { Guard.Report("execution", e); }
        }
    }

    /// <summary>Registers the execute RPC when a player spawns.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class HookExecuted { static void Postfix() => RegisterExecuted(); }

    /// <summary>Each new connection begins a fresh RPC table.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    static class HookExecutedNet { static void Postfix() => executedOn = null; }

    /// <summary>Refuse healing while a creature holds a no-heal wound.</summary>
    [HarmonyPatch(typeof(Character), "Heal")]
    static class NoHeal
    {
        static bool Prefix(Character __instance)
        {
            return __instance == null || __instance.IsPlayer() || !HealBlocked(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class Hook
    {
        static bool done;

        static void Postfix()
        {
            if (done) return;
            done = true;
            AilmentGauges.ExtraFill.Add(Fill);
        }
    }

    [HarmonyPatch(typeof(HitData), nameof(HitData.Serialize))]
    static class Serialize
    {
        [HarmonyPriority(99)]
        static void Postfix(HitData __instance, ZPackage pkg) => Write(__instance, pkg);
    }

    [HarmonyPatch(typeof(HitData), nameof(HitData.Deserialize))]
    static class Deserialize
    {
        [HarmonyPriority(99)]
        static void Postfix(HitData __instance, ZPackage pkg) => ReadTrailer(__instance, pkg);
    }

    /// <summary>Copies the verdicts onto a cloned hit.</summary>
    [HarmonyPatch(typeof(HitData), nameof(HitData.Clone))]
    static class Clone
    {
        static void Postfix(HitData __instance, HitData __result)
        {
            if (__result != null && payloads.TryGetValue(__instance, out var v))
            {
                payloads.Remove(__result);
                payloads.Add(__result, new Payload { Execute = v.Execute, Freeze = v.Freeze,
                    Unhealable = v.Unhealable, BleedAll = v.BleedAll, Spent = v.Spent,
                    PoisonAll = v.PoisonAll });
            }
        }
    }
}
