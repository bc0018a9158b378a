/*
 * Runs echo strikes for the local player's primary melee swings. When a qualifying attack
 * triggers, Begin picks the nearest hostile character already struck and queues an EchoSeries
 * whose strike count comes from extra-strike rows plus any strikes the Hooks store. On each local
 * Player.Update, Tick shows a ghost shortly before every due strike, resolves the target again and
 * lets Step hit it and up to Pierce characters lined up behind it. A series is dropped when its
 * budget is spent, its owner dies or changes weapon, its target is lost, or a step throws, and
 * Reset clears every series on spawn, death and shutdown.
 */
namespace PassiveTree;

using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// <para>صدى الضربات — بعد كل ضربة قريبة أصلية تتبعها ضربات شبحية على الهدف الأقرب،
/// وقد تخترق إلى من يقف خلفه.</para>
/// </summary>
public static class Echoes
{
    /// <summary>
    /// <para>قواعد إضافية تُستدعى خلال السلسلة؛ <see langword="null"/> تعني بلا قواعد.</para>
    /// </summary>
    public static Rules Hooks;

    /// <summary>
    /// Running counters for diagnostics: completed steps, series started, ghosts shown, retargets
    /// and hits on characters behind the target. Reset does not zero them.
    /// </summary>
    public static int Made;
    public static int SeriesMade;
    public static int Ghosts;
    public static int Retargeted;
    public static int Pierced;
    /// <summary>
    /// Last* values are overwritten by the latest step and describe only its first victim, while
    /// DamageSum and DamageHits also include pierced victims.
    /// </summary>
    public static float LastStagger;
    public static float LastPush;
    public static float DamageSum;
    public static int DamageHits;
    public static Vector3 LastPushDir;
    public static Character LastTarget;
    public static float LastGap;
    public static float LastReach;
    public static float LastSweep;
    public static float LastDamage;

    /// <summary>
    /// Layer mask cache; zero means it has not been built yet.
    /// </summary>
    private static int blockMask;

    /// <summary>
    /// Active series. Tick walks it backward and removes entries in place.
    /// </summary>
    private static readonly List<EchoSeries> series = new List<EchoSeries>();
    public static string LastSeries = "";
    public static string LastEnd = "";
    public static string LastPierce = "";
    /// <summary>
    /// Per victim of the latest step: character, ramp multiplier and total damage. Cleared at the
    /// start of each step.
    /// </summary>
    public static readonly List<ValueTuple<Character, float, float>> LastBlows = new List<ValueTuple<Character, float, float>>();
    /// <summary>
    /// Scratch lists reused to avoid allocations. Resolve and Behind both fill near and clear it
    /// afterwards, so neither may run inside the other.
    /// </summary>
    private static readonly List<Character> near = new List<Character>();
    private static readonly List<Character> line = new List<Character>();

    /// <summary>
    /// Null when there is no current progress, and every caller then gives up.
    /// </summary>
    private static StatSet S
    {
        get { return Progress.Current?.Stats; }
    }

    private static float Knob(string id)
    {
        return Tunables.Of(id);
    }

    /// <summary>
    /// <para>هل توجد سلسلة قائمة.</para>
    /// </summary>
    public static bool Any
    {
        get { return series.Count > 0; }
    }

    /// <summary>
    /// <para>هل بقيت في سلسلة ما ضربات لم تُنفّذ.</para>
    /// </summary>
    public static bool Running
    {
        get
        {
            foreach (EchoSeries q in series)
            {
                if (q.Done < q.Total)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// <para>ضربة قريبة أفقية أو عمودية للاعب المحلي، لا ثانوية ولا دقّ.</para>
    /// </summary>
    public static bool IsPrimarySwing(Attack attack)
    {
        if (attack == null || attack.m_character == null || attack.m_character != Player.m_localPlayer || attack.m_weapon?.m_shared == null)
        {
            return false;
        }

        // Only horizontal and vertical swings qualify. Secondary attacks, slams and non-melee
        // categories are rejected below.
        if (attack.m_attackType != Attack.AttackType.Horizontal && attack.m_attackType != Attack.AttackType.Vertical)
        {
            return false;
        }

        return !SecondaryAttacks.Secondary(attack) && !Slams.IsSlam(attack) && CombatCategories.For(attack) == CombatCategory.Melee;
    }

    private static Subjects Rows(Attack attack)
    {
        return Subjects.Fighting(WeaponAffixes.For(attack));
    }

    /// <summary>
    /// <para>نطاق صفوف الضربة الشبحية.</para>
    /// </summary>
    public static Subjects EchoScope(Attack attack)
    {
        // The echo scope carries StrikeCopy and Echo tags, unlike the plain Strike scope Begin
        // uses to count extra strikes.
        return HitContext.Of(WeaponAffixes.For(attack), HitSource.Attack, false, false, false, HitTag.StrikeCopy | HitTag.Echo);
    }

    /// <summary>
    /// <para>هل تطالب هذه الضربة بسلسلة أصداء.</para>
    /// </summary>
    public static bool Claims(Attack attack)
    {
        StatSet s = S;
        // Only answers whether a series would be wanted. It starts nothing and does not look for a
        // target.
        return s != null && IsPrimarySwing(attack) && s.Get(Stat.EchoThrusts, Rows(attack)) > 0f;
    }

    private static void Begin(Attack attack)
    {
        StatSet s = S;
        if (s == null)
        {
            return;
        }

        Humanoid owner = attack.m_character;
        // A series is keyed by both the Attack object and this id, so a repeated trigger of the
        // same attack does not queue a second series.
        int attackId = Series.CurrentAttack;

        foreach (EchoSeries existing in series)
        {
            if (existing.Attack == attack && existing.AttackId == attackId)
            {
                return;
            }
        }

        // Nearest hostile among characters struck by the swing, compared by squared distance so no
        // square root is needed.
        Character target = null;
        float best = float.MaxValue;
        foreach (Character struck in Blasts.Struck)
        {
            if (struck == null || !HitBuilder.Hostile(owner, struck))
            {
                continue;
            }
            float distance = (struck.transform.position - owner.transform.position).sqrMagnitude;
            if (distance < best)
            {
                best = distance;
                target = struck;
            }
        }

        if (target == null)
        {
            return;
        }

        // Extra strikes count only when EchoThrusts is positive, but Hooks can still add stored
        // strikes without it. A negative stored value adds nothing.
        int total = 0;
        if (s.Get(Stat.EchoThrusts, Rows(attack)) > 0f)
        {
            Subjects strike = HitContext.Of(WeaponAffixes.For(attack), HitSource.Attack, false, false, false, HitTag.Strike);
            total += Discrete.Count(s.Get(Stat.ExtraStrikes, strike));
        }
        if (Hooks != null)
        {
            total += Mathf.Max(0, Hooks.Stored(attack));
        }
        if (total <= 0)
        {
            return;
        }

        // Attack speed is clamped to 0.25..4 and divides both delays. With a gap knob of 0.3 and
        // speed 2 the gap is 0.15 s; at speed 8 the clamp gives 0.075 s, and the gap never goes
        // below 0.03 s.
        float speed = Mathf.Clamp(Effects.AttackSpeedFactor, 0.25f, 4f);
        Subjects range = Subjects.Fighting(WeaponAffixes.For(attack));
        range.Add(Subject.Attack);
        Subjects scope = EchoScope(attack);

        // Side starts at random as -1 or 1 and flips with every ghost. Pierce and Ramp read the
        // echo scope restricted to EchoStrike rows.
        EchoSeries q = new EchoSeries
        {
            Attack = attack,
            AttackId = attackId,
            Total = total,
            Target = target,
            First = target,
            Anchor = target.transform.position,
            LastSeen = target.transform.position,
            Gap = Mathf.Max(0.03f, Knob("echoes.gap") / speed),
            Next = Time.time + Mathf.Max(0.02f, Knob("echoes.first") / speed),
            Reach = Mathf.Max(1f, Knob("echoes.reach") * Blasts.RangeFactor(s, range)),
            WasStaggering = target.IsStaggering(),
            Side = UnityEngine.Random.value < 0.5f ? -1 : 1,
            Pierce = Discrete.Count(s.Get(Stat.ProjectilePierce, scope.Require(Subject.EchoStrike, Subject.None))),
            Ramp = s.Get(Stat.PierceRamp, scope.Require(Subject.EchoStrike, Subject.None)),
        };

        LastSeries = string.Format("{0} echo strike(s) at {1}", total, target.m_name)
            + (q.Pierce > 0 ? string.Format(", pierce {0}, ramp {1:0.##}", q.Pierce, q.Ramp) : "");
        LastGap = q.Gap;
        LastReach = q.Reach;

        // Begin does not set Sweep, so LastSweep records whatever Began left in it.
        Hooks?.Began(q, attack, owner);
        LastSweep = q.Sweep;

        // If a critical can be taken for this attack id, the total is doubled and Doubled is set,
        // which stops Tick from doubling the series again.
        if (s.Has(Stat.StrikeCritDouble) && Strikes.TakeCritical(attackId))
        {
            q.Total = Strikes.Doubled(q.Total, ref q.Doubled);
        }

        series.Add(q);
        SeriesMade++;
    }

    /// <summary>
    /// Built on first use from five named layers and then reused.
    /// </summary>
    private static int BlockMask
    {
        get
        {
            if (blockMask == 0)
            {
                return blockMask = LayerMask.GetMask(new string[] { "Default", "static_solid", "Default_small", "piece", "terrain" });
            }
            return blockMask;
        }
    }

    /// <summary>
    /// <para>هدف حيّ معادٍ في المدى الأفقي ولا عائق بينه وبين اللاعب.</para>
    /// </summary>
    public static bool Reachable(Character me, Character c, float reach)
    {
        if (c == null || c.IsDead() || c.GetHealth() <= 0f || c.IsTeleporting() || !HitBuilder.Hostile(me, c))
        {
            return false;
        }

        // Horizontal distance only, with the target's radius added: reach 3 and radius 0.5 accept
        // up to 3.5 m.
        Vector3 offset = c.transform.position - me.transform.position;
        offset.y = 0f;
        if (offset.magnitude > reach + c.GetRadius())
        {
            return false;
        }

        return Clear(me.GetCenterPoint(), c);
    }

    /// <summary>
    /// The line counts as clear when nothing blocks it or when the first hit belongs to the
    /// target's own hierarchy.
    /// </summary>
    private static bool Clear(Vector3 from, Character c)
    {
        Vector3 to = c.GetCenterPoint();
        return !Physics.Linecast(from, to, out RaycastHit hit, BlockMask, QueryTriggerInteraction.Ignore)
            || hit.collider == null
            || hit.collider.transform.IsChildOf(c.transform);
    }

    /// <summary>
    /// Keeps the current target while it is alive and reachable, refreshing LastSeen. A living but
    /// unreachable target ends the series with no retarget. A fallen target is replaced at most
    /// once, and only if Hooks allow it: the nearest reachable character within Sweep of LastSeen,
    /// other than the player.
    /// </summary>
    private static Character Resolve(Character me, EchoSeries q)
    {
        Character current = q.Target;
        if (current != null && !current.IsDead() && current.GetHealth() > 0f)
        {
            q.LastSeen = current.transform.position;
            if (Reachable(me, current, q.Reach))
            {
                return current;
            }

            Vector3 offset = current.transform.position - me.transform.position;
            offset.y = 0f;
            LastEnd = string.Format("target out of reach or behind an obstacle ({0:0.0} m, reach {1:0.0} m) after {2}/{3}",
                offset.magnitude, q.Reach, q.Done, q.Total);
            return null;
        }

        if (q.Moved || Hooks == null || !Hooks.Retargets)
        {
            LastEnd = string.Format("target fell after {0}/{1}", q.Done, q.Total)
                + (q.Moved ? ", already moved once" : ", no retarget");
            return null;
        }

        near.Clear();
        Character.GetCharactersInRange(q.LastSeen, q.Sweep, near);

        Character next = null;
        float best = float.MaxValue;
        int others = 0;
        string reasons = "";
        foreach (Character c in near)
        {
            if (c == current || c == me)
            {
                continue;
            }

            others++;
            if (!Reachable(me, c, q.Reach))
            {
                reasons = reasons + " " + c.m_name + ": unreachable;";
                continue;
            }

            float distance = (c.transform.position - q.LastSeen).sqrMagnitude;
            if (distance < best)
            {
                best = distance;
                next = c;
            }
        }
        near.Clear();

        // Moved is set even when no replacement is found, so a later call cannot search again.
        q.Moved = true;
        if (next == null)
        {
            LastEnd = string.Format("target fell after {0}/{1}; {2} other character(s) within {3:0.0} m, none reachable:{4}",
                q.Done, q.Total, others, q.Sweep, reasons);
            return null;
        }

        LastEnd = string.Format("moved to {0} after {1}/{2}", next.m_name, q.Done, q.Total);
        q.Target = next;
        q.WasStaggering = next.IsStaggering();
        Retargeted++;
        Hooks.Moved(q, me, next);
        return next;
    }

    /// <summary>
    /// <para>من يقف خلف الهدف على خط الضربة، مرتّبين بالبعد، حتى عدد الاختراق.</para>
    /// </summary>
    private static void Behind(Character me, Character target, EchoSeries q, List<Character> into)
    {
        // Picks characters beyond the target along the horizontal line from the player, sorted
        // nearest first and capped at Pierce. With Pierce 2 and candidates 1, 2.5 and 4 m past the
        // target, the first two are taken.
        into.Clear();
        if (q.Pierce <= 0)
        {
            return;
        }

        Vector3 origin = me.GetCenterPoint();
        Vector3 center = target.GetCenterPoint();
        Vector3 dir = center - origin;
        dir.y = 0f;
        // If the target is straight above or below the player, the player's facing is used as the
        // line instead.
        if (dir.sqrMagnitude < 0.0001f)
        {
            dir = me.transform.forward;
        }
        dir.Normalize();

        float width = Mathf.Max(0.1f, Knob("echoes.pierce-width"));

        near.Clear();
        // Candidates must lie within Reach of the target and also be reachable from the player.
        Character.GetCharactersInRange(center, q.Reach, near);
        List<ValueTuple<float, Character>> found = new List<ValueTuple<float, Character>>();
        foreach (Character c in near)
        {
            if (c == target || c == me || !Reachable(me, c, q.Reach))
            {
                continue;
            }

            Vector3 offset = c.GetCenterPoint() - center;
            offset.y = 0f;
            float along = Vector3.Dot(offset, dir);
            // Characters level with or in front of the target are skipped. Those further from the
            // line than the width knob plus their radius are skipped too.
            if (along <= 0f)
            {
                continue;
            }
            if ((offset - dir * along).magnitude > width + c.GetRadius())
            {
                continue;
            }
            found.Add(new ValueTuple<float, Character>(along, c));
        }
        near.Clear();

        found.Sort((x, y) => x.Item1.CompareTo(y.Item1));
        for (int i = 0; i < found.Count && into.Count < q.Pierce; i++)
        {
            into.Add(found[i].Item2);
        }
    }

    /// <summary>
    /// Index 0 is the resolved target and each later index is a pierced character. Damage is the
    /// knob times the hook factor, times min(cap, (1+Ramp)^i). With Ramp 0.2 and cap 2 that gives
    /// 1.2 at i=1, 1.44 at i=2 and 2 from i=4 on.
    /// </summary>
    private static void Step(EchoSeries q, Character me, Character target)
    {
        Attack attack = q.Attack;
        float damage = Mathf.Max(0f, Knob("echoes.damage"))
            * (Hooks != null ? Mathf.Max(0f, Hooks.StepFactor(q)) : 1f);

        LastBlows.Clear();
        Behind(me, target, q, line);
        float cap = Mathf.Max(1f, Knob("pierce.ramp-cap"));

        for (int i = 0; i <= line.Count; i++)
        {
            Character victim = i == 0 ? target : line[i - 1];
            if (victim == null || victim.IsDead())
            {
                continue;
            }

            float ramp = Mathf.Min(cap, Mathf.Pow(Mathf.Max(0f, 1f + q.Ramp), i));
            Vector3 dir = victim.GetCenterPoint() - me.GetCenterPoint();
            // The impact point sits on the victim's surface facing the player, pulled back by its
            // radius but by no more than 0.6.
            Vector3 point = victim.GetCenterPoint() - dir.normalized * Mathf.Min(victim.GetRadius(), 0.6f);
            HitData hit = HitBuilder.Make(attack, victim, point, dir, damage * ramp, HitTag.StrikeCopy | HitTag.Echo);

            // Only the primary target is passed to Shaping and recorded in the Last* fields.
            if (i == 0)
            {
                Hooks?.Shaping(q, hit, victim);
                LastStagger = hit.m_staggerMultiplier;
                LastPush = hit.m_pushForce;
                LastPushDir = hit.m_dir;
                LastTarget = victim;
            }

            // Damage is read before Deliver, so it is the amount built into the hit rather than
            // what was taken.
            float dealt = hit.m_damage.GetTotalDamage();
            if (i == 0)
            {
                LastDamage = dealt;
            }
            DamageSum += dealt;
            DamageHits++;
            LastBlows.Add(new ValueTuple<Character, float, float>(victim, ramp, dealt));

            EchoFx.Play(EchoFx.Cue.EchoImpact, point, -dir, 1f);
            HitBuilder.Deliver(victim, hit, HitTag.StrikeCopy | HitTag.Echo);

            if (i > 0)
            {
                Pierced++;
            }
        }

        if (line.Count > 0)
        {
            StringBuilder blows = new StringBuilder();
            foreach (ValueTuple<Character, float, float> blow in LastBlows)
            {
                blows.Append(string.Format(" {0} x{1:0.###} {2:0.#};", blow.Item1?.m_name, blow.Item2, blow.Item3));
            }
            LastPierce = string.Format("pierced {0} behind {1}:", line.Count, target.m_name) + blows.ToString();
        }
        line.Clear();

        // Done advances once per step, however many characters were pierced.
        q.Done++;
        Made++;

        if (AscStats.Is("asc-gladiator-concept"))
        {
            Link.Count("asc.spear.echo", 1L);
        }
    }

    /// <summary>
    /// <para>إلغاء كل السلاسل القائمة.</para>
    /// </summary>
    public static void Reset()
    {
        // Series are dropped without finishing any remaining strikes. The diagnostic counters stay
        // as they are.
        series.Clear();
        Hooks?.Reset();
    }

    /// <summary>
    /// <para>سلسلة أصداء واحدة لضربة أصلية.</para>
    /// </summary>
    public sealed class EchoSeries
    {
        /// <summary>
        /// Total is the strike budget and Done the strikes made. Shown is the strike number whose
        /// ghost has been displayed, and Next is the Time.time when the next strike is due.
        /// </summary>
        public Attack Attack;
        public int AttackId;
        public int Total;
        public int Done;
        public int Shown;
        public int Side;
        public int Pierce;
        public Character Target;
        public Character First;
        public Vector3 Anchor;
        public Vector3 LastSeen;
        public float Next;
        public float Gap;
        public float Reach;
        public float Sweep;
        public float Ramp;
        public bool Doubled;
        public bool Empowered;
        public bool Rushed;
        public bool WasStaggering;
        public bool Moved;
    }

    /// <summary>
    /// <para>خطافات اختيارية على مراحل السلسلة.</para>
    /// </summary>
    public abstract class Rules
    {
        /// <summary>
        /// Default no-op hooks. With Retargets false, a fallen target ends the series.
        /// </summary>
        public virtual int Stored(Attack a)
        {
            return 0;
        }

        public virtual void Began(EchoSeries q, Attack a, Character me)
        {
        }

        public virtual void Ticking(EchoSeries q, Character me)
        {
        }

        public virtual float StepFactor(EchoSeries q)
        {
            return 1f;
        }

        public virtual void Shaping(EchoSeries q, HitData hit, Character target)
        {
        }

        public virtual bool Retargets
        {
            get { return false; }
        }

        public virtual void Moved(EchoSeries q, Character me, Character to)
        {
        }

        public virtual void Reset()
        {
        }
    }

    /// <summary>
    /// <para>بدء السلسلة عند لحظة الضربة الأصلية.</para>
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class Swing
    {
        /// <summary>
        /// Ordered after postfixes of priority Low and above. Exceptions are reported and swallowed
        /// so the game's attack carries on.
        /// </summary>
        [HarmonyPriority(Priority.Low - 1)]
        private static void Postfix(Attack __instance)
        {
            if (!IsPrimarySwing(__instance))
            {
                return;
            }

            try
            {
                Begin(__instance);
            }
            catch (Exception e)
            {
                Guard.Report("echo strikes: attack", e);
            }
        }
    }

    /// <summary>
    /// <para>كل إطار: إظهار الشبح قبل موعده، ثم تنفيذ الضربة التالية في موعدها.</para>
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    private static class Tick
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || series.Count == 0)
            {
                return;
            }

            // Iterating backward keeps RemoveAt from skipping entries. The bounds check skips an
            // index if the list has shrunk since the loop began.
            for (int i = series.Count - 1; i >= 0; i--)
            {
                if (i >= series.Count) continue;
                EchoSeries q = series[i];
                Humanoid owner = q.Attack?.m_character;
                if (q.Done >= q.Total)
                {
                    LastEnd = $"budget spent ({q.Done}/{q.Total})";
                }
                // The series also ends if the owner now holds a different weapon from the one that
                // started it.
                if (q.Done >= q.Total || owner == null || owner.IsDead() || q.Attack.m_weapon == null || owner.GetCurrentWeapon() != q.Attack.m_weapon)
                {
                    series.RemoveAt(i);
                    continue;
                }

                try
                {
                    StatSet s = Echoes.S;
                    // Retries the critical doubling every frame until it succeeds once.
                    if (!q.Doubled && s != null && s.Has(Stat.StrikeCritDouble) && Strikes.TakeCritical(q.AttackId))
                    {
                        q.Total = Strikes.Doubled(q.Total, ref q.Doubled);
                    }

                    Hooks?.Ticking(q, owner);

                    // The ghost for the coming strike appears 0.16 s early: with Next at 10.0 it
                    // shows from 9.84. Its target is resolved here and again at strike time, so
                    // the two can differ.
                    if (q.Shown <= q.Done && Time.time >= q.Next - 0.16f)
                    {
                        q.Shown = q.Done + 1;
                        Character target = Resolve(owner, q);
                        if (target == null)
                        {
                            series.RemoveAt(i);
                            continue;
                        }

                        EchoFx.Ghost(q.Attack.m_weapon, owner, target, q.Next, q.Side, q.Empowered ? 1.15f : 1f);
                        q.Side = -q.Side;
                        Ghosts++;
                        EchoFx.Play(EchoFx.Cue.EchoAppear, owner.GetCenterPoint(), target.GetCenterPoint() - owner.GetCenterPoint(), 1f);
                    }

                    if (Time.time < q.Next)
                    {
                        continue;
                    }

                    Character hit = Resolve(owner, q);
                    if (hit == null)
                    {
                        series.RemoveAt(i);
                        continue;
                    }

                    // The next strike is scheduled from the current frame, so a late frame pushes
                    // every later strike back too.
                    q.Next = Time.time + q.Gap;
                    // During the step, hits carry echo tags and the original attack id as their
                    // action. Both are restored in finally even if the step throws.
                    HitTag mark = HitContext.Push(HitTag.StrikeCopy | HitTag.Echo);
                    int actionMark = HitContext.ActionOverride;
                    HitContext.ActionOverride = q.AttackId;
                    try
                    {
                        Step(q, owner, hit);
                    }
                    finally
                    {
                        HitContext.Pop(mark);
                        HitContext.ActionOverride = actionMark;
                    }
                }
                catch (Exception e)
                {
                    // A failing series is reported and dropped so it cannot throw again every
                    // frame.
                    Guard.Report("echo strikes: strike", e);
                    series.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Spawning, dying and shutting down all clear pending series, so no strike outlives its owner
    /// or session.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class Spawn
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                Reset();
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static class Death
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                Reset();
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    private static class Exit
    {
        private static void Prefix()
        {
            Reset();
        }
    }
}
