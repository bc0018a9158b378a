/*
 * Runs four coroutine test steps that each drive the running game and log results through shared
 * helpers. They add stat rows, affixes or skills, wait real or game time for them to take effect,
 * measure, and tally failures into a local count that feeds a final OK or problem line. The ranged
 * step places dummies ahead of the player and hits them. The loot step rolls drops offline with a
 * seeded generator. The raven step changes the player's class and skills, teleports the player
 * offshore, and restores all of it in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The falloff: both slopes against the central range, against effective-range +, and the pierce touching.
        static IEnumerator RangedFalloffStep(Player p)
        {
            ErrStart();
            int bad = 0;
            // Flattening and renormalising the facing keeps every dummy level with the player and
            // exactly m metres away along the ground, even when the camera pitches up or down.
            Vector3 f = p.transform.forward; f.y = 0f; f.Normalize();
            (float, float)[] rows = {
                (3f, 0f), (GbClear, 0f), (18f, 0f), (28f, 0f), (40f, 0f),
                (18f, 1f), (36f, 1f), (80f, 1f) };
            // Each row is a distance in metres and an effective-range increase; for example (36f,
            // 1f) means 36 m with +100%, so Factor gets 1 + 1 = 2.
            foreach (var (m, pct) in rows)
            {
                // The crit chance mod and the range increase are set together for this row, and
                // the range mod applies only to the Falloff subject.
                Rows(new Mod(Stat.CritChance, -1f) { Form = Form.Flat },
                     new Mod(Stat.RangePct, pct) { Form = Form.Inc, Overs = new[] { Subject.Falloff } });
                yield return W(0.4f);

                // The dummy stands m metres ahead and faces back along -f toward the player.
                Character c = GhostDummy(p.transform.position + f * m, -f);
                yield return W(0.5f);
                float h0 = c.GetHealth();

                Skills.SkillType[] skills = { Skills.SkillType.Bows, Skills.SkillType.Crossbows };
                foreach (Skills.SkillType st in skills)
                {
                    // Only bows are expected to be scaled. For crossbows the expected value is -1,
                    // so the test passes only if the falloff never writes Last.
                    float want = st == Skills.SkillType.Bows ? RangedFalloff.Factor(m, 1f + pct) : -1f;
                    // Resetting Last to the -1 marker before each hit keeps a value left over from
                    // the previous skill from passing as this hit's factor.
                    RangedFalloff.Last = -1f;
                    var hit = new HitData { m_ranged = true, m_skill = st };
                    hit.m_damage.m_pierce = 100f;
                    // The hit point is the dummy's centre, so the falloff sees the dummy's real
                    // position for this row's distance.
                    hit.m_point = c.GetCenterPoint();
                    hit.SetAttacker(p);
                    c.SetHealth(c.GetMaxHealth()); // far fire does not kill
                    h0 = c.GetHealth();
                    c.Damage(hit);
                    // Waiting lets the damage resolve before health is read back, so lost is the
                    // health left after the hit subtracted from the full health taken just before
                    // it.
                    yield return W(ArenaBumpsMax);
                    float lost = h0 - c.GetHealth();
                    // The match is tolerant rather than exact: the recorded factor must be within
                    // LumClipMax of want, or stay at -1 when want is -1.
                    Expect(Mathf.Abs(RangedFalloff.Last - want) < LumClipMax,
                        $"{st} at {m:0.#} m, effective range +{pct * 100f:0}%: x{RangedFalloff.Last:0.00} (expected x{want:0.00}, -1 = not touched), 100 pierce -> {lost:0.#} lost", ref bad);
                }

                // One close melee hit: the falloff must not touch it.
                RangedFalloff.Last = -1f;
                var slash = new HitData { m_ranged = false, m_skill = Skills.SkillType.Swords };
                slash.m_damage.m_slash = 100f;
                slash.SetAttacker(p);
                c.Damage(slash);
                yield return W(0.2f);
                if (m == 35f && pct == 0f)
                    Expect(RangedFalloff.Last < 0f, "a sword hit is not touched by the falloff", ref bad);

                // Each row builds and destroys its own dummy, so earlier hits never carry health
                // or state into the next distance.
                ZNetScene.instance.Destroy(c.gameObject);
            }
            // Calling Rows with no mods after the loop leaves no falloff or crit rows behind for
            // later steps.
            Rows();
            Line("  falloff: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // Quantity and Rarity: the four figures before and after the dev affixes, then the loot over twenty thousand kills.
        static IEnumerator RarQtyStep(Player p)
        {
            // Before any affix is added, the four figures are read from the current Progress as a
            // baseline for the lines after it.
            var pr = Progress.Current;
            Line($"  before: item quantity {Qi(p, pr):0.##}, item rarity {Ri(p, pr):0.##}, chest quantity {Qc(p, pr):0.##}, chest rarity {Rc(p, pr):0.##}");

            // +50% quantity and rarity as increases.
            Progress.DevAffixes.Add(new Mod(Stat.QuantityPct, 0.5f) { Form = Form.Inc });
            Progress.DevAffixes.Add(new Mod(Stat.RarityPct, 0.5f) { Form = Form.Inc });
            // DevAffixesChanged is called only after the list is edited, and the realtime wait
            // after it gives the figures time to pick up the change.
            Progress.DevAffixesChanged();
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            Line($"  +50% quantity, +50% rarity (no chip): item quantity {Qi(p, pr):0.##}, item rarity {Ri(p, pr):0.##}, chest quantity {Qc(p, pr):0.##}, chest rarity {Rc(p, pr):0.##} (expected all +0.5)");

            // The same values in the stats' native form.
            Progress.DevAffixes.Clear();
            // Leaving Form unset adds the same 0.5 values in each stat's native form. The line
            // below prints the native forms, so any difference from the Inc pass can be read
            // against them.
            Progress.DevAffixes.Add(new Mod(Stat.QuantityPct, 0.5f));
            Progress.DevAffixes.Add(new Mod(Stat.RarityPct, 0.5f));
            Progress.DevAffixesChanged();
            yield return new WaitForSecondsRealtime(ArenaBumpsMax);
            Line($"  same, native form: item quantity {Qi(p, pr):0.##}, item rarity {Ri(p, pr):0.##}, chest quantity {Qc(p, pr):0.##}, chest rarity {Rc(p, pr):0.##}; native forms {Attrs.NativeForm(Stat.QuantityPct)}/{Attrs.NativeForm(Stat.ItemQuantityPct)}");

            // What comes out over the same twenty thousand kills, with and without the bonus.
            foreach (var (a, b, what) in new[] { (1f, 0f, "plain"), (1.5f, 0.5f, "+50%/+50%") })
            {
                int rewards = 0, gear = 0, magic = 0, rare = 0;
                // Both passes reseed the generator with 9, so the plain and bonus runs draw the
                // same random sequence and differ only in Quantity and Rarity.
                var rng = new System.Random(9);
                for (int i = 0; i < 20000; i++)
                {
                    // Quantity and Rarity come straight from the tuple: 1 and 0 for plain, 1.5 and
                    // 0.5 for the bonus run. Each kill gets a distinct EventId such as "q0" or
                    // "q1".
                    var c = new PassiveTree.Loot.LootDrops.Context
                    {
                        Source = "creature",
                        EventId = "q" + i,
                        Level = 77,
                        Gate = p,
                        Creature = "Draugr",
                        Biome = "Swamp",
                        Quantity = a,
                        Rarity = b
                    };
                    foreach (PassiveTree.Loot.LootDrops.Reward r in PassiveTree.Loot.LootDrops.Roll(c, rng))
                    {
                        rewards++;
                        // Non-gear rewards count only toward rewards. Gear is split into magic and
                        // rare-or-better, and any other gear rarity is counted in gear alone.
                        if (!r.Gear) continue;
                        gear++;
                        if (r.Rarity == ItemRarity.Magic) magic++;
                        else if (r.Rarity >= ItemRarity.Rare) rare++;
                    }
                }
                // Shares are per gear item, not per reward; for example 300 magic of 1200 gear
                // prints 25%. The gear > 0 guard prints 0 instead of dividing by zero.
                Line($"  {what}: rewards {rewards}, gear {gear}, magic {(gear > 0 ? magic * 100f / gear : 0f):0.#}%, rare+ {(gear > 0 ? rare * 100f / gear : 0f):0.#}% (20000 kills)");
            }

            // The dev affixes are removed and the change signalled again, so later steps start
            // without the +50% bonus.
            Progress.DevAffixes.Clear();
            Progress.DevAffixesChanged();
        }

        // Rarity 3+3: the roll, Ascent over the new count, the Jarl's raise, and Crimson Seal.
        static IEnumerator Rare33Step(Player p)
        {
            ErrStart();
            int bad = 0;
            // Clearing the player and rows at the start means the step's counts depend only on the
            // items it rolls.
            Clear(p);
            Rows();
            PassiveTree.Loot.LootCatalog.Ensure();
            string[] bases = { "AxeFlint", "Bow", "ShieldWood", "ArmorLeatherChest" };
            var rng = new System.Random(110533);

            // The catalog limits and the roller capacities are checked separately: the catalog
            // must allow 3+3, while magic items must still take only one prefix.
            Expect(PassiveTree.Loot.LootCatalog.MaxPrefixes == 3 && PassiveTree.Loot.LootCatalog.MaxSuffixes == 3,
                $"catalog limits {PassiveTree.Loot.LootCatalog.MaxPrefixes}/{PassiveTree.Loot.LootCatalog.MaxSuffixes} (want 3/3)", ref bad);
            Expect(PassiveTree.Loot.LootRoller.Capacity(ItemRarity.Rare, PassiveTree.Loot.LootCatalog.Place.Prefix) == 3
                && PassiveTree.Loot.LootRoller.Capacity(ItemRarity.Rare, PassiveTree.Loot.LootCatalog.Place.Suffix) == 3
                && PassiveTree.Loot.LootRoller.Capacity(ItemRarity.Magic, PassiveTree.Loot.LootCatalog.Place.Prefix) == 1,
                "capacity: rare 3+3, magic stays 1+1", ref bad);

            // The roll: 3 to 6 affixes, never more than three of a place.
            var sizes = new int[10];
            bool bounds = true;
            foreach (string name in bases)
                for (int i = 0; i < 300; i++)
                {
                    // A roll that does not come out Rare is skipped rather than failed, so the
                    // tallies cover rare results only.
                    ItemDrop.ItemData it = RollAt(name, ItemRarity.Rare, rng);
                    if (Rarity.Of(it) != ItemRarity.Rare) continue;
                    int n = Prefixes(it) + Suffixes(it);
                    // The clamp keeps the index inside the ten-slot array; counts outside 3 to 6
                    // are still caught by bounds, not by the printed line.
                    sizes[Mathf.Clamp(n, 0, 9)]++;
                    bounds &= Prefixes(it) <= 3 && Suffixes(it) <= 3 && n >= 3 && n <= 6;
                }
            Line($"  rolled rare items by affix count: 3:{sizes[3]} 4:{sizes[4]} 5:{sizes[5]} 6:{sizes[6]}");
            // Besides staying in bounds, at least one six-affix rare must appear across the 1200
            // rolls, or the new 3+3 limit is never shown to be reachable.
            Expect(bounds && sizes[6] > 0, "the roll: 3-6 affixes, never past 3+3, six do occur", ref bad);

            // Ascent: a rare set to three affixes and lifted; count those that reach 3+3.
            int lifted = 0, ascents = 0;
            bool ascentBounds = true;
            foreach (string name in bases)
                for (int i = 0; i < 30; i++)
                {
                    ItemDrop.ItemData it = RollAt(name, ItemRarity.Rare, rng);
                    if (Rarity.Of(it) != ItemRarity.Rare) continue;
                    // The rare is set to three affixes before Ascend, so a full 3+3 can only come
                    // from Ascent adding to it.
                    SetSlot(it, 3);
                    Ascend(it);
                    ascents++;
                    ascentBounds &= Prefixes(it) <= 3 && Suffixes(it) <= 3;
                    if (Prefixes(it) == 3 && Suffixes(it) == 3) lifted++;
                }
            // Passing needs at least one item lifted to 3+3 and none past three on either side.
            // Items that Ascent did not fill are not a failure.
            Expect(ascentBounds && lifted > 0, $"Ascent from 3 affixes: {lifted} of {ascents} reached 3+3, none past it", ref bad);

            // The Jarl: a magic item raised to rare, then Ascent on top.
            int jarled = 0, attempts = 0;
            bool jarlBounds = true;
            foreach (string name in bases)
                for (int i = 0; i < 30; i++)
                {
                    ItemDrop.ItemData it = RollAt(name, ItemRarity.Magic, rng);
                    // Only magic items the Jarl rune can target are used, and a failed Apply skips
                    // the item, so attempts counts successful raises only.
                    if (Rarity.Of(it) != ItemRarity.Magic || !PassiveTree.Loot.RuneActions.CanTarget("PT_RuneOfJarl", it)) continue;
                    if (!PassiveTree.Loot.RuneActions.Apply("PT_RuneOfJarl", it, out _, out _)) continue;
                    attempts++;
                    jarlBounds &= Rarity.Of(it) == ItemRarity.Rare;
                    Ascend(it);
                    jarlBounds &= Prefixes(it) <= 3 && Suffixes(it) <= 3;
                    if (Prefixes(it) == 3 && Suffixes(it) == 3) jarled++;
                }
            Expect(jarlBounds && jarled > 0, $"Jarl raises to rare, Ascent goes on: {jarled} of {attempts} reached 3+3, none past it", ref bad);

            // Crimson Seal: takes a full 3+3 rare, refuses one set to five.
            ItemDrop.ItemData full = null;
            // Up to 200 axes are rolled and ascended until one reaches 3+3; full stays null if
            // none does, which fails the next check.
            for (int i = 0; i < 200 && full == null; i++)
            {
                ItemDrop.ItemData it = RollAt("AxeFlint", ItemRarity.Rare, rng);
                if (Rarity.Of(it) != ItemRarity.Rare) continue;
                Ascend(it);
                if (Prefixes(it) == 3 && Suffixes(it) == 3) full = it;
            }
            Expect(full != null && PassiveTree.Loot.RuneActions.CanTarget("PT_RuneOfCrimsonSeal", full),
                "Crimson Seal takes a rare item with six properties", ref bad);
            if (full != null)
            {
                // After SetSlot with 5, the Seal must no longer accept the item, since it should
                // take only a full 3+3.
                SetSlot(full, 5);
                Expect(!PassiveTree.Loot.RuneActions.CanTarget("PT_RuneOfCrimsonSeal", full),
                    "Crimson Seal refuses five: a full set is 3+3 now", ref bad);
            }

            yield return W(0.1f);
            Clear(p);
            Rows();
            Line("  rare33: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // Raven Coast: the raven count by class and skills, then the flight floor over open sea.
        static IEnumerator RavenCoastStep(Player p)
        {
            // The output length at the start is passed to Summary, which marks where this step's
            // lines begin.
            int bcount = Output.Length;

            // The class entry, gem board, position and rotation are saved first so the finally
            // block can put each back.
            p.m_customData.TryGetValue("pt.sub.active", out string sSub);
            string sGems = PassiveTree.Gems.GemPlayer.Raw;
            Vector3 sPos = p.transform.position;
            Quaternion sRot = p.transform.rotation;
            // Each pair is a gem id from GbAt and the skill named with it. They are passed to
            // WaitSync to give the player those skills.
            var feather = (GbAt(0, 0).Id, "spell-feather-cloak");
            var storm = (GbAt(1, 0).Id, "spell-raven-storm");
            // BaseFlock is read once, and every expected count is built from it: 0, flock, or
            // flock * 2.
            int flock = PassiveTree.Ravens.RavenPool.BaseFlock;

            try
            {
                Rows();
                // Start without any of them.
                p.m_customData.Remove("pt.sub.active");
                yield return WaitSync();

                // Neither one, and each on its own.
                Check("no class or skill", 0);
                // Expected counts: one source alone gives one flock, class plus skill gives two,
                // and a second skill adds nothing.
                yield return WaitSync(feather);
                Check("raven skill alone", flock);
                p.m_customData["pt.sub.active"] = "asc_raven";
                yield return WaitSync();
                Check("class alone", flock);
                yield return WaitSync(feather);

                // Both of them, then one additional limit on top.
                Check("class and first skill", flock * 2);
                yield return WaitSync(feather, storm);
                Check("class and two skills", flock * 2);
                Rows(new Mod(Stat.Limit, 1f) { Form = Form.Flat });
                yield return new WaitForSeconds(0.5f);
                // The added limit raises the count by the per-limit tunable rounded down; a
                // tunable of 2.7 would expect flock * 2 + 2.
                Check("one additional limit", flock * 2 + Mathf.FloorToInt(Tunables.Of("raven.per-limit")));

                // Rows cleared and the skills removed: the class alone.
                Rows();
                yield return WaitSync();
                Check("last skill removed", flock);

                // An offshore point: deep water within 5 km, placed at the water level.
                ZoneSystem zoneCoast = ZoneSystem.instance;
                WorldGenerator gen = WorldGenerator.instance;
                float waterLevel = zoneCoast.m_waterLevel;
                Vector3 offshore = sPos;
                bool found = false;
                // The search steps outward in 80 m rings from 40 m to 5 km. Each ring has 32
                // bearings 11.25 degrees apart, a full circle, and it stops at the first point
                // more than 7 m below the water level.
                for (int d = 40; d <= 5_000 && !found; d += 80)
                    for (int a = 0; a < 32 && !found; a++)
                    {
                        Vector3 q = sPos + Quaternion.Euler(0f, a * 11.25f, 0f) * Vector3.forward * d;
                        if (gen.GetHeight(q.x, q.z) < waterLevel - 7f)
                        {
                            offshore = new Vector3(q.x, waterLevel, q.z);
                            found = true;
                        }
                    }
                if (!found)
                {
                    Line("  no offshore test point  ! FAIL");
                    // Returning from inside the try still runs the finally block, so the player's
                    // state is restored even when no offshore point exists.
                    yield break;
                }
                p.TeleportTo(offshore + Vector3.up * 2f, sRot, true);
                // The wait ends when the teleport has finished and the water surface reads above
                // -1000, or after 35 seconds, whichever comes first.
                float deadline = Time.time + 35f;
                while ((p.IsTeleporting() || PassiveTree.Ravens.RavenPool.WaterSurface(offshore) < -1000f) && Time.time < deadline)
                    yield return null;

                // Ground below the surface by more than 2 m confirms the point is over real seabed
                // and not shallows.
                float surface = Floating.GetLiquidLevel(offshore, 1f, LiquidType.Water);
                float ground = zoneCoast.GetGroundHeight(offshore);
                // From 3 m up, the flight floor must equal the sea surface. From 55 m up, with no
                // ground along the ray, it must fall back to the same surface within 0.1.
                float floorHere = PassiveTree.Ravens.RavenForm.FlightFloor(offshore + Vector3.up * 3f);
                float floorBelow = PassiveTree.Ravens.RavenForm.FlightFloor(offshore + Vector3.up * 55f);
                // A bird placed on the seabed must be lifted to at least the water surface.
                Vector3 fell = PassiveTree.Ravens.RavenPool.AboveGround(new Vector3(offshore.x, ground, offshore.z));
                bool ok = surface > ground + 2f            // the real seabed is offshore
                    && Mathf.Abs(floorHere - surface) < 0.1f    // the floor reads the sea at the player's feet
                    && Mathf.Abs(floorBelow - surface) < 0.1f  // no ground down the ray, so it falls back to the surface
                    && fell.y >= surface;
                Line($"  offshore: seabed {ground:0.0}, surface {surface:0.0}, form floor {floorHere:0.0}, no ground in ray {floorBelow:0.0}, bird {fell.y:0.0}" + (ok ? "" : "  ! FAIL"));
            }
            finally
            {
                // Restore everything the steps set, even if the test stopped part-way.
                if (sSub != null) p.m_customData["pt.sub.active"] = sSub;
                else p.m_customData.Remove("pt.sub.active");
                // With no saved board a fresh one is set. After that the gem cache is invalidated
                // and the scheme change is signalled, so the restored board takes effect.
                PassiveTree.Gems.GemPlayer.TestSet(sGems == null ? PassiveTree.Gems.BoardState.Fresh() : PassiveTree.Gems.BoardState.Parse(sGems));
                PassiveTree.Gems.GemPlayer.Invalidate();
                PassiveTree.Gems.GemRuntime.SchemeChanged();
                Rows();
                // The player is teleported back only when more than 5 m from the start, since 25
                // is the squared distance.
                if ((p.transform.position - sPos).sqrMagnitude > 25f) p.TeleportTo(sPos, sRot, true);
                Summary("ravencoast", bcount);
            }
        }
    }
}
