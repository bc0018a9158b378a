/*
 * Builds translucent copies of a weapon's visible meshes and animates them. A copy either sweeps
 * onto a defender, timed to land at a given moment, or is held beside its owner for a while. Every
 * ghost entry point goes through TemplateFor, which copies a prefab once into an inactive shelf
 * object. The entry point then pops a pooled Ghost of that template or instantiates a new one,
 * calls Begin or BeginHold, and adds it to the live list. The Ghost's own Update drives each
 * phase, and Retire returns it to the pool. Shaders must succeed before any template or ghost
 * material can exist. Separately, Arc draws a trail along a horizontal arc, and Ghostify swaps a
 * creature's mesh materials for the ghost body material.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // A translucent copy of the weapon that sweeps onto the defender just before
    // a blow lands, or is held beside its owner. The copy is the same mesh, scaled
    // and recoloured: nothing is authored.
    public static class PhantomGhosts
    {
        public const float Lead = 0.16f;

        /// <summary>
        /// Seconds the stroke takes, ending exactly at impactAt; Arc also uses it as its trail
        /// width multiplier.
        /// </summary>
        private const float Swing = 0.14f;
        /// <summary>
        /// Seconds the blade is held through the defender after impact, and also the fade-in time
        /// at the start of the wind-up.
        /// </summary>
        private const float Hold = 0.06f;
        /// <summary>
        /// Seconds of dissolve after the hold. A strike therefore ends 0.06 + 0.28 = 0.34 s after
        /// impactAt.
        /// </summary>
        private const float Fade = 0.28f;
        /// <summary>
        /// Show and HoldBeside return without showing anything once this many ghosts are live.
        /// </summary>
        private const int MaxLive = 16;
        /// <summary>
        /// Lateral scale of the halo around the blade, and the range of the point light.
        /// </summary>
        private const float HaloWidth = 1.5f;

        /// <summary>
        /// One instance of a template, either striking a target or held beside an owner (holding).
        /// Kind is the template root's name and its pool key. mats holds this instance's own
        /// material copies, so Paint never touches the template's materials. baseColors holds the
        /// colours of the current palette, and origColors the colours found at Init.
        /// </summary>
        private sealed class Ghost : MonoBehaviour
        {
            public string Kind;
            private Template t;
            private Character target;
            private float impactAt, born;
            private int side;
            private bool fromAttacker;
            private bool holding;
            private Character owner;
            private Vector3 holdOffset, holdDir;
            private float holdLife;
            private GameObject halo;
            private Light glow;
            private float trailWidth, trailTime;
            private Vector3 startPos, hitPos, hitOffset;
            private Quaternion startRot, hitRot;
            private TrailRenderer trail;
            private bool softNow;
            private float extra = 1f;
            private readonly List<Material> mats = new List<Material>();
            private readonly List<Color> baseColors = new List<Color>();
            private readonly List<Color> origColors = new List<Color>();
            /// <summary>
            /// Key of the colours now in baseColors: the palette index, plus 10 when soft. Init
            /// sets it to 0, and Tint skips recolouring when the key is unchanged.
            /// </summary>
            private int palette = -1;

            private float Sc
            {
                // For example, a sword template at 1.35 shown through Thrust with scale 1 gives
                // 1.35 × 0.82 ≈ 1.11.
                get { return t.Scale * extra; }
            }

            // A soft ghost gets a thinner, shorter trail; the palette recolours
            // body, shell, trail and light.
            private void Tint()
            {
                // nextSoft and nextPalette are statics that ShowTinted and HoldTinted set only
                // around the nested call, so they are read here at Begin time. Tint must run after
                // Dress, because Dress resets the trail size that the soft branch shrinks.
                bool soft = nextSoft;
                softNow = soft;

                if (trail != null && soft)
                {
                    trail.widthMultiplier = trailWidth * 0.45f;
                    trail.time = trailTime * 0.7f;
                }
                // Because palettes run 0 to 3, adding 10 for soft never collides. For example,
                // palette 2 soft gives key 12, and k becomes 2 for the colour lookups.
                int k = nextPalette + (soft ? 10 : 0);
                if (k == palette) return;
                palette = k;
                k %= 10;

                // A material whose original alpha is at least 0.3 counts as body (the body alpha
                // is 0.5). Lower alphas take the shell colour, which includes the halo parts. The
                // original alpha is kept, so Paint scales each layer the same way in every
                // palette.
                for (int i = 0; i < baseColors.Count && i < origColors.Count; i++)
                {
                    Color o = origColors[i];
                    if (k == 0)
                    {
                        baseColors[i] = o;
                        continue;
                    }
                    Color p = o.a >= 0.3f ? PBody[k] : PShell[k];
                    baseColors[i] = new Color(p.r, p.g, p.b, o.a);
                }
                if (trail != null)
                {
                    Gradient g = new Gradient();
                    Color tc = PTrail[k];
                    // Palette 0 keeps the trail's built end colour; the others fade to a darker
                    // shade of their own trail colour.
                    Color edge = k == 0 ? new Color(0.2f, 0.7f, 0.6f) : tc * 0.75f;
                    g.SetKeys(new[] { new GradientColorKey(tc, 0f), new GradientColorKey(edge, 1f) },
                              new[] { new GradientAlphaKey(soft ? 0.45f : 0.9f, 0f), new GradientAlphaKey(0f, 1f) });
                    trail.colorGradient = g;
                }
                if (glow != null) glow.color = PTrail[k];
            }

            public void Init(Template template)
            {
                t = template;
                // Init runs once per new instance, straight after Instantiate. It caches the
                // trail's built width and time before Dress or Tint scale them.
                trail = GetComponentInChildren<TrailRenderer>(true);

                // The halo, light and trail the template built.
                halo = transform.Find("Halo") ? transform.Find("Halo").gameObject : null;
                // transform.Find only searches direct children, which is where TemplateFor puts
                // the Halo.
                glow = GetComponentInChildren<Light>(true);
                if (trail != null)
                {
                    trailWidth = trail.widthMultiplier;
                    trailTime = trail.time;
                }
                // The true argument includes the inactive halo parts, so they are copied and
                // recoloured with the rest.
                foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Each instance swaps in its own copy of every material. OnDestroy destroys
                    // these copies.
                    Material m = new Material(r.sharedMaterial);
                    r.sharedMaterial = m;
                    mats.Add(m);
                    baseColors.Add(Colour(m));
                }
                origColors.AddRange(baseColors);
                // Palette 0 matches the colours just stored, so a plain, non-soft Tint returns
                // early.
                palette = 0;
            }

            private static Color Colour(Material m)
            {
                // Prefers the legacy particle property _TintColor, then _Color, and falls back to
                // white.
                if (m.HasProperty("_TintColor")) return m.GetColor("_TintColor");
                if (m.HasProperty("_Color")) return m.GetColor("_Color");
                return Color.white;
            }

            public void Begin(Character attacker, Character target, float impactAt, bool fromAttacker = false, int side = 0, float scale = 1f)
            {
                // Strike mode. The order matters: Aim needs target, side, fromAttacker and extra
                // to be set, and Tint must follow Dress.
                this.target = target;
                this.impactAt = impactAt;
                born = Time.time;
                this.fromAttacker = fromAttacker;
                // A real blow is drawn a little smaller.
                extra = Mathf.Clamp(scale, 0.5f, 2f) * (fromAttacker ? RealSize : 1f);
                // Only the sign of side is used. Zero picks left or right at random.
                this.side = side != 0 ? (side < 0 ? -1 : 1) : (UnityEngine.Random.value < 0.5f ? -1 : 1);
                holding = false;
                owner = null;
                // Unparenting takes the ghost out of the inactive shelf so it renders. With false,
                // the old local values become world values, and the next line overwrites them.
                transform.SetParent(null, false);
                gameObject.SetActive(true);
                Dress(fromAttacker);
                Tint();
                Aim(attacker);
                transform.SetPositionAndRotation(startPos, startRot);
                // Starts at 85% size; the wind-up grows it to full size.
                transform.localScale = Vector3.one * Sc * 0.85f;
                // Clearing drops trail points left from a previous use, so no streak runs from
                // where the pooled ghost last was.
                if (trail != null) { trail.Clear(); trail.emitting = true; }
                Paint(0f);
            }

            // A bright ghost shows its halo and light, with a slightly narrower,
            // shorter trail; otherwise the trail keeps its built size.
            private void Dress(bool bright)
            {
                // Intensity always restarts at 0, and Paint raises it later. The non-bright branch
                // also undoes the soft shrink from an earlier Tint, because it restores the built
                // width and time.
                if (halo != null) halo.SetActive(bright);
                if (glow != null) { glow.enabled = bright; glow.intensity = 0f; }
                if (trail != null)
                {
                    trail.widthMultiplier = trailWidth * (bright ? 0.9f : 1f);
                    trail.time = bright ? 0.24f : trailTime;
                }
            }

            // The same ghost, but the weapon held beside its owner: it keeps
            // station with them for its lifetime.
            public void BeginHold(Character owner, Vector3 offset, Vector3 dir, float life, float scale)
            {
                // Hold mode. impactAt is only set to the end of life here, because Update hands a
                // holding ghost straight to UpdateHold. The trail stays off while the ghost rides
                // along with its owner.
                target = null;
                this.owner = owner;
                holding = true;
                fromAttacker = false;
                holdOffset = offset;
                holdDir = dir;
                holdLife = life;
                born = Time.time;
                impactAt = born + life;
                extra = Mathf.Clamp(scale, 0.5f, 2f) * RealSize;
                transform.SetParent(null, false);
                gameObject.SetActive(true);
                Dress(true);
                Tint();
                if (trail != null) { trail.Clear(); trail.emitting = false; }
                // Turns the template's blade axis onto dir, placing the model at the owner's
                // position plus the offset.
                transform.SetPositionAndRotation(owner.transform.position + offset, Quaternion.FromToRotation(t.Blade.normalized, dir));
                transform.localScale = Vector3.one * Sc * 0.6f;
                Paint(0f);
            }

            private void UpdateHold(float now)
            {
                // k is the fraction of life used. It retires at the end, or when the owner has
                // been destroyed, since a destroyed Unity object compares equal to null.
                float k = Mathf.Clamp01((now - born) / Mathf.Max(0.05f, holdLife));
                if (k >= 1f || owner == null) { Retire(); return; }
                float arrive = Mathf.Clamp01((now - born) / 0.12f);
                // Ease-out arrival over 0.12 s. For example, at 0.06 s arrive is 0.5 and ease is
                // 0.75.
                float ease = 1f - (1f - arrive) * (1f - arrive);
                // The ghost slides 0.2 along the blade direction as it arrives, and rises up to
                // 0.15 over the last 30% of life. At k 0.85, for instance, it has risen 0.075.
                Vector3 anchor = owner.transform.position + holdOffset + holdDir * 0.2f * ease + Vector3.up * 0.15f * Mathf.Max(0f, k - 0.7f) / 0.3f;
                transform.SetPositionAndRotation(anchor, Quaternion.FromToRotation(t.Blade.normalized, holdDir));
                transform.localScale = Vector3.one * Sc * Mathf.Lerp(0.6f, 1f, ease);
                // Alpha ramps to full by about 0.09 s, then falls linearly from k 0.7 to 0 at k 1.
                Paint(k < 0.7f ? Mathf.Min(1f, arrive * 1.3f) : 1f - (k - 0.7f) / 0.3f);
            }

            // Where the stroke starts and where it lands on the defender.
            private void Aim(Character attacker)
            {
                // Fills startPos, startRot, hitPos and hitRot, then records hitOffset for
                // following the target. toFoe is the horizontal direction to the defender; when
                // the two centres stack, it falls back to the attacker's facing.
                Vector3 foe = target.GetCenterPoint();
                Vector3 toFoe = Vector3.ProjectOnPlane(foe - attacker.GetCenterPoint(), Vector3.up);
                if (toFoe.sqrMagnitude < 1e-4f) toFoe = attacker.transform.forward;
                toFoe.Normalize();
                // A horizontal sideways vector, flipped by side.
                Vector3 lat = Vector3.Cross(Vector3.up, toFoe) * side;
                // The scaled template length, clamped. For example, a length of 1.2 at Sc 1.35
                // gives 1.62.
                float len = Mathf.Clamp(t.Length * Sc, 0.3f, 2.8f);
                Vector3 axis = t.Blade.normalized;

                if (fromAttacker)
                {
                    // A real blow: the weapon starts beside the wielder's hand,
                    // already pointing along the thrust, and runs in until its
                    // tip is at the defender.
                    Vector3 hand = attacker.GetCenterPoint() + Vector3.up * 0.25f;
                    // The copy's origin sits 85% of its length back along dir from the defender's
                    // centre, so the tip reaches the body.
                    Vector3 dir = foe - hand;
                    if (dir.sqrMagnitude < 1e-4f) dir = toFoe;
                    dir.Normalize();
                    hitRot = Quaternion.FromToRotation(axis, dir);
                    hitPos = foe - dir * len * 0.85f;
                    startPos = hand + lat * 0.55f - dir * 0.35f;
                    // If the hand is too close, the run along dir could be under 0.5, or even
                    // backwards. The start is then reset 0.8 behind the hit point, so there is
                    // always a visible stroke.
                    if (Vector3.Dot(hitPos - startPos, dir) < 0.5f)
                        startPos = hitPos - dir * 0.8f + lat * 0.3f;
                    startRot = hitRot;
                }
                else if (t.Thrust)
                {
                    // A thrust: it is driven into the defender, not brought
                    // across them, angling down and across, the tip at the body.
                    Vector3 into = (toFoe + lat * 0.35f - Vector3.up * 0.35f).normalized;
                    hitRot = Quaternion.FromToRotation(axis, into);
                    // Here the origin sits a full length back, so the tip ends at the centre.
                    hitPos = foe - into * len;
                    startPos = hitPos - into * 0.9f + Vector3.up * 0.25f; // back, level with the arm
                    startRot = hitRot;
                }
                else
                {
                    // A sword or axe: it comes down across the defender, angling
                    // forward, the tip at the body.
                    Vector3 into = (toFoe * 0.55f - Vector3.up * 0.8f + lat * 0.25f).normalized;
                    // The start rotation points the blade mostly upward and slightly back, so the
                    // slerp to hitRot reads as a downward chop.
                    hitRot = Quaternion.FromToRotation(axis, into);
                    hitPos = foe - into * len * 0.9f + lat * 0.15f;
                    Vector3 back = (Vector3.up * 0.9f - toFoe * 0.35f + lat * 0.2f).normalized;
                    startRot = Quaternion.FromToRotation(axis, back);
                    startPos = hitPos + Vector3.up * 0.55f + lat * 0.55f - toFoe * 0.25f;
                }
                // The defender's centre relative to the hit point. Update compares the live centre
                // against hitPos plus this offset.
                hitOffset = foe - hitPos;
            }

            private void Update()
            {
                // Phases run relative to impactAt: wind-up until impactAt − 0.14, then the stroke,
                // the hold, the dissolve and Retire. An impactAt less than 0.14 ahead skips the
                // wind-up, and one already past starts at a later phase.
                float now = Time.time;
                if (holding) { UpdateHold(now); return; }
                if (target != null && now < impactAt)
                {
                    // Follow the defender while the swing lasts, so the blade
                    // is on the body at the instant of impact.
                    Vector3 drift = target.GetCenterPoint() - (hitPos + hitOffset);
                    // Only drifts under 2 m (squared 4) are followed, so a teleport is ignored.
                    // Start and hit move together, so the whole path shifts. At 60 fps each frame
                    // closes 12/60 = 20% of the gap.
                    if (drift.sqrMagnitude < 4f)
                    {
                        hitPos += drift * Mathf.Min(1f, Time.deltaTime * 12f);
                        startPos += drift * Mathf.Min(1f, Time.deltaTime * 12f);
                    }
                }
                float from = impactAt - Swing;

                if (now < from)
                {
                    // Wind-up: arrive, and narrow on the point of attack.
                    float k = Mathf.Clamp01((now - born) / Mathf.Max(0.01f, from - born));
                    // The wind-up's k spans from birth to the stroke start. The 0.01 floor guards
                    // a zero-length wind-up. The ghost also sinks 0.08 onto its start point.
                    transform.SetPositionAndRotation(startPos + Vector3.up * 0.08f * (1f - k), startRot);
                    transform.localScale = Vector3.one * Sc * Mathf.Lerp(0.85f, 1f, k);
                    // Fades in over the 0.06 s hold constant, independent of the wind-up length.
                    Paint(Mathf.Clamp01((now - born) / PhantomGhosts.Hold));
                }
                else if (now < impactAt)
                {
                    // The stroke: accelerating across the defender.
                    float a = Mathf.Clamp01((now - from) / PhantomGhosts.Swing);
                    // Cubic ease-in: halfway through the time the blade has covered only 1/8 of
                    // the path, so it accelerates into the impact.
                    float eased = a * a * a;
                    transform.SetPositionAndRotation(Vector3.LerpUnclamped(startPos, hitPos, eased), Quaternion.SlerpUnclamped(startRot, hitRot, eased));
                    transform.localScale = Vector3.one * Sc;
                    Paint(1f);
                }
                else if (now < impactAt + PhantomGhosts.Hold)
                {
                    // Held across it for a moment, bright at the moment of impact.
                    float k = (now - impactAt) / PhantomGhosts.Hold;
                    // The blade pushes up to 0.06 further along its travel at mid-hold and
                    // returns, swelling 8% in size.
                    transform.SetPositionAndRotation(hitPos + (hitPos - startPos).normalized * PhantomGhosts.Hold * Mathf.Sin(k * Mathf.PI), hitRot);
                    transform.localScale = Vector3.one * Sc * (1f + 0.08f * Mathf.Sin(k * Mathf.PI));
                    // Alpha runs from 1.6 at impact down to 1. Above 1, Paint flashes plain ghosts
                    // toward white.
                    Paint(1f + 0.6f * (1f - k));
                }
                else if (now < impactAt + PhantomGhosts.Hold + PhantomGhosts.Fade)
                {
                    // Dissolve: rise a touch, grow, fade, drop the trail.
                    float k = (now - impactAt - PhantomGhosts.Hold) / PhantomGhosts.Fade;
                    // Only the position changes during the dissolve; the rotation stays at hitRot
                    // from the hold. Alpha 1 − k² is still 0.75 at the halfway point.
                    if (trail != null) trail.emitting = false;
                    transform.position = hitPos + Vector3.up * 0.35f * k;
                    transform.localScale = Vector3.one * Sc * (1f + 0.15f * k);
                    Paint(1f - k * k);
                }
                else { Retire(); }
            }

            private void Paint(float alpha)
            {
                // alpha multiplies each material's base alpha, and the result is capped by kind.
                // Thrust templates take 0.5, while real, held or soft ghosts take 0.8 and have
                // alpha limited to 1. Plain ghosts take the full value.
                for (int i = 0; i < mats.Count; i++)
                {
                    // Thrusts and real, held or soft ghosts are capped below full
                    // strength; a plain ghost flashes toward white past full.
                    bool real = fromAttacker || holding;
                    real |= softNow;
                    Color c = baseColors[i];
                    float cap = t.Thrust ? 0.5f : real ? 0.8f : 1f;
                    // For example, a plain body at alpha 1.6 gets 0.5 × 1.6 = 0.8.
                    c.a = Mathf.Clamp01(c.a * Mathf.Min(alpha, (t.Thrust || real) ? 1f : alpha) * cap);
                    // That body is then lerped 30% toward white, and since white's alpha is 1, its
                    // alpha also rises to 0.86.
                    if (alpha > 1f && !t.Thrust && !real) c = Color.Lerp(c, Color.white, (alpha - 1f) * 0.5f);
                    if (mats[i].HasProperty("_TintColor")) mats[i].SetColor("_TintColor", c);
                    else if (mats[i].HasProperty("_Color")) mats[i].color = c;
                }
                // The light is lit only on bright ghosts, at up to 0.6.
                if (glow != null && glow.enabled) glow.intensity = 0.6f * Mathf.Clamp01(alpha);
            }

            private void Retire()
            {
                // Returns the ghost to its pool. The halo and light are hidden, the trail is
                // cleared, and the ghost is parented back under the inactive shelf. Each Kind
                // keeps at most 8 pooled ghosts; extras are destroyed, which frees their materials
                // through OnDestroy.
                live.Remove(this);
                if (trail != null) { trail.emitting = false; trail.Clear(); }
                holding = false;
                owner = null;
                Dress(false);
                gameObject.SetActive(false);
                transform.SetParent(shelf, false);
                Stack<Ghost> stack;
                if (!pool.TryGetValue(Kind, out stack)) pool[Kind] = stack = new Stack<Ghost>();
                if (stack.Count < 8) stack.Push(this);
                else Destroy(gameObject);
            }

            private void OnDestroy()
            {
                // Also removes the ghost from live when it is destroyed by something other than
                // Retire, such as the shutdown patch.
                live.Remove(this);
                foreach (Material m in mats) if (m != null) Destroy(m);
            }
        }

        /// <summary>
        /// Inactive, DontDestroyOnLoad holder for templates and pooled ghosts. Being inactive keeps
        /// them unrendered and stops their Update.
        /// </summary>
        private static Transform shelf;
        /// <summary>
        /// Created together by Shaders and shared by every template. Each renderer gets its own
        /// copy.
        /// </summary>
        private static Material bodyBase, shellBase, trailMat;
        /// <summary>
        /// Set after the first attempt, so a failed shader lookup is not repeated.
        /// </summary>
        private static bool shadersTried;

        // The ghost's own colours, the first palette family.
        private static readonly Color Body = new Color(0.25f, 0.78f, 0.68f, 0.5f);
        /// <summary>
        /// Body, shell and trail also make up the first entry of the palette arrays further down.
        /// </summary>
        private static readonly Color Shell = new Color(0.1f, 0.52f, 0.46f, 0.16f);
        private static readonly Color Trail = new Color(0.55f, 1f, 0.85f, 0.8f);
        private static readonly Color Halo = new Color(0.1f, 0.5f, 0.46f, 0.1f);

        // A real blow is drawn a little smaller than the template.
        private const float RealSize = 0.82f;
        /// <summary>
        /// Default template scale, also used as a factor in the trail width.
        /// </summary>
        private const float GhostScale = 1.35f;

        // Models used for an unarmed weapon, the first one found.
        private static readonly string[] FistModels = { "FistGold", "FistFenrirClaw", "FistBjornClaw" };

        /// <summary>
        /// Keyed by the prefab name plus "#fist" when the fist models stand in for it.
        /// </summary>
        private static readonly Dictionary<string, Template> templates = new Dictionary<string, Template>();
        /// <summary>
        /// Keyed by template root name, which is the same string as Ghost.Kind.
        /// </summary>
        private static readonly Dictionary<string, Stack<Ghost>> pool = new Dictionary<string, Stack<Ghost>>();
        private static readonly List<Ghost> live = new List<Ghost>();

        public static int Live { get { return live.Count; } }

        /// <summary>
        /// A plain ghost with a random side and scale 1.
        /// </summary>
        public static void Show(ItemDrop.ItemData weapon, Character attacker, Character target, float impactAt)
        {
            Show(weapon, attacker, target, impactAt, false, 0, 1f);
        }

        /// <summary>
        /// A real blow started from the attacker's hand, drawn at the RealSize factor.
        /// </summary>
        public static void Thrust(ItemDrop.ItemData weapon, Character attacker, Character target, float impactAt, int side, float scale = 1f)
        {
            Show(weapon, attacker, target, impactAt, true, side, scale);
        }

        private static void Show(ItemDrop.ItemData weapon, Character attacker, Character target, float impactAt, bool fromAttacker, int side, float scale = 1f)
        {
            try
            {
                // Any exception is caught below and reported through LogOnce.Say instead of
                // propagating to the caller.
                if (weapon == null || attacker == null || target == null) return;
                if (live.Count >= MaxLive) return;
                Template t = TemplateFor(weapon);
                if (t == null) return;

                Stack<Ghost> stack;
                if (!pool.TryGetValue(t.Root.name, out stack)) pool[t.Root.name] = stack = new Stack<Ghost>();
                Ghost g = null;
                while (stack.Count > 0 && g == null) g = stack.Pop();
                // The loop above pops until it finds a ghost whose object still exists, since
                // destroyed entries compare equal to null.
                if (g == null)
                {
                    GameObject go = UnityEngine.Object.Instantiate(t.Root);
                    // Keeps the template name instead of Unity's clone suffix.
                    go.name = t.Root.name;
                    g = go.AddComponent<Ghost>();
                    g.Kind = t.Root.name;
                    g.Init(t);
                }
                g.Begin(attacker, target, impactAt, fromAttacker, side, scale);
                // Added only after Begin succeeds, so a failed start never counts toward MaxLive.
                live.Add(g);
            }
            catch (Exception e) { LogOnce.Say("[Фантомы]", "призрак удара: " + e.Message, true); }
        }

        // The weapon held in hand rather than swung at anyone. Used where a
        // bare sphere is not enough to say what the effect is for.
        public static void HoldBeside(ItemDrop.ItemData weapon, Character owner, Vector3 offset, Vector3 bladeDir, float life, float scale = 1f)
        {
            try
            {
                // Same pooling as Show, but it starts the ghost in hold mode. A zero blade
                // direction is refused, and life is clamped to 0.2–3 s.
                if (weapon == null || owner == null || live.Count >= MaxLive) return;
                if (bladeDir.sqrMagnitude < 1e-4f) return;
                Template t = TemplateFor(weapon);
                if (t == null) return;

                Stack<Ghost> stack;
                if (!pool.TryGetValue(t.Root.name, out stack)) pool[t.Root.name] = stack = new Stack<Ghost>();
                Ghost g = null;
                while (stack.Count > 0 && g == null) g = stack.Pop();
                if (g == null)
                {
                    GameObject go = UnityEngine.Object.Instantiate(t.Root);
                    go.name = t.Root.name;
                    g = go.AddComponent<Ghost>();
                    g.Kind = t.Root.name;
                    g.Init(t);
                }
                g.BeginHold(owner, offset, bladeDir.normalized, Mathf.Clamp(life, 0.2f, 3f), scale);
                live.Add(g);
            }
            catch (Exception e) { LogOnce.Say("[Фантомы]", "призрак оружия: " + e.Message, true); }
        }

        // A long arc, swept over a second or so, in the ghost's own colour:
        // the route a driven shot or a circling projectile is going to follow.
        public static void Arc(Vector3 centre, Vector3 forward, float radius, float degrees, float seconds)
        {
            try
            {
                // A standalone trail object: not pooled, not in live, not capped by MaxLive. Arcs
                // counts how many were made. It returns silently if the shaders are unavailable or
                // forward is zero.
                if (!Shaders() || forward.sqrMagnitude < 1e-4f) return;
                GameObject go = new GameObject("PT_GhostArc");
                TrailRenderer tr = go.AddComponent<TrailRenderer>();
                tr.sharedMaterial = trailMat;
                tr.time = 0.32f;
                tr.minVertexDistance = 0.02f;
                tr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));
                tr.widthMultiplier = Swing;
                Gradient g = new Gradient();
                g.SetKeys(new[] { new GradientColorKey(Trail, 0f), new GradientColorKey(new Color(0.2f, 0.7f, 0.6f), 1f) },
                          new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0f, 1f) });
                tr.colorGradient = g;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;

                ArcSweep sweep = go.AddComponent<ArcSweep>();
                sweep.Centre = centre;
                sweep.Forward = forward.normalized;
                sweep.Radius = radius;
                sweep.Degrees = degrees;
                sweep.Seconds = Mathf.Max(0.05f, seconds);
                // Placed on the arc's start before its first frame, so the trail begins there.
                go.transform.position = sweep.At(0f);
                Arcs++;
            }
            catch (Exception e) { LogOnce.Say("[Фантомы]", "призрачная дуга: " + e.Message, true); }
        }

        public static int Arcs;

        /// <summary>
        /// Moves its own object along the arc, leaving the trail renderer to draw the path, and
        /// destroys itself when done.
        /// </summary>
        private sealed class ArcSweep : MonoBehaviour
        {
            public Vector3 Centre, Forward;
            public float Radius, Degrees, Seconds;

            private float born = -1f;

            public Vector3 At(float k)
            {
                // Rotates forward about world up across the span, centred on forward. For example,
                // with 90 degrees, k 0 is −45°, k 0.5 straight ahead and k 1 +45°.
                return Centre + Quaternion.AngleAxis(Mathf.Lerp(-Degrees * 0.5f, Degrees * 0.5f, k), Vector3.up) * Forward * Radius;
            }

            private void Update()
            {
                // Timing starts at the first Update, not when the object is created.
                if (born < 0f) born = Time.time;
                float k = (Time.time - born) / Seconds;
                // After the sweep, the object stops moving and lingers 0.4 s, longer than the 0.32
                // s trail, so the trail can run out before the object is destroyed.
                if (k > 1f) { if (Time.time - born > Seconds + 0.4f) Destroy(gameObject); return; }
                // Ease-out: at k 0.5 the sweep is already 75% of the way along.
                transform.position = At(1f - (1f - k) * (1f - k)); // sweeps out, then settles
            }
        }

        // The same ghost, in one of the palette families and soft, for showing
        // what an effect does with the weapon you already own.
        public static void ShowTinted(ItemDrop.ItemData weapon, Character attacker, Character target, float impactAt, int palette, float scale = 1f)
        {
            // The palette is clamped to the families that exist. finally resets both statics even
            // if Show throws, so no later ghost inherits the tint.
            nextPalette = Mathf.Clamp(palette, 0, PBody.Length - 1);
            nextSoft = true;
            try { Show(weapon, attacker, target, impactAt, false, 0, scale); }
            finally { nextPalette = 0; nextSoft = false; }
        }

        /// <summary>
        /// Sets only the palette, so the held ghost is tinted but not soft.
        /// </summary>
        public static void HoldTinted(ItemDrop.ItemData weapon, Character owner, Vector3 offset, Vector3 bladeDir, float life, int palette, float scale = 1f)
        {
            nextPalette = Mathf.Clamp(palette, 0, PBody.Length - 1);
            try { HoldBeside(weapon, owner, offset, bladeDir, life, scale); }
            finally { nextPalette = 0; }
        }

        /// <summary>
        /// Read by Ghost.Tint during a nested Show or HoldBeside call; zero and false otherwise.
        /// </summary>
        private static int nextPalette;
        private static bool nextSoft;

        // The body colour of a family, so the same family reads the same
        // wherever it appears.
        public static Color PaletteBody(int palette)
        {
            // Out-of-range values clamp to the first or last family.
            return PBody[Mathf.Clamp(palette, 0, PBody.Length - 1)];
        }

        // The palette families, the ghost's own colours first. Tint recolours
        // each material to the family it is given.
        private static readonly Color[] PBody =
        {
            Body, new Color(0.85f, 0.42f, 0.10f, 0.5f), new Color(0.42f, 0.70f, 1.00f, 0.5f),
            new Color(0.50f, 0.38f, 0.86f, 0.5f)
        };
        /// <summary>
        /// PShell and PTrail are indexed with the same palette index as PBody, which is bounded by
        /// PBody's length.
        /// </summary>
        private static readonly Color[] PShell =
        {
            Shell, new Color(0.62f, 0.20f, 0.04f, 0.16f), new Color(0.16f, 0.40f, 0.78f, 0.16f),
            new Color(0.30f, 0.18f, 0.60f, 0.16f)
        };
        private static readonly Color[] PTrail =
        {
            Trail, new Color(1.00f, 0.66f, 0.25f, 0.80f), new Color(0.72f, 0.90f, 1.00f, 0.80f),
            new Color(0.72f, 0.60f, 1.00f, 0.80f)
        };

        // A standalone copy of the ghost model, without its trail, for the
        // caller to place. It does not hit anyone, score, or make a sound.
        public static GameObject Model(ItemDrop.ItemData weapon)
        {
            // Instantiates the template root, which carries its inactive halo and unlit light.
            // Destroy removes the trail component at the end of the frame. Returns null on a
            // missing weapon, template or shaders, or on any exception.
            try
            {
                if (weapon?.m_shared == null) return null;
                Template t = TemplateFor(weapon);
                if (t == null) return null;
                GameObject go = UnityEngine.Object.Instantiate(t.Root);
                go.name = t.Root.name + "_Standalone";
                foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
                    r.sharedMaterial = new Material(r.sharedMaterial); // not the shelf's
                // Trail removal runs on the copy, which stands outside the inactive shelf and is
                // active once returned.
                foreach (TrailRenderer tr in go.GetComponentsInChildren<TrailRenderer>(true))
                    UnityEngine.Object.Destroy(tr);
                go.transform.localScale = Vector3.one * t.Scale;
                go.SetActive(true);
                return go;
            }
            catch (Exception e) { LogOnce.Say("[Фантомы]", "призрачная модель: " + e.Message, true); return null; }
        }

        // The ghost material a creature wears: the ghost body shader with the
        // creature's own texture, tinted the ghost colour and dimmed by alpha.
        // Null if that shader is not there to be had.
        public static Material GhostMaterial(Material source, float alpha = 1f)
        {
            // Returns a new material on every call. For example, alpha 0.5 scales the body
            // colour's RGB by 0.7 and gives alpha 0.25. The PT_GhostBody name is what Ghostify
            // checks to avoid wrapping a material twice.
            if (!Shaders()) return null;
            Material m = new Material(bodyBase) { name = "PT_GhostBody" };
            Texture tex = source != null && source.HasProperty("_MainTex") ? source.mainTexture : null;
            if (tex != null && m.HasProperty("_MainTex")) m.mainTexture = tex;
            float a = Mathf.Clamp01(alpha);
            Color c = new Color(Body.r * (0.4f + 0.6f * a), Body.g * (0.4f + 0.6f * a),
                                Body.b * (0.4f + 0.6f * a), Body.a * a);
            // The texture is only carried over when both the source and the ghost shader have
            // _MainTex.
            SetColor(m, c);
            return m;
        }

        // The ghost materials made for one object, destroyed with it.
        private sealed class GhostMaterials : MonoBehaviour
        {
            /// <summary>
            /// Filled by Ghostify, so the materials made for an object are destroyed with that
            /// object.
            /// </summary>
            public readonly List<Material> Made = new List<Material>();

            private void OnDestroy()
            {
                foreach (Material m in Made) if (m != null) Destroy(m);
            }
        }

        // A renderer whose shader is missing, unsupported or the error shader.
        public static bool Broken(Renderer r)
        {
            Material m = r != null ? r.sharedMaterial : null;
            Shader s = m != null ? m.shader : null;
            // A missing renderer or material counts as broken.
            return s == null || !s.isSupported || s.name.Contains("Error");
        }

        public static string Describe(Renderer r)
        {
            Material m = r != null ? r.sharedMaterial : null;
            if (m == null) return "no material";
            // Diagnostic text. Unlike Colour, it checks _Color before _TintColor.
            string c = m.HasProperty("_Color") ? m.GetColor("_Color").ToString("F2")
                     : m.HasProperty("_TintColor") ? m.GetColor("_TintColor").ToString("F2") : "-";
            string e = m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor").ToString("F2") : "-";
            return string.Format("{0} shader '{1}' supported {2} queue {3} colour {4} emission {5}",
                m.name, m.shader != null ? m.shader.name : "none", m.shader != null && m.shader.isSupported, m.renderQueue, c, e);
        }

        public static int Ghostified;

        // Every mesh on a creature given the ghost material, leaving its
        // particles and effects untouched.
        public static int Ghostify(GameObject go, float alpha = 1f)
        {
            // Returns how many renderers changed. Only mesh and skinned mesh renderers outside
            // effect subtrees are touched. Materials already ghosted are skipped, so a repeat call
            // adds nothing, and a shader failure leaves every material as it was.
            if (go == null) return 0;
            int n = 0;
            // A repeat call reuses the existing keeper.
            GhostMaterials keeper = go.GetComponent<GhostMaterials>() ?? go.AddComponent<GhostMaterials>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (IsEffect(r.transform, go.transform)) continue;
                // sharedMaterials returns an array, so the edited array has to be assigned back.
                Material[] ms = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < ms.Length; i++)
                {
                    // Null slots are not skipped: they get a ghost material with no texture.
                    if (ms[i] != null && ms[i].name.StartsWith("PT_GhostBody")) continue;
                    Material g = GhostMaterial(ms[i], alpha);
                    if (g == null) continue;
                    keeper.Made.Add(g);
                    ms[i] = g;
                    changed = true;
                }
                if (!changed) continue;
                r.sharedMaterials = ms;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                n++;
            }
            return n;
        }

        private static bool IsEffect(Transform t, Transform root)
        {
            while (t != null)
            {
                // Walks from the renderer up to the root, inclusive. Any level with particles,
                // timed destruction or sound, or with an effect name prefix, marks the whole
                // renderer as an effect.
                if (t.GetComponent<ParticleSystem>() != null || t.GetComponent<TimedDestruction>() != null || t.GetComponent<ZSFX>() != null) return true;
                string n = t.name;
                if (n.StartsWith("vfx_") || n.StartsWith("fx_") || n.StartsWith("sfx_")) return true;
                if (t == root) break;
                t = t.parent;
            }
            return false;
        }

        // ---- templates, one per weapon prefab ----

        private sealed class Template
        {
            public GameObject Root;
            public Vector3 Blade;
            public float Length;
            public bool Thrust;
            public float Scale = GhostScale;
        }

        private static Template TemplateFor(ItemDrop.ItemData weapon)
        {
            // A fist is used when there is no drop prefab, or when an unarmed weapon's prefab is
            // PlayerUnarmed or has no mesh. The first fist model that ObjectDB resolves stands in
            // for it, and it is cached under its own "#fist" key.
            GameObject prefab = weapon.m_dropPrefab;
            bool fist = prefab == null || (weapon.m_shared.m_skillType == Skills.SkillType.Unarmed && (prefab.name == "PlayerUnarmed" || !HasMesh(prefab)));
            if (fist)
            {
                prefab = null;
                foreach (string name in FistModels)
                {
                    prefab = ObjectDB.instance?.GetItemPrefab(name);
                    if (prefab != null) break;
                }
            }
            if (prefab == null) return null;
            string key = prefab.name + (fist ? "#fist" : "");
            Template cached;
            // A cached template whose root has been destroyed is rebuilt.
            if (templates.TryGetValue(key, out cached) && cached.Root != null) return cached;
            if (!Shaders()) return null;

            // Meshes are copied from the "attach" child when it exists, otherwise from the whole
            // prefab.
            Transform attach = prefab.transform.Find("attach") ?? prefab.transform;
            if (shelf == null)
            {
                GameObject go = new GameObject("PT_PhantomGhosts");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                shelf = go.transform;
            }
            GameObject root = new GameObject("PT_Ghost_" + key);
            root.transform.SetParent(shelf, false);

            // The whole model stands in the root's own frame, relative to the
            // prefab's attach point, with its bounds gathered as it is copied.
            Matrix4x4 inv = attach.worldToLocalMatrix;
            // Each mesh's world matrix is multiplied into the attach frame, so the copy keeps its
            // layout wherever the prefab sits.
            bool any = false;
            Bounds box = default(Bounds);
            foreach (MeshFilter mf in attach.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled || mf.sharedMesh == null) continue;
                if (!Shown(mf.transform, attach)) continue;
                Add(root.transform, mf.sharedMesh, inv * mf.transform.localToWorldMatrix, mr.sharedMaterial, ref box, ref any);
            }
            foreach (SkinnedMeshRenderer sr in attach.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!sr.enabled || sr.sharedMesh == null) continue;
                if (!Shown(sr.transform, attach)) continue;
                Add(root.transform, sr.sharedMesh, inv * sr.transform.localToWorldMatrix, sr.sharedMaterial, ref box, ref any);
            }
            if (!any) { UnityEngine.Object.Destroy(root); return null; }

            Vector3 tip = box.center + Vector3.Scale(box.extents, Sign(box.center));
            // The tip takes, on each axis, the corner of the gathered box on the side of its
            // centre. For example, centre (0.02, 0.6, −0.01) with extents (0.05, 0.7, 0.03) gives
            // (0.07, 1.3, −0.04). A tip near the origin falls back to straight up, at least 0.3
            // long.
            Vector3 blade = tip.sqrMagnitude > 1e-4f ? tip : Vector3.up * Mathf.Max(0.3f, box.size.magnitude * 0.5f);

            // The trail runs behind the blade's tip, its width following the
            // blade's length.
            GameObject tipGo = new GameObject("Tip");
            // Built with emitting off; Begin turns it on.
            tipGo.transform.SetParent(root.transform, false);
            tipGo.transform.localPosition = blade;
            TrailRenderer trail = tipGo.AddComponent<TrailRenderer>();
            trail.sharedMaterial = trailMat;
            trail.time = 0.22f;
            trail.minVertexDistance = 0.03f;
            trail.emitting = false;
            trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            // For example, a blade 1.3 long gives 0.65, clamped to 0.5, times 1.35 = 0.675.
            trail.widthMultiplier = Mathf.Clamp(blade.magnitude * 0.5f, 0.12f, 0.5f) * GhostScale;
            Gradient tg = new Gradient();
            tg.SetKeys(new[] { new GradientColorKey(Trail, 0f), new GradientColorKey(new Color(0.2f, 0.7f, 0.6f), 1f) },
                       new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = tg;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;

            // The halo: a wider copy of the model's shells, in the halo colour.
            List<Transform> shells = new List<Transform>();
            // Shells are collected before the Halo child is added, so it is not among them.
            foreach (Transform c in root.transform)
                if (c.name == "Shell") shells.Add(c);
            GameObject haloGo = new GameObject("Halo");
            haloGo.transform.SetParent(root.transform, false);
            // The halo is widened across the blade and keeps its length along
            // it: turned to face along the blade, scaled in its own plane, the
            // parts turned back by the inverse.
            Quaternion face = Quaternion.FromToRotation(Vector3.forward, blade.normalized);
            // face maps local z onto the blade, so the 1.5 scale on x and y widens only across the
            // blade. Each part is rotated into the halo frame by heads, and its position is scaled
            // by 2/3, which cancels the 1.5: parts keep their places while their meshes grow
            // wider.
            Quaternion heads = Quaternion.Inverse(face);
            haloGo.transform.localRotation = face;
            haloGo.transform.localScale = new Vector3(HaloWidth, HaloWidth, 1f);
            Vector3 lateral = new Vector3(0.6666667f, 0.6666667f, 1f);
            foreach (Transform sh in shells)
            {
                GameObject part = new GameObject("HaloPart");
                part.transform.SetParent(haloGo.transform, false);
                part.layer = 0;
                part.transform.localPosition = Vector3.Scale(lateral, heads * sh.localPosition);
                part.transform.localRotation = heads * sh.localRotation;
                part.transform.localScale = sh.localScale;
                part.AddComponent<MeshFilter>().sharedMesh = sh.GetComponent<MeshFilter>().sharedMesh;
                Renderer r = part.AddComponent<MeshRenderer>();
                Material m = new Material(shellBase);
                SetColor(m, Halo);
                r.sharedMaterial = m;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            // Stays inactive until Dress(true) shows it.
            haloGo.SetActive(false);

            GameObject lightGo = new GameObject("Glow");
            lightGo.transform.SetParent(root.transform, false);
            // The light sits 70% along the blade, unlit and at zero intensity until Dress and
            // Paint raise it.
            lightGo.transform.localPosition = blade * 0.7f;
            Light light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Trail;
            light.range = HaloWidth;
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            light.enabled = false;

            // A fist is thrust rather than swung, and drawn larger.
            Template t = new Template { Root = root, Blade = blade, Length = blade.magnitude, Thrust = fist, Scale = fist ? 2.4f : GhostScale };
            // The fist scale of 2.4 applies only to fist templates; every other template uses the
            // default.
            templates[key] = t;
            return t;
        }

        // The corner of the bounds on the side the centre lies.
        private static Vector3 Sign(Vector3 v)
        {
            // A zero component counts as positive.
            return new Vector3(v.x >= 0 ? 1f : -1f, v.y >= 0 ? 1f : -1f, v.z >= 0 ? 1f : -1f);
        }

        // Whether the prefab carries any mesh to copy.
        private static bool HasMesh(GameObject prefab)
        {
            return prefab != null && (prefab.GetComponentInChildren<MeshFilter>(true) != null || prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) != null);
        }

        // Only parts switched on all the way up to the model are copied.
        private static bool Shown(Transform t, Transform model)
        {
            // Checks activeSelf on every level up to, but not including, the model itself.
            while (t != null && t != model)
            {
                if (!t.gameObject.activeSelf) return false;
                t = t.parent;
            }
            return true;
        }

        /// <summary>
        /// Each mesh gets two children: the textured body, and an untextured shell 10% larger. Both
        /// use fresh copies of the shared base materials. The position, rotation and lossy scale
        /// are read back out of the matrix.
        /// </summary>
        private static void Add(Transform root, Mesh mesh, Matrix4x4 m, Material source, ref Bounds box, ref bool any)
        {
            Texture tex = source != null && source.HasProperty("_MainTex") ? source.mainTexture : null;
            for (int layer = 0; layer < 2; layer++) // 0 the body, 1 the slightly larger shell around it
            {
                GameObject go = new GameObject(layer == 0 ? "Body" : "Shell");
                go.transform.SetParent(root, false);
                go.layer = 0;
                go.transform.localPosition = (Vector3)m.GetColumn(3);
                go.transform.localRotation = m.rotation;
                go.transform.localScale = m.lossyScale * (layer == 0 ? 1f : 1.1f);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer r = go.AddComponent<MeshRenderer>();
                Material mat = new Material(layer == 0 ? bodyBase : shellBase);
                if (layer == 0 && tex != null && mat.HasProperty("_MainTex")) mat.mainTexture = tex;
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            Bounds b = mesh.bounds;
            // The eight bounds corners are taken into the root frame to grow box. Bits of i choose
            // the sign on each axis: i = 5 is (+, −, +). The first corner seeds the box through
            // any.
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                if (!any) { box = new Bounds(p, Vector3.zero); any = true; }
                else box.Encapsulate(p);
            }
        }

        // ---- materials: the game's additive particle shader, cloned ----

        private static bool Shaders()
        {
            // Succeeds once bodyBase exists, and looks up the shaders at most once.
            if (bodyBase != null) return true;
            if (shadersTried) return false;
            shadersTried = true;
            // GameShaders.Find is given the listed names as candidates.
            Shader additive = GameShaders.Find("Legacy Shaders/Particles/Additive", "Particles/Standard Unlit", "Sprites/Default");
            Shader unlit = GameShaders.Find("Legacy Shaders/Particles/Additive", "Particles/Standard Unlit", "Sprites/Default");
            if (additive == null || unlit == null)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("[Фантомы] нет шейдера для призрака оружия - призраков не будет");
                return false;
            }
            // The render queues 3000, 3001 and 3002 order body, shell and trail within the
            // transparent range.
            bodyBase = new Material(additive) { name = "PT_GhostBody", renderQueue = 3000 };
            SetColor(bodyBase, Body);
            shellBase = new Material(unlit) { name = "PT_GhostShell", renderQueue = 3001 };
            SetColor(shellBase, Shell);
            trailMat = new Material(unlit) { name = "PT_GhostTrail", renderQueue = 3002 };
            SetColor(trailMat, Color.white);
            return true;
        }

        private static void SetColor(Material m, Color c)
        {
            // Sets both colour properties that exist, so either shader family takes the colour.
            foreach (string p in new[] { "_TintColor", "_Color" }) if (m.HasProperty(p)) m.SetColor(p, c);
        }

        /// <summary>
        /// A Harmony prefix on ZNet's Shutdown destroys every live ghost before the shutdown runs.
        /// Pooled ghosts and templates remain on the shelf.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ExitWorld
        {
            private static void Prefix()
            {
                // Iterates a copy, because each ghost's OnDestroy removes it from live.
                foreach (Ghost g in live.ToArray()) if (g != null) UnityEngine.Object.Destroy(g.gameObject);
                live.Clear();
            }
        }
    }
}
