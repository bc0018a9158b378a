/*
 * Ties passive-tree stats to game mechanics through Harmony patches: forage items weigh nothing, a
 * death grave keeps the whole inventory, hull damage is scaled for the local helmsman, a ship
 * anchor is toggled from the controls, and a fish may be swapped for a biome item. The anchor
 * lives as a ZDO flag and is enforced each fixed update by freezing the ship's horizontal
 * Rigidbody position. Inventory rows come from InventorySlotsFlat. Either a row-count getter of
 * another inventory framework is postfixed to add them, or the grid height is resized directly;
 * TickRows recounts every half second and Player.Load resets the booked state. TreeAreas gathers
 * the tree's portal and jewel zones once per frame and answers which nodes they cover or allocate
 * for free.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// The node-wired effects that are mechanics, not stat lines.
    ///  Forage Weightless (weight 0 on food + herbs) and Death Grave (a successful grave is free
    ///  and keeps the whole inventory) are weight/death patches;
    ///  Hull Integrity is a ShipDamageTakenPct read in the hull's own WearNTear damage path.
    public static class TradeMechanics
    {
        /// <summary>
        /// True only during a local-player CreateTombStone call with DeathGrave; the
        /// RemoveUnequipped prefix reads it, and the finalizer clears it even if the call throws.
        /// </summary>
        static bool keeping;
        const string AnchorKey = "pt.anchor";
        /// <summary>
        /// Only the horizontal axes are frozen, so the hull can still rise and fall with the water
        /// and rotate.
        /// </summary>
        const RigidbodyConstraints AnchorHold = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
        public const int MaxRows = 3;
        /// <summary>
        /// Rows the stats ask for on the latest tick.
        /// </summary>
        static int want;
        /// <summary>
        /// Rows currently booked by us; -1 means nothing booked since the last Player.Load.
        /// </summary>
        static int applied = -1;
        /// <summary>
        /// Grid height without our rows; -1 until TickRows measures it.
        /// </summary>
        static int baseHeight = -1;
        /// <summary>
        /// These probe flags are never reset, so each reflection lookup runs at most once and a
        /// framework that is absent then is not searched for again.
        /// </summary>
        static bool esChecked;
        static System.Reflection.MethodInfo esUpdate;
        static bool slotsModChecked;
        static System.Reflection.MethodInfo slotsModRefresh;
        static bool qsChecked;
        const string RowsKey = "pt.invrows";
        static Inventory loading;
        /// <summary>
        /// Lets ExtraRowsPostfix read the saved rows of the player being loaded instead of the
        /// local player.
        /// </summary>
        static Player loadingPlayer;

        /// <summary>
        /// Null when there is no current progress, and Has then returns false, so every stat-gated
        /// patch below turns off.
        /// </summary>
        static StatSet S => Progress.Current?.Stats;
        static bool Has(Stat s) => S?.Has(s) ?? false;

        public static float StrideStep => Tunables.Of("trail.stride");

        /// Trail Stride adds its step to move, swim and sail speed.
        public static void Expand(StatSet s)
        {
            // Each call adds again, so expanding one set twice doubles the bonus; with a stride
            // step of 0.1 each of the three speed stats gains 0.1.
            if (s == null || !s.Has(Stat.TrailStride)) return;
            s.Add(Stat.MoveSpeedPct, StrideStep);
            s.Add(Stat.SwimSpeedPct, StrideStep);
            s.Add(Stat.SailSpeedPct, StrideStep);
        }

        static HashSet<string> forage;
        static bool IsForage(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            // Built once on first use from the cell with Id "forage" and then kept; items added to
            // the cells later are not seen.
            if (forage == null)
            {
                forage = new HashSet<string>();
                foreach (var c in ResourceCells.All)
                    if (c.Id == "forage") foreach (var i in c.Items) forage.Add(i);
            }
            // Matches on the drop prefab's name, or, when there is none, on the shared name with
            // "$item_" stripped, so "$item_x" becomes "x".
            var pn = item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab)
                                            : item.m_shared.m_name?.Replace("$item_", "");
            return pn != null && forage.Contains(pn);
        }

        /// State: the anchor flag lives in the ship's ZDO, so every peer sees it.
        internal static bool Anchored(Ship ship)
            => ship != null && ship.m_nview != null && ship.m_nview.IsValid() && ship.m_nview.GetZDO().GetBool(AnchorKey, false);

        // Storyboard 29: "the ship keeps its place whatever happens": underwater yank,
        // storm drift, waves, and the unmanned sail decay all act on the Rigidbody, so a
        // held body constraint is the one that actually rides the world out.
        static void Hold(Ship ship, bool on)
        {
            var body = ship != null ? ship.m_body : null;
            if (body == null) return;
            // Turning it on ORs in the two freeze flags, and turning it off clears only those
            // bits, so any other constraint flags stay as they were.
            var held = on ? body.constraints | AnchorHold : body.constraints & ~AnchorHold;
            // Returning early when nothing changes keeps the per-fixed-update call cheap and means
            // velocity is zeroed only on the transition.
            if (held == body.constraints) return;
            body.constraints = held;
            // Horizontal velocity is cleared once when the hold begins, so the body keeps no drift
            // momentum; vertical velocity is kept.
            if (on)
            {
                var v = body.linearVelocity;
                v.x = 0f;
                v.z = 0f;
                body.linearVelocity = v;
            }
        }

        static void AnchorFx(Vector3 at)
        {
            // Both effects are looked up by prefab name and spawned with a plain local
            // Instantiate; a missing prefab is skipped.
            var scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (var name in new[] { "vfx_Place_wood_pole", "sfx_build_hammer_metal" })
            {
                var prefab = scene.GetPrefab(name);
                if (prefab != null) UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            }
        }

        // Rows: slots as multiples of the 4x2 bar, capped at three.
        public static int Rows(StatSet s)
            => s != null ? Mathf.Clamp(Mathf.FloorToInt((s.Get(Stat.InventorySlotsFlat) + 0.01f) / 8f), 0, MaxRows) : 0;

        /// <summary>
        /// On first read this resolves a type by name and, if it has GetExtraRows, postfixes that
        /// getter so the framework's count includes ours. It then resolves the UpdateSlots method
        /// that TickRows calls to force a recount. It reports true only when UpdateSlots was found.
        /// </summary>
        static bool ExtraSlots
        {
            get
            {
                if (!esChecked)
                {
                    esChecked = true;
                    var slots = AccessTools.TypeByName("ExtraSlots.Slots");
                    var get = slots != null ? AccessTools.Method(slots, "GetExtraRows") : null;
                    if (get != null)
                    {
                        new Harmony("prirazo.pathofselnotix.extraslots").Patch(get,
                            postfix: new HarmonyMethod(typeof(TradeMechanics), nameof(ExtraRowsPostfix)));
                        esUpdate = AccessTools.Method(AccessTools.TypeByName("ExtraSlots.API"), "UpdateSlots");
                    }
                }
                return esUpdate != null;
            }
        }

        /// <summary>
        /// Searches loaded assemblies whose name contains the given text, ignoring case, and
        /// collects the first row getter and refresh method across that assembly's types. The
        /// getter must return int. It is postfixed like the one above, and a non-null
        /// slotsModRefresh marks this framework as owning the rows. The scan stops at the first
        /// matching assembly whose types load.
        /// </summary>
        static bool SlotsModRows
        {
            get
            {
                if (slotsModChecked) return slotsModRefresh != null;
                slotsModChecked = true;
                const System.Reflection.BindingFlags any = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.GetName().Name.IndexOf("AzuExtendedPlayerInventory", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    System.Reflection.MethodInfo get = null, refresh = null;
                    Type[] types;
                    try { types = a.GetTypes(); } catch { continue; }
                    foreach (var t in types)
                    {
                        get = get ?? t.GetMethod("GetAddedRows", any);
                        refresh = refresh ?? t.GetMethod("SyncRowsToConfig", any) ?? t.GetMethod("RefreshVanillaRows", any);
                    }
                    if (get == null || get.ReturnType != typeof(int)) break;
                    try
                    {
                        new Harmony("prirazo.pathofselnotix.slotsmod").Patch(get,
                            postfix: new HarmonyMethod(typeof(TradeMechanics), nameof(ExtraRowsPostfix)));
                        // The getter stands in when no refresh method exists, so the property
                        // still reads true; TickRows invokes it only if it takes no parameters.
                        slotsModRefresh = refresh ?? get;
                    }
                    catch { slotsModRefresh = null; }
                    break;
                }
                return slotsModRefresh != null;
            }
        }

        /// <summary>
        /// Runs once, from the Game.Start postfix. It looks only in the assembly with that exact
        /// name, and a failed patch is logged rather than thrown.
        /// </summary>
        internal static void PatchQuickStack()
        {
            if (qsChecked) return;
            qsChecked = true;
            foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name != "QuickStackStore") continue;
                var api = a.GetType("AzuExtendedPlayerInventory.API");
                var get = api != null ? api.GetMethod("GetAddedRows", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static) : null;
                if (get == null || get.ReturnType != typeof(int)) return;
                try { new Harmony("prirazo.pathofselnotix.quickstack").Patch(get,
                            postfix: new HarmonyMethod(typeof(TradeMechanics), nameof(QuickStackRowsPostfix))); }
                catch (Exception e) { Plugin.Log?.LogWarning("[Ряды] Quick Stack: " + e.Message); }
                return;
            }
        }
        // QS's GetAddedRows INCLUDES our own rows when the slots framework carries them; hand the
        // rows back so the chest matches what everyone else sees.
        static void QuickStackRowsPostfix(ref int __result)
        {
            // For example, a reported 5 with 2 applied returns 3, and Max keeps the result from
            // going below 0. It only adjusts when the slots framework owns the rows.
            if (SlotsModRows && applied > 0) __result = Mathf.Max(0, __result - applied);
        }

        /// Our own inventory carries exactly our rows when no framework owns the count.
        internal static int OwnShownRows => ExtraSlots || SlotsModRows || applied <= 0 ? 0 : applied;

        /// What the save holds (custom data) for the worn equip's budget.
        internal static int SavedTalentRows(Player p) { return StoredRows(p); }
        /// <summary>
        /// A null player, a missing key or non-numeric text gives 0; stored values are clamped to
        /// 0..3, the same range as MaxRows.
        /// </summary>
        static int StoredRows(Player p)
        {
            string v; int n;
            return p?.m_customData != null && p.m_customData.TryGetValue(RowsKey, out v) && int.TryParse(v, out n) ? Mathf.Clamp(n, 0, 3) : 0;
        }

        /// <summary>
        /// Example: after a load, applied is -1 and custom data holds "2", so a framework base of 1
        /// becomes 3; once TickRows books 2, the answer comes from applied instead.
        /// </summary>
        static void ExtraRowsPostfix(ref int __result)
        {
            // applied IS our own addition once booked; before that, the count this character
            // saved (custom data) answers.
            __result += applied >= 0 ? applied : StoredRows(loadingPlayer ?? Player.m_localPlayer);
        }

        public static void TickRows(Player p)
        {
            // Acts only for the local player who owns the current progress, and yields entirely
            // while another party hosts the rows.
            if (p == null || p != Player.m_localPlayer || Progress.Current?.Owner != p) return;
            if (Selnotix.Api.Rows.HostedBy != null) return; // appears once their handshake answers
            want = Rows(S);
            // While our own value is worn (equipped OR stowed), EquipRows owns the count: taking
            // the equip off zeroes our TALENT, but the grid keeps its add until the swap
            // lands (the slots persist).
            if (PassiveTree.Gear.EquipRows.Owns(p.GetInventory()))
            {
                // Nothing to do when the wanted, booked and equip-held talent counts already
                // agree.
                if (want == applied && want == PassiveTree.Gear.EquipRows.TalentRows) return;
                applied = PassiveTree.Gear.EquipRows.SetTalentRows(p, want);
                // The saved key mirrors want, so the next load's postfix answers with it.
                // baseHeight is reset so a later direct resize measures the grid afresh.
                if (want > 0) p.m_customData[RowsKey] = want.ToString(); else p.m_customData.Remove(RowsKey);
                baseHeight = -1;
                return;
            }
            // On most ticks nothing changed and this returns before any work.
            if (want == applied) return;
            if (want > 0) p.m_customData[RowsKey] = want.ToString(); else p.m_customData.Remove(RowsKey);
            // applied is booked before UpdateSlots so that the framework's re-read, through the
            // postfix, sees the new count; call failures are swallowed.
            if (ExtraSlots) { applied = want; try { esUpdate.Invoke(null, null); } catch { } return; }
            if (SlotsModRows)
            {
                applied = want;
                // A refresh method that takes parameters is skipped; the new count then takes
                // effect whenever the framework next reads the getter.
                try { if (slotsModRefresh.GetParameters().Length == 0) slotsModRefresh.Invoke(null, null); } catch { }
                return;
            }
            var inv = p.GetInventory();
            if (inv == null) return;
            // Measured once: the current height minus the booked rows. Height 6 with 2 booked
            // gives 4; after a load, applied is -1 and counts as 0, so the whole height is the
            // base. The base is never below 1.
            if (baseHeight < 0) baseHeight = Mathf.Max(1, inv.m_height - Mathf.Max(0, applied));
            // Shrink example: base 4, applied 3, want 1. The loop checks rows 5 and 6; an item on
            // row 6 sets plan to 3, so nothing shrinks. When growing, the loop runs zero times.
            int plan = want;
            // rows we shrink must be empty: one held row caps the add
            // rather than evicting gear. Growth seats stored items into the new rows below.
            for (int y = baseHeight + want; y < baseHeight + Mathf.Max(applied, want); y++)
            {
                bool held = false;
                // Scans every item for each candidate row; there are at most three rows.
                foreach (var it in inv.GetAllItems()) if (it.m_gridPos.y == y) { held = true; break; }
                if (held) plan = y - baseHeight + 1; // rows 0..y-h must stay: h = y-base+1
            }
            applied = plan;
            // changed records any height change or reseated item, so Changed fires at most once
            // per recount.
            bool changed = inv.m_height != baseHeight + plan;
            inv.m_height = baseHeight + plan;
            foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                if (it.m_gridPos.y >= inv.m_height)
                {
                    // Items below the new height move to the first empty slot; an item with no
                    // free slot is left where it is.
                    var slot = inv.FindEmptySlot(false);
                    if (slot.x >= 0) { it.m_gridPos = slot; changed = true; } // stored, seated
                }
            if (changed) inv.Changed(false, false); // one refresh per recount
        }

        /// <summary>
        /// Keyed by single biome values; a position whose biome has no entry falls back to the
        /// Meadows shelf.
        /// </summary>
        static readonly Dictionary<Heightmap.Biome, string[]> Bottom = new Dictionary<Heightmap.Biome, string[]> {
            { Heightmap.Biome.Meadows, new[] { "Flint", "Resin", "Feathers", "LeatherScraps" } },
            { Heightmap.Biome.BlackForest, new[] { "TinOre", "CopperOre", "Resin", "Thistle" } },
            { Heightmap.Biome.Swamp, new[] { "Guck", "IronScrap", "Ooze", "Bloodbag" } },
            { Heightmap.Biome.Mountain, new[] { "Obsidian", "Crystal", "FreezeGland" } },
            { Heightmap.Biome.Plains, new[] { "Tar", "Needle", "Flax" } },
            { Heightmap.Biome.Ocean, new[] { "Chitin", "SerpentScale" } },
            { Heightmap.Biome.Mistlands, new[] { "BlackMarble", "Softtissue", "Sap" } },
            { Heightmap.Biome.AshLands, new[] { "Grausten", "CharredBone", "SulfurStone" } },
            { Heightmap.Biome.DeepNorth, new[] { "Obsidian", "FreezeGland" } },
        };

        // The bottom draws from the biome's own shelf, the Meadows shelf when it has none.
        static GameObject BottomFind(Vector3 at)
        {
            var odb = ObjectDB.instance;
            if (odb == null) return null;
            var b = Heightmap.FindBiome(at);
            if (!Bottom.TryGetValue(b, out var shelf)) shelf = Bottom[Heightmap.Biome.Meadows];
            var pool = new List<GameObject>();
            foreach (var name in shelf)
            {
                var prefab = odb.GetItemPrefab(name);
                // Names missing from ObjectDB, or prefabs without ItemDrop, are dropped; an empty
                // pool yields null and no treasure.
                if (prefab != null && prefab.GetComponent<ItemDrop>() != null) pool.Add(prefab);
            }
            // The integer Range excludes its upper bound, so each pooled prefab is equally likely.
            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        }

        internal static void FishTreasure(Player p, ItemDrop.ItemData fish)
        {
            if (p == null) return;
            var chance = S?.Get(Stat.FishTreasureChance) ?? 0f;
            // With a chance of 0.1, the roll succeeds when Random.value is below 0.1; a chance of
            // 0 or less never rolls.
            if (chance <= 0 || UnityEngine.Random.value >= chance) return;
            var prefab = BottomFind(p.transform.position);
            if (prefab == null || fish == null) return;
            // On success, one item with the fish's shared name is removed and the bottom item is
            // handed to Gathering.BonusDrop at the player's position.
            p.GetInventory().RemoveItem(fish.m_shared.m_name, 1);
            Gathering.BonusDrop(p, prefab, null, 1, p.transform.position);
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight", new[] { typeof(int) })]
        static class ItemData_GetWeight_Forage
        {
            static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Only positive weights change, so zero-weight items skip the forage lookup.
                if (__result > 0f && Has(Stat.ForageWeightless) && IsForage(__instance)) __result = 0f;
            }
        }

        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        static class Player_CreateTombStone
        {
            static void Prefix(Player __instance)
            {
                // Other players' graves never set keeping.
                keeping = __instance == Player.m_localPlayer && Has(Stat.DeathGrave);
            }
            static void Finalizer() { keeping = false; }
        }

        [HarmonyPatch(typeof(Inventory), "RemoveUnequipped")]
        static class Inventory_RemoveUnequipped
        {
            /// <summary>
            /// While keeping is set the original method is skipped entirely; outside a grave
            /// creation it always runs.
            /// </summary>
            static bool Prefix() => !keeping;
        }

        [HarmonyPatch(typeof(TombStone), "EasyFitInInventory")]
        static class TombStone_EasyFit
        {
            /// <summary>
            /// First priority runs this before other postfixes, so they see the forced true.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Postfix(Player player, ref bool __result)
            {
                // For the local player with DeathGrave, the grave always reports that its contents
                // fit.
                if (player != null && player == Player.m_localPlayer && Has(Stat.DeathGrave)) __result = true;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        static class WearNTear_RPC_Damage_Ship
        {
            static void Prefix(WearNTear __instance, HitData hit)
            {
                var p = Player.m_localPlayer;
                if (p == null || hit == null) return;
                var ship = __instance.GetComponent<Ship>();
                // Applies only to a hull whose controls are in use by the local player.
                if (ship == null || ship.m_shipControlls == null || ship.m_shipControlls.GetUser() != p.GetPlayerID()) return;
                var pct = S?.Get(Stat.ShipDamageTakenPct) ?? 0f;
                // pct -0.3 gives a multiplier of 0.7 and +0.25 gives 1.25; -1.2 would give a
                // negative value, so the floor of 0.05 keeps at least 5% of the damage.
                if (pct != 0f) hit.m_damage.Modify(Mathf.Max(0.05f, 1f + pct));
            }
        }

        [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
        static class ShipControlls_Hover_Anchor
        {
            static void Postfix(ShipControlls __instance, ref string __result)
            {
                var ship = __instance.m_ship;
                bool anchored = Anchored(ship);
                // The prompt appears on anchored ships or on ships that can take an anchor.
                if (!anchored && !CraftShip.HasAnchor(ship)) return;
                __result += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "
                    + (anchored ? L.Id("ui.trade-mechanics.raise-anchor", "Raise Anchor") : L.Id("ui.trade-mechanics.drop-anchor", "Drop Anchor"));
                if (anchored)
                    __result += "\n<color=#e0b060>" + L.Id("ui.trade-mechanics.the-ship-rides-at-anchor", "The ship rides at anchor") + "</color>";
                // The whole text is localized so the $KEY tokens resolve to bound keys.
                __result = Localization.instance != null ? Localization.instance.Localize(__result) : __result;
            }
        }

        [HarmonyPatch(typeof(ShipControlls), "Interact")]
        static class ShipControlls_Interact_Anchor
        {
            static bool Prefix(ShipControlls __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
            {
                // Plain use, held-key repeats and other characters fall through to the original
                // interaction.
                if (!alt || repeat || character != Player.m_localPlayer) return true;
                var ship = __instance.m_ship;
                if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid()) return true;
                bool anchored = Anchored(ship);
                if (!anchored && !CraftShip.HasAnchor(ship)) return true;
                // Ownership is claimed before writing the flag; every peer running the ship's
                // fixed update then applies Hold from the ZDO.
                ship.m_nview.ClaimOwnership();
                ship.m_nview.GetZDO().Set(AnchorKey, !anchored);
                if (Plugin.NotifyCraft.Value)
                    character.Message(MessageHud.MessageType.Center,
                        anchored ? L.Id("ui.trade-mechanics.anchor-raised", "Anchor Raised") : L.Id("ui.trade-mechanics.anchor-dropped", "Anchor Dropped"));
                AnchorFx(__instance.transform.position);
                Hold(ship, !anchored);
                __result = true;
                // Returning false with __result true consumes the interaction, so the original
                // Interact does not run.
                return false;
            }
        }

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        static class Ship_FixedUpdate_Anchor
        {
            static void Postfix(Ship __instance)
            {
                if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
                // Re-applied each fixed update, so the hold follows the shared flag whichever peer
                // flipped it.
                Hold(__instance, Anchored(__instance));
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class Game_Start_QuickStack
        {
            static void Postfix() { PatchQuickStack(); }
        }

        [HarmonyPatch(typeof(Player), "Load")]
        static class Player_Load_Rows
        {
            /// <summary>
            /// Clearing the booked state makes ExtraRowsPostfix answer from saved data during the
            /// load and makes TickRows remeasure the base height.
            /// </summary>
            static void Prefix(Player __instance)
            {
                loading = __instance.m_inventory;
                loadingPlayer = __instance;
                applied = -1;
                baseHeight = -1;
            }
            /// <summary>
            /// Runs even if Load throws, so the references never outlive the load.
            /// </summary>
            static void Finalizer()
            {
                loading = null;
                loadingPlayer = null;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        static class Player_Update_Rows
        {
            /// <summary>
            /// One timer for the type, used only for the local player.
            /// </summary>
            static float next;
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < next) return;
                // Throttles row recounts to twice a second.
                next = Time.time + 0.5f;
                TickRows(__instance);
            }
        }
    }
    // One source of truth for tree areas; every paint asks here. Kind is the subtype:
    // portals and jewels.
    public static class TreeAreas
    {
        /// <summary>
        /// Collect creates only Portal and Jewel areas.
        /// </summary>
        public enum Kind { Portal, Jewel, Nest, Keystone }
        public sealed class Area
        {
            public Kind Kind;
            public string Source;
            public Vector2 Center;
            public float Radius;
            public Jewels.Kind Jewel;       // gem-owned zones
            public Jewels.Gem Gem;          // gem-owned zones
            public bool FreeAllocate;       // nodes inside allocate for free
            public float Inner;             // the band's lower bound
            public bool Strict;             // set when the zone has an inner bound
            public Progress Pr;             // the progress the zone belongs to
            public bool Mutes;              // the nodes inside sleep (a raven nest)
            /// <summary>
            /// An annulus test on squared distances. With center (0,0), radius 10 and inner 4, the
            /// point (3,0) is out and (5,0) is in; an inner of 0 gives a full disc.
            /// </summary>
            public bool Contains(Vector2 p) { float d = (p - Center).sqrMagnitude; return d <= Radius * Radius && d >= Inner * Inner; }
            /// <summary>
            /// Builds a new Zone on each read.
            /// </summary>
            public Jewels.Zone AsZone { get { return new Jewels.Zone { Socket = Source, Center = Center, Radius = Radius, Inner = Inner, Jewel = Jewel, Gem = Gem }; } }
        }
        /// Frame cached. Invalidate on socket mutations.
        static readonly List<Area>[] cache = new List<Area>[2];     // [shownOnly]
        /// <summary>
        /// Index 0 holds all zones and index 1 the shown-only ones, like cache.
        /// </summary>
        static readonly List<Area>[] jewelCache = new List<Area>[2];
        static readonly HashSet<string>[] freeCache = new HashSet<string>[2];
        static readonly List<Area> none = new List<Area>();
        /// <summary>
        /// Frame counts are never -1, so the next Fresh clears everything.
        /// </summary>
        public static void Invalidate() { cacheFrame = -1; }
        static Progress cachePr;
        static bool noEngine;
        /// <summary>
        /// Returns -2 when Time cannot be read and remembers that; Fresh never treats -2 as fresh,
        /// so caches are rebuilt on every call.
        /// </summary>
        static int Frame()
        {
            if (noEngine) return -2;
            try { return Time.frameCount; } catch (System.Security.SecurityException) { noEngine = true; return -2; }
        }
        static void Fresh(Progress pr)
        {
            var f = Frame();
            // Caches are reused only within one frame and for the same Progress instance.
            if (f != -2 && cacheFrame == f && ReferenceEquals(cachePr, pr)) return;
            for (var i = 0; i < 2; i++) cache[i] = jewelCache[i] = null;
            for (var i = 0; i < 2; i++) freeCache[i] = null;
            cacheFrame = f; cachePr = pr;
        }
        static int cacheFrame = -1;
        public static List<Area> All(Progress pr, bool shown = false)
        {
            if (pr == null) return none;
            Fresh(pr);
            var i = shown ? 1 : 0;
            // Each variant is collected lazily, on the first request in a frame.
            return cache[i] ?? (cache[i] = Collect(pr, shown));
        }
        static List<Area> Collect(Progress pr, bool shown)
        {
            var list = new List<Area>();
            // Portal zones use one fixed radius, and only for allocated portal nodes present in
            // Tree.Nodes.
            if (UI.PortalZone.Enabled)
                foreach (var s in Tree.Portals)
                    if (pr.IsAllocated(s) && Tree.Nodes.TryGetValue(s, out var n) && n != null)
                        list.Add(new Area { Kind = Kind.Portal, Source = s, Center = n.Pos, Radius = UI.PortalZone.Radius, Pr = pr });
            foreach (var z in Jewels.Zones(pr, shown))
                list.Add(new Area { Kind = Kind.Jewel, Source = z.Socket, Center = z.Center, Radius = z.Radius,
                    Jewel = z.Jewel, Gem = z.Gem, FreeAllocate = z.Gem != null && !z.Gem.Unidentified && Jewels.FreeAllocate(z.Gem), Inner = z.Inner, Strict = z.Inner > 0, Pr = pr });
            return list;
        }
        /// Jewel-owned zones only: no portal scan, and the
        /// jewel filter is cached per frame instead of rebuilt per call.
        public static List<Area> Jewels_(Progress pr, bool shown = false)
        {
            if (pr == null) return none;
            var all = All(pr, shown);
            var i = shown ? 1 : 0;
            // The filter is built once per frame; Fresh clears it along with cache.
            if (jewelCache[i] == null)
            {
                jewelCache[i] = new List<Area>();
                foreach (var a in all)
                    if (a.Kind == Kind.Jewel) jewelCache[i].Add(a);
            }
            return jewelCache[i];
        }
        /// <summary>
        /// Always reads the shown zones. Only the call without exclusions is cached; a call with
        /// exclusions builds a fresh set each time.
        /// </summary>
        static HashSet<string> FreeSet(Progress pr, ICollection<string> without = null)
        {
            var zones = All(pr, true);
            if (without == null && freeCache[1] != null) return freeCache[1];
            var set = new HashSet<string>();
            foreach (var a in zones)
            {
                if (!a.FreeAllocate) continue;
                if (without != null && without.Contains(a.Source)) continue;
                foreach (var n in Members(a))
                    if (!a.Strict || (!Tree.IsGate(n.Id) && n.Size != NodeSize.Keystone && n.Size != NodeSize.Socket && n.Size != NodeSize.Starter && n.Size != NodeSize.Mastery)) set.Add(n.Id);
            }
            if (without == null) freeCache[1] = set;
            return set;
        }
        public static bool Visible(Node n) => n != null && !UI.TreeWindow.HiddenEmpty(n) && !JewelReveal.Concealed(n);
        /// Progress-explicit: reads the given progress instead of the ambient one.
        public static bool Visible(Node n, Progress pr)
            => pr != null ? n != null && !UI.TreeWindow.HiddenEmpty(n, pr) && !JewelReveal.Concealed(n) : Visible(n);
        public static bool Affects(Area a, Node n)
            => a != null && n != null && n.Id != a.Source && n.Size != NodeSize.Socket && Visible(n, a.Pr) && a.Contains(n.Pos);
        /// <summary>The tree's frame, which areas leave alone: root, gates, keystones, sockets, starters, masteries.</summary>
        public static bool Skeleton(Node n)
            => n != null && (Tree.IsGate(n.Id) || n.Size == NodeSize.Root || n.Size == NodeSize.Keystone || n.Size == NodeSize.Socket
                || n.Size == NodeSize.Starter || n.Size == NodeSize.Mastery);
        /// <summary>Whether a muting area puts the node to sleep: it lies in the area and is no part of the frame.</summary>
        public static bool Sleeps(Area a, Node n) => a != null && n != null && a.Mutes && !Skeleton(n) && n.Id != a.Source && a.Contains(n.Pos);
        /// <summary>
        /// Scans every tree node for each call.
        /// </summary>
        public static List<Node> Members(Area a)
        {
            var list = new List<Node>();
            foreach (var n in Tree.Nodes.Values)
                if (Affects(a, n)) list.Add(n);
            return list;
        }
        /// Free-area membership, optionally `without` the zones of these sources.
        public static HashSet<string> FreeIds(Progress pr, ICollection<string> without = null)
        {
            if (pr == null) return new HashSet<string>();
            // A cheap scan avoids building the set when no free zone exists; it ignores `without`.
            bool any = false; foreach (var a in All(pr, true)) if (a.FreeAllocate) { any = true; break; }
            return any ? FreeSet(pr, without) : new HashSet<string>();
        }
        /// Whether a free zone holds the node.
        public static bool FreeAllocatable(Progress pr, Node n)
        {
            if (pr == null || n == null) return false;
            bool any = false; foreach (var a in All(pr, true)) if (a.FreeAllocate) { any = true; break; }
            // Uses the cached, unexcluded set.
            return any && FreeSet(pr, null).Contains(n.Id);
        }
        /// Allocated nodes a free zone anchors its component to (storyboard item 20:
        /// "already have one of these allocated near").
        public static List<string> Anchors(Progress pr, ICollection<string> without = null)
        {
            var list = new List<string>();
            if (pr == null) return list;
            bool any = false;
            // Unlike FreeIds, this pre-check honours `without`, so excluding every free zone
            // returns an empty list at once.
            foreach (var a in All(pr, true)) if (a.FreeAllocate && (without == null || !without.Contains(a.Source))) { any = true; break; }
            if (!any) return list;
            // Keeps only the free-zone members that are already allocated.
            foreach (var id in FreeSet(pr, without)) if (pr.Allocated.Contains(id)) list.Add(id);
            return list;
        }
        /// <summary>
        /// Collects the zones whose Affects test includes the node, so a node never lies in its own
        /// source's zone.
        /// </summary>
        public static List<Area> Over(Progress pr, Node n, bool shown = false)
        {
            var list = new List<Area>();
            foreach (var a in All(pr, shown)) if (Affects(a, n)) list.Add(a);
            return list;
        }
    }
}
