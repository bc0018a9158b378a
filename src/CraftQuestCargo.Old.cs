/*
 * Pays crafting quest work for carrying materials in ways that other crafting events don't see.
 * Harmony hooks keep two static flags: dropper holds the player inside Humanoid.DropItem, and
 * portal is true inside TeleportWorld.Teleport, each cleared by a finalizer. When the local player
 * drops an item that fits an active wind- or sea-sacrifice task, the drop's ZDO is tagged with the
 * owner, task keys and serials, origin and amount. Tick later scans those drops and credits them
 * once they sink or fall far enough. Portal crossings carrying personal ore, deaths with full ore
 * stacks, and Carry's brew distance pay directly through CraftWorkCredit.Give.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
    public static class CraftQuestCargo {
        /// <summary>
        /// Set only while a player's Humanoid.DropItem runs, so Thrown can tell whether the local
        /// player caused the drop.
        /// </summary>
        private static Player dropper;
        /// <summary>
        /// True only during TeleportWorld.Teleport, which lets Crossed tell portal trips from other
        /// teleports.
        /// </summary>
        private static bool portal;

        private static Player Me { get { return Player.m_localPlayer; } }

        /// <summary>
        /// Returns null when the drop is gone or its network view is missing or invalid; the object
        /// cast skips Unity's overloaded equality for the first check.
        /// </summary>
        private static ZDO Z(ItemDrop d) {
            if ((object)d == null || (UnityEngine.Object)d.m_nview == (UnityEngine.Object)null || !d.m_nview.IsValid()) return null;
            return d.m_nview.GetZDO();
        }

        private static bool Ore(string n) {
            return new[] { "CopperOre", "TinOre", "SilverOre", "IronScrap", "FlametalOre", "FlametalOreNew" }.Contains(n);
        }

        private static bool Ingot(string n) {
            return new[] { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "FlametalNew" }.Contains(n);
        }

        // Cargo this player dropped for a sacrifice task pays once it has
        // sunk into the sea or fallen far enough from where it was dropped.
        public static void Tick(Player p) {
            // Acts only on the local player's own tick, and only when Balanced is true.
            if ((UnityEngine.Object)p != (UnityEngine.Object)Me || Progress.Current?.Craft.Balanced != true) return;
            // Iterates over a copy, because a sea-sacrifice drop can be destroyed inside the loop.
            foreach (ItemDrop drop in ItemDrop.s_instances.ToArray()) {
                ZDO z = Z(drop);
                if (z == null || z.GetLong("pt.work.cargo.owner", 0L) != p.GetPlayerID()) continue;
                Vector3 here = drop.transform.position;
                // Falls back to the current position, so a drop with no recorded origin can never
                // count as fallen.
                Vector3 origin = z.GetVec3("pt.work.cargo.origin", here);
                // Sunk means over ocean and more than one unit below the water level; fell means
                // at least 20 units below the drop point.
                bool sunk = WorldGenerator.instance.GetBiome(here.x, here.z, 0.02f, false) == Heightmap.Biome.Ocean && here.y < ZoneSystem.instance.m_waterLevel - 1f;
                bool fell = origin.y - here.y >= 20f;
                if (!sunk && !fell) continue;
                List<CraftWork> works = new List<CraftWork>();
                // Each entry is an escaped task key and a serial joined by '|', and entries are
                // joined by ';'; malformed entries are skipped.
                foreach (string entry in z.GetString("pt.work.cargo.tasks", "").Split(';')) {
                    string[] parts = entry.Split('|');
                    long serial;
                    if (parts.Length != 2 || !long.TryParse(parts[1], out serial)) continue;
                    string key = Uri.UnescapeDataString(parts[0]);
                    CraftQuestJournal.Active a;
                    CraftTaskSpec s;
                    // The task must still be active and unfinished and carry the same serial, so a
                    // reissued task isn't paid by cargo tagged for its predecessor.
                    if (!Progress.Current.Craft.Quests.Tasks.TryGetValue(key, out a) || a.Serial != serial || a.Finished || !CraftTaskCatalog.All.TryGetValue(a.Task, out s)) continue;
                    // Sea sacrifices need the drop to have sunk; every other action needs the
                    // fall.
                    if (s.Action == "sea-sacrifice" ? !sunk : !fell) continue;
                    // Pays at most the stack recorded at drop time, and less if the stack has
                    // shrunk since.
                    int amount = Math.Min(drop.m_itemData.m_stack, z.GetInt("pt.work.cargo.amount", 0));
                    CraftWork w = CraftWorkCredit.Context(p, s.Profession, s.Action, drop.m_itemData.m_dropPrefab.name, amount, drop);
                    w.Facts.Add("quest-serial:" + a.Serial.ToString());
                    // The token ties the credit to this object and this task key.
                    w.Token = "sacrifice:" + w.Object + ":" + key;
                    // The item's recipe ingredients are attached as material facts.
                    Recipe recipe = ObjectDB.instance.GetRecipe(drop.m_itemData);
                    if ((UnityEngine.Object)recipe != (UnityEngine.Object)null) {
                        foreach (Piece.Requirement req in recipe.m_resources ?? Array.Empty<Piece.Requirement>())
                            if (req != null && (UnityEngine.Object)req.m_resItem != (UnityEngine.Object)null) w.Facts.Add("material:" + req.m_resItem.name);
                    }
                    works.Add(w);
                }
                if (works.Count == 0) continue;
                drop.m_nview.ClaimOwnership();
                // Without ownership the drop stays tagged and is retried on a later tick.
                if (!drop.m_nview.IsOwner()) continue;
                // Clearing the owner stops this drop from paying again, and the wind-used mark,
                // saved into the item data, stops Thrown from tagging it anew.
                z.Set("pt.work.cargo.owner", 0L);
                drop.m_itemData.m_customData["pt.work.wind-used"] = "1";
                drop.Save();
                foreach (CraftWork w in works) CraftWorkCredit.Give(p, w);
                // Only drops that paid a sea sacrifice are removed.
                if (works.Any(e => e.Action == "sea-sacrifice")) ZNetScene.instance.Destroy(drop.gameObject);
            }
        }

        // Carrying brews pays per distance only while three of the
        // player's own brew batches stay in the inventory.
        public static void Carry(int meters) {
            CraftQuestJournal.Active a;
            CraftTaskSpec s;
            string id;
            // Runs only while the brewer carry-brews task is current; meters is the amount
            // credited.
            if (!CraftQuestEvents.Current("brewer", "carry-brews", out a, out s, out id)) return;
            // Distinct batch ids in the inventory that begin with this player's id.
            string[] batches = Me.GetInventory().GetAllItems()
                .Select(item => CraftWorkProvenance.BrewBatch(item))
                .Where(o => o.StartsWith("brew:" + Me.GetPlayerID().ToString() + ":"))
                .Distinct().ToArray();
            // Fewer than three batches resets the task's progress.
            if (batches.Length < 3) { Progress.Current.Craft.Quests.ResetProgress(id); return; }
            // The first qualifying call records the first three batches; afterwards, losing any
            // recorded batch resets progress, so swapping brews mid-carry doesn't keep the count.
            if (!a.Objects.Any()) foreach (string batch in batches.Take(3)) a.Objects.Add(batch);
            if (a.Objects.Any(o => !batches.Contains(o))) { Progress.Current.Craft.Quests.ResetProgress(id); return; }
            CraftWorkCredit.Give(Me, new CraftWork("brewer", "carry-brews", "", meters));
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        private static class Drop {
            private static void Prefix(Humanoid __instance) => dropper = __instance as Player;
            /// <summary>
            /// The finalizer clears the flag even if DropItem throws.
            /// </summary>
            private static void Finalizer() => dropper = null;
        }

        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        private static class Thrown {
            private static void Postfix(ItemDrop.ItemData item, ItemDrop __result) {
                // Tags only drops made by the local player that have a valid ZDO, and only while
                // Balanced is true.
                if ((UnityEngine.Object)dropper != (UnityEngine.Object)Me || (UnityEngine.Object)Me == (UnityEngine.Object)null || (UnityEngine.Object)__result == (UnityEngine.Object)null || Z(__result) == null || Progress.Current?.Craft.Balanced != true) return;
                List<string> tasks = new List<string>();
                foreach (KeyValuePair<string, CraftQuestJournal.Active> pair in Progress.Current.Craft.Quests.Tasks) {
                    CraftTaskSpec s;
                    if (pair.Value.Finished || !CraftTaskCatalog.All.TryGetValue(pair.Value.Task, out s)) continue;
                    CraftQuestComposer.Template template = CraftQuestComposer.TemplateOf(s);
                    // Only wind- and sea-sacrifice tasks that have a template are considered.
                    if (template == null || (s.Action != "wind-sacrifice" && s.Action != "sea-sacrifice")) continue;
                    // The item must fit the task's template and must not have paid a sacrifice
                    // before.
                    if (!CraftQuestComposer.AcceptsItem(template, s, item) || item.m_customData.ContainsKey("pt.work.wind-used")) continue;
                    // Wind sacrifices must be dropped while the player is in the Mountain biome.
                    if (s.Action == "wind-sacrifice" && Me.GetCurrentBiome() != Heightmap.Biome.Mountain) continue;
                    // Escaping the key keeps ';' and '|' free for the separators that Tick splits
                    // on.
                    tasks.Add(Uri.EscapeDataString(pair.Key) + "|" + pair.Value.Serial.ToString());
                }
                if (tasks.Count == 0) return;
                ZDO z = Z(__result);
                z.Set("pt.work.cargo.owner", Me.GetPlayerID());
                z.Set("pt.work.cargo.tasks", string.Join(";", tasks));
                z.Set("pt.work.cargo.origin", __result.transform.position);
                // Tick measures the fall from this origin and caps the payout at this stack size.
                z.Set("pt.work.cargo.amount", __result.m_itemData.m_stack);
            }
        }

        /// <summary>
        /// The finalizer resets the flag even when Teleport throws.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), "Teleport")] private static class Portal { private static void Prefix() => portal = true; private static void Finalizer() => portal = false; }

        [HarmonyPatch(typeof(Player), "TeleportTo")]
        private static class Crossed { private static void Postfix(Player __instance, bool __result) {
            CraftTaskSpec s;
            CraftQuestJournal.Active a;
            // Only successful portal teleports of the local player count.
            if (!portal || !__result || (UnityEngine.Object)__instance != (UnityEngine.Object)Me || Progress.Current?.Craft.Balanced != true) return;
            ItemDrop.ItemData[] ores = Me.GetInventory().GetAllItems().Where(i => (UnityEngine.Object)i.m_dropPrefab != (UnityEngine.Object)null && Ore(i.m_dropPrefab.name)).ToArray();
            // Carrying any ore through a portal sets the known flag whether or not a task is
            // active.
            if (ores.Length != 0) Progress.Current.Craft.Work.Set("portal-metals-known", 1.0);
            if (!CraftQuestEvents.Current("miner", "portal-cargo", out a, out s)) return;
            string serial = a.Serial.ToString();
            string subject = s.Subject;
            // Selects personal ore of the task's subject that isn't yet marked with this task's
            // serial.
            ItemDrop.ItemData[] carried = ores.Where(i => {
                string mark;
                return CraftWorkProvenance.Personal(i, Me.GetPlayerID()) && CraftWorkRuntime.Normalize(i.m_dropPrefab.name) == subject && (!i.m_customData.TryGetValue("pt.work.portal", out mark) || mark != serial);
            }).ToArray();
            int count = carried.Sum(i => i.m_stack);
            // Marking items with the serial stops them paying again on later crossings for this
            // task, while a new task serial makes them eligible again.
            foreach (ItemDrop.ItemData i in carried) i.m_customData["pt.work.portal"] = serial;
            if (count > 0) {
                CraftWork work = new CraftWork("miner", "portal-cargo", subject, count);
                work.Facts.Add("personal");
                CraftWorkCredit.Give(Me, work);
            }
        } }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Died { private static void Prefix(Player __instance) {
            CraftTaskSpec s;
            CraftQuestJournal.Active a;
            // As a prefix this runs before Player.OnDeath's own code, and only for the local
            // player while the miner death-cargo task is current.
            if ((UnityEngine.Object)__instance != (UnityEngine.Object)Me || !CraftQuestEvents.Current("miner", "death-cargo", out a, out s)) return;
            string subject = s.Subject;
            // Counts stacks, not items: each stack must be personal ore of the subject at its full
            // max stack size.
            int full = Me.GetInventory().GetAllItems().Count(i => (UnityEngine.Object)i.m_dropPrefab != (UnityEngine.Object)null && Ore(i.m_dropPrefab.name) && CraftWorkRuntime.Normalize(i.m_dropPrefab.name) == subject && i.m_stack == i.m_shared.m_maxStackSize && CraftWorkProvenance.Personal(i, Me.GetPlayerID()));
            // Three or more full stacks pay a fixed 3, however many there are.
            if (full >= 3) {
                CraftWork work = new CraftWork("miner", "death-cargo", subject, 3);
                work.Facts.Add("personal");
                CraftWorkCredit.Give(Me, work);
            }
        } }
    }
}
