/*
 * Stages fixtures for the in-game self-tests and reads their results back. The many small check
 * helpers share one pattern: each takes a per-test scope struct by ref, adds to its bad counter on
 * a failed check and writes an indented line, so a test can report its failure total at the end.
 * Builder helpers make items, drops, gems in board cells, loot rolls, hits and smelter cases.
 * Reader helpers turn tooltips, affixes, damage, durations and status effects into short strings
 * or numbers for those lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections;
using HarmonyLib;
using Jotunn.Managers;
using BepInEx;
using UnityEngine;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.Encounters.HallMaps;
using Selnotix.Api;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private class anq { public int bad; }
        private class anx { public Inventory inv; public string rune; }
        private class aoj { public int bad; }
        private class aok { public int bad; }
        private class aom { public int bad; }
        private class aop { public int bad; }
        private class aos { public PassiveTree.Loot.LootCatalog.AffixDef potDef; }
        private class aot { public ItemDrop.ItemData ps; public System.Random prng; }
        private class aox { public int bad; }
        private class aoy { public int bad; }
        private class apa { public int bad; }
        private class apd { public int bad; }
        private class apk { public int bad; }
        private class apw { public int bad; }
        private class apx { public int bad; }
        private class aqe { public int bad; public Player p; }
        private class aqh { public int bad; }
        private class aqw { public int bad; }
        internal static System.Collections.IEnumerator jke(Character c)
        {
            // The hit is aimed at the character's centre and carries ten million generic damage,
            // far above ordinary health, so one call is meant to finish the target.
            var h = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.down };
            h.m_damage.m_damage = 1e7f;
            c.Damage(h);
            yield return W(2f);
        }

        static void jkf(bool ok, string s, ref SelfTest.anq scope)
        {
            // A failed check is counted in the caller's scope before logging, so the tally
            // survives after this helper returns; passing lines get no suffix.
            if (!ok) scope.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        internal static string jkg(Rings.Kind k)
        {
            // The game's stable string hash gives the same number for the same Id in every
            // session, unlike string.GetHashCode, so the decimal text can be compared across runs.
            return k.Id.GetStableHashCode().ToString();
        }

        internal static bool jkh(Vector3 at, Vector3 dir, float dist)
        {
            // The ray starts 0.06 units along dir so it does not begin inside the surface at `at`;
            // trigger colliders are ignored, and true means nothing solid lies within dist.
            return !Physics.Raycast(at + dir * 0.06f, dir, dist, int.MinValue, QueryTriggerInteraction.Ignore);
        }

        static void jki(string s, ref SelfTest.ant scope)
        {
            // Each line goes both into the scope's text buffer and out through Say, so the report
            // can be read on screen and collected afterwards.
            scope.sb.AppendLine(s);
            SelfTest.Say(s);
        }

        internal static string jkj(ItemDrop.ItemData it)
        {
            List<string> lines = new List<string>();
            // Rich-text tags are stripped by the regex, so "<color=red>+5</color> fire" logs as
            // "+5 fire"; implicits show their min-max range, affixes their lower-cased place and,
            // only when Tier is non-empty, the tier in brackets.
            foreach (ImplicitInfo im in Items.Implicits(it))
                lines.Add("  implicit: " + Regex.Replace(im.Text, "<[^>]+>", "")
                    + string.Format("  ({0}-{1})", im.Min, im.Max));
            foreach (AffixInfo p in Items.Affixes(it))
                lines.Add("  " + p.Place.ToString().ToLower() + ": " + Regex.Replace(p.Text, "<[^>]+>", "")
                    + (p.Tier.Length > 0 ? "  [" + p.Tier + "]" : ""));
            // An item with no implicits and no affixes yields an empty string.
            return String.Join("\n", lines);
        }

        static void jkk(string s, ref SelfTest.anv scope)
        {
            scope.sb.AppendLine(s);
            SelfTest.Say(s);
        }

        internal static string jkl(Rings.Kind k)
        {
            return k.Id.GetStableHashCode().ToString();
        }

        static void jkm(ref SelfTest.anv scope)
        {
            // Walks all six ring seats; each finger bone is found by a depth-first search under
            // the player's transform.
            for (int seat = 0; seat < 6; ++seat)
            {
                Transform f = Utils.FindChild(scope.p.transform, Rings.FingerOfSeat(seat), Utils.IterativeSearchType.DepthFirst);
                Transform ring = f != null ? f.Find("PT_WornRing") : null;
                // A missing finger bone and a finger without a PT_WornRing child are both reported
                // as NO RING, and that seat is skipped.
                if (ring == null) { jkk($"  seat {seat} {Rings.FingerOfSeat(seat)}: NO RING", ref scope); continue; }
                // The next bone is the finger's first child that is not the ring, so when the ring
                // sits at index 0 and a second child exists, index 1 is used.
                Transform last = f.GetChild(0) == ring && f.childCount > 1 ? f.GetChild(1) : f.GetChild(0);
                Mesh m = ring.GetComponent<MeshFilter>().sharedMesh;
                // The returned vector holds the hole centre in x, y, z and its radius in w, in the
                // mesh's local space.
                Vector4 hole = Rings.Hole(m, m.bounds);
                Vector3 centre = ring.TransformPoint(new Vector3(hole.x, hole.y, hole.z));
                Vector3 along = (last.position - f.position).normalized;
                // rel is the hole centre measured from the finger base; proj removes its part
                // along the bone, leaving the sideways offset, and outAxis is the ring's local
                // forward in world space.
                Vector3 rel = centre - f.position, proj = rel - along * Vector3.Dot(rel, along), outAxis = ring.TransformDirection(Vector3.forward);
                // The hole radius is brought to world size with the ring's x scale; bone is the
                // distance from this finger bone to the next one.
                float r = hole.w * ring.lossyScale.x, bone = (last.position - f.position).magnitude;
                // Metres are printed as millimetres; the along figure is the centre's projection
                // over bone length, guarded against a zero-length bone, so 10 mm along a 40 mm
                // bone prints 0.25; gem·up is 1 when the ring's forward points straight up.
                jkk($"  seat {seat} {Rings.FingerOfSeat(seat)}: {m.name}, hole r {r*1000f:F1} mm, bone {bone*1000f:F1} mm, centre {Vector3.Dot(rel, along)/Mathf.Max(1e-6f,bone):F2} along / {proj.magnitude*1000f:F1} mm off the bone, gem·up {Vector3.Dot(outAxis, Vector3.up):F2}", ref scope);
            }
        }

        static void jkn(string s, ref SelfTest.anw scope)
        {
            scope.sb.AppendLine(s);
            SelfTest.Say(s);
        }

        internal static float jko()
        {
            // Reads the current player's fire resistance from their live stats.
            return Resistances.Of(Progress.Current.Stats, Subject.Fire, 0.0f);
        }

        internal static string jkp(string chosen, params string[] owned)
        {
            // Arguments are passed in the order ColourOf takes them, owned set first.
            return Badges.ColourOf(owned, chosen);
        }

        static ItemDrop.ItemData jkq(string id, [Optional, DefaultParameterValue(1)] int n, ref SelfTest.anx scope)
        {
            // Adds n of the prefab to the test inventory at quality 1, variant 0, with crafter id
            // 0 and an empty crafter name.
            return scope.inv.AddItem(id, n, 1, 0, 0L, "");
        }

        internal static RoomDef jkr(ItemDrop.ItemData it)
        {
            return HallMapItems.DefOf(it);
        }

        // A new item of that prefab.
        internal static ItemDrop.ItemData jks(string id)
        {
            // An unknown id gives no prefab, and GetComponent on null then throws, so callers must
            // pass a registered item name.
            GameObject go = ObjectDB.instance.GetItemPrefab(id);
            // Cloning keeps the prefab's shared item data untouched while the test changes this
            // copy.
            ItemDrop.ItemData it = go.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = go;
            it.m_stack = 1;
            return it;
        }

        static bool jkt(ItemDrop.ItemData it, out string why, ref SelfTest.anx scope)
        {
            // Identifies the item with the scope's inventory and rune; the second out value is
            // discarded, so only success and the reason text reach the caller.
            return Identify.ApplyIn(scope.inv, scope.rune, it, out why, out _);
        }

        static void jku(bool ok, string text, ref SelfTest.aoa scope)
        {
            if (!ok) scope.bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        static void jkv(Vector3 at, ref SelfTest.aoa scope)
        {
            HuginFlight.PutRavenForTest(at);
            // Reflection reaches private static members: nextReach is set to 0 first, then
            // ShowReach runs for the scope's player.
            AccessTools.Field(typeof(HuginFlight), "nextReach").SetValue(null, 0f);
            AccessTools.Method(typeof(HuginFlight), "ShowReach").Invoke(null, new object[] { scope.p });
        }

        static bool jkw(ref SelfTest.aoa scope, ref SelfTest.aob inner)
        {
            // The stored method is invoked statically with the player and ship piece; the result
            // is unboxed, so anything other than a bool throws.
            return (bool)inner.method.Invoke(null, new object[] { scope.p, inner.shipPiece });
        }

        static void jkx(bool ok, string s, ref SelfTest.aoj scope)
        {
            if (!ok) scope.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        static void jky(bool ok, string text, ref SelfTest.aok scope)
        {
            if (!ok) scope.bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        static void jkz(bool ok, string text, ref SelfTest.aom scope)
        {
            if (!ok) scope.bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        static void jla(bool ok, string text, ref SelfTest.aop scope)
        {
            if (!ok) scope.bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        static bool jlb(string tierId, ref SelfTest.aos scope, ref SelfTest.aot inner)
        {
            var env = Loot.GearEnvelope.Of(inner.ps);
            if (env != null)
            {
                // Existing gear.potential affixes are removed and written back first, so the
                // enchant starts from an item carrying none.
                env.Affixes.RemoveAll(f => f.Def == "gear.potential"); env.Write(inner.ps);
            }
            var r = Loot.LootRoller.Enchant(inner.ps, scope.potDef, scope.potDef.Tier(tierId), inner.prng, out string why);
            // A refused enchant logs the tier and reason and returns false; on success the roll is
            // written and the item's cached affixes are invalidated so later reads see it.
            if (r == null) { Line("  enchant " + tierId + ": " + why); return false; }
            r.Write(inner.ps); ItemAffixes.Invalidate(inner.ps); return true;
        }

        static void jlc(bool ok, string s, ref SelfTest.aox scope)
        {
            if (!ok) scope.bad++;
            Line("  " + s + (!ok ? " ! FAIL" : ""));
        }

        internal static GameObject jld(string id, Vector3 pos)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // Spawns a one-item world drop with identity rotation; null comes back when DropItem
            // returns nothing.
            return ItemDrop.DropItem(item, 1, pos, Quaternion.identity)?.gameObject;
        }

        internal static float jle(GameObject g)
        {
            MeshRenderer[] rs = g.GetComponentsInChildren<MeshRenderer>();
            // An object without mesh renderers measures 0.
            if (rs.Length == 0) return 0;
            // Starting from the first renderer's bounds, not default bounds, keeps the world
            // origin out of the union; the result is the box diagonal, so 1 by 2 by 2 gives 3.
            Bounds b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b.size.magnitude;
        }

        static void jlf(bool ok, string s, ref SelfTest.aoy scope)
        {
            if (!ok) scope.bad++; Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        static void jlg(bool ok, string s, ref SelfTest.apa scope)
        {
            if (!ok) scope.bad++; Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        static void jlh(bool ok, string s, ref SelfTest.apd scope)
        {
            if (!ok) scope.bad++; Line("  " + s + (ok ? "" : " ! FAIL"));
        }

        static void jli(bool ok, string text, ref SelfTest.apk scope)
        {
            if (!ok) scope.bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        internal static GemDef jlj(string id)
        {
            return GemCatalog.Find(id);
        }

        static void jlk(bool ok, string s, ref SelfTest.apn scope)
        {
            if (!ok) scope.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        internal static string jll(ItemDrop.ItemData it)
        {
            // Each affix prints as id[ref]=value, the bracket part only when Ref is set, with up
            // to three decimals: 0.12345 prints 0.123 and 5 prints 5.
            return string.Join("; ", LootAffixes.Of(it)
                .Select(r => r.Id + (r.Ref != null ? "[" + r.Ref + "]" : "") + "=" + r.Value.ToString("0.###")));
        }

        internal static string jlm(ItemDrop.ItemData it)
        {
            // Unlike the line above, brackets always appear, so a null Ref shows as id[].
            return string.Join("; ", LootAffixes.Of(it).Select(r => r.Id + "[" + r.Ref + "]"));
        }

        static int jln(bool on, ref SelfTest.apn scope, ref SelfTest.app inner)
        {
            // The config entry is switched only when one exists; the fixed seed makes the on and
            // off runs draw the same random sequence.
            if (inner.entry != null) inner.entry.Value = on;
            int count = 0;
            var rnd = new System.Random(1380);
            for (int i = 0; i < 300; ++i)
            {
                // Every roll is a level 80 chest with quantity 3 and its own EventId.
                var ctx = new LootDrops.Context
                {
                    Source = "chest", EventId = "selftest:" + i, Pos = scope.p.transform.position,
                    Level = 80, Gate = scope.p, Quantity = 3f
                };
                // Only gear that is neither unique nor a jewel is counted across the 300 rolls.
                count += LootDrops.Roll(ctx, rnd).Count(x => x.Gear && !x.Unique && !x.Jewel);
            }
            return count;
        }

        static void jlo(bool ok, string s, ref SelfTest.apw scope)
        {
            if (!ok) scope.bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        static void jlp(bool ok, string text, ref SelfTest.apx scope)
        {
            if (!ok) scope.bad++;
            Line("  " + text + (ok ? "" : " ! FAIL"));
        }

        static void jlq(bool ok, string text, ref SelfTest.apy scope)
        {
            if (!ok) scope.bad++;
            Line("  " + text + (ok ? "" : "  ! FAIL"));
        }

        internal static string jlr(float v)
        {
            // Shows a fraction as a percent with at most one decimal, culture-free: 0.125 gives
            // 12.5% and 0.1 gives 10%.
            return (v * 100.0f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        internal static Mod jls(Stat s, float v, params Subject[] o)
        {
            // An empty subject list becomes null Overs rather than an empty array.
            return new Mod(s, v) { Form = Form.Inc, Overs = o.Length > 0 ? o : null };
        }

        static float jlt(Skills.SkillType skill, bool ranged, ref SelfTest.apy scope, ref SelfTest.apz inner)
        {
            // -2 means no dummy; -1 is set on LastChance before the hit, so if nothing updates it
            // during Damage the caller gets -1 back.
            if (scope.dummy == null) return -2f;
            HitData h = new HitData { m_skill = skill, m_ranged = ranged, m_point = scope.dummy.GetCenterPoint(), m_dir = inner.fwd };
            // One point of blunt damage gives the hit real damage while keeping the dummy's loss
            // small.
            h.m_damage.m_blunt = 1f;
            h.SetAttacker(scope.p);
            CriticalHits.Remember(h, 1f, false);
            CriticalHits.LastChance = -1f;
            scope.dummy.Damage(h);
            return CriticalHits.LastChance;
        }

        static string jlu(string id, ref SelfTest.apz scope)
        {
            // A missing tooltip becomes empty, and newlines turn into " | " so the tip fits one
            // log line.
            return (scope.view.ValueTip(id) ?? "").Replace("\n", " | ");
        }

        static void jlv(bool ok, string text, ref SelfTest.aqc scope)
        {
            if (!ok) scope.bad++;
            Line("  " + text + (!ok ? "  ! FAIL" : ""));
        }

        internal static string jlw(float v)
        {
            // Rounds to a whole percent: 0.256 gives 26%.
            return (v * 100.0f).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        internal static Mod jlx(Stat s, float v, params Subject[] o)
        {
            // Unlike jls, Form is left at the Mod's default.
            return new Mod(s, v) { Overs = o.Length > 0 ? o : null };
        }

        static void jly(bool ok, string text, ref SelfTest.aqe scope)
        {
            if (!ok) scope.bad++;
            Line("  " + text + (!ok ? "  ! FAIL" : ""));
        }

        static string jlz(string id, ref SelfTest.aqf scope)
        {
            // Missing rows read as "(no row)" so the log line still shows what was asked.
            return scope.view.RowValue(id) ?? "(no row)";
        }

        static string jma(string id, ref SelfTest.aqf scope)
        {
            return scope.view.RowLabel(id) ?? "(no row)";
        }

        static float jmb(ref SelfTest.aqe scope, ref SelfTest.aqf inner)
        {
            // -1 means the hand or its blow was unavailable; otherwise the blow's damage types are
            // summed.
            HitData h = UI.CharacterSheet.Hand.Of(scope.p, inner.s)?.Blow();
            if (h == null) return -1f;
            return Sum(h.m_damage);
        }

        static float jmc(ref SelfTest.aqf scope)
        {
            return Sum(Preview.Typed(scope.sword, scope.s, null));
        }

        static void jmd(bool ok, string text, ref SelfTest.aqg scope)
        {
            if (!ok) scope.bad++;
            Line("  " + text + (!ok ? "  ! FAIL" : ""));
        }

        static void jmi(string name, string id, string word, string number, ref SelfTest.aqg scope)
        {
            string label = scope.view.RowLabel(id), value = scope.view.RowValue(id);
            string tip = (label ?? "").ToLowerInvariant();
            // With no word, the label must contain neither the increased nor the reduced phrase;
            // otherwise it must contain the word.
            bool polarity = word == null ? !tip.Contains(scope.reduced) && !tip.Contains(scope.increased)
                                         : tip.Contains(word);
            // The number is matched as a substring, so "15" also passes on "150"; a missing label
            // or value fails.
            SelfTest.jmd(label != null && polarity && value != null && value.Contains(number),
                name + ": «" + label + "» = «" + value + "» (word " + (word ?? "none") + ", number " + number + ")", ref scope);
        }

        static void jmj(bool ok, string what, ref SelfTest.aqh scope)
        {
            if (!ok) scope.bad++;
            // This variant puts OK or FAIL before the text instead of a suffix.
            Line("  " + (ok ? "OK   " : "FAIL ") + what);
        }

        static string jmk(GemDef d, ref SelfTest.aql scope)
        {
            // Makes a rank-1 gem with a fresh Iid and adds it to the inventory before looking for
            // a board cell.
            var it = GemItems.ItemOf(new GemInstance { Def = d, Iid = GemInstance.NewIid(), Rank = 1 });
            if (it == null || !scope.inv.AddItem(it)) return null;
            var st0 = GemPlayer.State;
            // The first cell that is open and empty is used.
            var c = GemBoard.Cells.FirstOrDefault(x => st0.IsOpen(x.Id) && st0.At(x.Id) == null);
            if (c == null) return null;
            var why = GemPlayer.Insert(it, c.Id);
            // A refused insert is logged with its reason; null is also returned when no item,
            // inventory space or free cell was found.
            if (why != null) { Line("  ! " + d.Id + " refused: " + why); return null; }
            return c.Id;
        }

        internal static string jml(string c)
        {
            // Null when the cell is empty.
            return GemPlayer.State.At(c)?.Iid;
        }

        static void jmn(bool ok, string text, ref SelfTest.aqw scope)
        {
            if (!ok) scope.bad++;
            Line("  " + text + (ok ? "" : "  ! FAIL"));
        }

        internal static float jmo(ItemDrop.ItemData it)
        {
            // Sums only the item's local DamagePct modifiers; 0 when none are present.
            return BossSigils.LocalMods(it).Where(m => m.Key == Stat.DamagePct).Sum(m => m.Value);
        }

        static float jmp(ref SelfTest.ara scope)
        {
            // Clearing the poison first makes the added effect fresh, and removing it afterwards
            // leaves the player unpoisoned; a non-poison effect returns 0.
            scope.sem.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            var se = scope.sem.AddStatusEffect(SEMan.s_statusEffectPoison, true) as SE_Poison;
            if (se == null) return 0;
            se.AddDamage(60f);
            var ttl = se.m_ttl;
            scope.sem.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            return ttl;
        }

        internal static string jmq()
        {
            return string.Join("|", Enumerable.Range(0, HallMapShopWindow.TestRows).Select(i => HallMapShopWindow.TestRow(i).Name));
        }

        internal static int jmr()
        {
            // Counts both projectiles and area effects with that prefab name; the null checks skip
            // destroyed objects.
            int n = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None)
                .Count(x => x != null && Utils.GetPrefabName(x.gameObject) == "charred_fireball_aoe");
            n += UnityEngine.Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None)
                .Count(x => x != null && Utils.GetPrefabName(x.gameObject) == "charred_fireball_aoe");
            return n;
        }

        internal static void jms(params string[] supports)
        {
            // The activate-aura gem comes first, followed by the supports; the invalidate and
            // scheme-changed calls make cached gem state rebuild from the test board.
            GemPlayer.TestSet(AfBoard(new[] { "activate-aura" }.Concat(supports).ToArray()));
            GemPlayer.Invalidate();
            GemAuras.SchemeChanged();
        }

        internal static string jmt(string c)
        {
            return GemPlayer.State.At(c)?.Iid;
        }

        internal static bool jmu(string[] words)
        {
            // True when any word's flattened text opens with the localized primary or secondary
            // attack tag followed by a colon.
            return words.Any(word => Flat(word, 200).StartsWith(L.Id("ui.item.tags.primary", "Primary attack") + ":")
                || Flat(word, 200).StartsWith(L.Id("ui.item.tags.secondary", "Secondary attack") + ":"));
        }

        // The ≈ figure an item's damage block states.
        internal static float jmv(string t)
        {
            // Only the digits directly after the first ≈ are read, so "≈123.4" gives 123; no match
            // gives 0.
            var m = Regex.Match(Flat(t, 4000), @"≈(\d+)");
            return m.Success ? float.Parse(m.Groups[1].Value) : 0;
        }

        /// <summary>The duration a cast's aura is handed.</summary>
        internal static float jmw(string id, string p0 = "duration")
        {
            // 0 when no cast is held; otherwise the named parameter of the held cast's definition
            // feeds the duration.
            var n = GemPlayer.Scheme.Hand;
            return n == null ? 0 : GemCast.Duration(n, n.Def.P(p0), GemCast.Scope(n));
        }

        internal static bool jmx(StatusEffect se, float want)
        {
            // Requires the total duration within 0.05 of want and the time left above want minus
            // 0.8: want 10, ttl 10.02, elapsed 0.5 passes, elapsed 1 fails.
            return se != null && Mathf.Abs(se.m_ttl - want) < 0.05f && se.m_ttl - se.m_time > want - 0.8f;
        }

        static void jmy(bool ok, string text, ref SelfTest.arw scope)
        {
            if (!ok) scope.bad++;
            Line("  " + text + (!ok ? " ! FAIL" : ""));
        }

        static HitData jmz(bool slam, ref SelfTest.arw scope)
        {
            // Every damage type gets its own value, 10 to 90, so each can be traced after the
            // modifiers run.
            var h = new HitData { m_skill = scope.axe.m_shared.m_skillType };
            h.SetAttacker(scope.p);
            h.m_damage = new HitData.DamageTypes
            {
                m_blunt = 20f, m_slash = 30f, m_pierce = 40f, m_fire = 50f, m_frost = 60f,
                m_lightning = 70f, m_poison = 80f, m_spirit = 90f, m_damage = 10f
            };
            // The slam tag is pushed only for a slam; finally pops it even if the reflective call
            // throws.
            var tag = HitContext.Push(slam ? HitTag.Common | HitTag.Slam : default(HitTag));
            try
            {
                scope.p.GetSEMan().ModifyAttack(h.m_skill, ref h);
                // The private static Prepare of XpSources' nested Character_Damage type is invoked
                // with the target and the hit.
                AccessTools.Method(AccessTools.Inner(typeof(XpSources), "Character_Damage"), "Prepare")
                    .Invoke(null, new object[] { scope.target, h });
            }
            finally { HitContext.Pop(tag); }
            return h;
        }

        internal static bool jna(HitData hit)
        {
            // True only when both slash and pierce are exactly zero.
            return hit.m_damage.m_slash == 0f && hit.m_damage.m_pierce == 0f;
        }

        internal static Vector3 jne(Vector3 at)
        {
            // y snaps to the solid ground height when one is found; otherwise the point is
            // returned unchanged.
            if (ZoneSystem.instance.GetSolidHeight(at, out float h)) at.y = h;
            return at;
        }

        internal static string jnf(ItemDrop.ItemData it, GemDef d)
        {
            // Builds a key of the form home:gemId@uid from the gem id and the item's uid.
            return "home:" + d.Id + "@" + ItemGrants.UidOf(it);
        }

    }
}
