/*
 * Keeps a registry of aura definitions and a list of switched-on auras for the local player, and
 * applies them to allies around a bearer on a timed pulse. A Harmony postfix on Player.FixedUpdate
 * draws the ring and, once per aura.pulse interval, calls Pulse. Pulse gathers characters within
 * each aura's radius, keeps those that pass Allied and hands each to Send. Send applies the effect
 * at once when this client owns the target, and otherwise routes an RPC to the owner, whose
 * Received clamps the values, runs the aura's Apply and writes marker keys on the target's ZDO.
 * With the second mastery, pulses fire only inside a burst window that Blocked opens on a
 * cooldown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Ауры: включённые периодически дают эффект союзникам вокруг носителя</summary>
    public static class Auras
    {
        /// <summary>
        /// Time.time before which no pulse runs; setting it to 0 makes the next FixedUpdate pulse
        /// at once.
        /// </summary>
        private static float nextPulse;
        /// <summary>
        /// burstReady is the earliest time Blocked may open another window; burstUntil is when the
        /// current window closes.
        /// </summary>
        private static float burstReady, burstUntil;

        private const string Rpc = "PT_AuraApply";
        /// <summary>
        /// ZDO keys written by Mark: the aura id, and the network time in seconds at which the mark
        /// runs out.
        /// </summary>
        public const string OnKey = "pt.aura.on", UntilKey = "pt.aura.until";
        /// <summary>
        /// The RPC instance the handler was registered on; a new ZRoutedRpc.instance fails the
        /// comparison in Register and gets its own registration.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// A later definition with the same Id replaces the earlier one; a null definition or null
        /// Id is ignored.
        /// </summary>
        public static void Register(AuraDef d) { if (d != null && d.Id != null) defs[d.Id] = d; }
        public static bool IsActive(string id) { return active.Contains(id); }
        private static StatSet S { get { return Progress.Current?.Stats; } }

        public static float Efficiency(StatSet s) { return 0f; }
        public static float ReserveOf(AuraDef d, StatSet s) { return 0f; }
        public static float Reserved { get { return 0f; } }
        /// <summary>
        /// Fails only for an id missing from the registry; starting an aura that is already active
        /// adds no duplicate.
        /// </summary>
        public static bool Start(string id, out string why)
        {
            why = null;
            if (!defs.ContainsKey(id)) { why = "unknown aura"; return false; }
            if (!active.Contains(id)) active.Add(id);
            return true;
        }
        /// <summary>
        /// Also hides the status entry that Pulse shows for the aura.
        /// </summary>
        public static void Stop(string id) { active.Remove(id); TimedStatus.Hide("Aura." + id); }
        /// Кто носитель ауры: при первом мастерстве связанный узами спутник, иначе сам игрок
        public static Character Bearer()
        {
            // Returns null without a local player; a companion is returned only if it is alive and
            // some bond targets its ZDOID, otherwise the player.
            Player p = Player.m_localPlayer;
            StatSet s = S;
            if (p == null) return null;
            if (s != null && s.Has(Stat.MasteryAuras1))
            {
                Character c = Companions.Mine();
                if (c != null && !c.IsDead() && AllyLinks.Bonds.Count > 0)
                    foreach (AllyLinks.Bond b in AllyLinks.Bonds) if (b.Target == c.GetZDOID()) return c;
            }
            return p;
        }
        /// <summary>
        /// Base radius times the AreaPct multiplier, floored at 0; for example base 6 with a 1.5
        /// multiplier gives 9, and null stats give the base radius.
        /// </summary>
        public static float Radius(AuraDef d, StatSet s) { return d.Radius * Mathf.Max(0f, s != null ? s.Apply(Stat.AreaPct, 1f, Subjects.Of(Subject.Aura)) : 1f); }
        /// <summary>
        /// Null stats give strength 1; a negative result is raised to 0.
        /// </summary>
        public static float Strength(StatSet s) { return Mathf.Max(0f, s?.Apply(Stat.AuraEffectPct, 1f) ?? 1f); }

        /// <summary>
        /// True without stats or without the second mastery; with it, only while the burst window
        /// is open, the same test Pulse applies.
        /// </summary>
        public static bool CanPulse(StatSet s) { return s == null || !s.Has(Stat.MasteryAuras2) || Time.time <= burstUntil; }
        public static float BurstStrength(StatSet s)
        {
            return s != null && s.Has(Stat.MasteryAuras2) ? Tunables.Of("aura.burst-strength") : 1f;
        }
        /// Применить включённые ауры одна цель за раз
        private static void Pulse(Player p)
        {
            StatSet s = S;
            if (active.Count == 0) return;
            bool burst = s != null && s.Has(Stat.MasteryAuras2);
            // Under the second mastery, auras act only in bursts, so every pulse outside the
            // window is skipped.
            if (burst && Time.time > burstUntil) return;

            Character src = Bearer();
            if (src == null) return;
            float strength = Strength(s) * (burst ? Tunables.Of("aura.burst-strength") : 1f);
            // The effect lasts one pulse interval plus a 0.25 s margin plus linger, so the next
            // pulse renews it before it expires; for example a 2 s pulse with 1 s linger gives
            // 3.25 s.
            float seconds = Tunables.Of("aura.pulse") + 0.25f
                + (s?.Get(Stat.AuraLingerSeconds) ?? 0f);
            foreach (string id in active)
            {
                AuraDef d;
                if (!defs.TryGetValue(id, out d) || d.Apply == null) continue;
                // GetCharactersInRange adds to the list, so the shared buffer is emptied before
                // each aura.
                near.Clear();
                Character.GetCharactersInRange(src.transform.position, Radius(d, s), near);
                // Allies are measured around the bearer but judged against player p.
                foreach (Character c in near) if (Allied(p, c)) Send(c, id, strength, seconds);
                TimedStatus.Show("Aura." + id, d.Name, string.Format(L.Id("ui.aura.tip",
                    "Aura active around the bearer."), Mathf.RoundToInt(ReserveOf(d, s) * 100f)), d.Icon, 0, false, null, true, false, null);
            }
        }
        /// Сам игрок, приручённый или призванный зверь, либо игрок без обоюдного PvP
        public static bool Allied(Player me, Character c)
        {
            // Other players count unless both have PvP on; non-players must be tamed or summoned
            // and not hostile to me per BaseAI.
            if (c == null || c.IsDead()) return false;
            if (c == me) return true;
            if (c is Player other) return !me.IsPVPEnabled() || !other.IsPVPEnabled();
            return (c.IsTamed() || TamingHunting.IsSummoned(c)) && !BaseAI.IsEnemy(me, c);
        }

        private static void Register()
        {
            // Registers at most once per RPC instance.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZDOID, string, float, float>(Rpc, (sender, id, aura, strength, seconds) =>
                Received(id, aura, strength, seconds));
            registered = ZRoutedRpc.instance;
        }
        private static void Send(Character c, string aura, float strength, float seconds)
        {
            ZNetView nv = c.m_nview;
            if (nv == null || !nv.IsValid()) return;
            // The owner applies directly with no network trip; other clients route the call to the
            // ZDO's owner.
            if (nv.IsOwner()) { Received(c.GetZDOID(), aura, strength, seconds); return; }
            Register();
            ZRoutedRpc.instance?.InvokeRoutedRPC(nv.GetZDO().GetOwner(), Rpc, c.GetZDOID(), aura, strength, seconds);
        }
        private static void Received(ZDOID id, string aura, float strength, float seconds)
        {
            // Drops the call when the ZDOID has no local instance, the target is dead, or the aura
            // is unknown or has no Apply.
            GameObject mv = ZNetScene.instance?.FindInstance(id);
            Character c = mv != null ? mv.GetComponent<Character>() : null;
            AuraDef d;
            if (c == null || c.IsDead() || !defs.TryGetValue(aura, out d) || d.Apply == null) return;
            // Whatever the sender passed, duration is held to 0–30 s and strength to 0–10.
            seconds = Mathf.Clamp(seconds, 0f, 30f);
            d.Apply(c, Mathf.Clamp(strength, 0f, 10f), seconds);
            Mark(c, d, seconds);
        }
        private static void Mark(Character c, AuraDef d, float seconds)
        {
            // Only the owner writes the marker keys.
            ZDO z = c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner() ? c.m_nview.GetZDO() : null;
            if (z != null && ZNet.instance != null) { z.Set(OnKey, d.Id); z.Set(UntilKey, (float)(ZNet.instance.GetTimeSeconds() + seconds)); }
            // The "under an aura" status appears only on the local player, and not while that
            // player runs the same aura itself.
            if (c == Player.m_localPlayer && !active.Contains(d.Id))
                TimedStatus.Show("AuraOn." + d.Id, d.Name, string.Format(L.Id("ui.aura.under",
                    "Under {0}: an ally's aura is on you."), d.Name), d.Icon, seconds, false, null, false, false, null);
        }
        public static Sprite SpriteOf(string id)
        {
            Sprite s;
            // Lookup order: an icon recorded by MarkNative, then a "trinket:<hash>" id resolved
            // via the ObjectDB status effect, then the registered or default icon key.
            if (id != null && nativeIcons.TryGetValue(id, out s)) return s;
            int hash;
            if (id != null && id.StartsWith("trinket:", StringComparison.Ordinal)
                && int.TryParse(id.Substring(8), out hash))
            {
                StatusEffect en = ObjectDB.instance?.GetStatusEffect(hash);
                if (en?.m_icon != null) return en.m_icon;
            }
            return UI.UiKit.IconByKey(IconOf(id));
        }
        public static void MarkNative(Character c, string id, StatusEffect effect, float seconds)
        {
            // A definition made here has no Apply, so Pulse and Received skip it; it serves only
            // for marking and icons.
            if (!defs.ContainsKey(id)) Register(new AuraDef { Id = id, Name = effect.m_name, Icon = "v2:auras" });
            nativeIcons[id] = effect.m_icon;
            Mark(c, defs[id], seconds);
        }
        public static string IconOf(string id) { AuraDef d; return id != null && defs.TryGetValue(id, out d) ? d.Icon : "v2:auras"; }

        /// Блок при втором мастерстве открывает короткое окно усиленных импульсов
        public static void Blocked(Player p)
        {
            StatSet s = S;
            // Needs stats, the second mastery, at least one own or trinket aura, and an elapsed
            // cooldown.
            if (s == null || !s.Has(Stat.MasteryAuras2) || (active.Count == 0 && !TrinketEffects.HasActiveAura) || Time.time < burstReady) return;
            // окно только включается, выключается таймером, не навсегда
            burstUntil = Time.time + Tunables.Of("aura.burst-seconds");
            // The cooldown counts from this block, after Cooldowns.Of adjusts it.
            burstReady = Time.time + Cooldowns.Of(Tunables.Of("aura.burst-cooldown"), Subject.PassiveEffect);
            WaveFx.Play(WaveFx.Cue.AuraPulse, (Bearer() ?? p).GetCenterPoint(), Vector3.up, 1.4f);
            // Forces a pulse on the next tick so the burst starts at once.
            nextPulse = 0f;
            TrinketEffects.RequestPulse();
        }
        /// Кольцо у ног. Радиус наибольшей включённой ауры, цвет первой из них
        private static void ShowRing(Player p)
        {
            // A radius of 0, when no active aura is registered, passes a null bearer to AuraFx.
            float radius = 0f;
            Color colour = Color.white;
            bool first = true;
            StatSet s = S;
            foreach (string id in active)
            {
                AuraDef d;
                if (!defs.TryGetValue(id, out d)) continue;
                radius = Mathf.Max(radius, Radius(d, s));
                if (first) { colour = d.Colour; first = false; }
            }
            AuraFx.Publish(p, radius, colour, radius > 0f ? Bearer() : null);
        }
        /// Тестовая аура. Весит как обычная и проверяет путь к соседям. Регистрируется всегда
        public const string TestId = "test";
        /// <summary>
        /// Built on the first Apply and shared by all targets.
        /// </summary>
        private static SE_Stats testSe;
        public static void EnsureTest()
        {
            // Calling again does nothing once the test aura is registered.
            if (defs.ContainsKey(TestId)) return;
            Register(new AuraDef { Id = TestId, Name = L.Id("ui.aura.test", "Test aura"),
                BaseReserve = 0.50f, Radius = 6f, Colour = new Color(0.50f, 1.00f, 0.70f),
                Apply = (c, strength, seconds) =>
                {
                    // один бафф на цель, каждый импульс продлевает его
                    if (testSe == null) { testSe = StatusTemplates.New<SE_Stats>("PT_AuraTest");
                        testSe.m_name = L.Id("ui.aura.test", "Test aura");
                        testSe.m_icon = UI.UiKit.IconByKey("v2:auras"); }
                    // Reuses the effect found by name hash, so pulses renew one buff rather than
                    // stacking.
                    SE_Stats cur = c.GetSEMan().GetStatusEffect(testSe.NameHash()) as SE_Stats;
                    if (cur == null) cur = c.GetSEMan().AddStatusEffect(testSe, true) as SE_Stats;
                    if (cur == null) return;
                    cur.m_ttl = seconds; cur.ResetTime();
                    // Regen multiplier 1 + 0.25 × strength; strength 2 gives 1.5.
                    cur.m_healthRegenMultiplier = 1f + 0.25f * strength;
                } });
        }
        
        /// <summary>
        /// Shutdown does not clear this registry.
        /// </summary>
        private static readonly Dictionary<string, AuraDef> defs = new Dictionary<string, AuraDef>();
        /// <summary>
        /// Order matters: ShowRing takes its colour from the first registered entry.
        /// </summary>
        private static readonly List<string> active = new List<string>();
        private static readonly List<Character> near = new List<Character>();
        /// иконки чужих баффов, отмеченных как ауры
        private static readonly Dictionary<string, Sprite> nativeIcons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Definition of one aura; Apply receives target, strength and duration in seconds.
        /// </summary>
        public sealed class AuraDef
        {
            public string Id, Name;
            public string Icon = "v2:auras";
            public float BaseReserve = 0.25f, Radius = 6f;
            public Color Colour = new Color(0.55f, 0.75f, 1f);
            public Action<Character, float, float> Apply;   // цель, сила, сколько секунд держаться
            public bool Damaging;
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Death stops every aura; a copy is iterated because Stop removes items from the
                // list.
                if (__instance.IsDead()) { if (active.Count > 0) foreach (string id in active.ToArray()) Stop(id); return; }
                // The ring is drawn here only while TrinketEffects reports no active aura.
                if (!TrinketEffects.HasActiveAura) ShowRing(__instance);
                if (Time.time < nextPulse) return;
                nextPulse = Time.time + Tunables.Of("aura.pulse");
                Pulse(__instance);
            }
        }
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ExitWorld
        {
            /// <summary>
            /// Resets per-world state; the RPC registration is redone on the next spawn.
            /// </summary>
            private static void Prefix() { active.Clear(); registered = null; nativeIcons.Clear();
                nextPulse = burstReady = burstUntil = 0f; }
        }
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Spawn
        {
            private static void Postfix(Player __instance)
            { if (__instance == Player.m_localPlayer) { active.Clear(); Register(); EnsureTest(); } }
        }
    }
}
