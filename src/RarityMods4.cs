/*
 * Builds a red banner piece by cloning one of the game's banners into a non-persistent
 * Destructible with an added pole and two colliders, parks it on an inactive shelf and hands it to
 * Content. Effect cues go out through Net.Send from Cue, and Draw turns each cue kind into
 * effects, sounds, ground marks and camera shake on the receiving side. Steady zeroes a
 * MonsterAI's flee settings and Unsteady restores them once the 2.5 second hold lapses, so every
 * Steady relies on a later Unsteady. Hunt marks live on the hunter's ZDO under MarkKey with a
 * next-allowed time under MarkNextKey, and an integer under RevKey records a creature as down (1)
 * or risen (2).
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    public static partial class RarityMods4
    {
        public static partial class Fire
        {
            private struct Throwing
            {
                public float When;
                public Vector3 At;
                public int Count;
                public HitData.DamageTypes Damage;
                public RarityMods2.Side Side;
                public bool Inside;
                public float Burn;
                public float BurnBite;
            }
        }

        public static partial class Fresh
        {
            /// <summary>The prefab the banner is made from, reachable by id -- this is the handle for other content</summary>
            public const string BannerPrefab = "PT_ModBanner";

            private const string BannerOf = "pt.m4.banner";

            /// <summary>
            /// Cached clone. Once it is set, EnsureBannerPrefab only registers it with Content
            /// again and never clones a second time.
            /// </summary>
            static GameObject bannerPrefab;

            /// <summary>Kept back, on a shelf that is never switched on</summary>
            static Transform bannerShelf;

            internal static int Planted, Mended;

            /// <summary>
            /// A bitwise OR of six flags, so a single mod is tested with the &amp; operator against
            /// this set.
            /// </summary>
            public const RarityMods.Mod Shown = RarityMods.Mod.Tarred | RarityMods.Mod.Rimewalker | RarityMods.Mod.Shieldwall
                                              | RarityMods.Mod.Revenant | RarityMods.Mod.Huntsman | RarityMods.Mod.Warbanner;

            /// <summary>
            /// NotFor rules these out for flying creatures and for creatures whose MonsterAI avoids
            /// land.
            /// </summary>
            const RarityMods.Mod Grounded = RarityMods.Mod.Tarred | RarityMods.Mod.Rimewalker | RarityMods.Mod.Revenant | RarityMods.Mod.Warbanner;

            /// <summary>One note, for every kind of thing the client is to draw.</summary>
            internal const int CueBlock = 1, CueBreak = 2, CueFall = 3, CueRise = 4, CueMark = 5,
                               CueShaken = 6, CueBannerUp = 7, CueBannerDown = 8, CueReflect = 9, CueMend = 10,
                               CueChip = 11, CueStoneDown = 12;

            /// <summary>
            /// Built lazily by DotMaterial and kept in a field alongside the material that samples
            /// it.
            /// </summary>
            static Texture2D dot;
            static Material dotMaterial;

            /// <summary>
            /// ZDO key on the hunter that holds the marked victim's ZDOID; ZDOID.None means no
            /// current mark.
            /// </summary>
            internal const string MarkKey = "pt.m4.hunt";

            /// <summary>
            /// Counters; OnShake raises Shaken each time a mark is dropped.
            /// </summary>
            internal static int Marks, Shaken, HuntBlows, Rallied;

            /// <summary>
            /// Time.time before which PruneHounds returns at once; each pass moves it 5 seconds
            /// ahead.
            /// </summary>
            static float nextPrune;
            /// <summary>
            /// Frame of the last BondFx.Tick, so Thread ticks once per frame however many threads
            /// it draws in that frame.
            /// </summary>
            static int bondFrame;

            internal const int Charging = 1, Spent = 2;

            internal static int Falls, Rises;

            internal static int StonesBroken;

            static float nextChip;

            static Material stoneMaterial;
            static bool stoneAsked;

            static Material[] runeMaterials;

            internal static int Blocks, Breaks, Returns, ReturnsLanded;
            internal static HitData LastReturn;
            internal static float LastBlocked;

            const string BlockingBool = "blocking";

            /// <summary>
            /// Builds the banner prefab at most once, and does nothing until the scene's prefab
            /// table exists.
            /// </summary>
            static void EnsureBannerPrefab()
            {
                // Already built, so it is only registered again, which keeps repeat calls cheap.
                if (bannerPrefab != null) { Content.Prefab(bannerPrefab); return; }
                var scene = ZNetScene.instance;
                // With no scene, bannerPrefab stays null and a later call can still build it.
                if (scene == null) return;

                GameObject source = null;
                // The first of these banners that the game has is used as the source.
                foreach (var want in new[] { "piece_banner03", "piece_banner01", "piece_banner02", "piece_banner05" })
                {
                    source = scene.GetPrefab(want);
                    if (source != null) break;
                }
                // With no source banner nothing is built and bannerPrefab stays null.
                if (source == null) { LogOnce.Say("[Rarity]", "the game has no banner: piece_banner01", warning: true); return; }

                // The parent is inactive and survives scene loads, so the clone kept under it
                // never wakes up or runs while it serves as a template.
                var banner  = new GameObject("PT_ModBanner_prefabs");
                banner.SetActive(false);
                Object.DontDestroyOnLoad(banner);
                bannerShelf = banner.transform;

                var go = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(BannerPrefab, source);
                go.transform.SetParent(bannerShelf, false);
                var structure = go.GetComponent<WearNTear>();

                // Keeps the source's Destructible if it has one. Otherwise a new one is added, and
                // when the source is a WearNTear piece it takes that piece's destroyed and hit
                // effects before WearNTear is stripped below.
                var tear = go.GetComponent<Destructible>();
                var destroyable = tear != null ? tear : go.AddComponent<Destructible>();
                if (structure != null && tear == null)
                {
                    destroyable.m_destroyedEffect = structure.m_destroyedEffect;
                    destroyable.m_hitEffect       = structure.m_hitEffect;
                }
                // Every behaviour except the network view, the Destructible and the transform sync
                // is removed at once, so no building-piece logic stays on the clone.
                foreach (var b in go.GetComponents<MonoBehaviour>())
                    if (!(b is ZNetView) && !(b is Destructible) && !(b is ZSyncTransform)) Object.DestroyImmediate(b);

                // Any tool tier can break it at 100 health; it spawns nothing and leaves no
                // fragments, and its ZNetView is not persistent.
                destroyable.m_health           = 100f;
                destroyable.m_minToolTier      = 0;
                destroyable.m_spawnWhenDestroyed = null;          // no tall central piece
                destroyable.m_autoCreateFragments = false;
                destroyable.m_destructibleType = DestructibleType.Default;
                destroyable.m_ttl              = 0f;
                go.GetComponent<ZNetView>().m_persistent = false;

                // Every mesh's eight bounding corners are measured in the root's local space. drop
                // starts at 0 and keeps the lowest y, so it is never positive; halfWidth keeps the
                // widest x or z reach and never falls below 0.5.
                float drop = 0f, halfWidth = 0.5f;
                Material shaft = null, cloth = null;
                float    clothSize = -1f;
                var local = go.transform.worldToLocalMatrix;
                foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mr = mf.GetComponent<MeshRenderer>();
                    if (mf.sharedMesh == null || mr == null) continue;
                    var bb = mf.sharedMesh.bounds;
                    // Mesh-local to root-local, so the offsets and scales of nested children
                    // count.
                    var m  = local * mf.transform.localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        // The three low bits of i pick the sign on x, y and z, so i from 0 to 7
                        // visits each corner once; for example, i = 5 gives (+x, -y, +z).
                        var p = m.MultiplyPoint3x4(bb.center + Vector3.Scale(bb.extents,
                            new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
                        drop      = Mathf.Min(drop, p.y);
                        halfWidth = Mathf.Max(halfWidth, Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.z)));
                    }
                    // A mesh whose name contains wood or beam supplies the pole material; among
                    // the others, the one with the largest bounds is taken as the cloth.
                    if (mf.name.ToLowerInvariant().Contains("wood") || mf.name.ToLowerInvariant().Contains("beam")) shaft = mr.sharedMaterial;
                    else { var sz = bb.size.sqrMagnitude; if (sz > clothSize) { clothSize = sz; cloth = mr.sharedMaterial; } }
                }
                // min is how far the banner hangs below its pivot, clamped to 0.5..4. A lowest
                // corner at -2.1 gives min 2.1 and hang 3.4, so the cloth's bottom ends up 1.3
                // above the ground.
                var min = Mathf.Clamp(-drop, 0.5f, 4f);
                var hang = min + 1.3f;

                // The original children move under a holder raised by hang. Because SetParent
                // keeps local positions here, the whole banner shifts up by hang.
                var holder = new GameObject("hang").transform;
                holder.SetParent(go.transform, false);
                var hanging = new List<Transform>();
                // The children are listed first because reparenting while iterating the transform
                // would change what is being iterated.
                foreach (Transform c in go.transform) if (c != holder) hanging.Add(c);
                holder.localPosition = new Vector3(0f, hang, 0f);
                foreach (var c in hanging) c.SetParent(holder, false);

                // The source colliders are replaced by two: an upright capsule as the post, and a
                // box around the cloth.
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
                var post = go.AddComponent<CapsuleCollider>();
                // direction 1 is the Y axis. The post runs from 0.1 below the pivot to 0.1 above
                // hang.
                post.direction = 1; post.radius = 0.32f; post.height = hang + 0.2f;
                post.center    = new Vector3(0f, hang * 0.5f, 0f);
                // The box spans from hang - min up to hang, so from 1.3 to the top of the cloth.
                // It is at most 2.4 wide and half as deep as it is wide.
                var coat = go.AddComponent<BoxCollider>();
                coat.center = new Vector3(0f, hang - min * 0.5f, 0f);
                coat.size   = new Vector3(Mathf.Min(2.4f, halfWidth * 2f), min, Mathf.Min(2.4f, halfWidth * 2f) * 0.5f);

                // A ten-sided pole 0.3 taller than hang, using the wood material if one was found
                // and the cloth material otherwise.
                var pole = new GameObject("pole"); pole.layer = go.layer;
                pole.transform.SetParent(go.transform, false);
                pole.AddComponent<MeshFilter>().sharedMesh = Shaft(0.075f, hang + 0.3f, 10);
                pole.AddComponent<MeshRenderer>().sharedMaterial = shaft != null ? shaft : cloth;

                // the cloth in red, on its own copy, not the game's banner material, which it would recolour EVERY banner by.
                var original = cloth;
                if (!Env.Headless && cloth != null)
                    foreach (var r in holder.GetComponentsInChildren<MeshRenderer>(true))
                        if (r.sharedMaterial == original)
                        {
                            // Each matching renderer gets a new copy. cloth is then reassigned to
                            // that copy, while later renderers are still compared against, and copied from, the original.
                            var red = new Material(original) { name = "PT_ModBanner_cloth" };
                            // Moves the colour 60% of the way toward red, and only when the shader
                            // has _Color.
                            if (red.HasProperty("_Color"))
                                red.SetColor("_Color", Color.Lerp(red.GetColor("_Color"), new Color(0.85f, 0.16f, 0.10f), 0.6f));
                            r.sharedMaterial = red;
                            cloth = red;
                        }

                // BannerPost is told the lift height used above.
                go.AddComponent<BannerPost>().Height = hang;

                bannerPrefab = go;
                Content.Prefab(go);
            }

            /// <summary>
            /// An open cylinder with its base at the origin. With sides = 10 it has 22 vertices and
            /// 120 triangle indices.
            /// </summary>
            static Mesh Shaft(float radius, float height, int sides)
            {
                var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
                // There are sides + 1 rings of two vertices; the last repeats the first so U runs
                // from 0 to 1 across the seam. V runs up to height, so the texture repeats once
                // per unit.
                for (int i = 0; i <= sides; i++)
                {
                    float a = i * (Mathf.PI * 2f / sides);
                    var r = new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                    verts.Add(r); verts.Add(r + Vector3.up * height);
                    uvs.Add(new Vector2((float)i / sides, 0f)); uvs.Add(new Vector2((float)i / sides, height));
                }
                for (int i = 0; i < sides; i++)
                {
                    int j = i * 2; int k = j + 1; int l = j + 2; int o = j + 3;
                    // Each side gets two triangles in both windings, so the tube shows from
                    // outside and inside without needing a two-sided shader.
                    tris.Add(j); tris.Add(k); tris.Add(l); tris.Add(l); tris.Add(k); tris.Add(o);
                    tris.Add(j); tris.Add(l); tris.Add(k); tris.Add(l); tris.Add(o); tris.Add(k);
                }
                var m = new Mesh { name = "PT_BannerPole" };
                m.SetVertices(verts); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
                var up = new List<Vector3>(verts.Count);
                // The normals point horizontally out from the axis and are shared by both
                // windings.
                foreach (var v in verts) up.Add(new Vector3(v.x, 0f, v.z).normalized);
                m.SetNormals(up);
                m.RecalculateBounds();
                return m;
            }

            /// <summary>
            /// True only while c holds an entry in Steadied, which Unsteady removes.
            /// </summary>
            internal static bool IsSteadied(Character c)
            {
                return c != null && Steadied.ContainsKey(c);
            }

            /// <summary>Nothing with the mod runs away for a moment: its fears are put aside and given back when it lapses.</summary>
            static void Steady(Character c)
            {
                // Only MonsterAI has these flee settings; any other AI is left unchanged.
                var ai = c.GetBaseAI() as MonsterAI;
                if (ai == null) return;
                // The originals are saved only on the first call. A repeat call while the creature
                // is still held only renews Until, so the zeroed values are never saved as
                // originals.
                if (!Steadied.TryGetValue(c, out var fears))
                {
                    fears = new Fears
                    {
                        LowHealth = ai.m_fleeIfLowHealth,
                        Fire      = ai.m_afraidOfFire,
                        Cornered  = ai.m_fleeIfHurtWhenTargetCantBeReached,
                        Unalerted = ai.m_fleeIfNotAlerted
                    };
                    ai.m_fleeIfLowHealth = 0f;
                    ai.m_afraidOfFire = false;
                    ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                    ai.m_fleeIfNotAlerted = false;
                }
                // Each call sets the hold to end 2.5 seconds from now.
                fears.Until = Time.time + 2.5f;
                Steadied[c] = fears;
            }

            /// <summary>
            /// With all set to true every entry is restored; otherwise only lapsed entries and
            /// entries for destroyed creatures are.
            /// </summary>
            static void Unsteady(bool all)
            {
                if (Steadied.Count == 0) return;
                // Keys are collected first because the dictionary cannot be changed while it is
                // being enumerated.
                unsteady.Clear();
                foreach (var kv in Steadied)
                    if (all || kv.Key == null || Time.time >= kv.Value.Until) unsteady.Add(kv.Key);
                foreach (var c in unsteady)
                {
                    // Settings are put back only if the creature still exists with a MonsterAI;
                    // the entry is removed in every case.
                    if (c != null && Steadied.TryGetValue(c, out var fears) && c.GetBaseAI() is MonsterAI ai)
                    {
                        ai.m_fleeIfLowHealth = fears.LowHealth;
                        ai.m_afraidOfFire = fears.Fire;
                        ai.m_fleeIfHurtWhenTargetCantBeReached = fears.Cornered;
                        ai.m_fleeIfNotAlerted = fears.Unalerted;
                    }
                    Steadied.Remove(c);
                }
            }

            /// <summary>
            /// Every knob built here goes under Stat.Thorns, with "Enemy " put before its title.
            /// </summary>
            static Tunables.Knob K(string id, string title, float value, bool pct, string unit)
            {
                return new Tunables.Knob(id, Stat.Thorns, "Enemy " + title, value, pct, unit);
            }

            /// <summary>The mods a creature cannot carry.</summary>
            public static RarityMods.Mod NotFor(Character c)
            {
                // A null creature rules out nothing.
                if (c == null) return RarityMods.Mod.None;
                var not = RarityMods.Mod.None;
                var ai = c.GetBaseAI() as MonsterAI;
                // Flying creatures and land-avoiding MonsterAIs lose every grounded mod. A
                // creature with no MonsterAI also loses Revenant, and one for which Carries is
                // false loses Shieldwall.
                if (c.m_flying || (ai != null && ai.m_avoidLand)) not |= Grounded;
                if (ai == null) not |= RarityMods.Mod.Revenant;
                if (!Carries(c)) not |= RarityMods.Mod.Shieldwall;
                return not;
            }

            /// <summary>
            /// Network time in milliseconds when ZNet exists, otherwise local Time.time; for
            /// example, 12.5 s gives 12500. The two branches read different clocks.
            /// </summary>
            internal static long NetMs()
            {
                if (ZNet.instance == null) return (long)(Time.time * 1000f);
                return (long)(ZNet.instance.GetTimeSeconds() * 1000d);
            }

            /// <summary>
            /// Drawing happens only while CreatureRarity is working and the game is not headless.
            /// </summary>
            internal static bool Draws => CreatureRarity.Working && !Env.Headless;

            /// <summary>
            /// Returns null for ZDOID.None, when there is no scene, when no instance is loaded, or
            /// when the instance has no Character.
            /// </summary>
            internal static Character Find(ZDOID id)
            {
                if (id == ZDOID.None || ZNetScene.instance == null) return null;
                var go = ZNetScene.instance.FindInstance(id);
                return go != null ? go.GetComponent<Character>() : null;
            }

            /// <summary>
            /// Sends on channel 3, with the cue kind as the last argument and the two parameters a
            /// and b passed through as they are.
            /// </summary>
            internal static void Cue(int kind, Vector3 at, float a = 1f, float b = 0.5f, ZDOID who = default)
            {
                Net.Send(3, at, a, b, 0f, who, kind);
            }

            /// <summary>
            /// Handles a received cue. Kinds from 1 up to Drawn.Length - 1 are counted, and unknown
            /// kinds draw nothing.
            /// </summary>
            static void Draw(int kind, Vector3 at, float a, float b, ZDOID who)
            {
                if (kind > 0 && kind < Drawn.Length) Drawn[kind]++;
                switch (kind)
                {
                    // The shield bearer found from who flashes, if it is loaded.
                    case CueBlock:
                        Bearer.Of(Find(who))?.Flash(false);
                        RarityMods2.Vfx.Play(at, new[] { "vfx_blocked", "vfx_HitSparks" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_metal_shield_blocked", "sfx_wood_blocked", "sfx_metal_blocked" });
                        return;
                    case CueBreak:
                        RarityMods2.Vfx.Play(at, new[] { "fx_GoblinShieldBreak", "vfx_perfectblock", "vfx_HitSparks" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_perfectblock", "sfx_metal_shield_blocked_overlay", "sfx_metal_shield_blocked" });
                        RarityMods2.Mark.Put(at, 1.6f, 0.5f, SteelHue, GlowKind.Effect);
                        return;
                    case CueFall:
                        // a scales the burst and is floored at 1.
                        RarityMods2.Vfx.Sized(at + Vector3.up * 0.6f, Mathf.Max(1f, a), new[] { "vfx_corpse_destruction_medium", "vfx_corpse_destruction_small", "vfx_ghost_death" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_ghost_death", "sfx_wraith_death", "sfx_ghosts_death" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_prespawn", "sfx_DraugrSpawn" });
                        return;
                    case CueRise:
                        // The gravestone linked to who breaks before the rise effects play. The
                        // camera shake is centred on the rise point.
                        Gravestone.Of(who)?.Shatter(false);
                        RarityMods2.Vfx.Sized(at, Mathf.Max(1.4f, a), new[] { "vfx_RockDestroyed", "vfx_troll_rock_destroyed", "fx_tombstone_destroyed" });
                        RarityMods2.Vfx.Play(at, new[] { "vfx_spawn", "vfx_spawn_small", "vfx_ghost_death" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_rock_destroyed", "sfx_troll_rock_destroyed" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_spawn", "sfx_DraugrSpawn" });
                        GameCamera.instance?.AddShake(at, 14f, 0.8f, false);
                        return;
                    case CueMark:
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_fenring_howl", "sfx_wolf_alerted", "sfx_goblin_alerted" });
                        RarityMods2.Mark.Put(at, 1.8f, 0.9f, HuntHue, GlowKind.Warn);
                        return;
                    case CueShaken:
                        RarityMods2.Vfx.Sized(at + Vector3.up * 1.2f, 1f, new[] { "vfx_ghost_death", "vfx_spawn_small" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_ghost_hurt", "sfx_wraith_hit" });
                        return;
                    case CueBannerUp:
                        RarityMods2.Vfx.Sized(at, 1.6f, new[] { "fx_footstep_stone_land", "fx_land" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_build_hammer_wood", "sfx_gdking_stomp" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_GoblinShaman_alerted", "sfx_goblinbrute_alerted", "sfx_troll_alerted" });
                        // a feeds the ground mark's size and is floored at 2; the same holds for
                        // CueBannerDown and CueMend.
                        RarityMods2.Mark.Put(at, Mathf.Max(2f, a), 1.2f, BannerHue, GlowKind.Effect);
                        return;
                    case CueBannerDown:
                        RarityMods2.Vfx.Play(at + Vector3.up * 1.5f, new[] { "vfx_SawDust", "vfx_HitSparks" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_wood_destroyed", "sfx_wood_break" });
                        RarityMods2.Mark.Put(at, Mathf.Max(2f, a), 0.8f, BannerHue, GlowKind.Effect);
                        return;
                    case CueReflect:
                        // b is passed to Tracer.Fly and is floored at 0.1.
                        Tracer.Fly(at, who, Mathf.Max(0.1f, b));
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_stafffrostorbs_shield_bounce", "sfx_perfectblock", "sfx_metal_shield_blocked" });
                        return;
                    case CueMend:
                        RarityMods2.Mark.Put(at, Mathf.Max(2f, a), 0.9f, BannerHue, GlowKind.Effect);
                        return;
                    case CueChip:
                        RarityMods2.Vfx.Play(at, new[] { "vfx_RockHit", "vfx_HitSparks" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_rock_hit", "sfx_greydwarf_stone_hit" });
                        return;
                    case CueStoneDown:
                        // The stone linked to who breaks with true here, against false in CueRise.
                        Gravestone.Of(who)?.Shatter(true);
                        RarityMods2.Vfx.Sized(at + Vector3.up * 0.8f, Mathf.Max(1.2f, a), new[] { "fx_tombstone_destroyed", "vfx_RockDestroyed", "vfx_troll_rock_destroyed" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_rock_destroyed", "sfx_troll_rock_destroyed" });
                        RarityMods2.Vfx.Sound(at, new[] { "sfx_ghost_death", "sfx_wraith_death" });
                        return;
                    default:
                        return;
                }
            }

            /// <summary>The largest mesh of the first named prefab that has one, with its material.</summary>
            internal static bool Borrow(out Mesh mesh, out Material material, params string[] names)
            {
                // Both outputs are cleared first, so a false result always leaves them null.
                mesh = null;
                material = null;
                var scene = ZNetScene.instance;
                if (scene == null) return false;
                foreach (var name in names)
                {
                    var prefab = scene.GetPrefab(name);
                    if (prefab == null) continue;
                    // Within one prefab the largest mesh that has both a renderer and a material
                    // wins. A prefab with none leaves both null, and the next name is tried.
                    float best = -1f;
                    foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                    {
                        var mr = mf.GetComponent<MeshRenderer>();
                        if (mf.sharedMesh == null || mr == null || mr.sharedMaterial == null) continue;
                        var sz = mf.sharedMesh.bounds.size.sqrMagnitude;
                        if (sz > best) { best = sz; mesh = mf.sharedMesh; material = mr.sharedMaterial; }
                    }
                    if (material != null) return true;
                }
                return false;
            }

            /// <summary>
            /// Built once from Lines.Material; a null result is not cached, so the next read tries
            /// again.
            /// </summary>
            internal static Material DotMaterial
            {
                get
                {
                    if (dotMaterial != null) return dotMaterial;
                    var lines = Lines.Material;
                    if (lines == null) return null;
                    dot = new Texture2D(32, 32, TextureFormat.RGBA32, false)
                    {
                        wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "PT_FreshDot"
                    };
                    var px = new Color32[32 * 32];
                    for (int y = 0; y < 32; y++)
                        for (int x = 0; x < 32; x++)
                        {
                            // Offsets of each pixel centre from the middle of the texture, from
                            // about -0.484 to +0.484.
                            float dx = (x + 0.5f) / 32f - 0.5f;
                            float dy = (y + 0.5f) / 32f - 0.5f;
                            // A Gaussian falloff. The centre pixel gets about 0.987, so alpha 251,
                            // while an offset of 0.25 on one axis gives about 0.197, so alpha 50,
                            // and the edges reach 0.
                            float alpha = Mathf.Exp(-(dx * dx + dy * dy) * 26f);
                            px[y * 32 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                        }
                    dot.SetPixels32(px);
                    dot.Apply();
                    dotMaterial = new Material(lines) { name = "PT_FreshDot", mainTexture = dot };
                    // _MainTex is also set by name for shaders that read it that way.
                    if (dotMaterial.HasProperty("_MainTex")) dotMaterial.SetTexture("_MainTex", dot);
                    return dotMaterial;
                }
            }

            /// <summary>
            /// Positions are in world space, so moving the parent does not move the line. The
            /// caller fills in the points.
            /// </summary>
            internal static LineRenderer Line(Transform parent, string name, Material m, int points, float width, bool loop = false)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = m;
                lr.useWorldSpace = true;
                lr.alignment = LineAlignment.View;
                lr.positionCount = points;
                lr.loop = loop;
                lr.textureMode = LineTextureMode.Stretch;
                lr.numCapVertices = 2;
                lr.numCornerVertices = 2;
                lr.startWidth = width;
                lr.endWidth = width;
                lr.shadowCastingMode = ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.lightProbeUsage = LightProbeUsage.Off;
                lr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                return lr;
            }

            /// <summary>
            /// Both ends get the same colour, with alpha clamped to 0..1. A null line is ignored.
            /// </summary>
            internal static void Tint(LineRenderer l, Color c, float alpha)
            {
                if (l == null) return;
                c.a = Mathf.Clamp01(alpha);
                l.startColor = c;
                l.endColor = c;
            }

            /// <summary>
            /// Each factor is floored at 1, so haste only ever speeds up; a glide of 1.3 and a
            /// hound of 1.5 give 1.95. A hound entry counts only before its end time.
            /// </summary>
            static float Haste(Character c)
            {
                float haste = 1f;
                if (Gliding.Count > 0 && Gliding.ContainsKey(c))
                    haste *= Mathf.Max(1f, Tunables.Of("glidefoot.speed"));
                if (Hounds.Count > 0 && Hounds.TryGetValue(c, out var until) && Time.time < until)
                    haste *= Mathf.Max(1f, Tunables.Of("bloodhound.haste"));
                return haste;
            }

            /// <summary>
            /// Linear scan of Bearer.All that returns the first bearer marking this victim that is
            /// still hunting.
            /// </summary>
            internal static Bearer HunterOf(Character victim)
            {
                if (victim == null || Bearer.All.Count == 0) return null;
                var id = victim.GetZDOID();
                if (id == ZDOID.None) return null;
                foreach (var bearer in Bearer.All)
                    if (bearer.MarkedId == id && bearer.Hunts) return bearer;
                return null;
            }

            /// <summary>
            /// Only the owner of the hunter's ZDO clears the mark, and it does nothing when there
            /// is no mark. The cue plays at the victim only if the victim is loaded.
            /// </summary>
            static void OnShake(ZDOID hunter)
            {
                var c = Find(hunter);
                if (c == null || !RarityMods2.Owner(c)) return;
                var zdo = c.m_nview.GetZDO();
                var marked = zdo.GetZDOID(MarkKey);
                if (marked == ZDOID.None) return;
                var victim = Find(marked);
                Unmark(c, zdo);
                Shaken++;
                if (victim != null) Cue(CueShaken, victim.transform.position, 1f, 0.5f, marked);
            }

            /// <summary>
            /// Clears the mark and sets the next-mark time to network now plus the cooldown.
            /// huntsman.every is floored at 0.5 s before RarityMods3.Cd, so if Cd returns 8 the
            /// next mark is allowed 8000 ms later.
            /// </summary>
            static void Unmark(Character hunter, ZDO zdo)
            {
                zdo.Set(MarkKey, ZDOID.None);
                zdo.Set(MarkNextKey, NetMs() + (long)(RarityMods3.Cd(hunter, Mathf.Max(0.5f, Tunables.Of("huntsman.every"))) * 1000f));
            }

            /// <summary>
            /// Runs at most once every 5 seconds and drops expired entries and destroyed creatures.
            /// </summary>
            static void PruneHounds()
            {
                if (Time.time < nextPrune || Hounds.Count == 0) return;
                nextPrune = Time.time + 5f;
                stale.Clear();
                foreach (var kv in Hounds)
                    if (kv.Key == null || Time.time >= kv.Value) stale.Add(kv.Key);
                foreach (var c in stale) Hounds.Remove(c);
            }

            /// <summary>
            /// BondFx ticks once before the first thread of each frame. The key keeps only its low
            /// 16 bits: key 0x12345 gives 0x4F2345, and keys that differ only above those bits
            /// share an id.
            /// </summary>
            static void Thread(int key, Vector3 from, Vector3 to, Color colour, float strength)
            {
                if (bondFrame != Time.frameCount)
                {
                    bondFrame = Time.frameCount;
                    BondFx.Tick();
                }
                BondFx.Draw(0x4F0000 + (key & 0xFFFF), from, to, colour, strength, 0.12f, null);
            }

            /// <summary>
            /// 1 under RevKey means down.
            /// </summary>
            public static bool Down(ZDO zdo)
            {
                return zdo != null && zdo.GetInt(RevKey, 0) == 1;
            }

            /// <summary>
            /// The same test for a creature, and false when it has no valid network view.
            /// </summary>
            public static bool Down(Character c)
            {
                var nview = c != null ? c.m_nview : null;
                return nview != null && nview.IsValid() && nview.GetZDO().GetInt(RevKey, 0) == 1;
            }

            /// <summary>
            /// 2 under RevKey means already risen.
            /// </summary>
            public static bool Risen(Character c)
            {
                var nview = c != null ? c.m_nview : null;
                return nview != null && nview.IsValid() && nview.GetZDO().GetInt(RevKey, 0) == 2;
            }

            /// <summary>
            /// Never true for players. It is true only at state 0, neither down nor risen, for an
            /// untamed creature that carries Revenant, so a creature rises at most once.
            /// </summary>
            public static bool WillRise(Character c)
            {
                if (c == null || c is Player) return false;
                var nview = c.m_nview;
                if (nview == null || !nview.IsValid() || nview.GetZDO().GetInt(RevKey, 0) != 0) return false;
                return (RarityMods.On(c) & RarityMods.Mod.Revenant) != 0 && !c.IsTamed();
            }
        }
    }
}
