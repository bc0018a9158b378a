/*
 * Tracks one Blight zone in one of two modes: as the in-world object that rereads its networked
 * ZDO every half second, or as a client proxy that FeedRemote refreshes from a CorruptMap entry.
 * Both paths build the base shape once, add the zone to CorruptZones.Live and, outside headless
 * mode, attach a CorruptRift. After that they derive the level, fill need and current shape from
 * the shared values. Rescale shrinks the shape toward the altar as Collapse changes and bumps
 * Version so readers can tell it was rebuilt. Send forwards player ops to the owner through
 * BlightMist, and SpawnMother turns a finished zone into the boss fight at its altar.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// One Blight. In the world it reads its state from its ZDO.
    /// On a client it is a proxy built from CorruptMap's entry.
    /// </summary>
    public class CorruptZone : MonoBehaviour
    {
        public CorruptZones.Shape Base { get; private set; }
        public CorruptZones.Shape Shape { get; private set; }
        /// <summary>Bumped when the shape has been rebuilt.</summary>
        public int Version { get; private set; }
        public bool Remote { get; private set; }

        ZNetView nview;
        public Heightmap.Biome Top = Heightmap.Biome.Meadows;
        public string Uid = "";
        public int Kills;
        public int State;
        /// <summary>States as the altar reads them: filling, ready to call the Mother, Mother called.</summary>
        public const int Resting = BlightMist.Running, Awakened = BlightMist.Ready, Done = BlightMist.Summoned;
        public long Born;
        public float Collapse;
        public int Level = 1;
        public int Need = 1;
        /// <summary>
        /// Need adjusted for Collapse through BlightMist.NeedNow; it is recomputed whenever Need or
        /// Collapse is refreshed.
        /// </summary>
        public int NeedNow = 1;
        public Vector3 Altar;
        public string Pacts = "";
        /// <summary>
        /// Because this starts at 1, the first Rescale keeps Shape as Base unless the new factor
        /// differs from 1 by 0.01 or more.
        /// </summary>
        float scale = 1f;
        float nextRead;

        /// <summary>A rift on a client, fed from CorruptMap.</summary>
        internal void FeedRemote(CorruptMap.Entry e)
        {
            Remote = true;
            if (Base == null)
            {
                Base = new CorruptZones.Shape(e.Center, e.Seed, e.Radius);
                Shape = Base;
                Top = CreatureLevels.NextBossBiome();
                CorruptZones.Live.Add(this);
                if (!Env.Headless) gameObject.AddComponent<CorruptRift>().Zone = this;
            }

            Uid = e.Uid;
            Level = CreatureLevels.MistLevelAt(e.Center);
            Top = CreatureLevels.NextBossBiome();
            // Taking the larger value keeps kills that Send counted locally from being lowered by
            // an entry that does not include them yet.
            Kills = Mathf.Max(Kills, e.Fill);
            Need = BlightMist.FillNeed(e.Population);
            State = e.State;
            Born = e.Born;
            Collapse = e.Collapse;
            Altar = e.Altar;
            Pacts = e.Pacts ?? "";
            NeedNow = BlightMist.NeedNow(Need, Collapse);
            Rescale();
        }

        void Awake() => nview = GetComponent<ZNetView>();

        /// <summary>Ask the owner to apply an op.</summary>
        public void Send(string method) => Send(method, 0);

        public void Send(string method, int arg)
        {
            if (string.IsNullOrEmpty(Uid)) { Plugin.Log?.LogWarning($"[Blight] {method}: zone without uid"); return; }
            // A kill on an open zone (State 0) is counted locally at once, at least one even when
            // arg is 0; in the world the next ZDO read overwrites this count.
            if (method == "PT_BlightKill" && State == 0)
                Kills += Mathf.Max(1, arg);
            BlightMist.RequestOp(Uid, method, arg);
        }

        void Update()
        {
            if (Remote)
            {
                Level = CreatureLevels.MistLevelAt(transform.position);
                Top = CreatureLevels.NextBossBiome();
                return;
            }
            if (nview == null || !nview.IsValid()) return;
            ZDO z = nview.GetZDO();

            if (Base == null)
            {
                int seed = z.GetInt(CorruptZones.SeedKey, 0);
                float radius = z.GetFloat(CorruptZones.RadiusKey, 0f);
                // A zero radius means the ZDO has not been filled yet, so building waits for a
                // later frame.
                if (radius <= 0f) return;
                Base = new CorruptZones.Shape(transform.position, seed, radius);
                Shape = Base;
                Top = CreatureLevels.NextBossBiome();
                CorruptZones.Live.Add(this);
                nextRead = 0f;
                if (!Env.Headless) gameObject.AddComponent<CorruptRift>().Zone = this;
            }

            if (Time.time >= nextRead)
            {
                nextRead = Time.time + 0.5f;
                Uid = z.GetString(BlightMist.UidKey, "");
                Level = CreatureLevels.MistLevelAt(transform.position);
                Top = CreatureLevels.NextBossBiome();
                Kills = z.GetInt(BlightMist.FillKey);
                Need = BlightMist.FillNeed(z.GetInt(BlightMist.NeedKey, 1));
                State = z.GetInt(BlightMist.StateKey);
                Born = z.GetLong(BlightMist.BornKey);
                Collapse = z.GetFloat(BlightMist.CollapseKey);
                NeedNow = BlightMist.NeedNow(Need, Collapse);
                Altar = z.GetVec3(BlightMist.AltarKey, Base.Center);
                Pacts = z.GetString(BlightPacts.PactsKey, "");
                Rescale();

                // Runs on every read and passes this zone's uid to CorruptMap.DropProxy once the
                // zone exists in the world.
                CorruptMap.DropProxy(Uid);
            }
        }

        void Rescale()
        {
            float s = BlightMist.ScaleOf(Collapse);
            // Changes under 0.01 keep the current Shape, so small Collapse jitter neither rebuilds
            // it nor bumps Version.
            if (Mathf.Abs(s - scale) < 0.01f) return;
            scale = s;
            Shape = Base.Scaled(Altar, s);
            Version++;
        }

        /// <summary>The rift ran dry. The world becomes a boss fight.</summary>
        internal void SpawnMother()
        {
            GameObject prefab = MistMother.Prefab()
                ?? RunicBiomeKin.For(Heightmap.Biome.Mistlands, RunicBiomeKin.Slot.Champion,
                                     (uint)Random.Range(0, 997));
            if (prefab == null) return;

            // on the Altar itself: the altar is the Blight's stone.
            Vector3 pos = Altar + new Vector3(Random.Range(-1f, 1f), 0f, 9f);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float h))
                pos.y = h + 0.3f;
            GameObject go = BlightMist.Spawn(prefab, pos, Quaternion.identity, Uid, warden: true);
            // Returning here, or earlier when no prefab was found, leaves State unchanged and
            // spends no blood.
            if (go == null) return;

            Character boss = go.GetComponent<Character>();
            BlightMist.FitWarden(boss, Top);

            int stars = BlightAltar.SpendBlood(Uid);
            if (stars > 0) BossStars.Give(boss, stars);
            State = 2;

            GameObject offering = WaveFx.Resolve("vfx_offering");
            if (offering != null) Object.Instantiate(offering, Altar + Vector3.up, Quaternion.identity);
        }

        void OnDestroy() => CorruptZones.Live.Remove(this);
    }
}
