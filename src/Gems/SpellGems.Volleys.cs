/*
 * Lets projectiles carry echo and burst effects. Carry attaches an EchoShot holding the casting
 * node's mods in a weak table, and CarryOn copies it to split children. On impact, the OnHit
 * prefix sets echoFlight and flyingMods for boarding shots. The postfix strikes an echo copy at an
 * enemy target and bursts at the hit point, and the finalizer restores the flags. A bolt about to
 * expire bursts where it is. Harvest routes a consume request to the unit's owner by routed RPC
 * and credits the bonus only when the reply arrives.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems;

public static partial class GemHits
{
    // One burst per bolt, whatever ends it: an impact, or running out of time.
    internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Projectile, EchoShot>
        echoes = new();
    /// <summary>
    /// Diagnostic text rebuilt on each impact of a carried projectile.
    /// </summary>
    public static string LastImpact = "";
    public static int Bursts;

    /// <summary>
    /// Carry always sets Board false and CarryOn copies the parent's value; only true makes an
    /// impact set echoFlight. Burst turns true at the first burst attempt, so a bolt bursts at most
    /// once.
    /// </summary>
    internal sealed class EchoShot
    {
        public float BurstShare;
        public float BurstRadius;
        public SupportMods Mods;   // the CASTING node's rows - an echo can land much later, after that node is gone
        public bool Burst;
        public bool Board = true;
    }

    /// <summary>
    /// Base radius from the catalog, times the area factor for projectile and area subjects plus
    /// the skill, times one plus the clamped blast radius: 3 × 1.2 × 1.25 = 4.5.
    /// </summary>
    internal static float BurstRadius(Node e)
    {
        StatSet rows = SkillReach.Rows(e);
        Subjects subjects = Subjects.Of(new[] { Subject.Projectile, Subject.Area });
        SkillReach.AddSkill(ref subjects, e?.Def);
        int scope = GemScope.Enter(e);
        try
        {
            return GemCatalog.Find("ailment-burst").P("radius") * Blasts.AreaFactor(rows, subjects)
                * (1f + StatText.Clamp(Stat.BlastRadiusPct, rows?.Get(Stat.BlastRadiusPct) ?? 0f));
        }
        finally
        {
            GemScope.Leave(scope);
        }
    }

    public static void Carry(Projectile pr, Node e)
    {
        // Only shooting spells with a positive burst or echo share are carried.
        if (pr == null || e?.Def == null || e.Mods == null || !SkillReach.Shoots(e.Def)) return;
        SupportMods m = e.Mods;
        if (m.BurstShare <= 0f && m.EchoShare <= 0f) return;
        // The first carry wins; a later one is ignored.
        if (echoes.TryGetValue(pr, out _)) return;
        // The radius is fixed at cast time, so later changes to the node do not move it.
        echoes.Add(pr, new EchoShot
        {
            BurstShare = m.BurstShare,
            BurstRadius = m.BurstShare > 0f ? BurstRadius(e) : 0f,
            Mods = m,
            Board = false
        });
        Carried++;
    }

    // A shot that splits hands its echo on to what it spawns.
    internal static void CarryOn(Projectile parent, Projectile child)
    {
        // A child that already carries an echo keeps its own.
        if (parent == null || child == null || !echoes.TryGetValue(parent, out EchoShot from) || echoes.TryGetValue(child, out _)) return;
        echoes.Add(child, new EchoShot
        {
            BurstShare = from.BurstShare,
            BurstRadius = from.BurstRadius,
            Mods = from.Mods,
            Board = from.Board
        });
        Carried++;
    }

    private static void Burst(Projectile pr, Vector3 at)
    {
        if (pr == null || !echoes.TryGetValue(pr, out EchoShot sh) || sh.Burst || sh.BurstShare <= 0f) return;
        // Set before the owner check, so no client tries again for this bolt.
        sh.Burst = true;
        var me = Player.m_localPlayer;
        if (me == null || pr.m_owner != me) return;
        // Each enemy that Volleys.Strike admits takes the projectile damage times BurstShare, so
        // 200 at 0.25 gives 50.
        var d = pr.m_damage; d.Modify(sh.BurstShare);
        WaveFx.Area(WaveFx.Cue.ShardBurst, at, Vector3.up, sh.BurstRadius);
        var shot = Volleys.Of(pr);
        foreach (var u in GemRuntime.EnemiesNear(at, sh.BurstRadius, me))
            if (Volleys.Strike(shot, u)) DealCopy(u, me, d, at, sh.Mods);
        Bursts++;
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static class EchoHit
    {
        private static void Prefix(Projectile __instance, Collider collider, out (bool, SupportMods) __state)
        {
            // Saved first, so the finalizer can restore the outer flags whatever happens below.
            __state = (echoFlight, flyingMods);
            if (__instance == null || !echoes.TryGetValue(__instance, out EchoShot sh)) return;
            if (sh.Board)
            {
                echoFlight = true;
                flyingMods = sh.Mods;
            }
            Impacts++;
            GameObject hitObject = collider != null ? Projectile.FindHitObject(collider) : null;
            LastImpact = string.Format("{0} (layer {1}), object {2}, carried {3:0.#}",
                collider != null ? collider.name : "none",
                collider != null ? LayerMask.LayerToName(collider.gameObject.layer) : "-",
                hitObject != null ? hitObject.name : "none",
                __instance.m_damage.GetTotalDamage());
        }

        private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            if (__instance != null && echoes.TryGetValue(__instance, out _))
                LastImpact += string.Format(", hit counted {0}", __instance.m_didHit);
            // An echo needs a positive EchoShare, a collider, the local player as owner and an
            // enemy character as target; 100 damage at 0.3 echoes 30.
            if (__instance != null && echoes.TryGetValue(__instance, out EchoShot sh) && sh.Mods != null && sh.Mods.EchoShare > 0f && collider != null)
            {
                Player me = Player.m_localPlayer;
                GameObject hitObject = Projectile.FindHitObject(collider);
                Character target = hitObject != null ? hitObject.GetComponent<Character>() : null;
                if (me != null && __instance.m_owner == me && target != null && GemRuntime.Enemy(target, me))
                {
                    var d = __instance.m_damage; d.Modify(sh.Mods.EchoShare);
                    SpellGems.EchoStrike(me, target, d, sh.Mods);
                }
            }
            // Only a counted hit bursts here; a bolt that misses is left to the timeout path.
            if (__instance == null || !__instance.m_didHit) return;
            Burst(__instance, hitPoint);
        }

        private static void Finalizer((bool, SupportMods) __state)
        {
            // The finalizer runs even if OnHit throws, so echoFlight is never left set to make
            // later hits count as ours.
            echoFlight = __state.Item1;
            flyingMods = __state.Item2;
        }
    }

    // A bolt that runs out of time without hitting bursts where it is.
    [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    private static class EchoTimeOut
    {
        private static void Prefix(Projectile __instance)
        {
            // Acts on the last physics step before expiry: with a 0.02 step, ttl 0.015 bursts and
            // ttl 0.03 waits.
            if (__instance == null || __instance.m_didHit || __instance.m_ttl <= 0f || __instance.m_ttl > Time.fixedDeltaTime) return;
            if (!echoes.TryGetValue(__instance, out EchoShot sh) || sh.Burst || sh.BurstShare <= 0f) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the network owner bursts, and Burst itself deals damage only for the local
            // owner.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            Burst(__instance, __instance.transform.position);
        }
    }
}

// ===================== Harvest across clients =====================
//
//   Only the owner of a unit can change its ailments. A HARVEST THEREFORE
// ASKS THE OWNER to consume one and answers with the fact, and this client
// counts the harvest only when that fact arrives.

public static partial class GemHits
{
    internal static class Harvest
    {
        private const string AskRpc = "PT_GemHarvest";
        private const string DoneRpc = "PT_GemHarvested";
        /// <summary>
        /// The routed RPC instance the handlers sit on; a new instance gets them registered again.
        /// </summary>
        private static ZRoutedRpc registered;

        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            // Owner side: consumes one ailment and answers the asker with whether it worked.
            ZRoutedRpc.instance.Register<ZDOID>(AskRpc, (long sender, ZDOID id) =>
            {
                bool ok = Consume(ZNetScene.instance?.FindInstance(id)?.GetComponent<Character>());
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, DoneRpc, id, ok);
            });
            ZRoutedRpc.instance.Register<ZDOID, bool>(DoneRpc, (long sender, ZDOID id, bool ok) => Done(id, ok));
        }

        /// <summary>
        /// Queues the key, bonus and time per unit, then resolves at once when this client owns the
        /// unit, or sends the request to the ZDO owner.
        /// </summary>
        internal static void Ask(Character c, (Node spell, int target) key, float more)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
            ZDOID id = c.GetZDOID();
            HarvestsAsked++;
            if (!waiting.TryGetValue(id, out var list)) waiting[id] = list = new();
            // A shipment the reply never reached must not swallow this one.
            list.RemoveAll(x => Time.time - x.Item3 > 5f);
            list.Add((key, more, Time.time));
            if (c.m_nview.IsOwner()) { Done(id, Consume(c)); return; }
            Register();
            ZRoutedRpc.instance?.InvokeRoutedRPC(c.m_nview.GetZDO().GetOwner(), AskRpc, id);
        }

        private static void Done(ZDOID id, bool ok)
        {
            // A reply clears every pending entry for the unit; a false reply discards them all.
            if (!waiting.TryGetValue(id, out var list)) return;
            waiting.Remove(id);
            if (ok) foreach (var (key, more, _) in list) Harvested(key, more);
        }

        // Owner-side. Consumes one damaging ailment still on the unit, picked
        // at random: a bleed closes its wound, poison or burning spends all of
        // its packets.
        private static bool Consume(Character c)
        {
            if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsOwner()) return false;
            kinds.Clear();
            if (DamagingAilments.PacketsLeft(c, Subject.Poisoning) > 0f) kinds.Add(Subject.Poisoning);
            if (DamagingAilments.PacketsLeft(c, Subject.Burning) > 0f) kinds.Add(Subject.Burning);
            if (Combat.WoundLeft(c) > 0f) kinds.Add(Subject.Bleeding);
            if (kinds.Count == 0) return false;
            // Random.Range with int bounds excludes the upper bound, so each present kind is
            // equally likely.
            Subject pick = kinds[Random.Range(0, kinds.Count)];
            if (pick == Subject.Bleeding) Combat.CloseWound(c);
            else DamagingAilments.Consume(c, pick, DamagingAilments.PacketsLeft(c, pick));
            return true;
        }

        private static readonly Dictionary<ZDOID, List<((Node, int), float, float)>> waiting = new();
        /// <summary>
        /// Reused buffer, cleared on each call.
        /// </summary>
        private static readonly List<Subject> kinds = new();

        // Registers the handlers once the local player is in a world.
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Spawn
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Register();
            }
        }
    }

    internal static void Harvested((Node spell, int target) key, float more)
    {
        // A key already pruned from dotSeen gets no bonus. A new grant replaces the old one rather
        // than adding to it.
        if (!dotSeen.ContainsKey(key)) return;
        harvested[key] = more;
        HarvestsDone++;
    }
}
