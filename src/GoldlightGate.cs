/*
 * Adds a buildable portal piece, cloned from the vanilla wooden portal and recoloured, whose
 * destination is inscribed as a link to another portal rather than found only by matching tags.
 * The server checks each requested link in Apply and stores it on the gate's ZDO, and ordinary
 * portals that a gate targets receive a back link so they can send travellers back. Every ZDO
 * write goes through Write and SendLink: the server records the wanted value in pending, sends it
 * to the ZDO's owner or applies it itself, and SyncPending resends it until the stored value
 * matches. A server-side pass in Keep runs every 30 seconds, or sooner after CheckNow, and drops
 * links to vanished portals and refreshes names, rotations and back links. Harmony patches
 * register the prefab with ObjectDB, the hammer and Game's portal set, hide it without the
 * unlocking stat, keep untagged gates out of name pairing and route Teleport through the stored
 * link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using JetBrains.Annotations;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Врата начертаний: клон ванилльного деревянного портала, перекрашенный в
    /// фиолетовый. Цель связи начертывается игроком, проверяется сервером и
    /// хранится в ZDO гейта; пара по имени остаётся у ванильной логики.
    /// </summary>
    public static class GoldlightGate
    {
        /// <summary>
        /// Used as the prefab name, the piece id given to MasteryPieces and the shelf name prefix;
        /// Hash is computed from the same string, so the two must stay equal.
        /// </summary>
        public const string Id = "PT_GoldlightGate";

        /// <summary>
        /// ZDO.GetPrefab values are compared with this to tell gates from other portals; AsPortal
        /// also adds it to Game.PortalPrefabHash.
        /// </summary>
        public static readonly int Hash = "PT_GoldlightGate".GetStableHashCode();
        /// <summary>
        /// ZDO keys for a gate's forward link: a flag, the target's position and rotation, and the
        /// target's tag as it was when the link was written.
        /// </summary>
        internal const string KHas = "pt_gold_has", KPos = "pt_gold_pos", KRot = "pt_gold_rot",
            KName = "pt_gold_name";
        /// <summary>
        /// The same four fields for the back link, kept on ordinary portals that a gate targets;
        /// BackOf never reads them on a gate.
        /// </summary>
        internal const string KBackHas = "pt_gold_back_has", KBackPos = "pt_gold_back_pos",
            KBackRot = "pt_gold_back_rot", KBackName = "pt_gold_back_name";
        /// <summary>
        /// Vanilla prefab that Make looks up in ZNetScene and clones; if it is missing, no gate is
        /// built.
        /// </summary>
        private const string Source = "portal_wood";

        /// <summary>
        /// Requirements appends these to the cloned build cost, each refunded on deconstruction; an
        /// item not yet in ObjectDB is skipped and added by a later Ensure call.
        /// </summary>
        private static readonly (string name, int amount)[] Extra =
        {
            ("PT_DivineAzurite", 5),
            ("PT_DivineAzuriteDust", 20),
        };

        /// <summary>
        /// Lower and upper bounds for the random start colour of the spark systems, and the
        /// cool/hot pair used for them in the second particle pass of Recolor.
        /// </summary>
        private static readonly Color SparkLow = new Color(0.55f, 0.18f, 1f, 1f);
        private static readonly Color SparkHigh = new Color(1f, 0.45f, 0.85f, 1f);

        /// <summary>
        /// Built once and reused by every later Ensure call; shelf is an inactive holder, so the
        /// clone under it stays inactive and its components do not start as a live object.
        /// </summary>
        private static GameObject prefab;
        private static Transform shelf;
        /// <summary>
        /// Set by the Pairing patch only while Game.ConnectPortals runs, so NotForPairing removes
        /// bound portals from that pairing list and from no other GetPortalList result.
        /// </summary>
        private static bool pairing;

        /// <summary>
        /// False when there is no current progress or no stats; the Hide patch and MasteryPieces
        /// use it to decide whether the piece may be built.
        /// </summary>
        public static bool Has
        {
            get { return Progress.Current?.Stats?.Has(Stat.GoldlightGate) == true; }
        }

        /// <summary>
        /// Make adds Mark to the prefab, so every placed copy carries it and ordinary portals never
        /// do.
        /// </summary>
        public static bool Is(TeleportWorld t)
        {
            return t != null && t.GetComponent<Mark>() != null;
        }

        // --- постройка прототипа ---------------------------------------------

        private static void Ensure()
        {
            // Called from several Awake hooks, possibly before ZNetScene or ObjectDB exist, so
            // each step checks its instance; the prefab is built once and later calls only re-add
            // what is missing. The hammer list gets the prefab only when it is not already in it.
            // Any exception is logged rather than thrown back into the game's Awake.
            try
            {
                var scene = ZNetScene.instance;
                if (scene == null) return;
                if (prefab == null) prefab = Make(scene);
                if (prefab == null) return;
                Content.Prefab(prefab);
                MasteryPieces.Register(Id, () => Has);
                Requirements(prefab.GetComponent<Piece>());

                var hammer = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()
                    ?.m_itemData?.m_shared?.m_buildPieces;
                if (hammer != null && !hammer.m_pieces.Contains(prefab)) hammer.m_pieces.Add(prefab);
            }
            catch (Exception e) { Plugin.Log?.LogError("[Врата начертаний] " + e); }
        }

        /// <summary>
        /// Clones the wooden portal under the hidden shelf, tags it with Mark, adds Face to solid
        /// colliders, replaces name, description, icon and glow colours, then recolours it; returns
        /// null when the source prefab is absent, so Ensure can retry later.
        /// </summary>
        private static GameObject Make(ZNetScene scene)
        {
            var source = scene.GetPrefab(Source);
            if (source == null) return null;

            if (shelf == null)
            {
                // Created lazily and kept across scene loads, so the prefab's parent lives for the
                // rest of the process; because it is inactive, children instantiated under it stay
                // inactive.
                var holder = new GameObject(Id + "_shelf");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                shelf = holder.transform;
            }

            var go = UnityEngine.Object.Instantiate(source, shelf);
            // The name is the same string as Id, from which Hash is computed.
            go.name = Id;
            go.AddComponent<Mark>();
            // Trigger colliders are skipped, which leaves the teleport trigger alone; a collider
            // that already has Face is not given a second one.
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger && c.GetComponent<Face>() == null) c.gameObject.AddComponent<Face>();

            var piece = go.GetComponent<Piece>();
            piece.m_name = L.Id("piece.PT_GoldlightGate.name", "Inscription Gate");
            piece.m_description = L.Id("piece.PT_GoldlightGate.desc",
                "A Runecarver's portal: inscribe which portal of the world it leads to. " +
                "Shift + use: inscribe the link.");
            // Headless servers skip the icon here and all texture work in Recolor.
            var icon = Env.Headless ? null : Tex("icon", false);
            if (icon != null) piece.m_icon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height),
                new Vector2(0.5f, 0.5f), 100f);

            var tw = go.GetComponent<TeleportWorld>();
            if (tw != null)
            {
                // Colour TeleportWorld shows when a target is found, with components above 1; the
                // unconnected colour is a dim violet.
                tw.m_colorTargetfound = new Color(5f, 1.3f, 4.8f, 1f);
                tw.m_colorUnconnected = new Color(0.5f, 0.12f, 0.46f, 1f);
            }

            Recolor(go);
            Plugin.Log?.LogInfo("[Врата начертаний] собраны из " + Source);
            return go;
        }

        /// <summary>
        /// Appends each Extra item to the recipe unless an entry for that item already exists.
        /// Example: on the first call with both items loaded, two entries are appended; later calls
        /// find them through Exists and change nothing.
        /// </summary>
        private static void Requirements(Piece piece)
        {
            if (piece == null || ObjectDB.instance == null) return;
            var list = new List<Piece.Requirement>(piece.m_resources);
            foreach (var add in Extra)
            {
                var item = ObjectDB.instance.GetItemPrefab(add.name)?.GetComponent<ItemDrop>();
                if (item == null || list.Exists(r => r.m_resItem == item)) continue;
                list.Add(new Piece.Requirement { m_resItem = item, m_amount = add.amount, m_recover = true });
            }
            piece.m_resources = list.ToArray();
        }

        // --- перекраска -------------------------------------------------------

        private static void Recolor(GameObject go)
        {
            // Everything below is visual, so headless runs return before loading any texture.
            if (Env.Headless) return;
            // The stone texture and emission mask tile across the mesh, hence repeat wrap; the
            // particle textures use clamp.
            var stone = Tex("d", true);
            var mask = Tex("emission-mask", true);
            var flame = Tex("flame", false);
            var mist = Tex("mist", false);
            var spark = Tex("spark", false);
            // Maps each original material to its recoloured copy, so a material shared by several
            // renderers or particle systems is copied only once.
            var mats = new Dictionary<Material, Material>();

            Material Copy(Material s)
            {
                if (s == null) return null;
                if (!mats.TryGetValue(s, out var m))
                {
                    // Working on a new material leaves the vanilla one untouched, so ordinary
                    // wooden portals keep their look; DontDestroyOnLoad keeps the copy alive with
                    // the prefab.
                    m = new Material(s) { name = s.name + "_goldlight" };
                    UnityEngine.Object.DontDestroyOnLoad(m);
                    mats[s] = m;
                }
                return m;
            }

            foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are handled by object name in the next loop.
                if (rend is ParticleSystemRenderer) continue;
                // sharedMaterials returns a fresh array, so edits are collected in it and assigned
                // back only when at least one slot changed.
                var mats2 = rend.sharedMaterials;
                var dirty = false;
                for (var i = 0; i < mats2.Length; i++)
                {
                    var src = mats2[i];
                    // Only materials whose name starts with portal_small are restyled; other
                    // materials on the model stay as they are.
                    if (src == null || !src.name.StartsWith("portal_small")) continue;
                    var copy = Copy(src);
                    if (stone != null) copy.SetTexture("_MainTex", stone);
                    if (mask != null && copy.HasProperty("_EmissionMap")) copy.SetTexture("_EmissionMap", mask);
                    if (copy.HasProperty("_Color")) copy.SetColor("_Color", new Color(1.02f, 0.88f, 1.12f, 1f));
                    // Emission must be enabled as a keyword for the emission map to show.
                    copy.EnableKeyword("_EMISSION");
                    mats2[i] = copy;
                    dirty = true;
                }
                if (dirty) rend.sharedMaterials = mats2;
            }

            // Child particle systems are matched by their object names; systems with any other
            // name are left unchanged in this pass.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var pr = ps.GetComponent<ParticleSystemRenderer>();
                // The main module is a view onto the system, so setting startColor on this local
                // copy changes the system itself.
                var main = ps.main;
                switch (ps.gameObject.name)
                {
                    case "blue flames":
                        if (pr != null && pr.sharedMaterial != null)
                        {
                            var m = Copy(pr.sharedMaterial);
                            if (flame != null) m.SetTexture("_MainTex", flame);
                            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Color.white);
                            pr.sharedMaterial = m;
                        }
                        main.startColor = Color.white;
                        break;
                    case "Black_suck":
                        if (pr != null && pr.sharedMaterial != null)
                        {
                            var m = Copy(pr.sharedMaterial);
                            if (mist != null) m.SetTexture("_MainTex", mist);
                            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(1, 1, 1, 0.5f));
                            pr.sharedMaterial = m;
                        }
                        // Black_suck gets a random grey start colour between the two given shades.
                        main.startColor = new ParticleSystem.MinMaxGradient(
                            new Color(0.12f, 0.12f, 0.12f, 1f), new Color(0.35f, 0.35f, 0.35f, 1f));
                        break;
                    case "suck particles":
                        main.startColor = new ParticleSystem.MinMaxGradient(SparkLow, SparkHigh);
                        break;
                    case "Particle System":
                        main.startColor = new ParticleSystem.MinMaxGradient(SparkLow, SparkHigh);
                        // The trail material is copied and given the spark texture only when one
                        // exists; if trails are enabled, their colour over lifetime is set to
                        // white.
                        if (pr != null && pr.trailMaterial != null)
                        {
                            var m = Copy(pr.trailMaterial);
                            if (spark != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", spark);
                            pr.trailMaterial = m;
                            var trail = ps.trails;
                            if (trail.enabled) trail.colorOverLifetime = Color.white;
                        }
                        break;
                    default:
                        break;
                }
            }

            // Every light in the clone gets the same violet.
            foreach (var l in go.GetComponentsInChildren<Light>(true))
                l.color = new Color(0.8f, 0.25f, 1f, 1f);

            // Second pass over all particle systems: colour over lifetime goes through Gold, with
            // flames mapped to white, mist to two violet shades and every other system between
            // SparkHigh and SparkLow; trail gradients are mapped to white.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var isFlames = ps.gameObject.name == "blue flames";
                var isMist = ps.gameObject.name == "Black_suck";
                var hot = isFlames ? Color.white : isMist ? new Color(0.55f, 0.22f, 0.6f) : SparkHigh;
                var cool = isFlames ? Color.white : isMist ? new Color(0.28f, 0.08f, 0.36f) : SparkLow;

                var col = ps.colorOverLifetime;
                if (col.enabled) col.color = Gold(col.color, hot, cool);
                var trail = ps.trails;
                if (trail.enabled)
                {
                    trail.colorOverLifetime = Gold(trail.colorOverLifetime, Color.white, Color.white);
                    trail.colorOverTrail = Gold(trail.colorOverTrail, Color.white, Color.white);
                }
            }
        }

        /// <summary>
        /// Rebuilds a particle colour setting with the same mode but new hues. Gradient keys keep
        /// their times and alpha keys, and each colour key becomes Lerp(hot, cool, time): a key at
        /// time 0 gets hot, at 1 gets cool, at 0.5 their midpoint. TwoColors maps min to cool and
        /// max to hot, and Color maps to hot, each keeping its original alpha; any other mode is
        /// returned unchanged.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Gold(ParticleSystem.MinMaxGradient g,
            Color hot, Color cool)
        {
            Gradient Re(Gradient src)
            {
                if (src == null) return null;
                var keys = src.colorKeys;
                var ks = new GradientColorKey[keys.Length];
                for (var i = 0; i < keys.Length; i++)
                    ks[i] = new GradientColorKey(Color.Lerp(hot, cool, keys[i].time), keys[i].time);
                // The gradient mode is copied, so blended or stepped colour changes stay as they
                // were.
                var result = new Gradient { mode = src.mode };
                result.SetKeys(ks, src.alphaKeys);
                return result;
            }

            switch (g.mode)
            {
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Re(g.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Re(g.gradientMin), Re(g.gradientMax));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(
                        new Color(cool.r, cool.g, cool.b, g.colorMin.a),
                        new Color(hot.r, hot.g, hot.b, g.colorMax.a));
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(new Color(hot.r, hot.g, hot.b, g.color.a));
                default:
                    return g;
            }
        }

        /// <summary>
        /// Loads the embedded PNG PassiveTree.goldgate.&lt;key&gt;.png into a new mipmapped
        /// texture. It returns null with a warning when the resource is missing, or after
        /// destroying the texture when decoding fails; callers skip their step on null.
        /// </summary>
        private static Texture2D Tex(string key, bool repeat)
        {
            var stream = typeof(GoldlightGate).Assembly.GetManifestResourceStream(
                "PassiveTree.goldgate." + key + ".png");
            if (stream == null) { Plugin.Log?.LogWarning("[Врата начертаний] нет текстуры " + key); return null; }
            byte[] bytes;
            using (stream)
            {
                bytes = new byte[stream.Length];
                // Stream.Read may return fewer bytes than requested, so reading repeats until the
                // buffer is full or the stream returns zero.
                for (int offset = 0, read; offset < bytes.Length && (read = stream.Read(bytes, offset, bytes.Length - offset)) > 0; offset += read) { }
            }
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "PT_goldgate_" + key };
            if (!UI.UiKit.LoadPng(tex, bytes, false)) { UnityEngine.Object.Destroy(tex); return null; }
            tex.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            // Kept across scene loads, like the materials that reference it.
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return tex;
        }

        // --- начертание: ZDO и серверный арбитр -------------------------------

        private static Link Stored(ZDO zdo, bool back)
        {
            // Reads a link straight from the ZDO and ignores pending. Without the has flag the
            // result is default, with Valid false; a missing position or rotation falls back to
            // zero or identity.
            if (zdo == null || !zdo.GetBool(back ? KBackHas : KHas)) return default(Link);
            return new Link
            {
                Valid = true,
                Pos = zdo.GetVec3(back ? KBackPos : KPos, Vector3.zero),
                Rot = zdo.GetQuaternion(back ? KBackRot : KRot, Quaternion.identity),
                Name = zdo.GetString(back ? KBackName : KName),
            };
        }

        private static Link ReadLink(ZDO zdo, bool back)
        {
            if (zdo == null) return default(Link);
            // On the server a value waiting in pending takes precedence over the ZDO, because a
            // write sent to another owner may not have come back yet; clients always read the ZDO.
            if (ZNet.instance != null && ZNet.instance.IsServer()
                && pending.TryGetValue(new ValueTuple<ZDOID, bool>(zdo.m_uid, back), out var p)) return p;
            return Stored(zdo, back);
        }

        public static Link LinkOf(ZDO zdo) { return ReadLink(zdo, false); }

        public static Link BackOf(ZDO zdo)
        {
            // Gates never carry a back link, so a gate ZDO yields an invalid Link without any keys
            // being read.
            return zdo == null || zdo.GetPrefab() == Hash ? default(Link) : ReadLink(zdo, true);
        }

        internal static bool LeadsBack(ZDO zdo)
        {
            // An ordinary portal sends players back through its back link when the link exists and
            // the portal is either Bound or has no vanilla connection; a portal connected under a
            // different tag keeps its vanilla behaviour.
            return zdo != null && BackOf(zdo).Valid && (Bound(zdo) || zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());
        }

        internal static bool Bound(ZDO zdo)
        {
            // A portal counts as bound to its gate when its tag is empty or equals the gate tag
            // recorded in the back link. Example: back link name "home" with portal tag "home" or
            // "" gives true; tag "mine" gives false.
            var link = BackOf(zdo);
            if (!link.Valid) return false;
            var tag = zdo.GetString(ZDOVars.s_tag);
            return string.IsNullOrEmpty(tag) || tag == link.Name;
        }

        private static ZDO ZdoOf(TeleportWorld t)
        {
            // Null for a null portal or one whose network view is not valid, which the link
            // helpers treat as no link.
            var nv = t != null ? t.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        internal static string NameOf(string tag)
        {
            // Display name for hover text; an empty tag becomes the localised "Unnamed portal".
            return string.IsNullOrEmpty(tag) ? L.Id("ui.goldgate.unnamed", "Unnamed portal") : tag;
        }

        /// <summary>
        /// Positions match when they are closer than 0.5 units (squared distance below 0.25): 0.4
        /// apart gives 0.16 and matches, 0.6 apart gives 0.36 and does not. Links are matched to
        /// portals by position with this test, not by ZDOID.
        /// </summary>
        internal static bool Same(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 0.25f; }

        internal static bool Paired(ZDO zdo)
        {
            // True only for a vanilla name pairing that still holds: a non-empty tag, a portal
            // connection, and the connected ZDO present with the same tag.
            if (zdo == null) return false;
            var tag = zdo.GetString(ZDOVars.s_tag);
            if (string.IsNullOrEmpty(tag)) return false;
            var id = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (id.IsNone()) return false;
            var other = ZDOMan.instance?.GetZDO(id);
            return other != null && other.GetString(ZDOVars.s_tag) == tag;
        }

        /// <summary>
        /// Private ZDOMan field holding portal ZDOs per sector, read through a Harmony field
        /// reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>
            portalObjects = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>(
                "m_portalObjects");

        private static IEnumerable<ZDO> Portals()
        {
            // Lazily yields each portal ZDO once; the set removes a ZDO listed in more than one
            // sector. Nothing is yielded before ZDOMan exists.
            var man = ZDOMan.instance;
            var all = man != null ? portalObjects(man) : null;
            if (all == null) yield break;
            var seen = new HashSet<ZDO>();
            foreach (var list in all.Values)
            foreach (var z in list)
            {
                if (z == null || !seen.Add(z) || man.GetZDO(z.m_uid) != z) continue; // уничтоженные не считаем
                yield return z;
            }
        }

        /// <summary>
        /// Portal snapshot sent to the map; Gold marks an inscription gate, and the other entries
        /// are vanilla portal prefabs.
        /// </summary>
        public struct Gate
        {
            public ZDOID Id;
            public string Tag;
            public Vector3 Pos;
            public Quaternion Rot;
            public bool Gold;
        }

        /// <summary>
        /// default(Link) has Valid false and stands for no link; Name holds the other end's tag
        /// from when the link was written.
        /// </summary>
        public struct Link
        {
            public bool Valid;
            public Vector3 Pos;
            public Quaternion Rot;
            public string Name;
        }

        internal static List<Gate> Local()
        {
            // Builds the list from the local ZDOMan, keeping only gates and prefabs in
            // Game.PortalPrefabHash and stopping at MaxGates; it is empty when Game is absent.
            var result = new List<Gate>();
            var game = Game.instance;
            if (game == null) return result;
            foreach (var zdo in Portals())
            {
                var hash = zdo.GetPrefab();
                var gold = hash == Hash;
                if (!gold && !game.PortalPrefabHash.Contains(hash)) continue;
                result.Add(new Gate { Id = zdo.m_uid, Tag = zdo.GetString(ZDOVars.s_tag),
                    Pos = zdo.GetPosition(), Rot = zdo.GetRotation(), Gold = gold });
                if (result.Count >= MaxGates) break; // список идёт без сортировки
            }
            return result;
        }

        /// <summary>
        /// Cap on entries per list, applied both when a list is built and when a package is read,
        /// so a large count arriving over the network allocates at most this many entries.
        /// </summary>
        private const int MaxGates = 400;

        /// <summary>
        /// RPC names registered in Register; server and client must use the same strings.
        /// </summary>
        private const string RpcAsk = "PT_GoldGateAsk", RpcList = "PT_GoldGateList",
            RpcLink = "PT_GoldGateLink", RpcSet = "PT_GoldGateSet", RpcDone = "PT_GoldGateDone",
            RpcBack = "PT_GoldGateBack";

        /// <summary>
        /// The instance the handlers were registered on. A new ZRoutedRpc after reconnecting is a
        /// different object, so Register runs again; Exit also clears this.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// Earliest Time.time for the next SyncPending pass, which allows one resend round per
        /// second.
        /// </summary>
        private static float nextPending;

        internal static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || registered == rpc) return;
            rpc.Register<long>(RpcAsk, OnAsk);
            rpc.Register<ZPackage>(RpcList, OnList);
            rpc.Register<ZDOID, ZDOID>(RpcLink, OnLink);
            rpc.Register<ZPackage>(RpcSet, OnSet);
            rpc.Register<ZPackage>(RpcBack, OnBack);
            rpc.Register<ZDOID, ZDOID>(RpcDone, OnDone);
            RegisterTravel(rpc);
            registered = rpc;
        }

        private static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }
        /// <summary>
        /// On the server this is its own peer id, so calls sent to Host reach the local handlers;
        /// on a client it is the server's id, which Ask and Inscribe treat as nothing to send when
        /// it is 0.
        /// </summary>
        private static long Host { get { return IsServer ? ZRoutedRpc.instance.m_id : ZRoutedRpc.instance.GetServerPeerID(); } }

        internal static void Ask()
        {
            Register();
            // The server reads its own ZDOs and fills the map at once without an RPC.
            if (IsServer) { GoldlightGateMap.Fill(Local(), true); return; }
            if (ZRoutedRpc.instance == null) return;
            var host = Host;
            // The long argument carries no data; the server answers the sender with RpcList.
            if (host != 0) ZRoutedRpc.instance.InvokeRoutedRPC(host, RpcAsk, 0L);
        }

        /// <summary>
        /// Writes the count, then per gate its id, tag, position, rotation and Gold flag; OnList
        /// reads in exactly this order. A null tag is written as empty.
        /// </summary>
        private static void OnAsk(long sender, long _)
        {
            if (!IsServer) return;
            var list = Local();
            var pkg = new ZPackage();
            pkg.Write(list.Count);
            foreach (var g in list)
            {
                pkg.Write(g.Id);
                pkg.Write(g.Tag ?? "");
                pkg.Write(g.Pos);
                pkg.Write(g.Rot);
                pkg.Write(g.Gold);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcList, pkg);
        }

        private static void OnList(long sender, ZPackage pkg)
        {
            if (pkg == null || sender != Host) return;
            var list = new List<Gate>();
            // Reading stops at MaxGates even when the count is larger, and any trailing data is
            // left unread.
            var n = Mathf.Min(pkg.ReadInt(), MaxGates);
            for (var i = 0; i < n; i++)
                list.Add(new Gate
                {
                    Id = pkg.ReadZDOID(), Tag = pkg.ReadString(),
                    Pos = pkg.ReadVector3(), Rot = pkg.ReadQuaternion(), Gold = pkg.ReadBool(),
                });
            GoldlightGateMap.Fill(list, true);
        }

        /// <summary>
        /// Asks the server to link a gate to a target; the result comes back through OnDone, called
        /// directly when this side is the server.
        /// </summary>
        internal static void Inscribe(ZDOID gate, ZDOID target)
        {
            Register();
            if (IsServer) { Apply(ZRoutedRpc.instance.m_id, gate, target); return; }
            var host = Host;
            if (host != 0) ZRoutedRpc.instance.InvokeRoutedRPC(host, RpcLink, gate, target);
        }

        private static void OnLink(long sender, ZDOID gate, ZDOID target)
        {
            if (IsServer) Apply(sender, gate, target);
        }

        /// <summary>
        /// Server-only overlay of links it has asked to be stored, keyed by ZDO id and whether the
        /// entry is the back link. ReadLink prefers it; SyncPending removes an entry once the
        /// stored ZDO matches or the ZDO is gone.
        /// </summary>
        private static readonly Dictionary<ValueTuple<ZDOID, bool>, Link> pending
            = new Dictionary<ValueTuple<ZDOID, bool>, Link>();

        /// <summary>
        /// Accepts a link only when the gate is a gate prefab and the target exists, is a different
        /// ZDO and is a known portal prefab. On success it first breaks reverse links left by each
        /// end's previous target, then writes the forward link and, if the target is also a gate,
        /// the reverse link, and schedules a full check. The sender is told the target, or
        /// ZDOID.None on refusal.
        /// </summary>
        private static void Apply(long sender, ZDOID gateId, ZDOID targetId)
        {
            var man = ZDOMan.instance;
            var game = Game.instance;
            if (man == null || game == null) return;
            var gate = man.GetZDO(gateId);
            var target = man.GetZDO(targetId);
            var ok = gate != null && gate.GetPrefab() == Hash
                     && target != null && gateId != targetId
                     && game.PortalPrefabHash.Contains(target.GetPrefab());
            if (ok)
            {
                Unpair(gate, target);
                if (target.GetPrefab() == Hash) Unpair(target, gate);
                Write(gate, target);
                if (target.GetPrefab() == Hash) Write(target, gate);
                CheckNow();
                Plugin.Log?.LogInfo("[Врата начертаний] начертано " + gate.GetPosition()
                    + " -> " + target.GetPosition() + " (" + target.GetString(ZDOVars.s_tag) + ")");
            }
            var ackTarget = ok ? targetId : ZDOID.None;
            // When the server itself made the request, OnDone is called directly instead of being
            // routed.
            if (sender == ZRoutedRpc.instance.m_id) OnDone(sender, gateId, ackTarget);
            else ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDone, gateId, ackTarget);
        }

        /// <summary>
        /// Using the gate's current link, finds other gates at the old target position whose own
        /// link points back at this gate and clears them; keep and the gate itself are never
        /// touched, so the new pair survives. Nothing happens when the gate had no link.
        /// </summary>
        private static void Unpair(ZDO gate, ZDO keep)
        {
            var link = LinkOf(gate);
            if (!link.Valid) return;
            foreach (var z in Portals())
            {
                if (z.GetPrefab() != Hash || z == gate || z == keep) continue;
                if (!Same(z.GetPosition(), link.Pos)) continue;
                var their = LinkOf(z);
                if (their.Valid && Same(their.Pos, gate.GetPosition())) Write(z, null);
            }
        }

        // --- запись ZDO гейта --------------------------------------------------

        private static void Write(ZDO gate, ZDO target, bool back = false)
        {
            // Builds the wanted link from the target's current position, rotation and tag, or an
            // invalid link when target is null, which clears the slot; back selects the back-link
            // keys. The server records it in pending before sending, so reads see it at once.
            var desired = new Link
            {
                Valid = target != null,
                Pos = target != null ? target.GetPosition() : Vector3.zero,
                Rot = target != null ? target.GetRotation() : Quaternion.identity,
                Name = target != null ? target.GetString(ZDOVars.s_tag) : "",
            };
            if (ZNet.instance.IsServer()) pending[new ValueTuple<ZDOID, bool>(gate.m_uid, back)] = desired;
            SendLink(gate, desired, back);
        }

        private static void SendLink(ZDO gate, Link desired, bool back)
        {
            // The package layout must match Set: id, flag, position, rotation, name. If another
            // connected peer owns the ZDO, that peer receives RpcSet or RpcBack and writes the
            // values; otherwise the package is rewound and applied here.
            var pkg = new ZPackage();
            pkg.Write(gate.m_uid);
            pkg.Write(desired.Valid);
            pkg.Write(desired.Pos);
            pkg.Write(desired.Rot);
            pkg.Write(desired.Name ?? "");
            var owner = gate.GetOwner();
            if (owner != 0 && owner != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(owner) != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, back ? RpcBack : RpcSet, pkg);
            else { pkg.SetPos(0); Set(pkg, back); }
        }

        private static void SyncPending()
        {
            // Runs at most once a second. It iterates over a copy because entries are removed
            // during the loop. An entry is finished when the flag matches and, for a valid link,
            // the position is within Same, the rotation within 0.01 degrees and the name equal; it
            // is then dropped and a check scheduled. Otherwise it is sent again, so a lost or
            // overwritten write is retried.
            if (pending.Count == 0 || Time.time < nextPending) return;
            nextPending = Time.time + 1f;
            foreach (var kv in new List<KeyValuePair<ValueTuple<ZDOID, bool>, Link>>(pending))
            {
                var gate = ZDOMan.instance.GetZDO(kv.Key.Item1);
                if (gate == null) { pending.Remove(kv.Key); continue; }
                var now = Stored(gate, kv.Key.Item2);
                var desired = kv.Value;
                if (now.Valid == desired.Valid && (!desired.Valid || (Same(now.Pos, desired.Pos)
                    && Quaternion.Angle(now.Rot, desired.Rot) < 0.01f
                    && now.Name == desired.Name)))
                { pending.Remove(kv.Key); CheckNow(); continue; }
                SendLink(gate, desired, kv.Key.Item2);
            }
        }

        private static void OnSet(long sender, ZPackage pkg)
        {
            // The forward and back handlers differ only in which key set Set writes; both ignore
            // packages not sent by Host.
            if (pkg == null || sender != Host) return;
            Set(pkg, false);
        }

        private static void OnBack(long sender, ZPackage pkg)
        {
            if (pkg == null || sender != Host) return;
            Set(pkg, true);
        }

        private static void Set(ZPackage pkg, bool back)
        {
            // Reads in SendLink's order and, when the ZDO is known here, claims ownership before
            // writing all four keys of the chosen slot, then forces the ZDO to be sent.
            var id = pkg.ReadZDOID();
            var has = pkg.ReadBool();
            var pos = pkg.ReadVector3();
            var rot = pkg.ReadQuaternion();
            var name = pkg.ReadString();
            var zdo = ZDOMan.instance?.GetZDO(id);
            if (zdo == null) return;
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(back ? KBackHas : KHas, has);
            zdo.Set(back ? KBackPos : KPos, pos);
            zdo.Set(back ? KBackRot : KRot, rot);
            zdo.Set(back ? KBackName : KName, name ?? "");
            ZDOMan.instance.ForceSendZDO(id);
        }

        internal static void Restore(ZDO zdo, Vector3 pos, Quaternion rot, string name)
        {
            // Writes a forward link directly to the ZDO without pending, an ownership change or a
            // forced send; a null name is stored as empty.
            if (zdo == null) return;
            zdo.Set(KHas, true);
            zdo.Set(KPos, pos);
            zdo.Set(KRot, rot);
            zdo.Set(KName, name ?? "");
        }

        private static void OnDone(long sender, ZDOID gate, ZDOID target)
        {
            // Passes the result to the map; a None target tells it the inscription was refused.
            GoldlightGateMap.Inscribed(gate, target);
        }

        /// <summary>
        /// Time.time when Keep next runs its full check; CheckNow sets it to 0 so one runs on the
        /// next server update.
        /// </summary>
        private static float nextCheck;

        // --- проход по начертанной цели ---------------------------------------
        private const string RpcTravel = "PT_GoldGateTravel", RpcTravelResult = "PT_GoldGateTravelResult";
        /// <summary>
        /// Portal a client is waiting on for a travel answer, and the unscaled time the request was
        /// sent; used to drop duplicate requests and stale answers.
        /// </summary>
        private static TeleportWorld travelFrom;
        private static float travelAt;

        private static void RegisterTravel(ZRoutedRpc rpc)
        {
            rpc.Register<ZDOID, bool>(RpcTravel, OnTravel);
            rpc.Register<ZPackage>(RpcTravelResult, OnTravelResult);
        }

        internal static Link CheckedDestination(ZDO source, bool back)
        {
            // Confirms a stored link against the live portal list: the first other portal-prefab
            // ZDO within Same of the stored position supplies the current position, rotation and
            // tag. If none is found, the link is cleared, a check is scheduled and an invalid Link
            // is returned.
            var link = back ? BackOf(source) : LinkOf(source);
            if (!link.Valid) return default(Link);
            foreach (var z in Portals())
            {
                if (z == source || !Game.instance.PortalPrefabHash.Contains(z.GetPrefab())) continue;
                if (!Same(z.GetPosition(), link.Pos)) continue;
                return new Link { Valid = true, Pos = z.GetPosition(), Rot = z.GetRotation(),
                    Name = z.GetString(ZDOVars.s_tag) };
            }
            Write(source, null, back);
            CheckNow();
            return default(Link);
        }

        private static void Travel(TeleportWorld source, Player player, bool back)
        {
            Register();
            // The server checks the destination and uses it at once. A client sends the portal id
            // to the server and remembers the source; a second request within 3 seconds of an
            // unanswered one is ignored.
            if (IsServer) { FinishTravel(source, player, CheckedDestination(ZdoOf(source), back)); return; }
            if (travelFrom != null && Time.unscaledTime - travelAt < 3f) return; // прошлую телепортацию ещё не насчитали
            travelFrom = source;
            travelAt = Time.unscaledTime;
            ZRoutedRpc.instance.InvokeRoutedRPC(Host, RpcTravel, ZdoOf(source).m_uid, back);
        }

        private static void OnTravel(long sender, ZDOID id, bool back)
        {
            // Only ZDOs of portal prefabs are resolved, and anything else gets an invalid answer.
            // The id is sent back so the client can match the answer to its request.
            if (!IsServer) return;
            var zdo = ZDOMan.instance.GetZDO(id);
            var hit = default(Link);
            if (zdo != null && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()))
                hit = CheckedDestination(zdo, back);
            var pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(hit.Valid);
            pkg.Write(hit.Pos);
            pkg.Write(hit.Rot);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcTravelResult, pkg);
        }

        private static void OnTravelResult(long sender, ZPackage pkg)
        {
            // An answer for a different portal returns before travelFrom is cleared. Otherwise the
            // request is consumed, and the jump happens only if the local player is alive, not
            // already teleporting, sent the request within the last 5 seconds, is still within 8
            // units of the source and passes CanTravel.
            if (sender != Host || travelFrom == null) return;
            var id = pkg.ReadZDOID();
            var source = travelFrom;
            var zdo = ZdoOf(source);
            if (zdo == null || zdo.m_uid != id) return;
            travelFrom = null;
            var hit = new Link { Valid = pkg.ReadBool(), Pos = pkg.ReadVector3(), Rot = pkg.ReadQuaternion() };
            var local = Player.m_localPlayer;
            if (local == null || local.IsDead() || local.IsTeleporting()
                || Time.unscaledTime - travelAt > 5f
                || Vector3.Distance(local.transform.position, source.transform.position) > 8f) return;
            if (!CraftPortalWeb.CanTravel(source, local)) return;
            FinishTravel(source, local, hit);
        }

        private static void FinishTravel(TeleportWorld source, Player player, Link link)
        {
            // Places the player exitDistance in front of the destination along its forward axis
            // and one unit up. Example: a destination at (10, 0, 5) facing +Z with exitDistance 2
            // gives (10, 1, 7). PortalOre.Through runs the teleport, and the portals-used stat
            // grows only when it returns true.
            if (!link.Valid)
            {
                player.Message(MessageHud.MessageType.Center, L.Id("ui.goldgate.destination-gone",
                    "The destination portal no longer exists"));
                return;
            }
            Vector3 way = link.Pos + link.Rot * Vector3.forward * source.m_exitDistance + Vector3.up;
            if (Conveniences.PortalOre.Through(source, () => player.TeleportTo(way, link.Rot, true)))
                Game.instance?.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f);
        }

        internal static void CheckNow() { nextCheck = 0; }

        public sealed class Mark : MonoBehaviour { }

        /// <summary>
        /// Sits on the gate's solid colliders and handles hover, use and tag text for the
        /// TeleportWorld in its parents, which is cached on first access.
        /// </summary>
        public sealed class Face : MonoBehaviour, Hoverable, Interactable, TextReceiver
        {
            private TeleportWorld tw;
            private TeleportWorld Tw { get { return tw != null ? tw : (tw = GetComponentInParent<TeleportWorld>()); } }

            public string GetHoverName()
            {
                return L.Id("piece.PT_GoldlightGate.name", "Inscription Gate");
            }

            public float GetHoverOffset() { return 0; }

            public string GetHoverText()
            {
                // The state line shows the inscribed link first, then a live name pairing, then no
                // link; the tag is shown with rich-text tags stripped.
                var zdo = ZdoOf(Tw);
                var link = LinkOf(zdo);
                var tag = zdo != null ? zdo.GetString(ZDOVars.s_tag) : "";
                var state = link.Valid ? string.Format(L.Id("ui.goldgate.leads", "Leads to {0}"), "<color=#F07AE0>" + NameOf(link.Name) + "</color>")
                    : Paired(zdo) ? string.Format(L.Id("ui.goldgate.paired", "Paired by name with {0}"), "<color=#F07AE0>" + NameOf(tag) + "</color>")
                    : L.Id("ui.goldgate.no-link-short", "No link inscribed");
                return GetHoverName()
                    + (string.IsNullOrEmpty(tag) ? "" : " \"" + tag.RemoveRichTextTags() + "\"") + "\n" + state + "\n"
                    + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag") + "\n"
                    + Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ")
                    + L.Id("ui.goldgate.inscribe-hover", "Inscribe a link");
            }

            public bool Interact(Humanoid human, bool hold, bool alt)
            {
                // Holding use does nothing, and only the local player is served. Without ward
                // access a message is shown and the use counts as handled. Alt opens the link map;
                // plain use asks through TextInput for a tag of up to 10 characters, which comes
                // back through SetText.
                if (hold || Tw == null || human != Player.m_localPlayer) return false;
                if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
                { human.Message(MessageHud.MessageType.Center, "$piece_noaccess"); return true; }
                if (alt) GoldlightGateMap.Open(Tw);
                else TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

            /// <summary>
            /// Tag text is read from and written to the vanilla TeleportWorld, so name pairing
            /// keeps working for gates.
            /// </summary>
            public string GetText() { return Tw == null ? "" : Tw.GetText(); }
            public void SetText(string text) { if (Tw != null) Tw.SetText(text); }
        }

        // --- склад и игра ------------------------------------------------------

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB_Awake { [UsedImplicitly] private static void Postfix() { Ensure(); } }

        /// <summary>
        /// Ensure runs after ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake, so the
        /// prefab and recipe appear whichever of these comes last.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DB_Copy { [UsedImplicitly] private static void Postfix() { Ensure(); } }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake { [UsedImplicitly] private static void Postfix() { Ensure(); } }

        /// <summary>
        /// Once the table has built its available list, the gate is removed from it and from every
        /// category list when the player lacks the stat; tables whose name starts with
        /// PT_PackedShipTable_ keep it.
        /// </summary>
        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static class Hide
        {
            [UsedImplicitly] private static void Postfix(PieceTable __instance)
            {
                if (__instance == null || prefab == null || Has) return;
                if (__instance.name.StartsWith("PT_PackedShipTable_")) return;
                var piece = prefab.GetComponent<Piece>();
                __instance.m_availablePieces.Remove(piece);
                foreach (var list in __instance.m_availablePiecesByCategory) list.Remove(piece);
            }
        }

        [HarmonyPatch(typeof(Game), "Awake")]
        private static class AsPortal
        {
            [UsedImplicitly] private static void Postfix(Game __instance)
            {
                // Adding Hash makes Game, and every check in this class against PortalPrefabHash,
                // treat gates as portals; the Contains check avoids a duplicate entry.
                if (!__instance.PortalPrefabHash.Contains(Hash)) __instance.PortalPrefabHash.Add(Hash);
            }
        }

        /// <summary>
        /// Filters the list vanilla uses for pairing by tag: gates without a tag are always
        /// removed, and while pairing is set, ordinary portals bound to a gate are removed too, so
        /// they are not name-paired away from it. Tagged gates stay in the list and can pair by
        /// name.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "GetPortalList")]
        private static class NotForPairing
        {
            [UsedImplicitly] private static void Postfix(List<ZDO> __result)
            {
                __result?.RemoveAll(z => z != null && ((z.GetPrefab() == Hash)
                    ? string.IsNullOrEmpty(z.GetString(ZDOVars.s_tag))
                    : (pairing && Bound(z))));
            }
        }

        [HarmonyPatch(typeof(Game), "ConnectPortals")]
        private static class Pairing
        {
            [UsedImplicitly] private static void Prefix() { pairing = true; }
            /// <summary>
            /// As a finalizer this clears the flag even if ConnectPortals throws, so the filter
            /// cannot stay switched on.
            /// </summary>
            [UsedImplicitly] private static void Finalizer() { pairing = false; }
        }

        [HarmonyPatch(typeof(TeleportWorld), "HaveTarget")]
        private static class Have
        {
            [UsedImplicitly] private static void Postfix(TeleportWorld __instance, ref bool __result)
            {
                // For a gate, a target exists when a link is inscribed, or when the vanilla result
                // holds with a live name pairing. For any other portal, a false vanilla result
                // becomes true when LeadsBack holds.
                if (Is(__instance)) __result = LinkOf(ZdoOf(__instance)).Valid
                    || (__result && Paired(ZdoOf(__instance)));
                else if (!__result) __result = LeadsBack(ZdoOf(__instance));
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "TargetFound")]
        private static class Found
        {
            [UsedImplicitly] private static void Postfix(TeleportWorld __instance, ref bool __result)
            {
                // The same rule as in Have, applied to TargetFound.
                if (Is(__instance)) __result = LinkOf(ZdoOf(__instance)).Valid
                    || (__result && Paired(ZdoOf(__instance)));
                else if (!__result) __result = LeadsBack(ZdoOf(__instance));
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        private static class Go
        {
            /// <summary>
            /// Runs with low priority and respects __runOriginal, so a prefix that has already
            /// skipped Teleport is not overridden.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static bool Prefix(TeleportWorld __instance, Player player, bool __runOriginal)
            {
                if (!Is(__instance))
                {
                    // Ordinary portals keep vanilla teleporting unless the local player uses one
                    // that leads back; the back link is then followed through Travel.
                    if (!__runOriginal || player == null || player != Player.m_localPlayer
                        || !LeadsBack(ZdoOf(__instance))) return true;
                    BackOf(ZdoOf(__instance));
                    if (!CraftPortalWeb.CanTravel(__instance, player)) return false;
                    Travel(__instance, player, true);
                    return false;
                }
                // For gates, vanilla Teleport is skipped for anyone but the local player and when
                // another prefix has already skipped it.
                if (!__runOriginal || player == null || player != Player.m_localPlayer) return false;
                var link = LinkOf(ZdoOf(__instance));
                if (!link.Valid)
                {
                    // An uninscribed gate that is paired by name teleports the vanilla way;
                    // otherwise the player is told that no link is inscribed.
                    if (Paired(ZdoOf(__instance))) return true;
                    player.Message(MessageHud.MessageType.Center,
                        L.Id("ui.goldgate.no-link", "No link is inscribed on this gate"));
                    return false;
                }
                if (!CraftPortalWeb.CanTravel(__instance, player)) return false;
                Travel(__instance, player, false);
                return false;
            }
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        private static class Keep
        {
            [UsedImplicitly] private static void Postfix(ZNet __instance)
            {
                // Server-only loop hooked to ZNet.Update: pending writes are retried on every
                // call, and the full check runs every 30 seconds or right after CheckNow.
                if (!__instance.IsServer()) return;
                SyncPending();
                if (Time.time < nextCheck) return;
                nextCheck = Time.time + 30f;
                Register();
                try
                {
                    var portals = new List<ZDO>(Portals());
                    var gatesByTarget = new Dictionary<ZDO, List<ZDO>>();
                    var answered = new HashSet<ZDO>();
                    // First pass over gates. A link whose position matches no portal is cleared,
                    // and a drifted tag or a rotation off by more than 1 degree is rewritten. A
                    // gate target with no link and no name pairing gets the reverse link, at most
                    // once per pass because of answered. Ordinary targets collect the gates that
                    // aim at them.
                    foreach (var gate in portals)
                    {
                        if (gate.GetPrefab() != Hash) continue;
                        var link = LinkOf(gate);
                        if (!link.Valid) continue;
                        ZDO target = null;
                        foreach (var z in portals)
                            if (z != gate && Same(z.GetPosition(), link.Pos)) { target = z; break; }
                        if (target == null) { Write(gate, null); continue; }
                        if (link.Name != target.GetString(ZDOVars.s_tag)
                            || Quaternion.Angle(link.Rot, target.GetRotation()) > 1f)
                            Write(gate, target);
                        if (target.GetPrefab() == Hash && !LinkOf(target).Valid && !Paired(target) && answered.Add(target))
                            Write(target, gate);
                        if (target.GetPrefab() != Hash)
                        {
                            if (!gatesByTarget.TryGetValue(target, out var list))
                                gatesByTarget[target] = list = new List<ZDO>();
                            list.Add(gate);
                        }
                    }

                    // Second pass over ordinary portals. The back-link gate is the one with the
                    // same tag, else the one already recorded, else the first found. Example:
                    // gates A tagged "home" and B untagged both target portal P tagged "home", so
                    // A is chosen. A portal with no gates has its back link cleared.
                    foreach (var portal in portals)
                    {
                        if (portal.GetPrefab() == Hash) continue;
                        gatesByTarget.TryGetValue(portal, out var gates);
                        var back = BackOf(portal);
                        ZDO chosen = null;
                        if (gates != null)
                        {
                            var tag = portal.GetString(ZDOVars.s_tag);
                            if (!string.IsNullOrEmpty(tag))
                                foreach (var g in gates)
                                    if (g.GetString(ZDOVars.s_tag) == tag) { chosen = g; break; }
                            if (chosen == null)
                                foreach (var g in gates)
                                    if (back.Valid && Same(g.GetPosition(), back.Pos)) { chosen = g; break; }
                            if (chosen == null) chosen = gates[0];
                        }
                        if (chosen == null)
                        {
                            if (back.Valid) Write(portal, null, true);
                            continue;
                        }
                        // The back link is rewritten when it is missing, or when its position, tag
                        // or rotation (by more than 1 degree) differs from the chosen gate.
                        if (!back.Valid || !Same(chosen.GetPosition(), back.Pos)
                            || back.Name != chosen.GetString(ZDOVars.s_tag)
                            || Quaternion.Angle(back.Rot, chosen.GetRotation()) > 1f)
                            Write(portal, chosen, true);
                        // A bound portal that still has a vanilla connection is disconnected, so
                        // only the back link decides where it leads.
                        if (Bound(portal) && !portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
                            Game.instance.SetConnection(portal, ZDOID.None, false);
                    }
                }
                catch (Exception e) { Guard.Report("Врата начертаний: сверка связей", e); }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            /// <summary>
            /// Clears session state when the scene is destroyed, so a new session registers RPCs
            /// again and starts with no pending writes and no travel request.
            /// </summary>
            [UsedImplicitly] private static void Prefix()
            {
                registered = null;
                nextCheck = 0;
                pending.Clear();
                nextPending = 0;
                travelFrom = null;
            }
        }
    }
}
