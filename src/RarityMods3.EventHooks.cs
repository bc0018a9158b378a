/*
 * Hooks enemy modifiers into game events through Harmony patches and small components. A death
 * near a devourer searches the tracked bearers for the nearest eligible eater and sends a routed
 * soul RPC. A landed enemy hit on the local player is first screened for blocks, avoidance and
 * dropped hits, then passed to the attacker's modifiers; the Sunderer modifier attaches a Sunder
 * component that scales the player's body armour until it fades. Totems find their bearer through
 * a ZDO field, draw a glow, tether and beam on clients with graphics, and are destroyed by their
 * owner once the bearer has been missing for three seconds. A leash patch swaps a returning
 * bearer's AI for walking home, and ForPacks exposes these pieces to pack code.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class RarityMods3
    {
        // ──────────────────────────────────────────────────────────────────
        // SOUL EATER — a death near a devourer feeds the closest one that
        // still has room for another soul.
        // ──────────────────────────────────────────────────────────────────
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        static class Character_OnDeath_Soul
        {
            /// <summary>
            /// As a prefix it runs before the game's own death handling, while the dying character
            /// is still intact.
            /// </summary>
            static void Prefix(Character __instance)
            {
                // Any exception is reported through Guard and swallowed, so a fault in the soul
                // search does not propagate into the patched death call.
                try
                {
                    // Leaves early when no bearers are tracked, when Food rejects the dying
                    // character, or when RarityMods2.Owner is false for it, so the search and the
                    // RPC run only where that check passes.
                    if (Bearers.Count == 0 || !Food(__instance) || !RarityMods2.Owner(__instance)) return;
                    // best and bestDist track the nearest eligible eater so far, compared by
                    // squared distance.
                    Presence best = null;
                    float bestDist = float.MaxValue;
                    float reach = ModifierTuning.SoulReach.Value;
                    // The cap is rounded to an int: a SoulMost of 4.6 becomes 5, so an eater that
                    // already has 5 souls is skipped.
                    int most = Mathf.RoundToInt(ModifierTuning.SoulMost.Value);
                    foreach (Presence p in Bearers)
                    {
                        Character eater = p != null ? p.Me : null;
                        // Skips missing or dead eaters, tamed ones, and the dying character
                        // itself, so a bearer cannot feed on its own death.
                        if (eater == null || eater == __instance || eater.IsDead() || eater.IsTamed()) continue;
                        if ((p.Worn & RarityMods.Mod.SoulEater) == 0 || Eaten(eater) >= most) continue;
                        // Squared distances are compared with reach squared, which avoids a square
                        // root: with reach 10, anything up to d = 100 qualifies, and an eater 8
                        // away (64) beats one 9 away (81). The strict < keeps the first one found
                        // on a tie.
                        float d = (eater.transform.position - __instance.transform.position).sqrMagnitude;
                        if (d <= reach * reach && d < bestDist)
                        {
                            bestDist = d;
                            best = p;
                        }
                    }
                    if (best == null) return;
                    // RegisterCurses runs before the RPC is invoked, in the same order SendSoul
                    // uses.
                    RegisterCurses();
                    // The payload is the chosen eater's ZDOID and the dying character's centre
                    // point, sent to target 0L.
                    ZRoutedRpc.instance?.InvokeRoutedRPC(0L, SoulRpc, best.Me.GetZDOID(), __instance.GetCenterPoint());
                }
                catch (Exception e)
                {
                    Guard.Report("death: devourer", e);
                }
            }
        }

        // ──────────────────────────────────────────────────────────────────
        // SUNDER — each landed blow crushes the local player's armour a little
        // more; it recovers after a pause once the blows stop.
        // ──────────────────────────────────────────────────────────────────
        internal sealed class Sunder : MonoBehaviour
        {
            /// <summary>
            /// Status id shared by Show, Hide and Strikes.BrokenStatus.
            /// </summary>
            private const string Status = "EnemySunder";
            /// <summary>
            /// A single static instance, so at most one Sunder tracks crush at a time. It is
            /// attached to the victim of the first Struck call, and Landed only calls Struck for
            /// the local player.
            /// </summary>
            private static Sunder mine;
            /// <summary>
            /// Kept in 0..1 by the Clamp01 in Struck and the Max(0) in Update.
            /// </summary>
            private float crush;
            private float lastBlow;
            private float nextShow;

            internal static float Crush => mine != null ? mine.crush : 0f;
            /// <summary>
            /// Armour multiplier. With crush 0.5 and SunderMost 0.6, Left is 0.7, so 100 armour
            /// becomes 70.
            /// </summary>
            internal static float Left => 1f - Crush * ModifierTuning.SunderMost.Value;

            /// <summary>
            /// Adds the component lazily, then raises crush by SunderPerHit, capped at 1. It
            /// restarts the recovery pause from this blow and zeroes nextShow, so the status
            /// refreshes on the next Update.
            /// </summary>
            internal static void Struck(Character victim, HitData hit)
            {
                if (mine == null) mine = victim.gameObject.AddComponent<Sunder>();
                mine.crush = Mathf.Clamp01(mine.crush + ModifierTuning.SunderPerHit.Value);
                mine.lastBlow = Time.time;
                mine.nextShow = 0f;
                RarityMods2.Visual.Cue(CueSunder, hit.m_point, 0.9f, 0.3f, RarityMods2.Element.Physical);
            }

            void Update()
            {
                // Decay starts only once the pause has elapsed since the last blow. With pause 3
                // and fade 0.2 per second, a crush of 0.4 starts falling 3 s after the hit and
                // reaches zero 2 s later.
                if (Time.time >= lastBlow + ModifierTuning.SunderPause.Value)
                    crush = Mathf.Max(0f, crush - ModifierTuning.SunderFade.Value * Time.deltaTime);
                // At zero, the status is hidden, Strikes.Mended is notified and the component
                // removes itself; OnDestroy then clears mine, so the next blow starts fresh.
                if (crush <= 0f)
                {
                    TimedStatus.Hide(Status);
                    RarityMods4.Strikes.Mended();
                    Destroy(this);
                    return;
                }
                // Limits status refreshes to twice a second.
                if (Time.time < nextShow) return;
                nextShow = Time.time + 0.5f;
                // The shown value equals crush × SunderMost: crush 0.5 with SunderMost 0.6 gives
                // 30, displayed as "-30%".
                int pct = Mathf.RoundToInt((1f - Left) * 100f);
                // Time left is the remaining pause plus the time needed to fade out: 1 s of pause
                // plus 0.4 / 0.2 gives 3 s. The 0.01 floor keeps a zero fade rate from dividing by
                // zero.
                float remaining = Mathf.Max(0f, lastBlow + ModifierTuning.SunderPause.Value - Time.time)
                    + crush / Mathf.Max(0.01f, ModifierTuning.SunderFade.Value);
                TimedStatus.Show(Status, "Sundered Armour", "Blows have crushed your armour. It recovers once they stop.",
                    "v2:armour-break", remaining, true, "-" + pct + "%", false, false, null, null);
                RarityMods4.Strikes.BrokenStatus(Status);
            }

            void OnDestroy()
            {
                // Only clears the static slot if it still points at this instance.
                if (mine == this) mine = null;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
            static class Player_GetBodyArmor_Sunder
            {
                /// <summary>
                /// Priority.Last runs this after other postfixes, so the multiplier scales whatever
                /// armour value they produced.
                /// </summary>
                [HarmonyPriority(Priority.Last)]
                static void Postfix(Player __instance, ref float __result)
                {
                    if (mine != null && __instance == Player.m_localPlayer)
                        __result *= Left;
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class Scene_Awake_Totem
        {
            /// <summary>
            /// Once a scene wakes up, builds the totem prefab and prewarms the named effects plus
            /// every Element's burst effect and sound.
            /// </summary>
            static void Postfix()
            {
                EnsureTotemPrefab();
                Fx.Prewarm(new string[]
                {
                    "vfx_HitSparks", "vfx_ghost_death", "vfx_spawn_small", "fx_backstab", "fx_crit",
                    "vfx_troll_groundslam", "fx_footstep_stone_land", "sfx_DraugrSpawn",
                    "sfx_shieldgenerator_startup", "sfx_shieldgenerator_shutdown", "sfx_ice_destroyed",
                    "sfx_wraith_idle", "sfx_wraith_alerted", "sfx_fenring_jump_start",
                    "sfx_elaking_attack_jump_impact", "sfx_fader_meteor_impact", "vfx_BloodHit",
                    "sfx_bear_bite_attack_impact", "sfx_eat"
                });
                foreach (RarityMods2.Element e in Enum.GetValues(typeof(RarityMods2.Element)))
                {
                    Fx.Prewarm(RarityMods2.BurstFx(e));
                    Fx.Prewarm(RarityMods2.BurstSound(e));
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // TOTEMS — ward pieces tethered to a bearer. A totem whose bearer is
        // gone or dead for three seconds is removed by its owner.
        // ══════════════════════════════════════════════════════════════════
        public sealed class Totem : MonoBehaviour, Hoverable
        {
            /// <summary>
            /// Registry of enabled totems, kept current by OnEnable and OnDisable.
            /// </summary>
            public static readonly System.Collections.Generic.List<Totem> All =
                new System.Collections.Generic.List<Totem>();
            private ZNetView view;
            private Character bearer;
            private float nextLook;
            /// <summary>
            /// Seconds, counted in 0.5 s steps, that the owner has gone without a live bearer.
            /// </summary>
            private float lost;
            private LineRenderer beam;
            private Light[] lights;
            private ParticleSystem[] sparks;
            private MeshRenderer[] skins;
            private MaterialPropertyBlock emission;
            /// <summary>
            /// -1 marks that no glow has been applied yet, which forces the first Glow call to
            /// recolour.
            /// </summary>
            private float shownGlow = -1f;

            void Awake()
            {
                view = GetComponent<ZNetView>();
                Destructible d = GetComponent<Destructible>();
                // When the destructible breaks, a cue plays at the totem's position.
                if (d != null) d.m_onDestroyed += () => RarityMods2.Visual.Cue(RarityMods3.CueTotemDown,
                    transform.position, 1.6f, 0.8f, RarityMods2.Element.Physical);
            }
            void OnEnable() { All.Add(this); }
            void OnDisable() { All.Remove(this); }
            void OnDestroy() { if (beam != null) Destroy(beam.gameObject); }

            /// <summary>
            /// The bearer's ZDOID, stored on the totem's own ZDO under TotemOf; ZDOID.None while
            /// the view is not valid.
            /// </summary>
            public ZDOID Of => view != null && view.IsValid() ? view.GetZDO().GetZDOID(TotemOf) : ZDOID.None;

            public string GetHoverName() => L.Id("mod.tag.totem", "Ward Totem");
            public string GetHoverText() => GetHoverName();
            public float GetHoverOffset() => 0f;

            void Update()
            {
                // Nothing runs until the net view is valid, including the cleanup.
                if (view == null || !view.IsValid()) return;

                // The glow, the bearer lookup and the cleanup run every 0.5 s rather than every
                // frame.
                if (Time.time >= nextLook)
                {
                    nextLook = Time.time + 0.5f;
                    if (!Env.Headless) Glow();
                    // The bearer is looked up again by ZDOID on each check and is null when no
                    // local instance exists.
                    GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(Of) : null;
                    bearer = go != null ? go.GetComponent<Character>() : null;
                    // the owner cleans up on its frame, whoever else is nearby
                    if (view.IsOwner())
                    {
                        // Each check without a live bearer adds 0.5; six such checks in a row
                        // reach 3 and destroy the totem. A single check that finds the bearer
                        // alive resets the count.
                        if (bearer == null || bearer.IsDead()) lost += 0.5f; else lost = 0f;
                        // Returns at once so nothing else touches the destroyed object in this
                        // frame.
                        if (lost >= 3f) { ZNetScene.instance.Destroy(gameObject); return; }
                    }
                }

                if (Env.Headless) return;
                // The tether starts 2.6 units above the totem's base and is redrawn every frame
                // with strength 0.45 and a 0.12 s lifetime, so it vanishes shortly after the
                // bearer is lost.
                Vector3 head = transform.position + Vector3.up * 2.6f;
                if (bearer != null && !bearer.IsDead())
                    Links.Draw(GetInstanceID(), head, bearer.GetCenterPoint(), Blue, 0.45f, 0.12f);
                Beam();
            }

            // recolours lights, particles and emission only when the glow share changes
            void Glow()
            {
                float k = ModGlow.Of(transform.position, GlowKind.Effect, 1.5f, 0.2f);
                // Changes under 0.02 are ignored; the first call always passes because shownGlow
                // starts at -1.
                if (shownGlow >= 0f && Mathf.Abs(k - shownGlow) < 0.02f) return;
                shownGlow = k;
                // Component arrays are cached on the first recolour and include inactive children.
                if (lights == null)
                {
                    lights = GetComponentsInChildren<Light>(true);
                    sparks = GetComponentsInChildren<ParticleSystem>(true);
                    skins = GetComponentsInChildren<MeshRenderer>(true);
                    emission = new MaterialPropertyBlock();
                }
                foreach (Light l in lights) if (l != null) l.color = ModGlow.Dim(Blue, k);
                foreach (ParticleSystem s in sparks) ModGlow.Recolour(s, Blue, k);
                foreach (MeshRenderer r in skins)
                {
                    // Renderers without an _EmissionColor property are left alone.
                    if (r == null || r.sharedMaterial == null || !r.sharedMaterial.HasProperty("_EmissionColor")) continue;
                    // A property block tints each renderer without editing its shared material.
                    // Reading it first keeps any other values already set on it.
                    r.GetPropertyBlock(emission);
                    emission.SetColor("_EmissionColor", Blue * (0.35f * k));
                    r.SetPropertyBlock(emission);
                }
            }

            // a line rising from the totem; its alpha pulses and follows the beacon glow
            void Beam()
            {
                // The beam is created lazily. If SoftMaterial is not available yet, nothing is
                // drawn and creation is retried next frame.
                if (beam == null)
                {
                    Material m = BondFx.SoftMaterial;
                    if (m == null) return;
                    GameObject go = new GameObject("PT_TotemBeam");
                    go.transform.SetParent(transform, false);
                    beam = go.AddComponent<LineRenderer>();
                    beam.sharedMaterial = m;
                    beam.useWorldSpace = true;
                    beam.alignment = LineAlignment.View;     // camera-facing quad → thin everywhere
                    beam.positionCount = 2;
                    beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    beam.receiveShadows = false;
                    beam.startWidth = 0.5f;
                    beam.endWidth = 0.1f;
                }
                Color c = Blue;
                // Alpha is 0.28 ± 0.1 on a sine with a period of about 2.6 s, scaled by the beacon
                // glow: at glow 1 it swings between 0.18 and 0.38, and at glow 0 it is hidden.
                c.a = (0.28f + 0.1f * Mathf.Sin(Time.time * 2.4f))
                    * ModGlow.Of(transform.position, GlowKind.Beacon, 0.5f, 0f);
                Color tip = c;
                tip.a = 0f;
                beam.startColor = c;
                beam.endColor = tip;   // fades as it rises — reads as a beam, not a pillar
                // World-space endpoints from 0.4 to 26 units above the base, refreshed each frame
                // so the beam follows the totem.
                beam.SetPosition(0, transform.position + Vector3.up * 0.4f);
                beam.SetPosition(1, transform.position + Vector3.up * 26f);
            }
        }

        // a totem only takes hits that carry kill credit
        [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
        static class Destructible_RPC_Damage_Totem
        {
            static bool Prefix(Destructible __instance, HitData hit)
            {
                // Returning false skips the original damage. Non-totems and null hits pass
                // through; a totem hit without kill credit is dropped.
                return __instance.GetComponent<Totem>() == null || hit == null || KillCredit.Of(hit) != null;
            }
        }

        // a shielded bearer on its way back walks home instead of running its own AI
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        static class MonsterAI_UpdateAI_TotemLeash
        {
            static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                // Cheap exit while no character is returning.
                if (Returning.Count == 0) return true;
                Character ch = __instance != null ? __instance.m_character : null;
                if (ch == null || !Returning.TryGetValue(ch, out Vector3 home)) return true;
                ZNetView v = ch.m_nview;
                // The leash ends, and normal AI resumes, when the character is dead, its view is
                // invalid or not owned here, or the ZDO's ShieldKey flag is false.
                if (ch.IsDead() || v == null || !v.IsValid() || !v.IsOwner() || !v.GetZDO().GetBool(ShieldKey, false))
                {
                    Returning.Remove(ch);
                    return true;
                }
                // When the last path target is more than 1 unit from home, m_lastFindPathTime is
                // pushed back to -10.
                if (Vector3.Distance(__instance.m_lastFindPathTarget, home) > 1f)
                    __instance.m_lastFindPathTime = -10f;
                __instance.MoveTo(dt, home, 1f, true);
                // Reports the AI update as handled and skips the original UpdateAI.
                __result = true;
                return false;
            }
        }

        // ──────────────────────────────────────────────────────────────────
        // Entry points for pack behaviours elsewhere in the mod.
        // ──────────────────────────────────────────────────────────────────
        internal static class ForPacks
        {
            /// <summary>
            /// Status name whose stable hash is also used to look up the gaze on the player.
            /// </summary>
            public const string GazeKey = "PassiveTree_EnemyCurse_gaze";
            /// <summary>
            /// Built once on the first gaze and reused for every later one.
            /// </summary>
            private static Hexed gazeTemplate;

            public static void Thread(int id, Vector3 from, Vector3 to, Color colour, float strength, float seconds = 0.12f)
            {
                Links.Draw(id, from, to, colour, strength, seconds);
            }

            public static ZDOID MasterOf(Character minion)
            {
                ZNetView v = minion != null ? minion.m_nview : null;
                if (v == null || !v.IsValid()) return ZDOID.None;
                // ZDOID.None when the minion or its view is missing or invalid.
                return v.GetZDO().GetZDOID(MinionOf);
            }

            public static Character RaiseRoot(Character bearer, Vector3 at, float life) => Raise(bearer, at, life);

            public static void EndRoot(Character root)
            {
                // Writes RootUntil only where RarityMods2.Owner holds for the root.
                if (RarityMods2.Owner(root)) root.m_nview.GetZDO().Set(RootUntil, 1L);
            }

            /// <summary>
            /// Returns false when the eater fails the Owner check or already holds the same rounded
            /// SoulMost cap the death search uses; otherwise it bumps EatenKey and calls
            /// EnemyDifficulty.Ensure.
            /// </summary>
            public static bool AddSoul(Character eater)
            {
                if (!RarityMods2.Owner(eater)) return false;
                ZDO z = eater.m_nview.GetZDO();
                int eaten = z.GetInt(EatenKey, 0);
                if (eaten >= Mathf.RoundToInt(ModifierTuning.SoulMost.Value)) return false;
                z.Set(EatenKey, eaten + 1, false);
                EnemyDifficulty.Ensure(eater);
                return true;
            }

            public static void SendSoul(Character eater, Vector3 from)
            {
                RegisterCurses();
                // The same RPC and payload as the death path, with a caller-chosen origin point.
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, SoulRpc, eater.GetZDOID(), from);
            }

            public static string PickCurseFor(Character from) => PickCurse(KinOf(RarityMods.On(from))).Id;

            public static string GazeOnMe()
            {
                Hexed gaze = Player.m_localPlayer?.GetSEMan()?.GetStatusEffect(GazeKey.GetStableHashCode()) as Hexed;
                // The active gaze's Bite as text, or null when the local player has no gaze.
                return gaze != null ? gaze.Bite.ToString() : null;
            }

            public static void TakeGaze(string id, float seconds, float power)
            {
                SEMan sem = Player.m_localPlayer?.GetSEMan();
                // Does nothing when there is no local player, when seconds is not positive, or
                // when the id matches no curse; with duplicate ids, the last match wins.
                if (sem == null || seconds <= 0f) return;
                CurseDef def = null;
                foreach (CurseDef d in curses)
                    if (d.Id == id) def = d;
                if (def == null) return;
                if (gazeTemplate == null)
                {
                    gazeTemplate = StatusTemplates.New<Hexed>(GazeKey);
                    gazeTemplate.Key = GazeKey;
                    gazeTemplate.Harmful = true;
                    Sprite icon = PassiveTree.UI.IconRegistry.Maybe(RarityMods.Icon(RarityMods.Mod.Curser));
                    if (icon != null) gazeTemplate.m_icon = icon;
                }
                // made is the template itself, not a copy, so every new gaze rewrites its fields
                // before adding it.
                Hexed made = gazeTemplate;
                // Deferred through StatusQueue. If a gaze is already present, only its duration is
                // reset, and its existing bite and power stay as they were.
                StatusQueue.Later(() =>
                {
                    StatusEffect have = sem.GetStatusEffect(GazeKey.GetStableHashCode());
                    if (have != null)
                    {
                        have.m_ttl = seconds;
                        have.ResetTime();
                        return;
                    }
                    made.m_name = L.Id("status.enemycurse." + def.Id + ".name", def.Name);
                    made.m_tooltip = L.Id("status.enemycurse." + def.Id + ".tip", def.Tip) + " "
                        + L.Id("status.enemycurse.gaze.tip", "It lasts while the Hexeye sees you.");
                    made.m_ttl = seconds;
                    made.Bite = def.Bite;
                    // Power is clamped to 0..0.9: a request of 1.4 applies 0.9.
                    made.Power = Mathf.Clamp(power, 0f, 0.9f);
                    sem.AddStatusEffect(made, false, 0, 0f, -1);
                    Player me = Player.m_localPlayer;
                    if (me != null && !Env.Headless)
                        RarityMods2.Mark.Put(me.transform.position, 1.2f, 0.9f, Hex, GlowKind.Effect);
                });
            }
        }

        // ──────────────────────────────────────────────────────────────────
        // LANDED — an enemy hit that reached the local player unblocked and
        // undodged triggers the attacker's on-hit modifiers.
        // ──────────────────────────────────────────────────────────────────
        internal static class Landed
        {
            /// <summary>
            /// The last hit the local player blocked while Glancing.BlockHeld was true; it is
            /// matched by reference in RPC_Damage.
            /// </summary>
            private static HitData held;

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
            static class Humanoid_BlockAttack_Landed
            {
                [HarmonyPriority(Priority.Last)]
                static void Postfix(Humanoid __instance, HitData hit, bool __result)
                {
                    if (__result && __instance == Player.m_localPlayer && Glancing.BlockHeld(__instance))
                        held = hit;
                }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
            static class Character_RPC_Damage_Landed
            {
                [HarmonyPriority(Priority.Last)]
                static void Postfix(Character __instance, HitData hit, bool __runOriginal)
                {
                    // held is cleared on every damage call to the local player, so a stored block
                    // can match only the next one.
                    if (hit == null || __instance != Player.m_localPlayer) return;
                    bool blocked = held == hit;
                    held = null;
                    // Filters out hits whose original did not run, hits marked as avoided,
                    // non-enemy hits, and hits that Combat says the game will drop.
                    if (blocked || !__runOriginal || IncomingHit.Avoided || hit.m_hitType != HitData.HitType.EnemyHit
                        || Combat.GameWillDrop(__instance, hit)) return;
                    Character attacker = hit.GetAttacker();
                    if (attacker == null) return;
                    RarityMods.Mod mods = RarityMods.On(attacker);
                    if ((mods & RarityMods.Mod.Glutton) != 0) Glutton.Bite((Player)__instance, attacker);
                    if ((mods & RarityMods.Mod.Sunderer) != 0) Sunder.Struck(__instance, hit);
                    // Strikes.Landed runs for every attacker that gets this far, whatever its
                    // modifiers; the other handlers depend on their modifier flag.
                    RarityMods4.Strikes.Landed(attacker, (Player)__instance, hit);
                    if ((mods & RarityMods.Mod.Spectral) != 0) RarityMods4.Spirit.Landed(attacker, (Player)__instance, hit);
                }
            }
        }

        /// <summary>
        /// A plain value holder; a default instance has every field at zero.
        /// </summary>
        private struct Aura
        {
            public float Might;
            public float Haste;
            public float Taken;
            public float Crit;
            public float CritBlow;
        }

        /// <summary>
        /// Declaration order sets the underlying values, Frail 0 through Venom 7, so reordering
        /// changes any integer form of these values.
        /// </summary>
        private enum Bite
        {
            Frail,
            Feeble,
            Slow,
            Spent,
            Fire,
            Frost,
            Storm,
            Venom
        }

        /// <summary>
        /// Underlying values follow declaration order, Frost 0 to Ward 2.
        /// </summary>
        internal enum Tone
        {
            Frost,
            Magma,
            Ward
        }
    }
}
