using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace PassiveTree {
  /// <summary>
  /// State of a built world object, kept on its network object. Whoever owns the object owns the state; everyone
  /// else hands their request to that owner through an RPC. Keys are <c>pt.b.</c> plus a short name per piece, so
  /// nothing else on a piece is disturbed.
  /// </summary>
  public static class Built {
    const string Rpc = "PT_Built";
    static string Key(string what) => "pt.b." + what;

    /// <summary>Whoever owns the object applies the choice it is sent. Registers once per view.</summary>
    public static void Listen(ZNetView view) {
      // The table holds views weakly, so a destroyed view drops out and can never block a new
      // registration.
      if (view == null || !view.IsValid() || listening.TryGetValue(view, out _)) return;
      listening.Add(view, null);
      view.Register<string>(Rpc, (sender, packed) => {
        // Last writer wins on ownership, so this runs on whoever happens to own the object right now
        if (!view.IsOwner()) return;
        var z = view.GetZDO(); if (z == null) return;
        // The message has the form "name=value;name=value"; parts with no name or a value that
        // will not parse are skipped.
        foreach (string part in (packed ?? "").Split(';')) {
          int eq = part.IndexOf('=');
          // Values are parsed with the invariant culture to match how Mark formats them, whatever
          // the player's locale.
          if (eq > 0 && float.TryParse(part.Substring(eq + 1), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float fv))
            z.Set(Key(part.Substring(0, eq)), fv);
        }
      });
    }

    /// <summary>The stored value, 0 when it was never set.</summary>
    public static float Get(ZNetView view, string what) =>
        view != null && view.IsValid() ? (view.GetZDO()?.GetFloat(Key(what), 0f) ?? 0f) : 0f;

    /// <summary>
    /// A value of 0, or a negative one, reads as not set.
    /// </summary>
    public static bool Has(ZNetView view, string what) => Get(view, what) > 0f;

    /// <summary>
    /// Records a change: the owner writes it, anyone else sends it over. Every ZDO write internally marks the
    /// object dirty, so it goes out to the other connections right away; the RPC is there for when the builder
    /// does not own it.
    /// </summary>
    public static void Mark(ZNetView view, params (string what, float value)[] values) {
      if (view == null || !view.IsValid()) return;
      var z = view.GetZDO(); if (z == null) return;
      // A value that is already set writes nothing: the write marks the object dirty and every connection re-reads it.
      // A real change still writes, once per change.
      List<(string, float)> changed = null;
      foreach (var (what, value) in values)
        if (!Mathf.Approximately(z.GetFloat(Key(what), 0f), value))
          (changed ?? (changed = new List<(string, float)>())).Add((what, value));
      if (changed == null) return;
      if (view.IsOwner()) {
        foreach (var (what, value) in changed) z.Set(Key(what), value);
        return;
      }
      var blob = new StringBuilder();
      foreach (var (what, value) in changed)
        blob.Append(blob.Length > 0 ? ";" : "").Append(what).Append('=')
            .Append(value.ToString("R", CultureInfo.InvariantCulture));
      // Everybody receives it, but only the current owner applies it, because of the ownership
      // check in Listen.
      view.InvokeRPC(ZNetView.Everybody, Rpc, blob.ToString());
    }

    /// <summary>
    /// Records what the piece's own builder did, at most every 3 s per object, on a change only.
    /// </summary>
    public static void Sync(Piece piece, ZNetView view, params (string what, float value)[] values) {
      var me = Player.m_localPlayer;
      if (piece == null || me == null || piece.GetCreator() != me.GetPlayerID() || view == null) return;
      // The first time starts from -99, so the first sync for a view always goes through.
      if (!lastSync.TryGetValue(view, out StrongBox<float> at)) { at = new StrongBox<float>(-99f); lastSync.Add(view, at); }
      // Calls within 3 s are dropped rather than queued; a change made in that window waits for a
      // later call to send it.
      if (Time.time - at.Value < 3f) return;
      at.Value = Time.time;
      Mark(view, values);
    }

    static readonly ConditionalWeakTable<ZNetView, object> listening = new ConditionalWeakTable<ZNetView, object>();
    static readonly ConditionalWeakTable<ZNetView, StrongBox<float>> lastSync = new ConditionalWeakTable<ZNetView, StrongBox<float>>();
  }
}
