/*
 * Sends the board's damage to characters and marks it, so patches that run inside the game's
 * damage call can tell the board's strikes and its echo shots' hits from other damage. Deal and
 * DealCopy build a hit and pass it to Send. Send sets a thread-local depth counter and the pending
 * supports, swaps in the hit-context tags, and restores all three in a finally block. The
 * Character.Damage prefix reads that state, or the echo-flight state set by the Projectile.OnHit
 * patch, to record the hit and raise its ailment factors. DealPeriodic sends damage over time
 * without any of this marking.
 */
using System;
using System.Linq;
using HarmonyLib;
using PassiveTree.Core;
using UnityEngine;

namespace PassiveTree.Gems {
    /// <summary>
    /// The damage the board deals, marked while it is sent so patches can tell it from other strikes.
    /// </summary>
    public static class GemHits {
        /// <summary>
        /// Thread-local count of Send calls now on the stack; it stays above zero for the whole of
        /// the board's own Damage call, including nested sends.
        /// </summary>
        [ThreadStatic] static int depth;

        /// <summary>Ours right now, from the code of the board or from one of its own shots.</summary>
        public static bool Ours => depth > 0 || echoFlight;

        /// <summary>
        /// Set by the EchoHit prefix while a registered echo projectile's OnHit runs, and restored
        /// by its finalizer. Strikes made inside that hit therefore count as Ours.
        /// </summary>
        [ThreadStatic] static bool echoFlight;

        /// <summary>
        /// Supports of the innermost Send. They are saved and restored around each send, so a
        /// nested send never leaves its supports in place for the outer one.
        /// </summary>
        [ThreadStatic] static SupportMods pending;

        /// <summary>
        /// Counts the Damage calls that Send makes on a valid network view, plus every call to
        /// DealPeriodic.
        /// </summary>
        public static int Dealt;

        /// <summary>Echo shots that hit something.</summary>
        public static int Impacts;

        /// <summary>
        /// Set by the JoinAilments prefix to the last hit passed to Character.Damage while depth
        /// was above zero.
        /// </summary>
        public static HitData LastDealt;

        /// <summary>
        /// Set by DealPeriodic just before it sends the hit.
        /// </summary>
        public static HitData LastPeriodic;

        public static void Deal(Character c, Player from, HitData.DamageTypes d, Vector3 origin, Node e,
            float push = 0f, bool area = false) {
            // A null target or attacker, a dead target or a missing node sends nothing. The node
            // supplies both the built hit and the supports.
            if (c == null || from == null || c.IsDead() || e == null) {
                return;
            }
            // The hit lands at the target's centre, and the offset from origin to that centre is
            // passed to GemCast.Build as the direction.
            Vector3 at = c.GetCenterPoint();
            HitData h = GemCast.Build(e, from, c, d, at, at - origin, push, false, area);
            Send(c, h, e.Mods, GemCast.Tags(area));
        }

        /// <summary>A copy of a strike, carrying the given supports.</summary>
        public static void DealCopy(Character c, Player from, HitData.DamageTypes d, Vector3 origin, SupportMods mods) {
            // Builds the hit by hand rather than through GemCast. No node is involved, so the
            // supports come only from the argument, and the hit is sent under the plain gem tag.
            if (c == null || from == null || c.IsDead()) {
                return;
            }
            var h = new HitData { m_damage = d };
            h.m_point = c.GetCenterPoint();
            Vector3 dir = h.m_point - origin;
            // If the offset's squared length is 0.001 or less (origin within about 0.03 units of
            // the centre), the direction falls back to straight up instead of normalizing a
            // near-zero vector.
            h.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.up;
            h.m_skill = Skills.SkillType.None;
            h.m_skillRaiseAmount = 0f;
            h.SetAttacker(from);
            Combat.Echo.Mark(h);
            Send(c, h, mods, HitTag.Gem);
        }

        /// <summary>
        /// The order is: swap pending, replace the context tags, then increment depth. The finally
        /// block undoes these in reverse, even if Damage throws. Without that, later unrelated hits
        /// on this thread would still read as Ours.
        /// </summary>
        static void Send(Character c, HitData h, SupportMods mods, HitTag tags) {
            SupportMods was = pending;
            pending = mods;
            // The value Replace returns is the one handed back to Pop in the finally block.
            HitTag gem = HitContext.Replace(tags);
            depth++;
            try {
                // If the target has no valid network view, the hit is neither sent nor counted in
                // Dealt.
                if (c.m_nview != null && c.m_nview.IsValid()) {
                    c.Damage(h);
                    Dealt++;
                }
            } finally {
                depth--;
                pending = was;
                HitContext.Pop(gem);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class JoinAilments {
            /// <summary>
            /// Priority.Last makes this prefix run after other prefixes, so the recording and the
            /// ailment factors act on the hit as those prefixes left it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Prefix(HitData hit) {
                if (depth > 0 && hit != null) {
                    LastDealt = hit;
                }
                // Inside Send, the pending supports win, even during an echo flight. Otherwise the
                // flying shot's supports apply, and outside both, nothing changes.
                SupportMods extra = depth > 0 ? pending : echoFlight ? flyingMods : null;
                if (extra == null || hit == null) {
                    return;
                }
                // The supports' buildup and shock multipliers raise the ailment measures of the strike.
                if (extra.BuildupMore != 1f) {
                    // A factor of exactly 1 is skipped. Otherwise every kind in
                    // CrossAilments.Kinds gets the same factor, for example 1.2 for each.
                    foreach (Subject k in CrossAilments.Kinds) {
                        CrossAilments.AddMore(hit, k, extra.BuildupMore);
                    }
                }
                // Shock gets its own factor, applied after the buildup pass.
                if (extra.ShockMore != 1f) {
                    CrossAilments.AddMore(hit, Subject.Shock, extra.ShockMore);
                }
            }
        }

        // The supports carried by the echo shot whose hit is being handled right now.
        [ThreadStatic] static SupportMods flyingMods;

        /// <summary>
        /// A weak table keyed by projectile, so an entry goes away together with its projectile and
        /// needs no removal.
        /// </summary>
        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Projectile, EchoShot> echoes =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Projectile, EchoShot>();

        public static string LastImpact = "";

        /// <summary>
        /// Burst is set the first time a burst is attempted, so a later hit from the same shot
        /// never bursts again.
        /// </summary>
        internal sealed class EchoShot {
            public float BurstShare;
            public float BurstRadius;
            public SupportMods Mods;
            public bool Burst;
        }

        /// <summary>
        /// While an echo shot's hit is handled, its strikes carry the shot's supports; on its first hit a shot
        /// with a burst share strikes the enemies around the hit point once.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        static class EchoHit {
            /// <summary>
            /// The previous echo state goes into __state before it is overwritten. This lets nested
            /// OnHit calls unwind to the right flight and supports.
            /// </summary>
            static void Prefix(Projectile __instance, Collider collider, out (bool, SupportMods) __state) {
                __state = (echoFlight, flyingMods);
                if (__instance != null && echoes.TryGetValue(__instance, out _)) {
                    echoFlight = true;
                    flyingMods = echoes.TryGetValue(__instance, out EchoShot carried) ? carried.Mods : null;
                    Impacts++;
                    // The hit object is looked up only to build the LastImpact text.
                    GameObject h = collider != null ? Projectile.FindHitObject(collider) : null;
                    LastImpact = $"{(collider != null ? collider.name : "none")} " +
                        $"(layer {(collider != null ? LayerMask.LayerToName(collider.gameObject.layer) : "-")}), " +
                        $"object {(h != null ? h.name : "none")}, carried {__instance.m_damage.GetTotalDamage():0.#}";
                }
            }

            /// <summary>
            /// A burst happens only for a registered shot that has a positive share and has not
            /// burst yet.
            /// </summary>
            static void Postfix(Projectile __instance, Vector3 hitPoint) {
                if (__instance != null && echoes.TryGetValue(__instance, out _)) {
                    LastImpact += $", hit counted {__instance.m_didHit}";
                }
                if (__instance == null || !echoes.TryGetValue(__instance, out EchoShot e) || e.Burst || e.BurstShare <= 0f) {
                    return;
                }
                // The flag is set before the owner check, so a shot not owned by the local player
                // uses up its burst without striking.
                e.Burst = true;
                Player p = Player.m_localPlayer;
                if (p == null || __instance.m_owner != p) {
                    return;
                }
                // The shot's carried damage is scaled by BurstShare and sent as a copy to each
                // enemy near the hit point, carrying the shot's supports.
                HitData.DamageTypes d = __instance.m_damage;
                d.Modify(e.BurstShare);
                WaveFx.Area(WaveFx.Cue.ShardBurst, hitPoint, Vector3.up, e.BurstRadius);
                foreach (Character c in GemRuntime.EnemiesNear(hitPoint, e.BurstRadius, p)) {
                    DealCopy(c, p, d, hitPoint, e.Mods);
                }
            }

            /// <summary>
            /// A finalizer runs whether or not OnHit threw, so the saved echo state is always
            /// restored.
            /// </summary>
            static void Finalizer((bool, SupportMods) __state) {
                (echoFlight, flyingMods) = __state;
            }
        }

        /// <summary>
        /// A damage over time dealt by the board, sent outside the board's own strike context.
        /// </summary>
        public static void DealPeriodic(Character c, Player from, HitData.DamageTypes d, HitData.HitType kind) {
            // Depth is not raised here, so JoinAilments neither records this hit nor adds pending
            // supports. Unlike Send, Dealt is counted before Damage and without checking the
            // network view.
            if (c == null || from == null || c.IsDead()) {
                return;
            }
            // No direction, stagger or push, and the hit can be neither dodged nor blocked.
            var h = new HitData {
                m_damage = d,
                m_hitType = kind,
                m_point = c.GetCenterPoint(),
                m_dir = Vector3.up,
                m_staggerMultiplier = 0f,
                m_pushForce = 0f,
                m_dodgeable = false,
                m_blockable = false,
            };
            h.m_skill = Skills.SkillType.None;
            h.m_skillRaiseAmount = 0f;
            h.SetAttacker(from);
            LastPeriodic = h;
            Dealt++;
            c.Damage(h);
        }

    }

    /// <summary>
    /// What a trigger event of the board carries.
    /// </summary>
    public sealed class GemEvent {
        public TriggerEvent Kind;
        public Character Target;
        public Character Attacker;
        public Vector3 Pos;
        public ItemDrop.ItemData Weapon;
        public bool Projectile;
        public bool Crit;
        public bool Boss;
        public HitData.DamageTypes HitDamage;
        public HitData.DamageTypes Incoming;
        public bool HasHit, HasIncoming;
        public float DeathMaxHp;
        public float BleedLeft;
        public int Action;
        public string ShotPrefab;
        public Vector3 ShotDir;
    }

}
