/*
 * Support routines for a self-test suite. A family of recorders prints one indented line per check
 * and, on failure, adds a fail marker and bumps a counter held in a struct passed by ref, so
 * tallies survive across calls. Builders create item data, stat mods and smelting cases. Sampling
 * loops reseed fixed random generators so repeated runs give identical counts. Probes decode a
 * container's persisted item blob, or count live objects, so tests can compare what is stored or
 * spawned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct ot { public int bad; }
        private struct ow { public int bad; }
        /// <summary>
        /// Carry the potential affix definition, the item, and the shared random source that gep
        /// reads; passing them by ref lets successive enchant calls continue one generator's
        /// sequence.
        /// </summary>
        private struct pg { public PassiveTree.Loot.LootCatalog.AffixDef potDef; }
        private struct ph { public ItemDrop.ItemData ps; public System.Random prng; }
        private struct pq { public int bad; }
        private struct pw { public int bad; }
        private struct qm { public int bad; }
        private struct qn { public int bad; }
        private struct qs { public int bad; }
        private struct rl { public int bad; }
        private struct sf { public int bad; }
        private struct tc { public int bad; }
        private struct te { public int bad; }
        private struct uu { public int bad; }
        private struct uw { public int bad; }
        /// <summary>
        /// Records one check: a false ok increments the caller's counter and appends " ! FAIL",
        /// while a true ok prints the text unchanged after a two-space indent. The recorders below
        /// follow this shape and differ only in counter type, fail-marker spacing or prefix.
        /// </summary>
        static void gek(bool ok, string text, ref ot a)
        {
            if (!ok) a.bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        static void gel(bool ok, string text, ref ow a)
        {
            if (!ok) a.bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        static void geo(bool ok, string text, ref pb a)
        {
            if (!ok) a.bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        /// <summary>
        /// Re-enchants the item at one tier of the potential affix. It strips any existing
        /// potential affix first, so successive tiers replace rather than stack, then rolls a fresh
        /// one. It returns false after logging the roller's reason when Enchant yields null.
        /// </summary>
        static bool gep(string tierId, ref pg a, ref ph b)
        {
            GearEnvelope hd = GearEnvelope.Of(b.ps);
            // The removal is written back before Enchant so the item handed to the roller carries
            // no earlier potential affix.
            if (hd != null) { hd.Affixes.RemoveAll(f => f.Def == "gear.potential"); hd.Write(b.ps); }
            var pad = LootRoller.Enchant(b.ps, a.potDef, a.potDef.Tier(tierId), b.prng, out string why);
            if (pad == null) { Line("  enchant " + tierId + ": " + why); return false; }
            pad.Write(b.ps);
            // Called after the new envelope is written, so ItemAffixes works from the updated item
            // data.
            ItemAffixes.Invalidate(b.ps);
            return true;
        }

        static void geq(bool ok, string s, ref po a)
        {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        /// <summary>
        /// Spawns one of the named item as a world drop. The prefab's item data is cloned so the
        /// template is not altered. m_dropPrefab is set so the drop records its source prefab.
        /// Returns null when DropItem returns null.
        /// </summary>
        internal static GameObject ger(string id, Vector3 pos)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            var it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = prefab;
            var item = ItemDrop.DropItem(it, 1, pos, Quaternion.identity);
            return item?.gameObject;
        }

        /// <summary>
        /// Measures visual size as the diagonal of the union of all child mesh renderer bounds, or
        /// 0 with none; a single 1×2×2 box gives 3.
        /// </summary>
        internal static float ges(GameObject g)
        {
            var rs = g.GetComponentsInChildren<MeshRenderer>();
            if (rs.Length == 0) return 0f;
            // Starting from the first renderer's bounds keeps the union from including the world
            // origin; encapsulating rs[0] again in the loop changes nothing.
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b.size.magnitude;
        }

        static void geu(bool ok, string s, ref pq a)
        {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        static void gev(bool ok, string s, ref pw a)
        {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        static void gew(bool ok, string s, ref qa a)
        {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        static void gex(bool ok, string text, ref qg a)
        {
            if (!ok) a.bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        static void gey(bool ok, string s, ref qh a)
        {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Each affix becomes Id, an optional [Ref], "=" and the value to at most three decimals,
        /// joined by "; ". For example, Id dmg, Ref fire and value 0.12345 give "dmg[fire]=0.123".
        /// </summary>
        internal static string gez(ItemDrop.ItemData it)
        {
            return String.Join("; ", LootAffixes.Of(it).Select(r => r.Id + (r.Ref != null ? "[" + r.Ref + "]" : "") + "=" + r.Value.ToString("0.###")));
        }

        /// <summary>
        /// Lists only Id[Ref] pairs, without values, for comparing which affixes an item carries.
        /// </summary>
        internal static string gfa(ItemDrop.ItemData it)
        {
            return string.Join("; ", LootAffixes.Of(it).Select(r => r.Id + "[" + r.Ref + "]"));
        }

        /// <summary>
        /// Counts ordinary gear rows, excluding uniques and jewels, over 300 chest rolls at level
        /// 80 with quantity 3, after setting the optional entry to on. The seed 1380 is fixed, so
        /// two calls that differ only in on see the same random sequence and their counts are
        /// comparable.
        /// </summary>
        static int gfb(bool on, ref qh a, ref qj b)
        {
            if (b.entry != null) b.entry.Value = on;
            int n = 0;
            var prng = new System.Random(1380);
            for (int i = 0; i < 300; i++)
            {
                // A distinct EventId per roll gives each context its own identity; the player
                // supplies both the position and the gate.
                var c = new LootDrops.Context { Source = "chest", EventId = "selftest:" + i, Pos = a.p.transform.position, Level = 80, Gate = a.p, Quantity = 3f };
                var rs = LootDrops.Roll(c, prng);
                n += rs.Count(x => x.Gear && !x.Unique && !x.Jewel);
            }
            return n;
        }

        static void gfc(bool ok, string s, ref qm a)
        {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        static void gfd(bool ok, string text, ref qn a)
        {
            if (!ok) a.bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        static void gfe(bool ok, string text, ref qo a)
        {
            if (!ok) a.bad++;
            Line("  " + text + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Percent with at most one decimal in invariant culture: 0.125 gives "12.5%" and 0.1 gives
        /// "10%".
        /// </summary>
        internal static string gff(float v)
        {
            return (v * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// An empty subject list becomes null rather than an empty array.
        /// </summary>
        internal static Mod gfg(Stat s, float v, params Subject[] o)
        {
            return new Mod(s, v, false) { Form = Form.Inc, Overs = o.Length > 0 ? o : null };
        }

        /// <summary>
        /// Lands one 1-blunt hit from the player on the dummy and returns the crit chance
        /// CriticalHits recorded for it. It returns -2 when there is no dummy, and -1 when the hit
        /// recorded nothing.
        /// </summary>
        static float gfh(Skills.SkillType skill, bool ranged, ref qo a, ref qp b)
        {
            // Casting to UnityEngine.Object uses Unity's equality, so a destroyed dummy also
            // counts as null.
            if ((UnityEngine.Object)a.dummy == (UnityEngine.Object)null) return -2f;
            var hit = new HitData();
            hit.m_skill = skill; hit.m_ranged = ranged;
            hit.m_point = a.dummy.GetCenterPoint(); hit.m_dir = b.fwd;
            hit.m_damage.m_blunt = 1f;
            hit.SetAttacker(a.p);
            CriticalHits.Remember(hit, 1f, false);
            // Reset after Remember so any value read back was written during this Damage call.
            CriticalHits.LastChance = -1f;
            a.dummy.Damage(hit);
            return CriticalHits.LastChance;
        }

        /// <summary>
        /// Flattens a multi-line tip to one line with " | " separators; a missing tip becomes an
        /// empty string.
        /// </summary>
        static string gfi(string id, ref qp a)
        {
            return (a.view.ValueTip(id) ?? "").Replace("\n", " | ");
        }

        static void gfj(bool ok, string text, ref qs a)
        {
            if (!ok) a.bad++;
            Line("  " + text + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Whole-percent format: 0.256 gives "26%".
        /// </summary>
        internal static string gfk(float v)
        {
            return (v * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// No Form is set, so the mod keeps whatever form its constructor gives.
        /// </summary>
        internal static Mod gfl(Stat s, float v, params Subject[] o)
        {
            return new Mod(s, v, false) { Overs = o.Length > 0 ? o : null };
        }

        static void gfm(bool ok, string text, ref qu a)
        {
            if (!ok) a.bad++;
            Line("  " + text + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Reduces a localized template to a bare lowercase word by removing the {0} and {1}
        /// placeholders and trimming; if L.Id returns "Increased {0}", the result is "increased".
        /// </summary>
        internal static string gfn(string key, string en) { return L.Id(key, en).Replace("{0}", "").Replace("{1}", "").Trim().ToLowerInvariant(); }
        /// <summary>
        /// Unlike gfl, Overs keeps the array exactly as passed, even when it is empty.
        /// </summary>
        internal static Mod gfo(Stat s, float v, params Subject[] o) { return new Mod(s, v, false) { Overs = o }; }

        /// <summary>
        /// Sets the form on the same Mod instance and returns it, so the call can wrap a builder.
        /// </summary>
        internal static Mod gfp(Mod m) { m.Form = Form.More; return m; }

        internal static Mod gfq(Mod m) { m.Form = Form.Flat; return m; }

        /// <summary>
        /// Checks one stat row. The lowercased label must contain word, or, when word is null,
        /// contain neither the caller's reduced nor increased word. The value text must contain
        /// number, and both label and value must exist.
        /// </summary>
        static void gfr(string name, string id, string word, string number, ref qu a)
        {
            string label = a.view.RowLabel(id), offer = a.view.RowValue(id);
            var canary = (label ?? "").ToLowerInvariant();
            // Only the label is lowercased, so word must already be lowercase, as gfn produces.
            bool word_ok = word != null ? canary.Contains(word) : (!canary.Contains(a.reduced) && !canary.Contains(a.increased));
            gfm(label != null && word_ok && offer != null && offer.Contains(number),
                name + ": «" + label + "» = «" + offer + "» (word " + (word ?? AgNone) + ", number " + number + ")", ref a);
        }

        /// <summary>
        /// Shows a centered HUD message when the HUD exists, and logs the text either way.
        /// </summary>
        internal static void gfs(string s)
        {
            var hud = MessageHud.instance;
            if (hud != null) hud.ShowMessage(MessageHud.MessageType.Center, s, 0, null, false, true);
            Line("  show: " + s);
        }

        static void gft(bool ok, string text, ref rl a)
        {
            if (!ok) a.bad++;
            Line("  " + text + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Measures the duration that a fresh poison effect reaches after 60 damage is added. Any
        /// existing poison is removed first so it cannot affect the reading. The poison is removed
        /// again afterward so the probe leaves none behind. Returns 0 when the added effect is not
        /// SE_Poison.
        /// </summary>
        static float gfu(ref rn a)
        {
            a.sem.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            var se = a.sem.AddStatusEffect(SEMan.s_statusEffectPoison, true, 0, 0f, -1);
            var poison = se as SE_Poison;
            if (poison == null) return 0f;
            poison.AddDamage(60f);
            var ttl = poison.m_ttl;
            a.sem.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            return ttl;
        }

        /// <summary>
        /// Joins the shop's test row names with "|", giving one string for comparing row order.
        /// </summary>
        internal static string gfv()
        {
            return String.Join("|", Enumerable.Range(0, HallMapShopWindow.TestRows)
                .Select(i => HallMapShopWindow.TestRow(i).Name));
        }

        /// <summary>
        /// Counts live objects with that prefab name under both Projectile and Aoe, so an object
        /// carrying both components counts twice.
        /// </summary>
        internal static int gfw()
        {
            int projectiles = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None)
                .Count(x => x != null && Utils.GetPrefabName(x.gameObject) == "charred_fireball_aoe");
            int areas = UnityEngine.Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None)
                .Count(x => x != null && Utils.GetPrefabName(x.gameObject) == "charred_fireball_aoe");
            return projectiles + areas;
        }

        static void gfx(bool ok, string text, ref rv a)
        {
            if (!ok) a.bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        /// <summary>
        /// Builds a hit whose damage types hold distinct values, blunt 20 through spirit 90 plus 10
        /// generic, so the test can tell which ones were changed. It tags the hit as a swing or a
        /// slam, then runs the player's status-effect attack modifiers and, by reflection, the
        /// Prepare method of the nested Character_Damage type in XpSources.
        /// </summary>
        static HitData gfy(bool slam, ref rv a)
        {
            var hit = new HitData();
            hit.m_skill = a.axe.m_shared.m_skillType;
            hit.SetAttacker(a.p);
            hit.m_damage = new HitData.DamageTypes { m_blunt = 20f, m_slash = 30f, m_pierce = 40f, m_fire = 50f, m_frost = 60f, m_lightning = 70f, m_poison = 80f, m_spirit = 90f, m_damage = 10f };
            // The tag is popped in finally so the context stack stays balanced even if a modifier
            // or the reflected call throws.
            var tag = HitContext.Push(slam ? HitTag.GrassCutter : HitTag.Swing);
            try
            {
                a.p.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
                AccessTools.Method(AccessTools.Inner(typeof(XpSources), "Character_Damage"), "Prepare").Invoke(null, new object[] { a.target, hit });
            }
            finally { HitContext.Pop(tag); }
            return hit;
        }

        /// <summary>
        /// True when both slash and pierce damage are exactly zero.
        /// </summary>
        internal static bool gfz(HitData hit)
        {
            return hit.m_damage.m_slash == 0f && hit.m_damage.m_pierce == 0f;
        }

        internal static Mod gga(float v)
        {
            return new Mod(Stat.WorkSpeedPct, v, false) { Overs = new[] { Subject.Smelt } };
        }

        internal static Mod ggb()
        {
            return new Mod(Stat.ExtraChance, 1f, false) { Overs = new[] { Subject.Bar } };
        }

        /// <summary>
        /// Fills ore, fuel and product for four station prefabs, with the kiln taking no fuel. Any
        /// other prefab leaves all three unset.
        /// </summary>
        static SmeltCase ggc(string label, string prefab)
        {
            var c = new SmeltCase { Label = label, Prefab = prefab };
            switch (prefab)
            {
                case "smelter": c.Ore = "CopperOre"; c.Fuel = "Coal"; c.Product = "Copper"; break;
                case "charcoal_kiln": c.Ore = "Wood"; c.Fuel = null; c.Product = "Coal"; break;
                case "blastfurnace": c.Ore = "BlackMetalScrap"; c.Fuel = "Coal"; c.Product = "BlackMetal"; break;
                case "eitrrefinery": c.Ore = "Sap"; c.Fuel = "Softtissue"; c.Product = "Eitr"; break;
            }
            return c;
        }

        /// <summary>
        /// Snaps y to the solid height the zone system reports at this point; if none is found, the
        /// point is returned unchanged.
        /// </summary>
        internal static Vector3 ggd(Vector3 at)
        {
            float h;
            if (ZoneSystem.instance.GetSolidHeight(at, out h, 1000)) at.y = h;
            return at;
        }

        /// <summary>
        /// Same height snap as ggd.
        /// </summary>
        internal static Vector3 gge(Vector3 at)
        {
            float h;
            if (ZoneSystem.instance.GetSolidHeight(at, out h, 1000)) at.y = h;
            return at;
        }

        static void ggf(bool ok, string s, ref sf a)
        {
            if (!ok) a.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Each line goes both to the caller's builder and to Say.
        /// </summary>
        static void ggg(string s, ref si a)
        {
            a.sb.AppendLine(s);
            Say(s);
        }

        /// <summary>
        /// Places a stack of n at a grid position and guarantees a custom-data dictionary, so
        /// callers can add keys without a null check.
        /// </summary>
        internal static ItemDrop.ItemData ggh(string prefab, int n, Vector2i at)
        {
            var o = ObjectDB.instance.GetItemPrefab(prefab); var d = o.GetComponent<ItemDrop>();
            var it = d.m_itemData.Clone(); it.m_dropPrefab = o; it.m_stack = n; it.m_gridPos = at;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            return it;
        }

        /// <summary>
        /// Adds straight to the item list, bypassing slot search, then calls Changed so the
        /// inventory registers the edit.
        /// </summary>
        internal static void ggi(Inventory to, ItemDrop.ItemData it)
        {
            to.m_inventory.Add(it);
            to.Changed(false, false);
        }

        /// <summary>
        /// Unlike the other recorders, a pass appends " OK".
        /// </summary>
        static void ggj(bool ok, string text, ref tc a)
        {
            if (!ok) a.bad++;
            Line("  " + text + (ok ? " OK" : " ! FAIL"));
        }

        static void ggk(string what, bool ok, string got, ref te a)
        {
            if (!ok) a.bad++;
            Line("  t1131 " + what + ": " + got + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Counts SwordIron entries rather than stack sizes; returns 0 when the container or its
        /// inventory is missing.
        /// </summary>
        internal static int ggl(Container c)
        {
            if (c == null || c.GetInventory() == null) return 0;
            return c.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordIron");
        }

        internal static int ggm(Container c)  // items persisted in the chest's own ZDO
        {
            // Decoding the stored blob into a scratch 8×8 inventory reads what was saved, not the
            // live inventory; returns 0 when no blob exists.
            var raw = c.m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
            if (raw == null) return 0;
            var inv = new Inventory("z", null, 8, 8);
            inv.Load(new ZPackage(raw));
            return inv.NrOfItems();
        }

        /// <summary>
        /// Returns null when the prefab or its ItemDrop is missing; q sets the quality, defaulting
        /// to 1.
        /// </summary>
        internal static ItemDrop.ItemData ggn(string id, int q = 1)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_quality = q;
            return it;
        }

        internal static Mod ggo(Stat st)
        {
            return new Mod(st, 1f, false) { Form = Form.Flat };
        }

        /// <summary>
        /// This recorder prefixes PASS or FAIL instead of appending a marker.
        /// </summary>
        static void ggp(bool ok, string s, ref tz a)
        {
            if (!ok) a.bad++;
            Line("  " + (ok ? "PASS " : "FAIL ") + s);
        }

        internal static bool ggq(GameObject g)
        {
            return g != null && RunicBiomeKin.Species(g) == "Tick";
        }

        /// <summary>
        /// Estimates the fraction of 3000 draws for the slot that yield a Tick. Draws come either
        /// from the mist picker with a uniform roll, or from the Mistlands picker with a seed in
        /// 0..996. For example, 750 ticks gives 0.25.
        /// </summary>
        internal static float ggr(RunicBiomeKin.Slot slot, bool mist)
        {
            int n = 0;
            const int trials = 3000;
            for (int i = 0; i < trials; i++)
                if (ggq(mist ? BlightMist.MistKin(slot, UnityEngine.Random.value)
                    : RunicBiomeKin.For(Heightmap.Biome.Mistlands, slot, (uint)UnityEngine.Random.Range(0, 997)))) n++;
            return n / (float)trials;
        }

        /// <summary>
        /// Drops every occurrence of key and every empty item from a comma list: "a,,b,a" with key
        /// "a" gives "b".
        /// </summary>
        internal static string ggs(string raw, string key)
        {
            return string.Join(",", (raw ?? "").Split(',').Where(x => x.Length > 0 && x != key).ToArray());
        }

        /// <summary>
        /// Trims items, drops empty ones and removes duplicates.
        /// </summary>
        internal static HashSet<string> ggt(string v)
        {
            return new HashSet<string>((v ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
        }

        /// <summary>
        /// Compares each key from either dictionary as a set, ignoring order and duplicates; a key
        /// missing on one side is an empty set. For example, a {k:"x,y"} and b {k:"y, z"} give "k:
        /// -[x] +[z]".
        /// </summary>
        internal static string ggu(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            var diffs = new List<string>();
            foreach (var key in a.Keys.Union(b.Keys))
            {
                var before = ggt(a.TryGetValue(key, out var av) ? av : null);
                var after = ggt(b.TryGetValue(key, out var bv) ? bv : null);
                if (!before.SetEquals(after))
                    diffs.Add(key + ": -[" + string.Join(",", before.Except(after).ToArray()) + "] +[" + string.Join(",", after.Except(before).ToArray()) + "]");
            }
            return string.Join("; ", diffs.ToArray());
        }

        static void ggv(string prefab, ref uq a)
        {
            a.restore.Add((prefab, LootFilter.OfPrefab(prefab)));  // the user's toggles are theirs; put them back afterward
            LootFilter.Set(prefab, LootFilter.Group.Ignore);  // hide this kind for the run
        }

        /// <summary>
        /// Sorts by count descending, then by name, and joins with AgComma. For example, Wood 5,
        /// Coal 9 and Stone 5 give Coal 9, then Stone 5, then Wood 5.
        /// </summary>
        internal static string ggw(Dictionary<string, int> d)
        {
            return string.Join(AgComma, d.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key)
                .Select(kv => kv.Key + " " + kv.Value).ToArray());
        }

        /// <summary>
        /// Reseeds Unity's generator to 1148 so repeated runs return the same totals, summing the
        /// amounts per prefab name over 3000 generations and skipping null keys.
        /// </summary>
        static Dictionary<string, int> ggx(ref ur a)
        {
            var n = new Dictionary<string, int>();
            UnityEngine.Random.InitState(1148);
            for (int i = 0; i < 3000; i++)
                foreach (var k in a.cd.GenerateDropList())
                    if (k.Key != null) { n.TryGetValue(k.Key.name, out var c); n[k.Key.name] = c + k.Value; }
            return n;
        }

        /// <summary>
        /// Rolls 3000 Greyling kills with both generators seeded 1148. It tallies materialized
        /// drops per prefab before and after the list is handed to Unfiltered, and also totals the
        /// rolled rows. Each drop adds one to its tally, whatever its stack.
        /// </summary>
        static (Dictionary<string, int>, Dictionary<string, int>, int) ggy(ref uq a)
        {
            var mint = new Dictionary<string, int>();
            var doubled = new Dictionary<string, int>();
            int rows = 0;
            var prng = new System.Random(1148);
            UnityEngine.Random.InitState(1148);
            for (int i = 0; i < 3000; i++)
            {
                var c = new LootDrops.Context { Source = "creature", EventId = "t1148-" + i, Creature = "Greyling", Biome = "BlackForest", Level = 60, Gate = a.p, Pos = a.p.transform.position };
                var rs = LootDrops.Roll(c, prng);
                rows += rs.Count;
                var drops = LootDrops.Materialize(c, rs, prng);
                foreach (var d in drops) if (d?.m_dropPrefab != null) { mint.TryGetValue(d.m_dropPrefab.name, out var k); mint[d.m_dropPrefab.name] = k + 1; }
                LootDrops.Unfiltered(drops);
                // This second tally re-reads the same list after Unfiltered has received it.
                foreach (var d in drops) if (d?.m_dropPrefab != null) { doubled.TryGetValue(d.m_dropPrefab.name, out var k); doubled[d.m_dropPrefab.name] = k + 1; }
            }
            return (mint, doubled, rows);
        }

        static void ggz(string what, bool ok, string detail, ref uu a)
        {
            if (!ok) a.bad++;
            Line("  t1149 " + what + ": " + detail + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Strips angle-bracket tags: "&lt;b&gt;Iron&lt;/b&gt;" gives "Iron", and null gives an
        /// empty string.
        /// </summary>
        internal static string gha(string x) { return Regex.Replace(x ?? "", "<[^>]+>", ""); }

        static void ghb(string what, bool ok, string got, ref uw a)
        {
            if (!ok) a.bad++;
            Line("  t1157 " + what + ": " + got + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>
        /// Sums stack sizes, unlike ggl, which counts entries.
        /// </summary>
        internal static int ghc(Inventory inv, string name)
        {
            return inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name).Sum(i => i.m_stack);
        }

        /// <summary>
        /// Reads the saved item blob into a scratch 8×4 inventory and sums the stacks of the named
        /// prefab; returns 0 when no blob exists.
        /// </summary>
        internal static int ghd(Container c, string name)
        {
            var raw = c.m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
            if (raw == null) return 0;
            var inv = new Inventory("probe", null, 8, 4);
            inv.Load(new ZPackage(raw));
            return ghc(inv, name);
        }  // items persisted in the chest's own ZDO

        internal static ItemDrop.ItemData ghe(string prefab, int stack, int world)
        {
            var p = ObjectDB.instance.GetItemPrefab(prefab);
            if (p == null) return null;
            var it = p.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = p;
            it.m_stack = stack;
            // The byte cast keeps only the low eight bits, so 300 becomes 44.
            it.m_worldLevel = (byte)world;
            return it;
        }
    }
}
