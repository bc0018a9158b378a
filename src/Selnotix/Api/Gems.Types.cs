/*
 * Data types through which another add-on describes its own gems and through which its callbacks
 * reach the running gem system. CustomGem gathers what a gem can declare: identity, icons,
 * behaviour delegates, parameters, attribute rows and support changes, built from GemParam,
 * GemChange and GemRow, whose rows use the same attribute, form and chip strings that Attributes
 * parses. TechniqueUse, GemUse and AuraPulse wrap an internal Node, GemUse also an event, and are
 * handed to the OnPress and WhileHeld, Run and Pulse callbacks. Their Hit and DamageOverTime
 * methods apply the node's support modifiers before passing damage to GemHits. GemFire carries
 * event data in and GemInfo carries gem descriptions out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree;
using PassiveTree.Gems;
using UnityEngine;

namespace Selnotix.Api
{
    /// <summary>One support's effect.</summary>
    public sealed class GemParam
    {
        public GemParam() { }
        /// <summary>
        /// Unless stated, a parameter is not a percentage and takes GemParamGrowth.Grows.
        /// </summary>
        public GemParam(string name, float value, bool percent = false, GemParamGrowth growth = GemParamGrowth.Grows) { Name = name; Value = value; Percent = percent; Growth = growth; }
        public string Name;
        public float Value;
        public bool Percent;
        public GemParamGrowth Growth;
    }

    public sealed class GemChange
    {
        public GemChange() { }
        /// <summary>
        /// Less defaults to false when only the change and parameter are given.
        /// </summary>
        public GemChange(SupportChange change, string param, bool less = false) { Change = change; Param = param; Less = less; }
        public SupportChange Change;
        public string Param;
        public bool Less;
    }

    public sealed class GemRow
    {
        public GemRow() { }
        /// <summary>
        /// Chips come from the params array; a null array becomes an empty list rather than null.
        /// </summary>
        public GemRow(string attribute, string param, string form = "native", params string[] chips) { Attribute = attribute; Param = param; Form = form; Chips = chips != null ? chips.ToList() : new List<string>(); }
        /// <summary>A stat, a chip or one of your own.</summary>
        public string Attribute;
        public string Param;
        public string Form = "native";
        public List<string> Chips = new List<string>();
    }

    /// <summary>
    /// A support or a skill gem of your own.
    /// </summary>
    public sealed class CustomGem
    {
        public string Id;
        public GemRole Role;
        public string Name;
        public string Text;
        public string Flavor;
        public UnityEngine.Sprite Icon;
        public UnityEngine.Sprite BoardIcon;
        public Color? Colour;
        public string StatusIcon;

        public int Level;
        public string BossKey;
        public string BossName;
        public bool Hidden;
        public float? Capacity;

        public Action<GemUse> Run;
        public Func<GemUse, bool> CanRun;
        public string CastClip;
        public string Look;

        public Action<AuraPulse> Pulse;

        public string Replaces;
        public string Weapons;
        public Func<ItemDrop.ItemData, bool> AppliesTo;
        public Func<ItemDrop.ItemData, Attack, Attack> MakeAttack;
        public Func<TechniqueUse, bool> OnPress;
        public Action<TechniqueUse> WhileHeld;

        public List<string> Tags = new List<string>();

        public List<GemParam> Params = new List<GemParam>();

        public string Event = "hit";
        public List<string> Gives = new List<string>();
        public float Gain = 25f;

        public float Energy = 100f;
        public List<string> Needs = new List<string>();
        public List<string> NeedsAny = new List<string>();
        public float EitrCost = 15f;

        public List<string> Takes = new List<string>();

        public List<string> CastWith = new List<string>();

        public List<string> Accepts = new List<string>();
        public List<GemChange> Changes = new List<GemChange>();

        public List<GemRow> Rows = new List<GemRow>();

        public List<GemRow> AuraForm = new List<GemRow>();

        public float Reserve = 0.25f;

        public float Radius = 8;

        public List<GemRow> Buffs = new List<GemRow>();

        public float WeaponDamage = 1;

        public List<AttributeRow> Grants = new List<AttributeRow>();
        public List<string> Chips = new List<string>();
    }

    public sealed class TechniqueUse
    {
        /// <summary>
        /// Must be set before any member is read: Gem, Value and AreaOf use it without a null
        /// check.
        /// </summary>
        internal PassiveTree.Gems.Node node;
        /// <summary>The skill's id.</summary>
        public string Gem => node.Def.Id;
        /// <summary>Who wears her.</summary>
        public Player Bearer { get; internal set; }
        /// <summary>What she's worn with.</summary>
        public ItemDrop.ItemData Item { get; internal set; }

        /// <summary>A number of the skill's own.</summary>
        public float Value(string param) => GemCatalog.Value(node.Def, param, 1);

        public bool IsEnemy(Character c) => GemRuntime.Enemy(c, Bearer);

        public List<Character> EnemiesNear(Vector3 at, float radius) => GemRuntime.EnemiesNear(at, radius, Bearer);
        public float AreaOf(float baseRadius) => GemCast.Radius(node, baseRadius);

        /// <summary>
        /// DamageTypes is a struct, so scaling by DamageMore changes only this copy, never the
        /// caller's value.
        /// </summary>
        public void Hit(Character target, HitData.DamageTypes damage, bool area = false, float push = 0f)
        {
            // A null target or bearer ends the call silently with nothing dealt.
            if (target == null || Bearer == null) return;
            damage.Modify(node.Mods.DamageMore);
            // Technique hits always come from the bearer's centre point.
            GemHits.Deal(target, Bearer, damage, Bearer.GetCenterPoint(), node, push, area);
        }
    }

    /// <summary>What a behaviour of hers sees and may do.</summary>
    public sealed class GemUse
    {
        internal PassiveTree.Gems.Node node;
        internal GemEvent ev;
        internal List<float> self;

        /// <summary>The id the store has her under.</summary>
        public string Gem => node.Def.Id;
        public int Rank => node.Rank;
        public bool Triggered { get; internal set; }

        /// <summary>
        /// Built-in kinds are named through Gems.EventName; a custom event reports its own string.
        /// </summary>
        public string Event => ev.Kind != TriggerEvent.Custom ? Gems.EventName(ev.Kind) : ev.Custom;
        public Player Bearer { get; internal set; }
        public Character Target => ev.Target;
        public Character Attacker => ev.Attacker;
        public Vector3 Point => ev.Pos;
        public ItemDrop.ItemData Weapon => ev.Weapon;
        public bool IsProjectile => ev.Projectile;
        public bool IsCrit => ev.Crit;
        public bool IsBoss => ev.Boss;

        public bool HasHit => ev.HasHit;
        public HitData.DamageTypes HitDamage => ev.HitDamage;
        public bool HasIncoming => ev.HasIncoming;
        public HitData.DamageTypes Incoming => ev.Incoming;
        public float CorpseMaxHealth => ev.DeathMaxHp;
        public float BleedLeft => ev.BleedLeft;

        public float Value(string param) => GemCatalog.Value(node.Def, param, Rank);

        public float WeaponBase => GemRuntime.WeaponBase(Bearer, ev.Weapon);

        /// <summary>
        /// Starts from the weapon's damage, narrows it by node.Def.Takes through StaffSpells.Keep,
        /// then scales by share: with share 0.5, 40 remaining damage becomes 20.
        /// </summary>
        public HitData.DamageTypes Taken(float share)
        {
            HitData.DamageTypes d = default(HitData.DamageTypes);
            // The event's weapon comes first, then the bearer's current weapon.
            ItemDrop.ItemData wep = ev.Weapon ?? Bearer?.GetCurrentWeapon();
            // Empty damage is returned when there is no weapon data, the item is tamed-only, or
            // the gem takes nothing.
            if (wep?.m_shared == null || wep.m_shared.m_tamedOnly || node.Def.Takes == 0) return d;
            d = wep.GetDamage();
            StaffSpells.Keep(ref d, node.Def.Takes);
            d.Modify(share);
            return d;
        }

        public float AreaOf(float baseRadius) => GemCast.Radius(node, baseRadius);
        public float DurationOf(float seconds) => GemCast.Duration(node, seconds, GemCast.Scope(node.Def));
        public int ExtraProjectiles() => GemCast.Projectiles(node);
        public int Pierces() => GemCast.Pierces(node);

        /// <summary>
        /// Builds a new list of support ids on each read.
        /// </summary>
        public IReadOnlyList<string> Supports => node.Supports.Select(s => s.Def.Id).ToList();
        public float DamageFactor => node.Mods.DamageMore;
        public float EffectIncrease => node.Mods.EffectInc;
        public float MinionLifeIncrease => node.Mods.MinionLifeInc;
        public float MinionDamageFactor => node.Mods.MinionDamageMore;

        public bool IsEnemy(Character c) => GemRuntime.Enemy(c, Bearer);

        public List<Character> EnemiesNear(Vector3 at, float radius) => GemRuntime.EnemiesNear(at, radius, Bearer);

        /// <summary>
        /// -1 means the bonus has not been worked out yet; the first Hit computes it and later hits
        /// through this GemUse reuse it.
        /// </summary>
        private float heart = -1;

        public void Hit(Character target, HitData.DamageTypes damage, bool area = false, float push = 0f, Vector3? from = null)
        {
            if (target == null || Bearer == null) return;
            damage.Modify(node.Mods.DamageMore);
            // Only the fire part of what Heart writes is kept, and it is added to every hit after
            // the DamageMore scaling.
            if (heart < 0f) { HitData.DamageTypes h = default(HitData.DamageTypes); GemRuntime.Heart(ref h, node.Mods, Bearer, self); heart = h.m_fire; }
            damage.m_fire += heart;
            // Without a from point, the hit comes from the bearer's centre.
            GemHits.Deal(target, Bearer, damage, from ?? Bearer.GetCenterPoint(), node, push, area);
        }

        /// <summary>
        /// Unlike Hit, no fire bonus is added; the damage goes through GemCast.Periodic for the
        /// given kind before being dealt.
        /// </summary>
        public void DamageOverTime(Character target, HitData.DamageTypes damage, HitData.HitType kind = HitData.HitType.Poisoned)
        {
            if (target == null || Bearer == null) return;
            damage.Modify(node.Mods.DamageMore);
            GemCast.Periodic(ref damage, node, kind);
            GemHits.DealPeriodic(target, Bearer, damage, kind, null, true, false);
        }
    }

    public sealed class AuraPulse
    {
        internal PassiveTree.Gems.Node node;
        internal float hold;

        public string Gem => node.Def.Id;
        public int Rank => node.Rank;
        /// <summary>Who carries her.</summary>
        public Player Bearer { get; internal set; }
        /// <summary>How far she reaches, in metres.</summary>
        public float Radius { get; internal set; }
        public float Strength { get; internal set; }
        public float Seconds { get; internal set; }

        public float Value(string param) => GemCatalog.Value(node.Def, param, Rank);

        public bool IsEnemy(Character c) => GemRuntime.Enemy(c, Bearer);

        /// <summary>
        /// Reads the bearer's position without a null check, so Bearer must be set.
        /// </summary>
        public List<Character> EnemiesNear() => GemRuntime.EnemiesNear(Bearer.transform.position, Radius, Bearer);

        /// <summary>
        /// Lists the bearer itself plus every player within Radius whom Auras.Allied accepts as an
        /// ally.
        /// </summary>
        public List<Player> AlliesNear()
        {
            List<Player> outp = new List<Player>();
            List<Player> all = new List<Player>();
            Player.GetPlayersInRange(Bearer.transform.position, Radius, all);
            foreach (Player p in all) if (p == Bearer || Auras.Allied(Bearer, p)) outp.Add(p);
            return outp;
        }

        public void DamageOverTime(Character target, HitData.DamageTypes damage, HitData.HitType kind = HitData.HitType.Poisoned)
        {
            if (target == null || Bearer == null) return;
            damage.Modify(node.Mods.DamageMore);
            GemCast.Periodic(ref damage, node, kind);
            GemHits.DealPeriodic(target, Bearer, damage, kind, null, true, false);
        }
    }

    public sealed class GemFire
    {
        public Character Target, Attacker;
        public Vector3? Point;
        public ItemDrop.ItemData Weapon;
        public bool Projectile, Crit;
        public HitData.DamageTypes? Hit;
        public HitData.DamageTypes? Incoming;
        public float CorpseMaxHealth;
        public float BleedLeft;
        public int Action;
    }

    /// <summary>
    /// The setters are internal, so callers can read a gem's description but not change it.
    /// </summary>
    public sealed class GemInfo
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public GemRole Role { get; internal set; }
        public IReadOnlyList<string> Tags { get; internal set; }
        public bool External { get; internal set; }
    }
}
