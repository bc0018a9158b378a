/*
 * Helpers for the in-game self-test steps. They place characters by moving both the transform and
 * the rigidbody, spawn prefabs, clone item data from prefabs, give and eat items, and read health,
 * status effects, affixes, stats, UI layout and visuals back as text. Every result reaches chat
 * through Line. The Expect overloads all follow one pattern: a failed check adds one to the bad
 * count of the context passed by ref and gets "! FAIL" appended to its printed line. Most helpers
 * take their shared test context as a ref parameter, so state moves with each call rather than
 * living in fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    /// <summary>In-game checks of the tree and loot effects, run from chat with `povselftest`.</summary>
    public static partial class SelfTest
    {
        // Closure state of the local checks below.
        private struct B2 { public int bad; }
        private struct B3 { public int bad; }
        private struct B5 { public int bad; }
        private struct B6 { public int bad; }
        private struct B7 { public int bad; }
        private struct B8 { public int bad; }
        private struct B9 { public int bad; }
        private struct FH { public Character foe; public Player p; }
        /// <summary>Turns the player and its look direction to face fwd.</summary>
        static void Face(ref S a) { a.p.transform.rotation = Quaternion.LookRotation(a.fwd); a.p.SetLookDir(a.fwd); }
        /// <summary>
        /// Blocking and the block timer are written straight to the player's fields, then Face
        /// turns the guard along fwd so hits from that side meet it; pair each use with Rest so
        /// later hits land on an open guard.
        /// </summary>
        static void HoldGuard(float timer, ref S a) { a.p.m_blocking = true; a.p.m_blockTimer = timer; Face(ref a); }
        /// <summary>
        /// Undoes Guard by clearing blocking and writing -1 into the timer.
        /// </summary>
        static void Rest(ref S a) { a.p.m_blocking = false; a.p.m_blockTimer = -1; }
        /// <summary>The stagger a 6-point hit from dir builds on c; c is healed back to full afterwards.</summary>
        static float Struck(Character c, Vector3 dir, ref S a)
        {
            // Zeroing first means the value read after the hit is this hit's stagger alone, not
            // whatever earlier hits left behind.
            c.m_staggerDamage = 0;
            Hit(c, dir, 6, false, ref a);
            // Read straight after the hit and before the heal, so each call leaves c at full
            // health and the next call starts from the same state.
            float pressure = c.m_staggerDamage;
            c.SetHealth(c.GetMaxHealth());
            return pressure;
        }

        /// <summary>Gives the player the food and eats it through Player.EatFood.</summary>
        static void FeedOn(string prefab, ref S a) { var f = Give(a.p, prefab); if (f != null) a.p.EatFood(f); }

        /// <summary>
        /// On failure the bad count rises and the line gets "! FAIL"; passing lines print with no
        /// marker. This overload and the B5 and B9 ones put two spaces before the marker, the rest
        /// put one.
        /// </summary>
        static void Expect(bool ok, string s, ref B a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        /// <summary>Lays poison pools, fire warnings and a frost rune around the pack, cast by the first mob.</summary>
        static void Pools(ref B a)
        {
            // Only the first mob is used as caster; with no mobs nothing is laid at all.
            var m = a.mobs.FirstOrDefault();
            if (m == null) return;
            // Offsets are taken from the pack centre along right and fwd: two poison pools sit to
            // the right, a third to the left and forward, the fire warnings to the left, and the
            // frost rune about 5 m ahead.
            RarityMods2.Visual.PoisonPool(m, a.pack + a.right * 5, 4, 40);
            RarityMods2.Visual.PoisonPool(m, a.pack + a.right * 7 + a.fwd * 2, 3.5f, 40);
            RarityMods2.Visual.PoisonPool(m, a.pack - a.right * 4 + a.fwd * 4, 3, 40);
            RarityMods2.Visual.Warn(m, a.pack - a.right * 5, 3.5f, 28, RarityMods2.Element.Fire);
            RarityMods2.Visual.Warn(m, a.pack - a.right * 6.5f + a.fwd * 2, 3, 28, RarityMods2.Element.Fire);
            RarityMods2.Visual.RuneAt(m, a.pack + a.fwd * 5 + a.right * 1.5f, 3, 28, RarityMods2.Element.Frost);
        }

        /// <summary>
        /// Same counting and printing as the other Expect overloads; the type of the ref argument
        /// picks which one runs.
        /// </summary>
        static void Expect(bool ok, string text, ref B2 a) { if (!ok) a.bad++; Line("  " + text + (ok ? "" : " ! FAIL")); }

        /// <summary>The damage multiplier from a strength-scaled damage mod, with an optional second flat damage mod.</summary>
        internal static float PackScale(float might, float v, float per, float other = 0)
        {
            // Strength goes in as a flat mod (false), and DamagePct as a mod drawn from
            // Stat.AttrStrength with step Per, so the damage part depends on might.
            var ms = new StatSet();
            ms.AddAll(new[] { new Mod(Stat.AttrStrength, might, false), new Mod(Stat.DamagePct, v, true) { From = AffixSource.Stat, Source = Stat.AttrStrength, Per = per } });
            // The second, unscaled DamagePct mod is added only when other is nonzero, so the
            // default call measures the strength-scaled mod alone.
            if (other != 0) ms.AddAll(new[] { new Mod(Stat.DamagePct, other, true) });
            // The result is whatever multiplier the StatSet folds from every DamagePct mod it
            // holds.
            return ms.MulOf(Stat.DamagePct);
        }

        /// <summary>
        /// Same counting and printing as the other Expect overloads.
        /// </summary>
        static void Expect(bool ok, string s, ref B5 a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        /// <summary>The number after "bolts drawn " in a tally line, -1 when there is none.</summary>
        internal static int Drawn(string n)
        { int i = n.IndexOf("bolts drawn "); if (i < 0) return -1; int.TryParse(n.Substring(i + 12).Split(';')[0].Trim(), out var v); return v; }

        /// <summary>
        /// Same counting and printing as the other Expect overloads.
        /// </summary>
        static void Expect(bool ok, string text, ref B6 a)
        { if (!ok) a.bad++; Line("  " + text + (ok ? "" : " ! FAIL")); }

        /// <summary>Puts a character where a test needs it: transform and body together, so neither keeps the old place.</summary>
        internal static void Place(Character c, Vector3 at)
        {
            // Setting only the transform would let the rigidbody carry its old position into the
            // next physics step.
            c.transform.position = at;
            var b = c.GetComponent<Rigidbody>();
            // Velocity is cleared as well, so a body already moving does not slide off the spot
            // before the test reads it.
            if (b != null) { b.position = at; b.velocity = Vector3.zero; }
        }

        /// <summary>
        /// A null character or one without a SEMan counts as not having the effect, rather than
        /// throwing.
        /// </summary>
        internal static bool Has(Character c, int hash) => c != null && c.GetSEMan() != null && c.GetSEMan().HaveStatusEffect(hash);

        /// <summary>Clears the wet and tarred effects off c.</summary>
        internal static void ClearHolds(Character c)
        {
            // A null character or a missing SEMan returns at once, with nothing removed.
            var m = c?.GetSEMan(); if (m == null) return;
            m.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            m.RemoveStatusEffect(SEMan.s_statusEffectTared, true);
        }

        /// <summary>How many of the rock's hit areas still have health.</summary>
        static int LiveAreas(ref M a) => a.rock.m_hitAreas.Count(b => b != null && b.m_health > 0);

        /// <summary>One line per element under t, down to four levels: position, size, anchors, pivot, components and sprite.</summary>
        internal static void DumpRects(Transform t, int depth)
        {
            // For a plain Transform r is null, so the position, size, anchor and pivot parts print
            // as empty.
            RectTransform r = t as RectTransform;
            // RectTransform and CanvasRenderer are left out because nearly every UI element
            // carries them and they would bury the rest.
            string comps = string.Join(",", t.GetComponents<Component>().Select(c => c.GetType().Name).Where(n => n != "RectTransform" && n != "CanvasRenderer"));
            var img = t.GetComponent<Image>();
            // Indent is two spaces per depth level. "(off)" reflects activeSelf, the element's own
            // flag, so a child hidden only by its parent still prints as on.
            Line("  " + new string(' ', depth * 2) + t.name + (t.gameObject.activeSelf ? "" : " (off)")
                + " pos " + (r?.anchoredPosition) + " size " + (r?.sizeDelta) + " anchors " + (r?.anchorMin) + "-" + (r?.anchorMax) + " pivot " + (r?.pivot)
                + " [" + comps + "]" + (img != null && img.sprite != null ? $" sprite {img.sprite.name}" : ""));
            // Children are visited at depth + 1 only while depth < 4, so a dump started at 0
            // prints its deepest lines at depth 4, eight spaces in.
            if (depth < 4) foreach (Transform c in t) DumpRects(c, depth + 1);
        }

        /// <summary>A float property of the material, "-" when it has none.</summary>
        static string MatVals(string n, ref MTV a) => a.m.HasProperty(n) ? a.m.GetFloat(n).ToString("0.##") : "-";

        /// <summary>The charge glow count in both hand sockets, side by side.</summary>
        static string Weapons(ref VW a)
        {
            // With no VisEquipment both sockets pass null to Visible, and each reads 0.
            var v = a.p.GetVisEquipment();
            return "right " + Visible(v?.m_rightHand) + ", left " + Visible(v?.m_leftHand);
        }

        /// <summary>How many objects under a socket are charge glows.</summary>
        internal static int Visible(Transform h) => h == null ? 0 : h.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith("PT_ChargeGlow"));

        /// <summary>A number with up to two decimals, culture-invariant.</summary>
        internal static string ValText(float v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>How the node's first mod reads with value v, keeping its form and shape.</summary>
        static string DescValue(float v, ref D a)
        {
            // The copy keeps the first mod's stat, Form and Overs but takes v times its Scale as
            // the value; for example v = 3 with Scale 0.5 reads as 1.5. The node must have at
            // least one mod.
            var m = new Mod(a.d.Mods[0].Stat, v * a.d.Mods[0].Scale, false) { Form = a.d.Mods[0].Form, Overs = a.d.Mods[0].Overs };
            // Shape fields are copied only when the mod has a shape, so an unshaped mod describes
            // with the defaults.
            if (a.d.Mods[0].HasShape) { var k = a.d.Mods[0].Shape; m.Gates = k.Gates; m.From = k.From; m.Source = k.Source; m.Per = k.Per; m.Count = k.Count; m.Cooldown = k.Cooldown; m.Cap = k.Cap; }
            return StatText.DescribeMod(m);
        }

        /// <summary>The Line() of every affix on a piece, in its own order.</summary>
        internal static string LinesOf(ItemDrop.ItemData it) => string.Join(" | ", LootAffixes.Of(it).Select(r => r.Def?.Line(r, false) ?? r.Id).ToArray());

        /// <summary>A→B along outgoing edges only, stopping at anything gated: the route the reader has to walk.</summary>
        internal static List<string> WalkRoute(string from, string to)
        {
            // Breadth-first search. prev maps each reached node to the node it was reached from,
            // and from maps to null, which is what ends the walk back.
            var prev = new Dictionary<string, string> { [from] = null };
            var q = new Queue<string>(); q.Enqueue(from);
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                // Breadth-first order means the first time to is dequeued it has been reached by
                // the fewest edges, so the search stops there.
                if (c == to) break;
                // from must be a key of Tree.Nodes. Neighbours are skipped if they are root,
                // already seen, unknown or gated, unless the gate is from itself. A gate can
                // therefore start a route but never sit inside or end one.
                foreach (var k in TreeTraversal.Outgoing(Tree.Nodes[c]))
                    if (k != "root" && !prev.ContainsKey(k) && Tree.Nodes.ContainsKey(k) && (!Tree.IsGate(k) || k == from)) { prev[k] = c; q.Enqueue(k); }
            }
            var path = new List<string>();
            // An unreached target gives an empty list. When from equals to, the result is just
            // [from].
            if (!prev.ContainsKey(to)) return path;
            // Walks back through prev to from's null, then reverses the list. For a→b→c, prev
            // holds c→b, b→a and a→null, so the list fills as c, b, a and comes out as a, b, c.
            for (var at = to; at != null; at = prev[at]) path.Add(at);
            path.Reverse();
            return path;
        }

        /// <summary>
        /// The player-side quantity and rarity bonuses go through ElementalBonuses.Read, while the
        /// chest pair below reads a.pr.Stats directly, so the two pairs can differ if one path adds
        /// terms the other lacks.
        /// </summary>
        static float QuantityBonus(ref F a) => ElementalBonuses.Read(a.p, Stat.ItemQuantityPct);
        static float RarityBonus(ref F a) => ElementalBonuses.Read(a.p, Stat.ItemRarityPct);
        static float ChestQuantityBonus(ref F a) => a.pr.Stats.Get(Stat.ChestQuantityPct);
        static float ChestRarityBonus(ref F a) => a.pr.Stats.Get(Stat.ChestRarityPct);

        /// <summary>The health left on a tree, rock or destructible, read from its ZDO; a split rock sums its hit areas. -2 with no object, -1 when none of these.</summary>
        static float HPOf(ref HP a)
        {
            // Component checks run in order (tree, rock, split rock, destructible) and the first
            // one found decides the result.
            if (a.go == null) return -2;
            // The ZDO value is read with the component's own m_health as the fallback when the ZDO
            // holds no health yet.
            var t = a.go.GetComponent<TreeBase>(); if (t != null) return t.m_nview.GetZDO().GetFloat(ZDOVars.s_health, t.m_health);
            var r = a.go.GetComponent<MineRock>(); if (r != null) return r.m_nview.GetZDO().GetFloat(ZDOVars.s_health, r.m_health);
            var m = a.go.GetComponent<MineRock5>();
            if (m != null)
            {
                // A split rock sums each area's local m_health field rather than a ZDO value;
                // areas at 50, 0 and 30 give 80.
                float sum = 0; for (int i = 0; i < m.m_hitAreas.Count; i++) sum += m.m_hitAreas[i].m_health;
                return sum;
            }
            // Anything that is none of the four types gives -1, which keeps it apart from -2 for a
            // missing object.
            var d = a.go.GetComponent<Destructible>(); return d != null ? d.m_nview.GetZDO().GetFloat(ZDOVars.s_health, d.m_health) : -1;
        }

        /// <summary>
        /// Stacks are summed by drop prefab name, so two stacks of 20 and 5 give 25. Items without
        /// a drop prefab are never counted.
        /// </summary>
        static int OwnedOf(string name, ref P a)
        {
            int n = 0;
            foreach (var it in a.p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == name) n += it.m_stack;
            return n;
        }

        /// <summary>How many of the named item the container holds.</summary>
        internal static int OwnedOf(Container c, string name)
        {
            // Same count as the inventory version, over the container's inventory instead.
            int n = 0;
            foreach (var it in c.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == name) n += it.m_stack;
            return n;
        }

        /// <summary>A copy of the loaded item with a stack of n.</summary>
        static ItemDrop.ItemData Staged(int n, ref RV a)
        { var wire = a.one.Clone(); wire.m_stack = n; return wire; }

        /// <summary>Every affix mod in the item's envelope, with its def (unless a jewel base) and tier; "-" without an envelope.</summary>
        internal static string RollsOf(ItemDrop.ItemData it)
        {
            var env = GearEnvelope.Of(it); if (env == null) return "-";
            // Each mod of each affix becomes its own entry, so an affix with three mods appears
            // three times with the same def and tier. Defs starting "jewel.base." print only tier
            // and text, without the "!def" prefix.
            var bits = new List<string>();
            foreach (var f in env.Affixes)
                for (int i = 0; i < f.Mods.Count; i++) bits.Add((f.Def != null && f.Def.StartsWith("jewel.base.") ? "" : "!" + f.Def + " ") + f.Tier + " " + StatText.DescribeMod(f.ModAt(i)));
            return string.Join(" | ", bits.ToArray());
        }

        /// <summary>Portal colour and model, then every renderer's materials, particle colours and lights under go.</summary>
        internal static void DumpVfx(GameObject go, string tag)
        {
            // Objects without a TeleportWorld print "-" for both colour and model.
            var tw = go.GetComponent<TeleportWorld>();
            Line("  " + tag + ": target colour " + (tw != null ? tw.m_colorTargetfound.ToString() : "-")
                + ", model " + (tw != null && tw.m_model != null ? tw.m_model.name + "/" + (tw.m_model as Renderer).sharedMaterial?.name : "-"));
            // Passing true includes inactive children, so disabled effects are listed too.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = new List<string>();
                foreach (var m in r.sharedMaterials) if (m != null) mats.Add(m.name + "[" + m.shader.name + "] tex " + (m.HasProperty("_MainTex") && m.mainTexture != null ? m.mainTexture.name : "-")
                    + (m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") != null ? " em " + m.GetTexture("_EmissionMap").name : "") + (m.HasProperty("_TintColor") ? " tint " + m.GetColor("_TintColor") : ""));
                // Only renderers that also carry a ParticleSystem add the start-colour range and
                // colour.
                var ps = r.GetComponent<ParticleSystem>();
                Line("    " + r.gameObject.name + " (" + r.GetType().Name + (ps != null ? ", start " + ps.main.startColor.colorMin + ".." + ps.main.startColor.colorMax + " / " + ps.main.startColor.color : "") + "): " + string.Join("; ", mats.ToArray()));
            }
            // Lights are listed after every renderer, inactive ones included.
            foreach (var l in go.GetComponentsInChildren<Light>(true)) Line("    light " + l.gameObject.name + " " + l.color);
        }

        /// <summary>The prefab's own item data, not a copy; null for an unknown name.</summary>
        internal static ItemDrop.ItemData VanillaItem(string name) { var pf = ObjectDB.instance.GetItemPrefab(name); return pf != null ? pf.GetComponent<ItemDrop>().m_itemData : null; }

        /// <summary>Lines the boars up in front of the player, 1.5 m out and 3.5 m apart.</summary>
        static void Square(ref K1 a)
        {
            // Boar i goes 1.5 + 3.5·i m ahead along the player's facing: 1.5, 5 and 8.5 m for the
            // first three. A null entry is skipped but keeps its slot, which leaves a gap in the
            // line.
            for (int i = 0; i < a.boars.Count; i++)
            {
                var b = a.boars[i];
                if (b == null) continue;
                var at = a.p.transform.position + a.p.transform.forward * (1.5f + 3.5f * i);
                b.transform.position = at;
                var rb = b.GetComponent<Rigidbody>();
                // The body's velocity is cleared so each boar stays where it was put.
                if (rb != null) { rb.position = at; rb.linearVelocity = Vector3.zero; }
            }
        }

        /// <summary>
        /// Null gives "-". Aoe, Projectile and ItemDrop are searched in children too, and each one
        /// found adds a part. The Aoe part names its status effect only when that string is not
        /// empty.
        /// </summary>
        internal static string DescribeRenown(GameObject go)
        {
            if (go == null) return "-";
            var bits = new List<string>();
            var aoe = go.GetComponentInChildren<Aoe>();
            if (aoe != null) bits.Add("Aoe dmg " + aoe.m_damage.GetTotalDamage().ToString("0.#") + " r " + aoe.m_radius.ToString("0.#") + (aoe.m_statusEffect != "" ? " se " + aoe.m_statusEffect : ""));
            var proj = go.GetComponentInChildren<Projectile>();
            if (proj != null) bits.Add("Projectile dmg " + proj.m_damage.GetTotalDamage().ToString("0.#"));
            if (go.GetComponentInChildren<ItemDrop>() != null) bits.Add("item");
            // When none of the three is present, the first four component type names other than
            // Transform stand in for the description.
            if (bits.Count == 0) bits.Add(string.Join("/", go.GetComponents<Component>().Select(c => c.GetType().Name).Where(n => n != "Transform").Take(4)));
            return go.name + " [" + string.Join("; ", bits) + "]";
        }

        /// <summary>A copy of the prefab's item at quality 1.</summary>
        internal static ItemDrop.ItemData CloneOf(string id)
        {
            // Unlike CloneOrNull there is no check here, so the id must name an existing item
            // prefab.
            var pf = ObjectDB.instance.GetItemPrefab(id);
            var d = pf.GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_dropPrefab = pf; d.m_quality = 1;
            return d;
        }

        /// <summary>The stamina a swing of the sledge would cost the player.</summary>
        static float SwingStamina(ref SL a)
        {
            // The shared attack is cloned so that setting the character and weapon on it leaves
            // the item's own attack unchanged.
            var atk = a.sledge.m_shared.m_attack.Clone();
            atk.m_character = a.p;
            atk.m_weapon = a.sledge;
            // GetAttackStamina is reached by name through Harmony's Traverse, which ignores
            // access, so a rename would not be caught at compile time.
            return Traverse.Create(atk).Method("GetAttackStamina").GetValue<float>();
        }

        /// <summary>A copy of the prefab's item at quality 1; null for an unknown id.</summary>
        internal static ItemDrop.ItemData CloneOrNull(string id)
        {
            // Same as CloneOf, except an unknown id returns null.
            var pf = ObjectDB.instance.GetItemPrefab(id);
            if (pf == null) return null;
            var d = pf.GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_dropPrefab = pf; d.m_quality = 1;
            return d;
        }

        /// <summary>Spawns the named prefab at the test spot plus off; null for an unknown name.</summary>
        static GameObject Spawn(string name, Vector3 off, ref SP a)
        {
            // Unknown names give null. The spawn lands at a.at plus off with no rotation.
            var pf = ZNetScene.instance.GetPrefab(name);
            return pf != null ? UnityEngine.Object.Instantiate(pf, a.at + off, Quaternion.identity) : null;
        }

        /// <summary>
        /// Only go is set; every other field of the hit point keeps its default.
        /// </summary>
        internal static Attack.HitPoint HitPointOf(GameObject g) => new Attack.HitPoint { go = g };

        /// <summary>
        /// Same counting and printing as the other Expect overloads.
        /// </summary>
        static void Expect(bool ok, string text, ref B3 a) { if (!ok) a.bad++; Line("  " + text + (ok ? "" : " ! FAIL")); }

        static void Expect(bool ok, string text, ref B7 a) { if (!ok) a.bad++; Line("  " + text + (ok ? "" : " ! FAIL")); }

        static void Expect(bool ok, string text, ref B8 a) { if (!ok) a.bad++; Line("  " + text + (ok ? "" : " ! FAIL")); }

        static void Expect(bool ok, string s, ref B9 a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        /// <summary>The flat distance from at to the closest busy spot, and what is there.</summary>
        static float Nearest(Vector3 at, out string what, ref BZ a)
        {
            // Starting at float.MaxValue means an empty busy list returns MaxValue and leaves what
            // as "".
            float best = float.MaxValue;
            what = "";
            foreach (var (spot, tag) in a.busy)
            {
                var d = spot - at;
                // Height is dropped, so only ground distance counts: a spot at (3, 10, 4) measured
                // from (0, 0, 0) is 5 away.
                d.y = 0;
                // The comparison is strict, so on a tie the earlier spot in the list wins.
                if (d.magnitude < best) { best = d.magnitude; what = tag; }
            }
            return best;
        }

        /// <summary>Gives the item already identified.</summary>
        internal static ItemDrop.ItemData GiveKnown(Player who, string prefab)
        {
            // Removing the "pt.unid" key is all the identifying done here. An item with no custom
            // data comes back as it was.
            var it = GiveRaw(who, prefab);
            if (it != null && it.m_customData != null) it.m_customData.Remove("pt.unid");
            return it;
        }

        /// <summary>The first value of the named affix on the item, zero when it has none.</summary>
        internal static float AffixValue(ItemDrop.ItemData it, string affix)
        {
            // Takes the first affix whose Def matches. No envelope, no match, or a match with no
            // mods all give 0.
            var f = GearEnvelope.Of(it)?.Affixes.FirstOrDefault(x => x.Def == affix);
            return f == null || f.Mods.Count <= 0 ? 0f : f.Mods[0].Value;
        }

        /// <summary>The value of the item's first implicit, zero when it has none.</summary>
        internal static int ImplicitTier(ItemDrop.ItemData it)
        {
            // Returns the second element of the first entry that Implicits.Of gives back; an empty
            // list gives 0.
            var l = Implicits.Of(it);
            return l.Count > 0 ? l[0].Item2 : 0;
        }

        /// <summary>Deals a 40-fire periodic burn to the foe at 2000 health and hands back the hit it made.</summary>
        static void Burn(out HitData h, ref FH a)
        {
            // Health is set to 2000 first, so the burn lands on a known amount however earlier
            // steps left the foe.
            a.foe.SetHealth(2000);
            PassiveTree.Gems.GemHits.DealPeriodic(a.foe, a.p, new HitData.DamageTypes { m_fire = 40 }, HitData.HitType.Burning, null);
            // The hit is read back from GemHits.LastPeriodic, so h describes this burn only if no
            // other periodic hit runs between the two lines.
            h = PassiveTree.Gems.GemHits.LastPeriodic;
        }
    }
}
