/*
 * Tests the plugin's embedded data files (loot catalog, classes, craft tree, gem cards), its
 * hotkeys and its Harmony handler groups against a test game world. Most tests set up their own
 * objects, stats or patches, act through Game.Frame or the Selnotix.Api calls, and then undo each
 * change in finally blocks. These tests share the local player, its inventory and the
 * Progress.Current stats, so cleanup has to leave them unchanged. The key tests raise a stat with
 * WithStat and send keys with Press. The handler theory checks Harmony patch info by owner id.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using PassiveTree.RunicCraft;
using Selnotix.Api;
using ApiItems = Selnotix.Api.Items;
using ApiRarity = Selnotix.Api.Rarity;
using UnityEngine;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Embedded data, the feature keys, the equipment self-check and the gameplay handlers.</summary>
public class DataKeysHandlersTests
{
    /// <summary>
    /// Each read calls Game.Start first, so any test can use Me as its first statement.
    /// </summary>
    static Player Me { get { Game.Start(); return Player.m_localPlayer; } }

    // Data (loot.catalog.json): magic and rare rolls take the catalog's affixes; an Insight rune identifies.
    [Fact]
    public void LootCatalogRollsMagicAndRareItemsAndIdentifies()
    {
        Game.Start();
        // Make returns null when it fails and sets why, which is then used as the assertion
        // message.
        var magic = Selnotix.Api.Loot.Make(new ItemSpec { Item = Gear, Rarity = MakeRarity.Magic, Level = 30 }, out var why);
        Assert.True(magic != null, why);
        Assert.Equal(ApiRarity.Magic, ApiItems.RarityOf(magic));
        // Magic items carry one or two affixes; the rare below must carry three or four.
        Assert.InRange(ApiItems.Affixes(magic).Count, 1, 2);
        var rare = Selnotix.Api.Loot.Make(new ItemSpec { Item = Gear, Rarity = MakeRarity.Rare, Level = 30 }, out why);
        Assert.True(rare != null, why);
        Assert.Equal(ApiRarity.Rare, ApiItems.RarityOf(rare));
        Assert.InRange(ApiItems.Affixes(rare).Count, 3, 4);
        // Each affix id on the rare has to resolve in LootCatalog, so an affix from outside the
        // catalog fails the test.
        Assert.All(ApiItems.Affixes(rare), a => Assert.NotNull(LootCatalog.Find(a.Id)));

        // Only uniques are born unidentified, and the catalog's unique is a jewel made from the game's
        // Ruby, which the stand-in world does not hold: the rare is marked unidentified by hand.
        rare.m_customData[Identify.Key] = "1";
        Assert.False(ApiItems.IsIdentified(rare));
        // Applying the Insight rune returns true and clears the unidentified mark, which the next
        // assert checks.
        Assert.True(RuneActions.Apply(RuneActions.Insight, rare, out why, out _), why);
        Assert.True(ApiItems.IsIdentified(rare));
    }

    // The one gear base the stand-in world's items give the plug-in.
    const string Gear = "PT_SceptrePious";

    // Data (classes.json.gz): the common class can be taken, the subscription class stays locked.
    [Fact]
    public void ClassFileOpensTheCommonClassAndKeepsTheSubscriptionOneLocked()
    {
        Game.Start();
        Assert.Equal("common", ClassTrees.Of("asc-elementalist")?.Access);
        Assert.Equal("subscription", ClassTrees.Of("asc-berserker")?.Access);
        Assert.True(Subclasses.Allowed(Subclasses.Find("asc-elementalist")));
        Assert.False(Subclasses.Allowed(Subclasses.Find("asc-berserker")));
        // Copies the player's custom data because choosing a tree path writes into it; the finally
        // block puts the copy back.
        var saved = new System.Collections.Generic.Dictionary<string, string>(Me.m_customData);
        try
        {
            // With the koldun path chosen, the common elementalist class is playable.
            TreePaths.Choose(TreePaths.Find("koldun"));
            Assert.True(ClassTrees.Playable("asc-elementalist"));
            // Under dreng, the subscription berserker class stays unplayable, and Activate refuses
            // it.
            TreePaths.Choose(TreePaths.Find("dreng"));
            Assert.False(ClassTrees.Playable("asc-berserker"));
            Assert.False(Subclasses.Activate(Me, Subclasses.Find("asc-berserker")));
        }
        finally { Me.m_customData = saved; }
    }

    // Data (crafttree.json.gz): root, starter, sector, area and nodes.
    [Fact]
    public void CraftTreeLoadsRootStarterSectorAreaAndNodes()
    {
        Game.Start();
        // Load returns true on success; the asserts below check that the root node, the entry
        // node, the forge sector and a single-node area exist.
        Assert.True(CraftTree.Load());
        Assert.Contains("root", CraftTree.Nodes.Keys);
        Assert.True(CraftTree.Nodes["miner-start"].Entry);
        Assert.Contains(CraftTree.Sectors, s => s.Id == "forge");
        Assert.Contains(CraftTree.Chunks, c => c.Id == "area.cf21" && c.Nodes.Count == 1);
        Assert.True(CraftTree.Nodes.Count >= 5);
    }

    // Data (gems.cards.tsv): a card-style gem tooltip without a card row takes the gem's brief text.
    [Fact]
    public void GemCardFallsBackToTheBrief()
    {
        Game.Start();
        // The test depends on the custom item tooltip setting being on.
        Assert.True(Plugin.CustomItemTooltip.Value);
        var fireball = Gems.GemCatalog.Find("spell-fireball");
        Assert.NotNull(fireball);
        Assert.Equal("The fireball bursts where it lands.", Gems.GemText.Description(fireball, 1));
        // The chain gem has no fixed expected text here, only a non-empty description.
        Assert.False(string.IsNullOrEmpty(Gems.GemText.Description(Gems.GemCatalog.Find("chain"), 1)));
    }

    // The stat a tree or craft node would give, for the length of one test.
    static void WithStat(Stat stat, Action run)
    {
        // Adds 1 and later takes 1 back in finally, so the stat returns to its earlier value even
        // when run throws; this relies on Add adding to the current value.
        Progress.Current.Stats.Add(stat, 1f);
        try { run(); } finally { Progress.Current.Stats.Add(stat, -1f); }
    }

    /// <summary>
    /// Sends an idle frame, a frame with the keys held, and another idle frame, so each key goes
    /// down and comes back up.
    /// </summary>
    static void Press(params KeyCode[] keys) { Game.Frame(); Game.Frame(keys); Game.Frame(); }

    // K5: the sort key lays the bag out weapons first.
    [Fact]
    public void SortKeyOrdersTheBag()
    {
        var inv = Me.GetInventory();
        // The stone starts at (0,1) and the club at (5,2); after sorting, the club, a weapon, must
        // take (0,1) and the stone must have moved.
        var stone = inv.AddItem("Stone", 5, 1, 0, 0, "", new Vector2i(0, 1));
        var club = inv.AddItem("Club", 1, 1, 0, 0, "", new Vector2i(5, 2));
        try
        {
            WithStat(Stat.TidyPack, () => Press(KeyCode.K));
            Assert.Equal(new Vector2i(0, 1), club.m_gridPos);
            Assert.NotEqual(new Vector2i(0, 1), stone.m_gridPos);
        }
        finally { inv.RemoveItem(stone); inv.RemoveItem(club); }
    }

    // K4: L stacks the bag into a nearby chest of the player's that already holds the same items.
    [Fact]
    public void StackKeyPutsTheBagIntoANearbyChest()
    {
        const string rune = "PT_RuneOfInsight";
        // The chest is placed 2 m ahead of the player with a creator id set, and it already holds
        // one rune, so it meets both conditions for stacking.
        var at = new GameObject("piece_chest_wood");
        at.transform.position = Me.transform.position + Vector3.forward * 2f;
        at.AddComponent<ZNetView>();
        at.AddComponent<Piece>().SetCreator(7);
        var chest = at.AddComponent<Container>();
        chest.GetInventory().AddItem(rune, 1);
        var inv = Me.GetInventory();
        // Carrying 3 runes, stacking should leave 4 in the chest and remove the carried stack from
        // the bag.
        var carried = inv.AddItem(rune, 3, 1, 0, 0, "", new Vector2i(2, 2));
        try
        {
            WithStat(Stat.TidyPack, () => Press(KeyCode.L));
            Assert.Equal(4, chest.GetInventory().CountItems(carried.m_shared.m_name));
            Assert.DoesNotContain(carried, inv.m_inventory);
        }
        finally { inv.RemoveItem(carried); UnityEngine.Object.Destroy(at); Game.Frame(); }
    }

    // K6: the reload key asks for a reload and says why none runs without a crossbow in hand.
    [Fact]
    public void ReloadKeyWithoutACrossbowIsRefused()
    {
        Game.Start();
        Press(KeyCode.R);
        // LastManualBlock records why the last manual reload was refused.
        Assert.Equal("no crossbow in hand", CrossbowMagazine.LastManualBlock);
    }

    // K3: Shift+Y marks what the player looks at on the map.
    [Fact]
    public void QuickMarkKeyPinsTheHoveredThing()
    {
        // Creates a minimap for the test; the finally block destroys it and clears
        // Minimap.instance so later tests do not reach the destroyed map.
        var map = new GameObject("Minimap").AddComponent<Minimap>();
        var rock = new GameObject("rock");
        rock.transform.position = new Vector3(40, 0, 40);
        Me.m_hovering = rock;
        try
        {
            WithStat(Stat.QuickMark, () => Press(KeyCode.LeftShift, KeyCode.Y));
            // The pin is found by exact position, so it must be placed at the rock itself.
            var pin = map.m_pins.FirstOrDefault(p => p.m_pos == rock.transform.position);
            Assert.NotNull(pin);
            map.RemovePin(pin);
        }
        finally { Me.m_hovering = null; UnityEngine.Object.Destroy(map.gameObject); UnityEngine.Object.Destroy(rock); Minimap.instance = null; }
    }

    // K2: B sends Hugin aloft while building and calls him back.
    [Fact]
    public void HuginKeyStartsAndEndsTheFlight()
    {
        var eye = Me.m_eye;
        // Keeps the player's own eye to restore later, and creates one only if none exists.
        Me.m_eye ??= new GameObject("eye").transform;
        var hammerTable = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
        // Setting a hammer piece table on the player stands for being in building mode, which the
        // flight needs.
        Me.m_buildPieces = hammerTable;
        try
        {
            WithStat(Stat.HuginsFlight, () =>
            {
                // The first press starts the flight and the second, under the same stat, ends it.
                Press(KeyCode.B);
                Assert.True(HuginFlight.Active);
                Press(KeyCode.B);
                Assert.False(HuginFlight.Active);
            });
        }
        finally { Me.m_buildPieces = null; Me.m_eye = eye; UnityEngine.Object.Destroy(hammerTable.gameObject); Game.Frame(); }
    }

    // K7: Alt+1 uses the tool in the first tool cell.
    [Fact]
    public void ToolKeyUsesTheToolInItsCell()
    {
        var inv = Me.GetInventory();
        var hammer = inv.AddItem("Hammer", 1, 1, 0, 0, "");
        var h = new Harmony("tests.used-items");
        // A postfix on Humanoid.UseItem records the item used, so the test can see what the key
        // handed to the game.
        h.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem)), postfix: new HarmonyMethod(typeof(DataKeysHandlersTests), nameof(Used)));
        try
        {
            // Puts the hammer into the tool.0 cell through the equipment API; Put returns false if
            // the cell does not take it.
            Assert.True(Selnotix.Api.Equipment.Put(Me, "tool.0", hammer));
            // Cleared right before the press, so a non-null value can only come from this key
            // press.
            used = null;
            Press(KeyCode.LeftAlt, KeyCode.Alpha1);
            Assert.NotNull(used);
            // The used item must be the same object as the one in the cell, not a copy of it.
            Assert.Same(Selnotix.Api.Equipment.ItemIn(Me, "tool.0"), used);
        }
        finally
        {
            // Removes only this test's patches by their Harmony id, leaving the plugin's own
            // patches in place.
            h.UnpatchAll("tests.used-items");
            // Falls back to the hammer if the cell is empty, so the removal below always has an
            // item to remove.
            var inCell = Selnotix.Api.Equipment.ItemIn(Me, "tool.0") ?? hammer;
            Selnotix.Api.Equipment.TakeOut(Me, "tool.0");
            inv.RemoveItem(inCell);
        }
    }
    /// <summary>
    /// Written by the UseItem postfix, which Harmony calls as a static method.
    /// </summary>
    static ItemDrop.ItemData used;
    static void Used(ItemDrop.ItemData item) => used = item;

    // G1-G48: each group's handler is joined to its host at the start, under the plug-in's Harmony id.
    [Theory]
    [InlineData("G1", "Pickable", "Interact", "XpSources+Pickable_Interact_Xp")]
    [InlineData("G2", "Skills+Skill", "Raise", "SkillLimits+Skill_Raise")]
    [InlineData("G3", "Game", "SavePlayerProfile", "ProfileSave+Saved")]
    [InlineData("G4", "Player", "UpdateFood", "Mechanics+PayFlatHealth")]
    [InlineData("G5", "Character", "ApplyDamage", "Keystones+NeverKills")]
    [InlineData("G6", "Humanoid", "BlockAttack", "Combat+Humanoid_BlockAttack")]
    [InlineData("G7", "Projectile", "Setup", "CriticalHits+Projectile_Setup")]
    [InlineData("G8", "Character", "AddStaggerDamage", "ShockAilment+StaggerTaken")]
    [InlineData("G9", "Aoe", "OnHit", "Evasion+AreaHit")]
    [InlineData("G10", "Character", "RPC_Heal", "EnergyShield+Character_Heal")]
    [InlineData("G11", "Character", "Jump", "Leap+Character_Jump")]
    [InlineData("G12", "Attack", "OnAttackTrigger", "Cleave+Swing")]
    [InlineData("G13", "Player", "SetWeaponLoaded", "CrossbowMagazine+Fill")]
    [InlineData("G14", "WearNTear", "Damage", "Minions+SparesBuildings")]
    [InlineData("G15", "Player", "FixedUpdate", "Auras+Tick")]
    [InlineData("G16", "Humanoid", "BlockAttack", "Berserker+Block")]
    [InlineData("G17", "Player", "OnSpawned", "Dedications+Spawn")]
    [InlineData("G18", "Character", "Awake", "CreatureRarity+Character_Awake_Rarity")]
    [InlineData("G19", "SpawnSystem", "GetLevelUpChance", "RarityRoll+SpawnSystem_GetLevelUpChance")]
    [InlineData("G20", "CharacterDrop", "OnDeath", "LootDrops+OnDeath")]
    [InlineData("G21", "ItemDrop+ItemData", "GetDamage", "ItemAffixes+Damage")]
    [InlineData("G22", "Humanoid", "EquipItem", "Identify+NoEquip")]
    [InlineData("G23", "ItemDrop", "GetHoverText", "LootMarks+HoverName")]
    [InlineData("G24", "Player", "OnSpawned", "Jewels+RestoreLoose")]
    [InlineData("G25", "PlayerProfile", "LoadPlayerData", "GemPlayer+DataRead")]
    [InlineData("G26", "Container", "Interact", "Anvil+Interact")]
    [InlineData("G27", "VisEquipment", "UpdateEquipmentVisuals", "Rings+Vis_Update")]
    [InlineData("G28", "Inventory", "UpdateTotalWeight", "MagicPurse+Inventory_UpdateTotalWeight")]
    [InlineData("G29", "ItemDrop", "RemoveOne", "CraftWorkWorld+Eaten")]
    [InlineData("G30", "Player", "ConsumeResources", "Crafting+Player_ConsumeResources")]
    [InlineData("G31", "Plant", "Grow", "MassPlant+Plant_Grow_Bed")]
    [InlineData("G32", "TreeLog", "Damage", "Gathering+TreeLog_Damage_Haste")]
    [InlineData("G33", "Player", "SetControls", "HuginFlight+Player_Controls")]
    [InlineData("G34", "Player", "ConsumeItem", "Meads+Drink")]
    [InlineData("G35", "Container", "RPC_StackResponse", "QuickStack+Response")]
    [InlineData("G36", "TeleportWorld", "Teleport", "CraftPortalWeb+TeleportWorld_Teleport_Web")]
    [InlineData("G37", "Minimap", "Explore", "MapReveal+Minimap_Explore_Steps")]
    [InlineData("G38", "Tameable", "Tame", "TamingHunting+Tameable_Tame")]
    [InlineData("G39", "ZoneSystem", "PlaceLocations", "HallsGate+ReplaceDungeon")]
    [InlineData("G40", "Pickable", "ShouldRespawn", "HallMapLive+StaysPicked")]
    [InlineData("G41", "ZoneSystem", "Start", "MirrorEncounter+WorldStart")]
    [InlineData("G42", "Player", "ActivateGuardianPower", "Monoliths+MutedPower")]
    [InlineData("G43", "ItemDrop+ItemData", "GetIcon", "TreasureMaps+IconOfKind")]
    [InlineData("G44", "Character", "RPC_Damage", "BlightPacts+Hits")]
    [InlineData("G45", "ZoneSystem", "PlaceZoneCtrl", "WorldChests+Zone_Place")]
    [InlineData("G46", "ZNetScene", "Awake", "Ballista+Scene_Awake")]
    [InlineData("G47", "TombStone", "OnTakeAllSuccess", "Grave+TombStone_OnTakeAllSuccess")]
    [InlineData("G48", "DamageText", "AddInworldText", "DamageNumbers+Paint")]
    public void HandlerGroupIsPatchedIntoTheGame(string group, string type, string method, string handler)
    {
        // AccessTools.TypeByName accepts "Outer+Inner" for nested types such as Skills+Skill.
        Game.Start();
        var host = AccessTools.TypeByName(type);
        Assert.True(host != null, group + ": no type " + type);
        // Looks at every declared overload with this name and takes prefixes, postfixes,
        // transpilers and finalizers. It keeps only the patches owned by Plugin.GUID and yields
        // the full name of each patch's declaring class.
        var joined = AccessTools.GetDeclaredMethods(host).Where(m => m.Name == method)
            .Select(Harmony.GetPatchInfo).Where(i => i != null)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
            .Where(p => p.owner == Plugin.GUID).Select(p => p.PatchMethod.DeclaringType.FullName);
        // Matches by suffix with ordinal comparison, so "SkillLimits+Skill_Raise" matches a nested
        // patch class under any namespace.
        Assert.Contains(joined, n => n.EndsWith(handler, StringComparison.Ordinal));
    }

    // G1: experience granted raises the level once it passes the next level's need.
    [Fact]
    public void ExperienceRaisesTheLevel()
    {
        Game.Start();
        var pr = Progress.Current;
        // Level and Xp are saved here and restored in finally together with RecomputeStats, so the
        // stats derived from the level match again after the test.
        int level = pr.Level; float xp = pr.Xp;
        try
        {
            // Granting one and a half times the next level's need must raise the level by exactly
            // one; for example, a need of 100 gives a grant of 150.
            Assert.True(Selnotix.Api.Grant.TreeXp(pr.XpToNext * 1.5f));
            Assert.Equal(level + 1, pr.Level);
            // A negative grant is refused with false and leaves the level as it was.
            Assert.False(Selnotix.Api.Grant.TreeXp(-5f));
            Assert.Equal(level + 1, pr.Level);
        }
        finally { pr.Level = level; pr.Xp = xp; pr.RecomputeStats(); }
    }

    // G21: a rolled affix acts on the item through the damage handler; low item levels keep high tiers out.
    [Fact]
    public void AffixesRaiseDamageAndTiersFollowTheItemLevel()
    {
        Game.Start();
        // Both items use level 40. The sharp one sets Fill off, so it carries only the chosen T5
        // local-damage affix and is not filled with random affixes.
        var plain = Selnotix.Api.Loot.Make(new ItemSpec { Item = Gear, Rarity = MakeRarity.Common, Level = 40 }, out var why);
        var sharp = Selnotix.Api.Loot.Make(new ItemSpec { Item = Gear, Level = 40, Fill = false,
            Affixes = { new AffixPick { Id = "weapon.local-damage", Tier = "T5" } } }, out why);
        Assert.True(sharp != null, why);
        // the stand-in's base deals no damage of its own: give both the same blunt damage
        plain.m_shared = plain.m_shared.Clone(); plain.m_shared.m_damages.m_blunt = 10f;
        // The sharp item takes the same shared data, so the affix is the only difference between
        // the two damage totals.
        sharp.m_shared = plain.m_shared;
        Assert.True(sharp.GetDamage().GetTotalDamage() > plain.GetDamage().GetTotalDamage());

        // Twenty rare rolls at item level 5, each with its own Id, and every rolled tier must
        // allow level 5.
        for (int i = 0; i < 20; i++)
        {
            var low = Selnotix.Api.Loot.Make(new ItemSpec { Item = Gear, Rarity = MakeRarity.Rare, Level = 5, Id = "low" + i }, out why);
            Assert.True(low != null, why);
            foreach (var a in ApiItems.Affixes(low))
                Assert.True(LootCatalog.Find(a.Id).Tier(a.Tier).Allows(5), a.Id + " " + a.Tier);
        }
    }
}
