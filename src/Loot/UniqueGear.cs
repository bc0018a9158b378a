/*
 * Builds unique gear items from the catalogue's "uniqueGear" entries by cloning a donor prefab and
 * rewriting its shared data. Read parses the entries into defs, then adds defs for ids listed in
 * the embedded ledger but absent from the catalogue, which are marked off loot. The Harmony
 * postfixes on ObjectDB and ZNetScene call Ensure, which registers implicits once per Read and
 * builds or reuses one inactive template object per def. EnsureRolled later gives each dropped
 * copy an envelope with affixes rolled from the unique's own tier, and the lookups (Find, Of,
 * Made, BornWith) tie an item back to its def by prefab name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot
{
    public static class UniqueGear
    {
        /// <summary>
        /// Prepended to a def's Key to form the tier id that its rows' affixes must define;
        /// IsUniqueTier recognises such ids by this prefix alone.
        /// </summary>
        public const string TierPrefix = "U-";

        /// <summary>Рождение предмета сразу с аффиксами: origin = unique:&lt;key&gt;@&lt;rev&gt;.</summary>
        public const string OriginPrefix = "unique:";

        /// <summary>Реестр погибших ключей, вшит в сборку.</summary>
        public const string LedgerResource = "PassiveTree.loot.unique-gear-ledger.txt";

        /// <summary>
        /// Keyed by def Id with ordinal comparison; Make names each template after its Id, so a
        /// prefab name found here is a unique's id. Read clears and refills it.
        /// </summary>
        private static readonly Dictionary<string, Def> defs = new Dictionary<string, Def>(StringComparer.Ordinal);

        /// <summary>Ключи из реестра, выживающие только так.</summary>
        public static readonly List<string> Revived = new List<string>();

        /// <summary>
        /// A null id is never a unique tier; otherwise only the ordinal prefix is checked.
        /// </summary>
        public static bool IsUniqueTier(string id)
        {
            return id != null && id.StartsWith(TierPrefix, StringComparison.Ordinal);
        }

        public static IEnumerable<Def> All
        {
            get
            {
                // Makes sure the catalogue has been read before the defs are handed out.
                LootCatalog.Ensure();
                return defs.Values;
            }
        }

        /// <summary>Whether the prefab is a unique of the catalogue read so far.</summary>
        public static bool Known(string prefab) => prefab != null && defs.ContainsKey(prefab);

        /// <summary>
        /// Loads the catalogue first, then looks the prefab name up in defs; null or unknown names
        /// give null.
        /// </summary>
        public static Def Find(string prefab)
        {
            LootCatalog.Ensure();
            Def d;
            return prefab != null && defs.TryGetValue(prefab, out d) ? d : null;
        }

        /// <summary>
        /// Resolves through the item's drop prefab name, so an item without a drop prefab counts as
        /// no unique.
        /// </summary>
        public static Def Of(ItemDrop.ItemData item)
        {
            return Find(item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null);
        }

        public static bool Is(ItemDrop.ItemData item)
        {
            return Of(item) != null;
        }

        /// <summary>
        /// Only a JSON number stored as double counts; a missing key, another type, NaN or infinity
        /// all fall back to def, so a string "5" yields the default.
        /// </summary>
        private static float Num(Dictionary<string, object> o, string key, float def)
        {
            object v;
            return o != null && o.TryGetValue(key, out v) && v is double d && !double.IsNaN(d) && !double.IsInfinity(d) ? (float)d : def;
        }

        /// <summary>
        /// One affix slot of a unique: the affix id to roll from the catalogue, plus a proposal
        /// string carried along.
        /// </summary>
        public sealed class Row
        {
            public string Affix;
            public string Proposal;
        }

        /// <summary>
        /// Implicit as read from JSON. With From set it inherits another item's implicit and the
        /// other fields are not checked; otherwise Stats are granted in Form with the rolled value
        /// times Scale, rolled between Min and Max. Def caches the built registration.
        /// </summary>
        public sealed class Implicit
        {
            public string Id;
            public string Text;
            public string From;
            public Stat[] Stats;
            public Form Form;
            public Subject[] Overs;
            public int Min;
            public int Max;
            public float Scale = 0.01f;
            public Implicits.Def Def;
        }

        /// <summary>
        /// Parsed unique entry. Base holds raw JSON numbers for ApplyBase; Rows only keep affixes
        /// whose tier TierId exists; Loot is forced false for ledger-only entries.
        /// </summary>
        public sealed class Def
        {
            public string Id;
            public string Key;
            public string Proposal;
            public string Kind;
            public string Donor;
            public string Name;
            public string Flavor;
            public string Quote;
            public string Defence;
            public string Albedo;
            public string AlbedoSource;
            public string Pending;
            public int Rev = 1;
            public int Level = 1;
            public bool Loot;
            public Dictionary<string, object> Base = new Dictionary<string, object>();
            public Implicit Implicit;
            public readonly List<Row> Rows = new List<Row>();
            public string TierId { get { return TierPrefix + Key; } }
        }

        /// <summary>
        /// Rebuilds all defs from the root object. Entries that fail ReadOne are skipped, a
        /// repeated id keeps the first one and records a problem, and each accepted id is pinned to
        /// Unique rarity.
        /// </summary>
        public static void Read(Dictionary<string, object> root, List<string> problems)
        {
            defs.Clear();
            foreach (object item in MiniJson.List(root, "uniqueGear") ?? new List<object>())
            {
                Def d = ReadOne(MiniJson.Obj(item), problems, false);
                if (d == null) continue;

                if (defs.ContainsKey(d.Id))
                {
                    problems.Add("уник-экипировка " + d.Id + ": повтор");
                    continue;
                }
                defs[d.Id] = d;
                Rarity.Fix(d.Id, ItemRarity.Unique);
            }

            // Runs after the catalogue loop so only ledger ids still missing from defs are added.
            Tombstones(problems);
            // Resets the flag so the next Ensure registers the implicits of the fresh defs.
            registered = false;
        }

        /// <summary>Кода из реестра нет в каталоге — берём запись из встроенного каталога, а нет и там — запись-надгробие из реестра. Такие уники сняты с дропа.</summary>
        private static void Tombstones(List<string> problems)
        {
            // Cleared each run so it lists only the ids added by this Read.
            Revived.Clear();

            List<Tuple<string, string, string, string, string>> ledger = Ledger();
            if (ledger.Count == 0) return;

            // The embedded catalogue is parsed lazily, at most once per call, and only when some
            // ledger id is actually missing.
            Dictionary<string, object> builtin = null;
            bool asked = false;

            foreach (Tuple<string, string, string, string, string> l in ledger)
            {
                string id = l.Item1, proposal = l.Item2, kind = l.Item3, donor = l.Item4, flavor = l.Item5;
                if (defs.ContainsKey(id)) continue;

                if (!asked)
                {
                    asked = true;
                    builtin = BuiltIn();
                }

                // Prefers the full entry from the embedded catalogue; quiet mode keeps its missing
                // affixes or tiers out of the problems list.
                Def d = null;
                foreach (object item in MiniJson.List(builtin, "uniqueGear") ?? new List<object>())
                {
                    Dictionary<string, object> o = MiniJson.Obj(item);
                    if (MiniJson.Str(o, "id") == id) { d = ReadOne(o, problems, true); break; }
                }
                // Fallback def built from the ledger fields alone: no base stats, implicit or
                // rows, and the optional sixth field becomes the display name.
                if (d == null) d = new Def {Id = id, Key = proposal, Kind = kind, Donor = donor, Name = flavor};
                // Set after either path, so a revived unique never drops even if the embedded
                // entry says loot.
                d.Loot = false;
                defs[id] = d;
                Rarity.Fix(id, ItemRarity.Unique);
                Revived.Add(id);
                problems.Add("уник-экипировка " + id + ": нет в каталоге - оставлена из реестра (снята с дропа, предметы игроков целы)");
            }
        }

        /// <summary>
        /// Reads the tab-separated embedded ledger. A line is kept only if it has at least five
        /// fields, the first is "unique", and the id and donor are non-empty; the tuple is id,
        /// proposal, kind, donor, name. Errors are logged and whatever was read so far is returned.
        /// </summary>
        private static List<Tuple<string, string, string, string, string>> Ledger()
        {
            List<Tuple<string, string, string, string, string>> l = new List<Tuple<string, string, string, string, string>>();
            try
            {
                using (Stream s = typeof(UniqueGear).Assembly.GetManifestResourceStream(LedgerResource))
                {
                    if (s == null) return l;
                    using (StreamReader r = new StreamReader(s))
                    {
                        string line;
                        while ((line = r.ReadLine()) != null)
                        {
                            string[] f = line.Split('\t');
                            if (f.Length < 5 || f[0] != "unique" || f[1].Length == 0 || f[4].Length == 0) continue;
                            l.Add(new Tuple<string, string, string, string, string>(f[1], f[2], f[3], f[4], f.Length > 5 ? f[5] : f[1]));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Лут] реестр уник-экипировки не прочитан: " + e.Message);
            }
            return l;
        }

        /// <summary>
        /// Parses the catalogue JSON embedded in the assembly; a missing resource or any read or
        /// parse error yields null, which MiniJson.List is then given for the lookup.
        /// </summary>
        private static Dictionary<string, object> BuiltIn()
        {
            try
            {
                using (Stream s = typeof(UniqueGear).Assembly.GetManifestResourceStream("PassiveTree.loot.catalog.json"))
                {
                    if (s == null) return null;
                    using (StreamReader r = new StreamReader(s)) return MiniJson.Obj(MiniJson.Parse(r.ReadToEnd()));
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[Лут] встроенный каталог для уник-экипировки не прочитан: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Parses one entry. A null object gives null, as does an empty id, key or donor, which
        /// also records a problem. A bad implicit is dropped but the def is kept, and rows whose
        /// affix or unique tier is unknown are left out.
        /// </summary>
        private static Def ReadOne(Dictionary<string, object> o, List<string> problems, bool quiet)
        {
            if (o == null) return null;

            Def d = new Def
            {
                Id = MiniJson.Str(o, "id"),
                Key = MiniJson.Str(o, "key"),
                Proposal = MiniJson.Str(o, "proposal"),
                Kind = MiniJson.Str(o, "kind"),
                Donor = MiniJson.Str(o, "donor"),
                Name = MiniJson.Str(o, "name"),
                Flavor = MiniJson.Str(o, "flavor"),
                Quote = MiniJson.Str(o, "quote"),
                Defence = MiniJson.Str(o, "defence"),
                Albedo = MiniJson.Str(o, "albedo"),
                AlbedoSource = MiniJson.Str(o, "albedoSource"),
                Pending = MiniJson.Str(o, "pending"),
                Rev = Mathf.Max(1, Mathf.RoundToInt(Num(o, "rev", 1))),
                Level = Mathf.Max(1, Mathf.RoundToInt(Num(o, "level", 1))),
                Loot = MiniJson.Bool(o, "loot")
            };

            if (d.Id.Length == 0 || d.Key.Length == 0 || d.Donor.Length == 0)
            {
                problems.Add("уник-экипировка без id/key/donor");
                return null;
            }

            Dictionary<string, object> b = MiniJson.Obj(o, "base");
            // Without a "base" object the def keeps its empty dictionary, so HasB is false for
            // every key.
            if (b != null) d.Base = b;

            Dictionary<string, object> i = MiniJson.Obj(o, "implicit");
            if (i != null)
            {
                Implicit im = new Implicit
                {
                    Id = MiniJson.Str(i, "id"),
                    Text = MiniJson.Str(i, "text"),
                    From = MiniJson.Str(i, "from"),
                    Min = Mathf.RoundToInt(Num(i, "min", 0)),
                    Max = Mathf.RoundToInt(Num(i, "max", 0)),
                    Scale = Num(i, "scale", 0.01f)
                };
                List<Stat> stats = new List<Stat>();
                bool bad = false;
                foreach (object stat in MiniJson.List(i, "stats") ?? new List<object>())
                {
                    string s = stat as string;
                    Stat parsed;
                    // Stat and subject names are matched case-sensitively; any unparsed or
                    // non-string entry marks the whole implicit bad.
                    if (s != null && Enum.TryParse(s, out parsed)) stats.Add(parsed);
                    else bad = true;
                }
                im.Stats = stats.ToArray();
                // Form is matched ignoring case and falls back to Inc when missing or unknown.
                if (!Enum.TryParse(MiniJson.Str(i, "form"), true, out im.Form)) im.Form = Form.Inc;

                List<Subject> overs = new List<Subject>();
                foreach (object subj in MiniJson.List(i, "subjects") ?? new List<object>())
                {
                    string s = subj as string;
                    Subject parsed;
                    if (s != null && Enum.TryParse(s, out parsed)) overs.Add(parsed);
                    else bad = true;
                }
                // Null rather than an empty array when no subjects are given.
                im.Overs = overs.Count > 0 ? overs.ToArray() : null;
                // Rejected when any list entry failed, or when it does not inherit and lacks an
                // id, has no stats, or has Max below Min.
                if (bad || (im.From.Length == 0 && (im.Id.Length == 0 || im.Stats.Length == 0 || im.Max < im.Min)))
                    problems.Add("уник-экипировка " + d.Id + ": имплицит не разобран");
                else d.Implicit = im;
            }

            foreach (object item in MiniJson.List(o, "rows") ?? new List<object>())
            {
                Dictionary<string, object> r = MiniJson.Obj(item);
                if (r == null) continue;

                Row row = new Row {Affix = MiniJson.Str(r, "affix"), Proposal = MiniJson.Str(r, "proposal")};

                LootCatalog.AffixDef a = LootCatalog.Find(row.Affix);
                // Unknown affix ids are dropped from the row list.
                if (a == null) { if (!quiet) problems.Add("уник-экипировка " + d.Id + ": нет аффикса " + row.Affix); continue; }

                // The affix must define a tier for this unique's TierId, which EnsureRolled looks
                // up when rolling.
                if (a.Tier(d.TierId) == null) { if (!quiet) problems.Add("уник-экипировка " + d.Id + " / " + row.Affix + ": нет тира " + d.TierId); continue; }

                d.Rows.Add(row);
            }
            return d;
        }

        /// <summary>
        /// Runs once per Read, guarded by registered. Inheriting implicits are linked by id; the
        /// others register a Def built on first use whose GrantsMany yields one Mod per stat.
        /// </summary>
        private static void RegisterImplicits()
        {
            if (registered) return;
            registered = true;

            foreach (Def d in defs.Values)
            {
                if (d.Implicit == null) continue;

                if (d.Implicit.From.Length > 0) Implicits.Inherit(d.Id, d.Implicit.From);
                else
                {
                    Implicit im = d.Implicit;
                    if (im.Def == null)
                    {
                        // Copied into locals so the lambda captures fixed values rather than
                        // reading the Implicit each time.
                        Stat[] stats = im.Stats;
                        Form form = im.Form;
                        Subject[] overs = im.Overs;
                        float scale = im.Scale;
                        im.Def = new Implicits.Def {Id = im.Id, Text = im.Text, GrantsMany = v =>
                        {
                            Mod[] mods = new Mod[stats.Length];
                            // Each stat gets the rolled value times scale: a roll of 25 with scale
                            // 0.01 gives 0.25 for every stat, all in the same form and subjects.
                            for (int k = 0; k < stats.Length; k++) mods[k] = new Mod(stats[k], v * scale, false) {Form = form, Overs = overs};
                            return mods;
                        }};
                    }
                    Implicits.Register(d.Id, im.Def, im.Min, im.Max);
                }
            }
        }

        /// <summary>
        /// Called from each database or scene postfix. Templates are built once and cached in made,
        /// rebuilt only if the cached object was destroyed; the weapon, ring and belt registrations
        /// and Content.Item run on every call for each def. Exceptions are logged, not thrown.
        /// </summary>
        private static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                LootCatalog.Ensure();
                RegisterImplicits();

                foreach (Def d in defs.Values)
                {
                    GameObject built;
                    // The Unity null check catches a template whose object has been destroyed.
                    if (!made.TryGetValue(d.Id, out built) || built == null)
                    {
                        GameObject source = FindPrefab(db, scene, d.Donor);
                        // A donor that is not loaded yet or has no ItemDrop is skipped; a later
                        // postfix can build it.
                        if (source == null || source.GetComponent<ItemDrop>() == null) continue;
                        made[d.Id] = built = Make(source, d);
                    }

                    // A unique takes on the weapon kind its donor is registered with, if any.
                    WeaponKind kind = WeaponAffixes.RegisteredKind(d.Donor);
                    if (kind != WeaponKind.None) WeaponAffixes.Register(d.Id, kind);
                    if (d.Kind == "ring") Rings.AddUnique(d.Id, d.Donor);
                    if (d.Kind == "belt") Belts.AddUnique(d.Id, d.Donor);
                    Content.Item(built);
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("Unique gear registration: " + e);
            }
        }

        /// <summary>
        /// Looks in ObjectDB first, then ZNetScene; either may be null.
        /// </summary>
        private static GameObject FindPrefab(ObjectDB db, ZNetScene scene, string id)
        {
            GameObject p = db?.GetItemPrefab(id);
            return p != null ? p : scene?.GetPrefab(id);
        }

        /// <summary>
        /// Built template objects by def id, kept across Read calls and used by Made.
        /// </summary>
        private static readonly Dictionary<string, GameObject> made = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        // Copy shared data: all clones together would make every sword identical.
        private static readonly MethodInfo copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Base number by key, through Num's fallback rules.
        /// </summary>
        private static float B(Def d, string key, float def) { return Num(d.Base, key, def); }
        private static bool HasB(Def d, string key) { return d.Base.ContainsKey(key); }

        /// <summary>
        /// Clones the donor under a hidden shelf and gives the clone its own item data, shared
        /// data, attacks, icons and custom data, so edits stay off the donor and other items made
        /// from it; then applies names, stack and set limits, defence, base stats and retexture.
        /// </summary>
        private static GameObject Make(GameObject source, Def d)
        {
            // The shelf root is inactive so cloned templates do not run, and DontDestroyOnLoad
            // keeps them across scene loads.
            if (shelf == null)
            {
                GameObject root = new GameObject("PT_UniqueGear_Templates");
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
                shelf = root.transform;
            }

            GameObject go = UnityEngine.Object.Instantiate(source, shelf);
            go.name = d.Id;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            drop.m_itemData = drop.m_itemData.Clone();

            // Shallow copy of the shared data; attacks are cloned next because the copy would
            // still point at the donor's.
            ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            // Points the item back at the template, which Of uses to find the def by name.
            drop.m_itemData.m_dropPrefab = go;
            if (sh.m_attack != null) sh.m_attack = sh.m_attack.Clone();
            if (sh.m_secondaryAttack != null) sh.m_secondaryAttack = sh.m_secondaryAttack.Clone();

            sh.m_name = L.Id("item." + d.Id + ".name", d.Name);
            sh.m_description = L.Id("item." + d.Id + ".flavor", d.Flavor) +
                               (!string.IsNullOrEmpty(d.Quote) ? "\n\n<i>" + L.Id("item." + d.Id + ".quote", d.Quote) + "</i>" : "");
            sh.m_maxStackSize = 1;
            sh.m_maxQuality = 1;
            sh.m_setStatusEffect = null;
            sh.m_setName = "";
            sh.m_setSize = 0;
            sh.m_teleportable = true;

            if (sh.m_icons != null) sh.m_icons = (Sprite[])sh.m_icons.Clone();
            Sprite icon = PassiveTree.UI.IconRegistry.Maybe("item:" + d.Id);
            // A registered icon replaces the donor's icons; otherwise the cloned array is kept.
            if (icon != null) sh.m_icons = new[] { icon };

            if (drop.m_itemData.m_customData == null) drop.m_itemData.m_customData = new Dictionary<string, string>();
            else drop.m_itemData.m_customData = new Dictionary<string, string>(drop.m_itemData.m_customData); // shared with the donor
            if (!string.IsNullOrEmpty(d.Defence)) drop.m_itemData.m_customData["pov.defence.base"] = d.Defence;

            ApplyBase(sh, d);

            if (!string.IsNullOrEmpty(d.Albedo)) UniqueLook.Retexture(go, sh, d.Albedo, d.AlbedoSource);

            return go;
        }

        /// <summary>
        /// Applies optional base numbers. If any of the eight damage keys is present, all eight
        /// damage and per-quality values are replaced, with missing ones 0, while chop and pickaxe
        /// stay the donor's. Other stats change only when their key exists, and per-quality values
        /// keep the donor's when absent.
        /// </summary>
        private static void ApplyBase(ItemDrop.ItemData.SharedData sh, Def d)
        {
            string[] kinds = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" };
            bool any = false;
            foreach (string k in kinds) if (HasB(d, k)) any = true;

            if (any)
            {
                HitData.DamageTypes dmg = new HitData.DamageTypes();
                HitData.DamageTypes per = new HitData.DamageTypes();
                foreach (string k in kinds) { Set(ref dmg, k, B(d, k, 0)); Set(ref per, k, B(d, k + "PerQuality", 0)); }
                dmg.m_chop = sh.m_damages.m_chop;
                dmg.m_pickaxe = sh.m_damages.m_pickaxe;
                sh.m_damages = dmg; sh.m_damagesPerLevel = per;
            }
            if (HasB(d, "drawSeconds") && sh.m_attack != null) sh.m_attack.m_drawDurationMin = B(d, "drawSeconds", sh.m_attack.m_drawDurationMin);
            if (HasB(d, "reloadSeconds") && sh.m_attack != null) sh.m_attack.m_reloadTime = B(d, "reloadSeconds", sh.m_attack.m_reloadTime);
            if (HasB(d, "armour")) { sh.m_armor = B(d, "armour", sh.m_armor); sh.m_armorPerLevel = B(d, "armourPerQuality", sh.m_armorPerLevel); }
            if (HasB(d, "blockPower")) { sh.m_blockPower = B(d, "blockPower", sh.m_blockPower); sh.m_blockPowerPerLevel = B(d, "blockPowerPerQuality", sh.m_blockPowerPerLevel); }
            if (HasB(d, "durability")) { sh.m_maxDurability = B(d, "durability", sh.m_maxDurability); sh.m_durabilityPerLevel = B(d, "durabilityPerQuality", sh.m_durabilityPerLevel); }
            if (HasB(d, "movement")) sh.m_movementModifier = B(d, "movement", sh.m_movementModifier);
            // Any number above 0.5 counts as true and drops the donor's equip effect.
            if (B(d, "noEquipEffect", 0) > 0.5f) sh.m_equipStatusEffect = null;
        }

        /// <summary>
        /// Jog speed factor while blocking with this item: 1 when absent, otherwise held between
        /// 0.05 and 1, so 0.3 stays 0.3 and 2 becomes 1.
        /// </summary>
        public static float RaisedMovement(ItemDrop.ItemData item)
        {
            Def d = Of(item);
            return d != null && HasB(d, "raisedMovement") ? Mathf.Clamp(B(d, "raisedMovement", 1f), 0.05f, 1f) : 1f;
        }

        [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
        private static class RaisedJog
        {
            /// <summary>
            /// Scales the jog factor only while blocking and only when the current blocker's factor
            /// is below 1.
            /// </summary>
            static void Postfix(Player __instance, ref float __result)
            {
                if (__instance == null || !__instance.IsBlocking()) return;
                float m = RaisedMovement(__instance.GetCurrentBlocker());
                if (m < 1f) __result *= m;
            }
        }

        private static void Set(ref HitData.DamageTypes t, string kind, float v)
        {
            switch (kind)
            {
                case "blunt": t.m_blunt = v; break;
                case "slash": t.m_slash = v; break;
                case "pierce": t.m_pierce = v; break;
                case "fire": t.m_fire = v; break;
                case "frost": t.m_frost = v; break;
                case "lightning": t.m_lightning = v; break;
                case "poison": t.m_poison = v; break;
                case "spirit": t.m_spirit = v; break;
            }
        }

        private static Transform shelf;
        /// <summary>
        /// Cleared by Read and set by RegisterImplicits.
        /// </summary>
        private static bool registered;

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB_Awake { [HarmonyPriority(Priority.Low)] static void Postfix(ObjectDB __instance) { Ensure(__instance, ZNetScene.instance); } }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DB_Copy { [HarmonyPriority(Priority.Low)] static void Postfix(ObjectDB __instance) { Ensure(__instance, ZNetScene.instance); } }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake { [HarmonyPriority(Priority.Low)] static void Postfix(ZNetScene __instance) { Ensure(ObjectDB.instance, __instance); } }

        // ---- рождённые с аффиксами (уровень 3) ----

        /// <summary>Предмет уника без конверта рождаем здесь же, с аффиксами его тира. Не уник, конверт уже есть или это сам шаблон — уходим мимо. Возвращает true, если успели родить.</summary>
        public static bool EnsureRolled(ItemDrop.ItemData item, System.Random rng = null)
        {
            // Skips non-uniques and items that already carry an envelope.
            Def u = Of(item);
            if (u == null || GearEnvelope.Has(item)) return false;

            ItemDrop mine = item.m_dropPrefab.GetComponent<ItemDrop>();
            // The template's own item data is left bare, so only copies get rolls.
            if (mine != null && mine.m_itemData == item) return false;

            // Without a given generator, a fresh one is seeded from a new Guid's hash.
            rng = rng ?? new System.Random(Guid.NewGuid().GetHashCode());

            GearEnvelope g = new GearEnvelope
            {
                Guid = Guid.NewGuid().ToString("N"),
                Origin = OriginPrefix + u.Key + "@" + u.Rev.ToString(CultureInfo.InvariantCulture),
                ItemLevel = u.Level
            };

            foreach (Row row in u.Rows)
            {
                LootCatalog.AffixDef def = LootCatalog.Find(row.Affix);
                LootCatalog.TierDef td = def?.Tier(u.TierId);
                if (td == null) continue;

                // Rolls land on the step grid: Min 10, Max 20, Step 2 gives 5 steps and values 10,
                // 12 … 20. The floor on the divisor avoids dividing by zero, and a Step of 0
                // always yields Min.
                int steps = Mathf.Max(0, Mathf.RoundToInt((td.Max - td.Min) / Mathf.Max(0.0001f, td.Step)));
                float n = td.Min + td.Step * rng.Next(0, steps + 1);

                GearEnvelope.Affix a = new GearEnvelope.Affix
                {
                    Def = def.Id, Rev = def.Rev, Tier = td.Id,
                    Place = def.Place, Target = def.Target
                };
                foreach (LootCatalog.ModTemplate m in def.Mods)
                {
                    // Rolled keeps the raw roll and Value applies the template's scale; stat, form
                    // and subjects are stored as ints.
                    GearEnvelope.RawMod rm = new GearEnvelope.RawMod {Stat = (int)m.Stat, Form = (int)m.Form, Rolled = n, Value = n * m.Scale};
                    if (m.Overs != null)
                    {
                        rm.Overs = new int[m.Overs.Length];
                        for (int i = 0; i < m.Overs.Length; i++) rm.Overs[i] = (int)m.Overs[i];
                    }
                    a.Mods.Add(rm);
                }
                g.Affixes.Add(a);
            }

            // The envelope is written before defence and the cache reset so ItemAffixes reads the
            // new rolls.
            g.Write(item);
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(u.Defence)) item.m_customData["pov.defence.base"] = u.Defence;
            ItemAffixes.Invalidate(item);
            return true;
        }

        /// <summary>Каким уником родился предмет по его конверту.</summary>
        public static string BornWith(ItemDrop.ItemData item)
        {
            // Returns the "key@rev" part of an origin made by EnsureRolled, or null for other
            // origins.
            GearEnvelope g = GearEnvelope.Of(item);
            return g != null && g.Origin.StartsWith(OriginPrefix, StringComparison.Ordinal) ? g.Origin.Substring(OriginPrefix.Length) : null;
        }

        /// <summary>Объект-шаблон уника по его id.</summary>
        public static GameObject Made(string id)
        {
            // Null for a null id or one with no built template.
            GameObject g;
            return id != null && made.TryGetValue(id, out g) ? g : null;
        }
    }
}
