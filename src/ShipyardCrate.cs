/*
 * Carries a ship's third-party shipyard extension state from the ship's ZDO into a crate item's
 * custom data and back. Pack finds the manager component by its type name, walks the manager's
 * extension enum by reflection, reads each entry's ZDO field and writes a versioned ZPackage as
 * base64 under Key. Unpack runs only on the ship's owner: it validates the record, writes the
 * values into the ZDO, then asks the manager to apply its saved state. Pack also copies an
 * "unrestored" marker string from the ship to the crate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Форма корабля не живёт у нас: сторонняя верфь держит обвязку, кресла, входы
    // и отделку в ZDO. Переносим только этот state, а после передачи позволяем
    // менеджеру верфи применить свои сохранённые компоненты.
    internal static class ShipyardCrate
    {
        /// <summary>
        /// Crate custom-data key that holds the base64 record; Unpack returns early when it is
        /// absent.
        /// </summary>
        const string Key = "pt.ship.shipyard";

        /// <summary>
        /// Matched by full type name because the type is not referenced at compile time; returns
        /// the first match, or null when the mod is absent.
        /// </summary>
        static Component Manager(Ship ship)
        {
            if (ship == null) return null;
            foreach (var component in ship.GetComponents<Component>())
                if (component != null && component.GetType().FullName == "BalrondShipyard.ShipExtensionManager")
                    return component;
            return null;
        }

        /// <summary>
        /// A null result makes both Pack and Unpack stop without writing anything.
        /// </summary>
        static Type Kind(Component manager)
            => manager.GetType().Assembly.GetType("BalrondShipyard.ShipExtension+ShipExtensionType");

        /// <summary>
        /// Uses the manager's own key getter when it exists and otherwise a stable hash of the enum
        /// name; Pack and Unpack both call this, so they read and write the same ZDO fields.
        /// </summary>
        static int Hash(Component manager, object kind)
        {
            var keys = manager.GetType().Assembly.GetType("BalrondShipyard.ShipExtensionStateKeys");
            var get = keys != null ? AccessTools.Method(keys, "Get") : null;
            return get != null ? (int)get.Invoke(null, new[] { kind }) : kind.ToString().GetStableHashCode();
        }

        /// <summary>
        /// Decor entries are stored as ints with -1 as the default; every other entry is a bool
        /// encoded as 1 or 0.
        /// </summary>
        static bool IsDecor(string name) => name == "PaintOne" || name == "Head";

        internal static void Pack(Ship ship, ItemDrop.ItemData crate)
        {
            // Copied before the manager check, so the marker travels even when the ship has no
            // shipyard manager.
            var owner = ship?.m_nview?.GetZDO()?.GetString("pt.ship.shipyard.unrestored", "");
            if (!string.IsNullOrEmpty(owner)) crate.m_customData["pt.ship.shipyard.unrestored"] = owner;

            var manager = Manager(ship);
            if (manager == null) return;
            var kind = Kind(manager);
            var zdo = ship.m_nview?.GetZDO();
            if (kind == null || zdo == null) return;

            var values = Enum.GetValues(kind);
            var value = new ZPackage();
            // Layout: schema 3, entry count, then name, decor flag and int value for each entry,
            // then the ship name.
            value.Write(3);
            value.Write(values.Length);
            foreach (var item in values)
            {
                var name = item.ToString();
                var hash = Hash(manager, item);
                value.Write(name); value.Write(IsDecor(name));
                value.Write(IsDecor(name) ? zdo.GetInt(hash, -1) : zdo.GetBool(hash, false) ? 1 : 0);
            }
            value.Write(zdo.GetString("ShipName", ""));
            crate.m_customData[Key] = value.GetBase64();
        }

        internal static void Unpack(Ship ship, ItemDrop.ItemData crate)
        {
            var manager = Manager(ship);
            if (manager == null || !crate.m_customData.TryGetValue(Key, out var text)) return;
            var kind = Kind(manager);
            var view = ship.m_nview;
            if (kind == null || view == null || !view.IsValid() || !view.IsOwner()) return;
            var value = new ZPackage(text);
            var schema = value.ReadInt();
            // Schemas 1 to 3 are accepted; the exception goes to the caller.
            if (schema < 1 || schema > 3) throw new InvalidDataException("Unknown ship upgrade record");
            // The cap of 128 bounds the loop when the data is corrupt.
            int count = value.ReadInt(); if (count < 0 || count > 128) throw new InvalidDataException("Invalid ship upgrade count");
            var values = new List<(int hash, bool decor, int value)>();
            for (int index = 0; index < count; index++)
            {
                var name = value.ReadString(); bool decor = value.ReadBool(); int stored = value.ReadInt();
                // Names missing from the current enum are skipped after all three fields are read,
                // so the stream stays aligned.
                if (!Enum.IsDefined(kind, name)) continue;
                var isDecor = IsDecor(name);
                if (schema == 3 && decor != isDecor) throw new InvalidDataException("Invalid ship upgrade type");
                // Schema 3 and decor entries keep the stored int. Older non-decor entries take the
                // written flag instead: flag true with stored 0 gives 1.
                values.Add((Hash(manager, Enum.Parse(kind, name)), isDecor, schema == 3 || isDecor ? stored : decor ? 1 : 0));
            }
            // Only schema 2 and later carry a ship name.
            string shipName = schema >= 2 ? value.ReadString() : null;
            // The writes start only after the whole record has parsed, so a throw leaves the ZDO
            // untouched.
            foreach (var item in values)
            {
                if (item.decor) view.GetZDO().Set(item.hash, item.value, false); else view.GetZDO().Set(item.hash, item.value != 0);
            }
            if (shipName != null) view.GetZDO().Set("ShipName", shipName);
            // Invoked only if the method exists, so the manager rebuilds the ship from the fields
            // written above.
            AccessTools.Method(manager.GetType(), "ApplySavedState")?.Invoke(manager, null);
        }
    }
}
