/*
 * Keeps a per-character list of map marks and places them with a hotkey on whatever the player is
 * hovering over. Each mark holds a ground position, an icon id, a label and a count, and is stored
 * in the player's customData as a delimited string. Marks are matched to minimap pins by distance
 * on the ground plane, so pin names, removals and shared-map export all look marks up through
 * Find. Neighbouring resource nodes of one prefab are merged into a single mark at their centre,
 * carrying how many there are. Marks travel with shared map data as a trailer appended after the
 * base bytes, and are imported when such data is added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    // Быстрая метка на карте: горячей клавишей на наведённый предмет — месторождение, сундук, портал, зимний
    // торговец, босс. Надпись пина совпадает с материалом, значок — по материалу. Только у него есть метки.
    public static class QuickMark
    {
        private const string Key = "pt.qmarks";
        /// <summary>
        /// Same is the matching radius between a pin and a record, compared squared; Around is the
        /// radius used to collect a cluster of nodes and nearby older marks.
        /// </summary>
        private const float Same = 2f;
        private const float Around = 10f;
        /// <summary>
        /// Every lookup filters on this pin type, so pins of this type placed by other means can
        /// also match a record if they lie close enough.
        /// </summary>
        private const Minimap.PinType Type = Minimap.PinType.Icon3;

        /// <summary>
        /// Vector2.y holds the world z coordinate, not height.
        /// </summary>
        private static readonly List<(Vector2 at, string id, string name, int count)> marks = new();
        /// <summary>
        /// The player whose data fills the list; when the local player changes, the next Load
        /// replaces the list.
        /// </summary>
        private static Player loadedFor;

        private static bool Has => Progress.Current?.Stats?.Has(Stat.QuickMark) == true;

        /// <summary>
        /// Sharing is on when the config entry is missing.
        /// </summary>
        private static bool Share => Plugin.ShareQuickMarks?.Value ?? true;

        // Метки персонажа живут в customData (попадает в его файл целиком). В памяти — список, на диск пишем только при изменении.
        private static void Load()
        {
            // Returns at once for the same player, so in-memory edits survive only through Save; a
            // null player leaves the list empty.
            var player = Player.m_localPlayer;
            if (player == loadedFor) return;
            loadedFor = player;
            marks.Clear();
            if (player == null || !player.m_customData.TryGetValue(Key, out var raw) || string.IsNullOrEmpty(raw)) return;
            // Example: "12.5|-3|portal|Home%7CBase|3" gives (12.5, -3), id "portal", name
            // "Home|Base", count 3. Parts with fewer than three fields or unparsable coordinates
            // are skipped.
            foreach (var part in raw.Split(';'))
            {
                var a = part.Split('|');
                // x|z|значок[|надпись][|count]
                if (a.Length >= 3 && float.TryParse(a[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                    float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                {
                    // A missing, unparsable or non-positive count, or a count of 1, all become 1.
                    var cnt = a.Length >= 5 && int.TryParse(a[4], out var c) && c > 1 ? c : 1;
                    marks.Add((new Vector2(x, z), a[2], a.Length >= 4 ? Unescape(a[3]) : "", cnt));
                }
            }
        }

        /// <summary>
        /// Rewrites the whole string from the list; "0.#" keeps one decimal, so 12.34 is stored as
        /// "12.3", and the count field is written only above 1.
        /// </summary>
        private static void Save()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var parts = new List<string>();
            foreach (var m in marks)
                parts.Add(m.at.x.ToString("0.#", CultureInfo.InvariantCulture) + "|" + m.at.y.ToString("0.#", CultureInfo.InvariantCulture) + "|" + m.id + "|" + Escape(m.name) + (m.count > 1 ? "|" + m.count : ""));
            player.m_customData[Key] = string.Join(";", parts);
        }

        /// <summary>
        /// Escape replaces % first so the %7C and %3B it adds are not escaped again; Unescape
        /// replaces %25 last, so "%257C" decodes to "%7C" rather than "|".
        /// </summary>
        private static string Escape(string s) => (s ?? "").Replace("%", "%25").Replace("|", "%7C").Replace(";", "%3B");
        private static string Unescape(string s) => (s ?? "").Replace("%3B", ";").Replace("%7C", "|").Replace("%25", "%");

        /// <summary>
        /// OverlapSphereNonAlloc fills at most 512 colliders; any beyond that are not seen. The
        /// buffer is shared by every Gather call.
        /// </summary>
        private static readonly Collider[] hits = new Collider[512];
        /// <summary>
        /// Set by Aim only when the hovered object is a countable resource; Player_Update uses it
        /// to choose the cluster path.
        /// </summary>
        private static string aimPrefab;

        /// <summary>
        /// Returns the first record within Same of the position on the XZ plane, ignoring height,
        /// or -1. It calls Load first, so the list is current for the local player.
        /// </summary>
        private static int Find(Vector3 pos)
        {
            Load();
            var p = new Vector2(pos.x, pos.z);
            for (var i = 0; i < marks.Count; i++)
                if ((marks[i].at - p).sqrMagnitude <= Same * Same) return i;
            return -1;
        }

        /// <summary>
        /// IconAt, NameAt, BaseNameAt and CountAt react only to saved pins of Type; any other pin
        /// gets null, or a count of 1.
        /// </summary>
        internal static string IconAt(Minimap.PinData pin)
        {
            if (pin == null || pin.m_type != Type || !pin.m_save) return null;
            var i = Find(pin.m_pos);
            return i < 0 ? null : marks[i].id;
        }

        internal static string NameAt(Minimap.PinData pin)
        {
            if (pin == null || pin.m_type != Type || !pin.m_save) return null;
            var i = Find(pin.m_pos);
            return i < 0 ? null : Label(marks[i].name, marks[i].count);
        }

        /// <summary>Имя метки без «×N».</summary>
        internal static string BaseNameAt(Minimap.PinData pin)
        {
            if (pin == null || pin.m_type != Type || !pin.m_save) return null;
            var i = Find(pin.m_pos);
            return i < 0 ? null : marks[i].name;
        }

        internal static int CountAt(Minimap.PinData pin)
        {
            if (pin == null || pin.m_type != Type || !pin.m_save) return 1;
            var i = Find(pin.m_pos);
            return i < 0 ? 1 : marks[i].count;
        }

        /// <summary>
        /// Example: "Copper" with 3 gives "Copper ×3"; an empty name with 3 gives "×3" after Trim;
        /// a count of 1 with a null name gives "".
        /// </summary>
        private static string Label(string name, int count) => count > 1 ? (name + " ×" + count).Trim() : name ?? "";

        private static bool Countable(GameObject root) =>
            root != null && (root.GetComponent<Pickable>() != null || root.GetComponent<MineRock5>() != null ||
                             root.GetComponent<MineRock>() != null || root.GetComponent<Destructible>() != null);

        /// <summary>
        /// Prefers the object carrying the Hoverable and falls back to the one with a ZNetView, so
        /// several colliders of one object resolve to one root.
        /// </summary>
        private static GameObject RootOf(Collider col) =>
            (col.GetComponentInParent<Hoverable>() is Component h) ? h.gameObject
                : col.GetComponentInParent<ZNetView>() is { } nv ? nv.gameObject : null;

        /// <summary>
        /// Adds matching live objects keyed by instance id, so calling it around several centres
        /// counts each object once.
        /// </summary>
        private static void Gather(Vector3 centre, string prefab, Dictionary<int, Vector3> into)
        {
            // Every layer is searched and trigger colliders are included.
            var n = Physics.OverlapSphereNonAlloc(centre, Around, hits, ~0, QueryTriggerInteraction.Collide);
            for (var i = 0; i < n; i++)
            {
                var root = hits[i] != null ? RootOf(hits[i]) : null;
                if (root == null || into.ContainsKey(root.GetInstanceID()) || Utils.GetPrefabName(root) != prefab) continue;
                // Только живое: сорванное остаётся объектом до возобновления.
                var pick = root.GetComponent<Pickable>();
                // A picked Pickable stays in the scene until it regrows, so it is left out of the
                // count.
                if (pick != null && pick.GetPicked()) continue;
                into[root.GetInstanceID()] = root.transform.position;
            }
        }

        /// <summary>
        /// Gives each recognised pin the label from its record; only a changed name destroys the
        /// marker and sets the update flag, so the minimap rebuilds just those pins.
        /// </summary>
        internal static void ApplyNames(Minimap map)
        {
            if (map?.m_pins == null) return;
            foreach (var pin in map.m_pins)
            {
                var name = NameAt(pin);
                if (string.IsNullOrEmpty(name) || (pin.m_name ?? "") == name) continue;
                map.DestroyPinMarker(pin); pin.m_name = name; pin.m_NamePinData = new Minimap.PinNameData(pin); map.m_pinUpdateRequired = true;
            }
        }

        /// <summary>
        /// Resolves the hovered object to a position, icon id and label, testing cases in order
        /// with the first match winning. It returns false only when nothing is hovered; an
        /// unrecognised object still gets the generic icon.
        /// </summary>
        private static bool Aim(Player p, out Vector3 at, out string id, out string name)
        {
            // aimPrefab is reset on every call so a value from an earlier press cannot carry over
            // to a different object.
            at = Vector3.zero; id = "marker-generic"; name = ""; aimPrefab = null;
            var actor = p.GetHoverCreature();
            var go = p.m_hovering != null ? p.m_hovering : actor != null ? actor.gameObject : null;
            if (go == null) return false;
            at = go.transform.position;
            var loc = go.GetComponentInParent<Location>();
            var creature = go.GetComponentInParent<Character>();
            if (creature != null && !creature.IsPlayer())
            {
                // Tamed creatures get the herd icon; a boss or a creature of level 3 or more gets
                // the rare icon; any other non-player creature is an enemy.
                at = creature.transform.position; name = creature.GetHoverName();
                id = creature.IsTamed() ? "named-herd"
                    : creature.IsBoss() || creature.GetLevel() >= 3 ? "rare-creature" : "unit-enemy";
                return true;
            }
            var hov = go.GetComponentInParent<Hoverable>();
            if (hov != null) name = Localization.instance.Localize(hov.GetHoverName());
            // Значок — сперва по префабу.
            var hoveredRoot = (hov as Component)?.gameObject ?? go.transform.root.gameObject;
            var prefab = Utils.GetPrefabName(hoveredRoot);
            if (Countable(hoveredRoot)) aimPrefab = prefab;
            var mapByPrefab = MapIconRegistry.ByPrefab(prefab);
            // A prefab known to the registry wins over the component checks below, and the mark
            // moves to the root's position.
            if (mapByPrefab != null) { id = mapByPrefab; at = hoveredRoot.transform.position; return true; }
            var rock5 = go.GetComponentInParent<MineRock5>();
            var rock = go.GetComponentInParent<MineRock>();
            var rubble = go.GetComponentInParent<Destructible>();
            // Rocks and destructibles are checked for an ore id from their drop tables; a null
            // result falls through to the component checks.
            var ores = rock5 != null ? MapSight.OreIdOf(rock5.m_dropItems)
                : rock != null ? MapSight.OreIdOf(rock.m_dropItems)
                : rubble != null ? MapSight.OreIdOf(WeakSpots.OreTable(rubble)) : null;
            if (ores != null) { id = ores; return true; }
            if (go.GetComponentInParent<TombStone>() != null) { id = "death-grave"; return true; }
            if (go.GetComponentInParent<Vegvisir>() != null) { id = "vegvisir"; return true; }
            if (go.GetComponentInParent<RuneStone>() != null) { id = "runestone"; return true; }
            if (go.GetComponentInParent<OfferingBowl>() != null) { id = "boss-altar"; return true; }
            if (go.GetComponentInParent<TeleportWorld>() is TeleportWorld world)
            {
                // A portal's own text, trimmed, replaces the hover name when it is not blank.
                var label = world.GetText(); if (!string.IsNullOrWhiteSpace(label)) name = label.Trim(); id = "portal"; return true;
            }
            if (go.GetComponentInParent<Bed>() != null) { id = "spawn-bed"; return true; }
            if (go.GetComponentInParent<PrivateArea>() != null) { id = "home-base"; return true; }
            if (go.GetComponentInParent<Beehive>() != null) { id = "apiary"; return true; }
            if (go.GetComponentInParent<Vagon>() != null) { id = "cart"; return true; }
            if (go.GetComponentInParent<Ship>() != null) { id = "harbor-ship"; return true; }
            if (go.GetComponentInParent<Fireplace>() != null) { id = "camp-fire"; return true; }
            if (go.GetComponentInParent<CraftingStation>() != null) { id = "workbench-workshop"; return true; }
            if (go.GetComponentInParent<Container>() != null) { id = "chest-sight"; return true; }
            if (go.GetComponentInParent<SpawnArea>() != null || go.GetComponentInParent<CreatureSpawner>() != null) { id = "spawner-generic"; return true; }
            var trader = go.GetComponentInParent<Trader>();
            if (trader != null)
            {
                var traderName = (trader.m_name ?? "").ToLowerInvariant();
                // The trader's m_name is searched in lower case for "hildir" or "witch"; anything
                // else gets the third trader icon.
                id = traderName.Contains("hildir") ? "trader-hildir" : traderName.Contains("witch") ? "trader-bog-witch" : "trader-haldor";
                return true;
            }
            if (loc != null)
            {
                var dp = Utils.GetPrefabName(loc.gameObject);
                // Only reached when nothing above matched; the location's prefab decides a dungeon
                // icon and the mark moves to the location's position.
                var dungeon = MapSight.DungeonIconId(dp) ?? MapIconRegistry.ByPrefab(dp);
                if (dungeon != null) { id = dungeon; at = loc.transform.position; return true; }
            }
            // Всё остальное — общий значок и надпись.
            return true;
        }

        /// <summary>Дописывает метки в хвост данных карты: метки + длина + магия.</summary>
        private static readonly byte[] Magic = { (byte)'P', (byte)'T', (byte)'Q', (byte)'M' };

        /// <summary>
        /// Layout is [data][package][int32 package length][PTQM]. Example: 100 data bytes and a
        /// 40-byte package give 148 bytes, with the length at 140–143 and the magic at 144–147.
        /// BitConverter writes the length in machine byte order.
        /// </summary>
        internal static byte[] WithTrailer(byte[] data, List<(Vector2 at, string id, string name, int count)> list)
        {
            var w = new ZPackage();
            w.Write(list.Count);
            foreach (var e in list) { w.Write(e.at.x); w.Write(e.at.y); w.Write(e.id ?? ""); w.Write(e.name ?? ""); w.Write(e.count); }
            var reg = w.GetArray(); var outp = new byte[data.Length + reg.Length + 8];
            Buffer.BlockCopy(data, 0, outp, 0, data.Length);
            Buffer.BlockCopy(reg, 0, outp, data.Length, reg.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(reg.Length), 0, outp, data.Length + reg.Length, 4);
            Buffer.BlockCopy(Magic, 0, outp, outp.Length - 4, 4);
            return outp;
        }

        /// <summary>Метки из хвоста данных карты.</summary>
        internal static List<(Vector2 at, string id, string name, int count)> TrailerOf(byte[] data)
        {
            var outp = new List<(Vector2 at, string id, string name, int count)>();
            // Returns an empty list unless the last four bytes are the magic and the length fits
            // before the trailing eight bytes.
            if (data == null || data.Length < 12) return outp;
            for (var i = 0; i < 4; i++) if (data[data.Length - 4 + i] != Magic[i]) return outp;
            var len = BitConverter.ToInt32(data, data.Length - 8);
            if (len <= 0 || len > data.Length - 8) return outp;
            var reg = new byte[len]; Buffer.BlockCopy(data, data.Length - 8 - len, reg, 0, len);
            try
            {
                var r = new ZPackage(reg);
                // A count below zero or above 20000 is treated as no marks.
                var count = r.ReadInt(); if (count < 0 || count > 20000) return outp;
                for (var i = 0; i < count; i++)
                {
                    var x = r.ReadSingle(); var z = r.ReadSingle(); var id = r.ReadString();
                    var name = r.ReadString(); var c = r.ReadInt();
                    // Entries with an empty id or one longer than 64 characters are dropped, and
                    // counts below 1 become 1.
                    if (!string.IsNullOrEmpty(id) && id.Length <= 64) outp.Add((new Vector2(x, z), id, name ?? "", Mathf.Max(1, c)));
                }
            }
            catch { }
            return outp;
        }

        /// <summary>Добавляет к своим метки из общей карты, которых ещё нет.</summary>
        internal static int Import(byte[] data)
        {
            if (Player.m_localPlayer == null) return 0;
            var list = TrailerOf(data);
            if (list.Count == 0) return 0;
            Load();
            var added = 0;
            foreach (var e in list)
            {
                if (Find(new Vector3(e.at.x, 0f, e.at.y)) >= 0) continue;
                marks.Add(e); added++;
            }
            if (added > 0) { Save(); MapIcons.Refresh(); }
            return added;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Player_Update
        {
            /// <summary>
            /// Runs every frame for the local player. On a player change it reloads records and
            /// reapplies icons and names before the key is checked.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                if (loadedFor != __instance) { Load(); MapIcons.Refresh(); ApplyNames(Minimap.instance); }
                if (!__instance.TakeInput() || !Plugin.KeysFree() || !Plugin.Pressed(Plugin.QuickMarkKey)) return;
                if (!Has || Minimap.instance == null) return;

                if (!Aim(__instance, out var at, out var id, out var name)) { __instance.Message(MessageHud.MessageType.Center, L.Id("ui.qmark.nothing", "Nothing to mark")); return; }

                // Месторождение — одна метка на всю кучку рядом: в её центре и с её числом.
                var count = 1;
                // Collects the nodes around the aim point, then treats every existing record with
                // the same id within Around as part of the same cluster: it gathers around that
                // record too and deletes it, so the new mark replaces them all.
                if (aimPrefab != null)
                {
                    var near = new Dictionary<int, Vector3>();
                    Gather(at, aimPrefab, near);
                    // Уже стоящие метки на этом месторождении — тоже вся кучка рядом: её сносим и считаем заново.
                    for (var i = marks.Count - 1; i >= 0; i--)
                    {
                        if (marks[i].id != id || (marks[i].at - new Vector2(at.x, at.z)).magnitude > Around) continue;
                        // Кольцо и вокруг старой точки.
                        var old = marks[i]; var at0 = new Vector3(old.at.x, at.y, old.at.y);
                        Gather(at0, aimPrefab, near);
                        // RemovePin runs Minimap_RemovePin, which can already delete a record near
                        // this point and shift the list, so the next line removes index i only if
                        // it still holds the same point.
                        var spot = Minimap.instance.m_pins.Find(q => q != null && q.m_type == Type && Utils.DistanceXZ(q.m_pos, at0) <= Same);
                        if (spot != null) Minimap.instance.RemovePin(spot);
                        if (i < marks.Count && marks[i].at == old.at) marks.RemoveAt(i);
                    }
                    // Example: nodes at (0,0), (4,0) and (8,0) in XZ give a mark at (4,0) with
                    // count 3. With nothing gathered, the aim point and count 1 stay.
                    if (near.Count > 0)
                    {
                        var c = Vector3.zero; foreach (var w in near.Values) c += w;
                        at = c / near.Count; count = near.Count;
                    }
                }
                else if (Find(at) >= 0) { __instance.Message(MessageHud.MessageType.Center, L.Id("ui.qmark.already", "Already marked")); return; }

                // The record keeps the bare name and the count; only the pin label gets the "×N"
                // suffix.
                marks.Add((new Vector2(at.x, at.z), id, name ?? "", count)); Save();
                name = Label(name, count);
                Minimap.instance.AddPin(at, Type, name, true, false);
                __instance.Message(MessageHud.MessageType.TopLeft, string.IsNullOrEmpty(name) ? L.Id("ui.qmark.marked-place", "Marked on the map") : string.Format(L.Id("ui.qmark.marked", "Marked on the map: {0}"), name));
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), new[] { typeof(Minimap.PinData) })]
        private static class Minimap_RemovePin
        {
            // Any removal of a pin of Type deletes the nearest record within Same and saves,
            // whether it was removed from the map or by the cluster code above.
            private static void Postfix(Minimap.PinData pin)
            {
                if (pin == null || pin.m_type != Type) return;
                var i = Find(pin.m_pos);
                if (i >= 0) { marks.RemoveAt(i); Save(); }
            }
        }

        // Если метками не делятся, их пины на время записи общей карты убираются.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetSharedMapData))]
        private static class Minimap_Shared
        {
            /// <summary>
            /// When not sharing, pins recognised as marks are taken out of m_pins so the base
            /// method does not write them; __state hands them to the Finalizer.
            /// </summary>
            private static void Prefix(Minimap __instance, out List<Minimap.PinData> __state)
            {
                __state = null;
                if (Share || __instance.m_pins == null) return;
                __state = new List<Minimap.PinData>();
                foreach (var pin in __instance.m_pins) if (IconAt(pin) != null) __state.Add(pin);
                foreach (var pin in __state) __instance.m_pins.Remove(pin);
            }

            /// <summary>
            /// A finalizer runs even if GetSharedMapData throws, so the removed pins are always put
            /// back.
            /// </summary>
            private static void Finalizer(Minimap __instance, List<Minimap.PinData> __state)
            {
                if (__state != null) __instance.m_pins.AddRange(__state);
            }

            /// <summary>
            /// Runs after other postfixes. It starts from the trailer already in oldMapData, so
            /// earlier shared marks are kept even when sharing is off, and adds local marks not
            /// already within Same. On an exception the result is left as it was.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Minimap __instance, byte[] oldMapData, ref byte[] __result)
            {
                try
                {
                    if (__result == null) return;
                    var list = TrailerOf(oldMapData);
                    if (Share && Player.m_localPlayer != null && __instance?.m_pins != null)
                    foreach (var pin in __instance.m_pins)
                    {
                        if (pin == null || pin.m_type != Type || !pin.m_save) continue;
                        var i = Find(pin.m_pos);
                        if (i >= 0 && !list.Exists(e => (e.at - marks[i].at).sqrMagnitude <= Same * Same)) list.Add(marks[i]);
                    }
                    if (list.Count > 0) __result = WithTrailer(__result, list);
                }
                catch (Exception ex)
                {
                    LogOnce.Say("[Метки]", "общая карта (запись значков): " + ex.Message, true);
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddSharedMapData))]
        private static class Minimap_SharedIn
        {
            /// <summary>
            /// Runs before the base method merges the data, so imported marks are saved before the
            /// pins arrive; a failure is logged and the base merge still runs.
            /// </summary>
            private static void Prefix(byte[] dataArray)
            {
                try
                {
                    Import(dataArray);
                }
                catch (Exception ex)
                {
                    LogOnce.Say("[Метки]", "общая карта (чтение значков): " + ex.Message, true);
                }
            }
        }
    }
}
