using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The Phantom class. Any one allocated Phantom notable gives the class look; Muspelheim and Niflheim
    /// Reflection exclude each other through the class tree check.
    ///
    /// The shape - an owning phantom strike takes a share of the hit's damage and, with Manifested Form, the
    /// player's own phantom-strike damage rows. The element - either Reflection notable converts the whole
    /// strike to fire or frost. Partial Presence raises evasion rating for a few seconds
    /// (Link key asc.phantom.guard). Return of the Shade banks one guaranteed extra phantom strike after a
    /// dodge (asc.phantom.return.spent). Double Marked makes a phantom strike mark its target, whose next
    /// attack hit of mine spends the mark for increased ailment build-up (asc.phantom.mark.spent).
    /// Step Beyond retargets a phantom strike onto another enemy from the pool (asc.phantom.pursue).
    /// </summary>
    public static class PhantomAsc
    {
        public const string Key = "asc-phantom";

        // Raw observations for Link, none of them behaviour.
        public static int Shaped;          // OWN strikes the shape looked at
        public static int Converted;       // strikes held to an element
        public static int Builders;        // strikes that bore the strike context
        public static int ReturnsReady;    // a dodge banked reprisal
        public static int ReturnsSpent;    // a strike spent it
        public static int GuardsOn;        // a guard raised
        public static int MarksMade;       // marks laid
        public static int MarksSpent;      // marks spent by my strikes
        public static int MarkBoosts;      // ailment builds raised by it
        public static int Pursued;         // strikes turned onto another target
        public static int GhostsDrawn;     // phantom visuals made
        // And the arithmetic by itself - the same strike measured bare and with the ascendancy.
        public static float LastOwnInc;
        public static float LastShare;
        public static float LastDealt;
        public static float LastFactor = 1f;
        public static float LastMore = 1f;
        public static string Last = "";
        public static Character LastTarget;
        public static Character LastStruck;

        static bool hooked;

        /// <summary>
        /// These are combined into the hit flags with OR and tested with AND, so each one must hold
        /// its own bit apart from the others and from other hit flags.
        /// </summary>
        const int PhantomStrikeFlag = 16777216;
        const int MarkFireFlag = 33554432;
        const int MarkFrostFlag = 67108864;
        const int MarkAnyFlag = 134217728;

        /// <summary>
        /// This is null whenever there is no current progress. Every reader below treats null as
        /// "nothing held".
        /// </summary>
        static StatSet S => Progress.Current?.Stats;

        static bool Flag(Stat st) { StatSet s = S; return s != null && s.Has(st); }

        static float T(string id) { return Tunables.Of(id); }

        /// <summary>A buff's duration, scaled by the local buff factor.</summary>
        public static float Seconds(string knob)
        { return Mathf.Max(0.25f, T(knob)) * Effects.LocalBuffFactor(); }

        /// <summary>0 classless, 1 Muspelheim, 2 Niflheim - Muspelheim wins if both are somehow here.</summary>
        public static int Element(StatSet s)
        {
            if (s == null) return 0;
            if (s.Has(Stat.MuspelheimReflection)) return 1;
            if (s.Has(Stat.NiflheimReflection)) return 2;
            return 0;
        }

        static readonly Stat[] Notables = new Stat[]
        {
            Stat.ManifestedForm, Stat.MuspelheimReflection, Stat.NiflheimReflection, Stat.DenseReflection,
            Stat.ShadeReturn, Stat.PartialPresence, Stat.DoubleMarked, Stat.StepBeyond
        };

        /// <summary>The class look itself - any one Phantom notable allocated. Classless at rest.</summary>
        public static bool ClassLook(StatSet s)
        { return s != null && Array.Exists(Notables, n => s.Has(n)); }

        /// <summary>The rows that apply to a phantom strike: the given context plus the phantom strike
        /// subject, which is required.</summary>
        static Subjects PhantomRows(Subjects ctx)
        {
            // The subject is added before it is required, so the requirement always holds for the
            // context it returns.
            ctx.Add(Subject.PhantomStrike);
            return ctx.Require(Subject.PhantomStrike);
        }

        public static void Register()
        {
            // Both the Game.Start and the spawn hooks call this. The flag stops a second
            // ExtraBuild entry, which would add the mark build-up twice.
            if (hooked) return;
            hooked = true;
            Phantoms.Extra = Extra;
            Phantoms.Shape = Shape;
            Phantoms.Choose = Choose;
            Phantoms.Reach = Reach;
            Phantoms.Ghost = Ghost;
            Phantoms.OwnImpact = () => ClassLook(S);
            AilmentGauges.ExtraBuild.Add(MarkBuild);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class Hook
        {
            static bool Prepare() { return true; }
            static void Postfix() { Register(); }
        }

        // ---------------------------------------------------------------- the shape

        /// <summary>Shapes a phantom strike: the share of its damage, with Manifested Form the own phantom
        /// rows on top, and with a Reflection notable every type converted to that element.</summary>
        public static void Shape(Character target, HitData hit, HitData source, int attackId)
        {
            StatSet s = S;
            if (s == null || hit == null || target == null) return;
            bool dense = s.Has(Stat.ManifestedForm);
            bool share = s.Has(Stat.DenseReflection);
            int el = Element(s);
            // The notable flags above are read before this check, but nothing is changed unless
            // the class look is held. Without any Phantom notable the hit passes through
            // untouched.
            if (!ClassLook(s)) return;

            try
            {
                Shaped++;
                float raw = Total(hit.m_damage);
                float baseShare = Mathf.Max(0.0001f, T("phantom.damage"));
                // This records the share actually in effect. With Dense Reflection that is the raw
                // tunable, which is not clamped here, while line 136 clamps it at zero.
                LastShare = share ? T("phantomasc.share") : baseShare;
                if (share)
                    hit.m_damage.Modify(Mathf.Max(0f, T("phantomasc.share")) / baseShare);

                Subjects gear = source != null ? TargetSubjects.Of(target, source) : Subjects.None;
                LastOwnInc = 0f;
                LastMore = 1f;
                if (dense)
                {
                    Subjects hctx = (source != null ? HitContext.Of(source) : Subjects.None);
                    hctx.AddAll(gear);
                    // With an element chosen, the strike counts as that element; otherwise as the types it carries.
                    if (el == 1) { hctx.Add(Subject.Fire); hctx.Add(Subject.Elemental); }
                    else if (el == 2) { hctx.Add(Subject.Frost); hctx.Add(Subject.Elemental); }
                    else
                        for (int k = 0; k < 8; k++)
                            if (DamageModel.Get(ref hit.m_damage, DamageModel.All[k]) > 0f)
                                HitContext.AddType(ref hctx, DamageModel.All[k]);
                    Subjects rows = PhantomRows(hctx);
                    float more = s.Total(Stat.DamagePct, rows);
                    float mult = s.MulOf(Stat.DamagePct, rows);
                    LastOwnInc = more;
                    LastMore = mult;
                    if (more != 0f)
                    {
                        float[] lay;
                        // When the source has crit layers, the increase is spread through those
                        // layers. Otherwise it is one flat factor. Either way the increase is
                        // applied before the more-multiplier on line 164.
                        if (source != null && CriticalHits.Layers(source, out lay))
                        { HitData.DamageTypes d = hit.m_damage; DamageModel.Layer(ref d, lay, more); hit.m_damage = d; }
                        else hit.m_damage.Modify(Mathf.Max(0f, 1f + more));
                    }
                    // A multiplier of exactly one is skipped, so the damage is not touched for
                    // nothing.
                    if (!Mathf.Approximately(mult, 1f)) hit.m_damage.Modify(mult);
                }
                // Conversion runs last, so the share and the own rows are computed on the original
                // types and only the total moves to the element.
                if (el != 0) { Convert(ref hit.m_damage, el); Converted++; Link.Count("asc.phantom.convert"); }
                LastDealt = Total(hit.m_damage);
                // This is the ratio of the strike after shaping to the strike before it. For
                // example, 40 raw and 60 dealt gives x1.50. A raw total near zero reports 1
                // instead of dividing.
                LastFactor = raw > 0.0001f ? LastDealt / raw : 1f;

                // What the notables make it carry: the class strike flag and the strike context for
                // whoever counts and reports later.
                if ((dense || el != 0))
                {
                    HitFlags.Set(hit, HitFlags.Of(hit) | PhantomStrikeFlag);
                    Subjects ctx = (source != null ? HitContext.Of(source) : Subjects.None);
                    ctx.AddAll(gear);
                    ctx.Add(Subject.PhantomStrike);
                    CrossAilments.Capture(target, hit, s, ctx);
                    Builders++;
                }

                if (Player.m_localPlayer != null)
                    PhantomAscFx.Play(el == 1 ? PhantomAscFx.Cue.StrikeFire
                        : el == 2 ? PhantomAscFx.Cue.StrikeFrost : PhantomAscFx.Cue.StrikeShade,
                        el, hit.m_point, -hit.m_dir, LastShare > 0.3f ? 1.2f : 1f);

                // Marking and the guard run after the damage is final, so a strike that throws
                // above never lays a mark or raises the guard.
                if (s.Has(Stat.DoubleMarked)) TryMark(target, el, attackId);
                if (s.Has(Stat.PartialPresence)) Presence();

                Last = $"phantom on {target.m_name}: x{LastFactor:0.00} (share {LastShare:P0}, own +{LastOwnInc:P0} " +
                       $"x{LastMore:0.##}), element {el}";
            }
            catch (Exception e) { Guard.Report("фантом (класс)", e); }
        }

        /// <summary>
        /// All nine damage fields are summed. A type added to HitData but left out here would
        /// escape both the factor and the conversion.
        /// </summary>
        static float Total(HitData.DamageTypes d)
        {
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost
                + d.m_lightning + d.m_poison + d.m_spirit;
        }

        /// <summary>Every type off the hit, the total onto one element - the recolour itself.</summary>
        public static void Convert(ref HitData.DamageTypes d, int el)
        {
            float total = Total(d);
            d.m_damage = 0f; d.m_blunt = 0f; d.m_slash = 0f; d.m_pierce = 0f; d.m_fire = 0f;
            d.m_frost = 0f; d.m_lightning = 0f; d.m_poison = 0f; d.m_spirit = 0f;
            // Any element other than 1 goes to frost. The callers only pass 1 or 2.
            if (el == 1) d.m_fire = total; else d.m_frost = total;
        }

        // ---------------------------------------------------------------- Return of the Shade

        static float returnUntil = -1f;

        /// <summary>A bank, not a window you must act inside: it lasts until used or until its time runs out.</summary>
        public static bool ReturnReady => returnUntil > Time.time;

        public static void Dodged(Player p)
        {
            if (p == null || !Flag(Stat.ShadeReturn)) return;
            // Whether a bank was already up is read before the timer is re-armed. A second dodge
            // extends the bank but does not count or play again.
            bool fresh = !ReturnReady;
            returnUntil = Time.time + Seconds("phantomasc.return-seconds");
            ShowStatus();
            if (!fresh) return;                 // one line per bank, not one per dodge
            ReturnsReady++;
            Link.Count("asc.phantom.return.ready");
            PhantomAscFx.Play(PhantomAscFx.Cue.ReturnReady, 0, p.transform.position + Vector3.up * 0.9f,
                              -p.transform.forward);
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w != null && w.m_dropPrefab != null
                && WeaponAffixes.For(w).Combat == CombatCategory.Melee)
                PhantomAscFx.Held(w, p, 0);
        }

        /// <summary>The banked reprisal gives one extra phantom strike and is spent by it.</summary>
        static int Extra(Character target, HitData hit, StatSet s)
        {
            // The bank is spent even if the returned strike later misses. The timer is cleared
            // before returning, so one bank yields exactly one extra strike.
            if (!ReturnReady || s == null || !s.Has(Stat.ShadeReturn)) return 0;
            returnUntil = -1f;
            ReturnsSpent++;
            Link.Count("asc.phantom.return.spent");
            ShowStatus();
            if (target != null)
                PhantomAscFx.Play(PhantomAscFx.Cue.ReturnStrike, Element(s), target.GetCenterPoint()
                    + Vector3.up * 0.3f, Vector3.up);
            return 1;
        }

        // ---------------------------------------------------------------- Partial Presence

        static float guardUntil = -1f;
        static float guardFxAt = -10f;
        public static bool Present => guardUntil > Time.time;

        static void Presence()
        {
            // As with the bank, a repeat strike refreshes the time, but only a fresh guard counts
            // and pushes the evasion change.
            bool fresh = !Present;
            guardUntil = Time.time + Seconds("phantomasc.guard-seconds");
            // Every strike with the notable re-arms the ward, but only a fresh ward, or one not shown for
            // a moment, plays the effect.
            Player p = Player.m_localPlayer;
            // The effect plays at most about once every 1.5 s while the guard is kept alive by
            // strikes.
            if (p != null && (fresh || Time.time - guardFxAt > 1.5f))
            {
                guardFxAt = Time.time;
                PhantomAscFx.Play(PhantomAscFx.Cue.Presence, 0, p.GetCenterPoint(), Vector3.up);
            }
            if (fresh) { GuardsOn++; Link.Count("asc.phantom.guard"); Changed(); }
            ShowStatus();
        }

        /// <summary>
        /// The evasion the overlay wants right now: the tuned increase while the guard is up and the
        /// notable is held, otherwise nothing.
        /// </summary>
        static float Want(StatSet flags)
        {
            // The overlay depends on both the timer and the notable. Giving back the notable
            // removes the evasion on the next change, even if time remains.
            if (!Present || flags == null || !flags.Has(Stat.PartialPresence)) return 0f;
            return Mathf.Max(0f, T("phantomasc.guard-evasion"));
        }

        sealed class Overlay { public float Applied; public int Deltas; }
        static readonly ConditionalWeakTable<StatSet, Overlay> overlays = new ConditionalWeakTable<StatSet, Overlay>();

        public static void AddStats(StatSet target, Player who)
        {
            // Only the local player gets the overlay. The recorded Applied value is the baseline
            // that the deltas in Changed are measured against.
            if (target == null || who == null || who != Player.m_localPlayer) return;
            var o = overlays.GetValue(target, _ => new Overlay());
            o.Applied = Want(target);
            // A whole-set rebuild starts from this value, so the delta count restarts here.
            o.Deltas = 0;
            if (o.Applied > 0f)
                target.AddAll(new[] { new Mod(Stat.EvasionRatingPct, o.Applied, false) { Form = Form.Inc } });
        }

        public static float AppliedNow
        {
            get { return S != null && overlays.TryGetValue(S, out Overlay o) ? o.Applied : 0f; }
        }

        const int OverlayBudget = 32;
        public static int FullRecomputes;
        public static int DeltaUpdates;

        /// <summary>Apply the change right away - the evasion number moves the moment the guard comes up,
        /// not at the next unrelated recompute: this is an overlay, not a loadout change. Small changes are
        /// a delta bundle; a runaway call rate degrades to the one whole-set path.</summary>
        static void Changed()
        {
            var ss = S;
            if (ss == null) return;
            var o = overlays.GetValue(ss, _ => new Overlay());
            float want = Want(ss);
            float d = want - o.Applied;
            // With no real change, nothing is added. This keeps repeated calls with the same state
            // from spending the delta budget.
            if (Mathf.Abs(d) < 1e-6f) return;
            // Past 32 deltas without a rebuild, the set is recomputed whole instead of stacking
            // more small mods. Applied is left for AddStats to set again.
            if (o.Deltas + 1 > OverlayBudget)
            { FullRecomputes++; Progress.Current?.RecomputeStats(); return; }
            // The mod carries the difference, not the new value. Going from 0.2 to 0 adds -0.2,
            // which cancels the earlier delta.
            ss.AddAll(new[] { new Mod(Stat.EvasionRatingPct, d, false) { Form = Form.Inc } });
            o.Applied = want;
            o.Deltas++;
            DeltaUpdates++;
        }

        // ---------------------------------------------------------------- Double Marked

        static readonly Dictionary<ZDOID, MarkInfo> marks = new Dictionary<ZDOID, MarkInfo>();

        sealed class MarkInfo { public Character Who; public float Until; public int Element; public int AttackId; }

        /// <summary>The attack that last spent each target's mark, so the same attack cannot mark that
        /// target again right after spending.</summary>
        static readonly Dictionary<ZDOID, int> spentBy = new Dictionary<ZDOID, int>();

        public static int Marked => marks.Count;

        public static bool IsMarked(Character c)
        {
            return c != null && marks.TryGetValue(c.GetZDOID(), out MarkInfo m) && m.Until > Time.time;
        }

        static void TryMark(Character target, int el, int attackId)
        {
            if (target == null || target.IsDead() || target.m_nview == null || !target.m_nview.IsValid()) return;
            ZDOID z = target.GetZDOID();
            // A live mark is never overwritten, so its original element and attack id stay until
            // it is spent or expires.
            if (marks.TryGetValue(z, out MarkInfo cur) && cur.Until > Time.time) return;
            // Spend then rearm in one pass would re-mark with the attack that just spent the mark.
            if (spentBy.TryGetValue(z, out int spenton) && spenton == attackId) return;
            float sec = Seconds("phantomasc.mark-seconds");
            marks[z] = new MarkInfo { Who = target, Until = Time.time + sec, Element = el, AttackId = attackId };
            MarksMade++;
            Link.Count("asc.phantom.mark.made");
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData w = p != null ? p.m_currentAttack?.m_weapon ?? p.GetCurrentWeapon() : null;
            PhantomAscFx.MarkOn(target, p, w, el, sec);
            ShowStatus();
        }

        /// <summary>A Direct hit of mine on a marked target spends the mark, so the very next ailment
        /// buildup from that hit is increased - once per mark. Returns whether a mark went off.</summary>
        public static bool Spend(Character target, HitData hit)
        {
            if (target == null || hit == null || !Flag(Stat.DoubleMarked)) return false;
            ZDOID z = target.GetZDOID();
            if (!marks.TryGetValue(z, out MarkInfo m) || m.Until <= Time.time) return false;
            // One attack, one spender: the attack that laid the mark does not spend it.
            int atk = CriticalHits.AttackOf(hit);
            if (atk != 0 && atk == m.AttackId) { Last = "mark kept: same attack " + atk; return false; }
            marks.Remove(z);
            // The spend is remembered per target for the check in TryMark. The table is dropped
            // whole once it grows past 16 entries.
            spentBy[z] = atk;
            MarksSpent++;
            Link.Count("asc.phantom.mark.spent");
            // The element already rides the hit, so the boost is a flag check - no type is touched.
            int flag = m.Element == 1 ? MarkFireFlag
                     : m.Element == 2 ? MarkFrostFlag : MarkAnyFlag;
            HitFlags.Set(hit, HitFlags.Of(hit) | flag);
            PhantomAscFx.MarkOff(target, true, m.Element);
            Last = $"mark spent on {target.m_name} (element {m.Element})";
            ShowStatus();
            return true;
        }

        [HarmonyPatch(typeof(Character), "Damage")]
        static class Outgoing
        {
            static bool Prepare() { return true; }

            /// <summary>
            /// This runs with the given priority among Damage prefixes. The flag must be on the hit
            /// before ailment build-up reads it.
            /// </summary>
            [HarmonyPriority(200)]
            static void Prefix(Character __instance, ref HitData hit)
            {
                try
                {
                    Player me = Player.m_localPlayer;
                    if (me == null || __instance == null || __instance == me || hit == null
                        || hit.GetAttacker() != me || marks.Count == 0) return;
                    // Phantom strikes and non-attack hits never spend a mark. Only my own attack
                    // hits on a marked enemy can.
                    if (Phantoms.Is(hit) || !HitKinds.IsAttackHit(hit)) return;
                    Spend(__instance, hit);
                }
                catch (Exception e) { Guard.Report("фантом (класс)", e); }
            }
        }

        // The build-up boost itself: extra flat build-up for the ailment the spent mark's element allows.
        static float MarkBuild(Character target, AilmentGauges.Kind kind, Player from)
        {
            HitData h = Ailments.Hit;
            // The boost applies only while the ailment pass is reading this same hit, from this
            // player, on this target. Phantom hits are excluded even if flagged.
            if (h == null || from == null || Ailments.Target != target || Ailments.Source != from
                || Phantoms.Is(h)) return 0f;
            int f = HitFlags.Of(h);
            bool hit = (f & MarkAnyFlag) != 0
                       || (kind == AilmentGauges.Kind.Ignite && (f & MarkFireFlag) != 0)
                       || (kind == AilmentGauges.Kind.Chill && (f & MarkFrostFlag) != 0);
            if (!hit) return 0f;
            MarkBoosts++;
            return Mathf.Max(0f, T("phantomasc.mark-buildup"));
        }

        // ---------------------------------------------------------------- Step Beyond

        static readonly List<Character> others = new List<Character>();

        /// <summary>
        /// With Step Beyond, the strike goes to a random other character from the pool instead of the one
        /// struck; null leaves the target as it was.
        /// </summary>
        static Character Choose(Character me, Character struck, List<Character> pool)
        {
            // A pool of fewer than two has no other target. Null means the strike keeps its own
            // target.
            if (struck == null || pool == null || pool.Count < 2 || !Flag(Stat.StepBeyond)) return null;
            others.Clear();
            foreach (Character c in pool) if (c != struck) others.Add(c);
            if (others.Count == 0) return null;
            Character pick = others[UnityEngine.Random.Range(0, others.Count)];
            // The scratch list is cleared after picking, so it holds no references to characters
            // between strikes.
            others.Clear();
            Pursued++;
            Link.Count("asc.phantom.pursue");
            return pick;
        }

        /// <summary>
        /// The strike's reach factor: the phantom range rows, plus the pursuit reach with Step Beyond.
        /// </summary>
        public static float Reach()
        {
            StatSet s = S;
            if (s == null) return 1f;
            Subjects rows = PhantomRows(Subjects.None);
            float pct = s.Total(Stat.RangePct, rows)
                + (s.Has(Stat.StepBeyond) ? T("phantomasc.pursuit-reach") : 0f);
            // For example, 20% phantom range rows plus a 30% pursuit reach gives 1.5, then the
            // more-multiplier. The floor of 0.05 keeps a large negative total from reaching zero
            // or below.
            return Mathf.Max(0.05f, 1f + pct) * s.MulOf(Stat.RangePct, rows);
        }

        /// <summary>
        /// Draws the class's phantom for a strike, coloured by the chosen element; returns false when the
        /// class look is not held, so the default visual is used.
        /// </summary>
        static bool Ghost(ItemDrop.ItemData weapon, Character me, Character target, Character struck,
            float impactAt)
        {
            StatSet s = S;
            if (!ClassLook(s)) return false;
            int el = Element(s);
            // This is only a visual charge and does not change damage.
            float charge = s.Has(Stat.DenseReflection) ? 1.15f : 1f;
            PhantomAscFx.Ghost(weapon, me, target, impactAt, el, charge);
            GhostsDrawn++;
            Link.Count("asc.phantom.ghost");
            LastTarget = target;
            LastStruck = struck;
            // And the pull, seen: the phantom steps across first.
            if (struck != null && target != struck && s.Has(Stat.StepBeyond))
                PhantomAscFx.Play(PhantomAscFx.Cue.Step, el, struck.GetCenterPoint(),
                    target.GetCenterPoint() - struck.GetCenterPoint());
            return true;
        }

        // ---------------------------------------------------------------- the two choices are one

        const string Fire = "phantom-muspelheim";
        const string Cold = "phantom-niflheim";

        public static bool Excluded(ClassTrees.Def d, ClassTrees.ClassNode cn, HashSet<string> choices)
        {
            if (d == null || cn == null || d.Key != Key || choices == null) return false;
            return (cn.Local == Fire && choices.Contains(Cold))
                || (cn.Local == Cold && choices.Contains(Fire));
        }

        /// <summary>
        /// Muspelheim and Niflheim Reflection exclude each other: while one is chosen, the other is not usable.
        /// </summary>
        [HarmonyPatch(typeof(ClassTrees), nameof(ClassTrees.Check))]
        static class Exclusive
        {
            static bool Prepare() { return true; }
            static void Postfix(Player p, ClassTrees.Def d, ClassTrees.ClassNode cn,
                HashSet<string> choices, ref ClassTrees.Can __result)
            {
                // Only answers that would otherwise allow the node, or fail for connection or
                // points, are overridden. Stronger refusals stay as the tree gave them.
                if (__result != ClassTrees.Can.Yes && __result != ClassTrees.Can.NotConnected
                    && __result != ClassTrees.Can.NoPointsLeft) return;
                // When the caller passes no choices, they are read from the player, so the check
                // also holds for callers that omit them.
                if (!Excluded(d, cn, choices ?? ClassTrees.Choices(p, d))) return;
                __result = ClassTrees.Can.NotUsable;
            }
        }

        /// <summary>
        /// The class tooltip says why an excluded node is unavailable.
        /// </summary>
        [HarmonyPatch(typeof(PassiveTree.UI.TreeWindow), "ShowClassTooltip")]
        static class ExclusiveTip
        {
            static readonly AccessTools.FieldRef<PassiveTree.UI.TreeWindow, TMPro.TextMeshProUGUI>
                tipFoot = AccessTools.FieldRefAccess<PassiveTree.UI.TreeWindow, TMPro.TextMeshProUGUI>("tipFoot");

            static bool Prepare() { return true; }
            static void Postfix(PassiveTree.UI.TreeWindow __instance, PassiveTree.UI.TreeWindow.ClassNodeView v)
            {
                try
                {
                    // The footer text is replaced after the base tooltip is built, so it shows
                    // only for a node that is actually excluded.
                    if (v == null || !Excluded(v.Def, v.Class,
                            ClassTrees.Choices(Player.m_localPlayer, v.Def))) return;
                    TMPro.TextMeshProUGUI f = tipFoot(__instance);
                    if (f == null) return;
                    f.text = L.Id("ui.class-tree.phantom-exclusive",
                        "Unavailable: Muspelheim and Niflheim Reflection exclude each other - give the other one back first.");
                }
                catch (Exception e) { Guard.Report("фантом (класс)", e); }
            }
        }

        // ---------------------------------------------------------------- clocks and the status

        [HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            static bool wasDodging;
            static float next;

            static bool Prepare() { return true; }

            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try
                {
                    // A dodge starting in this frame banks the reprisal.
                    bool dodging = __instance.InDodge();
                    // Only the first frame of a dodge counts. Holding a dodge across frames banks
                    // once.
                    if (dodging && !wasDodging) Dodged(__instance);
                    wasDodging = dodging;

                    // The dodge edge is checked every frame, but expiry and cleanup run at most
                    // every 0.1 s.
                    if (Time.time < next) return;
                    next = Time.time + 0.1f;
                    bool show = false;
                    // A bank or guard also ends early when its notable is no longer held, not only
                    // when its time runs out.
                    if (returnUntil > 0f && (returnUntil <= Time.time || !Flag(Stat.ShadeReturn)))
                    { returnUntil = -1f; show = true; }
                    if (guardUntil > 0f && (guardUntil <= Time.time || !Flag(Stat.PartialPresence)))
                    { guardUntil = -1f; Changed(); show = true; }
                    if (marks.Count > 0)
                    {
                        bool kept = Flag(Stat.DoubleMarked);
                        gone.Clear();
                        foreach (KeyValuePair<ZDOID, MarkInfo> kv in marks)
                        {
                            Character c = kv.Value.Who;
                            // Removal is collected first because the dictionary cannot be changed
                            // while it is being enumerated.
                            if (!kept || kv.Value.Until <= Time.time || c == null || c.IsDead()) gone.Add(kv.Key);
                        }
                        foreach (ZDOID z in gone)
                        {
                            MarkInfo m = marks[z];
                            marks.Remove(z);
                            PhantomAscFx.MarkOff(m.Who, false, m.Element);
                            show = true;
                        }
                        gone.Clear();
                    }
                    // Entries are kept only for the re-mark check, so clearing the table once it
                    // grows past 16 just lets an old attack mark again.
                    if (spentBy.Count > 16) spentBy.Clear();
                    if (show) ShowStatus();
                }
                catch (Exception e) { Guard.Report("фантом (класс)", e); }
            }
        }

        static readonly List<ZDOID> gone = new List<ZDOID>();

        const string ReturnKey = "PhantomReturn";
        const string PresenceKey = "PhantomPresence";
        const string MarkKey = "PhantomMarks";
        static bool shownReturn, shownPresence, shownMarks;

        static void ShowStatus()
        {
            if (Player.m_localPlayer == null) return;
            if (ReturnReady)
            {
                TimedStatus.Show(ReturnKey, "Return of the Shade",
                    "Your next melee hit causes one guaranteed phantom strike.", "v2:dodge",
                    returnUntil - Time.time, source: StatusIcons.Stats(Stat.ShadeReturn));
                shownReturn = true;
            }
            else if (shownReturn) { TimedStatus.Hide(ReturnKey); shownReturn = false; }

            if (Present && Flag(Stat.PartialPresence))
            {
                TimedStatus.Show(PresenceKey, "Partial Presence",
                    "Half here, half a phantom: increased evasion rating.", "v2:evasion",
                    guardUntil - Time.time, counter: Mathf.RoundToInt(T("phantomasc.guard-evasion") * 100f) + "%",
                    source: StatusIcons.Stats(Stat.PartialPresence));
                shownPresence = true;
            }
            else if (shownPresence) { TimedStatus.Hide(PresenceKey); shownPresence = false; }

            // One strip for all marks: its duration is the longest remaining mark.
            float until = 0f;
            // The strip shows the longest remaining mark, so it does not vanish while any mark is
            // still live.
            foreach (MarkInfo m in marks.Values) until = Mathf.Max(until, m.Until - Time.time);
            if (marks.Count > 0 && until > 0f)
            {
                TimedStatus.Show(MarkKey, "Marked by the Double",
                    "Enemies marked by your phantoms: your next manual hit on one spends its mark for increased ailment build-up.",
                    "v2:phantom-strikes", until, counter: marks.Count.ToString(),
                    source: StatusIcons.Stats(Stat.DoubleMarked));
                shownMarks = true;
            }
            else if (shownMarks) { TimedStatus.Hide(MarkKey); shownMarks = false; }
        }

        /// <summary>Death and the way out. Marks, the bank and the guard belong to the run; the nodes
        /// are separate and remain.</summary>
        public static void Reset()
        {
            returnUntil = -1f;
            guardUntil = -1f;
            foreach (MarkInfo m in marks.Values) PhantomAscFx.MarkOff(m.Who, false, m.Element);
            marks.Clear();
            spentBy.Clear();
            // Status and evasion are pushed only with a local player. Without one, the cleared
            // timers take effect on the next change.
            if (Player.m_localPlayer != null) { ShowStatus(); Changed(); }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Spawn
        {
            static bool Prepare() { return true; }
            static void Postfix(Player __instance)
            {
                // Registering again here is harmless because of the flag, and it covers a spawn
                // before Game.Start has hooked.
                if (__instance == Player.m_localPlayer) { Register(); Reset(); }
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        static class Death
        {
            static bool Prepare() { return true; }
            /// <summary>
            /// This runs as a prefix, so the marks' visuals are removed while their characters are
            /// still valid.
            /// </summary>
            static void Prefix(Player __instance) { if (__instance == Player.m_localPlayer) Reset(); }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class Exit
        {
            static bool Prepare() { return true; }
            // Leaving the world does not go through OnDeath, so the run's state is cleared here too.
            static void Prefix()
            {
                // There is no status or evasion update here, and the marks' visuals are not
                // removed, only forgotten.
                returnUntil = -1f; guardUntil = -1f; marks.Clear(); spentBy.Clear();
            }
        }
    }
}
