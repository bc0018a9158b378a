using System;
using UnityEngine;

namespace PassiveTree;

internal static class GameShaders
{
    /// The game's shader by exact name. UnityEngine.Shader.Find can miss
    /// a shader that is loaded, so the loaded shaders are searched too.
    public static Shader Find(params string[] names)
    {
        Shader[] live = null;
        foreach (var name in names)
        {
            var shader = Shader.Find(name);
            if (Ok(shader)) return shader;

            // The list of loaded shaders is fetched once, on the first miss, and reused for the
            // remaining names.
            if (live == null) live = Resources.FindObjectsOfTypeAll<Shader>();
            foreach (var candidate in live)
                if (candidate != null && candidate.name == name && candidate.isSupported) return candidate;
        }
        return null;
    }

    /// Any loaded shader whose name has every one of these words, for when
    /// the game's exact name is not the same on everybody's game. Only one
    /// that runs here is taken.
    public static Shader FindLike(params string[] words)
    {
        foreach (var candidate in Resources.FindObjectsOfTypeAll<Shader>())
        {
            if (candidate == null || !candidate.isSupported) continue;
            // Word matching ignores case; the first supported shader containing every word wins,
            // in whatever order Unity lists them.
            bool all = true;
            foreach (var w in words)
                if (candidate.name.IndexOf(w, StringComparison.OrdinalIgnoreCase) < 0) { all = false; break; }
            if (all) return candidate;
        }
        return null;
    }

    public static bool Ok(Shader s) => s != null && s.isSupported;
}
