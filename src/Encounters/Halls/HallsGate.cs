/*
 * Puts one themed dungeon entrance (a networked gate object) in the world per chosen site, and
 * carries players from it into a run on the server. Each gate dresses itself from its theme's
 * entrance layout, shows hover text, and on use sends a routed call that EnterOn and ServerEnter
 * answer with a landing point, which the client then teleports to. On the server, the site list
 * lives in world keys and is laid out once per world by Place from Targets. Gates spawn either in
 * place of an unplaced dungeon (ReplaceDungeon) or later beside it (LateEntrance), while FindLost
 * and Tidy repair or remove them. Every spawned gate writes a record key "x_z_level" that clients
 * read to pin entrances on the map; the gone key lets TidyPins move the marks of removed
 * entrances. The static caches sites and goneMap are parsed again only when the raw key text
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    // The surface entrance of the halls: a themed doorway in the world that sends
    // players into a run.
    public class HallsGate : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Name of the prefab built in RegisterPrefab; AllWith searches by it to list every gate
        /// ZDO in the world.
        /// </summary>
        public const string PrefabId = "PoV_HallsGate";

        /// <summary>
        /// Theme stored as an int on the gate's ZDO, written by Setup and read by Theme, LayoutOf
        /// and ServerEnter when a run is created.
        /// </summary>
        private const string ThemeKey = "h.gtheme";
        /// <summary>
        /// 0 or 1; LayoutOf picks layout 'b' for 1 and 'a' otherwise, and Spawn sets it from the
        /// parity of zone.x + zone.y so it matches Reach.
        /// </summary>
        private const string VariantKey = "h.gvar";
        /// <summary>
        /// Site name: "x_y" of the zone for world sites, or a "t"-prefixed name for gates made by
        /// SpawnAt; readers fall back to the ZDO id when it is missing.
        /// </summary>
        private const string SiteKey = "h.gsite";

        /// <summary>
        /// Set in Awake; every instance getter checks it for null and validity, because the ZDO can
        /// go away before the component does.
        /// </summary>
        private ZNetView nview;
        /// <summary>
        /// The template gate built once per process; instances are cloned from it, and null here
        /// stops the server patches from doing anything.
        /// </summary>
        private static GameObject prefab;
        /// <summary>
        /// Inactive, DontDestroyOnLoad holder for the template, so the template itself never
        /// becomes active and never runs Awake or Tick.
        /// </summary>
        private static Transform shelf;

        /// <summary>
        /// Client-to-server ask; its package is read in EnterOn in the order Send writes it.
        /// </summary>
        private const string EnterRpc = "PoV_HallsEnter";
        /// <summary>
        /// Server-to-client answer carrying a landing position and a reason string.
        /// </summary>
        private const string EnterOkRpc = "PoV_HallsEnterOk";
        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on; a new instance (a new session)
        /// makes Register add them again instead of skipping.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// The last gate and fresh flag sent, kept so a "leave:" answer can resend the same ask
        /// once the old copy is left.
        /// </summary>
        private static ZDOID lastGate;
        private static bool lastFresh;
        /// <summary>
        /// Set to false by Send and to true by the answer handler; Silence reads it to tell whether
        /// the server replied.
        /// </summary>
        private static bool answered;
        /// <summary>
        /// Counts asks so a timeout timer belonging to an older ask stays silent once a newer one
        /// has been sent.
        /// </summary>
        private static int asks;
        /// <summary>
        /// Seconds Silence waits for an answer before it logs the server as silent.
        /// </summary>
        internal const float AnswerWait = 6f;

        // One row per entrance site of this world, written into the world's keys.
        private sealed class SiteRow
        {
            /// <summary>
            /// Zone whose name "x_y" becomes the site key and whose record key is built by KeyOf.
            /// </summary>
            public Vector2s Zone;
            public Heightmap.Biome Biome;
            /// <summary>
            /// True when the gate is put in place of the zone's not-yet-placed dungeon during
            /// PlaceLocations; saved as flag 1, while Late is saved as 2 and neither as 0.
            /// </summary>
            public bool Replace;
            // The entrance stands beside the dungeon rather than instead of it.
            public bool Late;
        }

        /// <summary>
        /// A candidate spot from Targets: At is a dungeon location's position when Location is
        /// true, otherwise a free zone centre; FromStart is the flat distance to the start point,
        /// used only in the log.
        /// </summary>
        internal sealed class Target
        {
            public Heightmap.Biome Biome;
            public Vector2s Zone;
            public Vector3 At;
            public string Kind;
            public bool Location;
            public float FromStart;
        }

        /// <summary>
        /// Client-side visual objects from the last Dress, destroyed and rebuilt on each call so a
        /// re-dress never leaves duplicate pieces.
        /// </summary>
        private readonly List<GameObject> decor = new List<GameObject>();

        internal static GameObject Prefab => prefab;

        /// <summary>
        /// Falls back to Meadows when the view is gone; otherwise the stored int is cast straight
        /// to Theme.
        /// </summary>
        public Theme Theme
        {
            get
            {
                if (nview == null || !nview.IsValid()) return Theme.Meadows;
                return (Theme)nview.GetZDO().GetInt(ThemeKey, 0);
            }
        }
        /// <summary>
        /// Level comes from Encounter.Level on this view; Setup calls it once while the spot is
        /// loaded.
        /// </summary>
        public int Level => Encounter.Level(nview);
        /// <summary>
        /// Tier is derived from Level; tier 0 is the training path in the hover text and earns no
        /// points.
        /// </summary>
        public int Tier => HallsDefs.TierOf(Level);
        // The site this gate belongs to, read by the run, the boss and the map of this copy.
        public string Site
        {
            get
            {
                if (nview == null || !nview.IsValid()) return "";
                return nview.GetZDO().GetString(SiteKey, Encounter.Id(nview));
            }
        }
        /// <summary>
        /// Null when the view is invalid; HallsCooldown reads the rest timer through it.
        /// </summary>
        internal ZDO Zdo
        {
            get
            {
                if (nview == null || !nview.IsValid()) return null;
                return nview.GetZDO();
            }
        }
        /// <summary>
        /// Every gate that has run Awake; OnDestroy removes it, so the list holds only live
        /// components.
        /// </summary>
        internal static readonly List<HallsGate> Live = new List<HallsGate>();

        /// <summary>
        /// Pairs with Awake's Add; Awake adds before any check, so every instance that is added is
        /// also removed here.
        /// </summary>
        private void OnDestroy()
        {
            Live.Remove(this);
        }

        /// <summary>
        /// A view without a ZDO stays in Live but gets no layer, dressing or ticking.
        /// </summary>
        private void Awake()
        {
            Live.Add(this);
            nview = GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;
            // The piece layer lets the gate be hit and targeted like other props.
            gameObject.layer = HallsProp.PieceLayer;
            Dress();
            // First Tick after 0.5 s, then once per second until a stop condition cancels it.
            InvokeRepeating(nameof(Tick), 0.5f, 1f);
        }

        /// <summary>
        /// Number of snaps that reported success; ticking stops after six.
        /// </summary>
        private int grounded;
        /// <summary>
        /// Keeps settling the gate onto the ground while its zone loads around it.
        /// </summary>
        private void Tick()
        {
            if (nview == null || !nview.IsValid()) { CancelInvoke(nameof(Tick)); return; }
            // A gate already seated keeps where it was put.
            int seat = nview.GetZDO().GetInt("h.gseat", 0);
            if (seat == 1 || seat == 2) { CancelInvoke(nameof(Tick)); return; }
            // Only snaps that return true count; a false result (ground not ready) leaves the gate
            // ticking, so one unseated gate keeps trying every second.
            if (Encounter.Snap(nview, transform, 0.3f)) { if (++grounded >= 6) CancelInvoke(nameof(Tick)); }
        }

        /// <summary>
        /// Same call that Reach makes from zone parity, so the layout drawn matches the radius used
        /// when the spot was chosen.
        /// </summary>
        private static Layout LayoutOf(ZDO z)
        {
            Theme th = (Theme)z.GetInt(ThemeKey, 0);
            int variant = z.GetInt(VariantKey, 0);
            return HallsRooms.Get(HallsRooms.Kind.Entrance, th, Trial.Watch, variant == 1 ? 'b' : 'a');
        }

        // Where the Exit rune sends you: in front of the gate door.
        internal static Vector3 OutsideOf(ZDO gz)
        {
            // The "out" anchor is in gate space, defaults to 3.2 m in front on negative z, and is
            // lifted 0.3 m before being rotated by the gate's rotation; an unrotated gate at (100,
            // 20, 50) with no anchor gives (100, 20.3, 46.8).
            return gz.GetPosition() + gz.GetRotation() * (LayoutOf(gz).Anchor("out", new Vector3(0f, 0f, -3.2f)) + Vector3.up * 0.3f);
        }

        /// <summary>
        /// Lands 0.5 m above the point; a refused teleport is retried only when no other teleport
        /// is already under way.
        /// </summary>
        internal static void ExitTo(Player p, Vector3 to)
        {
            if (p.TeleportTo(to + Vector3.up * 0.5f, p.transform.rotation, true))
            { p.StartCoroutine(CheckLanding(p, to)); return; }
            if (!p.IsTeleporting()) p.StartCoroutine(ExitLater(p, to));
        }
        /// <summary>
        /// Tries again every 0.25 s; the 4 s limit gives at most sixteen more tries, and a
        /// destroyed or dead player ends it early.
        /// </summary>
        private static System.Collections.IEnumerator ExitLater(Player p, Vector3 to)
        {
            // Retried for a few beats; if it never goes through, nothing more is done.
            for (float t = 0f; ; t += 0.25f)
            {
                if (t >= 4f || p == null || p.IsDead()) yield break;
                yield return new WaitForSeconds(0.25f);
                if (p != null && p.TeleportTo(to + Vector3.up * 0.5f, p.transform.rotation, true)) break;
            }
            yield return CheckLanding(p, to);
        }
        // Waits until the teleport is over and the zone below the player is loaded,
        // then checks whether the player stands free.
        private static System.Collections.IEnumerator CheckLanding(Player p, Vector3 to)
        {
            // The first half second lets the teleport begin; the loop then waits up to 60 s for it
            // to end and the zone below to load, plus one more second for ground and objects to
            // settle.
            yield return new WaitForSeconds(0.5f);
            for (float t = 0f; t < 60f && p != null && (p.IsTeleporting()
                || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(p.transform.position)); t += 0.5f)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(1f);
            Unstick(p, to);
        }
        // A player landed inside something near the exit is moved to a free spot nearby.
        internal static bool Unstick(Player p, Vector3 to)
        {
            if (p == null || p.IsDead() || p.transform.position.y > 3000f
                || HallsRooms.Flat(p.transform.position, to) > 30f) return false;
            if (Encounter.Standable(p.transform.position)) return false;
            // Searches within 16 m of the exit point, not around where the player ended up.
            var free = Encounter.StandableNear(to, 16f);
            if (free == null) { Plugin.Log?.LogWarning($"[Halls] exit at {to:0}: no free room nearby"); return false; }
            Plugin.Log?.LogInfo($"[Halls] exit at {to:0}: spot taken, player placed at {free.Value:0.0}");
            HallsRun.Place(p, free.Value);
            return true;
        }

        // The gate frame and its pieces come from the theme's entrance layout; the
        // door is a dark block in the frame, with a glow when there is no frame.
        private void Dress()
        {
            // The `if (g)` test uses Unity's overloaded bool, so objects already destroyed are
            // skipped.
            foreach (var g in decor) if (g) Destroy(g);
            decor.Clear();
            Layout gL = LayoutOf(nview.GetZDO());
            Vector3 p1 = gL.Anchor("gate", new Vector3(0, 1.4f, 0));
            // A size of zero on either axis means the layout has no fitted gate box, which selects
            // the default door, collider and glow below.
            Vector3 gSz = gL.SizeOf("gate", 0);
            bool fitted = gSz.x > 0.1f && gSz.y > 0.1f;
            var col = GetComponent<BoxCollider>();
            if (col != null)
            {
                // The collider is the gate box plus 0.8 m each way and at least 1.2 m deep: a 2.4
                // × 3.0 × 0.5 gate gives 3.2 × 3.8 × 1.2 centred on the gate anchor; otherwise it
                // keeps the template's default size.
                if (fitted) { col.size = new Vector3(gSz.x + 0.8f, gSz.y + 0.8f, Mathf.Max(1.2f, gSz.z)); col.center = p1; }
                else { col.size = new Vector3(3.2f, 3.4f, 1.2f); col.center = new Vector3(0, 1.7f, 0); }
            }
            // A dedicated server builds no meshes: colliders and gameplay stay.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            // Built pieces are passed through HallsProp.Gut and kept in decor so the next Dress
            // clears them.
            var pieces = gL.Build(transform);
            foreach (var p in pieces) { HallsProp.Gut(p); decor.Add(p); }
            // The dark door fills the fitted gate box at 0.15 m thick, or a default 2.4 × 2.8
            // panel when there is no box.
            var door = HallsProp.Block(transform, fitted ? new Vector3(gSz.x, gSz.y, 0.15f) : new Vector3(2.4f, 2.8f, 0.15f),
                new Color(0.01f, 0.012f, 0.02f, 1f));
            decor.Add(door);
            if (fitted)
            {
                // Fitted doors sit on the gate anchor and take only the yaw of the layout's gate
                // part.
                door.transform.localPosition = p1;
                door.transform.localRotation = Quaternion.Euler(0f, gL.RotOf("gate").y, 0f);
            }
            else door.transform.localPosition = p1 + new Vector3(0f, -1.4f, 0.05f);
            // Only an unframed gate gets the warm point light.
            if (fitted) return;
            var glow = new GameObject("glow");
            glow.transform.SetParent(transform, false);
            glow.transform.localPosition = new Vector3(0f, 2.2f, -0.8f);
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1.0f, 0.78f, 0.45f);
            light.range = 6f;
            light.intensity = 1.2f;
            decor.Add(glow);
        }

        /// <summary>
        /// Only the owner writes, so two clients never race on the keys; Dress runs again because
        /// Awake already dressed the gate with theme 0 and variant 0 before these keys existed.
        /// </summary>
        internal void Setup(Theme th, int variant, string site)
        {
            if (!nview.IsOwner()) return;
            ZDO z = nview.GetZDO();
            z.Set(ThemeKey, (int)th);
            z.Set(VariantKey, variant);
            z.Set(SiteKey, site);
            // The result is discarded; the call is made for the level it stores on the view while
            // the ground is loaded.
            Encounter.Level(nview); // reads the height at the spot, once, while it is loaded
            Dress();
        }

        public float GetHoverOffset() { return 0f; }
        public string GetHoverName() { return HallsDefs.Name; }
        /// <summary>
        /// Builds one of two texts: the map-lobby text when HallMapRun.On, otherwise the run text
        /// with floors, points, training note and rest state. Both end with the enter and
        /// alternate-use key hints and pass through Localize so the $KEY tokens become the bound
        /// keys.
        /// </summary>
        public string GetHoverText()
        {
            if (nview == null || !nview.IsValid()) return "";
            var sb = new StringBuilder();
            int tier = Tier;
            if (HallMapRun.On)
            {
                sb.Append(HallsDefs.Name).Append("  <color=#9A9A9A>").Append(string.Format(L.Id("enc.level", "Level {0}"), Level)).Append("</color>\n");
                sb.Append("<color=#e5c581>").Append(tier > 0 ? HallsDefs.TierRoman(tier) + " · " : "").Append(HallsDefs.TierName(tier)).Append("</color>");
                sb.Append("  <color=#9A9A9A>").Append(L.Id("enc.hmap.gate-hint", "A lobby with the book of the halls: build a map from room items and launch it")).Append("</color>");
                var mep = Player.m_localPlayer;
                // In map mode the reward shown is a flat 2 points when the tier has not been kept.
                if (tier > 0 && mep != null) sb.Append("\n").Append(HallsPoints.Has(mep, tier)
                    ? "<color=#b7cd8b>" + L.Id("enc.halls.kept", "Oath kept: no more points from this tier") + "</color>"
                    : "<color=#e5c581>" + string.Format(L.Id("enc.hmap.points-here", "The final guardian of a map here: +{0} ascension points"), 2) + "</color>");
                sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.halls.enter", "Enter"));
                sb.Append("  [<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ").Append(L.Id("enc.hmap.new-lobby", "A lobby of your own"));
                return Localization.instance.Localize(sb.ToString());
            }
            sb.Append(HallsDefs.Name).Append("  <color=#9A9A9A>").Append(string.Format(L.Id("enc.level", "Level {0}"), Level)).Append("</color>\n");
            sb.Append("<color=#e5c581>").Append(tier > 0 ? HallsDefs.TierRoman(tier) + " · " : "").Append(HallsDefs.TierName(tier)).Append("</color>");
            sb.Append("  <color=#9A9A9A>").Append(string.Format(L.Id("enc.halls.floors-rooms", "{0} floors of {1} rooms, each ending with its boss"), HallsDefs.FloorsOfLevel(Level), HallsDefs.FloorRooms)).Append("</color>");
            var me = Player.m_localPlayer;
            // Plain mode shows 2 points per tier not yet marked up to this one: at tier 3 with
            // marks {1} that is 2 × (3 − 1) = 4; Max keeps it from going below zero.
            if (tier > 0 && me != null) sb.Append("\n").Append(HallsPoints.Has(me, tier)
                ? "<color=#b7cd8b>" + L.Id("enc.halls.kept", "Oath kept: no more points from this tier") + "</color>"
                : "<color=#e5c581>" + string.Format(L.Id("enc.halls.points-here", "Victory: +{0} ascension points"), 2 * Mathf.Max(0, tier - HallsPoints.Marks(me).Count(t => t <= tier))) + "</color>");
            if (tier == 0) sb.Append("\n<color=#9A9A9A>").Append(L.Id("enc.halls.training", "Training path: loot only, no ascension points")).Append("</color>");
            // While the gate rests, the line offers the rune when the player carries one, or a
            // hint otherwise; the enter line still follows.
            if (HallsCooldown.Resting(this))
            {
                sb.Append("\n<color=#e0a060>").Append(string.Format(L.Id("enc.halls.rest-for", "The halls rest until dawn: {0}"), HallsCooldown.Text(HallsCooldown.Left(Zdo)))).Append("</color>");
                sb.Append("\n").Append(HallsCooldown.HasRune(me) ? "[<color=yellow><b>$KEY_Use</b></color>] "
                    + L.Id("enc.halls.use-opengate", "Use the Rune of the Open Gate") : "<color=#9A9A9A>" + L.Id("enc.halls.opengate-hint", "A Rune of the Open Gate wakes them") + "</color>");
            }
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] ").Append(L.Id("enc.halls.enter", "Enter"));
            sb.Append("  [<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ").Append(L.Id("enc.halls.new", "Start a new run"));
            return Localization.instance.Localize(sb.ToString());
        }

        // Used (F) enters; used with the place key held forces a fresh copy.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            var p = user as Player;
            if (p == null || p != Player.m_localPlayer) return false;
            // In plain mode a resting gate may take the press for its cooldown handling; when
            // UseAtGate returns true, no entry is sent.
            if (!HallMapRun.On && HallsCooldown.UseAtGate(p, this)) return true;
            // alt (the place key held) asks the server for a fresh run instead of joining one.
            Enter(this, p, fresh: alt);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // The run lives on the server, so the entry is a routed call to it.
        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            // Registered on every peer, but Send routes the ask only to the server peer.
            ZRoutedRpc.instance.Register<ZPackage>(EnterRpc, EnterOn);
            // The server's answer: where to land, and why.
            ZRoutedRpc.instance.Register<ZPackage>(EnterOkRpc, (sender, pkg) =>
            {
                Vector3 pos = pkg.ReadVector3();
                string why = pkg.ReadString();
                var me = Player.m_localPlayer;
                // Marked answered before the player check, so Silence stays quiet even when the
                // player has gone.
                answered = true;
                if (me == null) return;
                bool map = HallMapRun.On;
                // A map launch still tied to another copy: leave it first, then ask again.
                if (map && why.StartsWith("leave:"))
                {
                    var gate = lastGate; var fresh = lastFresh;
                    // Everything after the 6-character "leave:" prefix names the copy to leave;
                    // the callback resends the stored gate and fresh flag with the leave string s.
                    HallMapLeave.AtGate(why.Substring(6), s => Send(gate, fresh, s));
                    return;
                }
                // Any reason, including "new", "rejoin" or "cooldown:…", goes to the UI matching
                // the current mode.
                if (why.Length > 0)
                {
                    if (map) HallMapUI.Say(why);
                    else HallsUI.Say(null, why, true);
                }
                // A zero position means the server found no landing, so the player stays where
                // they are.
                if (pos == Vector3.zero) return;
                // Where this client stood, so the exit rune answers with the gate.
                me.m_customData["pt.halls.out"] = Grave.EncodePosition(me.transform.position);
                me.StartCoroutine(GoIn(me, pos));
                if (map) HallMapRunDeath.Arrive(pos);
            });
        }

        // Server side of the entry: reads the ask, finds the landing and answers the sender.
        private static void EnterOn(long sender, ZPackage pkg)
        {
            Vector3 pos = Vector3.zero;
            string why = "gate-error";
            ZDOID gate = ZDOID.None;
            long pid = 0L;
            try
            {
                gate = pkg.ReadZDOID();
                pid = pkg.ReadLong();
                string name = pkg.ReadString();
                bool fresh = pkg.ReadBool();
                // The leave string is read only when bytes remain, so a package without it is read
                // as an empty string.
                string leave = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
                // Only the player named in the ask may enter, join or leave in that name.
                if (!HallMapRun.SenderIs(sender, pid))
                {
                    why = "gate-error";
                    Plugin.Log?.LogWarning($"[Halls] entry at gate {gate}: sender {sender} does not match player {pid}");
                }
                else if (ZDOMan.instance.GetZDO(gate) == null)
                {
                    why = "gate-gone";
                    Plugin.Log?.LogWarning($"[Halls] entry: the server does not know gate {gate} (player {pid})");
                }
                else
                {
                    var result = ServerEnter(gate, pid, name, fresh, leave);
                    pos = result.Item1;
                    why = result.Item2;
                    // BringFallen is called only when a landing was found, with the player id and
                    // the landing point.
                    if (pos != Vector3.zero) HallsFloor.BringFallen(pid, pos);
                }
            }
            catch (Exception e)
            {
                pos = Vector3.zero;
                why = "gate-error";
                Plugin.Log?.LogError($"[Halls] entry at gate {gate} (player {pid}): {e}");
            }
            // Kept in its own try so that an exception in the answer is logged without affecting
            // the outcome above.
            try
            {
                var answer = new ZPackage();
                answer.Write(pos);
                answer.Write(why ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, EnterOkRpc, answer);
            }
            catch (Exception e) { Plugin.Log?.LogError("[Halls] entry response: " + e); }
        }

        // The move goes through Player.TeleportTo, as the vanilla dungeon portals do;
        // a refused move is retried for a few beats.
        private static System.Collections.IEnumerator GoIn(Player me, Vector3 pos)
        {
            for (float t = 0f; me != null && !me.TeleportTo(pos, me.transform.rotation, true); t += 0.25f)
            {
                if (t >= 4f) yield break;
                yield return new WaitForSeconds(0.25f);
            }
            if (me == null) yield break;
            HallsFade.Arrive(pos);
            HallsRun.Fx("sfx_dungeon_enter", me.transform.position);
            HallsRun.Fx("vfx_odin_despawn", me.transform.position);
        }

        /// <summary>
        /// An invalid or destroyed gate sends nothing; the Player argument is not used, and Send
        /// acts for the local player.
        /// </summary>
        public static void Enter(HallsGate gate, Player p, bool fresh)
        {
            if (gate == null || gate.nview == null || !gate.nview.IsValid()) return;
            Send(gate.nview.GetZDO().m_uid, fresh, "");
        }
        /// <summary>
        /// The write order here (ZDOID, long, string, bool, string) must stay the same as EnterOn's
        /// read order.
        /// </summary>
        private static void Send(ZDOID gate, bool fresh, string leave)
        {
            Register();
            var me = Player.m_localPlayer;
            if (me == null || gate.IsNone() || ZRoutedRpc.instance == null) return;
            // Stored before sending, so a "leave:" answer can resend this same ask.
            lastGate = gate; lastFresh = fresh;
            var pkg = new ZPackage();
            pkg.Write(gate);
            pkg.Write(me.GetPlayerID());
            pkg.Write(me.GetPlayerName());
            pkg.Write(fresh);
            pkg.Write(leave ?? "");
            answered = false;
            // The ask number is captured now, so only this ask's own timer may report it as
            // unanswered.
            int ask = ++asks;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), EnterRpc, pkg);
            me.StartCoroutine(Silence(ask, gate));
        }
        // Reports an ask the server never answered, unless a newer ask replaced it.
        private static System.Collections.IEnumerator Silence(int ask, ZDOID gate)
        {
            yield return new WaitForSeconds(AnswerWait);
            if (answered || ask != asks) yield break;
            Plugin.Log?.LogWarning($"[Halls] gate {gate}: the server did not answer within {AnswerWait:0} s");
            if (HallMapRun.On) HallMapUI.Say("gate-silent");
        }

        // The enter door, asked automatically; used by the automatic trials.
        internal static void TestAsk(ZDOID gate)
        {
            Send(gate, false, "");
        }

        /// <summary>
        /// GetAllZDOsWithPrefabIterative returns false until the scan is finished, with index
        /// carrying its progress, so the empty loop runs it to completion in one call; without
        /// ZDOMan the list is empty.
        /// </summary>
        private static List<ZDO> AllWith(string prefabName)
        {
            var all = new List<ZDO>();
            int index = 0;
            if (ZDOMan.instance == null) return all;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, all, ref index)) { }
            return all;
        }
        /// <summary>
        /// Parses an id list stored under key on the run's ZDO, treating a missing key as "".
        /// </summary>
        private static List<long> Ids(ZDO z, string key) { return HallsRun.Ids(z.GetString(key, "")); }

        // Where a person arrives in a run: the spawn of its start set, in the run's slot.
        private static Vector3 SetSpawn(ZDO run, Vector3 origin)
        {
            var th = (Theme)run.GetInt("h.theme", 0);
            // Only the start origin with floors present selects variant 1; every other origin uses
            // variant 0.
            var lay = HallsRooms.Get(HallsRooms.Kind.Entrance, th, Trial.Watch, origin == HallsRun.StartAt && HallsRooms.Floors > 0 ? 1 : 0);
            return run.GetVec3("h.slot", run.GetPosition()) + origin + lay.Anchor("spawn-player", new Vector3(0f, 0f, 2.4f))
                + Vector3.up * 0.4f;
        }
        // Whether this player's tombstone lies in the run's lane.
        private static bool GraveIn(ZDO run, long pid)
        {
            foreach (var d in AllWith("Player_tombstone"))
                if (d.GetLong(ZDOVars.s_owner, 0L) == pid && HallsRooms.Flat(d.GetPosition(), run.GetVec3("h.slot", run.GetPosition())) < 125f && d.GetPosition().y > 3000f) return true;
            return false;
        }

        // ---------------- server ----------------

        // Rejoins a run the player belongs to, joins one waiting at this gate, or starts a new one.
        internal static (Vector3, string) ServerEnter(ZDOID gateId, long pid, string name, bool fresh, string leave = "")
        {
            ZDO gz = ZDOMan.instance.GetZDO(gateId);
            if (gz == null) return (Vector3.zero, "");
            // In map mode the map runs handle the whole entry, including the leave string.
            if (HallMapRun.On) return HallMapRun.ServerEnter(gz, pid, name, fresh, leave);
            var runs = AllWith("PoV_HallsRun");
            foreach (var run in runs)
            {
                int status = run.GetInt("h.status", 0);
                var party = Ids(run, "h.party");
                // Only runs whose party lists this player are considered for rejoining.
                if (!party.Contains(pid)) continue;
                var dead = Ids(run, "h.dead");
                var quit = Ids(run, "h.quit");
                bool alive = !dead.Contains(pid) && !quit.Contains(pid);
                // A living member of a running run (status 1) goes to the start when h.node is
                // below 0, otherwise to the lobby.
                if (status == 1 && alive)
                    return (SetSpawn(run, run.GetInt("h.node", -1) < 0 ? HallsRun.StartAt : HallsRun.LobbyAt), "rejoin");
                // A dead member returns at the start while any member is neither dead nor quit;
                // otherwise only when their grave is still in the run's lane. A member who quit
                // falls through to the rules below.
                if (dead.Contains(pid))
                {
                    bool fellows = party.Any(x => !dead.Contains(x) && !quit.Contains(x));
                    if (status == 1 && fellows) return (SetSpawn(run, HallsRun.StartAt), "fellows");
                    if (GraveIn(run, pid)) return (SetSpawn(run, HallsRun.StartAt), "grave");
                }
            }
            if (HallsCooldown.Resting(gz)) return (Vector3.zero, "cooldown:" + HallsCooldown.Text(HallsCooldown.Left(gz)));
            // Without fresh, the first waiting run (status 0) of this gate's key is joined; fresh
            // always skips to a new run.
            if (!fresh)
                foreach (var run in runs)
                    if (run.GetInt("h.status", 0) == 0 && run.GetString("h.gateid", "") == GateKey(gz))
                        return (SetSpawn(run, HallsRun.StartAt), "joined");
            var slot = FreeSlot(gz.GetPosition(), runs);
            // "full" when all 12 rings around the gate are taken even after clearing.
            if (slot == null) return (Vector3.zero, "full");
            var hr = UnityEngine.Object.Instantiate(HallsRun.Prefab, slot.Value, Quaternion.identity).GetComponent<HallsRun>();
            // The gate's stored level is preferred; 0 or less means it was never stored, so the
            // ground level at the gate is read instead.
            int lvl = gz.GetInt("pt.enc.lvl", 0);
            if (lvl <= 0) lvl = Encounter.LevelAt(gz.GetPosition());
            // Mixing in the current tick count gives each new run its own seed, even for the same
            // player at the same gate.
            int seed = LootDrops.SeedOf(GateKey(gz) + ":" + pid + ":" + DateTime.UtcNow.Ticks);
            Vector3 outside = OutsideOf(gz);
            hr.Setup(seed, lvl, (Theme)gz.GetInt(ThemeKey, 0), outside, GateKey(gz), pid, name);
            Plugin.Log?.LogInfo($"[Halls] new run {hr.Id} at entrance {GateKey(gz)}: lvl {lvl}, tier {HallsDefs.TierOf(lvl)}, slot {slot.Value}");
            return (SetSpawn(hr.Z, HallsRun.StartAt), "new");
        }

        /// <summary>
        /// World gates use their site name, so runs and records join on "x_y"; a gate without one
        /// uses its ZDO id in hex.
        /// </summary>
        private static string GateKey(ZDO gz)
        {
            return gz.GetString(SiteKey, gz.m_uid.ID.ToString("x"));
        }
        internal static string KeyOf(ZDO gz) { return GateKey(gz); }

        // A free slot for a run high above the world, in rings around the gate. On the
        // second pass, finished runs nobody is near and nobody has a grave in are cleared.
        private static Vector3? FreeSlot(Vector3 near, List<ZDO> runs)
        {
            int cx = Mathf.RoundToInt(near.x / 400f);
            int cz = Mathf.RoundToInt(near.z / 400f);
            var people = ZNet.instance != null ? ZNet.instance.GetPeers().Select(p => p.m_refPos).ToList() : new List<Vector3>();
            if (Player.m_localPlayer != null) people.Add(Player.m_localPlayer.transform.position);
            // Pass 0 only looks for an empty cell; pass 1 walks the same cells again and may clear
            // runs.
            for (int pass = 0; pass < 2; pass++)
                for (int ring = 0; ring <= 12; ring++)
                    for (int dx = -ring; dx <= ring; dx++)
                        for (int dz = -ring; dz <= ring; dz++)
                        {
                            if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != ring) continue;
                            var at = new Vector3((cx + dx) * 400f, 5450f, (cz + dz) * 400f);
                            if (at.magnitude > 10000f) continue;
                            bool taken = false;
                            foreach (var run in runs)
                            {
                                if (HallsRooms.Flat(run.GetVec3("h.slot", run.GetPosition()), at) > 200f) continue;
                                int status = run.GetInt("h.status", 0);
                                bool over = status == 2 || status == 3 || status == 4;
                                // A person above 3000 within 145 m of the slot is taken to be in
                                // the run, which keeps it from being cleared.
                                bool watched = people.Any(p => p.y > 3000f && HallsRooms.Flat(p, run.GetVec3("h.slot", run.GetPosition())) < 145f);
                                bool grave = AllWith("Player_tombstone").Any(t => t.GetPosition().y > 3000f && HallsRooms.Flat(t.GetPosition(), run.GetVec3("h.slot", run.GetPosition())) < 125f);
                                // Only runs with status 2, 3 or 4 that nobody is in and that hold
                                // no grave are destroyed; the first run that is kept marks the
                                // cell taken and ends the check of that cell.
                                if (pass == 1 && over && !watched && !grave) DropZdo(run);
                                else { taken = true; break; }
                            }
                            if (!taken) return at;
                        }
            return null;
        }

        /// <summary>
        /// Rows are "x_y_biome_flag" joined by '.', with flag 1 for Replace, 2 for Late and 0
        /// otherwise.
        /// </summary>
        private const string SitesKey = "pov_hallssites";
        /// <summary>
        /// Record key prefix; the full key is prefix + "x_y" with '-' written as 'm', and its value
        /// is "x_z_level" of the gate.
        /// </summary>
        internal const string GateKeyPrefix = "pov_hallsgate_";
        private static List<SiteRow> sites;
        private static string sitesWorld, sitesRaw;
        private static float nextLook;
        /// <summary>
        /// Used three ways: the farthest a beside-entrance may stand from its dungeon, how close an
        /// old site must be to count for a new target, and how near a player must be before a zone
        /// that is not loaded is worked on.
        /// </summary>
        internal const float Near = 250f;
        /// <summary>
        /// The least flat distance between two targets of the same biome.
        /// </summary>
        private const float Apart = 600f;
        /// <summary>
        /// Set to PlaceDone once Place has run; while it holds "1", Place returns at once.
        /// </summary>
        internal const string PlaceKey = "pov_hallsplace";
        internal const string PlaceDone = "1";
        internal const string GoneKey = "pov_hallsgone";       // entrances this world had, and taken away again
        internal const string DeferKey = "pov_hallsdefer";     // old entrances waiting to be taken down
        private static string goneRaw;
        /// <summary>
        /// Record key mapped to the biome of the entrance that was removed; TidyPins uses it to
        /// move that biome's mark.
        /// </summary>
        private static Dictionary<string, Heightmap.Biome> goneMap = new Dictionary<string, Heightmap.Biome>();
        /// <summary>
        /// Time of the next TidyPins pass, five seconds apart.
        /// </summary>
        private static float nextPins;

        // The site list of this world, read once per change of its key; the server
        // lays it out on first use.
        private static List<SiteRow> Sites()
        {
            var zs = ZoneSystem.instance;
            var wg = WorldGenerator.instance;
            if (zs == null || wg == null || ZNet.instance == null) return new List<SiteRow>();
            string world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            string raw;
            bool has = WorldKeys.Get(SitesKey, out raw) && !string.IsNullOrEmpty(raw);
            if (sites != null && sitesWorld == world && (sites.Count > 0 || ZNet.instance.IsServer()) && (!has || raw == sitesRaw))
            {
                // On the server every call also gives Place a chance; it returns at once once the
                // place key holds "1".
                if (ZNet.instance.IsServer()) Place();
                return sites;
            }
            sitesWorld = world;
            sites = new List<SiteRow>();
            sitesRaw = raw;
            if (has)
            {
                foreach (string row in raw.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var f = row.Split('_');
                    short x, y; int b;
                    // Rows with fewer than four fields or unparsable numbers are skipped without a
                    // log.
                    if (f.Length >= 4 && short.TryParse(f[0], out x) && short.TryParse(f[1], out y) && int.TryParse(f[2], out b))
                        sites.Add(new SiteRow { Zone = new Vector2s(x, y), Biome = (Heightmap.Biome)b, Replace = f[3] == "1", Late = f[3] == "2" });
                }
                if (ZNet.instance.IsServer()) Place();
                return sites;
            }
            if (!ZNet.instance.IsServer()) return sites;
            // Locations are not generated yet: clearing sitesWorld makes the next call start over
            // instead of caching the empty list.
            if (!zs.LocationsGenerated) { sitesWorld = null; return sites; }
            Place();
            return sites;
        }
        /// <summary>
        /// Updates sitesRaw along with the key, so the next Sites call sees no change and keeps the
        /// same row objects.
        /// </summary>
        private static void SaveSites()
        {
            sitesRaw = string.Join(".", sites.Select(s => s.Zone.x + "_" + s.Zone.y + "_" + (int)s.Biome + "_" + (s.Replace ? 1 : s.Late ? 2 : 0)));
            WorldKeys.Set(SitesKey + " " + sitesRaw);
        }
        /// <summary>
        /// Zone (-3, 5) gives "pov_hallsgate_m3_5"; the 'm' keeps the '-' out of the key name.
        /// </summary>
        private static string KeyOf(Vector2s zone)
        {
            return GateKeyPrefix + (zone.x + "_" + zone.y).Replace("-", "m");
        }
        // A zone made without its entrance gets one beside the dungeon instead.
        private static void AdoptMadeZones(ZoneSystem zs)
        {
            bool changed = false;
            foreach (var s in sites)
            {
                if (s.Late || !zs.IsZoneGenerated(s.Zone)) continue;
                string raw;
                if (WorldKeys.Get(KeyOf(s.Zone), out raw) && !string.IsNullOrEmpty(raw)) continue;
                s.Replace = false;
                s.Late = true;
                changed = true;
                Plugin.Log?.LogInfo($"[Halls] zone {s.Zone.x},{s.Zone.y} created without an entrance: the entrance will stand nearby");
            }
            if (changed) SaveSites();
        }

        /// <summary>
        /// Takes the game's start location name ("StartTemple" when there is no Game instance) and
        /// returns the first instance of it, or zero when none is found.
        /// </summary>
        private static Vector3 StartPoint(ZoneSystem zs)
        {
            string start = Game.instance != null ? Game.instance.m_StartLocation : "StartTemple";
            foreach (var kv in zs.m_locationInstances.Values)
                if (kv.m_location != null && kv.m_location.m_prefabName == start)
                    return kv.m_position;
            return Vector3.zero;
        }

        // The radius the biome's entrance layout occupies around its spot.
        private static float Reach(Heightmap.Biome biome, Vector2s zone)
        {
            var lay = HallsRooms.Get(HallsRooms.Kind.Entrance, HallsDefs.ThemeOf(biome), Trial.Watch, ((zone.x + zone.y) & 1) == 1 ? 'b' : 'a');
            float r = 8f;
            foreach (var p in lay.Parts) r = Mathf.Max(r, new Vector2(p.Pos.x, p.Pos.z).magnitude);
            return r + 1f;
        }

        // Finds level, free ground beside the dungeon, never over it or over a build,
        // with offsets seeded by the zone so every run picks the same spot.
        internal static bool PlaceBeside(Vector2s zone, Vector3 dungeon, Heightmap.Biome biome, bool remote = false)
        {
            // Seeding from the zone makes the draws, and therefore the chosen spot, repeat for the
            // same zone; the one generator is shared across all three passes.
            var rnd = new System.Random(zone.x * 92821 ^ zone.y * 68917 ^ 18962);
            var hits = new List<Piece>();
            float reach = Reach(biome, zone);
            var zs = ZoneSystem.instance;
            // Pass 0 makes 12 draws whose distance argument runs 45, 50, … 100 with 24 turns;
            // passes 1 and 2 make 15 draws at 60, 70, … 200 with 32 turns, and pass 2 also loosens
            // the work and diff arguments and sets the last flag.
            for (int pass = 0; pass < 3; pass++)
            {
                int rolls = pass == 0 ? 12 : 15, turns = pass == 0 ? 24 : 32;
                float start = pass == 0 ? 45f : 60f, step = pass == 0 ? 5f : 10f;
                float work = pass == 2 ? 3.5f : 5f, diff = pass == 2 ? 2.2f : 1.6f;
                for (int i = 0; i < rolls; i++)
                {
                    var around = Encounter.Ground(dungeon, start + i * step, work, turns, rnd, diff, reach, pass == 2);
                    // A candidate within the gate's reach plus 5 m of the dungeon could overlap it
                    // and is skipped.
                    if (around == null || HallsRooms.Flat(around.Value, dungeon) < reach + 5f) continue;
                    // A remote dungeon only where its tiles are already made around the spot.
                    Vector2s ground = ZoneSystem.GetZone(around.Value);
                    // A remote placement needs the candidate's zone to exist; a local one needs it
                    // loaded.
                    if (remote ? !zs.IsZoneGenerated(ground) : !zs.IsZoneLoaded(ground)) continue;
                    hits.Clear();
                    Piece.GetAllPiecesInRadius(around.Value, 14f, hits);
                    // Any player piece within 14 m of the spot rules it out.
                    if (hits.Count > 0) continue;
                    // Faces away from the dungeon.
                    Vector3 fromD = around.Value - dungeon; fromD.y = 0f;
                    // Fit may shift the spot up to 9 m and yaw it along fromD, so the door faces
                    // away from the dungeon.
                    var yawed = HallsSeat.Fit(around.Value, 9f, remote ? (Vector2s?)ground : null, biome, reach, fromD,
                        null,
                        $"{zone.x},{zone.y} next to a dungeon");
                    // After Fit moves the spot, the distance is checked again: at least reach + 5
                    // m from the dungeon and at most Near (250 m).
                    if (yawed == null || HallsRooms.Flat(yawed.Pos, dungeon) < reach + 5f
                        || HallsRooms.Flat(yawed.Pos, dungeon) > Near) continue;
                    hits.Clear();
                    Piece.GetAllPiecesInRadius(yawed.Pos, 14f, hits);
                    if (hits.Count > 0) continue;
                    if (remote && TreasureMaps.BuiltOver(yawed.Pos, 20f)) continue;
                    if (remote && Encounter.Obstructed(yawed.Pos, reach, true)) continue;
                    // Always spawned in Full mode, which also writes the site's record.
                    Spawn(yawed.Pos, yawed.Yaw, biome, zone, ZoneSystem.SpawnMode.Full, null);
                    if (pass > 0) Plugin.Log?.LogInfo($"[Halls] entrance {zone.x},{zone.y}: cramped at the dungeon, placed at {HallsRooms.Flat(yawed.Pos, dungeon):0} m (pass {pass + 1})");
                    return true;
                }
            }
            return false;
        }

        // A record whose gate is gone from a loaded zone is dropped, and the site is
        // marked to stand beside its place again.
        internal static int FindLost(ZoneSystem zs, List<ZDO> gates)
        {
            var standing = new HashSet<string>();
            var at = new List<Vector3>();
            foreach (var z in gates)
                if (z != null && z.IsValid()) { standing.Add(z.GetString(SiteKey, "")); at.Add(z.GetPosition()); }
            int gone = 0;
            foreach (var s in sites)
            {
                if (!zs.IsZoneGenerated(s.Zone) || !zs.IsZoneLoaded(s.Zone)) continue;
                string rk = KeyOf(s.Zone);
                string raw;
                if (!WorldKeys.Get(rk, out raw) || string.IsNullOrEmpty(raw)) continue;
                if (standing.Contains(s.Zone.x + "_" + s.Zone.y)) continue;
                var f = raw.Split('_');
                float x, z;
                if (f.Length >= 2 && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                    && at.Any(p => HallsRooms.Flat(p, new Vector3(x, 0, z)) < 30f)) continue;
                WorldKeys.Remove(rk);
                s.Replace = false;
                s.Late = true;
                LateEntrance.retry.Remove(s.Zone);
                gone++;
                Plugin.Log?.LogWarning($"[Halls] entrance {s.Zone.x},{s.Zone.y} ({s.Biome}) vanished from the world (record '{raw}' exists, no gate): will stand near the spot again");
            }
            if (gone > 0) SaveSites();
            return gone;
        }

        // Host tool: reports each site and sets missing entrances to be put back.
        internal static string ServerRespawn()
        {
            var zs = ZoneSystem.instance;
            if (zs == null || prefab == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return "the world is not loaded";
            Sites();
            if (sites.Count == 0) return "this world has no Halls of Oaths sites (halls.per-biome is " + HallsDefs.K("halls.per-biome") + ")";
            var bySite = new Dictionary<string, ZDO>();
            foreach (var z in AllWith(PrefabId))
            {
                string s = z.GetString(SiteKey, "");
                // The first gate found for each site is the one reported; later copies are left
                // for Tidy.
                if (s.Length > 0 && !bySite.ContainsKey(s)) bySite[s] = z;
            }
            int stands = 0, missing = 0, waiting = 0, restored = 0;
            var sb = new StringBuilder();
            foreach (var s in sites)
            {
                string site = s.Zone.x + "_" + s.Zone.y;
                string rk = KeyOf(s.Zone);
                Vector3 pos = ZoneSystem.GetZonePos(s.Zone);
                sb.Append("\n ").Append(s.Biome).Append("  zone ").Append(s.Zone.x).Append(',').Append(s.Zone.y).Append("  ");
                ZDO z1;
                if (bySite.TryGetValue(site, out z1))
                {
                    var at = z1.GetPosition();
                    stands++;
                    string raw; WorldKeys.Get(rk, out raw);
                    if (string.IsNullOrEmpty(raw))
                    {
                        // The record is rebuilt from the standing gate: rounded x, rounded z and
                        // the ground level there.
                        WorldKeys.Set($"{rk} {Mathf.RoundToInt(at.x)}_{Mathf.RoundToInt(at.z)}_{Encounter.LevelAt(at)}");
                        restored++;
                        sb.Append($"stands at {at.ToString("F0")} (its record was lost: written again)");
                    }
                    else sb.Append($"stands at {at.ToString("F0")}");
                }
                else if (!zs.IsZoneGenerated(s.Zone))
                {
                    waiting++;
                    sb.Append("near ").Append(pos.ToString("F0")).Append(": the land is not made yet, the entrance appears when someone first comes there");
                }
                else
                {
                    string raw; WorldKeys.Get(rk, out raw);
                    if (!string.IsNullOrEmpty(raw)) WorldKeys.Remove(rk);
                    s.Replace = false;        // no dungeon left to be replaced: stand beside it
                    s.Late = true;
                    LateEntrance.retry.Remove(s.Zone);
                    missing++;
                    sb.Append("near ").Append(pos.ToString("F0")).Append(": missing - put back beside the place when a player is near");
                }
            }
            SaveSites();
            // Entrances still queued for removal are reported but not removed here; Tidy does
            // that.
            int tidyWait = DeferList().Count;
            if (tidyWait > 0) sb.Append("\n ").Append(tidyWait).Append(" old entrance(s) off the rule still stand: a run is open at them or a player is beside them; taken down once free");
            Plugin.Log?.LogInfo($"[Halls] pt_halls respawn: standing {stands} (records restored {restored}), will return {missing}, waiting for ground {waiting}, old ones waiting {tidyWait}");
            return $"Halls of Oaths: {sites.Count} sites - {stands} stand, {missing} will be put back, {waiting} in land nobody has visited yet" + sb;
        }

        /// <summary>
        /// Adds a replacing Black Forest row for the zone, runs AdoptMadeZones and returns whether
        /// the row became Late, which happens only for a made zone without a record.
        /// </summary>
        internal static bool TestMadeZone(Vector2s zone)
        {
            Sites();
            sites.RemoveAll(x => x.Zone == zone);
            sites.Add(new SiteRow { Zone = zone, Biome = Heightmap.Biome.BlackForest, Replace = true });
            SaveSites();
            AdoptMadeZones(ZoneSystem.instance);
            return sites.Any(x => x.Zone == zone && x.Late);
        }
        internal static bool TestLost(Vector2s zone, Vector3 recorded)
        {
            string why;
            return TestLost(zone, recorded, out why);
        }
        /// <summary>
        /// Writes a record at recorded (level 30) for a fresh row, runs FindLost and returns
        /// whether the row became Late with its record gone; why carries the state before and
        /// after, and the row and record are removed again at the end.
        /// </summary>
        internal static bool TestLost(Vector2s zone, Vector3 recorded, out string why)
        {
            Sites();
            sites.RemoveAll(x => x.Zone == zone);
            var row = new SiteRow { Zone = zone, Biome = Heightmap.Biome.BlackForest, Replace = true };
            sites.Add(row);
            SaveSites();
            string rk = KeyOf(zone);
            WorldKeys.Set($"{rk} {Mathf.RoundToInt(recorded.x)}_{Mathf.RoundToInt(recorded.z)}_30");
            var zs = ZoneSystem.instance;
            var all = AllWith(PrefabId);
            bool recBefore; string got; recBefore = WorldKeys.Get(rk, out got) && !string.IsNullOrEmpty(got);
            int hereBefore = all.Count(g => g != null && g.IsValid() && g.GetString(SiteKey, "") == zone.x + "_" + zone.y);
            int near = all.Count(g => g != null && g.IsValid() && HallsRooms.Flat(g.GetPosition(), recorded) < 30f);
            int lostFound = FindLost(zs, all);
            bool lostAfter; string gotAfter; lostAfter = row.Late && (!WorldKeys.Get(rk, out gotAfter) || string.IsNullOrEmpty(gotAfter));
            why = $"zone {zone.x},{zone.y} made {zs.IsZoneGenerated(zone)} loaded {zs.IsZoneLoaded(zone)}, record «{got}» {recBefore}, in list {sites.Contains(row)}, " +
                  $"entrances {all.Count} (of this site {hereBefore}, within 30 m {near}), found lost {lostFound}, late {row.Late}";
            WorldKeys.Remove(rk);
            TestForget(zone);
            return lostAfter;
        }
        /// <summary>
        /// Counts gate ZDOs within r metres flat of at.
        /// </summary>
        internal static int TestGatesNear(Vector3 at, float r)
        {
            return AllWith(PrefabId).Count(g => g != null && g.IsValid() && HallsRooms.Flat(g.GetPosition(), at) < r);
        }
        /// <summary>
        /// True for a loaded, made zone that is in no site row and has no gate of its site name.
        /// </summary>
        internal static bool TestZoneFree(Vector2s zone)
        {
            var zs = ZoneSystem.instance;
            if (zs == null || !zs.IsZoneGenerated(zone) || !zs.IsZoneLoaded(zone)) return false;
            if (Sites().Any(x => x.Zone == zone)) return false;
            string site = zone.x + "_" + zone.y;
            return !AllWith(PrefabId).Any(g => g != null && g.IsValid() && g.GetString(SiteKey, "") == site);
        }
        /// <summary>
        /// Removes the zone's row and saves the list; its record key is left untouched.
        /// </summary>
        internal static void TestForget(Vector2s zone)
        {
            Sites();
            sites.RemoveAll(x => x.Zone == zone);
            SaveSites();
        }
        internal static string TestKey(Vector2s zone) { return KeyOf(zone); }
        /// <summary>
        /// Fits a gate within 15 m of site (or shift) and spawns it in Full mode, which writes a
        /// record as well; returns nulls when no spot fits.
        /// </summary>
        internal static (GameObject, HallsSeat.Spot) TestPlace(Vector3 site, Heightmap.Biome biome, Vector2s zone, float shift = 15f)
        {
            var spot = HallsSeat.Fit(site, shift, null, biome, Reach(biome, zone), null, null, "check");
            if (spot != null) return (Spawn(spot.Pos, spot.Yaw, biome, zone, ZoneSystem.SpawnMode.Full, null), spot);
            return (null, null);
        }
        /// <summary>
        /// Replaces any row for the zone with one of the given biome and Replace flag.
        /// </summary>
        internal static void TestAddSite(Vector2s zone, Heightmap.Biome biome, bool replace)
        {
            Sites();
            sites.RemoveAll(x => x.Zone == zone);
            sites.Add(new SiteRow { Zone = zone, Biome = biome, Replace = replace });
            SaveSites();
        }

        /// <summary>
        /// Goes through Sites(), so on the server a lookup may first run Place.
        /// </summary>
        private static SiteRow SiteAt(Vector2s zone)
        {
            foreach (var s in Sites())
                if (s.Zone == zone) return s;
            return null;
        }

        // Lays a gate down for a site and writes its record: position and level.
        private static GameObject Spawn(Vector3 at, float yaw, Heightmap.Biome biome, Vector2s zone, ZoneSystem.SpawnMode mode, List<GameObject> spawned)
        {
            if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            string site = zone.x + "_" + zone.y;
            go.GetComponent<HallsGate>().Setup(HallsDefs.ThemeOf(biome), (zone.x + zone.y) & 1, site);
            if (mode == ZoneSystem.SpawnMode.Ghost)
            {
                spawned.Add(go);
                ZNetView.FinishGhostInit();
            }
            HallsSeat.Seat(go, mode, spawned, 1);
            int lvl = Encounter.LevelAt(at);
            WorldKeys.Set(GateKeyPrefix + site.Replace("-", "m") + " " + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z) + "_" + lvl);
            Plugin.Log?.LogInfo($"[Halls] entrance {site} ({biome}) lvl {lvl} at {at}");
            return go;
        }

        // A test gate at a given spot, with a site of its own.
        public static HallsGate SpawnAt(Vector3 at, float yaw)
        {
            if (prefab == null) return null;
            var g = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f)).GetComponent<HallsGate>();
            Vector2s zone = ZoneSystem.GetZone(at);
            g.Setup(HallsDefs.ThemeOf(Heightmap.FindBiome(at)), 0, "t" + zone.x + "_" + zone.y + "_" + UnityEngine.Random.Range(0, 99999));
            return g;
        }

        // Pins the recorded entrances on the local map as they come into reach.
        internal static void Discover()
        {
            var me = Player.m_localPlayer;
            if (me == null || Time.time < nextLook) return;
            nextLook = Time.time + 2f;
            if (me.transform.position.y > 3000f) return;
            TidyPins(me);
            HallsVegvisir.FirstHalls(me);
            var gone = Gone();
            foreach (string key in WorldKeys.Names(GateKeyPrefix))
            {
                string raw;
                if (gone.ContainsKey(key) || !WorldKeys.Get(key, out raw) || string.IsNullOrEmpty(raw)) continue;
                var f = raw.Split('_');
                float x, z; int lv;
                if (f.Length >= 3
                    && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                    && int.TryParse(f[2], out lv))
                {
                    var at = new Vector3(x, 0f, z);
                    Pins.Note(Pins.Kind.Halls, key, at, HallsDefs.K("halls.discover"), PinLabel(me, lv), false, false, PinOver(me, lv), true);
                }
            }
        }

        // The pin carries which halls sit here, and whether this tier has been kept.
        internal static string PinLabel(Player me, int lv)
        {
            int tier = HallsDefs.TierOf(lv);
            return HallsDefs.Name + (tier > 0 ? " " + HallsDefs.TierRoman(tier) : "")
                + (tier > 0 && me != null && HallsPoints.Has(me, tier) ? " · " + L.Id("enc.halls.pin-kept", "oath kept") : "");
        }
        /// <summary>
        /// A check overlay marks tiers the player has kept; tier 0 never gets one.
        /// </summary>
        internal static Pins.Overlay PinOver(Player me, int lv)
        { int tier = HallsDefs.TierOf(lv); return tier > 0 && me != null && HallsPoints.Has(me, tier) ? Pins.Overlay.Check : Pins.Overlay.None; }

        /// <summary>
        /// Exact is true when Pos came from the gate's record rather than the zone centre.
        /// </summary>
        public sealed class EntranceSite
        {
            public string Key;
            public Vector3 Pos;
            public int Level;
            public Heightmap.Biome Biome;
            public bool Exact;
        }

        // The entrance sites of this world, at their recorded spot where there is one.
        internal static List<EntranceSite> KnownSites()
        {
            var all = new List<EntranceSite>();
            foreach (var s in Sites())
            {
                string k = GateKeyPrefix + (s.Zone.x + "_" + s.Zone.y).Replace("-", "m");
                Vector3 pos = ZoneSystem.GetZonePos(s.Zone);
                var one = new EntranceSite { Key = k, Pos = new Vector3(pos.x, 0f, pos.z), Biome = s.Biome };
                string raw;
                if (WorldKeys.Get(k, out raw) && !string.IsNullOrEmpty(raw))
                {
                    var f = raw.Split('_');
                    float x, z; int lv;
                    if (f.Length >= 3
                        && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                        && int.TryParse(f[2], out lv))
                    {
                        one.Pos = new Vector3(x, 0f, z); one.Level = Mathf.Max(lv, Encounter.LevelAt(one.Pos)); one.Exact = true;
                    }
                }
                if (!one.Exact) one.Level = Encounter.LevelAt(one.Pos);
                all.Add(one);
            }
            return all;
        }

        // Only in this biome does the entrance take the dungeon's place.
        private static bool TakesPlace(Heightmap.Biome b) { return b == Heightmap.Biome.BlackForest; }

        // The biomes that take an entrance, and the dungeons each one's entrance is set beside.
        static readonly Heightmap.Biome[] Biomes = { Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };
        /// <summary>
        /// Only the set of names matters: Targets sorts matches by distance, not by their order
        /// here.
        /// </summary>
        static readonly Dictionary<Heightmap.Biome, string[]> Anchors = new Dictionary<Heightmap.Biome, string[]> {
            { Heightmap.Biome.BlackForest, new[] { "Crypt2", "Crypt3", "Crypt4", "TrollCave02", "TrollCave" } },
            { Heightmap.Biome.Swamp, new[] { "SunkenCrypt4", "SunkenCrypt3", "SunkenCrypt2", "SunkenCrypt1" } },
            { Heightmap.Biome.Mountain, new[] { "MountainCave02", "MountainCave01" } },
            { Heightmap.Biome.Plains, new[] { "GoblinCamp2", "GoblinCamp2_1", "GoblinCamp1" } },
            { Heightmap.Biome.Mistlands, new[] { "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2" } },
            { Heightmap.Biome.AshLands, new[] { "CharredFortress", "FortressRuins" } },
        };

        /// <summary>
        /// Rounds the setting and clamps it to 0..6: 2.6 gives 3, 9 gives 6, and 0 turns the
        /// feature off.
        /// </summary>
        private static int PerBiome { get { return Mathf.Clamp(Mathf.RoundToInt(HallsDefs.K("halls.per-biome")), 0, 6); } }

        // Per biome, the dungeons nearest the start, kept apart from one another; where
        // there are too few, free ground of that biome.
        internal static List<Target> Targets()
        {
            var zs = ZoneSystem.instance;
            var wg = WorldGenerator.instance;
            var all = new List<Target>();
            if (zs == null || wg == null) return all;
            Vector3 start = StartPoint(zs);
            int per = PerBiome;
            if (per == 0) return all;
            foreach (var biome in Biomes)
            {
                var mine = new List<Target>();
                // Reads mine as it grows, so each new pick is checked against all earlier picks of
                // the same biome.
                Func<Vector3, bool> apart = p => mine.All(t => HallsRooms.Flat(t.At, p) > Apart);
                string[] kinds;
                if (Anchors.TryGetValue(biome, out kinds))
                {
                    var found = zs.m_locationInstances
                        .Where(kv => kv.Value.m_location != null && kinds.Contains(kv.Value.m_location.m_prefabName) && wg.GetBiome(kv.Value.m_position) == biome)
                        .OrderBy(kv => HallsRooms.Flat(kv.Value.m_position, start))
                        .ThenBy(kv => kv.Key.x)
                        .ThenBy(kv => kv.Key.y)
                        .ToList();
                    foreach (var loc in found)
                    {
                        if (mine.Count >= per) break;
                        Vector3 at = loc.Value.m_position;
                        if (apart(at))
                            mine.Add(new Target { Biome = biome, Zone = loc.Key, At = at, Kind = loc.Value.m_location.m_prefabName, Location = true, FromStart = HallsRooms.Flat(at, start) });
                    }
                }
                if (mine.Count < per)
                    foreach (var at in FreeGround(zs, wg, biome, start))
                    {
                        if (mine.Count >= per) break;
                        if (apart(at))
                            mine.Add(new Target { Biome = biome, Zone = ZoneSystem.GetZone(at), At = at, Kind = "free ground", Location = false, FromStart = HallsRooms.Flat(at, start) });
                    }
                all.AddRange(mine);
            }
            return all;
        }

        // Zone centres of the biome on dry land with no location, nearest the start first.
        private static IEnumerable<Vector3> FreeGround(ZoneSystem zs, WorldGenerator wg, Heightmap.Biome biome, Vector3 start)
        {
            var found = new List<Vector3>();
            for (float x = -9600f; x <= 9600f; x += 128f)
                for (float z = -9600f; z <= 9600f; z += 128f)
                {
                    if (x * x + z * z > 9.216e7f) continue;
                    Vector2s zone = ZoneSystem.GetZone(new Vector3(x, 0f, z));
                    Vector3 at = ZoneSystem.GetZonePos(zone);
                    if (wg.GetBiome(at) == biome && !(wg.GetHeight(at.x, at.z) < zs.m_waterLevel + 3f) && !zs.m_locationInstances.ContainsKey(zone))
                        found.Add(at);
                }
            return found.OrderBy(c => HallsRooms.Flat(c, start));
        }

        /// <summary>
        /// A dungeon target replaces its dungeon only in the Black Forest, in a zone not made yet,
        /// with the dungeon not yet placed; otherwise it stands beside it (Late). A free-ground
        /// target is Late only if its zone already exists, and otherwise PlaceLocations fits it
        /// near the zone centre.
        /// </summary>
        private static SiteRow RowFor(Target t, ZoneSystem zs)
        {
            bool made = zs.IsZoneGenerated(t.Zone);
            if (t.Location)
            {
                ZoneSystem.LocationInstance inst;
                bool replace = TakesPlace(t.Biome) && !made && zs.m_locationInstances.TryGetValue(t.Zone, out inst) && !inst.m_placed;
                return new SiteRow { Zone = t.Zone, Biome = t.Biome, Replace = replace, Late = !replace };
            }
            return new SiteRow { Zone = t.Zone, Biome = t.Biome, Replace = false, Late = made };
        }
        private static string SiteName(Vector2s zone) { return zone.x + "_" + zone.y; }
        /// <summary>
        /// Same key as KeyOf(zone), but built from a site name such as "-3_5".
        /// </summary>
        private static string KeyOfSite(string site) { return GateKeyPrefix + site.Replace("-", "m"); }
        /// <summary>
        /// True with the recorded x, z when the site's record parses; the level field is not read.
        /// </summary>
        private static bool Recorded(string site, out Vector3 at)
        {
            at = Vector3.zero;
            string raw;
            if (!WorldKeys.Get(KeyOfSite(site), out raw) || string.IsNullOrEmpty(raw)) return false;
            var f = raw.Split('_');
            float x, z;
            if (f.Length < 2 || !float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            at = new Vector3(x, 0f, z);
            return true;
        }

        // Once per world: the sites are set to the rule. Sites already standing near a
        // target are kept, the rest get new rows, and entrances off the rule are queued
        // to be taken down. Returns how many are queued.
        private static int Place()
        {
            string done;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || (WorldKeys.Get(PlaceKey, out done) && done == PlaceDone)) return -1;
            var zs = ZoneSystem.instance;
            if (zs == null || ZDOMan.instance == null || WorldGenerator.instance == null || !zs.LocationsGenerated || sites == null) return -1;
            var targets = Targets();
            // Only gates whose site name HallsSeat.IsWorldSite accepts are considered; gates with
            // their own names, such as those from SpawnAt, are left out.
            var standing = AllWith(PrefabId).Where(g => g != null && g.IsValid() && HallsSeat.IsWorldSite(g.GetString(SiteKey, ""))).ToList();
            var bySite = standing.GroupBy(g => g.GetString(SiteKey, "")).ToDictionary(g => g.Key, g => g.ToList());
            var old = sites.ToList();
            var keep = new List<SiteRow>();
            Func<SiteRow, bool> known = s =>
            {
                Vector3 rec;
                return Recorded(SiteName(s.Zone), out rec) || bySite.ContainsKey(SiteName(s.Zone));
            };
            Func<SiteRow, Vector3, bool> near = (s, place) =>
            {
                string site = SiteName(s.Zone);
                Vector3 rec;
                if (Recorded(site, out rec) && HallsRooms.Flat(rec, place) <= Near) return true;
                List<ZDO> list;
                return bySite.TryGetValue(site, out list) && list.Any(g => HallsRooms.Flat(g.GetPosition(), place) <= Near);
            };
            foreach (var t in targets)
            {
                // keep.Contains stops one old row from being matched to two targets.
                var row = old.FirstOrDefault(s => !keep.Contains(s) && s.Biome == t.Biome && known(s) && near(s, t.At));
                if (row == null) row = RowFor(t, zs);
                keep.Add(row);
            }
            var wanted = new HashSet<string>(keep.Select(s => SiteName(s.Zone)));
            var tidy = new HashSet<string>(DeferList());
            var gone = Gone().ToDictionary(kv => kv.Key, kv => kv.Value);
            // Queues the site for removal and remembers its biome under its record key, so the map
            // mark can move to another site of that biome.
            Action<string, Heightmap.Biome> drop = (site, biome) => { tidy.Add(site); gone[KeyOfSite(site)] = biome; };
            foreach (var s in old)
                if (!wanted.Contains(SiteName(s.Zone))) drop(SiteName(s.Zone), s.Biome);
            foreach (var kv in bySite)
            {
                // A standing gate off the rule takes its biome from its theme; a wanted site with
                // more than one gate is queued so Tidy can remove the extra copies.
                if (!wanted.Contains(kv.Key)) drop(kv.Key, HallsDefs.BiomeOf((Theme)kv.Value[0].GetInt(ThemeKey, 0)));
                else if (kv.Value.Count > 1) tidy.Add(kv.Key);
            }
            foreach (string key in WorldKeys.Names(GateKeyPrefix))
            {
                // Turns the key back into a site name: "pov_hallsgate_m3_5" gives "-3_5".
                string site = key.Substring(GateKeyPrefix.Length).Replace("m", "-");
                // Records with no site left are dropped with biome None, unless they were already
                // queued above with their real biome.
                if (!wanted.Contains(site) && !tidy.Contains(site)) drop(site, Heightmap.Biome.None);
            }
            // A site that is wanted again must not stay in the gone map, or Discover would hide
            // its pin.
            foreach (string site in wanted) gone.Remove(KeyOfSite(site));
            sites.Clear();
            sites.AddRange(keep);
            SaveSites();
            SaveDefer(tidy);
            // Each entry is the key without its prefix plus "_biome", which Gone splits at the
            // last '_'.
            WorldKeys.Set(GoneKey + " " + string.Join(".", gone.Select(kv => kv.Key.Substring(GateKeyPrefix.Length) + "_" + (int)kv.Value)));
            WorldKeys.Set(PlaceKey + " " + PlaceDone);
            Plugin.Log?.LogInfo($"[Halls] entrances onto the rule (start {StartPoint(zs):0}): "
                + string.Join("; ", targets.Select(t => $"{t.Biome} beside {t.Kind} at {t.At.x:0},{t.At.z:0} ({t.FromStart:0} m from the start)"))
                + $" - kept standing {keep.Count(s => old.Contains(s))}, new {keep.Count(s => !old.Contains(s))}, to take down {tidy.Count}");
            return tidy.Count;
        }

        /// <summary>
        /// Site names queued for removal, kept across restarts in the defer key.
        /// </summary>
        private static List<string> DeferList()
        {
            string raw;
            if (!WorldKeys.Get(DeferKey, out raw) || string.IsNullOrEmpty(raw)) return new List<string>();
            return raw.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        /// <summary>
        /// An empty list removes the key, so DeferList and ServerRespawn see nothing queued.
        /// </summary>
        private static void SaveDefer(IEnumerable<string> list)
        {
            string raw = string.Join(".", list);
            if (raw.Length > 0) { WorldKeys.Set(DeferKey + " " + raw); return; }
            WorldKeys.Remove(DeferKey);
        }
        // The taken-down entrances, by record key; read again only when the key changes.
        private static Dictionary<string, Heightmap.Biome> Gone()
        {
            string raw;
            WorldKeys.Get(GoneKey, out raw);
            raw = raw ?? "";
            if (raw == goneRaw) return goneMap;
            goneRaw = raw;
            goneMap = new Dictionary<string, Heightmap.Biome>();
            foreach (string d in raw.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int cut = d.LastIndexOf('_');
                int b;
                if (cut > 0 && int.TryParse(d.Substring(cut + 1), out b))
                    goneMap[KeyOfSite(d.Substring(0, cut))] = (Heightmap.Biome)b;
            }
            return goneMap;
        }

        // Why an old entrance can't be taken down yet, or null.
        private static string Busy(string site, List<ZDO> going)
        {
            if (HallMapRun.GateBusy(site)) return "a run of it is open";
            foreach (var run in ZdoRegistry.Of("PoV_HallsRun", null))
            {
                if (run.GetString("h.gateid", "") != site) continue;
                int status = run.GetInt("h.status", 0);
                if (status == 0 || status == 1) return "a run of it is open";
            }
            var people = ZNet.instance != null ? ZNet.instance.GetPeers().Select(p => p.m_refPos).ToList() : new List<Vector3>();
            if (Player.m_localPlayer != null) people.Add(Player.m_localPlayer.transform.position);
            foreach (var g in going)
                if (people.Any(p => p.y < 3000f && HallsRooms.Flat(p, g.GetPosition()) < 40f)) return "a player stands at it";
            return null;
        }

        // Takes down the queued entrances that are free: second copies of a kept site,
        // and every copy of a site off the rule.
        internal static int Tidy(List<ZDO> gates)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return 0;
            var queued = DeferList();
            if (queued.Count == 0) return 0;
            var still = new List<string>();
            int taken = 0;
            foreach (string site in queued)
            {
                var here = gates.Where(g => g != null && g.IsValid() && g.GetString(SiteKey, "") == site).ToList();
                bool kept = sites != null && sites.Any(s => SiteName(s.Zone) == site);
                ZDO canon = null;
                if (kept && here.Count > 0)
                {
                    Vector3 rec;
                    canon = Recorded(site, out rec) ? here.OrderBy(g => HallsRooms.Flat(g.GetPosition(), rec)).First() : here[0];
                }
                var extra = here.Where(g => g != canon).ToList();
                // A kept site with no extra copies skips the busy check and leaves the queue at
                // once.
                string why = !kept || extra.Count > 0 ? Busy(site, extra) : null;
                if (why != null)
                {
                    still.Add(site);
                    LogOnce.Say("[Halls]", "old entrance " + site + " waits to be taken down: " + why, false);
                    continue;
                }
                foreach (var z in extra)
                {
                    // Unseat runs before the ZDO is dropped, while the gate can still be found
                    // among the others.
                    HallsSeat.Unseat(z, gates);
                    DropZdo(z);
                    taken++;
                }
                if (!kept) WorldKeys.Remove(KeyOfSite(site));
                else if (canon != null)
                {
                    Vector3 at;
                    // The record is rewritten when it is missing or more than 1 m from the copy
                    // that was kept.
                    if (!Recorded(site, out at) || HallsRooms.Flat(at, canon.GetPosition()) > 1f)
                    {
                        Vector3 n = canon.GetPosition();
                        WorldKeys.Set(KeyOfSite(site) + " " + Mathf.RoundToInt(n.x) + "_" + Mathf.RoundToInt(n.z) + "_" + Encounter.LevelAt(n));
                    }
                }
                Plugin.Log?.LogInfo("[Halls] entrance " + site + ": " + (kept ? $"{extra.Count} second copy(ies) taken down" : $"off the rule - {extra.Count} taken down, its record dropped"));
            }
            SaveDefer(still);
            return taken;
        }

        /// <summary>
        /// A loaded object is destroyed through ZNetScene after claiming it; one not loaded has its
        /// ZDO taken over by this session if needed and destroyed directly.
        /// </summary>
        internal static void DropZdo(ZDO z)
        {
            if (z == null || !z.IsValid()) return;
            var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
            if (view != null)
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        // Moves map marks onto their entrance, and swaps the marks of taken-down
        // entrances for the nearest unmarked site of the same biome.
        private static void TidyPins(Player me)
        {
            if (me == null || Time.time < nextPins) return;
            nextPins = Time.time + 5f;
            var known = KnownSites();
            // Without the site list in world keys there is nothing to line the marks up against.
            if (!WorldKeys.Has(SitesKey)) return;
            var byKey = known.GroupBy(s => s.Key).ToDictionary(g => g.Key, g => g.First());
            foreach (string id in Pins.Ids(Pins.Kind.Halls))
            {
                EntranceSite s; Vector3 at;
                if (byKey.TryGetValue(id, out s) && Pins.Where(id, out at) && Utils.DistanceXZ(at, s.Pos) > 0.5f)
                {
                    Pins.Note(Pins.Kind.Halls, id, s.Pos, float.MaxValue, PinLabel(me, s.Level), false, false, PinOver(me, s.Level), true);
                    Plugin.Log?.LogInfo($"[Halls] map mark {id}: moved from {at.x:0},{at.z:0} to its entrance at {s.Pos.x:0},{s.Pos.z:0}");
                }
            }
            string done;
            if (!WorldKeys.Get(PlaceKey, out done) || done != PlaceDone) return;
            var keys = new HashSet<string>(byKey.Keys);
            var gone = Gone();
            foreach (string id in Pins.Ids(Pins.Kind.Halls))
            {
                if (!id.StartsWith(GateKeyPrefix, StringComparison.Ordinal) || keys.Contains(id)) continue;
                Pins.Note(Pins.Kind.Halls, id, Vector3.zero, 0f, "", false, true, Pins.Overlay.None, false);
                bool had;
                // A mark that is still present after the Note call is left as it is.
                if (Pins.Has(id, out had)) continue;
                string moved = "";
                Heightmap.Biome biome;
                if (gone.TryGetValue(id, out biome))
                {
                    var next = known.Where(s => s.Biome == biome && !Pins.Has(s.Key, out bool l))
                        .OrderBy(s => Utils.DistanceXZ(s.Pos, me.transform.position)).FirstOrDefault();
                    if (next != null)
                    {
                        Pins.Note(Pins.Kind.Halls, next.Key, next.Pos, float.MaxValue, PinLabel(me, next.Level), false, false, PinOver(me, next.Level), false);
                        moved = " -> " + next.Key;
                    }
                }
                Plugin.Log?.LogInfo("[Halls] map mark " + id + ": its entrance was taken down" + moved);
            }
        }

        internal static List<Target> TestTargets() { return Targets(); }
        internal static Vector3 TestStart() { return StartPoint(ZoneSystem.instance); }
        internal static List<(Heightmap.Biome, Vector2s)> TestFresh()
        {
            return Targets().Select(t => (t.Biome, t.Zone)).ToList();
        }
        internal static List<(Heightmap.Biome, Vector2s, bool, bool)> TestRows()
        {
            return Sites().Select(s => (s.Biome, s.Zone, s.Replace, s.Late)).ToList();
        }
        /// <summary>
        /// Empties the place key so Place runs again, and returns how many entrances it queued.
        /// </summary>
        internal static int TestPlace()
        {
            Sites();
            WorldKeys.Set(PlaceKey + " ");
            return Place();
        }
        internal static int TestTidy() { return Tidy(AllWith(PrefabId)); }
        internal static List<string> TestDefer() { return DeferList(); }
        /// <summary>
        /// Resets the timer so the pass runs at once.
        /// </summary>
        internal static void TestTidyPins(Player me)
        {
            nextPins = 0f;
            TidyPins(me);
        }
        // An entrance that no longer fits the rule: its row and its record.
        internal static void TestOldSite(Vector2s zone, Heightmap.Biome biome, Vector3 recorded)
        {
            Sites();
            sites.RemoveAll(x => x.Zone == zone);
            sites.Add(new SiteRow { Zone = zone, Biome = biome, Replace = false });
            SaveSites();
            WorldKeys.Set($"{KeyOf(zone)} {Mathf.RoundToInt(recorded.x)}_{Mathf.RoundToInt(recorded.z)}_{Encounter.LevelAt(recorded)}");
        }
        /// <summary>
        /// Makes a gate with the given site name without seating it or writing a record.
        /// </summary>
        internal static HallsGate TestGateOf(string site, Vector3 at, Heightmap.Biome biome)
        {
            var g = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<HallsGate>();
            g.Setup(HallsDefs.ThemeOf(biome), 0, site);
            return g;
        }
        internal static int TestGatesOf(string site)
        {
            return AllWith(PrefabId).Count(g => g != null && g.IsValid() && g.GetString(SiteKey, "") == site);
        }
        internal static bool TestRecorded(string site, out Vector3 at) { return Recorded(site, out at); }
        internal static string TestKeyOfSite(string site) { return KeyOfSite(site); }

        /// <summary>
        /// Builds the template once per process under the hidden holder, with a persistent ZNetView
        /// and the same default collider Dress uses for an unfitted gate; Content.Prefab is called
        /// on every ZNetScene Awake so each new scene knows the prefab.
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
                            var hold = new GameObject("PoV_HallsGate_Templates");
                            hold.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(hold);
                            shelf = hold.transform;
                        }
                        var go = new GameObject(PrefabId);
                        go.transform.SetParent(shelf, false);
                        var zv = go.AddComponent<ZNetView>();
                        zv.m_persistent = true;
                        zv.m_type = ZDO.ObjectType.Default;
                        go.AddComponent<HallsGate>();
                        var col = go.AddComponent<BoxCollider>();
                        col.size = new Vector3(3.2f, 3.4f, 1.2f);
                        col.center = new Vector3(0, 1.7f, 0);
                        prefab = go;
                    }
                    Content.Prefab(prefab);
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Halls] entrance prefab: " + e.Message); }
            }
        }

        /// <summary>
        /// Registers the RPCs at game start, so the server's handlers exist before any client sends
        /// an ask.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class OnGame { private static void Postfix() { Register(); } }

        // Puts back entrances that stand beside their dungeon, and keeps the world's
        // entrances in line with the site list.
        [HarmonyPatch(typeof(ZoneSystem), "Update")]
        private static class LateEntrance
        {
            // The next time to look for a place for each late entrance.
            internal static readonly Dictionary<Vector2s, float> retry = new Dictionary<Vector2s, float>();
            /// <summary>
            /// Next times for the main pass, the lost check and the tidy pass.
            /// </summary>
            static float next, nextLost, nextTidy;
            static void Postfix(ZoneSystem __instance)
            {
                if (Time.time < next || prefab == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                next = Time.time + 5f;                       // the patch runs every frame
                try
                {
                    Sites();
                    AdoptMadeZones(__instance);
                    var gates = AllWith(PrefabId);
                    // The gate list is read again after a removal, so the later steps never see
                    // dropped ZDOs.
                    if (Time.time >= nextTidy) { nextTidy = Time.time + 10f; if (Tidy(gates) > 0) gates = AllWith(PrefabId); }
                    HallsSeat.CheckStanding(gates);
                    if (Time.time >= nextLost) { nextLost = Time.time + 60f; FindLost(__instance, gates); }
                    foreach (var s in sites)
                    {
                        if (!s.Late) continue;
                        string k; if (WorldKeys.Get(KeyOf(s.Zone), out k) && !string.IsNullOrEmpty(k)) continue;
                        float t; if (retry.TryGetValue(s.Zone, out t) && Time.time < t) continue;
                        ZoneSystem.LocationInstance inst;
                        // A site anchors on its dungeon's position when the zone has a location
                        // instance, and on the zone centre otherwise.
                        var anchor = __instance.m_locationInstances.TryGetValue(s.Zone, out inst) ? inst.m_position : ZoneSystem.GetZonePos(s.Zone);
                        bool remote = !__instance.IsZoneLoaded(s.Zone);
                        // A zone not loaded here is only worked on once it is made and a player is near.
                        if (remote && !(__instance.IsZoneGenerated(s.Zone) && ZNet.instance.GetPeers().Any(p => p.m_refPos.y < 3000f
                            && Utils.DistanceXZ(p.m_refPos, anchor) <= Near))) continue;
                        // On failure, the first failure logs a warning and the zone is tried again
                        // after 60 s.
                        if (PlaceBeside(s.Zone, anchor, s.Biome, remote)) retry.Remove(s.Zone);
                        else
                        {
                            if (!retry.ContainsKey(s.Zone)) Plugin.Log?.LogWarning($"[Halls] entrance next to a dungeon in zone {s.Zone.x},{s.Zone.y}: no flat free spot found, new search in a minute");
                            retry[s.Zone] = Time.time + 60f;
                        }
                    }
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Halls] entrance next to a dungeon: " + e.Message); }
            }
        }

        /// <summary>
        /// Runs before the game places a zone's locations, in Full and Ghost modes. A replacing
        /// site puts the gate where the unplaced dungeon was, marks the dungeon placed and returns
        /// false so the zone's vanilla locations are skipped; when no spot fits, the site turns
        /// Late. A free-ground site is fitted near the zone centre and vanilla placement goes on.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "PlaceLocations")]
        private static class ReplaceDungeon
        {
            private static bool Prefix(ZoneSystem __instance, Vector2s zoneID, Vector3 zoneCenterPos,
                List<ZoneSystem.ClearArea> clearAreas, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
            {
                if (prefab == null) return true;
                if (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return true;
                bool keepGround = true;                              // vanilla locations still placed, unless the gate took the dungeon's place
                try
                {
                    var site = SiteAt(zoneID);
                    if (site != null && !site.Late)
                    {
                        float r = Reach(site.Biome, zoneID);
                        if (site.Replace)
                        {
                            // Instead of the dungeon, where it was not yet placed.
                            ZoneSystem.LocationInstance inst;
                            if (__instance.m_locationInstances.TryGetValue(zoneID, out inst) && !inst.m_placed)
                            {
                                Vector3 at = inst.m_position;
                                float g; if (__instance.GetGroundHeight(at, out g)) at.y = g;
                                // When NearLocation is true for the spot, no fit is tried and the
                                // site falls back to Late.
                                var fit = Encounter.NearLocation(at, r, zoneID) ? null : HallsSeat.Fit(at, 15f, zoneID, site.Biome, r,
                                    null, zoneID, $"{zoneID.x},{zoneID.y} instead of a dungeon");
                                if (fit == null) { site.Replace = false; site.Late = true; SaveSites(); }   // no good place to be had: stand beside it
                                else
                                {
                                    Spawn(fit.Pos, fit.Yaw, site.Biome, zoneID, mode, spawnedObjects);
                                    // The instance struct is written back to the dictionary,
                                    // because the copy taken from TryGetValue would otherwise
                                    // leave the stored entry unchanged.
                                    inst.m_placed = true;
                                    __instance.m_locationInstances[zoneID] = inst;
                                    keepGround = false;
                                }
                            }
                        }
                        else
                        {
                            var fit = HallsSeat.Fit(zoneCenterPos, 20f, zoneID, site.Biome, r,
                                null, null, $"{zoneID.x},{zoneID.y} on a free spot");
                            if (fit != null) Spawn(fit.Pos, fit.Yaw, site.Biome, zoneID, mode, spawnedObjects);
                        }
                    }
                }
                catch (Exception e) { Plugin.Log?.LogWarning("[Halls] entrance site: " + e.Message); }
                // Runs for every zone, site or not, and apart from the code above, so a failure
                // there cannot keep the ground clearing from happening.
                try { HallsSeat.KeepClear(zoneCenterPos, clearAreas); }
                catch (Exception e) { Plugin.Log?.LogWarning("[Halls] entrance ground: " + e.Message); }
                return keepGround;
            }
        }

        /// <summary>
        /// Drives Discover from the local player's update; Discover limits itself to one pass every
        /// 2 s, and errors are logged once instead of on every frame.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class OnUpdate
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                    try { Discover(); } catch (Exception e) { LogOnce.Say("[Halls]", "pins: " + e.Message, true); }
            }
        }
    }
}
