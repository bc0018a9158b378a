/*
 * Plays melee skill effects by borrowing the game's own particle and sound prefabs, and relays
 * each one to the other players over two routed RPCs. Play and Draw show a cue or shape here
 * first, then send the same fields in a ZPackage to everybody. The receive handlers skip packages
 * from this peer and feed the same Show and ReadShape paths, so local and remote effects come from
 * one code path. Show looks up a Recipe per cue, walks its donor steps, and fits, scales, tints
 * and trims the lead visual. Small MonoBehaviours then animate rock ridges, gust wisps, weapon
 * trails, fuse pulses and fading lines, and the local player's spawn registers the RPCs and
 * prewarms the donors.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// What the b-band melee skills look like when they fire, and that everyone sees it.
/// Every effect is the game's own particles and sounds, looked up by name.
/// </summary>
public static class MeleeBFx
{
    /// <summary>One effect, played once at a point, facing the swing.</summary>
    public enum Cue
    {
        QuakeRumble,
        QuakeBurst,
        RidgeTooth,
        RidgeEnd,
        BoneHit,
        BoneShatter,
        BoneSelf,
        VaultOff,
        VaultLand,
        VaultCrit,
        ThrustBurst,
        ThrustDust,
        ThrustThunder,
        GaleGust,
        GaleDebris,
        GaleSteam,
        JavelinStick,
        JavelinFuse,
        JavelinBurst,
        ThrustPoke,
        ThrustFinal,
        DisengageShove,
        DisengageLand,
        SpiritRise,
        MarkSet,
        MedicReady,
        GaleWind,
        RamImpact,
        RamWave,
        SpinBand,
        MedicHeal,
        SplinterShards,
        QuakeHeave,
        ThrustTip,
        ThrustEnd,
        /// <summary>
        /// Count sizes the per-cue arrays and bounds Show's cast check, so it must stay last; cues
        /// travel as their integer value, so both ends of the RPC need the same order.
        /// </summary>
        Count
    }

    /// <summary>The element an effect is coloured for.</summary>
    public enum Element { Physical, Fire, Frost, Lightning, Poison, Spirit }

    /// <summary>A drawn shape, sent to every player alike.</summary>
    public enum Shape
    {
        /// <summary>
        /// Shapes travel as their integer value; the two floats a and b mean radius and delay for
        /// QuakeRing, length and speed for RidgeRun, length and angle for Streaks and Gust, seconds
        /// for TipTrail, and radius and fuse for JavelinFuse.
        /// </summary>
        QuakeRing,
        RidgeRun,
        Streaks,
        LandingRing,
        TipTrail,
        JavelinFuse,
        ThrustStreak,
        Telegraph,
        ConeFan,
        Gust,
        Count
    }

    /// <summary>How a cue is played: its steps of donors (the first found in each step plays), and how the picture is sized, tinted and trimmed.</summary>
    sealed class Recipe
    {
        /// <summary>
        /// Each inner array is one step, and its donors are alternatives tried in order until one
        /// spawns; step 0's first non-sound donor is the lead that gets fitted and styled.
        /// QuakeBurst, for example, plays one rock visual and then one rock sound.
        /// </summary>
        public string[][] Steps;
        public bool Tinted;
        /// <summary>
        /// Above zero, the lead is fitted with AreaLook.Fit to the requested size against this
        /// natural size instead of being scaled; at zero, every visual is scaled by Scale times the
        /// clamped size.
        /// </summary>
        public float Natural;
        /// <summary>
        /// Above zero, every spawned donor object is destroyed after this many seconds.
        /// </summary>
        public float Life;
        /// <summary>
        /// A colour left at default has alpha zero, which Show reads as no recolour; Tinted
        /// recolours by element instead and takes precedence over this.
        /// </summary>
        public Color Colour;
        /// <summary>
        /// Above zero, VanillaLook.Cut is called on the lead with Cut and Tail.
        /// </summary>
        public float Cut;
        /// <summary>
        /// When set, the lead comes from VanillaLook.Picture rather than the raw prefab.
        /// </summary>
        public bool Picture;
        /// <summary>
        /// Names handed to VanillaLook.Drop for the lead.
        /// </summary>
        public string[] Drop;
        public float Volume = 1f;
        public float Scale = 1f;
        public float Pitch = 1f;
        public float Squash = 1f;
        public float Tail = 0.4f;
        /// <summary>
        /// Values below 1 make Show call VanillaLook.Thin on the lead with ThinCount and ThinLife;
        /// Light below 1 calls VanillaLook.Dim, so the defaults of 1 leave the lead untouched.
        /// </summary>
        public float ThinCount = 1f;
        public float ThinLife = 1f;
        public float Gain = 1f;
        public float Light = 1f;
    }

    /// <summary>
    /// A cue missing here is skipped by Show without error. Volume is applied to every spawned
    /// donor, while the styling fields touch only the lead.
    /// </summary>
    static readonly Dictionary<Cue, Recipe> recipes = new Dictionary<Cue, Recipe>
    {
        { Cue.QuakeRumble, new Recipe { Steps = new[] { new[] { "sfx_rock_wall_crumble", "sfx_rock_hit" } }, Volume = 0.5f } },
        { Cue.QuakeBurst, new Recipe { Steps = new[] { new[] { "vfx_RockDestroyed", "vfx_RockHit" }, new[] { "sfx_rock_destroyed" } }, Scale = 0.6f, Volume = 0.6f } },
        { Cue.RidgeTooth, new Recipe { Steps = new[] { new[] { "vfx_troll_log_hitground", "vfx_RockHit" }, new[] { "sfx_rock_hit" } }, Scale = 0.6f, Volume = 0.7f } },
        { Cue.RidgeEnd, new Recipe { Steps = new[] { new[] { "vfx_RockDestroyed_large", "vfx_RockDestroyed" }, new[] { "sfx_rock_destroyed" }, new[] { "sfx_gdking_stomp" } }, Volume = 0.6f } },
        { Cue.BoneHit, new Recipe { Steps = new[] { new[] { "vfx_clubhit", "vfx_HitSparks" }, new[] { "sfx_club_hit" } }, Volume = 0.8f } },
        { Cue.BoneShatter, new Recipe
            {
                Steps = new[]
                {
                    new[] { "vfx_skeleton_death", "vfx_skeleton_big_death" }, new[] { "vfx_bone_stack_destroyed", "vfx_HitSparks" }, new[] { "vfx_HitSparks" },
                    new[] { "sfx_skeleton_mace_hit", "sfx_hit" }, new[] { "sfx_rock_destroyed" }, new[] { "fx_hit_camshake" },
                },
                Natural = 1.5f, Colour = new Color(0.95f, 0.9f, 0.8f, 1f), Cut = 0.35f, Tail = 0.45f,
            } },
        { Cue.BoneSelf, new Recipe { Steps = new[] { new[] { "vfx_player_hit" } }, Scale = 0.5f } },
        { Cue.VaultOff, new Recipe { Steps = new[] { new[] { "fx_footstep_stone_land", "fx_footstep_grass_land" }, new[] { "sfx_atgeir_attack" }, new[] { "sfx_jump" } } } },
        { Cue.VaultLand, new Recipe
            {
                Steps = new[] { new[] { "vfx_troll_groundslam", "vfx_lox_groundslam" }, new[] { "sfx_atgeir_attack_secondary" }, new[] { "sfx_seeker_brute_groundslam_impact", "sfx_gdking_stomp" } },
                Natural = 5f,
            } },
        { Cue.VaultCrit, new Recipe { Steps = new[] { new[] { "fx_crit" } }, Scale = 0.8f } },
        { Cue.ThrustBurst, new Recipe
            {
                Steps = new[] { new[] { "fx_eikthyr_forwardshockwave", "fx_eikthyr_stomp" }, new[] { "sfx_fallenvalkyrie_attack_spin_release", "sfx_atgeir_attack" } },
                Natural = 8f, Squash = 0.25f, Tinted = true, Gain = 0.9f, Cut = 0.35f, Tail = 0.35f, ThinCount = 0.7f, ThinLife = 0.8f, Light = 0f,
            } },
        { Cue.ThrustDust, new Recipe { Steps = new[] { new[] { "fx_footstep_stone_land", "fx_footstep_grass_land" } }, Scale = 1.5f } },
        { Cue.ThrustEnd, new Recipe { Steps = new[] { new[] { "vfx_RockHit", "vfx_RockDestroyed" }, new[] { "sfx_rock_hit" } }, Scale = 0.9f, ThinCount = 0.6f } },
        { Cue.ThrustThunder, new Recipe { Steps = new[] { new[] { "fx_lightningweapon_hit" }, new[] { "sfx_thunder" } }, Volume = 0.3f } },
        { Cue.GaleGust, new Recipe { Steps = new[] { new[] { "sfx_frozenking_frozentwirl_wind", "sfx_dragon_flap" } }, Volume = 0.7f } },
        { Cue.GaleDebris, new Recipe { Steps = new[] { new[] { "vfx_bush_leaf_puff", "fx_ashvine_leaf_puff" } } } },
        { Cue.GaleSteam, new Recipe { Steps = new[] { new[] { "fx_FoodSteam", "vfx_Potion_health_medium" } } } },
        { Cue.JavelinStick, new Recipe { Steps = new[] { new[] { "sfx_spear_hit", "sfx_arrow_hit" } } } },
        { Cue.JavelinFuse, new Recipe { Steps = new[] { new[] { "sfx_bombdynamite_fuse" } }, Volume = 0.7f, Life = 1f } },
        { Cue.JavelinBurst, new Recipe
            {
                Steps = new[] { new[] { "vfx_RockDestroyed", "vfx_RockHit" }, new[] { "vfx_HitSparks" }, new[] { "fx_clusterbombstaff_splinter_hit" }, new[] { "sfx_staff_grenade_impact_big", "sfx_bomb_explode" } },
                Natural = 2f,
            } },
        { Cue.ThrustPoke, new Recipe { Steps = new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_spear_poke" } }, Scale = 0.4f, Volume = 0.8f } },
        { Cue.ThrustFinal, new Recipe
            {
                Steps = new[] { new[] { "vfx_HitSparks" }, new[] { "fx_footstep_stone_land", "fx_footstep_grass_land" }, new[] { "sfx_spear_hit" }, new[] { "sfx_metal_blocked" } },
                Scale = 1.5f, Volume = 0.6f,
            } },
        { Cue.DisengageShove, new Recipe { Steps = new[] { new[] { "vfx_clubhit", "vfx_HitSparks" }, new[] { "sfx_spear_poke" }, new[] { "sfx_dodge" } }, Volume = 0.8f } },
        { Cue.SpiritRise, new Recipe
            {
                Steps = new[] { new[] { "vfx_FallenWarrior_death", "vfx_ghost_spawn" }, new[] { "vfx_RockDestroyed", "vfx_RockHit" }, new[] { "sfx_ghost_alerted", "sfx_wraith_alerted", "sfx_skeleton_alerted" } },
                Volume = 0.7f, Colour = new Color(0.62f, 0.82f, 1f, 1f), Gain = 1.2f, Cut = 1.1f, Tail = 0.6f, Light = 0.5f,
            } },
        { Cue.MarkSet, new Recipe { Steps = new[] { new[] { "sfx_metal_shield_blocked", "sfx_metal_blocked" } }, Volume = 0.6f } },
        { Cue.MedicReady, new Recipe { Steps = new[] { new[] { "sfx_dverger_heal_start" } }, Volume = 0.5f } },
        { Cue.DisengageLand, new Recipe { Steps = new[] { new[] { "fx_footstep_stone_land", "fx_footstep_grass_land" }, new[] { "sfx_land" } }, Volume = 0.7f } },
        { Cue.GaleWind, new Recipe
            {
                Steps = new[] { new[] { "fx_fenring_frost" } },
                Natural = 5f, Colour = new Color(0.88f, 0.91f, 0.94f, 1f), Gain = 0.8f, Cut = 0.18f, Tail = 0.3f, ThinCount = 0.3f, ThinLife = 0.7f, Light = 0f,
            } },
        { Cue.RamImpact, new Recipe { Steps = new[] { new[] { "fx_ShieldCharge_4", "vfx_HitSparks" }, new[] { "vfx_clubhit" } }, Scale = 0.6f, ThinCount = 0.5f, ThinLife = 0.6f } },
        { Cue.RamWave, new Recipe { Steps = new[] { new[] { "fx_ShieldCharge_5", "fx_ShieldCharge_3" } }, Scale = 0.8f, ThinCount = 0.5f, Cut = 0.3f, Tail = 0.3f } },
        { Cue.SpinBand, new Recipe
            {
                Steps = new[] { new[] { "fx_fallenfalkyrie_spin", "fx_Fader_Spin" } },
                Scale = 0.24f, Colour = new Color(0.86f, 0.89f, 0.93f, 1f), Gain = 0.8f, Cut = 0.3f, Tail = 0.25f, ThinCount = 0.6f, Light = 0f,
                Drop = new[] { "smoke", "Feather", "dust", "wisp" },
            } },
        { Cue.MedicHeal, new Recipe
            {
                Steps = new[] { new[] { "shaman_heal_aoe", "DvergerStaffHeal_aoe" } },
                Picture = true, Natural = 2.5f, Colour = new Color(0.55f, 0.95f, 0.5f, 1f), Cut = 0.6f, Tail = 0.7f, Light = 0.2f,
            } },
        { Cue.SplinterShards, new Recipe
            {
                Steps = new[] { new[] { "fx_GoblinShieldBreak", "vfx_HitSparks" } },
                Scale = 0.35f, Colour = new Color(0.72f, 0.75f, 0.8f, 1f), Gain = 1.15f, Cut = 0.3f, Tail = 0.4f,
            } },
        { Cue.ThrustTip, new Recipe
            {
                Steps = new[] { new[] { "vfx_arbalest_fire" }, new[] { "fx_backstab", "vfx_HitSparks" } },
                Scale = 2.4f, Tinted = true, Gain = 1.1f, Cut = 0.15f, Tail = 0.3f, Light = 0f, Drop = new[] { "smoke" },
            } },
        { Cue.QuakeHeave, new Recipe { Steps = new[] { new[] { "vfx_RockDestroyed", "vfx_RockHit" } }, Scale = 0.8f, ThinCount = 0.6f, ThinLife = 0.6f } },
    };
    /// <summary>The javelin's burst per element: the element's own vanilla burst.</summary>
    static readonly Dictionary<Element, string[]> javelinBurst = new Dictionary<Element, string[]>
    {
        { Element.Fire, new[] { "fx_fireball_staff_explosion", "fx_DvergerMage_Fire_hit" } },
        { Element.Frost, new[] { "fx_fenring_icenova", "vfx_ice_destroyed" } },
        { Element.Lightning, new[] { "fx_JotunWitch_LightningBolt_Explosion", "fx_lightningweapon_hit" } },
        { Element.Poison, new[] { "vfx_BombBlob_explode_poison" } },
        { Element.Spirit, new[] { "vfx_ghost_death", "vfx_HitSparks" } },
    };
    /// <summary>The natural size of each element's burst, for fitting it to the blast.</summary>
    static readonly Dictionary<Element, float> javelinNatural = new Dictionary<Element, float>
    {
        { Element.Fire, 5f },
        { Element.Frost, 7.5f },
        { Element.Lightning, 4f },
        { Element.Poison, 3.4f },
        { Element.Spirit, 1.5f },
    };

    /// <summary>How many cues have been played here, for the benches.</summary>
    internal static readonly int[] Shown = new int[(int)Cue.Count];

    /// <summary>The donors played per cue, for the benches.</summary>
    public static readonly Dictionary<Cue, List<string>> Seen = new Dictionary<Cue, List<string>>();
    /// <summary>Cues received from other players.</summary>
    public static int CuesReceived;
    /// <summary>Shapes received from other players, and shapes drawn here.</summary>
    public static int ShapesReceived, ShapesDrawn;

    /// <summary>
    /// Handlers are found by these names, so they must match on every client.
    /// </summary>
    const string CueRpc = "PT_MeleeBFx";
    const string ShapeRpc = "PT_MeleeBShape";
    /// <summary>
    /// The ZRoutedRpc instance the handlers were last registered on; null means none yet.
    /// </summary>
    static ZRoutedRpc registered;

    /// <summary>
    /// The time and position at which each cue last played, used by Show to drop repeats of the
    /// same cue at nearly the same spot.
    /// </summary>
    static readonly float[] lastAt = new float[(int)Cue.Count];
    static readonly Vector3[] lastPos = new Vector3[(int)Cue.Count];

    /// <summary>
    /// A second gate keyed by cue index; the five listed cues are passed in at construction, and a
    /// cue that fails it is dropped before any counter or timer moves.
    /// </summary>
    static readonly FxFrameGate frameGate = new FxFrameGate((int)Cue.Count, new[] { (int)Cue.QuakeBurst, (int)Cue.RidgeTooth, (int)Cue.ThrustTip, (int)Cue.ThrustDust, (int)Cue.GaleDebris });

    /// <summary>
    /// Cached by Additive after the first successful shader lookup.
    /// </summary>
    static Material additive;

    /// <summary>
    /// The height in metres that ring points are lifted above the sampled ground; Streaks also use
    /// this value as a streak's life in seconds, and Gust uses it as a fraction of the cone angle.
    /// </summary>
    public const float AboveGrass = 0.45f;
    public static readonly Color Earth = Hex(0x9c7a52);
    /// <summary>The quake's ground mark colour.</summary>
    public static readonly Color QuakeAmber = Hex(0xe0a860);
    /// <summary>The ground mark's donors; the first one found is used.</summary>
    static readonly string[] markDonors = { "fx_Fader_Fissure_Prespawn", "fx_summon_twitcher_spawn" };
    /// <summary>Ground marks and gust wisps placed here, for the benches.</summary>
    public static int GroundMarks, GustWisps;

    /// <summary>A colour per element.</summary>
    public static Color ColourOf(Element e) => e switch
    {
        Element.Fire => Hex(0xff8a3d),
        Element.Frost => Hex(0x80c9ff),
        Element.Lightning => Hex(0xdbdbff),
        Element.Poison => Hex(0x96d459),
        Element.Spirit => Hex(0xe6f7ff),
        _ => Color.white,
    };

    /// <summary>
    /// Relies on Element and DangerTheme sharing integer values in the same order; the cast does no
    /// mapping.
    /// </summary>
    public static DangerTheme ThemeOf(Element e) => (DangerTheme)(int)e;
    /// <summary>
    /// Splits a 24-bit RGB integer into bytes and scales each to 0..1 with full alpha: 0x804000
    /// gives red 128/255 ≈ 0.502, green 64/255 ≈ 0.251 and blue 0. ReadShape also uses it to unpack
    /// colours sent over the wire.
    /// </summary>
    static Color Hex(int rgb) => new Color((rgb >> 16 & 0xff) / 255f, (rgb >> 8 & 0xff) / 255f, (rgb & 0xff) / 255f, 1f);

    /// <summary>The element a delivery is worth most in: blunt, slash and pierce count together as physical.</summary>
    public static Element Largest(HitData.DamageTypes d)
    {
        // Base damage counts with the three physical types. Try replaces the best only on a
        // strictly larger value, so physical wins ties: blunt 10 against fire 10 stays Physical,
        // while fire 12 returns Fire, and a tie between elements goes to the one tried first.
        float physical = d.m_blunt + d.m_slash + d.m_pierce + d.m_damage;
        Element best = Element.Physical;
        float most = physical;
        void Try(float v, Element e) { if (v > most) { most = v; best = e; } }
        Try(d.m_fire, Element.Fire);
        Try(d.m_frost, Element.Frost);
        Try(d.m_lightning, Element.Lightning);
        Try(d.m_poison, Element.Poison);
        Try(d.m_spirit, Element.Spirit);
        return best;
    }

    static void Register()
    {
        // Registers once per ZRoutedRpc instance; while there is no instance nothing is
        // registered, and Play and Draw stay local.
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        ZRoutedRpc.instance.Register<ZPackage>(CueRpc, (long sender, ZPackage pkg) =>
        {
            // Play and Draw have already shown the effect here and send it to everybody, so a
            // package from this peer's own id is ignored to avoid playing it twice.
            if (sender == ZRoutedRpc.instance.m_id) return;
            CuesReceived++;
            // A malformed package is only logged through LogOnce; the counter above has already
            // counted it.
            try { ReadCue(pkg); }
            catch (Exception e) { LogOnce.Say("[MeleeB]", "cue from another player: " + e.Message, true); }
        });
        ZRoutedRpc.instance.Register<ZPackage>(ShapeRpc, (long sender, ZPackage pkg) =>
        {
            if (sender == ZRoutedRpc.instance.m_id) return;
            ShapesReceived++;
            try { ReadShape(pkg, false); }
            catch (Exception e) { LogOnce.Say("[MeleeB]", "shape from another player: " + e.Message, true); }
        });
        // Stored only after both handlers are in, so the guard above compares against the instance
        // that actually holds them.
        registered = ZRoutedRpc.instance;
    }

    /// <summary>Warm the pictures a couple of frames after spawning.</summary>
    static System.Collections.IEnumerator PicturesReady()
    {
        // Waits two frames before asking for the pictures; Join has already requested the same
        // pictures directly, so this is a second request made after spawning.
        yield return null;
        yield return null;
        // Only the step-0 donors of recipes marked Picture are requested, matching the case where
        // Show takes the lead from VanillaLook.Picture.
        foreach (var r in recipes.Values)
            if (r.Picture) foreach (var donor in r.Steps[0]) VanillaLook.Picture(donor);
        foreach (var donor in SkillLooks.Pictures) VanillaLook.Picture(donor);
    }

    /// <summary>Play a cue at a point, and ask everyone else to.</summary>
    public static void Play(Cue cue, Vector3 at, Vector3 dir = default, float size = 1f, float pitch = 1f, Element element = Element.Physical)
    {
        // The local show runs before any networking and whether or not it exists, so single-player
        // still sees it; Show's range and repeat filters apply here and again on every receiver.
        Show(cue, at, dir, size, pitch, element);
        Register();
        if (ZRoutedRpc.instance == null) return;
        // The field order here is the contract with ReadCue: cue, position, direction, size,
        // pitch, element.
        var pkg = new ZPackage();
        pkg.Write((int)cue);
        pkg.Write(at);
        pkg.Write(dir);
        pkg.Write(size);
        pkg.Write(pitch);
        pkg.Write((int)element);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, CueRpc, pkg);
    }

    /// <summary>Play a cue on this client only.</summary>
    public static void ShowLocal(Cue cue, Vector3 at, Vector3 dir = default, float size = 1f)
        => Show(cue, at, dir, size, 1f, Element.Physical);

    /// <summary>
    /// Reads in exactly Play's write order; an out-of-range cue value is rejected by Show's bounds
    /// check, not here.
    /// </summary>
    static void ReadCue(ZPackage pkg)
    {
        int raw = pkg.ReadInt();
        var at = pkg.ReadVector3();
        var dir = pkg.ReadVector3();
        float size = pkg.ReadSingle();
        float pitch = pkg.ReadSingle();
        var element = (Element)pkg.ReadInt();
        Show((Cue)raw, at, dir, size, pitch, element);
    }

    /// <summary>Whether a point is within the audible range of the camera.</summary>
    static bool Near(Vector3 at)
    {
        var cam = GameCamera.instance;
        // Compares squared distances, so no square root is taken: with a range of 40, a point 30 m
        // away passes because 900 ≤ 1600. With no camera, every point counts as near.
        float range = Tunables.Of("fx.audible");
        return cam == null || (cam.transform.position - at).sqrMagnitude <= range * range;
    }

    static void Show(Cue cue, Vector3 at, Vector3 dir, float size, float pitch, Element element)
    {
        // Rejects unknown cue values from the wire, cues with no recipe, headless runs and points
        // out of range, all before any counter or timer moves.
        if ((int)cue < 0 || (int)cue >= (int)Cue.Count || !recipes.TryGetValue(cue, out var r) || Env.Headless || !Near(at)) return;
        int i = (int)cue;
        // A repeat is dropped only when it is both recent and within 1 m (squared distance under
        // 1); the same cue 2 m away, or after the fx.repeat window, still plays.
        if (Time.time - lastAt[i] < Tunables.Of("fx.repeat") && (lastPos[i] - at).sqrMagnitude < 1f) return;
        if (!frameGate.Pass(i, at)) return;
        // The timer and position are updated only after both gates pass, so a dropped repeat does
        // not extend the quiet window.
        lastAt[i] = Time.time;
        lastPos[i] = at;
        Shown[i]++;
        // A near-zero direction falls back to identity, since LookRotation of a zero vector has no
        // facing.
        var rot = dir.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
        // Records which donor actually played for each cue, capped at 64 entries further down.
        if (!Seen.TryGetValue(cue, out var keep)) Seen[cue] = keep = new List<string>();

        int step = -1;
        // Copied so the javelin's element can swap in its own natural size without changing the
        // shared recipe.
        float natural = r.Natural;
        foreach (var list in r.Steps)
        {
            step++;
            var donors = list;
            // The javelin's burst takes the element's own burst and its natural size.
            if (cue == Cue.JavelinBurst && step == 0 && element != Element.Physical && javelinBurst.TryGetValue(element, out var own))
            {
                // Only step 0 is swapped; a Physical burst keeps the recipe's rock donors and its
                // natural size of 2.
                donors = own;
                natural = javelinNatural[element];
            }
            // Each step plays at most one donor: unresolved donors are skipped, and the first one
            // that spawns is styled and ends the step through the break at the bottom. A failed
            // spawn also ends the step, without trying the rest.
            foreach (var donor in donors)
            {
                // The first step's visual is the picture that gets fitted, tinted and trimmed.
                bool onLead = step == 0 && !donor.StartsWith("sfx_", StringComparison.Ordinal);
                // Picture recipes take their lead from VanillaLook.Picture; every other donor
                // resolves through WaveFx.Resolve.
                var prefab = onLead && r.Picture ? VanillaLook.Picture(donor) : WaveFx.Resolve(donor);
                if (prefab == null) continue;
                var go = Fx.Local(prefab, at, rot);
                if (go == null) break;
                bool silent = donor.StartsWith("sfx_", System.StringComparison.Ordinal);
                // Fitting needs a natural size and applies only to the step-0 visual; later
                // visuals in a recipe with Natural go to the else branch and are scaled by r.Scale
                // alone.
                bool fitted = natural > 0f && step == 0 && !silent;
                if (fitted)
                {
                    try
                    {
                        // The requested size is floored at 0.3, so a tiny or zero size still shows
                        // something.
                        AreaLook.Fit(go, Mathf.Max(0.3f, size), natural, 0f);
                        // Squash flattens only the height after fitting, and switching the
                        // particle systems to Hierarchy scaling makes them follow the changed
                        // transform scale; ThrustBurst at 0.25 keeps a quarter of its fitted
                        // height.
                        if (r.Squash < 1f)
                        {
                            var ls = go.transform.localScale;
                            go.transform.localScale = new Vector3(ls.x, ls.y * r.Squash, ls.z);
                            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                            {
                                var m = ps.main;
                                m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                            }
                        }
                    }
                    catch (Exception e) { LogOnce.Say("[MeleeB]", "fit " + donor + ": " + e.Message, true); }
                }
                else
                {
                    // Without a natural size, the call's size is clamped to 0.2..3 and multiplies
                    // the recipe scale: ThrustPoke with Scale 0.4 and size 2 gives 0.8, and size
                    // 10 gives 1.2.
                    float scale = r.Scale * (natural > 0f ? 1f : Mathf.Clamp(size, 0.2f, 3f));
                    // Skipped at a scale of about 1 and for sounds, so an unscaled donor keeps its
                    // own particle scaling mode.
                    if (!Mathf.Approximately(scale, 1f) && !silent)
                    {
                        go.transform.localScale *= scale;
                        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var m = ps.main;
                            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        }
                    }
                }
                // Volume goes through the game's ZSFX modifier, and pitch multiplies each
                // AudioSource's existing pitch, on every donor including visuals that carry sound.
                if (!Mathf.Approximately(r.Volume, 1f)) foreach (var z in go.GetComponentsInChildren<ZSFX>(true)) z.SetVolumeModifier(r.Volume);
                if (!Mathf.Approximately(pitch, 1f)) foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) a.pitch *= pitch;
                // False only when the javelin burst has swapped in an element's list, which keeps
                // the recipe's fixed Colour off element bursts.
                bool lead = donors == list;
                // Tinted recipes colour the lead by element, with a cool grey for Physical;
                // otherwise a recipe Colour with alpha above zero is used, and recipes without one
                // are not recoloured.
                if (onLead && r.Tinted) VanillaLook.Recolour(go, element == Element.Physical ? new Color(0.85f, 0.88f, 0.92f) : ColourOf(element), r.Gain);
                else if (onLead & lead && r.Colour.a > 0f) VanillaLook.Recolour(go, r.Colour, r.Gain);
                // These calls touch only the lead, and only when the recipe field moves off its
                // default.
                if (onLead && (r.ThinCount < 1f || r.ThinLife < 1f)) VanillaLook.Thin(go, r.ThinCount, r.ThinLife);
                if (onLead && r.Cut > 0f) VanillaLook.Cut(go, r.Cut, r.Tail);
                if (onLead && r.Light < 1f) VanillaLook.Dim(go, r.Light);
                if (onLead && r.Drop != null) VanillaLook.Drop(go, r.Drop);
                // Unless the element is Lightning, ThrustBurst's lead also has VanillaLook.Drop
                // called with the two lighting names.
                if (onLead && cue == Cue.ThrustBurst && element != Element.Lightning) VanillaLook.Drop(go, new[] { "lighting", "lightning" });
                // JavelinFuse uses this to end its fuse sound object after 1 second.
                if (r.Life > 0f) UnityEngine.Object.Destroy(go, r.Life);
                // QuakeBurst's visual gets an extra WaveFx.Thin pass on top of its recipe.
                if (cue == Cue.QuakeBurst && !silent) WaveFx.Thin(go, 0.35f, 0.5f);
                // The cap keeps the bench list bounded, since every play would otherwise append.
                if (keep.Count < 64) keep.Add(donor);
                break;
            }
        }
    }

    /// <summary>Draw a shape here and ask everyone else to.</summary>
    public static void Draw(Shape shape, ZDOID who, Vector3 at, Vector3 dir, float a, float b, Color colour)
    {
        // The field order is the contract with ReadShape: shape, who, position, direction, a, b,
        // colour.
        var pkg = new ZPackage();
        pkg.Write((int)shape);
        pkg.Write(who);
        pkg.Write(at);
        pkg.Write(dir);
        pkg.Write(a);
        pkg.Write(b);
        // The colour goes as one 24-bit RGB integer and alpha is dropped: (1, 0.5, 0) packs as
        // 255<<16 | 128<<8 | 0. ElementOf later matches these bytes back to an element, so element
        // colours survive exactly.
        pkg.Write(Mathf.RoundToInt(colour.r * 255f) << 16 | Mathf.RoundToInt(colour.g * 255f) << 8 | Mathf.RoundToInt(colour.b * 255f));
        // Rewound so the same package can be read through the receive path; the shape is drawn
        // here before any networking is touched.
        pkg.SetPos(0);
        ReadShape(pkg, true);
        Register();
        if (ZRoutedRpc.instance == null) return;
        // Rewound again after the local read, so the package goes out from its start.
        pkg.SetPos(0);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, ShapeRpc, pkg);
    }

    /// <summary>
    /// mine is true only for the local draw from Draw; it brightens ground marks and telegraphs.
    /// Every field is read before the range check.
    /// </summary>
    static void ReadShape(ZPackage pkg, bool mine)
    {
        var shape = (Shape)pkg.ReadInt();
        var who = pkg.ReadZDOID();
        var at = pkg.ReadVector3();
        var dir = pkg.ReadVector3();
        float a = pkg.ReadSingle();
        float b = pkg.ReadSingle();
        var colour = Hex(pkg.ReadInt());
        if (Env.Headless || !Near(at)) return;
        // Counts local and remote draws alike, after the headless and range filters.
        ShapesDrawn++;
        switch (shape)
        {
            case Shape.QuakeRing:
                QuakeRing(at, a, b, mine);
                break;
            case Shape.RidgeRun:
                RidgeRun(at, dir, a, b);
                break;
            case Shape.Streaks:
                Streaks(at, dir, a, b, colour);
                break;
            case Shape.LandingRing:
                // LandingRing uses a as the radius with a fixed 0.25 s life; b is not used.
                Ring(at, a, colour, 0.25f);
                break;
            case Shape.TipTrail:
                TipTrail(who, a, colour);
                break;
            case Shape.JavelinFuse:
                JavelinFuse(who, at, a, b, colour, mine);
                break;
            case Shape.ThrustStreak:
                // ThrustStreak runs a metres along dir from the point, 0.1 m wide, and lives b
                // seconds.
                Streak(at, at + dir.normalized * a, 0.1f, colour, b);
                break;
            case Shape.ConeFan:
                ConeFan(at, dir, a, b, colour);
                break;
            case Shape.Gust:
                Gust(at, dir, a, b);
                break;
            case Shape.Telegraph:
                // Placed at Floor.Under of the point, with the theme taken from reading the sent
                // colour back to an element.
                var telegraph = GroundTelegraph.Windup(Floor.Under(at, 3f, 8f), a, b, ThemeOf(ElementOf(colour)), 0f, null);
                // Another player's telegraph is drawn at 0.6 brightness, and one's own at full.
                if (telegraph != null) telegraph.Dim = mine ? 1f : 0.6f;
                break;
        }
    }

    /// <summary>The shared additive material for lines and trails, on the first shader found.</summary>
    public static Material Additive()
    {
        // Built once and shared by every line and tip trail; while no shader is found, each call
        // returns null and callers draw nothing.
        if (additive != null) return additive;
        var shader = GameShaders.Find("Legacy Shaders/Particles/Additive", "Particles/Standard Unlit", "Sprites/Default");
        if (shader == null) return null;
        // Render queue 3002 sits in the transparent range, and the white tint leaves the colour to
        // the vertex colours set per line.
        additive = new Material(shader) { name = "PT_MeleeBAdditive", renderQueue = 3002 };
        foreach (var prop in new[] { "_TintColor", "_Color" })
            if (additive.HasProperty(prop)) additive.SetColor(prop, Color.white);
        return additive;
    }

    /// <summary>
    /// A glowing line through the points. The colour rides vertex colours; width is world metres.
    /// </summary>
    public static LineRenderer Line(Vector3[] points, float width, Color colour, float life, Vector3 velocity = default, bool loop = false)
    {
        var mat = Additive();
        // Fewer than two points cannot form a line, so null is returned and nothing is spawned.
        if (mat == null || points == null || points.Length < 2) return null;
        var go = new GameObject("PT_MeleeBLine");
        go.transform.position = points[0];
        var local = new Vector3[points.Length];
        // Points are stored relative to the first, with the object placed at that point and
        // useWorldSpace off, so moving the object by a velocity carries the whole line.
        for (int i = 0; i < points.Length; i++) local[i] = points[i] - points[0];

        // A rim and a body on the solid material under a glow pass on the additive one; without a solid material only the glow is drawn.
        LineRenderer Layer(string name, Material mat, float w, int queue)
        {
            var child = new GameObject(name);
            child.transform.SetParent(go.transform, false);
            var lr = child.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.useWorldSpace = false;
            lr.loop = loop;
            lr.positionCount = local.Length;
            lr.widthMultiplier = w;
            lr.numCapVertices = 2;
            lr.alignment = LineAlignment.View;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.textureMode = LineTextureMode.Stretch;
            lr.sortingOrder = queue;
            lr.SetPositions(local);
            return lr;
        }
        // With a solid material, the line is a rim at 1.45× width, a body at 1× and a glow at
        // 1.9×, with sortingOrder 0, 1 and 2 setting their stacking; without one, there is a
        // single glow at the given width.
        var solid = SkillArcFx.SolidShared;
        var rim = solid == null ? null : Layer("rim", solid, width * 1.45f, 0);
        var body = solid == null ? null : Layer("body", solid, width, 1);
        var core = Layer("glow", mat, width * (solid != null ? 1.9f : 1f), 2);
        // LineLife takes over the colour, fade, drift and destruction of all three layers.
        go.AddComponent<LineLife>().Begin(rim, body, core, colour, life, velocity);
        // Callers get the body when it exists, and the glow otherwise.
        return body ?? core;
    }

    /// <summary>One segment.</summary>
    public static void Streak(Vector3 from, Vector3 to, float width, Color colour, float life, Vector3 velocity = default)
        => Line(new[] { from, to }, width, colour, life, velocity);

    /// <summary>A flat ring that follows the ground it lands on.</summary>
    public static void Ring(Vector3 at, float radius, Color colour, float life, float width = 0.18f)
    {
        // 48 points with loop on close the circle, joining the last point back to the first.
        const int steps = 48;
        var points = new Vector3[steps];
        var surface = GroundSurface.At(at);
        for (int i = 0; i < steps; i++)
        {
            float a = i / (float)steps * Mathf.PI * 2f;
            var p = at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius;
            // Each point rides its own terrain height.
            float y = surface.Height(p);
            // Where the surface returns no height, the point keeps the centre's height; each point
            // is then lifted by AboveGrass.
            p.y = (float.IsNaN(y) ? at.y : y) + AboveGrass;
            points[i] = p;
        }
        Line(points, width, colour, life, default, true);
    }

    /// <summary>The quake's ground mark, in amber.</summary>
    static void QuakeRing(Vector3 at, float radius, float delay, bool mine)
        => GroundMark(Floor.Under(at, 3f, 8f), radius, delay, QuakeAmber, mine);

    /// <summary>A vanilla ground effect fitted to the radius, tinted and cut to the given time.</summary>
    public static GameObject GroundMark(Vector3 ground, float radius, float seconds, Color colour, bool mine)
    {
        // Only the first resolvable donor is used; if its spawn fails, null is returned without
        // trying the next donor.
        foreach (var donor in markDonors)
        {
            var go = WaveFx.Resolve(donor);
            if (go == null) continue;
            var e = Fx.Local(go, ground + Vector3.up * 0.3f, Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0));
            if (e == null) return null;
            try
            {
                // The radius is floored at 0.5 and the time at 0.2 s; one's own marks are tinted
                // at gain 1.15 and others' at 0.75, so a player's own mark reads brighter.
                AreaLook.Fit(e, Mathf.Max(0.5f, radius), AreaLook.Natural(donor), 0f);
                VanillaLook.Recolour(e, colour, mine ? 1.15f : 0.75f);
                VanillaLook.Cut(e, Mathf.Max(0.2f, seconds), 0.15f);
                GroundMarks++;
            }
            catch (Exception ex) { LogOnce.Say("[MeleeB]", "mark " + donor + ": " + ex.Message, true); }
            // The mark is returned even when styling threw, so it may show unstyled.
            return e;
        }
        return null;
    }

    /// <summary>
    /// Speed is floored at 1 m/s, so a zero speed still finishes.
    /// </summary>
    static void RidgeRun(Vector3 at, Vector3 dir, float length, float speed)
    {
        new GameObject("PT_RidgeRun") { transform = { position = at } }
            .AddComponent<RidgeTeeth>()
            .Begin(at, dir.normalized, length, Mathf.Max(1f, speed));
    }

    static void Rock(Vector3 at, Vector3 size, float rise, float hold, float sink, Quaternion rot = default)
    {
        // Falls back to a second rock prefab; with neither found, no rock is placed.
        var prefab = WaveFx.Resolve("Rock_3") ?? WaveFx.Resolve("rock4_coast");
        if (prefab == null) return;
        var go = new GameObject("PT_MeleeBRock");
        // A Quaternion left at default is all zeros, not identity, so comparing with default
        // detects an omitted rotation, and that case gets a random yaw.
        go.transform.SetPositionAndRotation(at, rot == default ? Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) : rot);
        try
        {
            // On failure the empty holder is destroyed, so no bare object is left behind.
            CreatedTargets.BuildVisual(go.transform, prefab.transform, 1f, size, 0f);
        }
        catch (Exception e) { LogOnce.Say("[MeleeB]", "rock: " + e.Message, true); UnityEngine.Object.Destroy(go); return; }
        // RiseSink starts the rock below its resting height and raises it from there.
        go.AddComponent<RiseSink>().Begin(at.y, size.y, rise, hold, sink);
    }

    static void ConeFan(Vector3 at, Vector3 dir, float length, float angle, Color colour)
    {
    }

    static void Streaks(Vector3 at, Vector3 dir, float length, float angle, Color colour)
    {
        // The direction is flattened to the ground plane, falling back to world forward if it was
        // vertical or zero.
        dir.y = 0;
        if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
        dir.Normalize();
        // Fans wider than 75° get 7 streaks, and narrower ones get 14.
        int n = angle > 75f ? 7 : 14;
        for (int i = 0; i < n; i++)
        {
            // Each streak leans a random angle within half the fan to either side, and starts
            // 0.4–1.6 m up, 0.3–1 m out and up to 0.3 m to the side.
            var d = Quaternion.AngleAxis(UnityEngine.Random.Range(-angle * 0.5f, angle * 0.5f), Vector3.up) * dir;
            var from = at + Vector3.up * UnityEngine.Random.Range(0.4f, 1.6f) + d * UnityEngine.Random.Range(0.3f, 1f)
                + Vector3.Cross(Vector3.up, d) * UnityEngine.Random.Range(-0.3f, 0.3f);
            float len = UnityEngine.Random.Range(1.2f, 2.2f);
            // The life is AboveGrass seconds and the velocity is length divided by that life, so
            // each streak drifts length metres forward as it fades: a length of 3 gives 3/0.45 ≈
            // 6.7 m/s.
            Streak(from, from + d * len, UnityEngine.Random.Range(0.14f, 0.24f), new Color(colour.r, colour.g, colour.b, 0.9f),
                AboveGrass, d * (length / AboveGrass));
        }
    }

    static void Gust(Vector3 at, Vector3 dir, float length, float angle)
    {
        // Wisps of air fanned through the cone, each a trail flying out and curling.
        var shared = SkillArcFx.SolidShared ?? Additive();
        // With neither material there is nothing to draw with, so no wisps are made.
        if (shared == null) return;
        dir.y = 0;
        if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
        dir.Normalize();
        // The wisp count comes from a tunable and is rounded; zero or less makes none.
        int n = Mathf.RoundToInt(Tunables.Of("gale.wisps"));
        for (int i = 0; i < n; i++)
        {
            // The cone is split into n even slots from −angle×AboveGrass to +angle×AboveGrass,
            // with each wisp jittered inside its own slot: angle 60 and n 4 give 13.5° slots
            // across −27°..27°.
            var d = Quaternion.AngleAxis(Mathf.Lerp(-angle * AboveGrass, angle * AboveGrass, (i + UnityEngine.Random.Range(0.1f, 0.9f)) / n), Vector3.up) * dir;
            var from = at + Vector3.up * UnityEngine.Random.Range(-0.5f, 0.7f) + d * UnityEngine.Random.Range(0.2f, 0.8f);
            var go = new GameObject("PT_GaleWisp");
            go.transform.position = from;
            var tr = go.AddComponent<TrailRenderer>();
            tr.sharedMaterial = shared;
            tr.time = Tunables.Of("gale.wisp.trail");
            tr.minVertexDistance = 0.05f;
            tr.widthMultiplier = UnityEngine.Random.Range(0.11f, 0.2f);
            // The width swells from 30% to full over the first quarter of the trail and thins to
            // nothing at its end.
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0f));
            tr.alignment = LineAlignment.View;
            tr.numCapVertices = 2;
            float ceil = Tunables.Of("gale.wisp.alpha");
            var grad = new Gradient();
            // Alpha starts at the tunable ceiling, falls to 60% of it halfway along the trail and
            // reaches zero at the end.
            grad.SetKeys(new[] { new GradientColorKey(new Color(0.96f, 0.98f, 1f), 0f), new GradientColorKey(new Color(0.85f, 0.9f, 0.97f), 1f) },
                new[] { new GradientAlphaKey(ceil, 0f), new GradientAlphaKey(ceil * 0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            tr.colorGradient = grad;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            // Each wisp flies 75–105% of the length over 0.28–0.4 s, after a start delay of up to
            // 0.12 s.
            go.AddComponent<Wisp>().Begin(from, d, length * UnityEngine.Random.Range(0.75f, 1.05f), UnityEngine.Random.Range(0.28f, 0.4f), UnityEngine.Random.Range(0f, 0.12f));
            GustWisps++;
        }
    }

    /// <summary>A fading trail on the weapon's tip for the given time.</summary>
    static void TipTrail(ZDOID who, float seconds, Color colour)
    {
        // The thrower is looked up by ZDOID on each client; if the object or its right hand is not
        // present here, no trail is drawn.
        var p = ZNetScene.instance?.FindInstance(who)?.GetComponent<Player>();
        if (p == null) return;
        var hand = p.m_visEquipment != null ? p.m_visEquipment.m_rightHand : null;
        if (hand == null) return;
        var mat = Additive();
        if (mat == null) return;
        var anchor = new GameObject("PT_TipTrail");
        // Parented to the right hand so it follows the swing; SetParent with false keeps local
        // values, so the tip's world position is set afterwards.
        anchor.transform.SetParent(hand, false);
        anchor.transform.position = MeleeSkillsB.TipOf(p);
        var tr = anchor.AddComponent<TrailRenderer>();
        tr.sharedMaterial = mat;
        // Trail segments last 0.3 s; TrailLife stops emission at the deadline and removes the
        // anchor 0.4 s later, after the last segment has faded.
        tr.time = 0.3f;
        tr.minVertexDistance = 0.03f;
        tr.widthMultiplier = 0.25f;
        tr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        // The trail's own vertex colours carry the colour.
        var grad = new Gradient();
        grad.SetKeys(new[] { new GradientColorKey(colour, 0f), new GradientColorKey(colour, 1f) },
            new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
        tr.colorGradient = grad;
        tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        tr.receiveShadows = false;
        anchor.AddComponent<TrailLife>().Until = Time.time + seconds;
    }

    /// <summary>
    /// The javelin's fuse: a ground mark under the landing point for the length of the fuse,
    /// and the thrower's object pulsing in the element's colour.
    /// </summary>
    static void JavelinFuse(ZDOID who, Vector3 at, float radius, float fuse, Color colour, bool mine)
    {
        // A physical throw marks the ground in amber, an elemental one in its own colour.
        GroundMark(Floor.Under(at, 3f, 8f), radius, fuse, (int)ElementOf(colour) == 0 ? QuakeAmber : colour, mine);
        // A thrower gets only one FusePulse at a time, so overlapping fuses do not stack their
        // brightening.
        var caster = ZNetScene.instance?.FindInstance(who);
        if (caster != null && caster.GetComponent<FusePulse>() == null) caster.AddComponent<FusePulse>().Begin(fuse, colour);
    }

    /// <summary>Read an element's colour back to its element, or physical where it is none.</summary>
    static Element ElementOf(Color c)
    {
        // Loops over all six element values, skipping Physical, and matches when the summed
        // channel difference is under 0.03; because colours cross the wire as exact bytes, an
        // element colour matches itself, and any other colour reads as Physical.
        for (int i = 0; i < 6; i++)
        {
            var e = (Element)i;
            if (e == Element.Physical) continue;
            var p = ColourOf(e);
            if (Mathf.Abs(p.r - c.r) + Mathf.Abs(p.g - c.g) + Mathf.Abs(p.b - c.b) < 0.03f) return e;
        }
        return Element.Physical;
    }

    /// <summary>A line of rocks rising one per metre along the ridge, at the walk's speed.</summary>
    sealed class RidgeTeeth : MonoBehaviour
    {
        Vector3 at, dir;
        float length, speed, born;
        int made;

        /// <summary>
        /// The direction must be normalised, as RidgeRun does, since each rock is placed made
        /// metres along it.
        /// </summary>
        public void Begin(Vector3 a, Vector3 d, float l, float s)
        {
            at = a; dir = d; length = l; speed = s;
            born = Time.time;
        }

        void Update()
        {
            // The distance covered so far decides the rocks: one per whole metre, up to
            // floor(length). The loop catches up when a frame spans several metres, so speed 8 and
            // length 6.5 give rocks 1–4 by 0.5 s and 6 in total.
            float walked = (Time.time - born) * speed;
            while (made < Mathf.FloorToInt(length) && made + 1 <= walked)
            {
                made++;
                var point = at + dir * made + Vector3.Cross(Vector3.up, dir) * UnityEngine.Random.Range(-0.25f, 0.25f);
                Rock(Floor.Under(point, 3f, 8f), new Vector3(0.35f, 0.4f, 0.5f), 0.12f, 0.6f, 0.3f,
                    Quaternion.LookRotation(dir) * Quaternion.Euler(UnityEngine.Random.Range(-15f, 15f), UnityEngine.Random.Range(-20f, 20f), 0f));
            }
            // The walker lives one metre past the end, so speed 8 and length 6.5 remove it once
            // walked exceeds 7.5, after about 0.94 s; the rocks run their own lifetimes.
            if (walked > length + 1f) Destroy(gameObject);
        }
    }

    /// <summary>One rock rising from below, holding, and sinking back.</summary>
    sealed class RiseSink : MonoBehaviour
    {
        float top, depth, rise, hold, sink, born;

        public void Begin(float y, float d, float r, float h, float s)
        {
            // The depth is the rock's height plus 0.1 m, so it starts fully below its resting
            // height; rise and sink are floored to avoid dividing by zero.
            top = y; depth = d + 0.1f; rise = Mathf.Max(0.02f, r); hold = h; sink = Mathf.Max(0.05f, s);
            born = Time.time;
            // Placed at once, so the rock never shows at full height for a frame.
            Place(0f);
        }

        void Place(float t)
        {
            float p;
            // The rise eases out as −depth×(1−u)², so depth 0.5 and rise 0.12 put it at −0.125
            // after 0.06 s; it then holds at rest and sinks, easing in with −depth×u².
            if (t < rise) { float u = t / rise; p = -depth * (1 - u) * (1 - u); }
            else if (t < rise + hold) p = 0f;
            else { float u = Mathf.Clamp01((t - rise - hold) / sink); p = -depth * (u * u); }
            var pos = transform.position; pos.y = top + p; transform.position = pos;
        }

        void Update()
        {
            float t = Time.time - born;
            // Destroyed once the rise, hold and sink have all run.
            if (t > rise + hold + sink) { Destroy(gameObject); return; }
            Place(t);
        }
    }

    /// <summary>
    /// One gust's wisp: it flies out along its direction, slowing as it goes, and curls
    /// sideways and up while its trail is drawn.
    /// </summary>
    sealed class Wisp : MonoBehaviour
    {
        Vector3 from, dir, side;
        float length, secs, born, curl, phase;
        TrailRenderer tr;

        public void Begin(Vector3 f, Vector3 d, float l, float s, float delay)
        {
            // born is pushed into the future by the delay, so Update waits while t is negative.
            from = f; dir = d; length = l; secs = s; born = Time.time + delay;
            tr = GetComponent<TrailRenderer>();
            // Emission stays off until the flight starts, so no trail is laid while the wisp
            // waits.
            if (tr != null) tr.emitting = false;
            side = Vector3.Cross(Vector3.up, d).normalized;
            // The sway amplitude is 0.18–0.4 m on a random side, with a random phase so the wisps
            // of one gust differ.
            curl = UnityEngine.Random.Range(0.18f, 0.4f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            phase = UnityEngine.Random.Range(0f, 6.28f);
        }

        void Update()
        {
            float t = (Time.time - born) / secs;
            if (t < 0f) return;
            if (tr != null && !tr.emitting && t < 1f) tr.emitting = true;
            float u = Mathf.Clamp01(t);
            // Ease-out: halfway through, drag is 0.75, so three quarters of the length is covered
            // in the first half.
            float drag = 1f - (1f - u) * (1f - u);
            // The side and vertical sway scale with u, so the wisp leaves straight and curls more
            // as it goes; the vertical sway is half the side amplitude.
            transform.position = from + dir * (length * drag)
                + side * (Mathf.Sin(u * 7f + phase) * curl * u)
                + Vector3.up * (Mathf.Cos(u * 5f + phase) * curl * 0.5f * u);
            if (t >= 1f)
            {
                if (tr != null) tr.emitting = false;
                // After arriving it stays for 0.6 s, written in normalised time as 0.6/secs, so
                // its trail can finish fading.
                if (t > 1f + 0.6f / secs) Destroy(gameObject);
            }
        }
    }

    /// <summary>TipTrail's life: the trail emits until its time, then fades out and goes.</summary>
    sealed class TrailLife : MonoBehaviour
    {
        public float Until;
        TrailRenderer tr;

        void Update()
        {
            // The trail is fetched lazily on the first update.
            if (tr == null) tr = GetComponent<TrailRenderer>();
            if (Time.time < Until) return;
            if (tr != null) tr.emitting = false;
            if (Time.time > Until + 0.4f) Destroy(gameObject);
        }
    }

    /// <summary>A fuse burning: the object's materials pulse brighter in the tint for the fuse, then return. Materials are collected again while none were found.</summary>
    sealed class FusePulse : MonoBehaviour
    {
        float born, fuse;
        Color tint;
        readonly System.Collections.Generic.List<Material> mats = new System.Collections.Generic.List<Material>();
        readonly System.Collections.Generic.List<Color> bases = new System.Collections.Generic.List<Color>();

        public void Begin(float seconds, Color c)
        {
            // The fuse is floored at 0.3 s, so the pulse period stays above zero.
            born = Time.time; fuse = Mathf.Max(0.3f, seconds); tint = c;
            Collect();
        }

        void Collect()
        {
            // Renderer.materials hands back per-renderer instances, so changing them tints only
            // this object; each base colour is read from _TintColor, or else _Color.
            mats.Clear(); bases.Clear();
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.materials)
                {
                    if (m == null) continue;
                    string prop = m.HasProperty("_TintColor") ? "_TintColor" : m.HasProperty("_Color") ? "_Color" : null;
                    if (prop == null) continue;
                    mats.Add(m); bases.Add(m.GetColor(prop));
                }
        }

        void Update()
        {
            float t = Time.time - born;
            // Only this component is removed, 0.2 s after the fuse; the object itself stays.
            if (t > fuse + 0.2f)
            {
                for (int i = 0; i < mats.Count; i++)
                    if (mats[i] != null) mats[i].SetColor(mats[i].HasProperty("_TintColor") ? "_TintColor" : "_Color", bases[i]);
                Destroy(this);
                return;
            }
            // If nothing was collected at Begin, a retry runs every fifth frame until materials
            // appear.
            if (mats.Count == 0 && Time.frameCount % 5 == 0) Collect();
            float wave = Mathf.Sin(Mathf.Repeat(t / (fuse / 3f), 1f) * Mathf.PI) * 2f; // three pulses across the fuse
            // With a 3 s fuse each pulse lasts 1 s, and at 0.5 s the wave peaks at 2, adding
            // tint×2×0.5, the full tint, to each channel, capped at 1.5.
            for (int i = 0; i < mats.Count; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                var c = bases[i];
                var lit = new Color(Mathf.Min(1.5f, c.r + tint.r * wave * 0.5f), Mathf.Min(1.5f, c.g + tint.g * wave * 0.5f), Mathf.Min(1.5f, c.b + tint.b * wave * 0.5f), c.a);
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", lit);
                else m.SetColor("_Color", lit);
            }
        }
    }

    /// <summary>A line's colour at two ends, a fade in and out, and a life.</summary>
    sealed class LineLife : MonoBehaviour
    {
        LineRenderer rim, body, glow;
        Color colour;
        float born, life;
        Vector3 vel;

        public void Begin(LineRenderer r, LineRenderer b, LineRenderer g, Color c, float seconds, Vector3 v)
        {
            // The life is floored at 0.05 s, so the normalised time never divides by zero.
            rim = r; body = b; glow = g; colour = c; life = Mathf.Max(0.05f, seconds); born = Time.time; vel = v;
            Paint(1f);
        }

        static void Set(LineRenderer lr, Color c, float tail)
        {
            if (lr == null) return;
            lr.startColor = c;
            // The end colour keeps the hue but scales alpha by tail, so each line fades along its
            // length.
            lr.endColor = new Color(c.r, c.g, c.b, c.a * tail);
        }

        void Paint(float k)
        {
            float a = colour.a * k;
            // The rim is a darkened copy at 0.4 alpha and the body is at 0.9; the glow is at 0.35
            // over a body but full when alone, and it fades to 15% at its far end against half for
            // the other layers.
            Set(rim, new Color(colour.r * 0.22f, colour.g * 0.22f, colour.b * 0.25f, a * 0.4f), 0.5f);
            Set(body, new Color(colour.r, colour.g, colour.b, a * 0.9f), 0.5f);
            Set(glow, new Color(colour.r, colour.g, colour.b, a * (body != null ? 0.35f : 1f)), 0.15f);
        }

        void Update()
        {
            float t = (Time.time - born) / life;
            if (t >= 1f) { Destroy(gameObject); return; }
            if (vel.sqrMagnitude > 0f) transform.position += vel * Time.deltaTime;
            // Fades in over the first 10% of life, holds until 60% and then fades out linearly:
            // with a 1 s life, k is 0.5 at 0.8 s.
            Paint(t < 0.1f ? t / 0.1f : t < 0.6f ? 1f : (1f - (t - 0.6f) / 0.4f));
        }
    }

    /// <summary>A new game forgets the registered RPCs.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    static class Hook
    {
        /// <summary>
        /// Cleared on each new game, so the next Register binds the handlers afresh on that game's
        /// ZRoutedRpc.
        /// </summary>
        static void Postfix() => MeleeBFx.registered = null;
    }

    /// <summary>On the local player's spawn: register the RPCs and warm the effects' prefabs.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class Join
    {
        static void Postfix(Player __instance)
        {
            // Acts only for the local player's spawn; registration happens even when headless, but
            // prewarming does not.
            if (__instance != Player.m_localPlayer) return;
            MeleeBFx.Register();
            if (Env.Headless) return;
            var donors = new System.Collections.Generic.List<GameObject>();
            // Gathers the first resolvable donor of each recipe step, mirroring Show's choice; for
            // a Picture step, the picture is requested instead and the step stops at the first one
            // that exists.
            foreach (var r in MeleeBFx.recipes.Values)
                for (int i = 0; i < r.Steps.Length; i++)
                    foreach (var donor in r.Steps[i])
                    {
                        if (i == 0 && r.Picture)
                        {
                            if (VanillaLook.Picture(donor) != null) break;
                            continue;
                        }
                        var pic = WaveFx.Resolve(donor);
                        if (pic != null) { donors.Add(pic); break; }
                    }
            // Also adds the first resolvable ground mark donor, and further down each element's
            // first resolvable javelin burst.
            foreach (var donor in MeleeBFx.markDonors) { var go = WaveFx.Resolve(donor); if (go != null) { donors.Add(go); break; } }
            foreach (var donor in SkillLooks.Pictures) VanillaLook.Picture(donor);
            // The coroutine runs on the player, so it stops if that object is destroyed.
            __instance.StartCoroutine(MeleeBFx.PicturesReady());
            foreach (var list in MeleeBFx.javelinBurst.Values)
                foreach (var donor in list)
                {
                    var go = WaveFx.Resolve(donor);
                    if (go != null) { donors.Add(go); break; }
                }
            // All the gathered prefabs are handed to Fx.Prewarm in one call.
            Fx.Prewarm(donors);
        }
    }
}
