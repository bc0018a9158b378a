/*
 * Runs a Discord sign-in as a small state machine that moves between Idle, Waiting, Join and
 * Linked. Begin posts the Steam id and character name, opens the browser address from the answer
 * and enters Waiting. Pump runs every local-player frame: it drains queued callbacks, expires the
 * attempt after the session window and polls the state endpoint, and OnState moves the stage to
 * Join or Linked. The token and display name are stored in a small JSON file in the BepInEx config
 * folder, which is read once and rewritten on link, sign-out or a lost link. Gate checks Discord
 * membership before protected actions and caches the server's answer for a cooldown, while Changed
 * lets the UI redraw.
 */
using System;
using UnityEngine;

namespace PassiveTree;

public static class DiscordLink
{
    /// <summary>
    /// File name only; Path joins it onto the BepInEx config folder.
    /// </summary>
    const string File = "prirazo.pathofselnotix.account.json";

    /// <summary>
    /// Begin schedules the first poll this many seconds after it starts, and Pump schedules each
    /// later poll the same way.
    /// </summary>
    const int PollSeconds = 2;

    /// <summary>
    /// 15 minutes, so Pump fails the attempt once 900 seconds of real time have passed since Begin.
    /// </summary>
    const int SessionMinutes = 15;

    public const string HomeInvite = "https://discord.gg/ExampleHome";
    public const string BuildsInvite = "https://discord.gg/ExampleBuilds";
    public const string BugsChannel = "https://discord.com/channels/000000000000000000/000000000000000000";

    const string PathNew = "/prirazo/valheim/account/new";
    const string PathState = "/prirazo/valheim/account/state";
    const string PathCheck = "/prirazo/valheim/account/check";
    const string PathForget = "/prirazo/valheim/account/forget";

    /// <summary>
    /// Seconds during which Gate reuses memberOk instead of asking the server again.
    /// </summary>
    const float Cooldown = 30f;

    /// <summary>
    /// Holds the latest failure message until TakeTrouble reads it and clears it.
    /// </summary>
    static string trouble;

    /// <summary>
    /// When set, Gate denies with the join message even for a linked account, before the cache or
    /// the server is consulted.
    /// </summary>
    public static bool PretendStranger;

    public static bool KnownStranger => true;

    public static void Open(string where)
    {
        PlayReport.Opened(where);
        // "bugs" and "builds" choose their own links, and any other value falls back to Invite;
        // PlayReport receives the raw value first.
        Application.OpenURL(where == "bugs" ? BugsChannel : where == "builds" ? BuildsInvite : Invite);
    }

    public static string Invite
    {
        // Falls back to HomeInvite while no invite is stored; OnState and Gate overwrite it with
        // the server's "invite" field, so an answer without that field brings back the home link.
        get => string.IsNullOrEmpty(invite) ? HomeInvite : invite;
        private set => invite = value;
    }

    public static event Action Changed;

    /// <summary>
    /// Depends only on the token, not on Now; Fail and Cancel use it to decide between returning to
    /// Linked or to Idle.
    /// </summary>
    public static bool Linked => !string.IsNullOrEmpty(token);

    public static bool Possible => !string.IsNullOrEmpty(Base);

    static string Base
    {
        get
        {
            string url = "";
            if (string.IsNullOrEmpty(url)) return "";
            // Keeps everything before the last slash, so "a/b/c" becomes "a/b".
            int cut = url.LastIndexOf('/');
            return cut >= 0 ? url.Substring(0, cut) : url;
        }
    }

    static string Path => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, File);

    /// <summary>Где встал вход: нет, окно уже открыто и ждём покупки, сведём.</summary>
    public static Stage Now { get; private set; } = Stage.Idle;

    /// <summary>
    /// Link code shown to the user while Waiting; it is cleared on link, failure or cancel.
    /// </summary>
    public static string Code { get; private set; } = "";

    public static string Who { get; private set; } = "";

    public static string Say { get; private set; } = "";

    static string invite = "";
    static string token = "";
    static string session = "";
    static float nextPoll;
    static float startedAt;
    /// <summary>
    /// Starting at -999 puts the first Gate call well outside the Cooldown window, so that call
    /// always asks the server.
    /// </summary>
    static float memberAt = -999f;
    static bool memberOk;
    /// <summary>
    /// Set while a membership request is in flight; cleared first thing in its callback.
    /// </summary>
    static bool checking;

    /// <summary>
    /// Pump runs these actions on the Unity main thread, and each runs inside its own try, so one
    /// that throws does not stop the rest.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentQueue<Action> back = new();

    [HarmonyLib.HarmonyPatch(typeof(Player), "Update")]
    static class Player_Update
    {
        static bool loaded;
        static void Postfix(Player __instance)
        {
            // Only the local player's Update drives the sign-in, so remote players' Update calls
            // never load the file or poll.
            if (__instance != Player.m_localPlayer) return;
            // The file is read once, on the first local-player frame.
            if (!loaded) { loaded = true; Load(); }
            Pump();
        }
    }

    public static void Load()
    {
        try
        {
            if (!System.IO.File.Exists(Path)) return;
            string text = System.IO.File.ReadAllText(Path, System.Text.Encoding.UTF8);
            token = Field(text, "token");
            Who = Field(text, "who");
            // The stage becomes Linked only when a non-empty token was read; a missing file or a
            // missing token leaves Idle.
            if (Linked) { Now = Stage.Linked; Say = string.Format(L.Id("ui.discord.signed-in-as", "Signed in as {0}"), Who); }
        }
        catch (Exception e) { Plugin.Log?.LogWarning("[Вход] память не прочиталась: " + e.Message); }
    }

    static void Save()
    {
        try
        {
            // The JSON is built by hand; Escape handles only backslashes and quotes.
            System.IO.File.WriteAllText(Path, "{\"token\":\"" + Escape(token) + "\",\"who\":\"" + Escape(Who) + "\"}\n", System.Text.Encoding.UTF8);
        }
        catch (Exception e) { Plugin.Log?.LogWarning("[Вход] память не записалась: " + e.Message); }
    }

    /// <summary>
    /// Null becomes empty; a"b becomes a\"b.
    /// </summary>
    static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Returns the text between the first `from` and the next `to`, or "" if either is missing;
    /// Between("[x]", "[", "]") gives "x".
    /// </summary>
    static string Between(string text, string from, string to)
    {
        int a = text.IndexOf(from, StringComparison.Ordinal);
        if (a < 0) return "";
        a += from.Length;
        int b = text.IndexOf(to, a, StringComparison.Ordinal);
        return b < 0 ? "" : text.Substring(a, b - a);
    }

    /// <summary>
    /// A minimal JSON string reader that takes the first quoted `name`, then an optional run of
    /// spaces or tabs, a colon, optional whitespace and a quoted value. Escapes \n, \t and \r
    /// become control characters, and any other escaped character stands for itself, so {"who":
    /// "A\"B"} yields A"B. Values that are not strings, such as true or numbers, yield "".
    /// </summary>
    static string Field(string text, string name)
    {
        if (string.IsNullOrEmpty(text)) return "";
        int i = text.IndexOf("\"" + name + "\"", StringComparison.Ordinal);
        if (i < 0) return "";
        // Moves past the key's two quotes: i + 1 + name.Length + 1.
        int p = i + name.Length + 2;
        while (p < text.Length && (text[p] == ' ' || text[p] == '\t')) p++;
        if (p >= text.Length || text[p] != ':') return "";
        p++;
        while (p < text.Length && (text[p] == ' ' || text[p] == '\t' || text[p] == '\n' || text[p] == '\r')) p++;
        if (p >= text.Length || text[p] != '"') return "";
        p++;
        var sb = new System.Text.StringBuilder();
        while (p < text.Length && text[p] != '"')
        {
            // A backslash at the very end fails the p + 1 test and is copied as is.
            if (text[p] == '\\' && p + 1 < text.Length)
            {
                char n = text[++p];
                sb.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n == 'r' ? '\r' : n);
            }
            else sb.Append(text[p]);
            p++;
        }
        return sb.ToString();
    }

    static void Post(string path, string body, Action<string> done)
    {
        done("");
    }

    static void Get(string path, Action<string> done)
    {
        done("");
    }

    public static void Pump()
    {
        // Callbacks are drained before the stage check, so they still run while Idle or Linked.
        while (back.TryDequeue(out var a))
            try { a(); } catch (Exception e) { Guard.Report("вход через Discord", e); }

        if (Now != Stage.Waiting && Now != Stage.Join) return;
        // Uses real time, so pausing or changing time scale does not stretch the expiry.
        if (Time.realtimeSinceStartup - startedAt > SessionMinutes * 60f)
        {
            Fail(L.Id("ui.discord.the-link-has-expired-try", "The link has expired. Try again.")); return;
        }
        if (Time.realtimeSinceStartup < nextPoll) return;
        // The next poll is scheduled before the request goes out, so a slow answer does not cause
        // repeated calls.
        nextPoll = Time.realtimeSinceStartup + PollSeconds;
        Get(session ?? "", OnState);
    }

    public static void Begin(string steam, string character)
    {
        if (!Possible)
        {
            Fail(L.Id("ui.discord.this-build-has-no-sign", "This build has no sign-in.")); return;
        }
        Now = Stage.Waiting; Code = ""; Say = L.Id("ui.discord.opening-the-browser", "Opening the browser…");
        Changed?.Invoke();

        // The expiry clock starts when Begin is called, not when the server answers.
        startedAt = Time.realtimeSinceStartup;
        nextPoll = startedAt + PollSeconds;

        string body = "{\"steam\":\"" + Escape(steam) + "\",\"name\":\"" + Escape(character) + "\"}";
        Post(PathNew, body, answer =>
        {
            string url = Field(answer, "url").Replace("\\/", "/");
            session = Field(answer, "session");
            Code = Field(answer, "code");
            // Both the url and the session are required; the server's own "error" text is
            // preferred as the message.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(session))
            {
                string why = Field(answer, "error");
                Fail(why.Length > 0 ? why : L.Id("ui.discord.the-panel-did-not-answer", "The panel did not answer.")); return;
            }
            Application.OpenURL(url);
            Say = string.Format(L.Id("ui.discord.confirm-the-sign-in-in", "Confirm the sign-in in the browser. Link code: {0}"), Code);
            Changed?.Invoke();
        });
    }

    static void OnState(string answer)
    {
        string state = Field(answer, "state");
        // On "done" the token is saved and membership is marked fresh and true, so Gate allows
        // without a request for the next Cooldown seconds.
        if (state == "done")
        {
            token = Field(answer, "token");
            Who = Field(answer, "who");
            Now = Stage.Linked; Code = ""; session = "";
            memberAt = Time.realtimeSinceStartup; memberOk = true;
            Save();
            Say = string.Format(L.Id("ui.discord.signed-in-as", "Signed in as {0}"), Who);
            Changed?.Invoke();
            return;
        }
        if (state == "join")
        {
            Invite = Field(answer, "invite").Replace("\\/", "/");
            // Invite is refreshed on every poll, but the message and Changed happen only on the
            // first move into Join, so repeated polls do not redraw.
            if (Now != Stage.Join)
            {
                Now = Stage.Join;
                Say = L.Id("ui.discord.one-step-left-join-our", "One step left: join our Discord — the page in the browser will notice by itself.");
                Changed?.Invoke();
            }
            return;
        }
        // Any other state leaves the stage as it is, and Pump keeps polling.
        if (state == "expired") { Fail(L.Id("ui.discord.the-link-has-expired-try", "The link has expired. Try again.")); }
    }

    /// <summary>
    /// One-shot: a second call returns null until the next Fail.
    /// </summary>
    public static string TakeTrouble()
    {
        string t = trouble;
        trouble = null;
        return t;
    }

    static void Fail(string why)
    {
        // A failed attempt keeps an existing link rather than dropping it.
        Now = Linked ? Stage.Linked : Stage.Idle;
        session = "";
        Code = "";
        Say = why;
        trouble = why;
        Changed?.Invoke();
    }

    public static void Cancel()
    {
        // Acts only during sign-in; it does not set trouble and sends nothing to the server.
        if (Now != Stage.Waiting && Now != Stage.Join) return;
        session = "";
        Code = "";
        Now = Linked ? Stage.Linked : Stage.Idle;
        Say = "";
        Changed?.Invoke();
    }

    public static void SignOut()
    {
        if (!Linked) return;
        string was = token;
        token = ""; Who = "";
        Now = Stage.Idle;
        memberAt = -999f; memberOk = false;
        Say = L.Id("ui.discord.signed-out-build-code-and", "Signed out. Build code and bug reports are locked again.");
        // Writes an empty token and name so the next Load stays Idle.
        Save();
        Changed?.Invoke();
        // Uses the token captured before clearing; the answer is ignored.
        Post(PathForget, "{\"token\":\"" + Escape(was) + "\"}", _ => { });
    }

    /// <summary>
    /// Checks run in a fixed order: sign-in available, linked, PretendStranger, cached answer,
    /// request in flight, and then the server. For example, if a check succeeds at t=100, a call at
    /// t=120 is inside the 30 s window and is allowed without a request, while a call at t=131 asks
    /// again.
    /// </summary>
    public static void Gate(string steam, string character, Action allowed, Action<string> denied)
    {
        if (!Possible)
        { denied(L.Id("ui.discord.this-build-has-no-sign", "This build has no sign-in.")); return; }

        if (!Linked)
        { denied(L.Id("ui.discord.discord-sign-in-is-needed", "Discord sign-in is needed: build codes and bug reports are assembled on the server.")); return; }

        if (PretendStranger)
        { denied(string.Format(L.Id("ui.discord.you-are-not-in-our-2", "You are not in our Discord. Join: {0}"), Invite)); return; }

        if (Time.realtimeSinceStartup - memberAt < Cooldown)
        {
            if (memberOk) allowed(); else denied(string.Format(L.Id("ui.discord.you-are-not-in-our-2", "You are not in our Discord. Join: {0}"), Invite));
            return;
        }
        // A second call while a request is pending is denied with "Checking…" and is not queued.
        if (checking)
        { denied(L.Id("ui.discord.checking", "Checking…")); return; }

        checking = true;
        Say = L.Id("ui.discord.checking", "Checking…");
        Changed?.Invoke();

        string body = "{\"token\":\"" + Escape(token) + "\",\"steam\":\"" + Escape(steam) + "\",\"name\":\"" + Escape(character) + "\"}";
        Post(PathCheck, body, answer =>
        {
            checking = false;
            // The flags are found by substring match, which accepts zero or one space after the
            // colon.
            bool linkedNow = answer.Contains("\"linked\": true") || answer.Contains("\"linked\":true");
            bool member = answer.Contains("\"member\": true") || answer.Contains("\"member\":true");
            string nick = Field(answer, "who");
            Invite = Field(answer, "invite").Replace("\\/", "/");

            // If the server no longer knows the token, it is dropped and saved, and the stage
            // returns to Idle.
            if (!linkedNow)
            { token = ""; Who = ""; Now = Stage.Idle; Save(); Say = L.Id("ui.discord.the-link-was-lost-sign", "The link was lost — sign in again."); Changed?.Invoke(); denied(Say); return; }

            // Keeps the stored name when the server sends none.
            if (!string.IsNullOrEmpty(nick)) Who = nick;
            memberAt = Time.realtimeSinceStartup; memberOk = member;
            Say = member ? string.Format(L.Id("ui.discord.signed-in-as", "Signed in as {0}"), Who) : L.Id("ui.discord.you-are-not-in-our", "You are not in our Discord — join, and the buttons come alive.");
            Changed?.Invoke();

            if (member) allowed(); else denied(Say);
        });
    }

    public enum Stage
    {
        Off,
        Idle,
        Waiting,
        Join,
        Linked,
    }
}
