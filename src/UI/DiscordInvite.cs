/*
 * Shows a one-time Discord invite dialog over a settings window, but only after the local player
 * has spent a while in a game. A Harmony postfix on the player's spawn records when a new game
 * instance was entered. MaybeShow, called with the window's content parent, checks that timer and
 * the link state, then Build lays out a dimming shade, a panel, a bullet list, the Discord button
 * and a hidden close link. The static live field tracks the one open dialog, and its Update
 * reveals the close link once the delay has passed, which is shorter for players who pressed the
 * Discord button before.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // A window that asks passive-tree players to come find it on Discord, shown once per
    // game visit after they have actually played. The Discord button opens the chat; the
    // close link shows up after a short delay.
    public sealed class DiscordInvite : MonoBehaviour
    {
        /// <summary>
        /// Seconds before the close link appears for a player who has never pressed the Discord
        /// button.
        /// </summary>
        private const float CloseAfter = 3f;
        private const float CloseAfterJoined = 1f;
        /// <summary>
        /// PlayerPrefs key; it holds 1 once the Discord button has been pressed and is deleted when
        /// JoinPressed is set to false.
        /// </summary>
        private const string JoinedKey = "selnotix.discord-invite.joined";
        // Held back until they've actually been somewhere in the world.
        private const float AfterInWorld = 900f;

        /// <summary>
        /// Static and never reset in this class, so the dialog opens at most once per process run.
        /// </summary>
        private static bool shownThisVisit;
        /// <summary>
        /// Game instance seen at the last local spawn; a spawn in the same instance keeps the
        /// earlier timer running.
        /// </summary>
        private static Game visit;

        // Set the instant the dialog is built, before any Update runs, so rebuilding the
        // settings window never pops a second copy.
        private static DiscordInvite live;

        private TMPro.TextMeshProUGUI closeText;
        private Image closeHit;
        private float bornAt;
        /// <summary>
        /// Overwritten by CloseDelay in Build, so this initial 3 only applies to a component added
        /// some other way.
        /// </summary>
        private float delay = 3f;

        public static bool JoinPressed
        {
            // Without prefs the answer defaults to not joined, which keeps the longer
            // read on a stuck build.
            get { try { return PlayerPrefs.GetInt(JoinedKey, 0) == 1; } catch { return false; } }
            // Setting false deletes the key rather than storing 0, and any PlayerPrefs failure is
            // swallowed.
            set
            {
                try
                {
                    if (value) PlayerPrefs.SetInt(JoinedKey, 1);
                    else PlayerPrefs.DeleteKey(JoinedKey);
                    PlayerPrefs.Save();
                }
                catch { }
            }
        }

        /// <summary>
        /// Read once, when the dialog is built, so pressing the button later does not change an
        /// open dialog's delay.
        /// </summary>
        public static float CloseDelay => JoinPressed ? CloseAfterJoined : CloseAfter;

        // Called with the Refined settings window's content parent. Shows once after cameToWorld.
        public static void MaybeShow(Transform parent)
        {
            // The live check also stops a second copy while one is still open.
            if (shownThisVisit || live != null || parent == null) return;
            // cameToWorld stays at -1 until a local spawn, so nothing shows before the player has
            // entered a world; after that it needs AfterInWorld unscaled seconds.
            if (cameToWorld < 0f || Time.unscaledTime - cameToWorld < AfterInWorld) return;

            if (!DiscordLink.KnownStranger) return;
            // Players who are signed in and already have build-codes access are not shown the
            // invite.
            if (Link.SignedIn && Link.Allowed("build-codes")) return;

            // Set before Build, so a failure while building still counts as this run's showing.
            shownThisVisit = true;
            Build(parent);
        }

        public static void Close()
        {
            if (live == null) return;
            // The shade is the root of the whole dialog, so destroying it removes the panel and
            // buttons too.
            Destroy(live.gameObject);
            live = null;
        }

        private static void Build(Transform parent)
        {
            // Full-screen dim layer; raycastTarget blocks clicks from reaching the settings window
            // behind it.
            var screen = UiKit.Image(parent, "InviteShade", UiKit.White, new Color(0f, 0f, 0f, 0.62f));
            screen.preserveAspect = false;
            screen.raycastTarget = true;
            UiKit.Stretch(screen.gameObject);
            // live is assigned here, straight after the component is added, so a MaybeShow call
            // during the rest of the build already sees a dialog.
            live = screen.gameObject.AddComponent<DiscordInvite>();
            live.bornAt = Time.unscaledTime;
            live.delay = CloseDelay;

            const float bodyWidth = 468f;
            var panel = RefinedUI.Window(screen.transform, "Invite", 560f, 480f, out var heading, L.Id("ui.discord-invite.our-discord", "Our Discord"));
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            // Running top offset in the panel; each block is placed at -y from the top and then
            // pushes y down.
            var y = 76f;

            var lead = UiKit.Text(panel, "Lead", L.Id("ui.discord-invite.discord-rounds-out-the-tree", "Discord rounds out the tree: share builds, follow fixes, and help decide what the mod gets next."), 17f, RefinedUI.Gold, TMPro.TextAlignmentOptions.Top);
            // Height is measured at the final width so a wrapped lead gets its full height before
            // the list starts 18 below it.
            var leadH = lead.GetPreferredValues(lead.text, bodyWidth + 4f, 0).y;
            UiKit.Rect(lead.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -y), new Vector2(bodyWidth + 4f, leadH), new Vector2(0.5f, 1f));
            y += leadH + 18f;

            foreach (var line in new[]
            {
                L.Id("ui.discord-invite.a-build-code-that-hands", "A build code that hands over your layout."),
                L.Id("ui.discord-invite.another-player-s-build-with", "Another player's build with the differences lit up, no points spent."),
                L.Id("ui.discord-invite.bug-reports-straight-from-the", "Bug reports straight from the game, with screenshot and logs."),
                L.Id("ui.discord-invite.votes-on-bugs-and-a", "Votes on bugs and a visible fix status."),
                L.Id("ui.discord-invite.news-on-versions-and-tree", "News on versions and tree changes."),
                L.Id("ui.discord-invite.player-votes-decide-what-gets", "Player votes decide what gets added next."),
                L.Id("ui.discord-invite.builds-questions-and-answers-from", "Builds, questions and answers from other players.")
            })
            {
                var line_t = UiKit.Text(panel, "Line", line, 16f, RefinedUI.Ink, TMPro.TextAlignmentOptions.TopLeft);
                // At least 22 high so the 6-pixel bullet, placed 9 below the line's top, stays
                // beside a one-line entry.
                var bh = Mathf.Max(22f, line_t.GetPreferredValues(line, bodyWidth, 0).y);
                UiKit.Rect(line_t.gameObject, new Vector2(0f, 1f), new Vector2(48f, -y), new Vector2(bodyWidth, bh), new Vector2(0f, 1f));

                var bullet = UiKit.Image(panel, "Dot", UiKit.Circle, RefinedUI.Gold);
                bullet.raycastTarget = false;
                UiKit.Rect(bullet.gameObject, new Vector2(0f, 1f), new Vector2(30f, -(y + 9f)), new Vector2(6f, 6f), new Vector2(0f, 1f));
                y += bh + 14f;
            }

            var closeSize = new Vector2(240f, 46f);
            var closeY = y + 12f;
            var closeTextGap = 10f;
            var touchReach = 26f;
            // The panel grows to fit: the button, the 10 gap, the 26 touch strip and a 22 bottom
            // margin, i.e. closeY + 104.
            float totalH = closeY + closeSize.y + closeTextGap + touchReach + 22f;
            panel.sizeDelta = new Vector2(560f, totalH);
            // Positions are measured up from the bottom-centre anchor. If y ends at 400, closeY is
            // 412, totalH is 516 and the button centre sits at 516 - 412 - 23 = 81.
            var closeCenter = new Vector2(0f, totalH - closeY - closeSize.y * 0.5f);
            UiKit.ButtonGlow(panel, new Vector2(0.5f, 0f), closeCenter, closeSize, new Color(0.72f, 0.46f, 1f, 0.26f), 30f);
            // Marks the join in prefs before opening the link, so the next showing uses the
            // 1-second close delay.
            UiKit.Button(panel, L.Id("ui.discord-invite.discord", "Discord"), new Vector2(0.5f, 0f), closeCenter, closeSize, () => { JoinPressed = true; DiscordLink.Open("invite"); Close(); }, 18f, primary: true, tint: new Color(0.74f, 0.69f, 1f));

            // The close link stays hidden for the first few seconds, so the invite
            // shows Discord first and the close comes once it has had its read.
            var hit = UiKit.Image(panel, "CloseHit", UiKit.White, Color.clear);
            hit.preserveAspect = false;
            hit.raycastTarget = true;
            // With the example above, the strip centre is 81 - 23 - 10 - 13 = 35, so it spans 22
            // to 48 and leaves the 22 margin below.
            UiKit.Rect(hit.gameObject, new Vector2(0.5f, 0f), new Vector2(0f, closeCenter.y - closeSize.y * 0.5f - closeTextGap - touchReach * 0.5f), new Vector2(closeSize.x, touchReach));
            var close = UiKit.Text(hit.transform, "CloseText", L.Id("ui.discord-invite.close-this-window", "Close this window"), 15f, RefinedUI.Muted, TMPro.TextAlignmentOptions.Center);
            UiKit.Stretch(close.gameObject);
            var btn = hit.gameObject.AddComponent<Button>();
            btn.targetGraphic = hit;
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(Close);
            // Hover turns the close text gold and back to muted; the null check covers the text
            // being destroyed first.
            hit.gameObject.AddComponent<SettingsWindow.Hover>().On = on => { if (close != null) close.color = on ? RefinedUI.Gold : RefinedUI.Muted; };
            live.closeText = close;
            live.closeHit = hit;
            // Hidden from the start; Update turns it on once the delay has passed.
            hit.gameObject.SetActive(false);
        }

        private void Update()
        {
            // Stops doing work once the close link is visible.
            if (closeHit == null || closeHit.gameObject.activeSelf) return;
            if (Time.unscaledTime - bornAt < delay) return;
            closeHit.gameObject.SetActive(true);
            // Resets the colour so a stale hover state does not carry over when the link appears.
            if (closeText != null) closeText.color = RefinedUI.Muted;
        }

        private void OnDestroy()
        {
            // Clears the static field when the dialog dies with its parent, for example when the
            // settings window is rebuilt; the identity check leaves any newer dialog in place.
            if (live == this) live = null;
        }

        /// <summary>
        /// Unscaled time of the local player's first spawn in the current game instance; -1 means
        /// no spawn yet.
        /// </summary>
        private static float cameToWorld = -1f;
        [HarmonyLib.HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned_Invite
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // A respawn in the same game keeps the original time, so dying does not restart
                // the 900-second wait.
                if (Game.instance != null && Game.instance == visit) return;
                visit = Game.instance;
                cameToWorld = Time.unscaledTime;
            }
        }
    }
}
