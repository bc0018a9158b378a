/*
 * When sharing is on, uploads one day's build statistics. Tick starts Scan once the player file
 * has been written at or after the end of the day in SeenTo. Scan parses that file on a
 * thread-pool worker and posts the board, taken nodes, socketed gems and a log slice. It then
 * updates SeenVersion, SeenTo and Tail. Log is the lock for Fail and for the log text shared by
 * the worker and the coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

public static partial class BuildStats
{
    public const string DefaultUrl = "https://api.service.example/api/stats";

    public static bool Sharing => Share.Value;

    public static void Bind(ConfigFile config)
    {
        if (string.IsNullOrEmpty(Url.Value.Trim()))
            Url.Value = DefaultUrl;
        if (Url.Value.Trim() == DefaultUrl && Uri.IsWellFormedUriString(Env("STATS_URL"), UriKind.Absolute))
            Url.Value = Env("STATS_URL")!.Trim();
    }

    /// <summary>
    /// 16 random bytes become 22 URL-safe Base64 characters once the two padding signs are trimmed,
    /// so each call returns a fresh 25-character value.
    /// </summary>
    public static string Fingerprint(long playerId)
    {
        var bytes = new byte[16];
        RNGCryptoServiceProvider.Create().GetBytes(bytes);
        return "v1-" + Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static void Tick()
    {
        if (_coroutine != null)
            return;
        if (!Share.Value || Busy != null && Publish.Alive(Busy) || Url.Value.Trim() == "")
            return;
        DateTime to;
        // SeenTo must be a yyyy-MM-dd day read as UTC, and the cutoff is the following midnight
        // UTC. Any exception while checking the file only logs its type.
        if (!DateTime.TryParseExact(SeenTo.Value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var day) ||
            !Uri.TryCreate(Url.Value.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return;
        try
        {
            to = day.AddDays(1).ToUniversalTime();
            if (File.GetLastWriteTimeUtc(PlayerPath(Sim.Player.GetPlayerID())) >= to)
                _coroutine = Publish.Run(Hold(), Scan(to));
        }
        catch (Exception ex)
        {
            Debug.LogWarningFormat("[PathOfSelnotix] Stats tick failed {0}", ex.GetType().FullName);
        }
    }

    private static IEnumerator Scan(DateTime to)
    {
        yield return null;
        Rows? rows = null;
        var done = false;
        // An empty Log fails the scan before any worker runs. The empty Rows made in that case is
        // dropped by the Fail check after the wait.
        lock (Log)
            Fail = Log == "";
        if (!Fail)
            ThreadPool.QueueUserWorkItem(_ =>
            {
                List<string> text;
                try
                {
                    var all = File.ReadAllText(PlayerPath(sim.GetPlayerID()), Utf8Strict);
                    text = ParseRow(all);
                    if (!sim.Deserialize(text))
                    {
                        lock (Log)
                            Fail = true;
                        done = true;
                        return;
                    }

                    sim.CommitResets();
                    var board = sim.Serialize();
                    var nodes = sim.Nodes.Where(n => n.Taken).Select(n => n.Id).OrderBy(id => id).ToList();
                    var insts = sim.Gems.Where(g => g.Node != "").Select(g => g.Def).OrderBy(d => d).ToList();
                    // A build with no board (none, or one entry and no BoardIds), no taken nodes
                    // and no socketed gems leaves rows null, so nothing is posted.
                    if ((board.Length == 0 || board.Length == 1 && sim.BoardIds.Count < 1) && nodes.Count == 0 && insts.Count == 0)
                    {
                        done = true;
                        return;
                    }
                    rows = new Rows { Key = File.ReadAllText(PlayerPath(sim.GetPlayerID()), Utf8Strict) == all, File = all, From = from.ToUniversalTime().ToString("o"), To = to.ToString("o"), Board = board, Nodes = nodes, Gems = insts };
                }
                catch
                {
                    lock (Log)
                        Fail = true;
                    done = true;
                    return;
                }

                lock (Log)
                {
                    // If Tail passes the ORD.Length check and the text past it fits in Cap.Value,
                    // only that text is sent. Otherwise a Log over the cap fails the scan, and a
                    // shorter one is sent whole. E.g. Cap.Value 1000, Tail 200 and a 900-character
                    // Log send its last 700 characters.
                    if (Tail <= ORD.Length(Log) && Log.Length - Tail <= Cap.Value)
                        rows.Log = Log.Substring((int)Tail);
                    else if (Log.Length > Cap.Value)
                        Fail = true;
                    else
                        rows.Log = Log;
                }
                done = true;
            });
        else
        {
            rows = new Rows();
            done = true;
        }
        while (!done)
            yield return null;
        lock (Log)
            error = Fail;
        if (error || rows == null)
            yield break;
        WebRequest? req = PassiveTreePlugin.StandaloneCheck != null && PassiveTreePlugin.StandaloneCheck.Value
            ? null
            : HttpClient.Create(Url.Value, "POST", out _);
        var body = Build(rows);
        Send(req, body);
        Busy = req;
        yield return Reporter.Run(SendPost(req!, body));
        // Progress isn't marked when the post succeeded with an empty log part, when the player
        // changed, or when another post took Busy.
        if (rows!.Log == "" && rows.OK || Sim.Player.GetPlayerID() != sim.GetPlayerID() || Busy != req)
            yield break;
        try
        {
            // If the file is unchanged, SeenVersion is set to rows.File on success or cleared on
            // failure, SeenTo is cleared and Tail moves to the current log length. If the file
            // changed, a successful post saves player data with syncing set and then records
            // rows.File, while a failed one clears SeenVersion.
            if (File.ReadAllText(PlayerPath(sim.GetPlayerID()), Utf8Strict) == rows.File)
            {
                SeenVersion.Value = rows.OK ? rows.File : "";
                SeenTo.Value = "";
                Tail = ORD.Length(Log);
            }
            else if (rows.OK)
            {
                SeenTo.Value = "";
                syncing = true;
                PassiveTreePlugin.root.SavePlayerData(PassiveTreePlugin.Me());
                SeenVersion.Value = rows.File;
            }
            else
                SeenVersion.Value = "";
        }
        catch (Exception ex)
        {
            Debug.LogWarningFormat("[PathOfSelnotix] Stats mark failed {0}", ex.GetType().FullName);
        }
    }
}
