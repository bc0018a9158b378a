/*
 * Draws enemy health bars with AilmentHudView objects keyed by each vanilla HUD's gui object. For
 * each target, Draw loads the platform bundle once and finds or builds an Entry. It then aligns
 * the view to the vanilla bar, fills an AilmentHudState through Read and applies it. Sweep, the
 * RemoveCharacterHud prefix and the ZNetScene teardown keep the live map, the pool and the assets
 * in step with Valheim's HUD list. Only the ZDO owner reads impale and bleed directly; other
 * clients use what the owner publishes through Mirror.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using PathOfSelnotix.AilmentHud;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

// Optional replacement for the enemy health bar. Views are placed beside the vanilla
// bar, read health, ward, stagger and ailment state each frame, and are drawn with
// assets loaded from an embedded bundle. On any failure the vanilla HUD stays.
public static class AilmentHudBridge
{
    private static AssetBundle bundle;
    private static AilmentHudAssets assets;
    private static bool tried;
    private static Transform shelf;

    public static bool HealthEnabled { get { return Plugin.EnemyAilmentHud != null && Plugin.EnemyAilmentHud.Value; } }
    public static bool StatusEnabled { get { return Plugin.EnemyStatusHud != null && Plugin.EnemyStatusHud.Value; } }
    public static float StatusScale { get { return Plugin.EnemyStatusScale == null ? 2f : Plugin.EnemyStatusScale.Value; } }
    /// <summary>
    /// Evaluating On can trigger the one-time bundle load, so the first Draw with either option on
    /// carries that cost.
    /// </summary>
    public static bool On { get { return (HealthEnabled || StatusEnabled) && Ready(); } }
    /// <summary>
    /// Loads at most once per Forget cycle. After a failure, tried stays true and later calls
    /// return false until Forget resets it. Any failure releases partly loaded assets.
    /// </summary>
    static bool Ready()
    {
        if (assets != null) return true;
        if (tried) return false;
        tried = true;
        try
        {
            string platform = Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer
                ? "PassiveTree.ailmenthud.osx" : "PassiveTree.ailmenthud.win";
            using (Stream stream = typeof(AilmentHudBridge).Assembly.GetManifestResourceStream(platform))
            {
                if (stream == null) throw new InvalidOperationException("bundle missing: " + platform);
                bundle = AilmentHudAssets.LoadBundle(stream);
            }
            if (bundle == null) throw new InvalidOperationException("bundle not read");
            assets = AilmentHudAssets.Load(bundle);
            if (!assets.Shader.isSupported) throw new InvalidOperationException("ailment shader not supported");
            Plugin.Log?.LogInfo("[Ailments] graphics loaded from memory: regular targets and bosses");
            return true;
        }
        catch (Exception error)
        {
            Plugin.Log?.LogWarning("[Ailments] vanilla HUD stays: " + error.Message);
            ReleaseAssets();
            return false;
        }
    }

    /// <summary>
    /// Per-HUD state. Ward and WardSeen are passed by ref to RuneWard.Of, which can update them
    /// between frames. Native is disposed whenever the view is dropped or shelved.
    /// </summary>
    sealed class Entry
    {
        public AilmentHudView View;
        public Character Who;
        public RuneWard Ward;
        public int WardSeen = -1;
        public readonly AilmentHudState State = new AilmentHudState();
        public readonly AilmentHudNativeLease Native = new AilmentHudNativeLease();
    }
    static readonly Dictionary<GameObject, Entry> live = new Dictionary<GameObject, Entry>();
    /// <summary>
    /// A HUD object that threw once stays on vanilla drawing until it is destroyed (Sweep prunes
    /// null keys) or Forget clears the set.
    /// </summary>
    static readonly HashSet<GameObject> failed = new HashSet<GameObject>();
    static readonly List<GameObject> stale = new List<GameObject>();
    // Views of removed targets are kept here for reuse by the next enemy.
    static readonly Stack<AilmentHudView> pool = new Stack<AilmentHudView>();
    const int PoolCap = 24;
    public static bool Draw(EnemyHud.HudData hud, Character c)
    {
        if (hud == null || c == null || !On) return false;
        GameObject key = hud.m_gui;
        // Friendly bars use m_healthFastFriendly when m_healthFast is absent; the bar's parent row
        // becomes the view's parent.
        GuiBar source = hud.m_healthFast != null ? hud.m_healthFast : hud.m_healthFastFriendly;
        if (key == null || source == null || failed.Contains(key)) return false;
        Entry entry = null;
        try
        {
            RectTransform bar = source.transform as RectTransform;
            RectTransform row = bar != null ? bar.parent as RectTransform : null;
            if (row == null) return false;
            // A bar 300 or more units wide counts as a boss bar even when IsBoss is false. A
            // dimension of 1 or less falls back to 600x15 for bosses and 100x5 otherwise.
            bool boss = c.IsBoss() || bar.rect.width >= 300f;
            float width = bar.rect.width > 1f ? bar.rect.width : boss ? 600 : 100;
            float height = bar.rect.height > 1f ? bar.rect.height : boss ? 15 : 5;
            // The entry is rebuilt when it is absent, its view was destroyed, or the row was
            // replaced; the old entry is dropped first so its lease and view are disposed.
            if (!live.TryGetValue(key, out entry) || entry.View == null || entry.View.Root == null || entry.View.Root.parent != row)
            {
                if (entry != null) Drop(entry);
                live.Remove(key);
                entry = new Entry { Who = c };
                entry.View = Take(row);
                entry.View.SetLayout(width, height, boss);
                entry.View.Root.position = bar.TransformPoint((Vector3)bar.rect.center);
                // This runs only while the entry is created, so the health option's value at that
                // moment decides whether vanilla bars are hidden for this entry.
                if (HealthEnabled)
                {
                    foreach (GuiBar guiBar in new[] { hud.m_healthFast, hud.m_healthSlow, hud.m_healthFastFriendly })
                        if (guiBar != null) entry.Native.Hide(guiBar.transform, entry.View.Root);
                    entry.Native.HideBackdrop(row.GetComponent<Graphic>());
                }
                live.Add(key, entry);
            }
            // These are pushed every frame, so config changes reach existing views.
            entry.View.SetStatusScale(StatusScale);
            entry.View.SetPresentation(HealthEnabled, StatusEnabled);
            entry.View.SetLayout(width, height, boss);
            entry.View.SetModifierClearance(RarityHud.Clearance(key));
            // Follow the vanilla bar every frame.
            entry.View.Root.position = bar.TransformPoint((Vector3)bar.rect.center);
            entry.View.Root.gameObject.SetActive(true);
            if (hud.m_isMount && hud.m_stamina != null)
            {
                Bounds mount = RectTransformUtility.CalculateRelativeRectTransformBounds(entry.View.Root, hud.m_stamina.transform);
                // Mounts push the view by the amount the stamina bar reaches below it, and never
                // by a negative amount. With height 5 and stamina min.y of -10: -2.5 - 5 + 10 + 4
                // gives 6.5.
                entry.View.SetLowerOffset(Mathf.Max(0f, -height * 0.5f - (boss ? 9 : 5) - mount.min.y + 4f));
            }
            else entry.View.SetLowerOffset(0f);
            Read(c, entry);
            entry.State.Friendly = hud.m_healthFastFriendly != null && hud.m_healthFastFriendly.gameObject.activeSelf;
            // With the ally option on, another player counts as friendly when they are not the
            // local player's enemy, or when there is no local player.
            if (!entry.State.Friendly && c.IsPlayer() && c != Player.m_localPlayer && Plugin.AllyPlayerGreen != null && Plugin.AllyPlayerGreen.Value)
                entry.State.Friendly = Player.m_localPlayer == null || !BaseAI.IsEnemy(Player.m_localPlayer, c);
            entry.View.Apply(entry.State, false);
            return true;
        }
        catch (Exception error)
        {
            // Entry may still be null here, which Drop tolerates. Adding the key to failed makes
            // later Draw calls for this target return false at once.
            Drop(entry); live.Remove(key); failed.Add(key);
            Plugin.Log?.LogWarning("[Ailments] vanilla HUD restored for this target: " + error.Message);
            return false;
        }
    }

    // Drops views whose objects are gone, shelves views whose target no longer owns
    // that bar, and releases everything once both HUD options are off.
    public static void Sweep(EnemyHud hud)
    {
        if (!HealthEnabled && !StatusEnabled)
        {
            if (live.Count > 0 || assets != null) Forget();
            return;
        }
        stale.Clear();
        foreach (KeyValuePair<GameObject, Entry> pair in live)
            if (pair.Key == null || pair.Value.View == null || pair.Value.View.Root == null) stale.Add(pair.Key);
        foreach (GameObject gui in stale) { Drop(live[gui]); live.Remove(gui); }
        if (hud != null)
        {
            stale.Clear();
            foreach (KeyValuePair<GameObject, Entry> pair in live)
            {
                EnemyHud.HudData data;
                // An entry is stale when its character is gone, no longer has a HUD, or that HUD
                // now uses a different gui object; Shelve parks its view for reuse.
                if (pair.Value.Who == null || !hud.m_huds.TryGetValue(pair.Value.Who, out data) || data == null || data.m_gui != pair.Key)
                    stale.Add(pair.Key);
            }
            foreach (GameObject gui in stale) Shelve(gui);
        }
        failed.RemoveWhere(gui => gui == null);
    }

    /// <summary>
    /// Maps NaN and infinities to 0 and clamps the rest to 0..1, so 1.3 becomes 1.
    /// </summary>
    static float Unit(float x) { return float.IsNaN(x) || float.IsInfinity(x) ? 0f : Mathf.Clamp01(x); }
    static void Mark(AilmentHudState s, AilmentId id, Character c, AilmentGauges.Kind kind)
    {
        GaugeMark marks = GaugeMarks.Of(c, kind);
        s.Status[(int)id].Reserve = marks.Reserve;
        s.Status[(int)id].Glow = marks.Glow;
    }

    static void Read(Character c, Entry entry)
    {
        AilmentHudState s = entry.State;
        // The state object is reused for each entry, so it is cleared before every read; samples
        // not set below keep their cleared values.
        s.Clear();
        s.Health = Unit(c.GetHealthPercentage());
        RuneWard ward = RuneWard.Of(c, ref entry.Ward, ref entry.WardSeen);
        // WardSpan is the ward's share of health plus ward: max health 300 and ward max 100 give
        // 100/400 = 0.25. Max(1, …) keeps the divisor at least 1.
        if (ward != null && ward.Max > 0.01f)
        {
            s.Ward = Mathf.Clamp01(ward.Current / ward.Max);
            s.WardSpan = Mathf.Clamp01(ward.Max / Mathf.Max(1f, c.GetMaxHealth() + ward.Max));
        }
        else if (c.m_nview != null && c.m_nview.IsValid() && Constructs.Shown(c.m_nview.GetZDO(), out float constructCurrent, out float constructMax))
        {
            s.Ward = Mathf.Clamp01(constructCurrent / constructMax);
            s.WardSpan = Mathf.Clamp01(constructMax / Mathf.Max(1f, c.GetMaxHealth() + constructMax));
        }
        else { s.Ward = 0f; s.WardSpan = 0f; }
        bool own = c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner();
        s.Stagger = own ? Unit(c.GetStaggerPercentage()) : 0f;
        s.Staggering = c.IsStaggering();
        Fill(s, AilmentId.Fire, AilmentGauges.Shown(c, AilmentGauges.Kind.Ignite));
        Fill(s, AilmentId.Poison, AilmentGauges.Shown(c, AilmentGauges.Kind.Poison));
        Fill(s, AilmentId.Frost, AilmentGauges.Shown(c, AilmentGauges.Kind.Chill));
        Fill(s, AilmentId.Shock, AilmentGauges.Shown(c, AilmentGauges.Kind.Shock));
        Fill(s, AilmentId.Bleed, AilmentGauges.Shown(c, AilmentGauges.Kind.Bleed));
        // Reserve and glow marks only when a provider is registered.
        if (GaugeMarks.Providers.Count > 0)
        {
            Mark(s, AilmentId.Fire, c, AilmentGauges.Kind.Ignite);
            Mark(s, AilmentId.Poison, c, AilmentGauges.Kind.Poison);
            Mark(s, AilmentId.Frost, c, AilmentGauges.Kind.Chill);
            Mark(s, AilmentId.Shock, c, AilmentGauges.Kind.Shock);
            Mark(s, AilmentId.Bleed, c, AilmentGauges.Kind.Bleed);
        }
        // Bits tested here: 2 for fire, 1 for poison, 8 for frost; on non-owners, 4 also counts as
        // bleeding.
        int mirroredStatus = AilmentMirror.Of(c, out int mirroredMask);
        Active(s, AilmentId.Fire, (mirroredStatus & 2) != 0);
        Active(s, AilmentId.Poison, (mirroredStatus & 1) != 0);
        Active(s, AilmentId.Frost, (mirroredStatus & 8) != 0);
        int impaleCount;
        int impaleLimit;
        // The owner computes impale and bleeding itself and publishes them below; other clients
        // read the published values.
        if (own)
        {
            impaleCount = Impale.On(c);
            impaleLimit = Mathf.Max(1, Impale.LimitOf(Progress.Current?.Stats));
        }
        else AilmentHudBridge.Mirror.Read(c, out impaleCount, out impaleLimit);
        bool bleeding = own ? Combat.Bleeding(c) : AilmentHudBridge.Mirror.Bleeding(c) || (mirroredStatus & 4) != 0;
        if (own) AilmentHudBridge.Mirror.Publish(c, impaleCount, impaleLimit, bleeding);
        // Impale buildup is stacks over limit: 3 of 5 gives 0.6, and the ailment becomes active at
        // 5 of 5. The limit is at least 1, so the division is defined.
        if (impaleCount > 0)
            s.Status[(int)AilmentId.Impale] = new AilmentSample { Buildup = Unit(impaleCount / (float)impaleLimit), Active = impaleCount >= impaleLimit, Stacks = impaleCount, StackLimit = impaleLimit };
        // Bleed and shock are active at full buildup (0.999 allows for float error) or from their
        // own live sources.
        Active(s, AilmentId.Bleed, bleeding || s.Status[(int)AilmentId.Bleed].Buildup >= 0.999f);
        Active(s, AilmentId.Shock, s.Status[(int)AilmentId.Shock].Buildup >= 0.999f
            || ShockAilment.Current(c) > 0f);
        // Corrosion replaces its whole sample and uses one value for both buildup and armor loss.
        float corrosionLive = Unit(Corrosion.On(c));
        if (corrosionLive > 0f)
            s.Status[(int)AilmentId.Corrosion] = new AilmentSample
            {
                Buildup = corrosionLive,
                ArmorLoss = corrosionLive,
                Active = true
            };
        // Takes the single active side. When both or neither side is active, it takes the larger
        // buildup, with ties going to fire, and None when both are 0 or less. Example: fire 0.4
        // and frost 0.6, neither active, gives Frost.
        bool fire = s.Status[(int)AilmentId.Fire].Active;
        bool frost = s.Status[(int)AilmentId.Frost].Active;
        s.Thermal = fire != frost ? (fire ? ThermalMode.Fire : ThermalMode.Frost)
            : (s.Status[(int)AilmentId.Fire].Buildup <= 0f && s.Status[(int)AilmentId.Frost].Buildup <= 0f ? ThermalMode.None
            : s.Status[(int)AilmentId.Fire].Buildup >= s.Status[(int)AilmentId.Frost].Buildup ? ThermalMode.Fire : ThermalMode.Frost);
    }
    /// <summary>
    /// Fill replaces the whole sample, so Mark and Active must run after it.
    /// </summary>
    static void Fill(AilmentHudState s, AilmentId id, float v) { s.Status[(int)id] = new AilmentSample { Buildup = Unit(v) }; }
    /// <summary>
    /// Reads the sample, sets only Active and writes it back, so buildup and marks are kept.
    /// </summary>
    static void Active(AilmentHudState s, AilmentId id, bool on) { AilmentSample x = s.Status[(int)id]; x.Active = on; s.Status[(int)id] = x; }
    // A removed target's view goes to this mod's inactive shelf for reuse by the next
    // enemy, without touching Valheim's source objects.
    [HarmonyPatch(typeof(EnemyHud), "RemoveCharacterHud")]
    static class RemoveCharacterHud
    {
        /// <summary>
        /// Runs before Valheim removes its entry, while m_huds still maps the character to its gui;
        /// errors are logged, so the removal still goes ahead.
        /// </summary>
        static void Prefix(EnemyHud __instance, Character character)
        {
            try
            {
                EnemyHud.HudData hud;
                if (AilmentHudBridge.live.Count > 0 && character != null && __instance.m_huds.TryGetValue(character, out hud) && hud != null)
                    AilmentHudBridge.Shelve(hud.m_gui);
            }
            catch (Exception error) { Plugin.Log?.LogWarning("[Ailments] " + error.Message); }
        }
    }

    /// <summary>
    /// The lease is disposed first. The view is pooled only if its root exists, the pool holds
    /// fewer than PoolCap views and a shelf exists; otherwise the view is disposed.
    /// </summary>
    public static void Shelve(GameObject gui)
    {
        Entry entry;
        if (gui == null || !live.TryGetValue(gui, out entry)) return;
        live.Remove(gui);
        entry.Native.Dispose();
        AilmentHudView view = entry.View;
        entry.View = null;
        if (view == null || view.Root == null || pool.Count >= PoolCap || Shelf() == null) { view?.Dispose(); return; }
        view.Root.gameObject.SetActive(false);
        view.Root.SetParent(shelf, false);
        pool.Push(view);
    }
    static Transform Shelf()
    {
        if (shelf != null) return shelf;
        GameObject go = new GameObject("PoV_AilmentHudPool");
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        return shelf = go.transform;
    }
    /// <summary>
    /// Pooled views whose root was destroyed are disposed and skipped; a reused view is reparented
    /// and Reset before it is returned.
    /// </summary>
    static AilmentHudView Take(RectTransform parent)
    {
        while (pool.Count > 0)
        {
            AilmentHudView view = pool.Pop();
            if (view.Root == null) { view.Dispose(); continue; }
            view.Root.SetParent(parent, false);
            view.Reset();
            return view;
        }
        return AilmentHudView.Create(parent, assets, null);
    }
    // Drops every view and the loaded assets; the next draw loads them again if
    // either HUD option is on.
    public static void Forget()
    {
        foreach (KeyValuePair<GameObject, Entry> pair in live) Drop(pair.Value);
        while (pool.Count > 0) pool.Pop().Dispose();
        live.Clear(); failed.Clear(); stale.Clear();
        AilmentHudBridge.Mirror.Forget();
        ReleaseAssets();
        tried = false;
    }

    static void ReleaseAssets()
    {
        if (assets != null)
        {
            assets.Dispose();
            assets = null;
        }
        if (bundle != null)
        {
            // Unload(true) also unloads the objects loaded from the bundle, not just the bundle
            // itself.
            bundle.Unload(true);
            bundle = null;
        }
    }

    static void Drop(Entry e) { if (e == null) return; e.Native.Dispose(); e.View?.Dispose(); e.View = null; }

    // The owner publishes impale stacks, their limit and bleeding to the target's ZDO,
    // throttled, so other clients can draw them; values older than a few seconds are ignored.
    static class Mirror
    {
        const string Impale = "pt_hud_imp";
        const string Limit = "pt_hud_impmax";
        const string Bleed = "pt_hud_bleed";
        const string Stamp = "pt_hud_t";
        const float Every = 0.2f;
        const float Stale = 3f;
        static readonly Dictionary<ZDOID, float> sent = ZdoSession.Forget<ZDOID, float>(new Dictionary<ZDOID, float>());
        public static void Publish(Character c, int stacks, int limit, bool bleeding)
        {
            ZNetView view = c != null ? c.m_nview : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO z = view.GetZDO();
            if (z == null) return;
            ZDOID id = c.GetZDOID();
            float last;
            // A write is skipped only when it comes less than 0.2 s after the last one and stacks
            // and bleeding are unchanged; a change is written at once. The limit is not compared.
            if (sent.TryGetValue(id, out last) && Time.time - last < Every
                && z.GetInt(Impale, 0) == stacks && (z.GetInt(Bleed, 0) != 0) == bleeding) return;
            sent[id] = Time.time;
            // The stamp uses network time so readers on other clients can judge freshness;
            // Time.time is local and only drives the throttle.
            z.Set(Impale, stacks); z.Set(Limit, limit); z.Set(Bleed, bleeding ? 1 : 0); z.Set(Stamp, (float)ZNet.instance.GetTimeSeconds());
            // Above 128 tracked targets the throttle map is wiped, which at most lets the next
            // publishes through unthrottled.
            if (sent.Count > 128) sent.Clear();
        }
        /// <summary>
        /// Values count for 3 s after their stamp; a missing stamp reads as 0 and is stale once
        /// network time passes 3 s.
        /// </summary>
        static bool Fresh(ZDO z) { return ZNet.instance != null && ZNet.instance.GetTimeSeconds() - z.GetFloat(Stamp, 0f) <= Stale; }
        public static void Read(Character c, out int stacks, out int limit)
        {
            stacks = 0; limit = 1;
            ZNetView view = c != null ? c.m_nview : null;
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            if (z == null || !Fresh(z)) return;
            stacks = Mathf.Max(0, z.GetInt(Impale, 0));
            limit = Mathf.Max(1, z.GetInt(Limit, 1));
        }
        public static bool Bleeding(Character c)
        {
            ZNetView view = c != null ? c.m_nview : null;
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            return z != null && Fresh(z) && z.GetInt(Bleed, 0) != 0;
        }
        public static void Forget() { sent.Clear(); }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    static class Leave
    {
        static void Prefix() { AilmentHudBridge.Forget(); }
    }
}
