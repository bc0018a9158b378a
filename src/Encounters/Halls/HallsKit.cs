/*
 * HallsDelver answers map and navigation queries for the run at a position. Each query scans every
 * HallsProp in the scene and filters by run, kind, horizontal distance and height difference. A
 * static list of treasure positions is shared between ChestOpened, which adds to it, and Marks,
 * which reads it. HallsEntranceKit is a terminal command, registered by a Harmony postfix on
 * Terminal.InitTerminal, that lets an admin or host put a halls gate on the ground ahead. The
 * command sets the gate's level, puts the biome's room items in the inventory and teleports the
 * player to the gate's outside point, facing the gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    ///     HallsDelver: метки сундуков, полок, хранилищ и жил рядом, выходы
    ///     и точка выхода из чертогов.
    ///     HallsEntranceKit: тестовый ключ входа — портал перед собой плюс
    ///     набор комнат в рюкзак.
    /// </summary>
    public static class HallsDelver
    {
        /// <summary>
        /// Prop kinds that produce entries in Marks.
        /// </summary>
        static readonly PropKind[] Sources = { PropKind.Chest, PropKind.Rack, PropKind.Vault, PropKind.Breakable, PropKind.Vein };

        /// <summary>
        /// Marked positions, compared with a 1.5 m tolerance. The list is not split by run and is
        /// capped in ChestOpened.
        /// </summary>
        static readonly List<Vector3> treasures = new List<Vector3>();

        /// <summary>Метки рядом: открыт ли источник и помечен ли он картой.</summary>
        public static IEnumerable<(Vector3 pos, bool down, bool mine)> Marks(Vector3 me, float radius)
        {
            var run = HallsRun.At(me);
            if (run == null) yield break;
            foreach (var p in UnityEngine.Object.FindObjectsByType<HallsProp>(FindObjectsSortMode.None))
            {
                // A prop is shown if it is within radius horizontally and within 12 vertically.
                if (p == null || p.Run != run || !Sources.Contains(p.Kind)) continue;
                var at = p.transform.position;
                if (Utils.DistanceXZ(me, at) > radius || Mathf.Abs(me.y - at.y) > 12f) continue;
                // Vaults are checked through HallsVault.Opened, and all other kinds through Spent.
                bool opened = p.Kind == PropKind.Vault
                    ? HallsVault.Opened(run, p.Node, p.Idx, 0L)
                    : p.Spent;
                yield return (at, opened, treasures.Any(t => Vector3.Distance(t, at) < 1.5f));
            }
        }

        /// <summary>
        ///     Открыт сундук в чертогах: с картой сокровищ есть шанс пометить
        ///     ближайший ещё не открытый.
        /// </summary>
        public static void ChestOpened(HallsRun run, Vector3 at)
        {
            var player = Player.m_localPlayer;
            var set = Progress.Current?.Stats;
            if (player == null || set == null || !set.Has(Stat.TreasureMap)) return;
            // Random.value is compared against the treasure.chance tunable. With a value of 0.25,
            // about a quarter of opened chests pass.
            if (UnityEngine.Random.value >= Tunables.Of("treasure.chance")) return;
            // Picks the nearest unopened chest or vault that is more than 1.5 m from the opened
            // one, so the chest just opened is not picked.
            var next = UnityEngine.Object.FindObjectsByType<HallsProp>(FindObjectsSortMode.None)
                .Where(p => p != null && p.Run == run
                            && ((p.Kind == PropKind.Chest && !p.Spent)
                                || (p.Kind == PropKind.Vault && !HallsVault.Opened(run, p.Node, p.Idx, 0L)))
                            && Vector3.Distance(p.transform.position, at) > 1.5f)
                .OrderBy(p => Vector3.Distance(p.transform.position, at))
                .FirstOrDefault();
            // A position already marked within 1.5 m is not added or announced again.
            if (next != null
                && !treasures.Any(t => Vector3.Distance(t, next.transform.position) < 1.5f))
            {
                treasures.Add(next.transform.position);
                player.Message(MessageHud.MessageType.TopLeft,
                    L.Id("enc.halls.treasure-marked", "A chest is marked on the map"));
            }
            // Each call adds at most one entry, so removing the oldest keeps the list at 40 or
            // fewer.
            if (treasures.Count > 40) treasures.RemoveAt(0);
        }

        /// <summary>Выходы рядом: портал, выход наверх, дверь в комнату.</summary>
        public static IEnumerable<Vector3> Openings(Vector3 me)
        {
            var run = HallsRun.At(me);
            if (run == null) yield break;
            foreach (var p in UnityEngine.Object.FindObjectsByType<HallsProp>(FindObjectsSortMode.None))
            {
                if (p == null || p.Run != run) continue;
                if (p.Kind != PropKind.Back && p.Kind != PropKind.Exit
                                             && p.Kind != PropKind.Portal && p.Kind != PropKind.Door) continue;
                // The vertical limit of 12 and the horizontal limit of 80 are both strict.
                if (Mathf.Abs(me.y - p.transform.position.y) >= 12f
                    || Utils.DistanceXZ(me, p.transform.position) >= 80f) continue;
                yield return p.transform.position;
            }
        }

        /// <summary>
        ///     Выход из того конца, что перед глазами: если стоит в комнате — её
        ///     дверь, а не портал стартового зала за спиной.
        /// </summary>
        public static Vector3? ExitPoint(Vector3 me)
        {
            var run = HallsRun.At(me);
            if (run == null) return null;
            var inRoom = run.InRoom(me);
            // Inside a room the nearest Back prop is used, and elsewhere the nearest Portal prop,
            // within 15 vertically.
            var kind = inRoom ? PropKind.Back : PropKind.Portal;
            var p = UnityEngine.Object.FindObjectsByType<HallsProp>(FindObjectsSortMode.None)
                .Where(h => h != null && h.Run == run && h.Kind == kind
                            && Mathf.Abs(me.y - h.transform.position.y) < 15f)
                .OrderBy(h => Vector3.Distance(h.transform.position, me))
                .FirstOrDefault();
            if (p == null) return null;
            // The returned point is 1.5 m behind the prop along its forward axis.
            return p.transform.position + p.transform.forward * -1.5f;
        }

        public static string DungeonId(Vector3 me)
        {
            var run = HallsRun.At(me);
            // An unset h.seq reads as 0.
            return run == null ? null : $"halls:{run.Id}:{run.Node}:{run.Z.GetInt("h.seq", 0)}";
        }
    }

    public static class HallsEntranceKit
    {
        /// <summary>
        /// Accepted keys. KeyTheme turns each one into a Theme name by capitalising its first
        /// letter.
        /// </summary>
        static readonly string[] Keys =
            { "forest", "swamp", "mountain", "plains", "mist", "ash", "north" };

        // /halls-entrance [биом] [a|b] — портал перед собой
        public static string Run(Player p, string[] args)
        {
            if (p == null || ZNet.instance == null) return "no character";
            // только админ или хост ставит вход
            if (!ZNet.instance.LocalPlayerIsAdminOrHost())
                return "only the server's admin or host can put an entrance";
            var explicitKey = args != null && args.Length > 0 && !string.IsNullOrEmpty(args[0]);
            // Without a first argument, the key comes from the player's current biome through
            // HereKey.
            var key = explicitKey ? args[0].ToLowerInvariant() : HereKey(p);
            if (Array.IndexOf(Keys, key) < 0)
                return $"unknown biome «{key}»; biomes: {string.Join(", ", Keys.Select(k => k + (Sized(KeyTheme(k), 'a') ? "" : " (old layout)")))}";
            // Variant b needs an explicit biome and "b" in either case as the second argument.
            // Everything else gives a, and a lone "b" is read as a biome key.
            var variant = explicitKey && args!.Length > 1 && args[1].ToLowerInvariant() == "b" ? 'b' : 'a';
            var theme = KeyTheme(key);
            if (p.transform.position.y > 3000f)
                return "you are in a dungeon: go outside and try again";

            var fwd = p.transform.forward; fwd.y = 0f;
            // When the player looks straight up or down, the flattened vector is nearly zero, so
            // world forward is used instead.
            fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            // The tick-count seed only feeds the random suffix of the gate id.
            var rng = new System.Random(Environment.TickCount);
            // чертоги на берегу, не в воде
            var ground = KitTools.GroundAhead(p, 8f);
            if (ground == null) return "only water in front - look at land and try again";
            var spot = ground.Value;
            var gate = HallsGate.SpawnAt(spot, Quaternion.LookRotation(fwd).eulerAngles.y);
            if (gate == null) return "the entrance prefab is not ready";
            // The id takes a form such as kit-swamp-b-4217.
            gate.Setup(theme, variant == 'b' ? 1 : 0, $"kit-{key}-{variant}-{rng.Next(100000)}");
            var zdo = gate.GetComponent<ZNetView>().GetZDO();
            // вход ведёт в чертоги целиком: сложность этапа — уровень биома
            var level = Mathf.Max(1, BiomeLevels.Of(HallsDefs.BiomeOf(theme)));
            zdo.Set("pt.enc.lvl", level);
            var added = 0;
            foreach (var def in HallMaps.HallMapDefs.Rooms)
            {
                if (def.Biome != theme || def.Unique) continue;
                var prefab = ObjectDB.instance.GetItemPrefab(def.Id);
                if (prefab == null) continue;
                // Boss rooms give one item and other rooms give two. When AddItem returns null,
                // the stack is dropped just above the player.
                var amount = def.Type == HallMaps.RoomType.BossRoom ? 1 : 2;
                if (p.GetInventory().AddItem(def.Id, amount, 1, 0, p.GetPlayerID(), p.GetPlayerName()) == null)
                    ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone(), amount,
                        p.transform.position + Vector3.up, Quaternion.identity);
                added += amount;
            }
            // игрока — к выходу из чертогов, лицом к воротам
            var destination = HallsGate.OutsideOf(zdo);
            {
                // The facing direction runs from the destination to the entrance's gate anchor,
                // with (0, 1.4, 0) as the fallback. Height is removed, and the current rotation is
                // kept when the two points nearly coincide.
                var outside = gate.transform.TransformPoint(HallsRooms.Get(HallsRooms.Kind.Entrance, theme, Trial.Watch, variant).Anchor("gate", new(0f, 1.4f, 0f))) - destination;
                outside.y = 0f;
                p.TeleportTo(destination, outside.sqrMagnitude > 0.01f ? Quaternion.LookRotation(outside) : p.transform.rotation, false);
            }
            return $"{key}-{variant} entrance at {spot:F0}, level {level}{(Sized(theme, variant) ? "" : " (old layout)")}; {added} room items of the biome in the bag; you stand at its way out";
        }

        static string HereKey(Player p)
        {
            var key = HallsDefs.ThemeKey(HallsDefs.ThemeOf(p.GetCurrentBiome()));
            // Biomes without a key fall back to forest.
            return Array.IndexOf(Keys, key) < 0 ? "forest" : key;
        }

        /// <summary>Тема по ключу биома: первая буква заглавная.</summary>
        static Theme KeyTheme(string key) =>
            (Theme)Enum.Parse(typeof(Theme), char.ToUpperInvariant(key[0]) + key.Substring(1));

        /// <summary>У ворот входа задан размер; без него — старая раскладка.</summary>
        static bool Sized(Theme t, char v)
        {
            var gate = HallsRooms.Get(HallsRooms.Kind.Entrance, t, Trial.Watch, v);
            // A gate width above 0.1 counts as sized.
            return gate.SizeOf("gate", 0).x > 0.1f;
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class Register
        {
            static void Postfix()
            {
                // Registering after InitTerminal makes the command available in the terminal.
                DevKits.Register("halls-entrance", "[biome] [a|b] - a halls entrance in front, its rooms into the bag (no biome: the one you stand in)",
                    HallsEntranceKit.Run);
            }
        }
    }
}
