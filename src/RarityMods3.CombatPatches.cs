/*
 * Adds combat powers and visuals to non-player creatures through Harmony patches on Character,
 * Projectile, Attack and Aoe, keyed by the flags RarityMods.On returns for each owner. Projectile
 * setup tags shots with a Hops record and may fan them out. The matching OnHit postfix turns a
 * fresh hit or bounce into bursts and hops, while IsValidTarget keeps hops off characters they
 * already struck. Bubble and VoidCore are self-timed spheres that grow in, fade out and destroy
 * themselves, and both prefer the runic dome shader over a tinted shield-material fallback.
 * SkillGate shares static flags across nested attack scopes, so a skill raise can see what the
 * current attack damaged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class RarityMods3
    {
        public static partial class Gravity
        {
            private sealed partial class VoidCore : MonoBehaviour
            {
                /// <summary>
                /// Stays negative while the core is live; once set to a time, Update shrinks the
                /// core over 0.3 seconds and then destroys it.
                /// </summary>
                private float gone = -1f;
                /// <summary>
                /// Starting below any real glow value makes the first Update always write the
                /// property block.
                /// </summary>
                private float lastGlow = -1f;

                /// <summary>
                /// One block is shared by every VoidCore; it is cleared and refilled before each
                /// SetPropertyBlock, so nothing carries over from one instance to another.
                /// </summary>
                private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
                private static readonly int IdDeep = Shader.PropertyToID("_BaseColor");
                private static readonly int IdFog = Shader.PropertyToID("_FogColor");
                private static readonly int IdRim = Shader.PropertyToID("_RimColor");
                private static readonly int IdRune = Shader.PropertyToID("_RuneColor");
                private static readonly int IdBase = Shader.PropertyToID("_BaseOpacity");
                private static readonly int IdRimS = Shader.PropertyToID("_RimStrength");
                private static readonly int IdPlain = Shader.PropertyToID("_Color");
                /// <summary>
                /// The same colours are written into the dome material at build time and reused
                /// each frame, dimmed by the glow for fog, rim and rune; Deep is always set
                /// undimmed.
                /// </summary>
                private static readonly Color Deep = new Color(0.015f, 0.004f, 0.03f);
                private static readonly Color Fog = new Color(0.16f, 0.04f, 0.26f);
                private static readonly Color Rim = new Color(0.72f, 0.42f, 1f);
                private static readonly Color Rune = new Color(0.8f, 0.6f, 1f);

                private void Update()
                {
                    // grow ramps from 0 to 1 over 0.3 seconds after born; for example, 0.15
                    // seconds in it is 0.5.
                    float grow = Mathf.Clamp01((Time.time - born) / 0.3f);
                    if (gone >= 0f)
                    {
                        // Once retired, the ramp runs backwards from the retire time, so the core
                        // shrinks to nothing within 0.3 seconds and is then destroyed.
                        grow = 1f - Mathf.Clamp01((Time.time - gone) / 0.3f);
                        if (grow <= 0f)
                        {
                            Object.Destroy(gameObject);
                            return;
                        }
                    }
                    // The pulse swings the size by 7 percent either way, so at full grow the
                    // diameter moves between about 2.05 and 2.35.
                    float pulse = 1f + 0.07f * Mathf.Sin(Time.time * 4.2f);
                    float size = 2.2f * grow * pulse;
                    transform.localScale = Vector3.one * size;
                    transform.Rotate(Vector3.up, 90f * Time.deltaTime, Space.World);
                    // Half the scale is passed as the radius, so a shrinking core also samples a
                    // smaller area.
                    float glow = ModGlow.Of(transform.position, GlowKind.Area, size * 0.5f, grow);
                    // Changes under 0.01 are skipped, so the renderer's block is not rewritten
                    // every frame while the glow holds steady.
                    if (Mathf.Abs(glow - lastGlow) < 0.01f) return;
                    lastGlow = glow;
                    block.Clear();
                    // dome records which material Material() built, so the block only names
                    // properties that material has.
                    if (dome)
                    {
                        block.SetColor(IdDeep, Deep);
                        block.SetColor(IdFog, ModGlow.Dim(Fog, glow));
                        block.SetColor(IdRim, ModGlow.Dim(Rim, glow));
                        block.SetColor(IdRune, ModGlow.Dim(Rune, glow));
                        block.SetFloat(IdBase, 0.92f);
                        block.SetFloat(IdRimS, 1.1f * ModGlow.Opacity(glow));
                    }
                    else
                    {
                        // The fallback material only has a tint, so the glow is carried in its
                        // alpha as 0.9 times the opacity.
                        block.SetColor(IdPlain, new Color(0.05f, 0.02f, 0.08f, 0.9f * ModGlow.Opacity(glow)));
                    }
                    skin.SetPropertyBlock(block);
                }

                // The runic dome shader when the bundle has it, otherwise a tinted copy of the staff shield's material.
                private static UnityEngine.Material Material()
                {
                    // Because asked is set on the first call, the lookup runs only once; if both
                    // the shader and the shield fallback fail, later calls keep returning null
                    // without trying again.
                    if (material != null || asked) return material;
                    asked = true;
                    Shader shader = Bundles.Shader("assets/pt/shaders/runicdome.shader", "PoV/RunicDome");
                    if (shader != null && shader.isSupported)
                    {
                        dome = true;
                        // Queue 3013 is one after the bubbles' 3012, so among transparent objects
                        // the core is drawn after any bubble.
                        material = new UnityEngine.Material(shader) { name = "PT_VoidCore", renderQueue = 3013 };
                        material.SetTexture("_SurfaceTex", RunicDome.Surface);
                        material.SetColor("_BaseColor", Deep);
                        material.SetColor("_FogColor", Fog);
                        material.SetColor("_RimColor", Rim);
                        material.SetColor("_RuneColor", Rune);
                        material.SetFloat("_BaseOpacity", 0.92f);
                        material.SetFloat("_SurfaceStrength", 0.25f);
                        material.SetFloat("_FogStrength", 0.5f);
                        material.SetFloat("_RimStrength", 1.1f);
                        material.SetFloat("_RimPower", 1.6f);
                        material.SetFloat("_RuneStrength", 0.7f);
                        material.SetFloat("_Pulse", 0.3f);
                        material.SetFloat("_Phase", 0.77f);
                        return material;
                    }
                    // The first shield renderer that has a material is copied, so the game's
                    // shared material is never edited.
                    GameObject shield = RarityMods2.Vfx.Get(new string[] { "vfx_StaffShield" });
                    MeshRenderer[] renderers = shield != null ? shield.GetComponentsInChildren<MeshRenderer>(true) : new MeshRenderer[0];
                    foreach (MeshRenderer renderer in renderers)
                    {
                        if (renderer.sharedMaterial == null) continue;
                        material = new UnityEngine.Material(renderer.sharedMaterial) { name = "PT_VoidCore" };
                        if (material.HasProperty("_Color")) material.SetColor("_Color", new Color(0.05f, 0.02f, 0.08f, 0.9f));
                        break;
                    }
                    return material;
                }
            }

            public enum Kind
            {
                Pull = 1,
                Hole = 2,
                Close = 3,
            }

            private struct Quota
            {
                public float Since;
                public int Count;
            }
        }

        /// <summary>
        /// Data record for a curse: Bite selects which Hexed override acts, and Kin tags it with an
        /// element.
        /// </summary>
        private sealed partial class CurseDef
        {
            public string Id;
            public string Name;
            public string Tip;
            public Bite Bite;
            public RarityMods2.Element Kin;

            public CurseDef(string id, string name, string tip, Bite bite, RarityMods2.Element kin)
            {
                Id = id;
                Name = name;
                Tip = tip;
                Bite = bite;
                Kin = kin;
            }
        }

        /// <summary>
        /// Status effect that applies a single curse chosen by Bite at strength Power; each
        /// override does nothing unless Bite matches its own case.
        /// </summary>
        private sealed class Hexed : TimedStatus.SE_TreeTimed
        {
            public Bite Bite;
            public float Power;

            public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
            {
                // For example, Power 0.3 slows movement to 70 percent.
                if (Bite == Bite.Slow) speed *= 1f - Power;
            }

            public override void ModifyStaminaRegen(ref float staminaRegen)
            {
                // Stamina regen falls twice as fast as Power: Power 0.3 leaves 0.4 of it, and any
                // Power of 0.45 or more hits the 0.1 floor.
                if (Bite == Bite.Spent) staminaRegen *= Mathf.Max(0.1f, 1f - 2f * Power);
            }

            public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
            {
                // Feeble scales the cursed creature's outgoing damage; Power 0.25 leaves 75
                // percent.
                if (Bite == Bite.Feeble) hitData.m_damage.Modify(1f - Power);
            }

            public override void OnDamaged(HitData hit, Character attacker)
            {
                // Elemental curses raise one incoming damage type by 1.4 times Power, so Power
                // 0.25 gives 1.35; Frail instead raises all incoming damage by Power.
                float elemental = 1f + 1.4f * Power;
                switch (Bite)
                {
                    case Bite.Frail:
                        hit.m_damage.Modify(1f + Power);
                        break;
                    case Bite.Fire:
                        hit.m_damage.m_fire *= elemental;
                        break;
                    case Bite.Frost:
                        hit.m_damage.m_frost *= elemental;
                        break;
                    case Bite.Storm:
                        hit.m_damage.m_lightning *= elemental;
                        break;
                    case Bite.Venom:
                        hit.m_damage.m_poison *= elemental;
                        break;
                }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
        private static class Character_SetHealth_Deathward
        {
            /// <summary>
            /// Only drops in health are changed, while heals and players pass untouched. The
            /// requested value is raised rather than the call being skipped, so the game still runs
            /// its own SetHealth.
            /// </summary>
            private static void Prefix(Character __instance, ref float health)
            {
                // While Bearers is empty, the patch does no work at all.
                if (Bearers.Count == 0 || __instance is Player) return;
                float current = __instance.GetHealth();
                if (health >= current) return;
                float floor = WardFloor(__instance);
                if (floor <= 0f) return;
                // WardFloor is treated as a fraction of max health. With max 1000, current 400 and
                // floor 0.25, least is 250, so a hit down to 100 stops at 250; at current 200,
                // least is 200 and health simply holds.
                float least = Mathf.Min(current, floor * __instance.GetMaxHealth());
                if (health < least) health = least;
            }
        }

        // Speed layers by multiplication.
        [HarmonyPatch(typeof(Character), nameof(Character.GetRunSpeedFactor))]
        private static class Character_RunSpeed_Aura
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                // AttackRate's factor multiplies what the game computed; for example, 1.2 on a run
                // factor of 1.1 gives 1.32.
                if (Bearers.Count > 0) __result *= AttackRate(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetJogSpeedFactor))]
        private static class Character_JogSpeed_Aura
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                // Jogging gets the same factor as running, so both gaits change together.
                if (Bearers.Count > 0) __result *= AttackRate(__instance);
            }
        }

        /// <summary>
        /// Left is set from the ricochet count at setup, and Hit collects the characters this shot
        /// has struck for IsValidTarget to reject.
        /// </summary>
        private sealed class Hops : MonoBehaviour { public int Left; public HashSet<Character> Hit = new HashSet<Character>(); }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class Projectile_Setup_Shots
        {
            // The fan goes out once per frame and owner.
            private static void Postfix(Projectile __instance, Character owner)
            {
                // No extras are added for player shots, for shots set up while copying is true, or
                // while CreatureRarity.Working is false.
                if (copying || owner == null || owner is Player || !CreatureRarity.Working) return;
                RarityMods.Mod what = RarityMods.On(owner);
                if ((what & (RarityMods.Mod.Volley | RarityMods.Mod.Ricochet | RarityMods.Mod.Detonating)) == 0) return;
                // The tuned value is rounded, so 2.6 gives 3 hops. Hops is attached before the
                // volley check, so ricochet-only shots get it too.
                int hops = (what & RarityMods.Mod.Ricochet) != 0 ? Mathf.RoundToInt(ModifierTuning.RicochetHops.Value) : 0;
                if (hops > 0) __instance.gameObject.AddComponent<Hops>().Left = hops;
                if ((what & RarityMods.Mod.Volley) == 0) return;
                // A second shot set up by the same owner in the same frame gets no fan of its own,
                // so a multi-shot attack fans out only once.
                if (fanFrame == Time.frameCount && fanOwner == owner) return;
                fanFrame = Time.frameCount;
                fanOwner = owner;
                // The hop count is passed on to Fan.
                Fan(__instance, hops);
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        private static class Projectile_OnHit_Shots
        {
            private static void Prefix(Projectile __instance, out bool __state)
            {
                // __state carries m_didHit as it was before OnHit ran, so the postfix can tell a
                // new hit from an old one.
                __state = __instance.m_didHit;
            }

            private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water,
                Vector3 normal, bool __state)
            {
                try
                {
                    // Proceeds only when this OnHit call produced a hit or bounce on a shot that
                    // had not hit before; calls on an already-hit projectile do nothing.
                    if (__state || (!__instance.m_didHit && !__instance.m_didBounce)) return;
                    Character owner = __instance.m_owner;
                    if (owner == null || owner is Player) return;
                    RarityMods.Mod what = RarityMods.On(owner);
                    if ((what & (RarityMods.Mod.Volley | RarityMods.Mod.Ricochet | RarityMods.Mod.Detonating)) == 0) return;
                    GameObject hitObject = collider != null ? Projectile.FindHitObject(collider) : null;
                    Character target = hitObject != null ? hitObject.GetComponent<Character>() : null;
                    if ((what & RarityMods.Mod.Detonating) != 0)
                    {
                        // Burst also runs on bounces, while the Barrage bounce needs a real hit,
                        // no water, and the fusion on the owner.
                        Burst(__instance, owner, hitPoint, target);
                        if (__instance.m_didHit && !water && RarityFusion.Has(owner, RarityFusion.Fuse.Barrage))
                            RarityMods4.Fire.Bounce(__instance, owner, hitPoint, normal, target);
                    }
                    // Ricochet hops start only from real hits, never from bounces.
                    if (__instance.m_didHit && (what & RarityMods.Mod.Ricochet) != 0) Hop(__instance, owner, hitPoint, normal, target);
                }
                catch (Exception e) { Guard.Report("modifier projectiles", e); }
            }
        }

        // A hop does not land on what it already hit.
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.IsValidTarget))]
        private static class Projectile_IsValidTarget_Hops
        {
            private static void Postfix(Projectile __instance, IDestructible destr, ref bool __result)
            {
                // Only Character targets can be refused; other destructibles keep the game's
                // verdict.
                if (!__result || !(destr is Character target)) return;
                Hops board = __instance.GetComponent<Hops>();
                // Shots without a Hops component are never affected.
                if (board != null && board.Hit.Contains(target)) __result = false;
            }
        }

        private static class Links
        {
            /// <summary>
            /// At most 20 beams exist at once, and each caller id keeps one slot for as long as it
            /// keeps drawing.
            /// </summary>
            private const int Slots = 20;
            /// <summary>
            /// Each slot's beam is drawn through BondFx under the id Base plus the slot index.
            /// </summary>
            private const int Base = 6160384;
            private static int lastTick;
            private static readonly int[] who = new int[Slots];
            private static readonly float[] until = new float[Slots];

            public static void Tick()
            {
                // However many callers tick in a frame, BondFx is ticked at most once per frame.
                if (lastTick == Time.frameCount) return;
                lastTick = Time.frameCount;
                BondFx.Tick();
            }

            public static void Draw(int id, Vector3 from, Vector3 to, Color colour, float strength, float seconds = 0.12f)
            {
                int slot = -1;
                int free = -1;
                // One pass either finds the slot already held by this id or, failing that,
                // remembers the first slot whose time has run out.
                for (int i = 0; i < Slots; i++)
                {
                    if (who[i] == id)
                    {
                        slot = i;
                        break;
                    }
                    if (free < 0 && Time.time > until[i]) free = i;
                }
                if (slot < 0)
                {
                    slot = free;
                    // When all 20 slots are busy, a new id is dropped for this call.
                    if (slot < 0) return;
                    who[slot] = id;
                }
                // The 0.03 second grace lets a beam redrawn every frame keep its slot; with the
                // default 0.12 seconds, the slot is held for 0.15.
                until[slot] = Time.time + seconds + 0.03f;
                // Glow is sampled at the beam's midpoint, using half its length as the radius.
                float glow = ModGlow.Of((from + to) * 0.5f, GlowKind.Effect, Vector3.Distance(from, to) * 0.5f, 0.15f);
                BondFx.Draw(Base + slot, from, to, colour, strength * glow, seconds, null);
            }
        }

        /// <summary>
        /// A sphere shell parented to a character that follows the character's centre each frame;
        /// Put creates it, Retire fades it out, and it destroys itself when the character is gone
        /// or the fade ends.
        /// </summary>
        internal sealed partial class Bubble : MonoBehaviour
        {
            private static Mesh sphere;
            /// <summary>
            /// One cached material and one Look per Tone, indexed by the enum's integer value, so
            /// Tone values must lie between 0 and 2.
            /// </summary>
            private static readonly UnityEngine.Material[] materials = new UnityEngine.Material[3];
            private static readonly Look[] looks = new Look[3];
            private static readonly MaterialPropertyBlock glowBlock = new MaterialPropertyBlock();
            private static readonly int IdDeep = Shader.PropertyToID("_BaseColor");
            private static readonly int IdFog = Shader.PropertyToID("_FogColor");
            private static readonly int IdRim = Shader.PropertyToID("_RimColor");
            private static readonly int IdRune = Shader.PropertyToID("_RuneColor");
            private static readonly int IdBase = Shader.PropertyToID("_BaseOpacity");
            private static readonly int IdSurface = Shader.PropertyToID("_SurfaceStrength");
            private static readonly int IdFogS = Shader.PropertyToID("_FogStrength");
            private static readonly int IdRimS = Shader.PropertyToID("_RimStrength");
            private static readonly int IdRuneS = Shader.PropertyToID("_RuneStrength");
            private static readonly int IdPlain = Shader.PropertyToID("_Color");

            private Character on;
            /// <summary>
            /// The wanted world diameter at full grow, before Swell is applied.
            /// </summary>
            private float body;
            private float born;
            private Tone tone;
            private MeshRenderer skin;
            /// <summary>
            /// gone marks the retire time once set, and shownGlow starts negative so the first Glow
            /// call always writes.
            /// </summary>
            private float gone = -1f;
            private float shownGlow = -1f;
            /// <summary>
            /// These are read every frame. Swell enlarges the size by that fraction, Shake jitters
            /// the position by up to that distance, Bright raises the glow by that fraction, and
            /// Warns switches to the warning glow kind.
            /// </summary>
            public float Swell;
            public float Shake;
            public float Bright;
            public bool Warns;

            /// <summary>
            /// Keeps the base values each tone's material was built with, so Glow always rescales
            /// from the originals instead of compounding on last frame's values.
            /// </summary>
            private partial struct Look
            {
                public bool Dome;
                public Color Plain;
            }

            /// <summary>
            /// Creates nothing and returns null when the character is null or no material can be
            /// made for the tone.
            /// </summary>
            public static Bubble Put(Character on, Tone tone, float body)
            {
                UnityEngine.Material look = Material(tone);
                if (look == null || on == null) return null;
                GameObject go = new GameObject("PT_RarityBubble");
                // Parenting lets the bubble go away with its character; Place still sets the world
                // position directly and cancels out the parent's scale.
                go.transform.SetParent(on.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = Sphere();
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = look;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                Bubble bubble = go.AddComponent<Bubble>();
                bubble.on = on;
                bubble.body = body;
                bubble.born = Time.time;
                bubble.tone = tone;
                bubble.skin = renderer;
                // Placing and glowing at grow 0 before the first Update keeps the bubble from
                // showing for one frame at default size and strength.
                bubble.Place(0f);
                bubble.Glow(0f);
                return bubble;
            }

            public void Retire()
            {
                // Only the first call counts, so repeated retires never restart the fade.
                if (gone < 0f) gone = Time.time;
            }

            private void Update()
            {
                // If the character is destroyed, the bubble is removed at once with no fade.
                if (on == null)
                {
                    Object.Destroy(gameObject);
                    return;
                }
                // The same grow-in and fade-out ramp as the void core, but over 0.22 seconds.
                float grow = Mathf.Clamp01((Time.time - born) / 0.22f);
                if (gone >= 0f)
                {
                    grow = 1f - Mathf.Clamp01((Time.time - gone) / 0.22f);
                    if (grow <= 0f)
                    {
                        Object.Destroy(gameObject);
                        return;
                    }
                }
                Place(grow);
                Glow(grow);
            }

            private void Glow(float grow)
            {
                // Skipped when Env.Headless is set or the renderer is missing.
                if (Env.Headless || skin == null) return;
                GlowKind kind = Warns ? GlowKind.Warn : GlowKind.Area;
                // The world scale equals the diameter because the mesh has unit diameter, so half
                // of it is the radius. A Bright of 0.5 lifts a glow of 0.8 to 1.2.
                float glow = ModGlow.Of(transform.position, kind, transform.lossyScale.x * 0.5f, grow) * (1f + Bright);
                if (shownGlow >= 0f && Mathf.Abs(glow - shownGlow) < 0.01f) return;
                shownGlow = glow;
                Look look = looks[(int)tone];
                float opacity = ModGlow.Opacity(glow);
                glowBlock.Clear();
                if (look.Dome)
                {
                    glowBlock.SetColor(IdDeep, ModGlow.Dim(look.Deep, glow));
                    glowBlock.SetColor(IdFog, ModGlow.Dim(look.Fog, glow));
                    glowBlock.SetColor(IdRim, ModGlow.Dim(look.Rim, glow));
                    glowBlock.SetColor(IdRune, ModGlow.Dim(look.Rune, glow));
                    // Base, surface, fog and rim strengths scale with the opacity, while rune
                    // strength scales with the raw glow.
                    glowBlock.SetFloat(IdBase, look.Base * opacity);
                    glowBlock.SetFloat(IdSurface, look.Surface * opacity);
                    glowBlock.SetFloat(IdFogS, look.FogS * opacity);
                    glowBlock.SetFloat(IdRimS, look.RimS * opacity);
                    glowBlock.SetFloat(IdRuneS, look.RuneS * glow);
                }
                else
                {
                    // The fallback material only gets its plain colour blended by the glow.
                    glowBlock.SetColor(IdPlain, ModGlow.Blend(look.Plain, glow));
                }
                skin.SetPropertyBlock(glowBlock);
            }

            private void Place(float grow)
            {
                Vector3 offset = Shake > 0f ? UnityEngine.Random.insideUnitSphere * Shake : Vector3.zero;
                transform.position = on.GetCenterPoint() + offset;
                // Example: with body 2 the bubble opens at 1.4 and reaches 2 at full grow; with
                // Swell 0.5 it reaches 3. On a character scaled 1.5, the local scale is 2, which
                // keeps the world size at 3. The 0.01 minimum avoids dividing by zero.
                transform.localScale = Vector3.one * (body * (0.7f + 0.3f * grow) * (1f + Swell) / Mathf.Max(0.01f, on.transform.lossyScale.x));
            }

            private static UnityEngine.Material Material(Tone tone)
            {
                // Null entries are rebuilt on every call, so a tone that failed is retried on each
                // Put.
                UnityEngine.Material made = materials[(int)tone];
                if (made != null) return made;
                Shader shader = Bundles.Shader("assets/pt/shaders/runicdome.shader", "PoV/RunicDome");
                if (shader != null && shader.isSupported)
                {
                    made = new UnityEngine.Material(shader) { name = "PT_Bubble_" + tone, renderQueue = 3012 };
                    Color rim = tone == Tone.Ward ? new Color(0.95f, 0.85f, 0.62f)
                        : tone == Tone.Magma ? new Color(1f, 0.5f, 0.1f)
                        : new Color(0.2f, 0.7f, 1f);
                    Color fog = tone == Tone.Ward ? new Color(0.72f, 0.6f, 0.4f)
                        : tone == Tone.Magma ? new Color(0.9f, 0.22f, 0.04f)
                        : new Color(0.08f, 0.4f, 0.7f);
                    Color deep = tone == Tone.Ward ? new Color(0.24f, 0.2f, 0.13f)
                        : tone == Tone.Magma ? new Color(0.28f, 0.05f, 0.01f)
                        : new Color(0.02f, 0.12f, 0.24f);
                    Color rune = tone == Tone.Ward ? new Color(1f, 0.95f, 0.8f)
                        : tone == Tone.Magma ? new Color(1f, 0.8f, 0.3f)
                        : new Color(0.5f, 0.92f, 1f);
                    // Magma is given a denser base and surface than the other two tones.
                    float baseOpacity = tone == Tone.Magma ? 0.16f : 0.05f;
                    float surface = tone == Tone.Magma ? 0.34f : 0.28f;
                    made.SetTexture("_SurfaceTex", RunicDome.Surface);
                    made.SetColor("_BaseColor", deep);
                    made.SetColor("_FogColor", fog);
                    made.SetColor("_RimColor", rim);
                    made.SetColor("_RuneColor", rune);
                    made.SetFloat("_BaseOpacity", baseOpacity);
                    made.SetFloat("_SurfaceStrength", surface);
                    made.SetFloat("_FogStrength", 0.22f);
                    made.SetFloat("_RimStrength", 0.7f);
                    made.SetFloat("_RimPower", 2.2f);
                    made.SetFloat("_RuneStrength", 1.1f);
                    made.SetFloat("_Pulse", 0.14f);
                    // Offsets each tone's pulse: 0, 0.31 and 0.62 for values 0, 1 and 2.
                    made.SetFloat("_Phase", (int)tone * 0.31f);
                    looks[(int)tone] = new Look
                    {
                        Dome = true,
                        Deep = deep,
                        Fog = fog,
                        Rim = rim,
                        Rune = rune,
                        Base = baseOpacity,
                        Surface = surface,
                        FogS = 0.22f,
                        RimS = 0.7f,
                        RuneS = 1.1f,
                    };
                }
                else
                {
                    GameObject shield = RarityMods2.Vfx.Get(new string[] { "vfx_StaffShield" });
                    MeshRenderer[] renderers = shield != null ? shield.GetComponentsInChildren<MeshRenderer>(true) : new MeshRenderer[0];
                    foreach (MeshRenderer renderer in renderers)
                    {
                        if (renderer.sharedMaterial == null) continue;
                        made = new UnityEngine.Material(renderer.sharedMaterial) { name = "PT_Bubble_" + tone };
                        Color plain = tone == Tone.Ward ? Beige : tone == Tone.Magma ? Ember : Blue;
                        if (made.HasProperty("_Color")) made.SetColor("_Color", plain);
                        // Only Plain is filled here; Dome stays false, which sends Glow to the
                        // blend path.
                        looks[(int)tone] = new Look { Plain = plain };
                        break;
                    }
                }
                // Null is stored as well when nothing could be made, which keeps the retry in
                // place.
                materials[(int)tone] = made;
                return made;
            }

            // A double-sided UV sphere of unit diameter.
            internal static Mesh Sphere()
            {
                // Built once and then shared by every bubble and by any other caller of Sphere.
                if (sphere != null) return sphere;
                List<Vector3> vertices = new List<Vector3>();
                List<Color> colors = new List<Color>();
                List<int> triangles = new List<int>();
                for (int ring = 0; ring <= CueStab; ring++)
                {
                    // Each ring's polar angle is ring/20 of pi, so ring 0 sits at the top pole.
                    float polar = ring / 20f * Mathf.PI;
                    // Each ring holds 33 vertices, the last one repeating the first at a full
                    // turn, so the final segment closes on its own vertex.
                    for (int segment = 0; segment <= 32; segment++)
                    {
                        float azimuth = segment / 32f * Mathf.PI * 2f;
                        // A radius of 0.5 gives the unit diameter that Place and Glow rely on when
                        // they treat the scale as the diameter.
                        vertices.Add(new Vector3(Mathf.Sin(azimuth) * Mathf.Sin(polar), Mathf.Cos(polar), Mathf.Cos(azimuth) * Mathf.Sin(polar)) * 0.5f);
                        colors.Add(Color.white);
                    }
                }
                for (int ring = 0; ring < CueStab; ring++)
                {
                    for (int segment = 0; segment < 32; segment++)
                    {
                        // Rows are 33 wide, so below is the same segment one ring down; for
                        // example, ring 1, segment 5 gives here 38 and below 71.
                        int here = ring * 33 + segment;
                        int below = here + 32 + 1;
                        int next = here + 1;
                        int belowNext = below + 1;
                        // Each quad gets its two triangles in both windings, so the shell stays
                        // visible from inside and outside even with back-face culling.
                        triangles.AddRange(new int[] { here, below, belowNext, here, belowNext, next, here, belowNext, below, here, next, belowNext });
                    }
                }
                sphere = new Mesh { name = "PT_Bubble" };
                List<Vector3> normals = new List<Vector3>(vertices.Count);
                // The normals point outward for both windings, so the inner faces are lit as if
                // seen from outside.
                foreach (Vector3 vertex in vertices) normals.Add(vertex.normalized);
                sphere.SetVertices(vertices);
                sphere.SetNormals(normals);
                sphere.SetColors(colors);
                sphere.SetTriangles(triangles, 0);
                sphere.RecalculateBounds();
                return sphere;
            }
        }

        // Skill raises inside an attack are refused when the attack hit only minions.
        internal static class SkillGate
        {
            /// <summary>
            /// depth counts nested scopes, so nested attack scopes share one set of flags.
            /// </summary>
            private static int depth;
            private static bool minion;
            /// <summary>
            /// minion and other record what Damage saw since the outermost Enter, and refused
            /// records whether any raise in that scope was blocked.
            /// </summary>
            private static bool other;
            private static bool refused;
            /// <summary>
            /// These are running totals of blocked and allowed raises inside scopes; they have no
            /// effect on the gate.
            /// </summary>
            internal static int Refused;
            internal static int Passed;

            private static void Enter()
            {
                // Only the outermost entry resets the flags, so damage noted in an inner scope
                // stays visible to the outer one.
                if (depth++ == 0) minion = other = refused = false;
            }

            private static void Leave()
            {
                // Clamping at zero keeps an unmatched Leave from driving depth negative, which
                // would stop later Enters from resetting the flags.
                if (depth > 0) depth--;
            }

            [HarmonyPatch]
            private static class Scopes
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
                    yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
                    yield return AccessTools.Method(typeof(Projectile), "OnHit");
                }

                private static void Prefix() { Enter(); }
                /// <summary>
                /// Harmony finalizers run even when the patched method throws, so depth comes back
                /// down after a failed attack.
                /// </summary>
                private static void Finalizer() { Leave(); }
            }

            [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
            private static class Aoe_OnHit_Scope
            {
                private static void Prefix() { SkillGate.Enter(); }
                /// <summary>
                /// This runs before the finalizer, while refused still holds this scope's value;
                /// clearing m_gaveSkill keeps the Aoe from counting this hit as having given skill.
                /// </summary>
                private static void Postfix(Aoe __instance) { if (SkillGate.refused) __instance.m_gaveSkill = false; }
                private static void Finalizer() { SkillGate.Leave(); }
            }

            [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
            private static class Character_Damage_Note
            {
                private static void Prefix(Character __instance)
                {
                    // Damage taken outside any scope is never noted.
                    if (SkillGate.depth == 0) return;
                    if (IsMinion(__instance)) SkillGate.minion = true; else SkillGate.other = true;
                }
            }

            [HarmonyPatch]
            private static class Raise
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(Player), "RaiseSkill");
                    yield return AccessTools.Method(typeof(Character), "RaiseSkill");
                }

                private static bool Prefix()
                {
                    // Returning false skips the game's RaiseSkill. A swing that damaged a minion
                    // and any other creature passes, as does a raise before any damage is noted;
                    // only a scope that damaged minions alone is refused.
                    if (depth == 0) return true;
                    if (!minion || other)
                    {
                        Passed++;
                        return true;
                    }
                    refused = true;
                    Refused++;
                    return false;
                }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        private static class Character_GetHoverName_Soul
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                if (__instance is Player) return;
                // A count of zero or below leaves the name unchanged. With the default text and 3
                // souls, the name gains " (Souls: 3)"; L.Id can supply a translated pattern with
                // the same {0} slot.
                int eaten = Eaten(__instance);
                if (eaten > 0) __result += " (" + L.Id("mod.tag.souls", "Souls: {0}").Replace("{0}", eaten.ToString()) + ")";
            }
        }
    }
}
