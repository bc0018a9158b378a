/*
 * Registers this part's items in the game's item database by cloning existing game items and
 * recolouring them. For each alloy it makes an ore and an ingot, one runestone per glyph, and
 * three scroll items. Three Harmony postfixes (database awake, database copy and scene awake) each
 * call Safely, which runs Make. Make waits until the game's base items are loaded. Each item is
 * skipped when its id already exists, so repeated calls add nothing twice. The clones live under
 * one hidden, persistent parent object, and Smelting.Wire runs after every pass that gets past the
 * load check.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.RunicCraft
{
    /// <summary>Makes the game's items for this part: an ore of its own next to each alloy, the
    /// alloys themselves, the glyphs, each carved into a blank runestone, and the scrolls, so that
    /// the anvil's recipe calls for an actual thing. Cloned from the game's existing items rather
    /// than from nothing, which is what keeps the icon, the prefab and the description all in
    /// working order.</summary>
    public static class Materials
    {
        /// <summary>
        /// MemberwiseClone is protected, so it is reached through reflection to make a shallow copy
        /// of an item's shared data.
        /// </summary>
        private static readonly MethodInfo copy = AccessTools.Method(typeof(object), "MemberwiseClone");
        /// <summary>
        /// This is an inactive parent for all the cloned prefabs, created on first use and kept
        /// across scene loads, so the clones never appear or run in the world.
        /// </summary>
        private static GameObject shelf;
        /// <summary>
        /// Only the first exception is logged, so a failure that repeats on every hook does not
        /// flood the log.
        /// </summary>
        private static bool told;

        /// <summary>Where one alloy's ore comes from in the game, and the tint that sets it apart:
        /// colour alone is what tells one ore from another in the hand, and it must stay.</summary>
        private static Look OreLook(string id)
        {
            // An unknown id falls back to plain copper ore with no tint. Scale is left at 0 here,
            // which Item treats as no scaling.
            switch (id)
            {
                case "PT_OreThunderCopper":  return new Look { Base = "CopperOre",  Tint = new Color(1f, 0.82f, 0.35f), Glow = .25f };
                case "PT_OreRunebearingCopper": return new Look { Base = "CopperOre", Tint = new Color(0.85f, 0.45f, 0.35f), Glow = .2f };
                case "PT_OreArrowCopper":    return new Look { Base = "CopperOre",  Tint = new Color(0.55f, 0.85f, 0.95f), Glow = .3f };
                case "PT_OreHeavyTin":    return new Look { Base = "TinOre",  Tint = new Color(0.62f, 0.64f, 0.68f), Glow = 0f };
                case "PT_OreWindTin":       return new Look { Base = "TinOre",  Tint = new Color(0.9f, 0.92f, 0.85f), Glow = .05f };
                case "PT_OreScarletTin":  return new Look { Base = "TinOre",  Tint = new Color(0.95f, 0.3f, 0.28f), Glow = .35f };
                // A scale of .5 halves both the size and the offset of each direct child of the
                // cloned model.
                case "PT_OreBogScrap":       return new Look { Base = "IronScrap", Tint = new Color(0.55f, 0.7f, 0.45f), Glow = 0f, Scale = .5f };
                case "PT_OreBarrowSilver":         return new Look { Base = "SilverOre", Tint = new Color(0.95f, 0.88f, 0.7f), Glow = .15f };
                case "PT_OreFrostIron":   return new Look { Base = "IronScrap", Tint = new Color(0.65f, 0.85f, 1f), Glow = .3f };
                case "PT_OreWhisperSilver":    return new Look { Base = "SilverOre", Tint = new Color(0.75f, 0.55f, 1f), Glow = .4f };
                case "PT_OreHotIron":   return new Look { Base = "IronScrap", Tint = new Color(1f, 0.5f, 0.25f), Glow = .5f };
                default:                    return new Look { Base = "CopperOre", Tint = Color.white };
            }
        }
        /// <summary>Each alloy is an ingot of the base metal, so the item is still a thing of the world,
        /// only the colour changes.</summary>
        private static Look AlloyLook(string id)
        {
            // An unknown id falls back to an untinted bronze ingot.
            switch (id)
            {
                case "PT_AlloyEmberSteel":   return new Look { Base = "Iron",  Tint = new Color(1f, 0.45f, 0.25f), Glow = .45f };
                case "PT_AlloyRimeSteel":    return new Look { Base = "Iron",  Tint = new Color(0.65f, 0.88f, 1f), Glow = .3f };
                case "PT_AlloyThunderCopper":return new Look { Base = "Copper",Tint = new Color(1f, 0.85f, 0.4f), Glow = .3f };
                case "PT_AlloyBogBronze":    return new Look { Base = "Bronze",Tint = new Color(0.5f, 0.75f, 0.45f), Glow = .1f };
                case "PT_AlloyBarrowSilver":       return new Look { Base = "Silver",Tint = new Color(0.95f, 0.9f, 0.75f), Glow = .15f };
                case "PT_AlloyWarSteel":   return new Look { Base = "Iron",  Tint = new Color(0.85f, 0.35f, 0.3f), Glow = .15f };
                case "PT_AlloyFlyingRune": return new Look { Base = "Copper",Tint = new Color(0.5f, 0.9f, 1f), Glow = .35f };
                case "PT_AlloyWhisperSilver": return new Look { Base = "Silver",Tint = new Color(0.78f, 0.6f, 1f), Glow = .4f };
                case "PT_AlloyBastion":    return new Look { Base = "Tin",   Tint = new Color(0.7f, 0.72f, 0.78f), Glow = 0f };
                case "PT_AlloyAncestral":  return new Look { Base = "Bronze",Tint = new Color(0.95f, 0.55f, 0.4f), Glow = .2f };
                case "PT_AlloyWayfarer":   return new Look { Base = "Bronze",Tint = new Color(0.95f, 0.9f, 0.65f), Glow = .1f };
                default:                   return new Look { Base = "Bronze",Tint = Color.white };
            }
        }
        /// <summary>How a glyph glows on its blank stone, a colour of its own so they are not all
        /// the same one.</summary>
        private static Color GlyphGlow(string id)
        {
            // An unknown id gives white, which leaves the stone's colour unchanged.
            switch (id)
            {
                case "PT_GlyphBrokkr":    return new Color(1f, .82f, .30f);
                case "PT_GlyphThreeKnots":  return new Color(.7f, .45f, 1f);
                case "PT_GlyphNorns":    return new Color(.85f, .75f, 1f);
                case "PT_GlyphDepths":   return new Color(.25f, .4f, 1f);
                case "PT_GlyphEcho":  return new Color(.3f, .95f, .85f);
                case "PT_GlyphVoid":   return new Color(.95f, .9f, 1f);
                case "PT_GlyphMemory":    return new Color(.6f, .85f, 1f);
                case "PT_GlyphUnbindPrefix":  return new Color(1f, .55f, .25f);
                case "PT_GlyphUnbindSuffix":  return new Color(.35f, .9f, 1f);
                case "PT_GlyphCleansing":return new Color(.95f, .95f, .9f);
                case "PT_GlyphSifting":   return new Color(1f, .8f, .45f);
                case "PT_GlyphTempering": return new Color(1f, .5f, .2f);
                case "PT_GlyphLastHeat":  return new Color(1f, .3f, .15f);
                case "PT_GlyphDelay":     return new Color(.5f, 1f, .7f);
                case "PT_GlyphAscension": return new Color(1f, .95f, .4f);
                case "PT_GlyphReinforcement":  return new Color(.8f, .78f, .35f);
                default:             return Color.white;
            }
        }

        /// <summary>
        /// All three hooks come here, so a failure in any of them is caught and never stops the
        /// game's own startup.
        /// </summary>
        private static void Safely()
        {
            try { Make(); }
            catch (Exception e)
            {
                if (told) return;
                told = true;
                Plugin.Log?.LogError("[Рунный крафт] предметы: " + e);
            }
        }

        private static void Make()
        {
            var odb = ObjectDB.instance;
            // Cloning is only safe once the game's own items are in.
            if (odb == null || odb.m_items == null || odb.m_items.Count == 0
                || odb.GetItemPrefab("CopperOre") == null) return;
            // This counts only the items newly made on this pass. Ids that already existed add
            // nothing, so the info line below is written only when something was new.
            int made = 0;
            foreach (var a in Defs.Alloys)
            {
                var ore = OreLook(a.Ore);
                if (Item(odb, a.Ore, ore.Base, a.OreName, OreText(a), a.OreLore, 50, false, ore)) made++;
                var l = AlloyLook(a.Id);
                if (Item(odb, a.Id, l.Base, a.Name, AlloyText(a), a.Lore, 50, false, l)) made++;
            }
            foreach (var g in Defs.Glyphs)
            {
                // The glyph is cloned from the blank runestone when that item is already
                // registered, and from Flint otherwise. The tint moves a quarter of the way from
                // white toward the glow colour. For Brokkr, (1, .82, .30) gives a tint of (1,
                // .955, .825).
                var look = new Look
                {
                    Base = odb.GetItemPrefab("PT_BlankRunestone") != null ? "PT_BlankRunestone" : "Flint",
                    Tint = Color.Lerp(Color.white, GlyphGlow(g.Id), .25f), Glow = .6f,
                };
                // a glow of its own, separate from the tint of the stone.
                if (Item(odb, g.Id, look.Base, g.Name, GlyphText(g), g.Lore, 20, true, look, GlyphGlow(g.Id))) made++;
            }
            // The scrolls: one item for the whole game, the one in hand says which enchantment it opens.
            foreach (var s in new[] { ("PT_EnchantScroll", "Scroll of Enchantment", "Read on pickup: opens enchantments of its theme at the Runecarver Table.", new Color(1f, .92f, .72f), new Color(.35f, .9f, 1f)),
                                      ("PT_EnchantScrollExalted", "Scroll of Exalted Enchantment", "Read on pickup: opens the special T0 of one enchantment at the Runecarver Table.", new Color(1f, .95f, .8f), new Color(1f, .75f, .25f)),
                                      ("PT_EnchantScrollBoss", "Scroll of Ancient Will", "Read on pickup: opens a boss's enchantments at the Runecarver Table.", new Color(.7f, .6f, .5f), new Color(1f, .6f, .25f)) })
                if (Item(odb, s.Item1, "LeatherScraps", s.Item2, s.Item3, "", 1, true, new Look { Base = "LeatherScraps", Tint = s.Item4, Glow = .4f }, s.Item5))
                    made++;
            if (made > 0) Plugin.Log?.LogInfo("[Рунный крафт] предметов заведено " + made);
            // This is reached on every pass past the load check, even when made is 0.
            Smelting.Wire();
        }

        /// <summary>
        /// The ore's text names the alloy it smelts into, using the alloy's localized name.
        /// </summary>
        private static string OreText(AlloyDef a) =>
            string.Format(L.Id("runic.ore.text", "Smelts 1:1 into {0} at a smelter."), L.Id("item." + a.Id + ".name", a.Name));

        /// <summary>
        /// The built-in theme line is the default for the localized effect key.
        /// </summary>
        private static string AlloyText(AlloyDef a)
            => L.Id("item." + a.Id + ".effect", ThemeLine(a));
        private static string ThemeLine(AlloyDef a) =>
            "Runic anvil: its theme comes up far more often: about a third of property rolls, at least five times as likely. " +
            "Costs no potential; azurite dust +" + a.Dust;
        private static string GlyphText(GlyphDef g) => Craft.Effect(g);

        /// <summary>
        /// Returns true only when a new prefab was made and handed to Content. It returns false
        /// when the id is taken, when the base item is missing, or when the clone has no item data.
        /// </summary>
        private static bool Item(ObjectDB odb, string id, string baseId, string name, string text,
                                 string lore, int stack, bool teleport, Look look, Color? glow = null)
        {
            // An id that is already registered is left as it is, so repeated hook calls do not
            // make duplicates.
            if (odb.GetItemPrefab(id) != null) return false;
            var basePrefab = odb.GetItemPrefab(baseId);
            if (basePrefab == null) return false;
            if (shelf == null)
            {
                shelf = new GameObject("PT_RunicCraftShelf");
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
            }
            // Parented under the inactive shelf, the clone stays inactive in the hierarchy.
            var prefab = UnityEngine.Object.Instantiate(basePrefab, shelf.transform);
            prefab.name = id;
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop?.m_itemData?.m_shared == null)
            {
                // The half-made clone is removed, so nothing is left on the shelf.
                UnityEngine.Object.Destroy(prefab);
                return false;
            }
            // A clone of the item data still points at the same shared data, so that is copied
            // too: this keeps the item it was cloned from as it was.
            drop.m_itemData = drop.m_itemData.Clone();
            // The copy is shallow, so reference fields such as the icons array are still shared.
            // That is why the icons are replaced with a new array below rather than changed in
            // place.
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            var sd = drop.m_itemData.m_shared;
            sd.m_name = L.Id("item." + id + ".name", name);
            // The result is not stored. Only the name and the description are set on the shared
            // data.
            L.Id("item." + id + ".text", text);
            var flavour = string.IsNullOrEmpty(lore) ? "" : L.Id("item." + id + ".flavor", lore);
            // The description holds only the flavour text, in tinted italics. An item without lore
            // gets an empty description.
            sd.m_description = flavour.Length > 0 ? "<i><color=#b9a98a>" + flavour + "</color></i>" : "";
            sd.m_itemType = ItemDrop.ItemData.ItemType.Material;
            sd.m_maxStackSize = stack;
            sd.m_teleportable = teleport;
            sd.m_value = 0;
            // When no embedded icon is found under this name, the base item's icons stay in place.
            var icon = PassiveTree.UI.UiKit.LoadSprite("PassiveTree.item." + id + ".png", 100f);
            if (icon != null) sd.m_icons = new[] { icon };
            // Paint is skipped when the game runs without graphics. Without its own glow colour,
            // the item glows in its tint.
            if (!Env.Headless) Paint(prefab, look.Tint, glow ?? look.Tint, look.Glow);
            // A scale of 0 (unset) or 1 leaves the model unchanged. Only the direct children are
            // scaled, together with their positions.
            if (look.Scale > 0 && look.Scale != 1f)
                foreach (Transform t in prefab.transform)
                {
                    t.localScale = t.localScale * look.Scale;
                    t.localPosition = t.localPosition * look.Scale;
                }
            // The drop prefab points at the clone itself, so dropping the item spawns this new
            // prefab and not the base one.
            drop.m_itemData.m_dropPrefab = prefab;
            Content.Item(prefab);
            return true;
        }

        /// <summary>Tints every material so that two items cloned from the same ore are not the
        /// same colour: the colours are what tells them apart.</summary>
        private static void Paint(GameObject go, Color tint, Color glow, float power)
        {
            // Inactive children are included. Particle renderers are skipped, so effects keep
            // their own colours.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each slot gets a new material, so the base item and other clones sharing the
                    // original are not recoloured.
                    var m = new Material(mats[i]) { name = mats[i].name + "_" + go.name };
                    // Multiplying keeps the base texture's shading. For example, a white base with
                    // tint .5 becomes .5 grey.
                    if (m.HasProperty("_Color")) m.SetColor("_Color", m.GetColor("_Color") * tint);
                    if (power > 0 && m.HasProperty("_EmissionColor"))
                    {
                        // Emission is the glow colour scaled by power, and it is only turned on
                        // when power is above zero.
                        m.SetColor("_EmissionColor", glow * power);
                        m.EnableKeyword("_EMISSION");
                    }
                    UnityEngine.Object.DontDestroyOnLoad(m);
                    mats[i] = m;
                }
                // The renderer gets its array back with the new materials in it, which is how the
                // swapped materials reach the renderer.
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// All fields default to zero or null. A Scale of 0 means the model keeps its size.
        /// </summary>
        private struct Look { public string Base; public Color Tint; public float Glow; public float Scale; }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB
        {
            /// <summary>
            /// Low priority lets the other postfixes on this method run first, so their items are
            /// in place before cloning.
            /// </summary>
            [HarmonyPriority(HarmonyLib.Priority.Low)]
            private static void Postfix() => Materials.Safely();
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class CopyDB
        {
            /// <summary>
            /// The same hook runs after the database is copied, so the items are added to the new
            /// database as well.
            /// </summary>
            [HarmonyPriority(HarmonyLib.Priority.Low)]
            private static void Postfix() => Materials.Safely();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene
        {
            /// <summary>
            /// On scene awake the items get one more chance to be made, if the earlier hooks ran
            /// before the base items were loaded.
            /// </summary>
            [HarmonyPriority(HarmonyLib.Priority.Low)]
            private static void Postfix() => Materials.Safely();
        }
    }
}
