using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Experience from fighting, building, mining, woodcutting and foraging.
public static class XpSources
{
    // A creature's death counts as the local player's own blow if they struck it within the last ten seconds.
    static readonly Dictionary<ZDOID, float> recentHits = new();
    static readonly Queue<ZDOID> hitOrder = new();
    static readonly Dictionary<ZDOID, Skills.SkillType> lastSkill = new();
    static readonly HashSet<ZDOID> lastFire = new();
    static readonly HashSet<ZDOID> lastSpirit = new();
    static readonly Queue<ZDOID> skillOrder = new();
    static readonly HashSet<ZDOID> awarded = new();
    internal static ZDOID LastCredited = ZDOID.None;
    internal static bool LastCreditedOwnBlow;
    static readonly Queue<ZDOID> awardedOrder = new();
    [ThreadStatic]
    static int buildingDepth;
    // The frame a tool-tier check refused the local player's swing, and the frame they struck a player-made
    // creature: the skill gains of those frames pay no experience.
    static int refusedFrame = -1;
    static int ownFrame = -1;
    static bool exploringLocally;

    static XpSources()
    {
        MemoryWatch.Watch("задетые", () => recentHits.Count);
        MemoryWatch.Watch("оружие по целям", () => lastSkill.Count);
        // These ids belong to one session, so all tracking is cleared when it resets.
        ZdoSession.Reset += () =>
        {
            recentHits.Clear(); hitOrder.Clear(); lastSkill.Clear(); lastFire.Clear(); lastSpirit.Clear();
            skillOrder.Clear(); awarded.Clear(); awardedOrder.Clear();
        };
    }

    static void NoteHit(ZDOID id)
    {
        // Only new ids are queued, so refreshing the time of a known id doesn't grow the queue.
        if (!recentHits.ContainsKey(id)) hitOrder.Enqueue(id);
        recentHits[id] = Time.time;
        // The queue is trimmed to 200 entries. Trimming stops at the first entry struck within the
        // ten-second window. Past 400 entries, even fresh ones are dropped.
        while (hitOrder.Count > 200)
        {
            var old = hitOrder.Dequeue();
            // Still fresh: put it back and stop trimming.
            if (hitOrder.Count <= 400 && recentHits.TryGetValue(old, out var t) && Time.time - t < 10f)
            {
                hitOrder.Enqueue(old);
                break;
            }
            recentHits.Remove(old);
        }
    }

    static void Remember(ZDOID id, Skills.SkillType sk, bool fire, bool spirit = false)
    {
        // A hit with no skill, fire or spirit leaves the creature's memory unchanged.
        if (sk == Skills.SkillType.None && !fire && !spirit) return;
        if (!lastSkill.ContainsKey(id)) skillOrder.Enqueue(id);
        if (sk != Skills.SkillType.None) lastSkill[id] = sk;
        // The fire and spirit flags describe only the latest remembered hit on the creature.
        if (fire) lastFire.Add(id); else lastFire.Remove(id);
        if (spirit) lastSpirit.Add(id); else lastSpirit.Remove(id);
        // The oldest 300th-plus creature loses its skill, fire and spirit memory together.
        while (skillOrder.Count > 300)
        {
            var old = skillOrder.Dequeue();
            lastSkill.Remove(old); lastFire.Remove(old); lastSpirit.Remove(old);
        }
    }

    static bool MostlyFire(HitData hit)
    {
        if (hit == null) return false;
        var fire = hit.m_damage.m_fire;
        // Fire must be at least half the total. For example, 30 fire of 60 total passes, but 29 of
        // 60 does not.
        return fire > 0 && fire * 2 >= hit.GetTotalDamage();
    }

    // As MostlyFire, for Spirit.
    static bool MostlySpirit(HitData hit)
    {
        if (hit == null) return false;
        var spirit = hit.m_damage.m_spirit;
        return spirit > 0 && spirit * 2 >= hit.GetTotalDamage();
    }
    // Whether the given player is the local character.
    static bool IsLocal(Player p) => p != null && p == Player.m_localPlayer;

    // Movement skills, whose gains are paid only at the movement share.
    static bool Passive(Skills.SkillType t) => t is Skills.SkillType.Run or Skills.SkillType.Sneak
        or Skills.SkillType.Swim or Skills.SkillType.Jump;

    // Weapon skills: their gains are combat experience, shared with nearby players.
    static bool Fighting(Skills.SkillType t) => t is Skills.SkillType.Swords or Skills.SkillType.Knives
        or Skills.SkillType.Clubs or Skills.SkillType.Polearms or Skills.SkillType.Spears
        or Skills.SkillType.Axes or Skills.SkillType.Bows or Skills.SkillType.ElementalMagic
        or Skills.SkillType.BloodMagic or Skills.SkillType.Unarmed or Skills.SkillType.Crossbows;

    // Experience for killing a creature, by its health, stars and rarity.
    public static float KillXp(Character c)
    {
        // Levels below 1 count as 1, which keeps the division safe.
        var lvl = Mathf.Max(1, c.GetLevel());
        // Health is divided by level, and stars add back through the star bonus. For example, 900
        // health at level 3 with a 0.5 star bonus gives 300 × rate × 2.
        var xp = EnemyDifficulty.KillXpHealth(c) / lvl * Plugin.KillXpPerHealth.Value
                 * (1 + Plugin.StarXpBonus.Value * (lvl - 1) + RarityRoll.ModRewardShare(c));
        if (CreatureStars.RealBoss(c)) xp *= Plugin.BossXpMultiplier.Value;
        // Creatures that RunicEvent.IsMob reports pay a tenth.
        if (RunicEvent.IsMob(c)) xp *= 0.1f;
        return xp;
    }

    // Chopping and mining have no combat skill to feed, so the resource itself rewards by its health.
    public static void HarvestXp(float health, Vector3 at)
    {
        if (health <= 0) return;
        Progress.Current?.AddXp(health * Plugin.HarvestXpPerHealth.Value, source: "добыча");
    }

    // Awarded once per creature. `ownBlow` says whether the local player struck it; only then do the kill
    // events and on-kill effects fire.
    static void Award(Character c, bool ownBlow = true)
    {
        if (PlayerMade(c) || RarityMods3.IsMinion(c)) return;
        var id = c.GetZDOID();
        // The awarded set is shared with AllyKill, so a creature pays at most once, whichever path
        // reaches it first. Only the last 300 ids are kept.
        if (awarded.Contains(id)) return;
        awarded.Add(id);
        awardedOrder.Enqueue(id);
        while (awardedOrder.Count > 300) awarded.Remove(awardedOrder.Dequeue());
        // The credited id and whether the kill was the local player's own blow are recorded before
        // any experience or kill handling runs.
        LastCredited = id;
        LastCreditedOwnBlow = ownBlow;
        var boss = CreatureStars.RealBoss(c);
        var xp = SharedXp.LocalShare(KillXp(c), c.transform.position, boss);
        Progress.Current?.AddXp(xp, c.m_name, true, c.transform.position, false, "убийства");
        SharedXp.Kill(xp, c.m_name, c.transform.position, boss);
        Subclasses.OnKill(c, lastSkill.TryGetValue(c.GetZDOID(), out var sk) ? sk : Skills.SkillType.None,
            lastFire.Contains(c.GetZDOID()), lastSpirit.Contains(c.GetZDOID()));
        CraftHunter.OnKill(c);
        CraftWorkChallenges.Killed(c);
        CraftHuntEvents.Killed(c);
        if (!ownBlow) return;
        var p = Player.m_localPlayer;
        var s = Progress.Current?.Stats;
        if (p == null || s == null) return;
        if ((HitFlags.Of(c.m_lastHit) & 8) != 0) return; // a flagged hit pays the XP but fires no kill events
        Events.Mark(Trigger.Kill);
        foreach (var subj in TargetSubjects.List(c, c.m_lastHit)) Events.Mark(Trigger.Kill, subj);
        CurseOps.Killed(c, s);
        StormLord.Killed(c); HuginsMemory.OnKill(c); UniqueBelts.OnKill(c); MovementOps.Killed();
        EventGains.Fire(Trigger.Kill, s);
        if (UnityEngine.Random.value < StatText.Clamp(Stat.OnslaughtChance, s.Get(Stat.OnslaughtChance)))
        {
            // For example, 0.5 buff duration and 0.2 status duration give 12 × 1.7 = 20.4 seconds
            // of Onslaught.
            var dur = 12 * (1 + s.Get(Stat.BuffDurationPct) + s.Get(Stat.StatusDurationPct));
            Effects.OnslaughtUntil = Time.time + dur;
            TimedStatus.Onslaught(dur);
            Effects.Refresh(p);
        }
    }

    // Ally progression: a tamed or summoned minion's kill feeds XP back to its keeper, at the share set by
    // the `xp.ally-kill` tunable.
    static void AllyKill(Character c)
    {
        if (PlayerMade(c) || !CreatureTags.Has(c, CreatureTags.Mark.Foe)) return;
        var id = c.GetZDOID();
        if (awarded.Contains(id)) return;
        awarded.Add(id);
        awardedOrder.Enqueue(id);
        while (awardedOrder.Count > 300) awarded.Remove(awardedOrder.Dequeue());
        // A negative tunable counts as zero, so it pays nothing and never subtracts.
        var xp = KillXp(c) * Mathf.Max(0, Tunables.Of("xp.ally-kill"));
        if (xp > 0) SharedXp.AllyKill(xp, c.m_name, c.transform.position, CreatureStars.RealBoss(c));
    }

    // Training dummies and player-spawned creatures are player creations; killing one must never be XP.
    public static bool PlayerMade(Character c)
    {
        // A null creature is not counted as player-made.
        if (c == null) return false;
        var f = c.GetFaction();
        if (f is Character.Faction.PlayerSpawned or Character.Faction.TrainingDummy) return true;
        var name = Utils.GetPrefabName(c.gameObject);
        return name.IndexOf("TrainingDummy", StringComparison.OrdinalIgnoreCase) >= 0
               || name.StartsWith("Morkhalla_Trainingdummy", StringComparison.Ordinal);
    }

    // A real skill, false for "no skill" and for anything a mod defined.
    public static bool Vanilla(Skills.SkillType t) =>
        t != Skills.SkillType.None && Enum.IsDefined(typeof(Skills.SkillType), t);

    // Applies the per-type damage increases and the broader "more" multiplier to a hit, layered on top of
    // any increases already noted on it.
    internal static void CrossDamage(Character target, HitData hit, StatSet s, Subjects against)
    {
        var profile = CriticalHits.WeaponOf(hit);
        var sources = HitContext.Of(hit); sources.AddAll(against);
        var layers = DamageLayers(profile, against);
        var all = s.Get(Stat.DamagePct, HitContext.ExceptTyped(sources, false, layers));
        var byType = new float[8];
        var any = all != 0;
        for (var i = 0; i < 8; i++)
        {
            var t = DamageModel.All[i];
            // Types absent from the hit are skipped, so their increase stays zero. This also means
            // they never count toward `any`.
            if (DamageModel.Get(hit.m_damage, t) <= 0f) continue;
            var per = sources; HitContext.AddType(ref per, t);
            // A type's increase is the untyped total plus what applies to that type. For example,
            // 0.3 untyped plus 0.2 for fire gives 0.5 for fire.
            byType[i] = all + s.Get(Stat.DamagePct, HitContext.ExceptTyped(per, true, layers));
            if (byType[i] != 0) any = true;
        }
        var typeless = HitContext.ExceptTyped(sources, false, MoreLayers(profile));
        var more = s.MulOf(Stat.DamagePct, typeless);
        // The "more" multiplier scales every damage part before any increase is applied.
        if (!Mathf.Approximately(more, 1f))
        {
            hit.m_damage.m_blunt *= more; hit.m_damage.m_slash *= more; hit.m_damage.m_pierce *= more;
            hit.m_damage.m_damage *= more; hit.m_damage.m_fire *= more; hit.m_damage.m_frost *= more;
            hit.m_damage.m_lightning *= more; hit.m_damage.m_poison *= more; hit.m_damage.m_spirit *= more;
        }
        // When no increase applies, the hit keeps only the "more" multiplier.
        if (!any) return;
        // The layered path stacks these increases on the ones already recorded, then stores the
        // sums for later passes.
        if (CriticalHits.Layers(hit, out var prior))
        {
            var same = new float[8];
            var d = hit.m_damage;
            var m0 = Effects.LayerOn(prior[0], all); d.m_damage *= m0;
            for (var i = 0; i < 8; i++)
            {
                var t = DamageModel.All[i];
                DamageModel.Set(ref d, t, DamageModel.Get(d, t) * Effects.LayerOn(prior[i], byType[i]));
                same[i] = prior[i] + byType[i];
            }
            hit.m_damage = d; CriticalHits.NoteLayers(hit, same);
        }
        else
            for (var i = 0; i < 8; i++)
            {
                var t = DamageModel.All[i];
                // An increase total below -1 clamps the type to zero rather than making it
                // negative. For example, -1.5 gives zero.
                DamageModel.Set(ref hit.m_damage, t, DamageModel.Get(hit.m_damage, t) * Mathf.Max(0f, 1f + byType[i]));
            }
    }

    // Layers for the "more" multiplier: the weapon's kind, if it has one, and projectiles.
    internal static Subjects[] MoreLayers(WeaponProfile p)
    {
        var kind = Subjects.OfKind(p.Kind);
        return kind == Subject.None
            ? new[] { Subjects.Of(Subject.Projectile).Slotted() }
            : new[] { Subjects.Of(kind).Slotted(), Subjects.Of(Subject.Projectile).Slotted() };
    }

    internal static Subjects[] DamageLayers(WeaponProfile p, Subjects against) => new[]
    {
        Subjects.WeaponOnly(p).Slotted(),
        Subjects.Of(Subject.Melee, Subject.Attack).Slotted(),
        Subjects.Of(Subject.Spell).Slotted(), Subjects.Of(Subject.Ranged, Subject.Attack).Slotted(),
        Subjects.Of(Subject.AltAttack).Slotted(), Subjects.Of(Subject.Projectile).Slotted(),
        Subjects.Of(Subject.Area).Slotted(), Subjects.Of(Subject.Torch).Slotted(), against.Slotted(),
        Subjects.Of(Subject.Blunt).Slotted(), Subjects.Of(Subject.Slashing).Slotted(),
        Subjects.Of(Subject.Piercing).Slotted(), Subjects.Of(Subject.Fire).Slotted(),
        Subjects.Of(Subject.Frost).Slotted(), Subjects.Of(Subject.Lightning).Slotted(),
        Subjects.Of(Subject.Poison).Slotted(), Subjects.Of(Subject.Spirit).Slotted(),
        Subjects.Of(Subject.Elemental).Slotted(), Subjects.Of(Subject.Physical).Slotted()
    };

    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    static class Pickable_Interact_Xp
    {
        // Whether the pickable still stands is checked before the take: it may be destroyed by taking its
        // last charge.
        static void Prefix(Pickable __instance, out bool __state) => __state = Gathering.Standing(__instance);

        static void Postfix(Pickable __instance, Humanoid character, bool __state, bool __result)
        {
            if (!__result || !__state || !Gathering.Harvested(__instance)) return;
            if (character == null || character != Player.m_localPlayer) return;
            Progress.Current?.AddXp(Plugin.PickXp.Value, source: "сбор");
        }
    }

    // Felled: a chop that leaves the trunk without health gives what the trunk was worth.
    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
    static class TreeBase_Felled
    {
        static void Postfix(TreeBase __instance, HitData hit)
        {
            if (__instance == null || hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
            if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            // A missing stored health falls back to the full health. The trunk counts as felled
            // only at zero or below, and it pays its full health value.
            if (__instance.m_nview.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health) > 0) return;
            HarvestXp(__instance.m_health, __instance.transform.position);
        }
    }

    // Emptied vein.
    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_Damage))]
    static class MineRock5_Emptied
    {
        static void Postfix(MineRock5 __instance, HitData hit, int hitAreaIndex)
        {
            if (__instance == null || hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
            if (RuneVein.IsAzurite(__instance)) return;
            // An out-of-range area index is ignored instead of throwing.
            if (hitAreaIndex < 0 || __instance.m_hitAreas == null || hitAreaIndex >= __instance.m_hitAreas.Count) return;
            var area = __instance.m_hitAreas[hitAreaIndex];
            if (area == null || area.m_health > 0) return;
            // The whole rock's health is paid for each area that reaches zero, not the area's own
            // health.
            HarvestXp(__instance.m_health, __instance.transform.position);
        }
    }

    // A failed tool-tier check by the local player marks the frame, so the skill gain it causes pays no XP.
    [HarmonyPatch(typeof(HitData), nameof(HitData.CheckToolTier))]
    static class HitData_CheckToolTier
    {
        static void Postfix(HitData __instance, bool __result)
        {
            if (__result || __instance == null) return;
            if (__instance.GetAttacker() == Player.m_localPlayer) refusedFrame = Time.frameCount;
        }
    }

    // Vanilla skill gains of the local player become experience; whether the vanilla skill itself still
    // grows depends on the freeze setting.
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    static class Skills_RaiseSkill
    {
        static bool Keeps(Skills.SkillType t) => !Plugin.DisableVanillaSkills.Value || SkillLimits.GrowsDespiteFreeze(t);

        static bool Prefix(Skills __instance, Skills.SkillType skillType, float factor)
        {
            if (!IsLocal(__instance.m_player)) return true;
            // Skill types that are none or mod-defined pay no experience. They grow only if kept
            // or exempt from the freeze.
            if (!Vanilla(skillType)) return Keeps(skillType) || Selnotix.Api.SkillFreeze.IsExempt(skillType);
            // A failed tool-tier check or a hit on a player-made creature in this same frame pays
            // nothing. The vanilla skill still follows the freeze setting.
            if (Time.frameCount == refusedFrame || Time.frameCount == ownFrame) return Keeps(skillType);
            var skill = __instance.GetSkill(skillType);
            if (skill == null) return true;
            // In balanced craft mode, non-weapon gains go to the craft in raw form. XpPerSkillGain
            // and the movement share are not applied there.
            if (!Fighting(skillType) && Progress.Current?.Craft != null && Progress.Current.Craft.Balanced)
            {
                Progress.Current.Craft.AddVanillaXp(skill.m_info.m_increseStep * factor * Game.m_skillGainRate, Passive(skillType));
                return Keeps(skillType);
            }
            var xp = skill.m_info.m_increseStep * factor * Game.m_skillGainRate * Plugin.XpPerSkillGain.Value;
            if (Passive(skillType))
                xp *= Mathf.Clamp01(Plugin.MovementXpShare != null ? Plugin.MovementXpShare.Value : 0f);
            if (xp <= 0) return Keeps(skillType);
            var fighting = Fighting(skillType);
            if (fighting) xp = SharedXp.LocalShare(xp, __instance.m_player.transform.position, false);
            // Placement takes precedence, so any gain raised while placing a piece is labelled
            // building.
            var source = buildingDepth > 0 ? "стройка"
                : fighting ? "бой"
                : Passive(skillType) ? "дорога"
                : skillType is Skills.SkillType.WoodCutting or Skills.SkillType.Pickaxes ? "добыча"
                : "ремесло";
            Progress.Current.AddXp(xp, null, false, null, !fighting, source);
            // Only weapon-skill experience is forwarded as a combat blow for sharing.
            if (fighting) SharedXp.Blow(xp);
            return Keeps(skillType);
        }
    }

    // The local player's death costs experience; the vanilla skill loss runs only while vanilla skills are on.
    [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
    static class Skills_OnDeath
    {
        static bool Prefix(Skills __instance)
        {
            if (!IsLocal(__instance.m_player)) return true;
            // An unpunished death skips both the experience loss and the vanilla skill loss.
            if (Permadeath.Unpunished) return false;
            try
            {
                // A failure in the experience loss is reported. The vanilla skill loss still
                // follows the setting below.
                Progress.Current?.OnDeath();
            }
            catch (Exception e)
            {
                Guard.Report("смерть: потеря опыта", e);
            }
            return !Plugin.DisableVanillaSkills.Value;
        }
    }

    // Minions deal their keeper's minion damage bonuses, tamed ones the tamed bonuses as well.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class Character_Damage_Tamed
    {
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !hit.HaveAttacker()) return;
            var minion = hit.GetAttacker();
            if (minion == null || minion.IsPlayer() || !CreatureTags.Minion(minion)) return;
            var summoned = TamingHunting.IsSummoned(minion);
            var keeper = TamingHunting.Keeper(minion);
            var state = TamingHunting.DamageState(minion, keeper, summoned);
            var pct = ElementalBonuses.Read(keeper, Stat.MinionDamagePct);
            var flat = ElementalBonuses.ReadFlat(keeper, Stat.MinionDamagePct);
            if (state != Subject.None)
            {
                pct += ElementalBonuses.Read(keeper, Stat.MinionDamagePct, state);
                flat += ElementalBonuses.ReadFlat(keeper, Stat.MinionDamagePct, state);
            }
            if (!summoned)
            {
                pct += ElementalBonuses.Read(keeper, Stat.TamedDamagePct);
                flat += ElementalBonuses.ReadFlat(keeper, Stat.TamedDamagePct);
                if (state != Subject.None)
                {
                    pct += ElementalBonuses.Read(keeper, Stat.TamedDamagePct, state);
                    flat += ElementalBonuses.ReadFlat(keeper, Stat.TamedDamagePct, state);
                }
            }
            pct += CreatureBonuses.DamageIncrease(minion);
            // Flat damage is added before the increase, so the increase scales it too. For
            // example, flat 5 on 20 damage with 0.5 increased gives 37.5.
            if (flat > 0) Effects.AddToMain(ref hit.m_damage, flat, flat);
            if (pct > 0) hit.m_damage.Modify(1f + pct);
            var more = CreatureBonuses.DamageMore(minion);
            // The "more" multiplier applies after the increase and is skipped when it is 1.
            if (!Mathf.Approximately(more, 1f)) hit.m_damage.Modify(more);
        }
    }

    // The local player's hits on others: a copy of the hit gets every bonus, then replaces the original.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class Character_Damage
    {
        static void Prefix(Character __instance, ref HitData hit)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || __instance == null || hit == null || __instance == p) return;
                if (hit.GetAttacker() != p) return;
                if (ChargedAttacks.IsSplash(hit)) CritAilments.NonCritical(hit, Progress.Current?.Stats);
                // Bleed ticks, pushes and splash hits get none of the bonuses. A splash is still
                // marked non-critical before leaving.
                if (Combat.BleedTick || Knockback.IsPush(hit) || ChargedAttacks.IsSplash(hit)) return;
                if (Phantoms.Is(hit))
                {
                    Phantoms.Continue(__instance, hit);
                    return;
                }
                // Bonuses go onto a clone, and the clone only replaces the original hit once
                // Prepare has finished. If anything throws before that, the catch below leaves the
                // unmodified hit in place.
                var copy = hit.Clone();
                CriticalHits.CopyBudget(hit, copy);
                var charge = ChargedAttacks.Within(CriticalHits.ChargeOf(copy));
                try
                {
                    Prepare(__instance, copy);
                }
                finally
                {
                    // The charge scope entered above is always left, even when Prepare throws.
                    ChargedAttacks.Leave(charge);
                }
                hit = copy;
            }
            catch (Exception e)
            {
                Guard.Report("приход урона", e);
            }
        }

        static void Prepare(Character __instance, HitData hit)
        {
            // This is set before the stats check, so the frame is marked even when no progress is
            // loaded. The skill gain later in this frame then pays no experience.
            if (PlayerMade(__instance)) ownFrame = Time.frameCount;
            var s = Progress.Current?.Stats;
            if (s == null) return;
            CriticalHits.Apply(__instance, hit, s);
            CritAilments.Capture(hit, s);
            // Echo hits keep their critical handling, but they skip every bonus and tracking step
            // that follows.
            if (Combat.Echo.Is(hit)) return;
            WaveHits.Outgoing(__instance, hit, s);
            HitFlags.Mark(hit);
            if (hit.GetAttacker() == Player.m_localPlayer)
            {
                MovementOps.Hooked(Player.m_localPlayer, __instance, hit);
                ShieldOps.Outgoing(__instance, hit);
                var ai = __instance.GetBaseAI();
                if (ai != null && !ai.IsAlerted() && hit.GetTotalDamage() >= __instance.GetHealth())
                    Stealth.ConcealedKill();
            }
            var isPlayer = __instance.IsPlayer();
            if (hit.GetAttacker() == Player.m_localPlayer) RangedFalloff.Apply(__instance, hit, s);
            var mult = 1f;
            var flat = 0f;
            var against = TargetSubjects.Of(__instance, hit);
            if (CriticalHits.ChargeOf(hit) != null) against.Add(Subject.ChargedAttack);
            Events.Mark(Trigger.Hit);
            if (!Combat.Thorns.IsHit(hit)) ConsumeOps.Hit(__instance, hit, s);
            if (!Combat.Thorns.IsHit(hit) && !Combat.Echo.Is(hit))
                EventGains.FireOnce(Trigger.Hit, CriticalHits.ActionOf(hit), s);
            TargetSubjects.MarkHit(against);
            if (__instance.m_baseAI != null && !__instance.m_baseAI.IsAlerted())
            {
                var sneak = against;
                sneak.Add(Subjects.OfKind(WeaponAffixes.KindForSkill(hit.m_skill)));
                var backstab = s.Get(Stat.BackstabPct, sneak);
                var backstabFlat = s.Flat(Stat.BackstabPct, sneak);
                mult += backstab;
                flat += backstabFlat;
                if ((backstab > 0 || backstabFlat > 0
                     || s.Get(Stat.DamagePct, Subjects.Of(Subject.VsSneak).Require(Subject.VsSneak, Subject.None)) > 0)
                    && __instance.m_backstabHitEffects != null)
                    __instance.m_backstabHitEffects.Create(hit.m_point, Quaternion.identity, __instance.transform, 1f, -1, default(ZDOID));
            }
            flat += Combat.OutgoingFlat(__instance, hit);
            mult += Combat.OutgoingBonus(__instance, hit);
            if (!against.Empty)
            {
                var slotted = against.Slotted();
                // The target's elemental ailment count is visible to affix sources only while the
                // stats are read. It is reset afterwards, even if a read throws.
                AffixSources.HitTargetElementalAilments = DamageNet.ElementalAilments(__instance);
                try
                {
                    mult += s.Get(Stat.DamagePct, slotted);
                    flat += s.Flat(Stat.DamagePct, slotted);
                }
                finally
                {
                    AffixSources.HitTargetElementalAilments = 0;
                }
            }
            // Staggering creatures take 15% increased damage. Players never get this bonus.
            if (!isPlayer && __instance.IsStaggering()) mult += 0.15f;
            if (CriticalHits.ChargeOf(hit) != null) mult += ChargedAttacks.Increase(CriticalHits.ChargeOf(hit));
            // Flat damage is scaled by the skill factor and by the increase multiplier. For
            // example, flat 10, skill factor 1 and mult 1.5 add 15.
            if (flat != 0)
            {
                var k = Effects.LastSkillFactor * flat;
                // When earlier layers are recorded, each damage type's flat share follows its own
                // recorded increase plus this hit's increase. Without layers, one shared
                // multiplier is used.
                if (CriticalHits.Layers(hit, out var had))
                    DamageModel.AddToMain(ref hit.m_damage, t => k * Mathf.Max(0f, 1f + had[(int)t] + mult - 1f));
                else
                    Effects.AddToMain(ref hit.m_damage, k * Mathf.Max(0f, mult), k * Mathf.Max(0f, mult));
                // A negative flat total can push physical damage below zero. Each part is clamped
                // to zero again.
                hit.m_damage.m_blunt = Mathf.Max(0f, hit.m_damage.m_blunt);
                hit.m_damage.m_slash = Mathf.Max(0f, hit.m_damage.m_slash);
                hit.m_damage.m_pierce = Mathf.Max(0f, hit.m_damage.m_pierce);
            }
            if (mult != 1f)
            {
                // With recorded layers, the increase is stacked onto them and the new totals are
                // noted. That way a later pass, such as CrossDamage, layers on top of them and
                // does not compound.
                if (CriticalHits.Layers(hit, out var prior))
                {
                    var d = hit.m_damage;
                    var layered = DamageModel.Layer(ref d, prior, mult - 1f);
                    hit.m_damage = d;
                    CriticalHits.NoteLayers(hit, layered);
                }
                else hit.m_damage.Modify(mult);
            }
            CrossDamage(__instance, hit, s, against);
            // Each capture is guarded on its own, so one failing step doesn't skip the others or
            // the hit.
            var consumed = 0f;
            try
            {
                consumed = ConsumeOps.Land(hit);
            }
            catch (Exception e)
            {
                Guard.Report("consume: land", e);
            }
            try
            {
                ChargedAilments.Capture(hit, s);
            }
            catch (Exception e)
            {
                Guard.Report("charged ailments: capture", e);
            }
            try
            {
                CrossAilments.Capture(__instance, hit, s, against);
            }
            catch (Exception e)
            {
                Guard.Report("cross ailments: capture", e);
            }
            try
            {
                HitVerdicts.Capture(__instance, hit, s, against, consumed);
            }
            catch (Exception e)
            {
                Guard.Report("hit verdicts: capture", e);
            }
            var thorns = Combat.Thorns.IsHit(hit);
            Corrosion.Strike(__instance, hit, thorns);
            if (!thorns) Aftershock.OnBrokenArmour(__instance, hit, s);
            Impale.Strike(__instance, hit);
            var target = __instance;
            var layerMult = mult;
            // The target and multiplier are copied into locals for the deferred message.
            DebugBus.Emit(DebugBus.Channel.Damage, () =>
                $"{Localization.instance.Localize(target.m_name)}: удар {hit.GetTotalDamage():0.#} "
                + $"[{CriticalHits.SourceOf(hit)}{(Mathf.Approximately(Effects.LastCritTime, Time.time) ? ", крит" : "")}"
                + $"{(Series.Stacks > 0 ? ", серия ×" + Series.Stacks : "")}], слой «по кому» ×{layerMult:0.##}, "
                + $"физ {hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce:0.#} огонь {hit.m_damage.m_fire:0.#} "
                + $"холод {hit.m_damage.m_frost:0.#} молния {hit.m_damage.m_lightning:0.#} яд {hit.m_damage.m_poison:0.#} дух {hit.m_damage.m_spirit:0.#}");
            ChargedAttacks.OnHit(__instance, hit, s);
            if (!thorns)
            {
                Aftershock.OnCharged(__instance, hit, s);
                Phantoms.OnHit(__instance, hit, s);
            }
            Events.HitTarget(__instance);
            // Hits on players feed neither kill credit nor the per-target weapon memory.
            if (isPlayer) return;
            NoteHit(__instance.GetZDOID());
            Remember(__instance.GetZDOID(), hit.m_skill, MostlyFire(hit), MostlySpirit(hit));
            // A creature another client owns dies there, so the blow that will drop it is credited here.
            if (__instance.m_nview != null && !__instance.m_nview.IsOwner())
            {
                // This works on a clone, so the armour reduction used for the prediction never
                // touches the damage that is actually dealt.
                var dmg = hit.m_damage.Clone();
                CreatureArmour.Through(__instance, ref dmg);
                if (__instance.GetHealth() - dmg.GetTotalDamage() <= 0 && !RarityMods3.WontFall(__instance))
                    Award(__instance, true);
            }
        }
    }

    // Deaths of creatures this client owns: the kill goes to the local player if they struck it recently or
    // hold the kill credit, otherwise a minion's kill pays its keeper.
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class Character_OnDeath
    {
        static void Prefix(Character __instance)
        {
            try
            {
                // Only the owning client runs this, so each death is judged once.
                if (__instance == null || __instance.IsPlayer() || Player.m_localPlayer == null) return;
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                if (RarityMods3.IsMinion(__instance)) return;
                if (__instance.m_lastHit?.GetAttacker() is Player killer && __instance.m_lastHit.m_damage.m_frost > 0)
                    Crystals.Grow(killer, __instance, Stat.CrystalOnColdKill);
                var role = CreatureBonuses.Of(__instance);
                // The keeper is told its minion died only when an outsider, not the keeper or
                // another minion, landed the last hit. Self-inflicted hits don't count.
                if (role.Minion && role.Keeper != null && __instance.m_lastHit != null
                    && __instance.m_lastHit.m_hitType != HitData.HitType.Self)
                {
                    var attacker = __instance.m_lastHit.GetAttacker();
                    if (attacker is not null && attacker != role.Keeper && !CreatureTags.Minion(attacker))
                        EventNet.Mark(role.Keeper, Trigger.MinionDied, true, Subject.None, 0);
                }
                var ownBlow = __instance.m_lastHit?.GetAttacker() == Player.m_localPlayer;
                // This uses the same ten-second window as the trimming in NoteHit.
                if (!ownBlow && recentHits.TryGetValue(__instance.GetZDOID(), out var t) && Time.time - t < 10f)
                    ownBlow = true;
                // Kill credit pays the local player even without a recent blow. In that case the
                // kill events and on-kill effects don't fire.
                if (ownBlow || KillCredit.OfKill(__instance) == Player.m_localPlayer)
                    Award(__instance, ownBlow);
                else if (__instance.m_lastHit?.GetAttacker() is { } last && CreatureTags.Minion(last))
                    AllyKill(__instance);
            }
            catch (Exception e)
            {
                Guard.Report("смерть: Character_OnDeath", e);
            }
        }
    }

    // Only map pixels revealed around the local player count as exploration.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), new[] { typeof(Vector3), typeof(float) })]
    static class Minimap_ExploreRadius
    {
        // The pixel patch pays only while this radius reveal runs, so pixels revealed any other
        // way are free.
        static void Prefix() => exploringLocally = true;

        static void Postfix() => exploringLocally = false;
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), new[] { typeof(int), typeof(int) })]
    static class Minimap_ExplorePixel
    {
        static void Postfix(bool __result)
        {
            if (__result && exploringLocally && Player.m_localPlayer != null && !Player.m_localPlayer.InIntro())
                Progress.Current.AddXp(Plugin.ExploreXpPerPixel.Value, source: "карта");
        }
    }

    // Marks the local player's placement, so the skill gains and pieces it creates count as building.
    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    static class Player_PlacePiece
    {
        static void Prefix(Player __instance, out bool __state)
        {
            // The depth is a counter, so nested placements stay counted until the outermost one
            // ends.
            __state = IsLocal(__instance);
            if (__state) buildingDepth++;
        }

        /// <summary>
        /// A finalizer runs even when placement throws, so the depth can't stay raised.
        /// </summary>
        static void Finalizer(bool __state)
        {
            if (__state) buildingDepth--;
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    static class Piece_SetCreator_Xp
    {
        static void Postfix(Piece __instance, long uid)
        {
            var p = Player.m_localPlayer;
            // Only pieces credited to the local player during their own placement pay, and
            // ballistas never do.
            if (buildingDepth <= 0 || p == null || __instance == null || uid != p.GetPlayerID() || Ballista.Is(__instance)) return;
            Progress.Current?.AddXp(Plugin.BuildXp.Value, source: "стройка");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    static class Player_Save
    {
        /// <summary>
        /// Progress is written into the player before the vanilla save serializes it.
        /// </summary>
        static void Prefix(Player __instance) => Progress.Peek(__instance)?.WriteTo();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    static class Player_Load
    {
        static void Postfix(Player __instance)
        {
            // Progress held from before the load is dropped and rebuilt from the freshly loaded
            // data.
            Progress.Forget(__instance);
            Progress.Get(__instance);
        }
    }
}
