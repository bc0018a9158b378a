/*
 * Helpers for the self-test routines: they build stat mods, parse status strings, count and look
 * up items, place or clear things in the world, print UI, portal and object details through Line,
 * and find paths in the passive tree. The methods share no state with each other. Some read or
 * write game-wide singletons such as ObjectDB.instance, ZoneSystem.instance and the
 * CreatureRarity.ModsOff setting. Item builders differ in whether they clone the prefab's data,
 * check for a missing prefab and reset durability.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Scans the merchant rows in order and compares each with == against the given item; returns
    /// the first matching index, or -1 when no row holds it.
    /// </summary>
    internal static int MerchantRowOf(ItemDrop.ItemData it)
    {
        for (int i = 0; i < MerchantsUi.RowCount; i++)
        {
            if (MerchantsUi.RowItem(i) == it)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Builds the same mod as MinionLimitFlat: a flat Stat.Limit that applies only to
    /// Subject.Minion.
    /// </summary>
    internal static Mod MinionLimit(float n)
    {
        return new Mod(Stat.Limit, n, false) { Form = Form.Flat, Overs = new[] { Subject.Minion } };
    }

    /// <summary>
    /// Increased-form reservation efficiency that applies only to minions.
    /// </summary>
    internal static Mod MinionReservationEfficiency(float v)
    {
        return new Mod(Stat.ReservationEfficiencyPct, v, false) { Form = Form.Inc, Overs = new[] { Subject.Minion } };
    }

    internal static Mod MinionLimitFlat(float n)
    {
        return new Mod(Stat.Limit, n, false) { Form = Form.Flat, Overs = new[] { Subject.Minion } };
    }

    /// <summary>
    /// Returns the cover amount and the under-roof flag from Cover.GetCoverForPoint, passing 0.5f
    /// as its last argument.
    /// </summary>
    internal static (float, bool) CoverAt(Vector3 at)
    {
        Cover.GetCoverForPoint(at, out float cover, out bool underRoof, 0.5f);
        return (cover, underRoof);
    }

    /// <summary>
    /// Parses the text before the first slash as an invariant-culture float, so "12.5/True" gives
    /// 12.5. Null, no slash or an unparsable first part gives -1, which looks the same as a real
    /// reading of -1.
    /// </summary>
    internal static float LeadingNumber(string s)
    {
        if (s == null || !s.Contains('/') || !float.TryParse(s.Split('/')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
        {
            return -1f;
        }
        return value;
    }

    /// <summary>
    /// Checks the second slash-separated field for an exact, case-sensitive "True": "3/True/x" is
    /// true, "3/true" and "3" are false.
    /// </summary>
    internal static bool SecondIsTrue(string s)
    {
        return s != null && s.Split('/').Length > 1 && s.Split('/')[1] == "True";
    }

    internal static Transform SaddlePoint(GameObject g)
    {
        return g.GetComponent<Tameable>()?.m_saddle?.m_attachPoint;
    }

    /// <summary>
    /// Vector3 is a struct, so only the local copy changes. When no solid height is found, the
    /// position comes back unchanged.
    /// </summary>
    internal static Vector3 Grounded(Vector3 at)
    {
        if (ZoneSystem.instance.GetSolidHeight(at, out float height, 1000))
        {
            at.y = height;
        }
        return at;
    }

    /// <summary>
    /// Counts registered rarity mods whose bit is set in mods and whose group is g; each entry of
    /// All is tested on its own.
    /// </summary>
    internal static int CountInGroup(RarityMods.Mod mods, RarityMods.ModGroup g)
    {
        return RarityMods.All().Count(m => (mods & m.Bit) != 0 && RarityMods.GroupOf(m.Bit) == g);
    }

    internal static int CountMods(RarityMods.Mod mods)
    {
        return RarityMods.All().Count(m => (mods & m.Bit) != 0);
    }

    /// <summary>
    /// Mathf.RoundToInt sends halves to the even integer, so a tunable of 2.5 gives 2 and 3.5 gives
    /// 4.
    /// </summary>
    internal static int KnobInt(string knob)
    {
        return Mathf.RoundToInt(Tunables.Of(knob));
    }

    internal static void ClearAround(Vector3 at, float reach)
    {
        // ToArray fixes the list of nearby characters before any Gone4 call. Null entries and
        // players are skipped.
        foreach (Character c in RarityMods2.Around(at, reach).ToArray())
        {
            if (c != null && !(c is Player))
            {
                Gone4(c);
            }
        }
    }

    /// <summary>
    /// Turns a keep-list into the ModsOff setting by joining, with AgComma, the id of every
    /// registered mod not in keep. Repeated ids collapse in the set, ids that aren't registered
    /// have no effect, and an empty keep lists every mod.
    /// </summary>
    internal static void KeepOnly(IEnumerable<string> keep)
    {
        HashSet<string> kept = new HashSet<string>(keep);
        CreatureRarity.ModsOff.Value = string.Join(AgComma, RarityMods.All().Select(m => m.Id).Where(id => !kept.Contains(id)));
    }

    /// <summary>
    /// Puts a might attribute and a DamagePct mod scaled by AttrMight at the given per into a fresh
    /// StatSet, and returns that set's DamagePct multiplier. When other is 0 no extra DamagePct mod
    /// is added.
    /// </summary>
    internal static float MightMultiplier(float might, float v, float per, float other = 0f)
    {
        StatSet set = new StatSet();
        set.AddAll(new[]
        {
            new Mod(Stat.AttrMight, might, false),
            new Mod(Stat.DamagePct, v, true) { From = AffixSource.Stat, Source = Stat.AttrMight, Per = per }
        });
        if (other != 0f)
        {
            set.AddAll(new[] { new Mod(Stat.DamagePct, other, true) });
        }
        return set.MulOf(Stat.DamagePct);
    }

    /// <summary>
    /// Reads the integer after "bolts drawn " (12 characters) up to the next semicolon, so "x;
    /// bolts drawn 3; y" gives 3. A missing marker gives -1. Unparsable text gives 0, because the
    /// TryParse result is ignored and its out value stays 0.
    /// </summary>
    internal static int BoltsDrawn(string n)
    {
        int idx = n.IndexOf("bolts drawn ");
        if (idx < 0)
        {
            return -1;
        }
        int.TryParse(n.Substring(idx + 12).Split(';')[0].Trim(), out int count);
        return count;
    }

    /// <summary>
    /// Prints one indented line per transform, two spaces per depth level. A transform that isn't a
    /// RectTransform prints empty layout values, because a null nullable prints as "". Inactive
    /// objects are marked "(off)" but still walked. Called with depth 0, it lists five levels:
    /// children are visited only below depth 4.
    /// </summary>
    internal static void DumpRect(Transform t, int depth)
    {
        RectTransform rect = t as RectTransform;
        string components = string.Join(",", t.GetComponents<Component>()
            .Select(c => c.GetType().Name)
            .Where(n => n != "RectTransform" && n != "CanvasRenderer"));
        Image image = t.GetComponent<Image>();
        Line("  " + new string(' ', depth * 2) + t.name + (t.gameObject.activeSelf ? "" : " (off)")
            + " pos " + (rect?.anchoredPosition).ToString()
            + " size " + (rect?.sizeDelta).ToString()
            + " anchors " + (rect?.anchorMin).ToString()
            + "-" + (rect?.anchorMax).ToString()
            + " pivot " + (rect?.pivot).ToString()
            + " [" + components + "]"
            + (image != null && image.sprite != null ? " sprite " + image.sprite.name : ""));
        if (depth < 4)
        {
            foreach (Transform child in t)
            {
                DumpRect(child, depth + 1);
            }
        }
    }

    /// <summary>
    /// Counts transforms named with the PT_ChargeGlow prefix, including h itself.
    /// GetComponentsInChildren without an argument skips inactive objects. A null h gives 0.
    /// </summary>
    internal static int GlowCount(Transform h)
    {
        if (h != null)
        {
            return h.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("PT_ChargeGlow"));
        }
        return 0;
    }

    /// <summary>
    /// Tags are stripped first. Backslashes are escaped before quotes so the backslashes added for
    /// quotes aren't doubled. A null becomes "" inside the quotes.
    /// </summary>
    internal static string Quote(string x)
    {
        return "\"" + PassiveTree.UI.ItemTooltip.StripTags(x ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// At most two decimals with trailing zeros dropped, in invariant culture: 1.5f gives "1.5" and
    /// 2f gives "2".
    /// </summary>
    internal static string Num(float v)
    {
        return v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each affix roll is written by its Def's Line method; a roll with no Def falls back to its
    /// Id.
    /// </summary>
    internal static string AffixLines(ItemDrop.ItemData it)
    {
        return string.Join(" | ", LootAffixes.Of(it).Select(r => r.Def?.Line(r, false) ?? r.Id).ToArray());
    }

    /// <summary>
    /// Breadth-first search, so the path has the fewest edges. The previous map is both the visited
    /// set and the back-pointer table, and from maps to null to end the walk back. Search skips
    /// "root", nodes already seen, ids missing from Tree.Nodes, and gates other than from. from
    /// must be a key of Tree.Nodes.
    /// </summary>
    internal static List<string> PathBetween(string from, string to)
    {
        Dictionary<string, string> previous = new Dictionary<string, string> { [from] = null };
        Queue<string> queue = new Queue<string>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            string current = queue.Dequeue();
            if (current == to)
            {
                break;
            }
            foreach (string next in TreeTraversal.Outgoing(Tree.Nodes[current]))
            {
                if (next != "root" && !previous.ContainsKey(next) && Tree.Nodes.ContainsKey(next)
                    && (!Tree.IsGate(next) || next == from))
                {
                    previous[next] = current;
                    queue.Enqueue(next);
                }
            }
        }
        List<string> path = new List<string>();
        // Unreachable targets give an empty list; from == to gives just [from].
        if (!previous.ContainsKey(to))
        {
            return path;
        }
        // Walks back-pointers from the target until the null entry for from, then reverses the
        // list into from-to-target order.
        for (string step = to; step != null; step = previous[step])
        {
            path.Add(step);
        }
        path.Reverse();
        return path;
    }

    /// <summary>
    /// Adds up the stack sizes of items whose drop prefab name matches exactly; items without a
    /// drop prefab are skipped.
    /// </summary>
    internal static int CountIn(Container c, string name)
    {
        int total = 0;
        foreach (ItemDrop.ItemData item in c.GetInventory().GetAllItems())
        {
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == name)
            {
                total += item.m_stack;
            }
        }
        return total;
    }

    internal static string EnvelopeLines(ItemDrop.ItemData it)
    {
        PassiveTree.Loot.GearEnvelope envelope = PassiveTree.Loot.GearEnvelope.Of(it);
        if (envelope == null)
        {
            return "-";
        }
        List<string> lines = new List<string>();
        foreach (PassiveTree.Loot.GearEnvelope.Affix affix in envelope.Affixes)
        {
            for (int i = 0; i < affix.Mods.Count; i++)
            {
                // Adds one entry per mod of each affix. Defs not starting with "jewel.base." get a
                // "!Def " prefix, and a null Def yields "! ".
                lines.Add((affix.Def != null && affix.Def.StartsWith("jewel.base.") ? "" : "!" + affix.Def + " ")
                    + affix.Tier + " " + StatText.DescribeMod(affix.ModAt(i)));
            }
        }
        return string.Join(" | ", lines.ToArray());
    }

    /// <summary>
    /// Prints the portal's target colour and model, then every renderer, including inactive ones,
    /// with its materials, then each light. The HasProperty checks keep texture and tint reads to
    /// shaders that declare those properties.
    /// </summary>
    internal static void DumpPortal(GameObject go, string tag)
    {
        TeleportWorld portal = go.GetComponent<TeleportWorld>();
        Line("  " + tag + ": target colour " + (portal != null ? portal.m_colorTargetfound.ToString() : "-")
            + ", model " + (portal != null && portal.m_model != null
                ? portal.m_model.name + "/" + ((Renderer)portal.m_model).sharedMaterial?.name
                : "-"));
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            List<string> materials = new List<string>();
            foreach (Material mat in renderer.sharedMaterials)
            {
                if (mat != null)
                {
                    materials.Add(mat.name + "[" + mat.shader.name + "] tex "
                        + (mat.HasProperty("_MainTex") && mat.mainTexture != null ? mat.mainTexture.name : "-")
                        + (mat.HasProperty("_EmissionMap") && mat.GetTexture("_EmissionMap") != null ? " em " + mat.GetTexture("_EmissionMap").name : "")
                        + (mat.HasProperty("_TintColor") ? " tint " + mat.GetColor("_TintColor").ToString() : ""));
                }
            }
            ParticleSystem particles = renderer.GetComponent<ParticleSystem>();
            Line("    " + renderer.gameObject.name + " (" + renderer.GetType().Name
                + (particles != null
                    ? ", start " + particles.main.startColor.colorMin.ToString() + ".." + particles.main.startColor.colorMax.ToString() + " / " + particles.main.startColor.color.ToString()
                    : "")
                + "): " + string.Join("; ", materials.ToArray()));
        }
        foreach (Light light in go.GetComponentsInChildren<Light>(true))
        {
            Line("    light " + light.gameObject.name + " " + light.color.ToString());
        }
    }

    /// <summary>
    /// Hands back the prefab's own ItemData without cloning it, unlike the three builders below;
    /// gives null for an unknown name.
    /// </summary>
    internal static ItemDrop.ItemData PrefabItem(string name)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null)
        {
            return null;
        }
        return prefab.GetComponent<ItemDrop>().m_itemData;
    }

    /// <summary>
    /// Summarises an object by any Aoe, Projectile or ItemDrop found on it or its children.
    /// </summary>
    internal static string Describe(GameObject go)
    {
        if (go == null)
        {
            return "-";
        }
        List<string> parts = new List<string>();
        Aoe aoe = go.GetComponentInChildren<Aoe>();
        if (aoe != null)
        {
            parts.Add("Aoe dmg " + aoe.m_damage.GetTotalDamage().ToString("0.#") + " r " + aoe.m_radius.ToString("0.#")
                + (aoe.m_statusEffect != "" ? " se " + aoe.m_statusEffect : ""));
        }
        Projectile projectile = go.GetComponentInChildren<Projectile>();
        if (projectile != null)
        {
            parts.Add("Projectile dmg " + projectile.m_damage.GetTotalDamage().ToString("0.#"));
        }
        if (go.GetComponentInChildren<ItemDrop>() != null)
        {
            parts.Add("item");
        }
        // With none of those found, it uses up to four component type names instead, leaving out
        // Transform.
        if (parts.Count == 0)
        {
            parts.Add(string.Join("/", go.GetComponents<Component>()
                .Select(c => c.GetType().Name)
                .Where(n => n != "Transform")
                .Take(4)));
        }
        return go.name + " [" + string.Join("; ", parts) + "]";
    }

    /// <summary>
    /// Clones the prefab's data, links the drop prefab, sets quality 1 and fills durability to the
    /// maximum for that quality; an unknown id gives null.
    /// </summary>
    internal static ItemDrop.ItemData FreshItem(string id)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
        if (prefab == null)
        {
            return null;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = 1;
        item.m_durability = item.GetMaxDurability();
        return item;
    }

    /// <summary>
    /// Expects id to name an existing item prefab; it does not check for null before GetComponent.
    /// </summary>
    internal static ItemDrop.ItemData NewItem(string id)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = 1;
        return item;
    }

    /// <summary>
    /// Same as FreshItem but leaves durability at the cloned value.
    /// </summary>
    internal static ItemDrop.ItemData MakeItem(string id)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
        if (prefab == null)
        {
            return null;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = 1;
        return item;
    }

    /// <summary>
    /// Only go is set; every other HitPoint field keeps its default.
    /// </summary>
    internal static Attack.HitPoint HitAt(GameObject g)
    {
        return new Attack.HitPoint { go = g };
    }
}
