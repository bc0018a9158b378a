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
using UnityEngine.Rendering.PostProcessing;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    /// <summary>
    /// Every object the step spawns goes into made, so the finally block can remove it when the
    /// iterator finishes or is disposed, even after an early exit.
    /// </summary>
    private static IEnumerator HmTexStep(Player p)
    {
      ErrStart();
      acBad = 0;
      Clear(p);
      p.SetGodMode(true);
      yield return ToArena(p);
      var made = new List<GameObject>();
      try
      {
        // Logs the texture and LOD quality settings in force, so the screenshots and material
        // dumps can be read against them.
        Line(string.Format("  quality: texture mip limit {0}, aniso {1}, streaming {2}, level {3} {4}, lod bias {5}, max lod {6}", QualitySettings.globalTextureMipmapLimit, QualitySettings.anisotropicFiltering, QualitySettings.streamingMipmapsActive, QualitySettings.GetQualityLevel(), QualitySettings.names[QualitySettings.GetQualityLevel()], QualitySettings.lodBias, QualitySettings.maximumLODLevel));
        var k = 0;
        string[] names =
        {
          "Ashlands_Ruins_Wall_4x6",
          "Ashlands_Pillar4",
          "Ashlands_Ruins_Floor_3x3"
        };
        foreach (var name in names)
        {
          var pref = ZNetScene.instance.GetPrefab(name);
          if (pref == null)
          {
            Line("  no prefab " + name);
            continue;
          }
          // k counts only prefabs that were found, so real copies sit 8, 14 and 20 m ahead of the
          // player, each with our copy 6 m to its right.
          var at = p.transform.position + (Vector3)(p.transform.forward * (8f + (float)k * 6f)) + Vector3.up * 0.2f;
          k++;
          var real = UnityEngine.Object.Instantiate(pref, at, Quaternion.identity);
          made.Add(real);
          var copy = Decor.Local(name, null, at + (Vector3)(p.transform.right * 6f), Quaternion.identity, Vector3.one);
          made.Add(copy);
          // Gives both objects 2.5 s to settle before their materials are compared.
          yield return W(2.5f);
          Line("  " + name + " REAL:" + HmMatInfo(real));
          Line("  " + name + " OUR COPY:" + HmMatInfo(copy));
        }
        // Lists the shader keywords of the wall prefab's first MeshRenderer, which the variant
        // loop below searches by name.
        var piece = ZNetScene.instance.GetPrefab("Ashlands_Ruins_Wall_4x6");
        var pr = (piece != null) ? piece.GetComponentInChildren<MeshRenderer>() : null;
        if (pr != null)
        {
          var sh = pr.sharedMaterial.shader;
          Line("  Custom/Piece keywords: " + string.Join(", ", sh.keywordSpace.keywordNames));
        }
        // GameCamera is switched off so HmShot can place Camera.main itself, and the HUD is hidden
        // for clean shots. Both are restored at the end of the try block.
        var cam = Camera.main;
        var gc = GameCamera.instance;
        if (gc != null)
        {
          gc.enabled = false;
        }
        var hud0 = Hud.instance != null && Hud.instance.m_userHidden;
        if (Hud.instance != null)
        {
          Hud.instance.m_userHidden = true;
        }
        // The wall variants sit 40 m above the player, 30 m apart along x. A scale of -1 keeps the
        // wall's materials as built, and a positive value turns on triplanar mapping at that
        // scale.
        var basePos = p.transform.position + Vector3.up * 40f;
        (string, float)[] variants =
        {
          ("as-scaled", -1f),
          ("tri-0.25", 0.25f),
          ("tri-0.5", 0.5f),
          ("tri-1", 1f)
        };
        for (var v = 0; v < variants.Length; v++)
        {
          var where = basePos + Vector3.right * ((float)v * 30f);
          var wall = Decor.Local("Ashlands_Ruins_Wall_4x6", null, where, Quaternion.identity, new Vector3(4f, 4f, 1f));
          made.Add(wall);
          if (variants[v].Item2 > 0f)
          {
            foreach (var r in wall.GetComponentsInChildren<Renderer>(true))
            {
              // Edits go into the array that materials returns and are then assigned back, so each
              // renderer receives the changed set.
              var ms = r.materials;
              foreach (var m in ms)
              {
                if (m.HasProperty("_TriplanarMap"))
                {
                  m.SetFloat("_TriplanarMap", 1f);
                  m.SetFloat("_TriplanarScale", variants[v].Item2);
                  foreach (var an in m.shader.keywordSpace.keywordNames)
                  {
                    // Enables every keyword whose name contains TRIPLANAR but not LOCAL, with both
                    // matched case-insensitively.
                    if (an.IndexOf("TRIPLANAR", StringComparison.OrdinalIgnoreCase) >= 0 && an.IndexOf("LOCAL", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                      m.EnableKeyword(an);
                    }
                  }
                }
              }

              r.materials = ms;
            }
          }

          // Each scene gets its own point light 6 m up and 6 m toward -z. The camera then shoots
          // from 9 m toward -z at the same height.
          var lgo = new GameObject("light");
          lgo.transform.position = where + new Vector3(0f, 6f, -6f);
          var lg = lgo.AddComponent<Light>();
          lg.type = LightType.Point;
          lg.range = 30f;
          lg.intensity = 1.5f;
          made.Add(lgo);
          yield return HmShot(cam, where + new Vector3(0f, 6f, -9f), where + new Vector3(0f, 6f, 0f), Path.Combine(HmLookDir, "tex", "wall-" + variants[v].Item1 + ".jpg"));
        }

        // Two half-scale beeches sit 60 m further along z. For b == 1, dividing LODGroup.size by
        // 0.5 doubles it (size 10 becomes 20), which offsets the halved scale when LOD levels are
        // chosen.
        for (var b = 0; b < 2; b++)
        {
          var where = (basePos + new Vector3(0f, 0f, 60f) + Vector3.right * ((float)b * 30f));
          var log = Decor.Local("Beech1", null, where, Quaternion.identity, Vector3.one * 0.5f);
          made.Add(log);
          if (b == 1)
          {
            foreach (var l in log.GetComponentsInChildren<LODGroup>(true))
            {
              l.size /= 0.5f;
            }
          }

          var lgo = new GameObject("light");
          lgo.transform.position = where + new Vector3(0f, 8f, -6f);
          var lg = lgo.AddComponent<Light>();
          lg.type = LightType.Point;
          lg.range = 30f;
          lg.intensity = 1.5f;
          made.Add(lgo);
          // The union of all renderer bounds is used to frame the tree. Aggregate has no seed
          // here, so a log with no renderers would throw.
          var bnd = log.GetComponentsInChildren<Renderer>().Select(r => r.bounds).Aggregate(delegate(Bounds a, Bounds c)
          {
            a.Encapsulate(c);
            return a;
          });
          // Aims 40 % of the half-height above the bounds centre and shoots from 4 m toward -z.
          var look = bnd.center + Vector3.up * bnd.extents.y * 0.4f;
          yield return HmShot(cam, look + new Vector3(0f, 0f, -4f), look, Path.Combine(HmLookDir, "tex", "beech-" + ((b == 0) ? "as-copied" : "full-detail") + ".jpg"));
          Line("  beech " + ((b == 0) ? "as copied" : "full detail") + ": " + iwx(log) + HmMatInfo(log));
        }

        if (gc != null)
        {
          gc.enabled = true;
        }
        if (Hud.instance != null)
        {
          Hud.instance.m_userHidden = hud0;
        }
      }
      finally
      {
        // Objects with a valid ZNetView go through ZNetScene.Destroy so the networked instance is
        // removed. Everything else is destroyed locally, and entries that were already destroyed
        // are skipped.
        foreach (var o in made)
        {
          if (o == null)
          {
            continue;
          }
          var nv = o.GetComponent<ZNetView>();
          if (nv != null && nv.IsValid())
          {
            ZNetScene.instance.Destroy(o);
          }
          else
          {
            UnityEngine.Object.Destroy(o);
          }
        }

        Line("  hmaptex: " + ((acBad == 0) ? "OK" : (acBad + " problem(s)")) + "; errors: " + ErrStop());
      }
    }

    /// <summary>
    /// Prints the seconds since hmShowT0 to one decimal, followed by the phase text.
    /// </summary>
    private static void ShowMark(string phase)
    {
      Line(string.Format("[hmapshow] t={0:0.0} {1}", Time.realtimeSinceStartup - hmShowT0, phase));
    }

    /// <summary>
    /// Disables player input and steers the local player through SetControls each frame. It stops
    /// after max seconds, when the player is gone, or when the cell has no living mobs and its
    /// state is no longer 1. Each landed hit deals share of the foe's max health, so share 0.25
    /// deals a quarter.
    /// </summary>
    private static IEnumerator HmFight(HallMapRun run, int cell, float max, float share)
    {
      var me = Player.m_localPlayer;
      var pc = me.GetComponent<PlayerController>();
      if (pc != null)
      {
        pc.enabled = false;
      }

      var t0 = Time.time;
      var nextSwing = 0f;
      var nextDodge = Time.time + 3f;
      var nextHit = 0f;
      try
      {
        while (Time.time - t0 < max)
        {
          me = Player.m_localPlayer;
          if (me == null)
          {
            yield break;
          }

          var mobs = run.Mobs(cell).Where(c => c != null && !c.IsDead()).ToList();
          // With no living mobs in a cell whose state is still 1, the player stands idle instead
          // of leaving the loop.
          if (mobs.Count == 0)
          {
            if (run.CellState(cell) != 1)
            {
              break;
            }

            me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            yield return null;
            continue;
          }

          // Targets the nearest living mob, compared by squared distance.
          var foe = mobs.OrderBy(c => (c.transform.position - me.transform.position).sqrMagnitude).First();
          var to = foe.transform.position - me.transform.position;
          to.y = 0f;
          var d = to.magnitude;
          // Skips turning when the foe is almost on top of the player, where normalizing would be
          // unreliable.
          if (to.sqrMagnitude > 0.01f)
          {
            me.SetLookDir(to.normalized);
          }

          // Swings come within 2.8 m, at most once every 0.85 s. Dodges come within 4 m, first no
          // sooner than 3 s in and then at random gaps of 3.5–6 s.
          var swing = d < 2.8f && Time.time >= nextSwing;
          var roll = d < 4f && Time.time >= nextDodge;
          if (swing)
          {
            nextSwing = Time.time + 0.85f;
          }

          if (roll)
          {
            nextDodge = Time.time + UnityEngine.Random.Range(3.5f, 6f);
          }

          // Walks forward while farther than 2.2 m. The flag passed as d > 6f turns on only beyond
          // 6 m.
          me.SetControls(d > 2.2f ? Vector3.forward : Vector3.zero, swing, false, false, false, false, false, false, false, d > 6f, false, roll);
          // Damage is also applied directly, at most every 0.8 s within 3.2 m, so kills do not
          // rest on the swing animation connecting.
          if (swing && d < 3.2f && Time.time >= nextHit)
          {
            nextHit = Time.time + 0.8f;
            foe.Damage(new HitData
            {
              m_damage = new HitData.DamageTypes
              {
                m_damage = (foe.GetMaxHealth() * share)
              },
              m_point = foe.GetCenterPoint(),
              m_attacker = me.GetZDOID(),
              m_dir = to.normalized
            });
          }

          yield return null;
        }
      }
      finally
      {
        // Always clears the controls and re-enables input, so the player is never left moving or
        // locked.
        if (Player.m_localPlayer != null)
        {
          Player.m_localPlayer.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        }
        if (pc != null)
        {
          pc.enabled = true;
        }
      }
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

    /// <summary>
    /// A null text is sent as an empty string.
    /// </summary>
    private static void HmNetReply(long to, int id, string text)
    {
      var p = new ZPackage();
      p.Write(id);
      p.Write(text ?? "");
      ZRoutedRpc.instance.InvokeRoutedRPC(to, "PT_QAHMReply", p);
    }

    /// <summary>
    /// Builds one pipe-separated record: player id, run id, status, area, position, hp, alive/dead,
    /// height above the floor, y, run count, and the position/owner of each run ZDO. Height is
    /// measured by a raycast from 1 m up minus 1, so 0.0 means standing on the floor.
    /// </summary>
    private static string HmNetState(Player p)
    {
      var run = (p != null) ? HallMapRun.At(p.transform.position) : null;
      if (p == null)
      {
        return "no player";
      }
      return string.Join("|", p.GetPlayerID().ToString(CultureInfo.InvariantCulture), (run != null) ? run.RunId : "-", (run != null) ? run.Status.ToString(CultureInfo.InvariantCulture) : "-", (run != null && run.InLobby(p.transform.position)) ? "lobby" : ((run != null && run.InGrid(p.transform.position)) ? "grid" : ((run != null) ? "slot" : "world")), (run != null) ? run.Local(p.transform.position).ToString("0") : p.transform.position.ToString("0"), p.GetHealth().ToString("0"), p.IsDead() ? "dead" : "alive", Physics.Raycast(p.transform.position + Vector3.up, Vector3.down, out var hit, GbClear, HallMapRun.SolidMask, QueryTriggerInteraction.Ignore) ? (hit.distance - 1f).ToString("0.0", CultureInfo.InvariantCulture) : "nofloor", p.transform.position.y.ToString("0.0", CultureInfo.InvariantCulture), HallMapRun.Runs.Count.ToString(CultureInfo.InvariantCulture), string.Join(" ", ZdoRegistry.Of("PoV_HallMapRun").Select(z => z.GetPosition().ToString("0") + "/" + z.GetOwner())));
    }

    private static IEnumerator HmNetCmd(string cmd, Action<string> got, float wait = 90f)
    {
      HmNetRegister();
      // Each command gets a fresh id, and any old reply under that id is dropped so it can't be
      // taken for the answer.
      var id = ++hmNetNext;
      hmNetReplies.Remove(id);
      var p = new ZPackage();
      p.Write(id);
      p.Write(cmd);
      ZRoutedRpc.instance.InvokeRoutedRPC(hmNetPeer, "PT_QAHMCmd", p);
      // Polls every 0.25 s until a reply arrives or wait runs out; the default 90 s allows up to
      // 360 polls. On timeout, got receives "(no reply)".
      for (var t = 0f; t < wait && !hmNetReplies.ContainsKey(id); t += 0.25f)
      {
        yield return W(0.25f);
      }

      var ans = hmNetReplies.TryGetValue(id, out var a) ? a : "(no reply)";
      Line("    B <- " + cmd + ": " + ans);
      got(ans);
    }

    private static string[] HmNetParts(string state)
    {
      // Keeps only the text after the last " | ", removes "bye ", and splits on '|'. For example,
      // "x | 5|r1|2" gives ["5","r1","2"].
      var cut = state.LastIndexOf(" | ", StringComparison.Ordinal);
      return ((cut >= 0) ? state.Substring(cut + 3) : state).Replace("bye ", "").Split('|');
    }

    /// <summary>
    /// Records the state at login, then checks it again 8 s later. A y of 3000 or more counts as
    /// being inside a hall slot, and the floor probe reaches 4 m below a point 1 m up.
    /// </summary>
    private static IEnumerator HmLoginStep(Player p)
    {
      ErrStart();
      acBad = 0;
      try
      {
        var at = p.transform.position;
        var run = HallMapRun.At(at);
        Line(string.Format("  [hmap] login: at {0:0}, run {1}, dead {2}, hp {3:0}", at, (run != null) ? (run.RunId + " status " + run.Status + " party [" + string.Join(", ", run.Party) + "] me " + p.GetPlayerID()) : "none", p.IsDead(), p.GetHealth()));
        yield return W(8f);
        p = Player.m_localPlayer;
        at = p.transform.position;
        run = HallMapRun.At(at);
        var onFloor = Physics.Raycast(at + Vector3.up, Vector3.down, 4f, HallMapRun.SolidMask, QueryTriggerInteraction.Ignore);
        var place = (run == null) ? ((at.y < 3000f) ? "the world" : "a hall slot with no run") : (run.InLobby(at) ? "the lobby" : (run.InGrid(at) ? "the grid" : "the slot"));
        Line(string.Format("  [hmap] login after 8 s: at {0:0} in {1}, on a floor {2}, alive {3}", at, place, onFloor, !p.IsDead()));
        var member = run != null && run.Party.Contains(p.GetPlayerID()) && !run.ClosedTo(p.GetPlayerID());
        var live = run != null && (run.Status == 2 || run.Status == 3 || (run.Status == 4 && !run.Over));
        Ac(!p.IsDead() && onFloor, "after logging in inside a hall map the character stands on a floor, alive (" + place + ")");
        Ac(at.y < 3000f || (run != null && ((member && live) || run.InLobby(at))), string.Format("inside a slot only as a member the grid is open to (living in a live run, not fallen in a standing won one), or in its lobby (member {0}, live {1}, {2}); the login path said «{3}»", member, live, place, HallMapRunDeath.LoginLast));
        // Replays a login in an empty slot far away at y 4400. It resets HallMapRunDeath's login
        // fields, including the private loginSince set through reflection, so the login path runs
        // again.
        var away = new Vector3(at.x + 9000f, 4400f, at.z + 9000f);
        p = Player.m_localPlayer;
        p.transform.position = away;
        HallMapRunDeath.loginAt = away;
        HallMapRunDeath.LoginLast = "";
        // The null-conditional operator skips this step if the field cannot be found.
        typeof(HallMapRunDeath).GetField("loginSince", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, Time.time);
        yield return W(6f);
        var heldY = Player.m_localPlayer.transform.position.y;
        yield return Until(() => HallMapRunDeath.LoginLast.Length > 0 && !Player.m_localPlayer.IsTeleporting(), 30f);
        yield return W(3f);
        var after = Player.m_localPlayer.transform.position;
        // Passes only if the player was held above 4390 while waiting, then landed below 3000 with
        // a login message containing "out".
        Ac(heldY > 4390f && after.y < 3000f && HallMapRunDeath.LoginLast.Contains("out"), string.Format("a login in a slot with no run: held at {0:0} while waiting, then «{1}» to {2:0}", heldY, HallMapRunDeath.LoginLast, after));
      }
      finally
      {
        Line("  hmaplogin: " + ((acBad == 0) ? "OK" : (acBad + " problem(s)")) + "; errors: " + ErrStop());
      }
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
