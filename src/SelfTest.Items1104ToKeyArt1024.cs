//SelfTest.Items1104ToKeyArt1024.cs
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // ============================================================================= SELF-TEST
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs four groups of checks in order: mead classification, healing-mead duration, which
        /// items count as cook's food, and where the repair hammer sits in the equipment window.
        /// acBad is zeroed first, so the summary line at the end reports only this step's failed
        /// checks.
        /// </summary>
        static System.Collections.IEnumerator Items1104Step(Player p)
        {
            // ErrStart here pairs with ErrStop in the summary line. Clearing the player first
            // means leftover items or effects from earlier steps cannot affect the checks below.
            ErrStart(); acBad = 0; Clear(p);
            var odb = ObjectDB.instance;
            // Health, stamina and Eitr meads only restore; the resistance meads do more.
            foreach (var m in new[] {
                    ("MeadHealthMinor",   true), ("MeadStaminaMinor", true),
                    ("MeadEitrMinor",     true), ("MeadFrostResist",  false),
                    ("MeadPoisonResist",  false) })
            {
                // Each lookup is null-guarded, so a missing prefab, ItemDrop, item data or consume
                // effect is caught before Meads.RestoreOnly is called.
                var it = odb.GetItemPrefab(m.Item1);
                var s = it != null ? it.GetComponent<ItemDrop>() : null;
                var se = s != null && s.m_itemData != null && s.m_itemData.m_shared != null
                         ? s.m_itemData.m_shared.m_consumeStatusEffect : null;
                // An item or effect the game lacks is reported with "?" and skipped, not counted
                // as a failure.
                if (se == null) { Line("  ? " + m.Item1 + ": no effect in this game"); continue; }
                // RestoreOnly must return true for the health, stamina and Eitr meads and false
                // for the two resistance meads. It is called a second time only to put the actual
                // value into the message.
                Ac(Meads.RestoreOnly(se) == m.Item2, string.Format("t1964 {0}: restore only {1} ({2} expected)", m.Item1, Meads.RestoreOnly(se), m.Item2));
            }

            // A healing mead on the player keeps the game's duration.
            {
                var se = odb.GetItemPrefab("MeadHealthMinor")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_consumeStatusEffect;
                if (se != null)
                {
                    // The prefab's own m_ttl is read before the effect is added, so the check
                    // compares against the game's value and not a value changed by applying it.
                    var baseTtl = se.m_ttl;
                    // The check uses the effect instance returned by AddStatusEffect, not the
                    // prefab. After 0.2 s its m_ttl must be within 0.01 s of baseTtl, so any
                    // change to the duration on the player fails here.
                    var got = p.GetSEMan().AddStatusEffect(se, true, 0, 0f, -1);
                    yield return W(0.2f);
                    Ac(got != null && Mathf.Abs(got.m_ttl - baseTtl) < 0.01f, string.Format(
                        "t1964 a healing mead on the player keeps the game's wait: {0:0.##} s ({1:0.##} expected)", got?.m_ttl, baseTtl));
                    // Removal is by the effect's name hash, so later checks start without the mead
                    // active.
                    p.GetSEMan().RemoveStatusEffect(se.NameHash(), true);
                }
            }

            // Feast materials are cook's food without food value of their own.
            foreach (var m in new[] { "FeastMeadows_Material", "FeastBlackforest_Material" })
            {
                var it = odb.GetItemPrefab(m);
                var s = it != null ? it.GetComponent<ItemDrop>() : null;
                var sh = s != null ? s.m_itemData.m_shared : null;
                if (sh == null) { Line("  ? " + m + ": not in this game"); continue; }
                // Passes only when ServedFood.Cooked accepts the material and its own m_food is
                // zero or below.
                Ac(ServedFood.Cooked(sh) && sh.m_food <= 0f, string.Format(
                    "t1981 {0}: cook's food {1} (its own food {2})", m, ServedFood.Cooked(sh), sh.m_food));
            }
            var breadT = odb.GetItemPrefab("Bread")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            var wood = odb.GetItemPrefab("Wood")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            // Bread must be cook's food and wood must not. Wood is the negative case, so a Cooked
            // that accepted every item would fail this check.
            Ac(breadT != null && ServedFood.Cooked(breadT) && wood != null && !ServedFood.Cooked(wood), "t1981 bread is cook's food, wood is not");

            // The repair hammer of the equipment window stays inside the window and off the cells.
            var gearWas = PassiveTree.Gear.Module.Enabled.Value;
            if (!gearWas) { PassiveTree.Gear.Module.Enabled.Value = true; yield return W(1.0f); }
            // Show(null, 1) opens the inventory window. The equipment sheet is read only after the
            // ArenaFlat wait.
            var gui = InventoryGui.instance; gui.Show(null, 1); yield return W(ArenaFlat);
            var sheet = PassiveTree.Gear.Module.CurrentSheet;
            var hammer = sheet?.TestRepair;
            if (sheet == null || hammer == null)
                Ac(false, string.Format("t1851 equipment window {0}, repair hammer found {1}", sheet != null, hammer != null));
            else
            {
                // Each repair part is tested in screen space against the sheet's root rectangle
                // and against the cell rectangles.
                var root = ScreenRect(sheet.TestRoot);
                foreach (var part in sheet.TestRepairParts())
                {
                    var r = ScreenRect(part);
                    // Only cells active in the hierarchy count. A hidden cell that the hammer
                    // overlaps does not fail the check.
                    var hits = sheet.TestCellRects().Count(c => c.gameObject.activeInHierarchy && ScreenRect(c).Overlaps(r));
                    // Both rectangles are axis-aligned, so having both the min and max corners
                    // inside the root means the whole part is inside. The part must also touch
                    // zero active cells.
                    Ac(root.Contains(r.min) && root.Contains(r.max) && hits == 0, string.Format(
                        "t1851 {0} {1} inside the window {2}: {3}, over cells {4} (0 expected)",
                        part.name, r, root, root.Contains(r.min) && root.Contains(r.max), hits));
                }
            }
            // The window is closed and allowed to settle before the gear module is switched back
            // off.
            gui.Hide(); yield return W(0.6f);
            if (!gearWas) { PassiveTree.Gear.Module.Enabled.Value = false; yield return W(0.5f); }

            Clear(p);
            // Prints OK when acBad is zero, otherwise the failure count, together with what
            // ErrStop returns.
            Line("  items1104: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>
        /// Builds an item from Template, sets its drop prefab, stack size and grid cell, and
        /// appends it straight to m_inventory. This skips the inventory's own placement and
        /// stacking, so a test can put an exact stack (even 499) in an exact cell. Returns null
        /// when there is no template; callers ignore the return value.
        /// </summary>
        static ItemDrop.ItemData Items1109Put(Inventory to, string prefab, int n, Vector2i at)
        {
            var it = Template(prefab);
            if (it == null) return null;
            it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            it.m_stack = n;
            it.m_gridPos = at;
            to.m_inventory.Add(it);
            // The Changed call follows the direct list edit, after the item is already in place.
            to.Changed(false, false);
            return it;
        }

        // Quick stack onto a rune vault: dust fills its cell, runes go to the ledger.
        static System.Collections.IEnumerator Items1109RuneCell(Player p)
        {
            Clear(p);
            yield return W(0.2f);
            // The vault is spawned 2 m in front of the player, within reach of the quick-stack
            // call.
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab("PT_RuneVault"), p.transform.position + Fw(p) * 2f, Quaternion.identity);
            // Marks the local player as the piece's creator, using both the player ID and the
            // platform user ID.
            go.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            var c = go.GetComponent<Container>();
            var inv = p.GetInventory();
            var cell = c.GetInventory();
            // The first slot listed by RuneChest.Slots supplies the sample rune for the ledger
            // check.
            string rune = RuneChest.Slots().First().Id;
            // Run is found by reflection and later invoked with a null target, that is, as a
            // static method taking the player as its only argument.
            var run = AccessTools.Method(typeof(QuickStack), "Run");
            yield return W(0.6f);

            // One dust already in the vault makes that cell the dust cell. The bag then holds 30
            // dust, 7 divine dust and 3 runes in separate cells.
            Items1109Put(cell, "PT_AzuriteDust", 1, new Vector2i(0, 0));
            Items1109Put(inv, "PT_AzuriteDust", 30, new Vector2i(0, 1));
            Items1109Put(inv, "PT_DivineAzuriteDust", 7, new Vector2i(1, 1));
            Items1109Put(inv, rune, 3, new Vector2i(2, 1));
            run.Invoke(null, new object[] { p });
            yield return W(1.5f);
            // 1 already in the cell + 30 from the bag = 31 in the cell and 0 in the bag. QsSaved
            // must also read 31, so the stored count matches the live one.
            Ac(QsCount(inv, "PT_AzuriteDust") == 0 && QsCount(cell, "PT_AzuriteDust") == 31 && QsSaved(c, "PT_AzuriteDust") == 31, string.Format(
                "t2172 dust on the working cell: bag {0}, cell {1}, saved {2} (expected 0, 31, 31)",
                QsCount(inv, "PT_AzuriteDust"), QsCount(cell, "PT_AzuriteDust"), QsSaved(c, "PT_AzuriteDust")));
            // The vault holds no divine dust, so all 7 must stay in the bag.
            Ac(QsCount(inv, "PT_DivineAzuriteDust") == 7, string.Format(
                "t2172 divine dust the cell does not hold stays in the bag: {0}", QsCount(inv, "PT_DivineAzuriteDust")));
            // Runes go to the ledger, so RuneChest.Count must reach 3 while the bag holds none.
            Ac(QsCount(inv, rune) == 0 && RuneChest.Count(c, rune) == 3, string.Format(
                "t2172 the rune still goes to the ledger: bag {0}, ledger {1}", QsCount(inv, rune), RuneChest.Count(c, rune)));

            Clear(p);
            cell.RemoveAll();
            // 499 in the cell and 30 in the bag. The expected 500 and 29 mean exactly one dust
            // moves: 499 + 1 = 500 and 30 − 1 = 29.
            Items1109Put(cell, "PT_AzuriteDust", 499, new Vector2i(0, 0));
            Items1109Put(inv, "PT_AzuriteDust", 30, new Vector2i(0, 1));
            run.Invoke(null, new object[] { p });
            yield return W(1.5f);
            Ac(QsCount(inv, "PT_AzuriteDust") == 29 && QsCount(cell, "PT_AzuriteDust") == 500, string.Format(
                "t2172 a nearly full cell takes what fits: bag {0}, cell {1} (expected 29, 500)",
                QsCount(inv, "PT_AzuriteDust"), QsCount(cell, "PT_AzuriteDust")));

            Clear(p);
            cell.RemoveAll();
            // With no dust in the vault there is no dust cell, so all 5 must stay in the bag and
            // the vault must stay empty.
            Items1109Put(inv, "PT_AzuriteDust", 5, new Vector2i(0, 1));
            run.Invoke(null, new object[] { p });
            yield return W(1f);
            Ac(QsCount(inv, "PT_AzuriteDust") == 5 && cell.NrOfItems() == 0, string.Format(
                "t2172 an empty cell stays empty: bag {0}, cell {1}", QsCount(inv, "PT_AzuriteDust"), cell.NrOfItems()));

            Clear(p);
            // The vault's stored record on its ZDO is blanked and its cell emptied before the
            // piece is destroyed.
            c.m_nview.GetZDO().Set("pt.runevault.v1", "");
            cell.RemoveAll();
            yield return W(0.2f);
            ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Creates the note buffer nt if needed. Sets the output base ntBase once: Out if it is
        /// set, otherwise "pov-newtry" under the BepInEx config folder. Runs the four Jarl
        /// sub-steps, each wrapped in Safe, with the player in god mode.
        /// </summary>
        static System.Collections.IEnumerator JarlStep(Player p)
        {
            if (nt == null) nt = new System.Text.StringBuilder();
            if (string.IsNullOrEmpty(ntBase))
                ntBase = string.IsNullOrEmpty(Out) ? System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "pov-newtry") : Out;
            p.SetGodMode(true);
            ErrStart();
            // The finally runs when the iterator completes or is disposed, so Clear and Rows still
            // run if the sequence stops partway.
            try
            {
                yield return Safe("jarl: item, icon, recipe, drop weight", JarlItem());
                yield return Safe("rune descriptions", JarlTexts());
                Clear(p);
                Rows();
                yield return Safe("jarl mechanics", JarlMechanics(p));
                Clear(p);
                Rows();
                yield return Safe("jarl on the ground and its tooltip", JarlShots(p));
            }
            finally
            {
                Clear(p);
                Rows();
            }
            Line("  errors: " + ErrStop());
            // The collected notes go to "<ntBase>-jarl.txt". Any file error is swallowed, so a
            // failed write never stops the test.
            try { System.IO.File.WriteAllText(ntBase + "-jarl.txt", nt.ToString()); } catch { }
        }

        /// <summary>
        /// Reports the Jarl rune's translation file, localized name, category, icon, recipe and
        /// drop row. It writes report lines and makes no pass/fail checks except in the drop-weight
        /// line.
        /// </summary>
        static System.Collections.IEnumerator JarlItem()
        {
            var odb = ObjectDB.instance;
            var go = odb.GetItemPrefab("PT_RuneOfJarl");
            var it = go != null ? go.GetComponent<ItemDrop>()?.m_itemData : null;
            if (it == null) { Line("  ! no prefab PT_RuneOfJarl"); yield break; }
            var rk = Runes.Of(it);
            try
            {
                // dict is the exact tab-separated line english.txt must contain. A file on disk
                // without it is reported STALE, and a missing file is reported as embedded.
                const string dict = "@item.PT_RuneOfJarl.name\tGreat Rune of the Jarl";
                var ldir = System.IO.Path.Combine(L.Dir, "english.txt");
                bool onDisk = System.IO.File.Exists(ldir);
                bool current = onDisk && System.IO.File.ReadAllText(ldir).Contains(dict);
                Line("  translations: " + (onDisk
                    ? ldir + (current ? " (current)" : "  ! STALE: copy assets/localization/*.txt next to the DLL")
                    : "embedded in the DLL"));
            }
            catch (System.Exception ex) { Line("  ! translations: " + ex.Message); }
            // Uses the raw name token when Localization is not ready.
            var loc = Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
            Line("  name '" + loc + "', category " + rk?.Cat + ", very rare resource " + B(rk != null && rk.RareResource)
                + " (expected 'Great Rune of the Jarl', Great, True)");
            var ic = it.GetIcon();
            Line("  icon: " + (ic != null ? ic.name + " " + ic.rect.width + "x" + ic.rect.height + ", texture " + ic.texture?.name : "NO ICON")
                + " (expected the 64x64 picture PassiveTree.item.PT_RuneOfJarl.png)");
            Recipe rc = null;
            // Linear search over m_recipes; the first recipe whose m_item is this prefab's object
            // is used.
            foreach (var r in odb.m_recipes)
                if (r != null && r.m_item != null && r.m_item.gameObject == go) { rc = r; break; }
            if (rc == null) Line("  ! no recipe (the rune carver table may not be registered yet)");
            else Line("  recipe at " + (rc.m_craftingStation != null ? rc.m_craftingStation.m_name : "-")
                + ": " + string.Join(AgComma, rc.m_resources.Select(q => (q.m_resItem != null ? q.m_resItem.name : "?") + " x" + q.m_amount).ToArray())
                + " (expected PT_BlankRunestone x1, PT_DivineAzuriteDust x40)");

            // The Jarl rune drops with the same weight and from the same level as the Ascent rune.
            PassiveTree.Loot.LootCatalog.Ensure();
            // LootCatalog.Ensure runs before Currency is searched, so the rows exist. Both rows
            // are looked up by Id.
            var cur = PassiveTree.Loot.LootCatalog.Currency.Find(c => c.Id == "PT_RuneOfJarl");
            var asc = PassiveTree.Loot.LootCatalog.Currency.Find(c => c.Id == "PT_RuneOfAscent");
            if (cur == null || asc == null)
                Line("  ! currency rows missing: jarl " + (cur != null) + ", ascent " + (asc != null));
            else
                Line("  drop weight: Jarl " + cur.Weight + " tier " + cur.Tier + " from level " + cur.MinLevel
                    + "; Ascent " + asc.Weight + " tier " + asc.Tier + " from level " + asc.MinLevel
                    + (cur.Weight == asc.Weight && cur.MinLevel == asc.MinLevel ? " (equal - ok)" : "  ! FAIL: not equal"));
        }

        // An iron sword rolled as Magic until it has the wanted number of modifiers (at most 80 tries).
        static ItemDrop.ItemData JarlMagic(Player p, int n, System.Random rng)
        {
            var it = Give(p, "SwordIron");
            if (it == null) return null;
            int tries = 0;
            while (true)
            {
                // Removing "pt.gear" before each roll makes Generate start from a bare sword each
                // time.
                it.m_customData.Remove("pt.gear");
                PassiveTree.Loot.LootRoller.Generate(it, 77, ItemRarity.Magic, 0f, rng, "test", out string why);
                // The try counter is checked before the modifier count. The 80th roll is therefore
                // returned unchecked and may have a different number of modifiers.
                if (++tries >= 80) break;
                if ((PassiveTree.Loot.GearEnvelope.Of(it)?.Affixes.Count ?? 0) == n) break;
            }
            return it;
        }

        static string JarlState(ItemDrop.ItemData it)
        {
            // Produces the rarity followed by the modifier count, for example "Magic 1". An item
            // with no gear data counts as 0.
            return Rarity.Of(it) + " " + (PassiveTree.Loot.GearEnvelope.Of(it)?.Affixes.Count ?? 0);
        }

        static string JarlApply(string rune, ItemDrop.ItemData it)
        {
            bool can = PassiveTree.Loot.RuneActions.CanTarget(rune, it);
            string why = null;
            // Apply is called only when CanTarget allows it. Its note output is discarded.
            bool done = can && PassiveTree.Loot.RuneActions.Apply(rune, it, out why, out string note, null);
            // Strips "PT_" and gives one of three outcomes, for example "RuneOfJarl applied ->
            // Rare 2".
            return rune.Replace("PT_", "") + (done ? " applied" : can ? " FAILED (" + why + ")" : " not allowed") + " -> " + JarlState(it);
        }

        static System.Collections.IEnumerator JarlMechanics(Player p)
        {
            // A fixed seed makes the rolls repeat from run to run.
            var rng = new System.Random(1017);
            // The expected caps 1/1 and 2/2 explain the lines below. Magic holds at most 2
            // modifiers and Rare at most 4: Jarl on Magic 1 gives Rare 2, two Ascents give Rare 4,
            // and a third Ascent is refused.
            Line("  caps: magic prefix " + PassiveTree.Loot.LootRoller.Capacity(ItemRarity.Magic, PassiveTree.Loot.LootCatalog.Place.Prefix)
                + "/suffix " + PassiveTree.Loot.LootRoller.Capacity(ItemRarity.Magic, PassiveTree.Loot.LootCatalog.Place.Suffix)
                + ", rare prefix " + PassiveTree.Loot.LootRoller.Capacity(ItemRarity.Rare, PassiveTree.Loot.LootCatalog.Place.Prefix)
                + "/suffix " + PassiveTree.Loot.LootRoller.Capacity(ItemRarity.Rare, PassiveTree.Loot.LootCatalog.Place.Suffix) + " (expected 1/1, 2/2)");

            // Magic with one modifier: Jarl makes it Rare, Ascent fills it up.
            var one = JarlMagic(p, 1, rng);
            Line("  magic sword with one modifier: " + JarlState(one) + " (expected Magic 1)");
            Line("    " + JarlApply("PT_RuneOfJarl", one) + " (expected Rare 2)");
            Line("    " + JarlApply("PT_RuneOfAscent", one) + " (expected Rare 3)");
            Line("    " + JarlApply("PT_RuneOfAscent", one) + " (expected Rare 4)");
            Line("    " + JarlApply("PT_RuneOfAscent", one) + " (expected not allowed, Rare 4 - full)");

            // Magic with two modifiers.
            var two = JarlMagic(p, 2, rng);
            Line("  magic sword with two modifiers: " + JarlState(two) + " (expected Magic 2)");
            Line("    " + JarlApply("PT_RuneOfJarl", two) + " (expected Rare 3)");
            Line("    " + JarlApply("PT_RuneOfAscent", two) + " (expected Rare 4)");
            // Jarl accepts only magic items, so the rare sword is refused.
            Line("    " + JarlApply("PT_RuneOfJarl", two) + " (expected not allowed - rare)");

            // Common: no target, nothing changes.
            var common = Give(p, "SwordBronze");
            // A freshly given bronze sword is common, so Jarl must be refused.
            Line("  common sword: " + JarlApply("PT_RuneOfJarl", common) + " (expected not allowed)");
            // Without any waits, yield break is what keeps this method an iterator for Safe.
            yield break;
        }

        // Three runes on the ground, then the Jarl rune's tooltip in the inventory.
        static System.Collections.IEnumerator JarlShots(Player p)
        {
            // Every spawned object is kept here so the finally can destroy it.
            var made = new System.Collections.Generic.List<UnityEngine.GameObject>();
            try
            {
                // The camera is pulled in to 2.5 for the shot. The finally sets it to 4, not to
                // the earlier value.
                if (GameCamera.instance != null) GameCamera.instance.m_distance = 2.5f;
                var fw = Fw(p);
                var side = p.transform.right;
                // Centre point is 1.4 m ahead and 0.3 m up. The three runes sit at −0.5, 0 and
                // +0.5 m along the player's right.
                var center = p.transform.position + fw * 1.4f + Vector3.up * 0.3f;
                foreach (var k in new[] { ("PT_GreatRuneOfFate", -0.5f), ("PT_RuneOfJarl", 0.0f), ("PT_RuneOfAscent", 0.5f) })
                {
                    var src = ObjectDB.instance.GetItemPrefab(k.Item1);
                    if (src == null) { Line("  ! no prefab " + k.Item1); continue; }
                    var go = Object.Instantiate(src, center + side * k.Item2, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                    made.Add(go);
                }
                yield return W(1.5f);
                // made[1] is the Jarl rune only when the first prefab spawned; otherwise it is the
                // next spawned object.
                var shown = made.Count > 1 ? made[1] : null;
                if (shown != null)
                {
                    // Searches inactive children too and takes the first renderer whose name
                    // starts with "PT_Model_".
                    var mr = shown.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.name.StartsWith("PT_Model_", System.StringComparison.Ordinal));
                    Line("  on the ground: model " + (mr != null
                        ? mr.name + " mesh " + mr.GetComponent<MeshFilter>()?.sharedMesh?.name + ", material " + mr.sharedMaterial?.name : "NONE")
                        + " (expected PT_Model_blankrune - the same stone as other great runes)");
                }
                yield return Shot("jarl-ground", 0.3f);
            }
            finally
            {
                foreach (var go in made) if (go != null) ZNetScene.instance.Destroy(go);
                if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
            }

            var rune = Give(p, "PT_RuneOfJarl");
            Give(p, "PT_RuneOfAscent");
            Give(p, "PT_GreatRuneOfFate");
            InventoryGui.instance?.Show(null, 1);
            // Polls every 0.2 s for up to 4 s until the inventory is visible and the player grid
            // has elements, then waits a further second.
            for (float t = 0f; t < 4f && (!InventoryGui.IsVisible() || InventoryGui.instance.m_playerGrid == null
                    || InventoryGui.instance.m_playerGrid.m_elements.Count <= 0); t += 0.2f)
                yield return W(0.2f);
            yield return W(1f);
            var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            // The prefix is installed on UITooltip.LateUpdate first, and sgFreeze is set only if
            // patching did not throw. The finally clears the flag, hides the tooltip and removes
            // every patch under this Harmony ID.
            var harm = new Harmony("pov.selftest.jarl");
            try
            {
                harm.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                sgFreeze = true;
            }
            catch (System.Exception e) { Line("  ! patch: " + e.Message); }
            try
            {
                // Up to three SgShow attempts, stopping as soon as the tooltip object is active.
                for (int k = 0; k < 3 && !(UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeInHierarchy); k++)
                    yield return SgShow(grid, rune);
                Line("  tooltip on screen: " + B(UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeInHierarchy));
                // AffixProbe's lines for the rune are passed through Plain before they are joined.
                Line("  tooltip lines: " + string.Join(" | ", PassiveTree.UI.ItemTooltip.AffixProbe(rune).Select(Plain).ToArray())
                    + " (expected 'Adds a modifier to a magic item and upgrades it to rare')");
                yield return Shot("jarl-tooltip", 0.3f);
            }
            finally
            {
                sgFreeze = false;
                UITooltip.HideTooltip();
                harm.UnpatchSelf();
            }
            InventoryGui.instance?.Hide();
            yield return W(0.5f);
        }

        /// <summary>
        /// Restores the local player: closes the wound, zeroes stagger damage and sets health to
        /// maximum. Does nothing when there is no player, the player is dead, or LetDie is set.
        /// Exceptions are reported through Say.
        /// </summary>
        static void Revive()
        {
            var pl = Player.m_localPlayer;
            if (pl == null || pl.IsDead() || LetDie) return;
            try
            {
                Combat.CloseWound(pl);
                pl.m_staggerDamage = 0f;
                pl.SetHealth(pl.GetMaxHealth());
            }
            catch (System.Exception e) { Say("revive: " + e.Message); }
        }

        // Every active keystone either has a loaded icon or is listed as still needing art.
        static System.Collections.IEnumerator KeyArt1024Step(Player p)
        {
            // active counts keystones that have at least one modifier. pending counts those with
            // no icon name. bad counts those with an icon name that does not resolve to a usable
            // sprite.
            int bad = 0, active = 0, pending = 0;
            foreach (var n in Tree.Nodes.Values.Where(x => x.Size == NodeSize.Keystone && x.Mods != null && x.Mods.Count > 0))
            {
                active++;
                // A keystone with no icon name is listed as needing art and does not count as a
                // failure.
                if (string.IsNullOrEmpty(n.Icon))
                {
                    pending++;
                    Line("  ART NEEDED " + n.Id + " " + n.Name);
                    continue;
                }
                var s = PassiveTree.UI.IconRegistry.Maybe(n.Icon);
                // A sprite counts as loaded only if it exists, has a texture and has a positive
                // width.
                bool ok = s != null && s.texture != null && s.rect.width > 0f;
                if (!ok) bad++;
                Line("  " + n.Id + " " + n.Icon + ": " + (ok ? "loaded" : "! FAIL missing resource"));
                // Yields one frame after each keystone that has an icon name. Keystones still
                // needing art continue before this line and do not yield.
                yield return null;
            }
            Line("  active keystones " + active + ", without icon " + pending + ", failed registered resources " + bad);
            // Only bad decides the result; keystones still waiting for art do not stop an OK.
            Line("  keyart1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        }
    }
    // ============================================================================= /SELF-TEST
}
