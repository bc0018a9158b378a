/*
 * Turns raven ability effects into visuals and sounds that every client plays for itself. Play
 * packs a look's kind, position, direction, size, actor, seconds, target and an extra number into
 * a package and routes it to all peers, or plays it at once offline. Show unpacks it, filters by
 * distance and repeats, starts the look's own routine and then plays its recipe of existing game
 * props. Routines run either as coroutines on one persistent Runner or as components added to the
 * affected character. All of them share the scene-wide Birds and Flocks counters that cap how many
 * crows exist. The handler must be registered again whenever the routed RPC instance changes,
 * which the Harmony postfixes force at game start and when the network wakes.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Rendering;
using PassiveTree.UI;
using Random = UnityEngine.Random;

namespace PassiveTree.Ravens
{
    // One dispatch for every raven effect, so a new bird effect adds a case here
    // and nowhere else: a look is sent to every client and played there from
    // the game's own props.
    public static class RavenLooks
    {
        /// <summary>
        /// Handler name used by both Register and Play, so every client must register under this
        /// same string for a sent look to arrive.
        /// </summary>
        private const string Rpc = "PT_RavenLook";
        /// <summary>
        /// The routed RPC instance the handler was last registered on. Comparing it with the live
        /// instance makes Register do nothing until the network object is replaced, and the Game
        /// and ZNet postfixes clear it to force a fresh registration.
        /// </summary>
        private static ZRoutedRpc registered;

        private static void Register()
        {
            // Returns early when there is no network at all, or when this exact instance already
            // holds the handler. Repeated calls from Play and from every player spawn therefore
            // register only once per instance.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (sender, pkg) =>
            {
                // A malformed or failing look is logged through LogOnce and swallowed, so one bad
                // package does not stop the handler from taking later looks.
                try { Show(pkg); }
                catch (System.Exception e) { LogOnce.Say("[RavenLooks]", e.Message, true); }
            });
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Sends one look to every client. The optional fields default to size 1, no actor, 0
        /// seconds, a zero target and 0 extra, and each case in Show reads only the fields it uses.
        /// </summary>
        public static void Play(Look look, Vector3 at, Vector3 dir, float size = 1f, Character actor = null, float seconds = 0f, Vector3 to = default, float extra = 0f)
        {
            // Registers first, so the sending client's own instance has the handler even if no
            // spawn has registered it yet.
            Register();
            // The write order here is the wire format: Show reads int, position, direction, size,
            // actor id, seconds, target and extra in exactly this order, so any new field must go
            // in the same place on both sides.
            var pkg = new ZPackage();
            pkg.Write((int)look);
            pkg.Write(at);
            pkg.Write(dir);
            pkg.Write(size);
            // An actor without a valid network view goes out as ZDOID.None, which Actor on the
            // receiving side turns back into null.
            pkg.Write(actor != null && actor.m_nview != null && actor.m_nview.IsValid() ? actor.GetZDOID() : ZDOID.None);
            pkg.Write(seconds);
            pkg.Write(to);
            pkg.Write(extra);
            // Counts every look sent or played offline, whether or not any client ends up showing
            // it.
            Sent++;
            if (ZRoutedRpc.instance != null)
            {
                // Routed to every peer with target 0, and each peer replays the look through Show.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
                return;
            }
            // Writing left the read position at the end. Rewinding to 0 lets Show read the package
            // from its first field when there is no network to send it through.
            pkg.SetPos(0); // offline: play it here
            Show(pkg);
        }

        /// <summary>
        /// Resolves a sent ZDOID back to the live Character on this client. None, no scene yet, or
        /// an id this client cannot find all give null, and every look handler accepts a null
        /// actor.
        /// </summary>
        private static Character Actor(ZDOID id)
        {
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            var go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        // Looks that carry their own actors or seconds: the repeat rule never drops them.
        private static bool Lasting(Look l)
        {
            switch (l)
            {
                case Look.FlightStart:
                case Look.HuginnSend:
                case Look.MarkLand:
                case Look.CloudOn:
                case Look.StormOn:
                case Look.CloakOn:
                case Look.CloakEvade:
                case Look.FeastCorpse:
                case Look.Hide:
                case Look.Reveal:
                case Look.StormDive:
                case Look.GrappleFire:
                case Look.Sortie:
                case Look.Home:
                case Look.Voice:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Unpacks one look and plays it on this client. It reads every field first, rejects
        /// unknown look numbers, then applies the headless, distance and repeat filters before
        /// starting the look's routine and, last, its prop recipe through Steps.
        /// </summary>
        private static void Show(ZPackage pkg)
        {
            var look = (Look)pkg.ReadInt();
            var at = pkg.ReadVector3();
            var dir = pkg.ReadVector3();
            float size = pkg.ReadSingle();
            var actor = Actor(pkg.ReadZDOID());
            float secs = pkg.ReadSingle();
            var to = pkg.ReadVector3();
            float extra = pkg.ReadSingle();
            // Checked after all reads. A number outside the enum would otherwise index Shown and
            // lastAt out of range.
            if ((int)look < 0 || look >= Look.Count) return;
            // Hide changes renderers on the body itself, so it skips the headless, distance and
            // repeat filters and has no recipe to play.
            if (look == Look.Hide) // the hide runs everywhere, headless too
            {
                Shown[(int)look]++;
                BodyHide.On(actor, secs);
                return;
            }
            // Every other look is purely visual or audible, so a client without graphics stops
            // here.
            if (Env.Headless) return;
            var cam = GameCamera.instance;
            if (cam != null)
            {
                // Looks farther from the camera than fx.audible metres are skipped. Squared
                // distances avoid a square root; for example, were fx.audible 60, the limit would
                // be 3600. With no camera yet, the look plays regardless of distance.
                float audible = Tunables.Of("fx.audible");
                if ((cam.transform.position - at).sqrMagnitude > audible * audible) return;
            }
            int i = (int)look;
            // Repeat rule: a short look of the same kind is dropped if it arrives within fx.repeat
            // seconds of the last one shown and within about 0.71 m of it (squared 0.5). For
            // example, two Peck looks 0.3 m apart in the same frame show once. Lasting looks
            // bypass the rule.
            if (!Lasting(look) && Time.time - lastAt[i] < Tunables.Of("fx.repeat") && (lastPos[i] - at).sqrMagnitude < 0.5f) return;
            // Only looks that pass update the last time and spot, so the window is always measured
            // from the last look actually shown.
            lastAt[i] = Time.time;
            lastPos[i] = at;
            Shown[i]++;
            // Each case starts the look's routine from the sent fields, with the extra float
            // carrying bird counts or voice numbers that are rounded back to int. Cases that reset
            // size to 1 have already used size for their own routine, so the recipe that follows
            // plays at its normal scale.
            switch (look)
            {
                case Look.FlightStart:
                    // extra is the wanted bird count, which Fly passes through Budget. The flight
                    // lasts at least 0.15 s.
                    Runner.Go(Flock.Fly(at, to, Mathf.RoundToInt(extra), Mathf.Max(0.15f, secs), true));
                    break;
                case Look.HuginnSend:
                    // size is the scout's ring basis, at least 2, so the circle radius never falls
                    // under its 4 m floor.
                    Runner.Go(Named.Scout(at, to, Mathf.Max(1f, secs), Mathf.Max(2f, size)));
                    size = 1f;
                    break;
                case Look.Reveal:
                    Outline.On(actor, secs);
                    // A pin needs a body to follow. Outline.On already ignores a null actor.
                    if (actor != null) Pins.On(actor, secs);
                    size = 1f;
                    break;
                case Look.MarkLand:
                    Named.Perch(actor, secs);
                    size = 1f;
                    break;
                case Look.MarkReturn:
                    // A zero target means no return point was sent, so only the recipe plays.
                    if (to != Vector3.zero) Runner.Go(Flock.Fly(at, to, 1, 0.25f, false));
                    break;
                case Look.CloudOn:
                    Cloud.On(actor, Mathf.RoundToInt(extra), secs);
                    break;
                case Look.StormOn:
                    // Any open storm whose centre lies within 3 m of this one (squared 9) counts
                    // as the same storm.
                    var open = circling.Find(x => (x.At - at).sqrMagnitude < 9f);
                    if (open != null) // a storm already circling here: it lasts longer, no second flock
                    {
                        open.Until = Mathf.Max(open.Until, Time.time + secs);
                        // Extends the storm but never shortens it, and returns before Steps, so
                        // the repeat adds neither birds nor sounds.
                        return;
                    }
                    // The Circling record is shared with Flock.Circle, which reads Until every
                    // frame, so a later StormOn at this spot can lengthen the running flock.
                    var storm = new Circling { At = at, Until = Time.time + secs };
                    circling.Add(storm);
                    Runner.Go(Flock.Circle(storm, Mathf.Max(1f, size), Mathf.RoundToInt(extra)));
                    size = 1f;
                    break;
                case Look.StormDive:
                    Runner.Go(Flock.Dive(at));
                    break;
                case Look.CloakOn:
                    // At least one cloak bird, even when extra arrives as 0.
                    CloakBirds.On(actor, secs, Mathf.Max(1, Mathf.RoundToInt(extra)));
                    break;
                case Look.CloakEvade:
                    CloakBirds.Spend(actor);
                    break;
                case Look.FeastCorpse:
                    Runner.Go(Flock.Feed(at, Mathf.Max(1, Mathf.RoundToInt(extra)), secs));
                    break;
                case Look.FeastMote:
                    // A mote needs a destination; with a zero target the flight is skipped but the
                    // recipe still plays.
                    if (to != Vector3.zero) Runner.Go(Mote(at, to));
                    break;
                case Look.RushStart:
                    RushFire.On(actor, secs);
                    break;
                case Look.RushFlame:
                    Runner.Go(Embers(at, secs));
                    break;
                case Look.DiveDown:
                    // Needs both a target and a positive duration; otherwise only the burrow
                    // recipe plays.
                    if (to != Vector3.zero && secs > 0f) DiveFurrow.Play(at, to, secs);
                    break;
                case Look.GrappleFire:
                    Runner.Go(Rope.Fly(at, to, Mathf.Max(0.05f, secs), actor));
                    break;
                case Look.Voice:
                    var player = actor as Player;
                    // size carries volume, to.x carries pitch (1 when it is not positive) and
                    // extra carries the Voices number. A voice counts as the local player's own
                    // when it has no player actor or the actor is the local player; any other
                    // player's ravens are scaled by raven.volume-others.
                    Sound((Voices)Mathf.RoundToInt(extra), at, size, to.x > 0f ? to.x : 1f, player == null || player == Player.m_localPlayer);
                    // Voices have no recipe, so they return before Steps.
                    return;
                case Look.Sortie:
                    Runner.Go(Flock.Sortie(actor, at, to, Mathf.Max(1, Mathf.RoundToInt(extra)), Mathf.Max(0.2f, secs)));
                    size = 1f;
                    break;
                case Look.Home:
                    // extra is the outward time. With extra above 0, the crow flies out toward the
                    // target for extra seconds and homes for the rest, so secs 2 and extra 0.5
                    // give 1.5 s of homing. With extra 0 it turns where it starts and homes for
                    // the whole time.
                    Runner.Go(Flock.Home(at, actor, extra > 0f ? to : at, extra, Mathf.Max(0.1f, secs - extra)));
                    size = 1f;
                    break;
            }
            // Every look that did not return plays its recipe, if it has one, after its routine
            // has started.
            Steps(look, at, dir, size, secs);
        }

        // Plays a look's recipe: per step the first prop found, then scaled,
        // recoloured, thinned, dimmed, stripped and cut; sounds only take the
        // step's scale as volume.
        private static void Steps(Look look, Vector3 at, Vector3 dir, float size, float seconds)
        {
            // Looks with no entry, such as Hide, Sortie, Home and Voice, end here.
            if (!recipes.TryGetValue(look, out var steps)) return;
            // A near-zero direction cannot be normalised for LookRotation, so it falls back to no
            // rotation.
            var rot = dir.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
            foreach (var st in steps)
            {
                GameObject go = null;
                string name = null;
                foreach (var n in st.Names)
                {
                    // The sfx_ prefix is the only thing that tells sounds from visuals, here and
                    // in the prewarm.
                    bool sound = n.StartsWith("sfx_", System.StringComparison.Ordinal);
                    // Picture steps build visual names through VanillaLook.Picture; every other
                    // name, sounds included, goes through WaveFx.Resolve. A name that resolves to
                    // nothing passes the turn to the next name in the step.
                    var prefab = st.Picture && !sound ? VanillaLook.Picture(n) : WaveFx.Resolve(n);
                    if (prefab == null) continue;
                    go = Fx.Local(prefab, at, sound ? Quaternion.identity : rot, null);
                    if (go != null && st.Picture) go.SetActive(true);
                    // The search stops at the first prefab found even if Fx.Local then returns
                    // nothing, so later names are not tried in that case.
                    name = n;
                    break;
                }
                if (go == null) continue;
                if (name.StartsWith("sfx_", System.StringComparison.Ordinal))
                {
                    // For a sound, the step's scale multiplies each ZSFX's current volume modifier
                    // instead of resizing anything; a scale of 0.8 turns 1.0 into 0.8.
                    foreach (var z in go.GetComponentsInChildren<ZSFX>(true))
                        z.SetVolumeModifier(z.GetVolumeModifier() * st.Scale);
                    continue;
                }
                // The look's size is clamped to 0.2–4 before it multiplies the step scale, and the
                // product is clamped again to 0.1–4. For example, step 1.4 and size 4 give 5.6,
                // which plays at 4. Within 0.01 of 1, no scaling call is made.
                float k = st.Scale * Mathf.Clamp(size, 0.2f, 4f);
                if (Mathf.Abs(k - 1f) > 0.01f) VanillaLook.Scale(go, Mathf.Clamp(k, 0.1f, 4f));
                // A colour with alpha 0, the Step default, keeps the prop's own colours.
                if (st.Colour.a > 0f) VanillaLook.Recolour(go, st.Colour, st.Gain);
                // Thinning is applied only when the count or the life has been set below 1.
                if (st.Count < 1f || st.Life < 1f) VanillaLook.Thin(go, st.Count, st.Life);
                if (st.Light < 1f) VanillaLook.Dim(go, st.Light);
                if (st.Drop != null) VanillaLook.Drop(go, st.Drop);
                // An explicit Cut wins. A picture step without one is cut half a second before the
                // look's seconds end, so 3 s gives a cut at 2.5 s with a 0.6 s tail. Looks of 0.6
                // s or less get a fixed 1.2 s.
                if (st.CutAt > 0f) VanillaLook.Cut(go, st.CutAt, st.Tail);
                else if (st.Picture) VanillaLook.Cut(go, seconds > 0.6f ? seconds - 0.5f : 1.2f, 0.6f);
            }
        }

        /// <summary>
        /// Palette for recolouring props, written as bytes and converted to 0–1 floats. Spirit is
        /// also the outline colour.
        /// </summary>
        public static readonly Color Spirit = new Color32(230, 247, 255, 255);
        public static readonly Color Feather = new Color32(26, 26, 31, 255);
        public static readonly Color Bone = new Color32(230, 225, 211, 255);
        public static readonly Color Frost = new Color32(128, 201, 255, 255);
        public static readonly Color Lightning = new Color32(219, 219, 255, 255);
        public static readonly Color Fire = new Color32(255, 138, 61, 255);

        /// <summary>
        /// Tints for the healing and eitr motes of the feast.
        /// </summary>
        public static readonly Color HealGreen = new Color(0.62f, 0.95f, 0.55f);
        public static readonly Color EitrBlue = new Color(0.55f, 0.75f, 1f);

        // Every look's recipe: named vanilla props, the first one found plays,
        // then cut, recoloured or thinned. No prefab of our own.
        internal class Step
        {
            /// <summary>
            /// Candidate prefab names, tried in order; a name beginning with sfx_ is played as a
            /// sound.
            /// </summary>
            public string[] Names;
            /// <summary>
            /// Size multiplier for visuals, volume multiplier for sounds.
            /// </summary>
            public float Scale = 1f;
            public Color Colour;
            public float Gain = 1f;
            /// <summary>
            /// CutAt 0 means no explicit cut. Tail is how long the prop takes to empty after CutAt.
            /// </summary>
            public float CutAt;
            public float Tail = 0.4f;
            /// <summary>
            /// A value of 1 leaves particle count, particle life or light untouched; lower values
            /// thin or dim them.
            /// </summary>
            public float Count = 1f, Life = 1f, Light = 1f;
            /// <summary>
            /// A picture step is built through VanillaLook.Picture, activated after spawning and,
            /// without its own cut, cut by the look's seconds.
            /// </summary>
            public bool Picture;
            /// <summary>
            /// Names of the parts passed to VanillaLook.Drop.
            /// </summary>
            public string[] Drop;
            /// <summary>
            /// Each setter returns the same Step, so recipes chain them after S.
            /// </summary>
            public Step Col(Color c, float gain = 1f) { Colour = c; Gain = gain; return this; }
            public Step Cut(float at, float tail = 0.4f) { CutAt = at; Tail = tail; return this; }
            public Step Thin(float count, float life = 1f) { Count = count; Life = life; return this; }
            public Step Dim(float k) { Light = k; return this; }
            public Step Pic() { Picture = true; return this; }
            public Step Without(params string[] parts) { Drop = parts; return this; }
        }

        /// <summary>
        /// Starts a step with a scale and its candidate names; every other field keeps its default.
        /// </summary>
        static Step S(float scale, params string[] names) => new Step { Names = names, Scale = scale };

        // cut/tail: the burst (and its smoke) empties itself after `cut`
        // seconds.
        private static readonly Dictionary<Look, Step[]> recipes = new()
        {
            { Look.FlightStart, new[] { // feathers-and-ash burst where it sat, then the wings and a kaw
                S(1.0f, "fx_raven_despawn", "vfx_crow_death").Dim(0f), S(0.8f, "vfx_raven_feathers"),
                S(1.2f, "sfx_raven_flap"), S(0.8f, "sfx_raven_kaw", "sfx_crow_idle") } },
            { Look.FlightEnd, new[] {
                S(1.0f, "vfx_raven_land", "vfx_raven_feathers"), S(0.6f, "vfx_raven_feathers").Thin(0.6f),
                S(0.6f, "sfx_raven_flap") } },
            { Look.FlockTear, new[] { // a strike torn the nearest raven out of the flock: a heavier puff where it died, two wings leaving, a blade cut the air
                S(1.4f, "vfx_raven_feathers", "vfx_crow_death"),
                S(0.75f, "sfx_raven_flap"), S(0.45f, "sfx_seeker_attack_claws_flying", "sfx_knife_hit") } },
            { Look.Peck, new[] {
                S(0.3f, "vfx_HitSparks").Col(Spirit, 1.1f).Cut(0.1f, 0.2f).Dim(0f),
                S(0.3f, "sfx_crow_death", "sfx_raven_flap") } },
            { Look.HuginnSend, new[] {
                S(0.7f, "vfx_raven_feathers"), S(1.0f, "sfx_hugin_kaw", "sfx_raven_kaw") } },
            { Look.Reveal, new[] {
                S(0.4f, "vfx_ghost_hit", "vfx_HitSparks").Col(Spirit, 1.1f).Cut(0.25f, 0.4f).Dim(0f) } },
            { Look.MarkLand, new[] {
                S(0.5f, "vfx_raven_feathers").Thin(0.5f), S(0.5f, "sfx_raven_flap") } },
            { Look.MarkTick, new[] {
                S(0.25f, "vfx_HitSparks").Col(Spirit, 1.2f).Cut(0.08f, 0.2f).Thin(0.5f).Dim(0f) } },
            { Look.MarkReturn, new[] { // blink, fade, return, alert
                S(1.0f, "vfx_ghost_hit", "vfx_HitSparks").Col(Spirit, 1.2f).Cut(0.35f, 0.5f).Dim(0f),
                S(0.6f, "fx_raven_despawn", "vfx_raven_feathers").Dim(0f),
                S(1.0f, "sfx_raven_kaw"), S(0.4f, "sfx_ghost_attack", "sfx_wraith_attack") } },
            { Look.CloudOn, new[] {
                S(0.6f, "vfx_raven_feathers"), S(1.0f, "sfx_raven_flap"), S(0.7f, "sfx_raven_kaw") } },
            { Look.CloudPeck, new[] {
                S(0.3f, "vfx_crow_death", "vfx_raven_feathers").Thin(0.5f, 0.6f).Dim(0f),
                S(0.4f, "sfx_raven_flap", "sfx_crow_idle") } },
            { Look.StormOn, new[] {
                S(1.0f, "sfx_raven_kaw"), S(0.8f, "sfx_raven_flap") } },
            { Look.StormDive, new[] {
                S(0.5f, "vfx_raven_land", "vfx_raven_feathers"),
                S(0.3f, "vfx_ghost_hit").Col(Spirit, 1.1f).Cut(0.2f, 0.3f).Dim(0f),
                S(0.3f, "sfx_seeker_attack_claws_flying", "sfx_raven_flap") } },
            { Look.CloakOn, new[] {
                S(1.2f, "fx_raven_despawn", "vfx_raven_feathers").Dim(0f), S(1.0f, "vfx_raven_feathers"),
                S(0.8f, "sfx_raven_flap"), S(0.5f, "sfx_raven_kaw") } },
            { Look.CloakEvade, new[] {
                S(1.0f, "fx_raven_despawn", "vfx_raven_feathers").Dim(0f), S(1.0f, "sfx_raven_flap"),
                S(0.5f, "sfx_perfect_dodge", "sfx_dodge") } },
            { Look.FeastCorpse, new[] {
                S(0.6f, "vfx_raven_land", "vfx_raven_feathers"), S(1.0f, "sfx_crow_idle", "sfx_raven_kaw"), S(0.5f, "sfx_raven_flap") } },
            { Look.FeastMote, new[] {
                S(0.35f, "vfx_Potion_health_medium", "shaman_heal_aoe").Pic().Col(HealGreen).Cut(0.4f, 0.5f).Thin(0.4f).Dim(0f),
                S(0.2f, "vfx_Potion_eitr_minor", "vfx_Potion_eitr").Pic().Col(EitrBlue).Cut(0.4f, 0.5f).Thin(0.4f).Dim(0f) } },
            { Look.ThoughtStrike, new[] { // hit and flock: spark, flutter-up, kaw
                S(0.3f, "vfx_ghost_hit", "vfx_HitSparks").Col(Spirit, 0.8f).Cut(0.12f, 0.25f).Thin(0.5f, 0.7f).Dim(0f),
                S(0.5f, "vfx_raven_feathers"), S(0.4f, "sfx_raven_flap"), S(0.3f, "sfx_hugin_kaw", "sfx_raven_kaw") } },
            { Look.ThoughtCatch, new[] {
                S(0.3f, "fx_raven_despawn", "vfx_raven_feathers").Dim(0f), S(0.3f, "sfx_hugin_kaw", "sfx_raven_kaw") } },
            { Look.StepStart, new[] {
                S(0.8f, "fx_lightningweapon_hit", "fx_chainlightning_hit").Col(Lightning, 1.1f).Cut(0.25f, 0.3f).Dim(0.3f),
                S(1.0f, "sfx_StaffLightning_fire", "sfx_lightning_hit") } },
            { Look.StepEnd, new[] {
                S(1.0f, "fx_chainlightning_hit", "fx_lightningweapon_hit").Col(Lightning, 1.1f).Cut(0.3f, 0.4f).Dim(0.3f),
                S(1.0f, "sfx_weapons_lightning_impact", "sfx_lightning_hit") } },
            { Look.GlideStart, new[] {
                S(0.6f, "fx_slide", "fx_footstep_ice_land").Col(Frost, 1.1f).Cut(0.3f, 0.4f),
                S(0.8f, "sfx_footstep_ice_run", "sfx_ice_hit") } },
            { Look.GlideStrip, new[] {
                S(0.5f, "vfx_Frost", "vfx_iceshard_hit", "fx_iceshard_hit").Pic().Col(Frost, 1.1f).Thin(0.4f, 0.8f).Dim(0f) } },
            { Look.GlideChill, new[] {
                S(0.5f, "fx_footstep_ice_land", "vfx_Frost").Col(Frost, 1.1f).Cut(0.3f, 0.4f),
                S(0.4f, "sfx_ice_hit") } },
            { Look.UpdraftLaunch, new[] {
                S(1.4f, "fx_footstep_grass_land", "fx_footstep_dirt_land").Thin(0.7f),
                S(1.0f, "sfx_jump"), S(0.4f, "sfx_frozenking_frozentwirl_wind", "sfx_dodge") } },
            { Look.UpdraftLand, new[] {
                S(0.6f, "fx_footstep_grass_land", "fx_footstep_dirt_land"), S(1.0f, "sfx_land", "sfx_jump") } },
            { Look.DiveDown, new[] {
                S(0.45f, "fx_Queen_BurrowDown", "fx_Queen_BurrowUp").Cut(0.6f, 0.6f).Thin(0.7f).Dim(0.3f),
                S(1.0f, "sfx_HiveQueen_burrow", "sfx_gdking_stomp") } },
            { Look.DiveRipple, new[] {
                S(0.4f, "fx_footstep_stone_land", "fx_footstep_dirt_land").Thin(0.7f) } },
            { Look.DiveUp, new[] {
                S(0.5f, "fx_Queen_BurrowUp", "fx_Queen_BurrowDown").Cut(0.6f, 0.6f).Thin(0.7f).Dim(0.3f),
                S(1.2f, "fx_footstep_stone_land", "fx_footstep_dirt_land").Thin(0.7f),
                S(1.0f, "sfx_HiveQueen_burrow"), S(0.4f, "sfx_gdking_stomp") } },
            { Look.RushStart, new[] {
                S(0.7f, "fx_Cinder_hit").Cut(0.3f, 0.4f).Dim(0f).Without("smoke"),
                S(1.0f, "sfx_FireAddFuel") } },
            { Look.RushFlame, new[] {
                S(0.6f, "fx_Cinder_hit").Cut(0.25f, 0.4f).Dim(0f).Without("smoke") } },
            { Look.SwapFlash, new[] { // the swap: ash out, a rising echo in
                S(0.5f, "fx_summon_skeleton_spawn", "vfx_spawn_small").Col(Bone, 1.1f).Cut(0.3f, 0.4f).Dim(0f),
                S(0.5f, "sfx_skeleton_rise", "sfx_raven_flap") } },
            { Look.GrappleFire, new[] {
                S(0.8f, "vfx_arbalest_fire").Cut(0.12f, 0.3f).Thin(0.6f).Dim(0f),
                S(1.0f, "sfx_arbalest_fire", "sfx_crossbow_fire") } },
            { Look.GrapplePull, new[] {
                S(1.0f, "sfx_wolf_haul", "sfx_harpoon_pull", "sfx_rope_pull") } },
            { Look.GrappleHarpoon, new[] {
                S(0.5f, "vfx_HitSparks").Cut(0.1f, 0.25f).Dim(0f), S(0.8f, "sfx_arrow_hit", "sfx_bow_hit") } }
        };

        // The voices: clips, volume and pitch per sound. They share one small
        // pool of slots, the first free slot wins (a full pool drops, never
        // steals).
        private static readonly Dictionary<Voices, (string[] clips, float vol, float pitch)> voices = new()
        {
            { Voices.IdleKaw, (new[] { "sfx_raven_kaw", "sfx_crow_idle" }, 0.45f, 1f) },
            { Voices.Rustle, (new[] { "sfx_raven_flap" }, 0.3f, 1.15f) },
            { Voices.Sortie, (new[] { "sfx_raven_flap" }, 0.7f, 1.05f) },
            { Voices.Peck, (new[] { "sfx_crow_death", "sfx_raven_flap" }, 0.5f, 1.2f) },
            { Voices.Home, (new[] { "sfx_raven_flap" }, 0.35f, 0.9f) },
            { Voices.PoolFull, (new[] { "sfx_hugin_kaw", "sfx_raven_kaw" }, 0.35f, 1.35f) },
            { Voices.PoolEmpty, (new[] { "sfx_crow_death", "sfx_crow_idle" }, 0.55f, 0.6f) },
            { Voices.PeckWarn, (new[] { "sfx_raven_kaw" }, 0.6f, 1.3f) },
            { Voices.PeckBurst, (new[] { "sfx_hugin_kaw", "sfx_raven_kaw" }, 0.9f, 0.8f) },
            { Voices.FormBeat, (new[] { "sfx_raven_flap" }, 0.45f, 1f) }
        };
        /// <summary>
        /// The time each of the eight voice slots frees up. A voice holds its slot for 0.6 s, so at
        /// most eight voices can start in any 0.6 s stretch.
        /// </summary>
        private static readonly float[] voiceAt = new float[8];

        /// <summary>
        /// Looks sent or played offline through Play.
        /// </summary>
        public static int Sent;
        private static int voiceNext;

        /// <summary>
        /// Voices that actually found a clip and played.
        /// </summary>
        public static int Voiced;

        /// <summary>
        /// Plays a voice on this client only. It takes the first free slot, spawns the first clip
        /// found, then sets volume and pitch on every ZSFX under it. It stops on a headless client,
        /// an unknown voice, a full pool or a missing clip; a missing clip still holds its slot for
        /// 0.6 s.
        /// </summary>
        public static void Sound(Voices v, Vector3 at, float vol = 1f, float pitch = 1f, bool own = true)
        {
            if (Env.Headless || !voices.TryGetValue(v, out var voice)) return;
            float now = Time.time;
            int slot = -1;
            for (int i = 0; i < voiceAt.Length; i++)
                if (now >= voiceAt[i]) { slot = i; break; }
            if (slot < 0) return;
            voiceAt[slot] = now + 0.6f;
            var go = VanillaLook.Play(voice.clips, at, Quaternion.identity, false, null);
            if (go == null) return;
            // Volume is the voice's base times the caller's, the global raven.volume and, for
            // other players' ravens, raven.volume-others. For example, IdleKaw at 0.8 for one's
            // own raven with raven.volume 1 gives 0.45 × 0.8 = 0.36.
            float volume = voice.vol * vol * Tunables.Of("raven.volume") * (own ? 1f : Tunables.Of("raven.volume-others"));
            foreach (var z in go.GetComponentsInChildren<ZSFX>(true))
            {
                z.SetVolumeModifier(volume);
                // Pitch gets up to ±7% random jitter so repeats do not sound identical; PeckWarn's
                // 1.3 lands between about 1.21 and 1.39.
                z.SetPitchModifier(voice.pitch * pitch * Random.Range(0.93f, 1.07f));
            }
            Voiced++;
        }

        // A voice for every client: sent as a look, the pitch riding on to.x.
        public static void Say(Voices v, Vector3 at, Character who, float vol = 1f, float pitch = 1f) =>
            Play(Look.Voice, at, Vector3.up, vol, who, 0f, new Vector3(pitch, 0f, 0f), (int)v);

        // Which look actually played, per look: a short look repeated at the
        // same spot within fx.repeat is skipped.
        public static readonly int[] Shown = new int[(int)Look.Count];
        /// <summary>
        /// The time and spot of the last shown look of each kind, both indexed by the look's
        /// number; they start at zero.
        /// </summary>
        private static readonly float[] lastAt = new float[(int)Look.Count];
        private static readonly Vector3[] lastPos = new Vector3[(int)Look.Count];

        // Crows alive, capped so one melee frame cannot flood the scene; shots
        // get extra room.
        private const int MaxBirds = 40;
        /// <summary>
        /// Live birds of every kind, kept exact by BirdCount's Awake and OnDestroy rather than by
        /// the routines that spawn them.
        /// </summary>
        public static int Birds;
        /// <summary>
        /// Flock routines and clouds currently running. Budget caps new flocks at six birds while
        /// this is above zero.
        /// </summary>
        public static int Flocks;
        /// <summary>
        /// The largest flight flock started so far.
        /// </summary>
        public static int LastFlock;
        /// <summary>
        /// Extra room for shot birds: with shot set, Crow allows up to 120 live birds instead of
        /// 40.
        /// </summary>
        private const int MaxShotBirds = 80;

        // Puff: a one-off burst of the first listed prop found, scaled,
        // recoloured, unlit and cut.
        internal static GameObject Puff(string[] names, Vector3 at, float scale, float cut, Color colour = default)
        {
            // Unlike Steps, this plays a fixed list through VanillaLook.Play with no rotation and
            // always dims the light to zero. A cut of 0 leaves the prop to end by itself.
            var go = VanillaLook.Play(names, at, Quaternion.identity, false);
            if (go == null) return null;
            if (Mathf.Abs(scale - 1f) > 0.01f) VanillaLook.Scale(go, scale);
            if (colour.a > 0f) VanillaLook.Recolour(go, colour, 1f);
            VanillaLook.Dim(go, 0f);
            if (cut > 0f) VanillaLook.Cut(go, cut, 0.5f);
            return go;
        }

        /// <summary>
        /// Spawns one flying crow from the game's crow prop. It returns null when the live count
        /// has reached the cap or no crow prop exists, so every caller must handle null. A returned
        /// bird counts in Birds until it is destroyed.
        /// </summary>
        internal static GameObject Crow(Vector3 at, Quaternion rot, float scale = 1.25f, bool shot = false)
        {
            // With 40 birds alive, a normal call returns null, while a shot call still has room
            // for 80 more.
            if (Birds >= MaxBirds + (shot ? MaxShotBirds : 0)) return null;
            var go = VanillaLook.Play(new[] { "Crow" }, at, rot, true); // the game's own crow, as a picture
            if (go == null) return null; // no crow prefab, no bird
            // Inactive children are included, so the pose switch finds both the sitting and the
            // flying model.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "crow_sitting") t.gameObject.SetActive(false); // the perched pose, put away for the flight
                if (t.name == "crow_anim") t.gameObject.SetActive(true);
            }
            foreach (var a in go.GetComponentsInChildren<Animator>(true)) // the flapping clip at double speed
            {
                a.speed = 2f;
                // AlwaysAnimate keeps the wings beating even when the bird's renderers are culled.
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // A failure setting the flag is ignored; the bird still flies.
                try { a.SetBool(Flapping, true); } catch { }
            }
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = ShadowCastingMode.Off;
            // Multiplied rather than assigned, so the prop's own scale is kept.
            go.transform.localScale *= scale;
            // Added last, so only a fully set up bird is counted, and its OnDestroy gives the slot
            // back however the bird is destroyed.
            go.AddComponent<BirdCount>();
            return go;
        }

        private static readonly int Flapping = Animator.StringToHash("flapping");
        /// <summary>
        /// A running storm's centre and end time. Show finds and extends it, and Flock.Circle flies
        /// its birds.
        /// </summary>
        internal class Circling
        {
            public Vector3 At;
            public float Until;
        }
        /// <summary>
        /// Open storms; an entry lives from its StormOn until its Circle routine ends.
        /// </summary>
        private static readonly List<Circling> circling = new();

        /// <summary>
        /// Decides how many birds a new flock gets: at least one requested, at most six while
        /// another flock or cloud runs, and never more than the room left under MaxBirds, which can
        /// make it 0. For example, want 10 with one flock running and 37 birds alive gives min(10,
        /// 6) = 6, then clamped to 3.
        /// </summary>
        private static int Budget(int want)
        {
            int n = Mathf.Max(1, want);
            if (Flocks > 0) n = Mathf.Min(n, 6); // one flock at a time looks whole; a second on itself reads busy
            return Mathf.Clamp(n, 0, Mathf.Max(0, MaxBirds - Birds));
        }

        /// <summary>
        /// A small, brief feather puff, cut after 0.05 s and thinned to 35% count and half life,
        /// left where a bird passes or dies.
        /// </summary>
        private static void Feathers(Vector3 at, float k)
        {
            var puff = Puff(new[] { "vfx_raven_feathers" }, at, k, 0.05f, default);
            if (puff != null) VanillaLook.Thin(puff, 0.35f, 0.5f);
        }

        // A named raven's body: the tutorial raven's visual, Huginn or Munin
        // by m_isMunin, copied once onto an inactive shelf and stripped;
        // without it a larger crow stands in.
        private static readonly Dictionary<bool, GameObject> models = new();
        /// <summary>
        /// Attached to every bird to keep Birds exact. Awake counts the bird in when the component
        /// is added to an active object, and OnDestroy counts it out however the bird is removed.
        /// </summary>
        private class BirdCount : MonoBehaviour
        {
            private void Awake() { Birds++; }
            private void OnDestroy() { Birds--; }
        }

        /// <summary>
        /// Spawns a named raven body from a cached, stripped copy of the tutorial raven's visual,
        /// one copy per munin value, built on first use. It falls back to a crow 1.6 times k when
        /// no visual is found. Both paths count in Birds, but only the crow path can be refused at
        /// the cap.
        /// </summary>
        internal static GameObject Raven(bool munin, Vector3 at, float k)
        {
            // A missing or destroyed cached copy is built again.
            if (!models.TryGetValue(munin, out var model) || model == null)
            {
                var table = Tutorial.instance != null ? Tutorial.instance.m_ravenPrefab : null;
                Raven mine = null;
                // Ends on the last Raven whose m_isMunin matches, or on the first Raven found if
                // none matches.
                if (table != null)
                    foreach (var r in table.GetComponentsInChildren<Raven>(true))
                        if (mine == null || r.m_isMunin == munin) mine = r;
                // Without a raven visual, a crow stands in, so the result can be null at the cap.
                if (mine == null || mine.m_visual == null) return Crow(at, Quaternion.identity, 1.6f * k);
                if (shelf == null) // kept off-stage; the copies' colliders and scripts stripped so nothing of them runs
                {
                    shelf = new GameObject("PT_RavenShelf");
                    // The shelf is inactive, so copies parented under it neither show nor run
                    // Awake or Update, and DontDestroyOnLoad keeps it across scene loads.
                    shelf.SetActive(false);
                    Object.DontDestroyOnLoad(shelf);
                }
                model = Object.Instantiate(mine.m_visual, shelf.transform);
                // Colliders and scripts are disabled at once and then destroyed, because Destroy
                // takes effect only at the end of the frame.
                foreach (var col in model.GetComponentsInChildren<Collider>(true)) { col.enabled = false; Object.Destroy(col); }
                foreach (var mb in model.GetComponentsInChildren<MonoBehaviour>(true)) { mb.enabled = false; Object.Destroy(mb); }
                foreach (var r in model.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = ShadowCastingMode.Off;
                models[munin] = model;
            }
            // Instantiated without a parent, so the clone is a root object at the spawn point,
            // outside the inactive shelf, and is sized from the model's own scale.
            var go = Object.Instantiate(model, at, Quaternion.identity);
            go.transform.localScale = model.transform.localScale * k;
            go.SetActive(true);
            go.AddComponent<BirdCount>(); // counts against the cap like any crow
            return go;
        }

        // Drives the fly clip by hand, scrubbing between two tuned points; a
        // higher speed shortens the period.
        internal static void Flap(Animator a, float speed = 1f)
        {
            if (a == null || !a.isActiveAndEnabled) return;
            float from = Tunables.Of("hugin.flap.from"), to = Tunables.Of("hugin.flap.to");
            // Speed shortens the period, with floors on both values. For example, a tuned period
            // of 0.6 and speed 1.5 give 0.4 s. Speeds under 0.3 count as 0.3, and the period never
            // drops under 0.15 s.
            float period = Mathf.Max(0.15f, Tunables.Of("hugin.flap.period") / Mathf.Max(0.3f, speed));
            // Playing the state at a normalized time on every call pins the pose there, so the
            // wing cycle follows Time.time rather than the clip's own playback.
            try { a.Play(FlyState, 0, Mathf.Lerp(from, to, Mathf.Repeat(Time.time / period, 1f))); } catch { }
        }

        // The raven's clips, by name.
        static readonly int FlyState = Animator.StringToHash("Fly away");
        static readonly int IdleState = Animator.StringToHash("idle");
        static readonly int PerchState = Animator.StringToHash("Flyin");
        static readonly int TalkState = Animator.StringToHash("talk");

        /// <summary>
        /// Scrubs the idle clip at 0.3 cycles per second, one loop every 3.3 s, from Time.time, so
        /// every idle raven on the client moves in step.
        /// </summary>
        internal static void Idle(Animator a)
        {
            if (a == null || !a.isActiveAndEnabled) return;
            try { a.Play(IdleState, 0, Mathf.Repeat(Time.time * 0.3f, 1f)); } catch { }
        }

        /// <summary>
        /// The inactive holder of the cached raven copies, created once and kept across scenes.
        /// </summary>
        private static GameObject shelf;

        // Flyin held at a tuned point for a perch; talk from its start.
        internal static void Perch(Animator a)
        {
            if (a == null || !a.isActiveAndEnabled) return;
            // Replaying at the same normalized time on each call freezes the Flyin clip at the
            // tuned perch pose.
            try { a.Play(PerchState, 0, Tunables.Of("ravens.tm.perch")); } catch { }
        }
        internal static void Talk(Animator a)
        {
            if (a == null || !a.isActiveAndEnabled) return;
            try { a.Play(TalkState, 0, 0f); } catch { }
        }

        // A raven perched on a marked body's head until the mark lapses.
        private class Perched : MonoBehaviour
        {
            /// <summary>
            /// The marked body and the end of the perch. Named.Perch sets both and re-dates Until
            /// on a repeat.
            /// </summary>
            public Character On;
            public float Until;
            GameObject bird;
            Animator anim;
            /// <summary>
            /// The time the bird appeared, used for its 0.35 s descent.
            /// </summary>
            float born;
            /// <summary>
            /// The perch point, 0.15 m above the head point given by RavenGems.Head.
            /// </summary>
            Vector3 Head() { return RavenGems.Head(On) + Vector3.up * 0.15f; }
            void Update()
            {
                // Ends the perch by removing this component; OnDestroy then puffs and removes the
                // bird.
                if (On == null || On.IsDead() || Time.time > Until) { Destroy(this); return; }
                // The bird is made on the first Update, not when the component is added, and is
                // tried again every frame while Raven returns nothing.
                if (bird == null)
                {
                    // Munin at 0.6 scale, starting 3 m above the head.
                    bird = Raven(true, Head() + Vector3.up * 3f, 0.6f);
                    anim = bird != null ? bird.GetComponentInChildren<Animator>() : null;
                    born = Time.time;
                }
                if (bird == null) return;
                float t = Time.time - born;
                var head = Head();
                // Drops from 3 m above the head to the head in 0.35 s; after 0.245 s it is 0.7 of
                // the way down. After that it rides the head every frame.
                bird.transform.position = t < 0.35f ? Vector3.Lerp(head + Vector3.up * 3f, head, t / 0.35f) : head;
                // Yaw only, so the bird faces the way the body faces without pitching or rolling
                // with it.
                bird.transform.rotation = Quaternion.Euler(0f, On.transform.eulerAngles.y, 0f);
                if (t < 0.35f) Flap(anim, 1.5f);
                else if (Until - Time.time < 0.4f) Talk(anim); // a caw just before it leaves
                else Idle(anim);
            }
            void OnDestroy()
            {
                if (bird != null)
                {
                    // Leaves with a despawn puff where it sat, whether the mark lapsed, the body
                    // died or the component was removed.
                    RavenLooks.Puff(new[] { "fx_raven_despawn", "vfx_raven_feathers" }, bird.transform.position, 0.6f, 0f);
                    Object.Destroy(bird);
                }
            }
        }

        /// <summary>
        /// True as soon as the perch component is on the body, including the frame before its bird
        /// appears.
        /// </summary>
        public static bool PerchedOn(Character c) => c != null && c.GetComponent<Perched>() != null;

        // Crow flocks: flights, sorties, homing, circling, dives and feeding.
        private static class Flock
        {
            /// <summary>
            /// Flies a staggered flock from a to b along a sideways, rising arc, and removes each
            /// bird with a feather puff when it arrives. Birds start up to 0.35 of secs apart, so
            /// the loop runs secs × 1.35 + 0.1. For example, four birds over 1 s start at 0,
            /// 0.0875, 0.175 and 0.2625 s, and the last lands at 1.2625 s, inside a 1.45 s loop.
            /// Flocks rises for the run and falls in finally.
            /// </summary>
            public static System.Collections.IEnumerator Fly(Vector3 a, Vector3 b, int want, float secs, bool burst)
            {
                int n = Budget(want);
                if (n <= 0) yield break;
                Flocks++;
                LastFlock = Mathf.Max(LastFlock, n);
                var birds = new List<(GameObject go, Vector3 offset, float delay, float dir)>();
                var flat = b - a;
                flat.y = 0f;
                // The heading is taken on the ground plane. A vertical or zero flight falls back
                // to world forward, so Cross and LookRotation stay defined.
                if (flat.sqrMagnitude < 1e-4f) flat = Vector3.forward;
                var across = Vector3.Cross(Vector3.up, flat.normalized);
                try
                {
                    for (int i = 0; i < n; i++)
                    {
                        var offset = across * Random.Range(-1.2f, 1.2f) + Vector3.up * Random.Range(-0.4f, 0.6f);
                        var go = Crow(a + (burst ? Random.insideUnitSphere * 0.4f : Vector3.zero), Quaternion.LookRotation(flat.normalized));
                        // Reaching the cap stops spawning partway, leaving a smaller flock rather
                        // than none.
                        if (go == null) break;
                        // The delay is a fraction of secs; dir scales the arc's 1.5 m lift to
                        // between 1.2 and 2.1 m.
                        birds.Add((go, offset, 0.35f * i / Mathf.Max(1, n), Random.Range(0.8f, 1.4f)));
                    }
                    float t0 = Time.time, total = secs * 1.35f + 0.1f;
                    float nextFeather = 0f;
                    while (Time.time - t0 < total)
                    {
                        float t = Time.time - t0;
                        foreach (var b2 in birds)
                        {
                            var go = b2.go;
                            if (go == null) continue;
                            // Each bird's progress starts after its own delay, climbs from 0 to 1
                            // over secs and then holds at 1.
                            float f = Mathf.Clamp01((t - b2.delay * secs) / secs);
                            float arc = Mathf.Sin(f * Mathf.PI);
                            // The sideways offset and the lift peak mid-flight (sine of π/2 at f =
                            // 0.5) and vanish at both ends, so every bird leaves a and reaches b
                            // exactly.
                            var pos = Vector3.Lerp(a, b, f) + b2.offset * arc + Vector3.up * (1.5f * arc * b2.dir);
                            var before = go.transform.position;
                            go.transform.position = pos;
                            var run = pos - before;
                            if (run.sqrMagnitude > 1e-5f) go.transform.rotation = Quaternion.LookRotation(run.normalized);
                            // A bird at f = 1 is destroyed; Unity's null check then skips it on
                            // later frames while its tuple stays in the list.
                            if (f >= 1f)
                            {
                                Feathers(pos, 0.4f);
                                Object.Destroy(go);
                            }
                        }
                        // A trailing feather every 0.08 s from a random bird; if the bird picked
                        // is already gone, that puff is skipped.
                        if (t >= nextFeather && birds.Count > 0)
                        {
                            nextFeather = t + 0.08f;
                            var b3 = birds[Random.Range(0, birds.Count)];
                            if (b3.go != null) Feathers(b3.go.transform.position, 0.35f);
                        }
                        yield return null;
                    }
                }
                finally
                {
                    // Removes any bird still flying when the routine ends and releases the flock
                    // count.
                    foreach (var (go, _, _, _) in birds) if (go != null) Object.Destroy(go);
                    Flocks--;
                }
            }
            /// <summary>
            /// Sends up to eight crows from 2.4 m above a to the target and back to the caster.
            /// Progress f runs from 0 to 1 over secs, while arc rises to 1 at the halfway point and
            /// falls back, so f 0.25 and f 0.75 both give 0.5. The outward half is kept above
            /// ground; the return half follows RavenPool.ReturnPoint toward who, or without a
            /// caster lerps back to the release point.
            /// </summary>
            public static System.Collections.IEnumerator Sortie(Character who, Vector3 a, Vector3 to, int want, float secs)
            {
                int n = Mathf.Min(Budget(want), 8); // a sortie is a handful
                if (n <= 0) yield break;
                Flocks++;
                var birds = new List<(GameObject go, Vector3 offset)>();
                // mine decides whether raven.volume-others scales the two release cries, which
                // sound as the birds set off.
                bool mine = who == Player.m_localPlayer;
                RavenLooks.Sound(RavenLooks.Voices.Sortie, a + Vector3.up * 2f, 1f, 1f, mine);
                RavenLooks.Sound(RavenLooks.Voices.IdleKaw, a + Vector3.up * 2f, 0.8f, 1.2f, mine);
                try
                {

                    for (int i = 0; i < n; i++)
                    {
                        var go = Crow(a + Vector3.up * 2.4f + Random.insideUnitSphere * 0.5f, Quaternion.identity, 0.9f * Tunables.Of("raven.scale"));
                        if (go == null) break;
                        birds.Add((go, Random.insideUnitSphere * 1.2f));
                    }
                    float t0 = Time.time;
                    while (Time.time - t0 < secs)
                    {
                        float f = (Time.time - t0) / secs;
                        // Recomputed every frame, so the return tracks a moving caster.
                        var body = who != null ? who.transform.position + Vector3.up * 2.4f
                                               : a + Vector3.up * 2.4f;
                        foreach (var b2 in birds)
                        {
                            var go = b2.go;
                            if (go == null) continue;
                            float arc = f < 0.5f ? f * 2f : (1f - f) * 2f;
                            var from = f < 0.5f ? a + Vector3.up * 2.4f : body;
                            // On the return, only the horizontal part of each bird's offset is
                            // used, which spreads the birds sideways around the return path.
                            var pos = f >= 0.5f && who != null
                                ? RavenPool.ReturnPoint(to + Vector3.up, who, 1f - arc) + Vector3.ProjectOnPlane(b2.offset, Vector3.up) * Mathf.Sin(arc * Mathf.PI)
                                : Vector3.Lerp(from, to + Vector3.up, arc) + b2.offset * Mathf.Sin(arc * Mathf.PI) + Vector3.up * (1.5f * Mathf.Sin(arc * Mathf.PI));
                            if (f < 0.5f) pos = RavenPool.AboveGround(pos); // the release burst threads no surface
                            var run = pos - go.transform.position;
                            go.transform.position = pos;
                            if (run.sqrMagnitude > 1e-5f) go.transform.rotation = Quaternion.LookRotation(run.normalized);
                        }
                        yield return null;
                    }
                }
                finally
                {
                    foreach (var (go, _) in birds) if (go != null) Object.Destroy(go);
                    Flocks--;
                }
            }
            /// <summary>
            /// Flies one crow out from a toward the turn point for `outward` seconds, kept above
            /// ground, then home along RavenPool.ReturnPoint over secs, ending with the Home voice
            /// once f reaches 1. It stops without the voice if the caster or the bird is gone. It
            /// does not raise Flocks, so it never shrinks other flocks' budget.
            /// </summary>
            public static System.Collections.IEnumerator Home(Vector3 a, Character who, Vector3 turn, float outward, float secs)
            {
                var go = Crow(a, Quaternion.identity, 0.9f * Tunables.Of("raven.scale"));
                if (go == null) yield break;
                try
                {
                    float t0 = Time.time;
                    Vector3 at = a;
                    while (go != null && who != null)
                    {
                        float t = Time.time - t0;
                        float f = Mathf.Clamp01((t - outward) / secs);
                        // t / outward is evaluated only while t < outward, so an outward time of 0
                        // goes straight to the return.
                        var want = t < outward ? RavenPool.AboveGround(Vector3.Lerp(a, turn, t / outward)) : RavenPool.ReturnPoint(turn, who, f);
                        var run0 = want - at;
                        at = want;
                        go.transform.position = at;
                        if (run0.sqrMagnitude > 1e-6f) go.transform.rotation = Quaternion.LookRotation(run0.normalized);
                        if (f >= 1f)
                        {
                            RavenLooks.Sound(RavenLooks.Voices.Home, at, 1f, 1f, who == Player.m_localPlayer);
                            break;
                        }
                        yield return null;
                    }
                }
                finally
                {
                    if (go != null) Object.Destroy(go);
                }
            }

            /// <summary>
            /// Circles a storm's crows 7.5 m (±0.6) above its centre at 70° per second, their
            /// radius breathing between 70% and 100% of radius, until the shared Until passes or 60
            /// s elapse. It then scatters them for 0.8 s at 14 m/s. The Circling entry is removed
            /// both when no bird fits the budget and in finally, so a later StormOn at that spot
            /// starts a new flock.
            /// </summary>
            public static System.Collections.IEnumerator Circle(Circling c, float radius, int want)
            {
                var at = c.At;
                int n = Budget(want);
                if (n <= 0) { circling.Remove(c); yield break; }
                Flocks++;
                var birds = new List<GameObject>();
                try
                {
                    for (int i = 0; i < n; i++)
                    {
                        var go = Crow(at + Vector3.up * 8f, Quaternion.identity);
                        // A failed spawn is skipped rather than ending the loop, so the cap can
                        // leave a partial ring.
                        if (go != null) birds.Add(go);
                    }
                    float t0 = Time.time;
                    float turn = Random.Range(0f, 360f);
                    while (Time.time < c.Until && Time.time - t0 < 60f)
                    {
                        float t = Time.time - t0;
                        for (int i = 0; i < birds.Count; i++)
                        {
                            var go = birds[i];
                            if (go == null) continue;
                            // Birds are spaced evenly around the ring from a random starting turn;
                            // four birds sit 90° apart.
                            float a = turn + t * 70f + 360f * i / birds.Count;
                            float r = radius * (0.7f + 0.3f * Mathf.Sin(t * 1.3f + i));
                            var pos = at + Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward * r
                                         + Vector3.up * (7.5f + Mathf.Sin(t * 2f + i) * 0.6f);
                            // Facing 90° ahead of its ring angle points each bird along the circle
                            // in the direction it turns.
                            var dir = Quaternion.AngleAxis(a + 90f, Vector3.up) * Vector3.forward;
                            go.transform.position = pos;
                            go.transform.rotation = Quaternion.LookRotation(dir);
                        }
                        yield return null;
                    }
                    // end of the circling: break away to the four winds
                    float s0 = Time.time;
                    var outs = new List<Vector3>();
                    // Break-away directions lean upward by adding 1.5 up to a random unit vector
                    // before normalising. The list index matches birds, so a destroyed bird leaves
                    // the rest paired correctly.
                    foreach (var go in birds) outs.Add((Random.onUnitSphere + Vector3.up * 1.5f).normalized);
                    while (Time.time - s0 < 0.8f)
                    {
                        for (int i = 0; i < birds.Count; i++)
                            if (birds[i] != null)
                            {
                                birds[i].transform.position += outs[i] * 14f * Time.deltaTime;
                                birds[i].transform.rotation = Quaternion.LookRotation(outs[i]);
                            }
                        yield return null;
                    }
                }
                finally
                {
                    foreach (var go in birds) if (go != null) Object.Destroy(go);
                    Flocks--;
                    circling.Remove(c);
                }
            }

            /// <summary>
            /// A single streaking crow drops from about 8 m above the spot (±1.5 m at random) in
            /// 0.22 s, narrowed to 45% width and stretched 1.2 times along its length. It takes a
            /// slot from the cap but does not raise Flocks.
            /// </summary>
            public static System.Collections.IEnumerator Dive(Vector3 at)
            {
                var from = at + Vector3.up * 8f + Random.insideUnitSphere * 1.5f;
                var go = Crow(from, Quaternion.LookRotation((at - from).normalized), 1.1f);
                if (go == null) yield break;
                go.transform.localScale = new Vector3(go.transform.localScale.x * 0.45f,
                                                     go.transform.localScale.y,
                                                     go.transform.localScale.z * 1.2f);
                float t0 = Time.time, T = 0.22f;
                try
                {
                    while (Time.time - t0 < T)
                    {
                        // If something destroyed the bird in the meantime, the routine ends at
                        // once.
                        if (go == null) yield break;
                        go.transform.position = Vector3.Lerp(from, at, (Time.time - t0) / T);
                        yield return null;
                    }
                }
                finally
                {
                    if (go != null) Object.Destroy(go);
                }
            }

            /// <summary>
            /// Lands crows around a corpse, bobs them in a pecking rhythm for secs, then puffs and
            /// removes them. Birds are placed 0.6 m out at 120° steps with ±20° jitter, so the
            /// steps repeat every three birds. The routine does not raise Flocks.
            /// </summary>
            public static System.Collections.IEnumerator Feed(Vector3 at, int want, float secs)
            {
                int n = Budget(want);
                if (n <= 0) yield break;
                var birds = new List<(GameObject go, Vector3 around)>();
                try
                {
                    for (int i = 0; i < n; i++)
                    {
                        var around = at + Quaternion.AngleAxis(120f * i + Random.Range(-20f, 20f), Vector3.up) * Vector3.forward * 0.6f;
                        var go = Crow(around + Vector3.up * 4f + Random.insideUnitSphere, Quaternion.identity, 1.1f);
                        if (go != null) birds.Add((go, around));
                    }
                    float t0 = Time.time;
                    while (Time.time - t0 < secs)
                    {
                        // Settling lerps from the bird's current position each frame with a
                        // growing factor, easing in over 0.4 s. Pecking then lifts the bird up to
                        // 0.25 m with |sin 5t|, offset by its x so the birds peck out of step.
                        float t = Time.time - t0;
                        foreach (var b in birds)
                        {
                            var go = b.go;
                            if (go == null) continue;
                            // settle, then peck-peck-peck at the floor
                            var pos = t < 0.4f ? Vector3.Lerp(go.transform.position, b.around + Vector3.up * 0.3f, t / 0.4f)
                                               : b.around + Vector3.up * (0.3f + Mathf.Abs(Mathf.Sin(t * 5f + b.around.x)) * 0.25f);
                            go.transform.position = pos;
                            // Forcing y to -0.3 tilts the head down and also keeps the vector
                            // non-zero when a bird sits at the exact centre.
                            var look = (at - pos); look.y = -0.3f;
                            go.transform.rotation = Quaternion.LookRotation(look.normalized);
                        }
                        yield return null;
                    }
                }
                finally
                {
                    foreach (var (go, _) in birds)
                        if (go != null) { Feathers(go.transform.position, 0.3f); Object.Destroy(go); }
                }
            }
        }

        // A named raven: a scout circling over a spot, and a perch on a
        // marked head.
        private static class Named
        {
            /// <summary>
            /// Flies Huginn (munin false) from the sender to circle 8 m above the target at 40° per
            /// second. The radius is 0.3 × ring clamped to 4–8 m, so ring 20 gives 6 m. The bird
            /// blends from its start point over the first second with SmoothStep and leaves after
            /// secs with a despawn puff. Its pitch follows only 30% of the climb, so it banks
            /// gently.
            /// </summary>
            public static System.Collections.IEnumerator Scout(Vector3 from, Vector3 at, float secs, float ring)
            {
                var go = Raven(false, from, 1f);
                if (go == null) yield break;
                var anim = go.GetComponentInChildren<Animator>();
                float r = Mathf.Clamp(ring * 0.3f, 4f, 8f);
                float t0 = Time.time;
                var centre = at + Vector3.up * 8f;
                var start = from;
                try
                {
                    while (Time.time - t0 < secs && go != null)
                    {
                        float t = Time.time - t0;
                        var pos = centre + Quaternion.AngleAxis(t * 40f, Vector3.up) * Vector3.forward * r;
                        pos = t < 1f ? Vector3.Lerp(start, pos, Mathf.SmoothStep(0f, 1f, t)) : pos;
                        var run = pos - go.transform.position;
                        go.transform.position = pos;
                        if (run.sqrMagnitude > 1e-5f) go.transform.rotation = Quaternion.LookRotation(new Vector3(run.x, run.y * 0.3f, run.z).normalized);
                        // The wings beat faster during the first second, while the bird is still
                        // joining the circle.
                        Flap(anim, t < 1f ? 1.6f : 1f);
                        yield return null;
                    }
                }
                finally
                {
                    if (go != null)
                    {
                        Puff(new[] { "fx_raven_despawn", "vfx_raven_feathers" }, go.transform.position, 1f, 0f);
                        Object.Destroy(go);
                    }
                }
            }
            /// <summary>
            /// Adds a perch to the body or re-dates an existing one. A new perch lasts at least 0.3
            /// s, while a re-date takes secs as given.
            /// </summary>
            public static void Perch(Character on, float secs)
            {
                if (on == null) return;
                var have = on.GetComponent<Perched>();
                if (have != null) { have.Until = Time.time + secs; return; }
                var p = on.gameObject.AddComponent<Perched>();
                p.On = on;
                p.Until = Time.time + Mathf.Max(0.3f, secs);
            }
        }

        // A cloud of crows looping an eight about a body for its seconds; at
        // the end they scatter upward.
        private class Cloud : MonoBehaviour
        {
            /// <summary>
            /// Starts or refreshes the cloud on a body. The end time is always reset and the wanted
            /// count only grows. born, which drives the pattern, is set only for a new cloud, so a
            /// refresh does not make the birds jump.
            /// </summary>
            public static void On(Character c, int n, float secs)
            {
                if (c == null) return;
                var have = c.GetComponent<Cloud>();
                bool fresh = have == null;
                if (fresh) have = c.gameObject.AddComponent<Cloud>();
                have.on = c;
                have.until = Time.time + Mathf.Max(0.3f, secs);
                have.want = Mathf.Max(have.want, n);
                if (fresh) have.born = Time.time;
            }
            private Character on;
            private float until;
            private float born;
            private int want;
            private readonly List<GameObject> birds = new();
            /// <summary>
            /// Runs on a later frame than AddComponent, after On has set want. Flocks is raised
            /// before Budget, so a cloud always counts itself and gets at most six birds. Later
            /// rises in want add no birds.
            /// </summary>
            void Start()
            {
                Flocks++;
                int n = Budget(want);
                for (int i = 0; i < n; i++)
                {
                    var go = Crow(transform.position + Vector3.up * 10f, Quaternion.identity, 1f);
                    if (go != null) birds.Add(go);
                }
            }
            /// <summary>
            /// Moves every bird along its own phase of the loop about the head each frame, and ends
            /// the cloud when the body is gone or dead or the time is up.
            /// </summary>
            void Update()
            {
                if (on == null || on.IsDead() || Time.time > until) { Destroy(this); return; }
                var body = RavenGems.Head(on);
                float t = Time.time - born;
                for (int i = 0; i < birds.Count; i++)
                {
                    var go = birds[i];
                    if (go == null) continue;
                    // The ring angle turns at 40° per second, with the birds spread evenly around
                    // it.
                    float a = t * 40f + 360f * i / birds.Count;
                    var dir = Quaternion.AngleAxis(a, Vector3.up) * Vector3.forward;
                    // an eight about the body: over the head, down the right,
                    // under, up the left
                    var over = body + Vector3.up * 4f + dir * 2.5f;
                    var under = body - Vector3.up * 0.6f - dir * 2.2f;
                    // Each loop takes 0.9 s, staggered by index. The first 40% runs down from over
                    // to under; the other 60% climbs back with a 2 m lift and a 1.5 m outward bow
                    // that peak midway.
                    float phase = Mathf.Repeat(t / 0.9f + (float)i / birds.Count, 1f);
                    var pos = phase < 0.4f ? Vector3.Lerp(over, under, phase / 0.4f)
                                           : Vector3.Lerp(under, over, (phase - 0.4f) / 0.6f) + Vector3.up * (2f * Mathf.Sin(Mathf.PI * (phase - 0.4f) / 0.6f)) - dir * 1.5f * Mathf.Sin(Mathf.PI * (phase - 0.4f) / 0.6f);
                    // For the first 0.6 s each bird is drawn in from 10 m above; after that the
                    // pattern position is used unchanged.
                    float inT = Mathf.Clamp01(t / 0.6f);
                    var from = inT < 1f ? (body + Vector3.up * 10f + dir * 2f) : pos;
                    pos = inT < 1f ? Vector3.Lerp(from, pos, inT) : pos;
                    var run = pos - go.transform.position;
                    go.transform.position = pos;
                    if (run.sqrMagnitude > 1e-5f) go.transform.rotation = Quaternion.LookRotation(run.normalized);
                }
            }
            /// <summary>
            /// Releases the flock count and hands each bird to Rise on the Runner, since coroutines
            /// started on this component would stop when it is destroyed.
            /// </summary>
            void OnDestroy()
            {
                Flocks--;
                foreach (var go in birds)
                    if (go != null) RavenLooks.Runner.Go(Rise(go));
            }

            /// <summary>
            /// Flies a bird off upward at 9 m/s for 0.6 s, about 5.4 m, then destroys it.
            /// </summary>
            static System.Collections.IEnumerator Rise(GameObject go)
            {
                float t0 = Time.time;
                var dir = (Vector3.up * 2f + Random.insideUnitSphere).normalized;
                while (go != null && Time.time - t0 < 0.6f)
                {
                    go.transform.position += dir * 9f * Time.deltaTime;
                    go.transform.rotation = Quaternion.LookRotation(dir);
                    yield return null;
                }
                if (go != null) Object.Destroy(go);
            }
        }

        /// <summary>
        /// Reports the scene-wide live bird count when the body carries a cloud, and 0 otherwise.
        /// </summary>
        public static int CloudBirds(Character c) => (c != null ? c.GetComponent<Cloud>() : null) != null ? Birds : 0;

        // The cloak: a ring of crows circling the body at a tuned radius and
        // speed, shedding feathers; each evade spends one bird.
        internal class CloakBirds : MonoBehaviour
        {
            private Character c;
            private float until;
            private float turn;
            private float nextFeather;
            /// <summary>
            /// The size the ring should have. On and LateUpdate top the ring up to it, and Spend
            /// lowers it.
            /// </summary>
            private int wanted;
            private readonly List<GameObject> birds = new();

            // A repeat tops an open cloak up to its new count.
            public static void On(Character who, float secs, int count)
            {
                if (who == null) return;
                // One cloak per body. A repeat reuses the component, resets its end (0.3–60 s) and
                // its ring turn, and sets the new count, clamped from 1 to ravens.cloak.birds. A
                // smaller count does not remove birds already flying.
                var dripping = who.GetComponent<CloakBirds>() ?? who.gameObject.AddComponent<CloakBirds>();
                dripping.c = who;
                dripping.until = Time.time + Mathf.Clamp(secs, 0.3f, 60f);
                dripping.turn = Random.Range(0f, 360f);
                dripping.wanted = Mathf.Clamp(count, 1, Mathf.RoundToInt(Tunables.Of("ravens.cloak.birds")));
                // Tops up at once, so the birds appear in the same frame as the look.
                dripping.TopUp();
            }

            /// <summary>
            /// Adds crows at the body's centre until the ring is full. It stops quietly at the bird
            /// cap, and LateUpdate tries again every frame.
            /// </summary>
            private void TopUp()
            {
                while (birds.Count < wanted)
                {
                    var go = Crow(c.GetCenterPoint(), Quaternion.identity, Tunables.Of("ravens.cloak.scale"));
                    if (go == null) break;
                    birds.Add(go);
                }
            }

            internal static float Size(Character who) // the live cloak's crow scale, 0 without one
            {
                var d = who != null ? who.GetComponent<CloakBirds>() : null;
                return d != null && d.birds.Count > 0 && d.birds[0] != null ? d.birds[0].transform.localScale.x : 0f;
            }

            // An evade spends the last bird in a puff of feathers; the cloak
            // ends with its last bird.
            public static void Spend(Character who)
            {
                var d = who != null ? who.GetComponent<CloakBirds>() : null;
                if (d == null) return;
                // wanted drops even when no bird is left to spend. For example, wanted 3 with 3
                // birds becomes 2 with 2; with no birds and wanted 1, it becomes 0 and the cloak
                // ends.
                d.wanted = Mathf.Max(0, d.wanted - 1);
                if (d.birds.Count == 0)
                {
                    if (d.wanted == 0) Destroy(d);
                    return;
                }
                // The last bird is spent, so the remaining birds keep their ring indices.
                var go = d.birds[d.birds.Count - 1];
                d.birds.RemoveAt(d.birds.Count - 1);
                if (go != null) { Feathers(go.transform.position, 0.6f); Object.Destroy(go); }
                // The cloak ends with its last bird, even when wanted is still above zero.
                if (d.birds.Count == 0) Destroy(d);
            }

            /// <summary>
            /// LateUpdate runs after every Update of the frame, so the ring is placed around the
            /// body's position for this frame.
            /// </summary>
            private void LateUpdate()
            {
                if (c == null || c.IsDead() || Time.time > until) { Destroy(this); return; }
                if (birds.Count < wanted) TopUp();
                // A hidden body hides its birds too; the ring keeps turning.
                bool off = RavenLooks.BodyHide.Hidden(c);
                float radius = Tunables.Of("ravens.cloak.radius");
                float t = Time.time;
                turn += Time.deltaTime * Tunables.Of("ravens.cloak.turn");
                // The ring sits at 60% of the body's height, clamped to 0.8–2 m; a 1.8 m body
                // gives 1.08 m.
                var body = c.transform.position + Vector3.up * Mathf.Clamp(c.GetHeight() * 0.6f, 0.8f, 2f);
                for (int i = 0; i < birds.Count; i++)
                {
                    var go = birds[i];
                    if (go == null) continue;
                    // Only switches a bird when its state differs from the body's visibility.
                    if (go.activeSelf == off) go.SetActive(!off);
                    float angle = turn + 360f * i / birds.Count;
                    float tilt = 25f * Mathf.Sin(i * 2.1f + 0.7f); // each bird its own fixed small lean
                    // Yaw around the body, then a fixed per-bird tilt of up to 25° about the right
                    // axis, out to the tuned radius.
                    var offset = Quaternion.AngleAxis(angle, Vector3.up) * Quaternion.AngleAxis(tilt, Vector3.right) * Vector3.forward * radius;
                    var pos = body + offset
                                   + Vector3.up * Mathf.Sin(t * 3f + i * 1.7f) * 0.15f;
                    // The cross product with up gives the horizontal tangent of the offset, so the
                    // tilt does not change a bird's heading.
                    var run = Vector3.Cross(Vector3.up, offset).normalized;
                    go.transform.position = pos;
                    if (run.sqrMagnitude > 1e-4f) go.transform.rotation = Quaternion.LookRotation(run * Mathf.Sign(Tunables.Of("ravens.cloak.turn")), Vector3.up); // fore along the tangent, the way the ring turns
                }
                // A feather falls every 0.35 s, but only while the body is visible.
                if (!off && t >= nextFeather && birds.Count > 0)
                {
                    nextFeather = t + 0.35f;
                    var dropped = birds[Random.Range(0, birds.Count)];
                    if (dropped != null) Feathers(dropped.transform.position, 0.45f);
                }
            }

            /// <summary>
            /// Every remaining bird leaves in a feather puff, whatever ended the cloak.
            /// </summary>
            private void OnDestroy()
            {
                foreach (var go in birds)
                    if (go != null) { Feathers(go.transform.position, 0.5f); Object.Destroy(go); }
                birds.Clear();
            }
        }

        // The rush: flares at the torch hand (or the right hand, or the body)
        // for the rush's seconds.
        private class RushFire : MonoBehaviour
        {
            private Character c;
            private float until;
            private float nextFlare;
            /// <summary>
            /// Starts or re-dates the flares on a body for at most 60 s; a zero or negative time
            /// does nothing.
            /// </summary>
            public static void On(Character who, float secs)
            {
                if (who == null || secs <= 0f) return;
                var have = who.GetComponent<RushFire>() ?? who.gameObject.AddComponent<RushFire>();
                have.c = who;
                have.until = Time.time + Mathf.Min(secs, 60f);
            }
            void Update()
            {
                if (c == null || c.IsDead() || Time.time > until) { Destroy(this); return; }
                // One flare every ravens.rush.flare seconds.
                if (Time.time < nextFlare) return;
                nextFlare = Time.time + Tunables.Of("ravens.rush.flare");
                var vis = c.GetComponent<VisEquipment>();
                var lefty = c as Humanoid;
                // The left hand only when it holds a torch, otherwise the right hand; without
                // VisEquipment the flare sits at the body's centre.
                var hand = vis != null ? (lefty != null && lefty.m_leftItem != null && WeaponAffixes.IsTorch(lefty.m_leftItem) ? vis.m_leftHand : vis.m_rightHand) : null;
                var at = hand != null ? hand.position : c.GetCenterPoint();
                var puff = RavenLooks.Puff(new[] { "fx_Cinder_hit", "vfx_FireAddFuel" }, at, 0.5f, 0.2f);
                if (puff != null)
                {
                    VanillaLook.Thin(puff, 0.6f, 0.8f);
                    VanillaLook.Drop(puff, RavenLooks.FireHaze); // fire without fog, smoke or glow
                }
            }
        }

        // The parts a flame drops.
        private static readonly string[] FireHaze = { "fog", "block_wave", "light_glow", "smoke" };

        // Flames left along the rush's path for its seconds (at most 10).
        private static System.Collections.IEnumerator Embers(Vector3 at, float secs)
        {
            // Flames stop after at most 10 s and come every ravens.rush.ember seconds, but no more
            // often than every 0.15 s. For example, 3 s at 0.5 s gives five or six flames.
            float end = Time.time + Mathf.Min(secs, 10f);
            float every = Mathf.Max(0.15f, Tunables.Of("ravens.rush.ember"));
            // A random first delay, so several flame spots sent together do not flare in unison.
            yield return new WaitForSeconds(Random.Range(0.1f, every));
            while (Time.time < end)
            {
                // Each flame lands within 0.25 m of the spot on both ground axes.
                var puff = Puff(new[] { "fx_Cinder_hit" }, at + new Vector3(Random.Range(-0.25f, 0.25f), 0f, Random.Range(-0.25f, 0.25f)), 0.55f, 0.2f);
                if (puff != null) VanillaLook.Drop(puff, FireHaze);
                yield return new WaitForSeconds(every);
            }
        }

        // A healing mote arcing from the corpse to the feeder.
        private static System.Collections.IEnumerator Mote(Vector3 from, Vector3 to)
        {
            // Green-tinted, with the health upgrade prop as a fallback.
            var go = Puff(new[] { "vfx_Potion_health_medium", "vfx_HealthUpgrade" }, from, 0.25f, 0f, HealGreen);
            if (go == null) yield break;
            VanillaLook.Thin(go, 0.4f, 0.6f);
            // A 0.7 s flight along a straight line lifted by a sine arc, 0.6 m at its highest at
            // the midpoint.
            float t0 = Time.time, T = 0.7f;
            while (go != null && Time.time - t0 < T)
            {
                float f = (Time.time - t0) / T;
                go.transform.position = Vector3.Lerp(from, to, f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * 0.6f;
                yield return null;
            }
            // A cut at 0 with a 0.3 s tail lets the mote fade where it landed.
            if (go != null) VanillaLook.Cut(go, 0f, 0.3f);
        }

        // Map pins that follow revealed bodies for the reveal's seconds. One
        // pin per body at a time: a repeat re-dates it. The follower runs
        // while any pin is open.
        private static class Pins
        {
            public static int Count => on.Count;
            /// <summary>
            /// One entry per body: its pin and the time the pin ends.
            /// </summary>
            private static readonly Dictionary<Character, (Minimap.PinData pin, float until)> on = new();
            private static Sprite icon;
            /// <summary>
            /// Pins a revealed body on the map, or re-dates its pin. With no minimap or no body,
            /// nothing is pinned.
            /// </summary>
            public static void On(Character c, float secs)
            {
                var map = Minimap.instance;
                if (map == null || c == null) return;
                // A repeat keeps the same pin and only moves its end.
                if (on.TryGetValue(c, out var have)) { on[c] = (have.pin, Time.time + secs); return; }
                // The icon is looked up once; without one, the pin keeps the default Icon3 look.
                if (icon == null) icon = UiKit.IconByKey("v2:stealth");
                var data = map.AddPin(c.transform.position, Minimap.PinType.Icon3, "", false, false, 0L, default);
                if (data != null && icon != null) data.m_icon = icon;
                on[c] = (data, Time.time + secs);
                // The follower starts when the count goes from none to one, and ends once the
                // dictionary is empty.
                if (on.Count == 1) RavenLooks.Runner.Go(Follow());
            }
            static System.Collections.IEnumerator Follow()
            {
                var gone = new List<Character>();
                while (on.Count > 0)
                {
                    gone.Clear();
                    // Expired, dead or destroyed bodies are collected first and removed after the
                    // loop, because changing a Dictionary while enumerating it throws.
                    foreach (var kv in on)
                    {
                        if (kv.Key == null || kv.Key.IsDead() || Time.time > kv.Value.until) { gone.Add(kv.Key); continue; }
                        if (kv.Value.pin != null) kv.Value.pin.m_pos = kv.Key.transform.position;
                    }
                    foreach (var c in gone)
                    {
                        var pin = on[c].pin;
                        if (pin != null && Minimap.instance != null) Minimap.instance.RemovePin(pin);
                        on.Remove(c);
                    }
                    // Pins follow their bodies four times a second.
                    yield return new WaitForSeconds(0.25f);
                }
            }
        }

        public static int MapPins => Pins.Count;

        // The reveal's outline: emission and rim in Spirit on every skinned
        // renderer of the body for the reveal's seconds.
        internal class Outline : MonoBehaviour
        {
            private readonly List<(Renderer r, MaterialPropertyBlock mpb)> parts = new(); // each part's own block, as it stood before the marking
            /// <summary>
            /// When the outline lapses; Update removes the component after that, and OnDestroy
            /// restores the blocks.
            /// </summary>
            private float until;
            // One outline held at a time: a repeat re-dates it rather than
            // painting twice.
            public static void On(Character c, float secs)
            {
                if (c == null) return;
                var have = c.GetComponent<Outline>() ?? c.gameObject.AddComponent<Outline>();
                have.until = Time.time + Mathf.Max(0.3f, secs);
                // Paints only while nothing is recorded, so a repeat never saves an already marked
                // block as the one to restore.
                if (have.parts.Count == 0) have.Paint();
            }
            void Paint()
            {
                // Includes inactive skinned renderers; renderers of any other type keep their
                // look.
                foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    var mpb = new MaterialPropertyBlock();
                    r.GetPropertyBlock(mpb);
                    // The marking goes on a copy of the current block; the
                    // original is kept to restore.
                    var over = new MaterialPropertyBlock();
                    r.GetPropertyBlock(over);
                    // Spirit at 22% for emission and 40% for the rim. A shader without these
                    // properties ignores them.
                    over.SetColor("_EmissionColor", RavenLooks.Spirit * 0.22f);
                    over.SetColor("_RimColor", RavenLooks.Spirit * 0.4f);
                    r.SetPropertyBlock(over);
                    parts.Add((r, mpb));
                }
            }
            void Update()
            {
                if (Time.time > until) Destroy(this);
            }
            void OnDestroy()
            {
                // Puts each renderer's original block back; renderers destroyed in the meantime
                // are skipped.
                foreach (var (r, mpb) in parts)
                    if (r != null) r.SetPropertyBlock(mpb);
                parts.Clear();
            }
        }

        public static bool Outlined(Character c) => c != null && c.GetComponent<Outline>() != null;

        // A hidden body: its enabled renderers (particles aside) switched off
        // for the seconds and kept off, all back on at the end.
        internal class BodyHide : MonoBehaviour
        {
            /// <summary>
            /// Only the renderers this hide switched off, so the end turns those back on and leaves
            /// alone any that were already off.
            /// </summary>
            private readonly List<Renderer> off = new();
            private float until;
            /// <summary>
            /// Hides a body for secs, or ends its hide when secs is zero or less. A repeat while
            /// hiding only moves the end time.
            /// </summary>
            public static void On(Character c, float secs)
            {
                if (c == null) return;
                var have = c.GetComponent<BodyHide>() ?? c.gameObject.AddComponent<BodyHide>();
                // A hide of zero or less ends at once below.
                have.until = secs <= 0f ? 0f : Time.time + secs;
                if (secs > 0f && have.off.Count == 0) // hidden again while hiding: only re-dated
                    foreach (var r in c.GetComponentsInChildren<Renderer>())
                        if (r.enabled && !(r is ParticleSystemRenderer)) { r.enabled = false; have.off.Add(r); }
                if (secs <= 0f) Destroy(have); // zero seconds ends a hide
            }
            // Read by the cloak, whose birds hide with the body.
            public static bool Hidden(Character c) => c != null && c.GetComponent<BodyHide>() != null;
            void LateUpdate()
            {
                if (Time.time > until) { Destroy(this); return; }
                foreach (var r in off) if (r != null && r.enabled) r.enabled = false; // anything that turns them back on is undone
            }
            /// <summary>
            /// Every recorded renderer comes back on, whether the hide expired, was ended with zero
            /// seconds or its body was removed.
            /// </summary>
            void OnDestroy()
            {
                foreach (var r in off) if (r != null) r.enabled = true;
                off.Clear();
            }
        }

        // One hidden, lasting host for the looks' routines.
        internal class Runner : MonoBehaviour
        {
            /// <summary>
            /// The single host; a destroyed one reads as null and is recreated on the next Go.
            /// </summary>
            private static Runner one;
            public static void Go(System.Collections.IEnumerator job)
            {
                if (one == null)
                {
                    var go = new GameObject("PT_RavenRunner");
                    // Survives scene loads, so routines outlive the scene that started them.
                    Object.DontDestroyOnLoad(go);
                    one = go.AddComponent<Runner>();
                }
                one.StartCoroutine(Safe(job));
            }

            // A routine that throws is reported and stops; the others run on.
            private static System.Collections.IEnumerator Safe(System.Collections.IEnumerator job)
            {
                // The job is stepped by hand because C# forbids yield return inside a try that has
                // a catch. Only MoveNext and Current are guarded, and the value is yielded outside
                // the try.
                while (true)
                {
                    object next;
                    // Whatever the job yields, such as null or WaitForSeconds, is passed on, so
                    // Unity still waits as the job asked.
                    try { if (!job.MoveNext()) break; next = job.Current; }
                    catch (System.Exception e) { Guard.Report("ravens", e); break; }
                    yield return next;
                }
            }
        }

        // The grapple: the hook flies to the target on a rope, then the rope
        // holds until the shooter arrives.
        private static class Rope
        {
            /// <summary>
            /// The wire material, once found, is reused for every rope.
            /// </summary>
            static Material wire;

            // The grappling hook's own wire material, found once.
            static Material Wire()
            {
                if (wire != null) return wire;
                // Without a hook prop or a matching material this returns null, and the search
                // runs again on the next call.
                var hook = WaveFx.Resolve("Projectile_GrapplingHook");
                if (hook != null)
                    foreach (var r in hook.GetComponentsInChildren<Renderer>(true))
                        foreach (var m in r.sharedMaterials)
                            if (m != null && m.name.IndexOf("Wire", System.StringComparison.OrdinalIgnoreCase) >= 0) { wire = m; break; }
                return wire;
            }
            public static System.Collections.IEnumerator Fly(Vector3 from, Vector3 to, float secs, Character shooter)
            {
                // Falls back to the harpoon projectile; if neither prop exists, only the rope is
                // drawn.
                var hook = VanillaLook.Play(new[] { "Projectile_GrapplingHook", "projectile_chitinharpoon" }, from, Quaternion.LookRotation((to - from).normalized), true);
                var rope = new GameObject("PT_GrappleRope").AddComponent<LineRenderer>();
                rope.positionCount = 2;
                rope.startWidth = rope.endWidth = 0.035f;
                rope.numCapVertices = 2;
                rope.shadowCastingMode = ShadowCastingMode.Off;
                var wireMat = Wire();
                // Tile repeats the wire texture along the rope instead of stretching it.
                if (wireMat != null) { rope.material = wireMat; rope.textureMode = LineTextureMode.Tile; }
                else
                {
                    // Without the wire material, the rope is a plain brown line.
                    rope.material = new Material(Shader.Find("Sprites/Default"));
                    rope.startColor = rope.endColor = new Color(0.35f, 0.27f, 0.2f);
                }
                float t0 = Time.time;
                try
                {
                    while (Time.time - t0 < secs)
                    {
                        // The hook moves in a straight line from the start to the target over
                        // secs, while the rope's near end rides 0.3 m above the shooter's centre.
                        float f = (Time.time - t0) / secs;
                        var head = Vector3.Lerp(from, to, f);
                        if (hook != null) hook.transform.position = head;
                        rope.SetPosition(0, shooter != null ? shooter.GetCenterPoint() + Vector3.up * 0.3f : from);
                        rope.SetPosition(1, head);
                        yield return null;
                    }
                    // the hook holds; the rope follows the shooter until it
                    // arrives or 1.1 s pass
                    float t1 = Time.time;
                    // The rope holds until the shooter is within about 1.58 m of the hook (squared
                    // 2.5), 1.1 s pass or the shooter is gone.
                    while (Time.time - t1 < 1.1f && shooter != null && (shooter.transform.position - to).sqrMagnitude > 2.5f)
                    {
                        rope.SetPosition(0, shooter.GetCenterPoint() + Vector3.up * 0.3f);
                        rope.SetPosition(1, to);
                        yield return null;
                    }
                }
                finally
                {
                    // Hook and rope are removed however the routine ends.
                    if (hook != null) Object.Destroy(hook);
                    if (rope != null && wireMat == null && rope.sharedMaterial != null) Object.Destroy(rope.sharedMaterial);
                    if (rope != null) Object.Destroy(rope.gameObject);
                }
            }
        }

        /// <summary>
        /// Runs after every player's OnSpawned. Any spawn registers the handler, but only the local
        /// player on a client with graphics warms the props.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Prewarm
        {
            // Register at spawn, and warm the looks' props for the local player.
            static void Postfix(Player __instance)
            {
                RavenLooks.Register();
                if (__instance != Player.m_localPlayer || Env.Headless) return;
                try
                {
                    // Holds prefabs, not names.
                    var names = new List<GameObject>();
                    var net = ZNetScene.instance;
                    foreach (var recipe in recipes.Values)
                        foreach (var st in recipe)
                            foreach (var n in st.Names)
                            {
                                // Per step, only the first name the scene knows is collected,
                                // matching that only the first name found plays.
                                var p = net != null ? net.GetPrefab(n) : null;
                                if (p != null) { names.Add(p); break; }
                            }
                    Fx.Prewarm(names);
                    VanillaLook.Picture("Crow"); // built now, not at the first bird
                    VanillaLook.Picture("Projectile_GrapplingHook");
                    // Picture steps get every visual name built, not only the first.
                    foreach (var recipe in recipes.Values)
                        foreach (var st in recipe)
                            if (st.Picture)
                                foreach (var n in st.Names) if (!n.StartsWith("sfx_", System.StringComparison.Ordinal)) VanillaLook.Picture(n);
                }
                catch (System.Exception e) { Plugin.Log?.LogWarning("[RavenLooks] prewarm: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class Hook
        {
            static void Postfix()
            {
                // A new game drops the registration and the copied raven
                // bodies of the last world.
                registered = null;
                models.Clear();
            }
        }

        // A new connection needs the signal registered again.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        static class HookNet { static void Postfix() => registered = null; }

        /// <summary>
        /// Sent as an int, so both ends need the same order. New looks belong before Count, which
        /// sizes Shown and lastAt and bounds the check in Show. Recipes, dispatch cases and Lasting
        /// are all keyed by these names.
        /// </summary>
        public enum Look
        {
            FlightStart,
            FlightEnd,
            Peck,
            HuginnSend,
            Reveal,
            MarkLand,
            MarkTick,
            MarkReturn,
            CloudOn,
            CloudPeck,
            StormOn,
            StormDive,
            CloakOn,
            CloakEvade,
            FeastCorpse,
            FeastMote,
            ThoughtStrike,
            ThoughtCatch,
            StepStart,
            StepEnd,
            GlideStart,
            GlideStrip,
            GlideChill,
            UpdraftLaunch,
            UpdraftLand,
            DiveDown,
            DiveRipple,
            DiveUp,
            RushStart,
            RushFlame,
            SwapFlash,
            GrappleFire,
            GrapplePull,
            GrappleHarpoon,
            Hide,
            Sortie,
            Home,
            Voice,
            FlockTear,
            /// <summary>
            /// Not a look; kept last as the number of real looks.
            /// </summary>
            Count
        }

        /// <summary>
        /// Sent in Play's extra float and rounded back in Show, so the order must match on every
        /// client. Each value needs an entry in voices, or Sound plays nothing.
        /// </summary>
        public enum Voices
        {
            IdleKaw,
            Rustle,
            Sortie,
            Peck,
            Home,
            PoolFull,
            PoolEmpty,
            PeckWarn,
            PeckBurst,
            FormBeat
        }
    }
}
