/*
 * Replaces immediate portal travel with a destination pick on the large map, for a local player
 * who has the PortalWeb stat. The TeleportWorld.Teleport prefix checks the travel rules and calls
 * Open. Open collects every portal ZDO known locally into the shared gates list, adds an unsaved
 * map pin for each, and shows an Accept/Cancel panel. On a client it also asks the server for its
 * list over a routed RPC, and the reply replaces the local list. Map patches turn a left click
 * into choosing the nearest gate and recolour the pins. Accept calls portal.Teleport again with
 * accepted set, which the same prefix turns into a jump.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    // Портальная паутина: цель перехода выбирается на карте.
    //
    // Если у игрока есть стат «Портальная паутина», то использование портала не
    // телепортирует сразу, а открывает большую карту с панелью выбора цели. На карте
    // отмечены все порталы мира. После «Принять» игрок переносится к выбранным вратам.
    public static class CraftPortalWeb
    {
        // Врата, из которых выбирают, с их отметками на карте.
        private static readonly System.Collections.Generic.List<CraftPortalWeb.Gate> gates = new System.Collections.Generic.List<CraftPortalWeb.Gate>();
        /// <summary>
        /// ZDO id of the portal the pick was opened from. Gates with this id are drawn as the
        /// current spot and can never be chosen.
        /// </summary>
        private static ZDOID sourceId = ZDOID.None;
        /// <summary>
        /// Portal used to open the pick. Accept re-enters Teleport through it while it is still
        /// active and enabled.
        /// </summary>
        private static TeleportWorld source;
        /// <summary>
        /// Gate currently selected on the map. While it is null, Paint keeps the Accept button
        /// non-interactable.
        /// </summary>
        private static CraftPortalWeb.Gate chosen;
        /// <summary>
        /// Set only for the length of the portal.Teleport call in Accept, so the Teleport prefix
        /// jumps to this gate instead of reopening the map.
        /// </summary>
        private static CraftPortalWeb.Gate accepted;
        /// <summary>
        /// True while the map pick is open. It gates map clicks, pin colouring, incoming server
        /// lists and repeated portal use.
        /// </summary>
        private static bool picking;

        /// <summary>
        /// Pin tints used by the UpdatePins postfix: Free for selectable gates, Picked for the
        /// chosen one, and half-transparent Here for the source portal.
        /// </summary>
        private static readonly Color Free = new Color(0.35f, 0.9f, 1f, 1f);
        private static readonly Color Picked = new Color(1f, 0.8f, 0.2f, 1f);
        private static readonly Color Here = new Color(1f, 1f, 1f, 0.45f);
        /// <summary>
        /// Delegate to Minimap's non-public ScreenToWorldPoint, resolved once through AccessTools
        /// when the class initialises. The left-click patch uses it to turn cursor positions into
        /// world positions.
        /// </summary>
        private static readonly System.Func<Minimap, Vector3, Vector3> screenToWorld = AccessTools.MethodDelegate<System.Func<Minimap, Vector3, Vector3>>(AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint"));

        /// <summary>
        /// Caps both the locally scanned list and how many entries OnList reads from a server
        /// package.
        /// </summary>
        private const int MaxGates = 400;   // крайний предел списка

        /// <summary>
        /// One selectable portal: its ZDO id, tag text, position and rotation, plus the map pin
        /// Fill makes for it. The pin stays null when no map exists.
        /// </summary>
        private class Gate
        {
            public ZDOID Id;
            public string Tag;
            public Vector3 Pos;
            public Quaternion Rot;
            public Minimap.PinData Pin;
        }

        /// <summary>
        /// False when no progress or stats are loaded, so the Teleport prefix then leaves vanilla
        /// teleporting untouched.
        /// </summary>
        private static bool Has => Progress.Current?.Stats?.Has(Stat.PortalWeb) ?? false;

        // ----- перемещение ----------------------------------------------------------

        // Проверки перед переходом: глобальный запрет телепортации, запрет во время
        // события с боссом и предметы, которые нельзя переносить через портал.
        internal static bool CanTravel(TeleportWorld portal, Player player)
        {
            // Each failed check shows a centre message and returns false, so callers only need to
            // stop.
            ZoneSystem zone = ZoneSystem.instance;
            if (zone != null && zone.GetGlobalKey((GlobalKeys)32))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked", 0, (Sprite)null);
                return false;
            }
            if (zone != null && zone.GetGlobalKey((GlobalKeys)33))
            {
                // A boss counts as active while a boss event runs, or while the global key cast
                // from 47 reports a remaining value above zero.
                bool active = RandEventSystem.instance?.GetBossEvent() != null || (zone.GetGlobalKey((GlobalKeys)47, out float left) && left > 0f);
                if (active)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss", 0, (Sprite)null);
                    return false;
                }
            }
            // With a null portal, as when Accept runs after the source unloaded, m_allowAllItems
            // counts as false and the stricter item rule applies.
            if (!player.IsTeleportable(portal != null && portal.m_allowAllItems))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport", 0, (Sprite)null);
                return false;
            }
            return true;
        }

        // Переносит к выбранным вратам, на выход перед ними.
        private static void Go(TeleportWorld portal, Player player, Gate g)
        {
            if (!CraftPortalWeb.CanTravel(portal, player))
            {
                return;
            }
            // Example: with lift 1 and a gate at (10,0,20) facing +Z, the spot is (10,1,21), one
            // unit in front of the gate and one unit up.
            float lift = portal != null ? portal.m_exitDistance : 1f;
            Vector3 spot = g.Pos + g.Rot * Vector3.forward * lift + Vector3.up;
            // The player stat is counted only when TeleportTo reports success.
            if (player.TeleportTo(spot, g.Rot, true) && Game.instance != null)
            {
                Game.instance.IncrementPlayerStat((PlayerStatType)15, 1f, false);
            }
        }

        // ----- карта -----------------------------------------------------------------

        private static void Open(TeleportWorld portal, Player player)
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                return;
            }
            source = portal;
            ZNetView view = portal != null ? portal.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Without a valid ZNetView the id stays None, so no gate in the list is treated as the
            // source.
            sourceId = zdo != null ? zdo.m_uid : ZDOID.None;
            // The portal's existing link target, used below to preselect that gate if it appears
            // in the list.
            ZDOID linked = (object)zdo != null
                ? zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)
                : ZDOID.None;

            // picking must already be true when the server list arrives, since OnList drops
            // packages otherwise.
            picking = true;
            chosen = null;
            // The local list fills the map at once. On a client, Ask then requests the server's
            // list, which replaces it.
            Fill(Local());
            // A link to the source itself, or to a portal outside the list, leaves chosen null.
            chosen = gates.Find((g) => g.Id == linked && g.Id != sourceId);
            Ask();

            map.SetMapMode(Minimap.MapMode.Large);    // большая карта: там удобно щёлкать
            // Panel runs after the mode switch because it attaches the window under m_largeRoot.
            Panel(map, true);
            Paint(map);
        }

        /// <summary>
        /// Ends the pick: resets the shared state, removes the gate pins, hides the panel and drops
        /// a still-large map back to small. It also serves as the Cancel button and is called by
        /// the Update postfix.
        /// </summary>
        private static void Close()
        {
            Minimap map = Minimap.instance;
            picking = false;
            chosen = null;
            source = null;
            sourceId = ZDOID.None;
            Clear(map);
            if (map != null)
            {
                Panel(map, false);
                // Only a map still in Large mode is switched. If the map was already closed, its
                // mode is left alone.
                if (map.m_mode == Minimap.MapMode.Large)
                {
                    map.SetMapMode(Minimap.MapMode.Small);     // обратно к малой
                }
            }
        }

        private static void Accept()
        {
            // Does nothing unless a pick is open and a gate is chosen.
            if (!picking || chosen == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // chosen and source are copied first because Close clears both.
            Gate g = chosen;
            TeleportWorld portal = source;
            Close();
            if (player == null)
            {
                return;
            }
            if (portal != null && portal.isActiveAndEnabled)
            {
                // Через сам портал: перехват Teleport ниже переносит к принятым вратам.
                accepted = g;
                // The finally clears accepted even if Teleport throws, so a later portal use opens
                // the map again instead of jumping.
                try { portal.Teleport(player); }
                finally { accepted = null; }
            }
            else
            {
                // Ворота выгрузились, пока игрок выбирал; держим ту же проверку перемещения.
                Go(null, player, g);
            }
        }

        // Все порталы, известные здесь, по списку префабов порталов.
        private static System.Collections.Generic.List<Gate> Local()
        {
            // Scans every ZDO in ZDOMan and keeps those whose prefab hash is in
            // Game.PortalPrefabHash, stopping at MaxGates. Returns an empty list when either
            // singleton is missing.
            System.Collections.Generic.List<Gate> list = new System.Collections.Generic.List<Gate>();
            ZDOMan man = ZDOMan.instance;
            Game game = Game.instance;
            if (man == null || game == null)
            {
                return list;
            }
            foreach (ZDO zdo in man.m_objectsByID.Values)
            {
                if (zdo != null && game.PortalPrefabHash.Contains(zdo.GetPrefab()))
                {
                    // A missing tag becomes an empty string, which NameOf later shows as the
                    // localised unnamed label.
                    list.Add(new Gate
                    {
                        Id = zdo.m_uid,
                        Tag = zdo.GetString(ZDOVars.s_tag, ""),
                        Pos = zdo.GetPosition(),
                        Rot = zdo.GetRotation(),
                    });
                    if (list.Count >= MaxGates)
                    {
                        break;
                    }
                }
            }
            return list;
        }

        // ----- сеть -------------------------------------------------------------------

        private const string RpcAsk = "PT_PortalWebAsk";
        private const string RpcList = "PT_PortalWebList";
        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on. A new instance triggers
        /// registration again, while the same one is skipped so handlers are never registered
        /// twice.
        /// </summary>
        private static ZRoutedRpc registered;

        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
            {
                return;
            }
            ZRoutedRpc.instance.Register<long>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcList, OnList);
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Peer id of the server: this peer's own id when it is the server, else the server peer id
        /// from ZRoutedRpc. Both branches require ZRoutedRpc.instance to be set.
        /// </summary>
        private static long Host
        {
            get
            {
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    return ZRoutedRpc.instance.m_id;
                }
                return ZRoutedRpc.instance.GetServerPeerID();
            }
        }

        /// <summary>
        /// Requests the server's portal list. The server itself is skipped because it already
        /// scanned locally, and so is the case where no server peer id is known (0). OnAsk ignores
        /// the long argument.
        /// </summary>
        private static void Ask()
        {
            Register();
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer())
            {
                return;
            }
            long to = Host;
            if (to != 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcAsk, new object[] { 0L });
            }
        }

        /// <summary>
        /// Server side: scans its own ZDOs and replies to the sender with a count, then id, tag,
        /// position and rotation per gate, in the order OnList reads them.
        /// </summary>
        private static void OnAsk(long sender, long _)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            System.Collections.Generic.List<Gate> list = Local();
            ZPackage pkg = new ZPackage();
            pkg.Write(list.Count);
            foreach (Gate g in list)
            {
                pkg.Write(g.Id);
                pkg.Write(g.Tag ?? "");
                pkg.Write(g.Pos);
                pkg.Write(g.Rot);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, new object[] { pkg });
        }

        private static void OnList(long sender, ZPackage pkg)
        {
            // The list is accepted only from Host and only while a pick is open, so a reply
            // arriving after Close is dropped.
            if (pkg == null || ZRoutedRpc.instance == null || sender != Host || !picking)
            {
                return;
            }
            System.Collections.Generic.List<Gate> list = new System.Collections.Generic.List<Gate>();
            // A count of zero or below reads nothing. Counts above MaxGates read only the first
            // MaxGates entries and leave the rest of the package unread.
            int n = Mathf.Min(pkg.ReadInt(), MaxGates);
            for (int i = 0; i < n; i++)
            {
                list.Add(new Gate { Id = pkg.ReadZDOID(), Tag = pkg.ReadString(), Pos = pkg.ReadVector3(), Rot = pkg.ReadQuaternion() });
            }
            // Fill creates new Gate objects, so the current choice is carried over by id. If that
            // id is absent or is the source, chosen becomes null.
            ZDOID keep = chosen?.Id ?? ZDOID.None;
            Fill(list);
            chosen = gates.Find((g) => g.Id == keep && g.Id != sourceId);
            Paint(Minimap.instance);
        }

        // ----- отметки ----------------------------------------------------------------

        private static Sprite icon;

        // Иконка деревянного портала; если её нет — иконка отметки карты.
        private static Sprite Icon()
        {
            // The sprite is cached until world exit resets it. If both lookups fail it stays null
            // and is looked up again on the next call.
            if (icon != null)
            {
                return icon;
            }
            icon = ZNetScene.instance?.GetPrefab("portal_wood")?.GetComponent<Piece>()?.m_icon
                ?? Minimap.instance?.GetSprite(Minimap.PinType.Icon4);
            return icon;
        }

        private static string NameOf(Gate g) => string.IsNullOrEmpty(g.Tag)
            ? L.Id("ui.portal-web.unnamed", "Portal") : g.Tag;

        /// <summary>
        /// Replaces the gate list with the given one and adds an unsaved, typeless pin per gate to
        /// the map's pin list. Without a map the gates are kept but get no pins.
        /// </summary>
        private static void Fill(System.Collections.Generic.List<Gate> list)
        {
            Minimap map = Minimap.instance;
            Clear(map);
            gates.AddRange((System.Collections.Generic.IEnumerable<Gate>)list);
            if (map == null)
            {
                return;
            }
            Sprite sprite = Icon();
            foreach (Gate g in gates)
            {
                g.Pin = new Minimap.PinData
                {
                    m_name = NameOf(g),
                    m_type = Minimap.PinType.None,
                    m_icon = sprite,
                    m_pos = g.Pos,
                    m_save = false,
                };
                g.Pin.m_NamePinData = new Minimap.PinNameData(g.Pin);
                map.m_pins.Add(g.Pin);
            }
            map.m_pinUpdateRequired = true;
        }

        /// <summary>
        /// Removes each gate's pin marker and pin from the map, then empties the list. The list is
        /// cleared even when the map is gone, so stale gates are never kept.
        /// </summary>
        private static void Clear(Minimap map)
        {
            if (map != null && map.m_pins != null)
            {
                foreach (Gate g in gates)
                {
                    if (g.Pin != null)
                    {
                        map.DestroyPinMarker(g.Pin);
                        map.m_pins.Remove(g.Pin);
                    }
                }
            }
            gates.Clear();
            if (map != null)
            {
                map.m_pinUpdateRequired = true;
            }
        }

        // ----- панель -----------------------------------------------------------------

        private static GameObject panel;
        private static TMPro.TextMeshProUGUI picked;
        private static Button accept;

        /// <summary>
        /// Shows or hides the pick window under the large map root. The window is built on first
        /// show or when the root has changed, and hiding never builds it. A failed build is
        /// reported through Guard.Report and leaves panel null, so the next show tries again.
        /// </summary>
        private static void Panel(Minimap map, bool show)
        {
            Transform root = map != null && map.m_largeRoot != null ? map.m_largeRoot.transform : null;
            if (root == null)
            {
                return;
            }
            if (panel == null || panel.transform.parent != root)
            {
                if (!show)
                {
                    return;
                }
                try { Build(root); }
                catch (System.Exception e)
                {
                    if (panel != null)
                    {
                        UnityEngine.Object.Destroy(panel);
                    }
                    panel = null;
                    Guard.Report("карта: выбор портала", e);
                    return;
                }
            }
            panel.SetActive(show);
            if (show)
            {
                // Moved to the last sibling so it draws above the other children of the large map
                // root.
                panel.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Creates a window anchored bottom-centre, a hint line, the gold chosen-gate line, and
        /// Accept and Cancel buttons 95 units either side of centre. It stores panel, picked and
        /// accept for Panel and Paint.
        /// </summary>
        private static void Build(Transform root)
        {
            RectTransform window = PassiveTree.UI.RefinedUI.Window(root, "PT_PortalWeb", 560f, 200f, out TMPro.TextMeshProUGUI title, L.Id("ui.portal-web.title", "Portal Web"));
            window.anchorMax = (window.anchorMin = new Vector2(0.5f, 0f));
            window.pivot = new Vector2(0.5f, 0f);
            window.anchoredPosition = new Vector2(0f, 60f);     // у нижнего края карты
            panel = window.gameObject;

            // Подсказка и текущий выбор; выбор ужимается, а не переносится на новую строку.
            PassiveTree.UI.UiKit.Rect(PassiveTree.UI.UiKit.Text(window, "Hint", L.Id("ui.portal-web.hint", "Click a portal on the map, then Accept"), 17f, PassiveTree.UI.UiKit.Dim, TMPro.TextAlignmentOptions.Center, false).gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -76f), new Vector2(500f, 26f), null);
            picked = PassiveTree.UI.UiKit.Text(window, "Picked", "", 20f, PassiveTree.UI.UiKit.Gold, TMPro.TextAlignmentOptions.Center, false);
            PassiveTree.UI.UiKit.Rect(picked.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -108f), new Vector2(500f, 30f), null);
            picked.enableAutoSizing = true;
            picked.fontSizeMin = 14f;
            picked.fontSizeMax = 20f;
            picked.textWrappingMode = TMPro.TextWrappingModes.NoWrap;

            accept = PassiveTree.UI.UiKit.Button(window, L.Id("ui.portal-web.accept", "Accept"), new Vector2(0.5f, 0f), new Vector2(-95f, 34f), new Vector2(170f, 44f), Accept, 18f, true, null);
            PassiveTree.UI.UiKit.Button(window, L.Id("ui.portal-web.cancel", "Cancel"), new Vector2(0.5f, 0f), new Vector2(95f, 34f), new Vector2(170f, 44f), Close, 18f, false, null);
        }

        /// <summary>
        /// Refreshes the status text and Accept button from chosen. It runs after Open, after each
        /// choosing click and after each server list.
        /// </summary>
        private static void Paint(Minimap map)
        {
            if (map != null)
            {
                map.m_pinUpdateRequired = true;
            }
            if (picked == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (chosen == null)
            {
                // With one gate or none, the text says no other portals exist. The source portal
                // itself counts toward gates.Count.
                picked.text = gates.Count > 1
                    ? L.Id("ui.portal-web.none", "No portal chosen")
                    : L.Id("ui.portal-web.alone", "No other portals in this world");
            }
            else
            {
                // Example: a gate tagged Home at an XZ distance of 152.6 shows as "Home · 153 m".
                // With no local player the distance shows as 0.
                picked.text = string.Format(L.Id("ui.portal-web.chosen", "{0} · {1} m"), NameOf(chosen),
                    player != null ? Mathf.RoundToInt(Utils.DistanceXZ(player.transform.position, chosen.Pos)) : 0);
            }
            if (accept != null)
            {
                accept.interactable = chosen != null;
            }
        }

        // ----- перехваты --------------------------------------------------------------

        // С паутиной использование портала открывает выбор на карте, а принятый выбор
        // переносит к выбранным вратам. Если оригинал уже отменён, принятый выбор сбрасывается.
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
        private static class TeleportWorld_Teleport_Web
        {
            /// <summary>
            /// Runs after other prefixes, so __runOriginal reflects their decision.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static bool Prefix(TeleportWorld __instance, Player player, bool __runOriginal)
            {
                if (!__runOriginal)
                {
                    accepted = null;
                    return false;
                }
                // Other players and players without the stat keep vanilla teleporting.
                if (player == null || player != Player.m_localPlayer || !Has)
                {
                    return true;
                }
                // Second pass from Accept: jump to the accepted gate and skip the vanilla
                // teleport.
                if (accepted != null)
                {
                    Gate g = accepted;
                    accepted = null;
                    Go(__instance, player, g);
                    return false;
                }
                // While a pick is open, repeated portal use is swallowed instead of reopening the
                // map.
                if (picking)
                {
                    return false;
                }
                // Checking before Open keeps the map from opening when travel would be refused
                // anyway. Go checks again at accept time.
                if (!CanTravel(__instance, player))
                {
                    return false;
                }
                Open(__instance, player);
                return false;
            }
        }

        // После обновления карты красим отметки врат: исходные, варианты и выбор.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        private static class Minimap_UpdatePins_Web
        {
            private static void Postfix()
            {
                if (!picking)
                {
                    return;
                }
                foreach (Gate g in gates)
                {
                    // Pins whose icon element does not exist yet are skipped and get coloured on a
                    // later update.
                    Image image = g.Pin?.m_iconElement;
                    if (image == null)
                    {
                        continue;
                    }
                    bool own = g.Id == sourceId;
                    bool pick = g == chosen;
                    // The source wins over the chosen gate. Scales are 1.9 for the chosen gate,
                    // 1.1 for the source and 1.45 for the others.
                    image.color = own ? Here : pick ? Picked : Free;
                    image.rectTransform.localScale = Vector3.one * (pick ? 1.9f : own ? 1.1f : 1.45f);
                }
            }
        }

        // В режиме выбора левый щелчок выбирает ближайшие врата (в пределах 40 пикселей
        // экрана) вместо обычного действия карты. Двойной щелчок и удаление отметок
        // в этом режиме отключены.
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static class Minimap_LeftClick_Web
        {
            private static bool Prefix(Minimap __instance)
            {
                if (!picking)
                {
                    return true;
                }
                Vector3 mouse = ZInput.pointerPosition;
                Vector3 world = screenToWorld(__instance, mouse);
                // plate is the world distance spanned by 40 screen pixels at the current zoom, so
                // the click radius follows the zoom. Example: if 40 px span 120 m, a gate 90 m
                // from the click is chosen and one 130 m away is not.
                float plate = Utils.DistanceXZ(world, screenToWorld(__instance, mouse + new Vector3(40f, 0f, 0f)));
                Gate best = null;
                float bestScore = float.MaxValue;
                foreach (Gate g in gates)
                {
                    if (g.Id == sourceId)
                    {
                        continue;
                    }
                    float d = Utils.DistanceXZ(world, g.Pos);
                    if (d < bestScore)
                    {
                        bestScore = d;
                        best = g;
                    }
                }
                // The radius is never below 1 world unit. A click that hits no gate still returns
                // false, so vanilla left-click actions stay off while picking.
                if (best != null && bestScore <= Mathf.Max(plate, 1f))
                {
                    chosen = best;
                    Paint(__instance);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapDblClick))]
        private static class Minimap_DblClick_Web
        {
            /// <summary>
            /// Double clicks on the map are blocked only while picking.
            /// </summary>
            private static bool Prefix() => !picking;
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePinUnderPointer))]
        private static class Minimap_RightClick_Web
        {
            /// <summary>
            /// Pin removal is blocked only while picking.
            /// </summary>
            private static bool Prefix() => !picking;
        }

        // Выбор закрывается, когда большая карта закрыта, игрока нет или он умер.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
        private static class Minimap_Update_Web
        {
            private static void Postfix(Minimap __instance)
            {
                if (!picking)
                {
                    return;
                }
                // Any way of leaving Large mode ends the pick here.
                if (__instance.m_mode != Minimap.MapMode.Large || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
                {
                    Close();
                }
            }
        }

        // The request handler is registered as soon as the network starts, so a server answers
        // requests even if it never opens the map pick itself.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class Start
        {
            private static void Postfix() => Register();
        }

        // Выход из мира: состояние выбора сбрасывается.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        private static class Exit
        {
            /// <summary>
            /// Resets state without touching the map, which may already be going away. registered
            /// is reset so the next session's ZRoutedRpc gets handlers, and icon is reset so it is
            /// looked up again.
            /// </summary>
            private static void Prefix()
            {
                picking = false;
                chosen = null;
                accepted = null;
                source = null;
                gates.Clear();
                registered = null;
                icon = null;
            }
        }
    }
}
