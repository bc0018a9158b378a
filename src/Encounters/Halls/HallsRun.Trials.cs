/*
 * Runs the timed trials of a halls run. TrialTick advances a stored elapsed timer, releases queued
 * spawns that are due, pulls stray mobs back into the room and applies death hazards. On its first
 * pass it does one-time setup, and on later passes it advances the current trial's state machine.
 * TrialAsk applies player actions such as striking seals, lighting, taking the relic and placing
 * it. Both paths keep their state as ints, floats and "index:count" strings under the K* keys, and
 * SealState, BowlFill, BrazierLit and WatchLeft read that state back for display.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    public partial class HallsRun : MonoBehaviour
    {
        // стоит ли игрок в r метрах от точки (по земле)
        static bool Near(Vector3 a, Vector3 b, float r) => HallsRooms.Flat(a, b) <= r;

        /// <summary>
        /// Called with the frame delta and the players in the room. The order matters: due spawns
        /// are released first, then leashing and death handling run, and only then is the trial
        /// logic evaluated against the mob set as it now stands.
        /// </summary>
        private void TrialTick(float dt, List<Player> here)
        {
            // persistent timer so a dying client can't stall a timed trial
            var zt = Z;
            // e is the accumulated trial time. The Watch wave cap is based on it, so it has to be
            // stored before any early return.
            var e = zt.GetFloat(KT, 0f) + dt;
            zt.Set(KT, e);
            // The loop walks backwards because entries are removed while iterating, and a forward
            // walk would skip the element that shifts into the removed slot.
            for (var i = pending.Count - 1; i >= 0; i--)
            {
                // Entries whose At time is still in the future stay queued for a later tick.
                if (Time.time < pending[i].At) continue;
                var pe = pending[i];
                pending.RemoveAt(i);
                SpawnMob(pe.Id, pe.Pos, pe.Role, pe.Idx, pe.Elite, pe.Boss, pe.Native, pe.Mist);
            }
            // Leashing runs before deaths are counted, so a mob teleported back this tick is still
            // counted as alive.
            Leash();
            // The deaths list is reused below by the Bowls trial, so each death both triggers a
            // hazard and can count as an offering.
            var deaths = Deaths();
            foreach (var (role, pos) in deaths) HazardOnDeath(pos);
            var t = CurrentTrial;
            var sub = zt.GetInt(KSub, 0);
            var p = zt.GetInt(KP, 0);
            var w = zt.GetInt(KW, 0);
            // The "h.su" flag is the one-time setup marker. TrialAsk refuses every action until it
            // is set.
            var setUp = zt.GetBool("h.su", false);
            if (setUp) GatesTick(here);
            if (!setUp)
            {
                // The flag is stored before Setup runs and the tick then returns, so setup never
                // repeats and no trial logic runs on the setup tick.
                zt.Set("h.su", true);
                // The first slam cannot land until 6 s after setup and the first volley until 10 s
                // after, which gives players time before Specials fires.
                slamAt = Time.time + 6f;
                volleyAt = Time.time + 10f;
                var led = new Ledger(DealsInForce);
                // One guard group is queued per BarrowGuard counted in the ledger. Group 0 goes to
                // x = -6 and every later group goes to x = +6, so with three guards groups 1 and 2
                // share a spot.
                for (var s = 0; s < led.Count(Hazard.BarrowGuard); s++)
                {
                    var at = this.World(RoomAt, new Vector3(s == 0 ? -6f : 6f, 0.2f, 17f));
                    Queue(EliteHere(), at, 6, s, true);
                    // Each group adds two roster mobs 1.5 m to either side of its elite and 1 m
                    // further in, all with role 6 and the group's index.
                    for (var v = 0; v < 2; v++) Queue(Roster()[v % Roster().Length], at + new Vector3(v == 0 ? -1.5f : 1.5f, 0f, 1f), 6, s);
                }
                Setup(t);
                return;
            }
            switch (t)
            {
                case Trial.Watch:
                    {
                        var fire = this.World(RoomAt, LayoutOf(SetKind(), t).Anchor("fire", new Vector3(0f, 0f, 15f)));
                        var need = HallsDefs.K("halls.watch");
                        var hold = zt.GetFloat(KHold, 0f);
                        // Hold time grows only while at least one player stands within 1.8 m of
                        // the fire. It is clamped at need and never decays.
                        if (hold < need && here.Any(q => Near(q.transform.position, fire, 1.8f)))
                        { hold = Mathf.Min(need, hold + dt); zt.Set(KHold, hold); }
                        // waves thicken with time; a long watch is no free lunch
                        var cap = Mathf.Min(5, 1 + Mathf.FloorToInt(Mathf.Max(0f, e - 2f) / 15f));
                        // At most one wave is launched per tick, and the next one follows as soon
                        // as the cap rises above w. Wave size grows with w.
                        if (hold < need && w < cap)
                        {
                            Wave(Scaled(2 + w), 7, w); zt.Set(KW, w + 1);
                        }
                        // The trial ends only when the hold is full, nothing is busy and the
                        // broadest mob query, Mobs(-1, -1), returns no mobs.
                        if (hold >= need && !Busy && Mobs(-1, -1).Count == 0) Complete();
                        break;
                    }
                case Trial.Seals:
                    // p counts broken seals, and once three are broken the trial ends.
                    if (p >= 3) { Complete(); break; }
                    // With sub 0, a guard wave with role 2 and index p spawns at seal p, and the
                    // trial moves on to sub 1.
                    if (sub == 0)
                    {
                        Wave(Scaled(3), 2, p, SealPos(p), 3.5f); zt.Set(KW, w + 1);
                        zt.Set(KSub, 1);
                    }
                    else if (sub == 1 && !Busy && Mobs(2, p).Count == 0)
                    {
                        // Once seal p's guards are dead the seal becomes strikeable with sub 2.
                        // Strikes are then handled by the Act.Seal case in TrialAsk.
                        zt.Set(KSub, 2);
                        Fx("sfx_runestone_activate", SealPos(p));
                        Broadcast(FxKind.Message, Vector3.zero, 0f, 3f, "seal-open");
                    }
                    break;
                case Trial.Embers:
                    {
                        var finish = this.World(RoomAt, Finish());
                        // Any player who reaches within 1.4 m of the finish ends the trial, and
                        // the remaining mobs are cleared.
                        if (here.Any(q => Near(q.transform.position, finish, 1.4f)))
                        { ClearMobs(); Complete(); break; }
                        // rockfall ahead of each player
                        if (Time.time >= gauntletRock && here.Count > 0)
                        {
                            // Rockfall repeats every 2.6 s and drops one rock per player.
                            gauntletRock = Time.time + 2.6f;
                            var ll = LayoutOf(SetKind(), t);
                            foreach (var q in here)
                            {
                                // The impact point is 2 to 5 m along the player's facing, jittered
                                // up to ±2 m on world x and ±1 m on world z.
                                Vector3 hit = q.transform.position + q.transform.forward * UnityEngine.Random.Range(2f, 5f)
                                              + new Vector3(UnityEngine.Random.Range(-2f, 2f), 0f, UnityEngine.Random.Range(-1f, 1f));
                                // The point is converted to room-local coordinates with the height
                                // flattened, so the trap check sees a floor position.
                                var lp = Local(hit) - RoomAt; lp.y = 0f;
                                // Points that fail the trap check or fall outside the room are
                                // skipped, so a player near a wall can get no rock that cycle.
                                if (HallsRooms.ValidTrap(ll, lp) && InRoom(hit))
                                    Broadcast(FxKind.Strike, this.World(RoomAt, lp), 1.8f, 1.6f, "rock");
                            }
                        }
                        break;
                    }
                case Trial.Altars:
                    {
                        var n = AltarCount();
                        // With zero altars the count of 0 satisfies the >= 0 check, so the trial
                        // completes at once.
                        if (Enumerable.Range(0, n).Count(AltarLit) >= n)
                        { ClearMobs(); Broadcast(FxKind.Message, Vector3.zero, 0f, 3f, "altars-done"); Complete(); break; }
                        // Up to five waves are launched, 20 s apart. The first is timed by the 8 s
                        // delay set in Setup.
                        if (w < 5 && Time.time >= nextWave) { nextWave = Time.time + 20f; Wave(Scaled(3), 7, w); zt.Set(KW, w + 1); }
                        break;
                    }
                case Trial.Monolith:
                    {
                        var mono = this.World(RoomAt, LayoutOf(SetKind(), t).Anchor("monolith", new Vector3(0f, 0f, 20f)));
                        var ch = zt.GetFloat(KCharge, 0f);
                        // Charge builds while any player is within 3 m of the monolith. It is not
                        // clamped and does not drain when players leave.
                        if (here.Any(q => Near(q.transform.position, mono, 3f)))
                        { ch += dt; zt.Set(KCharge, ch); }
                        if (ch >= MonolithTime)
                        {
                            ClearMobs();
                            Fx("vfx_stonegolem_wakeup", mono);
                            Fx("sfx_runestone_activate", mono);
                            Broadcast(FxKind.Message, Vector3.zero, 0f, 3f, "monolith-done");
                            Complete();
                            break;
                        }
                        // Up to six waves are launched, 15 s apart. The size argument Scaled(2 + w
                        // / 2) uses integer division, so it steps 2, 2, 3, 3, 4, 4.
                        if (w < 6 && Time.time >= nextWave)
                        {
                            nextWave = Time.time + 15f; KinWave(Scaled(2 + w / 2), w, mono, 11f, false);
                            zt.Set(KW, w + 1);
                        }
                        break;
                    }
                case Trial.Blight:
                    {
                        var core = CorePositions();
                        var hits = Counts(zt.GetString(KHits, ""));
                        // Every core needs four hits. Once all cores qualify, which happens
                        // vacuously when there are none, the trial waits for the room to be clear.
                        if (Enumerable.Range(0, core.Count).All(i => hits.TryGetValue(i, out var h) && h >= 4))
                        {
                            if (!Busy && Mobs(-1, -1).Count == 0) { Broadcast(FxKind.Message, Vector3.zero, 0f, 3f, "blight-done"); Complete(); }
                            break;
                        }
                        if (w < 4 && Time.time >= nextWave)
                        {
                            nextWave = Time.time + 18f;
                            // Each unbroken core gets its own wave unless its "mist" chamber is in
                            // the shut set.
                            var closed = ShutChambers();
                            var gl = LayoutOf(SetKind(), t);
                            for (var i = 0; i < core.Count; i++)
                                if (!hits.TryGetValue(i, out var h2) || h2 < 4)
                                    if (!closed.Contains(HallsSuite.ChamberOf(gl, "mist", i)))
                                        KinWave(Scaled(2), i, core[i], 3f, true);
                            // w advances even when every core was skipped, so the four-wave budget
                            // is still spent.
                            zt.Set(KW, w + 1);
                        }
                        break;
                    }
                case Trial.Bowls:
                    {
                        var fill = Counts(zt.GetString(KFill, ""));
                        var bowls = BowlPositions();
                        // Each death with role 1 credits the nearest bowl that is under 3 and
                        // within 7 m. For example, a death 3 m from a full bowl 0 and 5 m from
                        // bowl 1 at fill 1 raises bowl 1 to 2.
                        foreach (var (role, pos) in deaths)
                        {
                            if (role != 1) continue;
                            int best = -1; float bd = 7f;
                            for (var i = 0; i < bowls.Count; i++)
                            {
                                fill.TryGetValue(i, out var f);
                                var d = HallsRooms.Flat(bowls[i], pos);
                                // Because of the f < 3 test a bowl never goes past 3 through this
                                // loop.
                                if (f < 3 && d < bd) { bd = d; best = i; }
                            }
                            if (best >= 0)
                            {
                                fill.TryGetValue(best, out var f); fill[best] = f + 1;
                                Fx("sfx_offering", bowls[best]);
                            }
                        }
                        // The fill dictionary is written back every tick, even when no offering
                        // landed.
                        zt.Set(KFill, string.Join(",", fill.Select(kv => kv.Key + ":" + kv.Value)));
                        // With no bowl positions the All check is vacuously true and the trial
                        // completes.
                        if (Enumerable.Range(0, bowls.Count).All(i => fill.ContainsKey(i) && fill[i] >= 3)) { Complete(); break; }
                        // Once all role-1 mobs are gone, each bowl is restocked with 3 minus its
                        // fill in fresh role-1 mobs, so a full bowl gets none.
                        if (!Busy && Mobs(1, -1).Count == 0)
                        {
                            for (var i = 0; i < bowls.Count; i++)
                            {
                                fill.TryGetValue(i, out var f);
                                for (var k = 0; k < 3 - f; k++)
                                    Queue(Roster()[k % Roster().Length], SpawnSpot(k, bowls[i], 4f), 1, i);
                            }
                        }
                        break;
                    }
                case Trial.Gatekeeper:
                    {
                        // gk may be null. In that case Specials returns at once and only the
                        // clear-room check matters.
                        var gk = Mobs(4, -1).FirstOrDefault();
                        Specials(gk, here, false);
                        if (!Busy && Mobs(-1, -1).Count == 0) Complete();
                        break;
                    }
                case Trial.Hearths: // p = hearths lit, sub = 0 down room / 1 fighting
                    if (p >= 3) { Complete(); break; }
                    // Fighting ends when the mobs with role 7 and index p are gone. The hearth
                    // then counts as held and the trial returns to sub 0 so that TrialAsk can
                    // accept the next light.
                    if (sub == 1 && !Busy && Mobs(7, p).Count == 0)
                    {
                        zt.Set(KP, p + 1);
                        zt.Set(KSub, 0);
                        Broadcast(FxKind.Message, Vector3.zero, 0f, 3f, p + 1 >= 3 ? "hearths-done" : "hearth-held");
                    }
                    break;
                case Trial.Rift: // sub: 0 break both sigils / 1 first wave / 2 second wave
                    {
                        var hits = Counts(zt.GetString(KHits, ""));
                        // Both sigils, 0 and 1, need at least three hits before the rift opens.
                        var lit = hits.TryGetValue(0, out var h0) && h0 >= 3 && hits.TryGetValue(1, out var h1) && h1 >= 3;
                        if (sub == 0 && lit)
                        {
                            zt.Set(KSub, 1);
                            Wave(Scaled(4), 7, 0);
                            zt.Set(KW, w + 1);
                            Broadcast(FxKind.Message, Vector3.zero, 0f, 3f, "rift-open");
                        }
                        else if (sub == 1 && !Busy && Mobs(7, -1).Count == 0)
                        {
                            zt.Set(KSub, 2);
                            Wave(Scaled(5), 7, 1);
                            zt.Set(KW, w + 1);
                        }
                        else if (sub == 2 && !Busy && Mobs(7, -1).Count == 0)
                            Complete();
                        break;
                    }
                case Trial.Hunt:
                    if (!Busy && Mobs(3, -1).Count == 0) Complete();
                    break;
                case Trial.Boss:
                    {
                        // If no role-5 mob is found, the trial completes as soon as nothing is
                        // busy.
                        var b = Mobs(5, -1).FirstOrDefault();
                        if (b == null) { if (!Busy) Complete(); }
                        else
                        {
                            Specials(b, here, true);
                            var pct = b.GetHealthPercentage();
                            // && binds tighter than ||, so this reads as (p 0 and below 66%) or (p
                            // 1 and below 33%). If health falls from 70% to 20% in one tick, the
                            // first call happens this tick and the second on the next.
                            if (p == 0 && pct < 0.66f || p == 1 && pct < 0.33f)
                            {
                                zt.Set(KP, p + 1);
                                Wave(Scaled(3), 7, p, b.transform.position, 5f);
                                zt.Set(KW, w + 1);
                                Broadcast(FxKind.Message, Vector3.zero, 0f, 3f, "boss-call");
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Queues the opening spawns or timers for the trial. It is called once from TrialTick
        /// after the setup flag is set.
        /// </summary>
        private void Setup(Trial tr)
        {
            var l = LayoutOf(SetKind(), tr);
            switch (tr)
            {
                case Trial.Embers:
                    {
                        var cham = HallsSuite.Chambers(l);
                        // In a multi-chamber layout, each chamber after the first gets Scaled(1)
                        // ranged mobs. They alternate sides, sit 1.5 m in from the side walls and
                        // stand a quarter of the way into the chamber.
                        if (cham.Count > 1)
                        {
                            for (var ci = 1; ci < cham.Count; ci++)
                                for (var k = 0; k < Scaled(1); k++)
                                    Queue("Draugr_Ranged", this.World(RoomAt, cham[ci].At((k % 2 == 0 ? -1f : 1f) * (cham[ci].Size.x / 2f - 1.5f), cham[ci].Size.z * 0.25f, 0.2f)), 0, ci);
                        }
                        else
                        {
                            // In a single room, Scaled(2) ranged mobs stand from halfway to the
                            // finish onward. They alternate between x = -4 and x = +4 and are
                            // spaced 6 m apart in z.
                            var a = this.World(RoomAt, new Vector3(0f, 0.2f, Finish().z * 0.5f));
                            for (var i = 0; i < Scaled(2); i++)
                                Queue("Draugr_Ranged", a + new Vector3(i % 2 == 0 ? -4f : 4f, 0f, i * 6f));
                        }
                        break;
                    }
                case Trial.Altars: // light before you are hunted
                case Trial.Monolith:
                case Trial.Blight:
                    // Altars get an 8 s grace period before the first wave, while Monolith and
                    // Blight get 4 s.
                    nextWave = Time.time + (tr == Trial.Altars ? 8f : 4f);
                    break;
                case Trial.Bowls:
                    {
                        var b = BowlPositions();
                        for (var i = 0; i < b.Count; i++)
                            for (var k = 0; k < 3; k++)
                                Queue(Roster()[(i + k) % Roster().Length], SpawnSpot(k, b[i], 4f), 1, i);
                        // Scaled(2) - 1 unattached mobs with role 0 are added. They are not
                        // counted by the Bowls refill check.
                        for (var i = 0; i < Scaled(2) - 1; i++) Queue(Roster()[i % Roster().Length], SpawnSpot(i, null, 2.5f), 0);
                        break;
                    }
                case Trial.Gatekeeper:
                    {
                        var at = this.World(RoomAt, new Vector3(0f, 0.2f, 20f));
                        Queue(EliteHere(), at, 4, 0, true, false, 2f);
                        // Extra elites alternate sides and move 2 m further back every two of
                        // them, since i / 2 is integer division. For example, i = 0 and 1 sit at z
                        // + 1.5 and i = 2 and 3 at z + 3.5.
                        for (var i = 0; i < PartyElites(); i++) Queue(EliteHere(), at + new Vector3(i % 2 == 0 ? -4.5f : 4.5f, 0f, 1.5f + i / 2 * 2f), 4, 1 + i, true, false, 2f);
                        for (var i = 0; i < Scaled(2); i++) Queue(Roster()[i % Roster().Length], at + new Vector3(-3f + i * 3f, 0f, -2f));
                        break;
                    }
                case Trial.Rift:
                    // Each of the two sigils gets a role-2 guard wave at its pillar position.
                    for (var i = 0; i < 2; i++) Wave(Scaled(2), 2, i, SealPos(i), 3f);
                    break;
                case Trial.Hunt:
                    {
                        var hp = LayoutOf(SetKind(), Trial.Hunt).AnchorsOf("hunter");
                        // Anchor count sets the hunter count only for suite layouts that have
                        // anchors. Otherwise there are three hunters, though existing anchors
                        // still place the first ones.
                        var hunters = HallsSuite.IsSuite(LayoutOf(SetKind(), Trial.Hunt)) && hp.Count > 0 ? hp.Count : 3;
                        for (var i = 0; i < hunters; i++)
                        {
                            // Hunters without an anchor fall back to (-6 + 6i, 0, 8 + 8i), so they
                            // spread across the room and deeper in.
                            var p = this.World(RoomAt, (i < hp.Count ? hp[i] : new Vector3(-6f + i * 6f, 0f, 8f + i * 8f)) + Vector3.up * 0.2f);
                            Queue(EliteHere(), p, 3, i, true);
                            // Escort k = 0 goes left and every later escort goes right at the same
                            // spot, so escorts beyond two stack.
                            for (var k = 0; k < Scaled(1) + 1; k++) Queue(Roster()[k % Roster().Length], p + new Vector3(k == 0 ? -1.6f : 1.6f, 0f, 1f), 0, i);
                        }
                        // Party elites are offset (3, 0.2, 2) from a hunter spot, wrapping over
                        // the anchors. They take indexes from 3 upward.
                        for (var k = 0; k < PartyElites(); k++) Queue(EliteHere(), this.World(RoomAt, (hp.Count > 0 ? hp[k % hp.Count] : new Vector3(-6f + k * 6f, 0f, 8f + k * 8f)) + new Vector3(3f, 0.2f, 2f)), 3, 3 + k, true);
                        break;
                    }
                case Trial.Boss:
                    {
                        var at = this.World(RoomAt, LayoutOf(SetKind(), Trial.Boss).Anchor("boss", new Vector3(0f, 0f, 20f)) + Vector3.up * 0.3f);
                        Queue(GuardianHere(), at, 5, 0, false, true, 3f);
                        Fx("sfx_Bonemass_spawn_draugr_start", at);
                        Broadcast(FxKind.Message, Vector3.zero, 0f, 4f, "boss:" + GuardianHere());
                        break;
                    }
            }
        }
        /// <summary>
        /// Shared by Gatekeeper and Boss. It does nothing for a missing or dead target or an empty
        /// room, and the boss version repeats more often and hits a wider area.
        /// </summary>
        private void Specials(Character who, List<Player> here, bool boss)
        {
            if (who == null || who.IsDead() || here.Count == 0) return;
            if (Time.time >= slamAt)
            {
                // The timer is only rescheduled when it fires, so the first strike follows the 6 s
                // and 10 s delays set during setup.
                slamAt = Time.time + (boss ? 8f : 10f);
                Broadcast(FxKind.Strike, who.transform.position, boss ? 6f : 4.5f, 1.9f, "slam");
            }
            if (Time.time >= volleyAt)
            {
                volleyAt = Time.time + (boss ? 11f : 14f);
                // A volley strikes each player's current position, so players who keep moving can
                // step out of it.
                foreach (var q in here)
                    Broadcast(FxKind.Strike, q.transform.position, 2.4f, 1.6f, "volley", 2);
            }
        }
        private Vector3 SealPos(int i)
        {
            var l = LayoutOf(SetKind(), CurrentTrial);
            var a = l.AnchorsOf("pillar");
            // Pillar anchors are used when present. Otherwise seal i falls back to (-6 + 6i, 0,
            // 16), giving -6, 0 and +6 for the three seals.
            return this.World(RoomAt, i < a.Count ? a[i] : new Vector3(-6f + i * 6f, 0f, 16f));
        }
        private List<Vector3> BowlPositions()
        {
            var l = LayoutOf(SetKind(), Trial.Bowls);
            // At most the first three bowl anchors are used, and a layout with fewer gives fewer
            // bowls.
            return l.AnchorsOf("bowl").Take(3).Select(a => this.World(RoomAt, a)).ToList();
        }
        /// <summary>seal state: 0 guarded, 1 open to strike, 2 broken, 3 not yet reached.</summary>
        public int SealState(int i)
        {
            // Blight and Rift do not use guarded or waiting states. They report open until the
            // core has 4 hits, or the sigil 3, and broken after that.
            if (CurrentTrial == Trial.Blight)
                return !Counts(Z.GetString(KHits, "")).TryGetValue(i, out var h) || h < 4 ? 1 : 2;
            if (CurrentTrial == Trial.Rift)
                return !Counts(Z.GetString(KHits, "")).TryGetValue(i, out var hr) || hr < 3 ? 1 : 2;
            // Outside phase 1 every seal reads as broken.
            if (Phase != 1) return 2;
            var p = Z.GetInt(KP, 0);
            if (i < p) return 2;
            // The current seal is shown guarded until its guards die and sub reaches 2.
            if (i == p) return Z.GetInt(KSub, 0) >= 2 ? 1 : 0;
            return 3;
        }
        /// <summary>
        /// In phase 1 the stored fill is capped at 3 and a missing entry reads as 0. Outside phase
        /// 1 every bowl reads as full.
        /// </summary>
        public int BowlFill(int i) => Phase == 1 && Counts(Z.GetString(KFill, "")).TryGetValue(i, out var f) ? Mathf.Min(3, f) : (Phase != 1 ? 3 : 0);
        /// <summary>true once brazier i is lit, or whenever the trial is not running.</summary>
        public bool BrazierLit(int i) => Phase != 1 || i < Z.GetInt(KP, 0) || (i == Z.GetInt(KP, 0) && Z.GetInt(KSub, 0) >= 1);

        /// <summary>
        /// WatchLeft is the remaining hold time. If Z is null the hold is taken as 0, so the full
        /// duration is reported.
        /// </summary>
        public float WatchLeft => Mathf.Max(0f, HallsDefs.K("halls.watch") - (Z?.GetFloat(KHold, 0f) ?? 0f));

        /// <summary>
        /// Returns true when the action was accepted. It rejects everything until setup has run,
        /// and any case not listed falls through to false.
        /// </summary>
        private bool TrialAsk(Act act, int a, int b, long pid, Vector3 at, out string payload)
        {
            payload = "";
            var z = Z;
            var t = CurrentTrial;
            var p = z.GetInt(KP, 0);
            var sub = z.GetInt(KSub, 0);
            if (!z.GetBool("h.su", false)) return false;
            switch (act)
            {
                case Act.Seal:
                    if (t == Trial.Seals)
                    {
                        // Only the current seal can be struck, and only after its guards are gone.
                        if (b != p || sub != 2) return false;
                        var s = Counts(z.GetString(KHits, "")); s.TryGetValue(b, out var h); h++;
                        // The third hit breaks the seal. It advances p, resets sub to 0 for the
                        // next guard wave and clears the hit string, so the next seal starts from
                        // zero.
                        if (h >= 3) { z.Set(KP, p + 1); z.Set(KSub, 0); z.Set(KHits, ""); Fx("sfx_metalbars_break", SealPos(b)); Broadcast(FxKind.Message, Vector3.zero, 0f, 3f, p + 1 >= 3 ? "seals-done" : "seal-broken"); }
                        else { s[b] = h; z.Set(KHits, string.Join(",", s.Select(kv => kv.Key + ":" + kv.Value))); }
                    }
                    else if (t == Trial.Blight)
                    {
                        var hits = Counts(z.GetString(KHits, ""));
                        hits.TryGetValue(b, out var h);
                        // Out-of-range cores and cores that already have four hits are rejected,
                        // which stops hits being counted past the break.
                        if (b < 0 || b >= CoreAnchors().Count || h >= 4) return false;
                        hits[b] = h + 1; z.Set(KHits, string.Join(",", hits.Select(kv => kv.Key + ":" + kv.Value)));
                        // the fourth blow on a core breaks it
                        if (h + 1 >= 4) { Fx("vfx_BombBlob_explode_poison", this.World(RoomAt, CoreAnchors()[b])); Broadcast(FxKind.Message, Vector3.zero, 0f, 3f, "core-broken"); }
                    }
                    else if (t == Trial.Rift)
                    {
                        // Sigils can only be struck before the rift opens, and only indexes 0 and
                        // 1 are accepted.
                        if (sub != 0 || b < 0 || b > 1) return false;
                        var hits = Counts(z.GetString(KHits, ""));
                        hits.TryGetValue(b, out var h);
                        if (h >= 3) return false;
                        hits[b] = h + 1; z.Set(KHits, string.Join(",", hits.Select(kv => kv.Key + ":" + kv.Value)));
                        if (h + 1 >= 3) Fx("sfx_metalbars_break", SealPos(b));
                    }
                    else return false;
                    return true;
                case Act.Lever:
                    return LeverAsk(b);
                case Act.Light:
                    if (t == Trial.Altars)
                    {
                        if (b < 0 || b >= AltarCount() || AltarLit(b)) return false;
                        // An altar is marked by storing 1 for its index in the shared hit string.
                        var hits = Counts(z.GetString(KHits, "")); hits[b] = 1; z.Set(KHits, string.Join(",", hits.Select(kv => kv.Key + ":" + kv.Value)));
                        Fx("sfx_runestone_activate", this.World(RoomAt, AltarAnchors()[b]));
                        Broadcast(FxKind.Message, Vector3.zero, 0f, 3f, "altar-lit");
                    }
                    else if (t == Trial.Hearths)
                    {
                        // Only the next unlit brazier can be lit, and only while no fight is
                        // running.
                        if (b != p || sub != 0 || p >= 3) return false;
                        z.Set(KSub, 1);
                        var br = LayoutOf(SetKind(), t).AnchorsOf("brazier");
                        var bat = this.World(RoomAt, b < br.Count ? br[b] : new Vector3(0f, 0f, 15f));
                        // The fight wave grows with each hearth lit, Scaled(3 + p), and is centred
                        // on that brazier or on (0, 0, 15) if it has no anchor.
                        Wave(Scaled(3 + p), 7, p, bat, 5f);
                        z.Set(KW, z.GetInt(KW, 0) + 1);
                    }
                    else return false;
                    return true;
                case Act.Relic:
                    if (t != Trial.Relic || sub >= 2) return false;
                    // The first accepted pickup spawns the defending wave and sets sub to 1. Later
                    // pickups return true without spawning again.
                    if (z.GetInt(KW, 0) == 0)
                    {
                        var rp = this.World(RoomAt, LayoutOf(SetKind(), t).Anchor("relic-pedestal", new Vector3(0f, 0f, 9f)));
                        Wave(Scaled(4), 7, 0, rp, 5f);
                        z.Set(KW, 1);
                        z.Set(KSub, 1);
                    }
                    return true;
                case Act.Place:
                    // Placing is accepted once the relic wave has started. It sets sub to 2 and
                    // ends the trial.
                    if (t != Trial.Relic || sub < 1) return false;
                    z.Set(KSub, 2);
                    Complete();
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns mobs that leave the room's box to a spawn spot. The box reaches 1.5 m beyond
        /// each side wall and each end, and spans 9 m below to 18 m above the room origin.
        /// </summary>
        private void Leash()
        {
            var sk = SetKind();
            var size = HallsRooms.Size(sk, LayoutOf(sk, CurrentTrial));
            foreach (var c in Mobs(-1, -1))
            {
                // Only mobs owned locally are moved, so two clients never teleport the same mob.
                if (!c.m_nview.IsOwner()) continue;
                var lp = Local(c.transform.position) - RoomAt;
                if (Mathf.Abs(lp.x) > size.x / 2f + 1.5f || lp.z < -1.5f || lp.z > size.z + 1.5f || lp.y < -9f || lp.y > 18f)
                {
                    // The int overload of Random.Range excludes its upper bound, so the spot index
                    // runs from 0 to TreasuryNode - 1. Putting the rigidbody to sleep stops the
                    // mob from carrying its old momentum.
                    c.transform.position = SpawnSpot(Random.Range(0, TreasuryNode), null, 2.5f);
                    c.m_body?.Sleep();
                }
            }
        }
    }
}
