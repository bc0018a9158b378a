/*
 * Defines three staff spells as gem definitions and runs them when they are cast. Run works out
 * one flat heading from the caster and hands off to a cast method for each spell. Each cast starts
 * coroutines on SpellLooks.Runner that move the sphere, barrels or orbs every frame or every 0.05
 * s and apply their effects. The counter swept is a generation number: every coroutine copies it
 * at start and stops once ClearAll bumps it. The live list and the ended set track sphere objects,
 * which the chain patch reads.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Ravens;
using UnityEngine;

namespace PassiveTree.Gems;

// The three staff spells that are not shots, each a shape rather than a bigger bullet:
//
//   hydrosphere   a sphere of water that crawls along the ground while everyone it touches is wet,
//                 ticking frost damage on the enemies inside. Chaining projectiles that reach it leap
//                 on from it to the next enemy.
//   tar barrel    a barrel of tar that rolls straight ahead along the ground and bursts, tarring everyone
//                 within reach and pushing the enemies; with pierce or chain it rolls on through them.
//   volatile dead  consumes the fresh corpses around the aim, or the kill's, and each gives back a fiery
//                 orb that seeks the nearest enemy and bursts for a share of the corpse's maximum health.
public static class NewSpells
{
    /// <summary>
    /// Every id this class answers to, including two staff ids that Brands runs; Is searches this
    /// array.
    /// </summary>
    internal static readonly string[] Ids =
    {
        Hydro, Barrel, Volatile, "spell-ragnarok-brand", "spell-rot-brand",
    };
    /// <summary>
    /// The same ids as Ids, without the tar barrel.
    /// </summary>
    internal static readonly string[] AnyStaff =
    {
        Hydro, Volatile, "spell-ragnarok-brand", "spell-rot-brand",
    };

    public const string Hydro = "spell-hydrosphere";
    public const string Barrel = "spell-tar-barrel";
    public const string Volatile = "spell-volatile-dead";

    /// <summary>
    /// Running tallies bumped by the casts and hits below; nothing in this class resets them.
    /// </summary>
    public static int Spheres, Wetted, HydroTicks, Relays, Barrels, BarrelBursts, Tarred, Pushed, Orbs, OrbHits, CorpsesSpent;
    /// <summary>
    /// Distance from the centre of the latest hydrosphere tick to the nearest enemy, or
    /// float.MaxValue when that tick found none.
    /// </summary>
    public static float HydroNearest;
    /// <summary>
    /// Where the most recent barrel burst happened; it is set together with LastBurst.
    /// </summary>
    public static Vector3 LastBurstAt;
    /// <summary>
    /// Generation number: coroutines store it when they start and quit as soon as it differs, so
    /// one increment in ClearAll ends every running sphere, barrel and orb.
    /// </summary>
    static int swept;

    /// <summary>
    /// Builds a definition that is always an effect and always tagged Spell on top of the tags
    /// given.
    /// </summary>
    static GemDef Sp(string id, string name, Tag tags, Ctx needs, Ctx any, HitData.DamageType takes,
                     string clip, string glyph, string text) =>
        new()
        {
            Id = id, Name = name, Role = Role.Effect, Tags = tags | Tag.Spell, Needs = needs, NeedsAny = any,
            Takes = takes, Clip = clip, Glyph = glyph, Text = text,
        };

    /// <summary>
    /// An empty subject list becomes null rather than an empty array, so Inc and Flat without
    /// subjects store no Overs at all.
    /// </summary>
    static Mod Inc(Stat s, float v, params Subject[] over) => new(s, v)
        { Form = Form.Inc, Overs = over.Length is 0 ? null : over };

    static Mod Flat(Stat s, float v, params Subject[] over) => new(s, v)
        { Form = Form.Flat, Overs = over.Length is 0 ? null : over };

    const float SizeS = 8f, SizeM = 15f, SizeL = 25f;

    /// <summary>
    /// Sets the definition's own mods in place and returns the same object, so it can wrap a
    /// builder chain.
    /// </summary>
    static GemDef Own(GemDef d, params Mod[] own)
    {
        d.Own = own;
        return d;
    }

    /// <summary>
    /// Lazy: each enumeration runs Three again and so builds fresh definition objects, then yields
    /// whatever Brands.Defs yields.
    /// </summary>
    internal static IEnumerable<GemDef> OwnGems() => Three().Concat(Brands.Defs());

    static IEnumerable<GemDef> Three()
    {
        // Each Num sets a tunable that the cast code reads through P and that the text shows in
        // braces; here only share passes true as the flag. The own mods raise effect duration and
        // area, each by 0.25 in Inc form.
        yield return Own(Sp(Hydro, "Hydrosphere", Tag.Damage | Tag.Area | Tag.Duration | Tag.Cold | Tag.Periodic,
            Ctx.None, Ctx.None, HitData.DamageType.Frost, "staff_fireball0",
            "v2:wet",
            "A huge sphere of water, {radius} m across its middle, crawls the way you aim for {duration} s. "
            + "Everyone it touches is wet, friend or foe, you too; enemies inside take {share} of the "
            + "weapon's frost damage every {every} s. Your chaining projectiles take it for a link and "
            + "leap on from it.")
            .Num("share", 0.04f, true).Num("radius", 2.5f, false).Num("speed", 1.2f, false)
            .Num("duration", 6f, false).Num("every", 0.5f, false).Num("cost", SizeM, false),
            Inc(Stat.EffectDurationPct, 0.25f), Inc(Stat.AreaPct, 0.25f));

        // The damage type is left at default because the barrel deals no damage, only tar and a
        // push. A speed of 8 rolls 0.4 m per 0.05 s tick before shot-speed scaling, so the 20 m
        // reach takes 50 ticks, or 2.5 s.
        yield return Own(Sp(Barrel, "Tar Barrel", Tag.Area | Tag.Projectile | Tag.Knockback,
            Ctx.None, Ctx.None, default, "staff_fireball0",
            "v2:asc-node-mead-barrel",
            "Rolls a barrel of tar straight along the ground, up to {range} m. It bursts on an obstacle or an "
            + "enemy, or at its reach, tarring everyone within {radius} m - friend or foe, you too - and "
            + "shoving the enemies.")
            .Num("range", 20f, false).Num("speed", 8f, false).Num("radius", 4f, false)
            .Num("push", 40f, false).Num("cost", 8f, false),
            Inc(Stat.AreaPct, 0.25f), Inc(Stat.ProjectileSpeedPct, 0.25f));

        // The seek range reuses SizeM, 15 m, and the cost uses SizeL; share and boss are the
        // flagged numbers.
        yield return Own(Sp(Volatile, "Volatile Dead", Tag.Damage | Tag.Area | Tag.Projectile | Tag.Ailment | Tag.Fire,
            Ctx.None, Ctx.Target | Ctx.Position | Ctx.Death, default, "staff_summon",
            "v2:converging-afflictions",
            "Up to {count} fresh corpses within {range} m of the aimed point, or the corpse of the kill, each "
            + "loose a fiery orb that seeks the nearest enemy and bursts for {share} of the corpse's maximum "
            + "health as fire damage to enemies within {radius} m. Bosses' corpses give {boss} of that. The "
            + "corpses are spent. No corpse, no cast.")
            .Num("count", 3f, false).Num("share", 0.05f, true).Num("boss", 0.25f, true)
            .Num("radius", 2f, false).Num("range", 8f, false).Num("speed", 9f, false).Num("seek", SizeM, false)
            .Num("cost", SizeL, false),
            Flat(Stat.ExtraProjectiles, 1f), Inc(Stat.AreaPct, 0.25f));
    }

    /// <summary>
    /// A linear search over Ids, so brand ids count too.
    /// </summary>
    public static bool Is(string id) => System.Array.IndexOf(Ids, id) >= 0;

    /// <summary>
    /// Gate checked before a cast: every other spell always runs. Volatile Dead runs when the event
    /// carries a kill with positive maximum health, or when at least one corpse lies within range
    /// of the event position; one corpse is enough, so only one is asked for.
    /// </summary>
    public static bool CanRun(Node e, GemEvent ev, Player me) =>
        e.Def.Id != Volatile || ev.DeathMaxHp > 0f || SpellGems.CorpsesNear(ev.Pos, e.Def.P("range"), 1).Count > 0;

    /// <summary>
    /// Returns a localized reason for Volatile Dead when no corpse lies within range of the aimed
    /// point, otherwise null; unlike CanRun it does not take a kill into account.
    /// </summary>
    internal static string WhyNot(Node n, Player p, Vector3 point) =>
        n.Def.Id == Volatile && SpellGems.CorpsesNear(point, n.Def.P("range"), 1).Count is 0
            ? L.Id("gem.spell.no-corpse", "No corpse near the aim")
            : null;

    /// <summary>
    /// Entry point for every id in Ids: works out the start point and flat heading once, then
    /// dispatches; the hydrosphere and the barrel use the heading, while Volatile Dead only uses a
    /// point.
    /// </summary>
    internal static void Run(Node e, GemEvent ev, Player me, bool triggered, HitData.DamageTypes dmg, Vector3 at)
    {
        GemDef d = e.Def;
        // Triggered casts start 0.4 m above the caster's centre; manual casts start at the staff
        // tip.
        Vector3 from = triggered ? me.GetCenterPoint() + Vector3.up * 0.4f : SpellGems.Tip(me);
        // Aim priority: a living target first, then the event position for a triggered cast, then
        // the player's own aim.
        Vector3 aim = ev.Target != null && !ev.Target.IsDead() ? ev.Target.GetCenterPoint() - from
                      : triggered ? ev.Pos - from : SpellGems.Aim(me);
        Vector3 flat = new(aim.x, 0f, aim.z);
        // Only the horizontal part counts. When it is shorter than 0.01, as when aiming straight
        // down, the caster's facing is used instead.
        flat = flat.sqrMagnitude > 1e-4f ? flat.normalized : me.transform.forward;
        switch (d.Id)
        {
            case Hydro: HydroCast(e, me, from, flat, dmg); return;
            case Barrel: BarrelCast(e, me, from, flat); return;
            // Volatile Dead centres its corpse search on the event position when triggered,
            // otherwise on the passed point at.
            case Volatile: VolatileCast(e, ev, me, triggered ? ev.Pos : at); return;
        }
        // The branded staffs (Brands).
        if (Brands.Is(d.Id))
            Brands.Run(e, ev, me, triggered, dmg, ev.Target != null && !ev.Target.IsDead() ? ev.Target.transform.position : at);
    }

    /// <summary>
    /// Ground height under a point, used to keep spheres and barrels on the floor.
    /// </summary>
    static float GroundY(Vector3 at) => Floor.GroundY(at, 2f, 8f);

    /// <summary>
    /// A shared buffer that every Everyone call clears and refills.
    /// </summary>
    static readonly System.Collections.Generic.List<Character> all = new();

    /// <summary>
    /// Returns every living character within reach of the point, the caster and allies included,
    /// comparing squared distances. The result is the shared buffer, so callers copy it with
    /// ToArray before doing anything that could call Everyone again.
    /// </summary>
    static List<Character> Everyone(Vector3 at, float reach)
    {
        all.Clear();
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && !c.IsDead() && (c.GetCenterPoint() - at).sqrMagnitude <= reach * reach) all.Add(c);
        return all;
    }

    #region The hydrosphere

    /// <summary>
    /// The sphere's world object: each frame it moves itself along its line. It removes and
    /// destroys itself 0.1 s after its lifetime ends, or as soon as its id is in ended.
    /// </summary>
    internal sealed class Sphere : MonoBehaviour
    {
        public Vector3 From, To;
        public float Born, Secs, Radius;
        public Character Owner;
        public int Id;

        void Update()
        {
            if (Time.time > Born + Secs + 0.1f || ended.Contains(Id))
            {
                live.Remove(this);
                Destroy(gameObject);
                return;
            }
            transform.position = SphereAt(From, To, Born, Secs, Radius, Time.time);
        }

        /// <summary>
        /// Keeps live free of spheres destroyed by other means.
        /// </summary>
        void OnDestroy() => live.Remove(this);
    }

    /// <summary>
    /// The spheres that ChainSphere and the relay patch search.
    /// </summary>
    static readonly List<Sphere> live = new();
    /// <summary>
    /// Ids of spheres that their own Update should tear down.
    /// </summary>
    static readonly HashSet<int> ended = new();

    /// <summary>Where a sphere is at a given moment: along its line, 0.8 of its radius above the ground.</summary>
    internal static Vector3 SphereAt(Vector3 from, Vector3 to, float born, float secs, float radius, float now)
    {
        // Progress is the elapsed share of the life, clamped to 0..1; a life of 0.01 s or less
        // jumps straight to the end. Example: going from x=0 to x=7.2 over 6 s, at 3 s the sphere
        // is at x=3.6, and with radius 2.5 its centre sits 2 m above the ground.
        Vector3 at = Vector3.Lerp(from, to, secs > 0.01f ? Mathf.Clamp01((now - born) / secs) : 1f);
        at.y = GroundY(at) + radius * 0.8f;
        return at;
    }

    /// <summary>Spheres perceivable right now, destroyed ones not counted.</summary>
    public static int SpheresAlive
    {
        get
        {
            // Destroyed Unity objects compare equal to null, so this prunes them before counting.
            live.RemoveAll(s => s == null);
            return live.Count;
        }
    }

    /// <summary>
    /// Make the sphere visible and trackable at once, where it is cast.
    /// </summary>
    internal static Sphere SphereSeen(Vector3 from, Vector3 to, float secs, float radius, Character owner, int id)
    {
        var go = new GameObject("PT_Hydrosphere");
        var s = go.AddComponent<Sphere>();
        (s.From, s.To, s.Born, s.Secs, s.Radius, s.Owner, s.Id) =
            (from, to, Time.time, secs, radius, owner, id);
        // Placed at once rather than waiting for the first Update, so it can be found in the same
        // frame.
        go.transform.position = SphereAt(from, to, s.Born, secs, radius, Time.time);
        live.Add(s);
        return s;
    }

    internal static void SphereEnded(int id)
    {
        ended.Add(id);
        // The set stays bounded: once it holds more than 64 ids it is emptied all at once.
        if (ended.Count > 64) ended.Clear();
    }

    /// <summary>
    /// True for the same character or for two allied players; false if either is null, so a sphere
    /// without an owner never serves as a link.
    /// </summary>
    static bool Friendly(Character owner, Character of) =>
        owner != null && of != null
        && (owner == of || (owner is Player p && of is Player q && Auras.Allied(p, q)));

    /// <summary>
    /// Picks the nearest live sphere that is friendly to owner, not yet in seen, and within range.
    /// bestD starts at range squared, so only spheres within range can win.
    /// </summary>
    internal static GameObject ChainSphere(Vector3 from, float range, Character owner, HashSet<GameObject> seen, out Vector3 point)
    {
        point = default;
        Sphere best = null;
        float bestD = range * range;
        if (live.Count is 0) return null;
        foreach (Sphere s in live)
        {
            if (s == null || !Friendly(s.Owner, owner)) continue;
            if (seen != null && seen.Contains(s.gameObject)) continue;
            float d = (s.transform.position - from).sqrMagnitude;
            // Spheres closer than their radius plus 0.5 m are skipped, so a shot already at a
            // sphere does not pick it. Example: with radius 2.5 and range 10, a sphere 2 m away is
            // skipped and one 6 m away beats one 8 m away.
            if (d > bestD || d < (s.Radius + 0.5f) * (s.Radius + 0.5f)) continue;
            best = s;
            bestD = d;
        }
        if (best == null) return null;
        point = best.transform.position;
        return best.gameObject;
    }

    /// <summary>
    /// A projectile that reaches the sphere it was sent to chain from leaps on to the next enemy near it.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.FixedUpdate))]
    static class Relay
    {
        /// <summary>
        /// Runs after every projectile physics step. Only the network owner of a shot steers it,
        /// and only shots whose ProjMods still hold a sphere.
        /// </summary>
        static void Postfix(Projectile __instance)
        {
            if (live.Count is 0 || __instance == null) return;
            try
            {
                ProjMods m = __instance.GetComponent<ProjMods>();
                if (m == null || m.Sphere == null || __instance.m_nview == null || !__instance.m_nview.IsValid()
                    || !__instance.m_nview.IsOwner()) return;
                var sphere = m.Sphere.GetComponent<Sphere>();
                // The sphere object has lost its component, so it is forgotten and later frames
                // skip the check.
                if (sphere == null) { m.Sphere = null; return; }
                Vector3 at = __instance.transform.position;
                // Nothing happens until the shot is within the sphere's radius of its centre.
                if ((at - sphere.transform.position).sqrMagnitude > sphere.Radius * sphere.Radius) return;
                // Spent once per shot, whether or not anything is there to jump to.
                m.Sphere = null;
                Relays++;
                NewLooks.Play(NewLooks.Look.Chain, at, Vector3.up, 1f, SpellLooks.Tone.Frost);
                // The next target is picked from the sphere's centre, not from the shot's
                // position, with m.Hit passed along.
                Character host = ProjectileMods.NextChainTarget(sphere.transform.position, __instance.m_owner, m.Hit);
                if (host == null) return;
                // At least 20 units per second is kept so a slow shot still carries on; the aim
                // falls back to the shot's facing when it is nearly still.
                float speed = Mathf.Max(__instance.m_vel.magnitude, 20f);
                Vector3 aim = ProjectileMods.AimAt(at, host, speed, __instance.m_gravity,
                    __instance.m_vel.sqrMagnitude > 0.01f ? __instance.m_vel.normalized : __instance.transform.forward);
                __instance.m_vel = aim * speed;
                __instance.transform.rotation = Quaternion.LookRotation(aim);
            }
            catch (System.Exception e) { Guard.Report("spell: hydrosphere relay", e); }
        }
    }

    // Spheres are GameObjects in the world scene: a world swap must not carry one into the next world,
    // or `SpheresAlive` and the chain would find a sphere from the last one.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    static class Exit
    {
        /// <summary>
        /// Runs before network shutdown, emptying both sphere collections.
        /// </summary>
        static void Prefix()
        {
            foreach (Sphere s in live.ToArray()) if (s != null) UnityEngine.Object.Destroy(s.gameObject);
            live.Clear();
            ended.Clear();
        }
    }

    /// <summary>
    /// Everything a running sphere needs, captured once at cast time.
    /// </summary>
    sealed class HydroOn
    {
        public Node E;
        public HitData.DamageTypes Tick;
        public Vector3 From, To;
        public float Born, Secs, Radius;
        public int Id;
    }

    static void HydroCast(Node e, Player me, Vector3 from, Vector3 flat, HitData.DamageTypes dmg)
    {
        GemDef d = e.Def;
        // Radius and duration go through the gem's modifiers; the crawl speed is scaled by shot
        // speed.
        float radius = GemCast.Radius(e, d.P("radius")), secs = GemCast.Duration(e, d.P("duration"), GemCast.Scope(e));
        float step = d.P("speed") * GemCast.ShotSpeed(e);
        // The sphere starts one radius plus 0.6 m ahead of the caster, so its edge begins 0.6 m
        // clear of the caster's position.
        Vector3 start = me.transform.position + flat * (radius + 0.6f);
        Vector3 to = start + flat * step * secs;
        // A ray at the sphere's centre height along its path shortens the trip so it stops one
        // radius short of a wall. Example: radius 2.5, speed 1.2 and 6 s give 7.2 m; a wall 5 m
        // away cuts the path to 2.5 m, and a wall nearer than 2.5 m leaves the sphere at its
        // start.
        if (Physics.Raycast(start + Vector3.up * radius * 0.8f, flat, out RaycastHit wall, step * secs + radius, RecallThrow.Solids, QueryTriggerInteraction.Ignore))
            to = start + flat * Mathf.Max(0f, wall.distance - radius);
        HitData.DamageTypes tick = dmg;
        // The weapon damage passes through the periodic modifier once here, not on every tick.
        GemCast.Periodic(ref tick, e);
        // Random.Range excludes its int upper bound, so ids run from 1 to int.MaxValue - 1 and are
        // never 0.
        var on = new HydroOn { E = e, Tick = tick, From = start, To = to, Born = Time.time, Secs = secs,
            Radius = radius, Id = Random.Range(1, int.MaxValue) };
        Spheres++;
        NewLooks.Play(NewLooks.Look.HydroCast, from, flat, 1f, SpellLooks.Tone.Frost);
        // The look gets the id, the end point and the life, so it can show the sphere moving on
        // its own.
        NewLooks.Play(NewLooks.Look.Hydro, start, flat, radius, SpellLooks.Tone.Frost, me, secs, to, 0f, on.Id);
        SpellLooks.Runner.Go(HydroRun(on, me));
    }

    static IEnumerator HydroRun(HydroOn o, Player me)
    {
        // The tick interval is floored at 0.1 s. The first tick lands 0.2 s after the cast and the
        // loop polls every 0.05 s, so a 0.5 s interval fires at about 0.2, 0.7 and 1.2 s. One
        // patch is made per cast and shared by every DealPatch call.
        float every = Mathf.Max(0.1f, o.E.Def.P("every"));
        float next = Time.time + 0.2f;
        int gen = swept;
        GemHits.Patch patch = GemHits.NewPatch(o.E.Def.Id, every);
        // The loop ends when the caster object is gone, when the life is up, or when ClearAll has
        // changed swept.
        while (me != null && Time.time < o.Born + o.Secs && gen == swept)
        {
            if (Time.time >= next)
            {
                next = Time.time + every;
                // The position comes from the same formula the sphere object uses to place itself.
                Vector3 at = SphereAt(o.From, o.To, o.Born, o.Secs, o.Radius, Time.time);
                HydroNearest = float.MaxValue;
                foreach (Character h in Character.GetAllCharacters())
                    if (GemRuntime.Enemy(h, me)) HydroNearest = Mathf.Min(HydroNearest, Vector3.Distance(h.GetCenterPoint(), at));
                // The catch area is half a metre wider than the sphere's radius.
                foreach (Character c in Everyone(at, o.Radius + 0.5f).ToArray())
                {
                    // Everyone in the area is wet, players too; only enemies take the frost.
                    c.GetSEMan()?.AddStatusEffect(SEMan.s_statusEffectWet, resetTime: true);
                    Wetted++;
                    // Wetted counts every character wetted; characters that are not enemies stop
                    // here.
                    if (!GemRuntime.Enemy(c, me)) continue;
                    if (GemHits.DealPatch(patch, c, me, o.Tick, HitData.HitType.Freezing))
                        HydroTicks++;
                    NewLooks.Play(NewLooks.Look.HydroTouch, c.GetCenterPoint(), Vector3.up, 1f, SpellLooks.Tone.Frost);
                }
            }
            yield return new WaitForSeconds(0.05f);
        }
        // The end look plays however the loop ended, at the sphere's position at that moment.
        NewLooks.Play(NewLooks.Look.HydroEnd, SphereAt(o.From, o.To, o.Born, o.Secs, o.Radius, Time.time),
            Vector3.up, o.Radius, SpellLooks.Tone.Frost, id: o.Id);
    }

    #endregion

    #region The tar barrel

    static void BarrelCast(Node e, Player me, Vector3 from, Vector3 flat)
    {
        GemDef d = e.Def;
        float step = d.P("speed") * GemCast.ShotSpeed(e), range = d.P("range");
        // One barrel plus any extra projectiles, capped at 12.
        int barrels = Mathf.Clamp(1 + GemCast.Projectiles(e), 1, 12);
        // The angle between neighbouring barrels is 60° split over the gaps, never more than 12°,
        // and barrels are turned symmetrically about the aim. Example: 3 barrels go at -12°, 0°
        // and +12°; 12 barrels get steps of about 5.45° covering -30° to +30°.
        float fan = barrels > 1 ? Mathf.Min(12f, 60f / (barrels - 1)) : 0f;
        NewLooks.Play(NewLooks.Look.BarrelCast, from, flat, 1f, SpellLooks.Tone.Physical);
        for (int i = 0; i < barrels; i++)
        {
            Vector3 heading = Quaternion.AngleAxis((i - (barrels - 1) * 0.5f) * fan, Vector3.up) * flat;
            Vector3 start = me.transform.position + heading * 1.1f;
            // A barrel rides with its centre one barrel radius above the ground.
            start.y = GroundY(start) + BarrelRadius;
            Barrels++;
            // Each barrel gets its own copy of the pierce and chain counts.
            SpellLooks.Runner.Go(BarrelRoll(e, me, start, heading, step, range, GemCast.Pierces(e), GemCast.Chains(e)));
        }
    }

    internal const float BarrelRadius = 0.38f;

    /// <summary>
    /// The point dist metres along the flat line, lifted so the barrel rests on the ground.
    /// </summary>
    internal static Vector3 BarrelAt(Vector3 start, Vector3 flat, float dist)
    {
        Vector3 at = start + flat * dist;
        at.y = GroundY(at) + BarrelRadius;
        return at;
    }

    // The barrel is carried one tick at a time along the ground: each tick it climbs anything up to
    // 0.6 m high, stops at a wall, and bursts on an enemy unless it pierces or chains on.
    static IEnumerator BarrelRoll(Node e, Player me, Vector3 start, Vector3 flat, float speed, float range, int pierce, int chain)
    {
        // A bird may or may not be handed out; every use of it below allows for null.
        RavenPool.SkillShot bird = RavenPool.SkillShot.Launch(start);
        int id = Random.Range(1, int.MaxValue);
        NewLooks.Play(NewLooks.Look.Barrel, start, flat, 1f, SpellLooks.Tone.Physical, null, range / speed, default, speed, id,
            raven: bird is not null);
        float dist = 0f;
        Vector3 pos = start;
        // The burst reason stays reach unless the roll ends on an obstacle or an enemy; it ends up
        // in LastBurst.
        string why = "reach";
        int gen = swept;
        // Enemies already rolled through, so the same barrel does not count one enemy twice.
        var passed = new HashSet<Character>();
        while (me != null)
        {
            // When ClearAll has swept, the barrel stops without bursting.
            if (gen != swept) { bird?.Finish(); yield break; }
            float step = speed * 0.05f;
            // The last step snaps to exactly the reach instead of overshooting. Example: with
            // range 20, dist 19.8 and step 0.4, 20.2 ≥ 20, so the burst is at 20 m.
            if (dist + step >= range) { pos = BarrelAt(start, flat, range); break; }
            // A ray from the current centre, one step plus a barrel radius long, catches a wall
            // before the barrel enters it.
            if (Physics.Raycast(pos, flat, step + BarrelRadius, RecallThrow.Solids, QueryTriggerInteraction.Ignore)) { why = "obstacle"; break; }
            Vector3 next = BarrelAt(start, flat, dist + step);
            // A rise of more than 0.6 m in one step counts as a wall.
            if (next.y - pos.y > 0.6f) { why = "obstacle"; break; }
            dist += step;
            pos = next;
            if (bird is not null) bird.At = pos;
            Character hit = null;
            // Contact means any enemy within 0.98 m of the barrel's centre; the first one not yet
            // passed is taken.
            foreach (Character h in GemRuntime.EnemiesNear(pos, BarrelRadius + 0.6f, me))
                if (!passed.Contains(h)) { hit = h; break; }
            if (hit != null)
            {
                bird?.Hit(me);
                if (pierce <= 0 && chain <= 0) { why = "enemy"; break; }
                // Every enemy in contact is marked as passed, not just the first, so a clump
                // counts as one contact.
                foreach (Character h in GemRuntime.EnemiesNear(pos, BarrelRadius + 0.6f, me)) passed.Add(h);
                // Pierce is spent before chain. A pierce burst passes id 0, and the barrel rolls
                // on unchanged.
                if (pierce > 0) { pierce--; BarrelBurst(e, me, pos, flat, 0, "pierce"); }
                else
                {
                    chain--;
                    // Chaining looks for the nearest enemy within 14 m that has not been passed.
                    Character next2 = GemRuntime.Nearest(pos, 14f, me, passed);
                    BarrelBurst(e, me, pos, flat, next2 != null ? id : 0, "chain");
                    if (next2 != null)
                    {
                        Vector3 to = next2.transform.position - pos;
                        to.y = 0f;
                        // The roll restarts here, toward the new target, with the remaining reach
                        // but at least one step. Example: a range of 20 chained at 12 m gives a
                        // fresh 8 m leg with a new id and look. A target within 0.1 m horizontally
                        // leaves the old heading in place.
                        if (to.sqrMagnitude > 1e-2f) { flat = to.normalized; start = pos; range = Mathf.Max(step, range - dist); dist = 0f;
                            id = Random.Range(1, int.MaxValue);
                            NewLooks.Play(NewLooks.Look.Barrel, start, flat, 1f, SpellLooks.Tone.Physical, null, range / speed, default, speed,
                                id, raven: bird is not null); }
                    }
                }
            }
            yield return new WaitForSeconds(0.05f);
        }
        // The flight ends whether the barrel burst on someone or ran out of ground.
        if (bird is not null)
        {
            bird.At = pos;
            bird.Finish();
        }
        // A caster who is gone gets no final burst.
        if (me == null) yield break;
        BarrelBurst(e, me, pos, flat, id, why);
    }

    static void BarrelBurst(Node e, Player me, Vector3 pos, Vector3 flat, int id, string why)
    {
        // The radius is scaled by area modifiers; the push comes straight from the definition.
        float radius = GemCast.Radius(e, e.Def.P("radius"));
        float push = e.Def.P("push");
        BarrelBursts++;
        LastBurst = why;
        LastBurstAt = pos;
        NewLooks.Play(NewLooks.Look.BarrelBurst, pos, Vector3.up, radius, SpellLooks.Tone.Physical, id: id);
        foreach (Character v in Everyone(pos, radius).ToArray())
        {
            // Valheim's own Tared, on everyone inside.
            v.GetSEMan()?.AddStatusEffect(SEMan.s_statusEffectTared, resetTime: true);
            Tarred++;
            // Everyone in range is tarred. Only enemies with a valid network view are pushed, and
            // a push of zero or less skips pushing altogether.
            if (push <= 0f || !GemRuntime.Enemy(v, me) || v.m_nview == null || !v.m_nview.IsValid()) continue;
            // The push points horizontally away from the burst; a character within 0.1 m of the
            // centre is pushed along the barrel's heading.
            Vector3 away = v.transform.position - pos;
            away.y = 0f;
            // A hit with no damage, just the push: a tar barrel is not a damage spell.
            var kick = new HitData
            {
                m_point = v.GetCenterPoint(), m_dir = away.sqrMagnitude > 0.01f ? away.normalized : flat,
                m_pushForce = push, m_staggerMultiplier = 0f, m_dodgeable = false, m_blockable = false,
                m_skill = Skills.SkillType.None, m_skillRaiseAmount = 0f,
            };
            kick.SetAttacker(me);
            v.Damage(kick);
            Pushed++;
        }
    }

    #endregion

    #region The volatile dead

    // The corpse cast: the kill's own corpse first, then the corpses near the aim, each with its own orb.
    static void VolatileCast(Node e, GemEvent ev, Player me, Vector3 centre)
    {
        GemDef d = e.Def;
        // Wanted corpses: count, rounded, plus extra projectiles, clamped to 1..12.
        int wanted = Mathf.Clamp(Mathf.RoundToInt(d.P("count")) + GemCast.Projectiles(e), 1, 12);
        var dead = new List<(Vector3 At, float MaxHp, bool Boss)>();
        // A kill supplies its own corpse first, and it counts toward wanted.
        if (ev.DeathMaxHp > 0f)
        {
            dead.Add((ev.Pos, ev.DeathMaxHp, ev.Boss));
            // A corpse at the kill that matches it is the kill's own: it is spent rather than raised twice.
            SpellGems.Dead own = SpellGems.CorpsesNear(ev.Pos, 1.5f, 4).FirstOrDefault(c => Mathf.Abs(c.MaxHp - ev.DeathMaxHp) < 0.5f);
            if (own is not null) SpellGems.Consume(own);
        }
        // The rest come from corpses near centre, and each one is consumed so it cannot feed a
        // later cast. Example: with wanted 3 and a kill, up to 2 more come from the aim.
        foreach (SpellGems.Dead c in SpellGems.CorpsesNear(centre, d.P("range"), wanted - dead.Count))
        {
            dead.Add((c.Pos, c.MaxHp, c.Boss));
            SpellGems.Consume(c);
        }
        for (int i = 0; i < dead.Count; i++)
        {
            // Orbs past the definition's count are flagged additional. Example: with count 3 and
            // five corpses, orbs 3 and 4 are additional and start after 0.45 s and 0.6 s.
            CorpsesSpent++;
            // Staggered by 0.15 s apiece, so the orbs aimed at one pack do not arrive as one hit.
            SpellLooks.Runner.Go(Loose(e, me, dead[i].At, dead[i].MaxHp, dead[i].Boss, i * 0.15f,
                additional: i >= Mathf.RoundToInt(d.P("count"))));
        }
    }

    /// <summary>
    /// One orb from one corpse: it waits out its stagger, rises, homes in, and then bursts.
    /// </summary>
    static IEnumerator Loose(Node e, Player me, Vector3 corpse, float hp, bool boss, float wait,
        bool additional)
    {
        GemDef d = e.Def;
        if (wait > 0f) yield return new WaitForSeconds(wait);
        if (me == null) yield break;
        SpellLooks.Play(SpellLooks.Look.CorpseGlow, corpse, Vector3.up, 1f, SpellLooks.Tone.Fire);
        // The orb starts 0.5 m above the corpse and picks its first target right away, within the
        // seek range.
        Vector3 pos = corpse + Vector3.up * 0.5f;
        Character target = GemRuntime.Nearest(pos, d.P("seek"), me);
        float speed = d.P("speed") * GemCast.ShotSpeed(e);
        const float Life = 4f;
        int id = Random.Range(1, int.MaxValue);
        RavenPool.SkillShot bird = RavenPool.SkillShot.Launch(pos, e, true, additional);
        Orbs++;
        NewLooks.Play(NewLooks.Look.DeadOrb, pos, Vector3.up, 1f, SpellLooks.Tone.Fire, target, Life, default, speed, id,
            raven: bird is not null);
        // For the first 0.35 s it only rises, at 2.5 m/s, about 0.875 m, and then homes in; the
        // whole flight lasts at most 4 s.
        float rise = Time.time + 0.35f, end = Time.time + Life;
        int gen = swept;
        while (me != null && Time.time < end)
        {
            yield return null;
            if (bird is not null) bird.At = pos;
            // This is checked after each frame, so a sweep ends the orb without a burst.
            if (gen != swept) { bird?.Finish(); yield break; }
            if (Time.time < rise) { pos += Vector3.up * 2.5f * Time.deltaTime; continue; }
            // A dead or missing target is replaced by the nearest enemy; if there is none, the orb
            // bursts where it is.
            if (target == null || target.IsDead()) target = GemRuntime.Nearest(pos, d.P("seek"), me);
            if (target == null) break;
            Vector3 to = target.GetCenterPoint() - pos;
            // Within 0.6 m of the target's centre the orb bursts. Otherwise it moves at most the
            // remaining distance, so it never overshoots.
            if (to.magnitude <= 0.6f) break;
            pos += to.normalized * Mathf.Min(to.magnitude, speed * Time.deltaTime);
        }
        if (me == null) { bird?.Finish(); yield break; }
        float radius = GemCast.Radius(e, d.P("radius"));
        // Example: a 500 hp corpse at a share of 0.05 gives 25 fire, or 6.25 for a boss with boss
        // at 0.25, and each is then multiplied by DamageMore.
        var dmg = new HitData.DamageTypes
        {
            // The corpse's own maximum health, however big it was.
            m_fire = hp * GemCatalog.Value(d, "share", e.Rank) * (boss ? d.P("boss") : 1f) * e.Mods.DamageMore,
        };
        // Further damage modifiers are applied through Heart, given an empty list.
        GemRuntime.Heart(ref dmg, e.Mods, me, new List<float>());
        NewLooks.Play(NewLooks.Look.DeadOrbEnd, pos, Vector3.up, radius, SpellLooks.Tone.Fire, id: id);
        // Every enemy within the burst radius takes the hit, and the bird is told of a hit once
        // per enemy.
        foreach (Character v in GemRuntime.EnemiesNear(pos, radius, me))
        {
            bird?.Hit(me);
            GemHits.DealScaled(v, me, dmg, pos, e, 0f, true, 1f, HitTag.None, additional);
            OrbHits++;
        }
        // The bird is handed the final damage before it finishes.
        if (bird is not null) { bird.At = pos; bird.Damage = dmg; bird.Finish(); }
    }

    #endregion

    /// <summary>New world: nothing these spells made is carried into it.</summary>
    public static void ClearAll()
    {
        // Bumping swept ends every coroutine above at its next check; spheres are marked as ended
        // and destroyed at once.
        swept++;
        foreach (Sphere s in live.ToArray()) if (s != null) { SphereEnded(s.Id); UnityEngine.Object.Destroy(s.gameObject); }
        live.Clear();
        NewLooks.Sweep();
        Brands.ClearAll();
    }

    /// <summary>
    /// Reason for the latest barrel burst: reach, obstacle, enemy, pierce or chain; it is empty
    /// before any burst.
    /// </summary>
    public static string LastBurst = "";
}
