/*
 * Runs in-game checks by driving real game mechanics and writing each outcome next to its
 * expectation. ReviewB installs Harmony spy patches, runs each test from a fresh arena, resets the
 * modifier rows and god mode between tests, and then clears the spy fields and removes its
 * patches. T936 first calibrates where a sledge slam lands, places greydwarfs around that spot,
 * grants on-hit rewards and counts the payouts from one swing. T935 checks reserved mastery
 * options four ways: the tree window's rows, the automatic picks, a spare build's entry points,
 * and a click in the open window. The Rc helpers press input buttons, aim, find an open direction,
 * spawn and place creatures, and read a test aura.
 */
namespace PassiveTree;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

/*
 * Self-test by fire - plugin code, not part of pack validation.
 *
 * Conditions are put through their natural trigger, with a real player and real
 * enemies (Greydwarfs spawned into the arena), and the outcome is written out
 * next to what was expected.
 */
public static partial class SelfTest
{

  static IEnumerator ReviewB(Player p) {
    if (nt == null) {
      nt = new StringBuilder();
    }
    // Keeps any base already set; otherwise uses Out, or a pov-reviewb folder under the BepInEx
    // config path when Out is empty.
    if (string.IsNullOrEmpty(ntBase)) {
      ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-reviewb") : Out;
    }
    ErrStart();
    p.SetGodMode(true);
    // Patches go under this Harmony id, so UnpatchSelf at the end removes only these spies.
    Harmony harmony = new Harmony("pov.selftest.reviewb");
    // All patches share one try, so the first that throws skips the rest. The tests still run with
    // whichever spies were installed, and the failure is written as a line.
    try {
      harmony.Patch(AccessTools.Method(typeof(EventGains), "Fire"),
        prefix: new HarmonyMethod(typeof(SelfTest), "RbFire"));
      harmony.Patch(AccessTools.Method(typeof(Character), "Stagger"),
        prefix: new HarmonyMethod(typeof(SelfTest), "RbStagger"));
      harmony.Patch(AccessTools.Method(typeof(Glancing), "Roll"),
        postfix: new HarmonyMethod(typeof(SelfTest), "RbRoll"));
      harmony.Patch(AccessTools.Method(typeof(Evasion), "TryEvade"),
        postfix: new HarmonyMethod(typeof(SelfTest), "RbEvade"));
      harmony.Patch(AccessTools.Method(typeof(Progress), "Choose"),
        prefix: new HarmonyMethod(typeof(SelfTest), "RbChoose"));
      harmony.Patch(AccessTools.Method(typeof(Progress), "AfterChange"),
        prefix: new HarmonyMethod(typeof(SelfTest), "RbAfterChange"));
      harmony.Patch(AccessTools.Method(typeof(Progress), "CanAllocate"),
        prefix: new HarmonyMethod(typeof(SelfTest), "RbCanAllocate"));
      harmony.Patch(AccessTools.Method(typeof(Attack), "DoAreaAttack"),
        postfix: new HarmonyMethod(typeof(SelfTest), "RaArea"));
    } catch (Exception e) {
      Line("  ! spies not patched: " + e.Message);
    }

    // Each test starts from ToArena and runs under Safe with its label. It is followed by an empty
    // Rows call and god mode again, so the next test starts from the same base.
    yield return ToArena(p);
    yield return Safe("t927 Parry / glancing / endurance", T927(p));
    Rows(Array.Empty<Mod>());
    p.SetGodMode(true);
    // T927 exercises parry and blocking, so the block flag is cleared before the next test.
    p.m_blocking = false;

    yield return ToArena(p);
    yield return Safe("t928 Evasion and roll", T928(p));
    Rows(Array.Empty<Mod>());
    p.SetGodMode(true);

    yield return ToArena(p);
    yield return Safe("t936 On-hit events once per attack", T936(p));
    Rows(Array.Empty<Mod>());
    p.SetGodMode(true);

    yield return ToArena(p);
    yield return Safe("t935 Reserved mastery options", T935(p));
    Rows(Array.Empty<Mod>());
    p.SetGodMode(true);

    // The spare build and the intercept flag are dropped before the patches come off, so none is
    // left for a later run.
    rbSpy = null;
    rbIntercept = false;
    try {
      harmony.UnpatchSelf();
    } catch (Exception e) {
      Line("  ! unpatch: " + e.Message);
    }
    Clear(p);
    Line("  errors: " + ErrStop());
  }

  /// <summary>
  /// Swings a sledge once through a cluster of greydwarfs while on-hit and on-crit rewards are
  /// active. It then reports how many were struck against how many times each reward paid out.
  /// </summary>
  static IEnumerator T936(Player p) {
    Clear(p);
    ItemDrop.ItemData sledge = Give(p, "SledgeIron");
    yield return Wield(p, sledge, 4f);
    yield return new WaitForSecondsRealtime(0.5f);

    // calibration swing: where does the slam land?
    Vector3 f = Fwd(p);
    Vector3 r = Right(p);
    Vector3 me = p.transform.position;
    p.transform.rotation = Quaternion.LookRotation(f);
    p.SetLookDir(f, 0f);
    // Zeroed so that, after the calibration swing, a positive count means the DoAreaAttack postfix
    // saw the slam; raCentre is then read as its centre.
    raAreas = 0;
    yield return Go(p, null, false, 4f, true);
    string calib = Started();
    yield return Done(p, 4f);
    // Returns to the start and restores the facing, so the real swing is made from the same pose
    // the calibration measured.
    Move(p, me);
    p.transform.rotation = Quaternion.LookRotation(f);
    p.SetLookDir(f, 0f);

    // Projects the slam centre onto the player's forward and right axes. A slam 3 m ahead and 0.5
    // m to the right gives ahead 3 and aside 0.5. With no area attack seen, the code falls back to
    // the weapon's attack range straight ahead.
    float ahead = raAreas > 0 ? Vector3.Dot(raCentre - me, f) : sledge.m_shared.m_attack.m_attackRange;
    float aside = raAreas > 0 ? Vector3.Dot(raCentre - me, r) : 0f;
    Vector3 centre = me + f * ahead + r * aside;
    centre.y = me.y;
    // Two spots sit ArenaBumpsMax nearer the player, 1.4 m apart; two sit 0.5 m past the centre,
    // 0.8 m apart. This keeps four targets inside one slam.
    Vector3[] spots = new Vector3[] {
      centre - f * ArenaBumpsMax + r * 0.7f,
      centre - f * ArenaBumpsMax - r * 0.7f,
      centre + f * 0.5f + r * 0.4f,
      centre + f * 0.5f - r * 0.4f };
    List<Character> gd = Spawn("Greydwarf", spots);
    yield return new WaitForSecondsRealtime(ArenaFlat);
    Still(gd);

    // Restores 10 health on hit, restores 10 stamina on crit, sets crit chance to 1 and adds 5
    // rage on hit. The report later expects exactly one payout of each trigger.
    Rows(Quiet(new Mod[] {
      OnEvent(Stat.Restore, 10f, Trigger.Hit, new Subject[] { Subject.OfHealth }),
      OnEvent(Stat.Restore, 10f, Trigger.Crit, new Subject[] { Subject.OfStamina }),
      new Mod(Stat.CritChance, 1f, false),
      OnEvent(Stat.RageGain, 5f, Trigger.Hit, Array.Empty<Subject>()) }));
    yield return new WaitForSecondsRealtime(0.5f);
    // The greydwarfs are put back on their spots after the wait, before anything is measured.
    for (int i = 0; i < gd.Count; i++) {
      Put(gd[i], spots[i], p);
    }

    // A clone of the sledge's attack is given the player and weapon only to read the private
    // GetAttackStamina through Traverse.
    Attack probe = sledge.m_shared.m_attack.Clone();
    probe.m_character = p;
    probe.m_weapon = sledge;
    float attackCost = Traverse.Create(probe).Method("GetAttackStamina").GetValue<float>();
    // Food is eaten when max stamina is under the attack cost plus 10, the room the +10 stamina
    // payout needs.
    if (p.GetMaxStamina() < attackCost + 10f) {
      ItemDrop.ItemData food = Give(p, "CookedMeat");
      if (food != null) {
        p.EatFood(food);
      }
      yield return null;
    }

    // hurt the player so a health payout shows
    Take(p, gd[0], p.GetMaxHealth() * 0.5f, 0);
    // Waits up to 4 s in 0.1 s steps and ends early once Busy reports nothing.
    for (float t = 0f; t < 4f && Busy(p).Length > 0; t += 0.1f) {
      yield return new WaitForSecondsRealtime(0.1f);
    }
    p.m_staggerDamage = 0f;
    p.AddStamina(999f);
    // Fills stamina, then spends max minus cost minus 1, clamped to [0, half of max]. With max 100
    // and cost 20 it spends 50 and leaves 50; with max 40 and cost 20 it spends 19 and leaves 21,
    // just over the cost.
    p.UseStamina(Mathf.Clamp(p.GetMaxStamina() - attackCost - 1f, 0f, p.GetMaxStamina() * 0.5f));

    for (int i = 0; i < gd.Count; i++) {
      Put(gd[i], spots[i], p);
    }
    // Faces the midpoint of the two nearer greydwarfs, flattened and normalized.
    Vector3 face = (spots[0] + spots[1]) * 0.5f - p.transform.position;
    face.y = 0f;
    face.Normalize();
    p.transform.rotation = Quaternion.LookRotation(face);
    p.m_lookDir = face;
    p.SetLookDir(face, 0f);
    yield return null;

    // Health, stamina, rage and trigger counts are snapshotted here; the report prints the change
    // across the one swing.
    List<float> hp = gd.Select(c => c.GetHealth()).ToList();
    float h0 = p.GetHealth();
    float s0 = p.GetStamina();
    float rage0 = Rage.Current;
    int hit0 = Fired(Trigger.Hit);
    int crit0 = Fired(Trigger.Crit);
    // Preset so the report shows "no slam" unless the area-attack spy overwrites it.
    raProbe = "no slam";
    yield return Go(p, null, false, 4f, false);
    string swung = Started();
    yield return Shot("t936-sledge", 0.6f);
    yield return Done(p, 4f);

    // Counts greydwarfs that lost more than 0.01 health; destroyed ones, which compare equal to
    // null, don't count.
    int struck = gd.Select((c, i) => c != null && hp[i] - c.GetHealth() > 0.01f).Count(b => b);
    // Several targets struck while each trigger pays once is the pass; when Rage.Max is 0 or less,
    // the expectation notes that no rage can show.
    Line("  t936 one sledge swing (started " + swung + ") struck " + struck + " of " + gd.Count
      + " greydwarfs: on-hit payouts " + (Fired(Trigger.Hit) - hit0)
      + ", on-crit payouts " + (Fired(Trigger.Crit) - crit0)
      + "; health " + F(h0) + " -> " + F(p.GetHealth())
      + ", stamina " + F(s0) + " -> " + F(p.GetStamina()) + " (attack cost " + F(attackCost) + ")"
      + ", rage " + F(rage0) + " -> " + F(Rage.Current)
      + " [calibration swing " + calib + ", centre " + F(ahead) + " m ahead, " + F(aside) + " m right; slam " + raProbe + "]"
      + " (expected struck >= 2, payouts 1 and 1, health +10, stamina +10 - attack cost, rage +5 once"
      + (Rage.Max <= 0f ? " - rage max is 0 here, so no rage" : "") + ")");
    // Removes the greydwarfs, empties the modifier rows and heals the player to full.
    Gone(gd);
    Rows(Array.Empty<Mod>());
    p.SetHealth(p.GetMaxHealth());
  }

  /// <summary>
  /// Collects mastery nodes with at least one reserved option and counts those options. It stops
  /// after the first line when there are none.
  /// </summary>
  static IEnumerator T935(Player p) {
    List<Node> withReserve = Tree.Nodes.Values
      .Where(n => n.IsMastery && n.Options != null && n.Options.Any(o => o.Reserved))
      .ToList();
    int reserveCount = withReserve.Sum(n => n.Options.Count(o => o.Reserved));
    Line("  t935 nodes with reserved options: " + withReserve.Count
      + " (" + reserveCount + " options; e.g. "
      + string.Join(AgComma, withReserve.Take(4).Select(n => n.Id + "/" + n.Name)) + ")"
      + (withReserve.Count == 0 ? " - NOTHING TO CHECK" : ""));
    if (withReserve.Count == 0) {
      yield break;
    }

    // 1. the option rows the tree window draws for a reserve
    TreeWindow.Ensure();
    TreeWindow tw = TreeWindow.Instance;
    // The private row builder is called by reflection with node, option index and -1. Its result
    // is read through Item2 as the text and Item3 as the state, which counts as muted when it
    // prints as "Broken".
    MethodInfo mainOptionRow = AccessTools.Method(typeof(TreeWindow), "MainOptionRow");
    int muted = 0;
    int labelled = 0;
    int rows = 0;
    string rowError = null;
    foreach (Node node in withReserve) {
      for (int o = 0; o < node.Options.Count; o++) {
        if (!node.Options[o].Reserved) {
          continue;
        }
        rows++;
        try {
          object row = mainOptionRow.Invoke(tw, new object[] { node, o, -1 });
          Type rowType = row.GetType();
          string text = (string)rowType.GetField("Item2").GetValue(row);
          if (rowType.GetField("Item3").GetValue(row).ToString() == "Broken") {
            muted++;
          }
          // A row counts as labelled when its text contains the reserved-option string for key
          // ui.tree.reserved-option.
          if (text != null && text.Contains(L.Id("ui.tree.reserved-option", "A reserved place in this mastery: it has no effect yet and cannot be chosen."))) {
            labelled++;
          }
        } catch (Exception e) {
          // Only the first error is kept; InnerException unwraps the TargetInvocationException
          // that reflection wraps around a thrown exception.
          if (rowError == null) {
            rowError = (e.InnerException ?? e).Message;
          }
        }
      }
    }
    Line("  t935 option rows: muted " + muted + "/" + rows + ", labelled reserve " + labelled + "/" + rows
      + (rowError != null ? " [" + rowError + "]" : "")
      + " (expected " + rows + "/" + rows + " both)");

    // 2. the automatic picks
    List<string> taken = new List<string> { "root" };
    Dictionary<string, int> choices = new Dictionary<string, int>();
    int reservedPicks = 0;
    int picks = 0;
    foreach (Node node in withReserve) {
      for (int start = 0; start < node.Options.Count; start++) {
        int pick = Masteries.FirstUnused(node, taken, choices, null, start);
        picks++;
        if (pick >= 0 && node.Options[pick].Reserved) {
          reservedPicks++;
        }
      }
    }
    // Counts defaults that are in range and point at a reserve; the report gives no expected value
    // for it.
    int reservedDefaults = withReserve.Count(n => n.DefaultChoice >= 0 && n.DefaultChoice < n.Options.Count && n.Options[n.DefaultChoice].Reserved);
    Line("  t935 FirstUnused from every start: " + reservedPicks + " of " + picks
      + " picks are reserved (expected 0); nodes whose default option is reserved: " + reservedDefaults);

    // 3. the build's own entry points, on a spare build
    rbSpy = (Progress)AccessTools.Constructor(typeof(Progress), new Type[] { typeof(Player) }).Invoke(new object[] { null });
    int accepted = 0;
    int tried = 0;
    int cycledOntoReserve = 0;
    int cycled = 0;
    int cycledNothing = 0;
    int keptReserve = 0;
    int savedReserve = 0;
    int twoStep = 0;
    string spyError = null;
    foreach (Node node in withReserve) {
      int count = node.Options.Count;
      for (int o = 0; o < count; o++) {
        if (!node.Options[o].Reserved) {
          continue;
        }

        // Choose is tried on each reserve with interception off; any true result counts as
        // accepted. The node's entries are removed afterwards so each probe starts clean.
        try {
          rbIntercept = false;
          tried++;
          if (rbSpy.Choose(node.Id, o)) {
            accepted++;
          }
        } catch (Exception e) {
          if (spyError == null) {
            spyError = "Choose: " + (e.InnerException ?? e).Message;
          }
        }
        rbSpy.Allocated.Remove(node.Id);
        rbSpy.Choices.Remove(node.Id);

        // Walks backwards cyclically to the nearest option that isn't Closed. With 4 options and o
        // = 0 it tries k = 3, then 2; adding count keeps k non-negative. With none found, the
        // cycle check is skipped.
        int before = -1;
        for (int back = 1; back < count; back++) {
          int k = (o - back + count) % count;
          if (!node.Options[k].Closed) {
            before = k;
            break;
          }
        }
        if (before >= 0) {
          // Allocates the node on that earlier option, clears rbSpyChose and turns interception on
          // only for CycleChoice. Its first recorded pick is the option the cycle landed on, and
          // an empty list means nothing was chosen.
          try {
            rbSpy.Allocated.Add(node.Id);
            rbSpy.Choices[node.Id] = before;
            rbSpyChose.Clear();
            rbIntercept = true;
            cycled++;
            rbSpy.CycleChoice(node.Id);
            if (rbSpyChose.Count == 0) {
              cycledNothing++;
            } else if (node.Options[rbSpyChose[0]].Reserved) {
              cycledOntoReserve++;
            }
          } catch (Exception e) {
            if (spyError == null) {
              spyError = "CycleChoice: " + (e.InnerException ?? e).Message;
            }
          }
          rbIntercept = false;
          rbSpy.Allocated.Remove(node.Id);
          rbSpy.Choices.Remove(node.Id);
        }

        // Saves a reserve as the choice and then allocates the node. savedReserve counts even when
        // Allocate throws, since that has its own try. A missing entry reads as -2.
        try {
          rbSpy.Choices[node.Id] = o;
          savedReserve++;
          try {
            rbSpy.Allocate(node.Id);
          } catch (Exception e) {
            if (spyError == null) {
              spyError = "Allocate (after the choice): " + (e.InnerException ?? e).Message;
            }
          }
          int kept = rbSpy.Choices.TryGetValue(node.Id, out int chosen) ? chosen : -2;
          // For two-step notables any kept choice counts, since none is expected until bought; for
          // other nodes only a kept in-range reserve counts.
          if (Progress.TwoStep(node)) {
            twoStep++;
            if (kept >= 0) {
              keptReserve++;
            }
          } else if (kept >= 0 && kept < count && node.Options[kept].Reserved) {
            keptReserve++;
          }
        } catch (Exception e) {
          if (spyError == null) {
            spyError = "Allocate: " + (e.InnerException ?? e).Message;
          }
        }
        rbSpy.Allocated.Remove(node.Id);
        rbSpy.Choices.Remove(node.Id);
      }
    }
    rbIntercept = false;
    rbSpy = null;
    Line("  t935 Choose(reserve): accepted " + accepted + " of " + tried + " (expected 0)");
    Line("  t935 CycleChoice from the option before a reserve: landed on a reserve " + cycledOntoReserve + " of " + cycled
      + ", nothing chosen " + cycledNothing + " (expected 0 on a reserve)");
    Line("  t935 taking a node whose saved choice is a reserve: kept the reserve " + keptReserve + " of " + savedReserve
      + " (" + twoStep + " two-step notables: expected no option until bought; others: expected a free option) (expected 0)"
      + (spyError != null ? " [" + spyError + "]" : ""));

    // 4. a real click on a reserve in the open tree window
    Progress pr = Progress.Current;
    // Works on the real build, so only a node this character hasn't allocated is used. Otherwise
    // the check is skipped.
    Node target = withReserve.FirstOrDefault(n => !pr.Allocated.Contains(n.Id));
    if (target == null) {
      Line("  t935 SKIP click on a reserve: every node with a reserve is taken by this character - a click there would re-buy a real option");
      yield break;
    }
    tw.Open();
    yield return new WaitForSecondsRealtime(ArenaFlat);
    int idx = target.Options.FindIndex(o => o.Reserved);
    // Private window state is read through Traverse; hadChoice and hadAdd record what was already
    // queued, so only entries this click adds count and get removed.
    Traverse window = Traverse.Create(tw);
    bool bound = window.Field("bound").GetValue() != null;
    Dictionary<string, int> pendingChoice = window.Field<Dictionary<string, int>>("pendingChoice").Value;
    OrderedNodeSelection pendingAdd = window.Field<OrderedNodeSelection>("pendingAdd").Value;
    bool hadChoice = pendingChoice != null && pendingChoice.ContainsKey(target.Id);
    bool hadAdd = pendingAdd != null && pendingAdd.Contains(target.Id);
    int choiceBefore = pr.ChoiceOf(target.Id);
    // PickOption receives only an option index, so the node is set through tipNode beforehand.
    window.Field("tipNode").SetValue(target);
    AccessTools.Method(typeof(TreeWindow), "PickOption").Invoke(tw, new object[] { idx });
    // Queued means the click newly put this index in pendingChoice or newly added the node to
    // pendingAdd. Changed means the build's choice moved or the node became allocated.
    bool queued = (pendingChoice != null && pendingChoice.TryGetValue(target.Id, out int queuedChoice) && queuedChoice == idx && !hadChoice)
      || (pendingAdd != null && pendingAdd.Contains(target.Id) && !hadAdd);
    bool changed = pr.ChoiceOf(target.Id) != choiceBefore || pr.Allocated.Contains(target.Id);
    if (!hadChoice) {
      pendingChoice?.Remove(target.Id);
    }
    if (!hadAdd) {
      pendingAdd?.Remove(target.Id);
    }
    yield return Shot("t935-tree", 0.2f);
    tw.Close();
    Line("  t935 click on reserve option " + idx + " of " + target.Id + " (window bound to the build " + bound
      + "): queued " + queued + ", build changed " + changed + " (expected bound True; False, False)");
  }

  /// <summary>
  /// Presses or releases a named input button. It writes a line and returns when there is no ZInput
  /// instance or no such button.
  /// </summary>
  static void RcBtn(string name, bool down) {
    ZInput.ButtonDef button = ZInput.instance != null ? ZInput.instance.GetButtonDef(name) : null;
    if (button == null) {
      Line("  ! no input button " + name);
      return;
    }
    if (down) {
      button.Press();
      return;
    }
    button.Release();
  }

  /// <summary>
  /// Releases every button in rcButtons, then clears ShieldOps.TestHold and the local player's
  /// blocking. With no ZInput instance it returns before any of this, those two flags included.
  /// </summary>
  static void RcRelease() {
    if (ZInput.instance == null) {
      return;
    }
    foreach (string name in rcButtons) {
      ZInput.instance.GetButtonDef(name)?.Release();
    }
    ShieldOps.TestHold = false;
    Player p = Player.m_localPlayer;
    if (p != null) {
      p.m_blocking = false;
    }
  }

  /// <summary>
  /// Scores 16 directions 22.5 degrees apart. A 0.5 m sphere cast from 1 m up gives the clear
  /// distance, up to need. Each metre of height change at the far point beyond 2 m costs 3. With
  /// need 20, an open way whose ground is 5 m lower scores 11 and loses to a level way blocked at
  /// 12 m. Ties keep the earlier direction. If every score is -1 or less, the player's forward is
  /// kept.
  /// </summary>
  static Vector3 RcOpen(Player p, float need = 20f) {
    int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
    Vector3 best = p.transform.forward;
    float bestScore = -1f;
    for (int step16 = 0; step16 < 16; step16++) {
      Vector3 dir = Quaternion.Euler(0f, step16 * 22.5f, 0f) * Vector3.forward;
      float clear = Physics.SphereCast(p.transform.position + Vector3.up * 1f, 0.5f, dir, out RaycastHit hit, need, mask, QueryTriggerInteraction.Ignore)
        ? hit.distance
        : need;
      Vector3 far = p.transform.position + dir * need;
      float drop = 0f;
      if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(far, out float height, 1000)) {
        drop = Mathf.Abs(height - p.transform.position.y);
      }
      float score = clear - Mathf.Max(0f, drop - 2f) * 3f;
      if (score > bestScore) {
        bestScore = score;
        best = dir;
      }
    }
    RcLook(p, best);
    return best;
  }

  /// <summary>
  /// Spawns 0.2 m above CreatureGround, facing the flattened direction or world forward when it is
  /// near zero. It returns null when the prefab is unknown or the instance has no Character.
  /// </summary>
  static Character RcSpawn(string prefab, Vector3 at, Vector3 face) {
    GameObject source = ZNetScene.instance.GetPrefab(prefab);
    if (source == null) {
      Line("  ! no prefab " + prefab);
      return null;
    }
    at.y = CreatureGround(at) + 0.2f;
    Vector3 flat = RcFlat(face);
    if (flat.sqrMagnitude < 0.001f) {
      flat = Vector3.forward;
    }
    return UnityEngine.Object.Instantiate(source, at, Quaternion.LookRotation(flat)).GetComponent<Character>();
  }

  /// <summary>
  /// Returns NaN when nothing solid is found below; the local player's own transform is ignored.
  /// </summary>
  static float RcGround(Vector3 at) {
    Transform ignore = Player.m_localPlayer != null ? Player.m_localPlayer.transform : null;
    if (!Levitate.SolidBelow(at, out float ground, ignore)) {
      return float.NaN;
    }
    return ground;
  }

  /// <summary>
  /// The aura is matched by status effect name only.
  /// </summary>
  static bool RcHasAura(Character c) {
    if (c != null) {
      return c.GetSEMan().GetStatusEffects().Any(se => se != null && se.name == "PT_AuraTest");
    }
    return false;
  }

  /// <summary>
  /// Returns the health regen multiplier of the named test aura, or 0 when it is absent or isn't an
  /// SE_Stats.
  /// </summary>
  static float RcAuraRegen(Character c) {
    SE_Stats aura = (!ReferenceEquals(c, null)
      ? c.GetSEMan().GetStatusEffects().FirstOrDefault(se => se != null && se.name == "PT_AuraTest")
      : null) as SE_Stats;
    if (aura == null) {
      return 0f;
    }
    return aura.m_healthRegenMultiplier;
  }
}
