/*
 * Builds one recolored copy of a vanilla Greydwarf-family prefab for each Rank and registers it
 * with the network scene. Ensure clones the source prefab under a hidden, persistent shelf object.
 * It swaps the body, weapon-ore and eye materials for copies dressed with embedded PNG textures,
 * changes MonsterAI fire and hunting settings, adds effect and behavior components, and then
 * passes the template to Content.Prefab and caches it in made. Patches on ZNetScene.Awake and
 * CreateDestroyObjects run EnsureAll. The second patch retries at most every two seconds while
 * Registered reports a missing name. The pt_runic console command spawns these clones, or biome
 * kinds, near the local player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class RunicKin
{
    /// <summary>
    /// The numeric values double as column indexes into each models row in ModelFor.
    /// </summary>
    public enum Rank
    {
        Lesser = 0,
        Common = 1,
        Brute = 2,
        Shaman = 3
    }

    /// <summary>
    /// A texture name such as "body-albedo" is read from the embedded resource formed by this
    /// prefix, that name and ".png".
    /// </summary>
    private const string ResourcePrefix = "PassiveTree.runic-greydwarf.";
    /// <summary>
    /// Inactive root that every template is parented to, so templates stay inactive in the
    /// hierarchy while their own active flag is on.
    /// </summary>
    private static GameObject shelf;
    /// <summary>
    /// Handle to ImageConversion.LoadImage, found by reflection on first use in Png and reused
    /// after that.
    /// </summary>
    private static MethodInfo loadImage;
    /// <summary>
    /// Time.time before which the CreateDestroyObjects prefix will not call EnsureAll again; each
    /// ZNetScene.Awake resets it to zero.
    /// </summary>
    private static float retryAt;

    /// <summary>
    /// Returns null for any biome missing from anchors.
    /// </summary>
    public static string AnchorFor(Heightmap.Biome biome)
    {
        string value;
        return anchors.TryGetValue(biome, out value) ? value : null;
    }

    /// <summary>
    /// Common, and any value not listed, falls to the default step of 1.
    /// </summary>
    public static float StepOf(Rank rank)
    {
        switch (rank)
        {
            case Rank.Lesser:
                return 0.6f;
            case Rank.Brute:
                return 2f;
            case Rank.Shaman:
                return 1.2f;
            default:
                return 1f;
        }
    }

    /// <summary>
    /// Through Of, an unmatched rank resolves to the Common spec's source.
    /// </summary>
    public static string SourceOf(Rank rank)
    {
        return Of(rank).Source;
    }

    /// <summary>
    /// Exact, case-sensitive match on the clone prefab name; returns null for any other name.
    /// </summary>
    public static string SourceOfPrefab(string prefab)
    {
        foreach (Spec spec in specs)
        {
            if (spec.Prefab == prefab)
            {
                return spec.Source;
            }
        }
        return null;
    }

    /// <summary>
    /// Clamps the rank to the row length, so Swamp with Brute gives index 2 and "Draugr_Elite";
    /// returns null when the biome has no row.
    /// </summary>
    public static string ModelFor(Heightmap.Biome biome, Rank rank)
    {
        string[] row;
        if (!models.TryGetValue(biome, out row))
        {
            return null;
        }
        int index = Mathf.Clamp((int)rank, 0, row.Length - 1);
        return row[index];
    }

    /// <summary>
    /// Matches the vanilla name case-insensitively, so "greydwarf_elite" builds or returns the
    /// Brute clone; returns null when nothing matches or Ensure fails.
    /// </summary>
    public static GameObject TwinOf(string vanilla)
    {
        foreach (Spec spec in specs)
        {
            if (string.Equals(spec.Source, vanilla, StringComparison.OrdinalIgnoreCase))
            {
                return Ensure(spec.Rank);
            }
        }
        return null;
    }

    private static Spec Of(Rank rank)
    {
        foreach (Spec spec in specs)
        {
            if (spec.Rank == rank)
            {
                return spec;
            }
        }
        // Fallback when no spec has the rank: index 1 is the Common entry.
        return specs[1];
    }

    private static Transform Shelf()
    {
        // Unity's null check also catches a destroyed shelf, which is then rebuilt.
        if (shelf == null)
        {
            shelf = new GameObject("PT_RunicKin");
            shelf.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(shelf);
        }
        return shelf.transform;
    }

    /// <summary>
    /// Returns null until a ZNetScene exists, and also when the source prefab is missing or
    /// building fails.
    /// </summary>
    public static GameObject Ensure(Rank rank)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null)
        {
            return null;
        }
        Spec spec = Of(rank);
        GameObject existing;
        // A cached template that is still alive is registered again, because EnsureAll runs on
        // every new scene; a destroyed one fails the Unity null check and is rebuilt.
        if (made.TryGetValue(rank, out existing) && existing != null)
        {
            Register(scene, spec, existing);
            return existing;
        }
        GameObject source = scene.GetPrefab(spec.Source);
        if (source == null)
        {
            Plugin.Log?.LogWarning($"[Рунные] нет исходного {spec.Source}");
            return null;
        }
        // The copy stays inactive because its parent is inactive, so turning on its own flag
        // leaves the template dormant while spawned instances of it start active.
        GameObject body = UnityEngine.Object.Instantiate(source, Shelf());
        body.name = spec.Prefab;
        body.SetActive(true);
        try
        {
            Paint(body, spec);
            // The true argument includes inactive children, so every AI component on the copy is
            // changed.
            foreach (MonsterAI ai in body.GetComponentsInChildren<MonsterAI>(true))
            {
                // Clones stop avoiding and fearing fire, hunt players, and have their
                // target-circling duration and interval zeroed.
                ai.m_avoidFire = false;
                ai.m_afraidOfFire = false;
                ai.m_enableHuntPlayer = true;
                ai.m_huntPlayer = true;
                ai.m_circleTargetDuration = 0f;
                ai.m_circleTargetInterval = 0f;
            }
            RunicKinVfx.Attach(body, rank);
            // Each component is added only when missing, so a source prefab that already has one
            // does not get a duplicate.
            if (body.GetComponent<RunicGuardKeeper>() == null)
            {
                body.AddComponent<RunicGuardKeeper>();
            }
            if (body.GetComponent<BlightLook>() == null)
            {
                body.AddComponent<BlightLook>();
            }
            Register(scene, spec, body);
            // The template is cached only after every step above has succeeded.
            made[rank] = body;
            return body;
        }
        catch (Exception failure)
        {
            // Any throw, such as a missing embedded texture in Load, destroys the half-built copy
            // and leaves made unchanged, so a later EnsureAll tries again.
            UnityEngine.Object.Destroy(body);
            Plugin.Log?.LogWarning($"[Рунные] {spec.Prefab} не собран: {failure.Message}");
            return null;
        }
    }

    /// <summary>
    /// Does nothing before a scene exists; otherwise it ensures all four ranks and then the biome
    /// kinds.
    /// </summary>
    public static void EnsureAll()
    {
        if (ZNetScene.instance == null)
        {
            return;
        }
        foreach (object value in Enum.GetValues(typeof(Rank)))
        {
            Ensure((Rank)value);
        }
        RunicBiomeKin.EnsureAll();
    }

    /// <summary>
    /// Looks up each clone name by its stable hash in m_namedPrefabs and returns false at the first
    /// missing one; the biome kinds must also be registered.
    /// </summary>
    public static bool Registered(ZNetScene scene)
    {
        if (scene == null)
        {
            return false;
        }
        foreach (Spec spec in specs)
        {
            if (!scene.m_namedPrefabs.ContainsKey(spec.Prefab.GetStableHashCode()))
            {
                return false;
            }
        }
        return RunicBiomeKin.Registered(scene);
    }

    /// <summary>
    /// Reapplies the spec name before registration; a null scene, spec or template makes it return
    /// without doing anything.
    /// </summary>
    private static void Register(ZNetScene scene, Spec spec, GameObject template)
    {
        if (scene == null || spec == null || template == null)
        {
            return;
        }
        template.name = spec.Prefab;
        Content.Prefab(template);
    }

    /// <summary>
    /// Cuts the name at the first " (", so "greydwarf (Instance)" becomes "greydwarf"; a null
    /// material gives an empty string.
    /// </summary>
    private static string BaseName(Material m)
    {
        string name = m != null ? m.name : "";
        int split = name.IndexOf(" (", StringComparison.Ordinal);
        return split < 0 ? name : name.Substring(0, split);
    }

    private static void Paint(GameObject root, Spec spec)
    {
        // Textures are loaded before any renderer is touched, so a missing texture throws out of
        // Ensure with materials unchanged. Weapon textures are loaded only for weapon specs.
        Texture2D albedo = Load(spec.Stem + "-albedo");
        Texture2D glow = Load(spec.Stem + "-emission");
        Texture2D weaponAlbedo = spec.Weapon ? Load("weapon-albedo") : null;
        Texture2D weaponGlow = spec.Weapon ? Load("weapon-emission") : null;
        // Maps each original shared material to its single painted copy, so renderers that share a
        // material also share the copy.
        Dictionary<Material, Material> paints = new Dictionary<Material, Material>();
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            Material[] row = renderer.sharedMaterials;
            bool any = false;
            for (int i = 0; i < row.Length; i++)
            {
                Material original = row[i];
                if (original == null)
                {
                    continue;
                }
                string baseName = BaseName(original);
                // Only three kinds are repainted: the body material named by the spec, the
                // RootSword ore on weapon specs, and any eye_ material. All other slots are left
                // as they are.
                bool isBody = string.Equals(baseName, spec.Material, StringComparison.OrdinalIgnoreCase);
                bool isOres = spec.Weapon && string.Equals(baseName, "RootSword", StringComparison.OrdinalIgnoreCase);
                bool isEyes = baseName.StartsWith("eye_", StringComparison.OrdinalIgnoreCase);
                if (!isBody && !isOres && !isEyes)
                {
                    continue;
                }
                if (!paints.TryGetValue(original, out Material paint))
                {
                    paint = new Material(original)
                    {
                        name = "PT_Runic_" + original.name
                    };
                    // Every copy is recorded in owned.
                    owned.Add(paint);
                    paints[original] = paint;
                    if (isBody)
                    {
                        Dress(paint, albedo, glow);
                    }
                    else if (isOres)
                    {
                        Dress(paint, weaponAlbedo, weaponGlow);
                    }
                    else
                    {
                        Glare(paint);
                    }
                }
                row[i] = paint;
                any = true;
            }
            if (any)
            {
                // Writing the array back is required, because sharedMaterials returns a copy; it
                // is skipped when no slot changed.
                renderer.sharedMaterials = row;
            }
        }
    }

    /// <summary>
    /// Null textures leave the existing maps in place. Emission is switched on in every case, with
    /// a white emission color scaled by 2.2 that tints whatever emission map is present.
    /// </summary>
    private static void Dress(Material m, Texture2D albedo, Texture2D emission)
    {
        if (albedo != null)
        {
            m.mainTexture = albedo;
            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", albedo);
            }
        }
        if (emission != null && m.HasProperty("_EmissionMap"))
        {
            m.SetTexture("_EmissionMap", emission);
        }
        if (m.HasProperty("_EmissionColor"))
        {
            m.SetColor("_EmissionColor", Color.white * 2.2f);
        }
        m.EnableKeyword("_EMISSION");
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
    }

    /// <summary>
    /// Cyan tint used as the eye base color, and scaled by 3.2 for the eye emission.
    /// </summary>
    private static readonly Color Eyes = new Color(0.22f, 0.88f, 1.0f, 1f);

    private static void Glare(Material m)
    {
        if (m.HasProperty("_Color"))
        {
            m.SetColor("_Color", Eyes);
        }
        if (m.HasProperty("_EmissionColor"))
        {
            m.SetColor("_EmissionColor", Eyes * 3.2f);
        }
        m.EnableKeyword("_EMISSION");
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
    }

    /// <summary>
    /// Textures cached by resource name; on a headless host every name maps to the shared
    /// placeholder.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Every material and texture created here, plus items passed to Own.
    /// </summary>
    private static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    /// <summary>
    /// На выделенном сервере текстуры не грузятся: надевается пустышка,
    /// а пиксели увидит тот, кто рисует мир.
    /// </summary>
    private static Texture2D placeholder;

    /// <summary>
    /// Returns the cached texture unless it was destroyed. A headless host gets the shared 2×2
    /// placeholder. Otherwise the embedded PNG is read and decoded, and the method throws when the
    /// resource is missing or does not decode.
    /// </summary>
    private static Texture2D Load(string name)
    {
        if (textures.TryGetValue(name, out Texture2D cached) && cached != null)
        {
            return cached;
        }
        if (Env.Headless)
        {
            if (placeholder == null)
            {
                placeholder = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "PT_Runic_placeholder" };
                owned.Add(placeholder);
            }
            textures[name] = placeholder;
            return placeholder;
        }
        using (Stream src = typeof(RunicKin).Assembly.GetManifestResourceStream(ResourcePrefix + name + ".png"))
        {
            if (src == null)
            {
                throw new InvalidOperationException("нет текстуры " + name);
            }
            byte[] bytes = new byte[src.Length];
            // Stream.Read may return fewer bytes than asked for, so reading continues until the
            // buffer is full or the stream ends.
            for (int read = 0, r; read < bytes.Length && (r = src.Read(bytes, read, bytes.Length - read)) > 0;)
            {
                read += r;
            }
            // The 2×2 size is replaced by the decoded image; point filtering and clamped wrapping
            // keep texels sharp at the edges.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "PT_Runic_" + name };
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            if (!Png(tex, bytes))
            {
                UnityEngine.Object.Destroy(tex);
                throw new InvalidOperationException("не прочиталась текстура " + name);
            }
            // Generates mipmaps and marks the texture no longer readable, which drops its CPU-side
            // pixel copy.
            tex.Apply(true, true);
            owned.Add(tex);
            textures[name] = tex;
            return tex;
        }
    }

    /// <summary>
    /// Scans loaded assemblies for ImageConversion.LoadImage(Texture2D, byte[]) and caches it.
    /// Returns false when the method is not found or decoding fails.
    /// </summary>
    private static bool Png(Texture2D tex, byte[] bytes)
    {
        if (loadImage == null)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type imageConversion = assembly.GetType("UnityEngine.ImageConversion");
                MethodInfo method = imageConversion?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
                if (method != null)
                {
                    loadImage = method;
                    break;
                }
            }
        }
        return loadImage != null && (bool)loadImage.Invoke(null, new object[] { tex, bytes });
    }

    internal static Texture2D LoadTexture(string name)
    {
        return Load(name);
    }

    internal static bool DecodeImage(Texture2D tex, byte[] bytes)
    {
        return Png(tex, bytes);
    }

    internal static void Own(UnityEngine.Object item)
    {
        if (item != null)
        {
            owned.Add(item);
        }
    }

    /// <summary>
    /// Recipe for one clone: its rank, clone prefab name, vanilla source prefab, body material base
    /// name, texture stem, and whether RootSword ore materials are repainted.
    /// </summary>
    private sealed class Spec
    {
        public Rank Rank;
        public string Prefab;
        public string Source;
        public string Material;
        public string Stem;
        public bool Weapon;
    }

    /// <summary>
    /// Entry order matters: Of falls back to specs[1], the Common spec.
    /// </summary>
    private static readonly Spec[] specs =
    {
        new Spec { Rank = Rank.Lesser, Prefab = "PT_RunicGreyling", Source = "Greyling", Material = "greyling", Stem = "body" },
        new Spec { Rank = Rank.Common, Prefab = "PT_RunicGreydwarfNormal", Source = "Greydwarf", Material = "greydwarf", Stem = "body" },
        new Spec { Rank = Rank.Brute, Prefab = "PT_RunicGreydwarf", Source = "Greydwarf_Elite", Material = "greydwarf_elite", Stem = "body", Weapon = true },
        new Spec { Rank = Rank.Shaman, Prefab = "PT_RunicGreydwarfShaman", Source = "Greydwarf_Shaman", Material = "greydwarf_shaman", Stem = "shaman" }
    };

    private static readonly Dictionary<Heightmap.Biome, string> anchors = new Dictionary<Heightmap.Biome, string>
    {
        { Heightmap.Biome.Meadows, "Greyling" },
        { Heightmap.Biome.BlackForest, "Greydwarf" },
        { Heightmap.Biome.Swamp, "Draugr" },
        { Heightmap.Biome.Mountain, "Wolf" },
        { Heightmap.Biome.Plains, "Goblin" },
        { Heightmap.Biome.Mistlands, "Seeker" },
        { Heightmap.Biome.AshLands, "Charred_Melee" },
        { Heightmap.Biome.DeepNorth, "Elaking" },
        { Heightmap.Biome.Ocean, "Goblin" }
    };

    /// <summary>
    /// Each row is indexed by Rank, in the order Lesser, Common, Brute, Shaman.
    /// </summary>
    private static readonly Dictionary<Heightmap.Biome, string[]> models = new Dictionary<Heightmap.Biome, string[]>
    {
        { Heightmap.Biome.Meadows, new[] { "Neck", "Greyling", "Boar", "Greyling" } },
        { Heightmap.Biome.BlackForest, new[] { "Greyling", "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman" } },
        { Heightmap.Biome.Swamp, new[] { "Greydwarf", "Draugr", "Draugr_Elite", "Draugr_Ranged" } },
        { Heightmap.Biome.Mountain, new[] { "Ulv", "Wolf", "Fenring", "Ulv" } },
        { Heightmap.Biome.Plains, new[] { "Deathsquito", "Goblin", "GoblinBrute", "GoblinShaman" } },
        { Heightmap.Biome.Mistlands, new[] { "Dverger", "Seeker", "SeekerBrute", "Tick" } },
        { Heightmap.Biome.AshLands, new[] { "Charred_Archer", "Charred_Melee", "Charred_Twitcher", "Charred_Mage" } },
        { Heightmap.Biome.DeepNorth, new[] { "Elaking", "Bjorn", "Bjorn", "Elaking" } },
        { Heightmap.Biome.Ocean, new[] { "Greydwarf", "Goblin", "GoblinBrute", "GoblinShaman" } }
    };

    /// <summary>
    /// Built templates by rank, filled only by a successful Ensure.
    /// </summary>
    private static readonly Dictionary<Rank, GameObject> made = new Dictionary<Rank, GameObject>();

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class Terminal_InitTerminal_Runic
    {
        private static void Postfix()
        {
            // Skips registration when pt_runic already exists, so repeated InitTerminal calls do
            // not add it twice.
            if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_runic"))
            {
                return;
            }
            _ = new Terminal.ConsoleCommand("pt_runic", "[ранг|вид] [сколько] - lesser, common, brute, shaman или вид (Draugr, Fenring...); list - все стражи монолита здешнего биома; kinds - имена видов", delegate (Terminal.ConsoleEventArgs args)
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    args.Context?.AddString("нет персонажа");
                    return;
                }
                Rank rank = Rank.Common;
                GameObject body = null;
                if (args.Args != null && args.Args.Length > 1 && args.Args[1].ToLowerInvariant() == "list")
                {
                    WorldGenerator generator = WorldGenerator.instance;
                    // Uses the world generator's biome when one exists and falls back to
                    // Heightmap.FindBiome otherwise.
                    Heightmap.Biome biome = generator != null ? generator.GetBiome(player.transform.position) : Heightmap.FindBiome(player.transform.position);
                    List<GameObject> roster = RunicBiomeKin.RosterOf(biome);
                    List<string> names = new List<string>();
                    for (int i = 0; i < roster.Count; i++)
                    {
                        // Spreads the roster in a fan 0.42 radians apart around the player's
                        // facing; with three entries the angles are -0.42, 0 and 0.42. Each
                        // creature stands 7 m out and faces the player.
                        float step = (i - (roster.Count - 1) * 0.5f) * 0.42f;
                        Vector3 dir = Quaternion.Euler(0f, step * Mathf.Rad2Deg, 0f) * player.transform.forward;
                        Vector3 at = player.transform.position + dir * 7f + Vector3.up * 0.3f;
                        GameObject spawned = UnityEngine.Object.Instantiate(roster[i], at, Quaternion.LookRotation(-dir));
                        RunicBiomeKin.Reroll(spawned);
                        Character ch = spawned != null ? spawned.GetComponent<Character>() : null;
                        if (ch != null) ch.m_faction = Character.Faction.ForestMonsters;
                        names.Add(RunicBiomeKin.SourceOf(roster[i].name) ?? roster[i].name);
                    }
                    args.Context?.AddString(string.Format("стражи монолита, {0}: {1}", biome, string.Join(", ", names)));
                    return;
                }
                if (args.Args != null && args.Args.Length > 1 && args.Args[1].ToLowerInvariant() == "kinds")
                {
                    args.Context?.AddString("виды: " + string.Join(", ", RunicBiomeKin.Ids()));
                    return;
                }
                // A name matching a biome kind takes precedence over the rank keywords below.
                RunicBiomeKin.Kind kind = args.Args != null && args.Args.Length > 1 ? RunicBiomeKin.Find(args.Args[1]) : null;
                if (kind != null)
                {
                    body = RunicBiomeKin.Ensure(kind);
                    if (body == null)
                    {
                        args.Context?.AddString("вида " + kind.Id + " нет в этой версии игры");
                        return;
                    }
                }
                else if (args.Args != null && args.Args.Length > 1)
                {
                    string name = args.Args[1].ToLowerInvariant();
                    // Matches by prefix in English or Russian, so "shaman" gives Shaman and any
                    // unmatched word gives Common.
                    rank = (name.StartsWith("les") || name.StartsWith("грей")) ? Rank.Lesser
                        : (name.StartsWith("bru") || name.StartsWith("берс")) ? Rank.Brute
                        : (name.StartsWith("sha") || name.StartsWith("шам")) ? Rank.Shaman
                        : Rank.Common;
                }
                // Defaults to 3 when absent or not a number, and is clamped to 1 to 30, so "50"
                // gives 30 and "0" gives 1.
                int count = args.Args != null && args.Args.Length > 2 && int.TryParse(args.Args[2], out int asked)
                    ? Mathf.Clamp(asked, 1, 30)
                    : 3;
                GameObject prefab = body ?? Ensure(rank);
                if (prefab == null)
                {
                    args.Context?.AddString("заготовка не собралась");
                    return;
                }
                for (int i = 0; i < count; i++)
                {
                    // The scatter radius is the larger of 1.5 and count times 0.3, so 3 creatures
                    // use 1.5 m and 10 use 3 m, centred 4 m ahead of the player.
                    Vector2 ring = UnityEngine.Random.insideUnitCircle * Mathf.Max(1.5f, count * 0.3f);
                    Vector3 at = player.transform.position + player.transform.forward * 4f + new Vector3(ring.x, 0.2f, ring.y);
                    RunicBiomeKin.Reroll(UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity));
                }
                args.Context?.AddString("рунных выпущено: " + count + " (" + (kind != null ? kind.Id : rank.ToString()) + ")");
            });
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class ZNetScene_Awake
    {
        private static void Postfix(ZNetScene __instance)
        {
            // The reset lets the first CreateDestroyObjects in the new scene retry at once if
            // anything is still missing.
            retryAt = 0f;
            EnsureAll();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
    private static class ZNetScene_CreateDestroyObjects
    {
        private static void Prefix(ZNetScene __instance)
        {
            // Returns early when everything is registered or the two-second wait has not passed;
            // otherwise it sets the next allowed time before rebuilding.
            if (Registered(__instance) || Time.time < retryAt)
            {
                return;
            }
            retryAt = Time.time + 2f;
            EnsureAll();
        }
    }
}
