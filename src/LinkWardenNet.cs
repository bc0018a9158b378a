using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Publishes which warden rules the local player bears as flags on his own ZDO. It
    // also routes the requests for those rules to the machine that owns the bearer.
    public static class LinkWardenNet
    {
        /// <summary>
        /// Bit flags; both may be held at once and are combined with OR.
        /// </summary>
        public const int Spectral = 1;
        public const int LastThread = 2;

        private static StatSet S => Progress.Current?.Stats;

        public static int Own()
        {
            StatSet stats = S;
            if (stats == null) return 0;
            // Example: both stats held gives 1 | 2 = 3.
            return (stats.Has(Stat.LinkSpectralWeapon) ? Spectral : 0)
                 | (stats.Has(Stat.LinkUnbroken) ? LastThread : 0);
        }

        // The ZDO key that carries the flags.
        private static readonly int Key = "pt.linkwarden.flags.v1".GetStableHashCode();
        /// <summary>
        /// -1 is never a valid flag set, so the first check after a spawn always writes.
        /// </summary>
        private static int published = -1;

        public static int Of(Player donor)
        {
            if (donor == null) return 0;
            // The local player is read from his stats directly, so it never lags behind his own
            // ZDO.
            if (donor == Player.m_localPlayer) return Own();
            ZDO zdo = donor.m_nview != null && donor.m_nview.IsValid() ? donor.m_nview.GetZDO() : null;
            if (zdo == null) return 0;
            // Remote players are read from what their ZDO has published.
            return zdo.GetInt(Key, 0);
        }

        // The first living linked donor of this rule, the ally himself aside.
        public static Player Bearer(Character ally, int rule)
        {
            if (ally == null) return null;
            // Order follows DonorsOf; when several donors hold the rule, only the first living one
            // bears it.
            foreach (System.ValueTuple<Player, AllyLinks.Packet> d in AllyLinks.DonorsOf(ally))
            {
                Player p = d.Item1;
                // A dead donor is skipped even if his published flags have not yet dropped to 0.
                if (p != null && p != ally && ! p.IsDead() && (Of(p) & rule) != 0) return p;
            }
            return null;
        }

        // True only while this machine holds a bond to the given target.
        public static bool LinkedByMe(ZDOID id)
        {
            // Checks this machine's bonds, so the bearer's side decides whether the link still
            // stands.
            foreach (AllyLinks.Bond b in AllyLinks.Bonds) if (b.Target == id) return true;
            return false;
        }

        // Registered once per routed RPC instance.
        public static void Register()
        {
            // Registering again on the same instance is skipped; a new instance after a reconnect
            // registers afresh.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register("PT_LinkSpectral",
                delegate (long sender, ZDOID ally, ZDOID target) { LinkWardenSpectral.Asked(sender, ally, target); });
            ZRoutedRpc.instance.Register("PT_LinkLastThread",
                delegate (long sender, float amount, ZDOID ally) { LinkWardenLastThread.Asked(sender, amount, ally); });
            registered = ZRoutedRpc.instance;
        }
        /// <summary>
        /// Cleared on shutdown so the next session's instance registers again.
        /// </summary>
        private static ZRoutedRpc registered;
        private static float next;

        // Routed to the machine that owns the bearer.
        public static void Send(Player bearer, string rpc, params object[] args)
        {
            // Ensures this machine can also answer, even before the first publish tick.
            Register();
            ZDO zdo = bearer != null && bearer.m_nview != null && bearer.m_nview.IsValid() ? bearer.m_nview.GetZDO() : null;
            if (zdo == null || ZRoutedRpc.instance == null) return;
            // Sent to the bearer's owner, which is where his stats and bonds live.
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), rpc, args);
        }

        // Only the owner of a character may ask on its behalf.
        public static bool SentByOwner(long sender, Character c)
        {
            ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            // Compared with the ZDO's current owner, so a request sent just before ownership moved
            // is dropped.
            return zdo != null && zdo.GetOwner() == sender;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        private static class Publish
        {
            static bool Prepare() => true;

            private static void Postfix(Player __instance)
            {
                // Each machine publishes only for its own player.
                if (__instance != Player.m_localPlayer) return;

                // Registration is checked once a second.
                if (Time.time >= next)
                {
                    next = Time.time + 1f; Register();
                }

                // The flags are written only when they change; a dead player publishes none.
                ZNetView nv = __instance.m_nview;
                if (nv == null || ! nv.IsValid() || ! nv.IsOwner()) return;
                int value = __instance.IsDead() ? 0 : Own();
                // Cached so an unchanged value writes nothing to the ZDO each physics step.
                if (value == published) return;
                published = value;

                ZDO zdo = nv.GetZDO();
                // The ZDO is compared too, so a value already stored is not rewritten.
                if (zdo.GetInt(Key, 0) != value) zdo.Set(Key, value);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Spawn
        {
            static bool Prepare() => true;
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    // Forces a registration check and a fresh publish on the next tick after
                    // spawning.
                    Register(); next = 0f; published = -1;
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class Exit
        {
            static bool Prepare() => true;
            /// <summary>
            /// Queued shots and cooldowns belong to the session that ends here.
            /// </summary>
            private static void Prefix() { registered = null; LinkWardenSpectral.Reset(); }
        }
    }
}
