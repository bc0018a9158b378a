/*
 * Runs two in-game coroutine checks against a live player, logging each result and taking
 * screenshots along the way. The first equips a unique ring on a player with three summoned
 * minions, then measures blows on a calmed target to compare minion health and damage gains with
 * the ring's rolls. It then checks which kinds of minion death start the owner's health
 * restoration. The second opens the inventory and checks the side plates, delete mode, the coin
 * purse, salvage rows and tab placement, and fortification. Both depend on order: each step resets
 * health, cooldowns or rows that an earlier step left behind, and CallThralls fills the shared
 * called list that the ring check reads straight after.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator U3Knot(Player p)
        {
            Line("  -- Memorial Knot");
            Clear(p);
            EmptyRingCells(p);
            // A flat 2500 maximum eitr row, recomputed through food and then topped up, lets the
            // staff pay for these three summons and for three more later without running dry.
            Rows(new Mod(Stat.MaxEitrFlat, 2500f) { Form = Form.Flat });
            yield return W(.6f);
            Effects.RecomputeFood(p);
            p.AddEitr(99999f);
            var staff = Give(p, "PT_StaffGraveCall");
            yield return Wield(p, staff, 4f);
            yield return W(ArenaFlat);
            yield return CallThralls(p, 3);
            // Null entries are dropped so that summons already destroyed do not count toward the
            // three.
            var list = called.Where(x => x != null).ToList();
            foreach (var m in list) LumFast(m);
            if (list.Count < 3) { Ac(false, $"minions {list.Count} of 3"); yield break; }
            // This minion is the one whose health and blows are measured throughout; list[2] is
            // kept for the sacrifice case and list[1] for the expiry case.
            Character near = list[0];
            var fwd = p.transform.forward;
            // The foe stands six metres ahead, facing the player, with 100000 health so that
            // repeated measuring blows never kill it.
            var foe = RcSpawn("Goblin", p.transform.position + fwd * 6f, -fwd);
            Calm(new List<Character> { foe });
            foe.SetMaxHealth(100000f); foe.SetHealth(100000f);
            foreach (var m in list) m.GetComponent<BaseAI>()?.SetHuntPlayer(false);
            // Full health before each blow keeps the minion's own low-health bonus out of the
            // reading.
            near.SetHealth(near.GetMaxHealth());
            yield return W(.1f);
            // Baseline blow taken before the ring is worn; foe is passed by ref, so ThrowBlow can
            // replace the target it hands back.
            float was = ThrowBlow(p, ref foe);
            float wasHF = CreatureBonuses.HealthFactor(near);
            var ring = U3Give(p, "PT_Unique_RingLastWatch");
            // The ring's rolled percents for life, damage and death restoration become the
            // expected gains below.
            float fl = U3Roll(ring, "unique.minion-life"), fd = U3Roll(ring, "unique.minion-damage"), fr = U3Roll(ring, "unique.minion-death-restore");
            if (!Gear.UtilitySlots.PutRing(p, ring))
            {
                Ac(false, "ring not worn");
                Unsummon(MinionHud.Mine(p));
                if (foe != null) ZNetScene.instance.Destroy(foe.gameObject);
                EmptyRingCells(p); p.GetInventory().RemoveItem(ring);
                p.UnequipItem(staff, false); p.GetInventory().RemoveItem(staff);
                p.SetHealth(p.GetMaxHealth());
                yield break;
            }
            yield return W(4f);
            U3Tooltip(ring, PassiveTree.Loot.UniqueGear.Find("PT_Unique_RingLastWatch"));
            near.SetHealth(near.GetMaxHealth());
            yield return W(.1f);
            float now = ThrowBlow(p, ref foe);
            float hf = CreatureBonuses.HealthFactor(near);
            // Example: with a factor of 1.0 and a life roll of 30, hf must land within 0.1 of 1.3.
            Ac(Mathf.Abs(hf - wasHF - fl / 100f) < .1f, $"minion health: roll {fl:0}%, factor ×{wasHF:0.##} -> ×{hf:0.##} (+{(hf - wasHF) * 100:0}%: the row and its implicit's attributes)");
            // Blows are read against a base of 100, so a roll of 25 passes when was is 100 and now
            // is about 125.
            Ac(Mathf.Abs((now - was) / 100f - fd / 100f) < .1f, $"minion damage: roll {fd:0}%, blow {was:0.#} -> {now:0.#} of 100");
            near.SetHealth(near.GetMaxHealth());
            // Only the player is at 20% here: the minion must show no damage multiplier, no
            // low-health rows, and a blow within 10% of now.
            p.SetHealth(p.GetMaxHealth() * .2f);
            yield return W(ArenaFlat);
            float hurt = ThrowBlow(p, ref foe);
            float more = CreatureBonuses.DamageMore(near);
            bool rows = CreatureBonuses.LowHealthRows(near);
            Ac(Mathf.Approximately(more, 1f) && !rows && hurt / now < 1.1f,
               $"your own low health is not the minion's: ×{more:0.##}, marked {rows}, blow {hurt:0.#} of {now:0.#}");
            p.SetHealth(p.GetMaxHealth());
            // Now the minion itself is lowered, so its own low-health rows and mark should engage;
            // the blow ratio against now is checked against ArenaFlat within LumClipMax.
            near.SetHealth(near.GetMaxHealth() * ArenaBumpsMax);
            yield return W(.6f);
            float low = ThrowBlow(p, ref foe);
            var lm = near.GetComponent<MinionLife>();
            Ac(Mathf.Abs(low / now - ArenaFlat) < LumClipMax, $"the minion on low health: blow {low:0.#}, ×{low / now:0.##} (expected ×1.2)");
            Ac(CreatureBonuses.LowHealthRows(near) && lm.LowMarked, $"its mark burns: rows {CreatureBonuses.LowHealthRows(near)}, mark {lm.LowMarked}");
            // Returning to full health must clear the mark and bring the blow back within 0.5 of
            // now.
            near.SetHealth(near.GetMaxHealth());
            yield return W(.6f);
            float healed = ThrowBlow(p, ref foe);
            Ac(Mathf.Abs(healed - now) < .5f && !lm.LowMarked, $"healed: blow {healed:0.#}, mark gone {!lm.LowMarked}");
            p.SetHealth(p.GetMaxHealth() * .4f);
            // The player is at 40% so that any restoration would show, and the "cd:" cooldowns and
            // restoration state are cleared so that earlier triggers cannot mask this case.
            OwnerCooldowns.Reset(p, "cd:", true); UniqueOps.Clear();
            // A death by the owner's sacrifice must not start restoration.
            MinionSacrifice.Sacrifice(p, list[2]);
            yield return W(.4f);
            Ac(!UniqueOps.Recovering(p), "sacrifice heals nothing");
            var loner = list[1];
            // A tiny pt_minion_life value written to the minion's ZDO makes it run out on its own,
            // and that death must not heal either.
            loner.GetComponent<ZNetView>().GetZDO().Set("pt_minion_life", .01f);
            yield return W(.8f);
            Ac(!UniqueOps.Recovering(p), "a minion that ran out heals nothing (it is " + (loner == null ? "gone" : "still there") + ")");
            // The cue counter and the delivered-health total are sampled first, so that only this
            // kill's effects are compared.
            int cueBefore = WaveFx.Shown[46];
            float delBefore = UniqueOps.DeliveredHealth;
            KillMinion(near, ref foe);
            yield return W(.4f);
            string restarted = UniqueOps.State;
            Ac(UniqueOps.Recovering(p) && WaveFx.Shown[46] > cueBefore,
               $"killed by an enemy: restoration runs ({restarted}), its cue shown {WaveFx.Shown[46] - cueBefore}");
            yield return W(3f);
            float dealt = UniqueOps.DeliveredHealth - delBefore;
            float want = p.GetMaxHealth() * fr / 100f;
            // Example: with 500 maximum health and a roll of 10, want is 50 and the tolerance is
            // 5.5, so dealt must fall between 44.5 and 55.5.
            Ac(Mathf.Abs(dealt - want) < want * .1f + .5f, $"{fr:0}% of maximum health over 3 s: {dealt:0.#} of {want:0.#}");
            p.AddEitr(99999f);
            // A second batch of three minions is called for the cooldown case.
            yield return CallThralls(p, 3);
            var secondBatch = called.Where(x => x != null).ToList();
            foreach (var m in secondBatch) LumFast(m);
            if (secondBatch.Count >= 3)
            {
                OwnerCooldowns.Reset(p, "cd:", true); UniqueOps.Clear();
                p.SetHealth(p.GetMaxHealth() * .4f);
                // Kills 0.25 s apart: the second must leave one restoration running, and its Left
                // reading must be below the first, so it was not restarted.
                KillMinion(secondBatch[0], ref foe);
                yield return W(.25f);
                string firstState = UniqueOps.State;
                KillMinion(secondBatch[1], ref foe);
                yield return W(.25f);
                string secondState = UniqueOps.State;
                Ac(firstState.StartsWith("1 running") && secondState.StartsWith("1 running")
                   && Left(secondState) < Left(firstState), "a death inside the 2 s cooldown adds nothing: " + firstState + " -> " + secondState);
                // With the two earlier waits, the third kill lands about 2.2 s after the first,
                // just past the cooldown.
                yield return W(1.7f);
                KillMinion(secondBatch[2], ref foe);
                yield return W(.25f);
                string third = UniqueOps.State;
                Ac(third.StartsWith("1 running") && Left(third) <= Left(firstState) + .5f, "past the cooldown it refreshes, one restoration: " + third + " (first " + firstState + ")");
            }
            else Ac(false, "could not call three more minions");
            // The last restoration gets time to finish before the cleanup removes minions, foe,
            // ring and staff and heals the player.
            yield return W(3.2f);
            Unsummon(MinionHud.Mine(p));
            if (foe != null) ZNetScene.instance.Destroy(foe.gameObject);
            EmptyRingCells(p); p.GetInventory().RemoveItem(ring);
            p.UnequipItem(staff, false); p.GetInventory().RemoveItem(staff);
            p.SetHealth(p.GetMaxHealth());

            // A foe that is gone or dead is spawned again where the first one stood, calmed, with
            // the same 100000 health.
            void Stand(Player pl, ref Character f)
            {
                if (f != null && !f.IsDead()) return;
                f = RcSpawn("Goblin", pl.transform.position + fwd * 6f, -fwd);
                if (f == null) return;
                Calm(new List<Character> { f });
                f.SetMaxHealth(100000f); f.SetHealth(100000f);
            }

            // The measured minion strikes the foe for 100 blunt; the blow is the health the foe
            // lost, after the keeper's minion rows and the minion's own bonuses.
            float ThrowBlow(Player pl, ref Character f)
            {
                Stand(pl, ref f);
                if (f == null || near == null) return 0f;
                float before = f.GetHealth();
                var hit = new HitData { m_point = f.GetCenterPoint(), m_dir = (f.transform.position - near.transform.position).normalized, m_hitType = HitData.HitType.EnemyHit };
                hit.m_damage.m_blunt = 100f;
                hit.SetAttacker(near);
                f.Damage(hit);
                return before - f.GetHealth();
            }

            // The foe deals the minion a lethal blow, so it dies killed by an enemy (not by its
            // keeper, a minion or itself).
            void KillMinion(Character m, ref Character f)
            {
                if (m == null) return;
                Stand(p, ref f);
                var hit = new HitData { m_point = m.GetCenterPoint(), m_dir = f != null ? (m.transform.position - f.transform.position).normalized : Vector3.down, m_hitType = HitData.HitType.EnemyHit, m_blockable = false, m_dodgeable = false };
                hit.m_damage.m_slash = 1e6f;
                hit.SetAttacker(f);
                m.Damage(hit);
            }
        }

        // Gives a called minion a life that outlasts the test, so its health is not capped to a
        // shrinking share of its lifetime and it does not expire between the readings.
        private static void LumFast(Character m)
        {
            var nv = m != null ? m.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid()) nv.GetZDO().Set(MinionLife.LifeKey, 1e12f);
        }

        /// <summary>
        /// Coroutine for the inventory-screen checks; bad totals the problems found, and ErrStart
        /// and ErrStop bracket the errors logged during the run.
        /// </summary>
        static IEnumerator Ui1019Step(Player p)
        {
            ErrStart();
            int bad = 0;
            var gui = InventoryGui.instance;
            var inv = p.GetInventory();
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);
            // The gate is saved here and put back only after the purse check.
            var gate = Wallet.Gate;
            Wallet.Gate = null;           // the plates are the same windows in a shop and in your inventory
            gui.Show(null);
            yield return W(ArenaFlat);
            // The weight line's parent is the plate it sits in, and that plate's parent is the
            // panel.
            var weight = (RectTransform)gui.m_weight.transform.parent;
            var panel = weight.parent;   // the panel the side plates stand in, whatever the game now puts there
            Line($"  plates: columned {SidePlates.Columned}; {Plate("TrashMode")}; {Plate("Armour")}; {Plate("Purse")}; {Plate("Weight")}");
            // The trash mode owns a plate now the Weight is no longer a drop target: over one, the hit must be the
            // plate's, marked * and called by its name.
            {
                // Over the purse, a result of "-" is accepted as well as a hit on the plate.
                string on = Hovered("TrashMode"), atPurse = Hovered("Purse");
                bad += Ok(IsPlate(on),
                          $"t1359 raycast over Delete: {on} (expected the plate first, marked *)");
                bad += Ok(atPurse == "-" || IsPlate(atPurse),
                          $"t1360 raycast over the purse: {atPurse} (expected the plate first, marked *)");
            }
            yield return Shot("ui-plates", ArenaBumpsMax);

            // t1359: Delete is a mode, not one-shot. It changes only what dropping an item on the white area does.
            var snips = Give(p, "Wood");
            var trash = Give(p, "Stone");
            yield return W(.2f);
            TrashMode.Press();                              // opens the question, trashes nothing
            yield return null;
            bool modeOn = TrashMode.Active;
            // Toggling marks the wood, and the second Press raises the question over what is
            // marked.
            TrashMode.Toggle(snips);
            yield return null;
            TrashMode.Press();
            yield return W(.4f);
            bool marked = TrashMode.PopupOpen;
            yield return Shot("ui-delete-ask", .2f);
            TrashMode.Accept();
            yield return W(ArenaBumpsMax);
            bad += Ok(modeOn && marked && !inv.ContainsItem(snips) && inv.ContainsItem(trash) && !TrashMode.Active,
                      $"t1359 Delete: mode on {modeOn}, question {marked}, marked wood gone {!inv.ContainsItem(snips)}, stone kept {inv.ContainsItem(trash)}, mode off after {!TrashMode.Active}");
            // and the mark follows the pointer: a stone carried over the bin is a candidate
            gui.SetupDragItem(trash, inv, trash.m_stack);
            yield return null;
            TrashMode.Press();
            yield return W(.4f);
            bool refused = TrashMode.PopupOpen && TrashMode.IsMarked(trash);
            TrashMode.Decline();
            TrashMode.Exit();
            gui.SetupDragItem(null, null, 1);
            yield return null;
            bad += Ok(refused && inv.ContainsItem(trash),
                      $"t1359 a stone carried onto Delete is marked and asked about {refused}, kept after «no» {inv.ContainsItem(trash)}");

            // t1360: the purse is a plate - one click takes its whole stack. Then empty, so the weight line does not move.
            inv.AddItem("Coins", 40, 1, 0, 0L, "", false, false);
            yield return W(.4f);
            int had = Wallet.Total(p);
            var sheetT = Gear.Module.CurrentSheet;
            // The purse is read by reflection from the private field "purse" of the current sheet;
            // it is null when no sheet is open, and the check then fails.
            var purse = sheetT == null ? null : Traverse.Create(sheetT).Field("purse").GetValue<PursePlate>();
            purse?.Press();
            yield return W(.4f);
            // A purse full of gold opens its split dialog instead of taking it: a click takes too much by accident.
            // Proof: either the coins go onto the cursor, or the split dialog stands open on top of the inventory.
            bool opens = (gui.m_dragItem != null && PassiveTree.Gear.State.Prefab(gui.m_dragItem) == "Coins") || (purse != null && purse.SplitOpen);
            yield return Shot("ui-purse-take", .2f);
            // Close whatever the click opened - the dialog, the cursor or the inventory - without losing the coins.
            if (purse != null && purse.SplitOpen) gui.m_splitDialog.gameObject.SetActive(false);
            gui.SetupDragItem(null, null, 1);
            Wallet.Gate = gate;
            // The `|` binds before `&&`, so with a purse present the check passes if the purse was
            // empty or if the click took the coins or opened the split.
            bad += Ok(purse != null && had == 0 | opens, $"t1360 purse: {had} coins in it, a click puts coins on the cursor or opens the split {opens}");
            gui.Hide();
            yield return W(ArenaBumpsMax);

            // t1346: it is an upgrade that yields an upgrade item, and a row must say which of the two an item is.
            // A Workbench close by is what opens its recipes: Player.InCraftTab does not
            // reach past four metres, which wrote ui-salvage/missing.
            Clear(p);
            // A workbench spawned two metres ahead lets the crafting panel open its recipes.
            var bench = ZNetScene.instance.GetPrefab("piece_workbench");
            var benchGo = UnityEngine.Object.Instantiate(bench,
                p.transform.position + Fw(p) * 2f, Quaternion.identity);
            yield return W(.8f);
            var st = benchGo.GetComponentInChildren<CraftingStation>();
            var plain = Give(p, "Club"); var magic = Give(p, "Club");
            // The common club and the magic club go to bag cells (2,2) and (3,2), off the hotbar, so
            // the salvage list offers both; their two rows' hues must differ.
            Quality(plain, 2, 2); Quality(magic, 3, 2); Rarity.Set(magic, ItemRarity.Magic); Rarity.Set(plain, ItemRarity.Common);
            gui.Show(null);
            yield return W(.4f);
            CraftSalvage.TestSalvaging(true);
            gui.UpdateCraftingPanel(false);
            yield return W(.4f);
            // Row colours in two rounds, not first-to-match: once UiGloss bakes the Far
            // material's tint, the inherited text materials go grey and the rows dim, so
            // no white row exists, and filtering for one hung the search forever.
            var ok2 = gui.m_availableRecipes.Select(e => (e.ItemData, CraftSalvage.TestRowHue(e.InterfaceElement))).ToList();
            // m2c is the first row whose item is magic, and p2c is the first row whose item is
            // neither magic nor magic-corrupt.
            var m2c = ok2.FirstOrDefault(r => r.Item1 != null && Rarity.Of(r.Item1) == ItemRarity.Magic);
            var p2c = ok2.FirstOrDefault(r => r.Item1 != null && Rarity.Of(r.Item1) != ItemRarity.Magic && !GemEffects.CorruptMagic(r.Item1));
            bad += Ok(m2c.Item1 != null && p2c.Item1 != null && m2c.Item2 != p2c.Item2, $"t1346 salvage rows: magic club colour {m2c.Item2}, plain club {p2c.Item2} (expected different)");
            // t1343 tab layout: the salvage lever belongs after the whole changeover column,
            // Upgrade and Enchant and Reroll, not in a slot two steps past Upgrade, where the
            // panel's own sorter buried it a zone behind. Column positions, not widget
            // identity: a Text can wear more than one component coat.
            var tab = CraftSalvage.Tab;
            if (tab != null && gui.m_tabUpgrade != null)
            {
                float up = gui.m_tabUpgrade.GetComponent<RectTransform>().anchoredPosition.x;
                float sx = tab.GetComponent<RectTransform>().anchoredPosition.x;
                // Example: with Craft at x 0 and Upgrade at 100, step is 100, and the salvage tab
                // passes anywhere in (100, 410].
                float step = up - gui.m_tabCraft.GetComponent<RectTransform>().anchoredPosition.x;
                bad += Ok(sx > up && sx <= up + step * 3.1f, $"t1343 salvage tab at x {sx:0} (Upgrade {up:0}, step {step:0}; expected right after Upgrade, not past the panel)");
            }
            yield return Shot("ui-salvage", ArenaBumpsMax);
            CraftSalvage.TestSalvaging(false);
            gui.Hide();
            UnityEngine.Object.Destroy(benchGo);
            Clear(p);
            yield return W(ArenaBumpsMax);

            // t1347: fortification lasts, adds past the cap, levels up per 10 over max health
            Rows(new Mod(Stat.MasteryHealth1, 1f), new Mod(Stat.FortFlat, 40f), new Mod(Stat.Restore, 0f) { Overs = new[] { Subject.OfFortification } });
            yield return W(.4f);
            // All fortification is spent so that the overheal check starts from zero.
            NewResources.SpendFortification(NewResources.Fortification);
            p.SetHealth(p.GetMaxHealth());   // a full use would wait out the burst-spent cooldown the earlier readings left running
            yield return W(ArenaFlat);
            // t1345: a second overheal inside the reserve's own second must not be lost. Every
            // completed overheal used to write the "granted in this second" marker whether it arrived
            // or not (1227) - and the gain refused for another reason at all, such as the per-resource
            // fortification reserve refusing one that would pass the rest - burnt the second too (1392).
            float fbath = Tunables.Of("overheal.fort-share");
            // At full health each heal of 10 is an overheal, and one frame apart all four fall
            // inside one second; a fortification share of 0.5 should then yield 20.
            for (int i = 0; i < 4; i++) { p.Heal(10f, false); yield return null; }
            yield return W(ArenaBumpsMax);
            float fortBefore = NewResources.Fortification;
            yield return W(ArenaFlat);
            // After the wait, a tiny heal gives the next gain a chance to land before the reading.
            p.Heal(.01f, false);
            yield return W(.2f);
            float now = NewResources.Fortification;
            // Passing needs 95% of 40 × share, or a full reserve, since the cap would stop the
            // gain there.
            bad += Ok(now >= 40f * fbath * .95f || now >= NewResources.FortMax - .01f,
                      $"t1345 four overheals of 10 inside one second: fortification {fortBefore:0.##} at once, {now:0.##} after the next gain (expected {40f * fbath:0.##}: nothing lost to the one-gain-a-second cooldown)");
            // t1347: fortification lasts, and an effect-duration percent lengthens it
            Rows(new Mod(Stat.MasteryHealth1, 1f), new Mod(Stat.FortFlat, 40f), new Mod(Stat.Restore, 0f) { Overs = new[] { Subject.OfFortification } }, new Mod(Stat.EffectDurationPct, 1f));
            yield return W(1.3f);
            NewResources.AddFortification(1f);
            float rem = NewResources.Fortification > 0
                ? Traverse.Create(typeof(NewResources)).Field("fortification").Method("Remaining", Time.time, NewResources.FortMax).GetValue<float>() : 0;
            bad += Ok(rem > Tunables.Of("fortification.duration") * 1.5f, $"t1345 fortification lasts {rem:0.#} s with +100% effect duration (base {Tunables.Of("fortification.duration"):0.#} s)");
            Rows();

            // t1348 jewel contrast and t1356 pinned tooltip are screenshot-only; no automated move of the mouse here.
            Line("  t1348 (jewel zone contrast) and t1356 (pinned tooltip with Alt) - look in game; not shot here");

            Clear(p);
            Rows();
            // The summary line reports OK only when no check added to bad.
            Line($"  ui1019: {(bad == 0 ? "OK" : $"{bad} problem(s)")}");
            Line($"  errors: {ErrStop()}");

            // A side plate's vertical band in world corners (top..bottom), or "name -" when it is
            // missing or hidden; Armour and Weight are the plates their texts sit in.
            string Plate(string name)
            {
                var r = name == "Armour" ? (gui.m_armor ? gui.m_armor.transform.parent as RectTransform : null)
                    : name == "Weight" ? weight : panel.Find(name) as RectTransform;
                if (!r || !r.gameObject.activeInHierarchy) return name + " -";
                var corner = new Vector3[4];
                r.GetWorldCorners(corner);
                return $"{name} {corner[2].y:0}..{corner[0].y:0}";
            }

            // What raycasts hit at a plate's centre, in order, joined by " > "; hits on the plate
            // itself are marked *. "-" when the plate or the event system is missing.
            string Hovered(string name)
            {
                var rt = panel.Find(name) as RectTransform;
                if (!rt || EventSystem.current == null) return "-";
                var corner = new Vector3[4];
                rt.GetWorldCorners(corner);
                var top = rt.GetComponentInParent<Canvas>();
                Camera cam = top && top.renderMode != RenderMode.ScreenSpaceOverlay ? top.worldCamera : null;
                Vector2 at = RectTransformUtility.WorldToScreenPoint(cam, (corner[0] + corner[2]) * .5f);
                var all = new List<RaycastResult>();
                EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = at }, all);
                return string.Join(" > ", all.Select(h => h.gameObject.name + (h.gameObject.transform.IsChildOf(rt) ? "*" : "")).ToArray());
            }

            // Places an item in the given inventory cell.
            void Quality(ItemDrop.ItemData it, int x, int y)
            {
                it.m_gridPos = new Vector2i(x, y);
                inv.Changed(false, false);
            }
        }

        // Whether the first raycast hit of a Hovered reading is the plate's own (marked *).
        private static bool IsPlate(string hits) => hits.Split(new[] { " > " }, StringSplitOptions.None)[0].EndsWith("*");
    }
}
