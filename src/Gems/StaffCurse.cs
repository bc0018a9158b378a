/*
 * Lets the local player's staff secondary attack cast the curse that the passive tree's Hex stat
 * grants, and lets gem events fire that curse on their own. The Provider swaps in the cast attack
 * only when a staff is held and a curse is granted. The Start prefix picks an enemy before the
 * swing begins and refuses to start without one. The Fire postfix then casts once per attack on
 * that stored target, or on a fresh aim. Both direct and triggered casts add the host gem's effect
 * through Grown.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Gems {
  public static class StaffCurse {
    /// <summary>
    /// CurseOf walks this array in order and returns the first curse with a positive Hex value, so
    /// the order decides which curse wins when several are granted.
    /// </summary>
    public static readonly (Subject kind, string id)[] Kinds =
      { (Subject.CurseElements, "curse-elements"),   (Subject.CursePoison, "curse-poison"),
        (Subject.CurseSpirit, "curse-spirit"),       (Subject.CurseEnfeeble, "curse-enfeeble"),
        (Subject.CurseTime, "curse-time"),           (Subject.CurseArmour, "curse-armour"),
        (Subject.CurseStagger, "curse-stagger"),     (Subject.CurseBreak, "curse-break") };

    public static GemDef CurseOf(StatSet s) {
      // A null stat set, or one that never mentions Hex, means no curse.
      if (s == null || !s.Mentions(Stat.Hex)) return null;
      foreach (var k in Kinds)
        if (s.Get(Stat.Hex, Subjects.Of(k.kind).Require(k.kind, Subject.None)) > 0) return GemCatalog.Find(k.id);
      return null;
    }

    /// <summary>
    /// Applies decides when the swap happens, Make builds the cast attack priced by HandCost, and
    /// Name falls back to a localized label when no curse is granted.
    /// </summary>
    public static readonly AltAttacks.Provider Provider = new AltAttacks.Provider {
      Id = "staff-curse",
      Applies = (it, s) => Staff(it) && CurseOf(s) != null,
      Make = (it, own) => AltAttacks.Cast(it.m_shared, HandCost()),
      Name = () => { var d = CurseOf(Progress.Current?.Stats); return d == null ? L.Id("gem.staff.name", "Curse Cast") : GemCatalog.Name(d); } };

    private static bool Staff(ItemDrop.ItemData it) {
      var k = it?.m_shared != null ? WeaponAffixes.For(it).Kind : WeaponKind.None;
      return k == WeaponKind.ElementalMagic || k == WeaponKind.BloodMagic;
    }

    /// <summary>
    /// One buffer of 16 is reused for every aim, so any hits past 16 are dropped.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[16];
    private static int mask = -1;

    public static Character Aimed(Player p) {
      var cam = GameCamera.instance;
      if (p == null || cam == null) return null;
      // -1 marks the mask as not yet built; it is built on the first aim and kept.
      if (mask == -1) mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
                                               "vehicle", "character", "character_net", "character_ghost", "hitbox");
      var o = cam.transform.position; var d = cam.transform.forward;
      // The camera sits behind the eye, so that gap is added: a tunable of 10 with the camera 3 m
      // from the eye gives 13 m, and the reach is never under 2 m.
      var range = Mathf.Max(2f, Tunables.Of("gem.staff.range")) + Vector3.Distance(o, p.GetEyePoint());
      var n = Physics.SphereCastNonAlloc(o, 0.35f, d, hits, range, mask, QueryTriggerInteraction.Ignore);
      Character best = null; var bestDist = float.MaxValue; var wallDist = float.MaxValue;
      for (int i = 0; i < n; i++) {
        var h = hits[i];
        if (h.collider == null) continue;
        var c = h.collider.GetComponentInParent<Character>();
        if (c == p) continue;
        // Any hit without a Character counts as a wall; only the nearest wall is kept.
        if (c == null) { if (h.distance < wallDist) wallDist = h.distance; continue; }
        if (!GemRuntime.Enemy(c, p) || h.distance >= bestDist) continue;
        best = c; bestDist = h.distance;
      }
      // An enemy blocked by a wall is not returned: an enemy at 8 m with a wall at 6 m gives null.
      return best != null && bestDist <= wallDist ? best : null;
    }

    private static void NoTarget(Player p) { p.Message(MessageHud.MessageType.Center, L.Id("gem.staff.no-target", "No enemy in sight")); }

    public static float BaseCost() => Tunables.Of("gem.staff.eitr");

    // the caster's own gem grows the curse it casts; the direct cast and the triggered cast share this
    internal static SupportMods Grown(Node host, SupportMods mods) {
      // Copies before adding, so the caller's mods stay unchanged; an effect of 0.2 raises
      // CurseEffectInc by 0.2 on the copy.
      if (host == null || mods == null) return mods;
      float eff = GemCatalog.Value(host.Def, "effect", host.Rank);
      if (eff <= 0) return mods;
      var m = mods.Copy(); m.CurseEffectInc += eff; return m;
    }

    // the cost of casting the tree's curse, applied to the swap's attack
    private static float HandCost() {
      var host = GemTechniques.StaffCurseHost();
      // Without a host gem the flat tunable cost applies.
      return host == null ? BaseCost() : SpellGems.Cost(host);
    }

    // triggered firing aims at what the hit landed on, else the attacker, else the nearest enemy
    private static Character TargetOf(GemEvent ev, Player me) {
      if (ev.Target != null && !ev.Target.IsDead() && GemRuntime.Enemy(ev.Target, me)) return ev.Target;
      if (ev.Attacker != null && !ev.Attacker.IsDead() && GemRuntime.Enemy(ev.Attacker, me)) return ev.Attacker;
      return GemRuntime.Nearest(me.transform.position, Mathf.Max(2f, Tunables.Of("gem.staff.range")), me, null);
    }

    /// <summary>
    /// RunTriggered resolves the node's curse and the target again rather than trusting this check.
    /// </summary>
    internal static bool CanTrigger(Node n, GemEvent ev, Player me) => me != null && GemTechniques.CurseOf(n) != null && TargetOf(ev, me) != null;

    internal static void RunTriggered(Node n, GemEvent ev, Player me) {
      var cs = GemTechniques.CurseOf(n); var t = TargetOf(ev, me);
      if (cs == null || t == null) return;
      Curses.Cast(me, t, cs.Gem, Grown(n, cs.Mods), Curses.Mode.Timed, 0f, GemCast.Own(cs));
      // These counters and the last-target text are only written here and in Fire.
      TriggeredCasts++; LastTriggered = cs.Def.Id + " -> " + t.name;
    }

    public static int Casts;
    public static int TriggeredCasts;
    public static string LastTriggered = "";

    // the staff's curse attack picks its target before it starts, and does not start without one
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class Start {
      private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result) {
        // Returning true lets the game's own StartAttack run unchanged.
        if (!secondaryAttack || __instance == null || __instance != Player.m_localPlayer) return true;
        if (AltAttacks.MadeBy(__instance.GetCurrentWeapon()?.m_shared?.m_secondaryAttack) != Provider) return true;
        // A swing already in progress keeps its earlier target.
        if (__instance.InAttack()) return true;
        var p = (Player)__instance;
        // the cast and the finish aim separately, so test aim is read at cast
        var target = SpellGems.TestAim != null && !SpellGems.TestAim.IsDead() ? SpellGems.TestAim : Aimed(p);
        // Returning false skips the game's StartAttack, and __result reports that no attack
        // started.
        if (target == null) { NoTarget(p); __result = false; return false; }
        aimed = target; return true;
      }
    }

    // the curse lands when the swing triggers, on the target picked at start, or on a fresh aim if that one is gone
    private static Character aimed;

    /// <summary>
    /// The attack is a weak key, so finished attacks can be collected, and each one casts at most
    /// once even if its trigger runs again.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, object> fired = new ConditionalWeakTable<Attack, object>();

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    private static class Fire {
      private static void Postfix(Attack __instance) {
        if (__instance?.m_character == null || __instance.m_character != Player.m_localPlayer) return;
        if (AltAttacks.MadeBy(__instance) != Provider) return;
        if (fired.TryGetValue(__instance, out _)) return;
        fired.Add(__instance, null);
        var p = (Player)__instance.m_character;
        var curse = CurseOf(Progress.Current?.Stats);
        // The stored target is reused only while it is still an enemy.
        var t = aimed != null && GemRuntime.Enemy(aimed, p) ? aimed : Aimed(p);
        // Cleared so the next swing cannot reuse this target.
        aimed = null;
        if (curse == null || t == null) { NoTarget(p); return; }

        var n = GemTechniques.StaffCurseNode();
        // If the tree's curse matches the node, the cast uses the node's gem and its mods grown by
        // the host; otherwise it falls back to a rank 1 gem with empty mods and no owner.
        if (n != null && n.Def == curse)
          Curses.Cast(p, t, n.Gem, Grown(GemTechniques.StaffCurseHost(), n.Mods), Curses.Mode.Timed, 0f, GemCast.Own(n));
        else
          Curses.Cast(p, t, new GemInstance { Def = curse, Iid = "staff", Rank = 1 }, new SupportMods(),
                      Curses.Mode.Timed, 0f, null);
        Casts++;
      }
    }
  }
}
