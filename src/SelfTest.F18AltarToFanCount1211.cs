/*
 * Runs in-game test coroutines against a live player and reports each result through Line or Ac,
 * with yielded waits such as W letting the game advance between steps. The altar test picks an
 * altar in a boss biome, reports a boss defeat near it, and checks that the nearest matching altar
 * becomes known and pinned once, then puts the player's altar data back. The chest test spawns a
 * wood chest, rolls a jewel into it and compares its in-memory rarity with its saved rarity after
 * a direct rune use, a chest-path rune use, a chest reload and a bag round trip. The two fan tests
 * swap gem boards, wield knives, fire alternative attacks and compare projectile counts or pace,
 * and restore the saved gem loadout at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Compat;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static System.Collections.IEnumerator F18Altar(Player p)
        {
            var places = KnownPlaces.PowerAltars;
            // Polls once a second, at most 25 times, for placed altars; if none appear, the test
            // prints the count and stops at the next check.
            for (float t = 0; PowerAltar.Placed().Count == 0 && t < 25f; t++) yield return W(1f);
            var placed = PowerAltar.Placed();
            Line("  t1089 altars of power known to the map: " + placed.Count + " (expected > 0)");
            if (placed.Count == 0) yield break;
            // Keeps the player's existing altar entry; was stays null when the key is absent, and
            // the finally block then forgets the altars instead of restoring them.
            p.m_customData.TryGetValue("pt_power_altars", out var was);
            try
            {
                // Clears what the player knows so the Knows check below starts from nothing.
                places.Forget(p);
                var ws = WorldGenerator.instance;
                string name = null;
                var first = placed[0];
                // The name == null guard keeps the first altar whose biome maps to a boss in
                // BossBiome; later matches cannot overwrite it.
                foreach (var alt in placed)
                    foreach (var kv in PowerAltar.BossBiome)
                        if (name == null && ws.GetBiome(alt) == kv.Value) { name = kv.Key; first = alt; }
                if (name == null) { Line("  t1089 no altar in a biome with a boss (expected one)"); yield break; }

                var biome = PowerAltar.BossBiome[name];
                // The defeat spot sits 40 units along x, so for an altar at (100, 0, 200) it is
                // (140, 0, 200); inReach is whichever altar of that biome is closest to the spot,
                // possibly another one than first.
                var spot = first + new Vector3(40f, 0f, 0f);
                var inReach = first;
                var best = float.MaxValue;
                foreach (var alt in placed)
                    if (ws.GetBiome(alt) == biome && (alt - spot).sqrMagnitude < best)
                    { best = (alt - spot).sqrMagnitude; inReach = alt; }

                PowerAltar.BossDefeated(name, spot, true);
                Line("  t1089 first " + name + ": " + PowerAltar.Last + "; knows nearest " +
                     KnownPlaces.PlaceOf(inReach) + ": " + places.Knows(p, inReach) + " (expected True)");
                // Pin placement is awaited in 0.25 s steps for up to 3 s, at most 12 polls.
                for (float t = 0; !places.Pinned(inReach) && t < 3f; t += 0.25f) yield return W(0.25f);
                Line("  t1089 pin on the map: " + places.Pinned(inReach) + " (expected True)");

                int known = places.Known(p).Count;
                // A second defeat of the same boss 5 units away on x and z must not change the
                // known-altar count.
                PowerAltar.BossDefeated(name, spot + new Vector3(5f, 0f, 5f), true);
                Line("  t1089 second " + name + ": " + PowerAltar.Last + "; altars known " + known +
                     " -> " + places.Known(p).Count + " (expected no change)");
            }
            finally
            {
                // Runs on every exit from the try, including the yield break when no boss biome is
                // found.
                if (was != null) p.m_customData["pt_power_altars"] = was;
                else places.Forget(p);
            }
        }

        private static System.Collections.IEnumerator F20bChest(Player p)
        {
            var prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            // Removes wood chests within 15 units of the player so only the test chest is near.
            foreach (var old in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                if (old != null && Utils.GetPrefabName(old.gameObject) == "piece_chest_wood" &&
                    Vector3.Distance(old.transform.position, p.transform.position) < 15f)
                    ZNetScene.instance.Destroy(old.gameObject);
            yield return W(0.5f);
            var box = Object.Instantiate(prefab, p.transform.position + p.transform.forward * 2.5f,
                                         Quaternion.identity);
            yield return W(0.5f);

            var chest = box.GetComponent<Container>();
            // Falls back to the first jewel base if none is named Tide Shell; the fixed seed 11
            // keeps the rolls repeatable between runs.
            var kind = Jewels.Bases.FirstOrDefault(k => k.Name == "Tide Shell") ?? Jewels.Bases[0];
            var rng = new System.Random(11);
            var a = new F20bChestScope { p = p, kind = kind, rng = rng, c = chest };
            var item = StoreRolled(ref a);
            // When no item could be placed, the spawned chest is destroyed before stopping.
            if (item == null) { ZNetScene.instance.Destroy(box); yield break; }
            Line("  " + kind.Name + " in the chest: " + Rarity.Of(item) + ", saved " +
                 StoredRarity(item, ref a) + " (expected Common, Common)");

            // A second item gets the rune straight from RuneActions, which the expected output
            // says changes it in memory only, leaving its saved copy Common.
            var control = StoreRolled(ref a);
            RuneActions.Apply("PT_RuneOfSpark", control, out _, out _, null);
            Line("  control (rune without saving the chest): in memory " + Rarity.Of(control) +
                 ", saved " + StoredRarity(control, ref a) + " (expected Magic, Common)");

            // The same rune through Identify.ApplyIn with the chest's inventory is expected to
            // change both the in-memory and the saved rarity; said or failed carries its message.
            bool applied = Identify.ApplyIn(chest.GetInventory(), "PT_RuneOfSpark", item,
                                            out var said, out var failed);
            Line("  Rune of Spark through the chest window path: " + applied + " (" + (said ?? failed) +
                 "), in memory " + Rarity.Of(item) + ", saved " + StoredRarity(item, ref a) +
                 " (expected True, Magic, Magic)");

            // Container.Load is not public, so it is called through Harmony reflection to rebuild
            // the chest inventory from world data; the item is looked up again by its grid slot.
            AccessTools.Method(typeof(Container), "Load").Invoke(chest, null);
            var reloaded = chest.GetInventory().GetItemAt(item.m_gridPos.x, item.m_gridPos.y);
            Line("  chest reloaded from the world: " +
                 (reloaded == null ? "missing" : Rarity.Of(reloaded).ToString()) + " (expected Magic)");

            var bagged = GiveRaw(p, kind.Id);
            // The bag item is rolled with the same seeded rng before the rune is applied to it in
            // the player's inventory.
            LootRoller.Generate(bagged, 30, ItemRarity.Common, 0f, rng, "selftest", out _);
            bool inBag = Identify.ApplyIn(p.GetInventory(), "PT_RuneOfSpark", bagged, out var bagSaid, out _);
            var pkg = new ZPackage();
            p.GetInventory().Save(pkg);
            // Rewinds the package to its start, since Save leaves the position at the end and Load
            // would otherwise read nothing.
            pkg.SetPos(0);
            // The 8 by 5 copy is read back at the item's own grid position, so that slot must lie
            // inside 8 by 5.
            var copy = new Inventory("t", null, 8, 5);
            copy.Load(pkg);
            var back = copy.GetItemAt(bagged.m_gridPos.x, bagged.m_gridPos.y);
            Line("  in the bag: " + inBag + (bagSaid != null ? " (" + bagSaid + ")" : "") + ", saved " +
                 (back == null ? "missing" : Rarity.Of(back).ToString()) + " (expected True, Magic)");
            ZNetScene.instance.Destroy(box);
        }

        private static System.Collections.IEnumerator FanCount1211Step(Player p)
        {
            // Resets the error capture and the failure counter that Ac raises.
            ErrStart(); acBad = 0;
            Clear(p);
            // A large flat stamina bonus keeps attacks from being refused for lack of stamina.
            Rows(new Mod(Stat.MaxStaminaFlat, 800f));
            p.SetGodMode(true);
            yield return ToArena(p);
            PinSkillRoll();                // a fixed skill roll
            var saved = GemPlayer.Raw;     // the loadout, put back on exit
            var pc = p.GetComponent<PlayerController>();
            // The controller is switched off so player input cannot interfere with the scripted
            // attacks; it is turned back on after the loops.
            if (pc != null) pc.enabled = false;
            var fan = L.Id("charsheet.gems.projectiles", "Projectiles");
            string[] weapons = { "KnifeCopper", "KnifeSkollAndHati" };
            for (int w = 0; w < weapons.Length; w++)
            {
                string name = weapons[w];
                bool[] branching = { false, true };
                for (int bi = 0; bi < branching.Length; bi++)
                {
                    bool with = branching[bi];
                    // Without Branching the board holds only Fan of Knives at slot (0, 0); with
                    // it, extra-projectile is added at (1, 0).
                    GemPlayer.TestSet(with
                        ? GbBoard((GbAt(0, 0).Id, "tech-fan-of-knives"),
                                  (GbAt(1, 0).Id, "extra-projectile"))
                        : GbBoard((GbAt(0, 0).Id, "tech-fan-of-knives")));
                    // After every board change the player's cache is invalidated and the scheme
                    // change is announced, the same order used in both fan tests.
                    GemPlayer.Invalidate();
                    GemRuntime.SchemeChanged();

                    var item = Give(p, name);
                    yield return Wield(p, item);
                    yield return W(.4f);
                    AltAttacks.Refresh();
                    yield return W(0.2f);

                    var fanNode = GemPlayer.Scheme.Nodes.Values
                        .FirstOrDefault(n => n.Def.Id == "tech-fan-of-knives");
                    string card = null;
                    var cd = fanNode != null
                        ? GemText.Card(GemItems.ItemOf(fanNode.Gem)) : null;
                    // The projectile row is found by comparing the tag-stripped label with the
                    // localized Projectiles text.
                    if (cd != null)
                        foreach (var row in cd.Metrics)
                            if (ItemTooltip.StripTags(row.Key) == fan)
                                card = ItemTooltip.StripTags(row.Value ?? "");
                    var stats = Progress.Current?.Stats;
                    var alt = item.m_shared.m_secondaryAttack;
                    Line(string.Format(
                        "    {0}{1}: alt by {2}, m_projectiles {3}, AdditionalFlat {4}, reach {5}",
                        name, with ? " + Branching" : "", AltAttacks.MadeBy(alt)?.Id,
                        alt?.m_projectiles,
                        ProjectileMods.AdditionalFlat(WeaponAffixes.For(item).Kind, stats, alt),
                        fanNode != null ? SkillReach.Projectiles(fanNode, false) : -1));

                    // Fires the alternative attack, waits up to 2 s for the fanned counter to
                    // move, then waits ArenaBumpsMax so the rest of the volley counts too.
                    int before = SkillVolleys.Fanned;
                    ((Character)p).AddStamina(1000f);
                    p.StartAttack(null, true);
                    float t0 = Time.time;
                    while (SkillVolleys.Fanned == before && Time.time - t0 < 2f)
                        yield return null;
                    yield return W(ArenaBumpsMax);
                    int fanned = SkillVolleys.Fanned - before;
                    // Takes the first word after the last arrow, so a card of "2 → 3 knives" shows
                    // "3", which must equal the knives that flew.
                    string shown = card != null ? card.Split('→').Last().Trim().Split(' ')[0] : "?";
                    Ac(card != null && shown == fanned.ToString(),
                        string.Format("{0}{1}: card «{2}», flew {3}", name,
                                      with ? " + Branching" : "", card, fanned));
                    // Waits up to 3 s for the attack to finish before the weapon is taken away.
                    t0 = Time.time;
                    while (((Character)p).InAttack() && Time.time - t0 < 3f) yield return null;
                    p.UnequipAllItems();
                    p.GetInventory().RemoveItem(item);
                }
            }
            if (pc != null) pc.enabled = true;
            GemPlayer.TestSet(BoardState.Parse(saved));
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            Line("  fancount1211: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") +
                 "; errors: " + ErrStop());
        }
    }
}
