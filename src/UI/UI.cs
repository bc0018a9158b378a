/*
 * Replaces the game's enemy health bars with a custom ailment HUD and draws gold bursts when tree
 * nodes are allocated; it also registers a console command. AilmentHudBridge loads its graphics
 * once from an embedded asset bundle. Each frame, Draw gives every HUD object its own cached view,
 * fills a state snapshot through Read and applies it. Impale and bleed values are worked out by
 * the owner of a character and mirrored through its ZDO for other clients. Sweep prunes destroyed
 * entries and Forget tears everything down when the scene goes away. AllocationCelebration is a
 * pooled UI graphic driven by Play, then Tick, then OnPopulateMesh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Profiling;
using UnityEngine.UI;
using AilmentHud = PathOfSelnotix.AilmentHud;

namespace PassiveTree.UI;

public static partial class IconRegistry
{
    /// <summary>
    /// Postfix on Terminal.InitTerminal, which registers the icon-registry console command.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    static class Commands
    {
        /// <summary>
        /// InitTerminal can run more than once, and this flag keeps the command from being
        /// registered twice.
        /// </summary>
        static bool listed;

        static void Postfix()
        {
            if (listed) return;
            listed = true;

            // Passes the optional first argument (null when absent) to Check and writes the
            // returned text to the console context, if there is one.
            new Terminal.ConsoleCommand("pt_icons", "[семейство] - сверить реестр значков со сборкой",
                a => a.Context?.AddString(Check(a.Length > 1 ? a[1] : null)));
        }
    }
}

/// <summary>
/// Draws the custom HUD on top of the vanilla enemy HUD objects, one cached entry per HUD root
/// object.
/// </summary>
public static class AilmentHudBridge
{
    static AssetBundle bundle;
    static AilmentHud.AilmentHudAssets assets;
    /// <summary>
    /// Makes the bundle load a single attempt; only Forget resets it, so a failed load is not
    /// retried every frame.
    /// </summary>
    static bool tried;

    static readonly Dictionary<GameObject, Entry> live = new Dictionary<GameObject, Entry>();
    /// <summary>
    /// HUD objects whose drawing threw once; Draw skips them until Sweep finds them destroyed or
    /// Forget clears the set.
    /// </summary>
    static readonly HashSet<GameObject> failed = new HashSet<GameObject>();
    /// <summary>
    /// Scratch list reused by Sweep, because entries can't be removed from live while it is being
    /// enumerated.
    /// </summary>
    static readonly List<GameObject> stale = new List<GameObject>();

    sealed class Entry
    {
        public AilmentHud.AilmentHudView View;
        public readonly AilmentHud.AilmentHudState State = new AilmentHud.AilmentHudState();
        /// <summary>
        /// Hides the native bars for this entry; Drop disposes it together with the view.
        /// </summary>
        public readonly AilmentHud.AilmentHudNativeLease Native = new AilmentHud.AilmentHudNativeLease();
    }

    public static bool HealthEnabled => Plugin.EnemyAilmentHud != null && Plugin.EnemyAilmentHud.Value;
    public static bool StatusEnabled => Plugin.EnemyStatusHud != null && Plugin.EnemyStatusHud.Value;
    /// <summary>
    /// Falls back to a scale of 2 when the config entry is missing.
    /// </summary>
    public static float StatusScale => Plugin.EnemyStatusScale != null ? Plugin.EnemyStatusScale.Value : 2f;
    /// <summary>
    /// Ready is only reached, through short-circuiting, when at least one HUD option is on, so the
    /// bundle loads lazily.
    /// </summary>
    public static bool On => (HealthEnabled || StatusEnabled) && Ready();

    /// <summary>
    /// Returns true once the assets exist; after a failed attempt it returns false until Forget
    /// resets tried.
    /// </summary>
    static bool Ready()
    {
        if (assets != null) return true;
        if (tried) return false;
        tried = true;

        try
        {
            var name = Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor
                ? "PassiveTree.ailmenthud.osx" : "PassiveTree.ailmenthud.win";
            using (var stream = typeof(AilmentHudBridge).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) throw new InvalidOperationException("бандл отсутствует: " + name);
                bundle = AilmentHud.AilmentHudAssets.LoadBundle(stream);
            }
            if (bundle == null) throw new InvalidOperationException("бандл не прочитался");
            assets = AilmentHud.AilmentHudAssets.Load(bundle);
            // An unsupported shader counts as a load failure, so the vanilla HUD stays in use.
            if (!assets.Shader.isSupported) throw new InvalidOperationException("шейдер недугов не поддерживается");
            Plugin.Log?.LogInfo("[Недуги] графика загружена из памяти: обычные цели и боссы");
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("[Недуги] остаётся ванильный HUD: " + e.Message);
            // Unloads whatever part of the bundle did load before the failure.
            ReleaseAssets();
            return false;
        }
    }

    /// <summary>
    /// Returns false without building anything when an input is null, the HUD is off, the bars are
    /// missing or this HUD object failed before; otherwise it returns true after applying the
    /// frame's state.
    /// </summary>
    public static bool Draw(EnemyHud.HudData hud, Character c)
    {
        if (hud == null || c == null || !On) return false;
        var gui = hud.m_gui;
        // The enemy fast bar is the anchor, with the friendly bar used when it is absent.
        var fast = hud.m_healthFast != null ? hud.m_healthFast : hud.m_healthFastFriendly;
        if (gui == null || fast == null || failed.Contains(gui)) return false;

        Entry entry = null;
        try
        {
            var slow = fast.transform as RectTransform;
            var parent = slow != null ? slow.parent as RectTransform : null;
            if (parent == null) return false;

            // A bar 300 units or wider counts as a boss bar. A rect of 1 or less, not yet laid
            // out, falls back to 600x15 for a boss or 100x5 otherwise.
            bool boss = c.IsBoss() || slow.rect.width >= 300f;
            float w = slow.rect.width > 1f ? slow.rect.width : (boss ? 600 : 100);
            float h = slow.rect.height > 1f ? slow.rect.height : (boss ? 15 : 5);

            // The view is rebuilt if there is no entry, the view or its root is gone, or the bar
            // was moved to another parent; the old entry is dropped first.
            if (!live.TryGetValue(gui, out entry) || entry.View == null || entry.View.Root == null || entry.View.Root.parent != parent)
            {
                if (entry != null) Drop(entry);
                live.Remove(gui);
                entry = new Entry();
                entry.View = AilmentHud.AilmentHudView.Create(parent, assets);
                entry.View.SetLayout(w, h, boss);
                entry.View.Root.position = slow.TransformPoint(slow.rect.center);
                if (HealthEnabled)
                {
                    foreach (var bar in new[] { hud.m_healthFast, hud.m_healthSlow, hud.m_healthFastFriendly })
                        if (bar != null) entry.Native.Hide(bar.transform, entry.View.Root);
                    entry.Native.HideBackdrop(parent.GetComponent<Graphic>());
                }
                live.Add(gui, entry);
            }
            // Смена масштаба знков или выключение здоровья взвешивается каждый кадр.
            entry.View.SetStatusScale(StatusScale);
            entry.View.SetPresentation(HealthEnabled, StatusEnabled);
            entry.View.SetLayout(w, h, boss);
            // Leaves room for rarity modifiers, scaled by the icon size; at the default scale of 2
            // this is 28 for a boss and 20 otherwise.
            entry.View.SetModifierClearance(RarityMods.On(c) != 0 ? (boss ? 14f : 10f) * StatusScale : 0f);
            // Re-centred on the bar every frame because the world-space HUD moves.
            entry.View.Root.position = slow.TransformPoint(slow.rect.center);
            entry.View.Root.gameObject.SetActive(true);

            // Mounts push the strip below their stamina bar, using bounds relative to the view
            // root. For example h=5, a non-boss gap of 5 and stamina.min.y=-20 give -2.5-5+20+4 =
            // 16.5.
            if (hud.m_isMount && hud.m_stamina != null)
            {
                var stamina = RectTransformUtility.CalculateRelativeRectTransformBounds(entry.View.Root, hud.m_stamina.transform);
                entry.View.SetLowerOffset(Mathf.Max(0f,
                    -h * 0.5f - (boss ? 9 : 5) - stamina.min.y + 4f));
            }
            else entry.View.SetLowerOffset(0f);
            Read(c, entry.State);
            entry.State.Friendly = hud.m_healthFastFriendly != null && hud.m_healthFastFriendly.gameObject.activeSelf;
            // With the ally option on, another player who is not hostile to the local player is
            // drawn as friendly, and so is any player when no local player exists.
            if (!entry.State.Friendly && c.IsPlayer() && !ReferenceEquals(c, Player.m_localPlayer) && Plugin.AllyPlayerGreen != null && Plugin.AllyPlayerGreen.Value)
                entry.State.Friendly = Player.m_localPlayer == null || !BaseAI.IsEnemy(Player.m_localPlayer, c);
            entry.View.Apply(entry.State);
            return true;
        }
        catch (Exception e)
        {
            // Marks this HUD object as failed, so later frames return false at once instead of
            // throwing again.
            Drop(entry);
            live.Remove(gui);
            failed.Add(gui);
            Plugin.Log?.LogWarning("[Недуги] восстановлен ванильный HUD этой цели: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// With both options off it releases everything, assets included; otherwise it only drops
    /// entries whose HUD object or view was destroyed.
    /// </summary>
    public static void Sweep()
    {
        if (!HealthEnabled && !StatusEnabled)
        {
            if (live.Count > 0 || assets != null) Forget();
            return;
        }

        stale.Clear();
        foreach (var kv in live)
            if (kv.Key == null || kv.Value.View == null || kv.Value.View.Root == null) stale.Add(kv.Key);
        foreach (var gui in stale)
        {
            Drop(live[gui]);
            live.Remove(gui);
        }
        failed.RemoveWhere(gui => gui == null);
    }

    /// <summary>
    /// Drops every entry, clears the mirror throttle, unloads the bundle and clears tried so the
    /// next Ready loads again.
    /// </summary>
    public static void Forget()
    {
        foreach (var kv in live) Drop(kv.Value);
        live.Clear();
        failed.Clear();
        stale.Clear();
        Mirror.Forget();
        ReleaseAssets();
        tried = false;
    }

    static void ReleaseAssets()
    {
        // Assets are disposed before the bundle is unloaded with true, which also unloads objects
        // loaded from it.
        assets?.Dispose();
        assets = null;
        if (bundle != null)
        {
            bundle.Unload(true);
            bundle = null;
        }
    }

    static void Drop(Entry e)
    {
        if (e == null) return;
        e.Native.Dispose();
        e.View?.Dispose();
        e.View = null;
    }

    /// <summary>
    /// Maps NaN and infinity to 0 and clamps everything else into 0..1.
    /// </summary>
    static float Unit(float x)
    {
        return float.IsNaN(x) || float.IsInfinity(x) ? 0f : Mathf.Clamp01(x);
    }

    static void Mark(AilmentHud.AilmentHudState s, AilmentHud.AilmentId id, Character c, AilmentGauges.Kind kind)
    {
        var m = GaugeMarks.Of(c, kind);
        s.Status[(int)id].Reserve = m.Reserve;
        s.Status[(int)id].Glow = m.Glow;
    }

    /// <summary>
    /// Rebuilds the snapshot from a cleared state on every call. Fill runs first because it
    /// replaces whole samples; marks and Active flags are then layered onto them.
    /// </summary>
    static void Read(Character c, AilmentHud.AilmentHudState s)
    {
        s.Clear();
        s.Health = Unit(c.GetHealthPercentage());
        var ward = RuneWard.Of(c);
        // A rune ward wins over a construct's shown value. WardSpan is the ward's share of
        // combined capacity, so a max ward of 50 on 150 health gives 0.25.
        if (ward != null && ward.Max > 0.01f)
        {
            s.Ward = Mathf.Clamp01(ward.Current / ward.Max);
            s.WardSpan = Mathf.Clamp01(ward.Max / Mathf.Max(1f, c.GetMaxHealth() + ward.Max));
        }
        else if (c.m_nview != null && c.m_nview.IsValid() && Constructs.Shown(c.m_nview.GetZDO(), out float shown, out float max))
        {
            s.Ward = Mathf.Clamp01(shown / max);
            s.WardSpan = Mathf.Clamp01(max / Mathf.Max(1f, c.GetMaxHealth() + max));
        }
        else
        {
            s.Ward = 0f;
            s.WardSpan = 0f;
        }
        // Stagger is read only where this client owns the character, and is 0 elsewhere.
        bool owned = c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner();
        s.Stagger = owned ? Unit(c.GetStaggerPercentage()) : 0f;
        s.Staggering = c.IsStaggering();
        Fill(s, AilmentHud.AilmentId.Fire, AilmentGauges.Shown(c, AilmentGauges.Kind.Ignite));
        Fill(s, AilmentHud.AilmentId.Poison, AilmentGauges.Shown(c, AilmentGauges.Kind.Poison));
        Fill(s, AilmentHud.AilmentId.Frost, AilmentGauges.Shown(c, AilmentGauges.Kind.Chill));
        Fill(s, AilmentHud.AilmentId.Shock, AilmentGauges.Shown(c, AilmentGauges.Kind.Shock));
        Fill(s, AilmentHud.AilmentId.Bleed, AilmentGauges.Shown(c, AilmentGauges.Kind.Bleed));
        if (GaugeMarks.Providers.Count > 0)
        {
            Mark(s, AilmentHud.AilmentId.Fire, c, AilmentGauges.Kind.Ignite);
            Mark(s, AilmentHud.AilmentId.Poison, c, AilmentGauges.Kind.Poison);
            Mark(s, AilmentHud.AilmentId.Frost, c, AilmentGauges.Kind.Chill);
            Mark(s, AilmentHud.AilmentId.Shock, c, AilmentGauges.Kind.Shock);
            Mark(s, AilmentHud.AilmentId.Bleed, c, AilmentGauges.Kind.Bleed);
        }

        // Bits from the sender mask map as 2 to fire, 1 to poison, 8 to frost and 4 (used below)
        // to bleed.
        int senderMask = AilmentMirror.Of(c, out var senderStacks);
        Active(s, AilmentHud.AilmentId.Fire, (senderMask & 2) != 0);
        Active(s, AilmentHud.AilmentId.Poison, (senderMask & 1) != 0);
        Active(s, AilmentHud.AilmentId.Frost, (senderMask & 8) != 0);

        int stacks;
        int limit;
        // The owner counts impale stacks and publishes them, while other clients read the mirrored
        // ZDO values. The limit is at least 1, which keeps the division safe.
        if (owned)
        {
            stacks = Impale.On(c);
            limit = Mathf.Max(1, Impale.LimitOf(Progress.Current?.Stats));
        }
        else AilmentHudBridge.Mirror.Read(c, out stacks, out limit);
        bool bleeding = owned ? Combat.Bleeding(c) : AilmentHudBridge.Mirror.Bleeding(c) || (senderMask & 4) != 0;
        if (owned) AilmentHudBridge.Mirror.Publish(c, stacks, limit, bleeding);
        // For example 3 of 5 stacks gives a buildup of 0.6 and is inactive; 5 of 5 is active.
        if (stacks > 0)
            s.Status[(int)AilmentHud.AilmentId.Impale] = new AilmentHud.AilmentSample
            {
                Buildup = Unit((float)stacks / limit),
                Active = stacks >= limit,
                Stacks = stacks,
                StackLimit = limit
            };
        // A full gauge (0.999 or more, to allow for rounding) counts as active even without a
        // bleed flag.
        Active(s, AilmentHud.AilmentId.Bleed, bleeding || s.Status[(int)AilmentHud.AilmentId.Bleed].Buildup >= 0.999f);
        Active(s, AilmentHud.AilmentId.Shock, s.Status[(int)AilmentHud.AilmentId.Shock].Buildup >= 0.999f || ShockAilment.Current(c) > 0f);
        float corrosion = Unit(Corrosion.On(c));
        if (corrosion > 0f) s.Status[(int)AilmentHud.AilmentId.Corrosion] = new AilmentHud.AilmentSample { Buildup = corrosion, ArmorLoss = corrosion, Active = true };

        // If exactly one of burn and chill is active, that one sets the thermal mode. Otherwise
        // the larger buildup wins, fire wins ties and both at zero give Neutral; for example fire
        // 0.4 and cold 0.7 give Frost.
        bool burning = s.Status[(int)AilmentHud.AilmentId.Fire].Active;
        bool chilled = s.Status[(int)AilmentHud.AilmentId.Frost].Active;
        if (burning != chilled) s.Thermal = burning ? AilmentHud.ThermalMode.Fire : AilmentHud.ThermalMode.Frost;
        else
        {
            float fire = s.Status[(int)AilmentHud.AilmentId.Fire].Buildup;
            float cold = s.Status[(int)AilmentHud.AilmentId.Frost].Buildup;
            s.Thermal = fire <= 0f && cold <= 0f ? AilmentHud.ThermalMode.Neutral : fire >= cold ? AilmentHud.ThermalMode.Fire : AilmentHud.ThermalMode.Frost;
        }
    }

    /// <summary>
    /// Replaces the whole sample, so any Active flag or marks set earlier for this id are lost.
    /// </summary>
    static void Fill(AilmentHud.AilmentHudState s, AilmentHud.AilmentId id, float v)
    {
        s.Status[(int)id] = new AilmentHud.AilmentSample { Buildup = Unit(v) };
    }

    /// <summary>
    /// Reads the sample, sets Active and stores it back, leaving Buildup and the other fields as
    /// they were.
    /// </summary>
    static void Active(AilmentHud.AilmentHudState s, AilmentHud.AilmentId id, bool on)
    {
        var sample = s.Status[(int)id];
        sample.Active = on;
        s.Status[(int)id] = sample;
    }

    /// <summary>
    /// Shares owner-computed impale and bleed data with other clients through ZDO keys, each
    /// stamped with network time.
    /// </summary>
    static class Mirror
    {
        const string Stacks = "pt_hud_imp";
        const string Limit = "pt_hud_impmax";
        const string Bleed = "pt_hud_bleed";
        const string Stamp = "pt_hud_t";
        /// <summary>
        /// Unchanged values are rewritten at most every 0.2 s, which keeps the stamp fresh; readers
        /// ignore data older than 3 s.
        /// </summary>
        const float Every = 0.2f;
        const float Stale = 3f;
        static readonly Dictionary<ZDOID, float> sent = ZdoSession.Forget(new Dictionary<ZDOID, float>());

        public static void Publish(Character target, int stacks, int limit, bool bleeding)
        {
            var view = target != null ? target.m_nview : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo == null) return;
            var id = target.GetZDOID();
            // The write is skipped only if it is recent and both stacks and bleed are unchanged,
            // so a change is always written at once; the limit is not compared.
            if (sent.TryGetValue(id, out float at) && Time.time - at < Every
                && zdo.GetInt(Stacks, 0) == stacks && (zdo.GetInt(Bleed, 0) != 0) == bleeding) return;
            sent[id] = Time.time;
            zdo.Set(Stacks, stacks);
            zdo.Set(Limit, limit);
            zdo.Set(Bleed, bleeding ? 1 : 0);
            zdo.Set(Stamp, (float)ZNet.instance.GetTimeSeconds());
            // The throttle map is emptied past 128 characters, which bounds its size at the cost
            // of a few early rewrites.
            if (sent.Count > 128) sent.Clear();
        }

        // GetTimeSeconds, не Time.time: Time.time у писавшей и читавшей идёт каждый от своего нуля.
        static bool Fresh(ZDO zdo) => ZNet.instance != null && ZNet.instance.GetTimeSeconds() - (double)zdo.GetFloat(Stamp, 0f) <= Stale;

        /// <summary>
        /// Missing or stale data reads as 0 stacks with a limit of 1, and stored values are clamped
        /// to those floors.
        /// </summary>
        public static void Read(Character target, out int stacks, out int limit)
        {
            stacks = 0;
            limit = 1;
            var view = target != null ? target.m_nview : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || !Fresh(zdo)) return;
            stacks = Mathf.Max(0, zdo.GetInt(Stacks, 0));
            limit = Mathf.Max(1, zdo.GetInt(Limit, 1));
        }

        public static bool Bleeding(Character target)
        {
            var view = target != null ? target.m_nview : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && Fresh(zdo) && zdo.GetInt(Bleed, 0) != 0;
        }

        public static void Forget() => sent.Clear();
    }

    /// <summary>
    /// Prefix on ZNetScene.OnDestroy, which releases all HUD state and assets when the scene is
    /// torn down.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    static class Leave
    {
        static void Prefix() => AilmentHudBridge.Forget();
    }

}

/// <summary>
/// Draws a gold trail along the incoming link, then an expanding ring, around each node being
/// allocated. It is enabled only while bursts are running.
/// </summary>
internal sealed class AllocationCelebration : MaskableGraphic
{
    sealed class Burst
    {
        public bool SoundPlayed;
        public string Id;
        public Vector2 Center;
        public float Radius;
        public float Start;
        public bool Diamond;
        public bool Square;
        public bool Reverse;
        public Vector2[] Path;
        public float[] Lengths;
        public float Length;
    }

    readonly List<Burst> bursts = new List<Burst>();
    readonly HashSet<string> active = new HashSet<string>();
    /// <summary>
    /// Finished bursts are reused, and so are their Lengths arrays when they are large enough.
    /// </summary>
    readonly Stack<Burst> pool = new Stack<Burst>();
    /// <summary>
    /// Returned by Tick and cleared on the next call, so callers must copy it if they need it
    /// later.
    /// </summary>
    readonly List<string> finished = new List<string>();
    float clock;
    float zoom = 1f;
    public const float TravelTime = 0.2f;
    /// <summary>
    /// The trail runs for the first 0.2 s and the rings run from then until 1.18 s.
    /// </summary>
    public const float Duration = 1.18f;

    public Func<string, bool> Held;
    public Action<string> Impact;
    public bool Contains(string id) => active.Contains(id);

    /// <summary>
    /// Does nothing if the node already has a burst. Gates use a fixed radius; other nodes use 0.6
    /// of their size if diamond, else 0.52.
    /// </summary>
    public void Play(Node node, LinkView incoming, float now)
    {
        if (active.Contains(node.Id)) return;
        var burst = pool.Count > 0 ? pool.Pop() : new Burst();
        burst.SoundPlayed = false;
        burst.Id = node.Id;
        burst.Center = node.Pos;
        burst.Radius = Tree.IsGate(node.Id) ? 61.44f : TreeStyle.Size(node.Size) * (node.IsDiamond ? .6f : .52f);
        burst.Diamond = node.IsDiamond;
        burst.Square = node.IsDiamond && TreeWindow.SquareMastery;
        burst.Start = now;
        burst.Path = incoming?.Path;
        burst.Length = 0f;
        // Reverse means the node is the link's A end, so the trail runs from the far end of the
        // path back toward Path[0].
        burst.Reverse = incoming != null && incoming.A.Id == node.Id;
        if (burst.Path != null && burst.Path.Length > 1)
        {
            if (burst.Lengths == null || burst.Lengths.Length < burst.Path.Length) burst.Lengths = new float[burst.Path.Length];
            burst.Lengths[0] = 0f;
            // Lengths holds cumulative distance, so a path (0,0),(3,4),(3,10) gives 0, 5, 11 and a
            // Length of 11.
            for (int i = 1; i < burst.Path.Length; i++)
            {
                burst.Length += Vector2.Distance(burst.Path[i - 1], burst.Path[i]);
                burst.Lengths[i] = burst.Length;
            }
        }
        bursts.Add(burst);
        active.Add(burst.Id);
        clock = now;
        enabled = true;
        SetVerticesDirty();
    }

    /// <summary>
    /// Uses the Progress allocation when given, otherwise the Held delegate; with neither, the
    /// burst ends on the next Tick.
    /// </summary>
    bool IsHeld(Progress progress, string id)
        => progress == null ? Held != null && Held(id) : progress.IsAllocated(id);

    /// <summary>
    /// Fires Impact once per burst once the trail lands, then removes bursts that ran out or whose
    /// node is no longer held. Removal runs backwards so RemoveAt skips nothing.
    /// </summary>
    public List<string> Tick(float now, float currentZoom, Progress progress)
    {
        finished.Clear();
        clock = now;
        zoom = Mathf.Max(.1f, currentZoom);
        foreach (var burst in bursts)
            if (!burst.SoundPlayed && now - burst.Start >= TravelTime && now - burst.Start < Duration && IsHeld(progress, burst.Id))
            { burst.SoundPlayed = true; Impact?.Invoke(burst.Id); }
        for (int i = bursts.Count - 1; i >= 0; i--)
        {
            var burst = bursts[i];
            if (now - burst.Start < Duration && IsHeld(progress, burst.Id)) continue;
            finished.Add(burst.Id);
            active.Remove(burst.Id);
            bursts.RemoveAt(i);
            pool.Push(burst);
        }
        if (bursts.Count > 0) SetVerticesDirty();
        else enabled = false;
        return finished;
    }

    /// <summary>
    /// Recycles all bursts without firing Impact or reporting them as finished.
    /// </summary>
    public void Clear()
    {
        foreach (var burst in bursts) pool.Push(burst);
        bursts.Clear();
        active.Clear();
        finished.Clear();
        enabled = false;
    }

    static Color Gold(float a) => new Color(1f, .72f, .3f, Mathf.Clamp01(a));
    static Color Light(float a) => new Color(1f, .95f, .76f, Mathf.Clamp01(a));

    /// <summary>
    /// The angle is measured from +y toward +x. Dividing by |x|+|y| puts the point on a diamond, so
    /// 45° gives (0.5,0.5) before scaling.
    /// </summary>
    static Vector2 Shape(float angle, float radius, bool diamond)
    {
        var v = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
        if (diamond) v /= Mathf.Abs(v.x) + Mathf.Abs(v.y);
        return v * radius;
    }

    /// <summary>
    /// Dividing by max(|x|,|y|) puts the point on a square, scaled by 0.84, so 45° gives
    /// (0.84,0.84) times the radius.
    /// </summary>
    static Vector2 Shape(Burst b, float angle, float radius)
    {
        if (!b.Square) return Shape(angle, radius, b.Diamond);
        var v = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
        v /= Mathf.Max(Mathf.Abs(v.x), Mathf.Abs(v.y));
        return v * radius * .84f;
    }

    void Band(VertexHelper vh, Burst b, float inner, float outer, Color inside, Color outside, float start = 0f, float length = Mathf.PI * 2f)
    {
        // A full circle uses 64 quads and arcs use their share with at least 4, so a 0.095 rad arc
        // still gets 4.
        int steps = Mathf.Max(4, Mathf.CeilToInt(64f * length / (Mathf.PI * 2f)));
        for (int i = 0; i < steps; i++)
        {
            float a0 = start + length * i / steps;
            float a1 = start + length * (i + 1) / steps;
            int v = vh.currentVertCount;
            vh.AddVert(b.Center + Shape(b, a0, inner), inside, Vector2.zero);
            vh.AddVert(b.Center + Shape(b, a0, outer), outside, Vector2.zero);
            vh.AddVert(b.Center + Shape(b, a1, outer), outside, Vector2.zero);
            vh.AddVert(b.Center + Shape(b, a1, inner), inside, Vector2.zero);
            vh.AddTriangle(v, v + 1, v + 2);
            vh.AddTriangle(v, v + 2, v + 3);
        }
    }

    void Ribbon(VertexHelper vh, Vector2 a, Vector2 b, float width, Color ca, Color cb)
    {
        // A quad of the given width around segment a-b, with colours fading from ca to cb.
        var normal = new Vector2(-(b - a).y, (b - a).x).normalized * width * .5f;
        int v = vh.currentVertCount;
        vh.AddVert(a - normal, ca, Vector2.zero);
        vh.AddVert(a + normal, ca, Vector2.zero);
        vh.AddVert(b + normal, cb, Vector2.zero);
        vh.AddVert(b - normal, cb, Vector2.zero);
        vh.AddTriangle(v, v + 1, v + 2);
        vh.AddTriangle(v, v + 2, v + 3);
    }

    /// <summary>
    /// Finds the first segment whose cumulative length reaches the distance and interpolates inside
    /// it. With the path above, 8 gives (8-5)/6 = 0.5, so (3,7); the 0.001 floor guards repeated
    /// points.
    /// </summary>
    Vector2 Along(Burst burst, float distance)
    {
        distance = Mathf.Clamp(distance, 0f, burst.Length);
        for (int i = 1; i < burst.Path.Length; i++)
        {
            if (distance <= burst.Lengths[i])
                return Vector2.Lerp(burst.Path[i - 1], burst.Path[i], (distance - burst.Lengths[i - 1]) / Mathf.Max(.001f, burst.Lengths[i] - burst.Lengths[i - 1]));
        }
        return burst.Path[burst.Path.Length - 1];
    }

    void Travel(VertexHelper vh, Burst burst, float age)
    {
        if (burst.Path == null || burst.Length < .1f || age > TravelTime + .12f) return;
        float progress = Mathf.Clamp01(age / TravelTime);
        // The tail trails the head by 0.3 of the path. Travel stops Radius short of the node, so
        // the trail ends at the ring's edge.
        float start = Mathf.Max(0f, progress - .3f);
        float fade = 1f - Mathf.Clamp01((age - TravelTime) / .12f);
        float travel = Mathf.Max(0f, burst.Length - burst.Radius);
        const int steps = 18;
        for (int i = 0; i < steps; i++)
        {
            float a0 = Mathf.Lerp(start, progress, i / (float)steps);
            float a1 = Mathf.Lerp(start, progress, (i + 1) / (float)steps);
            float d0 = a0 * travel;
            float d1 = a1 * travel;
            var p0 = Along(burst, burst.Reverse ? burst.Length - d0 : d0);
            var p1 = Along(burst, burst.Reverse ? burst.Length - d1 : d1);
            float t0 = i / (float)steps * fade;
            float t1 = (i + 1) / (float)steps * fade;
            // Widths are divided by the square root of zoom so the trail's on-screen thickness
            // changes less when zooming; alpha rises from tail to head.
            Ribbon(vh, p0, p1, 8f / Mathf.Sqrt(zoom), Gold(t0 * .07f), Gold(t1 * .07f));
            Ribbon(vh, p0, p1, 3f / Mathf.Sqrt(zoom), Gold(t0 * .42f), Gold(t1 * .42f));
            Ribbon(vh, p0, p1, 1.2f / Mathf.Sqrt(zoom), Light(t0 * .94f), Light(t1 * .94f));
        }
    }

    /// <summary>
    /// Rebuilds every burst from clock each time the mesh is dirtied; rings start only after
    /// TravelTime.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        foreach (var burst in bursts)
        {
            float age = clock - burst.Start;
            Travel(vh, burst, age);
            float time = age - TravelTime;
            if (time < 0f) continue;
            float progress = Mathf.Clamp01(time / (Duration - TravelTime));
            // Fill eases in fast (at 0.05 s it is about 0.85) while fade falls as
            // (1-progress)^1.65.
            float fill = 1f - Mathf.Exp(-time * 38f);
            float fade = Mathf.Pow(1f - progress, 1.65f);
            float alpha = fill * fade;
            float r = burst.Radius;
            // Hairline width never drops below 0.65, so at zoom 4 it becomes 0.65 rather than
            // 0.525.
            float hair = Mathf.Max(.65f, 1.05f / Mathf.Sqrt(zoom));
            Band(vh, burst, r * .86f, r * 1.02f, Gold(0f), Gold(alpha * .34f));
            Band(vh, burst, r * 1.02f, r * 1.23f, Gold(alpha * .34f), Gold(alpha * .11f));
            Band(vh, burst, r * 1.23f, r * 1.65f, Gold(alpha * .11f), Gold(0f));
            Band(vh, burst, r - hair * 1.8f, r, Gold(0f), Light(alpha * .68f));
            Band(vh, burst, r, r + hair * 1.8f, Light(alpha * .68f), Gold(0f));
            // An ease-out shock ring grows from 1.03r to 1.45r over the ring's lifetime.
            float shock = r * (1.03f + .42f * (1f - Mathf.Pow(1f - progress, 2f)));
            Band(vh, burst, shock - hair, shock, Gold(0f), Gold(alpha * .34f));
            Band(vh, burst, shock, shock + hair, Gold(alpha * .34f), Gold(0f));
            // Two opposite sparks, each made of 10 short arcs glowing brightest mid-trail, sweep
            // 2.1π radians around the ring.
            for (int spoke = 0; spoke < 2; spoke++)
                for (int step = 0; step < 10; step++)
                {
                    float s = step / 10f;
                    float glow = Mathf.Sin(s * Mathf.PI) * alpha;
                    float y = progress * Mathf.PI * 2.1f + spoke * Mathf.PI + s * .95f;
                    Band(vh, burst, r - hair * .55f, r + hair * .55f, Light(glow), Light(glow), y, .095f);
                }
        }
    }
}
