/*
 * Turns a one-handed sword's or a knife's attack into a single projectile volley whose shots are
 * spread evenly across a horizontal fan. The providers build the attack through Make, a cloned
 * projectile Attack. When such an attack fires for the local player, the FireProjectileBurst
 * prefix opens a per-thread Burst. Each Projectile.Setup postfix made while that burst is open
 * takes the next slot, rotates its aim, sets its arc, strips pickup and sticking, and writes the
 * look into the projectile's ZDO. UpdateVisual then dresses any projectile carrying that look on
 * every client, FixedUpdate spins knives, and OnHit plays the landing cues and applies the
 * splinter impale bonus for this hit only.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree
{
    // Whole-volley projectile skills (Splinters and Fan of Knives). Each turns
    // the weapon's attack into a projectile attack whose shots are fanned into
    // an even spread. The fan reuses the spear's projectile prefab, the
    // splinters the cluster-bomb staff's splinter. The burst state is set per
    // volley and restored in the Finalizer, so every other attack is untouched.
    //
    // The volley is dressed in vanilla parts: the dragon-ice projectile (or a
    // built steel wedge where it is missing) for the splinter, an arrow's trail
    // material for the trails, and WaveFx cues for the launch and the hit.
    public static class SkillVolleys
    {
        public const string SplintersId = "tech-steel-splinters";
        public const string FanId = "tech-fan-of-knives";

        // The chosen look rides in the projectile's own ZDO, so another
        // player's shot is dressed too.
        internal const string Key = "pt.volley";
        private const string SplinterPrefab = "staff_clusterbombstaff_splinter_projectile";

        // Diagnostic counts.
        public static int Fanned;
        public static int ImpalesTaken;
        public static int FanFull;
        public static int FanGhosts;

        /// <summary>
        /// Per-skill settings; the tunables are read on every access, so a changed tunable reaches
        /// the next attack built or shot set up without rebuilding Def.
        /// </summary>
        private sealed class Def
        {
            public string Id;             // the skill
            public string Knob;           // "splinters" | "fanknives"
            public int Look;              // 1 splinter, 2 fan
            public WaveFx.Cue Launch, Hit;
            public float Count => Tunables.Of(Knob + ".count");
            public float Speed => Tunables.Of(Knob + ".speed");
            public float Range => Tunables.Of(Knob + ".range");
            public float Fan => Tunables.Of(Knob + ".fan");
        }

        /// <summary>
        /// One volley in progress: Index counts the shots already set up and picks each shot's slot
        /// in the spread; Knife is the fan's shown knife prefab and is null for splinters.
        /// </summary>
        private sealed class Burst
        {
            public Attack Attack;
            public Def Def;
            public int Index;
            public string Knife;
        }

        /// <summary>
        /// One burst per thread; Volley.Prefix saves the previous value and its Finalizer puts it
        /// back, so a nested FireProjectileBurst cannot leave its burst behind for the outer call.
        /// </summary>
        [ThreadStatic]
        private static Burst burst;

        private static readonly Def Splinters = new Def
        {
            Id = SplintersId, Knob = "splinters", Look = 1,
            Launch = WaveFx.Cue.SplinterLaunch, Hit = WaveFx.Cue.SplinterHit
        };

        private static readonly Def Fan = new Def
        {
            Id = FanId, Knob = "fanknives", Look = 2,
            Launch = WaveFx.Cue.FanLaunch, Hit = WaveFx.Cue.FanHit
        };

        /// <summary>
        /// Splinters only on one-handed swords and keep the sword's own animation; Make returns
        /// null when the splinter prefab can't be resolved.
        /// </summary>
        public static readonly AltAttacks.Provider SplintersProvider = MeleeSkillsA.Provider(SplintersId, false,
            it => MeleeSkillsA.Kind(it, WeaponKind.Swords) && MeleeSkillsA.OneHanded(it),
            (it, own) => Make(it, own, Splinters, own.m_attackAnimation, WaveFx.Resolve(SplinterPrefab)));

        // The fan's pace comes from its own tunable.
        public static readonly AltAttacks.Provider FanProvider = MeleeSkillsA.Provider(FanId, false,
            it => MeleeSkillsA.Kind(it, WeaponKind.Knives),
            (it, own) => Make(it, own, Fan, "throw_bomb", Spear()?.m_attackProjectile),
            a => Mathf.Max(0.2f, Tunables.Of("fanknives.pace")));

        /// <summary>
        /// A fraction added to the damage multiplier on an impaled hit, e.g. 0.5 gives x1.5; Hit
        /// clamps a negative value to x1.
        /// </summary>
        public static float ImpaleBonus => Tunables.Of("splinters.impale-bonus");

        /// <summary>
        /// Every step is null-propagating, so a missing ObjectDB, prefab or component gives null;
        /// Make then builds nothing.
        /// </summary>
        private static Attack Spear() => ObjectDB.instance?.GetItemPrefab("SpearFlint")
            ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack;

        /// <summary>
        /// Clones the weapon's attack and rewrites it as a one-burst projectile attack that has no
        /// accuracy spread and no random speed, so Launch alone decides each shot's direction.
        /// Range, height and offset come from the spear's secondary attack. Returns null if that
        /// attack or the prefab is missing.
        /// </summary>
        private static Attack Make(ItemDrop.ItemData it, Attack own, Def d, string anim, GameObject prefab)
        {
            Attack shared = Spear();
            if (shared?.m_attackProjectile == null || prefab == null)
            {
                return null;
            }

            Attack a = own.Clone();
            a.m_attackType = Attack.AttackType.Projectile;
            a.m_attackAnimation = anim;                       // the chosen throw
            a.m_attackRandomAnimations = 0;
            a.m_attackChainLevels = 0;                        // no chain
            a.m_loopingAttack = false;

            a.m_attackProjectile = prefab;
            // Count rounded with a floor of one: 2.4 gives 2, and 0 gives 1.
            a.m_projectiles = Mathf.Max(1, Mathf.RoundToInt(d.Count));
            a.m_projectileBursts = 1;                         // one wind-up per volley, not per shot
            // Minimum and maximum velocity are equal, so every shot leaves at the same speed.
            a.m_projectileVel = a.m_projectileVelMin = d.Speed;
            a.m_projectileAccuracy = a.m_projectileAccuracyMin = 0f;
            a.m_randomVelocity = false;
            a.m_skillAccuracy = false;                        // the spread is even by construction
            a.m_launchAngle = 0f;
            a.m_circularProjectileLaunch = false;
            a.m_destroyPreviousProjectile = false;

            a.m_attackRange = shared.m_attackRange;
            a.m_attackHeight = shared.m_attackHeight;
            a.m_attackOffset = shared.m_attackOffset;
            a.m_attackHeightChar1 = shared.m_attackHeightChar1;
            a.m_attackHeightChar2 = shared.m_attackHeightChar2;

            // No ammo, reload, draw or attach; nothing spawns on trigger or hit, and damage is
            // unscaled.
            a.m_consumeItem = false;
            a.m_requiresReload = false;
            a.m_bowDraw = false;
            a.m_attach = false;
            a.m_perBurstResourceUsage = false;
            a.m_spawnOnTrigger = null;
            a.m_spawnOnHit = null;
            a.m_spawnOnHitChance = 0f;
            a.m_hitTerrain = false;
            a.m_damageMultiplier = 1f;
            a.m_recoilPushback = 0f;

            // The holder's own effects don't carry over to the clone.
            a.m_triggerEffect = new EffectList();
            a.m_burstEffect = new EffectList();
            a.m_trailStartEffect = new EffectList();
            return a;
        }

        /// <summary>
        /// True only for attacks made by one of the two providers.
        /// </summary>
        public static bool Is(Attack a) => a != null && Of(a) != null;

        /// <summary>
        /// Maps the creating provider to its Def by reference; any other attack gives null.
        /// </summary>
        private static Def Of(Attack a) => AltAttacks.MadeBy(a) == SplintersProvider ? Splinters
            : AltAttacks.MadeBy(a) == FanProvider ? Fan : null;

        // ------------------------------------------------------------------
        // The patches that fan the projectiles into a volley and dress them.
        // ------------------------------------------------------------------

        public static readonly List<Projectile> LastVolley = new List<Projectile>();

        // Keyed on the projectile.
        private static readonly ConditionalWeakTable<Projectile, Mark> marks = new ConditionalWeakTable<Projectile, Mark>();

        /// <summary>
        /// Look is 1 for the splinter and 2 for the knife; Spin is in degrees per second; Trail is
        /// the object carrying the added TrailRenderer.
        /// </summary>
        private sealed class Mark : MonoBehaviour
        {
            public int Look;
            public float Spin;
            public GameObject Trail;
        }

        /// <summary>
        /// True once Look has added a Mark, which happens on every client that dresses the shot,
        /// not only the owner's.
        /// </summary>
        public static bool Is(Projectile p) => p != null && marks.TryGetValue(p, out _);

        // The steel tint given to the dragon-ice shard.
        private static readonly Color SteelShard = new Color(0.72f, 0.76f, 0.82f, 1f);

        // The fallback shard mesh, made once: a long double pyramid - tip
        // ahead, broad back - with vertex colours, its upper faces light and
        // its lower faces dark so it reads as faceted.
        private static Mesh shardMesh;

        /// <summary>
        /// Dresses a projectile as a splinter (kind 1) or as a knife (any other kind). UpdateVisual
        /// calls it again and again, so it returns early once the look is in place. A replaced
        /// m_visual moves the carrier away from the trail's parent, which makes it dress again.
        /// </summary>
        private static void Look(Projectile p, int kind)
        {
            Mark m = p.GetComponent<Mark>();
            GameObject carrier = p.m_visual != null ? p.m_visual : p.gameObject;

            // Already dressed in this look, with the trail on what is shown.
            if (m != null && m.Look == kind && m.Trail != null && m.Trail.transform.parent == carrier.transform)
            {
                return;
            }

            if (m == null)
            {
                m = p.gameObject.AddComponent<Mark>();
                // Add throws on an existing key, so any stale entry is removed first.
                marks.Remove(p);
                marks.Add(p, m);
            }
            m.Look = kind;

            if (kind == 1)
            {
                // The splinter: everything on the carrier but the shard and the
                // trails is hidden, and the shard is added once.
                Transform shard = carrier.transform.Find("PT_Shard");
                // On the first dressing no shard exists yet, so every particle system, light and
                // non-trail renderer is hidden before the shard is added.
                foreach (ParticleSystem ps in carrier.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (shard == null || !ps.transform.IsChildOf(shard))
                    {
                        ParticleSystem.EmissionModule emission = ps.emission;
                        emission.enabled = false;
                        ps.Clear(true);
                    }
                }
                foreach (Light l in carrier.GetComponentsInChildren<Light>(true))
                {
                    if (shard == null || !l.transform.IsChildOf(shard))
                    {
                        l.enabled = false;
                    }
                }
                foreach (Renderer r in carrier.GetComponentsInChildren<Renderer>(true))
                {
                    if (shard == null || !r.transform.IsChildOf(shard))
                    {
                        // This also keeps an earlier PT_VolleyTrail visible until it is replaced
                        // below.
                        if (!(r is TrailRenderer))   // trails stay
                        {
                            r.enabled = false;
                        }
                    }
                }
                if (shard == null)
                {
                    // The head is parented to the carrier; when Play returns null the built wedge
                    // is used, and Shard adds nothing if the solid material is missing.
                    GameObject head = VanillaLook.Play(new[] { "dragon_ice_projectile" }, carrier.transform.position,
                        carrier.transform.rotation, true, carrier.transform);
                    if (head != null)
                    {
                        // The dragon-ice projectile, recoloured to steel,
                        // dimmed and scaled down.
                        head.name = "PT_Shard";
                        VanillaLook.Recolour(head, SteelShard, 1.10f);
                        VanillaLook.Dim(head, 0.30f);
                        VanillaLook.Scale(head, 0.8f);
                    }
                    else
                    {
                        Shard(carrier.transform);   // no dragon-ice found: the mod's own wedge
                    }
                }
                // With no visual rotation, the shard keeps pointing along the flight.
                p.m_rotateVisual = p.m_rotateVisualY = p.m_rotateVisualZ = 0f;
            }
            else
            {
                // The knife: its own mesh, spinning.
                if (p.m_visual == null)
                {
                    // Look stays set but no trail is made, so the early-out fails and the next
                    // UpdateVisual call tries again.
                    return;    // no mesh yet - retried later
                }
                if (Ethereal.Is(p))
                {
                    Ethereal.Apply(carrier);
                }
                // Fifteen turns a second; at a 0.02 s physics step, Spin turns the knife 108
                // degrees per step.
                m.Spin = 5400f;
            }

            // The old trail is destroyed first, so dressing again never stacks trails.
            if (m.Trail != null)
            {
                UnityEngine.Object.Destroy(m.Trail);
            }
            // The arrow's trail material is tried first, then the shared solid material, then the
            // soft one; with none of them the shot flies without a trail.
            Material trailMat = ArrowTrail() ?? SkillArcFx.SolidShared ?? BondFx.SoftMaterial;
            if (trailMat != null)
            {
                GameObject go = new GameObject("PT_VolleyTrail");
                go.transform.SetParent(carrier.transform, false);
                TrailRenderer tr = go.AddComponent<TrailRenderer>();
                tr.sharedMaterial = trailMat;
                // The splinter's trail is shorter and thinner; both trails taper to zero width and
                // fade to zero alpha at the tail.
                tr.time = kind == 1 ? 0.15f : 0.2f;     // a short trail
                tr.minVertexDistance = 0.05f;
                tr.alignment = LineAlignment.View;
                tr.widthCurve = new AnimationCurve(new Keyframe(0f, kind == 1 ? 0.07f : 0.12f), new Keyframe(1f, 0f));
                Color c = kind == 1 ? new Color(1f, 1f, 1f, 0.6f) : new Color(0.9f, 0.97f, 1f, 0.5f);
                Gradient g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                    new[] { new GradientAlphaKey(c.a, 0f), new GradientAlphaKey(0f, 1f) });
                tr.colorGradient = g;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
                m.Trail = go;
            }
        }

        // The trail material of the first vanilla arrow that carries one: on a
        // TrailRenderer, or on a particle renderer whose material name starts
        // with "trail".
        private static Material arrowTrail;
        private static bool arrowTrailLooked;

        /// <summary>
        /// A found material is cached for good. A miss is searched again on later calls while a
        /// ZNetScene exists; without a scene, after one try it just returns null.
        /// </summary>
        private static Material ArrowTrail()
        {
            if (arrowTrail != null || (arrowTrailLooked && ZNetScene.instance == null))
            {
                return arrowTrail;
            }
            arrowTrailLooked = true;
            foreach (string name in new[] { "bow_projectile", "bow_projectile_fire", "arbalest_projectile_bone" })
            {
                GameObject arrow = WaveFx.Resolve(name);
                if (arrow == null)
                {
                    continue;
                }
                TrailRenderer tr = arrow.GetComponentInChildren<TrailRenderer>(true);
                if (tr != null && tr.sharedMaterial != null)
                {
                    // The assignment caches the material as it is returned.
                    return arrowTrail = tr.sharedMaterial;
                }
                foreach (ParticleSystemRenderer r in arrow.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    if (r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("trail", StringComparison.Ordinal))
                    {
                        return arrowTrail = r.sharedMaterial;
                    }
                }
            }
            return null;
        }

        // The fallback head: the steel wedge mesh on the shared solid material.
        private static void Shard(Transform root)
        {
            Material solid = SkillArcFx.SolidShared;
            if (solid == null)
            {
                return;
            }
            if (shardMesh == null)
            {
                // A double-ended wedge with an off-centre nose, tapering from
                // a broad back: upper faces light (left brighter), lower dark.
                Vector3 Nose = new Vector3(0f, 0f, 0.5f), Tail = new Vector3(0f, 0f, -0.3f);
                Vector3 L = new Vector3(-0.09f, 0f, 0.02f), R = new Vector3(0.09f, 0f, 0.06f);
                Vector3 A = new Vector3(0f, 0.04f, 0.05f), B = new Vector3(0f, -0.04f, 0.03f);
                (Vector3 a, Vector3 b, Vector3 c)[] faces =
                {
                    (Nose, L, A), (Nose, A, R), (Nose, R, B), (Nose, B, L),
                    (Tail, A, L), (Tail, R, A), (Tail, B, R), (Tail, L, B)
                };
                List<Vector3> verts = new List<Vector3>();
                List<Color> cols = new List<Color>();
                List<int> tris = new List<int>();
                Color Light = new Color(0.9f, 0.93f, 0.97f, 1f), LitGray = new Color(0.66f, 0.68f, 0.71f, 1f),
                    Dark = new Color(0.32f, 0.34f, 0.38f, 1f);
                foreach ((Vector3 a, Vector3 b, Vector3 c) in faces)
                {
                    // A face touching A is upper: Light if it also touches L, otherwise LitGray;
                    // faces touching only B are Dark. (Nose, L, A) is Light, (Nose, A, R) LitGray,
                    // and (Nose, R, B) Dark.
                    Color col = b.y > 0f || c.y > 0f ? (b.x < 0f || c.x < 0f ? Light : LitGray) : Dark;
                    // Each face gets its own three vertices so its colour stays flat. Each
                    // triangle is also added with the reverse winding, so the wedge shows from
                    // both sides.
                    int i = verts.Count;
                    verts.Add(a);
                    verts.Add(b);
                    verts.Add(c);
                    cols.Add(col);
                    cols.Add(col);
                    cols.Add(col);
                    tris.Add(i);
                    tris.Add(i + 1);
                    tris.Add(i + 2);
                    tris.Add(i);  // back face too
                    tris.Add(i + 2);
                    tris.Add(i + 1);
                }
                // A static mesh built once and shared by every splinter.
                shardMesh = new Mesh { name = "PT_SteelShard" };
                shardMesh.SetVertices(verts);
                shardMesh.SetColors(cols);
                shardMesh.SetTriangles(tris, 0);
                shardMesh.RecalculateBounds();
            }

            GameObject go = new GameObject("PT_Shard");
            go.transform.SetParent(root, false);
            // At x1.6 the nose sits 0.8 ahead of the carrier.
            go.transform.localScale = Vector3.one * 1.6f;
            go.AddComponent<MeshFilter>().sharedMesh = shardMesh;
            Renderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = solid;                        // the shared material - no instance
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
        private static class Volley
        {
            /// <summary>
            /// Always saves and clears the burst. Only the local player's splinter or fan attacks
            /// open a new one, which the Setup calls made during this burst then read.
            /// </summary>
            private static void Prefix(Attack __instance, out Burst __state)
            {
                __state = burst;     // restored in the Finalizer
                burst = null;

                if (__instance.m_character != Player.m_localPlayer)
                {
                    return;
                }
                Def d = Of(__instance);
                if (d == null)
                {
                    return;
                }

                LastVolley.Clear();
                burst = new Burst
                {
                    Attack = __instance,
                    Def = d,
                    Knife = ReferenceEquals(d, Fan) ? ThrownWeapons.ShownPrefab(__instance.m_character as Player, __instance.m_weapon) : null
                };

                Humanoid h = __instance.m_character;
                Vector3 fwd = MeleeSkillsA.Forward(h);    // the launch cue, ahead of the body
                // The launch cue plays half a metre ahead of the body's centre, facing forward.
                WaveFx.Play(d.Launch, h.GetCenterPoint() + fwd * 0.5f, fwd, 1f);
            }

            /// <summary>
            /// Harmony runs a Finalizer even when the original throws, so the outer burst always
            /// comes back.
            /// </summary>
            private static void Finalizer(Burst __state)
            {
                burst = __state;
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class Launch
        {
            [HarmonyPriority(Priority.Normal)]
            private static void Postfix(Projectile __instance, Character owner, HitData hitData)
            {
                Burst d = burst;
                if (d == null || !ReferenceEquals(owner, Player.m_localPlayer) || ProjMods.IsContinuation(__instance))
                {
                    return;
                }
                Projectile p = __instance;

                // Post-increment: the first shot takes slot 0, the next slot 1, and so on.
                int index = d.Index++;
                int n = Mathf.Max(1, d.Attack.m_projectiles);

                // In the fan, every shot but the centre one is ethereal.
                if (ReferenceEquals(d.Def, Fan) && index != (n - 1) / 2)
                {
                    Ethereal.Make(p, hitData);
                }
                if (ReferenceEquals(d.Def, Fan))
                {
                    if (Ethereal.Is(p))
                    {
                        FanGhosts++;
                    }
                    else
                    {
                        FanFull++;
                    }
                }

                // Splinters spread over twice the fan's angle.
                float halfAngle = d.Def == Splinters ? d.Def.Fan * 2f : d.Def.Fan;
                float spread = n > 1 ? -halfAngle * 0.5f + halfAngle * index / (n - 1) : 0f;
                // The fan rotates the aim, it never replaces it.
                Vector3 straight = SkillFlight.Aim(owner as Player, p.transform.position, p.m_vel);
                // The turn is about world up, so the spread stays horizontal whatever the pitch of
                // the aim.
                Vector3 dir = Quaternion.AngleAxis(spread, Vector3.up) * straight;
                // Speed is the skill's speed, floored at 1, times the player's shot-speed
                // modifier, replacing the velocity Setup gave.
                p.m_vel = dir * Mathf.Max(1f, d.Def.Speed) * SkillFlight.SpeedOf(d.Attack);
                p.transform.rotation = Quaternion.LookRotation(p.m_vel);

                // The skill's own flight, not the weapon's: no drag, an arc
                // over the skill's range and a minimum hit radius.
                p.m_drag = 0f;
                // Gravity and lifetime come from the skill's range and speed (see
                // SkillFlight.Arc).
                SkillFlight.Arc(p, d.Def.Range, d.Def.Speed);
                // The hit ray is widened to at least 0.12, never narrowed.
                p.m_rayRadius = Mathf.Max(p.m_rayRadius, 0.12f);

                // No spear pickup and no stuck projectile in a wall.
                p.m_spawnItem = null;
                p.m_respawnItemOnHit = false;
                p.m_spawnOnTtl = false;
                p.m_stayAfterHitStatic = p.m_stayAfterHitDynamic = false;
                p.m_stayTTL = 0f;
                p.m_attachToRigidBody = p.m_attachToClosestBone = false;
                p.m_bounce = false;

                // The splinter keeps no impact effects of its own; the hit cue
                // signs its landing.
                if (ReferenceEquals(d.Def, Splinters))
                {
                    p.m_hitEffects = new EffectList();
                    p.m_hitWaterEffects = new EffectList();
                }

                // No item left lying where the shot ends.
                ThrownWeapons.DropNoItem(p);

                // Volley shots carry nothing home.
                ProjMods drop = p.GetComponent<ProjMods>();
                if (drop != null)
                {
                    drop.NoReturn = true;
                }

                // The chosen look rides in the projectile's own ZDO, so
                // another player's shot is dressed too.
                if (p.m_nview != null && p.m_nview.IsValid())
                {
                    // Set only with a valid ZDO; other clients read it back in Dress.
                    p.m_nview.GetZDO().Set(Key, d.Def.Look);
                    if (d.Knife != null)
                    {
                        // The knife mesh is set before Look, so the knife branch finds m_visual on
                        // this first call.
                        ThrownWeapons.SetVisual(p, d.Knife);   // the knife's mesh, from the start
                    }
                }
                // The local shot is dressed at once rather than waiting for UpdateVisual.
                Look(p, d.Def.Look);
                Fanned++;
                LastVolley.Add(p);
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.UpdateVisual))]
        private static class Dress
        {
            // Dresses any projectile whose ZDO carries a look, on every client.
            private static void Postfix(Projectile __instance)
            {
                if (__instance.m_nview != null && __instance.m_nview.IsValid())
                {
                    // The default of 0 skips every projectile not launched by a volley.
                    int look = __instance.m_nview.GetZDO().GetInt(Key, 0);
                    if (look != 0)
                    {
                        Look(__instance, look);
                    }
                }
            }
        }

        /// <summary>
        /// Only knives set Spin above zero, so splinters and undressed projectiles return at once.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.FixedUpdate))]
        private static class Spin
        {
            private static void Postfix(Projectile __instance)
            {
                Mark m = __instance.GetComponent<Mark>();
                if (m == null || m.Spin <= 0f || __instance.m_visual == null)
                {
                    return;
                }
                // Turns about world up by the spin rate times the physics step.
                __instance.m_visual.transform.Rotate(Vector3.up, m.Spin * Time.fixedDeltaTime, Space.World);
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        private static class Hit
        {
            /// <summary>
            /// Acts only for dressed shots owned by the local player, when a character other than
            /// the owner is hit.
            /// </summary>
            private static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, out HitData.DamageTypes? __state)
            {
                __state = null;

                if (!Is(__instance) || !ReferenceEquals(__instance.m_owner, Player.m_localPlayer) || collider == null)
                {
                    return;
                }

                // Colliders that don't resolve to a Character get no cue and no bonus.
                Character hit = Projectile.FindHitObject(collider)?.GetComponent<Character>();
                if (hit == null || ReferenceEquals(hit, __instance.m_owner))
                {
                    return;
                }

                // Impale: a splinter hitting an impaled foe consumes one stack
                // to hit harder. The bonus is applied to the projectile's
                // damage before its own hit, and restored after.
                Mark own = __instance.GetComponent<Mark>();
                // Only splinters take the bonus; Consume runs only when On reports a stack,
                // because && stops early.
                if (own != null && own.Look == 1 && Impale.On(hit) > 0 && Impale.Consume(hit, 1) > 0)
                {
                    // DamageTypes is a value type, since it sits in a Nullable, so __state holds a
                    // copy of the damage from before Modify.
                    __state = __instance.m_damage;
                    // A bonus of 0.5 multiplies every damage type by 1.5; a negative bonus gives
                    // x1.
                    __instance.m_damage.Modify(1f + Mathf.Max(0f, ImpaleBonus));
                    ImpalesTaken++;
                    WaveFx.Play(WaveFx.Cue.SplinterImpale, hitPoint, __instance.m_vel, 0.8f);
                    SkillLooks.Splinter(hitPoint);
                    // An impaled hit plays the impale cue in place of the normal hit cue.
                    return;
                }

                // The hit cue: the volley's landing sign.
                WaveFx.Play(own != null && own.Look == 1 ? WaveFx.Cue.SplinterHit : WaveFx.Cue.FanHit, hitPoint, __instance.m_vel, 0.5f);
                if (own != null && own.Look == 1)
                {
                    SkillLooks.Splinter(hitPoint);
                }
            }

            /// <summary>
            /// Puts the saved damage back after the hit, so the bonus counts for this one hit only.
            /// </summary>
            private static void Postfix(Projectile __instance, HitData.DamageTypes? __state)
            {
                if (__state != null)
                {
                    __instance.m_damage = __state.Value;
                }
            }
        }
    }
}
