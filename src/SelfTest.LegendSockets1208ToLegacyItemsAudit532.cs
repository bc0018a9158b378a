/*
 * Drives live game objects through the loot system in three coroutine steps and prints one
 * pass/fail summary line per step. Every step starts error capture with ErrStart, clears the
 * player, runs its checks, then clears again, waits, and reports with the text from ErrStop. The
 * first step checks a Legendary weapon. It must take sockets and sigils exactly as a Rare twin
 * does, while runes that rewrite properties must refuse it. The second step snapshots the player's
 * custom data and allocated nodes, checks legacy jewel values and limits, and restores both in a
 * finally block. The third step checks that saved affix envelopes, old speed-recipe revisions and
 * native Inventory save/load return stored data unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Failures of this step are counted in the shared acBad field, so it is reset to zero
        /// before any check runs and read only in the closing summary.
        /// </summary>
        private static IEnumerator LegendSockets1208Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            yield return W(0.1f);
            PassiveTree.Loot.LootCatalog.Ensure();
            ItemDrop.ItemData leg = Weapon();
            // The message carries the rarity actually found, or AgNone when no weapon came back,
            // so a failure shows what was produced instead.
            Ac(leg != null && ItemLock.Legendary(leg), "a Legendary iron sword: " + (leg != null ? Rarity.Of(leg).ToString() : AgNone));
            if (leg != null)
            {
                Ac(RuneActions.CanTarget("PT_RunicPunch", leg), "a runic punch takes a Legendary item");
                int punches = 0;
                while (ItemSockets.Count(leg) == 0 && punches++ < 60) RuneActions.Apply("PT_RunicPunch", leg, out _, out _, null);
                Ac(ItemSockets.Count(leg) >= 1, "the punch gave it a socket: " + ItemSockets.Kinds(leg) + " after " + punches + " punch(es)");

                // Replaces whatever layout the punches produced with the fixed value also given to
                // the Rare twin below, so both swords start from the same sockets.
                leg.m_customData["pt.sockets"] = "rr";
                Ac(RuneActions.CanTarget("PT_DivinePunch", leg), "a divine punch takes it too (empty ordinary sockets)");
                Ac(RuneActions.CanTarget("PT_SigilOfFire_Raging", leg), "an elemental sigil (Raging) targets it");
                {
                    string sNote = null;
                    // Apply's out note is appended to the message. A positive SpellBonusPct after
                    // a successful Apply shows that the sigil's line takes effect and is not
                    // merely stored.
                    Ac(RuneActions.Apply("PT_SigilOfFire_Raging", leg, out sNote, out _, null) && SpellBonusPct(leg) > 0f,
                       "the fire sigil is set and its line works: " + (SpellBonusPct(leg) * 100f).ToString("0.##") + "% damage " + sNote);
                }
                // Counted only so the message can show how the local lines change when the boss
                // sigil goes in.
                int localBefore = BossSigils.LocalMods(leg).Count();
                string note2;
                bool second = RuneActions.Apply("PT_SigilAncientRoots", leg, out note2, out _, null);
                // Two filled sockets means the fire sigil and the boss sigil sit side by side.
                int filled = ItemSockets.Contents(leg).Count(s => s != null);
                Ac(second && filled == 2, "a boss sigil goes into the second socket: " + string.Join(" | ", ItemSockets.Contents(leg)) + "; local lines " + localBefore + " -> " + BossSigils.LocalMods(leg).Count() + " " + note2);
                // Once sigils are set, the punch must be refused, the same rule as on
                // non-Legendary items.
                Ac(!RuneActions.CanTarget("PT_RunicPunch", leg), "with sigils set the punch waits, as on any item");

                // The twin is a Rare iron sword with the same envelope shape, socket string and
                // sigils in the same order. Any difference in the boss sigil's line or rows
                // between the two can then only come from rarity.
                ItemDrop.ItemData twin = Give(p, "SwordIron");
                if (twin != null)
                {
                    // Each run gets a random Guid in the range [0, 2^30) behind the "ln" prefix,
                    // with item level 60.
                    new GearEnvelope { Guid = "ln" + UnityEngine.Random.Range(0, 1 << 30), Origin = "selftest", ItemLevel = 60 }.Write(twin);
                    Rarity.Set(twin, ItemRarity.Rare);
                    twin.m_customData["pt.sockets"] = "rr";
                    ItemSockets.Insert(twin, "PT_SigilOfFire_Raging");
                    ItemSockets.Insert(twin, "PT_SigilAncientRoots");
                    var pair = LocalSigils(leg);
                    var pair2 = LocalSigils(twin);
                    // Item1 must be present, identical on both swords and contain at least one
                    // digit, so a line with its rolled number missing also fails.
                    Ac(pair.Item1 != null && pair.Item1 == pair2.Item1 && System.Text.RegularExpressions.Regex.IsMatch(pair.Item1, @"[0-9]"), "card line of the boss sigil, Legendary = Rare: '" + pair.Item1 + "' / '" + pair2.Item1 + "'");
                    Ac(pair.Item2.Length > 0 && RowProbe(pair.Item2) == RowProbe(pair2.Item2), "its rows: Legendary [" + RowProbe(pair.Item2) + "] Rare [" + RowProbe(pair2.Item2) + "]");
                    var rulesF = typeof(StatSet).GetField("rules", BindingFlags.Instance | BindingFlags.NonPublic);
                    string onLeg = StatRows(leg);
                    string onTwin = StatRows(twin);
                    // Nothing worn is the baseline. It must yield no rows, which proves the
                    // Legendary and Rare rows come from the sigil.
                    string nowhere = StatRows(null);
                    Ac(onLeg == onTwin && onLeg.Length > 0 && nowhere.Length == 0,
                       "worn, the character gets the boss sigil's row: " + "Legendary [" + onLeg + "], Rare [" + onTwin + "], nothing worn [" + nowhere + "]");
                }
                Ac(!RuneActions.CanTarget("PT_GreatRuneOfFate", leg) && !RuneActions.CanTarget("PT_GreatRuneOfOblivion", leg), "no rune touches its properties");
                Ac(!RuneActions.CanTarget("PT_BrandEikthyr", leg), "no Lord's Brand");
                // The refusal reason from WhyNot must be the very text ItemLock.Why gives for this
                // item, not some other rejection message.
                Ac(RuneActions.WhyNot("PT_GreatRuneOfFate", leg) == ItemLock.Why(leg), "the refusal names the Legendary lock: " + ItemLock.Why(leg));
                // Corruption is the one property-affecting rune that stays allowed here.
                Ac(RuneActions.CanTarget("PT_RuneOfCorruption", leg), "the Rune of Corruption still takes it once");
            }
            Clear(p);
            yield return W(0.1f);
            Line("  legendsockets1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Failures of this step are counted in t.bad, reset before any check runs and reported at
        /// the end.
        /// </summary>
        private static IEnumerator LegacyJewels1025Step(Player p)
        {
            var t = new T();
            ErrStart();
            t.bad = 0;
            Clear(p);
            Rows();
            Progress prog = Progress.Current;
            // Takes the first six socket nodes ordered by Id so the same nodes are chosen every
            // run. Five are needed to test a limit of five, and index 5 is used later as the
            // socket that comes last in order.
            t.nodes = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).Take(6).ToArray();
            // Copies, not references, so the finally block can put the player's data and
            // allocations back even if a check throws partway through.
            var oldCustom = new Dictionary<string, string>(p.m_customData);
            var oldAlloc = new HashSet<string>(prog.Allocated);
            try
            {
                foreach (Stat st in new[] { Stat.AttrStrength, Stat.AttrDexterity, Stat.AttrIntelligence,
                                            Stat.MaxHealthFlat, Stat.MaxStaminaFlat, Stat.MaxEitrFlat,
                                            Stat.ShieldFlat, Stat.ArmorFlat, Stat.EvasionRating, Stat.SteadfastThresholdFlat })
                {
                    // Builds a roll in the legacy saved form: Ref is the stat name followed by
                    // "|Flat|". Value 4 must come back unchanged both from ModOf and after an
                    // Encode/Decode round trip.
                    var r = new LootAffixes.Rolled { Id = LootAffixes.PathStat.Id, Ref = st + "|Flat|", Value = 4f };
                    t.Assert(LootAffixes.ModOf(r).Value == 4f && LootAffixes.Decode(LootAffixes.Encode(new List<LootAffixes.Rolled> { r }))[0].Value == 4f, "legacy saved roll remains 4: " + st);
                }
                ItemDrop.ItemData legacy = GiveRaw(p, "PT_Jewel_TrailOfTheFirstAntler");
                // Removing pt.unid and the balance key, then writing a legacy-form roll, makes
                // this jewel read as an old saved Trail. Its limit must be five.
                legacy.m_customData.Remove("pt.unid");
                legacy.m_customData.Remove("pt.jewel.balance532");
                legacy.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> { new LootAffixes.Rolled { Id = LootAffixes.PathStat.Id, Ref = Stat.MaxHealthFlat + "|Flat|", Value = 4f } });
                var baseGem = Jewels.Gem.Of(legacy);
                t.Assert(Jewels.LimitFor(baseGem) == 5, "legacy Trail limit remains five");
                // All six nodes are allocated and their jewel keys cleared, so only the keys
                // written next decide what is socketed.
                foreach (Node n in t.nodes) { prog.Allocated.Add(n.Id); p.m_customData.Remove("pt.jewel." + n.Id); }
                foreach (Node n in t.nodes.Take(5)) p.m_customData["pt.jewel." + n.Id] = baseGem.Raw;
                t.Assert(Jewels.Socketed(prog).Count(s => s.Item2.Kind == baseGem.Kind) == 5, "all five legacy Trails remain active");
                string raw = baseGem.Raw;
                // Lifting the jewel from node 0 and placing it back must keep its Raw string
                // identical and its limit at five. The count of active Trails must stay five.
                ItemDrop.ItemData lifted = Jewels.TakeOut(p, t.nodes[0].Id);
                t.Assert(lifted != null && Jewels.Gem.Of(lifted).Raw == raw && Jewels.LimitFor(Jewels.Gem.Of(lifted)) == 5, "removal to inventory keeps exact legacy data and limit");
                Jewels.Place(p, t.nodes[0].Id, Jewels.Gem.Of(lifted), true);
                t.Assert(Jewels.Socketed(prog).Count(s => s.Item2.Kind == baseGem.Kind) == 5, "reinserted legacy Trail still active among five");

                ItemDrop.ItemData newTrail = GiveRaw(p, "PT_Jewel_TrailOfTheFirstAntler");
                // Unlike the legacy copy, only pt.unid is removed here, and this Trail must report
                // the new limit of two.
                newTrail.m_customData.Remove("pt.unid");
                Jewels.Gem newGem = Jewels.Gem.Of(newTrail);
                t.Assert(Jewels.LimitFor(newGem) == 2, "new Trail stores new limit two");
                foreach (Node n in t.nodes) p.m_customData.Remove("pt.jewel." + n.Id);
                // Three new Trails are socketed but only two may count, since all share baseGem's
                // Kind.
                foreach (Node n in t.nodes.Take(3)) p.m_customData["pt.jewel." + n.Id] = newGem.Raw;
                t.Assert(Jewels.Socketed(prog).Count(s => s.Item2.Kind == baseGem.Kind) == 2, "only two new Trails active");
                // Node 5 sorts after the three new Trails. The legacy gem placed there must still
                // be active while the Kind count stays at two.
                p.m_customData["pt.jewel." + t.nodes[5].Id] = baseGem.Raw;
                t.Assert(Jewels.Socketed(prog).Any(t.IsLegacyOccupant) && Jewels.Socketed(prog).Count(s => s.Item2.Kind == baseGem.Kind) == 2, "legacy occupant remains active regardless of socket order");

                ItemDrop.ItemData bigFlesh = GiveRaw(p, "PT_Jewel_TearOfTheMistMother");
                // Clearing all custom data before writing one TearSmall roll leaves a stored roll
                // as the jewel's only data. EnsureRolled(…, false) must report no change and keep
                // the string exactly as written.
                bigFlesh.m_customData.Clear();
                bigFlesh.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> { new LootAffixes.Rolled { Id = LootAffixes.TearSmall.Id, Ref = Stat.MaxHealthFlat + "|Flat|", Value = 4f } });
                string oldRolls = bigFlesh.m_customData["pt.loot"];
                t.Assert(!LootAffixes.EnsureRolled(bigFlesh, false) && bigFlesh.m_customData["pt.loot"] == oldRolls, "legacy Tear is not automatically rerolled on loading");

                bool generatedLow = true;
                var mother = UniqueItems.Find(baseGem.Kind.Id);
                // Inspects the first roll of 1000 fresh rolls. Split('|')[0] turns a Ref such as
                // "MaxHealthFlat|Flat|" into "MaxHealthFlat", which is compared with enum names.
                // Flat life, eitr, shield and steadfast rolls must lie in [1, 2], attribute rolls
                // in [0.2, ArenaBumpsMax], and any other stat is not checked. The &= means a
                // single out-of-range roll fails the whole check.
                for (int i = 0; i < 1000; i++)
                {
                    var rr = UniqueItems.Roll(mother, 0)[0];
                    string genStat = rr.Ref.Split('|')[0];
                    if (genStat == Stat.MaxHealthFlat.ToString() || genStat == Stat.MaxEitrFlat.ToString() || genStat == Stat.ShieldFlat.ToString() || genStat == Stat.SteadfastThresholdFlat.ToString())
                        generatedLow &= rr.Value >= 1f && rr.Value <= 2f;
                    else if (genStat.StartsWith("Attr"))
                        generatedLow &= rr.Value >= 0.2f && rr.Value <= ArenaBumpsMax;
                }
                t.Assert(generatedLow, "1000 newly generated Trail rolls use reduced ranges stored on item");

                foreach (Node n in t.nodes) p.m_customData.Remove("pt.jewel." + n.Id);
                ItemDrop.ItemData bigCrown = GiveRaw(p, "PT_Jewel_DeadCrownFlesh");
                bigCrown.m_customData.Remove("pt.unid");
                bigCrown.m_customData.Remove("pt.jewel.balance532");
                Jewels.Gem crownGen = Jewels.Gem.Of(bigCrown);
                foreach (Node n in t.nodes.Take(5)) p.m_customData["pt.jewel." + n.Id] = crownGen.Raw;
                // A limit of 0 is asserted together with all five shards of the dead-crown family
                // counting, which the message reads as unlimited.
                t.Assert(Jewels.LimitFor(crownGen) == 0 && Jewels.Socketed(prog).Count(s => s.Item2.Kind.Family == "dead-crown") == 5, "legacy Crown shards keep unlimited family and all five contribute");
                ItemDrop.ItemData breath = GiveRaw(p, "PT_Jewel_DeadCrownBreath");
                t.Assert(Jewels.LimitFor(Jewels.Gem.Of(breath)) == 3, "new Crown family limit three");
                // Each tooltip probe must contain its own item's limit digit: 5 for the legacy
                // Trail, 2 for the new one.
                t.Assert(ItemTooltip.KindProbe(legacy).Contains("5") && ItemTooltip.KindProbe(newTrail).Contains("2"), "tooltips show each item's own limit");
            }
            finally
            {
                // Restores in place rather than assigning new collections, so anything already
                // holding these objects sees the restored contents. AfterChange runs last, after
                // the data and allocations are back.
                p.m_customData.Clear();
                foreach (var kv in oldCustom) p.m_customData[kv.Key] = kv.Value;
                prog.Allocated.Clear();
                foreach (var id in oldAlloc) prog.Allocated.Add(id);
                Clear(p);
                Rows();
                prog.AfterChange();
            }
            yield return W(0.2f);
            Line("  legacyjewels1025: " + (t.bad == 0 ? "OK" : t.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Uses the shared bad counter, reset here. Expect adds to it and the summary reads it.
        /// </summary>
        private static IEnumerator LegacyItemsAudit532Step(Player p)
        {
            ErrStart();
            bad = 0;
            Clear(p);
            Rows();
            LootCatalog.Ensure();
            // One bronze sword carries every test envelope in turn. Each Write replaces its
            // pt.gear value.
            ItemDrop.ItemData item0 = GiveRaw(p, "SwordBronze");
            item0.m_customData.Remove("pt.unid");

            int rawChecks = 0;
            bool preserved = true;
            bool envelopes = true;
            foreach (LootCatalog.AffixDef ad in LootCatalog.Affixes)
            {
                // Each catalog affix is saved with its first tier and every mod template at Value
                // 3.25 and Rolled 325. A null Overs becomes an empty array.
                GearEnvelope.Affix saved = new GearEnvelope.Affix
                {
                    Def = ad.Id,
                    Rev = ad.Rev,
                    Tier = ad.Tiers[0].Id,
                    Place = ad.Place,
                    Target = ad.Target
                };
                foreach (LootCatalog.ModTemplate m in ad.Mods)
                    saved.Mods.Add(new GearEnvelope.RawMod { Stat = (int)m.Stat, Form = (int)m.Form, Value = 3.25f, Rolled = 325f, Overs = m.Overs == null ? new int[0] : m.Overs.Select(x => (int)x).ToArray() });
                for (int i = 0; i < saved.Mods.Count; i++)
                {
                    // ModAt must return exactly the raw stored value, so no current cap or
                    // multiplier is applied when reading. rawChecks only counts mods for the
                    // message.
                    preserved &= saved.ModAt(i).Value == saved.Mods[i].ToMod().Value;
                    rawChecks++;
                }
                GearEnvelope env = new GearEnvelope { Guid = "legacy-audit", Origin = "saved", ItemLevel = 12, Affixes = { saved } };
                // An extension unknown to the reader must survive. Re-encoding what Of reads back
                // has to equal the stored string byte for byte.
                env.Extensions[0] = "unrecognized-legacy-payload";
                env.Write(item0);
                string ser = item0.m_customData["pt.gear"];
                envelopes &= GearEnvelope.Of(item0).Encode() == ser && item0.m_customData["pt.gear"] == ser;
            }
            Expect(preserved, "all " + rawChecks + " saved modifier values survive reading without current-table caps or multipliers");
            Expect(envelopes, "every affix envelope keeps target, revision, mods and opaque extension byte-for-byte on read");

            // Speed recipes are affix ids ending in ".w" whose mods are all attack or cast speed.
            // Exactly nine are expected.
            LootCatalog.AffixDef[] speedRecipes = LootCatalog.Affixes.Where(d => d.Id.EndsWith(".w") && d.Mods.Count > 0 && d.Mods.All(m => m.Stat == Stat.AttackSpeedPct || m.Stat == Stat.CastSpeedPct)).ToArray();
            bool speedMigration = true;
            foreach (LootCatalog.AffixDef d in speedRecipes)
            {
                LootCatalog.AffixDef definition = LootCatalog.Find(d.Id, 1);
                // Revision 1 of each recipe must target the character while the current definition
                // targets local. A saved affix with Rev 1 must resolve to that same revision-1
                // definition.
                speedMigration &= definition != null && definition.Rev == 1 && definition.Target == LootCatalog.Target.Character && d.Target == LootCatalog.Target.Local;
                GearEnvelope.Affix saved = new GearEnvelope.Affix { Def = d.Id, Rev = 1 };
                speedMigration &= saved.Definition == definition;
            }
            Expect(speedMigration && speedRecipes.Length == 9, "nine saved speed recipes use their original revision; new generation uses local revision");

            LootCatalog.AffixDef projectile = LootCatalog.Affixes.First(d => d.Mods.Any(m => m.Stat == Stat.ExtraProjectiles));
            // A raw stored +3 projectile mod is built directly, bypassing tier rolling, so reading
            // it must not clamp it.
            GearEnvelope.Affix highProjectile = new GearEnvelope.Affix { Def = projectile.Id, Rev = projectile.Rev, Tier = projectile.Tiers[0].Id, Mods = { new GearEnvelope.RawMod { Stat = (int)Stat.ExtraProjectiles, Form = (int)StatForm.Flat, Value = 3, Rolled = 3 } } };
            Expect(highProjectile.ModAt(0).Value == 3f, "legacy +3 projectile roll remains +3 even if today's ordinary tiers cap at +1");

            Inventory save0 = new Inventory("legacy-audit", null, 8, 8);
            var originalCustom = new Dictionary<string, Dictionary<string, string>>();
            foreach (string id in new[] { "SwordBronze", "PT_Ring_Physical", "PT_BeltMeadows", "PT_BeltKvasirsBlood" })
            {
                ItemDrop.ItemData item = GiveRaw(p, id);
                item.m_customData.Remove("pt.unid");
                // The marker key gives each item a value that must round-trip. The Kvasir belt
                // also loses its mead rolls, and the snapshot is taken after all edits so the
                // comparison covers them.
                item.m_customData["legacy.audit"] = "original:" + id;
                if (id == "PT_BeltKvasirsBlood")
                {
                    var rolls = LootAffixes.Of(item);
                    rolls.RemoveAll(r => r.Id == LootAffixes.KvasirMeadDuration.Id || r.Id == LootAffixes.KvasirMeadPotency.Id);
                    item.m_customData["pt.loot"] = LootAffixes.Encode(rolls);
                }
                // Items move from the player's inventory into a separate 8x8 inventory, so the
                // save covers only these four.
                p.GetInventory().RemoveItem(item);
                save0.AddItem(item);
                originalCustom[id] = new Dictionary<string, string>(item.m_customData);
            }
            ZPackage saveData = new ZPackage();
            save0.Save(saveData);
            Inventory loaded = new Inventory("legacy-loaded", null, 8, 8);
            // Loads from a copy of the saved bytes into a fresh inventory, so nothing is shared
            // with save0.
            loaded.Load(new ZPackage(saveData.GetArray()));
            foreach (ItemDrop.ItemData item in loaded.GetAllItems())
            {
                // Saved keys are looked up by prefab name. The four ids differ, so each loaded
                // item matches one snapshot.
                var before = originalCustom[item.m_dropPrefab.name];
                // Counts and every key/value pair must match, so added, dropped or changed keys
                // all fail.
                Expect(before.Count == item.m_customData.Count && before.All(k => item.m_customData.TryGetValue(k.Key, out string v) && v == k.Value), "native Inventory.Load leaves all saved keys untouched: " + item.m_dropPrefab.name);
            }
            Expect(loaded.GetAllItems().Count == originalCustom.Count, "native save/load preserves all audited items");
            // ring.jump must still resolve with its two mods while its Generation flag is off.
            Expect(LootCatalog.Find("ring.jump") != null && !LootCatalog.Find("ring.jump").Generation && LootCatalog.Find("ring.jump").Mods.Count == 2, "legacy combined ring jump affix stays readable, excluded only from new generation");

            Clear(p);
            Rows();
            yield return W(0.1f);
            Line("  legacyitemsaudit532: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
