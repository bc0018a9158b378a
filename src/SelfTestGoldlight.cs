/*
 * A coroutine self-test spawns a gate next to the player, opens its map and fills it with twenty
 * made-up destinations, then works the destination dropdown through private fields read by
 * reflection. It checks that the list scrolls, that picking an entry closes the list and updates
 * the shown name without writing a link to the gate, that clicking outside closes the list, and
 * that an empty list disables the dropdown. The finally block closes the map and destroys the
 * gate.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree {
  public static partial class SelfTest {
    public static IEnumerator GoldlightGateMapTestRoutine(Player p) {
      ErrStart(); var bad = 0;
      var prefab = ZNetScene.instance.GetPrefab("PT_GoldlightGate");
      var map = UnityEngine.Object.Instantiate(prefab, p.transform.position + p.transform.right * 3f, Quaternion.identity);
      try {
      yield return W(.5f); GoldlightGateMap.Open(map.GetComponent<TeleportWorld>()); yield return W(1);
      var gates = new List<GoldlightGate.Gate>();
      // Odd ids get a Cyrillic tag and even ids a Latin one, each 100 m farther ahead, so entry 20
      // is both the farthest and named Northern harbour 20.
      for (uint i=1;i<=20;i++) gates.Add(new GoldlightGate.Gate{Id=new ZDOID(87654321,i),Tag=i%2==0?"Northern harbour "+i:"Лесная база "+i,Pos=p.transform.position+p.transform.forward*(i*100f),Rot=Quaternion.identity});
      GoldlightGateMap.Fill(gates,true); yield return W(.3f);
      var choose=(Button)AccessTools.Field(typeof(GoldlightGateMap),"choose").GetValue(null);
      Check(choose!=null&&choose.interactable,"t1725 selected portal name is a selectable dropdown");choose.onClick.Invoke();yield return W(.3f);
      // The choices object is null whenever the list is closed, so reading it again later shows
      // whether the list closed.
      var choices=(GameObject)AccessTools.Field(typeof(GoldlightGateMap),"choices").GetValue(null);var scroll=choices.GetComponentInChildren<ScrollRect>();
      Check(scroll!=null&&scroll.content.childCount==20&&scroll.content.rect.height>scroll.viewport.rect.height,"t1725 all twenty destinations are available in a scrollable list");yield return Shot("t1725-list",.3f);
      // Child 19 is the twentieth entry, the one whose name is checked next.
      scroll.content.GetChild(19).GetComponent<Button>().onClick.Invoke();yield return W(.6f);
      Check(AccessTools.Field(typeof(GoldlightGateMap),"choices").GetValue(null)==null,"t1725 selecting closes the list");
      Check(choose.GetComponentInChildren<TMPro.TextMeshProUGUI>().text.Contains("Northern harbour 20"),"t1725 selecting distant destination updates the selected name");
      Check(!GoldlightGate.LinkOf(map.GetComponent<ZNetView>().GetZDO()).Valid,"t1725 choosing a destination does not inscribe a link");
      choose.onClick.Invoke();yield return W(.2f);choices=(GameObject)AccessTools.Field(typeof(GoldlightGateMap),"choices").GetValue(null);
      // Clicking the Button on the list's root object stands in for a click outside the entries.
      choices.GetComponent<Button>().onClick.Invoke();yield return W(.2f);
      Check(AccessTools.Field(typeof(GoldlightGateMap),"choices").GetValue(null)==null,"t1725 outside click closes the list");
      GoldlightGateMap.Fill(new List<GoldlightGate.Gate>(),true);Check(!choose.interactable,"t1725 empty destination list disables dropdown");
      } finally {
        // Close is private and is called by reflection so the map closes even when a check failed.
        AccessTools.Method(typeof(GoldlightGateMap),"Close",null,null).Invoke(null,null);
        if (map!=null) ZNetScene.instance.Destroy(map);
      }
      Line("  adminportal1024: "+(bad==0?"OK":bad+" problem(s)")); Line("  errors: "+ErrStop());
      void Check(bool ok, string what) { if (!ok) { bad++; Line("  FAIL " + what); } }
    }
  }
}
