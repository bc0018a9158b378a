/*
 * Runs the pedlar's visits on the server and her map mark on every client. Update calls ServerTick
 * every 5 s and ClientTick every 1 s. Step sweeps stray camps, then either watches the open visit
 * or retries an owed base or rolls the day's chance. All state lives in world keys (pov_sig_visit,
 * _day, _wait, _owed, _serial), so each method rereads it through Read instead of holding it. A
 * visit runs Roll, TryVisit, Arrive (Spot picks the ground), Watch and StayOver, then state 1,
 * then End, which clears the visit and sets the next wait.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;


namespace PassiveTree.Encounters;

/// <summary>
/// The pedlar who walks up to your home.  Rolls once a day for a visit to an active base, places her camp
/// in a ring around it, watches her stay and keeps exactly one camp per world.  Instance ids are 'sig-N'.
/// </summary>
public class SigridDirector : MonoBehaviour
{
    /// <summary>
    /// Network time at which each instance id was marked as leaving. It lives only in memory, so
    /// after a reload a camp already in state 1 has no entry and ends at the next pass.
    /// </summary>
    private static readonly Dictionary<string, double> leftAt = new Dictionary<string, double>();
    /// <summary>
    /// Instance ids whose arrival message the local player has already seen, so ClientTick shows it
    /// once per id per session.
    /// </summary>
    private static readonly HashSet<string> told = new HashSet<string>();
    /// <summary>
    /// Reused buffer for Sweep's camp list, cleared before every fill.
    /// </summary>
    private static readonly List<ZDO> found = new List<ZDO>();

    /// <summary>One visit as saved in the world keys: a place, the running number for her instance id, the ZDO
    /// of her camp, and the players who own the visited house.</summary>
    internal sealed class Visit
    {
        public Vector3 Pos;
        public int Serial;
        /// <summary>
        /// Serial 7 gives "sig-7". Invariant formatting keeps it equal to the pt.enc.id that Arrive
        /// writes.
        /// </summary>
        public string Id => "sig-" + Serial.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Only a hint: RecordOf replaces it when the camp answers under another uid.
        /// </summary>
        public ZDOID Zdo;
        public HashSet<long> Owners = new HashSet<long>();
    }

    private float nextServer;
    private float nextClient;

    /// <summary>
    /// When set, ServerTick still touches bases and follows the camp but skips Step. Rolls counts
    /// Roll calls this session.
    /// </summary>
    internal static bool Paused;
    internal static int Rolls;

    private void Update()
    {
        if (Time.time >= this.nextServer)
        {
            this.nextServer = Time.time + 5f;
            // An exception is logged and swallowed. The timer has already moved on, so the tick is
            // simply tried again 5 s later.
            try { this.ServerTick(); }
            catch (Exception ex) { LogOnce.Say("[Sigrid]", "server: " + ex.Message, true); }
        }
        if (Time.time >= this.nextClient)
        {
            this.nextClient = Time.time + 1f;
            try { this.ClientTick(); }
            catch (Exception ex) { LogOnce.Say("[Sigrid]", "pin: " + ex.Message, true); }
        }
    }

    /// <summary>
    /// Parses "x z serial user id [owners]". Fewer than five pieces means no visit. y is always 0,
    /// and unparsable numbers become 0 through PF/PL.
    /// </summary>
    internal static Visit Read()
    {
        string[] parts = EncounterWorld.Key("pov_sig_visit");
        if (parts == null || parts.Length < 5) return null;
        Visit v = new Visit { Pos = new Vector3(EncounterWorld.PF(parts[0]), 0f, EncounterWorld.PF(parts[1])),
            Serial = (int)EncounterWorld.PL(parts[2]), Zdo = EncounterWorld.ParseId(parts[3], parts[4]) };
        // Owners are joined with '_'. The "0" placeholder and bad parts parse to 0 and are
        // skipped, so an owner-less visit has an empty set.
        if (parts.Length > 5)
            foreach (string o in parts[5].Split('_'))
            {
                long player = EncounterWorld.PL(o);
                if (player != 0) v.Owners.Add(player);
            }
        return v;
    }

    /// <summary>Every writer goes through here so the owners and the ZDO id are never lost along the way.</summary>
    internal static void WriteVisit(Vector3 at, int serial, ZDOID id, string owners)
    {
        // Example: at (120.34, 0, -45), serial 3, uid 5:77, owners "11_22" gives "pov_sig_visit
        // 120.3 -45.0 3 5 77 11_22". Positions keep one decimal, and a missing owner list is
        // written as "0" so the sixth field always exists.
        WorldKeys.Set("pov_sig_visit " + EncounterWorld.F(at.x) + " " + EncounterWorld.F(at.z) + " " + serial
                      + " " + id.UserID.ToString(CultureInfo.InvariantCulture)
                      + " " + id.ID.ToString(CultureInfo.InvariantCulture) + " "
                      + (string.IsNullOrEmpty(owners) ? "0" : owners));
    }

    private static string OwnersOf(Visit v)
    {
        // Produces the same '_'-joined form that Read parses, or "0" for none.
        return v.Owners.Count > 0 ? string.Join("_", v.Owners) : "0";
    }

    /// <summary>The camp as it is NOW - found by its instance id when the saved ZDO id no longer answers; the new
    /// id is remembered (and saved on the server) for every later call.</summary>
    internal static ZDO RecordOf(Visit v)
    {
        if (v == null) return null;
        ZDO zdo = EncounterWorld.Record("PoV_Sigrid", v.Zdo, v.Id);
        // The saved uid no longer matches, but the camp was found by its instance id.
        if (zdo != null && zdo.m_uid != v.Zdo)
        {
            // Only the server rewrites the world key. A client just updates its own Visit copy.
            if (EncounterWorld.IsServer)
            {
                WriteVisit(v.Pos, v.Serial, zdo.m_uid, OwnersOf(v));
                Plugin.Log?.LogInfo($"[Sigrid] {v.Id}: the world was loaded - her record found by its id ({v.Zdo} -> {zdo.m_uid})");
            }
            v.Zdo = zdo.m_uid;
        }
        return zdo;
    }

    internal static void Follow()
    {
        Visit v = Read();
        ZDO zdo = RecordOf(v);
        if (zdo == null) return;
        // The camp lives in a persistent ZDO and saves its own position, so the pin moves with it.
        Vector3 at = zdo.GetPosition();
        // Moves within 1 m (XZ) are ignored, so the key is not rewritten on every 5 s tick.
        if (Utils.DistanceXZ(at, v.Pos) <= 1f) return;
        WriteVisit(at, v.Serial, zdo.m_uid, OwnersOf(v));
        Plugin.Log?.LogInfo($"[Sigrid] {v.Id} stands at {at.x:0},{at.z:0} now ({Utils.DistanceXZ(at, v.Pos):0} m from her visit's place) - the mark follows");
    }

    /// <summary>Did anyone build inside the camp - a player's piece or any fire within 8 m.</summary>
    internal static bool BuiltNear(Vector3 at)
    {
        // Uses the same 8 m reach and the same piece/fire tests as Spot.
        foreach (ZDO z in EncounterWorld.ZdosNear(at, 8f))
            if (EncounterWorld.PlayerPiece(z) || EncounterWorld.Fire(z)) return true;
        return false;
    }

    private static int IntKey(string name, int def)
    {
        // A missing or unparsable key gives the default. For example, pov_sig_day absent gives -1,
        // so day 0 can still roll.
        return WorldKeys.Get(name, out string v) && int.TryParse(v, out int n) ? n : def;
    }

    private void ServerTick()
    {
        if (!EncounterWorld.IsServer) return;
        // Step reads biomes, locations, prefabs and the day, so nothing runs until all four
        // systems exist.
        if (ZoneSystem.instance == null || WorldGenerator.instance == null || ObjectDB.instance == null || EnvMan.instance == null) return;
        Bases.Touch();
        Follow();
        // Scheduling stops here, but Touch and Follow above keep running while off or paused.
        if (Tunables.Of("sigrid.on") <= 0f || Paused) return;
        Step();
    }

    /// <summary>One deterministic pass.</summary>
    internal static void Step()
    {
        int today = EncounterWorld.Day;
        // The first pass in a world sets a wait of pause-days, so no roll can happen before today
        // + pause-days.
        if (!WorldKeys.Has("pov_sig_wait"))
            WorldKeys.Set("pov_sig_wait " + (today + Mathf.RoundToInt(Tunables.Of("sigrid.pause-days"))));
        // Sweep runs before Read, and RecordOf inside it keeps only the current visit's camp.
        Sweep();
        Visit v = Read();
        // An open visit blocks every new roll until Watch ends it.
        if (v != null) { Watch(v, today); return; }
        if (!Encounter.MayStart("Sigrid's visit")) return;

        // An owed base takes precedence over rolling. It is retried every pass until Arrive places
        // the camp or the base stops being active.
        if (WorldKeys.Get("pov_sig_owed", out string owed) && owed.Length > 0) { TryVisit(owed); return; }
        // One roll per day. If day 12 was rolled, the rest of day 12 is skipped, and day 13 rolls
        // once pov_sig_wait is at most 13.
        if (today <= IntKey("pov_sig_day", -1) || today < IntKey("pov_sig_wait", 0)) return;
        Roll(today);
    }

    internal static bool Roll(int today)
    {
        // The day is recorded before the outcome, so a miss or a world with no active base also
        // uses up the day.
        WorldKeys.Set("pov_sig_day " + today);
        Rolls++;
        // Seeded only by world seed and day, so every pass on the same day gives the same roll and
        // the same base choice.
        System.Random rng = new System.Random(EncounterWorld.WorldSeed ^ (today * 486187739) ^ 20903);
        // With sigrid.chance 0.25, a draw below 0.25 means a visit.
        bool hit = rng.NextDouble() < Tunables.Of("sigrid.chance");
        List<Bases.Base> active = Bases.Scan(Tunables.Of("sigrid.bed-merge"), Mathf.RoundToInt(Tunables.Of("sigrid.active-days")))
            .FindAll(b => b.Active);
        Plugin.Log?.LogInfo($"[Sigrid] day {today}: roll {(hit ? "yes" : "no")}, active bases {active.Count}");
        if (!hit || active.Count == 0) return false;
        // Bases with someone online are preferred; otherwise any active base is picked.
        List<Bases.Base> awake = active.FindAll(b => b.Online);
        List<Bases.Base> pool = awake.Count > 0 ? awake : active;
        Bases.Base target = pool[rng.Next(pool.Count)];
        // Saved before the attempt, so a failed placement is retried by Step on later passes.
        WorldKeys.Set("pov_sig_owed " + target.Id);
        TryVisit(target.Id);
        return true;
    }

    private static void TryVisit(string baseId)
    {
        // Rescans the bases, so a base that became inactive since the roll cancels the visit
        // instead of waiting forever.
        Bases.Base b = Bases.Scan(Tunables.Of("sigrid.bed-merge"), Mathf.RoundToInt(Tunables.Of("sigrid.active-days")))
            .Find(x => x.Id == baseId);
        if (b == null || !b.Active) { WorldKeys.Remove("pov_sig_owed"); Plugin.Log?.LogInfo("[Sigrid] base gone - visit cancelled"); return; }
        // A null result (no spot yet) leaves the owed key for the next pass. If RollStock throws,
        // the exception reaches Update and the key stays too.
        if (Arrive(b, out string why) != null) WorldKeys.Remove("pov_sig_owed");
    }

    internal static ZDO Arrive(Bases.Base b, out string reason)
    {
        // The next serial is saved only after stocking succeeds, so a failed attempt reuses the
        // same number.
        int serial = IntKey("pov_sig_serial", 0) + 1;
        // Seeded by world seed, serial and day, so retries on the same day try the same candidate
        // spots. The same generator then feeds RollStock, so the stock depends on how many numbers
        // Spot drew.
        System.Random rng = new System.Random(EncounterWorld.WorldSeed ^ (serial * 92821) ^ EncounterWorld.Day);
        Vector3? spot = Spot(b, rng, out reason);
        if (spot == null) { LogOnce.Say("[Sigrid]", "visit waiting: " + reason, false); return null; }
        Vector3 pos = spot.Value;
        int level = Sigrid.VisitLevel(pos);
        Vector3 toward = b.Center - pos; toward.y = 0;
        // The camp faces the base centre. Closer than 0.1 m (sqrMagnitude 0.01) there is no
        // direction to look along, so yaw is 0.
        ZDO zdo = EncounterWorld.Create("PoV_Sigrid", pos, toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward).eulerAngles.y : 0f);
        string id = "sig-" + serial.ToString(CultureInfo.InvariantCulture);
        zdo.Set("pt.enc.id", id);
        zdo.Set("pt.enc.lvl", level);
        zdo.Set("pt.enc.state", 0);
        // Arrival is stored as network-time ticks, which StayOver turns back into a day.
        zdo.Set("pt.sig.arrive", ZNet.instance.GetTime().Ticks);
        zdo.Set("pt.sig.owners", b.OwnersText());   // who may see this (per player, not one shared window)
        zdo.Set("pt.sig.base", b.Id);               // which house she came to
        zdo.Set("pt.sig.basepos", b.Center);
        try
        {
            Sigrid.RollStock(zdo, pos, level, id, rng);
        }
        catch
        {
            // A half-filled camp is worse than none: undo it completely, the visit happens at the next roll.
            EncounterWorld.Destroy(zdo);
            throw;
        }
        // The serial and visit key are written only after stocking, so a failure leaves no visit
        // and no used serial.
        WorldKeys.Set("pov_sig_serial " + serial);
        WriteVisit(pos, serial, zdo.m_uid, b.Owners.Count > 0 ? b.OwnersText() : "0");
        Plugin.Log?.LogInfo($"[Sigrid] {id} lvl {level} at base {b.Id} ({b.Beds} beds) at ({pos.x:0},{pos.z:0})");
        reason = "";
        return zdo;
    }

    /// <summary>The very same camp, at a given spot: ends any current visit first, then stocks the new camp.</summary>
    internal static ZDO ArriveHere(Vector3 at, float yaw)
    {
        // Skips the ring search and base checks. Ending the old visit also sets a fresh wait, and
        // any owed base is dropped.
        Visit old = Read();
        if (old != null) End(old, RecordOf(old), EncounterWorld.Day);
        WorldKeys.Remove("pov_sig_owed");
        int serial = IntKey("pov_sig_serial", 0) + 1;
        int level = Sigrid.VisitLevel(at);
        System.Random rng = new System.Random(EncounterWorld.WorldSeed ^ (serial * 92821) ^ EncounterWorld.Day);
        ZDO zdo = EncounterWorld.Create("PoV_Sigrid", at, yaw);
        string id = "sig-" + serial.ToString(CultureInfo.InvariantCulture);
        zdo.Set("pt.enc.id", id);
        zdo.Set("pt.enc.lvl", level);
        zdo.Set("pt.enc.state", 0);
        zdo.Set("pt.sig.arrive", ZNet.instance.GetTime().Ticks);
        // No owners, and "0" in the visit key, so every player sees the mark only within the
        // discover distance.
        zdo.Set("pt.sig.owners", "");
        zdo.Set("pt.sig.base", "dev");
        zdo.Set("pt.sig.basepos", at);
        try
        {
            Sigrid.RollStock(zdo, at, level, id, rng);
        }
        catch
        {
            EncounterWorld.Destroy(zdo);
            throw;
        }
        WorldKeys.Set("pov_sig_serial " + serial);
        WriteVisit(at, serial, zdo.m_uid, "0");
        return zdo;
    }

    /// <summary>A spot in the ring: dry, gentle land, generated and unobstructed, no location near, no player's
    /// piece or fire close by, and not under another player's ward.  No spot while a raid is on near the base.</summary>
    internal static Vector3? Spot(Bases.Base b, System.Random rng, out string reason)
    {
        reason = "";
        // a raid near the base - she comes after it
        RandomEvent raid = RandEventSystem.instance?.m_randomEvent;
        RandomEvent siege = RandEventSystem.instance?.m_forcedEvent;
        foreach (RandomEvent ev in new[] { raid, siege })
            if (ev != null && Utils.DistanceXZ(ev.m_pos, b.Center) < ev.m_eventRange + 60f) { reason = "raid"; return null; }
        // The ring always has a width of at least 1 m. For example, min 30 and max 20 gives
        // 30..31.
        float inner = Tunables.Of("sigrid.min"), outer = Mathf.Max(inner + 1f, Tunables.Of("sigrid.max"));
        int water = 0, built = 0, foreign = 0, sited = 0;
        // Up to 48 random tries, and the first that passes every test wins. The counters only feed
        // the failure reason.
        for (int i = 0; i < 48; i++)
        {
            float angle = (float)(rng.NextDouble() * 2 * Math.PI);
            // The distance is uniform in radius, not area, so candidates are denser near the inner
            // edge.
            float d = Mathf.Lerp(inner, outer, (float)rng.NextDouble());
            Vector3 p = b.Center + new Vector3(Mathf.Cos(angle) * d, 0f, Mathf.Sin(angle) * d);
            // Slope failures count as water too, as do ungenerated or obstructed points below.
            if (!EncounterWorld.Land(p, 2.5f, 1.2f, out float height)) { water++; continue; }
            if (EncounterWorld.NearLocation(p, 15f)) { sited++; continue; }   // a spot on a location would stand
                                                                              // inside it
            if (!Encounter.Generated(p) || Encounter.Obstructed(p, 4f, false)) { water++; continue; }
            bool mine = false, theirs = false;
            // Searches 64 m so that wide ward radii reach the point, while the piece and fire test
            // uses only 8 m.
            foreach (ZDO z in EncounterWorld.ZdosNear(p, 64f))
            {
                // A player's piece or any fire within a camp's reach, or a ward of someone who does not own the base.
                if (Utils.DistanceXZ(z.GetPosition(), p) < 8f && (EncounterWorld.PlayerPiece(z) || EncounterWorld.Fire(z))) { mine = true; break; }
                // Wards built by any of the base's owners do not block.
                if (EncounterWorld.WardOver(z, p, out long creator) && !b.Owners.Contains(creator)) { theirs = true; break; }
            }
            if (mine) { built++; continue; }
            if (theirs) { foreign++; continue; }
            // The height comes from Land, so the camp stands on the ground.
            p.y = height;
            return p;
        }
        reason = $"no ground (water/slope {water}, built/fire {built}, others' wards {foreign}, locations {sited})";
        return null;
    }

    private static void Watch(Visit v, int today)
    {
        ZDO zdo = RecordOf(v);
        // The record is gone, so the visit ends and the wait starts without a destroy.
        if (zdo == null) { End(v, null, today); return; }        // gone - the visit ends

        // In state 1 the camp is destroyed once at least 2 s of network time has passed since it
        // was marked leaving. With no entry in leftAt, that happens on this pass.
        if (zdo.GetInt("pt.enc.state", 0) == 1) { if (!leftAt.TryGetValue(v.Id, out double t) || EncounterWorld.Now - t >= 2.0) { leftAt.Remove(v.Id); End(v, zdo, today); } return; }
        if (!StayOver(zdo)) return;

        // State 1 is what Leaving reads, so clients switch the mark to the leaving overlay.
        zdo.Set("pt.enc.state", 1);
        leftAt[v.Id] = EncounterWorld.Now;
        Plugin.Log?.LogInfo($"[Sigrid] leaves {v.Id}");
    }

    private static bool StayOver(ZDO zdo)
    {
        long arrived = zdo.GetLong("pt.sig.arrive", 0L);
        // Ticks are converted to seconds of network time and then to the game day the camp
        // arrived.
        int dayIn = EnvMan.instance.GetDay(new DateTime(arrived).Subtract(new DateTime(0L)).TotalSeconds);
        // A missing arrival counts as over, and the stay is at least one day. Arriving on day 10
        // with stay-days 2, she leaves on day 12.
        return arrived <= 0 || EncounterWorld.Day - dayIn >= Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("sigrid.stay-days")));
    }

    /// <summary>Exactly one camp per world: every camp record other than the current visit's is removed.</summary>
    private static void Sweep()
    {
        // Runs at most every 30 s. nextSweep is static, so all instances share it.
        if (Time.time < nextSweep || ZDOMan.instance == null) return;
        nextSweep = Time.time + 30f;
        found.Clear();
        ZdoRegistry.Of("PoV_Sigrid", found);
        // With no open visit, keep is null and every camp record is destroyed.
        ZDO keep = RecordOf(Read());
        int removed = 0;
        foreach (ZDO z in found)
            if (z != null && z.IsValid() && !(keep != null && z.m_uid == keep.m_uid)) { EncounterWorld.Destroy(z); removed++; }

        if (removed > 0) Plugin.Log?.LogInfo($"[Sigrid] extra camps removed: {removed}");
    }

    private static float nextSweep;

    /// <summary>
    /// Resets the timer so the sweep runs at once.
    /// </summary>
    internal static void SweepNow() { nextSweep = 0f; Sweep(); }

    private static void End(Visit v, ZDO zdo, int today)
    {
        // The visit key goes first, then the wait restarts from today. zdo is null when the camp
        // is already gone.
        WorldKeys.Remove("pov_sig_visit");
        WorldKeys.Set("pov_sig_wait " + (today + Mathf.RoundToInt(Tunables.Of("sigrid.pause-days"))));
        if (zdo != null) EncounterWorld.Destroy(zdo);
    }

    /// <summary>Is the visit's camp already leaving.</summary>
    private static bool Leaving(Visit v)
    {
        ZDO zdo = RecordOf(v);
        return zdo != null && zdo.GetInt("pt.enc.state", 0) == 1;
    }

    private void ClientTick()
    {
        Player player = Player.m_localPlayer;
        if (player == null || Minimap.instance == null) return;
        Visit visit = Read();
        Pins.Drop(Pins.Kind.Pedlar, visit?.Id);
        if (visit == null) return;
        bool mine = visit.Owners.Contains(player.GetPlayerID());
        // Owners get a discover distance of 1e9, so they see the mark anywhere. Others use
        // sigrid.discover.
        Pins.Note(Pins.Kind.Pedlar, visit.Id, visit.Pos,
                  mine ? 1e9f : Tunables.Of("sigrid.discover"),
                  Sigrid.Title, false, false, Leaving(visit) ? Pins.Overlay.Hourglass : Pins.Overlay.Tent, true);
        // The message shows once per instance id per session, and only to owners.
        if (mine && !told.Contains(visit.Id)) { told.Add(visit.Id); player.Message(MessageHud.MessageType.Center, L.Id("enc.sig.arrived", "Sigrid Far-Road has come to your home")); }
    }
}
