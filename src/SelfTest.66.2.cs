using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>
    /// In-game checks of the loot catalogue and the socketed sigils: which rows each item
    /// takes, and which lines, icons and stats each sigil shows, written to the output.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>The siege hammer's catalogue rows, and which gear takes the ballista rows.</summary>
        private static IEnumerator SiegeHammer1104Step(Player p)
        {
            ErrStart(); acBad = 0; Clear(p);
            LootCatalog.Ensure();
            string T1 = TierNames.FromOld("T1");
            var rows = LootCatalog.Affixes.Where(a => a.Id.StartsWith("siegehammer.", StringComparison.Ordinal)).ToList();
            var rp = LootCatalog.Problems.Where(x => x.Contains("siegehammer")).ToList();
            Ac(rows.Count == 7 && rp.Count == 0,
                $"siege hammer rows in the catalogue: {rows.Count} (7 expected), problems [{string.Join("; ", rp)}]");
            var h = Give(p, "PT_SiegeHammer");
            if (h == null) { Ac(false, "no siege hammer"); yield break; }
            var tags = ItemTags.Of(h);
            Ac(tags.Has("ballista"), "the siege hammer carries the ballista tag");
            var miss = rows.Where(r => !r.FitsTags(tags)).Select(r => r.Id).ToList();
            Ac(miss.Count == 0, $"every row fits the siege hammer; not fitting: [{string.Join(SelfTest.AgComma, miss)}]");
            foreach (var pre in new[] { "Hammer", "Hoe", "CrossbowArbalest", "SwordIron" })
            {
                var other = Give(p, pre);
                if (other == null) { Line("  ? no " + pre); continue; }
                var wrong = rows.Where(r => r.FitsTags(ItemTags.Of(other))).Select(r => r.Id).ToList();
                Ac(wrong.Count == 0, pre + " takes none of them; takes: [" + string.Join(SelfTest.AgComma, wrong) + "]");
            }
            var ballista = LootCatalog.Affixes.Where(a => a.Id.StartsWith("ballista.", StringComparison.Ordinal))
                .ToDictionary(a => a.Id, a => a);
            Ac(ballista.Count == 6, $"ballista rows for gear: {ballista.Count} (6 expected)");
            var expectedGear = new (string prefab, string[] ids)[]
            {
                ("PT_Ring_Fire", new[] { "ballista.damage", "ballista.firerate",
                    "ballista.reload", "ballista.range" }),
                ("TrinketIronHealth", new[] { "ballista.damage", "ballista.firerate",
                    "ballista.reload", "ballista.range", AgLimKey }),
                ("BeltStrength", new[] { "ballista.boltsave" }),
                ("QUIVER", new[] { "ballista.boltsave" }),
                ("PT_SiegeHammer", new string[0]),
                ("SwordIron", new string[0]),
            };
            foreach (var (prefab, ids) in expectedGear)
            {
                // The quiver has no fixed prefab name here. QuiverId resolves it, and when it
                // returns null the row is reported as missing rather than given.
                var id = prefab == "QUIVER" ? QuiverId() : prefab;
                var it = id != null ? Give(p, id) : null;
                if (it == null) { Line("  ? no " + prefab); continue; }
                var got = ballista.Values.Where(r => r.FitsTags(ItemTags.Of(it))).Select(r => r.Id)
                    .OrderBy(x => x).ToArray();
                // Both sides are sorted before SequenceEqual, so the comparison ignores order but
                // still catches a missing row or an extra one.
                Ac(got.SequenceEqual(ids.OrderBy(x => x)),
                    $"{id}: ballista rows [{string.Join(SelfTest.AgComma, got)}] (expected [{string.Join(SelfTest.AgComma, ids.OrderBy(x => x))}])");
            }

            if (ballista.TryGetValue(AgLimKey, out var lim))
            {
                // Only the lowest tier is wanted here: the trinket limit row must drop a single
                // tier, the T1 name mapped by TierNames, and no earlier than level 130. Plus3 is
                // checked on top of that.
                Ac(Drops(lim).Count == 1 && Drops(lim)[0].Id == T1 && Drops(lim)[0].MinLevel >= 130 && Plus3(lim),
                    "trinket limit row: only " + T1 + " (old T1) from 130: [" + string.Join(",", lim.Tiers.Select(t => t.Id + "@" + t.MinLevel)) + "]");
            }
            var lim36 = rows.FirstOrDefault(r => r.Id == "siegehammer.limit");
            // The siege hammer's own limit row has to follow the same tier rule as the trinket
            // limit row. The message shows "-" in place of the tiers when the row is absent.
            Ac(lim36 != null && Drops(lim36).Count == 1 && Drops(lim36)[0].Id == T1 && Drops(lim36)[0].MinLevel >= 130 && Plus3(lim36),
                "limit row: tiers [" + (lim36 == null ? "-" : string.Join(",", lim36.Tiers.Select(t => t.Id + "@" + t.MinLevel))) + "] (only " + T1 + ", the old T1, from 130 expected)");
            yield return W(0.2f);
            Clear(p);
            Line("  siegehammer1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        private static Character SgBoar(Player p, float ahead, float side = 0f, float hp = 10000f) =>
            RaMob("Boar", p.transform.position + Fw(p) * ahead + p.transform.right * side, hp);
        private static HitData SgHit(Player p, Character target, float slash, Skills.SkillType skill = Skills.SkillType.Swords)
        {
            var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = Fw(p), m_skill = skill,
                m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(p);
            return hit;
        }

        /// <summary>Runs the sigil checks one after another and writes what they reported to a
        /// file next to the output.</summary>
        private static IEnumerator SigilsStep(Player p)
        {
            p.SetGodMode(true);
            // The report buffer and its base path are set only when empty, so output from earlier
            // runs is kept and added to. Without a set output path, the file goes under the
            // BepInEx config folder.
            if (nt == null) nt = new StringBuilder();
            if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out)
                ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            ErrStart();
            try
            {
                // Each check runs through Safe. Clear and Rows between checks keep gear and stat
                // rows from one check out of the next.
                yield return Safe("sigil tooltips", SgTooltips());
                Clear(p); Rows();
                yield return Safe("sigils in items", SgItems(p));
                Clear(p); Rows();
                yield return Safe("sigil mechanics", SgMechanics(p));
                Clear(p); Rows();
                yield return Safe("elemental sigils (t1134)", SgElemental(p));
                Clear(p); Rows();
                yield return Safe("sigil tooltips: format, Alt values, socket hover", SgTips(p));
                Clear(p); Rows();
                yield return Safe("Ashen Crown: fire sources and burning ground", SgRetort(p));
            }
            finally
            {
                Clear(p);
                Rows();
            }
            Line("  errors: " + ErrStop());
            // Failing to write the file is ignored, so the run never breaks over it. The file is
            // the base path plus "-sigils.txt".
            try { File.WriteAllText(ntBase + "-sigils.txt", nt.ToString()); } catch { }
        }

        /// <summary>How many slots each sigil has a line for, its described rows, and the icon
        /// it shows.</summary>
        private static IEnumerator SgTooltips()
        {
            foreach (var (sigil, expected) in SgPlan)
            {
                int lines = BossSigils.LinesOf(sigil).Sum(l => l.Slots.Length);
                Line($"  {sigil} ({ItemSockets.NameOf(sigil)}): slots with a line {lines} (expected {expected})" +
                    (lines == expected ? "" : "  ! FAIL"));
                foreach (var r in BossSigils.Describe(sigil, true))
                    Line("    " + Plain(BossSigils.Row(r)) + "  [" + Plain(r.Value).Length + " chars]");
                var icon = ItemSockets.IconOf(sigil);
                var expectT = "PassiveTree.item." + sigil + ".png";
                // An icon passes only when its sprite name matches the sigil's resource name and
                // its rect is exactly 64x64. The texture size is printed but not checked.
                bool icok = icon != null && icon.name == expectT && icon.rect.width == 64f && icon.rect.height == 64f;
                Line("    icon: " + (icon != null ? "'" + icon.name + "' " + icon.rect.width + "x" + icon.rect.height
                    + " (texture " + icon.texture.width + "x" + icon.texture.height + ")" : "NONE") +
                    " (expected '" + expectT + "' 64x64)" + (icok ? "" : "  ! FAIL"));
            }
            yield break;
        }

        /// <summary>Each elemental sigil's lines and the line and stats it gives on each item
        /// type.</summary>
        private static IEnumerator SgElemental(Player p)
        {
            var cases = new (string id, Subject subject, string word)[]
            {
                ("PT_SigilOfFire", Subject.Fire, "fire"),
                ("PT_SigilOfFrost", Subject.Frost, "frost"),
                ("PT_SigilOfLightning", Subject.Lightning, "lightning"),
                ("PT_SigilOfPoison", Subject.Poison, "poison"),
            };
            foreach (var (id, el, word) in cases)
            {
                int lines = BossSigils.LinesOf(id).Sum(l => l.Slots.Length);
                Line($"  {id}: slots with a line {lines} (expected 8)");
                foreach (var r in BossSigils.Describe(id, true))
                    Line("    " + Plain(BossSigils.Row(r)));
                var targets = new (string prefab, string expect)[]
                {
                    ("ArmorLeatherChest", $"Chest: +2% to maximum {word} resistance"),
                    ("HelmetLeather", $"Helmet: +6% {word} resistance"),
                    ("ArmorLeatherLegs", $"Legs: +6% {word} resistance"),
                    ("CapeDeerHide", $"Cape: +6% {word} resistance"),
                    ("ShieldBronzeBuckler", $"Buckler: +6% {word} resistance"),
                    ("SwordIron", $"Weapon: 15% increased {word} damage"),
                };
                foreach (var (prefab, expect) in targets)
                {
                    Clear(p); Rows();
                    var it = SgSocketed(p, prefab, id);
                    if (it == null) continue;
                    yield return Wield(p, it, 4f);
                    yield return W(0.25f);
                    var st = Progress.Current.Stats;
                    Line("  " + prefab + " + " + id + ": '" + SgItemLine(it) + "' (expected '" + expect + "'); resistance "
                        + F(st.Get(Stat.ResistancePct, Subjects.Of(el))) + ", cap " + F(Resistances.Cap(st, el))
                        + AgComma + word + " damage " + F(st.Get(Stat.DamageTakenPct, Subjects.Of(el).Slotted())));
                }
            }
            // The fire sigil in a runic and in a divine socket, over full raw fire resistance.
            Clear(p); Rows(new Mod(Stat.ResistancePct, 1f) { Overs = new[] { Subject.Fire } });
            yield return Wield(p, SgSocketed(p, "ArmorLeatherChest", "PT_SigilOfFire"), 4f);
            yield return W(0.25f);
            // Clear and Rows run before each wield, so the divine reading starts from the same
            // state as the runic one.
            float transient = Resistances.Of(Progress.Current.Stats, Subject.Fire);
            Clear(p); Rows(new Mod(Stat.ResistancePct, 1f) { Overs = new[] { Subject.Fire } });
            yield return Wield(p, SgSocketed(p, "ArmorLeatherChest", "PT_SigilOfFire", 'd'), 4f);
            yield return W(0.25f);
            float eternal = Resistances.Of(Progress.Current.Stats, Subject.Fire);
            Line("  fire resistance with 100% raw: runic chest " + F(transient) + ", divine chest " + F(eternal)
                + " (expected 0.77, 0.78)");
        }

        private static bool SgFreezeTip() => !sgFreeze;

        /// <summary>Shows the game's tooltip for the item as if it were hovered in the grid.</summary>
        private static IEnumerator SgShow(InventoryGrid grid, ItemDrop.ItemData it)
        {
            UITooltip.HideTooltip();
            yield return null;
            // The tooltip is hidden, and a frame passes, before the null check, so a tooltip left
            // from an earlier item never stays up.
            if (grid == null || it == null) yield break;
            var inv = grid.GetInventory();
            int width = inv.GetWidth();
            // Grid elements run row by row, so element i sits at column i % width, row i / width
            // of the inventory.
            for (int i = 0; i < grid.m_elements.Count; i++)
            {
                if (inv.GetItemAt(i % width, i / width) != it) continue;
                var tip = grid.m_elements[i].m_tooltip;
                if (tip == null) break;
                // CreateItemTooltip is reached through reflection, so a rename of that method
                // shows up only when this runs.
                AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip").Invoke(grid, new object[] { it, tip });
                tip.OnHoverStart(tip.gameObject);
                if (UITooltip.m_tooltip == null)
                {
                    Line("  ! no tooltip for " + it.m_shared.m_name);
                    break;
                }
                UITooltip.m_tooltip.SetActive(true);
                var rt = tip.transform as RectTransform;
                var corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                // The tooltip is placed 12 units to the right of the element's top-right corner
                // and then clamped to the screen, the way a hover would show it.
                UITooltip.m_tooltip.transform.position = corners[2] + new Vector3(12f, 0f, 0f);
                Utils.ClampUIToScreen(UITooltip.m_tooltip.transform.GetChild(0) as RectTransform);
                PassiveTree.UI.ItemTooltip.RefreshCurrent();
                yield return W(0.6f);
                break;
            }
        }

        private static Vector2 SgTipPoint(Vector2 fallback)
        {
            var rt = UITooltip.m_tooltip != null ? UITooltip.m_tooltip.transform.GetChild(0) as RectTransform : null;
            if (rt == null) return fallback;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // This returns the right edge of the tooltip panel at its vertical middle. Corners run
            // bottom-left, top-left, top-right, bottom-right.
            return new Vector2(corners[2].x, (corners[1].y + corners[0].y) * 0.5f);
        }

        /// <summary>
        /// Rich-text tags are stripped before lengths are counted or lines compared, so markup
        /// never adds to the character counts.
        /// </summary>
        private static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]+>", "");

        /// <summary>Gives the item, adds a socket of the given kind and sets the sigil into it.</summary>
        private static ItemDrop.ItemData SgSocketed(Player p, string prefab, string sigil, char socket = 'r')
        {
            var it = Give(p, prefab);
            if (it == null) return null;
            ItemSockets.Add(it, socket);
            // The new socket is the last one, at index Count - 1, so the sigil goes into the
            // socket just added and not into any socket the item already had.
            if (!ItemSockets.InsertAt(it, sigil, ItemSockets.Count(it) - 1))
                Line("  ! could not set " + sigil + " into " + prefab + " (socket " + socket + ")");
            return it;
        }
        /// <summary>The line the item's first filled socket shows in its tooltip.</summary>
        private static string SgItemLine(ItemDrop.ItemData it)
        {
            // Kinds and Contents are taken to line up index by index. The socket kind sets the
            // multiplier for the line shown.
            var kinds = ItemSockets.Kinds(it);
            var content = ItemSockets.Contents(it);
            var slot = BossSigils.SlotOf(it);
            // Only the first filled socket is reported. With no slot for the item, or no line for
            // that slot, the text is "No effect in this item".
            for (int i = 0; i < content.Length; i++)
            {
                if (content[i] == null) continue;
                var l = slot != null ? BossSigils.LineFor(content[i], slot.Value) : null;
                return (slot != null ? slot.ToString() : "-") + ": " + (l != null
                    ? Plain(BossSigils.Text(l, BossSigils.Mult(kinds[i]), true)) : "No effect in this item");
            }
            // "(empty)" is returned when no socket holds a sigil.
            return "(empty)";
        }

        private static IEnumerator SgItems(Player p)
        {
            // Each boss sigil in items of different slots: the tooltip line and the stats it moves.
            var cases = new (string prefab, string sigil, string expect)[]
            {
                ("SwordIron", "PT_SigilFirstStorm", "Weapon: 16% chance to cast Chain Lightning on hit"),
                ("CapeDeerHide", "PT_SigilFirstStorm", "Cape: While airborne, every 1.2 s: 30% chance ... within 80 m"),
                ("ShieldWoodTower", "PT_SigilAncientRoots", "TowerShield: 25% increased thorns on block"),
                ("ShieldBronzeBuckler", "PT_SigilAncientRoots", "Buckler: 50% increased thorns on parry"),
                ("ArmorLeatherChest", "PT_SigilAncientRoots", "Chest: 25% increased thorns"),
                ("HelmetLeather", "PT_SigilAncientRoots", "Helmet: No effect in this item"),
            };
            foreach (var (prefab, sigil, expect) in cases)
            {
                Clear(p); Rows();
                var it = SgSocketed(p, prefab, sigil);
                if (it == null) continue;
                yield return Wield(p, it, 4f);
                yield return W(0.3f);
                var st = Progress.Current.Stats;
                var stats = "chain on hit " + F(st.Get(Stat.EikthyrChainChance))
                    + ", airborne chain " + F(BossSigilPowers.AirChance(st)) + " (grounded), thorns inc idle "
                    + F(st.Alt(Stat.Thorns, Form.Inc));
                // The thorns value is read three times, idle, blocking and parrying. The block and
                // parry condition flags are then reset before the next case, so a case never
                // starts with them set.
                Conditions.NowBlocking = true; stats += ", blocking " + F(st.Alt(Stat.Thorns, Form.Inc));
                Conditions.NowParrying = true; stats += ", parrying " + F(st.Alt(Stat.Thorns, Form.Inc));
                Conditions.NowBlocking = false; Conditions.NowParrying = false;
                Line("  " + prefab + " + " + sigil + ": tooltip line '" + SgItemLine(it) + "' (expected '" + expect + "'); stats: " + stats);
            }

            // A divine socket, inserting into an equipped sword and unequipping it, and one
            // boss sigil per item.
            Clear(p); Rows();
            var div = SgSocketed(p, "SwordIron", "PT_SigilFirstStorm", 'd');
            if (div != null)
            {
                yield return Wield(p, div, 4f);
                yield return W(0.3f);
                Line("  divine socket: '" + SgItemLine(div) + "', chain on hit "
                    + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance)) + " (expected 24% and 0.24)");
            }
            Clear(p); Rows();
            var sw = Give(p, "SwordIron"); ItemSockets.Add(sw, 'r');
            yield return Wield(p, sw, 4f);
            yield return W(0.3f);
            // The chain chance is read before and after inserting into the sword already wielded,
            // to show stats change without a new wield.
            float before = Progress.Current.Stats.Get(Stat.EikthyrChainChance);
            ItemSockets.InsertAt(sw, "PT_SigilFirstStorm", 0);
            Line("  insert into an equipped sword: chain on hit " + F(before) + " -> "
                + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance)) + " (expected 0 -> 0.16)");
            // Unequipping should drop the chance back to 0.
            p.UnequipItem(sw, true);
            yield return W(0.2f);
            Line("  unequipped: chain on hit " + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance)) + " (expected 0)");
            Clear(p); Rows();
            var two = Give(p, "SwordIron");
            // Three runic sockets leave room to spare, so a refused insert is down to the
            // one-boss-per-item rule rather than a lack of free sockets.
            for (int i = 0; i < 3; i++) ItemSockets.Add(two, 'r');
            bool took = ItemSockets.InsertAt(two, "PT_SigilFirstStorm", 0);
            bool second = ItemSockets.InsertAt(two, "PT_SigilAncientRoots", 1);
            bool back = ItemSockets.Insert(two, "PT_SigilAncientRoots");
            bool onScreen = RuneActions.CanTarget("PT_SigilAncientRoots", two);
            bool fire = ItemSockets.Insert(two, "PT_SigilFirstStorm");
            bool more = ItemSockets.Insert(two, "PT_SigilOfFire");
            var msg = ItemSockets.BossTaken(two, "PT_SigilAncientRoots") ? ItemSockets.OneBossText : "-";
            var socks = string.Join(", ", ItemSockets.Contents(two).Select(x => x ?? "empty"));
            // The expected outcome holds only one boss sigil per item. A second boss sigil is
            // refused whether set into a chosen socket, into the first free one, or picked by a
            // rune. The same boss again is refused too, while an elemental sigil still goes in.
            bool ok = took && !second && !back && !onScreen && !fire && more;
            Line($"  one boss sigil per item: first {took}, second boss into socket 2 {second}, into first free {back}, rune targets it {onScreen}, same boss again {fire}, elemental {more}; " +
                $"sockets [{socks}], message '{msg}' " + "(expected True, False, False, False, False, True; 'Only one boss sigil per item')" + (ok ? "" : "  ! FAIL"));
        }
    }
}
