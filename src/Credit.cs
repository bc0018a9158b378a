/*
 * Records on an object's ZDO who placed it, by player name and ID, together with named float
 * bonuses. Stamp writes directly when the local peer owns the object. Otherwise it packs the
 * bonuses into a string and sends it by RPC, which only works if Listen has registered the handler
 * on that view. Readers such as Mine, Bonus, By and Describe work on any peer from the synced ZDO,
 * while Refresh, Copy and Forget change data only on the owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    // Кто и с какими бонусами поставил объект: имя, id игрока и бонусы в ZDO.
    public static class Credit
    {
        private const string Rpc = "PT_Credit";
        private const string ByKey = "pt.by";
        private const string IdKey = "pt.by.id";

        /// <summary>
        /// Rich-text hex colours that Describe uses for the name, positive values, negative values
        /// and labels.
        /// </summary>
        public const string Name = "#efd18b";
        public const string Good = "#a5c783";
        public const string Bad = "#C4614F";
        public const string Label = "#a6a18a";

        /// <summary>
        /// Caches the prefixed key for each bonus name, so repeated lookups reuse one string
        /// instead of concatenating again.
        /// </summary>
        private static readonly Dictionary<string, string> keys = new Dictionary<string, string>();

        private static string Key(string what)
        {
            string key;
            if (!keys.TryGetValue(what, out key))
            {
                keys[what] = key = "pt.cr." + what;
            }
            return key;
        }

        public static void Listen(ZNetView view)
        {
            if (view == null || !view.IsValid())
            {
                return;
            }
            // Every peer registers the handler, but only the current owner acts on it; other peers
            // ignore the request.
            view.Register<string, long, string>(Rpc, (long sender, string by, long id, string packed) =>
            {
                if (!view.IsOwner())
                {
                    return;
                }
                ZDO zdo = view.GetZDO();
                if (zdo == null)
                {
                    return;
                }
                zdo.Set(ByKey, by ?? "");
                zdo.Set(IdKey, id);
                // Entries are name=value pairs joined by ';' and split at the first '='. Pairs
                // without a name or with an unparsable value are skipped, so bonus names must not
                // contain ';' or '='.
                foreach (string part in (packed ?? "").Split(';'))
                {
                    int eq = part.IndexOf('=');
                    float value;
                    if (eq > 0 && float.TryParse(part.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    {
                        zdo.Set(Key(part.Substring(0, eq)), value);
                    }
                }
            });
        }

        public static void Stamp(ZNetView view, Player by, params (string, float)[] bonuses)
        {
            if (view == null || !view.IsValid() || by == null)
            {
                return;
            }
            var packed = new StringBuilder();
            foreach (var b in bonuses)
            {
                if (packed.Length > 0)
                {
                    packed.Append(';');
                }
                // Round-trip format in the invariant culture lets the owner parse back the exact
                // float whatever the locale; e.g. ("build", 0.15f) becomes "build=0.15".
                packed.Append(b.Item1).Append('=').Append(b.Item2.ToString("R", CultureInfo.InvariantCulture));
            }
            // The owner stores the values directly with the same keys the RPC handler would use.
            if (view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                if (zdo != null)
                {
                    zdo.Set(ByKey, by.GetPlayerName() ?? "");
                    zdo.Set(IdKey, by.GetPlayerID());
                    foreach (var b in bonuses)
                    {
                        zdo.Set(Key(b.Item1), b.Item2);
                    }
                }
                return;
            }
            view.InvokeRPC(Rpc, by.GetPlayerName() ?? "", by.GetPlayerID(), packed.ToString());
        }

        /// <summary>
        /// Matches by player ID when one is stored. With ID 0 it falls back to comparing a
        /// non-empty stored name with the local player's name.
        /// </summary>
        public static bool Mine(ZNetView view)
        {
            Player me = Player.m_localPlayer;
            if (me == null || view == null || !view.IsValid())
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }
            long id = zdo.GetLong(IdKey, 0L);
            if (id == 0L)
            {
                return !string.IsNullOrEmpty(zdo.GetString(ByKey, "")) && zdo.GetString(ByKey, "") == me.GetPlayerName();
            }
            return id == me.GetPlayerID();
        }

        /// <summary>
        /// Restamps only when the credited player is on the owning peer, and only if the ID is
        /// missing or a given bonus differs from the stored one by more than 0.0005.
        /// </summary>
        public static void Refresh(ZNetView view, params (string, float)[] bonuses)
        {
            if (!Mine(view) || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return;
            }
            bool stale = zdo.GetLong(IdKey, 0L) == 0L;
            foreach (var b in bonuses)
            {
                if (Mathf.Abs(zdo.GetFloat(Key(b.Item1), 0f) - b.Item2) > 0.0005f)
                {
                    stale = true;
                }
            }
            if (!stale)
            {
                return;
            }
            Stamp(view, Player.m_localPlayer, bonuses);
        }

        /// <summary>
        /// Carries credit to another object when the target is owned and the source has a name;
        /// listed bonuses missing on the source are written as 0.
        /// </summary>
        public static void Copy(ZNetView from, ZNetView to, params string[] what)
        {
            if (from == null || !from.IsValid() || to == null || !to.IsValid() || !to.IsOwner())
            {
                return;
            }
            ZDO src = from.GetZDO();
            ZDO dst = to.GetZDO();
            if (src == null || dst == null)
            {
                return;
            }
            string by = src.GetString(ByKey, "");
            if (string.IsNullOrEmpty(by))
            {
                return;
            }
            dst.Set(ByKey, by);
            dst.Set(IdKey, src.GetLong(IdKey, 0L));
            foreach (string w in what)
            {
                dst.Set(Key(w), src.GetFloat(Key(w), 0f));
            }
        }

        /// <summary>
        /// Sets the name to empty, the ID to 0 and the listed bonuses to 0, after which Known
        /// reports false.
        /// </summary>
        public static void Forget(ZNetView view, params string[] what)
        {
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return;
            }
            zdo.Set(ByKey, "");
            zdo.Set(IdKey, 0L);
            foreach (string w in what)
            {
                zdo.Set(Key(w), 0f);
            }
        }

        public static float Bonus(ZNetView view, string what)
        {
            if (view == null || !view.IsValid())
            {
                return 0f;
            }
            return view.GetZDO()?.GetFloat(Key(what), 0f) ?? 0f;
        }

        public static string By(ZNetView view)
        {
            if (view == null || !view.IsValid())
            {
                return "";
            }
            return view.GetZDO()?.GetString(ByKey, "") ?? "";
        }

        /// <summary>
        /// 0 means no ID is recorded.
        /// </summary>
        public static long Id(ZDO zdo)
        {
            return zdo?.GetLong(IdKey, 0L) ?? 0L;
        }

        public static long Id(ZNetView view)
        {
            if (view == null || !view.IsValid())
            {
                return 0L;
            }
            return view.GetZDO()?.GetLong(IdKey, 0L) ?? 0L;
        }

        public static bool Known(ZNetView view)
        {
            return !string.IsNullOrEmpty(By(view));
        }

        // строки: (ключ подписи, подпись, ключ бонуса, в процентах)
        public static string Describe(ZNetView view, string roleKey, string role, params (string, string, string, bool)[] lines)
        {
            // Returns an empty string when nobody is credited. Otherwise it builds a role line
            // with the name, then one line for each bonus whose magnitude is at least 0.0005.
            string by = By(view);
            if (string.IsNullOrEmpty(by))
            {
                return "";
            }
            var sb = new StringBuilder();
            sb.Append("\n<color=").Append(Label).Append('>').Append(L.Id(roleKey, role)).Append(":</color> ")
              .Append("<color=").Append(Name).Append('>').Append(by).Append("</color>");
            foreach (var line in lines)
            {
                float v = Bonus(view, line.Item3);
                if (Mathf.Abs(v) < 0.0005f)
                {
                    continue;
                }
                string sign = v >= 0f ? "+" : "−";
                // Percent lines multiply by 100, so 0.125 shows as "+12.5%"; plain lines show −2
                // as "−2" with a typographic minus sign.
                string text = line.Item4
                    ? sign + Mathf.Abs(v * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%"
                    : sign + Mathf.Abs(v).ToString("0.#", CultureInfo.InvariantCulture);
                sb.Append("\n<color=").Append(Label).Append('>').Append(L.Id(line.Item1, line.Item2)).Append(":</color> ")
                  .Append("<color=").Append(v >= 0f ? Good : Bad).Append('>').Append(text).Append("</color>");
            }
            return sb.ToString();
        }
    }
}
