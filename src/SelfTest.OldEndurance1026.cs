/*
 * Runs an in-game coroutine self-test for player p that checks the endurance reduction and the
 * Tempered Gear wear option. For each of two damage paths, it measures the health lost with only a
 * large max-health bonus, then with a huge Steadfast threshold added. It then checks that the
 * second loss equals the first scaled by one minus the reduction. Next it equips a temporary iron
 * chest and compares armour wear without the gear option, with it below the threshold, and with it
 * above the threshold. The shield setting is off for the whole run and is put back in the finally
 * block, and failures build up in run.bad for the summary line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;
using Jotunn.Utils;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        public static IEnumerator SelfTestRoutine(Player p)
        {
            RunState run = default(RunState);
            run.p = p;
            ErrStart();
            run.bad = 0;
            // The value is saved so that the finally block can restore it, whether the routine
            // ends normally or the iterator is disposed early.
            bool prev = Plugin.ShieldEnabled.Value;
            Plugin.ShieldEnabled.Value = false;

            Mod need = new Mod(Stat.MaxHealthFlat, 1000f, false);
            need.Form = Form.Flat;
            try
            {
                // True sends the hit through ApplyDamage as a poison tick, and false sends it
                // through Damage as a pierce hit, as the label below shows.
                bool[] ways = new bool[] { true, false };
                for (int i = 0; i < ways.Length; i++)
                {
                    bool through = ways[i];
                    Rows(need);
                    yield return W(0.6f);
                    ((Character)p).SetHealth(((Character)p).GetMaxHealth());
                    yield return W(0.2f);
                    float fresh = Loss(through, false, ref run);
                    yield return W(0.4f);
                    Mod threshold = new Mod(Stat.SteadfastThresholdFlat, 100000f, false);
                    threshold.Form = Form.Flat;
                    Rows(need, threshold);
                    yield return W(0.6f);
                    ((Character)p).SetHealth(((Character)p).GetMaxHealth());
                    yield return W(0.2f);
                    float nominal = Endurance.Reduction(Progress.Current.Stats);
                    float worn = Loss(through, true, ref run);
                    yield return W(0.4f);
                    // Example: fresh 50 and nominal 0.2 give expected 40, and the tolerance is
                    // max(0.3, 1.2) = 1.2, so worn must lie between 38.8 and 41.2.
                    float expected = fresh * (1f - nominal);
                    bool ok = fresh > 0f && nominal > 0f && Mathf.Abs(worn - expected) <= Mathf.Max(0.3f, expected * 0.03f);
                    string name = through ? "a poison tick (ApplyDamage)" : "a pierce hit (Damage)";
                    Check(ok, string.Format("endurance on {0}: lost {1:0.##} without, {2:0.##} below the threshold, reduction {3:P0} -> expected {4:0.##}", name, fresh, worn, nominal, expected), ref run);
                }

                {
                    GearState gear = default(GearState);
                    gear.chest = GiveRaw(p, "ArmorIronChest");
                    p.EquipItem(gear.chest, true);
                    Mod high = new Mod(Stat.SteadfastThresholdFlat, 100000f, false);
                    high.Form = Form.Flat;
                    Mod tempered = new Mod(Stat.SteadfastGear, 1f, false);
                    Rows(high);
                    yield return W(0.4f);
                    float bare = Wear(ref run, ref gear);
                    Rows(high, tempered);
                    yield return W(0.4f);
                    float reduction = Endurance.Reduction(Progress.Current.Stats);
                    float wear = Wear(ref run, ref gear);
                    // Example: a bare wear of 10 and a reduction of 0.25 require the wear to be
                    // within 0.05 of 7.5.
                    bool reduced = bare > 0f && reduction > 0f && Mathf.Abs(wear - bare * (1f - reduction)) < 0.05f;
                    Check(reduced, string.Format("Tempered Gear: armour wear {0:0.##} without the option, {1:0.##} with it below the threshold (reduction {2:P0})", bare, wear, reduction), ref run);
                    // A threshold of 1 puts the item above it, so its wear must match the bare
                    // reading.
                    Mod low = new Mod(Stat.SteadfastThresholdFlat, 1f, false);
                    low.Form = Form.Flat;
                    Rows(low, tempered);
                    yield return W(0.4f);
                    float above = Wear(ref run, ref gear);
                    Check(Mathf.Abs(above - bare) < 0.05f, string.Format("Tempered Gear: an item above the threshold wears as usual: {0:0.##} (without {1:0.##})", above, bare), ref run);
                    p.UnequipItem(gear.chest, true);
                    p.GetInventory().RemoveItem(gear.chest);
                }
            }
            finally
            {
                Plugin.ShieldEnabled.Value = prev;
                Rows();
                ((Character)p).SetHealth(((Character)p).GetMaxHealth());
            }

            Line("  endurance1026: " + (run.bad != 0 ? run.bad.ToString() + " problem(s)" : "OK"));
            Line("  errors: " + ErrStop());
        }
    }
}
