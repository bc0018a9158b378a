/*
 * Clones an existing creature at scene load into a boss body and a weaker image body, builds two
 * throwing items (a seven-shard fan and a burst around the caster) and an ice-spike prefab, and
 * registers them all. The Register patch builds in a fixed order: the shard before the fan, which
 * needs it as its projectile, then the items and the spike, then the bodies, whose default items
 * must already include the fan and the Wave. At runtime, Strengthen writes a body's health and
 * damage factors into its ZDO. FanPatch replaces the projectile burst for the two items, and
 * WindupPatch announces their wind-ups. The Spike and Body components read ZDO keys to run spike
 * lifetimes and each body's visibility and glow, while static fields hold the built templates
 * under one inactive shelf object.
 */
namespace PassiveTree.Encounters.Mirror;

using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The Reflection, a staff boss.
/// Its body is a humanoid cloned from `Charred_Melee_Dyrnwyn`, so it fights with that
/// sword like any other npc; what this file makes on top are the two items it throws
/// (a fan of glass shards at a distance, one burst around itself up close) and the
/// spikes it raises. A spike's mesh is taken from one of the game's own ice prefabs,
/// with a built wedge when none of them loads.
/// </summary>
public static class MirrorBoss
{
    /// <summary>
    /// Prefab names for the boss body, its images and the spikes. Is and IsImage compare a spawn's
    /// prefab name, or its ZDO prefab hash, against the first two.
    /// </summary>
    public const string Id = "PoV_MirrorBoss";
    public const string ImageId = "PoV_MirrorImage";
    public const string SpikeId = "PoV_MirrorSpike";

    /// <summary>
    /// The creature every body is cloned from; when the scene has no prefab by this name, Make logs
    /// a warning and builds nothing.
    /// </summary>
    public const string Donor = "Charred_Melee_Dyrnwyn";

    /// <summary>
    /// Names of the cloned fan item, Wave item and shard projectile; CopyItem files the two items
    /// under their ids in copies.
    /// </summary>
    public const string FanId = "PoV_MirrorBoss_Fan";
    public const string WaveId = "PoV_MirrorBoss_Wave";
    public const string ShardId = "PoV_MirrorBoss_Shard";

    /// <summary>
    /// Emission strengths for the two body kinds; Body.Update multiplies Glow by 0.2 for an image
    /// (0.5 for the boss) and then by its pulse.
    /// </summary>
    public const float GlowBoss = 0.5f;
    public const float GlowImage = 0.2f;
    /// <summary>
    /// The boss template; Register builds it only while this is null, so later scene loads reuse
    /// the first build.
    /// </summary>
    private static GameObject made;
    /// <summary>Images are made from the same donor, quieter and softer.</summary>
    private static GameObject image;
    /// <summary>
    /// Template for every spike; RaiseAnchor and RaisePrison place nothing while it is null.
    /// </summary>
    private static GameObject spike;
    private static GameObject fan, wave, shard;
    /// <summary>
    /// Inactive holder for all templates; anything instantiated under it is inactive in the
    /// hierarchy, so the clones do not wake up as live objects.
    /// </summary>
    private static Transform shelf;
    /// <summary>
    /// Seconds and metres passed to MirrorBossShow: WindupPatch sends the two wind-ups (the Wave's
    /// with its radius), and FanPatch sends WaveSeconds with the Wave itself.
    /// </summary>
    public const float FanWindup = 1.06f;
    public const float WaveWindup = 2f;
    public const float WaveRadius = 9f;
    public const float WaveSeconds = 0.6f;

    /// <summary>
    /// Counters raised by FanPatch: one per fan throw, one per shard spawned and one per Wave sent.
    /// Nothing here resets them.
    /// </summary>
    public static int FanShots, FanShards, Waves;

    /// <summary>
    /// The Ash Lands level from BiomeLevels, passed to CreatureLevels.Set as the native level of
    /// every body.
    /// </summary>
    public static int Native => BiomeLevels.Of(Heightmap.Biome.AshLands);
    private static float K(string id) => Tunables.Of(id);

    /// <summary>
    /// The adjustable values K reads. Readers clamp them: HealthFactor and DamageFactor floor the
    /// base at 0.1 and the Deep North extra at 1, scale is held to 0.8–1.6, the guard return to
    /// 0–100 %, and the image shares to 1–100 %.
    /// </summary>
    internal static readonly Tunables.Knob[] Knobs =
    {
        new Tunables.Knob("mirror.boss.hp", Stat.ItemQuantityPct,
            "The Reflection: health over the boss ladder at the mirror's level", 1.5f, false, "x"),
        new Tunables.Knob("mirror.boss.dmg", Stat.ItemQuantityPct,
            "The Reflection: damage over the boss ladder at the mirror's level", 1.15f, false, "x"),
        new Tunables.Knob("mirror.boss.north-hp", Stat.ItemQuantityPct,
            "The Reflection in the Deep North: health on top", 1.6f, false, "x"),
        new Tunables.Knob("mirror.boss.north-dmg", Stat.ItemQuantityPct,
            "The Reflection in the Deep North: damage on top", 1.25f, false, "x"),
        new Tunables.Knob("mirror.boss.scale", Stat.ItemQuantityPct,
            "The Reflection: body size against the donor", 1.15f, false, "x"),
        new Tunables.Knob("mirror.boss.guard-return", Stat.ItemQuantityPct,
            "Reflection's Guard: share of the damage dealt to it that comes back to the attacker (the Deep North: all of it)",
            60f, false, "%"),
        new Tunables.Knob("mirror.boss.image-hp", Stat.ItemQuantityPct,
            "Image of the Reflection: health as a share of the Reflection's", 15f, false, "%"),
        new Tunables.Knob("mirror.boss.image-dmg", Stat.ItemQuantityPct,
            "Image of the Reflection: damage as a share of the Reflection's", 50f, false, "%")
    };
    /// <summary>
    /// Stable hashes of the two prefab names, matched against a ZDO's prefab so Is and IsImage
    /// recognise a networked instance even when its GameObject name differs.
    /// </summary>
    private static readonly int hash = "PoV_MirrorBoss".GetStableHashCode();
    private static readonly int imageHash = "PoV_MirrorImage".GetStableHashCode();

    /// <summary>
    /// The body is dyed with an icy blue-grey: `Glass` is the dark main colour, scaled by
    /// the donor's own brightness, and `Glow` is the light its emission and lamps carry.
    /// </summary>
    public static readonly Color Glass = new(0.16f, 0.17f, 0.20f);
    /// <summary>
    /// Glow also colours every light and is the top of the particle colour range, with Dust as the
    /// bottom.
    /// </summary>
    public static readonly Color Glow  = new(0.80f, 0.86f, 0.95f);
    public static readonly Color Dust  = new(0.58f, 0.61f, 0.67f);

    /// <summary>
    /// Item id to cloned item template; the CopyPrefab patch uses it to restore a null drop prefab
    /// on a spawned copy.
    /// </summary>
    private static readonly Dictionary<string, GameObject> copies = new();

    /// <summary>True for every spawn the mod made, whichever element form it took.</summary>
    public static bool Is(Character c) =>
        c != null && (Utils.GetPrefabName(c.gameObject) == Id ||
            (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetPrefab() == hash));
    /// <summary>
    /// The same two-way test as Is, against ImageId and its hash.
    /// </summary>
    public static bool IsImage(Character c) =>
        c != null && (Utils.GetPrefabName(c.gameObject) == ImageId ||
            (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetPrefab() == imageHash));
    /// <summary>
    /// A name-only test that matches the boss id and never the image id.
    /// </summary>
    public static bool Is(string prefab) => prefab == Id;

    /// <summary>
    /// True from the Deep North's level upward, so every North check follows BiomeLevels.
    /// </summary>
    public static bool North(int level) => level >= BiomeLevels.Of(Heightmap.Biome.DeepNorth);
    /// <summary>
    /// With a base of 1.5 and a Deep North extra of 1.6, a North level gives 1.5 × 1.6 = 2.4, and
    /// any other level gives 1.5.
    /// </summary>
    public static float HealthFactor(int level) =>
        Mathf.Max(0.1f, K("mirror.boss.hp")) * (North(level) ? Mathf.Max(1f, K("mirror.boss.north-hp")) : 1f);
    /// <summary>
    /// Same shape as health: with 1.15 and 1.25, a North level gives about 1.44.
    /// </summary>
    public static float DamageFactor(int level) =>
        Mathf.Max(0.1f, K("mirror.boss.dmg")) * (North(level) ? Mathf.Max(1f, K("mirror.boss.north-dmg")) : 1f);

    /// <summary>In the Deep North the Reflection gives all of the hit back.</summary>
    public static float GuardReturn(int level)
    {
        // The tunable is ignored in the Deep North.
        if (North(level)) return 1f;
        // Percent to fraction: 60 gives 0.6, 150 is clamped to 1, and a negative value gives 0.
        return Mathf.Clamp(K("mirror.boss.guard-return"), 0f, 100f) / 100f;
    }

    /// <summary>Two Images, three in the Deep North.</summary>
    public static int ImagesFor(int level) => North(level) ? 3 : 2;

    public static bool Made => made != null;

    /// <summary>
    /// The item templates, null until Register has built them.
    /// </summary>
    public static GameObject Fan => fan;
    public static GameObject Wave => wave;

    private static GameObject Make(ZNetScene scene, bool asImage)
    {
        // Builds one body template. It must run after the fan and Wave exist, because it copies
        // them into the body's default items.
        var donor = scene.GetPrefab(Donor);
        if (donor == null) { Plugin.Log?.LogWarning("[Mirror] the Reflection: no " + Donor + " in the scene"); return null; }
        var id = asImage ? ImageId : Id;
        // Instantiating under the inactive shelf keeps the template from running as a live
        // creature.
        var go = Object.Instantiate(donor, shelf, false);
        go.name = id;
        EnemyDifficulty.Kin(id, Donor);

        // A non-positive tunable falls back to 1.15 before clamping, so 0 gives 1.15 and 2 gives
        // 1.6 times the donor's scale.
        var scale = K("mirror.boss.scale");
        go.transform.localScale = donor.transform.localScale *
            Mathf.Clamp(scale > 0f ? scale : 1.15f, 0.8f, 1.6f);

        var character = go.GetComponent<Character>();
        if (character != null)
        {
            character.m_name = asImage ? L.Id("enc.mirror.image.name", "Image of the Reflection")
                                       : L.Id("enc.mirror.boss.name", "The Reflection");
            character.m_boss = !asImage; // Images have no bossstone row, so no HUD bar
            // Only the boss sets the Reflection's defeat key, so killing an image never counts as
            // the win.
            character.m_defeatSetGlobalKey = asImage ? "" : MonolithBoss.Reflection.DefeatKey;
            character.m_bossEvent = "";
            // A Fader's health is the floor for the body.
            var bulk = scene.GetPrefab("Fader")?.GetComponent<Character>();
            // This only raises health. If the Fader prefab cannot be found or is weaker, the
            // donor's own value stays.
            if (bulk != null && bulk.m_health > character.m_health) character.m_health = bulk.m_health;
            character.m_tolerateWater = true;

            // Drop the donor's death spawns and ragdoll, keep the rest, then add a shatter.
            var kept = new List<EffectList.EffectData>();
            // Effects with no prefab are dropped, as are those that spawn a Character or a
            // Ragdoll; this removes the creature spawns and corpse from the donor's death.
            foreach (var effect in character.m_deathEffects.m_effectPrefabs)
            {
                if (effect?.m_prefab == null) continue;
                if (effect.m_prefab.GetComponent<Character>() != null ||
                    effect.m_prefab.GetComponent<Ragdoll>() != null) continue;
                kept.Add(effect);
            }
            // The medium destruction effect is preferred and the small one is the fallback. With
            // neither, no shatter is added and only the kept effects remain.
            var shatterVfx = scene.GetPrefab("vfx_corpse_destruction_medium") ??
                             scene.GetPrefab("vfx_corpse_destruction_small");
            if (shatterVfx != null)
                kept.Add(new EffectList.EffectData { m_prefab = shatterVfx, m_enabled = true,
                    m_scale = true, m_inheritParentScale = true });
            character.m_deathEffects.m_effectPrefabs = kept.ToArray();
        }

        // The donor's own lines would have it greet and taunt. The Mirror is silent.
        var ai = go.GetComponent<BaseAI>();
        if (ai != null) { ai.m_spawnMessage = ""; ai.m_deathMessage = ""; ai.m_alertedMessage = ""; }

        // A reflection carries no loot.
        var drops = go.GetComponent<CharacterDrop>();
        if (drops != null) drops.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>();

        // Removed at once, including on inactive children, so the template is already free of boss
        // stones when Register registers it.
        foreach (var stone in go.GetComponentsInChildren<BossStone>(true)) Object.DestroyImmediate(stone);

        // Humanoid melee equips m_defaultItems on spawn; the fans go in beside the
        // donor's blade rather than replacing it.
        var human = go.GetComponent<Humanoid>();
        if (human != null)
        {
            // Rebuilds the donor's list with nulls and duplicates dropped before the new items are
            // added.
            var items = new List<GameObject>();
            if (human.m_defaultItems != null)
                foreach (var item in human.m_defaultItems)
                    if (item != null && !items.Contains(item)) items.Add(item);
            // Every body gets the fan.
            if (fan != null) items.Add(fan);
            // The Wave is the boss's own throw; Images do not get it.
            if (wave != null && !asImage) items.Add(wave);
            human.m_defaultItems = items.ToArray();
        }

        // Glazes the template; Body glazes again at runtime, and materials already named
        // "(reflection)" are kept, so the second pass does not stack.
        Glaze(go, asImage);
        // The Image flag is set on the template and picked up by every spawned copy, and it drives
        // the dimmer lamp and glow.
        go.AddComponent<Body>().Image = asImage;
        // Only the boss gets MirrorBossMind; images are driven by the donor's AI alone.
        if (!asImage) go.AddComponent<MirrorBossMind>();
        Plugin.Log?.LogInfo("[Mirror] " + id + " is made from " + Donor +
            (human != null ? ", attacks: " + string.Join(", ", System.Array.ConvertAll(human.m_defaultItems, i => i.name)) : ""));
        return go;
    }

    // ---------- look ----------------------------------------------------------

    /// <summary>
    /// Give every surface of the body a clone of its material, made to look like a
    /// mirrored crystal. Particles and lights take the same colours.
    /// </summary>
    public static void Glaze(GameObject go, bool asImage)
    {
        // Renderers are included even when inactive, so parts switched on later are already
        // glazed.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            // Particle, line and trail renderers keep their materials; particles are recoloured
            // below instead.
            if (r is ParticleSystemRenderer) continue;
            if (r is LineRenderer || r is TrailRenderer) continue;
            if (r.gameObject.name == "PoV_MirrorShroud") continue; // finished the shell's way

            // A fresh array is filled slot by slot, and a null material leaves its slot null.
            var mats = r.sharedMaterials;
            var next = new Material[mats.Length];
            var changed = false;
            for (var m = 0; m < mats.Length; m++)
            {
                if (mats[m] == null) continue;
                // An already glazed material is kept as it is.
                if (mats[m].name.Contains("(reflection)")) { next[m] = mats[m]; continue; }
                // Cloned so the donor's shared material, used by every ordinary donor creature,
                // stays untouched.
                var clone = new Material(mats[m]) { name = mats[m].name + " (reflection)" };
                changed = true;
                // Held items glow brighter than the body.
                var held = Held(r.transform);
                // A held item gets glow 1.6, brightness 2.4 and blade handling; an image body gets
                // 0.2 and 0.8; the boss body gets 0.5 and 1.0.
                Mirror(clone, held ? 1.6f : asImage ? GlowImage : 0.5f, held ? 2.4f : asImage ? 0.8f : 1.0f, held);
                next[m] = clone;
            }
            // Assigned only when something was cloned, so a renderer whose materials were all
            // glazed already is left alone.
            if (changed) r.sharedMaterials = next;
        }

        // The whole body is one colour, effects included.
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Particles start at a random colour between Dust and Glow, and colour-over-lifetime
            // is switched off so the donor's gradient cannot tint them back.
            var main = ps.main;
            main.startColor = new ParticleSystem.MinMaxGradient(Dust, Glow);
            var fade = ps.colorOverLifetime;
            if (fade.enabled) fade.enabled = false;
        }
        // Every light, inactive ones included, takes Glow.
        foreach (var l in go.GetComponentsInChildren<Light>(true)) l.color = Glow;
    }

    /// <summary>
    /// True when the transform hangs under an attach point, below the character itself.
    /// </summary>
    private static bool Held(Transform t)
    {
        // Walks up from t toward the root and stops at the first Character; the Character's own
        // name is still checked first. A mesh under a node called "RightHand_Attach" gives true,
        // and a body mesh directly under the character gives false.
        for (var c = t; c != null; c = c.parent)
        {
            if (c.name.IndexOf("attach", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (c.GetComponent<Character>() != null) break;
        }
        return false;
    }

    /// <summary>
    /// Make a material read as a mirror: darkened glass colour, glossy, and glowing
    /// only where it already had emission (or is a held blade).
    /// </summary>
    public static void Mirror(Material m, float glow, float bright, bool blade = false)
    {
        // Remembers the first non-null emission texture under either property name, so the glow
        // can follow the donor's emission areas.
        Texture original = null;
        foreach (var prop in new[] { "_EmissionMap", "_EmissiveTex" })
            if (m.HasProperty(prop) && m.GetTexture(prop) != null) { original = m.GetTexture(prop); break; }
        // A shader that cannot run here is swapped for Standard when it can be found; properties
        // the two shaders share keep their values.
        if (m.shader != null && !m.shader.isSupported)
        {
            var fallback = Shader.Find("Standard");
            if (fallback != null) m.shader = fallback;
        }
        // Blades move to the creature shader with their main texture carried over. White emission
        // maps make the whole blade glow, and original is set so the emission branch below
        // switches on.
        if (blade)
        {
            var creature = Shader.Find("Custom/Creature");
            if (creature != null && creature.isSupported && m.shader != creature)
            {
                var kept = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                m.shader = creature;
                if (kept != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", kept);
            }
            foreach (var prop in new[] { "_EmissionMap", "_EmissiveTex" })
                if (m.HasProperty(prop)) m.SetTexture(prop, Texture2D.whiteTexture);
            original = Texture2D.whiteTexture;
        }

        if (m.HasProperty("_Color"))
        {
            var c = m.GetColor("_Color");
            // Darkened, not desaturated.
            var shade = Mathf.Clamp(c.grayscale, 0.3f, 1f);
            m.SetColor("_Color", new Color(Glass.r * shade * bright, Glass.g * shade * bright,
                Glass.b * shade * bright, c.a));
        }
        // Blades are a little less glossy and less metallic than the body.
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", blade ? 0.72f : 0.76f);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", blade ? 0.72f : 0.76f);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", blade ? 0.15f : 0.3f);

        if (m.HasProperty("_EmissionColor"))
        {
            // A map found only under _EmissiveTex is copied into _EmissionMap when that slot is
            // empty.
            if (original != null && m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") == null)
                m.SetTexture("_EmissionMap", original);
            // The glow stays on only where the donor had an emission map, or on a blade. At glow
            // 0.5 the colour is Glow × 0.5 ≈ (0.40, 0.43, 0.48); every other surface is set to
            // black with the keyword off.
            if (original != null || blade)
            {
                m.SetColor("_EmissionColor", Glow * glow);
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            else
            {
                m.SetColor("_EmissionColor", Color.black);
                m.DisableKeyword("_EMISSION");
            }
        }

    }

    // Glazed returns the glazed materials that glow. The test is the emission itself
    // and not whether a map happened to survive.
    internal static List<Material> Glazed(GameObject go)
    {
        // Collects each distinct glazed material whose emission is on by keyword or colour.
        // Body.Update rewrites these materials' emission colour to pulse the body.
        var found = new List<Material>();
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
            foreach (var m in r.sharedMaterials)
                if (m != null && m.name.Contains("(reflection)") && m.HasProperty("_EmissionColor") &&
                    (m.IsKeywordEnabled("_EMISSION") || m.GetColor("_EmissionColor").maxColorComponent > 0.001f) &&
                    !found.Contains(m)) found.Add(m);
        }
        return found;
    }

    // ---------- the shell ------------------------------------------------------

    private static Material shroud;

    /// <summary>The shell material if it has been made, else null.</summary>
    public static Material ShroudMade => shroud;

    /// <summary>
    /// One material for every cover, made once from the shroud's look.
    /// </summary>
    public static Material Shroud
    {
        get
        {
            // Built once and then shared. While MirrorShroud.Look is null, this returns null
            // without caching, so Body.Dress tries again on its next call.
            if (shroud != null) return shroud;
            var look = MirrorShroud.Look;
            if (look == null) return null;
            shroud = new Material(look) { name = "PoV_MirrorShroud (reflection)" };
            // These property names belong to the shroud's shader; the material is darker than
            // Glass and starts with a thin veil of 0.12, the same resting value Body restores.
            shroud.SetColor("_Color", new Color(0.26f, 0.27f, 0.31f, 1f));
            shroud.SetFloat("_Veil", 0.12f);
            shroud.SetFloat("_Wisps", 0.6f);
            shroud.SetFloat("_Rim", 0.8f);
            shroud.SetFloat("_RimPower", 2.8f);
            shroud.SetFloat("_Puff", 0.045f);
            shroud.SetFloat("_Drift", 0.3f);
            MirrorLooks.Boss(shroud);
            return shroud;
        }
    }

    // ---------- the two projectiles -------------------------------------------

    /// <summary>
    /// A hidden clone of a vanilla item under a new name.
    /// </summary>
    private static GameObject CopyItem(ZNetScene scene, string from, string id)
    {
        // The source must be an item; anything else yields null and a warning.
        var donor = scene.GetPrefab(from);
        if (donor == null || donor.GetComponent<ItemDrop>() == null)
        {
            Plugin.Log?.LogWarning("[Mirror] the Reflection: no item " + from);
            return null;
        }

        var go = Object.Instantiate(donor, shelf, false);
        go.name = id;
        // Recorded so the CopyPrefab patch can restore this template as the drop prefab of spawned
        // copies.
        copies[id] = go;
        // Point the clone's drop prefab at itself rather than at its donor.
        go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
        return go;
    }

    private static GameObject MakeShard(ZNetScene scene)
    {
        // The shard is a clone of the game's ice-shard staff projectile.
        var donor = scene.GetPrefab("staff_iceshard_projectile");
        if (donor == null) { Plugin.Log?.LogWarning("[Mirror] the Reflection: no staff_iceshard_projectile"); return null; }
        var go = Object.Instantiate(donor, shelf, false);
        go.name = ShardId;
        var proj = go.GetComponent<Projectile>();
        if (proj != null)
        {
            // A little gravity so stray shards come down.
            proj.m_gravity = 0.25f;
            // At the fan's 26 m/s, a lifetime of 2.6 s carries a shard about 68 m before it
            // expires, gravity aside.
            proj.m_ttl = 2.6f;
            // Keeps the donor's hit radius when it is already larger than 0.18.
            proj.m_rayRadius = Mathf.Max(proj.m_rayRadius, 0.18f);
        }
        // The donor's iceshard, larger and mirrored like its owner.
        go.transform.localScale = go.transform.localScale * 1.35f;
        // Unlike Glaze, every material is cloned unconditionally, with the same glow and
        // brightness and no held check.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
            var mats = r.sharedMaterials;
            var next = new Material[mats.Length];
            for (var m = 0; m < mats.Length; m++)
            {
                if (mats[m] == null) continue;
                var clone = new Material(mats[m]) { name = mats[m].name + " (reflection)" };
                Mirror(clone, 0.9f, 1.4f, false);
                next[m] = clone;
            }
            r.sharedMaterials = next;
        }
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.startColor = new ParticleSystem.MinMaxGradient(Dust, Glow);
            var fade = ps.colorOverLifetime;
            if (fade.enabled) fade.enabled = false;
        }
        // Lights take Glow at 60 % of their intensity.
        foreach (var l in go.GetComponentsInChildren<Light>(true)) { l.color = Glow; l.intensity *= 0.6f; }
        go.AddComponent<MirrorRules.FarOnly>();
        return go;
    }

    // ---------- the weapons ----------------------------------------------------

    /// <summary>
    /// Replaces the item's own direct `attach` children with a copy of the `attach`
    /// of `charred_dyrnwyn_greatsword_swing`. Only the direct children of the item go,
    /// so deeper bones survive.
    /// </summary>
    private static void HoldSword(GameObject item, ZNetScene scene)
    {
        // Nothing changes when the sword prefab or its attach child cannot be found.
        var sword = scene.GetPrefab("charred_dyrnwyn_greatsword_swing");
        Transform src = sword != null ? sword.transform.Find("attach") : null;
        if (src == null) return;
        var stale = new List<Transform>();
        foreach (Transform child in item.transform)
            if (child.name.StartsWith("attach")) stale.Add(child);
        foreach (var child in stale)
        {
            // Destroyed immediately, so the copy added below is the only direct child named
            // "attach" from then on.
            child.name = "attach_gone";
            child.gameObject.SetActive(false);
            Object.DestroyImmediate(child.gameObject);
        }
        // The copy keeps the sword's local offset, rotation and scale under the item.
        var mine = Object.Instantiate(src.gameObject, item.transform);
        mine.name = "attach";
        mine.transform.localPosition = src.localPosition;
        mine.transform.localRotation = src.localRotation;
        mine.transform.localScale = src.localScale;
    }

    /// <summary>
    /// Built from the fire staff. The shard must exist first: if it is null, the projectile stays
    /// null and FanPatch leaves the vanilla burst alone.
    /// </summary>
    private static GameObject MakeFan(ZNetScene scene)
    {
        var go = CopyItem(scene, "charred_magestaff_fire", FanId);
        if (go == null) return null;
        HoldSword(go, scene);
        var data = go.GetComponent<ItemDrop>().m_itemData;
        var shared = data.m_shared;
        shared.m_name = "$pov_mirror_fan";
        // Base damage before any modifiers: 70 slash and 70 spirit per shard.
        shared.m_damages = new HitData.DamageTypes { m_slash = 70f, m_spirit = 70f };
        shared.m_attackForce = 25f;
        var atk = shared.m_attack;
        atk.m_attackType = Attack.AttackType.Projectile;
        atk.m_attackAnimation = "attack_throw";
        atk.m_attackProjectile = shard;
        // Seven shards, which FanPatch spreads over 60 degrees at −30, −20, −10, 0, 10, 20 and 30
        // degrees around the aim.
        atk.m_projectiles = 7;
        atk.m_projectileBursts = 1;
        atk.m_projectileVel = 26f;
        atk.m_projectileVelMin = 26f;
        atk.m_projectileAccuracy = 0f;
        atk.m_projectileAccuracyMin = 0f;
        // FanPatch spawns shards 1.7 up and 1.2 forward from the body's origin.
        atk.m_attackRange = 1.2f;
        atk.m_attackHeight = 1.7f;
        atk.m_speedFactor = 0f;
        atk.m_speedFactorRotation = 0.6f;
        atk.m_hitTerrain = true;
        // The AI throws the fan at targets between 6 and 18 m away, at most once every 7 s, within
        // 25 degrees of facing, and also while walking.
        shared.m_aiAttackRange = 18f;
        shared.m_aiAttackRangeMin = 6f;
        shared.m_aiAttackInterval = 7f;
        shared.m_aiPrioritized = true;
        shared.m_aiAttackMaxAngle = 25f;
        shared.m_aiWhenWalking = true;
        // Usable at any health.
        shared.m_aiMaxHealthPercentage = 1f;
        shared.m_aiMinHealthPercentage = 0f;
        return go;
    }

    private static GameObject MakeWave(ZNetScene scene)
    {
        // Built from the summon staff. With no projectile set, FanPatch intercepts the Wave before
        // its projectile check, so the show draws the whole effect.
        var go = CopyItem(scene, "charred_magestaff_summon", WaveId);
        if (go == null) return null;
        HoldSword(go, scene);
        var data = go.GetComponent<ItemDrop>().m_itemData;
        var shared = data.m_shared;
        shared.m_name = "$pov_mirror_wave";
        // Base damage of 110 slash and 110 spirit; FanPatch sends its total to the show along with
        // the force.
        shared.m_damages = new HitData.DamageTypes { m_slash = 110f, m_spirit = 110f };
        shared.m_attackForce = 70f;
        var atk = shared.m_attack;
        atk.m_attackType = Attack.AttackType.Projectile;
        atk.m_attackAnimation = "attack_fireaoe";
        atk.m_attackProjectile = null;
        atk.m_projectiles = 1;
        atk.m_projectileBursts = 1;
        atk.m_speedFactor = 0f;
        atk.m_speedFactorRotation = 0f;
        atk.m_hitTerrain = false;
        // Used only on targets within 7 m, at most every 14 s, in any direction.
        shared.m_aiAttackRange = 7f;
        shared.m_aiAttackRangeMin = 0f;
        shared.m_aiAttackInterval = 14f;
        shared.m_aiPrioritized = true;
        shared.m_aiAttackMaxAngle = 180f;
        shared.m_aiWhenWalking = true;
        shared.m_aiMaxHealthPercentage = 0.7f; // a gap-closer, not a first act
        shared.m_aiMinHealthPercentage = 0f;
        return go;
    }

    /// <summary>Whether the held item is a fan or the Wave, read off its name.</summary>
    public static bool IsFan(ItemDrop.ItemData w) => w?.m_shared != null && w.m_shared.m_name == "$pov_mirror_fan";
    /// <summary>
    /// Both tests read m_name, so renaming the items in MakeFan or MakeWave would turn off FanPatch
    /// and WindupPatch for them.
    /// </summary>
    public static bool IsWave(ItemDrop.ItemData w) => w?.m_shared != null && w.m_shared.m_name == "$pov_mirror_wave";

    // ---------- the spikes ----------------------------------------------------

    private static GameObject MakeSpike(ZNetScene scene)
    {
        // Built from an empty GameObject rather than a clone, so it carries only what is added
        // here.
        var go = new GameObject(SpikeId);
        go.transform.SetParent(shelf, false);
        var nv = go.AddComponent<ZNetView>();
        // Marked non-persistent and not distant.
        nv.m_persistent = false;
        nv.m_distant = false;
        nv.m_type = ZDO.ObjectType.Default;

        var destructible = go.AddComponent<Destructible>();
        // The template's health; RaiseAnchor and RaisePrison write each spike's own health into
        // its ZDO.
        destructible.m_health = 200f;
        // Any tool tier can damage it.
        destructible.m_minToolTier = 0;
        destructible.m_autoCreateFragments = false;
        // Chop is ignored, frost resisted and poison has no effect; every other damage type lands
        // normally.
        destructible.m_damages = new HitData.DamageModifiers
        {
            m_blunt  = HitData.DamageModifier.Normal,
            m_slash  = HitData.DamageModifier.Normal,
            m_pierce = HitData.DamageModifier.Normal,
            m_chop   = HitData.DamageModifier.Ignore,
            m_pickaxe = HitData.DamageModifier.Normal,
            m_fire   = HitData.DamageModifier.Normal,
            m_frost  = HitData.DamageModifier.Resistant,
            m_lightning = HitData.DamageModifier.Normal,
            m_poison = HitData.DamageModifier.Immune,
            m_spirit = HitData.DamageModifier.Normal
        };
        // Break and hit effects are added only when their prefabs exist; the hit effect falls back
        // from the visual to the sound.
        var break0 = scene.GetPrefab("vfx_ice_destroyed");
        if (break0 != null)
            destructible.m_destroyedEffect = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = break0, m_enabled = true } } };
        var hit = scene.GetPrefab("vfx_ice_hit") ?? scene.GetPrefab("sfx_ice_hit");
        if (hit != null)
            destructible.m_hitEffect = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = hit, m_enabled = true } } };

        // A blocker, not decoration. The wall sits on the static_solid layer, so the body
        // cannot walk through it and pathing treats it as an obstacle.
        var wall = new GameObject("wall");
        wall.transform.SetParent(go.transform, false);
        wall.layer = LayerMask.NameToLayer("static_solid");
        var box = wall.AddComponent<BoxCollider>();
        // A box 2.7 wide, 2.8 tall and 0.7 deep, centred 1.4 up so its base sits at the spike's
        // origin; the Wedge has the same size.
        box.center = Vector3.up * 1.4f;
        box.size = new Vector3(2.7f, 2.8f, 0.7f);

        // The mesh comes out of the first of these ice prefabs that loads, and the
        // wedge is used only if none of them does.
        Mesh shard = null;
        Material look = null;
        foreach (var name in new[] { "caverock_ice_stalagmite", "caverock_ice_pillar_wall",
            "IceSpike01", "ice_rock1" })
        {
            var src = scene.GetPrefab(name);
            var mf = src != null ? src.GetComponentInChildren<MeshFilter>(true) : null;
            var mr = src != null ? src.GetComponentInChildren<MeshRenderer>(true) : null;
            // A source counts only when it has both a mesh and a material.
            if (mf != null && mf.sharedMesh != null && mr != null && mr.sharedMaterial != null)
            { shard = mf.sharedMesh; look = mr.sharedMaterial; break; }
        }

        var look2 = new GameObject("look");
        look2.transform.SetParent(go.transform, false);
        var mesh = look2.AddComponent<MeshFilter>();
        Renderer r;

        if (shard != null)
        {
            mesh.sharedMesh = shard;
            var b = shard.bounds;
            // Fitting the borrowed mesh to 2.4 × 2.8 × 0.9: a mesh 1 m wide and 4 m tall scales to
            // (2.4, 0.7, 0.9). The 0.5 floors keep tiny meshes from blowing up.
            var h = Mathf.Max(0.5f, b.size.y);
            var w = Mathf.Max(0.5f, Mathf.Max(b.size.x, b.size.z));
            look2.transform.localScale = new Vector3(2.4f / w, 2.8f / h, 0.9f / w);
            // Stood on the ground rather than floating half a body up.
            look2.transform.localPosition = new Vector3(0f, -b.min.y * (2.8f / h), 0f);
        }
        else
        {
            // With no ice prefab, look stays null and the wedge gets a Standard material below.
            mesh.sharedMesh = Wedge();
        }

        var spikeMat = look != null ? new Material(look) : new Material(Shader.Find("Standard"));
        spikeMat.name = "PoV_MirrorSpike (reflection)";
        // Emission maps are cleared first, so Mirror finds no original and turns the glow off; the
        // spike is glossy glass without light.
        if (spikeMat.HasProperty("_EmissionMap")) spikeMat.SetTexture("_EmissionMap", null);
        if (spikeMat.HasProperty("_EmissiveTex")) spikeMat.SetTexture("_EmissiveTex", null);
        Mirror(spikeMat, 0f, 1.5f);
        r = look2.AddComponent<MeshRenderer>();
        r.sharedMaterial = spikeMat;
        r.shadowCastingMode = ShadowCastingMode.On;

        go.AddComponent<Spike>();
        return go;
    }

    private static Mesh Wedge()
    {
        // A base of 2.7 × 0.7 at y = 0 rising to a 0.6 m ridge at 2.8 m; the 24 indices form 8
        // triangles: six sides and a two-triangle base.
        var mesh = new Mesh { name = SpikeId };
        var verts = new List<Vector3>
        {
            new(-1.35f, 0f, -0.35f), new(1.35f, 0f, -0.35f), new(1.35f, 0f, 0.35f),
            new(-1.35f, 0f, 0.35f), new(-0.3f, 2.8f, 0f), new(0.3f, 2.8f, 0f)
        };
        var tris = new List<int>
        {
            0, 4, 1, 1, 4, 5, 1, 5, 2, 2, 5, 3, 3, 5, 4, 3, 4, 0, 0, 1, 2, 0, 2, 3
        };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Raise one anchor spike on the ground at <paramref name="at"/>.</summary>
    public static ZNetView RaiseAnchor(Vector3 at, int level, float life, Character by = null)
    {
        // Returns null when the spike template or the scene is not ready yet.
        if (spike == null || ZNetScene.instance == null) return null;
        at = MirrorRules.Keep(by, at, 4f);
        // The spot is snapped to the ground height when the zone system can give one.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out var g)) at.y = g;
        // Sunk 0.15 into the ground and given a random turn about the vertical.
        var go = Object.Instantiate(spike, at - Vector3.up * 0.15f,
            Quaternion.Euler(0f, Random.value * 360f, 0f));
        var nv = go.GetComponent<ZNetView>();
        // A spawn without a valid network view is discarded and null is returned.
        if (nv == null || !nv.IsValid()) { Object.Destroy(go); return null; }
        // These keys match the constants in Spike, which reads them to time the spike out and to
        // set it up as an anchor.
        nv.GetZDO().Set("pt.mirror.spike.life", life);
        nv.GetZDO().Set("pt.mirror.spike.born", (float)Now);
        nv.GetZDO().Set("pt.mirror.spike.anchor", true);
        MirrorRules.Stamp(nv.GetZDO(), by);
        // At least 60. For example, if CreatureLevels.Ref gives 500 for this level, the anchor
        // gets 400.
        nv.GetZDO().Set(ZDOVars.s_health, Mathf.Max(60f, CreatureLevels.Ref(Mathf.Max(1, level), hp: true, boss: false) * 0.8f));
        return nv;
    }

    /// <summary>An anchor spike already raised around <paramref name="at"/>, or null. Only anchors count.</summary>
    public static Spike AnchorNear(Vector3 at, float within = 60f)
    {
        // Scans every Spike on each call, but only anchors qualify. The search order is unsorted,
        // so with several anchors in range any one of them may come back.
        foreach (var s in Object.FindObjectsByType<Spike>(FindObjectsSortMode.None))
            if (s != null && s.IsAnchor && Utils.DistanceXZ(s.transform.position, at) < within) return s;
        return null;
    }

    /// <summary>The network time; timeAsDouble before ZNet exists.</summary>
    public static double Now => ZNet.instance != null ? (double)ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

    /// <summary>
    /// The prison the Reflection raises around a spot: a ring of <paramref name="count"/>
    /// spikes at <paramref name="radius"/>, each facing the centre.
    /// </summary>
    public static int RaisePrison(Vector3 at, int level, float life = 6f, int count = 8, float radius = 4f, Character by = null)
    {
        // Returns how many spikes were actually placed, which may be fewer than count.
        if (spike == null || ZNetScene.instance == null) return 0;
        // Prison spikes are weaker than anchors: at least 40, else 35 % of the level's reference.
        var hp = Mathf.Max(40f, CreatureLevels.Ref(Mathf.Max(1, level), hp: true, boss: false) * 0.35f);
        var made = 0;
        for (var i = 0; i < count; i++)
        {
            // Even spacing: with 8 spikes every 45 degrees, so at radius 4 the first sits at
            // offset (4, 0, 0) and the third at (0, 0, 4).
            var a = i * Mathf.PI * 2f / count;
            var p = MirrorRules.Keep(by, at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius, 1.5f);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out var g)) p.y = g;
            // This vector points from the spike toward the centre, so each spike's forward faces
            // the middle and its long side runs along the ring.
            var outward = at - p; outward.y = 0f;
            var go = Object.Instantiate(spike, p - Vector3.up * 0.15f, Quaternion.LookRotation(outward));
            var nv = go.GetComponent<ZNetView>();
            // A failed spawn skips only that spike; the rest of the ring is still raised.
            if (nv == null || !nv.IsValid()) { Object.Destroy(go); continue; }
            nv.GetZDO().Set("pt.mirror.spike.life", life);
            nv.GetZDO().Set("pt.mirror.spike.born", (float)Now);
            nv.GetZDO().Set(ZDOVars.s_health, hp);
            MirrorRules.Stamp(nv.GetZDO(), by);
            made++;
        }
        return made;
    }

    /// <summary>The spikes still standing within reach of <paramref name="near"/>.</summary>
    public static int SpikesStanding(Vector3 near, float within = 12f)
    {
        // Counts anchors and prison spikes alike, whether shown or not, by flat distance.
        var spikes = UnityEngine.Object.FindObjectsByType<Spike>(UnityEngine.FindObjectsSortMode.None);
        var n = 0;
        for (var i = 0; i < spikes.Length; i++)
            if (spikes[i] != null && Utils.DistanceXZ(spikes[i].transform.position, near) < within) n++;
        return n;
    }

    /// <summary>One place the body and its copies are marked, so everything reads the same standing.</summary>
    public static void Strengthen(Character c, int level, MirrorShard.Mods shard)
    {
        // Nothing is written for a body without a valid network view.
        var nv = c != null ? c.m_nview : null;
        if (nv == null || !nv.IsValid()) return;
        var image = IsImage(c);
        var native = Native;
        CreatureLevels.Set(c, level, native, boss: true);
        // The shard, when one is given, rides on top of the level's factors.
        var hp = HealthFactor(level) * (shard != null && shard.Life > 0f ? 1f + shard.Life / 100f : 1f);
        var dmg = DamageFactor(level) * (shard != null && shard.Damage > 0f ? 1f + shard.Damage / 100f : 1f);
        // An Image gets a share of the Reflection's health and damage.
        if (image)
        {
            // With a 15 % share, a boss factor of 1.8 gives the image 0.27; both shares are
            // clamped to 1–100 %.
            hp *= Mathf.Clamp(K("mirror.boss.image-hp"), 1f, 100f) / 100f;
            dmg *= Mathf.Clamp(K("mirror.boss.image-dmg"), 1f, 100f) / 100f;
        }
        // The final factors and level are kept in the ZDO so every client reads the same standing.
        nv.GetZDO().Set("pt.mirror.hp", hp);
        nv.GetZDO().Set("pt.mirror.dmg", dmg);
        nv.GetZDO().Set("pt.mirror.boss.level", level);
        // Raises the level to at least 3 for the boss and 1 for an image, and never lowers it.
        c.SetLevel(Mathf.Max(c.GetLevel(), image ? 1 : 3));
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class Register
    {

        /// <summary>
        /// Low priority makes this postfix run after other patches at normal priority.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                // The holder is made once, kept inactive and survives scene loads, so templates
                // from an earlier Awake stay valid.
                if (shelf == null)
                {
                    var holder = new GameObject("PoV_MirrorBoss_Template");
                    holder.SetActive(false);
                    Object.DontDestroyOnLoad(holder);
                    shelf = holder.transform;
                }

                // The shard first, so the fans can be built with a real one.
                if (shard == null) shard = MakeShard(__instance);
                // Each template is built once but registered again on every scene Awake, as long
                // as it exists.
                if (shard != null) Content.Prefab(shard);
                if (fan == null) fan = MakeFan(__instance);
                if (fan != null) Content.Item(fan);
                if (wave == null) wave = MakeWave(__instance);
                if (wave != null) Content.Item(wave);

                if (spike == null) spike = MakeSpike(__instance);
                if (spike != null) Content.Prefab(spike);

                // The bodies last, so they carry the fan and the Wave.
                if (made == null) made = Make(__instance, asImage: false);
                if (made != null) Content.Prefab(made);
                if (image == null) image = Make(__instance, asImage: true);
                if (image != null) Content.Prefab(image);
                // Quietened only after all the templates are registered.
                if (spike != null) Entities.QuietenStatic(spike);
                if (made != null) Entities.QuietenStatic(made);
                if (image != null) Entities.QuietenStatic(image);
            }
            catch (System.Exception e) { Plugin.Log?.LogWarning("[Mirror] the Reflection: " + e); }
        }
    }

    /// <summary>The copies get their drop prefab back when it is missing.</summary>
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    private static class CopyPrefab
    {
        /// <summary>
        /// Runs for every item that wakes up, so it returns at once unless something was copied and
        /// this item has no drop prefab. The lookup uses the name with any clone suffix stripped.
        /// </summary>
        private static void Postfix(ItemDrop __instance)
        {
            if (copies.Count == 0 || __instance == null || __instance.m_itemData == null ||
                __instance.m_itemData.m_dropPrefab != null) return;
            if (copies.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out var src)) __instance.m_itemData.m_dropPrefab = src;
        }
    }

    /// <summary>
    /// The fan throws its shards in a spread aimed at the body's target; the Wave is
    /// sent as a show around the caster. Everything else is the real attack, untouched.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    private static class FanPatch
    {
        /// <summary>
        /// Returning false skips the game's own burst; returning true leaves it to run unchanged.
        /// </summary>
        private static bool Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            if (___m_character == null || ___m_weapon == null) return true;

            // The Wave spawns nothing here: it is counted and sent to the show with the weapon's
            // total damage and force.
            if (IsWave(___m_weapon))
            {
                Waves++;
                MirrorBossShow.Send(MirrorBossShow.Kind.Wave, ___m_character,
                    ___m_character.transform.position, ___m_character.transform.forward,
                    WaveSeconds, ___m_weapon.GetDamage().GetTotalDamage(), ___m_weapon.m_shared.m_attackForce);
                return false;
            }

            // Only fans are handled from here; anything else is not ours to guess at.
            if (!IsFan(___m_weapon) || __instance.m_attackProjectile == null) return true;

            var humanoid = ___m_character;
            var t = humanoid.transform;
            // The spawn point comes from the fan's attack height and range set in MakeFan.
            var start = t.position + t.up * __instance.m_attackHeight + t.forward * __instance.m_attackRange;
            var dir = humanoid.GetAimDir(start);

            // Aim at the target's centre.
            var target = humanoid.GetComponent<BaseAI>()?.GetTargetCreature();
            if (target != null)
                dir = Vector3.RotateTowards(t.forward, (target.GetCenterPoint() - start).normalized, Mathf.PI / 2f, 1f);

            // At least one shard, even if the count was set to zero.
            var count = Mathf.Max(1, __instance.m_projectiles);
            var spread = 60f;
            FanShots++;
            for (var p = 0; p < count; p++)
            {
                // A shard's angle steps evenly across the spread: 7 shards give 10 degree steps
                // from −30, and a single shard flies straight.
                var angle = count > 1 ? (-spread / 2f + spread * p / (count - 1)) : 0f;
                var shootDir = Quaternion.AngleAxis(angle, Vector3.up) * dir;
                var go = Object.Instantiate(__instance.m_attackProjectile, start, Quaternion.LookRotation(shootDir));
                var nv = go.GetComponent<ZNetView>();
                // Each shard is stamped with its thrower through MirrorRules.
                if (nv != null && nv.IsValid()) MirrorRules.Stamp(nv.GetZDO(), ___m_character);
                var hit = new HitData
                {
                    m_toolTier = (short)___m_weapon.m_shared.m_toolTier,
                    m_pushForce = ___m_weapon.m_shared.m_attackForce,
                    m_backstabBonus = ___m_weapon.m_shared.m_backstabBonus,
                    m_staggerMultiplier = __instance.m_staggerMultiplier
                };
                // Each shard carries the weapon's full damage, and the status effects on the
                // thrower can change the hit before setup.
                hit.m_damage.Add(___m_weapon.GetDamage(), 1);
                hit.m_blockable = ___m_weapon.m_shared.m_blockable;
                hit.m_dodgeable = ___m_weapon.m_shared.m_dodgeable;
                hit.m_skill = ___m_weapon.m_shared.m_skillType;
                hit.SetAttacker(___m_character);
                hit.m_hitType = HitData.HitType.EnemyHit;
                ___m_character.GetSEMan()?.ModifyAttack(___m_weapon.m_shared.m_skillType, ref hit);
                // Each shard flies along its own turned direction at the fan's projectile speed.
                go.GetComponent<IProjectile>()?.Setup(___m_character, shootDir * __instance.m_projectileVel, __instance.m_attackHitNoise, hit, ___m_weapon, null);
                FanShards++;
            }
            // The vanilla burst is skipped, so the shards are not thrown twice.
            return false;
        }
    }

    /// <summary>When a fan or Wave attack starts, its wind-up is shown.</summary>
    [HarmonyPatch(typeof(Attack), "Start")]
    private static class WindupPatch
    {
        private static void Postfix(bool __result, Humanoid character, ItemDrop.ItemData weapon)
        {
            // Only an attack that actually started, as Attack.Start's own result shows, gets a
            // wind-up.
            if (!__result || character == null || weapon == null) return;
            if (IsFan(weapon))
                MirrorBossShow.Send(MirrorBossShow.Kind.FanWindup, character,
                    character.transform.position, character.transform.forward, FanWindup);
            else if (IsWave(weapon))
                MirrorBossShow.Send(MirrorBossShow.Kind.WaveWindup, character,
                    character.transform.position, character.transform.forward, WaveWindup,
                    WaveRadius);
        }
    }

    /// <summary>
    /// An ice spike the Mirror raised: it stands for its lifetime, measured against the
    /// network time, and is gone when that is over. Anchor spikes are bigger and carry
    /// a lamp and a hum.
    /// </summary>
    public sealed class Spike : MonoBehaviour
    {
        /// <summary>
        /// These strings must match the keys RaiseAnchor and RaisePrison write.
        /// </summary>
        public const string LifeKey = "pt.mirror.spike.life";
        public const string BornKey = "pt.mirror.spike.born";
        public const string AnchorKey = "pt.mirror.spike.anchor";

        /// <summary>Beyond this distance from the camera an anchor is not drawn.</summary>
        public const float SeenFrom = 13f;

        private ZNetView view;
        /// <summary>
        /// The one-time setup happens on the first Update with a valid ZDO, because the anchor flag
        /// is only readable then.
        /// </summary>
        private bool anchor, dressed;
        private Renderer[] looks;
        /// <summary>Every collider of the spike, switched together.</summary>
        private Collider[] walls;
        private Light lamp;
        private AudioSource hum;

        public bool IsAnchor => anchor;
        /// <summary>Whether the spike is currently present for this client.</summary>
        public bool Seen => seen;

        /// <summary>What each renderer of the spike shows, for diagnosis.</summary>
        public string Report
        {
            get
            {
                // Lists each renderer's state, shader, support, colour and bounds as one line.
                var sb = new StringBuilder();
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                {
                    var mat = r.sharedMaterial;
                    sb.Append(r.name).Append(r.enabled ? " on" : " OFF")
                        .Append(r.gameObject.activeInHierarchy ? "" : " inactive")
                        .Append(" [")
                        .Append(mat != null
                            ? mat.shader.name + (mat.shader.isSupported ? "" : " UNSUPPORTED") + " " +
                              (mat.HasProperty("_Color") ? mat.GetColor("_Color").ToString("0.00") : "")
                            : "no material")
                        .Append("] bounds ").Append(r.bounds.size.ToString("0.0")).Append("; ");
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Both start true, matching a freshly spawned spike that is drawn and present.
        /// </summary>
        private bool shown = true;
        private bool seen = true;

        private void Awake() { view = GetComponent<ZNetView>(); }

        private void OnDestroy()
        {
            // The hum's object is removed along with the spike.
            if (hum != null) Object.Destroy(hum.gameObject);
        }

        private void Update()
        {
            // Nothing runs until the spike has valid network data.
            if (view == null || !view.IsValid()) return;
            var data = view.GetZDO();

            if (!dressed)
            {
                dressed = true;
                anchor = data.GetBool(AnchorKey, false);
                // Headless instances record the anchor flag but skip the visuals.
                if (anchor && !Env.Headless)
                {
                    // This scale also enlarges the box collider, so an anchor walls off more
                    // ground.
                    transform.localScale = new Vector3(1.4f, 1.8f, 1.4f);
                    // Renderers are cached before the lamp is added; lights are not renderers, so
                    // the cache holds only the spike's look.
                    looks = GetComponentsInChildren<Renderer>(true);
                    var glow = new GameObject("glow");
                    glow.transform.SetParent(transform, false);
                    glow.transform.localPosition = Vector3.up * 2.4f;
                    lamp = glow.AddComponent<Light>();
                    lamp.type = LightType.Point;
                    lamp.color = Glow;
                    lamp.range = 7f;
                    lamp.intensity = 1.6f;
                    lamp.shadows = LightShadows.None;
                    // A quiet hum on the spike, so it can be found by ear.
                    hum = MirrorSound.Loop(MirrorSound.TotemHum, transform);
                    if (hum != null) { hum.minDistance = 2f; hum.maxDistance = 17f; hum.rolloffMode = AudioRolloffMode.Linear; hum.volume = 0.5f; }
                }
            }

            // Presence comes from the ZDO through MirrorRules, and the colliders and hum change
            // only when it flips.
            var present = MirrorRules.Seen(data);
            if (present != seen)
            {
                seen = present;
                shown = !present; // the draw pass below brings it back on its own distance rule
                // Colliders are switched off rather than the spike destroyed.
                if (walls == null) walls = GetComponentsInChildren<Collider>(true);
                // With the colliders off, an absent spike does not block this client.
                foreach (var c in walls) if (c != null) c.enabled = present;
                if (hum != null) hum.mute = !present;
            }

            if (!Env.Headless)
            {
                // An anchor is not drawn from far away.
                var cam = GameCamera.instance;
                // An anchor is hidden beyond 13 m from the camera, while a prison spike is drawn
                // whenever present, and with no camera everything present is drawn.
                var draw = seen && (!anchor || cam == null ||
                    (cam.transform.position - transform.position).magnitude < SeenFrom);
                // Renderers and the lamp are switched only when the draw state flips.
                if (draw != shown)
                {
                    shown = draw;
                    if (looks == null) looks = GetComponentsInChildren<Renderer>(true);
                    foreach (var r in looks) if (r != null) r.enabled = draw;
                    if (lamp != null) lamp.enabled = draw;
                }
                // The lamp breathes between 1.0 and 2.2 intensity.
                if (lamp != null && draw)
                    lamp.intensity = 1.6f + 0.6f * Mathf.Sin(Time.time * 4f);
            }

            // Only the owner times the spike out and destroys it.
            if (!view.IsOwner()) return;

            var now = Now;
            var born = data.GetFloat(BornKey, 0f);
            var life = data.GetFloat(LifeKey, 6f);
            // A born time of zero means it was never stamped, so it is set now and the spike
            // stands a full life from here.
            if (born <= 0d) { data.Set(BornKey, (float)now); return; }
            // For example, born at 100 with a life of 6, the spike goes on the first Update at or
            // after 106.
            if (now - born < life) return;

            // A local break-up puff, then the spike goes.
            var puff = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_ice_destroyed") : null;
            // The puff is spawned only when the prefab has no network view, as a local effect.
            if (puff != null && puff.GetComponent<ZNetView>() == null)
                Object.Instantiate(puff, transform.position + Vector3.up, transform.rotation);
            // Network destroy, so the spike is removed on every client.
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Keeps a body glazed and drives its glow and visibility from the state its ZDO
    /// carries: hidden while stepping, flaring when hit, brighter when guarded or planted.
    /// </summary>
    public sealed class Body : MonoBehaviour
    {
        /// <summary>
        /// Set by Make on the template; as a public field it is copied into each spawned body.
        /// </summary>
        public bool Image;
        private Character me;
        private ZNetView view;
        private readonly List<Renderer> covers = new();
        private List<Material> glazed;
        private Light lamp;
        private Material veil;
        /// <summary>
        /// flareUntil and flareFor time the hit flare; shown is the last glow multiplier written.
        /// </summary>
        private float flareUntil = -1f, flareFor = 1f, shown = 1f;
        /// <summary>
        /// The next time the renderer count is checked.
        /// </summary>
        private float dressed;

        private void Start()
        {
            // The lamp and glaze are added only where something is drawn, but the death handler is
            // always attached.
            me = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            if (!Env.Headless)
            {
                var glow = new GameObject("PoV_glow");
                glow.transform.SetParent(transform, false);
                glow.transform.localPosition = Vector3.up * 2.2f;
                lamp = glow.AddComponent<Light>();
                lamp.type = LightType.Point;
                lamp.color = Glow;
                // Images are dimmer.
                lamp.range = Image ? 6f : 10f;
                lamp.intensity = Image ? 0.8f : 1.8f;
                lamp.shadows = LightShadows.None;
                Dress();
            }
            if (me != null) me.m_onDeath += Died;
        }

        private void Dress()
        {
            // Glazing again catches renderers added since the template was made; materials already
            // glazed are kept.
            MirrorBoss.Glaze(gameObject, Image);
            // The shell, in a veil of its own so every body's pulse stands by itself.
            var look = MirrorBoss.Shroud;
            if (look != null)
            {
                // Each body has its own copy of the shell material, so the veil changes below
                // affect that body alone.
                if (veil == null) veil = new Material(look) { name = look.name + " (body)" };
                MirrorShroud.Wrap(gameObject, covers, veil);
            }
            // Recollected on each dress so new glowing materials also pulse.
            glazed = MirrorBoss.Glazed(gameObject);
            // This snapshot's length is what Update compares to decide on a fresh dress.
            skins = GetComponentsInChildren<Renderer>(true);
        }

        /// <summary>One last flare and shatter on death.</summary>
        private void Died()
        {
            // The death flare is set once: the lamp at 3.6 over 16 m and the veil full.
            if (lamp != null) { lamp.intensity = 3.6f; lamp.range = 16f; }
            if (veil != null) veil.SetFloat("_Veil", 1f);
            // Images shatter lower and louder; only the boss adds the delayed tail.
            MirrorSound.Play(MirrorSound.Shatter, transform.position + Vector3.up * 1.5f,
                pitch: Image ? 0.7f : 1f, volume: Image ? 1.2f : 1f);
            if (!Image)
                MirrorSound.Play(MirrorSound.ShatterTail, transform.position + Vector3.up * 1.5f, pitch: 1f, volume: 1f, delay: 0.35f);
            var puff = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_ice_destroyed") : null;
            // The puff is local and is skipped on headless instances and for prefabs with a
            // network view.
            if (puff != null && puff.GetComponent<ZNetView>() == null && !Env.Headless)
            {
                // Local only, like the sound above.
                Object.Instantiate(puff, transform.position + Vector3.up * 1.2f,
                    transform.rotation).transform.localScale *= Image ? 1.2f : 2f;
            }
        }

        /// <summary>A hit lit it; the glow goes for a while, after which the body holds its own.</summary>
        public void Flare(float seconds) { flareUntil = Time.time + seconds; flareFor = Mathf.Max(GlowImage, seconds); }

        private void Update()
        {
            // Only drawing clients with valid network data run this.
            if (Env.Headless || view == null || !view.IsValid()) return;

            // Every 0.25 s the renderer count is compared; a change redresses the body, and while
            // hidden the new renderers are switched off again, particles aside.
            if (Time.time >= dressed)
            {
                dressed = Time.time + 0.25f;
                var now = GetComponentsInChildren<Renderer>(true);
                if (skins == null || now.Length != skins.Length)
                { Dress(); if (hidden) foreach (var p in skins) if (p != null && !(p is ParticleSystemRenderer)) p.enabled = false; }
            }

            var d = view.GetZDO();
            var now2 = MirrorBoss.Now;
            // && binds tighter than ||, so the body hides while a step is running, or during a
            // hunt until its show time has passed.
            var back = d.GetFloat("pt.mirror.boss.step", 0f) > now2 ||
                d.GetFloat("pt.mirror.boss.hunt", 0f) > now2 && d.GetFloat("pt.mirror.boss.huntshow", 0f) <= now2;
            if (back != hidden)
            {
                hidden = back;
                // The snapshot is refreshed so renderers added since the last dress are switched
                // too, particles included.
                skins = GetComponentsInChildren<Renderer>(true);
                foreach (var r in skins) if (r != null) r.enabled = !back;
                if (lamp != null) lamp.enabled = !back;
            }

            // While guarded, the veil goes nearly full and the lamp jumps to 4 over 14 m; both
            // return to the resting values when the guard ends.
            var scourge = d.GetFloat("pt.mirror.boss.guard", 0f) > now2;
            if (scourge != glassed)
            {
                glassed = scourge;
                if (veil != null) veil.SetFloat("_Veil", scourge ? 0.95f : 0.12f);
                if (lamp != null)
                {
                    lamp.intensity = scourge ? 4f : Image ? 0.8f : 1.8f;
                    lamp.range = scourge ? 14f : Image ? 6f : 10f;
                }
            }

            // On entering or leaving a plant the start time is reset; leaving it restores the
            // animation speed and the resting veil.
            var planting = d.GetFloat("pt.mirror.boss.plant", 0f) > now2;
            if (planting != planted)
            {
                planted = planting;
                plantedAt = Time.time;
                if (!planting && anim != null) anim.speed = 1f;
                if (!planting && veil != null) veil.SetFloat("_Veil", 0.12f);
            }
            if (planting)
            {
                if (anim == null) anim = GetComponentInChildren<Animator>();
                // The animation plays for 0.55 s of planting and then freezes, and the veil pulses
                // between 0.3 and 0.7.
                if (anim != null) anim.speed = Time.time - plantedAt > 0.55f ? 0f : 1f;
                if (veil != null) veil.SetFloat("_Veil", 0.5f + GlowImage * Mathf.Sin(Time.time * 5f));
            }

            // With no glowing glazed materials there is nothing to pulse.
            if (glazed == null) return;
            var mul = 1f;
            if (Time.time < flareUntil)
            {
                // The flare has priority over guard, then plant, then the boss's idle breathing,
                // and an image otherwise stays at 1. The flare length is kept at least 0.2, so
                // this division always has a positive divisor. Flare(1) rises the multiplier from
                // about 1 to 3.2, with a fast wobble.
                var left = 1f - (flareUntil - Time.time) / flareFor;
                mul = 1f + 2.2f * left + 0.8f * Mathf.Sin(Time.time * 30f);
            }
            else if (scourge) mul = 2.2f + 0.8f * Mathf.Sin(Time.time * 9f);
            else if (planted) mul = 1.6f + 0.6f * Mathf.Sin(Time.time * 3f);
            else if (!Image)  mul = 1f + 0.12f * Mathf.Sin(Time.time * 2.3f);

            // Colours are written only when the multiplier moves by more than 0.02.
            if (Mathf.Abs(mul - shown) > 0.02f)
            {
                shown = mul;
                // For example, the boss at a guard multiplier of 2.2 glows at Glow × 0.5 × 2.2 =
                // Glow × 1.1.
                var c = Glow * (Image ? GlowImage : 0.5f) * mul;
                foreach (var m in glazed) if (m != null) m.SetColor("_EmissionColor", c);
            }
        }

        /// <summary>
        /// The number of renderers the shroud wrap filled in.
        /// </summary>
        public int Covers => covers.Count;
        public Color Tint
        {
            get
            {
                // The first glazed colour found on a body surface, with the shell skipped.
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    if (r.gameObject.name == "PoV_MirrorShroud") continue;
                    foreach (var m in r.sharedMaterials)
                        if (m != null && m.name.Contains("(reflection)") && m.HasProperty("_Color")) return m.GetColor("_Color");
                }
                return Color.magenta; // visibly wrong rather than plausibly grey
            }
        }
        public bool Hidden => hidden;
        public bool Glassed => glassed;
        public bool Planted => planted;
        /// <summary>False when a glazed, unheld surface glows without any emission map.</summary>
        public bool GlowsOnlyByMask
        {
            // Held items are skipped because blades glow on purpose through their white maps. Any
            // other glazed surface that glows with no map under either name makes this false.
            get
            {
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    if (MirrorBoss.Held(r.transform)) continue;
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        if (!m.name.Contains("(reflection)") || !m.HasProperty("_EmissionColor")) continue;
                        if (m.GetColor("_EmissionColor").maxColorComponent <= 0.001f) continue;
                        var map = m.HasProperty("_EmissionMap") ? m.GetTexture("_EmissionMap") : null;
                        if (map == null && m.HasProperty("_EmissiveTex")) map = m.GetTexture("_EmissiveTex");
                        if (map == null) return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Runtime state read by the properties above; skins is the renderer snapshot Dress and the
        /// hide toggle refresh.
        /// </summary>
        private float plantedAt;
        private bool hidden, glassed, planted;
        private Renderer[] skins;
        private Animator anim;
    }
}
