/*
 * Tags items dropped by mining or by tapping a fermenter with an origin string in their custom
 * data, and reads tags back as normalized origins. Prefixes on three mining RPCs set a static
 * miner ID from the attacking player for the length of the call. A prefix on Fermenter.DelayedTap
 * sets a batch tag. The ItemDrop.Awake postfix writes whichever tag is set on drops spawned during
 * those calls. Finalizers restore the statics even if the patched method throws.
 */
using System;
using System.Linq;
using HarmonyLib;

namespace PassiveTree
{
    public static class CraftWorkProvenance
    {
        public const string OriginKey = "pt.work.origin";
        /// <summary>
        /// Player ID of the current mining call, 0 outside one.
        /// </summary>
        static long miner;
        static string batch;

        /// <summary>
        /// Returns the full brew tag, batch id included, or "" for anything else.
        /// </summary>
        public static string BrewBatch(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null || !item.m_customData.TryGetValue(OriginKey, out var origin) || !origin.StartsWith("brew:"))
            {
                return "";
            }

            return origin;
        }

        /// <summary>
        /// Checks the animal-drop tag first, then wind use, then the origin key; brew tags are cut
        /// to "brew:&lt;mixer&gt;".
        /// </summary>
        public static string Origin(ItemDrop.ItemData item)
        {
            if (item?.m_customData != null && item.m_customData.TryGetValue("pt.quest.animal-drop", out var raw))
            {
                return "animal:" + Hunter(raw);
            }

            if (item?.m_customData != null && item.m_customData.ContainsKey("pt.work.wind-used"))
            {
                return "wind:spent";
            }

            return item?.m_customData != null && item.m_customData.TryGetValue(OriginKey, out var origin) ? Brewer(origin) : "";
        }

        static string Hunter(string fresh)
        {
            // Keeps the text before the first colon: "12:abc" gives "12", while no colon or a
            // leading colon returns the string whole.
            var i = fresh.IndexOf(':');
            return i <= 0 ? fresh : fresh.Substring(0, i);
        }

        static string Brewer(string origin)
        {
            if (!origin.StartsWith("brew:"))
            {
                return origin;
            }

            // Searching from index 5 skips "brew:", so "brew:42:f00" gives "brew:42".
            var i = origin.IndexOf(':', 5);
            return i <= 0 ? origin : origin.Substring(0, i);
        }

        public static bool Personal(ItemDrop.ItemData item, long id)
        {
            return Origin(item) == "mine:" + id;
        }

        static bool Enabled => Progress.Current?.Craft != null;

        [HarmonyPatch]
        static class MiningContext
        {
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(MineRock5), "RPC_Damage");
                yield return AccessTools.Method(typeof(MineRock), "RPC_Hit");
                yield return AccessTools.Method(typeof(Destructible), "RPC_Damage");
            }

            static void Prefix(HitData hit, out long __state)
            {
                // The previous miner goes into __state, so a nested call gets its outer value
                // back; 0 when disabled or the attacker isn't a player.
                __state = miner;
                miner = !Enabled ? 0 : (hit?.GetAttacker() as Player)?.GetPlayerID() ?? 0;
            }

            static void Finalizer(long __state)
            {
                miner = __state;
            }
        }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.DelayedTap))]
        static class Batch
        {
            static void Prefix(Fermenter __instance)
            {
                var mixer = __instance.m_nview?.GetZDO()?.GetLong("pt.work.brewer", 0) ?? 0;
                // Each tap gets a fresh GUID, so items from one tap share a tag and other taps
                // differ; null when no brewer is stored.
                batch = mixer != 0 && Enabled ? "brew:" + mixer + ":" + Guid.NewGuid().ToString("N") : null;
            }

            static void Finalizer() => batch = null;
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
        static class Spawned
        {
            const string OreOrigin = "mine:";

            static void Postfix(ItemDrop __instance)
            {
                var view = __instance.m_nview;
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }

                var ore = global::Utils.GetPrefabName(__instance.gameObject);
                // Only these ore prefabs get a mine tag.
                if (miner != 0 && new[] {"CopperOre", "TinOre", "SilverOre", "IronScrap", "FlametalOre", "FlametalOreNew"}.Contains(ore))
                {
                    __instance.m_itemData.m_customData[OriginKey] = OreOrigin + miner;
                }

                // A batch tag overwrites a mine tag written just above.
                if (batch != null)
                {
                    __instance.m_itemData.m_customData[OriginKey] = batch;
                }

                // Saves whenever miner or batch is set, even for non-ore drops that got no tag.
                if (miner != 0 || batch != null)
                {
                    __instance.Save();
                }
            }
        }
    }
}
