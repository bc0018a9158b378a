/*
 * Drives several rare-monster moves that share state through the Moves class. A Mover component
 * chains teleport stabs between nearby foes, alternating a gather wait with a jump and a stab.
 * Harmony patches let any character listed in Moves.Driven walk straight at its stored target at
 * full attack move and turn speed. Tagged hits stagger or crush the receiver unless a held block
 * caught them first. LineMark draws a terrain-following warning strip, Flash lays a glowing shell
 * over a creature, and Sunken hides a creature's renderers while Moves.Sunk marks it for extra
 * damage. The BlockAttack postfix must store a hit in Moves.held before the RPC_Damage postfix
 * reads it and clears it.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace PassiveTree;

public static partial class RarityMods4
{
    public static partial class Moves
    {
        internal sealed partial class Mover : MonoBehaviour
        {
            /// <summary>
            /// StepTick only tells Strike apart from the other modes; after a stab it sets Gather,
            /// and any non-Strike mode is treated as "jump when the timer runs out".
            /// </summary>
            internal enum Mode { None, Paw, Rush, Strike, Gather, Dive, Inside }

            /// <summary>
            /// Runs one tick of a chain: it waits until `until`, then either stabs the last target
            /// and starts a gather toward a newly picked foe, or jumps to a landing spot by `next`.
            /// A stagger ends the chain at any point.
            /// </summary>
            private void StepTick()
            {
                // Checked before the timer so a staggered monster is released even in the middle
                // of a gather wait.
                if (me.IsStaggering()) { EndSteps(); return; }
                Hold();
                if (wraith) Moves.Veil(me);
                // `until` marks the end of the current gather or strike wait; nothing below runs
                // before then.
                if (Time.time < until) return;
                if (mode == Mode.Strike)
                {
                    Stab(last);
                    // The chain ends when no steps are left or no foe is in reach, so the last
                    // jump of a chain is always followed by one stab.
                    if (stepsLeft <= 0 || !Pick()) { EndSteps(); return; }
                    // The cast time never drops below half a second, e.g. a BlinkCast of 0.2 still
                    // gives a 0.5 s gather.
                    float c = Mathf.Max(0.5f, RarityMods2.BlinkCast);
                    // Stood keeps the gather position so the trail cue after the jump can run from
                    // there to the landing spot.
                    mode = Mode.Gather; until = Time.time + c; Stood = me.transform.position;
                    RarityMods2.Visual.Gathering(me, c);
                    Moves.Send(Moves.Cue.Flare, me, Stood, Stood, c, 0f);
                    RarityMods2.Habits.Animate(me);
                    return;
                }
                Vector3 where;
                // If the chosen foe has died, vanished or has no landing spot, the chain ends
                // without jumping.
                if (next == null || next.IsDead() || !RarityMods2.Habits.Landing(me, next, out where))
                { EndSteps(); return; }
                // Blink effects play at both the departure and the arrival point, one on each side
                // of the jump.
                RarityMods2.Visual.BlinkAt(me, me.transform.position);
                Jump(where, next.transform.position);
                RarityMods2.Visual.BlinkAt(me, where);
                Moves.Send(Moves.Cue.Trail, me, Stood, where, 0f, 0.7f);
                // Streak counts jumps onto the same foe in a row, e.g. A, A gives 2, and Pick then
                // leaves A out of the next draw.
                streak = next == last ? streak + 1 : 1;
                // Next is cleared so the following gather must call Pick again before another jump
                // is possible.
                last = next; next = null;
                stepsLeft--; made++;
                Moves.ChainLog.Add(last);
                Arrived();
            }
            /// <summary>
            /// Fills the shared Moves.foes buffer with foes within the reach setting, draws one at
            /// random, then empties the buffer so no other caller sees stale entries. Returns false
            /// when nobody is left to pick.
            /// </summary>
            private bool Pick()
            {
                Moves.Foes(me, Moves.Knob("shadowstep.reach"));
                // With a streak of 2 the same foe can't be picked a third time in a row; if it was
                // the only foe in reach, the list is now empty and the chain ends.
                if (streak >= 2) Moves.foes.Remove(last);
                next = Moves.foes.Count > 0 ? Moves.foes[Random.Range(0, Moves.foes.Count)] : null;
                Moves.foes.Clear();
                return next != null;
            }
            /// <summary>
            /// Melee blow at the target after a jump. It only lands within horizontal reach, uses
            /// the monster's share of the blow setting, and is scaled up when it lands from behind.
            /// </summary>
            private void Stab(Character t)
            {
                if (t == null || t.IsDead()) return;
                // Height is zeroed so a target standing above or below the monster is still judged
                // by ground distance alone.
                Vector3 ahead = t.transform.position - me.transform.position; ahead.y = 0f;
                // Reach is 3.5 m plus the target's radius, e.g. a radius of 0.5 gives 4.0; a
                // target at 4.2 m gets no hit, and no counter changes.
                if (ahead.magnitude > 3.5f + t.GetRadius()) return;
                HitData h = new HitData();
                h.m_damage = RarityMods2.Share(me, Moves.Knob("shadowstep.blow"));
                h.m_point = t.GetCenterPoint();
                // When the two are almost on top of each other the direction would be unreliable,
                // so the monster's facing is used instead.
                h.m_dir = ahead.sqrMagnitude > 0.01f ? ahead.normalized : me.transform.forward;
                h.m_pushForce = 20f; h.m_dodgeable = true; h.m_blockable = true;
                h.m_hitType = HitData.HitType.EnemyHit;
                // On a backstab the damage is multiplied by the BackstabBlow setting and a
                // physical-element cue shows at the hit point.
                if (RarityMods3.FromBehind(t, h, me))
                {
                    h.m_damage.Modify(ModifierTuning.BackstabBlow.Value);
                    RarityMods2.Visual.Cue(20, h.m_point, 0.6f, 0.4f, RarityMods2.Element.Physical);
                    Moves.StabsBehind++;
                }
                // Stabs counts every blow that passes the reach check, including ones the target
                // later dodges or blocks.
                Moves.Stabs++;
                t.Damage(h);
            }
            /// <summary>
            /// Records how many jumps this chain made, counts the chain as done, drops both targets
            /// and then calls Free, so the next chain starts with no carried-over targets.
            /// </summary>
            private void EndSteps()
            {
                Moves.LastChainSteps = made;
                Moves.ChainsDone++;
                last = null; next = null;
                Free();
            }
        }

        /// <summary>
        /// While a character is listed in Moves.Driven, its AI update is replaced by a plain run
        /// toward the stored point.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class MonsterAI_UpdateAI_LineRush
        {
            /// <summary>
            /// High priority makes this prefix run ahead of normal-priority prefixes on UpdateAI.
            /// </summary>
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.High)]
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                // Empty-dictionary check keeps the cost near zero for every AI tick when no rush
                // is active.
                if (Moves.Driven.Count == 0) return true;
                Character c = __instance != null ? __instance.m_character : null;
                Vector3 target;
                if (c == null || !Moves.Driven.TryGetValue(c, out target)) return true;
                // The second argument asks MoveTowards to run rather than walk.
                __instance.MoveTowards(target, true);
                __result = true;
                // Returning false skips the original UpdateAI, so no targeting or attack logic
                // runs for that tick.
                return false;
            }
        }

        /// <summary>
        /// Ground-hugging warning strip from one point to another. Rows of Cols vertices follow the
        /// terrain, and each frame Paint makes the rows opaque from the start toward the end as the
        /// warning time passes, then fades the whole strip over Tail seconds.
        /// </summary>
        internal sealed class LineMark : MonoBehaviour
        {
            /// <summary>
            /// Lift raises each vertex slightly above the sampled ground so the strip isn't hidden
            /// inside the terrain.
            /// </summary>
            private const float Lift = 0.08f;
            /// <summary>
            /// Target row spacing in metres along the line.
            /// </summary>
            private const float Step = 0.75f;
            /// <summary>
            /// Height changes relative to the start point are clamped to this many metres either
            /// way.
            /// </summary>
            private const float Drop = 6f;
            /// <summary>
            /// Seconds of fade after the warning ends; Paint also reuses it as the base alpha of
            /// the pulse.
            /// </summary>
            private const float Tail = 0.7f;
            /// <summary>
            /// Five vertices across the width give four quads per row.
            /// </summary>
            private const int Cols = 5;
            private static Shader shader;
            private static Texture2D picture;
            private readonly List<Color32> tint = new List<Color32>();
            private float born, warn, length;
            private int rows;
            private Color hue;
            private Vector3 mid;
            private Material mine;
            private Mesh mesh;
            /// <summary>
            /// Counts marks whose material exists: Build adds one, and OnDestroy removes one only
            /// when the material was made.
            /// </summary>
            internal static int Living;

            /// <summary>
            /// Elapsed lets a mark start partway through its warning: born is moved back by that
            /// much, and the lifetime shrinks to match, e.g. warn 1.5 and elapsed 0.4 give 1.5 +
            /// 0.7 − 0.4 = 1.8 s, never less than 0.1 s.
            /// </summary>
            public static LineMark Put(Vector3 from, Vector3 to, float half, float warn, Color hue, float elapsed)
            {
                Vector3 d = to - from; d.y = 0f;
                float f = d.magnitude;
                // Lines shorter than half a metre get no mark, and null is returned, as it is when
                // no shader is found.
                if (f < 0.5f) return null;
                // The shader lookup is cached statically and retried only while it is still null.
                if (shader == null) shader = GameShaders.Find("Sprites/Default", "Legacy Shaders/Particles/Additive");
                if (shader == null) return null;
                GameObject o = new GameObject("PT_ModMergeLine");
                o.transform.position = from;
                LineMark mark = o.AddComponent<LineMark>();
                mark.born = Time.time - elapsed;
                mark.warn = warn;
                mark.length = f;
                mark.hue = hue;
                mark.mid = from + d * 0.5f;
                // Dividing by the length gives the unit direction Build lays the rows along.
                mark.Build(from, d / f, half);
                Destroy(o, Mathf.Max(0.1f, warn + Tail - elapsed));
                return mark;
            }

            private void Build(Vector3 from, Vector3 dir, float half)
            {
                // One row per Step metres, clamped to 2..64, e.g. a 10 m line gives ceil(13.3) =
                // 14 rows; very long lines get wider row spacing instead of more rows.
                rows = Mathf.Clamp(Mathf.CeilToInt(length / Step), 2, 64);
                // Horizontal perpendicular to the line, used to spread the lanes across the width.
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                GroundSurface ground = GroundSurface.At(from);
                Vector3[] verts = new Vector3[(rows + 1) * Cols];
                Vector2[] uvs = new Vector2[verts.Length];
                for (int r = 0; r <= rows; r++)
                {
                    float walked = length * r / rows;
                    for (int c = 0; c < Cols; c++)
                    {
                        // Lane runs from 0 to 1 across the width, so the offset goes from −half to
                        // +half.
                        float lane = c / (float)(Cols - 1);
                        Vector3 point = dir * walked + side * ((lane - 0.5f) * 2f * half);
                        float ground_y = ground.Height(from + point);
                        // A NaN height leaves that vertex at the start height; otherwise the
                        // height is relative to the start point, because vertices are local to the
                        // object placed there.
                        float raise = float.IsNaN(ground_y) ? 0f : Mathf.Clamp(ground_y - from.y, -Drop, Drop);
                        verts[r * Cols + c] = new Vector3(point.x, raise + Lift, point.z);
                        // U follows the distance along the strip in 2 m units and V goes across
                        // the width, matching the edge bands drawn by Picture.
                        uvs[r * Cols + c] = new Vector2(walked / 2f, lane);
                        // One opaque white entry per vertex; Paint overwrites the alphas every
                        // frame.
                        tint.Add(new Color32(255, 255, 255, 255));
                    }
                }
                // Two triangles per quad, so rows × 4 quads × 6 indices.
                int[] tris = new int[rows * (Cols - 1) * 6];
                int at = 0;
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < Cols - 1; c++)
                    {
                        int a = r * Cols + c;
                        // Corners a and b lie on row r, and d and e lie on row r + 1.
                        int b = a + 1, d = a + Cols, e = d + 1;
                        tris[at++] = a; tris[at++] = d; tris[at++] = e;
                        tris[at++] = a; tris[at++] = e; tris[at++] = b;
                    }
                }
                mesh = new Mesh { name = "PT_ModMergeLine" };
                mesh.vertices = verts;
                mesh.uv = uvs;
                mesh.triangles = tris;
                mesh.SetColors(tint);
                mesh.RecalculateBounds();
                gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer view = gameObject.AddComponent<MeshRenderer>();
                // Each mark gets its own material so its colour can change on its own, while the
                // texture is shared. Queue 3005 draws it just after Unity's standard transparent
                // queue of 3000.
                mine = new Material(shader) { name = "PT_ModMergeLine", renderQueue = 3005, mainTexture = Picture() };
                view.sharedMaterial = mine;
                view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                view.receiveShadows = false;
                Living++;
                Paint();
            }
            /// <summary>
            /// Builds, once, a 64×64 alpha mask shared by all marks: solid bands along the two V
            /// edges, diagonal stripes in the middle, and an alpha floor of 0.13 everywhere else.
            /// </summary>
            private static Texture2D Picture()
            {
                if (picture != null) return picture;
                const int texture = 64;
                picture = new Texture2D(texture, texture, TextureFormat.RGBA32, false)
                    { name = "PT_ModMergeLine", filterMode = FilterMode.Bilinear,
                      wrapModeU = TextureWrapMode.Repeat, wrapModeV = TextureWrapMode.Clamp };
                Color32[] grid = new Color32[texture * texture];
                for (int v = 0; v < texture; v++)
                    for (int u = 0; u < texture; u++)
                    {
                        float point = (u + 0.5f) / texture;
                        float edge = Mathf.Abs((v + 0.5f) / texture - 0.5f);
                        // Edge is the distance from the V centre (0..0.5); the band is 0 below 0.4
                        // and fully on from 0.44.
                        float body = Mathf.Clamp01((edge - 0.4f) / 0.04f);
                        float seam = Mathf.Repeat(point + edge * 1.1f, 1f);
                        // Stripes follow a diagonal seam whose peak of 0.8 falls where seam is
                        // 0.5, fading out 0.09 to either side, and they appear only inside edge
                        // 0.36.
                        float stripe = edge < 0.36f ? Mathf.Clamp01(1f - Mathf.Abs(seam - 0.5f) / 0.09f) * 0.8f : 0f;
                        grid[v * texture + u] = new Color32(255, 255, 255,
                            (byte)(Mathf.Clamp01(Mathf.Max(0.13f, Mathf.Max(body, stripe))) * 255f));
                    }
                picture.SetPixels32(grid);
                picture.Apply(false);
                return picture;
            }
            /// <summary>
            /// Rows up to the fraction fill = age / warn are opaque and the rest stay at alpha 95,
            /// e.g. warn 2 s, age 1 s and 14 rows make rows 0 to 7 opaque. The material alpha
            /// pulses around 0.7 ±0.3 during the warning, then falls from 1 to 0 over Tail.
            /// </summary>
            private void Paint()
            {
                float age = Time.time - born;
                // The warn time is floored at 0.01 so a zero warning fills the strip at once
                // instead of dividing by zero.
                float fill = Mathf.Clamp01(age / Mathf.Max(0.01f, warn));
                for (int r = 0; r <= rows; r++)
                {
                    byte a = r / (float)rows <= fill ? (byte)255 : (byte)95;
                    for (int c = 0; c < Cols; c++) tint[r * Cols + c] = new Color32(255, 255, 255, a);
                }
                mesh.SetColors(tint);
                Color body = hue;
                float cool = Mathf.Clamp01((age - warn) / Tail);
                body.a = age < warn ? Tail + 0.3f * Mathf.Sin(Time.time * 11f) : 1f - cool;
                // The final colour is the hue blended with the warn glow measured at the strip's
                // midpoint over half its length.
                mine.color = ModGlow.Blend(body, ModGlow.Of(mid, GlowKind.Warn, length * 0.5f, 0.35f));
            }
            private void Update()
            {
                // Marks remove themselves as soon as CreatureRarity.Working turns false.
                if (!CreatureRarity.Working) { Destroy(gameObject); return; }
                if (mine != null) Paint();
            }
            /// <summary>
            /// The mesh and material belong to this mark and are destroyed with it; the static
            /// texture and shader stay for later marks.
            /// </summary>
            private void OnDestroy()
            {
                if (mine != null) { Living--; Destroy(mine); }
                if (mesh != null) Destroy(mesh);
            }
        }

        /// <summary>
        /// Temporary glowing shell: every mesh renderer on the creature gets an overlay copy that
        /// uses one shared material. The glow is driven per creature through a property block,
        /// rises over the first quarter of the lifetime and falls over the rest.
        /// </summary>
        internal sealed class Flash : MonoBehaviour
        {
            /// <summary>
            /// A single material is shared by every flash, so its _Color is fixed by the hue of the
            /// first successful call.
            /// </summary>
            private static Material material;
            /// <summary>
            /// Set on the first lookup so that a missing or unsupported shader isn't searched for
            /// again.
            /// </summary>
            private static bool asked;
            private static readonly int IdCore = Shader.PropertyToID("_Core");
            private static readonly int IdRim = Shader.PropertyToID("_RimGlow");
            private readonly List<Renderer> parts = new List<Renderer>();
            private MaterialPropertyBlock block;
            private Character me;
            private float born, life;
            /// <summary>
            /// Counts every call with a creature, including refreshes and fallbacks.
            /// </summary>
            internal static int Lit;

            public static void On(Character c, float seconds, Color hue)
            {
                if (c == null) return;
                Lit++;
                Flash again = c.GetComponent<Flash>();
                // A creature already flashing has its timer restarted with the new length; its hue
                // and overlays stay as they are.
                if (again != null) { again.born = Time.time; again.life = seconds; return; }
                Material m = Material(hue);
                // Without the shell shader a short spawn effect plays at the creature instead, and
                // no component is added.
                if (m == null) { RarityMods2.Vfx.Sized(c.GetCenterPoint(), 1.2f, "fx_DvergerMage_Support_start", "vfx_spawn_small"); return; }
                Flash f = c.gameObject.AddComponent<Flash>();
                f.me = c;
                f.born = Time.time;
                f.life = seconds;
                f.block = new MaterialPropertyBlock();
                f.Build(m);
            }
            private static Material Material(Color hue)
            {
                if (material != null) return material;
                if (asked) return null;
                asked = true;
                Shader sh = Bundles.Shader("Assets/PT/Shaders/RarityShell.shader", "PoV/RarityShell");
                if (sh == null || !sh.isSupported) return null;
                material = new Material(sh) { name = "PT_ModMergeFlare" };
                material.SetColor("_Color", hue);
                material.SetFloat("_RimPower", 2.2f);
                material.SetFloat("_Halo", 0f);
                material.SetFloat("_Outline", 0.018f);
                material.SetFloat("_Pulse", 0.2f);
                material.SetFloat("_Speed", 3f);
                return material;
            }
            /// <summary>
            /// Each copy sits under the same parent with the same local transform, so it overlaps
            /// its source. Skinned copies share the source bones and so follow the animation.
            /// </summary>
            private void Build(Material m)
            {
                Renderer[] all = me.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in all)
                {
                    // Renderers whose names start with PT_Rarity are skipped, which also keeps the
                    // flash's own overlays from being copied.
                    if (r == null || r.gameObject.name.StartsWith("PT_Rarity", System.StringComparison.Ordinal)) continue;
                    SkinnedMeshRenderer s = r as SkinnedMeshRenderer;
                    MeshFilter filter = s == null && r is MeshRenderer ? r.GetComponent<MeshFilter>() : null;
                    Mesh mesh = s != null ? s.sharedMesh : (filter != null ? filter.sharedMesh : null);
                    if (mesh == null) continue;
                    GameObject o = new GameObject("PT_RarityBubbleFlare");
                    o.transform.SetParent(r.transform.parent, false);
                    o.transform.localPosition = r.transform.localPosition;
                    o.transform.localRotation = r.transform.localRotation;
                    o.transform.localScale = r.transform.localScale;
                    o.layer = r.gameObject.layer;
                    Renderer view;
                    if (s != null)
                    {
                        SkinnedMeshRenderer skinned = o.AddComponent<SkinnedMeshRenderer>();
                        skinned.sharedMesh = mesh;
                        skinned.bones = s.bones;
                        skinned.rootBone = s.rootBone;
                        skinned.localBounds = s.localBounds;
                        view = skinned;
                    }
                    else
                    {
                        o.AddComponent<MeshFilter>().sharedMesh = mesh;
                        MeshRenderer static_view = o.AddComponent<MeshRenderer>();
                        view = static_view;
                    }
                    // One shell material for each material slot of the source, and at least one,
                    // so every submesh is covered.
                    Material[] made = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                    for (int i = 0; i < made.Length; i++) made[i] = m;
                    view.sharedMaterials = made;
                    view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    view.receiveShadows = false;
                    parts.Add(view);
                }
            }
            /// <summary>
            /// Point is the fraction of the lifetime used, e.g. life 2 s at age 0.25 s gives 0.125
            /// and a glow of 0.5; at age 1 s it gives 0.5 and a glow of 1 − 0.25/0.75 ≈ 0.67.
            /// </summary>
            private void Update()
            {
                float point = (Time.time - born) / Mathf.Max(0.05f, life);
                // Destroying the component also removes the overlays through OnDestroy.
                if (point >= 1f || me == null || !CreatureRarity.Working) { Destroy(this); return; }
                float glow = point < 0.25f ? point / 0.25f : 1f - (point - 0.25f) / 0.75f;
                float salience = ModGlow.Of(me.GetCenterPoint(), GlowKind.Warn, 1f, glow);
                block.SetFloat(IdCore, (0.04f + 0.55f * glow) * salience);
                block.SetFloat(IdRim, (0.3f + 2.4f * glow) * salience);
                foreach (Renderer r in parts) if (r != null) r.SetPropertyBlock(block);
            }
            private void OnDestroy()
            {
                foreach (Renderer r in parts) if (r != null) Destroy(r.gameObject);
                parts.Clear();
            }
        }

        /// <summary>
        /// Hits on a creature listed in Moves.Sunk are scaled by the hurt setting before the game
        /// applies them, unless the hit was avoided.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Abyss
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (Moves.Sunk.Count == 0 || hit == null || __instance == null || !Moves.Sunk.Contains(__instance)) return;
                if (IncomingHit.Avoided) return;
                // The multiplier is floored at 1, so this patch can raise the damage but never
                // lower it.
                hit.m_damage.Modify(Mathf.Max(1f, Moves.Knob("abyss.hurt")));
                Moves.HeartBlows++;
            }
        }

        private struct Pair { public Collider A, B; public Character Who; public float Until; }
        private struct Growth { public RarityMods3.Gravity.Well Well; public float From, To, Start, Lasts; }
        private struct Quota { public float Since; public int Count; }

        /// <summary>
        /// Hides every visible renderer of a creature for a set time. Calling On again extends the
        /// timer, and when it ends only the renderers it hid are shown again.
        /// </summary>
        private sealed class Sunken : MonoBehaviour
        {
            private Character me;
            private float until;
            private readonly List<Renderer> hidden = new List<Renderer>();

            public static void On(Character c, float seconds)
            {
                Sunken s = c.GetComponent<Sunken>();
                if (s == null) { s = c.gameObject.AddComponent<Sunken>(); s.me = c; }
                s.until = Time.time + seconds;
                // Renderers are gathered only on the first call; later calls just extend the
                // timer.
                if (s.hidden.Count > 0) return;
                Renderer[] all = c.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in all)
                {
                    // Renderers that were already off are not recorded, so they are never turned
                    // back on here.
                    if (r == null || r.forceRenderingOff) continue;
                    r.forceRenderingOff = true;
                    s.hidden.Add(r);
                }
            }
            private void Update()
            {
                if (Time.time >= until || me == null || me.IsDead()) Destroy(this);
            }
            private void OnDestroy()
            {
                // While the creature is in RarityMods3.Cloaked, only its PT_Rarity-named renderers
                // are shown again and the rest stay hidden.
                bool veiled = me != null && RarityMods3.Cloaked.Contains(me);
                foreach (Renderer r in hidden)
                    if (r != null && !(veiled && !r.gameObject.name.StartsWith("PT_Rarity", System.StringComparison.Ordinal)))
                        r.forceRenderingOff = false;
                hidden.Clear();
            }
        }

        /// <summary>
        /// A driven humanoid that attacks mid-rush keeps at least its full move speed; factors
        /// already at 1 or above are left unchanged.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorMovement")]
        private static class Humanoid_AttackMove_Rush
        {
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                if (Moves.Driven.Count > 0 && __result < 1f && Moves.Driven.ContainsKey(__instance)) __result = 1f;
            }
        }

        /// <summary>
        /// Same floor of 1 for turning speed while an attack plays during a rush.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), "GetAttackSpeedFactorRotation")]
        private static class Humanoid_AttackTurn_Rush
        {
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                if (Moves.Driven.Count > 0 && __result < 1f && Moves.Driven.ContainsKey(__instance)) __result = 1f;
            }
        }

        /// <summary>
        /// A successful block of a hit carrying either tagged tool tier, with the block held, is
        /// remembered in Moves.held so the damage postfix can recognise that same hit object.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class Humanoid_BlockAttack_Rush
        {
            /// <summary>
            /// Last priority lets this postfix see the block result after every other postfix has
            /// changed it.
            /// </summary>
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
            private static void Postfix(Humanoid __instance, HitData hit, bool __result)
            {
                if (__result && hit != null && (hit.m_toolTier == 23117 || hit.m_toolTier == 23118) && Glancing.BlockHeld(__instance)) Moves.held = hit;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Rush
        {
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
            private static void Postfix(Character __instance, HitData hit, bool __runOriginal)
            {
                // Only hits tagged with one of the two tool-tier values get the effects below.
                if (hit == null || (hit.m_toolTier != 23117 && hit.m_toolTier != 23118)) return;
                bool briefed = Moves.held == hit;
                // Held is cleared on every tagged hit, so a remembered block can't match a later
                // hit.
                Moves.held = null;
                // Only the client that owns the receiver applies the effect, and never to a dead
                // receiver.
                if (__instance == null || !RarityMods2.Owner(__instance) || __instance.IsDead()) return;
                // No effect for a hit caught by a held block, a skipped original, an avoided hit,
                // or one Combat.GameWillDrop reports.
                if (briefed || !__runOriginal || IncomingHit.Avoided || Combat.GameWillDrop(__instance, hit)) return;
                // One tool tier always staggers along the hit direction; the other only acts on
                // the local player.
                if (hit.m_toolTier == 23117) { __instance.Stagger(hit.m_dir); Moves.Knocked++; return; }
                if (__instance != Player.m_localPlayer) return;
                // The crush count is rounded and clamped to 1..20, e.g. a setting of 2.6 applies
                // Sunder.Struck three times.
                int crushes = Mathf.Clamp(Mathf.RoundToInt(Moves.Knob("ram.crush")), 1, 20);
                for (int i = 0; i < crushes; i++) RarityMods3.Sunder.Struck(__instance, hit);
                Moves.Crushed += crushes;
            }
        }

        /// <summary>
        /// When a hidden Unseen monster with the Stalker fusion starts an attack on its owning
        /// client, the network time is written once to its stalk key and a flare cue is sent.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Attack), "Start")]
        private static class Attack_Start_Stalker
        {
            private static void Postfix(Humanoid character, bool __result)
            {
                if (!__result || character == null || character is Player || !RarityMods2.Owner(character)) return;
                if (!RarityMods.Has(character, RarityMods.Mod.Unseen)) return;
                ZDO sheet = character.m_nview.GetZDO();
                // A non-zero stalk key means the time was already recorded, so only the first
                // attack after hiding writes it and flares.
                if (!sheet.GetBool(HideKey, false) || sheet.GetLong(StalkKey, 0L) != 0L) return;
                if (!Has(character, RarityFusion.Fuse.Stalker)) return;
                sheet.Set(StalkKey, RarityMods3.NetMs());
                Send(Moves.Cue.Flare, character, character.transform.position, character.transform.position, 0.5f, 0f);
            }
        }
        /// <summary>
        /// Last equals the highest cue value and has to be kept in step when cues are added.
        /// </summary>
        internal enum Cue { Line = 1, LineRam = 2, RushGo = 3, RushHit = 4, Flare = 5, Swing = 6, Trail = 7,
            MeteorUp = 8, MeteorHit = 9, RuneSlam = 10, DiveIn = 11, Emerge = 12, HoleLife = 13, RamWarn = 14, RushWarn = 15, Last = 15 }
    }
}
