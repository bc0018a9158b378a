using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters.Halls;

/// <summary>One prop: a chest, a rack, a vein, the core, a door, a pedestal,
/// a sign. Hoverable gives it a name and a prompt, Interactable makes it
/// answer the key, IDestructible makes a hit run its code. The prop holds a
/// reference to the run - everything it does is asked of that.</summary>
public class HallsProp : MonoBehaviour, Hoverable, Interactable, IDestructible
{
    public HallsRun Run;
    public PropKind Kind;
    public int Node;
    /// <summary>Room or pillar / seal / corner index, depending on kind.</summary>
    public int Idx;
    public int Ref = -1;
    public bool StartHall;     // the chosen start node

    /// <summary>The model - hidden when spent.</summary>
    public GameObject Body;
    /// <summary>The floor mark that says "here".</summary>
    public GameObject Mark;
    /// <summary>The assembled model, when the node is a set of pieces rather
    /// than one file. Null for anything that is still a single GameObject.</summary>
    public PropSet Set;
    public Light Glow;
    public bool Hidden;
    /// <summary>The plate's theme, or None.</summary>
    public HallsVault.Theme VaultTheme;

    internal static int PieceLayer => LayerMask.NameToLayer("piece");

    /// <summary>Make a prop. Looks is a list of prefab names - the first that
    /// the game knows is the body. When none of them exist, a grey block of
    /// `box` stands in and the log says so, so it is visible which thing still
    /// needs modelling. A prop that passes an empty box gets no collider of
    /// its own.</summary>
    public static HallsProp Make(HallsRun run, Transform parent, PropKind kind, int node, int idx, Vector3 local, float yaw, string[] looks, Vector3 box, float scale = 1f)
    {
        GameObject go = new GameObject("PT_Halls_" + kind + idx);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

        HallsProp prop = go.AddComponent<HallsProp>();
        prop.Run = run;
        prop.Kind = kind;
        prop.Node = node;
        prop.Idx = idx;

        GameObject body = null;
        if (looks != null)
            foreach (string look in looks) {
                // "=name" - an assembled shape, not a file.
                if (look.Length > 1 && look[0] == '=') {
                    PropSet assembled = PropSet.Build(look.Substring(1), go.transform, Vector3.zero, Quaternion.identity, scale, null, null);
                    // A shape that fails to build falls through to the next look.
                    if (assembled == null) continue;
                    // One collider, on the prop's own box, not one per piece.
                    foreach (Collider stray in assembled.GetComponents<Collider>()) Object.Destroy(stray);
                    // Chests start with the lid shown closed.
                    if (kind == PropKind.Chest) assembled.Show("open", false);
                    // A breakable stands with its foot on the floor.
                    if (kind == PropKind.Breakable) assembled.CenterOnRoot("intact");
                    prop.Set = assembled;
                    body = assembled.gameObject;
                    break;
                }
                body = Decor.Local(look, go.transform, Vector3.zero, Quaternion.identity, Vector3.one * scale);
                // The first look the game knows wins; later ones are not tried.
                if (body != null) { Gut(body); break; }
            }

        // Doors, exits, backs and portals get a HallsDoor look instead of a grey block.
        bool thing = kind == PropKind.Door || kind == PropKind.Exit || kind == PropKind.Back || kind == PropKind.Portal;
        // Gates and levers never get a grey block either; their looks come from other components.
        if (body == null && box != Vector3.zero && !thing && kind != PropKind.Gate && kind != PropKind.Lever) {
            body = Block(go.transform, box, Tint(kind));
            LogOnce.Say("[Чертоги] реквизит", $"{kind}: нет модели ({(looks == null ? "не задана" : string.Join(", ", looks))}) - серый блок", true);
        }

        if (thing) {
            HallsDoor door = go.AddComponent<HallsDoor>();
            door.Fill = kind != PropKind.Portal;
            door.Kind = kind == PropKind.Back ? HallsDoor.Look.WayBack : kind == PropKind.Exit ? HallsDoor.Look.WayOn : HallsDoor.Look.Plain;
            door.Tint = kind == PropKind.Back ? new Color(0.55f, 0.65f, 0.8f) : kind == PropKind.Exit ? new Color(1f, 0.75f, 0.35f) : kind == PropKind.Portal ? new Color(0.6f, 0.9f, 0.35f) : new Color(0.45f, 0.7f, 1f);
        }
        // The props the theme already lights: the worked pillar, the core, the
        // pedestal, the line.
        if (kind == PropKind.Monolith || kind == PropKind.Core || kind == PropKind.Altar || kind == PropKind.Oath || kind == PropKind.Shrine || kind == PropKind.Seal || kind == PropKind.Conductor)
            HallsLight.Calm(body);

        prop.Body = body;

        // A zero box means no collider and the prop stays on its parent's layer.
        if (box != Vector3.zero) {
            BoxCollider col = go.AddComponent<BoxCollider>();
            col.size = box;
            // The box sits on the floor: a 2 m tall box gets its centre at 1 m.
            col.center = new Vector3(0f, box.y / 2f, 0f);
            go.layer = PieceLayer;
        }
        return prop;
    }

    /// <summary>A model borrowed from the game brings parts the run must not
    /// use: a fireplace's behaviour, a bed, a sign, a portal.</summary>
    internal static void Gut(GameObject go)
    {
        foreach (Fireplace fp in go.GetComponentsInChildren<Fireplace>(true)) {
            // Fire objects are forced on so a borrowed fireplace looks lit without running.
            if (fp.m_enabledObject != null) fp.m_enabledObject.SetActive(true);
            if (fp.m_enabledObjectHigh != null) fp.m_enabledObjectHigh.SetActive(true);
            // The player base marker is turned off so a borrowed fire does not count as a base.
            if (fp.m_playerBaseObject != null) fp.m_playerBaseObject.SetActive(false);
        }
        foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true)) {
            if (mb == null) continue;
            if (mb is Fireplace or Door or Bed or Sign or ItemStand or Trader or Talker or Teleport or TeleportWorld or Vegvisir or RuneStone)
                Object.DestroyImmediate(mb);
        }
    }

    internal static Material Mat(string name, Color c)
    {
        Shader sh = GameShaders.Find("Sprites/Default", "Particles/Standard Unlit", "Unlit/Color");
        // With no shader found there is no material, and callers keep the default.
        if (sh == null) return null;
        Material m = new Material(sh) { name = name, color = c };
        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        return m;
    }

    private static Color Tint(PropKind k)
    {
        // The door and the exit share one black.
        switch (k) {
            case PropKind.Door:
            case PropKind.Exit: return new Color(0.01f, 0.012f, 0.02f);
            case PropKind.Seal:
            case PropKind.Conductor: return new Color(0.35f, 0.55f, 0.75f);
            case PropKind.Bowl: return new Color(0.3f, 0.26f, 0.2f);
            case PropKind.Plate: return new Color(0.28f, 0.27f, 0.25f);
            case PropKind.Mine: return new Color(0.45f, 0.18f, 0.08f);
            default: return new Color(0.4f, 0.36f, 0.3f);
        }
    }

    /// <summary>A plain block standing in for a thing that has no shape yet.</summary>
    internal static GameObject Block(Transform parent, Vector3 size, Color c)
    {
        GameObject b = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The block carries no collider; the prop's own box is the one that gets hit.
        Object.Destroy(b.GetComponent<Collider>());
        b.transform.SetParent(parent, false);
        b.transform.localPosition = new Vector3(0f, size.y / 2f, 0f);
        b.transform.localScale = size;
        MeshRenderer mr = b.GetComponent<MeshRenderer>();
        if (mr != null) {
            Material m = Mat("PT halls block", c);
            if (m != null) mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        return b;
    }

    /// <summary>A soft point of light.</summary>
    public Light AddGlow(Color c, float range, float intensity, float y = 1.2f)
    {
        GameObject go = new GameObject("glow");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0f, y, 0f);
        Glow = go.AddComponent<Light>();
        Glow.type = LightType.Point;
        Glow.color = c;
        Glow.range = range;
        Glow.intensity = intensity;
        Glow.shadows = LightShadows.None;      // a shadow map is a texture nobody reads
        return HallsLight.Cap(Glow);
    }

    public bool Spent => spent;
    private bool spent;
    private int shown = -1;

    public void Refresh()
    {
        if (Run == null || !Run.Valid) return;
        // The state the prop shows, read first.
        int shown = 0;
        switch (Kind) {
            // Each pickable prop reads its own bit, numbered by Idx, in the node's mask for its
            // kind; a set bit means taken.
            case PropKind.Chest: shown = Run.Bit(Run.R("chm", Node), Idx) ? 1 : 0; break;
            case PropKind.Rack: shown = Run.Bit(Run.R("rkm", Node), Idx) ? 1 : 0; break;
            case PropKind.Breakable: shown = Run.Bit(Run.R("brkm", Node), Idx) ? 1 : 0; break;
            case PropKind.Vein: shown = Run.Bit(Run.R("vnm", Node), Idx) ? 1 : 0; break;
            case PropKind.Seal: shown = Run.SealState(Idx); break;
            case PropKind.Bowl: shown = Run.BowlFill(Idx); break;
            case PropKind.Brazier: shown = Run.BrazierLit(Idx) ? 1 : 0; break;
            case PropKind.Exit: shown = Run.ExitOpen ? 1 : 0; break;
            case PropKind.Gate: shown = Run.GateOpen(Idx) ? 1 : 0; break;
            // A lever shows the gate it points at through Ref, not its own Idx; Ref stays -1 when
            // never set.
            case PropKind.Lever: shown = Run.GateOpen(Ref) ? 1 : 0; break;    // does it show its gate?
            // Outside phase 1 every altar shows lit.
            case PropKind.Altar: shown = Run.AltarLit(Idx) || Run.Phase != 1 ? 1 : 0; break;
            case PropKind.Core: shown = Run.SealState(Idx); break;
            // Charge 0-60 becomes steps 0-5, e.g. 36 charge gives floor(36/60*5) = 3; charge past
            // 60 gives steps above 5.
            case PropKind.Monolith: shown = Mathf.FloorToInt(Run.MonolithCharge / 60f * 5f); break;
            case PropKind.Pedestal: shown = Run.Phase != 1 ? 1 : 0; break;
        }
        // Unchanged state does nothing, so Refresh can be called every frame; shown starts at -1
        // so the first call always applies.
        if (shown == this.shown) return;
        // The first apply of a loaded run shows the state without animating or playing effects, so
        // a chest opened earlier does not puff smoke again on load.
        bool first = this.shown < 0;
        this.shown = shown;

        // An assembled prop carries its own states: a bowl filled or not, a
        // brazier cold or burning. Without a set the switches below work on
        // its Body.
        if (Set != null) switch (Kind) {
            case PropKind.Chest: break;
            case PropKind.Rack: break;
            case PropKind.Breakable:
                // Breakables with a set leave here: the set swaps to its broken look instead of
                // the Body being hidden, so the shared spent block below must not run for them.
                spent = shown == 1;
                Set.Show(spent ? "broken" : "intact", !first);
                // The colliders go with it.
                foreach (Collider c in GetComponents<Collider>()) c.enabled = !spent;
                if (spent && !first) HallsRun.Fx("vfx_barrle_destroyed", transform.position + Vector3.up * 0.4f);
                return;
            case PropKind.Seal:
                Set.Show(shown == 2 ? "broken" : shown == 1 ? "damaged" : "intact", !first);
                if (Glow != null) { Glow.enabled = shown < 2; Glow.color = shown == 0 ? new Color(0.4f, 0.6f, 1f) : new Color(1f, 0.55f, 0.25f); Glow.intensity = shown == 1 ? 2.6f : shown == 3 ? 0.4f : 1.4f; }
                if (shown == 2 && !first) HallsRun.Fx("vfx_RockDestroyed", transform.position + Vector3.up);
                // Seal states 0 and 1 keep the glow on, 2 turns it off; 0 is blue, anything else
                // orange; intensity 2.6 for a cracked seal, 0.4 for state 3, 1.4 otherwise.
                foreach (Collider c in GetComponents<Collider>()) c.enabled = shown < 2;    // the seal stops being hit the moment it falls
                return;
            case PropKind.Bowl:
                Set.Show(shown > 0 ? "full" : "empty", !first);
                break;
            case PropKind.Brazier:
                Set.Show(shown == 1 ? "lit" : "unlit", !first);
                break;
            case PropKind.Pedestal:
                Set.Show(shown == 1 ? "full" : "empty", !first);
                break;
        }

        switch (Kind) {
            case PropKind.Chest:
            case PropKind.Rack:
            case PropKind.Breakable:
            case PropKind.Vein:
                spent = shown == 1;
                if (Body != null) Body.SetActive(!spent);
                foreach (Collider c in GetComponents<Collider>()) c.enabled = !spent;
                // A rack's items are children named "item" and hide with it.
                if (Kind == PropKind.Rack) foreach (Transform t in transform) if (t.name == "item") t.gameObject.SetActive(!spent);
                if (Kind == PropKind.Chest && spent && !first) HallsRun.Fx("vfx_corpse_destruction_small", transform.position + Vector3.up * 0.5f);
                break;

            case PropKind.Seal:
                if (Glow != null) { Glow.enabled = shown < 2; Glow.color = shown == 0 ? new Color(0.4f, 0.6f, 1f) : new Color(1f, 0.55f, 0.25f); Glow.intensity = shown == 1 ? 2.6f : shown == 3 ? 0.4f : 1.4f; }
                // A fallen seal without a set is squashed to 35% height rather than hidden.
                if (Body != null) Body.transform.localScale = shown == 2 ? new Vector3(1f, 0.35f, 1f) : Vector3.one;
                if (shown == 2 && !first) HallsRun.Fx("vfx_RockDestroyed", transform.position + Vector3.up);
                break;
            case PropKind.Bowl:
                if (Glow != null) { Glow.enabled = shown > 0; Glow.intensity = 0.6f + shown * 0.9f; }
                break;
            case PropKind.Brazier: {
                if (Glow != null) Glow.enabled = shown == 1;
                if (shown == 1) {
                    HallsRun.Fx("sfx_FireAddFuel", transform.position);
                    // Each switch to lit adds a new flame child; it is never removed when the
                    // brazier goes cold.
                    GameObject flame = Decor.Local("fx_CinderFire_Burn", transform,
                        new Vector3(0f, 1.1f, 0f), Quaternion.identity, Vector3.one * 0.7f);
                    if (flame != null) flame.name = "fire";
                }
                break;
            }
            case PropKind.Altar:
                if (Glow != null) { Glow.intensity = shown == 1 ? 1.3f : 0.25f; Glow.range = shown == 1 ? 9f : 3f; }
                break;
            case PropKind.Core:
                if (Glow != null) Glow.enabled = shown < 2;
                if (shown == 2) {
                    // It falls: the mist goes out with it, the stone goes flat.
                    foreach (Transform t in transform) if (t.name == "mist") t.gameObject.SetActive(false);
                    if (Body != null) Body.transform.localScale = new Vector3(1f, 0.3f, 1f);
                }
                break;
            case PropKind.Monolith:
                if (Glow != null) { Glow.intensity = 0.8f + shown * 0.1f; Glow.range = 6f + shown * 1.5f; }
                break;
            case PropKind.Gate:
                // Gates and levers animate only after the first apply, through their own look
                // components when present.
                GetComponent<HallsGateLeaf>()?.Show(shown == 1, !first);
                break;
            case PropKind.Lever:
                GetComponent<HallsLeverLook>()?.Show(shown == 1, !first);
                if (Glow != null) Glow.enabled = shown == 0;
                break;
            case PropKind.Exit:
                GetComponent<HallsDoor>()?.SetOpen(shown == 1);
                if (Glow != null) { Glow.enabled = true; Glow.color = shown == 1 ? new Color(1f, 0.82f, 0.45f) : new Color(0.5f, 0.15f, 0.12f); }
                break;
        }
    }

    /// <summary>The verb a prop says its prompt in. $KEY_Use is the key the
    /// player has actually bound to "Use".</summary>
    private static string Use(string what) => "\n[<color=yellow><b>$KEY_Use</b></color>] " + what;

    public float GetHoverOffset() => 0f;
    // The breakables show no name: they are the dungeon's furniture, to be
    // seen and passed.
    public string GetHoverName() => Kind == PropKind.Breakable ? "" : HallsUI.PropName(this);
    public string GetHoverText()
    {
        if (Run == null || !Run.Valid) return "";
        if (Kind == PropKind.Breakable) return "";
        // A hidden prop only speaks up within 2.5 m of the local player.
        if (Hidden && Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > 2.5f) return "";
        return Localization.instance.Localize(HallsUI.PropHover(this));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        // Holding the key does not repeat the use, and only the local player can act.
        if (hold || player == null || player != Player.m_localPlayer || Run == null || !Run.Valid) return false;
        return HallsUse.Interact(this, player, alt);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // Breakables, veins and the seals answer a hit the way the game's own rocks
    // do: the prop takes the hit on its collider, HallsUse.Hit breaks it when
    // the swing says so.
    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        // A spent prop and the vault plate ignore hits; Run may be invalid here, unlike in
        // Interact.
        if (hit == null || Run == null || spent || Kind == PropKind.Vault) return;
        // The cracked look shows for any hit, from anyone, before the attacker check, so other
        // players' swings also mark it.
        if (Set != null && Kind == PropKind.Breakable && Set.State == "intact") Set.Show("damaged", true);
        Player local = Player.m_localPlayer;
        Character attacker = hit.GetAttacker();
        // Only the local player's hits change the run.
        if (local == null || attacker != local) return;
        HallsUse.Hit(this, local, hit);
    }

    internal static string UseLine(string what) => Use(what);

    /// <summary>The first assembled prop of a kind close to a spot runs a
    /// sequence of states, each shown once its time since the start has
    /// passed.</summary>
    public static void Pulse(PropKind kind, Vector3 at, params (string, float)[] steps)
    {
        // Searches every prop in the scene, so this is meant for rare calls; the first match
        // within 0.5 m (0.25 squared) wins.
        foreach (HallsProp p in FindObjectsByType<HallsProp>(FindObjectsSortMode.None))
            if (p.Kind == kind && p.Set != null && (p.transform.position - at).sqrMagnitude <= 0.25f) {
                // A new pulse cancels one already running on the same prop.
                p.StopAllCoroutines();
                p.StartCoroutine(p.Steps(steps));
                return;
            }
    }

    private System.Collections.IEnumerator Steps((string, float)[] steps)
    {
        float t0 = Time.time;
        foreach ((string state, float after) in steps) {
            while (Time.time - t0 < after) yield return null;
            if (Set != null) Set.Show(state, true);
        }
    }
}

/// <summary>A flat glowing ring on the floor that grows and fades away.</summary>
public class HallsMark : MonoBehaviour {
    /// <summary>World-space ring on top of a spot. Flat, glowing, carries no
    /// state - what happens on it is the prop's own code.</summary>
    public static HallsMark Show(Vector3 at, float r, Color c, float life)
    {
        // On top of whatever is under the spot: a plate on stone would sink into it.
        RaycastHit hit;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        // Casts from 1.5 m above down 4 m, ignoring triggers; with no hit the ring sits at the
        // given spot.
        Vector3 on = Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out hit, 4f, mask, QueryTriggerInteraction.Ignore)
            ? hit.point : at;

        GameObject go = new GameObject("PT_HallsMark");
        // Lifted 5 cm so it does not flicker against the floor.
        go.transform.position = on + Vector3.up * 0.05f;
        // Turned flat, so the ring's local X and Y lie on the floor.
        go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        HallsMark mark = go.AddComponent<HallsMark>();
        mark.born = Time.time;
        // Life is at least 0.2 s, which also keeps the division in Update off zero.
        mark.life = Mathf.Max(0.2f, life);
        mark.radius = r;
        mark.colour = c;
        mark.outer = Line(go.transform, c, 0.09f);
        mark.inner = Line(go.transform, new Color(c.r, c.g, c.b, 0.45f), 0.05f);
        mark.Draw(1f);
        // Destroyed a little after the fade ends, so the last frame is seen at zero alpha.
        Object.Destroy(go, mark.life + 0.15f);
        return mark;
    }

    /// <summary>Material per colour, made once.</summary>
    private static readonly Dictionary<Color, Material> mats = new();

    private static LineRenderer Line(Transform t, Color c, float w)
    {
        GameObject go = new GameObject("ring");
        go.transform.SetParent(t, false);
        LineRenderer lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = false;
        lr.loop = true;
        lr.positionCount = segments;
        lr.startWidth = lr.endWidth = w;
        lr.alignment = LineAlignment.TransformZ;
        // Materials are kept per colour; a destroyed one is made again.
        if (!mats.TryGetValue(c, out Material m) || m == null) mats[c] = m = HallsProp.Mat("PT halls mark", c);
        lr.sharedMaterial = m;
        lr.startColor = lr.endColor = c;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        return lr;
    }

    private const int segments = 40;
    private LineRenderer outer;
    private LineRenderer inner;
    private float born;
    private float life;
    private float radius;
    private Color colour;

    private void Draw(float k)
    {
        for (int i = 0; i < segments; i++) {
            float a = i * Mathf.PI * 2f / segments;
            outer.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0f));
            // The inner ring grows to k of the radius and sits 2 cm off the outer one so they do
            // not overlap.
            inner.SetPosition(i, new Vector3(Mathf.Cos(a) * radius * k, Mathf.Sin(a) * radius * k, -0.02f));
        }
    }

    private void Update()
    {
        float u = Mathf.Clamp01((Time.time - born) / life);
        // The inner ring grows from 15% to full size over its life.
        Draw(Mathf.Lerp(0.15f, 1f, u));
        // Full alpha until two thirds of the life, then linear to zero: at u = 0.835 the fade is
        // 0.5.
        float fade = Mathf.Clamp01((1f - u) / 0.33f);       // visible for the first two thirds
        outer.startColor = outer.endColor = new Color(colour.r, colour.g, colour.b, colour.a * fade);
        inner.startColor = inner.endColor = new Color(colour.r, colour.g, colour.b, 0.45f * fade);
    }
}
