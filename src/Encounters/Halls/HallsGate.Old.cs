/*
 * Puts doors into the Halls of Oaths into the world and handles going in and out through them. On
 * the server, a list of sites is derived once from the world seed and kept in a world key. Each
 * site's door is spawned while its zone is generated, either in place of a dungeon location or on
 * free ground. Sites that could not be filled that way are marked late, and a periodic ZoneSystem
 * hook places them beside their dungeon once the zone is loaded. On the client, pressing a door
 * sends a routed call to the server; the server finds or creates a run and replies with a position
 * and a note, and the client then teleports in. The records under GateKeyPrefix ("x_z_level" per
 * site) are shared by placement, the lost-door check and the map pins; the cached site list and
 * the last request's state are shared through static fields.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

using PassiveTree.Encounters.HallMaps;
using PassiveTree.Tokens;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// A door into the Halls of Oaths. The world keeps a few per biome, some
    /// in place of a dungeon. It opens onto a run, or onto a lobby when maps
    /// are in use. Its level is the level of the ground it stands on.
    /// </summary>
    public class HallsGate : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Name of the generated template, and the prefab name AllWith searches for to find every
        /// door ZDO in the world.
        /// </summary>
        public const string PrefabId = "PoV_HallsGate";

        /// <summary>
        /// Holds the door components loaded in this process: Awake adds each instance and OnDestroy
        /// removes it.
        /// </summary>
        internal static readonly List<HallsGate> Live = new List<HallsGate>();

        private ZNetView nview;
        /// <summary>
        /// Built once by RegisterPrefab and reused. Spawn, SpawnAt, LateEntrance and ReplaceDungeon
        /// all give up while it is null.
        /// </summary>
        private static GameObject prefab;
        /// <summary>
        /// Inactive parent kept across scene loads, so the template child never wakes; clones made
        /// from it by Instantiate are placed at the root and do wake.
        /// </summary>
        private static Transform shelf;
        /// <summary>
        /// Counts the Ticks in which Encounter.Snap returned true; failed snaps do not count.
        /// </summary>
        private int grounded;
        /// <summary>
        /// Objects made by Dress, kept so that the next Dress can destroy them before building
        /// again.
        /// </summary>
        private readonly List<GameObject> decor = new List<GameObject>();

        internal static GameObject Prefab { get { return prefab; } }
        /// <summary>
        /// Read from the int that Setup stores under ThemeKey; it is 0 cast to Theme when never
        /// set, and Meadows without a valid view.
        /// </summary>
        public Theme Theme
        {
            get
            {
                return nview != null && nview.IsValid()
                    ? (Theme)nview.GetZDO().GetInt(ThemeKey, 0)
                    : Theme.Meadows;
            }
        }
        /// <summary>
        /// Level comes from Encounter.Level on this door's view, and Tier is derived from it
        /// through HallsDefs.TierOf.
        /// </summary>
        public int Level { get { return Encounter.Level(nview); } }
        public int Tier { get { return HallsDefs.TierOf(Level); } }
        /// <summary>
        /// The site key written by Setup, falling back to Encounter.Id of the view when unset;
        /// empty without a valid view.
        /// </summary>
        public string Site
        {
            get { return nview != null && nview.IsValid() ? nview.GetZDO().GetString(SiteKey, Encounter.Id(nview)) : ""; }
        }

        /// <summary>
        /// These ZDO keys are also read on the server by LayoutOf, GateKey, FindLost, ServerRespawn
        /// and ServerEnter, which work from door ZDOs without a loaded component.
        /// </summary>
        private const string ThemeKey = "h.gtheme";
        private const string VariantKey = "h.gvar";
        private const string SiteKey = "h.gsite";

        #region Instance

        private void OnDestroy() { Live.Remove(this); }

        /// <summary>
        /// Live.Add comes before the early return, so every instance, including one without a ZDO,
        /// is matched by the Remove in OnDestroy.
        /// </summary>
        private void Awake()
        {
            Live.Add(this);
            nview = GetComponent<ZNetView>();
            // Without a ZDO there is no layer change, no decor and no ground snapping.
            if (nview == null || nview.GetZDO() == null) return;
            gameObject.layer = HallsProp.PieceLayer;
            Dress();
            // The first Tick comes after 0.5 s and then one per second until Tick cancels itself.
            InvokeRepeating("Tick", 0.5f, 1f);
        }

        /// <summary>Snap to the ground for a short while after it appears, then stop.</summary>
        private void Tick()
        {
            // The repeat stops for good once the view is invalid; nothing starts it again.
            if (nview == null || !nview.IsValid()) { CancelInvoke("Tick"); return; }
            int seat = nview.GetZDO().GetInt("h.gseat", 0);
            // When the door's "h.gseat" value is 1 or 2, it no longer snaps itself to the ground.
            if (seat == 1 || seat == 2) { CancelInvoke("Tick"); return; }
            // Six successful snaps end the ticking: if Snap succeeds every time, the sixth Tick,
            // about 5.5 s after Awake, cancels it. While Snap keeps failing, the door keeps trying
            // once a second.
            if (Encounter.Snap(nview, transform, 0.3f) && ++grounded >= 6) CancelInvoke("Tick");
        }

        /// <summary>The layout the gate wears.</summary>
        private static Layout LayoutOf(ZDO z)
        {
            // The entrance layout for the stored theme. A variant of 1 picks 'b' and any other
            // value picks 'a'. Spawn stores (zone.x + zone.y) & 1, so doors in zones with an odd
            // coordinate sum wear 'b'.
            return HallsRooms.Get(HallsRooms.Kind.Entrance,
                (Theme)z.GetInt(ThemeKey, 0), Trial.Watch, z.GetInt(VariantKey, 0) == 1 ? 'b' : 'a');
        }

        /// <summary>Where a hero who left stands, in front of their own door.</summary>
        internal static Vector3 OutsideOf(ZDO gz)
        {
            // Takes the layout's "out" anchor (default 3.2 m toward -z), adds 0.3 m up, rotates it
            // by the door's rotation and adds the door's position. An unrotated door at (100, 30,
            // 200) with the default anchor gives (100, 30.3, 196.8). ServerEnter stores this point
            // as the run's way out.
            Layout t = LayoutOf(gz);
            return gz.GetPosition() + gz.GetRotation() *
                (t.Anchor("out", new Vector3(0f, 0f, -3.2f)) + Vector3.up * 0.3f);
        }
        #endregion

        #region Leaving

        /// <summary>
        /// Sends a hero back out to a spot in the world. If the first try
        /// fails, a coroutine retries for a few seconds; once landed, a hero
        /// standing where nobody can stand is moved to a free spot nearby.
        /// </summary>
        internal static void ExitTo(Player p, Vector3 to)
        {
            // The target is raised 0.5 m. If the teleport is accepted, CheckLanding later checks
            // where the hero ended up.
            if (p.TeleportTo(to + Vector3.up * 0.5f, p.transform.rotation, true))
            {
                p.StartCoroutine(CheckLanding(p, to));
                return;
            }
            // When the teleport is refused and none is in progress, retries run in a coroutine.
            // When a teleport is already under way, nothing more is started.
            if (!p.IsTeleporting()) p.StartCoroutine(ExitLater(p, to));
        }

        /// <summary>
        /// Tries again every 0.25 s. The time check comes before each wait, so there are at most 16
        /// tries, the last at 4 s. It stops early when the hero is dead or destroyed, and after the
        /// first accepted teleport it goes on to CheckLanding.
        /// </summary>
        private static System.Collections.IEnumerator ExitLater(Player p, Vector3 to)
        {
            for (float t = 0f; ; t += 0.25f)
            {
                if (t >= 4f || p == null || p.IsDead()) yield break;
                yield return new WaitForSeconds(0.25f);
                if (p != null && p.TeleportTo(to + Vector3.up * 0.5f, p.transform.rotation, true)) break;
            }
            yield return CheckLanding(p, to);
        }

        /// <summary>
        /// Waits 0.5 s, then keeps waiting in 0.5 s steps while the hero is still teleporting or
        /// the zone under them is not loaded, for at most 60 s. It then waits one more second
        /// before Unstick. A destroyed hero ends the wait loop at once, and Unstick then returns
        /// false.
        /// </summary>
        private static System.Collections.IEnumerator CheckLanding(Player p, Vector3 to)
        {
            const float HalfMeter = 0.5f;

            yield return new WaitForSeconds(HalfMeter);
            for (float t = 0f; t < 60f; t += HalfMeter)
            {
                // A missing ZoneSystem counts as an unloaded zone, so the loop waits instead of
                // checking against nothing.
                if (p != null && (p.IsTeleporting() || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(p.transform.position))) yield return new WaitForSeconds(HalfMeter);
                else break;
            }

            yield return new WaitForSeconds(HalfMeter * 2f);
            Unstick(p, to);
        }

        /// <summary>
        /// Moves a hero who came out near the door onto a spot that cannot be
        /// stood on to a free spot nearby. True when the hero was moved.
        /// </summary>
        internal static bool Unstick(Player p, Vector3 to)
        {
            // The hero is only moved when they landed within 30 m of the intended spot
            // horizontally, and not while still above y 3000, where FreeSlot puts the runs.
            const float NotOurs = 30f;
            const float BelowGround = 3000f;

            if (p == null || p.IsDead() || p.transform.position.y > BelowGround) return false;
            if (HallsRooms.Flat(p.transform.position, to) > NotOurs) return false;
            // A hero who already stands on standable ground is left where they are.
            if (Encounter.Standable(p.transform.position)) return false;

            // The search for a free spot runs within 16 m of the intended exit, not of the hero's
            // current position.
            Vector3? spot = Encounter.StandableNear(to, 16f);
            if (spot == null)
            {
                Plugin.Log?.LogWarning($"[Чертоги] выход у {to:0}: рядом нет свободного места");
                return false;
            }
            Plugin.Log?.LogInfo($"[Чертоги] выход у {to:0}: место занято, игрок поставлен в {spot.Value:0.0}");
            // The move is done through HallsRun.Place rather than another teleport.
            HallsRun.Place(p, spot.Value);
            return true;
        }
        #endregion

        #region The building

        /// <summary>
        /// Dress runs from both Awake and Setup, so it first destroys the previous decor to avoid
        /// stacking copies.
        /// </summary>
        private void Dress()
        {
            foreach (GameObject d in decor) { if (d != null) Destroy(d); }
            decor.Clear();

            Layout t = LayoutOf(nview.GetZDO());
            Vector3 at = t.Anchor("gate", new Vector3(0, 1.4f, 0));
            // A "gate" part with both width and height above 0.1 m counts as a frame; otherwise
            // the door uses fixed sizes.
            Vector3 gap = t.SizeOf("gate", 0);

            bool framed = gap.x > 0.1f && gap.y > 0.1f;
            var col = GetComponent<BoxCollider>();
            if (col != null)
            {
                // A framed collider is 0.8 m larger than the gap and at least 1.2 m deep, centred
                // on the gate anchor. A gap of 2.4 × 3 × 0.5 gives 3.2 × 3.8 × 1.2. The unframed
                // box matches the template's default.
                if (framed) { col.size = new Vector3(gap.x + 0.8f, gap.y + 0.8f, Mathf.Max(1.2f, gap.z)); col.center = at; }
                else { col.size = new Vector3(3.2f, 3.4f, 1.2f); col.center = new Vector3(0, 1.7f, 0); }
            }
            // A dedicated server stops here: the collider is sized, but no layout parts, opening
            // or light are built.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            // Each built part goes through HallsProp.Gut and is tracked for the next rebuild.
            foreach (GameObject g in t.Build(transform, null))
            {
                HallsProp.Gut(g); decor.Add(g);
            }

            // The dark of the way in.
            GameObject opening = HallsProp.Block(transform, framed ? new Vector3(gap.x, gap.y, 0.15f) : new Vector3(2.4f, 2.8f, 0.15f),
                new Color(0.010f, 0.012f, 0.020f));
            // A 0.15 m thick, near-black slab fills the opening. When framed, it takes the gap's
            // size, sits on the anchor and turns by the gate part's yaw. Otherwise it is 2.4 ×
            // 2.8, moved 1.4 m down from the anchor and 0.05 m toward +z.
            decor.Add(opening);
            if (framed)
            {
                opening.transform.localPosition = at;
                opening.transform.localRotation = Quaternion.Euler(0f, t.RotOf("gate", 0).y, 0f);
            }
            else opening.transform.localPosition = at + new Vector3(0f, -1.4f, 0.05f);

            // Only an unframed door gets the warm point light, 2.2 m up and 0.8 m toward -z, the
            // same side as the default "out" anchor.
            if (framed) return;
            var glow = new GameObject("glow");
            glow.transform.SetParent(transform, false);
            glow.transform.localPosition = new Vector3(0f, 2.2f, -0.8f);
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point; light.color = new Color(1f, 0.78f, 0.45f); light.range = 6f; light.intensity = 1.2f;
            decor.Add(glow);
        }

        /// <summary>
        /// Only the ZDO owner writes the keys; on other peers Setup returns before redrawing. Spawn
        /// and SpawnAt call it right after Instantiate, on the peer that created the object.
        /// </summary>
        internal void Setup(Theme th, int variant, string site)
        {
            if (!nview.IsOwner()) return;
            ZDO z = nview.GetZDO();
            z.Set(ThemeKey, (int)th);
            z.Set(VariantKey, variant);
            z.Set(SiteKey, site);
            Encounter.Level(nview);
            // Redrawn after the writes so that the layout reflects the new theme and variant.
            Dress();
        }
        #endregion

        #region Talking with the door

        public float GetHoverOffset() { return 0f; }

        public string GetHoverName() { return HallsDefs.Name; }

        /// <summary>
        /// Builds two different texts: one for map mode and one for ordinary runs. Both end with
        /// Localization.Localize, which turns the $KEY_ tokens into the player's key names.
        /// </summary>
        public string GetHoverText()
        {
            if (nview == null || !nview.IsValid()) return "";
            var sb = new StringBuilder();
            int lv = Level, tier = Tier;
            if (HallMapRun.On)
            {
                sb.Append(HallsDefs.Name).Append("  <color=#9A9A9A>").Append(string.Format(L.Id("enc.level", "Level {0}"), lv)).Append("</color>\n");
                // The roman numeral and its separator appear only for tiers above 0; tier 0 shows
                // only the tier name.
                sb.Append("<color=#e5c581>").Append(tier > 0 ? HallsDefs.TierRoman(tier) + " · " : "").Append(HallsDefs.TierName(tier)).Append("</color>");
                sb.Append("  <color=#9A9A9A>").Append(L.Id("enc.hmap.gate-hint", "A lobby with the book of the halls: build a map from room items and launch it")).Append("</color>");
                Player h = Player.m_localPlayer;
                // In map mode the points offer is a fixed 2; it is shown only while this tier is
                // not yet kept by the local player.
                if (tier > 0 && h != null)
                    sb.Append("\n").Append(HallsPoints.Has(h, tier)
                        ? "<color=#b7cd8b>" + L.Id("enc.halls.kept", "Oath kept: no more points from this tier") + "</color>"
                        : "<color=#e5c581>" + string.Format(L.Id("enc.hmap.points-here", "The final guardian of a map here: +{0} ascension points"), 2) + "</color>");
                sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.halls.enter", "Enter"));
                sb.Append("  [<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ").Append(L.Id("enc.hmap.new-lobby", "A lobby of your own"));
                return Localization.instance.Localize(sb.ToString());
            }
            sb.Append(HallsDefs.Name).Append("  <color=#9A9A9A>").Append(string.Format(L.Id("enc.level", "Level {0}"), lv)).Append("</color>\n");
            sb.Append("<color=#e5c581>").Append(tier > 0 ? HallsDefs.TierRoman(tier) + " · " : "").Append(HallsDefs.TierName(tier)).Append("</color>");
            sb.Append("  <color=#9A9A9A>").Append(string.Format(L.Id("enc.halls.floors-rooms", "{0} floors of {1} rooms, each ending with its boss"), HallsDefs.FloorsOfLevel(lv), HallsDefs.FloorRooms)).Append("</color>");
            Player me = Player.m_localPlayer;
            if (tier > 0 && me != null)
            {
                // Two points for each tier up to this one that is not kept yet.
                int pin = 2 * Mathf.Max(0, tier - HallsPoints.Marks(me).Count(t => t <= tier));
                sb.Append("\n").Append(HallsPoints.Has(me, tier)
                    ? "<color=#b7cd8b>" + L.Id("enc.halls.kept", "Oath kept: no more points from this tier") + "</color>"
                    : "<color=#e5c581>" + string.Format(L.Id("enc.halls.points-here", "Victory: +{0} ascension points"), pin) + "</color>");
            }
            // Tier 0 doors say that they give loot but no points.
            if (tier == 0) sb.Append("\n<color=#9A9A9A>").Append(L.Id("enc.halls.training", "Training path: loot only, no ascension points")).Append("</color>");
            // The resting block shows the time left from this door's ZDO, and then either the rune
            // action or a hint, depending on whether the local player has the rune.
            if (HallsCooldown.Resting(this))
            {
                sb.Append("\n<color=#e0a060>").Append(string.Format(L.Id("enc.halls.rest-for", "The halls rest until dawn: {0}"), HallsCooldown.Text(HallsCooldown.Left(Zdo)))).Append("</color>");
                sb.Append("\n").Append(HallsCooldown.HasRune(me)
                    ? "[<color=yellow><b>$KEY_Use</b></color>] " + L.Id("enc.halls.use-opengate", "Use the Rune of the Open Gate")
                    : "<color=#9A9A9A>" + L.Id("enc.halls.opengate-hint", "A Rune of the Open Gate wakes them") + "</color>");
            }
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.halls.enter", "Enter"));
            // The alternate key sets the alt flag, which Interact passes on as "fresh", asking for
            // a run of one's own.
            sb.Append("  [<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ").Append(L.Id("enc.halls.new", "Start a new run"));
            return Localization.instance.Localize(sb.ToString());
        }

        /// <summary>
        /// Holding the key does nothing, and only the local player's own press goes on.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            if (hold || p == null || p != Player.m_localPlayer) return false;
            // Outside map mode, HallsCooldown.UseAtGate gets the first say. When it handles the
            // press, no entry request is sent.
            if (!HallMapRun.On && HallsCooldown.UseAtGate(p, this)) return true;
            // Returns true whether or not the server later lets the hero in; the answer comes back
            // asynchronously through EnterOkRpc.
            Enter(this, p, alt);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // No item can be used on the door.
            return false;
        }
        #endregion

        #region Entering: asking the server

        private const string EnterRpc = "PoV_HallsEnter";
        private const string EnterOkRpc = "PoV_HallsEnterOk";
        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on. Comparing against it lets
        /// Register run once per instance and again when a new instance appears.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// The last request's door and fresh flag, kept so that a "leave:" reply can resend the
        /// same request.
        /// </summary>
        private static ZDOID lastGate;
        private static bool lastFresh;
        /// <summary>
        /// Set false by Send and true by any reply; Silence reads it.
        /// </summary>
        private static bool answered;
        /// <summary>
        /// Counts requests; Silence compares it with its own number so that only the latest request
        /// can be reported as unanswered.
        /// </summary>
        private static int asks;
        /// <summary>
        /// How long a door waits for the server's answer. The answer waits behind a
        /// world save when the server is busy, and that is more than five seconds.
        /// </summary>
        internal const float AnswerWait = 6f;
        #region Making the parts

        /// <summary>
        /// Postfix on ZNetScene.Awake. The template is built the first time only; it is handed to
        /// Content.Prefab on every Awake, so each new scene gets the same object.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterPrefab
        {
            private static void Postfix()
            {
                try
                {
                    if (prefab == null)
                    {
                        if (shelf == null)
                        {
                            // The template's parent is made inactive before the template is added,
                            // so the template's own Awake never runs.
                            var host = new GameObject("PoV_HallsGate_Templates");
                            host.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(host);
                            shelf = host.transform;
                        }
                        var go = new GameObject(PrefabId);
                        go.transform.SetParent(shelf, false);
                        // The view is persistent, so doors placed in the world are saved with it.
                        var nv = go.AddComponent<ZNetView>(); nv.m_persistent = true; nv.m_type = ZDO.ObjectType.Default;
                        go.AddComponent<HallsGate>();
                        // Same default box as the unframed case in Dress.
                        var col = go.AddComponent<BoxCollider>(); col.size = new Vector3(3.2f, 3.4f, 1.2f); col.center = new Vector3(0, 1.7f, 0);
                        prefab = go;
                    }
                    Content.Prefab(prefab);
                }
                catch (Exception e) { Plugin Log_Dummy = null; Plugin.Log?.LogWarning($"[Чертоги] префаб входа: {e.Message}"); }
            }
        }

        #endregion

        /// <summary>Registers the entering calls once the game has started.</summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class OnGame { private static void Postfix() { Register(); } }

        private static void Register()
        {
            // Register is called from Game.Start and again from every Send. The guard keeps the
            // handlers from being registered twice on one instance.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            // Both handlers are registered on every peer; the server handles EnterRpc and each
            // client handles the EnterOkRpc sent back to it.
            ZRoutedRpc.instance.Register<ZPackage>(EnterRpc, OnEnterAsked);
            ZRoutedRpc.instance.Register<ZPackage>(EnterOkRpc, (long sender, ZPackage pkg) =>
            {
                // Reads position and note in the order OnEnterAsked writes them.
                Vector3 pos = pkg.ReadVector3();
                string note = pkg.ReadString();
                Player me = Player.m_localPlayer;
                // Set before the local-player check, so even an answer that arrives with no player
                // present keeps Silence quiet.
                answered = true;
                if (me == null) return;
                bool map = HallMapRun.On;
                // A lobby being taken down announces itself on the way out.
                if (map && note.StartsWith("leave:"))
                {
                    // Copied into locals when the reply arrives, so the later resend uses this
                    // door even if another Send overwrites the statics before the callback runs.
                    ZDOID g = lastGate; bool fo = lastFresh;
                    // Substring(6) drops the six characters of "leave:". The callback resends the
                    // request with the ids it is given as the leave string.
                    HallMapLeave.AtGate(note.Substring(6),
                        ids => Send(g, fo, ids));
                    return;
                }
                // The note is shown before the position check, so refusals and successful entries
                // both get their message.
                if (note.Length > 0)
                {
                    if (map) HallMapUI.Say(note);
                    else HallsUI.Say(null, note, true);
                }
                // A zero position means the hero is not let in, as with "full", "cooldown:…" or an
                // error.
                if (pos == Vector3.zero) return;
                // The hero's current world position is stored in custom data before the teleport,
                // encoded with Grave.EncodePosition.
                me.m_customData["pt.halls.out"] = Grave.EncodePosition(me.transform.position);
                me.StartCoroutine(GoIn(me, pos));
                if (map) HallMapRunDeath.Arrive(pos);
            });
        }

        /// <summary>The server's answer to a hero asking to enter through a door.</summary>
        private static void OnEnterAsked(long sender, ZPackage pkg)
        {
            Vector3 pos = Vector3.zero;
            string note = "gate-error";
            ZDOID gate = ZDOID.None;
            long pid = 0L;
            try
            {
                // Fields are read in the order Send writes them.
                gate = pkg.ReadZDOID();
                pid = pkg.ReadLong();
                string name = pkg.ReadString();
                bool fresh = pkg.ReadBool();
                // The trailing leave string is read only when bytes remain, so a package without
                // it is taken with an empty leave.
                string leave = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
                bool own = HallMapRun.SenderIs(sender, pid);
                // A sender who does not match the player id loses the leave string and is then
                // refused with "gate-error".
                if (!own) leave = "";
                // A door the server does not know is refused with "gate-gone" before ownership is
                // considered.
                if (ZDOMan.instance.GetZDO(gate) == null)
                {
                    note = "gate-gone";
                    Plugin.Log?.LogWarning($"[Чертоги] вход: сервер не знает врат {gate} (игрок {pid})");
                }
                else if (!own)
                {
                    note = "gate-error";
                    Plugin.Log?.LogWarning($"[Чертоги] вход у врат {gate}: отправитель {sender} не игрок {pid}");
                }
                else
                {
                    var answer = ServerEnter(gate, pid, name, fresh, leave);
                    pos = answer.pos;
                    note = answer.note;
                    // After a successful entry, HallsFloor.BringFallen is called for that player
                    // and spot.
                    if (pos != Vector3.zero) HallsFloor.BringFallen(pid, pos);
                }
            }
            catch (Exception e)
            {
                pos = Vector3.zero;
                note = "gate-error";
                Plugin.Log?.LogError($"[Чертоги] вход у врат {gate} (игрок {pid}): {e}");
            }
            // The reply is sent in its own try, so it goes back to the sender even after a failure
            // above. A null note is sent as an empty string.
            try
            {
                var reply = new ZPackage();
                reply.Write(pos);
                reply.Write(note ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, EnterOkRpc, reply);
            }
            catch (Exception e) { Plugin.Log?.LogError("[Чертоги] ответ на вход: " + e); }
        }

        /// <summary>
        /// The first try is immediate, then one every 0.25 s. The check at 4 s comes after that
        /// try, so there are at most 17 tries. A destroyed hero ends the loop, and the check after
        /// it then stops the coroutine.
        /// </summary>
        private static System.Collections.IEnumerator GoIn(Player me, Vector3 pos)
        {
            for (float t = 0f; me != null && !me.TeleportTo(pos, me.transform.rotation, true); t += 0.25f)
            {
                if (t >= 4f) yield break;
                yield return new WaitForSeconds(0.25f);
            }
            if (me == null) yield break;

            // The fade and the two effects use the hero's transform position at the moment the
            // teleport was accepted.
            HallsFade.Arrive(pos);
            HallsRun.Fx("sfx_dungeon_enter", me.transform.position);
            HallsRun.Fx("vfx_odin_despawn", me.transform.position);
        }

        /// <summary>Asks to enter through this door.</summary>
        public static void Enter(HallsGate gate, Player p, bool fresh)
        {
            // An invalid door sends nothing; otherwise the request names the door by its ZDO id
            // and carries no leave string.
            if (gate == null || gate.nview == null || !gate.nview.IsValid()) return;
            Send(gate.nview.GetZDO().m_uid, fresh, "");
        }

        private static void Send(ZDOID gate, bool fresh, string leave)
        {
            // Registering first makes sure the reply handler exists even when no Game.Start has
            // run on this instance yet.
            Register();
            Player me = Player.m_localPlayer;
            // Nothing is sent without a local player, a door id or a routed-RPC instance, and then
            // lastGate, answered and asks are left as they were.
            if (me == null || gate.IsNone() || ZRoutedRpc.instance == null) return;
            lastGate = gate; lastFresh = fresh;
            var pkg = new ZPackage();
            pkg.Write(gate);
            pkg.Write(me.GetPlayerID());
            pkg.Write(me.GetPlayerName());
            pkg.Write(fresh);
            pkg.Write(leave ?? "");
            // Cleared just before sending, so a reply to this or any later request sets it again.
            answered = false;
            int mine = ++asks;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), EnterRpc, pkg);
            // The watch runs on the hero, so it ends if the hero object is destroyed.
            me.StartCoroutine(Silence(mine, gate));
        }

        /// <summary>
        /// After AnswerWait seconds it reports only when no reply has come and no newer request was
        /// made. The warning is always logged; only map mode also tells the player.
        /// </summary>
        private static System.Collections.IEnumerator Silence(int ask, ZDOID gate)
        {
            yield return new WaitForSeconds(AnswerWait);
            if (answered || ask != asks) yield break;
            Plugin.Log?.LogWarning($"[Чертоги] врата {gate}: сервер не ответил за {AnswerWait:0} с");
            if (HallMapRun.On) HallMapUI.Say("gate-silent");
        }

        /// <summary>Dev: asks this door exactly as pressing it asks.</summary>
        internal static void TestAsk(ZDOID gate) { Send(gate, false, ""); }
        #endregion

        #region The server's side

        /// <summary>
        /// GetAllZDOsWithPrefabIterative returns false until it has gone through every ZDO, with n
        /// as its cursor, so the loop collects the full list in one call. The list is empty without
        /// ZDOMan.
        /// </summary>
        private static List<ZDO> AllWith(string prefabName)
        {
            var found = new List<ZDO>();
            if (ZDOMan.instance == null) return found;
            int n = 0; while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, found, ref n)) { }
            return found;
        }

        private static List<long> Ids(ZDO z, string key)
        {
            return HallsRun.Ids(z.GetString(key, ""));
        }

        /// <summary>
        /// The lobby layout uses variant 1 only for the start origin, and only while
        /// HallsRooms.Floors is above 0. The result is the run's "h.slot" (or its position) plus
        /// the origin, the "spawn-player" anchor (default 2.4 m toward +z) and 0.4 m up. The anchor
        /// is not rotated.
        /// </summary>
        private static Vector3 SetSpawn(ZDO run, Vector3 origin)
        {
            var theme = (Theme)run.GetInt("h.theme", 0);
            Layout s = HallsRooms.Get(HallsRooms.Kind.Lobby, theme, Trial.Watch,
                origin == HallsRun.StartAt && HallsRooms.Floors > 0 ? 1 : 0);
            return run.GetVec3("h.slot", run.GetPosition()) + origin +
                s.Anchor("spawn-player", new Vector3(0f, 0f, 2.4f)) + Vector3.up * 0.4f;
        }

        /// <summary>Is a grave of this player near that run's lobby spot.</summary>
        private static bool GraveIn(ZDO run, long pid)
        {
            // A grave counts when it belongs to the player, lies within 125 m horizontally of the
            // run's slot, and stands above y 3000, where the runs are.
            const float NearTheLobby = 125f;
            const float BelowGround = 3000f;

            // Every tombstone in the world is scanned on each call.
            foreach (var g in AllWith("Player_tombstone"))
                if (g.GetLong(ZDOVars.s_owner, 0L) == pid &&
                    HallsRooms.Flat(g.GetPosition(), run.GetVec3("h.slot", run.GetPosition())) < NearTheLobby &&
                    g.GetPosition().y > BelowGround) return true;
            return false;
        }

        /// <summary>
        /// The server's part of entering. Returns where the player goes and what
        /// to say: "rejoin", "fellows", "grave" for a run they are in; "joined"
        /// for someone else's run at this door; "new", "full", or a "cooldown:"
        /// note. When maps are in use, the map run answers instead.
        /// </summary>
        internal static (Vector3 pos, string note) ServerEnter(ZDOID gateId, long pid, string name,
            bool fresh, string leave = "")
        {
            // A door the server does not know gives zero and an empty note.
            ZDO gz = ZDOMan.instance.GetZDO(gateId);
            if (gz == null) return (Vector3.zero, "");
            // In map mode the map run answers all entries, including rejoins.
            if (HallMapRun.On) return HallMapRun.ServerEnter(gz, pid, name, fresh, leave);
            var existing = AllWith("PoV_HallsRun");
            // Runs are checked in ZDO order, and the first run that gives an answer wins. A run
            // where the hero quit, or died with no living fellows and no grave nearby, is passed
            // over.
            foreach (var z in existing)
            {
                int status = z.GetInt("h.status", 0);
                var party = Ids(z, "h.party");
                if (!party.Contains(pid)) continue;
                var dead = Ids(z, "h.dead");
                var quit = Ids(z, "h.quit");
                bool hereAlive = !dead.Contains(pid) && !quit.Contains(pid);
                // A living member of a status-1 run goes back to the start when "h.node" is below
                // 0, otherwise to the lobby origin.
                if (status == 1 && hereAlive) return (SetSpawn(z, z.GetInt("h.node", -1) < 0 ? HallsRun.StartAt : HallsRun.LobbyAt), "rejoin");
                if (dead.Contains(pid))
                {
                    bool fellowsIn = party.Any(x => !dead.Contains(x) && !quit.Contains(x));
                    // A dead member returns to the start while any fellow is neither dead nor
                    // quit; otherwise only a grave near the lobby lets them back.
                    if (status == 1 && fellowsIn) return (SetSpawn(z, HallsRun.StartAt), "fellows");
                    if (GraveIn(z, pid)) return (SetSpawn(z, HallsRun.StartAt), "grave");
                }
            }

            // A resting door lets only those already in a run back in.
            if (HallsCooldown.Resting(gz))
                return (Vector3.zero, "cooldown:" + HallsCooldown.Text(HallsCooldown.Left(gz)));

            // Joining someone else's run is only taken when the door was used
            // normally. Asking for a new run always gets a run of your own.
            if (!fresh)
            {
                foreach (var z in existing)
                    if (z.GetInt("h.status", 0) == 0 && z.GetString("h.gateid", "") == GateKey(gz))
                        return (SetSpawn(z, HallsRun.StartAt), "joined");
            }

            // A new run needs a free grid slot; with none, the answer is "full" and no run is
            // made.
            Vector3? slot = FreeSlot(gz.GetPosition(), existing);
            if (slot == null) return (Vector3.zero, "full");

            var run = UnityEngine.Object.Instantiate(HallsRun.Prefab, slot.Value, Quaternion.identity)
                              .GetComponent<HallsRun>();
            int lv = gz.GetInt("pt.enc.lvl", 0);
            // A door with no stored level above 0 takes the level of the ground it stands on.
            if (lv <= 0) lv = Encounter.LevelAt(gz.GetPosition());
            // The seed mixes the door key, player id and current UTC ticks, so two runs started
            // from one door by one player differ.
            int seed = PassiveTree.Loot.LootDrops.SeedOf(GateKey(gz) + ":" + pid + ":" + DateTime.UtcNow.Ticks);
            // The way out is computed from the door's ZDO, so it does not need the door to be
            // loaded on the server.
            Vector3 outside = OutsideOf(gz);
            run.Setup(seed, lv, (Theme)gz.GetInt(ThemeKey, 0), outside, GateKey(gz), pid, name);
            Plugin.Log?.LogInfo($"[Чертоги] новый забег {run.Id} у входа {GateKey(gz)}: ур.{lv}, ступень {HallsDefs.TierOf(lv)}, слот {slot.Value}");
            return (SetSpawn(run.Z, HallsRun.StartAt), "new");
        }

        /// <summary>The door's site key, or its own id when it has none.</summary>
        private static string GateKey(ZDO gz)
        {
            // A door without a site key uses its ZDO id in lower-case hex: an id of 255 gives
            // "ff". Spawn sets "x_y" keys and SpawnAt sets keys starting with "t".
            string id = gz.GetString(SiteKey, gz.m_uid.ID.ToString("x"));
            return id;
        }

        /// <summary>The door's id.</summary>
        internal static string KeyOf(ZDO gz) { return GateKey(gz); }

        /// <summary>The door's data, or null.</summary>
        internal ZDO Zdo { get { return nview != null && nview.IsValid() ? nview.GetZDO() : null; } }

        /// <summary>A spot on the block grid that no run has.</summary>
        private static Vector3? FreeSlot(Vector3 near, List<ZDO> runs)
        {
            // Cells are 400 m apart. A door at (1030, y, −590) gives cx0 = round(2.575) = 3 and
            // cz0 = round(−1.475) = −1, so the first candidate is (1200, 5450, −400).
            int cx0 = Mathf.RoundToInt(near.x / 400f);
            int cz0 = Mathf.RoundToInt(near.z / 400f);
            // Heroes are the peers' reference positions plus the local player when there is one,
            // as on a host.
            var heroes = ZNet.instance != null ? ZNet.instance.GetPeers().Select(p => p.m_refPos).ToList() : new List<Vector3>();
            if (Player.m_localPlayer != null) heroes.Add(Player.m_localPlayer.transform.position);

            // Pass 0 treats every run within 200 m of a cell as taking it. Only when no cell is
            // free does pass 1 start, and it clears runs that are over and unwatched.
            for (int pass = 0; pass < 2; pass++)
            {
                // Rings grow from r = 0 to r = 12. A cell is taken only when its Chebyshev
                // distance equals r, so each cell is visited once per pass.
                for (int r = 0; r <= 12; r++)
                    for (int dx = -r; dx <= r; dx++)
                        for (int dz = -r; dz <= r; dz++)
                        {
                            if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != r) continue;
                            var c = new Vector3((cx0 + dx) * 400f, 5450f, (cz0 + dz) * 400f);
                            // The limit counts the fixed height of 5450 too, so the cells used lie
                            // within about 8384 m of the origin horizontally (√(10000² − 5450²)).
                            if (c.magnitude > 10000f) continue;
                            bool busy = false;
                            foreach (var run in runs)
                            {
                                if (HallsRooms.Flat(run.GetVec3("h.slot", run.GetPosition()), c) > 200f) continue;
                                int status = run.GetInt("h.status", 0);
                                // Runs with status 2, 3 or 4 are the only ones pass 1 may clear.
                                bool ended = status == 2 || status == 3 || status == 4;
                                // A run is only over when there is no one to watch it: a hero
                                // standing where it is, or a grave waiting for them there,
                                // keeps the place.
                                bool watched = heroes.Any(p => p.y > 3000f && HallsRooms.Flat(p, run.GetVec3("h.slot", run.GetPosition())) < 145f);
                                // Tombstones are listed again for every run checked, and only
                                // graves above y 3000 within 125 m of the run count.
                                bool grave = AllWith("Player_tombstone").Any(t => t.GetPosition().y > 3000f &&
                                    HallsRooms.Flat(t.GetPosition(), run.GetVec3("h.slot", run.GetPosition())) < 125f);
                                if (pass == 1 && ended && !watched && !grave)
                                {
                                    // Over, and nobody in it or near it: it is taken down
                                    // and its place can be used again.
                                    ZDOMan.instance.DestroyZDO(run);
                                    continue;
                                }
                                busy = true; break;
                            }
                            // The first cell without a blocking run is returned; with no such cell
                            // in either pass, the result is null.
                            if (!busy) return c;
                        }
            }
            return null;
        }
        #endregion

        #region The sites

        /// <summary>The dungeons a door may take the place of, by biome.</summary>
        private static readonly System.Collections.Generic.Dictionary<Heightmap.Biome, string[]> Replaceable
            = new System.Collections.Generic.Dictionary<Heightmap.Biome, string[]>
        {
            { Heightmap.Biome.BlackForest, new[] { "Crypt2", "Crypt3", "Crypt4", "TrollCave02" } },
            { Heightmap.Biome.Swamp,      new[] { "SunkenCrypt4" } },
            { Heightmap.Biome.Mountain,   new[] { "MountainCave02" } },
            { Heightmap.Biome.Mistlands,  new[] { "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2" } },
            { Heightmap.Biome.AshLands,   new[] { "MorgenHole1", "MorgenHole2", "MorgenHole3" } },
        };

        /// <summary>One chosen place to test.</summary>
        private sealed class SiteRow
        {
            /// <summary>
            /// The zone the site stands in.
            /// </summary>
            public Vector2s Zone;
            /// <summary>
            /// Picks the door's theme through HallsDefs.ThemeOf and the layout used by Reach.
            /// </summary>
            public Heightmap.Biome Biome;
            /// <summary>
            /// True when the door should take the place of the zone's location while the zone is
            /// generated.
            /// </summary>
            public bool Replace;
            /// <summary>
            /// True when the door is placed beside its place later by LateEntrance instead of
            /// during zone generation.
            /// </summary>
            public bool Late;
        }

        /// <summary>
        /// Sites are chosen in this order and the random draws are shared across biomes, so
        /// changing the order moves every later free-ground site.
        /// </summary>
        private static readonly Heightmap.Biome[] Biomes = {
            Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        /// <summary>The chosen sites of this world, kept in a world key.</summary>
        private static List<SiteRow> sites;
        /// <summary>
        /// The world UID the cached list belongs to; a different world forces a new read.
        /// </summary>
        private static string sitesWorld;
        /// <summary>The list as it was read, to know when to read it again.</summary>
        private static string sitesRaw;
        /// <summary>
        /// Value stored under NearKey once AddNearEntrance has run, or once sites have been freshly
        /// chosen.
        /// </summary>
        private const string NearDone = "2";
        private const string NearKey = "pov_hallsnear";
        private const string SitesKey = "pov_hallssites";
        /// <summary>
        /// Each site's record is named this prefix plus "x_y" with '-' written as 'm'; its value is
        /// "x_z_level" of the placed door.
        /// </summary>
        internal const string GateKeyPrefix = "pov_hallsgate_";

        private static List<SiteRow> Sites()
        {
            // Sites keep well apart from each other and away from the centre.
            bool Spaced(Vector3 t)
            {
                // A new site must be more than 1200 m from every site already chosen, measured
                // from their zone centres, and more than 400 m from the world centre.
                return sites.All(s => HallsRooms.Flat(ZoneSystem.GetZonePos(s.Zone), t) > 1200f) && t.magnitude > 400f;
            }

            var zs = ZoneSystem.instance;
            var wg = WorldGenerator.instance;
            // Without the zone system, world generator or ZNet, an empty list is returned and
            // nothing is cached.
            if (zs == null || wg == null || ZNet.instance == null) return new List<SiteRow>();
            string world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            bool read = WorldKeys.Get(SitesKey, out string raw) && !string.IsNullOrEmpty(raw);
            // The cache is reused for the same world while the stored list is unchanged. A client
            // with an empty list reads again on every call until the server's list reaches it.
            if (sites != null && sitesWorld == world
                && (sites.Count > 0 || ZNet.instance.IsServer())
                && (!read || raw == sitesRaw)) return sites;
            sitesWorld = world;
            sites = new List<SiteRow>();
            // Keeps the raw value, which may be empty, to compare with on later calls.
            sitesRaw = raw;

            if (read)
            {
                // Parts are "x_y_biome_flag" separated by '.'. Flag 1 sets Replace, 2 sets Late,
                // and anything else sets neither; malformed parts are skipped.
                foreach (var part in raw.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var f = part.Split('_');
                    if (f.Length >= 4 && short.TryParse(f[0], out var x) && short.TryParse(f[1], out var y)
                        && int.TryParse(f[2], out var b))
                        sites.Add(new SiteRow
                        {
                            Zone = new Vector2s(x, y), Biome = (Heightmap.Biome)b,
                            Replace = f[3] == "1",
                            // "2": placed later, beside the place, once the zone is made
                            Late = f[3] == "2"
                        });
                }
                // A server that read an existing list also runs the one-time near-entrance step.
                if (ZNet.instance.IsServer()) AddNearEntrance();
                return sites;
            }
            // A client never chooses sites itself; it waits for the server's key.
            if (!ZNet.instance.IsServer()) return sites;

            // Rounded and held between 0 and 6; at 0 no sites are chosen, though the empty list is
            // still saved.
            int perBiome = Mathf.Clamp(Mathf.RoundToInt(HallsDefs.K("halls.per-biome")), 0, 6);
            // Depends on the world seed only, so re-deriving after a deleted
            // list places the doors where they were meant to be.
            var rnd = new System.Random(wg.GetSeed() ^ 0x4A11);
            foreach (var biome in Biomes)
            {
                int placed = 0;
                // Black Forest comes first in Biomes, so this pick is made while the list is still
                // empty and no spacing applies to it.
                if (biome == Heightmap.Biome.BlackForest && perBiome > 0
                    && Replaceable.TryGetValue(biome, out var names))
                {
                    var cand = FirstForest(zs, wg, names,
                        kv => !kv.Value.m_placed && !zs.IsZoneGenerated(kv.Key));
                    if (cand.Count > 0)
                    {
                        // The rank setting is 1-based and clamped to the candidates: rank 2 of 5
                        // picks index 1, rank 0 picks index 0, and rank 9 picks index 4.
                        var pick = cand[Mathf.Clamp(Mathf.RoundToInt(HallsDefs.K("halls.first-forest-rank")) - 1, 0, cand.Count - 1)];
                        sites.Add(new SiteRow { Zone = pick.Key, Biome = biome, Replace = true });
                        placed++;
                    }
                }
                // Locations are visited in an order hashed from their zone coordinates and the
                // world seed, so the same world always gives the same choice. The first-forest
                // pick is passed over here by the spacing check.
                if (Replaceable.TryGetValue(biome, out var names2))
                    foreach (var kv in zs.m_locationInstances.OrderBy(
                        kv => kv.Key.x * 73856093 ^ kv.Key.y * 19349663 ^ wg.GetSeed()))
                    {
                        if (placed >= perBiome) break;
                        var inst = kv.Value;
                        if (inst.m_placed || zs.IsZoneGenerated(kv.Key)) continue;
                        if (inst.m_location == null || !names2.Contains(inst.m_location.m_prefabName)) continue;
                        if (wg.GetBiome(inst.m_position) != biome) continue;
                        if (!Spaced(inst.m_position)) continue;
                        sites.Add(new SiteRow { Zone = kv.Key, Biome = biome, Replace = true });
                        placed++;
                    }

                // Remaining places are filled on free ground with up to 6000 random draws in all
                // for this biome. The square root of a uniform value spreads the points evenly
                // over the area of a 9600 m disc.
                for (int i = 0; i < 6000 && placed < perBiome; i++)
                {
                    float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                    float d = Mathf.Sqrt((float)rnd.NextDouble()) * 9600f;
                    var pos = new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                    var zone = ZoneSystem.GetZone(pos);
                    var zp = ZoneSystem.GetZonePos(zone);
                    // A zone is skipped when it is already generated, holds any location, is
                    // already a site, has the wrong biome at its centre, or has its centre less
                    // than 3 m above water level.
                    if (zs.IsZoneGenerated(zone) || zs.m_locationInstances.ContainsKey(zone)) continue;
                    if (sites.Any(s => s.Zone == zone)) continue;
                    if (wg.GetBiome(zp) != biome) continue;
                    if (wg.GetHeight(zp.x, zp.z) < zs.m_waterLevel + 3f) continue;
                    if (!Spaced(zp)) continue;
                    sites.Add(new SiteRow { Zone = zone, Biome = biome, Replace = false });
                    placed++;
                }
            }
            SaveSites();
            // A freshly chosen list already holds the forest pick, so the near-entrance step is
            // marked done and never runs for this world.
            WorldKeys.Set(NearKey + " " + NearDone);
            Plugin.Log?.LogInfo($"[Чертоги] места входов: {sites.Count} ({sites.Count(s => s.Replace)} вместо подземелий)");
            return sites;
        }

        /// <summary>Keeps the chosen sites in the world.</summary>
        private static void SaveSites()
        {
            // Zone (−3, 5) with Replace gives "-3_5_<biome>_1". Replace is written in preference
            // to Late when both are set.
            string raw = string.Join(".", sites.Select(
                s => s.Zone.x + "_" + s.Zone.y + "_" + (int)s.Biome + "_" + (s.Replace ? 1 : (s.Late ? 2 : 0))));
            sitesRaw = raw;
            WorldKeys.Set(SitesKey + " " + raw);
        }

        private static string KeyOf(Vector2s zone)
        {
            // Zone (−3, 5) gives "pov_hallsgate_m3_5". Spawn and KnownSites build the same name
            // inline, so all three have to agree.
            return GateKeyPrefix + ((zone.x + "_" + zone.y).Replace("-", "m"));
        }

        /// <summary>
        /// A site whose zone was made without a door standing in it is marked
        /// so that its door is placed beside the place later.
        /// </summary>
        private static void AdoptMadeZones(ZoneSystem zs)
        {
            bool any = false;
            foreach (var s in sites)
            {
                // Only sites that are not yet late and whose zone already exists are checked. A
                // missing record means no door was spawned there through Spawn.
                if (s.Late || !zs.IsZoneGenerated(s.Zone)) continue;
                if (!WorldKeys.Get(KeyOf(s.Zone), out string at)
                        || string.IsNullOrEmpty(at))
                {
                    s.Replace = false;
                    s.Late = true;
                    any = true;
                    Plugin.Log?.LogInfo($"[Чертоги] зона {s.Zone.x},{s.Zone.y} создана без входа: вход встанет рядом");
                }
            }
            // The list is saved only when at least one site changed.
            if (any) SaveSites();
        }

        /// <summary>
        /// For a world sited before: adds, once, a site by the nearest forest
        /// dungeon when the list has none there.
        /// </summary>
        private static void AddNearEntrance()
        {
            // Runs once per world. The early returns below do not mark it done, so it is tried
            // again on a later read.
            if (WorldKeys.Get(NearKey, out string done) && done == NearDone) return;

            var zs = ZoneSystem.instance;
            var wg = WorldGenerator.instance;
            if (!Replaceable.TryGetValue(Heightmap.Biome.BlackForest, out var names)) return;
            // Unlike the fresh choice, every forest location is a candidate here, placed or not.
            var cand = FirstForest(zs, wg, names, kv => true);
            if (cand.Count == 0) return;
            var pick = cand[Mathf.Clamp(Mathf.RoundToInt(HallsDefs.K("halls.first-forest-rank")) - 1, 0, cand.Count - 1)];
            // Nothing is added when a Black Forest site already lies within 600 m of the pick. The
            // step is still marked done in that case.
            if (!sites.Any(s => s.Biome == Heightmap.Biome.BlackForest
                    && HallsRooms.Flat(ZoneSystem.GetZonePos(s.Zone), pick.Value.m_position) < 600f))
            {
                // An unplaced location in an ungenerated zone can still be replaced; otherwise the
                // door is placed beside it later.
                bool free = !pick.Value.m_placed && !zs.IsZoneGenerated(pick.Key);
                sites.Add(new SiteRow { Zone = pick.Key, Biome = Heightmap.Biome.BlackForest,
                    Replace = free, Late = !free });
                SaveSites();
                Plugin.Log?.LogInfo($"[Чертоги] старый мир: ближний вход в зоне {pick.Key.x},{pick.Key.y} ({(free ? "вместо подземелья" : "рядом с подземельем")})");
            }
            WorldKeys.Set(NearKey + " " + NearDone);
        }

        /// <summary>Where the new character starts: the starter temple, or the centre.</summary>
        private static Vector3 StartPoint(ZoneSystem zs)
        {
            // Without a Game instance the name "StartTemple" is used. When no location has the
            // start name, the world centre is returned.
            string start = Game.instance != null ? Game.instance.m_StartLocation : "StartTemple";

            foreach (var inst in zs.m_locationInstances.Values)
                if (inst.m_location != null && inst.m_location.m_prefabName == start) return inst.m_position;
            return Vector3.zero;
        }

        /// <summary>Whether the way between two points crosses no more than a short stretch of water.</summary>
        private static bool OnFoot(ZoneSystem zs, WorldGenerator wg, Vector3 from, Vector3 to)
        {
            // Samples the straight line every 16 m. A point lower than 1 m below water level adds
            // 16 m of sea, and any higher point resets the count. Four water samples in a row (64
            // m) still pass; a fifth makes it 80 and fails. With len 0, only the start point is
            // sampled.
            float len = HallsRooms.Flat(from, to);
            float sea = 0f;
            for (float d = 0f; d <= len; d += 16f)
            {
                Vector3 p = Vector3.Lerp(from, to, len > 0 ? d / len : 0);
                if (wg.GetHeight(p.x, p.z) >= zs.m_waterLevel - 1f) { sea = 0f; continue; }
                if ((sea += 16f) > 64f) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns forest locations in the Black Forest biome that are more than 400 m from the
        /// start and pass the filter, nearest first.
        /// </summary>
        private static List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>> FirstForest(ZoneSystem zs, WorldGenerator wg,
            string[] forest, Func<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>, bool> allowed)
        {
            var start = StartPoint(zs);
            var sized = zs.m_locationInstances
                .Where(kv => kv.Value.m_location != null && forest.Contains(kv.Value.m_location.m_prefabName))
                .Where(kv => wg.GetBiome(kv.Value.m_position) == Heightmap.Biome.BlackForest)
                .Where(kv => HallsRooms.Flat(kv.Value.m_position, start) > 400f)
                .Where(allowed)
                .OrderBy(kv => HallsRooms.Flat(kv.Value.m_position, start)).ToList();

            // Those that can be reached on foot from the start are preferred.
            var part = sized.Where(kv => OnFoot(zs, wg, start, kv.Value.m_position)).ToList();
            Plugin.Log?.LogInfo($"[Чертоги] старт {start}: подземелий леса {sized.Count}, пешком {part.Count}"
                + (part.Count > 0 ? $", ближайшее в {HallsRooms.Flat(part[0].Value.m_position, start):0} м" : ""));
            // The walkable subset is used whenever it is not empty; otherwise all candidates are
            // returned, and the result may be empty.
            return part.Count > 0 ? part : sized;
        }

        /// <summary>How far the part of the site that stands out reaches.</summary>
        private static float Reach(Heightmap.Biome biome, Vector2s zone)
        {
            // Uses the same zone parity as Spawn, so the reach matches the layout the door will
            // wear. + binds tighter than &, so this is (x + y) & 1.
            Layout t = HallsRooms.Get(HallsRooms.Kind.Entrance, HallsDefs.ThemeOf(biome), Trial.Watch, (zone.x + zone.y & 1) == 1 ? 'b' : 'a');
            float reach = 8f;
            // Horizontal reach of the parts, at least 8 m, plus 1 m: parts all within 5 m give 9.
            foreach (var p in t.Parts) reach = Mathf.Max(reach, new Vector2(p.Pos.x, p.Pos.z).magnitude);
            return reach + 1f;
        }

        /// <summary>
        /// Puts the door on free, flat ground near a dungeon, searching wider
        /// and accepting rougher ground with each pass.
        /// </summary>
        internal static bool PlaceBeside(Vector2s zone, Vector3 dungeon, Heightmap.Biome biome)
        {
            // The random source is seeded from the zone only, so repeated tries for one zone
            // search the same spots in the same order.
            var rnd = new System.Random(zone.x * 92821 ^ zone.y * 68917 ^ 0x4A12);
            var near = new List<Piece>();
            float reach = Reach(biome, zone);
            var zs = ZoneSystem.instance;

            // Pass 0 tries 12 rays from 45 m out in 5 m steps (45 to 100 m). Passes 1 and 2 try 15
            // rays from 60 m in 10 m steps (60 to 200 m). Pass 2 lowers the need from 5 to 3.5 and
            // raises the slack from 1.6 to 2.2.
            for (int pass = 0; pass < 3; pass++)
            {
                float nearest = pass == 0 ? 45f : 60f;
                float step = pass == 0 ? 5f : 10f;
                float need = pass == 2 ? 3.5f : 5f;
                float slack = pass == 2 ? 2.2f : 1.6f;
                int rays = pass == 0 ? 12 : 15;
                int tries = pass == 0 ? 24 : 32;
                for (int ray = 0; ray < rays; ray++)
                {
                    Vector3? at = Encounter.Ground(dungeon, nearest + ray * step, need,
                                                   tries, rnd, slack, reach, false);
                    // Ground within the door's reach plus 5 m of the dungeon is refused, as is
                    // ground in a zone that is not loaded.
                    if (at == null || HallsRooms.Flat(at.Value, dungeon) < reach + 5f) continue;
                    if (zs != null && !zs.IsZoneLoaded(at.Value)) continue;
                    near.Clear();
                    // Any building piece within 14 m rules the spot out.
                    Piece.GetAllPiecesInRadius(at.Value, 14f, near);
                    if (near.Count > 0) continue;
                    var away = at.Value - dungeon; away.y = 0f;
                    // The fit may shift the spot up to 9 m and is given the direction away from
                    // the dungeon. Distance and pieces are then checked again at the fitted spot.
                    var spot = HallsSeat.Fit(at.Value, 9f, null, biome, reach, away, null,
                        zone.x + "," + zone.y + " рядом с подземельем");
                    if (spot == null || HallsRooms.Flat(spot.Pos, dungeon) < reach + 5f) continue;
                    near.Clear();
                    Piece.GetAllPiecesInRadius(spot.Pos, 14f, near);
                    if (near.Count > 0) continue;
                    // Full spawn mode writes the site's record, which LateEntrance checks so it
                    // does not place the door again.
                    Spawn(spot.Pos, spot.Yaw, biome, zone, ZoneSystem.SpawnMode.Full, null);
                    if (pass > 0) Plugin.Log?.LogInfo($"[Чертоги] вход {zone.x},{zone.y}: у подземелья тесно, поставлен на {HallsRooms.Flat(spot.Pos, dungeon):0} м (проход {pass + 1})");
                    return true;
                }
            }
            // False after all three passes fail; LateEntrance then waits a minute before trying
            // again.
            return false;
        }

        /// <summary>
        /// Finds sites in loaded, made zones whose door is gone although its
        /// record remains: the record is dropped and the site is marked to be
        /// placed beside its place again. Returns how many were found.
        /// </summary>
        internal static int FindLost(ZoneSystem zs, List<ZDO> gates)
        {
            // Site keys and positions of every valid door ZDO. Doors placed by Spawn carry the
            // unprefixed "x_y" key compared below.
            var standing = new HashSet<string>();
            var spots = new List<Vector3>();
            foreach (var z in gates)
            {
                if (z == null || !z.IsValid()) continue;
                standing.Add(z.GetString(SiteKey, ""));
                spots.Add(z.GetPosition());
            }
            int earlier = 0;
            foreach (var s in sites)
            {
                // Only sites whose zone is both generated and loaded, and which have a record, are
                // judged.
                if (!zs.IsZoneGenerated(s.Zone) || !zs.IsZoneLoaded(s.Zone)) continue;
                var key = KeyOf(s.Zone);
                if (!WorldKeys.Get(key, out string rec) || string.IsNullOrEmpty(rec)) continue;
                if (standing.Contains(s.Zone.x + "_" + s.Zone.y)) continue;
                string[] f = rec.Split('_');
                // A door within 30 m of the recorded x, z also keeps the site. A record that
                // cannot be parsed is protected only by the key match.
                if (f.Length >= 2 && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float qx)
                    && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float qz)
                    && spots.Any(p => HallsRooms.Flat(p, new Vector3(qx, 0f, qz)) < 30f)) continue;
                // The record is removed, which also removes the block that stops LateEntrance from
                // placing the door.
                WorldKeys.Remove(key);
                s.Replace = false;
                s.Late = true;
                // Clearing any pending retry lets LateEntrance try at once.
                LateEntrance.retry.Remove(s.Zone);
                earlier++;
                Plugin.Log?.LogWarning($"[Чертоги] вход {s.Zone.x},{s.Zone.y} ({s.Biome}) пропал из мира (запись «{rec}» есть, врат нет): встанет рядом с местом заново");
            }
            if (earlier > 0) SaveSites();
            return earlier;
        }

        /// <summary>
        /// Dev: reports every site, writes back the record of a standing door
        /// that lost it, and marks sites whose door is missing on made land to
        /// be put back beside their place.
        /// </summary>
        internal static string ServerRespawn()
        {
            var zs = ZoneSystem.instance;
            if (zs == null || prefab == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return "the world is not loaded";
            Sites();
            if (sites.Count == 0) return "this world has no Halls of Oaths sites (halls.per-biome is " + HallsDefs.K("halls.per-biome") + ")";
            var standing = new Dictionary<string, ZDO>();
            // The first door seen for each site key is kept; doors without a key are ignored.
            foreach (var z in AllWith(PrefabId))
            {
                string key = z.GetString(SiteKey, "");
                if (key.Length > 0 && !standing.ContainsKey(key)) standing[key] = z;
            }
            int kept = 0, back = 0, tooEarly = 0, written = 0;
            var stale = new System.Text.StringBuilder();
            foreach (var s in sites)
            {
                string key = s.Zone.x + "_" + s.Zone.y;
                string ckey = KeyOf(s.Zone);
                var zp = ZoneSystem.GetZonePos(s.Zone);
                stale.Append("\n ").Append(s.Biome).Append("  zone ").Append(s.Zone.x).Append(',').Append(s.Zone.y).Append("  ");
                if (standing.TryGetValue(key, out var gate))
                {
                    var door = gate.GetPosition();
                    kept++;
                    if (!WorldKeys.Get(ckey, out string c) || string.IsNullOrEmpty(c))
                    {
                        // A standing door whose record is gone gets a new one made from its
                        // rounded x, z and the level of its ground, in the format Spawn writes.
                        WorldKeys.Set(ckey + " " + Mathf.RoundToInt(door.x) + "_" + Mathf.RoundToInt(door.z)
                            + "_" + Encounter.LevelAt(door));
                        written++;
                        stale.Append("stands at ").Append(door.ToString("F0")).Append(" (its record was lost: written again)");
                    }
                    else stale.Append("stands at ").Append(door.ToString("F0"));
                    continue;
                }
                // Sites in land that has not been generated are left alone, since zone generation
                // will place them.
                if (!zs.IsZoneGenerated(s.Zone)) { tooEarly++; stale.Append("near ").Append(zp.ToString("F0")).Append(": the land is not made yet, the entrance appears when someone first comes there"); continue; }
                // A generated site with no door loses its record and is made late, so LateEntrance
                // puts it back beside its place.
                if (WorldKeys.Get(ckey, out string rec) && !string.IsNullOrEmpty(rec)) WorldKeys.Remove(ckey);
                s.Replace = false;
                s.Late = true;
                LateEntrance.retry.Remove(s.Zone);
                back++;
                stale.Append("near ").Append(zp.ToString("F0")).Append(": missing - put back beside the place when a player is near");
            }
            // The list is saved every time, even when nothing changed.
            SaveSites();
            Plugin.Log?.LogInfo($"[Чертоги] pt_halls respawn: стоят {kept} (записи восстановлены {written}), вернутся {back}, ждут земли {tooEarly}");
            return $"Halls of Oaths: {sites.Count} sites - {kept} stand, {back} will be put back, {tooEarly} in land nobody has visited yet"
                   + stale;
        }

        /// <summary>Dev: runs the near-entrance step again and returns how many sites it added.</summary>
        internal static int TestNearEntrance()
        {
            int before = Sites().Count;
            // Clearing NearKey's value lets AddNearEntrance run again. The count is taken against
            // the list as Sites returned it just before.
            WorldKeys.Set(NearKey + " ");
            AddNearEntrance();
            return sites.Count - before;
        }

        /// <summary>Dev: adds a site for a zone and returns whether it was marked to be placed beside.</summary>
        internal static bool TestMadeZone(Vector2s zone)
        {
            Sites();
            sites.RemoveAll(s => s.Zone == zone);
            // The site is planted as a Black Forest replacement so that AdoptMadeZones can turn it
            // late if its zone is already made without a record.
            sites.Add(new SiteRow { Zone = zone, Biome = Heightmap.Biome.BlackForest, Replace = true });
            SaveSites();
            AdoptMadeZones(ZoneSystem.instance);
            return sites.Any(s => s.Zone == zone && s.Late);
        }

        /// <summary>Dev: a site with a record but no door. Returns whether it was marked to be placed again.</summary>
        internal static bool TestLost(Vector2s zone, Vector3 recorded)
        {
            return TestLost(zone, recorded, out _);
        }
        internal static bool TestLost(Vector2s zone, Vector3 recorded, out string why)
        {
            Sites();
            sites.RemoveAll(s => s.Zone == zone);
            var site = new SiteRow { Zone = zone, Biome = Heightmap.Biome.BlackForest, Replace = true };
            sites.Add(site);
            SaveSites();
            string key = KeyOf(zone);
            // Plants a record at the given spot with level 30 before checking, so that FindLost
            // has a record to judge.
            WorldKeys.Set(key + " " + Mathf.RoundToInt(recorded.x) + "_" + Mathf.RoundToInt(recorded.z) + "_30");

            var zs = ZoneSystem.instance;
            var before = AllWith(PrefabId);
            bool wasThere = WorldKeys.Get(key, out string rec) && !string.IsNullOrEmpty(rec);
            int atThisSite = before.Count(z => z != null && z.IsValid() && z.GetString(SiteKey, "") == zone.x + "_" + zone.y);
            int within30 = before.Count(z => z != null && z.IsValid() && HallsRooms.Flat(z.GetPosition(), recorded) < 30f);
            int n = FindLost(zs, before);
            // Counts as found only when the site turned late and its record was removed.
            bool late = site.Late && (!WorldKeys.Get(key, out string rec2) || string.IsNullOrEmpty(rec2));
            why = $"zone {zone.x},{zone.y} made {zs.IsZoneGenerated(zone)} loaded {zs.IsZoneLoaded(zone)}, record «{rec}» {wasThere}, "
                + $"in list {sites.Contains(site)}, entrances {before.Count} (of this site {atThisSite}, within 30 m {within30}), "
                + $"found lost {n}, late {site.Late}";
            // The planted record and site are removed afterwards.
            WorldKeys.Remove(key); TestForget(zone);
            return late;
        }

        /// <summary>Dev: how many doors stand within a range.</summary>
        internal static int TestGatesNear(Vector3 at, float r)
        {
            return AllWith(PrefabId).Count(z => z != null && z.IsValid() && HallsRooms.Flat(z.GetPosition(), at) < r);
        }

        /// <summary>Dev: whether a made, loaded zone has no site and no door.</summary>
        internal static bool TestZoneFree(Vector2s zone)
        {
            var zs = ZoneSystem.instance;
            if (zs == null || !zs.IsZoneGenerated(zone) || !zs.IsZoneLoaded(zone)) return false;
            if (Sites().Any(s => s.Zone == zone)) return false;
            string site = zone.x + "_" + zone.y;
            return !AllWith(PrefabId).Any(z => z != null && z.IsValid() && z.GetString(SiteKey, "") == site);
        }

        /// <summary>Dev: drops the site of a zone.</summary>
        internal static void TestForget(Vector2s zone)
        {
            Sites();
            sites.RemoveAll(s => s.Zone == zone);
            SaveSites();
        }

        /// <summary>Dev: the record name a zone gets.</summary>
        internal static string TestKey(Vector2s zone) { return KeyOf(zone); }

        /// <summary>
        /// Dev: places one door at a chosen biome and zone, exactly as the
        /// world does, and says where it came to stand.
        /// </summary>
        internal static (GameObject, HallsSeat.Spot) TestPlace(Vector3 site, Heightmap.Biome biome,
                                                               Vector2s zone, float shift = 15f)
        {
            // Fits with the given shift and no preferred direction; Full mode means a record is
            // written just as for a real site.
            var spot = HallsSeat.Fit(site, shift, null, biome, Reach(biome, zone), null, null, "проверка");
            if (spot != null)
            {
                return (Spawn(spot.Pos, spot.Yaw, biome, zone, ZoneSystem.SpawnMode.Full, null), spot);
            }
            return (null, null);
        }

        /// <summary>Dev: a site at the given place, as the list holds it, in place of what it held.</summary>
        internal static void TestAddSite(Vector2s zone, Heightmap.Biome biome, bool replace)
        {
            Sites();
            sites.RemoveAll(s => s.Zone == zone);
            sites.Add(new SiteRow { Zone = zone, Biome = biome, Replace = replace });
            SaveSites();
        }

        /// <summary>
        /// Goes through Sites, so a changed stored list is re-read first; null when the zone has no
        /// site.
        /// </summary>
        private static SiteRow SiteAt(Vector2s zone) { return Sites().FirstOrDefault(s => s.Zone == zone); }

        private static GameObject Spawn(Vector3 at, float yaw, Heightmap.Biome biome, Vector2s zone,
                                        ZoneSystem.SpawnMode mode, List<GameObject> spawned)
        {
            // In ghost mode the clone is made between StartGhostInit and FinishGhostInit and added
            // to the spawned list, so a list must be passed in that mode.
            if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            string key = zone.x + "_" + zone.y;
            // Theme comes from the biome, the variant from zone parity, and the site key is "x_y"
            // with signs kept.
            go.GetComponent<HallsGate>().Setup(HallsDefs.ThemeOf(biome), (zone.x + zone.y) & 1, key);
            if (mode == ZoneSystem.SpawnMode.Ghost) { spawned.Add(go); ZNetView.FinishGhostInit(); }
            // Seating runs after Setup, so it sees the stored theme, variant and site key.
            HallsSeat.Seat(go, mode, spawned, 1);
            int lv = Encounter.LevelAt(at);
            // Zone (−2, 7), a door at (−1234.6, 50, 4321.2) and level 25 give the record
            // "pov_hallsgate_m2_7" with value "-1235_4321_25". Only the name replaces '-'; the
            // value keeps its signs.
            WorldKeys.Set(GateKeyPrefix + (key).Replace("-", "m") + " " + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z) + "_" + lv);
            Plugin.Log?.LogInfo($"[Чертоги] вход {key} ({biome}) ур.{lv} в {at}");
            return go;
        }

        public static HallsGate SpawnAt(Vector3 at, float yaw)
        {
            // Without the template, nothing is spawned and null is returned.
            if (prefab == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            var gate = go.GetComponent<HallsGate>();
            Vector2s z = ZoneSystem.GetZone(at);
            // Writes no record, always uses variant 0, and gets a key of "t" plus the zone and a
            // random number from 0 to 99998. The site checks look up only "x_y" keys, so such a
            // door is never treated as a site's door.
            gate.Setup(HallsDefs.ThemeOf(Heightmap.FindBiome(at)), 0, "t" + z.x + "_" + z.y + "_" + UnityEngine.Random.Range(0, 99999));
            return gate;
        }

        /// <summary>
        /// Places the doors of sites marked for later beside their place once
        /// their zone is loaded, and looks for lost doors now and then.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "Update")]
        private static class LateEntrance
        {
            /// <summary>
            /// Time of the next check, at most every 5 s.
            /// </summary>
            private static float next;
            /// <summary>
            /// Time of the next lost-door search, at most every 60 s.
            /// </summary>
            private static float nextLost;
            /// <summary>
            /// Per zone, the time before which no new placement is tried. FindLost and
            /// ServerRespawn clear entries so that a retry can happen at once.
            /// </summary>
            internal static readonly Dictionary<Vector2s, float> retry = new Dictionary<Vector2s, float>();

            private static void Postfix(ZoneSystem __instance)
            {
                // Runs only on the server, only with the template built, and at most every 5 s.
                if (Time.time < next || prefab == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                next = Time.time + 5f;
                try
                {
                    Sites();
                    AdoptMadeZones(__instance);
                    List<ZDO> gates = AllWith(PrefabId);
                    // Every door ZDO found is passed to HallsSeat.CheckStanding on each check.
                    HallsSeat.CheckStanding(gates);
                    if (Time.time >= nextLost)
                    {
                        nextLost = Time.time + 60f;
                        FindLost(__instance, gates);
                    }
                    foreach (var s in sites)
                    {
                        // A late site is tried only while its zone is loaded, has no record and
                        // has no pending retry. Late stays true after placement; the record
                        // written by Spawn is what stops later tries.
                        if (!s.Late || !__instance.IsZoneLoaded(s.Zone)) continue;
                        if (WorldKeys.Get(KeyOf(s.Zone), out string rec) && !string.IsNullOrEmpty(rec)) continue;
                        if (retry.TryGetValue(s.Zone, out float when) && Time.time < when) continue;
                        // The dungeon position is the zone's location when it has one, otherwise
                        // the zone centre.
                        Vector3 dungeon = __instance.m_locationInstances.TryGetValue(s.Zone, out var inst)
                            ? inst.m_position : ZoneSystem.GetZonePos(s.Zone);
                        if (PlaceBeside(s.Zone, dungeon, s.Biome)) retry.Remove(s.Zone);
                        else
                        {
                            // The warning is logged only on the first failure for a zone, until a
                            // later placement succeeds.
                            if (!retry.ContainsKey(s.Zone))
                                Plugin.Log?.LogWarning($"[Чертоги] вход рядом с подземельем в зоне {s.Zone.x},{s.Zone.y}: ровного свободного места не нашлось, новый поиск через минуту");
                            retry[s.Zone] = Time.time + 60f;
                        }
                    }
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Чертоги] вход рядом с подземельем: " + e.Message); }
            }
        }

        /// <summary>
        /// When a site's zone is made, the door takes the place of its dungeon
        /// or stands on free ground in the zone.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
        private static class ReplaceDungeon
        {
            /// <summary>
            /// Prefix on zone location placement; its return value decides whether the game's own
            /// placement runs for the zone.
            /// </summary>
            private static bool Prefix(ZoneSystem __instance, Vector2s zoneID, Vector3 zoneCenterPos,
                List<ZoneSystem.ClearArea> clearAreas, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
            {
                // Other spawn modes leave the game's placement untouched.
                if (prefab == null || (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost)) return true;
                bool runOriginal = true;
                try
                {
                    SiteRow site = SiteAt(zoneID);
                    // Late sites are skipped here and left to LateEntrance.
                    if (site != null && !site.Late)
                    {
                        float reach = Reach(site.Biome, zoneID);
                        if (site.Replace)
                        {
                            // A location that is missing or already placed gives nothing here.
                            // AdoptMadeZones later finds the generated zone without a record and
                            // makes the site late.
                            if (__instance.m_locationInstances.TryGetValue(zoneID, out var inst) && !inst.m_placed)
                            {
                                Vector3 at = inst.m_position;
                                if (__instance.GetGroundHeight(at, out float h)) at.y = h;
                                // When Encounter.NearLocation is true, no spot is tried; the fit
                                // may shift the door up to 15 m from the location.
                                HallsSeat.Spot spot = Encounter.NearLocation(at, reach, zoneID) ? null
                                    : HallsSeat.Fit(at, 15f, zoneID, site.Biome, reach, null, zoneID,
                                        zoneID.x + "," + zoneID.y + " вместо подземелья");
                                if (spot == null)
                                {
                                    // With no spot, the site is made late and saved, and the
                                    // location itself is still placed by the game.
                                    site.Replace = false;
                                    site.Late = true;
                                    SaveSites();
                                }
                                else
                                {
                                    Spawn(spot.Pos, spot.Yaw, site.Biome, zoneID, mode, spawnedObjects);
                                    // The instance is marked placed and written back into the
                                    // dictionary so the change is kept.
                                    inst.m_placed = true;
                                    __instance.m_locationInstances[zoneID] = inst;
                                    // Returning false skips the game's location placement for the
                                    // whole zone.
                                    runOriginal = false;
                                }
                            }
                        }
                        else
                        {
                            // Free-ground sites fit from the zone centre with a shift of up to 20
                            // m. If that fails, nothing is spawned here, and AdoptMadeZones later
                            // makes the site late.
                            HallsSeat.Spot spot = HallsSeat.Fit(zoneCenterPos, 20f, zoneID, site.Biome, reach, null, null,
                                zoneID.x + "," + zoneID.y + " на свободном месте");
                            if (spot != null) Spawn(spot.Pos, spot.Yaw, site.Biome, zoneID, mode, spawnedObjects);
                        }
                    }
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Чертоги] место входа: " + e.Message); }
                // Runs for every generated zone in full or ghost mode, whether or not it holds a
                // site, in its own try so that a failure above does not stop it.
                try { HallsSeat.KeepClear(zoneCenterPos, clearAreas); }
                catch (Exception e) { Plugin.Log?.LogWarning("[Чертоги] земля входа: " + e.Message); }
                return runOriginal;
            }
        }
        #endregion

        #region Pins

        #region The way in without a door of its own

        /// <summary>The sites of this world, with their recorded spot and level when known.</summary>
        internal static List<EntranceSite> KnownSites()
        {
            // Each site starts at its zone centre with its level taken from the ground there. A
            // record that parses replaces these with the placed door's spot and level and marks
            // the site exact.
            var doors = new List<EntranceSite>();
            foreach (var s in Sites())
            {
                // Same record name as KeyOf(Vector2s) builds.
                string key = GateKeyPrefix + ((s.Zone.x + "_" + s.Zone.y).Replace("-", "m"));
                var zp = ZoneSystem.GetZonePos(s.Zone);
                var e = new EntranceSite { Key = key, Pos = new Vector3(zp.x, 0f, zp.z), Biome = s.Biome };
                if (WorldKeys.Get(key, out string rec) && !string.IsNullOrEmpty(rec))
                {
                    var f = rec.Split('_');
                    if (f.Length >= 3 && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                        && int.TryParse(f[2], out int l))
                    { e.Pos = new Vector3(x, 0f, z); e.Level = l; e.Exact = true; }
                }
                if (!e.Exact) e.Level = Encounter.LevelAt(e.Pos);
                doors.Add(e);
            }
            return doors;
        }
        #endregion

        public sealed class EntranceSite
        {
            /// <summary>
            /// The record name, which is also the pin key Discover uses.
            /// </summary>
            public string Key;

            public Vector3 Pos;
            public int Level;
            public Heightmap.Biome Biome;
            /// <summary>
            /// True when Pos and Level come from the record instead of the zone centre.
            /// </summary>
            public bool Exact;
        }

        /// <summary>Marks the known doors on the map for the local player.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class OnUpdate
        {
            private static void Postfix(Player __instance)
            {
                // Only the local player's Update drives the pins; errors are logged through
                // LogOnce.
                if (__instance != Player.m_localPlayer) return;
                try { Discover(); }
                catch (Exception e) { LogOnce.Say("[Чертоги]", "отметки: " + e.Message, true); }
            }
        }

        internal static void Discover()
        {
            Player me = Player.m_localPlayer;
            // Looks at most every 2 s, and not while the hero is above y 3000, where the runs are.
            if (me == null || Time.time < nextLook) return;
            nextLook = Time.time + 2f;
            if (me.transform.position.y > 3000f) return;
            // Every record with the door prefix that parses as "x_z_level" becomes a pin at x, z;
            // records with fewer than three parts or bad numbers are skipped.
            foreach (string key in WorldKeys.Names(GateKeyPrefix))
            {
                if (!WorldKeys.Get(key, out string rec) || string.IsNullOrEmpty(rec)) continue;
                string[] f = rec.Split('_');
                if (f.Length < 3) continue;
                if (!float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    || !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                    || !int.TryParse(f[2], out int lv)) continue;
                var at = new Vector3(x, 0f, z);
                Pins.Note(Pins.Kind.Halls, key, at, HallsDefs.K("halls.discover"), PinLabel(me, lv),
                    false, false, PinOver(me, lv), true);
            }
        }

        /// <summary>
        /// Time of the next look in Discover.
        /// </summary>
        private static float nextLook;

        internal static string PinLabel(Player me, int lv)
        {
            int tier = HallsDefs.TierOf(lv);
            // Tier 0 gives the bare name. A tier above 0 adds its roman numeral, and "oath kept"
            // is appended when the local player holds that tier's points.
            return HallsDefs.Name + (tier > 0 ? " " + HallsDefs.TierRoman(tier) : "")
                + (tier > 0 && me != null && HallsPoints.Has(me, tier)
                    ? " · " + L.Id("enc.halls.pin-kept", "oath kept") : "");
        }

        internal static Pins.Overlay PinOver(Player me, int lv)
        {
            int tier = HallsDefs.TierOf(lv);
            // The check overlay shows only when there is a tier above 0 and the player holds its
            // points; otherwise there is none.
            return tier > 0 && me != null && HallsPoints.Has(me, tier)
                ? Pins.Overlay.Check : Pins.Overlay.None;
        }
        #endregion
    }
}
