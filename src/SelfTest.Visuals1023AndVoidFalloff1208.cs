/*
 * Two coroutine steps of the self-test, each counting failed Expect checks and wrapping its work
 * in ErrStart and ErrStop. The first saves the camera, HUD, depth-of-field and time-of-day state,
 * then builds a scene in a cleared spot. It equips a socketed cape, records the wetness of a
 * spawned creature, fire and floor before and after holding the character above them, and takes
 * screenshots by day and at dusk. It then pushes a marked creature sideways and measures how far
 * its ground circle lags. Everything spawned goes into one list that is destroyed at the end, and
 * the saved state is restored. The second step compares the void chance per phantom-socket count
 * with fixed fractions, plan text, seeded rolls and displayed text.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Jotunn.Entities;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // === t1572 air_rain sigil verification (video) ================================
        // Moves the character to a flat Meadows clearing and wields a cape socketed with
        // the Mist Hive sigil. Its rain cloud must wet a greydwarf, a campfire and a
        // wooden floor, with shots by day and at dusk. Then a Reeking greydwarf's ground
        // circle must follow it while it walks.
        private static System.Collections.IEnumerator Visuals1023Step(Player p)
        {
            ErrStart();
            // Each Expect result is added here, and a total of zero at the end prints OK.
            int bad = 0;
            // Every creature and prop that TgMob and TgProp spawn is collected here, so the
            // restore loop can destroy all of them.
            var ghosts = new List<GameObject>();
            var cam = GameCamera.instance;
            var mcam = Camera.main;
            var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            // The HUD's own visibility is remembered, so the restore step puts it back as it was
            // instead of always showing it.
            bool hudWas = hud != null && hud.activeSelf;
            var envMan = EnvMan.instance;
            float fovWas = mcam != null ? mcam.fieldOfView : 65f;
            p.SetGodMode(true);
            Clear(p);
            Rows();
            // the menu background blur steals the visible window for the whole shot
            var dofWas = CameraEffects.instance != null ? Traverse.Create(CameraEffects.instance).Field("m_dof").GetValue<UnityEngine.Behaviour>() : null;
            // Whether the blur was on is kept, so the restore step leaves it as it was found.
            bool dofOn = dofWas != null && dofWas.enabled;
            if (dofWas != null) dofWas.enabled = false;
            if (envMan != null)
            {
                // pin the time of day to midday for the first takes
                envMan.m_debugTimeOfDay = true;
                // m_debugTime is private, so it is set through Traverse; 0.5 of the day cycle is
                // the midday setting, later changed to 0.8 for the dusk shot and back.
                Traverse.Create(envMan).Field("m_debugTime").SetValue(0.5f);
                // Forcing the Clear environment keeps weather rain out of the scene, so any
                // wetness measured later can only come from the cloud.
                envMan.SetForceEnvironment("Clear");
            }

            // a flat clearing in the Meadows
            Vector3? spot = TgFlatMeadow(p.transform.position);
            if (spot != null)
            {
                p.TeleportTo(spot.Value + Vector3.up * 1.5f, Quaternion.identity, true);
                float w = 0f;
                // The loop polls every 0.25 s until the teleport has finished and the zone is
                // loaded, giving up after 40 s (160 polls).
                while (w < 40f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot.Value))) { yield return W(0.25f); w += 0.25f; }
                yield return W(3f); // terrain mesh and trees finish loading
                Vector3 meadow = spot.Value;
                // The ground height is taken again after loading, and the character is set 0.1 m
                // above it.
                meadow.y = TgGround(meadow);
                Move(p, meadow + Vector3.up * 0.1f);
                Line(string.Format("  meadow at {0}, cleared {1} trees/rocks/creatures", meadow.ToString("F0"), ClearArena(meadow)));
                yield return W(1f);
            }
            else Line("  ! no flat meadow found, the scene stays where the character stands");
            // c is the character's position after the move, or where it already stood if no meadow
            // was found; all later positions are offsets from c along the fixed world axes fwd and
            // rt.
            Vector3 c = p.transform.position;
            c.y = TgGround(c);
            Vector3 fwd = Vector3.forward, rt = Vector3.right;

            // If SgSocketed returns null, nothing is wielded and the cape expectation below fails,
            // but the step still runs.
            var cape = SgSocketed(p, "CapeDeerHide", "PT_SigilMistHive", 'r');
            if (cape != null) { yield return Wield(p, cape); }
            yield return W(0.5f);

            var stats = Progress.Current?.Stats;
            var capeLine = BossSigils.LineFor("PT_SigilMistHive", BossSigils.Slot.Cape);
            Line("  cape line: " + (capeLine != null ? BossSigils.Text(capeLine, 1f, false) : AgNone));
            // The cloud must be present with a radius of 3 m, within 0.01.
            bad += Ok(cape != null && AirRain.Has(stats) && Mathf.Abs(AirRain.RadiusOf(stats) - 3f) < 0.01f,
                       string.Format("t1572 cape with the Misty Hive: rain cloud {0}, radius {1:0.00} m (expected True, 3)", AirRain.Has(stats), AirRain.RadiusOf(stats)));
            // While the character stands on the ground, Declared must be exactly zero; the
            // airborne check later expects 3.
            bad += Ok(AirRain.Declared(p) == 0f,
                       string.Format("t1572 on the ground: no cloud declared ({0:0.00})", AirRain.Declared(p)));

            // the scene stands in front of the character
            Vector3 arena = c + fwd * 7f;
            arena.y = TgGround(arena);

            // clean up any leftover pieces from previous rooms in the scene
            int swept = 0;
            // Any piece within 18 m horizontally of the arena and with a valid ZNetView is
            // removed; ownership is claimed first, so the networked destroy goes through.
            var leftover = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None);
            foreach (var pc in leftover)
            {
                if (pc == null) continue;
                var fp = TgFlat(pc.transform.position - arena);
                if (fp.magnitude > 18f) continue;
                var nv = pc.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(pc.gameObject);
                swept++;
            }
            Line(string.Format("  swept {0} leftover pieces near the spot", swept));
            yield return W(0.5f);

            // scene: a greydwarf, a fuelled campfire and a wooden floor under the cloud
            var gw = TgMob(ghosts, "Greydwarf", arena + rt * 1.1f, -fwd, RarityMods.Mod.None);
            var fire = TgProp(ghosts, arena - rt * 1.4f + fwd * ArenaBumpsMax, "fire_pit");
            var fp0 = fire != null ? fire.GetComponent<Fireplace>() : null;
            // Fuel is set to the maximum in the ZDO, so the fire burns fully, and any "burns low"
            // reading afterwards comes from wetness.
            if (fp0 != null && fp0.m_nview != null && fp0.m_nview.IsValid())
                fp0.m_nview.GetZDO().Set(ZDOVars.s_fuel, fp0.m_maxFuel);
            // a wooden floor tile as the wear'n'tear stand-in, off to one side
            var floor = TgProp(ghosts, arena + fwd * ArenaFlat - rt * 0.2f, "wood_floor");
            var wntProbe = floor != null ? floor.GetComponent<WearNTear>() : null;
            // Five seconds let the spawned objects settle before the baseline readings.
            yield return W(5f);
            // CheckWet is private, so it is called by reflection with the fuel usage rate and
            // false, and its result is cast to bool.
            var checkWet = AccessTools.Method(typeof(Fireplace), "CheckWet");
            Vector3 probe = arena + rt * 0.4f - fwd * 0.6f;
            // A ray starts 5 m above the probe point and runs 20 m down on the terrain layer only;
            // if it misses, ground is null and the ember expectation passes.
            Collider ground = Physics.Raycast(probe + Vector3.up * 5f, Vector3.down, out RaycastHit ghit, 20f, LayerMask.GetMask("terrain")) ? ghit.collider : null;
            // This baseline matters, because the creature check needs Wet to be absent now and
            // present after the cloud.
            bool wetBefore = gw != null && gw.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
            Line(string.Format("  before the cloud: creature wet {0}, fire low {1}, floor wet {2}, embers catch {3} (ground y {4:0}; embers need 30 m and up)",
                wetBefore, fp0 != null ? (bool)checkWet.Invoke(fp0, new object[] { fp0.m_fuelUsageRate, false }) : false,
                wntProbe != null && wntProbe.IsWet(), ground != null ? Fireplace.IsInWet(ground.gameObject, false) : false, ghit.point.y));

            // shots: the cloud from behind, from the side, and the side again at dusk
            if (hud != null) hud.SetActive(false);     // tidy pictures
            // The game camera is turned off, so the framing that TgCam sets is not overridden each
            // frame.
            if (cam != null) cam.enabled = false;      // hold the framing still
            // The character is pinned 3.6 m above the arena every frame, which puts the cloud over
            // the scene.
            Vector3 camPos = arena + Vector3.up * 3.6f;
            float grid = 0f; bool bump = false;
            float atMove = Time.time;
            // For the first 1.6 s the loop only holds position; the shot block then runs once,
            // guarded by bump, and its waits use up the rest of the 2.8 s.
            while (Time.time - atMove < 2.8f)
            {
                Move(p, camPos);
                p.transform.rotation = Quaternion.LookRotation(fwd);
                if (Time.time - atMove > 1.6f && !bump && mcam != null)
                {
                    // grid keeps the cloud radius declared while airborne, for the check after the
                    // loop.
                    grid = AirRain.Declared(p);
                    TgCam(arena + Vector3.up * 1.6f,
                          -fwd * 1.0f + rt * 0.55f + Vector3.up * 0.42f, 10.5f, 55f);
                    yield return Shot("visuals-raincloud");
                    Move(p, camPos);
                    TgCam(arena + Vector3.up * 2.2f, -rt * 1.0f + fwd * ArenaBumpsMax + Vector3.up * 0.15f, 9f, 55f);
                    yield return Shot("visuals-raincloud-side");
                    Line(string.Format("  day: cloud brightness {0:0.00}, sun {1:0.00}", LevitateBody.HiveBrightness,
                        EnvMan.instance?.m_dirLight != null ? EnvMan.instance.m_dirLight.intensity : -1f));
                    // Dusk is 0.8 of the day cycle, and the 0.6 s wait lets the lighting follow
                    // before the third shot.
                    if (envMan != null) Traverse.Create(envMan).Field("m_debugTime").SetValue(0.8f);
                    Move(p, camPos);
                    yield return W(0.6f);
                    Move(p, camPos);
                    TgCam(arena + Vector3.up * 2.2f, -rt * 1.0f + fwd * ArenaBumpsMax + Vector3.up * 0.15f, 9f, 55f);
                    yield return Shot("visuals-raincloud-dusk");
                    Line(string.Format("  dusk: cloud brightness {0:0.00}, sun {1:0.00}", LevitateBody.HiveBrightness,
                        EnvMan.instance?.m_dirLight != null ? EnvMan.instance.m_dirLight.intensity : -1f));
                    if (envMan != null) Traverse.Create(envMan).Field("m_debugTime").SetValue(0.5f);
                    Move(p, camPos);
                    bump = true;
                }
                else yield return null;
            }
            // The character is held for another ArenaFlat seconds before the after-cloud readings
            // are taken.
            atMove = Time.time;
            while (Time.time - atMove < ArenaFlat) { Move(p, camPos); yield return null; }
            bool wetAfter = gw != null && gw.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
            bool fireLow = fp0 != null && (bool)checkWet.Invoke(fp0, new object[] { fp0.m_fuelUsageRate, false });
            bool floorWet = wntProbe != null && wntProbe.IsWet();
            bool emberCaught = ground != null && Fireplace.IsInWet(ground.gameObject, false);
            bad += Ok(Mathf.Abs(grid - 3f) < 0.01f,
                       string.Format("t1572 airborne: cloud declared for everyone, radius {0:0.00} (expected 3)", grid));
            // A missing greydwarf skips the check; otherwise it must have turned Wet during the
            // hover.
            bad += Ok(gw == null || wetAfter && !wetBefore,
                       string.Format("t1572 the greydwarf under the cloud is Wet: {0}", wetAfter));
            bad += Ok(fp0 == null || fireLow,
                       string.Format("t1572 the campfire under the cloud burns low (wet): {0}", fireLow));
            bad += Ok(wntProbe == null || floorWet,
                       string.Format("t1572 the wooden floor under the cloud is wet: {0}", floorWet));
            // This passes on its own when the ground lies below 30 m; only at 30 m and up must the
            // embers stay unlit.
            bad += Ok(ground == null || ghit.point.y < 30f || !emberCaught,
                       string.Format("t1572 embers do not catch under the cloud: {0}", !emberCaught));
            Move(p, c + Vector3.up * 0.1f);
            yield return W(ArenaFlat);

            // After landing, the cloud must be gone both as declared by the character and at the
            // arena point.
            bad += Ok(AirRain.Declared(p) == 0f && !AirRain.Over(arena),
                $"t1572 landed: cloud gone ({AirRain.Declared(p):0.00}), the fire place no longer under rain {!AirRain.Over(arena)}");
            if (cam != null) cam.enabled = true;
            if (cape != null) { p.UnequipItem(cape, false); yield return W(ArenaBumpsMax); }

            // a Reeking greydwarf sets its circle on the ground under it, so the circle
            // has to follow it while it walks across the field
            Vector3 reekAt = c - rt * 6f + fwd * 2f;
            reekAt.y = TgGround(reekAt);
            var reek = TgMob(ghosts, "Greydwarf", reekAt, rt, RarityMods.Mod.Reeking);
            yield return W(1.5f);
            // The circle is found by matching its Owner by reference against the spawned creature.
            GroundTelegraph crcGrid = reek != null ? GroundTelegraph.All.FirstOrDefault(g => ReferenceEquals(g.Follows, reek)) : null;
            bad += Ok(crcGrid != null, $"t1565 the Reeking creature has its circle: {crcGrid != null}");
            if (reek != null && crcGrid != null)
            {
                if (cam != null) cam.enabled = false;     // still framing while the creature walks
                int crcPicked = 0, crcMoved = 0;
                // The earlier variables are reused: grid is the worst offset, atMove is the sum of
                // offsets, camPos is the circle's previous position, and bump makes the shot run
                // only once.
                grid = 0f; atMove = 0f; bump = false;
                camPos = crcGrid.transform.position;
                Vector3 char0 = reek.transform.position;
                float atStart = Time.time;
                while (Time.time - atStart < 2.4f)
                {
                    var legs = TgFlat(crcGrid.transform.position - char0);
                    // The first frame has no previous position, so it is only recorded; later
                    // frames add the offset from where the creature was placed and count a move
                    // when the circle shifted more than 1 mm.
                    if (crcPicked > 0) { grid = Mathf.Max(grid, legs.magnitude); atMove += legs.magnitude; legs = TgFlat(crcGrid.transform.position - camPos); if (legs.magnitude > 0.001f) crcMoved++; }
                    camPos = crcGrid.transform.position; crcPicked++;
                    // The creature is advanced at 4.5 m/s along rt and snapped to the ground. Both
                    // the transform and the rigidbody are set, with zero velocity, so physics does
                    // not pull it back.
                    char0 += rt * 4.5f * Time.deltaTime;
                    char0.y = TgGround(char0);
                    reek.transform.position = char0;
                    if (reek.m_body != null) { reek.m_body.position = char0; reek.m_body.velocity = Vector3.zero; }
                    if (!bump && Time.time - atStart > ArenaFlat && mcam != null)
                    {
                        TgCam(char0 + Vector3.up * ArenaBumpsMax, -fwd + Vector3.up * 0.8f + rt * 0.2f, 9f, 55f);
                        yield return Shot("visuals-reek-moving");
                        bump = true;
                    }
                    else yield return null;
                }
                // Measured frames are all frames but the first, with at least 1 to keep the
                // average from dividing by zero; for example, 120 frames give 119.
                int crcUsed = Mathf.Max(1, crcPicked - 1);
                // The worst offset must stay under 0.08 m, and the number of moved frames must
                // reach crcUsed times LumShare.
                bad += Ok(grid < 0.08f && crcMoved >= crcUsed * LumShare,
                    $"t1565 the circle under a moving creature (4.5 m/s): worst {grid:0.000} m off, average {atMove / crcUsed:0.000} m, moved on {crcMoved} of {crcUsed} frames (expected < 0.08 m and every frame)");
                if (cam != null) cam.enabled = true;
            }

            // restore: remove the spawned creatures and props
            foreach (var g in ghosts)
            {
                if (g == null) continue;
                // Networked objects are claimed and destroyed through ZNetScene; anything without
                // a valid ZNetView is destroyed locally.
                var nv = g.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); ZNetScene.instance.Destroy(g); }
                else Object.Destroy(g);
            }
            // Renderers listed in tgHidden are shown again, and the list is emptied so a later
            // step starts fresh.
            foreach (var r in tgHidden) if (r != null) r.enabled = true;
            tgHidden.Clear();
            if (cam != null) cam.enabled = true;
            if (mcam != null) mcam.fieldOfView = fovWas;
            if (hud != null) hud.SetActive(hudWas);
            // An empty environment name removes the forced Clear weather.
            if (envMan != null) { envMan.m_debugTimeOfDay = false; envMan.SetForceEnvironment(""); }
            if (dofWas != null) dofWas.enabled = dofOn;
            Line("  visuals1023: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>A fresh armour piece carrying this many phantom sockets.</summary>
        private static ItemDrop.ItemData RcArmour(int phantoms)
        {
            var it = RcFresh("ArmorIronChest");
            for (int i = 0; i < phantoms; i++) ItemSockets.AddPhantom(it);
            return it;
        }

        // t1472 the Void chance of the glyph falls off with the item's phantom sockets:
        // 25% with none, 8.33% with one, 2.78% with two. Checks the chance, the plan
        // text, 300 seeded rolls per phantom count, an item with four phantom sockets,
        // the glyph effect and the wiki text.
        private static System.Collections.IEnumerator VoidFalloff1208Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // Each phantom socket divides the chance by three: 0.25, then 0.25 / 3 ≈ 0.0833, then
            // 0.0833 / 3 ≈ 0.0278.
            float c0 = Craft.VoidChance(0), c1 = Craft.VoidChance(1), c2 = Craft.VoidChance(2);
            bad += Ok(Mathf.Abs(c0 - 0.25f) < 0.0001f && Mathf.Abs(c1 - 1f / 12f) < 0.0001f && Mathf.Abs(c2 - 1f / 36f) < 0.0001f,
                       $"chance by phantoms 0/1/2: {c0 * 100f:0.##}% / {c1 * 100f:0.##}% / {c2 * 100f:0.##}% (expected 25 / 8.33 / 2.78)");
            // These are exact comparisons: the item overload must give the very same float as the
            // count overload for that item's phantom count.
            bad += Ok(Craft.VoidChance(RcArmour(1)) == c1 && ItemSockets.Phantoms(RcArmour(2)) == 2 && Craft.VoidChance(RcArmour(2)) == c2,
                       "the item's chance counts its phantom sockets");
            for (int ph = 0; ph <= 2; ph++)
            {
                var p1 = Craft.Prepare(RcArmour(ph), new[] { "PT_GlyphVoid" }, 5, RcPlain);
                string chanceText = Craft.VoidChanceText(RcArmour(ph));
                // The planned touches are joined on success, and the refusal reason is shown
                // otherwise.
                string txt = p1.Ok ? string.Join(" | ", p1.Touches) : p1.Why;
                // The plan text must contain the item's chance text directly followed by a colon.
                bad += Ok(p1.Ok && txt.Contains(chanceText + ":"), $"plan with {ph} phantom(s): «{txt}» (expected {chanceText})");
            }
            // seeded rolls: a seed opens a socket exactly when its first draw falls under
            // the chance, and the item then carries one phantom socket more
            for (int ph = 0; ph <= 2; ph++)
            {
                int rolled = 0, opened = 0;
                const int seeds = 300;
                float chance = Craft.VoidChance(ph);
                for (int s = 0; s < seeds; s++)
                {
                    // A fresh item is made for every seed, because a successful roll adds a
                    // phantom socket and would change the next roll's chance.
                    var armour = RcArmour(ph);
                    Craft.Outcome o = RcDo(armour, s, RcPlain, "PT_GlyphVoid");
                    // The expected result repeats the roll with System.Random seeded by s: the
                    // first NextDouble must fall below the chance.
                    bool expectRoll = new System.Random(s).NextDouble() < chance;
                    // A seed counts only when the craft finished, success matches the prediction,
                    // and the phantom count rose by exactly one on success and stayed the same on
                    // failure.
                    if (o.Done && o.Success == expectRoll && ItemSockets.Phantoms(armour) == ph + (expectRoll ? 1 : 0))
                        rolled++;
                    if (o.Success) opened++;
                }
                bad += Ok(rolled == seeds, $"roll with {ph} phantom(s): {rolled}/{seeds} seeds follow the {chance * 100f:0.#}% chance, {opened} opened");
            }
            // Beyond the tested counts, an item with four phantom sockets must still accept the
            // glyph.
            var withFour = Craft.Prepare(RcArmour(4), new[] { "PT_GlyphVoid" }, 5, RcPlain);
            bad += Ok(withFour.Ok, "four phantom sockets: the glyph still applies (" + (withFour.Ok ? Craft.VoidChanceText(RcArmour(4)) : withFour.Why) + ")");
            string eff = Craft.Effect(Defs.Glyph("PT_GlyphVoid"));
            string wikiText = Wiki.Live(L.Id("wiki.phantom-socket.text", ""));
            // A "{" left in the text would show an unfilled placeholder, so both texts must have
            // none.
            bad += Ok(eff.Contains("25%") && !eff.Contains("{"), "glyph effect: «" + eff + "»");
            bad += Ok(wikiText.Contains("25%") && wikiText.Contains("8.33%") && wikiText.Contains("2.78%") && !wikiText.Contains("{"), "wiki: «" + wikiText + "»");
            // A short wait keeps the coroutine yielding at least once before the result lines.
            yield return W(0.1f);
            Line("  errors: " + ErrStop());
            Line(bad == 0 ? "PASS voidfalloff1208" : $"FAIL voidfalloff1208 ({bad})");
        }
    }
}
