using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree {
  /// <summary>
  /// The platform's asset bundle, embedded in the DLL. Materials of its prefabs get the game's own shaders of the
  /// same name.
  /// </summary>
  public static class Bundles {
    const string Prefix = "PassiveTree.bundle.";
    static AssetBundle bundle; static bool tried;

    /// <summary>The running game's platform bundle by name: <c>osx</c> on macOS, <c>win</c> otherwise.</summary>
    static string PlatformName =>
      (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor) ? "osx" : "win";

    /// <summary>The platform-appropriate bundle embedded in the DLL.</summary>
    public static AssetBundle Loaded {
      get {
        if (tried) return bundle;
        tried = true;
        // Only one platform name is tried; a missing resource falls through to the warning below.
        foreach (string platform in new[] { PlatformName }) {
          using (var s = typeof(Bundles).Assembly.GetManifestResourceStream(Prefix + platform)) {
            if (s == null) continue;
            var buf = new byte[s.Length]; int at = 0, n;
            while (at < buf.Length && (n = s.Read(buf, at, buf.Length - at)) > 0) at += n;
            bundle = AssetBundle.LoadFromMemory(buf);
            if (bundle != null) { Plugin.Log?.LogInfo($"бандл {platform}: {bundle.GetAllAssetNames().Length} ассетов"); return bundle; }
          }
        }
        Plugin.Log?.LogWarning($"бандл {PlatformName} отсутствует или отвергнут Unity");
        return null;
      }
    }

    static readonly Dictionary<string, GameObject> ready = new Dictionary<string, GameObject>();

    /// <summary>A prefab by its name in the bundle, ready to instantiate and to register with the network.</summary>
    public static GameObject Prefab(string name) {
      if (ready.TryGetValue(name, out var cached)) return cached;
      var go = Loaded?.LoadAsset<GameObject>(name);
      // A missing name is cached as null too, so the warning is logged once and the bundle is not
      // searched again.
      if (go == null) { Plugin.Log?.LogWarning($"в бандле нет {name}"); ready[name] = null; return null; }
      FixShaders(go);
      ready[name] = go;
      return go;
    }

    static Dictionary<string, Shader> shaders;

    /// <summary>
    /// Repairs materials whose shaders came out of the bundle without compiled parts: a game shader with the same name
    /// replaces them, and a material with no such game shader is logged and left as it is.
    /// </summary>
    public static void FixShaders(GameObject root) {
      if (root == null) return;
      // The game's shaders are gathered once, on the first call.
      if (shaders == null) {
        shaders = new Dictionary<string, Shader>();
        foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
          if (s != null) {
            // The same name may exist several times, and one copy may have lost its compiled parts: keep the supported one
            if (!shaders.TryGetValue(s.name, out var prev) || (!prev.isSupported && s.isSupported)) shaders[s.name] = s;
          }
      }
      foreach (var r in root.GetComponentsInChildren<Renderer>(true)) {
        foreach (var m in r.sharedMaterials) {
          if (m == null || m.shader == null) continue;
          // A shader that will not draw, or one that is not the game's own copy of that name: take the game's copy instead
          bool usable = m.shader.isSupported && shaders.ContainsKey(m.shader.name)
                        && shaders[m.shader.name] == m.shader;
          if (usable) continue;
          if (shaders.TryGetValue(m.shader.name, out var real) && real != null) m.shader = real;
          else Plugin.Log?.LogWarning($"{root.name}: шейдера «{m.shader.name}» в игре нет - материал {m.name} останется как есть");
        }
      }
    }

    /// <summary>
    /// One of our own asset shaders by its asset path. When the path does not load, the bundle's shaders are searched:
    /// by <paramref name="named"/> when given, otherwise by a name ending in the path's file name.
    /// </summary>
    public static Shader Shader(string path, string named = null) {
      var b = Loaded; if (b == null) return null;
      // Asset paths in the bundle are stored in lower case, so the lookup lowers the path first.
      var s = b.LoadAsset<Shader>(path.ToLowerInvariant());
      if (s != null) return s;
      foreach (var c in b.LoadAllAssets<Shader>()) {
        if (c == null) continue;
        bool hit = named != null
          ? c.name == named
          : c.name.EndsWith(Tail(path), StringComparison.OrdinalIgnoreCase);
        if (hit) return c;
      }
      Plugin.Log?.LogWarning($"в бандле нет шейдера {path}; есть: {string.Join(", ", Names())}");
      return null;
    }
    /// <summary>
    /// The file name without folder or extension: "a/b/Glow.shader" gives "Glow"; a dot inside a
    /// folder name is ignored.
    /// </summary>
    static string Tail(string path) { int i = path.LastIndexOf('/'), j = path.LastIndexOf('.'); return j <= i ? path.Substring(i + 1) : path.Substring(i + 1, j - i - 1); }

    /// <summary>Every asset name in the bundle, for the viewer and the log.</summary>
    public static string[] Names() => Loaded?.GetAllAssetNames() ?? new string[0];
    // A console command that lists what the bundle holds
    [HarmonyLib.HarmonyPatch(typeof(Terminal), "InitTerminal")]
    static class Terminal_InitTerminal_Bundle {
      static bool listed;
      static void Postfix() {
        // InitTerminal can run more than once, so the command is registered only the first time.
        if (listed) return;
        listed = true;
        new Terminal.ConsoleCommand("pt_bundle", "- что лежит в нашем бандле ассетов",
                       delegate(Terminal.ConsoleEventArgs a) {
                         var names = Names();
                         if (names.Length == 0) { a.Context?.AddString("бандла нет или он пуст"); return; }
                         a.Context?.AddString($"в бандле {names.Length}:");
                         foreach (var n in names) a.Context?.AddString("  " + n);
                       }, false, false, false, false, false);
        Plugin.Log?.LogInfo("[Бандл] команда консоли: pt_bundle");
      }
    }
  }
}
