using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree {
  /// <summary>
  /// Builds you'd like to try: local memory, distinct from what to farm. Liked builds from Discord arrive <c>From</c> their
  /// sender (their character id), local ones From you. Capacity grows only when the website allows it. <c>Adopted</c> fires
  /// when a shared build lands in a list, so the caller can ask the author's website for their newer copy (consent lives
  /// there too). A code belongs to whoever wrote it and the author travels inside it; switching characters never loses one.
  /// </summary>
  public static class BuildLibrary {
    /// <summary>
    /// Every list starts with this many slots; Capacity only moves between this and MaxCapacity.
    /// </summary>
    public const int BaseCapacity = 4;
    public const int MaxCapacity = 15;

    // The game's reported value is clamped rather than the save fixed, so losing the link after a purchase changes
    // nothing on disk; the file is trimmed the next time the list is written, in order.
    public static int Capacity => Link.Allowed("build-slots") ? MaxCapacity : BaseCapacity;
    /// <summary>
    /// True while the larger slot count is not granted, so there is still room to grow.
    /// </summary>
    public static bool CanGrow => Capacity < MaxCapacity;
    public static bool Open => Link.Allowed("build-codes");

    // Only watches for the access leaving: when build codes close, a build phantom shown on the tree is cleared
    public static void Watch() {
      Link.Changed += () => {
        if (Open) return;
        var w = TreeWindow.Instance;
        if (w != null && TreeWindow.PhantomShown) w.ClearPhantom();
      };
    }

    // Whether the player asked for their name to be attached, remembered so new builds follow it without asking again.
    // Defaults to on: sharing a build is the point of making one.
    private static Store store;
    public static bool ShareAuthor { get { Load(); return store.ShareAuthor; } }

    /// <summary>
    /// Whether the website lets the player sign their own builds.
    /// </summary>
    public static bool CanSign => Link.Allowed("build-author");

    /// <summary>
    /// Outgoing text for this entry: the author goes in only when the player asked for it. Their own entries are covered by
    /// <see cref="CanSign"/>; someone else's is covered by how they signed it.
    /// </summary>
    public static string Outgoing(Entry e) {
      // A null entry or a draft with no code has nothing to share and gives an empty string.
      if (string.IsNullOrEmpty(e?.Code)) return "";
      // Someone else's signed build keeps its author whatever CanSign says; only the player's own
      // need the permission.
      bool withAuthor = e.ShowAuthor && (!Mine(e) || CanSign);
      return BuildCode.WithMeta(e.Code, e.Name, withAuthor ? e.Author : "");
    }

    /// <summary>
    /// Whether the entry's author is the player who is logged in.
    /// </summary>
    public static bool Mine(Entry e) =>
        e != null && e.Author.Length > 0 && string.Equals(e.Author, Link.Who, StringComparison.OrdinalIgnoreCase);

    /// <summary>Signs or unsigns one of the player's own builds, and remembers the choice for new ones.</summary>
    public static void Sign(int index, bool on) {
      if (!Open) return;
      Load();
      if (index < 0 || index >= store.Builds.Count) return;
      var e = store.Builds[index];
      // First sign claims an unsigned draft: someone else's stay unsigned even when they carry Author
      if (on && e.Author.Length == 0 && Link.Who.Length > 0) e.Author = Link.Who;
      if (!Mine(e)) return;
      e.ShowAuthor = on;
      store.ShareAuthor = on;
      // Drafts keep an empty code, so only a real code is rewritten with the new author setting.
      if (e.Code.Length > 0) e.Code = Outgoing(e);
      Save();
    }

    /// <summary>
    /// Whether the entry's code carries its author; for the player's own builds the choice is remembered for new ones.
    /// </summary>
    public static void SetShowAuthor(int index, bool on) {
      if (!Open) return;
      Load();
      if (index < 0 || index >= store.Builds.Count) return;
      var e = store.Builds[index];
      e.ShowAuthor = on;
      // The remembered default follows only the player's own builds, so hiding a friend's name
      // does not change how new builds are signed.
      if (Mine(e)) store.ShareAuthor = on;
      if (e.Code.Length > 0) e.Code = Outgoing(e);
      Save();
    }

    // The shared build library, written next to the character data so it outlives config-file format changes
    private static string FilePath => Path.Combine(Application.persistentDataPath, "PathOfSelnotix", "builds.json");
    // The library used to live in the BepInEx config folder, so the first boot after the switch carries it over.
    // The old file is left behind as it was, never rewritten.
    private static string OldPath => Path.Combine(Paths.ConfigPath, "prirazo.pathofselnotix.builds.json");

    /// <summary>Fires after any save: the list screen redraws, the character screen refreshes its supply lines again.</summary>
    public static event Action Changed;

    /// <summary>A shared build just landed from somewhere - by paste from its author, or by sender Discord on your behalf.
    /// Arguments are the author, the sender, the code and where it came from.
    /// The handler must not throw: it sits in our Save and would take down every later mutation with it.</summary>
    public static event Action<string, string, string, string> Adopted;

    /// <summary>One remembered build.
    /// Format-1 files (no ShowAuthor key in entries) load with showing on, same as before the switch.</summary>
    [Serializable] public class Entry {
      public string Name = "", Code = "", Version = "", Source = "", From = "";
      public string Author = "";
      public bool ShowAuthor = true;
      public long Added;
    }

    /// <summary>The build list as loaded and saved.</summary>
    [Serializable] private class Store {
      public int Format = 1;
      public List<Entry> Builds = new List<Entry>();
      public bool ShareAuthor = true;
    }

    public static IReadOnlyList<Entry> All { get { Load(); return store.Builds; } }
    public static bool Full => All.Count >= Capacity;

    private static void Load() {
      if (store != null) return;
      store = new Store();
      // The new file wins when both exist; the old one is read only when the new one is missing.
      string path = File.Exists(FilePath) ? FilePath : (File.Exists(OldPath) ? OldPath : null);
      if (path == null) return;
      try {
        var root = MiniJson.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8))
            as Dictionary<string, object>;
        if (root == null) throw new FormatException("not a JSON object");
        // A missing or non-boolean key keeps the default of sharing on.
        if (root.TryGetValue("ShareAuthor", out object share) && share is bool sAuth) store.ShareAuthor = sAuth;
        if (!root.TryGetValue("Builds", out object builds)) builds = null;
        if (builds is List<object> list) {
          foreach (object item in list) {
            if (!(item is Dictionary<string, object> obj)) continue;
            string S(string k) => obj.TryGetValue(k, out object v) && v is string s ? s : "";
            // Entries past MaxCapacity are dropped on load, so a hand-edited file can never hold
            // more than 15.
            if (store.Builds.Count >= MaxCapacity) break;
            store.Builds.Add(Clean(new Entry {
              Name = S("Name"), Code = S("Code"), Version = S("Version"), Source = S("Source"),
              From = S("From"), Author = S("Author"),
              ShowAuthor = !(obj.TryGetValue("ShowAuthor", out object sh) && sh is bool b) || b,
              Added = obj.TryGetValue("Added", out object ad) && ad is double d ? (long)d : 0
            }));
          }
        }
        // Migration writes to the new path once; an empty old list is not copied over.
        if (path == OldPath && store.Builds.Count > 0) Save();
      } catch (Exception e) {
        Plugin.Log?.LogWarning($"[Builds] list unreadable, kept aside: {e.Message}");
        // A list that will not parse is not an empty list - park it before anything can write over it
        try { File.Copy(path, path + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); }
        catch { }
      }
    }

    /// <summary>
    /// The JSON is written by hand so the field order and format number stay fixed; Format 2 marks
    /// files that carry ShowAuthor.
    /// </summary>
    private static void Save() {
      try {
        var w = new StringBuilder("{\n  \"Format\": 2,\n  \"ShareAuthor\": ")
            .Append(store.ShareAuthor ? "true" : "false").Append(",\n  \"Builds\": [");
        for (int i = 0; i < store.Builds.Count; i++) {
          var e = store.Builds[i];
          w.Append(i > 0 ? ",\n    {" : "\n    {")
           .Append("\"Name\": ").Append(MiniJson.Quote(e.Name))
           .Append(", \"Code\": ").Append(MiniJson.Quote(e.Code))
           .Append(", \"Version\": ").Append(MiniJson.Quote(e.Version))
           .Append(", \"Source\": ").Append(MiniJson.Quote(e.Source))
           .Append(", \"From\": ").Append(MiniJson.Quote(e.From))
           .Append(", \"Author\": ").Append(MiniJson.Quote(e.Author))
           .Append(", \"ShowAuthor\": ").Append(e.ShowAuthor ? "true" : "false")
           .Append(", \"Added\": ").Append(e.Added.ToString(CultureInfo.InvariantCulture))
           .Append('}');
        }
        // An empty list closes as "[]" on the same line; a filled one closes on a new line.
        w.Append(store.Builds.Count > 0 ? "\n  ]\n}\n" : "]\n}\n");
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        // Write to the side first: a crash mid-write must not cut the library off
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, w.ToString(), new UTF8Encoding(false));
        // File.Replace swaps the finished temp file into place; a first save has no file to
        // replace, so it moves the temp file.
        if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
        else File.Move(tmp, FilePath);
      } catch (Exception e) {
        Plugin.Log?.LogWarning($"[Builds] list not written: {e.Message}");
      }
      // The handler runs even when the write failed, so screens redraw from the list in memory; a
      // throwing handler is reported and does not escape.
      try { Changed?.Invoke(); } catch (Exception e) { Guard.Report("билды", e); }
    }

    // Same limits the game applies when it reads the name off a code, so charges and the checkmark stay in step
    private static Entry Clean(Entry e) {
      e.Name = Trim(e.Name, 48);
      // Extract normalises the pasted text to the bare code, so a name or author typed around it
      // is not stored twice.
      e.Code = BuildCode.Extract(e.Code);
      e.Version = Trim(e.Version, 16);
      e.Source = Trim(e.Source, 16);
      e.From = Trim(e.From, 48);
      e.Author = Trim(e.Author, 48);
      return e;
    }

    private static string Trim(string s, int max) {
      // Line breaks become spaces so every field stays on one line in the list and in the file.
      s = (s ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
      return s.Length <= max ? s : s.Substring(0, max);
    }

    /// <summary>The mod version a code was taken from, "" when it carries none. Lets the list
    /// show whether a build is still current without opening it.</summary>
    public static string VersionOf(string code) =>
        BuildCode.TryRead(code, out var b, out _) ? b.ModVersion : "";

    // Two builds of the same name can't be told apart in the list; "(2)" keeps typed names intact while telling them apart
    private static string Unique(string name, int skip = -1) {
      bool Taken(string n) {
        for (int i = 0; i < store.Builds.Count; i++)
          if (i != skip && string.Equals(store.Builds[i].Name, n, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
      }
      name = Trim(name, 48);
      if (!Taken(name)) return name;
      // The loop always ends, because only a finite number of names can be taken.
      for (int n = 1; ; n++) {
        string cand = $" ({n})";
        // The stem is cut so the suffix still fits in 48 characters: a 48-character name with "
        // (1)" keeps its first 44.
        string stem = name.Length + cand.Length > 48 ? name.Substring(0, 48 - cand.Length) : name;
        if (!Taken(stem + cand)) return stem + cand;
      }
    }

    /// <summary>Remembers a build. Null on success, otherwise the sentence to show. A non-empty <paramref name="from"/> is
    /// who the build came from, shown on its card (mapping of a login to a character sits with the caller).</summary>
    public static string Add(string name, string code, string source = "", string from = "", string author = null) {
      if (!Open) return L.Id("ui.builds.codes-are-locked", "Build codes are not open.");
      Load();
      // "Discord" pastes a copied code too, so it always goes through the codec like everything else
      code = BuildCode.Extract(code);
      // A blank draft needs a name and an empty code, and must not come from Discord, which always
      // has to bring a readable code.
      bool blank = code.Length == 0 && source != "discord" && name != null && name.Length > 0;
      string version = "";
      if (!blank) {
        // The reader's own message is returned to the caller as the sentence to show.
        if (!BuildCode.TryRead(code, out var b, out string why)) return why;
        version = b.ModVersion;
        if (string.IsNullOrWhiteSpace(name)) name = b.Name;
        if (author == null) author = b.Author;
      }
      // Capacity is checked after the code is read, so a bad code reports its own error even when
      // the list is full.
      if (store.Builds.Count >= Capacity)
        return string.Format(L.Id("ui.builds.the-list-is-full", "The list holds {0} builds. Delete one to make room."), Capacity);
      // Numbered from the count before adding: with three builds the default name is "Build 4".
      if (string.IsNullOrWhiteSpace(name)) name = string.Format(L.Id("ui.builds.default-name", "Build {0}"), store.Builds.Count + 1);
      // Unique runs before the entry is added, so the new name is compared only against the
      // existing ones.
      name = Unique(name);
      var e = new Entry { Name = name, Code = code, Version = version, Source = source, From = from, Author = author ?? "", Added = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
      // Someone else's build keeps showing its author; your own follows your last choice
      e.ShowAuthor = !Mine(e) || store.ShareAuthor;
      // Blank entries hold no tree to mark ownership on, so their code stays empty until there is something to write
      if (!blank) e.Code = Outgoing(e); else e.Code = "";
      store.Builds.Add(Clean(e));
      // mine is true when the player is the sender, as opposed to Mine(e), which looks at the
      // author.
      bool mine = e.From.Length > 0 && string.Equals(e.From, Link.Who, StringComparison.OrdinalIgnoreCase);
      // Only shared builds raise Adopted: a blank draft, the player's own build, or an unsigned
      // build the player sent themselves does not.
      if (!blank && !Mine(e) && (e.Author.Length > 0 || (e.From.Length > 0 && !mine)))
        try { Adopted?.Invoke(e.Author, e.From, code, string.IsNullOrEmpty(source) ? "paste" : source); } catch (Exception ex) { Guard.Report("билды", ex); }
      Save();
      return null;
    }

    /// <summary>A slot for a build that comes later: an empty card the code can be pasted into afterwards.</summary>
    public static string AddDraft() => Add(L.Id("ui.builds.new-build", "New build"), "", "", "", null);

    public static void Rename(int index, string name) {
      if (!Open) return;
      Load();
      if (index < 0 || index >= store.Builds.Count) return;
      name = Trim(name, 48);
      // An empty or unchanged name writes nothing and does not raise Changed.
      if (name.Length == 0 || store.Builds[index].Name == name) return;
      var e = store.Builds[index];
      // The slot's own index is skipped, so a change in capitalisation alone is not counted as a
      // clash with itself.
      e.Name = Unique(name, index);
      if (e.Code.Length > 0) e.Code = Outgoing(e);
      Save();
    }

    /// <summary>
    /// Changes a build code: the slot keeps its place and what you called it, only the path inside changes.
    /// </summary>
    public static string Recode(int index, string text) {
      if (!Open) return L.Id("ui.builds.codes-are-locked", "Build codes are not open.");
      Load();
      if (index < 0 || index >= store.Builds.Count) return null;
      var e = store.Builds[index];
      // Nothing but spaces is an intention to clear: the slot falls back to a draft and takes its name from the next reading
      string code = "", version = "";
      if ((text ?? "").Trim().Length > 0) {
        code = BuildCode.Extract(text);
        if (!BuildCode.TryRead(code, out var b, out string why)) return why;
        version = b.ModVersion;
        // Only a draft that still carries the default name takes the code's name, so a name the
        // player typed is kept.
        if (e.Code.Length == 0 && e.Name.StartsWith(L.Id("ui.builds.new-build", "New build"), StringComparison.Ordinal) && b.Name.Length > 0)
          e.Name = Unique(b.Name, index);
        // The slot takes the author its new code carries
        e.Author = b.Author;
        code = BuildCode.WithMeta(code, e.Name, e.ShowAuthor ? e.Author : "");
      }
      // Re-pasting the same code writes nothing; a different code clears Source and From, since
      // the slot no longer holds what was sent.
      if (e.Code == code) return null;
      e.Code = code; e.Version = version; e.Source = ""; e.From = "";
      Save();
      return null;
    }

    public static void Remove(int index) {
      if (!Open) return;
      Load();
      if (index < 0 || index >= store.Builds.Count) return;
      store.Builds.RemoveAt(index);
      Save();
    }

    public static void Move(int index, int by) {
      if (!Open) return;
      Load();
      int j = index + by;
      // Moves that would fall off either end are ignored, so the first entry cannot move up.
      if (index < 0 || index >= store.Builds.Count || j < 0 || j >= store.Builds.Count) return;
      var e = store.Builds[index];
      store.Builds.RemoveAt(index); store.Builds.Insert(j, e);
      Save();
    }
  }
}
