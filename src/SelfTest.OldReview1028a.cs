#if DEBUG
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.UI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Selnotix.Api;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        public static IEnumerator Run(Player p)
        {
            ErrStart();
            lm lz;
            lz.bad = 0;

            // t1617: the own burn is a share of current health, not of maximum health.
            ObjectDB db = ObjectDB.instance;
            StatSet stats = Progress.Current?.Stats;
            float hpWas = p.GetHealth();
            float hpMax = p.GetMaxHealth();
            p.SetHealth(hpMax);
            float burnFull = Keystones.OwnBurnPerSecond(p, stats);
            p.SetHealth(hpMax * 0.5f);
            float burnHalf = Keystones.OwnBurnPerSecond(p, stats);
            p.SetHealth(hpWas);
            gdb(burnFull > 0f && Mathf.Abs(burnHalf / burnFull - 0.5f) < LumClipMax,
                $"t1617 Eternal Pyre own burn: at full health {hpMax:0} -> {burnFull:0.##}/s, at half -> {burnHalf:0.##}/s (expected half as much: share of current health, not maximum)", ref lz);

            // t1649: every craftable (or cooked) bow and crossbow carries the tanner's craft.
            var noTanner = new List<string>();
            int bows = 0;
            string ashFang = "missing", goldBow = "missing";
            var cooked = new HashSet<string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                CookingStation station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                if (station?.m_conversion != null)
                {
                    foreach (CookingStation.ItemConversion conv in station.m_conversion)
                    {
                        if (conv?.m_to != null) cooked.Add(conv.m_to.gameObject.name);
                    }
                }
            }
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
                if (shared == null) continue;
                if (shared.m_skillType != Skills.SkillType.Bows && shared.m_skillType != Skills.SkillType.Crossbows) continue;
                if (!CraftEquipment.IsEquipment(shared)) continue;
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                if (db.GetRecipe(item) == null && !cooked.Contains(prefab.name)) continue;
                bows++;
                EquipmentProfessions crafts = CraftEquipment.Of(item);
                if (prefab.name == "BowAshlands") ashFang = crafts.ToString();
                if (prefab.name == "BowGold") goldBow = crafts.ToString();
                if ((crafts & EquipmentProfessions.Tanner) == 0) noTanner.Add(prefab.name + "=" + crafts.ToString());
            }
            gdb(bows > 0 && noTanner.Count == 0,
                $"t1649 craftable bows and crossbows {bows}: Ash Fang (BowAshlands) {ashFang}, cooled gold bow (BowGold) {goldBow}; without the armorer's craft [{string.Join(AgComma, noTanner)}] (expected none)", ref lz);

            // t1418: dropping Heavy Grip with a battleaxe and a shield in hand keeps
            // the battleaxe and takes the shield off.
            Clear(p);
            Rows(new Mod(Stat.HeavyGrip, 1f, false));
            yield return W(0.4f);
            {
                ItemDrop.ItemData axe = Give(p, "Battleaxe"), shield = Give(p, "ShieldWood");
                yield return Wield(p, axe, 4f);
                yield return Wield(p, shield, 4f);
                yield return W(0.3f);
                if (axe == null || shield == null || !p.IsItemEquiped(axe) || !p.IsItemEquiped(shield))
                {
                    Line($"  t1418 SKIP: Heavy Grip setup - battleaxe held {axe != null && p.IsItemEquiped(axe)}, shield held {shield != null && p.IsItemEquiped(shield)} (the two did not go together)");
                }
                else
                {
                    Rows();
                    yield return W(0.6f);
                    gdb(p.IsItemEquiped(axe) && !p.IsItemEquiped(shield),
                        $"t1418 Heavy Grip refunded with a battleaxe and a shield in hand: battleaxe held {p.IsItemEquiped(axe)}, shield held {p.IsItemEquiped(shield)} (expected True, False)", ref lz);
                }
                Rows();
                Clear(p);
            }

            // t1652: an over-long requirement amount fits the game's box on one line.
            InventoryGui gui = InventoryGui.instance;
            GameObject reqElement = gui != null && gui.m_recipeRequirementList != null
                ? gui.m_recipeRequirementList.FirstOrDefault(x => x != null)
                : null;
            var fitOneLine = AccessTools.Method(AccessTools.Inner(typeof(Conveniences), "InventoryGui_SetupRequirement_Chests"), "FitOneLine");
            if (reqElement == null || fitOneLine == null)
            {
                gdb(false, $"t1652 setup: requirement element {reqElement != null}, FitOneLine {fitOneLine != null}", ref lz);
            }
            else
            {
                var canvas = new GameObject("PT_SelfTest1652", typeof(RectTransform), typeof(Canvas));
                canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                try
                {
                    GameObject element = UnityEngine.Object.Instantiate(reqElement, canvas.transform, false);
                    element.SetActive(true);
                    TMP_Text amount = element.transform.Find("res_amount")?.GetComponent<TMP_Text>();
                    if (amount == null)
                    {
                        gdb(false, "t1652 no res_amount in the requirement element", ref lz);
                    }
                    else
                    {
                        float fontWas = amount.fontSize;
                        amount.text = "270/250";
                        amount.ForceMeshUpdate();
                        int linesWas = amount.textInfo.lineCount;
                        fitOneLine.Invoke(null, new object[] { amount });
                        amount.ForceMeshUpdate();
                        float width = amount.textBounds.size.x;
                        float box = amount.rectTransform.rect.width;
                        gdb(amount.textInfo.lineCount == 1 && width <= box + 1f && amount.fontSize <= fontWas + 0.01f,
                            $"t1652 «270/250» in the game's amount box {box:0} wide: lines {linesWas} -> {amount.textInfo.lineCount}, text width {width:0}, font {fontWas:0.#} -> {amount.fontSize:0.#} (expected one line inside the box, no larger than the game's size)", ref lz);
                    }
                }
                finally
                {
                    UnityEngine.Object.Destroy(canvas);
                }
            }

            // t1630: with the eitr bar lifted, the buff strip stays over the stamina bar.
            {
                Hud hud = Hud.instance;
                if (!Plugin.StatusStrip.Value || HudPieces.Claimed("buffs")
                    || hud == null || hud.m_eitrBarRoot == null || hud.m_staminaBar2Root == null)
                {
                    Line("  t1630 buff strip SKIP: strip off, placed by another mod, or no eitr/stamina bar");
                }
                else
                {
                    RectTransform eitrRoot = hud.m_eitrBarRoot;
                    Harmony lift = new Harmony("pov.selftest.t1630lift");
                    TimedStatus.Show("SelfTest1630", "Self-test", "", "onslaught", 30f, false, null, false, false, null);
                    try
                    {
                        yield return W(0.4f);
                        lift.Patch(AccessTools.Method(typeof(Hud), "Update"), postfix: new HarmonyMethod(typeof(SelfTest), nameof(T1630Lift)) { priority = Priority.First });
                        t1630Lift = Screen.height * 0.35f;
                        yield return W(0.3f);
                        RectTransform strip = Traverse.Create(typeof(BuffStrip)).Field("strip").GetValue<RectTransform>();
                        var corners = new Vector3[4];
                        eitrRoot.GetWorldCorners(corners);
                        float eitrTop = (corners[1].y + corners[2].y) * 0.5f;
                        hud.m_staminaBar2Root.GetWorldCorners(corners);
                        float staminaTop = (corners[1].y + corners[2].y) * 0.5f;
                        if (strip == null || !strip.gameObject.activeInHierarchy)
                        {
                            gdb(false, $"t1630 buff strip not shown with a timed status (strip {strip != null})", ref lz);
                        }
                        else
                        {
                            float stripBottom = strip.position.y;
                            gdb(eitrTop - staminaTop > Screen.height * 0.2f
                                && Mathf.Abs(stripBottom - staminaTop) < Mathf.Abs(stripBottom - eitrTop),
                                $"t1630 eitr bar root moved {Screen.height * 0.35f:0} px up: strip bottom {stripBottom:0}, stamina top {staminaTop:0}, moved eitr top {eitrTop:0} (expected the strip over stamina, not dragged up with eitr)", ref lz);
                        }
                    }
                    finally
                    {
                        t1630Lift = 0f;
                        lift.UnpatchSelf();
                        TimedStatus.Hide("SelfTest1630");
                    }
                }
            }

            // t1503: hovering a look names it on the look line, which fits its field.
            Clear(p);
            ItemDrop.ItemData h1503 = Give(p, "HelmetLeather");
            if (h1503 != null) p.EquipItem(h1503);
            {
                var iw1503 = InventoryGui.instance;
                Sheet sh1503 = Module.CurrentSheet;
                if (iw1503 == null || sh1503 == null)
                {
                    Line("  t1503 SKIP: no equipment window (system off or hosted by another mod)");
                }
                else
                {
                    iw1503.Show(null, 1);
                    yield return W(0.4f);
                    sh1503.ShowAppearance(true);
                    yield return W(0.6f);
                    try
                    {
                        string prefix = Words.Get("look") + ": ";
                        var tmp = UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                            .FirstOrDefault(t => t != null && t.isActiveAndEnabled && t.text != null && t.text.StartsWith(prefix));
                        var hovers = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                            .Where(m => m != null && m.isActiveAndEnabled && m.GetType().Name == "LookHover").ToList();
                        if (tmp == null || hovers.Count == 0) gdb(false, $"t1503 look name line {(tmp != null ? "«" + tmp.text + "»" : "missing")}, hoverable looks {hovers.Count} (expected a «{prefix}…» line and looks)", ref lz);
                        else
                        {
                            string before = tmp.text;
                            int hit = 0, overflow = 0; string overflowName = "";
                            foreach (var hv in hovers)
                            {
                                string nm = Traverse.Create(hv).Field("Name").GetValue<string>();
                                ((IPointerEnterHandler)hv).OnPointerEnter(null);
                                if (tmp.text == nm) hit++;      // the line now names the hovered look
                                // review1117 item 4: the name, narrowed or not, stays inside
                                // the one-line field (<=2 px: the glyphs' ink overhang).
                                tmp.ForceMeshUpdate();
                                if (tmp.textBounds.size.x - tmp.rectTransform.rect.width > 2f) { overflow++; overflowName = nm; }
                                ((IPointerExitHandler)hv).OnPointerExit(null);
                            }
                            gdb(hit == hovers.Count && tmp.text == before && overflow == 0,
                                $"t1503 look line «{before}»: hover shows the hovered look {hit}/{hovers.Count}, back to «{tmp.text}» on exit, names spilling out of the line {overflow}{(overflow > 0 ? " (e.g. «" + overflowName + "»)" : "")} (expected all, the same, 0)", ref lz);
                        }
                    }
                    finally
                    {
                        sh1503.ShowAppearance(false);
                        iw1503.Hide();
                    }
                    yield return W(0.3f);
                }
                Clear(p);
            }

            foreach (string skip in new[]
            {
                "t1618/t1368 SKIP: covered by review1026a (prefix before EquipInventoryItems, idempotent on the live player); replaying a save load would move the live rows",
                "t1580/t1581/t1650 SKIP: covered by ui1024 (tooltip off the hovered cell, click goes through, weapon panel = tooltip total)",
                "t1513 SKIP: covered by world1021 and ui1024 (dungeon keys kept in the character copy); the report itself is about a dedicated server",
                "t1356 SKIP: needs a real Alt hold on a pinned tooltip",
                "t1348 SKIP: colour readability is a visual judgement",
                "t1401/t1423 SKIP: stutters in a large explored world - long play and the player's log (soak exists)",
                "t1231/t1339 SKIP: dedicated server",
                "t1316/t1303 SKIP: needs a second player"
            })
            {
                Line("  " + skip);
            }
            Line("  review1028a: " + (lz.bad == 0 ? "OK" : lz.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
#endif
