/*
 * Runs an in-game coroutine test of hiding skill-gem aura effects from the appearance tab. It
 * saves the gem board, the "pt.gemlook" entry in the player's custom data and the gear module's
 * enabled flag. It then equips test boards, clicks the Rune Veil and Rain Underfoot switches, and
 * checks four things: the local setting, the bearer's ZDO flags, what the bearer and a simulated
 * other client draw, and that the auras still take effect. Next it unequips and re-equips Rune
 * Veil to see the hidden setting persist, then switches it back on. A finally block restores the
 * saved state before the summary line.
 */
using System.Collections; using System.Collections.Generic; using System.Linq; using UnityEngine; using UnityEngine.UI; using TMPro; namespace PassiveTree { public static partial class SelfTest {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct bxk { public Player p; }
  /// <summary>
  /// Each yield gives the game time to rebuild boards, rigs and UI before the next check. An early
  /// yield break still runs the finally block but skips the summary line at the end.
  /// </summary>
  static IEnumerator GemLooks1205Step(Player p) {
    // The saved raw board and bag0 are put back in the finally block. Removing "pt.gemlook" first
    // means the test starts with no look hidden.
    var ch=new bxk{p=p}; ErrStart(); acBad=0; Clear(ch.p); ch.p.SetGodMode(true); yield return ToArena(ch.p); NoMobs(((Component)ch.p).transform.position); yield return W(ArenaBumpsMax); var g0=Gear.Module.Enabled==null||Gear.Module.Enabled.Value; InventoryGui iv=InventoryGui.instance; string raw=PassiveTree.Gems.GemPlayer.Raw; ch.p.m_customData.TryGetValue("pt.gemlook",out var bag0); ch.p.m_customData.Remove("pt.gemlook"); Rows(new Mod(Stat.CapacityFlat,100f,false){Form=Form.Flat,Overs=new[]{Subject.SkillBoard}},new Mod(Stat.MaxEitrFlat,3000f,false));yield return W(0.5f);var kind=AuraLooks.Kind.RuneVeil;try {
      // g0 records whether the module was already on, so the finally block turns it off again only
      // if the test turned it on.
      if(Gear.Module.Enabled!=null&&!g0){ Gear.Module.Enabled.Value=true;yield return W(0.6f);}
      string[] gemBoards={"rune-aura","renewal-aura","effect-rain","storm-proc","curse-elements","activate-hit","wide"};
      ite(gemBoards,ref ch); yield return W(1.6f);
      // The ?. makes an id that the catalog can't find print an empty role instead of throwing.
      foreach(var g in gemBoards) Line("  board: "+g+" - "+PassiveTree.Gems.GemCatalog.Find(g)?.Role+" works "+(AfNode(g)!=null));
      iv.Show(null,1); yield return W(0.6f);
      var sh=Gear.Module.CurrentSheet;
      // This exit skips the summary line, so only the failure recorded here and the cleanup
      // remain.
      if(sh==null){Ac(false,"no equipment window");yield break;}
      sh.ShowAppearance(true);yield return W(0.4f); sh.SelectGemLooks(); yield return W(0.5f);
      // The map's keys are the listed board ids. A null value marks a skill listed without a
      // switch, and a missing key means the board is not listed.
      var bs=sh.GemLookRows;
      Ac(sh.GemLooksShown,"the appearance tab shows the «Skill gems» section");
      Ac(bs.ContainsKey("rune-aura")&&bs["rune-aura"]!=null&&bs.ContainsKey("renewal-aura")&&bs["renewal-aura"]!=null&&bs.ContainsKey("effect-rain")&&bs["effect-rain"]!=null,"auras listed with the «Visual effects» switch: "+string.Join(AgComma,bs.Where(kv2=>kv2.Value!=null).Select(kv2=>kv2.Key)));
      Ac(bs.ContainsKey("storm-proc")&&bs["storm-proc"]==null&&bs.ContainsKey("curse-elements")&&bs["curse-elements"]==null,"skills listed without options: "+string.Join(AgComma,bs.Where(kv2=>kv2.Value==null).Select(kv2=>kv2.Key)));
      Ac(!bs.ContainsKey("activate-hit")&&!bs.ContainsKey("wide"),"no triggers or supports in the list");
      GbQuietHud(); yield return Shot("gemlooks-1-list",0.6f);
      var gr=AuraLooks.Read(ch.p,kind);
      Ac(gr.Exists&&!gr.Plain&&gr.Decor>0,$"Rune Veil drawn whole before (decor {gr.Decor}, particles {gr.Particles})");
      // This count is taken before any click, so the later check proves that hiding the look drops
      // no held rows.
      int hNb=Gems.GemAuras.HeldCount;
      bs["rune-aura"].onClick.Invoke();yield return W(0.2f);
      // If the rain row has no switch, nothing is clicked and the IsHidden check below fails
      // instead of throwing.
      var oNb=bs["effect-rain"]; oNb?.onClick.Invoke();yield return W(1.8f);
      Ac(PassiveTree.Gems.GemLooks.IsHidden("rune-aura")&&PassiveTree.Gems.GemLooks.IsHidden("effect-rain"),"the switch hides Rune Veil and Rain Underfoot (the local setting)");
      Ac(AuraLooks.IsOn(ch.p,kind)&&AuraLooks.IsHidden(ch.p,kind),"the bearer's ZDO: the aura on, its look hidden (what other clients read)");
      var mr=AuraLooks.Read(ch.p,kind);Ac(mr.Exists&&mr.Plain&&mr.Decor==0&&mr.RimLit&&mr.Particles==0,$"for the bearer: only the line of the radius (plain {mr.Plain}, rim {mr.RimLit}, decor {mr.Decor}, particles {mr.Particles})");
      var hr=AuraLooks.Read(ch.p,AuraLooks.Kind.Hearth);Ac(hr.Exists&&!hr.Plain&&hr.Decor>0,$"Warm Hearth, not hidden, stays whole (decor {hr.Decor})");
      Ac(Gems.GemAuras.Has("rune-aura")&&Gems.GemAuras.HeldCount>=hNb&&Gems.GemAuras.HeldCount>0,$"Rune Veil still works: its rows held ({hNb} -> {Gems.GemAuras.HeldCount})");
      Ac(AirRain.Declared(ch.p)>0&&AirRain.Quiet(ch.p),$"Rain Underfoot still declares its rain ({AirRain.Declared(ch.p):0.0} m, it wets) and it is quiet (not drawn)");
      // A label beginning with "[  ]" is read as the off state.
      Ac(bs.TryGetValue("rune-aura",out var rb)&&rb!=null&&rb.GetComponentInChildren<TMP_Text>(true)?.text.StartsWith("[  ]")==true,"the switch reads off after the click");
      GbQuietHud(); yield return Shot("gemlooks-2-off",0.5f);
      // AsOther is reset right after these reads and again in the finally block, so later reads
      // are the bearer's own.
      AuraLooks.AsOther=true;yield return W(6.5f);
      var co=AuraLooks.Read(ch.p,kind); var ho=AuraLooks.Read(ch.p,AuraLooks.Kind.Hearth);
      Ac(!co.Exists,"another client draws no Rune Veil (no rig)");Ac(ho.Exists&&ho.Decor>0,$"another client still draws Warm Hearth whole (decor {ho.Decor})");
      AuraLooks.AsOther=false; yield return W(1f);
      Ac(AuraLooks.Read(ch.p,kind).Plain,"back as the bearer: the line again");
      iv.Hide(); yield return W(ArenaBumpsMax);
      // Equipping only renewal-aura takes Rune Veil off the board. The aura must then be off while
      // "pt.gemlook" still lists it.
      ite(new[]{"renewal-aura"},ref ch); yield return W(1.6f);
      Ac(!AuraLooks.IsOn(ch.p,kind)&&PassiveTree.Gems.GemLooks.IsHidden("rune-aura")&&ch.p.m_customData.TryGetValue("pt.gemlook",out var lj)&&lj.Contains("rune-aura"),"Rune Veil off the board: the setting stays in the character's data ("+(ch.p.m_customData.TryGetValue("pt.gemlook",out var lj2)?lj2:"-")+")");
      ite(gemBoards,ref ch); yield return W(1.6f);
      var r3=AuraLooks.Read(ch.p,kind);
      Ac(AuraLooks.IsHidden(ch.p,kind)&&r3.Exists&&r3.Plain&&r3.Decor==0,"Rune Veil back on the board: hidden again");
      // The sheet is fetched again because the window was closed and reopened.
      iv.Show(null,1); yield return W(0.5f); sh=Gear.Module.CurrentSheet; sh?.ShowAppearance(true); sh?.SelectGemLooks(); yield return W(0.5f);
      sh?.GemLookRows["rune-aura"]?.onClick.Invoke(); yield return W(1.8f);
      var r4=AuraLooks.Read(ch.p,kind);Ac(!PassiveTree.Gems.GemLooks.IsHidden("rune-aura")&&!AuraLooks.IsHidden(ch.p,kind)&&r4.Exists&&!r4.Plain&&r4.Decor>0,$"switched on again: the whole look is back (decor {r4.Decor})");
    } finally {
      // When raw was null, a fresh board is set instead of a parsed one. The custom-data entry is
      // put back, or removed if there was none before.
      AuraLooks.AsOther=false; if(InventoryGui.IsVisible())iv.Hide(); PassiveTree.Gems.GemPlayer.TestSet(raw!=null?PassiveTree.Gems.BoardState.Parse(raw):PassiveTree.Gems.BoardState.Fresh()); PassiveTree.Gems.GemPlayer.Invalidate(); PassiveTree.Gems.GemAuras.SchemeChanged(); if(bag0!=null)ch.p.m_customData["pt.gemlook"]=bag0;else ch.p.m_customData.Remove("pt.gemlook");
      if(Gear.Module.Enabled!=null&&!g0)Gear.Module.Enabled.Value=false; Rows(System.Array.Empty<Mod>());
    }
    // Prints the failure count, or OK when acBad is zero, and then whatever ErrStop returns.
    Clear(ch.p); Line("  gemlooks1205: "+(acBad!=0?acBad.ToString()+" FAIL(s)":"OK")+"; errors: "+ErrStop());
  }
}}
