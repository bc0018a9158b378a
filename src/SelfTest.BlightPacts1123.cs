/*
 * Runs as a coroutine a self-test of blight pacts around the player. It spawns a Blight Mist,
 * waits for its altar records, walks the player to the first altar and seals that altar's first
 * offer through the window. It then writes every legacy pact onto the mist's record and checks the
 * summed loot and creature factors against a kill, a chest, a mist creature and a copied
 * Greydwarf. Next it moves the player outside to see the price lifted, shrinks the mist, closes
 * it, and checks altar records and map pins after each step. Local helpers Mist and Pinned re-read
 * live state by uid, since records change under the test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// acBad is reset before any check because the final line reads it as the failure count.
        /// ErrStart is paired with ErrStop on every exit, including the two early yield breaks.
        /// </summary>
        private static IEnumerator BlightPacts1123Step(Player p) { ErrStart(); acBad = 0; Clear(p); Rows();
            yield return ToArena(p);
            // Zones within 2000 m are cleared first so that a leftover mist from an earlier step
            // cannot be matched below as this step's mist.
            CorruptZones.Clear(p.transform.position, 2000f); yield return W(2f);
            GameObject mist = CorruptZones.Spawn(p.transform.position, 0f, true, out string err);
            // The spawn is retried with the flag off when the first call gives null; err then
            // holds the message of the last attempt, which the check below shows.
            if (mist == null) mist = CorruptZones.Spawn(p.transform.position, 0f, false, out err);
            yield return W(4f);
            CorruptZone zone = null;
            // The live zone is matched by its shape centre lying within 2 m of the spawned object,
            // since sqrMagnitude < 4 means a distance under 2. Zones with an empty Uid are
            // skipped, and the loop keeps the last match.
            foreach (var c in CorruptZones.Live) if (c != null && c.Uid != "" && mist != null && (c.Shape.Center - mist.transform.position).sqrMagnitude < 4f) zone = c;
            Ac(zone != null, "a Blight Mist stands (" + err + ")");
            if (zone == null) { Line("  blightpacts1123: no mist; errors: " + ErrStop()); yield break; }
            string uid = zone.Uid;

            // the live mist of this uid and whether the map holds a pin at a spot
            CorruptZone Mist() => CorruptZones.Live.FirstOrDefault(c => c != null && c.Uid == uid) ?? zone;
            // Mist() falls back to the zone captured above when no live entry carries the uid, so
            // later reads of Pacts never hit null. Pinned counts a pin as the same spot within 1
            // m.
            bool Pinned(Vector3 at) => CorruptMap.ShrinePinsOf(uid).Any(c => (c - at).sqrMagnitude < 1f);

            // the mist raises its altars
            List<ZDO> shrines = null;
            // asked is how many altars the shape should get. The loop polls once a second up to 15
            // times and runs at least once, so shrines is never null afterwards. It stops early
            // once that many records exist.
            int asked = BlightShrines.Count(zone.Shape);
            for (float waited = 0f; waited < 15f; waited++) { shrines = ShrineRecords(uid); if (shrines.Count >= asked) break; yield return W(1f); }
            // Any count from one up to asked passes, so a mist that places fewer altars than asked
            // still passes.
            Ac(shrines.Count >= 1 && shrines.Count <= asked, $"{shrines.Count}/{asked} Altars of the Pact placed in the mist (area {zone.Shape.Area:0} m2)");
            // Each offer must be exactly two ids, both found by BlightPacts.Get, and different
            // from each other.
            Ac(shrines.All(s => BlightShrines.Offer(s).Length == 2 && BlightShrines.Offer(s).All(id => BlightPacts.Get(id) != null) && BlightShrines.Offer(s).Distinct().Count() == 2), "every altar offers two different pacts of the table: " + string.Join(" | ", shrines.Select(s => s.GetString(BlightShrines.OfferKey, ""))));
            Ac(shrines.All(s => zone.Base.Contains(BlightShrines.Position(s), 1.5f)), "every altar stands inside the mist");
            // Everything after this indexes shrines[0], so with no altar the step removes the
            // mist, reports and stops.
            if (shrines.Count == 0) { CorruptZones.Clear(p.transform.position, 2000f); Line("  blightpacts1123: no altars; errors: " + ErrStop()); yield break; }

            // wait until every altar is ready
            for (float waited = 0f; waited < 20f && !shrines.All(s => ZoneSystem.instance.IsZoneLoaded(BlightShrines.Position(s))); waited += 0.5f) yield return W(0.5f);
            // Checked after waiting up to 20 s in half-second steps for every altar's zone to
            // load. The pin count must equal the record count exactly.
            Ac(shrines.All(s => CorruptMap.ShrinePos(BlightShrines.Position(s)) != null) && CorruptMap.ShrinePinsOf(uid).Count == shrines.Count, $"every altar is marked on the map: {CorruptMap.ShrinePinsOf(uid).Count}/{shrines.Count}");
            // keep holds the first altar's position so that its pin can be looked for after
            // sealing.
            Vector3 keep = shrines[0].GetPosition();
            // outward is the horizontal direction from the mist centre to the altar; an altar
            // within 1 m of the centre falls back to forward instead of normalizing a near-zero
            // vector. Example: an offset of (3, 5, 4) becomes (3, 0, 4), then (0.6, 0, 0.8).
            Vector3 at = shrines[0].GetPosition(), outward = at - zone.Shape.Center; outward.y = 0; outward = outward.sqrMagnitude > 1f ? outward.normalized : Vector3.forward;
            // The spot lies 6 m from the altar toward the centre, so the player faces the altar
            // when looking outward.
            Vector3 spot = at - outward * 6f;
            p.TeleportTo(spot + Vector3.up * 2f, Quaternion.LookRotation(outward), true);
            // Waits up to 30 s for the teleport to end and the spot's zone to load, then a further
            // fixed 3 s for the altar object to appear.
            for (float waited = 0f; waited < 30f && (p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot)); waited += 0.25f) yield return W(0.25f);
            yield return W(3f);
            BlightShrines.Shrine altar = null;
            // The altar component is found by matching its ZDO uid to the first record; if several
            // match, the last one found is kept.
            foreach (var a in UnityEngine.Object.FindObjectsByType<BlightShrines.Shrine>(FindObjectsSortMode.None))
                if (a.Zdo != null && a.Zdo.m_uid == shrines[0].m_uid) altar = a;
            Ac(altar != null, "the altar is loaded as an object next to the player");
            if (altar != null)
            {
                // put it in front of the player so a screenshot can tell
                FaceTo(p, altar.transform.position + Vector3.up, 0.15f); yield return W(1.5f);
                yield return Shot("altar", 0.25f);
                // The hover must contain the localized use text, with the English line as its
                // fallback.
                Ac(altar.GetHoverText().Contains(L.Id("blight.shrine.use", "Seal a Pact with the Blight")), "its hover offers the pact: " + altar.GetHoverText().Replace("\n", " / "));

                // using it opens the window with the map's two pacts on it
                Ac(altar.Interact(p, false, false) && BlightPactWindow.IsOpen && BlightPactWindow.Instance.Cards == 2, "using it opens the window with two pacts");
                // a creature of the mist beside the open window leaves the player alone
                GameObject foeKin = BlightMist.MistKin(RunicBiomeKin.Slot.Common, 1f);
                // A common mist creature is spawned 5 m ahead of the player while the window is
                // still open, bound to this mist's uid.
                GameObject foeBuilt = foeKin != null ? BlightMist.Spawn(foeKin, Ground(p.transform.position + Fw(p) * 5f), Quaternion.identity, uid, false, 1) : null;
                var foe = foeBuilt != null ? foeBuilt.GetComponent<Character>() : null;
                // FoeState only formats the creature's enemy flag and current target for the check
                // messages.
                string FoeState() => foe == null ? "no creature" : $"enemy {BaseAI.IsEnemy(foe, p)}, target '{(foe.GetBaseAI() as MonsterAI)?.GetTargetCreature()?.m_name ?? "none"}'";
                yield return W(1f);
                Ac(foe != null && !BaseAI.IsEnemy(foe, p) && foe.GetBaseAI() is MonsterAI foeAi && foeAi.GetTargetCreature() != p, $"a creature beside the open window takes the player for no enemy and holds no target on him: {FoeState()}");
                yield return Shot("window", 0.6f);

                // choose the first pact on it
                string firstId = altar.Offers[0];
                // firstId is read from Offers[0] before choosing, so the mist's Pacts can be
                // compared with what was picked.
                BlightPactWindow.Instance.Choose(0);
                // Polls up to 8 s until the mist carries any pact, then checks that it is exactly
                // the picked id.
                for (float waited = 0f; waited < 8f && Mist().Pacts == ""; waited += 0.5f) yield return W(0.5f);
                Ac(Mist().Pacts == firstId, "the mist carries the sealed pact: '" + Mist().Pacts + "' (picked " + firstId + ")");
                // Once sealed, Taken holds the picked id and the hover no longer shows the use
                // key.
                Ac(altar.Taken == firstId && !altar.GetHoverText().Contains("$KEY_Use"), "the altar is sealed: " + altar.GetHoverText().Replace("\n", " / "));
                Ac(!BlightPactWindow.IsOpen, "the window closed");
                yield return W(0.5f);
                // with the window closed the creature is an enemy again
                Ac(foe != null && BaseAI.IsEnemy(foe, p), $"the window closed: the creature is an enemy again: {FoeState()}"); if (foe != null) ZNetScene.instance.Destroy(foe.gameObject);
                // A second use of the same sealed altar must leave the window closed.
                altar.Interact(p, false, false);
                Ac(!BlightPactWindow.IsOpen, "a sealed altar opens no window");

                // the sealed altar leaves the map, the others stay
                for (float waited = 0f; waited < 20f && Pinned(keep); waited += 0.5f) yield return W(0.5f);
                // The sealed altar's pin must be gone while the other altars keep theirs, so the
                // pin count is one less than the altar count.
                Ac(!Pinned(keep) && CorruptMap.ShrinePinsOf(uid).Count == shrines.Count - 1, $"the sealed altar left the map, the others stay: {CorruptMap.ShrinePinsOf(uid).Count}/{shrines.Count - 1}");

                yield return W(ArenaFlat);
                // The pact status is looked up by the stable hash of its name, and its tooltip
                // must name the sealed pact.
                StatusEffect pact = p.GetSEMan().GetStatusEffect("PassiveTree_BlightPacts".GetStableHashCode());
                Ac(pact != null && pact.m_tooltip.Contains(BlightPacts.Name(BlightPacts.Get(firstId))), "the status names the pact: " + (pact != null ? pact.m_tooltip.Replace("\n", " / ") : AgNone));
                yield return Shot("status", 0.25f);
            }

            // every pact at once on the mist's record
            ZDO record = BlightMist.ZoneRecord(uid);
            // allIds joins every legacy id with commas in table order. The wait and the check
            // compare Pacts as an exact string, so the order matters.
            string allIds = string.Join(",", BlightPacts.Legacy.Select(x => x.Id));
            // The record is written directly and the map resent. Without a record, the wait runs
            // its full 6 s.
            if (record != null) { record.Set(BlightPacts.PactsKey, allIds); CorruptMap.Resend(); }
            for (float waited = 0f; waited < 6f && Mist().Pacts != allIds; waited += 0.5f) yield return W(0.5f);
            Ac(Mist().Pacts == allIds, "the mist reads every pact: " + Mist().Pacts);
            BlightPacts.Sum total = BlightPacts.Total(Mist());
            // Hoard adds to both quantity and rarity. Example: with every bonus at 0.1, qtyWant is
            // 0.4 and rarWant is 0.3.
            float qtyWant = Cfg("blight.pact.tithe.bonus") + Cfg("blight.pact.teeming.bonus") + Cfg("blight.pact.famine.bonus") + Cfg("blight.pact.hoard.bonus");
            float rarWant = Cfg("blight.pact.gilded.bonus") + Cfg("blight.pact.bitter.bonus") + Cfg("blight.pact.hoard.bonus");
            Ac(Mathf.Abs(total.Qty - qtyWant) < 0.001f && Mathf.Abs(total.Rarity - rarWant) < 0.001f, $"kill loot: +{total.Qty:0.##} quantity (want {qtyWant:0.##}), +{total.Rarity:0.##} rarity (want {rarWant:0.##})");
            // Danger factors multiply rather than add. Example: gilded 0.2 and hoard 0.5 give
            // health 1.2 × 1.5 = 1.8.
            float hpWant = (1f + Cfg("blight.pact.gilded.danger")) * (1f + Cfg("blight.pact.hoard.danger")), dmgWant = (1f + Cfg("blight.pact.tithe.danger")) * (1f + Cfg("blight.pact.hoard.danger"));
            Ac(Mathf.Abs(total.Hp - hpWant) < 0.001f && Mathf.Abs(total.Dmg - dmgWant) < 0.001f && total.Stars == Mathf.RoundToInt(Cfg("blight.pact.teeming.danger")), $"creatures: health x{total.Hp:0.###} (want {hpWant:0.###}), damage x{total.Dmg:0.###} (want {dmgWant:0.###}), +{total.Stars} star");
            var packCx = new LootDrops.Context { Pos = p.transform.position, Quantity = 1f, Rarity = 0f };
            // The context is read after the call: Quantity must grow from 1 by qtyWant and Rarity
            // from 0 by rarWant.
            LootDrops.TestScope(packCx);
            Ac(Mathf.Abs(packCx.Quantity - 1f - qtyWant) < 0.001f && Mathf.Abs(packCx.Rarity - rarWant) < 0.001f, $"a kill here: quantity x{packCx.Quantity:0.##}, rarity +{packCx.Rarity:0.##}");
            // a chest here counts the pacts on top of its own bonuses,
            // measured against the same chest off the mist
            var cfChest = EncounterLoot.Context(p, "pacttest-chest", p.transform.position, 10, 0f, 0f, "dungeon-chest");
            // The same chest is measured 5000 m overhead, outside the mist. Subtracting it removes
            // the chest's own bonuses and leaves only the pacts' share.
            var cfDry = EncounterLoot.Context(p, "pacttest-bare", p.transform.position + Vector3.up * 5000f, 10, 0f, 0f, "dungeon-chest");
            Ac(Mathf.Abs(cfChest.Quantity - cfDry.Quantity - qtyWant) < 0.001f && Mathf.Abs(cfChest.Rarity - cfDry.Rarity - rarWant) < 0.001f, $"a chest here: quantity +{cfChest.Quantity - cfDry.Quantity:0.##} (want {qtyWant:0.##}), rarity +{cfChest.Rarity - cfDry.Rarity:0.##} (want {rarWant:0.##})");

            // a creature the mist raises carries the pacts' prices and star
            GameObject kin = BlightMist.MistKin(RunicBiomeKin.Slot.Common, 1f);
            GameObject built = kin != null ? BlightMist.Spawn(kin, Ground(p.transform.position + Fw(p) * GbClear), Quaternion.identity, uid, false, 1) : null;
            var mob = built != null ? built.GetComponent<Character>() : null;
            yield return W(1f);
            if (mob != null)
            {
                ZDO mz = mob.m_nview.GetZDO();
                // The stored ratios scaled by 1.3 and 1.1 are divided out of Factor, so only the
                // pacts' multiplier is compared with hpWant and dmgWant.
                float hpBase = 1.3f * mz.GetFloat(BlightMist.HpRatioKey, 1f);
                float dmgBase = 1.1f * mz.GetFloat(BlightMist.DmgRatioKey, 1f);
                Ac(Mathf.Abs(BlightMist.Factor(mob, true) / hpBase - hpWant) < 0.001f && Mathf.Abs(BlightMist.Factor(mob, false) / dmgBase - dmgWant) < 0.001f, $"the creature's mist factor carries the pacts: health {BlightMist.Factor(mob, true) / hpBase:0.###}, damage {BlightMist.Factor(mob, false) / dmgBase:0.###}");
                // At least, not exactly, the pact's stars, since a spawned creature may carry
                // stars of its own.
                Ac(CreatureStars.Of(mob) >= total.Stars, $"the new creature rose with the pact's star: {CreatureStars.Of(mob)} stars");
                ZNetScene.instance.Destroy(mob.gameObject);
            }
            else Ac(false, "a mist creature spawned");

            // a Looking-Glass's creature in the mist is not remade: it keeps its
            // true name and is bound to the mist, pays its prices and gets the
            // pact's star once
            GameObject greydwarfKin = ZNetScene.instance.GetPrefab("Greydwarf");
            // A plain Greydwarf is placed 14 m ahead rather than spawned through the mist.
            GameObject greydwarf = greydwarfKin != null ? UnityEngine.Object.Instantiate(greydwarfKin, Ground(p.transform.position + Fw(p) * 14f), Quaternion.identity) : null;
            var mirror = greydwarf != null ? greydwarf.GetComponent<Character>() : null;
            if (mirror != null)
            {
                // This mark is set before the creature is inside the mist's handling, which should
                // bind it without remaking it.
                mirror.m_nview.GetZDO().Set("pt.mirror.of", 1);
                int before = CreatureStars.Of(mirror);
                // Waits up to 6 s for the creature to be bound to a pact zone, then ArenaFlat
                // before reading its state.
                for (float waited = 0f; waited < 6f && BlightMist.PactZone(mirror.m_nview.GetZDO()) == ""; waited += 0.5f) yield return W(0.5f);
                yield return W(ArenaFlat);
                ZDO gz = mirror.m_nview.GetZDO();
                Ac(!gz.GetBool(BlightMist.MobKey, false) && Utils.GetPrefabName(mirror.gameObject) == "Greydwarf" && BlightMist.PactZone(gz) == uid, $"a Looking-Glass's creature in the mist stays itself and is bound to it: mist mark {gz.GetBool(BlightMist.MobKey, false)}, bound to '{BlightMist.PactZone(gz)}'");
                Ac(BlightPacts.OfCreature(mirror) != null && Mathf.Abs(BlightMist.Factor(mirror, true) - hpWant) < 0.001f && Mathf.Abs(BlightMist.Factor(mirror, false) - dmgWant) < 0.001f, $"it pays the prices: health x{BlightMist.Factor(mirror, true):0.###} (want {hpWant:0.###}), damage x{BlightMist.Factor(mirror, false):0.###} (want {dmgWant:0.###})");
                // raised is taken before a further 4.5 s wait, so the check sees that the star was
                // added exactly once and not again later.
                int raised = CreatureStars.Of(mirror);
                yield return W(4.5f);
                Ac(raised - before == total.Stars && CreatureStars.Of(mirror) == raised, $"the pact's star once: {before} -> {raised} -> {CreatureStars.Of(mirror)} (want +{total.Stars})");
                ZNetScene.instance.Destroy(mirror.gameObject);
            }
            else Ac(false, "a Greydwarf spawned");

            // inside the mist the price is on the player, held through the status
            Progress.Current?.RecomputeStats(); yield return W(0.6f);
            // Both stats are read while the player is still inside the mist, after a recompute.
            float danger0 = Progress.Current.Stats.Get(Stat.DamageTakenPct), regen0 = Progress.Current.Stats.Get(Stat.HealthRegenPct);
            yield return Shot("status-all", 0.25f);
            // far lies 1.6 times the centre-to-edge distance out. Example: centre (0,0,0) and edge
            // (50,0,0) give (80,0,0).
            Vector3 far = zone.Base.Center + (zone.Base.Edge(0f) - zone.Base.Center) * 1.6f;
            p.TeleportTo(Ground(far) + Vector3.up * 2f, Quaternion.identity, true);
            for (float waited = 0f; waited < 30f && p.IsTeleporting(); waited += 0.25f) yield return W(0.25f);
            yield return W(2.5f);
            float dangerNow = Progress.Current.Stats.Get(Stat.DamageTakenPct), regenNow = Progress.Current.Stats.Get(Stat.HealthRegenPct);
            // The inside value minus the outside value must reach the bitter amount for damage
            // taken. The outside value minus the inside value must reach the famine amount for
            // regeneration. Both allow 0.001 of slack.
            Ac(danger0 - dangerNow >= Cfg("blight.pact.bitter.danger") - 0.001f && regenNow - regen0 >= Cfg("blight.pact.famine.danger") - 0.001f,
                $"inside the price holds: damage taken {danger0:+0.##;-0.##} (outside {dangerNow:+0.##;-0.##}), life regeneration {regen0:+0.##;-0.##} (outside {regenNow:+0.##;-0.##})");
            Ac(CorruptZones.At(p.transform.position) == null && dangerNow < danger0 - Cfg("blight.pact.bitter.danger") + 0.001f, $"outside the mist the price is gone: damage taken {dangerNow:+0.##;-0.##}");
            Ac(p.GetSEMan().GetStatusEffect("PassiveTree_BlightPacts".GetStableHashCode()) == null, "outside the mist the status is gone");

            // the altars go with the mist: a shrunk mist keeps only those inside it
            if (record != null)
            {
                // A collapse of 0.95 is written to the record. The expected shape below is built
                // the same way, from the stored altar point, or the centre when none is stored.
                record.Set(BlightMist.CollapseKey, 0.95f);
                var small = zone.Base.Scaled(record.GetVec3(BlightMist.AltarKey, zone.Base.Center), BlightMist.ScaleOf(0.95f));
                // left counts the original altars inside the shrunk shape with 2.5 m of slack; the
                // records are then polled until exactly that many remain.
                int left = shrines.Count(s => small.Contains(BlightShrines.Position(s), 2.5f));
                CorruptMap.Resend();
                for (float waited = 0f; waited < 15f && ShrineRecords(uid).Count != left; waited += 0.5f) yield return W(0.5f);
                Ac(ShrineRecords(uid).Count == left && ShrineRecords(uid).All(s => small.Contains(BlightShrines.Position(s), 2.5f)), $"a shrunk mist keeps only the altars inside it: {ShrineRecords(uid).Count} left, {left} inside of {shrines.Count}");
                for (float waited = 0f; waited < 20f && CorruptMap.ShrinePinsOf(uid).Any(c => !small.Contains(c, 2.5f)); waited += 0.5f) yield return W(0.5f);
                Ac(!CorruptMap.ShrinePinsOf(uid).Any(c => !small.Contains(c, 2.5f)), $"no altar outside the shrunk mist on the map: {CorruptMap.ShrinePinsOf(uid).Count} marks");
            }

            // the mist closed, its altars are gone
            BlightMist.RequestClose(uid, false);
            // Three seconds after the close request, no altar record of this uid may remain.
            yield return W(3f);
            Ac(ShrineRecords(uid).Count == 0, $"the mist gone, its altars are gone: {ShrineRecords(uid).Count} left");

            // Zones are cleared and the rows rebuilt before the report. The report prints OK only
            // when acBad is still zero.
            CorruptZones.Clear(p.transform.position, 2000f); Clear(p); Rows();
            Line("  blightpacts1123: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
