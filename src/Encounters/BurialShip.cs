/*
 * Runs one burial-ship encounter per loaded ship object and places those objects across the world.
 * Both placement paths share a pure, seeded choice of one zone per grid square. A hook on zone
 * creation instantiates the ship in new land, and a server sweep every five seconds writes ship
 * ZDOs into land already generated near players. On a loaded ship, a half-second Tick drives the
 * state stored in its ZDO: the owner runs telegraphed waves while it is woken, clears stray
 * guardians otherwise, and once it is taken rolls a seeded hold and ejects it in batches. Players
 * move the state forward only through Interact, one Encounter.Claim transition at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // A ship of the dead placed in the world, at most one per square of a zone grid.
    // Waking it starts waves of undead guardians, the last wave with extra guardians.
    // Once the deck is clear the gifts can be accepted: the hold is rolled by cargo
    // kind and hazard, and its items come out in small batches until it is empty.
    // A woken ship nobody stays near closes its seal again.
    public class BurialShip : MonoBehaviour, Hoverable, Interactable
    {
        // What sits on the deck.
        public enum Cargo { Warrior, Guard, Smith, Runecarver, Seafarer, Jarl }
        // The extra danger of a ship.
        public enum Hazard { None, Embers, Barrow, ColdTrail, Chains }

        // Tunable numbers of the sites and their waves.
        static float K(string id) { return Tunables.Of(id); }
        /// <summary>
        /// Every knob is read by its id through K each time it is used. Some readers reshape the
        /// value: ship.cell is rounded and clamped to 1..16 in Cell, ship.wave-size is rounded in
        /// WaveCount, and the two runecarver shares are clamped to 0..1 in RollReward.
        /// </summary>
        internal static readonly Tunables.Knob[] Knobs =
        {
            new Tunables.Knob("ship.cell", Stat.ItemQuantityPct,
                "Burial ships: side of the square (in zones) that holds at most one ship",
                3f, false, ""),
            new Tunables.Knob("ship.chance", Stat.ItemQuantityPct,
                "Burial ships: chance that a square holds a ship",
                0.30f, false, ""),
            new Tunables.Knob("ship.backfill", Stat.ItemQuantityPct,
                "Burial ships: zones made before are given their ship within this distance of a player",
                700f, false, "m"),
            new Tunables.Knob("ship.discover", Stat.ItemQuantityPct,
                "Burial ships: discovery distance of the map mark",
                80f, false, "m"),
            new Tunables.Knob("ship.wave-size", Stat.ItemQuantityPct,
                "Burial ships: guardians in the first wave for one player",
                4f, false, ""),
            new Tunables.Knob("ship.wave-pause", Stat.ItemQuantityPct,
                "Burial ships: pause before the next wave",
                4f, false, "s"),
            new Tunables.Knob("ship.leave", Stat.ItemQuantityPct,
                "Burial ships: everyone gone this long - the waves stop and the seal closes again",
                90f, false, "s"),
            new Tunables.Knob("ship.leash", Stat.ItemQuantityPct,
                "Burial ships: a guardian farther than this returns to the ship",
                45f, false, "m"),
            // The share of a runecarver's cargo rolls that become an essence or a sigil.
            new Tunables.Knob("ship.runecarver.essence", Stat.ItemQuantityPct,
                "Burial ships: share of a runecarver's cargo rolls that are an elemental essence (the reward type essences)",
                0.25f, true, null),
            new Tunables.Knob("ship.runecarver.sigil", Stat.ItemQuantityPct,
                "Burial ships: share of a runecarver's cargo rolls that are an elemental sigil (the reward type sigils)",
                0.10f, true, null),
        };

        /// <summary>
        /// This one string is the template object's name, the prefab id that CellTaken searches
        /// ZdoRegistry.Of by, and the prefab the backfill creates ZDOs of, so all three uses must
        /// stay the same.
        /// </summary>
        public const string PrefabId = "PoV_BurialShip";

        // State: 0 sealed, 1 woken (waves running), 2 defeated (taking is open),
        // 3 taken, 4 empty.
        public const int Sealed = 0, Woken = 1, Defeated = 2, Taken = 3, Empty = 4;

        /// <summary>
        /// These keys live on the ship's ZDO, so every client reads the same cargo, waves and hold,
        /// and they survive saves; renaming one loses the value on ships already placed.
        /// </summary>
        const string CargoKey = "pt.ship.cargo";     // int Cargo
        const string HazardKey = "pt.ship.hazard";   // int Hazard
        const string WavesKey = "pt.ship.waves";     // int, waves this ship brings
        /// <summary>
        /// Counts waves already spawned, not waves cleared: Waves_ raises it as a wave appears and
        /// treats the ship as won only when it reaches Waves and no guardian of the ship stands.
        /// </summary>
        const string WaveKey = "pt.ship.wave";       // int, waves dealt so far
        const string CompactKey = "pt.ship.compact"; // bool, use the small model set
        /// <summary>
        /// Holds an 8 by 8 Inventory saved to a ZPackage and stored as base64; RollReward fills it
        /// once and Eject rewrites it after every batch.
        /// </summary>
        const string ItemsKey = "pt.ship.items";     // serialized hold
        const string RolledKey = "pt.ship.rolled";   // bool, the hold is filled
        const string AloneKey = "pt.ship.alone";     // kept for saves, not used
        /// <summary>
        /// Written as whole seconds of ZNet time on every owner tick while a player is within 60 m;
        /// zero means no stamp yet, and both Start and Waves_ then skip the leave check.
        /// </summary>
        const string SeenKey = "pt.ship.seen";       // long, server time a player was near
        const string NextKey = "pt.ship.next";       // kept for saves, not used
        /// <summary>
        /// Guardians are found only by this tag: Mobs matches it against this ship's Id, while
        /// IsMob treats any non-empty value as a ship guardian.
        /// </summary>
        const string MobKey = "pt.ship.of";          // string, on a wave mob: the ship's Id
        /// <summary>
        /// Read by Dangers, where guardians of the final wave draw frost whatever their level.
        /// </summary>
        const string MobWaveKey = "pt.ship.mobwave"; // int, the wave the mob arrived with

        /// <summary>
        /// The backfill never places a ship whose zone centre lies nearer than this to any player.
        /// </summary>
        internal const float Unseen = 230f;
        /// <summary>
        /// Radius handed to Encounter.ClearWild around the chosen spot in both placement paths.
        /// </summary>
        const float Radius = 7f;
        /// <summary>
        /// How far from the zone centre Encounter.Ground may look for a spot.
        /// </summary>
        const float Spread = 28f;

        /// <summary>
        /// Parts of the built prop set; Start dresses the ship only while this is empty, and
        /// Redress destroys and clears them before it builds again.
        /// </summary>
        readonly List<GameObject> decor = new List<GameObject>();
        ZNetView nview;
        /// <summary>
        /// Source of the seal, spawn and eject anchors; while it is null, each of those falls back
        /// to a fixed local position or to the fanned ring in Spot.
        /// </summary>
        Layout layout;
        /// <summary>
        /// -1 matches no state, so the first ShowState after Start or Redress always applies the
        /// visuals.
        /// </summary>
        int shownState = -1;
        PropSet set;
        GameObject sealGlow;      // the light and hover collider of the seal
        GameObject fog;           // mist while the waves run
        Light sealLight;
        float aloneSince = -1f;
        /// <summary>
        /// Time.time at which the telegraphed wave spawns, or -1 while none is pending. It lives
        /// only on the owner's instance and is not saved, so a new owner telegraphs the wave again.
        /// </summary>
        float telegraphAt = -1f;
        /// <summary>
        /// Spots shown in the telegraph, reused by Spawn so guardians appear where the effects
        /// were.
        /// </summary>
        readonly List<Vector3> telegraphed = new List<Vector3>();

        /// <summary>
        /// Shared template built once in RegisterPrefab; SpawnAt returns null and both placement
        /// paths do nothing until it exists.
        /// </summary>
        static GameObject prefab;
        /// <summary>
        /// Inactive parent of the template, kept across scene loads; because the parent is
        /// inactive, the template's own BurialShip never starts.
        /// </summary>
        static Transform shelf;

        /// <summary>
        /// Every loaded instance joins this list in Start and leaves it in OnDestroy.
        /// </summary>
        public static readonly List<BurialShip> Ships = new List<BurialShip>();
        /// <summary>
        /// Set once Encounter.Snap reports success; after that, Tick no longer snaps.
        /// </summary>
        bool snapped;
        /// <summary>
        /// Time.time deadlines for the frost, chains, sweep and eject steps; all start at zero, so
        /// the first frost, chain and sweep checks pass at once.
        /// </summary>
        float nextFrost, nextChain, nextSweep, nextBurst;

        void Start()
        {
            // Without a live ZDO nothing runs: no visuals, no registration and no Tick.
            nview = GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;
            // Dress goes before BuildSeal because the seal's anchor comes from the layout that
            // Dress loads.
            if (decor.Count == 0) Dress();
            if (sealGlow == null) BuildSeal();
            if (!Ships.Contains(this)) Ships.Add(this);
            Plugin.Log?.LogInfo($"[Longship] {Id}: loaded, state {StateNow}, owner {nview.IsOwner()}");

            // Only the owner judges a woken ship that has been loaded back in, using the same
            // leave window as Waves_, so time the ship spent unloaded counts toward the window.
            if (nview.IsOwner() && StateNow == Woken)
            {
                // A seal left alone closes: waves stop and the next passer-by
                // starts it again.
                double seen = nview.GetZDO().GetLong(SeenKey, 0L);
                // Example: seen stamped at 1000 s, now 1120 s, leave 90 s; 120 is more than 90, so
                // the guardians are removed and the seal closes.
                double now0 = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
                if (seen > 0 && now0 - seen > K("ship.leave"))
                {
                    Plugin.Log?.LogInfo($"[Longship] {Id}: stood without players for {now0 - seen:0} s - the seal closes");
                    Reset_(Mobs());
                }
            }
            // The random first delay spreads out the ticks of ships loaded together; after that,
            // Tick runs every half second.
            InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(0.2f, 0.7f), 0.5f);
        }

        void OnDestroy() { Ships.Remove(this); }

        /// <summary>
        /// Rebuilds the visuals from the current ZDO values, as Setup needs after changing cargo or
        /// compactness; resetting shownState makes the next Tick reapply the state look to the new
        /// parts.
        /// </summary>
        public void Redress()
        {
            foreach (var o in decor) if (o != null) Destroy(o);
            decor.Clear();
            if (set != null) Destroy(set.gameObject);
            set = null; Dress(); shownState = -1;
            if (sealGlow == null) BuildSeal();
        }

        // Whether the ship uses the small model set.
        public bool Compact { get { return nview != null && nview.IsValid() && nview.GetZDO().GetBool(CompactKey, false); } }

        void Dress()
        {
            // The set name follows Compact, the lower-case cargo name picks the variant, and the
            // current state name picks what is shown first.
            string set_ = Compact ? "burial-ship-compact" : "burial-ship";
            layout = Layout.Get(set_);
            this.set = PropSet.Build(set_, transform,
                Vector3.zero, Quaternion.identity, 1f, Kind.ToString().ToLowerInvariant(), StateName(StateNow), true);
            if (this.set != null) decor.AddRange(this.set.Parts);
        }

        static string StateName(int s)
        {
            // Any value outside the four named states, Empty included, maps to "empty".
            switch (s) { case Taken: return "taken"; case Defeated: return "defeated";
                case Woken: return "woken"; case Sealed: return "sealed"; default: return "empty"; }
        }

        /// <summary>
        /// Each reader falls back to a default while the view is missing or invalid, so hover text
        /// and visuals still work before the ZDO is live.
        /// </summary>
        public Cargo Kind { get { return nview != null && nview.IsValid() ? (Cargo)nview.GetZDO().GetInt(CargoKey, (int)Cargo.Warrior) : Cargo.Warrior; } }
        public Hazard Danger { get { return nview != null && nview.IsValid() ? (Hazard)nview.GetZDO().GetInt(HazardKey, (int)Hazard.None) : Hazard.None; } }
        /// <summary>
        /// Never below three, whatever the ZDO holds: SiteOf stores three or four, and any smaller
        /// stored value still yields three waves.
        /// </summary>
        public int Waves { get { return nview != null && nview.IsValid() ? Mathf.Max(3, nview.GetZDO().GetInt(WavesKey, 3)) : 3; } }
        public int Wave { get { return nview != null && nview.IsValid() ? nview.GetZDO().GetInt(WaveKey, 0) : 0; } }
        /// <summary>
        /// The state sits under the shared key "pt.enc.state", which Reset_ and Eject also write
        /// directly.
        /// </summary>
        public int StateNow { get { return Encounter.State(nview); } }
        public int Level { get { return Encounter.Level(nview); } }
        public string Id { get { return Encounter.Id(nview); } }

        /// <summary>
        /// Writes the site's choices into the ZDO and rebuilds the look; only the owner writes, so
        /// on other clients the call does nothing.
        /// </summary>
        public void Setup(Cargo cargo, Hazard hazard, int waves, bool compact = false)
        {
            if (nview == null) nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsOwner()) return;
            var z = nview.GetZDO();
            z.Set(CargoKey, (int)cargo);
            z.Set(HazardKey, (int)hazard);
            z.Set(WavesKey, waves);
            // Compact is only ever set here, never cleared, so a false argument leaves an existing
            // true value in place.
            if (compact) z.Set(CompactKey, true);
            Encounter.Level(nview); Encounter.Id(nview);
            Redress();
        }

        void BuildSeal()
        {
            // The seal sits at the layout's seal anchor, or else at a fixed point above the deck.
            Vector3 a = layout != null ? layout.Anchor("seal", new Vector3(0f, 1.6f, 2.2f)) : new Vector3(0f, 1.6f, 2.2f);
            sealGlow = new GameObject("seal");
            sealGlow.transform.SetParent(transform, false);
            sealGlow.transform.localPosition = a;
            sealLight = sealGlow.AddComponent<Light>();
            sealLight.type = LightType.Point; sealLight.range = 6f;
            sealLight.intensity = 1.4f;
            sealLight.color = new Color(0.55f, 0.75f, 1f);
            // A small collider on the light carries the hover.
            var hit = sealGlow.AddComponent<SphereCollider>();
            hit.radius = 0.6f;
        }

        void ShowState(int s)
        {
            // Tick calls this every half second; the early return keeps the lights, mist and props
            // from being rebuilt when nothing has changed.
            if (s == shownState) return;
            shownState = s;
            if (sealLight != null)
            {
                // Blue while sealed, green while woken, gold once defeated,
                // dark once the gifts are taken.
                sealLight.enabled = s != Empty && s != Taken;
                // Taken and Empty fall into the gold branch, but their light is already off, so
                // gold shows only while the ship is defeated.
                sealLight.color = s == Woken ? new Color(0.45f, 1f, 0.75f)
                    : s == Sealed ? new Color(0.55f, 0.75f, 1f) : new Color(1f, 0.78f, 0.4f);
                sealLight.intensity = s == Woken ? 2.4f : 1.3f;
            }
            // Mist over the ship while the waves run.
            bool cold = s == Woken;
            // Whether fog exists decides the step, so the mist is made once on entering the woken
            // state and destroyed on leaving it.
            if (cold && fog == null) fog = Decor.Local("vfx_swamp_mist", transform, Vector3.zero, Quaternion.identity, Vector3.one * 0.35f);
            if (!cold && fog != null) { Destroy(fog); fog = null; }
            // With a prop set, the set decides what each state shows and the chain rule below is
            // skipped.
            if (set != null) { set.Show(StateName(s), true); return; }
            // Without a prop set: chains stay until the gifts are taken.
            foreach (var o in decor)
                if (o != null && o.name.IndexOf("chain", StringComparison.OrdinalIgnoreCase) >= 0) o.SetActive(s < Taken);
        }

        void Tick()
        {
            // Every client runs the visual part of Tick; everything after the owner check runs on
            // the owner alone, so waves, sweeps and ejection happen only once.
            if (nview == null || !nview.IsValid()) return;
            int s = StateNow;
            ShowState(s);
            // Settle the ship on the ground once.
            if (!snapped) snapped = Encounter.Snap(nview, transform, 0.4f);
            Pins.Ship(this);
            if (!nview.IsOwner()) return;
            // A woken ship does nothing else this tick; a defeated ship only sweeps and waits for
            // Interact to move it on.
            if (s == Woken) { Waves_(); return; }
            // Outside the waves, guardians left from an earlier wave are removed.
            Sweep();
            // Sweep still runs on a taken ship, so leftover guardians are removed while the hold
            // empties.
            if (s == Taken) Eject();
        }

        // Waves of the dead until the last one is down, then the ship is defeated.
        // Nobody near for the leave window and the seal closes again.
        void Waves_()
        {
            var z = nview.GetZDO();
            var mobs = Mobs();
            // ZNet time is shared across clients, so a stamp written by one owner stays comparable
            // after ownership moves; Time.time is only the local fallback.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

            // Presence uses a 60 m circle, wider than the 50 m that Players uses for party size.
            int near = Encounter.PlayersNear(transform.position, 60f);
            // Nobody here: once the last player has been gone long enough, the
            // guardians go and the seal closes.
            if (near == 0)
            {
                // Returning here leaves alive guardians standing and advances no wave while nobody
                // is near.
                double seen = z.GetLong(SeenKey, 0L);
                if (seen > 0 && now - seen > K("ship.leave"))
                {
                    Plugin.Log?.LogInfo($"[Longship] {Id}: everyone left {now - seen:0} s ago - the seal closes, guardians {mobs.Count}");
                    Reset_(mobs);
                }
                return;
            }
            // Stamped only while someone is near, so the stamp marks the last moment a player
            // stood within 60 m.
            z.Set(SeenKey, (long)now);

            // A guardian that strayed too far or fell below the ship is put back on it.
            foreach (var c in mobs)
            {
                Vector3 d = c.transform.position - transform.position; d.y = 0;
                // The first test measures distance along the ground only, 45 m by default; the
                // second catches a guardian more than 8 m below the ship's base.
                if (new Vector2(d.x, d.z).magnitude > K("ship.leash") || c.transform.position.y < transform.position.y - 8f)
                {
                    // A random index picks a spawn anchor or a point of the fan, so the strayed
                    // guardian lands back in the deck area.
                    Vector3 spot = Spot(UnityEngine.Random.Range(0, 99));
                    var anv = c.m_nview;
                    // Only the client that owns the guardian may move it; Sleep on its rigidbody
                    // drops the speed it carried.
                    if (anv != null && anv.IsOwner()) { c.transform.position = spot + Vector3.up * 0.3f; c.m_body?.Sleep(); }
                }
            }
            // While any guardian stands, no wave is telegraphed; clearing telegraphAt makes the
            // next countdown start only once the deck is clear.
            if (mobs.Count > 0) { telegraphAt = -1f; Dangers(mobs); return; }

            int wave = z.GetInt(WaveKey, 0);
            // Reached only with no guardians left, so after the final spawn this is the moment the
            // last guardian fell.
            if (wave >= Waves)
            {
                // Asks for the move from Woken to Defeated; the death sound plays only when the
                // claim succeeds.
                Encounter.Claim(nview, Woken, Defeated, ok => { if (ok) Fx("sfx_Bonemass_death", transform.position); });
                return;
            }
            if (telegraphAt < 0f)
            {
                // The first wave follows the wake after 1.5 s; later waves wait for
                // ship.wave-pause, 4 s by default.
                telegraphAt = Time.time + (wave == 0 ? 1.5f : K("ship.wave-pause"));
                telegraphed.Clear();
                int size0 = WaveCount(wave + 1);
                // Spot indices are offset by seven per wave, so each wave's telegraph starts at a
                // different point of the anchor cycle or the fan.
                for (int i = 0; i < size0; i++) { Vector3 p = Spot(i + wave * 7); telegraphed.Add(p); Fx("vfx_spawn_small", p); }
                // Embers strike only before the second and later waves, at points taken from the
                // ship's transform and the wave number.
                if (Danger == Hazard.Embers && wave > 0) ShipHazards.Strike(ShipHazards.Fx.Embers, Level, 2.5f, 2f, ShipHazards.EmberPoints(transform, wave));
                return;
            }
            if (Time.time < telegraphAt) return;
            // The wave spawns before WaveKey is raised; if Spawn makes no guardian, the next tick
            // finds none and moves on to the next telegraph.
            telegraphAt = -1f;
            Spawn(wave + 1);
            z.Set(WaveKey, wave + 1);
        }

        // The hazards that act while guardians stand: frost at the strong and the
        // last wave's guardians, chains sweeping the ground at intervals.
        void Dangers(List<Character> mobs)
        {
            // Every 3 s, frost strikes each standing guardian of level three or more or from the
            // final wave; if none qualifies, the timer still advances and nothing strikes.
            if (Danger == Hazard.ColdTrail && Time.time >= nextFrost)
            {
                nextFrost = Time.time + 3f;
                var at = new List<Vector3>();
                foreach (var c in mobs)
                    if (c.GetLevel() >= 3 || c.m_nview.GetZDO().GetInt(MobWaveKey, 0) == Waves)
                        at.Add(c.transform.position);
                if (at.Count > 0) ShipHazards.Strike(ShipHazards.Fx.Frost, Level, 1.6f, 4f, at);
            }
            if (Danger == Hazard.Chains && Time.time >= nextChain)
            {
                // On the first call nextChain is still zero, so the chains are only scheduled; the
                // first strike lands 9 s later, and later strikes come at least 9 s apart while
                // guardians stand.
                if (nextChain > 0f) ShipHazards.Strike(ShipHazards.Fx.Chain, Level, 1.3f, 1.6f, ShipHazards.ChainLine(transform, (int)(Time.time * 10f)));
                nextChain = Time.time + 9f;
            }
        }

        // Guardians of this ship still standing while no waves run are removed.
        void Sweep()
        {
            // Runs at most every 2 s, on the owner only, in every state except Woken.
            if (Time.time < nextSweep) return;
            nextSweep = Time.time + 2f;
            var mines = Mobs();
            if (mines.Count > 0) Plugin.Log?.LogInfo($"[Longship] {Id}: {mines.Count} guardians of the sleeping longship leave");
            foreach (var c in mines)
            {
                var mnv = c.m_nview;
                if (mnv == null || !mnv.IsValid()) continue;
                // A guardian owned by another client is claimed instead, so a later sweep, now as
                // its owner, can destroy it.
                if (mnv.IsOwner()) ZNetScene.instance.Destroy(c.gameObject);
                else mnv.ClaimOwnership();
            }
        }

        /// <summary>
        /// Closes the seal: owned guardians go at once, and the rest are left to Sweep, which runs
        /// on the following ticks because the state is no longer Woken.
        /// </summary>
        void Reset_(List<Character> mobs)
        {
            foreach (var c in mobs)
                if (c != null && c.m_nview != null && c.m_nview.IsOwner()) ZNetScene.instance.Destroy(c.gameObject);
            var z = nview.GetZDO();
            // Both the wave count and the seen stamp return to zero, so the next wake starts from
            // wave one and waits for a fresh stamp before the leave rule can fire.
            z.Set(WaveKey, 0); z.Set(SeenKey, 0L);
            // The state is written directly rather than through Encounter.Claim, since only the
            // owner reaches this code.
            z.Set("pt.enc.state", Sealed);
            aloneSince = -1f; telegraphAt = -1f;
        }

        /// <summary>
        /// Never less than one, so an empty deck still sizes waves for a single player.
        /// </summary>
        int Players { get { return Mathf.Max(1, Encounter.PlayersNear(transform.position, 50f)); } }
        /// <summary>
        /// Example: with wave-size 4, the base is 4 for the first wave, 5 for the second and 6 for
        /// the third; HallsParty.ShipWave then takes that base together with the player count.
        /// </summary>
        int WaveCount(int wave)
        {
            // Barrow adds its guardians inside Spawn, so the hazard is not counted here.
            return HallsParty.ShipWave(Mathf.RoundToInt(K("ship.wave-size")) + (wave - 1), Players);
        }

        // Where a spot is: at a marked spawn anchor (cycled, with some scatter), else
        // fanned around the ship, then dropped to the solid height below.
        Vector3 Spot(int i)
        {
            // Anchors are read from the layout on each call, so a Redress to another set changes
            // where later guardians appear.
            var spots = layout?.AnchorsOf("spawn");
            Vector3 local;
            // Example with 5 anchors and i = 12: anchor 12 mod 5 = 2, shifted by up to 1.2 m on
            // each ground axis; Math.Abs keeps negative indices in range.
            if (spots != null && spots.Count > 0)
                local = spots[Math.Abs(i) % spots.Count] + new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0, UnityEngine.Random.Range(-1.2f, 1.2f));
            else
            {
                // Without anchors, each index turns a further 2.39996 radians and the ring widens
                // in three steps: i = 2 lies at 4.8 radians, 6 + 2 × 1.5 = 9 m out.
                float a = i * 2.39996f;
                local = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * (6f + (i % 3) * 1.5f);
            }
            // Local points turn with the ship's yaw; the height is then replaced by the solid
            // ground below, or left as computed when no ground is found.
            Vector3 at = transform.TransformPoint(local);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float h, 1000)) at.y = h;
            return at;
        }

        // Who the waves are made of, by level: skeletons below the swamp, draugr
        // from the swamp on, charred from the ash lands on.
        static string[] Roster(int level, int wave, int waves, out string guardian)
        {
            // Both tests compare the ship's level with the level BiomeLevels gives a biome; the
            // ash-lands test wins first, so a high level picks the charred roster.
            bool ashlands = level >= BiomeLevels.Of(Heightmap.Biome.AshLands);
            bool halls = level >= BiomeLevels.Of(Heightmap.Biome.Swamp);
            guardian = ashlands ? "Charred_Melee" : halls ? "Draugr_Elite" : "Skeleton";
            // There are three rosters, for the first wave, the middle waves and the final wave;
            // elites of any wave come from guardian instead.
            if (wave == 1) return ashlands ? new[] { "Charred_Melee", "Charred_Archer" }
                : halls ? new[] { "Skeleton", "Skeleton", "Skeleton_Poison" } : new[] { "Skeleton", "Skeleton", "Skeleton_Poison" };
            if (wave < waves)
                return ashlands ? new[] { "Charred_Melee", "Charred_Archer", "Charred_Mage", "Charred_Twitcher" }
                    : halls ? new[] { "Skeleton", "Ghost", "Draugr", "Draugr_Ranged", "Wraith" }
                        : new[] { "Skeleton", "Skeleton", "Ghost" };
            return ashlands ? new[] { "Charred_Melee", "Charred_Archer" }
                : halls ? new[] { "Draugr", "Draugr_Ranged", "Skeleton" }
                    : new[] { "Skeleton", "Skeleton_Poison" };
        }

        void Spawn(int wave)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            int lvl = Level;
            string guardian;
            var roster = Roster(lvl, wave, Waves, out guardian);
            int size = WaveCount(wave);
            bool boss = wave == Waves;
            int actors = Players;
            // The last wave brings guardians, one more with the barrow, plus the
            // party's share.
            int extra = boss ? (Danger == Hazard.Barrow ? 2 : 1) + HallsParty.ShipGuardians(actors) : 0;
            // The wave is seeded by the ship and the wave number.
            var pick = new System.Random(LootDrops.SeedOf(Id + ":" + wave));
            Fx("sfx_DraugrSpawn", transform.position);
            // Elites take the first indices and so the first telegraphed spots; the telegraph
            // counted no extras, so the last spawns of a final wave take fresh spots from Spot.
            for (int i = 0; i < size + extra; i++)
            {
                bool elite = i < extra;
                string prefabName = elite ? guardian : roster[pick.Next(roster.Length)];
                var prefab = scene.GetPrefab(prefabName);
                // A prefab missing from the scene is skipped, leaving the wave that much smaller.
                if (prefab == null) continue;
                Vector3 p = i < telegraphed.Count ? telegraphed[i] : Spot(i + wave * 7);
                // Turned to face the ship.
                Vector3 away = transform.position - p; away.y = 0;
                var go = UnityEngine.Object.Instantiate(prefab, p + Vector3.up * 0.2f,
                    away.sqrMagnitude > 0.01f ? Quaternion.LookRotation(away) : Quaternion.identity);
                var c = go.GetComponent<Character>();
                if (c == null) { Destroy(go); continue; }
                var znv = c.m_nview;
                if (znv == null || !znv.IsValid()) continue;
                var z = znv.GetZDO();
                // Mobs, Dangers, Sweep, Reset_ and the NoDrops patch all recognise the guardian by
                // these two tags.
                z.Set(MobKey, Id); z.Set(MobWaveKey, wave);
                CreatureLevels.Set(c, lvl, Encounter.NativeLevel(prefabName), elite);
                // Elites end at level three or more, which also makes them targets of the Cold
                // Trail frost.
                if (elite) c.SetLevel(Mathf.Max(c.GetLevel(), 3));
                else RarityRoll.RollStars(c, 3);
                HallsParty.ShipMark(c, actors);
                EnemyDifficulty.Ensure(c);
                var mai = go.GetComponent<MonsterAI>();
                if (mai != null)
                {
                    mai.SetHuntPlayer(true);
                    mai.m_despawnInDay = false;
                    // Chase the party, but leave player buildings alone.
                    mai.m_attackPlayerObjects = false;
                }
                Fx(elite ? "vfx_DraugrSpawn" : "vfx_spawn_small", p);
            }
        }

        /// <summary>
        /// Scans every loaded character on each call, so callers see only guardians this client has
        /// loaded; dead characters and those without a valid view are left out.
        /// </summary>
        List<Character> Mobs()
        {
            var res = new List<Character>();
            string id = Id;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                var ann = c.m_nview;
                if (ann == null || !ann.IsValid()) continue;
                if (ann.GetZDO().GetString(MobKey, "") == id) res.Add(c);
            }
            return res;
        }

        public static bool IsMob(Character c)
        {
            // True for a guardian of any ship, because only a non-empty tag is checked.
            return c != null && c.m_nview != null && c.m_nview.IsValid()
                && c.m_nview.GetZDO().GetString(MobKey, "").Length > 0;
        }

        static void Fx(string prefab, Vector3 at)
        {
            var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (p != null) UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
        }

        // ----- The reward already inside -----

        static int Rolls(Cargo c, System.Random rng)
        {
            // How many loot rolls each cargo holds.
            switch (c)
            {
                // Upper bounds are exclusive: Warrior, Guard and Runecarver hold 4 to 6 rolls,
                // Smith 5 to 8, Seafarer 2 to 4 and Jarl 5 to 7.
                case Cargo.Warrior: case Cargo.Guard: case Cargo.Runecarver: return rng.Next(4, 7);
                case Cargo.Smith: return rng.Next(5, 9);
                case Cargo.Seafarer: return rng.Next(2, 5);
                default: return rng.Next(5, 8);
            }
        }

        // The kind of loot each cargo holds.
        public static EncounterLoot.Kind LootKind(Cargo c)
        {
            switch (c)
            {
                case Cargo.Warrior: return EncounterLoot.Kind.Weapons;
                case Cargo.Guard: return EncounterLoot.Kind.Armour;
                case Cargo.Smith: return EncounterLoot.Kind.Materials;
                case Cargo.Runecarver: return EncounterLoot.Kind.Currency;
                case Cargo.Seafarer: return EncounterLoot.Kind.Mixed;
                default: return EncounterLoot.Kind.Accessories;
            }
        }

        // A hazard makes the hold richer, the barrow most of all.
        static float HazardRarity(Hazard h) { return h != Hazard.None ? 0.25f : 0f; }
        /// <summary>
        /// Example: Barrow gives +0.25 rarity and +0.30 quantity, Embers +0.25 and +0.15, and no
        /// hazard gives nothing; RollReward adds a further 0.5 rarity for a Jarl.
        /// </summary>
        static float HazardQuantity(Hazard h) { return h == Hazard.Barrow ? 0.30f : h != Hazard.None ? 0.15f : 0f; }

        void RollReward()
        {
            var z = nview.GetZDO();
            // Once RolledKey is set, later calls return here, so the hold is never rolled twice.
            if (z.GetBool(RolledKey, false)) return;
            var actor = Player.m_localPlayer;
            // Seeded by the ship's Id, so the rolls come out the same whichever client ends up
            // rolling the hold.
            var rng = new System.Random(LootDrops.SeedOf("ship:" + Id));
            var ctx = EncounterLoot.Context(actor, "ship:" + Id, transform.position, Level,
                quantity: HazardQuantity(Danger),
                rarity: HazardRarity(Danger) + (Kind == Cargo.Jarl ? 0.5f : 0f),
                source: "dungeon-chest");
            int n = Rolls(Kind, rng);
            // A Runecarver's rolls first try for essences and sigils by their share
            // (the ship.runecarver knobs); the rolls that land neither go to the
            // regular loot below.
            var essences = new List<LootDrops.Reward>();
            if (Kind == Cargo.Runecarver)
            {
                float wantEssence = Mathf.Clamp01(K("ship.runecarver.essence"));
                float wantSigil = Mathf.Clamp01(K("ship.runecarver.sigil"));
                int wasted = 0;
                // The roll count is scaled by the context's quantity, and the fraction becomes the
                // chance of one more pick: n = 5 at quantity 1.3 gives pay 6.5, so 6 picks, or 7
                // half the time.
                float pay = n * Mathf.Max(0f, ctx.Quantity);
                int picks = Mathf.FloorToInt(pay) + (rng.NextDouble() < pay - Mathf.Floor(pay) ? 1 : 0);
                for (int k = 0; k < picks; k++)
                {
                    double r = rng.NextDouble();
                    // With the default shares, a draw below 0.25 gives an essence, a draw from
                    // 0.25 to 0.35 a sigil, and anything higher is a wasted pick; a null from
                    // LootExt.OfType also counts as wasted.
                    LootDrops.Reward rw = r < wantEssence ? LootExt.OfType("essences", ctx, rng)
                        : r < wantEssence + wantSigil ? LootExt.OfType("sigils", ctx, rng) : null;
                    if (rw != null) essences.Add(rw);
                    else wasted++;
                }
                // Only the wasted picks go on to the regular roll for the cargo's kind.
                n = wasted;
                ctx.Quantity = 1f; // picked above, materialized flat below
            }
            // The regular roll draws from the same generator after the runecarver picks, so the
            // whole hold follows from the seed.
            var drops = EncounterLoot.Roll(LootKind(Kind), ctx, n, rng);
            if (essences.Count > 0) drops.AddRange(LootDrops.Materialize(ctx, essences, rng));
            // The seafarer's purse goes in first.
            if (Kind == Cargo.Seafarer)
            {
                // The coin amount is scaled by one plus the hazard quantity, for example 1.3 under
                // the Barrow; Insert puts the coins at the front of the list.
                var coins = EncounterLoot.Coins(Level, 1f + HazardQuantity(Danger), rng);
                if (coins != null) drops.Insert(0, coins);
            }
            // The hold is staged in a throwaway 8 by 8 inventory only so that it can be serialized
            // into the ZDO.
            var inv = new Inventory("ship", null, 8, 8);
            foreach (var item in drops) inv.AddItem(item);
            var pkg = new ZPackage(); inv.Save(pkg);
            z.Set(ItemsKey, pkg.GetBase64());
            z.Set(RolledKey, true);
            Plugin.Log?.LogInfo($"[Longship] {Kind} lvl {Level}: {drops.Count} rewards");
        }

        void Eject()
        {
            var z = nview.GetZDO();
            // On the first tick in the Taken state the hold is rolled, and the first batch waits
            // 0.8 s behind the offering sound.
            if (!z.GetBool(RolledKey, false))
            {
                RollReward();   // the prize is made once the gifts are taken
                nextBurst = Time.time + 0.8f;
                Fx("sfx_offering", transform.position);
                return;
            }
            if (Time.time < nextBurst) return;
            var inv = new Inventory("ship", null, 8, 8);
            string blob = z.GetString(ItemsKey, "");
            // The hold is reloaded from the ZDO for every batch, so a new owner carries on where
            // the last one stopped.
            if (blob.Length > 0) inv.Load(new ZPackage(blob));
            var items = inv.GetAllItems();
            // An empty hold ends the ship: the state becomes Empty, Tick stops calling Eject, and
            // the light and chains go dark.
            if (items.Count == 0) { z.Set("pt.enc.state", Empty); Fx("vfx_odin_despawn", transform.position + Vector3.up); return; }
            // The gifts come out at the eject anchor, up to three at a time until empty.
            Vector3 at = transform.TransformPoint(
                layout != null ? layout.Anchor("eject", new Vector3(0f, 0.5f, 4.5f)) : new Vector3(0f, 0.5f, 4.5f));
            var batch = new List<ItemDrop.ItemData>();
            // Each batch takes up to three items from the end of the list: seven items leave as 3,
            // 3 and 1, and the next burst finds the hold empty.
            for (int k = 0; k < 3 && items.Count > 0; k++)
            {
                var item = items[items.Count - 1];
                inv.RemoveItem(item);
                batch.Add(item);
            }
            // The shortened hold is saved before the items spawn, so the ZDO never lists an item
            // that is already on the ground.
            var save = new ZPackage(); inv.Save(save);
            z.Set(ItemsKey, save.GetBase64());
            // Kept a little above the solid ground below the anchor.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float low, 1000))
                at.y = Mathf.Max(at.y, low + 0.4f);
            LootDrops.SpawnFresh(at, batch);
            Plugin.Log?.LogInfo($"[Longship] {Id}: batch {batch.Count} ({string.Join(", ", batch.Select(b => b.m_dropPrefab != null ? b.m_dropPrefab.name : "?"))}) at {at.ToString("0.0")}, left {items.Count}");
            Fx("vfx_spawn_small", at);
            // Bursts follow every 0.6 s until the hold is empty.
            nextBurst = Time.time + 0.6f;
        }

        // ----- Reading it -----

        public static string CargoName(Cargo c)
        {
            // Each text is looked up by its key through L.Id, with the English text as the
            // fallback.
            switch (c)
            {
                case Cargo.Warrior: return L.Id("enc.ship.cargo.warrior", "Warrior's Ship");
                case Cargo.Guard: return L.Id("enc.ship.cargo.guard", "Guardian's Ship");
                case Cargo.Smith: return L.Id("enc.ship.cargo.smith", "Smith's Ship");
                case Cargo.Runecarver: return L.Id("enc.ship.cargo.runecarver", "Runecarver's Ship");
                case Cargo.Seafarer: return L.Id("enc.ship.cargo.seafarer", "Seafarer's Ship");
                default: return L.Id("enc.ship.cargo.jarl", "Jarl's Ship");
            }
        }
        public static string CargoLoot(Cargo c)
        {
            switch (c)
            {
                case Cargo.Warrior: return L.Id("enc.ship.loot.warrior", "Weapons and shields");
                case Cargo.Guard: return L.Id("enc.ship.loot.guard", "Armour");
                case Cargo.Smith: return L.Id("enc.ship.loot.smith", "Metals and crafting materials");
                case Cargo.Runecarver: return L.Id("enc.ship.loot.runecarver", "Runes, elemental essences and sigils");
                case Cargo.Seafarer: return L.Id("enc.ship.loot.seafarer", "Coins, mixed goods, sometimes a treasure map");
                default: return L.Id("enc.ship.loot.jarl", "Rings, belts and trinkets, rarer than usual");
            }
        }
        public static string HazardName(Hazard h)
        {
            switch (h)
            {
                case Hazard.Embers: return L.Id("enc.ship.hazard.embers", "Funeral Embers: marked ground flares before each wave");
                case Hazard.Barrow: return L.Id("enc.ship.hazard.barrow", "Call of the Barrow: two guardians in the last wave");
                case Hazard.ColdTrail: return L.Id("enc.ship.hazard.cold", "Cold Trail: guardians leave brief trails of frost");
                case Hazard.Chains: return L.Id("enc.ship.hazard.chains", "Torn Chains: ghostly chains sweep the ground after a warning");
                // No hazard yields an empty string; GetHoverText calls this only when a hazard is
                // set.
                default: return "";
            }
        }

        public float GetHoverOffset() { return 0f; }
        public string GetHoverName() { return L.Id("enc.ship.name", "Sealed Ship") + " - " + CargoName(Kind); }

        public string GetHoverText()
        {
            if (nview == null || !nview.IsValid()) return "";
            var sb = new StringBuilder();
            // The level is always shown, even on an empty ship; every other line depends on the
            // state.
            sb.Append(GetHoverName()).Append("  <color=#9A9A9A>").Append(string.Format(L.Id("enc.level", "Level {0}"), Level)).Append("</color>\n");
            int s = StateNow;
            if (s == Sealed || s == Woken)
            {
                sb.Append("<color=#c9dca8>").Append(CargoLoot(Kind)).Append("</color>\n");
                sb.Append(string.Format(L.Id("enc.ship.waves", "{0} waves of the dead"), Waves));
                if (Danger != Hazard.None) sb.Append("\n<color=#e0a060>").Append(HazardName(Danger)).Append("</color>");
                sb.Append("\n<color=#9A9A9A>").Append(L.Id("enc.ship.sealed-gifts", "The guardians' spoils are sealed in the ship")).Append("</color>");
            }
            // The action line follows the state: wake when sealed, a wave counter when woken (at
            // least 1, since Wave stays zero until the first spawn), take when defeated, and
            // Emptied for taken and empty ships.
            if (s == Sealed)
                sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.ship.wake", "Wake the guardians"));
            else if (s == Woken)
                sb.Append("\n").Append(string.Format(L.Id("enc.ship.wave-now", "Wave {0} of {1}"), Mathf.Max(1, Wave), Waves));
            else if (s == Defeated)
                sb.Append("[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.ship.take", "Accept the gifts"));
            else
                sb.Append("<color=#9A9A9A>").Append(L.Id("enc.ship.empty", "Emptied")).Append("</color>");
            // Localize replaces the $KEY_Use token with the bound key.
            return Localization.instance.Localize(sb.ToString());
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's plain press acts; a held key or a call from another humanoid
            // does nothing.
            if (hold || user != Player.m_localPlayer) return false;
            int s = StateNow;
            if (s == Sealed)
            {
                // Owner decides, however many press at once: the waves and the loot
                // are made once, for everyone there.
                Encounter.Claim(nview, Sealed, Woken, ok =>
                {
                    if (!ok) return;
                    Fx("sfx_Bonemass_spawn_draugr_start", transform.position);
                    Fx("fx_Fader_Fissure_Prespawn", transform.position);
                });
                return true;
            }
            if (s == Defeated)
            {
                // When this claim fails, the presser is told the gifts are already taken.
                Encounter.Claim(nview, Defeated, Taken, ok =>
                {
                    if (!ok) user.Message(MessageHud.MessageType.Center, L.Id("enc.ship.taken", "The gifts are already taken"));
                });
                return true;
            }
            // Woken, taken and empty ships ignore the press.
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // ----- Spawning -----

        public static BurialShip SpawnAt(Vector3 at, float yaw, Cargo cargo, Hazard hazard, int waves, bool compact = false)
        {
            // Returns null until RegisterPrefab has built the template.
            if (prefab == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            var b = go.GetComponent<BurialShip>();
            b.Setup(cargo, hazard, waves, compact);
            return b;
        }

        /// <summary>
        /// Rounds toward negative infinity for a negative dividend: FloorDiv(-1, 3) is -1 and
        /// FloorDiv(-4, 3) is -2, where plain integer division gives 0 and -1; b must be positive.
        /// </summary>
        static int FloorDiv(int a, int b) { return a < 0 ? -((-a + b - 1) / b) : a / b; }
        /// <summary>
        /// A square spans this many zones on each side; with the 64 m zones that Step assumes, the
        /// default 3 makes a 192 m square.
        /// </summary>
        static int Cell { get { return Mathf.Clamp(Mathf.RoundToInt(K("ship.cell")), 1, 16); } }

        // What holds the ship at one square of the grid, if it holds one: a pure
        // function of the map seed and the square, so the hook and the backfill
        // sweep agree.
        struct Site { public Vector2s Zone; public Cargo Cargo; public Hazard Hazard; public int Waves; public float Yaw; public System.Random Rng; }

        /// <summary>
        /// The generator is seeded from the world seed and the square, so every caller on every
        /// client gets the same site; the draw order matters, since each value depends on the draws
        /// before it.
        /// </summary>
        static bool SiteOf(int seed, int cx, int cy, out Site site)
        {
            site = default(Site);
            int cell = Cell;
            var rng = new System.Random(unchecked(seed ^ (cx * 92821) ^ (cy * 68917) ^ 372903));
            // With ship.chance at 0.30, about three squares in ten hold a ship.
            if (rng.NextDouble() >= K("ship.chance")) return false;
            // The ship's zone is one of the cell × cell zones of its square: with cell 3, square
            // (-1, 2) picks x in -3..-1 and y in 6..8.
            site.Zone = new Vector2s((short)(cx * cell + rng.Next(cell)), (short)(cy * cell + rng.Next(cell)));
            site.Cargo = (Cargo)rng.Next(0, 6);
            // 35% of ships get a hazard, picked evenly from the four; the rest get None.
            site.Hazard = (Hazard)(rng.NextDouble() < 0.35 ? rng.Next(1, 5) : 0);
            // One ship in five brings four waves; the rest bring three.
            site.Waves = rng.NextDouble() < 0.2 ? 4 : 3;
            site.Yaw = (float)rng.NextDouble() * 360f;
            // The same generator goes on to ShipSpot, so the spot search also follows the seed.
            site.Rng = rng;
            return true;
        }

        /// <summary>
        /// Flooring maps zones -3..-1 to square -1 with cell 3, rather than letting them join
        /// square 0.
        /// </summary>
        static void CellOf(Vector2s zone, out int cx, out int cy)
        {
            int cell = Cell;
            cx = FloorDiv(zone.x, cell); cy = FloorDiv(zone.y, cell);
        }

        /// <summary>
        /// Scans every registered ship ZDO and compares squares, so a ship already in the square
        /// blocks a second one, whichever path placed it.
        /// </summary>
        static bool CellTaken(int cx, int cy)
        {
            foreach (var z in ZdoRegistry.Of(PrefabId))
            {
                CellOf(ZoneSystem.GetZone(z.GetPosition()), out int ox, out int oy);
                if (ox == cx && oy == cy) return true;
            }
            return false;
        }

        // Where the ship sits inside the zone: on ground that is not ocean, inside the
        // world's edge, not on low ash land near the water, away from deposits and
        // from anything a player has built or warded.
        const int Tries = 16;

        static Vector3? ShipSpot(Vector2s zone, System.Random rng)
        {
            var wg = WorldGenerator.instance;
            if (wg == null) return null;
            Vector3 c = ZoneSystem.GetZonePos(zone);
            // Takes up to Tries samples around the zone centre and returns null when none passes;
            // both callers then place nothing.
            for (int tries = 0; tries < Tries; tries++)
            {
                var pos = Encounter.Ground(c, Spread, 7f, 1, rng, 1.2f, 0f, true);
                if (pos == null) continue;
                var b = wg.GetBiome(pos.Value);
                if (b == Heightmap.Biome.None || b == Heightmap.Biome.Ocean) continue;
                // Spots farther than 9800 m from the world origin along the ground are refused.
                if (new Vector2(pos.Value.x, pos.Value.z).magnitude > 9800f) continue;
                // Ash land only well above the water.
                if (b == Heightmap.Biome.AshLands && pos.Value.y < ZoneSystem.instance.m_waterLevel + 3f) continue;
                if (Deposits(pos.Value) || BuiltNear(pos.Value)) continue;
                return pos.Value;
            }
            return null;
        }

        // Not on top of a mineable deposit.
        static bool Deposits(Vector3 at)
        {
            // A deposit within 15 m rejects the spot; the prefab behind each ZDO is checked for
            // either mine-rock component.
            foreach (var z in EncounterWorld.ZdosNear(at, 15f))
            {
                var p = EncounterWorld.PrefabOf(z);
                if (p != null && (p.GetComponent<MineRock5>() != null || p.GetComponent<MineRock>() != null)) return true;
            }
            return false;
        }

        // A player's piece nearby, or a ward covering the spot.
        static bool BuiltNear(Vector3 at)
        {
            // Checks 40 m around the spot for player pieces and for wards whose area covers it.
            foreach (var z in EncounterWorld.ZdosNear(at, 40f))
            {
                if (EncounterWorld.PlayerPiece(z) || EncounterWorld.WardOver(z, at, out _)) return true;
            }
            return false;
        }

        // A square that generated before this feature shipped gets its ship once,
        // clock-gated so the scans stay rare.
        static float nextBackfill;
        /// <summary>
        /// The ZDOMan that the decided set belongs to; a different instance empties the set.
        /// </summary>
        static ZDOMan decidedFor;
        /// <summary>
        /// Squares the backfill has settled, packed with cx in the high 32 bits and cy in the low
        /// 32; a settled square is never scanned again while the set lasts.
        /// </summary>
        static readonly HashSet<long> decided = new HashSet<long>();

        // One pass: for each player, the squares of the grid within the backfill
        // distance are decided; the first ship placed ends the pass. Squares whose
        // zone is not generated yet are left to the hook.
        static void Step()
        {
            var zs = ZoneSystem.instance; var wg = WorldGenerator.instance; var man = ZDOMan.instance;
            if (zs == null || wg == null || man == null || prefab == null || ZNetScene.instance == null) return;
            if (decidedFor != man) { decided.Clear(); decidedFor = man; }
            var players = EncounterWorld.Players();
            if (players.Count == 0) return;
            int cell = Cell;
            float horizon = K("ship.backfill");
            // Squares scanned on each side of the player: with 700 m and cell 3, 700 / 192 rounds
            // up to 4, giving a 9 by 9 block per player.
            int reach = Mathf.CeilToInt(horizon / (64f * cell));
            int seed = wg.GetSeed();
            foreach (var p in players)
            {
                var pos = p.Item1;
                // Players with no position yet, or above 3000 m, are skipped.
                if (pos == Vector3.zero || pos.y > 3000f) continue;
                CellOf(ZoneSystem.GetZone(pos), out int pcx, out int pcy);
                for (int cx = pcx - reach; cx <= pcx + reach; cx++)
                    for (int cy = pcy - reach; cy <= pcy + reach; cy++)
                    {
                        long key = ((long)cx << 32) ^ (uint)cy;
                        if (decided.Contains(key)) continue;
                        // A square without a ship is settled at once; a square with one is settled
                        // only when its zone exists, lies in range and no player is near.
                        if (!SiteOf(seed, cx, cy, out var site)) { decided.Add(key); continue; }
                        if (!zs.IsZoneGenerated(site.Zone)) continue;  // the hook will place it
                        Vector3 c = ZoneSystem.GetZonePos(site.Zone);
                        // A square in the block but beyond the backfill distance stays unsettled
                        // and is tried again as players move.
                        if (Utils.DistanceXZ(c, pos) > horizon) continue;
                        // Not placed while a player is close enough to see it appear.
                        if (EncounterWorld.NearestPlayer(c) < Unseen) continue;
                        // Settled before the taken check and the spot search, so a square that
                        // already has a ship, or has no usable spot, is never retried.
                        decided.Add(key);
                        if (CellTaken(cx, cy)) continue;
                        var spot = ShipSpot(site.Zone, site.Rng);
                        if (spot == null) { Plugin.Log?.LogInfo($"[Longship] square {cx},{cy}: no spot in zone {site.Zone.x},{site.Zone.y}"); continue; }
                        int cleared = Encounter.ClearWild(spot.Value, Radius);
                        // The ship is written as a bare ZDO rather than instantiated; its keys and
                        // level are set here, and the object reads them when a client loads it.
                        var zdo = EncounterWorld.Create(PrefabId, spot.Value, site.Yaw);
                        zdo.Set(CargoKey, (int)site.Cargo);
                        zdo.Set(HazardKey, (int)site.Hazard);
                        zdo.Set(WavesKey, site.Waves);
                        zdo.Set("pt.enc.lvl", EncounterWorld.PlaceLevel(spot.Value));
                        Plugin.Log?.LogInfo($"[Longship] {site.Cargo} placed in zone {site.Zone.x},{site.Zone.y} made before at ({spot.Value.x:0},{spot.Value.z:0}), {cleared} wild cleared");
                        // Placing at most one ship per pass keeps each five-second step to a
                        // single placement.
                        return;
                    }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class RegisterPrefab
        {
            static void Postfix()
            {
                try
                {
                    // Awake can run again in a later scene; the template is built once and reused,
                    // but it is handed to Content.Prefab every time.
                    if (prefab == null)
                    {
                        // The template lives under an inactive holder kept across scenes.
                        if (shelf == null)
                        {
                            var shelf0 = new GameObject("PoV_Encounter_Templates");
                            shelf0.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(shelf0);
                            shelf = shelf0.transform;
                        }
                        var p = new GameObject(PrefabId); p.transform.SetParent(shelf, false);
                        var nv = p.AddComponent<ZNetView>();
                        // Persistent, so the ship's ZDO and its keys stay in the save.
                        nv.m_persistent = true;
                        nv.m_type = ZDO.ObjectType.Default;
                        p.AddComponent<BurialShip>();
                        prefab = p;
                    }
                    Content.Prefab(prefab);
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Longship] prefab: " + e.Message); }
            }
        }

        // Wave guardians drop nothing from their own drop tables.
        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        static class NoDrops
        {
            static void Prefix(CharacterDrop __instance)
            {
                var c = __instance != null ? __instance.GetComponent<Character>() : null;
                // Clearing the drop list before OnDeath runs removes the creature's own drops for
                // any ship's guardian.
                if (IsMob(c)) { __instance.m_drops?.Clear(); __instance.m_dropsEnabled = false; }
            }
        }

        // New land: one per square of the grid, decided by the zone's own index (the seed
        // fixes what lies where).
        [HarmonyPatch(typeof(ZoneSystem), "PlaceZoneCtrl")]
        static class Place
        {
            static void Postfix(Vector2s zoneID, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
            {
                // Only full and ghost zone placement add ships; any other mode returns here.
                if (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return;
                var wg = WorldGenerator.instance;
                if (wg == null || prefab == null || !Encounter.MayStart("burial ship in a new zone")) return;
                try
                {
                    CellOf(zoneID, out int cx, out int cy);
                    // Only the one zone the site chose inside its square places a ship; every
                    // other zone of the square returns here.
                    if (!SiteOf(wg.GetSeed(), cx, cy, out var site) || site.Zone != zoneID) return;
                    if (CellTaken(cx, cy)) return;
                    var spot = ShipSpot(zoneID, site.Rng);
                    if (spot == null) return;
                    int cleared = Encounter.ClearWild(spot.Value, Radius);

                    // In ghost mode, the ship is made inside the ghost-init bracket and added to
                    // spawnedObjects alongside the zone's other objects.
                    if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
                    var go = UnityEngine.Object.Instantiate(prefab, spot.Value, Quaternion.Euler(0f, site.Yaw, 0f));
                    var ship = go.GetComponent<BurialShip>();
                    ship.Setup(site.Cargo, site.Hazard, site.Waves);
                    if (mode == ZoneSystem.SpawnMode.Ghost) { spawnedObjects.Add(go); ZNetView.FinishGhostInit(); }
                    Plugin.Log?.LogInfo($"[Longship] {site.Cargo} in new zone {zoneID.x},{zoneID.y} at ({spot.Value.x:0},{spot.Value.z:0}), {cleared} wild cleared");
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Longship] placement: " + e.Message); }
            }
        }

        // Zones generated before this feature: at most one more ship per sweep pass.
        // Clock-gated and host only.
        [HarmonyPatch(typeof(ZNet), "Update")]
        static class Backfill
        {
            static void Postfix(ZNet __instance)
            {
                // Only the server runs the backfill, and at most once every 5 s of unscaled time,
                // which the time scale does not affect.
                if (__instance == null || !__instance.IsServer()) return;
                if (Time.unscaledTime < nextBackfill) return;
                nextBackfill = Time.unscaledTime + 5f;
                if (!Encounter.MayStart("burial ship in land made before")) return;
                // A failing step is logged through LogOnce, and the next pass runs again as usual.
                try { Step(); }
                catch (Exception e) { LogOnce.Say("[Longship]", "backfill: " + e.Message, true); }
            }
        }
    }
}
