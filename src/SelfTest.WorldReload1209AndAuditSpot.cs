/*
 * Runs in-world self-tests as coroutines that drive the mod's features and log results through Ac
 * and Line, with acBad counting failed checks from a zero reset at the start of each step.
 * World1110Step runs a burial ship, crypt clearance, a halls gate, unsticking and a hall-map
 * follower in sequence, each stage removing what it spawned before the next. WorldReload1209Step
 * saves world keys, plants bad ids in the wanderers' saved keys and restores everything at the
 * end. The remaining helpers pick weapons, attack ranges, casters and ammunition from a gem's text
 * and find flat open ground, with Move placing a body and its rigidbody together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using PassiveTree.Gems;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // The Keeper and Sigrid keep their marks, records and visits when their saved keys hold
        // the id of another record or of nobody; the other record stays untouched.
        static IEnumerator WorldReload1209Step(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            p.SetGodMode(true);
            yield return ToArena(p);
            // Both directors are paused so they make no moves of their own while the test rewrites
            // their keys; they are unpaused at the end.
            WandererDirector.Paused = true;
            SigridDirector.Paused = true;
            string[] keys = { "pov_wand_at", "pov_wand_last", "pov_wand_serial", "pov_sig_visit", "pov_sig_wait", "pov_sig_owed", "pov_sig_serial", "pov_sig_day" };
            // Saves each listed key's current value through KeyOf so KeyBack can restore them all
            // when the step ends.
            Dictionary<string, string> kept = keys.ToDictionary(k => k, k => KeyOf(k));
            List<LootCatalog.EntryDef> injected = new List<LootCatalog.EntryDef>();
            ZDO keeper = null;
            ZDO sigrid = null;
            ZDO rock = null;
            Vector3 fw = Fw(p);
            Vector3 side = Vector3.Cross(Vector3.up, fw);
            Vector3 here = p.transform.position;
            GameObject boulder = ZNetScene.instance.GetPrefab("rock1_mountain");
            if (boulder != null)
            {
                Vector3 rockAt = here + fw * 30f;
                rockAt.y = Floor.GroundY(rockAt);
                int hash = boulder.name.GetStableHashCode();
                // A persistent boulder record gives a real, unrelated id to plant in the
                // wanderers' keys.
                rock = ZDOMan.instance.CreateNewZDO(rockAt, hash);
                rock.SetPrefab(hash);
                rock.Persistent = true;
            }
            Ac(rock != null, "a boulder record to stand for «another record»");

            Vector3 keeperAt = here - side * 8f + fw * 6f;
            keeperAt.y = Floor.GroundY(keeperAt);
            float facing = Quaternion.LookRotation(-fw).eulerAngles.y;
            // The seed is random within a small range so repeated runs make different Keepers.
            int seed = 960000 + UnityEngine.Random.Range(0, 9999);
            int level = Mathf.Max(1, EncounterWorld.PlaceLevel(keeperAt));
            // Retries Make at rising levels in steps of 10 up to 400 until it succeeds, e.g. a
            // place level of 35 tries 35, 45, and so on up to 395.
            for (int lv = level; lv <= 400 && keeper == null; lv += 10)
            {
                keeper = WandererDirector.Make(keeperAt, facing, seed, lv, new System.Random(seed));
            }
            if (keeper == null)
            {
                // Where every level failed, the WandTestUniques with an item prefab that the
                // catalog lacks are added as global uniques and Make is tried once more; the added
                // entries are removed at the end.
                LootCatalog.Ensure();
                foreach (string uid in WandTestUniques)
                {
                    if (!LootCatalog.Uniques.Exists(u => u.Id == uid) && LootDrops.ItemPrefab(uid) != null)
                    {
                        LootCatalog.EntryDef added = new LootCatalog.EntryDef { Id = uid, Weight = 10f, MinLevel = 0, Sources = new[] { "global" } };
                        LootCatalog.Uniques.Add(added);
                        injected.Add(added);
                    }
                }
                keeper = WandererDirector.Make(keeperAt, facing, seed, level, new System.Random(seed));
            }
            Ac(keeper != null, "the Keeper made near the player");

            Vector3 sigridAt = here + side * 8f + fw * 6f;
            sigridAt.y = Floor.GroundY(sigridAt);
            // A failure in ArriveHere is logged and leaves sigrid null, so the Sigrid checks are
            // skipped rather than the step stopping.
            try
            {
                sigrid = SigridDirector.ArriveHere(sigridAt, Quaternion.LookRotation(-fw).eulerAngles.y);
            }
            catch (Exception e)
            {
                Line("  ! Sigrid: " + e.Message);
            }
            Ac(sigrid != null, "Sigrid's visit made near the player");
            yield return W(3f);

            List<(string what, ZDOID bad)> bads = new List<(string what, ZDOID bad)>();
            if (rock != null) { bads.Add(("the id of another record (a boulder)", rock.m_uid)); }
            // Each director is checked against two bad ids: the boulder's id when it exists, then
            // an id that belongs to no record.
            bads.Add(("an id of nobody", new ZDOID(424242L, 7u)));
            foreach (var (what, bad) in bads)
            {
                if (keeper != null && Live(keeper))
                {
                    Vector3 pos = keeper.GetPosition();
                    // The key is set to the bad id again before each call, because Follow may
                    // rewrite the key with this session's id, which would hide the case.
                    Stamp(bad);
                    WandererDirector.Follow();
                    WandererDirector.Active act = WandererDirector.Read();
                    // Passes when the active record is the Keeper's and its saved position lies
                    // within 1 m of his, measured in the horizontal plane.
                    Ac(act != null && act.Zdo == keeper.m_uid && Utils.DistanceXZ(act.Pos, pos) <= 1f,
                        string.Format("Keeper, key with {0}: the mark stays on him ({1} m) and the key takes this session's id ({2} = {3})",
                            what, act != null ? Utils.DistanceXZ(act.Pos, pos).ToString("0.0") : "-", act?.Zdo, keeper.m_uid));
                    Stamp(bad);
                    WandererDirector.Active again = WandererDirector.Read();
                    // Audit gets a freshly read active state; the Keeper's record must still exist
                    // afterward.
                    WandererDirector.Audit(ref again);
                    Ac(Live(keeper), "Keeper, key with " + what + ": the audit keeps him (not «a second wanderer»)");
                    Stamp(bad);
                    Ac(WandererDirector.RecordOf(WandererDirector.Read()) == keeper, "Keeper, key with " + what + ": his record is found by its id - the tick does not move him on");
                }
                if (sigrid != null && Live(sigrid))
                {
                    Vector3 pos = sigrid.GetPosition();
                    StampVisit(bad);
                    SigridDirector.Follow();
                    SigridDirector.Visit visit = SigridDirector.Read();
                    Ac(visit != null && visit.Zdo == sigrid.m_uid && Utils.DistanceXZ(visit.Pos, pos) <= 1f, "Sigrid, key with " + what + ": the mark stays on her (" + (visit != null ? Utils.DistanceXZ(visit.Pos, pos).ToString("0.0") : "-") + " m) and the key takes this session's id");
                    StampVisit(bad);
                    // SweepNow and then Step each start from the bad key and must leave Sigrid's
                    // record and her visit in place.
                    SigridDirector.SweepNow();
                    Ac(Live(sigrid), "Sigrid, key with " + what + ": the sweep keeps her stall");
                    StampVisit(bad);
                    SigridDirector.Step();
                    Ac(Live(sigrid) && SigridDirector.Read() != null, "Sigrid, key with " + what + ": her visit goes on (not ended as «record gone»)");
                }
                if (rock != null)
                {
                    Ac(Live(rock), "key with " + what + ": the boulder is untouched");
                }
            }

            foreach (ZDO made in new[] { keeper, sigrid, rock })
            {
                // Only records still valid are destroyed, so a record already gone is skipped.
                if (made != null && made.IsValid()) { EncounterWorld.Destroy(made); }
            }
            foreach (LootCatalog.EntryDef def in injected) { LootCatalog.Uniques.Remove(def); }
            foreach (KeyValuePair<string, string> kv in kept) { KeyBack(kv.Key, kv.Value); }
            yield return W(1.5f);
            Clear(p);
            WandererDirector.Paused = false;
            SigridDirector.Paused = false;
            Line("worldreload1209: " + (acBad == 0 ? "PASS" : "FAIL " + acBad) + "; errors: " + ErrStop());
        }

        // The weapons to hold for a gem, from what its text names; null where it names none.
        // A shield's gem takes a sword too unless it says the hand stays empty.
        static string[] GearFor(GemDef d)
        {
            // A null Weapons text counts as empty and gives null; matching is on lower-cased
            // substrings.
            string w = (d.Weapons ?? "").ToLowerInvariant();
            // Order matters: longer names come before the shorter ones inside them, so "crossbow"
            // never reaches "bow" and "pickaxe" or "two-handed axe" never reach "axe".
            if (w.Contains("two-handed axe") || w.Contains("paired")) { return new[] { "Battleaxe" }; }
            if (w.Contains("pickaxe")) { return new[] { "PickaxeIron" }; }
            if (w.Contains("crossbow")) { return new[] { "CrossbowArbalest" }; }
            if (w.Contains("bomb")) { return new[] { AuditBomb }; }
            if (w.Contains("sceptre") || w.Contains("scepter")) { return new[] { "PT_SceptrePious" }; }
            if (w.Contains("torch")) { return new[] { "Torch" }; }
            // "knive" also matches "knives".
            if (w.Contains("knive") || w.Contains("knife")) { return new[] { "KnifeCopper" }; }
            if (w.Contains("shield"))
            {
                // alone only where the gem says the hand stays empty
                if (!w.Contains("no other weapon") && !w.Contains("empty hand")) { return new[] { "ShieldBronzeBuckler", "SwordIron" }; }
                return new[] { "ShieldBronzeBuckler" };
            }
            // Reached only when none of the more specific names above matched, so a shield gem
            // never falls through to the axe or sword weapons.
            if (w.Contains("axe")) { return new[] { "AxeBronze" }; }
            if (w.Contains("sword")) { return new[] { "SwordIron" }; }
            if (w.Contains("club")) { return new[] { "MaceIron" }; }
            if (w.Contains("polearm")) { return new[] { "AtgeirIron" }; }
            if (w.Contains("spear")) { return new[] { "SpearBronze" }; }
            if (w.Contains("fist")) { return new[] { "FistFenrirClaw" }; }
            if (w.Contains("bow")) { return new[] { "BowFineWood" }; }
            if (w.Contains("melee")) { return new[] { "SwordIron" }; }   // a sword stands in
            if (w.Contains("stave") || w.Contains("staff")) { return new[] { "StaffFireball" }; }
            return null;   // not a weapon gem at all
        }

        // The longest attack range over the given weapons (the secondary attack where asked and
        // it has one), capped at 2.6 m; 2.6 where none has a range.
        static float MeleeRange(string[] gear, bool alt)
        {
            float r = 0f;
            foreach (string n in gear)
            {
                ItemDrop.ItemData.SharedData s = PrefabItem(n)?.m_shared;
                // The secondary attack is used only when asked for and its range is above zero;
                // otherwise the primary attack is read, and unknown prefabs add nothing.
                Attack a = s == null ? null : (alt && s.m_secondaryAttack != null && s.m_secondaryAttack.m_attackRange > 0 ? s.m_secondaryAttack : s.m_attack);
                if (a != null && a.m_attackRange > r) { r = a.m_attackRange; }
            }
            // For example, ranges of 3.1 m give 2.6, 2.2 m gives 2.2, and no range at all gives
            // 2.6.
            return r > 0f ? Mathf.Min(2.6f, r) : 2.6f;
        }

        // The first prefab a spell gem may cast from: the tools it names, then the typed staves.
        static string CasterFor(GemDef d)
        {
            List<string> names = new List<string>();
            // Tools named by the gem come first in their own order; any without a toolPrefab entry
            // is skipped.
            foreach (Subject t in d.CastWith)
            {
                string n;
                if (toolPrefab.TryGetValue(t, out n)) { names.Add(n); }
            }
            names.AddRange(typedStaves);
            foreach (string n in names)
            {
                ItemDrop.ItemData item = PrefabItem(n);
                // The first name whose item exists and which MayCast accepts wins; null when none
                // is accepted.
                if (item != null && PassiveTree.Gems.SpellGems.MayCast(d, item)) { return n; }
            }
            return null;
        }

        // Is anything solid other than a character or the terrain within 3 m of here?
        static bool Blocked(Vector3 at)
        {
            // Trigger colliders are ignored and only layers in auditSolid are tested.
            foreach (Collider c in Physics.OverlapSphere(at, 3f, auditSolid, QueryTriggerInteraction.Ignore))
            {
                if (c == null) { continue; }
                // the ground itself is not a wall, nor is a body
                if (c.GetComponentInParent<Character>() == null && c.GetComponentInParent<Heightmap>() == null) { return true; }
            }
            return false;
        }

        // The camera's ground for a spell audit: a flat, dry, open Meadows patch 30 to 200 m off
        // the player, facing away from the start. Where there is none, the player stays put.
        static IEnumerator AuditSpot(Player p)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) { yield break; }
            Vector3 start = p.transform.position;
            Vector3 heading = p.transform.forward; heading.y = 0f;
            // A heading that is nearly vertical has no usable flat part, so world forward is used
            // instead.
            heading = heading.sqrMagnitude > 0.01f ? heading.normalized : Vector3.forward;
            float water = zs.m_waterLevel;
            // Each radius is tried in all twelve directions before the next radius, so the nearest
            // fitting patch is chosen.
            float[] radii = { 30f, 50f, 70f, 90f, 110f, 130f, 160f, 200f };
            foreach (float dist in radii)
            {
                for (int k = 0; k < 12; k++)
                {
                    // Directions step by 30 degrees starting from the heading, so k = 0 looks
                    // straight ahead and the player then faces dir, away from the start.
                    Vector3 dir = Quaternion.AngleAxis(30f * k, Vector3.up) * heading;
                    Vector3 ahead = Vector3.Cross(Vector3.up, dir);
                    Vector3 cand = start + dir * dist;
                    // flat ground: the heights along and across the spot, all above water and in the Meadows
                    float lo = float.MaxValue, hi = float.MinValue;
                    bool flat = true;
                    // Samples a grid of 25 points from 4 m behind to 12 m ahead along dir and from
                    // 6 m to one side to 6 m to the other along ahead; the break leaves only the
                    // inner loop, and the outer condition on flat then stops the rest.
                    for (int df = -1; df <= 3 && flat; df++)
                    for (int across = -2; across <= 2; across++)
                    {
                        Vector3 at = cand + dir * (df * 4f) + ahead * (across * 3f);
                        float h;
                        // Where the loaded ground gives no height, the world generator's height is
                        // used; with no generator the spot fails.
                        if (!zs.GetGroundHeight(at, out h)) { WorldGenerator g = WorldGenerator.instance; if (g == null) { flat = false; break; } h = g.GetHeight(at.x, at.z); }
                        // Every point must sit at least 1 m above water level and, when a
                        // generator exists, in the Meadows.
                        if (h < water + 1f || (WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(at) != Heightmap.Biome.Meadows)) { flat = false; break; }
                        lo = Mathf.Min(lo, h); hi = Mathf.Max(hi, h);
                    }
                    // A patch whose highest and lowest samples differ by more than 1.6 m is
                    // rejected.
                    if (!flat || hi - lo > 1.6f) { continue; }
                    // Three points 1.5 m up, at the spot and 4 m and 8 m further along dir, must
                    // be clear of solid objects.
                    if (Blocked(cand + Vector3.up * 1.5f) || Blocked(cand + dir * 4f + Vector3.up * 1.5f) || Blocked(cand + dir * 8f + Vector3.up * 1.5f)) { continue; }
                    Vector3 ground = cand; ground.y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(ground.x, ground.z) : ground.y;
                    Move(p, ground + Vector3.up * 1.5f);
                    p.transform.rotation = Quaternion.LookRotation(dir);
                    p.SetLookDir(dir);
                    // After three seconds the real ground has had time to load; a body more than
                    // 0.6 m off it is dropped to 0.1 m above it.
                    yield return W(3f);
                    float gy;
                    if (zs.GetGroundHeight(p.transform.position, out gy) && Mathf.Abs(p.transform.position.y - gy) > 0.6f)
                    { Move(p, new Vector3(p.transform.position.x, gy + 0.1f, p.transform.position.z)); }
                    Line(string.Format("  audit ground: {0:0} m off, flat within {1:0.0} m", dist, hi - lo));
                    yield break;
                }
            }
            // Reached only when no radius and direction passed, leaving the player where the step
            // started.
            Line("  ! audit ground: no flat patch within 200 m, filmed where the open ground is");
        }

        // Ammunition for a ranged gem's probe, and the stack size a bomb is thrown from.
        static void Ammo(Player p, string weapon)
        {
            // Only the bow and the crossbow get ammunition; any other weapon gets none.
            string ammo = weapon == "BowFineWood" ? "ArrowWood" : weapon == "CrossbowArbalest" ? "BoltBone" : null;
            if (ammo != null)
            {
                ItemDrop.ItemData a = Give(p, ammo);
                // The ammunition stack is set to 100 and equipped so the probe does not run dry.
                if (a != null) { a.m_stack = 100; p.EquipItem(a); }
            }
            if (weapon == AuditBomb)   // a bomb stack of at least 20
            {
                foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
                {
                    // Raises every matching bomb stack to at least 20, e.g. 5 becomes 20 and 30
                    // stays 30.
                    if (i.m_dropPrefab != null && i.m_dropPrefab.name == weapon) { i.m_stack = Mathf.Max(i.m_stack, 20); }
                }
            }
        }
    }
}
