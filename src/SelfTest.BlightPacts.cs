/*
 * A coroutine self-test for cursed-zone pacts, run in three stages against shared state kept in a
 * MistRun. First it checks that legacy pact ids resolve, that saved lists parse and total
 * correctly, and that 3000 seeded draws give well-formed offers covering every gift and price.
 * Then it spawns a Blight Mist with every gift, simulates tens of thousands of kills with loot
 * simulation on, and compares drop counts with configured rates, including a far-away kill that
 * must earn nothing. Last, it switches the same mist to every price and measures a live creature
 * before and after, then reads what its hit on the player carried. ErrStart must come first and
 * ErrStop closes it on both exits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Pact offers: two pacts with different gifts, each price within one tier of its gift, and over
        // 3000 draws every side appears.
        //
        // The second half spawns a Blight Mist at the player's feet and gives it every gift: the extra
        // drops come out at the configured rates, and a kill well clear of the mist earns nothing.
        // Then the mist carries every price: its creatures move faster, attack quicker, wear more armour
        // and resist lightning, and their hit on the player gains elemental damage and stagger.
        private static IEnumerator BlightPool1205Step(Player p)
        {
            // Each simulated batch uses this many kills, so counts land close to their expected
            // rates: a 5 percent rate should give about 1500.
            const int kills = 30000;
            // The MistRun carries the player, zone, uid, record, position, biome, level and id
            // sets between stages; its SetPacts, CountDrops and SpawnCreature read these fields,
            // so they must be filled before those calls.
            var sb = new MistRun { p = p };

            // Error capture opened here is closed by ErrStop on the early exit and at the end;
            // acBad is zeroed so the final tally counts only this step's checks.
            ErrStart();
            acBad = 0;

            Clear(sb.p);
            Rows();
            // Waits until the player is moved to the arena before any check runs.
            yield return ToArena(sb.p);

            // The set built from a saved list, and what it promises.
            foreach (var id in BlightPacts.Legacy)
            {
                // Every legacy id must give a pact with a non-empty name, gift text and cost text,
                // and the gift text must hold no brace.
                var pact = BlightPacts.Get(id.Id);
                Ac(pact != null && BlightPacts.Name(pact).Length > 0 && BlightPacts.Gift(pact).Length > 0 && BlightPacts.Cost(pact).Length > 0 && !BlightPacts.Gift(pact).Contains("{"),
                    $"old pact '{id.Id}' resolves: {BlightPacts.Name(pact)} / {BlightPacts.Gift(pact)} / {BlightPacts.Cost(pact)}");
            }

            // Five ids go in and "nonsense" is expected to be dropped, so four pacts must come
            // back.
            var three = BlightPacts.Of("tithe,rune+speed,hoard,nonsense,famine");
            Ac(three.Count == 4, $"a saved list of old and new ids reads {three.Count} pacts (4 expected, the unknown id skipped)");

            // The legacy list adds up in set ways: quantity sums three bonuses, rarity sums two,
            // damage multiplies, stars round one danger value, and one player row results.
            var old = BlightPacts.Total("tithe,hoard,teeming,bitter");
            var oldGear = Cfg("blight.pact.tithe.bonus") + Cfg("blight.pact.hoard.bonus") + Cfg("blight.pact.teeming.bonus");
            var oldRare = Cfg("blight.pact.hoard.bonus") + Cfg("blight.pact.bitter.bonus");
            // Dangers compound rather than add: with tithe danger 0.2 and hoard danger 0.3 the
            // expected damage factor is 1.2 × 1.3 = 1.56.
            var oldPerils = (1f + Cfg("blight.pact.tithe.danger")) * (1f + Cfg("blight.pact.hoard.danger"));
            Ac(Mathf.Abs(old.Qty - oldGear) < 1e-4f && Mathf.Abs(old.Rarity - oldRare) < 1e-4f && Mathf.Abs(old.Dmg - oldPerils) < 1e-4f
                && old.Stars == Mathf.RoundToInt(Cfg("blight.pact.teeming.danger")) && old.Players.Count == 1,
                $"old pacts keep their numbers: qty {old.Qty:0.###} ({oldGear:0.###}), rarity {old.Rarity:0.###} ({oldRare:0.###}), damage x{old.Dmg:0.###} ({oldPerils:0.###}), +{old.Stars} star, {old.Players.Count} player row");

            // A composite "gift+price" id is built on demand, and its name must contain the names
            // of both parts.
            var made = BlightPacts.Get("rune+speed");
            Ac(made != null && BlightPacts.Name(made).Contains(BlightPacts.NameOf(made.Gift)) && BlightPacts.Name(made).Contains(BlightPacts.NameOf(made.Price))
                && !BlightPacts.Gift(made).Contains("{") && !BlightPacts.Cost(made).Contains("{"),
                $"a new pact's name and texts from its parts: '{BlightPacts.Name(made)}' / {BlightPacts.Gift(made)} / {BlightPacts.Cost(made)}");

            // The hands.
            var rng = new System.Random(1205);
            // bad counts failing offers; badHand keeps only the first failing offer, because ??=
            // leaves it once set.
            var bad = 0;
            var gifts = new HashSet<string>();
            var prices = new HashSet<string>();
            string badHand = null;
            for (var i = 0; i < 3000; i++)
            {
                // Draw returns comma-joined ids, so a good offer must split into exactly two.
                var hand = BlightPacts.Draw(rng).Split(',');
                var sides = hand.Select(BlightPacts.Get).ToList();
                // Short-circuiting matters here: the length and null checks run before sides[0]
                // and sides[1] are touched. The object casts compare gift references, so two pacts
                // sharing one gift fail. A gift of tier 3 accepts prices of tier 2 to 4.
                var ok = hand.Length == 2 && sides.All(x => x != null && x.Gift != null) && (object)sides[0].Gift != (object)sides[1].Gift && hand[0] != hand[1]
                    && sides.All(x => Mathf.Abs(x.Gift.Tier - x.Price.Tier) <= 1);
                if (!ok)
                {
                    bad++;
                    badHand ??= string.Join(",", hand);
                }
                else for (var g = 0; g < sides.Count; g++) { gifts.Add(sides[g].Gift.Id); prices.Add(sides[g].Price.Id); }
            }
            // Coverage counts only good offers, so one bad offer can also leave a side unseen.
            Ac(bad == 0, $"3000 altars: every offer is two pacts, different gifts, each price within one tier of its gift ({bad} bad{(badHand != null ? ", e.g. " + badHand : "")})");
            // Passes only when every gift id and every price id was seen at least once across the
            // draws.
            Ac(gifts.Count == BlightPacts.Gifts.Length && prices.Count == BlightPacts.Prices.Length,
                $"every side is drawn: gifts {gifts.Count}/{BlightPacts.Gifts.Length}, prices {prices.Count}/{BlightPacts.Prices.Length}");

            // The mist, with every gift in it.
            CorruptZones.Clear(sb.p.transform.position, 2000f);
            // Gives the clear of zones within 2000 units time to settle before a new mist is
            // spawned.
            yield return W(2f);
            // Spawning is tried with true first and retried with false only if that returns null;
            // spawnInfo from the last try goes into the check message.
            var mist = CorruptZones.Spawn(sb.p.transform.position, 0f, true, out var spawnInfo);
            if (mist == null)
                mist = CorruptZones.Spawn(sb.p.transform.position, 0f, false, out spawnInfo);
            yield return W(4f);

            // The live zone is matched to the spawned mist by centre within 2 units (squared
            // distance under 4); empty uids are skipped and the last match wins.
            sb.zone = null;
            foreach (var z in CorruptZones.Live)
                if (z != null && z.Uid != "" && mist != null && (z.Shape.Center - mist.transform.position).sqrMagnitude < 4f)
                    sb.zone = z;
            Ac(sb.zone != null, $"a Blight Mist stands ({spawnInfo})");
            // Every later stage needs the zone, so without one the step reports its errors and
            // ends.
            if (sb.zone == null)
            {
                Line("  blightpool1205: no mist; errors: " + ErrStop());
                yield break;
            }

            sb.uid = sb.zone.Uid;
            sb.rec = BlightMist.ZoneRecord(sb.uid);

            // Each gift is paired with the regen price, giving "gear+regen,currency+regen,..." for
            // ten pacts.
            var spend = new[] { "gear", "currency", "jewels", "glyphs", "gold", "glyph", "rune", "uncut-trigger", "uncut-effect", "uncut-support" };
            var bait = string.Join(",", spend.Select(x => x + "+regen"));
            yield return sb.SetPacts(bait);
            // The record is read again and must store the list exactly as written.
            Ac(sb.Record().Pacts == bait, $"the mist carries the gift pacts: {sb.Record().Pacts}");

            sb.pos = sb.p.transform.position;
            sb.biome = Heightmap.FindBiome(sb.pos);
            // The roll level is never below the Plains level, even when the player stands in an
            // earlier biome.
            sb.level = Mathf.Max(BiomeLevels.Of(sb.biome), BiomeLevels.Of(Heightmap.Biome.Plains));
            // The equipment gate is forced to 3 for the simulation and restored in finally; was
            // stays -1 when there is no entry, and it is restored only when the entry exists.
            var knob = LootSystem.GateEntry(LootSystem.Group.Equipment);
            var was = knob != null ? knob.Value : -1;
            if (knob != null) knob.Value = 3;
            // These id sets sort dropped items by prefab name; rune ids are the currency entries
            // of family "runes".
            sb.glyphIds = new HashSet<string>(Defs.Glyphs.Select(g => g.Id));
            sb.currencyIds = new HashSet<string>(LootCatalog.Currency.Select(c => c.Id));
            var runeIds = new HashSet<string>(LootCatalog.Currency.Where(c => c.Family == "runes").Select(c => c.Id));

            // Simulation is switched off again in finally, which also runs if the coroutine is
            // stopped while paused at a yield inside the try.
            LootDrops.Simulating = true;
            try
            {
                // Four batches: plain creatures at 0 and elites at 1, each without and then with
                // the increase. The yields between batches spread the work over frames. Item1 to
                // Item4 are equipment, currency, jewels and glyphs, in the order the messages use
                // them.
                var plain = sb.CountDrops("creature", 0, false, kills);
                yield return null;
                var rich = sb.CountDrops("creature", 0, true, kills);
                yield return null;
                var plainElite = sb.CountDrops("elite", 1, false, kills);
                yield return null;
                var richElite = sb.CountDrops("elite", 1, true, kills);
                yield return null;

                ExpectMore($"equipment from {kills} creature kills", plain.Item1, rich.Item1, Cfg("blight.gift.gear"));
                ExpectMore($"currency from {kills} creature kills", plain.Item2, rich.Item2, Cfg("blight.gift.currency"));
                ExpectMore($"jewels from {kills} elite kills", plainElite.Item3, richElite.Item3, Cfg("blight.gift.jewels"));
                ExpectMore($"glyphs from {kills} elite kills", plainElite.Item4, richElite.Item4, Cfg("blight.gift.glyphs"));
                // Glyph counts from plain creatures must be zero with and without the increase.
                Ac(rich.Item4 == 0 && plain.Item4 == 0, $"plain creatures roll no glyphs, increased or not ({plain.Item4} / {rich.Item4}): the extra glyph is a gift of its own");

                var runes = 0;
                var glyphs = 0;
                var coins = 0;
                var piles = 0;
                var gems = new Dictionary<string, int>();
                foreach (var gem in new[] { "PT_GemUncutTrigger", "PT_GemUncutEffect", "PT_GemUncutSupport" })
                    gems[gem] = 0;
                var runesSeen = new HashSet<string>();
                for (var i = 0; i < kills; i++)
                {
                    // Every kill gets its own id, and all of them stand at the mist's position, so
                    // each falls inside the gifts.
                    var ctx = LootDrops.KillContext(sb.p, "creature", "bp1205x:" + i, sb.pos, sb.biome, sb.level, 0, "Greydwarf", 0f, true, false, false);
                    var extra = new List<ItemDrop.ItemData>();
                    LootDrops.TestExtra(ctx, extra);
                    foreach (var it in extra)
                    {
                        var nm = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
                        // Sorting order counts: runes first, then uncut gems, then glyphs, then
                        // gold; any other item is not counted.
                        if (runeIds.Contains(nm)) { runes++; runesSeen.Add(nm); }
                        else if (gems.ContainsKey(nm)) gems[nm]++;
                        else if (sb.glyphIds.Contains(nm)) glyphs++;
                        else if (GoldFound.Is(it)) { piles++; coins += it.m_stack; }
                    }
                    // The low 12 bits are all set once every 4096 kills (i = 4095, 8191, ...),
                    // which is when the loop yields a frame.
                    if ((i & 0xFFF) == 0xFFF) yield return null;
                }

                // Rates are configured in percent and divided by 100, so 5 becomes 0.05 per kill.
                ExpectRate("extra runes", runes, Cfg("blight.gift.rune") / 100f);
                // At least three different rune kinds must appear among the extras.
                Ac(runesSeen.Count >= 3, $"the extra runes come from the common pool: {runesSeen.Count} kinds ({string.Join(AgComma, runesSeen.Take(6))})");
                foreach (var kv in gems)
                    ExpectRate("extra " + kv.Key, kv.Value, Cfg("blight.gift." + (kv.Key == "PT_GemUncutTrigger" ? "uncut-trigger" : kv.Key == "PT_GemUncutEffect" ? "uncut-effect" : "uncut-support")) / 100f);
                ExpectRate("extra glyphs", glyphs, Cfg("blight.gift.glyph") / 100f);
                ExpectRate("coin piles", piles, Cfg("blight.gift.gold") / 100f);
                // Zero piles passes; otherwise a pile averages at least 10 coins.
                Ac(piles == 0 || (float)coins / piles >= 10f, $"a pile is a pile: {coins} coins in {piles} piles");

                // Outside the mist nothing changes: the same kill, well clear of it, earns nothing.
                var far = LootDrops.KillContext(sb.p, "creature", "bp1205far", sb.pos + Vector3.right * 5000f, sb.biome, sb.level, 0, "Greydwarf", 0f, true, false, false);
                // Scope is applied to the far context before its extras are rolled, so its
                // increases are the ones read here.
                var fex = new List<ItemDrop.ItemData>();
                LootDrops.TestScope(far);
                LootDrops.TestExtra(far, fex);
                // 5000 units east of the mist, the kill must have zero gear and currency increase
                // and no extra items.
                Ac(far.GearInc == 0f && far.CurrencyInc == 0f && fex.Count == 0, "outside the mist a kill gets no pact");
            }
            finally
            {
                LootDrops.Simulating = false;
                if (knob != null) knob.Value = was;
            }

            // The prices, on the mist's creatures.
            Ac(BlightPacts.Total("rune+stars").Stars == Mathf.RoundToInt(Cfg("blight.price.stars")), "the star price adds the knob's stars to new creatures (BlightMist.Spawn reads it, blightpacts1123)");
            // Every price except stars is paired with the rune gift and applied together later;
            // stars are checked above from the totals alone.
            var sidePrices = BlightPacts.Prices.Where(x => x.Fx != BlightPacts.Fx.Stars).Select(x => x.Id).ToList();
            var spend1205 = string.Join(",", sidePrices.Select(x => "rune+" + x));
            var snort1205 = "rune+regen";
            // The creature prefab is taken before the baseline pact is set, and the regen-only
            // pact gives a mist with no creature penalties.
            sb.pf = BlightMist.MistKin(RunicBiomeKin.Slot.Common, 1f);
            yield return sb.SetPacts(snort1205);

            var creature = sb.SpawnCreature();
            yield return W(1.5f);
            if (creature == null)
            {
                Ac(false, "a mist creature spawned");
            }
            else
            {
                // Both speed factors are found by name through Harmony's AccessTools and called by
                // reflection on the same creature before and after.
                var runSpeed = AccessTools.Method(typeof(Character), "GetRunSpeedFactor");
                var jogSpeed = AccessTools.Method(typeof(Character), "GetJogSpeedFactor");
                var run0 = (float)runSpeed.Invoke(creature, null);
                var jog0 = (float)jogSpeed.Invoke(creature, null);
                var armour0 = creature.GetBodyArmor();
                var rate0 = BlightPacts.AttackRate(creature);
                // The baseline lightning loss comes from a 20-point hit on the first creature,
                // which was spawned under the regen-only pact.
                yield return Lightning(creature, 20f);
                var lostWithout = lightningLost;
                var before = $"{CreatureStars.Of(creature)} stars, {RarityMods.Read(creature.m_nview.GetZDO())}";
                // The same live creature is read again after the switch, so prices must reach
                // creatures that already exist.
                yield return sb.SetPacts(spend1205);

                var sum = BlightPacts.OfCreature(creature);
                Ac(sum != null && sum.Count == sidePrices.Count, $"the creature reads its mist's {sidePrices.Count} pacts: {(sum != null ? sum.Count : 0)}");
                var run1 = (float)runSpeed.Invoke(creature, null);
                var jog1 = (float)jogSpeed.Invoke(creature, null);
                var armour1 = creature.GetBodyArmor();
                var rate1 = BlightPacts.AttackRate(creature);
                var speed = Cfg("blight.price.speed");
                var attack = Cfg("blight.price.attack");
                var armour = Cfg("blight.price.armour");
                var resist = Cfg("blight.price.resist");
                // With speed 0.25, both run and jog ratios must be 1.25 within 0.01.
                Ac(Mathf.Abs(run1 / run0 - (1f + speed)) < 0.01f && Mathf.Abs(jog1 / jog0 - (1f + speed)) < 0.01f,
                    $"movement: run x{run1 / run0:0.###}, jog x{jog1 / jog0:0.###} (x{1f + speed:0.###} expected)");
                Ac(Mathf.Abs(rate1 / rate0 - (1f + attack)) < 0.01f,
                    $"attack rate x{rate1 / rate0:0.###} (x{1f + attack:0.###} expected; the attack animation hook multiplies by it)");
                // Armour has only a lower bound and must also be positive.
                Ac(armour1 >= armour0 * (1f + armour) - 0.01f && armour1 > 0f,
                    $"armour {armour0:0.#} -> {armour1:0.#} (at least x{1f + armour:0.##}; an early land's creature wears a share of a full armour)");

                // The with-pact lightning loss is measured on a fresh creature spawned while every
                // price is active.
                var second = sb.SpawnCreature();
                yield return W(1.5f);
                if (second != null)
                {
                    yield return Lightning(second, 20f);
                    var lostWith = lightningLost;
                    var mod = second.GetDamageModifiers(null).GetModifier(HitData.DamageType.Lightning);
                    var taken = PenetrationMath.Multiplier(mod, 0f);
                    // Resistance is capped at 0.75 and subtracted from the taken multiplier, never
                    // going below 0: with taken 1 and resist 0.3 the expected ratio is 0.7. A
                    // multiplier of 0 expects 0.
                    var expected = taken > 0f ? Mathf.Max(0f, taken - Mathf.Min(resist, 0.75f)) / taken : 0f;
                    Ac(lostWithout > 0f && Mathf.Abs(lostWith / lostWithout - expected) < 0.08f,
                        $"resistance: a 20 lightning hit takes {lostWithout:0.##} without, {lostWith:0.##} with the pact (x{(lostWithout > 0f ? lostWith / lostWithout : 0f):0.###}, x{expected:0.###} expected; modifier {mod}; {before} / {CreatureStars.Of(second)} stars, {RarityMods.Read(second.m_nview.GetZDO())})");
                    ZNetScene.instance.Destroy(second.gameObject);
                }
                else
                {
                    Ac(false, "a second mist creature spawned");
                }

                // The hook counter is read before the hit, so an increase proves this hit reached
                // the hook.
                var hits = BlightPacts.LastHits;
                // A 40-point blunt hit with the creature as attacker is dealt at the player's
                // centre.
                var hit = new HitData { m_point = sb.p.GetCenterPoint(), m_dir = Vector3.forward };
                hit.m_damage.m_blunt = 40f;
                hit.SetAttacker(creature);
                sb.p.Damage(hit);
                yield return W(ArenaBumpsMax);

                var dealt = BlightPacts.LastDamage;
                PhysicalHit phys = default;
                // Physical total is blunt, slash, pierce and m_damage from what the hook last
                // recorded.
                phys.total = dealt.m_blunt + dealt.m_slash + dealt.m_pierce + dealt.m_damage;
                Ac(BlightPacts.LastHits > hits && phys.total > 0f, $"the creature's hit reached the pact's hook at the player's side ({phys.total:0.#} physical)");
                var fire = Cfg("blight.price.fire");
                var frost = Cfg("blight.price.frost");
                var lightning = Cfg("blight.price.lightning");
                var poison = Cfg("blight.price.poison");
                var spirit = Cfg("blight.price.spirit");
                // Each element is checked against its share of the physical total: with 40
                // physical and fire 0.1, 4 fire is expected.
                Ac(ExpectShare(dealt.m_fire, fire, ref phys) && ExpectShare(dealt.m_frost, frost, ref phys) && ExpectShare(dealt.m_lightning, lightning, ref phys)
                    && ExpectShare(dealt.m_poison, poison, ref phys) && ExpectShare(dealt.m_spirit, spirit, ref phys),
                    $"its {phys.total:0.#} physical hit gained fire {dealt.m_fire:0.#}, frost {dealt.m_frost:0.#}, lightning {dealt.m_lightning:0.#}, poison {dealt.m_poison:0.#}, spirit {dealt.m_spirit:0.#} ({phys.total * fire:0.#} each expected)");
                var stagger = 1f + Cfg("blight.price.stagger");
                // Stagger power must match one plus the configured price within 0.01.
                Ac(Mathf.Abs(BlightPacts.LastStagger - stagger) < 0.01f, $"its stagger power x{BlightPacts.LastStagger:0.###} (x{stagger:0.###} expected)");
                ZNetScene.instance.Destroy(creature.gameObject);
            }

            // The mist is closed and given two seconds before zones are cleared and the arena
            // reset.
            BlightMist.RequestClose(sb.uid, false);
            yield return W(2f);

            CorruptZones.Clear(sb.p.transform.position, 2000f);
            Clear(sb.p);
            Rows();
            // The summary reports OK only when no check failed, along with the errors captured
            // since ErrStart.
            Line("  blightpool1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
