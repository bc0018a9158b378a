/*
 * Builds throwaway add-on weapons and armour by cloning stock prefabs onto an inactive shelf
 * object, registers some of them under the "pov-selftest" owner, and then checks the results in
 * two phases. First it inspects implicits and gem grants directly through Implicits.Rows,
 * AddonGemsOf and ItemGrants.GemsOf. Then, in the arena with god mode and a large stamina and eitr
 * pool, it gives and wields items, deploys their gems and yields until the attacks settle. The
 * board stays fully unlocked for the run, and the raw board text captured at the start is parsed
 * back at the end. Each board replacement is followed by Invalidate and SchemeChanged, and the
 * first two also by ItemGrants.Forget.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;
using Selnotix.Api;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // --- addonweapongems ---

        // Add-on weapons are cloned from stock templates onto an inactive
        // shelf, registered through the API, and then wielded for real in the
        // arena. The gem board is opened fully for the run and restored from
        // its raw form at the end.
        private static IEnumerator AddonWeaponGemsStep(Player p)
        {
            // Paired with ErrStop in the closing summary line, whose result is printed after the
            // pass count.
            ErrStart();
            // acBad is zeroed here so that the OK or FAIL count in the closing summary starts from
            // this step.
            acBad = 0;
            Clear(p);
            // Gives flat stamina and eitr headroom for the swings and casts below. The later call
            // that adds the eitr discount lists these same two rows again next to the new one.
            Rows(new Mod[] { new Mod(Stat.MaxStaminaFlat, 500f, false), new Mod(Stat.MaxEitrFlat, 500f, false) });
            p.SetGodMode(true);
            yield return ToArena(p);

            // The raw board text must be read before TestSet replaces the board, because parsing
            // it is the only way the player's board is restored at the end.
            string raw = GemPlayer.Raw;
            // Stays on for the whole run and is cleared just before the saved board is parsed
            // back.
            GemPlayer.CombatLockOff = true;
            // A fresh state with every GemBoard cell unlocked, so the deployments below are not
            // limited to the player's own unlocks.
            BoardState open = BoardState.Fresh();
            foreach (Cell cell in GemBoard.Cells)
            {
                open.Unlocked.Add(cell.Id);
            }
            // Replacing the board always uses this sequence: TestSet, Invalidate, SchemeChanged,
            // and, where grants must be rebuilt, ItemGrants.Forget. The callback section and the
            // final restore repeat it.
            GemPlayer.TestSet(open);
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            ItemGrants.Forget();

            ObjectDB db = ObjectDB.instance;
            // Deactivated before any AddonTestPrefab call receives it.
            GameObject shelf = new GameObject("PoVAddonWeaponGemsTest");
            shelf.SetActive(false);
            GameObject staffTemplate = db.GetItemPrefab("StaffFireball");
            GameObject club = db.GetItemPrefab("Club");
            // The stock fireball staff's own primary attack. The staff checks compare
            // m_attackProjectile against this attack to tell the restored cast from the melee
            // swing.
            Attack fireball = AltAttacks.OwnPrimary(staffTemplate.GetComponent<ItemDrop>().m_itemData.m_shared);
            // The staff, wand and plain club differ in their two trailing attack arguments:
            // fireball and null, fireball twice, and null twice. Later checks expect one pinned
            // gem, two imported gems and no gem, in that order.
            GameObject staff = AddonTestPrefab(db, shelf, "PoVTestAddonStaff", staffTemplate, fireball, null);
            GameObject wand = AddonTestPrefab(db, shelf, "PoVTestAddonWand", club, fireball, fireball);
            GameObject ordinary = AddonTestPrefab(db, shelf, "PoVTestOrdinaryWeapon", club, null, null);
            GameObject atgeir = db.GetItemPrefab("AtgeirBronze");
            Attack sweep = AltAttacks.Own(atgeir.GetComponent<ItemDrop>().m_itemData.m_shared);
            // The scythe passes only the atgeir's own alternate sweep. Its type borrows axe
            // bonuses, and its gem must replace only the alternate slot.
            GameObject scythe = AddonTestPrefab(db, shelf, "PoVTestAddonScythe", atgeir, null, sweep);
            // Built like the staff but from the club template and left out of every registration.
            // A later check expects it to get no gem, while the staff gets one.
            GameObject nonOptIn = AddonTestPrefab(db, shelf, "PoVTestNonOptInWeapon", club, fireball, null);
            GameObject knifeTemplate = db.GetItemPrefab("KnifeCopper");
            GameObject axeTemplate = db.GetItemPrefab("AxeBronze");
            // The knife's own alternate is shared by three prefabs. The plain knife is expected to
            // get no gem. The axe carries it onto an axe template and gets a customized gem. The
            // disabled prefab opts out of it.
            Attack knifeAlternate = AltAttacks.Own(knifeTemplate.GetComponent<ItemDrop>().m_itemData.m_shared);
            GameObject knife = AddonTestPrefab(db, shelf, "PoVTestAddonKnife", knifeTemplate, null, knifeAlternate);
            GameObject axe = AddonTestPrefab(db, shelf, "PoVTestAddonAxe", axeTemplate, null, knifeAlternate);
            GameObject disabled = AddonTestPrefab(db, shelf, "PoVTestDisabledAlternate", knifeTemplate, null, knifeAlternate);
            GameObject swordTemplate = db.GetItemPrefab("SwordBronze");
            GameObject sword = AddonTestPrefab(db, shelf, "PoVTestAddonSword", swordTemplate, null, AltAttacks.Own(swordTemplate.GetComponent<ItemDrop>().m_itemData.m_shared));
            // Passes no attacks at all, so its only alternate skill is the OnPress callback
            // registered below.
            GameObject coded = AddonTestPrefab(db, shelf, "PoVTestCodedAlternate", club, null, null);
            // The mage chest and tower shield are not weapons and serve only the implicit checks.
            GameObject mageTemplate = db.GetItemPrefab("ArmorMageChest");
            GameObject mageChest = AddonTestPrefab(db, shelf, "PoVTestAddonMageChest", mageTemplate, null, null);
            GameObject towerShield = AddonTestPrefab(db, shelf, "PoVTestAddonTowerShield", db.GetItemPrefab("ShieldWoodTower"), null, null);
            // Counted by the OnPress lambda. The callback section expects 0 before the gem is
            // deployed and exactly 1 after one press.
            int presses = 0;
            // Two different sprites, from the club and the atgeir, so the art checks can tell
            // which one a gem received.
            Sprite icon = club.GetComponent<ItemDrop>().m_itemData.GetIcon();
            Sprite alternateIcon = atgeir.GetComponent<ItemDrop>().m_itemData.GetIcon();

            // Lists ordinary next to wand, yet ordinary is later expected to get no gems, because
            // it was built with no attacks to import.
            WeaponType wands = new WeaponType
            {
                Key = "test-wands",
                Name = "Test wands",
                Attributes = WeaponAttributes.Intelligence,
                Grip = WeaponGrip.OneHanded,
                Fight = WeaponFight.Spell,
                Style = WeaponStyle.Magical,
                ExtractSkillGems = true,
                Items = { wand.name, ordinary.name },
            };
            // Type-level art sets only BoardIcon. The per-item entry for the wand sets Icon and
            // AlternateIcon, and the wand check expects gem 0 to carry icon and gem 1
            // alternateIcon.
            wands.SkillGemArt = new WeaponSkillGemArt { BoardIcon = icon };
            wands.SkillGemArtByItem[wand.name] = new WeaponSkillGemArt { Icon = icon, AlternateIcon = alternateIcon };
            // The returned key is used only for the not-null test in the wand assertion.
            string wandsKey = WeaponTypes.Register(wands, "pov-selftest");
            // The return value is ignored here. BonusesFrom = PovWeapon.Axes is what the scythe
            // implicit check depends on.
            WeaponTypes.Register(new WeaponType
            {
                Key = "test-scythes",
                Name = "Test scythes",
                Attributes = WeaponAttributes.StrengthDexterity,
                Grip = WeaponGrip.TwoHanded,
                Fight = WeaponFight.Melee,
                BonusesFrom = PovWeapon.Axes,
                ExtractSkillGems = true,
                Items = { scythe.name },
            }, "pov-selftest");
            // ImplicitsFrom names a donor prefab, so the axe is expected to show only
            // base-impale-buildup. Name, description, icon and the tag changes are read back later
            // through GemCatalog and the gem's Tags bits.
            Ac(Selnotix.Api.Items.Register(new ItemBase
            {
                Item = axe.name,
                ImplicitsFrom = "AtgeirIron",
                AlternateSkillGem = new WeaponSkillGem { Name = "Test Cleaver", Description = "A cleave", AddTags = { "duration" }, RemoveTags = { "hit" }, Icon = icon },
            }), "an item can customize a granted skill without registering a weapon type");
            // Opts out of both: the check expects zero implicit rows and zero add-on gems for this
            // prefab.
            Ac(Selnotix.Api.Items.Register(new ItemBase
            {
                Item = disabled.name,
                AutomaticImplicits = false,
                AlternateSkillGem = new WeaponSkillGem { Enabled = false },
            }), "an item can opt its native alternate attack out");
            // The callback returns true and bumps presses, which is the only sign the test has
            // that it ran.
            Ac(Selnotix.Api.Items.Register(new ItemBase
            {
                Item = coded.name,
                AlternateSkillGem = new WeaponSkillGem { OnPress = use => { presses++; return true; } },
            }), "an item can register a callback-only alternate skill");
            // Called only after every registration above, and before any grant is read.
            ImportedWeaponSkills.DiscoverAll(db);

            // Implicits: inherited kind, explicit donor, opt-out, armour and shields.
            ItemDrop.ItemData scytheItem = scythe.GetComponent<ItemDrop>().m_itemData.Clone();
            List<(Implicits.Def, int, int, int, bool)> scytheRows = Implicits.Rows(scytheItem);
            // Collects every implicit id from six stock battleaxe prefabs. The scythe passes only
            // if it has exactly one row and that id is in this list, so an id from a one-handed
            // axe pool would fail.
            List<string> battleaxeIds = new[] { "Battleaxe", "BattleaxeWood", "BattleaxeSkullSplittur", "BattleaxeCrystal", "BattleaxeBlackmetal", "BattleaxeGold" }
                .SelectMany(name => ImplicitRowsOfPrefab(db, name))
                .Select(row => row.Item1.Id)
                .ToList();
            Ac(scytheRows.Count == 1 && battleaxeIds.Contains(scytheRows[0].Item1.Id),
                "a two-handed scythe with axe inheritance gets a battleaxe implicit: " + (scytheRows.Count > 0 ? scytheRows[0].Item1.Id : AgNone));
            // stored is read before Roll. The check then needs pt.implicit unchanged after rolling
            // with seed 61, and exactly one mod. A null stored value fails the check.
            scytheItem.m_customData.TryGetValue("pt.implicit", out string stored);
            Implicits.Roll(scytheItem, new System.Random(61), false);
            Ac(stored != null && scytheItem.m_customData["pt.implicit"] == stored && Implicits.Mods(scytheItem).Count == 1,
                "the automatic implicit is stored and contributes its stat without rolling again");
            Ac(Implicits.Rows(knife.GetComponent<ItemDrop>().m_itemData).Count > 0,
                "a stock-category add-on knife gets an implicit without API registration");
            // The wand's template is the melee club, yet the only expected id is
            // caster-spell-damage.
            Ac(Implicits.Rows(wand.GetComponent<ItemDrop>().m_itemData).Select(row => row.Item1.Id).SequenceEqual(new[] { "caster-spell-damage" }),
                "a wand without an inherited type uses the spell fallback even if its template had a melee skill");
            Ac(Implicits.Rows(axe.GetComponent<ItemDrop>().m_itemData).Select(row => row.Item1.Id).SequenceEqual(new[] { "base-impale-buildup" })
                && Implicits.Rows(disabled.GetComponent<ItemDrop>().m_itemData).Count == 0,
                "an explicit donor overrides the automatic choice and a prefab can opt out");
            ItemDrop.ItemData mageItem = mageChest.GetComponent<ItemDrop>().m_itemData.Clone();
            // The clone's m_dropPrefab is cleared before its rows are read. The check also
            // requires the fifth tuple element to be false.
            mageItem.m_dropPrefab = null;
            List<(Implicits.Def, int, int, int, bool)> mageRows = Implicits.Rows(mageItem);
            Ac(mageRows.Count == 1 && mageRows[0].Item1.Id == "base-shield-delay" && !mageRows[0].Item5,
                "a modded mage body armour uses the rune shield implicit and shows the range in the recipe");
            List<(Implicits.Def, int, int, int, bool)> towerRows = Implicits.Rows(towerShield.GetComponent<ItemDrop>().m_itemData);
            // Either tower block implicit is accepted, and the chosen id is appended to the
            // message.
            Ac(towerRows.Count == 1 && (towerRows[0].Item1.Id == "base-block-cost" || towerRows[0].Item1.Id == "base-block-power"),
                "a tower shield borrows a tower shield implicit: " + (towerRows.Count > 0 ? towerRows[0].Item1.Id : AgNone));

            // Grants: which add-ons get a gem and how it looks.
            List<GemDef> knifeGems = GrantedGems(knife);
            List<GemDef> axeGems = GrantedGems(axe);
            List<GemDef> custom = GrantedGems(coded);
            // The sword's count is computed twice, once for the condition and once for the
            // message.
            Ac(knifeGems.Count == 0 && GrantedGems(sword).Count == 0,
                "add-on knife and sword with their kind's ordinary second attack get no gem: knife " + knifeGems.Count.ToString() + ", sword " + GrantedGems(sword).Count.ToString());
            // Describe with level 1 must return the registered description exactly. The tag test
            // is a bit mask: Duration must be set and Hit clear, matching AddTags and RemoveTags.
            Ac(axeGems.Count == 1 && axeGems[0].Replaces == ActionSlot.AltAttack && GemCatalog.Name(axeGems[0]) == "Test Cleaver"
                && GemCatalog.Describe(axeGems[0], 1, true) == "A cleave" && axeGems[0].Icon == icon
                && (axeGems[0].Tags & Tag.Duration) != 0 && (axeGems[0].Tags & Tag.Hit) == 0,
                "an add-on axe keeps inferred tags and applies per-slot API overrides");
            // The templates are the stock prefabs themselves, so this shows that add-on grants
            // skip stock knives and axes.
            Ac(GrantedGems(knifeTemplate).Count == 0 && GrantedGems(axeTemplate).Count == 0, "stock knife and axe do not receive add-on grants");
            Ac(GrantedGems(disabled).Count == 0, "explicitly disabled alternate attack receives no gem");
            Ac(custom.Count == 1 && custom[0].Replaces == ActionSlot.AltAttack, "a callback can grant a skill with no native alternate descriptor");
            List<GemDef> staffGems = ItemGrants.GemsOf(staff.GetComponent<ItemDrop>().m_itemData);
            List<GemDef> wandGems = ItemGrants.GemsOf(wand.GetComponent<ItemDrop>().m_itemData);
            // The staff is unregistered, yet it must get exactly one gem flagged both IsGranted
            // and Hidden.
            Ac(staffGems.Count == 1 && staffGems[0].IsGranted && staffGems[0].Hidden, "unregistered staff imports a pinned gem");
            // Order matters: index 0 is the primary gem and index 1 the alternate. The deploy
            // steps below rely on the same indexes.
            Ac(wandsKey != null && wandGems.Count == 2 && wandGems[0].Icon == icon && wandGems[1].Icon == alternateIcon && wandGems.All(g => IsImportedGrant(g)),
                "opted-in wand imports both slots and applies the alternate art override");
            List<GemDef> scytheGems = ItemGrants.GemsOf(scythe.GetComponent<ItemDrop>().m_itemData);
            Ac(scytheGems.Count == 1 && scytheGems[0].Replaces == ActionSlot.AltAttack,
                "scythe imports its melee sweep and keeps its primary swing: " + string.Join(AgComma, scytheGems.Select(g => g.Replaces)));
            // Each fallback must exist both as a registry key and as an embedded manifest
            // resource.
            Ac(IconRegistry.Has("item:PT_GemFallback") && IconRegistry.Has("gemhex:skill-gem-fallback")
                && typeof(GemArt).Assembly.GetManifestResourceInfo("PassiveTree.item.PT_GemFallback.png") != null
                && typeof(GemArt).Assembly.GetManifestResourceInfo("PassiveTree.gemhex.skill-gem-fallback.png") != null,
                "both shared fallback icons are registered and embedded");
            // Skipped in headless runs. The gem counts are required as well, because the block
            // indexes staffGems[0] and wandGems[1].
            if (!Env.Headless && staffGems.Count == 1 && wandGems.Count == 2)
            {
                // A gem with no art of its own must fall back to the shared textures, compared by
                // texture name. The wand's alternate gem must return alternateIcon itself, showing
                // that supplied art beats the fallback.
                GemDef noArt = new GemDef { Id = "pov-selftest-no-art", Role = Role.Technique };
                Sprite cutFallback = IconRegistry.Get("item:PT_GemFallback");
                Sprite hexFallback = IconRegistry.Get("gemhex:skill-gem-fallback");
                bool sharedArt = cutFallback != null && hexFallback != null
                    && GemArt.Cut(noArt)?.texture.name == cutFallback.texture.name
                    && GemArt.Hex(noArt)?.texture.name == hexFallback.texture.name
                    && GemArt.Cut(staffGems[0])?.texture.name == cutFallback.texture.name
                    && GemArt.Hex(staffGems[0])?.texture.name == hexFallback.texture.name
                    && GemArt.Cut(wandGems[1]) == alternateIcon;
                Ac(sharedArt, "internal and imported gems share fallback art, and supplied art wins");
            }
            Ac(ItemGrants.GemsOf(ordinary.GetComponent<ItemDrop>().m_itemData).Count == 0 && ItemGrants.GemsOf(nonOptIn.GetComponent<ItemDrop>().m_itemData).Count == 0,
                "plain melee and non-opted-in projectile weapons keep their original attacks");
            ItemDrop.ItemData stockStaff = staffTemplate.GetComponent<ItemDrop>().m_itemData.Clone();
            // The clone is pointed back at the stock template before grants are read. Exactly one
            // id, spell-fireball, is expected.
            stockStaff.m_dropPrefab = staffTemplate;
            List<GemDef> stockGems = ItemGrants.GemsOf(stockStaff);
            Ac(stockGems.Select(g => g.Id).SequenceEqual(new[] { "spell-fireball" }),
                "built-in staff keeps its own Fireball gem: " + string.Join(AgComma, stockGems.Select(g => g.Id)));

            // Staff and wand: the grant swaps the original attack in and out.
            if (staffGems.Count == 1 && wandGems.Count == 2)
            {
                // Indexing is guarded by the count test above.
                GemDef staffGem = staffGems[0];
                ItemDrop.ItemData staffItem = Give(p, staff.name);
                yield return Wield(p, staffItem, 4f);
                yield return W(ArenaBumpsMax);
                // Before its gem is deployed, the staff's primary must be a StaffMelee swing, not
                // the fireball.
                Ac(StaffMelee.Is(staffItem.m_shared.m_attack), "unequipped gem gives the staff a melee swing");
                Ac(ItemGrants.Line(staffItem).Contains("gem:" + staffGem.Id), "the staff tooltip links the granted gem");
                // A null cell fails the next check. The wait lets the attack swap settle before
                // the slot is read.
                string staffCell = SpDeploy(staffItem, staffGem);
                yield return SpWait(() => AddonAttackSettled(staffItem), 2f);
                Ac(staffCell != null && staffItem.m_shared.m_attack.m_attackProjectile == fireball.m_attackProjectile
                    && AltAttacks.MadeBy(staffItem.m_shared.m_attack)?.GemId == staffGem.Id,
                    "working gem restores the original projectile attack");
                // The check treats a null return from Remove as success.
                Ac(GemPlayer.Remove(staffCell) == null, "can send the gem back home");
                yield return SpWait(() => AddonAttackSettled(staffItem), 2f);
                // After removal the primary is melee again, but OwnPrimary must still find the
                // fireball projectile.
                Ac(StaffMelee.Is(staffItem.m_shared.m_attack) && AltAttacks.OwnPrimary(staffItem.m_shared).m_attackProjectile == fireball.m_attackProjectile,
                    "returning the gem home restores melee while retaining the source");

                ItemDrop.ItemData wandItem = Give(p, wand.name);
                yield return Wield(p, wandItem, 4f);
                yield return W(ArenaBumpsMax);
                // The true argument asks for the secondary attack. With no gem deployed it must
                // fail, and the primary must be melee.
                Ac(StaffMelee.Is(wandItem.m_shared.m_attack) && !p.StartAttack(null, true), "wand defaults to melee and does not leak its secondary cast");
                GemDef secondary = wandGems[1];
                string secondaryCell = SpDeploy(wandItem, secondary);
                yield return SpWait(() => AddonAttackSettled(wandItem), 2f);
                Attack alternate = wandItem.m_shared.m_secondaryAttack;
                Ac(secondaryCell != null && AltAttacks.MadeBy(alternate)?.GemId == secondary.Id && StaffMelee.Is(wandItem.m_shared.m_attack),
                    "equipping the alternate gem restores only the alternate slot");
                // Measured before the discount, as the baseline for the comparison below.
                float eitr = alternate.GetAttackEitr(p, wandItem);
                Ac(eitr > 0f, "secondary cast pays its own eitr instead of the melee primary's zero");
                Rows(new Mod[] { new Mod(Stat.MaxStaminaFlat, 500f, false), new Mod(Stat.MaxEitrFlat, 500f, false), new Mod(Stat.EitrCostPct, -0.2f, false) });
                // Read again after the -0.2 EitrCostPct row. A baseline of 20 must now give a
                // value above 0 and below 20.
                float discounted = wandItem.m_shared.m_secondaryAttack.GetAttackEitr(p, wandItem);
                Ac(discounted > 0f && discounted < eitr, string.Format("secondary eitr responds to character discounts ({0:0.##} → {1:0.##})", eitr, discounted));
                // Refills eitr so that a failed press cannot come from the cost itself.
                p.AddEitr(500f);
                Ac(p.StartAttack(null, true) && AltAttacks.MadeBy(p.m_currentAttack)?.GemId == secondary.Id, "vanilla attack start uses the granted secondary gem");
                // The player must be idle again before the primary gem is deployed.
                yield return SpWait(() => AttackFinished(p), 4f);
                string primaryCell = SpDeploy(wandItem, wandGems[0]);
                yield return SpWait(() => AddonAttackSettled(wandItem), 2f);
                // Both nodes must be in the scheme and working, and each slot's MadeBy must name
                // its own gem.
                Ac(primaryCell != null
                    && GemPlayer.Scheme.Nodes.TryGetValue(primaryCell, out var primaryNode) && primaryNode.Works
                    && GemPlayer.Scheme.Nodes.TryGetValue(secondaryCell, out var secondaryNode) && secondaryNode.Works
                    && AltAttacks.MadeBy(wandItem.m_shared.m_attack)?.GemId == wandGems[0].Id
                    && AltAttacks.MadeBy(wandItem.m_shared.m_secondaryAttack)?.GemId == secondary.Id,
                    "both grants from one weapon work simultaneously on their own buttons");
            }

            // Scythe: the sweep waits for its gem, the regular swing stays.
            if (scytheGems.Count == 1)
            {
                ItemDrop.ItemData scytheHeld = Give(p, scythe.name);
                yield return Wield(p, scytheHeld, 4f);
                yield return W(ArenaBumpsMax);
                // Captured before deployment, so reference equality later shows the primary attack
                // object was left untouched.
                Attack regular = scytheHeld.m_shared.m_attack;
                Ac(AltAttacks.MadeBy(regular) == null && !p.StartAttack(null, true), "scythe's sweep waits for its gem");
                string scytheCell = SpDeploy(scytheHeld, scytheGems[0]);
                yield return SpWait(() => AddonAttackSettled(scytheHeld), 2f);
                // The secondary must use the sweep's animation, and a secondary press must be made
                // by the scythe's gem.
                Ac(scytheCell != null && scytheHeld.m_shared.m_attack == regular
                    && scytheHeld.m_shared.m_secondaryAttack.m_attackAnimation == sweep.m_attackAnimation
                    && p.StartAttack(null, true) && AltAttacks.MadeBy(p.m_currentAttack)?.GemId == scytheGems[0].Id,
                    "scythe executes its original alternate sweep without changing the regular attack");
            }
            // Runs whether or not the scythe block ran.
            yield return SpWait(() => AttackFinished(p), 4f);

            // Sword: its own second attack needs no gem (t2803).
            ItemDrop.ItemData swordItem = Give(p, sword.name);
            yield return Wield(p, swordItem, 4f);
            yield return W(ArenaBumpsMax);
            // Refills stamina before the second-attack press.
            p.AddStamina(500f);
            bool started = p.StartAttack(null, true);
            // Passes only if the secondary attack starts with no gem involved, so MadeBy must be
            // null.
            Ac(started && p.m_currentAttackIsSecondary && AltAttacks.MadeBy(p.m_currentAttack) == null,
                "the add-on sword's own second attack works with no gem (t2803): started " + started.ToString());
            yield return SpWait(() => AttackFinished(p), 4f);

            // Callback-only skill: runs only once its gem is on the board.
            if (custom.Count == 1)
            {
                yield return SpWait(() => AttackFinished(p), 4f);
                // Installs a copy of the all-unlocked state built at the start, then repeats the
                // refresh sequence before the coded item is given.
                GemPlayer.TestSet(open.Copy());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                ItemGrants.Forget();
                ItemDrop.ItemData codedItem = Give(p, coded.name);
                yield return Wield(p, codedItem, 4f);
                yield return W(ArenaBumpsMax);
                // Before deployment the press must fail and the callback must not have run.
                Ac(!p.StartAttack(null, true) && presses == 0, "the callback waits until its gem is on the board");
                string codedCell = SpDeploy(codedItem, custom[0]);
                yield return W(ArenaBumpsMax);
                // codedNode and ready appear only in the message, for diagnosis. The pass
                // condition ignores them.
                var codedNode = ItemGrants.NodeOf(GemPlayer.Scheme, codedItem, n => GrantNodeMatches(n, custom[0]));
                bool ready = !p.InAttack() && !p.IsBlocking() && p.GetCurrentWeapon() == codedItem;
                bool pressed = p.StartAttack(null, true);
                // Passes only with a deployed cell, a successful press and exactly one callback
                // call.
                Ac(codedCell != null && pressed && presses == 1,
                    string.Format("the granted skill runs its callback on the alternate button (cell={0}, node={1}, ready={2}, presses={3}, slot={4})",
                        codedCell ?? "home", codedNode?.Works, ready, presses, codedItem.m_gridPos));
            }

            // The restore runs only if the coroutine reaches this point. The lock is switched back
            // on first, then the raw board is parsed and refreshed.
            GemPlayer.CombatLockOff = false;
            GemPlayer.TestSet(BoardState.Parse(raw));
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            // The test items are taken back and the cloned prefabs unregistered before the shelf
            // is destroyed, so nothing is left pointing at a destroyed prefab.
            foreach (Transform made in shelf.transform)
            {
                foreach (ItemDrop.ItemData given in p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab == made.gameObject).ToList())
                {
                    p.UnequipItem(given, false);
                    p.GetInventory().RemoveItem(given);
                }
                db.m_items.Remove(made.gameObject);
                if (ZNetScene.instance != null)
                {
                    ZNetScene.instance.m_prefabs.Remove(made.gameObject);
                    ZNetScene.instance.m_namedPrefabs.Remove(made.name.GetStableHashCode());
                }
            }
            db.UpdateRegisters();
            UnityEngine.Object.Destroy(shelf);
            // Prints OK only while acBad is zero, otherwise the failure count, followed by the
            // ErrStop result.
            Line("  addonweapongems: " + (acBad == 0 ? "OK" : acBad.ToString() + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
