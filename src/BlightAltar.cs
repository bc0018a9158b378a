/*
 * Sets up a networked altar for each blight zone and shows that zone's progress on it. When
 * ZNetScene wakes, Register builds one template prefab. PlaceRecord writes a saved ZDO for an
 * altar without spawning it, and Place spawns one now; both tag the altar with the zone's uid
 * under BlightMist.UidKey. Each spawned Altar finds its zone from that uid every time it needs it,
 * clones the red display model from Look, and keeps a blood-rune count in its ZDO. Runes are
 * offered with UseItem, taken back with Block, and drained by SpendBlood(uid), which searches the
 * live set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The Mist Mother's altar, placed for a blight zone. It wears a copy of
    /// the dragon queen's altar, reskinned red, and shows the zone's progress.
    /// Once the zone is AWAKENED, using it calls the Mother. Blood runes can be
    /// offered to it and taken back while the zone is not done.
    /// </summary>
    public static class BlightAltar
    {
        /// <summary>
        /// Altars join this set in Awake and leave it in OnDestroy, so it holds only loaded altars;
        /// SpendBlood(uid) searches it.
        /// </summary>
        private static readonly HashSet<Altar> live = new HashSet<Altar>();

        /// <summary>
        /// This is the template root's name, and PlaceRecord writes this string's stable hash as
        /// the prefab hash of each record.
        /// </summary>
        public const string Name = "PT_BlightAltar";
        /// <summary>
        /// The template is built once in Register. It stays null until ZNetScene.Awake has run, and
        /// until then Place and PlaceRecord do nothing.
        /// </summary>
        private static GameObject prefab;
        /// <summary>
        /// This is an inactive DontDestroyOnLoad parent. Because it is inactive, the template under
        /// it never runs Awake, so it never joins live.
        /// </summary>
        private static Transform shelf;

        /// <summary>The dragon queen's altar, copied from its location as a
        /// model. Null until ZoneSystem has the locations.</summary>
        private static GameObject look;
        /// <summary>
        /// This is set only once ZoneSystem has locations, so the Dragonqueen search runs at most
        /// once. If the search fails, look stays null and every later call returns null.
        /// </summary>
        private static bool looked;
        private static Transform lookShelf;

        /// <summary>
        /// Returns the Altar on the player's hover object or on one of its parents. Returns null
        /// when there is no player or no hover object.
        /// </summary>
        public static Altar Hovered(Player p)
        {
            GameObject h = p ? p.GetHoverObject() : null;
            return h ? h.GetComponentInParent<Altar>() : null;
        }

        /// <summary>
        /// Drains the first loaded altar whose uid matches and returns its count. Returns 0 when no
        /// altar with that uid is loaded.
        /// </summary>
        internal static int SpendBlood(string uid)
        {
            foreach (Altar a in live)
                if (a != null && a.Uid == uid)
                    return a.SpendBlood();
            return 0;
        }

        /// <summary>
        /// Builds the display model lazily, as a detached copy of the Dragonqueen location's
        /// platform and altar with a red skin, and caches it in look.
        /// </summary>
        internal static GameObject Look()
        {
            if (looked) return look;
            var zs = ZoneSystem.instance;
            // This returns before looked is set, so a call made too early is retried later.
            if (zs == null || zs.m_locations == null) return null;
            looked = true;
            try
            {
                foreach (var data in zs.m_locations)
                {
                    // Only the first Dragonqueen entry is used. If its asset fails to load, the
                    // loop breaks and look stays null.
                    if (data == null || data.m_prefabName != "Dragonqueen") continue;
                    data.m_prefab.Load();
                    GameObject loc = data.m_prefab.Asset;
                    if (loc == null) break;
                    if (lookShelf == null)
                    {
                        var s = new GameObject("PT_BlightAltar_Look_Shelf");
                        s.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(s);
                        lookShelf = s.transform;
                    }
                    // The copy sits under the inactive lookShelf, so it only comes to life in the
                    // clones that Start makes.
                    var copy = new GameObject("PT_BlightAltar_Look");
                    copy.transform.SetParent(lookShelf, false);

                    // The shrine's platform and altar, placed relative to the
                    // offering altar, then the rune stone removed from the copy.
                    foreach (string under in new[] { "Dragonlocation", "Altar" })
                    {
                        Transform part = Find(loc.transform, under);
                        if (part == null) continue;
                        var got = UnityEngine.Object.Instantiate(part.gameObject, copy.transform, false);
                        // Each part is placed relative to the offering altar. For example, a part
                        // at local (3,0,2) with offeraltar_dragon at (1,0,2) lands at (2,0,0), so
                        // the offering altar sits at the copy's origin. If offeraltar_dragon is
                        // missing, the offset is zero.
                        got.transform.localPosition = loc.transform.InverseTransformPoint(part.position)
                            - loc.transform.InverseTransformPoint(Find(loc.transform, "offeraltar_dragon")?.position ?? part.position);
                        // This removes the location's own rotation, so the part keeps only its
                        // rotation relative to the location.
                        got.transform.localRotation = Quaternion.Inverse(loc.transform.rotation) * part.rotation;
                    }
                    // The rune stone is searched for in the copy, so it is removed from whichever
                    // copied part contains it.
                    var stone = Find(copy.transform, "RuneStone_DragonQueen");
                    if (stone != null) UnityEngine.Object.DestroyImmediate(stone.gameObject);
                    // Strip runs before Skin, so only visual parts are left to reskin.
                    Strip(copy);
                    Skin(copy);
                    look = copy;
                    break;
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"[BlightAltar] moder altar: {e.Message}"); }
            Plugin.Log?.LogInfo($"[BlightAltar] model: {(look ? "Moder altar copy" : "fallback")}");
            return look;
        }

        /// <summary>
        /// Does a depth-first search that checks t itself before its children. Returns the first
        /// transform with that exact name, or null.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform h = Find(t.GetChild(i), name);
                if (h != null) return h;
            }
            return null;
        }

        /// <summary>
        /// Destroys the interaction, building and network components on the copy and all its
        /// descendants, inactive ones included, so only renderers, lights and effects stay.
        /// </summary>
        private static void Strip(GameObject go)
        {
            foreach (var b in go.GetComponentsInChildren<OfferingBowl>(true))
                UnityEngine.Object.DestroyImmediate(b);
            foreach (var s in go.GetComponentsInChildren<ItemStand>(true))
                UnityEngine.Object.DestroyImmediate(s);
            foreach (var r in go.GetComponentsInChildren<RuneStone>(true))
                UnityEngine.Object.DestroyImmediate(r);
            foreach (var w in go.GetComponentsInChildren<WearNTear>(true))
                UnityEngine.Object.DestroyImmediate(w);
            foreach (var p in go.GetComponentsInChildren<Piece>(true))
                UnityEngine.Object.DestroyImmediate(p);
            foreach (var z in go.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.DestroyImmediate(z);
            foreach (var v in go.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(v);
        }

        /// <summary>Swaps the altar's and the platform's textures for the red
        /// versions with their own emission, and turns the lights red.</summary>
        private static void Skin(GameObject go)
        {
            // On a headless build the copy stays unskinned.
            if (Env.Headless) return;
            // Each tuple pairs a _MainTex texture name with a new albedo and an emission map. A
            // pair whose albedo failed to load is skipped, and a missing emission map only skips
            // that property.
            var pairs = new[]
            {
                ("altar_d", BlightLook.Load("PassiveTree.mist-mother.altar-albedo.png"),
                            BlightLook.Load("PassiveTree.mist-mother.altar-emission-red.png", true)),
                ("DragonLocation_d", BlightLook.Load("PassiveTree.mist-mother.platform-albedo.png"),
                            BlightLook.Load("PassiveTree.mist-mother.platform-emission-red.png", true))
            };
            // This maps each source material to its single replacement, so renderers that share a
            // material also share the new one. Its count is what gets logged.
            var made = new Dictionary<Material, Material>();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int k = 0; k < mats.Length; k++)
                {
                    Material m = mats[k];
                    // Materials are matched by the name of their _MainTex texture, not by the
                    // material's name.
                    Texture t = m != null && m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                    if (t == null) continue;
                    foreach (var (name, albedo, glow) in pairs)
                    {
                        if (albedo == null || t.name != name) continue;
                        if (!made.TryGetValue(m, out var fix))
                        {
                            // The source material is copied, not edited, so other users of the
                            // original material keep their look.
                            fix = new Material(m) { name = $"PT_BlightAltar_{m.name}" };
                            fix.SetTexture("_MainTex", albedo);
                            foreach (string prop in new[] { "_EmissiveTex", "_EmissionMap" })
                                if (glow != null && fix.HasProperty(prop)) fix.SetTexture(prop, glow);
                            if (fix.HasProperty("_EmissionColor"))
                                fix.SetColor("_EmissionColor", Color.white * 2.2f);
                            fix.EnableKeyword("_EMISSION");
                            made[m] = fix;
                        }
                        mats[k] = fix;
                        changed = true;
                    }
                }
                // Renderer.sharedMaterials returns a copy of the array, so the edited array has to
                // be assigned back.
                if (changed) r.sharedMaterials = mats;
            }

            // The lights burn red.
            foreach (var l in go.GetComponentsInChildren<Light>(true))
                l.color = new Color(1f, 0.12f, 0.08f);
            BlightBlood.Redden(go);
            Plugin.Log?.LogInfo($"[BlightAltar] skin: {made.Count} materials");
        }

        /// <summary>Creates a persistent record of an altar at the spot
        /// without spawning its object; the object appears when the zone is
        /// loaded.</summary>
        public static void PlaceRecord(Vector3 at, string uid)
        {
            // Does nothing before Register has run or when there is no ZDOMan. Unlike Place, it
            // keeps the given height.
            if (prefab == null || ZDOMan.instance == null) return;
            int hash = (Name).GetStableHashCode();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, hash);
            if (zdo == null) return;
            // The record is saved with the world, and it takes its type from the template's
            // ZNetView so it matches spawned instances.
            zdo.Persistent = true;
            zdo.Type = prefab.GetComponent<ZNetView>().m_type;
            // The hash of Name set here is what the record is later spawned from.
            zdo.SetPrefab(hash);
            zdo.SetRotation(Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            zdo.Set(BlightMist.UidKey, uid);
        }

        /// <summary>
        /// Spawns an altar now, snapped to the ground height when ZoneSystem can give one, with a
        /// random yaw. The uid is written only when the new view is valid.
        /// </summary>
        public static void Place(Vector3 at, string uid)
        {
            if (prefab == null) return;
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(at, out float ground))
                at.y = ground;
            var go = UnityEngine.Object.Instantiate(prefab, at,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var view = go.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
                view.GetZDO().Set(BlightMist.UidKey, uid);
        }

        /// <summary>
        /// This runs after every ZNetScene.Awake. The template is built only the first time, but it
        /// is passed to Content.Prefab on every call.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Register
        {
            private static void Postfix()
            {
                try
                {
                    if (prefab == null)
                    {
                        if (shelf == null)
                        {
                            var s = new GameObject("PT_BlightAltar_Template");
                            s.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(s);
                            shelf = s.transform;
                        }
                        var root = new GameObject(Name);
                        root.transform.SetParent(shelf, false);
                        var view = root.AddComponent<ZNetView>();
                        view.m_persistent = true;
                        root.AddComponent<Altar>();
                        prefab = root;
                    }
                    Content.Prefab(prefab);
                }
                catch (Exception e) { Plugin.Log?.LogWarning($"[BlightAltar] {e.Message}"); }
            }
        }

        /// <summary>
        /// This is the per-instance behaviour: model, glow, hover text, summoning and blood runes.
        /// It keeps no zone reference and resolves the zone through Zone each time.
        /// </summary>
        public sealed class Altar : MonoBehaviour, Hoverable, Interactable
        {
            private ZNetView nview;
            private Light glow;
            private float phase;

            private void Awake()
            {
                nview = GetComponent<ZNetView>();
                // This random phase, between 0 and 6 radians, keeps nearby altars from pulsing in
                // step.
                phase = UnityEngine.Random.value * 6f;
                live.Add(this);
            }

            private void OnDestroy() => live.Remove(this);

            /// <summary>Puts the altar model under the object (reddened when it
            /// is the fallback) and adds the pulsing red glow.</summary>
            private void Start()
            {
                // Returning here leaves glow null, so Update does nothing on a headless build.
                if (Env.Headless) return;

                // If the Dragonqueen copy is missing, the path altar's model is used instead.
                GameObject look = BlightAltar.Look() ?? PathAltar.Look();
                if (look != null && transform.Find("PT_BlightAltar_Look") == null)
                {
                    GameObject g = UnityEngine.Object.Instantiate(look, transform, false);
                    g.name = "PT_BlightAltar_Look";
                    g.SetActive(true);
                    g.transform.localPosition = Vector3.zero;
                    g.transform.localRotation = Quaternion.identity;
                    // Only the fallback model is reddened here, because Skin has already colored
                    // the Dragonqueen copy.
                    if (look != BlightAltar.look) Redden(g);
                }

                var light = new GameObject("Glow");
                light.transform.SetParent(transform, false);
                light.transform.localPosition = Vector3.up * 2f;
                glow = light.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(1f, 0.12f, 0.08f);
                glow.range = 14f;
                glow.intensity = 1.5f;
            }

            /// <summary>
            /// Recolors a clone to red. It sets particle start colors and disables color over
            /// lifetime, gives particle renderers tinted material copies that keep their alpha,
            /// turns lights red, and maps emission onto red. For example, emission (0.2, 0.5, 0.9)
            /// becomes (0.9, 0.108, 0.072). An emission whose brightest channel is 0.05 or less is
            /// left unchanged.
            /// </summary>
            private static void Redden(GameObject v)
            {
                foreach (var p in v.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = p.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        new Color(1f, 0.18f, 0.1f), new Color(0.7f, 0.03f, 0.03f));
                    var cl = p.colorOverLifetime;
                    cl.enabled = false;
                    var r = p.GetComponent<ParticleSystemRenderer>();
                    if (r != null && r.sharedMaterial != null)
                    {
                        var m = new Material(r.sharedMaterial);
                        foreach (string prop in new[] { "_Color", "_TintColor", "_EmissionColor" })
                            if (m.HasProperty(prop))
                                m.SetColor(prop, new Color(1f, 0.15f, 0.1f, m.GetColor(prop).a));
                        r.sharedMaterial = m;
                    }
                }
                foreach (var l in v.GetComponentsInChildren<Light>(true))
                    l.color = new Color(1f, 0.15f, 0.08f);
                foreach (var r in v.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    foreach (var m in r.materials)
                        if (m != null && m.HasProperty("_EmissionColor"))
                        {
                            Color c = m.GetColor("_EmissionColor");
                            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                            if (max > 0.05f)
                                m.SetColor("_EmissionColor", new Color(max, max * 0.12f, max * 0.08f));
                        }
                }
            }

            /// <summary>
            /// This is null when the view is invalid or no zone has the stored uid.
            /// </summary>
            private CorruptZone Zone =>
                nview != null && nview.IsValid()
                    ? BlightMist.Find(nview.GetZDO().GetString(BlightMist.UidKey, ""))
                    : null;

            /// <summary>
            /// The light pulses by state. While Awakened it uses intensity 3.2 ± 0.8 at 3 rad/s
            /// with range 22, and otherwise 1.4 ± 0.3 at 1.3 rad/s with range 14.
            /// </summary>
            private void Update()
            {
                if (glow == null) return;
                CorruptZone zone = Zone;
                bool on = zone != null && zone.State == CorruptZone.Awakened;
                glow.intensity = (on ? 3.2f : 1.4f) + (on ? 0.8f : 0.3f) * Mathf.Sin(Time.time * (on ? 3f : 1.3f) + phase);
                glow.range = on ? 22f : 14f;
            }

            public string GetHoverName() => L.Id("blight.altar.name-mother", "Altar of the Mist Mother");

            public float GetHoverOffset() => 0f;

            internal string Uid => nview != null && nview.IsValid()
                ? nview.GetZDO().GetString(BlightMist.UidKey, "") : "";

            /// <summary>
            /// The value is clamped on reading too, so a stored out-of-range count shows as 0 to
            /// Max. It uses the same ZDO key as MonolithBoss.Altar.Stand.
            /// </summary>
            public int Blood => nview != null && nview.IsValid()
                ? Mathf.Clamp(nview.GetZDO().GetInt(MonolithBoss.Altar.Stand.BloodKey, 0), 0, BossAltarBlood.Max) : 0;

            /// <summary>
            /// The caller claims ownership of the ZDO before writing. The count is clamped to
            /// 0..Max.
            /// </summary>
            private void SetBlood(int n)
            {
                if (nview == null || !nview.IsValid()) return;
                if (!nview.IsOwner()) nview.ClaimOwnership();
                nview.GetZDO().Set(MonolithBoss.Altar.Stand.BloodKey,
                    Mathf.Clamp(n, 0, BossAltarBlood.Max));
            }

            /// <summary>Takes the held blood out and returns how much there was.</summary>
            internal int SpendBlood()
            {
                int n = Blood;
                SetBlood(0);
                return n;
            }

            /// <summary>Hands the held blood back to the player, one rune each;
            /// what doesn't fit in the inventory drops at their feet.</summary>
            internal bool TakeBlood(Player p)
            {
                // This works only for the local player, only while the zone exists and its State
                // is ordered below Done, and only when some blood is held.
                if (p != Player.m_localPlayer || Zone == null || Zone.State >= CorruptZone.Done || Blood <= 0) return false;
                int n = SpendBlood();
                var rune = ObjectDB.instance.GetItemPrefab("PT_RuneOfBloodChallenge");
                // If AddItem reports failure, a stack of the whole count n is dropped 1 m above
                // the player.
                if (!p.GetInventory().AddItem(rune, n))
                {
                    var it = rune.GetComponent<ItemDrop>().m_itemData.Clone();
                    it.m_dropPrefab = rune;
                    ItemDrop.DropItem(it, n, p.transform.position + Vector3.up, Quaternion.identity);
                }
                return true;
            }

            /// <summary>
            /// Every altar checks for input each frame, but only the one the local player hovers
            /// acts on a Block press made this frame.
            /// </summary>
            private void LateUpdate()
            {
                Player p = Player.m_localPlayer;
                if (p == null || BlightAltar.Hovered(p) != this) return;
                // Block takes the runes back out.
                if (ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock"))
                    TakeBlood(p);
            }

            /// <summary>
            /// Adds the blood line, for example "3/Max +3★", the offer prompt, and the take prompt
            /// only while blood is held. Localize then replaces $KEY_ tokens.
            /// </summary>
            public string GetHoverText()
            {
                string s = BaseHoverText();
                CorruptZone zone = Zone;
                // When there is no zone or the zone is done, only the base text is shown, without
                // blood prompts.
                if (zone == null || zone.State >= CorruptZone.Done) return s;

                if (Blood > 0)
                    s += $"\n<color=#FF6B6B>{Blood}/{BossAltarBlood.Max}  +{Blood}\u2605</color>";
                s += $"\n[<color=yellow><b>1-8</b></color>] {L.Id("boss-altar.blood-put", "Put one blood rune from the hotbar")}";
                if (Blood > 0)
                    s += $"\n[<color=yellow><b>$KEY_Block</b></color>] {L.Id("summon-altar.blood-take", "Take the blood runes back")}";
                return Localization.instance != null ? Localization.instance.Localize(s) : s;
            }

            private string BaseHoverText()
            {
                CorruptZone zone = Zone;
                string name = GetHoverName();
                if (zone == null) return name;
                switch (zone.State)
                {
                    case CorruptZone.Resting:
                        // Kills 30 with NeedNow 40 shows 75%. The value is capped at 99 while
                        // Resting, and Max(1, …) keeps a NeedNow of 0 from dividing by zero.
                        return name + "\n" + string.Format(L.Id("blight.altar.fill", "Slay the blighted to fill the Mist's bar: {0}%"), Mathf.Min(99, Mathf.FloorToInt(100f * zone.Kills / Mathf.Max(1, zone.NeedNow))));
                    case CorruptZone.Awakened:
                        return name + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") + L.Id("blight.altar.wake-mother", "Call the Mist Mother");
                    default:
                        return name + "\n" + L.Id("blight.altar.awake-mother", "The Mist Mother has come");
                }
            }

            /// <summary>
            /// Hold and alt presses are ignored. Before the zone is awakened, it shows the hover
            /// text without the name line; once awakened, it sends PT_BlightSummon to the zone.
            /// </summary>
            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                if (hold || alt || user != Player.m_localPlayer) return false;
                CorruptZone zone = Zone;
                if (zone == null) return false;
                if (zone.State != CorruptZone.Awakened)
                {
                    ((Player)user).Message(MessageHud.MessageType.Center, GetHoverText().Replace(GetHoverName() + "\n", ""));
                    return true;
                }
                zone.Send("PT_BlightSummon");
                return true;
            }

            /// <summary>Offers one blood rune to the altar while the zone is not
            /// done and the altar is not full.</summary>
            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                // The checks run in order: a local player, a blood rune, a zone that is not done,
                // room left, and the item still in the inventory. A full altar returns true after
                // showing a message, and nothing is removed.
                if (!(user is Player p)) return false;
                if (p != Player.m_localPlayer) return false;
                if (item?.m_dropPrefab?.name != "PT_RuneOfBloodChallenge") return false;
                CorruptZone zone = Zone;
                if (zone == null || zone.State >= CorruptZone.Done) return false;
                if (Blood >= BossAltarBlood.Max)
                {
                    p.Message(MessageHud.MessageType.Center, string.Format(L.Id("summon-altar.blood-full", "The altar holds {0} blood runes - no more"), BossAltarBlood.Max));
                    return true;
                }
                if (!p.GetInventory().ContainsItem(item)) return false;
                p.GetInventory().RemoveOneItem(item);
                // Exactly one rune is removed for each increment.
                SetBlood(Blood + 1);
                return true;
            }

        }
    }
}
