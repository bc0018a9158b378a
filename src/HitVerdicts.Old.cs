using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace PassiveTree;

/// <summary>What killing with / freezing by a particular hit converts into, and what keeps the
/// target from being healed, read by Character.RPC_Damage on the target's owner.
/// The verdict crosses the network in the hit's serialized payload.</summary>
public static class HitVerdicts
{
    private sealed class Payload { public float Execute; public bool Freeze; public float Unhealable; public float BleedAll; public float Spent; }
    private static readonly ConditionalWeakTable<HitData, Payload> payloads = new();
    /// <summary>
    /// A stable hash, so every peer resolves the same ZDO key.
    /// </summary>
    private static readonly int HealBlockKey = StringExtensionMethods.GetStableHashCode("pt.healblock.until");

    /// <summary>Test fixture: a payload with exact values, bypassing Capture.</summary>
    internal static void TestMark(HitData hit, float execute, bool freeze)
    { payloads.Remove(hit); payloads.Add(hit,new Payload { Execute = execute, Freeze = freeze }); }

    /// <summary>
    /// Network time when a session runs, so every peer compares expiries on the same clock; local
    /// time otherwise.
    /// </summary>
    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>The health fraction a tier converts to a kill.</summary>
    public static float Threshold(float row, ItemRarity tier) => Mathf.Clamp01(row) *
          (tier >= ItemRarity.Unique ? Tunables.Of("execute.unique-factor")
           : tier == ItemRarity.Rare ? Tunables.Of("execute.rare-factor")
           : tier == ItemRarity.Magic ? Tunables.Of("execute.magic-factor") : 1f);

    /// <summary>Bosses are Unique; every other creature is tiered by its stars.</summary>
    public static ItemRarity TierOf(Character target) => target == null ? ItemRarity.Common
        : target.IsBoss() ? ItemRarity.Unique : CreatureStars.Tier(CreatureStars.Of(target));

    public static float Threshold(float row, Character target) => target == null ? 0f : Threshold(row, TierOf(target));

    /// <summary>
    /// Zero or negative health or max never executes; at threshold 0.2 and max 100, health 20
    /// executes and 20.1 doesn't.
    /// </summary>
    public static bool Executes(float health, float max, float threshold) =>
        threshold > 0 && health > 0 && max > 0 && health <= threshold * max;

    /// <summary>Diagnostics of the last Capture and of the verdicts applied.</summary>
    internal static float LastThreshold, LastFreezeChance, LastHealBlock;
    internal static int HealBlocks, Executions;

    /// <summary>Marks an outgoing hit with its verdicts. A player target only carries the spent share.</summary>
    public static void Capture(Character target, HitData hit, StatSet s, Subjects against, float spentDamage = 0f)
    {
        if (hit == null) return;
        // Any earlier verdict on a reused packet is cleared before recomputing.
        payloads.Remove(hit);
        LastThreshold = 0f;
        LastFreezeChance = 0f;
        // Tamed creatures and missing stats leave the hit without a payload.
        if (s == null || target == null || target.IsTamed()) return;
        if (target.IsPlayer())
        {
            float damage = hit.m_damage.GetTotalDamage();
            if (spentDamage > 0f && damage > 0f)
                payloads.Add(hit, new Payload { Spent = Mathf.Clamp01(spentDamage / damage) });
            return;
        }
        Subjects ctx = HitContext.Of(hit);
        ctx.AddAll(against);
        ctx.AddAll(Subjects.TypesOn(hit.m_damage));
        float row = s.Get(Stat.Execute, ctx);
        float threshold = row > 0f ? Threshold(row, target) : 0f;
        bool freeze = false;
        if (hit.m_damage.m_frost > 0f)
        {
            Subjects chill = ctx;
            chill.Add(Subject.Chill);
            float chance = s.Get(Stat.InstantChance, chill.Require(Subject.Chill, Subject.None));
            LastFreezeChance = chance;
            freeze = chance > 0f && UnityEngine.Random.value < chance;
        }
        LastThreshold = threshold;
        float unhealable = CriticalHits.CritOf(hit, out _) ? s.Get(Stat.Unhealable, ctx) : 0f;
        LastHealBlock = unhealable;
        Subjects bleed = ctx;
        bleed.Add(Subject.FromAllDamage);
        bleed.Add(Subject.Bleeding);
        // Only the slot pairing FromAllDamage with Bleeding counts, and a negative share is
        // floored at zero.
        float bleedAll = Mathf.Max(0f, s.Get(Stat.SourceShare, bleed.Slotted().Require(Subject.FromAllDamage, Subject.Bleeding)));
        float total = hit.m_damage.GetTotalDamage();
        float spent = spentDamage > 0f && total > 0f ? Mathf.Clamp01(spentDamage / total) : 0f;
        // A hit with no verdict at all gets no payload, so its serialization adds no trailer.
        if (threshold <= 0f && !freeze && unhealable <= 0f && bleedAll <= 0f && spent <= 0f) return;
        payloads.Add(hit, new Payload { Execute = threshold, Freeze = freeze, Unhealable = unhealable, BleedAll = bleedAll, Spent = spent });
    }

    /// <summary>Keeps a creature from healing for the given seconds; a longer block already in
    /// place stays.</summary>
    public static void BlockHeal(Character c, float seconds)
    {
        ZDO zdo = c?.m_nview?.GetZDO();
        if (zdo == null || seconds <= 0f) return;
        float until = (float)(Now + seconds);
        // The block only ever extends, never shortens; the counter still rises on a shorter call.
        if (until > zdo.GetFloat(HealBlockKey, 0f)) zdo.Set(HealBlockKey, until);
        HealBlocks++;
    }

    public static bool HealBlocked(Character c)
    {
        ZDO zdo = c?.m_nview?.GetZDO();
        return zdo != null && zdo.GetFloat(HealBlockKey, 0f) > Now;
    }

    public static float BleedAllOf(HitData hit) => hit != null && payloads.TryGetValue(hit,out var p) ? p.BleedAll : 0f;
    public static float SpentOf(HitData hit) => hit != null && payloads.TryGetValue(hit,out var p) ? p.Spent : 0f;
    public static float ExecuteOf(HitData hit) => hit != null && payloads.TryGetValue(hit,out var p) ? p.Execute : 0f;
    public static bool FreezeOf(HitData hit) => hit != null && payloads.TryGetValue(hit,out var p) && p.Freeze;

    /// <summary>Appends the hit's verdicts behind the native fields, if it carries any.</summary>
    public static void Write(HitData hit, ZPackage pkg)
    {
        if (hit == null || !payloads.TryGetValue(hit, out Payload p)) return;
        pkg.Write(Tag);
        pkg.Write(p.Execute);
        pkg.Write(p.Freeze ? 1 : 0);
        pkg.Write(p.Unhealable);
        pkg.Write(p.BleedAll);
        pkg.Write(p.Spent);
    }

    /// <summary>Reads a trailer when one follows; anything else rewinds the package untouched.</summary>
    public static void ReadTrailer(HitData hit, ZPackage pkg)
    {
        payloads.Remove(hit);
        int start = pkg.GetPos();
        // Twenty bytes is the PHV3 trailer: tag, two floats, an int flag and one more float; PHV4
        // needs four more for spent.
        if (pkg.Size() - start < 20) return;
        int tag = pkg.ReadInt();
        // An unknown tag or a short PHV4 trailer rewinds, leaving the bytes for whoever reads
        // next.
        if ((tag != Tag && tag != Tag3) || (tag == Tag && pkg.Size() - start < 24))
        {
            pkg.SetPos(start);
            return;
        }
        // Received values are forced finite and clamped, so a bad packet can't set an execute
        // fraction above 1 or a block past 60 seconds.
        float execute = Finite(pkg.ReadSingle());
        bool freeze = pkg.ReadInt() != 0;
        float unhealable = Finite(pkg.ReadSingle());
        float bleedAll = Finite(pkg.ReadSingle());
        float spent = Finite(tag == Tag ? pkg.ReadSingle() : 0f);
        payloads.Add(hit, new Payload
        {
            Execute = Mathf.Clamp01(execute),
            Freeze = freeze,
            Unhealable = Mathf.Clamp(unhealable, 0f, 60f),
            BleedAll = Mathf.Clamp(bleedAll, 0f, 10f),
            Spent = Mathf.Clamp01(spent),
        });

        static float Finite(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;
    }

    /// <summary>Serialized verdicts outlive the carrier object until the receiving hit object
    /// dies. Remove before overwrite so Empty/repeated serialization remains correct.</summary>
    [HarmonyPatch(typeof(HitData), nameof(HitData.Serialize))]
    private static class Serialize
    {
        /// <summary>
        /// Running after other postfixes puts the trailer behind anything they append.
        /// </summary>
        [HarmonyPriority(Priority.VeryLow - 1)]
        private static void Postfix(HitData __instance, ZPackage pkg) => Write(__instance, pkg);
    }

    [HarmonyPatch(typeof(HitData), nameof(HitData.Deserialize))]
    private static class Deserialize
    {
        [HarmonyPriority(Priority.VeryLow - 1)]
        private static void Postfix(HitData __instance, ZPackage pkg) => ReadTrailer(__instance, pkg);
    }

    [HarmonyPatch(typeof(HitData), nameof(HitData.Clone))]
    private static class Clone
    {
        /// <summary>A clone carries the original's verdicts in full.</summary>
        private static void Postfix(HitData __instance, HitData __result)
        {
            if (__result == null || !payloads.TryGetValue(__instance, out Payload p)) return;
            payloads.Remove(__result);
            // The clone gets its own copy, so changing one payload never reaches the other.
            payloads.Add(__result, new Payload { Execute = p.Execute, Freeze = p.Freeze,
                                                 Unhealable = p.Unhealable, BleedAll = p.BleedAll, Spent = p.Spent });
        }
    }

    /// <summary>The verdict trailer tag (FOURCC "PHV4"); a "PHV3" trailer has no spent field. Read
    /// behind every other reader, so no read can desynchronize.</summary>
    private const int Tag = 1346917940;
    private const int Tag3 = 1346917939;

    /// <summary>While a creature's heal block lasts, no Heal reaches it; players are never blocked.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Heal))]
    private static class NoHeal
    {
        private static bool Prefix(Character __instance) =>
            __instance == null || __instance.IsPlayer() || !HealBlocked(__instance);
    }

    /// Applies a carried heal block and execution on the target's owner once the hit has
    /// actually taken health.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class Execute
    {
        private static void Prefix(Character __instance, HitData hit, out float __state)
        {
            __state = -1f;
            // Health is sampled only on the owner, and only when the hit carries an execute or a
            // heal block.
            if (__instance != null && hit != null && payloads.TryGetValue(hit, out Payload carried)
                && (carried.Execute > 0f || carried.Unhealable > 0f)
                && __instance.m_nview != null
                && __instance.m_nview.IsOwner())
                __state = __instance.GetHealth();
        }

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(Character __instance, HitData hit, float __state)
        {
            try
            {
                if (__state <= 0f || __instance == null || __instance.IsDead() || __instance.IsPlayer() || __instance.IsTamed()) return;
                float after = __instance.GetHealth();
                // Nothing happens when the hit took no health, for example when it was blocked.
                if (after >= __state) return;
                if (payloads.TryGetValue(hit,out Payload carried) && carried.Unhealable > 0f)
                    BlockHeal(__instance,carried.Unhealable);
                if (!Executes(after, __instance.GetMaxHealth(), ExecuteOf(hit))) return;
                // The hit is recorded as the last hit before health drops to zero, so the death is
                // credited to it.
                __instance.m_lastHit = hit;
                __instance.SetHealth(0f);
                Executions++;
                WaveFx.Play(WaveFx.Cue.Execute, __instance.GetCenterPoint(), Vector3.up);
            }
            catch (Exception e) { Guard.Report("казнь", e); }
        }
    }

    /// <summary>A freezing hit fills the chill gauge to the top.</summary>
    internal static float Fill(Character target, AilmentGauges.Kind kind, Player from, float before)
    {
        if (kind != AilmentGauges.Kind.Chill || !FreezeOf(Ailments.Hit)) return 0f;
        // The extra 0.001 pushes the gauge past full; a gauge already above 1 still gets that
        // 0.001.
        return Mathf.Max(0f, 1f - before) + 0.001f;
    }

    /// <summary>Registers the chill fill once, when the first scene comes up.</summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class Hook
    {
        private static bool done;
        private static void Postfix()
        {
            // Scenes load again on each world join; the flag keeps the fill from being registered
            // twice.
            if (done) return;
            done = true;
            AilmentGauges.ExtraFill.Add(Fill);
        }
    }
}
