/*
 * The console reports behind pt_chests and pt_doors: the chests and doors around the player, nearest
 * first, one line each.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    public static partial class Conveniences
    {
        /// <summary>The chests within the hand reach of crafting from nearby chests: name, distance and items held.</summary>
        public static string ChestReport(Vector3 at)
        {
            float reach = Plugin.ChestReachHand != null ? Plugin.ChestReachHand.Value : 10f;
            var near = new List<(float, Container)>();
            foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                float d = c != null ? Vector3.Distance(at, c.transform.position) : float.MaxValue;
                if (d <= reach) near.Add((d, c));
            }
            near.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            var sb = new StringBuilder($"chests within {reach:0.#} m: {near.Count}");
            foreach (var (d, c) in near)
            {
                Inventory inv = c.GetInventory();
                sb.Append($"\n  {Localization.instance.Localize(c.m_name)} at {d:0.0} m, {(inv != null ? inv.NrOfItems() : 0)} items");
            }
            return sb.ToString();
        }

        /// <summary>The doors within a few metres of <paramref name="p"/>: name, distance and whether each stands open.</summary>
        public static string DoorReport(Player p)
        {
            const float Reach = 6f;
            Vector3 at = p.transform.position;
            var near = new List<(float, Door)>();
            foreach (Door door in Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
            {
                float d = door != null ? Vector3.Distance(at, door.transform.position) : float.MaxValue;
                if (d <= Reach) near.Add((d, door));
            }
            near.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            var sb = new StringBuilder($"doors within {Reach:0} m: {near.Count}");
            foreach (var (d, door) in near)
            {
                ZDO zdo = door.m_nview != null && door.m_nview.IsValid() ? door.m_nview.GetZDO() : null;
                int state = zdo != null ? zdo.GetInt(ZDOVars.s_state, 0) : 0;
                sb.Append($"\n  {Localization.instance.Localize(door.m_name)} at {d:0.0} m, {(state != 0 ? "open" : "closed")}");
            }
            return sb.ToString();
        }
    }
}
