using System;
using System.Globalization;
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps
{
    /// <summary>
    /// What a room is made of, as a biome has: fog, ambient light, light, particles, loop and sky.
    /// A layout's ATMO line overrides by name what it names; the rest is the biome's own.
    /// </summary>
    public sealed class CellAtmo
    {
        public Color Fog = new Color(0.12f, 0.12f, 0.12f);
        public Color Ambient = new Color(0.30f, 0.30f, 0.30f);
        public Color Light = new Color(1.00f, 0.80f, 0.55f);
        public float FogDensity = 0.012f;
        public float AmbientIntensity = 1f;
        public Color AmbientLit => Ambient * AmbientIntensity;
        public string[] Particles = new string[0];
        public string Loop = "Crypt";
        public string Sky = "";

        /// <summary>
        /// The layout's <c>ATMO</c> line, read field by field onto what the biome says.
        /// Every field is `key=value`; what the line does not name still comes from the biome.
        /// </summary>
        public static CellAtmo Parse(string meta, CellAtmo fallback)
        {
            // A biome's own carrier is whatever the run arrived with, and the layout's line overrides
            // by name what it names -- the rest stay the biome's, field by field.
            var a = fallback != null ? (CellAtmo)fallback.MemberwiseClone() : new CellAtmo();
            if (string.IsNullOrEmpty(meta)) return a;
            // A null separator splits on whitespace, so a value cannot contain spaces. A token
            // with no '=', or with nothing before it, is skipped.
            foreach (var kv in meta.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = kv.IndexOf('=');
                if (eq <= 0) continue;
                var k = kv.Substring(0, eq);
                var v = kv.Substring(eq + 1);
                try
                {
                    // Keys that are not known are ignored, so a misspelt key leaves the biome's
                    // value untouched.
                    switch (k)
                    {
                        // The fourth number of fog sets the density and that of ambient sets the
                        // intensity. When it is absent, Col writes 1, but fog=r,g,b keeps the
                        // biome's own density.
                        case "fog":       { var d = a.FogDensity; a.Fog = Col(v, out a.FogDensity); if (v.Split(',').Length < 4) a.FogDensity = d; } break;
                        case "ambient":   a.Ambient = Col(v, out a.AmbientIntensity); break;
                        case "light":     a.Light = Col(v, out _); break;
                        case "particles": a.Particles = v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); break;
                        case "loop":      a.Loop = v; break;
                        case "sky":       a.Sky = v; break;
                    }
                }
                catch { /* a bad field is the layout's own problem */ }
            }
            return a;
        }

        /// <summary>"r,g,b[,m]" -> Color; the fourth number, when present, comes back as
        /// <paramref name="last"/> (1 otherwise). A number that does not parse reads as 0.</summary>
        private static Color Col(string s, out float last)
        {
            last = 1f;
            var t = s.Split(',');
            // A blank or malformed part reads as 0, so "1,,0.5" yields (1, 0, 0.5).
            float F(int i) => i < t.Length && float.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 0f;
            if (t.Length >= 4) last = F(3);
            return new Color(F(0), F(1), F(2));
        }
    }
}
