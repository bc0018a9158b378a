/*
 * RuneWard is a per-creature pool that soaks up non-spirit, non-poison damage before health does.
 * Give splits a creature's health into flesh and ward, and Rejoin and RemoveRarity add them back
 * together. The owner absorbs hits in a damage prefix, regenerates the pool and writes it to the
 * ZDO. Other peers re-read it every 0.2 seconds, and Of attaches the component from the ZDO on
 * peers that never created it. Absorb records each hit's damage from before it was scaled in a
 * weak table, so Unwarded can later rebuild what an ailment would have dealt.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public partial class RuneWard : MonoBehaviour
{
    public float Max, Current;
    public bool RarityGranted;
    float nextRegen;
    const string MaxKey = "pt.ward.max", CurKey = "pt.ward.cur", RarKey = "pt.ward.rar";

    /// <summary>Written to the ZDO whenever the state changes, by the owner only.</summary>
    void Save()
    {
        var c = GetComponent<Character>();
        var nview = c != null ? c.m_nview : null;
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        // The maximum, current and rarity flag are compared. A change of less than 0.01 in both
        // values with the same flag writes nothing.
        if (Mathf.Abs(savedMax - Max) < 0.01f && Mathf.Abs(savedCur - Current) < 0.01f && savedRar == RarityGranted) return;
        var z = nview.GetZDO();
        z.Set(MaxKey, Max);
        z.Set(CurKey, Current);
        z.Set(RarKey, RarityGranted);
        savedMax = Max;
        savedCur = Current;
        savedRar = RarityGranted;
    }

    void Load(ZDO z)
    {
        Max = z.GetFloat(MaxKey, 0);
        Current = z.GetFloat(CurKey, 0);
        RarityGranted = z.GetBool(RarKey, false);
        // The saved copies are set to what was read, so the next Save does not write the same
        // values back.
        savedMax = Max;
        savedCur = Current;
        savedRar = RarityGranted;
    }

    /// <summary>How a creature's whole gauge is divided between its flesh and its
    /// ward. Both keep the fraction of the gauge they had.</summary>
    public partial struct PoolPlan
    {
        public float FleshMaximum, FleshCurrent, WardMaximum, WardCurrent;
    }

    /// <summary>
    /// Example: a maximum of 200, a current of 100 and a share of 0.3 give a fraction of 0.5, a
    /// ward of 60/30 and flesh of 140/70. The share is capped at 0.9, and the flesh maximum never
    /// drops below 1.
    /// </summary>
    public static PoolPlan Partition(float maximum, float current, float share)
    {
        maximum = Mathf.Max(1f, maximum);
        share = Mathf.Clamp(share, 0f, 0.9f);
        float fraction = Mathf.Clamp01(current / maximum);
        float ward = maximum * share;
        float flesh = Mathf.Max(1f, maximum - ward);
        return new PoolPlan
        {
            FleshMaximum = flesh, FleshCurrent = flesh * fraction,
            WardMaximum = ward, WardCurrent = ward * fraction
        };
    }

    /// <summary>The inverse of the divide: flesh and ward added back together into
    /// one gauge.</summary>
    public static EnemyDifficulty.HealthPlan Rejoin(float fleshMaximum, float fleshCurrent, float wardMaximum, float wardCurrent)
    {
        // Negative ward values count as zero, and the current is clamped to the new maximum.
        // Example: flesh 140/70 and ward 60/30 rejoin as 200/100.
        float maximum = Mathf.Max(1f, fleshMaximum + Mathf.Max(0f, wardMaximum));
        return new EnemyDifficulty.HealthPlan { Maximum = maximum, Current = Mathf.Clamp(fleshCurrent + Mathf.Max(0f, wardCurrent), 0f, maximum) };
    }

    /// <summary>The gauge from <see cref="Give"/>, gone: the flesh is the whole
    /// pool again and whatever remains rejoins it. What the rarity modification
    /// hands back when the creature is no longer rare.</summary>
    public static void RemoveRarity(Character c)
    {
        var ward = Of(c);
        if (c == null || ward == null || !ward.RarityGranted) return;
        var plan = Rejoin(c.GetMaxHealth(), c.GetHealth(), ward.Max, ward.Current);
        EnemyDifficulty.SetScaledMaxHealth(c, plan.Maximum);
        c.SetHealth(plan.Current);
        // The pool is zeroed and saved before the component is destroyed. Of ignores a ZDO maximum
        // of 0.01 or below, so no peer attaches the ward again.
        ward.Max = ward.Current = 0f;
        ward.RarityGranted = false;
        ward.Save();
        Object.Destroy(ward);
    }

    public static void Give(Character c, float share, bool rarityGranted = false)
    {
        if (c == null || share <= 0f) return;
        var plan = Partition(c.GetMaxHealth(), c.GetHealth(), share);
        EnemyDifficulty.SetScaledMaxHealth(c, plan.FleshMaximum);
        c.SetHealth(plan.FleshCurrent);
        var ward = c.gameObject.GetComponent<RuneWard>();
        // An existing ward is reused and its values are overwritten. Made grows whenever a
        // component is added, which invalidates the cached lookups in the second Of.
        if (ward == null) { ward = c.gameObject.AddComponent<RuneWard>(); Made++; }
        ward.Max = plan.WardMaximum;
        ward.Current = plan.WardCurrent;
        ward.RarityGranted |= rarityGranted;
        // An old last-hit time lets regeneration start at once rather than waiting out the delay.
        ward.lastHit = -999f;
        ward.Save();
    }

    /// <summary>Puts the ward back as a full pool of the given size. A creature
    /// without a ward gets one only when there is something to restore.</summary>
    internal static void RestorePool(Character c, float maximum, bool rarityGranted)
    {
        var ward = Of(c);
        if (ward == null)
        {
            if (maximum <= 0f) return;
            ward = c.gameObject.AddComponent<RuneWard>();
            Made++;
        }
        ward.Current = ward.Max = maximum;
        ward.RarityGranted = rarityGranted;
        ward.lastHit = -999f;
        ward.Save();
    }

    public static RuneWard Of(Character c)
    {
        if (c == null) return null;
        var ward = c.GetComponent<RuneWard>();
        if (ward != null) return ward;
        // A ward rolled on another peer lives only in the ZDO: this is where it
        // is joined to the creature.
        var nview = c.m_nview;
        var z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        // A maximum of 0.01 or below means no ward, so nothing is attached.
        if (z == null || z.GetFloat(MaxKey, 0) <= 0.01f) return null;
        ward = c.gameObject.AddComponent<RuneWard>();
        Made++;
        ward.Load(z);
        return ward;
    }

    /// <summary>The same answer as <see cref="Of(Character)"/>, kept in the caller's
    /// <paramref name="known"/> and <paramref name="seen"/> so that a creature is not
    /// looked up again on every question asked of it.</summary>
    public static RuneWard Of(Character c, ref RuneWard known, ref int seen)
    {
        if (c == null) return null;
        if (known != null && known.gameObject == c.gameObject) return known;
        // GetComponent is asked again only when a ward was added somewhere since the last look, or
        // when the cached ward belongs to another creature. Otherwise a known absence goes
        // straight to the ZDO check.
        if (seen != Made || known != null)
        {
            seen = Made;
            known = c.GetComponent<RuneWard>();
            if (known != null) return known;
        }
        known = null;
        var nview = c.m_nview;
        var z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        if (z == null || z.GetFloat(MaxKey, 0) <= 0.01f) return null;
        known = c.gameObject.AddComponent<RuneWard>();
        Made++;
        seen = Made;
        known.Load(z);
        return known;
    }

    public void Mend(float amount)
    {
        if (amount > 0f)
        {
            // Mending is capped at Max, and amounts of zero or less are ignored.
            Current = Mathf.Min(Max, Current + amount);
            Save();
        }
    }

    /// <summary>Whether the creature has some ward left.</summary>
    public static bool Holds(Character c)
    {
        RuneWard w = Of(c);
        return w != null && w.Current > 0.01f;
    }

    /// <summary>What an ailment would have been dealt had the ward not taken its
    /// part of the blow.</summary>
    public static float Unwarded(HitData hit, Character target, Subject ailment, float dealt)
    {
        // Poison is never absorbed, so a poisoning ailment keeps its dealt value.
        if (hit == null || target == null || ailment == Subject.Poisoning || !wardMarks.TryGetValue(hit, out var mark))
            return dealt;
        // Keep is the fraction of damage the ward let through, so dividing by it undoes the
        // absorption. Example: 12 dealt with a keep of 0.25 gives 48.
        if (mark.Keep >= 0.001f) return dealt / mark.Keep;

        // When the ward took almost everything, dividing would blow up. So the stored damage from
        // before absorption goes through the target's resistances again, and through world-level
        // armour for non-players. The larger of that and the dealt value is returned.
        var bare = new HitData { m_damage = mark.Before.Clone() };
        bare.ApplyResistance(target is Player ? VanillaResists.Suppress(target.GetDamageModifiers(null))
                                              : target.GetDamageModifiers(null), out _);
        if (!target.IsPlayer() && Game.m_worldLevel > 0 && Game.instance != null)
            bare.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
        return Mathf.Max(dealt, AilmentDamage.Component(bare.m_damage, ailment));
    }

    public void Absorb(HitData hit)
    {
        if (hit == null) return;

        float spirit = Mathf.Max(0f, hit.m_damage.m_spirit);
        float poison = Mathf.Max(0f, hit.m_damage.m_poison);

        // Spirit and poison are left out of what the ward soaks up. Example: 50 total with 10
        // spirit gives 40 dealt. With 30 ward left, 30 is taken and the keep is 0.25.
        float dealt = hit.GetTotalDamage() - spirit - poison;
        if (dealt <= 0f) return;

        // Any hit with damage postpones regeneration, even one landing on a spent ward.
        lastHit = Time.time;
        if (Current <= 0f) return;   // no extra resistance once the ward is spent

        float take = Mathf.Min(Current, dealt);
        float keep = (dealt - take) / dealt;
        Current -= take;
        Save();

        // ConditionalWeakTable.Add throws when the key already exists, so any earlier mark for
        // this hit is removed first.
        wardMarks.Remove(hit);
        // Before is copied while spirit and poison are still in the damage. Only the other types
        // are scaled by the keep, after which spirit and poison are restored unchanged.
        wardMarks.Add(hit, new WardMark { Keep = keep, Before = hit.m_damage.Clone() });
        hit.m_damage.m_spirit = 0f;
        hit.m_damage.m_poison = 0f;
        hit.m_damage.Modify(keep);
        hit.m_damage.m_spirit = spirit;
        hit.m_damage.m_poison = poison;

        // A flash where the blow landed, bigger when the ward breaks.
        Monoliths.Glare(hit.m_point == Vector3.zero ? transform.position + Vector3.up : hit.m_point,
            Current <= 0.01f ? 6f : 3f, Current <= 0.01f ? 0.5f : 0.22f);
    }

    void Update()
    {
        if (RarityGranted)
        {
            var self = GetComponent<Character>();
            // A ward that came from rarity lasts only while the Warded rarity mod applies. Only
            // the owner merges it back into health, and other peers do nothing this frame.
            bool warded = CreatureRarity.Working && self != null && (RarityMods.On(self) & RarityMods.Mod.Warded) != 0;
            if (!warded)
            {
                if (self != null && self.m_nview != null && self.m_nview.IsValid() && self.m_nview.IsOwner())
                    RemoveRarity(self);
                return;
            }
        }
        // Only the owner regenerates and writes the ward; other peers read it
        // back from the ZDO.
        var c = GetComponent<Character>();
        var nview = c != null ? c.m_nview : null;
        if (nview == null || !nview.IsValid()) return;
        if (!nview.IsOwner())
        {
            // Other peers re-read the ZDO at most every 0.2 seconds.
            if (Time.time >= nextRead) { nextRead = Time.time + 0.2f; Load(nview.GetZDO()); }
            return;
        }
        // Regeneration ticks every 0.1 seconds, once the delay since the last hit has passed.
        if (Current >= Max - 0.01f || Time.time < nextRegen) return;
        nextRegen = Time.time + 0.1f;
        float delay = Plugin.ShieldDelay != null ? Plugin.ShieldDelay.Value : 5f;
        if (Time.time - lastHit < delay) return;
        float flat = Plugin.ShieldRateFlat != null ? Plugin.ShieldRateFlat.Value : 10f;
        float pct = Plugin.ShieldRate != null ? Plugin.ShieldRate.Value : 0.06f;
        // Each tick adds a tenth of the per-second rate. Example: with the defaults and a Max of
        // 200, the rate is 10 + 12 per second, so each tick adds 2.2.
        Current = Mathf.Min(Max, Current + (Mathf.Max(0f, flat) + Max * Mathf.Max(0f, pct)) * 0.1f);
        Save();
    }

    /// <summary>
    /// The old last-hit time lets a fresh ward regenerate at once. The saved copies start at -1, so
    /// the first Save always writes.
    /// </summary>
    float lastHit = -999f;
    float savedMax = -1f, savedCur = -1f;
    bool savedRar;
    float nextRead;
    /// <summary>
    /// Counts every RuneWard this class has added. It is the version number the cached Of compares
    /// against.
    /// </summary>
    internal static int Made;

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    static class Character_RPC_Damage_Ward
    {
        static void Prefix(Character __instance, HitData hit)
        {
            // Only the owner absorbs, so the ward is spent once per hit and the reduced damage is
            // what Character.RPC_Damage then applies.
            if (__instance == null || hit == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            var rw = RuneWard.Of(__instance);
            rw?.Absorb(hit);
        }
    }

    sealed class WardMark { public float Keep; public HitData.DamageTypes Before; }
    /// <summary>
    /// Keyed by the HitData instance, so a mark goes away with its hit and needs no cleanup.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HitData, WardMark> wardMarks = new();
}
