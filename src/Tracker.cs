/*
 * Every 20 seconds of game time, reads the minimap's explored bit array by reflection, counts its
 * set bits and converts them to whole square kilometres using the minimap pixel size, then passes
 * that to Subclasses.OnExplore. Tick must be called repeatedly, and one int buffer is reused
 * between reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Cartographer's footprint: counts explored map pixels now and then.
public static class Tracker
{
    private static readonly FieldInfo ExploredField = AccessTools.Field(typeof(Minimap), "m_explored");
    private static int[] words;
    private const float Every = 20f;
    private static float next;

    public static int Km2 { get; private set; }

    public static void Tick()
    {
        if (Time.time < next) return;
        next = Time.time + Every;
        Minimap m = Minimap.instance;
        if (m == null || Player.m_localPlayer == null) return;
        if (ExploredField?.GetValue(m) is not BitArray bits || bits.Count == 0) return;
        // Rounds up so a partial last word is still copied: 33 bits need 2 words.
        int wordsCount = (bits.Count + 31) / 32;
        if (words == null || words.Length != wordsCount) words = new int[wordsCount];
        bits.CopyTo(words, 0);
        long pixels = 0;
        for (int i = 0; i < wordsCount; i++) pixels += Popcount(words[i]);
        float scale = Mathf.Max(1f, m.m_pixelSize);
        Km2 = Mathf.FloorToInt(pixels * scale * scale / 1_000_000f);
        // Subclasses react to the explored area on the same read.
        Subclasses.OnExplore(Km2);
    }

    private static int Popcount(int v)
    {
        uint x = (uint)v;
        // Counts bits in pairs, then nibbles, then bytes; the multiply sums the four byte counts
        // into the top byte.
        x -= (x >> 1) & 0x55555555u;
        x = (x & 0x33333333u) + ((x >> 2) & 0x33333333u);
        x = (x + (x >> 4)) & 0x0F0F0F0Fu;
        return (int)((x * 0x01010101u) >> 24);
    }
}
