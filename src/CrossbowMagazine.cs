using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PassiveTree
{
    /// <summary>
    /// PoE-style crossbow magazine: the weapon loads N bolts once (Extra Bolts + extra projectiles), shots cost a bolt and fire at
    /// Fire Rate, ammo is consumed per shot (Ammo Efficiency saves), reload is an explicit key or a dodge.
    /// </summary>
    public static partial class CrossbowMagazine
    {
        /// <summary>
        /// Custom-data keys persisted on the crossbow item; KRem/KCap/KAmmo are the magazine
        /// itself, KId/KSeq/KShots tie a copy of the item to the newest in-memory state.
        /// </summary>
        private const string KRem = "pov.xbow.rem", KCap = "pov.xbow.cap", KAmmo = "pov.xbow.ammo",
                             KVer = "pov.xbow.v", KId = "pov.xbow.id", KSeq = "pov.xbow.seq", KShots = "pov.xbow.shots";
        /// <summary>
        /// Reason the last dodge reload was refused, or null when it went through; reset at the
        /// start of every attempt.
        /// </summary>
        internal static string LastDodgeReloadBlock;

        // ---------- Flow state ----------
        private static bool restoring;
        // `firing` is per-thread: the finalizer that clears it must run on the thread that set it.
        [ThreadStatic] private static Attack firing;
        // ---------- Shot timing ----------
        // Measured time from the start of a crossbow attack to the release, per animation, scaled by the
        // animation speed factor that was tracked for that attack.
        private static readonly Dictionary<string, float> triggerOffset = new Dictionary<string, float>();
        /// <summary>
        /// Highest animation speed factor applied to the tracked attack, so Measure can scale the
        /// raw release time back to factor 1.
        /// </summary>
        private static float trackedFactor = 1f;
        private static Attack tracked;
        /// <summary>
        /// The attack whose shot kept the crossbow loaded; only this attack may chain into the next
        /// shot.
        /// </summary>
        private static Attack fired;
        public static int Rolls { get; private set; }
        public static float SavedFlashUntil { get; private set; }

        // ---------- Seam (also read by the player-stat tooltip) ----------
        private static readonly Dictionary<string, (int Seq, int Remaining, int Shots)> newest = new Dictionary<string, (int Seq, int Remaining, int Shots)>();

        // ---------- Diagnostics (F7 panel) ----------
        public static int ShotsFired { get; private set; }
        public static float LastShotAt { get; private set; }
        private static StatSet S { get { var c = Progress.Current; return c?.Stats; } }

        /// <summary>
        /// Reload on dodge: when the stats grant it, the magazine is emptied and the reload action is queued.
        /// </summary>
        public static bool DodgeReload(Player p)
        {
            // Cleared first so a successful reload leaves no stale reason behind.
            LastDodgeReloadBlock = null;
            if (!Mine(p) || p.IsDead()) { LastDodgeReloadBlock = "not owner or dead"; return false; }
            var w = p.GetCurrentWeapon();
            if (!Is(w) || S == null) { LastDodgeReloadBlock = "not crossbow or no stats"; return false; }
            // Dodge reload needs a positive Reload stat under the dodge trigger for this weapon's
            // scope.
            if (S.Get(Stat.Reload, Scope(w).On(Trigger.Dodge)) <= 0f) { LastDodgeReloadBlock = "no permission (" + S.Get(Stat.Reload, Scope(w).On(Trigger.Dodge)) + ", row=" + S.HasEventRow(Stat.Reload, Trigger.Dodge) + ")"; return false; }
            foreach (var q in p.m_actionQueue)
                if (q.m_type == Player.MinorActionData.ActionType.Reload) { LastDodgeReloadBlock = "already queued"; return false; }
            // Grappling or an active reload block would swallow the queued reload, so the magazine
            // is left intact.
            if (p.m_grappling > 0f || p.m_blockReload > 0f) { LastDodgeReloadBlock = "grappling/reload block " + p.m_blockReload; return false; }
            // Magazine state is cleared before unloading so the restore patch cannot put the
            // crossbow back to loaded.
            Clear(w);
            p.ResetLoadedWeapon();      // unload the crossbow
            p.QueueReloadAction();
            return true;
        }

        /// <summary>Animation speed factor for the current crossbow attack: raised so the measured release fits into the fire interval (capped at 8). Returns the given factor when untouched.</summary>
        public static float ShotAnimFactor(Attack cur, float factor)
        {
            try
            {
                // Only reload-requiring crossbow attacks are retimed; any other attack keeps the
                // factor it came with.
                if (cur == null || !cur.m_requiresReload || !Is(cur.m_weapon)) return factor;
                var interval = Interval(cur.m_weapon, S);
                if (triggerOffset.TryGetValue(cur.m_attackAnimation ?? "", out var trigOff) && trigOff > 0.0f)
                {
                    // The release must land within 85% of the fire interval. Example: release 0.6
                    // s, interval 0.5 s gives 0.6 / 0.425 ≈ 1.41.
                    var capped = trigOff / Mathf.Max(0.05f, interval * 0.85f);
                    // The factor is only ever raised, never lowered below the one passed in.
                    if (capped > factor) factor = Mathf.Min(capped, 8.0f);
                }
                // A new attack restarts tracking; the same attack keeps the highest factor seen.
                if (tracked != cur) { tracked = cur; trackedFactor = factor; }
                else trackedFactor = Mathf.Max(trackedFactor, factor);
            }
            catch (Exception e) { Guard.Report("магазин арбалета: анимация", e); }
            // On an exception the factor as computed so far is returned, so the animation still
            // plays.
            return factor;
        }

        /// <summary>Measured release offset of an attack animation; 0 while not measured yet.</summary>
        public static float ShotLength(string anim) => triggerOffset.TryGetValue(anim ?? "", out var d) ? d : 0f;

        private static void Measure(Attack a, ItemDrop.ItemData w)
        {
            // Time from the attack start to the release, as seen at the shot.
            var len = Time.time - T(w).PendingStart;
            // Implausible samples (a stale or missing start time) are dropped rather than averaged
            // in.
            if (len < 0.02f || len > 6.0f) return;
            // Speed is floored at 0.2 so a tiny factor cannot shrink the sample toward zero.
            var speed = tracked == a ? Mathf.Max(0.2f, trackedFactor) : 1f;
            var name = a.m_attackAnimation ?? "";
            var sample = len * speed;
            // Each new sample moves the stored value halfway. Example: stored 0.8, sample 0.6
            // gives 0.7.
            triggerOffset[name] = triggerOffset.TryGetValue(name, out var prev) && prev > 0f ? Mathf.Lerp(prev, sample, 0.5f) : sample;
        }

        private static bool SameKeyAsHide(BepInEx.Configuration.KeyboardShortcut k)
        {
            try
            {
                // An unbound reload key never collides with Hide; any lookup failure counts as no
                // collision.
                if (k.MainKey == KeyCode.None || ZInput.instance == null) return false;
                var hide = ZInput.instance.GetButtonDef("Hide")?.GetActionPath(true);
                var mine = ZInput.KeyCodeToPath(k.MainKey);
                // The match compares input paths without regard to case.
                return !string.IsNullOrEmpty(hide) && !string.IsNullOrEmpty(mine) && string.Equals(hide, mine, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // Test seam.
        internal static bool TestSameKeyAsHide(BepInEx.Configuration.KeyboardShortcut k) => SameKeyAsHide(k);

        // ---------- Ready path (manual only) ----------
        /// <summary>True on a crossbow when the reload key is bound to the game's Hide key and its modifiers are held:
        /// the Hide press is then suppressed so the key does not sheathe the crossbow.</summary>
        public static bool HideSuppressed(Player p)
        {
            if (Plugin.ReloadKey == null) return false;
            if (!Mine(p) || !Is(p.GetCurrentWeapon())) return false;
            var key = Plugin.ReloadKey.Value;
            if (!SameKeyAsHide(key)) return false;
            // Every modifier of the reload shortcut must be held, otherwise Hide behaves normally.
            foreach (var m in key.Modifiers) if (!Input.GetKey(m)) return false;
            return true;
        }

        /// <summary>
        /// -999 means "never", so the first shot on an item passes the fire-interval gate.
        /// </summary>
        private sealed class Timing { public float LastShotStart = -999f; public float PendingStart = -999f; }
        /// <summary>
        /// Per item timing held weakly, so it goes away together with the item.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Timing> timing =
            new ConditionalWeakTable<ItemDrop.ItemData, Timing>();

        public static readonly List<float> ShotTimes = new List<float>(); // our shot timestamps, for the F7 diagnostics panel
        /// <summary>
        /// Attacks whose shot was already counted; a second trigger of the same attack is refused.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, object> shotDone = new ConditionalWeakTable<Attack, object>();

        /// <summary>Why a manual reload was refused (F7 panel diagnostic; null when it happened).</summary>
        public static string LastManualBlock { get; private set; }
        /// <summary>A manual reload request is being serviced (from the press until it resolves).</summary>
        public static bool ReloadPending => requestUntil >= 0f;
        // Test seam: a simulated reload key press.
        internal static bool TestPress;
        // Time until which a manual reload request is served; negative when there is none.
        private static float requestUntil = -1f;

        // ---------- Pure helpers ----------
        public static bool Is(ItemDrop.ItemData w) => w?.m_shared?.m_attack != null && w.m_shared.m_attack.m_requiresReload && WeaponAffixes.For(w).Kind == WeaponKind.Crossbows;

        /// <summary>
        /// Stat scope for magazine stats: the weapon's fighting subjects plus projectile, bolt and
        /// shooting.
        /// </summary>
        private static Subjects Scope(ItemDrop.ItemData w)
        {
            var subjects = Subjects.Fighting(WeaponAffixes.For(w));
            subjects.Add(Subject.Projectile);
            subjects.Add(Subject.Bolt);
            subjects.Add(Subject.Shooting);
            return subjects;
        }

        /// <summary>Loaded bolts = the single firing bolt + Extra Bolts + extra projectiles + the rolled projectile chance.</summary>
        public static int Capacity(ItemDrop.ItemData w, StatSet s, bool roll, out float chance)
        {
            chance = 0f;
            // Without stats or a weapon the magazine holds the single firing bolt.
            if (s == null || w == null) return 1;
            var extraBolts = s.Get(Stat.ExtraBolts);
            var extraProj = ProjectileMods.Of(s, Stat.ExtraProjectiles, WeaponKind.Crossbows);
            chance = Mathf.Max(0f, ProjectileMods.Of(s, Stat.AdditionalProjectileChance, WeaponKind.Crossbows));
            // Rolled loads may win the fractional part of the chance; unrolled ones (previews)
            // count only the whole part.
            var rolled = roll ? ProjectileMods.Overflow(chance) : Mathf.FloorToInt(chance);
            var applied = s.Apply(Stat.LoadedBolts, 1f + extraBolts + extraProj + rolled, Scope(w));
            // NaN or infinity falls back to 1; the small epsilon keeps 2.99999 from flooring to 2.
            // Result stays within 0..9999.
            return float.IsNaN(applied) || float.IsInfinity(applied) ? 1 : Mathf.Clamp(Mathf.FloorToInt(applied + 0.0001f), 0, 9999);
        }

        /// <summary>Base seconds between shots (a tunable share of the weapon's reload time).</summary>
        public static float BaseInterval(ItemDrop.ItemData w)
        {
            var t = Tunables.Of("crossbow.fire-interval-share");
            // Invalid or non-positive tunables fall back to the default share.
            if (float.IsNaN(t) || float.IsInfinity(t) || t <= 0f) t = 0.2857f;
            var base_ = w?.m_shared?.m_attack != null ? w.m_shared.m_attack.m_reloadTime : 0f;
            if (float.IsNaN(base_) || float.IsInfinity(base_) || base_ <= 0f) base_ = 3.5f;
            // Example: reload time 3.5 s with share 0.2857 gives about 1.0 s between shots.
            return base_ * t;
        }

        /// <summary>Fire rate: crossbow shots per second.</summary>
        public static float FireRate(ItemDrop.ItemData w, StatSet s)
        {
            // The interval is floored at 0.01 s, so the base rate never exceeds 100 shots per
            // second.
            var hz = 1f / Mathf.Max(0.01f, BaseInterval(w));
            if (s == null || w == null) return hz;
            var rp = s.Apply(Stat.FireRatePct, hz, Scope(w));
            // Rate is floored at 0.05 shots/s, which caps the interval at 20 s.
            return float.IsNaN(rp) || float.IsInfinity(rp) ? hz : Mathf.Max(0.05f, rp);
        }

        public static float Interval(ItemDrop.ItemData w, StatSet s) => 1f / FireRate(w, s);

        private static int Read(ItemDrop.ItemData w, string k, int fallback)
        {
            // Missing, non-numeric or culture-formatted values all yield the fallback.
            return w?.m_customData != null && w.m_customData.TryGetValue(k, out var raw) &&
                   int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;
        }

        /// <summary>
        /// An item with no remaining key is in the vanilla single-bolt state.
        /// </summary>
        public static bool HasState(ItemDrop.ItemData w) => w?.m_customData != null && w.m_customData.ContainsKey(KRem);

        /// <summary>
        /// Only the local player whose network view is owned here is handled.
        /// </summary>
        private static bool Mine(Player p)
            => p != null && p == Player.m_localPlayer && p.m_nview != null && p.m_nview.IsValid() && p.m_nview.IsOwner();

        /// <summary>Bolts left in the magazine.</summary>
        public static int Remaining(ItemDrop.ItemData w)
        {
            var value = Mathf.Max(0, Read(w, KRem, 0));
            // A copy of the item carrying an older sequence than the newest state for its id
            // cannot report more bolts than that state.
            if (w?.m_customData != null && w.m_customData.TryGetValue(KId, out var id) &&
                newest.TryGetValue(id, out var state) && Read(w, KSeq, 0) < state.Seq)
                value = Mathf.Min(value, state.Remaining);
            return value;
        }

        public static int ShotsUsed(ItemDrop.ItemData w)
        {
            // Without a stored shot count, shots are derived as loaded minus remaining.
            var value = Mathf.Max(0, Read(w, KShots, Mathf.Max(0, Loaded(w) - Remaining(w))));
            // For an outdated copy the shot count cannot drop below the newest state.
            if (w?.m_customData != null && w.m_customData.TryGetValue(KId, out var id) && newest.TryGetValue(id, out var state) && Read(w, KSeq, 0) < state.Seq)
                value = Mathf.Max(value, state.Shots);
            return value;
        }

        /// <summary>
        /// Without magazine state the one vanilla bolt counts as the last shot.
        /// </summary>
        public static HitTag ShotPosition(ItemDrop.ItemData w)
            => (ShotsUsed(w) == 0 ? HitTag.FirstLoadedShot : 0) | ((HasState(w) ? Remaining(w) : 1) == 1 ? HitTag.LastLoadedShot : 0);

        /// <summary>Magazine size the roll settled on this reload (GEAR panel).</summary>
        public static int Loaded(ItemDrop.ItemData w) => Mathf.Max(0, Read(w, KCap, 0));

        private static string AmmoOf(ItemDrop.ItemData w) => w?.m_customData != null && w.m_customData.TryGetValue(KAmmo, out var n) ? n : "";

        private static void Write(ItemDrop.ItemData w, int rem, int cap, string ammo, int shots = -1)
        {
            if (w == null) return;
            if (w.m_customData == null) w.m_customData = new Dictionary<string, string>();
            // Format marker for the stored magazine state.
            w.m_customData[KVer] = "2";
            // The id is created on first write and kept for the item's lifetime, tying its copies
            // together.
            if (!w.m_customData.TryGetValue(KId, out var id) || string.IsNullOrEmpty(id)) w.m_customData[KId] = id = Guid.NewGuid().ToString("N");
            // The sequence always increases past both the stored value and the newest in-memory
            // one.
            var seq = Read(w, KSeq, 0) + 1; if (newest.TryGetValue(id, out var previous) && previous.Seq >= seq) seq = previous.Seq + 1;
            // A negative shot count means the current count is kept.
            if (shots < 0) shots = ShotsUsed(w);
            w.m_customData[KShots] = shots.ToString(CultureInfo.InvariantCulture);
            newest[id] = (seq, rem, shots); w.m_customData[KSeq] = seq.ToString(CultureInfo.InvariantCulture); w.m_customData[KRem] = rem.ToString(CultureInfo.InvariantCulture); w.m_customData[KCap] = cap.ToString(CultureInfo.InvariantCulture);
            w.m_customData[KAmmo] = ammo ?? "";
        }

        private static void Clear(ItemDrop.ItemData w)
        {
            if (w?.m_customData == null) return;
            if (w.m_customData.TryGetValue(KId, out var id) && !string.IsNullOrEmpty(id))
            {
                // Clearing also bumps the sequence and records zero remaining, so stale copies
                // read as empty.
                var seq = Math.Max(Read(w, KSeq, 0), newest.TryGetValue(id, out var previous) ? previous.Seq : 0) + 1;
                w.m_customData[KSeq] = seq.ToString(CultureInfo.InvariantCulture); newest[id] = (seq, 0, ShotsUsed(w));
            }
            // Id, sequence and shot count stay so the item remains linked to its newest state.
            w.m_customData.Remove(KRem); w.m_customData.Remove(KCap); w.m_customData.Remove(KAmmo);
        }

        private static ItemDrop.ItemData NextAmmo(Humanoid h, ItemDrop.ItemData w)
        {
            var type = w?.m_shared?.m_ammoType;
            if (h == null || string.IsNullOrWhiteSpace(type)) return null;
            var inventory = h.GetInventory();
            if (inventory == null) return null;
            var ammo = h.GetAmmoItem();
            // The equipped ammo counts only if it is still in the inventory and matches the
            // weapon's ammo type.
            if (ammo != null && (!inventory.ContainsItem(ammo) || ammo.m_shared.m_ammoType != type)) ammo = null;
            return ammo ?? inventory.GetAmmoItem(type);
        }

        private static string Id(ItemDrop.ItemData ammo)
        {
            if (ammo == null) return "";
            // Ammo is identified by its prefab name, falling back to the shared display name; ""
            // means none.
            if (ammo.m_dropPrefab != null) return ammo.m_dropPrefab.name;
            return ammo.m_shared?.m_name ?? "";
        }

        private static Timing T(ItemDrop.ItemData w) => timing.GetOrCreateValue(w);

        // ---------------------------------------------------------------------
        // Crosshair ticks — while loaded, one tick per magazine bolt. The total rides beside the ticks when it overflows.
        public const int MaxTicks = 5;
        private static GameObject tickRoot;
        private static Image[] tickBars;
        private static TextMeshProUGUI tickText;

        /// <summary>Tick count (capped at MaxTicks) and the overflow label for a bolt count.</summary>
        public static void Ticks(int rem, out int ticks, out string label)
        {
            // Example: 7 bolts gives 5 ticks and the label "×7"; 3 bolts gives 3 ticks and no
            // label.
            ticks = Mathf.Clamp(rem, 0, MaxTicks);
            label = rem > MaxTicks ? "×" + rem : "";
        }

        // ---------------------------------------------------------------------
        /// <summary>Test seam: write a magazine state exactly like SetWeaponLoaded would (no timing side effects).</summary>
        internal static void TestWrite(ItemDrop.ItemData w, int rem, int cap, string ammo) => Write(w, rem, cap, ammo);

        /// <summary>Test seam: back to vanilla default state.</summary>
        internal static void TestClear(ItemDrop.ItemData w) => Clear(w);

        internal static void TestResetTiming(ItemDrop.ItemData w)
        {
            var t = T(w);
            t.LastShotStart = -999f; t.PendingStart = -999f;
        }

    }
}
