/*
 * Spawns and shares short effect and sound bursts for spell events. Play packs a look kind, place,
 * direction, size, element, caster id, duration, target point and one spare value into a package
 * and sends it over a routed RPC. Each receiving client unpacks it in Show, drops it if it is too
 * far from the camera or repeats the last one, and runs any special handling for that look. It
 * then plays that look's steps from the recipe table through Steps. Longer-lived parts live in
 * components added to the caster (circling blades, a steel sheen, worn mead effects) or in
 * coroutines on one persistent Runner. A spawn-time patch warms up the named prefabs and pictures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UEObject = UnityEngine.Object;

namespace PassiveTree.Gems
{
    // Makes every spell read as what it does. Each look is a short list of steps, each one a
    // vanilla effect or sound, picked by name (first one found wins), then sized, tinted,
    // thinned and cut. Looks are sent to every client over a routed RPC.
    public static class SpellLooks
    {
        // WHICH LOOK - the kinds.
        public enum Look
        {
            /// <summary>
            /// Look is also the index into the Shown, lastAt and lastPos arrays, so members must
            /// stay in this order without gaps.
            /// </summary>
            VortexStart, VortexHit, VortexAdd, MagmaBurst, MagmaPatch, SteelStart, SteelHit,
            SteelBreak, EirCast, EirHit, UnbindRing, UnbindPuff, UnbindSound, MantleStart,
            MantleReturn, Streak, ShaftHit, Shatter, ShatterHit, LanceLaunch, LanceHit, LanceUndead,
            MireBloom, MirePool, MireSlowed, Wind, SparkFall, SparkHit, Rend, BloodBurst,
            CorpseGlow, CorpseBlast, BroodCall, Nova, NovaSpike, ShardsCast, MantleStrike,
            LanceFire, LanceThread, LanceStagger, MagmaGround, MantleUp, IceVolley, ShatterRing,
            /// <summary>
            /// Count is a sentinel, not a look. It sizes the per-look arrays, and Show rejects any
            /// received value outside 0..Count-1.
            /// </summary>
            ShatterBurst, MirePuff, MireSpread, ZapFan, Lifebloom, BloodBlast, BatCloud, IceSpread, Count,
        }
        // WHICH COLOUR.
        public enum Tone
        {
            /// <summary>
            /// None means "no element given". With None, a step marked Tint keeps its own colour,
            /// and Colour maps it to white.
            /// </summary>
            Physical, Fire, Frost, Lightning, Poison, Spirit, Bleeding, Steel, Wind, Nature, None
        }

        /// <summary>
        /// Fixed tints used by recipe and worn entries through Col or Colour. Steel is also read by
        /// the Vortex glint sparks.
        /// </summary>
        static readonly Color Steel = new Color(0.78f, 0.82f, 0.88f, 1f);
        static readonly Color Thorn = new Color(0.62f, 0.16f, 0.12f, 1f);
        static readonly Color Gust = new Color(0.88f, 0.93f, 1f, 1f);
        static readonly Color HealGreen = new Color(0.55f, 0.95f, 0.5f, 1f);
        static readonly Color Water = new Color(0.85f, 0.95f, 1f, 1f);
        /// <summary>
        /// Maps an element to its tint. Physical, Nature and None have no case and fall through to
        /// white.
        /// </summary>
        public static Color Colour(Tone t)
        {
            switch (t)
            {
                // Color32 bytes convert implicitly to a 0..1 Color, so 255 becomes 1 and 138
                // becomes about 0.54.
                case Tone.Fire: return new Color32(255, 138, 61, 255);
                case Tone.Frost: return new Color32(128, 201, 255, 255);
                case Tone.Lightning: return new Color32(219, 219, 255, 255);
                case Tone.Poison: return new Color32(150, 212, 89, 255);
                case Tone.Spirit: return new Color32(230, 247, 255, 255);
                case Tone.Bleeding: return new Color32(217, 69, 56, 255);
                case Tone.Steel: return new Color32(168, 173, 181, 255);
                case Tone.Wind: return new Color(0.95f, 0.97f, 1f, 1f);
            }
            return Color.white;
        }
        // The dominant element of a hit, for keying a look by what did the damage.
        public static Tone Largest(HitData.DamageTypes d)
        {
            // Picks the element with the highest total. The comparison is strictly greater, so
            // ties go to the element tried first, and a hit with no positive damage stays
            // Physical. Example: blunt 5, slash 3 and fire 7 give physical 8, which beats fire 7.
            float best = 0f; Tone t = Tone.Physical;
            void Try(float v, Tone k) { if (v > best) { best = v; t = k; } }
            // Blunt, slash and pierce are summed and compete as one Physical value, while each
            // other element competes on its own.
            Try(d.m_blunt + d.m_slash + d.m_pierce, Tone.Physical); Try(d.m_fire, Tone.Fire);
            Try(d.m_frost, Tone.Frost); Try(d.m_lightning, Tone.Lightning); Try(d.m_poison, Tone.Poison);
            Try(d.m_spirit, Tone.Spirit);
            return t;
        }

        // One step of a look: which entry, to what size, tinted or not, cut how early.
        internal sealed class Step
        {
            /// <summary>
            /// Candidate entries in priority order. A name starting with "sfx_" is handled as a
            /// sound, and any other name as a visual effect.
            /// </summary>
            public string[] Names;
            /// <summary>
            /// For visuals, this multiplies the cast size when the step is not area-fitted. For
            /// sounds, it becomes the volume factor.
            /// </summary>
            public float Scale = 1f;
            /// <summary>
            /// Tint takes the cast's element colour instead of Colour. It only applies when the
            /// cast carries a tone other than None.
            /// </summary>
            public bool Tint;
            /// <summary>
            /// Fit is honoured only when the look's first step is also Fit, and then only for the
            /// steps that set it.
            /// </summary>
            public bool Fit;
            /// <summary>
            /// Left at the default all-zero Color unless Col is called. Steps uses its zero alpha
            /// to mean "no fixed tint".
            /// </summary>
            public Color Colour;
            public float Gain = 1f;
            /// <summary>
            /// Zero means no early cut. A positive value is the time at which the effect starts its
            /// Tail fade.
            /// </summary>
            public float CutAt = 0f;
            public float Tail = 0.4f;
            /// <summary>
            /// Both factors default to 1. Steps only thins when either one is below 1.
            /// </summary>
            public float ThinCount = 1f;
            public float ThinLife = 1f;
            /// <summary>
            /// Default 1 means untouched. Steps dims only when this is below 1, so Dim(0f) is a
            /// real request.
            /// </summary>
            public float Light = 1f;
            public bool Picture;
            /// <summary>
            /// Natural size handed to AreaLook.Fit. Zero lets AreaLook work one out from the used
            /// name.
            /// </summary>
            public float Natural;
            /// <summary>
            /// A lasting step is kept for the cast's seconds instead of being cut early. For
            /// sounds, the object is destroyed after those seconds.
            /// </summary>
            public bool Lasting;
            /// <summary>
            /// Name fragments handed to VanillaLook.Drop. It is null unless Without is called.
            /// </summary>
            public string[] Drop;
            /// <summary>
            /// Fluent setters. Each sets its fields and returns the same Step, so recipe entries
            /// can chain them after S.
            /// </summary>
            public Step Col(Color c, float gain = 1f) { Colour = c; Gain = gain; return this; }
            public Step Glow(float gain) { Gain = gain; return this; }
            public Step Cut(float at, float tail = 0.4f) { CutAt = at; Tail = tail; return this; }
            /// <summary>
            /// Lasting takes priority over CutAt in Steps, so chaining both Cut and Last keeps only
            /// the Last timing.
            /// </summary>
            public Step Last(float tail = 0.5f) { Lasting = true; Tail = tail; return this; }
            public Step Thin(float count, float life = 1f) { ThinCount = count; ThinLife = life; return this; }
            public Step Dim(float k) { Light = k; return this; }
            public Step Pic() { Picture = true; return this; }
            public Step Nat(float m) { Natural = m; return this; }
            public Step Without(params string[] parts) { Drop = parts; return this; }
        }
        /// <summary>
        /// Short factory for a step with its names, scale, tint flag and fit flag. Every other
        /// field keeps its default until a setter is chained.
        /// </summary>
        internal static Step S(float scale, bool tint, bool fit, params string[] names)
        { return new Step { Names = names, Scale = scale, Tint = tint, Fit = fit }; }

        // THE TABLE. What each look is made of.
        static readonly Dictionary<Look, Step[]> recipes = new Dictionary<Look, Step[]>
        {
            { Look.VortexStart, new[] { S(0.6f, false, false, "sfx_fallenvalkyrie_attack_spin_charge", "sfx_battleaxe_swing_start") } },
            { Look.VortexHit,   new[] { S(0.5f, true, false, "vfx_HitSparks").Cut(0.15f, 0.25f), S(0.3f, false, false, "sfx_metal_shield_blocked", "sfx_metal_blocked") } },
            { Look.VortexAdd,   new[] { S(0.3f, false, false, "fx_fallenfalkyrie_spin").Col(Steel, 0.8f).Cut(0.25f, 0.25f).Thin(0.6f, 1f).Dim(0f)
                                            .Without("smoke", "Feather", "dust", "wisp") } },

            // MAGMA: fire burst, the lava splash on the ground, and its sounds. The patch is the
            // lava's own loop sound, kept for as long as the patch lasts.
            { Look.MagmaBurst,  new[] { S(1f, false, true, "fx_blobLava_explosion", "fx_fireball_staff_explosion").Nat(6f).Cut(0.35f, 0.6f).Thin(0.6f, 1f).Dim(0.4f),
                                        S(0.6f, false, false, "fx_lavasplash_medium"),
                                        S(1f, false, false, "sfx_blobLava_explosion", "sfx_fireball_explode") } },
            { Look.MagmaPatch,  new[] { S(0.4f, false, false, "sfx_magma_loop", "sfx_lava_loop").Last(0.6f) } },
            { Look.SteelStart,  new[] { S(1f, false, false, "fx_shield_start").Col(Steel, 1.1f).Cut(0.6f, 0.5f).Dim(0.3f),
                                        S(1f, false, false, "sfx_metal_shield_blocked", "sfx_metal_blocked") } },
            { Look.SteelHit,    new[] { S(0.5f, false, false, "fx_StaffShield_Hit").Col(Steel, 1.2f).Dim(0.3f),
                                        S(0.5f, false, false, "sfx_metal_shield_blocked_overlay", "sfx_metal_shield_blocked") } },
            { Look.SteelBreak,  new[] { S(0.45f, false, false, "fx_GoblinShieldBreak", "fx_StaffShield_Break").Col(Steel, 1.2f).Cut(0.3f, 0.5f).Dim(0.3f),
                                        S(0.6f, false, false, "sfx_ice_destroyed") } },
            { Look.EirCast,     new[] { S(1f, false, true, "DvergerStaffHeal_aoe", "shaman_heal_aoe").Pic().Nat(4f).Cut(0.9f, 0.8f).Dim(0.4f),
                                        S(1f, false, false, "sfx_dverger_heal_start") } },
            { Look.EirHit,      new[] { S(0.45f, false, false, "shaman_heal_aoe", "vfx_Potion_health_medium").Pic().Cut(0.5f, 0.6f).Dim(0.2f),
                                        S(1f, false, false, "sfx_dverger_heal_finish") } },
            // UNBIND: the game's own nova aoe, stretched.
            { Look.UnbindRing,  new[] { S(1f, false, true, "aspect_aoe_nova", "aoe_nova").Col(Water, 1.15f).Nat(8f).Cut(0.3f, 0.45f).Thin(0.7f, 0.6f).Dim(0.3f),
                                        S(0.7f, false, false, "sfx_Potion_health_medium", "sfx_dverger_heal_finish") } },
            // A one-off puff at the place of release.
            { Look.UnbindPuff,  new[] { S(0.5f, true, false, "vfx_greydwarf_death").Glow(1.1f).Cut(0.35f, 0.5f).Dim(0f) } },
            { Look.UnbindSound, new[] { S(0.4f, false, false, "sfx_demister_start", "sfx_dverger_heal_finish") } },
            { Look.MantleStart, new[] { S(0.3f, false, false, "fx_QueenPierceGround").Col(Thorn, 1.2f).Cut(0.35f, 0.4f),
                                        S(0.6f, false, false, "sfx_metal_shield_blocked", "sfx_metal_blocked") } },
            { Look.MantleReturn,new[] { S(0.4f, true, false, "fx_StaffShield_Hit", "vfx_HitSparks").Dim(0.3f),
                                        S(0.5f, false, false, "sfx_weapons_blood_impact", "sfx_metal_blocked") } },

            // PROJECTILES: one streak handed along the aim.
            { Look.Streak,     new[] { S(1.2f, true, false, "vfx_arbalest_fire").Glow(1.2f).Cut(0.15f, 0.35f).Dim(0f)
                                            .Without("smoke", "wave") } },
            { Look.ShaftHit,   new[] { S(0.4f, true, false, "fx_iceshard_hit", "vfx_HitSparks").Cut(0.2f, 0.3f),
                                        S(0.3f, false, false, "sfx_weapons_lightning_impact", "sfx_arrow_hit") } },
            { Look.Shatter,    new[] { S(0.4f, false, false, "vfx_BombBlob_explode_frost", "fx_iceshard_hit").Cut(0.3f, 0.5f),
                                        S(1f, false, false, "sfx_malicious_ice_break", "sfx_ice_destroyed") } },
            { Look.ShatterHit, new[] { S(1f, false, false, "fx_tendril_death").Col(Colour(Tone.Frost), 1.2f).Cut(0.3f, 0.6f)
                                            .Without("decal", "splat", "drop"),
                                       S(0.35f, false, false, "vfx_ice_destroyed"),
                                       S(1f, false, false, "sfx_ice_destroyed") } },
            { Look.LanceLaunch,new[] { S(0.9f, false, false, "vfx_ghost_spawn").Col(Colour(Tone.Spirit), 1.2f).Cut(0.25f, 0.4f).Dim(0.3f),
                                        S(1f, false, false, "sfx_ghost_attack", "sfx_wraith_attack") } },
            { Look.LanceHit,   new[] { S(1.5f, false, false, "vfx_ghost_hit", "vfx_HitSparks").Col(Colour(Tone.Spirit), 1.3f).Dim(0.3f),
                                        S(0.6f, false, false, "fx_backstab", "vfx_HitSparks").Col(Colour(Tone.Spirit), 1.1f).Dim(0f),
                                        S(0.4f, false, false, "sfx_wraith_attack", "sfx_ghost_attack") } },
            // A short, one-off vanish where an undead was struck.
            { Look.LanceUndead,new[] { S(0.3f, false, false, "vfx_wraith_death", "vfx_ghost_death").Cut(0.3f, 0.5f) } },
            { Look.MireBloom,  new[] { S(1f, false, true, "vfx_BombBlob_explode_poison").Cut(0.5f, 0.6f),
                                        S(1f, false, false, "sfx_blob_attack", "sfx_blob_alert") } },
            { Look.MirePool,   new[] { S(1f, false, true, "blob_aoe", "fx_tar_bubbles").Pic().Col(Colour(Tone.Poison), 1.6f).Nat(4.5f).Thin(0.6f, 1f).Last(0.6f),
                                        S(0.6f, false, false, "fx_tar_bubbles").Col(Colour(Tone.Poison), 1.2f).Last(0.5f).Thin(0.5f, 1f) } },
            { Look.MireSlowed, new[] { S(0.6f, false, false, "vfx_Tared", "vfx_poisonarrow_hit").Pic().Col(Colour(Tone.Poison), 1.1f).Cut(0.6f, 0.4f) } },
            { Look.Wind,       new[] { S(0.5f, false, false, "fx_WaterImpact_Big", "fx_eikthyr_forwardshockwave").Col(Gust, 1f).Cut(0.25f, 0.35f).Thin(0.6f, 0.6f).Dim(0f),
                                        S(0.4f, false, false, "sfx_frozenking_frozentwirl_wind", "sfx_dodge") } },
            // SPARK: the stomp is cut on its own lifetime, never left to run out.
            { Look.SparkFall,  new[] { S(1f, false, false, "fx_himminafl_hit", "fx_chainlightning_hit").Col(Colour(Tone.Lightning), 1.2f).Cut(0.35f, 0.3f).Dim(0.4f),
                                        S(0.25f, false, false, "fx_eikthyr_stomp").Col(Colour(Tone.Lightning), 1f).Cut(0.2f, 0.3f).Thin(0.5f, 0.6f).Dim(0.3f),
                                        S(0.3f, false, false, "sfx_eikthyr_attack", "sfx_lightning_hit") } },
            { Look.SparkHit,   new[] { S(1f, false, false, "fx_chainlightning_hit", "vfx_HitSparks"),
                                        S(0.6f, false, false, "sfx_weapons_lightning_chain", "sfx_lightning_hit") } },
            { Look.Rend,       new[] { S(1.1f, false, false, "fx_bloodweapon_hit").Cut(0.25f, 0.3f).Thin(0.7f, 0.7f).Dim(0.3f),
                                        S(2f, false, false, "vfx_BloodHit"),
                                        S(0.3f, false, false, "sfx_goblinking_beam", "sfx_axe_hit"),
                                        S(0.6f, false, false, "sfx_weapons_blood_impact", "sfx_axe_hit") } },
            // BLOODBURST: fx_QueenPierceGround tinted as blood, then the bursting finish.
            { Look.BloodBurst, new[] { S(1f, false, true, "fx_QueenPierceGround").Col(Colour(Tone.Bleeding), 1.1f).Nat(2.5f).Cut(0.35f, 0.45f),
                                        S(0.6f, false, false, "vfx_BloodDeath"),
                                        S(1f, false, false, "sfx_weapons_blood_impact"),
                                        S(0.3f, false, false, "sfx_HiveQueen_pierce", "sfx_seeker_attack") } },
            { Look.CorpseGlow, new[] { S(0.7f, false, false, "vfx_Burning").Pic().Cut(0.3f, 0.3f).Dim(0.5f) } },
            { Look.CorpseBlast,new[] { S(1f, false, true, "fx_fireball_staff_explosion", "fx_Fader_CorpseExplosion").Cut(0.4f, 0.6f).Dim(0.5f),
                                        S(0.5f, false, false, "sfx_fader_death_explosion", "sfx_fireball_explode") } },

            { Look.BroodCall,  new[] { S(0.5f, false, false, "vfx_spawn_small").Cut(0.4f, 0.5f),
                                        S(1f, false, false, "sfx_bat_idle", "sfx_bat_alert") } },
            { Look.Nova,       new[] { S(1f, false, true, "fx_DvergerMage_Ice_hit", "vfx_BombBlob_explode_frost").Nat(4f).Cut(0.4f, 0.7f).Dim(0.4f),
                                        S(1f, false, false, "sfx_dverger_ice_aoe_start", "sfx_dragon_coldball_explode") } },
            // One spike of the ring laid around a nova.
            { Look.NovaSpike,  new[] { S(0.45f, false, false, "fx_tendril_death").Col(Colour(Tone.Frost), 1.2f).Cut(0.25f, 0.5f)
                                            .Without("decal", "splat", "drop"),
                                       S(0.5f, false, false, "sfx_ice_destroyed") } },
            { Look.ShardsCast, new[] { S(0.35f, false, false, "fx_icicle_destruction").Cut(0.25f, 0.7f),
                                        S(0.8f, false, false, "fx_iceshard_launch").Without("smoke"),
                                        S(0.6f, false, false, "sfx_icestaff_start", "sfx_ice_destroyed") } },
            // MANTLE STRIKE: a counter-hit, shown where the return landed.
            { Look.MantleStrike, new[] { S(0.5f, true, false, "fx_bloodweapon_hit", "vfx_BloodHit").Cut(0.25f, 0.4f).Dim(0.3f) } },
        };

        // WORN looks: a vanilla mead effect kept on the caster for as long as the look lasts.
        static readonly Dictionary<Look, Wear> worn = new Dictionary<Look, Wear>
        {
            { Look.SteelStart, new Wear { Names = new[] { "vfx_MeadStrength", "vfx_LightFoot" }, Colour = new Color(0.62f, 0.74f, 0.95f, 1f), Gain = 1.6f, Scale = 1.3f, Height = 0.9f } },
            { Look.MantleStart, new Wear { Names = new[] { "vfx_MeadBzerker", "vfx_MeadStrength" }, Colour = Thorn, Gain = 1.4f, Height = 0f } },
            { Look.Wind, new Wear { Names = new[] { "vfx_LightFoot", "vfx_MeadHasty" }, Colour = Gust, Gain = 1.1f, Height = 0f } },
            { Look.EirHit, new Wear { Names = new[] { "DvergerStaffHeal_aoe", "vfx_MeadHasty" }, Colour = new Color(0.8f, 0.95f, 0.45f, 1f), Gain = 1.1f, Scale = 0.3f, Height = 0.2f } },
        };
        /// <summary>
        /// The RPC name must be the same on every client, since Register and Play match each other
        /// by it.
        /// </summary>
        const string Rpc = "PT_SpellLook";
        /// <summary>
        /// Remembers which ZRoutedRpc instance already has the handler. A new instance per session
        /// gets registered again, and the patches below clear it.
        /// </summary>
        static ZRoutedRpc registered;
        /// <summary>
        /// Per-look counters of looks actually shown on this client, after the distance and repeat
        /// checks. Sent counts local Play calls.
        /// </summary>
        public static readonly int[] Shown = new int[(int)Look.Count];
        public static int Sent;

        // The same look, again at almost the same place within a short while, is shown once.
        static readonly float[] lastAt = new float[(int)Look.Count];
        /// <summary>
        /// Together with lastAt, this holds the last shown time and place per look for the repeat
        /// check in Show.
        /// </summary>
        static readonly Vector3[] lastPos = new Vector3[(int)Look.Count];
        /// <summary>
        /// Total shown count across this class and the other look tables it sums.
        /// </summary>
        public static int ShownAll() { return Shown.Sum() + DropLooks.Shown.Sum() + NewLooks.Shown.Sum() + BrandLooks.Shown.Sum() + PassiveTree.Ravens.RavenLooks.Shown.Sum(); }

        // Every client sees every caster's effect.
        static void Register()
        {
            // Returns when there is no RPC layer yet or when this instance already has the
            // handler, so the handler is never added twice to one instance.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register(Rpc, new Action<long, ZPackage>((sender, pkg) =>
            {
                // An exception in Show is logged once as a warning instead of escaping the RPC
                // callback.
                try { Show(pkg); }
                catch (Exception ex) { LogOnce.Say("[SpellLooks]", ex.Message, warning: true); }
            }));
            registered = ZRoutedRpc.instance;
        }
        // seconds + to, for looks that are MADE of the cast: a streak flies from->to.
        // The rest ignore them.
        public static void Play(Look look, Vector3 at, Vector3 dir, float size, Tone tone = Tone.None,
            Character actor = null, float seconds = 0f, Vector3 to = default(Vector3), float extra = 0f)
        {
            // Play registers first, so a caster's own client can receive looks even before the
            // spawn patch has run.
            Register();
            var pkg = new ZPackage();
            // `extra` is one spare scalar for whatever a look needs that no other one does.
            pkg.Write((int)look); pkg.Write(at); pkg.Write(dir); pkg.Write(size); pkg.Write((int)tone);
            // Only a caster with a valid network view sends its id. Otherwise ZDOID.None goes out,
            // and receivers treat the caster as absent.
            pkg.Write(actor != null && actor.m_nview != null && actor.m_nview.IsValid() ? actor.GetZDOID() : ZDOID.None);
            // The write order here must match the read order in Show exactly. Adding a field means
            // adding it to both in the same position.
            pkg.Write(seconds); pkg.Write(to); pkg.Write(extra);
            Sent++;
            // Target 0 routes the package to everybody. With no routed RPC the package is rewound
            // to its start and shown here directly, so offline play still sees the look.
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
            else { pkg.SetPos(0); Show(pkg); }
        }

        /// <summary>
        /// Resolves a sent caster id back to a Character on this client. The result is null when
        /// the id is None, when there is no scene, or when the object is not loaded here.
        /// </summary>
        static Character Actor(ZDOID id)
        {
            // With a null caster, the caster-bound parts (Vortex, Sheen, Worn) skip themselves,
            // and only the placed steps play.
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            var go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        static void Show(ZPackage pkg)
        {
            // Every field is read before any early return, following the order written in Play.
            var look = (Look)pkg.ReadInt(); Vector3 at = pkg.ReadVector3(), dir = pkg.ReadVector3();
            float size = pkg.ReadSingle(); var tone = (Tone)pkg.ReadInt();
            Character who = Actor(pkg.ReadZDOID());
            float seconds = pkg.ReadSingle(); Vector3 to = pkg.ReadVector3();
            float extra = pkg.ReadSingle();
            // A headless process draws nothing, and an out-of-range look index would overrun the
            // per-look arrays.
            if (Env.Headless || (int)look < 0 || (int)look >= (int)Look.Count) return;
            // Too far from the camera: nothing is shown.
            var live = GameCamera.instance;
            // Compares squared distances, so fx.audible acts as a radius around the camera. With
            // no camera, the look always passes.
            if (live != null && (live.transform.position - at).sqrMagnitude > Tunables.Of("fx.audible") * Tunables.Of("fx.audible"))
                return;
            // Drops a look when the same kind was shown less than fx.repeat seconds ago within
            // about 0.71 m (squared distance 0.5). A second cast elsewhere still shows.
            if (Time.time - lastAt[(int)look] < Tunables.Of("fx.repeat")
                && (lastPos[(int)look] - at).sqrMagnitude < 0.5f)
                return;
            // Time and place are recorded only for looks that pass, so a dropped repeat does not
            // extend the window.
            lastAt[(int)look] = Time.time;
            lastPos[(int)look] = at;
            Shown[(int)look]++;
            // Special handling for some looks runs before the recipe steps. Most only add a
            // companion effect, while Streak also changes size for its steps.
            switch (look)
            {
                // For the vortex, extra carries the blade count (rounded) and seconds the spin
                // duration.
                case Look.VortexStart: Vortex.Set(who, Mathf.RoundToInt(extra), seconds); break;
                // The streak is handed along the line (StreakFly); its own steps play at size 1.
                case Look.Streak: Runner.Go(StreakFly(at, to, Mathf.Max(1, extra), tone, size)); size = 1f; break;
                // The steel sheen lasts for the cast's seconds. Breaking it removes both the sheen
                // and the SteelStart worn effect together.
                case Look.SteelStart: Sheen.On(who, seconds); break;
                case Look.SteelBreak: Sheen.Off(who); Worn.Off(who, Look.SteelStart); break;
                // The counter-strike is shown where the return landed.
                case Look.MantleReturn: if (to != Vector3.zero) Steps(Look.MantleStrike, to, dir, 1f, tone, 0f); break;
                // The nova ring radius is the cast size, at least 1.
                case Look.Nova: Runner.Go(NovaRing(at, Mathf.Max(1f, size))); break;
                // MagmaPools gets the patch radius, at least 0.5, and its duration.
                case Look.MagmaPatch: MagmaPools.Lay(at, Mathf.Max(0.5f, size), seconds);  break;
                case Look.Rend: Claws(at, dir, tone); break;
            }
            // Worn effects need a known caster and a positive duration. Otherwise only the placed
            // steps play.
            if (worn.TryGetValue(look, out var w) && who != null && seconds > 0f)
                Worn.On(who, look, w, seconds);
            Steps(look, at, dir, size, tone, seconds);
        }

        /// <summary>
        /// Looks with no recipe entry, such as the Count sentinel or kinds not in the table, play
        /// nothing here.
        /// </summary>
        static void Steps(Look look, Vector3 at, Vector3 dir, float size, Tone tone, float seconds)
        {
            if (recipes.TryGetValue(look, out var steps)) { Steps(steps, at, dir, size, tone, seconds); }
        }

        // Plays each step: the first of its entries that resolves, then sized, tinted, thinned
        // and cut as the step says. Sounds only take the step's scale as their volume.
        internal static void Steps(Step[] steps, Vector3 at, Vector3 dir, float size, Tone tone, float seconds = 0f)
        {
            // Visuals face the cast direction. A near-zero direction falls back to the identity
            // rotation instead of letting LookRotation see a zero vector.
            Quaternion rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
            // When the first step is fitted to the area, the others keep their own scale.
            bool fitted = steps.Length != 0 && steps[0].Fit;
            foreach (var step in steps)
            {
                GameObject go = null; string used = null;
                // Tries names in order and keeps the first that yields a prefab. If none resolve,
                // the step is skipped.
                foreach (string n in step.Names)
                {
                    // The "sfx_" prefix decides both where the prefab comes from and whether it is
                    // treated as a sound later.
                    bool sound = n.StartsWith("sfx_", StringComparison.Ordinal);
                    // Picture steps take their visual from VanillaLook.Picture, and everything
                    // else, sounds included, from WaveFx.Resolve.
                    var prefab = step.Picture && !sound ? VanillaLook.Picture(n) : WaveFx.Resolve(n);
                    if (prefab == null) { continue; }
                    // Sounds are spawned unrotated, and visuals use the cast rotation.
                    go = Fx.Local(prefab, at, sound ? Quaternion.identity : rot, null);
                    // Picture objects are switched active explicitly after spawning.
                    if (go != null && step.Picture) { go.SetActive(true); }
                    used = n;
                    break;
                }
                if (go == null) { continue; }
                // Sounds take only their volume from the step and, when lasting, a timed destroy.
                // Tinting, sizing and cutting below apply to visuals only.
                if (used.StartsWith("sfx_", StringComparison.Ordinal))
                {
                    // Multiplies every ZSFX under the object, including inactive ones. Example:
                    // scale 0.3 on a sound at volume 1 leaves 0.3.
                    foreach (var sfx in go.GetComponentsInChildren<ZSFX>(true)) { sfx.SetVolumeModifier(sfx.GetVolumeModifier() * step.Scale); }
                    if (step.Lasting && seconds > 0f) { UEObject.Destroy(go, seconds); }
                    continue;
                }
                // A sizing failure is logged with the entry's name. The effect stays and still
                // gets tinted and cut.
                try
                {
                    // Area fitting needs a positive size. A zero or negative size falls to the
                    // plain scale branch at the step's own scale.
                    if (step.Fit && fitted && size > 0f)
                    {
                        AreaLook.Fit(go, size, step.Natural > 0f ? step.Natural : AreaLook.Natural(used), 0f);
                    }
                    else
                    {
                        // Example: step scale 0.6 and cast size 2.5, not fitted, give 1.5. A size
                        // of 10 is clamped to 4, giving 2.4. A fitted look leaves the size out
                        // entirely.
                        float scale = step.Scale * (fitted || size <= 0f ? 1f : Mathf.Clamp(size, 0.2f, 4f));
                        // Scales within 0.01 of 1 are left alone. Example: 0.4 × 2.5 = 1.0 skips
                        // the scaling call.
                        if (Mathf.Abs(scale - 1f) > 0.01f) { VanillaLook.Scale(go, Mathf.Clamp(scale, 0.1f, 4f)); }
                    }
                }
                catch (Exception ex) { LogOnce.Say("[SpellLooks]", "size " + used + ": " + ex.Message, warning: true); }
                // Tint with a real tone wins. Otherwise a step with a Col colour (non-zero alpha)
                // gets that colour, and all other steps keep the prefab's colours.
                if (step.Tint && tone != Tone.None) { VanillaLook.Recolour(go, Colour(tone), step.Gain); }
                else if (step.Colour.a > 0f) { VanillaLook.Recolour(go, step.Colour, step.Gain); }
                // Thinning runs only when either factor was lowered from its default of 1.
                if (step.ThinCount < 1f || step.ThinLife < 1f) { VanillaLook.Thin(go, step.ThinCount, step.ThinLife); }
                if (step.Light < 1f) { VanillaLook.Dim(go, step.Light); }
                if (step.Drop != null) { VanillaLook.Drop(go, step.Drop); }
                // Cut priority is: lasting, then an explicit CutAt, then a default 1.5 s cut with
                // a 0.6 s tail for pictures. Other effects run their own length. Example: 8 s with
                // a 0.6 s tail cuts at 7.4 s, and 0.5 s is raised to a 0.3 s start.
                if (step.Lasting) { VanillaLook.Cut(go, Mathf.Max(0.3f, seconds - step.Tail), step.Tail); }
                else if (step.CutAt > 0f) { VanillaLook.Cut(go, step.CutAt, step.Tail); }
                else if (step.Picture) { VanillaLook.Cut(go, 1.5f, 0.6f); }
            }
        }

        // What flies from A to B is a small beam projectile, coloured and scaled to the cast,
        // over a long wake laid along the whole line.
        const string BeamDonor = "dragon_ice_projectile";   // the small beam; natural ~0.8m
        /// <summary>
        /// The beam's length in metres at scale 1, used to turn the wanted streak length into a
        /// scale.
        /// </summary>
        const float BeamNatural = 0.8f;
        const string WakeDonor = "aspect_projectile_beam";  // the long one, stretched as the wake

        /// <summary>
        /// Coroutine run on Runner that moves one beam from the start point to the end point at
        /// speed metres per second. The long wake is laid along the same line first.
        /// </summary>
        static IEnumerator StreakFly(Vector3 from, Vector3 to, float speed,
            Tone tone, float length)
        {
            Vector3 run = to - from; float range = run.magnitude;
            // A near-zero distance has no direction to fly in, so nothing is drawn.
            if (range < 0.05f) { yield break; }
            Vector3 dir = run / range;
            // The streak is at least 0.4 m. Example: length 1.2 gives scale 1.2 / 0.8 = 1.5, which
            // lies within the 0.5–3 clamp.
            length = Mathf.Max(0.4f, length);
            Wake(from, to, tone, length);
            var go = VanillaLook.Play(new[] { BeamDonor }, from, Quaternion.LookRotation(dir), picture: true, parent: null);
            if (go == null) { yield break; }
            VanillaLook.Scale(go, Mathf.Clamp(length / BeamNatural, 0.5f, 3f));
            // Physical casts fly white. Spirit and Physical get a lower glow gain than the other
            // elements.
            VanillaLook.Recolour(go, tone == Tone.Physical ? Color.white : Colour(tone),
                tone == Tone.Spirit || tone == Tone.Physical ? 1.1f : 1.3f);
            VanillaLook.Dim(go, 0.3f);
            // It rides the line to where the strike landed - out to `range`, never further.
            float t = 0f, T = range / speed;
            // The loop also ends if the beam is destroyed elsewhere, so it never moves a destroyed
            // object.
            while (t < T && go != null)
            {
                t += Time.deltaTime;
                // The clamp keeps the last frame at the end point even when t passes T.
                go.transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(t / T));
                yield return null;
            }
            // On arrival the beam starts its fade at once with a 0.15 s tail.
            if (go != null) VanillaLook.Cut(go, 0f, 0.15f);
        }

        // The streak's wake: the long beam, stretched along the whole sight line.
        static void Wake(Vector3 from, Vector3 to, Tone tone, float length)
        {
            Vector3 run = to - from; float range = run.magnitude;
            // The wake needs at least 0.5 m, while the flying beam only needs 0.05 m, so very
            // short streaks fly without a wake.
            if (range < 0.5f) { return; }
            var go = VanillaLook.Play(new[] { WakeDonor }, from, Quaternion.LookRotation(run / range), picture: true, parent: null);
            if (go == null) { return; }
            try
            {
                // How long the bolt is along its own Z, measured from its meshes.
                float lo = float.MaxValue, hi = float.MinValue;
                // Collects the Z extent of every mesh under the wake, including inactive ones, in
                // the wake root's own space.
                foreach (var f in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    var m = f.sharedMesh;
                    if (m == null) { continue; }
                    Bounds b = m.bounds;
                    // The three low bits of i choose the sign on each axis, so the loop visits all
                    // 8 corners of the mesh bounds.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 c = b.center + Vector3.Scale(b.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        // Corners go from mesh space to world space and then into the root's
                        // space, so child offsets and rotations count toward the length.
                        Vector3 local = go.transform.InverseTransformPoint(f.transform.TransformPoint(c));
                        lo = Mathf.Min(lo, local.z);
                        hi = Mathf.Max(hi, local.z);
                    }
                }
                // Example fallback: with no measurable mesh the wake is taken as 0.8 m long, from
                // -0.4 to 0.4.
                if (hi - lo < 0.05f) { lo = -0.4f; hi = 0.4f; }   // a particle beam has no mesh of its own
                // A long cast is a wide, bright wake; a short one stays thin.
                bool rate = length >= 1.5f;
                // Example: a 1.2 m cast is short, so the width is 1.2 × 0.25 = 0.3, inside the
                // 0.2–1.2 clamp.
                float width = Mathf.Clamp(length * 0.25f * (rate ? Tunables.Of("lance.wake.width") : 1f), 0.2f, 1.2f);
                // The Z stretch that makes the measured length equal the sight line. Example: an
                // 0.8 m bolt over 20 m is stretched 25 times.
                float along = range / (hi - lo);
                go.transform.localScale = new Vector3(width, width, along);
                // Particles follow the stretched object.
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    // Hierarchy scaling lets particle systems take on the stretched root's scale
                    // instead of keeping their own.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                // Shifts the root so its measured rear end (lo) sits at the start point. Example:
                // lo -0.4 × 25 = -10, so the root moves 10 m forward.
                go.transform.position = from - go.transform.forward * (lo * along);
                VanillaLook.Recolour(go, tone == Tone.Physical ? Color.white : Colour(tone),
                    rate ? 1.3f : 1.1f);
                VanillaLook.Dim(go, 0f);
                // Short casts fade after 0.15 s. Long ones hold for the tunable time before a 0.4
                // s tail.
                VanillaLook.Cut(go, rate ? Tunables.Of("lance.wake.hold") : 0.15f, rate ? 0.4f : 0.25f);
            }
            catch (Exception ex)
            {
                LogOnce.Say("[SpellLooks]", "wake: " + ex.Message, warning: true);
                // If any step of the stretch fails, the half-set wake is removed instead of being
                // left in the scene.
                UnityEngine.Object.Destroy(go);
            }
        }

        // Four claw arcs, each a beat after the last, across the direction of the hit.
        static void Claws(Vector3 at, Vector3 dir, Tone tone)
        {
            // The claws are laid on flat ground, so any vertical part of the hit direction is
            // dropped first.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                var cam = GameCamera.instance;
                // A straight-down or missing direction falls back to the camera's flat view toward
                // the hit, and then to world forward.
                dir = cam != null ? at - cam.transform.position : Vector3.forward;
                dir.y = 0f;
            }
            if (dir.sqrMagnitude < 0.0001f) { dir = Vector3.forward; }
            dir.Normalize();

            // side is horizontal and across the hit. Tilting it toward up gives a slanted plane,
            // and across runs along that slant, perpendicular to the hit direction.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            Vector3 tilt = (Vector3.up + side * 0.8f).normalized;
            Vector3 across = Vector3.Cross(dir, tilt).normalized;
            // Physical, bleeding and untyped hits draw blood-red claws. Other elements draw in
            // their own colour.
            Color c = tone == Tone.Bleeding || tone == Tone.Physical || tone == Tone.None
                ? Colour(Tone.Bleeding) : Colour(tone);
            // The arcs start 0.6 m back from the hit point along the flattened direction.
            Vector3 tip = at - dir * 0.6f;
            float chord = Tunables.Of("rend.claw"), life = Tunables.Of("rend.claw.life");
            for (int i = 0; i < 4; i++)
            {
                // Offsets are -0.3, -0.1, 0.1 and 0.3 along the lane. Delays are 0, 0.035, 0.07
                // and 0.105 s.
                float lean = (i - 1.5f) * 0.2f;
                var lane = across;
                Runner.Go(Later(i * 0.035f, () =>
                {
                    // Chord length and life come from the rend.claw tunables, and the arcs sweep
                    // against the hit direction.
                    SkillArcFx.ArcInLocal(tip + lane * lean, lane, -dir, chord, life, c);
                }));
            }
        }
        /// <summary>
        /// With no delay the action runs on the coroutine's first step, without waiting a frame.
        /// </summary>
        static IEnumerator Later(float s, Action a) { if (s > 0f) { yield return new WaitForSeconds(s); } a(); }

        // After a beat, a ring of ice spikes around the nova's centre.
        static IEnumerator NovaRing(Vector3 at, float radius)
        {
            // The spikes appear 0.3 s after the main nova burst.
            yield return new WaitForSeconds(0.3f);
            // About two spikes per metre of radius, kept between 6 and 12. Example: radius 4 gives
            // 8, radius 2 is raised to 6, and radius 7 is capped at 12.
            int n = Mathf.Clamp(Mathf.RoundToInt(radius * 2f), 6, 12);
            // A random start angle so consecutive rings do not line up.
            float turn = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < n; i++)
            {
                // Evenly spaced points on a horizontal circle of the given radius around the
                // centre.
                Vector3 p = at + Quaternion.AngleAxis(turn + 360f * i / n, Vector3.up) * Vector3.forward * radius;
                // Each spike plays the NovaSpike recipe directly at size 1, pointing up. This
                // bypasses Show, so it skips the distance and repeat checks.
                Steps(Look.NovaSpike, p, Vector3.up, 1f, Tone.Frost, 0f);
            }
            // Counted once per ring, not once per spike.
            Shown[(int)Look.NovaSpike]++;
        }

        /// <summary>
        /// Returns the number of blades currently drawn, which can lag behind the wanted count
        /// until the next Update.
        /// </summary>
        public static int VortexBlades(Character who) { var v = who != null ? who.GetComponent<Vortex>() : null; return v != null ? v.Count : 0; }
        public static bool SheenOn(Character who) { return who != null && who.GetComponent<Sheen>() != null; }

        /// <summary>
        /// True while the caster has an unexpired worn entry for that look.
        /// </summary>
        public static bool Wearing(Character who, Look look)
        { var w = who != null ? who.GetComponent<Worn>() : null; return w != null && w.Has(look); }

        /// <summary>
        /// A worn look's data: candidate effect names, tint and gain, height above the character's
        /// origin, a dim level and a scale that is applied only when it is not 1.
        /// </summary>
        sealed class Wear
        {
            public string[] Names;
            public Color Colour;
            public float Height, Light, Gain = 1f, Scale = 1f;
        }

        // Blades circling the caster while the spin lasts.
        sealed class Vortex : MonoBehaviour
        {
            readonly List<Transform> blades = new List<Transform>();
            /// <summary>
            /// until is the end time. spin is the accumulated angle in degrees. wanted is the
            /// target blade count. nextGlint and glint pace and pick the spark blade.
            /// </summary>
            Character owner; float until, spin, nextGlint; int wanted, glint;

            // Knife prefabs, the first one found is used.
            static readonly string[] BladeDonors = { "KnifeSilver", "KnifeBlackMetal", "KnifeIron", "KnifeCopper" };

            /// <summary>
            /// Calling again refreshes the end time and the wanted count instead of adding a second
            /// component. Missing blades are built in Update.
            /// </summary>
            public static void Set(Character who, int count, float seconds)
            {
                if (who == null) { return; }
                var v = who.GetComponent<Vortex>() ?? who.gameObject.AddComponent<Vortex>();
                v.owner = who;
                // Durations shorter than 0.3 s are raised to 0.3 s.
                v.until = Time.time + Mathf.Max(0.3f, seconds);
                v.wanted = Mathf.Max(0, count);
                // Fewer wanted than drawn: the extra blades go.
                while (v.blades.Count > v.wanted)
                {
                    // Blades are removed from the end, so the remaining ones keep their indices
                    // and spacing order.
                    var extra = v.blades[v.blades.Count - 1];
                    v.blades.RemoveAt(v.blades.Count - 1);
                    if (extra != null) { UEObject.Destroy(extra.gameObject); }
                }
            }

            public int Count { get { return blades.Count; } }
            /// <summary>
            /// Builds one blade holder from the first knife prefab found, with the visual aligned
            /// so its longest side points along Z.
            /// </summary>
            Transform Blade()
            {
                GameObject donor = null;
                foreach (string name in BladeDonors) { donor = WaveFx.Resolve(name); if (donor != null) { break; } }
                // No donor: an empty anchor, so the count stays true.
                var holder = new GameObject("PT_VortexBlade");
                // An empty holder still counts as a blade, so Update stops adding at the wanted
                // count.
                if (donor == null) { return holder.transform; }
                try
                {
                    GameObject body = CreatedTargets.BuildVisual(holder.transform, donor.transform, 1f, Vector3.zero, 0f);
                    // Measured once, then laid along Z, centred and scaled to a knife's length.
                    var mfs = body.GetComponentsInChildren<MeshFilter>();
                    Bounds bounds = default(Bounds); bool have = false;
                    // Gathers all 8 corners of each mesh's bounds, in the body's own space, into
                    // one box that is started from the first corner found.
                    foreach (var mf in mfs) { if (mf.sharedMesh == null) { continue; } var b = mf.sharedMesh.bounds; for (int i = 0; i < 8; i++) { Vector3 wpt = body.transform.InverseTransformPoint(mf.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, ((i & 4) == 0 ? -1 : 1))))); if (!have) { bounds = new Bounds(wpt, Vector3.zero); have = true; } else { bounds.Encapsulate(wpt); } } }
                    Vector3 sz = bounds.size;
                    // Picks the longest axis of the box. Ties prefer X, then Y.
                    Vector3 axis = sz.x >= sz.y && sz.x >= sz.z ? Vector3.right : (sz.y >= sz.z ? Vector3.up : Vector3.forward);
                    body.transform.localRotation = Quaternion.FromToRotation(axis, Vector3.forward);
                    // Rotates that axis onto Z, then moves the body so the box centre sits on the
                    // holder's origin.
                    body.transform.localPosition = -(body.transform.localRotation * bounds.center);
                    float longest = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                    // Scales to about 0.9 m along the longest side. Example: a 0.45 m knife gets
                    // 0.9 / 0.45 = 2, within the 0.3–4 clamp.
                    body.transform.localScale = Vector3.one * Mathf.Clamp(0.9f / Mathf.Max(0.05f, longest), 0.3f, 4f);
                    Ethereal.Apply(body);
                }
                catch (Exception ex) { LogOnce.Say("[SpellLooks]", "vortex blade: " + ex.Message, warning: true); }
                return holder.transform;
            }

            /// <summary>
            /// The blades end when the owner is gone, dead or past the end time. Fade removes the
            /// blades and this component together.
            /// </summary>
            void Update()
            {
                if (owner == null || owner.IsDead() || Time.time > until) { Fade(); return; }
                while (blades.Count < wanted) { blades.Add(Blade()); }
                // 1.2 turns per second, or 432 degrees per second.
                spin += Time.deltaTime * 360f * 1.2f;
                int n = blades.Count; float radius = SpellGems.VortexRadius(owner);
                for (int i = 0; i < n; i++)
                {
                    var b = blades[i]; if (b == null) { continue; }
                    // Blades sit evenly around the circle. The Max keeps the division valid if the
                    // list is empty.
                    float angle = spin + 360f * i / Mathf.Max(1, n);
                    // Each blade bobs its radius by up to 0.15 m on its own phase.
                    float wobble = Mathf.Sin((Time.time + i) * 3.1f) * 0.15f;
                    Vector3 outward = Quaternion.AngleAxis(angle, Vector3.up) * Vector3.forward * (radius + wobble);
                    // Blades circle 1.15 m above the owner's origin, in a ring whose radius comes
                    // from SpellGems.VortexRadius.
                    b.position = owner.transform.position + Vector3.up * 1.15f + outward;
                    // Each blade faces along the circle's tangent.
                    b.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, outward.normalized));
                }
                // A small steel spark on one blade at a time, round-robin, cut at once.
                if (n > 0 && Time.time >= nextGlint)
                {
                    // A spark every 0.12 s, with glint stepping through the blades in turn.
                    nextGlint = Time.time + 0.12f;
                    var b = blades[glint++ % n];
                    var puff = b != null ? VanillaLook.Play(new[] { "vfx_HitSparks" }, b.position, b.rotation, picture: false, parent: null) : null;
                    if (puff != null)
                    {
                        VanillaLook.Scale(puff, 0.25f);
                        VanillaLook.Recolour(puff, SpellLooks.Steel, 1.3f);
                        VanillaLook.Dim(puff, 0f);
                        VanillaLook.Cut(puff, 0.05f, 0.15f);
                    }
                }
            }
            /// <summary>
            /// Clears the list before removing itself, so OnDestroy finds nothing left to remove.
            /// </summary>
            void Fade() { foreach (var b in blades) { if (b != null) { UEObject.Destroy(b.gameObject); } } blades.Clear(); UEObject.Destroy(this); }
            /// <summary>
            /// Covers removal by other paths, such as the character being destroyed.
            /// </summary>
            void OnDestroy() { foreach (var b in blades) { if (b != null) { UEObject.Destroy(b.gameObject); } } }
        }

        // A steel sheen on the caster's skinned renderers; the saved blocks are put back on removal.
        sealed class Sheen : MonoBehaviour
        {
            /// <summary>
            /// Each skinned renderer paired with the property block it had before painting, which
            /// is put back when the sheen ends.
            /// </summary>
            readonly List<(Renderer Renderer, MaterialPropertyBlock Saved)> parts = new List<(Renderer, MaterialPropertyBlock)>();
            float until;

            public static void On(Character who, float seconds)
            {
                if (who == null) { return; }
                var s = who.GetComponent<Sheen>() ?? who.gameObject.AddComponent<Sheen>();
                s.until = Time.time + Mathf.Max(0.3f, seconds);
                // Paint runs only on the first On. Later calls only push out the end time.
                if (s.parts.Count == 0) { s.Paint(); }   // already plated - just let it ride out
            }
            public static void Off(Character who)
            { var s = who != null ? who.GetComponent<Sheen>() : null; if (s != null) { UEObject.Destroy(s); } }

            void Paint()
            {
                var tone = SpellLooks.Colour(Tone.Steel);
                foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Two copies of the current block: one kept untouched for restoring, one
                    // changed for the steel look.
                    var saved = new MaterialPropertyBlock(); r.GetPropertyBlock(saved);
                    var block = new MaterialPropertyBlock(); r.GetPropertyBlock(block);
                    // Emission at 0.55 of the steel tone, with the full tone as rim colour.
                    block.SetColor("_EmissionColor", tone * 0.55f);   // warms the plate, does not drown it
                    block.SetColor("_RimColor", tone);
                    r.SetPropertyBlock(block);
                    parts.Add((r, saved));
                }
            }
            /// <summary>
            /// Removing the component at its end time triggers OnDestroy, which restores the
            /// renderers.
            /// </summary>
            void Update() { if (Time.time > until) { UEObject.Destroy(this); } }
            /// <summary>
            /// Renderers destroyed in the meantime are skipped.
            /// </summary>
            void OnDestroy() { foreach (var p in parts) { if (p.Renderer != null) { p.Renderer.SetPropertyBlock(p.Saved); } } parts.Clear(); }
        }

        // Worn looks on a character, each kept until its own time runs out.
        sealed class Worn : MonoBehaviour
        {
            /// <summary>
            /// One worn entry: its data, its spawned effect once created, and its end time.
            /// </summary>
            sealed class WornLook { public Wear Wear; public GameObject Go; public float Until; }
            readonly Dictionary<Look, WornLook> on = new Dictionary<Look, WornLook>();
            /// <summary>
            /// A scratch list shared by every Worn, cleared at the start of each Update. Entries
            /// cannot be removed from the dictionary while it is being looped over.
            /// </summary>
            static readonly List<Look> ended = new List<Look>();
            Character c;

            public bool Has(Look look) { return on.ContainsKey(look); }
            /// <summary>
            /// Counts worn effects created, across all characters. It is never decreased here.
            /// </summary>
            public static int Alive;
            public static void On(Character who, Look look, Wear w, float seconds)
            {
                if (who == null) { return; }
                var h = who.GetComponent<Worn>() ?? who.gameObject.AddComponent<Worn>();
                h.c = who;
                // A repeat of the same look keeps its existing entry and effect and only moves the
                // end time.
                if (!h.on.TryGetValue(look, out var o)) { h.on[look] = o = new WornLook { Wear = w }; }
                // The end time is at least 0.3 s away.
                o.Until = Time.time + Mathf.Max(0.3f, seconds);
            }
            public static void Off(Character who, Look look)
            {
                var h = who != null ? who.GetComponent<Worn>() : null;
                if (h == null || !h.on.TryGetValue(look, out var o)) { return; }
                // Ending early fades the effect out over 0.4 s and drops the entry. The component
                // itself goes on the next Update if nothing is left.
                if (o.Go != null) { VanillaLook.Cut(o.Go, 0f, 0.4f); }
                h.on.Remove(look);
            }

            void Update()
            {
                // A missing or dead character removes the whole component, and OnDestroy clears
                // its effects.
                if (c == null || c.IsDead()) { UEObject.Destroy(this); return; }
                ended.Clear();
                foreach (var kv in on)
                {
                    var o = kv.Value;
                    // An expired entry is faded out and marked for removal after the loop.
                    if (Time.time > o.Until) { if (o.Go != null) { VanillaLook.Cut(o.Go, 0f, 0.4f); } ended.Add(kv.Key); continue; }
                    if (o.Go == null)
                    {
                        var w = o.Wear;
                        // Effects are created lazily here, parented to the character at the given
                        // height. If none of the names resolve, creation is tried again on each
                        // frame until the entry ends.
                        o.Go = VanillaLook.Play(w.Names, c.transform.position + Vector3.up * w.Height, c.transform.rotation, picture: true, parent: c.transform);
                        if (o.Go != null)
                        {
                            VanillaLook.Recolour(o.Go, w.Colour, w.Gain);
                            VanillaLook.Dim(o.Go, w.Light);
                            if (w.Scale != 1f) { VanillaLook.Scale(o.Go, w.Scale); }
                            Alive++;
                        }
                    }
                }
                foreach (var k in ended) { on.Remove(k); }
                // The component removes itself once no worn looks are left.
                if (on.Count == 0) { UEObject.Destroy(this); }
            }
            /// <summary>
            /// Any effects still present are destroyed at once, with no fade.
            /// </summary>
            void OnDestroy() { foreach (var o in on.Values) { if (o.Go != null) { UEObject.Destroy(o.Go); } } }
        }

        // One coroutine host for all looks, kept across scene loads.
        internal sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Made the first time a job is started, and kept across scene loads.
            /// </summary>
            static Runner one;
            public static void Go(IEnumerator job)
            {
                if (one == null)
                {
                    var go = new GameObject("PT_SpellRunner");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    one = go.AddComponent<Runner>();
                }
                // Every job is wrapped before it is started.
                one.StartCoroutine(Safe(job));
            }
            // Each step is wrapped, so a failing job is reported and ends on its own.
            static IEnumerator Safe(System.Collections.IEnumerator job)
            {
                // Moves the job by hand, because C# does not allow yield return inside a try that
                // has a catch. Only MoveNext is guarded, and its result is yielded outside the
                // try.
                while (true)
                {
                    bool cont;
                    try { cont = job.MoveNext(); }
                    catch (System.Exception ex) { Guard.Report("spell timer", ex); yield break; }
                    if (!cont) yield break;
                    yield return job.Current;
                }
            }
        }

        // PREWARM: the first entry of every step, once, when the local player spawns.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Prewarm
        {
            /// <summary>
            /// Registers the RPC on every player spawn. Warm-up only runs for the local player on a
            /// client that draws.
            /// </summary>
            static void Postfix(Player __instance)
            {
                Register();
                if (__instance == Player.m_localPlayer && !Env.Headless)
                {
                    try
                    {
                        var names = new List<GameObject>();
                        var scene = ZNetScene.instance;
                        foreach (var steps in recipes.Values)
                            foreach (var step in steps)
                                foreach (var n in step.Names)
                                {
                                    // A picture step warms all pictures at once and moves on. It
                                    // does not also look up a scene prefab for that step.
                                    if (step.Picture && !n.StartsWith("sfx_", StringComparison.Ordinal))
                                    {
                                        Pictures();
                                        break;
                                    }
                                    var p = scene != null ? scene.GetPrefab(n) : null;
                                    // Only the first name that exists as a scene prefab is warmed
                                    // for each step.
                                    if (p != null) { names.Add(p); break; }
                                }
                        // After the recipe walk, MagmaPools and the pictures are warmed too.
                        Fx.Prewarm(names);
                        MagmaPools.Prewarm();
                        Pictures();
                        // Runs on the player, so it stops if the player object is removed first.
                        __instance.StartCoroutine(PicturesReady());
                    }
                    catch (Exception ex) { Plugin.Log?.LogWarning("[SpellLooks] prewarm: " + ex.Message); }
                }
            }
        }

        // The pictures are claimed again two frames later.
        static IEnumerator PicturesReady()
        {
            // Waits two frames before claiming the pictures again.
            yield return null; yield return null;
            Pictures();
        }

        /// <summary>
        /// Requests a picture for every non-sound name in picture steps, every worn effect name,
        /// and both streak donors.
        /// </summary>
        static void Pictures()
        {
            foreach (var steps in recipes.Values)
                foreach (var step in steps)
                    if (step.Picture)
                        foreach (var n in step.Names)
                            if (!n.StartsWith("sfx_", StringComparison.Ordinal))
                                VanillaLook.Picture(n);
            foreach (var w in worn.Values)
                foreach (var n in w.Names) { VanillaLook.Picture(n); }
            VanillaLook.Picture(BeamDonor);
            VanillaLook.Picture(WakeDonor);
        }

        /// <summary>
        /// A new game start or a new ZNet clears the remembered RPC instance, so the next Register
        /// call adds the handler again.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        static class Hook { static void Postfix() { registered = null; } }
        [HarmonyPatch(typeof(ZNet), "Awake")]
        static class HookNet { static void Postfix() { registered = null; } }   // fresh session after dropping back to menu

    }
}
