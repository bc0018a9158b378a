/*
 * Sends a heartbeat report to the configured health URL on a timer, and a shutdown report on
 * leaving. Bind settles the URL and Begin starts Loop once. Loop and Send each build a body, post
 * it through Reporter and store the request in Busy. Both check Busy, so posts don't overlap.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree;

public static partial class HealthReport
{
    public const string DefaultUrl = "https://api.service.example/api/health";

    /// <summary>
    /// Only while the URL is the default may Env("HEALTH_URL") replace it, and only when it is a
    /// well-formed absolute URI.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        if (string.IsNullOrEmpty(Url.Value.Trim()))
            Url.Value = DefaultUrl;
        if (Url.Value.Trim() == DefaultUrl && Uri.IsWellFormedUriString(Env("HEALTH_URL"), UriKind.Absolute))
            Url.Value = Env("HEALTH_URL")!.Trim();
    }

    public static void Begin()
    {
        if (_coroutine != null || Url.Value.Trim() == "")
            return;
        if (Uri.TryCreate(Url.Value.Trim(), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
            _coroutine = Publish.Run(Hold(), Loop());
    }

    public static void Send(bool leaving)
    {
        // A shutdown that arrives while a post is alive only sets _left, which stops Loop from
        // posting again.
        if (leaving && Busy != null && Publish.Alive(Busy))
        {
            _left = true;
            return;
        }

        _left = false;
        Publish.Stop(ref _curl);
        WebRequest? req = PassiveTreePlugin.StandaloneCheck != null && PassiveTreePlugin.StandaloneCheck.Value
            ? null
            : HttpClient.Create(Url.Value, "POST", out _);
        if (_curl == null && req == null)
            return;

        var body = Build(leaving ? "shutdown" : "heartbeat");
        Send(req, body);
        if (leaving && req!.Timeout < Publish.LeaveTimeout)
            req.Timeout = Publish.LeaveTimeout;
        Busy = req;
        Reporter.Run(SendPost(req!, body));

        // Keep logging forward from each heartbeat: the next tail starts at the
        // length this one just sent.
        if (!leaving)
            Sent = ScanHow.Length(BepInEx.Paths.LogPath);
    }

    private static IEnumerator Loop()
    {
        // Loop waits 1.5 s of real time before the first heartbeat, and skips a beat while the
        // last post is still alive.
        yield return new WaitForSecondsRealtime(1.5f);
        for (;;)
        {
            if (!_left && (Busy == null || !Publish.Alive(Busy)))
            {
                WebRequest? req = PassiveTreePlugin.StandaloneCheck != null && PassiveTreePlugin.StandaloneCheck.Value
                    ? null
                    : HttpClient.Create(Url.Value, "POST", out _);
                var body = Build("heartbeat");
                Send(req, body);
                Busy = req;
                yield return Reporter.Run(SendPost(req!, body));
            }

            // Counting unscaled frame time keeps the interval in real seconds while game time is
            // paused or scaled. Beat.Value is read again every frame.
            for (var elapsed = 0f; elapsed < Beat.Value;)
            {
                yield return null;
                elapsed += Time.unscaledDeltaTime;
            }
        }
    }
}
