/*
 * Defines eleven spell gems as data (ids, tags, tunable numbers and each gem's own mods) and then
 * runs each one when the gem runtime fires it. Run picks a start point and a direction from the
 * event and passes them to a per-spell cast method. Most casts start a coroutine on
 * SpellLooks.Runner that steps the effect over time, deals hits through GemHits and plays visuals
 * through DropLooks. Static lists of live orbs, bolts, flame walls, contagion marks and pending
 * comets let other calls reach running effects: CastNear makes orbs zap, NovaFrom finds a bolt,
 * the Projectile.FixedUpdate postfix infuses projectiles crossing a wall, and CanRun and WhyNot
 * read the comet count. ClearAll bumps the swept generation that running coroutines compare
 * against, and the ZNet shutdown prefix empties the lists and cached prefabs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.Ravens;
using UnityEngine;

namespace PassiveTree.Gems {
// Eleven spell gems, each with its own way of reaching its enemies: projectiles, beams, orbs,
// walls, a rain of stones, a seed, a mark, a hand of spikes and a comet.
public static class DropSpells {
    // The gems' ids.
    public const string Sparks = "spell-wandering-sparks";
    public const string Arc = "spell-arc";
    public const string Orb = "spell-storm-orb";
    public const string Frostbolt = "spell-frostbolt";
    public const string IceWall = "spell-ice-wall";
    public const string FlameWall = "spell-flame-wall";
    public const string Firestorm = "spell-firestorm";
    public const string Bomb = "spell-living-bomb";
    public const string Contagion = "spell-contagion";
    public const string Bonestorm = "spell-bonestorm";
    public const string Comet = "spell-comet";
    public const string Nova = "ice-on-adrenaline";
    /// <summary>
    /// Tallies of casts and hits. This file only ever adds to them, except LastSpikes, which Loose
    /// overwrites with each volley's size.
    /// </summary>
    public static int SparkHits, ArcHits, OrbZaps, OrbNear, BoltsLoosed, NovaFromBolt,
        CrystalsRaised, WallTicks, WallHits, Infused, Stones, StoneHits, Seeds, BombBursts,
        Marks, Spreads, SpikesLoosed, CometHits, LastSpikes;
    /// <summary>
    /// The comet delay CometCast last worked out, after skill speed.
    /// </summary>
    public static float LastDelay;
    // How often the sparks take a step and look for enemies.
    internal const float Tick = 0.05f;

    /// <summary>
    /// Cached by BoltPrefab the first time one of its names resolves. The shutdown hook resets it
    /// to null so the next world looks it up again.
    /// </summary>
    private static GameObject boltPrefab;

    /// <summary>
    /// Ice crystals that burst when the wall's time ran out, and the enemies those bursts struck.
    /// </summary>
    public static int WallBursts, WallBurstHits;

    /// <summary>
    /// Added to every stone's scheduled time before its damage lands, so a stone due at .4 s
    /// strikes .85 s after the cast.
    /// </summary>
    internal const float StoneFall = 0.45f;

    /// <summary>
    /// Living bomb flight speed in m/s; flight time is distance over this, so an enemy 11 m away is
    /// seeded .5 s after the cast.
    /// </summary>
    private const float BombSpeed = 22f;

    /// <summary>
    /// Cached by SpikePrefab and reset on shutdown, the same way as boltPrefab.
    /// </summary>
    private static GameObject spikePrefab;

    /// <summary>
    /// While set, Grow keeps growing as though an attack button were held.
    /// </summary>
    public static bool TestHold;
    /// <summary>
    /// True while a Grow coroutine is running. It makes BonestormCast ignore new untriggered casts
    /// and makes WhyNot refuse Bonestorm. It is reset by Grow's finally block, by ClearAll and by
    /// the shutdown hook.
    /// </summary>
    private static bool growing;

    /// <summary>
    /// Generation counter bumped by ClearAll. The ice wall, flame wall and firestorm coroutines
    /// capture it at start and stop once it changes.
    /// </summary>
    private static int swept;

    /// <summary>
    /// Every gem built here gets Role.Effect, and Tag.Spell is always added to the tags passed in.
    /// </summary>
    private static GemDef Sp(string id, string name, Tag tags, Ctx needs, Ctx any,
        HitData.DamageType takes, string clip, string glyph, string text) => new GemDef
    {
        Id = id, Name = name, Role = Role.Effect, Tags = tags | Tag.Spell,
        Needs = needs, NeedsAny = any, Takes = takes,
        Clip = clip, Glyph = glyph, Text = text,
    };

    /// <summary>
    /// Shorthands so the definitions can combine damage types, as in Frost | Pierce.
    /// </summary>
    private static HitData.DamageType Blunt => HitData.DamageType.Blunt;
    private static HitData.DamageType Slash => HitData.DamageType.Slash;
    private static HitData.DamageType Pierce => HitData.DamageType.Pierce;
    private static HitData.DamageType Fire => HitData.DamageType.Fire;
    private static HitData.DamageType Frost => HitData.DamageType.Frost;
    private static HitData.DamageType Lightning => HitData.DamageType.Lightning;
    private static HitData.DamageType Poison => HitData.DamageType.Poison;
    /// <summary>
    /// The damage-and-hit tag pair most of the spells share.
    /// </summary>
    private const Tag D = Tag.Damage | Tag.Hit;

    // Costs and ranges in a few sizes.
    private const float SizeS = 8f, SizeM = 15f, SizeL = 25f, SizeXL = 40f;

    // A gem's own mods: increased by a fraction, or flat.
    private static Mod Inc(Stat s, float v, params Subject[] over) =>
        new Mod(s, v) { Form = Form.Inc, Overs = over.Length > 0 ? over : null };
    /// <summary>
    /// Like Inc but flat; an empty subject list is stored as null rather than an empty array.
    /// </summary>
    private static Mod Flat(Stat s, float v, params Subject[] over) =>
        new Mod(s, v) { Form = Form.Flat, Overs = over.Length > 0 ? over : null };
    /// <summary>
    /// Sets the def's own mods and returns the same def, so it can wrap the chained Num calls.
    /// </summary>
    private static GemDef Own(GemDef d, params Mod[] own) { d.Own = own; return d; }

    // The text for a spell's damage; {share} is filled in from the gem's numbers.
    private static string Of(string types) => "{share} of the weapon's " + types + " damage";

    /// <summary>
    /// Lazily yields the eleven definitions in the same order as Ids; each enumeration builds new
    /// GemDef objects.
    /// </summary>
    internal static IEnumerable<GemDef> OwnGems()
    {
        // Base count is 5. SparksCast adds GemCast.Projectiles to it and clamps the total to
        // 1..12, and any sparks past the base count are flagged as extras when launched and when
        // dealing damage.
        yield return Own(Sp(Sparks, "Wandering Sparks", D | Tag.Projectile | Tag.Duration | Tag.Ailment | Tag.Lightning,
            Ctx.None, Ctx.None,
            Lightning, "staff_lightningshot", "v2:shock",
            "{count} sparks crawl along the ground the way you aim, turning at random, for {duration} s; each strikes the enemies it touches for "
            + Of("lightning") + ", the same enemy at most every {every} s.")
                .Num("count", 5, false).Num("share", .30f, true).Num("speed", 6, false)
                .Num("duration", 3, false).Num("spread", 30, false).Num("touch", .8f, false)
                .Num("every", .5f, false).Num("cost", SizeM, false),
            Flat(Stat.ExtraProjectiles, 2), Inc(Stat.EffectDurationPct, .25f));

        // Needs a target in context. "targets" is the per-chain link count that ArcCast passes
        // through GemCast.ChainTargets, and "jump" limits each hop.
        yield return Own(Sp(Arc, "Arc", D | Tag.Ailment | Tag.Lightning | Tag.Link, Ctx.Target, Ctx.None,
            Lightning, "staff_lightningshot", "v2:chain",
            "A beam of lightning leaps from your weapon to the aimed enemy within {range} m and on to the "
            + "nearest others, up to {targets} enemies within {jump} m of each other, each for "
            + Of("lightning") + ".")
                .Num("share", .6f, true).Num("targets", 5, false).Num("range", SizeM, false)
                .Num("jump", 6, false).Num("cost", SizeM, false),
            Flat(Stat.ProjectileChainChance, 2, Subject.ChainLightning), Inc(Stat.AilmentEffectPct, .25f, Subject.Shock));

        // "limit" is enforced in OrbCast by ending the oldest orb, not by refusing the cast.
        yield return Own(Sp(Orb, "Storm Orb", D | Tag.Area | Tag.Duration | Tag.Ailment | Tag.Lightning, Ctx.None, Ctx.None,
            Lightning, "staff_fireball0", "v2:ground-shocked",
            "A slow orb of storm drifts {travel} m and stops; for {duration} s it zaps an enemy within {radius} m every "
            + "{every} s for " + Of("lightning") + ". Each of your other spells cast within {radius} m of it makes it "
            + "zap at once. Up to {limit} orbs at a time.")
                .Num("share", .35f, true).Num("travel", 8, false).Num("speed", 4, false)
                .Num("duration", 6, false).Num("radius", 5, false).Num("every", .6f, false)
                .Num("limit", 2, false).Num("cost", SizeL, false),
            Inc(Stat.EffectDurationPct, .25f), Inc(Stat.AreaPct, .25f));

        // "pierce" is added to the bolt's ProjMods. "speed" is used as is, with no shot-speed
        // scaling, unlike sparks and orbs.
        yield return Own(Sp(Frostbolt, "Frostbolt", D | Tag.Projectile | Tag.Ailment | Tag.Cold | Tag.Physical,
            Ctx.None, Ctx.None,
            Frost | Pierce, "staff_fireball0", "v2:cold",
            "A slow bolt of ice flies {range} m, piercing {pierce} enemies, each struck for "
            + Of("frost and pierce") + ". Frost Nova cast near it erupts from the bolt.")
                .Num("share", 1f, true).Num("speed", 12, false).Num("range", SizeL, false)
                .Num("pierce", 2, false).Num("cost", SizeM, false),
            Flat(Stat.ProjectilePierce, 1), Inc(Stat.AilmentEffectPct, .25f, Subject.Chill));

        // NeedsAny lets it be cast at a target or at a point. The count plus extra pieces is
        // clamped to 2..16 in IceWallCast.
        yield return Own(Sp(IceWall, "Ice Wall", Tag.Damage | Tag.Area | Tag.Duration | Tag.Cold | Tag.Construct, Ctx.None, Ctx.Target | Ctx.Position,
            Frost, "staff_shield", "v2:ice-crystals",
            "A line of {count} ice crystals {length} m long rises across your aim at the aimed point and blocks the way for "
            + "{duration} s. A crystal shatters when struck or when its time ends, bursting for "
            + Of("frost") + " around it.")
                .Num("share", .50f, true).Num("count", 6, false).Num("length", 6, false)
                .Num("duration", 6, false).Num("range", SizeM, false).Num("cost", SizeM, false),
            Flat(Stat.ExtraPieces, 2), Inc(Stat.EffectDurationPct, .25f));

        // "burn" and "infuse" are used as ratios to "share": with .30 share, .20 burn and .40
        // infuse, a burn second deals 2/3 of the entry hit and a crossing projectile gains 4/3 of
        // it.
        yield return Own(Sp(FlameWall, "Flame Wall", Tag.Damage | Tag.Area | Tag.Duration | Tag.Ailment | Tag.Fire | Tag.Periodic, Ctx.None, Ctx.Target | Ctx.Position,
            Fire, "staff_shield", "v2:ground-burning",
            "A wall of fire {length} m long stands across your aim at the aimed point for {duration} s. Enemies that step "
            + "into it are struck for " + Of("fire") + " and burn for {burn} of it each second while inside. "
            + "Your projectiles and your allies' passing through it gain fire damage equal to "
            + "{infuse} of it, once each.")
                .Num("share", .30f, true).Num("burn", .20f, true).Num("infuse", .40f, true).Num("length", 6, false)
                .Num("duration", 6, false).Num("range", SizeM, false).Num("cost", SizeL, false),
            Inc(Stat.EffectDurationPct, .25f), Inc(Stat.AilmentBuildPct, .25f, Subject.Burning));

        // Rate times duration sets the stone count: 4 a second for 3 s drops 12 stones.
        yield return Own(Sp(Firestorm, "Firestorm", D | Tag.Area | Tag.Duration | Tag.Ailment | Tag.Fire | Tag.Physical, Ctx.None, Ctx.Target | Ctx.Position,
            Fire | Blunt, "staff_shield", "v2:fire",
            "Burning stones rain on the aimed point for {duration} s, about {rate} a second within {radius} m; each strikes "
            + "the enemies within {stone} m of its fall for " + Of("fire and blunt") + ".")
                .Num("share", .35f, true).Num("radius", 5, false).Num("duration", 3, false)
                .Num("rate", 4, false).Num("stone", 1.4f, false).Num("range", 20, false)
                .Num("cost", SizeL, false),
            Inc(Stat.EffectDurationPct, .25f), Inc(Stat.AreaPct, .25f));

        // Jumps works out as "jumps" plus GemCast.Chains, never below 0, so with the own mod's
        // extra chain the bomb usually moves on twice.
        yield return Own(Sp(Bomb, "Living Bomb", D | Tag.Area | Tag.Chain | Tag.Duration | Tag.Ailment | Tag.Fire,
            Ctx.Target, Ctx.None,
            Fire, "staff_fireball0", "v2:bombs",
            "Plants a seed of fire in the aimed enemy. After {fuse} s, or when it dies, the seed bursts for "
            + Of("fire") + " to enemies within {radius} m, then jumps to the nearest other enemy within {jump} m "
            + "and is planted there, {jumps} time.")
                .Num("share", 1.2f, true).Num("fuse", 2, false).Num("radius", 2.5f, false)
                .Num("jump", 8, false).Num("jumps", 1, false)
                .Num("range", 20, false).Num("cost", SizeM, false),
            Flat(Stat.ProjectileChain, 1), Inc(Stat.AreaPct, .25f));

        // The mark's duration goes through GemCast.Duration; the spread radius goes through
        // GemCast.Radius.
        yield return Own(Sp(Contagion, "Contagion", D | Tag.Area | Tag.Duration | Tag.Ailment | Tag.Poison,
            Ctx.Target, Ctx.None,
            Poison, "staff_lightningshot", "v2:poison",
            "Poisons the aimed enemy for " + Of("poison") + " and marks it for {duration} s. If it dies marked, "
            + "the poison spreads to the enemies within {radius} m: each is poisoned the same and marked "
            + "in turn.")
                .Num("share", .8f, true).Num("duration", 6, false).Num("radius", 5, false)
                .Num("range", 20, false).Num("cost", SizeM, false),
            Inc(Stat.AreaPct, .25f), Inc(Stat.AilmentDurationPct, .25f, Subject.Poisoning));

        // "limit" caps a held cast, and "spikes" is the fixed count of a triggered one. Both gain
        // GemCast.Projectiles, but only the base numbers count as native for procs.
        yield return Own(Sp(Bonestorm, "Bonestorm", D | Tag.Projectile | Tag.Ailment | Tag.Physical | Tag.Channeling,
            Ctx.None, Ctx.None,
            Slash | Pierce, "staff_fireball0", "v2:additional-projectiles",
            "Hold to grow bone spikes round your weapon, one every {grow} s up to {limit}; let go to loose them in a fan, each for "
            + Of("pierce and slash")
            + ". Triggered, it looses {spikes} at once.")
                .Num("share", .30f, true).Num("grow", .25f, false).Num("limit", 8, false).Num("spikes", 4, false)
                .Num("speed", SizeXL, false).Num("range", 20, false).Num("fan", 30, false)
                .Num("cost", SizeL, false),
            Flat(Stat.ExtraProjectiles, 2), Inc(Stat.AilmentBuildPct, .25f, Subject.Bleeding));

        // "limit" is read through CometLimit. CanRun and WhyNot refuse a cast while that many of
        // the caster's comets are still falling.
        yield return Own(Sp(Comet, "Comet", D | Tag.Area | Tag.Ailment | Tag.Knockback | Tag.Fire | Tag.Physical | Tag.Slam,
            Ctx.None, Ctx.Target | Ctx.Position,
            Fire | Blunt, "staff_summon", "v2:aftershock",
            "A huge burning stone falls on the aimed point {delay} s after the cast: "
            + Of("blunt and fire") + " to enemies within {radius} m, throwing them back. "
            + "At most {limit} comet falls at a time, plus your limit; a cast beyond it fails and costs nothing.")
                .Num("share", 2.5f, true).Num("delay", 1.5f, false).Num("radius", 4, false)
                .Num("push", 30, false).Num("range", SizeL, false).Num("limit", 1, false)
                .Num("cost", SizeXL, false),
            Inc(Stat.AreaPct, .25f), Inc(Stat.SkillSpeedPct, .30f));
    }
    /// <summary>
    /// Lookup list for Is; it keeps the same order as OwnGems.
    /// </summary>
    internal static readonly string[] Ids = {
        Sparks, Arc, Orb, Frostbolt, IceWall, FlameWall, Firestorm, Bomb, Contagion, Bonestorm,
        Comet
    };
    internal static readonly string[] AnyStaff = { Contagion, Bonestorm };

    /// <summary>
    /// Membership test against Ids; any id not listed, including Nova, gives false.
    /// </summary>
    public static bool Is(string id) => Array.IndexOf(Ids, id) >= 0;
    // Aimed: needs a live enemy.
    private static bool Targeted(string id) => id == Arc || id == Bomb || id == Contagion;

    /// <summary>
    /// Aimed spells need the event's target to be an enemy of the caster, and Comet needs fewer
    /// falling comets than its limit. &amp;&amp; binds tighter than ||, so the null check and the
    /// enemy test go together. With a limit of 1 and one comet pending, 1 &lt; 1 fails.
    /// </summary>
    public static bool CanRun(Node e, GemEvent ev, Player me) =>
        (!Targeted(e.Def.Id) || ev.Target != null && GemRuntime.Enemy(ev.Target, me))
        && (e.Def.Id != Comet || CometsFalling(me) < CometLimit(e));

    /// <summary>
    /// Returns null when the cast may go ahead, or a localized reason. The growing and comet checks
    /// come before targeting. For aimed spells with no target given, it fills the ref target from a
    /// cone search using the gem's range and SizeL, so the caller gets the found enemy back.
    /// </summary>
    internal static string WhyNot(Node n, Player p, ref Character target)
    {
        var d = n.Def;
        if (d.Id == Bonestorm && growing)
            return L.Id("gem.spell.bonestorm-growing", "The spikes are still growing");
        if (d.Id == Comet && CometsFalling(p) >= CometLimit(n))
            return string.Format(L.Id("gem.spell.comet-limit", "Comet limit reached ({0}/{1})"), CometsFalling(p), CometLimit(n));
        if (!Targeted(d.Id)) return null;
        if (target == null) target = SpellGems.ConeTarget(p, d.P("range"), SizeL);
        return target == null ? L.Id("gem.staff.no-target", "No enemy in sight") : null;
    }

    /// <summary>
    /// Shared entry point for every spell here: it works out a start point and two directions, then
    /// dispatches on the gem id.
    /// </summary>
    internal static void Run(Node e, GemEvent ev, Player me, bool triggered, HitData.DamageTypes dmg, Vector3 at)
    {
        var d = e.Def;
        // Triggered casts leave from the chest, your own from the staff tip.
        Vector3 from = triggered ? me.GetCenterPoint() + Vector3.up * .4f : SpellGems.Tip(me);
        // A live target wins. Otherwise the player's own aim is used, and a triggered cast points
        // at the event position raised 1 m.
        Vector3 dir = ev.Target != null && !ev.Target.IsDead() ? ev.Target.GetCenterPoint() - from
            : !triggered ? SpellGems.Aim(me) : ev.Pos + Vector3.up - from;
        // Under .1 m of offset, for example a target at the start point, there is no usable
        // direction, so the caster's facing stands in.
        if (dir.sqrMagnitude < .01f) dir = me.transform.forward;
        dir.Normalize();
        // Horizontal part of the aim, for spells that travel along the ground. Aiming straight up
        // or down leaves almost nothing, so facing is used again.
        var flat = new Vector3(dir.x, 0, dir.z);
        flat = flat.sqrMagnitude > .0001f ? flat.normalized : me.transform.forward;
        switch (d.Id)
        {
            case Sparks:
                SparksCast(e, me, from, flat, dmg);
                return;
            case Arc:
                ArcCast(e, ev, me, from, dmg);
                return;
            case Orb:
                OrbCast(e, me, from, flat, dmg);
                return;
            case Frostbolt:
                FrostboltCast(e, me, from, dir, dmg);
                return;
            case IceWall:
                // Walls, firestorm and comet use the supplied point at; bolts, sparks and orbs use
                // from and the directions.
                IceWallCast(e, me, at, flat, dmg);
                return;
            case FlameWall:
                FlameWallCast(e, me, at, flat, dmg);
                return;
            case Firestorm:
                FirestormCast(e, me, at, dmg);
                return;
            case Bomb:
            {
                // The target is checked again here, and the cast does nothing if it is missing or
                // not an enemy.
                var t = ev.Target;
                if (t == null || !GemRuntime.Enemy(t, me)) return;
                BombBolt(e, me, from, t, dmg, Jumps(e));
                return;
            }
            case Contagion:
            {
                var t = ev.Target;
                if (t == null || !GemRuntime.Enemy(t, me)) return;
                ContagionCast(e, me, from, t, dmg);
                return;
            }
            case Bonestorm:
                BonestormCast(e, me, triggered, dmg);
                return;
            case Comet:
                CometCast(e, me, at, dmg);
                break;
        }
    }

    /// <summary>
    /// Reads a number at the node's rank through GemCatalog.Value, where most code reads d.P
    /// straight from the definition.
    /// </summary>
    private static float V(Node e, string p) => GemCatalog.Value(e.Def, p, e.Rank);

    // Storm orbs alive.
    private static readonly List<OrbOn> orbs = new List<OrbOn>();

    // The spell's own bolts, tracked for the frost it erupts into a nova.
    private static readonly List<Projectile> bolts = new List<Projectile>();

    // The ice wall's burst sweep, filled and cleared by the call that uses it.
    private static readonly List<Character> near = new List<Character>();

    // Flame walls standing, checked against passing projectiles.
    internal static readonly List<WallOn> walls = new List<WallOn>();

    // Each projectile is infused once: the hook below returns before touching this while there is
    // no wall standing, and the table lets go of projectiles once they're gone.
    private static readonly ConditionalWeakTable<Projectile, object> infused = new ConditionalWeakTable<Projectile, object>();

    // The last position each projectile was seen at, for the crossing test.
    private static readonly ConditionalWeakTable<Projectile, Box> lastPos = new ConditionalWeakTable<Projectile, Box>();

    // --- Contagion --------------------------------------------------------------------------------
    //
    // Each affected enemy has a mark on its own time: (enemy, until).
    private static readonly Dictionary<Character, float> marked = new Dictionary<Character, float>();

    // Gems whose limit is shown on their row.
    internal static readonly HashSet<string> RowLimited = new HashSet<string> { Comet, "bat-proc" };
    // Who's waiting on a comet, and when it falls.
    private static readonly List<KeyValuePair<Player, float>> comets = new List<KeyValuePair<Player, float>>();

    /// <summary>
    /// One live storm orb. From and To with Born describe its drift through OrbAt, Until is when it
    /// ends, Next is its next timed zap, and Id pairs its looks.
    /// </summary>
    private sealed class OrbOn
    {
        public Node E;
        public HitData.DamageTypes Dmg;
        public Vector3 From, To;
        public float Born, Stops, Until, Next, Radius;
        public int Id;
    }
    /// <summary>
    /// Reading this prunes expired orbs from the shared list before counting.
    /// </summary>
    public static int OrbsAlive
    {
        get
        {
            orbs.RemoveAll(o => Time.time > o.Until);
            return orbs.Count;
        }
    }

    // Where an orb is at a given time: full speed, then easing into its stop over the last metre.
    internal static Vector3 OrbAt(Vector3 from, Vector3 to, float born, float speed, float now)
    {
        float dist = Vector3.Distance(from, to);
        if (dist < .01f) return to;
        float t = Mathf.Max(0, now - born);
        float flat = Mathf.Max(0, dist - 1) / speed, fade = 2f / speed;
        // Worked through for 8 m at 4 m/s: the first 7 m take 1.75 s at full speed, then the last
        // metre eases in over 2/speed = .5 s with 1-(1-x)², arriving at 2.25 s. Under 1 m, the
        // whole distance is eased.
        float prog = t < flat ? t * speed : Mathf.Min(dist, Mathf.Max(0, dist - 1) + (1 - Mathf.Pow(1 - Mathf.Clamp01((t - flat) / fade), 2)) * Mathf.Min(1, dist));
        return Vector3.Lerp(from, to, Mathf.Clamp01(prog / dist));
    }

    // Drifts `travel` m ahead of you, or stops short of a wall.
    private static void OrbCast(Node e, Player me, Vector3 from, Vector3 flat, HitData.DamageTypes dmg)
    {
        var d = e.Def;
        float speed = d.P("speed") * GemCast.ShotSpeed(e);
        float travel = d.P("travel");
        float secs = GemCast.Duration(e, d.P("duration"), GemCast.Scope(e));
        // The orb starts .8 m ahead of the caster's feet, at 1.3 m above the ground.
        Vector3 start = me.transform.position + flat * .8f;
        start.y = GroundY(start) + 1.3f;
        Vector3 to = start + flat * travel;
        // A solid in the way cuts the drift short, stopping the orb half a metre before the hit
        // point.
        if (Physics.Raycast(start, flat, out var hit, travel, RecallThrow.Solids, QueryTriggerInteraction.Ignore))
            to = hit.point - flat * .5f;
        to.y = GroundY(to) + 1.3f;

        float dist = Vector3.Distance(start, to);
        // The arrival time from OrbAt's formula, (dist-1)/speed + 2/speed. Until adds the duration
        // to it, so the duration counts from when the orb stops.
        float stops = Time.time + Mathf.Max(0, dist - 1) / speed + 2f / speed;

        // Over the limit (at least 1), the oldest orb ends at once and its end look plays where it
        // currently is.
        orbs.RemoveAll(o => Time.time > o.Until);
        var cap = Mathf.Max(1, Mathf.RoundToInt(d.P("limit")));
        while (orbs.Count >= cap)
        {
            var old = orbs[0]; orbs.RemoveAt(0);
            DropLooks.Play(DropLooks.Look.OrbEnd, OrbAt(old.From, old.To, old.Born, speed, Time.time), Vector3.up, 1, SpellLooks.Tone.Lightning, null, 0, default, 0, old.Id);
        }
        var o2 = new OrbOn
        {
            E = e, Dmg = dmg, From = start, To = to, Born = Time.time, Stops = stops,
            Until = stops + secs, Next = Time.time + .3f, Radius = GemCast.Radius(e, d.P("radius")),
            Id = UnityEngine.Random.Range(1, int.MaxValue)
        };
        orbs.Add(o2);
        DropLooks.Play(DropLooks.Look.OrbCast, from, flat, 1, SpellLooks.Tone.Lightning);
        DropLooks.Play(DropLooks.Look.OrbFly, start, flat, o2.Radius, SpellLooks.Tone.Lightning, null, o2.Until - Time.time, to, speed, o2.Id);
        SpellLooks.Runner.Go(OrbRun(o2, me, speed));
    }

    private static IEnumerator OrbRun(OrbOn o, Player me, float speed)
    {
        var d = o.E.Def;
        // Ends when the caster is gone or dead, when time runs out, or when the orb has left the
        // list because of the cap or ClearAll.
        while (me != null && !me.IsDead() && Time.time < o.Until && orbs.Contains(o))
        {
            if (Time.time >= o.Next)
            {
                o.Next = Time.time + d.P("every");
                Zap(o, me, speed, now: false);
            }
            yield return new WaitForSeconds(Tick);
        }
        // Remove succeeds only if no one else removed the orb. An orb already ended by the cap or
        // ClearAll has had its end look and is still short of Until, so the look is not played
        // twice.
        if (orbs.Remove(o) || Time.time >= o.Until)
            DropLooks.Play(DropLooks.Look.OrbEnd, OrbAt(o.From, o.To, o.Born, speed, Time.time), Vector3.up, 1, SpellLooks.Tone.Lightning, null, 0, default, 0, o.Id);
    }

    // One zap, either the regular timer ticking over or another spell having passed close by.
    private static bool Zap(OrbOn o, Player me, float speed, bool now)
    {
        Vector3 at = OrbAt(o.From, o.To, o.Born, speed, Time.time);
        var t = GemRuntime.Nearest(at, o.Radius, me);
        if (t == null) return false;
        GemBolts.Show(at, t.GetCenterPoint());
        DropLooks.Play(now ? DropLooks.Look.OrbPulse : DropLooks.Look.OrbHit, now ? at : t.GetCenterPoint(), Vector3.up, 1, SpellLooks.Tone.Lightning);
        if (now) DropLooks.Play(DropLooks.Look.OrbZap, t.GetCenterPoint(), Vector3.up, 1, SpellLooks.Tone.Lightning);
        GemHits.Deal(t, me, o.Dmg, at, o.E);
        OrbZaps++;
        return true;
    }

    /// <summary>Called on any spell cast: orbs near the cast point or the caster zap at once.</summary>
    internal static void CastNear(Player me, string id, Vector3 at)
    {
        // An orb cast never triggers orbs.
        if (id == Orb || me == null || orbs.Count == 0) return;
        foreach (var o in orbs.ToArray())
        {
            // Expired orbs still in the list are skipped.
            if (Time.time > o.Until) continue;
            float speed = o.E.Def.P("speed") * GemCast.ShotSpeed(o.E);
            Vector3 pos = OrbAt(o.From, o.To, o.Born, speed, Time.time);
            // Skipped only when both the cast point and the caster are outside the orb's radius;
            // either one inside is enough. The early zap leaves the timed Next untouched.
            if ((pos - at).sqrMagnitude > o.Radius * o.Radius && (pos - me.transform.position).sqrMagnitude > o.Radius * o.Radius)
                continue;
            if (Zap(o, me, speed, now: true)) OrbNear++;
        }
    }

    /// <summary>
    /// Returns the first of the listed prefabs that exists and carries a Projectile, and caches it.
    /// If neither resolves it returns null, and FrostboltCast then does nothing.
    /// </summary>
    private static GameObject BoltPrefab()
    {
        if (boltPrefab != null) return boltPrefab;
        string[] ids = { "DvergerStaffIce_projectile", "staff_iceshard_projectile" };
        foreach (var id in ids)
        {
            var p = ZNetScene.instance?.GetPrefab(id);
            if (p != null && p.GetComponent<Projectile>() != null) return boltPrefab = p;
        }
        return null;
    }

    // --- Frostbolt --------------------------------------------------------------------------------

    // The staff's own projectile, built once per cast and shot with the cast's hit aboard.
    private static void FrostboltCast(Node e, Player me, Vector3 from, Vector3 dir, HitData.DamageTypes dmg)
    {
        var d = e.Def;
        var prefab = BoltPrefab();
        if (prefab == null) return;
        float speed = d.P("speed");

        DropLooks.Play(DropLooks.Look.FrostboltCast, from, dir, 1, SpellLooks.Tone.Frost);
        var hit = GemCast.Build(e, me, null, dmg, from, dir, 0f, true, false);
        // One bolt plus any extra projectiles, at most 12.
        int projectiles = Mathf.Clamp(1 + GemCast.Projectiles(e), 1, 12);
        // Degrees between neighbouring bolts, never negative: three bolts 10 apart leave at -10, 0
        // and 10.
        float spread = Mathf.Max(0, Tunables.Of("frostbolt.spread"));
        for (int index = 0; index < projectiles; index++)
        {
            // Even fan centred on the aim; each bolt after the first gets a copy of the one build.
            var bolt = Quaternion.AngleAxis((index - (projectiles - 1) * .5f) * spread, Vector3.up) * dir;
            var p = GemRuntime.Shoot(prefab, me, from, bolt, speed, index == 0 ? hit : hit.Clone(), e);
            if (p == null) continue;
            // Only the first bolt may proc adrenaline.
            if (index > 0) ProjectileAdrenaline.Suppress(p);
            p.m_aoe = 0;
            p.m_rayRadius = Mathf.Max(p.m_rayRadius, .25f); // a slow ball, the better to catch on something
            // Hands the bolt to SkillFlight with the gem's range and base speed.
            SkillFlight.Arc(p, d.P("range"), d.P("speed"));
            var mods = p.GetComponent<ProjMods>() ?? p.gameObject.AddComponent<ProjMods>();
            // Adds to any pierce the projectile's ProjMods already had, creating the component
            // when it's missing.
            mods.Pierce += Mathf.RoundToInt(d.P("pierce"));
            // Destroyed bolts are dropped before the new one is tracked.
            bolts.RemoveAll(b => b == null);
            bolts.Add(p);
            BoltsLoosed++;
        }
    }

    // The nearest spell bolt of ours still carrying pierce, in reach of the cast.
    internal static Vector3? NovaFrom(Player me, float reach)
    {
        // Destroyed bolts go, and so do bolts that have hit with no pierce left. A bolt without
        // ProjMods compares null <= 0, which is false, so it stays.
        bolts.RemoveAll(b => b == null || (b.m_didHit && b.GetComponent<ProjMods>()?.Pierce <= 0));
        // Starting from reach squared means only bolts within reach of the caster, not of the cast
        // point, can be picked.
        Projectile best = null; float bestDist = reach * reach;
        foreach (var b in bolts)
        {
            float dist = (b.transform.position - me.transform.position).sqrMagnitude;
            if (dist < bestDist) { bestDist = dist; best = b; }
        }
        if (best == null) return null;
        NovaFromBolt++;
        DropLooks.Play(DropLooks.Look.FrostboltNova, best.transform.position, Vector3.up, 1, SpellLooks.Tone.Frost);
        return best.transform.position;
    }

    // --- Ice Wall ---------------------------------------------------------------------------------

    private static void IceWallCast(Node e, Player me, Vector3 at, Vector3 flat, HitData.DamageTypes dmg)
    {
        var d = e.Def;
        // Base count plus extra pieces, clamped to 2..16.
        int n = Mathf.Clamp(Mathf.RoundToInt(d.P("count")) + GemCast.Pieces(e), 2, 16);
        // Length grows with the crystal count so the base spacing holds: 6 crystals over 6 m are
        // 1.2 m apart, and 8 crystals give 6 × 7 / 5 = 8.4 m.
        float len = d.P("length") * (n - 1) / Mathf.Max(1f, d.P("count") - 1f);
        float secs = GemCast.Duration(e, d.P("duration"), GemCast.Scope(e));
        Vector3 across = Vector3.Cross(Vector3.up, flat).normalized;
        // What one crystal adds when it shatters: the wall's own build measured against the number
        // the burst reports.
        float power = GemCast.Build(e, me, null, dmg, at, flat, 0f, false, true).m_damage.GetTotalDamage() / Mathf.Max(.01f, Tunables.Of("crystal.burst"));

        DropLooks.Play(DropLooks.Look.IceWall, at, flat, len * .5f, SpellLooks.Tone.Frost);
        SpellLooks.Runner.Go(IceWallRise(e, me, Ground(at), across, n, len, secs, power, flat, dmg));
    }

    private static IEnumerator IceWallRise(Node e, Player me, Vector3 centre, Vector3 across, int n, float len, float secs,
        float power, Vector3 flat, HitData.DamageTypes dmg)
    {
        var raised = new List<CreatedTarget>();
        int gen = swept;
        // Measured before the crystals rise, so the rising ticks count toward the duration.
        float end = Time.time + secs;
        // One crystal a tick, from one end of the line to the other.
        for (int i = 0; i < n; i++)
        {
            // If the caster is gone mid-rise, the coroutine stops; crystals already raised get no
            // burst and no removal from here.
            if (me == null || me.IsDead()) yield break;
            // Spread evenly from -len/2 to +len/2 along the line across the aim, each placed on
            // the ground under its spot.
            var at = Ground(centre + across * Mathf.Lerp(-len * .5f, len * .5f, n > 1 ? i / (float)(n - 1) : .5f));
            var crystal = CreatedTargets.Create(CreatedKind.IceCrystal, at, power, me, Quaternion.LookRotation(flat), n);
            if (crystal != null)
            {
                // Crystal lifetime is set two seconds longer than the wall's time.
                Crystals.MakeWall(crystal, secs + 2f);
                CrystalsRaised++;
                raised.Add(crystal);
            }
            yield return new WaitForSeconds(Tick);
        }

        // Waits for the time to run out, or for ClearAll to change the generation first.
        while (Time.time < end && gen == swept)
            yield return new WaitForSeconds(.1f);

        if (gen != swept)
        {
            // Cleared: the crystals go quietly.
            foreach (var c in raised)
            {
                // Crystals already destroyed, or whose network view is no longer valid, are
                // skipped.
                if (c == null || c.View == null || !c.View.IsValid()) continue;
                CreatedTargets.Silence(c);
                // Takes ownership of the network view before asking ZNetScene to destroy the
                // object.
                c.View.ClaimOwnership();
                ZNetScene.instance?.Destroy(c.gameObject);
            }
            yield break;
        }

        // Time's up: every crystal still standing bursts for its share.
        float r = Mathf.Max(1.2f, Tunables.Of("crystal.radius"));
        foreach (var c in raised)
        {
            if (c == null || me == null) continue;
            var pos = c.transform.position;
            WallBursts++;
            // near is a shared buffer. It's emptied before the search and copied to an array
            // afterwards, so the damage calls below work on a private copy.
            near.Clear();
            AreaReach.InRange(pos + Vector3.up * .5f, r, near, c.transform);
            var caught = near.ToArray();
            near.Clear();
            // The crystal fades before its burst damage is dealt.
            CreatedTargets.Fade(c, false);
            foreach (var m in caught)
            {
                if (!GemRuntime.Enemy(m, me)) continue;
                GemHits.Deal(m, me, dmg, pos, e);
                WallBurstHits++;
            }
        }
    }

    private static Vector3 Ground(Vector3 at) => Floor.Under(at, 2, 6);


    // --- Wandering Sparks -------------------------------------------------------------------------

    private static float GroundY(Vector3 at) => Floor.GroundY(at, 2, 8);



    // Seeded, so the same seed always walks the same paths.
    internal static List<Vector3[]> SparkPaths(Vector3 from, Vector3 dir, int n, float speed, float secs, int seed,
        float spread)
    {
        var r = new System.Random(seed);
        var paths = new List<Vector3[]>();
        // 3 s at .05 s a step is 60 steps, so each path holds 61 points including the start.
        int steps = Mathf.Max(1, Mathf.CeilToInt(secs / Tick));
        // Heading in degrees from +z toward +x, the same convention Quaternion.Euler's yaw uses
        // below.
        float aim = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        for (int i = 0; i < n; i++)
        {
            // Fanned evenly across `spread` degrees round the aim.
            float offset = n > 1 ? Mathf.Lerp(-spread * .5f, spread * .5f, i / (float)(n - 1)) : 0;
            float heading = aim + offset, left = 0;
            var pos = from; pos.y = GroundY(pos) + .25f; // just above the ground
            var path = new Vector3[steps + 1];
            path[0] = pos;
            for (int s = 1; s <= steps; s++)
            {
                // left starts at 0, so every spark picks a turn on its first step.
                left -= Tick;
                if (left <= 0)
                {
                    left = .25f;

                    // Every quarter second, up to 40 degrees either way, never more than 70 off the
                    // spark's own lane.
                    heading = Mathf.Clamp(heading + (float)(r.NextDouble() * 80 - 40),
                        aim + offset - 70, aim + offset + 70);
                }

                // Each step moves speed × .05 m, so 6 m/s covers .3 m a step. The random draws
                // come in a fixed order, so the same seed replays the same paths.
                var next = pos + Quaternion.Euler(0, heading, 0) * Vector3.forward * speed * Tick;
                pos = next; pos.y = GroundY(next) + .25f;
                path[s] = pos;
            }

            paths.Add(path);
        }

        return paths;
    }

    private static void SparksCast(Node e, Player me, Vector3 from, Vector3 flat, HitData.DamageTypes dmg)
    {
        var d = e.Def;
        // Count plus extra projectiles, at most 12, which also keeps the bits of nativeRun within
        // an int.
        int n = Mathf.Clamp(Mathf.RoundToInt(d.P("count")) + GemCast.Projectiles(e), 1, 12);
        float speed = d.P("speed") * GemCast.ShotSpeed(e);
        float secs = GemCast.Duration(e, d.P("duration"), GemCast.Scope(e));
        int seed = UnityEngine.Random.Range(1, int.MaxValue);
        // Paths start .8 m ahead of the caster's feet; the cast look plays at from.
        var pos = me.transform.position + flat * .8f;
        DropLooks.Play(DropLooks.Look.SparksCast, from, flat, 1, SpellLooks.Tone.Lightning);
        var paths = SparkPaths(pos, flat, n, speed, secs, seed, d.P("spread"));

        // A bird rides each spark; the bits of nativeRun say which sparks got one.
        var skyShots = new RavenPool.SkillShot[n];
        int nativeRun = 0;
        for (int i = 0; i < n; i++)
        {
            // The last argument marks sparks beyond the gem's base count as extras.
            skyShots[i] = RavenPool.SkillShot.Launch(paths[i][0], e, false, i >= Mathf.RoundToInt(d.P("count")));
            if (skyShots[i] != null)
            {
                skyShots[i].Damage = dmg;
                nativeRun |= 1 << i;
            }
        }

        // The seed and spread go with the look, so it can walk the same paths SparkPaths just
        // made.
        DropLooks.Play(DropLooks.Look.SparksFly, pos, flat, n, SpellLooks.Tone.Lightning, null, secs, default, speed, seed, d.P("spread"), default, nativeRun);
        SpellLooks.Runner.Go(SparksRun(e, me, paths, dmg, skyShots));
    }

    private static IEnumerator SparksRun(Node e, Player me, List<Vector3[]> paths, HitData.DamageTypes dmg,
        RavenPool.SkillShot[] birds)
    {
        var d = e.Def;
        float touch = d.P("touch"), every = d.P("every");

        // Cooldowns are kept per spark and enemy, so two sparks can strike the same enemy in the
        // same instant.
        var next = new Dictionary<(int, Character), float>(); // (spark, enemy) -> when again
        // All paths have the same length, so the first one gives the step count.
        int steps = paths.Count > 0 ? paths[0].Length : 0;
        // Stepped off the clock rather than by counting frames, so a late frame doesn't slow the sparks.
        float t0 = Time.time;
        for (int i = 0; i < steps; i++)
        {
            // Step i is due at t0 + i × .05, so step 10 lands at t0 + .5 whatever the frame rate.
            float wait = t0 + i * Tick - Time.time;
            if (wait > 0) yield return new WaitForSeconds(wait);
            if (me == null || me.IsDead()) break;
            for (int sp = 0; sp < paths.Count; sp++)
            {
                var p = paths[sp][i];
                if (birds[sp] != null) birds[sp].At = p;
                foreach (var m in GemRuntime.EnemiesNear(p, touch + .6f, me))
                {
                    var flat = m.transform.position - p; flat.y = 0;
                    if (flat.magnitude > touch + m.GetRadius()) continue;
                    if (next.TryGetValue((sp, m), out var t) && Time.time < t) continue;
                    next[(sp, m)] = Time.time + every;
                    DropLooks.Play(DropLooks.Look.SparkHit, m.GetCenterPoint(), Vector3.up, 1, SpellLooks.Tone.Lightning);
                    birds[sp]?.Hit(me);
                    // The final flag marks hits from extra sparks, matching how they were
                    // launched.
                    GemHits.DealScaled(m, me, dmg, p, e, 0, false, 1, HitTag.None, sp >= Mathf.RoundToInt(d.P("count")));
                    SparkHits++;
                }
            }
        }

        // Birds are finished whether the path ran out or the caster died.
        foreach (var s in birds) s?.Finish();
    }

    // --- Arc --------------------------------------------------------------------------------------

    private static void ArcCast(Node e, GemEvent ev, Player me, Vector3 from, HitData.DamageTypes dmg)
    {
        var d = e.Def;
        var t = ev.Target;
        if (t == null || !GemRuntime.Enemy(t, me)) return;
        // Links per chain, as GemCast.ChainTargets works them out from the "targets" number.
        int n = GemCast.ChainTargets(e, Mathf.RoundToInt(d.P("targets")), true);
        DropLooks.Play(DropLooks.Look.ArcCast, from, t.GetCenterPoint() - from, 1, SpellLooks.Tone.Lightning);
        var hit = new HashSet<Character>();
        // Each value Forks yields starts its own chain. All chains share the hit set, so an enemy
        // struck in one chain is skipped by the nearest-enemy search in later ones.
        foreach (var v in GemRuntime.Forks(t, me, d.P("jump"), e, hit))
        {
            var cur = v;
            var from2 = from;
            // Every link after the first takes the chain's own modifier.
            var dmg2 = dmg; dmg2.Modify(e.Mods.ChainMore);
            for (int h = 0; h < n && cur != null; h++)
            {
                GemBolts.Show(from2, cur.GetCenterPoint());
                DropLooks.Play(DropLooks.Look.ArcHit, cur.GetCenterPoint(), Vector3.up, 1, SpellLooks.Tone.Lightning);
                // Only the first link deals the unmodified damage.
                GemHits.Deal(cur, me, h == 0 ? dmg : dmg2, from2, e, 0, false);
                ArcHits++;
                hit.Add(cur);
                from2 = cur.GetCenterPoint();
                // The next link is the nearest enemy not yet hit within jump of the current one.
                // The chain ends early when there is none.
                cur = GemRuntime.Nearest(cur.transform.position, d.P("jump"), me, hit);
            }
        }
    }

    // --- Flame Wall -------------------------------------------------------------------------------

    private static void FlameWallCast(Node e, Player me, Vector3 at, Vector3 flat, HitData.DamageTypes dmg)
    {
        var d = e.Def;
        // Half the wall's length, scaled by area.
        float half = GemCast.Radius(e, d.P("length") * .5f);
        float secs = GemCast.Duration(e, d.P("duration"), GemCast.Scope(e));
        var across = Vector3.Cross(Vector3.up, flat).normalized;
        var ground = Ground(at);
        // Wall ends sit half the length each side of the ground point, across the aim.
        var a = ground - across * half;
        var b = ground + across * half;

        // What crossing it is worth, measured against what the wall itself deals.
        float grant = GemCast.Build(e, me, null, dmg, at, flat, 0f, false, true).m_damage.GetTotalDamage() * V(e, "infuse") / Mathf.Max(.01f, V(e, "share"));

        DropLooks.Play(DropLooks.Look.FlameWall, a, b - a, half, SpellLooks.Tone.Fire, me, secs, b, grant);
        SpellLooks.Runner.Go(FlameWallRun(e, me, a, b, secs, dmg));
    }

    /// <summary>
    /// Horizontal distance from p to the segment ab. t is clamped, so past either end the distance
    /// is to that endpoint.
    /// </summary>
    private static float ToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a; ab.y = 0;
        var ap = p - a; ap.y = 0;
        float t = Mathf.Clamp01(Vector3.Dot(ap, ab) / Mathf.Max(.0001f, ab.sqrMagnitude));
        var closest = a + ab * t; closest.y = p.y;
        var d = p - closest; d.y = 0;
        return d.magnitude;
    }

    private static IEnumerator FlameWallRun(Node e, Player me, Vector3 a, Vector3 b, float secs, HitData.DamageTypes dmg)
    {
        // Burn per half-second tick: `burn` of the hit each second.
        var tick = dmg; tick.Modify(V(e, "burn") / Mathf.Max(.01f, V(e, "share")) * .5f);
        GemCast.Periodic(ref tick, e, HitData.HitType.Burning);

        var inside = new HashSet<Character>();
        float end = Time.time + secs, nextTick = Time.time + .5f;
        var mid = (a + b) * .5f; float half = Vector3.Distance(a, b) * .5f;

        // Bumped by ClearAll, which ends the wall.
        int gen = swept;
        // A half-second patch keyed by gem id, used below to give each enemy at most one burn tick
        // per half second.
        var patch = GemHits.NewPatch(e.Def.Id, .5f);

        while (Time.time < end && me != null && !me.IsDead() && gen == swept)
        {
            var now = new HashSet<Character>();
            foreach (var m in GemRuntime.EnemiesNear(mid, half + 2, me))
            {
                // Enemies count as inside within .8 m of the line plus their own radius.
                if (ToSegment(m.transform.position, a, b) > .8f + m.GetRadius()) continue;

                // More than 3 m above or below the wall doesn't count.
                if (Mathf.Abs(m.transform.position.y - mid.y) > 3f) continue;
                now.Add(m);
                // The entry hit comes only for enemies not inside on the last pass, so stepping
                // out and back in strikes again.
                if (!inside.Contains(m))
                {
                    GemHits.Deal(m, me, dmg, m.transform.position - (b - a).normalized, e);
                    WallHits++;
                    DropLooks.Play(DropLooks.Look.FlameWallHit, m.GetCenterPoint(), Vector3.up, 1, SpellLooks.Tone.Fire);
                }
            }
            inside = now;

            if (Time.time >= nextTick)
            {
                // Stepping the tick time by a fixed .5 keeps the cadence even if a pass runs late.
                nextTick += .5f;
                foreach (var m in inside)
                {
                    if (m == null || m.IsDead()) continue;

                    // One burn tick per enemy per half second.
                    if (GemHits.DealPatch(patch, m, me, tick, HitData.HitType.Burning, true)) WallTicks++;
                }
            }

            yield return new WaitForSeconds(.1f);
        }
    }

    /// <summary>
    /// Prunes expired walls before adding the new one to the list the infusion hook checks.
    /// </summary>
    internal static void WallSeen(Vector3 a, Vector3 b, float seconds, float fire, Character owner)
    {
        walls.RemoveAll(w => Time.time > w.Until);
        walls.Add(new WallOn { A = a, B = b, Until = Time.time + seconds, Fire = fire, Owner = owner });
    }

    /// <summary>
    /// A flame wall as the infusion hook sees it: its ends, its end time, the flat fire it grants
    /// and its owner, used for the ally test.
    /// </summary>
    internal sealed class WallOn
    {
        public Vector3 A, B;
        public float Until, Fire;
        public Character Owner;
    }

    // The crossing test: does the segment from p0 to p1 cross the wall's line, between its ends and
    // within its height band. Parallel segments don't count.
    private static bool Crosses(Vector3 p0, Vector3 p1, WallOn w)
    {
        // Only from half a metre below the wall to three above it.
        float Cross(Vector2 u, Vector2 v) => u.x * v.y - u.y * v.x;
        // Only p1's height is tested, against the band around the wall's mean height.
        float y = (w.A.y + w.B.y) * .5f;
        if (p1.y < y - .5f || p1.y > y + 3f) return false;
        var a = new Vector2(w.A.x, w.A.z); var b = new Vector2(w.B.x, w.B.z);
        var c = new Vector2(p0.x, p0.z); var d = new Vector2(p1.x, p1.z);
        var r = b - a; var s = d - c;
        // A zero cross product means the movement runs parallel to the wall.
        float denom = Cross(r, s);
        if (Mathf.Abs(denom) < 1e-6f) return false;
        // t is the fraction along the wall and u the fraction along the movement; both inside 0..1
        // means the two segments meet.
        float t = Cross(c - a, s) / denom, u = Cross(c - a, r) / denom;
        return t >= 0 && t <= 1 && u >= 0 && u <= 1;
    }


    // --- Firestorm --------------------------------------------------------------------------------

    // When and where each stone falls, seeded so the same seed drops the same stones.
    internal static List<(float, Vector3)> StormStones(Vector3 centre, float radius, float secs, float rate, int seed)
    {
        var r = new System.Random(seed);
        var stones = new List<(float, Vector3)>();
        // 3 s at 4 a second gives 12 stones, and at least one always falls.
        int n = Mathf.Max(1, Mathf.RoundToInt(secs * rate));
        for (int i = 0; i < n; i++)
        {
            float angle = (float)(r.NextDouble() * 360);

            // sqrt for a uniform spread over the disc; .9 keeps stones inside its edge.
            float dist = radius * Mathf.Sqrt((float)r.NextDouble()) * .9f;
            var at = centre + Quaternion.Euler(0, angle, 0) * Vector3.forward * dist;
            at.y = GroundY(at);

            // Stone i falls at .4 + i/rate plus up to .12 s of jitter: at rate 4, the first at
            // .4–.52 s and the twelfth at 3.15–3.27 s. FirestormRun waits in list order, so a
            // stone due earlier than the one before it falls at once.
            stones.Add((.4f + i / rate + (float)(r.NextDouble() * .12), at));
        }

        return stones;
    }

    private static void FirestormCast(Node e, Player me, Vector3 at, HitData.DamageTypes dmg)
    {
        var d = e.Def;
        var ground = Ground(at);
        float radius = GemCast.Radius(e, d.P("radius"));
        float secs = GemCast.Duration(e, d.P("duration"), GemCast.Scope(e));
        float rate = d.P("rate"); int seed = UnityEngine.Random.Range(1, int.MaxValue);

        // The same seed goes to the look, so the shown stones match the ones StormStones places.
        DropLooks.Play(DropLooks.Look.Firestorm, ground, Vector3.up, radius, SpellLooks.Tone.Fire, null, secs, default, rate, seed);
        // Each stone's strike radius is scaled by area like the storm's own radius.
        SpellLooks.Runner.Go(FirestormRun(e, me, StormStones(ground, radius, secs, rate, seed),
            GemCast.Radius(e, d.P("stone")), dmg));
    }

    private static IEnumerator FirestormRun(Node e, Player me, List<(float, Vector3)> stones, float stoneR,
        HitData.DamageTypes dmg)
    {
        var t0 = Time.time;
        int gen = swept;

        foreach (var (delay, at) in stones)
        {
            float wait = t0 + delay + StoneFall - Time.time;
            if (wait > 0) yield return new WaitForSeconds(wait);
            // Stops dropping once the caster is gone or dead, or once ClearAll has run.
            if (me == null || me.IsDead() || gen != swept) break;

            Stones++;
            foreach (var m in GemRuntime.EnemiesNear(at, stoneR, me))
            {
                GemHits.Deal(m, me, dmg, at, e);
                StoneHits++;
            }

            // One ground impact per stone, after the enemy hits.
            GemHits.Ground(e, me, at, dmg);
        }
    }

    // --- Living Bomb ------------------------------------------------------------------------------

    private static int Jumps(Node e) => Mathf.Max(0, Mathf.RoundToInt(e.Def.P("jumps")) + GemCast.Chains(e));

    /// <summary>
    /// Starts the bolt look and the coroutine that lands the seed when the bolt arrives.
    /// </summary>
    private static void BombBolt(Node e, Player me, Vector3 from, Character t, HitData.DamageTypes dmg, int jumps)
    {
        var to = t.GetCenterPoint();
        DropLooks.Play(DropLooks.Look.BombBolt, from, to - from, 1, SpellLooks.Tone.Fire, null, 0, to, BombSpeed);
        SpellLooks.Runner.Go(BombFly(e, me, t, Vector3.Distance(from, to) / BombSpeed, dmg, jumps));
    }

    private static IEnumerator BombFly(Node e, Player me, Character t, float flight,
        HitData.DamageTypes dmg, int jumps)
    {
        yield return new WaitForSeconds(flight);
        // No seed if the target died or vanished in flight.
        if (me == null || t == null || t.IsDead()) yield break;

        float fuse = e.Def.P("fuse");

        Seeds++;
        DropLooks.Play(DropLooks.Look.BombSeed, t.GetCenterPoint(), Vector3.up, 1, SpellLooks.Tone.Fire, t, fuse);

        var last = t.GetCenterPoint();
        float end = Time.time + fuse;
        // The fuse tracks the target's position; its death or removal ends the fuse early and the
        // burst happens where it was last seen.
        while (Time.time < end)
        {
            if (t == null || t.IsDead()) break;
            last = t.GetCenterPoint();
            yield return new WaitForSeconds(.1f);
        }

        if (me == null) yield break;
        float radius = GemCast.Radius(e, e.Def.P("radius"));
        BombBursts++;
        DropLooks.Play(DropLooks.Look.BombBurst, last, Vector3.up, radius, SpellLooks.Tone.Fire);

        // The burst strikes every enemy in the radius, including the one carrying the seed.
        foreach (var m in GemRuntime.EnemiesNear(last, radius, me))
        {
            GemHits.Deal(m, me, dmg, last, e);
        }

        if (jumps <= 0) yield break;
        // Only the seeded enemy is excluded, so another enemy caught in the burst may be the next
        // host.
        var hit = new HashSet<Character>();
        if (t != null) hit.Add(t);
        var next = GemRuntime.Nearest(last, e.Def.P("jump"), me, hit);
        // Each jump plants a fresh seed with one less jump, until jumps reaches 0 or no enemy is
        // within jump.
        if (next != null) BombBolt(e, me, last, next, dmg, jumps - 1);
    }
    /// <summary>
    /// True only while the stored end time is still ahead.
    /// </summary>
    public static bool Marked(Character c) => c != null && marked.TryGetValue(c, out var t) && Time.time < t;

    // --- Contagion --------------------------------------------------------------------------------

    // On first infection the aimed enemy starts being watched; a repeat infection only renews the mark.
    private static void ContagionCast(Node e, Player me, Vector3 from, Character t, HitData.DamageTypes dmg)
    {
        DropLooks.Play(DropLooks.Look.ContagionBolt, from, Vector3.up, 1, SpellLooks.Tone.Poison, null, 0, t.GetCenterPoint());
        Infect(e, me, t, from, dmg);
    }

    private static void Infect(Node e, Player me, Character t, Vector3 from, HitData.DamageTypes dmg)
    {
        float secs = GemCast.Duration(e, e.Def.P("duration"), GemCast.Scope(e));
        GemHits.Deal(t, me, dmg, from, e);
        // Read before the mark is renewed, so only a first mark starts a watcher. A renewal just
        // moves the end time, which the running Watch reads on its next pass.
        bool fresh = !Marked(t);
        marked[t] = Time.time + secs;
        Marks++;
        DropLooks.Play(DropLooks.Look.ContagionMark, t.GetCenterPoint(), Vector3.up, 1, SpellLooks.Tone.Poison, t, secs);
        if (fresh) SpellLooks.Runner.Go(Watch(e, me, t, dmg));
    }

    private static IEnumerator Watch(Node e, Player me, Character t, HitData.DamageTypes dmg)
    {
        var last = t.GetCenterPoint();
        // Re-reads the end time each pass, so renewals extend the watch.
        while (me != null && marked.TryGetValue(t, out var until) && Time.time < until)
        {
            // Unity's null, so the creature's own removal also counts.
            if (t == null || t.IsDead()) { marked.Remove(t); Spread(e, me, last, t, dmg); yield break; }
            last = t.GetCenterPoint();
            yield return new WaitForSeconds(.1f);
        }

        // The mark ran out or the caster is gone, with no spread.
        marked.Remove(t);
    }

    private static void Spread(Node e, Player me, Vector3 at, Character dead, HitData.DamageTypes dmg)
    {
        float r = GemCast.Radius(e, e.Def.P("radius"));
        Spreads++;
        DropLooks.Play(DropLooks.Look.ContagionSpread, at, Vector3.up, r, SpellLooks.Tone.Poison);
        foreach (var m in GemRuntime.EnemiesNear(at, r, me))
        {
            // Every enemy in the radius except the dead one is struck and marked. Their own deaths
            // while marked spread again, so the poison can walk through a crowd.
            if (m == dead) continue;
            DropLooks.Play(DropLooks.Look.ContagionBolt, at, Vector3.up, 1, SpellLooks.Tone.Poison, null, 0, m.GetCenterPoint(), 1);
            Infect(e, me, m, at, dmg);
        }
    }

    // --- Bonestorm --------------------------------------------------------------------------------

    private static GameObject SpikePrefab()
    {
        // Returns the first of the listed prefabs that exists and carries a Projectile, and caches
        // it; null when none resolves.
        if (spikePrefab != null) return spikePrefab;
        string[] ids = { "Turret_projectilebone", "bow_projectile_bone", "staff_iceshard_projectile" };
        foreach (var id in ids)
        {
            var p = ZNetScene.instance?.GetPrefab(id);
            if (p != null && p.GetComponent<Projectile>() != null) return spikePrefab = p;
        }

        return null;
    }

    private static void BonestormCast(Node e, Player me, bool triggered, HitData.DamageTypes dmg)
    {
        var d = e.Def;
        int plus = GemCast.Projectiles(e);
        if (triggered)
        {
            // A triggered cast skips growing and looses the base spikes plus extras at once. Only
            // the base count is native.
            Loose(e, me, Mathf.RoundToInt(d.P("spikes")) + plus, dmg, Mathf.RoundToInt(d.P("spikes")));
            return;
        }

        // An untriggered cast while spikes are growing is ignored.
        if (growing) return;
        // The cap is the base limit plus extra projectiles, at least 1.
        SpellLooks.Runner.Go(Grow(e, me, Mathf.Max(1, Mathf.RoundToInt(d.P("limit")) + plus), dmg));
    }

    private static IEnumerator Grow(Node e, Player me, int limit, HitData.DamageTypes dmg)
    {
        growing = true;
        // Growing starts with one spike already formed.
        int n = 1;
        float grow = e.Def.P("grow");

        // Full, it holds in the hand until the button comes up or a second and a half passes.
        float full = -1;
        try
        {
            DropLooks.Play(DropLooks.Look.BoneForm, me.GetCenterPoint(), Vector3.up, n, SpellLooks.Tone.Physical, me, 6);

            float next = Time.time + grow;
            // Keeps growing while either attack button is held, or while TestHold is set.
            while (me != null && !me.IsDead() && (me.m_secondaryAttackHold || me.m_attackHold || TestHold))
            {
                if (n < limit && Time.time >= next)
                {
                    n++; next = Time.time + grow;
                    DropLooks.Play(DropLooks.Look.BoneForm, me.GetCenterPoint(), Vector3.up, n, SpellLooks.Tone.Physical, me, 6);
                }

                // Once full, the spikes are loosed after 1.5 s even if the button is still held.
                if (n >= limit)
                {
                    if (full < 0) full = Time.time;
                    else if (Time.time - full > 1.5f) break;
                }

                // Checked every frame.
                yield return null;
            }
        }
        finally { growing = false; }

        // Spikes are loosed only if the caster is still alive; native here is the base limit.
        if (me != null && !me.IsDead())
            Loose(e, me, n, dmg, Mathf.RoundToInt(e.Def.P("limit")));
    }

    private static void Loose(Node e, Player me, int n, HitData.DamageTypes dmg, int native)
    {
        var d = e.Def;
        var prefab = SpikePrefab();

        var from = SpellGems.Tip(me) + Vector3.up * .2f;
        var aim = SpellGems.Aim(me);
        // A test aim target overrides the player's aim.
        if (SpellGems.TestAim)
        {
            var ray = (SpellGems.TestAim.GetCenterPoint() - from);
            aim = ray.normalized;
        }

        DropLooks.Play(DropLooks.Look.BoneLoose, from, aim, n, SpellLooks.Tone.Physical, me);
        // LastSpikes and the loose look are set even when no spike prefab is found.
        LastSpikes = n;
        if (prefab == null) return;

        // One build per volley, shared by every spike.
        var hit = GemCast.Build(e, me, null, dmg, from, aim, 0f, true, false);
        float speed = d.P("speed"), fan = d.P("fan");
        for (int i = 0; i < n; i++)
        {
            // Eight spikes across 30 degrees leave 30/7, about 4.3 degrees, apart; a single spike
            // flies straight.
            var dir = Quaternion.AngleAxis(n > 1 ? Mathf.Lerp(-fan * .5f, fan * .5f, i / (float)(n - 1)) : 0,
                Vector3.up) * aim;
            var p = GemRuntime.Shoot(prefab, me, from, dir, speed, hit, e);

            // Spikes past the native count don't proc.
            if (i >= native) ProjectileAdrenaline.Suppress(p);

            if (p != null)
            {
                p.m_aoe = 0;
                p.m_rayRadius = Mathf.Max(p.m_rayRadius, .25f);
                SkillFlight.Arc(p, d.P("range"), d.P("speed"));
                SpikesLoosed++;
            }
        }
    }

    // --- Comet ------------------------------------------------------------------------------------

    public static int CometLimit(Node e) => e != null ? GemCast.Limit(e, e.Def.P("limit")) : 1;

    /// <summary>
    /// Only for gems in RowLimited. It uses the scheme node at the given key when that node holds
    /// the same gem, so its mods count, and otherwise the definition alone. The limit is returned
    /// as text.
    /// </summary>
    internal static string LimitWord(GemDef d, string at)
    {
        if (d == null || !RowLimited.Contains(d.Id)) return null;
        var e = at != null && GemPlayer.Scheme != null && GemPlayer.Scheme.Nodes.TryGetValue(at, out var n) && n.Def?.Id == d.Id ? n : null;
        return (e != null ? GemCast.Limit(e, d.P("limit")) : GemCast.Limit(d, d.P("limit"))).ToString();
    }

    public static int CometsFalling(Player who)
    {
        // Drops landed comets and ones whose player is gone, then counts the rest for who.
        comets.RemoveAll(c => c.Key == null || c.Value <= Time.time);
        int n = 0;
        foreach (var c in comets) if (c.Key == who) n++;
        return n;
    }

    private static void CometCast(Node e, Player me, Vector3 at, HitData.DamageTypes dmg)
    {
        var d = e.Def;
        var ground = Ground(at);
        float r = GemCast.Radius(e, d.P("radius"));
        // Skill speed shortens the delay: 1.5 s with +30% becomes about 1.15 s. The divisor never
        // goes under .25, so the delay is at most four times its base.
        float delay = d.P("delay") / Mathf.Max(.25f, 1 + (GemCast.With(e)?.Get(Stat.SkillSpeedPct, GemCast.Scope(e)) ?? 0));
        LastDelay = delay;
        // Recorded until it lands, so CanRun and WhyNot count it against the limit.
        comets.Add(new KeyValuePair<Player, float>(me, Time.time + delay));

        DropLooks.Play(DropLooks.Look.Comet, ground, Vector3.up, r, SpellLooks.Tone.Fire, null, delay, default);
        SpellLooks.Runner.Go(CometFall(e, me, ground, r, delay, dmg));
    }

    private static IEnumerator CometFall(Node e, Player me, Vector3 at, float r, float delay, HitData.DamageTypes dmg)
    {
        yield return new WaitForSeconds(delay);
        // A comet whose caster is gone does no damage.
        if (me == null) yield break;
        foreach (var m in GemRuntime.EnemiesNear(at, r, me))
        {
            // The gem's push goes with each hit to throw enemies back.
            GemHits.Deal(m, me, dmg, at, e, e.Def.P("push"));
            CometHits++;
        }

        GemHits.Ground(e, me, at, dmg); // the ground boom, same as the firestorm's stones
    }

    public static void ClearAll()
    {
        // Bumping the generation ends the wall and firestorm coroutines on their next check; ice
        // crystals are then removed without bursting.
        swept++;
        // End looks play at each orb's stop point. OrbRun then finds its orb gone and plays no
        // second end look.
        foreach (var o in orbs) DropLooks.Play(DropLooks.Look.OrbEnd, o.To, Vector3.up, 1, SpellLooks.Tone.Lightning, null, 0, default, 0, o.Id);
        orbs.Clear();
        walls.Clear();
        marked.Clear();
        comets.Clear();
        growing = false;
        DropLooks.Sweep();
    }

    // --- Flame Wall infusion ----------------------------------------------------------------------

    [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    private static class Infuse
    {
        /// <summary>
        /// Runs after every projectile's FixedUpdate, so it returns as early as possible.
        /// </summary>
        private static void Postfix(Projectile __instance)
        {
            // With no wall standing, nothing below runs and no table is touched.
            if (walls.Count == 0 || __instance == null) return;
            try
            {
                var me = Player.m_localPlayer;
                // Only projectiles the local player fired and whose network view this client owns.
                if (me == null || __instance.m_owner != me || __instance.m_nview == null || !__instance.m_nview.IsOwner())
                    return;
                // A projectile seen for the first time gets a box at its current position, so its
                // first frame moves nothing and can't cross a wall.
                var box = lastPos.GetValue(__instance, _ => new Box { P = __instance.transform.position });
                // The position is updated before the infused check, so the crossing test always
                // covers just the last frame.
                var before = box.P; var now = __instance.transform.position; box.P = now;
                if (infused.TryGetValue(__instance, out _)) return;
                foreach (var w in walls)
                {
                    if (Time.time > w.Until || w.Fire <= 0) continue;
                    // Someone else's wall counts only if its owner is a player allied with the
                    // local player.
                    if (w.Owner != me)
                    {
                        if (!(w.Owner is Player nearby) || !Auras.Allied(me, nearby)) continue;
                    }

                    if (!Crosses(before, now, w)) continue;
                    infused.Add(__instance, null);
                    // Adds the wall's flat fire to the projectile's own damage, once, then stops
                    // at the first wall crossed.
                    __instance.m_damage.m_fire += w.Fire;
                    Infused++;
                    DropLooks.Play(DropLooks.Look.FlameInfuse, now, __instance.m_vel, 1, SpellLooks.Tone.Fire, null, Mathf.Max(.3f, __instance.m_ttl), default, 0, 0, 0, __instance.m_nview.GetZDO().m_uid);
                    break;
                }
            }
            catch (Exception ex) { Guard.Report("spell: flame wall", ex); }
        }
    }

    // --- Exit hooks -------------------------------------------------------------------------------

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    private static class Exit
    {
        /// <summary>
        /// Runs before the network shuts down, so nothing tracked survives into the next world. The
        /// swept generation is left as it is.
        /// </summary>
        private static void Prefix()
        {
            // Everything here refers into the world being left.
            orbs.Clear(); bolts.Clear(); walls.Clear(); marked.Clear(); comets.Clear();
            growing = false;
            boltPrefab = null; spikePrefab = null;
        }
    }

    /// <summary>
    /// A mutable holder, so the last position can be updated in place inside the weak table.
    /// </summary>
    private sealed class Box { public Vector3 P; }
}
}
