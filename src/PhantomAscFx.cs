/*
 * Draws client-side particle and sound effects for a phantom weapon ability and shares them with
 * other players over two routed RPCs. Short cues go through Play, which broadcasts a cue number,
 * element, position, direction and size; Show then throttles repeats, spawns one-shot particle
 * bursts and plays the first sound asset that resolves. Ghost, Held, MarkOn and MarkOff draw on
 * this peer first and then send a ZPackage whose leading int tells Receive how to read the rest.
 * Marks are Sigil components, at most one per character, kept in a shared dictionary so they can
 * be renewed, ended and removed. Harmony hooks reset RPC registration for each network session,
 * preload sounds when the local player spawns, and destroy sigils when the network shuts down.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace PassiveTree;

public static class PhantomAscFx
{
    /// <summary>
    /// Indexed by element after clamping to 0..2: 0 is the shade tint, 1 fire and 2 cold, matching
    /// the cases in Hit. An element of 7 clamps to 2 and uses the cold colour.
    /// </summary>
    public static readonly Color[] Colour =
    {
        new Color(0.62f, 0.48f, 0.98f),
        new Color(1.00f, 0.42f, 0.08f),
        new Color(0.52f, 0.80f, 1.00f),
    };
    /// <summary>
    /// Fixed tint for ReturnReady's upper haze and for the trail puffs of Step.
    /// </summary>
    private static readonly Color Wisp = new Color(0.55f, 0.50f, 0.72f);
    /// <summary>
    /// Second end of the ember start-colour range, and the colour of the fire core flash.
    /// </summary>
    private static readonly Color EmberDeep = new Color(1.00f, 0.22f, 0.04f);
    /// <summary>
    /// Second end of the shard colour range, and the colour of the wisps that follow a shard burst.
    /// </summary>
    private static readonly Color FrostPale = new Color(0.78f, 0.92f, 1.00f);

    private const int Elements = 3;

    /// <summary>
    /// Counters: GhostsSent counts packages handed to the RPC layer, GhostsReceived counts every
    /// package Receive reads, and MarksReceived counts kind 2 and kind 3 packages even when their
    /// target is missing.
    /// </summary>
    public static int GhostsSent, GhostsReceived, MarksReceived;
    /// <summary>
    /// Per-cue count of Show calls that passed the range, headless, distance and repeat checks.
    /// </summary>
    public static readonly int[] Shown = new int[(int)Cue.Count];

    /// <summary>
    /// One set per cue holding the particle object names and sound asset names that cue actually
    /// produced, filled through Look.seen.
    /// </summary>
    public static readonly HashSet<string>[] Seen = MakeSeen();
    /// <summary>
    /// Both maps are keyed by Show's throttle key and are written together, so lastPos always has
    /// an entry whenever lastAt does.
    /// </summary>
    private static readonly Dictionary<int, float> lastAt = new();
    private static readonly Dictionary<int, Vector3> lastPos = new();

    private const string Rpc = "PT_PhantomAscFx";
    private const string GhostRpc = "PT_PhantomAscGhost";
    /// <summary>
    /// The routed RPC instance the handlers were registered on; comparing it with the current
    /// instance keeps Register to one registration per instance.
    /// </summary>
    private static ZRoutedRpc registered;
    /// <summary>
    /// Cloned item data keyed by drop-prefab name, used to rebuild weapons named in received
    /// packages.
    /// </summary>
    private static readonly Dictionary<string, ItemData> weapons = new();
    /// <summary>
    /// At most one Sigil per character. Entries are removed by Sigil.OnDestroy or cleared on
    /// shutdown.
    /// </summary>
    private static readonly Dictionary<Character, Sigil> sigils = new();
    public static int SigilsLive => sigils.Count;

    /// <summary>
    /// Maps element to ghost palette: 2 gives 2, 1 gives 1, and anything else, including 0 or 5,
    /// gives 3.
    /// </summary>
    public static int GhostPalette(int el) => el switch { 2 => 2, 1 => 1, _ => 3 };

    /// <summary>
    /// Sizes the array from Cue.Count, so a cue added before Count gets its own set.
    /// </summary>
    private static HashSet<string>[] MakeSeen()
    {
        HashSet<string>[] sets = new HashSet<string>[(int)Cue.Count];
        for (int i = 0; i < sets.Length; i++)
        {
            sets[i] = new HashSet<string>();
        }
        return sets;
    }

    private static void Register()
    {
        // Returns early when no routed RPC instance exists yet, or when handlers are already
        // registered on this one. That makes it cheap enough for Play and Send to call every time.
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        // The handler's argument order must match the InvokeRoutedRPC call in Play: cue as int,
        // element, position, direction, size.
        ZRoutedRpc.instance.Register<int, int, Vector3, Vector3, float>(Rpc,
            (_, cue, el, at, dir, size) => Show((Cue)cue, el, at, dir, size));
        ZRoutedRpc.instance.Register<ZPackage>(GhostRpc, (long sender, ZPackage pkg) =>
        {
            // Drops this peer's own ghost packages, since Ghost, Held, MarkOn and MarkOff have
            // already drawn locally before sending.
            if (sender == ZRoutedRpc.instance.m_id)
            {
                return;
            }
            // A malformed package, or a failure while drawing, is caught and reported through
            // LogOnce instead of escaping the RPC handler.
            try
            {
                Receive(pkg);
            }
            catch (Exception ex)
            {
                LogOnce.Say("[Phantom]", "ghost from another player: " + ex.Message, true);
            }
        });
        registered = ZRoutedRpc.instance;
    }

    /// <summary>
    /// A zero dir makes Show aim bursts upward and play sounds unrotated. size scales particle
    /// counts after Show clamps it to 0.3..1.6.
    /// </summary>
    public static void Play(Cue cue, int el, Vector3 at, Vector3 dir = default, float size = 1f)
    {
        Register();
        // When an RPC instance exists, Show is not called directly: the local effect relies on the
        // Everybody broadcast reaching this peer's own handler. Without an instance, Show runs
        // here directly.
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc,
                (int)cue, el, at, dir, size);
        }
        else
        {
            Show(cue, el, at, dir, size);
        }
    }

    /// <summary>
    /// Compares squared distances to avoid a square root. With fx.audible at 40, a point 30 m from
    /// the camera gives 900 ≤ 1600 and passes. With no camera, every point passes.
    /// </summary>
    private static bool Audible(Vector3 at)
    {
        GameCamera cam = GameCamera.instance;
        float range = Tunables.Of("fx.audible");
        return cam == null || (cam.transform.position - at).sqrMagnitude <= range * range;
    }

    /// <summary>
    /// Haze, Flame and Frost each spawn one particle burst and record that burst's object name in
    /// the current cue's seen set.
    /// </summary>
    private static void Haze(Vector3 p, Color col, int n, float rise, float size0, ref Look a)
    {
        Particles.Wisps(p, col, n, rise, size0);
        a.seen.Add("PT_PhantomWisp");
    }

    private static void Flame(Vector3 p, int n, Vector3 aim, ref Look a)
    {
        Particles.Embers(p, Colour[1], EmberDeep, n, aim);
        a.seen.Add("PT_PhantomEmber");
    }

    private static void Frost(Vector3 p, int n, Vector3 aim, ref Look a)
    {
        Particles.Shards(p, Colour[2], FrostPale, n, aim);
        a.seen.Add("PT_PhantomShard");
    }

    /// <summary>
    /// Element 1 emits 26 ember particles per unit of k, element 2 emits 24 shards, and anything
    /// else emits 8 haze wisps in a.shade. At k = 1.6 that is 42, 38 and 13 particles.
    /// </summary>
    private static void Hit(Vector3 p, int e, float k, Vector3 aim, ref Look a)
    {
        switch (e)
        {
            case 1:
                Flame(p, Mathf.RoundToInt(26 * k), aim, ref a);
                break;
            case 2:
                Frost(p, Mathf.RoundToInt(24 * k), aim, ref a);
                break;
            default:
                Haze(p, a.shade, Mathf.RoundToInt(8 * k), 0.7f, 0.32f, ref a);
                break;
        }
    }

    private static void Show(Cue cue, int el, Vector3 at, Vector3 dir, float size)
    {
        int ict = (int)cue;
        // Cue values arrive as ints from the network. Out-of-range values, including Count itself,
        // are dropped before they can index Shown or Seen.
        if (ict < 0 || ict >= (int)Cue.Count)
        {
            return;
        }
        // Nothing is drawn when Env.Headless is set.
        if (Env.Headless)
        {
            return;
        }
        if (!Audible(at))
        {
            return;
        }
        // Throttle key: cue times 4 plus the clamped element, so MarkSet (5) with element 2 gives
        // 22. A stride of 4 leaves room for all three elements, so no two cue and element pairs
        // share a key.
        int p = ict * 4 + Mathf.Clamp(el, 0, Elements - 1);
        // Impacts may repeat every 0.08 s. Every other cue waits at least 0.15 s, or fx.repeat if
        // that is larger.
        float min = cue == Cue.FireImpact || cue == Cue.ColdImpact || cue == Cue.ShadeImpact ? 0.08f : Mathf.Max(0.15f, Tunables.Of("fx.repeat"));
        // A repeat is dropped only when the same key fired within min seconds and the new point is
        // within about 0.71 m (squared distance 0.5) of the last one. The same cue at a different
        // spot still plays.
        if (lastAt.TryGetValue(p, out float t) && Time.time - t < min && (lastPos[p] - at).sqrMagnitude < 0.5f)
        {
            return;
        }
        // Only accepted plays update the timestamp, so dropped repeats do not push the window
        // forward. With 0.05 s spacing and a 0.08 s minimum, the calls at 0 s and 0.10 s play and
        // the one at 0.05 s does not.
        lastAt[p] = Time.time;
        lastPos[p] = at;

        Shown[ict]++;
        // The element colour; only MarkSet's haze uses it.
        Color c = Colour[Mathf.Clamp(el, 0, Elements - 1)];
        // Look carries the cue's seen set and the shade colour into the helper methods, so they
        // can record names without knowing the cue.
        Look a = default;
        a.shade = Colour[0];
        a.seen = Seen[ict];

        // k scales particle counts: a size of 3 becomes 1.6 and a size of 0.1 becomes 0.3.
        float k = Mathf.Clamp(size, 0.3f, 1.6f);
        Vector3 up = Vector3.up;
        // Bursts aim along the normalized direction, or straight up when dir is near zero, so
        // LookRotation always gets a usable vector.
        Vector3 aim = dir.sqrMagnitude > 0.0001f ? dir.normalized : up;

        // StrikeFire, StrikeFrost and StrikeShade have no case here, and Sound gives them no
        // assets, so they only count in Shown and update the throttle.
        switch (cue)
        {
            case Cue.FireImpact:
                Hit(at, 1, k, aim, ref a);
                break;
            case Cue.ColdImpact:
                Hit(at, 2, k, aim, ref a);
                break;
            case Cue.ShadeImpact:
                Hit(at, 0, k, aim, ref a);
                break;
            case Cue.ReturnReady:
                Haze(at, a.shade, 12, 0.9f, 0.40f, ref a);
                Haze(at + up * 0.5f, Wisp, 6, 1.2f, 0.30f, ref a);
                break;
            case Cue.ReturnStrike:
                // ReturnStrike and MarkSpend use the caller's element and scale k by 1.6 and 1.4.
                // With k at 1.6, a fire ReturnStrike emits 26 × 2.56 ≈ 67 embers.
                Hit(at, el, 1.6f * k, up, ref a);
                Haze(at, a.shade, 8, 0.8f, 0.40f, ref a);
                break;
            case Cue.Presence:
                Haze(at, a.shade, 10, 0.60f, 0.35f, ref a);
                break;
            case Cue.MarkSet:
                Haze(at, c, 6, 0.50f, 0.25f, ref a);
                break;
            case Cue.MarkSpend:
                Hit(at, el, 1.4f * k, up, ref a);
                Haze(at, a.shade, 6, 0.9f, 0.30f, ref a);
                break;
            // Five puffs at fractions 0, 0.25, 0.5, 0.75 and 1 along dir, each with 3 wisps sized
            // from 0.22 to 0.36 times k. Afterwards at moves to the end point, so the sound plays
            // where the step lands.
            case Cue.Step:
                Vector3 to = at + dir;
                for (int i = 0; i < 5; i++)
                {
                    Haze(Vector3.Lerp(at, to, i / 4f), Wisp, 3, 0.4f, Mathf.Lerp(0.22f, 0.36f, i / 4f) * k, ref a);
                }
                at = to;
                break;
        }

        Quaternion fx = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
        // Assets are listed in preference order. The first one that resolves is instantiated and
        // the loop breaks; later names serve only when earlier ones fail to resolve. If Fx.Local
        // returns null, the loop stops with no sound.
        foreach (string asset in Sound(cue, el))
        {
            GameObject sourceFx = WaveFx.Resolve(asset);
            if (sourceFx == null)
            {
                continue;
            }
            GameObject one = Fx.Local(sourceFx, at, fx);
            if (one == null)
            {
                break;
            }
            // The cue's volume factor is applied to every ZSFX under the spawned object, including
            // inactive ones; a factor of 1 skips this.
            float v = Volume(cue);
            if (!Mathf.Approximately(v, 1f))
            {
                foreach (ZSFX s in one.GetComponentsInChildren<ZSFX>(true))
                {
                    s.SetVolumeModifier(v);
                }
            }
            a.seen.Add(asset);
            // Records the asset actually used in the cue's seen set, then destroys the spawned
            // object after 4 s.
            UnityEngine.Object.Destroy(one, 4f);
            break;
        }
    }

    /// <summary>
    /// Ambient cues (Presence, MarkSet, Step) play at 0.45, impacts at 0.6, and every other cue at
    /// 0.8.
    /// </summary>
    private static float Volume(Cue cue)
    {
        switch (cue)
        {
            case Cue.Presence:
            case Cue.MarkSet:
            case Cue.Step:
                return 0.45f;
            case Cue.FireImpact:
            case Cue.ColdImpact:
            case Cue.ShadeImpact:
                return 0.6f;
            default:
                return 0.8f;
        }
    }

    /// <summary>
    /// Only MarkSpend depends on the element: 2 uses ice sounds, 1 fire sounds, anything else ghost
    /// sounds. Prewarm walks this same table, so edits here also change what gets preloaded.
    /// </summary>
    private static string[] Sound(Cue cue, int el)
    {
        switch (cue)
        {
            case Cue.FireImpact:
                return new[] { "sfx_fenring_fireclaw", "sfx_FireAddFuel" };
            case Cue.ColdImpact:
                return new[] { "sfx_ice_hit", "sfx_Frost_Start" };
            case Cue.ShadeImpact:
                return new[] { "sfx_wraith_attack_hit", "sfx_wraith_hit" };
            case Cue.ReturnReady:
                return new[] { "sfx_wraith_alerted", "sfx_ghost_alert" };
            case Cue.ReturnStrike:
                return new[] { "sfx_wraith_attack_hit", "sfx_wraith_hit" };
            case Cue.Presence:
                return new[] { "sfx_wraith_attack", "sfx_jotunwitch_dodge" };
            case Cue.MarkSet:
                return new[] { "sfx_ghost_attack", "sfx_wraith_hit" };
            case Cue.MarkSpend:
                return el == 2 ? new[] { "sfx_ice_destroyed", "sfx_ice_hit" }
                    : el == 1 ? new[] { "sfx_fenring_fireclaw", "sfx_FireAddFuel" }
                    : new[] { "sfx_ghost_death", "sfx_wraith_hit" };
            case Cue.Step:
                return new[] { "sfx_wraith_attack", "sfx_jotunwitch_dodge" };
            default:
                return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Snaps a point to solid ground when it lies less than 3 m above it, or anywhere below it. For
    /// example, y = 10 over ground at 8 gives y = 8.05. Otherwise, or with no ZoneSystem, the point
    /// is lowered by 0.9.
    /// </summary>
    private static Vector3 Ground(Vector3 at)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float h, 1000) && at.y - h < 3f)
        {
            return new Vector3(at.x, h + 0.05f, at.z);
        }
        return at - Vector3.up * 0.9f;
    }

    /// <summary>
    /// Yields the character's network object id. Returns false for a null character or one without
    /// a valid ZNetView; callers then still draw locally but send nothing.
    /// </summary>
    private static bool Ids(Character a, out ZDOID id)
    {
        id = ZDOID.None;
        ZNetView nv = a != null ? a.GetComponent<ZNetView>() : null;
        if (nv == null || !nv.IsValid())
        {
            return false;
        }
        id = nv.GetZDO().m_uid;
        return true;
    }

    /// <summary>
    /// The drop prefab's name, or an empty string. Receivers turn an empty name into Weapon's
    /// unarmed placeholder.
    /// </summary>
    private static string NameOf(ItemData w) =>
        w?.m_dropPrefab != null ? w.m_dropPrefab.name : "";

    /// <summary>
    /// GhostsSent counts only packages that actually reached the RPC layer.
    /// </summary>
    private static void Send(ZPackage pkg)
    {
        Register();
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, GhostRpc, pkg);
        GhostsSent++;
    }

    /// <summary>
    /// Draws the tinted ghost locally at once, then sends kind 0: attacker id, target id, weapon
    /// name, delay, element, scale. That order must match case 0 in Receive.
    /// </summary>
    public static void Ghost(ItemData weapon, Character attacker, Character target,
        float impactAt, int el, float scale)
    {
        PhantomGhosts.ShowTinted(weapon, attacker, target, impactAt, GhostPalette(el), scale);
        if (!Ids(attacker, out ZDOID a) || !Ids(target, out ZDOID t))
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(0);
        pkg.Write(a);
        pkg.Write(t);
        pkg.Write(NameOf(weapon));
        // Sends a delay instead of an absolute time, because Time.time differs between peers. An
        // impact 0.35 s ahead sends 0.35; one already past sends 0.
        pkg.Write(Mathf.Max(0f, impactAt - Time.time));
        pkg.Write(el);
        pkg.Write(scale);
        Send(pkg);
    }

    /// <summary>
    /// Draws the held ghost locally, then sends kind 1 with the owner id, weapon name and element,
    /// matching case 1 in Receive.
    /// </summary>
    public static void Held(ItemData weapon, Character owner, int el)
    {
        DrawHeld(weapon, owner, el);
        if (!Ids(owner, out ZDOID o))
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(o);
        pkg.Write(NameOf(weapon));
        pkg.Write(el);
        Send(pkg);
    }

    private static void DrawHeld(ItemData weapon, Character owner, int el)
    {
        if (weapon == null || owner == null)
        {
            return;
        }
        // The owner's right vector, flattened to horizontal, sets the side offset. It falls back
        // to world right when it has no horizontal part.
        Vector3 side = owner.transform.right;
        side.y = 0f;
        if (side.sqrMagnitude < 0.0001f)
        {
            side = Vector3.right;
        }
        side.Normalize();
        // The ghost sits 0.5 m to the owner's side, 1 m up and 0.3 m behind, pointing up with a
        // slight lean toward that side.
        PhantomGhosts.HoldTinted(weapon, owner,
            side * 0.5f + Vector3.up * 1.0f - owner.transform.forward * 0.3f,
            (Vector3.up + side * 0.2f).normalized, 1.1f, GhostPalette(el), 1f);
    }

    /// <summary>
    /// Plays MarkSet 0.3 m above the target's top point, draws or renews the sigil locally, then
    /// sends kind 2 with the duration so other peers draw it too.
    /// </summary>
    public static void MarkOn(Character target, Character attacker, ItemData weapon,
        int el, float seconds)
    {
        if (target == null)
        {
            return;
        }
        Play(Cue.MarkSet, el, target.GetTopPoint() + Vector3.up * 0.3f, Vector3.up);
        DrawMark(target, weapon, el, seconds);
        if (!Ids(target, out ZDOID t))
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(2);
        pkg.Write(t);
        pkg.Write(NameOf(weapon));
        pkg.Write(el);
        pkg.Write(seconds);
        Send(pkg);
    }

    /// <summary>
    /// Plays MarkSpend only when the mark was spent. It then ends the local sigil and sends kind 3
    /// so other peers end theirs.
    /// </summary>
    public static void MarkOff(Character target, bool spent, int el)
    {
        if (target == null)
        {
            return;
        }
        if (spent)
        {
            Play(Cue.MarkSpend, el, target.GetCenterPoint(), Vector3.up);
        }
        EndMark(target, spent);
        if (!Ids(target, out ZDOID t))
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(3);
        pkg.Write(t);
        pkg.Write(spent);
        Send(pkg);
    }

    private static ItemData Weapon(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            // An empty name yields one shared placeholder item with the unarmed skill type and no
            // prefab, created on first use.
            return weapons.TryGetValue("", out ItemData blank) ? blank
                : weapons[""] = new ItemData { m_shared = new ItemData.SharedData { m_skillType = Skills.SkillType.Unarmed } };
        }
        if (weapons.TryGetValue(name, out ItemData w) && w != null)
        {
            return w;
        }
        // Unknown names and a missing ObjectDB return null without caching, so the lookup is tried
        // again next time.
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        // The clone gets the prefab as its drop prefab and is cached under the requested name.
        w = drop.m_itemData.Clone();
        w.m_dropPrefab = prefab;
        weapons[name] = w;
        return w;
    }

    /// <summary>
    /// Resolves a network id to a live Character on this peer, or null when the scene or instance
    /// is missing.
    /// </summary>
    private static Character Find(ZDOID id)
    {
        return ZNetScene.instance != null
            ? ZNetScene.instance.FindInstance(id)?.GetComponent<Character>()
            : null;
    }

    /// <summary>
    /// The first int selects the layout, and each case reads its fields in exactly the order its
    /// sender wrote them. A package is counted in GhostsReceived before any check.
    /// </summary>
    private static void Receive(ZPackage pkg)
    {
        int kind = pkg.ReadInt();
        GhostsReceived++;
        if (Env.Headless || ZNetScene.instance == null)
        {
            return;
        }
        switch (kind)
        {
            case 0:
            {
                Character att = Find(pkg.ReadZDOID());
                Character tgt = Find(pkg.ReadZDOID());
                string item = pkg.ReadString();
                float at = pkg.ReadSingle();
                int el = pkg.ReadInt();
                float scale = pkg.ReadSingle();
                // Both characters must exist on this peer, and the attacker must be within audible
                // range of the camera.
                if (att == null || tgt == null || !Audible(att.transform.position))
                {
                    return;
                }
                ItemData w = Weapon(item);
                if (w != null)
                {
                    // The delay is clamped to 0..1 s and rebased on this peer's clock, so a sent
                    // delay of 2.5 s plays 1 s from now.
                    PhantomGhosts.ShowTinted(w, att, tgt, Time.time + Mathf.Clamp(at, 0f, 1f), GhostPalette(el), scale);
                }
                break;
            }
            case 1:
            {
                Character o = Find(pkg.ReadZDOID());
                string item = pkg.ReadString();
                int el = pkg.ReadInt();
                if (o == null || !Audible(o.transform.position))
                {
                    return;
                }
                DrawHeld(Weapon(item), o, el);
                break;
            }
            case 2:
            {
                Character tgt = Find(pkg.ReadZDOID());
                string item = pkg.ReadString();
                int el = pkg.ReadInt();
                float s = pkg.ReadSingle();
                MarksReceived++;
                if (tgt == null || !Audible(tgt.transform.position))
                {
                    return;
                }
                // The duration is clamped to 0.5..60 s, so a sent 0.1 becomes 0.5.
                DrawMark(tgt, Weapon(item), el, Mathf.Clamp(s, 0.5f, 60f));
                break;
            }
            // Kind 3 has no distance check, so any sigil this peer drew is ended even after the
            // camera moves away.
            case 3:
            {
                Character tgt = Find(pkg.ReadZDOID());
                bool spent = pkg.ReadBool();
                MarksReceived++;
                if (tgt != null)
                {
                    EndMark(tgt, spent);
                }
                break;
            }
        }
    }

    private static void DrawMark(Character target, ItemData weapon, int el, float seconds)
    {
        if (target == null || Env.Headless)
        {
            return;
        }
        // A live sigil that has not begun ending gets its timer and element renewed instead of a
        // second model. An ending one is replaced, and its OnDestroy then leaves the new entry
        // alone.
        if (sigils.TryGetValue(target, out Sigil live) && live != null && !live.Ending)
        {
            live.Renew(seconds, el);
            return;
        }
        // The sigil model is built from the weapon; with no weapon, or no model, no mark appears.
        GameObject sig = weapon != null ? PhantomGhosts.Model(weapon) : null;
        if (sig == null)
        {
            return;
        }
        sig.name = "PT_PhantomMark";
        Sigil s = sig.AddComponent<Sigil>();
        s.Begin(target, el, seconds);
        sigils[target] = s;
    }

    /// <summary>
    /// Does nothing when the character has no sigil.
    /// </summary>
    private static void EndMark(Character target, bool spent)
    {
        if (target != null && sigils.TryGetValue(target, out Sigil s) && s != null)
        {
            s.End(spent);
        }
    }

    /// <summary>
    /// Particle systems built in code with the shared glow material. Each builder returns without
    /// drawing when that material is unavailable.
    /// </summary>
    private static class Particles
    {
        /// <summary>
        /// Creates a one-shot, world-space, shadowless system that destroys itself after 2.5 s,
        /// longer than any burst's duration plus lifetime here.
        /// </summary>
        private static ParticleSystem Make(string name, Vector3 at, Material mat, int max, Quaternion rot)
        {
            GameObject go = new GameObject(name);
            go.transform.SetPositionAndRotation(at, rot);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared straight after creation, because Unity rejects changes to
            // main.duration while a system is playing. Burst starts it later.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.duration = 0.1f;
            m.playOnAwake = false;
            m.maxParticles = max;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            Renderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            UnityEngine.Object.Destroy(go, 2.5f);
            return ps;
        }

        /// <summary>
        /// White colour keys keep the start colour. Alpha rises from 0 to a0 at 15% of the
        /// lifetime, then falls back to 0.
        /// </summary>
        private static Gradient Fade(float a0)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(a0, 0.15f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        /// <summary>
        /// Turns off continuous emission and emits a single burst of n particles, at least 1, when
        /// the system starts.
        /// </summary>
        private static void Burst(ParticleSystem ps, int n)
        {
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Max(1, n)) });
            ps.Play();
        }

        /// <summary>
        /// Soft wisps spawned in a 0.25 m sphere with random spin. Slight negative gravity drifts
        /// them upward while they grow from 0.7 to 1.6 of their start size.
        /// </summary>
        public static void Wisps(Vector3 at, Color col, int n, float rise, float size)
        {
            Material mat = InfusionLook.Glow();
            if (mat == null)
            {
                return;
            }
            ParticleSystem ps = Make("PT_PhantomWisp", at, mat, n,
                Quaternion.LookRotation(Vector3.up));
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.2f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(rise * 0.4f, rise);
            m.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size * 1.2f);
            // 6.2831855 is 2π radians, so every start rotation is possible.
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(col.r, col.g, col.b, 1f));
            m.gravityModifier = -0.05f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.25f;
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.6f));
            ParticleSystem.ColorOverLifetimeModule col0 = ps.colorOverLifetime;
            col0.enabled = true;
            col0.color = new ParticleSystem.MinMaxGradient(Fade(0.32f));
            ParticleSystem.NoiseModule nz = ps.noise;
            nz.enabled = true;
            nz.strength = 0.35f;
            nz.frequency = 0.8f;
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            Burst(ps, n);
        }

        /// <summary>
        /// Embers in a 60° cone along aim, stretched by velocity and lifted by negative gravity,
        /// followed by a flash in the deep colour at the hit point.
        /// </summary>
        public static void Embers(Vector3 at, Color col, Color deep, int n, Vector3 aim)
        {
            Material mat = InfusionLook.Glow();
            if (mat == null)
            {
                return;
            }
            ParticleSystem ps = Make("PT_PhantomEmber", at, mat, n,
                Quaternion.LookRotation(aim.sqrMagnitude > 0.0001f ? aim : Vector3.up));
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.0f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3.6f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.105f);
            m.startColor = new ParticleSystem.MinMaxGradient(col, deep);
            m.gravityModifier = -0.25f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 60f;
            sh.radius = 0.08f;
            ParticleSystem.ColorOverLifetimeModule col0 = ps.colorOverLifetime;
            col0.enabled = true;
            col0.color = new ParticleSystem.MinMaxGradient(Fade(1.0f));
            ParticleSystem.NoiseModule nz = ps.noise;
            nz.enabled = true;
            nz.strength = 0.6f;
            nz.frequency = 1.5f;
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.06f;
            r.lengthScale = 2.0f;
            Burst(ps, n);
            Core(at, deep, 0.6f, 0.55f);
        }

        /// <summary>
        /// Shards in a 70° cone along aim that fall under positive gravity. They are followed by a
        /// cold core flash and four pale wisps.
        /// </summary>
        public static void Shards(Vector3 at, Color col, Color pale, int n, Vector3 aim)
        {
            Material mat = InfusionLook.Glow();
            if (mat == null)
            {
                return;
            }
            ParticleSystem ps = Make("PT_PhantomShard", at, mat, n,
                Quaternion.LookRotation(aim.sqrMagnitude > 0.0001f ? aim : Vector3.up));
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.8f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(2.0f, 4.2f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.075f, 0.135f);
            m.startColor = new ParticleSystem.MinMaxGradient(col, pale);
            m.gravityModifier = 0.9f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 70f;
            sh.radius = 0.06f;
            ParticleSystem.ColorOverLifetimeModule col0 = ps.colorOverLifetime;
            col0.enabled = true;
            col0.color = new ParticleSystem.MinMaxGradient(Fade(1.0f));
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.04f;
            r.lengthScale = 3.2f;
            Burst(ps, n);
            Core(at, col, 0.55f, 0.45f);
            Wisps(at, pale, 4, 0.3f, 0.3f);
        }

        /// <summary>
        /// One particle that stays still and shrinks to 30% of its size over 0.3 s, used as a flash
        /// at the hit point.
        /// </summary>
        private static void Core(Vector3 at, Color col, float size, float alpha)
        {
            Material mat = InfusionLook.Glow();
            if (mat == null)
            {
                return;
            }
            ParticleSystem ps = Make("PT_PhantomCore", at, mat, 1, Quaternion.identity);
            ParticleSystem.MainModule m = ps.main;
            m.startLifetime = 0.30f;
            m.startSpeed = 0f;
            m.startSize = size;
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(col.r, col.g, col.b, alpha));
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            ParticleSystem.ColorOverLifetimeModule col0 = ps.colorOverLifetime;
            col0.enabled = true;
            col0.color = new ParticleSystem.MinMaxGradient(Fade(1f));
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = false;
            Burst(ps, 1);
        }

        /// <summary>
        /// Unlike Make, this system loops and is parented to the sigil. Its world-space simulation
        /// leaves emitted particles behind as the sigil moves. At 9 per second with lifetimes up to
        /// 1.3 s, about 12 exist at once, under the cap of 24. Returns null without a material or a
        /// transform.
        /// </summary>
        public static ParticleSystem Trickle(Transform on, Color col)
        {
            Material mat = InfusionLook.Glow();
            if (mat == null || on == null)
            {
                return null;
            }
            GameObject go = new GameObject("PT_PhantomMarkWisps");
            go.transform.SetParent(on, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.playOnAwake = false;
            m.maxParticles = 24;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.3f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.22f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(col.r, col.g, col.b, 1f));
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 9f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.12f;
            ParticleSystem.ColorOverLifetimeModule col0 = ps.colorOverLifetime;
            col0.enabled = true;
            col0.color = new ParticleSystem.MinMaxGradient(Fade(0.3f));
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }
    }

    /// <summary>
    /// Animates a weapon model hovering and spinning above a marked character. It fades in, pulses
    /// near expiry, and on ending either dives into the target (spent) or shrinks away.
    /// </summary>
    private sealed class Sigil : MonoBehaviour
    {
        private Character target;
        /// <summary>
        /// until is when the mark lapses unless renewed; born anchors the spin, bob and fade-in.
        /// </summary>
        private float until, born;
        private bool spent;
        private int el;
        private float size = 0.5f;
        /// <summary>
        /// The model's local blade axis, taken from a Tip child when one exists and is not at the
        /// origin.
        /// </summary>
        private Vector3 blade = Vector3.up;
        /// <summary>
        /// Parallel lists: each distinct material and the alpha it had when the sigil began.
        /// </summary>
        private readonly List<Material> mats = new List<Material>();
        private readonly List<float> alpha = new List<float>();
        private Light glow;
        private ParticleSystem wisps;
        /// <summary>
        /// -1 while live; set to the time ending began.
        /// </summary>
        private float endAt = -1f;

        public bool Ending => endAt >= 0f;

        public void Begin(Character t, int element, float seconds)
        {
            target = t;
            born = Time.time;
            until = Time.time + seconds;
            el = element;

            Transform tip = transform.Find("Tip");
            if (tip != null && tip.localPosition.sqrMagnitude > 0.0001f)
            {
                blade = tip.localPosition;
            }
            // Scales the blade to about 0.75 units long. A tip 1.5 units out gives 0.5, and one
            // 0.2 units out gives 3.75, clamped to 2.5.
            size = Mathf.Clamp(0.75f / Mathf.Max(0.05f, blade.magnitude), 0.1f, 2.5f);

            // Collects each distinct shared material once, with its original alpha, and turns off
            // shadows on every mesh renderer.
            foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m != null && !mats.Contains(m))
                    {
                        mats.Add(m);
                        alpha.Add(ColourOf(m).a);
                    }
                }
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            Transform halo = transform.Find("Halo");
            if (halo != null)
            {
                halo.gameObject.SetActive(false);
            }
            // The model's first Light becomes the glow, with range 1.6. Its intensity starts at 0,
            // and Paint drives it afterwards.
            glow = GetComponentInChildren<Light>(true);
            if (glow != null)
            {
                glow.enabled = true;
                glow.range = 1.6f;
                glow.intensity = 0f;
            }
            wisps = Particles.Trickle(transform, Colour[Mathf.Clamp(el, 0, Elements - 1)]);
            // Paints fully transparent, then runs one Step, so the model is placed over the target
            // before its first Update.
            Paint(0f);
            Step();
        }

        /// <summary>
        /// Ignored once ending has started, so a renew cannot revive a fading mark.
        /// </summary>
        public void Renew(float seconds, int element)
        {
            if (endAt > 0f)
            {
                return;
            }
            until = Time.time + seconds;
            el = element;
        }

        /// <summary>
        /// Only the first call counts; later calls keep the original spent flag and start time.
        /// </summary>
        public void End(bool wasSpent)
        {
            if (endAt > 0f)
            {
                return;
            }
            spent = wasSpent;
            endAt = Time.time;
        }

        /// <summary>
        /// Prefers _TintColor, then _Color, and falls back to opaque white.
        /// </summary>
        private static Color ColourOf(Material m)
        {
            return m.HasProperty("_TintColor") ? m.GetColor("_TintColor")
                : m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
        }

        /// <summary>
        /// Materials that started at alpha 0.3 or more take the palette body colour, fainter ones
        /// the element colour at 55%. Alpha is the original alpha × a × 0.9, clamped to 0..1, so
        /// 0.8 at a = 1 gives 0.72. The glow follows at 0.55 × a.
        /// </summary>
        private void Paint(float a)
        {
            Color col = Colour[Mathf.Clamp(el, 0, Elements - 1)];
            Color blade = PhantomGhosts.PaletteBody(GhostPalette(el));
            for (int i = 0; i < mats.Count; i++)
            {
                Color m = alpha[i] >= 0.3f ? blade : col * 0.55f;
                Color c = new Color(m.r, m.g, m.b, Mathf.Clamp01(alpha[i] * a * 0.9f));
                if (mats[i].HasProperty("_TintColor"))
                {
                    mats[i].SetColor("_TintColor", c);
                }
                else if (mats[i].HasProperty("_Color"))
                {
                    mats[i].color = c;
                }
            }
            if (glow != null)
            {
                glow.color = col;
                glow.intensity = 0.55f * Mathf.Clamp01(a);
            }
        }

        private void Update()
        {
            Step();
        }

        private void Step()
        {
            float t = Time.time;
            // Ends the mark unspent when the target is gone or dead, or 0.5 s after until without
            // a renewal.
            if (target == null || target.IsDead() || (endAt < 0f && t > until + 0.5f))
            {
                if (endAt < 0f)
                {
                    endAt = t;
                    spent = false;
                }
            }

            // Without a target, the sigil keeps near its current spot, because top is its own
            // position lowered by 0.6 before the 0.55 lift.
            Vector3 top = target != null ? target.GetTopPoint() : transform.position - Vector3.up * 0.6f;
            float bob = Mathf.Sin((t - born) * 3.2f) * 0.05f;
            Vector3 pos = top + Vector3.up * (0.55f + bob);
            // lay turns the blade axis to point down; spin then rotates it about world up at 80°
            // per second.
            Quaternion spin = Quaternion.AngleAxis((t - born) * 80f, Vector3.up);
            Quaternion lay = Quaternion.FromToRotation(blade.normalized, Vector3.down);

            // Ease-out fade-in over 0.2 s: at 0.1 s the linear value 0.5 becomes 1 − 0.25 = 0.75.
            float surge = Mathf.Clamp01((t - born) / 0.2f);
            surge = 1f - (1f - surge) * (1f - surge);

            if (endAt >= 0f)
            {
                const float len = 0.30f;
                // A spent mark finishes in 0.16 s, any other in 0.3 s. gone runs from 0 to 1 over
                // that time.
                float gone = Mathf.Clamp01((t - endAt) / (spent ? 0.16f : len));
                if (wisps != null && wisps.isEmitting)
                {
                    wisps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                if (gone >= 1f)
                {
                    Destroy(gameObject);
                    return;
                }
                // A spent sigil dives toward the target's centre, eased by gone², and brightens up
                // to 1.4 times. An unspent one shrinks to half size and fades out.
                if (spent)
                {
                    pos = Vector3.Lerp(pos, target != null ? target.GetCenterPoint()
                        : pos - Vector3.up * 0.8f, gone * gone);
                }
                transform.SetPositionAndRotation(pos, spin * lay);
                transform.localScale = Vector3.one * size
                    * (spent ? 1f : 1f - 0.5f * gone);
                Paint(spent ? 1f + 0.4f * gone : 1f - gone);
                return;
            }

            // During the last 2 s, alpha pulses between 0.55 and 1.
            float fade = until - t < 2f ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(t * 9f)) : 1f;
            transform.SetPositionAndRotation(pos, spin * lay);
            transform.localScale = Vector3.one * size * Mathf.Lerp(0.3f, 1f, surge);
            Paint(fade * surge);
        }

        private void OnDestroy()
        {
            // The object cast bypasses Unity's null check, so the key can still be removed after
            // the target was destroyed. The entry is removed only if it still points at this
            // sigil.
            if ((object)target != null && sigils.TryGetValue(target, out Sigil s) && s == this)
            {
                sigils.Remove(target);
            }
            // Destroys every material collected in Begin.
            foreach (Material m in mats)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
        }
    }

    /// <summary>
    /// After the local player spawns on a client with graphics, registers the RPCs and preloads one
    /// sound per cue and element, along with the glow material.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class Prewarm
    {
        private static bool Prepare() => true;

        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Env.Headless)
            {
                return;
            }
            Register();
            try
            {
                List<GameObject> done = new();
                // Mirrors Show's choice: the first asset that resolves for each cue and element,
                // with duplicates removed.
                for (int ict = 0; ict < (int)Cue.Count; ict++)
                {
                    for (int e = 0; e < Elements; e++)
                    {
                        foreach (string asset in Sound((Cue)ict, e))
                        {
                            GameObject fx = WaveFx.Resolve(asset);
                            if (fx == null)
                            {
                                continue;
                            }
                            if (!done.Contains(fx))
                            {
                                done.Add(fx);
                            }
                            break;
                        }
                    }
                }
                Fx.Prewarm(done);
                InfusionLook.Glow();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[PhantomAscFx] prewarm: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Clears the registration marker when a ZNet wakes, so the next Register call registers on the
    /// new routed RPC instance.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class HookNet
    {
        private static bool Prepare() => true;

        private static void Postfix()
        {
            registered = null;
        }
    }

    /// <summary>
    /// Clears the registration marker at game start and registers at once.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    private static class HookGame
    {
        private static bool Prepare() => true;

        private static void Postfix()
        {
            registered = null;
            Register();
        }
    }

    /// <summary>
    /// Destroys every sigil before the network shuts down and empties the map.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    private static class ExitWorld
    {
        private static bool Prepare() => true;

        private static void Prefix()
        {
            // Iterates a snapshot of the values, so the loop does not run over the dictionary it
            // then clears.
            foreach (Sigil s in new List<Sigil>(sigils.Values))
            {
                if (s != null)
                {
                    UnityEngine.Object.Destroy(s.gameObject);
                }
            }
            sigils.Clear();
        }
    }

    /// <summary>
    /// Carries the current cue's seen set and the shade colour through Show's helper methods.
    /// </summary>
    private struct Look
    {
        public HashSet<string> seen;
        public Color shade;
    }

    /// <summary>
    /// Cue values travel over the network as ints and feed array sizes and throttle keys, so peers
    /// must share this order, and Count must stay last.
    /// </summary>
    public enum Cue
    {
        FireImpact,
        ColdImpact,
        ReturnReady,
        ReturnStrike,
        Presence,
        MarkSet,
        MarkSpend,
        Step,
        ShadeImpact,
        StrikeFire,
        StrikeFrost,
        StrikeShade,
        Count
    }
}
