/*
 * Creates rune item prefabs at runtime by cloning a base or pouch item under a hidden, persistent
 * parent, renaming it, rewriting its shared data and then giving it a model, a tint or a new
 * scale. Three Harmony postfixes call Safely, which runs Make and logs only the first exception.
 * Make skips any id that already has a prefab, so running it from all three hooks adds only the
 * missing items. Make then always calls Recipes, so recipes are rebuilt on every run. Shrink and
 * Paint adjust the clone's geometry and materials.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Runes
    {
    /// <summary>
    /// Inactive parent, created once and kept across scene loads, so every clone under it stays
    /// inactive in the hierarchy.
    /// </summary>
    private static GameObject shelf;

    /// <summary>
    /// Kinds with no model whose id contains one of these four substrings are built from the Pouch
    /// item and scaled by PouchScale.
    /// </summary>
    private static bool Pouched(Kind k)
    {
        return k.Model == null &&
               (k.Id.Contains("Dust") || k.Id.Contains("Essence") || k.Id.Contains("Sigil") || k.Id.Contains("Punch"));
    }

    /// <summary>
    /// Set on the first failure, so later exceptions from any hook are swallowed without logging.
    /// </summary>
    private static bool told;

    /// <summary>
    /// Keeps an exception from Make out of the patched game method.
    /// </summary>
    private static void Safely()
    {
        try
        {
            Make();
        }
        catch (Exception e)
        {
            if (!told)
            {
                told = true;
                Plugin.Log?.LogError("Runes: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDB_Awake
    {
        private static void Postfix()
        {
            Safely();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    private static class ObjectDB_CopyOtherDB
    {
        private static void Postfix()
        {
            Safely();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class ZNetScene_Awake
    {
        private static void Postfix()
        {
            Safely();
        }
    }

    // Creates the rune items that do not exist yet. Runs after ObjectDB Awake,
    // ObjectDB CopyOtherDB and ZNetScene Awake.

    private static void Make()
    {
        ObjectDB db = ObjectDB.instance;
        // Does nothing until the item database is filled and the Base prefab is registered.
        if (db == null || db.m_items == null || db.m_items.Count == 0) return;
        if (db.GetItemPrefab(Base) == null) return;

        int made = 0;
        foreach (Kind k in All)
        {
            if (db.GetItemPrefab(k.Id) != null) continue;
            bool pouch = Pouched(k);
            // Pouch kinds clone Pouch, and other kinds clone their own BaseItem or fall back to
            // Base.
            GameObject baseItem = db.GetItemPrefab(pouch ? Pouch : (k.BaseItem ?? Base));
            if (baseItem == null) continue;
            if (shelf == null)
            {
                shelf = new GameObject("PT_RuneShelf");
                shelf.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(shelf);
            }

            GameObject go = UnityEngine.Object.Instantiate(baseItem, shelf.transform);
            go.name = k.Id;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            // A clone without ItemDrop item data is destroyed and skipped.
            if (drop?.m_itemData?.m_shared == null)
            {
                UnityEngine.Object.Destroy(go);
                continue;
            }

            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
            s.m_name = L.Id("item." + k.Id + ".name", k.Name);
            s.m_description = string.IsNullOrEmpty(k.Flavor) ? "" : L.Id("item." + k.Id + ".flavor", k.Flavor);
            s.m_itemType = ItemDrop.ItemData.ItemType.Material;
            s.m_maxStackSize = k.Stack;
            s.m_value = 0;
            s.m_teleportable = true;
            // If no sprite is found, the icons inherited from the base item stay.
            Sprite icon = UiKit.LoadSprite("PassiveTree.item." + k.Id + ".png", 100f);
            if (icon != null) s.m_icons = new[] { icon };

            // A model takes precedence over a tint, and pouches are never tinted.
            if (k.Model != null) ModelSwap.Dress(go, k.Model, 0f, k.Name);
            else if (k.Tint.HasValue && !pouch) Paint(go, k.Tint.Value);
            // For example, a kind with its own BaseItem, no model and Scale 0.5 has its children
            // and colliders halved, while a Scale near 1 skips Shrink.
            if (pouch) Shrink(go, PouchScale);
            else if (k.Model == null && k.BaseItem != null && !Mathf.Approximately(k.Scale, 1f)) Shrink(go, k.Scale);

            // Model kinds are scaled here instead, on the mesh child named after the model. Bright
            // sets red, with green and blue at 97.5 percent, so Bright 0.8 gives (0.8, 0.78,
            // 0.78).
            MeshRenderer mr = go.transform.Find("PT_Model_" + k.Model)?.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                mr.transform.localScale *= k.Scale;
                mr.transform.localPosition *= k.Scale;
                Material m = mr.sharedMaterial;
                if (m != null && m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.08f);
                if (m != null && m.HasProperty("_Color"))
                    m.SetColor("_Color", new Color(k.Bright, k.Bright * 0.975f, k.Bright * 0.975f));
            }

            // Dropping the item spawns this clone.
            drop.m_itemData.m_dropPrefab = go;
            Content.Item(go);
            made++;
        }

        // Recipes runs even when nothing new was made.
        if (made > 0) Plugin.Log?.LogInfo("Runes: рун заведено " + made);
        Recipes(db);
    }

    // Scales the copied model and its colliders by the given factor (dust pouches, resized items).

    private static void Shrink(GameObject go, float k)
    {
        // Only direct children are scaled. A child at (0,1,0) with k 0.5 moves to (0,0.5,0) at
        // half size.
        foreach (Transform t in go.transform)
        {
            t.localScale *= k;
            t.localPosition *= k;
        }

        // Only colliders on the root are resized; collider types other than these three keep their
        // size.
        foreach (Collider c in go.GetComponents<Collider>())
            if (c is BoxCollider b) { b.size *= k; b.center *= k; }
            else if (c is SphereCollider sp) { sp.radius *= k; sp.center *= k; }
            else if (c is CapsuleCollider cap) { cap.radius *= k; cap.height *= k; cap.center *= k; }
    }

    // Tints copies of the item's materials, so the shared originals stay untouched.

    private static void Paint(GameObject go, Color tint)
    {
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers keep their materials, and inactive children are included.
            if (r is ParticleSystemRenderer) continue;
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                Material copy = new Material(mats[i]) { name = mats[i].name + "_" + go.name };
                // For a red tint (1,0,0), the lerp gives (1,0.3,0.3) and the 1.25 factor gives
                // (1.25,0.375,0.375). Alpha also becomes 1.25.
                if (copy.HasProperty("_Color")) copy.SetColor("_Color", Color.Lerp(Color.white, tint, 0.7f) * 1.25f);
                if (copy.HasProperty("_EmissionColor"))
                {
                    copy.SetColor("_EmissionColor", tint * 0.35f);
                    copy.EnableKeyword("_EMISSION");
                }

                UnityEngine.Object.DontDestroyOnLoad(copy);
                mats[i] = copy;
            }

            r.sharedMaterials = mats;
        }
    }
}
}
