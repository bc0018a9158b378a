/*
 * Builds and runs the traps of one halls room and records which checkpoint the local player last
 * stood at. Build adds a host only when the room layout lists traps or checkpoints. Start then
 * turns each trap definition into a Trap subclass with its own scene object, and registers the
 * host in the static live table keyed by run. Update ticks every trap each frame on the shared
 * clock HallsRun.Now, passing the local player only when Armed holds. Darts and tiles are
 * triggered locally, sent with Run.Broadcast, and started through the static Event entry point.
 * Damage goes through Hurt, which leaves at least one health.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// Ловушки чертогов по описанию комнаты: урон через HallsHazardFx, у каждой
    /// своё состояние для прогноза. Срабатывает только у того, кто в комнате
    /// и видит комнату; все игроки идут по одним общим часам.
    public class HallsTraps : MonoBehaviour
    {
        /// <summary>
        /// Set by Build before Start runs. Armed compares Node with Run.Node, so the traps of a
        /// room the run has left stop hurting the local player while they still animate.
        /// </summary>
        public HallsRun Run = null!;
        public int Node, Floor;
        /// <summary>
        /// The room layout resolved in Build; Start reads the trap definitions from it and
        /// Checkpoints reads the checkpoint positions.
        /// </summary>
        private Layout lay = null!;
        /// <summary>
        /// One instance per trap definition. Start fills D, Owner, Phase and Root before calling
        /// Build, and Update calls Tick every frame with me set to null whenever the local player
        /// is not armed.
        /// </summary>
        private abstract class Trap
        {
            public HallsSuite.Trap D = null!;
            public HallsTraps Owner = null!;
            public Transform? Root;
            /// <summary>
            /// Phase shifts the shared clock per trap so traps of one kind do not move in lockstep;
            /// Cool is a Time.time deadline before which the trap will not hit again.
            /// </summary>
            public float Phase, Cool;
            public abstract void Build();
            public abstract void Tick(double now, Player? me);
            /// <summary>
            /// Maps a room-local point to world space through the run's current room transform.
            /// </summary>
            public Vector3 W(Vector3 local) => Owner.Run.World(HallsRun.RoomAt, local);
            /// "tele" / "hit" / "idle" — телеграф и удар для общей полоски прогноза.
            public virtual string State => "";
        }

        /// <summary>
        /// Takes the trial of the route node when a route exists and node is non-negative, and
        /// otherwise the run's current trial. The host is parented with its local transform kept,
        /// so it sits at the room root's origin.
        /// </summary>
        public static HallsTraps? Build(HallsRun run, Transform root, int node, int floor)
        {
            var room = run.Route != null && node >= 0 ? run.Route[node].Trial : run.CurrentTrial;
            var lay = run.LayoutOf(HallsRooms.Kind.Room, room);
            // A room with neither traps nor checkpoints gets no host at all, and the caller
            // receives null.
            if (HallsSuite.Traps(lay).Count == 0 && HallsSuite.Checkpoints(lay).Count == 0) return null;
            var host = new GameObject("PT_HallsTraps");
            host.transform.SetParent(root, false);
            var hosted = host.AddComponent<HallsTraps>();
            hosted.Run = run; hosted.Node = node; hosted.Floor = floor; hosted.lay = lay;
            return hosted;
        }

        /// <summary>
        /// Filled in Start and read by Update, Census and Event; each entry is ticked in list
        /// order.
        /// </summary>
        private readonly List<Trap> traps = new();

        private void Start()
        {
            // The five materials are static and are assigned together, so checking ink alone tells
            // whether any host has already created them; later hosts reuse the same instances.
            if (ink == null)
            {
                ink = HallsProp.Mat("PT halls trap ink", new Color(.05f, .04f, .035f));
                iron = HallsProp.Mat("PT halls trap iron", new Color(.32f, .31f, .3f));
                flameMat = HallsProp.Mat("PT halls flame", new Color(1f, .55f, .18f));
                gasMat = HallsProp.Mat("PT halls gas", new Color(.5f, .85f, .3f));
                dustMat = HallsProp.Mat("PT halls dust trap", new Color(.7f, .62f, .5f));
            }
            // Registered before the traps are built so Event and Census can find this host; a
            // newer host for the same run replaces the older entry.
            live[Run] = this;
            foreach (var def in HallsSuite.Traps(lay))
            {
                // An unknown kind maps to null and the definition is skipped, with no object or
                // list entry created.
                Trap? t = def.Kind switch
                {
                    "flame" => new Flame(),
                    "spikes" => new Spikes(),
                    "pit" => new Pit(),
                    "darts" => new Darts(),
                    "pendulum" => new Pendulum(),
                    "tiles" => new Tiles(),
                    "vent" => new Vent(),
                    _ => null
                };
                if (t == null) continue;
                // Phase from index and first letter: Idx 2 of kind "flame" gives 2 × 1.37 + 102 ×
                // 0.11 = 2.74 + 11.22 = 13.96 seconds of offset.
                t.D = def; t.Owner = this; t.Phase = def.Idx * 1.37f + def.Kind[0] * .11f;
                var go = new GameObject("PT_Trap_" + def.Kind + def.Idx);
                // Trap roots go under the host's parent (the room root), not under the host, so
                // def.Pos and def.Yaw are read in room space.
                go.transform.SetParent(transform.parent, false);
                go.transform.localPosition = def.Pos;
                go.transform.localRotation = Quaternion.Euler(0, def.Yaw, 0);
                t.Root = go.transform;
                // A trap whose Build throws is still added to the list, and any errors from its
                // Tick are caught in Update.
                try { t.Build(); } catch (Exception e) { LogOnce.Say("[Чертоги]", "ловушка " + def.Kind + ": " + e.Message, true); }
                // Набор чертожной ловушки по этажу — свой под каждый вид.
                try
                {
                    // The kit name carries the floor's set, clamped into 1..5; a set of 7 gives
                    // the suffix "floor5", and 0 gives "floor1".
                    HallsKits.Place("halls-kit-trap-" + def.Kind + "-floor" + Mathf.Clamp(HallsRooms.SetOf(Floor), 1, 5),
                        go.transform, Vector3.zero, Quaternion.identity, null, 1f);
                }
                catch (Exception e) { LogOnce.Say("[Чертоги]", "набор ловушки: " + e.Message, true); }
                traps.Add(t);
            }
            HallsLight.Tame(transform.parent);
        }
        private void OnDestroy()
        {
            // Removes the live entry only if it still points to this host, so destroying an old
            // host does not unregister its replacement; keys that compare equal to null are pruned
            // as well.
            if (Run != null && live.TryGetValue(Run, out var cur) && cur == this) live.Remove(Run);
            foreach (var dead in live.Keys.Where(r => r == null).ToList()) live.Remove(dead);
            // Контрольная точка — забег кончился его провалом или победой, а не
            // сменой зала. Не держать её в памяти до конца сервера.
            if (Run != null && (!Run.Valid || Run.Phase != 1)) lastCheckpoint.Remove(CpKey);
        }

        /// Ловушки опасны только тому, кто сейчас в комнате и видит комнату.
        private bool Armed(Player? me)
            => me != null && !me.IsDead() && Run != null && Run.Valid && Run.Phase == 1
               && Run.Node == Node && Run.Z.GetBool("h.su")
               && Run.InRoom(me.transform.position) && !me.IsTeleporting();

        /// <summary>
        /// Traps animate even when the player is not armed, since Tick still runs with me as null;
        /// only hits and checkpoint recording need armedMe.
        /// </summary>
        private void Update()
        {
            if (Run == null || !Run.Valid) return;
            var me = Player.m_localPlayer;
            var now = HallsRun.Now;
            var armedMe = Armed(me) ? me : null;
            foreach (var t in traps)
            {
                // Each Tick is wrapped on its own, so one throwing trap does not stop the traps
                // after it in the list.
                try { t.Tick(now, armedMe); }
                catch (Exception e) { LogOnce.Say("[Чертоги]", "ловушка: " + e.Message, true); }
            }
            if (armedMe != null) Checkpoints(armedMe);
        }

        // ---- контрольные точки ----
        private string CpKey => Run.Id + ":" + Node;
        /// Последняя пройденная точка по ключу «забег:комната».
        private static readonly Dictionary<string, int> lastCheckpoint = new();
        /// <summary>
        /// Every checkpoint is checked each frame, and any within 4 units horizontally and 3
        /// vertically overwrites the record. When two overlap, the one with the higher index wins
        /// because it is written last.
        /// </summary>
        private void Checkpoints(Player me)
        {
            // Запоминается точка, рядом с которой игрок стоит.
            var cps = HallsSuite.Checkpoints(lay);
            for (int i = 0; i < cps.Count; i++)
            {
                var w = Run.World(HallsRun.RoomAt, cps[i]);
                if (HallsRooms.Flat(w, me.transform.position) < 4f
                    && Mathf.Abs(w.y - me.transform.position.y) < 3f)
                    lastCheckpoint[CpKey] = i;
            }
        }

        /// Индекс последней пройденной точки комнаты (-1 — ни одной).
        public static int LastCheckpoint(HallsRun run)
            => run != null && lastCheckpoint.TryGetValue(run.Id + ":" + run.Node, out var i) ? i : -1;
        /// Задать пройденную точку текущей комнаты.
        public static void SetCheckpoint(HallsRun run, int i)
        {
            // A null run is ignored; any index, including -1, is stored as given.
            if (run != null) lastCheckpoint[run.Id + ":" + run.Node] = i;
        }

        // ---- где ловушки прямо сейчас и в каком они состоянии ----
        /// (вид, номер по карте, состояние, мировая точка) — для экрана власти.
        public static List<(string kind, int idx, string state, Vector3 at)> Census(HallsRun run)
        {
            // With no live host for the run, an empty list is returned rather than null.
            if (run == null || !live.TryGetValue(run, out var t) || t == null) return new();
            // A trap with no Root reports Vector3.zero as its position.
            return t.traps.Select(x => (x.D.Kind, x.D.Idx, x.State,
                x.Root != null ? x.Root.position : Vector3.zero)).ToList();
        }

        // ---- общая часть ----
        private static GameObject Cube(Transform parent, Vector3 pos, Vector3 size, Material m,
            Quaternion? rot = null)
        {
            // The primitive's collider is removed so trap visuals never block movement; hits are
            // computed by each trap's own geometry checks.
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos; g.transform.localScale = size;
            g.transform.localRotation = rot ?? Quaternion.identity;
            var mr = g.GetComponent<MeshRenderer>();
            if (mr != null && m != null) { mr.sharedMaterial = m; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }
            return g;
        }
        /// Дым/вспышка: всплывающая струя, режим меняется снаружи (rate).
        private static ParticleSystem Particles(Transform parent, Vector3 pos, Material m,
            Color c, float size, float life, float rate, float speed)
        {
            // Looping emitter in world space whose alpha fades in over the first 15% of life and
            // out to zero. A rate of 0 keeps it silent until Rate or Emit is called.
            var go = new GameObject("fx"); go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true; main.startLifetime = life; main.startSpeed = speed;
            main.startSize = size; main.startColor = c; main.maxParticles = 400;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission; em.rateOverTime = rate;
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            if (rend != null) { rend.sharedMaterial = m; rend.renderMode = ParticleSystemRenderMode.Billboard; }
            return ps;
        }
        /// <summary>
        /// Tolerates a null system, so traps can call it whatever state their Build left them in.
        /// </summary>
        private static void Rate(ParticleSystem? ps, float rate)
        { if (ps == null) return; var em = ps.emission; em.rateOverTime = rate; }
        /// Высота ступней над точкой пола.
        internal static float Feet(Player me, Vector3 floor)
            => me.transform.position.y - floor.y;
        /// <summary>
        /// The share is turned into damage by Run.TrapDamage, then capped below current health:
        /// with 30 health a 40 damage hit becomes 29, and with 0.5 health it becomes 0.
        /// </summary>
        private void Hurt(Player me, float share, HitKind k, Vector3 from, float push = 0f)
        {
            if (me == null) return;
            float d = Run.TrapDamage(share);
            // Ловушка не добивает: оставляет хотя бы единицу здоровья.
            float hp = me.GetHealth();
            if (d >= hp) d = Mathf.Max(0, hp - 1f);
            HallsHazardFx.Hit(me, d, k, from, push);
        }
        /// Пропасть: урон падением, обратно к последней контрольной точке.
        private void Fall(Player me)
        {
            // Falling costs a 0.6 share of trap damage, starts a bleed, and moves the player to
            // the recorded checkpoint of this room.
            Hurt(me, 0.6f, HitKind.Pierce, me.transform.position + Vector3.down, 0);
            // The bleed runs on this host, so destroying the host stops the remaining ticks.
            StartCoroutine(Bleed(me));
            HallsRun.Fx("sfx_spear_poke", me.transform.position);
            HallsRun.Fx("vfx_HitSparks", me.transform.position);
            // With no recorded checkpoint, -1 is passed to CheckpointWorld.
            int cpRoom = lastCheckpoint.TryGetValue(CpKey, out var c) ? c : -1;
            HallsRun.Place(me, Run.CheckpointWorld(cpRoom));
            HallsUI.Say(Run, "pit");
        }
        /// Кровотечение: четыре тика раз в секунду, до смерти не доводит.
        private IEnumerator Bleed(Player me)
        {
            // Each second deals the smaller of a 0.06 trap-damage share and health minus one. With
            // 5 health and 3 per tick: 3 leaves 2, then 1 leaves 1, then the cap is 0 and the loop
            // ends early.
            for (int t = 0; t < 4; t++)
            {
                yield return new WaitForSeconds(1f);
                // Stops if the player object is gone or already dead while waiting.
                if (me == null || me.IsDead()) yield break;
                float keep = Mathf.Min(Run.TrapDamage(0.06f), Mathf.Max(0, me.GetHealth() - 1f));
                if (keep <= 0) yield break;
                var hit = new HitData();
                hit.m_damage.m_slash = keep; hit.m_point = me.GetCenterPoint();
                me.ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
            }
        }

        // ===================== виды ловушек =====================
        // 1. огнемёт: огонь два периода, короткий телеграф, поворот по кругу или по дуге.
        private sealed class Flame : Trap
        {
            private Transform head = null!;
            private ParticleSystem jet = null!;
            private Light glow = null!;
            private float len, period, arc, yaw0;
            /// <summary>
            /// shownOn starts true to match the fire objects, which are created active, so the
            /// first idle Tick switches them off. was starts true so a telegraph on the first frame
            /// still plays its sound.
            /// </summary>
            private bool was = true, shownOn = true;
            private string state = "";
            public override string State => state;
            private readonly List<GameObject> fires = new();
            public override void Build()
            {
                // Size is read as x = jet length, y = period and z = sweep arc in degrees, with
                // defaults of 6, 6 and a full 360.
                len = D.Size.x > .5f ? D.Size.x : 6f;
                period = D.Size.y > .5f ? D.Size.y : 6f;
                arc = D.Size.z > 1f ? D.Size.z : 360f; yaw0 = D.Yaw;
                // Корпус — напольная жаровня; без неё — железный короб.
                var safe = Decor.Local(Owner!.Floor >= 3 ? "piece_brazierfloor02" : "piece_brazierfloor01",
                    Root!, Vector3.zero, Quaternion.identity, new Vector3(.9f, .7f, .9f));
                // Falls back to a plain iron box when the brazier prop is not available.
                if (safe == null) Cube(Root!, new Vector3(0, .45f, 0), new Vector3(.7f, .9f, .7f), iron);
                else HallsProp.Gut(safe);
                head = new GameObject("head").transform;
                head.SetParent(Root, false);
                head.localPosition = new Vector3(0, .75f, 0);
                Cube(head, new Vector3(0, 0, .3f), new Vector3(.22f, .22f, .7f), iron);
                jet = Particles(head, new Vector3(0, 0, .65f), flameMat,
                    new Color(1, .6f, .2f, .9f), .55f, .42f, 140f, len / .42f);
                var shape = jet.shape; shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 5f; shape.radius = .05f;
                var main = jet.main; main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startSize = new ParticleSystem.MinMaxCurve(.35f, .9f);
                var sol = jet.sizeOverLifetime; sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, .6f, 1, 1.8f));
                // Огонь вдоль всей дальности струи.
                for (float z = .7f; z <= len; z += .8f)
                {
                    // Fire props scale from 0.45 near the head up to 0.9 at the far end of the
                    // jet.
                    var f = Decor.Local("fx_CinderFire_Burn", head, new Vector3(0, -.15f, z),
                        Quaternion.Euler(90, 0, 0), Vector3.one * Mathf.Lerp(.45f, .9f, z / len));
                    if (f != null) { f.name = "jet fire"; fires.Add(f); }
                }
                var lg = new GameObject("jet light"); lg.transform.SetParent(head, false);
                lg.transform.localPosition = new Vector3(0, .3f, len * .5f);
                glow = lg.AddComponent<Light>();
                glow.type = LightType.Point; glow.color = new Color(1, .5f, .15f);
                glow.range = len; glow.intensity = 1.2f; glow.shadows = LightShadows.None;
            }
            public override void Tick(double now, Player? me)
            {
                double ph = now + Phase;
                // One cycle is two periods of fire plus 1.6 s off. With period 6 the cycle is
                // 13.6: firing for 0–12, idle for 12–12.9, and telegraph for 12.9–13.6.
                float cyc = period * 2 + 1.6f, at = (float)(ph % cyc);
                bool firing = at < period * 2, tele = !firing && at > cyc - .7f;
                // A full-circle trap turns once per period. A smaller arc swings sinusoidally
                // between -arc/2 and +arc/2, taking one period per back-and-forth.
                float a = arc >= 359 ? (float)((ph % period) / period * 360) : arc * .5f * Mathf.Sin((float)(ph / period * Math.PI * 2));
                head.localRotation = Quaternion.Euler(0, a, 0);
                Rate(jet, firing ? 140 : (tele ? 18 : 0));
                glow.enabled = firing || tele; glow.intensity = firing ? 1.2f : .4f;
                // Fire objects are toggled only when the firing state changes, not every frame.
                if (firing != shownOn) { shownOn = firing; foreach (var f in fires) if (f != null) f.SetActive(firing); }
                // The fuel sound plays on the first telegraph frame only; was turns false while
                // the telegraph lasts.
                if (tele && was) HallsRun.Fx("sfx_FireAddFuel", head.position);
                was = !tele;
                state = firing ? "hit" : tele ? "tele" : "idle";
                if (!firing || me == null || Time.time < Cool) return;
                // h is the player's height above the trap base; above 0.95 the jet passes
                // underneath, so jumping avoids it.
                var to = me.transform.position - head.position; float h = me.transform.position.y - Root!.position.y;
                to.y = 0; float d = to.magnitude;
                if (d > len || d < .2f || h > .95f) return;
                var fwd = head.forward; fwd.y = 0;
                float ang = Vector3.Angle(fwd, to);
                // The hit cone narrows with distance: at d = 1 the half angle is about 35 + 4 =
                // 39°, and at d = 6 about 6.7 + 4 ≈ 10.7°.
                float half = Mathf.Atan2(.7f, d) * Mathf.Rad2Deg + 4f;
                if (ang <= half)
                {
                    // Half-second cooldown, so standing in the jet takes at most two hits per
                    // second.
                    Cool = Time.time + .5f;
                    Owner!.Hurt(me, .45f, HitKind.Fire, head.position, 6f);
                }
            }
        }

        // 2. выдвижные шипы: пол телеграфит, потом шипы всей зоны выходят из пола.
        private sealed class Spikes : Trap
        {
            private Transform rack = null!;
            private ParticleSystem dust = null!;
            private float period;
            private string state = "";
            public override string State => state;
            /// <summary>
            /// Both start at -1 so cycle 0 still gets its dust burst and its single hit.
            /// </summary>
            private int shownCycle = -1, hitCycle = -1;
            public override void Build()
            {
                // Period defaults to 3 s; the footprint is at least 1 × 1 even for smaller sizes.
                period = D.Size.y > .5f ? D.Size.y : 3f;
                float sx = Mathf.Max(1, D.Size.x), sz = Mathf.Max(1, D.Size.z);
                // Плита пола прямо в названной зоне — её и видно как ловушку.
                Cube(Root!, new Vector3(0, .02f, 0), new Vector3(sx, .04f, sz), ink);
                rack = new GameObject("spikes").transform;
                rack.SetParent(Root, false);
                // The spike rack rests 1.3 below the floor and rises to 0 when striking.
                rack.localPosition = new Vector3(0, -1.3f, 0);
                // Holes and spikes sit on a 0.7 grid starting 0.35 in from each edge; a 2-wide
                // zone gets columns at -0.65 and 0.05, and 0.75 is past the edge.
                for (float x = -sx / 2 + .35f; x < sx / 2; x += .7f)
                    for (float z = -sz / 2 + .35f; z < sz / 2; z += .7f)
                    {
                        Cube(Root!, new Vector3(x, .045f, z), new Vector3(.26f, .02f, .26f), ink, Quaternion.Euler(0, 45, 0));
                        Cube(rack, new Vector3(x, .55f, z), new Vector3(.16f, 1.1f, .16f), iron, Quaternion.Euler(0, 45, 0));
                        Cube(rack, new Vector3(x, 1.18f, z), new Vector3(.09f, .18f, .09f), iron, Quaternion.Euler(0, 45, 0));
                    }
                dust = Particles(Root!, new Vector3(0, .1f, 0), dustMat,
                    new Color(.75f, .68f, .55f, .6f), .3f, .8f, 0, .6f);
                var sh = dust.shape; sh.shapeType = ParticleSystemShapeType.Box; sh.scale = new Vector3(sx, .1f, sz);
            }
            public override void Tick(double now, Player? me)
            {
                double ph = now + Phase;
                // With period 3: telegraph from 1.4 to 2.0, spikes up from 2.0 to 2.75, idle for
                // the rest. The rise itself takes 0.08 s.
                int cycle = (int)(ph / period); float at = (float)(ph % period);
                bool tele = at >= period - 1.6f && at < period - 1f;
                bool up = at >= period - 1f && at < period - .25f;
                // The dust burst and sound fire once per cycle, on the first telegraph frame.
                if (tele && shownCycle != cycle) { shownCycle = cycle; dust.Emit(40); HallsRun.Fx("sfx_rock_hit", Root!.position); }
                float y = up ? Mathf.Lerp(-1.3f, 0, Mathf.Clamp01((at - (period - 1f)) / .08f))
                    : tele ? -1.05f + .05f * Mathf.Sin(Time.time * 60f) : -1.3f;
                rack.localPosition = new Vector3(0, y, 0);
                state = up ? "hit" : tele ? "tele" : "idle";
                // hitCycle limits damage to one hit per cycle, however long the player stays on
                // the spikes.
                if (!up || me == null || hitCycle == cycle) return;
                var p = Quaternion.Inverse(Root!.rotation) * (me.transform.position - Root.position);
                // The player's offset is taken in trap space. A hit needs the offset inside the
                // footprint plus a 0.25 margin and between 1.5 below and 0.7 above the trap base.
                if (Mathf.Abs(p.x) <= D.Size.x / 2f + .25f && Mathf.Abs(p.z) <= D.Size.z / 2f + .25f && p.y < .7f && p.y > -1.5f)
                {
                    hitCycle = cycle;
                    Owner!.Hurt(me, .6f, HitKind.Pierce, Root.position + Vector3.down);
                    HallsRun.Fx("vfx_HitSparks", me.transform.position);
                }
            }
        }

        // 3. провал: упавший ниже края возвращается к контрольной точке.
        private sealed class Pit : Trap
        {
            private string state = "idle";
            public override string State => state;
            /// <summary>
            /// A pit has no visuals of its own; the room geometry provides the hole.
            /// </summary>
            public override void Build() { }
            public override void Tick(double now, Player? me)
            {
                if (me == null || Time.time < Cool) return;
                var p = Quaternion.Inverse(Root!.rotation) * (me.transform.position - Root.position);
                // The half-extents are at least 0.25, and a 0.3 margin is added at the check.
                float hx = Mathf.Max(.5f, D.Size.x) / 2, hz = Mathf.Max(.5f, D.Size.z) / 2;
                // Срабатывает на том, кто уже ниже края, а не на проходящем над провалом.
                if (Mathf.Abs(p.x) <= hx + .3f && Mathf.Abs(p.z) <= hz + .3f
                    && p.y < -1f && p.y > -(Mathf.Max(1.5f, D.Size.y) + 3f))
                {
                    // The 2 s cooldown keeps one fall from triggering again while the player is
                    // moved back.
                    Cool = Time.time + 2f;
                    state = "hit";
                    Owner!.Fall(me);
                }
            }
        }

        // 4. струя дротиков: нажимная плита спускает серию после телеграфа.
        private sealed class Darts : Trap
        {
            private Transform plate = null!;
            private Vector3 plateAt;
            private float floorY;
            private string state = "idle";
            public override string State => state;
            public override void Build()
            {
                // Size.z is the dart range, 8 by default; the pressure plate sits halfway along
                // it.
                float len = D.Size.z > 1f ? D.Size.z : 8f;
                // Плита на полу, посередине дальности струи:
                plateAt = Root!.position + Root.forward * (len / 2);
                // Finds the floor under the plate by casting down 4 units from 1.5 above; with no
                // hit it assumes the floor is 1.1 below the trap root.
                floorY = Physics.Raycast(plateAt + Vector3.up * 1.5f, Vector3.down, out var fh, 4f,
                    LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"),
                    QueryTriggerInteraction.Ignore)
                    ? fh.point.y : Root.position.y - 1.1f;
                plate = new GameObject("plate").transform;
                // Kept in world position under the room root, so the plate stays where the floor
                // was found.
                plate.SetParent(Root.parent, true);
                plate.position = new Vector3(plateAt.x, floorY, plateAt.z);
                plate.rotation = Root.rotation;
                // A plain iron slab stands in when the plate prop set cannot be built.
                if (PropSet.Build("prop-trap-plate", plate, Vector3.zero, Quaternion.identity) == null)
                    Cube(plate, new Vector3(0, .03f, 0), new Vector3(1.2f, .06f, 1.2f), iron);
                Cube(Root!, Vector3.zero, new Vector3(.6f, .12f, .12f), ink);
            }
            public override void Tick(double now, Player? me)
            {
                // State follows the last scheduled fire: telegraph before the fire time, hit for
                // 0.6 s after it, and idle afterwards; before any fire it stays "idle".
                if (Owner!.firing.TryGetValue(this, out var t))
                {
                    state = Time.time < t ? "tele" : Time.time < t + .6f ? "hit" : "idle";
                }
                if (me == null || Time.time < Cool) return;
                // The plate triggers within 0.8 horizontally and 0.6 vertically of the found floor
                // height; then a 3 s cooldown starts.
                if (HallsRooms.Flat(me.transform.position, plate.position) < .8f
                    && Mathf.Abs(me.transform.position.y - floorY) < .6f)
                {
                    Cool = Time.time + 3f;
                    var fwd = Root!.forward;
                    // The broadcast carries the width as r, a 0.55 s delay as time, "dx,dz,len" as
                    // text and the trap index as sub; Event unpacks exactly these fields.
                    Owner!.Run.Broadcast(HallsRun.FxKind.Darts, Root.position, Mathf.Max(.5f, D.Size.x), .55f,
                        S(fwd.x) + "," + S(fwd.z) + "," + S(D.Size.z > 1 ? D.Size.z : 8f), D.Idx);
                }
            }
            /// <summary>
            /// Records when the darts fly for the Tick state, shows a warning mark for the length
            /// of the delay, and runs the flight on the host.
            /// </summary>
            public void Fire(float delay, Vector3 dir, float len, float width)
            {
                Owner!.firing[this] = Time.time + delay;
                HallsRun.Fx("sfx_metal_blocked", plate.position);
                HallsMark.Show(plate.position, .9f, new Color(1, .25f, .2f), delay);
                Owner!.StartCoroutine(Fly(delay, dir, len, width));
            }
            private IEnumerator Fly(float delay, Vector3 dir, float len, float width)
            {
                yield return new WaitForSeconds(delay);
                // If the trap was destroyed during the delay, nothing is fired.
                if (Root == null) yield break;
                HallsRun.Fx("sfx_arrow_shot", Root.position);
                var darts = new List<GameObject>();
                // Three darts: side ones at ±0.3 × width, the middle one 0.15 up and the sides 0.1
                // down.
                for (int i = 0; i < 3; i++)
                {
                    var d = Cube(Root.parent, Root.parent.InverseTransformPoint(Root.position
                        + Root.right * ((i - 1) * width * .3f) + Vector3.up * (i == 1 ? .15f : -.1f)),
                        new Vector3(.08f, .08f, .7f), iron, Quaternion.Inverse(Root.parent.rotation) * Quaternion.LookRotation(dir));
                    var tr = d.AddComponent<TrailRenderer>();
                    tr.time = .25f; tr.startWidth = .07f; tr.endWidth = 0; tr.sharedMaterial = dustMat;
                    tr.startColor = new Color(.85f, .8f, .7f, .9f); tr.endColor = new Color(.85f, .8f, .7f, 0);
                    darts.Add(d);
                }
                // Дротик впивается в каждого на пути — полоса коридора, не одна фигура.
                var me = Player.m_localPlayer;
                // The hit is decided once, at launch, for the local player only, and only if Armed
                // holds at that moment; the moving darts are visual.
                if (me != null && Owner!.Armed(me))
                {
                    // In the frame of the shot, x is across and z along it. With width 1, a hit
                    // needs |x| ≤ 0.8 and 0 ≤ z ≤ len.
                    var p = Quaternion.Inverse(Quaternion.LookRotation(dir)) * (me.transform.position - Root.position);
                    if (Mathf.Abs(p.x) <= width / 2f + .3f && p.z >= 0 && p.z <= len && p.y > -1.8f && p.y < 1.2f)
                        Owner!.Hurt(me, .5f, HitKind.Pierce, Root.position, 0f);
                }
                // Darts travel 16 units per second, so an 8-unit range takes 0.5 s; the loop ends
                // early if any dart has been destroyed.
                float t = 0; const float speed = 16f;
                while (t * speed < len && darts.All(x => x != null))
                {
                    t += Time.deltaTime;
                    foreach (var d in darts) d.transform.position += dir * speed * Time.deltaTime;
                    yield return null;
                }
                foreach (var d in darts) if (d != null) Destroy(d);
            }
        }

        // 5. маятник-била: проход под лезвием на таком шаге, чтобы успевать.
        private sealed class Pendulum : Trap
        {
            private Transform bob = null!;
            private LineRenderer rope = null!;
            private float span, ropeLen, period, amp, lastSign;
            private string state = "";
            public override string State => state;
            public override void Build()
            {
                // Size is read as x = swing span, y = rope length and z = period, with defaults 5,
                // 4 and 3.2.
                span = D.Size.x > .5f ? D.Size.x : 5f;
                ropeLen = D.Size.y > .5f ? D.Size.y : 4f;
                period = D.Size.z > .5f ? D.Size.z : 3.2f;
                // Amplitude in radians from half the span over the rope, with the ratio clamped to
                // 0.1..0.95. Span 5 with rope 4 gives asin(0.625) ≈ 0.675 rad, about 38.7°.
                amp = Mathf.Asin(Mathf.Clamp(span / 2 / ropeLen, .1f, .95f));
                // Крюк с цепью; била — бревно с обухом.
                var hkc = Decor.Local("dvergrprops_hooknchain", Root!, Vector3.zero,
                    Quaternion.identity, Vector3.one * .6f);
                if (hkc != null) HallsProp.Gut(hkc);
                bob = new GameObject("bob").transform;
                bob.SetParent(Root, false);
                var log = Decor.Local("wood_pole_log", bob, Vector3.zero,
                    Quaternion.Euler(90, 0, 0), new Vector3(1.4f, 1f, 1.4f));
                if (log == null) Cube(bob, Vector3.zero, new Vector3(.6f, .6f, 2f), iron);
                else
                {
                    HallsProp.Gut(log);
                    // У бревна коллайдеров нет: удар считает сам маятник.
                    foreach (var c in log.GetComponentsInChildren<Collider>(true)) Destroy(c);
                }
                Cube(bob, new Vector3(0, -.35f, 0), new Vector3(.08f, .35f, 1.6f), iron);
                // The rope line is drawn in the trap root's local space, from the pivot to the
                // bob.
                rope = Root!.gameObject.AddComponent<LineRenderer>();
                rope.useWorldSpace = false; rope.positionCount = 2;
                rope.startWidth = rope.endWidth = .06f; rope.sharedMaterial = ink;
            }
            public override void Tick(double now, Player? me)
            {
                double ph = now + Phase;
                float a = amp * Mathf.Sin((float)(ph / period * Math.PI * 2));
                // The bob moves on a circle of radius ropeLen in the root's XY plane, hanging
                // straight down at a = 0.
                var lo = new Vector3(Mathf.Sin(a), -Mathf.Cos(a), 0) * ropeLen;
                bob.localPosition = lo; bob.localRotation = Quaternion.Euler(0, 0, a * Mathf.Rad2Deg);
                rope.SetPosition(0, Vector3.zero); rope.SetPosition(1, lo);
                float sign = Mathf.Sign(a);
                // The swing sound plays each time the angle changes sign, that is, as the bob
                // passes the bottom; the first frame is skipped because lastSign starts at 0.
                if (sign != lastSign && lastSign != 0) HallsRun.Fx("sfx_sledge_swing", bob.position);
                lastSign = sign;
                // Near the bottom (under half the amplitude) the blade counts as striking;
                // elsewhere it is shown as a telegraph.
                state = Mathf.Abs(a) < amp * .5f ? "hit" : "tele";
                if (me == null || Time.time < Cool) return;
                // Tests the player's chest point, 0.9 above the feet, against a box around the bob
                // of 0.7 by 1.1 by 1.1 half-size, aligned with the trap root.
                var l = me.transform.position + Vector3.up * .9f - bob.position;
                var p = Quaternion.Inverse(Root!.rotation) * l;
                if (Mathf.Abs(p.x) < .7f && Mathf.Abs(p.y) < 1.1f && Mathf.Abs(p.z) < 1.1f)
                {
                    Cool = Time.time + 1.2f;
                    // The cosine gives the sign of the angular velocity; the hit source is placed
                    // one unit behind the bob along the root's right axis, against the swing
                    // direction.
                    float vel = Mathf.Cos((float)(ph / period * Math.PI * 2));
                    Owner!.Hurt(me, .7f, HitKind.Blunt, bob.position - Root.right * Mathf.Sign(vel), 28f);
                    HallsRun.Fx("sfx_wood_hit", bob.position);
                }
            }
        }

        // 6. обрушающаяся плитка: наступил — треск, проваливается в яму.
        private sealed class Tiles : Trap
        {
            public readonly List<(GameObject tile, float fallAt)> tiles = new();
            /// <summary>
            /// fallAt is when a tile drops and backAt is when it returns (9 s after falling); asked
            /// is a per-tile resend cooldown. All are keyed by tile index.
            /// </summary>
            private readonly Dictionary<int, float> fallAt = new();
            private readonly Dictionary<int, float> backAt = new();
            private readonly Dictionary<int, float> asked = new();
            private string state = "idle";
            public override string State => state;
            public override void Build()
            {
                // The zone is at least 2 × 2; tiles go on a 2-unit grid starting 1 in from the
                // edge, so a 6-wide zone gets centres at -2, 0 and 2.
                float sx = Mathf.Max(2, D.Size.x), sz = Mathf.Max(2, D.Size.z);
                string piece = Owner!.Floor == 3 ? "blackmarble_floor" : "stone_floor_2x2";
                // Плитки два на два по всей зоне, у каждой — трещина.
                for (float x = -sx / 2 + 1; x < sx / 2; x += 2)
                    for (float z = -sz / 2 + 1; z < sz / 2; z += 2)
                    {
                        var g = new GameObject("tile");
                        g.transform.SetParent(Root, false);
                        g.transform.localPosition = new Vector3(x, 0, z);
                        // Tile rotation comes from position: x = -2, z = 0 gives -14, whose low
                        // two bits are 2, so 180°.
                        var tileProp = Decor.Local(piece, g.transform, new Vector3(0, -.5f, 0),
                            Quaternion.Euler(0, ((int)(x * 7 + z * 3) & 3) * 90, 0), Vector3.one);
                        if (tileProp == null)
                        {
                            // This fallback block keeps the collider that CreatePrimitive adds, so
                            // it can be stood on; Tick switches it off while the tile is down.
                            var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
                            block.transform.SetParent(g.transform, false);
                            block.transform.localPosition = new Vector3(0, -.25f, 0);
                            block.transform.localScale = new Vector3(1.96f, .5f, 1.96f);
                        }
                        else HallsProp.Gut(tileProp);
                        Cube(g.transform, new Vector3(.1f, .01f, 0), new Vector3(.04f, .01f, 1.4f), ink, Quaternion.Euler(0, 30, 0));
                        tiles.Add((g, 0f));
                    }
            }
            /// <summary>
            /// Indices out of range and tiles already falling are ignored, so repeated cracks for
            /// one tile do not reset its timers.
            /// </summary>
            public void Crack(int i, float delay)
            {
                if (i < 0 || i >= tiles.Count) return;
                if (fallAt.ContainsKey(i)) return;
                fallAt[i] = Time.time + delay; backAt[i] = Time.time + delay + 9f;
                HallsRun.Fx("sfx_rock_destroyed", tiles[i].tile.transform.position);
                HallsMark.Show(tiles[i].tile.transform.position, 1.1f, new Color(.95f, .75f, .35f), delay);
            }
            public override void Tick(double now, Player? me)
            {
                // Telegraph while any tile is still waiting to drop, hit while tiles are down,
                // idle when none are scheduled.
                state = fallAt.Count > 0
                    ? (fallAt.Values.Any(f => Time.time < f) ? "tele" : "hit") : "idle";
                for (int i = 0; i < tiles.Count; i++)
                {
                    var (tile, _) = tiles[i];
                    if (tile == null) continue;
                    if (fallAt.TryGetValue(i, out var f))
                    {
                        // Before dropping, the tile shakes by ±0.03 at a high rate.
                        if (Time.time < f) tile.transform.localPosition = new Vector3(tile.transform.localPosition.x, .03f * Mathf.Sin(Time.time * 70f), tile.transform.localPosition.z);
                        else if (Time.time < backAt[i])
                        {
                            // The tile sinks as -3k² over 0.6 s, reaching -0.75 at k = 0.5.
                            // Colliders stay off while it is down, and renderers hide once it is
                            // fully down.
                            var k = Mathf.Clamp01((Time.time - f) / .6f);
                            tile.transform.localPosition = new Vector3(tile.transform.localPosition.x, -3f * k * k, tile.transform.localPosition.z);
                            foreach (var c in tile.GetComponentsInChildren<Collider>()) c.enabled = false;
                            foreach (var r in tile.GetComponentsInChildren<Renderer>()) r.enabled = (k < 1f);
                        }
                        else
                        {
                            // Once backAt passes, the tile returns to height 0 with colliders and
                            // renderers back on, and it can crack again.
                            fallAt.Remove(i); backAt.Remove(i);
                            tile.transform.localPosition = new Vector3(tile.transform.localPosition.x, 0, tile.transform.localPosition.z);
                            foreach (var c in tile.GetComponentsInChildren<Collider>(true)) c.enabled = true;
                            foreach (var r in tile.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
                        }
                    }
                }
                if (me == null) return;
                var p = Quaternion.Inverse(Root!.rotation) * (me.transform.position - Root.position);
                bool onZone = Mathf.Abs(p.x) <= D.Size.x / 2f && Mathf.Abs(p.z) <= D.Size.z / 2f;
                // A player 0.8 to 4 below the tiles has fallen through and is handled like a pit,
                // with a 2 s cooldown.
                if (onZone && p.y < -.8f && p.y > -4 && Time.time >= Cool)
                {
                    Cool = Time.time + 2f;
                    Owner!.Fall(me);
                    return;
                }
                // Треск — только стоящему на настиле; плитку выбираем по месту
                // тела, а не по всей зоне сразу.
                if (!onZone || p.y > .5f || p.y < -.3f) return;
                // Each intact tile within 1.05 horizontally of the player is announced. asked
                // keeps each tile from being sent again for 1.5 s.
                for (int i = 0; i < tiles.Count; i++)
                {
                    if (tiles[i].tile == null || fallAt.ContainsKey(i)) continue;
                    if (asked.TryGetValue(i, out var at) && Time.time < at) continue;
                    if (HallsRooms.Flat(tiles[i].tile.transform.position, me.transform.position) < 1.05f)
                    {
                        asked[i] = Time.time + 1.5f;
                        // text carries this trap's index and sub the tile's index; every client's
                        // Crack uses a 0.8 s delay before the drop.
                        Owner!.Run.Broadcast(HallsRun.FxKind.Tile, Root.position, 0, 0.8f, D.Idx.ToString(CultureInfo.InvariantCulture), i);
                    }
                }
            }
        }

        // 7. ядовитая отдушина: струйка как телеграф, потом облако.
        private sealed class Vent : Trap
        {
            private ParticleSystem puff = null!, cloud = null!;
            private float r, period;
            private int shown = -1;
            private string state = "";
            public override string State => state;
            public override void Build()
            {
                // Size.x is the cloud radius (2.2 by default) and Size.z the period (4 by
                // default).
                r = D.Size.x > .5f ? D.Size.x : 2.2f;
                period = D.Size.z > .5f ? D.Size.z : 4f;
                Cube(Root!, new Vector3(0, .02f, 0), new Vector3(.8f, .04f, .8f), ink);
                puff = Particles(Root!, new Vector3(0, .1f, 0), gasMat, new Color(.55f, .85f, .3f, .5f), .25f, .8f, 0, 1.2f);
                cloud = Particles(Root!, new Vector3(0, .6f, 0), gasMat, new Color(.45f, .8f, .25f, .45f), 1.2f, 1.4f, 0, .6f);
                var sh = cloud.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = r * .7f;
            }
            public override void Tick(double now, Player? me)
            {
                double ph = now + Phase;
                int cycle = (int)(ph / period); float at = (float)(ph % period);
                // With period 4: telegraph trickle for 0–0.7, gas cloud for 0.7–2.2, quiet for
                // 2.2–4.
                bool tele = at < .7f, vent = at >= .7f && at < 2.2f;
                Rate(puff, tele ? 30 : 2);
                Rate(cloud, vent ? 70 : 0);
                // Sound and ground mark fire once per cycle; the mark has the cloud's radius and
                // lasts the 0.7 s telegraph.
                if (tele && shown != cycle) { shown = cycle; HallsRun.Fx("sfx_Poison_Start", Root!.position); HallsMark.Show(Root!.position, r, new Color(.45f, .9f, .25f), .7f); }
                state = vent ? "hit" : tele ? "tele" : "idle";
                if (!vent || me == null || Time.time < Cool) return;
                // A hit needs the player within r horizontally and the feet less than 2.5 above
                // the vent.
                if (HallsRooms.Flat(me.transform.position, Root!.position) <= r && HallsTraps.Feet(me, Root!.position) < 2.5f)
                {
                    // The half-second cooldown allows at most two poison hits per second inside
                    // the cloud.
                    Cool = Time.time + .5f;
                    Owner!.Hurt(me, .22f, HitKind.Poison, Root.position);
                }
            }
        }

        // ------------------ та же ловушка на всех ------------------
        // Дротики и плитки расходятся всем через Broadcast; остальные ловушки
        // идут по общим часам и у всех совпадают сами. Урон решает локальный
        // игрок себе; телеграф и внешность видят все.
        private readonly Dictionary<Trap, float> firing = new();
        /// <summary>
        /// The latest host per run, set in Start and cleared in OnDestroy; Event and Census look up
        /// traps here.
        /// </summary>
        private static readonly Dictionary<HallsRun, HallsTraps> live = new();
        /// <summary>
        /// Does nothing when the run has no live host. Darts expect text "dx,dz,len"; r becomes the
        /// dart width and time the delay before firing.
        /// </summary>
        public static void Event(HallsRun run, HallsRun.FxKind kind, Vector3 at, float r, float time, string text, int sub)
        {
            if (run == null || !live.TryGetValue(run, out var t) || t == null) return;
            if (kind == HallsRun.FxKind.Darts)
            {
                // text = "dx,dz,len"
                var p = (text ?? "").Split(',');
                // Texts with fewer than three fields are dropped.
                if (p.Length < 3) return;
                var dir = new Vector3(Fl(p[0]), 0, Fl(p[1])).normalized;
                float len = Fl(p[2]);
                // The darts trap is matched by its layout index; if none matches, nothing happens.
                t.traps.OfType<Darts>().FirstOrDefault(x => x.D.Idx == sub)?.Fire(time, dir, len, r);
            }
            else if (kind == HallsRun.FxKind.Tile)
            {
                // Text that does not parse leaves ti at 0, which matches the tiles trap with index
                // 0.
                int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ti);
                t.traps.OfType<Tiles>().FirstOrDefault(x => x.D.Idx == ti)?.Crack(sub, time);
            }
        }
        /// <summary>
        /// Both helpers use the invariant culture so the decimal point matches on every client;
        /// S(1.23456f) gives "1.235".
        /// </summary>
        private static float Fl(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static string S(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// Shared by all hosts and created once by the first Start; trap builders use them for
        /// cubes, particles and trails.
        /// </summary>
        private static Material? ink, iron, flameMat, gasMat, dustMat;
    }
}
