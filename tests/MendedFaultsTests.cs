using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using PassiveTree.UI;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine;
using Xunit;
using Api = Selnotix.Api;
using Ground = PassiveTree.RarityMods4.Fresh.Ground;

namespace PassiveTree.Tests;

/// <summary>Mended faults that a run shows, one case a fault.</summary>
public class MendedFaultsTests
{
    // src/SerpentKeeper.cs: a kill gathers a share of the poison left on the creature, not of its packet count.
    [Fact]
    public void GatheredBitternessFollowsThePoisonLeftNotThePacketCount()
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var go = new GameObject("Boar");
        go.transform.position = me.transform.position + Vector3.forward * 3f;
        go.AddComponent<ZNetView>();
        var boar = go.AddComponent<Character>();
        try
        {
            float full = EnemyDifficulty.BaseMaxHealth(boar) * Ailments.Full;
            Assert.True(DamagingAilments.GiveFrom(Subject.Poisoning, boar, me, me.GetPlayerID(), full * 0.1f));
            Assert.Equal(0.1f * Tunables.Of("venom.harvest-share"), SerpentKeeper.GatheredFrom(boar, me.GetPlayerID()), 2);
        }
        finally { Object.Destroy(go); Game.Frame(); }
    }

    // src/StatSet.cs: a More row gated on a kill does not multiply a read made for another event.
    [Fact]
    public void AMoreRowGatedOnAKillLeavesAReloadReadAlone()
    {
        Game.Start();
        var stats = new StatSet();
        stats.AddAll(new[]
        {
            new Mod(Stat.InstantActionChance, 0.2f) { Gates = new[] { Gate.On(Trigger.ReloadStart) } },
            new Mod(Stat.InstantActionChance, 1f) { Form = Form.More, Gates = new[] { Gate.On(Trigger.Kill, 3f) } },
        });
        try
        {
            Events.Mark(Trigger.Kill);
            Events.Mark(Trigger.ReloadStart);
            Assert.Equal(0.2f, stats.Get(Stat.InstantActionChance, Subjects.None.On(Trigger.ReloadStart)), 3);
        }
        finally { Events.Clear(); }
    }

    // src/StatText.cs: the fallback name replaced "Crit" inside the "Critical" it had just written
    // ("critical strikeical strike chance").
    [Fact]
    public void AFallbackCritNameReadsCriticalStrikeOnce()
    {
        Game.Start();
        Assert.Equal("+10% ailment damage by critical strike chance", StatText.Describe(Stat.AilmentDamageByCritChance, 0.1f));
    }

    // src/StatText.Tables.cs: Hands of Stone gave its swing speed share as a bare fraction ("0.35")
    // where every other share reads as a percentage.
    [Fact]
    public void HandsOfStoneGiveTheirSwingSpeedAsAPercentage()
    {
        Game.Start();
        string line = Regex.Replace(StatText.Describe(Stat.UnarmedMightSkill, 1f), "<[^>]*>", "");
        Assert.Equal("Unarmed attacks answer to Strength instead of Dexterity, and swing at 35% of their speed", line);
    }

    // UI/MonolithGuardBar.cs: Update cleared the victory flag while the last feed was still fresh, so the victory hold faded with the feed.
    [Fact]
    public void MonolithVictoryHoldsPastTheLastFeed()
    {
        Game.Start();
        MonolithGuardBar.Feed("Monolith guards", 3, 3);
        MonolithGuardBar.Won("Monolith cleared");
        try
        {
            for (int i = 0; i < 90; i++) Game.Frame();   // 1.5 s, well inside the 2.5 s hold
            Assert.True(MonolithGuardBar.Showing);
        }
        finally
        {
            MonolithGuardBar.Hide();
            for (int i = 0; i < 120; i++) Game.Frame();
        }
    }

    static Transform Find(Transform t, string name) =>
        t.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == name);

    static void Click(Transform t)
    {
        Assert.True(ExecuteEvents.Execute(t.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler), t.name);
        Game.Frame();
    }

    /// <summary>The settings window through the tree's gear, on the page of the given tab.</summary>
    static Transform OpenSettings(string tab)
    {
        Game.Frame();
        if (!TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        Assert.True(TreeWindow.IsOpen);
        var tree = TreeWindow.Instance.transform;
        Click(Find(tree, "Settings"));
        var win = Find(tree, "SettingsWindow");
        Click(Find(win, "Tab_" + tab));
        return Find(win, "Page_" + tab);
    }

    static void CloseSettings()
    {
        SettingsWindow.Hide();
        Game.Frame(); Game.Frame();   // a capture just ended holds the hotkeys back one more frame
        if (TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
    }

    /// <summary>The button of the row whose label reads the given text.</summary>
    static Transform RowButton(Transform page, string label) =>
        page.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "Label" && t.text == label)
            .transform.parent.GetComponentInChildren<UnityEngine.UI.Button>(true).transform;

    // UI/SettingsWindow.BuildPages.cs: the Tree window page's reset left the shown build colours and the
    // colour vision as the player had chosen them (choice rows add no reset of their own).
    [Fact]
    public void TreeWindowPageResetRestoresTheColourChoices()
    {
        Game.Start();
        var colours = Plugin.BuildColors.Value;
        var vision = Plugin.ColourVisionMode.Value;
        bool panel = Plugin.ShowDamagePanel.Value, sounds = Plugin.TreeSounds.Value;
        float zoom = Plugin.ZoomSpeed.Value;
        try
        {
            var page = OpenSettings("Tree window");
            Plugin.BuildColors.Value = BuildColors.Violet;
            Plugin.ColourVisionMode.Value = ColourVision.Tritanopia;
            Click(Find(page, "Btn_Reset"));
            Assert.Equal((BuildColors)Plugin.BuildColors.DefaultValue, Plugin.BuildColors.Value);
            Assert.Equal((ColourVision)Plugin.ColourVisionMode.DefaultValue, Plugin.ColourVisionMode.Value);
        }
        finally
        {
            Plugin.BuildColors.Value = colours;
            Plugin.ColourVisionMode.Value = vision;
            Plugin.ShowDamagePanel.Value = panel;
            Plugin.TreeSounds.Value = sounds;
            Plugin.ZoomSpeed.Value = zoom;
            CloseSettings();
        }
    }

    // UI/SettingsWindow.Creatures.cs: a second hotkey button clicked while the first listens left the first
    // row stuck on "press a key…" for good.
    [Fact]
    public void SecondHotkeyClickGivesTheFirstRowItsKeyBack()
    {
        try
        {
            var page = OpenSettings("Hotkeys");
            var first = RowButton(page, "Passive tree");
            Click(first);
            Assert.True(SettingsWindow.Capturing);
            Click(RowButton(page, "Hugin's flight"));
            Assert.Equal(SettingsWindow.KeyName(Plugin.ToggleKey.Value), first.GetComponentInChildren<TMP_Text>(true).text);
        }
        finally { CloseSettings(); }
    }

    static void Send<T>(Transform t, ExecuteEvents.EventFunction<T> handler) where T : IEventSystemHandler
    {
        Assert.True(ExecuteEvents.Execute(t.gameObject, new PointerEventData(EventSystem.current), handler), t.name);
        Game.Frame();
    }

    static Transform OpenTree()
    {
        Game.Frame();
        if (!TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        Assert.True(TreeWindow.IsOpen);
        for (int i = 0; i < 3000 && TreeWindow.Instance.Building; i++) Game.Frame();
        return TreeWindow.Instance.transform;
    }

    static void CloseTree()
    {
        if (TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        Assert.False(TreeWindow.IsOpen);
    }

    // UI/TreeWindow.PathClasses.cs: refilling the class window for another class left the old Ring behind, one more each refill.
    [Fact]
    public void ClassWindowRefilledForAnotherClassKeepsOneRing()
    {
        var tree = OpenTree();
        try
        {
            Send(Find(tree, "Path_koldun").Find("Medal"), ExecuteEvents.pointerClickHandler);
            var classes = Find(tree, "PathClasses").GetComponentsInChildren<Transform>(true)
                .Where(c => c.name.StartsWith("Class_")).ToList();
            Assert.True(classes.Count >= 2, "classes of the path: " + classes.Count);
            Send(classes[0].Find("Circle"), ExecuteEvents.pointerClickHandler);
            Send(classes[1].Find("Circle"), ExecuteEvents.pointerClickHandler);
            var body = Find(tree, "PT_PathClassPanel").Find("Content");
            Assert.Equal(1, body.Cast<Transform>().Count(c => c.name == "Ring"));
            Assert.Equal(1, body.Cast<Transform>().Count(c => c.name == "Circle"));
        }
        finally
        {
            var panel = Find(tree, "PT_PathClassPanel");
            if (panel != null) Send(Find(panel, "Btn_x"), ExecuteEvents.pointerClickHandler);
            TreePaths.Reset();
            CloseTree();
        }
    }

    // UI/TreeWindow.BottomAndAttrs.cs: the attribute card's icon, hidden when the card is built, was never shown again on hover.
    [Fact]
    public void AttributeCardShowsItsIconOnHover()
    {
        var tree = OpenTree();
        var cell = Find(tree, "Attribute0");
        try
        {
            Send(cell, ExecuteEvents.pointerEnterHandler);
            var card = Find(tree, "AttrTip");
            Assert.True(card.gameObject.activeSelf);
            Assert.True(card.Find("Icon").gameObject.activeSelf);
        }
        finally
        {
            Send(cell, ExecuteEvents.pointerExitHandler);
            CloseTree();
        }
    }

    static bool Unfolded(Transform section) =>
        Quaternion.Angle(Find(section, "Mark").localRotation, Quaternion.identity) < 1f;

    // UI/WikiWindow.cs: an article opened in a folded group unfolds it, but its chevron kept the folded turn.
    [Fact]
    public void OpeningAnArticleInAFoldedGroupTurnsItsChevronOpen()
    {
        Game.Frame();
        if (!TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        var tree = TreeWindow.Instance.transform;
        var group = Wiki.Catalog[1];
        var key = group.Subs[0].Keys.First(k => Wiki.Find(k) != null);
        Transform section = null;
        try
        {
            Click(Find(tree, "PovWiki"));
            var wiki = Find(tree, "WikiWindow");
            section = Find(wiki, "Section_" + group.Key);
            // the group starts folded (every group but the first); a player's earlier unfolding is undone
            if (Unfolded(section)) Click(Find(section, "Hover"));
            Assert.False(Unfolded(section));
            WikiWindow.Open(wiki.parent, key);
            Assert.Contains("<b>" + Wiki.Find(key).Shown + "</b>", Find(Find(wiki, "Page"), "Text").GetComponent<TMPro.TMP_Text>().text);
            Assert.True(Unfolded(section), Find(section, "Mark").localRotation.eulerAngles.ToString());
        }
        finally
        {
            // folded again, as a group but the first starts
            if (section != null && Unfolded(section)) Click(Find(section, "Hover"));
            WikiWindow.Hide();
            if (TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        }
    }

    // src/Selnotix/Api/Grant.cs (twin of Grant.OldCraftingToEvents.cs): a character that loads with no class and then picks one never raised ClassChanged.
    [Fact]
    public void ClassChangedFiresWhenAClasslessCharacterPicksOne()
    {
        Game.Start();
        var me = Player.m_localPlayer;
        var saved = new Dictionary<string, string>(me.m_customData);
        string preview = Subclasses.Preview;
        var heard = new List<string>();
        System.Action<string> on = k => heard.Add(k);
        Assert.Null(Subclasses.Active);
        Game.Frame();
        Api.Events.ClassChanged += on;
        try
        {
            TreePaths.Choose(TreePaths.Find("koldun"));
            Assert.True(Subclasses.Activate(me, Subclasses.Find("asc-elementalist")));
            Game.Frame();
            Assert.Equal(new[] { "asc-elementalist" }, heard);
        }
        finally
        {
            me.m_customData = saved;
            Subclasses.Preview = preview;
            Progress.Current.RecomputeStats();
            Game.Frame();
            Api.Events.ClassChanged -= on;
        }
    }

    // src/Selnotix/Api/Attributes.cs (twin of Elsewhere.cs): an affix removed and added again stayed switched off and kept its old numbers.
    [Fact]
    public void AffixAddedAgainAfterRemoveRollsWithItsNewNumbers()
    {
        Game.Start();
        Assert.True(Api.Attributes.AddAffix(new Api.CustomAffix { Id = "mends51g", Attribute = "MaxHealthFlat", Min = 5, Max = 5 }));
        try
        {
            Api.Attributes.RemoveAffix("mends51g");
            Assert.False(LootCatalog.Find("ext.mends51g").Generation);
            Assert.True(Api.Attributes.AddAffix(new Api.CustomAffix { Id = "mends51g", Attribute = "MaxHealthFlat", Min = 7, Max = 7 }));
            var def = LootCatalog.Find("ext.mends51g");
            Assert.True(def.Generation);
            Assert.Equal(7f, def.Tiers.Single().Min);
        }
        finally { Api.Attributes.RemoveAffix("mends51g"); }
    }

    // UI/PortalZone.cs: a ball 1,000 map units along its line flashes once a period (the delay was taken off after folding the clock, so it never peaked).
    [Fact]
    public void FarPortalBallStillFlashes()
    {
        float peak = 0f;
        for (float t = 0f; t < PortalZone.PulsePeriod; t += 0.005f)
            peak = System.Math.Max(peak, PortalZone.PulseAt(t, 0f, 1000f));
        Assert.True(peak > 0.9f, "peak " + peak);
    }

    // src/StatText.DescribeTail.cs: the tree window joins DescribeHead and DescribeTail. An
    // instant-reload row's tail took another branch's words, and a gain row's tail dropped the
    // overs that the whole line names after its head.
    [Fact]
    public void ReloadAndGainRowsEndWithTheTailOfTheirWholeLine()
    {
        Game.Start();
        var reload = new Mod { Key = Stat.InstantActionChance, Value = 0.2f, Form = Form.Flat, Overs = new[] { Subject.Crossbows }, Gates = new[] { new Gate { After = Trigger.ReloadStart } } };
        var gain = new Mod { Key = Stat.GainAsExtra, Value = 0.1f, Form = Form.Flat, Overs = new[] { Subject.Physical, Subject.Fire, Subject.Swords } };
        foreach (var m in new[] { reload, gain })
        {
            string tail = StatText.DescribeTail(m);
            Assert.NotEqual("", tail);
            Assert.EndsWith(tail, StatText.DescribeMod(m));
        }
    }

    // src/Combat.cs: a blocked hit's thorns answer takes the increased thorns once, not twice.
    [Fact]
    public void ABlockedHitsThornsTakeTheIncreaseOnce()
    {
        Game.Start();
        var stats = new StatSet();
        stats.AddAll(new[] { new Mod(Stat.Thorns, 10f) { Form = Form.Flat }, new Mod(Stat.Thorns, 0.5f) { Form = Form.Inc } });
        var hit = new HitData();
        Combat.Thorns.Fill(hit, Combat.Thorns.WindowBase(stats, false), stats);
        Assert.Equal(15f, hit.m_damage.GetTotalDamage(), 2);
    }

    // src/RarityMods4.FreshGround.cs: an ice sheet grown at 144 frames a second shows its frost rim once at full size.
    [Fact]
    public void AnIceSheetGrownOverShortFramesShowsItsRim()
    {
        Game.Start();
        Assert.True(CreatureRarity.Working);
        // The game's line material is not among the stand-in's prefabs, so the sheet gets one to draw its rim with.
        var soft = typeof(BondFx).GetField("soft", BindingFlags.Static | BindingFlags.NonPublic);
        soft.SetValue(null, new Material((Shader)null));
        var patches = (IList)typeof(Ground).GetField("Patches", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        typeof(Ground).GetMethod("OnLay", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[]
            { Ground.Ice, 4242, Player.m_localPlayer.transform.position + Vector3.forward * 6f, 3f, 30f, 0f, new ZDOID(77, 1), 0f });
        var sheet = (Ground.Patch)patches[patches.Count - 1];
        try
        {
            for (int i = 0; i < 144; i++) Game.Capture(() => Stub.Frame(1f / 144f));
            var rim = (LineRenderer)typeof(Ground.Patch).GetField("rim", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sheet);
            Assert.NotNull(rim);
            Assert.True(rim.enabled);
        }
        finally
        {
            typeof(Ground.Patch).GetMethod("Forget", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sheet, null);
            patches.Remove(sheet);
            soft.SetValue(null, null);
            Game.Frame();
        }
    }

    // src/Encounters/Halls/HallsRun.RoomProgress.cs: a member in the minority who walks through a door takes the majority's deal.
    [Fact]
    public void AMinorityVoterAtTheDoorTakesTheMajoritysDeal()
    {
        Game.Start();
        var go = new GameObject("PoV_HallsRun");
        var z = go.AddComponent<ZNetView>().GetZDO();
        var run = go.AddComponent<HallsRun>();
        try
        {
            var route = new Route { Length = 1, Floors = 1 };
            route.Nodes.Add(new Route.Node { Id = 0, Layer = 1, Trial = Trial.Watch });
            route.Nodes.Add(new Route.Node { Id = 1, Layer = 2, Trial = Trial.Boss });
            route.Start.Add(0);
            route.Nodes[0].Next.Add(1);
            var offers = new[] { new Deal { Bonus = (Bonus)0, Hazard = (Hazard)0 }, new Deal { Bonus = (Bonus)1, Hazard = (Hazard)1 } };
            z.Set("h.route", route.Encode());
            z.Set("h.status", HallsRun.Active);
            z.Set("h.node", 0);
            z.Set("h.phase", HallsRun.PCleared);
            z.Set("h.init", 11L);
            z.Set("h.party", "11,12,13");
            z.Set("h.offers", Deal.Join(offers));
            z.Set("h.votes", "11:0:-1;12:1:-1;13:1:-1");
            var args = new object[] { 0, 11L, null };
            Assert.True((bool)typeof(HallsRun).GetMethod("GoThrough", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(run, args));
            Assert.Equal(offers[1].Encode(), Assert.Single(run.Deals).Encode());
        }
        finally { Object.Destroy(go); Game.Frame(); }
    }

    // src/Encounters/Halls/HallsRun.RoomProgress.cs: a room left by the whole party is not offered again after the next room is entered.
    [Fact]
    public void AbandoningBothFirstRoomsEndsTheRun()
    {
        Game.Start();
        var go = new GameObject("PoV_HallsRun");
        var z = go.AddComponent<ZNetView>().GetZDO();
        var run = go.AddComponent<HallsRun>();
        try
        {
            var route = new Route { Length = 1, Floors = 1 };
            route.Nodes.Add(new Route.Node { Id = 0, Layer = 1, Trial = Trial.Watch });
            route.Nodes.Add(new Route.Node { Id = 1, Layer = 1, Trial = Trial.Seals });
            route.Nodes.Add(new Route.Node { Id = 2, Layer = 2, Trial = Trial.Boss });
            route.Start.Add(0); route.Start.Add(1);
            route.Nodes[0].Next.Add(2); route.Nodes[1].Next.Add(2);
            z.Set("h.route", route.Encode());
            z.Set("h.status", HallsRun.Active);
            z.Set("h.node", -1);
            z.Set("h.phase", HallsRun.PLobby);
            z.Set("h.init", 11L);
            z.Set("h.party", "11");
            var through = typeof(HallsRun).GetMethod("GoThrough", BindingFlags.Instance | BindingFlags.NonPublic);
            var abandon = typeof(HallsRun).GetMethod("Abandon", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.True((bool)through.Invoke(run, new object[] { 0, 11L, null }));
            abandon.Invoke(run, null);
            Assert.Equal(new[] { 1 }, run.Doors());
            Assert.True((bool)through.Invoke(run, new object[] { 0, 11L, null }));
            abandon.Invoke(run, null);
            Assert.Empty(run.Doors());
            Assert.Equal(HallsRun.Failed, run.Status);
        }
        finally { Object.Destroy(go); Game.Frame(); }
    }

    // SubjectGroups.cs (and its twin SubjectGroups.Old.cs): a chip subject and NearKeystone read their own families, not "target".
    [Fact]
    public void GemNodeAndPassiveAreaHaveTheirOwnLabels()
    {
        Assert.Equal("gem node", SubjectGroups.Name(SubjectGroups.Of((Subject)Gems.GemScope.First)));
        Assert.Equal("passive area", SubjectGroups.Name(SubjectGroups.Of(Subject.NearKeystone)));
    }
}
