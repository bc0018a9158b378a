/*
 * Gives unique items their own look, keeps them out of crafting, and sends their repair through
 * stations that charge dust. UniqueLook loads each item's albedo and optional emission PNG from
 * embedded resources into a shared cache. It clones every prefab material whose main texture name
 * matches a stem and records each swap in Swapped. UniqueNoCraft decides what counts as unique,
 * filters those recipes out of the list and refuses a craft that still gets through. UniqueRepair
 * patches the game's repair checks and its one-item repair: worn uniques are recorded before the
 * game repairs, then each mended one is charged or rolled back, with the last refusal kept in
 * LastSaid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// A Unique carries its own artwork. This finds every material of the item's prefab that renders
    /// with the given texture and puts a picture of the item there instead. Material handles are shared
    /// by everything made from one recipe, so every such material is cloned first and the original left
    /// to the rest of the game.
    /// </summary>
    public static class UniqueLook
    {
        /// <summary>
        /// Cache keyed by kind and item, such as "albedo:Sword"; it lasts the whole session, and an
        /// entry whose texture has been destroyed is loaded again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> textures = new(StringComparer.Ordinal);

        /// <summary>The item → materials it replaced, so a prefab's swaps can be counted.</summary>
        public static readonly Dictionary<string, List<(string slot, Material shared, Material mine)>>
            Swapped = new(StringComparer.Ordinal);

        /// <summary>
        /// The artwork for an item, with `like`'s sampling settings. Cached, so every mesh wearing the
        /// item shares one copy. A missing file is reported.
        /// </summary>
        public static Texture2D Albedo(string key, Texture like) => Map("albedo", "_d", key, like, true);

        /// <summary>
        /// The item's glow, or null when it ships none; a unique without one is perfectly ordinary, so
        /// a missing file reports nothing.
        /// </summary>
        public static Texture2D Emission(string key, Texture like) => Map("emission",
                                                                          "_e",
                                                                          key,
                                                                          like,
                                                                          false);

        /// <summary>
        /// Looks in the cache first, then in the embedded resource named from kind and key: kind
        /// "emission" with key "Axe" reads "PassiveTree.unique.emission.Axe.png", is stored under
        /// "emission:Axe" and is named with the suffix "_e". A missing or undecodable file returns
        /// null and is not cached, so every later call looks the resource up again.
        /// </summary>
        static Texture2D Map(string kind, string suffix, string key, Texture like, bool required)
        {
            // Unity's null check also catches a cached texture destroyed elsewhere, so it is
            // rebuilt rather than handed out dead.
            if (textures.TryGetValue(kind + ":" + key, out Texture2D t) && t != null) return t;

            using (Stream s = typeof(UniqueLook).Assembly.GetManifestResourceStream("PassiveTree.unique."
                                                                                  + kind
                                                                                  + "."
                                                                                  + key
                                                                                  + ".png")) {
                if (s == null) {
                    // Only the albedo warns; a missing emission map is the normal case.
                    if (required) Plugin.Log?.LogWarning($"[Uniques] no texture {kind} {key}");
                    return null;
                }

                // The resource stream is copied into memory because the PNG loader takes a whole
                // byte array.
                var ms = new MemoryStream();
                s.CopyTo(ms);
                // Created with mipmaps so the Apply below can build them; the suffix tells albedo
                // from emission in the texture's name.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "PT_Unique_" + key + suffix };
                if (!UiKit.LoadPng(t, ms.ToArray(), false)) {
                    // A texture that failed to decode is destroyed at once, so no empty
                    // placeholder outlives the call.
                    UnityEngine.Object.Destroy(t);

                    return null;
                }

                // The material samples with the vanilla texel scale, so anything cheaper turns the
                // metal behind it into a stepped mosaic.
                if (like != null) {
                    t.filterMode = like.filterMode;
                    t.wrapMode = like.wrapMode;
                    t.anisoLevel = like.anisoLevel;
                }

                // Rebuilds the mipmaps and drops the CPU-side copy, so the pixels can no longer be
                // read or edited after this.
                t.Apply(true, true);
                // Kept across scene loads so that cached entries stay valid for every later prefab
                // that asks for them.
                UnityEngine.Object.DontDestroyOnLoad(t);
            }

            return textures[kind + ":" + key] = t;
        }

        /// <summary>
        /// True when the material's main texture name starts with the stem, ignoring case: stem
        /// "IronSword" matches "ironsword_d". A null material, a shader without _MainTex, or no
        /// texture set is never a source.
        /// </summary>
        static bool IsSource(Material m, string stem)
        {
            if (m == null || !m.HasProperty("_MainTex")) return false;

            Texture dye = m.GetTexture("_MainTex");

            return dye != null && dye.name.StartsWith(stem, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets the item's own artwork into every material of a prefab whose texture name starts with
        /// `stem`, on its renderers and on its armour material.
        /// </summary>
        public static void Retexture(
            GameObject go,
            ItemDrop.ItemData.SharedData sh,
            string key,
            string stem
        )
        {
            // Every matching slot is recorded, even one left on its original material because the
            // albedo was missing, so the logged count is of matches rather than of swaps.
            var swapped = new List<(string, Material, Material)>();

            // One clone per shared original no matter how many slots or meshes borrow it.
            var own = new Dictionary<Material, Material>();
            // Clones a donor once per Retexture call and reuses that clone for every later slot
            // that borrows the same donor. When the albedo cannot be loaded, the donor itself
            // comes back uncached, so the load is tried again for the next slot.
            Material Own(Material donor)
            {
                if (own.TryGetValue(donor, out Material m)) return m;

                Texture2D t = Albedo(key, donor.GetTexture("_MainTex"));
                if (t == null) return donor;

                m = new Material(donor) {
                    name = donor.name + " (" + go.name + ")",
                };
                m.SetTexture("_MainTex", t);

                // The emission map is looked for only when the shader has an emission slot; the
                // donor's own map, possibly null, lends its sampling settings.
                Texture2D e = m.HasProperty("_EmissionMap") ? Emission(key, donor.GetTexture("_EmissionMap")) : null;
                if (e != null) {
                    m.SetTexture("_EmissionMap", e);
                    // A white emission colour lets the map show at its own brightness, and the
                    // keyword switches on the shader's emission path, without which the map is
                    // ignored.
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white);
                    m.EnableKeyword("_EMISSION");
                }

                return own[donor] = m;
            }

            // Inactive children are included so that meshes switched on later are retextured too.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) {
                // sharedMaterials hands back a copy of the array, so edits take effect only when
                // the array is assigned back, which happens only if a slot really changed.
                Material[] ms = r.sharedMaterials;
                bool any = false;
                for (int i = 0; i < ms.Length; i++) {
                    if (!IsSource(ms[i], stem)) continue;
                    Material old = ms[i];
                    ms[i] = Own(old);
                    any |= ms[i] != old;
                    // The slot key is the renderer's path under the prefab plus the material
                    // index, for example "Body/Blade#1".
                    swapped.Add((Path(go.transform, r.transform) + "#" + i, old, ms[i]));
                }

                if (any) r.sharedMaterials = ms;
            }

            // The armour material sits on the shared item data rather than on a renderer, so it is
            // checked on its own.
            if (sh.m_armorMaterial != null && IsSource(sh.m_armorMaterial, stem)) {
                Material old = sh.m_armorMaterial;
                sh.m_armorMaterial = Own(old);
                swapped.Add(("m_armorMaterial", old, sh.m_armorMaterial));
            }

            // Retexturing a prefab with the same name again replaces its earlier record.
            Swapped[go.name] = swapped;
            Plugin.Log?.LogInfo($"[Uniques] {go.name}: retexture {key}, slots {swapped.Count}");
        }

        /// <summary>
        /// Joins the names from just below root down to t. A t equal to root gives an empty string,
        /// and a t outside root's hierarchy walks up to the top of the scene.
        /// </summary>
        static string Path(Transform root, Transform t)
        {
            var parts = new List<string>();
            for (; t != null && t != root; t = t.parent) parts.Insert(0, t.name);

            return string.Join("/", parts.ToArray());
        }
    }

    /// <summary>
    /// Uniques are one of a kind, so their recipes are hidden from the crafting list, and a craft of
    /// one that is still chosen is refused.
    /// </summary>
    public static class UniqueNoCraft
    {
        /// <summary>A Unique by its affix table, as a unique belt or jewel, or by its rolled rarity.</summary>
        public static bool IsUnique(ItemDrop item)
        {
            // Checks run from the static tables to the rolled rarity; a null item is never unique.
            if (item == null) return false;
            string prefab = item.gameObject.name;
            if (LootAffixes.HasUnique(prefab)) return true;

            // Unique belts, and jewels that drop at all, count as well.
            foreach (Belts.Kind b in Belts.All)
                if (b.Unique && b.Id == prefab) return true;
            foreach (Jewels.Kind j in Jewels.All)
                if (j.GlobalWeight > 0f && j.Id == prefab) return true;

            return Rarity.Of(item.m_itemData) == ItemRarity.Unique;
        }

        public static bool IsUnique(Recipe r) => r != null && IsUnique(r.m_item);

        // Mirror-vow jewels are kept out of crafting as well.
        static bool IsBlocked(Recipe r) => IsUnique(r) || Jewels.IsMirrorVow(r?.m_item?.gameObject.name);
        /// <summary>
        /// Counts unique recipes in the live database, leaving out the mirror-vow jewels that
        /// IsBlocked also hides; returns 0 before the database exists.
        /// </summary>
        public static int RecipesInDb()
        {
            int n = 0;
            ObjectDB db = ObjectDB.instance;
            if (db != null) {
                foreach (Recipe r in db.m_recipes) if (IsUnique(r)) n++;
            }

            return n;
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
        static class Available
        {
            static void Postfix(ref System.Collections.Generic.List<Recipe> available)
            {
                // Removes entries in place on the game's list, so every later reader of that list
                // sees the filtered recipes.
                available?.RemoveAll(IsBlocked);
            }
        }

        /// <summary>
        /// A second line, in case a blocked recipe is chosen anyway: the craft is refused with a reason.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        static class Craft
        {
            /// <summary>
            /// Returning false skips the game's DoCrafting entirely; returning true lets a craft
            /// that is not blocked go ahead untouched.
            /// </summary>
            static bool Prefix(InventoryGui __instance)
            {
                Recipe r = __instance != null ? __instance.m_craftRecipe : null;
                if (!IsBlocked(r)) return true;

                string why = Jewels.IsMirrorVow(r?.m_item?.gameObject.name)
                    ? L.Id("rune.why.mirror-facet", "Only the Great Rune of Fate can change these reflected properties")
                    : L.Id("loot.unique.no-craft", "A unique cannot be crafted");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, why);
                return false;
            }
        }
    }

    /// <summary>
    /// Repairs Uniques at a Rune Carver Table or a Runic Anvil, at a cost paid in azurite dust, and
    /// tells the player where when an ordinary station that repairs is used.
    /// </summary>
    public static class UniqueRepair
    {
        /// <summary>
        /// While this is set, the table's repair patches stand aside: Can reports uniques as not
        /// repairable, Have keeps the game's answer, and One records nothing to charge.
        /// </summary>
        internal static bool Auto;

        /// <summary>What a failed repair last said to the player.</summary>
        internal static string LastSaid;

        /// <summary>
        /// Guards RegisterHint, which runs after every ObjectDB.Awake, so the tooltip hint is added
        /// only once.
        /// </summary>
        static bool hintAdded;

        /// <summary>
        /// Azurite dust per repair, never below 0; 0 makes the repair free. Re-read on every repair.
        /// </summary>
        public static int Cost => Mathf.Max(0, Mathf.RoundToInt(Tunables.Of("unique.repair-dust")));

        /// <summary>A Unique that wears and has a durability to restore.</summary>
        public static bool Applies(ItemDrop.ItemData it) =>
            it?.m_shared != null && it.m_shared.m_useDurability && it.GetMaxDurability() > 0f
            && UniqueGear.Is(it);

        /// <summary>
        /// Worn means strictly below the maximum, so a unique at full durability is never offered
        /// for repair.
        /// </summary>
        public static bool Worn(ItemDrop.ItemData it) => Applies(it) && it.m_durability < it.GetMaxDurability();

        public static string Short(int n) => string.Format(L.Id("runic.why.dust",
                           "Not enough azurite dust: {0} needed")
                     , n);

        /// <summary>The repair counts only what this station is allowed to spend.</summary>
        public static int Stock(Player p, Container anvil) =>
            PassiveTree.RunicCraft.StationStock.Have(p,
                                                     "PT_AzuriteDust",
                                                     Near(anvil),
                                                     anvil);

        static PassiveTree.RunicCraft.StationStock.Near Near(Container anvil) =>
            anvil != null ? PassiveTree.RunicCraft.StationStock.Near.Anvil
                         : PassiveTree.RunicCraft.StationStock.Near.Table;

        /// <summary>
        /// Reads Cost once and checks the stock before paying, so a shortfall never takes part of
        /// the dust. The repair is free when Cost is 0 or the player's no-cost cheat is on. A null
        /// result from StationStock.Pay counts as failure and gives the same message as a short
        /// stock.
        /// </summary>
        static bool Pay(Player p, Container anvil, out string why)
        {
            why = null;
            int n = Cost;
            if (n <= 0 || p.NoCostCheat()) return true;
            if (Stock(p, anvil) < n) {
                why = Short(n);

                return false;
            }

            if (PassiveTree.RunicCraft.StationStock.Pay(p,
                                                        new[] { ("PT_AzuriteDust", n) },
                                                        Near(anvil),
                                                        anvil)
             != null)
                return true;

            why = Short(n);

            return false;
        }

        // Remembered as well as shown, so a refusal can be read back.
        static void Say(Player p, string text)
        {
            LastSaid = text;
            p.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Prefers the item already placed on the anvil. Otherwise it scans the local player's
        /// worn-item list and returns the first one Worn accepts, or null.
        /// </summary>
        public static ItemDrop.ItemData AtAnvil(Container c)
        {
            ItemDrop.ItemData it = PassiveTree.RunicCraft.Anvil.Target(c);
            if (Worn(it)) return it;

            // Otherwise the first worn Unique the local player carries.
            Player p = Player.m_localPlayer;
            if (p == null) return null;

            var list = new System.Collections.Generic.List<ItemDrop.ItemData>();
            p.GetInventory().GetWornItems(list);
            foreach (ItemDrop.ItemData w in list)
                if (Worn(w)) return w;

            return null;
        }

        /// <summary>
        /// Mends a worn Unique at the anvil once the dust is paid: durability up to
        /// `GetMaxDurability`, with crafting skill raised by the share that was mended.
        /// </summary>
        public static bool RepairAtAnvil(Container c, ItemDrop.ItemData it, out string why)
        {
            // Payment comes before mending, so a refused payment leaves durability untouched. The
            // skill gain is the share that was missing: durability 30 of 120 gives 1 - 0.25 =
            // 0.75.
            Player p = Player.m_localPlayer;
            why = null;
            if (p == null || !Worn(it)) return false;
            // The reason is stored so it can be read back, but it is not shown to the player here.
            if (!Pay(p, c, out why)) { LastSaid = why; return false; }

            p.RaiseSkill(Skills.SkillType.Crafting, 1f - it.m_durability / it.GetMaxDurability());
            it.m_durability = it.GetMaxDurability();
            // The container's inventory is marked changed, so its view refreshes, only when the
            // mended item is the one on this anvil.
            if (ReferenceEquals(PassiveTree.RunicCraft.Anvil.Target(c), it)) c.GetInventory().Changed(false, false);
            return true;
        }

        /// <summary>At a Rune Carver Table the player can use right now.</summary>
        static bool Usable(Player p)
        {
            CraftingStation cs = p.GetCurrentCraftingStation();

            return RuneCarverTable.Is(cs) && cs.CheckUsable(p, false);
        }

        /// <summary>
        /// Fills into when one is given, clearing it first, or a fresh list when into is null;
        /// returns true as soon as one worn unique is found.
        /// </summary>
        static bool AnyWorn(Player p, System.Collections.Generic.List<ItemDrop.ItemData> into)
        {
            var list = into ?? new(); list.Clear();
            p.GetInventory().GetWornItems(list);
            foreach (ItemDrop.ItemData it in list) if (Worn(it)) return true;

            return false;
        }

        static string Where() => string.Format(L.Id("ui.unique.repair.hint",
                                             "Repaired at a Runic Anvil or a Rune Carver Table for {0} azurite dust")
                                   , Cost);

        internal static void RegisterHint()
        {
            if (hintAdded) return;
            hintAdded = true;
            // The hint returns null for anything that is not a wearing unique, so only those
            // tooltips gain the line.
            ItemTooltip.UseHints.Add(it => { if (!Applies(it)) return null; return Where(); });
        }

        /// <summary>When the ordinary-station hint was last shown; it repeats at most every 30 s.</summary>
        internal static float HintAt = -999f;

        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CanRepair))]
        static class Can
        {
            /// <summary>
            /// Only uniques are touched, and the cheat keeps the game's own answer. Otherwise a
            /// unique is repairable only when Auto is off, the player is at the table, and the
            /// table's dust covers Cost; !(a &lt; b) is the same as a &gt;= b.
            /// </summary>
            static void Postfix(ItemDrop.ItemData item, ref bool __result)
            {
                if (!Applies(item)) return;
                Player p = Player.m_localPlayer;
                if (p == null || p.NoCostCheat()) return;

                // Only at the table, and only with the dust to pay for it.
                __result = !Auto && PassiveTree.RunicCraft.Anvil.AtTable(p)
                        && !(Stock(p, null) < Cost);
            }
        }

        // At a usable table, a worn Unique counts as something left to repair.
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.HaveRepairableItems))]
        static class Have
        {
            static void Postfix(ref bool __result)
            {
                // Only ever turns false into true, so other repairable items are never hidden.
                if (__result || Auto) return;
                Player p = Player.m_localPlayer;
                if (p == null || p.NoCostCheat() || !Usable(p)) return;
                if (AnyWorn(p, null)) __result = true;
            }
        }

        /// <summary>
        /// The game's own repair at the table: the worn Uniques are remembered before it runs, and
        /// each one it mended is paid for afterwards, or put back if the dust cannot be paid.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
        static class One
        {
            /// <summary>
            /// __state passes each worn unique and its durability before the repair on to the
            /// postfix; null means there is nothing to charge. With enough dust the game repairs as
            /// usual. When dust is short, CanRepair already refuses uniques through the Can patch,
            /// so the game goes on only if ordinary gear can be mended; otherwise the shortfall is
            /// said and the repair is skipped.
            /// </summary>
            static bool Prefix(
                InventoryGui __instance,
                out System.Collections.Generic.List<(ItemDrop.ItemData it, float before)> __state
            )
            {
                __state = null;
                Player p = Player.m_localPlayer;
                if (p == null || Auto || p.NoCostCheat() || !Usable(p)) return true;

                var list = new System.Collections.Generic.List<ItemDrop.ItemData>();
                p.GetInventory().GetWornItems(list);

                __state = new();
                foreach (ItemDrop.ItemData it in list)
                    if (Worn(it))
                        __state.Add((it, it.m_durability));
                if (__state.Count == 0) { __state = null; return true; }

                if (Stock(p, null) >= Cost) return true;

                // Short of dust: the game goes on if anything else can be repaired, else says why.
                foreach (ItemDrop.ItemData it in list)
                    if (__instance.CanRepair(it)) return true;

                Say(p, Short(Cost));

                return false;
            }

            /// <summary>
            /// Harmony also runs this after the prefix has skipped the repair, but then no
            /// durability moved and nothing is charged. The 0.001 margin ignores float noise. Each
            /// mended unique pays Cost separately: with Cost 5, two mended pieces and only 7 dust,
            /// the first is paid and the second goes back to its old durability while the shortfall
            /// is shown.
            /// </summary>
            static void Postfix(System.Collections.Generic.List<(ItemDrop.ItemData it, float before)> __state)
            {
                Player p = Player.m_localPlayer;
                if (p == null || __state == null) return;

                // Each piece that was mended is charged; one that cannot be paid for goes back.
                foreach (var (it, before) in __state) {
                    if (it.m_durability <= before + 0.001f) continue;
                    if (Pay(p, null, out string why)) continue;

                    it.m_durability = before;
                    Say(p, why);
                }
            }
        }

        /// <summary>
        /// At an ordinary station that repairs, tells a player carrying a worn Unique where it can be
        /// mended, at most every 30 s.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
        static class AtOrdinaryStation
        {
            static void Postfix(
                CraftingStation __instance,
                Humanoid user,
                bool repeat
            )
            {
                Player p = Player.m_localPlayer;
                // The hint shows only on a first interaction by the local player, at the station
                // they now use, which repairs and is not the table. At least 30 s must have passed
                // and they must carry a worn unique: with HintAt at 90 and Time.time at 100, the
                // hint is skipped.
                if (repeat || p == null || user != p || p.GetCurrentCraftingStation() != __instance
                 || !__instance.m_canRepair || RuneCarverTable.Is(__instance)
                 || Time.time - HintAt < 30f || !AnyWorn(p, null))
                    return;

                // HintAt moves only when the hint is shown; its starting value of -999 lets the
                // first one through at once.
                HintAt = Time.time;
                LastSaid = Where();
                p.Message(MessageHud.MessageType.TopLeft,
                          L.Id("ui.unique.repair.station", "Uniques are not repaired here.") + " " + LastSaid);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class Boot
        {
            /// <summary>
            /// Registering on every awake is harmless because RegisterHint adds the hint only once.
            /// </summary>
            static void Postfix() => RegisterHint();
        }
    }
}
