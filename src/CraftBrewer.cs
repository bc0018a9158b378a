/*
 * Adds Harmony patches for brewing perks on fermenters and chests. When the local player builds a
 * piece, its network object is marked with 1 or 0 for each perk the player holds, and later
 * patches read those marks through Built.Has. A second batch follows a fixed path: it is checked
 * and removed from the inventory on the client that adds it, sent by RPC to the fermenter's owner,
 * and stored in ZDO keys. It then becomes the fermenter's content once DelayedTap leaves the
 * fermenter empty, or is dropped with the fermenter's items. Aging runs on the chest's owner and
 * raises each mead's potency once a day of game time after it was first counted. The static fields
 * JustQueued and keepItem carry state from a prefix to the call it wraps, and finalizers clear
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Brewing perks: the open-air cellar, a chance to keep a bottle of your own mead,
    // a second batch queued on a busy fermenter, and mead aged in a chest.
    public static class CraftBrewer
    {
        /// <summary>
        /// These are the flag names that Built.Mark writes on a piece's network object; the pt.q
        /// keys hold the second batch on the fermenter's ZDO, and 0 in QueueKey means no batch is
        /// queued.
        /// </summary>
        private const string OpenAir = "openair";
        private const string Double = "double";
        private const string Aged = "aged";
        private const string QueueKey = "pt.q";       // hash: the second brewing
        private const string QueuePower = "pt.q.power";
        private const string QueueKeep = "pt.q.keep";
        private const string RpcQueue = "PT_FermQueue";
        private const string AgeKey = "pt.age.t";     // seconds: when a mead was first counted in the chest
        private const string AgedKey = "pt.aged";     // set once the mead has aged

        /// <summary>
        /// Each access reads Tunables again, so a changed value applies from the next drink or
        /// aging pass.
        /// </summary>
        private static float TasteKeepChance => Tunables.Of("taste.keep");
        private static float AgedPotency => Tunables.Of("aged.potency");

        /// <summary>
        /// S is null when no progress is loaded, so Has is then false and Flag gives 0.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;
        private static bool Has(Stat s) => S?.Has(s) ?? false;
        private static float Flag(Stat s) => Has(s) ? 1f : 0f;

        // — the open-air cellar —

        private static void MarkFermenter(Fermenter f)
            => Built.Mark(f.m_nview, (OpenAir, Flag(Stat.OpenAirCellar)), (Double, Flag(Stat.DoubleBatch)));

        /// <summary>
        /// Piece_SetCreator calls this, and only for pieces whose creator is the local player.
        /// </summary>
        private static void MarkChest(Container c)
            => Built.Mark(c.m_nview, (Aged, Flag(Stat.AgedMead)));

        /// <summary>
        /// The content is stored as a prefab hash, and 0 means the fermenter is empty.
        /// </summary>
        private static bool Fermenting(Fermenter f) => f.GetContent() != 0;

        // An open-air cellar counts as covered wherever it stands.
        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.UpdateCover))]
        private static class Fermenter_Cover
        {
            private static void Postfix(Fermenter __instance)
            {
                // This runs after the game's own cover check and overwrites both of its results,
                // so the fermenter acts as roofed and unexposed.
                if (!Built.Has(__instance.m_nview, OpenAir)) return;
                __instance.m_exposed = false;
                __instance.m_hasRoof = true;
            }
        }

        // An open-air cellar never has its fermentation timer reset.
        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.ResetFermentationTimer))]
        private static class Fermenter_Reset
        {
            /// <summary>
            /// Returning false skips the original method, so the timer keeps running.
            /// </summary>
            private static bool Prefix(Fermenter __instance) => !Built.Has(__instance.m_nview, OpenAir);
        }

        // — the second batch: held in a ZDO, promoted when the first one is
        //   tapped (DelayedTap drives that, on the owner). —

        // Set while an AddItem call was turned into a queued batch.
        internal static bool JustQueued;

        /// <summary>
        /// Player_Consume's prefix sets this to the item to keep, and Inventory_RemoveOne uses it
        /// for a single removal.
        /// </summary>
        private static ItemDrop.ItemData keepItem;

        // Queues a second batch on the player's fermenter: the checks and the item removal
        // happen here, on the client that asked; the owner records the batch over an RPC.
        private static bool Queue(Fermenter f, Humanoid user, ItemDrop.ItemData item)
        {
            ZDO z = f.m_nview?.GetZDO();
            // Refuses unless the fermenter is marked Double, is already fermenting and has no
            // batch queued.
            if (z == null || !Built.Has(f.m_nview, Double) || !Fermenting(f) || z.GetInt(QueueKey) != 0) return false;
            if (item == null || item.m_dropPrefab == null || !f.IsItemAllowed(item)) return false;
            // The values are taken here because the owner never sees the item itself and gets them
            // only through the RPC.
            float power = Brewing.Power(item), keep = Brewing.Keep(item);
            // If the removal fails, nothing is sent and the original method runs.
            if (!user.GetInventory().RemoveOneItem(item)) return false;
            // Sends the stable hash of the drop prefab's name; the owner turns it back into a
            // prefab with GetPrefab.
            f.m_nview.InvokeRPC(RpcQueue, item.m_dropPrefab.name.GetStableHashCode(), power, keep);
            f.m_addedEffects.Create(f.transform.position, f.transform.rotation, null, 1f);
            user.Message(MessageHud.MessageType.Center, L.Id("ui.brew.queued", "Second batch queued"));
            return true;
        }

        /// <summary>
        /// Rounds up and clamps at zero, for example 125 seconds gives "2:05", 3725 gives "1:02:05"
        /// and 0.2 gives "0:01".
        /// </summary>
        private static string Clock(double seconds)
        {
            int s = Mathf.Max(0, Mathf.CeilToInt((float)seconds));
            return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
        }

        // — aged mead: a day in the chest makes a mead stronger —

        private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        /// <summary>
        /// When no EnvMan exists a day counts as 1800 seconds, and Now is 0 when ZNet is absent.
        /// </summary>
        private static double DayLength => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800.0;

        // Marks each mead in the chest the first time it is counted; once a day has passed
        // since then it grows stronger, once only. Returns whether anything changed.
        private static bool Age(Container c)
        {
            // Only the owner of a chest marked Aged changes its items, so a single client writes
            // the stamps.
            if (c == null || c.m_nview == null || !c.m_nview.IsOwner() || !Built.Has(c.m_nview, Aged)) return false;
            Inventory inv = c.GetInventory();
            if (inv == null) return false;
            bool v = false;
            double now = Now;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (Brewing.Kind(it) != BrewKind.Mead) continue;
                // The AgedKey marker makes aging happen once per mead.
                if (it.m_customData != null && it.m_customData.ContainsKey(AgedKey)) continue;
                if (it.m_customData == null) it.m_customData = new System.Collections.Generic.Dictionary<string, string>();
                // A missing or unreadable stamp is replaced by the current time, and the
                // round-trip invariant format lets it parse back to the same value later.
                if (!it.m_customData.TryGetValue(AgeKey, out string raw) || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double since))
                {
                    it.m_customData[AgeKey] = now.ToString("R", CultureInfo.InvariantCulture);
                    v = true;
                }
                else if (!(now - since < DayLength))
                {
                    // Power plus AgedPotency is written back under the pt.brew key, and the stamp
                    // is swapped for the aged marker.
                    Brewing.Write(it, "pt.brew", Brewing.Power(it) + AgedPotency);
                    it.m_customData.Remove(AgeKey);
                    it.m_customData[AgedKey] = "1";
                    v = true;
                }
            }
            // Container_Open saves the chest only when this is true.
            return v;
        }

        // -----------------------------------------------------------------------

        // The owner records a queued batch sent by Queue, along with the player who queued it.
        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Awake))]
        private static class Fermenter_Awake
        {
            /// <summary>
            /// Every instance registers the handler, but only the owner acts on it.
            /// </summary>
            private static void Postfix(Fermenter __instance)
            {
                Fermenter f = __instance;
                if (f.m_nview == null || !f.m_nview.IsValid()) return;
                Built.Listen(f.m_nview);
                f.m_nview.Register<int, float, float>(RpcQueue, (sender, hash, power, keep) =>
                {
                    ZDO z = f.m_nview.GetZDO();
                    if (!f.m_nview.IsOwner() || z == null) return;
                    // Refuses when a batch is already recorded, for instance one queued by another
                    // client first, or when the owner does not allow the item.
                    if (z.GetInt(QueueKey) != 0 || !f.IsItemAllowed(hash))
                    {
                        // The sender already removed the item, so a batch that is not recorded
                        // is dropped at the fermenter.
                        GameObject p = ZNetScene.instance?.GetPrefab(hash);
                        ItemDrop drop = p != null ? p.GetComponent<ItemDrop>() : null;
                        if (drop != null) f.drop(drop);
                        return;
                    }
                    // sender is the peer that invoked the RPC; it is matched to the owner of a
                    // player's ZDO to store that player's ID, and the key stays unset when no
                    // player matches.
                    z.Set(QueueKey, hash); z.Set(QueuePower, power); z.Set(QueueKeep, keep);
                    foreach (Player p in Player.GetAllPlayers())
                        if (p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetOwner() == sender)
                        { z.Set("pt.work.queued-brewer", p.GetPlayerID()); break; }
                });
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        private static class Container_Awake
        {
            private static void Postfix(Container __instance) => Built.Listen(__instance.m_nview);
        }

        // Pieces built by the local player are marked with the player's perks.
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        private static class Piece_SetCreator
        {
            private static void Postfix(Piece __instance, long uid)
            {
                Player local = Player.m_localPlayer;
                // The uid check limits marking to the client of the player who built the piece.
                if (local == null || uid != local.GetPlayerID()) return;
                Fermenter f = __instance.GetComponent<Fermenter>();
                if (f != null) MarkFermenter(f);
                Container c = __instance.GetComponent<Container>();
                if (c != null) MarkChest(c);
            }
        }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.AddItem))]
        private static class Fermenter_AddItem
        {
            private static bool Prefix(Fermenter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                // JustQueued is true only from here to the finalizer, so AddItem postfixes are the
                // only code that can see it set.
                JustQueued = false;
                // An empty fermenter, or a queue that fails its checks, lets the original AddItem
                // run.
                if (__instance.GetStatus() == Fermenter.Status.Empty || !Queue(__instance, user, item)) return true;
                // Setting __result to true reports the item as accepted while the original method
                // is skipped.
                JustQueued = true; __result = true; return false;
            }
            private static void Finalizer() => JustQueued = false;
        }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Interact))]
        private static class Fermenter_Interact
        {
            private static bool Prefix(Fermenter __instance, Humanoid user, bool hold, ref bool __result)
            {
                // Holding the key, a missing user or any status other than Fermenting leaves
                // Interact to the original method.
                if (hold || user == null || __instance.GetStatus() != Fermenter.Status.Fermenting) return true;
                // If the position fails the private-area check, the original Interact runs and
                // nothing is queued.
                if (!PrivateArea.CheckAccess(__instance.transform.position)) return true;
                ItemDrop.ItemData item = __instance.FindCookableItem(user.GetInventory());
                if (item == null || !Queue(__instance, user, item)) return true;
                __result = true; return false;
            }
        }

        // Drinking a mead you brewed yourself may keep the bottle: the item is chosen here
        // and its removal from the inventory is skipped below.
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static class Player_Consume
        {
            /// <summary>
            /// Only the local player's own crafted meads can be kept, and only while the TasteTest
            /// perk is held.
            /// </summary>
            private static void Prefix(Player __instance, ItemDrop.ItemData item)
            {
                keepItem = null;
                if (__instance != Player.m_localPlayer || item == null || !Has(Stat.TasteTest)) return;
                if (Brewing.Kind(item) != BrewKind.Mead || item.m_crafterID != __instance.GetPlayerID()) return;
                // With a chance of 0.25, about one drink in four keeps its bottle.
                if (UnityEngine.Random.value < TasteKeepChance) keepItem = item;
            }
            /// <summary>
            /// The finalizer clears the choice after ConsumeItem ends, so it cannot apply to a
            /// later removal.
            /// </summary>
            private static void Finalizer() => keepItem = null;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveOneItem), new[] { typeof(ItemDrop.ItemData) })]
        private static class Inventory_RemoveOne
        {
            // Matches the exact item instance and reports success, so ConsumeItem carries on as if
            // the bottle were used; clearing keepItem limits this to one removal.
            private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
            {
                if (keepItem == null || item != keepItem) return true;
                keepItem = null;
                __result = true;
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                    L.Id("ui.brew.taste-test", "Taste test: the bottle is still full"));
                return false;
            }
        }

        // Meads are counted whenever the chest's inventory changes.
        [HarmonyPatch(typeof(Container), nameof(Container.OnContainerChanged))]
        private static class Container_Changed
        {
            /// <summary>
            /// The return value is ignored here, and any save is left to the container's own change
            /// handling.
            /// </summary>
            private static void Prefix(Container __instance) => Age(__instance);
        }

        // And when the chest is opened: a granted opening saves whatever aged.
        [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
        private static class Container_Open
        {
            private static void Postfix(Container __instance, bool granted)
            {
                // Saves only when Age reported a change.
                if (granted && Age(__instance)) __instance.Save();
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static class Container_Hover
        {
            private static void Postfix(Container __instance, ref string __result)
            {
                Built.Sync(__instance.GetComponent<Piece>(), __instance.m_nview, (Aged, Flag(Stat.AgedMead)));
                if (Built.Has(__instance.m_nview, Aged))
                    __result += "\n<color=#C9CFD6>" + L.Id("ui.brew.aging-chest", "Meads kept here a day grow stronger") + "</color>";
            }
        }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.DelayedTap))]
        private static class Fermenter_Promote
        {
            /// <summary>
            /// Priority.Last makes this postfix run after the other DelayedTap postfixes, so it
            /// sees the fermenter as they leave it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Fermenter __instance)
            {
                Fermenter f = __instance;
                ZDO z = f.m_nview?.GetZDO();
                // Still busy: the next batch waits for the fermenter to be emptied.
                if (z == null || !f.m_nview.IsOwner() || f.GetContent() != 0) return;
                int queued = z.GetInt(QueueKey);
                if (queued == 0) return;
                // The queued hash becomes the content, and the start time is reset to now so
                // fermentation starts again.
                z.Set(ZDOVars.s_content, queued);
                // The queuing player becomes the brewer, and the power and keep values are copied
                // into both the brew and cr keys.
                z.Set("pt.work.brewer", z.GetLong("pt.work.queued-brewer"));
                z.Set("pt.work.queued-brewer", 0L);
                z.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
                z.Set("pt.brew.power", z.GetFloat(QueuePower));
                z.Set("pt.brew.keep", z.GetFloat(QueueKeep));
                z.Set("pt.cr.power", z.GetFloat(QueuePower));
                z.Set("pt.cr.keep", z.GetFloat(QueueKeep));
                // Clears the queue so one batch can be promoted only once.
                z.Set(QueueKey, 0); z.Set(QueuePower, 0f); z.Set(QueueKeep, 0f);
            }
        }

        // A queued batch is dropped along with the rest.
        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.DropAllItems))]
        private static class Fermenter_DropQueue
        {
            private static void Prefix(Fermenter __instance)
            {
                ZDO z = __instance.m_nview?.GetZDO();
                if (z == null) return;
                int hash = z.GetInt(QueueKey);
                if (hash == 0) return;
                // QueueKey is cleared before the item is dropped, so the batch cannot also be
                // promoted later.
                z.Set(QueueKey, 0);
                GameObject p = ZNetScene.instance?.GetPrefab(hash);
                ItemDrop drop = p != null ? p.GetComponent<ItemDrop>() : null;
                if (drop != null) __instance.drop(drop);
            }
        }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
        private static class Fermenter_Hover
        {
            private static void Postfix(Fermenter __instance, ref string __result)
            {
                Fermenter f = __instance;
                ZDO z = f.m_nview?.GetZDO();
                if (z == null) return;
                Built.Sync(f.GetComponent<Piece>(), f.m_nview,
                    (OpenAir, Flag(Stat.OpenAirCellar)), (Double, Flag(Stat.DoubleBatch)));
                if (Has(Stat.BrewmastersEye) && f.GetStatus() == Fermenter.Status.Fermenting)
                {
                    float brewSpeed = Credit.Bonus(f.m_nview, "ferment");
                    // For example, a duration of 2400 with a bonus of 0.5 gives 1600, and after
                    // 1000 elapsed seconds "10:00" is shown; a negative bonus counts as 0.
                    double left = f.m_fermentationDuration / (1f + Mathf.Max(0f, brewSpeed)) - f.GetFermentationTime();
                    if (left > 0) __result += "\n<color=#C9CFD6>" + string.Format(L.Id("ui.brew.time-left", "Ready in {0}"), Clock(left)) + "</color>";
                }
                // A queued batch shows its item name, or "?" when the prefab is unknown; otherwise
                // a marked, fermenting fermenter shows the Use prompt for queuing.
                int queued = z.GetInt(QueueKey);
                if (queued != 0)
                {
                    GameObject prefab = ZNetScene.instance?.GetPrefab(queued);
                    string name = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
                    __result += "\n<color=#C9CFD6>" + Localization.instance.Localize(string.Format(L.Id("ui.brew.queue", "Next batch: {0}"), name ?? "?")) + "</color>";
                }
                else if (Built.Has(f.m_nview, Double) && f.GetStatus() == Fermenter.Status.Fermenting)
                    __result += "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") + L.Id("ui.brew.add-second", "Queue a second batch");
            }
        }
    }
}
