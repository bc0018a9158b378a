/*
 * Turns the local player's kills, felled trees, emptied rocks, picks, map reveals, placements and
 * skill gains into tree XP through Harmony patches, and raises outgoing damage by the build's
 * stats. Outgoing hits pass through Character_Damage, which rolls and scales the blow, then
 * records the victim in recentHits and the weapon tables. Character_OnDeath reads those tables to
 * credit kills that were credited to someone else, and Award pays a creature at most once while
 * its id stays in the bounded awarded set. refusedFrame and ownFrame mute skill XP for the frame
 * of a refused tool blow or a hit on a player-made target. All tracking tables are bounded queues,
 * cleared together on ZdoSession.Reset.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class XpSources
{
    /// <summary>
    /// Time of the local player's last hit per creature. Character_OnDeath reads it with a ten
    /// second window, and hitOrder keeps insertion order so the oldest entries can be evicted.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> recentHits = new();
    private static readonly Queue<ZDOID> hitOrder = new();
    /// <summary>
    /// Skill, fire and spirit nature of the local player's last blow per creature. skillOrder
    /// bounds these tables to 300 ids, and Award hands the values to Subclasses.OnKill.
    /// </summary>
    private static readonly Dictionary<ZDOID, Skills.SkillType> lastSkill = new();
    private static readonly HashSet<ZDOID> lastFire = new();
    private static readonly HashSet<ZDOID> lastSpirit = new();
    private static readonly Queue<ZDOID> skillOrder = new();
    /// <summary>
    /// Creatures already paid. A kill can reach Award from the remote-owner path and from the death
    /// path, and AllyKill shares this set, so each id pays once while it is among the last 300.
    /// </summary>
    private static readonly HashSet<ZDOID> awarded = new();
    internal static ZDOID LastCredited = ZDOID.None;
    /// <summary>
    /// Set by every Award: the last paid creature and whether the local player's own blow finished
    /// it.
    /// </summary>
    internal static bool LastCreditedOwnBlow;
    private static readonly Queue<ZDOID> awardedOrder = new();

    /// <summary>
    /// Registers the two largest tables with MemoryWatch and clears every table on
    /// ZdoSession.Reset, so no id from an earlier session is carried into the next.
    /// </summary>
    static XpSources()
    {
        MemoryWatch.Watch("recently hit", () => recentHits.Count);
        MemoryWatch.Watch("weapon per target", () => lastSkill.Count);
        ZdoSession.Reset += () => { recentHits.Clear(); hitOrder.Clear(); lastSkill.Clear(); lastFire.Clear(); lastSpirit.Clear(); skillOrder.Clear(); awarded.Clear(); awardedOrder.Clear(); };
    }

    /// <summary>Remembers when a creature was last hit, evicting the oldest entries by age.</summary>
    private static void NoteHit(ZDOID id)
    {
        // A repeated hit only refreshes the time, and only a new id joins the queue.
        if (!recentHits.ContainsKey(id)) hitOrder.Enqueue(id);
        recentHits[id] = Time.time;
        // Past 200 ids the oldest is evicted unless it was hit in the last ten seconds. Such an
        // entry moves to the back and eviction stops for this call, so a burst of fresh hits can
        // hold the queue above 200. Example: with 201 ids and the front one hit 3 s ago, all 201
        // stay.
        while (hitOrder.Count > 200)
        {
            var gone = hitOrder.Dequeue();
            if (hitOrder.Count <= 400 && recentHits.TryGetValue(gone, out var at) && Time.time - at < 10f)
            {
                hitOrder.Enqueue(gone);   //  still recent - keep it
                return;
            }
            recentHits.Remove(gone);
        }
    }

    /// <summary>What dealt the last hit to a creature and with what.</summary>
    private static void Remember(ZDOID id, Skills.SkillType sk, bool fire, bool spirit = false)
    {
        // A blow with no skill and neither fire nor spirit leaves the record untouched.
        if (sk == Skills.SkillType.None && !fire && !spirit) return;
        if (!lastSkill.ContainsKey(id) && !lastFire.Contains(id) && !lastSpirit.Contains(id)) skillOrder.Enqueue(id);
        if (sk != Skills.SkillType.None) lastSkill[id] = sk;
        // The skill survives a later blow that has none, but fire and spirit always follow the
        // latest blow. A fire hit followed by a plain hit clears the fire mark.
        if (fire) lastFire.Add(id); else lastFire.Remove(id);
        if (spirit) lastSpirit.Add(id); else lastSpirit.Remove(id);
        // Past 300 tracked ids, the oldest is dropped from all three tables together.
        while (skillOrder.Count > 300) { var old = skillOrder.Dequeue(); lastSkill.Remove(old); lastFire.Remove(old); lastSpirit.Remove(old); }
    }

    private static bool MostlyFire(HitData hit)
    {
        // Null counts as not fire. Example: 30 fire in a 50-damage blow gives 60 ≥ 50 and
        // qualifies; 20 fire gives 40 and does not.
        if (hit == null) return false;
        var fire = hit.m_damage.m_fire;
        var total = hit.GetTotalDamage();
        return fire > 0f && fire * 2f >= total;   //  at least half the blow was fire
    }

    /// <summary>Mostly spirit damage.</summary>
    private static bool MostlySpirit(HitData hit)
    {
        // Same half-or-more rule as MostlyFire, applied to spirit. Zero spirit never qualifies,
        // even when the total is zero.
        if (hit == null) return false;
        var spirit = hit.m_damage.m_spirit;
        var total = hit.GetTotalDamage();
        return spirit > 0f && spirit * 2f >= total;
    }

    /// <summary>Only the local player counts.</summary>
    static bool IsLocal(Player p) => p != null && p == Player.m_localPlayer;

    /// <summary>The movement skills.</summary>
    static bool Passive(Skills.SkillType t) => t is
        Skills.SkillType.Jump
        or Skills.SkillType.Swim
        or Skills.SkillType.Run
        or Skills.SkillType.Sneak;

    /// <summary>Combat skills: weapons and magic.</summary>
    static bool Fighting(Skills.SkillType t) => t is
        Skills.SkillType.Swords or Skills.SkillType.Knives or Skills.SkillType.Clubs
        or Skills.SkillType.Polearms or Skills.SkillType.Spears or Skills.SkillType.Axes
        or Skills.SkillType.Bows or Skills.SkillType.Crossbows or Skills.SkillType.Unarmed
        or Skills.SkillType.ElementalMagic
        or Skills.SkillType.BloodMagic;

    /// <summary>XP multiplier from a creature's stars and its rolled mods.</summary>
    public static float StarXpFactor(Character c)
    {
        // A null creature counts as level 1. Stars are level minus one, so level 1 gives 0 and
        // level 3 gives 2, before CreatureStars.LootStars maps them and the rolled-mod share is
        // added.
        var stars = Mathf.Max(0, (c != null ? c.GetLevel() : 1) - 1);
        return 1f + Plugin.StarXpBonus.Value * CreatureStars.LootStars(stars)
            + PassiveTree.RarityRoll.ModRewardShare(c, 8);
    }

    /// <summary>XP for a creature's death.</summary>
    public static float KillXp(Character c)
    {
        var level = Mathf.Max(1, c.GetLevel());
        // Divides by level (at least 1) and then applies the star factor. Example: KillXpHealth
        // 300, level 3, KillXpPerHealth 0.2 gives 300 / 3 × 0.2 = 20, before StarXpFactor and
        // RiseXp. c must not be null here.
        var xp = EnemyDifficulty.KillXpHealth(c) / level * Plugin.KillXpPerHealth.Value * StarXpFactor(c);
        xp *= CreatureLevels.RiseXp(c);
        if (CreatureStars.RealBoss(c)) xp *= Plugin.BossXpMultiplier.Value;
        if (RunicEvent.IsMob(c)) xp *= 0.1f;               //  a tenth of the creature's xp
        // A negative tunable is clamped to zero, so a blight kill never takes XP away.
        if (BlightMist.IsBlighted(c)) xp *= Mathf.Max(0f, Tunables.Of("xp.blight-kill"));
        return xp;
    }

    /// <summary>XP for bringing a tree down or emptying a rock - by how much is in it, the way a creature's is counted by how much it had.</summary>
    public static void HarvestXp(float health, Vector3 at)
    {
        // Zero or negative health pays nothing. Otherwise it pays health times HarvestXpPerHealth:
        // a 500-health tree at 0.1 gives 50, under the harvesting category label.
        if (health <= 0f) return;
        Progress.Current?.AddXp(health * Plugin.HarvestXpPerHealth.Value, null, false, null, true, "добыча");
    }

    /// <summary>The killing blow carries the marks each hit earned along the way.</summary>
    internal static void Killed(Character c, KillNews.Death d) => Award(c, d.Is(1), d.Is(16), d.Chips);

    /// <summary>
    /// Called when the local player's own hit is judged lethal, so ownBlow is always true here. Bit
    /// 8 of HitFlags supplies reflected.
    /// </summary>
    static void Award(Character c, HitData hit) => Award(c, true, (HitFlags.Of(hit) & 8) != 0, TargetSubjects.List(c, hit));

    static void Award(Character c, bool ownBlow, bool reflected, List<Subject> chips)
    {
        // Player-made creatures and minions never pay.
        if (PlayerMade(c) || RarityMods3.IsMinion(c)) return;
        var id = c.GetZDOID();
        // Marking before paying keeps a second report of the same death from paying twice.
        if (awarded.Contains(id)) return;
        awarded.Add(id); awardedOrder.Enqueue(id);
        while (awardedOrder.Count > 300) awarded.Remove(awardedOrder.Dequeue());
        LastCredited = id; LastCreditedOwnBlow = ownBlow;
        PassiveTree.Gems.GemStarter.TryGive(Player.m_localPlayer);
        var boss = CreatureStars.RealBoss(c);
        // LocalShare gives this player's portion of the kill XP. It is added locally, and the same
        // amount is then passed to SharedXp.Kill.
        var xp = SharedXp.LocalShare(KillXp(c), c.transform.position, boss);
        Progress.Current?.AddXp(xp, c.m_name, true, c.transform.position, false, "убийства");
        SharedXp.Kill(xp, c.m_name, c.transform.position, boss);
        // An id with no remembered blow passes SkillType.None and no fire or spirit.
        Subclasses.OnKill(c, lastSkill.TryGetValue(c.GetZDOID(), out var sk) ? sk : Skills.SkillType.None, lastFire.Contains(c.GetZDOID()), lastSpirit.Contains(c.GetZDOID()));
        CraftHunter.OnKill(c);
        CraftWorkChallenges.Killed(c);
        CraftHuntEvents.Killed(c);
        // XP and the hooks above run for every credited kill. Kill triggers, curses and onslaught
        // run only when the local player landed the killing blow.
        if (!ownBlow) return;

        var p = Player.m_localPlayer; var set = Progress.Current?.Stats;
        if (p == null || set == null) return;
        // A reflected killing blow still paid XP above but fires no kill triggers.
        if (reflected) return;
        Events.Mark(Trigger.Kill);   //  once per killing blow
        if (chips != null) foreach (var chip in chips) Events.Mark(Trigger.Kill, chip);

        CurseOps.Killed(c, set);
        StormLord.Killed(c);
        HuginsMemory.OnKill(c);
        UniqueBelts.OnKill(c);
        MovementOps.Killed();
        EventGains.Fire(Trigger.Kill, set);

        // The onslaught chance is clamped by StatText.Clamp and compared with a uniform roll in
        // [0, 1].
        if (UnityEngine.Random.value < StatText.Clamp(Stat.OnslaughtChance, set.Get(Stat.OnslaughtChance)))
        {
            // Example: 20% buff duration and 10% status duration give 12 × 1.3 = 15.6 s. The same
            // end time goes to Effects and to TimedStatus before the player's effects refresh.
            var lasts = 12f * (1f + set.Get(Stat.BuffDurationPct) + set.Get(Stat.StatusDurationPct));   //  onslaught
            Effects.OnslaughtUntil = Time.time + lasts;
            TimedStatus.Onslaught(lasts);
            Effects.Refresh(p);
        }
    }

    /// <summary>Kills by the player's minions and tamed creatures: a share of the kill's XP.</summary>
    static void AllyKill(Character c)
    {
        // Spawned creatures and dummies never pay, and only creatures tagged Foe count.
        if (PlayerMade(c)) return;
        if (!CreatureTags.Has(c, CreatureTags.Mark.Foe)) return;

        var id = c.GetZDOID();
        // Shares the awarded set with Award, so a creature already paid by either path is not paid
        // again.
        if (awarded.Contains(id)) return;
        awarded.Add(id); awardedOrder.Enqueue(id);
        while (awardedOrder.Count > 300) awarded.Remove(awardedOrder.Dequeue());

        // Example: KillXp 40 with a tunable of 0.25 gives 10. A zero or negative tunable skips the
        // share entirely.
        var xp = KillXp(c) * Mathf.Max(0f, Tunables.Of("xp.ally-kill"));
        if (xp > 0f) SharedXp.AllyKill(xp, c.m_name, c.transform.position, CreatureStars.RealBoss(c));
    }

    /// <summary>Creatures the players made: spawned ones and training dummies.</summary>
    public static bool PlayerMade(Character c)
    {
        // Null is not player-made.
        if (c == null) return false;
        var f = c.GetFaction();
        if (f == Character.Faction.PlayerSpawned || f == Character.Faction.TrainingDummy) return true;
        // Dummies are also recognised by prefab name: the dummy word anywhere in any case, or the
        // listed prefix with exact case.
        var prefab = Utils.GetPrefabName(c.gameObject);
        return prefab.IndexOf("TrainingDummy", StringComparison.OrdinalIgnoreCase) >= 0
            || prefab.StartsWith("Morkhalla_Trainingdummy", StringComparison.Ordinal);
    }

    /// <summary>A skill the base game defines.</summary>
    public static bool Vanilla(Skills.SkillType t) => t != Skills.SkillType.None && Enum.IsDefined(typeof(Skills.SkillType), t);

    /// <summary>What the build's increased and more damage adds to a hit, per damage type.</summary>
    internal static void CrossDamage(Character target, HitData hit, StatSet s, Subjects against)
    {
        // Works in three passes: untyped and per-type increased sums are read first, then the more
        // multipliers scale the damage, and the increased sums are applied last.
        var weapon = CriticalHits.WeaponOf(hit);
        //  the victim and the blow belong to the layer as well - kept apart from the caller's own
        var subjects = HitContext.Of(hit);
        // The caller's target subjects join the hit's own context before any read.
        subjects.AddAll(against);
        var layers = DamageLayers(weapon, against);

        // Untyped increased damage over every damage layer. It is the base that each type's
        // increase builds on.
        var flat = s.Get(Stat.DamagePct, HitContext.ExceptTyped(subjects, typed: false, layers));
        var more = 1f;
        if ((CriticalHits.TagsOf(hit) & HitTag.Raven) != 0) flat += RavenDamage(hit, s, out more);
        // Types the hit does not carry keep a zero entry.
        var byType = new float[8];
        var any = flat != 0f;
        for (var i = 0; i < 8; i++)
        {
            var t = DamageModel.All[i];
            if (DamageModel.Get(ref hit.m_damage, t) <= 0f) continue;
            var key = subjects; HitContext.AddType(ref key, t);
            // Example: a flat increase of 0.3 plus 0.2 increased fire gives byType for fire 0.5.
            byType[i] = flat + s.Get(Stat.DamagePct, HitContext.ExceptTyped(key, typed: true, layers));
            if (byType[i] != 0f) any = true;
        }
        // More multipliers are read only over the MoreLayers set, and the raven's more joins them.
        var echo = HitContext.ExceptTyped(subjects, typed: false, MoreLayers(weapon));
        var scale = s.MulOf(Stat.DamagePct, echo) * more;
        // A scale of about 1 leaves every field as it is.
        if (!Mathf.Approximately(scale, 1f))
        {
            hit.m_damage.m_blunt *= scale; hit.m_damage.m_slash *= scale; hit.m_damage.m_pierce *= scale;
            hit.m_damage.m_damage *= scale; hit.m_damage.m_fire *= scale; hit.m_damage.m_frost *= scale;
            hit.m_damage.m_lightning *= scale; hit.m_damage.m_poison *= scale; hit.m_damage.m_spirit *= scale;
        }
        // Per-type more applies after the global scale. Example: scale 1.2 and a fire more of 1.5
        // turn 10 fire into 18.
        for (var i = 0; i < 8; i++)
        {
            var t = DamageModel.All[i];
            var damage = DamageModel.Get(ref hit.m_damage, t);
            if (damage <= 0f) continue;
            var key = subjects; HitContext.AddType(ref key, t);
            var m = s.MulOf(Stat.DamagePct, HitContext.ExceptTyped(key, typed: true, MoreLayers(weapon)));
            if (!Mathf.Approximately(m, 1f)) DamageModel.Set(ref hit.m_damage, t, damage * m);
        }
        // When no increase was found at all, the more passes above are the whole change.
        if (!any) return;
        // A layered hit gets each type's increase through Effects.LayerOn, and the summed layer
        // values are recorded with NoteLayers. Otherwise each type is multiplied by one plus its
        // increase, floored at zero: 0.5 gives ×1.5 and −1.2 gives 0.
        if (CriticalHits.Layers(hit, out var marked))
        {
            var before = new float[8];
            var copy = hit.m_damage;
            copy.m_damage *= Effects.LayerOn(marked[0], flat);
            for (var i = 0; i < 8; i++) DamageModel.Set(ref copy, DamageModel.All[i], DamageModel.Get(ref copy, DamageModel.All[i]) * Effects.LayerOn(marked[i], byType[i]));
            hit.m_damage = copy;
            for (var i = 0; i < 8; i++) before[i] = marked[i] + byType[i];
            CriticalHits.NoteLayers(hit, before);
        }
        else for (var i = 0; i < 8; i++) DamageModel.Set(ref hit.m_damage, DamageModel.All[i], DamageModel.Get(ref hit.m_damage, DamageModel.All[i]) * Mathf.Max(0f, 1f + byType[i]));
    }

    /// <summary>Extra damage against a raven: the flock's bonus, the transferred projectile speed, and projectile damage for a blow that was no projectile.</summary>
    internal static float RavenDamage(HitData hit, StatSet s, out float more)
    {
        // more stays 1 for projectile blows, so the caller's scale is unchanged.
        more = 1f;
        var flat = Ravens.RavenPool.FlockInc();
        // The transfer share is read only where both the projectile-speed and raven subjects are
        // required.
        var carried = s.Get(Stat.ModifierTransferPct, Subjects.Of(Subject.Self, Subject.ProjectileSpeedBonuses, Subject.DamageBonuses, Subject.Raven).Require(Subject.ProjectileSpeedBonuses, Subject.Raven));
        // Example: a carried share of 0.5 with 40% projectile speed adds 0.2.
        if (carried != 0f) flat += carried * s.Get(Stat.ProjectileSpeedPct, Ravens.RavenPool.Scope);
        // A non-projectile blow against a raven also gains the projectile increase and the
        // projectile more multiplier.
        if (!CriticalHits.IsProjectile(hit))
        {
            flat += ProjectileMods.DamageInc(true, s, WeaponKind.None);
            more = s.MulOf(Stat.DamagePct, Subjects.Of(Subject.Projectile).Slotted());
        }
        return flat;
    }

    /// <summary>The layers read for more damage: the weapon's bonus chip, if any, and projectiles.</summary>
    internal static Subjects[] MoreLayers(WeaponProfile p) => Subjects.BonusChip(p) is var chip && chip != Subject.None
        ? new[] { Subjects.Of(chip).Slotted(), Subjects.Of(Subject.Projectile).Slotted() }
        : new[] { Subjects.Of(Subject.Projectile).Slotted() };

    /// <summary>The damage layers a blow stands on.</summary>
    internal static Subjects[] DamageLayers(WeaponProfile p, Subjects against) => new[] { Subjects.WeaponOnly(p).Slotted(), Subjects.Of(Subject.Melee, Subject.Attack).Slotted(), Subjects.Of(Subject.Spell).Slotted(), Subjects.Of(Subject.Ranged, Subject.Attack).Slotted(), Subjects.Of(Subject.AltAttack).Slotted(), Subjects.Of(Subject.Projectile).Slotted(), Subjects.Of(Subject.Area).Slotted(), Subjects.Of(Subject.Torch).Slotted(), against.Slotted(), Subjects.Of(Subject.Blunt).Slotted(), Subjects.Of(Subject.Slashing).Slotted(), Subjects.Of(Subject.Piercing).Slotted(), Subjects.Of(Subject.Fire).Slotted(), Subjects.Of(Subject.Frost).Slotted(), Subjects.Of(Subject.Lightning).Slotted(), Subjects.Of(Subject.Poison).Slotted(), Subjects.Of(Subject.Spirit).Slotted(), Subjects.Of(Subject.Elemental).Slotted(), Subjects.Of(Subject.Physical).Slotted() };

    //  picking XP
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    static class Pickable_Interact_Xp
    {
        /// <summary>
        /// Records Gathering.Standing before Interact runs. The postfix compares it with the state
        /// after the interaction.
        /// </summary>
        static void Prefix(Pickable __instance, out bool __state) => __state = Gathering.Standing(__instance);
        static void Postfix(Pickable __instance, Humanoid character, bool __state, bool __result)
        {
            if (!__result || !__state || !Gathering.Harvested(__instance)) return;   //  nothing came of it
            // Picks by other characters do not pay here.
            if (character == null || character != Player.m_localPlayer) return;
            // A flat PickXp per pick under the gathering category label, whatever the plant.
            Progress.Current?.AddXp(Plugin.PickXp.Value, null, false, null, true, "сбор");
        }
    }

    /// <summary>A tree felled by the local player pays XP by the tree's health.</summary>
    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
    static class TreeBase_Felled
    {
        static void Postfix(TreeBase __instance, HitData hit)
        {
            if (__instance == null || hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
            // Without a valid net view there is no ZDO health to read.
            if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            // The ZDO health falls back to m_health when unset. The tree pays its m_health, not
            // the damage of the final blow.
            if (__instance.m_nview.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health) > 0f) return;  //  still standing
            HarvestXp(__instance.m_health, __instance.transform.position);
        }
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_Damage))]
    static class MineRock5_Emptied
    {
        static void Postfix(MineRock5 __instance, HitData hit, int hitAreaIndex)
        {
            if (__instance == null || hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
            if (RuneVein.IsAzurite(__instance)) return;   //  a vein pays on its own
            // An index outside the rock's hit areas pays nothing.
            if (hitAreaIndex < 0 || __instance.m_hitAreas == null || hitAreaIndex >= __instance.m_hitAreas.Count) return;
            var area = __instance.m_hitAreas[hitAreaIndex];
            if (area == null || area.m_health > 0f) return;
            // Pays the component's m_health each time a struck area reaches zero, so a rock with
            // several areas pays once per emptied area.
            HarvestXp(__instance.m_health, __instance.transform.position);
        }
    }

    /// <summary>A blow refused for a too-weak tool earns no XP from the skill raise that follows it.</summary>
    [HarmonyPatch(typeof(HitData), nameof(HitData.CheckToolTier))]
    static class HitData_CheckToolTier
    {
        static void Postfix(HitData __instance, bool __result)
        {
            // Only a refused blow (false result) marks the frame.
            if (__result || __instance == null) return;
            if (__instance.GetAttacker() == Player.m_localPlayer) refusedFrame = Time.frameCount;   //  the point is the next Skills.RaiseSkill in this same blow
        }
    }

    /// <summary>Frames whose skill raise earns no XP, and whether a placement is under way.</summary>
    static int refusedFrame = -1;
    /// <summary>
    /// Frame of the local player's hit on a player-made target. Starting at −1 means no frame
    /// matches before the first such hit.
    /// </summary>
    static int ownFrame = -1;
    /// <summary>
    /// Nesting count of local PlacePiece calls. ThreadStatic gives each thread its own count.
    /// </summary>
    [ThreadStatic] static int buildingDepth;
    /// <summary>
    /// True only while a radius Explore call is running, so pixel reveals can tell they came from
    /// it.
    /// </summary>
    static bool exploringLocally;

    /// <summary>Skill gains become XP; the base game's skill grows only where allowed.</summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    static class Skills_RaiseSkill
    {
        /// <summary>Whether the base game's skill still grows.</summary>
        static bool Keeps(Skills.SkillType t) => !Plugin.DisableVanillaSkills.Value || SkillLimits.GrowsDespiteFreeze(t);

        /// <summary>
        /// The return value decides whether the base game's RaiseSkill runs. False skips the game's
        /// own skill growth.
        /// </summary>
        static bool Prefix(Skills __instance, Skills.SkillType skillType, float factor)
        {
            // Other characters' skills are left to the game.
            if (!IsLocal(__instance.m_player)) return true;
            // Non-base skills pay no XP here. They grow only if Keeps allows it or the skill is
            // exempt.
            if (!Vanilla(skillType)) return Keeps(skillType) || Selnotix.Api.SkillFreeze.IsExempt(skillType);
            // In a muted frame there is no XP, but growth still follows Keeps.
            if (Time.frameCount == refusedFrame || Time.frameCount == ownFrame) return Keeps(skillType);
            var skill = __instance.GetSkill(skillType);
            if (skill == null) return true;                       //  not ours to mute
            if (!Fighting(skillType))
            {
                // With a balanced craft, non-fighting gains feed the craft instead of the tree,
                // flagged as movement or not.
                if (Progress.Current?.Craft is { Balanced: true } craft)
                {
                    craft.AddVanillaXp(skill.m_info.m_increseStep * factor * Game.m_skillGainRate, Passive(skillType));
                    return Keeps(skillType);
                }
            }
            // Example: step 1, factor 1, gain rate 1 and 10 XP per gain give 10. A movement skill
            // at a 0.25 share gives 2.5.
            var amount = skill.m_info.m_increseStep * factor * Game.m_skillGainRate * Plugin.XpPerSkillGain.Value;
            // A missing config entry counts as 0, so movement then pays nothing.
            if (Passive(skillType)) amount *= Mathf.Clamp01(Plugin.MovementXpShare?.Value ?? 0f);
            if (amount <= 0f) return Keeps(skillType);
            var fighting = Fighting(skillType);
            // Fighting XP is split through LocalShare, and the same amount is then reported by
            // SharedXp.Blow.
            if (fighting) amount = SharedXp.LocalShare(amount, __instance.m_player.transform.position, false);
            // The label checks building first, so woodcutting during a placement is labelled as
            // building.
            Progress.Current.AddXp(amount, null, false, null, !fighting, buildingDepth > 0 ? "стройка" : fighting ? "бой" : Passive(skillType) ? "дорога" : skillType is Skills.SkillType.Pickaxes or Skills.SkillType.WoodCutting ? "добыча" : "ремесло");
            if (fighting) SharedXp.Blow(amount);
            return Keeps(skillType);
        }
    }

    //  death: XP loss, and the base game's skill loss only while its skills are in use
    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    static class Skills_OnDeath
    {
        static bool Prefix(Skills __instance)
        {
            if (!IsLocal(__instance.m_player)) return true;
            // Returning false here skips both the XP loss and the base game's skill loss.
            if (Permadeath.Unpunished) return false;
            // A failing XP loss is reported, and the base game's skill loss is still decided
            // below.
            try { Progress.Current?.OnDeath(); }
            catch (Exception e) { Guard.Report("death: xp loss", e); }
            return !Plugin.DisableVanillaSkills.Value;
        }
    }

    /// <summary>Damage dealt by the player's minions and tamed creatures, raised by the keeper's build.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class Character_Damage_Tamed
    {
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !hit.HaveAttacker()) return;
            var attacker = hit.GetAttacker();
            // Only non-player attackers tagged as minions are raised, and every bonus is read from
            // their keeper's stats.
            if (attacker == null || attacker.IsPlayer() || !CreatureTags.Minion(attacker)) return;

            var summoned = TamingHunting.IsSummoned(attacker);
            var keeper = TamingHunting.Keeper(attacker);
            var state = TamingHunting.DamageState(attacker, keeper, summoned);
            var inc = ElementalBonuses.Read(keeper, Stat.MinionDamagePct);
            var flat = ElementalBonuses.ReadFlat(keeper, Stat.MinionDamagePct);
            // The damage-state subject adds its own minion bonuses on top.
            if (state != Subject.None) { inc += ElementalBonuses.Read(keeper, Stat.MinionDamagePct, state); flat += ElementalBonuses.ReadFlat(keeper, Stat.MinionDamagePct, state); }
            // Tamed creatures that were not summoned also take the tamed bonuses.
            if (!summoned)
            {
                inc += ElementalBonuses.Read(keeper, Stat.TamedDamagePct);
                flat += ElementalBonuses.ReadFlat(keeper, Stat.TamedDamagePct);
                if (state != Subject.None) { inc += ElementalBonuses.Read(keeper, Stat.TamedDamagePct, state); flat += ElementalBonuses.ReadFlat(keeper, Stat.TamedDamagePct, state); }
            }
            inc += CreatureBonuses.DamageIncrease(attacker);
            // Only positive totals apply. Example: inc 0.4 gives ×1.4, and a more of 1.2 after it
            // gives ×1.68 overall.
            if (flat > 0f) Effects.AddToMain(ref hit.m_damage, flat, flat);
            if (inc > 0f) hit.m_damage.Modify(1f + inc);
            var more = CreatureBonuses.DamageMore(attacker);
            if (!Mathf.Approximately(more, 1f)) hit.m_damage.Modify(more);
        }
    }

    /// <summary>The local player's outgoing hits: the build's rolls and bonuses.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class Character_Damage
    {
        static void Prefix(Character __instance, ref HitData hit)
        {
            try
            {
                var p = Player.m_localPlayer;
                // Hits on the player themself change nothing.
                if (p == null || __instance == null || hit == null || __instance == p) return;

                if (hit.GetAttacker() != p) return;
                // Splash hits are marked non-critical before being left out below.
                if (ChargedAttacks.IsSplash(hit)) CritAilments.NonCritical(hit, Progress.Current?.Stats);
                if (Combat.BleedTick || Knockback.IsPush(hit) || ChargedAttacks.IsSplash(hit)) return;   //  bleed ticks, pushes and charged splash are not the player's attacks

                // A phantom's hit is handled by Phantoms.Continue instead of the usual pass.
                if (Phantoms.Is(hit)) { Phantoms.Continue(__instance, hit); return; }
                var own = hit.Clone();   //  HitData is reused, so mutating in place would also change the player's equipped damage
                CriticalHits.CopyBudget(hit, own);
                var charged = ChargedAttacks.Within(CriticalHits.ChargeOf(own));
                // finally makes sure Leave pairs with Within even when Prepare throws.
                try { Prepare(__instance, own); }
                finally { ChargedAttacks.Leave(charged); }
                // hit is reassigned only after Prepare returns, so a throw leaves the caller with
                // the hit it passed in.
                hit = own;
            }
            catch (Exception e) { Guard.Report("incoming damage", e); }
        }

        static void Prepare(Character __instance, HitData hit)
        {
            // Set before the stats check, so skill XP from hitting a dummy is muted even without
            // stats.
            if (XpSources.PlayerMade(__instance)) ownFrame = Time.frameCount;
            var set = Progress.Current?.Stats;
            // Without stats the hit is left as it is.
            if (set == null) return;

            CriticalHits.Apply(__instance, hit, set);   //  roll it once, here
            CritAilments.Capture(hit, set);
            if (Combat.Echo.Is(hit)) return;  //  an echo is a copy of a blow that already carried the whole read
            WaveHits.Outgoing(__instance, hit, set);
            HitFlags.Mark(hit);
            if (hit.GetAttacker() == Player.m_localPlayer)
            {
                MovementOps.Hooked(Player.m_localPlayer, __instance, hit);
                ShieldOps.Outgoing(__instance, hit);
                var ai = __instance.GetBaseAI();
                if (ai != null && !ai.IsAlerted() && hit.GetTotalDamage() >= __instance.GetHealth()) Stealth.ConcealedKill();   //  one blow that finishes it before it knows
            }


            bool victimPlayer = __instance.IsPlayer();
            if (hit.GetAttacker() == Player.m_localPlayer) RangedFalloff.Apply(__instance, hit, set);

            // mult starts at 1 (no change) and flat at 0. inc collects the subjects the target and
            // blow give.
            var mult = 1f; var flat = 0f; var inc = TargetSubjects.Of(__instance, hit);
            if (CriticalHits.ChargeOf(hit) != null) inc.Add(Subject.ChargedAttack);
            Events.Mark(Trigger.Hit);
            // Thorns hits consume nothing, and neither thorns nor echo hits fire the per-blow
            // trigger.
            if (!Combat.Thorns.IsHit(hit)) ConsumeOps.Hit(__instance, hit, set);
            if (!Combat.Thorns.IsHit(hit) && !Combat.Echo.Is(hit)) EventGains.FireOnce(Trigger.Hit, CriticalHits.BlowOf(hit), set);
            TargetSubjects.MarkHit(inc);

            // Only unalerted targets take the backstab bonus, read with the weapon kind's subject.
            // Example: a backstab of 0.5 lifts mult from 1 to 1.5.
            if (__instance.m_baseAI is { } bai && !bai.IsAlerted())
            {
                var stab = inc;
                stab.Add(Subjects.OfKind(WeaponAffixes.KindForSkill(hit.m_skill)));
                var backstab = set.Get(Stat.BackstabPct, stab);
                var flatBack = set.Flat(Stat.BackstabPct, stab);
                mult += backstab;
                flat += flatBack;
                // The backstab effect plays when any backstab bonus or damage against unaware
                // targets exists.
                if (backstab > 0f || flatBack > 0f || set.Get(Stat.DamagePct, Subjects.Of(Subject.VsSneak).Require(Subject.VsSneak, Subject.None)) > 0f)
                    __instance.m_backstabHitEffects?.Create(hit.m_point, Quaternion.identity, __instance.transform);
            }
            flat += Combat.OutgoingFlat(__instance, hit);
            mult += Combat.OutgoingBonus(__instance, hit);
            // The target's elemental ailment count is published only for this read and reset in
            // finally, so it never leaks into other reads.
            if (!inc.Empty)
            { var fold = inc.Slotted(); var were = DamageNet.ElementalAilments(__instance); AffixSources.HitTargetElementalAilments = were; try { mult += set.Get(Stat.DamagePct, fold); flat += set.Flat(Stat.DamagePct, fold); } finally { AffixSources.HitTargetElementalAilments = 0; } }
            // Additive: a mult of 1 becomes 1.15.
            if (!victimPlayer && __instance.IsStaggering()) mult += 0.15f;   //  pry it open

            if (CriticalHits.ChargeOf(hit) != null) mult += ChargedAttacks.Increase(CriticalHits.ChargeOf(hit));
            // Flat damage is scaled by LastSkillFactor and the current mult. Example: flat 10,
            // factor 0.8 and mult 1.5 add 12. Physical fields are floored at zero, since a
            // negative flat could push them below.
            if (flat != 0f)
            {
                var main = Effects.LastSkillFactor * flat;
                if (CriticalHits.Layers(hit, out var had)) DamageModel.AddToMain(ref hit.m_damage, t => main * Mathf.Max(0f, 1f + had[(int)t] + mult - 1f));
                else Effects.AddToMain(ref hit.m_damage, main * Mathf.Max(0f, mult), main * Mathf.Max(0f, mult));
                hit.m_damage.m_blunt = Mathf.Max(0f, hit.m_damage.m_blunt); hit.m_damage.m_slash = Mathf.Max(0f, hit.m_damage.m_slash); hit.m_damage.m_pierce = Mathf.Max(0f, hit.m_damage.m_pierce);
            }

            // A layered hit passes the extra over 1 (mult 1.5 gives 0.5). Other hits are
            // multiplied by mult directly.
            if (mult != 1f)
            {
                var extra = mult - 1f;
                if (CriticalHits.Layers(hit, out var marked))
                {
                    var copy = hit.m_damage; var were = DamageModel.Layer(ref copy, marked, extra);
                    hit.m_damage = copy; CriticalHits.NoteLayers(hit, were);
                }
                else hit.m_damage.Modify(mult);
            }
            // The build's increased and more damage applies on top of everything scaled above.
            XpSources.CrossDamage(__instance, hit, set, inc);
            // Each capture runs in its own try, so one failure does not skip the rest. settled
            // stays 0 if Land throws.
            var settled = 0f;
            try { settled = ConsumeOps.Land(hit); }
            catch (Exception e) { Guard.Report("consume: land", e); }
            try { ChargedAilments.Capture(hit, set); }
            catch (Exception e) { Guard.Report("charged ailments: capture", e); }
            try { CrossAilments.Capture(__instance, hit, set, inc); }
            catch (Exception e) { Guard.Report("cross ailments: capture", e); }
            try { HitVerdicts.Capture(__instance, hit, set, inc, settled); }
            catch (Exception e) { Guard.Report("hit verdicts: capture", e); }

            // Thorns hits skip the aftershock, phantom and reflection follow-ups.
            var echo = Combat.Thorns.IsHit(hit);
            Corrosion.Strike(__instance, hit, echo);
            if (!echo) Aftershock.OnBrokenArmour(__instance, hit, set);
            Impale.Strike(__instance, hit);
            // A crit is shown when Effects.LastCritTime equals this frame's time.
            DebugBus.Emit(DebugBus.Channel.Damage, (hit, __instance, Mult: mult), x => $"{Localization.instance.Localize(x.Item2.m_name)}: hit {x.Item1.GetTotalDamage():0.#} " +
                $"[{CriticalHits.SourceOf(x.Item1)}{(Mathf.Approximately(Effects.LastCritTime, Time.time) ? ", crit" : "")}{(Series.Stacks > 0 ? ", series ×" + Series.Stacks : "")}], 'against whom' layer ×{x.Mult:0.##}, " +
                $"phys {x.Item1.m_damage.m_blunt + x.Item1.m_damage.m_slash + x.Item1.m_damage.m_pierce:0.#} fire {x.Item1.m_damage.m_fire:0.#} " +
                $"frost {x.Item1.m_damage.m_frost:0.#} lightning {x.Item1.m_damage.m_lightning:0.#} poison {x.Item1.m_damage.m_poison:0.#} spirit {x.Item1.m_damage.m_spirit:0.#}");
            ChargedAttacks.OnHit(__instance, hit, set);
            if (!echo) { Aftershock.OnCharged(__instance, hit, set); Phantoms.OnHit(__instance, hit, set); Reflections.OnHit(__instance, hit, set); }
            Events.HitTarget(__instance);

            if (victimPlayer) return;   //  no kill credit for hitting a player

            // The hit time and the blow's skill, fire and spirit are kept for crediting kills and
            // for Subclasses.OnKill.
            XpSources.NoteHit(__instance.GetZDOID());
            XpSources.Remember(__instance.GetZDOID(), hit.m_skill, XpSources.MostlyFire(hit), XpSources.MostlySpirit(hit));
            if (__instance.m_nview != null && !__instance.m_nview.IsOwner())   //  another peer owns the body: credit the kill here if what gets through its armour finishes it
            { var seen = hit.m_damage.Clone(); CreatureArmour.Through(__instance, ref seen); if (__instance.GetHealth() - seen.GetTotalDamage() <= 0f && !RarityMods3.WontFall(__instance)) XpSources.Award(__instance, hit); }
        }
    }

    /// <summary>Deaths seen by the body's owner: kills credited elsewhere that the local player took part in, and kills by minions.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class Character_OnDeath
    {
        static void Prefix(Character __instance)
        {
            try
            {
            if (__instance == null || __instance.IsPlayer() || Player.m_localPlayer == null) return;

            // Only the peer that owns the body handles its death here.
            if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            if (RarityMods3.IsMinion(__instance)) return;

            var warden = __instance.m_lastHit?.GetAttacker() as Player;
            // A last hit with frost grows crystals for whichever player dealt it.
            if (warden != null && __instance.m_lastHit.m_damage.m_frost > 0f) PassiveTree.Crystals.Grow(warden, __instance, Stat.CrystalOnColdKill);
            var pet = CreatureBonuses.Of(__instance);
            // A keeper's minion killed by an outside attacker, not a self hit, sends MinionDied to
            // the keeper.
            if (pet.Minion && pet.Keeper != null && __instance.m_lastHit != null && __instance.m_lastHit.m_hitType != HitData.HitType.Self)
            { var blow = __instance.m_lastHit.GetAttacker(); if (blow != null && blow != pet.Keeper && !CreatureTags.Minion(blow)) EventNet.Mark(pet.Keeper, Trigger.MinionDied); }

            var credited = KillCredit.OfKill(__instance);
            // A kill credited elsewhere pays through Award when the local player hit the creature
            // within ten seconds, the same window NoteHit keeps entries for. A kill credited to
            // the local player is not paid on this path.
            if (credited != Player.m_localPlayer && XpSources.recentHits.TryGetValue(__instance.GetZDOID(), out var at) && Time.time - at < 10f)
            { XpSources.Award(__instance, false, false, null); return; }

            // An uncredited kill whose last attacker was a minion pays the ally share.
            if (credited == null) { var by = __instance.m_lastHit?.GetAttacker(); if (by != null && CreatureTags.Minion(by)) XpSources.AllyKill(__instance); }
            }
            catch (Exception e) { Guard.Report("death: Character_OnDeath", e); }
        }
    }

    /// <summary> Exploration XP: each newly revealed minimap pixel.</summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), typeof(Vector3), typeof(float))]
    static class Minimap_ExploreRadius
    {
        /// <summary>
        /// Brackets the radius Explore call so pixel reveals can tell they came from it.
        /// </summary>
        static void Prefix() => exploringLocally = true;
        static void Postfix() => exploringLocally = false;
    }
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), typeof(int), typeof(int))]
    static class Minimap_ExplorePixel
    {
        static void Postfix(bool __result)
        {
            // Pixels revealed outside a radius Explore pay nothing.
            if (!__result || !exploringLocally || Player.m_localPlayer == null) return;
            if (Player.m_localPlayer.InIntro()) return;   //  no XP during the intro
            // Pays ExploreXpPerPixel for each new pixel: 0.01 over 300 pixels gives 3.
            Progress.Current.AddXp(Plugin.ExploreXpPerPixel.Value, null, false, null, true, "карта");
        }
    }

    /// <summary>Building XP: only the local player's own placements, not other players'.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    static class Player_PlacePiece
    {
        static void Prefix(Player __instance, out bool __state)
        {
            // __state records whether this call raised the depth, so the Finalizer lowers it
            // exactly once.
            __state = IsLocal(__instance);
            if (__state) buildingDepth++;
        }
        static void Finalizer(bool __state) { if (__state) buildingDepth--; }   //  every return path out of PlacePiece
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    static class Piece_SetCreator_Xp
    {
        static void Postfix(Piece __instance, long uid)
        {
            var p = Player.m_localPlayer;
            // Pays only inside the local player's PlacePiece and only for a piece credited to
            // their own id.
            if (buildingDepth <= 0 || p == null || __instance == null || uid != p.GetPlayerID()) return;
            if (Ballista.Is(__instance)) return;
            // A flat BuildXp per piece under the building category label. Ballistas were excluded
            // above.
            Progress.Current?.AddXp(Plugin.BuildXp.Value, null, false, null, true, "стройка");
        }
    }

    /// <summary>Progress is written with the player's save and reloaded with it.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    static class Player_Save
    {
        /// <summary>
        /// Peek can return null, in which case nothing is written with the save.
        /// </summary>
        static void Prefix(Player __instance) => Progress.Peek(__instance)?.WriteTo();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    static class Player_Load
    {
        static void Postfix(Player __instance)
        {
            Progress.Forget(__instance);   //  a loaded character must not keep another's progress
            Progress.Get(__instance);        //  warm up the per-character progress
        }
    }
}
