/*
 * Casting a sceptre spell picks a main target (the first hostile character struck, else the
 * nearest hostile near a point 2.5 units ahead of the caster) and fires a bolt and an area burst
 * there. It then adds extra strikes, either all on the main target under Focus Fire or spread over
 * other hostiles nearby. Each strike point is sent through one routed RPC to every client, and
 * each client draws its own bolt and plays prefab effects tuned by the glow and volume tunables.
 * Weapon hits fire their own smaller bolts through CastBy. Several helpers share one static buffer
 * of characters, and a CastBudget is in force while a cast's strikes run.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree;

// Casting a sceptre spell calls a strike down where the strike falls, and every lit strike another
// around it - each a bolt, a burst and a thunderclap.  The bolts are shown for every player, the
// cosmetics built from prefabs they already have, and their sound follows the configured volume.
public static partial class Smite
{
    private const string Rpc = "PT_SmiteBolt";

    /// <summary>
    /// Every burst pushes these tags around its damage, so DirectArea and other hit-context checks
    /// can recognise a smite hit.
    /// </summary>
    internal const HitTag Tags = HitTag.Strike | HitTag.Area | HitTag.SpellGem | HitTag.Smite;

    // Extra strikes added to every cast, for tests that need a specific number of strikes.
    public static int TestTargets;

    // The instance the RPC was registered on; a new instance needs it registered again.
    private static ZRoutedRpc registeredOn;

    // One RPC per impact point rather than one RPC carrying them all.
    private static void Register()
    {
        ZRoutedRpc r = ZRoutedRpc.instance;
        // Registering twice on the same routing instance is avoided; a fresh instance (for example
        // after reconnecting) fails the reference check and gets the handler again.
        if (r == null || ReferenceEquals(r, registeredOn)) return;
        r.Register<Vector3>(Rpc, (_, at) => Show(at));
        registeredOn = r;
    }

    private static void Send(Vector3 at)
    {
        // Every point is recorded before it is sent, so TestPoints lists strikes in firing order
        // even when no network exists.
        TestPoints.Add(at);
        Register();
        // Without a routing instance the bolt is shown only locally, so single-process tests still
        // see it.
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, at);
        else Show(at);
    }

    // A single bolt at a point, shown for everybody.
    public static void Strike(Vector3 at) => Send(at);

    // The cast, as its own event.  `struck` is the targets the cast actually hit: the main target is
    // the first hostile one of them.
    public static void Cast(Player p, ItemDrop.ItemData weapon, List<Character> struck)
        => Cast(p, weapon, weapon == null ? default : Sceptres.ElementalOf(weapon.GetDamage()), struck);

    // `damage` is the cast's; a cast without a weapon passes no damage at all.
    public static void Cast(Player p, ItemDrop.ItemData weapon, HitData.DamageTypes damage, List<Character> struck)
    {
        if (p == null || p.IsDead()) return;
        // Only the local caster resets the attack series, which keeps Series.CurrentAttack, read
        // later for the critical budget, tied to this cast.
        if (p == Player.m_localPlayer) Series.Reset();
        TestPoints.Clear();
        _ = Progress.Current?.Stats;

        Character main = null;
        foreach (Character c in struck)
            if (HitBuilder.Hostile(p, c)) { main = c; break; }

        // The fallback aim point is 2.5 units in front of the caster, passed through Ground before
        // use.
        Fire(p, weapon, damage, main, Ground(p.transform.position + p.transform.forward * 2.5f));
    }

    // A cast with nothing to strike still has a place for its bolts: the caster is aiming at it.
    public static void CastAt(Player p, ItemDrop.ItemData weapon, HitData.DamageTypes damage, Vector3 point)
    {
        if (p == null || p.IsDead()) return;
        TestPoints.Clear();
        // Unlike Cast, this path does not reset the series, and it has no struck list, so Fire
        // looks for the nearest hostile around the point.
        Fire(p, weapon, damage, null, Ground(point));
    }

    // Gear's smite effects are its own. A bolt falls where the weapon struck, and the weapon's extra
    // strikes fan out across enemies within a short radius of the impact.
    internal static void CastBy(Character blade, ItemDrop.ItemData weapon, HitData.DamageTypes damage, Vector3 point)
    {
        Vector3 at = Ground(point);
        Skills.SkillType skill = weapon.m_shared.m_skillType;
        BladeBolt(blade, damage, skill, at);

        // Discrete.Count turns the weapon's rolled value into a whole number of extra bolts; zero
        // or less means the single impact bolt is all.
        int bursts = Discrete.Count(LootItemStrikes(weapon));
        if (bursts <= 0) return;
        // A local list, separate from the shared near buffer, so bolts fired below cannot clear it
        // while it is being walked.
        List<Character> near = new();
        AreaReach.InRange(at, 8f, near);
        // Characters within 0.5 of the impact are dropped, so one standing on the struck point
        // does not get a second bolt on the same spot.
        near.RemoveAll(c => c == null || c == blade || c.IsDead() || !BaseAI.IsEnemy(blade, c) || DistanceTo(c, at) < 0.5f);
        Shuffle(near);
        // After the shuffle, the first `bursts` enemies each get one bolt at their feet; with
        // fewer enemies than bursts, the surplus is lost.
        for (int i = 0; i < near.Count && i < bursts; i++) BladeBolt(blade, damage, skill, Feet(near[i]));
    }

    // One weapon bolt: shown at `spot`, then a hit on every enemy of the blade within reach of it.
    private static void BladeBolt(Character blade, HitData.DamageTypes damage, Skills.SkillType skill, Vector3 spot)
    {
        List<Character> hit = new();
        // Targets are gathered within 2.5 units before the bolt is sent, so the hit list does not
        // depend on anything Send triggers.
        AreaReach.InRange(spot, 2.5f, hit);
        Send(spot);
        foreach (Character c in hit)
        {
            if (c == null || c == blade || c.IsDead() || !BaseAI.IsEnemy(blade, c)) continue;
            HitData h = new HitData
            {
                m_damage = damage,
                m_point = c.GetCenterPoint(),
                m_dir = Vector3.down,
                m_hitType = HitData.HitType.EnemyHit,
                m_pushForce = 0f,
                m_skill = skill,
                m_skillRaiseAmount = 0f,
                m_blockable = false,
                m_dodgeable = false
            };
            h.SetAttacker(blade);
            // Only Strike and Area are pushed, not SpellGem or Smite, so weapon bolts are not read
            // as spell smites; the finally restores the previous context even if Damage throws.
            HitTag prev = HitContext.Push(HitTag.Strike | HitTag.Area);
            try { c.Damage(h); }
            finally { HitContext.Pop(prev); }
        }
    }

    private static float DistanceTo(Character c, Vector3 at) => Vector3.Distance(Feet(c), at);

    // The extra strikes the weapon's own rolls give.
    private static float LootItemStrikes(ItemDrop.ItemData weapon) =>
        PassiveTree.Loot.GearEvaluator.OwnRows(weapon, Stat.ExtraStrikes, Stat.StrikeTargets);

    private static void Fire(Player p, ItemDrop.ItemData weapon, HitData.DamageTypes damage, Character main, Vector3 ahead)
    {
        StatSet s = Progress.Current?.Stats;
        float areaScale = Sceptres.SmiteArea(s, weapon);
        // With no hostile struck, the nearest hostile within the smite area of the aim point
        // becomes the main target.
        if (main == null) main = Nearest(p, ahead, areaScale, null);

        // Strikes land at the main target's feet, otherwise on the grounded aim point.
        Vector3 at = main != null ? Feet(main) : ahead;

        // One critical die for the whole cast — the primary's, the bolt on the struck point,
        // and the chain together.
        CastBudget prev = casting;
        // Forge-driven casts never start doubled; otherwise one critical roll for this attack
        // decides it up front.
        casting = new CastBudget { AttackId = Series.CurrentAttack, Doubled = ForgeHost.Acting == null && Strikes.TakeCritical(Series.CurrentAttack) };
        try
        {
            bool fixedCount = ForgeHost.Acting != null;
            // A forge-driven cast uses the weapon's own rolls; a player cast uses skill-given
            // strikes plus TestTargets.
            int extra = fixedCount ? Discrete.Count(LootItemStrikes(weapon)) : Strikes.SkillExtra(s, StrikeScope(weapon)) + TestTargets;
            LastExtra = extra;
            // With Focus Fire the extra strikes all land on the main target instead of around it.
            bool focus = !fixedCount && (s?.Has(Stat.StrikeFocusFire) ?? false);
            // A chain needs all three: extra strikes, a main target and Focus Fire.
            bool chain = extra > 0 && main != null && focus;
            Send(at);
            // The first strike always lands and bursts, whatever branch follows.
            Burst(p, weapon, damage, at, areaScale);

            // Focus Fire empty: the struck point was all there was to hit, so there is nothing to add.
            if (main == null && focus) return;

            if (chain)
            {
                // Focus Fire: every extra strike on the main target, at the focus damage.
                HitData.DamageTypes burstType = damage;
                burstType.Modify(Tunables.Of("strike.focus-damage"));
                // The loop bound re-reads casting.Doubled on each pass, so a Critical call made
                // while strikes are landing raises the count for the remaining ones. It also stops
                // once the main target dies; with extra 2 and a doubled cast, up to four more
                // strikes land.
                for (int i = 0; i < extra * (casting.Doubled ? 2 : 1) && main != null && !main.IsDead(); i++)
                {
                    Vector3 onIt = Feet(main);
                    Send(onIt);
                    Burst(p, weapon, burstType, onIt, areaScale);
                }
            }
            else
            {
                // Twice the needed points are gathered so a doubled cast has enough targets. The
                // search range grows with the area: areaScale 2.5 gives 8 × 2.5 / 2.5 = 8 units.
                // The main target is excluded; with fewer hostiles nearby, fewer extra strikes
                // land.
                List<Vector3> more = Extra(p, at, main, extra * 2, 8f * areaScale / 2.5f);
                for (int i = 0; i < more.Count && i < extra * (casting.Doubled ? 2 : 1); i++)
                {
                    Send(more[i]);
                    Burst(p, weapon, damage, more[i], areaScale);
                }
            }
        }
        finally { casting = prev; }
    }

    /// <summary>
    /// True only while a sceptre spell's hit is being dealt inside a context carrying both Strike
    /// and Area, as Burst's tags do.
    /// </summary>
    internal static bool DirectArea(WeaponProfile profile) =>
        profile.Kind == WeaponKind.Scepters && profile.Combat == CombatCategory.Spell &&
        (HitContext.Current & (HitTag.Strike | HitTag.Area)) == (HitTag.Strike | HitTag.Area);

    internal static bool Critical(int attackId)
    {
        // Only a cast in flight with the same attack id can be doubled; otherwise the critical is
        // left to the caller.
        if (casting == null || casting.AttackId != attackId) return false;
        casting.Doubled = true;
        return true;
    }

    // The extra strikes the stats give against the cast's own StrikeScope (smite + spell-gem).
    internal static int AdditionalStrikes(StatSet s, ItemDrop.ItemData weapon) => Discrete.Count(AdditionalStrikesValue(s, weapon));

    private static float AdditionalStrikesValue(StatSet s, ItemDrop.ItemData weapon)
    {
        // No stats or no weapon means no extra strikes.
        if (s == null || weapon == null) return 0f;
        return s.Get(Stat.ExtraStrikes, StrikeScope(weapon));
    }

    private static Subjects StrikeScope(ItemDrop.ItemData weapon)
    {
        // A cast without a weapon still scopes its stats to strike, area, spell-gem and smite-bolt
        // subjects.
        if (weapon == null) return Subjects.Of(Subject.Strike, Subject.Area, Subject.SpellGem, Subject.SmiteBolt);
        return HitContext.Of(WeaponAffixes.For(weapon), HitSource.Spell, false, false, false, HitTag.Strike | HitTag.Area | HitTag.SpellGem | HitTag.Smite);
    }

    private static List<Vector3> Extra(Player p, Vector3 at, Character main, int count, float range)
    {
        List<Vector3> points = new();
        // The shared buffer is copied into a fresh list before it is cleared, so the Burst calls
        // that follow, which reuse near, cannot disturb the chosen targets.
        near.Clear();
        AreaReach.InRange(at, range, near);
        List<Character> in_ = near.FindAll(c => c != main && HitBuilder.Hostile(p, c));
        near.Clear();
        Shuffle(in_);
        foreach (Character c in in_)
        {
            // Points follow the shuffled order, so which hostiles get strikes varies from cast to
            // cast.
            if (points.Count >= count) break;
            points.Add(Feet(c));
        }
        return points;
    }

    private static Character Nearest(Player p, Vector3 point, float radius, Character skip)
    {
        near.Clear();
        AreaReach.InRange(point, radius, near);
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character c in near)
        {
            if (c == skip || !HitBuilder.Hostile(p, c)) continue;
            // Squared distances keep the ordering without a square root; ties keep the first
            // character found.
            float d = (c.transform.position - point).sqrMagnitude;
            if (d < bestDistance) { bestDistance = d; best = c; }
        }
        near.Clear();
        return best;
    }

    private static void Shuffle<T>(List<T> list)
    {
        // A Fisher–Yates shuffle: the integer Random.Range excludes its upper bound, so i + 1 lets
        // an element stay in place.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    private static Vector3 Ground(Vector3 at) => Floor.Under(at, 6f, 6f);
    /// <summary>
    /// Feet are the character's transform position, which is where strikes land and distances are
    /// measured.
    /// </summary>
    private static Vector3 Feet(Character c) => c.transform.position;

    //; ========================= BURST ALONGSIDE =========================

    private sealed class CastBudget
    {
        public int AttackId;
        /// <summary>
        /// Read by the strike loops and set by Critical; one value covers every strike of the cast.
        /// </summary>
        public bool Doubled;              // this cast's one critical die
    }

    /// <summary>
    /// Records the extra count Fire computed, even when no extra strike lands.
    /// </summary>
    internal static int LastExtra;           // tests: strikes chained from the last Fire

    /// <summary>
    /// Null outside Fire, so Critical returns false between casts.
    /// </summary>
    private static CastBudget casting;

    private static GameObject impact;       // a lightning bolt where it lands
    private static GameObject burst;        // a flash
    private static GameObject thunder;      // its thunderclap
    private static GameObject zap;          // an electrical hit sound
    private static Material bolt;           // the glow the drawn bolts use
    /// <summary>
    /// Set once a scene exists, so lookups run at most once; a prefab missing then stays null and
    /// its effect is skipped from then on.
    /// </summary>
    private static bool looked;

    // The effects are the game's own prefabs, looked up once the scene has them.
    private static void Look()
    {
        if (looked || ZNetScene.instance == null) return;
        looked = true;
        ZNetScene scene = ZNetScene.instance;
        // Each candidate list is tried in order and the first prefab the scene has wins.
        foreach (string prefab in new[] { "fx_lightningweapon_hit", "fx_chainlightning_hit", "fx_Lightning" })
        { impact = scene.GetPrefab(prefab); if (impact != null) break; }
        foreach (string prefab in new[] { "fx_JotunWitch_LightningBolt_Explosion", "fx_redlightning_burst", "fx_lightningstaffprojectile_hit" })
        { burst = scene.GetPrefab(prefab); if (burst != null) break; }
        foreach (string prefab in new[] { "sfx_staffthunderblood_thunder", "sfx_thunder" })
        { thunder = scene.GetPrefab(prefab); if (thunder != null) break; }
        // One of each, not the weapons' suites - a cast calls enough of them already.
        foreach (string prefab in new[] { "sfx_weapons_lightning_impact", "sfx_staff_lightning_fire", "sfx_StaffLightning_fire" })
        { zap = scene.GetPrefab(prefab); if (zap != null) break; }
        Plugin.Log?.LogInfo($"[Smite] look: {impact?.name}, {burst?.name}, sound {thunder?.name}, {zap?.name}");
        // The bolt material comes from the first of these prefabs that has any; a material whose
        // name contains "additive" is preferred, otherwise the last one seen in that prefab is
        // kept.
        foreach (string prefab in new[] { "fx_JotunWitch_LightningBolt_Explosion", "vfx_HitSparks" })
        {
            GameObject go = scene.GetPrefab(prefab);
            if (go == null) continue;
            foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (r.sharedMaterial == null) continue;
                bolt = r.sharedMaterial;
                if (bolt.name.Contains("additive")) break;
            }
            if (bolt != null) break;
        }
    }


    internal static void ShowForTest(Vector3 at) { Show(at); } // regression test hook

    private static void Show(Vector3 at)
    {
        // Look runs before anything else, because Bolts.Draw returns without a material.
        Look();
        float glow = Glow;

        // The impact is shrunk to 0.6 and the flash to 0.3, raised 0.3 above the point; both go
        // through Quiet, then Modest.
        if (impact != null) Modest(Quiet(Fx.Local(impact, at, Quaternion.identity)), 0.6f, glow);
        if (burst != null) Modest(Quiet(Fx.Local(burst, at + Vector3.up * 0.3f, Quaternion.identity)), 0.3f, glow);
        if (thunder != null) VanillaLook.Dim(Quiet(Fx.Local(thunder, at, Quaternion.identity)), glow);
        if (zap != null) VanillaLook.Dim(Quiet(Fx.Local(zap, at, Quaternion.identity)), glow);

        // A bolt from the sky to the point struck.
        Vector3 top = Floor.Sky(at, 18f);
        // The bolt's top is jogged sideways by up to 2 units, scaled by how much of the full
        // 18-unit height is open sky: a top 9 units up allows at most 1 unit.
        Vector2 jog = Random.insideUnitCircle * 2f * Mathf.Clamp01((top.y - at.y) / 18f);
        // Both end colours are scaled by the glow; at glow 0.5 the start is (0.5, 0.465, 0.225),
        // while alpha stays fixed.
        Bolts.Draw(top + new Vector3(jog.x, 0f, jog.y), at,
            new Color(glow, 0.93f * glow, 0.45f * glow, 1f), new Color(glow, 0.8f * glow, 0.2f * glow, 0.85f), 0.35f, 0.18f);
    }

    internal static float LastVolume = -1f; // the volume the last smite struck with, for the test

    private static void Fade(GameObject go, float glow)
    {
        // At full glow nothing changes, so renderers are left untouched and keep their shared
        // materials.
        if (go == null || glow >= 0.999f) return; // nothing to alter
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            // Reading materials gives per-renderer instances, and assigning the array back applies
            // the edits; RGB is scaled and alpha is kept, so glow 0.5 turns (1, 0.8, 0.2) into
            // (0.5, 0.4, 0.1).
            Material[] ms = r.materials;
            foreach (Material m in ms)
            {
                if (m == null) continue;
                foreach (string prop in glowProps)
                    if (m.HasProperty(prop)) { Color c = m.GetColor(prop); m.SetColor(prop, new Color(c.r * glow, c.g * glow, c.b * glow, c.a)); }
            }
            r.materials = ms;
        }
    }

    internal static float Glow => Mathf.Clamp01(Tunables.Of("smite.glow"));

    // The boom is recoloured gold, faded by the glow, thinned, dimmed, shrunk and cut.
    private static readonly Color Gold = new Color(1f, 0.85f, 0.3f, 1f);
    private static readonly string[] glowProps = { "_TintColor", "_Color", "_EmissionColor", "_BaseColor" };

    private static void Modest(GameObject go, float size, float glow)
    {
        if (go == null) return;
        // Recolouring comes before the fade, so the fade dims the gold rather than the prefab's
        // own colour.
        VanillaLook.Recolour(go, Gold, 1f);
        Fade(go, glow);
        VanillaLook.Thin(go, 0.35f, 0.4f);
        VanillaLook.Dim(go, 0.4f * glow);
        WaveFx.Shrink(go, size);
        VanillaLook.Cut(go, 0.2f, 0.35f);
    }

    // Scales every sound in an effect by the smite volume.
    private static GameObject Quiet(GameObject go)
    {
        if (go == null) return null;
        // Negative volume settings are treated as silence.
        float modifier = Mathf.Max(0f, Tunables.Of("smite.volume"));
        foreach (ZSFX fx in go.GetComponentsInChildren<ZSFX>(true))
        {
            fx.SetVolumeModifier(fx.GetVolumeModifier() * modifier);
            // With several sound components, the last one's result is what the test sees.
            LastVolume = fx.GetVolumeModifier();
        }
        return go;
    }

    //; ============================= TINT ==============================

    // A vanilla effect carries its own colour through its particles and lights, and scaling the
    // object changes none of it. This recolours everything in it, keeping the alpha each thing came
    // with, so whatever was transparent stays that way.
    private static readonly string[] tintProps = { "_TintColor", "_Color", "_EmissionColor", "_BaseColor" };
    internal static void Tint(GameObject go, Color c)
    {
        if (go == null) return;
        foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            float a = main.startColor.color.a;
            // Each system keeps its start alpha, but a fully transparent start is raised to opaque
            // so the tint stays visible.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(c.r, c.g, c.b, a <= 0f ? 1f : a));

            // A colour-over-lifetime module would still tint every particle, so it is replaced with a
            // flat white gradient rather than disabled, which would take the fade with it.
            ParticleSystem.ColorOverLifetimeModule over = ps.colorOverLifetime;
            if (over.enabled)
            {
                Gradient flat = new Gradient();
                flat.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                             new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                over.color = new ParticleSystem.MinMaxGradient(flat);
            }
        }

        // Ordinary renderers take the colour as it is; particle renderers keep their own alpha.
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            // Line and trail renderers are left out here; trails are handled below.
            if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
            if (r.material == null) continue;
            foreach (string prop in tintProps)
                if (r.material.HasProperty(prop)) r.material.SetColor(prop, prop == "_EmissionColor" ? c * 2f : c);
        }
        foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            if (r.material == null) continue;
            foreach (string prop in tintProps)
                if (r.material.HasProperty(prop))
                {
                    Color cur = r.material.GetColor(prop);
                    // Particle renderers keep each property's current alpha, with emission again
                    // doubled.
                    r.material.SetColor(prop, new Color(c.r, c.g, c.b, cur.a) * (prop == "_EmissionColor" ? 2f : 1f));
                }
        }

        foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.color = c;

        // A trail keeps its own colours; recolour those too.
        foreach (TrailRenderer t in go.GetComponentsInChildren<TrailRenderer>(true))
        {
            t.startColor = c;
            // The trail fades to the same colour at zero alpha.
            t.endColor = new Color(c.r, c.g, c.b, 0f);
        }
    }

    // Draws one bolt from the pool, looking up the bolt material first.
    public static void DrawBolt(Vector3 from, Vector3 to, Color start, Color end, float w0, float w1)
    { Look(); Bolts.Draw(from, to, start, end, w0, w1); }

    private static readonly List<Character> near = new();

    internal static readonly List<Vector3> TestPoints = new();            // every strike, in order

    // The bolts themselves: a small pool of line renderers reused in turn, each shown for `Life` seconds.
    private static class Bolts
    {
        private const int Pool = 16;
        private const int Joints = 11;
        private const float Life = 0.22f;

        private static readonly LineRenderer[] lines = new LineRenderer[Pool];
        private static readonly float[] until = new float[Pool];
        private static int next;

        // The default gold bolt.
        public static void Draw(Vector3 from, Vector3 to)
            => Draw(from, to, new Color(1f, 0.93f, 0.45f, 1f), new Color(1f, 0.8f, 0.2f, 0.85f), 0.35f, 0.18f);

        // Coloured and sized by the caller.
        public static void Draw(Vector3 from, Vector3 to, Color start, Color end, float w0, float w1)
        {
            if (bolt == null) return;
            // Bolts are reused in turn: the seventeenth draw takes over the first line renderer,
            // wherever it is in its life.
            int i = next++ % Pool;
            LineRenderer lr = lines[i];
            // Line renderers are created lazily on first use and kept across scene loads, so the
            // pool is built once.
            if (lr == null)
            {
                GameObject go = new GameObject(Rpc);
                Object.DontDestroyOnLoad(go);
                lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = bolt;
                lr.useWorldSpace = true;
                lr.alignment = LineAlignment.View;
                lr.textureMode = LineTextureMode.Stretch;
                lr.numCapVertices = 0;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                lr.positionCount = Joints;
                lines[i] = lr;
            }
            // One continuous zigzag, its jog scaled with the bolt's length.
            float length = Mathf.Clamp(Vector3.Distance(from, to) * 0.06f, 0.2f, 1.1f);
            for (int p = 0; p < Joints; p++)
            {
                float t = p / (float)(Joints - 1);
                // The sine envelope is zero at both ends, so the bolt starts and ends exactly on
                // its points and bends most in the middle.
                lr.SetPosition(p, Vector3.Lerp(from, to, t) + Random.insideUnitSphere * length * Mathf.Sin(t * Mathf.PI));
            }
            lr.startWidth = w0; lr.endWidth = w1;
            lr.startColor = start;
            lr.endColor = end;
            lr.enabled = true;
            // Hiding is left to Expire, which turns the renderer off once 0.22 seconds have
            // passed.
            until[i] = Time.time + Life;
        }

        public static void Expire()
        {
            for (int i = 0; i < Pool; i++)
                if (lines[i] != null && lines[i].enabled && Time.time >= until[i]) lines[i].enabled = false;
        }
    }

    // Bolts whose time is up are hidden once per local player frame.
    [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
    private static class Tick
    {
        /// <summary>
        /// Other players' updates are ignored, so expiry runs once per frame on each client.
        /// </summary>
        private static void Postfix(Player __instance)
        { if (__instance == Player.m_localPlayer) Bolts.Expire(); }
    }

    // The routed RPC is registered when a player spawns.
    [HarmonyLib.HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class HookSpawn
    {
        /// <summary>
        /// Registering on spawn puts the handler in place before any strike arrives, including on
        /// clients that never cast.
        /// </summary>
        private static void Postfix() => Register();
    }

    // One burst: an area hit on every untamed monster in reach, then the spell's ground impact.
    private static void Burst(Player p, ItemDrop.ItemData weapon, HitData.DamageTypes damage, Vector3 point, float areaScale)
    {
        // Without weapon data the burst falls back to the Clubs skill for its damage factor.
        Skills.SkillType skill = weapon != null && weapon.m_shared != null
            ? weapon.m_shared.m_skillType : Skills.SkillType.Clubs;
        near.Clear();
        AreaReach.InRange(point, areaScale, near);
        foreach (Character c in near)
        {
            // Only untamed, living non-players other than the caster are hit.
            if (c == null || c == p || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
            HitData h = new HitData();
            h.m_damage = damage;
            // Each target gets its own skill roll, so burst damage varies between targets.
            h.m_damage.Modify(p.GetRandomSkillFactor(skill));
            h.m_point = c.GetCenterPoint();
            h.m_dir = Vector3.down;
            h.m_hitType = HitData.HitType.PlayerHit;
            h.m_pushForce = 0f;
            h.m_skill = skill;
            h.m_skillRaiseAmount = 0f;
            h.m_blockable = false;
            h.m_dodgeable = false;
            h.SetAttacker(p);
            HitTag prev = HitContext.Push(Tags);
            // Status effects modify the hit before it is dealt, inside the smite tags; the finally
            // restores the previous context.
            try { p.GetSEMan().ModifyAttack(skill, ref h); c.Damage(h); }
            finally { HitContext.Pop(prev); }
        }
        near.Clear();

        // The ground impact gets the burst's damage without the per-target skill factor.
        SpellGround.Impact(p, weapon, damage, point, Tags);
    }
}
