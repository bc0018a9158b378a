using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace PassiveTree;

/// <summary>
/// The chat commands of ours that a player has no use for are taken out of the console once it
/// is set up. The ones worth keeping stay.
/// </summary>
public static class ReleaseCommands
{
    /// <summary>The commands of ours that stay registered.</summary>
    public static readonly HashSet<string> Kept = new HashSet<string>
    {
        "pt_loc", "pt_badge", "pt_difficulty", "pt_tmap", "pt_dungeons", "pt_diag", "pt_broke", "pt_halls",
    };

    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class Strip
    {
        // Last, so a command of ours registered with a priority cannot be registered after the
        // sweep and survive it.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            // When the console has no command table yet there is nothing to remove.
            if (Terminal.commands == null)
            {
                return;
            }
            // Removed returns a copied list, so the dictionary can be changed inside this loop
            // without breaking the enumeration.
            foreach (string name in Removed())
            {
                Terminal.commands.Remove(name);
            }
        }
    }

    /// <summary>Every registered command of ours that is not kept.</summary>
    public static List<string> Removed()
    {
        return Terminal.commands == null
            ? new List<string>()
            : Terminal.commands.Keys.Where(k => k.StartsWith("pt_") && !Kept.Contains(k)).ToList();
    }
}
