/*
 * Drives real gameplay in scripted checks and writes one line per pass or fail. Each coroutine
 * step follows the same order: it starts error capture and zeroes its failure counter, clears the
 * player and applies its own modifier rows, then yields through timed waits while it equips,
 * spawns, attacks or casts. At the end it clears and restores the rows and prints a summary with
 * the captured errors. One step installs temporary Harmony patches that share the static fields
 * f18Hold and f18Shots with the coroutine, and removes them in a finally block. FxVelocity,
 * FixCheck and Fx2 rely on the same kind of shared static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;
using static PassiveTree.L;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Checks the star-kill reward counter first, then the ring it pays, then the granted swarm
        /// spell on a sword and on bare hands. The stored progress string reads as payouts/stars:
        /// "0/55" before the payout and "1/0" after it. Any failed check counts in acBad, and the
        /// run carries on.
        /// </summary>
        static IEnumerator FirstSwarmStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            // Drops any stored progress so the star totals below start from zero, whatever an
            // earlier run left behind.
            p.m_customData.Remove("pt.loot.star-kills.first-swarm");
            var dropped = new List<ItemDrop.ItemData>();
            var star = new LootDrops.Context
            {
                Gate = p,
                Source = "elite",
                Creature = "Greyling",
                Level = 1,
                Stars = 5,
                EventId = "test-first-swarm"
            };
            // Eleven 5-star Greyling kills make 55 stars, which is still under the threshold, so
            // nothing drops.
            for (int kill = 0; kill < 11; kill++)
                StarKillRewards.Award(star, dropped);
            Ac(dropped.Count == 0 && p.m_customData.TryGetValue("pt.loot.star-kills.first-swarm", out string progress) && progress == "0/55", "55 stars accumulate on this player");
            star.Creature = "Boar"; //a kill with no configured reward adds nothing
            StarKillRewards.Award(star, dropped);
            Ac(dropped.Count == 0 && p.m_customData["pt.loot.star-kills.first-swarm"] == "0/55", "unlisted enemies add no stars");
            star.Creature = "Greydwarf";
            // A listed creature with zero stars must leave the 55 untouched.
            star.Stars = 0;
            StarKillRewards.Award(star, dropped);
            Ac(dropped.Count == 0 && p.m_customData["pt.loot.star-kills.first-swarm"] == "0/55", "unstarred enemies add no stars");
            star.Stars = 5;
            // 55 + 5 = 60 stars crosses the threshold, so this kill is expected to pay the ring,
            // set the payout count to 1 and reset the stars to 0.
            StarKillRewards.Award(star, dropped);
            Ac(dropped.FirstOrDefault()?.m_dropPrefab?.name == "PT_Unique_RingFirstSwarm" && p.m_customData["pt.loot.star-kills.first-swarm"] == "1/0", "Greydwarf at the threshold pays the ring at level 1 and resets the counter");
            dropped.Clear();
            // Searches for the first id whose seeded double is at least 0.005, so the roll cannot
            // pay by luck. The expected outcome depends on the award seeding the same way from id
            // + ":first-swarm". First throws if none of the 10000 ids qualify.
            star.EventId = Enumerable.Range(0, 10000).Select(i => "first-swarm-repeat-" + i)
                .First(id => new System.Random(LootDrops.SeedOf(id + ":first-swarm")).NextDouble() >= 0.005);
            star.Stars = 80;
            StarKillRewards.Award(star, dropped);
            // Once the one guarantee has paid, extra stars are expected to leave the counter at
            // "1/0".
            Ac(dropped.Count == 0 && p.m_customData["pt.loot.star-kills.first-swarm"] == "1/0", "80 more stars give no second guarantee");
            // Does the reverse search: it picks an id whose seeded roll falls under 0.005, so the
            // random path is expected to pay.
            star.EventId = Enumerable.Range(0, 10000).Select(i => "first-swarm-repeat-" + i)
                .First(id => new System.Random(LootDrops.SeedOf(id + ":first-swarm")).NextDouble() < 0.005);
            star.Stars = 0;
            StarKillRewards.Award(star, dropped);
            Ac(dropped.Count == 1 && p.m_customData["pt.loot.star-kills.first-swarm"] == "1/0", "after the guarantee, even an unstarred kill can win the random roll");
            // Removes the progress key again so that later runs start clean.
            p.m_customData.Remove("pt.loot.star-kills.first-swarm");
            GemDef gem = GemGrants.Of(Stat.FirstSwarm);
            Ac(gem != null && gem.IsGranted && gem.IsCastSpell, "the unique's granted spell is in the gem catalogue");
            ItemDrop.ItemData ring = Give(p, "PT_Unique_RingFirstSwarm");
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            // The ring's envelope must hold an affix with a FirstSwarm mod. A null envelope counts
            // as a failure through the ?? false.
            Ac(ring != null && sword != null && (GearEnvelope.Of(ring)?.Affixes.Any(a => a.Mods.Any(m => m.Stat == (int)Stat.FirstSwarm)) ?? false), "the actual ring carries the grant");
            // Stops early but still clears the player and prints the summary, so the missing item
            // shows up as failures instead of null dereferences.
            if (ring == null || sword == null || gem == null) { Clear(p); Rows(); Line("  firstswarm: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop()); yield break; }
            // Builds a fresh board with every cell unlocked so the granted gem can be moved into
            // any open cell. The board is installed before the invalidate and scheme-change calls
            // so that they act on it.
            BoardState board = BoardState.Fresh();
            foreach (Cell slot in GemBoard.Cells)
                board.Unlocked.Add(slot.Id);
            GemPlayer.TestSet(board);
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            Ac(Gear.UtilitySlots.PutRing(p, ring), "equip the unique through the ring slot");
            yield return Wield(p, sword, 4f);
            yield return W(0.5f);
            string instance = GemPlayer.State.Cells.FirstOrDefault(kv => kv.Value.Def == gem).Key;
            // Takes the first cell that is open and empty. A non-null return from Move is treated
            // as failure, which leaves cell null and makes the check on the sword fail.
            string cell = GemBoard.Cells.FirstOrDefault(c => GemPlayer.State.IsOpen(c.Id) && GemPlayer.State.At(c.Id) == null)?.Id;
            if (instance == null || cell == null || GemPlayer.Move(instance, cell) != null) cell = null;
            // Gives the sword's hand up to 3 s to pick up the gem before the check.
            yield return SpWait(() => SpellGems.HandFor(sword)?.Def == gem, 3f);
            Ac(cell != null && SpellGems.CastsBy(sword, gem.Id, Progress.Current.Stats), "the granted spell occupies the sword's alternate attack");
            // Empties the hand so the unarmed weapon becomes current. AltAttacks.Refresh then
            // rebuilds the alternate attacks for it.
            p.UnequipItem(sword);
            yield return W(0.3f);
            AltAttacks.Refresh();
            ItemDrop.ItemData bare = p.m_unarmedWeapon?.m_itemData;
            yield return SpWait(() => SpellGems.IsHand(bare?.m_shared?.m_secondaryAttack), 3f);
            Gems.Node bareHand = SpellGems.HandFor(bare);
            Ac(p.GetCurrentWeapon() == bare && bareHand?.Def == gem && SpellGems.IsHand(bare?.m_shared?.m_secondaryAttack), "the granted spell occupies the bare-hand alternate attack");
            if (bareHand?.Def == gem)
            {
                // Records max stamina before the cast so that the stamina the swarm reserves can
                // be read as the drop. That drop must match StaminaHeld within 0.6.
                float before = p.GetMaxStamina();
                Ac(p.StartAttack(null, true), "start the actual bare-hand alternate attack");
                yield return SpWait(() => FirstSwarm.Active(p).Count > 0, 5f);
                List<Character> swarm = FirstSwarm.Active(p);
                // Expects exactly four mosquitoes, a positive stamina reserve, and near-zero Total
                // and HealthHeld reserves.
                Ac(swarm.Count == 4 && Mathf.Abs(before - p.GetMaxStamina() - MinionReserve.StaminaHeld) < 0.6f && MinionReserve.StaminaHeld > 0f && MinionReserve.Total < 0.01f && MinionReserve.HealthHeld < 0.01f, "four mosquitoes hold only stamina");
                Ac(swarm.All(c => c.GetMaxHealth() >= 11f && !BaseAI.IsEnemy(c, p) && !BaseAI.IsEnemy(p, c)), "uncorrupted mosquitoes start with health and stay friendly");
                ItemDrop sting = ObjectDB.instance.GetItemPrefab("PT_FirstSwarmSting")?.GetComponent<ItemDrop>();
                ItemDrop flint = ObjectDB.instance.GetItemPrefab("KnifeFlint")?.GetComponent<ItemDrop>();
                // The expected sting pierce is half the flint knife's total base damage. For
                // example, a total of 10 would give 5.
                float stingPierce = 0.5f * (flint?.m_itemData.m_shared.m_damages.GetTotalDamage() ?? 0);
                Ac(sting != null && stingPierce > 0 && Mathf.Approximately(sting.m_itemData.m_shared.m_damages.m_pierce, stingPierce), $"the base sting deals {stingPierce:0.##} pierce, half a flint knife's base damage");
                ItemDrop grantedDrop = ObjectDB.instance.GetItemPrefab(gem.PrefabId)?.GetComponent<ItemDrop>();
                var card = GemText.Card(grantedDrop?.m_itemData);
                // The value of the card's metric row whose label, tags stripped, reads as the id's text.
                string iqu(string id, string label) => card?.Metrics.FirstOrDefault(m => Plain(m.Key) == L.Id(id, label)).Value;
                // Formats the sting value with "0.##" and L.Numbers so it compares equal to the
                // text on the card. An empty Requires means the card shows no casting restriction.
                Ac(card != null && iqu("gem.metric.swarm-mosquito-health", "Mosquito health") == "12" && iqu("gem.metric.swarm-sting-pierce", "Sting pierce damage") == stingPierce.ToString("0.##", L.Numbers) && string.IsNullOrEmpty(card.Requires), "the card shows rank-one health, the real sting damage and unrestricted hand casting");
                // At rank 2, health is 12 × 1.18 = 14.16 and the sting is 1.12 × its base value.
                Ac(Mathf.Approximately(FirstSwarm.HealthAt(2), 14.16f) && Mathf.Approximately(FirstSwarm.StingAt(2), stingPierce * 1.12f), "the card's base values scale with the mosquito's rank");
                Ac(FirstSwarm.Limit(new StatSet()) == 4, "base skill limit is four");
                StatSet limited = new StatSet();
                limited.AddAll(new[] { new Mod(Stat.Limit, 1, false) { Form = Form.Flat } });
                // One flat Limit point raises the count from 4 to 6, so each point adds two
                // mosquitoes.
                Ac(FirstSwarm.Limit(limited) == 6, "one global skill limit gives two extra mosquitoes");
                ItemDrop.ItemData worn = Gear.UtilitySlots.Rings(p).FirstOrDefault(r => r.m_dropPrefab.name == "PT_Unique_RingFirstSwarm");
                Ac(worn != null, "the generated ring remains in a ring slot");
                if (worn == null) yield break;
                // Forces the Implicit outcome, and Random(74) makes the roll repeatable. The
                // ring's new implicit must have a Ref that starts with "FirstSwarmHostile|".
                ItemCorruption.Forced = ItemCorruption.Outcome.Implicit;
                Ac(ItemCorruption.Corrupt(worn, new System.Random(74), true) == ItemCorruption.Outcome.Implicit && ItemCorruption.UniqueImplicits(worn).Any(r => r.Ref != null && r.Ref.StartsWith("FirstSwarmHostile|")), "the actual corruption outcome rolls the ring's own implicit");
                yield return W(0.6f);
                // After the corruption the player treats the mosquito as an enemy, but the
                // mosquito must not treat the player as one.
                Ac(swarm.Count > 0 && BaseAI.IsEnemy(p, swarm[0]) && !BaseAI.IsEnemy(swarm[0], p), "the corruption is hostile only in the owner's targeting direction");
                if (swarm.Count > 0)
                {
                    // 1000 blunt from a player hit, with the player set as attacker, so the damage
                    // counts as coming from the owner.
                    HitData hit = new HitData { m_point = swarm[0].GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
                    hit.m_damage.m_blunt = 1000;
                    hit.SetAttacker(p);
                    swarm[0].Damage(hit);
                    yield return W(0.3f);
                    Ac(swarm[0] == null || swarm[0].IsDead(), "the owner's physical hit can kill an enemy-marked mosquito");
                }
                // The same PutRing call that equipped the ring is expected here to take it out of
                // the ring slot.
                Ac(Gear.UtilitySlots.PutRing(p, worn), "move the worn ring back to the backpack");
                yield return W(1.2f);
                // After 1.2 s the swarm must be gone and the stamina reserve released.
                Ac(FirstSwarm.Active(p).Count == 0 && MinionReserve.StaminaHeld < 0.01f, $"unequipping dismisses the swarm ({FirstSwarm.Active(p).Count} left) and returns stamina ({MinionReserve.StaminaHeld:0.#} held)");
            }
            Clear(p);
            Rows();
            Line("  firstswarm: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Has the shape of a Harmony prefix on Player.SetControls. While f18Hold is set, it forces
        /// attackHold for the local player only, which acts like a held attack button.
        /// </summary>
        static void F18Ctl(Player __instance, ref bool attackHold)
        {
            if (f18Hold && __instance == Player.m_localPlayer) attackHold = true;
        }

        /// <summary>
        /// Postfix that counts each projectile burst fired by the local player's attack into
        /// f18Shots.
        /// </summary>
        static void F18Shot(Attack __instance)
        {
            if (__instance != null && __instance.m_character == Player.m_localPlayer) f18Shots++;
        }

        static IEnumerator Fix1018a(Player p)
        {
            ErrStart();
            // Uses its own Harmony id so that UnpatchSelf removes only these two patches.
            // Priority.Last makes the prefix run after other prefixes, so its attackHold value is
            // the last one set.
            HarmonyLib.Harmony patches = new HarmonyLib.Harmony("pov.selftest.fix1018a");
            try
            {
                try
                {
                    patches.Patch(HarmonyLib.AccessTools.Method(typeof(Player), "SetControls"),
                        prefix: new HarmonyLib.HarmonyMethod(typeof(SelfTest), nameof(F18Ctl)) { priority = HarmonyLib.Priority.Last });
                    patches.Patch(HarmonyLib.AccessTools.Method(typeof(Attack), "FireProjectileBurst"),
                        postfix: new HarmonyLib.HarmonyMethod(typeof(SelfTest), nameof(F18Shot)) { priority = HarmonyLib.Priority.Last });
                }
                catch (Exception e) { Line("  ! patches: " + e.Message); }
                yield return Safe("t1089 altar of power on the map", F18Altar(p));
                Rows(); Clear(p);
                p.SetGodMode(true);
                yield return Safe("t1100/t1096 ice shards stop on release", F18IceShards(p));
            }
            finally
            {
                // The hold flag is cleared before unpatching, so a later install of the prefix
                // does not start out holding.
                f18Hold = false;
                patches.UnpatchSelf();
                Rows();
            }
            Line("  errors: " + ErrStop());
            // Writes the collected log next to ntBase. A write failure is swallowed so that it
            // never fails the run.
            try { File.WriteAllText(ntBase + "-fix1018a.txt", nt.ToString()); } catch { }
        }

        /// <summary>
        /// Has a Harmony postfix shape. When fxMoving is set and the local player's velocity is
        /// under 1 m/s (sqrMagnitude &lt; 1), it reports forward × 5 m/s instead.
        /// </summary>
        static void FxVelocity(Character __instance, ref Vector3 __result)
        {
            if (!fxMoving || __instance != Player.m_localPlayer || __result.sqrMagnitude >= 1f) return;
            __result = __instance.transform.forward * 5f;
        }

        static void FixCheck(bool ok, string text)
        {
            // Adds each failure to fxBad so the caller can print a total, and logs every result
            // with a PASS or FAIL prefix.
            if (!ok) fxBad++;
            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }

        /// <summary>
        /// Uses the invariant culture with up to three decimals, so 1.23456 becomes "1.235" and 2
        /// becomes "2".
        /// </summary>
        static string Fx2(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        // Counts only the global keys this mod owns.
        static int PovGlobal(ZoneSystem zs)
        {
            // Returns 0 when none of the world's global keys pass WorldKeys.Owns.
            return zs.m_globalKeys.Count(k => WorldKeys.Owns(k));
        }
    }
}
