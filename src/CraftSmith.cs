/*
 * Adds crafting and smelting passives: raised quality caps, affix-scaled stamina and weight,
 * auto-repair at stations, and chest feeding for smelters and spinning wheels. Caps are rewritten
 * on shared item data before the crafting panel and recipe list update, each item's base cap is
 * remembered so it can be restored, and station levels above that base are pinned. A marked
 * smelter pulls ore and fuel from the nearest player-built chest in its radius, throttled per
 * smelter. Shift-hover or a placement ghost shows rings for the radius and chest, and Shift plus
 * scroll changes the radius.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class CraftSmith
    {
        /// <summary>
        /// Inputs of the last SyncPrefabLimits pass; when the flags, ObjectDB instance, recipe
        /// count and equipment revision all match, the pass is skipped, and the -1 starting values
        /// force the first one.
        /// </summary>
        private static bool weaponsUp;
        private static bool armorUp;
        private static ObjectDB limitsDb;

        private static int limitsRecipes = -1;
        private static int limitsRevision = -1;

        /// <summary>
        /// Base max quality of each tracked shared item, recorded the first time it is seen in a
        /// trade and before any bonus is added; keyed by the shared data object.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> vanillaMax =
            new Dictionary<ItemDrop.ItemData.SharedData, int>();

        private static StatSet S => Progress.Current?.Stats;

        private static bool Has(Stat s) => S?.Has(s) ?? false;

        private static float Flag(Stat s) => Has(s) ? 1f : 0f;

        internal static void SyncLimits()
        {
            // Prefabs first, so SyncCarried copies caps that are already current.
            SyncPrefabLimits();
            SyncCarried();
        }

        private static void SyncCarried()
        {
            var inv = Player.m_localPlayer?.GetInventory();
            // Nothing is copied until at least one prefab has been tracked.
            if (inv == null || vanillaMax.Count == 0) return;
            foreach (var it in inv.GetAllItems())
            {
                var sh = it?.m_shared;
                var prefab = it?.m_dropPrefab != null
                    ? it.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                // Only items whose shared data is a separate object from their prefab's, and whose
                // prefab is tracked, get the prefab's current cap copied across.
                if (sh == null || prefab == null || sh == prefab || !vanillaMax.ContainsKey(prefab)) continue;
                if (sh.m_maxQuality != prefab.m_maxQuality) sh.m_maxQuality = prefab.m_maxQuality;
            }
        }

        private static void SyncPrefabLimits()
        {
            var weapons = Has(Stat.MastersMark);
            var armor = Has(Stat.FittedSet);
            if (ObjectDB.instance == null) return;
            // A new ObjectDB, added recipes, a new equipment revision or a changed stat forces a
            // full pass.
            if (weapons == weaponsUp && armor == armorUp
                && ReferenceEquals(limitsDb, ObjectDB.instance)
                && limitsRecipes == ObjectDB.instance.m_recipes.Count
                && limitsRevision == CraftEquipment.Revision)
                return;
            limitsRevision = CraftEquipment.Revision;
            limitsDb = ObjectDB.instance;
            limitsRecipes = limitsDb.m_recipes.Count;
            weaponsUp = weapons;
            armorUp = armor;
            foreach (var go in ObjectDB.instance.m_items)
            {
                var sh = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (sh == null) continue;
                var weaponTrade = CraftEquipment.Has(sh, "smith");
                var armorTrade = CraftEquipment.Has(sh, "armorer");
                if (!weaponTrade && !armorTrade)
                {
                    // An item no longer in either trade gets its recorded base cap back; untracked
                    // items are left alone.
                    if (vanillaMax.TryGetValue(sh, out var@base))
                        sh.m_maxQuality = @base;
                    continue;
                }
                // The base is recorded once, so later passes add the bonus to the original cap and
                // not to an already raised one.
                if (!vanillaMax.TryGetValue(sh, out var max)) vanillaMax[sh] = max = sh.m_maxQuality;
                // Items capped at 1 never gain quality levels.
                if (max <= 1) continue;
                // At most one extra level: a base cap of 4 becomes 5 while the matching stat is
                // held and returns to 4 when it is not.
                sh.m_maxQuality = max
                                  + ((weaponTrade && weaponsUp) || (armorTrade && armorUp) ? 1 : 0);
            }
        }

        internal static int VanillaMax(ItemDrop.ItemData.SharedData sh)
            => sh != null && vanillaMax.TryGetValue(sh, out var m) ? m : sh?.m_maxQuality ?? 0;

        private static bool Spinning(Smelter s) => CraftAttributes.IsSpinningWheel(s);

        /// <summary>
        /// Spinning wheels use the loom key and stat, every other smelter the chest feed ones.
        /// </summary>
        private static string KeyFor(Smelter s) => Spinning(s) ? Loom : Feed;

        private static Stat StatFor(Smelter s) => Spinning(s) ? Stat.LoomChain : Stat.ChestFeed;

        // The feed radius set on this smelter, or the tunable default.
        private static float Radius(Smelter s)
        {
            var r = s != null && s.m_nview != null && s.m_nview.IsValid()
                ? s.m_nview.GetZDO().GetFloat(RadiusKey, 0f) : 0f;
            // A stored value of 0 or less counts as unset; either value is clamped to 2..20 m.
            return Mathf.Clamp(r > 0f ? r : Tunables.Of("feed.range"), RadiusMin, RadiusMax);
        }

        /// <summary>
        /// Scratch list reused by every Registry.Near search.
        /// </summary>
        private static readonly List<Container> chestBuf = new List<Container>();

        /// <summary>
        /// Time each smelter may next feed; the weak table drops the entry once the smelter is
        /// collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Smelter, StrongBox<float>> nextFeed
            = new ConditionalWeakTable<Smelter, StrongBox<float>>();

        private static Container Target(Smelter s)
        {
            Container best = null;
            var bd = float.MaxValue;
            // Nearest chest in range with a valid view and a piece whose creator is non-zero; on
            // equal distance the first found is kept.
            foreach (var c in Registry.Near(Registry.Chests, chestBuf, s.transform.position, Radius(s)))
            {
                if (c == null || c.m_nview == null || !c.m_nview.IsValid()) continue;
                var p = c.GetComponent<Piece>();
                if (p == null || p.GetCreator() == 0L) continue;
                var d = (c.transform.position - s.transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        // Marking the one chest the oven is reaching for.
        private static void Light(Container c)
        {
            // Untints the previous chest before tinting the new one, so at most one chest is
            // tinted; null just clears it.
            if (lit == c) return;
            if (lit != null) ChestRadius.Untint(lit.gameObject);
            lit = c;
            if (lit != null) ChestRadius.Tint(lit.gameObject, FeedBox);
        }

        private static GameObject oreIcon;

        private static void OreIcon(Container target)
        {
            // A null target hides the icon.
            if (target == null) { if (oreIcon != null) oreIcon.SetActive(false); return; }
            if (oreIcon == null)
            {
                // Built once from the copper ore item's icon, scaled to 0.6 units tall; if no icon
                // is found nothing is made and the next call tries again.
                var art = ObjectDB.instance?.GetItemPrefab("CopperOre")?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                if (art == null) return;
                oreIcon = new GameObject("PT_FeedOreIcon");
                oreIcon.AddComponent<SpriteRenderer>().sprite = art;
                oreIcon.transform.localScale = Vector3.one * (0.6f / Mathf.Max(0.01f, art.bounds.size.y));
            }
            if (!oreIcon.activeSelf) oreIcon.SetActive(true);
            var cam = Utils.GetMainCamera();
            // Bobs up to 0.08 units around 1.6 above the chest and turns along the camera's line
            // of sight.
            var sway = Mathf.Sin(Time.time * 2.2f) * 0.08f;
            var at = target.transform.position + Vector3.up * (1.6f + sway);
            oreIcon.transform.position = at;
            if (cam != null) oreIcon.transform.rotation = Quaternion.LookRotation(oreIcon.transform.position - cam.transform.position);
        }

        /// <summary>
        /// FeedArea colours the radius ring; FeedBox tints the chosen chest and its foot ring.
        /// </summary>
        private static readonly Color FeedArea = new Color(1f, 0.72f, 0.35f, 1f);
        private static readonly Color FeedBox = new Color(1f, 0.85f, 0.45f, 1f);

        [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
        private static class Gui_Panel
        {
            /// <summary>
            /// Caps are resynced before the crafting panel builds, so a changed stat shows at once.
            /// </summary>
            private static void Prefix() => SyncLimits();
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        [HarmonyPriority(Priority.First)]
        private static class Gui_List
        {
            /// <summary>
            /// First priority, so the caps are current before other prefixes on the recipe list
            /// run.
            /// </summary>
            private static void Prefix() => SyncLimits();
        }

        [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
        private static class Recipe_Station
        {
            private static void Postfix(Recipe __instance, int quality, ref int __result)
            {
                var sh = __instance.m_item?.m_itemData?.m_shared;
                if (sh == null) return;
                // Above the base cap the required level is pinned: with min station level 2 and
                // base cap 4, quality 5 needs 2 + (4 - 1) = 5, and so does any higher quality.
                var engine = VanillaMax(sh);
                if (engine > 0 && quality > engine)
                    __result = Mathf.Max(1, __instance.m_minStationLevel) + (engine - 1);
            }
        }

        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        private static class Attack_Stamina
        {
            private static void Postfix(Attack __instance, ref float __result)
            {
                var w = __instance.m_weapon;
                if (w == null) return;
                // Stamina cost is scaled by the weapon's CostPct affixes for the Attack subject.
                __result = ItemAffixes.Apply(w, Stat.CostPct, __result, Subject.Attack);
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight", new System.Type[] { typeof(int) })]
        private static class Armor_Weight
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
                => __result = ItemAffixes.Apply(__instance, Stat.WeightPct, __result, Subject.None);
        }

        [HarmonyPatch(typeof(CraftingStation), "Interact")]
        private static class Station_Interact
        {
            private static void Postfix(CraftingStation __instance, Humanoid user, bool repeat)
            {
                var me = Player.m_localPlayer;
                // Only on a first, non-repeated interaction by the local player, once they are at
                // this station, and only with AutoRepair.
                if (repeat || user != me || me.GetCurrentCraftingStation() != __instance || !Has(Stat.AutoRepair) || InventoryGui.instance == null) return;
                var gui = InventoryGui.instance;
                // The Auto flag is set just for these repairs and cleared in finally even if a
                // repair throws.
                PassiveTree.Loot.UniqueRepair.Auto = true;
                try
                {
                    // One item per call while any remain, capped at 64 calls so the loop always
                    // ends.
                    for (int i = 0; i < 64 && gui.HaveRepairableItems(); i++)
                        gui.RepairOneItem();
                }
                finally { PassiveTree.Loot.UniqueRepair.Auto = false; }
            }
        }

        [HarmonyPatch(typeof(Smelter), "Awake")]
        private static class Smelter_Awake
        {
            private static void Postfix(Smelter __instance) => Built.Listen(__instance.m_nview);
        }

        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static class Piece_SetCreator
        {
            private static void Postfix(Piece __instance, long uid)
            {
                var v = Player.m_localPlayer;
                if (v == null || uid != v.GetPlayerID()) return;
                var s = __instance.GetComponent<Smelter>();
                // Only the builder's client stores the feed flag, 1 or 0 from their stat for this
                // smelter's kind.
                if (s != null) Built.Mark(s.m_nview, (KeyFor(s), Flag(StatFor(s))));
            }
        }

        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        private static class Smelter_Feed
        {
            private static void Postfix(Smelter __instance)
            {
                var s = __instance;
                var nv = s.m_nview;
                if (nv == null || !nv.IsValid()) return;
                // Resynced on every update; feeding goes on only while the flag is stored.
                Built.Sync(s.GetComponent<Piece>(), nv, (KeyFor(s), Flag(StatFor(s))));
                if (!Built.Has(nv, KeyFor(s))) return;

                var target = Target(s);
                // Only the client owning the chest takes items out of it.
                if (target == null || !target.m_nview.IsOwner()) return;
                // The first call creates the box; after that the next feed waits feed.every
                // seconds, and at least 2 when this client doesn't own the smelter.
                if (nextFeed.TryGetValue(s, out var due) && Time.time < due.Value) return;
                if (due == null) nextFeed.Add(s, due = new StrongBox<float>());
                due.Value = Time.time + Mathf.Max(Tunables.Of("feed.every"), nv.IsOwner() ? 0f : 2f);

                // Ore room is m_maxOre minus the queue; fuel room is floored and kept one below
                // max, so max 20 with 17.5 loaded gives floor(1.5) = 1.
                var oreRoom = s.m_maxOre > 0 ? s.m_maxOre - s.GetQueueSize() : 0;
                var fuelRoom = s.m_maxFuel > 0 && s.m_fuelItem != null
                    ? Mathf.FloorToInt(s.m_maxFuel - 1 - s.GetFuel()) : 0;
                var feedOre = oreRoom > 0;
                var feedFuel = fuelRoom > 0;
                if (!feedOre && !feedFuel) return;

                var ores = new Dictionary<string, int>();
                var fuelMoved = 0;
                var sources = new[] { target };
                foreach (var src in sources)
                {
                    // Skips a chest open locally or flagged in use on its ZDO, or inside a ward
                    // the local player can't access.
                    if (src.IsInUse() || src.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) continue;
                    if (Player.m_localPlayer != null
                        && !PrivateArea.CheckAccess(src.transform.position, 0f, false)) continue;
                    var inv = src.GetInventory();
                    if (inv == null) continue;
                    var moved = false;
                    // Iterates a copy because RemoveOneItem changes the inventory; each stack
                    // gives at most one unit per pass.
                    foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                    {
                        if (it?.m_dropPrefab == null) continue;
                        if (feedOre && s.IsItemAllowed(it.m_dropPrefab.name))
                        {
                            inv.RemoveOneItem(it);
                            var ore = it.m_dropPrefab.name;
                            var cheat = it.m_cheated;
                            // Ore name and cheated flag are captured before the call and passed to
                            // the smelter's own RPC_AddOre.
                            QuietLog.Run(() => nv.InvokeRPC("RPC_AddOre", ore, cheat));
                            moved = true;
                            ores[ore] = ores.TryGetValue(ore, out var n) ? n + 1 : 1;
                            // Stops taking ore once the counted room is filled.
                            if (--oreRoom <= 0) feedOre = false;
                        }
                        else if (feedFuel && it.m_shared.m_name == s.m_fuelItem.m_itemData.m_shared.m_name)
                        {
                            // Fuel is matched by shared item name against the smelter's fuel item.
                            inv.RemoveOneItem(it);
                            QuietLog.Run(() => nv.InvokeRPC("RPC_AddFuel"));
                            moved = true;
                            fuelMoved++;
                            if (--fuelRoom <= 0) feedFuel = false;
                        }
                        else continue;
                        if (!feedOre && !feedFuel) break;
                    }
                    // Save only when something left, and only once.
                    if (moved) src.Save();
                    if (!feedOre && !feedFuel) break;
                }
                // One summary line per update listing each ore count and the fuel moved, only when
                // something moved.
                if (ores.Count > 0 || fuelMoved > 0)
                    QuietLog.Summary("[Кормление] " + Utils.GetPrefabName(s.gameObject) + ": "
                        + string.Join(", ", ores.Select(kv => kv.Key + " +" + kv.Value))
                        + (fuelMoved > 0 ? (ores.Count > 0 ? ", " : "") + "топливо +" + fuelMoved : ""));
            }
        }

        // The travel radius — framed while the oven holds a feed: as its blueprint, or by
        // standing at it with Shift held over its hover. The ring circles the oven and
        // stands in at the chest it is reaching for, so the whole cable reads at a glance;
        // the spinning wheel gets the same ring over the loom's own cable.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Ring
        {
            private static void Postfix(Player __instance)
            {
                // Runs only for the local player.
                if (__instance != Player.m_localPlayer) return;
                Smelter smelter = null;
                var planned = false;
                var ghost = __instance.m_placementGhost;
                if (ghost != null && ghost.activeSelf)
                {
                    var g = ghost.GetComponent<Smelter>();
                    // A placement ghost counts when the player holds the stat it would use;
                    // planned skips the scroll edit and the chest search below.
                    if (g != null && Has(StatFor(g))) { smelter = g; planned = true; }
                }
                if (smelter == null && ChestRadius.ShiftHeld())
                {
                    var h = __instance.GetHoverObject();
                    var s = h != null ? h.GetComponentInParent<Smelter>() : null;
                    // Otherwise Shift over an already marked smelter selects it.
                    if (s != null && Built.Has(s.m_nview, KeyFor(s))) smelter = s;
                }
                // Both rings are created on first use and reused afterwards.
                if (ring == null) { ring = new ChestRadius.Ring(FeedArea, false); foot = new ChestRadius.Ring(FeedBox, false); }
                // With nothing selected, rings, tint and icon are all cleared.
                if (smelter == null) { ring.Hide(); foot.Hide(); Light(null); OreIcon(null); return; }
                if (!planned && ChestRadius.ShiftHeld())
                {
                    var wheel = ZInput.GetMouseScrollWheel();
                    // Falls back to Unity's scroll delta, vertical first, then horizontal, when
                    // ZInput reports no scroll.
                    if (Mathf.Abs(wheel) < 0.0001f) { var line = Input.mouseScrollDelta; wheel = Mathf.Abs(line.y) > 0.0001f ? line.y : line.x; }
                    if (Mathf.Abs(wheel) > 0.0001f)
                    {
                        var nv = smelter.m_nview;
                        if (nv != null && nv.IsValid())
                        {
                            // Ownership is claimed before writing; the radius moves one metre per
                            // step in the scroll's sign, rounded and clamped, so 7.4 scrolled up
                            // becomes 8.
                            if (!nv.IsOwner()) nv.ClaimOwnership();
                            if (nv.IsOwner())
                                nv.GetZDO().Set(RadiusKey, Mathf.Clamp(Mathf.Round(Radius(smelter) + Mathf.Sign(wheel)), RadiusMin, RadiusMax));
                        }
                    }
                }
                var box = Radius(smelter);
                ring.Show(smelter.transform.position, box);
                // A planned ghost shows only its radius ring; a built smelter also tints its
                // target chest, rings its foot at 0.9 m and floats the ore icon over it.
                var target = planned ? null : Target(smelter);
                Light(target);
                if (target != null) foot.Show(target.transform.position, 0.9f); else foot.Hide();
                OreIcon(target);
            }
        }

        /// <summary>
        /// Keys stored through Built for the two feed kinds, and the ZDO key for the per-smelter
        /// radius.
        /// </summary>
        private const string Feed = "chestfeed", Loom = "loomchain", RadiusKey = "pt.feed.r";
        private const float RadiusMin = 2f, RadiusMax = 20f;
        private static ChestRadius.Ring ring, foot;
        private static Container lit;

        [HarmonyPatch]
        private static class Smelter_Hover
        {
            /// <summary>
            /// Patches whichever of the two hover methods exists on Smelter.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var name in new[] { "OnHoverAddOre", "OnHoverAddFuel" })
                {
                    var m = AccessTools.Method(typeof(Smelter), name);
                    if (m != null) yield return m;
                }
            }

            private static void Postfix(Smelter __instance, ref string __result)
            {
                // Only marked smelters get the radius and chest lines, using the same Target
                // search as feeding.
                if (__instance == null || !Built.Has(__instance.m_nview, KeyFor(__instance))) return;
                var t = Target(__instance);
                __result += "\n" + string.Format(L.Id("ui.chestfeed.radius", "Chest feed radius: {0} m  [<color=yellow><b>Shift</b></color>: show, <color=yellow><b>Shift + wheel</b></color>: change]"), Radius(__instance).ToString("0"))
                    + "\n" + (t != null ? L.Id("ui.chestfeed.from", "Takes from the highlighted chest") : L.Id("ui.chestfeed.none", "No built chest in range"));
            }
        }
    }
}
