/*
 * Places the floor hazards of a Halls run, times them and broadcasts them, and scales spawns to
 * the party. Lane positions come from the Embers layout. ActiveLane checks them against LaneWidth
 * and the LaneState cycle on the shared Now clock. TrapSpots draws seeded positions that
 * HazardProps builds props on and HazardTick fires at, and every effect goes out through Broadcast
 * as an RPC that OnFx reads back in the same field order. Prefab harvestability and per-room
 * harvestable lists are cached in static dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    public partial class HallsRun : MonoBehaviour
    {
        /// <summary>
        /// Returns lane z positions in floor space, sorted ascending so that a lane's index stays
        /// stable between calls; LaneState uses that index as its phase offset.
        /// </summary>
        internal List<float> Lanes()
        {
            Layout lay = LayoutOf(HallsRooms.Kind.Room, Trial.Embers);
            List<float> zs = lay.AnchorsOf("lane").Select(a => a.z).OrderBy(z => z).ToList();
            if (zs.Count > 0) return zs;
            // fall back to the gaps around the islands, or evenly spaced floor-space positions
            List<float> strikes = lay.AnchorsOf("island").Select(a => a.z).OrderBy(z => z).ToList();
            var bwz = new List<float>();
            if (strikes.Count >= 2)
            {
                // Islands at z 10, 20 and 30 give a pitch of 10, and i from 0 to 3 yields lanes at
                // 5, 15, 25 and 35: one before, one between each pair and one after, so n islands
                // make n+1 lanes.
                float pitch = (strikes[strikes.Count - 1] - strikes[0]) / (strikes.Count - 1);
                for (int i = 0; i <= strikes.Count; i++) bwz.Add(strikes[0] - pitch / 2f + i * pitch);
            }
            else
            {
                // With fewer than two islands, four lanes are spread over the room's length
                // through LaneZ.
                float len = HallsRooms.Size(HallsRooms.Kind.Room, lay).z;
                for (int i = 0; i < 4; i++) bwz.Add(LaneZ(i, len));
            }
            return bwz;
        }
        // Floor-space width of the chamber as built.
        internal float RoomWidth(Trial t) { return HallsRooms.Size(HallsRooms.Kind.Room, LayoutOf(HallsRooms.Kind.Room, t)).x; }
        // A lane runs through a cycle: blast / calm / warning; each lane starts at its own point in the cycle so they do not all blow as one.
        internal static int LaneState(int k, double now, float x01 = 0.5f)
        {
            // Cycle of 8 s: state 2 for the first 3 s of the phase, state 1 for the last 1 s, 0 in
            // between.
            double cyc = 8.0, lead = 3.0, calm = 1.0;
            // Each lane index shifts the phase by 2.1 s and x01 pulls it back by up to 1.6 s
            // across the lane. The second modulo keeps ph non-negative for negative sums. Example:
            // k=1, now=10, x01=0.5 gives 10+2.1-0.8=11.3, and 11.3 mod 8 = 3.3, so the state is 0.
            double ph = ((now + k * 2.1 - x01 * 1.6) % cyc + cyc) % cyc;
            if (ph < lead) return 2;
            if (ph >= cyc - calm) return 1;
            return 0;
        }
        // A lane reaches across the chamber it lies in; outside any chamber, the room width.
        internal float LaneWidth(float z)
        {
            // The test point takes the chamber's own centre x and y, so only the lane's z decides
            // membership; the first chamber that matches sets the width.
            foreach (var b in HallsSuite.Chambers(LayoutOf(HallsRooms.Kind.Room, Trial.Embers)))
                if (b.Contains(new Vector3(b.Centre.x, b.Centre.y, z), 0f)) return b.Size.x;
            return RoomWidth(Trial.Embers);
        }
        // Which lane the player is in right now, for the host's telegraph.
        public int ActiveLane(Vector3 p)
        {
            // Lanes only count in the Embers trial during phase 1.
            if (CurrentTrial != Trial.Embers || Phase != 1) return -1;
            Vector3 d = Local(p) - RoomAt; // floor-space distance, so resizing a room floor does not also move its lanes
            List<float> lanes = Lanes();
            for (int i = 0; i < lanes.Count; i++)
            {
                float w = LaneWidth(lanes[i]);
                // The player must be within 1.2 of the lane's z and inside its half-width less a
                // 0.5 margin. x01 is the player's fraction across the lane, so the state checked
                // is the one at their own x. The first lane in state 2 is returned.
                if (Mathf.Abs(d.z - lanes[i]) < 1.2f && Mathf.Abs(d.x) < w / 2f - 0.5f
                    && LaneState(i, Now, Mathf.Clamp01(d.x / w + 0.5f)) == 2) return i;
            }
            return -1;
        }
        // A host-side event for the whole party: kind, position, radius, time, text and sub-type.
        internal void Broadcast(FxKind kind, Vector3 at, float r, float time, string text, int sub = 0)
        {
            if (!Valid) return;
            var pkg = new ZPackage();
            // The write order (int, Vector3, float, float, string, int, double) must match the
            // reads in OnFx exactly; a null text is sent as an empty string.
            pkg.Write((int)kind); pkg.Write(at); pkg.Write(r); pkg.Write(time); pkg.Write(text ?? ""); pkg.Write(sub);
            pkg.Write(Now);
            // clock stamped at the source
            nview.InvokeRPC(ZNetView.Everybody, FxRpc, pkg);
        }
        /// <summary>
        /// Receives every Broadcast on each client and reads all fields before deciding whether to
        /// act.
        /// </summary>
        private void OnFx(long sender, ZPackage pkg)
        {
            try
            {
                FxKind kind = (FxKind)pkg.ReadInt();
                Vector3 at = pkg.ReadVector3(); float r = pkg.ReadSingle(); float time = pkg.ReadSingle();
                string text = pkg.ReadString(); int sub = pkg.ReadInt(); double stamp = pkg.ReadDouble();
                Player lp = Player.m_localPlayer;
                // Only a local player standing inside the run sees the effect; everyone else drops
                // it.
                if (lp == null || !Inside(lp.transform.position)) return;
                switch (kind)
                {
                    case FxKind.Message: HallsUI.Say(this, text); break;
                    case FxKind.Decision: HallsUI.Decision(this, text, r); break;
                    // These kinds carry no visual here and are ignored.
                    case FxKind.Go: case FxKind.Clear: case FxKind.Claim: break;
                    default: HallsHazardFx.Event(this, kind, at, r, time, text, sub, stamp); break;
                }
            }
            catch (Exception e) { LogOnce.Say("[Чертоги]", "fx: " + e.Message, true); }
        }

        /// <summary>
        /// Builds the gates and levers of a suite floor; traps are added only when phase is 1.
        /// </summary>
        private void SuiteProps(Transform root, int node, Layout l, int phase)
        {
            foreach (var g in HallsSuite.Gates(l))
            {
                // If Add returns null, the gate is skipped before any component is attached.
                HallsProp p = Add(HallsProp.Make(this, root, PropKind.Gate, node, g.N, g.Pos, g.Yaw, null, new Vector3(g.Size.x, g.Size.y, 0.4f)),
                    null, 4f, 1f, 1.2f);
                if (p == null) continue;
                var gl = p.gameObject.AddComponent<HallsGateLeaf>();
                // FloorOf is clamped to at least 1, and the gate opens by clear only when Clear is
                // positive.
                gl.Floor = Mathf.Max(1, FloorOf(node)); gl.Size = g.Size; gl.ByClear = g.Clear > 0;
                p.Ref = g.Boss ? -2 : g.Clear; // a boss door, else the clear that opens it
            }
            foreach (var lv in HallsSuite.Levers(l))
            {
                // Unlike a gate, a lever is configured first and passed to Add afterwards, so the
                // glow choice below can read Hidden.
                var p = HallsProp.Make(this, root, PropKind.Lever, node, lv.Idx, lv.Pos, lv.Yaw, null, new Vector3(0.6f, 1.4f, 0.6f));
                if (p == null) continue;
                p.Ref = lv.Gate; p.Hidden = lv.Hidden;
                p.gameObject.AddComponent<HallsLeverLook>().Floor = Mathf.Max(1, FloorOf(node));
                // a hidden lever gets no glow
                Add(p, lv.Hidden ? (Color?)null : new Color(1f, 0.75f, 0.4f), 2.5f, 0.6f, 1.4f);
            }
            if (phase == 1) HallsTraps.Build(this, root, node, Mathf.Max(1, FloorOf(node)));
        }

        // Trap spots for each floor hazard, picked by the floor seed (world positions)
        internal Dictionary<Hazard, List<Vector3>> TrapSpots()
        {
            // The deals in force set which hazards appear and their tiers.
            var led = new Ledger(DealsInForce);
            Layout lay = LayoutOf(SetKind(), CurrentTrial);
            // The seed is built from Id and Node alone, so each call on the same node draws the
            // same sequence, and HazardProps and HazardTick work from the same spots.
            var rng = new System.Random(LootDrops.SeedOf(Id + ":traps:" + Node));
            // Candidates: 30 in Embers, 16 otherwise.
            List<Vector3> all = HallsRooms.TrapPoints(lay, CurrentTrial == Trial.Embers ? 30 : 16, rng);
            var per = new Dictionary<Hazard, List<Vector3>>();
            int at = 0;
            foreach (Hazard w in new[] { Hazard.StoneTeeth, Hazard.SleepingEmbers, Hazard.StormRunes })
            {
                // Counts for a hazard in force: SleepingEmbers 3, or 5 above tier 1; StoneTeeth 4,
                // or 7; StormRunes 3. A hazard not in force gets 0.
                int n = led.Count(w) == 0 ? 0 : (w == Hazard.SleepingEmbers ? (led.Tier(w) <= 1 ? 3 : 5) : w == Hazard.StoneTeeth ? (led.Tier(w) <= 1 ? 4 : 7) : 3);
                // Embers phase 1 adds 4 embers and 6 teeth even when those hazards are not in
                // force.
                if (CurrentTrial == Trial.Embers && Phase == 1) n += w == Hazard.SleepingEmbers ? 4 : w == Hazard.StoneTeeth ? 6 : 0;
                // Each hazard takes the next consecutive slice, so spots never overlap; once the
                // candidates run out, the later lists come up short or empty.
                per[w] = all.Skip(at).Take(n).Select(p => World(RoomAt, p)).ToList();
                at += n;
            }
            // VaultWrath takes 6 spots above tier 1, else 4; RotGround takes 4.
            int nv = led.Count(Hazard.VaultWrath) == 0 ? 0 : (led.Tier(Hazard.VaultWrath) > 1 ? 6 : 4);
            int nr = led.Count(Hazard.RotGround) == 0 ? 0 : 4;
            per[Hazard.VaultWrath] = all.Skip(at).Take(nv).Select(p => World(RoomAt, p)).ToList(); at += nv;
            var rot = all.Skip(at).Take(nr).Select(p => World(RoomAt, p)).ToList();
            // too few spots left over: reuse the first four
            if (rot.Count < 2 && nr > 0) rot = all.Take(4).Select(p => World(RoomAt, p)).ToList();
            per[Hazard.RotGround] = rot;
            return per;
        }

        internal float HazardDamage(float share, Hazard h)
        {
            var led = new Ledger(DealsInForce);
            // Tier above 1 raises the share by 25% before TrapDamage scales it.
            return TrapDamage(share * (led.Tier(h) > 1 ? 1.25f : 1f));
        }

        private void HazardTick(float dt, List<Player> here)
        {
            var led = new Ledger(DealsInForce);
            // The key changes with Node or the KSeq counter in Z, which resets every cooldown.
            string room = Node + ":" + Z.GetInt(KSeq, 0);
            if (hazardRoom != room) // a new floor: everything is back on its cooldown
            {
                hazardRoom = room; nextHazard.Clear();
                // First firings are staggered 6 s plus 0.7 s per enum value, e.g. a value of 3
                // waits 8.1 s. Every hazard def gets an entry, which the indexing below relies on.
                foreach (var d in HallsDefs.Hazards) nextHazard[d.Id] = Time.time + 6f + (int)d.Id * 0.7f;
            }
            // With nobody present the timers keep running, so overdue hazards fire as soon as
            // someone is there.
            if (here.Count == 0) return;
            Dictionary<Hazard, List<Vector3>> spots = TrapSpots();
            // Reseeded every frame, so picks vary between firings.
            var rng = new System.Random(LootDrops.SeedOf(Id + ":hz:" + Time.frameCount));
            Layout l = LayoutOf(SetKind(), CurrentTrial);
            foreach (var def in HallsDefs.Hazards)
            {
                Hazard h = def.Id;
                // Only floor hazards that are in force and off cooldown fire.
                if (!def.Floor || led.Count(h) == 0) continue;
                if (Time.time < nextHazard[h]) continue;
                bool heavy = led.Tier(h) > 1;
                switch (h)
                {
                    case Hazard.RotGround:
                        nextHazard[h] = Time.time + (heavy ? 6.5f : 9f);
                        var pools = spots[h];
                        // Pools are picked with replacement, so the two heavy pools may land on
                        // the same spot.
                        for (int i = 0, n = heavy ? 2 : 1; i < n; i++) if (pools.Count > 0) Broadcast(FxKind.Pool,
                            pools[rng.Next(pools.Count)], 2.2f, 1.6f, "8", heavy ? 1 : 0);
                        break;
                    case Hazard.VaultWrath:
                        nextHazard[h] = Time.time + (heavy ? 4f : 6f);
                        var slabs = spots[h];
                        if (slabs.Count == 0) break;
                        // prefer slabs near a player
                        var nearSlabs = slabs.Where(m => here.Any(p => HallsRooms.Flat(p.transform.position, m) < 9f)).OrderBy(_ => rng.Next()).ToList();
                        var pick = nearSlabs.Count > 0 ? nearSlabs : slabs.OrderBy(_ => rng.Next()).ToList();
                        // Up to 2 strikes, or 3 when heavy, fewer if fewer slabs exist.
                        for (int i = 0; i < (heavy ? 3 : 2) && i < pick.Count; i++) Broadcast(FxKind.Strike, pick[i], 2.2f, 1.8f, "rock");
                        break;
                    case Hazard.StormRunes:
                        nextHazard[h] = Time.time + (heavy ? 5f : 7f);
                        var cond = spots[h];
                        for (int i = 0; i < cond.Count; i++) // each conductor strikes near itself; a jitter off valid floor falls back to the conductor
                        {
                            // Jitter of up to ±2 on x and z.
                            Vector3 s = cond[i] + new Vector3((float)rng.NextDouble() * 4f - 2f, 0f, (float)rng.NextDouble() * 4f - 2f);
                            Vector3 f = Local(s) - RoomAt; f.y = 0f;
                            if (!HallsRooms.ValidTrap(l, f)) s = cond[i];
                            // Delays are staggered per conductor: 1.4, 1.9, 2.4 s.
                            Broadcast(FxKind.Strike, s, 2.5f, 1.4f + i * 0.5f, "storm", 4);
                        }
                        break;
                    case Hazard.WinterBreath:
                        nextHazard[h] = Time.time + (heavy ? 25f : 35f);
                        // A random direction on the flat plane, sent as the position field with
                        // radius 0 and a duration of 10 s, or 13 s when heavy.
                        float a = (float)(rng.NextDouble() * Math.PI * 2);
                        Broadcast(FxKind.Blizzard, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)), 0f, heavy ? 13f : 10f, "3", heavy ? 1 : 0);
                        break;
                    case Hazard.ChasingFire:
                        nextHazard[h] = Time.time + (heavy ? 18f : 25f);
                        Player v = here[rng.Next(here.Count)];
                        // Starts at a random spawn anchor, else at (0,0,20), raised by 1. The
                        // chosen player's id travels as the text field.
                        Vector3 m0 = World(RoomAt, l.AnchorsOf("spawn").Count > 0 ? l.AnchorsOf("spawn")[rng.Next(l.AnchorsOf("spawn").Count)] : new Vector3(0, 0, 20f)) + Vector3.up;
                        Broadcast(FxKind.Wisp, m0, 1.1f, 14f, v.GetPlayerID().ToString(), heavy ? 1 : 0);
                        break;
                }
            }
        }

        // Ash remains: a chance of a strike where a creature died
        private void HazardOnDeath(Vector3 at)
        {
            var led = new Ledger(DealsInForce);
            if (led.Count(Hazard.AshRemains) == 0) return;
            // Strikes with a chance of 55% above tier 1, else 35%.
            if (UnityEngine.Random.value > (led.Tier(Hazard.AshRemains) > 1 ? 0.55f : 0.35f)) return;
            Vector3 f = Local(at) - RoomAt; f.y = 0f;
            // Deaths off valid trap floor never strike.
            if (!HallsRooms.ValidTrap(LayoutOf(SetKind(), CurrentTrial), f)) return;
            Broadcast(FxKind.Strike, at, 3f, 2.2f, "ash", 2);
        }

        // Props and kits for each hazard in force on this floor.
        private void HazardProps(Transform root, int node, Layout l)
        {
            var spots = TrapSpots();
            var led = new Ledger(DealsInForce);
            Vector3 room = HallsRooms.Size(SetKind(), l);
            // A point at half the room's depth on z; every kit is turned toward it through
            // HallsKits.Toward.
            Vector3 across = new Vector3(0f, 0f, room.z * 0.5f);
            int floor = Mathf.Max(1, FloorOf(node));
            foreach (Vector3 s in spots[Hazard.VaultWrath])
            {
                Vector3 f = root.InverseTransformPoint(s); f.y = 0f;
                // Place receives DoorBlocked for this room as its check.
                Func<Vector3, bool> label = w => DoorBlocked(w, SetKind(), l, RoomAt);
                HallsKits.Place("halls-kit-rockfall", root, f, HallsKits.Toward(f, across), "floor", 1f, label);
                // Casts up from 1.5 above the spot for up to 30 to find the ceiling; on a miss it
                // uses the spot raised by the room height.
                Vector3 hit = Physics.Raycast(s + Vector3.up * 1.5f, Vector3.up, out RaycastHit rh, 30f,
                    LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), QueryTriggerInteraction.Ignore) ? rh.point : (s + Vector3.up * room.y);
                // The ceiling kit sits 0.3 below the hit.
                Vector3 ceil = root.InverseTransformPoint(hit) - Vector3.up * 0.3f;
                HallsKits.Place("halls-kit-rockfall", root, ceil, HallsKits.Toward(f, across), "vault", 1f, label);
            }
            foreach (Vector3 s in spots[Hazard.RotGround])
            {
                Vector3 f = root.InverseTransformPoint(s); f.y = 0f;
                HallsKits.Place("halls-kit-poolrot", root, f, HallsKits.Toward(f, across), null, 1f, w => DoorBlocked(w, SetKind(), l, RoomAt));
            }
            // The index restarts for each prop kind, giving ids 0..n-1 within that kind.
            int ix = 0;
            foreach (Vector3 s in spots[Hazard.StoneTeeth])
                Add(HallsProp.Make(this, root, PropKind.Plate, node, ix++, root.InverseTransformPoint(s), 0f,
                    new[] { "=prop-trap-plate" }, new Vector3(1.2f, 0.08f, 1.2f)), null, 4f, 1f, 1.2f);
            ix = 0;
            foreach (Vector3 s in spots[Hazard.SleepingEmbers])
                Add(HallsProp.Make(this, root, PropKind.Mine, node, ix++, root.InverseTransformPoint(s), 0f,
                    new[] { "=prop-trap-mine" }, new Vector3(0.6f, 0.12f, 0.6f)), new Color(1f, 0.35f, 0.1f), 2.4f, 0.9f, 0.3f);
            ix = 0;
            foreach (Vector3 s in spots[Hazard.StormRunes])
                Add(HallsProp.Make(this, root, PropKind.Conductor, node, ix++, root.InverseTransformPoint(s), 0f,
                    new[] { "=prop-trap-conductor", "stone_pillar" }, new Vector3(0.6f, 1.8f, 0.6f)), new Color(0.55f, 0.75f, 1f), 3f, 1.2f, 1.6f);
            // Storm shelter: the prop set facing the room centre, else a plain stone wall
            foreach (Vector3 s in l.AnchorsOf("shelter"))
            {
                // Shelter props are built only while WinterBreath is in force.
                if (led.Count(Hazard.WinterBreath) > 0)
                {
                    // Faces the room centre (the negated anchor); an anchor at the centre faces
                    // forward.
                    var wall = PropSet.Build("prop-storm-shelter", root, s, Quaternion.LookRotation(new Vector3(-s.x, 0f, -s.z).sqrMagnitude > 0.01f ? new Vector3(-s.x, 0f, -s.z) : Vector3.forward));
                    if (wall == null)
                    {
                        // If the prop set fails to build, a stone wall raised by 0.5 is placed and
                        // passed to HallsProp.Gut.
                        var fb = Decor.Local("stone_wall_2x1", root, s + new Vector3(0f, 0.5f, 0f), Quaternion.identity, Vector3.one);
                        if (fb != null) HallsProp.Gut(fb);
                    }
                    HallsKits.Place(HallsKits.Floor("shelter", floor), root, s, HallsKits.Toward(s, across), null, 1f, w => DoorBlocked(w, SetKind(), l, RoomAt));
                }
            }
        }

        // Sheltered points for the current trial, in world space.
        public List<Vector3> Shelters()
        {
            Layout l = LayoutOf(SetKind(), CurrentTrial);
            var pts = l.AnchorsOf("shelter").Select(a => World(RoomAt, a)).ToList();
            // second trial: the lit braziers shelter too
            if (CurrentTrial == Trial.Hearths)
            {
                var fires = l.AnchorsOf("brazier");
                // Only the first three brazier anchors count, and each only while lit.
                for (int i = 0; i < fires.Count && i < 3; i++) if (BrazierLit(i)) pts.Add(World(RoomAt, fires[i]));
            }
            // first trial: the fire anchor
            if (CurrentTrial == Trial.Embers) pts.Add(World(RoomAt, l.Anchor("fire", new Vector3(0, 0, 15f))));
            return pts;
        }


        // Living party members in the run room, at least one
        public int PartyHere()
        {
            // A fake party size overrides the count, still clamped to at least 1.
            if (HallsParty.Fake.HasValue) return Mathf.Max(1, HallsParty.Fake.Value);
            var living = Living;
            // Counts present players who are living and in the room; an empty room still counts as
            // 1.
            return Mathf.Max(1, Present().Count(p => living.Contains(p.GetPlayerID()) && InRoom(p.transform.position)));
        }
        // How many to spawn for the party, held to the cap counting live and pending mobs
        internal int PartyScaled(int n)
        {
            // Live mobs plus pending spawns count against the cap, which is at least 1 after
            // rounding.
            return HallsParty.Fit(HallsParty.Count(n, PartyHere(), HallsDefs.K("halls.party.count")),
                Mobs(-1, -1).Count + pending.Count, Mathf.Max(1, Mathf.RoundToInt(HallsDefs.K("halls.party.cap"))));
        }
        internal int PartyElites() { return HallsParty.Elites(PartyHere(), HallsDefs.K("halls.party.elite-per")); }

        // Scales a creature's health to the party present.
        internal void PartyMark(Character c, bool boss)
        {
            HallsParty.Mark(c, HallsParty.Hp(PartyHere(), boss));
        }

        // Whether a prefab is harvestable; cached once the prefab is known.
        internal static bool Pickable(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // Known answers, true or false, come from the cache.
            if (live.TryGetValue(prefab, out bool seen)) return seen;
            GameObject made = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (made == null) return false; // absent this session: leave it uncached and retry next time
            // Harvestable means the prefab has a Pickable or a PickableItem component; the result
            // is cached.
            return live[prefab] = made.GetComponent<Pickable>() != null || made.GetComponent<PickableItem>() != null;
        }
        internal static bool Pickable(int hash)
        {
            // Resolves the hash to a name and shares the name-keyed cache.
            GameObject made = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            return made != null && Pickable(made.name);
        }
        // The harvestables in a dungeon room piece, as local offsets. Cached per room name.
        internal static List<(string Prefab, Vector3 Local, Quaternion Rot)> RoomPickables(string room)
        {
            if (roomPicks.TryGetValue(room, out var hit)) return hit;
            var o = new List<(string, Vector3, Quaternion)>();
            // Only a name that ZNetScene does not know as a prefab is asked of Decor.DungeonRoom;
            // otherwise an empty list results, and it is cached too.
            GameObject proto = (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(room) != null)
                ? null : Decor.DungeonRoom(room);
            if (proto != null)
                foreach (Transform t in proto.GetComponentsInChildren<Transform>(true))
                {
                    if (t == proto.transform) continue;
                    string pn = Utils.GetPrefabName(t.gameObject);
                    // Position and rotation are stored relative to the room's root.
                    if (Pickable(pn)) o.Add((pn, proto.transform.InverseTransformPoint(t.position),
                        Quaternion.Inverse(proto.transform.rotation) * t.rotation));
                }
            return roomPicks[room] = o;
        }
        // Destroys every harvestable child of an instantiated room piece.
        internal static void StripPickables(GameObject made)
        {
            if (made == null) return;
            // Inactive children are included; the root itself is kept.
            foreach (Transform t in made.GetComponentsInChildren<Transform>(true))
                if (t != made.transform && t != null && Pickable(Utils.GetPrefabName(t.gameObject)))
                    UnityEngine.Object.Destroy(t.gameObject);
        }
    }
}
