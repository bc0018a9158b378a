/*
 * Puts minimap pins on dropped items whose loot group has an icon, turns off auto-pickup for
 * ignored items, and plays a drop sound for freshly spawned items whose group has one. The Minimap
 * UpdatePins postfix runs a scan once per second that adds, moves and removes pins, tracked in
 * pins and mine. A LootFilter.Changed event clears every pin, so the next scan rebuilds them. The
 * ItemDrop Awake postfix queues new items in fresh, and the persistent Runner checks them 0.15 s
 * later. It then attaches a Landing component that plays the clip when the item hits ground or
 * after 4 s. Clips are read once from embedded PCM resources and cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace PassiveTree
{
    // ЛУТФИЛЬТР: метка на миникарте и звук при выпадении — по группе лутфильтра.
    public static class LootMarks
    {
        /// <summary>
        /// Maps each item to its pin; only items whose group had an icon when scanned are here.
        /// </summary>
        private static readonly Dictionary<ItemDrop, Minimap.PinData> pins = new Dictionary<ItemDrop, Minimap.PinData>();
        /// <summary>
        /// The same pins as a set, for constant-time lookup in IsLoot.
        /// </summary>
        private static readonly HashSet<Minimap.PinData> mine = new HashSet<Minimap.PinData>();
        // "Наша ли метка" помнится в HashSet.
        internal static IEnumerable<Minimap.PinData> Pins { get { return pins.Values; } }
        public static bool IsLoot(Minimap.PinData pin) { return pin != null && mine.Contains(pin); }
        /// <summary>
        /// Reused buffer of items to unpin, because pins cannot change while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<ItemDrop> gone = new List<ItemDrop>();
        /// <summary>
        /// The Minimap whose m_pins holds our pins; when another instance calls the postfix, the
        /// old one is cleared first.
        /// </summary>
        private static Minimap pinsMap;
        private static float nextScan;
        /// <summary>
        /// Set by the filter's Changed event at any time and consumed at the start of the next
        /// Scan.
        /// </summary>
        private static bool filterChanged;
        public const float Smaller = 0.7f;
        private const float ScanEvery = 1f;
        /// <summary>
        /// Items whose stored spawn time is more than this many seconds old at Awake get no drop
        /// sound.
        /// </summary>
        private const float FreshSeconds = 3f;

        // --- уничтожение маркеров ---

        static LootMarks()
        {
            // Subscribed in the static constructor, so it exists from the first use of LootMarks.
            LootFilter.Changed += delegate { filterChanged = true; };
        }

        private static void Clear(Minimap map)
        {
            // With no map only the dictionaries are emptied, as on the first postfix call, when
            // pinsMap is still null.
            if (map != null && map.m_pins != null)
                foreach (Minimap.PinData d in pins.Values)
                {
                    // The marker and the list entry are both removed, so the pin is neither drawn
                    // nor kept.
                    map.DestroyPinMarker(d);
                    map.m_pins.Remove(d);
                }
            pins.Clear();
            mine.Clear();
            if (map != null) map.m_pinUpdateRequired = true;
        }

        // --- скан мира ---

        private static readonly HashSet<ItemDrop> muted = new HashSet<ItemDrop>();

        private static void Scan(Minimap map)
        {
            // A filter edit can change any item's group, so every pin is dropped and the loop
            // below rebuilds them in this same scan.
            if (filterChanged)
            {
                filterChanged = false;
                Clear(map);
            }
            foreach (ItemDrop d in ItemDrop.s_instances)
            {
                if (d == null) continue;
                // Runs for every item, pinned or not, so auto-pickup follows filter edits within
                // about a second.
                AutoPickup(d);
                // A pinned item keeps its pin until the filter changes again.
                if (pins.ContainsKey(d)) continue;
                Sprite icon = LootFilter.MapIcon(LootFilter.Of(d.m_itemData));
                if (icon == null) continue; // игнор или обычный: ничего не ставим
                Minimap.PinData p = new Minimap.PinData
                {
                    m_name = "",
                    m_type = Minimap.PinType.None,
                    m_icon = icon,
                    m_pos = d.transform.position,
                    m_save = false
                };
                map.m_pins.Add(p);
                pins.Add(d, p);
                mine.Add(p);
                map.m_pinUpdateRequired = true;
            }

            // Исчезнувшие или выключенные предметы теряют метку; остальные метки следуют за предметом.
            gone.Clear();
            foreach (KeyValuePair<ItemDrop, Minimap.PinData> kv in pins)
            {
                // Destroyed items compare equal to null under Unity's equality; disabled items are
                // unpinned too.
                if (kv.Key == null || !kv.Key.isActiveAndEnabled) { gone.Add(kv.Key); continue; }
                Vector3 pos = kv.Key.transform.position;
                // A pin moves only when the item is more than 1 m away (squared distance > 1), so
                // items at rest are not rewritten.
                if ((kv.Value.m_pos - pos).sqrMagnitude > 1f) kv.Value.m_pos = pos;
            }
            // Destroyed items are purged here; otherwise muted shrinks only when AutoPickup finds
            // an item no longer ignored.
            muted.RemoveWhere(delegate(ItemDrop x) { return x == null; });
            foreach (ItemDrop d in gone)
            {
                Minimap.PinData p = pins[d];
                mine.Remove(p);
                map.DestroyPinMarker(p);
                map.m_pins.Remove(p);
                pins.Remove(d);
                map.m_pinUpdateRequired = true;
            }
        }

        // Игнорируемые предметы не подбираются автоматически; если выбор снят,
        // автоподбор возвращается.
        private static void AutoPickup(ItemDrop d)
        {
            ItemDrop.ItemData it = d.m_itemData;
            if (it == null || it.m_dropPrefab == null) return;
            bool ignore = LootFilter.Of(it) == LootFilter.Group.Ignore;
            // Only items that had auto-pickup on are recorded, so items that never had it do not
            // get it turned on later.
            if (ignore && d.m_autoPickup) { d.m_autoPickup = false; muted.Add(d); }
            else if (!ignore && muted.Remove(d)) d.m_autoPickup = true;
        }

        // --- метки на карте ---

        [HarmonyLib.HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class Minimap_UpdatePins_Loot
        {
            private static void Postfix(Minimap __instance)
            {
                if (__instance == null || __instance.m_pins == null) return;
                // A different Minimap replaces the tracked one; on the first call Clear(null) only
                // empties the dictionaries.
                if (pinsMap != __instance) { Clear(pinsMap); pinsMap = __instance; }

                if (Time.time >= nextScan)
                {
                    // Scanning is throttled to once per ScanEvery, while the sorting loop below
                    // runs on every call.
                    nextScan = Time.time + ScanEvery;
                    // Тип меток должен быть видимым, иначе они не рисуются.
                    const int ICON_TYPES = 8;
                    if (__instance.m_visibleIconTypes != null && ICON_TYPES < __instance.m_visibleIconTypes.Length)
                        __instance.m_visibleIconTypes[ICON_TYPES] = true;
                    Scan(__instance);
                }
                // Метки поверх прочих: каждой свой Canvas с порядком выше родительского.
                foreach (Minimap.PinData p in pins.Values)
                {
                    RectTransform rt = p.m_uiElement;
                    if (rt == null) continue;
                    rt.SetAsLastSibling();
                    // A Canvas is added once per marker; later calls only reorder siblings.
                    if (rt.GetComponent<Canvas>() != null) continue;
                    Canvas above = rt.parent != null ? rt.parent.GetComponentInParent<Canvas>() : null;
                    Canvas c = rt.gameObject.AddComponent<Canvas>();
                    c.overrideSorting = true;
                    // Example: a parent canvas at order 10 gives 60; with no parent canvas, 50.
                    c.sortingOrder = (above != null ? above.sortingOrder : 0) + 50;
                }
            }
        }

        // --- звук выпадения ---

        [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class ItemDrop_Awake
        {
            private static void Postfix(ItemDrop __instance)
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                if (ZNet.instance == null) return;
                // A spawn time of 0 means none was stored, and such items count as fresh.
                long sp = nv.GetZDO().GetLong(ZDOVars.s_spawnTime, 0);
                // Ticks are 100 ns, so e.g. 40 000 000 ticks is 4 s, which exceeds FreshSeconds,
                // so there is no sound.
                if (sp != 0 && (ZNet.instance.GetTime().Ticks - sp) / (double)TimeSpan.TicksPerSecond > FreshSeconds) return;
                // The Runner is created when the queue goes from empty to non-empty.
                if (fresh.Count == 0) Runner.Ensure();
                // The due time uses unscaled time, so time scale does not stretch the delay.
                fresh.Add(new KeyValuePair<ItemDrop, float>(__instance, Time.unscaledTime + 0.15f));
            }
        }

        private static readonly List<KeyValuePair<ItemDrop, float>> fresh = new List<KeyValuePair<ItemDrop, float>>();
        /// <summary>
        /// Sound clips keyed by sound id; a failed read caches null, so the resource is not read
        /// again.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        private static AudioClip Clip(string id)
        {
            if (id == null) return null;
            AudioClip c;
            if (!clips.TryGetValue(id, out c)) clips[id] = c = Read("PassiveTree." + id + ".pcm", "Path of Selnotix " + id);
            return c;
        }

        public static void Preview(LootFilter.Group g)
        {
            AudioClip c = Clip(LootFilter.SoundOf(g));
            Player p = Player.m_localPlayer;
            // Played one metre above the player at the gain a real drop of that group gets.
            if (c != null && p != null) Play(c, p.transform.position + Vector3.up, LootFilter.GainOf(g));
        }

        // Встроенный ресурс: 16-битный PCM, стерео, 48 кГц.
        private static AudioClip Read(string resource, string name)
        {
            try
            {
                using (Stream s = typeof(LootMarks).Assembly.GetManifestResourceStream(resource))
                {
                    if (s == null) return null;
                    using (BinaryReader br = new BinaryReader(s))
                    {
                        // Two bytes per 16-bit sample; checked makes an oversized stream throw
                        // into the catch.
                        float[] data = new float[checked((int)s.Length) / 2];
                        // BinaryReader reads little-endian signed samples, and dividing by 32768
                        // scales them into -1..1.
                        for (int i = 0; i < data.Length; i++) data[i] = br.ReadInt16() / 32768f;
                        // Stereo frames are half the samples: 192 000 bytes give 96 000 samples,
                        // 48 000 frames, one second.
                        AudioClip clip = AudioClip.Create(name, data.Length / 2, 2, 48000, false);
                        // SetData is found by reflection with the (float[], int) signature; a
                        // missing method or a false result gives no clip.
                        MethodInfo set = typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) });
                        if (set == null || !(bool)set.Invoke(clip, new object[] { data, 0 })) return null;
                        // Kept across scene loads because the clip stays cached in a static
                        // dictionary.
                        UnityEngine.Object.DontDestroyOnLoad(clip);
                        return clip;
                    }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("Звук выпадения не прочитан: " + e.Message);
                return null;
            }
        }

        // Группа микшера SFX берётся у звука подбора предмета.
        private static AudioMixerGroup SfxGroup()
        {
            // When the scene or prefab is missing, the lookup is retried next call. A found prefab
            // without an AudioSource caches null.
            if (sfxLooked) return sfxGroup;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_pickup") : null;
            if (prefab == null) return null;
            sfxLooked = true;
            AudioSource src = prefab.GetComponentInChildren<AudioSource>(true);
            sfxGroup = src != null ? src.outputAudioMixerGroup : null;
            return sfxGroup;
        }

        // Громкость выше 1 набирается несколькими источниками с одним клипом.
        // Без группы микшера громкость берётся из настройки SFX.
        private static void Play(AudioClip c, Vector3 at, float gain)
        {
            if (c == null || Player.m_localPlayer == null || gain <= 0.001f) return;
            GameObject go = new GameObject("PT_LootDropSound");
            go.transform.position = at;
            AudioMixerGroup sfx = SfxGroup();
            // Example with a mixer group and gain 2.7: left = 0.9 × 2.7 = 2.43, giving sources at
            // volume 1, 1 and 0.43.
            float perCopy = sfx != null ? 0.9f : AudioMan.GetSFXVolume() * 0.9f;
            float left = perCopy * gain;
            // Each source adds at most volume 1 of the same clip, all started together; the loop
            // stops below 0.001.
            while (left > 0.001f)
            {
                AudioSource a = go.AddComponent<AudioSource>();
                a.clip = c;
                // Fully 3D with linear falloff between 8 m and 70 m.
                a.spatialBlend = 1f;
                a.rolloffMode = AudioRolloffMode.Linear;
                a.minDistance = 8f;
                a.maxDistance = 70f;
                a.dopplerLevel = 0f;
                a.priority = 60;
                if (sfx != null) a.outputAudioMixerGroup = sfx;
                a.volume = Mathf.Min(1f, left);
                left -= a.volume;
                a.Play();
            }
            if (Plugin.Log != null) Plugin.Log.LogInfo("[Лут] звук выпадения: " + c.name + ", громкость ×" + gain.ToString("0.##"));
            // The holder and all its sources are destroyed 0.2 s after the clip ends.
            UnityEngine.Object.Destroy(go, c.length + 0.2f);
        }

        private static AudioMixerGroup sfxGroup;
        private static bool sfxLooked;

        // Через мгновение после появления свежего предмета решает, нужен ли звук,
        // и вешает на предмет ожидание приземления.
        private sealed class Runner : MonoBehaviour
        {
            private static Runner one;
            public static void Ensure()
            {
                // Unity's null check also recreates the runner if its object was destroyed.
                if (one == null)
                {
                    GameObject go = new GameObject("PT_LootDropSfx");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    one = go.AddComponent<Runner>();
                }
            }
            void Update()
            {
                // Iterates backwards so RemoveAt does not skip entries.
                for (int i = fresh.Count - 1; i >= 0; i--)
                {
                    ItemDrop d = fresh[i].Key;
                    float at = fresh[i].Value;
                    // Entries wait for their due time; destroyed items are removed at once.
                    if (d != null && Time.unscaledTime < at) continue;
                    fresh.RemoveAt(i);
                    if (d == null || d.m_itemData == null) continue;
                    AutoPickup(d);
                    LootFilter.Group g = LootFilter.Of(d.m_itemData);
                    AudioClip c = Clip(LootFilter.SoundOf(g));
                    // Groups without a sound (Ignore, Normal) and items already waiting to land
                    // are skipped.
                    if (c == null || d.GetComponent<Landing>() != null) continue;
                    Landing l = d.gameObject.AddComponent<Landing>();
                    l.Clip = c;
                    l.Group = g;
                }
            }
        }

        private sealed class Landing : MonoBehaviour
        {
            public AudioClip Clip;
            public LootFilter.Group Group;
            private float until;
            private bool done;
            /// <summary>
            /// Four-second fallback for items that never touch static ground.
            /// </summary>
            void Start() { until = Time.time + 4f; }
            void OnCollisionEnter(Collision c)
            {
                // Only colliders without a rigidbody count as landing, so touching another dropped
                // item does not.
                if (c.collider != null && c.collider.attachedRigidbody == null) Land();
            }
            void Update() { if (Time.time >= until) Land(); }
            void Land()
            {
                // Collision and timeout can both fire; done makes the sound play once.
                if (done) return;
                done = true;
                Play(Clip, transform.position, LootFilter.GainOf(Group));
                // Removes only this component; the item stays.
                UnityEngine.Object.Destroy(this);
            }
        }

        // Название предмета на земле окрашено цветом его редкости.
        [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "GetHoverText")]
        private static class HoverName
        {
            private static void Postfix(ItemDrop __instance, ref string __result)
            {
                ItemDrop.ItemData it = __instance != null ? __instance.m_itemData : null;
                if (it == null || string.IsNullOrEmpty(__result)) return;
                ItemRarity r = Rarity.Of(it);
                // Items whose rarity is None or lower keep the plain text.
                if (r <= ItemRarity.None) return;
                // Только первую строку, там название.
                int nl = __result.IndexOf('\n');
                string head = nl < 0 ? __result : __result.Substring(0, nl);
                // The rarity's Name color becomes a hex tag such as FFFFFF for white; the
                // remaining lines are appended unchanged.
                __result = "<color=#" + ColorUtility.ToHtmlStringRGB(Rarity.Of(r).Name) + ">" + head + "</color>" + (nl < 0 ? "" : __result.Substring(nl));
            }
        }
        [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            private static void Prefix()
            {
                // Выход из мира: карта уничтожается вместе с маркерами, забываем только свои записи.
                pins.Clear();
                mine.Clear();
                // Nulled so the next minimap does not try to clear markers on the destroyed one.
                pinsMap = null;
                // Pending drop sounds are discarded; the Runner itself persists.
                fresh.Clear();
            }
        }
    }
}
