/*
 * Sends damage on the local player's behalf and lets a Harmony prefix on Character.Damage
 * recognise it. Send pushes the support mods, owning node and hit tags into thread-static slots,
 * raises depth, calls Damage, then restores the outer values, so nested sends unwind in order.
 * Direct hits enter through DealScaled or DealCopy, and ailment ticks through DealPeriodic, which
 * first runs Applying to spot a fresh application and possibly ask for a harvest. DealPatch
 * arbitrates overlapping patches of one spell on one unit, and JoinAilments adds ailment rows from
 * whichever mods are pending or in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems;

public static partial class GemHits
{
    // ===================== Attribution & custom damage =====================

    // Damage this mod sends carries the player as attacker.
    [ThreadStatic] private static int depth;
    // Set while a carried shot that boards its rows is resolving its impact.
    [ThreadStatic] private static bool echoFlight;
    /// <summary>
    /// Mods of the carried shot whose impact is resolving; the prefix reads them only while
    /// echoFlight is set, and the OnHit patch saves and restores both.
    /// </summary>
    [ThreadStatic] private static SupportMods flyingMods;

    /// <summary>
    /// DealPeriodic does not raise depth, so its ticks count as ours only when they happen inside a
    /// Send or a boarding impact.
    /// </summary>
    public static bool Ours => depth > 0 || echoFlight;

    // Inside Send, c.Damage() runs BEFORE the mod registered on the hit
    // exists. This slot hands the mods down for that one call.
    [ThreadStatic] private static SupportMods pending;
    // And the spell that owns them.
    [ThreadStatic] private static Node pendingNode;

    /// <summary>
    /// Running tallies, each only incremented in this document.
    /// </summary>
    public static int Carried;
    public static int Dealt;
    public static int Impacts;
    public static int Grounds;
    public static int PatchHeld;
    public static int DotsApplied;
    public static int HarvestsAsked;
    public static int HarvestsDone;

    /// <summary>
    /// Bumped once per ground patch and mixed into the low bits of the patch id.
    /// </summary>
    private static long groundSeq;
    /// <summary>
    /// Pre-incremented by NewPatch, so the first patch gets Id 1; lower ids win damage ties in
    /// DealPatch.
    /// </summary>
    private static int patchIds;
    /// <summary>
    /// Seconds without a tick after which the next tick of the same spell on the same unit counts
    /// as a fresh application.
    /// </summary>
    private const float DotGap = 1.5f;

    public static HitData LastDealt;
    public static HitData LastPeriodic;
    /// <summary>
    /// Holds the tick only while c.Damage runs with prepared set; null otherwise.
    /// </summary>
    internal static HitData PreparedPeriodic;

    /// <summary>
    /// One arbitration slot per spell id and unit.
    /// </summary>
    private static readonly Dictionary<(string, Character), Slot> slots = new();
    /// <summary>
    /// Time of the last tick per node and unit instance id.
    /// </summary>
    private static readonly Dictionary<(Node, int), float> dotSeen = new();
    /// <summary>
    /// Bonus fraction granted by a harvest, dropped when the ailment is applied fresh again.
    /// </summary>
    private static readonly Dictionary<(Node, int), float> harvested = new();

    public static void Deal(Character c, Player from, HitData.DamageTypes d, Vector3 origin, Node e, float push = 0f, bool area = false)
        => DealScaled(c, from, d, origin, e, push, area, 1f, HitTag.None);

    /// <summary>
    /// The hit is built at the unit's centre, aimed from origin; share scales every damage type, so
    /// 0.4 turns 100 fire into 40, and rows come from the node's mods.
    /// </summary>
    internal static void DealScaled(Character c, Player from, HitData.DamageTypes d, Vector3 origin, Node e, float push, bool area, float share, HitTag extraTags, bool additionalProjectile = false)
    {
        if (c == null || from == null || c.IsDead() || e == null) return;
        Vector3 at = c.GetCenterPoint();
        HitData hit = GemCast.Build(e, from, c, d, at, at - origin, push, false, area);
        if (share != 1f) hit.m_damage.Modify(share);
        if (additionalProjectile) ProjectileAdrenaline.Suppress(hit);
        Send(c, hit, e.Mods, GemCast.Tags(e, area) | extraTags, e);
    }

    public static GroundPatch Ground(Node e, Player me, Vector3 at, HitData.DamageTypes d)
    {
        // Only the local player's own spells make ground, and only when the progress stats mention
        // CreateGround and the damage is not harmless.
        if (e == null || me == null || me != Player.m_localPlayer || !GemCast.Spell(e.Def)) return null;
        Progress progress = Progress.Current;
        if (progress == null || !(progress.Stats?.Mentions(Stat.CreateGround) ?? false) || Effects.Harmless(d)) return null;
        try
        {
            HitData hit = GemCast.Build(e, me, null, d, at, Vector3.down, 0f, false, true, true);
            CriticalHits.Layers(hit, out float[] layers);
            // Shift binds tighter than XOR: player 3, sequence 5 gives (3 << 20) ^ 5 = 3145733.
            long id = me.GetPlayerID() << 20 ^ ++groundSeq;
            GroundPatch patch = GroundEffects.FromSpell(me, at, hit.m_damage, layers, GemCast.Profile(e), Series.CurrentAttack, id, false, null);
            if (patch != null) Grounds++;
            return patch;
        }
        catch (Exception ex)
        {
            // A failed patch is reported and yields null rather than breaking the cast.
            Guard.Report("gems: ground " + e.Def.Id, ex);
            return null;
        }
    }

    /// <summary>
    /// Builds a bare hit instead of going through GemCast.Build: no skill, no skill gain, marked as
    /// an echo, with the node's tags if given and only Echo otherwise.
    /// </summary>
    public static void DealCopy(Character c, Player from, HitData.DamageTypes d, Vector3 origin, SupportMods mods, Node e = null)
    {
        if (c == null || from == null || c.IsDead()) return;
        var hit = new HitData { m_damage = d };
        hit.m_point = c.GetCenterPoint();
        Vector3 dir = hit.m_point - origin;
        // A unit sitting on the origin gets an upward direction instead of a zero vector.
        hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.up;
        hit.m_skill = Skills.SkillType.None;
        hit.m_skillRaiseAmount = 0f;
        hit.SetAttacker(from);
        Combat.Echo.Mark(hit);
        Send(c, hit, mods, e != null ? GemCast.Tags(e, false) : HitTag.Echo, e);
    }

    public static void DealCopy(Character c, Player from, HitData.DamageTypes d, Vector3 origin, HitTag tags)
        => DealCopy(c, from, d, origin, tags, false);

    /// <summary>
    /// Passes null mods, so the prefix joins no rows for these copies.
    /// </summary>
    internal static void DealCopy(Character c, Player from, HitData.DamageTypes d, Vector3 origin, HitTag tags, bool additionalProjectile)
    {
        if (c == null || from == null || c.IsDead()) return;
        var hit = new HitData { m_damage = d };
        hit.m_point = c.GetCenterPoint();
        Vector3 dir = hit.m_point - origin;
        hit.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.up;
        hit.m_skill = Skills.SkillType.None;
        hit.m_skillRaiseAmount = 0f;
        hit.SetAttacker(from);
        Combat.Echo.Mark(hit);
        if (additionalProjectile) ProjectileAdrenaline.Suppress(hit);
        Send(c, hit, null, tags, null);
    }

    /// <summary>
    /// The finally block restores the outer slots even if Damage throws, so a hit sent from inside
    /// another leaves the outer hit's mods, node and tags intact.
    /// </summary>
    private static void Send(Character c, HitData h, SupportMods mods, HitTag tags, Node e = null)
    {
        SupportMods outerMods = pending;
        pending = mods;
        Node outerNode = pendingNode;
        pendingNode = e;
        HitTag outerTags = HitContext.Replace(tags);
        depth++;
        try
        {
            // A unit without a valid net view is skipped and not counted in Dealt.
            if (c.m_nview != null && c.m_nview.IsValid())
            {
                c.Damage(h);
                Dealt++;
            }
        }
        finally
        {
            depth--;
            pending = outerMods;
            pendingNode = outerNode;
            HitContext.Pop(outerTags);
        }
    }

    public static void DealPeriodic(Character c, Player from, HitData.DamageTypes d, HitData.HitType kind, Node e = null)
        => DealPeriodic(c, from, d, kind, e, false);

    /// <summary>
    /// Ticks are unblockable, undodgeable, push- and stagger-free; with a node, Applying may first
    /// raise the damage.
    /// </summary>
    internal static void DealPeriodic(Character c, Player from, HitData.DamageTypes d, HitData.HitType kind, Node e, bool prepared, bool buildsOwn = false)
    {
        if (c == null || from == null || c.IsDead()) return;
        if (e != null) Applying(e, c, from, ref d);
        var hit = new HitData
        {
            m_damage = d,
            m_hitType = kind,
            m_point = c.GetCenterPoint(),
            m_dir = Vector3.up,
            m_staggerMultiplier = 0f,
            m_pushForce = 0f,
            m_dodgeable = false,
            m_blockable = false
        };
        hit.m_skill = Skills.SkillType.None;
        hit.m_skillRaiseAmount = 0f;
        hit.SetAttacker(from);
        if (buildsOwn) HitKinds.MarkPeriodicAilment(hit);
        LastPeriodic = hit;
        Dealt++;
        // Saving the outer value lets a tick dealt during another tick's Damage call see its own
        // hit.
        HitData outer = PreparedPeriodic;
        try
        {
            PreparedPeriodic = prepared ? hit : null;
            c.Damage(hit);
        }
        finally
        {
            PreparedPeriodic = outer;
        }
    }

    // ===================== Overlapping patches =====================

    public static Patch NewPatch(string spell, float every)
        => new Patch(spell ?? "", ++patchIds, Mathf.Max(0.05f, every));

    public static bool DealPatch(Patch p, Character c, Player from, HitData.DamageTypes d, HitData.HitType kind)
        => DealPatch(p, c, from, d, kind, false);

    // Where patches of the same spell overlap on a unit, only the strongest pays.
    internal static bool DealPatch(Patch p, Character c, Player from, HitData.DamageTypes d, HitData.HitType kind, bool prepared)
    {
        // Each call records this patch's damage until now + Every + 0.15; the strongest live patch
        // pays, and only once 0.75 × Every has passed since the slot last paid. With Every 1,
        // patch Id 3 at 50 and Id 4 at 80: Id 3 is held, Id 4 pays at t = 1.0 and is held again at
        // t = 1.5.
        if (p == null || c == null || from == null || c.IsDead()) return false;
        float now = Time.time;
        float damage = d.GetTotalDamage();
        // Past 256 slots, drops those whose unit is destroyed or whose records have all expired.
        if (slots.Count > 256)
            foreach (var old in slots.Where(kv => kv.Key.Item2 == null || kv.Value.Live.All(x => x.Until < now)).Select(kv => kv.Key).ToList())
                slots.Remove(old);
        var key = (p.Spell, c);
        if (!slots.TryGetValue(key, out Slot slot)) slots[key] = slot = new Slot();
        // Removing this patch's previous record keeps one entry per patch with its latest damage.
        slot.Live.RemoveAll(x => x.Until < now || x.Id == p.Id);
        slot.Live.Add(new Seen { Id = p.Id, Damage = damage, Until = now + p.Every + 0.15f });
        // Live is never empty here, since a record was just added.
        Seen top = slot.Live[0];
        foreach (Seen s in slot.Live)
            if (s.Damage > top.Damage || s.Damage == top.Damage && s.Id < top.Id) top = s;
        if (top.Id != p.Id || now - slot.PaidAt < p.Every * 0.75f)
        {
            PatchHeld++;
            return false;
        }
        slot.PaidAt = now;
        DealPeriodic(c, from, d, kind, PatchNode(p), prepared);
        return true;
    }

    /// <summary>
    /// Searches scheme nodes, then hands, for a working node of the patch's spell; null means
    /// DealPeriodic skips Applying.
    /// </summary>
    private static Node PatchNode(Patch p)
    {
        Scheme scheme = GemPlayer.Scheme;
        if (scheme == null || p == null) return null;
        foreach (Node n in scheme.Nodes.Values)
            if (n.Works && n.Def.Id == p.Spell) return n;
        foreach (Node n in scheme.Hands)
            if (n.Works && n.Def.Id == p.Spell) return n;
        return null;
    }

    // A spell's ailment counts as freshly applied to a unit after a gap of
    // DotGap seconds; a harvest granted since then raises every tick.
    private static void Applying(Node e, Character c, Player from, ref HitData.DamageTypes d)
    {
        // Ticks from other players are neither tracked nor raised.
        if (from != Player.m_localPlayer) return;
        var key = (e, c.GetInstanceID());
        float now = Time.time;
        // Ticks every second stay stale; after a 2 s pause (> 1.5) the next tick is fresh.
        bool fresh = !dotSeen.TryGetValue(key, out float last) || now - last > DotGap;
        dotSeen[key] = now;
        // Past 512 entries, stale keys lose both their timestamp and any harvest bonus.
        if (dotSeen.Count > 512)
            foreach (var old in dotSeen.Where(kv => now - kv.Value > DotGap).Select(kv => kv.Key).ToList())
            {
                dotSeen.Remove(old);
                harvested.Remove(old);
            }
        if (fresh)
        {
            DotsApplied++;
            harvested.Remove(key);
            EventNet.Local(Trigger.DotApplied, true, Subject.None, 0);
            float siphon;
            int scope = GemScope.Enter(e);
            try
            {
                // Siphon is read under the node's gem scope with the DotApplied trigger; the scope
                // is left even if the read throws.
                siphon = SkillReach.Rows(e)?.Get(Stat.Siphon, SkillReach.Scope(e).On(Trigger.DotApplied)) ?? 0f;
            }
            finally
            {
                GemScope.Leave(scope);
            }
            if (siphon > 0f) Harvest.Ask(c, key, siphon);
        }
        // A bonus of 0.3 multiplies every tick by 1.3; when this client owns the unit, Ask
        // resolves at once, so this same tick is already raised.
        if (harvested.TryGetValue(key, out float more) && more > 0f) d.Modify(1f + more);
    }

    /// <summary>
    /// BuildupMore reaches every ailment kind, ShockMore only shock. A cast spell adds its own
    /// build and effect mods aimed at listed kinds. Unless SkillReach.BearerHolds(n) is true,
    /// support rows naming kinds go only to those, rows naming the corrosion group are skipped, and
    /// the rest go to every kind. With a null node, only the first two parts apply.
    /// </summary>
    internal static void JoinRows(HitData hit, SupportMods m, Node n)
    {
        if (m.BuildupMore != 1f)
            foreach (Subject kind in CrossAilments.Kinds) CrossAilments.AddMore(hit, kind, m.BuildupMore);
        if (m.ShockMore != 1f) CrossAilments.AddMore(hit, Subject.Shock, m.ShockMore);
        if (n != null && n.Def.IsCastSpell)
            foreach (Mod own in n.Def.Own)
            {
                if (own.Overs == null) continue;
                if (own.Key != Stat.AilmentBuildPct && own.Key != Stat.AilmentEffectPct) continue;
                foreach (Subject s in own.Overs)
                    if (Array.IndexOf(CrossAilments.Kinds, s) >= 0) CrossAilments.Add(hit, own.Key, s, own.Value);
            }
        if (n != null && !SkillReach.BearerHolds(n))
            foreach (Mod row in m.Rows)
            {
                if (row.Key != Stat.AilmentBuildPct && row.Key != Stat.AilmentDamagePct && row.Key != Stat.AilmentEffectPct) continue;
                bool named = false;
                if (row.Overs != null)
                    foreach (Subject s in row.Overs)
                        if (Array.IndexOf(CrossAilments.Kinds, s) >= 0)
                        {
                            CrossAilments.Add(hit, row.Key, s, row.Value);
                            named = true;
                        }
                if (named) continue;
                // Rows aimed at the corrosion group reach none of the other ailments.
                if (row.Overs != null && Array.Exists(row.Overs, o => SubjectGroups.Of(o) == SubjectGroups.Of(Subject.Corrosion))) continue;
                foreach (Subject kind in CrossAilments.Kinds) CrossAilments.Add(hit, row.Key, kind, row.Value);
            }
    }

    public sealed class Patch
    {
        public readonly string Spell;
        public readonly int Id;
        public readonly float Every;

        /// <summary>
        /// Built only through NewPatch, which clamps Every to at least 0.05 and turns a null spell
        /// into an empty string.
        /// </summary>
        internal Patch(string spell, int id, float every)
        {
            Spell = spell;
            Id = id;
            Every = every;
        }
    }

    private sealed class Slot
    {
        public readonly List<Seen> Live = new();
        /// <summary>
        /// Starts far in the past so the first strongest call pays at once.
        /// </summary>
        public float PaidAt = -100f;
    }

    /// <summary>
    /// One patch's latest damage and the time its record expires.
    /// </summary>
    private struct Seen
    {
        public int Id;
        public float Damage;
        public float Until;
    }

    // A hit this mod sends - and every echo of it in flight - joins its
    // support rows here, at the one method every kind of damage passes through.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class JoinAilments
    {
        /// <summary>
        /// Runs after prefixes of higher priority.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(HitData hit)
        {
            // The last hit this mod sent, for whoever reads it after c.Damage has run.
            if (depth > 0 && hit != null) LastDealt = hit;
            // Inside Send the pending mods apply; during a boarding impact, the shot's mods with
            // no node.
            SupportMods m = depth > 0 ? pending : echoFlight ? flyingMods : null;
            if (m == null || hit == null) return;
            JoinRows(hit, m, depth > 0 ? pendingNode : null);
        }
    }
}

/// <summary>
/// Plain record of one trigger event: target, attacker, position, weapon, damage and flags; it
/// holds no logic.
/// </summary>
public sealed class GemEvent
{
    public TriggerEvent Kind;
    public Character Target;
    public Character Attacker;
    public Vector3 Pos;
    public ItemDrop.ItemData Weapon;
    public bool Projectile;
    public bool Crit;
    public bool Boss;
    public HitData.DamageTypes HitDamage;
    public HitData.DamageTypes Incoming;
    public bool HasHit, HasIncoming;
    public float DeathMaxHp;
    public float BleedLeft;
    public int Action;
    public bool KillingBlow;

    public string ShotPrefab;
    public Vector3 ShotDir;
    public string Custom;
}
