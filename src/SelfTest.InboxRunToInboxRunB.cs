/*
 * Two coroutine self-tests run against a live player. Each one resets the player and its rows,
 * waits between game actions so equipment changes can settle, and adds one to a local counter for
 * each failed check. Each ends by printing a summary and the errors captured since ErrStart.
 * InboxRun covers food cells opened by a belt, a wisp surviving death under four world-key
 * settings, and ram pushes against a raised shield. InboxRunB covers the star switch on an enemy
 * bar, the layer order of corner dressing in a cell, and tooltip tags that ignore a skill type on
 * armor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Gear;
using PassiveTree.UI;
using Selnotix.Api;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs three scenario groups in a fixed order. Each group starts from Clear and Rows, so
        /// one group's gear cannot affect the next.
        /// </summary>
        private static IEnumerator InboxRun(Player p)
        {
            ErrStart();
            int bad = 0;
            Inventory inv = p.GetInventory();
            var zs = ZoneSystem.instance;
            Clear(p);
            Rows();
            yield return W(0.3f);
            // The first belt in the item list that opens cells.
            string beltPrefab = null;
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop.ItemData proto = go != null ? go.GetComponent<ItemDrop>()?.m_itemData : null;
                if (proto == null) continue;
                ItemDrop.ItemData probe = proto.Clone();
                probe.m_dropPrefab = go;
                if (State.IsBelt(probe) && EquipmentApi.Capacity(probe, true) > 0)
                {
                    beltPrefab = go.name;
                    break;
                }
            }
            // If no belt qualifies, beltItem stays null and nothing is worn. Every food check then
            // fails, because it requires foodCells > 0.
            ItemDrop.ItemData beltItem = beltPrefab != null ? GiveRaw(p, beltPrefab) : null;
            if (beltItem != null) p.EquipItem(beltItem);
            yield return W(1.5f);
            int foodCells = Equipment.FoodCells(p);
            Line($"  t1474 belt {beltPrefab ?? AgNone} worn {beltItem != null && p.IsItemEquiped(beltItem)}, food cells open {foodCells}");
            string[] foods = { "CookedMeat", "SerpentStew", "CarrotSoup", "Bread", "QueensJam", "Honey" };
            for (int fi = 0; fi < foods.Length; fi++)
            {
                string food = foods[fi];
                // Foods missing from the item database, or that cannot be given, are skipped
                // without counting as failures.
                if (ObjectDB.instance.GetItemPrefab(food) == null) continue;
                ItemDrop.ItemData foodItem = GiveRaw(p, food);
                if (foodItem == null) continue;
                // The stack is capped at three, or at the item's max stack when that is lower. For
                // example, a max stack of 1 gives 1.
                foodItem.m_stack = Mathf.Min(3, foodItem.m_shared.m_maxStackSize);
                bool accepts = Equipment.Accepts("food.0", foodItem);
                bool open = Equipment.IsOpen(p, "food.0");
                bool putOK = Equipment.Put(p, "food.0", foodItem);
                yield return W(0.3f);
                // Two routes are checked in turn: first the API Put, then, after the cell is
                // cleared, an AssignFrom of the loose inventory copy with its whole stack, the
                // drag route.
                bool inCell = CellPrefab(Slot.Food0) == food;
                State.Clear(p, Slot.Food0);
                yield return W(0.2f);
                ItemDrop.ItemData loose = inv.GetAllItems().FirstOrDefault(i => State.Prefab(i) == food);
                bool stored = loose != null && State.AssignFrom(p, Slot.Food0, inv, loose, loose.m_stack);
                yield return W(0.3f);
                bool inCell2 = CellPrefab(Slot.Food0) == food;
                // A food passes only when all seven conditions hold. A failure message shows which
                // of them was False.
                Check(foodCells > 0 && accepts && open && putOK && inCell && stored && inCell2,
                    $"t1474 {food} (food {foodItem.m_shared.m_food}): accepts {accepts}, open {open}, API put {putOK} -> in the cell {inCell}; drag path {stored} -> in the cell {inCell2} (expected all True)", ref bad);
                State.Clear(p, Slot.Food0);
                yield return W(0.1f);
                // Leftovers are matched by drop prefab name, or by shared name when there is none,
                // ignoring case. ToList takes a snapshot first, so removing items does not change
                // the sequence being enumerated.
                foreach (ItemDrop.ItemData left in inv.GetAllItems()
                             .Where(i => string.Equals(i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name,
                                                       food, StringComparison.OrdinalIgnoreCase))
                             .ToList())
                    inv.RemoveItem(left);
            }
            Clear(p);
            Rows();
            // Both death keys are saved here so the finally block can put back the world's
            // settings after the four passes.
            bool savedKeep = KeyOn(GlobalKeys.DeathKeepEquip);
            bool savedHard = KeyOn(GlobalKeys.DeathDeleteUnequipped);
            // Reflection reaches the death code's private fromGrave flag and its respawn postfix.
            // The postfix is invoked with a null-conditional call, so it is skipped when the
            // method is not found.
            var fromGrave = Traverse.Create(AccessTools.TypeByName("PassiveTree.Gear.Death")).Field("fromGrave");
            var respawnPost = AccessTools.Method(AccessTools.TypeByName("PassiveTree.Gear.Death+Respawned"), "Postfix");
            try
            {
                (string label, bool keep, bool hard, bool tether)[] passes = {
                    ("default", false, false, false),
                    ("keep equipment", true, false, false),
                    ("Grave Tether", false, false, true),
                    ("hard penalty", false, true, false) };
                for (int pass = 0; pass < passes.Length; pass++)
                {
                    var (label, keep, hard, tether) = passes[pass];
                    SetKey(GlobalKeys.DeathKeepEquip, keep);
                    SetKey(GlobalKeys.DeathDeleteUnequipped, hard);
                    Clear(p);
                    if (tether)
                        Rows(new Mod(Stat.BoundGear, 1f, false));
                    else
                        Rows();
                    yield return W(0.3f);
                    ItemDrop.ItemData demister = GiveRaw(p, "Demister");
                    if (demister == null)
                    {
                        Line("  t1472 SKIP: no Demister");
                        // The break leaves all remaining passes, but the finally block below still
                        // restores the keys.
                        break;
                    }
                    p.EquipItem(demister);
                    // Polls every 0.2 s for up to 4 s, at most 20 waits, until the Demister shows
                    // in the wisp cell.
                    for (float slept = 0f; slept < 4f && CellPrefab(Slot.UtilityWisp) != "Demister"; slept += 0.2f)
                        yield return W(0.2f);
                    yield return W(1f);
                    bool worn = CellPrefab(Slot.UtilityWisp) == "Demister";
                    // Tombstones are snapshotted before CreateTombStone, so the new grave is the
                    // first one not in this list.
                    List<TombStone> oldTombs = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
                    p.CreateTombStone();
                    yield return W(0.8f);
                    TombStone t = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                        .FirstOrDefault(tt => !oldTombs.Contains(tt));
                    // t relies on Unity's object-to-bool test. When no new tomb appears, gInv is
                    // null and the grave count is 0.
                    Inventory gInv = t ? t.GetComponent<Container>().GetInventory() : null;
                    int bodyWisp = BodyWisps();
                    int tombWisp = gInv != null ? gInv.GetAllItems().Count(i =>
                        State.Prefab(i) == "Demister") : 0;
                    // Calling the postfix directly with the player stands in for the respawn hook.
                    respawnPost?.Invoke(null, new object[] { p });
                    yield return W(0.5f);
                    if (gInv != null)
                    {
                        // fromGrave is true only during MoveAll, so the death code treats this
                        // move as looting the grave. The inner finally clears it even if MoveAll
                        // throws.
                        fromGrave.SetValue(true);
                        try { inv.MoveAll(gInv); }
                        finally { fromGrave.SetValue(false); }
                    }
                    yield return W(1.5f);
                    int wisps2 = BodyWisps();
                    int items2 = WispItems();
                    int ground = GroundWisps();
                    string g2 = CellPrefab(Slot.UtilityWisp);
                    // Saving into a ZPackage and loading from a new package built from its bytes
                    // is a round trip. It shows whether the wisp survives serialization.
                    ZPackage zp = new ZPackage();
                    inv.Save(zp);
                    inv.Load(new ZPackage(zp.GetArray()));
                    yield return W(1f);
                    int final = BodyWisps();
                    // The wisp must exist exactly once at death, on the body or in the grave.
                    // Afterwards it must be one body wisp and one item, none on the ground, in its
                    // cell, and still one after reload.
                    Check(worn && bodyWisp + tombWisp == 1 && wisps2 == 1 && items2 == 1 && ground == 0
                        && g2 == "Demister" && final == 1,
                        $"t1472 {label}: wisp in its cell {worn}; at death on the body {bodyWisp}, in the grave {tombWisp}; after the respawn and the grave {wisps2} ({items2} item(s)), cell {g2 ?? "empty"}, ground {ground}; after a save/load {final} (expected 1 everywhere, in its cell)", ref bad);
                    // The grave is destroyed so the next pass's new-tomb search sees only its own.
                    if (t)
                        ZNetScene.instance.Destroy(t.gameObject);
                }
            }
            finally
            {
                // Runs after the last pass, after the break, or if a pass throws, leaving the keys
                // and the player's rows as before.
                SetKey(GlobalKeys.DeathKeepEquip, savedKeep);
                SetKey(GlobalKeys.DeathDeleteUnequipped, savedHard);
                Clear(p);
                Rows();
            }
            Clear(p);
            Rows();
            yield return W(0.3f);
            ItemDrop.ItemData cloakT = GiveRaw(p, "CapeDeerHide");
            if (cloakT != null) p.EquipItem(cloakT);
            // Falls back to the wooden shield when the bronze buckler cannot be given.
            ItemDrop.ItemData shieldT = GiveRaw(p, "ShieldBronzeBuckler") ?? GiveRaw(p, "ShieldWood");
            if (shieldT != null) p.EquipItem(shieldT);
            yield return W(1.5f);
            Character pm = RcSpawn("Goblin", p.transform.position + p.transform.forward * 3f,
                -p.transform.forward);
            if (pm == null || cloakT == null || shieldT == null)
            {
                Check(false, "t1461 no fuling, cape or shield", ref bad);
            }
            else
            {
                // AI is disabled so only the scripted pushes reach the player. God mode is
                // switched off so the hits are processed for real.
                MonsterAI pmAI = pm.GetComponent<MonsterAI>();
                if (pmAI != null) pmAI.enabled = false;
                p.SetGodMode(false);
                p.AddStamina(999f);
                // Each push is 98% of the shield's block power at the player's blocking skill. For
                // example, a power of 40 gives pushes of 39.2, just under what the shield holds.
                float pmStamina = shieldT.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking));
                float capeBefore = cloakT.m_durability;
                float shieldBefore = shieldT.m_durability;
                int staggers = 0;
                for (int strike = 0; strike < 6; strike++)
                {
                    // Before each push, blocking is forced on, the private block timer is set to 1
                    // through reflection, and stamina is refilled. A frame passes before the hit
                    // and another before the stagger is read.
                    p.m_blocking = true;
                    Traverse.Create(p).Field("m_blockTimer").SetValue(1f);
                    p.AddStamina(999f);
                    yield return null;
                    ShieldOps.TestRamHit(p, pm, pmStamina * 0.98f);
                    yield return null;
                    if (p.IsStaggering()) staggers++;
                    yield return W(0.4f);
                }
                p.m_blocking = false;
                // Only the cape's durability is required to stay the same. The shield's is
                // reported but not checked.
                Check(staggers == 0 && Mathf.Approximately(cloakT.m_durability, capeBefore),
                    $"t1461/t1420 six ram pushes at 98% of block power {pmStamina:0}: staggered {staggers} time(s), cape durability {capeBefore:0.#} -> {cloakT.m_durability:0.#}, shield {shieldBefore:0.#} -> {shieldT.m_durability:0.#} (expected 0 staggers, cape unchanged; the shield may drain like a block)", ref bad);
                ZNetScene.instance.Destroy(pm.gameObject);
            }
            p.SetGodMode(true);
            Clear(p);
            Rows();
            Line("  inbox1020a: " + (bad == 0 ? "OK" : $"{bad} problem(s)"));
            Line("  errors: " + ErrStop());
        }

        /// <summary>
        /// Runs three independent checks and ends with its own summary and error capture.
        /// </summary>
        private static IEnumerator InboxRunB(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p);
            Rows();
            yield return W(0.3f);
            bool starsWere = RarityHud.StarCounter == null || RarityHud.StarCounter.Value;
            Character mob = RcSpawn("Greyling", p.transform.position + p.transform.forward * 4f,
                -p.transform.forward);
            if (mob == null)
            {
                Check(false, "t1427 no Greyling", ref bad);
            }
            else
            {
                MonsterAI mobAI = mob.GetComponent<MonsterAI>();
                if (mobAI != null) mobAI.enabled = false;
                // Level 5 gives the Greyling stars. One-point blunt hits repeat every 0.2 s, up to
                // 4 s, until the enemy HUD lists the mob.
                mob.SetLevel(5);
                yield return W(0.5f);
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 1f;
                hit.m_point = mob.GetCenterPoint();
                hit.SetAttacker(p);
                mob.Damage(hit);
                for (float slept = 0f; slept < 4f && !(EnemyHud.instance != null
                    && EnemyHud.instance.m_huds.ContainsKey(mob)); slept += 0.2f)
                {
                    mob.Damage(hit);
                    yield return W(0.2f);
                }
                Line($"    enemy bar for the Greyling: {EnemyHud.instance != null && EnemyHud.instance.m_huds.ContainsKey(mob)}");
                yield return W(0.8f);
                if (RarityHud.StarCounter != null)
                    RarityHud.StarCounter.Value = true;
                yield return W(ArenaFlat);
                // WStarCount returns this mod's star count and, through its out value, whether the
                // game's own star groups are shown.
                int on = WStarCount(out bool nativeOn);
                // When no stars are counted, the images that the foreign-star rule would take are
                // printed to help diagnosis.
                if (on <= 0 && EnemyHud.instance != null && EnemyHud.instance.m_huds.TryGetValue(mob, out EnemyHud.HudData hud)
                    && hud.m_gui != null)
                    Line($"    images the foreign-star rule takes for another mod's stars: [{RarityHud.ForeignStarImages(hud.m_gui)}]");
                if (RarityHud.StarCounter != null)
                    RarityHud.StarCounter.Value = false;
                yield return W(ArenaFlat);
                int off = WStarCount(out bool nativeOff);
                // Passes only if the setting exists, stars appear when it is on, and both counts
                // are gone when it is off.
                Check(RarityHud.StarCounter != null && (on > 0 || nativeOn) && off == 0 && !nativeOff,
                    $"t1427 level-5 Greyling: stars on - ours {on}, game's groups {nativeOn}; switch off - ours {off}, game's groups {nativeOff} (expected some, then 0 and False)", ref bad);
                ZNetScene.instance.Destroy(mob.gameObject);
            }
            if (RarityHud.StarCounter != null)
                RarityHud.StarCounter.Value = starsWere;
            GameObject gem = new GameObject("PT_t1117_cell", typeof(RectTransform));
            Transform gc = gem.transform;
            GameObject backGround = new GameObject("bkg", typeof(RectTransform), typeof(Image));
            backGround.transform.SetParent(gc, false);
            GameObject pictureImage = new GameObject("icon", typeof(RectTransform), typeof(Image));
            pictureImage.transform.SetParent(backGround.transform, false);
            GameObject pipImage = new GameObject("equiped", typeof(RectTransform), typeof(Image));
            pipImage.transform.SetParent(backGround.transform, false);
            pipImage.transform.SetSiblingIndex(0);
            EquippedCorners.Dress(pipImage.GetComponent<Image>(), pictureImage.transform, gem);
            // A copy named like another mod's background is placed at the corners' index before
            // the second Dress. The check then requires it to sit under the icon, with the corners
            // above.
            GameObject tipCopy = UnityEngine.Object.Instantiate(pipImage, backGround.transform);
            tipCopy.name = "magicItem";
            tipCopy.transform.SetSiblingIndex(pipImage.transform.GetSiblingIndex());
            int tipBefore = tipCopy.transform.GetSiblingIndex();
            EquippedCorners.Dress(pipImage.GetComponent<Image>(), pictureImage.transform, gem);
            Check(tipCopy.transform.GetSiblingIndex() < pictureImage.transform.GetSiblingIndex()
                && pipImage.transform.GetSiblingIndex() > pictureImage.transform.GetSiblingIndex(),
                $"t1117 EpicLoot background index {tipBefore} -> {tipCopy.transform.GetSiblingIndex()}, icon {pictureImage.transform.GetSiblingIndex()}, our corners {pipImage.transform.GetSiblingIndex()} (expected background under the icon, corners over it)", ref bad);
            UnityEngine.Object.Destroy(gem);
            ItemDrop.ItemData helm = GiveRaw(p, "HelmetLeather");
            if (helm == null) Check(false, "t1074 no leather helmet", ref bad);
            else
            {
                ItemDrop.ItemData helmSwords = helm.Clone();
                // m_shared is replaced by a memberwise copy of the helmet's shared data, so the
                // Swords skill set below lands on the copy rather than on helm.m_shared.
                helmSwords.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod(
                    "MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(helm.m_shared, null);
                helmSwords.m_shared.m_skillType = Skills.SkillType.Swords;
                // TagsOf is private and reached through reflection. When it is not found, both tag
                // strings read "?".
                MethodInfo tags = AccessTools.Method(typeof(ItemTooltip), "TagsOf");
                string tagList = tags != null ? (string)tags.Invoke(null, new object[] { helmSwords }) : "?";
                Check(tagList.IndexOf("Sword", StringComparison.OrdinalIgnoreCase) < 0
                    && tagList.IndexOf("Melee", StringComparison.OrdinalIgnoreCase) < 0,
                    $"t1074 a helmet with the default Swords skill: tags «{tagList}» (expected no Sword, no Melee)", ref bad);
                // The sword check confirms that real weapons still get their Sword tag from the
                // same method.
                ItemDrop.ItemData sword = GiveRaw(p, "SwordBronze");
                string swordTags = sword != null && tags != null ? (string)tags.Invoke(null, new object[] { sword }) : "?";
                Check(swordTags.IndexOf("Sword", StringComparison.OrdinalIgnoreCase) >= 0,
                    $"t1074 a bronze sword keeps its tags: «{swordTags}»", ref bad);
            }
            Clear(p);
            Rows();
            Line("  inbox1020b: " + (bad == 0 ? "OK" : $"{bad} problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
