using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace PassiveTree;

/// <summary>
/// The line that says whether the remote channels the mod leans on are alive. It is only shown
/// in a development build.
/// </summary>
public static class RemoteStatus
{
    /// <summary>
    /// A channel announces itself once, when it is set up. The bar never looks for channels itself,
    /// so a feature that is off, or a client that never opens one, costs nothing here.
    /// </summary>
    public sealed class Channel
    {
        public string Name;
        public Func<double> NextIn;
        public Action Now;
        public bool Bad;
        public string Last = "";
        public double At = double.NegativeInfinity;
    }

    private static readonly List<Channel> channels = new List<Channel>();
    private static readonly Stopwatch clock = Stopwatch.StartNew();

    /// <summary>Seconds since this file was loaded, which is what every channel is measured from.</summary>
    public static double Now => clock.Elapsed.TotalSeconds;

    public static Channel Register(string name, Func<double> nextIn, Action now = null)
    {
        var c = new Channel { Name = name, NextIn = nextIn, Now = now };
        channels.Add(c);
        return c;
    }

    /// <summary>Called where a channel takes a question and again where it gets an answer.</summary>
    public static void Say(Channel channel, string text, bool bad = false)
    {
        if (channel == null)
        {
            return;
        }
        channel.Last = text;
        channel.Bad = bad;
        channel.At = Now;
    }

    /// <summary>Asks every channel to check right away instead of waiting out its interval.</summary>
    public static void CheckNow()
    {
        foreach (Channel c in channels)
        {
            try
            {
                c.Now?.Invoke();
            }
            // Nothing a check can throw may take the screen down.
            catch (Exception)
            {
            }
        }
    }

    /// <summary>Whether any channel is taking part, so a build with these switched off stays quiet.</summary>
    public static bool Any => channels.Count > 0;

    /// <summary>The whole bar as the game's own markup says it, coloured and with the gaps between.</summary>
    public static string Line()
    {
        // An empty string comes back both in a release build and when no channel has registered,
        // so callers can show it without checking first.
        if (!WebConfig.Dev || channels.Count == 0)
        {
            return "";
        }

        var sb = new StringBuilder();
        sb.Append("<color=#ffd479>").Append(L.Id("ui.remote-status.dev", "DEV")).Append("</color>");
        foreach (Channel c in channels)
        {
            // A channel whose interval call throws is shown as "just now" rather than breaking the
            // line.
            double when = 0;
            try
            {
                when = c.NextIn();
            }
            catch (Exception) { }
            sb.Append("  ·  ").Append(L.T(c.Name)).Append(' ');
            // The wait is rounded up, so 0.2 seconds reads "1 s" and only zero or less reads "just
            // now".
            sb.Append(when <= 0 ? L.Id("ui.remote-status.just-now", "just now") : Math.Ceiling(when).ToString("0") + L.Id("ui.remote-status.s", " s"));
        }

        // The one said about most recently, since a single line could not carry them all.
        Channel last = null;
        foreach (Channel c in channels)
        {
            // Strictly greater means that on a tie the channel registered earlier wins; a channel
            // that has never spoken stays at negative infinity and is never picked.
            if (c.At > (last?.At ?? double.NegativeInfinity))
            {
                last = c;
            }
        }
        if (last != null && last.Last.Length > 0)
        {
            // The age is clamped at zero so it can never show as negative.
            double ago = Math.Max(0, Now - last.At);
            sb.Append("   <color=#b8c2cc>|</color>   ");
            sb.Append(last.Bad ? "<color=#ff9b7a>" : "<color=#b6e8a4>");
            sb.Append(L.T(last.Name)).Append(": ").Append(last.Last).Append("</color>");
            sb.Append(" <color=#b8c2cc>(").Append(Ago(ago)).Append(")</color>");
        }
        return sb.ToString();
    }

    /// <summary>The same text with the markup taken out, for a place that does not show rich text.</summary>
    public static string Plain()
        => Regex.Replace(Line(), "<[^>]+>", "");

    private static string Ago(double seconds)
    {
        // The age is rounded down within its unit, so 59.9 seconds reads 59 s and 3599 seconds
        // reads 59 min.
        if (seconds < 60)
        {
            return string.Format(L.Id("ui.remote-status.s-ago", "{0} s ago"), Math.Floor(seconds));
        }
        if (seconds < 3600)
        {
            return string.Format(L.Id("ui.remote-status.min-ago", "{0} min ago"), Math.Floor(seconds / 60));
        }
        return string.Format(L.Id("ui.remote-status.h-ago", "{0} h ago"), Math.Floor(seconds / 3600));
    }
}
