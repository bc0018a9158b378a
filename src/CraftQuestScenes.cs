/*
 * Turns the local player's situation into quest credit for scene-style tasks: wearing self-made
 * armor through a whole day while taking a hit, spending a wet night under a roof near a recently
 * built piece, placing covered roof pieces, cooking far from a recorded point, and refuelling a
 * new fire. Tick is driven with a frame delta and keeps its counters in CP.Work under keys
 * prefixed by the quest serial. Hurt, NewRoof and RemoteFire are entry points called from
 * elsewhere. The Fireplace patch passes the fuel level from Prefix to Postfix and sends credit to
 * the fire's creator through the outbox.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace PassiveTree
{
  public static class CraftQuestScenes
  {
    static Player Me { get { return Player.m_localPlayer; } }
    static CraftProgress CP
    {
      get { return Progress.Current == null ? null : Progress.Current.Craft; }
    }
    /// <summary>
    /// Keys are prefixed with the quest serial, so the "elapsed", "hurt" or "night-time" counters
    /// of one quest never collide with those of another quest.
    /// </summary>
    static string K(CraftQuestJournal.Active q)
    {
      return "q:" + q.Serial + ":";
    }
    static double Now { get { return ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds(); } }
    static ZDO Z(Component c)
    {
      var z = c == null ? null : c.GetComponent<ZNetView>();
      return z != null && z.IsValid() ? z.GetZDO() : null;
    }
    static void Give(string prof, string action, int count = 1)
    {
      CraftWorkCredit.Give(Me, new CraftWork(prof, action, "", count));
    }
    public static void Tick(double dt)
    {
      if (Me == null || CP == null || !CP.Balanced) return;
      var last = CP.Work.Get("scene.tick");
      CP.Work.Set("scene.tick", Now);
      // A gap of more than 3 seconds since the last tick, such as a pause or a load, voids the
      // current dry night. This runs before the dt guard so that the long frame that follows is
      // still noticed.
      if (last > 0 && Now - last > 3)
      {
        CraftQuestJournal.Active pending;
        CraftTaskSpec ps;
        if (CraftQuestEvents.Current("builder", "dry-night", out pending, out ps))
          CP.Work.Set(K(pending) + "valid-night", 0);
      }
      // Frames with no time or more than 3 seconds are dropped, so a stall cannot add a large
      // chunk to the elapsed or night counters.
      if (dt <= 0 || dt > 3) return;
      {
        CraftQuestJournal.Active q;
        CraftTaskSpec ts;
        if (CraftQuestEvents.Current("armorer", "own-armor-day", out q, out ts))
        {
          // Qualifying armor is equipped, crafted by this player, stamped with a made id and a
          // made time no earlier than the quest start, and its recipe needs armorer equipment.
          var item = Me.GetInventory().GetAllItems().FirstOrDefault(i =>
          {
            string raw;
            double made;
            var space = i.m_customData;
            return i.m_equipped && CraftAttributes.IsArmor(i.m_shared) &&
              i.m_crafterID == Me.GetPlayerID() &&
              space.ContainsKey("pt.work.made.id") &&
              space.TryGetValue("pt.work.made", out raw) &&
              double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out made) &&
              made >= CP.Work.Get(K(q) + "start") &&
              ObjectDB.instance.GetRecipe(i) != null &&
              CraftEquipment.Has(ObjectDB.instance.GetRecipe(i), "armorer");
          });
          // Taking the armor off or dying restarts the whole day.
          if (item == null || Me.IsDead())
          {
            CP.Work.Set(K(q) + "elapsed", 0); CP.Work.Set(K(q) + "hurt", 0); q.Objects.Clear();
          }
          else
          {
            var id = item.m_customData["pt.work.made.id"];
            // Switching to a different qualifying piece restarts the count, so the day must be
            // spent in one item.
            if (q.Objects.Count > 0 && !q.Objects.Contains(id))
            {
              CP.Work.Set(K(q) + "elapsed", 0); CP.Work.Set(K(q) + "hurt", 0); q.Objects.Clear();
            }
            q.Objects.Add(id);
            var e = CP.Work.Get(K(q) + "elapsed") + dt;
            CP.Work.Set(K(q) + "elapsed", e);
            // Example: with a day length of 1800 s, 1800 s of continuous wear plus a recorded hit
            // gives credit.
            if (e >= EnvMan.instance.m_dayLengthSec && CP.Work.Get(K(q) + "hurt") > 0)
              Give("armorer", "own-armor-day", 1);
          }
        }
      }

      var night = EnvMan.IsNight();
      {
        CraftQuestJournal.Active q;
        CraftTaskSpec ts;
        if (CraftQuestEvents.Current("builder", "dry-night", out q, out ts))
        {
          var key = K(q);
          // "was" holds the night state from the previous tick, so the two checks below see night
          // starting and night ending.
          var was = CP.Work.Get(key + "night") > 0;
          if (night && !was) CP.Work.Set(key + "valid-night", 1);
          if (night)
          {
            float ch;
            bool roof;
            Cover.GetCoverForPoint(Me.transform.position + Vector3.up, out ch, out roof);
            // The shelter must be near a piece of this player's, within 15 m, whose placed stamp
            // is no earlier than the floored quest start; a piece with no ZDO has a null stamp,
            // and the comparison is then false.
            var owned = WearNTear.GetAllInstances().Any(w =>
            {
              if (w == null)
                return false;
              long? creator = w.GetComponent<Piece>()?.GetCreator();
              if (creator != Me.GetPlayerID())
                return false;
              double? placed = Z(w) == null ? null : (double?)Z(w).GetLong("pt.work.placed");
              double lower = Math.Floor(CraftWorkRuntime.StartOf(q));
              return placed >= lower && Vector3.Distance(w.transform.position, Me.transform.position) < 15;
            });
            // Any single tick without roof, cover of at least 0.8, a nearby owned piece, rain, or
            // with the player dead voids the night.
            if (!roof || ch < 0.8f || !owned || !EnvMan.IsWet() || Me.IsDead())
              CP.Work.Set(key + "valid-night", 0);
            CP.Work.Set(key + "night-time", CP.Work.Get(key + "night-time") + dt);
          }
          if (!night && was)
          {
            // Example: with a day length of 1800 s the player needs at least 360 s of night time
            // on valid ticks.
            if (CP.Work.Get(key + "valid-night") > 0 &&
                CP.Work.Get(key + "night-time") >= EnvMan.instance.m_dayLengthSec * 0.2)
              Give("builder", "dry-night", 1);
            CP.Work.Set(key + "night-time", 0);
          }
          CP.Work.Set(key + "night", night ? 1 : 0);
        }
      }
      // The dawn reset runs for every player on the night-to-day edge, whether or not a quest is
      // active.
      if (CP.Work.Get("night.was") > 0 && !night) CraftWorkRuntime.Reset("dawn");
      CP.Work.Set("night.was", night ? 1 : 0);
    }
    public static void Hurt()
    {
      CraftQuestJournal.Active q;
      CraftTaskSpec ts;
      // The hit counts only while the wear timer is running (elapsed above zero).
      if (CraftQuestEvents.Current("armorer", "own-armor-day", out q, out ts) &&
          CP.Work.Get(K(q) + "elapsed") > 0)
        CP.Work.Set(K(q) + "hurt", 1);
    }
    public static void NewRoof(Piece piece)
    {
      {
        CraftQuestJournal.Active q;
        CraftTaskSpec ts;
        // Pieces whose ZDO is marked as reused never count as new roofs.
        if (Z(piece) != null && Z(piece).GetInt("pt.work.reused") > 0) return;
        if (Me == null || piece.GetCreator() != Me.GetPlayerID() ||
            !Utils.GetPrefabName(piece.gameObject).ToLowerInvariant().Contains("roof") ||
            !CraftQuestEvents.Current("builder", "roof", out q, out ts)) return;
        float ch; bool covered;
        // Cover is sampled 1 m below the piece, so the roof has to shelter the space under it.
        Cover.GetCoverForPoint(piece.transform.position - Vector3.up, out ch, out covered);
        // Objects.Add fails on an id it already holds, so each roof piece gives credit once per
        // quest.
        if (covered && ch >= 0.8f && q.Objects.Add(CraftWorkCredit.Id(piece)))
        {
          CP.Work.Set("quest-piece:" + CraftWorkCredit.Id(piece), 1);
          Give("builder", "roof", 1);
        }
      }
    }
    public static void RemoteFire(long owner, CookingStation station, string dish)
    {
      {
        CraftQuestJournal.Active q;
        CraftTaskSpec ts;
        if (Me == null || owner != Me.GetPlayerID() ||
            !CraftQuestEvents.Current("cook", "remote-own-fire", out q, out ts) ||
            station.GetComponent<Piece>()?.GetCreator() != owner) return;
        var key = K(q);
        // The origin is read from the quest's stored x, y and z values. Example: a station 600 m
        // from that point gives credit, while one at 499 m does not.
        var origin = new Vector3((float)CP.Work.Get(key + "x"), (float)CP.Work.Get(key + "y"),
          (float)CP.Work.Get(key + "z"));
        if (Vector3.Distance(station.transform.position, origin) >= 500) Give("cook", "remote-own-fire", 1);
      }
    }
    [HarmonyPatch(typeof(Fireplace), "RPC_AddFuel")]
    static class LightFueled
    {
      static void Prefix(Fireplace __instance, out float __state)
      {
        // MaxValue is the fallback, so if the fuel cannot be read, no later value counts as an
        // increase.
        __state = float.MaxValue;
        try { __state = Z(__instance) == null ? float.MaxValue : Z(__instance).GetFloat(ZDOVars.s_fuel); }
        catch (Exception e) { Guard.Report("огонь: учёт заправки", e); }
      }
      static void Postfix(Fireplace __instance, float __state)
      {
        try { Fueled(__instance, __state); }
        catch (Exception e) { Guard.Report("огонь: учёт заправки", e); }
      }
      static void Fueled(Fireplace __instance, float __state)
      {
        var z = Z(__instance);
        // Only the ZDO owner counts, and only when fuel actually rose above the level read before
        // the RPC, on a fire that was not reused.
        if (z == null || !z.IsOwner() || z.GetFloat(ZDOVars.s_fuel) <= __state ||
            z.GetInt("pt.work.reused") > 0) return;
        var owner = __instance.GetComponent<Piece>() == null ? 0 :
          __instance.GetComponent<Piece>().GetCreator();
        // A fire with no Piece or no creator gives no credit.
        if (owner == 0) return;
        var e = CraftWorkCredit.Context(null, "builder", "new-light-fuel",
          Utils.GetPrefabName(__instance.gameObject), 1, __instance);
        e.Facts.Add("placed:" + z.GetLong("pt.work.placed").ToString());
        CraftWorkOutbox.Give(__instance, owner, e);
      }
    }
  }
}
