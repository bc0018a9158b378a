/*
 * Builds and drives a standalone totem that starts a MirrorEncounter. Create makes the object with
 * a collider and MirrorOwn, parents it to the room and faces it toward a point. Build then carves
 * the goblin totem model under a "body" child, wraps it in a tinted shroud material, and adds a
 * point light and a hum loop. Hover text shows the roster at the totem's level and offers Use only
 * while the record is neither running nor cleared, and Interact then calls record.Begin. Update
 * reads the record's Closed and Cleared flags to spin, slow or sink the body, and scales light,
 * veil and hum with those flags and with the flare set by Spat.
 */
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    // A Looking-Glass Totem set somewhere in the world, to call its room up when the player comes to it.
    //
    // Until it is woken, what is shown there is its roster: the same list the room's own totem shows (MirrorTotem).
    public sealed class MirrorEventTotem : MonoBehaviour, Hoverable, Interactable
    {
        // on top of its pedestal the prefab is just over two metres: carve the model down into it
        private const float Tall = 2.6f;
        /// <summary>
        /// Height of the body above the origin while awake. Sinking takes it down to zero.
        /// </summary>
        private const float Hover = 0.4f;

        /// <summary>
        /// The encounter this totem starts, whose flags drive its look. Without one, the hover text
        /// is empty and Update does nothing.
        /// </summary>
        private MirrorEncounter record;
        /// <summary>
        /// Level passed to MirrorTotem.Lines for the roster.
        /// </summary>
        private int level;

        private Transform body;
        private Light lamp;
        private Material shroud;
        private AudioSource hum;
        private float speed = 9f;        // turning speed, degrees a second
        /// <summary>
        /// turned accumulates yaw in degrees. flare decays at 1.6 a second, and sunk goes from 0 to
        /// 1 over two seconds once the record is cleared. seed offsets the bobbing so separate
        /// totems do not move together.
        /// </summary>
        private float turned, flare, sunk, seed;

        // Where the call leaves the totem from: up, near the top of it.
        public Vector3 Mouth => body != null ? body.position + Vector3.up * Tall * 0.72f : transform.position + Vector3.up * (Tall * 0.72f + Hover);

        /// <summary>
        /// Faces the flat direction toward face, or uses the identity rotation when face is within
        /// 0.1 m of at. A failure in Build is logged and the bare totem is still returned, so it
        /// can still be used.
        /// </summary>
        public static MirrorEventTotem Create(Transform room, Vector3 at, Vector3 face, MirrorEncounter record, int level)
        {
            var go = new GameObject("PoV_MirrorEventTotem");
            go.transform.SetParent(room, true);
            var f = face - at; f.y = 0;
            go.transform.SetPositionAndRotation(at, f.sqrMagnitude > 0.01f ? Quaternion.LookRotation(f) : Quaternion.identity);
            go.AddComponent<MirrorOwn>(); // so a builder's ray does not raise it
            var col = go.AddComponent<CapsuleCollider>();
            col.radius = 0.55f; col.height = 3f; col.center = new Vector3(0, 1.5f, 0);
            var t = go.AddComponent<MirrorEventTotem>();
            t.record = record; t.level = level;
            try { t.Build(); } catch (System.Exception e) { Plugin.Log?.LogWarning("[Mirror] event totem: " + e.Message); }
            return t;
        }

        private void Build()
        {
            // A random 0–20 phase for the idle sway.
            seed = Random.value * 20f;
            // the goblin totem, carved down to a body that can turn and float
            var go = new GameObject("body");
            go.transform.SetParent(transform, false);
            body = go.transform;
            var src = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("GoblinTotem") : null;
            if (src != null)
            {
                MirrorTotemStand.Carve(src, go);
                // Scaled by Tall/1.9, about 1.37.
                go.transform.localScale = Vector3.one * (Tall / 1.9f);
            }

            // its own shroud, in blue-grey bands
            var mat = MirrorShroud.Look;
            if (mat != null)
            {
                shroud = new Material(mat) { name = "PoV_MirrorEventTotemShroud" };
                shroud.SetColor("_Color", new Color(0.36f, 0.41f, 0.48f, 1f));   // a steel cast, like the fog that comes up over the water
                shroud.SetFloat("_Veil", 0.3f);
                shroud.SetFloat("_Wisps", 1.1f);
                // The rim is off when MirrorLooks.Current is above zero, and 0.7 otherwise.
                shroud.SetFloat("_Rim", MirrorLooks.Current > 0 ? 0f : 0.7f);
                shroud.SetFloat("_Puff", 0.02f);
                MirrorShroud.Wrap(go, null, shroud);
            }

            var lightGo = new GameObject("light");
            lightGo.transform.SetParent(go.transform, false);
            lightGo.transform.localPosition = new Vector3(0, 1.33f, 0);
            lamp = lightGo.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(0.55f, 0.75f, 1f);
            lamp.range = 8f; lamp.intensity = 1.2f;
            lamp.shadows = LightShadows.None;

            hum = MirrorSound.Loop(MirrorSound.TotemHum, transform);
        }

        // A flare when it sends one out; a boss flares it harder.
        public void Spat(bool boss) { flare = boss ? 1.6f : 1f; }

        public string GetHoverName() { return Localization.instance.Localize(L.Id("item.PT_MirrorTotem.name", "Looking-Glass Totem")); }

        // While it waits, the same roster the room itself shows, plus the one thing the player can do to it:
        // once it is cleared, a second look only says it is empty.
        private bool Waits => record != null && !record.Running && !record.Cleared;
        public string GetHoverText()
        {
            if (record == null) return "";
            // The roster lines always come first. Once cleared, the whole text is replaced by the
            // name and "Empty".
            var s = GetHoverName() + "\n" + MirrorTotem.Lines(MirrorTotem.Read(record.Roster), level);
            if (Waits) s += "\n[<color=yellow><b>$KEY_Use</b></color>] " + L.Id("enc.mirror.event.wake", "Wake the totem");
            else if (record.Cleared) s = GetHoverName() + "\n" + L.Id("enc.mirror.event.empty", "Empty");
            return Localization.instance.Localize(s);
        }

        public float GetHoverOffset() { return 0f; }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // E wakes it. Only while it waits: a second E while it runs is not a second glass, and one cleared is not reopened by it.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key, another user or a record that is not waiting all return false.
            if (hold || user != Player.m_localPlayer || !Waits) return false;
            record.Begin();
            return true;
        }

        private void Update()
        {
            if (body == null || record == null) return;
            float dt = Time.deltaTime, t = Time.time + seed;
            bool asleep = record.Closed, gone = record.Cleared;

            // it spins up when its glass closes, and stops and sinks once it is cleared
            flare = Mathf.MoveTowards(flare, 0, dt * 1.6f);
            // Yaw speed heads toward 150 degrees a second while closed, 0 once cleared and 9
            // otherwise, changing by 90 each second. Going from 9 to 150 takes about 1.6 s.
            speed = Mathf.MoveTowards(speed, asleep ? 150f : gone ? 0f : 9f, dt * 90f);
            turned += speed * dt;
            sunk = Mathf.MoveTowards(sunk, gone ? 1f : 0f, dt * 0.5f);

            // The growth swells and fades as flare decays: the sine is 0 at flare 1 and at 0, and
            // peaks at 0.5 with 0.16·0.5 = 8% growth. A boss flare of 1.6 clamps to 1, so it gives
            // no growth until it drops below 1.
            float boom = 1f + 0.16f * Mathf.Clamp01(flare) * Mathf.Sin(Mathf.Clamp01(flare) * Mathf.PI);
            // Hover and a 0.1 m bob both fade as the body sinks. Up to 0.35 m of lift is added
            // while closed, scaled by how near speed is to 150.
            body.localPosition = new Vector3(0,
                Hover * (1f - sunk) + 0.1f * Mathf.Sin(t * 0.9f) * (1f - sunk) + (asleep ? 0.35f : 0f) * Mathf.Clamp01(speed / 150f), 0);
            body.localRotation = Quaternion.Euler(
                2.2f * Mathf.Sin(t * 0.6f) + 8f * sunk,
                turned,
                2f * Mathf.Sin(t * 0.5f + 2f));
            body.localScale = Vector3.one * (Tall / 1.9f) * boom;

            if (lamp != null)
            {
                // At flare 1 the light gains 3 intensity and 6 m of range.
                lamp.intensity = (asleep ? 2.2f : 1.2f) * (1f - 0.85f * sunk) + 0.15f * Mathf.Sin(t * 1.7f) + flare * 3f;
                lamp.range = 8f + (asleep ? 4f : 0f) + flare * 6f;
            }
            if (shroud != null) shroud.SetFloat("_Veil", 0.3f + (asleep ? 0.25f : 0f) + 0.35f * Mathf.Clamp01(flare));
            if (hum != null)
            {
                // An awake totem that is cleared ends at 0.6 of base pitch, since Hover·sunk is
                // 0.4, and its volume falls to zero.
                hum.pitch = MirrorSound.TotemHum.Pitch * ((asleep ? 1.6f : 1f) - Hover * sunk);
                hum.volume = MirrorSound.TotemHum.Volume * (asleep ? 2.2f : 1.2f) * (1f - sunk);
            }
        }

        private void OnDestroy()
        {
            // The material was instanced in Build, so it is destroyed together with this
            // component.
            if (shroud != null) Destroy(shroud);
        }
    }
}
