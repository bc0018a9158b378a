/*
 * Two coroutine self-tests that run against a live player and log each check as ok or PROBLEM.
 * Minions1026 checks the eitr held for summoned minions: it must be taken per minion and released
 * when a minion's network object is destroyed or the minion dies. It also checks that regen
 * resumes afterwards, that a cast is refused without enough free eitr, that a minion Limit bonus
 * allows more thralls, and that Dead Raiser holds eitr before its skeletons rise without counting
 * it twice. Misc1021 checks that food cells stay locked without a belt and open with one, then
 * checks the smite sound volume. Both tests count failures locally, bracket the run with ErrStart
 * and ErrStop, and wait between steps so game systems can update.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Each yield hands control back to the game so the minion reserve and eitr regen can catch
        /// up between steps. A failed check only increments bad, so later checks still run, and the
        /// total is reported at the end.
        /// </summary>
        public static IEnumerator Minions1026(Player p)
        {
            ErrStart();
            int bad = 0;
            // Adds a whole maximum's worth of eitr, which is enough to fill the pool from any
            // level below the cap.
            void TopUp() => p.AddEitr(p.GetMaxEitr());
            // Flat Limit mod that applies only to minions. The checks expect one thrall per cast
            // without it and three with n = 2.
            Mod LimitBonus(float n) => new Mod(Stat.Limit, n, false) { Form = Form.Flat, Overs = new[] { Subject.Minion } };
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok: " : "  PROBLEM: ") + what);
            }

            Clear(p);
            // The vanilla-summons setting is forced off for the run and restored before the final
            // report. The null check skips both steps when the setting object is absent.
            bool vanillaWas = StarterStaves.VanillaSummons;
            if (StarterStaves.VanillaSummonsSetting != null)
                StarterStaves.VanillaSummonsSetting.Value = false;
            // Large flat eitr and stamina pools let several casts fit without running dry.
            var eitr = new Mod(Stat.MaxEitrFlat, 2500f, false) { Form = Form.Flat };
            var stamina = new Mod(Stat.MaxStaminaFlat, 500f, false) { Form = Form.Flat };
            // perThrall is the reserve a single Bone Call thrall should hold under the current
            // stats, with a count of 1. Later checks compare MinionReserve.Total against it.
            float perThrall = StarterStaves.ReserveOf(StarterStaves.BaseReserve("PT_StaffBoneCall"), Progress.Current?.Stats, 1);
            Rows(new[] { eitr, stamina });
            yield return W(0.5f);

            TopUp();
            var boneCall = Give(p, "PT_StaffBoneCall");
            yield return Wield(p, boneCall, 4f);
            yield return W(1f);

            TopUp();
            yield return CastOnce(p);
            var mine = Mine(p);
            float held = MinionReserve.Total;
            Check(mine.Count == 1 && Mathf.Abs(held - perThrall) < 0.5f,
                $"t1675 Bone Call: {mine.Count} thrall (expected 1), eitr held {held:0.#} (expected {perThrall:0.#})");
            // Takes ownership of each thrall's network view and destroys the object through
            // ZNetScene, so the thrall vanishes without dying. The next check requires the reserve
            // to be empty within 3.5 s on this path.
            foreach (var c in mine)
            {
                var nview = c != null ? c.GetComponent<ZNetView>() : null;
                if (nview != null && nview.IsValid())
                {
                    nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
            yield return W(3.5f);
            Check(MinionReserve.Count == 0 && MinionReserve.Total < 0.01f,
                $"t1675 thrall's ZDO destroyed, after 3.5 s: holds {MinionReserve.Count} (expected 0), eitr held {MinionReserve.Total:0.#} (expected 0)");

            // Drains eitr down to 10 so regen has room to show. The gain must exceed 1 over a 3 s
            // window that starts after a 3 s settle.
            p.UseEitr(Mathf.Max(0f, p.GetEitr() - 10f));
            yield return W(3f);
            float before = p.GetEitr();
            yield return W(3f);
            Check(p.GetEitr() > before + 1f,
                $"t1808 regen after thrall removal: {before:0.#} -> {p.GetEitr():0.#}, timer {p.m_eitrRegenTimer:0.#}, reserve {MinionReserve.Total:0.#}");

            TopUp();
            yield return CastOnce(p);
            mine = Mine(p);
            // SetHealth(0) covers the death path, separate from the object-destroy path above.
            foreach (var c in mine)
                if (c != null) c.SetHealth(0f);
            yield return W(4f);
            p.UseEitr(Mathf.Max(0f, p.GetEitr() - 10f));
            yield return W(3f);
            before = p.GetEitr();
            yield return W(3f);
            Check(MinionReserve.Total < 0.01f && p.GetEitr() > before + 1f,
                $"t1808 regen after minion death: {before:0.#} -> {p.GetEitr():0.#}, timer {p.m_eitrRegenTimer:0.#}, reserve {MinionReserve.Total:0.#}");
            Unsummon(mine);

            // Max eitr equals exactly one thrall's reserve, so one cast reserves the whole pool
            // and max eitr should read under 0.5. After the death, eitr must be positive and not
            // NaN once the reserve is released.
            Rows(new[] { new Mod(Stat.MaxEitrFlat, perThrall, false) { Form = Form.Flat }, stamina });
            yield return W(0.6f);
            TopUp();
            yield return CastOnce(p);
            mine = Mine(p);
            Check(mine.Count == 1 && p.GetMaxEitr() < 0.5f,
                $"t1808 full reservation: max eitr {p.GetMaxEitr():0.#}, held {MinionReserve.Total:0.#}");
            foreach (var c in mine)
                if (c != null) c.SetHealth(0f);
            yield return W(7f);
            Check(MinionReserve.Total < 0.01f && p.GetEitr() > 0f && !float.IsNaN(p.GetEitr()),
                $"t1808 full reserve released on death: eitr {p.GetEitr():0.#}/{p.GetMaxEitr():0.#}, held {MinionReserve.Total:0.#}");
            Unsummon(mine);

            Rows(new[] { eitr, stamina });
            yield return W(0.5f);
            TopUp();
            yield return W(0.3f);
            // Leaves half a thrall's reserve free; for example, with perThrall 50, eitr is drained
            // to 25. The cast must be refused: StartAttack returns false, no attack state appears
            // over 2 s of 0.1 s polls, and no thrall exists.
            p.UseEitr(Mathf.Max(0f, p.GetEitr() - perThrall * 0.5f));
            float free = p.GetEitr();
            yield return W(0.2f);
            bool started = p.StartAttack(null, false);
            bool inAttack = false;
            for (float t = 0f; t < 2f; t += 0.1f)
            {
                if (p.InAttack()) inAttack = true;
                yield return W(0.1f);
            }
            mine = Mine(p);
            Check(!started && !inAttack && mine.Count == 0,
                $"t1664 Bone Call with {free:0.#} free eitr ({perThrall:0.#} per thrall): cast started {started}, in attack {inAttack}, thralls {mine.Count} (expected no cast, none)");
            Unsummon(mine);
            yield return W(1f);

            Rows(new[] { eitr, stamina, LimitBonus(2f) });
            yield return W(0.6f);
            TopUp();
            // Leaves three thralls' reserve plus 0.5 free, e.g. 150.5 when perThrall is 50. Eitr
            // therefore allows exactly three, and the count tests the Limit +2 cap.
            p.UseEitr(Mathf.Max(0f, p.GetEitr() - perThrall * 3f - 0.5f));
            float freeForThree = p.GetEitr();
            yield return CastOnce(p);
            mine = Mine(p);
            Check(mine.Count == 3,
                $"Limit +2 with {freeForThree:0.#} free eitr ({perThrall:0.#} per thrall): {mine.Count} thralls (expected 3)");
            Unsummon(mine);
            yield return W(1.5f);

            p.UnequipItem(boneCall, false);
            Rows(new[] { eitr, stamina });
            yield return W(0.5f);
            TopUp();
            var deadRaiser = Give(p, "StaffSkeleton");
            yield return Wield(p, deadRaiser, 4f);
            yield return W(1f);

            TopUp();
            float perSkeleton = StarterStaves.ReserveOf(StarterStaves.BaseReserve("StaffSkeleton"), Progress.Current?.Stats, 1);
            Func<int> skeletons = () => Mine(p).Count;
            // Dead Raiser reserve is measured as growth over heldBefore, so any eitr already held
            // does not affect the check.
            float heldBefore = MinionReserve.Total;
            p.AddStamina(999f);
            bool cast = p.StartAttack(null, false);
            float heldEarly = -1f;
            int risenEarly = -1;
            // Polls for 6 s and records the first moment the added reserve exceeds a LumShare
            // fraction of one skeleton's reserve, along with the skeleton count at that instant.
            // That count must be zero, so eitr is held at cast time. After a further 4 s, the
            // total added must equal perSkeleton times the skeletons risen, within 1.
            for (float t = 0f; t < 6f; t += 0.1f)
            {
                if (heldEarly < 0f && MinionReserve.Total - heldBefore > perSkeleton * LumShare)
                {
                    heldEarly = MinionReserve.Total - heldBefore;
                    risenEarly = skeletons();
                }
                yield return W(0.1f);
            }
            yield return W(4f);
            int risen = skeletons();
            float heldAfter = MinionReserve.Total - heldBefore;
            Check(cast && heldEarly > 0f && risenEarly == 0,
                $"t1676 Dead Raiser cast: started {cast}, eitr held before any skeleton rose {heldEarly:0.#} (expected >= {perSkeleton:0.#}), skeletons at that moment {risenEarly} (expected 0)");
            Check(risen >= 1 && Mathf.Abs(heldAfter - perSkeleton * risen) < 1f,
                $"t1676 after they rose: {risen} skeleton(s), eitr held {heldAfter:0.#} (expected {perSkeleton * risen:0.#}, not counted twice)");
            // Removes every Skeleton_Friendly in the scene by prefab name, not only the ones Mine
            // returns.
            Unsummon(Character.GetAllCharacters()
                .Where(c => c != null && Utils.GetPrefabName(c.gameObject) == "Skeleton_Friendly")
                .ToList());
            yield return W(1.5f);

            p.UnequipItem(deadRaiser, false);
            if (StarterStaves.VanillaSummonsSetting != null)
                StarterStaves.VanillaSummonsSetting.Value = vanillaWas;
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line("  minions1026: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Runs food-cell checks with no belt, with a worn belt, and with a belt that is referenced
        /// but not in the inventory, then checks the smite sound volume.
        /// </summary>
        public static IEnumerator Misc1021(Player p)
        {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line((ok ? "  ok: " : "  PROBLEM: ") + what);
            }

            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(0.3f);
            // Unequips any utility item so the first checks run with no belt.
            if (p.m_utilityItem != null)
                p.UnequipItem(p.m_utilityItem, false);
            yield return W(0.3f);

            var meat = Give(p, "CookedMeat");
            // Assign must refuse without a belt. A null meat short-circuits put to false, which
            // also satisfies the check.
            bool put = meat != null && Gear.State.Assign(p, Gear.Slot.Food0, meat);
            yield return W(0.3f);
            Check(Gear.State.FoodCount(p) == 0
                    && !Gear.State.Enabled(p, Gear.Slot.Food0)
                    && !Gear.State.Enabled(p, Gear.Slot.Food1)
                    && !Gear.State.Enabled(p, Gear.Slot.Food2)
                    && !put
                    && Gear.EquipRows.At(p, Gear.Slot.Food0) == null,
                string.Format("t1496 no belt: food cells {0}, open {1}/{2}/{3}, meat put {4}, cell {5} (expected 0, False x3, False, empty)",
                    Gear.State.FoodCount(p),
                    Gear.State.Enabled(p, Gear.Slot.Food0),
                    Gear.State.Enabled(p, Gear.Slot.Food1),
                    Gear.State.Enabled(p, Gear.Slot.Food2),
                    put,
                    Gear.EquipRows.At(p, Gear.Slot.Food0)?.m_shared.m_name ?? "empty"));

            // Opens the inventory and waits ArenaFlat so the equipment sheet exists before
            // CurrentSheet is read.
            InventoryGui.instance.Show(null, 1);
            yield return W(ArenaFlat);
            var sheet = Gear.Module.CurrentSheet;
            if (sheet == null)
            {
                Check(false, "t1496 no equipment window");
            }
            else
            {
                // TestLook returns four flags for the cell's look. A locked cell should show a
                // padlock and dimming, with no hotkey caption or silhouette.
                var (padlock, caption, silhouette, dimmed) = sheet.TestLook(Gear.Slot.Food0);
                Check(padlock && !caption && !silhouette && dimmed,
                    $"t1496 no belt, food cell 1 in the window: padlock {padlock}, hotkey caption {caption}, silhouette {silhouette}, dimmed {dimmed} (expected True, False, False, True)");
                var dragged = Give(p, "CookedMeat");
                // Drags one meat onto the locked cell, which must stay empty. The drag is cleared
                // afterwards so no item stays on the cursor.
                InventoryGui.instance.SetupDragItem(dragged, p.GetInventory(), 1);
                sheet.TestDrop(Gear.Slot.Food0);
                yield return W(0.3f);
                Check(Gear.EquipRows.At(p, Gear.Slot.Food0) == null,
                    "t1496 no belt, meat dropped onto food cell 1: cell " + (Gear.EquipRows.At(p, Gear.Slot.Food0)?.m_shared.m_name ?? "empty") + " (expected empty)");
                InventoryGui.instance.SetupDragItem(null, null, 1);
            }
            InventoryGui.instance.Hide();
            yield return W(0.3f);

            var belt = Give(p, "PT_BeltBlackForest");
            if (belt != null)
                p.EquipItem(belt, true);
            yield return W(0.5f);
            int cells = Gear.State.FoodCount(p);
            var meatHeld = p.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "CookedMeat");
            bool putWorn = meatHeld != null && Gear.State.Assign(p, Gear.Slot.Food0, meatHeld);
            yield return W(0.3f);
            // The number of open cells depends on the belt. Food2 must be open exactly when the
            // belt gives three or more cells.
            Check(cells >= 1
                    && Gear.State.Enabled(p, Gear.Slot.Food0)
                    && Gear.State.Enabled(p, Gear.Slot.Food2) == cells >= 3
                    && putWorn,
                $"t1496 belt worn {belt != null && p.IsItemEquiped(belt)}: food cells {cells}, cell 1 open {Gear.State.Enabled(p, Gear.Slot.Food0)}, meat put {putWorn} (expected >=1, True, True)");

            InventoryGui.instance.Show(null, 1);
            yield return W(ArenaFlat);
            sheet = Gear.Module.CurrentSheet;
            if (sheet != null)
            {
                var (padlockWorn, captionWorn, _, _) = sheet.TestLook(Gear.Slot.Food0);
                Check(!padlockWorn && captionWorn,
                    $"t1496 belt worn, food cell 1 in the window: padlock {padlockWorn}, hotkey caption {captionWorn} (expected False, True)");
            }
            InventoryGui.instance.Hide();
            yield return W(0.3f);

            if (belt != null)
            {
                // The belt leaves the inventory but stays in m_utilityItem. The cells must close,
                // so the belt's effect follows the inventory and not the slot field alone. The
                // field is cleared afterwards.
                p.GetInventory().RemoveItem(belt);
                p.m_utilityItem = belt;
                yield return W(0.2f);
                Check(Gear.State.FoodCount(p) == 0 && !Gear.State.Enabled(p, Gear.Slot.Food0),
                    $"t1496 belt gone from the inventory but still referenced: food cells {Gear.State.FoodCount(p)}, cell 1 open {Gear.State.Enabled(p, Gear.Slot.Food0)} (expected 0, False)");
                p.m_utilityItem = null;
            }
            Clear(p);

            // LastVolume is reset to -1 before each show, so reading 0.8 proves ShowForTest wrote
            // it. The second show is measured after two frames, collecting sounds within 2 m of
            // the point.
            Smite.LastVolume = -1f;
            Vector3 at = p.transform.position + p.transform.forward * 4f;
            Smite.ShowForTest(at);
            yield return W(0.5f);
            Smite.LastVolume = -1f;
            Smite.ShowForTest(at);
            yield return null;
            yield return null;
            var sounds = UnityEngine.Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None)
                .Where(z => Vector3.Distance(z.transform.position, at) < 2f)
                .ToList();
            string listed = string.Join(AgComma, sounds.Select(z =>
            {
                var source = z.GetComponent<AudioSource>();
                // Reads the private m_vol field through Harmony's Traverse for the log only; the
                // pass condition uses GetVolumeModifier alone.
                float vol = Traverse.Create(z).Field("m_vol").GetValue<float>();
                return z.name + " mod " + z.GetVolumeModifier().ToString("0.00")
                    + " vol " + (source ? source.volume : -1f).ToString("0.000")
                    + "/" + vol.ToString("0.000");
            }));
            // Passes only if at least one sound was found and every sound's modifier is 0.8.
            // LastVolume and the smite.volume tunable must also be 0.8, all within 0.001.
            bool allAtKnob = sounds.Count > 0 && sounds.All(z => Mathf.Abs(z.GetVolumeModifier() - 0.8f) < 0.001f);
            Check(allAtKnob
                    && Mathf.Abs(Smite.LastVolume - 0.8f) < 0.001f
                    && Mathf.Abs(Tunables.Of("smite.volume") - 0.8f) < 0.001f,
                string.Format("t1499 smite sound: knob {0:0.00}, sounds [{1}] (expected every modifier 0.80)", Tunables.Of("smite.volume"), listed));

            // Prints the failure count, then the errors gathered since ErrStart.
            Line("  misc1021: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
