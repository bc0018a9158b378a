using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Bases = PassiveTree.Encounters.Towns.Bases;
using CreatureLevels = PassiveTree.Encounters.Towns.CreatureLevels;

namespace PassiveTree.Encounters;

/// <summary>Bonus encounter away from the capital: Sigrid stops near a base that has
/// been active recently. Decided once per day; the spot she lands on sets her level.
/// One stop per world at a time.</summary>
public class SigridDirector : MonoBehaviour
{
    /// <summary>
    /// Keyed by visit id: when a visit was flagged as leaving, so the object lingers about two
    /// seconds before it is destroyed.
    /// </summary>
    static readonly Dictionary<string, double> leftAt = new Dictionary<string, double>();
    /// <summary>
    /// Visit ids whose arrival message this client has shown, so the owner sees it once per visit
    /// rather than every tick.
    /// </summary>
    static readonly HashSet<string> told = new HashSet<string>();
    static readonly List<ZDO> found = new List<ZDO>();

    internal static bool Paused;
    internal static int Rolls;

    float nextServer;
    float nextClient;

    /// <summary>
    /// Two timers: the server schedule every 5 seconds, the map pin every second. Each tick is
    /// caught on its own so one failing does not stop the other.
    /// </summary>
    void Update()
    {
        if (Time.time >= nextServer)
        {
            nextServer = Time.time + 5;
            try { ServerTick(); }
            catch (Exception e) { LogOnce.Say("[Сигрид]", "сервер: " + e.Message, true); }
        }
        if (Time.time >= nextClient)
        {
            nextClient = Time.time + 1;
            try { ClientTick(); }
            catch (Exception e) { LogOnce.Say("[Сигрид]", "отметка: " + e.Message, true); }
        }
    }

    internal sealed class Visit
    {
        public Vector3 Pos;
        public ZDOID Zdo;
        public int Serial;
        public string Id => "sig-" + Serial.ToString(CultureInfo.InvariantCulture);
        public HashSet<long> Owners = new HashSet<long>();
    }

    internal static Visit Read()
    {
        // Field layout: x, z, serial, ZDO user id, ZDO id, then optional owners joined by '_'.
        // Fewer than five fields reads as no visit.
        string[] p = EncounterWorld.Key("pov_sig_visit");
        if (p == null || p.Length < 5) return null;
        // The stored position has no height; y is 0, so only XZ distances should be taken from
        // Pos.
        Visit v = new Visit { Pos = new Vector3(EncounterWorld.PF(p[0]), 0, EncounterWorld.PF(p[1])), Serial = (int)EncounterWorld.PL(p[2]), Zdo = EncounterWorld.ParseId(p[3], p[4]) };
        if (p.Length > 5)
            foreach (string s in p[5].Split('_'))
            {
                long o = EncounterWorld.PL(s);
                // A zero id, which Arrive writes when the base has no owners, is skipped, so such
                // a visit has an empty owner set.
                if (o != 0) v.Owners.Add(o);
            }
        return v;
    }

    /// <summary>
    /// Missing or unparsable keys fall back to def.
    /// </summary>
    static int IntKey(string name, int def)
    {
        return WorldKeys.Get(name, out string s) && int.TryParse(s, out int n) ? n : def;
    }

    // ------------------------------------------------------------------ server

    void ServerTick()
    {
        if (!EncounterWorld.IsServer || ZoneSystem.instance == null || WorldGenerator.instance == null || ObjectDB.instance == null || EnvMan.instance == null) return;
        Bases.Touch();
        if (Tunables.Of("sigrid.on") <= 0f || Paused) return;

        // The owe queue is served in Step before any new roll: a base still owed a
        // visit comes first.
        Step();
    }

    /// <summary>One pass of the schedule. Called every few seconds, but it does
    /// nothing until the day turns.</summary>
    internal static void Step()
    {
        int today = EncounterWorld.Day;
        // First time we see the world: start the clock, otherwise she would walk in the
        // day the mod is installed.
        if (!WorldKeys.Has("pov_sig_wait")) WorldKeys.Set("pov_sig_wait " + (today + Mathf.RoundToInt(Tunables.Of("sigrid.pause-days"))));
        // Only the copy named by the visit stays; extra copies are removed.
        Sweep();
        SigridDirector.Visit v = Read();
        if (v != null) { Watch(v, today); return; }

        // A base still owed a visit is served before a new roll.
        string owe;
        // While a debt is open no roll happens, and pov_sig_day is not advanced, so a base whose
        // spot keeps failing blocks new rolls until it is served or drops out.
        if (WorldKeys.Get("pov_sig_owed", out owe) && owe.Length > 0) { TryVisit(owe); return; }
        // Once a day.
        if (today <= IntKey("pov_sig_day", -1)) return;
        if (today < IntKey("pov_sig_wait", 0)) return;
        Roll(today);
    }

    /// <summary>The daily dice, seeded from the world seed and the day, so the same
    /// day always rolls the same.</summary>
    internal static bool Roll(int today)
    {
        WorldKeys.Set("pov_sig_day " + today);
        Rolls++;
        // Same seed and day give the same hit and the same pick, provided the base list comes back
        // in the same order.
        System.Random rng = new System.Random(EncounterWorld.WorldSeed ^ (today * 486187739) ^ 20903);
        bool hit = rng.NextDouble() < Tunables.Of("sigrid.chance");
        List<Bases.Base> all = Bases.Scan(Tunables.Of("sigrid.bed-merge"), Mathf.RoundToInt(Tunables.Of("sigrid.active-days")));
        List<Bases.Base> active = all.FindAll(b => b.Active);
        Plugin.Log?.LogInfo($"[Сигрид] день {today}: бросок {(hit ? "да" : "нет")}, активных баз {active.Count}");
        if (!hit || active.Count == 0) return false;

        // Bases with someone online are drawn first; otherwise any active base.
        List<Bases.Base> online = active.FindAll(x => x.Online);
        // Only when no active base has a player online does the draw fall back to all active
        // bases.
        List<Bases.Base> drawn = online.Count > 0 ? online : active;
        Bases.Base pick = drawn[rng.Next(drawn.Count)];
        // The debt is written before the attempt, so if no spot is found now, Step retries it on
        // later passes.
        WorldKeys.Set("pov_sig_owed " + pick.Id);
        TryVisit(pick.Id);
        return true;
    }

    /// <summary>Spawns her for the base she owes. If that base is gone or no longer
    /// active the debt is dropped; if no spot is found it stays for a later pass.</summary>
    static void TryVisit(string baseId)
    {
        Bases.Base b = Bases.Scan(Tunables.Of("sigrid.bed-merge"), Mathf.RoundToInt(Tunables.Of("sigrid.active-days"))).Find(x => x.Id == baseId);
        if (b == null || !b.Active)
        {
            WorldKeys.Remove("pov_sig_owed");
            Plugin.Log?.LogInfo("[Сигрид] база ушла - визит отменён");
            return;
        }

        string why;
        // The debt clears only on a successful spawn; a failed spot keeps it for the next pass.
        if (Arrive(b, out why) != null) WorldKeys.Remove("pov_sig_owed");
    }

    internal static ZDO Arrive(Bases.Base b, out string reason)
    {
        // The serial is committed only after a spawn succeeds, so a failed attempt reuses the same
        // number and seed.
        int serial = IntKey("pov_sig_serial", 0) + 1;
        // Seeded by serial and day, so a retry on another day tries different spots.
        System.Random rng = new System.Random(EncounterWorld.WorldSeed ^ (serial * 92821) ^ EncounterWorld.Day);

        Vector3? at = Spot(b, rng, out reason);
        if (at == null)
        {
            LogOnce.Say("[Сигрид]", "визит ждёт: " + reason, false);
            return null;
        }

        Vector3 spot = at.Value;
        // Her level follows the spot, never below the world's reach.
        int level = Mathf.Max(EncounterWorld.PlaceLevel(spot), WorldReach.Level);
        Vector3 toBase = b.Center - spot; toBase.y = 0;
        // Faces the base centre; when it is within 0.1 m on the ground plane, the direction is
        // undefined and yaw 0 is used.
        ZDO z = EncounterWorld.Create("PoV_Sigrid", spot, toBase.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toBase).eulerAngles.y : 0);
        string id = "sig-" + serial.ToString(CultureInfo.InvariantCulture);
        z.Set("pt.enc.id", id);
        z.Set("pt.enc.lvl", level);
        z.Set("pt.enc.state", 0);
        z.Set("pt.sig.arrive", ZNet.instance.GetTime().Ticks);
        z.Set("pt.sig.owners", b.OwnersText());
        z.Set("pt.sig.base", b.Id);
        z.Set("pt.sig.basepos", b.Center);
        Sigrid.RollStock(z, spot, level, id, rng);

        WorldKeys.Set("pov_sig_serial " + serial);
        // Owners are written as "0" when the base has none, which Read turns back into an empty
        // set.
        WorldKeys.Set("pov_sig_visit " + EncounterWorld.F(spot.x) + " " + EncounterWorld.F(spot.z) + " " + serial + " " +
            z.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + " " + z.m_uid.ID.ToString(CultureInfo.InvariantCulture) + " " +
            (b.Owners.Count > 0 ? b.OwnersText() : "0"));

        Plugin.Log?.LogInfo($"[Сигрид] {id} ур.{level} у базы {b.Id} ({b.Beds} кроватей) в ({spot.x:0},{spot.z:0})");
        reason = "";
        return z;
    }

    /// <summary>Places a visit right here: the old visit ends and a new one is born
    /// under a fresh serial, owned by nobody.</summary>
    internal static ZDO ArriveHere(Vector3 at, float yaw)
    {
        Visit old = Read();
        // Ending the old visit also restarts the pause, so pov_sig_wait counts from today.
        if (old != null) End(old, ZDOMan.instance.GetZDO(old.Zdo), EncounterWorld.Day);
        WorldKeys.Remove("pov_sig_owed");

        int serial = IntKey("pov_sig_serial", 0) + 1;
        int level = Mathf.Max(EncounterWorld.PlaceLevel(at), WorldReach.Level);
        System.Random rng = new System.Random(EncounterWorld.WorldSeed ^ (serial * 92821) ^ EncounterWorld.Day);
        ZDO z = EncounterWorld.Create("PoV_Sigrid", at, yaw);
        string id = "sig-" + serial.ToString(CultureInfo.InvariantCulture);
        z.Set("pt.enc.id", id);
        z.Set("pt.enc.lvl", level);
        z.Set("pt.enc.state", 0);
        z.Set("pt.sig.arrive", ZNet.instance.GetTime().Ticks);
        // No owners: nobody gets the pin from afar or the arrival message.
        z.Set("pt.sig.owners", "");
        z.Set("pt.sig.base", "dev");
        z.Set("pt.sig.basepos", at);
        Sigrid.RollStock(z, at, level, id, rng);
        WorldKeys.Set("pov_sig_serial " + serial);
        WorldKeys.Set("pov_sig_visit " + EncounterWorld.F(at.x) + " " + EncounterWorld.F(at.z) + " " + serial + " " +
            z.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + " " + z.m_uid.ID.ToString(CultureInfo.InvariantCulture) + " " + "0");
        return z;
    }

    internal static Vector3? Spot(Bases.Base b, System.Random rng, out string reason)
    {
        reason = "";

        // A raid near the base blocks the visit outright.
        RandEventSystem e = RandEventSystem.instance;
        // Both the running and the forced event are checked, with a 60 m margin beyond the event
        // range.
        foreach (RandomEvent r in new[] { e?.m_randomEvent, e?.m_forcedEvent })
            if (r != null && Utils.DistanceXZ(r.m_pos, b.Center) < r.m_eventRange + 60)
            { reason = "raid"; return null; }

        // maxR is kept at least 1 above minR, so the ring never collapses or inverts.
        float minR = Tunables.Of("sigrid.min"), maxR = Mathf.Max(minR + 1, Tunables.Of("sigrid.max"));
        int island = 0, built = 0, ward = 0, loc = 0;
        // Up to 48 random points on the ring; the first one that passes every check wins, in this
        // order.
        for (int tries = 0; tries < 48; tries++)
        {
            float ang = (float)(rng.NextDouble() * Math.PI * 2);
            float dist = Mathf.Lerp(minR, maxR, (float)rng.NextDouble());
            Vector3 c = b.Center + new Vector3(Mathf.Cos(ang) * dist, 0, Mathf.Sin(ang) * dist);

            // Each check failure counts toward the reason text; failed ground and an obstruction
            // share one counter.
            if (!EncounterWorld.Land(c, 2.5f, 1.2f, out float h)) { island++; continue; }

            if (EncounterWorld.NearLocation(c, 15)) { loc++; continue; }
            if (!Encounter.Generated(c) || Encounter.Obstructed(c, 4, false)) { island++; continue; }

            // Wards of the base's own owners don't count; anyone else's does.
            bool strange = false, held = false;
            foreach (ZDO z in EncounterWorld.ZdosNear(c, 64))
            {
                // Any player piece or fire within 8 m rejects the spot, whoever built it.
                if (Utils.DistanceXZ(z.GetPosition(), c) < 8 && (EncounterWorld.PlayerPiece(z) || EncounterWorld.Fire(z))) { strange = true; break; }
                if (EncounterWorld.WardOver(z, c, out long ward2) && !b.Owners.Contains(ward2)) { held = true; break; }
            }
            if (strange) { built++; continue; }
            if (held) { ward++; continue; }

            c.y = h;
            return c;
        }
        reason = $"no ground (water/slope {island}, built/fire {built}, others' wards {ward}, locations {loc})";
        return null;
    }

    // ------------------------------------------------------------ leaving time

    static void Watch(Visit v, int today)
    {
        ZDO z = ZDOMan.instance.GetZDO(v.Zdo);
        if (z == null)
        {
            End(v, null, today);
            return;
        }

        if (z.GetInt("pt.enc.state", 0) == 1)
        {
            if (leftAt.TryGetValue(v.Id, out double since))
            {
                // Waits at least 2 seconds of world time after leaving state was set before
                // removing her.
                if (EncounterWorld.Now - since < 2) return;
                leftAt.Remove(v.Id);
            }
            End(v, z, today);
            return;
        }

        // The state is set and the time stored here, but destruction waits for a later pass,
        // giving clients time to see the leaving overlay.
        if (!StayOver(z)) return;

        z.Set("pt.enc.state", 1);
        leftAt[v.Id] = EncounterWorld.Now;
        Plugin.Log?.LogInfo("[Сигрид] уходит " + v.Id);
    }

    static bool StayOver(ZDO zdo)
    {
        long arrivedTicks = zdo.GetLong("pt.sig.arrive", 0);
        // Arrival ticks are turned back into world seconds to get her arrival day.
        int arrivedDay = EnvMan.instance.GetDay(new DateTime(arrivedTicks).Subtract(new DateTime(0)).TotalSeconds);
        // A missing arrival time (0) counts as overstayed. Stay is at least one day: arrival on
        // day 10 with 3 stay days leaves from day 13.
        return !(arrivedTicks > 0 && (EncounterWorld.Day - arrivedDay) < Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("sigrid.stay-days"))));
    }

    static void End(Visit v, ZDO zdo, int today)
    {
        WorldKeys.Remove("pov_sig_visit");
        // The pause runs from the day she leaves, not from when she arrived.
        WorldKeys.Set("pov_sig_wait " + (today + Mathf.RoundToInt(Tunables.Of("sigrid.pause-days"))));

        if (zdo != null) EncounterWorld.Destroy(zdo);
    }

    static bool Leaving(Visit v)
    {
        ZDO z = ZDOMan.instance?.GetZDO(v.Zdo);
        return z != null && z.GetInt("pt.enc.state", 0) == 1;
    }

    // ------------------------------------------------------------------ sweep

    static float nextSweep;

    static void Sweep()
    {
        if (Time.time < nextSweep || ZDOMan.instance == null) return;
        nextSweep = Time.time + 30;
        found.Clear();
        ZdoRegistry.Of("PoV_Sigrid", found);
        // With no visit recorded, keep is None, so every copy is destroyed.
        ZDOID keep = Read()?.Zdo ?? ZDOID.None;
        int extra = 0;
        foreach (ZDO z in found)
        {
            if (z == null || !z.IsValid() || z.m_uid == keep) continue;
            EncounterWorld.Destroy(z);
            extra++;
        }
        if (extra > 0) Plugin.Log?.LogInfo($"[Сигрид] убрано лишних стоянок: {extra}");
    }

    /// <summary>Runs the sweep right now instead of waiting for its 30-second timer.</summary>
    internal static void SweepNow()
    {
        nextSweep = 0;
        Sweep();
    }

    // -------------------------------------------------------------- client pin

    void ClientTick()
    {
        Player p = Player.m_localPlayer;
        if (p == null || Minimap.instance == null) return;

        Visit v = Read();
        // Called before the null check, so when no visit exists the existing pin is dropped as
        // well.
        Pins.Drop(Pins.Kind.Pedlar, v?.Id);

        if (v == null) return;

        // Her owners see the pin from anywhere; everyone else only within discovery range.
        bool know = v.Owners.Contains(p.GetPlayerID());

        // 1e9 stands in for unlimited range for owners.
        Pins.Note(Pins.Kind.Pedlar, v.Id, v.Pos, know ? 1e9f : Tunables.Of("sigrid.discover"),
            Sigrid.Title, false, false, Leaving(v) ? Pins.Overlay.Left : Pins.Overlay.Camp, false);

        if (know && told.Add(v.Id))
            p.Message(MessageHud.MessageType.Center, L.Id("enc.sig.arrived", "Sigrid Far-Road has come to your home"), 0, null, false);
    }
}
