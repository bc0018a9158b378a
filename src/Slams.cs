using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static class Slams
{
    // The sledge hammer's two-handed slam, already in the game's attack tables. Clones of it
    // wind up the same way, so the match survives on any two-handed weapon: a sledge-slam mastery
    // on a greataxe still slams.
    public const string SledgeAnimation = "swing_sledge";

    /// <summary>
    /// Set by the prefix only for a slam that consumed a created target near its point; the
    /// finalizer always clears it, so it holds for one blow.
    /// </summary>
    static bool raising;
    /// <summary>
    /// Counts every ridge raised on this machine, including those raised by a routed call from
    /// another player's slam.
    /// </summary>
    public static int Raised;

    const string RidgeRpc = "PT_SlamRidge";
    /// <summary>
    /// The router the ridge call was last registered on; a new router instance means the call must
    /// be registered again.
    /// </summary>
    static ZRoutedRpc registered;

    internal static void Fold(ref HitData.DamageTypes d, Conversion.Converted conv)
    {
        foreach (var c in Cutting) FoldOne(ref d, c, conv);
    }

    /// <summary>
    /// Moves all of one cutting type into blunt at the tuned fraction, floored at zero: 10 slash at
    /// 0.8 becomes 0 slash and 8 more blunt. Other types and non-positive amounts are left
    /// untouched.
    /// </summary>
    internal static void FoldOne(ref HitData.DamageTypes d, DmgType t, Conversion.Converted conv)
    {
        if (t != DmgType.Slash && t != DmgType.Pierce) return;

        var amount = DamageModel.Get(ref d, t);
        if (amount <= 0) return;

        var fraction = Mathf.Max(0f, Tunables.Of("slam.cutting-to-blunt"));
        DamageModel.Set(ref d, t, 0);
        d.m_blunt += amount * fraction;
        // conv may be null, as when only the resulting damage types are wanted.
        conv?.Add((int)t, 0, amount * fraction);
    }

    internal static Subjects TypesOf(HitData.DamageTypes d)
    {
        // d is a struct passed by value, so folding here leaves the caller's damage unchanged.
        Fold(ref d, null);
        return Subjects.TypesOn(d);
    }

    // The slam's own damage bonus: what answers for a blunt physical slam, less what the weapon
    // and the generic sides already count.
    internal static float ExtraFlat(StatSet stats, WeaponProfile profile, bool alternative,
        bool ranged, HitTag tags)
    {
        // Anything that is not a slam, or has no stats, gets no extra bonus.
        if (stats == null || (tags & HitTag.Slam) == 0) return 0;

        var flavour = HitContext.Building(profile, alternative, ranged, false, tags | HitTag.Area);
        flavour.Add(Subject.Blunt);
        flavour.Add(Subject.Physical);

        // Every subject the weapon and the generic hit already count is excluded, so the same
        // percentage is never applied twice.
        return stats.Flat(Stat.DamagePct, HitContext.Except(flavour,
            Subjects.WeaponOnly(profile).Slotted(), Subjects.Of(Subject.Melee).Slotted(),
            Subjects.Of(Subject.Spell).Slotted(), Subjects.Of(Subject.Ranged).Slotted(),
            Subjects.Of(Subject.Attack).Slotted(), Subjects.Of(Subject.AltAttack).Slotted(),
            Subjects.Of(Subject.Projectile).Slotted(), Subjects.Of(Subject.Torch).Slotted(),
            Subjects.Of(Subject.Blunt).Slotted(), Subjects.Of(Subject.Physical).Slotted()));
    }

    static readonly DmgType[] Cutting = { DmgType.Slash, DmgType.Pierce };

    static StatSet S { get => Progress.Current?.Stats; }

    /// <summary>
    /// Shared by both layer queries in Line; at most 96 colliders are seen per query, and any
    /// beyond are ignored.
    /// </summary>
    static readonly Collider[] buffer = new Collider[96];

    /// <summary>
    /// A readable summary of the last local slam's mastery state.
    /// </summary>
    public static string Last = "";

    static bool LeapSlam(Attack a) { return PassiveTree.JotunHeir.IsLeap(a); }

    public static bool IsSlam(Attack a)
    {
        // A slam is the sledge-animation area attack, a ground strike, or a leap.
        return a != null && (a is { m_attackType: Attack.AttackType.Area, m_attackAnimation: SledgeAnimation }
                             || GroundStrike.Is(a) || LeapSlam(a) || AlsoSlams.Any(f => f(a)));
    }

    /// <summary>Other skills' attacks that count as slams too, added by their owners.</summary>
    public static readonly List<Func<Attack, bool>> AlsoSlams = new List<Func<Attack, bool>>();

    public static bool CanSlam(ItemDrop.ItemData.SharedData sh, Attack own)
    {
        return sh != null && (!string.IsNullOrEmpty(own?.m_attackAnimation) ||
                              sh.m_attack is { m_attackType: Attack.AttackType.Area });
    }

    public static Attack GroundSlam(ItemDrop.ItemData.SharedData sh, Attack own, Func<Attack, float> range)
    {
        // The weapon's own alternative attack is preferred as the basis when it has an animation;
        // otherwise the primary attack is cloned.
        var basis = !string.IsNullOrEmpty(own?.m_attackAnimation) ? own : sh.m_attack;
        if (basis == null) return null;

        var a = basis.Clone();
        a.m_attackAnimation = SledgeAnimation;
        // A single blow: chain levels are cleared so the slam never continues into a combo.
        a.m_attackChainLevels = 0;

        var t = sh.m_attack;
        a.m_attackType = Attack.AttackType.Area;
        // An area weapon keeps its own radius; any other weapon takes the tuned ground radius.
        a.m_attackRayWidth = t is { m_attackType: Attack.AttackType.Area }
            ? t.m_attackRayWidth
            : Tunables.Of("slam.ground-radius");
        a.m_attackRange = range(basis);
        a.m_attackHeight = 0;
        a.m_hitTerrain = true;
        return a;
    }

    public static float Radius(Attack a)
    {
        // A negative character extra never shrinks the radius.
        return a == null ? 0 : a.m_attackRayWidth + Mathf.Max(0, a.m_attackRayWidthCharExtra);
    }

    public static Vector3 SlamPoint(Attack a)
    {
        var me = a.m_character;
        var trans = me.transform;
        return a.GetAttackOrigin().position + Vector3.up * a.m_attackHeight
               + trans.forward * a.m_attackRange + trans.right * a.m_attackOffset;
    }

    static void Line(Attack a, out Vector3 far)
    {
        var me = a.m_character;
        var trans = me.transform;

        // The strip keeps the area of the circle it replaces: its length is capped, and past the
        // cap it widens instead.
        var length = a.m_attackRayWidth;
        var width = Mathf.Max(0.6f, Tunables.Of("slam.line-width"));
        // Area kept: with a radius of 2 the circle is about 12.57; at width 1 the length would be
        // 12.57, and with a cap of 8 it stays 8 and the width grows to about 1.57.
        var sweep = Mathf.PI * length * length;
        var max = Mathf.Max(4f, Tunables.Of("slam.line-max"));
        var height = Mathf.Min(sweep / width, max);
        width = Mathf.Max(width, sweep / height);
        var origin = trans.position + Vector3.up * 0.6f;
        var centre = origin + trans.forward * (height * 0.5f);
        far = origin + trans.forward * height;

        var hit = new HashSet<GameObject>();
        // Characters and other hittable objects are queried separately; the set below keeps one
        // root hit from both queries from being struck twice.
        foreach (var layer in new[] {Attack.m_attackMaskCharacters, Attack.m_attackMask})
        {
            var n = Physics.OverlapBoxNonAlloc(centre, new Vector3(width * 0.5f, 1.5f, height * 0.5f),
                buffer, trans.rotation, layer, QueryTriggerInteraction.UseGlobal);
            for (var i = 0; i < n; i++)
            {
                var c = buffer[i];
                if (c == null || c.gameObject == me.gameObject) continue;
                var root = Projectile.FindHitObject(c);
                if (root == null || root == me.gameObject || !hit.Add(root)) continue;

                var whom = root.GetComponent<Character>();
                if (whom != null && !HitBuilder.Hostile(me, whom)) continue;
                if (whom != null && !AreaReach.Reaches(origin, whom, null)) continue;

                var dmg = root.GetComponent<IDestructible>();
                // While a ridge is being raised, building pieces are spared from the strip.
                if (dmg != null && (!raising || root.GetComponent<WearNTear>() == null))
                {
                    var point = c.ClosestPoint(centre);
                    var h = HitBuilder.Make(a, whom, point, trans.forward, 1f, HitTag.Slam);
                    h.m_hitCollider = c;
                    dmg.Damage(h);
                }
            }
        }

        // Visual wave only.
        for (var k = 0; k < 4; k++)
            WaveFx.Play(WaveFx.Cue.SlamImpact,
                origin + trans.forward * (height * (k + 0.5f) / 4f) + Vector3.down * 0.5f,
                trans.forward, 0.6f);
    }

    // The ridge answers a mastery line: it only appears if someone holds that line, so its lift is
    // only ever sent by a machine that needs it.
    static void Register()
    {
        // Registering twice on the same router is avoided; a null router leaves the ridge to be
        // raised locally.
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        ZRoutedRpc.instance.Register<Vector3, Quaternion, float>(RidgeRpc, (_, at, rot, seconds) =>
        {
            RaiseLocal(at, rot, seconds);
        });
        registered = ZRoutedRpc.instance;
    }

    static void Ridge(Attack a, Vector3 at)
    {
        Register();
        // The ridge lies across the attacker's facing, perpendicular to the blow.
        var dir = Vector3.Cross(Vector3.up, a.m_character.transform.forward);
        var rot = Quaternion.LookRotation(Vector3.Cross(dir, Vector3.up));
        var seconds = EffectDuration.Area(Tunables.Of("slam.ridge-seconds"));
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RidgeRpc, [at, rot, seconds]);
        else RaiseLocal(at, rot, seconds);
    }

    internal static GameObject LastRidge;

    // Visible and lasting, like the standing stones: a thin ridge from nothing is a collider with no
    // explanation.
    internal static void RaiseLocal(Vector3 at, Quaternion rot, float seconds)
    {
        // A slam that found a ledge raises the ridge off the ground it broke, not off that ledge.
        at = Floor.Under(at, 3f, 8f);

        var ridge = new GameObject("PT_Ridge");
        Raised++;
        // Placed on the static solid layer so it blocks like terrain.
        ridge.layer = LayerMask.NameToLayer("static_solid");
        ridge.transform.SetPositionAndRotation(at + Vector3.up * 0.6f, rot);

        var box = ridge.AddComponent<BoxCollider>();
        box.size = new Vector3(Tunables.Of("slam.ridge-length"), 1.2f, 0.8f);

        // Visual only.
        var rock = WaveFx.Resolve("Rock_3") ?? WaveFx.Resolve("rock4_coast");
        if (rock != null)
            CreatedTargets.BuildVisual(ridge.transform, rock.transform, 1f, box.size,
                -box.size.y * 0.5f);

        LastRidge = ridge;

        WaveFx.Local(WaveFx.Cue.Ridge, at, Vector3.up, 1f);
        // Its life is clamped to between half a second and 15 seconds, whatever the tuned and
        // scaled duration.
        ridge.AddComponent<RidgeMotion>().Begin(at.y - 0.15f + 0.6f, Mathf.Clamp(seconds, 0.5f, 15f));
    }

    // The ridge is raised out of the ground instead of stepped onto it: it comes up, stays, and
    // sinks back under, so nobody builds forever standing on a wall the slam made.
    internal sealed class RidgeMotion : MonoBehaviour
    {
        const float Rise = 0.22f;
        const float Sink = 0.45f;
        const float Depth = 1.35f;

        float top;
        float born;
        float life;
        bool sinkCue;

        // Height below the resting height: up over the rise, level while standing, down over the last Sink seconds.
        internal static float Height(float t, float life)
        {
            if (t < Rise)
            {
                var k = t / Rise;
                // Quadratic ease: at t = 0 it sits Depth below; at half the rise, a quarter of
                // Depth below.
                return -Depth * (1 - k) * (1 - k);
            }

            var left = life - t;
            if (left < Sink)
            {
                // Mirrors the rise: it reaches the full Depth below once life is spent.
                var k = 1 - Mathf.Clamp01(left / Sink);
                return -Depth * k * k;
            }
            return 0;
        }

        public void Begin(float y, float seconds)
        {
            top = y;
            born = Time.time;
            life = seconds;
            var start = transform.position;
            start.y = top - Depth;
            // Starts fully buried so the first frame does not pop at the resting height.
            transform.position = start;
        }

        void Update()
        {
            var t = Time.time - born;
            var p = transform.position;
            p.y = top + Height(t, life);
            transform.position = p;

            // The sinking cue plays only once, when the last Sink seconds begin.
            if (!sinkCue && life - t < Sink)
            {
                sinkCue = true;
                WaveFx.Local(WaveFx.Cue.Ridge, new Vector3(p.x, top - 0.6f, p.z), Vector3.up, 0.8f);
            }

            if (t >= life) Destroy(gameObject);
        }
    }

    sealed class SlamState
    {
        public HitTag Was;
        public bool Line;
        public bool Ridge;
        public Vector3 Point;
        public Vector3 Far;

        public float Width;
        public float Extra;
    }

    [HarmonyLib.HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
    static class Area
    {
        /// <summary>
        /// Run early, so the slam tag and any widened radius are in place before other prefixes see
        /// the attack.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.High)]
        static bool Prefix(Attack __instance, out SlamState __state)
        {
            __state = null;
            // Only the local player's slams are handled; other players' machines run their own.
            if (__instance.m_character != Player.m_localPlayer || !IsSlam(__instance)) return true;

            var s = S;
            var point = SlamPoint(__instance);
            // Raising is armed only with the ridge mastery and a created target found near the
            // slam point.
            raising = s != null && s.Has(Stat.MasterySlam3) && CreatedTargets.ConsumeNear(point,
                __instance.m_attackRayWidth);
            Last = "line " + (s != null && s.Has(Stat.MasterySlam2)) + ", ridge mastery "
                   + (s != null && s.Has(Stat.MasterySlam3)) + ", consumed " + raising;
            __state = new SlamState
            {
                Was = HitContext.Push(HitTag.Slam | HitTag.Area),
                Line = s != null && s.Has(Stat.MasterySlam2),
                Ridge = raising,
                Point = point,
                Far = point,
                Width = __instance.m_attackRayWidth,
                Extra = __instance.m_attackRayWidthCharExtra
            };

            if (raising)
            {
                // Widened for this blow only, restored after.
                var grown = Tunables.Of("slam.ridge-area");
                __instance.m_attackRayWidth *= grown;
                __instance.m_attackRayWidthCharExtra *= grown;
            }

            // Without the line mastery the game's own round area attack runs, with the tag and any
            // widening still in force.
            if (!__state.Line) return true;

            // The line mastery replaces the round area with a strip.
            Line(__instance, out __state.Far);
            // Returning false skips the game's area attack; the postfix and finalizer still run.
            return false;
        }

        static void Postfix(Attack __instance, SlamState __state)
        {
            if (__state == null) return;
            var s = S;

            if (__state.Ridge) Ridge(__instance, __state.Point);

            if (!__state.Line)
            {
                // It goes in at the floor, not the shoulders: an effect rises out of where it is drawn.
                var at = __state.Point;
                at = Floor.Under(at, 3f, 8f);

                var cue = PassiveTree.JotunHeir.IsLeap(__instance) ? WaveFx.Cue.LeapImpact : WaveFx.Cue.SlamImpact;
                try { WaveFx.Area(cue, at, Vector3.up, Radius(__instance)); }
                catch (Exception e) { Guard.Report("эффект слэма", e); }
            }

            // Holders of the first aftershock mastery get the burst at the far end of the strip;
            // everyone else gets it at the slam point.
            Aftershock.Roll(__instance, s,
                __state.Line && s != null && s.Has(Stat.MasteryAftershock1) ? __state.Far : __state.Point);
        }

        /// <summary>
        /// The finalizer runs even if the attack throws, so the hit context and the radius are
        /// always restored.
        /// </summary>
        static void Finalizer(Attack __instance, SlamState __state)
        {
            if (__state != null)
            {
                HitContext.Pop(__state.Was);
                if (__state.Ridge)
                {
                    __instance.m_attackRayWidth = __state.Width;
                    __instance.m_attackRayWidthCharExtra = __state.Extra;
                }
            }

            // Armed by the raise-slam mastery, for this one blow and no other.
            raising = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.Start))]
    static class Hook
    {
        // A new game brings a new router, which needs the call registered again.
        static void Postfix() { registered = null; }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class HookSpawn
    {
        static void Postfix() { Slams.Register(); }
    }
}
