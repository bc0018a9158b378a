using UnityEngine;
using System;
using System.Collections.Generic;

namespace PassiveTree
{
    /// <summary>The live rift zone. It reads its shape and counters from its ZDO, or takes them
    /// from the remote feed, shrinks its walls as it collapses, and spawns the Mist Mother.</summary>
    public class CorruptZone : MonoBehaviour
    {
        ZNetView nview;
        float nextRead;

        public int    Kills;
        public int    State;
        public long   Born;
        public float  Collapse;
        public Vector3 Altar;
        public Heightmap.Biome Top  = Heightmap.Biome.Meadows;
        public string  Uid   = "";
        public int     Level = 1;
        public int     Need  = 1;  // the collapse dial
        public int     NeedNow = 1;
        float scale = 1f;          // the walls' retreat - CorruptRift restages off Version

        /// <summary>The shape the zone was born with, and the shape the walls and the field obey
        /// now, scaled towards the altar as the zone collapses.</summary>
        public CorruptZones.Shape Base { get; private set; }
        public CorruptZones.Shape Shape { get; private set; }
        /// <summary>Bumped when the shape changes, so the rift's staging restages the walls.</summary>
        public int Version { get; private set; }
        /// <summary>Live but fed by the remote feed, not by a local ZDO.</summary>
        public bool Remote { get; private set; }
        internal void FeedRemote(CorruptMap.Entry e)
        {
            Remote = true;
            // The first feed builds the shape, joins the live list and, off a headless server,
            // attaches the rift. Later feeds skip all of this and only refresh the numbers.
            if (Base == null) { Base = Shape = new CorruptZones.Shape(e.Center, e.Seed, e.Radius); Top = CreatureLevels.NextBossBiome(); CorruptZones.Live.Add(this); if (!Env.Headless) gameObject.AddComponent<CorruptRift>().Zone = this; }
            Uid = e.Uid; Level = CreatureLevels.NextBossLevel(); Top = CreatureLevels.NextBossBiome();
            // only ever upward: the feed is cached
            Kills = Mathf.Max(Kills, e.Fill); Need = BlightMist.FillNeed(e.Population); State = e.State; Born = e.Born; Collapse = e.Collapse; Altar = e.Altar;
            // NeedNow depends on Need and Collapse, so it is recomputed only after both are set,
            // and the walls are rescaled from the same Collapse.
            NeedNow = BlightMist.NeedNow(Need, Collapse); Rescale();
        }


        void Awake() => nview = GetComponent<ZNetView>();
        /// <summary>The zone's uid rides the request; the operation itself is resolved by BlightMist.</summary>
        public void Send(string method) => Send(method, 0);
        public void Send(string method, int arg)
        {
            // Without a uid nothing is sent and the kill is not counted locally either.
            if (string.IsNullOrEmpty(Uid)) { Plugin.Log?.LogWarning($"[Blight] {method}: zone without uid"); return; }

            // the kill counts locally at once while the zone still admits kills
            if (method == "PT_BlightKill" && State == 0) Kills += Mathf.Max(1, arg);

            // The request goes out even when State is not 0 and the kill was not counted locally.
            BlightMist.RequestOp(Uid, method, arg);
        }

        void Update()
        {
            // fed remotely: only the boss level and biome are refreshed here
            if (Remote)
            {
                Level = CreatureLevels.NextBossLevel(); Top = CreatureLevels.NextBossBiome();
                return;
            }
            if (nview == null || !nview.IsValid()) return;
            var z = nview.GetZDO();

            if (Base == null)
            {
                var seed = z.GetInt(CorruptZones.SeedKey, 0); var radius = z.GetFloat(CorruptZones.RadiusKey, 0f);
                // the radius may land a beat after the zone itself
                if (radius <= 0) return;
                Base = Shape = new CorruptZones.Shape(transform.position, seed, radius);
                Top = CreatureLevels.NextBossBiome();
                CorruptZones.Live.Add(this); nextRead = 0; // read the numbers now
                if (!Env.Headless) gameObject.AddComponent<CorruptRift>().Zone = this;
            }
            // After creation, reads happen at most every 0.5 s.
            if (Time.time < nextRead) return;
            nextRead = Time.time + 0.5f;
            Uid = z.GetString(BlightMist.UidKey);
            Level = CreatureLevels.NextBossLevel(); Top = CreatureLevels.NextBossBiome();
            // This overwrites any kills counted ahead in Send, so the ZDO value wins on each read.
            Kills = z.GetInt(BlightMist.FillKey);
            Need = BlightMist.FillNeed(z.GetInt(BlightMist.NeedKey, 1));
            State = z.GetInt(BlightMist.StateKey, 0);
            Born = z.GetLong(BlightMist.BornKey); Collapse = z.GetFloat(BlightMist.CollapseKey);
            NeedNow = BlightMist.NeedNow(Need, Collapse);
            // Until the altar is written, the walls retract towards the zone's centre.
            Altar = z.GetVec3(BlightMist.AltarKey, Base.Center);
            Rescale();
            // Once a local ZDO feeds the zone, the remote proxy for the same uid is dropped.
            CorruptMap.DropProxy(Uid);
        }

        /// <summary>Publishes the collapse and retracts the walls towards the altar.</summary>
        void Rescale()
        {
            var to = BlightMist.ScaleOf(Collapse);
            // Changes under 0.01 are ignored so Version is not bumped, and the walls not restaged,
            // on tiny drifts.
            if (Mathf.Abs(to - scale) < 0.01f) return;
            scale = to;
            // The shape is always scaled from Base, never from the current Shape, so repeated
            // scaling does not compound.
            Shape = Base.Scaled(Altar, to);
            Version++;
        }

        /// <summary>Spawns the Mist Mother (or a Mistlands champion as fallback) beside the altar.</summary>
        internal void SpawnMother()
        {
            // The int Range excludes its top, so the seed runs from 0 to 996.
            var proto = MistMother.Prefab() ?? RunicBiomeKin.For(Heightmap.Biome.Mistlands, RunicBiomeKin.Slot.Champion, (uint)UnityEngine.Random.Range(0, 997));
            if (proto == null) return;
            // The boss lands 9 m along +z from the altar, with up to 1 m of sideways jitter.
            var pos = Altar + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0, 9f);
            // Without a solid height the altar's own height is kept.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out var h)) pos.y = h + 0.3f;
            var go = BlightMist.Spawn(proto, pos, Quaternion.identity, Uid);
            if (go == null) return;

            BlightMist.FitWarden(go.GetComponent<Character>(), Top);
            // the blood spent at the altar becomes the boss's stars
            var paid = BlightAltar.SpendBlood(Uid);
            if (paid > 0) BossStars.Give(go.GetComponent<Character>(), paid);
            // State becomes 2 only once a boss was actually spawned.
            State = 2;
            var o = WaveFx.Resolve("vfx_offering");
            if (o != null) Instantiate(o, Altar + Vector3.up, Quaternion.identity);
        }

        void OnDestroy() => CorruptZones.Live.Remove(this);
    }

    public static class MistMother
    {
        public const string Name = "PT_MistMother";
        public const string DefeatKey = "defeated_mistmother";
        public static string Title => L.Id("blight.mother.name", "Mist Mother");
        static GameObject prefab, shelf;

        /// <summary>The cloned Seeker Queen, reskinned. Null when ZNetScene is not there or
        /// holds no usable SeekerQueen prefab.</summary>
        public static GameObject Prefab()
        {
            var scene = ZNetScene.instance;
            if (scene == null) return null;
            // A cached clone is still handed to Content.Prefab on each call.
            if (prefab != null) { Content.Prefab(prefab); return prefab; } // every scene load (see Content.Prefab)
            var src = scene.GetPrefab("SeekerQueen");
            if (src == null || src.GetComponent<Character>() == null) return null;
            // The parent is inactive, so the clone never runs as a live creature. It also survives
            // scene loads.
            if (shelf == null) { shelf = new GameObject("PT_MistMother_Template"); shelf.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(shelf); }
            var go = UnityEngine.Object.Instantiate(src, shelf.transform);
            go.name = Name;
            var ch = go.GetComponent<Character>();
            ch.m_name = Title;
            // our own global key on defeat
            ch.m_defeatSetGlobalKey = DefeatKey;
            ch.m_dreamCinematic = "";

            Skin(go);

            Content.Prefab(go);
            prefab = go;
            return go;
        }

        /// <summary>The red-and-black skin. Clones the materials whose main texture is the
        /// SeekerQueen's, never the shared asset; other materials keep their own pixels.</summary>
        static void Skin(GameObject go)
        {
            if (Env.Headless) return; // the server never renders it
            var albedo = BlightLook.Load("PassiveTree.mist-mother.queen-albedo.png", false);
            var glow = BlightLook.Load("PassiveTree.mist-mother.queen-emission-red.png", true);
            if (albedo == null) { Plugin.Log?.LogWarning("[MistMother] no texture - vanilla look"); return; }

            // Each source material is cloned once and the clone is reused across every renderer
            // that shares it.
            var made = new Dictionary<Material, Material>();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                var dirty = false;
                for (var i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null || !m.HasProperty("_MainTex")) continue;
                    var t = m.GetTexture("_MainTex");
                    if (t == null || t.name.IndexOf("SeekerQueen", StringComparison.OrdinalIgnoreCase) < 0) continue; // the decals wear their own pixels
                    if (!made.TryGetValue(m, out var res))
                    {
                        res = new Material(m) { name = "PT_MistMother_" + m.name };
                        res.SetTexture("_MainTex", albedo); res.SetTextureScale("_MainTex", Vector2.one); res.SetTextureOffset("_MainTex", Vector2.zero);
                        if (glow != null && res.HasProperty("_EmissionMap"))
                        {
                            res.SetTexture("_EmissionMap", glow); res.SetTextureScale("_EmissionMap", Vector2.one); res.SetTextureOffset("_EmissionMap", Vector2.zero);
                            if (res.HasProperty("_EmissionColor")) res.SetColor("_EmissionColor", Color.white * 2.2f);
                            res.EnableKeyword("_EMISSION"); res.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                        }
                        made[m] = res;
                    }
                    mats[i] = res; dirty = true;
                }
                // Only renderers that had a material swapped are written back.
                if (dirty) r.sharedMaterials = mats;
            }
            BlightBlood.Redden(go);
            Plugin.Log?.LogInfo($"[MistMother] skin: {made.Count} materials");
        }

        // rebuilds the clone on every ZNetScene.Awake
        [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Register
        {
            static void Postfix()
            {
                try
                {
                    // the clone is always built on the CURRENT ZNetScene; the old clone and its own materials go
                    if (prefab != null)
                    {
                        var old = new HashSet<Material>();
                        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                            foreach (var m in r.sharedMaterials)
                                if (m != null && m.name.StartsWith("PT_MistMother_", StringComparison.Ordinal)) old.Add(m);
                        foreach (var m in old) UnityEngine.Object.Destroy(m);
                        UnityEngine.Object.Destroy(prefab);
                    }
                    prefab = null;
                    Prefab();
                }
                catch (Exception e) { Plugin.Log?.LogWarning($"[MistMother] {e.Message}"); }
            }
        }
    }

    /// <summary>The bosses and their map pins (PassiveTree.map.&lt;pin&gt;.png).</summary>
    public static class BossRoster
    {
        const string MistMotherId = "mist-mother";
        static readonly Dictionary<string, Sprite> pins = new Dictionary<string, Sprite>();
        /// <summary>The boss's map pin.</summary>
        public static Sprite Pin(Boss b)
        {
            if (b == null) return null;
            // A failed load is cached as well, so a missing pin sprite is not retried.
            if (!pins.TryGetValue(b.Pin, out var s)) pins[b.Pin] = s = UI.UiKit.LoadSprite($"PassiveTree.map.{b.Pin}.png", 100f);
            return s;
        }
        public sealed class Boss { public string Id, Name, Ru, Pin; }

        public static readonly Boss Rungard   = new Boss { Id = "rungard",            Name = "Rungard, the Thousand-Faced Warden", Ru = "Рунгард, Тысячеликий Страж",  Pin = "rungard-pin" };
        public static readonly Boss Morgrim = new Boss { Id = "morgrim", Name = "Morgrim, the Shattered Lord",         Ru = "Моргрим, Расколотый Владыка", Pin = "morgrim-pin" };
        public static readonly Boss MistMother = new Boss { Id = MistMotherId,                   Name = "Mist Mother",                        Ru = "Матерь мглы",                  Pin = "mist-mother-pin" };
    }
}
