/*
 * Gives rare hostile creatures eight combat fuses and keeps each creature's state in a Bearer
 * component, indexed by a static dictionary. Harmony patches on stagger, attack start and blocking
 * feed events into this family: frontal stagger is zeroed, attack timers are pulled forward by the
 * Frenzy rate, and a local parry cools the streak. Landed blows and parries go through Say to the
 * peer that owns the creature, and that peer writes the streak into the creature's ZDO. Every
 * peer's Bearer polls the ZDO four times a second to set turn caps, rates and visuals. Register
 * binds once per routed-RPC instance, and scene teardown empties the shared table and flags.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class RarityMods4
    {
        public static partial class Strikes
        {
            /// <summary>The fuses this family handles.</summary>
            internal static readonly RarityFusion.Fuse[] BuiltHere = new[]
            {
                RarityFusion.Fuse.Juggernaut, RarityFusion.Fuse.Colossus, RarityFusion.Fuse.Frenzy, RarityFusion.Fuse.Executioner,
                RarityFusion.Fuse.Breaker, RarityFusion.Fuse.Devourer, RarityFusion.Fuse.Wardknit, RarityFusion.Fuse.Prism,
            };
            /// <summary>Tunable numbers of these fuses.</summary>
            internal static readonly Tunables.Knob[] Knobs = new[]
            {
                new Tunables.Knob("juggernaut.turn", Stat.Thorns,
                    "Enemy Juggernaut: it turns no faster than this (a creature that already turns slower keeps its own speed)", 110f, false, "deg/s"),
                new Tunables.Knob("colossus.push", Stat.Thorns,
                    "Enemy Colossus: the force that throws back an attacker whose blow ran into its limit", 160f, false),
                new Tunables.Knob("colossus.every", Stat.Thorns,
                    "Enemy Colossus: least time between two throws", 0.6f, false, "s"),
                new Tunables.Knob("colossus.reach", Stat.Thorns,
                    "Enemy Colossus: the attacker is thrown back only from this near", 8f, false, "m"),
                new Tunables.Knob("frenzy.stacks", Stat.Thorns,
                    "Enemy Frenzy: how many landed blows in a row quicken it", 3f, false),
                new Tunables.Knob("frenzy.rate", Stat.Thorns,
                    "Enemy Frenzy: each landed blow makes its attacks this much faster", 0.15f, true),
                new Tunables.Knob("frenzy.lasts", Stat.Thorns,
                    "Enemy Frenzy: it cools after this long without a landed blow", 8f, false, "s"),
                new Tunables.Knob("executioner.below", Stat.Thorns,
                    "Enemy Executioner: every blow is critical against a foe below this share of health", 0.35f, true),
                new Tunables.Knob("devourer.share", Stat.Thorns,
                    "Enemy Devourer: a meal that was all of your health would heal this share of its health; a smaller meal heals in proportion", 0.5f, true),
            };
            /// <summary>
            /// Keys are hashed with GetStableHashCode, so every peer derives the same int from the
            /// same string.
            /// </summary>
            private static readonly int FuseKey = "pt.crfuse".GetStableHashCode();
            /// <summary>
            /// ZDO int for the Frenzy streak. Only the owner writes it, and every peer reads it in
            /// Bearer.Show.
            /// </summary>
            internal static readonly int FrenzyKey = "pt.m4.frenzy".GetStableHashCode();
            /// <summary>
            /// ZDO bool the owner sets while the bearer's enemy target is at or below the
            /// Executioner mark. It drives the brand look on all peers.
            /// </summary>
            internal static readonly int ExecKey = "pt.m4.exec".GetStableHashCode();
            /// <summary>
            /// ZDO bool the owner sets while a Wardknit heal has landed within the last 0.5s.
            /// </summary>
            internal static readonly int KnitKey = "pt.m4.knit".GetStableHashCode();
            /// <summary>
            /// One Bearer per creature. Ensure and OnEnable fill it, OnDestroy removes entries, and
            /// scene end empties it. Several hooks return early when it is empty, so creatures
            /// without fuses cost little.
            /// </summary>
            private static readonly Dictionary<Character, Bearer> bearers = new Dictionary<Character, Bearer>();
            /// <summary>
            /// Per-sender rate window for incoming RPCs, keyed by peer id. It is cleared whenever
            /// Register binds a new RPC instance.
            /// </summary>
            private static readonly Dictionary<long, Quota> quotas = new Dictionary<long, Quota>();

            /// <summary>
            /// Attaches a Bearer the first time a creature wearing any of these fuses is seen.
            /// Known creatures and creatures wearing none return at once, so repeated calls are
            /// cheap.
            /// </summary>
            internal static void Look(Character c) { if (c == null || bearers.ContainsKey(c) || Worn(c) == 0) return; Bearer.Ensure(c); }

            /// <summary>The hit came from behind: the facing test
            /// (attacker bearing, or the hit's direction when no attacker rides along).</summary>
            private static bool Behind(Character victim, Vector3 force, HitData hit)
            {
                var a = hit.GetAttacker();
                // When the hit carries an attacker, the shared facing test decides.
                if (a != null) return RarityMods3.FromBehind(victim, hit, a);
                // Otherwise the hit's flat direction is used. A near-zero direction (squared
                // length under 0.01) falls back to the flattened stagger force.
                var dir = hit.m_dir; dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) { dir = force; dir.y = 0f; }
                // The hit counts as from behind when its travel direction runs along the victim's
                // forward by a dot above 0.35, roughly within 70 degrees. With no usable direction
                // this returns false, so the hit is treated as frontal.
                return dir.sqrMagnitude >= 0.01f && Vector3.Dot(victim.transform.forward, dir.normalized) > 0.35f;
            }

            /// <summary>An attacker up close and in front is thrown back.</summary>
            internal static void Rebound(Character c, HitData hit)
            {
                var a = hit.GetAttacker();
                // Only living melee attackers other than the bearer itself are thrown.
                if (a == null || a == c || a.IsDead() || hit.m_ranged) return;
                var d = a.transform.position - c.transform.position; d.y = 0f;
                // Distance is measured flat, plus the bearer's radius. With reach 8 and radius
                // 1.5, an attacker 9.4m away is thrown and one at 9.6m is not. Blows from behind
                // never trigger it.
                if (d.magnitude > Tunables.Of("colossus.reach") + c.GetRadius() || RarityMods3.FromBehind(c, hit, a)) return;
                var b = Bearer.Ensure(c);
                // Per-bearer cooldown. NextRebound starts at 0, so the first rebound is always
                // allowed.
                if (b == null || Time.time < b.NextRebound) return;
                b.NextRebound = Time.time + Tunables.Of("colossus.every");
                // The push runs from the bearer to the attacker. If both stand on one spot it
                // falls back to the bearer's forward, so the vector is never zero.
                d = d.sqrMagnitude > 0.01f ? d.normalized : c.transform.forward;
                var push = Tunables.Of("colossus.push");
                // When RarityMods2.Owner holds for the attacker, pushback is applied directly.
                // Otherwise a HitData carrying only point, direction and push force goes through
                // Damage.
                if (RarityMods2.Owner(a)) a.ApplyPushback(d, push);
                else { var hd = new HitData { m_point = a.GetCenterPoint(), m_dir = d, m_pushForce = push }; a.Damage(hd); }
                Rebounds++;
                // Cue size grows with the bearer: radius 1 gives 1×3+2.5 = 5.5, clamped to 3.5..9.
                // Draw uses the same size for the ripple, the slam and the camera shake.
                RarityMods2.Visual.Cue(CueRebound, c.transform.position,
                    Mathf.Clamp(c.GetRadius() * 3f + 2.5f, 3.5f, 9f), 0.5f, RarityMods2.Element.Physical);
            }

            /// <summary>Every attack quickens with the bearer's own streak (read by Attack_Start_Frenzy):
            /// 1.0 for everyone that doesn't wear the fuse.</summary>
            public static float FrenzyRate(Character c)
            {
                // An empty table, a null creature or a non-bearer gets the neutral 1.0.
                if (bearers.Count == 0 || c == null || !bearers.TryGetValue(c, out var b)) return 1f;
                // Bearer.Show recomputes Rate every quarter second from the synced streak.
                return b.Rate;
            }

            /// <summary>A blow from the bearer connected: count it, check the crushing Break.</summary>
            internal static void Landed(Character bearer, Player victim, HitData hit)
            {
                var need = Worn(bearer);
                // A zero from Worn means none of this family's fuses apply, so nothing is counted.
                if (need == 0) return;
                // The Wears test and RarityFusion.Has must both pass before the streak grows. Code
                // 1 means one more landed blow.
                if (Wears(need, RarityFusion.Fuse.Frenzy) && RarityFusion.Has(bearer, RarityFusion.Fuse.Frenzy)) Say(1, bearer);
                // Breaker stays on this peer: Broke sets only the static break flag and plays a
                // cue.
                if (Wears(need, RarityFusion.Fuse.Breaker) && RarityFusion.Has(bearer, RarityFusion.Fuse.Breaker)) Broke(hit);
            }

            /// <summary>The bearer's swing was parried: the streak cools to nothing.</summary>
            internal static void Parried(Character bearer)
            {
                // Code 2 clears the streak. It checks only that something is worn and that Frenzy
                // is held.
                if (Worn(bearer) != 0 && RarityFusion.Has(bearer, RarityFusion.Fuse.Frenzy)) Say(2, bearer);
            }

            public static void Register()
            {
                // Binds at most once per routed-RPC instance. A new instance is bound afresh, and
                // a repeat call on the same one does nothing.
                if (!(ZRoutedRpc.instance is ZRoutedRpc rr) || rr == rpcOn) return;
                rr.Register<int, ZDOID>(Rpc, Receive);
                // Rate windows from the previous binding are dropped with it.
                rpcOn = rr; quotas.Clear();
            }

            /// <summary>
            /// On the owning peer the event is applied directly. Any other peer forwards it to the
            /// ZDO's owner, registering first in case Game.Start has not bound the handler yet.
            /// </summary>
            private static void Say(int what, Character bearer)
            {
                var n = bearer != null ? bearer.m_nview : null;
                // Without a valid view there is no ZDO to hold the streak, so the event is
                // ignored.
                if (n == null || !n.IsValid()) return;
                if (n.IsOwner()) { Heard(what, bearer); return; }
                Register();
                ZRoutedRpc.instance?.InvokeRoutedRPC(n.GetZDO().GetOwner(), Rpc, what, bearer.GetZDOID());
            }

            /// <summary>
            /// A sender's window restarts once a second has passed since it opened. Within one
            /// window only the first 24 events are applied. Example: 30 calls in 0.5s apply 24, and
            /// a call at 1.2s opens a new window.
            /// </summary>
            private static void Receive(long sender, int what, ZDOID id)
            {
                var now = Time.unscaledTime;
                if (!quotas.TryGetValue(sender, out var q) || now - q.Since >= 1f) q = new Quota { Since = now, Count = 0 };
                q.Count++; quotas[sender] = q;
                // The quota is counted before the checks, so unknown or empty ids still use it up.
                if (q.Count > 24 || id == ZDOID.None || ZNetScene.instance == null) return;
                var go = ZNetScene.instance.FindInstance(id);
                var c = go != null ? go.GetComponent<Character>() : null;
                // The event is applied only when RarityMods2.Owner holds for the creature on this
                // peer; otherwise it is dropped.
                if (c != null && RarityMods2.Owner(c)) Heard(what, c);
            }

            private static void Heard(int what, Character c)
            {
                // Runs on the owner. Dead creatures and ones that lack Frenzy ignore the event.
                if (c.IsDead() || !RarityFusion.Has(c, RarityFusion.Fuse.Frenzy)) return;
                var b = Bearer.Ensure(c);
                var z = c.m_nview.GetZDO();
                if (what == 1)
                {
                    // The streak cap is frenzy.stacks rounded, and at least 1. The default of 3
                    // allows streaks 0..3.
                    var most = Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("frenzy.stacks")));
                    var st = z.GetInt(FrenzyKey, 0);
                    // At the cap the count stays put, but the timer below still refreshes.
                    if (st < most) z.Set(FrenzyKey, st + 1);
                    // Each landed blow restarts the cool-down. With frenzy.lasts 8, a blow at t=10
                    // keeps the streak until t=18 unless another lands.
                    b.FrenzyUntil = Time.time + Tunables.Of("frenzy.lasts");
                }
                else if (what == 2)
                {
                    // Writes only when the value is non-zero, so a streak already at zero causes
                    // no ZDO change.
                    if (z.GetInt(FrenzyKey, 0) != 0) z.Set(FrenzyKey, 0);
                    b.FrenzyUntil = 0f;
                }
                // Makes the next Update poll at once, so rate and looks follow the new count
                // without waiting up to 0.25s.
                b.Soon();
            }

            // ---- Executioner ----

            private static bool Low(Character target)
                => target != null && !target.IsDead() && target.GetHealth() / Mathf.Max(1f, target.GetMaxHealth()) <= Tunables.Of("executioner.below");

            /// <summary>Every blow is critical when the bearer aims at a foe under the mark.</summary>
            internal static float ExecutionChance(Character target, float chance)
            {
                // Healthy targets keep the incoming chance. At or below the mark it becomes
                // certain: 30 of 100 health is 0.3 ≤ 0.35, so 1 is returned. Max health is floored
                // at 1 for the division.
                if (!Low(target)) return chance;
                // Counts each forced critical, not each hit.
                Executions++;
                return 1f;
            }

            // ---- Breaker and Devourer ----

            internal static bool IsBroken => broke && RarityMods3.Sunder.Crush > 0f;

            /// <summary>
            /// Sets the static flag that Broken reads. The cue shows at the hit point, or at the
            /// local player's centre when the hit carries no point.
            /// </summary>
            private static void Broke(HitData hit)
            {
                broke = true; Breaks++;
                RarityMods2.Visual.Cue(CueBreak, hit.m_point == Vector3.zero && Player.m_localPlayer != null
                    ? ((Character)Player.m_localPlayer).GetCenterPoint() : hit.m_point, 1f, 0.3f, RarityMods2.Element.Physical);
            }

            /// <summary>
            /// Clears the break, so Broken passes resistances through unchanged.
            /// </summary>
            internal static void Mended() { broke = false; }

            /// <summary>While a Break holds, resistance is scaled down by what is left of the crushed armour.</summary>
            public static float Broken(float sum)
            {
                if (!broke) return sum;
                // The break lifts itself once RarityMods3.Sunder.Crush reaches zero, so the flag
                // never outlasts the crush.
                if (RarityMods3.Sunder.Crush <= 0f) { broke = false; return sum; }
                // Only positive sums are scaled. With Left 0.6, a sum of 0.5 becomes 0.3, while
                // zero or a negative sum is returned as it is.
                return sum > 0f ? sum * RarityMods3.Sunder.Left : sum;
            }

            internal static void BrokenStatus(string status)
            {
                // The tooltip is rewritten only while a break holds. Otherwise the status keeps
                // its usual text.
                if (broke)
                    TimedStatus.Retip(status, L.Id("status.EnemySunder.broken", "Blows have crushed your armour, and your resistances with it by the same measure. Both recover once they stop."));
            }

            /// <summary>Every meal heals the eater its own health share.</summary>
            internal static void Devour(Player victim, Character bearer, Player.Food food)
            {
                if (food == null || bearer.IsDead()) return;
                // The meal's health is taken as a share of the victim's maximum, capped at 1. A
                // 30-health food on a 150-health player is 0.2, so with share 0.5 a 1000-health
                // bearer heals 1000×0.2×0.5 = 100.
                var share = Mathf.Clamp01(food.m_health / Mathf.Max(1f, victim.GetMaxHealth()));
                var heal = bearer.GetMaxHealth() * share * Tunables.Of("devourer.share");
                if (heal > 0f) bearer.Heal(heal, true);
                // Counted even when the heal came out zero.
                Gulps++;
                // The victim-to-bearer distance becomes the cue reach, clamped to 0.5..24. Draw
                // later hands that reach to EaterNear to find this eater again.
                var reach = Vector3.Distance(victim.GetCenterPoint(), bearer.GetCenterPoint());
                RarityMods2.Visual.Cue(CueGulp, victim.GetCenterPoint(),
                    Mathf.Clamp(reach, 0.5f, 24f), 0.6f, RarityMods2.Element.Physical);
            }

            /// <summary>
            /// Draw receives only a point and a reach, so this recovers the eater from them. It
            /// picks the living Devourer whose distance from the point best matches far. A mismatch
            /// of 6 or more finds nobody, and the result is null.
            /// </summary>
            private static Character EaterNear(Vector3 at, float far)
            {
                Character best = null;
                var nearness = 6f;
                foreach (var kv in bearers)
                {
                    var b = kv.Value;
                    if (b == null || !b.Devours || kv.Key == null || kv.Key.IsDead()) continue;
                    // Example: with far 10, a bearer 12m away scores 2 and beats one 5m away,
                    // which scores 5.
                    var d = Mathf.Abs(Vector3.Distance(kv.Key.GetCenterPoint(), at) - far);
                    if (d < nearness) { nearness = d; best = kv.Key; }
                }
                return best;
            }

            // ---- Wardknit and Prism ----

            /// <summary>The bearer's heal goes into its ward, banked and applied at most every 0.1s.</summary>
            /// <returns>Whether the heal was taken by the ward.</returns>
            internal static bool Knit(Character c, float heal)
            {
                Bearer b;
                // Only bearers that Read marked as Knits divert heals. Everyone else heals
                // normally.
                if (bearers.Count == 0 || !bearers.TryGetValue(c, out b) || !b.Knits) return false;
                var ward = b.Ward();
                // A missing, empty or already full ward (within 0.01) leaves the heal to the
                // caller.
                if (ward == null || ward.Max <= 0.01f || ward.Current >= ward.Max - 0.01f) return false;
                // The heal is banked, and the knitting flag is kept alive for 0.5s. Drive
                // publishes that flag as KnitKey.
                b.KnitPool += heal; b.KnitUntil = Time.time + 0.5f;
                // Within 0.1s of the last mend the heal stays banked but is still reported as
                // taken, so the caller must not heal as well.
                if (Time.time < b.NextKnit) return true;
                b.NextKnit = Time.time + 0.1f;
                // Example: heals of 5 at t=0, 0.05 and 0.12 mend 5 at t=0, then the banked 10 at
                // t=0.12.
                ward.Mend(b.KnitPool);
                b.KnitPool = 0f;
                return true;
            }

            /// <summary>While the bearer wears Prism and its ward holds.</summary>
            internal static bool PrismHolds(Character c)
                => Worn(c) != 0 && RarityFusion.Has(c, RarityFusion.Fuse.Prism) && RuneWard.Holds(c);

            // ---- cues ----

            /// <summary>Draws one cue locally.</summary>
            internal static void Draw(int kind, Vector3 at, float reach, float life, RarityMods2.Element element, float elapsed)
            {
                // Runs on each peer that draws a cue. kind picks the effect; 100 is the Juggernaut
                // clang sent by the stagger patch.
                switch (kind)
                {
                    case 100:
                        RarityMods2.Vfx.Play(at, "vfx_blocked", "vfx_HitSparks");
                        RarityMods2.Vfx.Sized(at, 1.1f, "vfx_HitSparks", "fx_chainlightning_hit");
                        RarityMods2.Vfx.Sound(at, "sfx_metal_blocked", "sfx_metal_shield_blocked");
                        Looks.Flash(at, 0.9f, new Color(1f, 0.86f, 0.55f), 0.18f);
                        break;
                    case CueRebound:
                        Looks.Ripple.Put(at, reach, new Color(1f, 0.9f, 0.7f));
                        RarityMods2.Vfx.Sized(at, reach, "vfx_troll_groundslam", "vfx_lox_groundslam", "fx_eikthyr_stomp");
                        RarityMods2.Vfx.Sound(at, "sfx_jotunwarrior_impact_ground", "sfx_gdking_stomp", "sfx_lox_attack_stomp");
                        RarityMods2.Vfx.Sound(at, "sfx_metal_shield_blocked", "sfx_metal_blocked");
                        // The shake reaches three times the cue reach, which Rebound derived from
                        // the bearer's size.
                        GameCamera.instance?.AddShake(at, reach * 3f, 1.1f, false);
                        break;
                    case CueBreak:
                        RarityMods2.Vfx.Sized(at, 1.2f, "vfx_HitSparks", "fx_chainlightning_hit");
                        RarityMods2.Vfx.Play(at, "fx_GoblinShieldBreak", "fx_StaffShield_Break", "vfx_HitSparks");
                        RarityMods2.Vfx.Sound(at, "sfx_metalbars_break", "sfx_malicious_ice_break", "sfx_ice_destroyed");
                        Looks.Flash(at, 1.2f, new Color(0.75f, 0.5f, 1f), 0.22f);
                        break;
                    case CueGulp:
                    {
                        Streams++;
                        // The stream runs from the victim's point to the matched eater, which is
                        // null when no Devourer fits the reach.
                        Looks.Stream.Put(at, EaterNear(at, reach));
                        break;
                    }
                }
            }

            /// <summary>
            /// Zeroes stagger build-up for non-player Juggernaut wearers when the hit comes from
            /// the front. Hits from behind still stagger.
            /// </summary>
            [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
            private static class Character_AddStaggerDamage_Juggernaut
            {
                /// <summary>
                /// Runs after other prefixes, so any change they make to damage is already in.
                /// </summary>
                [HarmonyPriority(Priority.Last)]
                private static void Prefix(Character __instance, ref float damage, Vector3 forceDirection, HitData hit)
                {
                    // Zero stagger, players and calls without a hit pass through untouched.
                    if (damage <= 0f || hit == null || __instance == null || __instance is Player) return;
                    if (Worn(__instance) == 0 || !RarityFusion.Has(__instance, RarityFusion.Fuse.Juggernaut) || Behind(__instance, forceDirection, hit)) return;
                    damage = 0f;
                    // Every blocked stagger is counted. The clang cue is throttled to one per
                    // 0.2s, and nextClang is a single static shared by all Juggernauts.
                    Clangs++;
                    if (Time.time < nextClang) return;
                    nextClang = Time.time + 0.2f;
                    // Falls back to the creature's centre when the hit has no point.
                    RarityMods2.Visual.Cue(100, hit.m_point == Vector3.zero ? __instance.GetCenterPoint() : hit.m_point,
                        0.9f, 0.3f, RarityMods2.Element.Physical);
                }
            }

            [HarmonyPatch(typeof(Attack), "Start")]
            private static class Attack_Start_Frenzy
            {
                /// <summary>
                /// After a successful attack start, the weapon's last attack time moves back so the
                /// next attack comes sooner. With interval 2s and rate 1.45 (three stacks of 0.15)
                /// it moves 2×(1−1/1.45) ≈ 0.62s, leaving 2/1.45 ≈ 1.38s.
                /// </summary>
                private static void Postfix(Humanoid character, ItemDrop.ItemData weapon, bool __result)
                {
                    // Only non-player attackers follow a streak.
                    if (!__result || bearers.Count == 0 || character == null || weapon == null || character is Player) return;
                    var rate = FrenzyRate(character);
                    if (rate > 1f) weapon.m_lastAttackTime -= weapon.m_shared.m_aiAttackInterval * (1f - 1f / rate);
                }
            }

            [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
            private static class Humanoid_BlockAttack_Frenzy
            {
                private static void Prefix(Humanoid __instance, HitData hit, out bool __state)
                {
                    // The parry test runs before BlockAttack, and only for the local player. Its
                    // result reaches the postfix through __state.
                    __state = bearers.Count != 0 && __instance == Player.m_localPlayer && Combat.IsParry(__instance, hit);
                }

                private static void Postfix(Humanoid __instance, Character attacker, bool __result, bool __state)
                {
                    // The streak cools only on a successful parry against a non-player attacker
                    // while Glancing.BlockHeld holds. Parried then goes through Say to the owner.
                    if (__state && __result && attacker != null && !(attacker is Player) && Glancing.BlockHeld(__instance))
                        Parried(attacker);
                }
            }

            [HarmonyPatch(typeof(Game), "Start")]
            private static class WorldStart
            {
                /// <summary>
                /// Binds the RPC handler when a world starts.
                /// </summary>
                private static void Postfix() { Register(); }
            }

            [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
            private static class SceneEnd
            {
                private static void Postfix()
                {
                    // Teardown drops every Bearer entry, the RPC binding and the local break, so
                    // the next Game.Start binds again.
                    bearers.Clear();
                    rpcOn = null;
                    broke = false;
                }
            }

            /// <summary>Per-creature state of these fuses: turn cap, streak, marks and their looks.</summary>
            public sealed class Bearer : MonoBehaviour
            {
                /// <summary>
                /// The creature this sits on. Ensure sets it, and Awake fills it from GetComponent
                /// when it is empty.
                /// </summary>
                private Character me;
                /// <summary>
                /// Time of the next poll in Update; zero forces one at once.
                /// </summary>
                private float nextLook;
                /// <summary>
                /// Which fuses apply, refreshed by Read on every poll.
                /// </summary>
                internal bool Jug, Frenzied, Exec, Devours, Knits, Prism;
                /// <summary>
                /// -1 means the original turn speeds have not been saved yet.
                /// </summary>
                private float baseTurn = -1f;
                private float baseRunTurn;
                /// <summary>
                /// True while turn speeds are capped, so Unslow restores them exactly once.
                /// </summary>
                private bool slowed;
                /// <summary>
                /// FrenzyUntil is the owner's cool-down deadline. KnitUntil, KnitPool and NextKnit
                /// serve Knit, and NextRebound is the Colossus cooldown.
                /// </summary>
                internal float FrenzyUntil, KnitUntil, KnitPool, NextKnit, NextRebound;
                private RuneWard ward;
                /// <summary>
                /// Passed by reference to RuneWard.Of together with ward.
                /// </summary>
                private int wardSeen = -1;
                /// <summary>
                /// Attack speed multiplier read by FrenzyRate; 1 means no change.
                /// </summary>
                internal float Rate = 1f;
                /// <summary>
                /// Last streak shown. Show compares it with the ZDO so sounds play once per change.
                /// </summary>
                internal int Stacks;
                /// <summary>
                /// Last shown states of the Executioner mark, Wardknit and Prism, so sounds fire
                /// only on change.
                /// </summary>
                internal bool Lit, Knitting, Shimmers;
                /// <summary>
                /// Visual objects, null when not shown. Leave retires them.
                /// </summary>
                private Looks.Heat heat;
                private Looks.Brand brand;
                private Looks.Weave weave;
                private Looks.Shell shell;

                internal bool HasHeat => heat != null;
                internal bool HasBrand => brand != null;
                internal bool HasWeave => weave != null;
                internal bool HasShell => shell != null;

                public static Bearer Ensure(Character c)
                {
                    if (c == null) return null;
                    // A destroyed component compares equal to null in Unity, so a stale entry is
                    // replaced.
                    if (bearers.TryGetValue(c, out var b) && b != null) return b;
                    b = c.GetComponent<Bearer>();
                    // AddComponent runs Awake at once, which fills me from GetComponent. The
                    // assignment after it sets me again to c.
                    if (b == null) { b = c.gameObject.AddComponent<Bearer>(); b.me = c; }
                    bearers[c] = b;
                    return b;
                }

                public static Bearer Of(Character c)
                    => c != null && bearers.TryGetValue(c, out var b) ? b : null;

                private void Awake() { if (me == null) me = GetComponent<Character>(); }

                /// <summary>
                /// Re-enabling forces an immediate poll and writes the entry back into the table.
                /// </summary>
                private void OnEnable()
                {
                    nextLook = 0f;
                    if (me != null) bearers[me] = this;
                }

                /// <summary>
                /// Disabling clears the effects but keeps the table entry.
                /// </summary>
                private void OnDisable() { Leave(); }

                private void OnDestroy()
                {
                    Leave();
                    // Only destruction removes the table entry.
                    if (me != null) bearers.Remove(me);
                }

                internal void Soon() { nextLook = 0f; }

                internal RuneWard Ward() => RuneWard.Of(me, ref ward, ref wardSeen);

                private void Leave()
                {
                    // Restores turn speeds, resets the rate to neutral and retires every look. The
                    // Weave is retired with false here, while Show passes whether the ward filled.
                    Unslow();
                    Rate = 1f;
                    Stacks = 0;
                    Lit = Knitting = Shimmers = false;
                    if (heat != null) { heat.Retire(); heat = null; }
                    if (brand != null) { brand.Retire(); brand = null; }
                    if (weave != null) { weave.Retire(false); weave = null; }
                    if (shell != null) { shell.Retire(); shell = null; }
                }

                private void Update()
                {
                    // A banked Wardknit heal is mended once its 0.1s wait has passed.
                    if (KnitPool > 0f && me != null && Time.time >= NextKnit)
                    {
                        var w = Ward();
                        if (w != null) w.Mend(KnitPool);
                        KnitPool = 0f;
                        NextKnit = Time.time + 0.1f;
                    }
                    // Polls four times a second rather than every frame.
                    if (Time.time < nextLook) return;
                    nextLook = Time.time + 0.25f;
                    if (me == null) return;
                    var n = me.m_nview;
                    // A view without a valid ZDO drops every effect until it is valid again.
                    if (n == null || !n.IsValid()) { Leave(); return; }
                    Read();
                    var z = n.GetZDO();
                    // Only the owner writes the ZDO and changes turn speeds. Other peers undo any
                    // cap left from owning it earlier and drop the cool-down.
                    if (n.IsOwner()) Drive(z);
                    else { Unslow(); FrenzyUntil = 0f; }
                    // Every peer, the owner included, draws from the ZDO values, so all show the
                    // same streak and marks.
                    Show(z);
                }

                private void Read()
                {
                    // A dead creature counts as wearing nothing, which clears every flag.
                    var worn = me.IsDead() ? 0L : Worn(me);
                    Jug = (Wears(worn, RarityFusion.Fuse.Juggernaut) || Wears(worn, RarityFusion.Fuse.Colossus)) && RarityFusion.Has(me, RarityFusion.Fuse.Juggernaut);
                    Frenzied = Wears(worn, RarityFusion.Fuse.Frenzy) && RarityFusion.Has(me, RarityFusion.Fuse.Frenzy);
                    Exec = Wears(worn, RarityFusion.Fuse.Executioner) && RarityFusion.Has(me, RarityFusion.Fuse.Executioner);
                    Devours = Wears(worn, RarityFusion.Fuse.Devourer) && RarityFusion.Has(me, RarityFusion.Fuse.Devourer);
                    Knits = Wears(worn, RarityFusion.Fuse.Wardknit) && RarityFusion.Has(me, RarityFusion.Fuse.Wardknit);
                    Prism = Wears(worn, RarityFusion.Fuse.Prism) && RarityFusion.Has(me, RarityFusion.Fuse.Prism);
                }

                private void Drive(ZDO zdo)
                {
                    if (Jug)
                    {
                        // The original speeds are saved once, on the first capped poll, for Unslow
                        // to restore.
                        if (baseTurn < 0f) { baseTurn = me.m_turnSpeed; baseRunTurn = me.m_runTurnSpeed; }
                        // The cap is never below 10 deg/s. Min keeps a slower creature at its own
                        // speed: base 300 with cap 110 gives 110, base 90 stays 90.
                        var cap = Mathf.Max(10f, Tunables.Of("juggernaut.turn"));
                        me.m_turnSpeed = Mathf.Min(baseTurn, cap);
                        me.m_runTurnSpeed = Mathf.Min(baseRunTurn, cap);
                        slowed = true;
                    }
                    else Unslow();

                    // Owner-side expiry of the streak. Losing Frenzy clears it, a streak without a
                    // deadline gets a fresh one, and a passed deadline clears it.
                    var st = zdo.GetInt(FrenzyKey, 0);
                    if (!Frenzied)
                    {
                        if (st != 0) zdo.Set(FrenzyKey, 0);
                        FrenzyUntil = 0f;
                    }
                    else if (st > 0)
                    {
                        if (FrenzyUntil <= 0f) FrenzyUntil = Time.time + Tunables.Of("frenzy.lasts");
                        else if (Time.time >= FrenzyUntil) { zdo.Set(FrenzyKey, 0); FrenzyUntil = 0f; }
                    }

                    // The mark is lit while the MonsterAI target is an enemy at or below the
                    // health mark.
                    var lit = Exec && Low(Target());
                    // The ZDO is written only when the value changes.
                    if (zdo.GetBool(ExecKey, false) != lit) zdo.Set(ExecKey, lit);
                    var knitting = Knits && Time.time < KnitUntil;
                    if (zdo.GetBool(KnitKey, false) != knitting) zdo.Set(KnitKey, knitting);
                }

                private Character Target()
                {
                    var ai = me.GetBaseAI() as MonsterAI;
                    // Other AI kinds, and targets that are not enemies, give null.
                    var t = ai != null ? ai.GetTargetCreature() : null;
                    return t != null && BaseAI.IsEnemy(me, t) ? t : null;
                }

                private void Unslow()
                {
                    // Does nothing unless a cap is in place, so the -1 placeholder is never
                    // written back as a speed.
                    if (!slowed || me == null) return;
                    slowed = false;
                    me.m_turnSpeed = baseTurn;
                    me.m_runTurnSpeed = baseRunTurn;
                }

                private void Show(ZDO zdo)
                {
                    // The ZDO streak is clamped to 0..cap, and forced to 0 when Frenzy is not
                    // held.
                    var st = Frenzied ? Mathf.Clamp(zdo.GetInt(FrenzyKey, 0), 0, Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("frenzy.stacks")))) : 0;
                    var lit = Exec && zdo.GetBool(ExecKey, false);
                    var knitting = Knits && zdo.GetBool(KnitKey, false);
                    var shimmers = Prism && RuneWard.Holds(me);
                    // Example: streak 2 at rate 0.15 gives 1.3. A negative rate tunable counts as
                    // 0.
                    Rate = 1f + st * Mathf.Max(0f, Tunables.Of("frenzy.rate"));
                    // Looks and sounds need drawn: not headless, and CreatureRarity.Working.
                    var drawn = !Env.Headless && CreatureRarity.Working;
                    var at = me.GetCenterPoint();

                    // Sounds fire on change only. A rise plays an ignite, plus a roar from two
                    // stacks up. A drop to zero plays a puff, and a drop to a non-zero count is
                    // silent.
                    if (st != Stacks)
                    {
                        if (drawn)
                        {
                            if (st > Stacks)
                            {
                                RarityMods2.Vfx.Sound(at, "sfx_weapons_blood_enable", "sfx_fire_ignite", "sfx_fenring_fireclaw");
                                if (st > 1) RarityMods2.Vfx.Sound(at, "sfx_trollfire_roar", "sfx_fenring_howl");
                            }
                            else if (st == 0)
                            {
                                Looks.Puff(at, Mathf.Max(0.6f, me.GetRadius()), new Color(0.75f, 0.72f, 0.7f, 0.5f));
                                RarityMods2.Vfx.Sound(at, "sfx_FireAddFuel", "sfx_land_water", "sfx_ghost_hurt");
                            }
                        }
                        // Stacks updates even when nothing is drawn, so no burst of sounds follows
                        // later.
                        Stacks = st;
                    }
                    // Heat appears with the first drawn stack and follows the count. It retires
                    // when the streak ends or drawing stops.
                    if (drawn && st > 0 && heat == null) heat = Looks.Heat.Put(me);
                    if (heat != null)
                    {
                        if (st > 0 && drawn) heat.Set(st);
                        else { heat.Retire(); heat = null; }
                    }

                    if (lit != Lit)
                    {
                        Lit = lit;
                        // The bell plays only when the mark lights, not when it goes out.
                        if (drawn && lit) RarityMods2.Vfx.Sound(me.GetTopPoint(), "sfx_fader_bell", "sfx_bossstone_attach_done", "sfx_wraith_alerted");
                    }
                    if (drawn && lit && brand == null) brand = Looks.Brand.Put(me);
                    else if (brand != null && !(drawn && lit)) { brand.Retire(); brand = null; }

                    if (knitting != Knitting)
                    {
                        Knitting = knitting;
                        if (drawn && knitting) RarityMods2.Vfx.Sound(at, "sfx_stafffrostorbs_shield_spawn", "sfx_shieldgenerator_startup", "sfx_runestone_activate");
                    }
                    if (drawn && knitting && weave == null) weave = Looks.Weave.Put(me);
                    else if (weave != null && !(drawn && knitting))
                    {
                        // When knitting stops, a ward within 0.5 of full plays the finish sound,
                        // and the weave retires with full set.
                        var w = Ward();
                        var full = w != null && w.Current >= w.Max - 0.5f;
                        if (drawn && full) RarityMods2.Vfx.Sound(at, "sfx_dverger_heal_finish", "sfx_shieldgenerator_startup", "sfx_secretfound");
                        weave.Retire(full);
                        weave = null;
                    }

                    if (shimmers != Shimmers)
                    {
                        Shimmers = shimmers;
                        // Prism changes play a raise or shatter sound only while Prism is still
                        // held, so losing the fuse itself is silent.
                        if (drawn && Prism)
                        {
                            if (shimmers) RarityMods2.Vfx.Sound(at, "sfx_stafffrostorbs_shield_spawn", "sfx_shieldgenerator_startup");
                            else
                            {
                                RarityMods2.Vfx.Play(at, "fx_StaffShield_Break", "fx_GoblinShieldBreak", "vfx_ice_destroyed");
                                RarityMods2.Vfx.Sound(at, "sfx_frozenking_death_crystal_break", "sfx_malicious_ice_break", "sfx_ice_destroyed");
                            }
                        }
                    }
                    if (drawn && shimmers && shell == null) shell = Looks.Shell.Put(me);
                    else if (shell != null && !(drawn && shimmers)) { shell.Retire(); shell = null; }
                }
            }

            internal static partial class Looks
            {
                internal static int Live;
                private static Shader shader;
                private static bool asked;
                private static bool additive;
                private static Material moteMat;
                private static Material axeMat;
                private static Mesh quad;
                private static Gradient fade;
                private static Gradient rainbow;
            }
        }
    }
}
