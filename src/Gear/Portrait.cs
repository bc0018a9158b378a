using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;

namespace PassiveTree.Gear
{
    // Shows the character in the Character Skills panel: a copy of the
    // game's player prefab stands on its own stage far below the map
    // (-2000), lit only by its own lights, and is rendered into the
    // panel's image by its own camera.
    sealed class Portrait : IDisposable
    {
        // The layer the doll, its camera and its lights share.
        const int Layer = 30;

        const int Width = 400;
        const int Height = 552;

        // The doll is rendered twice, over black and over white; where the
        // two disagree the doll is translucent, which keeps glow and
        // see-through parts intact in the composed image.
        readonly UnityEngine.GameObject stage;
        readonly Camera camera;
        readonly Light key, fill;
        readonly RenderTexture overBlack, overWhite, overWorld;
        readonly Color32[] pixels = new Color32[Width * Height];

        // The world behind the player, rendered by its own camera into
        // overWorld and shown by the backdrop behind the portrait.
        Camera world;
        RawImage backdrop;

        // Whether the world is drawn behind the portrait.
        public bool ShowBackground;
        readonly Texture2D output;
        readonly RawImage image;

        GameObject doll;
        VisEquipment vis;
        Animator animator;
        float syncAt;

        bool waitingBlack, waitingWhite;
        NativeArrayCopy black, white;

        // Maps a worn item to the item to show instead (null = as worn).
        public Func<ItemDrop.ItemData, ItemDrop.ItemData> TryOn;

        // The character faces away from the camera at 0; turned around to
        // face the viewer. Dragging the portrait turns it further (Turn).
        float yaw = 180f;
        float userYaw = 180f;

        float camSize = 1.3f;
        UnityEngine.Vector2 camPos = new UnityEngine.Vector2(0, 0.95f);

        public int LastCoverage { get; private set; } = -1;

        // A framing of the doll: the mean of the named bones' positions,
        // the orthographic size, an optional fixed facing and a lift above
        // the framed point.
        sealed class Shot
        {
            public string[] Bones;
            public float Size;
            public float? Yaw;
            // Extra height above the framed point.
            public float Lift;
            // The hand whose held item is hidden while this shot is shown.
            public string BareHand;
        }

        // The whole character.
        static readonly Shot Whole = new Shot { Size = 1.3f };

        Shot focus;
        float camSizeVel, yawVel;
        UnityEngine.Vector2 camPosVel;
        const float Glide = 0.32f;  // seconds: the glide between parts

        // The part being hovered, as a game slot (null = nothing hovered).
        Slot? focusSlot;

        // The item hovered in the backpack, as a slot, and its shot.
        Slot? bagSlot;
        Shot bagFocus;

        bool framed;
        int visSig;
        string ringKey;
        float relayerUntil;
        bool paused;
        int layered = -1;
        bool dirty = true;

        readonly HashSet<Component> anchored = new HashSet<Component>();

        static Type clothType;
        static System.Reflection.PropertyInfo clothData;
        static System.Reflection.FieldInfo clothCulling;
        static System.Reflection.FieldInfo cullingReference;
        static System.Reflection.MethodInfo clothReset;

        public Portrait(RawImage target)
        {
            image = target;
            stage = new GameObject("Selnotix portrait stage");
            stage.transform.position = new Vector3(0, -2000f, 0);

            camera = new GameObject("Portrait camera").AddComponent<Camera>();
            camera.transform.SetParent(stage.transform, false);
            camera.transform.localPosition = new Vector3(0, 0.95f, -4f);
            camera.transform.localRotation = Quaternion.identity;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.renderingPath = RenderingPath.Forward;
            camera.orthographic = true;
            camera.orthographicSize = 1.3f;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 10f;
            camera.cullingMask = 1 << Layer;
            // The camera is disabled so Unity never draws it by itself; Render calls it twice per
            // frame with different backgrounds.
            camera.enabled = false; // rendered by hand
            camera.allowHDR = false;
            camera.allowMSAA = false;
            camera.useOcclusionCulling = false;

            overBlack = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32);
            overBlack.Create();
            overWhite = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32);
            overWhite.Create();
            // An 11-11-10 float target is used where supported; RGB565 is the fallback.
            var worldFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)
                ? RenderTextureFormat.RGB111110Float
                : RenderTextureFormat.RGB565;
            overWorld = new RenderTexture(Width, Height, 24, worldFormat);
            overWorld.Create();

            // The backdrop sits just behind the portrait image, with the same layout.
            backdrop = new GameObject("Portrait backdrop", typeof(RectTransform)).AddComponent<RawImage>();
            backdrop.rectTransform.SetParent(image.rectTransform.parent, false);
            // Taking the image's sibling index pushes the image one place later, so the backdrop
            // draws behind it.
            backdrop.rectTransform.SetSiblingIndex(image.rectTransform.GetSiblingIndex());
            backdrop.rectTransform.anchorMin = image.rectTransform.anchorMin;
            backdrop.rectTransform.anchorMax = image.rectTransform.anchorMax;
            backdrop.rectTransform.pivot = image.rectTransform.pivot;
            backdrop.rectTransform.anchoredPosition = image.rectTransform.anchoredPosition;
            backdrop.rectTransform.sizeDelta = image.rectTransform.sizeDelta;
            backdrop.texture = overWorld;
            backdrop.raycastTarget = false;
            backdrop.enabled = false;

            output = new Texture2D(Width, Height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // The all-zero pixels start the image fully transparent until the first composition.
            output.SetPixels32(pixels);
            output.Apply();
            image.texture = output;

            key = MakeLight("Portrait key", new Vector3(35f, 150f, 0), 1.15f);
            fill = MakeLight("Portrait fill", new Vector3(15f, -60f, 0), 0.45f);
            // The lights stay off except during the portrait renders, so they light nothing else
            // on their layer.
            key.enabled = fill.enabled = false;

            image.gameObject.AddComponent<PortraitDrag>().Rotate = Turn;
        }

        Light MakeLight(string name, Vector3 euler, float intensity)
        {
            var light = new GameObject(name).AddComponent<Light>();
            light.transform.SetParent(stage.transform, false);
            light.transform.localRotation = Quaternion.Euler(euler);
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.cullingMask = 1 << Layer;
            light.shadows = LightShadows.None;
            return light;
        }

        // The framing for a slot's marker.
        static Shot ShotFor(Slot s)
        {
            switch (s)
            {
                case Slot.Helmet:                 return new Shot { Bones = new[] { "Head" }, Size = 0.34f, Lift = 0.06f };
                case Slot.Chest:                  return new Shot { Bones = new[] { "Spine2" }, Size = 0.62f };
                case Slot.Legs:                   return new Shot { Bones = new[] { "LeftLeg", "RightLeg", "Hips" }, Size = 0.72f };
                case Slot.Cape:                   return new Shot { Bones = new[] { "Spine2" }, Size = 0.72f, Yaw = 0f };
                case Slot.Quiver:
                case Slot.Arrow0:
                case Slot.Arrow1:
                case Slot.Arrow2:
                                                  return new Shot { Bones = new[] { "Spine1" }, Size = 0.62f, Yaw = 0f };
                case Slot.Belt:
                case Slot.Utility:
                case Slot.UtilityWisp:
                case Slot.UtilityWishbone:
                case Slot.Tome:                   return new Shot { Bones = new[] { "Hips" }, Size = 0.42f, Lift = 0.08f };
                case Slot.Earring:                return new Shot { Bones = new[] { "Head" }, Size = 0.34f, Lift = 0.06f };
                case Slot.Trinket:
                case Slot.Trinket2:
                case Slot.Trinket3:
                case Slot.TrinketHand:            return new Shot { Bones = new[] { "Neck", "Spine2" }, Size = 0.42f };
                case Slot.RightHand:              return new Shot { Bones = new[] { "RightHand" }, Size = 0.5f };
                case Slot.LeftHand:               return new Shot { Bones = new[] { "LeftHand" }, Size = 0.5f };
            }
            // A ring marker: the hand and finger the ring is on, with
            // whatever is held in that hand hidden.
            if (s >= Slot.Ring0 && s <= Slot.Ring9)
            {
                // Ring0 to Ring9 must be consecutive in the enum, so the seat runs from 0 to 9.
                int seat = (int)s - (int)Slot.Ring0;
                string hand = Rings.HandOfSeat(seat);
                string finger = Rings.FingerOfSeat(seat);

                return new Shot
                {
                    Bones = new[] { hand, finger },
                    Size = 0.3f,
                    Yaw = hand == "LeftHand" ? 245f : 115f,
                    BareHand = hand,
                };
            }
            // Slots without a framing give null, so the view stays on the whole character.
            return null;
        }

        // Hovering a part glides the view to a close-up of it; leaving it
        // glides back to the whole character.
        public void Focus(Slot? slot)
        {
            // With hover-follow off, a hover is treated like leaving, and the view glides back to
            // the whole character.
            if (!Module.CameraFollowsHoverOn) slot = null;
            focusSlot = slot;
            focus = slot.HasValue ? ShotFor(slot.Value) : null;
            dirty = true;
            syncAt = 0;
        }

        // True while a part is held in focus.
        internal bool Focused => (focus ?? bagFocus) != null;

        // Focus the part that the item hovered in the backpack is worn on.
        public void FocusBackpack(ItemDrop.ItemData item)
        {
            Slot? s = Module.CameraFollowsHoverOn ? SlotOfItem(item) : null;
            // The backpack hover fires often; an unchanged slot does not mark the portrait dirty.
            if (s == bagSlot) return;
            bagSlot = s;
            bagFocus = s.HasValue ? ShotFor(s.Value) : null;
            dirty = true;
            syncAt = 0;
        }

        // The slot the item occupies or would occupy.
        static Slot? SlotOfItem(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return null;
            // Every ring item maps to Ring0; the framing is always the first seat, whichever seat
            // the ring would take.
            if (Rings.Is(item) || State.IsRingItem(item)) return Slot.Ring0;
            if (Belts.Is(item)) return Slot.Belt;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:    return Slot.Helmet;
                case ItemDrop.ItemData.ItemType.Chest:     return Slot.Chest;
                case ItemDrop.ItemData.ItemType.Legs:      return Slot.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder:  return Slot.Cape;
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                                                           return Slot.LeftHand;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:      return Slot.RightHand;
                case ItemDrop.ItemData.ItemType.Ammo:      return Slot.Arrow0;
                case ItemDrop.ItemData.ItemType.Trinket:   return Slot.Trinket;
                case ItemDrop.ItemData.ItemType.Utility:
                    // A wisp lantern, a wishbone and a tome each have their
                    // own slot; everything else is the plain one.
                    return State.UtilitySlotFor(item) ?? Slot.Utility;
            }
            return null;
        }

        // Position and scale: the orthographic framing and the doll's
        // facing, smoothed towards the current shot.
        void Glider()
        {
            // A part hovered in the panel wins over the backpack hover, which wins over the whole
            // character.
            var shot = focus ?? bagFocus ?? Whole;

            // The framed point: the mean of the shot's bones, in the
            // stage's own space.
            var target = new Vector2(0, 0.95f);
            // If the doll is missing or none of the bones are found, the framed point stays at the
            // default height of 0.95.
            if (shot.Bones != null && (bool)doll)
            {
                var sum = Vector3.zero;
                int count = 0;
                foreach (var name in shot.Bones)
                {
                    var bone = Utils.FindChild(doll.transform, name, Utils.IterativeSearchType.DepthFirst);
                    if ((bool)bone)
                    {
                        sum += stage.transform.InverseTransformPoint(bone.position);
                        count++;
                    }
                }
                if (count > 0)
                {
                    var mean = sum / count;
                    target = new Vector2(mean.x, mean.y + shot.Lift);
                }
            }
            // Smooth damping in real seconds, capped.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            bool moving = false;
            // A shot with no fixed facing returns to the angle the user last dragged to.
            float goal = shot.Yaw ?? userYaw;
            if (Mathf.Abs(Mathf.DeltaAngle(yaw, goal)) > 0.05f)
            {
                // Repeat keeps yaw within 0 to 360, as Turn does.
                yaw = Mathf.Repeat(Mathf.SmoothDampAngle(yaw, goal, ref yawVel, Glide, float.PositiveInfinity, dt), 360f);
                if ((bool)doll) doll.transform.localRotation = Quaternion.Euler(0, yaw, 0);
                moving = true;
            }
            if ((camPos - target).sqrMagnitude > 1e-7f || Mathf.Abs(camSize - shot.Size) > 0.0001f)
            {
                camPos = Vector2.SmoothDamp(camPos, target, ref camPosVel, Glide, float.PositiveInfinity, dt);
                camSize = Mathf.SmoothDamp(camSize, shot.Size, ref camSizeVel, Glide, float.PositiveInfinity, dt);
                moving = true;
            }
            // With a fixed framing the smoothing still runs but does not move the camera.
            if (!framed)
            {
                camera.orthographicSize = camSize;
                camera.transform.localPosition = new Vector3(camPos.x, camPos.y, -4f);
            }
            if (moving) dirty = true;
        }

        void Spawn()
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
            if (!prefab && Game.instance) prefab = Game.instance.m_playerPrefab;
            if (!prefab) return;

            // The copy is made under an inactive holder so that nothing on
            // it wakes before it has been stripped.
            var holder = new GameObject("Portrait doll holder");
            holder.SetActive(false);
            // The holder is inactive, so Awake and OnEnable on the copy's components do not run
            // while it is being stripped.
            holder.transform.SetParent(stage.transform, false);
            doll = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            doll.name = "Selnotix portrait doll";

            // Remove every game behaviour except VisEquipment and the
            // ZNetView; Unity's own, the cloth and text components stay.
            foreach (var component in doll.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // VisEquipment builds the worn gear, and the ZNetView is kept with it.
                if (component is VisEquipment || component is ZNetView) continue;
                var ns = component.GetType().Namespace ?? "";
                // Unity, MagicaCloth and TextMeshPro components stay; the cloth needs to keep
                // running to move on the doll.
                if (ns.StartsWith("UnityEngine") || ns.StartsWith("MagicaCloth") || ns.StartsWith("TMPro"))
                    continue;
                // DestroyImmediate is used because the components must be gone before the doll is
                // activated later in this method.
                UnityEngine.Object.DestroyImmediate(component);
            }

            // The doll is a purely visual copy: no colliders, bodies or sounds.
            foreach (var col in doll.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(col);
            foreach (var rb in doll.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);
            foreach (var aud in doll.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(aud);

            doll.SetActive(false);
            doll.transform.SetParent(stage.transform, false);
            doll.transform.localPosition = Vector3.zero;
            doll.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            UnityEngine.Object.Destroy(holder);
            // Woken with its network view kept out of the game's network.
            ZNetView.m_forceDisableInit = true;
            try { doll.SetActive(true); }
            finally { ZNetView.m_forceDisableInit = false; }

            vis = doll.GetComponent<VisEquipment>();
            animator = doll.GetComponentInChildren<Animator>();
            if (animator)
            {
                animator.fireEvents = false;
                animator.updateMode = AnimatorUpdateMode.Normal;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            // Fast-forward the animator so the doll is shown settled.
            if (animator)
            {
                // Twelve half-second steps run the animator six seconds ahead, past the start of
                // its idle state.
                for (int i = 0; i < 12; i++) animator.Update(0.5f);
            }

            // Snap, do not glide: a fresh doll has no trustworthy prior pose.
            syncAt = 0;
            Module.ReportPortrait(vis != null, animator != null);
        }

        // Mirror the player's worn gear, as the player's ZDO carries it,
        // onto the doll, with any item being tried on in its place.
        void Sync(Player p)
        {
            // The Hidden marker stands for an empty slot and maps to hash 0 and variant 0, the
            // same values the ZDO uses for nothing worn.
            int Hash(ItemDrop.ItemData skin) =>
                skin != State.Hidden ? State.Prefab(skin).GetStableHashCode() : 0;
            int Variant(ItemDrop.ItemData skin) =>
                skin != State.Hidden ? skin.m_variant : 0;

            var zdo = p.m_nview ? p.m_nview.GetZDO() : null;
            if (zdo == null || !vis) return;

            int right = zdo.GetInt(ZDOVars.s_rightItem, 0);
            int left = zdo.GetInt(ZDOVars.s_leftItem, 0);
            int chest = zdo.GetInt(ZDOVars.s_chestItem, 0);
            int leg = zdo.GetInt(ZDOVars.s_legItem, 0);
            int helmet = zdo.GetInt(ZDOVars.s_helmetItem, 0);
            int cape = zdo.GetInt(ZDOVars.s_shoulderItem, 0);
            int utility = zdo.GetInt(ZDOVars.s_utilityItem, 0);
            int trinket = zdo.GetInt(ZDOVars.s_trinketItem, 0);
            int capeVar = zdo.GetInt(ZDOVars.s_shoulderItemVariant, 0);
            int leftVar = zdo.GetInt(ZDOVars.s_leftItemVariant, 0);

            // TryOn gets each worn item, which may be null for an empty slot; a null result keeps
            // the value from the ZDO.
            if (TryOn != null)
            {
                ItemDrop.ItemData o;
                if ((o = TryOn(p.m_helmetItem)) != null) helmet = Hash(o);
                if ((o = TryOn(p.m_chestItem)) != null) chest = Hash(o);
                if ((o = TryOn(p.m_legItem)) != null) leg = Hash(o);
                if ((o = TryOn(p.m_shoulderItem)) != null) { cape = Hash(o); capeVar = Variant(o); }
                if ((o = TryOn(p.m_utilityItem)) != null) utility = Hash(o);
                if ((o = TryOn(p.m_trinketItem)) != null) trinket = Hash(o);
                if ((o = TryOn(p.m_rightItem)) != null) right = Hash(o);
                if ((o = TryOn(p.m_leftItem)) != null) { left = Hash(o); leftVar = Variant(o); }
            }

            // A ring shot hides the item held in that hand, so the ring
            // alone is shown.
            var focusNow = focus ?? bagFocus;
            // Clearing the held item here takes effect on the next sync; Focus and FocusBackpack
            // set syncAt to 0 to bring that sync forward.
            if (focusNow?.BareHand == "RightHand") right = 0;
            if (focusNow?.BareHand == "LeftHand") left = 0;

            vis.SetRightItem(right, zdo.GetInt(ZDOVars.s_rightItemQuality, 0));
            vis.SetLeftItem(left, leftVar, zdo.GetInt(ZDOVars.s_leftItemQuality, 0));
            vis.SetChestItem(chest);
            vis.SetLegItem(leg);
            vis.SetHelmetItem(helmet);
            vis.SetShoulderItem(cape, capeVar, zdo.GetInt(ZDOVars.s_shoulderItemQuality, 0));
            vis.SetUtilityItem(utility);
            var trinketPrefab = trinket != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(trinket) : null;
            // The trinket is passed by prefab name; an empty name is used when nothing is worn or
            // the prefab is unknown.
            vis.SetTrinketItem(trinketPrefab ? trinketPrefab.name : "");
            vis.SetLeftBackItem(zdo.GetInt(ZDOVars.s_leftBackItem, 0), zdo.GetInt(ZDOVars.s_leftBackItemVariant, 0), zdo.GetInt(ZDOVars.s_leftBackItemQuality, 0));
            vis.SetRightBackItem(zdo.GetInt(ZDOVars.s_rightBackItem, 0), zdo.GetInt(ZDOVars.s_rightBackItemQuality, 0));
            vis.SetBeardItem(zdo.GetInt(ZDOVars.s_beardItem, 0));
            vis.SetHairItem(zdo.GetInt(ZDOVars.s_hairItem, 0));
            vis.SetModel(zdo.GetInt(ZDOVars.s_modelIndex, 0));
            vis.SetSkinColor(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one));
            vis.SetHairColor(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one));

            // A change of gear or rings re-layers the doll for half a
            // second, while the new attachments are built.
            int sig = right ^ (left * 3) ^ (chest * 7) ^ (leg * 11) ^ (helmet * 13) ^ (cape * 17) ^ (utility * 19) ^ (trinket * 23) ^ (capeVar * 29) ^ (leftVar * 31);
            if (sig != visSig)
            {
                visSig = sig; relayerUntil = Time.unscaledTime + 0.5f;
            }
            // Rings are outside the ZDO gear values, so their own key is compared as well.
            string key = Rings.WornKey(p);
            if (key != ringKey)
            {
                ringKey = key; relayerUntil = Time.unscaledTime + 0.5f;
            }
            Rings.ShowOn(vis, key);
        }

        public void Show(bool on)
        {
            if ((bool)image && image.enabled != on) image.enabled = on;
            if ((bool)backdrop)
            {
                // The backdrop follows the portrait AND the setting.
                bool want = on && ShowBackground;
                if (backdrop.enabled != want) backdrop.enabled = want;
            }
        }

        // Put the stage to sleep, keeping the doll's animation state.
        public void Hide()
        {
            // Hiding twice, or with no doll, does nothing.
            if (!doll || paused) return;

            // keepAnimatorStateOnDisable keeps the pose when the stage goes inactive, so Wake can
            // pick up from it.
            foreach (var animator in doll.GetComponentsInChildren<Animator>(true))
                animator.keepAnimatorStateOnDisable = true;
            key.enabled = fill.enabled = false;
            if (stage) stage.SetActive(false);
            paused = true;
            // Marked dirty, so the first tick after waking renders.
            dirty = true;
        }

        void Wake()
        {
            paused = false;
            if (stage) stage.SetActive(true);

            foreach (var animator in doll.GetComponentsInChildren<Animator>(true))
            {
                if (animator.enabled) continue;
                animator.enabled = true;
            }
            if (animator)
            {
                for (int i = 0; i < 12; i++) animator.Update(0.5f);
            }

            // The cloth anchors are set again after waking, in case the cloth reset when the stage
            // was turned off.
            anchored.Clear();
            syncAt = 0;

            // Make the layer pass look again.
            layered = -1;
        }

        // Live state: what Tick is doing to the doll.
        internal string Running()
        {
            int cams = (camera && camera.isActiveAndEnabled ? 1 : 0) + (world && world.isActiveAndEnabled ? 1 : 0);
            int lights = (key && key.isActiveAndEnabled ? 1 : 0) + (fill && fill.isActiveAndEnabled ? 1 : 0);
            int renderers = 0, animators = 0, cloths = 0;
            if ((bool)doll)
            {
                foreach (var r in doll.GetComponentsInChildren<Renderer>(false))
                    if (r.enabled && r.gameObject.activeInHierarchy) renderers++;
                foreach (var a in doll.GetComponentsInChildren<Animator>(false))
                    if (a.isActiveAndEnabled) animators++;
                if (clothType != null)
                    foreach (var c in doll.GetComponentsInChildren(clothType, false))
                        if (c is Behaviour b && b.isActiveAndEnabled) cloths++;
            }
            return "stage " + ((bool)stage && stage.activeInHierarchy ? "active" : "asleep") +
                   ", doll " + ((bool)doll ? (doll.activeInHierarchy ? "active" : "asleep") : "none") +
                   ", cameras enabled " + cams + " (all render by hand), lights on " + lights +
                   ", active renderers " + renderers + ", animators " + animators + ", cloth " + cloths;
        }

        // No doll yet, or the doll is asleep.
        internal bool Asleep => !(bool)doll || !doll.activeInHierarchy;

        public void Tick(Player p)
        {
            // Wake runs before the doll check, so a paused doll is woken, not spawned again.
            if ((bool)doll && paused) Wake();
            if (!doll) Spawn();
            if (!doll) return;

            const float EverySeconds = 0.15f;
            if (Time.unscaledTime >= syncAt)
            {
                Sync(p);
                AnchorCloth();
                syncAt = Time.unscaledTime + EverySeconds;
            }

            // New attachments only get the portrait's layer when the
            // hierarchy has changed, or shortly after a change of gear.
            int hash = doll.transform.hierarchyCount;
            // hierarchyCount changes whenever attachments are added or removed; the half-second
            // window after a gear change also covers attachments that are swapped without changing
            // the count.
            if (hash != layered || Time.unscaledTime < relayerUntil)
            {
                layered = hash;
                dirty = true;
                foreach (var t in doll.GetComponentsInChildren<Transform>(true))
                    if (t.gameObject.layer != Layer) t.gameObject.layer = Layer;
            }

            Glider();

            // The backdrop follows the setting each tick, while Show also hides it together with
            // the portrait.
            if ((bool)backdrop) backdrop.enabled = ShowBackground;

            // Counts as moving only while a glide is still under way, judged by the smoothing
            // velocities.
            bool moving = dirty && (camPosVel.sqrMagnitude > 1e-6f || Mathf.Abs(camSizeVel) > 1e-4f || Mathf.Abs(yawVel) > 1e-2f);

            // Rendering is throttled to RenderEvery, and skipped while a
            // readback is still pending.
            if (!dirty && Time.unscaledTime < renderAt) return;
            // Clearing renderAt means the next tick renders without waiting for the throttle, so a
            // glide plays smoothly.
            if (moving) renderAt = 0; // a glide in motion is not throttled
            // While a readback is pending no render starts, because a new render would overwrite
            // the targets being read; dirty stays set so the skipped frame is rendered later.
            if (waitingBlack || waitingWhite) return;
            dirty = false;
            renderAt = Time.unscaledTime + RenderEvery;
            if (ShowBackground) Scenery(p);
            Render();
        }

        public int Draws { get; private set; }

        const float RenderEvery = 0.1f;
        float renderAt;
        public int AnchoredCloths => anchored.Count;

        // Turn further around, from the drag handler.
        public void Turn(float degrees)
        {
            // Dragging to the right lowers the yaw. The result becomes the resting facing, which
            // shots without a fixed yaw return to.
            yaw = Mathf.Repeat(yaw - degrees, 360f);
            dirty = true;
            if (doll) doll.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            userYaw = yaw;
        }

        public float Yaw => yaw;

        // A fixed camera framing; 0 restores the derived framing.
        internal void Frame(float size, float height)
        {
            // A size of 0 or less turns the fixed framing off and puts the camera back at the
            // default 1.3 size and 0.95 height.
            framed = size > 0;
            camera.orthographicSize = size > 0 ? size : 1.3f;
            camera.transform.localPosition = new Vector3(0, size > 0 ? height : 0.95f, -4);
            camSize = camera.orthographicSize;
            camPos = new UnityEngine.Vector2(0, camera.transform.localPosition.y);
        }

        // The doll's hair and beard, and how far each one's bounds centre
        // sits from the helmet attach point.
        internal (string hair, float hairOff, string beard, float beardOff) HeadAttachment()
        {
            string Name(int hash)
            {
                var g = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
                return g ? g.name : "";
            }
            if (!vis) return ("", -1, "", -1);
            var head = vis.m_helmet;
            float Off(GameObject go)
            {
                if (!go || !head) return -1;
                var rs = go.GetComponentsInChildren<Renderer>(true);
                // -1 means no measurement: missing object, no helmet point, or no renderers.
                if (rs.Length == 0) return -1;
                var bounds = rs[0].bounds;
                foreach (var r in rs) bounds.Encapsulate(r.bounds);
                return Vector3.Distance(bounds.center, head.position);
            }
            return (Name(vis.m_currentHairItemHash), Off(vis.m_hairItemInstance), Name(vis.m_currentBeardItemHash), Off(vis.m_beardItemInstance));
        }

        // MagicaCloth culls by distance from its reference object; each
        // cloth on the doll gets the portrait's camera as that reference
        // and is reset once.
        void AnchorCloth()
        {
            if (clothType == null)
            {
                clothType = AccessTools.TypeByName("MagicaCloth2.MagicaCloth");
                if (clothType == null) return;
                clothData = clothType.GetProperty("SerializeData");
                clothReset = clothType.GetMethod("ResetCloth", new[] { typeof(bool) });

                clothCulling = clothData?.PropertyType.GetField("cullingSettings");
                cullingReference = clothCulling?.FieldType.GetField("distanceCullingReferenceObject");
            }
            // If MagicaCloth is missing or its members cannot be found by reflection, cloth is
            // left as it is.
            if (clothData == null || clothCulling == null || cullingReference == null) return;

            // Forget destroyed cloths.
            anchored.RemoveWhere(c => !c);
            foreach (var cloth in doll.GetComponentsInChildren(clothType, true))
            {
                if (anchored.Contains(cloth)) continue;
                try
                {
                    var data = clothData.GetValue(cloth);
                    var culling = clothCulling.GetValue(data);
                    if (culling == null) continue;
                    // Cloth culls by distance from its reference object. The doll is 2000 below
                    // the player, so with the game's camera as reference it would be culled; the
                    // portrait camera is next to it.
                    cullingReference.SetValue(culling, camera.gameObject);
                    clothReset?.Invoke(cloth, new object[] { false });
                    anchored.Add(cloth);
                }
                catch (Exception e)
                {
                    Module.Log("Portrait cloth: " + e.Message);
                    // A cloth that throws is still added, so the failure is logged once.
                    anchored.Add(cloth); // one throw is not retried every tick
                }
            }
        }

        // Render the world in front of the player into overWorld, for the
        // backdrop.
        void Scenery(Player p)
        {
            var main = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (!main) return;
            if (!world)
            {
                world = new GameObject("Portrait scenery camera").AddComponent<Camera>();
                world.transform.SetParent(stage.transform, false);
                world.CopyFrom(main);
                world.enabled = false; // only rendered on our own schedule
                world.targetTexture = overWorld;
                // The portrait layer is removed from the scenery camera, so the doll never shows
                // in its own backdrop.
                world.cullingMask = main.cullingMask & ~(1 << Layer);
                world.fieldOfView = 55;
                world.nearClipPlane = 0.3f;
            }

            // Horizontal only: the player's look direction without its tilt.
            var ahead = p.GetLookDir();
            ahead.y = 0;
            // If the player looks almost straight up or down, the flat direction is near zero, so
            // the body's forward is used.
            if (ahead.sqrMagnitude < 0.01f) ahead = p.transform.forward;
            ahead.Normalize();

            world.transform.position = p.GetEyePoint() + ahead * 0.6f;
            // The camera is set 0.6 ahead of the eye and tilted 4 degrees down, so the player's
            // own body stays out of the backdrop.
            world.transform.rotation = Quaternion.LookRotation(ahead) * Quaternion.Euler(4f, 0, 0);
            world.Render(); // explicit, not a render at whatever point Update runs
        }

        void Render()
        {
            var sun = EnvMan.instance ? EnvMan.instance.m_dirLight : null;
            bool sunOn = sun && sun.enabled;
            bool fog = RenderSettings.fog;
            var ambientMode = RenderSettings.ambientMode;
            var ambient = RenderSettings.ambientLight;
            var ambientEquator = RenderSettings.ambientEquatorColor;
            var ambientGround = RenderSettings.ambientGroundColor;
            float ambientIntensity = RenderSettings.ambientIntensity;
            var harmonics = RenderSettings.ambientProbe;
            var renderSun = RenderSettings.sun;
            try
            {
                // The sun, fog and scene ambient are switched to the portrait's setup only for
                // these two renders; the finally block restores every saved setting even if a
                // render throws, so the game's own view is unchanged.
                if (sun) sun.enabled = false; // light comes from the doll's own lights only
                key.enabled = fill.enabled = true;
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.55f, 0.53f, 0.5f);

                // Both renders and the readback happen together, so the black and white images
                // always show the same pose.
                if (!waitingBlack && !waitingWhite)
                {
                    Draws++;
                    // The two backgrounds differ only in colour, with alpha 0 in both, so any
                    // difference between the renders comes from the doll's transparency.
                    camera.backgroundColor = new Color(0, 0, 0, 0);
                    camera.targetTexture = overBlack;
                    camera.Render();
                    camera.backgroundColor = new Color(1, 1, 1, 0);
                    camera.targetTexture = overWhite;
                    camera.Render();
                    Read();
                }
            }
            finally
            {
                key.enabled = fill.enabled = false;
                if (sun) sun.enabled = sunOn;
                RenderSettings.fog = fog;
                RenderSettings.ambientMode = ambientMode;
                RenderSettings.ambientLight = ambient;
                RenderSettings.ambientEquatorColor = ambientEquator;
                RenderSettings.ambientGroundColor = ambientGround;
                RenderSettings.ambientIntensity = ambientIntensity;
                RenderSettings.ambientProbe = harmonics;
                RenderSettings.sun = renderSun;
            }
        }

        void Read()
        {
            // Asynchronous readback where the GPU supports it; otherwise
            // the two targets are read back synchronously.
            if (SystemInfo.supportsAsyncGPUReadback)
            {
                // Both flags are set before either request is made, so Tick and Render skip new
                // renders until both callbacks have run.
                waitingBlack = waitingWhite = true;
                AsyncGPUReadback.Request(overBlack, 0, TextureFormat.RGBA32, r =>
                    {
                        // On a readback error the previous pixels are kept and the wait flag is
                        // still cleared, so rendering never stalls on a failed request.
                        if (!r.hasError) black.Take(r);
                        waitingBlack = false;
                        Compose();
                    });
                AsyncGPUReadback.Request(overWhite, 0, TextureFormat.RGBA32, r =>
                    {
                        if (!r.hasError) white.Take(r);
                        waitingWhite = false;
                        Compose();
                    });
                return;
            }

            var old = RenderTexture.active;
            // The fallback path reads synchronously, stalling the CPU; a temporary texture is made
            // and destroyed each time.
            var tex = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
            try
            {
                RenderTexture.active = overBlack;
                tex.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
                black.Set(tex.GetPixels32());
                RenderTexture.active = overWhite;
                tex.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
                white.Set(tex.GetPixels32());
            }
            finally
            {
                RenderTexture.active = old;
                UnityEngine.Object.Destroy(tex);
            }
            Compose();
        }

        // Combine the two renders: the difference between the white and
        // the black render is how transparent a pixel is, and the black
        // render is the doll's colour, premultiplied by its opacity.
        void Compose()
        {
            // Each readback callback calls Compose; it only runs once both renders have arrived,
            // so a frame is never built from one new and one stale render.
            if (waitingBlack || waitingWhite || black.Data == null || white.Data == null || !output) return;
            var blacks = black.Data;
            var whites = white.Data;
            int visible = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                var b = blacks[i];
                var wh = whites[i];
                // Transparency here is the opacity: a pixel that renders the same over black and
                // white (difference 0) gets 255, and one that follows the background fully
                // (difference 255) gets 0. Example: black 40, white 240 gives a difference of 200
                // and an opacity of 55.
                int transparency = 255 - Mathf.Clamp(Math.Max(wh.r - b.r, Math.Max(wh.g - b.g, wh.b - b.b)), 0, 255);
                // Pixels at opacity 2 or less are written as fully clear, which also keeps the
                // un-premultiply below from dividing by zero or by a tiny number.
                if (transparency <= 2) { pixels[i] = default; continue; }
                visible++;

                // Un-premultiply: black carried exactly the doll's own contribution.
                pixels[i] = new Color32(
                    (byte)Math.Min(255, b.r * 255 / transparency),
                    (byte)Math.Min(255, b.g * 255 / transparency),
                    (byte)Math.Min(255, b.b * 255 / transparency),
                    (byte)transparency);
            }
            LastCoverage = visible;

            output.SetPixels32(pixels);
            output.Apply(false);
        }

        public void Dispose()
        {
            // The image texture is cleared only if it still points at output, so a texture set by
            // other code is left alone.
            if ((bool)image && image.texture == (Texture)output) image.texture = null;
            if ((bool)camera) camera.targetTexture = null;
            foreach (var rt in new[] { overBlack, overWhite, overWorld })
            {
                if (!rt) continue;
                // An active render texture is unset before release, so Unity is not left pointing
                // at a freed target.
                if (RenderTexture.active == rt) RenderTexture.active = null;
                rt.Release();
                UnityEngine.Object.Destroy(rt);
            }
            if (output) UnityEngine.Object.Destroy(output);
            if ((bool)backdrop) UnityEngine.Object.Destroy(backdrop.gameObject);
            if (stage) UnityEngine.Object.Destroy(stage);
        }

        // A copy of a readback's pixels.
        struct NativeArrayCopy
        {
            public Color32[] Data;

            public bool Take(AsyncGPUReadbackRequest r)
            {
                var data = r.GetData<Color32>(0);
                // The buffer is reused while the size stays the same, and reallocated only when
                // the readback length changes.
                if (Data == null || Data.Length != data.Length) Data = new Color32[data.Length];
                data.CopyTo(Data);
                return true;
            }

            public void Set(Color32[] values)
            {
                // The synchronous path keeps the array as passed, with no copy.
                Data = values;
            }
        }
    }
}
