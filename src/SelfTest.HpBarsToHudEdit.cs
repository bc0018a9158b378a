/*
 * Two coroutine test steps run against a live player and share one shape. Each calls Clear on the
 * player, changes global settings, and yields to the game between changes so the HUD can redraw.
 * Failed checks are counted on a state value. At the end the settings are put back, and an
 * OK-or-count line is printed together with ErrStop's result. The first step measures and captures
 * enemy health bars on a row of greydwarfs under several icon sizes, status scales and star
 * shares. The second moves, clamps, edits and resets on-screen cell group positions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Jotunn.Utils;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The working values of HpBarsStep: the row of greydwarfs with their modifier sets and stars.
        private sealed class HpBarsState
        {
            public Player p;
            public int bad;
            public Vector3 fwd;
            public Quaternion look;
            public RarityMods.Mod[] sets;
            public int[] starsOf;
            public List<Character> made;
            public Vector3[] corners;

            public void Check(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

            // Holds the view down the row and lets the bars redraw.
            public IEnumerator Settle()
            {
                p.transform.rotation = look;
                yield return W(ArenaFlat);
            }

            // Logs each greydwarf's bar: its width against the game's and where it sits on screen.
            public void Measure(string label)
            {
                for (int i = 0; i < made.Count; i++)
                {
                    Character c = made[i];
                    if (c == null || !EnemyHud.instance.m_huds.TryGetValue(c, out EnemyHud.HudData hud) || hud.m_gui == null)
                    {
                        Line("  " + label + " #" + i + ": no bar");
                        continue;
                    }
                    bool measured = RarityHud.Widths(hud.m_gui, out float shown, out float game);
                    ((RectTransform)hud.m_gui.transform).GetWorldCorners(corners);
                    Line(string.Format("  {0} #{1} ({2} mods, {3} stars): bar {4:0.#} (game {5:0.#}{6}), screen x {7:0}-{8:0}, y {9:0}-{10:0}",
                        label, i, sets[i], starsOf[i], shown, game, measured ? "" : ", not measured", corners[0].x, corners[2].x, corners[0].y, corners[2].y));
                }
            }

            public IEnumerator Shot(string name) => SelfTest.Shot(name, 0.2f);
        }

        private static IEnumerator HpBarsStep(Player p)
        {
            // every hp bar: a row of greydwarfs (level 1 plain, the rest rare with more and more
            // modifiers and stars), measured and shot at each icon size and bar scale, then with a
            // bigger star share. Last the mods and stars come off one of them and its bar has to be
            // the game's width again.
            HpBarsState s = new HpBarsState();
            s.p = p;
            ErrStart();
            s.bad = 0;
            Clear(s.p);
            s.p.SetGodMode(true);
            // Every setting changed below is captured here so the end of the step can write it
            // back; StarShare is restored early, right after its own shot.
            RarityHud.Show oldMode = RarityHud.Mode.Value;
            bool oldStars = RarityHud.StarCounter.Value;
            float oldScale = Plugin.EnemyStatusScale.Value;
            float oldIcon = RarityHud.IconBase;
            float oldShare = RarityHud.StarShare;
            bool oldHealth = Plugin.EnemyHealthNumbers.Value;
            bool oldArmour = Plugin.EnemyArmourNumbers.Value;
            RarityHud.Mode.Value = RarityHud.Show.Icons;
            RarityHud.StarCounter.Value = true;
            Plugin.EnemyHealthNumbers.Value = true;
            Plugin.EnemyArmourNumbers.Value = true;
            // Facing is flattened to the ground plane so the row stands level even when the player
            // looks up or down; side then points across the row.
            s.fwd = s.p.transform.forward;
            s.fwd.y = 0f;
            s.fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, s.fwd);
            // sets and starsOf are parallel arrays: entry i gives the i-th greydwarf both its
            // modifier set and its star count, so index 4 carries five modifiers and five stars.
            s.sets = new RarityMods.Mod[]
            {
                RarityMods.Mod.None,
                RarityMods.Mod.Swift,
                RarityMods.Mod.Swift | RarityMods.Mod.Burning,
                RarityMods.Mod.Swift | RarityMods.Mod.Hardy | RarityMods.Mod.Burning,
                RarityMods.Mod.Swift | RarityMods.Mod.Hardy | RarityMods.Mod.Burning | RarityMods.Mod.Keen | RarityMods.Mod.Piercing
            };
            s.starsOf = new int[] { 0, 1, 2, 3, 5 };
            s.made = new List<Character>();
            for (int i = 0; i < s.sets.Length; i++)
            {
                // (i - 2) * 2.6 gives offsets -5.2, -2.6, 0, 2.6, 5.2, so the five greydwarfs are
                // centred 6.5 units ahead of the player, each facing back along -fwd.
                Vector3 at = s.p.transform.position + s.fwd * 6.5f + side * ((i - 2) * 2.6f);
                Character c = RcSpawn("Greydwarf", at, -s.fwd);
                if (c == null)
                {
                    // A failed spawn is only recorded and not added to made, so indexes in made no
                    // longer match sets; the final check guards on Count == 5 for that.
                    s.Check(false, "spawn " + i.ToString());
                }
                else
                {
                    BaseAI ai = c.GetComponent<BaseAI>();
                    if (ai != null)
                    {
                        // AI and all speeds are turned off so each greydwarf stays where it was
                        // placed and its bar keeps the same screen spot across every measurement.
                        ai.enabled = false;
                    }
                    c.m_speed = 0f;
                    c.m_runSpeed = 0f;
                    c.m_walkSpeed = 0f;
                    // Level is stars plus one, so the plain first greydwarf is level 1 and the
                    // last is level 6.
                    c.SetLevel(s.starsOf[i] + 1);
                    // Only index 0 stays Normal, giving a plain bar to compare the rare ones
                    // against.
                    CreatureRarity.Set(c, i == 0 ? ItemRarity.Common : ItemRarity.Rare);
                    RarityMods.Set(c, s.sets[i]);
                    s.made.Add(c);
                }
            }
            s.look = Quaternion.LookRotation(s.fwd);
            // The player is turned to look straight down fwd so the whole row is in view for
            // Measure and the shots.
            s.p.transform.rotation = s.look;
            yield return s.Settle();

            s.corners = new Vector3[4];
            // Status scale is fixed at 2 while the icon size varies, and both are set before the
            // yield so the bars are redrawn before Measure reads them.
            foreach (float icon in new float[] { 6f, 8f, 10f, GbClear })
            {
                RarityHud.IconBase = icon;
                Plugin.EnemyStatusScale.Value = 2f;
                yield return s.Settle();
                s.Measure("icon " + icon.ToString() + " x2");
                yield return s.Shot("hpbars-icon" + icon.ToString() + "-slider2");
            }
            RarityHud.IconBase = 10f;
            // With icon size held at 10, only scales 1 and 3 are left to cover, because icon 10 at
            // scale 2 was already done in the loop above.
            foreach (float scale in new float[] { 1f, 3f })
            {
                Plugin.EnemyStatusScale.Value = scale;
                yield return s.Settle();
                s.Measure("icon 10 x" + scale.ToString());
                yield return s.Shot("hpbars-icon10-slider" + scale.ToString());
            }
            Plugin.EnemyStatusScale.Value = 2f;
            RarityHud.StarShare = 1.3f;
            yield return s.Settle();
            s.Measure("star x1.3");
            yield return s.Shot("hpbars-icon10-slider2-star1.3");
            RarityHud.StarShare = oldShare;

            // Index 4 has the most modifiers and stars, so stripping it tests the largest change
            // back to a plain bar.
            if (s.made.Count == 5 && s.made[4] != null)
            {
                RarityMods.Set(s.made[4], RarityMods.Mod.None);
                s.made[4].SetLevel(1);
                yield return s.Settle();
                // This passes when a hud entry exists and either Widths returns false or the two
                // widths differ by less than 0.6; a missing hud entry fails.
                s.Check(EnemyHud.instance.m_huds.TryGetValue(s.made[4], out EnemyHud.HudData hud)
                        && (!RarityHud.Widths(hud.m_gui, out float shown, out float game) || Mathf.Abs(shown - game) < 0.6f),
                    "modifiers and stars taken off: the bar is the game's width again");
            }

            foreach (Character c in s.made)
            {
                if (c != null)
                {
                    // Spawned greydwarfs are removed before the settings are restored, skipping
                    // entries that are already null.
                    Gone4(c);
                }
            }
            RarityHud.IconBase = oldIcon;
            RarityHud.Mode.Value = oldMode;
            RarityHud.StarCounter.Value = oldStars;
            Plugin.EnemyStatusScale.Value = oldScale;
            Plugin.EnemyHealthNumbers.Value = oldHealth;
            Plugin.EnemyArmourNumbers.Value = oldArmour;
            Clear(s.p);
            Line("  hpbars: " + (s.bad == 0 ? "OK" : s.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private struct HudEditState { public int bad; }
        private static void Check(bool ok, string s, ref HudEditState a) { if (!ok) a.bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }

        private static IEnumerator HudEditStep(Player p)
        {
            // the cell-position pass: equip a belt, write positions through the per-cell API and check
            // the group follows (food moved to the middle, potion stays at its own default place), out
            // of range is pulled back on screen, edit mode draws its frames, and closing the inventory
            // leaves it. Then default again; the saved places are put back either way.
            ErrStart();
            HudEditState state = default(HudEditState);
            state.bad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            // Empty rows are set up before the step starts so that no modifiers are active while
            // the cell groups are measured.
            yield return W(ArenaBumpsMax);

            // The three saved places are read before anything moves and written back in the
            // finally block, which runs whether the try body completes, throws, or the enumerator
            // is disposed.
            Vector2?[] saved = new Vector2?[3];
            for (int i = 0; i < 3; i++)
            {
                saved[i] = Gear.HudCells.SavedPlace(i);
            }
            try
            {
                ItemDrop.ItemData belt = GiveRaw(p, "BeltStrength");
                p.EquipItem(belt, true);
                yield return W(0.8f);

                // Positions are reset first so home holds the default rect that the potion and
                // reset checks compare against.
                Gear.HudCells.ResetPositions();
                yield return W(0.6f);

                Rect home = Gear.HudCells.GroupScreenRect(0);
                Check(home.width > 0f,
                    string.Format("food group shown at its default place {0} (food cells open {1})", home, Gear.State.FoodCount(p)),
                    ref state);
                // The check below expects place (0.5, 0.5) to put the group's xMin and yMin at the
                // screen centre, within 3% of each screen dimension.
                Gear.HudCells.SetPlace(0, new Vector2(0.5f, 0.5f));
                yield return W(0.6f);

                Rect moved = Gear.HudCells.GroupScreenRect(0);
                yield return Shot("hud-food-moved", 0.2f);

                Check(Mathf.Abs(moved.xMin - Screen.width * 0.5f) < Screen.width * 0.03f
                        && Mathf.Abs(moved.yMin - Screen.height * 0.5f) < Screen.height * 0.03f,
                    string.Format("food group at the saved place: {0} (screen {1}x{2}; expected its corner at the middle)", moved, Screen.width, Screen.height),
                    ref state);
                Rect potion = Gear.HudCells.GroupScreenRect(1);
                // A potion rect of zero width counts as not shown and passes; otherwise its xMin
                // must be within 4 pixels of food's default, showing that only index 0 moved.
                Check(potion.width <= 0f || Mathf.Abs(potion.xMin - home.xMin) < 4f,
                    string.Format("potion group stays at its default place: x {0:0} vs food's old x {1:0}", potion.xMin, home.xMin),
                    ref state);
                // The y of -0.3 is off the screen, so the check below needs xMax no more than 2
                // pixels past the screen width and yMin no lower than -2.
                Gear.HudCells.SetPlace(0, new Vector2(ArenaFlat, -0.3f));
                yield return W(0.6f);

                Rect outside = Gear.HudCells.GroupScreenRect(0);
                Check(outside.xMax <= Screen.width + 2f && outside.yMin >= -2f,
                    string.Format("a place past the screen's edge is pulled back: {0}", outside),
                    ref state);
                InventoryGui.instance.Show(null, 1);
                yield return W(1.5f);

                Gear.Sheet sheet = Gear.Module.CurrentSheet;
                // With no current sheet, edit mode is reported as SKIP instead of being counted as
                // a problem.
                if (sheet == null)
                {
                    Line("  edit mode: SKIP, no equipment window");
                }
                else
                {
                    sheet.SetHudEditing(true);
                    yield return W(0.5f);

                    // framed is read while editing is on, before the inventory closes, so a single
                    // check can require frames then and no editing afterwards.
                    bool framed = Gear.HudCells.Editing && Gear.HudCells.FrameShown(0);
                    yield return Shot("hud-edit-mode", ArenaBumpsMax);

                    InventoryGui.instance.Hide();
                    yield return W(0.8f);

                    Check(framed && !Gear.HudCells.Editing && !Gear.HudCells.FrameShown(0),
                        string.Format("edit mode: on with frames {0}, off after closing the inventory {1} (expected True, True)", framed, !Gear.HudCells.Editing),
                        ref state);
                }

                Gear.HudCells.ResetPositions();
                yield return W(0.6f);

                Rect reset = Gear.HudCells.GroupScreenRect(0);
                // Reset must clear the saved place for index 0 and bring the rect back within 2
                // pixels of home on both axes.
                Check(!Gear.HudCells.SavedPlace(0).HasValue
                        && Mathf.Abs(reset.xMin - home.xMin) < 2f
                        && Mathf.Abs(reset.yMin - home.yMin) < 2f,
                    string.Format("reset: food group back at {0} (default {1})", reset, home),
                    ref state);
            }
            finally
            {
                for (int i = 0; i < 3; i++)
                {
                    // Each saved value is written back as it was, including null, so groups that
                    // had no saved place return to their default.
                    Gear.HudCells.SetPlace(i, saved[i]);
                }
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  hudedit: " + (state.bad == 0 ? "OK" : state.bad.ToString() + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
