/*
 * Adds a buildable anvil whose material stock is stored as text on its ZDO; its 1×1 container
 * inventory holds only the target item. Stock changes go through Store.Commit, a compare-and-set
 * against text read before the edit, and only the ZDO owner may write. Do, TickLease and RPC_Claim
 * move ownership to the local player before take-out actions run. Deposit, Withdraw, Upgrade and
 * StackNear copy the stock, edit the copy, undo bag moves if the commit fails, and clear Busy in
 * finally. Harmony patches redirect interaction, hover and stack-all, and turn a destroyed anvil
 * with stock into remains that spill and then delete themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BigInteger = System.Numerics.BigInteger;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    public static class Anvil
    {
        /// <summary>
        /// Prefab names of the live anvil and of its remains. IsCache matches CacheId against the
        /// prefab name, and Recover switches a converted anvil's ZDO to the CacheId hash.
        /// </summary>
        public const string Id = "PT_RunicAnvil";
        public const string CacheId = "PT_RunicAnvilCache";
        /// <summary>
        /// ZDO keys: StockKey holds "id=count" pairs joined by ';', StageKey the upgrade index,
        /// CacheKey the remains flag, and SlotsKey the comma-joined list that Slots parses.
        /// </summary>
        public const string StockKey = "pt.anvil.stock.v1";
        public const string StageKey = "pt.anvil.stage";
        public const string CacheKey = "pt.anvil.cache";
        public const string SlotsKey = "pt.anvil.slots";
        /// <summary>
        /// Vanilla prefab that Ensure clones into the anvil.
        /// </summary>
        const string Base = "forge_ext4";
        /// <summary>
        /// RPC names registered on each anvil in Store.Start.
        /// </summary>
        const string ClaimRpc = "PT_AnvilClaim", FxRpc = "PT_AnvilFx";
        /// <summary>
        /// Built once by Ensure and parented under the inactive shelf object, so the template
        /// objects stay inactive.
        /// </summary>
        static GameObject prefab, cache;
        static Transform shelf;
        /// <summary>
        /// One upgrade level. Cost is what is paid to reach this stage, and stage 0's cost doubles
        /// as the build recipe in Ensure.
        /// </summary>
        public sealed class Stage
        {
            public string Name;
            public (string Item, int N)[] Cost;
            public Heightmap.Biome Biome;
        }
        /// <summary>
        /// The array index is the stage number stored under StageKey. UpgradeCost reads Stages[k +
        /// 1], so the last entry is the top stage.
        /// </summary>
        public static readonly Stage[] Stages = new[]
        {
            new Stage { Name = "Runic Anvil", Biome = Heightmap.Biome.BlackForest,
                Cost = new[] { ("Stone", 30), ("Bronze", 10), ("SurtlingCore", 2), ("PT_AzuriteDust", 30) } },
            new Stage { Name = "Iron Vise", Biome = Heightmap.Biome.Swamp,
                Cost = new[] { ("Iron", 10), ("ElderBark", 10), ("PT_AzuriteDust", 40) } },
            new Stage { Name = "Silver Matrix", Biome = Heightmap.Biome.Mountain,
                Cost = new[] { ("Silver", 10), ("Obsidian", 20), ("PT_AzuriteDust", 60) } },
        };
        public static GameObject Prefab { get { return prefab; } }
        /// <summary>
        /// The localization key uses i as given, while the fallback name clamps it; StageName(7)
        /// therefore still falls back to the last stage's name.
        /// </summary>
        public static string StageName(int i)
        {
            return L.Id("piece.runicanvil.stage" + i, Stages[Mathf.Clamp(i, 0, Stages.Length - 1)].Name);
        }
        /// <summary>
        /// Component that parses and writes the stock text. Live anvils and remains both carry it,
        /// because the cache prefab is cloned from the anvil prefab.
        /// </summary>
        public sealed class Store : MonoBehaviour, IOwnStorage
        {
            /// <summary>
            /// book is the parsed form of the text last seen. Read reparses only when the ZDO
            /// string differs from seen.
            /// </summary>
            Dictionary<string, long> book = new Dictionary<string, long>();
            string seen;
            /// <summary>
            /// Busy marks an edit in progress on this peer. Each transfer method sets it before
            /// reading the expected text and clears it in finally, and RPC_Claim will not hand the
            /// ZDO away while it is set.
            /// </summary>
            internal bool Busy;
            /// <summary>
            /// Time.time at which Update may run again; it throttles remains spilling to one pass
            /// every 0.25 s.
            /// </summary>
            float next;
            /// <summary>
            /// Set when the stock text fails to parse. While it holds, Commit refuses to write, and
            /// Deposit, Withdraw, CanWrite and Spill back off.
            /// </summary>
            public bool Damaged { get; private set; }
            Container C { get { return GetComponent<Container>(); } }
            /// <summary>
            /// Handlers are registered only when the view is valid at Start.
            /// </summary>
            void Start()
            {
                var v = GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) return;
                v.Register(ClaimRpc, new Action<long>(RPC_Claim));
                v.Register<int>(FxRpc, (sender, kind) => Anvil.Effects(C, kind));
            }
            // Another peer asks for the lease: hand the ZDO over unless we are using it.
            void RPC_Claim(long sender)
            {
                // Every peer that receives the claim runs this, but only the current owner acts.
                // ForceSendZDO pushes the latest data to the requester before SetOwner, so the new
                // owner starts from the current stock.
                var c = C;
                var v = c?.m_nview;
                if (v == null || !v.IsValid() || !v.IsOwner() || sender == ZNet.GetUID()
                    || Busy || Anvil.IsCache(c)) return;
                // A client deliberately holds its own lease through the brief RPC
                // turnaround; yielding would desynchronize the two optimistic views.
                if (Time.unscaledTime < Anvil.holdUntil
                    || (Anvil.pending != null && Anvil.leaseFor == c)) return;
                // The closing click already owns this container for a moment; do not
                // let a distant RPC bounce it while the player releases the button.
                var gui = InventoryGui.instance;
                if (gui != null && gui.m_dragInventory != null && gui.m_dragInventory == c.GetInventory()) return;
                ZDOMan.instance.ForceSendZDO(sender, v.GetZDO().m_uid);
                v.GetZDO().SetOwner(sender);
            }
            /// <summary>
            /// Returns the cached dictionary itself, so callers that edit must go through Copy.
            /// Example: "Bronze=10;Stone=30;" gives Bronze 10 and Stone 30; the empty piece after
            /// the last ';' is skipped, and a repeated key keeps its last value.
            /// </summary>
            public Dictionary<string, long> Read()
            {
                // The durable text is the authority; `book` only unpacks and caches it.
                var s = C?.m_nview?.GetZDO()?.GetString(StockKey, "") ?? "";
                if (s == seen) return book;
                var t = new Dictionary<string, long>();
                foreach (var line in s.Split(';'))
                {
                    if (line.Length == 0) continue;
                    int eq = line.IndexOf('=');
                    // NumberStyles.None rejects signs and spaces, so "Stone=-5" and "Stone= 5"
                    // mark the store damaged. So do "=5" (eq is 0), a line with no '=', and a
                    // count beyond long's range.
                    if (eq <= 0 || !long.TryParse(line.Substring(eq + 1), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var n) || n < 0)
                    {
                        // Recording seen with an empty book means later Reads of the same text
                        // return the empty book at once, without parsing or logging again.
                        Damaged = true;
                        seen = s;
                        book = new Dictionary<string, long>();
                        // Keep the stored value untouched: any caller must treat
                        // the store as damaged and refuse to rewrite it.
                        LogOnce.Say("[Рунная наковальня]",
                            "запас наковальни не разобран, исходные данные сохранены", true);
                        return book;
                    }
                    t[line.Substring(0, eq)] = n;
                }
                // If the text later changes to something that parses, Damaged clears.
                Damaged = false;
                seen = s;
                book = t;
                return book;
            }
            /// <summary>
            /// An id that is not in the stock counts as zero.
            /// </summary>
            public long Count(string id) { long n; return Read().TryGetValue(id, out n) ? n : 0; }
            /// <summary>
            /// Edits must go through this copy, because Read can return the live cached book.
            /// </summary>
            public Dictionary<string, long> Copy()
            {
                return new Dictionary<string, long>(Read());
            }
            /// <summary>
            /// Compare-and-set: nothing is written when this peer does not own the ZDO, the store
            /// is damaged, or the stored text differs from expected, which each caller read before
            /// editing. Example: {Stone: 0, Iron: 3, Bronze: 10} is written as "Bronze=10;Iron=3",
            /// because zero entries drop out and keys sort ordinally.
            /// </summary>
            public bool Commit(Dictionary<string, long> next, string expected)
            {
                var c = C;
                if (!Writable(c) || Damaged || c.m_nview.GetZDO().GetString(StockKey, "") != expected) return false;
                // Fewer, ordered fields shrink the ZDO; the key also makes both peers'
                // text identical, so no unnecessary network write is triggered.
                string text = string.Join(";", next.Where(x => x.Value > 0)
                    .OrderBy(x => x.Key, StringComparer.Ordinal)
                    .Select(x => x.Key + "=" + x.Value.ToString(CultureInfo.InvariantCulture)));
                c.m_nview.GetZDO().Set(StockKey, text);
                // Setting seen and book here lets the next Read return our own write without
                // reparsing it.
                seen = text;
                book = new Dictionary<string, long>(next);
                return true;
            }
            /// <summary>
            /// Stock text read straight from the ZDO. Callers keep it as the expected value for
            /// Commit.
            /// </summary>
            public string Raw
            {
                get { return C?.m_nview?.GetZDO()?.GetString(StockKey, "") ?? ""; }
            }
            /// <summary>
            /// Only remains do work here. Once this peer owns them and nobody has them open, each
            /// pass spills up to six entries; the object is destroyed when a pass reports nothing
            /// spilled and nothing left.
            /// </summary>
            void Update()
            {
                if (Time.time < next) return;
                next = Time.time + 0.25f;
                if (C == null || !IsCache(C) || !Writable(C)) return;
                // Post-destroy cleanup must not also accept build/fire/decay damage.
                var wear = GetComponent<WearNTear>();
                if (wear != null) wear.enabled = false;
                if (C.IsInUse()) return;
                // The ZNetScene.Destroy patch below lets remains through, so this call really
                // removes them.
                if (Spill(C, 6) == 0)
                    ZNetScene.instance.Destroy(gameObject);
            }
        }
        /// <summary>
        /// After running a leased action, the owner rejects incoming claims for this long. Effects
        /// reuses the value as the failure flash duration.
        /// </summary>
        const float Hold = 1.2f;
        /// <summary>
        /// All anvils share one pending lease, so a new Do replaces any action still waiting.
        /// </summary>
        static Container leaseFor;
        static Action pending;
        static float claimSent, claimStart, holdUntil;
        /// <summary>
        /// Message set when a claim times out in TickLease; Do clears it.
        /// </summary>
        public static string LeaseFailed;
        // --- Lease: all "take out" paths need the anvil's owner (only it writes dust) ---
        public static void Do(Container c, Action act)
        {
            // Runs act at once when this peer owns the anvil and no edit is running. Otherwise act
            // is stored and the owner is asked for the ZDO, and TickLease runs it once ownership
            // arrives. Nothing happens unless the local player is viewing this anvil.
            if (act == null || !Viewing(c)) return;
            if (c.IsOwner() && !c.GetComponent<Store>().Busy)
            {
                holdUntil = Time.unscaledTime + Hold;  // our own write should not bounce back
                act(); return;
            }
            // Claiming resyncs the whole ZDO from wherever it lives; repeating every frame
            // is pure network noise. Retry at low rate so the lease cannot be lost for good.
            pending = act; leaseFor = c; claimStart = Time.unscaledTime; LeaseFailed = null;
            Claim(c);
        }
        /// <summary>
        /// True while an action for this anvil is waiting for ownership.
        /// </summary>
        public static bool Waiting(Container c) { return pending != null && leaseFor == c; }
        /// <summary>
        /// InvokeRPC without a target goes to the ZDO's current owner, whose RPC_Claim decides.
        /// claimSent paces the retries in TickLease.
        /// </summary>
        static void Claim(Container c)
        {
            claimSent = Time.unscaledTime;
            c.m_nview.InvokeRPC(ClaimRpc);
        }
        /// <summary>
        /// Polled to finish a pending lease. It drops the lease when the window is gone, runs it
        /// once ownership arrives, gives up after 5 s, and otherwise re-sends the claim every 0.35
        /// s. Example: a claim started at t=10 is re-sent near 10.35, 10.7 and so on, and after
        /// t=15 LeaseFailed is set.
        /// </summary>
        internal static void TickLease()
        {
            if (pending == null) return;
            var c = leaseFor;
            if (!Viewing(c))
            {
                // The window closed, or walking away arrested the take-out before the
                // owner answered. Never resume from a stale coordinate on reopening.
                pending = null; leaseFor = null;
                return;
            }
            if (c.IsOwner() && !c.GetComponent<Store>().Busy)
            {
                // pending is cleared before act runs, so neither an exception nor a nested Do
                // leaves a stale action behind. Exceptions are logged and discarded.
                var act = pending; pending = null; leaseFor = null;
                holdUntil = Time.unscaledTime + Hold;
                try { act(); } catch (Exception e) { Plugin.Log?.LogWarning("[Рунная наковальня] действие отменено: " + e.Message); }
                return;
            }
            // Owner's handler may decline (e.g. it is mid-transfer); stop asking
            // after a few seconds instead of resending the ZDO forever.
            if (Time.unscaledTime - claimStart > 5f)
            {
                pending = null; leaseFor = null;
                LeaseFailed = L.Id("runic.why.busy-other", "Another player is using the anvil right now; try again");
                return;
            }
            if (Time.unscaledTime - claimSent > 0.35f) Claim(c);
        }
        /// <summary>
        /// Always returns four entries; empty or unrecognised entries become null. Example: "a,,b",
        /// where Defs.IsModifier accepts a and b, gives [a, null, b, null]; anything past a fourth
        /// entry is ignored.
        /// </summary>
        public static string[] Slots(Container c)
        {
            var slots = new string[4];
            var parts = (c?.m_nview?.GetZDO()?.GetString(SlotsKey, "") ?? "").Split(',');
            for (int i = 0; i < parts.Length && i < slots.Length; i++)
                slots[i] = parts[i].Length > 0 && Defs.IsModifier(parts[i]) ? parts[i] : null;
            return slots;
        }
        /// <summary>
        /// Writes the first open entries, with nulls stored as empty strings, so Slots reads them
        /// back in the same positions. A peer that does not own the anvil writes nothing.
        /// </summary>
        public static void SetSlots(Container c, string[] shared, int open)
        {
            if (!Writable(c)) return;
            var text = string.Join(",", shared.Take(open).Select(x => x ?? ""));
            // The same layout can be submitted repeatedly while the player taps the
            // same panel entry; skip no-op writes to keep network traffic proportional
            // to actual shared-anvil changes.
            if (c.m_nview.GetZDO().GetString(SlotsKey, "") != text)
                c.m_nview.GetZDO().Set(SlotsKey, text);
        }
        /// <summary>
        /// Effect sets indexed by the Fx constants below. Within one entry, '|' separates fallbacks
        /// and FxPrefab uses the first prefab the scene has. Make treats "forge" specially.
        /// </summary>
        internal static readonly string[][] FxPrefabs =
        {
            new[] { "forge", "vfx_HitSparks" },
            new[] { "forge", "vfx_HitSparks", "sfx_runestone_activate|fx_guardstone_permitted_add|fx_guardstone_activate" }, // crit
            new[] { "forge", "fx_UpgradeStation_Fail|fx_guardstone_deactivate" },                                            // reject
            new[] { "fx_guardstone_activate", "sfx_build_hammer_metal", "vfx_HitSparks" },                                   // upgrade
            new[] { "sfx_build_hammer_metal" },                                                                              // withdraw
            new[] { "sfx_runestone_interact|fx_guardstone_permitted_add|sfx_build_hammer_crystal" },                         // region stock
            new[] { "forge", "vfx_HitSparks", "fx_guardstone_activate" },
        };
        /// <summary>
        /// Indexes into FxPrefabs; Strike and Effects ignore values outside its bounds.
        /// </summary>
        public const int FxForge = 0, FxCrit = 1, FxFail = 2, FxUpgrade = 3, FxMetal = 4, FxGlyph = 5, FxTier = 6;
        /// <summary>
        /// Returns null when no name in the list resolves, and Make then skips that entry.
        /// </summary>
        internal static GameObject FxPrefab(string spec)
        {
            foreach (var n in spec.Split('|'))
            {
                var p = ZNetScene.instance?.GetPrefab(n);
                if (p != null) return p;
            }
            return null;
        }
        // The striker spawns the networked effects once; every peer then plays the
        // local-only part through the RPC.
        public static void Strike(Container c, int kind)
        {
            if (c?.m_nview == null || !c.m_nview.IsValid() || kind < 0 || kind >= FxPrefabs.Length) return;
            // A headless striker skips spawning the networked part but still sends the RPC, so
            // each peer plays the local part.
            if (!Env.Headless) Make(c, kind, true);
            c.m_nview.InvokeRPC(ZNetView.Everybody, FxRpc, kind);
        }
        /// <summary>
        /// Runs on each peer through FxRpc. It flashes the anvil's AnvilLook, refreshes the look
        /// after an upgrade, then spawns only prefabs without a ZNetView, so networked objects are
        /// not duplicated per peer.
        /// </summary>
        static void Effects(Container c, int kind)
        {
            if (c == null || Env.Headless || kind < 0 || kind >= FxPrefabs.Length) return;
            var look = c.GetComponent<AnvilLook>();
            // Kinds 0–3 and FxTier get a long coloured flash: orange-red for Fail lasting Hold,
            // pale gold for Tier, blue for Forge lasting 1.6 s, and light cyan for the rest
            // lasting 2.4 s. Metal and Glyph get a short 0.5 s blue flash.
            if (kind <= FxUpgrade || kind == FxTier)
            {
                if (look != null) look.Flash(kind == FxFail ? new Color(1f, 0.35f, 0.2f)
                    : kind == FxTier ? new Color(1f, 0.85f, 0.5f)
                    : kind == FxForge ? new Color(0.45f, 0.8f, 1f) : new Color(0.6f, 0.95f, 1f),
                    kind == FxFail ? Hold : kind == FxForge ? 1.6f : 2.4f);
            }
            else look?.Flash(new Color(0.45f, 0.8f, 1f), 0.5f);
            if (kind == FxUpgrade)
                AnvilLook.Refresh(c);
            Make(c, kind, false);
        }
        /// <summary>
        /// networked chooses which half to spawn: prefabs carrying a ZNetView when true, the others
        /// when false. Everything spawns 0.85 units above the anvil's pivot.
        /// </summary>
        static void Make(Container c, int kind, bool networked)
        {
            var at = c.transform.position + Vector3.up * 0.85f;
            foreach (var spec in FxPrefabs[kind])
            {
                if (spec == "forge")
                {
                    // Reused EffectList values preserve the dedicated-safe role
                    // of every entry instead of hardcoding a guessed VFX/SFX split.
                    var list = ZNetScene.instance?.GetPrefab("forge")
                        ?.GetComponent<CraftingStation>()?.m_craftItemEffects;
                    // Only enabled entries of the forge's craft effect list are spawned, split by
                    // the same ZNetView test.
                    foreach (var e in list?.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
                        if (e?.m_prefab != null && e.m_enabled
                            && (e.m_prefab.GetComponent<ZNetView>() != null) == networked)
                            UnityEngine.Object.Instantiate(e.m_prefab, at, Quaternion.identity);
                    continue;
                }
                var p = FxPrefab(spec);
                if (p != null && (p.GetComponent<ZNetView>() != null) == networked)
                    UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
            }
        }
        // The player walked up and grabbed a long-idle anvil: reload the ZDO into the
        // index first, or a take-out would read the stale cached contents.
        static readonly MethodInfo loadMethod = AccessTools.Method(typeof(Container), "Load");
        /// <summary>
        /// Owners skip this, since their container already matches the ZDO. Load is a private
        /// Container method reached by reflection; if it is not found, loadMethod is null and
        /// nothing happens.
        /// </summary>
        internal static void Reload(Container c)
        {
            if (c != null && !c.IsOwner() && c.m_nview != null && c.m_nview.IsValid()) loadMethod?.Invoke(c, null);
        }
        /// <summary>
        /// Used by the Viewer patch to close the window. If the method is not found, the window is
        /// left open.
        /// </summary>
        static readonly MethodInfo closeMethod = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        // --- Stock transfer ---
        public static bool Deposit(Container c, Inventory from, ItemDrop.ItemData item, int amount)
        {
            // Revalidate in this frame: InventoryGui, proximity and protection are
            // read before the optimistic lease, not merely when the action began.
            if (!Open(c) || from != Player.m_localPlayer?.GetInventory() || item?.m_dropPrefab == null || !from.ContainsItem(item)) return false;
            // The drop prefab's name is the stock key, the same id that Sample and Count use.
            var id = item.m_dropPrefab.name;
            // Rejects ids that Defs.Stockable refuses, quest items, and amounts that are zero,
            // negative or larger than the stack.
            if (!Defs.Stockable(id) || item.m_shared.m_questItem || amount <= 0 || amount > item.m_stack) return false;
            var store = c.GetComponent<Store>();
            // A running edit on this peer, or an unparseable store, ends the deposit before
            // anything leaves the bag.
            if (store.Busy || store.Damaged) return false;
            store.Busy = true;
            try
            {
                // The expected text is read before the bag is touched. If anyone writes in
                // between, Commit fails and the refund below runs.
                var expected = store.Raw;
                var next = store.Copy();
                if (!from.RemoveItem(item, amount)) return false;
                next.TryGetValue(id, out var had);
                // checked turns a long overflow into an exception, which the catch logs and turns
                // into false.
                next[id] = checked(had + amount);
                if (!store.Commit(next, expected))
                {
                    // The lease proved impossible after the move: restore the full
                    // stack. Only a failed inventory account should need a drop path.
                    var restore = item.Clone();
                    // The refund clone holds exactly the amount removed, so a deposit of part of a
                    // stack returns only that part.
                    restore.m_stack = amount;
                    from.AddItem(restore);
                    return false;
                }
                // Glyph items play the glyph effect; other materials play the metal sound.
                Strike(c, Defs.Glyph(id) != null ? Anvil.FxGlyph : Anvil.FxMetal);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Рунная наковальня] перенос в запас отменён: " + e.Message);
                return false;
            }
            finally { store.Busy = false; }
        }
        /// <summary>
        /// Returns how many items reached the bag, or 0 on any refusal. Example: with 130 iron
        /// stocked, a max stack of 30 and want left at its default, n starts at 30 and drops until
        /// CanAddItem accepts it. A bag with room for 12 gets 12, and the stock becomes 118.
        /// </summary>
        public static int Withdraw(Container c, string id, Inventory to, int want = int.MaxValue)
        {
            if (!Open(c) || to != Player.m_localPlayer?.GetInventory()) return 0;
            var store = c.GetComponent<Store>();
            if (store.Busy || store.Damaged) return 0;
            var sample = Sample(id);
            if (sample == null) return 0;   // item not present in this world
            store.Busy = true;
            try
            {
                var expected = store.Raw;
                var next = store.Copy();
                long have = next.TryGetValue(id, out var v) ? v : 0;
                if (have <= 0) return 0;
                int n = (int)Math.Min(Math.Min(have, sample.m_shared.m_maxStackSize), want);
                // Keep to what fits in the bag.
                while (n > 0 && !to.CanAddItem(sample, n)) n--;
                if (n <= 0) return 0;
                sample.m_stack = n;
                // The sample object itself becomes the bag's item. If the commit fails, the same
                // count is removed again.
                if (!to.AddItem(sample)) return 0;
                next[id] = have - n;
                if (!store.Commit(next, expected))
                {
                    to.RemoveItem(sample, n);
                    return 0;
                }
                return n;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Рунная наковальня] выдача из запаса отменена: " + e.Message);
                return 0;
            }
            finally { store.Busy = false; }
        }
        /// <summary>
        /// Returns a fresh single-item copy of the prefab's item data with its drop prefab set, or
        /// null when ObjectDB has no ItemDrop prefab for the id.
        /// </summary>
        public static ItemDrop.ItemData Sample(string id)
        {
            var prefab = ObjectDB.instance?.GetItemPrefab(id);
            var dropper = prefab?.GetComponent<ItemDrop>();
            if (dropper == null) return null;
            var it = dropper.m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_stack = 1;
            return it;
        }
        /// <summary>The item's shared name, which chests are searched under, or null for an unknown id.</summary>
        public static string SharedName(string id)
        {
            var drop = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>();
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }
        /// <summary>How many of id the chests in reach hold, when crafting may draw on them (StationStock takes them through RepairTake).</summary>
        public static int InBoxes(string id)
        {
            var p = Player.m_localPlayer;
            string name = SharedName(id);
            if (p == null || name == null || !CraftAttributes.ChestsForRepair) return 0;
            return Conveniences.RepairStock(p, name) - p.GetInventory().CountItems(name);
        }
        /// <summary>
        /// Counts by drop-prefab name, which matches the stock keys, rather than by shared name.
        /// </summary>
        public static int InBag(string id)
        {
            var inv = Player.m_localPlayer?.GetInventory();
            if (inv == null) return 0;
            int n = 0;
            foreach (var it in inv.GetAllItems())
                if (it?.m_dropPrefab != null && it.m_dropPrefab.name == id) n += it.m_stack;
            return n;
        }
        /// <summary>
        /// Takes from stacks in inventory order until n is reached, and returns true only when all
        /// n came out. Stacks removed before a shortfall stay removed, which is why Upgrade pairs
        /// TakeAll with an undo.Restore.
        /// </summary>
        internal static bool TakeFromBag(Inventory inv, string id, int n)
        {
            if (n <= 0) return true;
            // Snapshot: RemoveItem mutates the list being iterated.
            foreach (var it in inv.GetAllItems().ToArray())
            {
                if (n <= 0) break;
                if (it?.m_dropPrefab == null || it.m_dropPrefab.name != id) continue;
                int take = Mathf.Min(n, it.m_stack);
                if (!inv.RemoveItem(it, take)) return false;
                n -= take;
            }
            return n == 0;
        }
        /// <summary>
        /// Plans the payment without touching the bag: the in-memory book pays first and the
        /// remainder is queued in fromBag for TakeAll. Example: with 25 dust in the book and n of
        /// 40, the book drops to 0 and (id, 15) is queued if the bag holds 15; with only 10 in the
        /// bag it returns false.
        /// </summary>
        internal static bool Pay(Store store, Dictionary<string, long> book, Inventory bag, string id, int n,
            List<(string, int)> fromBag)
        {
            if (n <= 0) return true;
            long k = book.TryGetValue(id, out var v) ? v : 0;
            int take = (int)Math.Min(k, n);
            book[id] = k - take;
            int rest = n - take;
            if (rest > 0)
            {
                if (InBag(id) < rest) return false;   // book changed only in memory
                fromBag.Add((id, rest));
            }
            return true;
        }
        /// <summary>
        /// Stops at the first queued entry the bag cannot cover.
        /// </summary>
        internal static bool TakeAll(Inventory bag, List<(string, int)> fromBag)
        {
            foreach (var (id, k) in fromBag)
                if (!TakeFromBag(bag, id, k)) return false;
            return true;
        }
        /// <summary>
        /// True when the player's current crafting station is a rune carver table; NearDust and
        /// both near lists require it.
        /// </summary>
        public static bool AtTable(Player p) { return p != null && RuneCarverTable.Is(p.GetCurrentCraftingStation()); }
        public static bool IsDust(string id) { return id == "PT_AzuriteDust" || id == "PT_DivineAzuriteDust"; }
        /// <summary>
        /// nearBuf is scratch space shared by every Registry.Near call here; nearDust is
        /// AnvilsNear's per-frame result.
        /// </summary>
        static readonly List<Container> nearDust = new List<Container>(), nearBuf = new List<Container>();
        static int nearFrame = -1;
        /// <summary>
        /// Computed at most once per frame into a reused list, so callers must not keep it across
        /// frames. The radius is the station's build range, or RepairDustReach when that range is
        /// not positive.
        /// </summary>
        static List<Container> AnvilsNear(Player p)
        {
            if (nearFrame == Time.frameCount) return nearDust;
            nearFrame = Time.frameCount;
            nearDust.Clear();
            if (!AtTable(p)) return nearDust;
            var ws = p.GetCurrentCraftingStation();
            float r = ws.m_rangeBuild > 0 ? ws.m_rangeBuild : RepairDustReach;
            foreach (var c in Registry.Near(Registry.Chests, nearBuf, ws.transform.position, r))
            {
                if (!Is(c) || IsCache(c)) continue;
                if (!CanWrite(c, p)) continue;
                nearDust.Add(c);
            }
            return nearDust;
        }
        // A store may be spent only with access to it, and only when it is ours
        // or no other player stands close enough to be using it.
        static bool CanWrite(Container c, Player p)
        {
            if (c.m_nview == null || !c.m_nview.IsValid() || c.GetComponent<Store>().Damaged) return false;
            if (!PrivateArea.CheckAccess(c.transform.position, 0, false, false) || !c.CheckAccess(p.GetPlayerID())) return false;
            if (c.IsOwner()) return true;
            float close = InventoryGui.instance != null ? InventoryGui.instance.m_autoCloseDistance : 4f;
            foreach (var other in Player.GetAllPlayers())
                if (other != null && other != p && Vector3.Distance(other.transform.position, c.transform.position) <= close)
                    return false;
            return true;
        }
        // --- Rune chest stock ---
        static HashSet<string> chestIds;
        /// <summary>
        /// Builds the id set from RuneChest.Slots on first use, and again whenever it is empty.
        /// </summary>
        static bool InRuneChest(string id)
        {
            if (id == null) return false;
            if (chestIds == null || chestIds.Count == 0)
                chestIds = new HashSet<string>(RuneChest.Slots().Select(k => k.Id));
            return chestIds.Contains(id);
        }
        static readonly List<Container> nearChests = new List<Container>();
        static int chestFrame = -1;
        /// <summary>
        /// Uses the same per-frame caching as AnvilsNear, but collects rune chests and skips
        /// recovery chests.
        /// </summary>
        static List<Container> RuneChestsNear(Player p)
        {
            if (chestFrame == Time.frameCount) return nearChests;
            chestFrame = Time.frameCount;
            nearChests.Clear();
            if (!AtTable(p)) return nearChests;
            var ws = p.GetCurrentCraftingStation();
            float r = ws.m_rangeBuild > 0 ? ws.m_rangeBuild : RepairDustReach;
            foreach (var c in Registry.Near(Registry.Chests, nearBuf, ws.transform.position, r))
            {
                if (!RuneChest.Is(c) || RuneChest.IsRecovery(c)) continue;
                if (!CanWriteChest(c, p)) continue;
                nearChests.Add(c);
            }
            return nearChests;
        }
        static bool CanWriteChest(Container c, Player p)
        {
            if (c.m_nview == null || !c.m_nview.IsValid() || c.GetComponent<RuneChest.Store>().Damaged) return false;
            if (!PrivateArea.CheckAccess(c.transform.position, 0, false, false) || !c.CheckAccess(p.GetPlayerID())) return false;
            // A chest open in someone else's window may be spent there; our own window is fine.
            if (c.IsInUse() && InventoryGui.instance?.m_currentContainer != c) return false;
            if (c.IsOwner()) return true;
            float close = InventoryGui.instance != null ? InventoryGui.instance.m_autoCloseDistance : 4f;
            foreach (var other in Player.GetAllPlayers())
                if (other != null && other != p && Vector3.Distance(other.transform.position, c.transform.position) <= close)
                    return false;
            return true;
        }
        /// <summary>
        /// Walks the chests in order and claims any it does not own. A chest is skipped if it is
        /// busy, still not owned this call, damaged, or lacks the id. Returns the count actually
        /// committed. Example: needing 50 from chests holding 20 and 40 takes 20, then 30.
        /// </summary>
        static int TakeFromRuneChests(List<Container> from, string id, int n)
        {
            int got = n;
            foreach (var c in from)
            {
                if (got <= 0) break;
                var store = c.GetComponent<RuneChest.Store>();
                if (store.Busy) continue;
                if (!c.IsOwner()) c.m_nview.ClaimOwnership();
                if (!c.IsOwner()) continue;
                store.Busy = true;
                try
                {
                    // The expected text for Commit is read straight from the chest's ZDO before
                    // the copy is made.
                    var expected = c.m_nview.GetZDO().GetString("pt.runevault.v1", "");
                    var book = store.Copy();
                    if (store.Damaged || !book.TryGetValue(id, out var b) || b.Count <= 0) continue;
                    // The stored count is a BigInteger, so the minimum is taken there. got never
                    // exceeds n, so the result fits an int.
                    int take = (int)BigInteger.Min(b.Count, got);
                    b.Count -= take;   // edited copy only, so a lost handoff changes nothing
                    if (store.Commit(book, expected, true)) got -= take;
                }
                finally { store.Busy = false; }
            }
            return n - got;
        }
        /// <summary>
        /// Same walk over anvil stores. Returns how many were committed, which may be fewer than n.
        /// </summary>
        static int TakeDust(List<Container> from, string id, int n)
        {
            int got = n;
            foreach (var c in from)
            {
                if (got <= 0) break;
                var store = c.GetComponent<Store>();
                // One optimistic merge at a time per store: simultaneous windows
                // could overwrite each other's published string.
                if (store.Busy) continue;
                // Another player may own the ZDO; only the owner writes the stock.
                if (!c.IsOwner()) c.m_nview.ClaimOwnership();
                if (!c.IsOwner()) continue;
                store.Busy = true;
                try
                {
                    var expected = store.Raw;
                    var next = store.Copy();
                    long have = next.TryGetValue(id, out var v) ? v : 0;
                    int take = (int)Math.Min(have, got);
                    if (take <= 0) continue;
                    next[id] = have - take;
                    if (store.Commit(next, expected)) got -= take;
                }
                finally { store.Busy = false; }
            }
            return n - got;
        }
        // --- Repair station ---
        // Every usable anvil within repair reach of `at`.
        static readonly List<Container> aroundDust = new List<Container>();
        /// <summary>
        /// Unlike AnvilsNear, this is not cached per frame and needs no rune table; it searches
        /// RepairDustReach around the given container.
        /// </summary>
        static List<Container> AnvilsAround(Player p, Container at)
        {
            aroundDust.Clear();
            foreach (var c in Registry.Near(Registry.Chests, nearBuf, at.transform.position, RepairDustReach))
            {
                if (!Is(c) || IsCache(c)) continue;
                if (!CanWrite(c, p)) continue;
                aroundDust.Add(c);
            }
            return aroundDust;
        }
        /// <summary>
        /// Sums in a long and clamps the result to int.MaxValue.
        /// </summary>
        public static int DustAround(Player p, Container at, string id)
        {
            if (!IsDust(id) || at == null) return 0;
            long n = 0;
            foreach (var c in AnvilsAround(p, at)) n += c.GetComponent<Store>().Count(id);
            return (int)Math.Min(n, int.MaxValue);
        }
        public static int TakeDustAround(Player p, Container at, string id, int n)
        {
            if (n <= 0 || !IsDust(id) || at == null) return 0;
            return TakeDust(AnvilsAround(p, at), id, n);
        }
        // Pays a bill from the bag first, the rest from nearby stores.
        internal static bool PayDust(Player p, Inventory bag, List<(string Id, int Qty)> bill)
        {
            // Every line is checked before anything is taken, so a bill that cannot be covered
            // takes nothing. Example: for 50 dust with 30 in the bag and 40 nearby, 30 leave the
            // bag and 20 come from anvils or chests.
            foreach (var (id, q) in bill)
                if (InBag(id) + NearDust(p, id) < q) return false;
            foreach (var (id, q) in bill)
            {
                int n = Mathf.Min(InBag(id), q);
                if (!TakeFromBag(bag, id, n)) return false;
                if (TakeNearDust(p, id, q - n) < q - n) return false;
            }
            return true;
        }
        /// <summary>
        /// Returns null at the top stage. Each tuple holds the item id, the amount the next stage
        /// costs, and how many the player can supply: the bag count plus, for dust, this anvil's
        /// stock. CanUpgrade reads the tuple in that order.
        /// </summary>
        public static List<(string Item, int Have, long Need)> UpgradeCost(Container c)
        {
            int k = StageOf(c);
            if (k >= Stages.Length - 1) return null;
            var store = c.GetComponent<Store>();
            var bill = new List<(string, int, long)>();
            foreach (var (id, n) in Stages[k + 1].Cost)
                bill.Add((id, n, InBag(id) + (store != null && IsDust(id) ? store.Count(id) : 0)));
            return bill;
        }
        /// <summary>
        /// why is localized and names the first item that falls short, with the gap. Example:
        /// needing 10 Iron with 6 at hand gives "Missing: Iron ×4".
        /// </summary>
        public static bool CanUpgrade(Container c, out string why)
        {
            why = null;
            var bill = UpgradeCost(c);
            if (bill == null) { why = L.Id("runic.why.max-stage", "The anvil is fully upgraded"); return false; }
            foreach (var (id, n, have) in bill)
                if (have < n) { why = string.Format(L.Id("runic.why.missing", "Missing: {0}"), NameOf(id) + " ×" + (n - have)); return false; }
            return true;
        }
        /// <summary>
        /// Dust comes from this anvil's stock first, then the bag; every other cost comes wholly
        /// from the bag. undo is captured before any removal and restored if the bag or the stock
        /// commit fails.
        /// </summary>
        public static bool Upgrade(Container c, out string why)
        {
            why = null;
            if (!Open(c)) return false;
            if (!CanUpgrade(c, out why)) return false;
            var store = c.GetComponent<Store>();
            if (store.Busy) return false;
            store.Busy = true;
            try
            {
                var expected = store.Raw;
                var trial = store.Copy();
                var bag = Player.m_localPlayer.GetInventory();
                var bagUse = new List<(string, int)>();
                // next holds the current stage; the new stage written below is next + 1.
                int next = StageOf(c);
                foreach (var (id, n) in Stages[next + 1].Cost)
                {
                    if (IsDust(id))
                    {
                        if (!Pay(store, trial, bag, id, n, bagUse)) return false;
                    }
                    else bagUse.Add((id, n));
                }
                var undo = new RuneChest.InventoryState(bag);
                if (!TakeAll(bag, bagUse)) { undo.Restore(); return false; }
                if (!store.Commit(trial, expected)) { undo.Restore(); return false; }
                // The stage is raised only after the stock commit succeeds, so a failed commit
                // leaves the stage unchanged.
                c.m_nview.GetZDO().Set(StageKey, next + 1);
                AnvilLook.Refresh(c);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Рунная наковальня] улучшение отменено: " + e.Message);
                return false;
            }
            finally { store.Busy = false; }
        }
        // Tints the forge's icon blue and gives it a soft glow.
        static Sprite RuneLit(Sprite src)
        {
            if (src == null || src.texture == null) return null;
            // The source texture may not be readable; blit it into a temporary
            // ARGB32 render texture before any pixel access.
            try
            {
                var rect = src.textureRect;
                // The sprite may be a region of an atlas, so only its textureRect is copied out,
                // at its rounded size.
                int w = Mathf.RoundToInt(rect.width), h = Mathf.RoundToInt(rect.height);
                var from = RenderTexture.GetTemporary(src.texture.width, src.texture.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(src.texture, from);
                var previous = RenderTexture.active;
                RenderTexture.active = from;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "PT_RunicAnvil_icon" };
                tex.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                tex.Apply();
                // The previous active render texture is restored and the temporary one released
                // before any pixel work.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(from);
                var source = tex.GetPixels();
                var pixels = new Color[source.Length];
                var lit = new Color(0.35f, 0.8f, 1f);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        var a = source[y * w + x];
                        // Pixels above 5% alpha count as the silhouette and are tinted; the rest
                        // may become glow.
                        if (a.a > 0.05f)
                        {
                            // The silhouette stays recognisable; its colours lean blue.
                            float luma = a.r * 0.3f + a.g * 0.59f + a.b * 0.11f;
                            // Each channel moves 45% of the way from its own value toward a
                            // blue-weighted grey. Example: white (1,1,1) has luma 1 and becomes
                            // about (0.77, 1.02, 1.14) before the texture stores it.
                            pixels[y * w + x] = new Color(Mathf.Lerp(a.r, luma * lit.r * 1.4f, 0.45f),
                                Mathf.Lerp(a.g, luma * lit.g * 1.3f, 0.45f),
                                Mathf.Lerp(a.b, luma * lit.b * 1.25f + 0.05f, 0.45f), a.a);
                        }
                        else
                        {
                            // Transparent pixels near the silhouette get a faint glow.
                            float nearby = 0f;
                            // Glow comes from the nearest neighbour within two pixels whose alpha
                            // exceeds 0.3, fading with Manhattan distance: one step gives 0.8 and
                            // four steps 0.2. The final alpha is that value times 0.55, so 0.44
                            // right beside the edge.
                            for (int dy = -2; dy <= 2; dy++)
                                for (int dx = -2; dx <= 2; dx++)
                                {
                                    int nx = x + dx, ny = y + dy;
                                    if (nx < 0 || ny < 0 || nx >= w || ny >= h || source[ny * w + nx].a <= .3f) continue;
                                    nearby = Mathf.Max(nearby, 1f - (Mathf.Abs(dx) + Mathf.Abs(dy)) / 5f);
                                }
                            pixels[y * w + x] = new Color(lit.r, lit.g, lit.b, nearby * 0.55f);
                        }
                    }
                tex.SetPixels(pixels);
                tex.Apply();
                // Keeps the generated texture alive across scene loads along with the prefab that
                // uses it.
                UnityEngine.Object.DontDestroyOnLoad(tex);
                return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Рунная наковальня] значок не перекрашен: " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Falls back to the raw id for unknown items, and skips localization when none is loaded.
        /// </summary>
        public static string NameOf(string id)
        {
            var n = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? id;
            return Localization.instance == null ? n : Localization.instance.Localize(n);
        }
        /// <summary>
        /// A damaged store counts as having contents, since its stock cannot be shown to be empty.
        /// </summary>
        static bool HasContents(Container c)
        {
            return c.GetInventory().NrOfItems() > 0 || c.GetComponent<Store>().Damaged
                || c.GetComponent<Store>().Read().Values.Any(x => x > 0);
        }
        /// <summary>
        /// Any container with a Store counts, whether live anvil or remains.
        /// </summary>
        public static bool Is(Container c)
        {
            return c != null && c.GetComponent<Store>() != null;
        }
        /// <summary>
        /// A converted anvil keeps its old prefab name until it reloads, so the CacheKey flag set
        /// by Recover covers it; reloaded remains match CacheId.
        /// </summary>
        public static bool IsCache(Container c)
        {
            if (!Is(c)) return false;
            return Utils.GetPrefabName(c.gameObject) == CacheId
                || c.m_nview?.GetZDO()?.GetBool(CacheKey, false) == true;
        }
        public static bool Writable(Container c)
        {
            return Is(c) && c.m_nview != null && c.m_nview.IsValid() && c.IsOwner();
        }
        /// <summary>
        /// Open is Viewing plus ownership of the ZDO.
        /// </summary>
        public static bool Open(Container c)
        {
            return Viewing(c) && c.IsOwner();
        }
        /// <summary>
        /// The local window must show this live anvil, the player must be alive, not teleporting,
        /// within auto-close distance, and ward access must pass.
        /// </summary>
        public static bool Viewing(Container c)
        {
            return Is(c) && c.m_nview != null && c.m_nview.IsValid() && !IsCache(c)
                && InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == c
                && Player.m_localPlayer != null && !Player.m_localPlayer.IsTeleporting() && !Player.m_localPlayer.IsDead()
                && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)
                       <= InventoryGui.instance.m_autoCloseDistance
                && PrivateArea.CheckAccess(c.transform.position, 0, false, false);
        }
        // The anvil of a hall-map secret: built to its last stage, its work free for a number of
        // actions (counted down on its ZDO under "pt.anvil.freeleft"); run names the run it stands in.
        public static void MakeFree(GameObject a, string run, int actions)
        {
            // Stores the run name, or "1" when none is given, so Free reports true either way.
            // Does nothing without a ZDO.
            ZNetView nv = a != null ? a.GetComponent<ZNetView>() : null;
            ZDO z = nv != null ? nv.GetZDO() : null;
            if (z == null) return;
            z.Set("pt.anvil.free", string.IsNullOrEmpty(run) ? "1" : run);
            z.Set("pt.anvil.freeleft", actions);
            z.Set(StageKey, Stages.Length - 1);
        }
        /// <summary>
        /// Any non-empty marker counts as free.
        /// </summary>
        public static bool Free(Container c) { return (c?.m_nview?.GetZDO()?.GetString("pt.anvil.free", "") ?? "").Length > 0; }
        public static int FreeLeft(Container c) { return c?.m_nview?.GetZDO()?.GetInt("pt.anvil.freeleft", 0) ?? 0; }
        /// <summary>
        /// The stored value is clamped to Stages' range, so a missing value reads as 0 and an
        /// oversized one as the top stage.
        /// </summary>
        public static int StageOf(Container c)
        {
            return Mathf.Clamp(c?.m_nview?.GetZDO()?.GetInt(StageKey, 0) ?? 0, 0, Stages.Length - 1);
        }
        public static int SlotsOf(Container c)
        {
            return Defs.SlotsByStage[StageOf(c)];   // stage count and slot count stay one value
        }
        /// <summary>
        /// The container is 1×1, so cell (0,0) is its only slot.
        /// </summary>
        public static ItemDrop.ItemData Target(Container c)
        {
            return c?.GetInventory()?.GetItemAt(0, 0);
        }
        // Dust available around the rune table: anvil dust and rune chest stock.
        public static int NearDust(Player p, string id)
        {
            bool titles = IsDust(id), coins = InRuneChest(id);
            if (!(titles || coins) || !AtTable(p)) return 0;
            long n = 0;
            if (titles)
                foreach (var c in AnvilsNear(p)) n += c.GetComponent<Store>().Count(id);
            if (coins)
                foreach (var c in RuneChestsNear(p))
                    n += (long)BigInteger.Min(RuneChest.Count(c, id), int.MaxValue);
            return (int)Math.Min(n, int.MaxValue);
        }
        /// <summary>
        /// Anvils are drained before rune chests, and the result may fall short of n.
        /// </summary>
        public static int TakeNearDust(Player p, string id, int n)
        {
            bool titles = IsDust(id), coins = InRuneChest(id);
            if (n <= 0 || !(titles || coins)) return 0;
            nearFrame = -1;   // counts just changed: read fresh
            chestFrame = -1;
            int taken = titles ? TakeDust(AnvilsNear(p), id, n) : 0;
            if (coins && taken < n)
                taken += TakeFromRuneChests(RuneChestsNear(p), id, n - taken);
            return taken;
        }
        /// <summary>
        /// Moves whole bag stacks of items the store already holds with a count above zero,
        /// skipping equipped and quest items, in one commit. Example: with Iron 5 in stock and 20
        /// iron plus 10 stone in the bag, only the iron moves, leaving Iron 25. If the commit
        /// fails, every removed stack is added back.
        /// </summary>
        public static int StackNear(Container c, Player p, List<ItemDrop.ItemData> items)
        {
            if (!Is(c) || IsCache(c) || p == null || items == null || !CanWrite(c, p)) return 0;
            var store = c.GetComponent<Store>();
            if (store.Busy) return 0;
            // Ownership is claimed on the spot; if it has not arrived by the next check, nothing
            // moves this call.
            if (!c.IsOwner()) c.m_nview.ClaimOwnership();
            if (!c.IsOwner()) return 0;
            var bag = p.GetInventory();
            int moved = 0;
            store.Busy = true;
            var taken = new List<ItemDrop.ItemData>();
            try
            {
                var expected = store.Raw;
                var next = store.Copy();
                foreach (var it in items)
                {
                    var id = it?.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                    if (id == null || it.m_equipped || it.m_shared.m_questItem
                        || !Defs.Stockable(id) || !bag.ContainsItem(it)) continue;
                    if (!next.TryGetValue(id, out var before) || before <= 0) continue;
                    int n = it.m_stack;
                    var copy = it.Clone();
                    if (!bag.RemoveItem(it, n)) continue;
                    next[id] = checked(before + n);
                    moved += n;
                    copy.m_stack = n;
                    taken.Add(copy);
                }
                if (moved > 0 && !store.Commit(next, expected))
                {
                    foreach (var it in taken) bag.AddItem(it);
                    moved = 0;
                }
                // One sound for the whole batch rather than one per stack.
                if (moved > 0) Strike(c, FxMetal);
                return moved;
            }
            catch (Exception e)
            {
                foreach (var it in taken) bag.AddItem(it);   // never strand restored items
                Plugin.Log?.LogWarning("[Рунная наковальня] раскладка в запас отменена: " + e.Message);
                return 0;
            }
            finally { store.Busy = false; }
        }
        /// <summary>
        /// Search radius around the repair container in AnvilsAround, and the fallback radius when
        /// a table's build range is not positive.
        /// </summary>
        const float RepairDustReach = 20f;
        // --- Destruction ---
        // Never let a live anvil with stock be destroyed: turn it into remains that
        // spill the contents. Runs on the destroying peer.
        static bool Recover(Container c)
        {
            // Returns true when the anvil became remains, which the patches treat as cancelling
            // the destroy. The prefab hash swap makes the object load as the cache prefab later,
            // and disabling WearNTear stops further damage now.
            if (!Writable(c) || IsCache(c) || !HasContents(c)) return false;
            // A damaged store cannot enumerate its stock, so let ordinary destruction
            // proceed instead of denying it and creating an irremovable empty shell.
            if (c.GetComponent<Store>().Damaged) return false;
            var z = c.m_nview.GetZDO();
            z.Set(CacheKey, true);
            z.SetPrefab(StringExtensionMethods.GetStableHashCode(CacheId));
            var wear = c.GetComponent<WearNTear>();
            if (wear != null) wear.enabled = false;
            return true;
        }
        // Spills up to `max` entries; one call must not stall a frame spawning them all.
        static int Spill(Container c, int max)
        {
            // Inventory items drop first, then stock in chunks of at most one max stack, each
            // using one of max. Example with max 6 and 500 stone at stack 50: the first call drops
            // 300 and returns 7, the second drops 200 and returns 4, and the third returns 0.
            int n = 0;
            var at = c.transform.position + Vector3.up * 0.8f;
            var inv = c.GetInventory();
            foreach (var it in inv.GetAllItems().ToArray())
            {
                if (n >= max) return n;
                var drop = it.Clone();
                inv.RemoveItem(it);
                Drop(drop, drop.m_stack, at);
                n++;
            }
            var store = c.GetComponent<Store>();
            if (store.Damaged) return n;
            var expected = store.Raw;
            var next = store.Copy();
            foreach (var key in next.Keys.ToArray())
            {
                while (next[key] > 0 && n < max)
                {
                    var sample = Sample(key);
                    if (sample == null) { next[key] = 0; break; }   // item not present anymore
                    int take = (int)Math.Min(next[key], Math.Max(1, sample.m_shared.m_maxStackSize));
                    next[key] -= take;
                    // Durably debit before creating one drop; a false return stops
                    // before spawning material that the anvil no longer remembers.
                    if (!store.Commit(next, expected)) return n;
                    // Re-reading Raw after each write keeps the next chunk's compare-and-set in
                    // step with the text just committed.
                    expected = store.Raw;
                    Drop(sample, take, at);
                    n++;
                }
                if (n >= max) break;
            }
            // The extra 1 signals that something remains, so Update keeps the remains until a call
            // finds nothing at all.
            return n + (next.Values.Any(x => x > 0) || inv.NrOfItems() > 0 ? 1 : 0);
        }
        static void Drop(ItemDrop.ItemData it, int n, Vector3 at)
        {
            // Drops scatter with a random offset in the upper half of a 0.6-unit sphere and a
            // random yaw, then get an upward toss of 3.5 plus up to 1.5 of random velocity.
            var off = UnityEngine.Random.insideUnitSphere * 0.6f;
            off.y = Mathf.Abs(off.y);
            var d = ItemDrop.DropItem(it, n, at + off, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
            var rb = d != null ? d.GetComponent<Rigidbody>() : null;
            if (rb != null) rb.linearVelocity = Vector3.up * 3.5f + UnityEngine.Random.insideUnitSphere * 1.5f;
        }
        // --- Safe availability ---
        static bool told;
        /// <summary>
        /// Only the first exception is logged; later ones are dropped so repeated hooks do not
        /// flood the log.
        /// </summary>
        static void Safely()
        {
            try { Ensure(); }
            catch (Exception e) { if (!told) { told = true; Plugin.Log?.LogError("[Рунная наковальня] " + e); } }
        }
        /// <summary>
        /// Runs from each hook below. The prefabs are built the first time both source prefabs are
        /// found, while registration and recipe wiring repeat on every call.
        /// </summary>
        static void Ensure()
        {
            if (ZNetScene.instance == null) return;
            if (prefab == null)
            {
                var src = ZNetScene.instance.GetPrefab(Base);
                var wood = ZNetScene.instance.GetPrefab("piece_chest_wood")?.GetComponent<Container>();
                if (src == null || wood == null) return;
                // Components on the templates under this inactive parent do not run as scene
                // objects.
                shelf = new GameObject("PT_RunicAnvil_prefabs").transform;
                shelf.gameObject.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf.gameObject);
                prefab = PrefabManager.Instance.CreateClonedPrefab(Id, src);
                prefab.transform.SetParent(shelf, false);
                // The anvil stands on its own, not as an extension of a forge.
                foreach (var stationExtension in prefab.GetComponentsInChildren<StationExtension>(true))
                    UnityEngine.Object.DestroyImmediate(stationExtension);

                var cont = prefab.AddComponent<Container>();
                // A single cell for the target item; the stock lives in the ZDO text.
                cont.m_height = cont.m_width = 1;
                cont.m_name = L.Id("piece.runicanvil.name", "Runic Anvil");
                cont.m_bkg = wood.m_bkg;
                cont.m_privacy = Container.PrivacySetting.Public;
                cont.m_checkGuardStone = true;
                cont.m_autoDestroyEmpty = false;
                cont.m_openEffects = wood.m_openEffects;
                cont.m_closeEffects = wood.m_closeEffects;
                cont.m_defaultItems = new DropTable();
                cont.m_destroyedLootPrefab = null;      // the cache is the tombstone
                prefab.AddComponent<Store>();
                prefab.AddComponent<AnvilLook>();
                var piece = prefab.GetComponent<Piece>();
                piece.m_name = cont.m_name;
                piece.m_description = L.Id("piece.runicanvil.desc", "Runic crafting with alloys and glyphs. Spends the item's potential and azurite dust");
                piece.m_category = Piece.PieceCategory.Crafting;
                piece.m_isUpgrade = false;   // never replaces the forge under itself
                // Headless servers skip icon work. Otherwise the recoloured forge icon is used, or
                // the embedded sprite if recolouring returns null.
                var icon = !Env.Headless ? RuneLit(piece.m_icon)
                    ?? PassiveTree.UI.UiKit.EmbeddedSprite("PassiveTree.model.runic-anvil-icon.png") : null;
                if (icon != null) piece.m_icon = icon;
                // The cache is cloned after the anvil is fully set up, so it inherits Container,
                // Store and AnvilLook.
                cache = PrefabManager.Instance.CreateClonedPrefab(CacheId, prefab);
                cache.transform.SetParent(shelf, false);
                // The cache is not craftable or buildable; strip what would make it both.
                UnityEngine.Object.DestroyImmediate(cache.GetComponent<WearNTear>());
                UnityEngine.Object.DestroyImmediate(cache.GetComponent<Piece>());
            }
            Content.Prefab(prefab);
            Content.Prefab(cache);
            // Craft wiring only when the dust item exists in this world.
            var db = ObjectDB.instance;
            // Without the dust item the prefabs are registered but get no recipe or hammer entry.
            if (db == null || db.GetItemPrefab("PT_AzuriteDust") == null) return;
            var me = prefab.GetComponent<Piece>();
            me.m_craftingStation = ZNetScene.instance.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
            // The build cost equals stage 0's cost, minus any items missing from ObjectDB.
            // m_recover returns the materials when the piece is deconstructed.
            me.m_resources = Stages[0].Cost.Select(x => new Piece.Requirement
            {
                m_resItem = db.GetItemPrefab(x.Item)?.GetComponent<ItemDrop>(),
                m_amount = x.N, m_recover = true,
            }).Where(r => r.m_resItem != null).ToArray();
            var build = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            // The Contains check keeps repeated Ensure calls from adding the piece twice.
            if (build != null && !build.m_pieces.Contains(prefab)) build.m_pieces.Add(prefab);
        }
        // --- Patches ---
        [HarmonyPatch(typeof(ObjectDB), "Awake")] static class DB { static void Postfix() { Safely(); } }
        /// <summary>
        /// These hooks, together with ObjectDB.Awake above, re-run Ensure whenever the item
        /// database or the scene is rebuilt.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")] static class Copy { static void Postfix() { Safely(); } }
        [HarmonyPatch(typeof(ZNetScene), "Awake")] static class Scene { static void Postfix() { Safely(); } }
        [HarmonyPatch(typeof(Container), "Interact")]
        static class Interact
        {
            /// <summary>
            /// For live anvils the game's Interact is replaced. A hold does nothing and reports
            /// false; ward and container access are checked; the window opens directly, without
            /// marking the container in use.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
            {
                // The cache is the anvil's remains, not a usable station: fall
                // through to the game's container handling.
                if (!Is(__instance) || IsCache(__instance) || __instance.m_nview == null || !__instance.m_nview.IsValid()) return true;
                __result = !hold;
                if (hold) return false;
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0, true)) return false;
                if (!__instance.CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID()))
                { character.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return false; }
                InventoryGui.instance?.Show(__instance);
                __instance.m_openEffects?.Create(__instance.transform.position, __instance.transform.rotation);
                return false;
            }
        }
        // Never mark a live anvil as in use; remains may be.
        [HarmonyPatch(typeof(Container), "SetInUse")]
        static class InUse
        {
            /// <summary>
            /// Returning false skips SetInUse for live anvils only.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            static bool Prefix(Container __instance) { return !Is(__instance) || IsCache(__instance); }
        }
        // A viewer who does not own the anvil still gets its window refreshed;
        // leaving range, or the anvil turning into remains, closes it.
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        static class Viewer
        {
            /// <summary>
            /// Applies only to a visible window on a live anvil this peer does not own; owners and
            /// other containers take the game's own path. Each call reloads the inventory from the
            /// ZDO and redraws the grid.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            static bool Prefix(InventoryGui __instance, Player player)
            {
                var c = __instance.m_currentContainer;
                if (!Is(c) || c.IsOwner() || !__instance.m_animator.GetBool("visible")
                    || c.m_nview == null || !c.m_nview.IsValid()) return true;
                if (IsCache(c) || Vector3.Distance(c.transform.position, player.transform.position)
                        > __instance.m_autoCloseDistance)
                { closeMethod?.Invoke(__instance, null); return false; }
                __instance.m_waitForContainerStack = false;
                Reload(c);
                __instance.m_container.gameObject.SetActive(true);
                __instance.m_containerGrid.UpdateInventory(c.GetInventory(), null, __instance.m_dragItem);
                __instance.m_containerName.text = Localization.instance.Localize(c.GetInventory().GetName());
                return false;
            }
        }
        // Most destruction paths converge on WearNTear.Destroy; recovery belongs
        // here so it holds for every tool.
        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        static class DestroyWear
        {
            /// <summary>
            /// Only the owner intervenes. Remains are not destroyed through this path. A live anvil
            /// with stock is converted instead, and its build resources drop unless blockDrop is
            /// set.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            static bool Prefix(WearNTear __instance, bool blockDrop)
            {
                var c = __instance.GetComponent<Container>();
                if (!Is(c) || !Writable(c)) return true;
                if (IsCache(c)) return false;
                if (!Recover(c)) return true;
                if (!blockDrop) __instance.GetComponent<Piece>()?.DropResources();
                return false;
            }
        }
        // Some paths go straight through OnDestroyed without WearNTear.Destroy;
        // an anvil with stock must not vanish that way either.
        [HarmonyPatch(typeof(Container), "OnDestroyed")]
        static class Destroyed
        {
            /// <summary>
            /// Skips OnDestroyed when Recover has converted the anvil into remains.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            static bool Prefix(Container __instance) { return !Is(__instance) || !Recover(__instance); }
        }
        // And normalize every ZNet destroy path through the same rule.
        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        static class DestroyNetwork
        {
            /// <summary>
            /// Remains pass through, which lets Store.Update delete them. A live anvil with stock
            /// is converted instead of removed.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            static bool Prefix(GameObject go)
            { var c = go != null ? go.GetComponent<Container>() : null; return !Is(c) || IsCache(c) || !Recover(c); }
        }
        [HarmonyPatch(typeof(Container), "CanBeRemoved")]
        static class Remove
        {
            /// <summary>
            /// Blocks removal of remains, or of an anvil whose target cell holds an item. Stock
            /// held only in the ZDO is left to the destroy patches.
            /// </summary>
            static void Postfix(Container __instance, ref bool __result)
            {
                if (Is(__instance) && (IsCache(__instance) || __instance.GetInventory().NrOfItems() > 0))
                    __result = false;
            }
        }
        [HarmonyPatch(typeof(Container), "StackAll")]
        static class Stack
        {
            /// <summary>
            /// Stack-all on an anvil is replaced by a leased loop that deposits every non-equipped
            /// stockable bag item, one stack at a time, each with its own commit and effect.
            /// </summary>
            static bool Prefix(Container __instance)
            {
                if (!Is(__instance)) return true;
                var c = __instance;
                Do(c, () =>
                {
                    var inv = Player.m_localPlayer.GetInventory();
                    foreach (var it in inv.GetAllItems().ToArray())
                        if (it?.m_dropPrefab != null && Defs.Stockable(it.m_dropPrefab.name)
                            && !it.m_equipped) Deposit(c, inv, it, it.m_stack);
                });
                return false;
            }
        }
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        static class Hover
        {
            /// <summary>
            /// Remains get their own label, and live anvils lose the game's empty tag.
            /// </summary>
            static void Postfix(Container __instance, ref string __result)
            {
                if (!Is(__instance)) return;
                if (IsCache(__instance)) { __result = L.Id("piece.runicanvil.cache", "Remains of a runic anvil"); return; }
                // The anvil keeps its stock outside the inventory, so the game's
                // "(empty)" tag is dropped from the hover text.
                string empty = Localization.instance != null
                    ? Localization.instance.Localize("$piece_container_empty") : "";
                __result = __result.Replace(" ( $piece_container_empty )", "").Replace(" ( " + empty + " )", "");
                int k = StageOf(__instance);
                // Stage 0 keeps the plain name; later stages append " · " and the stage label.
                if (k > 0) __result = __result.Replace(__instance.m_name, __instance.m_name + " · " + StageName(k));
            }
        }
    }
}
