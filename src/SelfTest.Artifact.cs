/*
 * Runs a coroutine self-test against a live player in the arena, section by section. Each section
 * sets tree rows with Rows and waits with W for them to apply. It then reads game values or calls
 * game methods, some of them private ones reached through HarmonyLib reflection, and reports each
 * result through FixCheck. The failure count fxBad is zeroed at the start and read in the closing
 * summary, and ErrStart is paired with ErrStop there, so both cover the whole run. Each section
 * puts back what it changed before the next begins: config entries, Rested's fields, the movement
 * controller, the velocity patch, the subclass allowance and the items it handed out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Checks for fix1111: the point and dungeon count settings, the extra fish chance from Rested
        /// charges, the Rune Bulwark, reduced stamina cost while moving, construct durability on a living weapon,
        /// sigils and corrupted sockets.</summary>
        static IEnumerator RunsFix(Player p)
        {
            // Starts the error capture that ErrStop closes in the final summary line, so the
            // reported errors cover every section below.
            ErrStart();
            // Zeroed here so the summary at the end counts only failures from this run.
            fxBad = 0;
            Clear(p);
            // Starts from an empty row set so mods left by earlier checks do not leak into the
            // readings below.
            Rows(Array.Empty<Mod>());
            p.SetGodMode(true);
            // The checks below run only once the player has reached the arena, since ToArena is
            // yielded as a nested coroutine.
            yield return ToArena(p);

            // t2208: the chosen Eureka count and dungeon counts survive the next launch.
            int ptsDefault = Plugin.EurekaPoints.Value, dgsDefault = Plugin.MaxDungeonsCounted.Value,
                runesDefault = Plugin.MaxRunesCounted.Value, kindDefault = Plugin.DungeonsPerKind.Value,
                verWas = Plugin.ConfigVersion.Value;
            // These values are saved above and written back once the two migration checks are
            // done.
            Plugin.EurekaPoints.Value = 20; Plugin.MaxDungeonsCounted.Value = 50;
            Plugin.MaxRunesCounted.Value = 50; Plugin.DungeonsPerKind.Value = 10;
            // With the version already at 36, MoveOldPointDefaults is expected to leave all four
            // chosen numbers as they are.
            Plugin.ConfigVersion.Value = 36;
            Plugin.MoveOldPointDefaults();
            FixCheck(Plugin.EurekaPoints.Value == 20 && Plugin.MaxDungeonsCounted.Value == 50
                && Plugin.MaxRunesCounted.Value == 50 && Plugin.DungeonsPerKind.Value == 10,
                $"t2208 chosen numbers survive the next launch: Eureka {Plugin.EurekaPoints.Value}, dungeons counted {Plugin.MaxDungeonsCounted.Value}, runestones {Plugin.MaxRunesCounted.Value}, per kind {Plugin.DungeonsPerKind.Value} (expected 20, 50, 50, 10)");
            // Marking the file as version 35 makes the same call act as on an older file. The
            // check expects 20, 50, 50 and 10 to become 10, 36, 80 and 8, and the version to end
            // at 36.
            Plugin.ConfigVersion.Value = 35;
            Plugin.MoveOldPointDefaults();
            FixCheck(Plugin.EurekaPoints.Value == 10 && Plugin.MaxDungeonsCounted.Value == 36
                && Plugin.MaxRunesCounted.Value == 80 && Plugin.DungeonsPerKind.Value == 8
                && Plugin.ConfigVersion.Value == 36,
                $"t2208 a file from before the move goes once: Eureka {Plugin.EurekaPoints.Value}, dungeons {Plugin.MaxDungeonsCounted.Value}, runestones {Plugin.MaxRunesCounted.Value}, per kind {Plugin.DungeonsPerKind.Value}, version {Plugin.ConfigVersion.Value} (expected 10, 36, 80, 8, 36)");

            // t2208: the same number goes into the running game.
            Plugin.EurekaPoints.Value = 20;
            // Eureka.Cap is read straight after the entry is set, so the check shows the cap
            // follows the entry without a restart.
            FixCheck(Plugin.EurekaPoints.Value == 20 && Eureka.Cap == 20,
                $"t2208 Eureka points set to 20 hold in play: entry {Plugin.EurekaPoints.Value}, cap {Eureka.Cap}");
            // Restores the values saved before the checks, ConfigVersion included, so the player's
            // settings end as they started.
            Plugin.EurekaPoints.Value = ptsDefault; Plugin.MaxDungeonsCounted.Value = dgsDefault;
            Plugin.MaxRunesCounted.Value = runesDefault; Plugin.DungeonsPerKind.Value = kindDefault;
            Plugin.ConfigVersion.Value = verWas;

            // t2218: extra fish chance per Rested charge.
            Traverse rested = Traverse.Create(typeof(Rested));
            // Rested's private static fields are read by name through Traverse and written back
            // after the fish checks.
            int stacksWas = rested.Field<int>("stacks").Value;
            float seenWas = rested.Field<float>("seen").Value;
            // A row value of 0.010 is 1% extra fish chance per Rested charge.
            Rows(new[] { new Mod(Stat.RestedFishPerStack, 0.010f) });
            yield return W(0.2f);
            // FreezeRested is given 0 charges and then 39. The check reads Rested.Points rather
            // than assuming 39, so with 39 points the expected chance is 0.01 x 39 = 0.39.
            FreezeRested(0, rested);
            float fxZero = Fishing.ExtraChance();
            FreezeRested(39, rested);
            float fxOn = Fishing.ExtraChance();
            // The charges > 0 term makes the check fail if the 39 charges did not take, instead of
            // passing on 0 = 0.
            float charges = Rested.Points;
            FixCheck(Mathf.Approximately(fxZero, 0f) && charges > 0f && Mathf.Abs(fxOn - 0.01f * charges) < 0.0001f,
                "t2218 extra fish chance per Rested charge: 0 charges " + Fx2(fxZero) + ", 39 charges " + Fx2(fxOn)
                + " (expected 0 and 0.01 x " + Fx2(charges) + " = " + Fx2(0.01f * charges) + ")");

            // At 5% per charge and 39 points the check expects at least floor(0.05 x 39) =
            // floor(1.95) = 1 extra fish.
            Rows(new[] { new Mod(Stat.RestedFishPerStack, 0.050f) });
            yield return W(0.2f);
            FreezeRested(39, rested);
            // Landed is a non-public static method, so it is found by name and later invoked with
            // a null target and (player, catch) as arguments.
            MethodInfo landed = AccessTools.Method(typeof(Fishing), "Landed");
            GameObject fishPrefab = ZNetScene.instance.GetPrefab("Fish1");
            Inventory inv = p.GetInventory();
            // Counted before the catch so the difference below holds only the fish1 items added by
            // this call.
            int fishBefore = inv.CountItems("$animal_fish1");
            Fishing.Catch caught = new Fishing.Catch { Name = "Fish1", Prefab = fishPrefab,
                Item = fishPrefab != null ? fishPrefab.GetComponent<ItemDrop>()?.m_itemData : null };
            // If the method or the prefab is missing, the call is skipped and the check below
            // fails, because it requires both to be non-null.
            if (landed != null && fishPrefab != null)
            {
                landed.Invoke(null, new object[] { p, caught });
            }
            yield return W(0.3f);
            int extra = inv.CountItems("$animal_fish1") - fishBefore;
            FixCheck(
                landed != null && fishPrefab != null && extra >= Mathf.FloorToInt(0.05f * Rested.Points),
                $"t2218 a catch with 39 Rested charges and 5% per charge lands {extra} extra fish (expected at least {Mathf.FloorToInt(0.05f * Rested.Points)})");
            // ToList copies the matches first so the inventory is not changed while it is being
            // enumerated.
            foreach (ItemDrop.ItemData junk in inv.GetAllItems().Where(i => i.m_shared.m_name == "$animal_fish1").ToList())
            {
                inv.RemoveItem(junk);
            }
            // Dropping the node and pinning 39 charges again checks that the charges alone give no
            // extra chance.
            Rows(Array.Empty<Mod>());
            yield return W(0.2f);

            FreezeRested(39, rested);
            FixCheck(Mathf.Approximately(Fishing.ExtraChance(), 0f),
                "t2218 without the node: " + Fx2(Fishing.ExtraChance()) + " (expected 0)");

            // Puts back the Rested state saved before the fish checks.
            rested.Field("stacks").SetValue(stacksWas);
            rested.Field("seen").SetValue(seenWas);

            // t2225: Rune Bulwark: endurance holds while the shield is up and not once it is broken;
            // health endurance is unchanged.
            Rows(new[] { new Mod(Stat.SteadfastReductionPct, 0.30f), new Mod(Stat.SteadfastThresholdFlat, 100f),
                new Mod(Stat.SteadfastRuneThreshold, 1f), new Mod(Stat.ShieldFlat, 1f) { Form = Form.Flat } });
            // The wait lets the rune threshold and shield rows reach Progress.Current.Stats before
            // they are read.
            yield return W(0.6f);
            StatSet bulwark = Progress.Current.Stats;
            float limit = EnergyShield.Max;
            float red = Endurance.Reduction(bulwark);
            p.SetHealth(p.GetMaxHealth());
            // With the shield broken to 0, endurance must be off, so a blow of 50 passes through
            // whole.
            EnergyShield.Current = 0f;
            bool softOff = !Endurance.Active(p, bulwark);
            float softBlow = Endurance.DamageAfter(p, bulwark, 50f);
            // With the shield full, endurance must be on and the blow is cut by the reduction:
            // with a reduction of 0.3, 50 becomes 35.
            EnergyShield.Current = limit;
            bool runeOn = Endurance.Active(p, bulwark);
            float runeBlow = Endurance.DamageAfter(p, bulwark, 50f);
            FixCheck(limit > 0f && softOff && Mathf.Approximately(softBlow, 50f),
                $"t2225 Rune Bulwark, shield {Fx2(limit)} broken to 0: endurance off ({!softOff}), blow 50 -> {Fx2(softBlow)} (expected off, 50)");
            FixCheck(runeOn && Mathf.Abs(runeBlow - 50f * (1f - red)) < 0.01f,
                $"t2225 Rune Bulwark, shield {Fx2(limit)} of {Fx2(limit)}, below the threshold: on ({runeOn}), blow 50 -> {Fx2(runeBlow)} (expected {Fx2(50f * (1f - red))})");

            // The same reduction and threshold without the rune row check that endurance based on
            // health still works as before.
            Rows(new[] { new Mod(Stat.SteadfastReductionPct, 0.30f), new Mod(Stat.SteadfastThresholdFlat, 100f),
                new Mod(Stat.MaxHealthFlat, 400f) });
            yield return W(0.6f);
            StatSet steadfast = Progress.Current.Stats;
            red = Endurance.Reduction(steadfast);
            // At 50 hp, under the 100 threshold, endurance must be active.
            p.SetHealth(50f);
            bool healthLow = Endurance.Active(p, steadfast);
            // At 120 hp, the first 20 of a 50 blow bring health down to the 100 threshold
            // unreduced and the other 30 are reduced. With a reduction of 0.3 that gives 20 + 21 =
            // 41.
            p.SetHealth(120f);
            float healthBlow = Endurance.DamageAfter(p, steadfast, 50f);
            FixCheck(healthLow && Mathf.Abs(healthBlow - (20f + 30f * (1f - red))) < 0.01f,
                $"t2225 health endurance unchanged: on at 50 hp ({healthLow}); at 120 hp a blow of 50 -> {Fx2(healthBlow)} (expected {Fx2(20f + 30f * (1f - red))})");
            // Health goes back to full so the later sections start from a known state.
            p.SetHealth(p.GetMaxHealth());

            // t2233: the run cost rows. The controller is switched off first and a run is read
            // from the character's velocity.
            {
                // The controller is disabled so player input cannot change movement during the
                // measurement. Its previous enabled state is restored after the run checks.
                PlayerController moveCtl = p.GetComponent<PlayerController>();
                bool moveOn = moveCtl != null && moveCtl.enabled;
                if (moveCtl != null) moveCtl.enabled = false;
                // A Moving gate with a threshold of 0; each of the three cost rows below carries
                // it.
                Gate running = new Gate(Condition.Moving, 0f);
                ItemDrop.ItemData sword = GiveRaw(p, "SwordIron");
                ItemDrop.ItemData pick = GiveRaw(p, "PickaxeIron");
                // GetAttackStamina is non-public and is passed to MeasureRun so it can price a
                // swing of each weapon.
                MethodInfo staminaOf = AccessTools.Method(typeof(Attack), "GetAttackStamina");
                // Slots, as the log lines read them: 0 cost row sum, 1 tree SE run modifier, 2
                // drain of 10, 3 stamina used per second, 4 sword swing, 5 pickaxe swing.
                float[] still = new float[6]; float[] ran = new float[6];

                // The patch is made under its own Harmony id so UnpatchSelf below removes only
                // this test's postfix.
                Harmony fix1111Gate = new Harmony("pov.selftest.fix1111");
                // What a run stands on is the character's velocity, so GetVelocity gets a postfix
                // for the length of the test.
                fxMoving = true;
                // If the patch fails, the error is logged and the runs are still measured, so the
                // checks report the outcome.
                try { fix1111Gate.Patch(AccessTools.Method(typeof(Character), "GetVelocity"), null, new HarmonyMethod(typeof(SelfTest), nameof(FxVelocity))); }
                catch (Exception e) { Line("  ! velocity patch: " + e.Message); }

                // The start position is kept only to log how far the body moved during the bare
                // run.
                Vector3 movedFrom = p.transform.position;
                yield return MeasureRun(p, sword, pick, staminaOf, Array.Empty<Mod>(), still);
                Line("  t2233 the body moved " + Fx2((p.transform.position - movedFrom).magnitude)
                    + " m during the bare run; moving now: " + Conditions.Active(new Gate(Condition.Moving, 0f)));
                // Three rows of -5%, -5% and -12.5% sum to -22.5%, so running cost is expected at
                // 1 - 0.225 = 0.775 of the bare run.
                yield return MeasureRun(p, sword, pick, staminaOf, new[] { new Mod(Stat.CostPct, -0.05f) { Gates = new[] { running } },
                    new Mod(Stat.CostPct, -0.05f) { Gates = new[] { running } },
                    new Mod(Stat.CostPct, -0.125f) { Gates = new[] { running } } }, ran);

                // The flag is cleared and the patch removed straight after measuring, before any
                // results are logged.
                fxMoving = false;
                fix1111Gate.UnpatchSelf();

                Line("  t2233 running without rows: cost row sum " + Fx2(still[0]) + ", tree SE run modifier "
                    + Fx2(still[1]) + ", drain of 10 -> " + Fx2(still[2]) + ", stamina used " + Fx2(still[3]) + "/s");
                Line("  t2233 running with 5% + 5% + 12.5% reduced cost while moving: cost row sum " + Fx2(ran[0])
                    + ", tree SE run modifier " + Fx2(ran[1]) + ", drain of 10 -> " + Fx2(ran[2])
                    + ", stamina used " + Fx2(ran[3]) + "/s");
                // Max keeps the division finite if the bare run used no stamina.
                float ratio = ran[3] / Mathf.Max(0.001f, still[3]);
                // The check needs a row sum within 0.002 of -0.225, a drain ratio within
                // LumClipMax of 0.775 (a drain of 10 becoming about 7.75), and a measured stamina
                // ratio within 0.08 of 0.775.
                FixCheck(Mathf.Abs(ran[0] + 0.225f) < 0.002f && Mathf.Abs(ran[2] / Mathf.Max(0.001f, still[2]) - 0.775f) < LumClipMax
                    && Mathf.Abs(ratio - 0.775f) < 0.08f,
                    "t2233 reduced cost while moving: running stamina x" + Fx2(ratio) + " of the bare run (expected about 0.775: one sum of 22.5%)");

                // The same three rows in one swing count as one sum.
                Line("  t2233 a sword swing while running: " + Fx2(still[4]) + " -> " + Fx2(ran[4])
                    + " stamina, a pickaxe swing " + Fx2(still[5]) + " -> " + Fx2(ran[5]));
                // A swing must also scale by 0.775, the sum applied once; applying it three times
                // would give 1 - 3 x 0.225 = 0.325.
                FixCheck(Mathf.Abs(ran[4] / Mathf.Max(0.001f, still[4]) - 0.775f) < LumClipMax
                    && Mathf.Abs(ran[5] / Mathf.Max(0.001f, still[5]) - 0.775f) < LumClipMax,
                    "t2233 the chipless rows count once in a swing: sword x" + Fx2(ran[4] / Mathf.Max(0.001f, still[4]))
                    + ", pickaxe x" + Fx2(ran[5] / Mathf.Max(0.001f, still[5]))
                    + " (expected 0.775 each; three and four times was 0.325 and 0.1)");
                // Only the two items handed out for this section are removed, and only if they are
                // still in the inventory.
                foreach (ItemDrop.ItemData one in new[] { sword, pick })
                {
                    if (one != null && p.GetInventory().ContainsItem(one))
                    { p.GetInventory().RemoveItem(one); }
                }
                if (moveCtl != null) moveCtl.enabled = moveOn;
            }

            // t2235: 50% increased construct durability raises a living weapon's maximum; a sword
            // in the bag keeps its own.
            string hostReq = Subclasses.GateOf(Subclasses.Find("asc-forge-master"));
            // The previous allowance for the subclass gate is kept and restored at the end of this
            // section.
            bool hostWas = Link.Allowed(hostReq);
            Link.Allow(hostReq, true);
            Inventory inv2 = p.GetInventory();
            int widthRd = inv2.GetWidth();
            Clear(p);
            yield return W(0.3f);
            Mod active = new Mod(Stat.ForgeHost, 1f), eitr = new Mod(Stat.MaxEitrFlat, 1000f);
            Rows(new[] { active, eitr });
            yield return W(1.3f);
            Effects.RecomputeFood(p);
            p.AddEitr(9999f);
            // The tested sword goes in row 0, four columns from the right edge, and that slot is
            // emptied first so AddItem places it there.
            Vector2i hotslot = new Vector2i(widthRd - 4, 0);
            ItemDrop.ItemData atHot = inv2.GetItemAt(hotslot.x, hotslot.y);
            if (atHot != null) { inv2.RemoveItem(atHot); }
            ItemDrop.ItemData swordInraw = inv2.AddItem("SwordIron", 1, 2, 0, p.GetPlayerID(), p.GetPlayerName(), hotslot, false, false, true);
            // A second iron sword at (0, 2) is the comparison item whose maximum must not change.
            ItemDrop.ItemData swordCheap = inv2.AddItem("SwordIron", 1, 2, 0, p.GetPlayerID(), p.GetPlayerName(), new Vector2i(0, 2), false, false, true);
            float wait = 0f;
            // Polls every 0.1 s for up to 6 s for a living host. On timeout it carries on and the
            // AliveCount term fails the check.
            while (wait < 6f && ForgeHost.AliveCount < 1)
            { yield return W(0.1f); wait += 0.1f; }
            // Maximum durability is read before the construct durability row is added, as the base
            // for the comparison.
            float boundOffBase = swordInraw != null ? swordInraw.GetMaxDurability() : 0f;
            float elsewhereBefore = swordCheap != null ? swordCheap.GetMaxDurability() : 0f;
            float drainBefore = ForgeHost.Holds(ForgeHost.SlotOf(swordInraw));
            Rows(new[] { active, eitr, new Mod(Stat.CraftDurabilityPct, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Construct } } });
            yield return W(0.6f);
            float boundOffHot = swordInraw != null ? swordInraw.GetMaxDurability() : 0f;
            float elsewhere = swordCheap != null ? swordCheap.GetMaxDurability() : 0f;
            float drainHot = ForgeHost.Holds(ForgeHost.SlotOf(swordInraw));
            // offHot removes the new 0.5 from the item's total increase, leaving increases from
            // other sources. The expected maximum rescales the base from 1 + off to 1 + off + 0.5:
            // with off 0 and base 200 it becomes 300. Max(0.1) guards the division.
            float offHot = DurabilityAffixes.Increased(swordInraw) - 0.5f, baselineHot = boundOffBase * (1f + offHot + 0.5f) / Mathf.Max(0.1f, 1f + offHot);
            FixCheck(ForgeHost.AliveCount >= 1 && ForgeMaster.LivingWeapon(swordInraw) && Mathf.Abs(boundOffHot - baselineHot) < 0.5f && boundOffHot > boundOffBase,
                $"t2235 50% construct durability: living weapon max durability {Fx2(boundOffBase)} -> {Fx2(boundOffHot)} (expected {Fx2(baselineHot)}), alive {ForgeHost.AliveCount}");
            // The expected value is current durability divided by the forge.drain-per-blocked
            // tunable, for example 300 at 10 per block gives 30.
            float drainAfter = (swordInraw != null ? swordInraw.m_durability : 0f) / Mathf.Max(0.001f, Tunables.Of("forge.drain-per-blocked"));
            FixCheck(Mathf.Approximately(elsewhereBefore, elsewhere) && Mathf.Abs(drainHot - drainAfter) < 0.5f,
                $"t2235 a sword in the bag keeps its maximum ({Fx2(elsewhereBefore)} -> {Fx2(elsewhere)}); the bulwark holds its durability once ({Fx2(drainBefore)} -> {Fx2(drainHot)}, expected {Fx2(drainAfter)})");
            // Clears the rows and waits before removing both swords and restoring the gate
            // allowance.
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(0.5f);
            if (swordInraw != null && inv2.ContainsItem(swordInraw)) { inv2.RemoveItem(swordInraw); }
            if (swordCheap != null && inv2.ContainsItem(swordCheap)) { inv2.RemoveItem(swordCheap); }
            Link.Allow(hostReq, hostWas);

            // Sigils and corrupted sockets (t2240).
            ItemDrop.ItemData sigilBrood = Give(p, "PT_SigilCrimsonBrood");
            ItemDrop.ItemData sigilDevour = Give(p, "PT_SigilOathDevourer");
            ItemDrop.ItemData sigilStorm = Give(p, "PT_SigilFirstStorm");
            foreach (ItemDrop.ItemData blighted in new[] { sigilBrood, sigilDevour })
            {
                // A missing sigil gives an empty line list, so first stays empty and the check
                // fails instead of throwing.
                List<string> lines = blighted != null ? ItemTooltip.AffixProbe(blighted) : new List<string>();
                string first = lines.Count > 0 ? Plain(lines[0]) : "";
                // Both sides go through Plain so the text comparison does not depend on markup.
                FixCheck(blighted != null && first == Plain(ItemSockets.BlightLine),
                    "t2240 " + (blighted != null ? blighted.m_dropPrefab?.name : null) + " tooltip first line: '" + first + "' (expected '" + Plain(ItemSockets.BlightLine) + "')");
            }
            // An ordinary sigil carries no blight.
            List<string> stormLines = sigilStorm != null ? ItemTooltip.AffixProbe(sigilStorm) : new List<string>();
            // Passes only if no tooltip line of the First Storm sigil matches the blight line.
            FixCheck(sigilStorm != null && !stormLines.Any(l => Plain(l) == Plain(ItemSockets.BlightLine)),
                "t2240 an ordinary sigil says nothing about blight");

            // A buckler with three runic/divine sockets and none corrupted refuses the Crimson
            // Brood; with a corrupted socket present it goes into it.
            ItemDrop.ItemData buckler = GiveRaw(p, "ShieldBronzeBuckler");
            // Socket 0 is runic ('r') and sockets 1 and 2 are divine ('d'); none is corrupted.
            for (int i = 0; i < 3; i++) ItemSockets.Add(buckler, i == 0 ? 'r' : 'd');
            // The refusal is asked for anywhere (-1) and over socket 1, and both texts must
            // mention "corrupted".
            string closed = ItemSockets.Refusal(buckler, "PT_SigilCrimsonBrood", -1);
            string closedSlot = ItemSockets.Refusal(buckler, "PT_SigilCrimsonBrood", 1);
            bool closedDenied = !ItemSockets.Insert(buckler, "PT_SigilCrimsonBrood");
            FixCheck(closedDenied && closed.Contains("corrupted") && closedSlot.Contains("corrupted"),
                $"t2240 a buckler with 3 runic/divine sockets refuses the Crimson Brood ({closedDenied}): '{closed}' / over a socket: '{closedSlot}'");

            // A second buckler with one corrupted ('c') socket, found through Kinds.
            ItemDrop.ItemData open = GiveRaw(p, "ShieldBronzeBuckler");
            ItemSockets.Add(open, 'c');
            int corrupted = ItemSockets.Kinds(open).IndexOf('c');
            // If no corrupted socket was made, IndexOf gives -1, this refusal is skipped as an
            // empty string and the checks below fail.
            string stormOnCorrupted = corrupted >= 0 ? ItemSockets.Refusal(open, "PT_SigilFirstStorm", corrupted) : "";
            string stormAnywhere = ItemSockets.Refusal(open, "PT_SigilFirstStorm", -1);
            // The ordinary sigil is tried before the Crimson Brood, while the corrupted socket is
            // still empty, so its refusal cannot come from the socket being taken.
            bool stormInto = ItemSockets.Insert(open, "PT_SigilFirstStorm");
            bool broodInto = ItemSockets.Insert(open, "PT_SigilCrimsonBrood");
            FixCheck(corrupted >= 0 && broodInto,
                $"t2240 with a corrupted socket the Crimson Brood goes in: {broodInto} (sockets '{ItemSockets.Kinds(open)}')");
            FixCheck(corrupted >= 0 && !stormInto && stormOnCorrupted.Contains("Blight") && stormAnywhere.Contains("Blight"),
                $"t2240 an ordinary sigil and only a corrupted socket: refused ({!stormInto}) '{stormOnCorrupted}' / '{stormAnywhere}'");

            // Removes every item handed out in the sigil section, skipping any that are null or no
            // longer in the inventory.
            foreach (ItemDrop.ItemData one in new[] { sigilBrood, sigilDevour, sigilStorm, buckler, open })
            {
                if (one != null && p.GetInventory().ContainsItem(one)) p.GetInventory().RemoveItem(one);
            }
            Clear(p);
            Rows(Array.Empty<Mod>());

            // Prints OK only when no FixCheck failed, together with the error capture closed by
            // ErrStop.
            Line("  fix1111: " + (fxBad == 0 ? "OK" : fxBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
