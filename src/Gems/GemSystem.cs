/*
 * Tracks the per-world skill gem switch and applies its effects. OffRow and MarkOff let stat
 * reports mark gem rows as inert while the switch is off. Watch is polled repeatedly and compares
 * the switch with its last seen value. On a change it closes gem windows, releases skill buttons,
 * and clears cached grants and player state.
 */
using System;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>One world setting, end to end: the toggle, and the way the game
    /// reacts when the switch flips mid-world. The cut window closes, the starter
    /// and tutorial hide, the skill buttons are released, living grants are
    /// stripped; turning it back on is the same edit made again.</summary>
    public static class GemSystem
    {
        /// <summary>The rows that are a no-op while the system is off: the gem
        /// level, energy gain and keep, the board's capacity, and flat capacity
        /// when it stands over the skill board.</summary>
        public static bool OffRow(Stat s, Subject[] overs)
        {
            // While the system is on, no row is inert.
            if (On) return false;
            switch (s)
            {
                case Stat.GemLevel:
                case Stat.EnergyGainPct:
                case Stat.EnergyKeepChance:
                case Stat.SkillBoardCapacity:
                    return true;
                case Stat.CapacityFlat:
                    // Flat capacity counts only when its subjects include the skill board.
                    return overs != null && Array.IndexOf(overs, Subject.SkillBoard) >= 0;
                default:
                    return false;
            }
        }

        /// <summary>The tooltip seam: one line that explains why a row is inert.
        /// Appended only while off so the report at rest is exactly what it was
        /// before.</summary>
        public static string MarkOff(string line)
        {
            // Null lines and lines that already hold the reason pass through unchanged, so calling
            // this twice adds only one note.
            if (line == null || On || line.Contains(OffWords)) return line;
            return line + " <color=#8C8C8C>(" + OffWords + ")</color>";
        }

        /// <summary>The one reason shown wherever a row is inert while the system
        /// is off.</summary>
        public static string OffWords
        {
            get { return L.Id("gem.world-off", "Skill gems are switched off in this world"); }
        }

        // An empty scheme, so a switched-off world reads like a fresh one.
        internal static readonly Scheme None = new Scheme();

        /// <summary>
        /// Last switch value seen by Watch; null until the first read.
        /// </summary>
        static bool? was;
        /// <summary>
        /// Counts handled changes, including a first read that finds the system off.
        /// </summary>
        public static int Flips;

        public static bool On => WorldSystems.SkillGemsOn;

        internal static void Watch()
        {
            var now = On;
            if (was == now) return;
            var first = was == null;
            was = now;
            // A first read that finds the system on is only recorded. A first read that finds it
            // off runs the shutdown steps below.
            if (first && now) return;            // the first read IS how a switched world opens
            Flips++;
            Plugin.Log?.LogInfo("[gems] skill gem system " + (now ? "on" : "off") + " in this world");
            if (!now)
            {
                GemCutWindow.Close();
                SkillButtonsView.Picker.Close();
                GemStarter.Hide();
                GemTutorial.Hide();
                SkillButtons.Release();
            }
            // These clearing steps run on both turns, so cached grants and player state are
            // dropped whichever way the switch moves.
            GemGrants.Forget();
            ItemGrants.Forget();
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
        }

        /// <summary>A new world has not been read yet; the first read after one is
        /// how it opens, never a flip — a save that arrives already switched off
        /// must not announce its own switch back at its owner.</summary>
        internal static void Forget() => was = null;
    }
}
