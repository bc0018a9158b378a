using System;
using System.Collections.Generic;

namespace PassiveTree.UI;

/// <summary>The resumable node-scan step of the search pipeline. It reports
/// finished only once the index is built, its count is final, and the scan
/// has reached its end.</summary>
public static class SearchScan
{
    public const int PerFrame = 600;

    /// <summary>Scans one chunk of the index into <paramref name="hits"/>,
    /// clearing and filling <paramref name="newHits"/> with this frame's new
    /// ids first. Returns true once the scan is genuinely finished.</summary>
    public static bool Step(List<(string Id, string Folded)> index, List<string> terms,
        ref int at, bool indexReady, int totalNodes, HashSet<string> hits, List<string> newHits)
    {
        newHits.Clear();
        // At most 600 entries per call; at is advanced by ref, so the next call resumes where this
        // one stopped.
        int end = Math.Min(index.Count, at + PerFrame);
        for (; at < end; at++)
            for (int i = 0; i < terms.Count; i++)
                if (index[at].Folded.Contains(terms[i]))
                {
                    // HashSet.Add returns false for an id already found, so newHits holds only ids
                    // new on this call, even across resumed scans.
                    if (hits.Add(index[at].Id)) newHits.Add(index[at].Id);
                    // One matching term is enough, since a node counts only once.
                    break;
                }
        // Reaching the end of the index is not enough: while the index is still being built or is
        // short of totalNodes, this returns false so the caller keeps stepping.
        return at >= index.Count && indexReady && index.Count >= totalNodes;
    }
}
