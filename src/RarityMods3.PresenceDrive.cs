/*
 * Runs a rare monster's special powers from a component that lives on the monster itself. Update
 * re-reads the worn mod flags every quarter second, keeps the bearer in or out of the shared
 * Bearers set and reads its ward group, then hands control to Drive only on the machine that owns
 * the monster, while other machines call ForgetDrive and only show what the owner's ZDO marks say.
 * Drive runs every worn power in a fixed order, each gated by its own Time.time deadline fields.
 * Settle keeps the shared Still set in step with casting, swelling and leaping, so other movement
 * code holds the bearer in place. Leaps advance in FixedUpdate and end through LandNow, and the
 * magma shell steps through a stage machine stored on the ZDO.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;

namespace PassiveTree
{
    public static partial class RarityMods3
    {
        // === The presences ==================================================

        /// <summary>
        /// One bearer's own driver: every quarter second it reads which mods it wears, and the
        /// machine that owns the monster runs them. Lives on the bearer because the ticking
        /// has to stop when the bearer does.
        /// </summary>
        public sealed partial class Presence : MonoBehaviour
        {
            /// <summary>
            /// The bearer's Character, set by Ensure or found in Awake; almost every method returns
            /// early when it is null.
            /// </summary>
            private Character me;

            /// <summary>
            /// The worn mods, refreshed on a slow clock — Update runs every frame for a thousand
            /// monsters; the wearing changes once an hour.
            /// </summary>
            private RarityMods.Mod worn;
            /// <summary>
            /// Time.time of the next read of worn; OnEnable zeroes it so a re-enabled bearer reads
            /// its mods on its very next frame.
            /// </summary>
            private float nextLook;

            /// <summary>A stable id for this bearer's working rings, from the instance id.</summary>
            private long ringId;

            /// <summary>
            /// Each next* field is a Time.time deadline: the power waits while Time.time is below
            /// it, and zero means it may go at once.
            /// </summary>
            private float nextEscort;
            private float nextCount;
            /// <summary>
            /// False until the first successful call: while false a call fills the whole gap up to
            /// the limit, and afterwards only one minion comes per respawn interval.
            /// </summary>
            private bool escorted;
            private float nextPull;
            private float nextHole;
            /// <summary>
            /// Time.time until which the bearer stands to cast; zero means no cast pending, and
            /// EndCast zeroes it again once it has passed so Settle can release the bearer.
            /// </summary>
            private float castUntil;
            /// <summary>
            /// End of the current vanish on this machine; zero means not yet timed here, so Fade
            /// starts a full clock when it finds the hide mark already set.
            /// </summary>
            private float hideUntil;
            private float nextHide;
            private float nextLeap;
            /// <summary>
            /// leapFor is the flight length in seconds and doubles as the in-flight flag: above
            /// zero means airborne; leapFrom, leapStart and leapTo fix the arc that FixedUpdate
            /// follows.
            /// </summary>
            private float leapFrom;
            private float leapFor;
            private Vector3 leapStart;
            private Vector3 leapTo;
            /// <summary>
            /// Stage values stored on the ZDO under StageKey; zero means no shell yet and Magma
            /// turns it into ShellUp on its first run, after which the cycle goes Up, Swells, Bare
            /// and back to Up.
            /// </summary>
            public const int ShellUp = 1;
            public const int ShellSwells = 2;
            public const int ShellBare = 3;
            /// <summary>
            /// Fire swallowed so far, in damage points; Magma divides it by Cap to get the fill
            /// fraction mirrored for the gauge.
            /// </summary>
            private float store;
            /// <summary>
            /// Deadlines of the swell fuse and of the bare spell; zero means not yet timed on this
            /// machine, so an owner picking up the shell mid-stage starts a fresh clock from its
            /// own Time.time.
            /// </summary>
            private float swellUntil;
            private float bareUntil;

            /// <summary>Standing on the ground while it swells.</summary>
            private bool swelling;

            /// <summary>
            /// rootDue is when the named strike at rootAt rises and is zero when none is pending;
            /// rootsUp and rootsAround are counts refreshed once a second by Roots.
            /// </summary>
            private float nextCurse;
            private float nextRootCount;
            private float nextRootStrike;
            private float rootDue;
            private Vector3 rootAt;
            private int rootsUp;
            private int rootsAround;
            private RarityMods3.Bubble frostShell;
            private RarityMods3.Bubble magmaShell;
            private MaterialPropertyBlock ghostBlock;
            private float cloak;
            private bool bodyOff;

            /// <summary>
            /// The hold for the wards: a blow landing between actions sees neither the combat nor
            /// the walking, so the wards that were up at the last action stand for a beat after —
            /// without the hold no warded pair could ever hurt.
            /// </summary>
            private const float WardHold = 1.5f;

            /// <summary>
            /// How long a warded monster may lose its pair before the ward is let go.
            /// </summary>
            private const float WardSightGrace = 0.75f;

            private float nextTotem;
            /// <summary>
            /// Starts far before any real Time.time, so any check that measures time since it reads
            /// as long elapsed from the first frame.
            /// </summary>
            private float strayedAt = -1000f;
            private bool shielded;

            /// <summary>
            /// Returns the bearer's Presence, adding one only when none exists, so repeated calls
            /// never stack a second component; a null character gives null.
            /// </summary>
            public static Presence Ensure(Character c)
            {
                if (c == null)
                {
                    return null;
                }

                Presence p = c.GetComponent<Presence>();
                if (p == null)
                {
                    p = c.gameObject.AddComponent<Presence>();
                    p.me = c;
                }

                return p;
            }

            /// <summary>
            /// Lookup only: never adds a component, and gives null both for a null character and
            /// for one that bears no Presence.
            /// </summary>
            public static Presence Of(Character c)
            {
                return c != null ? c.GetComponent<Presence>() : null;
            }

            private void Awake()
            {
                if (me == null)
                {
                    me = GetComponent<Character>();
                }

                // XOR of a fixed base with the instance id, so each live bearer gets distinct ids;
                // OnDestroy forgets the four consecutive ids from ringId to ringId + 3.
                ringId = 403726925824L ^ GetInstanceID();
            }

            private void OnEnable()
            {
                // Forces a fresh read of the worn mods on the next Update rather than waiting out
                // the old quarter-second clock.
                nextLook = 0f;
            }

            private void OnDisable()
            {
                // A disabled component stops ticking, so it must leave the shared sets and end any
                // leap here instead of hanging in them.
                Leave();
            }

            private void OnDestroy()
            {
                Leave();
                // Four ring ids per bearer are handed to AuraFx; each is forgotten so none
                // outlives the bearer.
                for (int i = 0; i < 4; i++)
                {
                    AuraFx.Forget(ringId + i);
                }
            }

            private void Leave()
            {
                // Shared teardown for disable and destroy: leaves Bearers, clears sight, cancels a
                // leap without the landing strike, drops the swell and the cast, then Settle
                // removes the bearer from Still because every hold is now off.
                Bearers.Remove(this);
                ClearSight();
                LandNow(false);
                swelling = false;
                castUntil = 0f;
                Settle();
            }

            /// <summary>
            /// Holds the bearer still while it casts, swells, or rides a leap.
            /// </summary>
            private void Settle()
            {
                if (me == null)
                {
                    return;
                }

                // Still is shared across bearers: the bearer is in it exactly while at least one
                // hold is active, so every change to leapFor, swelling or castUntil has to be
                // followed by a call here or the set goes stale.
                if (leapFor > 0f || swelling || Casting)
                {
                    Still.Add(me);
                }
                else
                {
                    Still.Remove(me);
                }
            }

            private void Update()
            {
                if (me == null)
                {
                    return;
                }

                if (Time.time >= nextLook)
                {
                    // A quarter-second clock: at 60 frames a second the worn mods and the wards
                    // are read about once every 15 frames.
                    nextLook = Time.time + 0.25f;
                    worn = RarityMods.On(me);
                    LookAround();
                }

                // Dead or bare of mods: each frame the shared holds are undone, while the power
                // deadlines are left as they stand.
                if (me.IsDead() || worn == 0)
                {
                    ClearSight();
                    Bearers.Remove(this);
                    LandNow(false);
                    swelling = false;
                    Settle();
                    return;
                }

                Sight();

                // Only the machine that owns the monster runs the modifier; a proxy holds
                // the effect from the monster's ZDO instead.
                ZNetView nv = me.m_nview;
                // Only a valid view owned on this machine drives; everything else, including an
                // invalid view, resets through ForgetDrive.
                if (nv != null && nv.IsValid() && nv.IsOwner())
                {
                    Drive(nv.GetZDO());
                }
                else
                {
                    ForgetDrive();
                }
            }

            /// <summary>The owner's run of every worn modifier.</summary>
            private void Drive(ZDO zdo)
            {
                // A bearer without a MonsterAI gets no target, so target-driven powers wait while
                // the others (magma, escort near players, guard roots) still run.
                MonsterAI ai = me.GetBaseAI() as MonsterAI;
                Character target = ai != null ? ai.GetTargetCreature() : null;

                // A petted monster's modifiers act for its owner, not against them.
                if (target != null && !BaseAI.IsEnemy(me, target))
                {
                    target = null;
                }

                if ((worn & RarityMods.Mod.Leader) != 0)
                {
                    Escort(target);
                }

                if ((worn & RarityMods.Mod.Rootcaller) != 0)
                {
                    Roots(target);
                }

                // Each else branch clears the power's ZDO mark once the mod is no longer worn, so
                // proxies stop showing a shield or a hide that no owner would ever turn off.
                if ((worn & RarityMods.Mod.Totemic) != 0)
                {
                    Totems(zdo, target);
                }
                else if (zdo.GetBool(ShieldKey))
                {
                    zdo.Set(ShieldKey, false);
                }

                if ((worn & RarityMods.Mod.Unseen) != 0)
                {
                    Fade(zdo, target);
                }
                else if (zdo.GetBool(HideKey))
                {
                    zdo.Set(HideKey, false);
                }

                if ((worn & RarityMods.Mod.Curser) != 0)
                {
                    Curse(target);
                }

                if ((worn & RarityMods.Mod.Leaper) != 0)
                {
                    Leap(target);
                }

                // Losing the Magmatic mod mid-swell releases the hold and resets the stage to
                // zero, so a later shell starts fresh as ShellUp.
                if ((worn & RarityMods.Mod.Magmatic) != 0)
                {
                    Magma(zdo);
                }
                else if (swelling)
                {
                    swelling = false;
                    Settle();
                    zdo.Set(StageKey, 0);
                }

                if ((worn & RarityMods.Mod.Gravitic) != 0)
                {
                    Pull(target);
                }

                if ((worn & RarityMods.Mod.Voidcaller) != 0)
                {
                    Holes(target);
                }

                // The pack powers.
                RarityMods4.Packs.Drive(me, zdo, target);
                // Runs once per owner frame after every power: once the cast window has passed it
                // zeroes castUntil and lets Settle release the bearer from Still.
                EndCast();
            }

            /// <summary>
            /// The proxy's run: no owner here, so there is nothing to cast or to say — the
            /// owner's mirrored marks drive what the monster shows, and the modifiers go still
            /// until control returns.
            /// </summary>
            private void ForgetDrive()
            {
                // Cancels anything in flight here and zeroes the clocks whose zero means start
                // fresh, so if ownership returns the owner re-times the swell, the bare spell, the
                // hide and the totem from its own Time.time.
                LandNow(false);
                swelling = false;
                swellUntil = 0f;
                bareUntil = 0f;
                castUntil = 0f;
                Settle();
                hideUntil = 0f;
                nextTotem = 0f;
                Returning.Remove(me);
            }

            /// <summary>
            /// The leader's escort call: checked once a second, it calls minions back up to
            /// the limit on the respawn clock while a target or a player is near.
            /// </summary>
            private void Escort(Character target)
            {
                if (Time.time < nextCount)
                {
                    return;
                }

                // A once-a-second gate: minions are counted only this often, whatever the respawn
                // clock says.
                nextCount = Time.time + 1f;
                // Bosses, tamed monsters, guard-keyed monsters and blighted monsters never call
                // escorts.
                if (me.IsBoss() || me.IsTamed() || MonolithGuards.GuardKeyOf(me) != null || BlightMist.IsBlighted(me))
                {
                    return;
                }

                int limit = EscortLimit(me);
                int have = MinionsOf(me);
                if (have >= limit)
                {
                    return;
                }

                // Asleep without the Leader's leash: no count, so the deep of its territory
                // does not re-crew itself while the player is far away.
                if (target == null
                    && Player.GetClosestPlayer(transform.position, ModifierTuning.LeadWake.Value) == null)
                {
                    return;
                }

                if (Time.time < nextEscort)
                {
                    return;
                }

                // Example: limit 4 with one minion alive calls 3 on the first call; after that,
                // with limit 4 and 3 alive, only 1 per respawn interval.
                int first = escorted ? 1 : limit - have;
                int made = 0;
                for (int i = 0; i < first; i++)
                {
                    if (CallMinion(me) != null)
                    {
                        made++;
                    }
                }

                // When no minion could be called the respawn clock is not started, so the next
                // once-a-second check tries again.
                if (made == 0)
                {
                    return;
                }

                escorted = true;
                // The respawn wait is taken from LeadRespawn through Cd for this bearer and
                // counted from the successful call.
                nextEscort = Time.time + Cd(me, ModifierTuning.LeadRespawn.Value);
            }

            // === The voids and the shell: they stand still too; the ground gathers or rises ===

            /// <summary>Standing still to call — the movement makers wait this out.</summary>
            internal bool Casting
            {
                // True only while castUntil lies ahead; a zero castUntil therefore always reads as
                // not casting.
                get { return Time.time < castUntil; }
            }

            /// <summary>Lets the next run open voids without waiting for the cadence clock.</summary>
            internal void HoleNow()
            {
                // Passes only the cooldown check on the next run; range, sight, busy and ground
                // checks in Holes still apply.
                nextHole = 0f;
            }

            private void Cast(float seconds)
            {
                // Replaces any earlier cast end with now plus seconds, so a new cast can shorten
                // as well as lengthen the hold.
                castUntil = Time.time + seconds;
                Settle();
                me.GetBaseAI()?.StopMoving();

                // Poses for the call.
                RarityMods2.Habits.Animate(me);
            }

            private void EndCast()
            {
                if (castUntil > 0f && !Casting)
                {
                    castUntil = 0f;
                    Settle();
                }
            }

            /// <summary>Every movement maker's no-go: staggered, mid-swing, or mid-call.</summary>
            private bool Busy()
            {
                // Leap and swell holds count here too, so a void or pull never starts mid-leap or
                // mid-swell; Casting is checked separately by each caller before this.
                return me.IsStaggering() || me.InAttack() || leapFor > 0f || swelling
                    || RarityMods2.Habits.Gathering.Contains(me) || RarityMods2.Habits.Rushing.Contains(me);
            }

            // === Gravity, both faces ==========================================

            /// <summary>
            /// Pins a nearby foe to the floor for a beat: the pull waits for an enemy player
            /// standing inside the reach, then warns and drags.
            /// </summary>
            private void Pull(Character target)
            {
                if (Casting)
                {
                    // PullSaid carries the status text; each early exit writes the reason it
                    // stopped.
                    PullSaid = "casting";
                    return;
                }

                if (target == null)
                {
                    PullSaid = "no target";
                    return;
                }

                if (Time.time < nextPull)
                {
                    if (PullSaid == "")
                    {
                        PullSaid = "cooldown";
                    }

                    return;
                }

                if (me.IsTamed())
                {
                    PullSaid = "tamed";
                    return;
                }

                if (Busy())
                {
                    PullSaid = "busy";
                    return;
                }

                float reach = Tunables.Of("gravitic.reach");
                bool someone = false;
                // Stops at the first qualifying foe: only living players who are enemies of the
                // bearer and in clear line from its center count, so monsters in reach never
                // trigger the pull.
                foreach (Character other in RarityMods2.Around(transform.position, reach))
                {
                    Player p = other as Player;
                    if (p == null || p.IsDead() || !BaseAI.IsEnemy(me, p))
                    {
                        continue;
                    }

                    // Only a sight the mouth can see: around a corner nobody feels the pull.
                    if (!RarityMods3.Gravity.Clear(me.GetCenterPoint(), p.GetCenterPoint()))
                    {
                        continue;
                    }

                    someone = true;
                    break;
                }

                if (!someone)
                {
                    PullSaid = "nobody in reach";
                    // Half-second retry instead of the full cooldown, so a player stepping into
                    // reach is noticed quickly.
                    nextPull = Time.time + 0.5f;
                    return;
                }

                float warn = Tunables.Of("gravitic.warn");
                float lasts = Tunables.Of("gravitic.pull");
                // The cooldown is counted from the start of the cast, and the bearer stands still
                // for warn plus pull; with warn 1 and pull 2 it holds for 3 seconds.
                nextPull = Time.time + Cd(me, Tunables.Of("gravitic.every"));
                Cast(warn + lasts);
                Gravity.Open(Gravity.Kind.Pull, me, transform.position, reach, warn, lasts);
                PullSaid = "pulsed";
            }

            /// <summary>
            /// Opens voids: one where the target stands, the rest scattered around the bearer,
            /// each on ground the bearer could stand on.
            /// </summary>
            private void Holes(Character target)
            {
                if (Casting)
                {
                    HoleSaid = "casting";
                    return;
                }

                if (target == null)
                {
                    HoleSaid = "no target";
                    return;
                }

                if (Time.time < nextHole)
                {
                    if (HoleSaid == "")
                    {
                        HoleSaid = "cooldown";
                    }

                    return;
                }

                if (me.IsTamed())
                {
                    HoleSaid = "tamed";
                    return;
                }

                if (Busy())
                {
                    HoleSaid = "busy";
                    return;
                }

                // Distance is measured between transforms, ignoring the voids' own radius.
                if (Vector3.Distance(transform.position, target.transform.position)
                    > Tunables.Of("voidcaller.range"))
                {
                    HoleSaid = "out of range";
                    return;
                }

                // No voiding through a wall it cannot see the other side of.
                BaseAI ai = me.GetBaseAI();
                if (ai == null || !ai.CanSeeTarget(target))
                {
                    HoleSaid = "cannot see";
                    // A blocked view retries after half a second rather than waiting out the full
                    // cooldown.
                    nextHole = Time.time + 0.5f;
                    return;
                }

                // At least one void even when the tunable rounds to zero; a count of 2.6 rounds to
                // 3.
                int count = Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("voidcaller.count")));

                float radius = Tunables.Of("voidcaller.radius")
                    * RarityMods4.Moves.HoleWider(me);
                float warn = Tunables.Of("voidcaller.warn");
                float lasts = Tunables.Of("voidcaller.lasts");
                List<Vector3> spots = new List<Vector3>();

                // The first void lands where the player stands, so the ring card and the danger sit
                // together; the rest scatter around the bearer, kept clear of the player's void.
                Vector3 near = target.transform.position;
                // The target's void is jittered up to 1.2 around the target and snapped within
                // 1.2, so it lands at or beside the player; if no ground is found there it is
                // skipped and only scattered voids open.
                if (HoleSpot(near, 1.2f, out Vector3 first, 1.2f))
                {
                    spots.Add(first);
                }

                float spread = Tunables.Of("voidcaller.spread");
                // At most 12 random tries, so fewer than count voids may open; each try picks a
                // direction and 0.67 to 1.33 of spread, so a spread of 6 puts it 4.02 to 7.98 from
                // the bearer.
                for (int i = 0; spots.Count < count && i < 12; i++)
                {
                    float direction = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float distance = spread * UnityEngine.Random.Range(0.67f, 1.33f);
                    Vector3 at = transform.position
                        + new Vector3(Mathf.Cos(direction), 0f, Mathf.Sin(direction)) * distance;
                    if (!HoleSpot(at, 0f, out Vector3 clean))
                    {
                        continue;
                    }

                    bool free = true;
                    foreach (Vector3 taken in spots)
                    {
                        // A candidate closer than 0.7 of the radius to any kept spot is dropped;
                        // with radius 3 anything within 2.1 of a taken void is rejected.
                        if (Vector3.Distance(taken, clean) < radius * 0.7f)
                        {
                            free = false;
                        }
                    }

                    if (free)
                    {
                        spots.Add(clean);
                    }
                }

                if (spots.Count == 0)
                {
                    HoleSaid = "no ground";
                    // With no ground found anywhere the next attempt waits a second.
                    nextHole = Time.time + 1f;
                    return;
                }

                nextHole = Time.time + Cd(me, Tunables.Of("voidcaller.every"));
                // The bearer stands only through the warning, not for the whole life of the voids;
                // all voids share one warn and one lifetime.
                Cast(warn);
                foreach (Vector3 at in spots)
                {
                    Gravity.Open(Gravity.Kind.Hole, me, at, radius, warn, lasts);
                }

                HoleSaid = spots.Count + " opened";
            }

            /// <summary>
            /// A void only opens where the monster could itself stand: snapped onto a
            /// valid point, within reach of it — and above water whatever the mouth's
            /// own footing; an open void is a fall to drown in.
            /// </summary>
            private bool HoleSpot(Vector3 near, float jitter, out Vector3 at, float snap = 2f)
            {
                // at starts as the caller's point before any jitter, so a failed search still
                // leaves a defined value.
                at = near;
                if (jitter > 0f)
                {
                    Vector2 j = UnityEngine.Random.insideUnitCircle * jitter;
                    near += new Vector3(j.x, 0f, j.y);
                }

                BaseAI ai = me.GetBaseAI();
                Pathfinding pathfinding = Pathfinding.instance;
                // With no ZoneSystem the water level falls back to -1000, so every height passes
                // the water test.
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -1000f;
                bool inside = me.InInterior();
                // First choice: a navmesh point for the bearer's own agent type within snap of the
                // point, no more than 3 up or down from it, and above the water unless the bearer
                // is indoors.
                if (ai != null && pathfinding != null
                    && pathfinding.FindValidPoint(out Vector3 good, near, snap,
                        ai.m_pathAgentType)
                    && Mathf.Abs(good.y - near.y) < 3f
                    && (inside || good.y > water))
                {
                    at = good;
                    return true;
                }

                // Outside, a point unreachable from where the mouth stands is still a point
                // it can open on, taken from the terrain height.
                // Never beneath the water, though: an arriving player could not stand on
                // that point, and a void there would take them regardless.
                if (!inside && ZoneSystem.instance != null
                    && ZoneSystem.instance.GetSolidHeight(near, out float y, 1000)
                    && y > water)
                {
                    // Second choice, outdoors only: the solid ground height at the point, accepted
                    // only above the water.
                    near.y = y;
                    at = near;
                    return true;
                }

                return false;
            }

            // === Going still: hidden on its own beat ===

            /// <summary>Hidden on the monster's own beat: when the mark turns on it
            /// vanishes for a while, then shows again and waits out its recharge.</summary>
            private void Fade(ZDO zdo, Character target)
            {
                // The hide mark on the ZDO is the state proxies see; hideUntil is only this
                // machine's timer for it.
                if (zdo.GetBool(HideKey))
                {
                    // A mark already on with no timer here, as after an ownership change, gets a
                    // full vanish counted from now.
                    if (hideUntil <= 0f)
                    {
                        hideUntil = Time.time + ModifierTuning.UnseenLasts.Value;
                    }

                    if (Time.time < hideUntil)
                    {
                        return;
                    }

                    zdo.Set(HideKey, false);
                    hideUntil = 0f;
                    // The recharge counts from when the vanish ends, not from when it began.
                    nextHide = Time.time
                        + Cd(me, ModifierTuning.UnseenEvery.Value);
                    RarityMods2.Visual.Cue(CueFade, transform.position, 1f, 0.4f, RarityMods2.Element.Physical);
                    return;
                }

                // A new vanish needs a target and a finished recharge; at first nextHide is zero,
                // so the first vanish comes as soon as a target appears.
                if (target == null || Time.time < nextHide)
                {
                    return;
                }

                zdo.Set(HideKey, true);
                RarityMods4.Moves.Faded(me);
                hideUntil = Time.time + ModifierTuning.UnseenLasts.Value;
                RarityMods2.Visual.Cue(CueFade, transform.position, 1f, 0.4f, RarityMods2.Element.Physical);
            }

            // === Leaping: an arc over the ground onto the target ===

            private void Leap(Character target)
            {
                if (leapFor > 0f || target == null)
                {
                    return;
                }

                // Own reason to go now: the move's recharge, or a dive the move gave back.
                bool own = Time.time >= nextLeap;
                if (!own && !RarityMods4.Moves.CanDive(me))
                {
                    return;
                }

                // Still includes the bearer's own cast and swell holds, so checking it also covers
                // those states.
                if (me.IsStaggering() || me.InAttack() || !me.IsOnGround()
                    || Still.Contains(me)
                    || RarityMods2.Habits.Gathering.Contains(me) || RarityMods2.Habits.Rushing.Contains(me))
                {
                    LeapSaid = "busy";
                    return;
                }

                float dist = Vector3.Distance(transform.position, target.transform.position);
                // The target must sit inside the band between LeapNear and LeapFar; too close or
                // too far only writes the distance to LeapSaid.
                if (dist < ModifierTuning.LeapNear.Value || dist > ModifierTuning.LeapFar.Value)
                {
                    LeapSaid = $"range {dist:0.0}";
                    return;
                }

                // No diving through a wall it cannot see the other side of.
                BaseAI ai = me.GetBaseAI();
                if (ai == null || !ai.CanSeeTarget(target))
                {
                    LeapSaid = "cannot see";
                    // A blocked view retries after half a second instead of the full leap
                    // cooldown.
                    nextLeap = Time.time + 0.5f;
                    return;
                }

                // A dive on the move's own schedule instead, when the move asks for it.
                if (RarityMods4.Moves.Dive(this, target))
                {
                    return;
                }

                if (!own)
                {
                    return;
                }

                if (!LeapSpot(target, out Vector3 o))
                {
                    // No usable landing spot: wait two seconds before trying again.
                    nextLeap = Time.time + 2f;
                    return;
                }

                StartLeap(o);
            }

            /// <summary>
            /// A landing spot at the target, not far above or below the bearer, under an open
            /// sky at both ends of the flight. Owner-side (uses the nav grid).
            /// </summary>
            private bool LeapSpot(Character target, out Vector3 spot)
            {
                Vector3 o = target.transform.position;
                spot = o;
                BaseAI ai = me.GetBaseAI();
                Pathfinding pathfinding = Pathfinding.instance;
                // The landing is snapped to the navmesh within 2; with no navmesh point an
                // airborne target is refused, while a grounded one keeps its own position.
                if (ai != null && pathfinding != null
                    && pathfinding.FindValidPoint(out Vector3 good, o, 2f, ai.m_pathAgentType))
                {
                    o = good;
                }
                else if (!target.IsOnGround())
                {
                    LeapSaid = "no ground at the target";
                    return false;
                }

                // More than 6 up or down between bearer and landing is refused.
                if (Mathf.Abs(o.y - transform.position.y) > 6f)
                {
                    LeapSaid = "height";
                    return false;
                }

                // Open ground: no spot whose sky holds a roof anywhere over either end of
                // the flight — the landing is decided in the air.
                float height = ModifierTuning.LeapHeight.Value;
                // Upward rays of the full leap height from one unit above each end; any solid hit
                // means the arc could meet a roof.
                if (Physics.Raycast(transform.position + Vector3.up, Vector3.up, height,
                        SolidMask))
                {
                    LeapSaid = "ceiling over itself";
                    return false;
                }

                if (Physics.Raycast(o + Vector3.up, Vector3.up, height, SolidMask))
                {
                    LeapSaid = "ceiling over the target";
                    return false;
                }

                spot = o;
                return true;
            }

            /// <summary>Begins a leap onto <paramref name="at"/>.</summary>
            internal void StartLeap(Vector3 at)
            {
                leapStart = transform.position;
                leapTo = at;
                leapFrom = Time.time;
                // leapFor is set before Settle, so Settle sees the flight and adds the bearer to
                // Still.
                leapFor = ModifierTuning.LeapTime.Value;
                Leaping.Add(me);
                Settle();
                me.GetBaseAI()?.StopMoving();

                RarityMods2.Habits.Animate(me);
                // The warning's element comes from the bearer's full damage share.
                RarityMods2.Element leapElement = RarityMods2.ElementOf(RarityMods2.Share(me, 1f));

                // A move may draw its own landing warning; otherwise the ordinary one is shown.
                if (!RarityMods4.Moves.TookOff(me, at, leapFor))
                {
                    RarityMods2.Visual.Warn(me, at, ModifierTuning.LeapReach.Value, leapFor, leapElement);
                }

                RarityMods2.Visual.Cue(CueTakeOff, transform.position, 1.6f, 0.4f,
                    RarityMods2.Element.Physical);
            }

            /// <summary>The flight, every fixed step: the bearer is dragged along its arc (a tall sine over the ground) aimed where it lands — owner's machine only, where the body really moves.</summary>
            private void FixedUpdate()
            {
                if (leapFor <= 0f || me == null)
                {
                    return;
                }

                // A proxy copy (no owner) only mirrors the dive from the owner's marks — it never
                // simulates it.
                if (!RarityMods2.Owner(me) || me.IsDead())
                {
                    LandNow(false);
                    return;
                }

                // Progress 0 to 1 along the flight; this runs on Time.time, so the arc length in
                // seconds does not depend on the fixed step.
                float t = (Time.time - leapFrom) / leapFor;
                if (t >= 1f)
                {
                    // The flight finished on its own clock.
                    LandNow(true);
                    return;
                }

                Vector3 pos = Vector3.Lerp(leapStart, leapTo, t);
                // A parabola 4h·t(1−t): zero at both ends and exactly the leap height at t = 0.5;
                // with height 5 at t = 0.25 it adds 3.75.
                pos.y += 4f * ModifierTuning.LeapHeight.Value * t * (1f - t);

                Vector3 dir = leapTo - leapStart;
                dir.y = 0f;
                // Only turns when the flight covers more than 0.1 sideways, so a straight-up hop
                // keeps its old facing.
                if (dir.sqrMagnitude > 0.01f)
                {
                    transform.rotation = Quaternion.LookRotation(dir);
                }

                // Both the transform and the rigidbody are placed, and the velocity zeroed, so
                // physics carries no motion between steps.
                transform.position = pos;
                Rigidbody body = me.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = pos;
                    body.linearVelocity = Vector3.zero;
                }
            }

            /// <summary>
            /// Ends a leap — landed on the clock, or cancelled (the monster lost its owner,
            /// died, or was destroyed). The landing shake runs only when the flight ended on
            /// its own: a cancelled leap lands quietly, where it hangs.
            /// </summary>
            private void LandNow(bool strike)
            {
                // Does nothing when no leap is in flight, so several cancel paths may call it
                // freely.
                if (leapFor <= 0f)
                {
                    return;
                }

                // leapFor is zeroed before the null check, so the leap never resumes even if the
                // character is gone.
                leapFor = 0f;
                if (me == null)
                {
                    return;
                }

                Leaping.Remove(me);
                Settle();
                // The cooldown starts at landing on both paths, so a cancelled leap also waits out
                // LeapEvery.
                nextLeap = Time.time + Cd(me, ModifierTuning.LeapEvery.Value);
                if (!strike)
                {
                    return;
                }

                // The bearer is snapped exactly onto the planned landing, whatever the last fixed
                // step reached.
                transform.position = leapTo;
                Rigidbody body = me.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = leapTo;
                    body.linearVelocity = Vector3.zero;
                }

                // A move may take over the landing itself.
                if (RarityMods4.Moves.Sinks(me, leapTo))
                {
                    return;
                }

                // The landing shake: everything in its reach takes a fraction of the
                // leap's own damage — the cost of using the freedom it sells.
                float reach = ModifierTuning.LeapReach.Value;
                RarityMods2.Visual.Cue(CueLand, leapTo, reach, 0.5f, RarityMods2.Element.Physical);
                // The landing damage is the bearer's damage share scaled by LeapShare, dealt on
                // the bearer's side so it falls on its foes.
                RarityMods3.Blow(leapTo, reach,
                    RarityMods2.Share(me, ModifierTuning.LeapShare.Value),
                    RarityMods2.Side.Of(me), null, 40f);
                RarityMods4.Moves.Landed(me, leapTo, reach);
            }

            // === The swell: take the fire in, swell, then vent it back all at once ===

            internal float Stored
            {
                // Exposes the swallowed fire, for instance for the gauge, without letting callers
                // change it.
                get { return store; }
            }

            private float Cap
            {
                // Never below 1, so store / Cap never divides by zero; max health 200 with
                // MagmaFill 0.5 gives a cap of 100.
                get { return Mathf.Max(1f, me.GetMaxHealth() * ModifierTuning.MagmaFill.Value); }
            }

            /// <summary>
            /// While the shell is up or swelling, a share of each hit is swallowed — the hit is
            /// shrunk by it and the swallowed part is stored for the vent.
            /// </summary>
            internal void Swallow(HitData hit)
            {
                // The stage is read from the ZDO, and outside Up and Swells the hit passes
                // untouched.
                int stage = me.m_nview.GetZDO().GetInt(StageKey, 0);
                if (stage != ShellUp && stage != ShellSwells)
                {
                    return;
                }

                // Clamped below 1, so a hit always keeps at least 1% of itself; with share 0.4 and
                // a combat value of 50 the bearer stores 20, the damage is scaled to 60%, and
                // stagger shrinks by the same 40%.
                float share = Mathf.Clamp(ModifierTuning.MagmaAbsorb.Value, 0f, 0.99f);
                float taken = RarityMods.Combat(hit) * share;
                store += taken;
                RarityMods4.Fire.Swallowed(me, taken);
                hit.m_damage.Modify(1f - share);
                hit.m_staggerMultiplier *= 1f - share;
            }

            private void Magma(ZDO zdo)
            {
                // Stage machine on the ZDO: Up gathers fire until full, Swells holds the bearer
                // through the fuse and then vents, Bare waits out its recharge and returns to Up.
                int stage = zdo.GetInt(StageKey, 0);

                if (stage == 0)
                {
                    // A fresh shell begins empty.
                    zdo.Set(StageKey, stage = ShellUp);
                    store = 0f;
                }

                // An owner that took over with an empty store rebuilds it from the mirrored fill;
                // fill 0.6 with cap 100 restores 60.
                if (store <= 0f && (stage == ShellUp || stage == ShellSwells))
                {
                    store = zdo.GetFloat(FillKey, 0f) * Cap;
                }

                // A swell found on the ZDO with no fuse timed here restarts the whole fuse and
                // takes hold of the bearer.
                if (stage == ShellSwells && swellUntil <= 0f)
                {
                    swellUntil = Time.time + ModifierTuning.MagmaFuse.Value;
                    swelling = true;
                    Settle();
                }

                if (stage == ShellBare && bareUntil <= 0f)
                {
                    bareUntil = Time.time + Cd(me, ModifierTuning.MagmaBare.Value);
                }

                float fill = Mathf.Clamp01(store / Cap);
                // The fill is written only on a change of more than 0.03, so small hits do not
                // each cause a ZDO write.
                if (Mathf.Abs(fill - zdo.GetFloat(FillKey, 0f)) > 0.03f)
                {
                    zdo.Set(FillKey, fill); // mirrored for the gauge
                }

                // Full shell: the stage moves to Swells, the bearer stops and the burst area is
                // warned for the length of the fuse; returning here lets the vent wait a full
                // frame.
                if (stage == ShellUp && fill >= 1f)
                {
                    zdo.Set(StageKey, ShellSwells);
                    swellUntil = Time.time + ModifierTuning.MagmaFuse.Value;
                    swelling = true;
                    Settle();
                    me.GetBaseAI()?.StopMoving();
                    RarityMods2.Visual.Warn(me, transform.position,
                        ModifierTuning.MagmaReach.Value,
                        ModifierTuning.MagmaFuse.Value,
                        RarityMods2.Element.Fire);
                    RarityMods2.Visual.Cue(CueSwell, transform.position, 1f, 0.3f,
                        RarityMods2.Element.Physical);
                    return;
                }

                if (stage == ShellSwells && Time.time >= swellUntil)
                {
                    // The vent: the stored fire, capped by the bearer's own attack power;
                    // and the shell is gone with it, and comes back bare.
                    float amount = Mathf.Min(store * ModifierTuning.MagmaReturn.Value,
                        RarityMods2.AttackPower(me) * ModifierTuning.MagmaCap.Value);
                    float reach = ModifierTuning.MagmaReach.Value;
                    RarityMods2.Visual.Cue(CueMagma, transform.position, reach, 0.6f,
                        RarityMods2.Element.Physical);
                    RarityMods3.Blow(transform.position, reach,
                        new HitData.DamageTypes { m_fire = amount },
                        RarityMods2.Side.Of(me), null, 50f);
                    RarityMods4.Fire.MagmaBurst(me);
                    store = 0f;
                    zdo.Set(FillKey, 0f);
                    zdo.Set(StageKey, ShellBare);
                    // The bare recharge is counted from the vent, and the swell hold is released
                    // in the same step.
                    bareUntil = Time.time + Cd(me, ModifierTuning.MagmaBare.Value);
                    swelling = false;
                    swellUntil = 0f;
                    Settle();
                    return;
                }

                // Bare time over: the shell comes back empty as Up, and the next run starts
                // filling again.
                if (stage == ShellBare && Time.time >= bareUntil)
                {
                    store = 0f;
                    bareUntil = 0f;
                    zdo.Set(StageKey, ShellUp);
                }
            }

            // === Hexes: the wizard's modifiers ===

            private void Curse(Character target)
            {
                if (target == null || Time.time < nextCurse || me.IsTamed())
                {
                    return;
                }

                // A one-second retry when no curse lands; only a cast that cursed at least one
                // target starts the full CurseEvery cooldown.
                nextCurse = Time.time + 1f;
                if (CastCurses(me) > 0)
                {
                    nextCurse = Time.time + Cd(me, ModifierTuning.CurseEvery.Value);
                }
            }

            internal Character Me
            {
                get { return me; }
            }

            internal RarityMods.Mod Worn
            {
                get { return worn; }
            }

            // === The summoner: roots around the bearer ===

            /// <summary>
            /// Roots along the bearer's own ground: guard roots rise around the bearer while a
            /// target or a player is near, and on its recharge a strike is named where the target
            /// stands and rises there after a warning.
            /// </summary>
            private void Roots(Character target)
            {
                // A named strike whose warning has run out rises first.
                if (rootDue > 0f && Time.time >= rootDue)
                {
                    // Cleared before the raise, so a failed raise is not retried; only a raised
                    // wall is counted in RootStrikes.
                    rootDue = 0f;

                    Character wall = RarityMods3.Raise(me, rootAt, ModifierTuning.RootStrikeLife.Value);
                    if (wall != null)
                    {
                        RarityMods3.RootStrikes++;
                    }
                }

                if (Time.time < nextRootCount)
                {
                    return;
                }

                // The count, the guard roots and the strike choice run at most once a second,
                // while a due strike above rises on the frame it comes due.
                nextRootCount = Time.time + 1f;
                if (me.IsTamed())
                {
                    return;
                }

                // rootsUp is the full count of this bearer's roots; at RootMost nothing new rises,
                // neither a guard nor a strike.
                rootsUp = RarityMods3.RootsOf(me);
                int most = Mathf.RoundToInt(ModifierTuning.RootMost.Value);
                if (rootsUp >= most)
                {
                    return;
                }

                // Guard roots: with someone near and too few roots standing around the bearer,
                // a fresh one rises on firm ground close by.
                rootsAround = 0;
                // Counts living roots within 7 of the bearer, whoever raised them.
                foreach (Character around in RarityMods2.Around(transform.position, 7f))
                {
                    if (RarityMods3.IsRoot(around) && !around.IsDead())
                    {
                        rootsAround++;
                    }
                }

                // A guard rises only with someone near, fewer than RootGuards roots standing
                // around, and a spot found; RootSpot's random pick runs only when the first two
                // hold.
                Vector3 raising = default;
                bool stopping = (target != null
                    || Player.GetClosestPlayer(transform.position, ModifierTuning.LeadWake.Value) != null)
                    && rootsAround < Mathf.RoundToInt(ModifierTuning.RootGuards.Value)
                    && RootSpot(out raising);
                if (stopping)
                {
                    RarityMods3.Raise(me, raising, ModifierTuning.RootLife.Value);
                    // Counted here without a recount, so the strike check below sees the guard
                    // that just rose.
                    rootsUp++;
                }

                if (target == null || rootDue > 0f || rootsUp >= most || Time.time < nextRootStrike)
                {
                    // Reason precedence: no target first, then the limit, otherwise waiting for a
                    // pending strike or the recharge.
                    RootSaid = target == null ? "no target" : rootsUp >= most ? "at the limit" : "waiting";
                    return;
                }

                if (Vector3.Distance(transform.position, target.transform.position)
                    > ModifierTuning.RootRange.Value)
                {
                    RootSaid = "out of range";
                    return;
                }

                BaseAI ai = me.GetBaseAI();
                if (ai == null || !ai.CanSeeTarget(target))
                {
                    RootSaid = "cannot see";
                    return;
                }

                nextRootStrike = Time.time + Cd(me, ModifierTuning.RootEvery.Value);
                // The strike is aimed where the target stands now and rises there after RootDelay,
                // even if the target has moved on.
                rootAt = target.transform.position;
                rootDue = Time.time + ModifierTuning.RootDelay.Value;
                RarityMods2.Visual.Warn(me, rootAt, 1.6f, ModifierTuning.RootDelay.Value,
                    RarityMods4.Packs.RootElement(me));
            }

            /// <summary>A spot for a fresh root — somewhere in the territory around, on firm ground.</summary>
            private bool RootSpot(out Vector3 at)
            {
                at = transform.position;
                BaseAI ai = me.GetBaseAI();
                Pathfinding pathfinding = Pathfinding.instance;
                float direction = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // A random point 2.5 to 5 from the bearer, snapped to the navmesh within 2 and
                // within 3 of the bearer's height; failing that, outdoors only, the ground height
                // if above water.
                float distance = UnityEngine.Random.Range(2.5f, 5f);
                Vector3 near = at + new Vector3(Mathf.Cos(direction), 0f, Mathf.Sin(direction)) * distance;
                if (ai != null && pathfinding != null
                    && pathfinding.FindValidPoint(out Vector3 good, near, 2f, ai.m_pathAgentType)
                    && Mathf.Abs(good.y - at.y) < 3f)
                {
                    at = good;
                    return true;
                }

                if (ZoneSystem.instance != null && !me.InInterior()
                    && ZoneSystem.instance.GetSolidHeight(near, out float y, 1000)
                    && y > ZoneSystem.instance.m_waterLevel)
                {
                    near.y = y;
                    at = near;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// The bearer's body radius for the visuals: a dragon widens the ring, a wisp thins
            /// it — clamped so no creature escapes it or rattles in it.
            /// </summary>
            internal float BodyRadius()
            {
                // Example: height 2 and radius 0.5 give max(2.5, 1.5) = 2.5; a tiny creature is
                // raised to 1.4 and a huge one capped at 12.
                return Mathf.Clamp(Mathf.Max(me.GetHeight() * 1.25f, me.GetRadius() * 3f), 1.4f, 12f);
            }

            /// <summary>
            /// The slow look around (body interest stays every frame): joins or leaves the
            /// bearers, then reads the wards.
            /// </summary>
            private void LookAround()
            {
                // Any one of these six mods makes a living monster a bearer; the Contains check
                // keeps it from being added twice.
                if ((worn & (RarityMods.Mod.Deathward | RarityMods.Mod.Warcaller
                    | RarityMods.Mod.Windcaller | RarityMods.Mod.Bloodcaller
                    | RarityMods.Mod.Stonecaller | RarityMods.Mod.SoulEater)) != 0 && !me.IsDead())
                {
                    if (!Bearers.Contains(this))
                    {
                        Bearers.Add(this);
                    }
                }
                else
                {
                    Bearers.Remove(this);
                }

                LookForGroup();
            }

            private void LookForGroup()
            {
                ZNetView nv = me.m_nview;
                ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // Warding needs a ZDO, the Deathward mod and a living bearer; otherwise the warded
                // list is read as empty.
                bool warding = zdo != null && (worn & RarityMods.Mod.Deathward) != 0 && !me.IsDead();

                // Whoever bears the look says it; owners and proxies alike — the wards are
                // the bearer's own doing, named on its own ZDO.
                ReadWards(warding ? zdo : null, warded);

                // Only the owner chooses the group or clears it; proxies stop after reading.
                if (zdo == null || !nv.IsOwner())
                {
                    return;
                }

                if (warding)
                {
                    ChooseWards(zdo);
                }
                else if ((worn & RarityMods.Mod.Deathward) == 0)
                {
                    byte[] stale = zdo.GetByteArray(WardKey);
                    if (stale != null && stale.Length > 0)
                    {
                        zdo.Set(WardKey, new byte[0]);
                    }
                }
            }

            /// <summary>Reads a warding monster's named group off its ZDO into the list (empty when the ward is down).</summary>
            internal static void ReadWards(ZDO zdo, List<Character> into)
            {
                // Cleared first, so the list is empty on every early return.
                into.Clear();
                byte[] raw = zdo != null ? zdo.GetByteArray(WardKey) : null;
                if (raw == null || raw.Length == 0 || ZNetScene.instance == null)
                {
                    return;
                }

                ZPackage package = new ZPackage(raw);
                // Count first, then that many ZDO ids; members not loaded here or already dead are
                // skipped, so the list can be shorter than the count.
                for (int n = package.ReadInt(); n > 0; n--)
                {
                    GameObject go = ZNetScene.instance.FindInstance(package.ReadZDOID());
                    Character c = go != null ? go.GetComponent<Character>() : null;
                    if (c != null && !c.IsDead())
                    {
                        into.Add(c);
                    }
                }
            }

            /// <summary>The wire form of a warded pair: the member count, then each member's ZDO id.</summary>
            internal static byte[] WardBytes(List<Character> group)
            {
                // Same layout ReadWards reads: an int count then each ZDOID in list order; an
                // empty group still writes a count of zero, which reads back as no members.
                ZPackage package = new ZPackage();
                package.Write(group.Count);
                foreach (Character member in group)
                {
                    package.Write(member.GetZDOID());
                }

                return package.GetArray();
            }
        }
    }
}
