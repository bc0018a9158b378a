/*
 * Keeps a single wanderer in the world and the world key "pov_wand_at" (position, serial, state,
 * record uid) in line with her record. On the host, ServerTick runs every three seconds. It moves
 * the key to the record's position, retires a key whose record is gone, removes extra wanderers
 * every thirty seconds, and places a new wanderer when no key exists. It also moves the record's
 * state to 2 when she is wet in state 0, or when in state 1 she has lingered long enough and no
 * player is near. A state-2 wanderer is retired, which stores her position as the last place,
 * clears the key, destroys the record and places the next one from there. On every client,
 * ClientTick redraws her map pin each second from the key, or, when the key is missing or in state
 * 2, from a loaded wanderer within reach.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Encounters
{
    /// <summary>
    /// The travelling wanderer. On the host she is placed at a distance from where she
    /// last stood, with offers rolled for the place's level. She moves on when she stands
    /// in water, or once she has stayed long enough and no player is near. One world
    /// record stands for her, and a world key points at it. On clients this keeps her
    /// map pin.
    /// </summary>
    public class WandererDirector : MonoBehaviour
    {
        /// <summary>
        /// Next Time.time at which ServerTick runs, or ClientTick for nextClient; each tick moves
        /// it forward before the work, so an exception does not cause a retry every frame.
        /// </summary>
        private float nextServer;
        private float nextClient;
        /// <summary>
        /// Placement failures in a row. From the tenth failure on, each tick also tries around the
        /// start temple.
        /// </summary>
        private int fails;
        private bool poolOk;
        /// <summary>
        /// Starts far in the past so the first pool check runs at once.
        /// </summary>
        private float poolCheckedAt = -999f;

        /// <summary>
        /// Time, in EncounterWorld.Now units, at which a wanderer id went to state 2. Retirement
        /// waits until 2 units have passed since then.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, double> goneAt =
            new System.Collections.Generic.Dictionary<string, double>();
        private float nextAudit;

        private void Update()
        {
            if (Time.time >= nextServer)
            {
                nextServer = Time.time + 3f;
                try { ServerTick(); }
                catch (Exception e) { LogOnce.Say("[Wanderer]", "server: " + e.Message, true); }
            }
            if (Time.time >= nextClient)
            {
                nextClient = Time.time + 1f;
                try { ClientTick(); }
                catch (Exception e) { LogOnce.Say("[Wanderer]", "pin: " + e.Message, true); }
            }
        }

        /// <summary>
        /// When set, ServerTick stops after Follow, so the key still follows the record's position
        /// but nothing is placed, moved or retired.
        /// </summary>
        internal static bool Paused;

        internal sealed class Active
        {
            public Vector3 Pos;
            public int Serial;
            public int State;
            public ZDOID Zdo;

            /// <summary>
            /// Has the same form as the pt.enc.id that Make writes to the record, which is how Sync
            /// and RecordOf recognise her.
            /// </summary>
            public string Id { get { return "wand-" + Serial.ToString(CultureInfo.InvariantCulture); } }
        }

        internal static Active Read()
        {
            var v = EncounterWorld.Key("pov_wand_at");
            // The key value must hold at least the six fields Write puts there; otherwise there is
            // no wanderer. The height is not stored and reads as 0.
            if (v == null || v.Length < 6) { return null; }
            return new Active
            {
                Pos = new Vector3(EncounterWorld.PF(v[0]), 0f, EncounterWorld.PF(v[1])),
                Serial = (int)EncounterWorld.PL(v[2]),
                State = (int)EncounterWorld.PL(v[3]),
                Zdo = EncounterWorld.ParseId(v[4], v[5])
            };
        }

        internal static void Write(Vector3 pos, int serial, int state, ZDOID id)
        {
            // position + serial + state + the record's id
            WorldKeys.Set("pov_wand_at " + EncounterWorld.F(pos.x) + " " + EncounterWorld.F(pos.z) + " "
                + serial + " " + state + " "
                + id.UserID.ToString(CultureInfo.InvariantCulture) + " "
                + id.ID.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Brings the world key in line with this record's state and id when the record
        /// is the wanderer the key points at.
        /// </summary>
        internal static void Sync(ZDO zdo)
        {
            // Does nothing unless a key exists, the record is a wanderer and its encounter id
            // matches the key's. Position and serial are kept, and only the state and uid are
            // refreshed.
            Active a = Read();
            if (a == null || zdo.GetPrefab() != Wanderer.Hash || zdo.GetString("pt.enc.id", "") != a.Id)
            {
                return;
            }
            int now = zdo.GetInt("pt.enc.state", 0);
            if (now != a.State || a.Zdo != zdo.m_uid)
            {
                Write(a.Pos, a.Serial, now, zdo.m_uid);
            }
        }

        /// <summary>
        /// The record standing for the wanderer the key points at. A record found by its
        /// encounter id whose uid differs from the key's is taken as the same wanderer,
        /// and the key is updated.
        /// </summary>
        internal static ZDO RecordOf(Active a)
        {
            if (a == null) { return null; }
            // EncounterWorld.Record is given the prefab name, the key's uid and the encounter id.
            ZDO at = EncounterWorld.Record("PoV_Wanderer", a.Zdo, a.Id);
            if (at != null && at.m_uid != a.Zdo)
            {
                // Only the host rewrites the world key; elsewhere just this Active copy is
                // corrected.
                if (EncounterWorld.IsServer)
                {
                    Write(a.Pos, a.Serial, a.State, at.m_uid);
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogInfo(string.Format("[Wanderer] {0}: the world was loaded - his record found by its id ({1} -> {2})",
                            a.Id, a.Zdo, at.m_uid));
                    }
                }
                a.Zdo = at.m_uid;
            }
            return at;
        }

        /// <summary>
        /// Where the previous wanderer retired. null sends Place to the start temple.
        /// </summary>
        private static Vector3? Last()
        {
            var v = EncounterWorld.Key("pov_wand_last");
            if (v == null || v.Length < 2) { return null; }
            return new Vector3(EncounterWorld.PF(v[0]), 0f, EncounterWorld.PF(v[1]));
        }

        private void ServerTick()
        {
            if (!EncounterWorld.IsServer || ZoneSystem.instance == null || WorldGenerator.instance == null
                || ObjectDB.instance == null)
            {
                return;
            }
            // Runs before the on/off and Paused checks, so the key keeps tracking the record
            // either way.
            Follow();
            if (Tunables.Of("wanderer.on") <= 0f || Paused) { return; }

            Active a = Read();
            // The key exists but no record answers to it: retire with nothing to destroy, which
            // clears the key and tries to place anew.
            if (a != null && RecordOf(a) == null)
            {
                Retire(a, null);
                return;
            }
            if (Time.time >= nextAudit)
            {
                nextAudit = Time.time + 30f;
                // True means Audit pointed a lost key at a standing wanderer, and this tick ends
                // there.
                if (Audit(ref a)) { return; }
            }
            if (a == null)
            {
                if (!Encounter.MayStart("wanderer")) { return; }
                // with fewer than six global uniques the wanderer does not appear;
                // the pool is checked once a minute
                if (Time.time - poolCheckedAt > 60f)
                {
                    poolCheckedAt = Time.time;
                    // Level 999 in the two biomes serves as a probe of whether any offers could be
                    // rolled at all; the result is cached in poolOk.
                    poolOk = Wanderer.CanAppear(999, Heightmap.Biome.Mountain)
                        || Wanderer.CanAppear(999, Heightmap.Biome.Plains);
                    if (!poolOk)
                    {
                        LogOnce.Say("[Wanderer]", "fewer than six global uniques - the wanderer does not appear", false);
                    }
                }
                if (!poolOk) { return; }
                ZDO made;
                // First try around the last place. From the tenth failure a try from the start
                // temple follows, and its success resets the count. The log line fires on failures
                // 1, 21, 41 and so on.
                if (!Place(Last(), out made))
                {
                    if (fails >= 10 && Place(null, out made)) { fails = 0; return; }
                    if (++fails % 20 == 1 && Plugin.Log != null)
                    {
                        Plugin.Log.LogInfo("[Wanderer] no suitable place yet");
                    }
                }
                else { fails = 0; }
                return;
            }

            // Fetched again because Audit may have changed a.
            ZDO at = RecordOf(a);
            if (at == null)
            {
                Retire(a, null);
                return;
            }
            int state = at.GetInt("pt.enc.state", 0);
            // A wet wanderer still in state 0 goes straight to 2. goneAt is set 10 back so the
            // state-2 branch below retires her in this same tick.
            if (state == 0 && at.GetBool("pt.wand.wet", false))
            {
                at.Set("pt.enc.state", 2);
                state = 2;
                goneAt[a.Id] = EncounterWorld.Now - 10;
                if (Plugin.Log != null) { Plugin.Log.LogInfo("[Wanderer] " + a.Id + " in water - moving to a new place"); }
            }
            // The key's state catches up with the record's state, whoever changed it.
            if (state != a.State) { Write(a.Pos, a.Serial, state, a.Zdo); }

            if (state == 1)
            {
                // pt.wand.at holds DateTime ticks compared against ZNet time. For example, with
                // linger 600, gift-hold 900 and 700 s stayed: legend is true, but hold is true
                // until pt.wand.done is set or 900 s pass. After that she leaves once the nearest
                // player is farther than wanderer.leave.
                long t = at.GetLong("pt.wand.at", 0L);
                double staying = (ZNet.instance.GetTime() - new DateTime(t)).TotalSeconds;
                bool legend = staying >= Tunables.Of("wanderer.linger");
                bool hold = !at.GetBool("pt.wand.done", false)
                    && staying < Tunables.Of("wanderer.gift-hold");
                if (legend && !hold
                    && EncounterWorld.NearestPlayer(at.GetPosition()) > Tunables.Of("wanderer.leave"))
                {
                    at.Set("pt.enc.state", 2);
                    Write(a.Pos, a.Serial, 2, a.Zdo);
                    goneAt[a.Id] = EncounterWorld.Now;
                    if (Plugin.Log != null) { Plugin.Log.LogInfo("[Wanderer] everyone left - vanishing " + a.Id); }
                }
                return;
            }
            if (state == 2)
            {
                double since;
                // With no entry in goneAt, for example a state-2 record met after a restart, she
                // retires at once.
                if (!goneAt.TryGetValue(a.Id, out since) || EncounterWorld.Now - since >= 2.0)
                {
                    goneAt.Remove(a.Id);
                    Retire(a, at);
                }
            }
        }

        /// <summary>
        /// Rewrites the key when the record stands more than 1 m (in XZ) from the key's position,
        /// keeping serial and state.
        /// </summary>
        internal static void Follow()
        {
            Active a = Read();
            ZDO at = RecordOf(a);
            if (at == null) { return; }
            Vector3 now = at.GetPosition();
            if (Utils.DistanceXZ(now, a.Pos) <= 1f) { return; }
            Write(now, a.Serial, a.State, at.m_uid);
            if (Plugin.Log != null)
            {
                Plugin.Log.LogInfo(string.Format("[Wanderer] {0} stands at {1:0},{2:0} now ({3:0} m from his record's place) - the mark follows",
                    a.Id, now.x, now.z, Utils.DistanceXZ(now, a.Pos)));
            }
        }

        /// <summary>
        /// Finds a wanderer standing without a world key and points the key at her;
        /// any other wanderer than the one the key points at is removed.
        /// </summary>
        internal static bool Audit(ref Active a)
        {
            // With no key, the first wanderer not in state 2 is adopted and every other wanderer,
            // including state-2 ones, is destroyed; this returns true. With a key, every wanderer
            // other than its record is destroyed and this returns false. If the key's record is
            // not found, nothing is removed.
            System.Collections.Generic.List<ZDO> all = ZdoRegistry.Of("PoV_Wanderer");
            if (a == null)
            {
                ZDO found = all.FirstOrDefault((ZDO z) => z.GetInt("pt.enc.state", 0) != 2);
                if (found == null) { return false; }
                int serial = found.GetInt("pt.wand.serial", 0);
                if (serial <= 0)
                {
                    int n;
                    // The serial falls back to the number after "wand-" in the id, for example
                    // "wand-7" gives 7, and to 1 when that does not parse.
                    serial = int.TryParse(found.GetString("pt.enc.id", "").Replace("wand-", ""), out n) ? n : 1;
                }
                // the key is lost but a wanderer stands: point the key at her
                Write(found.GetPosition(), serial, found.GetInt("pt.enc.state", 0), found.m_uid);
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning(string.Format("[Wanderer] standing without a world record ({0:0},{1:0}) - record restored, the pin will return",
                        found.GetPosition().x, found.GetPosition().z));
                }
                a = Read();
                foreach (ZDO extra in all)
                {
                    if (extra != found)
                    {
                        if (Plugin.Log != null) { Plugin.Log.LogWarning("[Wanderer] extra wanderer - leaving"); }
                        EncounterWorld.Destroy(extra);
                    }
                }
                return true;
            }
            ZDO real = RecordOf(a);
            if (real == null) { return false; }
            foreach (ZDO z in all)
            {
                if (z.m_uid != real.m_uid)
                {
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogWarning(string.Format("[Wanderer] second wanderer ({0:0},{1:0}) is not the one in the world record - leaving",
                            z.GetPosition().x, z.GetPosition().z));
                    }
                    EncounterWorld.Destroy(z);
                }
            }
            return false;
        }

        /// <summary>
        /// Place's result is ignored here. If it fails, the key stays cleared and the next
        /// ServerTick tries again through the no-key path from the stored last place.
        /// </summary>
        private void Retire(Active a, ZDO zdo)
        {
            WorldKeys.Set("pov_wand_last " + EncounterWorld.F(a.Pos.x) + " " + EncounterWorld.F(a.Pos.z));
            WorldKeys.Remove("pov_wand_at");
            if (zdo != null) { EncounterWorld.Destroy(zdo); }
            if (Encounter.MayStart("wanderer"))
            {
                ZDO z;
                Place(a.Pos, out z);
            }
        }

        internal static bool Place(Vector3? from, out ZDO made)
        {
            made = null;
            int serial;
            string sv;
            // The serial is the stored one plus one, or 1 when none is stored. It is only saved
            // once Make succeeds.
            serial = WorldKeys.Get("pov_wand_serial", out sv) && int.TryParse(sv, out serial) ? serial + 1 : 1;
            Vector3 center = from ?? StartTemple();
            // Distances run from lo to hi. For example, with move-min 1000 and move-max 1500: from
            // a last place 1000-1500 m; from the temple 500-1500 m, since Valid enforces move-min
            // only when from is given. hi is at least move-min + 100.
            float lo = Tunables.Of("wanderer.move-min") * (from == null ? 0.5f : 1f);
            float hi = Mathf.Max(Tunables.Of("wanderer.move-min") + 100f, Tunables.Of("wanderer.move-max"));
            // The seed mixes world seed, serial and time, so repeated calls with the same serial
            // still roll differently.
            System.Random rng = new System.Random(EncounterWorld.WorldSeed ^ (serial * 7919) ^ (int)(Time.time * 13f));
            List<Bases.Base> bases = Bases.Scan(Tunables.Of("sigrid.bed-merge"), 100000);
            List<ValueTuple<Vector3, float>> wards = Bases.Wards();
            // Up to 60 random points, each at a random angle and distance. A point is skipped when
            // Valid fails, when no offers fit its level and biome, or when Make yields nothing.
            for (int tries = 0; tries < 60; tries++)
            {
                float angle = (float)(rng.NextDouble() * Math.PI * 2);
                float dist = Mathf.Lerp(lo, hi, (float)rng.NextDouble());
                Vector3 at = center + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                float h;
                if (!Valid(at, from, bases, wards, out h)) { continue; }
                at.y = h;
                int level = EncounterWorld.PlaceLevel(at);
                if (!Wanderer.CanAppear(level, EncounterWorld.BiomeAt(at))) { continue; }
                made = Make(at, (float)rng.NextDouble() * 360f, serial, level, rng);
                if (made != null) { return true; }
            }
            return false;
        }

        /// <summary>
        /// h returns the ground height found by EncounterWorld.Land. A point is rejected if too
        /// near the old place, not on land, low in Ash Lands (within 3 m of water level) or Swamp
        /// (2 m), within 40 m of a location, inside a corrupt zone, not generated or obstructed. It
        /// is also rejected if within base-clear of any base centre or ward.
        /// </summary>
        internal static bool Valid(Vector3 at, Vector3? from, List<Bases.Base> bases, List<ValueTuple<Vector3, float>> wards, out float h)
        {
            h = 0f;
            if (from != null && Utils.DistanceXZ(at, from.Value) < Tunables.Of("wanderer.move-min")) { return false; }
            if (!EncounterWorld.Land(at, 3f, 1.4f, out h)) { return false; }
            Heightmap.Biome biome = EncounterWorld.BiomeAt(at);
            if (biome == Heightmap.Biome.AshLands && h < ZoneSystem.instance.m_waterLevel + 3f) { return false; }
            if (biome == Heightmap.Biome.Swamp && h < ZoneSystem.instance.m_waterLevel + 2f) { return false; }
            if (EncounterWorld.NearLocation(at, 40f) || CorruptZones.Inside(at)) { return false; }
            if (!Encounter.Generated(at) || Encounter.Obstructed(at, 3f, false)) { return false; }
            float clear = Tunables.Of("wanderer.base-clear");
            foreach (Bases.Base b in bases)
            {
                if (Utils.DistanceXZ(b.Center, at) < clear) { return false; }
            }
            foreach (ValueTuple<Vector3, float> w in wards)
            {
                if (Utils.DistanceXZ(w.Item1, at) < clear) { return false; }
            }
            return true;
        }

        /// <summary>
        /// First StartTemple location instance found, or the world origin when there is none.
        /// </summary>
        private static Vector3 StartTemple()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null)
            {
                foreach (ZoneSystem.LocationInstance inst in zs.m_locationInstances.Values)
                {
                    if (inst.m_location != null && inst.m_location.m_prefabName == "StartTemple")
                    {
                        return inst.m_position;
                    }
                }
            }
            return Vector3.zero;
        }

        // places the wanderer here with the next serial; the level rises in steps of
        // ten until the offers can be rolled, and the old record goes once the new one stands
        internal static ZDO ArriveHere(Vector3 at, float yaw)
        {
            int serial;
            string sv;
            serial = WorldKeys.Get("pov_wand_serial", out sv) && int.TryParse(sv, out serial) ? serial + 1 : 1;
            // The level is at least 1. From place level 35 the tries go 35, 45, and so on up to
            // 395, at most 37 rolls.
            int level = Mathf.Max(1, EncounterWorld.PlaceLevel(at));
            System.Random rng = new System.Random(EncounterWorld.WorldSeed ^ (serial * 7919) ^ (int)(Time.time * 13f));
            // The old record is looked up before Make, because Make points the key at the new one.
            ZDO old = RecordOf(Read());
            ZDO made = null;
            for (int l = level; l <= 400 && made == null; l += 10)
            {
                made = Make(at, yaw, serial, l, rng);
            }
            if (made != null && old != null) { EncounterWorld.Destroy(old); }
            return made;
        }

        /// <summary>
        /// Creates the wanderer's record with her rolled offers (up to six) and points
        /// the world key at it.
        /// </summary>
        internal static ZDO Make(Vector3 at, float yaw, int serial, int level, System.Random rng)
        {
            // Returns null without creating anything when the roll gives no offers. Offers past
            // the sixth are dropped, and each goes to slot i of the single row.
            string id = "wand-" + serial.ToString(CultureInfo.InvariantCulture);
            List<ItemDrop.ItemData> offers = Wanderer.Roll(level, at, id, rng);
            if (offers == null) { return null; }

            Inventory gifts = new Inventory("wanderer", null, 6, 1);
            for (int i = 0; i < offers.Count && i < 6; i++)
            {
                gifts.AddItem(offers[i], new Vector2i(i, 0));
            }
            ZPackage pkg = new ZPackage();
            gifts.Save(pkg);

            ZDO zdo = EncounterWorld.Create("PoV_Wanderer", at, yaw);
            zdo.Set("pt.enc.id", id);
            zdo.Set("pt.enc.lvl", level);
            zdo.Set("pt.enc.state", 0);
            zdo.Set("pt.wand.serial", serial);
            zdo.Set("pt.wand.offers", pkg.GetBase64());
            // The serial key is only advanced here, once a record really exists.
            WorldKeys.Set("pov_wand_serial " + serial);
            Write(at, serial, 0, zdo.m_uid);
            Plugin.Log?.LogInfo(string.Format("[Wanderer] {0} lvl {1} at ({2:0},{3:0}): ", id, level, at.x, at.z)
                + string.Join(", ", offers.ConvertAll(x => x.m_dropPrefab != null ? x.m_dropPrefab.name : "?")));
            return zdo;
        }

        private void ClientTick()
        {
            if (Player.m_localPlayer == null || Minimap.instance == null) { return; }
            Active a = Read();
            // With no usable key, the pin comes from a loaded wanderer within wanderer.discover of
            // the local player that is not in state 2 and has an id. Pins.Drop gets that id, or
            // null when none is found.
            if (a == null || a.State == 2)
            {
                Vector3 me = Player.m_localPlayer.transform.position;
                float reach = Tunables.Of("wanderer.discover");
                Wanderer real = Wanderer.All.FirstOrDefault(w => w != null && w.View != null
                    && w.View.IsValid() && w.StateNow != 2 && w.Id.Length > 0
                    && Utils.DistanceXZ(w.transform.position, me) <= reach);
                Pins.Drop(Pins.Kind.Wanderer, real != null ? real.Id : null);
                if (real != null)
                {
                    Pins.Note(Pins.Kind.Wanderer, real.Id, real.transform.position, reach,
                        Wanderer.Title, real.StateNow == 1,
                        false, real.StateNow == 1 ? Pins.Overlay.Bookmark : Pins.Overlay.None, true);
                }
                return;
            }
            // Otherwise the pin is placed at the key's position, bookmarked while the state is 1.
            Pins.Drop(Pins.Kind.Wanderer, a.Id);
            Pins.Note(Pins.Kind.Wanderer, a.Id, a.Pos, Tunables.Of("wanderer.discover"),
                Wanderer.Title, a.State == 1,
                false, a.State == 1 ? Pins.Overlay.Bookmark : Pins.Overlay.None, true);
        }
    }
}
