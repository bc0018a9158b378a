/*
 * Shares experience between nearby players over one routed RPC. Kills are split locally by the
 * number of living players in reach, while combat blows build up in pending and Tick sends them as
 * one batch after FlushEvery seconds. Send packs position, amount, source and boss flag into a
 * semicolon-separated payload. OnAward parses it, drops it when this player is out of reach, and
 * caps it by a per-sender purse before adding XP. Register has to run once ZRoutedRpc exists, and
 * again whenever that instance is replaced.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SharedXp
    {
        private const string Rpc = "PassiveTree_Xp";
        /// <summary>
        /// The instance the handler was last registered on, so the same one never gets a second
        /// registration.
        /// </summary>
        private static ZRoutedRpc registeredOn;
        // Blows are summed and sent together once every FlushEvery seconds.
        private const float FlushEvery = 2f;
        /// <summary>
        /// A flushAt of zero means no batch is waiting.
        /// </summary>
        private static float pending, flushAt;
        /// <summary>
        /// Left is the amount still drawable and When the time of the last draw; a default When of
        /// zero marks a sender never seen.
        /// </summary>
        private struct Purse { public float Left, When; }
        private static readonly Dictionary<long, Purse> purses = new Dictionary<long, Purse>();
        /// <summary>
        /// Multiples of the XP to the next level: the purse holds three times it and refills half
        /// of it per second.
        /// </summary>
        private const float PurseMax = 3f, PurseFill = 0.5f;
        public static bool On { get { return Plugin.ShareXp.Value && Plugin.ShareXpRadius.Value > 0f; } }
        /// <summary>A boss kill is shared over a wider radius.</summary>
        private const float BossReach = 2.5f;
        /// <summary>Splits a kill's amount between the living players within reach of it, and returns one share.</summary>
        public static float LocalShare(float amount, Vector3 at, bool boss = false)
        {
            // With sharing off the whole amount goes to the killer.
            if (!On || amount <= 0f) return amount;
            float r = Plugin.ShareXpRadius.Value * (boss ? BossReach : 1f);
            float r2 = r * r;
            int n = 0;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && (p.transform.position - at).sqrMagnitude <= r2) n++;
            // Max(1, n) keeps the division valid when nobody is in reach. Example: 90 XP with
            // three players in reach gives 30.
            return amount / Mathf.Max(1, n);
        }

        public static void Register()
        {
            var z = ZRoutedRpc.instance;
            if (z == null || z == registeredOn) return;
            z.Register<string>(Rpc, OnAward);
            registeredOn = z;
        }

        public static void Kill(float amount, string source, Vector3 at, bool boss = false) { Send(amount, source, at, boss); }

        /// <summary>A kill an ally made. This player takes its share when within reach, and the share is broadcast.</summary>
        public static void AllyKill(float amount, string source, Vector3 at, bool boss = false)
        {
            var me = Player.m_localPlayer;
            if (me == null || amount <= 0f) return;
            // Unlike LocalShare, this reach falls back to 40 when the radius is zero, so a nearby
            // ally kill still pays with sharing off; Send then sends nothing.
            var r = Reach(boss);
            var at2 = LocalShare(amount, at, boss);
            if (!me.IsDead() && (me.transform.position - at).sqrMagnitude <= r * r) Progress.Current?.AddXp(at2, source, true, at, false, "убийства");
            // The divided share is broadcast, not the full amount.
            Send(at2, source, at, boss);
        }

        private static float Reach(bool boss)
        {
            // Example: radius 30 for a boss gives 75.
            return (Plugin.ShareXpRadius.Value > 0f ? Plugin.ShareXpRadius.Value : 40f) * (boss ? BossReach : 1f);
        }

        public static void Blow(float amount)
        {
            if (!On || amount <= 0f) return;
            pending += amount;
            // Only the first blow starts the timer; later ones join the same batch.
            if (flushAt <= 0f) flushAt = Time.time + FlushEvery;
        }

        public static void Tick()
        {
            if (flushAt <= 0f || Time.time < flushAt) return;
            // The batch is cleared before sending, so it is lost when there is no local player.
            float a = pending; pending = 0f; flushAt = 0f;
            var me = Player.m_localPlayer;
            if (me != null) Send(a, null, me.transform.position);
        }

        private static void Send(float amount, string source, Vector3 at, bool boss = false)
        {
            if (!On || amount <= 0f) return;
            if (Player.m_localPlayer == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            if (ZNet.instance.GetPeers().Count == 0) return; // singleplayer, nobody to send it to
            // Invariant culture keeps '.' as the decimal sign for every receiver. An empty source
            // marks combat rather than a kill.
            string p = string.Join(";",
                at.x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                at.y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                at.z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                amount.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                source ?? "",
                boss ? "1" : "0");
            // Target 0 addresses every peer; OnAward drops this client's own copy by sender id.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, p);
        }


        // Caps what one sender can hand this player: a purse sized by the XP to the next level that refills
        // over time. Purses idle for five minutes are dropped once there are many of them.
        private static float Draw(long sender, float want, float level)
        {
            // Example: 100 XP to the next level gives a purse of 300 that refills 50 per second.
            float max = Mathf.Max(1f, level * PurseMax);
            float rate = Mathf.Max(1f, level * PurseFill);
            Purse p;
            purses.TryGetValue(sender, out p);
            // A new sender starts with a full purse; otherwise it refills for the time since the
            // last draw, up to max.
            float left = p.When <= 0f ? max : Mathf.Min(max, p.Left + (Time.time - p.When) * rate);
            float take = Mathf.Min(want, left);
            purses[sender] = new Purse { Left = left - take, When = Time.time };
            // Past 64 purses, any idle for over 300 seconds are removed.
            if (purses.Count > 64) foreach (var k in Array.ConvertAll(new List<KeyValuePair<long, Purse>>(purses).FindAll(e => Time.time - e.Value.When > 300f).ToArray(), e => e.Key)) purses.Remove(k);
            return take;
        }
        private static void OnAward(long sender, string payload)
        {
            if (!On || string.IsNullOrEmpty(payload)) return;
            var me = Player.m_localPlayer;
            if (me == null || Progress.Current == null) return;
            // This client's own broadcasts were already applied locally.
            if (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id) return;
            var f = payload.Split(';');
            // The boss field is optional, so five fields are enough.
            if (f.Length < 5) return;
            float x, y, z, amount;
            if (!float.TryParse(f[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                || !float.TryParse(f[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)
                || !float.TryParse(f[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z)
                || !float.TryParse(f[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out amount))
                return;
            if (amount <= 0f) return;
            string src = f[4];
            bool fromKill = !string.IsNullOrEmpty(src);
            // A boss kill reaches further.
            bool boss = f.Length > 5 && f[5] == "1";
            // This uses the configured radius with no fallback, matching the On check above.
            float r = Plugin.ShareXpRadius.Value * (boss ? BossReach : 1f);
            Vector3 pos = new Vector3(x, y, z);
            if ((me.transform.position - pos).sqrMagnitude > r * r) return;
            // Capped by what this sender's purse still holds.
            amount = Draw(sender, amount, Progress.Current.XpToNext);
            // Leftovers of 0.01 or less after capping are ignored.
            if (amount <= 0.01f) return;
            // Kill XP keeps its source; blows are added without one.
            Progress.Current.AddXp(amount, fromKill ? src : null, fromKill, pos, false, fromKill ? "убийства" : "бой");
        }
    }
}
