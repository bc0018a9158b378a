/*
 * Runs two stepped in-game test waves. Each resets the player, sets up gear or creatures, polls
 * the results over later frames and logs a pass or fail line per check. Inbox1020aStep covers
 * food-cell placement by API and by drag. It also follows a worn Demister through death, the
 * grave, respawn and an inventory save/load under four penalty settings, and checks blocked ram
 * pushes below block power. Inbox1020bStep covers enemy stars with the star switch on and off, the
 * sibling order of equip-corner images, and tooltip skill tags. Both open with ErrStart and close
 * with ErrStop, and the failed-check count passed to Check by ref picks the closing OK or problem
 * summary.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.UI;

namespace PassiveTree
{
    // The mod's self-test. Each inbox wave is an IEnumerator stepped over several frames.
    public static partial class SelfTest
    {
        static IEnumerator Inbox1020aStep(Player p)
        {
            ErrStart();
            int bad = 0;
            var inv = p.GetInventory();
            var zs = ZoneSystem.instance;
            Clear(p); Rows();
            yield return W(ArenaBumpsMax);

            // t1474: a food goes into the food cell both through the API and through the drag path.
            {
                // The checks run on a clone of each prefab's item data, with m_dropPrefab set to
                // that prefab. The first item IsBelt accepts with a capacity above zero wins; if
                // none does, beltName stays null, no belt is given and the log shows AgNone.
                string beltName = null;
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    var di = go != null ? go.GetComponent<ItemDrop>()?.m_itemData : null; if (di == null) continue;
                    var test = di.Clone(); test.m_dropPrefab = go;
                    if (Gear.State.IsBelt(test) && Gear.EquipmentApi.Capacity(test, true) > 0) { beltName = go.name; break; }
                }
                var belt = beltName != null ? GiveRaw(p, beltName) : null;
                if (belt != null) p.EquipItem(belt);
                yield return W(1.5f);
                // Read once, after the belt is worn; if it is 0, every food's Check fails no
                // matter what the cell does.
                int food0 = Selnotix.Api.Equipment.FoodCells(p);
                Line($"  t1474 belt {beltName ?? AgNone} worn {belt != null && p.IsItemEquiped(belt)}, food cells open {food0}");
                foreach (string food in new[] { "CookedMeat", "SerpentStew", "CarrotSoup", "Bread", "QueensJam", "Honey" })
                {
                    // Foods missing from ObjectDB, or that GiveRaw could not give, are skipped and
                    // produce no Check line at all.
                    if (ObjectDB.instance.GetItemPrefab(food) == null) continue;
                    var f = GiveRaw(p, food); if (f == null) continue;
                    // The stack is capped at 3 or the item's max stack, whichever is smaller; a
                    // food with max stack 1 gets 1.
                    f.m_stack = Mathf.Min(3, f.m_shared.m_maxStackSize);
                    bool accepts = Selnotix.Api.Equipment.Accepts("food.0", f);
                    bool open = Selnotix.Api.Equipment.IsOpen(p, "food.0");
                    bool put = Selnotix.Api.Equipment.Put(p, "food.0", f);
                    yield return W(ArenaBumpsMax);
                    bool inCell = InCell(p, Gear.Slot.Food0) == food;
                    // Emptying the cell between the API put and the drag path keeps the second
                    // check from passing on the item the API already placed.
                    Gear.State.Clear(p, Gear.Slot.Food0);
                    yield return W(0.2f);
                    // The drag path takes the first inventory item of this prefab and moves its
                    // whole stack, so a null here makes the drag result False.
                    var item = inv.GetAllItems().FirstOrDefault(i => Gear.State.Prefab(i) == food);
                    bool through = item != null
                        && Gear.State.AssignFrom(p, Gear.Slot.Food0, inv, item, item.m_stack);
                    yield return W(ArenaBumpsMax);
                    bool dragged = InCell(p, Gear.Slot.Food0) == food;
                    // One Check per food folds the open-cell count, both paths and both cell
                    // readings together; the message shows which part was False.
                    Check(food0 > 0 && accepts && open && put && through && inCell && dragged,
                        $"t1474 {food} (food {f.m_shared.m_food}): accepts {accepts}, open {open}, API put {put} -> in the cell {inCell}; drag path {through} -> in the cell {dragged} (expected all True)", ref bad);
                    Gear.State.Clear(p, Gear.Slot.Food0);
                    yield return W(0.1f);
                    // Removes every remaining copy of this food so none carries into later foods
                    // or blocks.
                    inv.GetAllItems().Where(i => Gear.State.Prefab(i) == food).ToList().ForEach(i => inv.RemoveItem(i));
                }
                Clear(p); Rows();
            }

            // t1472: a worn wisp stays whole through death, the grave, the respawn and a save/load,
            // under each death penalty.
            {
                // Both key states are saved here and written back in the finally below, whatever
                // the four cases leave behind.
                bool keepD = HasKey(zs, (GlobalKeys)19);
                bool graveD = HasKey(zs, (GlobalKeys)21);
                // Both are resolved by name through reflection; if the Respawned type or its
                // Postfix is absent, respawned is null and the ?.Invoke further down does nothing.
                var fromGrave = Traverse.Create(AccessTools.TypeByName("PassiveTree.Gear.Death")).Field("fromGrave");
                System.Reflection.MethodInfo respawned = AccessTools.Method(AccessTools.TypeByName("PassiveTree.Gear.Death+Respawned"), "Postfix");
                try
                {
                    // Each case sets the two keys from keep and grave, and calm adds one BoundGear
                    // mod through Rows before the wisp is given.
                    foreach (var (tag, keep, grave, calm)
                        in new[] { ("default", false, false, false), ("keep equipment", true, false, false),
                                   ("Grave Tether", false, false, true), ("hard penalty", false, true, false) })
                    {
                        SetKey(zs, (GlobalKeys)19, keep);
                        SetKey(zs, (GlobalKeys)21, grave);
                        Clear(p);
                        if (calm) Rows(new Mod(Stat.BoundGear, 1));
                        else Rows();
                        yield return W(ArenaBumpsMax);
                        var wisp = GiveRaw(p, "Demister");
                        // The break leaves all cases, but the finally still restores the keys and
                        // the player.
                        if (wisp == null) { Line("  t1472 SKIP: no Demister"); break; }
                        p.EquipItem(wisp);
                        // Polls in 0.2 s steps for at most 4 s, about 20 tries, until the cell
                        // reports the Demister.
                        for (float t = 0; t < 4f && InCell(p, Gear.Slot.UtilityWisp) != "Demister"; t += 0.2f) yield return W(0.2f);
                        yield return W(1f);
                        bool put = InCell(p, Gear.Slot.UtilityWisp) == "Demister";
                        // Tombstones present before the death are listed so the new one can be
                        // found as the one missing from this list.
                        var beforeTomb = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
                        p.CreateTombStone();
                        yield return W(0.8f);
                        var tomb = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(t => !beforeTomb.Contains(t));
                        // With no new tombstone, graveInv is null, inGrave counts 0 and the grave
                        // move below is skipped.
                        var graveInv = tomb ? tomb.GetComponent<Container>().GetInventory() : null;
                        int onBody = WispsOnBody(p);
                        int inGrave = graveInv != null ? graveInv.GetAllItems().Count(i => Gear.State.Prefab(i) == "Demister") : 0;
                        // The postfix is static, so it is invoked with no target and the player as
                        // its only argument.
                        respawned?.Invoke(null, new object[] { p });
                        yield return W(0.5f);
                        if (graveInv != null)
                        {
                            // fromGrave is true only for the duration of MoveAll, and the finally
                            // resets it even if MoveAll throws.
                            fromGrave.SetValue(true);
                            try { inv.MoveAll(graveInv); } finally { fromGrave.SetValue(false); }
                        }
                        yield return W(1.5f);
                        int afterOnBody = WispsOnBody(p);
                        int afterItems = WispItems(p);
                        int afterGround = WispsOnGround(p);
                        string afterCell = InCell(p, Gear.Slot.UtilityWisp);
                        // Writing the inventory into a ZPackage and loading it back from the raw
                        // bytes reproduces a save and load without leaving the game.
                        var wirePack = new ZPackage();
                        inv.Save(wirePack);
                        inv.Load(new ZPackage(wirePack.GetArray()));
                        yield return W(1f);
                        int afterSave = WispsOnBody(p);
                        // At death the wisp must be in exactly one place: 1 on the body and 0 in
                        // the grave, or 0 and 1. Afterwards there must be one on the body, one
                        // item, none on the ground and the Demister back in its cell.
                        Check(put && onBody + inGrave == 1 && afterOnBody == 1 && afterItems == 1 && afterGround == 0 && afterCell == "Demister" && afterSave == 1,
                            $"t1472 {tag}: wisp in its cell {put}; at death on the body {onBody}, in the grave {inGrave}; " +
                            $"after the respawn and the grave {afterOnBody} ({afterItems} item(s)), cell {afterCell ?? "empty"}, ground {afterGround}; after a save/load {afterSave} (expected 1 everywhere, in its cell)", ref bad);
                        if (tomb) ZNetScene.instance.Destroy(tomb.gameObject);
                    }
                }
                finally
                {
                    // In an iterator this finally also runs when the enumerator is disposed early,
                    // so the keys are restored even if the wave is stopped mid-case.
                    SetKey(zs, (GlobalKeys)19, keepD);
                    SetKey(zs, (GlobalKeys)21, graveD);
                    Clear(p); Rows();
                }
                Clear(p); Rows();
                yield return W(ArenaBumpsMax);
            }

            // t1461: ram pushes just under the block power neither stagger the player nor wear the cape.
            {
                // The buckler is tried first and the wood shield is the fallback; the cape is the
                // item whose durability is checked.
                var calmCape = GiveRaw(p, "CapeDeerHide"); if (calmCape != null) p.EquipItem(calmCape);
                var calmShield = GiveRaw(p, "ShieldBronzeBuckler") ?? GiveRaw(p, "ShieldWood");
                if (calmShield != null) p.EquipItem(calmShield);
                yield return W(1.5f);
                var calmAttacker = RcSpawn("Goblin", p.transform.position + p.transform.forward * 3f, -p.transform.forward);
                if (calmAttacker == null || calmCape == null || calmShield == null) { Check(false, "t1461 no fuling, cape or shield", ref bad); }
                else
                {
                    var attackerAi = calmAttacker.GetComponent<MonsterAI>();
                    // With its AI off the goblin does not attack, so only the scripted rams reach
                    // the player.
                    if (attackerAi != null) attackerAi.enabled = false;
                    // God mode is off so the hits really land; it is switched back on after this
                    // block in every branch, including the failed spawn.
                    p.SetGodMode(false);
                    p.AddStamina(999f);
                    // Power comes from the shield at the current Blocking skill factor; each ram
                    // hits at 98 %, so a power of 40 gives rams of 39.2.
                    float power = calmShield.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking));
                    float capeBeforeRams = calmCape.m_durability, shieldBeforeRams = calmShield.m_durability;
                    int staggers = 0, rams = 0;
                    while (rams < 6)
                    {
                        // Blocking, a block timer of 1 and full stamina are forced again before
                        // every ram, so each push meets a raised shield.
                        p.m_blocking = true; Traverse.Create(p).Field("m_blockTimer").SetValue(1f); p.AddStamina(999f);
                        yield return null;
                        ShieldOps.TestRamHit(p, calmAttacker, power * 0.98f);
                        yield return null;
                        // Staggering is read one frame after the hit, before the 0.4 s gap that
                        // follows.
                        if (p.IsStaggering()) staggers++;
                        yield return W(0.4f);
                        rams++;
                    }
                    p.m_blocking = false;
                    // Only the stagger count and the cape's durability decide the result; the
                    // shield's durability is logged but not tested.
                    Check(staggers == 0 && Mathf.Approximately(calmCape.m_durability, capeBeforeRams),
                        $"t1461/t1420 six ram pushes at 98% of block power {power:0}: staggered {staggers} time(s), cape durability {capeBeforeRams:0.#} -> {calmCape.m_durability:0.#}, shield {shieldBeforeRams:0.#} -> {calmShield.m_durability:0.#} (expected 0 staggers, cape unchanged; the shield may drain like a block)", ref bad);
                    ZNetScene.instance.Destroy(calmAttacker.gameObject);
                }
                p.SetGodMode(true);
                Clear(p); Rows();
            }
            Line($"  inbox1020a: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line($"  errors: {ErrStop()}");
        }

        static IEnumerator Inbox1020bStep(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p); Rows();
            yield return W(ArenaBumpsMax);

            // t1427: on a level-5 creature the star display follows the switch, ours and the game's.
            {
                // The switch is remembered, with a missing setting counted as on, and written back
                // after the creature test.
                bool ourStars = RarityHud.StarCounter == null || RarityHud.StarCounter.Value;
                var c = RcSpawn("Greyling", p.transform.position + p.transform.forward * 4f, -p.transform.forward);
                if (c == null) { Check(false, "t1427 no Greyling", ref bad); }
                else
                {
                    var ai = c.GetComponent<MonsterAI>();
                    if (ai != null) ai.enabled = false;
                    c.SetLevel(5);
                    yield return W(.50f);
                    // A one-point blunt hit from the player is used to bring up the enemy bar; the
                    // loop repeats it until the hud holds this creature or 4 s pass.
                    var hit = new HitData(); hit.m_damage.m_blunt = 1f; hit.m_point = c.GetCenterPoint(); hit.SetAttacker(p);
                    c.Damage(hit);
                    for (float t = 0; t < 4f && (EnemyHud.instance == null || !EnemyHud.instance.m_huds.ContainsKey(c)); t += .2f) { c.Damage(hit); yield return W(.2f); }
                    Line($"    enemy bar for the Greyling: {EnemyHud.instance != null && EnemyHud.instance.m_huds.ContainsKey(c)}");
                    yield return W(.8f);
                    if (RarityHud.StarCounter != null) RarityHud.StarCounter.Value = true;
                    yield return W(ArenaFlat);
                    int starsOn = CountStars(c, out bool foreignOn, ref bad);
                    // When none of our stars are counted, the images the foreign-star rule picks
                    // up are logged to help read the failure.
                    if (starsOn <= 0 && EnemyHud.instance != null && EnemyHud.instance.m_huds.TryGetValue(c, out var gHud) && gHud.m_gui != null)
                        Line("    images the foreign-star rule takes for another mod's stars: [" + RarityHud.ForeignStarImages(gHud.m_gui) + "]");
                    if (RarityHud.StarCounter != null) RarityHud.StarCounter.Value = false;
                    yield return W(ArenaFlat);
                    int starsOff = CountStars(c, out bool foreignOff, ref bad);
                    // The check also fails when the StarCounter setting does not exist, since the
                    // switch could not be flipped.
                    Check(RarityHud.StarCounter != null && (starsOn > 0 || foreignOn) && starsOff == 0 && !foreignOff,
                        $"t1427 level-5 Greyling: stars on - ours {starsOn}, game's groups {foreignOn}; switch off - ours {starsOff}, game's groups {foreignOff} (expected some, then 0 and False)", ref bad);
                    ZNetScene.instance.Destroy(c.gameObject);
                }
                if (RarityHud.StarCounter != null) RarityHud.StarCounter.Value = ourStars;
            }

            // equip corners (t1117): another mod's copy of the corners stays under the icon, ours go over it.
            {
                // Builds a bare cell: host, then bkg holding icon and the corners image, with the
                // corners moved to index 0 under the icon.
                var host = new GameObject("PT_t1117_cell", typeof(RectTransform)); var cell = host.transform;
                var back = new GameObject("bkg", typeof(RectTransform), typeof(Image)); back.transform.SetParent(cell, false);
                var image = new GameObject("icon", typeof(RectTransform), typeof(Image)); image.transform.SetParent(back.transform, false);
                var corners = new GameObject("equiped", typeof(RectTransform), typeof(Image)); corners.transform.SetParent(back.transform, false);
                corners.transform.SetSiblingIndex(0);
                EquippedCorners.Dress(corners.GetComponent<Image>(), image.transform, host);
                // The copy starts last, then takes the corners' index 0, pushing the corners to 1
                // and the icon to 2. keptAt is 0, and the second Dress must lift our corners above
                // the icon while the copy stays below it.
                var ext = UnityEngine.Object.Instantiate(corners, back.transform);
                ext.name = "magicItem"; ext.transform.SetSiblingIndex(corners.transform.GetSiblingIndex());
                int keptAt = ext.transform.GetSiblingIndex();
                EquippedCorners.Dress(corners.GetComponent<Image>(), image.transform, host);
                Check(ext.transform.GetSiblingIndex() < image.transform.GetSiblingIndex() && corners.transform.GetSiblingIndex() > image.transform.GetSiblingIndex(),
                    $"t1117 EpicLoot background index {keptAt} -> {ext.transform.GetSiblingIndex()}, icon {image.transform.GetSiblingIndex()}, our corners {corners.transform.GetSiblingIndex()} (expected background under the icon, corners over it)", ref bad);
                // Destroying the host removes the whole test hierarchy with it.
                UnityEngine.Object.Destroy(host);
            }

            // tooltip skill line (t1074): the category follows the item, a helmet with a weapon skill gets none
            {
                var leatherHelm = GiveRaw(p, "HelmetLeather");
                if (leatherHelm == null) { Check(false, "t1074 no leather helmet", ref bad); }
                else
                {
                    // m_shared is replaced by a MemberwiseClone shallow copy, so setting
                    // m_skillType to Swords touches only the copy and not the shared data the
                    // given helmet uses.
                    var testedHelmet = leatherHelm.Clone();
                    testedHelmet.m_shared = (ItemDrop.ItemData.SharedData)typeof(object)
                        .GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .Invoke(leatherHelm.m_shared, null);
                    testedHelmet.m_shared.m_skillType = Skills.SkillType.Swords;
                    // If TagsOf is not found, both strings become "?", so the helmet check passes
                    // and the sword check fails.
                    var tagsOf = AccessTools.Method(typeof(ItemTooltip), "TagsOf");
                    string unbound = tagsOf != null ? (string)tagsOf.Invoke(null, new object[] { testedHelmet }) : "?";
                    Check(unbound.IndexOf("Sword", System.StringComparison.OrdinalIgnoreCase) < 0 && unbound.IndexOf("Melee", System.StringComparison.OrdinalIgnoreCase) < 0,
                        $"t1074 a helmet with the default Swords skill: tags «{unbound}» (expected no Sword, no Melee)", ref bad);
                    var tagSword = GiveRaw(p, "SwordBronze");
                    string bound = tagSword != null && tagsOf != null ? (string)tagsOf.Invoke(null, new object[] { tagSword }) : "?";
                    Check(bound.IndexOf("Sword", System.StringComparison.OrdinalIgnoreCase) >= 0, $"t1074 a bronze sword keeps its tags: «{bound}»", ref bad);
                }
            }
            // Both waves end with Clear and Rows before the summary lines.
            Clear(p); Rows();
            Line($"  inbox1020b: {(bad == 0 ? "OK" : bad + " problem(s)")}");
            Line($"  errors: {ErrStop()}");
        }
    }
}
