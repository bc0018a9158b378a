/*
 * Casting one of two brand spells marks an enemy, or a ground spot, and each brand then runs as a
 * coroutine until its time is up. All live brands of both spells share one static list. Run trims
 * that list to the spell's cap, builds a brand, then Hold or Ground gives it a host and a fresh
 * looks key, and Life starts. Life polls every 0.1 s: it follows the host, moves the brand when
 * the host dies, picks up an enemy from the ground, and calls Activate when the brand's clock is
 * due. Activate makes Fire schedule Fall and makes Rot add a stack and deal poison. ClearAll and
 * the shutdown patch empty the list, which stops every running Life.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems {
  // ================= BRANDS =================
  // Spell skills that mark an enemy with a brand that acts on it every few
  // seconds. Every hit uses the weapon's damage taken at the cast.
  //   Fire: a burning stone falls on the marked enemy and bursts around it
  //     for {share} of the fire damage.
  //   Rot: the brand gains a stack and poisons the enemy for it, per stack.
  // Each enemy holds at most one brand of the same spell. When the enemy dies
  // the brand moves to the nearest other enemy, or lies on the ground.
  public static class Brands {
    public const string Fire = "spell-ragnarok-brand";
    public const string Rot = "spell-rot-brand";
    /// <summary>
    /// Cost values for the two spells: Rot uses SizeM and Fire uses SizeL.
    /// </summary>
    const float SizeM = 15f, SizeL = 25f;
    internal const float StoneFall = .45f;  // the stone lands this long after it is called
    public static Vector3 GroundAt;  // where the last brand fell to the ground
    /// <summary>
    /// Tallies that this class only ever increments; LastJumpStacks holds the Rot stacks kept at
    /// the latest jump.
    /// </summary>
    public static int Casts, Holds, Grounded, Rehold, Strikes, StrikeHits, RotTicks, Jumps, LastJumpStacks;
    sealed class Brand {
      public Node E;
      public string Id;
      public HitData.DamageTypes Dmg;  // the weapon's damage at the cast, before scaling
      public Character Host;           // the marked enemy; null when it lies on the ground
      public Vector3 Pos;              // where it is, and where it lies if its host is gone
      /// <summary>
      /// Until and Next are absolute Time.time values; Every is the seconds between acts after
      /// haste.
      /// </summary>
      public float Until, Next, Every; // its own clock
      /// <summary>
      /// Looks that belong to no brand are played with key 0, so real keys start at 1.
      /// </summary>
      public int Stacks, Key;          // Rot's stacks; the Key ties its looks together
    }
    internal static readonly string[] Ids = { Fire, Rot };
    /// <summary>
    /// Brands are appended in cast order, so the first match for a spell is its oldest live brand,
    /// which is what Run evicts.
    /// </summary>
    static readonly List<Brand> out_ = new List<Brand>();
    static int key = 1;  // a fresh key per hold or ground

    /// <summary>
    /// Every brand def adds Tag.Spell and needs either a target or a position.
    /// </summary>
    static GemDef Sp(string id, string name, Tag tags, HitData.DamageType takes, string glyph, string text) {
      return new GemDef {
        Id = id, Name = name, Role = Role.Effect, Tags = tags | Tag.Spell,
        Needs = Ctx.None, NeedsAny = Ctx.Target | Ctx.Position,
        Takes = takes, Clip = "staff_fireball0", Glyph = glyph, Text = text,
      };
    }

    static Mod Inc(Stat s, float v, params Subject[] over) {
      // An empty over list becomes null rather than an empty array.
      return new Mod(s, v) { Form = Form.Inc, Overs = over.Length > 0 ? over : null };
    }

    /// <summary>
    /// Sets the mods on the same def and returns it, so it can wrap a chained Sp call.
    /// </summary>
    static GemDef Own(GemDef d, params Mod[] own) { d.Own = own; return d; }

    internal static IEnumerable<GemDef> Defs() {
      yield return Own(
        Sp(Fire, "Ragnarok Brand", Tag.Damage | Tag.Hit | Tag.Area | Tag.Duration | Tag.Ailment | Tag.Fire, HitData.DamageType.Fire,
          "v2:fire",
          "Brands the aimed enemy, or the nearest within {attach} m of the aimed point, for {duration} s; a brand with no enemy near lies on the ground and takes the first that comes within {attach} m. Every {every} s a burning stone falls on the branded enemy: {share} of the weapon's fire damage to enemies within {radius} m. When the branded enemy dies the brand takes the nearest other within {attach} m. Up to {limit} at once, one per enemy.")
          .Num("share", .7f, true).Num("every", 1.2f, false).Num("duration", 6, false)
          .Num("radius", 2.2f, false).Num("attach", 6f, false).Num("range", 20f, false)
          .Num("limit", 2, false).Num("cost", SizeL, false),
        Inc(Stat.AilmentBuildPct, .25f, Subject.Burning),
        Inc(Stat.SkillSpeedPct, .2f)
      );
      yield return Own(
        Sp(Rot, "Rot Brand", Tag.Damage | Tag.Duration | Tag.Ailment | Tag.Poison | Tag.Periodic, HitData.DamageType.Poison,
          "v2:afflicted-prey",
          "Brands the aimed enemy, or the nearest within {attach} m of the aimed point, for {duration} s; a brand with no enemy near lies on the ground and takes the first that comes within {attach} m. Every {every} s the brand gains a stack, up to {stacks}, and rots its enemy for {share} of the weapon's poison damage per stack. When the branded enemy dies the brand jumps to the nearest other within {attach} m, keeping {keep} of its stacks. Up to {limit} at once, one per enemy.")
          .Num("share", .05f, true).Num("every", 1f, false).Num("stacks", 10, false)
          .Num("keep", .5f, true).Num("duration", 8, false).Num("attach", 8f, false)
          .Num("range", 20f, false).Num("limit", 3, false).Num("cost", SizeM, false),
        Inc(Stat.EffectDurationPct, .25f),
        Inc(Stat.SkillSpeedPct, .2f)
      );
    }

    public static bool Is(string id) { return id == Fire || id == Rot; }

    public static int Alive(string id) {
      // Prunes expired brands as a side effect, so the count covers only brands with time left.
      out_.RemoveAll(delegate (Brand b) { return b == null || Time.time > b.Until; });
      return out_.Count(delegate (Brand b) { return b.Id == id; });
    }

    // the live brands of one spell marking one enemy
    public static int On(Character c, string id) {
      // Checks Until itself instead of pruning, so this count leaves the list untouched.
      return out_.Count(delegate (Brand b) {
        return b.Id == id && b.Host == c && Time.time <= b.Until;
      });
    }

    // the most stacks of a Rot brand on one enemy
    public static int StacksOn(Character c) {
      // Only Rot brands count and Until is not checked here; with no match DefaultIfEmpty makes
      // the result 0.
      return out_.Where(b => b.Id == Rot && b.Host == c).Select(b => b.Stacks).DefaultIfEmpty(0).Max();
    }

    static bool Taken(Character c, string id) {
      return out_.Any(delegate (Brand b) { return b.Id == id && b.Host == c && Time.time <= b.Until; });
    }

    /// <summary>
    /// Finds the nearest enemy within reach that holds no brand of this spell, comparing squared
    /// distances; returns null if every enemy is taken or none is near.
    /// </summary>
    static Character Free(Vector3 at, float reach, Player me, string id) {
      Character best = null;
      var bd = float.MaxValue;
      foreach (var c in GemRuntime.EnemiesNear(at, reach, me)) {
        if (Taken(c, id)) continue;
        var d = (c.transform.position - at).sqrMagnitude;
        if (d < bd) { bd = d; best = c; }
      }
      return best;
    }

    /// <summary>
    /// Any id other than Fire maps to 1; the looks use this number to choose the spell's look.
    /// </summary>
    static int Kind(string id) { return id == Fire ? 0 : 1; }

    // the cast marks a new one, up to the cap, dropping the oldest first. It
    // marks what was aimed at, else the nearest free enemy to the aimed point
    // (attach range); with no enemy it falls to the ground where the cast landed.
    internal static void Run(Node e, GemEvent ev, Player me, bool triggered, HitData.DamageTypes dmg, Vector3 at) {
      var d = e.Def;
      // Rounds the limit and keeps it at least 1: a limit of 2 gives 2, and 0.4 gives 1.
      var cap = Mathf.Max(1, Mathf.RoundToInt(d.P("limit")));
      out_.RemoveAll(delegate (Brand b) { return b == null || Time.time > b.Until; });
      // Ends the oldest brands until one slot is free. With cap 2 and two live Fire brands, the
      // first one goes, which leaves room for the new brand. Its Life loop then fails the Contains
      // check and exits.
      while (out_.Count(delegate (Brand b) { return b.Id == d.Id; }) >= cap) {
        var oldest = out_.First(delegate (Brand b) { return b.Id == d.Id; });
        End(oldest);
        out_.Remove(oldest);
      }
      // Haste is 1 plus the skill speed bonus, with a floor of 0.25. A bonus of 0.2 gives 1.2, so
      // an every of 1.2 s becomes 1 s. With no cast stats the haste is 1.
      var haste = Mathf.Max(.25f, 1 + (GemCast.With(e)?.Get(Stat.SkillSpeedPct, GemCast.Scope(e)) ?? 0));
      var b = new Brand {
        E = e, Id = d.Id, Dmg = dmg,
        Pos = at, Until = Time.time + GemCast.Duration(e, d.P("duration"), GemCast.Scope(e)),
        Every = d.P("every") / haste,
      };
      // The first act comes after at most 0.5 s: with Every 1 it fires 0.5 s after the cast.
      b.Next = Time.time + Mathf.Min(.5f, b.Every);
      Casts++;
      // The aimed target is used only if it is alive, hostile and not already branded by this
      // spell; otherwise the nearest free enemy within attach of the aimed point is used.
      var host = ev.Target != null && !ev.Target.IsDead() && GemRuntime.Enemy(ev.Target, me) && !Taken(ev.Target, d.Id)
        ? ev.Target : Free(at, d.P("attach"), me, d.Id);
      var land = host != null ? host.GetCenterPoint()
        : Floor.Under(at + Vector3.up, 2f, 6f) + Vector3.up * .3f;
      BrandLooks.Play(BrandLooks.Look.Jump, triggered ? me.GetCenterPoint() : SpellGems.Tip(me), Vector3.up, 1f, Kind(d.Id), null, 0f, 0, land);
      BrandLooks.Play(BrandLooks.Look.Cast, land, Vector3.up, 1f, Kind(d.Id), null, 0f, 0);
      // Added before Life starts, because Life runs only while the brand is in the list.
      out_.Add(b);
      if (host != null) Hold(b, host); else Ground(b);
      SpellLooks.Runner.Go(Life(b, me));
    }

    static void Hold(Brand b, Character c) {
      // A new key for each hold lets the looks of an earlier hold or ground be ended on their own.
      b.Host = c; b.Pos = c.transform.position; b.Key = key++;
      Holds++;
      BrandLooks.Play(BrandLooks.Look.Mark, c.transform.position, Vector3.up, b.Stacks, Kind(b.Id), c, b.Until - Time.time, b.Key);
    }

    static void Ground(Brand b) {
      b.Host = null; b.Key = key++;
      Grounded++;
      // Snaps the position to the floor and records it in GroundAt for outside readers.
      b.Pos = Floor.Under(b.Pos + Vector3.up, 2f, 6f);
      GroundAt = b.Pos;
      BrandLooks.Play(BrandLooks.Look.Ground, b.Pos, Vector3.up, b.Stacks, Kind(b.Id), null, b.Until - Time.time, b.Key);
    }

    // the host is gone: its brands end and leave the list, which frees the
    // enemy and the cap.
    internal static void Drop(Character host) {
      // ToList copies the matches so the list can be changed inside the loop; each removed brand's
      // Life stops at its next poll.
      foreach (var b in out_.Where(x => x.Host == host).ToList()) { End(b); out_.Remove(b); }
    }

    static void End(Brand b) {
      if (b != null) BrandLooks.Play(BrandLooks.Look.End, b.Pos, Vector3.up, 0, Kind(b.Id), null, 0f, b.Key);
    }

    // bumped by ClearAll so that running lives stop
    static int swept;

    // The brand's whole life, on SpellLooks' runner: it follows its host, jumps
    // or falls to the ground when the host dies, takes an enemy from the ground,
    // acts when its clock is due, and ends when the time is up.
    static IEnumerator Life(Brand b, Player me) {
      var d = b.E.Def;
      // Captures the generation; ClearAll bumps swept, and the loop ends at the next poll.
      int gen = swept;
      while (me != null && Time.time < b.Until && out_.Contains(b) && gen == swept) {
        if (b.Host != null && !b.Host.IsDead()) b.Pos = b.Host.transform.position;
        else if ((object)b.Host != null) {
          End(b);
          if (b.Id == Rot)
            b.Stacks = Mathf.FloorToInt(b.Stacks * GemCatalog.Value(d, "keep", b.E.Rank));
          var n = Free(b.Pos, d.P("attach"), me, b.Id);
          if (n != null) {
            BrandLooks.Play(BrandLooks.Look.Jump, b.Pos + Vector3.up, Vector3.up, 1f, Kind(b.Id), null, 0f, 0, n.GetCenterPoint());
            if (b.Id == Rot) { Jumps++; LastJumpStacks = b.Stacks; }
            Rehold++;
            Hold(b, n);
          }
          else Ground(b);
        }
        else {
          // ground hold: take the first free enemy that comes into attach range
          var n = Free(b.Pos, d.P("attach"), me, b.Id);
          // Ends the ground look under the old key before Hold issues a new one.
          if (n != null) { End(b); Hold(b, n); }
        }
        // A ground brand never acts. Its Next stays in the past, so it acts on the first poll
        // after it takes an enemy.
        if (b.Host != null && !b.Host.IsDead() && Time.time >= b.Next) {
          // Next counts from now rather than from the old Next, so polling delay pushes later acts
          // back instead of catching up.
          b.Next = Time.time + b.Every;
          Activate(b, me);
        }
        // Acts can come up to about 0.1 s late because of this poll interval.
        yield return new WaitForSeconds(.1f);
      }
      // Every exit path ends the looks and removes the brand, whatever the reason the loop
      // stopped.
      End(b);
      out_.Remove(b);
    }

    // Fire: a stone falls near the host and bursts after StoneFall.
    // Rot: one stack per turn, up to the cap, then a poison tick for the stacks.
    static void Activate(Brand b, Player me) {
      var d = b.E.Def;
      var host = b.Host;
      if (b.Id == Fire) {
        // Picks a random landing spot within 0.8 m of the host on the ground plane.
        var offset = UnityEngine.Random.insideUnitCircle * .8f;
        var at = Floor.Under(host.transform.position + new Vector3(offset.x, 1f, offset.y), 2f, 6f);
        var r = GemCast.Radius(b.E, d.P("radius"));
        BrandLooks.Play(BrandLooks.Look.Strike, at, Vector3.up, r, 0, null, 0f, 0);
        SpellLooks.Runner.Go(Fall(b, me, at, r));
      } else {
        // Adds one stack, capped at the rounded stacks number and at least 1. With a cap of 10, a
        // brand at 10 stays at 10.
        b.Stacks = Mathf.Min(Mathf.Max(1, Mathf.RoundToInt(d.P("stacks"))), b.Stacks + 1);
        var dmg = b.Dmg;
        // Scales the cast damage by the stack count, so 4 stacks make it four times larger, before
        // GemCast.Periodic adjusts it.
        dmg.Modify((float)b.Stacks);
        GemCast.Periodic(ref dmg, b.E);
        GemHits.DealPeriodic(host, me, dmg, HitData.HitType.Poisoned, b.E);
        RotTicks++;
        BrandLooks.Play(BrandLooks.Look.Pulse, host.GetCenterPoint(), Vector3.up, b.Stacks, 1, null, 0f, b.Key);
      }
    }

    static IEnumerator Fall(Brand b, Player me, Vector3 at, float r) {
      // Waits out the stone's fall, which matches the Strike look. After that it checks only that
      // the player still exists, not the brand.
      yield return new WaitForSeconds(StoneFall);
      if (me == null) yield break;
      Strikes++;
      foreach (var c in GemRuntime.EnemiesNear(at, r, me)) {
        // Every enemy within r takes the full cast damage, with the hit coming from 3 m above the
        // landing point.
        GemHits.Deal(c, me, b.Dmg, at + Vector3.up * 3f, b.E, 0f, true);
        StrikeHits++;
      }
    }

    // a zone change ends every brand at once; the running lives see the
    // generation change and stop.
    internal static void ClearAll() {
      // Bumped before the list is cleared, so every Life still running sees a new generation.
      swept++;
      foreach (var b in out_) End(b);
      out_.Clear();
      BrandLooks.ClearAll();
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    static class Exit {
      /// <summary>
      /// Clears the list without playing End looks; running lives then stop because their brand is
      /// gone from the list.
      /// </summary>
      static void Prefix() { out_.Clear(); }
    }
  }
}
