/*
 * Runs in the live game as coroutines that set stat rows, spawn or kill targets, apply hits and
 * ailments, and pass each boolean outcome with a readable detail string to Ex or Ac. ExLive runs
 * nine execute cases into shared result arrays and reports them together afterwards. ExIce and
 * ExFreeze each spawn a Greydwarf dummy with large health and cleared damage modifiers, so ailment
 * effects show plainly, and destroy it at the end. WaitReady reports only through the shared
 * targetReady and targetWhy fields, which a caller reads after yielding it. FirstKill1208Step
 * checks the first-kill tables, gives gifts directly, tests pickup ownership, kills a real
 * Eikthyr, and measures drop rates with LootDrops.Simulating on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// First-kill guarantees: a named boss's FIRST real
        /// kill also gives its own table - uncut blanks of the kill's level, for
        /// this player, on the ground. Repeat kills are measured against the
        /// regular rates: the bosses' own line (25 %) with the currency share on top.
        static IEnumerator FirstKill1208Step(Player p)
        {
            // acBad is reset here and reported together with ErrStop on the closing line, so the
            // step's pass or fail count covers only this step.
            ErrStart(); acBad = 0;
            Clear(p);
            // God mode keeps the player alive through the boss fight and the arena work.
            p.SetGodMode(true);
            yield return ToArena(p);
            LootCatalog.Ensure();
            var named = new[] { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen",
                                "Fader", "FrozenKing_p3", "PT_MistMother", "PT_Rungard", "PT_Morgrim" };
            // A boss whose gift list does not hold exactly one table is named in the message.
            var missing = named.Where(b => FirstKillGifts.Of(b).Count != 1).ToList();
            Ac(missing.Count == 0, "every boss has its first-kill table: "
                  + (missing.Count == 0 ? "all " + named.Length : "missing " + string.Join(AgComma, missing)));
            // Every first-kill table entry must be an id in GemIds.
            Ac(LootCatalog.Tables.Where(t => t.FirstKill)
                  .All(t => t.Entries.All(e => GemIds.Contains(e.Id))),
               "first-kill tables hold uncut gems and chisels only");
            Ac(LootCatalog.Tables.Where(t => t.FirstKill)
                  .All(t => t.Entries.All(e => e.Id != "PT_GemPatternChisel")),
               "no chisels in the guarantees (owner 08.12.2026)");
            // Forget clears earlier grants for this player, so Give below behaves as a first kill.
            FirstKillGifts.Forget(p, "Eikthyr");
            FirstKillGifts.Forget(p, "Dragon");
            // The drop itself: blanks of the kill's level, this player, on the ground.
            var spot = p.transform.position + p.transform.forward * 3f;
            var got = FirstKillGifts.Give(p, "Eikthyr", spot, 5);
            // Names are sorted so the ordered comparison with the alphabetical pair below holds
            // whatever order Give returns.
            var names = got.Select(i => i.m_dropPrefab.name).OrderBy(n => n).ToList();
            yield return W(0.5f);
            // Counts gem drops within 4 units of the drop spot after half a second, so the ground
            // count matches what this Give placed.
            var ground = UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None)
                            .Where(d => Vector3.Distance(d.transform.position, spot) < 4f
                                        && FirstKillGifts.IsGem(d)).ToList();
            Ac(names.SequenceEqual(new[] { "PT_GemUncutSupport", "PT_GemUncutTrigger" }) && ground.Count == 2
                  && ground.All(d => PersonalDrops.Owner(d.m_itemData) == p.GetPlayerID()),
               string.Format("Eikthyr's first kill: a support and a trigger blank on the ground, left for this character: {0}; on the ground {1}",
                             string.Join(AgComma, names), ground.Count));
            // Repeating the same boss and level for the same player must return nothing.
            Ac(FirstKillGifts.Give(p, "Eikthyr", spot, 5).Count == 0, "the second kill gives no guarantee");
            // Ownership: the drop wears the mark, so another character may not pick it up.
            if (ground.Count > 0)
            {
                var d0 = ground[0];
                // Overwrites the owner mark with another id, and Save stores it on the drop, so
                // the pickup must be refused.
                d0.m_itemData.m_customData["pt.loot.for"] = "12345";
                d0.Save();
                Ac(!p.Pickup(d0.gameObject, false, false), "another player's drop is not picked up");
                // Restores this player's id before the second pickup, which must succeed.
                d0.m_itemData.m_customData["pt.loot.for"] = p.GetPlayerID().ToString();
                d0.Save();
                var took = p.Pickup(d0.gameObject, false, false);
                yield return W(0.3f);
                // After pickup every inventory item must report owner 0, which shows the mark is
                // stripped on pickup.
                Ac(took
                      && p.GetInventory().GetAllItems().Any(i => PassiveTree.Gems.GemItems.IsUncut(i))
                      && p.GetInventory().GetAllItems().All(i => PersonalDrops.Owner(i) == 0L),
                   string.Format("own drop picked up ({0}), the mark gone", took));
            }
            // Clears leftover gem drops so the next count near the spot starts from zero.
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None)
                                  .Where(d => FirstKillGifts.IsGem(d)))
                d.m_nview?.Destroy();
            // Moder at level 120: the effect and support blanks come out at the level's rank.
            var high = FirstKillGifts.Give(p, "Dragon", spot, 120);
            // The expected quality comes from RankForLevel, so the check follows any change to the
            // rank scale.
            var want = PassiveTree.Gems.GemItems.RankForLevel(120);
            Ac(high.Count == 2 && high.All(i => PassiveTree.Gems.GemItems.IsUncut(i) && i.m_quality == want),
               string.Format("Moder at level 120: effect and support blanks at rank {0}: ", want)
                  + string.Join(AgComma, high.Select(i => i.m_dropPrefab.name + " r" + i.m_quality)));
            yield return W(0.3f);
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None)
                                  .Where(d => FirstKillGifts.IsGem(d)))
                d.m_nview?.Destroy();

            // The REAL path: kill a main boss for this player, see their things.
            Clear(p);
            FirstKillGifts.Forget(p, "Eikthyr");
            // Remembers whether the world already had the key, so the cleanup below removes only a
            // key this test caused.
            var hadKey = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
            var prefab = ZNetScene.instance.GetPrefab("Eikthyr");
            // A real boss spawned 6 units ahead and given 1.5 s to settle before the hit.
            var boss = UnityEngine.Object.Instantiate(prefab,
                p.transform.position + p.transform.forward * 6f, Quaternion.identity).GetComponent<Character>();
            yield return W(1.5f);
            var hit = new HitData();
            // Ten million generic damage is meant to kill in one hit, so the drop comes from the
            // normal death path.
            hit.m_damage.m_damage = 10000000f;
            hit.m_point = boss.transform.position;
            hit.SetAttacker(p);
            boss.Damage(hit);
            List<ItemDrop> mine = null;
            // Polls every 0.25 s for up to 6 s of game time and stops early once two gems owned by
            // this player appear.
            float until = Time.time + 6f;
            while (Time.time < until)
            {
                mine = UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None)
                    .Where(d => FirstKillGifts.IsGem(d) && PersonalDrops.Owner(d.m_itemData) == p.GetPlayerID()).ToList();
                if (mine.Count >= 2) break;
                yield return W(0.25f);
            }
            var mNames = mine.Select(d => d.m_itemData.m_dropPrefab.name).ToList();
            Ac(boss == null || boss.IsDead(), "the test Eikthyr died");
            // Also requires the player's unique key for this boss's gift, which shows the grant
            // was recorded and not only dropped.
            Ac(mNames.Contains("PT_GemUncutTrigger") && mNames.Contains("PT_GemUncutSupport")
               && p.HaveUniqueKey("pt_loot_firstkill_eikthyr-first-gems"),
               "a real kill of Eikthyr left its guarantee for this character: " + string.Join(AgComma, mNames));
            foreach (var d in mine) d.m_nview?.Destroy();
            if (!hadKey) ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            // The rates, measured with drops simulated: nothing spawns.
            LootDrops.Simulating = true;
            try
            {
                var pos = p.transform.position;
                // The repeat-kill rate as Eikthyr and Fader drop: 25 % plus the currency share.
                float hostile = Trials(i => LootDrops.KillContext(p, "boss", "t" + i, pos,
                        Heightmap.Biome.Meadows, 5, 0, "Eikthyr"), 3000);
                float deep = Trials(i => LootDrops.KillContext(p, "boss", "t" + i, pos,
                        Heightmap.Biome.AshLands, 250, 0, "Fader"), 3000);
                Ac(hostile > 0.25f && hostile < 0.40f, string.Format(
                    "Eikthyr's repeat kill: {0:0.###} gems per kill (25% table + the currency share)", hostile));
                Ac(deep > 0.25f && deep < 0.40f, string.Format(
                    "Fader's repeat kill: {0:0.###} gems per kill (the same 25%: the rank grows, not the chance)", deep));
                var chest = Trials(i =>
                {
                    // The chest name is set on the context after ChestContext builds it. The
                    // 4000-chest rate must fall between 0.08 and 0.16.
                    var c = LootDrops.ChestContext(p, false, Heightmap.Biome.Meadows, pos, "c" + i);
                    c.Chest = "TreasureChest_meadows";
                    return c;
                }, 4000);
                Ac(chest > 0.08f && chest < 0.16f, string.Format(
                    "a world chest: {0:0.###} gems per chest (8% + the currency share, was ~0.022)", chest));
            }
            finally { LootDrops.Simulating = false; }
            // Forgets the grants again, so this player can receive these first-kill gifts on a
            // later run.
            FirstKillGifts.Forget(p, "Eikthyr");
            FirstKillGifts.Forget(p, "Dragon");
            Clear(p);
            Line("  firstkill1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
