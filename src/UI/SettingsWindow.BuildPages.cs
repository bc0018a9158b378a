/*
 * Builds the settings window and keeps it current while it is shown. Build lays out the frame, the
 * close button, the scope and tab column, the search box, and a masked, scrolling page column with
 * its scrollbar. It then calls BuildPages, which fills the pages. Section makes a new page the
 * target (building) for the row helpers that follow, GroupHeading opens a foldable group inside
 * that page, and Keep records each row so Relayout can stack them. While shown, Update rescales
 * the window to the screen and re-reads world-scoped or searched rows four times a second. Alert
 * puts a dimmed message over everything, one at a time.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;


using TMPro;

namespace PassiveTree.UI
{
  /// <summary>
  /// One home for every setting. A list down the side, the options for the chosen
  /// group on the right. Most are ticks the player takes or leaves; a few are
  /// admin-only.
  /// </summary>
  public partial class SettingsWindow : MonoBehaviour
  {
    /// <summary>
    /// Scales the whole window down to fit the canvas with a 48-unit margin, and never up past 1.
    /// For example, a 1000-wide window on an 848-wide screen gives (848-48)/1000 = 0.8, if the
    /// height allows that much.
    /// </summary>
    private void Fit()
    {
      if(win==null) return;
      var canvas=win.GetComponentInParent<Canvas>();
      var screen=canvas!=null ? canvas.transform as RectTransform:null;
      // A canvas that has not been laid out yet has a width under 1, which would give a zero or
      // negative fit, so the scale is left alone until it has a size.
      if(screen==null || screen.rect.width<1f) return;
      float fit=Mathf.Min(1f,(screen.rect.width-48f)/Width,(screen.rect.height-48f)/Height);
      // Below 0.45 the window would be too small to use, so a very small screen gets this floor
      // and the window spills past the edges instead.
      fit=Mathf.Max(0.45f,fit);
      // Fit runs every frame from Update, so the scale is only written when it moves by at least
      // 0.001.
      if(Mathf.Abs(fit-fitted)<0.001f) return;
      fitted=fit;
      win.transform.localScale=Vector3.one*fit;
    }

    void Update()
    {
      // Nothing is polled or repainted while the window is hidden.
      if(!shown) return;
      Fit();
      PollCapture();
      /// world-scoped pages show flags an admin command can change while the window is open, and a
      /// search shows rows of every page: those are re-read a few times a second
      if(open==null || (open.Where!=Scope.World && !Searching)) return;
      // Unscaled time keeps the 0.25 s throttle running while the game's time scale is 0. That
      // gives at most four refreshes a second, not one per frame.
      if(Time.unscaledTime<nextAdminPaint) return;
      nextAdminPaint=Time.unscaledTime+0.25f;
      RefreshOpen();
    }

    private void RefreshOpen()
    {
      // During a search, rows of several pages can be on screen at once, so every page whose
      // content object is active gets its refresh callbacks.
      if(Searching)
      {
        foreach(var page in pages) if(page.Content.gameObject.activeSelf)
          foreach(var refresh in page.Refresh) refresh();
        return;
      }
      // With no search and no open page there is nothing to refresh.
      if(open==null) return;
      foreach(var refresh in open.Refresh) refresh();
    }

    void OnDestroy()
    {
      // DiscordLink.Changed is a static event, so the handler is removed here. Otherwise the event
      // would keep a delegate into a destroyed window.
      if(accountPaint!=null) { DiscordLink.Changed-=accountPaint; accountPaint=null; }
      // Instance is cleared only while it still points at this window, so a newer window that has
      // taken it keeps it.
      if(Instance==this) Instance=null;
    }

    private void Build(Transform parent)
    {
      /// the window and its close X
      TextMeshProUGUI heading;
      // The window is anchored and pivoted at the centre of its parent and placed at zero offset,
      // so it stays centred whatever Fit scales it to.
      win=RefinedUI.Window(parent,"Window",Width,Height,out heading,L.Id("ui.settings.settings","Settings"));
      win.anchorMin=win.anchorMax=new Vector2(0.5f,0.5f);
      win.pivot=new Vector2(0.5f,0.5f);
      win.anchoredPosition=Vector2.zero;

      var close=UiKit.Image(win,"Close",RefinedUI.Art("close-round"),Color.white,Image.Type.Simple);
      close.raycastTarget=true;
      // The close button is a 34-by-34 square set in from the top-right corner.
      UiKit.Rect(close.gameObject,new Vector2(1f,1f),new Vector2(-28f,-26f),new Vector2(34f,34f));
      var closeButton=close.gameObject.AddComponent<Button>();
      closeButton.targetGraphic=close;
      // The close button hides the window through Show(false); it does not destroy it.
      closeButton.onClick.AddListener(()=>Show(false));

      /// two columns under the header: the tabs on the left with the scope switch over
      /// them, and the options on the right with their search over that.
      float topy=-Pad-TabH;
      // topy is the top of both columns, Pad+TabH below the window's top edge. The tab list starts
      // 30+10 below it, under the 30-high scope switch.
      var scopeRoot=UiKit.Rect(UiKit.Go("Scope",win),new Vector2(0f,1f),new Vector2(Pad,topy),new Vector2(TabsW,30f),new Vector2(0f,1f));
      var tabsRoot=UiKit.Rect(UiKit.Go("Tabs",win),new Vector2(0f,1f),new Vector2(Pad,topy-30f-10f),new Vector2(TabsW,432f),new Vector2(0f,1f));

      var seam=UiKit.Image(win,"Seam",UiKit.White,Seam,Image.Type.Simple);
      seam.preserveAspect=false; seam.raycastTarget=false;
      // A 1-wide divider, 9 units right of the tab column and BodyH tall, separates the two
      // columns.
      UiKit.Rect(seam.gameObject,new Vector2(0f,1f),new Vector2(Pad+TabsW+9f,topy),new Vector2(1f,BodyH),new Vector2(0f,1f));

      // The search box is 12 units wider than the page column, so it also spans the scrollbar next
      // to it.
      BuildSearch(new Vector2(Pad+TabsW+18f,topy),new Vector2(PageW+12f,30f));
      float pagesTop=topy-30f-10f;
      viewport=UiKit.Rect(UiKit.Go("Viewport",win),new Vector2(0f,1f),new Vector2(Pad+TabsW+18f,pagesTop),new Vector2(PageW,432f),new Vector2(0f,1f));
      // RectMask2D clips the pages to the 432-high column. The clear image below it takes
      // raycasts, so drags and the wheel over empty space in the column still reach the scroll
      // view.
      viewport.gameObject.AddComponent<RectMask2D>();
      var bg=viewport.gameObject.AddComponent<Image>();
      bg.color=Color.clear; bg.raycastTarget=true;

      // The ScrollRect sits on the window object, so events from the viewport bubble up to it.
      scroll=win.gameObject.AddComponent<ScrollRect>();
      scroll.viewport=viewport;
      scroll.horizontal=false; scroll.vertical=true;
      // Clamped movement stops scrolling at the ends with no elastic overshoot.
      scroll.movementType=ScrollRect.MovementType.Clamped;
      UiKit.Wheel(scroll,110f);

      /// and its own scrollbar, on the column's right edge
      var track=UiKit.Image(win,"ScrollTrack",UiKit.White,new Color(0.07f,0.1f,0.12f,0.9f),Image.Type.Simple);
      track.preserveAspect=false;
      // The track is 5 wide and stands 4 units past the page column's right edge, with the same
      // top and 432 height as the viewport.
      UiKit.Rect(track.gameObject,new Vector2(0f,1f),new Vector2(Pad+TabsW+18f+PageW+4f,pagesTop),new Vector2(5f,432f),new Vector2(0f,1f));
      var handle=UiKit.Image(track.transform,"Handle",UiKit.White,RefinedUI.Gold,Image.Type.Simple);
      handle.preserveAspect=false; handle.raycastTarget=true;
      UiKit.Stretch(handle.gameObject,0f,0f,0f,0f);
      var bar=track.gameObject.AddComponent<Scrollbar>();
      bar.handleRect=handle.rectTransform;
      bar.targetGraphic=handle;
      // Bottom-to-top matches a vertical scroll value of 1 at the top of the content.
      bar.direction=Scrollbar.Direction.BottomToTop;
      scroll.verticalScrollbar=bar;
      // AutoHide hides the scrollbar when the page fits in the viewport.
      scroll.verticalScrollbarVisibility=ScrollRect.ScrollbarVisibility.AutoHide;

      // The pages are built first and each one laid out, then the tabs and the scope switch. The
      // window starts on the player scope.
      BuildPages();
      foreach(var page in pages) Relayout(page);
      BuildTabs(tabsRoot);
      BuildScopeSwitch(scopeRoot);
      SetScope(Scope.Player);

      // The window is built hidden and only appears when shown.
      win.gameObject.SetActive(false);
    }

    private void BuildPages()
    {
      // These four builders run before the pages below, so their pages come first in pages.
      BuildWorldAdmin();
      BuildCreatures();
      BuildLoot();
      BuildCompat();

      Section("level-panel","Level panel");
      GroupHeading("panel-place","The panel");
      Toggle("show-the-panel","Show the panel","Level, experience and free points on screen",
        Plugin.HudEnabled,HudWidget.Rebuild,null);
      // The order of this array is the order of the choices, and the index the Choice gets and
      // sets maps straight back into it. A stored corner not in the array gives an IndexOf of -1.
      var corners=new[]{HudCorner.LeftOfMinimap,HudCorner.BottomLeft,HudCorner.BottomRight,HudCorner.TopLeft,HudCorner.TopRight};
      string[] names=Array.ConvertAll(corners,CornerName);
      Choice("screen-corner","Screen corner","Where the panel sits",names,
        ()=>Array.IndexOf(corners,Plugin.HudCorner.Value),
        i=>{Plugin.HudCorner.Value=corners[i]; HudWidget.Rebuild();},null,null);
      // The choice is driven through get and set lambdas, so its restore-to-default is added by
      // hand to the page's Reset list, and it rebuilds the HUD the same way the setter does.
      building.Reset.Add(()=>{Plugin.HudCorner.Value=(HudCorner)Plugin.HudCorner.DefaultValue; HudWidget.Rebuild();});
      Slider("panel-size","Panel size","Scale of the corner panel",0.6f,1.6f,Plugin.HudScale,
        HudWidget.Rebuild,"0.00",null,null);
      ResetRow(); Section("ui","UI");
      GroupHeading("on-screen","On the screen");
      Toggle("effects-strip","Effects strip","The mod's effects above the eitr bar",
        Plugin.StatusStrip,null,null);
      Toggle("show-permanent-statuses","Show permanent statuses","Show effects without a duration in the effects strip. Hidden bonuses still work.",
        Plugin.ShowPersistentStatuses,null,null);
      Toggle("condition-statuses","Condition statuses","One icon per active condition, such as at night or on evade recently. Hover it to see the summed bonuses.",
        Plugin.ShowGateStatus,null,null);
      Toggle("damage-numbers-by-type","Damage numbers by type","Each damage type in its own colour",
        Plugin.SplitDamageNumbers,null,null);
      Toggle("always-show-stamina","Always show stamina","The bar does not hide when full",
        Plugin.HudAlwaysStamina,null,null);
      Toggle("always-show-eitr","Always show eitr","The bar does not hide when full",
        Plugin.HudAlwaysEitr,null,null);
      Toggle("reserved-eitr","Show reserved eitr","While eitr is reserved, the bar stays on screen with the reserved part",
        Plugin.HudReservedEitr,null,null);
      GroupHeading("enemies","Enemies");
      Toggle("custom-enemy-hp-bar","Custom enemy HP bar","Frame and active ailment effects",
        Plugin.EnemyAilmentHud,null,null);
      Toggle("enemy-status-icons","Enemy status icons","Circles below enemy health",
        Plugin.EnemyStatusHud,null,null);
      Toggle("enemy-health-numbers","Enemy health numbers","Current / max on the enemy health bar",
        Plugin.EnemyHealthNumbers,null,null);
      Slider("enemy-bar-size","Enemy health bar size","Default: 1x; boss bars stay as they are",0.5f,2.5f,Plugin.EnemyBarScale,
        null,"0.00",null,null);
      Slider("enemy-number-size","Enemy health number size","Default: 1x",0.5f,2.5f,Plugin.EnemyNumberScale,
        null,"0.00",null,null);
      Slider("status-icon-size","Status icon size","Default: 2x",0.5f,3f,Plugin.EnemyStatusScale,
        null,"0.00",null,null);
      Slider("unusual-enemy-glow","Unusual enemy glow","Local brightness of magic, rare and unique creatures",
        0.1f,3f,CreatureRarity.OverlayStrength,null,"0.00",null,null);
      ModifierDisplayRow();
      GroupHeading("windows","Windows and items");
      // These optional entries may be null, and in that case no row is made for them at all.
      if(Plugin.CustomItemTooltip!=null) Toggle("custom-item-tooltip","Custom item tooltip","In blocks instead of a list of lines; off — the vanilla one",
        Plugin.CustomItemTooltip,ItemTooltip.Forget,null);
      if(Plugin.TooltipDelay!=null) Slider("tooltip-delay","Tooltip delay","Seconds before a tooltip opens on hover; the game's own: 0.5",
        0f,0.5f,Plugin.TooltipDelay,null,"0.00",null,null);
      /// off, an item keeps the vanilla slot border whatever rarity it is; on, the border follows
      /// its rarity
      if(RarityKit.Enabled!=null) Toggle("rarity-frames","Rarity frames","The rarity of an item as a frame on its slot; off — the vanilla slot",
        RarityKit.Enabled,RarityKit.Forget,null);
      // When another crafting UI is detected, the same setting gets a different key and a warning
      // text about the overlap.
      if(CraftCategories.Setting!=null) { if(CraftCategories.ForeignCraftUi) Toggle("craft-by-category-others","Craft window","Categories in the crafting list and a grid of their items. Another crafting mod is installed: turn its crafting window off, or the two overlap",
        CraftCategories.Setting,CraftCategories.Refresh,null); else Toggle("craft-by-category","Craft window","Categories in the crafting list and a grid of their items; off — the vanilla list",
        CraftCategories.Setting,CraftCategories.Refresh,null); }
      if(Gear.Module.Enabled!=null) Toggle("equipment-system","Equipment system",
          "Equipment and tool slots, portrait, transmog, purse and the tool bar; off — the vanilla inventory, slots go back to the backpack",
        Gear.Module.Enabled,null,null);
      ResetRow();
      Section("tree-window","Tree window");
      GroupHeading("tree-view","What the tree shows");
      Toggle("damage-panel-by-the","Damage panel by the tooltip","What the node gives the weapons in the hotbar",
        Plugin.ShowDamagePanel,null,null);
      // Enum.GetValues returns the values in ascending order of their numbers. The hand-written
      // names below must match that order and count, because index i picks from both arrays.
      var schemes=(BuildColors[])Enum.GetValues(typeof(BuildColors));
      string[] schemeNames=new[]{L.Id("ui.settings.build-colors.moon","Moonlight"),L.Id("ui.settings.build-colors.crimson","Crimson"),L.Id("ui.settings.build-colors.violet","Violet"),L.Id("ui.settings.build-colors.contrast","High contrast")};
      Choice("shown-build-colours","Shown build colours","The build from the Builds Manager drawn over your tree",schemeNames,
        ()=>Array.IndexOf(schemes,Plugin.BuildColors.Value),
        i=>{Plugin.BuildColors.Value=schemes[i]; TreeWindow.Instance?.RepaintBuildColors();},null,null);
      // The vision names follow the same rule: the same length and order as the enum values.
      var visions=(ColourVision[])Enum.GetValues(typeof(ColourVision));
      string[] visionNames=new[]{L.Id("ui.settings.vision.standard","Standard"),L.Id("ui.settings.vision.deuteranopia","Deuteranopia (red-green)"),L.Id("ui.settings.vision.protanopia","Protanopia (red-green)"),L.Id("ui.settings.vision.tritanopia","Tritanopia (blue-yellow)"),L.Id("ui.settings.vision.contrast","High contrast")};
      Choice("colour-vision","Colour vision","Colours of allocated and available passives and of a shown build, for colour blindness",visionNames,
        ()=>Array.IndexOf(visions,Plugin.ColourVisionMode.Value),
        i=>{Plugin.ColourVisionMode.Value=visions[i]; TreeWindow.Instance?.RepaintBuildColors();},null,null);
      // One reset action restores both colour choices to their defaults and repaints the tree
      // window once, if it exists.
      building.Reset.Add(()=>{Plugin.BuildColors.Value=(BuildColors)Plugin.BuildColors.DefaultValue; Plugin.ColourVisionMode.Value=(ColourVision)Plugin.ColourVisionMode.DefaultValue; TreeWindow.Instance?.RepaintBuildColors();});
      GroupHeading("tree-feel","How it answers");
      Toggle("tree-sounds","Tree sounds","Node clicks and the horn on level up",
        Plugin.TreeSounds,null,null);
      Slider("wheel-speed","Wheel speed","Tree zoom step",
        0.4f,2f,Plugin.ZoomSpeed,
        null,"0.00",null,null);
      ResetRow();
      BuildHotkeys();
      Section("notifications","Notifications");
      GroupHeading("progress-notices","Progress");
      Toggle("level-up","Level up","\"Level N! Points available…\"",
        Plugin.NotifyLevel,null,null);
      Toggle("points-earned","Points earned","Points for bosses, dungeons and rune monoliths",
        Plugin.NotifyPoints,null,null);
      Toggle("experience-for-kills","Experience for kills","\"+N experience\" in the corner",
        Plugin.ShowXpMessages,null,null);
      Toggle("deeds-and-classes","Deeds and classes",
        "Ascendancy class deeds and unlocked classes",
        Plugin.NotifyDeeds,null,null);
      GroupHeading("doing-notices","Fighting and making");
      Toggle("combat","Combat","Dodge, glancing blow, saved resources",
        Plugin.NotifyCombat,null,null);
      Toggle("crafting-and-building","Crafting and building","Oils, beds, anchor, building costs",
        Plugin.NotifyCraft,null,null);
      Note(L.Id("ui.settings.a-notice-turned-off-only","A notice turned off only goes quiet: points, levels and deeds are still granted."));
      ResetRow();
      Section("debug","Debug");
      DownLevelRows();
      Act("reset-character-progress","Reset character progress",
        "Levels, XP, tree, professions and personal PoV marks",
        "Full reset",AskResetCharacter);
      Section("account","Account");
      Note(L.Id("ui.settings.this-build-makes-no-network","This build makes no network requests of its own: no sign-in, no build codes, no statistics. Everything else works the same."));
      Act("our-discord","Our Discord","Bug reports, update news and build talk",
        "Open",()=>DiscordLink.Open("settings"));
    }

    /// a message above the whole window, with Got it; a message about Discord gets a Discord button too
    public void Alert(string why)
    {
      // Any open alert is closed first, so only one alert exists at a time.
      CloseAlert();
      /// dimmed, so the message is what is left to read
      var shade=UiKit.Image(win,"AlertShade",UiKit.White,new Color(0f,0f,0f,0.55f),Image.Type.Simple);
      shade.preserveAspect=false;
      // The shade takes raycasts, so clicks on the window underneath are blocked while the alert
      // is up.
      shade.raycastTarget=true;
      UiKit.Stretch(shade.gameObject,0f,0f,0f,0f);
      // alertBox holds the shade, not the box. Destroying it removes the whole alert, box and
      // buttons included.
      alertBox=shade.rectTransform;
      var box=RefinedUI.Window(shade.transform,"Alert",460f,210f,out _,L.Id("ui.settings.that-did-not-work","That did not work"));
      box.anchorMin=box.anchorMax=new Vector2(0.5f,0.5f);
      box.pivot=new Vector2(0.5f,0.5f);
      box.anchoredPosition=Vector2.zero;
      var line=UiKit.Text(box,"Why",why,FootH,RefinedUI.Ink,TextAlignmentOptions.Top,false);
      UiKit.Rect(line.gameObject,new Vector2(0.5f,1f),new Vector2(0f,-70f),new Vector2(396f,80f),new Vector2(0.5f,1f));
      /// only the Discord alert invites. An error message keeps the single Got it, centred
      if(why==null || why.IndexOf("Discord",StringComparison.OrdinalIgnoreCase)<0)
      { UiKit.Button(box,L.Id("ui.settings.got-it","Got it"),new Vector2(0.5f,0f),new Vector2(0f,22f),new Vector2(180f,38f),CloseAlert); return; }
      // In the Discord case, Got it moves 96 left of centre and the Discord button sits 96 right
      // of it.
      UiKit.Button(box,L.Id("ui.settings.got-it","Got it"),new Vector2(0.5f,0f),new Vector2(-96f,22f),new Vector2(180f,38f),CloseAlert);
      // The glow is made before the Discord button at the same place, so as an earlier sibling it
      // draws under the button.
      UiKit.ButtonGlow(box,new Vector2(0.5f,0f),new Vector2(96f,22f),new Vector2(180f,38f),new Color(0.78f,0.52f,1f,0.4f),HeadH);
      UiKit.Button(box,L.Id("ui.discord-invite.discord","Discord"),new Vector2(0.5f,0f),
        new Vector2(96f,22f),new Vector2(180f,38f),
        ()=>{DiscordLink.Open("alert"); CloseAlert();},FootH,true,
        new Color(0.74f,0.69f,1f));
    }
    private void CloseAlert()
    {
      // Calling this with no alert open does nothing, which is why Alert can call it first.
      if(alertBox==null) return;
      Destroy(alertBox.gameObject);
      alertBox=null;
    }

    /// <summary>Starts a page; the controls that follow are placed in it</summary>
    private void Section(string key,string name) { Section(key,name,Scope.Player); }
    private void Section(string key,string name,Scope where)
    {
      // Y starts at -6, the same start Relayout uses, so placement while building and the later
      // relayout agree.
      var page=new Page{Key=key,Name=name,Y=-6f,Where=where};
      var go=UiKit.Go("Page_"+name,viewport);
      var rt=go.GetComponent<RectTransform>();
      // The page stretches across the viewport's width with zero height. Relayout gives it a
      // height once its rows are known.
      rt.anchorMin=new Vector2(0f,1f); rt.anchorMax=new Vector2(1f,1f);
      rt.pivot=new Vector2(0f,1f);
      rt.anchoredPosition=Vector2.zero; rt.sizeDelta=Vector2.zero;
      page.Content=rt;
      /// rows placed before the first group heading gather in an unnamed group
      page.Current=new Group{Key=key+".top"};
      page.Groups.Add(page.Current);
      // building points at the newest page. Keep, GroupHeading and the row helpers all write into
      // it until the next Section.
      pages.Add(page);
      building=page;
    }

    /// <summary>Records a row with the gap above it and the height it takes</summary>
    private void Keep(RectTransform rt,float lead,float advance)
    {
      // The row goes into the page's current group, so it folds with the latest heading, or with
      // the unnamed top group if there is none.
      building.Current.Items.Add(new Item{Rt=rt,Lead=lead,Advance=advance});
    }

    /// <summary>Stack a page's groups under one another, skipping the rows of closed ones.</summary>
    private void Relayout(Page page)
    {
      /// a search stacks matching rows only (ApplySearch)
      if(Searching) { ApplySearch(); return; }
      // Example: a heading moves y from -6 to -14 and is placed there, and y drops to -52. A
      // following row with Lead 4 and Advance 40 is placed at -56, leaving y at -96, and the
      // content height becomes max(432, 106) = 432.
      float y=-6f;
      foreach(var group in page.Groups)
      {
        if(group.Head!=null)
        {
          y-=8f;
          group.Head.anchoredPosition=new Vector2(0f,y);
          y-=38f;
        }
        // The unnamed top group has no heading and cannot be closed, so its rows always show.
        bool show=group.Head==null || group.Open;
        foreach(var item in group.Items)
        { if(item.Rt==null) continue;
          // Rows of a closed group are deactivated but kept in the list, so reopening the group
          // only has to show them again.
          item.Rt.gameObject.SetActive(show);
          if(!show) continue;
          y-=item.Lead;
          item.Rt.anchoredPosition=new Vector2(0f,y);
          y-=item.Advance; }
      }
      /// never shorter than the viewport
      page.Content.sizeDelta=new Vector2(0f,Mathf.Max(432f,-y+10f));
    }

    /// <summary>A collapsible group heading; a click folds or unfolds the rows under it</summary>
    private void GroupHeading(string key,string name)
    {
      var page=building;
      var group=new Group{Key=page.Key+"/"+key,Name=name};
      // A group starts open unless folded holds true for its page-qualified key.
      group.Open=!(folded.TryGetValue(group.Key,out bool f) && f);

      var go=UiKit.Go("Group_"+key,page.Content);
      // This first position uses the page's building cursor. Relayout replaces it as soon as the
      // page is stacked.
      var rt=UiKit.Rect(go,new Vector2(0f,1f),new Vector2(0f,page.Y-8f),new Vector2(PageW,38f),new Vector2(0f,1f));

      /// the hover plate, which is also what takes the click
      var plate=UiKit.Image(rt,"Hover",RefinedUI.Row("hover"),new Color(1f,1f,1f,0f),Image.Type.Sliced);
      plate.preserveAspect=false; plate.raycastTarget=true;
      UiKit.Stretch(plate.gameObject,0f,0f,0f,0f);

      /// the name, with a chevron of two gold bars to its left
      var label=UiKit.Text(rt,"Title",L.Id("settings.group."+key,name),15f,RefinedUI.Gold,TextAlignmentOptions.MidlineLeft,false);
      UiKit.Rect(label.gameObject,new Vector2(0f,0.5f),new Vector2(38f,0f),new Vector2(536f,26f),new Vector2(0f,0.5f));
      label.fontStyle=FontStyles.Bold;
      var mark=UiKit.Rect(UiKit.Go("Mark",rt),new Vector2(0f,0.5f),new Vector2(22f,0f),new Vector2(14f,14f),new Vector2(0.5f,0.5f));
      {
        for(int i=0;i<2;i++)
        {
          var bar=UiKit.Image(mark,"Stroke"+i,UiKit.White,RefinedUI.Gold,Image.Type.Simple);
          bar.preserveAspect=false; bar.raycastTarget=false;
          UiKit.Rect(bar.gameObject,new Vector2(0.5f,0.5f),new Vector2(i==0?-3f:3f,1f),new Vector2(9f,1.6f),new Vector2(0.5f,0.5f));
          // The two short bars, 3 units either side of centre and turned -45 and +45 degrees, form
          // the chevron.
          bar.rectTransform.localRotation=Quaternion.Euler(0,0,i==0?-45f:45f);
        }
      }

      var line=UiKit.Image(rt,"Line",UiKit.White,Hair,Image.Type.Simple);
      line.preserveAspect=false; line.raycastTarget=false;
      UiKit.Rect(line.gameObject,new Vector2(0f,0f),new Vector2(FootH,0f),new Vector2(PageW-2*FootH,1f),new Vector2(0f,0f));

      group.Head=rt; group.Mark=mark; group.Plate=plate; group.Label=label;
      var button=plate.gameObject.AddComponent<Button>();
      button.transition=Selectable.Transition.None;
      // A click flips the group, stores the new fold state, repaints the heading and restacks only
      // this page.
      button.onClick.AddListener(()=>{ group.Open=!group.Open; folded[group.Key]=!group.Open; PaintGroup(group); Relayout(page); });
      // Hover only changes how the heading looks; it does not change the layout.
      plate.gameObject.AddComponent<Hover>().On=on=>{ group.Hover=on; PaintGroup(group); };

      page.Groups.Add(group);
      page.Current=group;
      // The building cursor moves down by TabH for the heading, so rows added next are first
      // placed below it.
      page.Y-=TabH;
      PaintGroup(group);
      Grow();
    }

    /// <summary>Turns the chevron by the open state and lights the heading on hover</summary>
    private static void PaintGroup(Group group)
    {
      // An open group shows the chevron unrotated and a closed one turns it 90 degrees. On hover
      // the plate rises to 35% white and the title turns from gold to ink.
      if(group.Mark!=null) group.Mark.localRotation=Quaternion.Euler(0,0,group.Open?0f:90f);
      if(group.Plate!=null) group.Plate.color=new Color(1f,1f,1f,group.Hover?0.35f:0f);
      if(group.Label!=null) group.Label.color=group.Hover?RefinedUI.Ink:RefinedUI.Gold;
    }
  }
}
