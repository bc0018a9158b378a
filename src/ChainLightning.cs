using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

// Chain Lightning: a hit by the local player may leap on to the nearest other enemies as lightning, for
// `chain.damage` of the hit that landed, within `chain.range` of each other. How many enemies it reaches
// starts at `chain.targets` and grows with Limit and the chain chance rows. The chance to cast comes from
// the weapon's own chain and the player's EikthyrChainChance.
public static class ChainLightning
{
    public const string Term = "perk:chain-lightning";

    private static readonly Color Core = new Color(0.75f, 0.90f, 1.00f, 1f);
    private static readonly Color Edge = new Color(0.45f, 0.70f, 1.00f, 0.85f);

    public static float Share => Mathf.Max(0f, Tunables.Of("chain.damage"));
    public static float Range => Mathf.Max(1f, Tunables.Of("chain.range"));

    // How many enemies a chain reaches, read from the attacker's stats.
    public static int Targets(StatSet s, bool roll = false)
    {
        return Targets(s, Mathf.RoundToInt(Tunables.Of("chain.targets")), roll);
    }

    public static int Targets(StatSet s, int baseTargets, bool roll)
    {
        var read = Subjects.Of(Subject.ChainLightning).Require(Subject.ChainLightning, Subject.None);
        float count = Mathf.Max(0f, s?.Get(Stat.ProjectileChainChance, read) ?? 0f);

        // At least one target. With roll set, the chain chance becomes extra targets through
        // Overflow; otherwise Discrete.Count is used.
        return Mathf.Max(1, baseTargets + Mathf.FloorToInt(s?.Flat(Stat.Limit, read) ?? 0f)
            + (roll ? ProjectileMods.Overflow(count) : Discrete.Count(count)));
    }

    public static float ChanceFor(ItemDrop.ItemData weapon, bool secondary, StatSet s)
    {
        // The weapon's chain chance and EikthyrChainChance add together, so their sum can pass 1.
        return WeaponProcs.Chain(weapon, secondary) + (s?.Get(Stat.EikthyrChainChance) ?? 0f);
    }

    public static string Describe(StatSet s)
    {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            L.Id("perk.chain-lightning.text", "Leaps from the struck enemy to the nearest other enemy, then on, up to {0} enemies "
            + "within {1} m of each other. Each is struck for {2} of the damage of the hit that cast it, as lightning damage: your lightning and shock modifiers apply.\n\n"
            + "Scales with: Limit (Chain Lightning) - more enemies; lightning damage and shock rows; chance to cast sums from the weapon and every other source."),
            "<color=#e8c06a>" + Targets(s) + "</color>",
            "<color=#e8c06a>" + Range.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "</color>",
            "<color=#e8c06a>" + Mathf.RoundToInt(Share * 100f) + "%</color>");
    }

    public static void EnsureTerm()
    {
        Wiki.Ensure(Term, L.Id("perk.chain-lightning.name", "Chain Lightning"), Describe(Progress.Current?.Stats));
    }

    public static string Link(string word)
    {
        EnsureTerm();
        return "<link=\"" + Term + "\">" + word + "</link>";
    }

    private static readonly List<Character> near = new List<Character>();

    private static bool Enemy(Character c, Player me)
    {
        return c != null && c != me && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && BaseAI.IsEnemy(me, c);
    }

    // Every damage type the hit carries, summed.
    private static float Raw(HitData.DamageTypes d)
    {
        return d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
    }

    public static void CastAt(Character first, Player me, float dmg, int targets)
    {
        if (first == null || me == null || dmg <= 0f || !Enemy(first, me)) return;

        // A bolt drawn down onto the struck enemy from above.
        Show(first.GetCenterPoint() + Vector3.up * 14f, first.GetCenterPoint());

        var h = new HitData();
        h.m_damage.m_lightning = dmg;
        h.m_point = first.GetCenterPoint();
        h.m_dir = Vector3.down;
        h.SetAttacker(me);
        // While `ours` is set, the hit this deals does not cast another chain.
        ours = true;
        // ours is cleared in finally, so an exception thrown inside Damage cannot leave later hits
        // unable to chain.
        try { first.Damage(h); Struck++; } finally { ours = false; }

        Casts++;

        // The first enemy has already been struck, so only targets − 1 leaps remain.
        if (targets > 1) Cast(first, me, dmg, targets - 1);
    }

    private static void Cast(Character from, Player me, float dmg, int targets)
    {
        // Each enemy is struck at most once per chain, including the one it starts from.
        var struck = new HashSet<Character> { from };
        var from2 = from;
        float r2limit = Range;

        for (int i = 0; i < targets; i++)
        {
            Character pick = null;
            // Only candidates strictly closer than the range can win; each leap is measured from
            // the last enemy struck, not from the first.
            float best = r2limit * r2limit;

            near.Clear();
            // near is a shared buffer, cleared before every query.
            AreaReach.InRange(from2.transform.position, r2limit, near);
            foreach (var c in near)
            {
                if (struck.Contains(c) || !Enemy(c, me)) continue;
                float d = (c.transform.position - from2.transform.position).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                pick = c;
            }

            if (pick == null) break;

            Show(from2.GetCenterPoint(), pick.GetCenterPoint());

            var h = new HitData();
            h.m_damage.m_lightning = dmg;
            h.m_point = pick.GetCenterPoint();
            h.m_dir = (pick.transform.position - from2.transform.position).normalized;
            h.SetAttacker(me);
            ours = true;
            try { pick.Damage(h); Struck++; } finally { ours = false; }

            struck.Add(pick);
            from2 = pick;
        }
    }

    // Counters of casts and of enemies struck.
    public static int Casts;
    public static int Struck;

    private const string Rpc = "PT_ChainBolt";
    [ThreadStatic] private static bool ours;

    // The bolt goes out to every client to draw; a headless server draws nothing.
    private static ZRoutedRpc registered;

    public static bool Ours => ours;

    private static void Register()
    {
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        registered = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<Vector3, Vector3>(Rpc, (_, a, b) =>
        {
            if (!Env.Headless) Smite.DrawBolt(a, b, Core, Edge, 0.18f, 0.08f);
        });
    }

    private static void Show(Vector3 a, Vector3 b)
    {
        Register();
        if (ZRoutedRpc.instance != null)
        {
            // Target 0 sends to everyone, so every client draws the bolt. Local drawing below
            // happens only when no routed RPC exists.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, a, b);
            return;
        }

        if (!Env.Headless) Smite.DrawBolt(a, b, Core, Edge, 0.18f, 0.08f);
    }

    public static string Last = "";
    // While set (by the self-test), Last keeps its whole trail instead of only what is under 300 characters.
    public static bool KeepLast;

    // After a hit the local player lands on an enemy, roll the chance to chain from it.
    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class OnHit
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            // Hits dealt by this chain or by the other effects' own hits are ignored, so they
            // cannot start a chain of their own.
            if (ours || Immobilize.Ours || BossSigilPowers.Ours || Gems.GemHits.Ours || hit == null || Phantoms.Is(hit)) return;

            var me = Player.m_localPlayer;
            if (me == null || hit.GetAttacker() != me || !Enemy(__instance, me)) return;

            var s = Progress.Current?.Stats;
            float chance = ChanceFor(me.GetCurrentWeapon(), CriticalHits.IsAlternative(hit), s);

            if (chance <= 0f) return;

            // A chance above 1 can give several casts; for example, 1.4 always gives at least one.
            int casts = ProjectileMods.Overflow(chance);
            // The share of every damage type in the hit, as lightning; for example, 100 damage
            // with a 0.3 share gives 30.
            float dmg = Raw(hit.m_damage) * Share;
            if (dmg <= 0f) return;

            // A debug trail of the latest hits. The older text is kept only while it is under 300
            // characters.
            Last = __instance.m_name + "#" + __instance.GetInstanceID()
                 + " skill " + hit.m_skill + " dmg " + Raw(hit.m_damage).ToString("0.#")
                 + (KeepLast || Last.Length < 300 ? " | " + Last : "");

            // At most four casts per hit, whatever the chance. Each also counts in Casts, on top
            // of the count kept by CastAt.
            for (int i = 0; i < casts && i < 4; i++)
            {
                Cast(__instance, me, dmg, Targets(s, true));
                Casts++;
            }
        }
    }
}
