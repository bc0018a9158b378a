/*
 * Runs a coroutine of in-game checks for three features, yielding between steps so game frames and
 * timers can advance. It times how a ballista arms and finds targets, checks how food and feasts
 * are affected by duration and nourishment rows (including a feast carrying crafted values), and
 * checks brand ascension on a crystal battleaxe. All sections share the player's inventory and the
 * acBad counter, and they run in a fixed order. The routine starts with Clear, Rows and ToArena,
 * and it ends by clearing again and printing a summary from acBad and ErrStop.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Each section logs its own failures and keeps going, so one missing prefab or failed
        /// check does not stop the sections after it.
        /// </summary>
        private static IEnumerator Items1112(Player p)
        {
            ErrStart();
            // The summary at the end reads acBad, so it is reset here to count only this routine's
            // failures.
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);

            // God mode keeps the player alive while ogres are spawned close by.
            p.SetGodMode(true);
            Inventory inv = p.GetInventory();
            // Iterates a snapshot and removes this player's earlier ballistas, so the
            // LastOrDefault lookup after placement can only pick the new one.
            foreach (var b in BallistaPiece.All.ToArray())
                if (b != null && b.Builder == p.GetPlayerID()) ZNetScene.instance.Destroy(b.gameObject);
            // ToList takes a copy before removing from the inventory, and the current ammo is
            // unequipped first, so only the 100 fresh iron bolts remain to be equipped.
            foreach (var i in inv.GetAllItems().Where(x => x.m_shared.m_ammoType == "$ammo_bolts").ToList())
            {
                if (p.GetAmmoItem() == i) p.UnequipItem(i, false);
                inv.RemoveItem(i);
            }
            var crossbow = Kit(Give(p, "CrossbowArbalest"));
            OnHotbar(p, crossbow);
            ItemDrop.ItemData bolts = inv.AddItem("BoltIron", 100, 1, 0, 0L, "", false, false);
            p.EquipItem(bolts);
            yield return W(0.3f);

            // These layers make up the line-of-sight test between the ballista spot and the enemy
            // spot.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");
            Vector3 fwd = Fw(p);
            Vector3 at = Ground(p.transform.position + fwd * 3f), aim = Vector3.zero;
            {
                bool clear = false;
                // Tries 8 directions, 45 degrees apart. Each puts a ballista spot 3 m out, then an
                // enemy spot 11 m from it, turned +120 or -120 degrees. For example, a = 2 turns
                // the facing 90 degrees. The first pair with an unblocked line sets fwd, at and
                // aim.
                for (int a = 0; a < 8 && !clear; a++)
                {
                    Vector3 dir = Quaternion.AngleAxis(45f * a, Vector3.up) * Fw(p);
                    Vector3 cat = Ground(p.transform.position + dir * 3f);
                    foreach (var d in new[] { 120f, -120f })
                    {
                        Vector3 a2 = Ground(cat + Quaternion.AngleAxis(d, Vector3.up) * dir * 11f);
                        if (!Physics.Linecast(cat + Vector3.up, a2 + Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore))
                        { fwd = dir; at = cat; aim = a2; clear = true; break; }
                    }
                }
                // If no direction gives a clear line, the original facing is used with the enemy
                // at +120 degrees, and the info line reports clear as False.
                if (!clear) aim = Ground(at + Quaternion.AngleAxis(120f, Vector3.up) * fwd * 11f);
                Line(string.Format("  info t2252 enemy spot: clear view {0}, {1:0} degrees off the frame's facing, {2:0.0} m", clear, Vector3.Angle(fwd, aim - at), Vector3.Distance(at, aim)));
            }
            Character ogre = SpawnOgre(aim);
            yield return W(0.6f);

            // The ballista faces fwd while the enemy stands about 120 degrees off, so it has to
            // turn before it can shoot.
            p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), at, Quaternion.LookRotation(fwd), false, false);
            float t0 = Time.time;
            // inst is taken right after placement. The arming delay is the stored next-shot time
            // minus inst. For example, pt_bal_next = inst + 1500 gives approx = 1.5 s.
            long inst = NowMs();
            BallistaPiece mine = BallistaPiece.All.LastOrDefault(b => b.Builder == p.GetPlayerID());
            if (mine == null) Ac(false, "t2252 no ballista set up");
            else
            {
                ZDO zdo = mine.GetComponent<ZNetView>().GetZDO();
                yield return null;
                float approx = (zdo.GetLong("pt_bal_next", 0L) - inst) / 1000f;

                float firstTarget = -1f, firstShot = -1f;
                int shotsBefore = mine.ShotsFired;
                // Polls every frame until the first shot or approx + 5 s. It records, relative to
                // t0, when the ogre first became the target and when ShotsFired first rose.
                while (Time.time - t0 < approx + 5f && firstShot < 0f)
                {
                    if (firstTarget < 0f && mine.Target == ogre) firstTarget = Time.time - t0;
                    if (mine.ShotsFired > shotsBefore) firstShot = Time.time - t0;
                    if (ogre != null)
                    {
                        Vector3 d = ogre.transform.position - aim;
                        // If the ogre drifts more than 0.5 m (squared distance 0.25), it is put
                        // back at aim and its velocity is zeroed, so the measured times refer to
                        // the chosen spot.
                        if (d.sqrMagnitude > 0.25f) { ogre.transform.position = aim + Vector3.up * 0.2f; ogre.m_body.velocity = Vector3.zero; }
                    }
                    yield return null;
                }
                Line(string.Format("  info t2252 armed {0:0.00} s after set-up (the frame's arming and assembly), state {1}, last refusal {2}", approx, mine.CurrentState, mine.LastRefusal ?? AgNone));
                Ac(Near(approx, 1.5f, 0.05f), string.Format("t2252 a plain ballista is armed {0:0.00} s after set-up (owner 12.11.2026: 1.5 s for everyone, siege.assemble-seconds {1:0.##})", approx, Tunables.Of("siege.assemble-seconds")));
                Ac(firstTarget >= 0f && firstTarget <= 0.35f, string.Format("t2252 the ballista found its enemy {0:0.00} s after it stood (at once: within 0.35 s)", firstTarget));
                // A shot no later than 0.5 s after arming shows the ballista turned while it was
                // still arming.
                Ac(firstShot >= 0f && firstShot <= approx + 0.5f,
                    string.Format("t2252 first shot {0:0.00} s after set-up, armed at {1:0.00} s: it turned while arming and fired as it was armed (within 0.5 s)", firstShot, approx));
                if (ogre != null) ZNetScene.instance.Destroy(ogre.gameObject);
                yield return W(0.5f);

                // The second enemy spot keeps the same distance but is turned -60 degrees around
                // the ballista. It falls back to aim if that line is blocked.
                Vector3 spot2 = Ground(at + Quaternion.AngleAxis(-60f, Vector3.up) * (aim - at));
                if (Physics.Linecast(at + Vector3.up, spot2 + Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore))
                    spot2 = aim;
                Character ogre2 = SpawnOgre(spot2);
                float t1 = Time.time, seen = -1f;
                // Waits up to 3 s for the retarget, but the check only accepts 0.4 s or less.
                while (Time.time - t1 < 3f && seen < 0f)
                {
                    if (mine != null && mine.Target == ogre2) seen = Time.time - t1;
                    yield return null;
                }
                Ac(seen >= 0f && seen <= 0.4f, string.Format("t2252 with no target it looks again within {0:0.##} s: the next enemy taken {1:0.00} s after it came", 0.2f, seen));
                if (ogre2 != null) ZNetScene.instance.Destroy(ogre2.gameObject);
                if (mine != null) ZNetScene.instance.Destroy(mine.gameObject);
            }

            // Bolts are unequipped before Clear, so the ammo slot is not left pointing at a
            // removed item.
            if (p.GetAmmoItem() == bolts) p.UnequipItem(bolts, false);
            Clear(p);
            yield return W(0.3f);

            // The null-conditional lookups turn a missing prefab into one failed check instead of
            // an exception.
            Piece pie = ZNetScene.instance.GetPrefab("FeastMeadows")?.GetComponent<Piece>();
            ItemDrop.ItemData food = ObjectDB.instance.GetItemPrefab("CookedMeat")?.GetComponent<ItemDrop>()?.m_itemData;
            if (pie == null || food == null)
                Ac(false, string.Format("t2264 no feast piece ({0}) or cooked meat ({1}) in this game", pie != null, food != null));
            else
            {
                // Two rows are active: a 50% increase to duration limited to food effects, and a
                // 50% increase to food power.
                var rows = new Mod(Stat.DurationPct, 0.5f, false) { Form = Form.Inc, Overs = new[] { Subject.FoodEffect } };
                var eitr = new Mod(Stat.FoodPowerPct, 0.5f, false) { Form = Form.Inc };
                Rows(rows, eitr);
                yield return W(0.4f);

                p.ClearFood();
                Effects.RecomputeFood(p);
                // A clone is eaten so that food keeps the prefab's own shared values for the
                // ratios and sums below.
                var eaten = food.Clone();
                eaten.m_dropPrefab = ObjectDB.instance.GetItemPrefab("CookedMeat");
                // Exceptions from eating are logged, and the check then fails on the missing food
                // instead of aborting the coroutine.
                try { p.EatFood(eaten); } catch (System.Exception e) { Line("  ! t2264 eating cooked meat: " + e.Message); }
                yield return W(0.3f);

                Player.Food got = FindFood(food.m_shared.m_name);
                // The multiplier is remaining time over base burn time. For example, 1800 s left
                // of a 1200 s burn gives 1.5, and a missing food gives 0.
                float f = got != null ? got.m_time / food.m_shared.m_foodBurnTime : 0f;
                Feast feast = SpawnFeast(pie);
                yield return W(0.4f);

                ItemDrop.ItemData feastFood = FeastFood(feast);
                string served = feastFood?.m_shared?.m_name;
                float burn = feastFood?.m_shared?.m_foodBurnTime ?? 0f;
                Ac(feast != null && feastFood != null, string.Format("t2264 a meadows feast set up in front of the character: {0}, it feeds {1:0}/{2:0} for {3:0} s", feast != null, feastFood?.m_shared?.m_food, feastFood?.m_shared?.m_foodStamina, burn));
                if (feast != null && feastFood != null)
                {
                    try { feast.Interact(p, false, false); }
                    catch (System.Exception e) { Line("  ! t2264 eating from the table: " + e.Message); }
                    float t = 0f;
                    // Polls in 0.05 s steps for up to 1.5 s until the served food shows up.
                    while (t < 1.5f && FindFood(served) == null) { yield return W(0.05f); t += 0.05f; }
                    yield return W(0.2f);
                    var got3 = FindFood(served);
                    float realFeast = got3 != null && burn > 0f ? got3.m_time / burn : 0f;
                    float expectF = EffectDuration.Local(Progress.Current.Stats.Get(Stat.FoodDurationPct));
                    // Both the cooked meat and the feast must land on the same expected multiplier
                    // taken from the FoodDurationPct stat.
                    Ac(Near(f, expectF, LumClipMax) && Near(realFeast, expectF, LumClipMax), string.Format("t2264 +50% food duration: cooked meat x{0:0.###}, the feast x{1:0.###} (expected x{2:0.###} for both; the feast {3:0} s of its {4:0})",
                        f, realFeast, expectF, got3 != null ? got3.m_time : 0f, burn));

                    FoodMasteries.Values fm = FoodMasteries.Total(p, Progress.Current.Stats);
                    float mult = FoodMasteries.BaseMultiplier;
                    float natSide = FoodNourishment.Multiplier(Progress.Current.Stats, Subject.OfHealth);
                    // Expected health is the sum of the two foods' base health times both
                    // multipliers. For example, (30 + 35) x 1 x 1.5 = 97.5.
                    float wantHealth = (food.m_shared.m_food + feastFood.m_shared.m_food) * mult * natSide;
                    Ac(got3 != null && Near(fm.Health, wantHealth, 1f), string.Format("t2264 +50% nourishment: health from the two foods {0:0.#} (expected {1:0.#} = ({2:0} + {3:0}) x{4:0.##} x{5:0.##})",
                        fm.Health, wantHealth, food.m_shared.m_food, feastFood.m_shared.m_food, mult, natSide));
                }

                // Rows is called with no mods before the cooked-feast part. Expect2 adds 0.4 to
                // whatever FoodDurationPct reads at that point.
                Rows();
                yield return W(0.4f);

                p.ClearFood();
                Effects.RecomputeFood(p);
                // The feast is spawned with pt.food 0.3 and pt.fooddur 0.4. The check reads them
                // back under the pt.served keys.
                var made = SpawnFeast(pie, new Dictionary<string, string> { { "pt.food", "0.3" }, { "pt.fooddur", "0.4" } });
                yield return W(0.4f);

                var zi2 = made != null ? made.GetComponentInParent<ZNetView>() : null;
                var z = zi2 != null && zi2.IsValid() ? zi2.GetZDO() : null;
                // Keys are hashed with GetStableHashCode. A missing or invalid ZNetView leaves
                // both values at 0, which fails the check.
                float gotFood = z?.GetFloat("pt.served.food".GetStableHashCode()) ?? 0f, gotDur = z?.GetFloat("pt.served.fooddur".GetStableHashCode()) ?? 0f;
                Ac(Near(gotFood, 0.3f, 0.001f) && Near(gotDur, 0.4f, 0.001f), string.Format("t2264 the cook's stamps went onto the table: nourishment {0:0.##}, duration {1:0.##}", gotFood, gotDur));
                if (made != null && feastFood != null)
                {
                    try { made.Interact(p, false, false); }
                    catch (System.Exception e) { Line("  ! t2264 eating the cooked feast: " + e.Message); }
                    float t = 0f;
                    while (t < 1.5f && FindFood(served) == null) { yield return W(0.05f); t += 0.05f; }
                    yield return W(0.2f);
                    var got4 = FindFood(served);
                    float realMade = got4 != null && burn > 0f ? got4.m_time / burn : 0f;
                    // The feast's own 0.4 duration stamp is added to the stat before conversion,
                    // so a stamped feast should outlast a plain one.
                    float expect2 = EffectDuration.Local(Progress.Current.Stats.Get(Stat.FoodDurationPct) + 0.4f);
                    float don = FoodDouble.Crafted(p, got4?.m_name);
                    Ac(Near(realMade, expect2, LumClipMax) && Near(don, 0.3f, 0.001f),
                        string.Format("t2264 a cooked feast: duration x{0:0.###} (expected x{1:0.###}), cook's nourishment {2:0.##} (expected 0.3)", realMade, expect2, don));
                }

                // Both feasts are destroyed through their parent ZNetView, and null entries from
                // failed spawns are skipped.
                foreach (var spawned in new[] { feast, made })
                    if (spawned != null)
                    {
                        var zi = spawned.GetComponentInParent<ZNetView>();
                        if (zi != null && zi.IsValid()) ZNetScene.instance.Destroy(zi.gameObject);
                    }
                p.ClearFood();
                Effects.RecomputeFood(p);
            }

            {
                ItemDrop.ItemData crystal = GiveRaw(p, "BattleaxeCrystal");
                if (crystal == null)
                    Ac(false, "t2260 no crystal battleaxe");
                else
                {
                    // PT_BrandModer must map to Plains.
                    Ac(ItemAscension.Targets.TryGetValue("PT_BrandModer", out var kome) && kome == Heightmap.Biome.Plains,
                        string.Format("t2260 Mother's Brand (Moder, Mountains) raises to {0} (Plains: the boss's land + 1)", kome));
                    // Baseline damage is taken at quality 1 and compared against every preview.
                    float before = ItemAscension.CombatDamage(crystal.GetDamage(1, 0f));
                    Line(string.Format("  info t2260 crystal battleaxe: land {0}, damage {1:0.#}", ItemAscension.BiomeOf(crystal), before));
                    foreach (var brand in new[] { "PT_BrandModer", "PT_BrandYagluth", "PT_BrandQueen" })
                    {
                        Heightmap.Biome till = ItemAscension.Targets[brand];
                        ItemAscension.ReferenceDamage(crystal, till, out float refDamage, out float per);
                        ItemAscension.Reference(crystal, till, out _, out _, out string what);
                        // When Preview returns false, the logged result is 0 rather than a stale
                        // value.
                        bool by = ItemAscension.Preview(brand, crystal, out float after, out _, out bool capped);
                        Line(string.Format("  info t2260 {0} -> {1}: reference {2} {3:0.#} (+{4:0.#}/level), the axe {5:0.#} -> {6:0.#}{7}",
                            brand, till, what, refDamage, per, before, by ? after : 0f, capped ? " (curve)" : ""));
                    }
                    Ac(ItemAscension.Preview("PT_BrandModer", crystal, out float grown, out _, out _) && grown > before + 0.5f,
                        string.Format("t2260 Mother's Brand on a crystal battleaxe: damage {0:0.#} -> {1:0.#} (more than {2:0.#} at Plains)", before, grown, before));
                    // A second axe receives the real brand, so Apply does not change the crystal
                    // used for the previews.
                    ItemDrop.ItemData axe = GiveRaw(p, "BattleaxeCrystal");
                    if (axe != null)
                    {
                        float b = ItemAscension.CombatDamage(axe.GetDamage());
                        bool ok = ItemAscension.Apply("PT_BrandModer", axe, out string why);
                        string msg = ok ? ItemAscension.Result(axe, b) : why;
                        float after = ItemAscension.CombatDamage(axe.GetDamage());
                        // The result text must contain the new damage rounded to a whole number,
                        // and line breaks are flattened for the log.
                        Ac(ok && after > b + 0.5f && msg != null && msg.Contains(after.ToString("0")),
                            string.Format("t2260 the brand used: {0:0.#} -> {1:0.#}, it says «{2}»", b, after, (msg ?? "").Replace('\n', ' ')));
                        ItemDrop.ItemData item = Give(p, "PT_BrandModer");
                        string st = item != null ? Runes.ActionOf(item) : null;
                        // The brand item's tooltip must contain the phrase "always rise".
                        Ac(st != null && st.Contains("always rise"),
                            "t2260 the brand's tooltip: «" + st + "»");
                        inv.RemoveItem(axe);
                        if (item != null) inv.RemoveItem(item);
                    }
                    inv.RemoveItem(crystal);
                }
            }

            Clear(p);
            Rows();
            // Prints OK only when acBad is still 0, followed by the error count from ErrStop.
            Line("  items1112: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
