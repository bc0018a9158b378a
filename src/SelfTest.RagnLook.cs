/*
 * Runs an in-game check of a trader stall. A coroutine spawns the stall in front of the player
 * under fixed lighting with the HUD hidden, and checks its model, animator, collider, props and
 * particles through Ac assertions. It films the stall seated and standing through the RagnCam
 * overrides, then moves the player to the counter to test hover, Use opening the store, and the
 * talk and purchase gestures, and walks away to see him sit again. The acBad counter and the
 * ErrStart/ErrStop error capture add up to one summary line, and a finally block undoes every
 * override. Two helpers describe the player's action queue, and a projectile hook records spawns
 * while r22Rec is set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Ragn's stall: model, animations, camp props, hover and store window from the counter, then the walk away.</summary>
        private static IEnumerator RagnLookStep(Player p)
        {
            // ErrStart and the reset of acBad open a fresh tally. Every exit path (both early
            // breaks and the normal end) writes the same summary line, which reads acBad and calls
            // ErrStop.
            ErrStart();
            acBad = 0;
            Clear(p);
            // God mode keeps the player alive through the arena move and the long filmed walks.
            p.SetGodMode(true);
            yield return ToArena(p);
            NoMobs(p.transform.position);
            RagnClean(p.transform.position);
            yield return W(0.5f);
            yield return NpcCleanSpot(p, "ragnlook", 60f, 7f, 12f);
            // Mobs are cleared again at the player's current position, after the clean-spot step
            // has run.
            NoMobs(p.transform.position);
            EnvMan em = EnvMan.instance;
            // The current debug time-of-day settings are saved so the finally block can restore
            // them. The fallback values only matter when em is null, and in that case restoring is
            // skipped as well.
            bool todWas = em != null && em.m_debugTimeOfDay;
            float timeWas = em != null ? em.m_debugTime : 0.5f;
            if (em != null)
            {
                // Time of day is locked to one value and the Clear environment is forced, so every
                // screenshot gets the same lighting.
                em.m_debugTimeOfDay = true;
                em.m_debugTime = 0.5f;
                em.SetForceEnvironment("Clear");
            }
            Hud hud = Hud.instance;
            // The HUD is hidden for clean shots and only switched on for the hover and window
            // frames. The earlier user choice is restored in finally.
            bool hudWas = hud != null && hud.m_userHidden;
            if (hud != null)
            {
                hud.m_userHidden = true;
            }
            // RuneReveal.Muted is set for the whole run and cleared in the finally block.
            RuneReveal.Muted = true;
            GameCamera cam = GameCamera.instance;
            // ragn is declared outside the try so that the finally block can destroy it. In an
            // iterator, that block also runs on yield break or when the coroutine is disposed.
            RagnStall ragn = null;
            try
            {
                Vector3 fwd = Fw(p);
                Vector3 home = p.transform.position;
                // The stall goes 8 m ahead of the player. Its height snaps to solid ground when a
                // hit is found, and otherwise keeps the player's y.
                Vector3 spot = p.transform.position + fwd * 8f;
                if (ZoneSystem.instance.GetSolidHeight(spot, out float ground, 1000))
                {
                    spot.y = ground;
                }
                // The yaw of LookRotation(-fwd) turns the stall back toward the player.
                ragn = RagnStall.SpawnAt(spot, Quaternion.LookRotation(-fwd).eulerAngles.y);
                Ac(ragn != null, "Ragn's stall placed");
                // If nothing spawned, the run logs its summary and stops. The finally block still
                // restores the environment.
                if (ragn == null)
                {
                    Line("  ragnlook: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
                    yield break;
                }
                Trader t = ragn.Trader;
                // The trader's real ranges are saved here. They are narrowed for the seated checks
                // and restored before the walk-in, so the stand and greet behaviour is tested with
                // the normal values.
                float stand0 = t.m_standRange;
                float greet0 = t.m_greetRange;
                float bye0 = t.m_byeRange;
                t.m_standRange = ArenaFlat;
                t.m_greetRange = 0.8f;
                t.m_byeRange = 1f;
                NoMobs(spot);
                RagnCam.Who = p;
                RagnCam.Ragn = ragn.transform;
                NpcRig rig = RagnModel.Rig(ragn.gameObject);
                // This passes only when RagnModel reports it is dressed and a rig was found on the
                // stall object.
                Ac(RagnModel.Dressed && rig != null, $"own model on Ragn (bundle prefab, Humanoid avatar): dressed {RagnModel.Dressed}, rig {rig != null}");
                Line($"  trader ranges: stand {stand0}, greet {greet0}, bye {bye0}; dialog height {t.m_dialogHeight}; ClassTrees.DevBuild {false} (showcase camera)");
                Animator an = ragn.GetComponentInChildren<Animator>();
                Ac(an != null && an.isHuman && an.avatar != null && an.runtimeAnimatorController != null,
                    $"animator: human {an?.isHuman}, avatar {an?.avatar?.name}, controller {an?.runtimeAnimatorController?.name}, root motion {an?.applyRootMotion}, culling {an?.cullingMode}");
                int animators = ragn.GetComponentsInChildren<Animator>().Length;
                // Exactly one Animator must exist anywhere under the stall.
                Ac(animators == 1, $"one animator under Ragn ({animators}) - Haldor's body is gone");
                CapsuleCollider capsule = ragn.GetComponent<CapsuleCollider>();
                // The interact-mask test shifts the mask right by the collider's layer and reads
                // the low bit. For example, layer 9 counts only when bit 9 of m_interactMask is
                // set.
                string colliderInfo = capsule != null
                    ? $"capsule h {capsule.height:0.00} r {capsule.radius:0.00} centre {capsule.center.y:0.00}, layer {LayerMask.LayerToName(capsule.gameObject.layer)}, in the interact mask {((p.m_interactMask >> capsule.gameObject.layer) & 1) == 1}"
                    : AgNone;
                Line($"  collider: {colliderInfo}; parts {ragn.transform.childCount}");
                SkinnedMeshRenderer smr = rig != null ? rig.GetComponentInChildren<SkinnedMeshRenderer>() : null;
                Line("  material: " + RagnModel.MaterialInfo(smr != null ? smr.sharedMaterial : null));
                // Counts the cloth components under the stall for which IsOn holds. Any count
                // above zero fails.
                int simulated = RagnStall.Cloths(ragn.gameObject).Count(RagnStall.IsOn);
                Ac(simulated == 0, $"the awning's cloth is not simulated ({simulated} simulated)");
                // The 2.5 s wait lets the animator settle before Stand is read with nobody close.
                yield return W(2.5f);
                Ac(an != null && !an.GetBool("Stand"), "nobody near: Stand=false");
                // These height arrays are reused across shots: over for the front and angled ones,
                // far for side and back, and the body arrays only for the front pair of each pose.
                float[] far = new float[] { 3.8450704f, 3.2535212f, 4.4366198f, 2.6619718f };
                float[] over = new float[] { 5.028169f, 4.4366198f, 5.619718f };
                float[] sitBody = new float[] { 1.1091549f, RagnK };
                float[] standBody = new float[] { 1.3309859f, 1.774648f };
                // Five seated shots, each named by its viewing angle in degrees, with its own
                // distance and values.
                yield return RagnLookShot(p, ragn, "sit-front", 0f, 2.5880282f, over, 1.0352112f, sitBody);
                yield return RagnLookShot(p, ragn, "sit-a35", 35f, 2.5140846f, over, 1.0352112f, sitBody);
                yield return RagnLookShot(p, ragn, "sit-side", 90f, 1.5528169f, far, 0.887324f, null);
                yield return RagnLookShot(p, ragn, "sit-back", 180f, 1.5528169f, far, 0.887324f, null);
                yield return RagnLookShot(p, ragn, "sit-face", 10f, RagnK, new float[] { 1.4049295f, 1.6267606f }, 1.4492958f, null);
                int parts = ragn.transform.childCount;
                int props = 0;
                // Location props are the direct children whose names start with "!".
                foreach (Transform child in ragn.transform)
                {
                    if (child.name.StartsWith("!"))
                    {
                        props++;
                    }
                }
                Layout layout = Layout.Get("ragn-stall");
                int layoutParts = layout != null ? layout.Parts.Count : 0;
                // When the layout is missing, both layout counts are 0. The check then fails,
                // because it needs layoutProps above zero.
                int layoutProps = layout != null ? layout.Parts.Count(x => x.Prefab.StartsWith("!")) : 0;
                Ac(props == layoutProps && layoutProps > 0, $"camp: {parts} parts under Ragn (layout {layoutParts}), location props {props} of {layoutProps} (Hildir's and Haldor's camps)");
                int sparkles = 0;
                List<string> sparkleNames = new List<string>();
                // Any child holding a Light (searched including inactive objects) is skipped
                // entirely. Only particle systems on active objects are looked at, and a system
                // counts as drawing when its renderer is not disabled and it emits or still has
                // live particles.
                foreach (Transform child in ragn.transform)
                {
                    if (child.GetComponentInChildren<Light>(true) != null)
                    {
                        continue;
                    }
                    foreach (ParticleSystem ps in child.GetComponentsInChildren<ParticleSystem>(false))
                    {
                        ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                        if (psr != null && !psr.enabled)
                        {
                            continue;
                        }
                        if (ps.emission.enabled || ps.particleCount > 0)
                        {
                            sparkles++;
                            sparkleNames.Add(child.name + "/" + ps.name);
                        }
                    }
                }
                Ac(sparkles == 0, $"no item sparkles on the goods ({sparkles} drawing particle systems without a light" + (sparkleNames.Count > 0 ? ": " + string.Join(AgComma, sparkleNames) : "") + ")");
                // Five wide shots of the whole camp, named by viewpoint.
                yield return RagnWide(p, ragn, "front34", new Vector3(5.2f, 2.6f, 7.2f), new Vector3(-0.2f, 1f, 0f));
                yield return RagnWide(p, ragn, "left34", new Vector3(-6.2f, 2.3f, 6f), new Vector3(0f, 1f, -0.3f));
                yield return RagnWide(p, ragn, "side", new Vector3(8.5f, 1.8f, 0.4f), new Vector3(0f, 1.1f, 0f));
                yield return RagnWide(p, ragn, "back34", new Vector3(5.5f, 3.2f, -6.5f), new Vector3(0f, ArenaFlat, -1f));
                yield return RagnWide(p, ragn, "high", new Vector3(0.5f, 9f, 6.5f), new Vector3(0f, 0f, -0.5f));
                // Without a rig, default bounds sit at the origin, so the logged top becomes minus
                // the stall's y.
                Bounds sitting = rig != null ? rig.WorldBounds() : default(Bounds);
                Line($"  sitting: top {sitting.max.y - ragn.transform.position.y:0.00} m");
                // The original ranges return before the walk, so the real trader logic decides
                // when he stands and greets.
                t.m_standRange = stand0;
                t.m_greetRange = greet0;
                t.m_byeRange = bye0;
                RagnCam.On = true;
                RagnCam.Shoulder = false;
                // The camera is fixed in front of the stall and scaled by RagnK so the stand-up is
                // framed from the front.
                RagnCam.At = ragn.transform.position + ragn.transform.forward * 2.6f * RagnK + Vector3.up * 1.15f * RagnK;
                RagnCam.Look = ragn.transform.position + Vector3.up * 0.7f * RagnK;
                yield return RagnWalk(p, ragn, 15.5f, 15.5f, 0f, 0.12f);
                yield return RagnFilm(ragn, "standup", 8, 0.3f);
                yield return W(1f);
                RagnCam.Shoulder = true;
                // Greet range is widened to 4 just for the approach so the greeting fires during
                // the walk. It is reset right after filming.
                t.m_greetRange = 4f;
                yield return RagnWalk(p, ragn, 14f, 3.3f, 0f, 0.2f);
                yield return RagnFilm(ragn, "greet", 10, 0.25f);
                t.m_greetRange = greet0;
                // Stand must be true and the rig's state history must contain a greeting entry
                // after the approach.
                Ac(an != null && an.GetBool("Stand"), "player near: Stand=true");
                Ac(rig != null && rig.States.Any(s => s.StartsWith("HaldorGreet")), "greeted (HaldorGreet played)");
                yield return W(2f);
                yield return RagnLookShot(p, ragn, "stand-front", 0f, 2.7359157f, over, 1.2570423f, standBody);
                yield return RagnLookShot(p, ragn, "stand-a35", 35f, 2.6619718f, over, 1.2570423f, standBody);
                yield return RagnLookShot(p, ragn, "stand-side", 90f, 1.9225352f, far, 1.1091549f, null);
                yield return RagnLookShot(p, ragn, "stand-back", 180f, 1.9225352f, far, 1.1091549f, null);
                yield return RagnLookShot(p, ragn, "stand-face", 8f, 1.774648f, new float[] { 1.4049295f, 1.6267606f }, 1.7302816f, null);
                Bounds standing = rig != null ? rig.WorldBounds() : default(Bounds);
                // Heights are measured from the stall root. Top must fall between 1.85 and 2.35 m,
                // and the lowest point between -0.15 and 0.09 m.
                float top = standing.max.y - ragn.transform.position.y;
                float lowest = standing.min.y - ragn.transform.position.y;
                Ac(top > 1.85f && top < 2.35f, $"standing height {top:0.00} m (owner 03.11: ~2.0-2.1, a little taller than the player)");
                Ac(lowest > -0.15f && lowest < 0.09f, $"feet on the ground: lowest point {lowest:0.00} m");
                Shader shader = smr != null && smr.sharedMaterial != null ? smr.sharedMaterial.shader : null;
                Ac(shader != null && shader.isSupported && shader.name != "Hidden/InternalErrorShader",
                    $"shader {shader?.name} supported {shader?.isSupported}, texture {smr?.sharedMaterial?.mainTexture?.name} {smr?.sharedMaterial?.mainTexture?.width}");
                Material mat = smr != null ? smr.sharedMaterial : null;
                bool noMetal = false;
                // noMetal stays false unless a material exists and its metallic map property is
                // either absent or holds a texture named PoV_Black. Then _Metallic must be absent
                // or exactly 0. A material that has the property with no texture set fails.
                if (mat != null && (!mat.HasProperty("_MetallicGlossMap") || (mat.GetTexture("_MetallicGlossMap") != null && mat.GetTexture("_MetallicGlossMap").name == "PoV_Black")))
                {
                    noMetal = !mat.HasProperty("_Metallic") || mat.GetFloat("_Metallic") == 0f;
                }
                Ac(noMetal, "no metal on his body: black metal mask, metallic 0 (an empty mask reads white - the body went metal and dark)");
                Vector3 counter = ragn.Counter;
                // The counter point is snapped to the ground, and the player is placed 0.1 m above
                // it.
                if (ZoneSystem.instance.GetSolidHeight(counter, out float counterGround, 1000))
                {
                    counter.y = counterGround;
                }
                Move(p, counter + Vector3.up * 0.1f);
                // Sleeping the rigidbody stops the player from drifting off the counter before the
                // hover test.
                p.m_body?.Sleep();
                Vector3 toRagn = ragn.transform.position - counter;
                // The look direction is flattened to the horizontal plane before normalizing, so
                // the player does not pitch toward Ragn's root.
                toRagn.y = 0f;
                p.SetLookDir(toRagn.normalized, 0f);
                Vector3 dir = toRagn.normalized;
                // In Unity's left-handed frame, Cross(up, dir) is the horizontal vector to the
                // right of dir. For dir = forward it gives (1, 0, 0).
                Vector3 right = Vector3.Cross(Vector3.up, dir);
                RagnCam.Shoulder = false;
                RagnCam.On = true;
                // The over-the-shoulder view sits 1.9 m behind the counter, 0.6 m to the right and
                // 2.1 m up, aimed at Ragn's chest.
                RagnCam.At = counter - dir * 1.9f + right * 0.6f + Vector3.up * 2.1f;
                RagnCam.Look = ragn.transform.position + Vector3.up * 0.85f * RagnK;
                yield return W(0.8f);
                GameCamera nc = GameCamera.instance;
                Vector3 camPos = nc.transform.position;
                Vector3 camFwd = nc.transform.forward;
                // Only diagnostics: up to six nearest interactable hits along the camera's forward
                // within 50 m, listed by distance.
                IEnumerable<string> rayHits = Physics.RaycastAll(camPos, camFwd, 50f, p.m_interactMask)
                    .OrderBy(x => x.distance)
                    .Take(6)
                    .Select(x => $"{x.collider.transform.root.name}/{x.collider.name} ({LayerMask.LayerToName(x.collider.gameObject.layer)}) {x.distance:0.0} m");
                Line($"  hover ray from the camera ({camPos.y - counter.y:0.00} m up, {Vector3.Distance(camPos, ragn.transform.position):0.0} m from him): " + string.Join(" | ", rayHits));
                // If the player has no eye transform, the ray starts 1.6 m above the counter.
                List<string> blockers = RagnBlockers(ragn, p.m_eye != null ? p.m_eye.position : counter + Vector3.up * 1.6f, new float[] { 1.3309859f, 1.7007042f });
                Ac(blockers.Count == 0, "nothing of the stall between the buyer's eye and Ragn's chest and head" + (blockers.Count > 0 ? ": " + string.Join(AgComma, blockers.Distinct()) : ""));
                GameObject hov = p.GetHoverObject();
                Ac(hov != null && hov.GetComponentInParent<RagnStall>() == ragn, "hover finds Ragn from the counter (aim over the shoulder at his chest): " + (hov != null ? hov.transform.root.name + "/" + hov.name : "nothing"));
                string hoverText = t.GetHoverText();
                Ac(hoverText.Contains(RagnStall.Name), "hover text: " + hoverText.Replace("\n", " | "));
                // The HUD is shown only for the hover screenshot so the hover text is visible,
                // then hidden again.
                if (hud != null)
                {
                    hud.m_userHidden = false;
                }
                yield return Shot("ragnlook-hover", 0.4f);
                if (hud != null)
                {
                    hud.m_userHidden = true;
                }
                if (hov != null && hov.GetComponentInParent<RagnStall>() == ragn)
                {
                    // Use is pressed by invoking Player.Interact through reflection on the hovered
                    // object. If the method is not found, nothing happens and the store check
                    // below fails.
                    AccessTools.Method(typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })?.Invoke(p, new object[] { hov, false, false });
                }
                else
                {
                    // When hover did not find Ragn, Use is not attempted and the run records a
                    // failure instead.
                    Ac(false, "Use skipped: the hovered object is not Ragn (" + (hov != null ? hov.transform.root.name + "/" + hov.name : "nothing") + ")");
                }
                yield return W(0.6f);
                Ac(StoreGui.IsVisible(), $"Use on the hovered Ragn opens his window (visible {StoreGui.IsVisible()})");
                // Use can change the scene. If the stall or the local player is gone, the run logs
                // and stops, and the finally block cleans up.
                if (ragn == null || Player.m_localPlayer != p)
                {
                    Ac(false, "Ragn or the player is gone after Use - the run stops here");
                    Line("  ragnlook: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
                    yield break;
                }
                if (hud != null)
                {
                    hud.m_userHidden = false;
                }
                yield return RagnFilm(ragn, "window-talk", 6, 0.3f);
                // The store window is closed before the talk and purchase gestures so it does not
                // cover them.
                StoreGui.instance.Hide();
                yield return W(0.5f);
                if (hud != null)
                {
                    hud.m_userHidden = true;
                }
                // RandomTalk is invoked by reflection to trigger a small-talk reaction on demand.
                AccessTools.Method(typeof(Trader), "RandomTalk")?.Invoke(t, null);
                yield return RagnFilm(ragn, "talk", 8, 0.3f);
                Ac(rig != null && rig.States.Any(s => s.StartsWith("HaldorSmallTalk")), "talk gesture (HaldorSmallTalk played)");
                // OnBought(null) triggers the purchase reaction without any real purchase.
                t.OnBought(null);
                yield return RagnFilm(ragn, "buy", 8, 0.3f);
                Ac(rig != null && rig.States.Any(s => s.StartsWith("HaldorTrade")), "purchase gesture (HaldorTrade played)");
                yield return W(1.5f);
                RagnCam.Shoulder = false;
                // The camera is yawed 30 degrees off Ragn's forward for the goodbye and the
                // walk-off.
                RagnCam.At = ragn.transform.position + Quaternion.Euler(0f, -30f, 0f) * ragn.transform.forward * 3.2f * RagnK + Vector3.up * 1.7f * RagnK;
                RagnCam.Look = ragn.transform.position + Vector3.up * 0.85f * RagnK;
                // The walk back out runs in two legs: the first films the goodbye, and the second
                // takes the player further away so he sits down.
                yield return RagnWalk(p, ragn, 3.3f, 15.5f, 0f, 0.15f);
                yield return RagnFilm(ragn, "goodbye", 6, 0.25f);
                yield return RagnWalk(p, ragn, 15.5f, 19f, 0f, 0.12f);
                RagnCam.Shoulder = false;
                RagnCam.At = ragn.transform.position + Quaternion.Euler(0f, 30f, 0f) * ragn.transform.forward * 2.6f * RagnK + Vector3.up * 1.15f * RagnK;
                RagnCam.Look = ragn.transform.position + Vector3.up * 0.6f * RagnK;
                yield return RagnFilm(ragn, "sitdown", 10, 0.35f);
                yield return W(2f);
                // With the player gone, Stand must be false again and the rig's history must
                // contain a sit-down entry.
                Ac(an != null && !an.GetBool("Stand"), "player gone: Stand=false");
                Ac(rig != null && rig.States.Any(s => s.StartsWith("HaldorSitDown")), "sat down again (HaldorSitDown played)");
                Line("  states: " + (rig != null ? string.Join(" > ", rig.States) : "-"));
                Line("  final: " + RagnState(ragn));
                // The player is returned to the spot where the checks began.
                Move(p, home);
            }
            finally
            {
                // Clearing the RagnCam fields hands the camera back before the stall is destroyed.
                RagnCam.On = false;
                RagnCam.Who = null;
                RagnCam.Ragn = null;
                if (ragn != null)
                {
                    ZNetScene.instance.Destroy(ragn.gameObject);
                }
                if (em != null)
                {
                    em.m_debugTimeOfDay = todWas;
                    em.m_debugTime = timeWas;
                    em.SetForceEnvironment("");
                }
                if (hud != null)
                {
                    hud.m_userHidden = hudWas;
                }
                RuneReveal.Muted = false;
                if (cam != null)
                {
                    // The camera distance is set to 4 rather than to a saved value.
                    cam.m_distance = 4f;
                }
            }
            Line("  ragnlook: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>The queued reload at the head of the action queue, if any.</summary>
        private static Player.MinorActionData RlHead(Player p)
        {
            // Returns null both when the queue is empty and when its first entry is not a reload.
            if (p.m_actionQueue.Count <= 0 || p.m_actionQueue[0].m_type != Player.MinorActionData.ActionType.Reload)
            {
                return null;
            }
            return p.m_actionQueue[0];
        }

        /// <summary>What keeps the player busy right now.</summary>
        private static string RlBusy(Player p)
        {
            // Each active state adds a label, and every queued action adds its type with elapsed
            // and total time. An empty list gives "idle".
            List<string> busy = new List<string>();
            if (p.InMinorAction())
            {
                busy.Add("minor action (animator layer 1)");
            }
            if (p.InAttack())
            {
                busy.Add("attack animation");
            }
            if (p.InPlaceMode())
            {
                busy.Add("build mode");
            }
            if (p.InDodge())
            {
                busy.Add("dodge");
            }
            foreach (Player.MinorActionData action in p.m_actionQueue)
            {
                busy.Add("queued " + action.m_type + " " + action.m_time.ToString("0.00") + "/" + action.m_duration.ToString("0.00"));
            }
            return busy.Count != 0 ? string.Join(AgComma, busy) : "idle";
        }

        private static void R22Setup(Projectile __instance)
        {
            // Records nothing unless recording is on and a projectile was passed.
            if (!r22Rec || __instance == null)
            {
                return;
            }
            // Both lists grow together, so the same index pairs a spawn position with its kind:
            // whether the local player owns it, whether ProjMods marks it a continuation, and the
            // weapon name, or "-" when there is none.
            r22Born.Add((__instance, __instance.transform.position));
            r22Kind.Add((__instance.m_owner == Player.m_localPlayer, ProjMods.IsContinuation(__instance), __instance.m_weapon?.m_shared?.m_name ?? "-"));
        }
    }
}
