/*
 * Marks a halls entrance on the map when the local player discovers a boss location. A Harmony
 * postfix on DiscoverClosestLocation calls Reveal, except when everything is discovered at once.
 * Reveal maps the location name to a biome and picks the nearest known entrance of that biome that
 * is not yet pinned. It then pins that entrance and tells the player. If no Meadows entrance is
 * known, it searches the Black Forest instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree.Encounters.Halls;

using static HallsDefs;

// Вегвизир: при открытии места босса отмечает на карте ближайший ещё не отмеченный вход в чертоги того же биома.
public static class HallsVegvisir
{
    /// <summary>
    /// Lookup is case-insensitive; locations not listed here reveal nothing.
    /// </summary>
    private static readonly Dictionary<string, Heightmap.Biome> BossLocations = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Eikthyrnir", Heightmap.Biome.Meadows },
        { "GDKing", Heightmap.Biome.BlackForest },
        { "Bonemass", Heightmap.Biome.Swamp },
        { "Dragonqueen", Heightmap.Biome.Mountain },
        { "GoblinKing", Heightmap.Biome.Plains },
        { "Mistlands_DvergrBossEntrance1", Heightmap.Biome.Mistlands },
        { "FaderLocation", Heightmap.Biome.AshLands },
        { "DN_Bossroom", Heightmap.Biome.DeepNorth },
    };

    // Биом места босса по имени локации.
    public static bool BiomeOfBoss(string location, out Heightmap.Biome biome)
    {
        biome = default;
        // When false, biome stays default.
        return !string.IsNullOrEmpty(location) && BossLocations.TryGetValue(location, out biome);
    }

    // Ближайший к месту босса неотмеченный вход его биома; игрок должен быть не дальше 30 м от места.
    public static HallsGate.EntranceSite Reveal(string location, Vector3 from)
    {
        var p = Player.m_localPlayer;
        // A K value of "halls.vegvisir" below 0.5 turns the reveal off.
        if (p == null || HallsDefs.K("halls.vegvisir") < 0.5f || !BiomeOfBoss(location, out var biome)) return null;
        if (p.transform.position.y > 3000f) return null;
        // Distance is measured on XZ from the discovered point, not from the nearest entrance.
        if (Utils.DistanceXZ(p.transform.position, from) > 30f) return null;
        var sites = HallsGate.KnownSites();
        // With no known sites before the world keys sync, the player is told to wait. Once synced,
        // an empty list leads to the "no entrance" message instead.
        if (sites.Count == 0 && !WorldKeys.Synced)
        { p.Message(MessageHud.MessageType.TopLeft, L.Id("enc.halls.vegvisir-wait",
            "The Halls of Oaths are not known yet: the world's keys have not arrived from the host"), 0); Plugin.Log?.LogInfo($"[Чертоги] вегвизир ({location}): ключи мира ещё не пришли, входов не знаем"); return null; }
        // Нет входа на лугах — ищем в Чёрном лесу.
        if (biome == Heightmap.Biome.Meadows && !sites.Any(s => s.Biome == biome)) biome = Heightmap.Biome.BlackForest;
        // Already-pinned entrances are skipped; the rest are ordered by XZ distance to the
        // discovered point.
        var s = sites.Where(s => s.Biome == biome && !Pins.Has(s.Key, out _))
                     .OrderBy(s => Utils.DistanceXZ(s.Pos, from)).FirstOrDefault();
        if (s == null)
        {
            string bn = HallMapItems.BiomeName(ThemeOf(biome));
            // Tells apart "all already pinned" from "this biome has none".
            bool has = sites.Any(s => s.Biome == biome);
            p.Message(MessageHud.MessageType.TopLeft, has
                ? string.Format(L.Id("enc.halls.vegvisir-all", "Every {0} of the {1} is already on your map"), HallsDefs.Name, bn)
                : string.Format(L.Id("enc.halls.vegvisir-none", "This world has no {0} in the {1}"), HallsDefs.Name, bn), 0);
            Plugin.Log?.LogInfo($"[Чертоги] вегвизир ({location}): нового входа нет ({biome}: {sites.Count(s => s.Biome == biome)} в мире, все на карте)");
            return null;
        }
        Pins.Note(Pins.Kind.Halls, s.Key, s.Pos, float.MaxValue, HallsGate.PinLabel(p, s.Level), false, false,
            HallsGate.PinOver(p, s.Level), false);
        p.Message(MessageHud.MessageType.TopLeft, string.Format(
            L.Id("enc.halls.vegvisir", "Marked on your map: {0} ({1})"), HallsDefs.Name, HallMapItems.BiomeName(ThemeOf(biome))), 0);
        // Exact false is logged as an entrance whose zone is not created yet.
        Plugin.Log?.LogInfo($"[Чертоги] вегвизир ({location}) отметил вход {s.Key} ({biome}) в {s.Pos}{(s.Exact ? "" : ", зона ещё не создана")}");
        return s;
    }

    // После открытия ближайшей локации (кроме открытия всех сразу) пробуем отметить вход.
    [HarmonyPatch(typeof(Game), nameof(Game.DiscoverClosestLocation))]
    private static class OnDiscover
    {
        /// <summary>
        /// The parameter names match the patched method so Harmony passes its arguments in.
        /// </summary>
        private static void Postfix(string name, Vector3 point, bool discoverAll)
        {
            if (discoverAll) return;
            // Exceptions are logged once and swallowed so the original discovery still completes.
            try { Reveal(name, point); }
            catch (Exception e) { LogOnce.Say("[Чертоги]", $"вегвизир: {e.Message}", true); }
        }
    }
}
