/*
 * Adds a one-slot chest variant that stores rune currency as counts in a text ledger on its
 * network object's ZDO, rather than as items in its grid. Harmony patches check that the server
 * supports the chest, block placement when it does not, and keep a chest that still holds runes
 * from being removed or destroyed by turning it into a recovery prefab. Deposit, Withdraw, Craft
 * and Spend each work on a copy of the ledger and change the player inventory under a rollback
 * snapshot. They then commit only if the ZDO string still equals the string read at the start. The
 * Busy flag stops these operations from overlapping on one chest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.Scripting;
using Jotunn.Managers;
using Jotunn.Utils;

namespace PassiveTree {
    public static class RuneChest {
        /// <summary>
        /// Prefab name of the placeable chest.
        /// </summary>
        public const string Id = "PT_RuneVault";
        /// <summary>
        /// Prefab name given to a chest that still held contents when it was removed or destroyed.
        /// </summary>
        public const string Remains = "PT_RuneVaultRecovery";
        /// <summary>
        /// ZDO string key that holds the ledger.
        /// </summary>
        public const string Key = "pt.runevault.v1";
        /// <summary>
        /// ZDO bool that marks a chest converted by Recover, even before it respawns as the Remains
        /// prefab.
        /// </summary>
        const string Recovered = "pt.runevault.recovered";
        /// <summary>
        /// Both prefabs are built once by Ensure and kept as children of the inactive shelf object.
        /// </summary>
        static GameObject prefab, recovery;
        static Transform shelf;
        /// <summary>
        /// RPC of the server that answered the support handshake with version 1. It is cleared on
        /// every ZNet.Awake.
        /// </summary>
        static ZRpc supportedServer;
        /// <summary>
        /// On a host this is true straight away. On a client it also needs the recorded handshake
        /// RPC to be the current server RPC, and the module to be reported as present on the
        /// server.
        /// </summary>
        internal static bool ServerReady => ZNet.instance != null && (ZNet.instance.IsServer() || supportedServer != null && supportedServer == ZNet.instance.GetServerRPC() && ModCompatibility.IsModuleOnServer("prirazo.pathofselnotix"));
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        static class ResetSupport {
            /// <summary>
            /// Clearing the value here stops an RPC from a previous session from counting as
            /// support.
            /// </summary>
            static void Prefix() => supportedServer = null;
        }
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        static class Support {
            /// <summary>
            /// Handshake: a client sends 0 on each new connection. The server answers only a 0, and
            /// it answers with 1. A client accepts a 1 only when it arrives on the same peer's RPC.
            /// </summary>
            static void Postfix(ZNet __instance, ZNetPeer peer) {
                peer.m_rpc.Register<int>("PT_RuneVaultSupport", (rpc, version) => {
                    if (__instance.IsServer()) {
                        if (version == 0)
                            rpc.Invoke("PT_RuneVaultSupport", 1);
                    } else if (version == 1 && rpc == peer.m_rpc) supportedServer = rpc;
                });
                if (!__instance.IsServer()) peer.m_rpc.Invoke("PT_RuneVaultSupport", 0);
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        static class BuildSupport {
            [HarmonyPriority(Priority.First)]
            static bool Prefix(Player __instance, Piece piece, ref bool __result) {
                // Every other piece, or any placement while the server is ready, goes on to
                // vanilla placement.
                if (piece == null || Utils.GetPrefabName(piece.gameObject) != RuneChest.Id || ServerReady) return true;
                // Returning false skips vanilla placement, so TryPlacePiece reports failure and
                // the player sees the message.
                __result = false;
                __instance.Message(MessageHud.MessageType.Center, L.Id("piece.runevault.server-required", "The server must support Runic Chests"));
                return false;
            }
        }
        public static GameObject Prefab => prefab;
        /// <summary>
        /// A container counts as a rune chest only if it carries the Store component.
        /// </summary>
        public static bool Is(Container c) => c != null && c.GetComponent<Store>() != null;
        /// <summary>
        /// Writing needs a valid ZDO that the local client owns.
        /// </summary>
        public static bool Writable(Container c) => Is(c) && c.m_nview != null && c.m_nview.IsValid() && c.IsOwner();
        /// <summary>
        /// Open adds UI conditions to Writable: the inventory GUI shows this chest, the player is
        /// not teleporting, the player is within the GUI auto-close distance, and ward access
        /// passes.
        /// </summary>
        public static bool Open(Container c) => Writable(c) && InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == c && Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting() && UnityEngine.Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) <= InventoryGui.instance.m_autoCloseDistance && PrivateArea.CheckAccess(c.transform.position, 0, false, false);
        /// <summary>
        /// Granted is Open without the GUI and distance checks. It still refuses when someone else
        /// is using the chest, unless the open GUI container is this one.
        /// </summary>
        public static bool Granted(Container c) => Writable(c) && Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting() && (!c.IsInUse() || InventoryGui.instance?.m_currentContainer == c) && PrivateArea.CheckAccess(c.transform.position, 0, false, false);
        /// <summary>
        /// An item is currency only when its drop prefab name matches one of the slot kinds.
        /// </summary>
        public static bool Currency(ItemDrop.ItemData it) => it?.m_dropPrefab != null && Slots().Any(k => k.Id == it.m_dropPrefab.name);
        /// <summary>
        /// Slots are the blank runestone plus consumable, non-trophy kinds from four categories,
        /// leaving out one excluded id.
        /// </summary>
        public static IEnumerable<Runes.Kind> Slots() => Runes.All.Where(k => k.Id == Blank || k.Consumable && !k.Trophy && k.Id != "PT_RuneOpenGate" && (k.Cat == Runes.RuneCat.Rune || k.Cat == Runes.RuneCat.Great || k.Cat == Runes.RuneCat.Corrupted || k.Cat == Runes.RuneCat.Punch));
        public const string Blank = "PT_BlankRunestone";
        /// <summary>
        /// Packed is the base64 save of a 1x1 inventory holding one unit. Sample is that unit
        /// decoded, used as the template for withdrawals and checks. Count is a BigInteger, so
        /// deposits cannot overflow it.
        /// </summary>
        public sealed class Balance { public BigInteger Count; public ItemDrop.ItemData Sample; public string Packed; }
        public sealed class Store: MonoBehaviour, IOwnStorage {
            /// <summary>
            /// seen is the last raw ledger that was parsed or written. rejected is the last raw
            /// ledger that failed to parse. When either matches the ZDO, Read returns the cached
            /// book without parsing again.
            /// </summary>
            string seen, rejected;
            Dictionary<string, Balance> book = new Dictionary<string, Balance>();
            /// <summary>
            /// Set by the operations below while they run, so a second call on the same chest
            /// returns early.
            /// </summary>
            internal bool Busy;
            /// <summary>
            /// While set, Save and Commit refuse to write, so an unreadable ledger is never
            /// overwritten.
            /// </summary>
            public bool Damaged { get; private set; }
            /// <summary>
            /// Each line reads "id TAB count TAB base64". For example, a line with id
            /// PT_BlankRunestone and count 12 becomes Balance{Count=12}, with Sample decoded from
            /// the base64. An empty or missing string gives an empty book that is not damaged.
            /// </summary>
            public Dictionary<string, Balance> Read() {
                string raw = GetComponent<Container>()?.m_nview?.GetZDO()?.GetString(RuneChest.Key) ?? "";
                if (raw == seen || raw == rejected) return book;
                Dictionary<string, Balance> values = new Dictionary<string, Balance>();
                try {
                    foreach (string line in raw.Split('\n')) {
                        if (line.Length == 0) continue;
                        string[] parts = line.Split('\t');
                        // NumberStyles.None rejects signs, spaces and separators. A single bad
                        // line fails the whole read.
                        if (parts.Length != 3 || !BigInteger.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out BigInteger stored) || stored < 0) throw new FormatException("Invalid runic chest ledger; original ZDO retained");
                        Inventory inv = new Inventory("rune", null, 1, 1);
                        inv.Load(new ZPackage(Convert.FromBase64String(parts[2])));
                        // A duplicate id makes Add throw, and the catch treats that like any other
                        // corrupt ledger.
                        values.Add(parts[0], new Balance { Count = stored, Packed = parts[2], Sample = inv.GetAllItems().FirstOrDefault() });
                    }
                } catch (Exception e) {
                    // The book becomes empty, and the raw text is remembered as rejected. Later
                    // reads return this empty book with Damaged still set, until the ZDO string
                    // changes.
                    rejected = raw; seen = null; Damaged = true; book = new Dictionary<string, Balance>();
                    Plugin.Log?.LogWarning("Runic chest data could not be read; original data retained: " + e.Message); return book;
                }
                Damaged = false; rejected = null; seen = raw; book = values; return book;
            }
            public void Save() {
                var c = GetComponent<Container>();
                if (!Writable(c) || Damaged) throw new InvalidOperationException("Runic chest is not writable");
                // Sorting by key means the same balances always serialize to the same string.
                // Commit's string-equality check relies on this.
                string raw = string.Join("\n", book.OrderBy(x => x.Key).Select(x => x.Key + "\t" + x.Value.Count.ToString(CultureInfo.InvariantCulture) + "\t" + x.Value.Packed));
                c.m_nview.GetZDO().Set(Key, raw); seen = raw;
            }
            /// <summary>
            /// Deep copy, including a clone of each Sample. Callers can change counts freely, and
            /// the cached book stays as it was until Commit replaces it.
            /// </summary>
            internal Dictionary<string, Balance> Copy() => Read().ToDictionary(x => x.Key, x => new Balance { Count = x.Value.Count, Packed = x.Value.Packed, Sample = x.Value.Sample?.Clone() });
            /// <summary>
            /// The ZDO string must still equal expected, the string captured before the caller
            /// changed any inventory. If it differs, another write happened in between: this
            /// returns false and the caller rolls back. The access check is also done again at this
            /// point.
            /// </summary>
            internal bool Commit(Dictionary<string, Balance> nextBook, string expected, bool granted = false) {
                Container c = GetComponent<Container>();
                if (!(granted ? RuneChest.Granted(c) : RuneChest.Open(c)) || Damaged || c.m_nview.GetZDO().GetString(Key) != expected) return false;
                string raw = string.Join("\n", nextBook.OrderBy(x => x.Key).Select(x => x.Key + "\t" + x.Value.Count.ToString(CultureInfo.InvariantCulture) + "\t" + x.Value.Packed));
                c.m_nview.GetZDO().Set(Key, raw); seen = raw; book = nextBook; return true;
            }
            float next;
            void Update() {
                // Runs at most once every 3 seconds.
                if (Time.time < next) return; next = Time.time + 3;
                var c = GetComponent<Container>();
                if (!IsRecovery(c)) return;
                // Only recovery chests get past this point. Their WearNTear is disabled so they
                // take no damage.
                var wear = GetComponent<WearNTear>(); if (wear != null) wear.enabled = false;
                // Rewriting the prefab hash makes the object respawn as Remains after a reload.
                if (Writable(c)) c.m_nview.GetZDO().SetPrefab(RuneChest.Remains.GetStableHashCode());
                // Once the recovery chest is empty and unused it deletes itself. HasContents is
                // false here, so the ZNetScene.Destroy patch lets the call through.
                if (Writable(c) && !c.IsInUse() && !HasContents(c)) ZNetScene.instance.Destroy(gameObject);
            }
        }
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class DB {
            /// <summary>
            /// Ensure runs after ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake. It needs
            /// ZNetScene to build the prefabs and ObjectDB to register them, so whichever call
            /// comes last finishes the setup.
            /// </summary>
            static void Postfix() => Ensure();
        }
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        static class Copy {
            static void Postfix() => Ensure();
        }
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class Scene {
            static void Postfix() => Ensure();
        }
        [HarmonyPatch(typeof(Container), nameof(Container.CanBeRemoved))]
        static class Remove {
            static void Postfix(Container __instance, ref bool __result) {
                // A chest that holds ledger runes, grid items or unreadable data, or any recovery
                // chest, cannot be deconstructed.
                if (Is(__instance) && (IsRecovery(__instance) || HasContents(__instance))) __result = false;
            }
        }
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        static class Hover {
            static void Postfix(Container __instance, ref string __result) {
                // The grid may be empty while the ledger holds runes, so the "empty" marker is
                // removed whenever any count is positive.
                if (!Is(__instance) || !__instance.GetComponent<Store>().Read().Values.Any(x => x.Count > 0)) return;
                __result = __result.Replace(" ( $piece_container_empty )", "");
                // Removes both the raw token and its localized text, because the hover string may
                // contain either.
                if (Localization.instance != null) __result = __result.Replace(" ( " + Localization.instance.Localize("$piece_container_empty") + " )", "");
            }
        }
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
        static class DestroyWear {
            [HarmonyPriority(Priority.First)]
            static bool Prefix(WearNTear __instance, bool blockDrop) {
                var c = __instance.GetComponent<Container>();
                // Only the owning client handles this. Other rune chests and every non-owner fall
                // through to vanilla destruction.
                if (!Is(c) || !Writable(c)) return true;
                // A recovery chest ignores destruction completely.
                if (IsRecovery(c)) return false;
                // When Recover converts the chest, it stays in place as a recovery chest. Only the
                // build resources are dropped, and not when blockDrop is set.
                if (!Recover(c)) return true;
                if (!blockDrop) __instance.GetComponent<Piece>()?.DropResources();
                return false;
            }
        }
        [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
        static class Destroyed {
            [HarmonyPriority(Priority.First)]
            static bool Prefix(Container __instance) {
                // Skips vanilla OnDestroyed, and so its dropping of contents, whenever Recover
                // converts the chest.
                return !Is(__instance) || !Recover(__instance);
            }
        }
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy))]
        static class DestroyNetwork {
            [HarmonyPriority(Priority.First)]
            static bool Prefix(GameObject go) {
                var c = go != null ? go.GetComponent<Container>() : null;
                // Cancels the network destroy when the chest still has contents and gets
                // converted. An empty chest is destroyed normally.
                return !Is(c) || !Recover(c);
            }
        }
        internal static bool IsRecovery(Container c) => Is(c) && (Utils.GetPrefabName(c.gameObject) == Remains || c.m_nview?.GetZDO()?.GetBool(Recovered) == true);
        /// <summary>
        /// Unreadable ledger data counts as contents, so that data is never thrown away together
        /// with the chest.
        /// </summary>
        static bool HasContents(Container c) {
            var data = c.GetComponent<Store>();
            var contents = data.Read(); return c.GetInventory().NrOfItems() > 0 || data.Damaged || contents.Values.Any(x => x.Count > 0);
        }
        static bool Recover(Container c) {
            if (!Writable(c) || !HasContents(c)) return false;
            // The flag marks the chest as recovery right away. The prefab hash makes it come back
            // as Remains, which has no WearNTear or Piece.
            var zdo = c.m_nview.GetZDO(); zdo.Set(Recovered, true); zdo.SetPrefab(Remains.GetStableHashCode()); var wear = c.GetComponent<WearNTear>(); if (wear != null) wear.enabled = false; return true;
        }
        static void Ensure() {
            if (ZNetScene.instance == null) return;
            if (prefab == null) {
                GameObject source = ZNetScene.instance.GetPrefab("piece_chest_private");
                var chest = ZNetScene.instance.GetPrefab("piece_chest")?.GetComponent<Container>();
                if (source == null || chest == null) return;
                // The inactive parent keeps the cloned prefabs inactive as templates.
                // DontDestroyOnLoad keeps them when scenes change.
                GameObject shelfObject = new GameObject("PT_RuneVault_prefabs"); shelfObject.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(shelfObject); shelf = shelfObject.transform;
                // Cloned from the private chest. Its container and wear settings are then copied
                // from the regular chest.
                prefab = PrefabManager.Instance.CreateClonedPrefab(Id, source);
                prefab.transform.SetParent(shelf, false);
                prefab.AddComponent<Store>();
                var con = prefab.GetComponent<Container>();
                con.m_privacy = chest.m_privacy;
                con.m_checkGuardStone = chest.m_checkGuardStone;
                con.m_autoDestroyEmpty = chest.m_autoDestroyEmpty;
                con.m_destroyedLootPrefab = chest.m_destroyedLootPrefab;
                var wear = prefab.GetComponent<WearNTear>();
                var src = chest.GetComponent<WearNTear>();
                wear.m_health = src.m_health;
                wear.m_damages = src.m_damages;
                wear.m_minToolTier = src.m_minToolTier;
                wear.m_materialType = src.m_materialType;
                wear.m_noRoofWear = src.m_noRoofWear;
                wear.m_noSupportWear = src.m_noSupportWear;
                wear.m_snowDamageImmune = src.m_snowDamageImmune;
                wear.m_ashDamageImmune = src.m_ashDamageImmune;
                wear.m_ashDamageResist = src.m_ashDamageResist;
                wear.m_burnable = src.m_burnable;
                wear.m_supports = src.m_supports;
                wear.m_triggerPrivateArea = src.m_triggerPrivateArea;
                // The visible grid is one slot. Runes live in the ledger, not the grid.
                con.m_width = con.m_height = 1;
                con.m_name = L.Id("piece.runevault.name", "Runic Chest");
                con.m_defaultItems = new DropTable();
                var piece = prefab.GetComponent<Piece>();
                piece.m_name = con.m_name;
                piece.m_description = L.Id("piece.runevault.desc", "Stores runes in dedicated slots and applies them to equipment");
                foreach (var l in prefab.GetComponentsInChildren<Light>(true)) l.color = new Color(.3f, .85f, 1f);
                // Tinting is skipped on headless servers. Each material is copied before its color
                // is blended 40% toward teal, so the source prefab's shared materials stay
                // unchanged.
                if (!Env.Headless) foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) {
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) {
                        if (mats[i] == null) continue;
                        var m = new Material(mats[i]);
                        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.Lerp(m.GetColor("_Color"), new Color(.22f, .50f, .60f), .4f));
                        mats[i] = m;
                    }
                    r.sharedMaterials = mats;
                }
                // Cloned from the tinted prefab so it looks the same. Without WearNTear or Piece
                // it cannot be damaged or deconstructed, and it has no loot to drop when
                // destroyed.
                recovery = PrefabManager.Instance.CreateClonedPrefab(Remains, prefab);
                recovery.transform.SetParent(shelf, false);
                UnityEngine.Object.DestroyImmediate(recovery.GetComponent<WearNTear>());
                UnityEngine.Object.DestroyImmediate(recovery.GetComponent<Piece>());
                recovery.GetComponent<Container>().m_destroyedLootPrefab = null;
            }
            Content.Prefab(prefab); Content.Prefab(recovery);
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            var piece2 = prefab.GetComponent<Piece>();
            piece2.m_craftingStation = RuneCarverTable.StationComponent;
            // The requirements are rebuilt on every call from whatever ObjectDB is current. An
            // item that cannot be found leaves m_resItem null.
            piece2.m_resources = new[] { ("Iron", 10), ("PT_AzuriteDust", 2000), ("FineWood", 10) }.Select(x => new Piece.Requirement { m_resItem = db.GetItemPrefab(x.Item1)?.GetComponent<ItemDrop>(), m_amount = x.Item2, m_recover = true }).ToArray();
            var table = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            // The Contains check stops the piece from being added to the Hammer table more than
            // once across repeated calls.
            if (table != null && !table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
        }
        /// <summary>
        /// Takes a rollback snapshot of an inventory: the item objects, a clone of each, and every
        /// non-readonly instance field of ItemData.
        /// </summary>
        internal sealed class InventoryState {
            readonly Inventory inv;
            readonly ItemDrop.ItemData[] items, copies;
            static readonly System.Reflection.FieldInfo[] fields = typeof(ItemDrop.ItemData).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Where(f => !f.IsInitOnly).ToArray();
            internal InventoryState(Inventory inventory) { inv = inventory; items = inv.GetAllItems().ToArray(); copies = items.Select(x => x.Clone()).ToArray(); }
            internal void Restore() {
                // The saved field values are copied back into the original objects, so any other
                // reference to those items sees the old state again.
                for (int i = 0; i < items.Length; i++) foreach (var f in fields) f.SetValue(items[i], f.GetValue(copies[i]));
                // Rebuilding the list drops items added after the snapshot and restores removed
                // items, in their original order.
                inv.GetAllItems().Clear(); inv.GetAllItems().AddRange(items);
                // An exception from the change callback is only logged, so the rollback still
                // completes.
                try { inv.Changed(false, false); } catch (Exception e) { Plugin.Log?.LogWarning("Runic chest rollback callback: " + e.Message); }
            }
        }
        public static bool Deposit(Container c, Inventory from, ItemDrop.ItemData item, int amount, bool granted = false) {
            // Only the local player's own inventory may deposit, and only currency items that are
            // not quest items. The amount must be between 1 and the stack size.
            if (!(granted ? Granted(c) : Open(c)) || from != Player.m_localPlayer?.GetInventory() || !from.ContainsItem(item) || !Currency(item) || item.m_shared.m_questItem || amount <= 0 || amount > item.m_stack) return false;
            var store = c.GetComponent<Store>();
            if (store.Busy) return false;
            InventoryState state = null;
            store.Busy = true;
            try {
                var book = store.Copy(); if (store.Damaged) return false;
                var expected = c.m_nview.GetZDO().GetString(Key, "");
                string id = item.m_dropPrefab.name;
                // When a balance is positive, the new item must match its template, or the deposit
                // fails. A missing or zero balance takes this item as its new template.
                if (book.TryGetValue(id, out var old) && old.Count > 0) { if (!SameTemplate(old.Sample, item)) return false; }
                else old = new Balance { Sample = item.Clone(), Packed = Pack(item) };
                // The cheated flag is sticky: once a cheated item is added, the stored template
                // and its packed form carry the flag.
                if (item.m_cheated && !old.Sample.m_cheated) { old.Sample.m_cheated = true; old.Packed = Pack(old.Sample); }
                state = new InventoryState(from);
                // The items are removed first and the ledger is committed second. For example, a
                // balance of 5 plus 3 taken from a stack of 10 gives Count 8 and leaves 7. If
                // either step fails, the inventory is restored.
                if (!from.RemoveItem(item, amount)) { state.Restore(); return false; }
                old.Count += amount; book[id] = old;
                if (!store.Commit(book, expected, granted)) { state.Restore(); return false; }
                return true;
            } catch (Exception e) { state?.Restore(); Plugin.Log?.LogWarning("Runic chest deposit cancelled: " + e.Message); return false; }
            finally { store.Busy = false; }
        }
        /// <summary>
        /// Items match when quality and stack data agree. World level must also agree, unless
        /// StackRules.Loose accepts the item.
        /// </summary>
        static bool SameTemplate(ItemDrop.ItemData a, ItemDrop.ItemData b) => a != null && b != null && a.m_quality == b.m_quality && StackRules.SameData(a, b) && (StackRules.Loose(a) || a.m_worldLevel == b.m_worldLevel);
        /// <summary>
        /// Packs a one-unit, unequipped copy at grid position 0,0, saved through a 1x1 inventory
        /// and encoded as base64.
        /// </summary>
        static string Pack(ItemDrop.ItemData item) {
            var clone = item.Clone();
            clone.m_stack = 1;
            clone.m_gridPos = new Vector2i(0, 0);
            clone.m_equipped = false;
            var inv = new Inventory("rune", null, 1, 1);
            inv.AddItem(clone);
            var zp = new ZPackage();
            inv.Save(zp);
            return Convert.ToBase64String(zp.GetArray());
        }
        /// <summary>
        /// Returns the number of units moved. The first pass deposits whole currency stacks into
        /// the ledger. The second pass moves non-currency items into the grid, but only when the
        /// grid already has an item with the same name.
        /// </summary>
        internal static int StackFrom(Container c, IEnumerable<ItemDrop.ItemData> items, bool granted) {
            var from = Player.m_localPlayer?.GetInventory();
            if (from == null || !Is(c) || IsRecovery(c)) return 0;
            int n = 0;
            var source = items.ToArray();
            foreach (var item in source) {
                if (!Currency(item)) continue;
                int amount = item.m_stack;
                if (Deposit(c, from, item, amount, granted)) n += amount;
            }
            var target = c.GetInventory();
            // Access is checked again after the deposits, before the grid pass starts.
            if (!(granted ? Granted(c) : Open(c)) || target == null) return n;
            foreach (var item in source) {
                if (item == null || Currency(item) || !from.ContainsItem(item) || !target.ContainsItemByName(item.m_shared.m_name)) continue;
                int amount = item.m_stack;
                if (target.AddItem(item)) { from.RemoveItem(item); n += amount; }
                else if (item.m_stack < amount) { n += amount - item.m_stack; from.Changed(false, false); }
            }
            return n;
        }
        [HarmonyPatch(typeof(Container), nameof(Container.StackAll))]
        static class Stack {
            static bool Prefix(Container __instance) {
                if (!Is(__instance)) return true;
                // A recovery chest that is not open blocks stack-all. Any other rune chest that is
                // not open falls through to vanilla.
                if (!Open(__instance)) return !IsRecovery(__instance);
                StackFrom(__instance, QuickStack.StackableFromBag(Player.m_localPlayer), false);
                return false;
            }
        }
        /// <summary>
        /// Gives zero when the chest is not a rune chest or has no entry for the id.
        /// </summary>
        public static BigInteger Count(Container c, string id) => Is(c) && c.GetComponent<Store>().Read().TryGetValue(id, out var v) ? v.Count : BigInteger.Zero;
        /// <summary>
        /// Returns the ledger's cached Sample object when there is one. Otherwise it builds a
        /// one-unit item from the ObjectDB prefab, or returns null for an unknown id.
        /// </summary>
        public static ItemDrop.ItemData Sample(Container c, string id) { if (Is(c) && c.GetComponent<Store>().Read().TryGetValue(id, out var v)) return v.Sample; var it = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.Clone(); if (it != null) { it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(id); it.m_stack = 1; } return it; }

        public static int Withdraw(Container c, string id, Inventory to) {
            if (!Open(c) || to != Player.m_localPlayer?.GetInventory()) return 0;
            var store = c.GetComponent<Store>();
            if (store.Busy) return 0;
            InventoryState state = null;
            store.Busy = true;
            try {
                var book = store.Copy();
                if (store.Damaged || !book.TryGetValue(id, out var entry) || entry.Count <= 0 || entry.Sample == null) return 0;
                var expected = c.m_nview.GetZDO().GetString(Key, "");
                var item = entry.Sample.Clone();
                // Withdraws at most one max stack. Math.Max gives at least 1 even when the max
                // stack size is 0, and taking the minimum keeps the value within int range.
                int amount = (int)BigInteger.Min(entry.Count, Math.Max(1, item.m_shared.m_maxStackSize));
                item.m_stack = amount;
                if (!to.CanAddItem(item, amount)) {
                    int low = 0, high = amount;
                    // Binary search, rounding the midpoint up, for the largest amount that fits.
                    // With 50 requested and room for 17, it settles on low=17.
                    while (low < high) { int m = (low + high + 1) / 2; item.m_stack = m; if (to.CanAddItem(item, m)) low = m; else high = m - 1; }
                    if ((amount = low) == 0) return 0; item.m_stack = amount;
                }
                state = new InventoryState(to);
                if (!to.AddItem(item)) { state.Restore(); return 0; }
                // The ledger is lowered only after the item is added. If the commit fails, the
                // added item is removed again.
                entry.Count -= amount;
                if (!store.Commit(book, expected)) { state.Restore(); return 0; }
                return amount;
            } catch (Exception e) { state?.Restore(); Plugin.Log?.LogWarning("Runic chest withdrawal cancelled: " + e.Message); return 0; }
            finally { store.Busy = false; }
        }
        internal static bool Craft(Container c, Inventory holder, string id, ItemDrop.ItemData item, out string why, out string done) {
            why = null; done = null;
            // Applies one rune from the ledger to an item in holder. Identify.Writable must accept
            // the holder.
            if (!Open(c) || holder == null || !holder.ContainsItem(item) || !Identify.Writable(holder, out why)) return false;
            var store = c.GetComponent<Store>();
            if (store.Busy) return false;
            var book = store.Copy();
            if (store.Damaged || !book.TryGetValue(id, out var entry) || entry.Count < 1) return false;
            var state = new InventoryState(holder);
            var expected = c.m_nview.GetZDO().GetString(Key, "");
            // The original m_loading value is saved and put back in finally.
            bool loading = c.m_loading, saved = false;
            store.Busy = true;
            // When the item is in the chest's own grid, m_loading stays set during the change, and
            // the grid bytes are written to the ZDO by hand after the commit.
            bool own = holder == c.GetInventory();
            if (own) c.m_loading = true;
            try {
                if (!RuneActions.Apply(id, item, out why, out done, holder)) { state.Restore(); return false; }
                holder.Changed(false, false);
                byte[] bytes = null;
                if (own) {
                    ZPackage zp = new ZPackage(); holder.Save(zp); bytes = zp.GetArray();
                }
                entry.Count--;
                if (!store.Commit(book, expected)) { state.Restore(); return false; }
                saved = true;
                // The grid bytes are stored, and m_lastRevision is set to the ZDO's new
                // DataRevision.
                if (own) { c.m_nview.GetZDO().Set(ZDOVars.s_items, bytes); c.m_lastRevision = c.m_nview.GetZDO().DataRevision; }
                return true;
            } catch (Exception e) { if (!saved) state.Restore(); Plugin.Log?.LogWarning("Runic chest craft cancelled: " + e.Message); return saved; }
            finally { c.m_loading = loading; store.Busy = false; }
        }
        /// <summary>
        /// Only changes the ledger. Refund is the call that gives back what this takes.
        /// </summary>
        internal static bool Spend(Container c, string id, int n) {
            if (!Open(c) || n <= 0) return false;
            var store = c.GetComponent<Store>();
            if (store.Busy) return false;
            var book = store.Copy();
            if (store.Damaged || !book.TryGetValue(id, out var entry) || entry.Count < n) return false;
            var expected = c.m_nview.GetZDO().GetString(Key, "");
            entry.Count -= n;
            return store.Commit(book, expected);
        }
        internal static void Refund(Container c, string id, int n) {
            // Refund has no expected-string check. It needs ownership only, and it throws when
            // ownership is missing, when the ledger is damaged, or when the id has no entry.
            if (!Writable(c)) throw new InvalidOperationException("Cannot refund runic chest currency after ownership changed");
            var store = c.GetComponent<Store>();
            var book = store.Copy(); if (store.Damaged) throw new InvalidOperationException("Cannot refund unreadable chest");
            book[id].Count += n;
            string raw = string.Join("\n", book.OrderBy(x => x.Key).Select(x => x.Key + "\t" + x.Value.Count.ToString(CultureInfo.InvariantCulture) + "\t" + x.Value.Packed));
            // Only the ZDO is written, with seen left unchanged. The next Read parses the refunded
            // ledger again.
            c.m_nview.GetZDO().Set(Key, raw);
        }
        /// <summary>
        /// Returns false only when the id cannot be used on the player. A failed Spend still
        /// returns true and does nothing. If the effect fails after payment, one rune is refunded
        /// and the reason is shown.
        /// </summary>
        public static bool UseSelf(Container c, string id) {
            if (!RuneActions.SelfUse(id)) return false;
            if (!Spend(c, id, 1)) return true;
            if (RuneActions.UseSelf(id, Player.m_localPlayer, out string why)) { Runes.CurrencyUsed(); RuneStats.SelfUsed(id); JewelSfx.Place(); }
            else { Refund(c, id, 1); if (why != null) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, why); }
            return true;
        }
    }
}
