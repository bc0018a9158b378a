/*
 * Runs three checks in order as one coroutine step, each reporting through Ac so acBad counts
 * failures while Line prints extra info. First, a scripted club hit on one greydwarf must fire an
 * ice-shards volley that carries damage and hurts two neighbours. Second, cooking-station portion
 * counting must hold while the station's ZDO belongs to another owner and again after ownership is
 * reclaimed. Third, QuickMark's trailer must round-trip on the minimap's shared data without
 * changing what Pins.TailOf reads. The gem board is saved from GemPlayer.Raw before the shard test
 * and restored after it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

// Inbox 1117c: Ice Shards carry the damage of the hit that sparked them, a cooking station
// owned by another machine counts the portions on their way, and QuickMark marks ride behind
// the shared map data without touching the Halls tail.
public static partial class SelfTest
{
    // ---- t2268: Ice Shards from a hit hurt the creatures around it ----
    static IEnumerator Inbox1117cStep(Player p)
    {
        // ErrStart and the acBad reset come first because the closing summary reads both, and a
        // count left over from an earlier step would show up as failures here.
        ErrStart();
        acBad = 0;
        Clear(p);
        p.SetGodMode(true);

        yield return ToArena(p);
        var fwd = p.transform.forward;
        fwd.y = 0f;
        fwd.Normalize();
        // The raw board string is kept so it can be parsed back after the test, and a null here
        // leads to a fresh board on restore.
        string saved = PassiveTree.Gems.GemPlayer.Raw;
        Rows(new Mod(Stat.CapacityFlat, 100f) { Form = Form.Flat, Overs = new[] { Subject.SkillBoard } });
        yield return W(ArenaBumpsMax);

        // Find a spot clear of props, then check the ground along the shot's line.
        var up = Vector3.Cross(Vector3.up, fwd);
        // Only these layers count as blocking for the sight checks below.
        var solids = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "Default_small");
        var spot = p.transform.position + fwd * 3f;
        bool found = false;
        // Tries forward, back, then the two sides, each at 3, 10, 18 and 26 m, and keeps the first
        // candidate that passes all three checks, so a clear spot straight ahead beats a farther
        // or sideways one.
        foreach (var dir in new[] { fwd, -fwd, up, -up })
        {
            foreach (var dep in new[] { 3f, 10f, 18f, 26f })
            {
                var cand = p.transform.position + dir * dep;
                // near and far are where the two flanking greydwarfs will stand: 3 m past the
                // candidate along dir and 2.5 m to either side, so dir = +z gives offsets (-2.5,
                // 0, 3) and (2.5, 0, 3).
                var near = cand + dir * 3f - Vector3.Cross(Vector3.up, dir) * 2.5f;
                var far = cand + dir * 3f + Vector3.Cross(Vector3.up, dir) * 2.5f;

                // Sight lines start ArenaBumpsMax above the ground at the candidate, so small
                // bumps between the creatures are not counted as blocking.
                var mid = Ground(cand) + Vector3.up * ArenaBumpsMax;
                if (!ClearSight(mid, Ground(near), solids)) continue;
                if (!ClearSight(mid, Ground(far), solids)) continue;
                // The third check follows the shot's line from the flanking row out to GbClear
                // along dir.
                if (!ClearSight(Ground(cand + dir * 3f), Ground(cand + dir * GbClear), solids)) continue;
                spot = cand;
                // fwd and up are rebound so the spawns and the hit use the chosen direction; if
                // nothing passes, spot stays 3 m ahead with fwd unchanged, and the test runs
                // anyway with found logged false.
                fwd = dir;
                up = Vector3.Cross(Vector3.up, dir);
                found = true;
                break;
            }
            if (found) break;
        }
        Line($"  info t2268 a spot clear of props: {(found ? "found" : "NOT found")}, {Vector3.Distance(spot, p.transform.position):0} m from the character");

        // Every creature already in the area is removed first.
        foreach (var c in RarityMods2.Around(spot, 16f).ToArray())
            if (c is not Player) Gone4(c);
        // The short wait lets the removals settle before new creatures spawn in the same area.
        yield return W(0.2f);

        // grazed takes the scripted hit, while idle and last stand on the two flanking spots
        // checked above and lose health only if shards reach them.
        var grazed = RcSpawn("Greydwarf", spot, fwd);
        var idle = RcSpawn("Greydwarf", spot + fwd * 3f - up * 2.5f, fwd);
        var last = RcSpawn("Greydwarf", spot + fwd * 3f + up * 2.5f, fwd);
        yield return W(0.6f);

        if (grazed && idle && last)
        {
            var A = GbAt(0, 0);
            var B = GbAt(1, 0);
            // Invalidate follows the test board so GemPlayer rebuilds its scheme before the Ice
            // Shards node's state is read.
            PassiveTree.Gems.GemPlayer.TestSet(GbBoard((A.Id, "activate-hit"), (B.Id, "ice-shards")));
            PassiveTree.Gems.GemPlayer.Invalidate();
            yield return W(0.2f);

            // The node's State and Why reasons are only printed; the asserts below do not depend
            // on them.
            var sp = PassiveTree.Gems.GemPlayer.Scheme.Nodes.TryGetValue(B.Id, out var bn) ? bn : null;
            Line("  info t2268 Ice Shards node: " + (sp == null ? AgNone : sp.State + (sp.Why.Count > 0 ? " (" + string.Join("; ", sp.Why) + ")" : "")));

            // Health and the Shots and Impacts counters are captured first, so the checks compare
            // changes rather than absolute values.
            float h0 = idle.GetHealth(), h1 = last.GetHealth();
            int shots0 = PassiveTree.Gems.GemRuntime.Shots, imp0 = PassiveTree.Gems.GemHits.Impacts;
            // ForceProc is set just around the single Damage call and cleared right after it, so
            // only this hit is affected.
            PassiveTree.Gems.GemRuntime.ForceProc = true;
            var hd = new HitData { m_skill = Skills.SkillType.Clubs, m_point = grazed.GetCenterPoint(), m_dir = fwd, m_damage = new HitData.DamageTypes { m_blunt = 10f } };
            hd.SetAttacker(p);
            grazed.Damage(hd);
            PassiveTree.Gems.GemRuntime.ForceProc = false;
            // The wait gives the shards time to fly and land before health and counters are read.
            yield return W(1.6f);

            Line($"  info t2268 volley: {PassiveTree.Gems.GemRuntime.LastShards}; last shot: {PassiveTree.Gems.GemRuntime.LastShotFlight}; impacts {PassiveTree.Gems.GemHits.Impacts - imp0}, last: {PassiveTree.Gems.GemHits.LastImpact}");
            // Passes only if at least one new shot fired and the last shot carried more than zero
            // damage; built and carried are both printed so any gap between them is visible.
            Ac(PassiveTree.Gems.GemRuntime.Shots > shots0 && PassiveTree.Gems.GemRuntime.LastShotCarried > 0f,
                $"t2268 the shards carry their damage after Setup: shots {PassiveTree.Gems.GemRuntime.Shots - shots0}, built {PassiveTree.Gems.GemRuntime.LastShotDamage:0.#}, carried {PassiveTree.Gems.GemRuntime.LastShotCarried:0.#}");
            // Damage to either flanking greydwarf is enough to pass.
            Ac(idle.GetHealth() < h0 || last.GetHealth() < h1,
                $"t2268 hit -> Ice Shards hurt the others: {h0:0.0} -> {idle.GetHealth():0.0}, {h1:0.0} -> {last.GetHealth():0.0} ({PassiveTree.Gems.GemRuntime.Last})");
        }
        else Ac(false, "t2268 no greydwarfs");

        GbKill(new[] { grazed, idle, last });
        // Restores the saved board, or a fresh one when none was saved, then invalidates again so
        // the scheme matches it.
        PassiveTree.Gems.GemPlayer.TestSet(saved != null ? PassiveTree.Gems.BoardState.Parse(saved) : PassiveTree.Gems.BoardState.Fresh());
        PassiveTree.Gems.GemPlayer.Invalidate();
        Clear(p);
        yield return W(ArenaBumpsMax);

        // ---- t2306: the cook's stamp and a station another machine owns ----
        var meat = ObjectDB.instance.GetItemPrefab("CookedLoxMeat")?.GetComponent<ItemDrop>()?.m_itemData;
        if (meat == null)
        {
            Ac(false, "t2306 no cooked lox meat");
        }
        else
        {
            // The three clones differ only in pt.food: 0.66 and 0.6600001 must count as one stack,
            // and 0.66 and 0.5 must not.
            var stamped = meat.Clone();
            var barred = meat.Clone();
            var other = meat.Clone();
            stamped.m_customData["pt.food"] = "0.66";
            barred.m_customData["pt.food"] = "0.6600001";
            other.m_customData["pt.food"] = "0.5";
            Ac(StackRules.SameData(stamped, barred) && !StackRules.SameData(stamped, other),
                $"t2306 the cook's stamp 0.66 and 0.6600001 are one stack ({StackRules.SameData(stamped, barred)}), 0.66 and 0.5 are not ({!StackRules.SameData(stamped, other)})");
        }

        var ovenPrefab = ZNetScene.instance.GetPrefab("piece_oven");
        if (ovenPrefab == null)
        {
            Ac(false, "t2306 no stone oven prefab");
        }
        else
        {
            var oven = Object.Instantiate(ovenPrefab, p.transform.position + p.transform.right * 2.5f, Quaternion.identity);
            yield return W(0.4f);

            var station = oven.GetComponentInChildren<CookingStation>();
            var zdo = station != null && station.m_nview != null && station.m_nview.IsValid() ? station.m_nview.GetZDO() : null;
            if (zdo == null)
            {
                Ac(false, "t2306 the oven has no ZDO");
            }
            else
            {
                int slots = station.m_slots.Length;
                // Handing the ZDO to owner 999 leaves the local view as a non-owner, which foreign
                // records for the assert.
                zdo.SetOwner(999L);
                bool foreign = !station.m_nview.IsOwner();
                // One Sending call per slot leaves every slot pending, so Pending should equal
                // slots and GetFreeSlot should return -1 even though no slot holds an item yet.
                for (int i = 0; i < slots; i++)
                    CraftCook.Sending(station);
                int pending = CraftCook.Pending(station);
                int free = station.GetFreeSlot();
                // With an item written into slot0, one pending portion counts as arrived: with 3
                // slots, pending should fall to 2 while free stays -1.
                zdo.Set("slot0", "LoxPie");
                int pendingSeen = CraftCook.Pending(station);
                int freeSeen = station.GetFreeSlot();
                // After ownership is reclaimed the assert expects slot 1, the first one after the
                // filled slot0, so pending entries no longer hold slots.
                station.m_nview.ClaimOwnership();
                int freeOwned = station.GetFreeSlot();
                Ac(foreign && pending == slots && free == -1 && pendingSeen == slots - 1 && freeSeen == -1 && freeOwned == 1,
                    $"t2306 {slots} portions on their way to a station another machine owns: pending {pending}, free slot {free} (want -1); one seen in a slot: pending {pendingSeen}, free {freeSeen} (want -1); owned again: free slot {freeOwned} (want 1)");
                // slot0 is emptied before the oven is destroyed.
                zdo.Set("slot0", "");
            }
            ZNetScene.instance.Destroy(oven);
        }
        yield return W(0.2f);

        // ---- t2341: QuickMark marks behind the shared map data ----
        var map = Minimap.instance;
        if (map == null)
        {
            Ac(false, "t2341 no minimap");
        }
        else
        {
            // The mark sits 30 m along fwd, which may be the direction picked by the spot search.
            var at = p.transform.position + fwd * 30f;
            var marks = new List<(Vector2, string, string, int)> { (new Vector2(at.x, at.z), "ore-copper", "Copper deposit", 3) };
            byte[] plain = map.GetSharedMapData(null);
            byte[] sent = QuickMark.WithTrailer(plain, marks);
            var readBack = QuickMark.TrailerOf(sent);
            // Position must come back within 0.1 m, a squared distance under 0.01, rather than as
            // exact floats.
            bool marksOk = readBack.Count == 1 && readBack[0].Item2 == "ore-copper" && readBack[0].Item4 == 3 && (readBack[0].Item1 - marks[0].Item1).sqrMagnitude < 0.01f;
            // Pins.TailOf must find as many entries in the extended bytes as in the plain ones.
            bool tailOk = PassiveTree.Encounters.Pins.TailOf(sent).Count == PassiveTree.Encounters.Pins.TailOf(plain).Count;
            Ac(marksOk & tailOk, $"t2341 the trailer reads back ({marksOk}: {readBack.Count} mark(s)), the Halls tail is untouched ({tailOk})");

            // Import must report one new mark, and a pin added afterwards is then expected to
            // carry the ore-copper icon through IconAt.
            int added = QuickMark.Import(sent);
            var pin = map.AddPin(at, Minimap.PinType.Icon3, "Copper deposit ×3", true, false, 0L, default(Splatform.PlatformUserID));
            string icon = QuickMark.IconAt(pin);
            Ac(added == 1 && icon == "ore-copper", $"t2341 a received mark is noted and its pin wears the icon: added {added}, icon {icon ?? AgNone}");
            map.RemovePin(pin);
        }
        p.SetGodMode(false);
        Rows();
        Line("  inbox1117c: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
    }
}
