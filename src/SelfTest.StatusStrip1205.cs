/*
 * Puts the player into a fixed state and compares what the mod's status strip and minimap views
 * draw against the game's own status data, recording each failed check through Ac and printing one
 * summary line at the end. The player gets five statuses, a recharging guardian power and two
 * timed statuses, and a Harmony prefix is placed on the game's environment-status update. Each
 * stage changes a setting or a status, then yields to W so the HUD can redraw before its squares
 * are read. Later stages cover the active guardian power, wrapping into rows, turning the strip
 * off and on, both minimap styles, and how a granted gem's board cell looks. Two nested finally
 * blocks restore the settings, statuses, guardian power, death timer, inventory and gem board
 * whether the stages finish or one of them throws.
 */
namespace PassiveTree;

using HarmonyLib;

using System;

using System.Linq;

using System.Collections.Generic;

using System.Collections;

using PassiveTree.UI;

using PassiveTree.Gear;

using PassiveTree.Gems;

using UnityEngine;

using UnityEngine.UI;

public static partial class SelfTest {
    /// <summary>
    /// Every yield hands control back to the caller for the time W gives, so nothing below reads
    /// squares in the same frame in which it changed them.
    /// </summary>
    private static System.Collections.IEnumerator StatusStrip1205Step(Player p) {
        const string id = "pov.selftest.statusstrip1205";
        ErrStart();
        // Reset so that the summary counts only the checks that failed in this step.
        acBad = 0;
        SEMan sem = p.GetSEMan();
        Hud hud = Hud.instance;
        var harmony = new Harmony(id);
        // The patch is made under the step's own id, so UnpatchSelf in the outer finally removes
        // exactly this prefix and nothing else.
        harmony.Patch(AccessTools.Method(typeof(Player), "UpdateEnvStatusEffects"),
            prefix: new HarmonyMethod(typeof(SelfTest), nameof(SkipEnv)));
        // The field is private, so it is read and written through Traverse; the saved value goes
        // back in the outer finally.
        var timeSinceDeath = Traverse.Create(p).Field<float>("m_timeSinceDeath");
        float oldTimeSinceDeath = timeSinceDeath.Value;
        string oldGuardianPower = p.GetGuardianPowerName();
        float oldGuardianCooldown = p.m_guardianPowerCooldown;
        bool oldStatusStrip = Plugin.StatusStrip.Value;
        VanillaStatusView oldVanillaStatus = Plugin.VanillaStatuses.Value;
        // These five are matched one by one below; only Wet and Cold are expected to be flagged
        // harmful.
        string[] own = { "Wet", "Cold", "Rested", "CorpseRun", "SoftDeath" };
        // Thirteen more statuses, added later so that the strip holds more than twelve squares and
        // has to wrap.
        string[] third = { "Potion_hasty", "Potion_swimmer", "Potion_tamer", "Potion_strength",
                           "Potion_frostresist", "Potion_poisonresist", "Potion_LightFoot",
                           "Potion_BugRepellent", "Potion_barleywine", "Potion_tasty",
                           "Potion_bzerker", "Shelter", "Warm" };
        try {
            // Several statuses at once, a recharging guardian power and two timed statuses.
            Plugin.StatusStrip.Value = true;
            Plugin.VanillaStatuses.Value = VanillaStatusView.Strip;
            timeSinceDeath.Value = 2f;
            foreach (string s in own)
                sem.AddStatusEffect(s.GetStableHashCode(), true, 0, 0, -1);
            p.SetGuardianPower("GP_Eikthyr");
            // A 300 second cooldown makes the power show as recharging, with a time string on its
            // square.
            p.m_guardianPowerCooldown = 300f;
            TimedStatus.Show("SelfTest1205", "Self-test", "", "onslaught", 30f);
            // This timed status is expected among the vanilla squares under the name
            // "Overlevelled", not in the separate row named "pov:xp".
            TimedStatus.Show("XpPenalty", "Overlevelled", "", "v2:skill-experience", 30f, true, "-40%", false, true);
            yield return W(.8f);

            // Each entry carries a name, icon, text, harmful flag and, in Item5, a position; a
            // list copy is taken because it is searched several times.
            var squares = BuffStrip.VanillaSquares().ToList();
            Line("  squares: " + string.Join(AgComma, squares.Select(s => s.name + " " + s.text)));
            foreach (string s in own) {
                var se = sem.GetStatusEffect(s.GetStableHashCode());
                if (se == null) { Ac(false, $"{s}: the game did not keep the status on the player"); continue; }
                // If no square matches, the default tuple has a null name, which is why the check
                // below tests sq.name != null.
                var sq = squares.FirstOrDefault(e => e.name == se.m_name);
                string text = se.GetIconText() ?? "";
                bool harmful = s is "Wet" or "Cold";
                Ac(sq.name != null && sq.icon == se.m_icon && sq.text == text && sq.harmful == harmful,
                    $"{s}: square {sq.name != null}, icon {(sq.icon != null ? sq.icon.name : AgNone)} = game's {(se.m_icon != null ? se.m_icon.name : AgNone)}, text '{sq.text}' = game's '{text}' (ttl {se.m_ttl:0}), harmful {sq.harmful} (expected {harmful})");
            }
            var guardian = squares.FirstOrDefault(e => e.name == "pov:guardian");
            // The square's text must equal GetTimeString of the cooldown the game reports, and gcd
            // > 0 shows the power is still recharging.
            p.GetGuardianPowerHUD(out StatusEffect guardianSe, out float gcd);
            Ac(guardian.name != null && guardianSe != null && guardian.icon == guardianSe.m_icon
                && guardian.text == StatusEffect.GetTimeString(gcd) && gcd > 0f,
                $"guardian power recharging: square {guardian.name != null}, icon {(guardian.icon != null ? guardian.icon.name : AgNone)}, text '{guardian.text}' (game's '{StatusEffect.GetTimeString(gcd)}')");
            Ac(squares.Any(e => e.name == "Overlevelled") && !squares.Any(e => e.name == "pov:xp"),
                "bottom-centre vanilla row includes Overlevelled and excludes the separate PoV row");
            var strip = BuffStrip.Squares().FirstOrDefault(e => e.name == "Self-test");
            Ac(strip.name != null && strip.icon != null && !strip.harmful,
                $"our own status: square {strip.name != null}, icon {(strip.icon != null ? strip.icon.name : AgNone)}");
            // ... so the game's list under the minimap stays empty.
            Ac(hud.m_statusEffects.Count == 0, $"the game's list under the minimap: {hud.m_statusEffects.Count} rows (expected 0)");

            // The ready guardian power is a status effect on the player: its square replaces
            // the recharge square.
            sem.AddStatusEffect("GP_Eikthyr".GetStableHashCode(), true, 0, 0, -1);
            // Once the power's own effect is on the player, its square should replace the
            // "pov:guardian" recharge square.
            yield return W(.5f);
            squares = BuffStrip.VanillaSquares().ToList();
            var gpSe = sem.GetStatusEffect("GP_Eikthyr".GetStableHashCode());
            // If the effect is missing, gpSq stays default, so the check below fails instead of
            // throwing on a null gpSe.
            var gpSq = gpSe == null ? default : squares.FirstOrDefault(e => e.icon == gpSe.m_icon);
            Ac(gpSe != null && gpSq.name != null && gpSq.icon == gpSe.m_icon && gpSq.text == (gpSe.GetIconText() ?? "")
                && !squares.Any(e => e.name == "pov:guardian"),
                $"guardian power's effect: square {gpSq.name != null}, text '{gpSq.text}' (game's '{gpSe?.GetIconText()}'), recharge square gone {!squares.Any(e => e.name == "pov:guardian")}");

            // More statuses: the strip wraps into rows of twelve.
            foreach (string s in third)
                sem.AddStatusEffect(s.GetStableHashCode(), true, 0, 0, -1);
            yield return W(.6f);
            squares = BuffStrip.VanillaSquares().ToList();
            // Each distinct y value counts as one row. (n + 11) / 12 rounds n / 12 up, so 19
            // squares should give 30 / 12 = 2 rows, and 12 squares only 1.
            var ys = squares.Select(s => s.Item5.y).Distinct().OrderBy(y => y).ToList();
            // Item5.x is measured from the centre, so the 231.5 limit caps half the width of a
            // full row.
            float widest = squares.Max(s => s.Item5.x);
            Ac(squares.Count > 12 && ys.Count == (squares.Count + 11) / 12 && widest <= 231.5f,
                $"{squares.Count} squares in {ys.Count} rows at y {string.Join("/", ys.Select(y => y.ToString("0")))}, widest {widest:0} px from the centre (expected rows of 12, no wider than 231)");
            // The extra statuses are removed here, so the strip-off check below counts only the
            // remaining ones.
            foreach (string s in third) sem.RemoveStatusEffect(s.GetStableHashCode(), true);

            // 'StatusStrip' off: the game's own list takes the statuses back and the strip hides.
            Plugin.StatusStrip.Value = false;
            yield return W(.5f);
            var list = new List<StatusEffect>();
            // The game's list of statuses that should appear on the HUD. With the strip off, the
            // HUD must show one row for each of them, and at least the five own ones.
            sem.GetHUDStatusEffects(list);
            // The strip is read from a private static field; if it was never created, it counts as
            // hidden.
            var stripBar = Traverse.Create(typeof(BuffStrip)).Field("strip").GetValue<RectTransform>();
            Ac(hud.m_statusEffects.Count == list.Count && list.Count >= own.Length
                && (stripBar == null || !stripBar.gameObject.activeSelf),
                $"strip off: the game's list has {hud.m_statusEffects.Count} rows for {list.Count} statuses, strip hidden {stripBar == null || !stripBar.gameObject.activeSelf}");
            // ... and turning it back on empties it again.
            Plugin.StatusStrip.Value = true;
            yield return W(.5f);
            // The strip takes the statuses back, so the game's list must be empty again.
            Ac(hud.m_statusEffects.Count == 0, $"strip on again: the game's list {hud.m_statusEffects.Count} rows (expected 0)");

            // What the game draws under the minimap itself, as a list and as squares.
            var styles = new[] { VanillaStatusView.MinimapList, VanillaStatusView.MinimapSquares };
            foreach (var style in styles) {
                Plugin.VanillaStatuses.Value = style;
                yield return W(.5f);
                // MapEntries lists what is drawn under the minimap, and Squares what stays in the
                // strip. A status must appear in exactly one of them.
                var entries = BuffStrip.MapEntries().ToList();
                var inStrip = BuffStrip.Squares().ToList();
                bool asList = style == VanillaStatusView.MinimapList;
                foreach (string s in new[] { "Wet", "Cold" }) {
                    var se = sem.GetStatusEffect(s.GetStableHashCode());
                    if (se == null) { Ac(false, $"{style} {s}: the game did not keep the status"); continue; }
                    var e = entries.FirstOrDefault(x => x.name == se.m_name);
                    string label = Localization.instance.Localize(se.m_name);
                    // In the list style the entry's harmful flag must be true and its label must
                    // equal the localised name. In the squares style the flag must be false and
                    // the label is not checked.
                    Ac(e.name != null && e.harmful == asList && e.icon == se.m_icon
                        && e.text == (se.GetIconText() ?? "") && (!asList || e.label == label)
                        && !inStrip.Any(x => x.name == se.m_name),
                        $"{style} {s}: under the minimap {e.name != null}, row {e.harmful}, name '{e.label}' (game's '{label}'), text '{e.text}', also in the strip {inStrip.Any(x => x.name == se.m_name)}");
                }
                // The timed penalty moves with the vanilla setting, while the test's own timed
                // status stays in the strip.
                Ac(entries.Any(e => e.name == "Overlevelled") && !inStrip.Any(e => e.name == "Overlevelled"),
                    $"{style}: Overlevelled follows the vanilla setting");
                Ac(inStrip.Any(e => e.name == "Self-test") && !entries.Any(e => e.name == "Self-test"),
                    $"{style}: our own status stays in the strip");
                Ac(hud.m_statusEffects.Count == 0, $"{style}: the game's list {hud.m_statusEffects.Count} rows (expected 0)");
            }

            // A granted gem in the inventory: its home on the board uses the native square.
            string oldGems = GemPlayer.Raw;
            ItemDrop.ItemData item = Give(p, "StaffFireball");
            InventoryGui inv = InventoryGui.instance;
            try {
                Ac(item != null && inv != null, "a granted Fireball gem is available to inspect");
                if (item != null && inv != null) {
                    // This finds the first empty column in row 0. FirstOrDefault gives 0 when
                    // every column is full, so the next line checks again that the slot is empty
                    // before moving the item.
                    int column = Enumerable.Range(0, p.GetInventory().GetWidth()).FirstOrDefault(x => p.GetInventory().GetItemAt(x, 0) == null);
                    if (item.m_gridPos.y != 0 && p.GetInventory().GetItemAt(column, 0) == null) {
                        item.m_gridPos = new Vector2i(column, 0);
                        p.GetInventory().Changed(false, false);
                    }
                    // A fresh board is set before the inventory and skills sheet open, so the
                    // sheet is built from this state.
                    GemPlayer.TestSet(BoardState.Fresh());
                    inv.Show(null, 1);
                    yield return W(.6f);
                    Module.ShowSkills();
                    yield return W(.6f);

                    var board = Module.CurrentSheet?.Board;
                    GemDef gem = ItemGrants.GemOf(item);
                    // A home cell is keyed "home:" + gem id + "@" + the item's uid; any missing
                    // link leaves home and the images below null.
                    RectTransform home = board?.HomeRect("home:" + gem?.Id + "@" + ItemGrants.UidOf(item));
                    Image fill = home?.Find("Fill")?.GetComponent<Image>();
                    Image gemImage = home?.Find("Gem")?.GetComponent<Image>();
                    Image itemArt = home?.Find("Gem art")?.GetComponent<Image>();
                    // The native square is the background sprite of the inventory slot prefab's
                    // button, which the cell's Fill must reuse.
                    Button button = inv.m_playerGrid.m_elementPrefab.GetComponent<InventoryElement>().m_button;
                    Image background = button.targetGraphic as Image;
                    Ac(fill != null && fill.sprite != null && fill.sprite == background?.sprite
                        && gemImage != null && gemImage.enabled && gemImage.sprite != null && gemImage.sprite == GemArt.Cut(gem)
                        && itemArt != null && !itemArt.enabled && Mathf.Approximately(home.rect.width, home.rect.height),
                        "the granted home uses the native square and ordinary item art");
                    if (fill != null && gemImage != null && background != null) {
                        HexView hex = home.GetComponent<HexView>();
                        BoardState fresh = BoardState.Fresh();
                        var scheme = new Scheme();
                        foreach (bool occupied in new[] { true, false })
                            foreach (bool highlighted in new[] { false, true }) {
                                // All four combinations of occupied and highlighted are drawn.
                                // "Occupied" uses the player's current board and "empty" uses a
                                // fresh one.
                                hex.Show(occupied ? GemPlayer.State : fresh, scheme, highlighted, false);
                                Color tint = highlighted ? button.colors.highlightedColor : button.colors.normalColor;
                                // This follows Unity's colour-tint transition: the background
                                // colour times the tint, times the multiplier. A white background
                                // with a white normal tint and multiplier 1 gives white.
                                Color expected = background.color * (tint * button.colors.colorMultiplier);
                                Ac(fill.color == expected && gemImage.enabled == occupied
                                    && (!occupied || (gemImage.color == Color.white && gemImage.sprite == GemArt.Cut(gem))),
                                    $"granted cell occupied={occupied}, highlighted={highlighted}: background {fill.color} (expected {expected}), gem visible={gemImage.enabled}");
                            }
                    }
                }
            } finally {
                // Runs even if a check above throws: the inventory is closed, the granted item
                // removed and the saved board parsed back.
                if (inv != null) inv.Hide();
                if (item != null) p.GetInventory().RemoveItem(item);
                GemPlayer.TestSet(BoardState.Parse(oldGems));
            }
        } finally {
            // The settings go back first. The loop below then also removes GP_Eikthyr, which was
            // added in the middle of the test.
            Plugin.StatusStrip.Value = oldStatusStrip;
            Plugin.VanillaStatuses.Value = oldVanillaStatus;
            harmony.UnpatchSelf();
            foreach (string s in own.Concat(third).Concat(new[] { "GP_Eikthyr" }))
                sem.RemoveStatusEffect(s.GetStableHashCode(), true);
            timeSinceDeath.Value = oldTimeSinceDeath;
            // The original guardian power and cooldown are restored after its effect has been
            // removed.
            p.SetGuardianPower(oldGuardianPower);
            p.m_guardianPowerCooldown = oldGuardianCooldown;
            TimedStatus.Hide("SelfTest1205");
            TimedStatus.Hide("XpPenalty");
        }

        // The summary reports how many checks failed and what was collected since ErrStart.
        Line("  statusstrip1205: " + (acBad != 0 ? acBad + " problem(s)" : "OK") + "; errors: " + ErrStop());
    }
}
