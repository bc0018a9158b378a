/*
 * Keeps a single wanderer in the world on the server and shows its map pin on clients. Update runs
 * ServerTick every 3 s and ClientTick every 1 s, logging exceptions. The server record is the
 * world key "pov_wand_at" holding x, z, serial, state and the two parts of the object id.
 * ServerTick places a wanderer when there is none, audits the record against live wanderer objects
 * every 30 s, and moves state 1 to 2 once the linger time has passed and no player is near. Two
 * units of EncounterWorld.Now after reaching state 2 it retires the wanderer and places a new one
 * away from the old spot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // Странник, которого видят все, и уходит только когда не осталось никого
    public class WandererDirector : MonoBehaviour
    {
        float nextServer, nextClient;
        /// <summary>
        /// Consecutive failed placements, used only to throttle the log.
        /// </summary>
        int fails;
        /// <summary>
        /// Cached result of the pool probe, refreshed at most every 60 s.
        /// </summary>
        bool poolOk;
        float nextAudit;
        /// <summary>
        /// While set, ServerTick does nothing.
        /// </summary>
        internal static bool Paused;
        void Update()
        {
            if (Time.time >= nextServer) { nextServer = Time.time + 3f; try { ServerTick(); } catch (Exception e) { LogOnce.Say("[Странник]", "сервер: " + e.Message, true); } }
            if (Time.time >= nextClient) { nextClient = Time.time + 1f; try { ClientTick(); } catch (Exception e) { LogOnce.Say("[Странник]", "отметка: " + e.Message, true); } }
        }

        internal class Active
        {
            /// <summary>
            /// Pos comes from the world key, so its y is always 0.
            /// </summary>
            public Vector3 Pos; public int Serial, State; public ZDOID Zdo;
            /// <summary>
            /// The same "wand-N" form Make stores in pt.enc.id; serial 7 gives "wand-7".
            /// </summary>
            public string Id => "wand-" + Serial.ToString(CultureInfo.InvariantCulture);
        }
        internal static Active Read()
        {
            string[] q = EncounterWorld.Key("pov_wand_at");
            // Fewer than six fields means no usable record.
            if (q == null || q.Length < 6) return null;
            return new Active { Pos = new Vector3((float)EncounterWorld.PF(q[0]), 0f, (float)EncounterWorld.PF(q[1])),
                Serial = (int)EncounterWorld.PL(q[2]), State = (int)EncounterWorld.PL(q[3]), Zdo = EncounterWorld.ParseId(q[4], q[5]) };
        }
        /// <summary>
        /// Field order must match the indices Read parses.
        /// </summary>
        static void Write(Vector3 pos, int serial, int state, ZDOID id)
        {
            WorldKeys.Set("pov_wand_at " + EncounterWorld.F(pos.x) + " " + EncounterWorld.F(pos.z) + " " + serial +
                " " + state + " " + id.UserID.ToString(CultureInfo.InvariantCulture) + " " + id.ID.ToString(CultureInfo.InvariantCulture));
        }
        // запись ставит реплицированное состояние - пересказать ключ мира
        internal static void Sync(ZDO zdo)
        {
            Active a = Read();
            // Only the wanderer the record points at may update the stored state.
            if (a == null || a.Zdo != zdo.m_uid) return;
            int s = zdo.GetInt("pt.enc.state", 0);
            if (s != a.State) Write(a.Pos, a.Serial, s, a.Zdo);
        }
        /// <summary>
        /// Position of the last retired wanderer, used as the centre for the next placement.
        /// </summary>
        static Vector3? Last()
        {
            string[] q = EncounterWorld.Key("pov_wand_last");
            if (q == null || q.Length < 2) return null;
            return new Vector3((float)EncounterWorld.PF(q[0]), 0f, (float)EncounterWorld.PF(q[1]));
        }

        /// <summary>
        /// Starts far in the past so the first empty tick probes the pool immediately.
        /// </summary>
        float poolCheckedAt = -999f;
        /// <summary>
        /// Static and keyed by wanderer id, so the timestamps outlive any single director
        /// component.
        /// </summary>
        static readonly Dictionary<string, double> goneAt = new Dictionary<string, double>();

        void ServerTick()
        {
            // Placement and auditing need the world systems loaded.
            if (!EncounterWorld.IsServer || ZoneSystem.instance == null || WorldGenerator.instance == null || ObjectDB.instance == null) return;
            if (Tunables.Of("wanderer.on") <= 0f || Paused) return;
            Active a = Read();
            if (Time.time >= nextAudit)
            {
                nextAudit = Time.time + 30f;
                // When Audit rebuilt the record the tick ends here; the next tick works from the
                // restored record.
                if (Audit(ref a)) return;
            }
            if (a == null)
            {
                // Level 999 is used as a probe: if no wanderer can appear in Mountain or Plains,
                // nothing is placed until the next probe 60 s later.
                if (Time.time - poolCheckedAt > 60f) { poolCheckedAt = Time.time; poolOk = Wanderer.CanAppear(999, Heightmap.Biome.Mountain) || Wanderer.CanAppear(999, Heightmap.Biome.Plains); if (!poolOk) LogOnce.Say("[Странник]", "меньше шести глобальных уников - странник не появляется", false); }
                if (!poolOk) return;
                // fails % 20 == 1 logs on the 1st, 21st, 41st… failure in a row.
                if (!Place(Last(), out _)) { fails++; if (fails % 20 == 1) Plugin.Log?.LogInfo("[Странник] подходящего места пока нет"); }
                else fails = 0;
                return;
            }
            ZDO z = ZDOMan.instance.GetZDO(a.Zdo);
            // The recorded object no longer exists: retire the record without destroying anything
            // and place anew.
            if (z == null) { Retire(a, null); return; }
            int state = z.GetInt("pt.enc.state", 0);
            // зашёл в воду - уходит на новое место
            if (state == 0 && z.GetBool("pt.wand.wet", false))
            {
                z.Set("pt.enc.state", 2); state = 2;
                // Backdating by 10 means the 2-unit wait below has already passed, so the next
                // tick retires at once.
                goneAt[a.Id] = EncounterWorld.Now - 10;
                Plugin.Log?.LogInfo("[Странник] " + a.Id + " в воде - уходит на новое место");
            }
            // Keeps the key's state in step with the replicated one.
            if (state != a.State) Write(a.Pos, a.Serial, state, a.Zdo);
            if (state == 1)
            {
                // pt.wand.at holds DateTime ticks compared against network time; leaving needs
                // both the linger time and no player within the leave distance.
                DateTime at = new DateTime(z.GetLong("pt.wand.at", 0L));
                if ((ZNet.instance.GetTime() - at).TotalSeconds >= Tunables.Of("wanderer.linger") &&
                    EncounterWorld.NearestPlayer(z.GetPosition()) > Tunables.Of("wanderer.leave"))
                {
                    z.Set("pt.enc.state", 2);
                    Write(a.Pos, a.Serial, 2, a.Zdo);
                    goneAt[a.Id] = EncounterWorld.Now;
                    Plugin.Log?.LogInfo("[Странник] все ушли - исчезает " + a.Id);
                }
            }
            else if (state == 2)
            {
                // A missing timestamp also retires at once.
                if (!goneAt.TryGetValue(a.Id, out double t) || EncounterWorld.Now - t >= 2)
                {
                    goneAt.Remove(a.Id);
                    Retire(a, z);
                }
            }
        }

        // записи в ключе мира нет, но странник стоит - восстановить запись по нему;
        // запись есть, а в мире стоит другой - он лишний и уходит
        internal static bool Audit(ref Active a)
        {
            // Every registered wanderer object, including leaving ones.
            List<ZDO> alive = ZdoRegistry.Of("PoV_Wanderer");
            if (a == null)
            {
                // Without a record, the first wanderer that is not leaving becomes the recorded
                // one.
                ZDO found = alive.FirstOrDefault(z => z.GetInt("pt.enc.state", 0) != 2);
                if (found == null) return false;
                int serial = found.GetInt("pt.wand.serial", 0);
                // Serial fallback parses the number out of "wand-N"; if that fails, 1 is used.
                if (serial <= 0) serial = int.TryParse(found.GetString("pt.enc.id", "").Replace("wand-", ""), out int n) ? n : 1;
                Write(found.GetPosition(), serial, found.GetInt("pt.enc.state", 0), found.m_uid);
                Plugin.Log?.LogWarning("[Странник] стоит без записи мира (" + found.GetPosition().x.ToString("0") + "," + found.GetPosition().z.ToString("0") + ") - запись восстановлена, метка вернётся");
                a = Read();
                // второй не из записи мира - лишний, уходит
                foreach (ZDO z in alive) if (z != found) { Plugin.Log?.LogWarning("[Странник] лишний странник - уходит"); EncounterWorld.Destroy(z); }
                return true;
            }
            // With a record, any wanderer whose id differs from the recorded one is destroyed, and
            // the tick continues (false).
            ZDOID keep = a.Zdo;
            foreach (ZDO z in alive)
                if (z.m_uid != keep) { Plugin.Log?.LogWarning("[Странник] второй странник (" + z.GetPosition().x.ToString("0") + "," + z.GetPosition().z.ToString("0") + ") не тот, что в записи мира - уходит"); EncounterWorld.Destroy(z); }
            return false;
        }
        /// <summary>
        /// The last position is saved and the record removed before placing, so a failed Place
        /// leaves no record and later ticks retry from Last().
        /// </summary>
        void Retire(Active a, ZDO zdo)
        {
            WorldKeys.Set("pov_wand_last " + EncounterWorld.F(a.Pos.x) + " " + EncounterWorld.F(a.Pos.z));
            WorldKeys.Remove("pov_wand_at");
            if (zdo != null) EncounterWorld.Destroy(zdo);
            Place(a.Pos, out _);
        }

        internal static bool Place(Vector3? from, out ZDO made)
        {
            made = null;
            // Next serial is the stored one plus 1 (stored "4" gives 5); it is stored only when
            // Make succeeds.
            int serial = (WorldKeys.Get("pov_wand_serial", out string s) && int.TryParse(s, out int n) ? n : 0) + 1;
            // With no previous position, the search centres on the start temple.
            Vector3 center = from ?? StartTemple();
            // The ring is at least 100 wide: move-min 300 and move-max 350 give 300..400.
            float lo = Tunables.Of("wanderer.move-min"), hi = Mathf.Max(lo + 100, Tunables.Of("wanderer.move-max"));
            // Halved only for the first placement, so it may land nearer the centre.
            if (from == null) lo *= 0.5f;
            // Seed mixes world seed, serial and time, so retries at different times pick different
            // spots.
            System.Random rng = new System.Random(EncounterWorld.WorldSeed ^ (serial * 7919) ^ (int)(Time.time * 13));
            List<Bases.Base> bases = Bases.Scan(Tunables.Of("sigrid.bed-merge"));
            List<(Vector3, float)> wards = Bases.Wards();
            // Up to 60 random points on the ring; the first that passes every check and yields a
            // wanderer wins.
            for (int i = 0; i < 60; i++)
            {
                float ang = (float)(rng.NextDouble() * Math.PI * 2), d = Mathf.Lerp(lo, hi, (float)rng.NextDouble());
                Vector3 p = center + new Vector3(Mathf.Cos(ang) * d, 0f, Mathf.Sin(ang) * d);
                if (!Valid(p, from, bases, wards, out float h)) continue;
                p.y = h;
                int lvl = EncounterWorld.PlaceLevel(p);
                // Skips points whose local level and biome cannot host a wanderer.
                if (!Wanderer.CanAppear(lvl, EncounterWorld.BiomeAt(p))) continue;
                made = Make(p, (float)rng.NextDouble() * 360f, serial, lvl, rng);
                if (made != null) return true;
            }
            return false;
        }
        // место подходит: суша, не у локаций и порченых зон, не у баз и оберегов
        internal static bool Valid(Vector3 at, Vector3? from, List<Bases.Base> bases, List<(Vector3, float)> wards, out float h)
        {
            h = 0;
            // A new spot must be at least move-min away from the previous one.
            if (from != null && Utils.DistanceXZ(at, from.Value) < Tunables.Of("wanderer.move-min")) return false;
            if (!EncounterWorld.Land(at, 3f, 1.4f, out h)) return false;
            Heightmap.Biome b = EncounterWorld.BiomeAt(at);
            // Ashlands and swamp points need extra height above water (3 and 2).
            if (b == Heightmap.Biome.AshLands && h < ZoneSystem.instance.m_waterLevel + 3f) return false;
            if (b == Heightmap.Biome.Swamp && h < ZoneSystem.instance.m_waterLevel + 2f) return false;
            if (EncounterWorld.NearLocation(at, 40) || CorruptZones.Inside(at)) return false;
            if (!Encounter.Generated(at) || Encounter.Obstructed(at, 3f)) return false;
            float clear = Tunables.Of("wanderer.base-clear");
            // Bases and wards are both kept at the base-clear distance.
            foreach (Bases.Base bs in bases) if (Utils.DistanceXZ(bs.Center, at) < clear) return false;
            foreach ((Vector3 c, float r) in wards) if (Utils.DistanceXZ(c, at) < clear) return false;
            return true;
        }
        static Vector3 StartTemple()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs != null) foreach (var li in zs.m_locationInstances.Values)
                if (li.m_location != null && li.m_location.m_prefabName == "StartTemple") return li.m_position;
            // No start temple found falls back to the world origin.
            return Vector3.zero;
        }

        // сам пришёл к нам - стоит там же, где встретили
        internal static ZDO ArriveHere(Vector3 at, float yaw)
        {
            // Same serial rule as Place.
            int serial = (WorldKeys.Get("pov_wand_serial", out string s) && int.TryParse(s, out int n) ? n : 0) + 1;
            // не слабее места, где стоит - иначе зайдёшь к нему и сразу не одолеешь
            int lo = Mathf.Max(1, EncounterWorld.PlaceLevel(at));
            System.Random rng = new System.Random(EncounterWorld.WorldSeed ^ (serial * 7919) ^ (int)(Time.time * 13));
            Active old = Read();
            ZDO oldZ = old != null ? ZDOMan.instance.GetZDO(old.Zdo) : null;
            ZDO made = null;
            // Tries levels lo, lo+10, … up to 400 until Make succeeds; lo 23 tries 23, 33, … 393.
            for (int lvl = lo; lvl <= 400 && made == null; lvl += 10) made = Make(at, yaw, serial, lvl, rng);
            // The old wanderer is destroyed only after the new one exists; Make has already
            // pointed the record at the new one.
            if (made != null && oldZ != null) EncounterWorld.Destroy(oldZ);
            return made;
        }
        internal static ZDO Make(Vector3 at, float yaw, int serial, int level, System.Random rng)
        {
            string eid = "wand-" + serial.ToString(CultureInfo.InvariantCulture);
            // A null roll means no offers for this level and place, so no object is created.
            List<ItemDrop.ItemData> items = Wanderer.Roll(level, at, eid, rng);
            if (items == null) return null;
            Inventory inv = new Inventory("wanderer", null, 6, 1);
            // At most six offers fit the 6×1 inventory; extra items are dropped.
            for (int k = 0; k < items.Count && k < 6; k++) inv.AddItem(items[k], new Vector2i(k, 0));
            ZPackage pkg = new ZPackage(); inv.Save(pkg);
            ZDO z = EncounterWorld.Create("PoV_Wanderer", at, yaw);
            z.Set("pt.enc.id", eid);
            z.Set("pt.enc.lvl", level);
            z.Set("pt.enc.state", 0);
            z.Set("pt.wand.serial", serial);
            z.Set("pt.wand.offers", pkg.GetBase64());
            // Serial and record are written only after the object exists.
            WorldKeys.Set("pov_wand_serial " + serial);
            Write(at, serial, 0, z.m_uid);
            Plugin.Log?.LogInfo("[Странник] " + eid + " ур." + level + " в (" + at.x.ToString("0") + "," + at.z.ToString("0") + "): " + string.Join(", ", items.ConvertAll(x => x.m_dropPrefab != null ? x.m_dropPrefab.name : "?")));
            return z;
        }

        void ClientTick()
        {
            if (Player.m_localPlayer == null || Minimap.instance == null) return;
            Active a = Read();
            // No record, or a leaving wanderer: the pin comes from loaded wanderers instead.
            if (a == null || a.State == 2)
            {
                // без записи мира метка только у того, кто рядом
                Vector3 me = Player.m_localPlayer.transform.position;
                float reach = Tunables.Of("wanderer.discover");
                // Nearest live, non-leaving wanderer with an id within discover distance of the
                // local player.
                Wanderer near = Wanderer.All.FirstOrDefault(w => w != null && w.View != null && w.View.IsValid() && w.StateNow != 2 && w.Id.Length > 0 && Utils.DistanceXZ(w.transform.position, me) <= reach);
                // Called with that wanderer's id, or null when none is near.
                Pins.Drop(Pins.Kind.Wanderer, near != null ? near.Id : null);
                if (near != null) Pins.Note(Pins.Kind.Wanderer, near.Id, near.transform.position, reach, Wanderer.Title, near.StateNow == 1,
                    overlay: near.StateNow == 1 ? Pins.Overlay.Chest : Pins.Overlay.None);
                return;
            }
            // With an active record the pin sits at the recorded position, so players see it from
            // anywhere.
            Pins.Drop(Pins.Kind.Wanderer, a.Id);
            Pins.Note(Pins.Kind.Wanderer, a.Id, a.Pos, Tunables.Of("wanderer.discover"), Wanderer.Title, a.State == 1,
                overlay: a.State == 1 ? Pins.Overlay.Chest : Pins.Overlay.None);
        }
    }
}
