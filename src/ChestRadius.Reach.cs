using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree
{
    // Per-station craft-attribute radius: each CraftingStation can carry its own
    // radius in a ZDO float (synced to all clients), stepped up/down with
    // Shift+ScrollWheel while the player is standing at/hovering the station.
    // Falls back to the per-station config reach when the station has not been
    // tuned, and to the hand-crafting range for non-station contributions.

    public static class ChestRadius
    {
        /// <summary>
        /// Hand and station reach defaults, and the clamp range used for a station's own build
        /// range. Tuned radii use RadiusMin to RadiusMax instead.
        /// </summary>
        public const float AtStation = 20f;
        public const float ByHand = 10f;

        public const float Least = 10f;
        public const float Most = 24f;

        /// <summary>ZDO float key for a per-station radius. Absent/0 → fall back to config.</summary>
        public const string RadiusKey = "pt.chest.r";

        /// <summary>Smallest per-station radius you can tune down to (m).</summary>
        public const float RadiusMin = 2f;
        /// <summary>Largest per-station radius you can tune up to (m).</summary>
        public const float RadiusMax = 40f;

        public static bool Showing;

        private static GameObject markerSource;   // Forge's radius marker, cloned for the ring
        private static MaterialPropertyBlock block;

        /// <summary>
        /// Per-station radius from the ZDO, or 0 when the station has not been tuned (use
        /// the config reach). </summary>
        public static float OwnRadius(CraftingStation st)
        {
            ZNetView nv = st != null ? st.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid())
            {
                return 0f;
            }
            return nv.GetZDO().GetFloat(RadiusKey, 0f);
        }

        /// <summary>Active reach for a station: own ZDO radius (clamped) → configured build/reach range → vanilla.</summary>
        private static float StationReach(CraftingStation st, bool build)
        {
            float own = OwnRadius(st);
            if (own > 0f)
            {
                // A tuned radius is clamped on read, so out-of-range ZDO values still stay within
                // 2–40 m.
                return Mathf.Clamp(own, RadiusMin, RadiusMax);
            }

            // In build context the build-specific config wins. It falls back to the general
            // station reach when it is 0 or unset.
            float configured = build ? Plugin.ChestBuildReachStation?.Value ?? 0f : 0f;
            if (configured <= 0f)
            {
                configured = Plugin.ChestReachStation?.Value ?? 0f;
            }

            if (configured > 0f)
            {
                return configured;
            }
            // With nothing tuned or configured, the station's build range is used within 10–24 m.
            // A 40 m range gives 24.
            return Mathf.Clamp(BuildRange(st), Least, Most);
        }

        /// <summary>Read the station's own build range.</summary>
        private static float BuildRange(CraftingStation st)
        {
            ZNetView nv = st.GetComponent<ZNetView>();
            if (nv == null || nv.IsValid())
            {
                return st.GetStationBuildRange();
            }
            return st.m_rangeBuild;
        }

        private static float HandReach(bool build)
        {
            float configured = build ? Plugin.ChestBuildReachHand?.Value ?? 0f : 0f;
            if (configured <= 0f)
            {
                // If the config entry is missing, ByHand is used. A configured value of 0 or less
                // also ends at ByHand.
                configured = Plugin.ChestReachHand?.Value ?? ByHand;
            }

            if (configured > 0f)
            {
                return configured;
            }
            return ByHand;
        }

        /// <summary>True when the live placement surface is active, so radii preview rather than grant.</summary>
        public static bool Building(Player p)
        {
            // An open crafting session or inventory window means the player is not placing, even
            // when place mode is on.
            return p != null && !Crafting.crafting && p.InPlaceMode() && !InventoryGui.IsVisible();
        }

        /// <summary>True when any craft source contributes today (engine gate).</summary>
        public static bool Taken => CraftAttributes.AnyChests;

        /// <summary>Resolve the crafting station most relevant to a player for the purpose of attribute-radius tuning & ring drawing.
        /// Prefers the station the player is currently crafting at,
        /// falls back to the nearest station within its own build range,
        /// and finally returns null when nothing is anywhere near. </summary>
        public static CraftingStation StationOf(Player p)
        {
            if (p == null)
            {
                return null;
            }

            // The station the player is crafting at wins, even when a closer one exists.
            CraftingStation direct = p.GetCurrentCraftingStation();
            if (direct != null)
            {
                return direct;
            }

            CraftingStation nearest = null;
            float best = float.MaxValue;
            Vector3 origin = p.transform.position;
            foreach (CraftingStation s in CraftingStation.m_allStations)
            {
                if (s == null)
                {
                    continue;
                }
                float d = Vector3.Distance(s.transform.position, origin);
                // Beyond a station's own build range it is no attribute seat either, so it
                // cannot be tuned or ring-drawn from there.
                if (d >= s.GetStationBuildRange())
                {
                    continue;
                }
                if (d < best)
                {
                    best = d;
                    nearest = s;
                }
            }
            return nearest;
        }

        /// <summary>Active reach of one crafting station (its own tuning → vanilla rule).
        /// Null station is the hand range.</summary>
        public static float Reach(CraftingStation st)
        {
            return ReachForContext(st, false);
        }

        public static float ReachForContext(CraftingStation st, bool build)
        {
            return st == null ? HandReach(build) : StationReach(st, build);
        }

        /// <summary>Read the crafting station directly in front of the player, or null. </summary>
        public static CraftingStation Hovered(Player p)
        {
            // Hovering is ignored in place mode, so scrolling there is not taken as retuning.
            if (p == null || p.InPlaceMode())
            {
                return null;
            }

            GameObject hover = ((Humanoid)p).GetHoverObject();
            return hover == null ? null : hover.GetComponentInParent<CraftingStation>();
        }

        /// <summary>True while either Shift key is held - the tuning modifier.</summary>
        public static bool ShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        /// <summary>Shift+wheel over a hovered station retunes its radius. The wheel is read like the hotkey axes: prefer the unity input axis, fall back to the raw scroll delta so neither backend swallows it.</summary>
        public static void Wheel(CraftingStation st)
        {
            if (st == null || !ShiftHeld())
            {
                return;
            }

            float scroll = ZInput.GetMouseScrollWheel();
            // Near-zero axis values count as no input, and the raw delta is then used. Vertical
            // scroll is preferred, then horizontal.
            if (Mathf.Abs(scroll) < 0.0001f)
            {
                Vector2 raw = Input.mouseScrollDelta;
                scroll = Mathf.Abs(raw.y) > 0.0001f ? raw.y : raw.x;
            }

            if (Mathf.Abs(scroll) > 0.0001f)
            {
                // Only the sign is used, so one event moves the radius by exactly one step
                // whatever the scroll speed.
                Step(st, Mathf.Sign(scroll));
            }
        }

        /// <summary>Apply a +/- radius step to a station (1m per click) and write it back to the ZDO so every client sees the same value and it persists across restarts. </summary>
        public static void Step(CraftingStation st, float delta)
        {
            ZNetView nv = st != null ? st.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid())
            {
                return;
            }
            if (!nv.IsOwner())
            {
                // Only the owner writes the ZDO. If claiming does not take effect at once, the
                // step is dropped.
                nv.ClaimOwnership();
            }
            if (nv.IsOwner())
            {
                // The step starts from the active reach, not the stored value. Stepping an untuned
                // 15 m station up stores 16, and the result is rounded to whole metres.
                nv.GetZDO().Set(RadiusKey, Mathf.Clamp(Mathf.Round(Reach(st) + delta), RadiusMin, RadiusMax));
            }
        }

        /// <summary>World position to anchor the preview ring at: the hovered station, else the player. </summary>
        public static Vector3 Centre(CraftingStation st, Player p)
        {
            // With no station and no player, the ring is anchored at the world origin.
            return st != null ? st.transform.position : p != null ? p.transform.position : Vector3.zero;
        }

        /// <summary>Find Forge's area marker (a CircleProjector ring) as the template for the preview. </summary>
        public static GameObject MarkerSource()
        {
            if (markerSource != null)
            {
                return markerSource;
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }

            // The first listed prefab whose area marker has a CircleProjector becomes the
            // template. It is cached for later calls.
            foreach (string name in new string[] { "piece_workbench", "forge", "piece_artisanstation", "piece_stonecutter" })
            {
                GameObject prefab = scene.GetPrefab(name);
                if (prefab == null)
                {
                    continue;
                }

                CraftingStation cs = prefab.GetComponent<CraftingStation>();
                if (cs != null && cs.m_areaMarker != null && cs.m_areaMarker.GetComponent<CircleProjector>() != null)
                {
                    markerSource = cs.m_areaMarker;
                    break;
                }
            }
            return markerSource;
        }

        public static void Tint(GameObject go, Color colour)
        {
            if (go == null)
            {
                return;
            }
            if (block == null)
            {
                block = new MaterialPropertyBlock();
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }
                // The existing block is read first, so other properties on the renderer are kept.
                // The same colour goes to several common shader property names, because only the
                // one the shader uses takes effect.
                r.GetPropertyBlock(block);
                block.SetColor("_Color", colour);
                block.SetColor("_BaseColor", colour);
                block.SetColor("_TintColor", colour);
                block.SetColor("_EmissionColor", colour * 1.4f);
                r.SetPropertyBlock(block);
            }
        }

        public static void Untint(GameObject go)
        {
            if (go == null)
            {
                return;
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null)
                {
                    // Clearing the property block puts back the material's own colours.
                    r.SetPropertyBlock(null);
                }
            }
        }

        /// <summary>One marker-ring instance, owned by its caller; pools on the caller's own key.</summary>
        public sealed class Ring
        {
            private GameObject go;
            private CircleProjector circle;
            private Color tint;
            private int painted;
            private readonly bool sparks;

            public Ring(Color colour, bool sparks = true)
            {
                this.tint = colour;
                this.sparks = sparks;
            }

            public void Show(Vector3 at, float radius)
            {
                if (go == null)
                {
                    GameObject source = ChestRadius.MarkerSource();
                    if (source == null)
                    {
                        return;
                    }
                    // The clone is detached so it does not follow the prefab's hierarchy or get
                    // destroyed with it.
                    go = GameObject.Instantiate(source);
                    go.name = "PT_ChestCircle";
                    go.transform.SetParent(null);
                    circle = go.GetComponent<CircleProjector>();
                    if (!sparks)
                    {
                        foreach (ParticleSystem emitter in go.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            emitter.gameObject.SetActive(false);
                        }
                    }
                }
                // A template without a circle component cannot draw a ring, so the ring stays
                // hidden.
                if (circle == null)
                {
                    Hide();
                    return;
                }
                if (!go.activeSelf)
                {
                    go.SetActive(true);
                }
                go.transform.position = at;
                circle.m_radius = radius;
                // About three segments per metre, within 12–80. A 10 m radius gets 30 segments and
                // a 2 m radius gets 12.
                circle.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(radius * 3f), 12, 80);
                Paint();
            }

            public void Hide()
            {
                if (go != null && go.activeSelf)
                {
                    go.SetActive(false);
                }
            }

            public void Drop()
            {
                if (go != null)
                {
                    GameObject.Destroy(go);
                }
                go = null;
                circle = null;
                // The painted count resets so a ring built again is tinted fresh.
                painted = 0;
            }

            /// <summary>The cloned ring takes its child renderers lazily; repaint when that set grows so the whole ring carries the type's colour.</summary>
            private void Paint()
            {
                int count = go.transform.childCount;
                // Repainting happens only when the child count changes, not every frame.
                if (count == painted)
                {
                    return;
                }
                painted = count;
                ChestRadius.Tint(go, tint);
            }
        }
    }
}
