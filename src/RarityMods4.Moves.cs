/*
 * Runs three special moves for rare enemies: a straight-line rush, a chain of steps behind foes,
 * and a dive through a black hole that comes out near the prey. Each creature that uses a move
 * gets a Mover component, which runs a mode machine on the creature's owner (Paw into Rush, Strike
 * or Gather, Dive into Inside). Shared static sets tell the other parts which creatures are held,
 * rushing, driven or sunk. A single persistent Host ticks the timed collider pairs and the hole
 * growths that HoleLife queues. Registration runs when the game starts, and the static state is
 * cleared when the scene is destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree;
public static partial class RarityMods4
{
    public static partial class Moves
    {
        // ---- a diving creature sinks into its hole -----------------------------------------
        internal static bool Sinks(Character c, Vector3 at)
        {
            // Of never adds a component, so a creature that never started a move has no Mover; the
            // false result tells the caller that no dive took this creature.
            Mover m = Mover.Of(c);
            if (m == null || m.mode != Mover.Mode.Dive) return false;
            m.Sink();
            return true;
        }

        /// Lengthens and widens the bearer's hole at this spot, each to a cap, and repaints its
        /// zone where the hole is open.
        static void HoleLife(ZDOID bearer, Vector3 at, float seconds, float grow, float factor, float elapsed)
        {
            // Only the first matching hole is changed, and the loop returns right after it: it
            // must not be done, must belong to this bearer, and its centre must lie within 1 m of
            // the spot (a squared distance of 1). If no hole matches, nothing happens.
            var wells = RarityMods3.Gravity.Wells;
            for (int i = 0; i < wells.Count; i++)
            {
                var well = wells[i];
                if (well.Kind != RarityMods3.Gravity.Kind.Hole || well.Done) continue;
                if (well.Bearer != bearer) continue;
                if ((well.Centre - at).sqrMagnitude > 1f) continue;
                // The new length is counted so that seconds minus elapsed remain from now; Max
                // keeps a hole from ever being shortened, and it is capped at 30. Example: Age
                // 2.5, Warn 0.5, seconds 2.8, elapsed 0.3 gives 2 + 2.5 = 4.5; with Lasts at 3 it
                // becomes 4.5.
                float lasts = Mathf.Min(30f,
                    Mathf.Max(well.Lasts, well.Age - well.Warn + seconds - elapsed));
                // The 0.01 margin stops float noise from counting as a lengthening and forcing a
                // repaint.
                bool longer = lasts > well.Lasts + 0.01f;
                bool wider = factor > 1.01f && grow > 0f;
                well.Lasts = lasts;
                // Example: radius 10 with factor 1.5 grows to 15; radius 20 would reach 30 but
                // stops at the 24 m cap.
                float grown = wider ? Mathf.Min(24f, well.Radius * factor) : well.Radius;
                if (wider)
                {
                    // Start is set back by elapsed, so a late call still ends on time. Lasts is
                    // floored at 0.1 so GrowHoles never divides by zero. Host.Ensure makes sure
                    // something ticks GrowHoles.
                    growths.Add(new Growth { Well = well, From = well.Radius, To = grown,
                        Start = Time.time - elapsed, Lasts = Mathf.Max(0.1f, grow) });
                    Host.Ensure();
                }
                // The zone is redrawn only for an open hole that actually changed. The old floor
                // fades first so two zones never overlap, and the new one runs for the time left,
                // Warn + Lasts - Age, floored at 0.2.
                if (well.Open && (longer || wider) && !Env.Headless && CreatureRarity.Working)
                {
                    if (well.floor != null) well.floor.FadeOut();
                    // It is drawn at the target radius, so the zone shows the final size while
                    // Radius is still easing toward it.
                    well.floor = GroundTelegraph.Zone(well.Centre, grown,
                        Mathf.Max(0.2f, well.Warn + well.Lasts - well.Age),
                        DangerTheme.Spirit, glow: GlowKind.Area);
                    well.floor?.Tint(RarityMods3.Gravity.HoleHue);
                    if (wider)
                    {
                        RarityMods2.Vfx.Sized(well.Centre, grown, "fx_DvergerMage_Nova_ring",
                            "fx_DvergerMage_Nova_start", "vfx_spawn_small");
                        RarityMods2.Vfx.Sound(well.Centre, "sfx_staff_elder_grow", "sfx_OpenPortal", "sfx_dverger_ice_aoe_start");
                    }
                }
                return;
            }
        }

        static void GrowHoles()
        {
            // The loop runs backwards so that RemoveAt does not skip entries. Example: From 10, To
            // 15, Lasts 2 and 1 s in gives p 0.5, SmoothStep 0.5, radius 12.5. The radius is
            // written before removal, so the last tick with p at 1 sets exactly To.
            for (int i = growths.Count - 1; i >= 0; i--)
            {
                Growth g = growths[i];
                float p = Mathf.Clamp01((Time.time - g.Start) / g.Lasts);
                if (g.Well != null && !g.Well.Done)
                    g.Well.Radius = Mathf.Lerp(g.From, g.To, Mathf.SmoothStep(0, 1, p));
                if (p >= 1 || g.Well == null || g.Well.Done) growths.RemoveAt(i);
            }
        }

        // ---- the rushes, on the move that asks for one ---------------------------------------
        internal static float LineRush(Character c, Character target)
        {
            // Returns -1 when the creature has neither Ram nor Stampede. Otherwise it returns
            // seconds until the next ask: the rest of the cooldown, or 0.25 while busy or after
            // starting. Ram wins when both are present.
            bool ram = Has(c, RarityFusion.Fuse.Ram);
            if (!ram && !Has(c, RarityFusion.Fuse.Stampede)) return -1;
            Mover mover = Mover.Ensure(c);
            if (mover == null || mover.Busy) return 0.25f;
            float wait = mover.RushReady - Time.time;
            if (wait > 0) return wait;
            mover.StartRush(target, ram);
            return 0.25f;
        }

        /// <summary>
        /// The stamp is in network milliseconds, and 0 means no stamp.
        /// </summary>
        internal static long StalkStamp(Character c) => c.m_nview.GetZDO().GetLong(StalkKey, 0L);

        internal static void Gathers(Character c)
        {
            if (!Has(c, RarityFusion.Fuse.Shadowstep)) return;
            Mover mover = Mover.Ensure(c);
            if (mover == null) return;
            // StartSteps draws its trail from this spot; it stays zero if Gathers never ran.
            mover.Stood = c.transform.position;
            if (Has(c, RarityFusion.Fuse.Wraith)) Veil(c);
            // The flare lasts at least half a second, even if BlinkCast is shorter.
            Send(Cue.Flare, c, c.transform.position, c.transform.position,
                Mathf.Max(0.5f, RarityMods2.BlinkCast), 0f);
        }

        internal static void Stepped(Character c, Character target)
        {
            if (target == null || !Has(c, RarityFusion.Fuse.Shadowstep)) return;
            Mover mover = Mover.Ensure(c);
            // A creature already in any move ignores the request, so a chain never interrupts a
            // rush or a dive.
            if (mover == null || mover.Busy) return;
            mover.StartSteps(target);
        }

        static void Veil(Character c)
        {
            ZDO zdo = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            // The flag is set only once, so a second call neither repeats the cue nor clears the
            // stamp again.
            if (zdo == null || zdo.GetBool(HideKey, false)) return;
            zdo.Set(HideKey, true);
            Faded(c);
            RarityMods2.Visual.Cue(19, c.transform.position, 1f, 0.4f, RarityMods2.Element.Physical);
        }

        /// <summary>
        /// Refills the shared foes list in place, so its contents last only until the next call.
        /// Players in ghost mode are skipped. Other characters count only if they are tamed or
        /// belong to the Players or PlayerSpawned faction.
        /// </summary>
        static void Foes(Character me, float reach)
        {
            foes.Clear();
            foreach (Character c in RarityMods2.Around(me.transform.position, reach))
            {
                if (c == null || c == me || c.IsDead() || !BaseAI.IsEnemy(me, c)) continue;
                if (c is Player player ? player.InGhostMode()
                    : !c.IsTamed() && c.GetFaction() is not (Character.Faction.Players or Character.Faction.PlayerSpawned)) continue;
                foes.Add(c);
            }
        }

        internal static void Faded(Character c)
        {
            ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            // It writes only when a stamp is present, so an unstamped creature's ZDO is left
            // untouched.
            if (zdo != null && zdo.GetLong(StalkKey, 0) != 0) zdo.Set(StalkKey, 0L);
        }

        internal static bool OutOfUnseen(Character attacker)
        {
            ZDO zdo = attacker != null && attacker.m_nview != null && attacker.m_nview.IsValid()
                ? attacker.m_nview.GetZDO() : null;
            if (zdo == null) return false;
            // True only within the knob's window after the stamp. Example: with a window of 3, the
            // limit is 3000 ms, so a stamp 1000 ms old counts and one 3500 ms old does not. A
            // negative age, with the stamp ahead of the clock, also fails.
            long at = zdo.GetLong(StalkKey, 0);
            if (at <= 0) return false;
            long since = RarityMods3.NetMs() - at;
            return since >= 0 && since <= (long)(Knob("stalker.window") * 1000f);
        }

        internal static readonly RarityFusion.Fuse[] BuiltHere =
        {
            RarityFusion.Fuse.Stampede, RarityFusion.Fuse.Ram, RarityFusion.Fuse.Shadowstep, RarityFusion.Fuse.Stalker,
            RarityFusion.Fuse.Wraith, RarityFusion.Fuse.Runefall, RarityFusion.Fuse.Meteor, RarityFusion.Fuse.Singularity,
            RarityFusion.Fuse.Abyss,
        };

        // ---- the tunables, one row each --------------------------------------------------------
        internal static readonly Tunables.Knob[] Knobs =
        {
            new("stampede.paws", Stat.Thorns, "Enemy Stampede: seconds it paws the ground before the rush (the line on the ground warns)", 0.5f, unit: "s"),
            new("stampede.through", Stat.Thorns, "Enemy Stampede: metres its rush goes on past its target", 5f, unit: "m"),
            new("stampede.reach", Stat.Thorns, "Enemy Stampede: metres to each side of its body the rush knocks down", 0.9f, unit: "m"),
            new("stampede.blow", Stat.Thorns, "Enemy Stampede: damage to everyone on the line, as a share of its own blow", 0.6f, true),
            new("stampede.push", Stat.Thorns, "Enemy Stampede: force that throws aside everyone on the line", 100f),
            new("ram.windup", Stat.Thorns, "Enemy Ram: seconds it lowers its head before the rush (the line on the ground warns)", 0.5f, unit: "s"),
            new("ram.through", Stat.Thorns, "Enemy Ram: metres its rush goes on past its target", 4f, unit: "m"),
            new("ram.reach", Stat.Thorns, "Enemy Ram: metres to each side of its body the rush strikes", 0.9f, unit: "m"),
            new("ram.blow", Stat.Thorns, "Enemy Ram: damage to everyone in its way, as a share of its own blow", 0.6f, true),
            new("ram.push", Stat.Thorns, "Enemy Ram: force that throws aside everyone in its way", 60f),
            new("ram.crush", Stat.Thorns, "Enemy Ram: how many of Sunderer's blows the rush crushes armour like", 3f),
            new("shadowstep.reach", Stat.Thorns, "Enemy Shadowstep: metres within which it picks whom to step behind next", 15f, unit: "m"),
            new("shadowstep.steps", Stat.Thorns, "Enemy Shadowstep: steps in a row (with one foe around: never more than two)", 3f),
            new("shadowstep.beat", Stat.Thorns, "Enemy Shadowstep: seconds between its arrival behind a foe and the blow", 0.35f, unit: "s"),
            new("shadowstep.blow", Stat.Thorns, "Enemy Shadowstep: the blow after a step, as a share of its own blow (from behind Backstabber multiplies it)", 1f, true),
            new("stalker.window", Stat.Thorns, "Enemy Stalker: seconds after its swing out of the unseen begins in which the blow counts as one in the back", 3f, unit: "s"),
            new("meteor.drag", Stat.Thorns, "Enemy Meteor: radius of the drag after the landing, in radii of the landing burst", 2f),
            new("singularity.wider", Stat.Thorns, "Enemy Singularity: its black holes are this many times as wide", 1.4f),
            new("abyss.inside", Stat.Thorns, "Enemy Abyss: seconds it stays inside its black hole", 1f, unit: "s"),
            new("abyss.hurt", Stat.Thorns, "Enemy Abyss: blows on the heart of the hole hurt it this many times as much while it is inside", 2f),
            new("abyss.grows", Stat.Thorns, "Enemy Abyss: seconds the hole grows after it came out", 2f, unit: "s"),
            new("abyss.wider", Stat.Thorns, "Enemy Abyss: how many times as wide the hole grows", 1.5f),
        };

        /// <summary>
        /// GetStableHashCode gives every peer the same integer key for the same string.
        /// </summary>
        static readonly int HideKey = "pt.m3.hide".GetStableHashCode();
        public static readonly Color Shade = new(0.5f, 0.32f, 0.78f);
        public static readonly Color Heart = new(0.9f, 0.8f, 1f);
        static readonly Dictionary<long, Quota> quotas = new();
        internal static readonly int[] Seen = new int[14];
        /// <summary>
        /// Collider pairs whose collisions are switched off until a set time; Host turns them back
        /// on.
        /// </summary>
        static readonly List<Pair> pairs = new();

        /// The direction each rushing monster is driven in.
        internal static readonly Dictionary<Character, Vector3> Driven = new();
        /// <summary>
        /// Reused by Trample, so Around's results are copied once per tick without a new list.
        /// </summary>
        static readonly List<Character> buffer = new();
        /// Monsters the movers put under.
        internal static readonly HashSet<Character> Sunk = new();
        /// <summary>
        /// Keyed by well instance.
        /// </summary>
        static readonly HashSet<RarityMods3.Gravity.Well> dived = new();
        static readonly List<Growth> growths = new();

        /// What the last rush ended on: the line ran out, it ran out of time, it was staggered, or
        /// it was stuck.
        internal static string RushEnded = "";

        // ---- Shadowstep ---------------------------------------------------------------------------
        static readonly int StalkKey = "pt.m4.stalk".GetStableHashCode();
        static readonly List<Character> foes = new();
        /// <summary>
        /// The foes of the current chain in order, first target first, cleared by each StartSteps.
        /// </summary>
        internal static readonly List<Character> ChainLog = new();

        [HarmonyPatch(typeof(Game), "Start")]
        static class WorldStart
        {
            static void Postfix()
            {
                // Registration runs once the game has started.
                RarityMods4.Moves.Register();
            }
        }

        // ---- forgetting on reset ------------------------------------------------------------------
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        static class SceneEnd
        {
            static void Postfix()
            {
                // The static collections hold Character and well references from the scene being
                // torn down; clearing them stops a new world from seeing dead objects. rpcOn is
                // nulled so registration happens again.
                RarityMods4.Moves.rpcOn = null;
                RarityMods4.Moves.Driven.Clear();
                RarityMods4.Moves.Sunk.Clear();
                RarityMods4.Moves.pairs.Clear();
                RarityMods4.Moves.growths.Clear();
            }
        }

        /// ---- the host monobehaviour this part supplies: ticks only what it owns ------------
        private sealed class Host : MonoBehaviour
        {
            public static void Ensure()
            {
                // Created lazily and only once; DontDestroyOnLoad keeps it through scene loads,
                // and OnDestroy clears the static so a later Ensure makes a new one.
                if (RarityMods4.Moves.host != null) return;
                var go = new GameObject("PT_ModMergeMoves");
                DontDestroyOnLoad(go);
                RarityMods4.Moves.host = go.AddComponent<Host>();
            }

            private void Update()
            {
                // Runs backwards for safe removal. Unity's overloaded bool makes p.A && p.B false
                // for destroyed colliders, so those pairs are dropped without touching physics.
                for (int i = RarityMods4.Moves.pairs.Count - 1; i >= 0; i--)
                {
                    RarityMods4.Moves.Pair p = RarityMods4.Moves.pairs[i];
                    if (Time.time < p.Until) continue;
                    if (p.A && p.B) Physics.IgnoreCollision(p.A, p.B, false);
                    RarityMods4.Moves.pairs.RemoveAt(i);
                }
                RarityMods4.Moves.GrowHoles();
            }

            private void OnDestroy()
            {
                if (RarityMods4.Moves.host == this) RarityMods4.Moves.host = null;
            }
        }

        internal sealed partial class Mover : MonoBehaviour
        {
            private Character me;
            /// <summary>
            /// None means idle; Paw and Rush belong to the rush, Strike and Gather to the steps,
            /// Dive and Inside to the hole. until is the deadline shared by Paw, Inside and Strike.
            /// </summary>
            internal Mode mode = Mode.None;
            private float until;
            private Vector3 hole;
            private Vector3 exit;
            private Character prey;
            private float diveAt;
            /// <summary>
            /// The rush line in flat space: start, unit direction, length, and half-width measured
            /// from the line's centre.
            /// </summary>
            private Vector3 rushFrom;
            private Vector3 rushDir;
            private float rushLen;
            private float rushHalf;
            private float rushUntil;
            private float stuckFor;
            private float stuckAlong;
            private bool ram;
            /// <summary>
            /// Each foe is hit at most once per rush; cleared at every StartRush.
            /// </summary>
            readonly HashSet<Character> struck = new();
            internal float RushReady;
            internal Vector3 Stood;
            private Character last;
            private Character next;
            private int stepsLeft;
            private int streak;
            private int made;
            private bool wraith;

            internal bool Busy => mode != Mode.None;

            public static Mover Ensure(Character c)
            {
                if (c == null) return null;
                Mover mover = c.GetComponent<Mover>();
                // AddComponent runs Awake straight away, which already finds the Character; me is
                // then set again explicitly.
                if (mover == null) { mover = c.gameObject.AddComponent<Mover>(); mover.me = c; }
                return mover;
            }

            public static Mover Of(Character c) => c != null ? c.GetComponent<Mover>() : null;

            private void Awake()
            {
                if (me == null) me = GetComponent<Character>();
            }

            /// <summary>
            /// Disabling or destroying the component frees the creature from every shared set, so
            /// no entry outlives its Mover.
            /// </summary>
            private void OnDisable() => Free();
            private void OnDestroy() => Free();

            private void Update()
            {
                if (mode == Mode.None) return;
                // Only the owner drives a move. Death, losing ownership or a missing Character
                // drops the move at once.
                if (me == null || me.IsDead() || !RarityMods2.Owner(me)) { Free(); return; }
                switch (mode)
                {
                    case Mode.Paw: case Mode.Rush: RushTick(); break;
                    case Mode.Strike: case Mode.Gather: StepTick(); break;
                    case Mode.Dive: case Mode.Inside: VoidTick(); break;
                }
            }

            internal void Free()
            {
                // mode is reset before the null check, so Busy goes false even without a
                // Character.
                mode = Mode.None;
                if (me == null) return;
                RarityMods2.Habits.Gathering.Remove(me);
                RarityMods2.Habits.Rushing.Remove(me);
                RarityMods4.Moves.Driven.Remove(me);
                RarityMods4.Moves.Sunk.Remove(me);
            }

            /// <summary>
            /// A set add, so calling it every tick is harmless.
            /// </summary>
            private void Hold() => RarityMods2.Habits.Gathering.Add(me);

            /// Puts it on a spot, facing another; the Rigidbody is written too.
            private void Jump(Vector3 at, Vector3 lookAt)
            {
                // Both the transform and the Rigidbody are set and velocity is zeroed, so physics
                // does not drag the creature back or carry momentum. Facing is flattened to stay
                // upright, and under 0.1 m apart the rotation is kept because a near-zero look
                // vector has no direction.
                me.transform.position = at;
                Vector3 ahead = lookAt - at;
                ahead.y = 0;
                if (ahead.sqrMagnitude > 0.01f) me.transform.rotation = Quaternion.LookRotation(ahead);
                Rigidbody body = me.GetComponent<Rigidbody>();
                if (body != null) { body.position = at; body.linearVelocity = Vector3.zero; }
            }

            // ---- the dive --------------------------------------------------------------------
            internal Vector3 Exit => exit;
            internal void StartDive(Vector3 into, Character target)
            {
                // Only records the dive; the switch to Inside comes later through Sinks calling
                // Sink.
                hole = into;
                prey = target;
                mode = Mode.Dive;
                diveAt = Time.time;
            }

            internal void Sink()
            {
                // The stay inside is floored at 0.2 s.
                float inside = Mathf.Max(0.2f, RarityMods4.Moves.Knob("abyss.inside"));
                float after = ModifierTuning.LeapReach.Value;
                mode = Mode.Inside;
                until = Time.time + inside;
                Hold();
                RarityMods4.Moves.Sunk.Add(me);
                // exit falls back to the hole itself when there is no live prey. If Landing gives
                // no spot, the exit goes 1.6 m from the prey on the hole's side. Example: hole at
                // (10,0,0) and prey at the origin gives (1.6,0,0). A hole straight above the prey
                // uses forward.
                exit = hole;
                if (prey != null && !prey.IsDead() && !RarityMods2.Habits.Landing(me, prey, out exit))
                {
                    Vector3 back = hole - prey.transform.position;
                    back.y = 0;
                    exit = prey.transform.position + (back.sqrMagnitude > 0.01f ? back.normalized : Vector3.forward) * 1.6f;
                }
                RarityMods4.Moves.Send(Cue.DiveIn, me, hole, exit, inside, after);
                RarityMods2.Visual.Warn(me, exit, after, inside, RarityMods2.ElementOf(RarityMods2.Share(me, 1f)));
                RarityMods4.Moves.Dives++;
            }

            /// Inside: held in the hole. Out the other side: a blow around the exit, and the hole
            /// growing after.
            private void VoidTick()
            {
                if (mode == Mode.Dive)
                {
                    // The 0.3 s grace lets the leap begin. A creature that is no longer leaping
                    // and never sank is released.
                    if (!RarityMods3.Leaping.Contains(me) && Time.time - diveAt > 0.3f) Free();
                    return;
                }
                // Repeated every tick, so the creature stays held, listed as sunk and pinned at
                // the hole facing the exit for the whole stay.
                Hold();
                RarityMods4.Moves.Sunk.Add(me);
                Jump(hole, exit); // it stays in the hole while inside
                if (Time.time < until) return;
                float radius = ModifierTuning.LeapReach.Value;
                // It leaves Sunk before it reappears, so the emergence blow and any later hit
                // treat it as outside.
                RarityMods4.Moves.Sunk.Remove(me);
                Jump(exit, prey != null ? prey.transform.position : exit + me.transform.forward);
                RarityMods4.Moves.Send(Cue.Emerge, me, exit, hole, 0, 0);
                RarityMods4.Moves.Send(Cue.Trail, me, hole, exit, 1f, 0.8f);
                RarityMods2.Visual.Cue(24, exit, radius, 0.5f, RarityMods2.Element.Physical);
                RarityMods3.Blow(exit, radius, RarityMods2.Share(me, ModifierTuning.LeapShare.Value),
                    RarityMods2.Side.Of(me), null, 40f);
                float grow = Mathf.Max(0.1f, RarityMods4.Moves.Knob("abyss.grows"));
                // The widening factor travels in the vector's x, floored at 1; HoleLife only
                // widens above 1.01, so a factor of exactly 1 only lengthens. grow is floored at
                // 0.1 s.
                RarityMods4.Moves.Send(Cue.HoleLife, me, hole,
                    new Vector3(Mathf.Max(1f, RarityMods4.Moves.Knob("abyss.wider")), 0, 0), grow + 0.8f, grow);
                RarityMods4.Moves.Emerged++;
                // Clearing prey keeps the next dive from aiming at an old target.
                prey = null;
                Free();
            }

            // ---- the rush -----------------------------------------------------------------------
            internal Vector3 RushEnd => rushFrom + rushDir * rushLen;
            internal void StartRush(Character target, bool asRam)
            {
                Vector3 from = me.transform.position;
                Vector3 along = target.transform.position - from;
                along.y = 0;
                float span = along.magnitude;
                // Under half a metre there is no line to run; no rush starts, and LineRush is told
                // to wait 1 s.
                if (span < 0.5f) { RushReady = Time.time + 1f; return; }
                ram = asRam;
                rushFrom = from;
                rushDir = along / span;
                // Example: a target 8 m away with stampede.through 5 gives a 13 m line. rushHalf
                // adds the creature's own radius to the reach.
                rushLen = span + RarityMods4.Moves.Knob(ram ? "ram.through" : "stampede.through");
                rushHalf = me.GetRadius() + RarityMods4.Moves.Knob(ram ? "ram.reach" : "stampede.reach");
                float paws = Mathf.Max(0.1f, RarityMods4.Moves.Knob(ram ? "ram.windup" : "stampede.paws"));
                mode = Mode.Paw;
                until = Time.time + paws;
                struck.Clear();
                // Reset here so the count covers only this rush.
                RarityMods4.Moves.LastRushStruck = 0;
                Hold();
                me.GetBaseAI()?.StopMoving();
                RarityMods2.Habits.Animate(me);
                RarityMods4.Moves.Send(ram ? Cue.RamWarn : Cue.RushWarn, me, from, RushEnd, rushHalf, paws);
            }

            private void RushTick()
            {
                // A stagger ends the rush at once in either phase and starts the cooldown through
                // EndRush.
                if (me.IsStaggering())
                {
                    RarityMods4.Moves.RushEnded = mode == Mode.Paw ? "staggered in the wind-up" : "staggered";
                    EndRush(); return;
                }
                if (mode == Mode.Paw)
                {
                    Hold();
                    // During the wind-up it is held and turns toward the line at up to 720 degrees
                    // per second.
                    me.transform.rotation = Quaternion.RotateTowards(me.transform.rotation, Quaternion.LookRotation(rushDir), 720 * Time.deltaTime);
                    if (Time.time < until) return;
                    RarityMods2.Habits.Gathering.Remove(me);
                    mode = Mode.Rush;
                    rushUntil = Time.time + ModifierTuning.ChargeLongest.Value;
                    stuckFor = stuckAlong = 0;
                    // The speed estimate is floored at 3 m/s. It only sizes the cue: a 13 m line
                    // at 6.5 m/s gives 2.8 s, capped at ChargeLongest.
                    float speed = Mathf.Max(3f, me.m_runSpeed * ModifierTuning.ChargeHaste.Value);
                    RarityMods4.Moves.Send(Cue.RushGo, me, me.transform.position, RushEnd, rushHalf + 0.6f,
                        Mathf.Min(ModifierTuning.ChargeLongest.Value, rushLen / speed + 0.8f));
                }
                // Rushing and Driven are refreshed each tick because Free clears them. Progress is
                // the flat displacement projected on the line, so sideways drift does not count.
                RarityMods2.Habits.Rushing.Add(me);
                RarityMods4.Moves.Driven[me] = rushDir;
                Vector3 travelled = me.transform.position - rushFrom;
                travelled.y = 0;
                float along = Vector3.Dot(travelled, rushDir);
                Trample(along);
                // Against a solid body the creature can stop making headway; the rush then ends
                // as stuck instead of waiting out its time.
                if (along > stuckAlong + 0.3f) { stuckAlong = along; stuckFor = 0; }
                else stuckFor += Mathf.Min(Time.deltaTime, 0.05f);
                if (along >= rushLen || Time.time >= rushUntil || stuckFor > 0.45f)
                {
                    // When several limits hit in the same tick, the label prefers the end of the
                    // line, then time.
                    RarityMods4.Moves.RushEnded = along >= rushLen ? "the end of the line"
                        : Time.time >= rushUntil ? "out of time" : "stuck at " + along.ToString("0.0") + " m";
                    EndRush();
                }
            }

            private void Trample(float along)
            {
                // across is the horizontal right-hand side of the line. Candidates are gathered
                // within rushHalf + 3 m of the creature, then tested in line coordinates from
                // rushFrom.
                Vector3 across = Vector3.Cross(Vector3.up, rushDir);
                RarityMods4.Moves.buffer.Clear();
                RarityMods4.Moves.buffer.AddRange(RarityMods2.Around(me.transform.position, rushHalf + 3));
                foreach (Character c in RarityMods4.Moves.buffer)
                {
                    if (c == null || c == me || c.IsDead() || struck.Contains(c) || !BaseAI.IsEnemy(me, c)) continue;
                    Vector3 offset = c.transform.position - rushFrom;
                    offset.y = 0;
                    float down = Vector3.Dot(offset, rushDir);
                    float side = Vector3.Dot(offset, across);
                    // A hit is a window that moves with the creature, from 1.2 m behind its
                    // progress to rushHalf + 0.6 m ahead. Example: along 5 and rushHalf 1.9 hit
                    // foes 3.8 to 7.5 m down the line and within 1.9 m plus their radius to either
                    // side.
                    if (Mathf.Abs(side) > rushHalf + c.GetRadius()) continue;
                    if (down < along - 1.2f || down > along + rushHalf + 0.6f) continue;
                    struck.Add(c);
                    // A glancing blow out to the side.
                    Vector3 push = rushDir + across * (side >= 0 ? 0.7f : -0.7f);
                    HitData blow = new HitData
                    {
                        m_damage = RarityMods2.Share(me, RarityMods4.Moves.Knob(ram ? "ram.blow" : "stampede.blow")),
                        m_point = c.GetCenterPoint(),
                        m_dir = push.normalized,
                        m_pushForce = RarityMods4.Moves.Knob(ram ? "ram.push" : "stampede.push"),
                        m_dodgeable = true,
                        m_blockable = true,
                        m_hitType = HitData.HitType.EnemyHit,
                        m_toolTier = ram ? (short)23118 : (short)23117,
                    };
                    c.Damage(blow);
                    RarityMods4.Moves.LastRushStruck++;
                    // The first number tells the cue a ram hit (1) from a stampede hit (0).
                    RarityMods4.Moves.Send(Cue.RushHit, me, blow.m_point, blow.m_point, ram ? 1f : 0, 0);
                }
            }

            private void EndRush()
            {
                // Free runs first so the move is over before RushReady starts the cooldown that
                // LineRush returns as its wait.
                Free();
                RushReady = Time.time + RarityMods3.Cd(me, ModifierTuning.ChargeEvery.Value);
                me.GetBaseAI()?.StopMoving();
            }

            // ---- the shadowstep ------------------------------------------------------------------
            internal void StartSteps(Character first)
            {
                wraith = RarityMods4.Moves.Has(me, RarityFusion.Fuse.Wraith);
                // Rounded, clamped to 1 to 9, minus the step being made now. Example: 3 gives 2
                // left; 0 clamps to 1 and leaves none.
                stepsLeft = Mathf.Clamp(Mathf.RoundToInt(RarityMods4.Moves.Knob("shadowstep.steps")), 1, 9) - 1;
                last = first;
                // Both counters start at 1, counting the first step.
                streak = made = 1;
                ChainLog.Clear();
                ChainLog.Add(first);
                Hold();
                // The trail from where it stood.
                if (Stood != Vector3.zero)
                    RarityMods4.Moves.Send(Cue.Trail, me, Stood, me.transform.position, 0, 0.7f);
                Arrived();
            }

            private void Arrived()
            {
                mode = Mode.Strike;
                // The beat is floored at 0.05 s; the swing starts at once and until marks when the
                // beat is over.
                until = Time.time + Mathf.Max(0.05f, RarityMods4.Moves.Knob("shadowstep.beat"));
                Swing();
            }

            private void Swing()
            {
                // Creatures that are not Humanoid, or have no weapon attack, skip the animation,
                // but the Swing cue is always sent.
                string animation = (me as Humanoid)?.GetCurrentWeapon()?.m_shared?.m_attack?.m_attackAnimation;
                if (!string.IsNullOrEmpty(animation) && me.m_zanim != null) me.m_zanim.SetTrigger(animation);
                RarityMods4.Moves.Send(Cue.Swing, me, me.transform.position, me.transform.position, 0, 0);
            }
        }
    }
}
