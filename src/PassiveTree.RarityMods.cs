/*
 * Runs enemy-modifier effects: a shielded bearer's guard arc, a routed message channel between
 * peers, and shared tar and ice ground patches. Local actions never change patches directly:
 * Ground.Lay, FireAt and LightOwn build a semicolon-separated message through Net.Send. Receive
 * then rate-limits and validates that message and hands it to Ground.OnLay, OnFire or OnRetire, so
 * every peer builds its patches from the same fields. Patches live in Ground.Patches and are
 * identified by bearer, type and serial; Feel and Shoe read them to change the local player's grip
 * and creatures' ice shoes. When the scene is destroyed every static list is emptied and the
 * channel is forgotten, so the next world starts bare.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using static PassiveTree.RarityMods2;

namespace PassiveTree
{
    public static partial class RarityMods4
    {
        public static partial class Fresh
        {
            public sealed partial class Bearer : MonoBehaviour
            {
                /// <summary>
                /// Every Bearer registered here is dropped in one go by SceneEnd when the world
                /// ends.
                /// </summary>
                internal static readonly List<Bearer> All = new List<Bearer>();

                /// <summary>
                /// Called with the bearer's ZDO and rebuilt every call from it. The arc is hidden
                /// when Shieldwall is not among the worn mods, when there is no main camera, or
                /// when the camera is over 60 m away (compared as 3600 squared).
                /// </summary>
                void ShieldSight(ZDO zdo)
                {
                    bool want = (worn & RarityMods.Mod.Shieldwall) != 0;
                    Camera cam = want ? Utils.GetMainCamera() : null;
                    if (!want || cam == null
                        || (cam.transform.position - transform.position).sqrMagnitude > 60f * 60f)
                    {
                        if (arcRoot != null) arcRoot.SetActive(false);
                        return;
                    }
                    // The guard is open once network time reaches the ZDO's OpenKey value (0 when
                    // unset, so open by default) and the bearer is not staggering.
                    bool open = NetMs() >= zdo.GetLong(OpenKey, 0L) && !me.IsStaggering();
                    // Flare falls from 1 to 0 over 0.35 s after flashAt; 0.1 s after a flash it is
                    // 1 - 0.1/0.35, about 0.71.
                    float flare = Mathf.Clamp01(1f - (Time.time - flashAt) / 0.35f);
                    if (!open) { if (arcRoot != null) arcRoot.SetActive(false); return; }
                    // The line is built lazily on the first open frame, not when the bearer
                    // appears.
                    if (arc == null)
                    {
                        Material m = BondFx.SoftMaterial;
                        // Without the shared material nothing is built, and the next call tries
                        // again.
                        if (m == null) return;
                        arcRoot = new GameObject("PT_ShieldGuard");
                        arc = Line(arcRoot.transform, "arc", m, ArcPoints, 0.1f, false);
                    }
                    arcRoot.SetActive(true);
                    // The glow factor is sampled at most every 0.5 s rather than every frame.
                    if (Time.time >= nextArcGlow)
                    {
                        nextArcGlow = Time.time + 0.5f;
                        arcGlow = ModGlow.Of(transform.position, GlowKind.Effect, 1.5f, 0.15f);
                    }
                    // Cone is a half-angle: points run from -cone to +cone, so a value of 60 draws
                    // a 120-degree arc.
                    float cone = Mathf.Clamp(Tunables.Of("shieldwall.cone"), 10f, 170f);
                    float reach = Girth() + 0.55f;
                    Vector3 eye = me.GetCenterPoint();
                    // Dropping the vertical part keeps the arc level even when the bearer tilts.
                    Vector3 fwd = me.transform.forward; fwd.y = 0f; fwd.Normalize();
                    for (int i = 0; i < ArcPoints; i++)
                    {
                        // The first point sits at -cone and the last at +cone; dividing by
                        // ArcPoints - 1 needs at least two points.
                        float deg = Mathf.Lerp(-cone, cone, i / (float)(ArcPoints - 1));
                        arc.SetPosition(i, eye + Quaternion.AngleAxis(deg, Vector3.up) * fwd * reach);
                    }
                    // Width is 0.09 at rest and rises to 0.25 at full flare.
                    float width = 0.09f + 0.16f * flare;
                    arc.startWidth = width; arc.endWidth = width;
                    // At rest the alpha pulses between 0.24 and 0.40 before the glow factor; a
                    // full flare adds 0.6 and blends the colour to white.
                    Tint(arc, Color.Lerp(SteelHue, Color.white, flare),
                        (0.32f + 0.08f * Mathf.Sin(Time.time * 3f) + 0.6f * flare) * arcGlow);
                }

                // There is no Unity callback for a field value changing, so the exit is wherever the
                // code notices one, and noticing once is enough.
                void LeaveShield()
                {
                    // Both references are cleared so that ShieldSight builds a new arc if the
                    // shield comes back.
                    if (arcRoot != null) { UnityEngine.Object.Destroy(arcRoot); arcRoot = null; arc = null; }
                    // Pose(false) is called only where Owner(me) holds, but the flag is cleared on
                    // every peer.
                    if (posed && me != null && Owner(me)) Pose(false);
                    posed = false;
                }

                internal string PlantSaid = "";
                internal string TrailSaid = "";

                float shakeSentAt = -10f;

                float markGlow = 1f;
                internal string HuntSaid = "";

                readonly List<Renderer> hiddenSkins = new List<Renderer>();
                readonly List<Light> hiddenLights = new List<Light>();
                /// <summary>
                /// Starting at -10 makes flare 1 - 10/0.35 on the first frames, which clamps to 0,
                /// so no flash shows until one is set.
                /// </summary>
                float flashAt = -10f;
                float brokeAt = -10f;
                /// <summary>
                /// Starts at full strength until the first timed sample replaces it.
                /// </summary>
                float arcGlow = 1f;
            }

            internal static class Net
            {
                /// <summary>
                /// The one routed RPC name every peer registers; all five message kinds share it.
                /// </summary>
                const string Rpc = "PT_Fresh_v1";
                // Period and field separators are locale-decoupled; readers use InvariantCulture, and
                // element counts are checked so an unexpected separator is dropped, not misparsed.
                public const int Lay = 1, Fire = 2, Cue = 3, Shake = 4, Retire = 5;

                /// <summary>
                /// The instance the handler is registered on. It is compared by reference, so a
                /// fresh instance in a new world is registered exactly once.
                /// </summary>
                static ZRoutedRpc rpcOn;
                struct Quota { public float Since; public int Count; }
                /// <summary>
                /// Per-sender message counts within a one-second window, cleared whenever the
                /// handler is registered anew.
                /// </summary>
                static readonly Dictionary<long, Quota> quotas = new Dictionary<long, Quota>();

                /// <summary>
                /// Registration also runs from Send, so whichever comes first after the world
                /// starts does it.
                /// </summary>
                [HarmonyPatch(typeof(Game), "Start")] static class WorldStart { static void Postfix() { Register(); } }

                /// <summary>
                /// Does nothing when there is no routed RPC instance or it is the one already
                /// registered; otherwise it registers Receive and resets the quotas.
                /// </summary>
                public static void Register()
                {
                    ZRoutedRpc z = ZRoutedRpc.instance;
                    if (z == null || z == rpcOn) return;
                    z.Register<string>(Rpc, (Action<long, string>)Receive);
                    rpcOn = z;
                    quotas.Clear();
                }

                /// <summary>
                /// Dropping the reference makes the next Register bind again, even if the same
                /// instance were offered.
                /// </summary>
                internal static void Forget() { rpcOn = null; }

                // Round-trippable and locale-independent.
                static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }

                /// <summary>
                /// Builds eleven fields in a fixed order that Receive reads by index: kind,
                /// position xyz, a, b, c, send time, the ZDOID's two parts, and extra. Send time is
                /// 0 without ZNet, which makes receivers assume no delay.
                /// </summary>
                public static void Send(int kind, Vector3 at, float a, float b, float c, ZDOID who, int extra)
                {
                    Register();
                    CultureInfo k = CultureInfo.InvariantCulture;
                    double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
                    string s = string.Join(";", new string[]
                    {
                        kind.ToString(k),
                        F(at.x), F(at.y), F(at.z),
                        F(a), F(b), F(c),
                        now.ToString("R", k),
                        who.UserID.ToString(k), who.ID.ToString(k),
                        extra.ToString(k),
                    });
                    // Calling Receive directly uses sender 0, which then has its own quota like
                    // any other sender.
                    ZRoutedRpc z = ZRoutedRpc.instance;
                    if (z != null) z.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, s);
                    else Receive(0L, s);                          // single player: there is nobody to tell
                }

                /// <summary>
                /// Fixed-window limit. A sender's first message, or the first one at least 1 s
                /// after its window opened, starts a new window at zero. Up to 64 messages pass per
                /// window. For example, 64 messages by t = 0.2 all pass, one at t = 0.9 is refused,
                /// and one at t = 1.2 opens a new window. Refusals do not extend the window.
                /// </summary>
                static bool Allowed(long sender)
                {
                    float now = Time.unscaledTime;
                    Quota q;
                    if (!quotas.TryGetValue(sender, out q) || now - q.Since >= 1f)
                    {
                        q = new Quota { Since = now, Count = 0 };
                    }
                    if (q.Count >= 64) { quotas[sender] = q; return false; }
                    q.Count++;
                    quotas[sender] = q;
                    return true;
                }

                static void Receive(long sender, string payload)
                {
                    // The quota is charged before any parsing, so malformed messages still use up
                    // the sender's allowance.
                    if (!Allowed(sender) || string.IsNullOrEmpty(payload)) return;
                    string[] p = payload.Split(';');
                    CultureInfo k = CultureInfo.InvariantCulture;
                    int kind;
                    float x, y, z, a, b, c;
                    double sentAt;
                    long uid;
                    uint id;
                    int extra;
                    // The message must have exactly eleven fields, every one must parse, and kind
                    // must be 1 to 5; otherwise it is dropped silently.
                    if (p.Length != 11
                        || !int.TryParse(p[0], NumberStyles.Integer, k, out kind) || kind < 1 || kind > 5
                        || !float.TryParse(p[1], NumberStyles.Float, k, out x)
                        || !float.TryParse(p[2], NumberStyles.Float, k, out y)
                        || !float.TryParse(p[3], NumberStyles.Float, k, out z)
                        || !float.TryParse(p[4], NumberStyles.Float, k, out a)
                        || !float.TryParse(p[5], NumberStyles.Float, k, out b)
                        || !float.TryParse(p[6], NumberStyles.Float, k, out c)
                        || !double.TryParse(p[7], NumberStyles.Float, k, out sentAt)
                        || !long.TryParse(p[8], NumberStyles.Integer, k, out uid)
                        || !uint.TryParse(p[9], NumberStyles.Integer, k, out id)
                        || !int.TryParse(p[10], NumberStyles.Integer, k, out extra)) return;
                    // A, b and c are refused as NaN because Mathf.Clamp would pass NaN through;
                    // each branch below bounds them.
                    if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)
                        || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)
                        || float.IsNaN(a) || float.IsNaN(b) || float.IsNaN(c)) return;
                    Vector3 at = new Vector3(x, y, z);
                    ZDOID who = new ZDOID(uid, id);

                    // How long the message took to arrive, so the patch may appear as the caster's own
                    // fuse started rather than a fuse's-length late for everyone else.
                    float elapsed = 0f;
                    // For example, a message sent 1.2 s ago gives elapsed 1.2, and OnLay backdates
                    // the patch by that much. A send time of 0 leaves elapsed at 0.
                    if (ZNet.instance != null && sentAt > 0.0)
                        elapsed = Mathf.Clamp((float)(ZNet.instance.GetTimeSeconds() - sentAt), 0f, 60f);

                    // Every branch sits inside one catch so a hostile message cannot throw out of the
                    // handler and take the other passives' messages with it.
                    try
                    {
                        switch (kind)
                        {
                            case Lay:
                                // Extra packs the serial above 8 bits of type: serial 5 with Ice
                                // (2) is 5 << 8 | 2 = 1282, and 1282 & 0xFF = 2, 1282 >> 8 = 5.
                                // Radius is bounded to 0.5 to 16, duration to 0.5 to 120, and bite
                                // to at least 0.
                                Ground.OnLay(extra & 0xFF, extra >> 8, at,
                                    Mathf.Clamp(a, 0.5f, 16f), Mathf.Clamp(b, 0.5f, 120f), Mathf.Max(0f, c),
                                    who, elapsed);
                                break;
                            case Fire:
                                // Fire reach is bounded to 0.1 to 16 m.
                                Ground.OnFire(at, Mathf.Clamp(a, 0.1f, 16f), elapsed);
                                break;
                            case Retire:
                                // Extra uses the same serial and type packing that Lay sends.
                                Ground.OnRetire(who, extra);
                                break;
                            case Shake:
                            {
                                Fresh.OnShake(who);
                                break;
                            }
                            case Cue:
                            {
                                Player me = Player.m_localPlayer;
                                // Cues more than 200 m from the local player are ignored; with no
                                // local player, every cue is drawn.
                                if (me != null && (me.transform.position - at).sqrMagnitude > 200f * 200f) break;
                                if (Draws) Draw(extra, at, Mathf.Clamp(a, 0f, 60f), Mathf.Clamp(b, 0f, 60f), who);
                                break;
                            }
                        }
                    }
                    catch (Exception e) { Guard.Report("fresh modifiers: message " + kind, e); }
                }

            }

            // A streak towards a target. The target is re-read every frame, so one that dies mid-flight
            // is not left flown to somewhere it no longer is.
            sealed class Tracer : MonoBehaviour
            {
                Vector3 from;
                ZDOID to;
                float born;
                float life;
                LineRenderer line;

                /// <summary>
                /// Does nothing without the shared material. The object destroys itself 0.3 s after
                /// the flight ends.
                /// </summary>
                public static void Fly(Vector3 from, ZDOID to, float life)
                {
                    Material m = BondFx.SoftMaterial;
                    if (m == null) return;
                    GameObject go = new GameObject("PT_BulwarkShot");
                    Tracer t = go.AddComponent<Tracer>();
                    t.from = from; t.to = to; t.life = life; t.born = Time.time;
                    t.line = Line(go.transform, "streak", m, 2, 0.16f, false);
                    // The margin past `life` is the fade the draw allows once the streak has arrived.
                    UnityEngine.Object.Destroy(go, life + 0.3f);
                }
                void Update()
                {
                    Character target = Find(to);
                    // When the target is no longer found, the head falls back to the start, so the
                    // streak shrinks back toward where it came from.
                    Vector3 head = target != null ? target.GetCenterPoint() : from;
                    // The tail trails the front by 0.35 of the path. At u = 0.5 the streak spans
                    // 0.15 to 0.5, and at arrival it spans 0.65 to 1.
                    float u = Mathf.Clamp01((Time.time - born) / life);
                    Vector3 front = Vector3.Lerp(from, head, u);
                    Vector3 tail = Vector3.Lerp(from, head, Mathf.Clamp01(u - 0.35f));
                    line.SetPosition(0, tail);
                    line.SetPosition(1, front);
                    Tint(line, SteelHue,
                        (u < 1f ? 0.95f : 1f - (Time.time - born - life) / 0.3f) * ModGlow.Of(front, GlowKind.Warn, 0.5f));
                }
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            static class Scene_Awake_Fresh
            {
                /// <summary>
                /// Prepares the banner prefab and prewarms the listed effects. Any failure is
                /// reported, not thrown, so scene setup continues.
                /// </summary>
                static void Postfix()
                {
                    try
                    {
                        EnsureBannerPrefab();
                        Fx.Prewarm("vfx_blocked", "sfx_metal_shield_blocked", "fx_GoblinShieldBreak",
                            "sfx_perfectblock",
                            "vfx_corpse_destruction_medium", "sfx_ghost_death", "sfx_prespawn",
                            "vfx_RockDestroyed", "vfx_spawn", "sfx_rock_destroyed", "sfx_spawn", "vfx_RockHit", "sfx_rock_hit",
                            "sfx_fenring_howl", "sfx_ghost_hurt", "sfx_build_hammer_wood", "sfx_GoblinShaman_alerted",
                            "sfx_wood_destroyed", "sfx_stafffrostorbs_shield_bounce", "fx_tar_bubbles",
                            "fx_blobtar_tarball_hit", "vfx_ice_hit", "sfx_ice_hit", "vfx_ice_destroyed", "sfx_ice_destroyed",
                            "fx_CinderFire_Burn", "vfx_FireAddFuel", "sfx_FireAddFuel", "sfx_fire_loop", "sfx_runestone_interact");
                    }
                    catch (Exception e) { Guard.Report("fresh modifiers: scene", e); }
                }
            }

            // The world ends: everything kept for it is let go.
            [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
            static class SceneEnd
            {
                /// <summary>
                /// Ground.Clear also restores the player's grip and the creatures' ice shoes. The
                /// channel is forgotten so the next world registers again.
                /// </summary>
                static void Postfix()
                {
                    Ground.Clear();
                    Net.Forget();
                    Bearer.All.Clear();
                    Downed.Clear();
                    Hounds.Clear();
                    Gliding.Clear();
                    Steadied.Clear();
                    BannerPost.All.Clear();
                    shieldKinds.Clear();
                }
            }

            public static partial class Ground
            {
                /// <summary>
                /// Every peer's patches are kept together here; OnLay stops adding at 96.
                /// </summary>
                internal static readonly List<Patch> Patches = new List<Patch>();
                /// <summary>
                /// Type codes take the low 8 bits of the packed extra field, so they must stay
                /// below 256.
                /// </summary>
                public const int Tar = 1;
                public const int Ice = 2;

                /// <summary>
                /// How long a status shown by Feel lasts, which outlasts its 0.3 s refresh.
                /// </summary>
                const float FadeFor = 0.7f;
                const float GrowFor = 0.45f;

                static Material tarMaterial;
                static Material iceMaterial;
                static Mesh tarLump;
                static Mesh iceCrystal;
                static bool tarAsked;
                static bool iceAsked;
                static PhysicsMaterial slick;
                static int slipLayer = -1;

                /// <summary>
                /// Created on first use as a frictionless, bounceless material and reused
                /// afterwards.
                /// </summary>
                static PhysicsMaterial Slick
                {
                    get
                    {
                        if (slick != null) return slick;
                        return slick = new PhysicsMaterial("PT_Ice")
                        {
                            dynamicFriction = 0f, staticFriction = 0f, bounciness = 0f,
                            frictionCombine = PhysicsMaterialCombine.Minimum,
                        };
                    }
                }

                // What passes for slippery is found rather than fixed.
                static int SlipLayer
                {
                    // Cached after the first call. It returns the first candidate layer that is
                    // also in the static_solid/Default mask, and otherwise falls back to
                    // static_solid, or 0 if that layer does not exist.
                    get
                    {
                        if (slipLayer >= 0) return slipLayer;
                        int hit = LayerMask.GetMask("static_solid", "Default");
                        foreach (string name in new[] { "static_solid", "Default", "piece", "Default_small" })
                        {
                            int l = LayerMask.NameToLayer(name);
                            if (l >= 0 && (hit & (1 << l)) != 0) return slipLayer = l;
                        }
                        LogOnce.Say("[Rarity]", "no layer passes the game's slippery test: ice sheets will not slide",
                            warning: false);
                        return slipLayer = Mathf.Max(0, LayerMask.NameToLayer("static_solid"));
                    }
                }
                /// <summary>The surfaces that count as a solid ice floor, kept so a character can be asked
                /// whether the ground under it is a placed sheet rather than finding one by scan. Cleared
                /// with the ice sheets at world end.</summary>
                internal static readonly HashSet<Collider> IceFloors = new HashSet<Collider>();

                // Frozen ground, asked for the way tar is.
                static Material IceLook(out Mesh crystal)
                {
                    if (!iceAsked)
                    {
                        iceAsked = true;
                        // The material is copied, so changes to it leave the game's own material
                        // untouched.
                        if (Borrow(out Mesh m, out Material mat, "Ice_floor", "IceBlocker", "ice_rock1", "ice1", "piece_icecube"))
                            iceMaterial = new Material(mat) { name = "PT_Ice" };
                        else LogOnce.Say("[Rarity]", "the game has no ice to borrow a look from", warning: false);
                        Borrow(out iceCrystal, out _, "IceBlocker", "caverock_ice_stalagmite", "ice_rock1", "ice1");
                    }
                    crystal = iceCrystal;
                    return iceMaterial;
                }

                /// <summary>
                /// Same once-per-scene lookup as IceLook, reset by Clear.
                /// </summary>
                static Material TarLook(out Mesh lump)
                {
                    if (!tarAsked)
                    {
                        tarAsked = true;
                        // What is borrowed is the look and not the object.
                        if (Borrow(out tarLump, out Material m, "tarlump1", "Pickable_TarBig", "Pickable_Tar", "Tar"))
                            tarMaterial = new Material(m) { name = "PT_Tar" };
                        else LogOnce.Say("[Rarity]", "the game has no tar to borrow a look from", warning: false);
                    }
                    lump = tarLump;
                    return tarMaterial;
                }

                /// <summary>
                /// A linear search on the full identity. OnLay uses it to drop duplicates, and
                /// OnRetire uses it to find its target.
                /// </summary>
                static Patch Own(ZDOID bearer, int type, int serial)
                {
                    foreach (Patch p in Patches)
                        if (p.Bearer == bearer && p.Type == type && p.Serial == serial) return p;
                    return null;
                }

                /// <summary>
                /// Returns the first working patch of the type whose ragged outline holds the
                /// position.
                /// </summary>
                public static Patch At(Vector3 pos, int type)
                {
                    foreach (Patch p in Patches)
                        if (p.Type == type && p.Works && p.Holds(pos)) return p;
                    return null;
                }

                /// <summary>
                /// Tests the collider the character last stood on, so only a grounded character on
                /// a registered ice floor counts.
                /// </summary>
                public static bool OnIce(Character c)
                {
                    return c != null && IceFloors.Count > 0 && c.m_lastGroundCollider != null
                        && c.IsOnGround() && IceFloors.Contains(c.m_lastGroundCollider);
                }

                /// <summary>
                /// Counts the bearer's working, unlit patches of this type. At the cap (at least
                /// 1), it retires the oldest before laying a new one. Lit tar is not counted, so
                /// burning patches never block or get retired.
                /// </summary>
                internal static void Lay(Character bearer, int type, Vector3 at, float radius, float lasts)
                {
                    ZDOID who = bearer.GetZDOID();
                    int cap = Mathf.Max(1, Mathf.RoundToInt(Tunables.Of(type == Tar ? "tarred.most" : "rimewalker.most")));
                    int have = 0; Patch oldest = null;
                    foreach (Patch p in Patches)
                    {
                        if (p.Bearer != who || p.Type != type || !p.Works || p.Lit) continue;
                        have++;
                        if (oldest == null || p.Born < oldest.Born) oldest = p;
                    }
                    if (have >= cap && oldest != null) Net.Send(Net.Retire, oldest.Centre, 0f, 0f, 0f, who, (oldest.Serial << 8) | type);
                    // For example, NetMs 1,000,000 gives serial 20000. The mask keeps the value to
                    // 22 bits so that serial << 8 still fits in an int. Two lays in the same 50 ms
                    // share a serial, and Own drops the second.
                    int serial = (int)((NetMs() / 50L) & 0x3FFFFF);
                    // Tar carries burn damage of attack power times tarred.burn; ice carries none.
                    float bite = type == Tar ? AttackPower(bearer) * Tunables.Of("tarred.burn") : 0f;
                    Net.Send(Net.Lay, at, radius, lasts, bite, who, (serial << 8) | type);
                }

                internal static void OnLay(int type, int serial, Vector3 at, float radius, float lasts,
                    float bite, ZDOID who, float elapsed)
                {
                    // Rejects an unknown type, a patch that expired in transit (elapsed at or past
                    // its duration), one more than 160 m from the local player, a duplicate
                    // identity, or any lay once 96 patches exist.
                    if (type != Tar && type != Ice) return;
                    // Fences a broadcast from a world this game is not in.
                    if (!CreatureRarity.Working || elapsed >= lasts) return;
                    Player me = Player.m_localPlayer;
                    if (me != null && (me.transform.position - at).sqrMagnitude > 160f * 160f) return;
                    if (Own(who, type, serial) != null || Patches.Count >= 96) return;
                    // Born is backdated by the transit delay, so Age and the fade match the
                    // caster's clock.
                    Patch p = new Patch { Type = type, Serial = serial, Centre = at, Radius = radius,
                        Lasts = lasts, Bite = bite, Bearer = who, Born = Time.time - elapsed };
                    Patches.Add(p);
                    Heard++;
                    // Comes up with the first mark rather than at scene load, so nothing is standing by for
                    // the rest of the world and the host is brought in by the thing that uses it.
                    Host.Ensure();
                    p.Show();
                }

                internal static void OnRetire(ZDOID who, int extra)
                {
                    // Lit tar is never retired; it stays until it burns out.
                    Patch p = Own(who, extra & 0xFF, extra >> 8);
                    if (p != null && !p.Lit) p.Go(melt: false);
                }

                /// <summary>
                /// Every working patch within reach reacts: tar is lit with the delay counted, and
                /// ice is melted.
                /// </summary>
                internal static void OnFire(Vector3 at, float reach, float elapsed)
                {
                    foreach (Patch p in Patches)
                    {
                        if (!p.Works || !p.Touches(at, reach)) continue;
                        if (p.Type == Tar)
                        {
                            p.Light(elapsed);
                            continue;
                        }
                        p.Go(melt: true);
                    }
                }

                static float fireSentAt;
                static Vector3 fireSentWhere;

                /// <summary>
                /// Returns true if any patch would react: any working ice, or working tar not yet
                /// lit. For example, two calls 0.1 s apart and 0.5 m apart send one message, but
                /// both return true.
                /// </summary>
                public static bool FireAt(Vector3 at, float reach)
                {
                    if (Patches.Count == 0) return false;
                    bool found = false;
                    foreach (Patch p in Patches)
                    {
                        if (!p.Works || (p.Type != Ice && p.Lit)) continue;
                        if (p.Touches(at, reach)) { found = true; break; }
                    }
                    if (!found) return false;
                    // Repeated sends close together in time and place are collapsed to one broadcast.
                    if (Time.time - fireSentAt < 0.15f && (fireSentWhere - at).sqrMagnitude < 1f) return true;
                    fireSentAt = Time.time;
                    fireSentWhere = at;
                    Net.Send(Net.Fire, at, reach, 0f, 0f, ZDOID.None, 0);
                    return true;
                }

                // A light the patch's own bearer brings: what lights their own nearest tar.
                internal static bool LightOwn(Character bearer)
                {
                    ZDOID who = bearer.GetZDOID();
                    Patch mine = null; float nearest = 12f;
                    foreach (Patch p in Patches)
                    {
                        if (p.Bearer != who || p.Type != Tar || !p.Works || p.Lit) continue;
                        float d = Utils.DistanceXZ(p.Centre, bearer.transform.position);
                        if (d < nearest) { nearest = d; mine = p; }
                    }
                    if (mine == null) return false;
                    Net.Send(Net.Fire, mine.Centre, 0.2f, 0f, 0f, who, 0);
                    return true;
                }

                /// <summary>
                /// Spreads fire to neighbours whose rims come within 0.4 m and whose centres differ
                /// by at most 3 m in height. Radii 2 and 3 reach centres up to 5.4 m apart. Tar is
                /// lit at once and ice melts.
                /// </summary>
                static void Spread(Patch from)
                {
                    foreach (Patch p in Patches)
                    {
                        if (p == from || !p.Works) continue;
                        if (Utils.DistanceXZ(p.Centre, from.Centre) > p.Radius + from.Radius + 0.4f) continue;
                        if (Mathf.Abs(p.Centre.y - from.Centre.y) > 3f) continue;
                        if (p.Type == Tar) p.Light(0f);
                        else p.Go(melt: true);
                    }
                }

                internal static void Clear()
                {
                    // Each patch lets go of its objects before the list is emptied.
                    foreach (Patch p in Patches) p.Forget();
                    Patches.Clear();
                    IceFloors.Clear();
                    InTar = false;
                    OnSheet = false;
                    // The grip and ice shoes are put back so no character keeps the changed values
                    // into the next world.
                    Unshoe();
                    Regrip();
                    // The look is asked again: what was borrowed last time belonged to the scene that
                    // just ended.
                    tarAsked = false;
                    iceAsked = false;
                }

                internal static int Heard, Lits, Scorched, ScorchedFoes;
                internal static bool InTar, OnSheet;
                static Host host;
                /// <summary>
                /// -1 means no original grip is saved.
                /// </summary>
                static float gripWas = -1f, gripRunWas = -1f;
                static Player gripped;
                static float nextStatus;
                static readonly List<Character> shod = new List<Character>();

                /// <summary>
                /// Puts back the saved grip only when one was saved, then marks nothing saved.
                /// </summary>
                static void Regrip()
                {
                    if (gripped != null && gripWas >= 0f)
                    {
                        gripped.m_slipperyControl = gripWas;
                        gripped.m_slipperyControlRun = gripRunWas;
                    }
                    gripped = null;
                    gripWas = -1f;
                }

                /// <summary>
                /// Reads the local player's position against the patches. A dead or missing player
                /// clears both flags and restores the grip.
                /// </summary>
                static void Feel()
                {
                    Player me = Player.m_localPlayer;
                    if (me == null || me.IsDead()) { InTar = false; OnSheet = false; Regrip(); return; }
                    Vector3 at = me.transform.position;
                    bool inTar = false;
                    for (int i = 0; i < Patches.Count; i++)
                    {
                        Patch p = Patches[i];
                        if (p.Type != Tar || !p.Works) continue;
                        if (p.Holds(at)) { inTar = true; break; }
                    }
                    // Being attached cancels the tar effect even inside a patch.
                    InTar = inTar && !me.IsAttached();
                    OnSheet = OnIce(me);

                    // The handle is set, not the force.
                    if (OnSheet)
                    {
                        // The originals are saved only when the gripped player changes; saving
                        // every frame would overwrite them with the changed values.
                        if (gripped != me)
                        {
                            Regrip();
                            gripped = me;
                            gripWas = me.m_slipperyControl;
                            gripRunWas = me.m_slipperyControlRun;
                        }
                        // Grip is bounded to 0.001 to 1, and running grip is half of it.
                        float grip = Mathf.Clamp(Tunables.Of("rimewalker.grip"), 0.001f, 1f);
                        me.m_slipperyControl = grip;
                        me.m_slipperyControlRun = grip * 0.5f;
                    }
                    else if (gripped != null) Regrip();

                    // A burning player standing in tar sets it alight; FireAt merges the repeated
                    // calls.
                    if (inTar && me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning)) FireAt(at, 0.3f);

                    // The status is refreshed every 0.3 s and lasts 0.7 s, so it stays shown while
                    // the player is in tar or on ice and fades shortly after they leave. Headless
                    // runs skip it.
                    if (Time.time < nextStatus || Env.Headless) return;
                    nextStatus = Time.time + 0.3f;
                    if (InTar) TimedStatus.Show("EnemyTar", "Tarred",
                        "You stand in tar: you are slower and cannot run. Fire sets tar alight.",
                        RarityMods.Icon(RarityMods.Mod.Tarred), FadeFor);
                    if (OnSheet) TimedStatus.Show("EnemyIce", "On Ice",
                        "You stand on ice: you slide, and turn and dodge worse. Fire melts ice.",
                        RarityMods.Icon(RarityMods.Mod.Rimewalker), FadeFor);
                }

                static void Shoe()
                {
                    // When no ice floor remains, every creature given ice shoes here has them
                    // taken back.
                    if (IceFloors.Count <= 0) { if (shod.Count > 0) Unshoe(); return; }
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        // Creatures that already have ice shoes are skipped and never added to
                        // shod, so Unshoe does not strip shoes they had of their own.
                        if (c == null || c is Player || c.m_iceShoes || c.IsTamed()) continue;
                        if (c.GetFaction() == Character.Faction.Players) continue;
                        c.m_iceShoes = true;
                        shod.Add(c);
                    }
                }
                /// <summary>
                /// Clears ice shoes only on creatures listed in shod.
                /// </summary>
                static void Unshoe()
                {
                    foreach (Character c in shod) if (c != null) c.m_iceShoes = false;
                    shod.Clear();
                }

                // One patch: ground cover that grows out rather than appearing, fades rather than vanishing,
                // and burns only after the fuse.
                public sealed partial class Patch
                {
                    public int Type;
                    public int Serial;
                    public Vector3 Centre;
                    public float Radius;
                    public float Lasts;
                    public float Born;
                    public float Bite;
                    public ZDOID Bearer;
                    float p1, p2;
                    float nextBurn;
                    float nextGlow;
                    bool spread;
                    bool burning, melted;
                    GameObject root, flames;
                    GroundTelegraph ring;
                    MeshCollider floor;
                    LineRenderer rim;
                    const int Segments = 32;

                    public float Age { get { return Time.time - Born; } }
                    public bool Lit { get { return LitAt >= 0f; } }
                    public bool Going { get { return GoneAt >= 0f; } }
                    public bool Works { get { return !Going; } }
                    public bool Burns { get { return Lit && !Going && Time.time - LitAt >= Tunables.Of("tarred.fuse"); } }

                    // Derived from the serial and the caster, never broadcast: sharing it would just give
                    // whoever wrote the packet the power to choose the shape everyone stands in.
                    internal void Seed()
                    {
                        // The same serial and bearer ID give the same two phases on every peer, so
                        // all peers see one outline.
                        System.Random r = new System.Random(Serial * 7919 + (int)Bearer.ID);
                        p1 = (float)r.NextDouble() * 6.283f;
                        p2 = (float)r.NextDouble() * 6.283f;
                    }

                    public float Shape(float angle)
                    {
                        // The factor stays between 0.64 and 1.00, so the ragged edge never passes
                        // Radius.
                        return 0.82f + 0.11f * Mathf.Sin(2f * angle + p1) + 0.07f * Mathf.Sin(3f * angle + p2);
                    }

                    // A circle with ragged edges and a body a little under its rim: a drawn circle on flat
                    // ground is not what gets trod through.
                    public bool Holds(Vector3 pos)
                    {
                        // The plain radius test rejects early because the edge is always within
                        // it. For example, with Radius 4 and a factor of 0.7, the edge is 2.8 m,
                        // so a point 3 m out is outside.
                        float dx = pos.x - Centre.x, dz = pos.z - Centre.z;
                        float m2 = dx * dx + dz * dz;
                        if (m2 > Radius * Radius) return false;
                        // Points more than 1.6 m above or below the centre are outside at any
                        // distance.
                        if (Mathf.Abs(pos.y - Centre.y) > 1.6f) return false;
                        float edge = Radius * Shape(Mathf.Atan2(dz, dx));
                        return m2 <= edge * edge;
                    }

                    public bool Touches(Vector3 at, float reach)
                    {
                        // Unlike Holds, this uses the plain circle widened by reach and allows up
                        // to 3 m of height difference.
                        return Utils.DistanceXZ(at, Centre) <= Radius + reach
                            && Mathf.Abs(at.y - Centre.y) < 3f;
                    }

                    internal void Light(float elapsed)
                    {
                        // Only working, unlit tar can be lit. LitAt is backdated by the delay, so
                        // the fuse runs on the caster's clock.
                        if (Type != Tar || Lit || Going) return;
                        LitAt = Time.time - elapsed;
                        Lits++;
                        if (!Draws) return;
                        float fuse = Tunables.Of("tarred.fuse");
                        if (ring != null) { ring.FadeOut(); ring = null; }
                        // The wind-up warning is shown only if the fuse has not already run out in
                        // transit, and it starts part-way through by elapsed.
                        if (elapsed < fuse)
                            GroundTelegraph.Windup(Centre, Radius * 0.92f, fuse, DangerTheme.Fire, elapsed, GlowKind.Warn);
                        Vfx.Play(Centre + Vector3.up * 0.2f, "vfx_FireAddFuel", "vfx_HitSparks");
                        Vfx.Sound(Centre, "sfx_FireAddFuel", "sfx_fire_loop");
                        Flames();
                    }
                }
            }
        }
    }
}
