/*
 * Runs one persistent overlay window for a Halls run, with two faces: deal cards on which each
 * player swears an oath, and a book page that draws the shown floor's route map beside a party
 * panel. Open creates the window on first use, sets the run and the face, and fills it. Update
 * polls every half second. It closes on Escape, controller B, an invalid run, or the local player
 * standing outside the run, and it refills only when the state signature changes. Swear and
 * renounce go through run.Ask, and their callbacks reset the signature so a later poll rebuilds.
 * Harmony patches hold centre messages until close, report the game menu as visible, hold back the
 * menu just after close, and free the cursor while open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.Gear;
using PassiveTree.Gems;
using PassiveTree.UI;

namespace PassiveTree.Encounters.Halls {
    // The book. One window, two faces, and one event boundary between.
    //
    // Everything here serves one fact stated in HallsRun.cs: the consensus stands still until every
    // living member speaks, and a doubt is the same as an omission. Three things follow in the UI.
    // The refresh must never move an oath - the window rebuilds on a signature of exactly what
    // displays, and a rebuild with the same signature was a no-op already. The promise is the point
    // of no return and gets an irreversible face rather than a warning - a text box asking "are you
    // sure" is a default answered in half a second by whoever read it first, and then nobody has
    // sworn anything either. And the cursor is always released, Escape always closes the book, and
    // closing the book by walking out of the room is the normal path through here.
    public class HallsWindow : MonoBehaviour {
        /// <summary>
        /// The single instance, created by the first Open and kept across scene loads; Close only
        /// hides its window, so later opens reuse the same objects.
        /// </summary>
        private static HallsWindow inst;
        /// <summary>
        /// Open means the window root is active, not merely that the instance exists.
        /// </summary>
        public static bool IsOpen => inst != null && inst.win != null && inst.win.gameObject.activeSelf;
        internal static HallsWindow Instance => inst;
        /// <summary>
        /// Cells is set by FillBook to the number of map cells drawn; Map is set by FillBook or
        /// TestGallery and nulled by every Clear.
        /// </summary>
        internal int Cells { get; private set; }
        internal HallsMapView Map { get; private set; }

        public static void Open(HallsRun r, bool dealsMode) {
            if (inst == null) {
                var go = new GameObject("PT_HallsWindow");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<HallsWindow>();
                inst.Build();
            }
            // Run and face are replaced on every open, so one instance serves both faces and
            // successive runs.
            inst.run = r;
            inst.deals = dealsMode;
            inst.win.gameObject.SetActive(true);
            // Fill recomputes the signature itself, so after an open the poll compares against the
            // state just drawn.
            inst.shownSig = null;
            inst.Fill();
            // Plays at the local player's position, or at the world origin when there is no local
            // player.
            HallsRun.Fx("sfx_gui_repairitem_forge", Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
        }

        public static void Close() {
            // The frame is stamped only when the window was really open, so EscStops sees the
            // Escape that closed it.
            if (IsOpen) closedFrame = Time.frameCount;
            // Deactivates only; built objects and the run reference stay until the next Open or
            // Fill.
            if (inst != null && inst.win != null) inst.win.gameObject.SetActive(false);
            // IsOpen is already false here, so HoldCentre lets this replay through; held is
            // cleared first so the replay cannot be stored again.
            if (held != null) {
                string t = held;
                held = null;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, t);
            }
        }

        // -- set on open --
        private HallsRun run;
        /// <summary>
        /// True draws the dealing face, false the book face; Fill switches on it.
        /// </summary>
        private bool deals;

        // -- built once --
        private Canvas canvas;
        private RectTransform win, body;
        private TMP_Text title;
        private InventoryGui gui;
        private TMP_FontAsset font;
        /// <summary>
        /// Window size in reference pixels; body size, card centring, button spots and panel width
        /// all derive from these.
        /// </summary>
        private const float W = 1400f, H = 820f;
        /// <summary>
        /// Negative ids for the treasury and vault cells, which are not route nodes; they differ
        /// from -1, used for the first hall entry.
        /// </summary>
        private const int TreasureId = -1000, VaultId = -2000;

        private TMP_Text MapTitle(Transform tr) {
            // The carved-wood face belongs to headings and risk wording. A generated map title
            // is an ordinary window title; keep the rendering isolated to this title only.
            var txt = UiKit.TextOn(tr.gameObject, GemBoardLook.FontOf(gui, GemBoardLook.Text.Name, font));
            // Uses the font's own material so no shared heading material carries onto the map
            // title.
            if (txt.font != null) txt.fontSharedMaterial = txt.font.material;
            return txt;
        }

        /// <summary>
        /// Runs once per instance; every later change happens inside body, which Clear empties.
        /// </summary>
        private void Build() {
            gui = InventoryGui.instance;
            // Body font taken from the inventory GUI's recipe description when present, else null,
            // so FontOf falls back on its own.
            font = gui && gui.m_recipeDecription ? gui.m_recipeDecription.font : null;
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // High sorting order puts this overlay above screen-space canvases that use lower
            // orders.
            canvas.sortingOrder = 640;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match value of 1 scales by height alone, so the 820-high window keeps its share of
            // the screen at any aspect ratio.
            scaler.matchWidthOrHeight = 1f;
            gameObject.AddComponent<GraphicRaycaster>();

            // The same shell as the crafting window, wood frame over stone.
            win = GemBoardLook.Child("Window", transform);
            win.pivot = win.anchorMin = win.anchorMax = new Vector2(0.5f, 0.5f);
            win.sizeDelta = new Vector2(W, H);
            GemBoardLook.Wood(gui, win);
            // A clear Image with raycasting on makes the whole window area a raycast target, not
            // only its buttons.
            var dim = win.gameObject.AddComponent<Image>();
            dim.color = Color.clear;
            dim.raycastTarget = true;

            // Header with carved tree braids, the same as the gem book.
            var head = Rect("Header", win, 0, 10, W, 40);
            var bl = Rect("BraidL", head, 30, 14, 440, 14);
            GemBoardLook.Braid(gui, bl, "BraidLineHorisontalMediumHalfL");
            var br = Rect("BraidR", head, 930, 14, 440, 14);
            GemBoardLook.Braid(gui, br, "BraidLineHorisontalMediumHalfR");
            // Title text stays empty until Fill writes it.
            title = Label(head, "", 480, 0, 440, 40, 22, TextAlignmentOptions.Center, GemBoardLook.Text.Header);

            // The body sits below the header and inside the frame: 1352 wide (W - 48) and 744 high
            // (H - 76).
            body = Rect("Body", win, 24, 58, 1352, H - 76);
            win.gameObject.SetActive(false);
        }

        // -- per-frame: close when the walk ends, refresh on state change only --
        private static int closedFrame = -10;
        /// <summary>
        /// Holds only the latest centre message; a newer one replaces an older one.
        /// </summary>
        private static string held;
        /// <summary>
        /// Unscaled time of the next poll, so the polling keeps running while game time is paused
        /// or scaled.
        /// </summary>
        private float next;
        private string shownSig;

        private void Update() {
            if (!IsOpen) return;
            // Checked before the run test, so the book closes even when the run has gone bad.
            if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) { Close(); return; }
            // Walking out of the halls is a normal close, not an error.
            if (run == null || !run.Valid || Player.m_localPlayer == null || !run.Inside(Player.m_localPlayer.transform.position)) {
                Close();
                return;
            }
            if (Time.unscaledTime > next) {
                next = Time.unscaledTime + 0.5f;
                if (Signature() != shownSig) Fill();
            }
        }

        // Everything the window can change on. Deliberately not a rebuild every half second
        // regardless: a rebuild while the cursor is over an ORDER button would move the button
        // out from under the click being made on it.
        private string Signature() {
            // An invalid run gives an empty string, and Fill stores that, so an invalid run is not
            // refilled on each poll.
            if (run == null || !run.Valid) return "";
            var z = run.Z;
            return deals.ToString() + "|" + run.Node + "|" + run.Phase
                + "|" + z.GetString("h.votes", "") + "|" + z.GetString("h.offers", "")
                + "|" + z.GetString("h.deals", "") + "|" + z.GetString("h.dead", "") + "|" + z.GetString("h.quit", "")
                + "|" + string.Join(",", run.Present().Select(x => x.GetPlayerID()));
        }

        // ------------------------------------------------------------- shared pieces

        private static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h) {
            var r = GemBoardLook.Child(name, parent);
            r.pivot = new Vector2(0, 1);
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        /// <summary>
        /// Labels never take raycasts, so one laid over a button leaves clicks to the button; text
        /// past the box is cut off with an ellipsis.
        /// </summary>
        private TMP_Text Label(Transform parent, string text, float x, float y, float w, float h, float size, TextAlignmentOptions align, GemBoardLook.Text kind) {
            var txt = UiKit.TextOn(Rect("Label", parent, x, y, w, h).gameObject, GemBoardLook.FontOf(gui, kind, font));
            GemBoardLook.Style(txt, gui, kind);
            txt.fontSize = size;
            txt.text = text;
            txt.alignment = align;
            txt.richText = true;
            txt.raycastTarget = false;
            txt.textWrappingMode = TextWrappingModes.Normal;
            txt.overflowMode = TextOverflowModes.Ellipsis;
            return txt;
        }

        // A sunken stone panel, the same look as the gem and shape grids.
        private RectTransform Sunken(Transform parent, float x, float y, float w, float h) {
            var f = Rect("Box", parent, x, y, w, h);
            GemBoardLook.Sunken(gui, f);
            return f;
        }

        private void NativeButton(Transform parent, string text, float x, float y, float w, float h, Action action){
            // Without the inventory craft button to copy, a UiKit button is placed by its centre:
            // x + w/2, -y - h/2.
            if(gui == null || gui.m_craftButton == null){
                UiKit.Button(parent, text, new Vector2(0, 1), new Vector2(x + w / 2f, -y - h / 2f), new Vector2(w, h), () => action(), 15f, false, null);
                return;
            }
            // Otherwise the button is built from the craft button's transform and then given this
            // rect, scale and label.
            var native = new NativeVisual((RectTransform)gui.m_craftButton.transform, parent);
            var rt = native.Root;
            rt.name = "Button";
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            rt.localScale = Vector3.one;
            rt.gameObject.SetActive(true);
            native.Button(gui.m_craftButton).onClick.AddListener(() => action());
            var label = rt.GetComponentInChildren<TMP_Text>(true);
            if (label) {
                label.text = text;
                label.enabled = true;
                // Label size set after the text so the copied button's own size does not override
                // it.
                label.fontSize = 14;
            }
        }

        // -------------------------------------------------------------------- contents

        private void Clear() {
            // Destroy takes effect at the end of the frame, so old children stay in the hierarchy
            // until then; Map is nulled at once.
            Map = null;
            foreach (Transform c in body) Destroy(c.gameObject);
        }

        private void Fill() {
            Clear();
            // Signature is stored before the validity check, so an invalid run leaves an empty
            // body and an empty signature together.
            shownSig = Signature();
            if (run == null || !run.Valid) return;
            int tier = run.Tier;
            // Book title example: tier 2 gives the tier's Roman numeral and name, then the level;
            // at tier 0 the numeral is left out.
            title.text = deals
                ? L.Id("enc.halls.keeper-offers", "The Oath Keeper offers")
                :       L.Id("enc.halls.book", "Book of Oaths") + "  ·  "
                        + (tier > 0 ? HallsDefs.TierRoman(tier) + " " : "") + HallsDefs.TierName(tier)
                        + "  ·  " + string.Format(L.Id("enc.level", "Level {0}"), run.Level);
            if (deals) FillDeals(); else FillBook();

            // Sits at body (1212, 704): its right edge at 1342 and bottom at 738, inside the 1352
            // by 744 body.
            NativeButton(body, L.Id("enc.halls.close", "Close"), W - 188, H - 76 - 40, 130, 34, () => Close());
        }

        // ============================================================== the dealing

        // The AI and the test need the same truth the glass shows: how many cards exist and
        // whether the dealing face is the one on screen.
        internal bool DealsShown => IsOpen && deals;
        /// <summary>
        /// Counts the cards drawn by the last FillDeals; it is not reset when the book face is
        /// filled.
        /// </summary>
        internal int DealCards { get; private set; }

        // One oath for this player, from the card itself.
        internal void Swear(int idx) {
            run?.Ask(HallsRun.Act.Vote, 0, idx, (ok, _) => {
                if (!ok) HallsUI.Say(run, "no-vote");
                shownSig = null;
            });
        }

        private string SwearName(KeyValuePair<long, (int, int)> kv) => run.NameOf(kv.Key);

        /// <summary>
        /// Draws at most three cards, however many offers exist.
        /// </summary>
        private void FillDeals() {
            var offered = run.Offered;
            var ledger = new Ledger(run.Deals);
            var votes = run.Votes();
            long me = Player.m_localPlayer.GetPlayerID();
            // Cards fill the whole page width and the tallies sit on the cards.
            float cw = 340f, gap = 22f, start = (W - 48 - (cw * 3 + gap * 2)) / 2f;
            DealCards = 0;
            for (int i = 0; i < offered.Count && i < 3; i++) {
                DealCards++;
                var card = Sunken(body, start + i * (cw + gap), 10, cw, 420);

                // The player's own vote is read from the tally, so the card marked as theirs
                // follows the shared state, not a local click.
                bool mine = votes.TryGetValue(me, out var v) && v.Item1 == i;
                Label(card, (i + 1) + "." + (mine ? "  " + L.Id("enc.halls.your-oath", "your oath") : ""),
                      14, 10, cw - 28, 30, 20, TextAlignmentOptions.Left, GemBoardLook.Text.Name);
                Label(card, HallsUI.DealCard(offered[i], ledger), 14, 46, cw - 28, 260, 16,
                      TextAlignmentOptions.TopLeft, GemBoardLook.Text.Body);

                // Names who swears what, on the face, live. A doubt shown as "1 of 3" hides the
                // difference between waiting on one player and waiting on another, which is the whole
                // difference in the last minute of a dealing.
                var backed = votes.Where(kv => kv.Value.Item1 == i).Select(SwearName).ToList();
                if (backed.Count > 0)
                    Label(card, L.Id("enc.halls.votes", "Votes") + ": " + string.Join(", ", backed), 14, 316, cw - 28, 40,
                          14, TextAlignmentOptions.TopLeft, GemBoardLook.Text.Accent);

                // The loop variable is copied so each button's closure keeps its own index, not
                // the final value of i.
                int idx = i;
                NativeButton(card, L.Id("enc.halls.swear", "Swear this oath"), 30, 366, cw - 60, 40,
                             () => Swear(idx));
            }
            // The rule text sits under the cards, at 450 below the 420-high cards that start at
            // 10.
            Label(body, L.Id("enc.halls.deal-rule", "One bonus and one price, together. They act from the next room to the end of the run, the guardian and the treasury included - never on what you have already won.")
                      + "\n" + L.Id("enc.halls.deal-then-door", "Then choose a door. A tie goes to the one who opened the run."),
                  40, 450, 1260, 70, 15, TextAlignmentOptions.Center, GemBoardLook.Text.Body);
        }

        /// <summary>
        /// Lays every kind in HallsMap.Kinds on an eight-column grid: kind 9 lands at X 341, Y 530.
        /// The first three are visited and the fourth is current.
        /// </summary>
        internal void TestGallery(){
            Clear();
            var sample=new List<HallsMap.Room>();
            var sampleLinks=new List<HallsMap.Link>();
            for(int i=0;i<HallsMap.Kinds.Length;i++){
                string kind=HallsMap.Kinds[i];
                bool special=kind=="boss" || kind=="treasure";
                sample.Add(new HallsMap.Room(){Id=kind,Kind=kind,Special=special,X=170+(i%8)*171,Y=300+(i/8)*230,State=i<3?"visited":i==3?"current":"future",Topic=kind,Text=kind});
                // Consecutive kinds are chained, and links up to the fourth kind count as walked.
                if(i>0) sampleLinks.Add(new HallsMap.Link(){A=HallsMap.Kinds[i-1],B=kind,Walked=i<=3});
            }
            sampleLinks.Add(new HallsMap.Link(){A="battle",B="shrine"});
            const float sampleW=1000f,sampleH=684f;
            Map=HallsMap.Build(Rect("Map",body,0,0,sampleW,sampleH),new Vector2(sampleW,sampleH),
                L.Id("enc.halls.map-title","Path of Oaths"),MapTitle,sample,sampleLinks);
            // Stores the signature so the poll keeps the gallery up until the run state changes.
            shownSig=Signature();
        }

        // ============================================================= the book

        internal static string RoomName(Route.Node n){
            if(n==null) return L.Id("enc.halls.first-hall","First hall");
            if(n.IsBoss){
                string p=HallsBosses.Prefab(n.Floor);
                var prefab=p!=null && ZNetScene.instance!=null ? ZNetScene.instance.GetPrefab(p) : null;
                var ch=prefab!=null ? prefab.GetComponent<Character>() : null;
                if(ch!=null) return Localization.instance.Localize(ch.m_name);
            }
            return HallsDefs.TrialName(n.Trial);
        }
        private void FillBook() {
            var r = run.Route;
            if (r == null) return;
            Cells = 0;
            // The path stored on the run, as node ids in walking order.
            var path = HallsRun.Ids(run.Z.GetString("h.path", "")).Select(x => (int)x).ToList();
            int at = run.Node;
            float width = 1000f, height = 684f;
            var reach = run.Doors();
            // The floor to draw, chosen by the route from the current node and the reachable
            // doors.
            int shown = r.ShownFloor(at, reach);
            var sel = r.Nodes.Where(n => n.Floor == shown).ToList();
            // One less than the lowest layer, so column 0 is free for the entry cell.
            int minL = sel.Min(n => n.Layer) - 1;
            // Entry id: -1 on floor 1, otherwise the previous floor's boss id. First throws if
            // that floor has no boss.
            int kp = shown == 1 ? -1 : r.Nodes.First(n => n.IsBoss && n.Floor == shown - 1).Id;
            bool last = shown >= r.Floors;
            var boss = sel.FirstOrDefault(n => n.IsBoss);
            // Example: layers 1 to 4, so minL is 0; with a boss and not the last floor, 4 - 0 + 1
            // + 1 gives 6 columns, the last for the vault.
            int cols = sel.Max(n => n.Layer) - minL + 1 + (boss != null ? 1 : 0) + (last ? 1 : 0);
            // -1 heads the walked list so the entry hall counts as visited and Hop can start from
            // it.
            var walked = new List<int> { -1 };
            walked.AddRange(path);
            // The previous boss goes right after the -1 entry, so Hop can link it to this floor's first room.
            if (kp >= 0 && !walked.Contains(kp)) walked.Insert(1, kp);
            // Past the final guardian, outside phase 1, the treasury counts as walked.
            if (last && run.Phase != 1 && at == r.Boss) walked.Add(TreasureId);
            string WalkedState(int id) => id != at
                ? walked.Contains(id) ? "visited" : "future" : "current";
            // The first column sits at 170 and the last at 1366 whatever the count; the Max keeps
            // a single column from dividing by zero.
            float X(int col) => 170f + col * (1196f / Mathf.Max(1, cols - 1));
            string Tip(Route.Node n, string st) {
                string where = st == "current" ? L.Id("enc.halls.cell-here", "You are here")
                             : st == "visited" ? L.Id("enc.halls.cell-done", "Behind you")
                             : n != null && reach.Contains(n.Id) ? L.Id("enc.halls.cell-open", "A door leads here")
                             :                 L.Id("enc.halls.cell-locked", "Further on");
                if (n == null) return where;
                return (n.IsBoss
                           ? n.Id == r.Boss ? L.Id("enc.halls.final", "Final guardian") : string.Format(L.Id("enc.halls.floor-boss", "Boss of floor {0}"), n.Floor)
                           : HallsDefs.TrialGoal(n.Trial))
                    + "\n" + L.Id("enc.halls.reward", "Reward") + ": " + HallsDefs.RewardName(n.Trial)
                    + "\n" + string.Format(L.Id("enc.halls.floor", "Floor {0}"), n.Floor) + " · " + where;
            }
            // An edge counts as walked only when its target directly follows its source in walked;
            // IndexOf uses the first occurrence of the source.
            bool Hop(int from, int to) {
                int k = walked.IndexOf(from);
                return k >= 0 && k + 1 < walked.Count && walked[k + 1] == to;
            }
            var cells = new List<HallsMap.Room>();
            var edges = new List<HallsMap.Link>();
            // The entry cell is vertically centred in column 0 and labelled as first hall or
            // keeper's hall by floor.
            cells.Add(new HallsMap.Room(){Id=kp.ToString(),Kind=shown==1?"door":"keeper",X=X(0),Y=Y(0,1),State=WalkedState(kp),Topic=shown==1?L.Id("enc.halls.first-hall","First hall"):L.Id("enc.halls.keeper-hall","The Keeper's hall"),Text=Tip(null,WalkedState(kp))});
            foreach (var layer in sel.GroupBy(n => n.Layer)) {
                var row = layer.ToList();
                for (int i = 0; i < row.Count; i++) {
                    var n = row[i];
                    string st = WalkedState(n.Id);
                    // Rooms in a layer spread vertically by Y around the centre line; their column
                    // comes from the layer offset from minL.
                    cells.Add(new HallsMap.Room(){Id=n.Id.ToString(),Kind=HallsMap.KindOf(n.Trial),Special=n.IsBoss,X=X(layer.Key-minL),Y=Y(i,row.Count),State=st,Topic=RoomName(n),Text=Tip(n,st)});
                }
            }
            if (boss != null) {
                // The vault counts as visited once the boss is walked and no longer current, or,
                // on the last floor, once the treasury is walked.
                string st = walked.Contains(boss.Id) && at != boss.Id ? "visited" : last && walked.Contains(TreasureId) ? "visited" : "future";
                // On the last floor the vault takes the next-to-last column so the treasury can
                // have the last one.
                cells.Add(new HallsMap.Room(){Id=VaultId.ToString(),Kind="vault",X=X(cols-1-(last?1:0)),Y=Y(0,1),State=st,Topic=L.Id("enc.halls.vault-name","The floor vault"),Text=L.Id("enc.halls.vault-tip","Behind the guardian: chests that open with the floor's keys")});
            }
            if (last) cells.Add(new HallsMap.Room(){Id=TreasureId.ToString(),Kind="treasure",Special=true,X=X(cols-1),Y=Y(0,1),State=WalkedState(TreasureId),Topic=HallsDefs.TrialName(Trial.Treasury),Text=L.Id("enc.halls.treasury-tip","After the final guardian: the run's reward")});
            // Only links into rooms on the shown floor are drawn from the entry.
            foreach (int nx in r.NextOf(kp)) if (sel.Any(n => n.Id == nx)) edges.Add(new HallsMap.Link(){A=kp.ToString(),B=nx.ToString(),Walked=Hop(kp,nx)});
            foreach (var n in sel) foreach (int nx in n.Next) if (sel.Any(m => m.Id == nx)) edges.Add(new HallsMap.Link(){A=n.Id.ToString(),B=nx.ToString(),Walked=Hop(n.Id,nx)});
            if (boss != null) edges.Add(new HallsMap.Link(){A=boss.Id.ToString(),B=VaultId.ToString(),Walked=walked.Contains(boss.Id)&&at!=boss.Id});
            // The treasury hangs off the vault, or off the final boss when this floor has no boss
            // node, and it is marked walked by the boss-to-treasury hop.
            if (last) edges.Add(new HallsMap.Link(){A=(boss==null?r.Boss:VaultId).ToString(),B=TreasureId.ToString(),Walked=Hop(r.Boss,TreasureId)});
            var page = Rect("Map", body, 0, 0, width, height);
            string mapTitle = L.Id("enc.halls.map-title", "Path of Oaths") + (r.Floors > 1 ? "  ·  " + string.Format(L.Id("enc.halls.floor", "Floor {0}"), shown) : "");
            Map = HallsMap.Build(page, new Vector2(width,height), mapTitle, MapTitle, cells, edges);
            Cells = cells.Count;
            Label(body, L.Id("enc.halls.map-note", "Hover a room to read it. The book only shows the way: walk through the doors in the hall."), 0, height + 8, width, 40, 14, TextAlignmentOptions.TopLeft, GemBoardLook.Text.Body);

            // ---- companion panel beside the map ----
            float px = width + 20, pw = W - 48 - px;
            var panel = Sunken(body, px, 0, pw, height - 56);

            var who = new StringBuilder();
            // The recorded party is listed when it has members; otherwise the players present now.
            foreach (long id in run.Party.Count > 0 ? run.Party : run.Present().Select(pp => pp.GetPlayerID()).ToList()) {
                // Status is checked in order fallen, left, here, away, so a fallen player shows as
                // fallen even if still present.
                string st = run.Dead.Contains(id) ? L.Id("enc.halls.st-dead", "fallen")
                          : run.Quit.Contains(id) ? L.Id("enc.halls.st-left", "left the run")
                          : run.Present().Select(pp => pp.GetPlayerID()).Contains(id) ? L.Id("enc.halls.st-here", "here")
                          :                       L.Id("enc.halls.st-away", "away (does not block)");
                // The status is drawn in translucent white after the name, with a mark on the
                // player who opened the run.
                who.Append(run.NameOf(id)).Append("  <color=#FFFFFF99>").Append(st)
                    .Append(id == run.Initiator ? " · " + L.Id("enc.halls.initiator", "opened the run") : "")
                    .Append("</color>\n");
            }
            Label(panel, L.Id("enc.halls.party", "Party"), 12, 10, pw - 24, 24, 17, TextAlignmentOptions.Left, GemBoardLook.Text.Name);
            Label(panel, who.ToString(), 12, 36, pw - 24, 110, 14, TextAlignmentOptions.TopLeft, GemBoardLook.Text.Body);

            Label(panel, L.Id("enc.halls.active", "Active deals"), 12, 150, pw - 24, 24, 17, TextAlignmentOptions.Left, GemBoardLook.Text.Name);
            Label(panel, HallsUI.ActiveDeals(run.Deals), 12, 176, pw - 24, 200, 14, TextAlignmentOptions.TopLeft, GemBoardLook.Text.Body);

            Label(panel,string.Format(L.Id("enc.halls.path-len2","{0} trials over {1} floors, each floor ending with its boss; then the treasury"),r.Length,r.Floors),12,height-56-60,pw-24,50,13,TextAlignmentOptions.TopLeft,GemBoardLook.Text.Accent);
            // Renouncing is the book's only way out of the run by choice.
            long renounceMe = Player.m_localPlayer.GetPlayerID();
            // Shown only while run status is 1 and the local player is among the living.
            if (run.Status == 1 && run.Living.Contains(renounceMe))
                NativeButton(body, L.Id("enc.halls.renounce", "Leave this run for good"), px, height - 46, pw, 36,
                    () => run.Ask(HallsRun.Act.Quit, 0, 0, (ok, _) => {
                        // The book closes only on success; a refused request leaves it open as it
                        // was.
                        if (ok) { HallsUI.Say(run, "begun"); Close(); }
                    }));
        }

        /// <summary>
        /// Centres n rows on 560, with spacing min(230, 620/(n-1)): n = 3 gives 330, 560, 790; n =
        /// 5 gives 155 steps from 250 to 870; n = 1 gives 560.
        /// </summary>
        internal static float Y(int i, int n) => 560f + (i - (n - 1) / 2f) * (n > 1 ? Mathf.Min(230f, 620f / (n - 1)) : 0f);

        // Centre messages wait while the book is open and show when it closes.
        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        private static class HoldCentre {
            /// <summary>
            /// While the book is open, a non-empty centre message is kept and the original call is
            /// skipped; other types, or a closed book, pass through.
            /// </summary>
            private static bool Prefix(MessageHud.MessageType type, string text) {
                if (type != MessageHud.MessageType.Center || !IsOpen || string.IsNullOrEmpty(text)) return true;
                held = text;
                return false;
            }
        }

        [HarmonyPatch(typeof(Menu), "IsVisible")]
        private static class MenuVisible {
            /// <summary>
            /// Reports the game menu as visible for as long as the book is open.
            /// </summary>
            private static void Postfix(ref bool __result) {
                if (IsOpen) __result = true;
            }
        }

        // The Escape that closed the book must not open the game menu in the same few frames.
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class EscStops {
            private static void Prefix(Menu __instance) {
                // Acts while the book is open and for two frames after it closes.
                if (!IsOpen && Time.frameCount - closedFrame > 2) return;
                // An already shown menu is left alone.
                if (__instance.m_root != null && __instance.m_root.gameObject.activeSelf) return;
                // Resets the menu's hidden-frame counter on each frame of that span.
                __instance.m_hiddenFrames = 0;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class Cursor {
            /// <summary>
            /// While open, skips the camera's mouse capture and leaves the cursor unlocked and
            /// shown; once closed, the game's own capture runs again.
            /// </summary>
            private static bool Prefix() {
                if (!IsOpen) return true;
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
                return false;
            }
        }
    }
}
