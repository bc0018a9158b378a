/*
 * Turns placed hall-map objects into interactive props and routes what players do to them into the
 * current run. Make builds each prop's look and collider, and the chainable Hold and Light calls
 * add an inert display model and a glow. Refresh derives a 0 or 1 state per kind from the run and
 * changes visuals only when that state changes. Hover, interaction and damage are limited to the
 * local player and passed to HallMapUse. HallMapUse asks the run for each action and plays effects
 * or grants rewards only inside the run's success callback.
 */
using UnityEngine;

namespace PassiveTree.Encounters.HallMaps {
    /// <summary>
    /// One component per placed prop. Kind selects the branch in every switch below, and Cell with
    /// Idx is the pair passed to the run's Taken, Ask and Grant to identify this prop.
    /// </summary>
    public class HallMapProp : MonoBehaviour, Hoverable, Interactable, IDestructible {
        public HallMapRun Run;
        public HmKind Kind;
        /// <summary>
        /// A negative Cell marks the lobby altar, and a Cell equal to the plan's BossIndex marks
        /// the arena exit.
        /// </summary>
        public int Cell;
        public int Idx;
        public GameObject Body;
        public PropSet Set;
        public Light Glow;
        internal GameObject Held;
        /// <summary>
        /// Set only in Refresh, and only for kinds that have a Source: true once the run reports
        /// this prop as taken.
        /// </summary>
        private bool spent;
        /// <summary>
        /// Cached result of HallsClassWindow.Offers, refreshed at most once per second by
        /// OffersNow.
        /// </summary>
        private bool offers;
        private GameObject mark;
        /// <summary>
        /// -1 means Refresh has not applied a state yet; real states are 0 or 1, so the first
        /// Refresh always runs and can tell it is the first.
        /// </summary>
        private int shown = -1;
        /// <summary>
        /// Starts at -10 so the first OffersNow call always recomputes: at Time.time 0, 0 - (-10) =
        /// 10 is greater than 1.
        /// </summary>
        private float offersAt = -10f;

        /// <summary>
        /// Registry of enabled props; OnEnable checks Contains so a re-enabled prop is not listed
        /// twice.
        /// </summary>
        internal static readonly System.Collections.Generic.List<HallMapProp> Live
            = new System.Collections.Generic.List<HallMapProp>();
        private void OnEnable() {
            if (!Live.Contains(this)) Live.Add(this);
        }
        private void OnDisable() {
            Live.Remove(this);
        }

        /// <summary>
        /// Looks are tried in order and the first one that loads wins. An entry starting with '='
        /// builds a PropSet from the rest of the string; any other entry loads a model through
        /// Decor.Local. If nothing loads and box is nonzero, a plain coloured block stands in. The
        /// box also sizes the collider, with its centre raised by half the height so its bottom
        /// sits at the prop's origin: box (1, 2, 1) gives centre y 1.
        /// </summary>
        public static HallMapProp Make(HallMapRun run, Transform parent, HmKind kind, int cell, int idx,
            Vector3 local, float yaw, string[] looks, Vector3 box, float scale = 1f) {
            var go = new GameObject("PT_HMap_" + kind + idx);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            var prop = go.AddComponent<HallMapProp>();
            prop.Run = run; prop.Kind = kind; prop.Cell = cell; prop.Idx = idx;
            GameObject body = null;
            if (looks != null) {
                foreach (var path in looks) {
                    // Length > 1 makes a bare "=" fall through to the Decor.Local branch instead
                    // of building a set with an empty name.
                    if (path.Length > 1 && path[0] == '=') {
                        var set = PropSet.Build(path.Substring(1), go.transform, Vector3.zero, Quaternion.identity,
                            scale);
                        if (set == null) continue;
                        // The set's own colliders are removed here, so the only collider on the
                        // prop is the box collider added below.
                        foreach (var col in set.GetComponents<Collider>()) Object.Destroy(col);
                        if (kind == HmKind.Chest) set.Show("open", false);
                        // Breakables and urns are centred on their "intact" piece, which is the
                        // state Refresh and Damage switch away from.
                        if (kind == HmKind.Breakable || kind == HmKind.Urn) set.CenterOnRoot("intact");
                        prop.Set = set; body = set.gameObject;
                        break;
                    }
                    body = Decor.Local(path, go.transform, Vector3.zero, Quaternion.identity, Vector3.one * scale);
                    if (body != null) { Halls.HallsProp.Gut(body); HallMapBuilder.Quiet(body); break; }
                }
            }
            if (body == null && box != Vector3.zero)
                body = Halls.HallsProp.Block(go.transform, box, new Color(0.40f, 0.36f, 0.30f));
            if (kind == HmKind.Altar) Halls.HallsLight.Calm(body);
            prop.Body = body;
            // With a zero box the prop gets no collider and keeps its layer.
            if (box != Vector3.zero) {
                var col = go.AddComponent<BoxCollider>();
                col.size = box;
                col.center = new Vector3(0f, box.y / 2f, 0f);
                go.layer = Halls.HallsProp.PieceLayer;
            }
            return prop;
        }

        /// <summary>
        /// Places the item model 0.55 above the body, or above the prop itself when there is no
        /// body, turned 90 degrees on Z. Scripts, colliders and rigidbodies are removed with
        /// DestroyImmediate so the copy is inert in the same frame. If the model fails to load,
        /// Held stays unset. Returns this for chaining.
        /// </summary>
        public HallMapProp Hold(string item) {
            var anchor = Body != null ? Body.transform : transform;
            var model = Decor.Local(item, anchor, new Vector3(0f, 0.55f, 0f),
                Quaternion.Euler(0f, 0f, 90f), Vector3.one);
            if (model == null) return this;
            foreach (var mb in model.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
            foreach (var c in model.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            foreach (var rb in model.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);
            model.name = "PT_HMap_RackShows_" + item;
            Held = model;
            return this;
        }

        /// <summary>
        /// Adds a shadowless point light at height y and passes it to HallsLight.Cap. Refresh later
        /// recolours it or turns it off through Glow.
        /// </summary>
        public HallMapProp Light(Color c, float range, float intensity, float y = 1.2f) {
            var go = new GameObject("glow");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, y, 0f);
            Glow = go.AddComponent<Light>();
            Glow.type = LightType.Point;
            Glow.color = c; Glow.range = range; Glow.intensity = intensity;
            Glow.shadows = LightShadows.None;
            Halls.HallsLight.Cap(Glow);
            return this;
        }

        /// <summary>
        /// Maps the six lootable kinds to a run source and returns null for every other kind.
        /// Refresh uses null to pick the non-loot branches. HallMapUse casts the value only for
        /// kinds that map.
        /// </summary>
        internal HallMapRun.Src? Source {
            get {
                if (Kind == HmKind.Chest) return HallMapRun.Src.Chest;
                if (Kind == HmKind.Rack) return HallMapRun.Src.Rack;
                if (Kind == HmKind.Vein) return HallMapRun.Src.Vein;
                if (Kind == HmKind.Urn) return HallMapRun.Src.Urn;
                if (Kind == HmKind.Breakable) return HallMapRun.Src.Breakable;
                if (Kind == HmKind.Forge) return HallMapRun.Src.Forge;
                return null;
            }
        }
        public bool Spent { get { return spent; } }
        public bool LobbyAltar { get { return Kind == HmKind.Altar && Cell < 0; } }
        public bool ArenaExit {
            get { return Kind == HmKind.Exit && Run != null && Run.Plan != null && Cell == Run.Plan.BossIndex; }
        }
        /// <summary>
        /// Depends only on run status, not on Kind; callers pair it with ArenaExit.
        /// </summary>
        public bool ArenaExitOpen { get { return Run != null && Run.Status == HallMapRun.SWon; } }
        internal int ShownState { get { return shown; } }

        /// <summary>
        /// Throttles the class-offer check. With offersAt at 4.5, a call at 5.0 returns the cached
        /// value, while a call at 5.6 recomputes and stores 5.6. A null player caches false.
        /// </summary>
        private bool OffersNow(Player me) {
            if (Time.time - offersAt > 1f) {
                offersAt = Time.time;
                offers = me != null && Halls.HallsClassWindow.Offers(me);
            }
            return offers;
        }

        /// <summary>
        /// Branch order decides want: loot kinds use the run's taken flag, then the portal, the
        /// lobby altar, the arena exit and other altars in that order. Any other kind stays 0.
        /// Because of the early return below, effects and SetActive run only on a change.
        /// </summary>
        public void Refresh() {
            // With no valid run the current display is left as it is.
            if (Run == null || !Run.Valid) return;
            int want = 0;
            var src = Source;
            if (src != null) want = Run.Taken(Cell, src.Value, Idx) ? 1 : 0;
            else if (Kind == HmKind.Portal) want = (Run.Status == HallMapRun.SActive || Run.Status == HallMapRun.SReady
                || (Run.Status == HallMapRun.SWon && !Run.Over)) && !HallMapUI.Fallen(Run) ? 1 : 0;
            else if (LobbyAltar) want = OffersNow(Player.m_localPlayer) ? 1 : 0;
            else if (ArenaExit) want = ArenaExitOpen ? 1 : 0;
            else if (Kind == HmKind.Altar)
                want = Player.m_localPlayer != null && Run.AltarWaits(Player.m_localPlayer.GetPlayerID()) ? 1 : 0;
            if (want == shown) return;
            // True only on the first applied state, so a prop that is already taken at load
            // switches to broken with !first false and without the destroy effect.
            bool first = shown < 0;
            shown = want;
            if (src != null) {
                // Colliders and glow follow spent, so a taken prop stops colliding and goes dark.
                // Breakables and urns with a set swap to "broken" instead of hiding the body.
                spent = want == 1;
                if (Set != null && (Kind == HmKind.Breakable || Kind == HmKind.Urn)) {
                    Set.Show(spent ? "broken" : "intact", !first);
                    if (spent && !first)
                        HallMapRun.Fx("vfx_barrle_destroyed", transform.position + Vector3.up * 0.4f);
                } else if (Body != null) Body.SetActive(!spent);
                foreach (var col in GetComponents<Collider>()) col.enabled = !spent;
                if (Glow != null) Glow.enabled = !spent;
                // Loot kinds return here and never reach the glow recolouring below.
                return;
            }
            // Arena exit and portal glow a bright blue when want is 1 and a dim grey otherwise.
            if (ArenaExit && Glow != null) {
                Glow.color = want == 1 ? new Color(0.6f, 0.8f, 1f) : new Color(0.25f, 0.25f, 0.3f);
                Glow.intensity = want == 1 ? 1.3f : 0.25f;
            }
            if (Kind == HmKind.Portal && Glow != null) {
                Glow.color = want == 1 ? new Color(0.55f, 0.85f, 1f) : new Color(0.25f, 0.25f, 0.3f);
                Glow.intensity = want == 1 ? 1.4f : 0.30f;
            }
            if (Kind == HmKind.Altar) {
                if (Glow != null) Glow.intensity = want == 1 ? 1.3f : 0.35f;
                HallsQuestMarkFor(want == 1);
            }
        }

        /// <summary>
        /// The "!" marker is created once, 2.6 above the prop, and after that only shown or hidden.
        /// It borrows the inventory recipe-name font and material when they exist and turns toward
        /// the camera through FaceCamera.
        /// </summary>
        private void HallsQuestMarkFor(bool want) {
            if (!want) {
                if (mark != null) mark.SetActive(false);
                return;
            }
            if (mark == null) {
                var go = new GameObject("PT_HMapMark");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 2.6f, 0f);
                var txt = go.AddComponent<TMPro.TextMeshPro>();
                txt.text = "!";
                txt.fontSize = 9f;
                txt.alignment = TMPro.TextAlignmentOptions.Center;
                txt.color = new Color(1f, 0.82f, 0.30f);
                var inv = InventoryGui.instance;
                if (inv != null && inv.m_recipeName != null && inv.m_recipeName.font != null) {
                    txt.font = inv.m_recipeName.font;
                    txt.fontSharedMaterial = inv.m_recipeName.fontSharedMaterial;
                }
                go.AddComponent<Halls.FaceCamera>();
                mark = go;
            }
            mark.SetActive(true);
        }

        /// <summary>
        /// Adds a new line with the use-key prompt; the $KEY_Use token is resolved by the Localize
        /// call at the end of GetHoverText.
        /// </summary>
        private static string Use(string what) {
            return "\n[<color=yellow><b>$KEY_Use</b></color>] " + what;
        }

        public float GetHoverOffset() { return 0f; }
        public string GetHoverName() {
            // Breakables and urns show no hover name or text; they are only hit, never used.
            if (Kind == HmKind.Breakable || Kind == HmKind.Urn) return "";
            return HallMapUI.PropName(this);
        }
        public string GetHoverText() {
            if (Run == null || !Run.Valid || Kind == HmKind.Breakable || Kind == HmKind.Urn) return "";
            string text = HallMapUI.PropName(this);
            switch (Kind) {
            case HmKind.Book: text += Use(L.Id("enc.hmap.use.book", "Open the book")); break;
            case HmKind.Merchant: text += Use(L.Id("enc.hmap.use.merchant", "Trade")); break;
            case HmKind.Repair: text += Use(L.Id("enc.hmap.use.repair", "Mend your gear")); break;
            case HmKind.Portal: text += "\n<color=#9A9A9A>" + HallMapUI.PortalState(Run) + "</color>"
                + Use(L.Id("enc.hmap.use.portal", "Step through"));
                break;
            case HmKind.WorldExit:
                text += Use(L.Id("enc.hmap.use.out", "Leave the halls"));
                var me = Player.m_localPlayer;
                // The extra alt-use prompt appears only when the run lets this player leave.
                if (me != null && Run.MayLeave(me.GetPlayerID()))
                    text += "  [<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] "
                        + L.Id("enc.hmap.use.leave-run", "Leave the run");
                break;
            case HmKind.Exit:
                if (ArenaExit && !ArenaExitOpen) text += "\n<color=#9A9A9A>"
                    + L.Id("enc.hmap.exit-sealed", "It opens when the guardian falls") + "</color>";
                else text += Use(L.Id("enc.hmap.use.back", "Back to the lobby"));
                break;
            case HmKind.Vein:
                if (!spent) text += "\n<color=#9A9A9A>"
                    + L.Id("enc.hmap.vein-hint", "Mine it with a pickaxe (optional)") + "</color>";
                break;
            // The lobby altar offers only a class choice. Other altars show the ascension-points
            // prompt first and show the class choice only after a won run, matching the order in
            // HallMapUse.
            case HmKind.Altar:
                var altarMe = Player.m_localPlayer;
                if (LobbyAltar) {
                    if (OffersNow(altarMe)) text += Use(L.Id("enc.hmap.use.altar-class", "Choose a class"));
                } else if (altarMe != null && Run.AltarWaits(altarMe.GetPlayerID()))
                    text += Use(L.Id("enc.hmap.use.altar", "Take 2 ascension points"));
                else if (altarMe != null && Run.Status == HallMapRun.SWon
                        && Halls.HallsClassWindow.Offers(altarMe))
                    text += Use(L.Id("enc.hmap.use.altar-class", "Choose a class"));
                break;
            default:
                // Covers chests, racks, forges and any kind without its own case; the prompt
                // disappears once the prop is spent.
                if (!spent) text += Use(L.Id("enc.hmap.use.take", "Take"));
                break;
            }
            return Localization.instance.Localize(text);
        }
        /// <summary>
        /// Repeated hold input, non-players, remote players and invalid runs are refused with false
        /// before anything reaches HallMapUse.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) {
            var p = user as Player;
            if (hold || p == null || p != Player.m_localPlayer || Run == null || !Run.Valid) return false;
            return HallMapUse.Interact(this, p, alt);
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public DestructibleType GetDestructibleType() { return DestructibleType.Default; }
        /// <summary>
        /// The "damaged" look is shown for any hit on an intact set, even before the attacker
        /// check. Only hits by the local player reach the run.
        /// </summary>
        public void Damage(HitData hit) {
            if (hit == null || Run == null || spent) return;
            if (Kind != HmKind.Breakable && Kind != HmKind.Urn && Kind != HmKind.Vein) return;
            if (Set != null && Set.State == "intact") Set.Show("damaged", true);
            var me = Player.m_localPlayer;
            if (me == null || hit.GetAttacker() != me) return;
            HallMapUse.Hit(this, me, hit);
        }
    }

    /// <summary>
    /// Each handler checks local conditions and then calls run.Ask with a callback that receives ok
    /// and a string. Effects and Grant happen only inside that callback. Kinds handled here return
    /// true even when they only show a message; kinds without a case return false.
    /// </summary>
    public static class HallMapUse {
        public static bool Interact(HallMapProp prop, Player p, bool alt = false) {
            var run = prop.Run;
            switch (prop.Kind) {
            case HmKind.Book:
                // A missing hook still counts as handled, so the message is shown rather than
                // falling through.
                if (HallMapApi.OpenBook == null) {
                    HallMapUI.Say("book-missing");
                    return true;
                }
                // An exception from the hook is logged as a warning and not rethrown.
                try { HallMapApi.OpenBook(run.GateId); }
                catch (System.Exception e) { Plugin.Log?.LogWarning("[Чертоги/карты] книга: " + e.Message); }
                return true;
            case HmKind.Merchant:
                if (HallMapApi.OpenMerchant == null) {
                    HallMapUI.Say("merchant-missing");
                    return true;
                }
                try { HallMapApi.OpenMerchant(run.GateId); }
                catch (System.Exception e) { Plugin.Log?.LogWarning("[Чертоги/карты] торговец: " + e.Message); }
                return true;
            case HmKind.Portal:
                // When there is no run, or it is failed or over, only a message is shown: "failed"
                // for a failed run and "no-run" otherwise.
                if (!run.HasRun || run.Status == HallMapRun.SFailed || run.Over) {
                    HallMapUI.Say(run.Status == HallMapRun.SFailed ? "failed" : "no-run");
                    return true;
                }
                // On failure, where is passed straight to Say. On success, "arena" moves the
                // player to the arena safe spot and any other value moves them to the entry.
                run.Ask(HallMapRun.Act.Enter, 0, 0, (ok, where) => {
                    if (!ok) { HallMapUI.Say(where); return; }
                    HallMapRun.Fx("sfx_dungeon_enter", p.transform.position);
                    HallMapRun.Fx("vfx_odin_despawn", p.transform.position);
                    if (where == "arena") run.MoveTo(HallMapRun.Dest.ArenaSafe);
                    else run.MoveTo(HallMapRun.Dest.Entry);
                });
                return true;
            case HmKind.Exit:
                if (prop.ArenaExit && !prop.ArenaExitOpen) {
                    p.Message(MessageHud.MessageType.Center,
                        L.Id("enc.hmap.exit-sealed", "It opens when the guardian falls"));
                    return true;
                }
                // The callback ignores ok and always moves the player to the lobby.
                run.Ask(HallMapRun.Act.Back, 0, 0, (ok, _) => { run.MoveTo(HallMapRun.Dest.Lobby); });
                return true;
            case HmKind.WorldExit:
                // Alt-use leaves the run only when the run allows it; otherwise the player simply
                // exits to the world.
                if (alt && run.MayLeave(p.GetPlayerID())) {
                    HallMapLeave.FromLobby(run, p);
                    return true;
                }
                Leave(run, p);
                return true;
            case HmKind.Altar:
                if (prop.LobbyAltar) {
                    if (Halls.HallsClassWindow.Offers(p)) {
                        Halls.HallsClassWindow.Open(key => {
                            HallMapUI.Say(Subclasses.Activate(p, Subclasses.Find(key))
                                ? "class-changed" : "class-locked");
                        });
                        return true;
                    }
                    // Without an offer, the message reports whether the player has a chosen class.
                    HallMapUI.Say(ClassTrees.Chosen(p) == null ? "altar-no-class" : "altar-class-set");
                    return true;
                }
                // Read before the class window opens; after a class is chosen it decides whether
                // the altar claim also runs.
                bool pair = run.AltarOpen(p.GetPlayerID());
                void act() {
                    run.Ask(HallMapRun.Act.Altar, 0, 0, (ok, why) => {
                        HallMapUI.Say(ok ? "altar-taken" : ("altar-" + why));
                        if (ok) HallMapRun.Fx("vfx_HealthUpgrade", p.transform.position);
                    });
                }
                // After a win with a class offer, the class is activated first and the altar is
                // claimed only if pair was true. Otherwise the claim runs at once.
                if (run.Status == HallMapRun.SWon && Halls.HallsClassWindow.Offers(p)) {
                    Halls.HallsClassWindow.Open(key => {
                        if (!Subclasses.Activate(p, Subclasses.Find(key))) {
                            HallMapUI.Say("class-locked");
                            return;
                        }
                        if (pair) act(); else HallMapUI.Say("class-changed");
                    });
                    return true;
                }
                act();
                return true;
            case HmKind.Repair:
                HallMapRepair.Press(p);
                return true;
            case HmKind.Chest:
            case HmKind.Rack:
            case HmKind.Forge:
                // A spent prop does nothing but still reports the interaction as handled.
                if (prop.Spent) return true;
                var act2 = prop.Kind == HmKind.Chest ? HallMapRun.Act.Open
                    : prop.Kind == HmKind.Rack ? HallMapRun.Act.Take : HallMapRun.Act.Forge;
                run.Ask(act2, prop.Cell, prop.Idx, (ok, why) => {
                    if (!ok) {
                        // "locked", "guarded" and "trial" are shown as they come; any other
                        // failure reason is reported as "taken".
                        HallMapUI.Say(why == "locked" || why == "guarded" || why == "trial" ? why : "taken");
                        return;
                    }
                    HallMapRun.Fx(prop.Kind == HmKind.Chest ? "sfx_chest_open"
                        : prop.Kind == HmKind.Forge ? "sfx_metal_blocked" : "sfx_pickup",
                        prop.transform.position);
                    // The cast is valid because chests, racks and forges all map to a source; the
                    // reward drops 1.2 in front of the prop.
                    run.Grant((HallMapRun.Src)prop.Source, prop.Cell, prop.Idx,
                        prop.transform.position + prop.transform.forward * 1.2f);
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only breakables, urns and veins do anything; other kinds fall out of the switch.
        /// </summary>
        public static void Hit(HallMapProp prop, Player p, HitData hit) {
            var run = prop.Run;
            switch (prop.Kind) {
            case HmKind.Breakable:
            case HmKind.Urn:
                run.Ask(prop.Kind == HmKind.Urn ? HallMapRun.Act.Urn : HallMapRun.Act.Break,
                    prop.Cell, prop.Idx, (ok, _) => {
                        if (!ok) return;
                        HallMapRun.Fx("sfx_clay_pot_break", prop.transform.position);
                        HallMapRun.Fx("vfx_corpse_destruction_small",
                            prop.transform.position + Vector3.up * 0.5f);
                        run.Grant((HallMapRun.Src)prop.Source, prop.Cell, prop.Idx, prop.transform.position);
                    });
                return;
            case HmKind.Vein:
                // A vein takes hits only with pickaxe damage. Rock effects play on every such hit
                // before the run answers, and the reward is granted only when the reply is "done".
                if (hit.m_damage.m_pickaxe <= 0f) {
                    HallMapUI.Say("need-pickaxe");
                    return;
                }
                HallMapRun.Fx("vfx_RockHit", hit.m_point);
                HallMapRun.Fx("sfx_rock_hit", hit.m_point);
                run.Ask(HallMapRun.Act.Hit, prop.Cell, prop.Idx, (ok, pl) => {
                    if (!ok || pl != "done") return;
                    HallMapRun.Fx("vfx_RockDestroyed", prop.transform.position);
                    run.Grant(HallMapRun.Src.Vein, prop.Cell, prop.Idx, prop.transform.position);
                });
                return;
            }
        }

        /// <summary>
        /// The atmosphere is released before the destination is checked. The run's gate is used
        /// first, then the position stored under "pt.halls.out". If both are zero the player is not
        /// moved.
        /// </summary>
        public static void Leave(HallMapRun run, Player p) {
            Encounters.HallMaps.HallMapAtmo.Release();
            var where = run.Gate;
            string raw;
            if (where == Vector3.zero && p.m_customData.TryGetValue("pt.halls.out", out raw))
                Grave.TryDecodePosition(raw, out where);
            if (where == Vector3.zero) return;
            Halls.HallsGate.ExitTo(p, where);
            HallMapRun.Fx("vfx_odin_despawn", p.transform.position);
        }
    }
}
