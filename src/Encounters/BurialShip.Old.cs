/*
 * Runs a burial-ship encounter as a persistent networked object: cargo, hazard, wave count, wave
 * progress and state are stored in its ZDO, so every peer reads the same values while only the
 * owner moves the fight forward. A repeating Tick updates the seal light, mist and props on every
 * peer. On the owner it runs the waves while the ship is Woken, and otherwise removes stray
 * guardians; in the Taken state it also hands out the reward. Interacting asks Encounter.Claim to
 * move Sealed to Woken or Defeated to Taken. Waves_ marks spawn points, spawns each wave tagged
 * with the ship's id, and claims Defeated once the last wave is dead. Harmony patches register the
 * template prefab, place ships in new zones and strip the guardians' own drops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PassiveTree.Encounters {

    /// <summary>
    /// One component per ship instance. Hoverable and Interactable give it hover text and the use
    /// key, and a static list tracks the loaded instances.
    /// </summary>
    public class BurialShip : MonoBehaviour, Hoverable, Interactable {
        public const string PrefabId = "PoV_BurialShip";
        /// <summary>
        /// Stored in the ZDO as ints. Reordering either enum changes what existing saved ships read
        /// back.
        /// </summary>
        public enum Cargo { Warrior, Guard, Smith, Runecarver, Seafarer, Jarl }
        public enum Hazard { None, Embers, Barrow, ColdTrail, Chains }
        /// <summary>
        /// Encounter states in the order the fight moves through them. ShowState relies on the
        /// numeric order when it keeps chains visible only while the state is below Taken.
        /// </summary>
        public const int Sealed = 0, Woken = 1, Defeated = 2, Taken = 3, Empty = 4;
        /// <summary>
        /// ZDO keys. CargoKey through WaveKey describe the ship, ItemsKey and RolledKey hold the
        /// pending reward, SeenKey holds the last time a player was near, and MobKey and MobWaveKey
        /// are written on each spawned guardian.
        /// </summary>
        const string CargoKey = "pt.ship.cargo", HazardKey = "pt.ship.hazard";
        const string WavesKey = "pt.ship.waves", WaveKey = "pt.ship.wave";
        const string CompactKey = "pt.ship.compact";
        const string ItemsKey = "pt.ship.items", RolledKey = "pt.ship.rolled", AloneKey = "pt.ship.alone";
        const string SeenKey = "pt.ship.seen", NextKey = "pt.ship.next", MobKey = "pt.ship.of", MobWaveKey = "pt.ship.mobwave";

        /// <summary>
        /// Reads the current value of one of the Knobs below by its id.
        /// </summary>
        static float K(string id) => Tunables.Of(id);

        /// <summary>
        /// Can be null until Start or Setup runs, which is why most properties check it before
        /// touching the ZDO.
        /// </summary>
        ZNetView nview;
        Layout layout;
        PropSet set;
        readonly List<GameObject> decor = new List<GameObject>();
        GameObject sealGlow, fog;
        Light sealLight;
        /// <summary>
        /// Last state applied to the visuals; -1 means none yet, so the next ShowState always
        /// applies.
        /// </summary>
        int shownState = -1;
        float aloneSince = -1f;
        /// <summary>
        /// Time.time at which the marked wave spawns; -1 means no wave is currently marked.
        /// </summary>
        float telegraphAt = -1f;
        /// <summary>
        /// Positions marked for the coming wave, reused by Spawn so guardians appear where the
        /// effects were shown.
        /// </summary>
        readonly List<Vector3> telegraphed = new List<Vector3>();
        static GameObject prefab;
        /// <summary>
        /// Inactive holder for the template prefab, so the template's own components never run.
        /// </summary>
        static Transform shelf;

        /// <summary>
        /// Tunable defaults, read by id through K. For example, ship.leave at 90 s closes a woken
        /// ship once nobody has been near for longer than that.
        /// </summary>
        internal static readonly Tunables.Knob[] Knobs = {
            new Tunables.Knob("ship.per-zone", Stat.ItemQuantityPct, "Burial ships: chance per newly generated zone", 0.018f, false, ""),
            new Tunables.Knob("ship.discover", Stat.ItemQuantityPct, "Burial ships: discovery distance of the map mark", 80f, false, "m"),
            new Tunables.Knob("ship.wave-size", Stat.ItemQuantityPct, "Burial ships: guardians in the first wave for one player", 4f, false, ""),
            new Tunables.Knob("ship.wave-pause", Stat.ItemQuantityPct, "Burial ships: pause before the next wave", 4f, false, "s"),
            new Tunables.Knob("ship.leave", Stat.ItemQuantityPct, "Burial ships: everyone gone this long - the waves stop and the seal closes again", 90f, false, "s"),
            new Tunables.Knob("ship.leash", Stat.ItemQuantityPct, "Burial ships: a guardian farther than this returns to the ship", 45f, false, "m"),
        };

        /// <summary>
        /// Rebuilds all props from scratch, for example after the compact flag changes in Setup.
        /// Resetting shownState makes the next Tick reapply lights, mist and prop state to the new
        /// set.
        /// </summary>
        public void Redress() {
            foreach (var g in decor) if (g != null) Destroy(g);
            decor.Clear();
            if (set != null) Destroy(set.gameObject);
            set = null;
            Dress();
            shownState = -1;
            if (sealGlow == null) BuildSeal();
        }
        /// <summary>
        /// False on an invalid or missing view, so a ship that is not yet networked dresses as the
        /// full-size layout.
        /// </summary>
        public bool Compact => nview != null && nview.IsValid() && nview.GetZDO().GetBool(CompactKey, false);
        /// <summary>
        /// Picks the layout and prop set by the compact flag, then builds the props for the current
        /// cargo and state. Parts are also kept in decor so Redress can destroy them.
        /// </summary>
        void Dress() {
            string id = Compact ? "burial-ship-compact" : "burial-ship";
            layout = Layout.Get(id);
            set = PropSet.Build(id, transform, Vector3.zero, Quaternion.identity, 1f, Kind.ToString().ToLowerInvariant(), StateName(StateNow), enabled: true);
            if (set != null) decor.AddRange(set.Parts);
        }
        static string StateName(int s) => s == Taken ? "taken" : s == Defeated ? "defeated"
            : s == Woken ? "woken" : s == Sealed ? "sealed" : "empty";
        public Cargo Kind => nview != null && nview.IsValid()
            ? (Cargo)nview.GetZDO().GetInt(CargoKey, 0) : Cargo.Warrior;
        public Hazard Danger => nview != null && nview.IsValid()
            ? (Hazard)nview.GetZDO().GetInt(HazardKey, 0) : Hazard.None;
        /// <summary>
        /// Never below 3 when read: a stored 2 still yields three waves, while 4 is kept as 4.
        /// </summary>
        public int Waves => nview != null && nview.IsValid() ? Mathf.Max(3, nview.GetZDO().GetInt(WavesKey, 3)) : 3;
        /// <summary>
        /// Number of waves already spawned, not the wave currently being fought; the hover text
        /// raises 0 to 1.
        /// </summary>
        public int Wave => nview != null && nview.IsValid() ? nview.GetZDO().GetInt(WaveKey, 0) : 0;
        public int StateNow => Encounter.State(nview);
        public int Level => Encounter.Level(nview);
        public string Id => Encounter.Id(nview);

        /// <summary>
        /// Only the owner writes the description. On any other peer the call returns early and the
        /// ship keeps whatever its ZDO already holds.
        /// </summary>
        public void Setup(Cargo cargo, Hazard hazard, int waves, bool compact = false) {
            if (nview == null) nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsOwner()) return;
            var zdo = nview.GetZDO();
            zdo.Set(CargoKey, (int)cargo);
            zdo.Set(HazardKey, (int)hazard);
            zdo.Set(WavesKey, waves);
            if (compact) zdo.Set(CompactKey, true);
            Encounter.Level(nview); Encounter.Id(nview);
            Redress();
        }

        /// <summary>
        /// Registers the ship and starts the tick. Dressing is skipped when Setup already built
        /// decor.
        /// </summary>
        void Start() {
            nview = GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;
            if (decor.Count == 0) Dress();
            if (sealGlow == null) BuildSeal();
            if (!Ships.Contains(this)) Ships.Add(this);
            Plugin.Log?.LogInfo($"[Ладья] {Id}: загружена, состояние {StateNow}, хозяин {nview.IsOwner()}");
            // left without anyone coming back: the seal closes again
            if (nview.IsOwner() && StateNow == Woken) {
                // SeenKey is the last network time a player was within range. Zero means never,
                // and the seal is then left alone.
                double lost = nview.GetZDO().GetLong(SeenKey, 0);
                double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
                // Example: last seen at 1000 s, loaded at 1095 s, ship.leave 90 → 95 > 90, so
                // guardians are removed and the ship seals again.
                if (lost > 0 && now - lost > K("ship.leave")) {
                    Plugin.Log?.LogInfo($"[Ладья] {Id}: стояла без игроков {now - lost:0} с - печать закрывается");
                    Reset_(Mobs());
                }
            }
            // A random first delay of 0.2–0.7 s spreads the half-second ticks of many ships across
            // frames.
            InvokeRepeating(nameof(Tick), Random.Range(0.2f, 0.7f), 0.5f);
        }
        /// <summary>
        /// Keeps the static list from holding destroyed ships.
        /// </summary>
        void OnDestroy() { Ships.Remove(this); }

        // --- visual: the seal light and the mist ---
        void BuildSeal() {
            // the props come from the set; the seal light is built here
            Vector3 sLoc = layout != null
                ? layout.Anchor("seal", new Vector3(0f, 1.6f, 2.2f))
                : new Vector3(0f, 1.6f, 2.2f);
            // Point light whose color and intensity ShowState changes per state.
            sealGlow = new GameObject("seal");
            sealGlow.transform.SetParent(transform, false);
            sealGlow.transform.localPosition = sLoc;
            sealLight = sealGlow.AddComponent<Light>();
            sealLight.type = LightType.Point;
            sealLight.range = 6f;
            sealLight.intensity = 1.4f;
            sealLight.color = new Color(0.55f, 0.75f, 1f);
            // Small collider on the seal, presumably so the player can aim at it for hover and
            // use.
            sealGlow.AddComponent<SphereCollider>().radius = 0.6f;
        }
        /// <summary>
        /// Cheap to call every tick because it returns at once when the state has not changed.
        /// </summary>
        void ShowState(int s) {
            if (s == shownState) return;
            shownState = s;
            // Light is off for Empty and Taken. It is green-white and brighter while Woken, blue
            // while Sealed, and warm for Defeated.
            if (sealLight != null) { sealLight.enabled = s != Empty && s != Taken;
                sealLight.color = s == Woken ? new Color(0.45f, 1f, 0.75f) : s == Sealed ? new Color(0.55f, 0.75f, 1f) : new Color(1f, 0.78f, 0.4f);
                sealLight.intensity = s == Woken ? 2.4f : 1.3f;
            }
            // Mist exists only while Woken and is destroyed on any other state. When no prop set
            // exists, only parts named with "chain" are toggled.
            bool awake = s == Woken;
            if (awake && fog == null) fog = Decor.Local("vfx_swamp_mist", transform, Vector3.zero, Quaternion.identity, Vector3.one * 0.35f);
            if (!awake && fog != null) { Destroy(fog); fog = null; }
            if (set != null) set.Show(StateName(s), enabled: true);
            else foreach (var d in decor) if (d != null && d.name.IndexOf("chain", StringComparison.OrdinalIgnoreCase) >= 0) d.SetActive(s < Taken);
        }
        /// <summary>
        /// Every peer updates visuals and the map pin; only the owner drives waves, sweeps and
        /// reward drops.
        /// </summary>
        void Tick() {
            if (nview == null || !nview.IsValid()) return;
            int s = StateNow;
            ShowState(s);
            Pins.Ship(this);
            if (!nview.IsOwner()) return;
            // Any state other than Woken clears leftover guardians. Taken also ejects the reward.
            if (s == Woken) Waves_();
            else { Sweep(); if (s == Taken) Eject(); }
        }

        /// <summary>
        /// One owner step of the fight: check whether players are present, leash guardians, apply
        /// hazards while any guardian lives, and mark and spawn the next wave once all are dead.
        /// </summary>
        void Waves_() {
            var zdo = nview.GetZDO();
            var mobs = Mobs();
            // Network time is used so SeenKey stays comparable after reloads and ownership
            // changes.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            // nobody around for a while: the guardians are removed and the seal closes again
            if (Encounter.PlayersNear(transform.position, 60f) == 0) {
                double lost = zdo.GetLong(SeenKey, 0);
                if (lost > 0 && now - lost > K("ship.leave")) {
                    Plugin.Log?.LogInfo($"[Ладья] {Id}: все ушли {now - lost:0} с назад - печать закрывается, хранителей {mobs.Count}");
                    Reset_(mobs);
                }
                return;
            }
            // Refreshed every tick a player is within 60 m.
            zdo.Set(SeenKey, (long)now);
            // guardians chase further than anyone will - leash them back to the ship
            foreach (var m in mobs) {
                // Horizontal distance over ship.leash (45 m by default), or more than 8 m below
                // the ship, pulls the guardian back to a random spawn spot. Only an owned guardian
                // can be moved here.
                Vector3 off = m.transform.position - transform.position;
                if (new Vector2(off.x, off.z).magnitude > K("ship.leash") ||
                    m.transform.position.y < transform.position.y - 8f) {
                    Vector3 home = Spot(Random.Range(0, 99));
                    var mnv = m.m_nview;
                    if (mnv != null && mnv.IsOwner()) { m.transform.position = home + Vector3.up * 0.3f; m.m_body?.Sleep(); }
                }
            }
            // While any guardian lives, no wave is marked and any pending mark is dropped.
            if (mobs.Count > 0) {
                telegraphAt = -1f;
                Dangers(mobs);
                return;
            }
            int wave = zdo.GetInt(WaveKey, 0);
            // All waves spawned and none alive: claim Woken → Defeated, with a sound played only
            // if the claim succeeded.
            if (wave >= Waves) { Encounter.Claim(nview, Woken, Defeated, ok => { if (ok) Fx("sfx_Bonemass_death", transform.position); }); return; }
            // Two-phase step. The first tick marks spawn points and sets the timer; a later tick,
            // once the timer passes, spawns the wave and advances WaveKey.
            if (telegraphAt < 0) {
                // The first wave follows waking after 1.5 s; later waves wait ship.wave-pause (4 s
                // by default).
                telegraphAt = Time.time + (wave == 0 ? 1.5f : K("ship.wave-pause"));
                telegraphed.Clear();
                // wave counts waves already spawned, so this sizes the wave about to come,
                // numbered from 1.
                int n = WaveCount(wave + 1);
                for (int i = 0; i < n; i++) {
                    // The offset wave * 7 moves each wave's spiral start so consecutive waves do
                    // not reuse the same points.
                    var p = Spot(i + wave * 7);
                    telegraphed.Add(p);
                    Fx("vfx_spawn_small", p);
                }
                // Funeral Embers strike before every wave except the first.
                if (Danger == Hazard.Embers && wave > 0)
                    ShipHazards.Strike(ShipHazards.Fx.Embers, Level, 2.5f, 2f, ShipHazards.EmberPoints(transform, wave));
            } else if (Time.time >= telegraphAt) {
                // WaveKey advances right after spawning. A reload then cannot spawn the same wave
                // twice.
                telegraphAt = -1f;
                Spawn(wave + 1);
                zdo.Set(WaveKey, wave + 1);
            }
        }

        /// <summary>
        /// Timed hazards that run only while guardians are alive.
        /// </summary>
        void Dangers(List<Character> mobs) {
            // Cold Trail fires every 3 s at guardians of level 3 or more and at those from the
            // last wave; nothing happens if none qualify.
            if (Danger == Hazard.ColdTrail && Time.time >= nextFrost) {
                nextFrost = Time.time + 3f;
                // guardians of three stars and up, and those of the last wave, leave frost
                var cold = new List<Vector3>();
                // MobWaveKey equals Waves only for guardians spawned in the final wave.
                foreach (var m in mobs) if (m.GetLevel() >= 3 || m.m_nview.GetZDO().GetInt(MobWaveKey, 0) == Waves) cold.Add(m.transform.position);
                if (cold.Count > 0) ShipHazards.Strike(ShipHazards.Fx.Frost, Level, 1.6f, 4f, cold);
            }
            if (Danger == Hazard.Chains && Time.time >= nextChain) {
                // nextChain starts at 0, so the first pass only arms the timer. Chains then strike
                // every 9 s along a line seeded from the time.
                if (nextChain > 0) ShipHazards.Strike(ShipHazards.Fx.Chain, Level, 1.3f, 1.6f,
                    ShipHazards.ChainLine(transform, (int)(Time.time * 10f)));
                nextChain = Time.time + 9f;
            }
        }
        /// <summary>
        /// Timers in Time.time. They are kept across waves and reset only when the component is
        /// recreated.
        /// </summary>
        float nextFrost, nextChain;

        /// <summary>
        /// Runs at most every 2 s. A guardian owned elsewhere first has its ownership claimed, so a
        /// later sweep can destroy it.
        /// </summary>
        void Sweep() {
            // outside the fight no guardian stays: they are removed, taking ownership first where needed
            if (Time.time < nextSweep) return;
            nextSweep = Time.time + 2f;
            var strays = Mobs();
            if (strays.Count > 0) Plugin.Log?.LogInfo($"[Ладья] {Id}: {strays.Count} хранителей спящей ладьи уходят");
            foreach (var m in strays) {
                var mnv = m.m_nview;
                if (mnv == null || !mnv.IsValid()) continue;
                if (mnv.IsOwner()) ZNetScene.instance.Destroy(m.gameObject);
                else mnv.ClaimOwnership();
            }
        }
        float nextSweep;

        /// <summary>
        /// Destroys owned guardians, zeroes the wave count and absence time, and writes Sealed
        /// straight into the state key.
        /// </summary>
        void Reset_(List<Character> mobs) {
            foreach (var m in mobs) if (m != null && m.m_nview != null && m.m_nview.IsOwner()) ZNetScene.instance.Destroy(m.gameObject);
            var z = nview.GetZDO();
            z.Set(WaveKey, 0);
            z.Set(SeenKey, 0L);
            z.Set("pt.enc.state", Sealed);
            aloneSince = -1f;
            telegraphAt = -1f;
        }

        // --- spawning ---
        int Players => Mathf.Max(1, Encounter.PlayersNear(transform.position, 50f));
        /// <summary>
        /// Wave n asks for the base size plus n - 1 before the party adjustment. With the default
        /// 4, waves 1, 2 and 3 pass 4, 5 and 6 together with the number of players within 50 m.
        /// </summary>
        int WaveCount(int wave) => Halls.HallsParty.ShipWave(Mathf.RoundToInt(K("ship.wave-size")) + (wave - 1), Players);
        /// <summary>
        /// Returns a world position on the ground for index i. The index only selects the anchor or
        /// the spiral step.
        /// </summary>
        Vector3 Spot(int i) {
            // placed spawn anchors first, otherwise a spiral around the ship
            var spots = layout?.AnchorsOf("spawn");
            Vector3 local;
            // Anchors are cycled by index; Math.Abs keeps negative indices in range. Each point is
            // jittered up to 1.2 m on x and z.
            if (spots != null && spots.Count > 0) {
                local = spots[Math.Abs(i) % spots.Count]
                    + new Vector3(Random.Range(-1.2f, 1.2f), 0f, Random.Range(-1.2f, 1.2f));
            } else {
                // Steps by about 137.5° per index, with the radius cycling 6, 7.5, 9 m. Example: i
                // = 0 → (0, 0, 6); i = 1 → angle 2.4 rad at 7.5 m; i = 3 → back to 6 m.
                float ang = i * 2.39996f;
                local = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * (6f + (i % 3) * 1.5f);
            }
            // Local offsets turn with the ship's rotation before the ground snap.
            Vector3 p = transform.TransformPoint(local);
            // snap to the solid ground below
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float gh)) p.y = gh;
            return p;
        }

        // rosters follow the level: skeletons, draugr from swamp level, the charred from ash lands level
        static string[] Roster(int level, int wave, int waves, out string guardian) {
            // Ash lands is checked first, so a level that also passes the swamp threshold takes
            // the ash-lands roster.
            bool ashlands = level >= BiomeLevels.Of(Heightmap.Biome.AshLands);
            bool swamp = level >= BiomeLevels.Of(Heightmap.Biome.Swamp);
            // The guardian kind for the last wave, returned alongside the roster.
            guardian = ashlands ? "Charred_Melee" : swamp ? "Draugr_Elite" : "Skeleton";
            // Repeated names weight the picks. At low levels wave 1 gives a Skeleton 2 times in 3.
            if (wave == 1) return !ashlands
                ? new[] { "Skeleton", "Skeleton", "Skeleton_Poison" }
                : new[] { "Charred_Melee", "Charred_Archer" };
            // Middle waves, between the first and the last.
            if (wave < waves) return !ashlands
                ? (swamp
                    ? new[] { "Skeleton", "Ghost", "Draugr", "Draugr_Ranged", "Wraith" }
                    : new[] { "Skeleton", "Skeleton", "Ghost" })
                : new[] { "Charred_Melee", "Charred_Archer", "Charred_Mage", "Charred_Twitcher" };
            // Final-wave roster; Spawn adds the guardians on top of it.
            return !ashlands
                ? (swamp ? new[] { "Draugr", "Draugr_Ranged", "Skeleton" } : new[] { "Skeleton", "Skeleton_Poison" })
                : new[] { "Charred_Melee", "Charred_Archer" };
        }

        /// <summary>
        /// Spawns one numbered wave, tags every creature with this ship's id and wave, and sets up
        /// levels, stars and AI.
        /// </summary>
        void Spawn(int wave) {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            int level = Level;
            string[] roster = Roster(level, wave, Waves, out string elite);
            // the last wave brings guardians: two under the Call of the Barrow, more for a larger party
            int n = WaveCount(wave);
            bool last = wave == Waves;
            int players = Players;
            // Only the last wave adds guardians: one, or two under Call of the Barrow, plus a
            // party bonus.
            int guards = last ? (Danger == Hazard.Barrow ? 2 : 1) + Halls.HallsParty.ShipGuardians(players) : 0;
            // Seeded by ship id and wave number, so the same ship and wave always roll the same
            // roster picks.
            var rng = new System.Random(LootDrops.SeedOf(Id + ":" + wave));
            Fx("sfx_DraugrSpawn", transform.position);
            // Guardians fill the first indices and so take the first marked spots. A missing
            // prefab skips its slot without a replacement.
            for (int i = 0; i < n + guards; i++) {
                bool elite0 = i < guards;
                string pick = elite0 ? elite : roster[rng.Next(roster.Length)];
                var prefab = scene.GetPrefab(pick);
                if (prefab == null) continue;
                // Creatures beyond the marked points get fresh spiral spots.
                Vector3 at = i < telegraphed.Count ? telegraphed[i] : Spot(i + wave * 7);
                // Faces the ship on the horizontal plane. Within about 0.1 m of the centre it
                // falls back to the default rotation.
                Vector3 face = transform.position - at; face.y = 0f;
                var go = Instantiate(prefab, at + Vector3.up * 0.2f,
                    face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face) : Quaternion.identity);
                var ch = go.GetComponent<Character>();
                // A prefab without Character cannot be tracked by Mobs, so the object is
                // destroyed.
                if (ch == null) { Destroy(go); continue; }
                var m = ch.m_nview;
                if (m == null || !m.IsValid()) continue;
                var zdo = m.GetZDO();
                // These tags are how Mobs, IsMob, Cold Trail and the drop patch recognise the
                // ship's guardians.
                zdo.Set(MobKey, Id);
                zdo.Set(MobWaveKey, wave);
                CreatureLevels.Set(ch, level, Encounter.NativeLevel(pick), elite0);
                // guardians have at least three stars; the rest roll their stars
                if (elite0) ch.SetLevel(Mathf.Max(ch.GetLevel(), 3));
                else RarityRoll.RollStars(ch, 3);
                // Party marks and difficulty are applied after the level, so they see the final
                // stars.
                Halls.HallsParty.ShipMark(ch, players);
                EnemyDifficulty.Ensure(ch);
                // they hunt the players, stay through the day and leave buildings alone
                var ai = go.GetComponent<MonsterAI>();
                // Keeps guardians active in daylight and aimed at players, not at their buildings.
                if (ai != null) { ai.SetHuntPlayer(true); ai.m_despawnInDay = false; ai.m_attackPlayerObjects = false; }
                Fx(elite0 ? "vfx_DraugrSpawn" : "vfx_spawn_small", at);
            }
        }

        /// <summary>
        /// Living guardians of this ship, found by a scan of all loaded characters. Dead ones and
        /// those without a valid view are left out.
        /// </summary>
        List<Character> Mobs() {
            var list = new List<Character>();
            string id = Id;
            foreach (var c in Character.GetAllCharacters()) {
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid()) continue;
                if (c.m_nview.GetZDO().GetString(MobKey, "") == id) list.Add(c);
            }
            return list;
        }
        /// <summary>
        /// True for a guardian of any ship, since only a non-empty tag is checked.
        /// </summary>
        public static bool IsMob(Character c) => c != null && c.m_nview != null && c.m_nview.IsValid()
            && c.m_nview.GetZDO().GetString(MobKey, "").Length > 0;

        /// <summary>
        /// Spawns a named effect prefab; unknown names and a missing scene do nothing.
        /// </summary>
        static void Fx(string prefab, Vector3 at) { var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null; if (p != null) Instantiate(p, at, Quaternion.identity); }

        // --- rewards ---
        // the cargo decides the kind of loot and how many rolls it gets
        static int Rolls(Cargo c, System.Random rng) {
            // rng.Next upper bounds are exclusive: Warrior, Guard and Runecarver get 4–6 rolls,
            // Smith 5–8, Seafarer 2–4, and Jarl 5–7.
            switch (c) {
                case Cargo.Runecarver: case Cargo.Warrior: case Cargo.Guard:
                    return rng.Next(4, 7);
                case Cargo.Smith: return rng.Next(5, 9);
                case Cargo.Seafarer: return rng.Next(2, 5);
                default: return rng.Next(5, 8);
            }
        }
        public static EncounterLoot.Kind LootKind(Cargo c) {
            switch (c) {
                case Cargo.Warrior: return EncounterLoot.Kind.Weapons;
                case Cargo.Guard: return EncounterLoot.Kind.Armour;
                case Cargo.Smith: return EncounterLoot.Kind.Materials;
                case Cargo.Runecarver: return EncounterLoot.Kind.Currency;
                case Cargo.Seafarer: return EncounterLoot.Kind.Mixed;
                default: return EncounterLoot.Kind.Accessories;
            }
        }
        /// <summary>
        /// Any hazard adds 0.25 rarity. Quantity gains 0.3 under Barrow, or 0.15 under the other
        /// hazards.
        /// </summary>
        static float HazardRarity(Hazard h) => h != Hazard.None ? 0.25f : 0f;
        static float HazardQuantity(Hazard h) => h == Hazard.Barrow ? 0.3f : h != Hazard.None ? 0.15f : 0f;

        /// <summary>
        /// Rolls the reward once and stores it in the ZDO, so every later Eject reads the same
        /// items.
        /// </summary>
        void RollReward() {
            var zdo = nview.GetZDO();
            // RolledKey keeps a second call, or another peer, from rolling again.
            if (zdo.GetBool(RolledKey, false)) return;
            Player p = Player.m_localPlayer;
            // Seeded by ship id: the roll count and items are reproducible for the same ship.
            var rng = new System.Random(LootDrops.SeedOf("ship:" + Id));
            // Jarl ships add 0.5 rarity on top of the hazard bonus.
            var ctx = EncounterLoot.Context(p, "ship:" + Id, transform.position, Level, HazardQuantity(Danger), HazardRarity(Danger) + (Kind == Cargo.Jarl ? 0.5f : 0f), "dungeon-chest");
            var items = EncounterLoot.Roll(LootKind(Kind), ctx, Rolls(Kind, rng), rng);
            // Seafarer coins go to the front of the list, and Eject takes items from the back, so
            // they drop last.
            if (Kind == Cargo.Seafarer) {
                var coin = EncounterLoot.Coins(Level, 1f + HazardQuantity(Danger), rng);
                if (coin != null) items.Insert(0, coin);
            }
            // The items live in an 8 by 8 inventory only so they can be serialised into one base64
            // string.
            var inv = new Inventory("ship", null, 8, 8);
            foreach (var it in items) inv.AddItem(it);
            var pkg = new ZPackage(); inv.Save(pkg);
            zdo.Set(ItemsKey, pkg.GetBase64());
            zdo.Set(RolledKey, true);
            Plugin.Log?.LogInfo($"[Ладья] {Kind} ур.{Level}: {items.Count} наград");
        }
        // the rolled reward leaves the ship in small batches, up to three items a beat.
        // Items leave the saved list as they drop, so a reload mid-shower resumes
        // instead of duplicating.
        float nextBurst;
        /// <summary>
        /// Owner-only, called on Taken ticks. The first call rolls and waits 0.8 s; each later beat
        /// drops up to three items until the list is empty, then sets Empty.
        /// </summary>
        void Eject() {
            var zdo = nview.GetZDO();
            if (!zdo.GetBool(RolledKey, false)) { RollReward(); nextBurst = Time.time + 0.8f; Fx("sfx_offering", transform.position); return; }
            // Beats are 0.6 s apart after the first batch.
            if (Time.time < nextBurst) return;
            var inv = new Inventory("ship", null, 8, 8);
            string blob = zdo.GetString(ItemsKey, "");
            if (blob.Length > 0) inv.Load(new ZPackage(blob));
            var rest = inv.GetAllItems();
            // Empty list: the state becomes Empty, which ends ejection and turns the light off.
            if (rest.Count == 0) { zdo.Set("pt.enc.state", Empty); Fx("vfx_odin_despawn", transform.position + Vector3.up); return; }
            Vector3 at = transform.TransformPoint(layout != null
                ? layout.Anchor("eject", new Vector3(0f, 0.5f, 4.5f))
                : new Vector3(0f, 0.5f, 4.5f));
            var batch = new List<ItemDrop.ItemData>();
            // Takes items from the end. Example: 7 items drop as 3, 3 and 1, and the next beat
            // finds none and empties the ship.
            for (int i = 0; i < 3 && rest.Count > 0; i++) {
                var it = rest[rest.Count - 1];
                inv.RemoveItem(it);
                batch.Add(it);
            }
            // The shortened list is saved before the drops are spawned, so a reload never drops an
            // item twice.
            var pkg = new ZPackage(); inv.Save(pkg);
            zdo.Set(ItemsKey, pkg.GetBase64());
            // Raises the drop point to at least 0.4 m above solid ground and never lowers it.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out var gh)) at.y = Mathf.Max(at.y, gh + 0.4f);
            LootDrops.SpawnFresh(at, batch);
            Plugin.Log?.LogInfo($"[Ладья] {Id}: порция {batch.Count} ({string.Join(", ", batch.Select(b => b.m_dropPrefab != null ? b.m_dropPrefab.name : "?"))}) у {at:0.0}, осталось {rest.Count - batch.Count}");
            Fx("vfx_spawn_small", at);
            nextBurst = Time.time + 0.6f;
        }

        public static string CargoName(Cargo c) {
            switch (c) {
                case Cargo.Warrior: return L.Id("enc.ship.cargo.warrior", "Warrior's Ship");
                case Cargo.Guard: return L.Id("enc.ship.cargo.guard", "Guardian's Ship");
                case Cargo.Smith: return L.Id("enc.ship.cargo.smith", "Smith's Ship");
                case Cargo.Runecarver: return L.Id("enc.ship.cargo.runecarver", "Runecarver's Ship");
                case Cargo.Seafarer: return L.Id("enc.ship.cargo.seafarer", "Seafarer's Ship");
                default: return L.Id("enc.ship.cargo.jarl", "Jarl's Ship");
            }
        }
        public static string CargoLoot(Cargo c) {
            switch (c) {
                case Cargo.Warrior: return L.Id("enc.ship.loot.warrior", "Weapons and shields");
                case Cargo.Guard: return L.Id("enc.ship.loot.guard", "Armour");
                case Cargo.Smith: return L.Id("enc.ship.loot.smith", "Metals and crafting materials");
                case Cargo.Runecarver: return L.Id("enc.ship.loot.runecarver", "Runes");
                case Cargo.Seafarer: return L.Id("enc.ship.loot.seafarer", "Coins, mixed goods, sometimes a treasure map");
                default: return L.Id("enc.ship.loot.jarl", "Rings, belts and trinkets, rarer than usual");
            }
        }
        /// <summary>
        /// None gets an empty string, and the hover text shows no hazard line for it.
        /// </summary>
        public static string HazardName(Hazard h) {
            switch (h) {
                case Hazard.Embers: return L.Id("enc.ship.hazard.embers", "Funeral Embers: marked ground flares before each wave");
                case Hazard.Barrow: return L.Id("enc.ship.hazard.barrow", "Call of the Barrow: two guardians in the last wave");
                case Hazard.ColdTrail: return L.Id("enc.ship.hazard.cold", "Cold Trail: guardians leave brief trails of frost");
                case Hazard.Chains: return L.Id("enc.ship.hazard.chains", "Torn Chains: ghostly chains sweep the ground after a warning");
                default: return "";
            }
        }

        // --- Hoverable / Interactable ---
        public float GetHoverOffset() => 0f;
        public string GetHoverName() => L.Id("enc.ship.name", "Sealed Ship") + " - " + CargoName(Kind);
        /// <summary>
        /// Shows cargo, waves and hazard only while Sealed or Woken. The use prompt appears for
        /// Sealed and Defeated.
        /// </summary>
        public string GetHoverText() {
            if (nview == null || !nview.IsValid()) return "";
            var sb = new StringBuilder();
            sb.Append(GetHoverName()).Append("  <color=#9A9A9A>")
              .Append(string.Format(L.Id("enc.level", "Level {0}"), Level)).Append("</color>\n");
            int s = StateNow;
            if (s == Sealed || s == Woken) {
                sb.Append("<color=#c9dca8>").Append(CargoLoot(Kind)).Append("</color>\n");
                sb.Append(string.Format(L.Id("enc.ship.waves", "{0} waves of the dead"), Waves));
                if (Danger != Hazard.None) sb.Append("\n<color=#e0a060>").Append(HazardName(Danger)).Append("</color>");
                sb.Append("\n<color=#9A9A9A>").Append(L.Id("enc.ship.sealed-gifts", "The guardians' spoils are sealed in the ship")).Append("</color>");
            }
            // While Woken, a count of 0 is shown as wave 1.
            if (s == Sealed) sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.ship.wake", "Wake the guardians"));
            else if (s == Woken) sb.Append("\n").Append(string.Format(L.Id("enc.ship.wave-now", "Wave {0} of {1}"), Mathf.Max(1, Wave), Waves));
            else if (s == Defeated) sb.Append("[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.ship.take", "Accept the gifts"));
            else sb.Append("<color=#9A9A9A>").Append(L.Id("enc.ship.empty", "Emptied")).Append("</color>");
            // Localize replaces $KEY_Use with the bound key.
            return Localization.instance.Localize(sb.ToString());
        }
        /// <summary>
        /// Returns true only when a state change was requested, so other interactables are not
        /// tried for the same press.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) {
            // Held presses and anyone but the local player are ignored.
            if (hold || user != (Humanoid)Player.m_localPlayer) return false;
            int s = StateNow;
            // Claim moves Sealed to Woken. Effects play only when the claim succeeded, and the
            // owner's Tick then starts the waves.
            if (s == Sealed) { Encounter.Claim(nview, Sealed, Woken, ok => { if (ok) { Fx("sfx_Bonemass_spawn_draugr_start", transform.position); Fx("fx_Fader_Fissure_Prespawn", transform.position); } }); return true; }
            // A failed Defeated → Taken claim means someone else took the gifts, and that is shown
            // to the user.
            if (s == Defeated) { Encounter.Claim(nview, Defeated, Taken, ok => { if (!ok) user.Message(MessageHud.MessageType.Center, L.Id("enc.ship.taken", "The gifts are already taken")); }); return true; }
            return false;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Returns null until the template is registered by the ZNetScene patch.
        /// </summary>
        public static BurialShip SpawnAt(Vector3 at, float yaw, Cargo cargo, Hazard hazard, int waves, bool compact = false) {
            if (prefab == null) return null;
            var geo = Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            var ship = geo.GetComponent<BurialShip>();
            ship.Setup(cargo, hazard, waves, compact);
            return ship;
        }
        /// <summary>
        /// Static registry filled in Start and emptied in OnDestroy.
        /// </summary>
        public static readonly List<BurialShip> Ships = new List<BurialShip>();

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class RegisterPrefab {
            /// <summary>
            /// Builds the template once and registers it with Content on every ZNetScene Awake.
            /// Exceptions are logged, not rethrown.
            /// </summary>
            static void Postfix() {
                try {
                    if (prefab == null) {
                        // Children of the inactive holder stay inactive, so the template's Start
                        // and Tick never run. DontDestroyOnLoad keeps it across scene loads.
                        if (shelf == null) { var h = new GameObject("PoV_Encounter_Templates"); h.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(h); shelf = h.transform; }
                        var go = new GameObject(PrefabId);
                        go.transform.SetParent(shelf, false);
                        var nv = go.AddComponent<ZNetView>();
                        // Persistent, so the ship's ZDO survives save and reload.
                        nv.m_persistent = true;
                        nv.m_type = ZDO.ObjectType.Default;
                        go.AddComponent<BurialShip>();
                        prefab = go;
                    }
                    Content.Prefab(prefab);
                } catch (Exception e) { Plugin.Log?.LogWarning("[Ладья] префаб: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "PlaceZoneCtrl")]
        static class Place {
            /// <summary>
            /// Rolls at most one ship per generated zone, with full and ghost spawn modes only.
            /// </summary>
            static void Postfix(ZoneSystem __instance, Vector2s zoneID, Vector3 zoneCenterPos, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects) {
                if (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return;
                var wg = WorldGenerator.instance;
                if (wg == null || prefab == null) return;
                try {
                    // The seed is mixed from the world seed and zone coordinates. A given world
                    // and zone always give the same result, as long as the order of draws below
                    // stays the same.
                    var rng = new System.Random(wg.GetSeed() ^ (zoneID.x * 92821) ^ (zoneID.y * 68917) ^ 372903);
                    // Default chance 0.018, about one ship per 55 zones.
                    if (rng.NextDouble() >= K("ship.per-zone")) return;
                    // dry ground only: never on the ocean
                    Vector3? pos = Encounter.Ground(zoneCenterPos, 26f, 7f, 10, rng, 1.2f, 0f, false);
                    // Null means no fitting ground point near the zone centre, and the zone gets
                    // no ship.
                    if (pos == null) return;
                    var biomeAt = wg.GetBiome(pos.Value);
                    if (biomeAt == Heightmap.Biome.Ocean || biomeAt == Heightmap.Biome.None) return;
                    // Ghost placement needs the ghost-init bracket and must report the object
                    // through spawnedObjects.
                    if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
                    var go = Instantiate(prefab, pos.Value, Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f));
                    // Cargo takes any of the six kinds. A hazard comes with chance 0.35, picked
                    // from 1–4 (Embers to Chains). A ship has 4 waves with chance 0.2, otherwise
                    // 3.
                    go.GetComponent<BurialShip>().Setup((Cargo)rng.Next(0, 6),
                        (Hazard)(rng.NextDouble() < 0.35 ? rng.Next(1, 5) : 0),
                        rng.NextDouble() < 0.2 ? 4 : 3,
                        false);
                    if (mode == ZoneSystem.SpawnMode.Ghost) { spawnedObjects.Add(go); ZNetView.FinishGhostInit(); }
                } catch (Exception e) { Plugin.Log?.LogWarning("[Ладья] размещение: " + e.Message); }
            }
        }

        // guardians drop nothing of their own; the spoils come only from the rolled reward
        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        static class NoDrops {
            /// <summary>
            /// Runs before the death drops. Clearing the list and disabling drops leaves the rolled
            /// reward as the only loot.
            /// </summary>
            static void Prefix(CharacterDrop __instance) {
                if (IsMob(__instance != null ? __instance.GetComponent<Character>() : null)) { __instance.m_drops?.Clear(); __instance.m_dropsEnabled = false; }
            }
        }
    }
}
