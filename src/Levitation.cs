/*
 * Runs a lightning effect around the local player with three modes, each switched on by a stat or
 * a Force flag: bolts at one random enemy or at the ground, a rain that makes nearby characters
 * Wet, and a storm that strikes Wet enemies. Tick drives two timers, Strike and Soak pick targets,
 * and beams and the Wet status reach other peers through routed RPCs. LightningChain lets a local
 * player's lightning hit jump, after a delay, to a random Wet enemy nearby. Cached prefabs,
 * materials, timers and pooled beams are reset when the scene is destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree
{
    public static class LevitateStorm
    {
        /// <summary>
        /// Seconds between strikes. The rain uses the shorter WetInterval.
        /// </summary>
        const float Interval = 0.8f;
        const float WetInterval = 0.5f;
        /// <summary>
        /// Reach grows with height above ground: BaseRadius plus PerMetre for each metre of hover,
        /// capped at MaxRadius.
        /// </summary>
        const float BaseRadius = 4f;     // от ног
        const float PerMetre = 1.6f;     // над почвой
        const float MaxRadius = 16f;
        const float Damage = 12f;
        const float Splash = 2.5f;
        const int MaxBolts = 6;

        /// <summary>
        /// These flags make Wanted, Raining or WetStorm true without the stat, even when the
        /// StatSet is null.
        /// </summary>
        public static bool Force;
        public static bool ForceRain;
        public static bool ForceWet;   // гроза на МОКРЫХ мишенях

        const string Rpc = "PT_LevitateBolt";
        const string WetRpc = "PT_LevitateWet";
        const string WetRpc2 = "PT_LevitateWet2";
        const int MaxWet = 12;

        /// <summary>
        /// The ZRoutedRpc instance the handlers were last registered on. Register repeats only for
        /// a new instance, and this field is cleared at scene end.
        /// </summary>
        static ZRoutedRpc registeredOn;
        static float next, nextWet;
        static GameObject impact;
        static Material boltMaterial;
        static bool looked;

        /// <summary>
        /// Called before every send, so repeat calls must cost nothing. It returns at once with no
        /// instance or one already handled.
        /// </summary>
        public static void Register()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null || r == registeredOn) return;
            r.Register<Vector3, Vector3>(Rpc, OnBolt);
            r.Register<ZDOID>(WetRpc, OnWet);
            r.Register<ZDOID, float>(WetRpc2, OnWet2);
            registeredOn = r;
        }

        /// <summary>
        /// Adds Wet on whichever peer receives it, with no ownership check and no change to the
        /// duration.
        /// </summary>
        static void OnWet(long sender, ZDOID id)
        {
            ZNetScene s = ZNetScene.instance;
            GameObject go = s != null ? s.FindInstance(id) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c != null && !c.IsDead()) c.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
        }

        /// <summary>
        /// Only the peer that owns the character applies the effect, so a message that reaches
        /// every peer adds Wet once. A positive factor scales the effect's ttl, and 0 or less
        /// leaves the default.
        /// </summary>
        static void OnWet2(long sender, ZDOID id, float factor)
        {
            ZNetScene s = ZNetScene.instance;
            GameObject go = s != null ? s.FindInstance(id) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsOwner()) return;
            StatusEffect e = c.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
            if (e != null && factor > 0f) e.m_ttl *= factor;
        }

        /// <summary>
        /// Purely visual: each receiving peer draws the beam and plays the impact locally.
        /// </summary>
        static void OnBolt(long sender, Vector3 from, Vector3 to)
        {
            Bolts.Draw(from, to);
            Flash(to);
        }

        /// <summary>
        /// Without a routed RPC instance, the bolt is drawn here directly, so the effect still
        /// shows.
        /// </summary>
        static void Send(Vector3 from, Vector3 to)
        {
            Register();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, from, to);
            else
            {
                Bolts.Draw(from, to);
                Flash(to);
            }
        }

        /// <summary>
        /// Example: hovering 5 m up gives 4 + 5 × 1.6 = 12 m, and hovering 10 m up gives 20, which
        /// is capped to 16. If no ground is found within 1000 m below, hover stays 0 and the radius
        /// is 4.
        /// </summary>
        public static float Radius(Player p)
        {
            if (p == null) return BaseRadius;
            float hover = 0;
            Vector3 at = p.transform.position;
            if (Floor.Below(at, 1000f, out float ground)) hover = Mathf.Max(0, at.y - ground);
            return Mathf.Min(MaxRadius, BaseRadius + hover * PerMetre);
        }

        public static bool Wanted(StatSet s) => Force || (s != null && s.Has(Stat.GlideStorm));
        public static bool Raining(StatSet s) => ForceRain || (s != null && s.Has(Stat.GlideRain));
        public static bool WetStorm(StatSet s) => ForceWet || (s != null && s.Has(Stat.GlideWetStorm));
        public static bool Any(StatSet s) => Wanted(s) || Raining(s) || WetStorm(s);

        /// <summary>
        /// A timer value of 0 means idle. The first tick after a mode turns on only arms the timer,
        /// so the first soak comes 0.5 s later and the first strike 0.8 s later. Turning a mode off
        /// zeroes its timer, so turning it on again waits a full interval.
        /// </summary>
        public static void Tick(Player p, StatSet s)
        {
            if (p == null || !Any(s)) { Stop(); return; }
            // Hides beams whose 0.16 s life has passed. Only this call does that while any mode is
            // active.
            Bolts.Expire();

            float radius = Radius(p);
            if (Raining(s))
            {
                if (nextWet <= 0f) nextWet = Time.time + WetInterval;
                else if (Time.time >= nextWet) { nextWet = Time.time + WetInterval; Soak(p, radius); }
            }
            else nextWet = 0f;

            // Rain alone needs no strike timer. Strikes run only for the plain storm or the Wet
            // storm.
            if (!Wanted(s) && !WetStorm(s)) { next = 0f; return; }
            if (next <= 0f) { next = Time.time + Interval; return; }
            if (Time.time < next) return;
            next = Time.time + Interval;
            Strike(p, s, radius);
        }

        public static void Stop()
        {
            next = nextWet = 0f;
            Bolts.Clear();
        }

        /// <summary>
        /// Sends Wet to characters other than p, players and tamed ones included. A character must
        /// be within the radius horizontally and no more than 1 m above the player's feet. It must
        /// also pass the AirRain check or stand where HallMapRules says it rains indoors. Returns
        /// how many were soaked.
        /// </summary>
        internal static int Soak(Player p, float radius)
        {
            Vector3 pos = p.transform.position, eye = p.GetCenterPoint();
            int n = 0;
            near.Clear();
            // The first search is widened by 4 m. The horizontal test below then trims it to the
            // true radius, so characters somewhat above or below the player are not lost at the
            // edge.
            Character.GetCharactersInRange(pos, radius + 4f, near);
            for (int i = 0; i < near.Count; i++)
            {
                Character c = near[i];
                if (c == null || c.IsDead() || c == p) continue;
                Vector3 d = c.transform.position - pos;
                d.y = 0;
                if (d.sqrMagnitude > radius * radius) continue;
                if (c.transform.position.y > pos.y + 1f) continue;
                ZNetView nv = c.m_nview;
                if (nv == null || !nv.IsValid()) continue;
                if (!AirRain.Reaches(eye, c) && !HallMapRules.RainsIndoors(c.transform.position)) continue;
                // n is raised before the cap test, so the 13th candidate makes it 13 and stops the
                // loop. The return clamps that back to 12.
                if (++n > MaxWet) break;
                Register();
                // The duration factor is 1 plus the local WetEffectPct stat, never below 0.1. A
                // stat of 0.5 gives 1.5, and -0.95 gives 0.05, which is raised to 0.1.
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, WetRpc2, nv.GetZDO().m_uid,
                        Mathf.Max(0.1f, 1f + (Progress.Current?.Stats?.Get(Stat.WetEffectPct) ?? 0f)));
                else c.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
            }
            near.Clear();
            return Mathf.Min(n, MaxWet);
        }

        /// <summary>
        /// With no targets, the plain storm strikes a random ground point, and the Wet storm alone
        /// does nothing. Each target gets one bolt from 0.1 m above the player's feet plus a Burst
        /// splash.
        /// </summary>
        static void Strike(Player p, StatSet s, float radius)
        {
            Vector3 pos = p.transform.position;
            Collect(p, pos, radius, s);
            Vector3 from = pos + Vector3.up * 0.1f;
            if (targets.Count == 0)
            {
                if (!Wanted(s)) return;
                Send(from, Ground(pos, radius));
                return;
            }
            for (int i = 0; i < targets.Count; i++)
            {
                Character c = targets[i];
                if (c == null || c.IsDead()) continue;
                Vector3 to = c.GetCenterPoint();
                Send(from, to);
                Burst(p, s, to);
            }
            targets.Clear();
        }

        /// <summary>
        /// In Wet storm mode, Wet enemies in range are taken in the order found, up to MaxBolts.
        /// Every other enemy goes through reservoir sampling: the k-th candidate replaces the pick
        /// with chance 1/k, so nearest ends up a uniformly random candidate, not the closest.
        /// </summary>
        static void Collect(Player p, Vector3 pos, float radius, StatSet s)
        {
            targets.Clear();
            near.Clear();
            Character.GetCharactersInRange(pos, radius + 4f, near);
            bool storm = WetStorm(s);
            Character nearest = null; int n = 0;
            for (int i = 0; i < near.Count; i++)
            {
                Character c = near[i];
                if (c == null || c == p) continue;
                if (c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                Vector3 d = c.transform.position - pos;
                d.y = 0;
                if (d.sqrMagnitude > radius * radius) continue;
                // Wet enemies past the sixth are dropped here and never enter the random pick.
                if (storm && DamageNet.Has(c, SEMan.s_statusEffectWet))
                {
                    if (targets.Count < MaxBolts) targets.Add(c);
                    continue;
                }
                n++;
                if (UnityEngine.Random.Range(0, n) == 0) nearest = c;
            }
            near.Clear();
            // The random enemy is used only for the plain storm and only when no Wet target was
            // found, so with both modes on, Wet enemies take priority.
            if (targets.Count == 0 && Wanted(s) && nearest != null) targets.Add(nearest);
        }

        /// <summary>
        /// Every enemy within Splash (2.5 m) of the point takes 12 lightning damage, scaled by
        /// DamageModel. Splashes of close targets overlap, so one enemy can be hit several times in
        /// the same strike.
        /// </summary>
        static void Burst(Player p, StatSet s, Vector3 point)
        {
            near.Clear();
            AreaReach.InRange(point, Splash, near);
            for (int i = 0; i < near.Count; i++)
            {
                Character c = near[i];
                if (c == null || c == p) continue;
                if (c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;

                HitData h = new HitData();
                h.m_damage.m_lightning = Damage;
                // s may be null here when a Force flag is on, so its damage bonus then counts as
                // zero.
                DamageModel.Scale(ref h.m_damage, s, s?.Get(Stat.DamagePct) ?? 0f);
                h.m_point = c.GetCenterPoint();
                h.m_dir = Vector3.down;
                h.m_hitType = HitData.HitType.PlayerHit;
                h.m_pushForce = 0f;
                h.m_skill = Skills.SkillType.None;
                h.m_skillRaiseAmount = 0f;
                h.SetAttacker(p);
                c.Damage(h);
            }
            near.Clear();
        }

        /// <summary>
        /// Picks a random point in a disc of the given radius around the player and drops it to the
        /// ground below. If no ground is found, the point is placed 3 m under the player's height.
        /// </summary>
        static Vector3 Ground(Vector3 pos, float radius)
        {
            Vector2 ring = UnityEngine.Random.insideUnitCircle * radius;
            Vector3 at = new Vector3(pos.x + ring.x, pos.y, pos.z + ring.y);
            if (Floor.Below(at, 1000f, out float ground)) { at.y = ground; return at; }
            at.y = pos.y - 3f;
            return at;
        }

        static readonly string[] Impacts = { "fx_JotunWitch_LightningBolt_Explosion", "fx_lightningweapon_hit", "fx_Lightning" };
        static readonly string[] BoltMaterials = { "fx_JotunWitch_LightningBolt_Explosion", "vfx_HitSparks" };
        static readonly List<Character> near = new List<Character>();
        static readonly List<Character> targets = new List<Character>();

        /// <summary>
        /// Runs once per scene. looked is set only once ZNetScene exists, so earlier calls retry
        /// later. The first existing impact prefab wins. For the material, only the first prefab
        /// that yields any is used: the first material whose name contains "additive", otherwise
        /// the last non-null one in that prefab.
        /// </summary>
        static void Look()
        {
            if (looked) return;
            ZNetScene zs = ZNetScene.instance;
            if (zs == null) return;
            looked = true;
            foreach (string id in Impacts) { impact = zs.GetPrefab(id); if (impact != null) break; }
            if (impact == null) Plugin.Log?.LogWarning("Парение: не нашёл эффекта удара молнии");
            foreach (string id in BoltMaterials)
            {
                GameObject go = zs.GetPrefab(id);
                if (go == null) continue;
                foreach (var r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (r.sharedMaterial != null) { boltMaterial = r.sharedMaterial; if (boltMaterial.name.Contains("additive")) break; }
                if (boltMaterial != null) break;
            }
            if (boltMaterial == null) Plugin.Log?.LogWarning("Парение: не нашёл материала для луча молнии");
            Plugin.Log?.LogInfo($"Парение: гроза готова, удар {(impact != null ? impact.name : "-")}, луч {(boltMaterial != null ? boltMaterial.name : "-")}");
        }

        static void Flash(Vector3 point)
        {
            Look();
            if (impact != null) Fx.Local(impact, point, Quaternion.identity, null);
        }

        /// <summary>
        /// Builds a status line in Russian. It lists the active modes and the current radius, and
        /// says whether the impact and beam assets were found, not found, or not searched yet.
        /// </summary>
        public static string Report(Player p)
        {
            string mode = (Wanted(Progress.Current?.Stats) ? "гроза " : "")
                + (Raining(Progress.Current?.Stats) ? "дождь " : "") + (WetStorm(Progress.Current?.Stats) ? "шквал" : "");
            if (mode.Length == 0) mode = "выключено";
            return $"гроза: {mode.Trim()}, радиус {Radius(p):0.#} м, "
                + $"удар {(impact != null ? impact.name : (looked ? "НЕ НАЙДЕН" : "не искали"))}, "
                + $"луч {(boltMaterial != null ? boltMaterial.name : (looked ? "НЕ НАЙДЕН" : "не искали"))}";
        }

        /// <summary>
        /// A ring of 12 reusable beams, each shown for 0.16 s. Each new beam takes the next slot in
        /// turn and overwrites whatever was there.
        /// </summary>
        static class Bolts
        {
            const int Pool = 12;
            const float Life = 0.16f;
            const int Joints = 9;
            static readonly LineRenderer[] lines = new LineRenderer[Pool];
            static readonly float[] until = new float[Pool];
            static int next;

            public static void Draw(Vector3 from, Vector3 to)
            {
                Look();
                if (boltMaterial == null) return;
                int slot = next++ % Pool;
                LineRenderer lr = lines[slot];
                if (lr == null)
                {
                    GameObject go = new GameObject(Rpc);
                    // Луч это локальная косметика на каждом клиенте.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    lr = go.AddComponent<LineRenderer>();
                    lr.sharedMaterial = boltMaterial;
                    lr.useWorldSpace = true;
                    lr.alignment = LineAlignment.View;
                    lr.textureMode = LineTextureMode.Stretch;
                    lr.numCapVertices = 0;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                    lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    lr.positionCount = Joints;
                    lines[slot] = lr;
                }
                // Jitter is 8% of the bolt length, clamped to 0.15–0.9: a 5 m bolt gets 0.4 and a
                // 20 m bolt gets 0.9. The sine band is 0 at both ends and 1 in the middle, so the
                // endpoints stay exact and the middle shakes most.
                float jitter = Mathf.Clamp(Vector3.Distance(from, to) * 0.08f, 0.15f, 0.9f);
                for (int i = 0; i < Joints; i++)
                {
                    float f = i / (float)(Joints - 1);
                    Vector3 p = Vector3.Lerp(from, to, f);
                    float band = Mathf.Sin(f * Mathf.PI);
                    p += UnityEngine.Random.insideUnitSphere * jitter * band;
                    lr.SetPosition(i, p);
                }
                lr.startWidth = 0.22f;
                lr.endWidth = 0.07f;
                Color cool = new Color(0.72f, 0.86f, 1f, 1f);
                lr.startColor = cool;
                lr.endColor = new Color(0.55f, 0.72f, 1f, 0.7f);
                lr.enabled = true;
                until[slot] = Time.time + Life;
            }

            public static void Expire()
            {
                for (int i = 0; i < Pool; i++)
                    if (lines[i] != null && lines[i].enabled && Time.time >= until[i]) lines[i].enabled = false;
            }

            public static void Clear()
            {
                for (int i = 0; i < Pool; i++)
                    if (lines[i] != null) lines[i].enabled = false;
            }

            /// <summary>
            /// The beam objects are DontDestroyOnLoad, so a scene change alone would keep them.
            /// Here they are destroyed and the slot counter restarts.
            /// </summary>
            public static void Drop()
            {
                for (int i = 0; i < Pool; i++)
                {
                    if (lines[i] != null) UnityEngine.Object.Destroy(lines[i].gameObject);
                    lines[i] = null;
                }
                next = 0;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
        static class Scene_End
        {
            /// <summary>
            /// Everything cached belongs to the ending scene: prefabs, the material, the RPC
            /// instance, timers and pooled beams. Clearing them makes the next scene look up and
            /// register again.
            /// </summary>
            static void Postfix()
            {
                impact = null;
                boltMaterial = null;
                looked = false;
                registeredOn = null;
                next = nextWet = 0f;
                near.Clear();
                targets.Clear();
                Bolts.Drop();
            }
        }
    }

    public static class LightningChain
    {
        /// <summary>
        /// Chain reach used when the LightningChainRadiusFlat stat is 0 or less.
        /// </summary>
        const float DefaultRadius = 6f;
        /// <summary>
        /// Cap on the chain level; Step is the delay before each jump.
        /// </summary>
        const int MaxDepth = 12;
        const float Step = 0.12f;

        const string Rpc = "PT_WetChain";
        static ZRoutedRpc registeredOn;
        /// <summary>
        /// Level of the chain hit Jump is dealing right now, and 0 for any other hit. It is set
        /// only around the synchronous Damage call, so the nested Postfix reads it.
        /// </summary>
        static int depth;
        /// <summary>
        /// Added to the stat chance: 0.25 adds 25 percentage points.
        /// </summary>
        public static float TestChance;

        static void Register()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null || r == registeredOn) return;
            r.Register<Vector3, Vector3>(Rpc, (_, a, b) => Show(a, b));
            registeredOn = r;
        }

        static void Show(Vector3 a, Vector3 b)
        {
            Smite.DrawBolt(a, b, new Color(0.65f, 0.85f, 1f, 1f),
                new Color(0.45f, 0.7f, 1f, 0.85f), 0.16f, 0.07f);
        }

        public static float Radius(StatSet s)
        {
            float v = s?.Get(Stat.LightningChainRadiusFlat) ?? 0f;
            return v > 0f ? v : DefaultRadius;
        }

        /// <summary>
        /// Picks a random Wet enemy near from, excluding from, p, players, dead and tamed
        /// characters, with the same 1/k sampling. Returns null if none qualifies. Only from is
        /// excluded, so an enemy hit earlier in the chain can be picked again.
        /// </summary>
        static Character Pick(Player p, Character from, float radius)
        {
            near.Clear();
            AreaReach.InRange(from.transform.position, radius, near);
            Character pick = null;
            int n = 0;
            for (int i = 0; i < near.Count; i++)
            {
                Character c = near[i];
                if (c == null || c == from || c == p || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
                if (!DamageNet.Has(c, SEMan.s_statusEffectWet)) continue;
                if (UnityEngine.Random.Range(0, ++n) == 0) pick = c;
            }
            near.Clear();
            return pick;
        }

        /// <summary>
        /// Waits Step seconds, then stops if the player or the target is gone or the target is
        /// dead. The beam starts at the previous target, or 1 m above the new one if the previous
        /// is gone. The hit carries the same lightning amount and skill, cannot be blocked or
        /// dodged, and raises no skill.
        /// </summary>
        static System.Collections.IEnumerator Jump(Player p, Character from, Character to,
            float lightning, Skills.SkillType skill, int level)
        {
            yield return new WaitForSeconds(Step);
            if (p == null || to == null || to.IsDead()) yield break;

            Vector3 a = from != null ? from.GetCenterPoint() : to.GetCenterPoint() + Vector3.up;
            Vector3 b = to.GetCenterPoint();
            Register();
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, a, b);
            else Show(a, b);

            HitData h = new HitData();
            h.m_damage.m_lightning = lightning;
            h.m_point = b;
            h.m_dir = (b - a).normalized;
            h.m_hitType = HitData.HitType.PlayerHit;
            h.m_pushForce = 0f;
            h.m_skill = skill;
            h.m_skillRaiseAmount = 0f;
            h.m_blockable = false;
            h.m_dodgeable = false;
            h.SetAttacker(p);

            // depth holds the level only for this call. finally resets it to 0 even if Damage
            // throws.
            depth = level;
            try { to.Damage(h); }
            finally { depth = 0; }
        }

        static readonly List<Character> near = new List<Character>();

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class Hit
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(Character __instance, HitData hit, out float __state)
                => __state = hit != null && hit.GetAttacker() == Player.m_localPlayer ? hit.m_damage.m_lightning : 0f;

            [HarmonyPriority(Priority.Last)]
            static void Postfix(Character __instance, HitData hit, float __state)
            {
                Player p = Player.m_localPlayer;
                if (p == null || __instance == null || __instance == p || hit == null || __state <= 0f) return;
                if (Phantoms.Is(hit) || hit.GetAttacker() != p || depth >= MaxDepth) return;
                StatSet s = Progress.Current?.Stats;
                float chance = (s?.Get(Stat.LightningWetChainChance) ?? 0f) + TestChance;
                if (chance <= 0f || UnityEngine.Random.value >= chance) return;
                Character to = Pick(p, __instance, Radius(s));
                if (to == null) return;
                Host.Run(Jump(p, __instance, to, __state, hit.m_skill, depth + 1));
            }
        }

        /// <summary>
        /// Static classes cannot run coroutines, so one persistent object, created on first use,
        /// hosts every jump. Being DontDestroyOnLoad, it keeps pending jumps across scene changes.
        /// </summary>
        class Host : MonoBehaviour
        {
            static Host one;
            public static void Run(System.Collections.IEnumerator job)
            {
                if (one == null)
                {
                    GameObject go = new GameObject("PT_LightningChainHost");
                    DontDestroyOnLoad(go);
                    one = go.AddComponent<Host>();
                }
                one.StartCoroutine(job);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class HookSpawn
        {
            /// <summary>
            /// Runs on every spawn; Register ignores repeats on the same instance.
            /// </summary>
            static void Postfix() => Register();
        }
    }
}
