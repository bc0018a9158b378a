using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    // The bridge: how the tree reaches the companion, and back again.

    /// <summary>
    /// Never allowed to break the tree: anything the companion hands us that
    /// throws is reported and ignored.
    /// </summary>
    public static class Link
    {
        /// <summary>
        /// Feature switch names that the companion sets through Allow and AllowOnly. They are
        /// matched ordinally, so case matters.
        /// </summary>
        public const string BuildCodes = "build-codes";
        public const string Analytics  = "analytics";
        public const string BuildAuthor = "build-author";
        public const string BuildSlots  = "build-slots";

        /// <summary>The full sign-in screen, for a pane that noticed it has none.</summary>
        public static Action OpenSignIn;

        internal static bool TestTrust;

        /// <summary>
        /// Cap on distinct journal keys. Once it is reached, new names are dropped while keys
        /// already present keep counting.
        /// </summary>
        const int Room = 512;

        public static string Companion { get; private set; } = "";
        public static string Version { get; private set; } = "";
        public static string Who { get; private set; } = "";

        /// <summary>
        /// Presence and sign-in are read from empty strings, so a Hello with a blank name leaves
        /// the companion counted as absent.
        /// </summary>
        public static bool Present { get { return Companion.Length > 0; } }
        public static bool SignedIn { get { return Who.Length > 0; } }

        /// <summary>Raised on connect, disconnect and any change of what is allowed.</summary>
        public static event Action Changed;

        /// <summary>
        /// The phantom is cleared before listeners hear of the change, so no listener sees a
        /// phantom that build codes no longer allow. Each step has its own guard, so one failing
        /// does not stop the other.
        /// </summary>
        static void Tell()
        {
            if (!Allowed(BuildCodes))
            {
                try { TreeWindow.Instance?.ClearPhantom(); }
                catch (Exception e) { Guard.Report("мост", e); }
            }
            try { Changed?.Invoke(); }
            catch (Exception e) { Guard.Report("мост", e); }
        }

        /// <summary>Called from the companion's plugin entry once it is up.</summary>
        public static void Hello(string name, string version)
        {
            // Null and whitespace become empty, which Present reads as no companion.
            Companion = (name ?? "").Trim();
            Version = (version ?? "").Trim();
            Tell();
        }

        /// <summary>
        /// Everything the companion granted is dropped, including the journal under its lock,
        /// before listeners are told.
        /// </summary>
        public static void Goodbye()
        {
            // What we had from it stops the instant it goes.
            Who = ""; Version = ""; Companion = "";
            roles.Clear();
            open.Clear();
            passed.Clear(); passFor = 0; passUntil = 0;
            Explainer = null;
            OpenSignIn = null;
            lock (journal) { journal.Clear(); }
            Tell();
        }

        /// <summary>
        /// Replaces the role set wholesale. Null or empty role names are skipped, and a null list
        /// leaves no roles.
        /// </summary>
        public static void Signed(string who, IEnumerable<string> whose = null)
        {
            Who = (who ?? "").Trim();
            roles.Clear();
            if (whose != null) foreach (var r in whose) if (!string.IsNullOrEmpty(r)) roles.Add(r);
            Tell();
        }

        /// <summary>
        /// What the companion's sign-in says this account is for.
        /// </summary>
        static readonly HashSet<string> roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static bool HasRole(string role) => role != null && roles.Contains(role);
        public static IEnumerable<string> Roles { get { return roles; } }

        // ----- Standing ---------------------------------------------------

        static readonly HashSet<string> open = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Switch one thing on or off. With nothing left on, nothing runs.</summary>
        public static void Allow(string what, bool on)
        {
            // Listeners are told only when a switch actually moved.
            if (Toggle(what, on)) Tell();
        }

        /// <summary>Make the switches exactly this list.</summary>
        public static void AllowOnly(IEnumerable<string> what)
        {
            // A null list switches everything off. Removals walk a copy of the set because open
            // changes during the walk.
            var want = new HashSet<string>(what ?? Array.Empty<string>(), StringComparer.Ordinal);
            bool changed = false;
            foreach (var w in new List<string>(open)) if (!want.Contains(w)) changed |= Toggle(w, false);
            foreach (var w in want) changed |= Toggle(w, true);
            if (changed) Tell();
        }

        /// <summary>Returns whether anything actually moved.</summary>
        static bool Toggle(string what, bool on)
        {
            // An empty name never toggles. Asking for the current state returns false, so no
            // change event fires.
            if (string.IsNullOrEmpty(what) || open.Contains(what) == on) return false;
            if (on) open.Add(what); else open.Remove(what);
            // Turning analytics off discards the counts gathered so far, so none of them is handed
            // over by a later drain.
            if (what == Analytics && !on) lock (journal) { journal.Clear(); }
            return true;
        }

        public static bool Allowed(string what)
        {
            // A switch starting with "class." needs both to be open and to be held by a current
            // pass for this character.
            return what != null && open.Contains(what) &&
                   (!what.StartsWith(ClassPrefix, StringComparison.Ordinal) || Passed(what));
        }

        // ----- Class passes ------------------------------------------------
        // Only ever applied for this very character.

        const string ClassPrefix = "class.";
        /// <summary>
        /// Six hours in seconds past the pass's own expiry during which it still counts.
        /// </summary>
        const long PassGrace = 21600;
        static long passFor, passUntil;
        static readonly HashSet<string> passed = new HashSet<string>(StringComparer.Ordinal);
        static string passSaid;

        static bool Passed(string what)
        {
            // A pass with no character, or for another character, never counts.
            if (!passed.Contains(what) || passFor == 0 || passFor != Badges.PlayerId) return false;
            return passUntil + PassGrace >= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>A pass the server signed: who it is for, the set it holds, and until when.</summary>
        public static void Pass(string payload, string sig)
        {
            // Any earlier pass is dropped first, so a refused pass leaves none in force rather
            // than the old one.
            passed.Clear(); passFor = 0; passUntil = 0;
            var bits = (payload ?? "").Split('|');
            // Accepted only in four-part form with both numbers parsing and the server signature
            // matching. For example, "pov3|42|class.a,class.b|" followed by an end time in Unix
            // seconds grants two entries to character 42.
            if (bits.Length == 4 && bits[0] == "pov3" && !string.IsNullOrEmpty(sig)
                && long.TryParse(bits[1], out long pov3For) && long.TryParse(bits[3], out long until)
                && Badges.SignedByServer(payload, sig))
            {
                passFor = pov3For; passUntil = until;
                // Empty entries from stray commas are skipped.
                foreach (var w in bits[2].Split(',')) if (w.Length > 0) passed.Add(w);
                // A pass is logged only when the character, the set or the current player differs
                // from the last one logged, so repeats do not flood the log.
                var said = pov3For + "|" + bits[2] + "|" + Badges.PlayerId;
                if (said != passSaid) { passSaid = said; Plugin.Log?.LogInfo($"[Link] class pass for character {pov3For}: {bits[2]} (this character {Badges.PlayerId})"); }
            }
            else if (!string.IsNullOrEmpty(payload))
            {
                // A pass arrived and none of it can be used.
                LogOnce.Say("[Link]", "class pass refused: " + (bits.Length != 4 || bits[0] != "pov3"
                    ? "unknown form «" + bits[0] + "»"
                    : string.IsNullOrEmpty(sig) ? "no signature" : "signature does not match"), true);
            }
            // Listeners are told even on refusal, because the previous pass was cleared.
            Tell();
        }

        // ----- Tooltips ---------------------------------------------------

        /// <summary>
        /// Explains what it is handed. Returns null for nothing.
        /// </summary>
        public static Func<string, string, string> Explainer;

        /// <summary>
        /// Conditions a finished tooltip. Never meant to throw past us.
        /// </summary>
        public static string Explain(string what, string title)
        {
            // Returns null with no companion or no explainer, so callers keep their own tooltip.
            if (!Present || Explainer == null) return null;
            try { return Explainer(what, title); }
            catch (Exception e) { Guard.Report("мост", e); return null; }
        }

        // ----- Build codes ------------------------------------------------

        /// <summary>
        /// A build that arrived as a message.
        /// </summary>
        /// <returns>null when it was added, otherwise why not.</returns>
        public static string OfferBuild(string name, string code, string from)
        {
            // Returns a reason instead of null, which callers read as refused.
            if (!Allowed(BuildCodes)) return L.Id("ui.builds.codes-are-locked", "Build codes are not open.");
            // The build is added before the message is shown. A failure while showing it does not
            // undo the add.
            var why = BuildLibrary.Add(name, code, "discord", from: from);
            try
            {
                var me = Player.m_localPlayer;
                // Without a name, the first twelve characters of the code stand in, or the whole
                // code if it is shorter.
                if (me != null) me.Message(MessageHud.MessageType.TopLeft,
                    why == null
                        ? string.Format(L.Id("ui.builds.added-from-discord", "Build added from Discord: {0}"), string.IsNullOrEmpty(name) ? code.Substring(0, Math.Min(12, code.Length)) : name)
                        : string.Format(L.Id("ui.builds.not-added-from-discord", "Build from Discord not added: {0}"), why));
            } catch (Exception e) { Guard.Report("мост", e); }
            return why;
        }

        /// <summary>Open the server's build instructions, or its invite if there is not one yet.</summary>
        public static void OpenDiscord(string where)
        {
            DiscordLink.Open(where);
        }

        // ----- Analytics --------------------------------------------------

        static readonly Dictionary<string, long> journal = new Dictionary<string, long>(StringComparer.Ordinal);

        public static bool Collecting { get { return open.Contains(Analytics); } }

        /// <summary>
        /// Counts only while collecting. A new key is taken only while the journal is under Room,
        /// but existing keys keep adding.
        /// </summary>
        public static void Count(string what, long times = 1) { if (!Collecting || string.IsNullOrEmpty(what)) return; lock (journal) { long v; if (journal.TryGetValue(what, out v)) journal[what] = v + times; else if (journal.Count < Room) journal[what] = times; } }
        /// <summary>
        /// Set values are stored under "=" plus the name, so they never clash with counters. An
        /// existing one may be overwritten even when the journal is full.
        /// </summary>
        public static void Set(string what, long value) { if (!Collecting || string.IsNullOrEmpty(what)) return; lock (journal) { if (journal.Count < Room || journal.ContainsKey("=" + what)) journal["=" + what] = value; } }

        /// <summary>Fired while collecting, before the journal is handed over, so the
        /// values that only mean something at the moment of the drain can be written.</summary>
        public static event Action Draining;

        /// <summary>The journal, collected since the last drain. Empty while switched off.</summary>
        public static Dictionary<string, long> Drain()
        {
            // Draining handlers run only while collecting, and outside the lock, so they can call
            // Set before the copy is taken.
            if (Collecting)
            {
                try { Draining?.Invoke(); }
                catch (Exception e) { Guard.Report("мост", e); }
            }
            lock (journal)
            {
                // The copy and the clear happen in one locked step, so no count can land between
                // them and be lost.
                var copy = new Dictionary<string, long>(journal, StringComparer.Ordinal);
                journal.Clear();
                return copy;
            }
        }

        /// <summary>What stands in for the account to the analytics service: the account identifier takes no part.</summary>
        public static string Fingerprint(long playerId)
        {
            using (var sha = SHA256.Create())
            {
                // Invariant culture keeps the digits the same on every locale, so one player id
                // always gives the same fingerprint.
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes("path-of-selnotix-build-stats:" + playerId.ToString(CultureInfo.InvariantCulture)));
                var sb = new StringBuilder();
                // Only the first 8 bytes are kept, giving 16 hex characters.
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// What the tree can see of a character, gathered in one place.
        /// </summary>
        public static List<string> Build()
        {
            var set = new List<string>();
            var p = Progress.Current;
            if (p == null) return set;
            foreach (var a in p.Allocated) set.Add(a);
            // Sorted ordinally so the same allocation always yields the same order.
            set.Sort(StringComparer.Ordinal);
            return set;
        }

        // ----- What the companion may read ----------------------------------

        public static int Contract { get { return 2; } }

        /// <summary>Where the companion may hang its own controls on the tree window.</summary>
        public static bool CompanionCorner(out GameObject root, out RectTransform anchor)
        {
            // The outs are cleared first, so a false return never leaves stale objects.
            root = null;
            anchor = null;
            var w = TreeWindow.Instance;
            if (w == null || w.RootObject == null) return false;
            root = w.RootObject;
            anchor = w.BugsButton;
            return true;
        }

        public static int Level { get { return Progress.Current?.Level ?? 0; } }
        public static int SpentPoints { get { return Progress.Current?.SpentPoints ?? 0; } }
    }
}
