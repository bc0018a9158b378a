/*
 * Holds the catalogue of spell gems and the logic that casts them. OwnGems builds the entries and
 * attaches the weapon kinds that may cast each one. MayCast and HandFor choose the first hand gem
 * a held weapon may cast, and Providers or AddHand turn that gem into an alternate attack built by
 * Hand. When a swing starts, the HandCast patch refuses it through WhyNot and a stamina check, or
 * else stores the event in pending. HandCastRun then pays eitr when the throw triggers and calls
 * Run, which computes the base damage and dispatches on the gem id. Static state is shared across
 * calls: vortex blade end times, Runeplate and mantle timers, the ailment immunity map and the
 * corpse list fed by the Fallen patch. All of it is cleared on network shutdown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace PassiveTree.Gems {
/// <summary>Spell gems: their catalogue entries and their casts.</summary>
public static class SpellGems {
    /// <summary>
    /// Short aliases for the damage flags, so the catalogue entries and AsType can combine them
    /// compactly.
    /// </summary>
    const HitData.DamageType Blunt = HitData.DamageType.Blunt, Slash = HitData.DamageType.Slash,
        Pierce = HitData.DamageType.Pierce, Fire = HitData.DamageType.Fire, Frost = HitData.DamageType.Frost,
        Lightning = HitData.DamageType.Lightning, Poison = HitData.DamageType.Poison, Spirit = HitData.DamageType.Spirit;
    /// <summary>
    /// Cost tiers that catalogue entries pass as their "cost" parameter; BaseCost reads that
    /// parameter when an entry has no pricing function of its own.
    /// </summary>
    const float SizeS = 8f, SizeM = 15f, SizeL = 25f;
    /// <summary>
    /// Blunt, slash and pierce combined into one flag mask, for code that tests whether any
    /// physical type is present.
    /// </summary>
    internal const HitData.DamageType PhysicalTypes = HitData.DamageType.Blunt | HitData.DamageType.Slash | HitData.DamageType.Pierce;
    // Every damage type a cast can copy from the weapon.
    internal const HitData.DamageType AnyType = PhysicalTypes | Fire | Frost | Lightning | Poison | Spirit;
    const Tag D = Tag.Damage | Tag.Hit;
    /// <summary>
    /// AnyWeapon tests against these tags: a cast that takes no weapon type and carries none of
    /// these kinds is castable with any weapon or bare hands.
    /// </summary>
    const Tag DamageKinds = Tag.Lightning | Tag.Fire | Tag.Cold | Tag.Physical | Tag.Poison | Tag.Spirit;
    /// <summary>
    /// Tunable key read by CastStaminaShare as the base multiplier on a weapon swing's stamina for
    /// every cast.
    /// </summary>
    public const string StaminaShareKnob = "spell.stamina.share";

    // Counters for the gem printout.
    public static int HandCasts, Runs;
    /// <summary>
    /// Run overwrites LastRun, LastBase and LastTriggered on every cast, so they always describe
    /// the most recent cast.
    /// </summary>
    public static string LastRun = "";
    public static HitData.DamageTypes LastBase;
    public static bool LastTriggered;
    /// <summary>
    /// Tallies bumped by the individual effects (ground ticks, shatters, returns, lance and shaft
    /// hits, vortex pulses, cleanses, bursts, received statuses) for the printout.
    /// </summary>
    public static int Ticks, Shattered, Returned, LanceHits, ShaftHits, VortexHits, Cleansed, Bursts, StatusesReceived;
    /// <summary>
    /// Refused and NoStamina are counted by the HandCast patch when it blocks a swing; TriggersSeen
    /// counts every local attack trigger.
    /// </summary>
    public static int Refused, NoStamina, TriggersSeen;
    // The node behind the running vortex, so every pulse re-reads its levels.
    static Node vortex;
    /// <summary>
    /// vortexUntil is the end time of the latest blade, and zero when no vortex runs; the 1.8
    /// default equals the base radius VortexRadius reports for everyone else.
    /// </summary>
    static float vortexUntil, vortexRadius = 1.8f;
    /// <summary>
    /// Mirrors bladeEnds.Count; Expire and VortexCast keep the two in step.
    /// </summary>
    static int vortexBlades;
    /// <summary>
    /// The base damage of the most recent vortex cast; every pulse uses it, even for blades that
    /// came from earlier casts.
    /// </summary>
    static HitData.DamageTypes vortexDmg;
    /// <summary>
    /// True while a VortexTick coroutine is looping, so a new cast adds blades instead of starting
    /// a second ticker.
    /// </summary>
    static bool vortexRunning;
    /// <summary>
    /// Runeplate's end time; SkinOn compares against it.
    /// </summary>
    static float skinUntil;
    /// <summary>
    /// The node and end time of the active Barbed Mantle; MantleOn and the Mantle patch read both.
    /// </summary>
    static Node mantle;
    static float mantleUntil;
    /// <summary>
    /// The event WhyNot built when the hand cast's swing was accepted; HandCastRun consumes it once
    /// at the trigger.
    /// </summary>
    static GemEvent pending;
    /// <summary>
    /// Set only between the HandCast prefix accepting a cast and its finalizer, so NoAmmoNeeded
    /// affects just that StartAttack call.
    /// </summary>
    static bool starting;
    /// <summary>
    /// Animation name of the last local attack trigger, with "/hand" appended when it was a hand
    /// cast, for the printout.
    /// </summary>
    public static string LastTriggerAnim = "";
    /// <summary>
    /// Marks Attack instances whose spell has already run; it is a weak table, so an entry goes
    /// away when its Attack is collected.
    /// </summary>
    static readonly ConditionalWeakTable<Attack, object> fired = new();

    // The ailments Unbinding removes, with the tone of each removal's puff.
    static readonly (int code, SpellLooks.Tone tone)[] ailments = {
        (SEMan.s_statusEffectBurning, SpellLooks.Tone.Fire),     (SEMan.s_statusEffectFrost, SpellLooks.Tone.Frost),
        (SEMan.s_statusEffectLightning, SpellLooks.Tone.Lightning), (SEMan.s_statusEffectPoison, SpellLooks.Tone.Poison),
        (SEMan.s_statusEffectTared, SpellLooks.Tone.Physical),   (SEMan.s_statusEffectSmoked, SpellLooks.Tone.Physical)
    };
    /// <summary>
    /// Keyed by status effect hash, valued by the Time.time until which the Immune patch strips
    /// that status again; ImmuneStatus shows the entries still running.
    /// </summary>
    static readonly Dictionary<int, float> immune = new(); // ailments a cleanse removed: until when they are kept off
    /// <summary>
    /// Corpses in death order; Noted caps the list at 32, and Corpse and CorpsesNear drop entries
    /// older than 30 s.
    /// </summary>
    static readonly List<Dead> corpses = new();

    // A status the cast put on you is shown by RPC for casts other players see; your own shows at once.
    const string StatusRpc = "PT_SpellStatus";
    /// <summary>
    /// The ZRoutedRpc instance the status handler was registered on. A new instance after a
    /// reconnect, or null after shutdown, triggers one new registration.
    /// </summary>
    static ZRoutedRpc statusReg;

    // Gem id -> the weapon kinds that cast it.
    static readonly Dictionary<string, Subject[]> tools = new() {
        { "spell-blade-vortex", new[] { Subject.Knives, Subject.Swords, Subject.Axes, Subject.Clubs, Subject.Spears, Subject.Polearms, Subject.Pickaxes, Subject.Fists } },
        { "effect-fire", new[] { Subject.Clubs } },          { "spell-shatter", new[] { Subject.Clubs } },
        { "parry-heal", new[] { Subject.Scepters } },        { "spell-unbinding", new[] { Subject.Scepters } },
        { "storm-proc", new[] { Subject.Scepters } },         { "spell-spirit-lance", new[] { Subject.Spears } },
        { "spell-mire-bloom", new[] { Subject.Knives } },     { "spell-wind-at-heel", new[] { Subject.Spears, Subject.Bows } },
        { "effect-target-life", new[] { Subject.Axes } },     { "effect-death-bleed", new[] { Subject.Knives, Subject.Swords } },
        { "effect-death-fire", new[] { Subject.Torch } }
    };

    /// <summary>
    /// Every gem id that gets a hand provider, including those of DropSpells and NewSpells;
    /// Providers adds the raven spell ids and the granted blood swarm.
    /// </summary>
    static readonly string[] Ids = new[] { "spell-blade-vortex", "effect-fire", "spell-steel-skin", "parry-heal", "spell-unbinding", "mirror", "ice-shards", "spell-shatter", "spell-spirit-lance", "spell-mire-bloom", "spell-wind-at-heel", "storm-proc", "effect-target-life", "effect-death-bleed", "effect-death-fire", "bat-proc", "ice-on-adrenaline" }
        .Concat(DropSpells.Ids).Concat(NewSpells.Ids).ToArray();
    /// <summary>
    /// With these gems, a staff or sceptre that has none of the taken types still casts: Base
    /// converts the weapon's whole damage through AsType.
    /// </summary>
    static readonly HashSet<string> AnyStaffIds = new(new[] { "spell-mire-bloom" }
        .Concat(DropSpells.AnyStaff).Concat(NewSpells.AnyStaff));

    // A spell entry of the catalogue.
    static GemDef Sp(string id, string name, Tag tags, Ctx needs, Ctx any, HitData.DamageType takes,
        string clip, string glyph, string text) =>
        new GemDef { Id = id, Name = name, Role = Role.Effect, Tags = tags | Tag.Spell, Needs = needs,
            NeedsAny = any, Takes = takes, Clip = clip, Glyph = glyph, Text = text };

    /// <summary>
    /// Inc and Flat differ only in Form; an empty subject list is stored as null rather than as an
    /// empty array.
    /// </summary>
    static Mod Inc(Stat s, float v, params Subject[] over) =>
        new Mod(s, v) { Form = Form.Inc, Overs = over.Length > 0 ? over : null };
    static Mod Flat(Stat s, float v, params Subject[] over) =>
        new Mod(s, v) { Form = Form.Flat, Overs = over.Length > 0 ? over : null };

    /// <summary>
    /// Attaches the gem's own mods and returns the same entry, so it can wrap an Sp(...) chain
    /// inline.
    /// </summary>
    static GemDef Own(GemDef d, params Mod[] own) { d.Own = own; return d; }

    /// <summary>
    /// Defs builds fresh entries on each call, so CastWith is set on new objects every time. Ids
    /// missing from tools get an empty array, and for those Tool succeeds only through
    /// GemWeapons.Listed.
    /// </summary>
    internal static IEnumerable<GemDef> OwnGems() {
        GemDef[] defs = Defs();
        foreach (GemDef d in defs)
            d.CastWith = tools.TryGetValue(d.Id, out Subject[] tool) ? tool : new Subject[0];
        return defs;
    }
    /// <summary>
    /// A retired entry stays in the catalogue, and Run still has a case for it, but it is hidden
    /// and excluded from drops.
    /// </summary>
    static GemDef Retired(GemDef d) { d.Hidden = true; d.NotInDrops = true; return d; }

    /// <summary>
    /// Builds card text that keeps the {share} placeholder, for example Of("frost") gives "{share}
    /// of the weapon's frost damage".
    /// </summary>
    static string Of(string types) => "{share} of the weapon's " + types + " damage";

    /// <summary>
    /// Each name in braces in an entry's text is supplied by a Num call on that entry. Run and its
    /// helpers read the same names through P or GemCatalog.Value, so renaming a parameter means
    /// changing both places.
    /// </summary>
    static GemDef[] Defs() => new[] {
        Own(Sp("spell-blade-vortex", "Blade Vortex", Tag.Damage | Tag.Hit | Tag.Area | Tag.Projectile | Tag.Duration | Tag.Ailment | Tag.Physical | Tag.Ethereal, Ctx.None, Ctx.None, AnyType | (HitData.DamageType)1024, "staff_shield", "v2:weapon-swords",
            "Summon {blades} ethereal blades for {duration} s with each cast. The vortex hits enemies within {radius} m in a shared pulse based on {share} of all weapon combat damage. With three blades it pulses every {every} s. Each blade above three adds {per} pulse damage and {rate} pulse frequency. Each blade expires separately, up to {limit} active blades.").Num("share", 1f, true).Num("per", 0.06f, true).Num("rate", 0.08f, true).Keep("per", "rate")
            .Num("blades", 3f).Num("limit", 10f).Num("duration", 6f).Num("radius", 1.8f).Num("every", 1.25f).Num("cost", SizeM),
            Flat(Stat.ExtraPieces, 1f), Inc(Stat.EffectDurationPct, 0.2f)),
        Own(Sp("effect-fire", "Magma Strike", Tag.Damage | Tag.Hit | Tag.Area | Tag.Duration | Tag.Ailment | Tag.Knockback | Tag.Fire | Tag.Physical | Tag.Periodic, Ctx.None, Ctx.Target | Ctx.Position, Fire | Blunt, "staff_fireball", "v2:fire",
            "Magma bursts from the ground at the aimed point or the struck enemy: " + Of("fire and blunt") + " to enemies within {radius} m, pushing them, then the ground stays molten for {duration} s, burning those on it for {burn} of that base each second.").Num("share", 0.5f, true).Num("radius", 2.5f).Num("push", 8f).Num("duration", 3f).Num("burn", 0.15f, true).Num("range", 12f).Num("cost", SizeM),
            Inc(Stat.AilmentBuildPct, 0.2f, Subject.Burning), Inc(Stat.EffectDurationPct, 0.25f)),
        Own(Sp("spell-steel-skin", "Runeplate", Tag.Duration | Tag.BuffAura, Ctx.None, Ctx.None, 0, "staff_shield", "v2:armour",
            "For {duration} s runes plate your body: your maximum rune shield gains {pool} of your armour as flat rune shield, grown by your increases to rune shield like any other; the new part fills as the shield recharges. Runeplate cannot be cast again while it lasts, and it lasts its whole time even if the shield is broken. Yourself only.").Num("pool", 0.15f, true).Num("duration", 8f).Num("cost", SizeM),
            Inc(Stat.ShieldPct, 0.2f)),
        Own(Sp("parry-heal", "Eir's Touch", Tag.Area | Tag.Heal, Ctx.None, Ctx.None, 0, RaiseClip, "v2:healing",
            "Heals you and the allies within {radius} m for {heal} of their maximum health at once and as much again over {over} s.").Num("heal", 0.08f, true).Num("over", 4f).Num("radius", 6f).Num("cost", SizeL), Inc(Stat.HealingEffectPct, 0.2f), Inc(Stat.AreaPct, 0.2f)),
        Own(Sp("spell-unbinding", "Unbinding", Tag.Area | Tag.Duration, Ctx.None, Ctx.None, 0, "staff_shield", "v2:cleanse",
            "Removes burning, frost, shock, poison, tar, smoke and bleeding from you and the allies within {radius} m; each one removed keeps its kind off for {immune} s.").Num("radius", 6f).Num("immune", 1f).Num("cost", SizeL),
            Inc(Stat.EffectDurationPct, 0.3f), Inc(Stat.AreaPct, 0.2f)),
        Retired(Own(Sp("mirror", "Barbed Mantle", Tag.Damage | Tag.Hit | Tag.Duration | Tag.Ailment | Tag.Retaliation, Ctx.None, Ctx.None, 0, "staff_shield", "v2:reflection",
            "For {duration} s every hit you take or block returns {share} of its damage to the attacker, as the same kinds of damage. Triggered by an incoming hit, it returns that hit at once.").Num("share", 0.4f, true).Num("duration", 6f).Num("cost", SizeM),
            Inc(Stat.AilmentBuildPct, 0.2f, Subject.Bleeding), Inc(Stat.EffectDurationPct, 0.2f))),
        Own(Sp("ice-shards", "Ice Shards", Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Ailment | Tag.Cold | Tag.Physical, Ctx.None, Ctx.Target | Ctx.Position, Frost | Pierce, "staff_frostorb", "v2:ice-crystals",
            "{count} ice shards burst from the target or the aimed point at the nearest other enemies within {range} m, each for " + Of("frost and pierce") + ".").Num("count", 3f).Num("share", 0.35f, true).Num("range", 10f).Num("speed", 40f).Num("cost", 8f),
            Flat(Stat.ExtraProjectiles, 1f), Inc(Stat.AilmentEffectPct, 0.2f, Subject.Chill)),
        Own(Sp("spell-shatter", "Shatter", Tag.Damage | Tag.Hit | Tag.Area | Tag.Cold, Ctx.None, Ctx.Target | Ctx.Position, Frost, "staff_thrust", "v2:cold",
            "Breaks the frost on the chilled and frozen enemies within {radius} m of the aimed point: each takes up to " + Of("frost") + ", as much as it is chilled, and its frost ends. Unchilled enemies take nothing.").Num("share", 0.6f, true).Num("radius", 5f).Num("range", 20f).Num("cost", SizeM),
            Inc(Stat.AilmentEffectPct, 0.2f, Subject.Chill), Inc(Stat.AreaPct, 0.2f)),
        Own(Sp("spell-spirit-lance", "Spirit Lance", Tag.Damage | Tag.Hit | Tag.Ailment | Tag.Physical | Tag.Spirit | Tag.Link, Ctx.None, Ctx.Target | Ctx.Position, Spirit | Pierce, "staff_thrust", "v2:spirit",
            "A lance of spirit flies {range} m through every enemy in its line, each for " + Of("spirit and pierce") + "; undead and ghosts it passes are staggered. With a source of <link=\"chain\">chains</link> it leaps on from the last enemy it struck.").Num("share", 0.5f, true).Num("range", 20f).Num("speed", 45f).Num("width", 0.8f).Num("cost", SizeM),
            Inc(Stat.LinkRangePct, 0.2f), Inc(Stat.LinkAimAreaPct, 0.2f)),
        Own(Sp("spell-mire-bloom", "Mire Bloom", Tag.Damage | Tag.Area | Tag.Duration | Tag.Ailment | Tag.Poison | Tag.Periodic, Ctx.None, Ctx.Target | Ctx.Position, Poison, "staff_fireball0", "v2:poison",
            "A bloom of rot opens at the aimed point or the struck enemy: for {duration} s enemies within {radius} m take " + Of("poison") + " each second and are slowed by tar.").Num("share", 0.2f, true).Num("radius", 4f).Num("duration", 5f).Num("range", 20f).Num("cost", SizeM),
            Inc(Stat.AilmentBuildPct, 0.2f, Subject.Poisoning), Inc(Stat.EffectDurationPct, 0.2f)),
        Own(Sp("spell-wind-at-heel", "Wind at Heel", Tag.Area | Tag.Duration | Tag.BuffAura, Ctx.None, Ctx.None, 0, "staff_shield", "v2:movement",
            "For {duration} s you and the allies within {radius} m move {speed} faster and spend {stamina} less stamina running - more than the faster run costs, so running takes less stamina each second.").Num("speed", 0.08f, true).Num("stamina", 0.25f, true).Num("radius", 6f).Num("duration", 6f).Num("cost", 8f),
            Inc(Stat.EffectDurationPct, 0.2f)),
        Own(Sp("storm-proc", "Eikthyr's Spark", Tag.Damage | Tag.Hit | Tag.Ailment | Tag.Lightning | Tag.Link, Ctx.None, Ctx.Target | Ctx.Position, Lightning, "staff_lightningshot", "v2:chain",
            "A bolt falls on the struck or aimed enemy and jumps on, striking up to {targets} enemies within {range} m of each other, each for " + Of("lightning") + ".").Num("targets", 4f).Num("share", 0.5f, true).Num("range", 8f).Num("cost", SizeM),
            Flat(Stat.ProjectileChainChance, 1f), Inc(Stat.AilmentEffectPct, 0.2f, Subject.Shock)),
        Own(Sp("effect-target-life", "Flesh Rend", Tag.Damage | Tag.Hit, Ctx.Target, Ctx.None, AnyType, "staff_thrust", "v2:life-leech",
            "Tears the aimed or struck enemy for {share} of its maximum health, as the kinds of damage of the weapon or of the triggering hit. Bosses take {boss} of it.").Num("share", 0.02f, true).Num("boss", 0.2f, true).Num("cost", SizeL),
            Inc(Stat.AilmentBuildPct, 0.25f, Subject.Bleeding)),
        Own(Sp("effect-death-bleed", "Blood Legacy", Tag.Damage | Tag.Area | Tag.Physical, Ctx.None, Ctx.Target | Ctx.Position | Ctx.Death | Ctx.BleedLeft, 0, "staff_thrust", "v2:blood",
            "The freshest corpse within {range} m of the aimed point, or the corpse of the kill, bursts in blood: {corpse} of its maximum health, and {share} of the bleeding it died with, strike the enemies within {radius} m of it as physical damage. Bosses burst for {boss} of the health part. No corpse, no cast.").Num("corpse", 0.04f, true).Num("share", 0.5f, true).Num("radius", 5f).Num("boss", 0.25f, true).Num("range", 10f).Num("cost", SizeM),
            Inc(Stat.AreaPct, 0.2f), Inc(Stat.BleedBurstPct, 0.2f)),
        Own(Sp("effect-death-fire", "Flame of the Fallen", Tag.Damage | Tag.Area | Tag.Ailment | Tag.Fire, Ctx.None, Ctx.Target | Ctx.Position | Ctx.Death, 0, "staff_thunder", "v2:ground-burning",
            "The freshest corpse within {range} m of the aimed point, or the corpse of the kill, explodes for {share} of its maximum health as fire damage to enemies within {radius} m. Bosses explode for {boss} of that. No corpse, no cast.").Num("share", 0.06f, true).Num("radius", 5f).Num("boss", 0.25f, true).Num("range", 10f).Num("cost", SizeL),
            Inc(Stat.AreaPct, 0.2f), Inc(Stat.AilmentBuildPct, 0.2f, Subject.Burning)),
        Own(Sp("bat-proc", "Night Brood", Tag.Duration | Tag.Minion, Ctx.None, Ctx.None, 0, RaiseClip, "v2:minions",
            "Calls {count} bats that fight for {duration} s; up to {limit} live at once. Their strength grows with the gem's level and your minion rows.").Num("count", 2f).Num("duration", 12f).Num("limit", 4f).Num("health", 1f, true).Num("bite", 10f).Num("cooldown", 0f).Num("cost", SizeM),
            Inc(Stat.EffectDurationPct, 0.2f, Subject.Minion), Inc(Stat.MaxHealthPct, 0.2f, Subject.Minion)),
        Own(Sp("ice-on-adrenaline", "Frost Nova", Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Knockback | Tag.Cold, Ctx.None, Ctx.None, Frost, "staff_shield", "v2:cold",
            "A ring of cold bursts around you, or around your Frostbolt in flight within {link} m of you: " + Of("frost") + " to enemies within {radius} m, pushing them.").Num("share", 0.4f, true).Num("radius", 5f).Num("push", 12f).Num("link", 12f).Num("cost", SizeM),
            Inc(Stat.AreaPct, 0.2f))
    };

    /// <summary>
    /// A linear scan of the entry's parameters; WhyNot uses it to decide whether the gem defines
    /// its own "range" before reading it.
    /// </summary>
    static bool Has(GemDef d, string p) { foreach (var kv in d.Params) if (kv.Key == p) return true; return false; }

    // What a catalogue entry costs before supports: its own pricing where it has one, otherwise its flat cost.
    public static float BaseCost(GemDef d, Node e = null) => d == null ? 0f
        : d.CostOf != null ? Mathf.Max(0f, d.CostOf(e)) : d.P("cost");

    // A cast's cost, with its supports.
    public static float Cost(Node e) => e == null || !e.Def.IsCastSpell ? 0f
        : Mathf.Max(0f, BaseCost(e.Def, e) * e.Mods.CostMore * GemCost.Of(e));

    /// <summary>
    /// Null-safe: an item or shared data that is missing counts as not a staff. The weapon kind
    /// comes from WeaponAffixes and not from the item's own skill type.
    /// </summary>
    internal static bool Staff(ItemDrop.ItemData it) => it?.m_shared != null &&
        WeaponAffixes.For(it, false).Kind is WeaponKind.ElementalMagic or WeaponKind.BloodMagic;
    internal static bool Sceptre(ItemDrop.ItemData it) => it?.m_shared != null &&
        WeaponAffixes.For(it, false).Kind == WeaponKind.Scepters;
    /// <summary>
    /// Staves, elder staves and sceptres together; MayCast lets these cast any hand gem.
    /// </summary>
    internal static bool Caster(ItemDrop.ItemData it) => Staff(it) || Sceptre(it);

    // A cast's base damage: the weapon's damage of the types the cast takes, scaled by its share.
    public static HitData.DamageTypes Base(Node e, ItemDrop.ItemData weapon, Player me) {
        // Starts from empty damage, so every early exit returns zero.
        HitData.DamageTypes dmg = new HitData.DamageTypes();
        // A caller may pass no weapon; the player's current weapon is used instead.
        weapon ??= me?.GetCurrentWeapon();
        // Tamed-only weapons and casts that take no weapon types produce no damage.
        if (weapon?.m_shared is not { m_tamedOnly: false } || e.Def.Takes == 0) return dmg;

        // The unfiltered total is captured here, before any filtering, so the caster fallback
        // below can convert the whole weapon.
        dmg = weapon.GetDamage();
        float totalBeforeMods = dmg.GetTotalDamage();
        // Kept unfiltered for AddBorrowedDamage, which picks types the cast does not take.
        HitData.DamageTypes ownWeapon = dmg;
        if ((e.Def.Tags & Tag.Raven) != 0) PassiveTree.Ravens.RavenGems.AsRavens(ref dmg);
        // Keeps only the cast's taken types. Example: a club with 40 blunt and 10 fire casting
        // Magma Strike (fire and blunt) keeps both, while Shatter (frost) keeps nothing.
        StaffSpells.Keep(ref dmg, e.Def.Takes);
        // Example: a staff with 50 fire casting Mire Bloom (poison) keeps 0, so AsType turns the
        // full 50 into poison before the share is applied.
        if (dmg.GetTotalDamage() <= 0f && AnyStaffIds.Contains(e.Def.Id) && Caster(weapon))
            dmg = AsType(totalBeforeMods, e.Def.Takes);
        // Scales by the ranked share and the supports' more multiplier. Example: 40 blunt and 10
        // fire with share 0.5 and more 1.2 gives 24 blunt and 6 fire.
        dmg.Modify(GemCatalog.Value(e.Def, "share", e.Rank) * e.Mods.DamageMore);
        // Borrowed shares come from the unfiltered weapon damage and are scaled by the same more
        // multiplier.
        AddBorrowedDamage(ref dmg, ownWeapon, e, e.Mods.DamageMore);
        return dmg;
    }

    /// <summary>
    /// For each borrowed-type slot with a positive share, adds that share of the weapon's damage of
    /// that type. Types the cast already takes are skipped, so they are not counted twice. Example:
    /// share 0.2, weapon lightning 30, more 1.5 adds 9 lightning.
    /// </summary>
    internal static void AddBorrowedDamage(ref HitData.DamageTypes damage, HitData.DamageTypes weapon, Node e, float more) {
        for (int i = 0; i < BorrowedTypes.All.Length; i++) {
            var borrowed = BorrowedTypes.All[i];
            float share = e.Mods.WeaponShare(i);
            if (share <= 0f || (e.Def.Takes & borrowed.Type) != 0) continue;
            HitData.DamageTypes part = weapon;
            StaffSpells.Keep(ref part, borrowed.Type);
            part.Modify(share * more);
            damage.Add(part);
        }
    }

    // A cast that keeps only some of the weapon's types is no use with a weapon that has none of them.
    internal static bool HasItsTypes(Node e, GemEvent ev, Player me) {
        // Casts that are not weapon-typed (no takes, every type, no damage tag, or raven) never
        // depend on the weapon's types.
        if (!WeaponTyped(e.Def)) return true;
        ItemDrop.ItemData weapon = ev.Weapon ?? me?.GetCurrentWeapon();
        // The event's weapon wins over the held one, so a trigger from another weapon is judged by
        // that weapon.
        return weapon?.m_shared != null && HasTypes(weapon, e.Def.Takes);
    }

    /// <summary>
    /// Idempotent per id. The provider is stored in providers, so Providers later returns this same
    /// object instead of building a second one.
    /// </summary>
    internal static void AddHand(string id) {
        if (providers.ContainsKey(id)) return;
        var p = new AltAttacks.Provider {
            Id = "spell-hand:" + id,
            Applies = (it, s) => CastsBy(it, id, s),
            Make = (it, own) => Hand(it, GemCatalog.Find(id)),
            Name = () => GemCatalog.Name(GemCatalog.Find(id))
        };
        providers[id] = p; AltAttacks.Add(p);
    }
    /// <summary>
    /// One provider per gem id, shared by AddHand and Providers.
    /// </summary>
    static readonly Dictionary<string, AltAttacks.Provider> providers = new();

    // A cast copies what the weapon already does: it needs some of the weapon's damage types.
    static bool WeaponTyped(GemDef d) =>
        d.Takes != 0 && d.Takes != AnyType && (d.Tags & Tag.Damage) != 0 && (d.Tags & Tag.Raven) == 0;

    /// <summary>
    /// Gems that are not cast spells always run. The checks then go in this order: a gem's own
    /// predicate, movement skills, raven gems, the fixed ids below, and finally DropSpells or
    /// NewSpells.
    /// </summary>
    public static bool CanRun(Node e, GemEvent ev, Player me) {
        GemDef d = e.Def;
        if (!d.IsCastSpell) return true;
        if (d.SpellCanRun != null) return d.SpellCanRun(e, ev, me);
        if (PassiveTree.Ravens.MovementSkills.IsSpell(d.Id)) return PassiveTree.Ravens.MovementSkills.CanRun(e, ev, me);
        if (PassiveTree.Ravens.RavenGems.Is(d.Id)) return PassiveTree.Ravens.RavenSpells.CanRun(e, ev, me);
        switch (d.Id) {
            // Runeplate cannot be cast again while its timer runs.
            case "spell-steel-skin": return !SkinOn;
            case "effect-death-fire": case "effect-death-bleed":
                // A kill event carries its own corpse through DeathMaxHp; otherwise a remembered
                // corpse must lie within the gem's range of the event position.
                return ev.DeathMaxHp > 0f || Corpse(ev.Pos, d.P("range")) != null;
            case "effect-target-life": return ev.Target != null && GemRuntime.Enemy(ev.Target, me);
            // An id that none of the branches knows is allowed.
            default: return DropSpells.Is(d.Id) ? DropSpells.CanRun(e, ev, me) : !NewSpells.Is(d.Id) || NewSpells.CanRun(e, ev, me);
        }
    }

    /// <summary>
    /// Every cast ends up here: a hand cast with triggered false, or a triggered cast with its
    /// event. Base damage is computed once, and the id switch then applies it.
    /// </summary>
    public static void Run(Node e, GemEvent ev, Player me, bool triggered) {
        GemDef d = e.Def; SupportMods mods = e.Mods;
        // GemRuntime.Heart adds entries to lit and GemRuntime.Pay settles them after the effect,
        // so an early return in a case leaves Pay uncalled for that cast.
        var lit = new List<float>();
        float Ranked(string p) => GemCatalog.Value(d, p, e.Rank);
        // Counted before any dispatch, so gems with their own SpellRun or movement gems still show
        // in the printout.
        Runs++; LastRun = d.Id; LastTriggered = triggered;
        GemCast.CastWith(e, ev.Weapon ?? me?.GetCurrentWeapon(), me);
        // A gem with its own SpellRun skips Base, CastNear and Pay entirely.
        if (d.SpellRun != null) { d.SpellRun(e, ev, me); return; }
        if (PassiveTree.Ravens.MovementSkills.IsSpell(d.Id)) { PassiveTree.Ravens.MovementSkills.Run(e, ev, me); return; }
        // A living target anchors the cast at its feet; a dead or missing target falls back to the
        // event's position.
        Vector3 at = ev.Target != null && !ev.Target.IsDead() ? ev.Target.transform.position : ev.Pos;
        HitData.DamageTypes dmg = Base(e, ev.Weapon, me); LastBase = dmg;
        // Heart only touches weapon-typed casts that actually have damage; the corpse and Flesh
        // Rend cases call it themselves on their own damage.
        if (WeaponTyped(d) && dmg.GetTotalDamage() > 0f) GemRuntime.Heart(ref dmg, mods, me, lit);

        // Raven spells get the already computed damage and anchor point, then pay here and return
        // before the switch and CastNear.
        if (PassiveTree.Ravens.RavenGems.Is(d.Id)) { PassiveTree.Ravens.RavenSpells.Run(e, ev, me, triggered, dmg, at); GemRuntime.Pay(me, lit); return; }

        switch (d.Id) {
            case "spell-blade-vortex": VortexCast(e, me, dmg); break;
            case "effect-fire": {
                // The radius passes through GemCast.Radius, so area increases reach the blast, the
                // visuals and the molten ground alike.
                float r = GemCast.Radius(e, d.P("radius"));
                SpellLooks.Play(SpellLooks.Look.MagmaBurst, at + Vector3.up * 0.2f, Vector3.up, r, SpellLooks.Tone.Fire);
                foreach (Character t in GemRuntime.EnemiesNear(at, r, me)) GemHits.Deal(t, me, dmg, at, e, d.P("push"), true);
                GemHits.Ground(e, me, at, dmg);
                float burn = GemCast.Duration(e, d.P("duration"), GemCast.Scope(e));
                SpellLooks.Play(SpellLooks.Look.MagmaGround, at, Vector3.up, r, SpellLooks.Tone.Fire, null, burn);
                // The ground ticks every 0.5 s, so each tick carries half the per-second burn.
                // Example: 30 base fire at burn 0.15 deals 2.25 per tick, which is 4.5 each
                // second, before Periodic.
                HitData.DamageTypes ground = dmg; ground.Modify(Ranked("burn") * 0.5f);
                // The molten ground is a coroutine; it keeps ticking after Run returns until its
                // duration ends or the caster dies.
                SpellLooks.Runner.Go(Ground(e, me, at, r, burn, 0.5f, ground, HitData.HitType.Burning, null));
                break;
            }
            case "spell-steel-skin": SteelSkin(e, me); break;
            case "parry-heal": EirsTouch(e, me); break;
            case "spell-unbinding": Unbind(e, me); break;
            case "mirror": {
                float secs = GemCast.Duration(e, d.P("duration"), GemCast.Scope(e));
                // These two fields are all the Mantle patch needs; a later mantle cast overwrites
                // them.
                mantle = e; mantleUntil = Time.time + secs;
                Status(d.Id, secs);
                SpellLooks.Play(SpellLooks.Look.MantleUp, me.GetCenterPoint(), Vector3.up, 1f, SpellLooks.Tone.Steel, me, secs);
                // Cast into the hit that triggered it: return that hit at once.
                if (triggered && ev.HasIncoming && ev.Attacker != null && GemRuntime.Enemy(ev.Attacker, me))
                    Return(e, me, ev.Attacker, ev.Incoming);
                break;
            }
            case "ice-shards":
                // The volley visual starts at the target's centre when there is one, else just
                // above the anchor point.
                SpellLooks.Play(SpellLooks.Look.IceVolley, ev.Target != null ? ev.Target.GetCenterPoint() : at + Vector3.up, Vector3.up, 1f, SpellLooks.Tone.Frost);
                GemRuntime.Shards(e, ev, me, dmg);
                break;
            case "spell-shatter": {
                float r = GemCast.Radius(e, d.P("radius"));
                SpellLooks.Play(SpellLooks.Look.ShatterRing, at + Vector3.up * 0.3f, Vector3.up, 1f, SpellLooks.Tone.Frost);
                foreach (Character t in GemRuntime.EnemiesNear(at, r, me)) {
                    // Chill runs from 0 to 1 and scales the hit. Example: chill 0.5 on a base of
                    // 40 frost deals 20.
                    float ch = Chill(t);
                    if (ch <= 0f) continue; // nothing to break on the unchilled
                    HitData.DamageTypes part = dmg; part.Modify(ch);
                    SpellLooks.Play(SpellLooks.Look.ShatterBurst, t.GetCenterPoint(), Vector3.up, Mathf.Clamp(t.GetRadius(), 0.5f, 2f), SpellLooks.Tone.Frost);
                    GemHits.Deal(t, me, part, at, e, 0f, true);
                    // Frost ends only after the hit has landed, so the hit still meets the frozen
                    // state.
                    EndFrost(t); Shattered++;
                }
                break;
            }
            case "spell-spirit-lance": {
                // A hand cast leaves from the weapon tip; a triggered cast leaves from the body
                // centre.
                Vector3 from = triggered ? me.GetCenterPoint() : Tip(me);
                Vector3 to = ev.Target != null ? ev.Target.GetCenterPoint() : at + Vector3.up;
                Vector3 dir = to - from;
                // A hand cast ignores the target direction and follows the crosshair or look
                // direction, or the test aim when one is set.
                if (!triggered) dir = TestAim != null && !TestAim.IsDead() ? TestAim.GetCenterPoint() - from : Aim(me);
                // Guards against a zero direction, for example when the target stands at the
                // origin, which normalized would turn into a zero vector.
                if (dir.sqrMagnitude < 0.01f) dir = me.transform.forward;
                float range = BeamReach(e, d.P("range"));
                float width = BeamWidth(e, d.P("width"));
                // One set shared by the main lance and every fork, so each enemy is struck once
                // across all of them.
                var views = new HashSet<Character>();
                SpellLooks.Runner.Go(Lance(e, me, from, dir.normalized, range, d.P("speed"), width, dmg, views));
                // Forks come from link supports; with none, only the main lance flies.
                int forks = SkillReach.LinkTargets(e);
                if (forks <= 0) break;
                // Forks go to the nearest enemies off the lance's own line.
                foreach (Character other in GemRuntime.EnemiesNear(from, range, me)
                        .Where(c => {
                            // Projects each enemy onto the main line. It counts as off the line if
                            // it is behind the origin or farther from the line than its radius
                            // plus the lance width.
                            Vector3 p = c.GetCenterPoint(); float t0 = Vector3.Dot(p - from, dir.normalized);
                            // Example: width 0.8, enemy radius 0.5, 3 m to the side of the line: 3
                            // > 1.3, so it may take a fork.
                            return t0 < 0f || (from + dir.normalized * t0 - p).magnitude > c.GetRadius() + width;
                        }).OrderBy(c => Vector3.Distance(c.GetCenterPoint(), from)).Take(forks).ToList()) {
                    SpellLooks.Runner.Go(Lance(e, me, from, (other.GetCenterPoint() - from).normalized, range, d.P("speed"), width, dmg, views));
                    GemRuntime.Forked++;
                }
                break;
            }
            case "spell-mire-bloom": {
                float r = GemCast.Radius(e, d.P("radius")), secs = GemCast.Duration(e, d.P("duration"), GemCast.Scope(e));
                SpellLooks.Play(SpellLooks.Look.MirePuff, at + Vector3.up * 0.2f, Vector3.up, r, SpellLooks.Tone.Poison);
                SpellLooks.Play(SpellLooks.Look.MireSpread, at, Vector3.up, r, SpellLooks.Tone.Poison, null, secs);
                // Mire ticks once a second and re-applies tar to each enemy inside on every tick.
                SpellLooks.Runner.Go(Ground(e, me, at, r, secs, 1f, dmg, HitData.HitType.Poisoned, SEMan.s_statusEffectTared));
                break;
            }
            case "spell-wind-at-heel": Wind(e, me); break;
            // The struck or nearest enemy takes the bolt, which then chains on.
            case "storm-proc": {
                // The struck enemy takes the bolt when it is hostile; otherwise the nearest enemy
                // to the anchor within range does.
                Character src = ev.Target is { } t && GemRuntime.Enemy(t, me) ? t : GemRuntime.Nearest(at, d.P("range"), me);
                // With no enemy, the cast ends here, before CastNear and Pay.
                if (src == null) return;
                // The entry's targets value is rounded, then adjusted by chain supports through
                // GemCast.ChainTargets.
                int want = GemCast.ChainTargets(e, Mathf.RoundToInt(d.P("targets")), true);
                SpellLooks.Play(SpellLooks.Look.ZapFan, src.transform.position, Vector3.up, 1f, SpellLooks.Tone.Lightning);
                GemRuntime.Chain(src, me, dmg, want, d.P("range"), e,
                    src.GetCenterPoint() + Vector3.up * 6f); // the arc rides every mark down from overhead
                break;
            }
            case "effect-target-life": {
                Character t = ev.Target; if (t == null || !GemRuntime.Enemy(t, me)) return;
                // A share of the target's maximum health, cut for bosses. Example: 0.02 on a boss
                // with factor 0.2 gives 0.004, then times DamageMore.
                float share = Ranked("share") * (t.IsBoss() ? d.P("boss") : 1f) * mods.DamageMore;
                // Only the kinds are taken from this damage: the triggering hit when there is one,
                // else the weapon, else a single point of blunt.
                HitData.DamageTypes gis = triggered && ev.HasHit ? ev.HitDamage
                    : ev.Weapon != null ? ev.Weapon.GetDamage() : new HitData.DamageTypes { m_blunt = 1f };
                // A zero template (for example a hit with no damage) falls back to blunt so the
                // health hit still has a kind.
                if (gis.GetTotalDamage() <= 0f) gis = new HitData.DamageTypes { m_blunt = 1f };
                HitData.DamageTypes life2 = BossSigilPowers.HealthHit(t, gis, share);
                GemRuntime.Heart(ref life2, mods, me, lit);
                SpellLooks.Play(SpellLooks.Look.Lifebloom, t.GetCenterPoint(), t.GetCenterPoint() - me.GetCenterPoint(), 1f, SpellLooks.Largest(gis));
                GemHits.Deal(t, me, life2, me.GetCenterPoint(), e);
                break;
            }
            case "effect-death-bleed": {
                Vector3 pos; float mhp, left; bool boss;
                // A kill event supplies its own corpse data. Otherwise the freshest corpse in
                // range is used and removed from the list, so no other cast can reuse it.
                if (ev.DeathMaxHp > 0f) { pos = ev.Pos; mhp = ev.DeathMaxHp; left = ev.BleedLeft; boss = ev.Boss; }
                else { Dead d0 = Corpse(at, d.P("range")); if (d0 == null) return; pos = d0.Pos; mhp = d0.MaxHp; left = d0.Bleed; boss = d0.Boss; corpses.Remove(d0); }
                // Example: 500 max health times 0.04 gives 20, plus 30 remaining bleed times 0.5
                // gives 15, so 35, then times DamageMore. A boss factor of 0.25 would cut only the
                // 20.
                float amount = (mhp * Ranked("corpse") * (boss ? d.P("boss") : 1f) + left * Ranked("share")) * mods.DamageMore;
                SpellLooks.Play(SpellLooks.Look.BloodBlast, pos, Vector3.up, 1f, SpellLooks.Tone.Bleeding);
                float r = GemCast.Radius(e, d.P("radius"));
                // The burst lands 0.3 s after the blood blast visual, as slash damage through
                // Burst.
                SpellLooks.Runner.Go(Later(0.3f, () => Burst(e, me, pos, amount, r, null)));
                break;
            }
            case "effect-death-fire": {
                Vector3 pos; float mhp; bool boss;
                if (ev.DeathMaxHp > 0f) { pos = ev.Pos; mhp = ev.DeathMaxHp; boss = ev.Boss; }
                else { Dead d0 = Corpse(at, d.P("range")); if (d0 == null) return; pos = d0.Pos; mhp = d0.MaxHp; boss = d0.Boss; corpses.Remove(d0); }
                float r = GemCast.Radius(e, d.P("radius"));
                // Example: 800 max health times 0.06 gives 48 fire, or 12 from a boss at factor
                // 0.25, before DamageMore.
                HitData.DamageTypes fire = new HitData.DamageTypes { m_fire = mhp * Ranked("share") * (boss ? d.P("boss") : 1f) * mods.DamageMore };
                GemRuntime.Heart(ref fire, mods, me, lit);
                SpellLooks.Play(SpellLooks.Look.BloodBlast, pos, Vector3.up, 1f, SpellLooks.Tone.Fire);
                // Damage is dealt inside the delayed action, so enemies are gathered around the
                // corpse 0.3 s after the cast.
                SpellLooks.Runner.Go(Later(0.3f, () => { SpellLooks.Play(SpellLooks.Look.CorpseBlast, pos, Vector3.up, r, SpellLooks.Tone.Fire);
                    foreach (Character t in GemRuntime.EnemiesNear(pos, r, me)) GemHits.Deal(t, me, fire, pos, e, 0f, true); }));
                break;
            }
            case "bat-proc":
                SpellLooks.Play(SpellLooks.Look.BatCloud, me.transform.position + Vector3.up * 1.6f, Vector3.up, 1f, SpellLooks.Tone.Steel);
                // The bats' strength is passed as four times the entry's bite value.
                GemSummons.Bats(me, e, 4f * d.P("bite"));
                break;
            case "ice-on-adrenaline": {
                float r = GemCast.Radius(e, d.P("radius"));
                // The nova centres on a Frostbolt in flight within the link distance when
                // DropSpells finds one, else on the caster.
                Vector3 outFrom = DropSpells.NovaFrom(me, d.P("link")) ?? me.transform.position;
                SpellLooks.Play(SpellLooks.Look.IceSpread, outFrom + Vector3.up * 0.1f, Vector3.up, r, SpellLooks.Tone.Frost);
                foreach (Character t in GemRuntime.EnemiesNear(outFrom, r, me)) GemHits.Deal(t, me, dmg, outFrom, e, d.P("push"), true);
                GemHits.Ground(e, me, outFrom, dmg);
                break;
            }
            default:
                // Any other id goes to DropSpells or NewSpells with the same damage and anchor.
                if (DropSpells.Is(d.Id)) DropSpells.Run(e, ev, me, triggered, dmg, at);
                else if (NewSpells.Is(d.Id)) NewSpells.Run(e, ev, me, triggered, dmg, at);
                break;
        }
        // Reached by every case that breaks out of the switch; cases that return skip it.
        DropSpells.CastNear(me, d.Id, at);
        GemRuntime.Pay(me, lit);
    }

    /// <summary>
    /// Runs an action once after a delay, as a coroutine on SpellLooks.Runner.
    /// </summary>
    static IEnumerator Later(float seconds, System.Action act) { yield return new WaitForSeconds(seconds); act(); }

    // Where a lance leaves the weapon: the far end of the right hand's largest renderer, or in front of the torso.
    internal static Vector3 Tip(Player me) {
        // The right hand's transform; without it, the lance leaves from a point in front of and
        // above the torso.
        Transform tip = me.m_visEquipment?.m_rightHand;
        if (tip == null) return me.GetCenterPoint() + me.transform.forward * 0.6f + Vector3.up * 0.4f;
        // The largest non-particle renderer under the hand, judged by its bounds diagonal, is
        // taken as the held weapon.
        Renderer r = tip.GetComponentsInChildren<Renderer>().Where(x => x is not ParticleSystemRenderer)
            .OrderByDescending(x => x.bounds.size.sqrMagnitude).FirstOrDefault();
        if (r == null) return tip.position;
        Bounds b = r.bounds;
        Vector3 up = tip.up;
        // Half of the largest extent, pushed along the hand's up axis from the bounds centre,
        // approximates the far end of the weapon.
        float half = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z));
        return b.center + up * half;
    }

    // A cast goes where the local player's camera looks, otherwise along the character's look direction.
    internal static Vector3 Aim(Player me) {
        GameCamera cam = GameCamera.instance;
        // Only the local player follows the camera; any other player uses its own look direction.
        return cam != null && me == Player.m_localPlayer ? cam.transform.forward : me.GetLookDir();
    }

    // A patch of ground that hits the enemies on it every `every` seconds for `secs`, optionally adding a status.
    static IEnumerator Ground(Node e, Player me, Vector3 at, float r, float secs, float every, HitData.DamageTypes tick, HitData.HitType kind, int? status) {
        // Periodic adjusts the per-tick damage once, for the hit kind, before the loop starts.
        HitData.DamageTypes per = tick; GemCast.Periodic(ref per, e, kind);
        float end = Time.time + secs;
        // One patch per ground effect, created with the gem id and the tick interval, is passed to
        // every DealPatch call.
        var patch = GemHits.NewPatch(e.Def.Id, every);
        // The ground stops early if the caster dies or is destroyed.
        while (Time.time < end && me != null && !me.IsDead()) {
            // The wait comes first, so the first tick lands one interval after the cast: about
            // secs/every ticks, for example six over 3 s at 0.5 s.
            yield return new WaitForSeconds(every);
            foreach (Character t in GemRuntime.EnemiesNear(at, r, me)) {
                // DealPatch reports whether a tick landed, and only landed ticks are counted.
                if (GemHits.DealPatch(patch, t, me, per, kind, true)) Ticks++;
                if (status.HasValue) {
                    // The status is added on every tick to each enemy inside, whether or not the
                    // damage tick landed.
                    t.GetSEMan()?.AddStatusEffect(status.Value, true);
                    SpellLooks.Play(SpellLooks.Look.MireSlowed, t.transform.position + Vector3.up * 0.3f, Vector3.up, 1f, SpellLooks.Tone.Poison);
                }
            }
        }
    }

    /// <summary>
    /// Fallback status tips per gem; gems without one get an empty tip.
    /// </summary>
    static string Tip(string id) => id switch {
        "spell-blade-vortex" => "Steel blades orbit you, striking the enemies they cross. The number: the blades.",
        "spell-steel-skin" => L.Id("status.Spell.spell-steel-skin.tip", "Runes plate you: a share of your armour is added to your maximum rune shield. It cannot be cast again until it ends. The number: the flat rune shield it adds."),
        "mirror" => "Every hit you take or block returns a share of its damage to the attacker.",
        "spell-wind-at-heel" => "You move faster and spend less stamina running.",
        "parry-heal" => "You are being healed over time.",
        "spell-unbinding" => "The ailments it removed are kept off you.",
        _ => ""
    };
    internal static string StatusKey(string id) => "Spell." + id;
    /// <summary>
    /// A localized tip when the key exists, with the text from Tip as the fallback.
    /// </summary>
    internal static string StatusTip(GemDef d) => d == null ? "" : L.Id("status." + StatusKey(d.Id) + ".tip", Tip(d.Id));
    /// <summary>
    /// Shows a timed status icon for a catalogue gem. Unknown ids and zero or negative durations
    /// show nothing; counter is the number on the icon.
    /// </summary>
    static void Status(string id, float secs, string counter = null, string tip = null) {
        GemDef d = GemCatalog.Find(id);
        if (d == null || secs <= 0f) return;
        TimedStatus.Show(StatusKey(id), GemCatalog.Name(d), tip ?? Tip(id), GemArt.StatusKey(d), secs, false, counter);
    }
    static void Unstatus(string id) => TimedStatus.Hide(StatusKey(id));

    /// <summary>
    /// Registers once per ZRoutedRpc instance; returns early until an instance exists.
    /// </summary>
    static void RegisterStatus() {
        if (ZRoutedRpc.instance == null || statusReg == ZRoutedRpc.instance) return;
        statusReg = ZRoutedRpc.instance;
        // Ids that are not cast spells are ignored, and the sender's duration is clamped to 0–60 s
        // before it is shown.
        ZRoutedRpc.instance.Register<string, float>(StatusRpc, (sender, id, secs) => {
            if (Player.m_localPlayer == null || GemCatalog.Find(id)?.IsCastSpell != true) return;
            StatusesReceived++;
            Status(id, Mathf.Clamp(secs, 0f, 60f));
        });
    }

    /// <summary>
    /// The caster's own status shows at once. Another player receives the status through an RPC
    /// routed to the owner of that player's ZDO.
    /// </summary>
    static void SendStatus(Player p, Player me, string id, float secs) {
        if (p == null) return;
        if (p == me) { Status(id, secs); return; }
        ZNetView nv = p.m_nview;
        if (nv == null || !nv.IsValid()) return;
        // Makes sure the handler exists on this client before invoking the RPC.
        RegisterStatus();
        ZRoutedRpc.instance?.InvokeRoutedRPC(nv.GetZDO().GetOwner(), StatusRpc, id, secs);
    }

    // The vortex is the local player's alone; anyone else reads the base radius.
    internal static float VortexRadius(Character who)
        => who == Player.m_localPlayer && Time.time < vortexUntil ? vortexRadius : 1.8f;

    /// <summary>
    /// Zero once the last blade has expired, even before the ticker has cleaned up.
    /// </summary>
    public static int VortexBlades => Time.time < vortexUntil ? vortexBlades : 0;
    // The end times of the live blades: each blade expires on its own.
    static readonly List<float> bladeEnds = new();

    // Each blade above three adds `per` to a pulse's damage.
    internal static float VortexStrike(GemDef d, int blades) =>
        1f + d.P("per") * (Mathf.Max(1, blades) - 3);
    // The time between pulses; each blade above three adds `rate` to the pulse frequency.
    internal static float VortexInterval(GemDef d, int blades) =>
        d.P("every") / (1f + d.P("rate") * (Mathf.Max(1, blades) - 3));

    // Drops the blades that have run out; the vortex ends when the last of them has gone.
    static void Expire() {
        // Blades whose end time has passed are dropped.
        bladeEnds.RemoveAll(t => t <= Time.time);
        int was = vortexBlades;
        vortexBlades = bladeEnds.Count;
        // The vortex lasts until its latest blade, which is the last entry because the list is
        // sorted.
        vortexUntil = vortexBlades > 0 ? bladeEnds[bladeEnds.Count - 1] : 0f;
        // The status counter is refreshed only when the count changed and some blades remain; the
        // ticker's finally hides it when none are left.
        if (vortexBlades > 0 && vortexBlades != was && vortex != null)
            Status(vortex.Def.Id, vortexUntil - Time.time, vortexBlades.ToString());
    }

    // Each cast adds its own blades on top of those flying, each for the full duration; the oldest go beyond the limit.
    static void VortexCast(Node e, Player me, HitData.DamageTypes dmg) {
        // Example: 3 base blades plus 1 from extra pieces and 0 projectiles adds 4 blades.
        GemDef d = e.Def;
        int add = Mathf.RoundToInt(d.P("blades")) + GemCast.Pieces(e) + GemCast.Projectiles(e);
        int cap = GemCast.Limit(d, d.P("limit"));
        // The newest cast's node and damage drive every pulse from now on, including the pulses of
        // older blades.
        vortex = e; vortexDmg = dmg;
        vortexRadius = GemCast.Radius(e, d.P("radius"));
        float secs = GemCast.Duration(e, d.P("duration"), GemCast.Scope(e));
        // Expired blades are removed first, so they do not count against the cap.
        Expire();
        // At least one blade is added even when the pieces come out at zero or below.
        for (int i = 0; i < Mathf.Max(1, add); i++) bladeEnds.Add(Time.time + secs);
        bladeEnds.Sort(); // the order the blades expire in
        while (bladeEnds.Count > Mathf.Max(1, cap)) bladeEnds.RemoveAt(0);
        vortexBlades = bladeEnds.Count;
        vortexUntil = bladeEnds[bladeEnds.Count - 1];
        Status(d.Id, secs, vortexBlades.ToString());
        SpellLooks.Play(SpellLooks.Look.VortexStart, me.transform.position + Vector3.up, Vector3.up,
            vortexRadius, SpellLooks.Tone.Steel, me, secs, Vector3.zero, vortexBlades);
        SpellLooks.Play(SpellLooks.Look.VortexAdd, me.transform.position + Vector3.up + me.transform.forward * vortexRadius,
            Vector3.up, 1f, SpellLooks.Tone.Steel); // the new blades, springing out beside the ones turning
        // Only one ticker runs; later casts just feed bladeEnds and the shared fields it reads.
        if (!vortexRunning) SpellLooks.Runner.Go(VortexTick(me));
    }

    /// <summary>
    /// Pulses at the caster's current position at a rate set by the live blade count, until the
    /// blades run out, the caster dies, or the vortex node is cleared.
    /// </summary>
    static IEnumerator VortexTick(Player me) {
        vortexRunning = true;
        // Starting at 1 makes the first loop pulse at once.
        float progress = 1f; // a new vortex pulses at once, then on its own beat
        try {
            while (me != null && !me.IsDead() && Time.time < vortexUntil && vortex != null) {
                Expire();
                if (vortexBlades <= 0) break;
                Node e = vortex;
                // The overshoot past 1 is kept, so a long frame does not lose time from the beat.
                if (progress >= 1f) { progress %= 1f;
                    Vector3 center = me.transform.position;
                    // Damage is scaled by blade count. Example: 5 blades with per 0.06 gives 1.12
                    // times; 1 blade gives 0.88.
                    HitData.DamageTypes per = vortexDmg; per.Modify(VortexStrike(e.Def, vortexBlades));
                    foreach (Character t in GemRuntime.EnemiesNear(center, vortexRadius, me)) {
                        SpellLooks.Play(SpellLooks.Look.VortexHit, t.GetCenterPoint(), Vector3.up, 1f, SpellLooks.Largest(per));
                        GemHits.DealScaled(t, me, per, center, e, 0f, true, 1f, HitTag.None, true);
                        VortexHits++;
                    }
                }
                yield return null;
                // Progress advances by the frame's share of the interval, recomputed each frame.
                // Example: every 1.25, rate 0.08 and 5 blades gives 1.25 / 1.16, about 1.08 s.
                progress += Time.deltaTime / VortexInterval(e.Def, vortexBlades);
            }
        } finally {
            // The finally clears the shared vortex state however the loop ends, so the next cast
            // starts a fresh ticker from an empty list.
            vortexRunning = false; vortexUntil = 0f; bladeEnds.Clear(); vortexBlades = 0;
            Unstatus("spell-blade-vortex");
        }
    }

    /// <summary>
    /// False while no local player exists; the timer is kept for the local player only.
    /// </summary>
    public static bool SkinOn => Player.m_localPlayer != null && Time.time < skinUntil;
    // Smoke tests only: end a Runeplate early.
    internal static void TestEndSkin() {
        // Clears the timer, the status icon and the aura together, so SkinOn and the shield agree.
        skinUntil = 0f; Unstatus("spell-steel-skin");
        Player me = Player.m_localPlayer;
        if (me != null) GemAuras.Drop(me, "spell-steel-skin");
    }
    public static float LastSkin;        // the flat rune shield the last Runeplate added, for the printout
    public static float LastHeal;        // how much Eir's Touch healed the caster, for the printout
    public static int LanceChains;

    // Runeplate: a share of the armour as flat rune shield, with the gem's own rune shield increase.
    static void SteelSkin(Node e, Player me) {
        // Only the local player casts Runeplate here, and not while it is already on; any other
        // caller gets no effect.
        if (SkinOn || me != Player.m_localPlayer) return;
        GemDef d = e.Def;
        // Example: 60 body armour times a pool of 0.15 gives 9 flat rune shield. Negative products
        // clamp to 0.
        float pool = Mathf.Max(0f, me.GetBodyArmor() * GemCatalog.Value(d, "pool", e.Rank));
        float secs = GemCast.Duration(e, d.P("duration"), GemCast.Scope(e));
        // The gem's own rune shield increase is added as a separate mod within the same buff, and
        // only when it is not zero.
        float inc = GemCast.Own(e).Get(Stat.ShieldPct);
        var mods = new List<Mod> { new Mod(Stat.ShieldFlat, pool, false) };
        if (inc != 0f) mods.Add(new Mod(Stat.ShieldPct, inc, false));
        // Both mods live in one self buff under the gem id, so they end together after secs.
        GemAuras.SelfBuff(me, d.Id, secs, mods.ToArray());
        LastSkin = pool;
        skinUntil = Time.time + secs;
        Status(d.Id, secs, Mathf.RoundToInt(pool).ToString());
        SpellLooks.Play(SpellLooks.Look.SteelStart, me.GetCenterPoint(), Vector3.up, 1f, SpellLooks.Tone.Steel, me, secs);
    }

    // Full at once, then as much again over `over` (ticked), all through Character.Heal.
    static void EirsTouch(Node e, Player me) {
        // The healing fraction is the ranked heal, times 1 plus the supports' effect increase,
        // times 1 plus the healing effect increase (not below 0). Example: 0.08 × 1.2 × 1.2 gives
        // 0.1152 of maximum health.
        GemDef d = e.Def; StatSet own = GemCast.With(e);
        float r = GemCast.Radius(e, d.P("radius"));
        float frac = GemCatalog.Value(d, "heal", e.Rank) * (1f + e.Mods.EffectInc) * Mathf.Max(0f, 1f +
            (own?.Get(Stat.HealingEffectPct) ?? 0f));
        SpellLooks.Play(SpellLooks.Look.EirCast, me.transform.position + Vector3.up * 0.1f, Vector3.up, r);
        var who = Allies(me, r);
        foreach (Player p in who) {
            // The instant half of the heal; the caster's amount is kept for the printout.
            float at = p.GetMaxHealth() * frac; p.Heal(at);
            if (p == me) LastHeal = at;
            SpellLooks.Play(SpellLooks.Look.EirHit, p.GetCenterPoint(), Vector3.up, 1f, SpellLooks.Tone.None, p, d.P("over"));
        }
        // The same fraction is healed again, spread over the duration; the allies list is captured
        // now, so players who step in later gain nothing.
        SpellLooks.Runner.Go(HealOver(who, frac, d.P("over")));
        // Each healed player gets the status, its length set by the over value.
        foreach (Player p in who) SendStatus(p, me, d.Id, d.P("over"));
    }

    static IEnumerator HealOver(List<Player> who, float share, float over) {
        // One tick per second, rounded, with at least one. Example: over 4 gives 4 ticks of a
        // quarter share each.
        int ticks = Mathf.Max(1, Mathf.RoundToInt(over));
        for (int i = 0; i < ticks; i++) {
            yield return new WaitForSeconds(over / ticks);
            foreach (Player p in who)
                if (p != null && !p.IsDead()) p.Heal(p.GetMaxHealth() * share / ticks);
        }
    }

    /// <summary>
    /// The caster is always first in the list; other players join only when Auras.Allied accepts
    /// them.
    /// </summary>
    static List<Player> Allies(Player me, float r) {
        var outAs = new List<Player> { me };
        var list = new List<Character>();
        Character.GetCharactersInRange(me.transform.position, r, list);
        foreach (Character c in list)
            if (c is Player p && p != me && Auras.Allied(me, p)) outAs.Add(p);
        return outAs;
    }

    // Another player's Unbinding reaches this client as this RPC.
    const string CleanseRpc = "PT_SpellCleanse";
    /// <summary>
    /// The ZRoutedRpc instance the cleanse handler was registered on, handled the same way as
    /// statusReg.
    /// </summary>
    static ZRoutedRpc cleanseReg;

    static void RegisterCleanse() {
        if (ZRoutedRpc.instance == null || cleanseReg == ZRoutedRpc.instance) return;
        cleanseReg = ZRoutedRpc.instance;
        // The receiver cleanses its own local player for the caster's immunity duration.
        ZRoutedRpc.instance.Register<float>(CleanseRpc, (sender, secs) => {
            Player me = Player.m_localPlayer;
            if (me != null) CleanseSelf(me, secs);
        });
    }

    /// <summary>
    /// The caster cleanses directly; every other ally gets the RPC with the duration computed here,
    /// so all of them are kept clear for the caster's time.
    /// </summary>
    static void Unbind(Node e, Player me) {
        GemDef d = e.Def;
        float r = GemCast.Radius(e, d.P("radius"));
        float secs = GemCast.Duration(e, d.P("immune"), GemCast.Scope(e));
        SpellLooks.Play(SpellLooks.Look.UnbindRing, me.transform.position + Vector3.up * 0.1f, Vector3.up, r, SpellLooks.Tone.Spirit);
        foreach (Player p in Allies(me, r)) {
            if (p == me) { CleanseSelf(me, secs); continue; }
            ZNetView nv = p.m_nview;
            if (nv == null || !nv.IsValid()) continue;
            RegisterCleanse();
            ZRoutedRpc.instance?.InvokeRoutedRPC(nv.GetZDO().GetOwner(), CleanseRpc, secs);
        }
    }

    // Unbinding: removes each listed ailment and keeps it off for `secs`, and closes an open wound.
    static void CleanseSelf(Player me, float secs) {
        SEMan sem = me.GetSEMan(); if (sem == null) return;
        // A snapshot of the tally, so the sound plays only when this call removed something.
        int was = Cleansed;
        foreach (var a in ailments)
            if (sem.HaveStatusEffect(a.code)) {
                int code = a.code;
                // The removal is queued through StatusQueue instead of being done here; the code
                // is captured in a local so the delegate removes the right ailment.
                StatusQueue.Later(() => sem.RemoveStatusEffect(code, true));
                // The immunity starts from now, even though the removal is queued; a repeat
                // cleanse extends it.
                immune[code] = Time.time + secs; Cleansed++;
                SpellLooks.Play(SpellLooks.Look.UnbindPuff, me.GetCenterPoint() + Vector3.up * 0.4f, Vector3.up, 1f, a.tone);
            }
        // The wound that still runs is a bleed too.
        if (Combat.WoundLeft(me) > 0f) {
            Combat.CloseWound(me); Cleansed++;
            SpellLooks.Play(SpellLooks.Look.UnbindPuff, me.GetCenterPoint() + Vector3.up * 0.4f, Vector3.up, 1f, SpellLooks.Tone.Bleeding);
        }
        // One sound per cleanse, not one per ailment.
        if (Cleansed > was) SpellLooks.Play(SpellLooks.Look.UnbindSound, me.GetCenterPoint(), Vector3.up, 1f, SpellLooks.Tone.None);
        // Refreshes the icon even when nothing new was removed, so immunity from an earlier
        // cleanse still shows.
        ImmuneStatus();
    }

    // Shows which ailments are kept off, until the last of them runs out.
    static void ImmuneStatus() {
        // The icon lasts until the latest immunity ends and lists the name of each ailment still
        // kept off.
        float ends = 0f;
        var kept = new List<string>();
        foreach (var a in ailments)
            if (immune.TryGetValue(a.code, out float t0) && t0 > Time.time) {
                ends = Mathf.Max(ends, t0);
                StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(a.code) : null;
                // Localized names when both databases exist; otherwise the raw name, or "?" when
                // the status is unknown.
                kept.Add(se != null && Localization.instance != null ? Localization.instance.Localize(se.m_name) : se?.m_name ?? "?");
            }
        if (kept.Count == 0) return;
        string tip = string.Format(L.Id("spell.unbinding.kept", "Kept off you: {0}."), string.Join(", ", kept));
        Status("spell-unbinding", ends - Time.time, kept.Count.ToString(), tip);
        // Retip also puts the new tip on the entry that is already shown.
        TimedStatus.Retip(StatusKey("spell-unbinding"), tip);
    }

    // Barbed Mantle: every hit you take or block is returned to the attacker, at the gem's share.
    public static bool MantleOn => Time.time < mantleUntil && mantle != null;
    /// <summary>
    /// When the next return against each attacker is allowed.
    /// </summary>
    static readonly Dictionary<Character, float> mantleNext = new();
    /// <summary>
    /// Returns a share of an incoming hit as the same kinds. Called from the Mantle patch for live
    /// hits, and from Run for the hit that triggered the cast.
    /// </summary>
    static void Return(Node e, Player me, Character attacker, HitData.DamageTypes incoming) {
        if (attacker == null || me == null || !GemRuntime.Enemy(attacker, me)) return;
        // At most one return per attacker every 0.1 s.
        float beat; if (mantleNext.TryGetValue(attacker, out beat) && Time.time < beat) return;
        // Example: two hits from the same attacker 0.05 s apart return only the first.
        mantleNext[attacker] = Time.time + 0.1f;
        // Example: an incoming 50 slash with share 0.4 and more 1 returns 20 slash.
        HitData.DamageTypes final = incoming; final.Modify(GemCatalog.Value(e.Def, "share", e.Rank) * e.Mods.DamageMore);
        if (final.GetTotalDamage() <= 0f) return;
        SpellLooks.Tone tone = SpellLooks.Largest(final);
        SpellLooks.Play(SpellLooks.Look.MantleReturn, me.GetCenterPoint(), Vector3.up, 1f, tone, null, 0f, attacker.GetCenterPoint());
        // No push on the return.
        GemHits.Deal(attacker, me, final, me.GetCenterPoint(), e, 0f, false); Returned++;
    }

    // A beam's reach grows with Link Range, its width with the root of Link Aim Area.
    public static float BeamReach(Node e, float basis) =>
        basis * Mathf.Max(0.1f, 1f + (SkillReach.Rows(e)?.Get(Stat.LinkRangePct, SkillReach.Scope(e)) ?? 0f));
    /// <summary>
    /// Width grows with the square root of the area increase. Example: +44% aim area gives 1.2
    /// times the width. Both factors are floored at 0.1.
    /// </summary>
    public static float BeamWidth(Node e, float basis) =>
        basis * Mathf.Sqrt(Mathf.Max(0.1f, 1f + (SkillReach.Rows(e)?.Get(Stat.LinkAimAreaPct, SkillReach.Scope(e)) ?? 0f)));

    // The lance flies to its range or the first solid, striking every enemy in its line in order of distance,
    // each as the lance reaches it; it chains on from the last enemy it struck.
    static IEnumerator Lance(Node e, Player me, Vector3 from, Vector3 dir, float range, float speed, float width,
        HitData.DamageTypes dmg, HashSet<Character> views = null) {
        // Without an obstacle the lance runs its full range.
        Vector3 to = from + dir * range;
        // The first solid shortens the lance, and enemies beyond it are not struck.
        if (Physics.Raycast(from, dir, out RaycastHit terrain, range, RecallThrow.Solids, QueryTriggerInteraction.Ignore)) to = terrain.point;
        float reach = Vector3.Distance(from, to);
        SpellLooks.Play(SpellLooks.Look.LanceFire, from, dir, 1f, SpellLooks.Tone.Spirit);
        SpellLooks.Play(SpellLooks.Look.Streak, from, dir, 1.8f, SpellLooks.Tone.Spirit, null, 0f, to, speed);
        var line = new List<(Character c, float along)>();
        // The query sphere is centred on the segment's midpoint with half its length plus a
        // margin, so it covers the whole line.
        foreach (Character t in GemRuntime.EnemiesNear((from + to) * 0.5f, reach * 0.5f + 1.5f, me)) {
            // along is the distance down the line at which the enemy's centre lies.
            Vector3 p = t.GetCenterPoint(); float along = Vector3.Dot(p - from, dir);
            // Enemies behind the origin or more than 0.5 m past the end are left out.
            if (along < 0f || along > reach + 0.5f) continue;
            // The perpendicular distance must be within the enemy's radius plus the lance width.
            if ((from + dir * along - p).magnitude > t.GetRadius() + width) continue;
            line.Add((t, along));
        }
        // Sorted by distance along the line, so hits land in flight order.
        line.Sort((a, b) => a.along.CompareTo(b.along));

        float t0 = Time.time; Character last = null; var struck = new List<Character>();
        foreach (var (c, along) in line) {
            // The wait until the lance reaches this enemy, counted from the start; speed is
            // floored at 1. Example: 9 m at 45 m/s waits 0.2 s.
            float wait = along / Mathf.Max(1f, speed) - (Time.time - t0);
            if (wait > 0f) yield return new WaitForSeconds(wait);
            if (me == null || c == null || c.IsDead()) continue;
            // Add fails for an enemy already struck by this lance or a sibling fork.
            if (views != null && !views.Add(c)) continue;
            SpellLooks.Play(SpellLooks.Look.LanceThread, c.GetCenterPoint(), dir, 1f, SpellLooks.Tone.Spirit);
            GemHits.Deal(c, me, dmg, from, e); LanceHits++; last = c; struck.Add(c);
            // The stagger is chosen by undead faction or by a "Ghost" or "Wraith" prefix on the
            // object name.
            if (c.m_faction == Character.Faction.Undead || c.name.StartsWith("Ghost", System.StringComparison.Ordinal) ||
                    c.name.StartsWith("Wraith", System.StringComparison.Ordinal)) {
                c.Stagger(dir);
                SpellLooks.Play(SpellLooks.Look.LanceStagger, c.GetCenterPoint(), dir, 1f, SpellLooks.Tone.Spirit);
            }
        }
        // The chain starts from the last enemy struck and excludes the shared set when one exists,
        // else this lance's own hits.
        if (last != null && me != null) LanceChains += GemRuntime.ChainOn(last, me, dmg, e, views ?? (ICollection<Character>)struck, 8f);
    }

    // An echo of a hit, flown as a shaft from the caster to the target.
    internal static void EchoStrike(Player me, Character t, HitData.DamageTypes hit, SupportMods mods) {
        // Dead targets and empty hits send no shaft.
        if (me == null || t == null || t.IsDead() || hit.GetTotalDamage() <= 0f) return;
        Vector3 origin = me.GetCenterPoint() + Vector3.up * 0.4f;
        SpellLooks.Runner.Go(EchoShaft(me, origin, t, hit, mods));
    }

    static IEnumerator EchoShaft(Player me, Vector3 origin, Character t, HitData.DamageTypes hit, SupportMods mods) {
        // The impact point is fixed at launch; the shaft flies at 60 m/s, so the delay is distance
        // / 60.
        Vector3 at = t.GetCenterPoint();
        SpellLooks.Tone tone = SpellLooks.Largest(hit);
        SpellLooks.Play(SpellLooks.Look.Streak, origin, at - origin, 1.2f, tone, null, 0f, at, 60f);
        yield return new WaitForSeconds(Vector3.Distance(origin, at) / 60f);
        // The target may die or vanish during the flight; then nothing is dealt.
        if (me == null || t == null || t.IsDead()) yield break;
        SpellLooks.Play(SpellLooks.Look.ShaftHit, t.GetCenterPoint(), Vector3.up, 1f, tone);
        // DealCopy takes the hit as given, with the supports passed in.
        GemHits.DealCopy(t, me, hit, origin, mods); ShaftHits++;
    }

    // How chilled an enemy is, from 0 to 1; a frozen one counts fully.
    public static float Chill(Character c) {
        if (c == null) return 0f;
        // The chill gauge level, which the status check below can raise.
        float level = AilmentGauges.Level(c, AilmentGauges.Kind.Chill);
        SEMan sem = c.GetSEMan();
        // A frozen enemy counts as fully chilled, whatever its gauge says.
        if (sem != null && sem.HaveStatusEffect(SEMan.s_statusEffectFrost)) level = Mathf.Max(level, 1f);
        return Mathf.Clamp01(level);
    }

    static void EndFrost(Character c) {
        SEMan sem = c?.GetSEMan();
        // Only the owner of the character's network view removes the frost.
        if (sem == null || c.m_nview == null || !c.m_nview.IsOwner()) return;
        StatusQueue.Later(() => sem.RemoveStatusEffect(SEMan.s_statusEffectFrost, true));
    }

    static void Burst(Node e, Player me, Vector3 at, float amount, float r, Character skip) {
        // A zero or negative amount deals nothing and is not counted.
        if (amount <= 0f) return;
        // Blood bursts land as slash damage.
        HitData.DamageTypes blood = new HitData.DamageTypes { m_slash = amount };
        SpellLooks.Play(SpellLooks.Look.BloodBurst, at, Vector3.up, r, SpellLooks.Tone.Bleeding);
        foreach (Character t in GemRuntime.EnemiesNear(at, r, me))
            if (t != skip) GemHits.Deal(t, me, blood, at, e, 0f, true);
        Bursts++;
    }

    // The freshest corpse within range; corpses older than 30 s are forgotten.
    static Dead Corpse(Vector3 near, float range) {
        // Corpses older than 30 s are forgotten before the search.
        corpses.RemoveAll(x => Time.time - x.At > 30f);
        // Within range, the newest death wins.
        return corpses.Where(x => (x.Pos - near).sqrMagnitude <= range * range).OrderByDescending(x => x.At).FirstOrDefault();
    }

    /// <summary>
    /// Up to n of the freshest corpses in range; stale ones are pruned even when n is zero.
    /// </summary>
    internal static List<Dead> CorpsesNear(Vector3 near, float range, int n) {
        corpses.RemoveAll(x => Time.time - x.At > 30f);
        if (n <= 0) return new List<Dead>();
        return corpses.Where(x => (x.Pos - near).sqrMagnitude <= range * range).OrderByDescending(x => x.At).Take(n).ToList();
    }

    /// <summary>
    /// Removes a corpse once another spell has used it, so it cannot be used twice.
    /// </summary>
    internal static void Consume(Dead d) => corpses.Remove(d);

    internal static void Noted(Vector3 pos, float hp, bool boss, float bleed = 0f, int pecked = 0) {
        corpses.Add(new Dead { Pos = pos, MaxHp = hp, At = Time.time, Boss = boss, Bleed = bleed, Pecked = pecked });
        // The list is in death order, so the oldest corpse goes first past 32.
        if (corpses.Count > 32) corpses.RemoveAt(0);
    }

    // Wind at Heel: faster movement and cheaper running for the caster and the allies around.
    static void Wind(Node e, Player me) {
        GemDef d = e.Def;
        float r = GemCast.Radius(e, d.P("radius"));
        float secs = GemCast.Duration(e, d.P("duration"), GemCast.Scope(e));
        // Speed is the ranked value plus any MoveSpeedPct mods among the gem's own mods.
        float speed = GemCatalog.Value(d, "speed", e.Rank) + d.Own.Where(x => x.Key == Stat.MoveSpeedPct).Sum(x => x.Value);
        var mods = new[] {
            new Mod(Stat.MoveSpeedPct, speed, false) { Form = Form.Inc },
            new Mod(Stat.CostPct, -GemCatalog.Value(d, "stamina", e.Rank), false) { Form = Form.Inc, Overs = new[] { Subject.Run } }
        };
        // BuffFor applies the mods around the caster with the same radius and duration used for
        // the visuals.
        GemAuras.BuffFor(me, e, r, secs, mods);
        Status(d.Id, secs);
        // Each ally gets the wind visual, tied to that player for the duration.
        foreach (Player p in Allies(me, r))
            SpellLooks.Play(SpellLooks.Look.Wind, p.transform.position + Vector3.up * 0.1f, Vector3.up, 1f, SpellLooks.Tone.Wind, p, secs);
    }

    // A caster's whole damage as the first type the cast takes.
    static HitData.DamageTypes AsType(float total, HitData.DamageType takes) {
        // Puts the whole total into the first type that matches, in this order: poison, fire,
        // frost, lightning, spirit, pierce and slash split in half, pierce, slash, then blunt.
        // Example: Spirit|Pierce gives all spirit.
        HitData.DamageTypes dmg = new HitData.DamageTypes();
        if ((takes & Poison) != 0) dmg.m_poison = total;
        else if ((takes & Fire) != 0) dmg.m_fire = total;
        else if ((takes & Frost) != 0) dmg.m_frost = total;
        else if ((takes & Lightning) != 0) dmg.m_lightning = total;
        else if ((takes & Spirit) != 0) dmg.m_spirit = total;
        else if ((takes & Pierce) != 0 && (takes & Slash) != 0) { dmg.m_pierce = total * 0.5f; dmg.m_slash = total * 0.5f; }
        else if ((takes & Pierce) != 0) dmg.m_pierce = total;
        else if ((takes & Slash) != 0) dmg.m_slash = total;
        else dmg.m_blunt = total;
        return dmg;
    }

    // A cast that needs nothing of the weapon: any weapon or bare hands cast it.
    public static bool AnyWeapon(GemDef d) => d != null && d.IsCastSpell && d.Replaces == 0 && d.Takes == 0 &&
        (d.Id == "granted-lesser-blood-swarm" || (d.Tags & DamageKinds) == 0);

    /// <summary>
    /// Decides whether a gem can be cast by hand with this item. The checks run in this order:
    /// replacing gems never, any-weapon gems with any weapon kind, casters always, then the tool
    /// list and the weapon's types.
    /// </summary>
    public static bool MayCast(GemDef d, ItemDrop.ItemData it) {
        if (d == null || !d.IsCastSpell || it?.m_shared == null) return false;
        // Gems that replace something are never cast by hand.
        if (d.Replaces != 0) return false;
        // Any real weapon kind qualifies; only None fails.
        if (AnyWeapon(d)) return WeaponAffixes.For(it, false).Kind != WeaponKind.None;
        if (Caster(it)) return true;
        if (!Tool(d, it)) return false;
        // A listed tool must also deal some of the taken types when the gem is weapon-typed.
        return !WeaponTyped(d) || HasTypes(it, d.Takes);
    }

    static bool Tool(GemDef d, ItemDrop.ItemData it) {
        // An explicit listing for this item and gem wins before the subject checks.
        if (GemWeapons.Listed(it, d.Id)) return true;
        Subjects chips = GemWeapons.SkillChips(it);
        bool torch = WeaponAffixes.IsTorch(it);
        foreach (Subject s in d.CastWith)
            if (s != Subject.None && (chips.Fits(s) || s == Subject.Torch && torch)) return true;
        return false;
    }

    /// <summary>
    /// The null-safe public form of HasTypes.
    /// </summary>
    public static bool HasTypesOf(ItemDrop.ItemData it, HitData.DamageType takes) => it?.m_shared != null && HasTypes(it, takes);

    static bool HasTypes(ItemDrop.ItemData it, HitData.DamageType takes) {
        // Tamed-only weapons never count as having types.
        if (it.m_shared.m_tamedOnly) return false;
        HitData.DamageTypes dmg = it.GetDamage();
        StaffSpells.Keep(ref dmg, takes);
        // True when any damage of the taken types remains after filtering.
        return dmg.GetTotalDamage() > 0f;
    }

    // The first hand gem the weapon may cast.
    public static Node HandFor(ItemDrop.ItemData it) {
        // The first hand gem in scheme order that this weapon may cast and that no skill button
        // has displaced.
        Scheme s = GemPlayer.Scheme;
        if (s == null || it == null) return null;
        foreach (Node c in s.Hands) if (MayCast(c.Def, it) && !SkillButtons.Displaced(c)) return c;
        return null;
    }

    // How a spell's own card words the thing that casts it.
    public static string ToolWords(GemDef d) {
        // Staff-only spells name the casters alone.
        if (StaffSpells.Of(d) != null) return L.Id("gem.prop.cast-casters", "any staff or sceptre");
        // Gems that replace something use the requirement wording of GemWeapons, or the any-weapon
        // text when it is empty.
        if (d.Replaces != 0) { string w = GemWeapons.RequiresWord(d); return w.Length > 0 ? w : L.Id("gem.prop.cast-any", "any weapon or bare hands"); }
        if (AnyWeapon(d)) return L.Id("gem.prop.cast-any", "any weapon or bare hands");
        // Casters are always listed first; sceptres are skipped below because that first entry
        // already names them.
        var words = new List<string> { L.Id("gem.prop.cast-casters", "any staff or sceptre") };
        foreach (Subject s in d.CastWith) if (s != Subject.Scepters && toolWords.TryGetValue(s, out string w))
            words.Add(L.Id("gem.prop.cast-" + s.ToString().ToLowerInvariant(), w));
        // Custom weapon kinds that inherit the listed skills are named as well.
        foreach (string name in CustomKinds.SkillHeirNames(d.CastWith)) words.Add(name);
        return string.Join(", ", words);
    }

    /// <summary>
    /// Default English words for each weapon kind, used as fallbacks for the localized keys.
    /// </summary>
    static readonly Dictionary<Subject, string> toolWords = new() {
        { Subject.Knives, "knives" }, { Subject.Swords, "swords" },
        { Subject.Clubs, "clubs and sledges" }, { Subject.Scepters, "scepters" }, { Subject.Bows, "bows" },
        { Subject.Crossbows, "crossbows" }, { Subject.Spears, "spears" }, { Subject.Axes, "axes" },
        { Subject.Torch, "torches" }, { Subject.Polearms, "polearms" }, { Subject.Pickaxes, "pickaxes" }, { Subject.Fists, "fists" }
    };

    // Whether the weapon's secondary attack is already taken by something other than a hand cast.
    static bool Taken(ItemDrop.ItemData it, StatSet s) {
        // A staff's secondary is always free for the hand cast.
        if (Staff(it)) return false;
        // A bow's secondary is taken while Sky Volley is working.
        if (it.m_shared.m_attack != null && it.m_shared.m_attack.m_bowDraw && GemGrants.Working(Stat.SkyVolley)) return true;
        if (ThrownWeapons.Throws(it, s)) return true;
        Player me = Player.m_localPlayer;
        if (me != null && me.GetCurrentWeapon() == it && ShieldOps.BashShield(me) != null) return true;
        // Another provider holds the secondary, ignoring the spell hand providers themselves.
        return AltAttacks.Taken(it, s, p => p.Id != null && p.Id.StartsWith("spell-hand:", StringComparison.Ordinal));
    }

    /// <summary>
    /// The provider applies only when this gem is the weapon's hand gem and the secondary is free.
    /// </summary>
    public static bool CastsBy(ItemDrop.ItemData it, string id, StatSet s) => HandFor(it)?.Def.Id == id && !Taken(it, s);

    // A hand provider for every spell gem.
    internal static IEnumerable<AltAttacks.Provider> Providers() => Ids.Concat(PassiveTree.Ravens.RavenGems.SpellIds).Concat(new[] { "granted-lesser-blood-swarm" })
        .Select(id => providers.TryGetValue(id, out var p) ? p : providers[id] = new AltAttacks.Provider {
            Id = "spell-hand:" + id, Applies = (it, s) => CastsBy(it, id, s), Make = (it, own) => Hand(it, GemCatalog.Find(id)), AnimSpeed = id == "spell-blade-vortex" ? _ => 0.85f : null,
            Name = () => GemCatalog.Name(GemCatalog.Find(id))
        });

    /// <summary>
    /// Returns null for a missing item, shared data or gem.
    /// </summary>
    internal static Attack HandAttack(ItemDrop.ItemData it, GemDef d) =>
        it?.m_shared == null || d == null ? null : Hand(it, d);

    /// <summary>
    /// Hand casts are recognised by the "spell-hand:" prefix on their provider's id.
    /// </summary>
    public static bool IsHand(Attack a) {
        AltAttacks.Provider p = AltAttacks.MadeBy(a);
        return p != null && p.Id != null && p.Id.StartsWith("spell-hand:", StringComparison.Ordinal);
    }
    // A cast of any kind: a gem's own hand strike, or another provider that marks itself a spell.
    public static bool IsCast(Attack a) {
        // Also covers providers flagged as spells that are not gem hands; the HandCast patch gives
        // those a stamina check only.
        AltAttacks.Provider p = AltAttacks.MadeBy(a);
        return p != null && (p.Spell || (p.Id != null && p.Id.StartsWith("spell-hand:", StringComparison.Ordinal)));
    }

    // A cast's stamina: the weapon's own swing (or the unarmed one) times the cast's stamina share.
    internal static float CastStamina(ItemDrop.ItemData it, GemDef d) {
        // Gets the stamina from the weapon's swing, or the unarmed swing, times the cast's stamina
        // share.
        if (it?.m_shared == null || d == null) return 0f;
        StaminaPrice price = d.Stamina;
        // A gem with its own stamina price, an explicit no-price, or a "stamina" parameter pays no
        // swing stamina here.
        if (price != null && (price.None || price.Own != null) || d.Params.Exists(kv => kv.Key == "stamina")) return 0f;
        Attack primary = AltAttacks.OwnPrimary(it.m_shared) ?? it.m_shared.m_attack;
        // Staves that use a melee swing are priced by that swing.
        Attack swing = StaffMelee.UsesSwing(it) ? StaffMelee.Swing(it, primary) ?? primary : primary;
        float stamina = swing != null ? Mathf.Max(0f, swing.m_attackStamina) : 0f;
        // A weapon whose swing costs nothing is priced by the unarmed swing instead.
        if (stamina <= 0f) stamina = UnarmedStamina();
        // Example: a 12 stamina swing with a 0.5 share costs 6.
        return stamina * CastStaminaShare(d);
    }

    internal static float UnarmedStamina() {
        // Always the local player's unarmed weapon; zero when there is no local player.
        ItemDrop unarmed = Player.m_localPlayer != null ? Player.m_localPlayer.m_unarmedWeapon : null;
        Attack a = unarmed?.m_itemData?.m_shared == null ? null
            : AltAttacks.OwnPrimary(unarmed.m_itemData.m_shared) ?? unarmed.m_itemData.m_shared.m_attack;
        return a == null ? 0f : Mathf.Max(0f, a.m_attackStamina);
    }

    internal static float CastStaminaShare(GemDef d) {
        // The global share is floored at 0.
        float share = Mathf.Max(0f, Tunables.Of(StaminaShareKnob));
        string s = d?.Stamina?.Share;
        if (s == null) return share;
        // A gem may name a share key: its own parameter of that name wins, otherwise a tunable of
        // that name; either multiplies the global share.
        return share * (d.Params.Exists(kv => kv.Key == s) ? d.P(s) : Tunables.Of(s));
    }

    // The stamina this very swing would cost, as the game itself reckons it.
    internal static float StaminaNow(Player p, ItemDrop.ItemData w, Attack proto) {
        // Zero for a missing player, weapon or prototype, or a prototype that costs nothing.
        if (p == null || w?.m_shared == null || proto == null || proto.m_attackStamina <= 0f) return 0f;
        // A clone is priced, so setting its character and weapon leaves the prototype untouched.
        Attack a = proto.Clone();
        a.m_character = p;
        a.m_weapon = w;
        // The clone is marked as made by the prototype's provider, so any stamina reckoning that
        // depends on the provider sees it as the cast.
        AltAttacks.MarkMade(a, AltAttacks.MadeBy(proto));
        // Any failure in the game's stamina reckoning prices the swing at zero.
        try { return Mathf.Max(0f, a.GetAttackStamina()); }
        catch (Exception) { return 0f; }
    }

    // The clips a hand may name are the triggers the local player's animator actually has.
    static HashSet<string> clips;
    /// <summary>
    /// Caches the animator's trigger parameter names on first use.
    /// </summary>
    static bool Clip(string name) {
        if (string.IsNullOrEmpty(name)) return false;
        if (clips == null) {
            Animator animator = Player.m_localPlayer != null ? Player.m_localPlayer.m_animator : null;
            if (animator == null) return false; // not in a world yet: the spawn hook clears this
            clips = new HashSet<string>(animator.parameters
                .Where(x => x.type == AnimatorControllerParameterType.Trigger).Select(x => x.name));
        }
        return clips.Contains(name);
    }
    // The name a clip is fired under on this weapon, or null when the controller has neither.
    static string Trigger(string name) => Clip(name) ? name : Clip(name + "0") ? name + "0" : null;
    /// <summary>
    /// The clip used by every non-staff hand cast and by gems that raise rather than throw.
    /// </summary>
    internal const string RaiseClip = "staff_summon";

    // For the tests' aim only: a cast aims here instead of the crosshair.
    internal static Character TestAim;

    /// <summary>
    /// The primary attack animation of the item's prefab, unless that attack loops.
    /// </summary>
    static string PrefabClip(ItemDrop.ItemData it) {
        GameObject prefab = it?.m_dropPrefab != null && ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(it.m_dropPrefab.name) : null;
        Attack a = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
        return a is { m_loopingAttack: false } ? a.m_attackAnimation : null;
    }

    // The hand cast's attack: a staff throws the gem's clip (or its own), anything else the raise clip, without effects.
    static Attack Hand(ItemDrop.ItemData it, GemDef d) {
        // A fresh cast attack from AltAttacks; every field set below changes only this copy.
        Attack a = AltAttacks.Cast(it.m_shared, 0f);
        // Non-staff weapons always raise; staves try the gem's clip, then the prefab's own, then
        // the raise clip. Trigger also accepts a "0"-suffixed variant for each.
        string trigger = !Staff(it) ? Trigger(RaiseClip)
            : Trigger(d?.Clip) ?? Trigger(PrefabClip(it)) ?? Trigger(RaiseClip);
        // When no candidate exists on the animator, the animation AltAttacks.Cast chose stays.
        if (trigger != null) a.m_attackAnimation = trigger;
        // One plain swing: no chains, random variants, draw, reload, loop or item use.
        a.m_attackChainLevels = 0;
        a.m_attackRandomAnimations = 0;
        // Stamina is set by CastStamina, which makes the game charge the cast's own price.
        a.m_attackStamina = CastStamina(it, d);
        a.m_bowDraw = false;
        a.m_requiresReload = false;
        a.m_loopingAttack = false;
        a.m_consumeItem = false;
        // Non-staff casts get empty start and trigger effects; staves keep theirs.
        if (!Staff(it)) {
            a.m_startEffect = new EffectList();
            a.m_triggerEffect = new EffectList();
        }
        return a;
    }

    // Why a hand cast cannot go now, or null with the event it would run on.
    public static string WhyNot(Player p, out GemEvent ev) {
        // ev stays null on every refusal.
        ev = null;
        ItemDrop.ItemData weapon = p != null ? p.GetCurrentWeapon() : null;
        Node e = HandFor(weapon);
        if (e == null || p == null) return L.Id("gem.spell.none", "No spell is cast by hand");
        GemDef d = e.Def;
        // A non-caster weapon with none of the gem's damage types is refused before range and
        // targets are looked at.
        if (WeaponTyped(d) && !Caster(weapon) && Base(e, weapon, p).GetTotalDamage() <= 0f)
            return string.Format(L.Id("gem.spell.no-types-weapon", "This weapon has none of {0}'s damage types"), GemCatalog.Name(d));
        // Gems without their own range use the shared staff range tunable.
        float range = Has(d, "range") ? d.P("range") : Tunables.Of("gem.staff.range");
        // Link gems reach farther with Link Range, as their beams do.
        if ((d.Tags & Tag.Link) != 0) range = BeamReach(e, range);
        Character target = TestAim != null && !TestAim.IsDead() ? TestAim : StaffCurse.Aimed(p);
        // An aimed target farther than the range, or 30 m if that is larger, is dropped.
        if (target != null && Vector3.Distance(target.transform.position, p.transform.position) > Mathf.Max(range, 30f)) target = null;
        // The aimed point is always computed; casts without a target use it as the event position.
        Vector3 point = Point(p, range);
        if (d.Id == "granted-lesser-blood-swarm") {
            string no = FirstSwarm.WhyNot(p);
            if (no != null) return no;
        }
        if (d.Id == "spell-steel-skin" && SkinOn) return L.Id("gem.spell.steel-skin-on", "Runeplate is still on");
        if (d.Id == "effect-target-life" && target == null) return L.Id("gem.staff.no-target", "No enemy in sight");
        if (PassiveTree.Ravens.RavenGems.Is(d.Id)) {
            string no = PassiveTree.Ravens.RavenSpells.WhyNot(e, p, ref target);
            if (no != null) return no;
        }
        // Eikthyr's Spark without an aimed target takes the nearest enemy within 30° of the aim
        // and 20 m.
        if (d.Id == "storm-proc" && target == null) target = Cone(p, 20f, 30f);
        if (d.Id == "storm-proc" && target == null) return L.Id("gem.staff.no-target", "No enemy in sight");
        // Corpse casts need a remembered corpse within range of the aimed point; kill events do
        // not exist for hand casts.
        if ((d.Id == "effect-death-fire" || d.Id == "effect-death-bleed") && Corpse(point, d.P("range")) == null)
            return L.Id("gem.spell.no-corpse", "No corpse near the aim");
        if (DropSpells.Is(d.Id)) {
            string no = DropSpells.WhyNot(e, p, ref target);
            if (no != null) return no;
        }
        if (NewSpells.Is(d.Id)) {
            string no = NewSpells.WhyNot(e, p, point);
            if (no != null) return no;
        }
        // Only checked here; the HandCastRun patch pays when the throw triggers.
        float eitr = GemCost.Eitr(e, weapon, false);
        if (eitr > 0f && !p.HaveEitr(eitr)) return L.Id("gem.spell.no-eitr", "Not enough eitr");
        // The event sits at the target's feet when there is a target, else at the aimed point.
        ev = new GemEvent { Kind = TriggerEvent.None, Target = target, Pos = target != null ? target.transform.position : point, Weapon = weapon, Action = 0 };
        return null;
    }

    // The aimed point: the first solid along the aim within range, otherwise the ground below its end.
    static Vector3 Point(Player p, float range) {
        // Aims from the camera when there is one, else from the eyes.
        GameCamera cam = GameCamera.instance;
        Vector3 from = cam != null ? cam.transform.position : p.GetEyePoint();
        Vector3 dir = Aim(p);
        // The camera's distance to the eyes is added, so the range still counts roughly from the
        // player.
        float far = range + (cam != null ? Vector3.Distance(cam.transform.position, p.GetEyePoint()) : 0f);
        // The first solid along the aim is the point.
        if (Physics.Raycast(from, dir, out RaycastHit hit, far, RecallThrow.Solids, QueryTriggerInteraction.Ignore)) return hit.point;
        Vector3 end = from + dir * far;
        // With nothing hit, the point drops to the ground found below the end of the aim line.
        return new Vector3(end.x, Floor.GroundY(end, 2f, 40f), end.z);
    }

    internal static Character ConeTarget(Player p, float range, float degrees) => Cone(p, range, degrees);

    // The nearest enemy within `degrees` of the aim.
    static Character Cone(Player p, float range, float degrees) {
        // Angles are measured from the eye point; the nearest enemy inside the cone wins.
        Vector3 aim = Aim(p);
        Character best = null;
        float bestSqr = float.MaxValue;
        foreach (Character c in GemRuntime.EnemiesNear(p.transform.position, range, p)) {
            Vector3 to = c.GetCenterPoint() - p.GetEyePoint();
            if (Vector3.Angle(aim, to) > degrees || to.sqrMagnitude >= bestSqr) continue;
            bestSqr = to.sqrMagnitude;
            best = c;
        }
        return best;
    }

    // Tests only: cast the hand gem at once, without the swing.
    internal static bool TestCast(Player p) {
        // Goes through the same WhyNot and eitr payment as a real hand cast, without the
        // animation.
        Node e = HandFor(p?.GetCurrentWeapon());
        if (e == null) return false;
        if (WhyNot(p, out GemEvent ev) != null) return false;
        float cost = GemCost.Eitr(e, p.GetCurrentWeapon(), false);
        if (cost > 0f) p.UseEitr(cost);
        HandCasts++;
        Run(e, ev, p, false);
        return true;
    }

    /// <summary>
    /// A remembered death: position, maximum health, Time.time of death, remaining bleed, boss flag
    /// and the Pecked charges noted by Fallen.
    /// </summary>
    internal sealed class Dead {
        public Vector3 Pos;
        public float MaxHp;
        public float At;
        public float Bleed;
        public bool Boss;
        public int Pecked;
    }

    // A removed ailment that comes back while it is kept off is removed again.
    [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
    static class Immune {
        /// <summary>
        /// Only on the local player: a status added while its immunity runs is queued for removal
        /// again.
        /// </summary>
        static void Postfix(SEMan __instance, int nameHash, StatusEffect __result) {
            if (__result == null || __instance?.m_character != Player.m_localPlayer ||
                !immune.TryGetValue(nameHash, out float until) || Time.time >= until) return;
            SEMan sem = __instance;
            StatusQueue.Later(() => sem.RemoveStatusEffect(nameHash, true));
        }
    }

    // Barbed Mantle's returns for the hits the local player takes.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class Mantle {
        /// <summary>
        /// Returns each hit the local player takes while the mantle is on.
        /// </summary>
        static void Prefix(Character __instance, HitData hit) {
            try {
                Player me = Player.m_localPlayer;
                // Skipped while GemHits.Ours is set.
                if (__instance != me || !MantleOn || hit == null || GemHits.Ours) return;
                // Only enemy and player hits are returned.
                if (hit.m_hitType != HitData.HitType.EnemyHit && hit.m_hitType != HitData.HitType.PlayerHit) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null) return;
                Return(mantle, me, attacker, hit.m_damage);
            } catch (Exception e) { Guard.Report("spell: barbed mantle", e); }
        }
    }

    // Notes every fallen creature for the corpse spells.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class Fallen {
        /// <summary>
        /// Player and tamed deaths are not noted; the rest are noted when death begins.
        /// </summary>
        static void Prefix(Character __instance) {
            try {
                if (__instance != null && !__instance.IsPlayer() && !__instance.IsTamed())
                    Noted(__instance.GetCenterPoint(), __instance.GetMaxHealth(), __instance.IsBoss(),
                        Combat.BleedLeft(__instance), PassiveTree.Ravens.RavenPool.Peck.Charges(__instance));
            } catch (Exception e) { Guard.Report("spell: corpses", e); }
        }
    }

    // Refuses a cast that cannot go or cannot pay its stamina before its swing starts.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    static class HandCast {
        /// <summary>
        /// Checks a hand cast before its swing begins, and prices every spell swing's stamina.
        /// </summary>
        static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result, bool __runOriginal) {
            // Another prefix already cancelled the original; this one does nothing more.
            if (!__runOriginal) return false;
            // Other characters, and presses made during an attack, pass through untouched.
            if (__instance == null || __instance != Player.m_localPlayer || __instance.InAttack()) return true;
            ItemDrop.ItemData w = __instance.GetCurrentWeapon();
            Attack proto = secondaryAttack ? w?.m_shared?.m_secondaryAttack : w?.m_shared?.m_attack;
            // Only a secondary press on a hand provider gets the full WhyNot check; other spell
            // attacks get the stamina check alone.
            bool cast = secondaryAttack && SpellGems.IsHand(proto);
            if (!cast && !SpellGems.IsCast(proto)) return true; // an ordinary swing
            Player me = (Player)__instance;
            GemEvent ev = null;
            string no = cast ? SpellGems.WhyNot(me, out ev) : null;
            if (no == null) {
                float cost = SpellGems.StaminaNow(me, w, proto);
                if (cost > 0f && !me.HaveStamina(cost + 0.1f)) {      // attackStamina plus the 0.1 in Humanoid.UseStamina's own check
                    no = L.Id("gem.spell.no-stamina", "Not enough stamina");
                    Hud.instance?.StaminaBarEmptyFlash();
                    SpellGems.NoStamina++;
                }
            }
            // A refusal shows the reason, makes StartAttack return false, and skips the original.
            if (no != null) { me.Message(MessageHud.MessageType.Center, no);
                SpellGems.Refused++; __result = false; return false; }
            // The event is kept for the trigger, and starting lets HaveAmmo pass during this
            // StartAttack.
            if (cast) { SpellGems.pending = ev; SpellGems.starting = true; }
            return true;
        }
        /// <summary>
        /// The finalizer runs even if the original throws, so starting never stays set.
        /// </summary>
        static void Finalizer() => SpellGems.starting = false;
    }

    [HarmonyPatch(typeof(Attack), "HaveAmmo")]
    static class NoAmmoNeeded {
        /// <summary>
        /// While the cast's swing starts, the ammo check always passes.
        /// </summary>
        static bool Prefix(ref bool __result) {
            if (!SpellGems.starting) return true;     // only a cast whose own swing is starting right now
            __result = true; return false;
        }
    }

    // A hand cast never spends ammo.
    [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
    static class NoAmmoUsed {
        /// <summary>
        /// Hand cast attacks report ammo as used without taking any item.
        /// </summary>
        static bool Prefix(Attack __instance, out ItemDrop.ItemData ammoItem, ref bool __result) {
            ammoItem = null;
            if (!SpellGems.IsHand(__instance)) return true;
            __result = true; return false;
        }
    }

    // On a bow, the secondary press starts the hand cast itself.
    [HarmonyPatch(typeof(Player), nameof(Player.PlayerAttackInput))]
    static class BowPress {
        /// <summary>
        /// On a bow, the secondary press starts the hand cast directly, unless an attack is already
        /// running.
        /// </summary>
        static void Postfix(Player __instance) {
            try {
                if (__instance != Player.m_localPlayer || !__instance.m_secondaryAttack) return;
                ItemDrop.ItemData w = __instance.GetCurrentWeapon();
                if (w?.m_shared?.m_attack is not { m_bowDraw: true }) return;
                if (!SpellGems.IsHand(w.m_shared.m_secondaryAttack)) return;
                if (!__instance.InAttack()) __instance.StartAttack(null, true);
            } catch (Exception e) { Guard.Report("spell: bow press", e); }
        }
    }

    // Runs the hand cast's spell when its throw triggers, paying its eitr.
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    static class HandCastRun {
        /// <summary>
        /// Runs the spell when the hand cast's throw triggers.
        /// </summary>
        static void Postfix(Attack __instance) {
            try {
                if (__instance?.m_character == null || __instance.m_character != Player.m_localPlayer) return;
                SpellGems.TriggersSeen++;
                // Recorded for every local trigger, not only for hand casts.
                SpellGems.LastTriggerAnim = __instance.m_attackAnimation + (SpellGems.IsHand(__instance) ? "/hand" : "");
                if (!SpellGems.IsHand(__instance)) return;
                // The same Attack can trigger more than once; the weak table lets it run the spell
                // only the first time.
                if (SpellGems.fired.TryGetValue(__instance, out _)) return; // one hand throw, one spell
                SpellGems.fired.Add(__instance, null);
                Player me = (Player)__instance.m_character;
                Node e = SpellGems.HandFor(__instance.m_weapon ?? me.GetCurrentWeapon());
                // pending is cleared here on every hand trigger, even when no gem is found.
                GemEvent ev = SpellGems.pending; SpellGems.pending = null;
                if (e == null) return;
                // Without a stored event, WhyNot is asked again; a refusal at this point ends
                // quietly.
                if (ev == null && SpellGems.WhyNot(me, out ev) != null) return;
                // Eitr is taken only now; if the player is short, the swing has already happened
                // but no spell runs.
                float cost = GemCost.Eitr(e, __instance.m_weapon ?? me.GetCurrentWeapon(), false);
                if (cost > 0f) {
                    if (!me.HaveEitr(cost)) { me.Message(MessageHud.MessageType.Center, L.Id("gem.spell.no-eitr", "Not enough eitr")); return; }
                    me.UseEitr(cost);
                }
                SpellGems.HandCasts++; SpellGems.Run(e, ev, me, false);
            } catch (Exception e) { Guard.Report("spell: hand cast", e); }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    static class SpellGemReset {
        /// <summary>
        /// Clears every piece of shared state, so a new session starts with no timers, corpses,
        /// immunities or registrations.
        /// </summary>
        static void Prefix() {
            SpellGems.pending = null; SpellGems.mantle = null; SpellGems.mantleUntil = 0f; SpellGems.vortex = null;
            SpellGems.vortexUntil = 0f; SpellGems.bladeEnds.Clear();
            SpellGems.skinUntil = 0f; SpellGems.immune.Clear();
            SpellGems.corpses.Clear(); SpellGems.cleanseReg = null; SpellGems.statusReg = null;
            SpellGems.clips = null;
        }
    }

    // On the local player's spawn: register the RPCs and re-read the animator's clips.
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class SpellClipRefresh {
        /// <summary>
        /// Registers both RPCs on the current ZRoutedRpc and forgets the cached clips, so they are
        /// read from the new animator.
        /// </summary>
        static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) { SpellGems.RegisterCleanse(); SpellGems.RegisterStatus(); SpellGems.clips = null; } }
    }
}
}
