using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// Bare spell: lightning that strikes from the sky onto the struck or the
/// nearest hostile target, with extra marks or focused repeat strikes.
public static class Smite
{
    /// <summary>
    /// RPC name shared by every client; it also names each pooled bolt GameObject.
    /// </summary>
    const string Rpc = "PT_SmiteBolt";

    // Strike test builds supply the number of legal victims they inspect;
    // normal play always adds zero.
    public static int TestTargets;
    /// <summary>
    /// Scratch list reused by Nearest, Extra and Burst; each clears it before and after use, so
    /// none of them may call another while iterating it.
    /// </summary>
    static readonly List<Character> near = new List<Character>();
    internal static readonly List<Vector3> TestPoints =
        new List<Vector3>();
    sealed class CastBudget
    {
        public int AttackId;
        public bool Doubled;
    }

    /// <summary>
    /// The routed-RPC instance the handler was registered on; a new instance, as after
    /// reconnecting, gets registered again, while repeat calls on the same one are skipped.
    /// </summary>
    static ZRoutedRpc registeredOn;
    static CastBudget casting;
    static GameObject impact, burst, thunder, zap;
    static Material bolt;
    static bool looked;
    static readonly Color Gold = new(1f, 0.85f, 0.3f, 1f);
    internal static float LastVolume = -1f;
    static readonly string[] tintProps =
    {
        "_TintColor", "_Color", "_EmissionColor", "_BaseColor"
    };

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    static class Tick
    {
        static void Postfix(Player __instance)
        {
            // Only the local player's update expires bolts, so the pool is swept once per frame
            // rather than once per player.
            if (__instance == Player.m_localPlayer) Bolts.Expire();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class HookSpawn
    {
        static void Postfix() => Register();
    }

    static void Register()
    {
        var z = ZRoutedRpc.instance;
        if (z == null || z == registeredOn) return;
        // Every receiving client draws the strike locally; the sender id is ignored.
        z.Register<Vector3>(Rpc, (long s, Vector3 at) => Show(at));
        registeredOn = z;
    }

    static void Send(Vector3 at)
    {
        TestPoints.Add(at);
        Register();
        // Routed to everyone, sender included; without a network instance the strike is only shown
        // locally.
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, at);
        else Show(at);
    }

    /// Emits one strike effect at the given point.
    public static void Strike(Vector3 at)
        => Send(at);

    /// Target nearest each weapon strike already intersected, with a
    /// falling-star fallback.
    public static void Cast(Player p, ItemDrop.ItemData weapon, List<Character> struck)
        => Cast(p, weapon, weapon == null
            ? default : Sceptres.ElementalOf(weapon.GetDamage()), struck);

    public static void Cast(
        Player p, ItemDrop.ItemData weapon, HitData.DamageTypes damage, List<Character> struck)
    {
        if (p == null || p.IsDead()) return;
        // Only the local player's cast resets the series; casts for other players leave it alone.
        if (p == Player.m_localPlayer) Series.Reset();
        // Test points record only the strikes of the latest cast.
        TestPoints.Clear();
        Character main = null;
        // The first hostile in hit order becomes the main target; friendly or neutral hits are
        // skipped.
        foreach (var c in struck)
            if (HitBuilder.Hostile(p, c)) { main = c; break; }
        // The fallback point is 2.5 m ahead of the player, dropped to the floor.
        Fire(p, weapon, damage, main, Ground(p.transform.position + p.transform.forward * 2.5f));
    }

    /// Do not look for enemies at another location. Buff-rooted bursts use
    /// this when their cloud expires, so the player can leave its range.
    public static void CastAt(
        Player p, ItemDrop.ItemData weapon, HitData.DamageTypes damage, Vector3 point)
    {
        if (p == null || p.IsDead()) return;
        TestPoints.Clear();
        // No main target is passed, so Fire looks for the nearest hostile around this point
        // instead.
        Fire(p, weapon, damage, null, Ground(point));
    }

    /// A summoned blade striking from the sky: not the player's cast — no
    /// focus-fire redirection, no critical doubling, none of the player's
    /// StatSet bonuses. The weapon's own extra strikes land on random
    /// enemies within 8 m of the struck point.
    internal static void CastBy(
        Character blade, ItemDrop.ItemData weapon, HitData.DamageTypes damage,
        Vector3 point)
    {
        var at = Ground(point);
        var skill = weapon.m_shared.m_skillType;

        // One blade impact: hits every enemy of the blade within 2.5 m of the spot, with no push
        // and no skill gain.
        void impact(Vector3 spot)
        {
            var hits = new List<Character>();
            AreaReach.InRange(spot, 2.5f, hits);
            Send(spot);
            foreach (var c in hits)
            {
                if (c == null || c == blade || c.IsDead()
                    || !BaseAI.IsEnemy(blade, c)) continue;
                var hit = new HitData
                {
                    m_damage = damage,
                    m_point = c.GetCenterPoint(),
                    m_dir = Vector3.down,
                    m_hitType = HitData.HitType.EnemyHit,
                    m_pushForce = 0,
                    m_skill = skill,
                    m_skillRaiseAmount = 0,
                    m_blockable = false,
                    m_dodgeable = false
                };
                hit.SetAttacker(blade);
                // The strike-and-area tag stays pushed only around the damage call; the finally
                // pops it even if Damage throws.
                var scope = HitContext.Push(HitTag.Strike | HitTag.Area);
                try { c.Damage(hit); }
                finally { HitContext.Pop(scope); }
            }
        }

        impact(at);
        int extra = Discrete.Count(LootItemStrikes(weapon));
        if (extra <= 0) return;
        var pool = new List<Character>();
        AreaReach.InRange(at, 8f, pool);
        pool.RemoveAll(
            c => c == null || c == blade || c.IsDead()
                 || !BaseAI.IsEnemy(blade, c)
                 || DistanceTo(c, at) < 0.5f);
        Shuffle(pool);
        // Extra strikes are capped by both the count and the number of enemies found; with fewer
        // enemies some strikes are lost.
        for (int i = 0; i < pool.Count && i < extra; i++)
            impact(Feet(pool[i]));
    }

    static float DistanceTo(Character c, Vector3 at)
        => Vector3.Distance(Feet(c), at);

    static float LootItemStrikes(ItemDrop.ItemData weapon)
        => Loot.GearEvaluator.OwnRows(
            weapon, Stat.ExtraStrikes, Stat.StrikeTargets);

    static void Fire(
        Player p, ItemDrop.ItemData weapon, HitData.DamageTypes damage,
        Character main, Vector3 ahead)
    {
        var stats = Progress.Current?.Stats;
        float arcs = Sceptres.SmiteArea(stats, weapon);
        if (main == null)
            main = Nearest(p, ahead, arcs, null);
        var at = main != null ? Feet(main) : ahead;
        // The outer budget is saved so a nested cast, such as a burst triggering another Fire,
        // restores it on exit.
        var prior = casting;
        // Recorded with the cast: every strike of one blow shares its
        // budget, so the critical doubling is one roll per attack.
        casting = new CastBudget
        {
            AttackId = Series.CurrentAttack,
            // A summoned blade is not the player: it never rolls the
            // player's critical doubling.
            Doubled = ForgeHost.Acting == null
                      && Strikes.TakeCritical(Series.CurrentAttack)
        };
        try
        {

        // A summoned blade counts only its weapon's own extra strikes;
        // the player counts stat targets, extra strikes and test targets.
        bool minion = ForgeHost.Acting != null;
        // The float sum is turned into a whole count by Discrete.Count, e.g. 1.0 targets plus 0.5
        // extra strikes gives 1.5 before counting.
        int targets = minion
            ? Discrete.Count(LootItemStrikes(weapon))
            : Discrete.Count((stats?.Get(Stat.StrikeTargets) ?? 0f)
                + AdditionalStrikesValue(stats, weapon)
                + TestTargets);
        bool focus = !minion && stats != null
                     && stats.Has(Stat.StrikeFocusFire);
        // Focus redirection needs at least one mark and a living main target.
        bool redirect = targets > 0 && main != null && focus;

        Send(at);
        Burst(p, weapon, damage, at, arcs);
        // With focus taken but no target found, only the single strike at the ground point
        // happens; the marks are not spread to other enemies.
        if (main == null && focus) return;
        if (redirect)
        {
            // Focus Fire: every mark hits the struck target again, with
            // the focus damage modifier.
            var focused = damage;
            // The focus modifier applies only to the repeat strikes; the first strike keeps the
            // base damage.
            focused.Modify(Tunables.Of("strike.focus-damage"));
            // A critical doubles the repeats, e.g. 3 targets give 6 strikes; the loop stops early
            // once the target dies.
            for (int i = 0;
                 i < targets * (casting.Doubled ? 2 : 1) && main != null; i++)
            {
                if (main.IsDead()) break;
                var spot = Feet(main);
                Send(spot);
                Burst(p, weapon, focused, spot, arcs);
            }
        }
        else
        {
            // Each mark strikes another hostile in range — the struck
            // target itself is never one of them.
            var extra = Extra(
                p, at, main, targets * 2, 8f * arcs / 2.5f);
            for (int i = 0;
                 i < extra.Count && i < targets * (casting.Doubled ? 2 : 1);
                 i++)
            {
                Send(extra[i]);
                Burst(p, weapon, damage, extra[i], arcs);
            }
        }
        }
        finally { casting = prior; }
    }

    /// True while a Sceptre spell's overhead strike area is being applied.
    internal static bool DirectArea(WeaponProfile profile)
        => profile.Kind == WeaponKind.Scepters
           && profile.Combat == CombatCategory.Spell
           && (HitContext.Current
               & (HitTag.Strike | HitTag.Area))
               == (HitTag.Strike | HitTag.Area);

    /// Doubles the marks of the cast belonging to this attack, if it is
    /// the one in progress.
    internal static bool Critical(int attackId)
    {
        // Only the cast of the attack in progress can be doubled; a critical arriving after the
        // cast is over does nothing.
        if (casting == null || casting.AttackId != attackId)
            return false;
        // Setting this mid-cast doubles the marks in the loops still to run, since they read the
        // flag on each pass.
        casting.Doubled = true;
        return true;
    }

    /// Discrete extra-strike count of the given stats and weapon.
    internal static int AdditionalStrikes(
        StatSet s, ItemDrop.ItemData weapon)
        => Discrete.Count(AdditionalStrikesValue(s, weapon));

    /// Extra strikes the stats grant in this weapon's spell strike-area
    /// context.
    static float AdditionalStrikesValue(
        StatSet s, ItemDrop.ItemData weapon)
    {
        if (s == null || weapon == null) return 0f;
        // Extra strikes are read as a spell strike on this weapon, so only bonuses that apply to
        // that context count.
        var subjects = HitContext.Of(
            WeaponAffixes.For(weapon, false, false, null), HitSource.Spell, false,
            false, false, HitTag.Strike | HitTag.Area);
        return s.Get(Stat.ExtraStrikes, subjects);
    }

    static List<Vector3> Extra(
        Player p, Vector3 at, Character main,
        int count, float range)
    {
        var pool = new List<Vector3>();
        near.Clear();
        AreaReach.InRange(at, range, near);
        var candidates = near.FindAll(
            c => c != main && HitBuilder.Hostile(p, c));
        near.Clear();
        Shuffle(candidates);
        foreach (var c in candidates)
        {
            if (pool.Count >= count) break;
            pool.Add(Feet(c));
        }
        return pool;
    }

    /// Closest hostile target to the point within the radius, other than
    /// the skipped one.
    static Character Nearest(Player p, Vector3 point, float radius,
        Character skip)
    {
        near.Clear();
        AreaReach.InRange(point, radius, near);
        Character best = null;
        float bd = float.MaxValue;
        foreach (var c in near)
        {
            if (c == skip || !HitBuilder.Hostile(p, c)) continue;
            // Distance is squared; this is only compared, so no square root is needed.
            float d = (c.transform.position - point).sqrMagnitude;
            if (d < bd)
            {
                bd = d;
                best = c;
            }
        }
        near.Clear();
        return best;
    }

    static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            // Fisher–Yates: j runs up to and including i, so every order is equally likely.
            int j = Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    /// Concrete floor, e.g. a tower cap — never sky void (Floor.cs).
    static Vector3 Ground(Vector3 at)
        => Floor.Under(at, 6f, 6f);

    static Vector3 Feet(Character c) => c.transform.position;

    static void Burst(
        Player p, ItemDrop.ItemData weapon, HitData.DamageTypes damage,
        Vector3 point, float radius)
    {
        // Without shared item data the skill defaults to clubs, so skill factors and attack
        // modifiers still have a skill to read.
        var skill = weapon?.m_shared != null
            ? weapon.m_shared.m_skillType
            : Skills.SkillType.Clubs;
        near.Clear();
        AreaReach.InRange(point, radius, near);
        foreach (var target in near)
        {
            // Players, including the caster, the dead and tamed creatures are never damaged by the
            // burst.
            if (target == null || target == p || target.IsPlayer()
                || target.IsDead()) continue;
            if (target.IsTamed()) continue;
            var hit = new HitData
            {
                m_damage = damage,
                m_point = target.GetCenterPoint(),
                m_dir = Vector3.down,
                m_hitType = HitData.HitType.PlayerHit,
                m_pushForce = 0,
                m_skill = skill,
                m_skillRaiseAmount = 0,
                m_blockable = false,
                m_dodgeable = false
            };
            // The random skill factor is rolled once for each target.
            hit.m_damage.Modify(p.GetRandomSkillFactor(skill));
            hit.SetAttacker(p);
            var scope = HitContext.Push(
                HitTag.Strike | HitTag.Area);
            try
            {
                // Status effects modify the hit inside the tag scope, so modifiers that check the
                // strike-area context see it.
                p.GetSEMan().ModifyAttack(skill, ref hit);
                target.Damage(hit);
            }
            finally { HitContext.Pop(scope); }
        }
        near.Clear();
        // The ground effect gets the unmodified damage, not the per-target rolled hit.
        SpellGround.Impact(
            p, weapon, damage, point, HitTag.Strike | HitTag.Area);
    }

    static void Look()
    {
        if (looked || ZNetScene.instance == null) return;
        // Set before the lookup, so prefabs missing now are never searched for again; a null
        // prefab only skips that effect.
        looked = true;
        var s = ZNetScene.instance;
        // Bright in-world lightning VFX and sounds; the first prefab found
        // of each list is used.
        foreach (var n in new[]
        {
            "fx_lightningweapon_hit", "fx_chainlightning_hit", "fx_Lightning"
        })
        {
            impact = s.GetPrefab(n); if (impact != null) break;
        }
        foreach (var n in new[]
        {
            "fx_JotunWitch_LightningBolt_Explosion", "fx_redlightning_burst",
            "fx_lightningstaffprojectile_hit"
        })
        {
            burst = s.GetPrefab(n); if (burst != null) break;
        }
        foreach (var n in new[]
        {
            "sfx_staffthunderblood_thunder", "sfx_thunder"
        })
        {
            thunder = s.GetPrefab(n); if (thunder != null) break;
        }
        foreach (var n in new[]
        {
            "sfx_weapons_lightning_impact", "sfx_staff_lightning_fire",
            "sfx_StaffLightning_fire"
        })
        {
            zap = s.GetPrefab(n); if (zap != null) break;
        }
        Plugin.Log?.LogInfo(
            $"[Смайт] вид: {impact?.name}, {burst?.name}, звук {thunder?.name}, {zap?.name}");
        // The borrowed prefabs' own particle material for the bolt line,
        // preferring an additive one.
        foreach (var n in new[]
        {
            "fx_JotunWitch_LightningBolt_Explosion", "vfx_HitSparks"
        })
        {
            var g = s.GetPrefab(n);
            if (g == null) continue;
            foreach (var r in g.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (r.sharedMaterial == null) continue;
                bolt = r.sharedMaterial;
                // Keeps the last material seen until an additive one appears, so a non-additive
                // material is used only when no additive one exists.
                if (bolt.name.Contains("additive")) break;
            }

            if (bolt != null) break;
        }
    }

    internal static void ShowForTest(Vector3 at) => Show(at);

    static void Show(Vector3 at)
    {
        Look();
        // The impact and burst effects are tinted gold; the sounds are
        // only quieted. A bolt line is drawn from the sky down.
        if (impact != null)
            Tint(Quiet(Fx.Local(impact, at, Quaternion.identity)), Gold);
        if (burst != null)
            Tint(Quiet(Fx.Local(
                burst, at + Vector3.up * 0.3f, Quaternion.identity)), Gold);
        if (thunder != null) Quiet(Fx.Local(thunder, at, Quaternion.identity));
        if (zap != null) Quiet(Fx.Local(zap, at, Quaternion.identity));
        // The bolt starts up to 18 m above the impact.
        var sky = Floor.Sky(at, 18f);
        // Offset the sky end sideways, scaled by the bolt's height, so the
        // stroke runs slightly oblique.
        var rand =
            Random.insideUnitCircle * 2f
            * Mathf.Clamp01((sky.y - at.y) / 18f);
        Bolts.Draw(
            sky + new Vector3(rand.x, 0, rand.y), at);
    }

    static GameObject Quiet(GameObject go)
    {
        if (go == null) return null;
        // Negative volume settings count as silence; each call multiplies the existing modifier,
        // so it is meant for freshly spawned effects.
        float v = Mathf.Max(0f, Tunables.Of("smite.volume"));
        foreach (var sfx in go.GetComponentsInChildren<ZSFX>(true))
        {
            sfx.SetVolumeModifier(sfx.GetVolumeModifier() * v);
            LastVolume = sfx.GetVolumeModifier();
        }

        return go;
    }

    internal static void Tint(GameObject go, Color c)
    {
        if (go == null) return;
        // Particle start colours take the tint, keeping their alpha; an
        // active colour-over-lifetime becomes a plain white fade-out.
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            var m = ps.main;
            float a = m.startColor.color.a;
            m.startColor = new ParticleSystem.MinMaxGradient(
                new Color(c.r, c.g, c.b, a <= 0f ? 1f : a));
            var col = ps.colorOverLifetime;
            if (col.enabled)
            {
                var g = new Gradient();
                g.SetKeys(
                    new[]
                    {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f)
                    },
                    new[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(0f, 1f)
                    });
                col.color = new ParticleSystem.MinMaxGradient(g);
            }
        }

        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            // These renderers are handled by the later loops or left as they are.
            if (r is ParticleSystemRenderer or LineRenderer or TrailRenderer)
                continue;
            // Renderer.material makes a per-renderer copy, so the tint does not change the shared
            // prefab material.
            if (r.material == null) continue;
            // Only colour properties the shader actually carries; emission
            // gets the doubled colour.
            foreach (string p in tintProps)
                if (r.material.HasProperty(p))
                    r.material.SetColor(p, p == "_EmissionColor"
                        ? c * 2f : c);
        }

        foreach (var r in go.GetComponentsInChildren<
                     ParticleSystemRenderer>(true))
        {
            if (r.material == null) continue;
            foreach (string p in tintProps)
            {
                if (!r.material.HasProperty(p)) continue;
                var old = r.material.GetColor(p);
                r.material.SetColor(
                    p, new Color(c.r, c.g, c.b, old.a)
                       * (p == "_EmissionColor" ? 2f : 1f));
            }
        }

        foreach (var l in go.GetComponentsInChildren<Light>(true))
            l.color = c;
        foreach (var t in go.GetComponentsInChildren<TrailRenderer>(true))
        {
            t.startColor = c;
            t.endColor = new Color(c.r, c.g, c.b, 0f);
        }
    }

    public static void DrawBolt(Vector3 from, Vector3 to,
        Color start, Color end, float w0, float w1)
    {
        Look();
        Bolts.Draw(from, to, start, end, w0, w1);
    }

    /// Pooled, client-side bolt lines drawn with the borrowed particle
    /// material: a jagged stroke between two points that lives briefly.
    static class Bolts
    {
        const int Pool = 16;
        const int Joints = 11;
        static readonly LineRenderer[] lines = new LineRenderer[Pool];
        static readonly float[] until = new float[Pool];
        static int next;
        const float Life = 0.22f;

        public static void Draw(Vector3 from, Vector3 to)
            => Draw(from, to, new Color(1f, 0.93f, 0.45f, 1f),
                new Color(1f, 0.8f, 0.2f, 0.85f), 0.35f, 0.18f);

        public static void Draw(Vector3 from, Vector3 to,
            Color start, Color end, float w0, float w1)
        {
            if (bolt == null) return;
            // Round-robin over 16 lines: a 17th bolt reuses the oldest one even if it is still
            // showing.
            int i = next++ % Pool;
            var lr = lines[i];
            if (lr == null)
            {
                var g = new GameObject(Rpc);
                // Pooled lines survive scene loads, since the array keeps holding them.
                Object.DontDestroyOnLoad(g);
                lr = g.AddComponent<LineRenderer>();
                // shared: same instance the prefab's own bolt renders
                // with, so its blend mode and texture are never this
                // file's to own
                lr.sharedMaterial = bolt;
                lr.useWorldSpace = true;
                lr.alignment = LineAlignment.View;
                lr.textureMode = LineTextureMode.Stretch;
                lr.numCapVertices = 0;
                lr.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                lr.positionCount = Joints;
                lines[i] = lr;
            }

            // Both ends stay put; the joints between them jitter randomly,
            // most in the middle, more on longer bolts.
            float jitter = Mathf.Clamp(
                Vector3.Distance(from, to) * 0.06f, 0.2f, 1.1f);
            for (int j = 0; j < Joints; j++)
            {
                float t = j / (Joints - 1f);
                lr.SetPosition(j, Vector3.Lerp(from, to, t)
                    + Random.insideUnitSphere * jitter * Mathf.Sin(t * Mathf.PI));
            }
            lr.startWidth = w0; lr.endWidth = w1;
            lr.startColor = start; lr.endColor = end;
            lr.enabled = true;
            until[i] = Time.time + Life;
        }

        public static void Expire()
        {
            for (int i = 0; i < Pool; i++)
                if (lines[i] != null && lines[i].enabled && Time.time >= until[i])
                    lines[i].enabled = false;
        }
    }
}

/// Flickers a sceptre spark light with its own random phase, and gives the
/// spark particles their material when the renderer has none.
public class SceptreFlicker : MonoBehaviour
{
    Light l;
    float seed;

    void Awake()
    {
        l = GetComponent<Light>();
        // The random phase keeps several sparks from flickering in step.
        seed = Random.value * 10f;
        var pr = GetComponent<ParticleSystemRenderer>();
        if (pr != null && pr.sharedMaterial == null)
        {
            var sm = Sceptres.SparkMaterial();
            if (sm != null) pr.sharedMaterial = sm;
        }
    }

    void Update()
    {
        if (l != null)
            l.intensity = 0.5f
                + Mathf.PerlinNoise(seed, Time.time * 14f) * 0.9f;
    }
}
