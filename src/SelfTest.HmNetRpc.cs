/*
 * Scripted test steps for hall maps. They follow one pattern: ErrStart and a reset of acBad open a
 * step, each Ac check that fails adds to acBad, and a finally block prints the step's summary with
 * ErrStop. The steps spawn scenery and take screenshots, drive the local player through fights,
 * and check where a character lands after a login. For two-player tests, routed RPCs carry
 * commands and replies between peers, and the results are kept in shared static fields (hmNetPeer,
 * hmNetQueue, hmNetReplies) that later calls read. HmItemsIn reads the item count back out of the
 * text that the chest step reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
  public static partial class SelfTest
  {

    /// <summary>
    /// Prints the seconds since hmShowT0 to one decimal, followed by the phase text.
    /// </summary>
    private static void ShowMark(string phase)
    {
      Line(string.Format("[hmapshow] t={0:0.0} {1}", Time.realtimeSinceStartup - hmShowT0, phase));
    }

    /// <summary>
    /// Registration happens once per ZRoutedRpc instance; a new instance registers again. Hello
    /// records the other peer, ignoring messages sent by itself. Commands are queued together with
    /// their sender and id, and replies are stored by id for HmNetCmd to find.
    /// </summary>
    private static void HmNetRegister()
    {
      if (ZRoutedRpc.instance == null || hmNetRegistered == ZRoutedRpc.instance)
      {
        return;
      }
      var r = ZRoutedRpc.instance;
      hmNetRegistered = r;
      r.Register<ZPackage>("PT_QAHMHello", delegate (long sender, ZPackage k)
      {
        if (sender == ZNet.GetUID())
        {
          return;
        }
        hmNetName = k.ReadString();
        hmNetAt = k.ReadVector3();
        hmNetPid = k.ReadLong();
        hmNetPeer = sender;
        hmNetHeard = Time.time;
      });
      r.Register<ZPackage>("PT_QAHMCmd", delegate (long sender, ZPackage k)
      {
        var id = k.ReadInt();
        var cmd = k.ReadString();
        hmNetQueue.Enqueue((sender, id, cmd));
      });
      r.Register<ZPackage>("PT_QAHMReply", delegate (long sender, ZPackage k)
      {
        var id = k.ReadInt();
        hmNetReplies[id] = k.ReadString();
      });
    }

    private static string[] HmNetParts(string state)
    {
      // Keeps only the text after the last " | ", removes "bye ", and splits on '|'. For example,
      // "x | 5|r1|2" gives ["5","r1","2"].
      var cut = state.LastIndexOf(" | ", StringComparison.Ordinal);
      return ((cut >= 0) ? state.Substring(cut + 3) : state).Replace("bye ", "").Split('|');
    }

    private static IEnumerator HmNetOpen(HallMapRun run, int cell, int idx, Action<string> done)
    {
      var me = Player.m_localPlayer;
      // Finds the chest prop built for this cell and index. Without one, the step reports this and
      // ends.
      var prop = HmProps(run, HmKind.Chest).FirstOrDefault(x => x.Cell == cell && x.Idx == idx);
      if (prop == null)
      {
        done(string.Format("no chest {0}/{1} built here", cell, idx));
        yield break;
      }
      // Instance ids of the drops that already exist are recorded, so only drops that appear after
      // the chest opens are counted.
      var before = new HashSet<int>(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.GetInstanceID()));
      HallMapUI.Heard.Clear();
      // "me" if this peer owns the run's view, otherwise the owner id, or "-" when there is no
      // valid view.
      var owner = (run.nview != null && run.nview.IsValid()) ? (run.nview.IsOwner() ? "me" : run.Z.GetOwner().ToString(CultureInfo.InvariantCulture)) : "-";
      var used = HallMapUse.Interact(prop, me);
      // Waits up to 8 s for the run to mark the chest taken, then 3 s more for the loot to spawn.
      yield return Until(() => run.Taken(cell, HallMapRun.Src.Chest, idx), 8f);
      yield return W(3f);
      // Counts new drops within 8 m of the chest. The report contains "items N", which HmItemsIn
      // parses back.
      var fresh = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d != null && !before.Contains(d.GetInstanceID()) && Vector3.Distance(d.transform.position, prop.transform.position) < 8f).ToList();
      var near = string.Join(" ", fresh.Select(d => (d.transform.position - prop.transform.position).ToString("0.0")));
      done(string.Format("used {0}, taken {1}, items {2}: {3}; at {4}; record owner {5} (me {6}); heard [{7}]", used, run.Taken(cell, HallMapRun.Src.Chest, idx), fresh.Count, string.Join(", ", fresh.Select(d => Utils.GetPrefabName(d.gameObject) + " x" + d.m_itemData.m_stack)), near, owner, ZDOMan.GetSessionID(), string.Join(", ", HallMapUI.Heard)));
    }

    private static int HmItemsIn(string answer)
    {
      // Returns -1 when no "items N" is found. For example, "used True, taken True, items 3: ..."
      // gives 3.
      var m = System.Text.RegularExpressions.Regex.Match(answer ?? "", "items (\\d+)");
      return (!m.Success) ? (-1) : int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
    }
  }
}
