/*
 * Self-test coroutines that drive live game systems and log one line per check, with "BAD" marking
 * a failure. ItemLinksTest rolls a rare sword, shares it as a chat link, and checks the received
 * snapshot, the chat markup and the hover tooltip, taking screenshots along the way. ItemFixesTest
 * applies stat rows and config flags, waits for them to take effect, and reads stack sizes, seed
 * prefabs, saved inventories, food tooltips, spirit damage and staff stats. Both call ErrStart
 * first and ErrStop at the end, so logged errors are counted only between those two calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static PassiveTree.PathOfValheim;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct axt { public int bad; public ObjectDB db; }
        /// <summary>
        /// Each check adds to the local bad counter through Check. A missing sword ends the run
        /// early with the same summary lines, and the player's inventory is cleared before the end
        /// on both paths.
        /// </summary>
        internal static IEnumerator<object> ItemLinksTest(Player p)
        {
            ErrStart();
            int bad = 0;
            string id = null;
            ItemDrop.ItemData got = null;
            // A local function, so each failed check updates the enclosing bad count that the
            // summary prints.
            void Check(bool ok, string msg)
            {
                SelfTest.Line((ok ? "  " : "  BAD ") + msg);
                if (!ok)
                {
                    bad++;
                }
            }
            Clear(p);
            yield return W(0.3f);
            // The fixed seed makes repeated runs roll the same affixes.
            System.Random r = new System.Random(19);
            ItemDrop.ItemData it = null;
            // Tries at most 30 swords and stops at the first one that rolls. A failed roll removes
            // that sword so failed candidates do not pile up in the inventory. A null from GiveRaw
            // stops the loop, because later tries would fail the same way.
            for (int i = 0; i < 30 && it == null; i++)
            {
                ItemDrop.ItemData cand = GiveRaw(p, "SwordIron");
                if (cand == null)
                {
                    break;
                }
                string val;
                if (!LootRoller.Generate(cand, 140, ItemRarity.Rare, 0f, r, "selftest", out val))
                {
                    ((Humanoid)p).GetInventory().RemoveItem(cand);
                    continue;
                }
                // The pt.unid key is removed before the item is shared. The comparison below also
                // skips that key.
                cand.m_customData.Remove("pt.unid");
                it = cand;
            }
            Check(it != null, "a rare iron sword made");
            if (it == null)
            {
                Clear(p);
                SelfTest.Line("  itemlink: " + bad + " problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }
            // Share is expected to post the link to chat. The 1.5 s wait gives the snapshot time
            // to arrive before Received is queried by the returned id.
            id = ItemLinks.Share(it);
            yield return W(1.5f);
            // got holds the same object as recv so the lambda below can read the copy's custom
            // data. A custom-data entry passes if its key is pt.unid, if the copy lacks the key,
            // or if both values match. So only a differing value fails, not a missing key.
            ItemDrop.ItemData recv = got = ItemLinks.Received(id);
            bool copy = recv != null && recv.m_dropPrefab == it.m_dropPrefab && recv.m_quality == it.m_quality && it.m_customData.All(new Func<KeyValuePair<string, string>, bool>(kv =>
            {
                string b;
                return kv.Key == "pt.unid" || !got.m_customData.TryGetValue(kv.Key, out b) || b == kv.Value;
            })) && Rarity.Of(recv) == Rarity.Of(it);
            Check(id != null & copy, string.Format("link {0}: snapshot received {1}, same prefab, quality, custom data and rarity {2}", id, recv != null, copy));
            // The chat buffer is private and is read through Harmony's Traverse. The last line
            // holding a pt: link is taken as the one Share posted.
            List<string> buf = Traverse.Create((object)Chat.instance).Field("m_chatBuffer").GetValue<List<string>>();
            string line = ((buf != null) ? buf.LastOrDefault(new Func<string, bool>(s => s != null && s.Contains("<link=\"pt:"))) : null);
            // The three zero-width characters are shown as 0, 1 and | in the log so they appear in
            // the message. The check after the next one fails if any are present.
            Check(line != null && line.Contains("<link=\"pt:" + id) && line.Contains("<color=#"), "chat line: " + ((line != null) ? line.Replace('\u200B', '0').Replace('\u200C', '1').Replace('\u200D', '|') : AgNone));
            Check(line != null && line.Contains("<sprite name="), "chat line carries the item icon");
            Check(line != null && line.All((char c) => c != '\u200B' && c != '\u200C' && c != '\u200D'), "no hidden characters in the chat line (players without PoV read plain [Name])");
            // Resets the hide timer and forces the chat window on, so the screenshot shows the
            // link line and not a faded or hidden chat.
            Traverse.Create((object)Chat.instance).Field("m_hideTimer").SetValue(0f);
            ((Component)((Terminal)Chat.instance).m_chatWindow).gameObject.SetActive(true);
            yield return W(0.5f);
            yield return SelfTest.Shot("itemlink-chat", 0.2f);
            // ShowFor reports whether it found the link. The tooltip object must also be active
            // after the wait for this check to pass.
            bool hov = ItemLinks.ShowFor(id);
            yield return W(ArenaFlat);
            bool tip = UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf;
            Check(hov && tip, string.Format("hovering the link shows a tooltip: {0}, tooltip up {1}", hov, tip));
            yield return SelfTest.Shot("itemlink-tooltip", 0.2f);
            // Unpins the tooltip before clearing the inventory, so no tooltip from this test stays
            // on screen.
            ItemLinks.Unpin();
            Clear(p);
            SelfTest.Line("  itemlink: " + ((bad == 0) ? "OK" : (bad + " problem(s)")));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }
        /// <summary>
        /// Uses the triage struct instead of a local counter: fxm and fxl take it by ref, and the
        /// final summary reads triage.bad. Config values changed here are saved first and written
        /// back before the test finishes.
        /// </summary>
        internal static IEnumerator<object> ItemFixesTest(Player p)
        {
            ErrStart();
            axt triage = default(axt);
            triage.bad = 0;
            triage.db = ObjectDB.instance;
            // ResourceCells is forced on so the two cell rows below can change stack sizes. The
            // saved value is written back after the closed-box check.
            bool cellsWas = Plugin.ResourceCells.Value;
            Plugin.ResourceCells.Value = true;
            Rows(new Mod(Stat.CellsBars, 1f, false), new Mod(Stat.CellsStone, 1f, false));
            yield return W(ArenaFlat);
            // Each lookup falls back to -1 when no shared data is returned, so a missing prefab
            // fails the equality and > 30 checks. legacyFlametal is only logged.
            int copperBars = fxm("Copper", ref triage)?.m_maxStackSize ?? -1;
            int flametalBar = fxm("FlametalNew", ref triage)?.m_maxStackSize ?? -1;
            int legacyFlametal = fxm("Flametal", ref triage)?.m_maxStackSize ?? -1;
            int copperOre = fxm("CopperOre", ref triage)?.m_maxStackSize ?? -1;
            int flametalOre = fxm("FlametalOreNew", ref triage)?.m_maxStackSize ?? -1;
            fxl(flametalBar == copperBars && copperBars > 30, string.Format("t1566 bars box open: Copper {0}, Flametal bar (FlametalNew) {1}, legacy Flametal {2} (expected FlametalNew = Copper > 30)", copperBars, flametalBar, legacyFlametal), ref triage);
            fxl(flametalOre == copperOre, string.Format("t1566 ore box: CopperOre {0}, FlametalOreNew {1} (expected equal)", copperOre, flametalOre), ref triage);
            // With the rows cleared, FlametalNew must fall back to 30 or less. This checks that
            // the stack size changes in both directions.
            Rows(Array.Empty<Mod>());
            yield return W(ArenaFlat);
            int closed = fxm("FlametalNew", ref triage)?.m_maxStackSize ?? -1;
            fxl(closed <= 30, string.Format("t1566 bars box closed: FlametalNew back to {0} (expected vanilla <= 30)", closed), ref triage);
            Plugin.ResourceCells.Value = cellsWas;
            // Vineberry must map to the game's existing seed prefab and Raspberry to the mod's
            // own, judged by prefab name.
            GameObject seedV = CraftItems.SeedFor("Vineberry");
            fxl(seedV != null && seedV.name == "VineberrySeeds", "t1570 seed for Vineberry: " + ((seedV != null) ? seedV.name : AgNone) + " (expected VineberrySeeds, the game's own)", ref triage);
            GameObject seedR = CraftItems.SeedFor("Raspberry");
            fxl(seedR != null && seedR.name == "PT_SeedRaspberry", "t1570 seed for Raspberry: " + ((seedR != null) ? seedR.name : AgNone) + " (expected PT_SeedRaspberry, the game has none)", ref triage);
            bool sowWas = Plugin.WildSowingEnabled.Value;
            Plugin.WildSowingEnabled.Value = true;
            // Sync applies the changed WildSowing flag. The single yielded frame lets the change
            // settle before fxn is queried.
            WildSowing.Sync();
            yield return null;
            bool vinePlanting = fxn("Vineberry");
            bool rasPlanting = fxn("Raspberry");
            fxl(!vinePlanting && rasPlanting, string.Format("t1570 cultivator: our vineberry sapling {0}, our raspberry sapling {1} (expected False, True)", vinePlanting, rasPlanting), ref triage);
            Plugin.WildSowingEnabled.Value = sowWas;
            WildSowing.Sync();
            // Round-trips an 8-slot inventory holding 7 PT_SeedVineberry through a ZPackage. The
            // loaded item must come back as VineberrySeeds with the stack of 7 kept.
            Inventory junk = new Inventory("t1570", null, 4, 2);
            junk.AddItem("PT_SeedVineberry", 7, 1, 0, 0L, "", false, false);
            ZPackage pkg = new ZPackage();
            junk.Save(pkg);
            // Rewinds the package to its start. Without this, Load would begin reading where Save
            // stopped writing.
            pkg.SetPos(0);
            Inventory backIn = new Inventory("t1570b", null, 4, 2);
            backIn.Load(pkg);
            ItemDrop.ItemData x = backIn.GetAllItems().FirstOrDefault<ItemDrop.ItemData>();
            bool loaded = x != null && x.m_dropPrefab != null && x.m_dropPrefab.name == "VineberrySeeds" && x.m_stack == 7;
            string text = "t1570 saved PT_SeedVineberry x7 loads as {0} x{1} (expected VineberrySeeds x7)";
            string arg = ((x != null && x.m_dropPrefab != null) ? x.m_dropPrefab.name : "nothing");
            // A null int? formats as an empty string, so a missing item shows as "x" with no count
            // in the message.
            int? num;
            if (x != null)
            {
                num = new int?(x.m_stack);
            }
            else
            {
                int? num2 = default(int?);
                num = num2;
            }
            fxl(loaded, string.Format(text, arg, num), ref triage);
            Clear(p);
            yield return W(0.2f);
            string[] array = new string[]
            {
                "PiquantPieUncooked",
                "RoastedCrustPieUncooked"
            };
            // An uncooked pie's tooltip probe must return an empty list. A null probe, or a
            // missing item, also fails.
            for (int j = 0; j < array.Length; j++)
            {
                string pieKey = array[j];
                ItemDrop.ItemData pieRaw = SelfTest.Give(p, pieKey);
                List<string> pieLines = (pieRaw != null) ? ItemTooltip.MainProbe(pieRaw) : null;
                fxl(pieLines != null && pieLines.Count == 0, "t1587 " + pieKey + " tooltip numbers: [" + ((pieLines != null) ? string.Join(" | ", pieLines) : "-") + "] (expected none)", ref triage);
            }
            ItemDrop.ItemData pieHp = SelfTest.Give(p, "PiquantPie");
            ItemDrop.ItemData pieSta = SelfTest.Give(p, "RoastedCrustPie");
            // PiquantPie must give more health than stamina and RoastedCrustPie the opposite, and
            // each tooltip probe must return exactly two lines.
            fxl(pieHp != null && pieSta != null && pieHp.m_shared.m_food > pieHp.m_shared.m_foodStamina && pieSta.m_shared.m_foodStamina > pieSta.m_shared.m_food && ItemTooltip.MainProbe(pieHp).Count == 2 && ItemTooltip.MainProbe(pieSta).Count == 2, "t1587 cooked: Piquant [" + fxo(pieHp) + "], Roasted Crust [" + fxo(pieSta) + "] (expected health-heavy and stamina-heavy, two numbers each)", ref triage);
            Clear(p);
            // Applies a flat +12 damage row restricted to the Spirit subject. The 0.4 s wait lets
            // it take effect before the hits are modified.
            Rows(new Mod(Stat.DamagePct, 12f, false)
            {
                Form = Form.Flat,
                Overs = new Subject[]
                {
                    Subject.Spirit
                }
            });
            yield return W(0.4f);
            // A hit with no damage set, run through the same ModifyAttack path as the fire hit. It
            // must stay at zero total, while the 10-fire hit must gain spirit damage.
            HitData spiritHeal = new HitData();
            spiritHeal.m_ranged = true;
            spiritHeal.SetAttacker((Character)p);
            ((Character)p).GetSEMan().ModifyAttack(Skills.SkillType.ElementalMagic, ref spiritHeal);
            HitData fireSpirit = new HitData();
            fireSpirit.m_damage.m_fire = 10f;
            fireSpirit.m_ranged = true;
            fireSpirit.SetAttacker((Character)p);
            ((Character)p).GetSEMan().ModifyAttack(Skills.SkillType.ElementalMagic, ref fireSpirit);
            fxl(spiritHeal.m_damage.GetTotalDamage() <= 0f && fireSpirit.m_damage.m_spirit > 0f, string.Format("t1588 +12 spirit damage: zero-damage hit (heal) total {0:0.##}, fire hit spirit {1:0.##} (expected 0 and > 0)", spiritHeal.m_damage.GetTotalDamage(), fireSpirit.m_damage.m_spirit), ref triage);
            // Clears the damage row before the staff checks, so later results do not depend on it.
            Rows(Array.Empty<Mod>());
            foreach (string s in new string[]
            {
                "PT_StaffSpark",
                "PT_StaffKindling",
                "PT_StaffCinder",
                "PT_StaffStorm"
            })
            {
                // A missing staff counts as one failed check and skips the stats check for that
                // name. A present staff needs at least 200 durability and 50 per level. Base
                // damage is only logged.
                ItemDrop.ItemData.SharedData staffShared = SelfTest.fxm(s, ref triage);
                if (staffShared == null)
                {
                    SelfTest.fxl(false, "t1579 " + s + " missing", ref triage);
                }
                else
                {
                    SelfTest.fxl(staffShared.m_maxDurability >= 200f && staffShared.m_durabilityPerLevel >= 50f, string.Format("t1579 {0}: durability {1} +{2}/level, base damage {3:0.#} (expected 200 +50)", new object[]
                    {
                        s,
                        staffShared.m_maxDurability,
                        staffShared.m_durabilityPerLevel,
                        staffShared.m_damages.GetTotalDamage()
                    }), ref triage);
                }
            }
            ItemDrop.ItemData.SharedData spark = SelfTest.fxm("PT_StaffSpark", ref triage);
            ItemDrop.ItemData.SharedData kindling = SelfTest.fxm("PT_StaffKindling", ref triage);
            // Exact float comparisons: spark must be exactly 8 fire and 6 blunt, and kindling must
            // total exactly 13.
            bool staffShape = spark != null && kindling != null && spark.m_damages.m_fire == 8f && spark.m_damages.m_blunt == 6f && kindling.m_damages.GetTotalDamage() == 13f;
            string text2 = "t1579 spark {0}+{1}, kindling total {2} (expected 8+6, 13)";
            // Boxing a null float? gives null, which formats as empty. So a missing staff leaves
            // blanks in the message instead of throwing.
            object arg2;
            if (spark != null)
            {
                float fire = spark.m_damages.m_fire;
                arg2 = fire;
            }
            else
            {
                float? num3 = new float?();
                arg2 = num3;
            }
            object arg3;
            if (spark != null)
            {
                float blunt = spark.m_damages.m_blunt;
                arg3 = blunt;
            }
            else
            {
                float? num4 = new float?();
                arg3 = num4;
            }
            float? num5;
            if (kindling == null)
            {
                num5 = new float?();
            }
            else
            {
                num5 = new float?(kindling.m_damages.GetTotalDamage());
            }
            fxl(staffShape, string.Format(text2, arg2, arg3, num5), ref triage);
            // The summary label differs from the test name, but the count is every failed fxl
            // check, taken from the shared triage struct.
            SelfTest.Line("  items1024: " + ((triage.bad == 0) ? "OK" : (triage.bad + " problem(s)")));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
            yield break;
        }
    }
}
