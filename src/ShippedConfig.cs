using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Общий конфиг автора, который идёт ВНУТРИ самого мода. BepInEx держит его в папке
    // конфига и перезагружается с диска поверх чего угодно — поэтому вставить общие
    // настройки иначе нельзя. Снимок собран build.sh из published.cfg и встроен в dll.
    //
    // Ставка на ОБНОВЛЕНИЕ: новый мод несёт и новый снимок, и новые значения обязаны
    // вступить сами. Поэтому значения снимка идут через общий разбор, а не через
    // ConfigFile.Bind: он перечитывает файл с диска в новые свойства, и о наших он
    // ничего не знает. Брались бы только ключи, появившиеся в снимке, — а они как раз
    // старые; те, что менялись, встали бы поверх конфига, лежащего на диске, навсегда.
    public static class ShippedConfig
    {
        /// <summary>
        /// Manifest resource name the build embeds the snapshot under; renaming it makes Read
        /// return null and the snapshot is silently skipped.
        /// </summary>
        const string Resource = "PassiveTree.published.cfg";

        public static int Count { get; private set; }
        public static string Stamp { get; private set; } = "";

        static string Read()
        {
            try
            {
                var assembly = typeof(ShippedConfig).Assembly;
                using (var stream = assembly.GetManifestResourceStream(Resource))
                {
                    // No embedded snapshot means nothing to apply, not an error.
                    if (stream == null) return null;
                    // UTF-8 without BOM handling forced so a leading BOM byte does not end up
                    // glued to the first key.
                    using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                        return reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Конфиг из сборки] не прочитался: " + e.Message);
                return null;
            }
        }

        // pt-balance: стоит в самой шапке снимка. Именно по ней смотрят, какую сборку
        // «без изменений» считать, — поэтому она же выводится в логе.
        static string StampOf(string text)
        {
            // Снимок собирает build.sh из файла, набранного руками, а он пишется в CRLF:
            // без обрезки переноса сбивка не находилась бы совсем.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (!line.StartsWith("#"))
                {
                    // The stamp is searched only in the leading comment block; the first
                    // non-empty, non-comment line ends the search, so a stamp further down is
                    // never found.
                    if (line.Length > 0) break; // шапка снимка — только комментарии
                    continue;
                }
                int k = line.IndexOf("pt-balance:", StringComparison.Ordinal);
                if (k >= 0) return line.Substring(k + "pt-balance:".Length).Trim();
            }
            return "";
        }

        public static void Apply()
        {
            // Общий конфиг можно выключить в своём файле — и снимок отваливается вместе с ним.
            if (!WebConfig.UseAuthorConfig)
            {
                Plugin.Log?.LogInfo("[Конфиг из сборки] общий конфиг автора выключен игроком - снимок не применяется.");
                return;
            }

            var text = Read();
            if (string.IsNullOrEmpty(text)) return;
            // Values go through the shared parser rather than ConfigFile.Bind, so a newer snapshot
            // replaces older values instead of only filling keys that are missing.
            if (!RuntimeSettings.ParseCfg(text, RuntimeSettings.Schema(), out var values, out var skipped, out var why))
            {
                Plugin.Log?.LogWarning("[Конфиг из сборки] снимок не разобран: " + why);
                return;
            }
            // An empty or fully skipped snapshot leaves Stamp and Count untouched.
            if (values.Count == 0) return;
            if (!RuntimeSettings.SetCloud(values)) return;

            // Stamp and Count are set only after SetCloud accepted the values, so they describe
            // what is actually in effect.
            Stamp = StampOf(text);
            Count = values.Count;
            var from = Stamp.Length > 0 ? ", сборка " + Stamp : "";
            Plugin.Log?.LogInfo($"[Конфиг из сборки] применён: настроек {values.Count}, пропущено {skipped}{from}");
        }
    }
}
