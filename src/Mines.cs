using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Landmines.
    ///
    /// A Bombs projectile that comes to rest is planted instead of blowing up. It
    /// arms after a moment, and a ring around it shows its state. The next hostile
    /// creature to come within (sensor plus its own radius) triggers it on a short
    /// fuse. When a mine goes off, the armed or triggered mines within its blast
    /// join its chain and follow one after another, nearest first, so a line of
    /// mines walks itself from one end to the other. Every second link of a chain
    /// is tagged ChainSecond. The blast is the bomb's own explosion, run again
    /// where the mine lies.
    /// </summary>
    /// <remarks>
    /// Mine state changes are sent to the other players as a routed RPC, and each
    /// of them shows the ring and plays the cue on its own copy of the projectile.
    /// Nothing is drawn or played when headless.
    /// </remarks>
    public static class Mines
    {
        /// <summary>
        /// The order is the lifecycle: Prune, Show and MineLook test St &gt;= Exploded to mean
        /// finished, so Exploded and Fizzled must stay last.
        /// </summary>
        public enum State { Arming, Armed, Triggered, Exploded, Fizzled }

        /// <summary>
        /// Chain ids start at 1, because Trigger reads a passed chain of 0 as a request for a new
        /// one.
        /// </summary>
        private static int chainIds;
        private static readonly List<Mine> live = new List<Mine>();

        /// <summary>How many mines each chain has already had, for the second-link
        /// tag. Keyed by chain id, cleared on shutdown and on the local player's death.</summary>
        private static readonly Dictionary<int, int> chainLinks = new Dictionary<int, int>();

        public static readonly List<string> Log = new List<string>();
        public static string LastBy = "";
        /// <summary>
        /// Set only while Explode replays the bomb's blast, so the Aoe postfix and Firing can tell
        /// a mine blast from an ordinary hit.
        /// </summary>
        private static Mine firing;
        private static float firingBlast;
        public static int Planted, Armed, Triggered, Exploded, Fizzled, Chained;
        public static float LastFuse, LastBlast, LastSensor;

        public sealed class Mine : MonoBehaviour
        {
            public Projectile P;
            public State St;
            public float Blast;          // where it blows
            public float Sensor;         // where it hears something
            public float ArmAt;
            public float FireAt;
            public float BornAt;
            public int Chain;
            /// <summary>Where this mine sits in its chain (first, second, ...); set when
            /// it goes off.</summary>
            public int Link;
            internal MineLook Look;
        }

        /// <summary>The blast's own radius comes back through the AOE it builds.</summary>
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
        private static class Measure
        {
            /// <summary>
            /// Runs after other Setup postfixes, so the radius it reads has any of their changes.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Aoe __instance)
            {
                // Max keeps the largest AOE when one blast builds several; firingBlast is reset to
                // zero before each replay.
                if (firing != null && __instance != null) firingBlast = Mathf.Max(firingBlast, __instance.m_radius);
            }
        }

        private static StatSet S => Progress.Current?.Stats;
        private static float Knob(string id) => Tunables.Of(id);
        public static int Live { get { Prune(); return live.Count; } }
        public static IEnumerable<Mine> All { get { Prune(); return live; } }

        // ---- Planting -----------------------------------------------------

        private static Subjects Chip => Subjects.Of(Subject.Mines).Slotted();
        /// <summary>
        /// At least one mine is allowed even if the knob plus the stat rounds to zero or below.
        /// </summary>
        public static int Limit(StatSet s) => Mathf.Max(1, Mathf.RoundToInt(Knob("mine.limit") + (s != null ? s.Get(Stat.Limit, Chip) : 0f)));
        /// <summary>
        /// The fuse has a floor of 0.02 s, so a large negative delay stat can never make it zero or
        /// negative.
        /// </summary>
        public static float Fuse(StatSet s) => Mathf.Max(0.02f, s == null ? Knob("mine.fuse") : s.Apply(Stat.DelayPct, Knob("mine.fuse"), Chip));

        /// <summary>
        /// Walks backwards so RemoveAt never skips an entry; destroyed components and finished
        /// mines both drop out.
        /// </summary>
        private static void Prune() { for (int i = live.Count - 1; i >= 0; i--) if (live[i] == null || live[i].P == null || live[i].St >= State.Exploded) live.RemoveAt(i); }

        /// <summary>Called when a projectile comes to rest instead of blowing up.
        /// blast is the explosion's own size; the oldest mines fizzle when the limit
        /// is reached.</summary>
        public static Mine Plant(Projectile p, Vector3 at, float blast)
        {
            Prune();
            var s = S;
            int limit = Limit(s);
            while (live.Count >= limit) Fizzle(live[0]);
            var m = p.gameObject.AddComponent<Mine>();
            m.P = p;
            m.St = State.Arming;
            m.BornAt = Time.time;
            // A negative arm knob counts as zero, so the mine is armed on the next scan.
            m.ArmAt = Time.time + Mathf.Max(0f, Knob("mine.arm"));
            var f = WeaponAffixes.For(p.m_weapon, true, false, null);
            // The mine's own subjects: those of the weapon's affixes, plus the area
            // blast and mines.
            var mine = Subjects.Fighting(f);
            mine.Add(Subject.Area);
            mine.Add(Subject.Mines);
            // The blast: the explosion's size, scaled by the area factor and the
            // blast radius stat.
            float factor = Blasts.AreaFactor(s, mine)
                         * (1f + (s != null ? StatText.Clamp(Stat.BlastRadiusPct, s.Get(Stat.BlastRadiusPct)) : 0f));
            // A blast never drops below 0.5 m, even when the factor is zero or negative.
            m.Blast = Mathf.Max(0.5f, blast * factor);
            // The sensor: a share of the blast, never below its minimum.
            m.Sensor = Mathf.Max(Knob("mine.sensor-min"), m.Blast * Mathf.Clamp(Knob("mine.sensor"), 0.1f, 2f));
            LastSensor = m.Sensor;
            live.Add(m);
            Planted++;
            m.Look = p.gameObject.AddComponent<MineLook>();
            // Show runs after the mine is in live and has its MineLook, so the ring appears and
            // the Arming state is sent at once.
            Show(m);
            return m;
        }

        /// <summary>True while this projectile is going off as a mine.</summary>
        public static bool Firing(Projectile p)
            => p != null && p.GetComponent<Mine>() != null && p.GetComponent<Mine>() == firing;

        public static bool Is(Projectile p) => p != null && p.GetComponent<Mine>() != null;

        private static void Fizzle(Mine m)
        {
            // Removed before the null test, so a destroyed entry still leaves the list and the
            // limit loop moves on.
            live.Remove(m);
            if (m == null) return;
            m.St = State.Fizzled;
            Fizzled++;
            Show(m);
            // The owner removes the object itself; anyone else only drops the mine.
            var nv = m.P != null ? m.P.m_nview : null;
            // The networked object can only be destroyed by its owner; anyone else removes just
            // the component, leaving the projectile.
            if (nv != null && nv.IsValid() && nv.IsOwner()) ZNetScene.instance?.Destroy(m.P.gameObject);
            else if (m.P != null) UnityEngine.Object.Destroy(m);
        }

        /// <summary>Start a mine off. A chain passes its id forward so the fields know
        /// they are one fire, not two; a first trigger starts one of its own.</summary>
        public static void Trigger(Mine m, int chain, float delay)
        {
            // Only an armed mine can be started, so a second trigger on a hot mine is ignored and
            // does not reset its fuse or chain.
            if (m == null || m.St != State.Armed) return;
            m.St = State.Triggered;
            m.Chain = chain != 0 ? chain : ++chainIds;
            // FireAt is an earliest time; the detonation itself runs in Explode.
            m.FireAt = Time.time + Mathf.Max(0f, delay);
            Triggered++;
            LastFuse = delay;
            Show(m);
        }

        /// <summary>Trigger every armed mine as one chain, nearest to from first.
        /// Each one waits its fuse plus the chain gap per place in line, so the field
        /// walks out one mine at a time. Returns how many.</summary>
        public static int DetonateAll(Vector3 from)
        {
            Prune();
            var idle = new List<Mine>();
            foreach (var m in live) if (m.St == State.Armed) idle.Add(m);
            // Compares squared distances, which sort the same as distances and need no square
            // root.
            idle.Sort((a, b) => (a.transform.position - from).sqrMagnitude.CompareTo(
                                (b.transform.position - from).sqrMagnitude));
            int chain = ++chainIds;
            float fuse = Fuse(S), gap = Mathf.Max(0f, Knob("mine.chain-gap"));
            // Example: fuse 0.5 s and gap 0.2 s fire the third-nearest mine after 0.9 s.
            for (int i = 0; i < idle.Count; i++) Trigger(idle[i], chain, fuse + gap * i);
            return idle.Count;
        }

        private static void Explode(Mine m)
        {
            // Removed before anything else, so a failure below cannot leave the mine in live to
            // fire again.
            live.Remove(m);
            // Without a valid net view there is nothing to replay the blast through, so the mine
            // is only marked spent.
            if (m.P == null || m.P.m_nview == null || !m.P.m_nview.IsValid()) { m.St = State.Exploded; return; }
            // The chain's links, for the second-link tag and the log.
            chainLinks.TryGetValue(m.Chain, out int link);
            link++;
            // Links count across the whole chain, so a chain of 1, 2, 3 marks link 2 as
            // ChainSecond and links 1 and 3 as not.
            chainLinks[m.Chain] = link;
            m.Link = link;
            bool second = link % 2 == 0;
            m.St = State.Exploded;
            Exploded++;
            Vector3 at = m.transform.position;
            Show(m);

            // The bomb's own blast, run again through OnHit with the hit tagged as
            // sourced (and as every second link of its chain).
            var tag = HitTag.Sourced | (second ? HitTag.ChainSecond : HitTag.None);
            var token = HitContext.Push(tag);
            // Keeps the outer value so a blast that sets off another mine inside OnHit restores it
            // afterwards.
            var keep = firing;
            firing = m;
            firingBlast = 0f;
            try
            {
                m.P.m_didHit = false;       // the real landing already spoke; this is a blast
                m.P.OnHit(null, at, false, Vector3.up);
            }
            finally
            {
                firing = keep;
                HitContext.Pop(token);
            }
            // If the replay built no AOE, the planned blast radius is used for the chain reach.
            float used = firingBlast > 0f ? firingBlast : m.Blast;
            LastBlast = used;
            string entry = $"mine chain {m.Chain} link {link}{(second ? " (every second: ChainSecond)" : "")}, blast {used:0.00} m (planned {m.Blast:0.00}), at {at.x:0.0},{at.z:0.0}";
            // The log keeps only the first 64 entries until ClearReadings; later ones go only to
            // the plugin log.
            if (Log.Count < 64) Log.Add(entry);
            Plugin.Log?.LogInfo("[Mines] " + entry);
            // Its neighbours: the chain carries from mine to mine, nearest first.
            Prune();
            var near = new List<Mine>();
            foreach (var o in live)
                if (o != m && (o.St == State.Armed || o.St == State.Triggered)
                    && o.Chain != m.Chain
                    && (o.transform.position - at).sqrMagnitude <= used * used) near.Add(o);
            near.Sort((a, b) => (a.transform.position - at).sqrMagnitude.CompareTo((b.transform.position - at).sqrMagnitude));
            float fuse = Fuse(S), gap = Mathf.Max(0f, Knob("mine.chain-gap"));
            for (int i = 0; i < near.Count; i++)
            {
                var o = near[i];
                float delay = fuse + gap * i;
                if (o.St == State.Armed) Trigger(o, m.Chain, delay);
                else { o.Chain = m.Chain; o.FireAt = Mathf.Min(o.FireAt, Time.time + delay); }   // its own fire will win
                Chained++;
            }
        }

        /// <summary>Arm mines whose time has come, and trigger the nearest armed mine
        /// for each hostile creature within its sensor.</summary>
        private static void Scan(Player me, float now)
        {
            bool any = false;
            foreach (var m in live)
            {
                // A mine may arm and count as armed in the same pass.
                if (m.St == State.Arming && now >= m.ArmAt) { m.St = State.Armed; Armed++; Show(m); }
                if (m.St == State.Armed) any = true;
            }
            // With no armed mine the character scan is skipped.
            if (!any) return;
            float fuse = Fuse(S);
            foreach (var c in Character.GetAllCharacters())
            {
                // Players, tamed and dead creatures never set a mine off.
                if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if (!BaseAI.IsEnemy(me, c)) continue;
                Vector3 cp = c.transform.position;
                Mine best = null;
                float bd = float.MaxValue;
                for (int i = 0; i < live.Count; i++)
                {
                    var m = live[i];
                    if (m.St != State.Armed) continue;
                    // Reach adds the creature's radius, so a large creature triggers from farther
                    // away.
                    float reach = m.Sensor + c.GetRadius();
                    float d2 = (cp - m.transform.position).sqrMagnitude;
                    // Each creature picks only its nearest armed mine; two creatures can each
                    // start a different one.
                    if (d2 <= reach * reach && d2 < bd) { bd = d2; best = m; }
                }
                if (best != null)
                {
                    LastBy = $"{c.m_name} at {Mathf.Sqrt(bd):0.0} m (sensor {best.Sensor:0.0} + radius {c.GetRadius():0.0})";
                    // A chain id of 0 makes this trigger the start of a new chain.
                    Trigger(best, 0, fuse);
                }
            }
        }

        // ---- The mine reaching everyone else ------------------------------

        private const int Segments = 40;
        private const string FxRpc = "PT_MineFx";

        /// <summary>A flat ring of the given radius around the mine.</summary>
        private static UnityEngine.LineRenderer Ring(Transform at, float radius)
        {
            if (Env.Headless || Lines.Material == null) return null;
            var g = new GameObject("PT_MineRing");
            g.transform.SetParent(at, false);
            var line = g.AddComponent<LineRenderer>();
            line.sharedMaterial = Lines.Material;
            // World-space points are computed once here, so the ring stays where it was drawn even
            // if the mine moves.
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = Segments;
            line.alignment = LineAlignment.TransformZ;
            line.numCapVertices = 0;
            // Faces the line down so its flat side lies along the ground.
            g.transform.rotation = Quaternion.LookRotation(Vector3.down);
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            // Raised 6 cm so the ring does not sink into the ground it lies on.
            Vector3 c = at.position + Vector3.up * 0.06f;
            for (int i = 0; i < Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                line.SetPosition(i, c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius);
            }
            line.startWidth = line.endWidth = 0.06f;
            return line;
        }

        private static readonly Color Arming = new Color(1f, 0.75f, 0.3f, 0.35f);
        private static readonly Color ArmedC = new Color(1f, 0.45f, 0.1f, 0.8f);
        private static readonly Color Hot = new Color(1f, 0.15f, 0.05f, 1f);

        private static void Paint(LineRenderer line, State st)
        {
            if (line == null) return;
            Color col;
            float width = 0.06f;
            switch (st)
            {
                case State.Arming:
                    col = Arming;
                    // The alpha varies between 60% and 100% of the base colour, once per second.
                    col.a *= 0.6f + 0.4f * Mathf.PingPong(Time.time * 2f, 1f);
                    break;
                case State.Armed:
                    col = ArmedC;
                    width = 0.07f;
                    break;
                case State.Triggered:
                    col = Hot;
                    width = 0.1f;
                    // Blinks three times a second: dim for the first half of each cycle.
                    if (Mathf.Repeat(Time.time * 6f, 1f) < 0.5f) col.a = 0.35f;
                    break;
                default:
                    col = Color.clear;
                    break;
            }
            line.startColor = line.endColor = col;
            line.startWidth = line.endWidth = width;
        }

        public sealed class MineLook : MonoBehaviour
        {
            public State St;
            public float Radius;
            private LineRenderer ring;
            private float next;

            public void Set(State st, float radius)
            {
                St = st;
                Radius = radius;
                // A ring is made only for a live state, so a mirrored Exploded message never
                // creates one.
                if (ring == null && st < State.Exploded) ring = Mines.Ring(transform, radius);
                if (st >= State.Exploded)
                {
                    if (ring != null) Destroy(ring.gameObject);
                    ring = null;
                    // Removing the component also stops Update, and Apply will not add a new one
                    // for a finished state.
                    Destroy(this);  // nothing to mark any more
                    return;
                }
                Paint(ring, St);
            }

            private void Update()
            {
                // The ring pulses while it winds up, so a planted mine looks planted.
                if (ring == null || Time.time < next) return;
                // Repainted at most ten times a second; only Arming and Triggered change over
                // time.
                next = Time.time + 0.1f;
                Paint(ring, St);
            }
        }

        /// <summary>Kinds of cue, keyed by what the mine is doing.</summary>
        private enum Kind { Arm, Trigger, Fizzle }
        private static readonly Dictionary<Kind, string[][]> cues = new Dictionary<Kind, string[][]>
        {
            { Kind.Arm,     new[] { new[] { "sfx_build_hammer_metal" }, new[] { "vfx_HitSparks" } } },
            { Kind.Trigger, new[] { new[] { "sfx_FireAddFuel", "sfx_bomb_throw" }, new[] { "vfx_HitSparks" } } },
            { Kind.Fizzle,  new[] { new[] { "vfx_RockHit" }, new[] { "sfx_FireAddFuel" } } },
        };

        // ---- Local look; everyone else mirrors it -------------------------

        private static readonly Dictionary<ZDOID, (State St, float R, float Since)> pending = new();
        private static readonly List<ZDOID> done = new();

        /// <summary>Shows the mine's state here and sends it to the other players.</summary>
        private static void Show(Mine m)
        {
            // The ring shows the sensor radius, not the blast radius.
            m.Look?.Set(m.St, m.Sensor);
            Sound(m.St, m.transform.position);
            // Registering here covers a dispatcher that appeared after the player spawned.
            Register();
            var nv = m.P != null ? m.P.m_nview : null;
            if (ZRoutedRpc.instance == null || nv == null || !nv.IsValid()) return;
            // Target 0 sends to everyone; the handler ignores the sender's own copy, since it
            // already drew and played it here.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, FxRpc, nv.GetZDO().m_uid, (int)m.St, m.Sensor, m.transform.position);
            FxSent++;
        }

        private static void Receive(ZDOID id, State st, float radius, Vector3 at)
        {
            if (Env.Headless) return;
            var cam = GameCamera.instance;
            // With no camera the sound is always played; otherwise only within fx.audible metres.
            bool heard = cam == null || (cam.transform.position - at).sqrMagnitude <= Tunables.Of("fx.audible")*Tunables.Of("fx.audible");
            // The mine may not have streamed in yet. Either way, the messenger is enough
            // for the sound, so that part never waits.
            if (!Apply(id, st, radius)) pending[id] = (st, radius, Time.time);
            if (heard) Sound(st, at);
        }

        private static bool Apply(ZDOID id, State st, float radius)
        {
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            if (go == null) return false;
            var look = go.GetComponent<MineLook>();
            if (look == null && st < State.Exploded) { look = go.AddComponent<MineLook>(); LooksMade++; }
            look?.Set(st, radius);
            return true;
        }

        private static void Sound(State st, Vector3 at)
        {
            switch (st)
            {
                case State.Armed: Cue(Kind.Arm, at); break;
                case State.Triggered: Cue(Kind.Trigger, at); break;
                case State.Fizzled: Cue(Kind.Fizzle, at); break;
            }
        }

        // ---- Forget -------------------------------------------------------

        private static void Reset()
        {
            live.Clear();
            chainLinks.Clear();
            firing = null;
        }

        /// <summary>Clear the counters, the log and the chain links.</summary>
        public static void ClearReadings()
        {
            Log.Clear();
            LooksMade = FxReceived = FxSent = Chained = Fizzled = Exploded = Triggered = Armed = Planted = 0;
            LastBy = "";
            chainLinks.Clear();
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class Exit { private static void Prefix() => Reset(); }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class Death { private static void Prefix(Player __instance) { if (__instance == Player.m_localPlayer) chainLinks.Clear(); } }

        public static int FxSent, FxReceived, LooksMade;

        /// <summary>The routed-RPC dispatcher the handler was registered with; a new
        /// dispatcher gets it registered again.</summary>
        private static ZRoutedRpc registered;

        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZDOID, int, float, Vector3>(FxRpc, (sender, id, st, radius, at) =>
            {
                // The sender already showed its own state, so its echo is dropped.
                if (sender == ZRoutedRpc.instance.m_id) return;
                FxReceived++;
                try { Receive(id, (State)st, radius, at); }
                catch (Exception e) { LogOnce.Say("[Mines]", "mine state from another player: " + e.Message, true); }
            });
            registered = ZRoutedRpc.instance;
        }

        private static float nextRetry;

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Hook { private static void Postfix() => registered = null; }

        /// <summary>The local player's spawn registers the handler.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Join { private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) Register(); } }

        /// <summary>A mine whose ring never appeared is retried every quarter second
        /// until it gets one or three seconds have passed.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Retry
        {
            private static void Postfix(Player __instance)
            {
                if (pending.Count == 0 || __instance != Player.m_localPlayer || Time.time < nextRetry) return;
                nextRetry = Time.time + 0.25f;
                done.Clear();
                // Entries are marked first and removed after, because the dictionary cannot change
                // while it is enumerated.
                foreach (var e in pending) if (Apply(e.Key, e.Value.St, e.Value.R) || Time.time - e.Value.Since > 3f) done.Add(e.Key);
                foreach (var id in done) pending.Remove(id);
            }
        }

        /// <summary>Fires triggered mines whose time has come, and scans for arming
        /// and intruders at the scan interval.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || live.Count == 0) return;
                float now = Time.time;
                // Backwards, with a bounds check, because Explode can remove this and other mines
                // from live in the same pass.
                for (int i = live.Count - 1; i >= 0; i--)
                    if (i < live.Count)
                    {
                        var m = live[i];
                        if (m == null || m.P == null) { live.RemoveAt(i); continue; }
                        if (m.St == State.Triggered && now >= m.FireAt)
                            try { Explode(m); } catch (Exception e) { Guard.Report("mines: explosion", e); live.Remove(m); }
                    }

                if (now < nextScan) return;
                // The interval is at least 50 ms even if the knob is zero or negative.
                nextScan = now + Mathf.Max(0.05f, Knob("mine.scan"));
                try { Scan(__instance, now); } catch (Exception e) { Guard.Report("mines: scan", e); }
            }
        }

        private static float nextScan;

        private static void Cue(Kind k, Vector3 at)
        {
            // Each tier is a list of alternatives: the first name that resolves plays, then the
            // loop moves to the next tier.
            if (Env.Headless || !cues.TryGetValue(k, out var cue)) return;
            foreach (var tier in cue)
                foreach (var name in tier)
                {
                    var prefab = WaveFx.Resolve(name);
                    if (prefab == null) continue;
                    var o = Fx.Local(prefab, at + Vector3.up * 0.1f, Quaternion.identity, null);
                    if (o != null && name.StartsWith("vfx_"))
                    {
                        // Keep the effects low and small so they read as a flash
                        // around the mine.
                        o.transform.localScale *= 0.3f;
                        foreach (var ps in o.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            // Hierarchy scaling makes the particles follow the 0.3 scale set on
                            // the root object.
                            var main = ps.main; main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        }
                    }
                    if (o != null && name.StartsWith("sfx_"))
                        foreach (var z in o.GetComponentsInChildren<ZSFX>(true)) z.SetVolumeModifier(0.6f);
                    // Stops after one effect per tier, the one that resolved.
                    break;
                }
        }
    }
}
