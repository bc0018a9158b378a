/*
 * Defines nine melee technique gems and hooks their attack providers into the alternate-attack
 * registry each time ObjectDB wakes. It also provides the shared math their swings rely on:
 * weapon-kind tests, stat scopes, area, range and duration multipliers, extra counts, single
 * blows, cone searches and contact points. A Harmony prefix and finalizer pair wraps the local
 * player's melee triggers, putting the finisher tag on the hit context only for the last level of
 * an attack chain and restoring the previous context afterwards. A console kit hands out weapons
 * and gems, places two gems on the board, sets session stat rows, spawns dummies and equips the
 * chosen weapon from a coroutine.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems;

/// <summary>The melee gems of file A: Crossing Cuts, Flurry of Steel and Steel Splinters on
/// the sword, Fan of Knives, Blade Dash and Viper Fang on the knife, Cleave and Haul on the axe,
/// Rage Whirl on the axes. Also the shared helpers their swings use: scopes, multipliers,
/// blows and cone searches.</summary>
public static class MeleeSkillsA
{
    private const Tag Melee = Tag.Damage | Tag.Hit | Tag.Ailment | Tag.Physical;

    /// <summary>
    /// Every gem built here has the Technique role and takes over the given action slot; an
    /// explicit null for the own rows becomes an empty array.
    /// </summary>
    private static GemDef Tech(string id, string name, ActionSlot slot, string weapons, Tag tags, Subject[] chips, string glyph, float weaponDamage, string text, params Mod[] own)
    {
        return new GemDef
        {
            Id = id,
            Name = name,
            Role = Role.Technique,
            Replaces = slot,
            Weapons = weapons,
            Tags = tags,
            Chips = chips,
            Glyph = glyph,
            Text = text,
            WeaponDamage = weaponDamage,
            Own = own ?? [],
        };
    }

    /// <summary>
    /// The three builders differ only in Form; when no subjects are given, Overs is stored as null
    /// rather than as an empty array.
    /// </summary>
    private static Mod Inc(Stat s, float v, params Subject[] over) => new(s, v) { Form = Form.Inc, Overs = over.Length > 0 ? over : null };
    private static Mod More(Stat s, float v, params Subject[] over) => new(s, v) { Form = Form.More, Overs = over.Length > 0 ? over : null };
    private static Mod Flat(Stat s, float v, params Subject[] over) => new(s, v) { Form = Form.Flat, Overs = over.Length > 0 ? over : null };

    /// <summary>A gem whose eligibility is not its slot's alone: the places it applies, same
    /// shape as a set's own predicate (the other gems of that slot keep the catalogue's list).</summary>
    private static GemDef On(GemDef d, System.Func<ItemDrop.ItemData, bool> fits)
    {
        // The installed predicate ignores its first argument and checks only the item; the same
        // definition object is changed and returned, so it can wrap a Tech call inline.
        d.TechApplies = (p, it) => fits(it);
        return d;
    }

    /// <summary>The gems themselves, start to finish: what this file enables and the catalogue joins.</summary>
    internal static IEnumerable<GemDef> OwnGems()
    {
        // Each gem's trailing mods are its own rows. Here a 0.3 increase to ailment build-up
        // applies only under the Bleeding subject, while WeaponDamage 0.7 is the share of weapon
        // damage the technique uses.
        yield return Tech("tech-crossing-cuts", "Crossing Cuts", ActionSlot.AltAttack, "Swords",
            Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Physical, [Subject.Swords], "v2:weapon-swords", 0.7f,
            "Two crossing cuts: one arc, then a second one mirrored, in a {cuts.angle}° cone {cuts.range} m in front of you - an X hanging in the air. An enemy caught in both arcs is hit twice. The cuts are area hits.",
            Inc(Stat.AilmentBuildPct, 0.3f, Subject.Bleeding));
        yield return Tech("tech-flurry-of-steel", "Flurry of Steel", ActionSlot.Attack, "Swords",
            Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Physical | Tag.Channeling, [Subject.Swords, Subject.PrimaryAttack], "v2:weapon-swords", 0.35f,
            "While held, you slash in place at ×{flurry.speed} attack speed and ×{flurry.move} movement speed; every slash adds a stage, up to {flurry.stages}. Let go to release one wide cut of {flurry.release-angle}° and {flurry.release-range} m that deals a slash's damage once per stage. Stages fade {flurry.decay} s after the last slash. The slashes are <link=\"channeling\">channelled</link>.",
            Flat(Stat.Limit, 1));
        // Splinters fit an item listed for this gem by id, or any item whose kind is Swords and
        // whose type is OneHandedWeapon.
        yield return On(Tech("tech-steel-splinters", "Steel Splinters", ActionSlot.AltAttack, "One-handed swords",
            Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Ailment | Tag.Physical, [Subject.Swords, Subject.Projectile], "v2:weapon-swords", 0.4f,
            "A thrust that sends {splinters.count} steel splinters from the blade's point in a fan of ±{splinters.fan}°: steel projectiles flying {splinters.speed} m/s where you aim, nearly straight over {splinters.range} m, then falling to the ground. A splinter that hits an impaled enemy consumes one <link=\"impale\">impale</link> and deals {splinters.impale-bonus} more damage.",
            Flat(Stat.ExtraProjectiles, 1), Inc(Stat.AilmentBuildPct, 0.3f, Subject.Impale)),
            it => GemWeapons.Listed(it, "tech-steel-splinters") || (Kind(it, WeaponKind.Swords) && OneHanded(it)));
        // OwnEtherealVolley is chained onto the built definition, so this gem yields whatever that
        // call returns.
        yield return Tech("tech-fan-of-knives", "Fan of Knives", ActionSlot.AltAttack, "Knives",
            Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Ailment | Tag.Physical | Tag.Ethereal, [Subject.Knives, Subject.Projectile], "v2:weapon-knives", 1f,
            "Flicks a fan of {fanknives.count} knives, {fanknives.fan}° wide, where you aim: the knife never leaves your hand. The first is a full copy of it, the rest are <link=\"ethereal\">ethereal</link>; they fly {fanknives.speed} m/s nearly straight over {fanknives.range} m, then fall to the ground. Paired knives fan too.",
            Flat(Stat.ExtraProjectiles, 2), Inc(Stat.CritChance, 0.25f)).OwnEtherealVolley();
        yield return Tech("tech-blade-dash", "Blade Dash", ActionSlot.AltAttack, "Knives",
            Tag.Damage | Tag.Hit | Tag.Ailment | Tag.Physical | Tag.Movement, [Subject.Knives], "v2:weapon-knives", 0.8f,
            "Dashes {bladedash.range} m where you aim in {bladedash.seconds} s, passing through enemies: every enemy on the way is struck once. A wall stops the dash.",
            Inc(Stat.RangePct, 0.33f), Inc(Stat.CritChance, 0.5f, Subject.VsSneak));
        // The More row is scoped to two subjects, ComboFinisher and Poisoning, and the Inc row to
        // Poisoning alone.
        yield return Tech("tech-viper-fang", "Viper Fang", ActionSlot.Attack, "Knives",
            Tag.Damage | Tag.Hit | Tag.Ailment | Tag.Physical | Tag.Poison, [Subject.Knives, Subject.PrimaryAttack], "v2:weapon-knives", 0.75f,
            "The knife keeps its three stabs, but the third one is the fang: it plays heavier (×{viper.finisher-pace} pace) and injects venom - far more poison build-up on that stab (the rows below). Every stab deals less damage.",
            More(Stat.AilmentBuildPct, 1.5f, Subject.ComboFinisher, Subject.Poisoning), Inc(Stat.AilmentDurationPct, 0.3f, Subject.Poisoning));
        // Cleave does not use a generic weapon test; its eligibility comes from Cleave.Fits.
        yield return On(Tech("tech-cleave", "Cleave", ActionSlot.Attack, "One-handed axes, paired axes and swords",
            Tag.Damage | Tag.Hit | Tag.Area | Tag.Ailment | Tag.Physical, [Subject.Axes, Subject.Swords, Subject.PrimaryAttack], "v2:weapon-axes", 1f,
            "A cleave: the swing's arc widens to {cleave.angle}° and reaches {cleave.reach} m farther, every enemy in it struck; the swing plays heavier (×{cleave.pace} pace). The cleaves are area hits.",
            Inc(Stat.AreaPct, 0.2f)), Cleave.Fits);
        yield return Tech("tech-haul", "Haul", ActionSlot.AltAttack, "Axes",
            Tag.Damage | Tag.Hit | Tag.Ailment | Tag.Knockback | Tag.Physical, [Subject.Axes], "v2:weapon-axes", 0.7f,
            "Throws a hook at the enemy under your aim within {haul.range} m: it bites, and the enemy is dragged to {haul.stop} m in front of you, arriving staggered. Bosses are struck but never moved.",
            Inc(Stat.RangePct, 0.4f));
        // Rage Whirl's eligibility likewise comes from RageWhirl.Fits.
        yield return On(Tech("tech-rage-whirl", "Rage Whirl", ActionSlot.AltAttack, "Paired and two-handed axes",
            Tag.Damage | Tag.Hit | Tag.Area | Tag.Duration | Tag.Ailment | Tag.Physical, [Subject.Axes], "v2:weapon-axes", 0.4f,
            "Spends all your <link=\"rage\">rage</link> in a spin and leaves a vortex on the spot for {whirl.seconds} s: every {whirl.tick} s it strikes every enemy within {whirl.radius} m (+{whirl.per-rage} m per rage spent), each strike for the attack's damage plus {whirl.damage-per-rage} of the weapon's damage per rage spent. Without rage it is a plain vortex. Its strikes are area hits.",
            Inc(Stat.EffectDurationPct, 0.3f)), RageWhirl.Fits);
    }

    /// <summary>The attack provider for a gem: it applies while the gem is on, the item fits
    /// and the item has the attack the gem replaces.</summary>
    internal static AltAttacks.Provider Provider(string gemId, bool primary, System.Func<ItemDrop.ItemData, bool> fits, System.Func<ItemDrop.ItemData, Attack, Attack> make, System.Func<Attack, float> anim = null) => new()
    {
        Id = "skill:" + gemId,
        Primary = primary,
        Melee = false,
        GemId = gemId,
        AnimSpeed = anim,
        Applies = (it, _) => GemTechniques.On(gemId) && it?.m_shared != null && fits(it) && (primary ? AltAttacks.OwnPrimary(it.m_shared) : AltAttacks.Own(it.m_shared)) != null,
        Make = make,
        Name = () => GemCatalog.Name(GemCatalog.Find(gemId)),
    };

    /// <summary>
    /// Holds the same provider instances for the life of the process; Join fills it once.
    /// </summary>
    private static readonly List<AltAttacks.Provider> providers = [];

    /// <summary>
    /// ObjectDB.Awake can run more than once per session. The list is built only on the first run,
    /// but every run passes all of its entries to AltAttacks.Add again.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class Join
    {
        /// <summary>
        /// Low priority makes this postfix run after postfixes of normal priority on the same
        /// method.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix()
        {
            // Filling the list only when it is empty keeps later Awakes from adding duplicate
            // entries to it.
            if (providers.Count == 0)
            {
                providers.AddRange([CrossingCuts.Provider, FlurryOfSteel.Provider, SkillVolleys.SplintersProvider, SkillVolleys.FanProvider, BladeDash.Provider, ViperFang.Provider, Cleave.Provider, Haul.Provider, RageWhirl.Provider]);
            }

            foreach (var p in providers)
            {
                AltAttacks.Add(p);
            }
        }
    }

    /// <summary>The weapon kind an item counts as.</summary>
    internal static WeaponKind KindOf(ItemDrop.ItemData it) => it?.m_shared != null ? WeaponAffixes.For(it).Kind : WeaponKind.None;
    /// <summary>
    /// Only the OneHandedWeapon item type counts; a missing item or missing shared data gives
    /// false.
    /// </summary>
    internal static bool OneHanded(ItemDrop.ItemData it) => it?.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
    /// <summary>
    /// Paired status comes from the stat groups of the item's affix record, not from its item type.
    /// </summary>
    internal static bool Paired(ItemDrop.ItemData it) => it?.m_shared != null && (WeaponAffixes.StatGroups(WeaponAffixes.For(it)) & WeaponGroup.Paired) != 0;

    /// <summary>A two-handed weapon that is not a paired one.</summary>
    internal static bool TwoHanded(ItemDrop.ItemData it) => it?.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon && !Paired(it);
    /// <summary>
    /// KindOf returns None for an item without shared data, so the type check is reached only after
    /// the kind has matched. A TwoHandedWeaponLeft item never counts as any kind.
    /// </summary>
    internal static bool Kind(ItemDrop.ItemData it, WeaponKind kind) => KindOf(it) == kind && it.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

    /// <summary>The holder's skill table, if there is one to ask.</summary>
    private static StatSet S => Progress.Current?.Stats;

    /// <summary>What a swing's own rows say, for the table that swing is using.</summary>
    internal static Subjects Scope(Attack a, bool alt, HitTag tags, bool projectile = false) => HitContext.Of(WeaponAffixes.For(a), HitSource.Attack, alt, projectile, false, tags);

    /// <summary>The same, from a held item: its attack state has no swing behind it.</summary>
    internal static Subjects Scope(ItemDrop.ItemData it, bool alt, HitTag tags) => HitContext.Of(WeaponAffixes.For(it), HitSource.Attack, alt, false, false, tags);

    /// <summary>The area multiplier for a swing, leaving out what the swing's blast scope
    /// already counts; 1 without a skill table or when the gem does not spread.</summary>
    internal static float ExtraArea(Attack a, bool alt, HitTag tags)
    {
        // Both the skill table and the gem's spread flag are required; otherwise the multiplier is
        // 1.
        var st = S;
        if (st == null || !SkillReach.Spreads(SkillReach.Of(a)))
        {
            return 1f;
        }
        var more = Scope(a, alt, tags);
        // Subjects that the blast swing scope already covers are removed here, so area rows it
        // counts are not applied twice. The slam flag is taken from the hit tags.
        var rest = HitContext.Except(more, Blasts.SwingScope(WeaponAffixes.For(a), alt, (tags & HitTag.Slam) != 0));
        // Increases add up and multipliers compound, with a floor of 0.1. For example, +0.2
        // increased and ×1.5 more gives 1.2 × 1.5 = 1.8, while −1.5 increased gives a negative
        // value that is raised to 0.1.
        return Mathf.Max(0.1f, (1f + st.Get(Stat.AreaPct, rest)) * st.MulOf(Stat.AreaPct, rest));
    }

    /// <summary>The range multiplier for a swing's own reach.</summary>
    internal static float Range(Attack a, bool alt, HitTag tags = HitTag.None)
    {
        // Works like ExtraArea but excludes no scope and has no spread gate; it returns 1 only
        // when there is no skill table.
        var st = S;
        if (st == null)
        {
            return 1f;
        }
        var more = Scope(a, alt, tags);
        return Mathf.Max(0.1f, (1f + st.Get(Stat.RangePct, more)) * st.MulOf(Stat.RangePct, more));
    }

    /// <summary>The duration multiplier for a lasting gem: the swing's scope plus the gem's chips.</summary>
    internal static float Duration(Attack a, bool alt, HitTag tags)
    {
        var st = S;
        // Only gems flagged as lasting get a duration multiplier.
        var d = SkillReach.Of(a);
        if (st == null || !SkillReach.Lasts(d))
        {
            return 1f;
        }
        var more = Scope(a, alt, tags);
        // Adding the gem's chips lets duration rows scoped to its subjects count, such as Axes for
        // Rage Whirl.
        foreach (var s in d.Chips)
        {
            more.Add(s);
        }
        // Uses the same increased-times-more formula with a 0.1 floor as the area and range
        // multipliers.
        return Mathf.Max(0.1f, (1f + st.Get(Stat.EffectDurationPct, more)) * st.MulOf(Stat.EffectDurationPct, more));
    }

    /// <summary>The extra count a stat gives this swing, leaving out the scopes already covered.</summary>
    internal static int ExtraCount(Stat stat, Attack a, bool alt, HitTag tags, params Subjects[] covered) => ExtraCount(stat, a, alt, tags, false, covered);

    /// <summary>
    /// Sums the stat over the swing's scope minus every covered scope, then turns the sum into a
    /// whole count through Discrete.Count. It returns 0 when there is no skill table.
    /// </summary>
    internal static int ExtraCount(Stat stat, Attack a, bool alt, HitTag tags, bool projectile, params Subjects[] covered)
    {
        var st = S;
        return st == null ? 0 : Discrete.Count(st.Get(stat, HitContext.Except(Scope(a, alt, tags, projectile), covered)));
    }

    /// <summary>One blow of a named attack: builds the hit, plays the weapon's hit effect if
    /// asked, then delivers it.</summary>
    internal static HitData Blow(Attack a, Character victim, Vector3 point, Vector3 dir, float factor, HitTag tags, bool effect = true)
    {
        // The hit is built before any effect plays, so the effect and the delivery use the same
        // point and factor.
        var hit = HitBuilder.Make(a, victim, point, dir, factor, tags);
        // The effect is skipped when asked, or when the weapon or its hit effect is missing; it is
        // spawned unparented at the point and owned by the attacker.
        if (effect && a.m_weapon?.m_shared?.m_hitEffect != null)
        {
            a.m_weapon.m_shared.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, a.m_character.GetZDOID());
        }

        // Delivery happens last. The built hit is returned so the caller can read it afterwards.
        HitBuilder.Deliver(victim, hit, tags);
        return hit;
    }

    /// <summary>The hostile characters inside a forward cone on the ground plane, within the
    /// reach and height, nearest first.</summary>
    internal static List<Character> InCone(Character me, Vector3 forward, float reach, float angle, float height = 2.5f)
    {
        // Each call gets a fresh result list, while candidates are gathered in the shared near
        // buffer. That buffer is cleared on every call and overwritten by any nested call.
        var hit = new List<Character>();
        near.Clear();
        // The search radius is 1.5 m past the reach, so a large body whose centre lies beyond
        // reach can still be gathered and then tested by its edge.
        AreaReach.InRange(me.transform.position, reach + 1.5f, near);
        forward.y = 0f;
        // When the look direction is almost vertical, flattening leaves almost nothing, so the
        // body's facing is used instead.
        if (forward.sqrMagnitude < 0.0001f)
        {
            forward = me.transform.forward;
        }
        forward.Normalize();
        foreach (var c in near)
        {
            if (!HitBuilder.Hostile(me, c))
            {
                continue;
            }

            var to = c.transform.position - me.transform.position;
            var dy = Mathf.Abs(to.y);
            to.y = 0f;
            // Horizontal distance minus body radius must be within reach, and vertical offset
            // within height, which defaults to 2.5 m.
            if (to.magnitude - c.GetRadius() > reach || dy > height)
            {
                continue;
            }

            // The half-angle is widened by the target's angular half-width, with distance floored
            // at 0.3 m and the result clamped to 0–25°. Example: radius 0.5 m at 2 m adds
            // atan(0.25) ≈ 14°, so a 90° cone accepts up to about 59°. A target standing on the
            // holder skips the angle test.
            if (to.sqrMagnitude > 0.0001f && Vector3.Angle(forward, to) > angle * 0.5f + Mathf.Clamp(Mathf.Atan2(c.GetRadius(), Mathf.Max(0.3f, to.magnitude)) * Mathf.Rad2Deg, 0f, 25f))
            {
                continue;
            }

            hit.Add(c);
        }

        // Sorting by full 3D centre distance, height included, puts the nearest target first.
        hit.Sort((x, y) => ((x.transform.position - me.transform.position).sqrMagnitude).CompareTo((y.transform.position - me.transform.position).sqrMagnitude));
        return hit;
    }

    /// <summary>The point on a target facing the holder: its centre moved towards the holder
    /// by its radius, at most 0.6 m.</summary>
    internal static Vector3 Contact(Character me, Character c)
    {
        // The direction is flattened to the ground, so the contact point keeps the target's centre
        // height.
        var along = c.GetCenterPoint() - me.GetCenterPoint();
        along.y = 0f;
        // The shift is the body radius capped at 0.6 m; a radius of 1.0 moves the point 0.6 m. If
        // the two centres stack, the holder's facing gives the direction.
        return c.GetCenterPoint() - (along.sqrMagnitude > 0.0001f ? along.normalized : me.transform.forward) * Mathf.Min(c.GetRadius(), 0.6f);
    }

    /// <summary>The holder's chest height above its position.</summary>
    internal static Vector3 Chest(Character me) => me.transform.position + Vector3.up * 1.15f;

    /// <summary>
    /// This is the aim direction on the ground plane, falling back to the body's facing when
    /// looking straight up or down.
    /// </summary>
    internal static Vector3 Forward(Character me)
    {
        var f = me.GetLookDir();
        f.y = 0f;
        return f.sqrMagnitude > 0.0001f ? f.normalized : me.transform.forward;
    }

    /// <summary>
    /// A scratch buffer shared by every InCone call; it is not safe to use from two calls at once.
    /// </summary>
    private static readonly List<Character> near = [];
}

/// <summary>The last level of an attack chain: while the local player's melee swing
/// triggers on it, the finisher tag is pushed on the hit context.</summary>
public static class ChainFinisher
{
    /// <summary>
    /// Levels are counted from zero, so with three chain levels only index 2 is last. An attack
    /// with a single level never counts.
    /// </summary>
    public static bool IsLast(Attack a) => a != null && a.m_attackChainLevels > 1 && a.m_currentAttackCainLevel == a.m_attackChainLevels - 1;

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    private static class Swing
    {
        /// <summary>
        /// High priority runs this prefix before prefixes of normal priority, so the tag is already
        /// set while they run.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Attack __instance, out HitTag __state)
        {
            // The context from before is saved on every call, whether or not the tag is pushed, so
            // the finalizer can always restore it.
            __state = HitContext.Current;
            if (__instance.m_character == Player.m_localPlayer && ChainFinisher.IsLast(__instance) && CombatCategories.For(__instance) == CombatCategory.Melee)
            {
                HitContext.Push(HitTag.Finisher);
            }
        }

        /// <summary>
        /// A finalizer runs even when the trigger throws, so a pushed finisher tag cannot remain
        /// after the swing.
        /// </summary>
        private static void Finalizer(HitTag __state) => HitContext.Pop(__state);
    }
}

/// <summary>The melee gems' kit: the weapon in hand with its two skills socketed, the other
/// weapons and gems in the bag, a ring of dummies and session stat rows.</summary>
public static class MeleeSkillsKit
{
    /// <summary>
    /// Maps each kit key to a weapon prefab name and the two gems placed on the board for it.
    /// </summary>
    private static readonly Dictionary<string, (string Weapon, string[] Gems)> sets = new()
    {
        ["sword"] = ("SwordIron", ["tech-crossing-cuts", "tech-flurry-of-steel"]),
        ["knife"] = ("KnifeCopper", ["tech-fan-of-knives", "tech-viper-fang"]),
        ["axe"] = ("AxeIron", ["tech-cleave", "tech-haul"]),
        ["axes"] = ("Battleaxe", ["tech-cleave", "tech-rage-whirl"]),
    };

    public static string Run(Player p, string[] args)
    {
        // Without a player or item database, nothing can be created.
        if (p == null || ObjectDB.instance == null)
        {
            return "no character";
        }

        // A missing or unknown argument falls back to the sword set.
        var key = args is { Length: > 0 } && sets.ContainsKey(args[0]) ? args[0] : "sword";
        var set = sets[key];
        var kept = new List<string>();
        // All four weapons are given for every key; each result line is added to the report.
        foreach (var w in new[] { "SwordIron", "KnifeCopper", "AxeIron", "Battleaxe" })
        {
            kept.Add(KitTools.Item(p, w));
        }

        // Only these gems are placed on the board; the rest of the nine are only put in the bag.
        var head = new HashSet<string>(set.Gems);
        foreach (var id in new[] { "tech-crossing-cuts", "tech-flurry-of-steel", "tech-steel-splinters", "tech-fan-of-knives", "tech-blade-dash", "tech-viper-fang", "tech-cleave", "tech-haul", "tech-rage-whirl" })
        {
            var def = GemCatalog.Find(id);
            if (def == null)
            {
                kept.Add("no gem " + id);
                continue;
            }

            var gem = new GemInstance { Def = def, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 };
            var it = GemItems.ItemOf(gem);
            // A gem that cannot become an item, or does not fit in the bag, is reported and
            // skipped.
            if (it == null || !DevKits.Put(p, it))
            {
                kept.Add(GemCatalog.Name(def) + ": no room in the bag");
                continue;
            }

            // The current weapon's skills go on the board; the rest stay for the other weapon.
            if (head.Contains(id))
            {
                // QuickPlace returns null on success, otherwise a reason that is shown to the
                // player.
                var why = GemPlayer.QuickPlace(it);
                kept.Add(GemCatalog.Name(def) + (why == null ? " put on the board" : " stays in the bag: " + why));
            }
        }

        // The previous session rows are cleared first, so running the kit again replaces them
        // instead of stacking.
        Progress.DevAffixes.Clear();
        Progress.DevAffixes.Add(new Mod(Stat.MaxStaminaFlat, 150f));
        Progress.DevAffixes.Add(new Mod(Stat.MaxEitrFlat, 100f));
        if (key == "axes")
        {
            Progress.DevAffixes.Add(new Mod(Stat.RageGain, 2f));
        }

        // Signals that the session rows changed after the whole batch is added.
        Progress.DevAffixesChanged();
        kept.Add("this session: +150 maximum stamina, +100 maximum eitr" + (key == "axes" ? ", rage (gained when hit; 25 given now)" : ""));

        // Equipping runs as a coroutine on the player because the new items may not be usable at
        // once.
        p.StartCoroutine(Ready(p, set.Weapon, key == "axes"));
        // Dummies from an earlier run are removed before new ones are placed.
        Dummy.Clear();
        for (var i = 0; i < 5; i++)
        {
            // Radius alternates between 3 and 5.5 m while the angle steps from −60° to 60° in 30°
            // steps. For example, i = 1 gives 5.5 m at −30° and i = 2 gives 3 m at 0°.
            kept.Add(Dummy.SpawnAround("Draugr", 3f + (i % 2) * 2.5f, -60f + 30f * i));
        }

        // The default case covers the axes key, since every other key matches a case.
        switch (key)
        {
            case "sword":
                kept.Add("RMB: Crossing Cuts - two cone cuts, an X in the air, a dummy in both is hit twice. Hold LMB: Flurry of Steel - slash in place, stages glint round the hand; let go for the wide release. Steel Splinters is in the bag: put it on the board instead of Crossing Cuts for the fan of splinters.");
                break;
            case "knife":
                kept.Add("RMB: Fan of Knives - five ghostly knives, the knife stays in hand. LMB x3: Viper Fang - the third stab is the venom fang. Blade Dash is in the bag: put it on the board instead of Fan of Knives to dash through the dummies.");
                break;
            case "axe":
                kept.Add("LMB: Cleave - a half-circle sweep at every chain level. RMB: Haul - aim at a dummy, the hook bites and drags it to you.");
                break;
            default:
                kept.Add("RMB: Rage Whirl - the spin spends your rage and leaves a blood vortex striking around for two seconds. LMB: Cleave on the battleaxe is not offered (its own swing already sweeps) - take the iron axe from the bag for Cleave.");
                break;
        }

        kept.Add("«pt_dummy clear» removes the dummies; relogging removes the session rows.");
        return string.Join("\n", kept);
    }

    /// <summary>Equips the kit's weapon once the bag has it (polling briefly), then tops up
    /// stamina, eitr and, for the axes, rage.</summary>
    private static System.Collections.IEnumerator Ready(Player p, string weapon, bool rage)
    {
        // Waits 0.3 s before looking for the weapon in the bag.
        yield return new WaitForSeconds(0.3f);
        // Makes at most 15 attempts 0.2 s apart, about 3 s, and stops early if the player is gone.
        for (var i = 0; i < 15 && p != null; i++)
        {
            ItemDrop.ItemData it = null;
            foreach (var x in p.GetInventory().GetAllItems())
            {
                // The weapon is found by its drop prefab name, the same name used to give it.
                if (x.m_dropPrefab != null && x.m_dropPrefab.name == weapon)
                {
                    it = x;
                    break;
                }
            }

            // The loop ends as soon as the weapon is missing or already equipped; it keeps
            // retrying only while equipping has not taken effect.
            if (it == null || p.IsItemEquiped(it))
            {
                break;
            }

            // Equipping is skipped during an attack and tried again on the next pass.
            if (!p.InAttack())
            {
                p.EquipItem(it);
            }

            yield return new WaitForSeconds(0.2f);
        }

        // The player may have been removed during the waits.
        if (p == null)
        {
            yield break;
        }

        // The large amounts simply fill stamina and eitr to the raised maxima.
        p.AddStamina(1000f);
        p.AddEitr(1000f);
        if (rage)
        {
            Rage.Gain(25f);
        }

        // Refreshes the alternate attacks after the weapon and gems are in place.
        AltAttacks.Refresh();
    }

    /// <summary>
    /// Registers the meleea console command whenever the terminal initialises.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    private static class Register
    {
        private static void Postfix() => DevKits.Register("meleea", "[sword|knife|axe|axes] - the melee-A skill gems: the weapon in hand with its two skills on the board, the rest in the bag, a ring of dummies", Run);
    }
}
