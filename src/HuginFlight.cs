/*
 * Lets the local player, while in build mode and holding the HuginsFlight stat, steer a
 * free-flying raven and place or remove pieces from the raven's position while the body hovers in
 * place. The Player.Update postfix toggles the flight, moves the raven from input captured by the
 * SetControls prefix, keeps it leashed and above the floor, and writes it to the player's ZDO.
 * Placement patches briefly move the eye to the raven and check reach and stations from there.
 * GameCamera.LateUpdate draws a raven for every flying player and fades the sight overlay. Damage,
 * losing the conditions in Allowed, or scene teardown end the flight.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    // Hugin's flight: in build mode the raven flies free of the body and
    // pieces are placed from where it is, while the body hovers in place.
    // The raven's position, heading and hit count travel on the player's ZDO
    // so every client can draw the other players' ravens.
    public static class HuginFlight
    {
        /// <summary>
        /// ZDO keys. KeyOn holds 1 or 0, and other clients read it in DrawRavens to decide whether
        /// to show a raven and use the position and yaw keys.
        /// </summary>
        private const string KeyOn = "pt.hugin";
        private const string KeyPos = "pt.hugin.p";
        private const string KeyYaw = "pt.hugin.y";

        // Placed or removed pieces while flying; a change makes the raven talk.
        private const string KeyHit = "pt.hugin.hit";

        /// <summary>
        /// Null when no progress is loaded, and Allowed then treats the stat as missing.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;
        public static bool Active { get; private set; }

        /// <summary>
        /// Counts successful placements and removals. Views compare it to the last value they saw,
        /// so only a change matters and the number is never reset.
        /// </summary>
        private static int hits;

        /// <summary>
        /// Local raven state. It is integrated in Player_Update and read by the placement, station
        /// and camera patches.
        /// </summary>
        private static Vector3 raven;
        private static Vector3 ravenVel;
        /// <summary>
        /// Raw movement input from the latest SetControls call. It is rotated into camera space
        /// only in Player_Update.
        /// </summary>
        private static Vector3 wantMove;
        private static float ravenYaw;
        private static bool wantUp, wantDown, wantFast;
        /// <summary>
        /// Throttles routine ZDO writes to one every 0.05 s.
        /// </summary>
        private static float lastWrite;

        // <see cref="ShowReach"/>: throttled, and the message only once
        // the raven leaves the workbench's reach again.
        private static float nextReach;
        /// <summary>
        /// Keeps the out-of-reach message at least 3 s apart.
        /// </summary>
        private static float nextReachMsg;
        /// <summary>
        /// True when the body is inside a workbench's reach but the raven is outside every matching
        /// one.
        /// </summary>
        internal static bool LastOutOfReach;

        // Inactive parent the raven copies are built under.
        private static UnityEngine.GameObject shelf;

        /// <summary>
        /// Built lazily by EnsureOverlay and kept across scenes.
        /// </summary>
        private static GameObject overlay;
        private static CanvasGroup overlayGroup;
        private static RawImage feathers;
        private static Image tint;

        /// <summary>
        /// Reused ray buffer. Any hits past the sixteenth are dropped.
        /// </summary>
        private static readonly RaycastHit[] floorHits = new RaycastHit[16];
        /// <summary>
        /// One view per player ID. An entry is removed in the first frame its player is not drawn.
        /// </summary>
        private static readonly Dictionary<long, View> views = new Dictionary<long, View>();
        private static readonly int FlyState = Animator.StringToHash("Fly away");
        private static readonly int TalkState = Animator.StringToHash("talk");

        internal static Vector3 RavenPos => raven;

        /// <summary>
        /// Moves the raven and zeroes its velocity, so the next update starts from rest.
        /// </summary>
        internal static void PutRavenForTest(Vector3 at)
        {
            raven = at;
            ravenVel = Vector3.zero;
        }

        internal static Vector3 RavenForTest => raven;

        /// <summary>
        /// Every body condition must hold and the stat must be present. It is rechecked every frame
        /// while flying, so swimming, dying, sitting or leaving build mode ends the flight.
        /// </summary>
        private static bool Allowed(Player p)
        {
            if (p != null && !p.IsDead() && p.InPlaceMode() && !p.IsSwimming() && !p.IsAttached() && !p.InBed())
                return S?.Has(Stat.HuginsFlight) ?? false;
            return false;
        }

        /// <summary>
        /// The raven appears 1.5 m above and 1 m ahead of the eye. The ZDO is written at once, so
        /// other clients see it before the first throttled write.
        /// </summary>
        private static void Start(Player p)
        {
            Active = true;
            raven = p.m_eye.position + Vector3.up * 1.5f + p.m_eye.forward * 1f;
            ravenVel = Vector3.zero;
            ravenYaw = p.transform.eulerAngles.y;
            Write(p, true);
            p.Message(MessageHud.MessageType.TopLeft,
                L.Id("ui.hugin.flight-on", "Hugin's sight: building from the air"));
        }

        /// <param name="why">The line for the player's message, if any.</param>
        internal static void Stop(Player p, string why = null)
        {
            // Active is cleared before the null check, so a missing player still ends the flight
            // locally.
            if (!Active) return;
            Active = false;
            if (p == null) return;
            Write(p, false);
            LevitateAnimation.Release(p);
            // Sets the recorded air altitude to the current height, the same way Player_Fixed does
            // each tick during flight.
            p.m_maxAirAltitude = p.transform.position.y;
            if (why != null)
                p.Message(MessageHud.MessageType.TopLeft, why);
        }

        /// <summary>
        /// Only the owning client writes. The flag and hit count are set only when they change,
        /// while position and yaw are set on every call while on. When off, the old position stays
        /// but readers ignore it.
        /// </summary>
        private static void Write(Player p, bool on)
        {
            var zdo = p != null && p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner()
                ? p.m_nview.GetZDO() : null;
            if (zdo == null) return;
            if (zdo.GetInt(KeyOn, 0) != (on ? 1 : 0))
                zdo.Set(KeyOn, on ? 1 : 0);
            if (!on) return;
            zdo.Set(KeyPos, raven);
            zdo.Set(KeyYaw, ravenYaw);
            if (zdo.GetInt(KeyHit, 0) != hits)
                zdo.Set(KeyHit, hits);
        }

        /// <summary>
        /// Only the local player's actions during flight count. The write is immediate, so remote
        /// ravens talk without waiting for the throttle.
        /// </summary>
        private static void Swing(Player p)
        {
            if (!Active || p != Player.m_localPlayer) return;
            hits++;
            Write(p, true);
        }

        // Highest solid surface below the point, ignoring the player's own colliders.
        private static bool FloorUnder(Vector3 at, Player p, out float floor)
        {
            // Starting at negative infinity means any hit raises it. The result is false when no
            // usable hit was found.
            floor = float.NegativeInfinity;
            var zones = ZoneSystem.instance;
            int mask = zones != null ? zones.m_solidRayMask : -5;
            // Casts from 0.3 m above the point, so a surface right at the raven still registers,
            // down to 600 m.
            int count = Physics.RaycastNonAlloc(at + Vector3.up * 0.3f, Vector3.down, floorHits, 600f, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var hit = floorHits[i];
                if (hit.collider == null) continue;
                // Skips the player's own colliders, so the hovering body cannot act as the raven's
                // floor.
                if (p != null && hit.collider.transform.IsChildOf(p.transform)) continue;
                // Keeps the highest hit, since RaycastNonAlloc does not return hits sorted by
                // distance.
                if (hit.point.y > floor)
                    floor = hit.point.y;
            }
            return floor > float.NegativeInfinity;
        }

        // A workbench that covers the body but not the raven shows its area
        // marker, and the player is told once when the raven leaves it.
        private static void ShowReach(Player p)
        {
            // Runs at most every 0.25 s.
            if (Time.time < nextReach) return;
            nextReach = Time.time + 0.25f;

            // Reads the game's private static list of all stations through Harmony.
            var stations = AccessTools.StaticFieldRefAccess<List<CraftingStation>>(typeof(CraftingStation), "m_allStations");
            if (stations == null) return;

            CraftingStation bodyStation = null;
            bool ravenInside = false;
            // If the selected piece needs a station, only stations with that name count. With no
            // piece or no requirement, every station counts.
            var needed = p.GetSelectedPiece()?.m_craftingStation;
            foreach (var station in stations)
            {
                if (station == null) continue;
                if (needed != null && station.m_name != needed.m_name) continue;

                float range = station.GetStationBuildRange();
                var stationPos = station.transform.position;
                var body = p.transform.position;
                // Both points are flattened to the station's height, so reach is horizontal.
                // Example: a station at the origin with range 20 and the raven at (10, 30, 0)
                // gives distance 10, which is inside.
                body.y = stationPos.y;
                var bird = raven;
                bird.y = stationPos.y;

                // The first station covering the body is the one whose marker is shown.
                if (Vector3.Distance(stationPos, body) < range && bodyStation == null)
                    bodyStation = station;
                if (Vector3.Distance(stationPos, bird) < range)
                    ravenInside = true;
            }

            bool wasOut = LastOutOfReach;
            // Nothing is shown when no station covers the body.
            LastOutOfReach = bodyStation != null && !ravenInside;
            if (!LastOutOfReach) return;

            bodyStation.ShowAreaMarker();
            // The message comes only on the step from inside to outside, and at most once per 3 s
            // if the raven keeps crossing back and forth.
            if (!wasOut && Time.time >= nextReachMsg)
            {
                nextReachMsg = Time.time + 3f;
                p.Message(MessageHud.MessageType.Center,
                    L.Id("ui.hugin.out-of-reach", "Hugin is beyond the workbench's reach: building needs him inside the circle"));
            }
        }

        // The raven's look comes from the tutorial raven prefab: a copy of its
        // visual without colliders or behaviours, carrying a mallet.
        private static GameObject RavenModel()
        {
            // Picks the last child Raven whose name contains "Hugin", or otherwise the first one
            // found.
            var prefab = Tutorial.instance != null ? Tutorial.instance.m_ravenPrefab : null;
            Raven source = null;
            if (prefab != null)
            {
                foreach (var candidate in prefab.GetComponentsInChildren<Raven>(true))
                {
                    if (source == null || candidate.name.Contains("Hugin"))
                        source = candidate;
                }
            }
            if (source == null || source.m_visual == null) return null;

            // The copy is built under an inactive parent, so its behaviours do not wake before
            // they are stripped. DestroyImmediate is used because the model becomes active later
            // in this same call.
            if (shelf == null)
            {
                shelf = new GameObject("PT_HuginShelf");
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
            }

            var model = UnityEngine.Object.Instantiate(source.m_visual, shelf.transform);
            foreach (var collider in model.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (var behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(behaviour);

            Mallet(model);
            // Multiplies the prefab's own scale rather than replacing it.
            model.transform.localScale *= Tunables.Of("hugin.size");
            // Detaching to the scene root makes the model active. Local values are kept.
            model.transform.SetParent(null, false);
            model.name = "PT_HuginFlight";
            return model;
        }

        // The hammer's meshes rebuilt under the right wing.
        private static void Mallet(GameObject raven)
        {
            // Finds the wing bone by exact name. Without the bone or the Hammer prefab, the raven
            // has no mallet.
            Transform wing = null;
            foreach (var t in raven.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "wing2.r")
                {
                    wing = t;
                    break;
                }
            }
            var hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            if (wing == null || hammer == null) return;

            var mallet = new GameObject("PT_Mallet");
            mallet.transform.SetParent(wing, false);
            mallet.transform.localPosition = Vector3.zero;
            mallet.transform.localRotation = Quaternion.Euler(0f, 90f, 90f);
            mallet.transform.localScale = Vector3.one * Tunables.Of("hugin.mallet");

            foreach (var filter in hammer.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || filter.sharedMesh == null) continue;

                var part = new GameObject(filter.name);
                part.transform.SetParent(mallet.transform, false);
                // Each mesh's pose relative to the hammer root is rebuilt in mallet space, so the
                // parts keep their arrangement. The world scale carries the root's scale.
                part.transform.localPosition = hammer.transform.InverseTransformPoint(filter.transform.position);
                part.transform.localRotation = Quaternion.Inverse(hammer.transform.rotation) * filter.transform.rotation;
                part.transform.localScale = filter.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            }
        }

        /// <summary>
        /// Prefabs carrying a ZNetView are skipped, so only local effects are spawned. An unknown
        /// name spawns nothing.
        /// </summary>
        private static void Fx(string prefab, Vector3 at)
        {
            var p = ZNetScene.instance?.GetPrefab(prefab);
            if (p != null && p.GetComponent<ZNetView>() == null)
                UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
        }

        // One raven per flying player: the local one follows the flight
        // directly, remote ones are smoothed towards their ZDO values.
        private static void DrawRavens()
        {
            // Collects the IDs drawn this frame. Views missing from it are destroyed after the
            // loop.
            var seen = new HashSet<long>();
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.m_nview == null || !player.m_nview.IsValid()) continue;

                var zdo = player.m_nview.GetZDO();
                bool local = player == Player.m_localPlayer;
                // The local raven follows Active directly, while remote ravens follow their ZDO
                // flag.
                if (local ? !Active : zdo.GetInt(KeyOn, 0) == 0) continue;

                long id = player.GetPlayerID();
                seen.Add(id);
                // Before any position has been written, a remote raven falls back to its player's
                // position.
                var target = local ? raven : zdo.GetVec3(KeyPos, player.transform.position);
                float targetYaw = local ? ravenYaw : zdo.GetFloat(KeyYaw, 0f);

                // A view is rebuilt if its object was destroyed. If no model can be made, the
                // player is skipped and tried again next frame.
                if (!views.TryGetValue(id, out var view) || view.Go == null)
                {
                    var model = RavenModel();
                    if (model == null) continue;
                    view = new View
                    {
                        Go = model,
                        Anim = model.GetComponentInChildren<Animator>(),
                        Pos = target,
                        Yaw = targetYaw
                    };
                    views[id] = view;
                    Fx("vfx_raven_feathers", target);
                    Fx("sfx_raven_kaw", target);
                }

                // The local raven snaps to its target. Remote ravens close part of the gap each
                // frame regardless of frame rate: at dt 0.02, 1 − e^−0.2 ≈ 0.18.
                float follow = local ? 1f : 1f - Mathf.Exp(-10f * Time.deltaTime);
                var before = view.Pos;
                view.Pos = Vector3.Lerp(view.Pos, target, follow);
                view.Yaw = Mathf.LerpAngle(view.Yaw, targetYaw, follow);
                float dt = Mathf.Max(0.001f, Time.deltaTime);
                // Speed is the frame's displacement over dt, smoothed with rate 4. The 0.001 floor
                // on dt avoids dividing by zero.
                view.Speed = Mathf.Lerp(view.Speed, (view.Pos - before).magnitude / dt, 1f - Mathf.Exp(-4f * dt));

                int count = local ? hits : zdo.GetInt(KeyHit, 0);
                // Hits starts at −1, so a new view only records the count. Each later change plays
                // talk for 0.9 s, and flapping waits until it ends.
                if (view.Hits >= 0 && count != view.Hits && view.Anim != null && view.Anim.isActiveAndEnabled)
                {
                    view.TalkUntil = Time.time + 0.9f;
                    view.Anim.Play(TalkState, 0, 0f);
                }
                view.Hits = count;

                view.Go.transform.position = view.Pos;
                view.Go.transform.rotation = Quaternion.Euler(0f, view.Yaw, 0f);

                // The own raven hides when the camera sits inside it.
                bool hide = local && Tunables.Of("hugin.camera") <= 0.3f;
                // Renderers are cached once, and their enabled state changes only when Hidden
                // flips.
                if (view.Parts == null)
                    view.Parts = view.Go.GetComponentsInChildren<Renderer>(true);
                if (hide != view.Hidden)
                {
                    view.Hidden = hide;
                    foreach (var part in view.Parts)
                    {
                        if (part != null)
                            part.enabled = !hide;
                    }
                }

                // Movement is the speed relative to hugin.speed, clamped to 0..1. The divisor is
                // at least 0.1.
                if (Time.time >= view.TalkUntil)
                    Flap(view.Anim, Mathf.Clamp01(view.Speed / Mathf.Max(0.1f, Tunables.Of("hugin.speed"))));
            }

            // IDs are gathered first because the dictionary cannot change while it is being
            // enumerated.
            List<long> gone = null;
            foreach (var pair in views)
            {
                if (!seen.Contains(pair.Key))
                {
                    if (gone == null)
                        gone = new List<long>();
                    gone.Add(pair.Key);
                }
            }
            if (gone == null) return;
            foreach (long id in gone)
            {
                var view = views[id];
                if (view.Go != null)
                {
                    Fx("fx_raven_despawn", view.Go.transform.position);
                    UnityEngine.Object.Destroy(view.Go);
                }
                views.Remove(id);
            }
        }

        private static float FlapPeriod(float moving)
        {
            // The base period is at least 0.2 s. It is stretched 1.7 times when still and
            // unchanged at full speed, so a base of 0.5 gives 0.85 s and 0.5 s.
            return Mathf.Max(0.2f, Tunables.Of("hugin.flap.period")) * Mathf.Lerp(1.7f, 1f, moving);
        }

        private static float FlapPhase(float moving)
        {
            // Repeats 0..1 over the current period. Since the period changes with speed, the phase
            // can jump.
            return Mathf.Repeat(Time.time / FlapPeriod(moving), 1f);
        }

        // The flying raven scrubs through part of the fly animation; a
        // still raven beats slower and shallower.
        private static void Flap(Animator anim, float moving)
        {
            // Poses the Fly state at a chosen normalized time each frame. With from 0.2 and to 0.6
            // the centre is 0.4: full speed sweeps 0.2 to 0.6, and still sweeps only 0.28 to 0.52.
            if (anim == null || !anim.isActiveAndEnabled) return;
            float from = Tunables.Of("hugin.flap.from");
            float to = Tunables.Of("hugin.flap.to");
            float depth = Mathf.Lerp(0.6f, 1f, moving);
            float mid = (from + to) * 0.5f;
            float half = (to - from) * 0.5f * depth;
            anim.Play(FlyState, 0, Mathf.Lerp(mid - half, mid + half, FlapPhase(moving)));
        }

        // Radial fade texture for the sight overlay, optionally frayed like feathers.
        private static Texture2D Radial(int size, float inner, Color edge, bool noise)
        {
            // No mipmaps. Repeat wrapping lets the feathers' uv drift tile instead of smearing
            // edge pixels.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = noise ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres map to −1..1. Dividing by √2 makes dist run from 0 at the
                    // centre to 1 at the corners, and alpha rises with it.
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float dist = Mathf.Sqrt(u * u + v * v) / 1.4142f;
                    float alpha = Mathf.SmoothStep(inner, 1f, dist);
                    if (noise)
                    {
                        float angle = Mathf.Atan2(v, u);
                        // The angle-driven Perlin noise and sine ripple scale alpha down unevenly
                        // around the rim, which gives the frayed edge.
                        alpha *= 0.55f + 0.45f * Mathf.PerlinNoise(angle * 6f + 10f, dist * 3f)
                            * (0.6f + 0.4f * Mathf.Sin(angle * 22f));
                    }
                    // Only alpha is scaled. The colour stays the given edge colour.
                    var color = edge;
                    color.a *= Mathf.Clamp01(alpha);
                    pixels[y * size + x] = color;
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            return tex;
        }

        private static void EnsureOverlay()
        {
            // Stretches a rect to fill its parent exactly.
            RectTransform Full(GameObject go)
            {
                var rect = go.GetComponent<RectTransform>() ?? go.AddComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                return rect;
            }

            // Built once, then kept across scenes.
            if (overlay != null) return;

            overlay = new GameObject("PT_HuginSight");
            UnityEngine.Object.DontDestroyOnLoad(overlay);
            var canvas = overlay.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The negative sorting order lets canvases with the default order draw above the
            // overlay.
            canvas.sortingOrder = -10;
            overlayGroup = overlay.AddComponent<CanvasGroup>();
            // The overlay takes no clicks, so the UI behind it keeps working.
            overlayGroup.blocksRaycasts = false;
            overlayGroup.interactable = false;
            overlayGroup.alpha = 0f;

            var tintGo = new GameObject("Tint", typeof(RectTransform));
            tintGo.transform.SetParent(overlay.transform, false);
            Full(tintGo);
            tint = tintGo.AddComponent<Image>();
            tint.color = new Color(0.35f, 0.42f, 0.95f, 0.07f);
            tint.raycastTarget = false;

            var vignetteGo = new GameObject("Vignette", typeof(RectTransform));
            vignetteGo.transform.SetParent(overlay.transform, false);
            Full(vignetteGo);
            var vignette = vignetteGo.AddComponent<RawImage>();
            vignette.texture = Radial(256, 0.45f, new Color(0.03f, 0.02f, 0.08f, 0.92f), false);
            vignette.raycastTarget = false;

            var feathersGo = new GameObject("Feathers", typeof(RectTransform));
            feathersGo.transform.SetParent(overlay.transform, false);
            Full(feathersGo);
            feathers = feathersGo.AddComponent<RawImage>();
            feathers.texture = Radial(256, 0.55f, new Color(0.3f, 0.26f, 0.55f, 0.55f), true);
            feathers.raycastTarget = false;
        }

        private static void UpdateOverlay()
        {
            // Nothing is built until the first flight. After that it keeps fading each frame.
            if (!Active && overlay == null) return;
            EnsureOverlay();

            float goal = Active ? 0.42f : 0f;
            // Steps 0.42 per 0.4 s of unscaled time, so a full fade in or out takes 0.4 s whatever
            // the time scale.
            overlayGroup.alpha = Mathf.MoveTowards(overlayGroup.alpha, goal, 0.42f * Time.unscaledDeltaTime / 0.4f);
            // The animation is skipped while the overlay is invisible.
            if (overlayGroup.alpha <= 0f) return;

            float t = Time.time;
            // Slowly drifts the feather texture by up to 0.015 and zooms it by up to 2%.
            feathers.uvRect = new Rect(
                Mathf.Sin(t * 0.21f) * 0.015f,
                Mathf.Cos(t * 0.17f) * 0.015f,
                1f + Mathf.Sin(t * 0.5f) * 0.02f,
                1f + Mathf.Sin(t * 0.5f) * 0.02f);
            tint.color = new Color(0.35f, 0.42f, 0.95f, 0.06f + 0.02f * Mathf.Sin(t * 1.3f));
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class Placed
        {
            private static void Postfix(Player __instance, bool __result)
            {
                // Only successful placements count.
                if (__result)
                    Swing(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static class Removed
        {
            private static void Postfix(Player __instance, bool __result)
            {
                // Only successful removals count.
                if (__result)
                    Swing(__instance);
            }
        }

        // Toggle, steering and limits of the flight.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update
        {
            private static void Postfix(Player __instance)
            {
                var p = __instance;
                // Only the local player steers a raven.
                if (p != Player.m_localPlayer) return;

                // Runs before the key check, so a flight that is no longer allowed ends even
                // without input.
                if (Active && !Allowed(p))
                {
                    Stop(p, L.Id("ui.hugin.flight-off", "Hugin returns"));
                    return;
                }

                // The key toggles the flight. Starting needs Allowed, but stopping does not.
                if (p.TakeInput() && Plugin.KeysFree() && Plugin.Pressed(Plugin.HuginKey))
                {
                    if (Active)
                        Stop(p, L.Id("ui.hugin.flight-off", "Hugin returns"));
                    else if (Allowed(p))
                        Start(p);
                }
                if (!Active) return;

                // Up and down are read here. Horizontal input comes through wantMove, which
                // Player_Controls takes from the body.
                bool input = p.TakeInput();
                wantUp = input && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"));
                wantDown = input && (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"));

                float dt = Time.deltaTime;
                // Holding run doubles the speed.
                float speed = Tunables.Of("hugin.speed") * (wantFast ? 2f : 1f);
                var look = GameCamera.instance != null
                    ? GameCamera.instance.transform.rotation
                    : Quaternion.Euler(0f, ravenYaw, 0f);
                // The full camera rotation is applied, so pressing forward while looking down
                // flies downward. Only input longer than 1 is normalized, which keeps partial
                // analog input.
                var move = look * wantMove;
                if (move.sqrMagnitude > 1f)
                    move.Normalize();
                // Vertical moves at 70% speed. At speed 10, forward plus jump gives 10 forward and
                // 7 up.
                var wanted = move * speed
                    + Vector3.up * ((wantUp ? 1f : 0f) - (wantDown ? 1f : 0f)) * speed * 0.7f;
                // Velocity eases toward the wanted value, about 9% per frame at 60 fps, so the
                // raven starts and stops smoothly.
                ravenVel = Vector3.Lerp(ravenVel, wanted, 1f - Mathf.Exp(-6f * dt));
                raven += ravenVel * dt;

                // Leash to the body's eye and keep above the floor.
                var eye = p.m_eye.position;
                float range = Tunables.Of("hugin.range");
                var offset = raven - eye;
                // Outside the range the raven is pulled back onto the sphere around the eye. With
                // range 20, a raven 25 m away ends up 20 m away in the same direction. Velocity is
                // kept, so pushing outward holds it at the edge.
                if (offset.magnitude > range)
                    raven = eye + offset.normalized * range;

                // Keeps the raven 0.6 m above the highest floor beneath it.
                if (FloorUnder(raven, p, out float floor) && raven.y < floor + 0.6f)
                    raven.y = floor + 0.6f;

                var forward = GameCamera.instance != null
                    ? GameCamera.instance.transform.forward
                    : p.GetLookDir();
                // The heading follows the flattened camera forward. Looking nearly straight up or
                // down leaves almost nothing, so the old yaw is kept.
                forward.y = 0f;
                if (forward.sqrMagnitude > 0.01f)
                    ravenYaw = Quaternion.LookRotation(forward).eulerAngles.y;

                ShowReach(p);

                // The routine write is throttled. Swing writes immediately on its own.
                if (Time.time - lastWrite > 0.05f)
                {
                    lastWrite = Time.time;
                    Write(p, true);
                }
            }
        }

        // While flying, movement input steers the raven; the body stays put.
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Player_Controls
        {
            /// <summary>
            /// Runs first, so later prefixes and the original see zeroed body input.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool jump, ref bool crouch,
                ref bool run, ref bool autoRun, ref bool dodge, ref bool block, ref bool blockHold)
            {
                if (!Active || __instance != Player.m_localPlayer) return;
                // Input is captured before it is cleared. Block and block-hold still reach the
                // body.
                wantMove = movedir;
                wantFast = run;
                movedir = Vector3.zero;
                jump = crouch = run = autoRun = dodge = false;
            }
        }

        // The body hovers above the floor beneath it.
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Player_Fixed
        {
            private static void Postfix(Player __instance)
            {
                var p = __instance;
                if (!Active || p != Player.m_localPlayer) return;

                var pos = p.transform.position;
                float ground = pos.y;
                var zones = ZoneSystem.instance;
                if (zones != null)
                {
                    // Finds the highest non-player surface from 2 m above the body. With no hit,
                    // the body's own height is used.
                    var rayHits = Physics.RaycastAll(pos + Vector3.up * 2f, Vector3.down, 2000f, zones.m_solidRayMask);
                    float top = float.NegativeInfinity;
                    foreach (var hit in rayHits)
                    {
                        if (hit.collider != null && !hit.collider.transform.IsChildOf(p.transform) && hit.point.y > top)
                            top = hit.point.y;
                    }
                    if (top > -1000f)
                        ground = top;
                }

                // Hovers hugin.lift above the ground, bobbing ±0.12 m with a period of about 5.7
                // s.
                float hover = ground + Tunables.Of("hugin.lift") + Mathf.Sin(Time.time * 1.1f) * 0.12f;
                var velocity = p.m_body.linearVelocity;
                // Vertical speed is proportional to the error with gain 4, clamped to ±6 m/s, so
                // being 1 m low gives 4 m/s up. Horizontal speed is zeroed so the body stays in
                // place.
                velocity.y = Mathf.Clamp((hover - pos.y) * 4f, -6f, 6f);
                velocity.x = 0f;
                velocity.z = 0f;
                p.m_body.linearVelocity = velocity;

                // LevitateAnimation drives the pose each tick. Stop releases it.
                LevitateAnimation.DeclareSky(p, true, false);
                LevitateAnimation.Drive(p, false, false, 0f, false);
                p.m_maxAirAltitude = pos.y;
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Body_Hit
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                // Any hit worth more than 0.5 total damage ends the flight.
                if (Active && __instance == Player.m_localPlayer && hit != null && hit.GetTotalDamage() > 0.5f)
                    Stop(Player.m_localPlayer, L.Id("ui.hugin.flight-hit", "The body is hit: Hugin returns"));
            }
        }

        // Placement is measured from the raven: the eye is moved there for
        // the duration of the stock placement code and put back afterwards.
        [HarmonyPatch]
        private static class Player_Placement
        {
            /// <summary>
            /// The same swap wraps both placement methods.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Player), "UpdatePlacement");
                yield return AccessTools.Method(typeof(Player), "UpdatePlacementGhost");
            }

            /// <summary>
            /// __state holds the real eye position only when it was swapped. Null means there is
            /// nothing to restore.
            /// </summary>
            private static void Prefix(Player __instance, out Vector3? __state)
            {
                __state = null;
                if (!Active || __instance != Player.m_localPlayer || __instance.m_eye == null) return;
                __state = __instance.m_eye.position;
                __instance.m_eye.position = raven;
            }

            /// <summary>
            /// Harmony runs finalizers even when the original throws, so the eye is always put
            /// back.
            /// </summary>
            private static void Finalizer(Player __instance, Vector3? __state)
            {
                if (__state.HasValue && __instance.m_eye != null)
                    __instance.m_eye.position = __state.Value;
            }
        }

        // The ghost may reach further while flying, but stays invalid beyond
        // the normal distance from the raven or without a station at the body.
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class FlightPreview
        {
            /// <summary>
            /// −1 marks that nothing was changed.
            /// </summary>
            private static void Prefix(Player __instance, out float __state)
            {
                __state = -1f;
                if (!Active || __instance != Player.m_localPlayer) return;
                __state = __instance.m_maxPlaceDistance;
                // Raises the distance to at least 50, so the ghost can land far from the body. The
                // Postfix judges it against the stored normal distance.
                __instance.m_maxPlaceDistance = Mathf.Max(__state, 50f);
            }

            /// <summary>
            /// Runs last, so this check has the final say on validity.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance, float __state)
            {
                var ghost = __instance.m_placementGhost;
                if (__state < 0f || ghost == null || !ghost.activeSelf) return;

                var piece = ghost.GetComponent<Piece>();
                // Distance is measured from the raven against the normal distance plus the piece's
                // extra. With 8 and 2, a ghost 10 m or more from the raven is invalid.
                bool tooFar = Vector3.Distance(raven, ghost.transform.position)
                    >= __state + (piece != null ? piece.m_extraPlacementDistance : 0);
                // The station is checked at the body, where Station_InFlight also requires a
                // station at the raven. The check is skipped under the no-cost cheat or the
                // NoWorkbench key.
                bool noStation = piece != null && piece.m_craftingStation != null
                    && !__instance.NoCostCheat()
                    && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
                    && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) == null;
                if (tooFar | noStation)
                {
                    __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                    __instance.SetPlacementGhostValid(false);
                }
            }

            /// <summary>
            /// Restores the distance even if the original throws.
            /// </summary>
            private static void Finalizer(Player __instance, float __state)
            {
                if (__state >= 0f)
                    __instance.m_maxPlaceDistance = __state;
            }
        }

        // A station check at the body also needs the raven inside a station.
        [HarmonyPatch(typeof(CraftingStation), "HaveBuildStationInRange")]
        private static class Station_InFlight
        {
            /// <summary>
            /// Guards the inner check at the raven, which would otherwise re-enter this postfix.
            /// </summary>
            private static bool nested;

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(string name, Vector3 point, ref CraftingStation __result)
            {
                if (__result == null || nested || !Active) return;
                var p = Player.m_localPlayer;
                // Only checks made within 0.1 m of the local body are changed. Checks at other
                // points pass through untouched.
                if (p == null || (point - p.transform.position).sqrMagnitude > 0.01f) return;

                nested = true;
                try
                {
                    // A station found at the body counts only if a station of the same name also
                    // covers the raven.
                    if (CraftingStation.HaveBuildStationInRange(name, raven) == null)
                        __result = null;
                }
                finally
                {
                    nested = false;
                }
            }
        }

        // The camera follows the raven: behind it, or inside its head.
        [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
        private static class Camera_Position
        {
            private static void Postfix(ref Vector3 pos, ref Quaternion rot)
            {
                if (!Active || Player.m_localPlayer == null) return;
                // Above 0.3 the camera trails the raven by this distance along the view, 0.35 m
                // higher. Otherwise it sits just ahead of the head, where DrawRavens hides the
                // local model.
                float distance = Tunables.Of("hugin.camera");
                if (distance > 0.3f)
                {
                    pos = raven - rot * Vector3.forward * distance + Vector3.up * 0.35f;
                    return;
                }
                pos = raven + rot * (Vector3.forward * 0.14f) + Vector3.up * 0.06f;
            }
        }

        /// <summary>
        /// Smoothed display state for one drawn raven. Hits stays −1 until the first count is
        /// recorded.
        /// </summary>
        private class View
        {
            public GameObject Go;
            public Animator Anim;
            public Vector3 Pos;
            public float Yaw;
            public Renderer[] Parts;
            public bool Hidden;
            public float Speed;
            public float TalkUntil;
            public int Hits = -1;
        }

        /// <summary>
        /// Runs after the camera's own update each frame.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class Draw
        {
            private static void Postfix()
            {
                DrawRavens();
                UpdateOverlay();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            private static void Prefix()
            {
                // Ends the flight without Stop, so there is no ZDO write or message. The ravens
                // are destroyed, while the overlay and shelf survive for the next scene.
                Active = false;
                foreach (var view in views.Values)
                {
                    if (view.Go != null)
                        UnityEngine.Object.Destroy(view.Go);
                }
                views.Clear();
                if (overlayGroup != null)
                    overlayGroup.alpha = 0f;
            }
        }
    }
}
