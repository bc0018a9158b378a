using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// One-off diagnostics for UI work: which fonts, sprites and 9-sliced
// backgrounds does the installed game actually contain? Enabled with
// Plugin.DumpAssets, written once at the title screen to
//   BepInEx/PathOfSelnotix_assets.txt
// ObjectDB item and status effect names are listed too.
public static class AssetDump
{
    private static bool done;

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
    private static class FejdStartup_Start
    {
        private static void Postfix()
        {
            // done makes it run once per session even though the title screen can be entered
            // again; headless servers never write it.
            if (done || Env.Headless || !Plugin.DumpAssets.Value) return;
            done = true;

            var text = new StringBuilder();
            text.AppendLine("== TMP fonts ==");
            foreach (var font in Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>())
                text.AppendLine(font.name);

            text.AppendLine("== Sprites ==");
            foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>().OrderBy(s => s.name))
                text.AppendLine(string.Format("{0}\t{1}x{2}\tborder={3}\ttex={4}",
                    sprite.name, sprite.rect.width, sprite.rect.height, sprite.border,
                    sprite.texture ? sprite.texture.name : "-"));

            // ObjectDB may not exist yet at the title screen; then only fonts and sprites are
            // written.
            if (ObjectDB.instance != null)
            {
                text.AppendLine("== Items ==");
                foreach (var item in ObjectDB.instance.m_items)
                    text.AppendLine(item.name);
                text.AppendLine("== StatusEffects ==");
                foreach (var se in ObjectDB.instance.m_StatusEffects)
                    text.AppendLine(se.name);
            }

            string path = Path.Combine(Paths.BepInExRootPath, "PathOfSelnotix_assets.txt");
            // The file is overwritten each session it runs.
            File.WriteAllText(path, text.ToString());
            Plugin.Log.LogInfo("Asset dump written: " + path);
        }
    }
}
