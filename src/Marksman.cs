/*
 * Adds bow keystones for the local player by hooking the game with Harmony. Each hook checks the
 * current StatSet for its flag, so none has any effect without progress. Shot state is kept in
 * static fields: the draw time, the last release's owed increase, the stride window, and a
 * per-attack Box in a weak table. The Release, Setup and ContextOutgoingMult hooks pass that state
 * along in that order. Spectre, Descend and Rain each run their own state machine from the local
 * Player FixedUpdate postfix. Every visible confirmation goes through Fx, which packs a Cue into a
 * routed RPC so each peer's Show plays recipe effects and drives GhostBow, FeetGlow and the rain
 * circle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    /// <summary>
    /// The Marksman keystone family: bow recipes built from the library's ordinary parts.
    ///
    /// OVERDRAW. Holding a fully drawn bow builds a bonus over OverdrawSeconds; the released
    /// arrow adds it as a flat fraction to the outgoing multiplier, and while fully drawn the
    /// draw costs more stamina.
    ///
    /// ONE ARROW. A multi-arrow attack is cut to one arrow whose damage grows for every arrow
    /// cancelled.
    ///
    /// SHOT STRIDE. Drawing is faster on foot, a release slows movement less, and for a short
    /// window after a shot the archer may sprint while drawing.
    ///
    /// FAR SHOT. Damage grows linearly from a fraction of the falloff edge to the edge itself.
    ///
    /// AIR. Drawing a bow in the air spends a per-grounding budget, shown as a glow at the feet.
    ///
    /// SPECTRAL ARCHER / DESCEND. A bow shot renews a spectral archer above the player that
    /// shoots nearby enemies with the last shot's bow and arrows; with Descend a single
    /// skeleton spectre is summoned instead, wearing the caster's kit.
    ///
    /// RETURN VOLLEY. A landed or expired arrow flies back to the archer, piercing enemies on
    /// the way.
    ///
    /// ARROW RAIN. The secondary button charges a shot aimed at a marked circle; after a delay
    /// the shot's damage falls there as a spread of arrows.
    ///
    /// PRESENTATION. Every confirmation is a routed cue, played from standard game effects.
    /// </summary>
    public static class Marksman
    {
        // ------------------------------------------------------------ test readouts

        public static float LastOverdrawInc;
        /// <summary>
        /// Counters and last values for test readouts, written by the hooks below. LastOverdrawInc,
        /// declared above, is also read back by the Setup postfix when it picks the overdraw trail.
        /// LastContextMult is folded into LastSourceNote.
        /// </summary>
        public static float LastSpectralDamage;
        public static float LastReturnSpeed;
        public static float LastSourceDamage;
        public static int HitsByMe;
        public static Character LastHitOn;
        public static float LastHitDamage;
        public static int LastCancelled;
        public static int AutoReleases;
        public static int BowShots;
        public static int SpectralShots;
        public static int Descended;
        public static int Returned;
        public static int Arrived;
        public static int Pierced;
        /// <summary>
        /// LastFar and LastSingleMore start at 1, the neutral factor, so a readout taken before any
        /// shot shows no bonus rather than zero damage.
        /// </summary>
        public static float LastFar = 1f;
        public static float LastSingleMore = 1f;
        /// <summary>
        /// Rebuilt once per bow-shot frame by the Setup postfix. It lists the source damage, draw,
        /// skill factor and multipliers of the latest shot.
        /// </summary>
        public static string LastSourceNote = "";
        public static float LastContextMult = 1f;

        /// <summary>
        /// Null while no progress is loaded. Flag then returns false, and every hook that checks a
        /// stat does nothing.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;
        private static bool Flag(Stat st) => S?.Has(st) ?? false;

        /// <summary>
        /// Keeps the hooks to the local player's own character, so attacks by other players and by
        /// creatures pass through untouched on this peer.
        /// </summary>
        static bool Local(Character c) =>
            c != null && c == Player.m_localPlayer;

        /// <summary>
        /// A weapon counts as a bow only when its shared data has an attack, its skill is Bows and
        /// that attack uses a bow draw. A null item or null shared data gives false.
        /// </summary>
        static bool IsBow(ItemDrop.ItemData w) =>
            w?.m_shared?.m_attack != null && w.m_shared.m_skillType == Skills.SkillType.Bows
            && w.m_shared.m_attack.m_bowDraw;

        /// <summary>
        /// The common multiplier that StrideSeconds, AloftBudget and SpectreSeconds apply to their
        /// tunables.
        /// </summary>
        static float Duration() => EffectDuration.Local(0f);

        /// <summary>
        /// A point 0.35 m above the character's centre and 0.8 m along the look direction. It is
        /// the origin for draw, release and one-arrow cues.
        /// </summary>
        static Vector3 Muzzle(Character c) =>
            c.GetCenterPoint() + Vector3.up * 0.35f + c.GetLookDir() * 0.8f;

        // ------------------------------------------------------------------ presentation

        const string FxRpc = "PT_MarksmanFx";

        /// <summary>Every presentation moment.</summary>
        public enum Cue
        {
            /// <summary>
            /// Each cue's integer value is what travels in the routed package, so every peer needs
            /// the same order. Count must stay last: it sizes Sent, Got and cueAt and bounds the
            /// check on receipt.
            /// </summary>
            FarHit, OneArrow, OverdrawFull, OverdrawShot, AutoRelease, Stride, Aloft,
            SpectreOn, SpectreShot, SpectreOff, Descend,
            ReturnLaunch, ReturnPierce, ReturnArrive,
            RainZone, RainAim, RainCancel, RainUp, RainLand, RainImpact,
            /// <summary>
            /// SpectreAim has no recipe. Show only turns the ghost bow for it and then finds
            /// nothing to play.
            /// </summary>
            SpectreAim,
            Count
        }

        /// <summary>
        /// The routed-rpc instance the handler was registered on. When a new instance appears, for
        /// example after rejoining a world, the comparison fails and the handler is registered on
        /// it again.
        /// </summary>
        static ZRoutedRpc registered;

        /// <summary>
        /// Safe to call repeatedly. It is called from Fx before every send and from the
        /// Player.OnSpawned postfix, and it registers at most once per ZRoutedRpc instance.
        /// </summary>
        static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            // The handler decodes a cue and hands it to Show. Fx does not call Show itself while a
            // routed rpc exists, so the sending peer sees its own cue only when the routed call
            // reaches this handler.
            ZRoutedRpc.instance.Register<ZPackage>(FxRpc, (long sender, ZPackage pkg) =>
            {
                try
                {
                    // Read in write order.
                    Cue cue = (Cue)pkg.ReadInt();
                    // Position, direction, size, player id, item string and value follow the cue,
                    // in the order Fx writes them. Reading one field out of order would shift
                    // every field after it.
                    Vector3 at = pkg.ReadVector3();
                    Vector3 dir = pkg.ReadVector3();
                    float size = pkg.ReadSingle();
                    long player = pkg.ReadLong();
                    string item = pkg.ReadString();
                    float value = pkg.ReadSingle();
                    // A cue number outside the enum, for example from a peer whose Cue list
                    // differs, is dropped before it can index Got or the cue arrays.
                    if ((int)cue < 0 || (int)cue >= (int)Cue.Count) return;
                    // Got counts only cues that passed the range check, so comparing Sent on one
                    // peer with Got on another shows lost or rejected packages.
                    Got[(int)cue]++;
                    Show(cue, at, dir, size, player, item, value);
                }
                catch (Exception e) { LogOnce.Say("[Marksman]", "fx message: " + e.Message, true); }
            });
            // Stored only after Register succeeded, so a failed registration is retried on the
            // next call.
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// A visible confirmation, routed to everyone; without a routed rpc it is shown directly.
        /// </summary>
        public static void Fx(Cue cue, Vector3 at, Vector3 dir = default, float size = 1f,
                              long player = 0L, string item = "", float value = 0f)
        {
            // Registers lazily, so a cue sent before the player spawned still has its handler in
            // place.
            Register();
            // Counted on the sending peer whether the cue goes out over the network or is shown
            // directly.
            Sent[(int)cue]++;
            // Without a routed rpc there is no one to route to, so the cue is played immediately
            // on this machine only.
            if (ZRoutedRpc.instance == null) { Show(cue, at, dir, size, player, item, value); return; }
            // A fresh package per cue. Seven fields are written: cue, position, direction, size,
            // player, item and value.
            ZPackage pkg = new ZPackage();
            // The write order must match the read order in the Register handler. A null item is
            // written as an empty string, so the reader always gets a string.
            pkg.Write((int)cue); pkg.Write(at); pkg.Write(dir); pkg.Write(size);
            pkg.Write(player); pkg.Write(item ?? ""); pkg.Write(value);
            // Target 0 addresses the routed call to every peer rather than one.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, FxRpc, pkg);
        }

        // Every recipe is tried in order and the first asset the game has is played.
        static readonly Dictionary<Cue, string[][]> recipes = new Dictionary<Cue, string[][]>
        {
            { Cue.FarHit,        new[] { new[] { "fx_crit", "vfx_arrowhit" },
                                         new[] { "sfx_arrow_hit" } } },
            { Cue.OneArrow,      new[] { new[] { "fx_crit", "vfx_HitSparks" },
                                         new[] { "sfx_charred_archer_bow_release", "sfx_bow_fire" } } },
            { Cue.OverdrawFull,  new[] { new[] { "fx_JotunWitch_MagicBlast_Charge", "fx_lightningstaff_charge" },
                                         new[] { "sfx_charred_archer_volley_draw", "sfx_bow_draw" } } },
            { Cue.OverdrawShot,  new[] { new[] { "fx_crit", "vfx_HitSparks" },
                                         new[] { "sfx_charred_archer_bow_release", "sfx_bow_fire" } } },
            { Cue.AutoRelease,   new[] { new[] { "sfx_bow_draw" } } },
            { Cue.Stride,        new[] { new[] { "fx_perfectdodge" },
                                         new[] { "vfx_raven_feathers" },
                                         new[] { "sfx_dodge" } } },
            { Cue.Aloft,         new[] { new[] { "vfx_raven_feathers", "vfx_FernAshlands_puff" },
                                         new[] { "sfx_dodge" } } },
            { Cue.SpectreOn,     new[] { new[] { "fx_summon_spirit_spawn", "vfx_ghost_spawn" },
                                         new[] { "sfx_staffspiritcaller_summon", "sfx_ghost_alert" } } },
            { Cue.SpectreShot,   new[] { new[] { "sfx_charred_archer_bow_release", "sfx_bow_fire" } } },
            { Cue.SpectreOff,    new[] { new[] { "vfx_ghost_death" },
                                         new[] { "sfx_ghost_death" } } },
            { Cue.Descend,       new[] { new[] { "fx_summon_spirit_spawn", "vfx_ghost_spawn" },
                                         new[] { "sfx_moose_attack_melee_whoosh", "sfx_dodge" },
                                         new[] { "sfx_ghost_alert", "sfx_wraith_alerted" } } },
            { Cue.ReturnLaunch,  new[] { new[] { "vfx_arrowhit", "vfx_HitSparks" },
                                         new[] { "sfx_moose_attack_melee_whoosh" } } },
            { Cue.ReturnPierce,  new[] { new[] { "vfx_HitSparks" },
                                         new[] { "sfx_ghost_attack_hit", "sfx_arrow_hit" } } },
            { Cue.ReturnArrive,  new[] { new[] { "fx_perfectdodge", "vfx_HitSparks" },
                                         new[] { "sfx_arrow_hit" } } },
            { Cue.RainZone,      new[] { new[] { "sfx_bow_draw" } } },
            { Cue.RainUp,        new[] { new[] { "sfx_charred_archer_volley_draw", "sfx_bow_fire" },
                                         new[] { "sfx_bow_fire" } } },
            { Cue.RainImpact,    new[] { new[] { "vfx_arrowhit", "vfx_RockHit" } } },
            { Cue.RainLand,      new[] { new[] { "sfx_arrow_hit" } } }
        };

        // Minimum seconds between two of the same cue: a multi-arrow volley must not stack
        // into one deafening impact.
        static readonly Dictionary<Cue, float> gaps = new Dictionary<Cue, float>
        {
            { Cue.FarHit, 0.25f }, { Cue.AutoRelease, 0.35f }, { Cue.ReturnLaunch, 0.3f },
            { Cue.ReturnPierce, 0.12f }, { Cue.ReturnArrive, 0.2f }, { Cue.SpectreShot, 0.15f },
            { Cue.RainImpact, 0.05f }
        };
        /// <summary>
        /// The last local play time of each cue, indexed by its enum value. Only cues listed in
        /// gaps consult it. It is stamped once a cue passes the distance check, even if none of its
        /// prefabs resolves.
        /// </summary>
        static readonly float[] cueAt = new float[(int)Cue.Count];

        // TEST ACCOUNTING. How many confirmations each peer has sent and received, and which
        // effect the recipes resolved to.
        public static readonly int[] Sent = new int[(int)Cue.Count];
        /// <summary>
        /// Got counts packages received per cue. Played records which prefab names the recipes
        /// resolved to, per cue, for tests to drain with TakePlayed.
        /// </summary>
        public static readonly int[] Got = new int[(int)Cue.Count];
        public static readonly Dictionary<Cue, List<string>> Played = new Dictionary<Cue, List<string>>();

        /// <summary>
        /// The teal shared by the spirit-summon tint in Spectral.
        /// </summary>
        static readonly Color GhostTeal = new Color(0.38f, 0.88f, 0.82f);

        /// <summary>
        /// First dispatches cues that carry state: ghost bow, rain circle, aloft and overdraw
        /// glows. Then it plays the cue's recipe, if any. A cue sent with size 0 therefore updates
        /// state without any sound or particle.
        /// </summary>
        static void Show(Cue cue, Vector3 at, Vector3 dir, float size, long player,
                         string item, float value)
        {
            // The SpectreOn value is the archer's lifetime in seconds, and the item is the bow's
            // prefab name, from which GhostBow builds its model.
            if (cue == Cue.SpectreOn) GhostBow.Show(player, item, value);
            else if (cue == Cue.SpectreShot) GhostBow.Face(player, dir);
            else if (cue == Cue.SpectreAim) GhostBow.AimAt(player, dir, value);
            else if (cue == Cue.SpectreOff) GhostBow.Hide(player);
            else if (cue == Cue.RainZone || cue == Cue.RainAim || cue == Cue.RainCancel)
                Rain.Zone(cue, player, at, size, value);
            else if (cue == Cue.RainUp) Rain.PoseRelease(player);
            else if (cue == Cue.Aloft) { if (value > 0f) FeetGlow.Show(player, value); else FeetGlow.Hide(player); }
            else if (cue == Cue.OverdrawFull)
            {
                // value > 0 shows the glow for that many seconds; item carries the ramp time.
                if (value > 0f) FeetGlow.Show(player, value, FeetGlow.Kind.Overdraw,
                                              float.TryParse(item, NumberStyles.Float,
                                              CultureInfo.InvariantCulture, out float pkHeld)
                                              ? pkHeld : 0f);
                else FeetGlow.Hide(player, FeetGlow.Kind.Overdraw);
            }
            else if (cue == Cue.OverdrawShot) FeetGlow.Hide(player, FeetGlow.Kind.Overdraw);

            // For the circle cues, size carries the radius that Rain.Zone has just used. After
            // that, RainZone's recipe plays at a fixed 0.6 and RainAim, sent every 0.1 s while
            // charging, plays nothing.
            if (cue == Cue.RainZone || cue == Cue.RainAim) size = cue == Cue.RainZone ? 0.6f : 0f;
            // Stops here on a headless server, for state-only cues (size 0 or less), and for cues
            // without a recipe.
            if (Env.Headless || size <= 0f || !recipes.TryGetValue(cue, out string[][] sets)) return;
            // Hearing has range: a confirmation from across the map is not played locally.
            GameCamera cam = GameCamera.instance;
            // Compares squared distances against the square of fx.audible. A cue farther from the
            // camera than that is not played, which avoids a square root per cue.
            if (cam != null && (cam.transform.position - at).sqrMagnitude
                > Tunables.Of("fx.audible") * Tunables.Of("fx.audible"))
                return;
            // Cue values index cueAt directly. The range check on receipt guarantees the slot
            // exists.
            int slot = (int)cue;
            // Throttle. For example, FarHit has a 0.25 s gap, so a three-arrow volley hitting
            // within the same 0.1 s plays one impact, not three.
            if (gaps.TryGetValue(cue, out float gap) && Time.time - cueAt[slot] < gap) return;
            // Stamped only after the throttle and distance checks. A cue that was too far away
            // does not delay the next nearby one.
            cueAt[slot] = Time.time;

            // A zero or near-zero direction cannot feed LookRotation, so such cues play unrotated.
            Quaternion rot = dir.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
            List<string> played;
            // The list is created on the first play of a cue. TakePlayed removes it again.
            if (!Played.TryGetValue(cue, out played)) Played[cue] = played = new List<string>();
            // Each inner array is one alternative chain. The first name in it that resolves to a
            // prefab is played and the rest are skipped, while every chain in the recipe gets its
            // turn. For example, OneArrow plays fx_crit, or vfx_HitSparks if that is missing, and
            // then one of its two sounds.
            foreach (string[] set in sets)
            {
                foreach (string name in set)
                {
                    // An unresolvable name is skipped silently, so a recipe may list prefabs that
                    // do not exist in every game version.
                    GameObject prefab = WaveFx.Resolve(name);
                    if (prefab == null) continue;
                    GameObject made = PassiveTree.Fx.Local(prefab, at, rot, null);
                    // Rescaled only when size differs from 1 by more than 0.01, clamped to 0.3–3.
                    // Size 0.7 scales by 0.7, and size 5 scales by 3.
                    if (made != null && Mathf.Abs(size - 1f) > 0.01f)
                        made.transform.localScale *= (float)Math.Min(3.0, Math.Max(0.3, size));
                    // The summon effect is toned down to read as a ghost.
                    if (made != null && name == "fx_summon_spirit_spawn") Spectral(made);
                    // At most 64 names are kept per cue, so a list nobody drains cannot grow
                    // without bound.
                    if (played.Count < 64) played.Add(name);
                    // One prefab per chain. The loop moves on to the next chain of the recipe.
                    break;
                }
            }
        }

        /// <summary>
        /// Shrinks the spirit summon effect and tints its lights teal.
        /// </summary>
        static void Spectral(GameObject go)
        {
            // Includes inactive children. Each particle system's start size, start speed and
            // emission radius are cut to 40%, so the summon burst reads smaller and softer.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.startSizeMultiplier *= 0.4f;
                main.startSpeedMultiplier *= 0.4f;
                ParticleSystem.ShapeModule shape = ps.shape;
                if (shape.enabled) shape.radius *= 0.4f;
            }
            // Lights are recoloured teal and their range and intensity reduced, then Smite.Tint
            // recolours the rest of the object.
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                l.color = GhostTeal;
                l.range *= 0.4f;
                l.intensity *= 0.6f;
            }
            Smite.Tint(go, GhostTeal);
        }

        /// <summary>the recipe prefabs one cue resolved to</summary>
        public static List<string> TakePlayed(Cue cue)
        {
            // Draining read: the entry is removed so the next call sees only later plays. A cue
            // never played returns a new empty list.
            List<string> list;
            if (!Played.TryGetValue(cue, out list)) return new List<string>();
            Played.Remove(cue);
            return list;
        }

        // ----------------------------------------------------- what flies is visible

        public const int TrailSpectral = 1, TrailReturning = 2, TrailOneArrow = 3,
                         TrailOverdraw = 4, TrailCloseHunt = 5, TrailRain = 6;

        /// <summary>
        /// A projectile's trail kind, stored on its ZDO so other players' copies show it too.
        /// </summary>
        const string GhostKey = "pt_mk_ghost";

        /// <summary>
        /// Marks a projectile with a trail kind and builds the trail locally.
        /// </summary>
        internal static void MarkTrail(Projectile proj, int kind)
        {
            // A ZDO is written only when the projectile has a valid network view. A local-only
            // projectile still gets its trail, but other peers cannot learn the kind.
            ZDO z = proj != null && proj.m_nview != null && proj.m_nview.IsValid()
                ? proj.m_nview.GetZDO() : null;
            // Stored under pt_mk_ghost. The Projectile.Awake postfix on other peers reads it to
            // build the same trail on their copy.
            if (z != null) z.Set(GhostKey, kind);
            // GhostTrail ignores kind 0 and objects that already have a TrailRenderer, so marking
            // twice adds no second trail.
            if (proj != null) GhostTrail(proj.gameObject, kind);
        }

        /// <summary>
        /// One material shared by every marked projectile, created the first time GhostTrail finds
        /// a shader.
        /// </summary>
        static Material trailMat;

        /// <summary>FAR SHOT. The bonus factor for a shot over the given distance.</summary>
        public static float FarFactor(float distance, StatSet s)
        {
            // With no stat set, or without Far Shot, the factor is 1, which callers treat as "no
            // change".
            if (s == null || !s.Has(Stat.FarShot)) return 1f;
            // The peak distance is the bow falloff start, stretched by the player's falloff
            // modifiers, and never less than 0.5 m.
            float edge = FarEdge(s);
            // marksman.far-from is clamped to 0–1, so the ramp always begins at or before the
            // edge.
            float start = edge * Mathf.Clamp01(Tunables.Of("marksman.far-from"));
            // Worked example: edge 40 m, far-from 0.5, so the start is 20 m. A hit at 30 m gives t
            // = 0.5; a hit at 50 m is clamped to t = 1. The 0.01 floor keeps the division finite
            // when far-from is 1 and start equals edge.
            float t = distance <= start ? 0f
                : Mathf.Clamp01((distance - start) / Mathf.Max(0.01f, edge - start));
            // A negative far-more counts as 0. With far-more 0.5, t = 0.5 gives a factor of 1.25,
            // and any hit at or beyond the edge gives 1.5.
            return 1f + Mathf.Max(0f, Tunables.Of("marksman.far-more")) * t;
        }

        /// <summary>The distance where <see cref="FarFactor"/> reaches its peak.</summary>
        public static float FarEdge(StatSet s) =>
            Mathf.Max(0.5f, Tunables.Of("bow.falloff.start") * RangedFalloff.Stretch(s));

        // ----------------------------------------------------------------- overdraw

        static float over;            // seconds the current bow has been fully drawn
        static float releasedInc;     // the increase the last released arrow still owes
        static float aloftUsed;       // seconds of the air budget spent while drawing

        /// <summary>
        /// The next time the overdraw status bar may be refreshed. It is updated every 0.2 s while
        /// fully drawn.
        /// </summary>
        static float nextStatus;
        /// <summary>
        /// Set when the draw first reaches the full bonus, so the audible OverdrawFull cue fires
        /// once per draw. Release and letting go both clear it.
        /// </summary>
        static bool overFull;
        /// <summary>
        /// Whether the aloft glow and status are showing. Landing clears it and hides them.
        /// </summary>
        static bool aloftShown;

        /// <summary>True while the bow is fully drawn.</summary>
        static bool Full(Player p) =>
            p.IsDrawingBow() && p.GetAttackDrawPercentage() >= 0.999f;

        /// <summary>How long a full draw takes to reach the full overdraw bonus, shortened by
        /// the bow's shot speed.</summary>
        public static float OverdrawSeconds(ItemDrop.ItemData bow, StatSet s) =>
            Mathf.Max(0.05f, Tunables.Of("marksman.overdraw-seconds"))
            / ProjectileMods.ShotSpeed(bow, s);

        /// <summary>Seconds after a release during which sprinting keeps the draw.</summary>
        public static float StrideSeconds() => Mathf.Max(0f, Tunables.Of("marksman.stride-seconds")) * Duration();

        /// <summary>Seconds of drawing in the air per grounding.</summary>
        public static float AloftBudget() => Mathf.Max(0f, Tunables.Of("marksman.aloft-seconds")) * Duration();

        /// <summary>True while the local player is drawing in the air with budget left.</summary>
        public static bool AloftHover(Player p) => p != null && p == Player.m_localPlayer
            && p.IsDrawingBow() && !p.InDodge() && Flag(Stat.AimAloft)
            && aloftUsed < AloftBudget();

        /// <summary>Seconds of the air budget already spent.</summary>
        public static float AloftUsed => aloftUsed;

        /// <summary>
        /// Spectre lifetime, never below 0.5 s before the duration multiplier.
        /// </summary>
        public static float SpectreSeconds() => Mathf.Max(0.5f, Tunables.Of("marksman.spectre-seconds")) * Duration();

        /// <summary>Seconds between the spectral archer's shots, shortened by the bow's shot speed.</summary>
        public static float SpectreInterval(ItemDrop.ItemData bow, StatSet s) =>
            Mathf.Max(0.15f, Tunables.Of("marksman.spectre-interval")
            / ProjectileMods.ShotSpeed(bow, s));

        /// <summary>TEST HOOK. True while the spectral archer is active.</summary>
        public static bool SpectreActive => Spectre.Active;

        /// <summary>TEST HOOK. How far off the ghost bow's facing was from the shot, in degrees.</summary>
        public static float Spectre_LastAimError => Spectre.LastAimError;

        /// <summary>TEST HOOK. How far from the nock point the shot's arrow began.</summary>
        public static float Spectre_LastSpawnOffset => Spectre.LastSpawnOffset;

        /// <summary>TEST HOOK. The farthest the latest spectral shot's arrow travelled.</summary>
        public static float Spectre_LastTravel => Spectre.LastTravel;

        /// <summary>TEST HOOK. Where the latest spectral shot's arrow began.</summary>
        public static Vector3 Spectre_LastSpawn => Spectre.LastSpawn;

        /// <summary>
        /// Sends a shot back to its archer: a new projectile without gravity or a spawn item,
        /// homing on the owner, with a lifetime derived from the distance.
        /// </summary>
        static void Return(Projectile src, Vector3 from)
        {
            // Any failure is reported through Guard and the return is abandoned. The original
            // arrow is already handled.
            try
            {
                // Only the local player's own arrow returns, and only while they are alive and
                // have Return Volley. A remote peer's arrow is returned by that peer.
                Player owner = src.m_owner as Player;
                if (owner == null || owner != Player.m_localPlayer || owner.IsDead()
                    || !Flag(Stat.ReturnVolley)) return;

                // Looks up the network prefab with the flying projectile's name, so the arrow that
                // returns is the same kind that was shot.
                GameObject prefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(src.gameObject));
                if (prefab == null) return;

                // The vector from the impact to the owner. Closer than about 1.41 m (squared
                // length 2) nothing is launched.
                Vector3 dest = owner.GetCenterPoint() - from;
                if (dest.sqrMagnitude < 2f) return;

                // The source weapon's kind selects which projectile-speed modifiers apply. Without
                // a weapon the kind is None.
                WeaponKind kind = src.m_weapon != null
                    ? WeaponAffixes.For(src.m_weapon, true, false, null).Kind : WeaponKind.None;
                // Speed is the larger of the scaled return speed and the arrow's own speed. For
                // example: return-speed 30 with +20% projectile speed gives 36. If the arrow was
                // flying at 50, it returns at 50. The multiplier is floored at 0.1.
                float speed = Mathf.Max(Tunables.Of("marksman.return-speed")
                    * Mathf.Max(0.1f, 1f + ProjectileMods.Of(S,
                        Stat.ProjectileSpeedPct, kind)),
                    src.m_vel.magnitude);

                // A fresh hit built from the source projectile. Skill raise is 0, so the returning
                // arrow trains nothing, and it is always ranged.
                HitData hd = new HitData
                {
                    m_damage = src.m_damage.Clone(),
                    m_pushForce = src.m_attackForce,
                    m_backstabBonus = src.m_backstabBonus,
                    m_statusEffectHash = src.m_statusEffectHash,
                    m_skill = src.m_skill,
                    m_skillRaiseAmount = 0f,
                    m_dodgeable = src.m_dodgeable,
                    m_blockable = src.m_blockable,
                    m_hitType = src.m_hitType,
                    m_ranged = true
                };
                // Tool tier, item level, skill level and variant come from the original hit when
                // the projectile kept it. Otherwise they keep the HitData defaults.
                if (src.m_originalHitData != null)
                {
                    hd.m_toolTier = src.m_originalHitData.m_toolTier;
                    hd.m_itemLevel = src.m_originalHitData.m_itemLevel;
                    hd.m_skillLevel = src.m_originalHitData.m_skillLevel;
                    hd.m_variant = src.m_originalHitData.m_variant;
                }
                // The owner is the attacker, so FarHit counts its pierces as the local player's
                // hits.
                hd.SetAttacker(owner);
                // CriticalHits.Inherit copies the source projectile's crit state onto the new hit.
                CriticalHits.Inherit(src, hd);

                // Spawned 0.4 m from the impact toward the owner, and fired along that same line.
                Vector3 dir = dest.normalized;
                // Trail kind 2 is TrailReturning. Launch gives the projectile ProjMods with
                // NoReturn, so it never comes back a second time.
                Projectile back = Launch(prefab, owner, from + dir * 0.4f, dir * speed,
                                         hd, src.m_weapon, src.m_ammo, src.m_hitNoise,
                                         ghost: 2);
                if (back == null) return;

                // Gravity and drag are removed because Homecoming sets the velocity every fixed
                // step. Owner hits are off because arrival is handled by Homecoming.Arrive, not by
                // collision.
                back.m_gravity = 0f;
                back.m_drag = 0f;
                // Lifetime example: 20 m at 40 m/s gives 0.5 × 2 + 1 = 2 s. 30 m at 20 m/s gives 4
                // s. The floor is 2 s.
                back.m_hitOwner = false;
                // Enough time to fly back, with margin; it is also stopped the moment it closes in.
                back.m_ttl = Mathf.Max(2f, dest.magnitude / speed * 2f + 1f);
                ((Component)back).gameObject.AddComponent<Homecoming>().Init(back, owner, speed);
                // Counters for tests and the combat link, then the launch cue at the impact point,
                // pointing home.
                Returned++;
                Link.Count("asc.marksman.return", 1L);
                LastReturnSpeed = speed;
                Fx(Cue.ReturnLaunch, from, dir, size: 0.7f);
            }
            catch (Exception e) { Guard.Report("возвратный залп", e); }
        }

        /// <summary>
        /// A short coloured trail behind a marked projectile.
        /// </summary>
        static void GhostTrail(GameObject go, int kind)
        {
            // No trail on a headless server, for kind 0, or when the object already has a
            // TrailRenderer. The Awake postfix and MarkTrail may both reach the same projectile.
            if (go == null || Env.Headless || kind <= 0
                || go.GetComponent<TrailRenderer>() != null) return;
            // If neither listed shader exists, no material is made and no trail appears. The
            // lookup is repeated on the next call.
            if (trailMat == null)
            {
                Shader sh = GameShaders.Find(new[] { "Sprites/Default",
                    "Legacy Shaders/Particles/Alpha Blended" });
                if (sh == null) return;
                trailMat = new Material(sh) { name = "PT_MarksmanTrail" };
            }
            Color a, b;
            float seconds, width;
            // Each kind sets a colour pair, lifetime and start width. TrailCloseHunt, kind 5,
            // falls to the default: a thin pale trail lasting 0.18 s.
            switch (kind)
            {
                case TrailSpectral:
                    a = new Color(0.60f, 1f, 0.92f); b = new Color(0.20f, 0.60f, 0.65f);
                    seconds = 0.40f; width = 0.14f; break;
                case TrailReturning:
                    a = new Color(0.55f, 0.95f, 0.88f); b = new Color(0.25f, 0.45f, 0.75f);
                    seconds = 0.35f; width = 0.14f; break;
                case TrailOneArrow:
                    a = new Color(1f, 0.86f, 0.45f); b = new Color(1f, 0.55f, 0.15f);
                    seconds = 0.35f; width = 0.12f; break;
                case TrailOverdraw:
                    a = new Color(0.85f, 0.60f, 1f); b = new Color(0.45f, 0.20f, 0.80f);
                    seconds = 0.40f; width = 0.14f; break;
                case TrailRain:
                    // A short lit stroke so the eye tracks the arrow, not a long beam.
                    a = new Color(0.9f, 0.95f, 0.8f); b = new Color(0.55f, 0.7f, 0.45f);
                    seconds = 0.12f; width = 0.045f; break;
                default:
                    a = new Color(0.9f, 0.95f, 1f); b = new Color(0.6f, 0.7f, 0.8f);
                    seconds = 0.18f; width = 0.06f; break;
            }
            // The new vertex spacing of 0.1 m and the end width of 0 taper the trail to a point
            // behind the arrow.
            TrailRenderer tr = go.AddComponent<TrailRenderer>();
            tr.sharedMaterial = trailMat;
            tr.time = seconds;
            tr.minVertexDistance = 0.1f;
            tr.startWidth = width;
            tr.endWidth = 0f;
            // Colour runs from a at the head to b at the tail, and alpha from 0.75 to 0.
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                      new[] { new GradientAlphaKey(0.75f, 0f), new GradientAlphaKey(0f, 1f) });
            tr.colorGradient = g;
            tr.shadowCastingMode = ShadowCastingMode.Off;
            tr.receiveShadows = false;
            // Spectral and returning arrows take the ghost look.
            if (kind == TrailSpectral || kind == TrailReturning)
                PhantomGhosts.Ghostify(go, 1f);
            // Rain arrows are enlarged so the volley reads against the terrain.
            if (kind == TrailRain)
                go.transform.localScale = Vector3.one * 1.7f;
        }

        // --------------------------------------------------------------- launching

        static readonly int solids = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        /// <summary>
        /// Launches a continuation projectile from a prefab. Returns null if nothing was fired.
        /// </summary>
        internal static Projectile Launch(GameObject prefab, Player owner, Vector3 at, Vector3 vel,
                                          HitData hd, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo,
                                          float noise, int ghost, int chain = 0, int bounce = 0)
        {
            // Returns null without spawning anything when there is no prefab or owner, or when the
            // velocity is almost zero. LookRotation needs a non-zero direction.
            if (prefab == null || owner == null || vel.sqrMagnitude < 0.01f) return null;

            // Spawned already facing along the velocity.
            GameObject go = UnityEngine.Object.Instantiate(prefab, at,
                                                           Quaternion.LookRotation(vel.normalized));
            Projectile p = go.GetComponent<Projectile>();
            // A prefab without a Projectile is removed through ZNetScene, which also cleans up its
            // network object.
            if (p == null) { ZNetScene.instance?.Destroy(go); return null; }

            // A continuation shot never itself comes home to the character.
            ProjMods mods = go.AddComponent<ProjMods>();
            // ProjMods is attached before Setup runs. The Setup prefix in this class skips any
            // projectile that already has one, so continuation shots never renew the spectre,
            // become rain, take One Arrow scaling or get a Shot that could return.
            mods.Continuation = true;
            mods.NoReturn = true;
            mods.Chain = chain;
            mods.Bounce = bounce;
            // A shot's own projectiles are no supply: no item is respawned on hit.
            p.m_respawnItemOnHit = false;
            p.m_spawnItem = null;

            // Setup takes owner, velocity, hit noise, hit data, weapon and ammo from the caller.
            // That is why the spectral archer and the rain can fire with a remembered bow and
            // ammo.
            p.Setup(owner, vel, noise, hd, weapon, ammo);
            // Set again after Setup, so whatever Setup assigns, no item drops when these
            // projectiles hit.
            p.m_respawnItemOnHit = false;
            p.m_spawnItem = null;
            // The start point is the launch position passed in, not wherever Setup would take it
            // from.
            p.m_haveStartPoint = false;
            p.m_startPoint = at;

            // Marks the trail kind on the ZDO and builds the trail here. Kind 0 only writes the
            // key.
            MarkTrail(p, ghost);
            return p;
        }

        /// <summary>
        /// The launch direction that lands on the target; straight at it when gravity is off,
        /// the gap is tiny or the target is out of ballistic reach.
        /// </summary>
        static Vector3 Aim(Vector3 from, Vector3 to, float speed, float gravity)
        {
            // Solves the launch angle for a projectile with fixed speed under gravity, taking the
            // lower of the two arcs.
            Vector3 delta = to - from;
            Vector3 flat = new Vector3(delta.x, 0f, delta.z);
            float range = flat.magnitude;
            // Falls back to a straight line when gravity is off (0.01 or less) or the target is
            // nearly overhead (under 0.1 m away horizontally), where the arc formula divides by
            // the range.
            if (gravity <= 0.01f || range < 0.1f) return delta.normalized;

            // Example: speed 20, gravity 10, target 20 m away on level ground. Then v² = 400 and
            // under = 160000 − 10 × (10 × 400 + 0) = 120000.
            float v2 = speed * speed;
            float under = v2 * v2 - gravity * (gravity * range * range + 2f * delta.y * v2);
            // A negative discriminant means no angle reaches the target at this speed, so the shot
            // goes straight at it.
            if (under < 0f) return delta.normalized;

            // Continuing the example: tan = (400 − 346.4) / (10 × 20) ≈ 0.27, an elevation of
            // about 15°.
            float tan = (v2 - Mathf.Sqrt(under)) / (gravity * range);
            // The horizontal unit direction plus the tangent as the vertical part, normalised into
            // a launch direction.
            return (flat / range + Vector3.up * tan).normalized;
        }

        // ------------------------------------------------------------- shot state

        static readonly ConditionalWeakTable<Attack, Box> singles = new ConditionalWeakTable<Attack, Box>();
        /// <summary>
        /// HitData objects already multiplied by One Arrow's More. Several projectiles of one
        /// attack can share a HitData, and this keeps the multiplier to one application. Both
        /// tables are weak, so entries vanish with their attacks and hits.
        /// </summary>
        static readonly ConditionalWeakTable<HitData, object> scaled = new ConditionalWeakTable<HitData, object>();
        /// <summary>
        /// The frame in which the last bow shot was counted. A multi-projectile attack spawns all
        /// its arrows in one frame and is counted, noted and used to renew the spectre once.
        /// </summary>
        static int capturedFrame = -1;
        /// <summary>
        /// Time of the last bow release. Starting at −10 keeps the 1 s windows that depend on it
        /// closed until a real release.
        /// </summary>
        static float releasedAt = -10f;

        /// <summary>A shot leaves the bow: running is open until this time.</summary>
        static float strideUntil = -10f;
        /// <summary>
        /// True only until the time StartAttack's postfix set, on a release with Shot Stride.
        /// </summary>
        public static bool StrideOpen => Time.time < strideUntil;

        /// <summary>
        /// Starts true so nothing is owed before the first release. A release with a positive
        /// overdraw increase makes it false, and the first matching outgoing multiplier sets it
        /// back.
        /// </summary>
        static bool releasedUsed = true;
        /// <summary>
        /// Time of the last automatic release. The Setup postfix gives arrows fired within 0.8 s of
        /// it the close-hunt trail.
        /// </summary>
        static float autoAt = -10f;

        // ------------------------------------------------------------------ hooks

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class FxHook
        {
            /// <summary>
            /// Prepare returning true lets Harmony apply each patch class unconditionally.
            /// </summary>
            static bool Prepare() => true;
            /// <summary>
            /// Registers the cue handler whenever a player spawns, so remote cues are received even
            /// before this peer sends any.
            /// </summary>
            static void Postfix() => Register();
        }

        // A late joiner's copy reads the trail kind from the ZDO.
        [HarmonyPatch(typeof(Projectile), "Awake")]
        static class GhostOnOthers
        {
            /// <summary>
            /// Runs for every projectile on every peer. Projectiles whose ZDO was written by
            /// MarkTrail get their trail rebuilt here. Any other projectile reads 0 and is left
            /// alone.
            /// </summary>
            static bool Prepare() => true;
            static void Postfix(Projectile __instance)
            {
                // A projectile without a network view, or without a ZDO yet, counts as kind 0.
                ZDO z = __instance.GetComponent<ZNetView>()?.GetZDO();
                int kind = z != null ? z.GetInt(GhostKey, 0) : 0;
                if (kind != 0) GhostTrail(__instance.gameObject, kind);
            }
        }

        /// <summary>
        /// Counts the local player's (and the own spectre's) hits, and raises the local
        /// player's bow hits by the far-shot factor.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class FarHit
        {
            /// <summary>
            /// One Character.Damage prefix does two jobs: it counts hits by the local player or
            /// their own spectre, and it scales the local player's arrow hits by FarFactor.
            /// </summary>
            static bool Prepare() => true;

            /// <summary>
            /// Low priority makes this prefix run after higher-priority prefixes on
            /// Character.Damage. Its multiplier therefore applies to the hit as they leave it.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Prefix(Character __instance, ref HitData hit)
            {
                try
                {
                    // Every peer runs this prefix, but only damage dealt by this peer's local
                    // player is counted or scaled.
                    Player p = Player.m_localPlayer;
                    // Damage to the local player themselves is never counted or scaled.
                    if (hit == null || __instance == null || p == null || __instance == p) return;

                    // The attacker is resolved from the hit. A hit whose attacker cannot be found
                    // gives null, which matches neither branch.
                    Character atk = hit.GetAttacker();
                    // The spectre only counts when it is both a minion and the one Descend.Minion
                    // currently tracks for the local player.
                    if (atk == p || (atk != null && Minions.Is(atk)
                                          && Descend.Minion == atk))
                    {
                        HitsByMe++;
                        LastHitOn = __instance;
                        LastHitDamage = hit.GetTotalDamage();
                    }

                    // Only the player's own hits are scaled; the spectre's hits are counted but
                    // not scaled.
                    if (atk != p) return;
                    // Limited to ranged bow hits, and skips phantom hits, bleed ticks, knockback
                    // pushes and charged-attack splash. Only the arrow's own impact grows with
                    // distance.
                    if (!hit.m_ranged || hit.m_skill != Skills.SkillType.Bows
                        || Phantoms.Is(hit) || Combat.BleedTick
                        || Knockback.IsPush(hit) || ChargedAttacks.IsSplash(hit)) return;

                    // Distance runs from the target's position to the origin CriticalHits reports
                    // for the hit.
                    float factor = FarFactor(
                        UnityEngine.Vector3.Distance(__instance.transform.position,
                                                     CriticalHits.OriginOf(hit)), S);
                    // At or inside the ramp start, and without Far Shot, the hit is untouched.
                    if (factor <= 1f) return;

                    // Every damage type of the hit is multiplied by the factor.
                    hit.m_damage.Modify(factor);
                    LastFar = factor;

                    // t is the share of the maximum bonus reached. For example, with far-more 0.5
                    // and a factor of 1.3, t = 0.6, which passes the half threshold and plays the
                    // cue at size 0.6 + 0.36 = 0.96.
                    float t = (factor - 1f) / Mathf.Max(0.01f, Tunables.Of("marksman.far-more"));
                    // Direction is reversed from the hit's travel, so the effect faces back toward
                    // the shooter.
                    if (t >= 0.5f)
                        Fx(Cue.FarHit, hit.m_point, -hit.m_dir, 0.6f + 0.6f * t);
                }
                catch (Exception e) { Guard.Report("стрелок сумерек", e); }
            }
        }

        /// <summary>
        /// Per-attack record from OneArrow, looked up by the Setup hooks through the Attack it
        /// belongs to.
        /// </summary>
        sealed class Box
        {
            /// <summary>the damage factor applied to the attack's arrows</summary>
            public float More;
            public int Cancelled;   // how many arrows the one-arrow rule removed
            public int Shots = 1;   // how many arrows the attack fires
        }

        // One Arrow: a multi-arrow attack fires a single arrow, stronger for each one cancelled.
        [HarmonyPatch(typeof(Attack), "Start")]
        static class OneArrow
        {
            /// <summary>
            /// Runs after Attack.Start and only acts when the start succeeded, for a local bow
            /// attack.
            /// </summary>
            static bool Prepare() => true;

            /// <summary>
            /// Low priority runs after other postfixes, so the projectile count it reads is their
            /// final value.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, bool __result)
            {
                // Failed starts, other characters and non-bow weapons leave no Box. Setup then
                // finds nothing and applies no multiplier.
                if (!__result || !Local(character) || !IsBow(weapon)) return;
                // Without One Arrow the Box only records how many arrows the attack fires (at
                // least 1), which the spectre copies. More stays 1, so Setup skips scaling.
                Box box = new Box { More = 1f, Shots = Mathf.Max(1, __instance.m_projectiles) };
                if (Flag(Stat.SingleShot))
                {
                    // Every arrow beyond the first is cancelled. A single-arrow attack cancels 0,
                    // and More is then 1.
                    int cancelled = Mathf.Max(0, __instance.m_projectiles - 1);
                    __instance.m_projectiles = 1;
                    // Compounds per cancelled arrow. Example: three arrows and single-more 0.3
                    // give (1.3)² = 1.69. A negative single-more counts as 0.
                    box.More = Mathf.Pow(1f + Mathf.Max(0f, Tunables.Of("marksman.single-more")), cancelled);
                    box.Shots = 1;
                    box.Cancelled = cancelled;
                    LastCancelled = cancelled;
                    LastSingleMore = box.More;
                    // Cue only when arrows were actually cut. Its size grows by 0.15 per cancelled
                    // arrow up to four: 0.85 for one, 1.3 for four or more.
                    if (cancelled > 0)
                        Fx(Cue.OneArrow, Muzzle(character), character.GetLookDir(),
                           0.7f + 0.15f * Mathf.Min(cancelled, 4));
                }
                // ConditionalWeakTable.Add throws when the key already exists, so any earlier Box
                // for the same Attack is removed first.
                singles.Remove(__instance);
                singles.Add(__instance, box);
            }
        }

        /// <summary>Marks an original arrow that may return, and whether it already did.</summary>
        public sealed class Shot : MonoBehaviour
        {
            /// <summary>
            /// Origin is set by the Setup postfix on a player's own arrows while Return Volley is
            /// held. Returned is set by whichever return path fires first, hit or expiry, so an
            /// arrow returns once.
            /// </summary>
            public bool Origin;
            public bool Returned;
        }

        /// <summary>
        /// The Projectile.Setup prefix applies One Arrow's multiplier and lets the rain claim its
        /// projectiles. The postfix picks trails, records the shot, renews the spectre and tags
        /// returnable arrows.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Setup")]
        static class Setup
        {
            static bool Prepare() => true;

            [HarmonyPriority(Priority.Low)]
            static void Prefix(Projectile __instance, Character owner, HitData hitData,
                               ref Vector3 velocity, out bool __state, bool __runOriginal)
            {
                // __state is true only when the original Setup will run, there is hit data, the
                // owner is local and the projectile has no ProjMods. Continuations launched by
                // this class are therefore skipped by both halves.
                __state = __runOriginal && hitData != null && Local(owner)
                    && __instance.GetComponent<ProjMods>() == null;
                if (!__state) return;
                // A projectile claimed by the rain loses its damage and flies up. __state is
                // cleared so the postfix neither renews the spectre nor makes it returnable.
                if (Rain.Claim(__instance, owner, hitData, ref velocity))
                {
                    __state = false;
                    return;
                }
                // The Box is found through the owner's current attack, which OneArrow filled when
                // the attack started.
                Attack attack = (owner as Humanoid)?.m_currentAttack;
                // A hit already in scaled is skipped, so arrows that share one HitData are not
                // multiplied once per arrow.
                if (attack != null && singles.TryGetValue(attack, out Box box) && box.More != 1f
                    && !scaled.TryGetValue(hitData, out _))
                {
                    scaled.Add(hitData, null);
                    hitData.m_damage.Modify(box.More);
                }
            }

            static void Postfix(Projectile __instance, Character owner, HitData hitData,
                                ItemDrop.ItemData item, ItemDrop.ItemData ammo, bool __state)
            {
                // Reached only for the local player's own first-hand projectiles, as the prefix
                // decided.
                if (!__state) return;
                try
                {
                    // Needs both a Player owner and a loaded stat set. Fishing rods and utility
                    // projectiles are left out entirely.
                    Player p = owner as Player;
                    StatSet s = S;
                    if (p == null || s == null) return;
                    Attack attack = p.m_currentAttack;
                    if (item == null || ProjectileMods.IsFishingRod(attack, item)
                        || ProjectileMods.IsUtilityProjectile(attack, item)) return;
                    // Zero-damage projectiles take no part in trails, shot notes, the spectre or
                    // returns.
                    if (hitData.m_damage.GetTotalDamage() <= 0f) return;

                    // Trail priority: an overdrawn arrow within 1 s of release whose owed increase
                    // was at least a quarter of overdraw-max. Else an arrow from an attack that
                    // cut arrows. Else an arrow within 0.8 s of an automatic release. Otherwise no
                    // trail.
                    if (IsBow(item))
                    {
                        int kind = 0;
                        if (Time.time - releasedAt < 1f
                            && LastOverdrawInc >= 0.25f * Tunables.Of("marksman.overdraw-max")
                            && s.Has(Stat.Overdraw))
                            kind = TrailOverdraw;
                        else if (attack != null && singles.TryGetValue(attack, out Box cut) && cut.Cancelled > 0)
                            kind = TrailOneArrow;
                        else if (Time.time - autoAt < 0.8f)
                            kind = TrailCloseHunt;
                        if (kind != 0) MarkTrail(__instance, kind);
                    }

                    // Once per frame per bow shot, whatever the number of projectiles. The first
                    // projectile of the frame is the one described and handed to the spectre.
                    if (IsBow(item) && Time.frameCount != capturedFrame)
                    {
                        capturedFrame = Time.frameCount;
                        BowShots++;
                        // One Arrow leaves Shots at 1, so the spectre fires as many arrows as the
                        // player's attack did.
                        int shots = attack != null && singles.TryGetValue(attack, out Box counted)
                            ? counted.Shots : 1;
                        HitData.DamageTypes dmg = hitData.m_damage;
                        LastSourceDamage = dmg.GetTotalDamage();
                        string source = string.Format(
                            "source {0:0.0} (blunt {1:0.0} slash {2:0.0} pierce {3:0.0} fire {4:0.0} frost {5:0.0} lightning {6:0.0} poison {7:0.0} spirit {8:0.0})",
                            dmg.GetTotalDamage(), dmg.m_blunt, dmg.m_slash, dmg.m_pierce, dmg.m_fire,
                            dmg.m_frost, dmg.m_lightning, dmg.m_poison, dmg.m_spirit);
                        string draw = string.Format(
                            ", draw {0:0.000}, bow skill factor {1:0.000}, damage roll {2:0.000}",
                            attack != null ? attack.m_attackDrawPercentage : -1f,
                            p.GetSkillFactor(Skills.SkillType.Bows), Effects.LastSkillFactor);
                        string mults = string.Format(
                            ", increased mult {0:0.000}, more x{1:0.000}, projectile more x{2:0.000}",
                            LastContextMult, MoreDamage.Of(Skills.SkillType.Bows, s),
                            ProjectileMods.DamageFactor(true, s));
                        string ammoName = ammo?.m_dropPrefab?.name ?? ammo?.m_shared?.m_name ?? "-";
                        LastSourceNote = source + draw + mults + string.Format(
                            ", attack x{0:0.00}, ammo {1}, bow q{2}",
                            attack != null ? attack.m_damageMultiplier : 1f, ammoName, item.m_quality);
                        // The spectre copies this projectile's prefab, speed, gravity and hit, so
                        // it fires exactly what the player just fired.
                        if (s.Has(Stat.SpectralArcher))
                            Spectre.Renew(p, item, ammo, __instance, hitData, s, shots);
                    }

                    // Thrown weapons never return, whether the weapon belongs to the throwing
                    // group or the projectile is steered by ThrownFlight.
                    bool thrown = (WeaponAffixes.For(item, true, false, null).Groups & WeaponGroup.Throwing) != 0
                        || __instance.GetComponent<ThrownFlight>() != null;
                    // Not limited to bows: any weapon projectile that passed the checks above can
                    // be marked as a returnable origin.
                    if (s.Has(Stat.ReturnVolley) && !thrown)
                        __instance.gameObject.AddComponent<Shot>().Origin = true;
                }
                catch (Exception e) { Guard.Report("стрелок сумерек", e); }
            }
        }

        /// <summary>
        /// Runs after each local Player.FixedUpdate. Order per step: the rain, then overdraw, then
        /// the aloft budget, then the spectre.
        /// </summary>
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        static class Tick
        {
            static bool Prepare() => true;

            static void Postfix(Player __instance)
            {
                // Remote players' FixedUpdate also runs on this peer. Only the local one drives
                // the keystones.
                if (__instance != Player.m_localPlayer) return;
                Player p = __instance;
                StatSet s = S;
                if (s == null) return;
                // Death ends the spectre and any rain charge and forgets the draw time. Aloft and
                // stride are left to expire.
                if (p.IsDead())
                {
                    Spectre.End(p);
                    Rain.Cancel(p);
                    over = 0f;
                    return;
                }

                // A rain failure is reported and does not stop overdraw, aloft or the spectre this
                // step.
                try { Rain.Tick(p, s); }
                catch (Exception e) { Guard.Report("ливень стрел", e); }

                // Fixed step length. Both the overdraw time and the aloft time advance by it once
                // per call.
                float dt = Time.fixedDeltaTime;
                ItemDrop.ItemData bow = p.GetCurrentWeapon();
                // Only a full draw accumulates. A draw that is started but not yet full leaves
                // over as it is.
                if (s.Has(Stat.Overdraw) && Full(p))
                {
                    // On the first full tick a state-only cue (size 0) starts the bow glow for up
                    // to 30 s. The item string carries OverdrawSeconds, which the glow uses as its
                    // ramp time.
                    if (over <= 0f)
                        Fx(Cue.OverdrawFull, Muzzle(p), p.GetLookDir(), 0f, p.GetPlayerID(),
                           OverdrawSeconds(bow, s).ToString(CultureInfo.InvariantCulture), 30f);
                    over += dt;
                    // fed is the share of the full bonus. For example, overdraw-seconds 2 with a
                    // shot speed of 1: after 1 s, fed is 0.5.
                    float fed = Mathf.Clamp01(over / OverdrawSeconds(bow, s));
                    // The audible full cue plays once per draw, when fed first reaches 1. Its item
                    // "0" means no ramp.
                    if (fed >= 1f && !overFull)
                    {
                        overFull = true;
                        Fx(Cue.OverdrawFull, Muzzle(p), p.GetLookDir(), 0.8f, p.GetPlayerID(), "0", 30f);
                    }
                    // The status shows fed × overdraw-max as a percentage. For example, 0.5 × 0.6
                    // shows "+30%".
                    if (Time.time >= nextStatus)
                    {
                        nextStatus = Time.time + 0.2f;
                        TimedStatus.Show("MarksmanOverdraw", "Overdraw",
                            "Your fully drawn bow is overdrawn: the arrow deals more damage, the draw costs twice the stamina.",
                            "v2m:v2-overdraw", 0.5f, false,
                            "+" + Mathf.RoundToInt(fed * Tunables.Of("marksman.overdraw-max") * 100f) + "%",
                            false, false, null);
                    }
                }
                else if (!p.IsDrawingBow())
                {
                    // Letting go without releasing an attack also hides the status and the glow
                    // (value 0), provided any draw time had built up.
                    if (over > 0f)
                    {
                        TimedStatus.Hide("MarksmanOverdraw");
                        Fx(Cue.OverdrawFull, p.transform.position, Vector3.zero, 0f, p.GetPlayerID());
                    }
                    // over and overFull reset every step while not drawing, so the next draw
                    // starts from zero.
                    over = 0f;
                    overFull = false;
                }

                // Any ground contact refills the full air budget. A glow still shown is hidden
                // with a downward state-only cue.
                if (p.IsOnGround())
                {
                    aloftUsed = 0f;
                    if (aloftShown)
                    {
                        aloftShown = false;
                        TimedStatus.Hide("MarksmanAloft");
                        Fx(Cue.Aloft, p.transform.position, Vector3.down, 0f, p.GetPlayerID());
                    }
                }
                else if (s.Has(Stat.AimAloft) && p.IsDrawingBow() && !p.InDodge())
                {
                    // Spends the budget only while airborne, drawing, not dodging and holding
                    // Aerial Aim. Stopping the draw mid-air keeps the spent time and the shown
                    // state until landing.
                    float budget = AloftBudget();
                    if (aloftUsed < budget)
                    {
                        if (!aloftShown)
                        {
                            aloftShown = true;
                            Fx(Cue.Aloft, p.transform.position, Vector3.up, 0.8f, p.GetPlayerID(), "",
                               budget - aloftUsed);
                            TimedStatus.Show("MarksmanAloft", "Aerial Aim",
                                "You hang in the air while drawing your bow. The timer is what is left of this time in the air.",
                                "v2m:v2-hover", budget - aloftUsed, false, null, false, false, null);
                        }
                        // The first airborne tick shows the glow for the remaining budget. For
                        // example, a 3 s budget with 1 s spent shows it for 2 s.
                        aloftUsed += dt;
                        // On exhausting the budget a size 0.5 cue with value 0 hides the glow and
                        // plays the aloft recipe. The budget stays spent until the player lands.
                        if (aloftUsed >= budget)
                        {
                            Fx(Cue.Aloft, p.transform.position, Vector3.down, 0.5f, p.GetPlayerID());
                            TimedStatus.Hide("MarksmanAloft");
                        }
                    }
                }

                // The spectre's targeting and shots run last each step, isolated from the rest by
                // their own catch.
                try { Spectre.Tick(p, s); }
                catch (Exception e) { Guard.Report("призрачный лучник", e); }
            }
        }

        /// <summary>
        /// Humanoid.StartAttack is wrapped so that a successful local primary bow release turns the
        /// draw time into owed overdraw and opens the stride window.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        static class Release
        {
            static bool Prepare() => true;

            /// <summary>
            /// The prefix captures the draw time before the attack can change it. −1 marks calls
            /// this hook ignores: secondary attacks, other characters and non-bows.
            /// </summary>
            static void Prefix(Humanoid __instance, bool secondaryAttack, out float __state)
            {
                __state = -1f;
                if (secondaryAttack || !Local(__instance) || !IsBow(__instance.GetCurrentWeapon())) return;
                __state = over;
            }

            static void Postfix(Humanoid __instance, bool __result, float __state)
            {
                // Nothing happens when the attack did not start, or when the prefix ignored the
                // call.
                if (!__result || __state < 0f) return;
                StatSet s = S;
                // The draw time is consumed by every successful release, even without a stat set,
                // so the next draw starts fresh.
                over = 0f;
                overFull = false;
                if (s == null) return;

                if (s.Has(Stat.Overdraw))
                {
                    // fed comes from the captured seconds. For example: 1.5 s of a 2 s overdraw
                    // gives fed 0.75. With overdraw-max 0.6 that makes releasedInc 0.45.
                    float fed = Mathf.Clamp01(__state / OverdrawSeconds(__instance.GetCurrentWeapon(), s));
                    releasedInc = Mathf.Max(0f, Tunables.Of("marksman.overdraw-max")) * fed;
                    releasedAt = Time.time;
                    // Only a positive increase is owed. OverdrawSum adds it once, to the first
                    // local ranged multiplier within 1 s.
                    releasedUsed = releasedInc <= 0f;
                    LastOverdrawInc = releasedInc;
                    TimedStatus.Hide("MarksmanOverdraw");
                    Player player = __instance as Player;
                    long id = player != null ? player.GetPlayerID() : 0L;
                    // Below a quarter of the full bonus the cue is state-only and just hides the
                    // glow. From 0.25 up its size grows from 0.8 to 1.4 at fed 1.
                    Fx(Cue.OverdrawShot, Muzzle(__instance), __instance.GetLookDir(),
                       fed >= 0.25f ? 0.6f + 0.8f * fed : 0f, id);
                }

                // Every release with Shot Stride restarts the window, even one of zero length.
                if (s.Has(Stat.ShotStride))
                {
                    float seconds = StrideSeconds();
                    strideUntil = Time.time + seconds;
                    // No cue or status for a zero-length window.
                    if (seconds > 0f)
                    {
                        Fx(Cue.Stride, __instance.transform.position, -__instance.GetLookDir(), 0.6f);
                        TimedStatus.Show("MarksmanStride", "Arrow on the Run",
                            "You may sprint without losing the next draw.",
                            "v2m:v2-archer", seconds, false, null, false, false, null);
                    }
                }
            }
        }

        // The released arrow's overdraw is added once to the outgoing multiplier.
        [HarmonyPatch(typeof(Effects), "ContextOutgoingMult")]
        static class OverdrawSum
        {
            static bool Prepare() => true;

            /// <summary>
            /// Adds the owed overdraw once to the outgoing damage multiplier that Effects computes.
            /// </summary>
            static void Postfix(HitData hitData, Character attacker, ref float __result)
            {
                // Records every local ranged multiplier for the shot note, whether or not anything
                // is owed.
                if (hitData != null && hitData.m_ranged && Local(attacker))
                    LastContextMult = __result;
                // Consumed only by a local ranged hit while the player holds a bow, within 1 s of
                // the release. Late hits and hits from other weapons find nothing owed.
                if (releasedUsed || hitData == null || !hitData.m_ranged || !Local(attacker)
                    || Time.time - releasedAt > 1f) return;
                if (!IsBow((attacker as Humanoid)?.GetCurrentWeapon())) return;
                releasedUsed = true;
                // Additive, not multiplied: a multiplier of 1.4 with 0.45 owed becomes 1.85.
                __result += releasedInc;
            }
        }

        /// <summary>
        /// Raises the per-second draw stamina while the local player's equipped bow is fully drawn.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain")]
        static class OverdrawCost
        {
            static bool Prepare() => true;

            [HarmonyPriority(Priority.Low)]
            static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                Player p = Player.m_localPlayer;
                // Only the local player's currently wielded item, only while fully drawn with
                // Overdraw, and only when the game charges stamina at all.
                if (__result <= 0f || p == null || p.GetCurrentWeapon() != __instance
                    || !Flag(Stat.Overdraw) || !Full(p)) return;
                // The multiplier is never below 1, so a low tunable cannot make overdraw cheaper.
                __result *= Mathf.Max(1f, Tunables.Of("marksman.overdraw-stamina"));
            }
        }

        // Auto release: a fully drawn bow lets go on its own.
        [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
        static class Auto
        {
            static bool Prepare() => true;

            /// <summary>
            /// Player.UpdateAttackBowDraw is wrapped. When the bow is fully drawn with Auto
            /// Release, the hold flag is cleared for this one call, so the game's draw update sees
            /// the button let go and releases the shot.
            /// </summary>
            static void Prefix(Player __instance, ItemDrop.ItemData weapon, out bool __state)
            {
                // Requires the local player holding the attack button, a draw already begun, and a
                // bow.
                __state = false;
                if (__instance != Player.m_localPlayer || !__instance.m_attackHold
                    || __instance.m_attackDrawTime <= 0f || !IsBow(weapon)) return;
                // Does nothing while an attack is running or the draw is below 99.9%.
                if (__instance.InAttack() || __instance.GetAttackDrawPercentage() < 0.999f
                    || !Flag(Stat.AutoRelease)) return;
                // __state remembers that the flag was cleared here, so the postfix restores
                // exactly what the prefix changed.
                __instance.m_attackHold = false;
                __state = true;
                AutoReleases++;
                Link.Count("asc.marksman.autorelease", 1L);
                autoAt = Time.time;
                Fx(Cue.AutoRelease, Muzzle(__instance), __instance.GetLookDir(), 0.25f);
            }

            static void Postfix(Player __instance, bool __state)
            {
                // Restores the hold, so the rest of the frame still sees the button held.
                if (__state) __instance.m_attackHold = true;
            }
        }

        /// <summary>
        /// Applies the draw speed bonus after the status-effect speed changes.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        static class StrideSpeed
        {
            static bool Prepare() => true;

            static void Postfix(SEMan __instance, ref float speed)
            {
                Player p = Player.m_localPlayer;
                // Only the local player, only while drawing a bow, only with Shot Stride.
                if (p == null || __instance.m_character != p || !p.IsDrawingBow()
                    || !Flag(Stat.ShotStride)) return;
                // For example, stride-draw 0.25 multiplies the speed by 1.25. A negative value
                // counts as 0.
                speed *= 1f + Mathf.Max(0f, Tunables.Of("marksman.stride-draw"));
            }
        }

        /// <summary>
        /// Eases the movement slowdown of a bow release toward no slowdown.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorMovement")]
        static class StrideRelease
        {
            static bool Prepare() => true;

            static void Postfix(Humanoid __instance, ref float __result)
            {
                // Factors of 1 or more are not slowed and are left alone. So are other characters
                // and players without Shot Stride.
                if (__result >= 1f || !Local(__instance) || !Flag(Stat.ShotStride)) return;
                Attack attack = __instance.m_currentAttack;
                if (attack == null || !IsBow(attack.m_weapon)) return;
                // Lerps toward 1 by stride-release, clamped to 0–1. For example, a factor of 0.5
                // with stride-release 0.6 becomes 0.8.
                __result = Mathf.Lerp(__result, 1f, Mathf.Clamp01(Tunables.Of("marksman.stride-release")));
            }
        }

        /// <summary>
        /// Lets the game's run check pass while drawing, within the stride window.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "CheckRun")]
        static class StrideSprint
        {
            static bool Prepare() => true;

            static void Postfix(Humanoid __instance, Vector3 moveDir, ref bool __result)
            {
                // Only turns a refused run into an allowed one, inside the window, for the local
                // player drawing a bow with Shot Stride.
                if (__result || !StrideOpen || !Local(__instance) || !__instance.IsDrawingBow()
                    || !Flag(Stat.ShotStride)) return;
                // The usual run conditions still apply: run held, actually moving, and not
                // crouching, encumbered, dodging or blocking.
                __result = __instance.m_run && moveDir.magnitude >= 0.1f && !__instance.IsCrouching()
                    && !__instance.IsEncumbered() && !__instance.InDodge() && !__instance.IsBlocking();
            }
        }

        // ------------------------------------------------------------ spectral archer

        static class Spectre
        {
            /// <summary>
            /// Snapshot of the last bow shot. Null while no archer is active; End clears it.
            /// </summary>
            static Source source;
            /// <summary>
            /// Archer expiry time. Each new shot pushes it forward through Renew.
            /// </summary>
            static float until;
            /// <summary>
            /// Earliest time the next target search may start.
            /// </summary>
            static float nextShot;
            /// <summary>
            /// The target chosen when the draw began. It is fired at when fireAt is reached.
            /// </summary>
            static Character aimTarget;
            /// <summary>
            /// −1 while idle. Otherwise the time the current draw looses.
            /// </summary>
            static float fireAt = -1f;
            /// <summary>
            /// Reused buffer for GetCharactersInRange, cleared before and after each search.
            /// </summary>
            static readonly List<Character> near = new List<Character>();

            public static float LastAimError;
            public static float LastSpawnOffset;
            public static float LastTravel;
            public static Vector3 LastSpawn;

            /// <summary>
            /// True while a snapshot exists and its time has not run out. Tick ends the archer on
            /// the first step after expiry.
            /// </summary>
            public static bool Active => source != null && Time.time < until;

            /// <summary>A bow shot renews the archer with that shot's bow, ammo and hit.</summary>
            public static void Renew(Player p, ItemDrop.ItemData bow, ItemDrop.ItemData ammo,
                                     Projectile shot, HitData hit, StatSet s, int shots)
            {
                // With Descend no archer is kept. Any active archer ends, and the shot summons or
                // renews the skeleton spectre instead.
                if (s.Has(Stat.SpectreDescends))
                {
                    if (source != null) End(p);
                    Descend.Call(p);
                    return;
                }
                // The prefab is resolved from the shot's object name. Without a network prefab the
                // archer is not renewed.
                GameObject prefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(shot.gameObject));
                if (prefab == null) return;

                // Read before the snapshot is replaced, so a running archer is renewed silently
                // (cue size 0) and keeps its shot rhythm.
                bool wasActive = Active;
                // The hit is cloned, and its crit budget copied, so later changes to the player's
                // hit do not reach the archer's arrows.
                HitData copy = hit.Clone();
                CriticalHits.CopyBudget(hit, copy);
                // Speed is at least 20. Shots follow the player's arrow count, clamped to 1–5.
                source = new Source
                {
                    Weapon = bow,
                    Ammo = ammo,
                    Prefab = prefab,
                    Hit = copy,
                    Speed = Mathf.Max(20f, shot.m_vel.magnitude),
                    Gravity = shot.m_gravity,
                    Noise = shot.m_hitNoise,
                    Shots = Mathf.Clamp(shots, 1, 5)
                };
                float seconds = SpectreSeconds();
                until = Time.time + seconds;
                // A fresh archer waits 0.4 s before its first search. A renewed one keeps the time
                // it had.
                if (!wasActive) nextShot = Time.time + 0.4f;
                // The bow's prefab name tells every peer's GhostBow which model to build. Without
                // a drop prefab it is empty, and no model appears.
                string itemName = bow.m_dropPrefab != null ? bow.m_dropPrefab.name : "";
                // Value carries the lifetime, which GhostBow uses as its visible time.
                Fx(Cue.SpectreOn, Point(p), Vector3.up, wasActive ? 0f : 0.9f, p.GetPlayerID(), itemName, seconds);
                TimedStatus.Show("MarksmanSpectre", "Spectral Archer",
                    "A spectral archer above you shoots nearby enemies with the bow and arrows of your last shot.",
                    "v2m:v2-archer", seconds, false, null, false, false, null);
            }

            public static void End(Player p)
            {
                // Does nothing when no archer is active. Clears the snapshot and any draw in
                // progress.
                if (source == null) return;
                source = null;
                fireAt = -1f;
                aimTarget = null;
                TimedStatus.Hide("MarksmanSpectre");
                if (p != null)
                    Fx(Cue.SpectreOff, Point(p), Vector3.up, 0.6f, p.GetPlayerID());
            }

            /// <summary>
            /// Fallback nock point, 2.4 m above the player's feet, used when no ghost bow exists on
            /// this peer.
            /// </summary>
            public static Vector3 Point(Player p) => p.transform.position + Vector3.up * 2.4f;

            /// <summary>
            /// Each step first ends an expired or no-longer-allowed archer. When idle it waits for
            /// nextShot, then picks the nearest enemy and starts a draw. When the draw time has
            /// passed it fires.
            /// </summary>
            public static void Tick(Player p, StatSet s)
            {
                if (source == null) return;
                // Losing Spectral Archer, or gaining Descend, ends the archer at once.
                if (!Active || !s.Has(Stat.SpectralArcher) || s.Has(Stat.SpectreDescends))
                {
                    End(p);
                    return;
                }
                // A prefab that has been destroyed since Renew stops shooting without ending the
                // archer.
                if (source.Prefab == null) return;

                // The draw before each shot is at least 0.05 s.
                float draw = Mathf.Max(0.05f, Tunables.Of("marksman.spectre-draw"));
                if (fireAt < 0f)
                {
                    if (Time.time < nextShot) return;
                    // The search and the shot both start at the ghost bow when this peer has one,
                    // and otherwise at Point.
                    Vector3 nock = GhostBow.Nock(p.GetPlayerID(), Point(p));
                    // Radius comes from marksman.spectre-radius, at least 1 m inside Nearest.
                    Character found = Nearest(nock, p, Tunables.Of("marksman.spectre-radius"));
                    // No target: search again in 0.25 s.
                    if (found == null)
                    {
                        nextShot = Time.time + 0.25f;
                        return;
                    }
                    aimTarget = found;
                    fireAt = Time.time + draw;
                    // The state-only aim cue turns the ghost bow toward the target on every peer
                    // for the draw time.
                    Fx(Cue.SpectreAim, nock, (found.GetCenterPoint() - nock).normalized, 0f, p.GetPlayerID(), "", draw);
                    return;
                }
                // While the draw is running, nothing else happens.
                if (Time.time < fireAt) return;

                // The draw is consumed before any check, so a dead or vanished target costs this
                // shot.
                fireAt = -1f;
                Character target = aimTarget;
                aimTarget = null;
                // The draw counts toward the interval. For example: interval 1.2 s and draw 0.5 s
                // give the next search 0.7 s after firing, a 1.2 s cycle. The gap is never under
                // 0.05 s.
                nextShot = Time.time + Mathf.Max(0.05f, SpectreInterval(source.Weapon, s) - draw);
                if (target == null || target.IsDead()) return;

                Vector3 from = GhostBow.Nock(p.GetPlayerID(), Point(p));
                // Arrow speed is the shot's speed clamped between 15 and the larger of 15 and
                // spectre-arrow-speed.
                float speed = Mathf.Clamp(source.Speed, 15f, Mathf.Max(15f, Tunables.Of("marksman.spectre-arrow-speed")));
                // Aimed ballistically with the shot's own gravity, so a dropping arrow still lands
                // on the target.
                Vector3 dir = Aim(from, target.GetCenterPoint(), speed, source.Gravity);
                // How far the ghost bow's facing is from the aim, in degrees, for the test
                // readout.
                LastAimError = Vector3.Angle(GhostBow.Forward(p.GetPlayerID(), dir), dir);
                // Each arrow clones the stored hit. The clone is scaled by spectre-damage, trains
                // nothing, is ranged and is credited to the player.
                for (int i = 0; i < source.Shots; i++)
                {
                    HitData hit = source.Hit.Clone();
                    CriticalHits.CopyBudget(source.Hit, hit);
                    // A negative spectre-damage counts as 0.
                    hit.m_damage.Modify(Mathf.Max(0f, Tunables.Of("marksman.spectre-damage")));
                    hit.m_skillRaiseAmount = 0f;
                    hit.m_ranged = true;
                    hit.SetAttacker(p);
                    LastSpectralDamage = hit.m_damage.GetTotalDamage();
                    // Extra arrows fan out left and right of the aim.
                    Vector3 ray = i == 0 ? dir
                        : Quaternion.AngleAxis((i % 2 == 1 ? 1 : -1) * 4f * ((i + 1) / 2), Vector3.up) * dir;
                    // Chain and bounce are rolled per arrow against the player's own projectile
                    // stats, as for a bow.
                    int chain = ProjectileMods.Rolled(s, Stat.ProjectileChain, Stat.ProjectileChainChance, WeaponKind.Bows);
                    int bounce = ProjectileMods.Rolled(s, Stat.ProjectileBounce, Stat.ProjectileBounceChance, WeaponKind.Bows);
                    // Extra arrows fan out alternately: the second +4°, the third −4°, the fourth
                    // +8°, the fifth −8°. Each starts 0.15 m along its ray.
                    Vector3 at = from + ray * 0.15f;
                    Projectile proj = Launch(source.Prefab, p, at, ray * speed, hit, source.Weapon,
                                             source.Ammo, source.Noise, TrailSpectral, chain, bounce);
                    if (proj == null) continue;
                    SpectralShots++;
                    Link.Count("asc.marksman.spectral", 1L);
                    // Only the first arrow records its spawn point and gets a Travel tracker.
                    if (i == 0)
                    {
                        LastSpawn = at;
                        LastSpawnOffset = Vector3.Distance(at, from);
                        LastTravel = 0f;
                        proj.gameObject.AddComponent<Travel>().From = at;
                    }
                }
                // One shot cue per volley, turning the ghost bow along the aim and giving it
                // recoil.
                Fx(Cue.SpectreShot, from, dir, 0.3f, p.GetPlayerID());
            }

            /// <summary>The nearest visible enemy within the radius.</summary>
            static Character Nearest(Vector3 from, Player owner, float radius)
            {
                // Candidates must be alive, non-player, hostile to the owner and at least 0.5 m
                // away (squared distance 0.25).
                near.Clear();
                Character.GetCharactersInRange(from, Mathf.Max(1f, radius), near);
                Character best = null;
                float bestSqr = float.MaxValue;
                foreach (Character c in near)
                {
                    // Players are always skipped, even hostile ones.
                    if (c == null || c == owner || c.IsDead() || c.IsPlayer() || !BaseAI.IsEnemy(owner, c)) continue;
                    Vector3 to = c.GetCenterPoint() - from;
                    float sqr = to.sqrMagnitude;
                    // Ordered by distance before the raycast, so blocked candidates are only
                    // tested when they would beat the current best.
                    if (sqr >= bestSqr || sqr < 0.25f) continue;
                    // The line of sight is cast against solid layers for the distance minus 0.6 m.
                    // Anything solid on that line rules the candidate out.
                    if (Physics.Raycast(from, to.normalized, Mathf.Sqrt(sqr) - 0.6f, solids,
                                        QueryTriggerInteraction.Ignore)) continue;
                    best = c;
                    bestSqr = sqr;
                }
                // Cleared again so the buffer holds no characters between searches.
                near.Clear();
                return best;
            }

            /// <summary>
            /// The last shot's kit and flight: the prefab, its speed and gravity, the noise, a
            /// cloned hit and how many arrows each volley fires.
            /// </summary>
            sealed class Source
            {
                public ItemDrop.ItemData Weapon;
                public ItemDrop.ItemData Ammo;
                public GameObject Prefab;
                public HitData Hit;
                public float Speed;
                public float Gravity;
                public float Noise;
                public int Shots;
            }

            /// <summary>
            /// Measures how far the first arrow of the latest volley has got from its spawn. Every
            /// arrow's tracker writes the same LastTravel, and Renew resets it to 0 on each volley.
            /// </summary>
            sealed class Travel : MonoBehaviour
            {
                public Vector3 From;

                void Update()
                {
                    LastTravel = Mathf.Max(LastTravel, Vector3.Distance(From, transform.position));
                }
            }
        }

        // ------------------------------------------------------------------ ghost bow

        /// <summary>The floating ghost copy of the bow above each spectral archer's owner.</summary>
        public static class GhostBow
        {
            /// <summary>
            /// One ghost bow per player id. A Look can be destroyed while its entry remains, which
            /// is why every read checks for null.
            /// </summary>
            static readonly Dictionary<long, Look> live = new Dictionary<long, Look>();

            /// <summary>
            /// Counts only entries whose Look still exists.
            /// </summary>
            public static int Count
            {
                get
                {
                    int n = 0;
                    foreach (Look look in live.Values)
                        if (look != null) n++;
                    return n;
                }
            }

            public static bool Has(long player) =>
                live.TryGetValue(player, out Look look) && look != null;

            /// <summary>
            /// Called on every peer from the SpectreOn cue. Headless servers and player id 0 show
            /// nothing.
            /// </summary>
            public static void Show(long player, string item, float seconds)
            {
                // The same bow only extends the visible time. A different bow replaces the model.
                if (Env.Headless || player == 0L) return;
                live.TryGetValue(player, out Look look);
                if (look != null && look.Item == item)
                {
                    look.Until = Time.time + seconds;
                    return;
                }
                // A Look for another item is destroyed before the new model is built.
                if (look != null) UnityEngine.Object.Destroy(look.gameObject);

                // The item is looked up by prefab name in ObjectDB. If its item data lacks a drop
                // prefab, a clone gets one, so PhantomGhosts.Model has a prefab to build from.
                GameObject prefab = string.IsNullOrEmpty(item) ? null : ObjectDB.instance?.GetItemPrefab(item);
                ItemDrop.ItemData data = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
                if (data != null && data.m_dropPrefab == null)
                {
                    data = data.Clone();
                    data.m_dropPrefab = prefab;
                }
                // No model, for example with an empty or unknown item, removes the entry. Nock and
                // Forward then fall back to their defaults.
                GameObject model = data != null ? PhantomGhosts.Model(data) : null;
                if (model == null)
                {
                    live.Remove(player);
                    return;
                }
                model.name = "PT_MarksmanGhostBow";
                Look made = model.AddComponent<Look>();
                made.Player = player;
                made.Item = item;
                made.Until = Time.time + seconds;
                // The Look is stored under the player id. Its OnDestroy removes the entry only if
                // it is still the registered one.
                live[player] = made;
            }

            /// <summary>
            /// Face is used on shots: recoil, with the bow turned along the shot.
            /// </summary>
            public static void Face(long player, Vector3 dir)
            {
                if (live.TryGetValue(player, out Look look) && look != null) look.Face(dir);
            }

            /// <summary>
            /// AimAt is used when a draw starts: the bow turns and is pulled back over the draw
            /// time.
            /// </summary>
            public static void AimAt(long player, Vector3 dir, float draw)
            {
                if (live.TryGetValue(player, out Look look) && look != null) look.AimAt(dir, draw);
            }

            /// <summary>Where the ghost bow is, or the fallback when there is none.</summary>
            public static Vector3 Nock(long player, Vector3 fallback)
            {
                // Nock returns the ghost bow's world position when the bow exists.
                if (!live.TryGetValue(player, out Look look) || look == null) return fallback;
                return look.transform.position;
            }

            /// <summary>Where the ghost bow faces, or the fallback when there is none.</summary>
            public static Vector3 Forward(long player, Vector3 fallback)
            {
                // AimForward is the eased facing, not the requested aim. The difference between
                // the two is the aim error shown in tests.
                if (!live.TryGetValue(player, out Look look) || look == null) return fallback;
                return look.AimForward;
            }

            /// <summary>
            /// Hide only brings Until forward. The Look destroys itself 0.4 s after that time.
            /// </summary>
            public static void Hide(long player)
            {
                if (live.TryGetValue(player, out Look look) && look != null)
                    look.Until = Mathf.Min(look.Until, Time.time);
            }

            /// <summary>
            /// Destroys every ghost bow at once and empties the table. Used when leaving the world.
            /// </summary>
            public static void Clear()
            {
                foreach (Look look in live.Values)
                    if (look != null) UnityEngine.Object.Destroy(look.gameObject);
                live.Clear();
            }

            /// <summary>
            /// Missing counts as broken. So does any mesh renderer that PhantomGhosts reports as
            /// broken.
            /// </summary>
            public static bool Broken(long player)
            {
                if (!live.TryGetValue(player, out Look look) || look == null) return true;
                foreach (MeshRenderer mr in look.GetComponentsInChildren<MeshRenderer>(true))
                    if (PhantomGhosts.Broken(mr)) return true;
                return false;
            }

            /// <summary>
            /// Text for tests: the first renderer, the world scale and the renderer count.
            /// </summary>
            public static string Describe(long player)
            {
                if (!live.TryGetValue(player, out Look look) || look == null) return "no ghost bow";
                MeshRenderer mr = look.GetComponentInChildren<MeshRenderer>(true);
                return string.Format("{0}, scale {1:0.00}, {2} mesh(es)", PhantomGhosts.Describe(mr),
                    look.transform.lossyScale.x, look.GetComponentsInChildren<MeshRenderer>(true).Length);
            }

            /// <summary>
            /// Positions, fades and animates one ghost bow every frame, following the owner found
            /// by player id.
            /// </summary>
            public sealed class Look : MonoBehaviour
            {
                public long Player;
                public string Item;
                public float Until;

                /// <summary>
                /// Resolved by Find from the player id. It may stay null until that player exists
                /// on this peer.
                /// </summary>
                Character owner;
                float born;
                /// <summary>
                /// Recoil set to 1 by Face, easing back to 0 over about 0.17 s.
                /// </summary>
                float recoil;
                Vector3 aimDir;
                /// <summary>
                /// drawFrom and drawFor time the pull-back of a draw. drawFor 0 means no pull.
                /// </summary>
                float drawFrom;
                float drawFor;
                /// <summary>
                /// Blend from the idle grip (0) to the aiming grip (1).
                /// </summary>
                float aimBlend;
                Quaternion facing = Quaternion.identity;
                /// <summary>
                /// facing is the eased aim, want is its goal, and align turns the model's own axes
                /// so its longest side stands upright.
                /// </summary>
                Quaternion align = Quaternion.identity;
                Quaternion want = Quaternion.identity;
                /// <summary>
                /// Until this time the bow faces aimDir. After that it idles beside the player.
                /// </summary>
                float aimUntil = -1f;
                /// <summary>
                /// mats are the renderer materials this object fades and destroys. colours holds
                /// each one's base colour at the same index.
                /// </summary>
                readonly List<Material> mats = new List<Material>();
                readonly List<Color> colours = new List<Color>();

                /// <summary>
                /// The direction the bow currently faces. GhostBow.Forward reports it.
                /// </summary>
                public Vector3 AimForward => facing * Vector3.forward;

                /// <summary>
                /// Build order: drop any Shell children, swap each renderer's material for a ghost
                /// version, record the materials and their colours, compute the alignment, then
                /// place the bow at its anchor facing the owner's forward.
                /// </summary>
                void Start()
                {
                    born = Time.time;
                    // Shells are collected first and destroyed after the walk, so the hierarchy is
                    // not changed while it is being iterated.
                    List<GameObject> shells = new List<GameObject>();
                    foreach (Transform t in GetComponentsInChildren<Transform>(true))
                        if (t.name == "Shell") shells.Add(t.gameObject);
                    foreach (GameObject shell in shells)
                    {
                        MeshRenderer mr = shell.GetComponent<MeshRenderer>();
                        if (mr != null && mr.sharedMaterial != null) Destroy(mr.sharedMaterial);
                        DestroyImmediate(shell);
                    }
                    // A material PhantomGhosts cannot ghost is left as it is. A replaced material
                    // is destroyed.
                    foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>(true))
                    {
                        Material old = mr.sharedMaterial;
                        Material ghost = PhantomGhosts.GhostMaterial(old, 1f);
                        if (ghost == null) continue;
                        mr.sharedMaterial = ghost;
                        if (old != null) Destroy(old);
                    }
                    // The base colours recorded here are what LateUpdate scales its alpha from
                    // each frame.
                    foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>(true))
                    {
                        foreach (Material m in mr.sharedMaterials)
                        {
                            if (m == null) continue;
                            mats.Add(m);
                            colours.Add(Colour(m));
                        }
                    }
                    // Computed at scale 1, before the 0.9 scale is applied.
                    align = Align();
                    transform.localScale = Vector3.one * 0.9f;
                    Find();
                    // Without an owner yet, placement waits for LateUpdate.
                    if (owner != null)
                    {
                        facing = want = Quaternion.LookRotation(owner.transform.forward);
                        transform.position = Anchor();
                        transform.rotation = facing * align;
                    }
                }

                /// <summary>Turns the model so its longest axis points up and its second along the aim.</summary>
                Quaternion Align()
                {
                    // Gathers the eight corners of every mesh's bounds into this object's local
                    // space and takes their joint box. No meshes means no turn.
                    Matrix4x4 toLocal = transform.worldToLocalMatrix;
                    bool any = false;
                    Bounds box = default(Bounds);
                    foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>(true))
                    {
                        if (mf.sharedMesh == null) continue;
                        // Maps each mesh's local space into this object's local space, so nested
                        // transforms count correctly.
                        Matrix4x4 m = toLocal * mf.transform.localToWorldMatrix;
                        Bounds mb = mf.sharedMesh.bounds;
                        // Bits 0, 1 and 2 of n choose the minus or plus side on x, y and z, giving
                        // all eight corners.
                        for (int n = 0; n < 8; n++)
                        {
                            Vector3 corner = m.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents,
                                new Vector3((n & 1) == 0 ? -1 : 1, (n & 2) == 0 ? -1 : 1, (n & 4) == 0 ? -1 : 1)));
                            if (!any)
                            {
                                box = new Bounds(corner, Vector3.zero);
                                any = true;
                            }
                            else box.Encapsulate(corner);
                        }
                    }
                    if (!any) return Quaternion.identity;

                    // Finds the longest and second-longest axes of the box.
                    Vector3 size = box.size;
                    Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
                    float[] lengths = { size.x, size.y, size.z };
                    int longest = 0;
                    for (int i = 1; i < 3; i++)
                        if (lengths[i] > lengths[longest]) longest = i;
                    // second starts at the first axis that is not the longest and is raised if the
                    // remaining one is longer.
                    int second = longest == 0 ? 1 : 0;
                    for (int i = 0; i < 3; i++)
                        if (i != longest && lengths[i] > lengths[second]) second = i;
                    // Inverting the look rotation built from those axes turns the model's second
                    // axis forward and its longest axis up. A model already tall in y and deep in
                    // z gets the identity.
                    return Quaternion.Inverse(Quaternion.LookRotation(axes[second], axes[longest]));
                }

                /// <summary>
                /// The tint colour if the material has one, else its main colour, else white.
                /// </summary>
                static Color Colour(Material m)
                {
                    if (m.HasProperty("_TintColor")) return m.GetColor("_TintColor");
                    if (m.HasProperty("_Color")) return m.GetColor("_Color");
                    return Color.white;
                }

                /// <summary>
                /// Owner lookup by player id among the players loaded on this peer.
                /// </summary>
                void Find()
                {
                    foreach (Player p in global::Player.GetAllPlayers())
                    {
                        if (p != null && p.GetPlayerID() == this.Player)
                        {
                            owner = p;
                            return;
                        }
                    }
                }

                /// <summary>
                /// Hovers about 1.75 m up, 0.65 m to the right and 0.15 m behind the owner, with
                /// slow sine offsets so the bow drifts slightly.
                /// </summary>
                Vector3 Anchor()
                {
                    float t = Time.time - born;
                    return owner.transform.position
                        + Vector3.up * (1.75f + 0.05f * Mathf.Sin(t * 2.2f))
                        + owner.transform.right * (0.65f + 0.07f * Mathf.Sin(t * 0.7f))
                        - owner.transform.forward * (0.15f - 0.06f * Mathf.Cos(t * 0.5f));
                }

                /// <summary>
                /// The aim lasts for the draw plus 0.6 s, and the pull-back grows over the draw,
                /// which is at least 0.05 s.
                /// </summary>
                public void AimAt(Vector3 dir, float draw)
                {
                    if (dir.sqrMagnitude < 0.0001f) return;
                    aimDir = dir.normalized;
                    // An aim that overlaps a running one replaces its timer.
                    aimUntil = Time.time + draw + 0.6f;
                    drawFrom = Time.time;
                    drawFor = Mathf.Max(0.05f, draw);
                }

                /// <summary>
                /// A shot faces the bow along its direction for at least 0.6 s, ends any pull-back
                /// and sets full recoil.
                /// </summary>
                public void Face(Vector3 dir)
                {
                    if (dir.sqrMagnitude < 0.0001f) return;
                    aimDir = dir.normalized;
                    // Max keeps a longer aim already running.
                    aimUntil = Mathf.Max(aimUntil, Time.time + 0.6f);
                    drawFor = 0f;
                    recoil = 1f;
                }

                /// <summary>
                /// Each frame: find or lose the owner, fade, destroy after the fade time, then
                /// move, turn and tint the bow.
                /// </summary>
                void LateUpdate()
                {
                    // The owner may load after the bow. Find is retried each frame while none is
                    // known.
                    if (owner == null) Find();
                    // A missing or dead owner brings the end forward to now.
                    if (owner == null || owner.IsDead()) Until = Mathf.Min(Until, Time.time);

                    // The bow fades in over 0.25 s from creation.
                    float fadeIn = Mathf.Clamp01((Time.time - born) / 0.25f);
                    float fadeOut = Mathf.Clamp01((Until - Time.time) / 0.4f + (Time.time < Until ? 1f : 0f));
                    float alpha = Mathf.Min(fadeIn, fadeOut);
                    // Destroyed 0.4 s after Until. OnDestroy cleans up its materials and its table
                    // entry.
                    if (Time.time > Until + 0.4f)
                    {
                        Destroy(gameObject);
                        return;
                    }

                    // Without an owner the bow stays where it was and only fades.
                    if (owner != null)
                    {
                        // Recoil falls by 6 per second, so a full recoil is gone after about 0.17
                        // s.
                        recoil = Mathf.MoveTowards(recoil, 0f, Time.deltaTime * 6f);
                        bool aiming = Time.time < aimUntil;
                        // While idle the bow faces the owner's forward, with a slow sway of up to
                        // 4° of pitch and 8° of yaw.
                        Quaternion idle = Quaternion.LookRotation(owner.transform.forward)
                            * Quaternion.Euler(4f * Mathf.Sin((Time.time - born) * 0.6f),
                                               8f * Mathf.Sin((Time.time - born) * 0.4f), 0f);
                        want = aiming ? Quaternion.LookRotation(aimDir) : idle;
                        // The turn is limited to 720° per second, so a new aim swings rather than
                        // snapping.
                        facing = Quaternion.RotateTowards(facing, want, 720f * Time.deltaTime);
                        // Grip blend moves at 5 per second, a 0.2 s change.
                        aimBlend = Mathf.MoveTowards(aimBlend, aiming ? 1f : 0f, Time.deltaTime * 5f);
                        // Idle grip is turned 55° and rolled −12°. The aiming grip is rolled −6°.
                        Quaternion hold = Quaternion.Slerp(Quaternion.Euler(0f, 55f, -12f),
                                                           Quaternion.Euler(0f, 0f, -6f), aimBlend);
                        // Pull from 0 to 1 over the draw. A shot (drawFor 0) drops it to 0.
                        float pull = drawFor > 0f ? Mathf.Clamp01((Time.time - drawFrom) / drawFor) : 0f;
                        // The bow slides back along its facing by up to 0.1 m when fully drawn,
                        // plus up to 0.12 m of recoil.
                        transform.position = Anchor() - facing * Vector3.forward * (0.1f * pull + 0.12f * recoil);
                        transform.rotation = facing * hold * align;
                        // The draw grows the bow by up to 4%, and recoil shrinks it by up to 3%.
                        transform.localScale = Vector3.one * 0.9f * (1f + 0.04f * pull - 0.03f * recoil);
                    }

                    // Alpha scales each recorded base colour. Recoil brightens it up to 1.3 times
                    // at the moment of the shot.
                    for (int i = 0; i < mats.Count; i++)
                    {
                        Color c = colours[i];
                        // Each material takes back its own base colour times the fade, so alpha
                        // never compounds across frames.
                        c.a *= alpha * (1f + 0.3f * recoil);
                        if (mats[i].HasProperty("_TintColor")) mats[i].SetColor("_TintColor", c);
                        else if (mats[i].HasProperty("_Color")) mats[i].color = c;
                    }
                }

                /// <summary>
                /// Destroys the materials this bow owns. The table entry is removed only if it
                /// still points at this instance, so a replacement bow is not dropped.
                /// </summary>
                void OnDestroy()
                {
                    foreach (Material m in mats)
                        if (m != null) Destroy(m);
                    if (live.TryGetValue(this.Player, out Look look) && look == this)
                        live.Remove(this.Player);
                }
            }
        }

        // ------------------------------------------------------------------ feet glow

        /// <summary>A small light for aiming in the air (at the feet) and for overdraw (at the bow).</summary>
        public static class FeetGlow
        {
            /// <summary>
            /// Two glow slots per player: Aloft at the feet and Overdraw at the bow.
            /// </summary>
            public enum Kind
            {
                Aloft = 0,
                Overdraw = 1
            }

            /// <summary>
            /// Material shared by every aloft glow trail, created on first need.
            /// </summary>
            static Material mat;
            /// <summary>
            /// Keyed by Key(player, kind), so one player's aloft and overdraw glows can exist side
            /// by side.
            /// </summary>
            static readonly Dictionary<long, Glow> live = new Dictionary<long, Glow>();

            /// <summary>
            /// Multiplying by 4 leaves room for the kind in the low values. For example, player 10
            /// gives keys 40 (aloft) and 41 (overdraw).
            /// </summary>
            static long Key(long player, Kind kind) => player * 4L + (int)kind;

            public static bool Has(long player, Kind kind = Kind.Aloft) =>
                live.TryGetValue(Key(player, kind), out Glow glow) && glow != null;

            /// <summary>
            /// Ramp is the time the overdraw glow takes to rise from 30% to full brightness. 0
            /// means none.
            /// </summary>
            public static void Show(long player, float seconds, Kind kind = Kind.Aloft, float ramp = 0f)
            {
                if (Env.Headless || player == 0L) return;
                // A glow that already exists only gets a new end time. Its ramp and birth time are
                // kept.
                if (live.TryGetValue(Key(player, kind), out Glow existing) && existing != null)
                {
                    existing.Until = Time.time + seconds;
                    return;
                }

                // Aloft is teal with a 3 m range, overdraw violet with 2.2 m. Intensity starts at
                // 0 and LateUpdate sets it every frame.
                GameObject go = new GameObject(kind == Kind.Aloft ? "PT_MarksmanAloft" : "PT_MarksmanOverdraw");
                Color colour = kind == Kind.Aloft ? new Color(0.45f, 0.95f, 0.9f) : new Color(0.75f, 0.45f, 1f);
                Light light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = colour;
                light.range = kind == Kind.Aloft ? 3f : 2.2f;
                light.intensity = 0f;
                light.shadows = LightShadows.None;

                // Only the aloft glow gets a trail, drawn as it circles the feet. No shader means
                // no trail, only the light.
                if (kind == Kind.Aloft)
                {
                    if (mat == null)
                    {
                        Shader sh = GameShaders.Find(new[] { "Sprites/Default",
                            "Legacy Shaders/Particles/Alpha Blended" });
                        if (sh != null) mat = new Material(sh) { name = "PT_MarksmanAloftTrail" };
                    }
                    if (mat != null)
                    {
                        TrailRenderer tr = go.AddComponent<TrailRenderer>();
                        tr.sharedMaterial = mat;
                        tr.time = 0.5f;
                        tr.minVertexDistance = 0.05f;
                        tr.startWidth = 0.35f;
                        tr.endWidth = 0f;
                        Gradient g = new Gradient();
                        g.SetKeys(new[] { new GradientColorKey(new Color(0.6f, 1f, 0.92f), 0f),
                                          new GradientColorKey(new Color(0.2f, 0.55f, 0.6f), 1f) },
                                  new[] { new GradientAlphaKey(0.55f, 0f), new GradientAlphaKey(0f, 1f) });
                        tr.colorGradient = g;
                        tr.shadowCastingMode = ShadowCastingMode.Off;
                        tr.receiveShadows = false;
                    }
                }

                // The component drives the light. It is registered under its key, and its
                // OnDestroy removes the entry again.
                Glow glow = go.AddComponent<Glow>();
                glow.Player = player;
                glow.What = kind;
                glow.Until = Time.time + seconds;
                glow.Light = light;
                glow.Ramp = ramp;
                live[Key(player, kind)] = glow;
            }

            /// <summary>
            /// Brings the end forward to now. The glow destroys itself 0.5 s later.
            /// </summary>
            public static void Hide(long player, Kind kind = Kind.Aloft)
            {
                if (live.TryGetValue(Key(player, kind), out Glow glow) && glow != null)
                    glow.Until = Mathf.Min(glow.Until, Time.time);
            }

            /// <summary>
            /// Follows its owner, fades, ramps and pulses the light, and destroys itself after its
            /// time.
            /// </summary>
            public sealed class Glow : MonoBehaviour
            {
                public long Player;
                public Kind What;
                public float Until;
                public float Ramp;
                public Light Light;

                Character owner;
                float born;

                /// <summary>
                /// The owner is found by player id once, at Start. A player not loaded yet stays
                /// null, and the glow then ends.
                /// </summary>
                void Start()
                {
                    born = Time.time;
                    foreach (Player p in global::Player.GetAllPlayers())
                        if (p != null && p.GetPlayerID() == this.Player) owner = p;
                }

                /// <summary>
                /// A missing or dead owner ends the glow now. Destruction follows 0.5 s after the
                /// end time.
                /// </summary>
                void LateUpdate()
                {
                    if (owner == null || owner.IsDead()) Until = Mathf.Min(Until, Time.time);
                    if (Time.time > Until + 0.5f)
                    {
                        Destroy(gameObject);
                        return;
                    }
                    // Aloft circles 0.15 m above the feet on a 0.12 m radius, about 1.4 turns per
                    // second. Overdraw sits 0.35 m above the centre and 0.6 m along the look
                    // direction.
                    if (owner != null)
                    {
                        if (What == Kind.Aloft)
                            transform.position = owner.transform.position + Vector3.up * 0.15f
                                + 0.12f * new Vector3(Mathf.Sin(Time.time * 9f), 0f, Mathf.Cos(Time.time * 9f));
                        else
                            transform.position = owner.GetCenterPoint() + Vector3.up * 0.35f + owner.GetLookDir() * 0.6f;
                    }
                    // Fades in over 0.2 s from creation.
                    float fade = Mathf.Min(Mathf.Clamp01((Time.time - born) / 0.2f),
                        Mathf.Clamp01((Until - Time.time) / 0.5f + (Time.time < Until ? 1f : 0f)));
                    // With a ramp, brightness rises linearly from 30% to 100% over Ramp seconds.
                    // For example, Ramp 2: half a second in, it is about 47%.
                    float ramp = Ramp > 0f ? Mathf.Lerp(0.3f, 1f, Mathf.Clamp01((Time.time - born) / Ramp)) : 1f;
                    // Only a fully ramped overdraw glow pulses, by ±25% at 12 radians per second,
                    // so a full draw reads differently from a rising one.
                    float pulse = What == Kind.Overdraw && ramp >= 1f ? 1f + 0.25f * Mathf.Sin(Time.time * 12f) : 1f;
                    // Aloft peaks at intensity 1.6 and overdraw at 2.4, before fade, ramp and
                    // pulse.
                    if (Light != null)
                        Light.intensity = (What == Kind.Aloft ? 1.6f : 2.4f) * fade * ramp * pulse;
                }

                /// <summary>
                /// Removes its entry only if it is still the registered glow for its key.
                /// </summary>
                void OnDestroy()
                {
                    if (live.TryGetValue(Key(this.Player, What), out Glow glow) && glow == this)
                        live.Remove(Key(this.Player, What));
                }
            }
        }

        // ------------------------------------------------------------------ Descend
        //
        // One spectre at a time, on the stock minion machinery (MinionLife). Its kit is the
        // caster's own gear, written to its ZDO at the call and kept in sync while the
        // caster owns it.

        public static class Descend
        {
            /// <summary>
            /// Prefab name of the spectre. Minion, ArrivedAtOwner and the Register patch all rely
            /// on it.
            /// </summary>
            public const string Id = "PT_MarksmanSpectre";
            /// <summary>
            /// ZDO key holding the caster's gear spec, the text built by SpecOf.
            /// </summary>
            const string GearKey = "pt_mk_gear";
            /// <summary>
            /// The spectre prefab, built once per process from the friendly skeleton and parked
            /// inactive on the shelf.
            /// </summary>
            static GameObject prefab;
            static Transform shelf;
            /// <summary>
            /// Cache of the local player's living spectre. Minion validates it on every read.
            /// </summary>
            static Character spectre;

            /// <summary>
            /// Why the last Call did what it did, for tests.
            /// </summary>
            public static string LastWhy = "";

            /// <summary>
            /// object.MemberwiseClone, reached by reflection because it is protected. Make uses it
            /// for a shallow copy of an item's shared data.
            /// </summary>
            static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone",
                BindingFlags.Instance | BindingFlags.NonPublic);

            /// <summary>The local player's living spectre, if any.</summary>
            public static Character Minion
            {
                // Returns the cached spectre while it lives with a valid view. Otherwise it scans
                // every character for one with this prefab name whose pt_minion_keeper is the
                // local player's id. A spectre owned by someone else never matches.
                get
                {
                    if (spectre != null && !spectre.IsDead() && spectre.m_nview != null && spectre.m_nview.IsValid())
                        return spectre;
                    spectre = null;
                    Player p = Player.m_localPlayer;
                    if (p == null) return null;
                    // The scan also finds a spectre this peer did not spawn itself, for example
                    // one kept from earlier in the session, as long as it carries the local id as
                    // keeper.
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == Id
                            && c.m_nview != null && c.m_nview.IsValid()
                            && c.m_nview.GetZDO().GetLong("pt_minion_keeper", 0L) == p.GetPlayerID())
                            return spectre = c;
                    }
                    return null;
                }
            }

            /// <summary>Builds the spectre prefab from the friendly skeleton, once.</summary>
            static void Ensure(ZNetScene scene)
            {
                // Built at most once. A missing scene or template leaves prefab null for a later
                // call to try again.
                if (prefab != null || scene == null) return;

                // Every spectre is a copy of the game's Skeleton_Friendly.
                GameObject template = scene.GetPrefab("Skeleton_Friendly");
                if (template == null) return;    // a later Awake retries

                // An inactive holder that survives scene loads. An instance parented under it
                // stays inactive, so the template never starts living in the world.
                if (shelf == null)
                {
                    GameObject go = new GameObject("PT_Marksman_Templates");
                    go.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    shelf = go.transform;
                }

                // The copy is named with Id, so the name of every spawned clone maps back to this
                // prefab.
                GameObject inst = UnityEngine.Object.Instantiate(template, shelf);
                inst.name = Id;

                // Name, health and equipment of the template. The health is
                // marksman.descend-health, at least 1. All default and random gear is cleared,
                // because Apply equips the caster's kit instead.
                Humanoid h = inst.GetComponent<Humanoid>();
                h.m_name = L.Id("creature.PT_MarksmanSpectre.name", "Dusk Spectre");
                h.m_health = Mathf.Max(1f, Tunables.Of("marksman.descend-health"));
                h.m_defaultItems = new GameObject[0];
                h.m_randomWeapon = new GameObject[0];
                h.m_randomShield = new GameObject[0];
                h.m_randomArmor = new GameObject[0];
                h.m_randomSets = new Humanoid.ItemSet[0];

                // Drop tables are removed, so a dying spectre leaves no loot.
                foreach (CharacterDrop cd in inst.GetComponentsInChildren<CharacterDrop>(true))
                    UnityEngine.Object.DestroyImmediate(cd);

                // A tamed spectre farther than 60 m from its owner is unsummoned.
                Tameable tame = inst.GetComponent<Tameable>();
                if (tame != null) tame.m_unsummonDistance = 60f;

                // Fire neither frightens nor repels the spectre.
                foreach (MonsterAI ai in inst.GetComponentsInChildren<MonsterAI>(true))
                {
                    ai.m_afraidOfFire = false;
                    ai.m_avoidFire = false;
                }

                // MinionLife runs the lifetime the pt_minion_* ZDO keys describe. Gear keeps the
                // ghost look and the kit.
                if (inst.GetComponent<MinionLife>() == null) inst.AddComponent<MinionLife>();

                inst.AddComponent<Gear>();

                // Tagged as a minion and registered as content, which puts the prefab into the
                // scene so it can be spawned over the network.
                Minions.Tag(inst);
                Content.Prefab(inst);
                prefab = inst;
            }

            /// <summary>
            /// A shot with Descend either renews the living spectre or summons one.
            /// </summary>
            public static void Call(Player p)
            {
                // Tries to build the prefab again in case the ZNetScene.Awake hook ran before the
                // template existed.
                Ensure(ZNetScene.instance);
                if (prefab == null || p == null)
                {
                    LastWhy = prefab == null ? "no spectre prefab (no Skeleton_Friendly in the scene?)"
                                             : "no player";
                    return;
                }

                // Both the built prefab and its registration in the current ZNetScene are
                // required.
                if (ZNetScene.instance?.GetPrefab(Id) == null)
                {
                    LastWhy = "spectre prefab not in this ZNetScene";
                    return;
                }

                // A living spectre is renewed: new clock and the caster's current kit.
                Character live = Minion;
                // Renewal takes ownership first, so the ZDO writes below are accepted. The birth
                // time and life reset, and the current kit replaces the old one.
                if (live != null)
                {
                    if (!live.m_nview.IsOwner()) live.m_nview.ClaimOwnership();
                    ZDO z = live.m_nview.GetZDO();
                    // Birth is stored in the network's time ticks, the clock MinionLife measures
                    // against.
                    z.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
                    z.Set("pt_minion_life", StarterStaves.LifeOf(
                        Mathf.Max(1f, Tunables.Of("marksman.descend-seconds")), S));
                    // Gear on the owning peer applies the new spec within a second.
                    z.Set(GearKey, SpecOf(p));
                    LastWhy = "renewed";
                    return;
                }

                // The spectre takes the difficulty stage of the caster's position.
                EnemyDifficulty.Stage advancement = EnemyDifficulty.StageAt(p.transform.position);
                EnemyDifficulty.SetStage(Id, advancement);
                // Spawned 1.5 m behind and 1 m to the right of the caster, then set onto the floor
                // beneath that point.
                Vector3 at = Floor.Under(p.transform.position - p.transform.forward * 1.5f
                                         + p.transform.right, 2f, 10f);

                // A spawn with no valid network view or no Character gives null, which is reported
                // as "spawn failed".
                Character ghost = Spawn(p, at);
                bool ok = ghost != null;
                LastWhy = ok ? "summoned" : "spawn failed";
                if (ok)
                {
                    spectre = ghost;
                    Descended++;
                    Link.Count("asc.marksman.descend", 1L);
                    // The kit is written immediately, and Gear.Now makes the next Update apply it
                    // instead of waiting up to a second.
                    ghost.m_nview.GetZDO().Set(GearKey, SpecOf(p));
                    ghost.GetComponent<Gear>()?.Now();
                    Fx(Cue.Descend, ghost.transform.position + Vector3.up, Vector3.up, 1f,
                       p.GetPlayerID());
                }
            }

            /// <summary>
            /// Instantiates the prefab facing the caster's direction and fills in the minion
            /// lifetime keys.
            /// </summary>
            static Character Spawn(Player p, Vector3 at)
            {
                // The clone is not under the shelf, so it is active and spawns as a networked
                // character.
                GameObject go = UnityEngine.Object.Instantiate(prefab, at,
                                                               Quaternion.LookRotation(p.transform.forward));
                ZNetView nv = go.GetComponent<ZNetView>();
                Character c = go.GetComponent<Character>();
                // An instance without a valid view or Character is destroyed and reported as
                // failure.
                if (nv == null || !nv.IsValid() || c == null) { UnityEngine.Object.Destroy(go); return null; }

                // The life runs through StarterStaves.LifeOf with the caster's stats. life0 keeps
                // the unmodified base seconds.
                float life = StarterStaves.LifeOf(Mathf.Max(1f, Tunables.Of("marksman.descend-seconds")), S);
                ZDO z = nv.GetZDO();
                // The minion keys MinionLife reads: birth, life, quality 1, keeper, zero cost,
                // base life, plus the tamer id.
                z.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
                z.Set("pt_minion_life", life);
                z.Set("pt_minion_q", 1);
                z.Set("pt_minion_keeper", p.GetPlayerID());
                z.Set("pt_minion_cost", 0f);
                z.Set("pt_minion_life0", Mathf.Max(1f, Tunables.Of("marksman.descend-seconds")));
                z.Set("pt_tamer", p.GetPlayerID());

                // Starts MinionLife, makes the spectre follow the caster, alerts its AI and
                // applies the difficulty stage.
                go.GetComponent<MinionLife>()?.Begin();
                go.GetComponent<Tameable>()?.Command(p, false);
                go.GetComponent<BaseAI>()?.Alert();
                EnemyDifficulty.Ensure(c);
                return c;
            }

            /// <summary>
            /// The caster's kit as a spec: weapon, the ammo the weapon uses, shield and armour.
            /// </summary>
            static string SpecOf(Player p)
            {
                // Builds "slot=prefab:quality;" entries, for example "W=Bow:3;A=Arrow:1;". Items
                // without a drop prefab are omitted.
                StringBuilder sb = new StringBuilder();
                // Local helper that appends one slot when the item has a drop prefab.
                void Add(string slot, ItemDrop.ItemData it)
                {
                    if (it?.m_dropPrefab != null)
                        sb.Append(slot).Append('=').Append(it.m_dropPrefab.name).Append(':')
                          .Append(it.m_quality).Append(';');
                }
                // W is the weapon in hand.
                Add("W", p.GetCurrentWeapon());

                // The ammo belongs to the weapon's ammo type.
                ItemDrop.ItemData bow = p.GetCurrentWeapon();
                // Ammo is written only for a weapon that uses an ammo type.
                if (bow?.m_shared != null && !string.IsNullOrEmpty(bow.m_shared.m_ammoType))
                {
                    ItemDrop.ItemData arrowFired = p.GetAmmoItem();
                    // If the equipped ammo is missing or of another type, the first matching ammo
                    // in the inventory is used. If none exists, no A entry is written.
                    if (arrowFired?.m_shared == null || arrowFired.m_shared.m_ammoType != bow.m_shared.m_ammoType)
                    {
                        arrowFired = p.GetInventory()?.GetAmmoItem(bow.m_shared.m_ammoType, null);
                    }
                    Add("A", arrowFired);
                }

                ItemDrop.ItemData hand = p.LeftItem;
                // S is written only when the left hand holds a shield.
                if (hand?.m_shared != null && hand.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                    Add("S", hand);
                // H, C, L and B are helmet, chest, legs and shoulder. Empty slots write nothing.
                Add("H", p.m_helmetItem); Add("C", p.m_chestItem); Add("L", p.m_legItem); Add("B", p.m_shoulderItem);
                return sb.ToString();
            }

            /// <summary>
            /// Builds a standalone item for the spectre from a prefab name and quality. An unknown
            /// name gives null.
            /// </summary>
            static ItemDrop.ItemData Make(string name, int quality)
            {
                GameObject pref = ObjectDB.instance?.GetItemPrefab(name);
                ItemDrop drop = pref != null ? pref.GetComponent<ItemDrop>() : null;
                if (drop == null) return null;
                // Quality is at least 1, with a stack of 1, unequipped.
                ItemDrop.ItemData it = drop.m_itemData.Clone();
                it.m_dropPrefab = pref;
                // The shared data is a shallow copy, so Fit's edits stay on this item. Its nested
                // reference fields still point at the game's objects, which is why Fit assigns
                // clones to the attacks rather than editing them in place.
                it.m_quality = Mathf.Max(1, quality);
                it.m_stack = 1;
                it.m_equipped = false;
                // The copy gets its own shared data, so changing it leaves every other copy alone.
                it.m_shared = (ItemDrop.ItemData.SharedData)memberwise.Invoke(
                    drop.m_itemData.m_shared, null);
                return it;
            }

            /// <summary>The skeleton's own bow or sword, whose attack the spectre's weapon borrows.</summary>
            static GameObject Template(bool ranged)
            {
                // Ranged kits borrow the skeleton bow's attack; melee kits borrow the skeleton
                // sword's.
                string wanted = ranged ? "skeleton_bow" : "skeleton_sword2";
                GameObject o = ObjectDB.instance?.GetItemPrefab(wanted);
                // Falls back to the scene's prefab list when ObjectDB has no such item.
                if (o == null) { var scene = ZNetScene.instance; if (scene == null) return null; o = scene.GetPrefab(wanted); }
                return o;
            }

            /// <summary>
            /// Replaces the spectre's whole kit with the spec. It unequips everything and empties
            /// the inventory first, so no old item survives a change.
            /// </summary>
            internal static void Apply(Humanoid h, string spec)
            {
                Inventory inv = h?.GetInventory();
                if (inv == null) return;
                h.UnequipAllItems();
                inv.RemoveAll();

                // Parses the slots. A later entry for the same slot overwrites an earlier one.
                Dictionary<string, KeyValuePair<string, int>> slots = new Dictionary<string, KeyValuePair<string, int>>();
                foreach (string part in spec.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    int colon = part.LastIndexOf(':');
                    // Parts without a name before '=' or a ':' after it, including the empty tail
                    // after the last ';', are skipped.
                    if (eq <= 0 || colon <= eq) continue;
                    // An unreadable quality leaves 0, which Make raises to 1.
                    int.TryParse(part.Substring(colon + 1), out int q);
                    slots[part.Substring(0, eq)] = new KeyValuePair<string, int>(part.Substring(eq + 1, colon - eq - 1), q);
                }

                ItemDrop.ItemData ammo = null;
                KeyValuePair<string, int> ap;
                // Ammo is built first, so Fit can fold it into the weapon. The ammo itself is
                // never added to the inventory.
                if (slots.TryGetValue("A", out ap)) ammo = Make(ap.Key, ap.Value);

                KeyValuePair<string, int> wp;
                // The weapon is adapted by Fit before it is added and equipped.
                if (slots.TryGetValue("W", out wp))
                {
                    ItemDrop.ItemData n = Make(wp.Key, wp.Value);
                    if (n != null)
                    {
                        Fit(n, ammo);
                        inv.AddItem(n);
                        h.EquipItem(n, false);
                    }
                }

                // Shield and armour are equipped as they are, in this order.
                foreach (string slot in new[] { "S", "H", "C", "L", "B" })
                {
                    KeyValuePair<string, int> vp;
                    if (slots.TryGetValue(slot, out vp))
                    {
                        ItemDrop.ItemData n = Make(vp.Key, vp.Value);
                        if (n != null)
                        {
                            inv.AddItem(n);
                            h.EquipItem(n, false);
                        }
                    }
                }
            }

            /// <summary>
            /// Scales the spectre's weapon by marksman.descend-damage (a ranged weapon first takes
            /// its arrow's damage in, since the spectre fires without ammo) and gives it the
            /// skeleton template's attack.
            /// </summary>
            static void Fit(ItemDrop.ItemData it, ItemDrop.ItemData ammo)
            {
                // Edits the item's own shared data, the copy Make made.
                ItemDrop.ItemData.SharedData sh = it.m_shared;
                Attack at = sh.m_attack;
                // Only projectile attacks count as ranged. Without an attack the item is treated
                // as melee.
                bool ranged = at != null && at.m_attackType == Attack.AttackType.Projectile;
                // The template's shared data may be missing. Then only the damage scaling below
                // applies.
                GameObject skel = Template(ranged);
                ItemDrop.ItemData.SharedData skelShared = skel?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                float target = Mathf.Max(0f, Tunables.Of("marksman.descend-damage"));

                // A ranged weapon first adds its arrow's damage and per-level damage, since the
                // spectre fires without consuming ammo.
                if (ranged)
                {
                    if (ammo?.m_shared != null)
                    {
                        sh.m_damages.Add(ammo.m_shared.m_damages); sh.m_damagesPerLevel.Add(ammo.m_shared.m_damagesPerLevel);
                    }
                }
                // Both base and per-level damage are scaled by descend-damage. For example, a bow
                // with 20 pierce and an arrow with 30 make 50, and descend-damage 0.5 brings that
                // to 25.
                sh.m_damages.Modify(target);
                sh.m_damagesPerLevel.Modify(target);

                // The arrow prefab and speed are read from the weapon's own attack before the
                // template replaces it.
                if (skelShared == null) return;
                // The attack, the secondary attack and the AI's fighting numbers come from the
                // template; the ammo type is cleared.
                GameObject arrowProj = ranged ? (ammo?.m_shared?.m_attack?.m_attackProjectile
                                                 ?? at.m_attackProjectile) : null;
                // Speed is the weapon's projectile velocity, at least 20. With no attack it is 30.
                float vel = at != null ? Mathf.Max(at.m_projectileVel, 20f) : 30f;
                // The attacks are clones of the template's. If the template has no secondary
                // attack, the item keeps its own.
                sh.m_attack = skelShared.m_attack.Clone();
                sh.m_secondaryAttack = skelShared.m_secondaryAttack != null ? skelShared.m_secondaryAttack.Clone()
                    : sh.m_secondaryAttack;
                sh.m_itemType = skelShared.m_itemType;
                sh.m_animationState = skelShared.m_animationState;
                sh.m_aiAttackRange = skelShared.m_aiAttackRange;
                sh.m_aiAttackRangeMin = skelShared.m_aiAttackRangeMin;
                sh.m_aiAttackInterval = skelShared.m_aiAttackInterval;
                sh.m_aiAttackMaxAngle = skelShared.m_aiAttackMaxAngle;
                sh.m_aiTargetType = skelShared.m_aiTargetType;
                sh.m_aiWhenFlying = skelShared.m_aiWhenFlying;
                // An empty ammo type lets the spectre fire without any arrows in its inventory.
                sh.m_ammoType = "";
                // Minimum and maximum projectile speed are both set to vel, so every shot flies at
                // the same speed.
                if (ranged)
                {
                    // Keep the arrow the caster's ammo fires, else the bow's own projectile.
                    if (arrowProj != null) sh.m_attack.m_attackProjectile = arrowProj;
                    sh.m_attack.m_projectileVel = vel;
                    sh.m_attack.m_projectileVelMin = vel;
                }
            }

            /// <summary>
            /// The gear spec written on a spectre's ZDO; empty for any other character.
            /// </summary>
            public static string GearOf(Character c)
            {
                // Empty when the character has no valid view or no spec.
                return c?.m_nview == null || !c.m_nview.IsValid()
                    ? "" : c.m_nview.GetZDO().GetString(GearKey, "");
            }

            /// <summary>
            /// Builds the spectre prefab as each ZNetScene wakes, so it can be registered before
            /// anything spawns. Failures are logged and do not break the scene.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            static class Register
            {
                static bool Prepare() => true;

                static void Postfix(ZNetScene __instance)
                {
                    try { Ensure(__instance); }
                    catch (Exception e) { Plugin.Log?.LogError("Marksman spectre: " + e); }
                }
            }

            /// <summary>
            /// Keeps the spectre's look ghostly and its kit in step with the caster's gear spec.
            /// </summary>
            public sealed class Gear : MonoBehaviour
            {
                /// <summary>
                /// applied is the spec last put on this spectre. A different spec in the ZDO
                /// triggers Apply.
                /// </summary>
                string applied;
                /// <summary>
                /// next is the next once-a-second gear sync. nextLook is the next half-second
                /// refresh of the ghost look.
                /// </summary>
                float next;
                float nextLook;
                /// <summary>
                /// faded becomes true after the first pass at full alpha, which stops the per-frame
                /// material walk.
                /// </summary>
                bool faded;
                float born = -1f;
                /// <summary>
                /// Base alpha of each ghost material, captured the first time it is seen, so fading
                /// always scales from the original value.
                /// </summary>
                readonly Dictionary<Material, float> alphas = new Dictionary<Material, float>();

                /// <summary>
                /// Makes the next Update refresh the look and sync the gear at once.
                /// </summary>
                public void Now()
                {
                    next = 0f;
                    nextLook = 0f;
                }

                static Color Fade(Material m)
                {
                    if (m.HasProperty("_TintColor")) return m.GetColor("_TintColor");
                    if (m.HasProperty("_Color")) return m.GetColor("_Color");
                    return Color.white;
                }

                /// <summary>
                /// Caches on first read. Later reads return the stored alpha even after Paint has
                /// changed the material.
                /// </summary>
                float BaseAlpha(Material m)
                {
                    if (!alphas.TryGetValue(m, out float alpha))
                        alphas[m] = alpha = Fade(m).a;
                    return alpha;
                }

                /// <summary>
                /// Writes the tint colour if present, otherwise the main colour. Materials with
                /// neither are left alone.
                /// </summary>
                static void Paint(Material m, Color c)
                {
                    if (m.HasProperty("_TintColor"))
                    {
                        m.SetColor("_TintColor", c);
                        return;
                    }
                    if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                }

                /// <summary>
                /// Disables every renderer of the equipped helmet, chest, legs, shoulder and
                /// utility instances, so armour that counts for the kit stays invisible on the
                /// ghost.
                /// </summary>
                void HideArmour()
                {
                    void Off(GameObject go)
                    {
                        if (go == null) return;
                        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                            r.enabled = false;
                    }
                    // Without VisEquipment there is nothing to hide.
                    VisEquipment vis = GetComponent<VisEquipment>();
                    if (vis == null) return;
                    Off(vis.m_helmetItemInstance);
                    foreach (List<GameObject> list in new[] { vis.m_chestItemInstances, vis.m_legItemInstances,
                                                              vis.m_shoulderItemInstances, vis.m_utilityItemInstances })
                    {
                        if (list == null) continue;
                        foreach (GameObject go in list) Off(go);
                    }
                }

                /// <summary>
                /// Two jobs: keep the ghostly look, fading in over 0.8 s, and keep the kit matching
                /// the caster's current gear.
                /// </summary>
                void Update()
                {
                    // The fade clock starts at the first Update, not at spawn.
                    if (born < 0f) born = Time.time;
                    float fade = Mathf.Clamp01((Time.time - born) / 0.8f);
                    // Skipped on headless servers. Otherwise the look runs every 0.5 s, and every
                    // frame while still fading in.
                    if (!Env.Headless && (Time.time >= nextLook || fade < 1f))
                    {
                        if (Time.time >= nextLook)
                        {
                            // Refreshed regularly because newly equipped items need hiding and
                            // ghosting again.
                            nextLook = Time.time + 0.5f;
                            HideArmour();
                            PhantomGhosts.Ghostify(gameObject, 0.75f);
                        }
                        // Runs every frame of the fade-in, then once more at full alpha, after
                        // which faded stops it.
                        if (fade < 1f || !faded)
                        {
                            faded = fade >= 1f;
                            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                            {
                                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                                foreach (Material m in r.sharedMaterials)
                                {
                                    // Only materials whose names start with PT_GhostBody are
                                    // faded.
                                    if (m == null || !m.name.StartsWith("PT_GhostBody")) continue;
                                    Color c = Fade(m);
                                    // For example, base alpha 0.6 at 0.4 s into the fade gives 0.6
                                    // × 0.5 = 0.3.
                                    c.a = BaseAlpha(m) * fade;
                                    Paint(m, c);
                                }
                            }
                        }
                    }

                    // Gear is checked at most once per second.
                    if (Time.time < next) return;
                    next = Time.time + 1f;
                    ZNetView nv = GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) return;
                    ZDO z = nv.GetZDO();
                    Player p = Player.m_localPlayer;
                    // On the peer that owns the spectre and is its keeper, the ZDO spec is
                    // rewritten whenever the caster's gear changes. An empty spec never overwrites
                    // a stored one.
                    if (p != null && nv.IsOwner() && z.GetLong("pt_minion_keeper", 0L) == p.GetPlayerID())
                    {
                        string current = SpecOf(p);
                        // The write happens only when the spec differs, so an unchanged kit causes
                        // no ZDO traffic.
                        if (current.Length > 0 && current != z.GetString(GearKey, ""))
                            z.Set(GearKey, current);
                    }
                    // Only the owner applies the kit. Losing ownership forgets the applied spec,
                    // so regaining it reapplies in full.
                    if (!nv.IsOwner())
                    {
                        applied = null;
                        return;
                    }
                    // Apply runs only when the stored spec changed since the last application.
                    string spec = z.GetString(GearKey, "");
                    if (spec.Length == 0 || spec == applied) return;
                    applied = spec;
                    try
                    {
                        Apply(GetComponent<Humanoid>(), spec);
                        // Resetting nextLook makes the next frame hide and ghost the freshly
                        // equipped items.
                        nextLook = 0f;
                    }
                    catch (Exception e) { Guard.Report("призрак-приспешник", e); }
                }
            }
        }

        // ------------------------------------------------------------- return volley

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        static class ReturnHit
        {
            /// <summary>
            /// Two patches share Projectile.OnHit. The prefix lets homing arrows pierce. The
            /// postfix starts a return when an original arrow first hits.
            /// </summary>
            static bool Prepare() => true;

            // A homing arrow pierces what it meets instead of stopping, until it arrives.
            [HarmonyPriority(Priority.First)]
            static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, out bool __state)
            {
                // __state records whether the projectile had already hit before this call. The
                // postfix then acts only on the hit that just happened.
                __state = __instance.m_didHit;
                // Ordinary projectiles, and homing arrows that are arriving, run the game's OnHit
                // normally.
                Homecoming home = __instance.GetComponent<Homecoming>();
                // A homing arrow still flying pierces instead. Returning false skips the game's
                // OnHit, so it neither stops nor drops an item.
                if (home == null || home.Arriving) return true;
                try { home.Pierce(collider, hitPoint); }
                catch (Exception e) { Guard.Report("возвратный залп", e); }
                // First priority runs this prefix ahead of the other OnHit prefixes.
                return false;
            }

            [HarmonyPriority(Priority.Last)]
            static void Postfix(Projectile __instance, Vector3 hitPoint, bool __state)
            {
                // Only the transition from not-hit to hit counts, and only on the projectile's
                // returnable original.
                if (__state || !__instance.m_didHit) return;
                Shot shot = __instance.GetComponent<Shot>();
                // Returned is set before Return runs, so a failure inside Return can never cause a
                // second attempt.
                if (shot == null || !shot.Origin || shot.Returned) return;
                shot.Returned = true;
                Return(__instance, hitPoint);
            }
        }

        // An original arrow that runs out of time returns as well.
        [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
        static class ReturnExpired
        {
            /// <summary>
            /// A returnable original that expires without hitting returns from where it is.
            /// </summary>
            static bool Prepare() => true;

            static void Prefix(Projectile __instance)
            {
                // Fires in the last fixed step of the projectile's life: remaining time positive,
                // but not more than one step. For example, 0.015 s left with 0.02 s steps.
                if (__instance.m_didHit || __instance.m_ttl <= 0f
                    || __instance.m_ttl - Time.fixedDeltaTime > 0f) return;
                Shot shot = __instance.GetComponent<Shot>();
                // Only the owner of the projectile's network object triggers the expiry return.
                if (shot == null || !shot.Origin || shot.Returned || __instance.m_nview == null
                    || !__instance.m_nview.IsOwner()) return;
                shot.Returned = true;
                Return(__instance, __instance.transform.position);
            }
        }

        /// <summary>Steers a returning arrow to its owner and damages enemies it passes.</summary>
        sealed class Homecoming : MonoBehaviour
        {
            /// <summary>
            /// The projectile it steers, the player it flies home to, and the constant speed.
            /// </summary>
            Projectile proj;
            Player owner;
            float speed;
            /// <summary>
            /// Set by Arrive. From then on the OnHit prefix lets the game handle the final hit, and
            /// FixedUpdate stops steering.
            /// </summary>
            public bool Arriving;
            /// <summary>
            /// Each enemy is pierced at most once per returning arrow.
            /// </summary>
            readonly HashSet<Character> pierced = new HashSet<Character>();

            public void Init(Projectile p, Player o, float s)
            {
                proj = p;
                owner = o;
                speed = s;
            }

            /// <summary>
            /// Only the owning peer steers. Copies elsewhere follow the synchronised object.
            /// </summary>
            void FixedUpdate()
            {
                if (Arriving || proj == null || proj.m_nview == null || !proj.m_nview.IsValid()
                    || !proj.m_nview.IsOwner()) return;
                // A missing or dead owner removes the arrow.
                if (owner == null || owner.IsDead())
                {
                    ZNetScene.instance?.Destroy(gameObject);
                    return;
                }
                // Within 1.3 m of the owner's centre the arrow arrives. Otherwise its velocity
                // points straight at them, at full speed, every step.
                Vector3 toOwner = owner.GetCenterPoint() - transform.position;
                if (toOwner.magnitude < 1.3f)
                {
                    Arrive();
                    return;
                }
                // Replacing the velocity each step makes the arrow follow a moving owner without
                // any turn limit.
                proj.m_vel = toOwner.normalized * speed;
            }

            /// <summary>
            /// Sets Arriving first so the OnHit prefix lets the game's OnHit run. The hit uses no
            /// collider, at the arrow's position, and nothing is dropped.
            /// </summary>
            void Arrive()
            {
                Arriving = true;
                Arrived++;
                proj.m_spawnItem = null;
                proj.m_respawnItemOnHit = false;
                Fx(Cue.ReturnArrive, transform.position, -proj.m_vel, 0.7f);
                // A failure in the hit is reported and the arrow is still removed afterwards.
                try { proj.OnHit(null, transform.position, false, Vector3.up); }
                catch (Exception e) { Guard.Report("возвратный залп", e); }
                // Removed only while its view is still valid. OnHit may already have destroyed it.
                if (proj != null && proj.m_nview != null && proj.m_nview.IsValid())
                    ZNetScene.instance?.Destroy(proj.gameObject);
            }

            /// <summary>
            /// Damages an enemy the returning arrow flies through, then lets it fly on.
            /// </summary>
            public void Pierce(Collider collider, Vector3 point)
            {
                if (collider == null || owner == null) return;
                GameObject hitObject = Projectile.FindHitObject(collider);
                Character target = hitObject != null ? hitObject.GetComponent<Character>() : null;
                // Skips the owner, the dead, non-enemies, and anyone this arrow already pierced.
                if (target == null || target == owner || target.IsDead()
                    || !BaseAI.IsEnemy(owner, target) || !pierced.Add(target)) return;

                // The pierce hit carries the arrow's damage, half its push, and the crit state
                // from CriticalHits. It is credited to the owner and trains no skill.
                HitData hit = new HitData
                {
                    m_hitCollider = collider,
                    m_damage = proj.m_damage.Clone(),
                    m_pushForce = proj.m_attackForce * 0.5f,
                    m_backstabBonus = proj.m_backstabBonus,
                    m_point = point,
                    m_dir = transform.forward,
                    m_statusEffectHash = proj.m_statusEffectHash,
                    m_dodgeable = proj.m_dodgeable,
                    m_blockable = proj.m_blockable,
                    m_ranged = true,
                    m_skill = proj.m_skill,
                    m_skillRaiseAmount = 0f,
                    m_hitType = HitData.HitType.PlayerHit
                };
                // return-share sets the pierce damage as a share of the arrow's. For example, 0.5
                // of an arrow's 40 deals 20. A negative share counts as 0.
                hit.m_damage.Modify(Mathf.Max(0f, Tunables.Of("marksman.return-share")));
                hit.SetAttacker(owner);
                CriticalHits.Inherit(proj, hit);
                // The combat meter tag is set only around this one Damage call. finally clears it
                // even if Damage throws.
                CombatMeter.Tag = "asc.marksman.return";
                try { target.Damage(hit); }
                finally { CombatMeter.Tag = null; }
                Fx(Cue.ReturnPierce, point, transform.forward, 0.7f);
                Pierced++;
                Link.Count("asc.marksman.return.pierce", 1L);
            }
        }

        // Logs bow and spectre hits that reach a creature's owner from another peer.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class ArrivedAtOwner
        {
            /// <summary>
            /// Logging only. It records damage that reaches this peer as owner of a creature, sent
            /// by another peer.
            /// </summary>
            static bool Prepare() => true;

            /// <summary>
            /// Runs before the game applies the damage. It reads the hit and never changes it.
            /// </summary>
            static void Prefix(Character __instance, long sender, HitData hit)
            {
                try
                {
                    // Ignores players, and creatures this peer does not own.
                    if (hit == null || __instance == null || __instance.IsPlayer() || __instance.m_nview == null
                        || !__instance.m_nview.IsOwner()) return;
                    // Only hits from another peer. Local hits and sender 0 are skipped.
                    if (sender == ZNet.GetUID() || sender == 0L) return;
                    Character attacker = hit.GetAttacker();
                    bool fromSpectre = attacker != null && Utils.GetPrefabName(attacker.gameObject) == Descend.Id;
                    // Logged when the hit uses the bow skill, comes from a Descend spectre, or
                    // comes from any non-player attacker.
                    if (hit.m_skill != Skills.SkillType.Bows && !fromSpectre
                        && (attacker == null || attacker.IsPlayer())) return;
                    HitData.DamageTypes dmg = hit.m_damage;
                    // An attacker id that does not resolve on this peer is logged as "not in this
                    // scene". No attacker at all is logged as "none".
                    string who = attacker != null
                        ? Utils.GetPrefabName(attacker.gameObject) + (attacker.IsTamed() ? " (tamed)" : "")
                          + " faction " + attacker.m_faction
                        : hit.HaveAttacker() ? "not in this scene" : "none";
                    Plugin.Log?.LogInfo(
                        string.Format("[Marksman net] at the owner of {0} (hp {1:0}): from peer {2}, attacker {3}",
                            Utils.GetPrefabName(__instance.gameObject), __instance.GetHealth(), sender, who)
                        + string.Format(", total {0:0.0} (pierce {1:0.0} slash {2:0.0} blunt {3:0.0}), ranged {4}, skill {5}, dodgeable {6}, blockable {7}",
                            dmg.GetTotalDamage(), dmg.m_pierce, dmg.m_slash, dmg.m_blunt, hit.m_ranged,
                            hit.m_skill, hit.m_dodgeable, hit.m_blockable));
                }
                catch
                {
                    // Diagnostics never interfere with damage.
                }
            }
        }

        /// <summary>
        /// On leaving the world the spectre ends without a cue and every ghost bow is destroyed.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class ExitWorld
        {
            static bool Prepare() => true;

            static void Prefix()
            {
                Spectre.End(null);
                GhostBow.Clear();
            }
        }

        // ------------------------------------------------------------------ arrow rain

        /// <summary>
        /// The secondary button charges a shot; the released arrows fly up as decoys and the
        /// shot's damage falls later as a spread of arrows inside the marked circle.
        /// </summary>
        public static class Rain
        {
            /// <summary>
            /// The rain machine: Idle, then Charging while the button is held, then Waiting while
            /// the released shot rises and the arrows fall. Waiting returns to Idle once the last
            /// impact has played.
            /// </summary>
            enum Phase
            {
                Idle = 0,
                Charging = 1,
                Waiting = 2
            }

            /// <summary>
            /// All rain state is static and belongs to the local player only. Other peers see the
            /// rain through cues.
            /// </summary>
            static Phase phase;
            static float chargeStart;
            static float chargeFor;
            static float landAt;
            static float nextAim;
            static Vector3 zoneAt;
            static float radius;
            static Attack shot;
            static HitData hd;
            /// <summary>
            /// count is the number of arrows that will fall. spawned is how many have fallen so
            /// far.
            /// </summary>
            static int count;
            static int spawned;
            /// <summary>
            /// The shot's arrow prefab, weapon, ammo and noise, kept so the falling arrows match
            /// the fired shot.
            /// </summary>
            static GameObject arrowPrefab;
            static ItemDrop.ItemData weapon;
            static ItemDrop.ItemData ammo;
            static float noise;
            /// <summary>
            /// Whether the secondary button was down in the previous step. Tick uses it to detect a
            /// fresh press.
            /// </summary>
            static bool held;
            /// <summary>
            /// decoysSent marks that the first claimed projectile set the decoy origin. decoysDue
            /// asks the next Waiting step to launch the decoys from there.
            /// </summary>
            static bool decoysSent;
            static bool decoysDue;
            static Vector3 decoyFrom;

            /// <summary>
            /// Counters and last values for tests. FirstHits and Spawns hold short descriptions of
            /// the first few hits and spawned arrows.
            /// </summary>
            public static int RainHits;
            public static int Starts;
            public static int Cancels;
            public static int Fallen;
            public static int LastCount;
            public static float LastShotDamage;
            public static float LastArrowDamage;
            public static Character LastAimOn;
            public static float LastDrop;
            public static string LastAimHit = "";

            /// <summary>
            /// Falling arrows still alive. Live prunes destroyed ones when read.
            /// </summary>
            static readonly List<Projectile> live = new List<Projectile>();
            /// <summary>
            /// Pending impact cues, as time and ground point. Impacts plays and removes each once
            /// its time passes.
            /// </summary>
            static readonly List<KeyValuePair<float, Vector3>> impacts = new List<KeyValuePair<float, Vector3>>();
            public static readonly List<string> FirstHits = new List<string>();
            public static readonly List<string> Spawns = new List<string>();
            static readonly int groundMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "terrain", "piece", "vehicle");
            static readonly int characterMask = LayerMask.GetMask(
                "character", "character_net", "character_ghost", "character_noenv", "hitbox");
            /// <summary>
            /// poses holds each player's SkyAim, created on first need. zones holds each player's
            /// circle and ring.
            /// </summary>
            static readonly Dictionary<long, SkyAim> poses = new Dictionary<long, SkyAim>();
            static readonly Dictionary<long, Mark> zones = new Dictionary<long, Mark>();

            public static bool Charging => phase == Phase.Charging;
            public static bool Locked => phase == Phase.Waiting;
            public static Vector3 ZoneAt => zoneAt;
            public static float Radius => radius;
            public static float ChargeSeconds => chargeFor;

            public static int Live
            {
                get
                {
                    // Destroyed arrows compare equal to null and are pruned before counting.
                    live.RemoveAll(x => x == null);
                    return live.Count;
                }
            }

            /// <summary>
            /// Charge time divided by the bow attack speed. For example, a 2 s charge at 1.25 speed
            /// takes 1.6 s. Both numbers are floored at 0.1, and a missing stat set counts as speed
            /// 1.
            /// </summary>
            public static float ChargeTime(StatSet s) =>
                Mathf.Max(0.1f, Tunables.Of("marksman.rain-charge"))
                / Mathf.Max(0.1f, s?.Apply(Stat.AttackSpeedPct, 1f,
                    Subjects.Of(new[] { Subject.Bows, Subject.Shooting, Subject.Attack })) ?? 1f);

            /// <summary>
            /// Radius is rain-radius times area, at least 0.5 m. For example, 4 m with +25% area
            /// gives 5 m.
            /// </summary>
            public static float RadiusOf(StatSet s) =>
                Mathf.Max(0.5f, Tunables.Of("marksman.rain-radius")
                    * Mathf.Max(0.1f, s?.Apply(Stat.AreaPct, 1f,
                        Subjects.Of(new[] { Subject.Bows, Subject.Area })) ?? 1f));

            /// <summary>
            /// Ammo is checked before charging, so a rain cannot start without arrows.
            /// </summary>
            static bool HaveAmmo(Player p, ItemDrop.ItemData bow)
            {
                string type = bow?.m_shared?.m_ammoType;
                // A weapon without an ammo type needs none.
                if (string.IsNullOrEmpty(type)) return true;
                // Equipped ammo of the right type still in the inventory is enough. Otherwise any
                // matching ammo in the inventory is.
                ItemDrop.ItemData current = p.GetAmmoItem();
                if (current?.m_shared != null && current.m_shared.m_ammoType == type
                    && p.GetInventory().ContainsItem(current)) return true;
                return p.GetInventory()?.GetAmmoItem(type, null) != null;
            }

            /// <summary>Where the rain would fall: the ground looked at, or under an enemy on the
            /// line of sight, clamped to the range.</summary>
            public static Vector3 AimPoint(Player p)
            {
                // Picks the circle centre from the player's view: the ground looked at, or an
                // enemy on the line of sight, kept within rain-range horizontally.
                Vector3 eye = p.GetEyePoint();
                Vector3 look = p.GetLookDir();
                float range = Mathf.Max(3f, Tunables.Of("marksman.rain-range"));
                // The ground ray reaches 20 m past the range, so ground slightly beyond the range
                // can still be found and is pulled back by the clamp.
                bool hitSomething = Physics.Raycast(eye, look, out RaycastHit hit, range + 20f, groundMask,
                                                    QueryTriggerInteraction.Ignore);
                // No hit: the floor under the point at full range. Ground flatter than about 60°
                // (normal y above 0.5): the hit point. A steeper face, such as a wall: the floor
                // under a point 0.3 m out from it.
                Vector3 point = !hitSomething ? Floor.Under(eye + look * range, 3f, 60f)
                    : hit.normal.y > 0.5f ? hit.point
                    : Floor.Under(hit.point + hit.normal * 0.3f, 1f, 30f);
                LastAimHit = hitSomething
                    ? hit.collider.name + " (layer " + LayerMask.LayerToName(hit.collider.gameObject.layer)
                      + ") at " + hit.point.ToString("F1")
                    : "nothing within range";

                // A thin sphere cast along the view, up to the ground hit or the range, finds
                // enemies in the line of sight. The nearest hostile non-player wins.
                RaycastHit[] along = Physics.SphereCastAll(eye, 0.15f, look,
                    (hitSomething ? hit.distance : range) + 0.2f, characterMask, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                Character target = null;
                foreach (RaycastHit h in along)
                {
                    Character c = h.collider != null ? h.collider.GetComponentInParent<Character>() : null;
                    if (c == null || c == p || c.IsDead() || c.IsPlayer() || !BaseAI.IsEnemy(p, c)
                        || h.distance >= best) continue;
                    best = h.distance;
                    target = c;
                }
                LastAimOn = target;
                // An enemy in view moves the circle under that enemy, ahead of any ground point.
                if (target != null)
                {
                    point = target.transform.position;
                    LastAimHit += "; aimed at " + Utils.GetPrefabName(target.gameObject) + ", the circle under it";
                }

                // The horizontal distance from the player is clamped to the range. The clamped
                // point is set onto the floor there.
                Vector3 flat = point - p.transform.position;
                flat.y = 0f;
                if (flat.magnitude > range)
                    point = Floor.Under(p.transform.position + flat.normalized * range, 3f, 60f);
                return point;
            }

            /// <summary>
            /// Called every fixed step for the local player from the Tick patch.
            /// </summary>
            public static void Tick(Player p, StatSet s)
            {
                // A fresh press is the button down now but not in the previous step. Holding the
                // button never restarts the rain.
                bool down = p.m_secondaryAttack || p.m_secondaryAttackHold;
                bool pressed = down && !held;
                held = down;
                ItemDrop.ItemData bow = p.GetCurrentWeapon();
                switch (phase)
                {
                    case Phase.Idle:
                        // A rain starts only from Idle with Arrow Rain, a bow, no attack, dodge,
                        // block or swimming, some stamina, and ammo.
                        if (pressed && s.Has(Stat.SkyVolley) && IsBow(bow) && !p.InAttack() && !p.InDodge()
                            && !p.IsBlocking() && !p.IsSwimming() && p.HaveStamina(0f) && HaveAmmo(p, bow))
                        {
                            Begin(p, s);
                            return;
                        }
                        break;

                    case Phase.Charging:
                    {
                        // Charging ends without a shot when the stat or bow is gone, or the player
                        // dodges, blocks, swims or staggers.
                        if (!s.Has(Stat.SkyVolley) || !IsBow(bow) || p.InDodge() || p.IsBlocking()
                            || p.IsSwimming() || p.IsStaggering())
                        {
                            Cancel(p);
                            return;
                        }
                        // Charging drains stamina per step at the bow's draw rate. Running out
                        // cancels the rain.
                        float cost = ProjectileMods.DrawStaminaPerSecond(p, bow) * Time.fixedDeltaTime;
                        if (cost > 0f)
                        {
                            if (!p.HaveStamina(cost))
                            {
                                Cancel(p);
                                return;
                            }
                            p.UseStamina(cost);
                        }
                        // The charge share drives the draw animation. When it reaches 1 the shot
                        // is loosed.
                        float charged = Mathf.Clamp01((Time.time - chargeStart) / chargeFor);
                        Pose(p, bow, true, charged);
                        zoneAt = AimPoint(p);
                        // The circle follows the aim every step. Other peers are told at most
                        // every 0.1 s.
                        if (Time.time >= nextAim)
                        {
                            nextAim = Time.time + 0.1f;
                            Fx(Cue.RainAim, zoneAt, Vector3.up, radius, p.GetPlayerID());
                        }
                        if (charged >= 1f)
                        {
                            Loose(p, bow);
                            return;
                        }
                        break;
                    }

                    case Phase.Waiting:
                    {
                        // The decoys go up once, from where the first claimed arrow was, on the
                        // first Waiting step after the claim.
                        if (decoysDue && arrowPrefab != null)
                        {
                            decoysDue = false;
                            // A third of the falling count, clamped to 4–10. For example, 12
                            // arrows give 4 decoys and 45 give 10.
                            int decoys = Mathf.Clamp(count / 3, 4, 10);
                            for (int i = 0; i < decoys; i++)
                            {
                                // Each decoy flies almost straight up at 42–55 m/s with no damage
                                // and no gravity, and expires after 1.2 s.
                                Vector3 up = (Vector3.up + UnityEngine.Random.insideUnitSphere * 0.18f).normalized;
                                Projectile decoy = Launch(arrowPrefab, p, decoyFrom + up * 0.4f,
                                    up * UnityEngine.Random.Range(42f, 55f), new HitData { m_ranged = true },
                                    weapon, ammo, 0f, TrailRain);
                                if (decoy == null) continue;
                                // Set after Launch because the RainUp tag is added only after
                                // Setup. The UpArrows postfix never sees the decoys, so their
                                // lifetime and gravity are set here.
                                decoy.m_ttl = 1.2f;
                                decoy.m_gravity = 0f;
                                decoy.gameObject.AddComponent<RainUp>();
                            }
                        }
                        // Nothing falls until the delay after the shot has passed.
                        if (Time.time < landAt) break;
                        // If the shot never delivered a projectile to Claim, there is nothing to
                        // drop. The circle is cancelled and the rain ends.
                        if (hd == null || arrowPrefab == null)
                        {
                            Fx(Cue.RainCancel, zoneAt, Vector3.up, 0f, p.GetPlayerID());
                            phase = Phase.Idle;
                            return;
                        }
                        // The landing sound plays once, before the first arrow falls.
                        if (spawned == 0) Fx(Cue.RainLand, zoneAt, Vector3.down, 1f);
                        float spread = Mathf.Max(0.05f, Tunables.Of("marksman.rain-spread"));
                        // Arrows are spread over rain-spread seconds. For example, 20 arrows over
                        // 1 s: 0.3 s in, ceil(6) = 6 have fallen.
                        int due = Mathf.Min(count, Mathf.CeilToInt(count * Mathf.Clamp01((Time.time - landAt) / spread)));
                        while (spawned < due)
                        {
                            Fall(p);
                            spawned++;
                        }
                        Impacts();
                        // The rain ends only when every arrow has fallen and every pending impact
                        // cue has played.
                        if (spawned >= count && impacts.Count == 0)
                        {
                            phase = Phase.Idle;
                            hd = null;
                            shot = null;
                        }
                        break;
                    }

                    default:
                        return;
                }
            }

            /// <summary>
            /// Holds or releases the bow's own draw animation and sets its draw percentage. Bows
            /// without a draw animation state are skipped.
            /// </summary>
            static void Pose(Player p, ItemDrop.ItemData bow, bool on, float drawn)
            {
                // The animation state name comes from the bow's attack.
                string state = bow?.m_shared?.m_attack?.m_drawAnimationState;
                if (string.IsNullOrEmpty(state) || p.m_zanim == null) return;
                p.m_zanim.SetBool(state, on);
                if (on) p.m_zanim.SetFloat("drawpercent", drawn);
            }

            /// <summary>
            /// Enters Charging. The game's own draw time is zeroed, and every field left from a
            /// previous rain is reset.
            /// </summary>
            static void Begin(Player p, StatSet s)
            {
                phase = Phase.Charging;
                Starts++;
                Link.Count("asc.marksman.rain.cast", 1L);
                // The game's draw is kept at zero. NoDrawWhileCharging also stops the game's draw
                // update while charging.
                p.m_attackDrawTime = 0f;
                chargeStart = Time.time;
                chargeFor = ChargeTime(s);
                radius = RadiusOf(s);
                zoneAt = AimPoint(p);
                nextAim = Time.time + 0.1f;
                hd = null;
                shot = null;
                spawned = 0;
                count = 0;
                FirstHits.Clear();
                Spawns.Clear();
                decoysSent = false;
                decoysDue = false;
                impacts.Clear();
                // The circle stays visible for the charge plus the fall delay.
                float shown = chargeFor + Mathf.Max(0f, Tunables.Of("marksman.rain-delay"));
                Fx(Cue.RainZone, zoneAt, Vector3.up, radius, p.GetPlayerID(), "", shown);
                TimedStatus.Show("MarksmanRain", "Arrow Rain",
                    "Aim at the ground: the arrows will fall in the green circle.",
                    "v2m:v2-archer", chargeFor, false, null, false, false, null);
            }

            /// <summary>
            /// Only a rain that is still charging can be cancelled. One that is already falling
            /// runs to the end.
            /// </summary>
            public static void Cancel(Player p)
            {
                // Tick calls this on death, so it must be harmless outside Charging.
                if (phase != Phase.Charging) return;
                phase = Phase.Idle;
                Cancels++;
                Link.Count("asc.marksman.rain.cancel", 1L);
                if (p != null)
                {
                    Pose(p, p.GetCurrentWeapon(), false, 0f);
                    Fx(Cue.RainCancel, zoneAt, Vector3.up, 0f, p.GetPlayerID());
                }
                TimedStatus.Hide("MarksmanRain");
            }

            /// <summary>Fires the charged shot through the ordinary attack.</summary>
            static void Loose(Player p, ItemDrop.ItemData bow)
            {
                // The shot goes through the normal StartAttack with the draw time at 999 s, so the
                // game treats the bow as fully drawn. The draw time is then cleared.
                p.m_attackDrawTime = 999f;
                bool started = p.StartAttack(null, false);
                p.m_attackDrawTime = 0f;
                Pose(p, bow, false, 0f);
                TimedStatus.Hide("MarksmanRain");
                // If the attack did not start, the phase is set back to Charging so that Cancel,
                // which only acts in Charging, cleans up the pose, cue and counters.
                if (!started || p.m_currentAttack == null)
                {
                    // StartAttack ran with the phase still Charging. Until this point the phase
                    // has not moved to Waiting.
                    phase = Phase.Charging;
                    Cancel(p);
                    return;
                }
                // Recording the attack and entering Waiting lets Claim recognise this attack's
                // projectiles when their Setup runs.
                shot = p.m_currentAttack;
                phase = Phase.Waiting;
                // The arrows start falling rain-delay seconds after the shot.
                landAt = Time.time + Mathf.Max(0f, Tunables.Of("marksman.rain-delay"));
                Fx(Cue.RainAim, zoneAt, Vector3.up, radius, p.GetPlayerID());
                Fx(Cue.RainUp, Muzzle(p), Vector3.up, 1f, p.GetPlayerID());
            }

            /// <summary>
            /// Takes over the charged shot's projectiles: the first one records the hit, every
            /// one loses its damage and flies straight up.
            /// </summary>
            internal static bool Claim(Projectile proj, Character owner, HitData hitData, ref Vector3 velocity)
            {
                // Claims only projectiles of the recorded rain attack while Waiting. Everything
                // else returns false and goes through normal Setup handling.
                Humanoid h = owner as Humanoid;
                if (shot == null || phase != Phase.Waiting || h == null || h.m_currentAttack != shot)
                    return false;

                // The first projectile fixes the rain: it clones the hit and crit budget and fixes
                // the count, prefab, weapon, ammo and noise.
                if (hd == null)
                {
                    hd = hitData.Clone();
                    CriticalHits.CopyBudget(hitData, hd);
                    // The count is projectiles times rain-count, capped at rain-max. For example,
                    // one arrow with rain-count 12 and cap 30 gives 12, and three arrows give 36,
                    // capped to 30.
                    count = Mathf.Clamp(
                        Mathf.Max(1, shot.m_projectiles) * Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("marksman.rain-count"))),
                        1, Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("marksman.rain-max"))));
                    LastCount = count;
                    LastShotDamage = hd.m_damage.GetTotalDamage();
                    arrowPrefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(proj.gameObject));
                    weapon = shot.m_weapon;
                    ammo = shot.m_ammoItem;
                    noise = proj.m_hitNoise;
                }
                // Every claimed projectile keeps flying but deals no damage. The damage falls with
                // the rain instead.
                hitData.m_damage = default(HitData.DamageTypes);
                // The decoys are scheduled from the first claimed projectile's position only.
                if (!decoysSent)
                {
                    decoysSent = true;
                    decoyFrom = proj.transform.position;
                    decoysDue = true;
                }
                Vector3 up = (Vector3.up + UnityEngine.Random.insideUnitSphere * 0.1f).normalized;
                // Sent up, within about 6° of vertical, at no less than 40 m/s.
                velocity = up * Mathf.Max(40f, velocity.magnitude);
                // Added before the game's Setup runs, so the UpArrows postfix neutralises this
                // projectile once Setup finishes.
                proj.gameObject.AddComponent<RainUp>();
                return true;
            }

            /// <summary>Drops one arrow at a random point inside the circle.</summary>
            static void Fall(Player p)
            {
                // A uniformly random point inside the circle, set onto the floor nearby.
                Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
                Vector3 ground = Floor.Under(zoneAt + new Vector3(offset.x, 0f, offset.y), 3f, 8f);
                // A floor found more than 6 m below the circle centre is discarded, and the
                // centre's height is used instead.
                if (ground.y < zoneAt.y - 6f) ground.y = zoneAt.y;
                // Falls almost straight down, with up to 0.12 of sideways tilt on each axis.
                Vector3 down = (Vector3.down + new Vector3(UnityEngine.Random.Range(-0.12f, 0.12f), 0f,
                                                           UnityEngine.Random.Range(-0.12f, 0.12f))).normalized;
                // Starts Drop metres back along the fall direction, so it lands at the chosen
                // point.
                float drop = Drop(ground, down);
                LastDrop = drop;
                Vector3 from = ground - down * drop;

                // Each arrow gets its own clone of the stored hit and crit budget, scaled by
                // rain-damage, training nothing and credited to the player.
                HitData hit = hd.Clone();
                CriticalHits.CopyBudget(hd, hit);
                // A negative rain-damage counts as 0.
                hit.m_damage.Modify(Mathf.Max(0f, Tunables.Of("marksman.rain-damage")));
                hit.m_skillRaiseAmount = 0f;
                hit.m_ranged = true;
                hit.SetAttacker(p);
                float fallSpeed = Mathf.Max(10f, Tunables.Of("marksman.rain-fall-speed"));
                Projectile arrow = Launch(arrowPrefab, p, from, down * fallSpeed, hit, weapon, ammo, noise, TrailRain);
                if (arrow == null) return;

                // A pierce of 99 lets the falling arrow pass through any number of targets.
                ProjMods mods = arrow.GetComponent<ProjMods>();
                if (mods != null) mods.Pierce = 99;
                arrow.m_stayTTL = Mathf.Max(0.5f, Tunables.Of("marksman.rain-stay"));
                // The stay time is at least 0.5 s. The total lifetime is 3 s.
                arrow.m_ttl = 3f;
                // Only every fourth arrow keeps its hit effects.
                if (spawned % 4 != 0) arrow.m_hitEffects = new EffectList();
                arrow.gameObject.AddComponent<RainFall>();

                // The first six arrows are described for tests.
                if (Spawns.Count < 6)
                {
                    Renderer r = arrow.GetComponentInChildren<Renderer>(true);
                    string look = r != null
                        ? r.name + " " + r.enabled + " "
                          + (r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "-")
                        : "none";
                    Spawns.Add(string.Format(
                        "at {0} -> {1} ({2:0.0} m from centre), vel {3}, layer {4}, renderer {5}, owner {6}, damage {7:0.0}",
                        from.ToString("F1"), ground.ToString("F1"),
                        Vector3.Distance(new Vector3(ground.x, 0f, ground.z), new Vector3(zoneAt.x, 0f, zoneAt.z)),
                        arrow.m_vel.ToString("F0"), LayerMask.LayerToName(arrow.gameObject.layer), look,
                        arrow.m_owner != null ? arrow.m_owner.name : "none", arrow.m_damage.GetTotalDamage()));
                }

                // The impact cue is timed for when the arrow should reach the ground. For example,
                // a 24 m drop at 40 m/s plays it 0.6 s later.
                impacts.Add(new KeyValuePair<float, Vector3>(Time.time + drop / fallSpeed, ground));
                live.Add(arrow);
                Fallen++;
                LastArrowDamage = hit.m_damage.GetTotalDamage();
            }

            /// <summary>How far above the target an arrow starts along the direction, kept under a roof.</summary>
            internal static float Drop(Vector3 target, Vector3 dir)
            {
                // The steepness is never below 0.5, so a shallow direction cannot make the drop
                // unbounded.
                float steep = Mathf.Max(0.5f, -dir.y);
                // Looks for a roof within the normal drop height above the target.
                float? roof = Floor.Roof(target, 24f * steep + 0.5f);
                // Without a roof the drop is 24 m vertically. Under a roof it starts 0.4 m below
                // it, but never less than 1.5 m up. The vertical height is then divided by the
                // steepness to give a distance along the direction. For example, a roof 10 m up
                // with a vertical fall gives 9.6 m.
                return (roof.HasValue ? Mathf.Max(1.5f, roof.Value - target.y - 0.4f) : 24f * steep) / steep;
            }

            /// <summary>
            /// Returns the player's SkyAim. With make, one is found or added on that player's
            /// object, if they are loaded.
            /// </summary>
            static SkyAim PoseOf(long player, bool make)
            {
                // A destroyed SkyAim compares equal to null and is replaced.
                if (poses.TryGetValue(player, out SkyAim aim) && aim != null) return aim;
                if (!make) return null;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.GetPlayerID() != player) continue;
                    aim = p.GetComponent<SkyAim>() ?? p.gameObject.AddComponent<SkyAim>();
                    poses[player] = aim;
                    return aim;
                }
                return null;
            }

            /// <summary>
            /// Starts the lean. It lasts the shown seconds, at least 0.3 s, and clears any pending
            /// release.
            /// </summary>
            static void PoseOn(long player, float seconds)
            {
                SkyAim aim = PoseOf(player, true);
                if (aim == null) return;
                aim.Want = 1f;
                aim.Until = Time.time + Mathf.Max(0.3f, seconds);
                aim.OffAt = -1f;
            }

            /// <summary>
            /// Release from the RainUp cue. The lean ends 0.25 s after the shot.
            /// </summary>
            internal static void PoseRelease(long player)
            {
                SkyAim aim = PoseOf(player, false);
                // Only an existing pose is released. A missing one is not created.
                if (aim != null) aim.OffAt = Time.time + 0.25f;
            }

            /// <summary>
            /// Cancel drops the lean at once, with no easing.
            /// </summary>
            static void PoseOff(long player)
            {
                SkyAim aim = PoseOf(player, false);
                if (aim == null) return;
                aim.Want = 0f;
                aim.Weight = 0f;
            }

            /// <summary>
            /// Readouts for tests. Without a pose they return 0 or identity.
            /// </summary>
            public static float PoseWeight(long player)
            {
                SkyAim aim = PoseOf(player, false);
                return aim != null ? aim.Weight : 0f;
            }

            public static Quaternion ChestOf(long player)
            {
                SkyAim aim = PoseOf(player, false);
                return aim != null ? aim.ChestLocal : Quaternion.identity;
            }

            public static Quaternion ChestRawOf(long player)
            {
                SkyAim aim = PoseOf(player, false);
                return aim != null ? aim.ChestRaw : Quaternion.identity;
            }

            /// <summary>
            /// Text for tests: whether the chest was freshly animated, its rotation before and
            /// after the lean, and the look target.
            /// </summary>
            public static string PoseFrame(long player)
            {
                SkyAim aim = PoseOf(player, false);
                if (aim == null) return "no pose";
                CharacterAnimEvent anim = aim.GetComponentInChildren<CharacterAnimEvent>();
                return string.Format("posed anew {0}, chest before {1}, after {2}, look target {3}",
                    aim.Fresh, aim.ChestBefore.eulerAngles.ToString("F0"), aim.ChestLocal.eulerAngles.ToString("F0"),
                    anim != null && anim.m_lookAt != null ? anim.m_lookAt.position.ToString("F0") : "game's own");
            }

            /// <summary>
            /// Walks backwards, so removing an entry does not skip the next one.
            /// </summary>
            static void Impacts()
            {
                // Impacts whose time has come play and are removed. Later ones wait.
                for (int i = impacts.Count - 1; i >= 0; i--)
                {
                    if (Time.time < impacts[i].Key) continue;
                    Fx(Cue.RainImpact, impacts[i].Value, Vector3.up, 0.6f);
                    impacts.RemoveAt(i);
                }
            }

            /// <summary>
            /// Text for tests describing the telegraph and ring of a player's circle.
            /// </summary>
            public static string DescribeZone(long player)
            {
                if (!zones.TryGetValue(player, out Mark mark)) return "no circle";
                string telegraph;
                if (mark.T == null)
                {
                    telegraph = "no danger circle (shader missing?)";
                }
                else
                {
                    MeshRenderer mr = mark.T.GetComponent<MeshRenderer>();
                    string renderer = mr != null
                        ? mr.enabled + " "
                          + (mr.sharedMaterial != null && mr.sharedMaterial.shader != null
                              ? mr.sharedMaterial.shader.name + " supported " + mr.sharedMaterial.shader.isSupported
                              : "no material")
                          + " tris " + mark.T.Triangles
                        : "none";
                    telegraph = string.Format("danger circle active {0}, at {1}, radius {2:0.0}, renderer {3}",
                        mark.T.gameObject.activeSelf, mark.T.transform.position.ToString("F1"), mark.T.Radius, renderer);
                }
                string ring = mark.Ring != null
                    ? "ring at " + mark.Ring.transform.position.ToString("F1") + ", " + mark.Ring.Describe()
                    : "no ring";
                return telegraph + "; " + ring;
            }

            /// <summary>
            /// True while the circle's time, plus 0.5 s, has not passed and either its active
            /// telegraph or its ring exists.
            /// </summary>
            public static bool ZoneShown(long player) =>
                zones.TryGetValue(player, out Mark mark) && Time.time < mark.Until + 0.5f
                && ((mark.T != null && mark.T.gameObject.activeSelf) || mark.Ring != null);

            /// <summary>
            /// The ring's position, or the telegraph's when there is no ring. Zero when nothing is
            /// shown.
            /// </summary>
            public static Vector3 ZoneShownAt(long player)
            {
                if (!ZoneShown(player)) return Vector3.zero;
                Mark mark = zones[player];
                return mark.Ring != null ? mark.Ring.transform.position : mark.T.transform.position;
            }

            /// <summary>Shows, moves or removes a player's rain circle.</summary>
            internal static void Zone(Cue cue, long player, Vector3 at, float size, float value)
            {
                // Runs on every peer from the circle cues. Headless servers and player id 0 do
                // nothing.
                if (Env.Headless || player == 0L) return;
                zones.TryGetValue(player, out Mark mark);
                // A telegraph counts as live only while active and within its time. A ring counts
                // while it exists.
                bool telegraphLive = mark != null && mark.T != null && mark.T.gameObject.activeSelf && Time.time < mark.Until;
                bool ringLive = mark != null && mark.Ring != null;

                // RainZone starts a new circle: it poses the player, replaces any old telegraph
                // and ring, and stores them for value seconds.
                if (cue == Cue.RainZone)
                {
                    PoseOn(player, value);
                    if (telegraphLive) mark.T.Release();
                    if (ringLive) UnityEngine.Object.Destroy(mark.Ring.gameObject);
                    // The danger circle winds up over value seconds, at least 0.1 s, with at least
                    // a 0.5 m radius, then is tinted green.
                    GroundTelegraph telegraph = GroundTelegraph.Windup(at, Mathf.Max(0.5f, size),
                        Mathf.Max(0.1f, value), DangerTheme.Poison, 0f, null);
                    if (telegraph != null) telegraph.Tint(new Color(0.4f, 0.74f, 0.28f));
                    zones[player] = new Mark
                    {
                        T = telegraph,
                        Until = Time.time + value,
                        Ring = Ring.Make(at, Mathf.Max(0.5f, size), value)
                    };
                }
                else if (cue == Cue.RainAim)
                {
                    // RainAim only moves the current circle. It never creates one.
                    if (telegraphLive) mark.T.MoveTo(at);
                    if (ringLive) mark.Ring.MoveTo(at);
                }
                else if (cue == Cue.RainCancel)
                {
                    // RainCancel removes the circle and drops the pose. A rain that finishes
                    // normally sends no cancel, and its circle simply expires.
                    if (telegraphLive) mark.T.Release();
                    if (ringLive) UnityEngine.Object.Destroy(mark.Ring.gameObject);
                    zones.Remove(player);
                    PoseOff(player);
                }
            }

            /// <summary>Tags an arrow falling in the rain.</summary>
            public sealed class RainFall : MonoBehaviour
            {
            }

            /// <summary>Tags an arrow flying up as a decoy.</summary>
            public sealed class RainUp : MonoBehaviour
            {
            }

            /// <summary>
            /// After the game's Setup, any projectile tagged RainUp loses its item drop, lives 1.2
            /// s, ignores gravity and gets the rain trail.
            /// </summary>
            [HarmonyPatch(typeof(Projectile), "Setup")]
            static class UpArrows
            {
                static bool Prepare() => true;

                [HarmonyPriority(Priority.Last)]
                static void Postfix(Projectile __instance, bool __runOriginal)
                {
                    // Skipped when an earlier prefix prevented the original Setup.
                    if (!__runOriginal || __instance.GetComponent<RainUp>() == null) return;
                    __instance.m_spawnItem = null;
                    __instance.m_respawnItemOnHit = false;
                    __instance.m_ttl = 1.2f;
                    __instance.m_gravity = 0f;
                    MarkTrail(__instance, TrailRain);
                }
            }

            /// <summary>
            /// While charging, the local player's bow-draw update is skipped, so the game neither
            /// draws nor releases during the charge.
            /// </summary>
            [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
            static class NoDrawWhileCharging
            {
                static bool Prepare() => true;

                /// <summary>
                /// First priority runs this prefix before the other prefixes on the bow-draw
                /// update.
                /// </summary>
                [HarmonyPriority(Priority.First)]
                static bool Prefix(Player __instance) =>
                    __instance != Player.m_localPlayer || phase != Phase.Charging;
            }

            /// <summary>A pulsing line ring on the ground around the rain circle.</summary>
            public sealed class Ring : MonoBehaviour
            {
                /// <summary>
                /// The ring has 64 points; both lines float 0.35 m above the ground.
                /// </summary>
                const int Segments = 64;
                const float Above = 0.35f;

                LineRenderer line;
                LineRenderer glow;
                float radius;
                float until;
                float born;
                static Material mat;

                /// <summary>
                /// Builds the ring and its inner glow. Returns null on a headless server or when no
                /// shader is found.
                /// </summary>
                public static Ring Make(Vector3 at, float radius, float seconds)
                {
                    if (Env.Headless) return null;
                    if (mat == null)
                    {
                        Shader sh = GameShaders.Find(new[] { "Sprites/Default",
                            "Legacy Shaders/Particles/Alpha Blended" });
                        if (sh == null) return null;
                        mat = new Material(sh) { name = "PT_MarksmanRainRing" };
                    }
                    GameObject go = new GameObject("PT_MarksmanRainRing");
                    Ring ring = go.AddComponent<Ring>();
                    ring.radius = radius;
                    ring.until = Time.time + seconds;
                    ring.born = Time.time;
                    // The edge line is 0.26 wide. The glow line is 0.9 wide on a child object,
                    // placed just inside the edge.
                    ring.line = Make(go, "Edge", 0.26f);
                    ring.glow = Make(new GameObject("Glow"), "Glow", 0.9f);
                    ring.glow.transform.SetParent(go.transform, false);
                    ring.MoveTo(at);
                    return ring;
                }

                /// <summary>
                /// Both lines are closed loops in world space, so MoveTo can set points directly on
                /// the terrain.
                /// </summary>
                static LineRenderer Make(GameObject go, string name, float width)
                {
                    LineRenderer lr = go.AddComponent<LineRenderer>();
                    lr.sharedMaterial = mat;
                    lr.loop = true;
                    lr.useWorldSpace = true;
                    lr.positionCount = Segments;
                    lr.widthMultiplier = width;
                    lr.numCornerVertices = 2;
                    lr.shadowCastingMode = ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                    return lr;
                }

                /// <summary>
                /// Text for tests about the edge line.
                /// </summary>
                public string Describe()
                {
                    if (line == null) return "no line";
                    return string.Format("line enabled {0}, shader {1}, colour {2}, width {3:0.00}, bounds {4}",
                        line.enabled,
                        line.sharedMaterial != null && line.sharedMaterial.shader != null ? line.sharedMaterial.shader.name : "-",
                        line.startColor.ToString("F2"), line.widthMultiplier, line.bounds.size.ToString("F1"));
                }

                /// <summary>
                /// Each point is set onto the floor separately, so the ring follows uneven ground.
                /// The glow sits 0.45 m inside the edge, never closer than 0.2 m to the centre.
                /// </summary>
                public void MoveTo(Vector3 at)
                {
                    transform.position = at;
                    for (int i = 0; i < Segments; i++)
                    {
                        // Angles step by 2π/64 around the circle.
                        float angle = i * Mathf.PI * 2f / Segments;
                        Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                        Vector3 edge = Floor.Under(at + dir * radius, 3f, 8f);
                        Vector3 inner = Floor.Under(at + dir * Mathf.Max(0.2f, radius - 0.45f), 3f, 8f);
                        line.SetPosition(i, edge + Vector3.up * Above);
                        glow.SetPosition(i, inner + Vector3.up * Above * 0.8f);
                    }
                }

                /// <summary>
                /// Lives until its time plus 0.3 s. In the last 0.3 s its alpha falls linearly to
                /// 0.
                /// </summary>
                void Update()
                {
                    if (Time.time > until + 0.3f)
                    {
                        Destroy(gameObject);
                        return;
                    }
                    // progress runs from 0 at creation to 1 at the end time. The time span is
                    // floored at 0.1 s.
                    float progress = Mathf.Clamp01((Time.time - born) / Mathf.Max(0.1f, until - born));
                    // Before the end time, alpha pulses between 0.7 and 1.
                    float alpha = Time.time > until
                        ? 1f - (Time.time - until) / 0.3f
                        : 0.85f + 0.15f * Mathf.Sin(Time.time * 6f);
                    // The colour shifts from darker to lighter green as the rain nears, and the
                    // edge widens from 0.26 to 0.34.
                    Color c = Color.Lerp(new Color(0.46f, 0.82f, 0.32f), new Color(0.72f, 0.92f, 0.45f), progress);
                    c.a = Mathf.Clamp01(alpha);
                    line.startColor = c;
                    line.endColor = c;
                    Color g = c;
                    // The glow takes the same colour at 28% of the edge's alpha.
                    g.a *= 0.28f;
                    glow.startColor = g;
                    glow.endColor = g;
                    line.widthMultiplier = 0.26f + 0.08f * progress;
                }
            }

            /// <summary>Leans the archer's upper body and arms towards the sky while a rain charges.</summary>
            [DefaultExecutionOrder(32000)]
            public sealed class SkyAim : MonoBehaviour
            {
                /// <summary>
                /// At full weight each upper arm leans 55% of the pitch.
                /// </summary>
                const float ArmShare = 0.55f;

                /// <summary>
                /// The spine, chest and upper chest take 10%, 20% and 15% of the pitch. For
                /// example, a 60° pitch leans them by 6°, 12° and 9°, and each arm by 33°.
                /// </summary>
                static readonly HumanBodyBones[] back =
                    { HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest };
                static readonly float[] backShare = { 0.1f, 0.2f, 0.15f };
                static readonly HumanBodyBones[] arms =
                    { HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm };

                /// <summary>
                /// Want is the target weight (0 or 1). Weight eases toward it. Until and OffAt are
                /// times at which Want drops to 0.
                /// </summary>
                public float Want;
                public float Weight;
                public float Until;
                public float OffAt = -1f;
                /// <summary>
                /// Chest readouts in the character's frame for tests: after the lean, before it,
                /// and as last animated.
                /// </summary>
                public Quaternion ChestLocal;
                public Quaternion ChestBefore;
                public Quaternion ChestRaw;
                public bool Fresh;

                Animator anim;
                Character me;
                CharacterAnimEvent look;
                Transform sky;
                Transform hadLookAt;
                bool steering;
                readonly Dictionary<Transform, Quaternion> leftAt = new Dictionary<Transform, Quaternion>();

                /// <summary>True when the animator has not rewritten the bone since our last lean.</summary>
                bool Untouched(Transform bone) =>
                    leftAt.TryGetValue(bone, out Quaternion left) && Quaternion.Angle(left, bone.localRotation) < 0.01f;

                /// <summary>
                /// Adds the lean on top of the bone's current world rotation and records the
                /// result.
                /// </summary>
                void Lean(Transform bone, float degrees, Vector3 axis)
                {
                    if (bone == null) return;
                    // An untouched bone already carries the lean from a previous frame. Leaning it
                    // again would stack the rotation frame after frame.
                    if (Untouched(bone)) return;
                    bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
                    leftAt[bone] = bone.localRotation;
                }

                /// <summary>
                /// Finds the character, its animator and its animation event component once.
                /// </summary>
                void Awake()
                {
                    me = GetComponent<Character>();
                    anim = GetComponentInChildren<Animator>();
                    look = GetComponentInChildren<CharacterAnimEvent>();
                }

                /// <summary>
                /// The look target object belongs to this component and is destroyed with it.
                /// </summary>
                void OnDestroy()
                {
                    if (sky != null) Destroy(sky.gameObject);
                }

                /// <summary>
                /// Runs late so the lean is applied on top of the pose the animator produced this
                /// frame.
                /// </summary>
                void LateUpdate()
                {
                    // A pending release, the end time, or the owner's death all set Want to 0.
                    if (OffAt >= 0f && Time.time >= OffAt)
                    {
                        Want = 0f;
                        OffAt = -1f;
                    }
                    if (Time.time > Until) Want = 0f;
                    if (me == null || me.IsDead()) Want = 0f;

                    // Weight moves at 5 per second, so the lean takes 0.2 s to come on or go off.
                    Weight = Mathf.MoveTowards(Weight, Want, Time.deltaTime / 0.2f);
                    // Pitch is rain-pitch clamped to 0–85°, scaled by Weight.
                    float pitch = Mathf.Clamp(Tunables.Of("marksman.rain-pitch"), 0f, 85f) * Weight;
                    // The character's horizontal forward. A vertical forward falls back to world
                    // forward.
                    Vector3 forward = transform.forward;
                    forward.y = 0f;
                    if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
                    forward.Normalize();

                    // Only the owner of the character steers its look target. Other peers' copies
                    // keep whatever look target they receive.
                    if (look != null && me != null && me.m_nview != null && me.m_nview.IsValid() && me.m_nview.IsOwner())
                    {
                        if (Weight > 0.001f)
                        {
                            // While leaning, the look target is a point 60 m away along the
                            // pitched forward direction, from 1.6 m above the feet. The previous
                            // target is kept.
                            if (sky == null) sky = new GameObject("PT_MarksmanSky").transform;
                            if (!steering)
                            {
                                hadLookAt = look.m_lookAt;
                                steering = true;
                            }
                            float rad = Mathf.Clamp(Tunables.Of("marksman.rain-pitch"), 0f, 85f) * Mathf.Deg2Rad;
                            sky.position = transform.position + Vector3.up * 1.6f
                                + (forward * Mathf.Cos(rad) + Vector3.up * Mathf.Sin(rad)) * 60f;
                            // Reassigned every frame while leaning, so the point follows the
                            // character.
                            look.m_lookAt = sky;
                        }
                        else if (steering)
                        {
                            // When the lean ends, the look target saved when steering began is
                            // restored.
                            look.m_lookAt = hadLookAt;
                            steering = false;
                        }
                    }

                    // Without weight or a humanoid rig nothing leans, and the records of leaned
                    // bones are cleared. The next lean then starts fresh.
                    if (Weight <= 0.001f || anim == null || !anim.isHuman)
                    {
                        leftAt.Clear();
                        return;
                    }

                    // The lean turns about the character's sideways axis.
                    Vector3 axis = Vector3.Cross(forward, Vector3.up).normalized;
                    // Uses the upper chest, or the chest if there is none.
                    Transform chest = anim.GetBoneTransform(HumanBodyBones.UpperChest)
                        ?? anim.GetBoneTransform(HumanBodyBones.Chest);
                    // Fresh means the animator rewrote the chest this frame. Only then is the raw
                    // chest pose recorded.
                    Fresh = chest != null && !Untouched(chest);
                    if (chest != null)
                    {
                        ChestBefore = Quaternion.Inverse(transform.rotation) * chest.rotation;
                        if (Fresh) ChestRaw = ChestBefore;
                    }
                    // The back bones lean first, then the arms.
                    for (int i = 0; i < back.Length; i++)
                        Lean(anim.GetBoneTransform(back[i]), pitch * backShare[i], axis);
                    foreach (HumanBodyBones bone in arms)
                        Lean(anim.GetBoneTransform(bone), pitch * ArmShare, axis);
                    // The chest after leaning, in the character's frame.
                    if (chest != null)
                        ChestLocal = Quaternion.Inverse(transform.rotation) * chest.rotation;
                }
            }

            /// <summary>
            /// Counts and describes the hits of falling rain arrows, after every other OnHit
            /// postfix.
            /// </summary>
            [HarmonyPatch(typeof(Projectile), "OnHit")]
            static class CountHits
            {
                static bool Prepare() => true;

                [HarmonyPriority(Priority.Last)]
                static void Postfix(Projectile __instance, Collider collider, bool __runOriginal)
                {
                    // Only arrows tagged RainFall are considered.
                    if (collider == null || __instance.GetComponent<RainFall>() == null) return;
                    GameObject hitObject = Projectile.FindHitObject(collider);
                    Character target = hitObject != null ? hitObject.GetComponent<Character>() : null;
                    // The first eight collisions are described whether or not the game's OnHit
                    // ran.
                    if (FirstHits.Count < 8)
                        FirstHits.Add(string.Format("{0} layer {1} at {2}, ran {3}, didHit {4}",
                            hitObject != null ? hitObject.name : collider.name,
                            LayerMask.LayerToName(collider.gameObject.layer),
                            __instance.transform.position.ToString("F1"), __runOriginal, __instance.m_didHit));
                    // A hit counts only when the game's OnHit ran, on a non-player that is not the
                    // arrow's owner.
                    if (!__runOriginal) return;
                    if (target != null && target != __instance.m_owner && !target.IsPlayer())
                    {
                        RainHits++;
                        Link.Count("asc.marksman.rain.hit", 1L);
                    }
                }
            }

            /// <summary>
            /// One player's circle visuals: the ground telegraph, its end time, and the ring.
            /// </summary>
            sealed class Mark
            {
                public GroundTelegraph T;
                public float Until;
                public Ring Ring;
            }
        }
    }
}
