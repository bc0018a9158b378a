/*
 * Runs in-game self-test coroutines and checks that spawn or find an NPC, verify its body, film it
 * from set angles, walk the player up to trigger a greeting, hover and Use it, then walk away.
 * They also check refused-oil messages for several weapons and the biome growth config entries.
 * Each step clears acBad and calls ErrStart at the start, then ends by logging acBad and ErrStop.
 * Finally blocks remove the spawned objects, unpause the director and restore the player data and
 * config values that a step changed. The static RagnCam fields (Who, Ragn, At, Look, Shoulder, On)
 * steer the camera between shots and are reassigned before each phase.
 */
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Inspects the NPC's rig. It needs a human Animator with a controller, a height near
        /// spec.Height, forward facing, feet at ground level and a supported, non-metallic body
        /// material. The first check's message uses null-conditionals, so it still formats when the
        /// rig or Animator is missing.
        /// </summary>
        private static void NpcBodyChecks(Transform npc, Encounters.NpcBody.Spec spec)
        {
            var rig = npc.GetComponentInChildren<Encounters.NpcRig>();
            var anim = rig != null ? rig.GetComponent<Animator>() : null;
            Ac(rig != null && anim != null && anim.isHuman && anim.runtimeAnimatorController != null,
                string.Format("own body ({0}): human {1}, avatar {2}, controller {3} (from {4}), scale {5:0.00}",
                    spec.Dir, anim?.isHuman, anim?.avatar?.name, anim?.runtimeAnimatorController?.name, spec.Source, spec.Scale));
            // The remaining checks read the rig's bounds, state and material, so without a rig
            // they are skipped.
            if (rig == null)
                return;
            var b = rig.WorldBounds();
            var h = b.size.y;
            // feet is the lowest bounds point relative to the NPC root. With min.y 10.05 and
            // position.y 10.00 it is 0.05, which lies inside the (-0.15, 0.1) window checked
            // below.
            var feet = b.min.y - npc.position.y;
            var state = rig.Current();
            // the reading pose (Map Idle) may stand up to 0.25 m below the target height
            Ac(Mathf.Abs(h - spec.Height) < 0.15f || (state.StartsWith("Map Idle") && h > spec.Height - 0.25f && h <= spec.Height + 0.15f),
                string.Format("height {0:0.00} m in {1} (target {2} standing)", h, state, spec.Height));
            // Passes whenever FacingDot exceeds 0.5; the message also logs the Turned value.
            Ac(rig.FacingDot > 0.5f || rig.FacingDot > 1.5f, string.Format("the body faces the way its NPC faces (dot {0:0.00}, turned {1})", rig.FacingDot, rig.Turned));
            Ac(feet > -0.15f && feet < 0.1f, string.Format("feet on the ground: lowest point {0:0.00} m", feet));
            var smr = rig.GetComponentInChildren<SkinnedMeshRenderer>();
            var mat = smr != null ? smr.sharedMaterial : null;
            SelfTest.Line("  material: " + Encounters.RagnModel.MaterialInfo(mat));
            Ac(mat != null && mat.shader != null && mat.shader.isSupported, "shader " + (mat?.shader?.name) + " supported " + (mat?.shader?.isSupported) + ", texture " + (mat?.mainTexture?.name) + " " + (mat?.mainTexture?.width));
            // Passes when the material lacks _MetallicGlossMap or its texture is named PoV_Black,
            // and lacks _Metallic or has it at exactly 0.
            Ac(mat != null && (!mat.HasProperty("_MetallicGlossMap") || mat.GetTexture("_MetallicGlossMap")?.name == "PoV_Black") && (!mat.HasProperty("_Metallic") || mat.GetFloat("_Metallic") == 0f), "no metal on the body (black mask, metallic 0)");
        }

        /// <summary>Hover on the NPC; logs what the hover ray hits and checks that the NPC is hovered.</summary>
        private static void NpcHover(Player p, Transform npc, string what)
        {
            var hovered = p.GetHoverObject();
            var cam = GameCamera.instance;
            // Casts every hit along the camera's forward ray up to 50 m on the player's interact
            // mask and keeps the five nearest for the log line.
            var hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 50f, p.m_interactMask)
                .OrderBy(x => x.distance).Take(5).Select(x => string.Format("{0}/{1} {2:0.0} m",
                    (x.collider.transform.root).name, x.collider.name, x.distance));
            Line("  hover ray: " + string.Join(" | ", hits));
            // Passes when the hover object is the NPC itself or any child of it.
            Ac(hovered != null && (hovered.transform.IsChildOf(npc) || hovered == npc.gameObject),
                "hover finds " + what + ": " + (hovered != null ? (hovered.transform.root).name + "/" + hovered.name : "nothing"));
        }

        private static IEnumerator WandLookStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            NoMobs(p.transform.position);
            RagnClean(p.transform.position);
            // Destroys through their ZDO any wanderer within 80 m that has a view, so the lookup
            // below can only find the one created here. ToArray copies All first, so the loop does
            // not walk the live collection while destroying.
            foreach (var w in Encounters.Wanderer.All.ToArray())
                if (w != null && Vector3.Distance(w.transform.position, p.transform.position) < 80f && w.View != null)
                    Encounters.EncounterWorld.Destroy(w.View.GetZDO());
            yield return NpcCleanSpot(p, "wandlook", 60f, 2f, 9f);
            NoMobs(p.transform.position);
            // Stays paused for the whole step; the finally block sets it back to false.
            Encounters.WandererDirector.Paused = true;
            var show = new Showcase(true);
            ZDO zdo = null;
            try
            {
                var fwd3 = Fw(p);
                var home = p.transform.position;
                var pos = p.transform.position + fwd3 * 8f;
                if (ZoneSystem.instance.GetSolidHeight(pos, out var gy))
                    pos.y = gy;
                // Spawns 8 m ahead of the player, dropped onto solid ground when a height is
                // found. It is turned by LookRotation(-fwd3) so it faces back toward the player.
                zdo = Encounters.EncounterWorld.Create("PoV_Wanderer", pos, Quaternion.LookRotation(-fwd3).eulerAngles.y);
                Encounters.Wanderer wn = null;
                // Polls up to 6 s in 0.25 s steps, 24 tries, for the wanderer whose view holds
                // this exact ZDO; the cast to object makes it a reference comparison.
                for (var t = 0f; t < 6f && wn == null; t += 0.25f)
                {
                    wn = Encounters.Wanderer.All.FirstOrDefault(x => x != null && x.View != null && x.View.IsValid() && x.View.GetZDO() == (object)zdo);
                    yield return W(0.25f);
                }
                Ac(wn != null, "the wanderer stands at the arena");
                // Leaving here still runs the finally block, which destroys the created ZDO.
                if (wn == null)
                    yield break;
                yield return W(1.5f);
                var npc = wn.transform;
                var rig = npc.GetComponentInChildren<Encounters.NpcRig>();
                npc.GetComponentInChildren<Encounters.NpcActor>();
                RagnCam.Who = p;
                RagnCam.Ragn = npc;
                NpcBodyChecks(npc, Encounters.NpcBody.Sagas);
                var coll = wn.GetComponent<CapsuleCollider>();
                Line("  collider: " + (coll != null ? string.Format("capsule h {0:0.00} r {1:0.00}", coll.height, coll.radius) : "none"));
                // Shots are aimed from the rig's parent transform when a rig exists, otherwise
                // from the NPC root.
                var face = rig != null ? rig.transform.parent : npc;
                yield return W(1f);
                var far = new[] { 2.8f, 2.4f, 3.3f };
                var body = new[] { 0.9f, 1.5f };
                yield return NpcShot(p, npc, face, "wandlook-front", 0f, 1.55f, far, 1f, 16f, body);
                yield return NpcShot(p, npc, face, "wandlook-a35", 35f, 1.55f, far, 1f, 16f, body);
                yield return NpcShot(p, npc, face, "wandlook-side", 90f, 1.5f, far, 1f, 16f, body);
                yield return NpcShot(p, npc, face, "wandlook-back", 180f, 1.6f, far, 1f, 16f, body);
                yield return NpcShot(p, npc, face, "wandlook-face", 8f, 1.75f, new[] { 1.1f, 1.3f }, 1.72f, 16f, new[] { 1.7f });
                // Flattened, normalized facing direction; both walks and the last camera placement
                // are built along it.
                var dir = face.forward;
                dir.y = 0;
                dir.Normalize();
                RagnCam.Shoulder = true;
                RagnCam.On = true;
                yield return NpcWalk(p, npc, dir, 14f, 2.6f, 0.2f);
                yield return NpcFilm(npc, "wandlook-greet", 10, 0.25f);
                Ac(rig != null && rig.States.Any(s => s.StartsWith("HaldorGreet")), "greeted (HaldorGreet played)");
                Ac(rig != null && rig.GetComponent<Animator>().GetBool("Stand"), "always standing (Stand=true, no seat on the road)");
                // Puts the camera 1.9 m behind the player on the side away from the NPC, 0.6 m to
                // the right and 2 m up, looking at the NPC.
                var to = npc.position - p.transform.position;
                to.y = 0;
                to.Normalize();
                var right = Vector3.Cross(Vector3.up, to);
                RagnCam.Shoulder = false;
                RagnCam.At = p.transform.position - to * 1.9f + right * 0.6f + Vector3.up * 2f;
                RagnCam.Look = npc.position + Vector3.up * ArenaFlat;
                yield return W(0.8f);
                NpcHover(p, npc, "the wanderer");
                show.Hud(true);
                yield return Shot("wandlook-hover", 0.3f);
                show.Hud(false);
                var hovered = p.GetHoverObject();
                // Use is sent only when the hover target is the wanderer. Interact is looked up by
                // reflection with a (GameObject, bool, bool) signature; if no such method is
                // found, the ?. skips the call without a failure.
                if (hovered == null || (hovered != npc.gameObject && !hovered.transform.IsChildOf(npc)))
                    Ac(false, "Use skipped: the hovered object is not the wanderer (" + (hovered != null ? (hovered.transform.root).name : "nothing") + ")");
                else
                    AccessTools.Method(typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })
                        ?.Invoke(p, new object[] { hovered, false, false });
                RagnCam.Shoulder = true;
                yield return NpcFilm(npc, "wandlook-talk", 8, 0.3f);
                Ac(rig != null && rig.States.Any(s => s.StartsWith("HaldorSmallTalk")), "Use: a talking gesture (HaldorSmallTalk played)");
                // The window is closed before the walk-away, so the farewell is filmed without it
                // open.
                Encounters.HallMaps.HallMapShopWindow.Close();
                RagnCam.Shoulder = false;
                // Camera swung 25 degrees off the NPC's facing, 3.2 m out and 1.7 m up.
                RagnCam.At = npc.position + (Quaternion.Euler(0f, -25f, 0f) * dir * 3.2f) + Vector3.up * 1.7f;
                RagnCam.Look = npc.position + Vector3.up * 1.1f;
                yield return NpcWalk(p, npc, dir, 3f, 13f, 0.15f);
                yield return NpcFilm(npc, "wandlook-bye", 8, 0.3f);
                Line("  states: " + (rig != null ? string.Join(" > ", rig.States) : "-"));
                // Returns the player to where the step began.
                Move(p, home);
            }
            finally
            {
                show.Done();
                if (zdo != null)
                    Encounters.EncounterWorld.Destroy(zdo);
                Encounters.WandererDirector.Paused = false;
                Line("  wandlook: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
            }
        }

        /// <summary>The keeper test: in a fresh hall the Oath Keeper reads while nobody is near, greets when someone
        /// comes close, makes a talking gesture on Use and goes back to his book once the player steps away.</summary>
        private static IEnumerator KeeperLookStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            HTests(true);
            // A null saved value means the key was absent, so the finally block removes the key
            // instead of writing it back.
            string marksWas = p.m_customData.TryGetValue("pt.halls.marks", out var pm) ? pm : null;
            string appliedWas = p.m_customData.TryGetValue("pt.halls.applied", out var pa) ? pa : null;
            SelfTest.Showcase show = new Showcase(false);
            Encounters.Halls.HallsGate gate = null;
            try
            {
                yield return NpcCleanSpot(p, "keeperlook", 60f, 6f, 10f);
                gate = HGate(p, 80);
                yield return W(1f);
                yield return HEnter(p, gate, false);
                // Re-reads the local player after entering the hall; the finally block likewise
                // uses Player.m_localPlayer rather than p.
                p = Player.m_localPlayer;
                var run = Encounters.Halls.HallsRun.Mine;
                Ac(run != null, "in the Halls of Oaths, first hall");
                if (run == null)
                    yield break;
                // Only a keeper flagged StartHall counts, that is, the first hall's keeper.
                var keeper = HProps(run, Encounters.Halls.PropKind.Keeper).FirstOrDefault(k => k.StartHall);
                Ac(keeper != null, "the Oath Keeper stands in the first hall");
                if (keeper == null)
                    yield break;
                var npc = keeper.transform;
                var rig = npc.GetComponentInChildren<Encounters.NpcRig>();
                var actor = npc.GetComponentInChildren<Encounters.NpcActor>();
                // Exactly one Animator may exist under the keeper, and the prop's Body must carry
                // the rig.
                Ac(keeper.Body != null && keeper.Body.GetComponentInChildren<Encounters.NpcRig>() != null && npc.GetComponentsInChildren<Animator>().Length == 1,
                    "Haldor's copy is gone, our body is the prop's Body (" + npc.GetComponentsInChildren<Animator>().Length + " animator(s))");
                RagnCam.Who = p;
                RagnCam.Ragn = npc;
                yield return W(1.5f);
                NpcBodyChecks(npc, Encounters.NpcBody.Oaths);
                var coll = npc.GetComponent<BoxCollider>();
                Line("  collider: " + (coll != null ? "box " + coll.size + " centre " + coll.center.y.ToString("0.00") : "none"));
                // Keeps the current ranges (or 12, 6 and 10 when there is no actor) and shrinks
                // them below a metre. The read shots and the Map Idle check then run with these
                // small ranges; the originals are written back before the walk-in.
                float stR0 = actor != null ? actor.StandRange : 12f;
                float grR0 = actor != null ? actor.GreetRange : 6f;
                float byR0 = actor != null ? actor.ByeRange : 10f;
                if (actor != null)
                {
                    actor.StandRange = 1f;
                    actor.GreetRange = 0.5f;
                    actor.ByeRange = 0.8f;
                }
                yield return W(2.5f);
                var face = npc;
                var near = new[] { 3.2f, 2.8f, 3.8f, 2.4f };
                var body = new[] { 1.1f, 1.8f };
                yield return NpcShot(p, npc, face, "keeperlook-read-front", 0f, 1.9f, near, ArenaFlat, 2f, body);
                yield return NpcShot(p, npc, face, "keeperlook-read-a35", 35f, 1.9f, near, ArenaFlat, 2f, body);
                yield return NpcShot(p, npc, face, "keeperlook-read-side", 90f, 1.8f, near, ArenaFlat, 2f, body);
                yield return NpcShot(p, npc, face, "keeperlook-read-face", 10f, 2.1f, new[] { ArenaFlat, 1.4f }, 2.05f, 2f, new[] { 2.05f });
                Ac(rig != null && rig.States.Any(s => s.StartsWith("Map Idle")), "nobody near: he reads (Map Idle)");
                if (actor != null)
                {
                    actor.StandRange = stR0;
                    actor.GreetRange = grR0;
                    actor.ByeRange = byR0;
                }
                var dir = npc.forward;
                dir.y = 0;
                dir.Normalize();
                RagnCam.Shoulder = true;
                RagnCam.On = true;
                yield return NpcWalk(p, npc, dir, 11f, 2.8f, 0.2f);
                yield return NpcFilm(npc, "keeperlook-greet", 10, 0.25f);
                Ac(rig != null && rig.States.Any(s => s.StartsWith("Greet")), "greeted (Greet played)");
                yield return NpcShot(p, npc, face, "keeperlook-stand-front", 0f, 1.9f, near, ArenaFlat, 0.5f, body);
                yield return NpcShot(p, npc, face, "keeperlook-stand-face", 10f, 2.1f, new[] { ArenaFlat, 1.4f }, 2.05f, 0.5f, new[] { 2.05f });
                // Places the player 2.8 m in front of the keeper, 0.1 m up. Sleep on the body is
                // called right after the move.
                var meet = npc.position + dir * 2.8f;
                Move(p, meet + Vector3.up * 0.1f);
                p.m_body?.Sleep();
                // Right-hand vector as seen from the player facing the keeper; the camera sits 1.9
                // m further out, 0.6 m aside and 2.1 m up.
                var right = Vector3.Cross(Vector3.up, -dir);
                RagnCam.Shoulder = false;
                RagnCam.At = meet + dir * 1.9f + right * 0.6f + Vector3.up * 2.1f;
                RagnCam.Look = npc.position + Vector3.up * 1.5f;
                yield return W(0.8f);
                NpcHover(p, npc, "the Oath Keeper");
                show.Hud(true);
                yield return Shot("keeperlook-hover", 0.3f);
                // The keeper's Interact is followed by an explicit Talk on the actor when one
                // exists; the SmallTalk check comes after the filmed frames.
                keeper.Interact(p, false, false);
                actor?.Talk();
                RagnCam.Shoulder = true;
                yield return NpcFilm(npc, "keeperlook-window", 6, 0.3f);
                show.Hud(false);
                Ac(rig != null && rig.States.Any(s => s.StartsWith("SmallTalk")), "a talking gesture (SmallTalk played)");
                Encounters.Halls.HallsWindow.Close();
                yield return NpcWalk(p, npc, dir, 3f, 12f, 0.15f); // step away: he goes back to his book
                RagnCam.Shoulder = false;
                // Camera swung 25 degrees the other way from the wanderer test, 3.4 m out and 2 m
                // up.
                RagnCam.At = npc.position + (Quaternion.Euler(0f, 25f, 0f) * dir * 3.4f) + Vector3.up * 2f;
                RagnCam.Look = npc.position + Vector3.up * 1.3f;
                yield return NpcFilm(npc, "keeperlook-back-to-book", 10, 0.35f);
                Line("  states: " + (rig != null ? string.Join(" > ", rig.States) : "-"));
            }
            finally
            {
                show.Done();
                var lp = Player.m_localPlayer;
                // Leaves the run only if one is still active and a local player exists.
                if (Encounters.Halls.HallsRun.Mine != null && lp != null)
                    Encounters.Halls.HallsUse.Leave(Encounters.Halls.HallsRun.Mine, lp);
                HTests(false);
                if (lp != null)
                {
                    if (marksWas != null)
                        lp.m_customData["pt.halls.marks"] = marksWas;
                    else
                        lp.m_customData.Remove("pt.halls.marks");
                    if (appliedWas != null)
                        lp.m_customData["pt.halls.applied"] = appliedWas;
                    else
                        lp.m_customData.Remove("pt.halls.applied");
                }
                // The gate is destroyed through ZNetScene only if HGate returned one before any
                // failure.
                if (gate != null)
                    ZNetScene.instance.Destroy(gate.gameObject);
                Line("  keeperlook: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
            }
        }

        private static IEnumerator OilText1139(Player p)
        {
            ErrStart();
            Clear(p);
            // Rows receives the MasteryOils3, OilOnClubs, OilOnFists and TorchAsClub stats, each
            // passed through Off, before the checks run.
            Rows(Off(Stat.MasteryOils3), Off(Stat.OilOnClubs), Off(Stat.OilOnFists), Off(Stat.TorchAsClub));
            yield return W(0.3f);
            var lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "?";
            var english = lang == "English";
            var bad = 0;
            // Each tuple holds a label, a prefab to give and equip, and the ui.oils key its
            // refusal must use. The empty prefab for hands leaves nothing equipped after
            // UnequipAllItems.
            foreach (var (what, prefab, key) in new[]
            {
                ("staff", "StaffFireball", "staff-holds-no-oil"),
                ("club", "Club", "club-holds-no-oil"),
                ("hands", "", "hands-hold-no-oil"),
                ("torch", "Torch", "blade-haft-or-axe"),
            })
            {
                p.UnequipAllItems();
                yield return W(0.2f);
                ItemDrop.ItemData item = null;
                if (prefab != "")
                {
                    item = Give(p, prefab);
                    if (item != null)
                        p.EquipItem(item);
                }
                yield return W(0.3f);
                bool took = Oils.Takes(p.GetCurrentWeapon(), out var msg);
                // Looks for characters in U+0410..U+044F, the basic Cyrillic capital and small
                // letters.
                bool cyr = (msg ?? "").Any(c => c >= '\x0410' && c <= '\x044f');
                // own is true only when the localized text for that key exists and equals the
                // returned message character for character.
                bool own = L.TryId("ui.oils." + key, out var raw) && raw == msg;
                // A row passes when oil is refused, a message exists and it is its own key's text.
                // Cyrillic is forbidden only when the selected language is English.
                bool ok = !took && msg != null && own && (english ? !cyr : true);
                if (!ok)
                    bad++;
                Line(string.Format("  t1139 {0} ({1}): takes oil {2}, message '{3}', its own key ui.oils.{4} {5}, Cyrillic {6} (expected False, a message, True, Cyrillic only in Russian){7}",
                    what, lang, took, msg, key, own, cyr, ok ? "" : "  ! FAIL"));
                // The given item is removed so the next row starts with an empty hand.
                if (item != null)
                    p.GetInventory().RemoveItem(item);
                item = null;
            }
            Line("  t1139 oil refusal texts: " + (bad == 0 ? "OK" : bad + " bad"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Runs the biome growth and ammo checks immediately, then waits for the lobby altar
        /// coroutine. All three count into the same acBad, so the summary covers them together.
        /// </summary>
        private static IEnumerator OwnerBugs1108Step(Player p)
        {
            ErrStart();
            acBad = 0;
            OwnerBugsBiomeGrowth();
            OwnerBugsAmmoImplicit(p);
            yield return OwnerBugsLobbyAltar(p);
            Line("  ownerbugs: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// t2116: the biome health and damage growth leave the Meadows untouched. Checks the config keys, the shown names,
        /// the hints and the softened multiplier at a growth of 3.
        /// </summary>
        private static void OwnerBugsBiomeGrowth()
        {
            // Reads the ConfigurationManagerAttributes tag from an entry's description; yields
            // null when the entry or the tag is absent.
            static ConfigurationManagerAttributes? Att(BepInEx.Configuration.ConfigEntryBase? e)
                => e?.Description.Tags?.OfType<ConfigurationManagerAttributes>().FirstOrDefault();
            var healthE = EnemyDifficulty.HealthScale;
            var damageE = EnemyDifficulty.DamageScale;
            // Without both entries the check fails once and returns, since every later check reads
            // them.
            if (healthE == null || damageE == null)
            {
                Ac(false, "t2116: no health/damage scale entries");
                return;
            }
            var hp = Att(healthE);
            var dmg = Att(damageE);
            // t2116: the keys stay
            Ac(healthE.Definition.Key == "Enemy health scale" && damageE.Definition.Key == "Enemy damage scale",
                "t2116: keys kept: " + healthE.Definition.Key + " / " + damageE.Definition.Key);
            Ac(hp != null && hp.DispName == L.Id("config.biome_health_growth", "Biome health growth")
                && dmg != null && dmg.DispName == L.Id("config.biome_damage_growth", "Biome damage growth"),
                "t2116: shown as «" + hp?.DispName + "» / «" + dmg?.DispName + "»");
            var hint = healthE.Description.Description ?? "";
            var both = damageE.Description.Description ?? "";
            // The health hint must mention the Meadows and the defense multiplier, the damage hint
            // the offense multiplier. The attribute's own description must be over 40 characters.
            Ac(hint.Contains("no effect in the Meadows") && hint.Contains("Global enemy defense") && both.Contains("Global enemy offense") && (hp?.Description?.Length ?? 0) > 40,
                "t2116: the hint says the Meadows are untouched and names the flat multiplier");
            // The health growth is set to 3 only for this check and always restored in the finally
            // block, even if Soften throws.
            var was = healthE.Value;
            try
            {
                healthE.Value = 3f;
                var meadows = EnemyDifficulty.Soften(1f, true);          // Meadows: the multiplier stays 1 at any growth
                var forest = EnemyDifficulty.Soften(1.35f, true);        // a x1.35 biome: 1 + (1.35 - 1) * 3, scaled by the ladder
                // With LadderScale at 1, or null and so taken as 1, a x1.35 biome must come to 1 +
                // 0.35 * 3 = 2.05 within 0.001; at a ladder of 2 it would be 3.10.
                Ac(Mathf.Approximately(meadows, 1f) && Mathf.Abs(forest - (1 + 1.05f * (EnemyDifficulty.LadderScale?.Value ?? 1))) < 0.001f,
                    $"t2116: at 3 the Meadows stay x{meadows:0.00}, a x1.35 biome becomes x{forest:0.00} - the text is true");
            }
            finally
            {
                healthE.Value = was;
            }
        }
    }
}
