/*
 * Collects rune-related gameplay counters for the local player and sends them through Link.Count,
 * but only while Link.Collecting is on. Long-lived values sit in one State object: seconds in the
 * world, the kill count, the kill count at each rune's last drop, and the play minute of each
 * item's last craft and of each material's arrival in the bag. Load builds that object from the
 * player's m_customData on spawn, and Store writes it back, including just before each
 * Player.Save. Play time advances only in Advance, which runs on Link's Changed and Draining
 * events and before every read of PlayMin that needs a current value. Harmony patches on mining,
 * pickup, inventory changes, spawn and save feed the counters, and public methods such as Crafted,
 * Applied, Dropped and Kill take events reported by other code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Счётчики по рунам: время в мире, убийства между выпадениями рун, крафт и ожидание
    /// материалов, применение рун к предметам, копание жил и подбор ресурсов. Состояние
    /// хранится в m_customData локального игрока и сохраняется вместе с ним.
    /// </summary>
    public static class RuneStats
    {
        /// <summary>
        /// Keys in m_customData. The play key holds whole seconds and the kills key holds a count;
        /// the drop, craft and held keys each hold a map written as id=value pairs joined by ';'
        /// (see Join and Parse).
        /// </summary>
        private const string PlayKey = "pt.an.play";
        private const string KillsKey = "pt.an.kills";
        private const string DropKey = "pt.an.drop";
        private const string CraftKey = "pt.an.craft";
        private const string HeldKey = "pt.an.held";
        /// <summary>
        /// The only state. S() hands it out only while its Owner is the current local player, so
        /// calls for another player, or calls made before spawn, do nothing.
        /// </summary>
        private static State st;
        /// <summary>
        /// Set once, so that repeated spawns subscribe Advance to the Link events only one time.
        /// </summary>
        private static bool hooked;
        /// <summary>
        /// Prune uses this to drop idle digs, and Broken uses it to skip reporting a dig whose last
        /// strike is older than this many seconds.
        /// </summary>
        private const float DigForget = 600f;  // после 10 минут перерыва копание посчитаем новым

        /// <summary>
        /// Per-character counters. Times in LastCraft and Held are play minutes (PlayMin), and each
        /// LastDrop value is the Kills count at the moment of that drop.
        /// </summary>
        private sealed class State
        {
            public Player Owner;
            public double PlaySec;     // секунд суммарно в мире
            public double Emitted;     // сколько полных минут мы уже выдали в счётчик-хронометраж
            public float Last;         // время последнего шага — конец предыдущего интервала
            public bool WasOn;         // был ли Link.Collecting на протяжении накопленного интервала
            /// <summary>
            /// Derived from PlaySec, so it moves only when Advance adds seconds.
            /// </summary>
            public double PlayMin => PlaySec / 60.0;
            public long Kills;
            public readonly Dictionary<string, long> LastDrop = new Dictionary<string, long>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> LastCraft = new Dictionary<string, double>(StringComparer.Ordinal);
            public readonly Dictionary<string, double> Held = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns null when there is no local player, no state was loaded, or the loaded state
        /// belongs to another player object; every caller treats null as "do nothing".
        /// </summary>
        private static State S()
        {
            Player p = Player.m_localPlayer;
            return st != null && p != null && st.Owner == p ? st : null;
        }

        /// <summary>
        /// Builds a fresh State for p from its m_customData and replaces the old one. Missing keys
        /// leave zero or empty maps, and a number TryParse can't read also ends up as zero, because
        /// TryParse writes its default on failure.
        /// </summary>
        private static void Load(Player p)
        {
            // Subscribing only once keeps Advance from running twice per event after a respawn.
            if (!hooked)
            {
                hooked = true;
                Link.Changed += Advance;
                Link.Draining += Advance;
            }

            // Setting Last to now and WasOn to the current flag makes the first interval measured
            // by Advance start at spawn.
            State x = new State { Owner = p, Last = Time.time, WasOn = Link.Collecting };
            Dictionary<string, string> d = p.m_customData;
            if (d.TryGetValue(PlayKey, out string s))
            {
                double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out x.PlaySec);
            }
            // Выгружаем с ровными минутами: доля, набранная до последнего сохранения, останется
            // без счётчика.
            x.Emitted = Math.Floor(x.PlayMin);
            if (d.TryGetValue(KillsKey, out s))
            {
                long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out x.Kills);
            }

            if (d.TryGetValue(DropKey, out s))
            {
                // A pair whose value fails to parse is skipped rather than zeroed, so one bad pair
                // leaves the others intact.
                Parse(s, x.LastDrop, t => long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? (long?)n : null);
            }
            if (d.TryGetValue(CraftKey, out s))
            {
                Parse(s, x.LastCraft, t => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? (double?)n : null);
            }
            if (d.TryGetValue(HeldKey, out s))
            {
                Parse(s, x.Held, t => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? (double?)n : null);
            }

            st = x;
        }

        /// <summary>
        /// Reads "key=value;key=value" text into the map. A part with no '=' or with an empty key
        /// is skipped, as is a value num can't parse (num returns null), and a repeated key keeps
        /// its last value. Empty text splits into one empty part and adds nothing. Example:
        /// "PT_A=12;bad;=3" adds only PT_A → 12.
        /// </summary>
        private static void Parse<T>(string text, Dictionary<string, T> into, Func<string, T?> num) where T : struct
        {
            foreach (string part in text.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                T? v = num(part.Substring(eq + 1));
                if (v != null)
                {
                    into[part.Substring(0, eq)] = v.Value;
                }
            }
        }

        /// <summary>
        /// Inverse of Parse. It writes the pairs in the dictionary's enumeration order with ';'
        /// between them and no trailing separator; an empty map gives an empty string.
        /// </summary>
        private static string Join<T>(Dictionary<string, T> map, Func<T, string> fmt)
        {
            StringBuilder b = new StringBuilder();
            foreach (KeyValuePair<string, T> kv in map)
            {
                if (b.Length > 0)
                {
                    b.Append(';');
                }
                b.Append(kv.Key).Append('=').Append(fmt(kv.Value));
            }
            return b.ToString();
        }

        /// <summary>
        /// Copies the state into the owner's m_customData dictionary. PlaySec is rounded to whole
        /// seconds, and craft and held minutes to one decimal, so after a reload they can differ by
        /// up to half a second or 0.05 minute.
        /// </summary>
        private static void Store(State s)
        {
            // A null state or owner means nothing was loaded, so there is nowhere to write.
            if (s?.Owner == null)
            {
                return;
            }

            Dictionary<string, string> d = s.Owner.m_customData;
            d[PlayKey] = Math.Round(s.PlaySec).ToString(CultureInfo.InvariantCulture);
            d[KillsKey] = s.Kills.ToString(CultureInfo.InvariantCulture);
            d[DropKey] = Join(s.LastDrop, n => n.ToString(CultureInfo.InvariantCulture));
            d[CraftKey] = Join(s.LastCraft, n => Math.Round(n, 1).ToString(CultureInfo.InvariantCulture));
            d[HeldKey] = Join(s.Held, n => Math.Round(n, 1).ToString(CultureInfo.InvariantCulture));
        }

        // Время интегрируем ТОЛЬКО когда сбор включён, и с потолком на шаг: при скачках
        // (свернули, пауза, лаг) лишние секунды не набегают.
        private static void Advance()
        {
            State s = S();
            if (s is null)
            {
                return;
            }

            float now = Time.time;
            // Seconds count only if collection was on for the whole interval that ends now, judged
            // by the flag saved when the interval began. The clamp keeps each step within
            // 0..MAX_STEP: with Last 100 and now 4000, PlaySec gains 1800, not 3900.
            if (s.WasOn)
            {
                s.PlaySec += Mathf.Clamp(now - s.Last, 0f, MAX_STEP);
            }

            // The next interval begins now, with the collection flag as it is now.
            s.Last = now;
            s.WasOn = Link.Collecting;
            // Minutes gathered in a step that switched collection off are not emitted here; they
            // go out on a later call made while collection is on.
            if (!Link.Collecting)
            {
                return;
            }

            // Only whole minutes are emitted, several at once after a long step. Example: PlaySec
            // 179 gives floor 2, equal to Emitted 2, so nothing is sent; at 181 the floor is 3, so
            // play.min gets 1 and Emitted becomes 3.
            double floor = Math.Floor(s.PlayMin);
            if (floor > s.Emitted)
            {
                Link.Count("play.min", (long)(floor - s.Emitted));
                s.Emitted = floor;
            }
            else if (floor < s.Emitted)
            {
                // Часы ушли назад: без возврата следующие минуты не выдадутся, пока не догонят.
                s.Emitted = floor;
            }
        }

        /// <summary>
        /// Advances first so the value includes time up to this call; returns 0 when there is no
        /// state for the local player.
        /// </summary>
        public static double PlayMinutes
        {
            get { Advance(); State s = S(); return s is null ? 0 : s.PlayMin; }
        }

        /// <summary>
        /// Upper bounds of the buckets used below. A value goes to the first edge it does not
        /// exceed, or past the last edge to the "max" label. KillEdges is for kills, MinEdges for
        /// play minutes, SecEdges for seconds.
        /// </summary>
        private static readonly long[] KillEdges = { 10, 25, 50, 100, 250, 500, 1000, 2500, 5000 };
        private static readonly double[] MinEdges = { 5, 15, 30, 60, 120, 240, 480, 960, 1920 };
        private static readonly double[] SecEdges = { 15, 30, 60, 120, 300, 600 };

        /// <summary>
        /// Names for AzuriteState.KindOf results 0, 1 and 2; Vein clamps any other result into this
        /// range.
        /// </summary>
        private static readonly string[] VeinKinds = { "plain", "corrupt", "divine" };

        /// <summary>
        /// Examples: 37 kills → "k50"; 10 → "k10", because edges are inclusive; 6000 → "kmax". Zero
        /// or negative counts fall into "k10".
        /// </summary>
        public static string KillBucket(long k)
        {
            foreach (long e in KillEdges)
            {
                if (k <= e)
                {
                    return "k" + e;
                }
            }
            return "kmax";
        }

        /// <summary>
        /// Uses the same rule on minutes, formatted with the invariant culture. Examples: 35.3 →
        /// "m60", 2000 → "mmax".
        /// </summary>
        public static string MinBucket(double m)
        {
            foreach (double e in MinEdges)
            {
                if (m <= e)
                {
                    return "m" + e.ToString(CultureInfo.InvariantCulture);
                }
            }
            return "mmax";
        }

        /// <summary>
        /// Examples: 42.6 seconds → "s60"; anything over 600 → "smax".
        /// </summary>
        public static string SecBucket(double s)
        {
            foreach (double e in SecEdges)
            {
                if (s <= e)
                {
                    return "s" + e.ToString(CultureInfo.InvariantCulture);
                }
            }
            return "smax";
        }

        /// <summary>
        /// Drops only a leading "PT_" so counter names stay short ("PT_Foo" → "Foo"); null or empty
        /// becomes "none".
        /// </summary>
        public static string Short(string id)
        {
            return string.IsNullOrEmpty(id) ? "none" : id.StartsWith("PT_", StringComparison.Ordinal) ? id.Substring(3) : id;
        }

        /// <summary>
        /// One letter per rarity for counter names; any rarity not listed here maps to "c".
        /// </summary>
        private static string R(ItemRarity r)
        {
            switch (r)
            {
                case ItemRarity.Magic: return "m";
                case ItemRarity.Rare: return "r";
                case ItemRarity.Unique: return "u";
                case ItemRarity.Legendary: return "l";
                default: return "c";
            }
        }

        /// <summary>
        /// A vein carrying AzuriteMark is named by its kind; any other vein, and a null object,
        /// gives "rune".
        /// </summary>
        private static string Vein(GameObject go)
        {
            return go != null && go.GetComponent<AzuriteMark>() != null
                ? VeinKinds[Mathf.Clamp(AzuriteState.KindOf(go), 0, VeinKinds.Length - 1)]
                : "rune";
        }

        /// <summary>
        /// Falls back to "none" when no world generator exists; otherwise returns the biome enum's
        /// name.
        /// </summary>
        private static string Biome(Vector3 at)
        {
            return WorldGenerator.instance is null ? "none" : WorldGenerator.instance.GetBiome(at).ToString();
        }

        /// <summary>
        /// Maps an item to a coarse slot name. The jewel and trinket checks run before the
        /// item-type switch, so they win over the type. Unknown types, and items without shared
        /// data, become "other".
        /// </summary>
        public static string Slot(ItemDrop.ItemData it)
        {
            if (it is null || it.m_shared is null)
            {
                return "other";
            }

            if (Jewels.Is(it))
            {
                return "jewel";
            }
            if (Trinkets.Is(it))
            {
                return "trinket";
            }

            switch (it.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return "weapon";
                case ItemDrop.ItemData.ItemType.Shield:
                    return "shield";
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return "armor";
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return "trinket";
                case ItemDrop.ItemData.ItemType.Tool:
                    return "tool";
                default:
                    return "other";
            }
        }

        // Уровень предмета, округлённый вниз до кратного 25.
        private static int Band(ItemDrop.ItemData it)
        {
            // Items without a GearEnvelope count as level 0. Integer division floors positive
            // levels: 37 → 25, 50 → 50, 24 → 0.
            int ilvl = GearEnvelope.Of(it)?.ItemLevel ?? 0;
            return (ilvl / 25) * 25;
        }

        /// <summary>
        /// ZDO ids of veins already counted as seen; a vein is counted only once while its id stays
        /// in this set.
        /// </summary>
        private static readonly HashSet<ZDOID> seen = ZdoSession.Forget(new HashSet<ZDOID>());

        /// <summary>
        /// Returns true when collection is on and the vein is valid and within 30 of the local
        /// player (compared as squared distance, 900). The vein.seen counter grows only on the
        /// first true result for each ZDO id.
        /// </summary>
        public static bool Seen(GameObject vein, ZNetView nv)
        {
            if (!Link.Collecting || vein == null || nv == null || !nv.IsValid())
            {
                return false;
            }

            Player p = Player.m_localPlayer;
            if (p == null || (p.transform.position - vein.transform.position).sqrMagnitude > 30f * 30f)
            {
                return false;
            }

            if (seen.Add(nv.GetZDO().m_uid))
            {
                Link.Count("vein.seen." + Vein(vein) + "." + Biome(vein.transform.position), 1);
            }

            return true;
        }

        /// <summary>
        /// Counts one disenchanted item per call under its rarity letter, then the dust amount and
        /// the divine dust separately; a zero or negative amount adds no dust counter. A null dust
        /// id is counted as PT_AzuriteDust. Replace strips every "PT_" in the id, not only a
        /// leading one.
        /// </summary>
        public static void Disenchanted(ItemRarity rarity, string dust, int amount, int divine)
        {
            if (!Link.Collecting)
            {
                return;
            }

            Link.Count("dis.item." + R(rarity), 1);
            if (amount > 0)
            {
                Link.Count("dis.dust." + (dust ?? "PT_AzuriteDust").Replace("PT_", ""), amount);
            }
            if (divine > 0)
            {
                Link.Count("dis.dust.DivineAzuriteDust", divine);
            }
        }

        /// <summary>
        /// One paid action at a runic anvil: the modifiers it used, and for every alloy, glyph and
        /// dust what the player held for it (stock gives the count, the bag is counted on its own).
        /// </summary>
        public static void AnvilAction(IEnumerable<string> used, Func<string, long> stock)
        {
            // Nothing is counted without a used list and a stock function.
            if (!Link.Collecting || used == null || stock == null)
            {
                return;
            }

            try
            {
                // rc.act counts actions. Each listed modifier id adds one to its rc.use counter,
                // so an id listed twice counts twice.
                Link.Count("rc.act", 1);
                foreach (string id in used)
                {
                    if (id != null)
                    {
                        Link.Count("rc.use." + Short(id), 1);
                    }
                }
                // For each stock id, rc.had and rc.stock record how many actions had any of it and
                // the summed amount; rc.bagw and rc.bag do the same for the bag alone. Example:
                // stock 3 and bag 5 give have 5, so both rc.stock and rc.bag grow by 5.
                foreach (string id in RunicCraft.Defs.StockIds)
                {
                    long bag = RunicCraft.Anvil.InBag(id);
                    // What the bag holds is held as well, when the given count leaves it out.
                    long have = Math.Max(stock(id), bag);
                    if (have > 0)
                    {
                        Link.Count("rc.had." + Short(id), 1);
                        Link.Count("rc.stock." + Short(id), have);
                    }
                    if (bag > 0)
                    {
                        Link.Count("rc.bagw." + Short(id), 1);
                        Link.Count("rc.bag." + Short(id), bag);
                    }
                }
            }
            catch (Exception e)
            {
                // A counting failure is reported and swallowed here, so it does not reach the
                // caller.
                Guard.Report("руны: счёт", e);
            }
        }

        /// <summary>
        /// Built on first use and then reused on every later call.
        /// </summary>
        private static HashSet<string> materials;
        /// <summary>
        /// Collects the ingredient ids of every rune recipe. Each recipe is read as comma-separated
        /// parts, and a part's id is the trimmed text before ':'. Only ids starting with "PT_" are
        /// kept, and PT_BlankRunestone is excluded. Example: "PT_A:2, Wood:5" yields PT_A.
        /// </summary>
        private static HashSet<string> Materials()
        {
            if (materials != null)
            {
                return materials;
            }
            HashSet<string> all = new HashSet<string>(StringComparer.Ordinal);
            foreach (Runes.Kind k in Runes.All)
            {
                if (string.IsNullOrEmpty(k.Recipe))
                {
                    continue;
                }
                foreach (string part in k.Recipe.Split(','))
                {
                    string res = part.Split(':')[0].Trim();
                    if (res.StartsWith("PT_", StringComparison.Ordinal) && res != "PT_BlankRunestone")
                    {
                        all.Add(res);
                    }
                }
            }

            return materials = all;
        }

        /// <summary>
        /// Counts a finished craft of made items and the materials it used. With state loaded, it
        /// also counts the play-minute gap since the previous craft of the same item, and how long
        /// the longest-held tracked material waited. A recipe without an item, or made ≤ 0, is
        /// ignored.
        /// </summary>
        public static void Crafted(Recipe recipe, int made)
        {
            if (!Link.Collecting || recipe?.m_item == null || made <= 0)
            {
                return;
            }

            try
            {
                string id = Utils.GetPrefabName(recipe.m_item.gameObject);
                string name = Short(id);
                Link.Count("craft." + name, made);
                if (recipe.m_resources != null)
                {
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        if (req?.m_resItem == null)
                        {
                            continue;
                        }
                        // GetAmount(1) is multiplied by the number made: for example, 3 per craft
                        // with made 2 gives 6.
                        int n = req.GetAmount(1) * made;
                        if (n > 0)
                        {
                            Link.Count("craft.mat." + Short(Utils.GetPrefabName(req.m_resItem.gameObject)), n);
                        }
                    }
                }

                // The counts above need no state; the timing below does.
                State s = S();
                if (s is null)
                {
                    return;
                }
                // Advance runs before PlayMin is read so that now includes time up to this craft.
                Advance();
                double now = s.PlayMin;
                // Example: last craft at 12.0 and now 47.3 gives a gap of 35.3, counted in "m60".
                // An id with no entry in LastCraft counts as craft.first.
                if (s.LastCraft.TryGetValue(id, out double last))
                {
                    Link.Count("craft.gap." + name + "." + MinBucket(now - last), 1);
                }
                else
                {
                    Link.Count("craft.first." + name, 1);
                }
                s.LastCraft[id] = now;

                // Сколько самый долго лежавший в сумке материал ждал этого крафта.
                double wait = -1;
                // wait stays at -1 when no material of this recipe had a Held time. Each material
                // found may raise the maximum and has its own wait restarted at now, so a material
                // still in the bag after this craft is timed from this craft next time.
                if (recipe.m_resources != null)
                {
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        if (req?.m_resItem == null)
                        {
                            continue;
                        }
                        string res = Utils.GetPrefabName(req.m_resItem.gameObject);
                        if (s.Held.TryGetValue(res, out double since))
                        {
                            wait = Math.Max(wait, now - since);
                            s.Held[res] = now;
                        }
                    }
                }
                // Example: held since 12.0 and now 47.3 gives a wait of 35.3, counted in "m60",
                // and waitmin adds 35. A wait that rounds to 0 adds no waitmin.
                if (wait >= 0)
                {
                    Link.Count("craft.wait." + name + "." + MinBucket(wait), 1);
                    if (Math.Round(wait) > 0)
                    {
                        Link.Count("craft.waitmin." + name, (long)Math.Round(wait));
                    }
                }
                // Writes the new craft and held times back into m_customData.
                Store(s);
            }
            catch (Exception e)
            {
                Guard.Report("руны: счёт", e);
            }
        }

        /// <summary>
        /// Captures what Applied compares before and after a rune. A null item gives the default
        /// snapshot: zeros, false, and null strings. Affixes adds the envelope affixes and the loot
        /// affixes together.
        /// </summary>
        public static Before Snap(ItemDrop.ItemData it)
        {
            if (it is null)
            {
                return default;
            }

            return new Before
            {
                Rarity = Rarity.Of(it),
                Affixes = (GearEnvelope.Of(it)?.Affixes.Count ?? 0) + LootAffixes.Of(it).Count,
                Sockets = ItemSockets.Count(it),
                Kinds = ItemSockets.Kinds(it),
                Corrupt = ItemCorruption.Is(it),
                Unid = Identify.Unidentified(it),
                Slot = Slot(it),
                Band = Band(it)
            };
        }

        /// <summary>
        /// Records a rune used on an item; runes that have a sigil are left out here and go through
        /// Sigil. A socket-punching rune (KindOfPunch non-zero) is also counted under punch.*. A
        /// failed use is counted only as "reject" or "fail", and no before/after comparison is
        /// made.
        /// </summary>
        public static void Applied(string rune, ItemDrop.ItemData it, Before b, bool ok, bool rejected, bool tierUp)
        {
            if (!Link.Collecting || rune == null || it is null || ItemSockets.SigilOf(rune) != null)
            {
                return;
            }

            string name = Short(rune);
            bool punch = ItemSockets.KindOfPunch(rune) != 0;
            if (!ok)
            {
                Link.Count("rune.use." + name + (rejected ? ".reject" : ".fail"), 1);
                if (punch)
                {
                    Link.Count("punch.use." + name + (rejected ? ".reject" : ".fail"), 1);
                }
                return;
            }

            // The new snapshot is compared field by field with b.
            Before after = Snap(it);
            if (punch)
            {
                // The added socket kinds are the tail of Kinds past its old length: "ab" → "abc"
                // gives "c". No growth, or a null string, gives "x". The counter then reads, for
                // example, punch.use.name.weapon.2_3.c.
                string added = after.Kinds != null && b.Kinds != null && after.Kinds.Length > b.Kinds.Length
                    ? after.Kinds.Substring(b.Kinds.Length)
                    : "x";
                Link.Count("punch.use." + name + "." + b.Slot + "." + b.Sockets + "_" + after.Sockets + "." + added, 1);
                Link.Count("punch.on." + name + "." + b.Slot + ".l" + b.Band.ToString(CultureInfo.InvariantCulture) + "." + R(b.Rarity), 1);
            }

            // The first matching change, in this order, names the outcome. A rune that both
            // identifies and adds affixes therefore counts only as "id", and no detected change
            // counts as "reroll".
            string what = after.Unid != b.Unid ? "id"
                : after.Corrupt != b.Corrupt ? "corrupt"
                : after.Sockets > b.Sockets ? "socket" + (after.Sockets - b.Sockets)
                : after.Affixes > b.Affixes ? "add"
                : after.Affixes < b.Affixes ? "remove"
                : "reroll";
            Link.Count("rune.use." + name + "." + what, 1);
            // A tier-up is counted in addition to the outcome above.
            if (tierUp)
            {
                Link.Count("rune.use." + name + ".tierup", 1);
            }
            Link.Count("rune.on." + name + "." + b.Slot + ".l" + b.Band.ToString(CultureInfo.InvariantCulture), 1);
            // A rarity change is counted as old_new letters, for example "m_r".
            if (after.Rarity != b.Rarity)
            {
                Link.Count("rune.rar." + name + "." + R(b.Rarity) + "_" + R(after.Rarity), 1);
            }
        }

        /// <summary>
        /// Counts a rune used with no target item under ".self".
        /// </summary>
        public static void SelfUsed(string rune)
        {
            if (Link.Collecting && rune != null)
            {
                Link.Count("rune.use." + Short(rune) + ".self", 1);
            }
        }

        /// <summary>
        /// Counts a sigil placed into a socket, labelled by that socket's kind character. An index
        /// outside Kinds, or the character '?', is labelled "x".
        /// </summary>
        public static void Sigil(ItemDrop.ItemData it, string sigil, int socket)
        {
            if (!Link.Collecting || it is null || sigil == null)
            {
                return;
            }

            string kinds = ItemSockets.Kinds(it);
            char kind = socket >= 0 && socket < kinds.Length ? kinds[socket] : '?';
            Link.Count("sigil." + Short(sigil) + "." + Slot(it) + "." + (kind == '?' ? "x" : kind.ToString()), 1);
        }

        /// <summary>
        /// Kills grow only while collection is on, so the gaps in Dropped count collected kills
        /// only.
        /// </summary>
        public static void Kill()
        {
            State s = S();
            if (s is not null && Link.Collecting)
            {
                s.Kills++;
            }
        }

        /// <summary>
        /// Counts the kills since the previous drop of the same rune. Azurite, dust, and ids not
        /// found in Runes.All are ignored.
        /// </summary>
        public static void Dropped(string id, int stack)
        {
            if (!Link.Collecting || string.IsNullOrEmpty(id))
            {
                return;
            }

            State s = S();
            if (s is null)
            {
                return;
            }
            if (Runecarver.IsAzurite(id) || Runecarver.IsDust(id) || Runes.All.Find(k => k.Id == id) == null)
            {
                return;
            }

            string name = Short(id);
            if (s.LastDrop.TryGetValue(id, out long at))
            {
                // The Max keeps the gap from going negative if the stored count exceeds the
                // current one. Example: last drop at 40 kills, now 77, gives a gap of 37 → "k50",
                // and rune.gapk adds 37. A gap of 0 still adds 1 to gapk.
                long gap = Math.Max(0L, s.Kills - at);
                Link.Count("rune.gap." + name + "." + KillBucket(gap), 1);
                Link.Count("rune.gapk." + name, Math.Max(1L, gap));
            }
            else
            {
                // No earlier drop of this rune is recorded, so the bucket uses all kills so far.
                Link.Count("rune.gap0." + name + "." + KillBucket(s.Kills), 1);
            }

            // Stored at once so this drop point is in m_customData at the next save.
            s.LastDrop[id] = s.Kills;
            Store(s);
        }

        /// <summary>
        /// Returns -1 when no state is loaded for the local player, so callers can tell "unknown"
        /// apart from zero kills.
        /// </summary>
        public static long Kills => S()?.Kills ?? -1;

        /// <summary>
        /// Open digs keyed by vein ZDO id. They are removed by Broken when a vein breaks, and by
        /// Prune when idle too long.
        /// </summary>
        private static readonly Dictionary<ZDOID, Dig> digs = ZdoSession.Forget(new Dictionary<ZDOID, Dig>());

        [HarmonyPatch(typeof(MineRock5), "Damage")]
        private static class Strike
        {
            /// <summary>
            /// Runs after MineRock5.Damage on rune veins, for hits by the local player only. A hit
            /// without a chisel, or with tool tier 0 or less, only adds to mine.weak and opens no
            /// dig.
            /// </summary>
            private static void Postfix(MineRock5 __instance, HitData hit)
            {
                if (!Link.Collecting || __instance == null || hit is null || __instance.GetComponent<RuneVeinMark>() == null)
                {
                    return;
                }
                Player p = Player.m_localPlayer;
                if (p == null || hit.GetAttacker() != p)
                {
                    return;
                }

                try
                {
                    ZNetView nv = __instance.m_nview;
                    if (nv == null || !nv.IsValid())
                    {
                        return;
                    }

                    RuneVein.ChiselKind c = RuneVein.ChiselOf(p.GetCurrentWeapon());
                    string vein = Vein(__instance.gameObject);
                    if (c is null || hit.m_toolTier <= 0)
                    {
                        Link.Count("mine.weak." + vein, 1);
                        return;
                    }
                    Link.Count("mine.hit." + vein + "." + c.Metal, 1);

                    float now = Time.time;
                    ZDOID uid = nv.GetZDO().m_uid;
                    // A new dig starts here. If more than 32 are already open, stale ones are
                    // pruned first; when none are stale the map still grows.
                    if (!digs.TryGetValue(uid, out Dig d))
                    {
                        if (digs.Count > 32)
                        {
                            Prune(now);
                        }

                        digs[uid] = d = new Dig { First = now };
                        Link.Count("vein.start." + vein + "." + Biome(__instance.transform.position), 1);
                    }

                    // Chisel keeps the metal of the latest strike, so after a chisel swap the last
                    // one is reported.
                    d.Last = now;
                    d.Strikes++;
                    d.Chisel = c.Metal;
                }
                catch (Exception e)
                {
                    Guard.Report("руны: счёт", e);
                }
            }
        }

        [HarmonyPatch(typeof(MineRock5), "RPC_SetAreaHealth")]
        private static class Broken
        {
            /// <summary>
            /// Runs after an area-health update and closes the dig once enough areas are at zero
            /// health: 4 for azurite veins, all areas for others. Updates for veins without an open
            /// dig return early.
            /// </summary>
            private static void Postfix(MineRock5 __instance)
            {
                if (digs.Count == 0 || __instance == null || __instance.m_hitAreas is null || __instance.GetComponent<RuneVeinMark>() == null)
                {
                    return;
                }

                try
                {
                    ZNetView nv = __instance.m_nview;
                    if (nv == null || !nv.IsValid())
                    {
                        return;
                    }
                    ZDOID uid = nv.GetZDO().m_uid;
                    if (!digs.TryGetValue(uid, out Dig d))
                    {
                        return;
                    }

                    int dead = 0;
                    foreach (MineRock5.HitArea a in __instance.m_hitAreas)
                    {
                        if (a is not null && a.m_health <= 0f)
                        {
                            dead++;
                        }
                    }
                    bool azurite = __instance.GetComponent<AzuriteMark>() != null;
                    if (dead < (azurite ? 4 : __instance.m_hitAreas.Count))
                    {
                        return;
                    }

                    // Removed before the collection and age checks, so a dig that closes while
                    // collection is off, or after more than DigForget idle, is dropped without
                    // counters.
                    digs.Remove(uid);
                    if (!Link.Collecting || Time.time - d.Last > DigForget)
                    {
                        return;
                    }

                    string kind = Vein(__instance.gameObject);
                    // sec spans only the first to the last strike. Example: first 100.0 and last
                    // 142.6 give 42.6 s, so mine.sec adds 43 and the bucket is "s60".
                    double sec = Math.Max(0f, d.Last - d.First);
                    Link.Count("vein.done." + kind + "." + Biome(__instance.transform.position), 1);
                    Link.Count("vein.chisel." + kind + "." + d.Chisel, 1);
                    if (Math.Round(sec) > 0)
                    {
                        Link.Count("mine.sec." + kind, (long)Math.Round(sec));
                    }
                    Link.Count("mine.n." + kind, d.Strikes);
                    Link.Count("mine.t." + kind + "." + SecBucket(sec), 1);
                }
                catch (Exception e)
                {
                    Guard.Report("руны: счёт", e);
                }
            }
        }

        /// <summary>
        /// Times are Time.time seconds. Digs live only in memory and are never written to
        /// m_customData.
        /// </summary>
        private sealed class Dig
        {
            public float First;
            public float Last;
            public int Strikes;
            public string Chisel;
        }

        /// <summary>
        /// Drops digs idle longer than DigForget. Keys are gathered first and removed afterwards,
        /// because a Dictionary can't be changed while it is being enumerated.
        /// </summary>
        private static void Prune(float now)
        {
            List<ZDOID> old = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Dig> kv in digs)
            {
                if (now - kv.Value.Last > DigForget)
                {
                    old.Add(kv.Key);
                }
            }
            foreach (ZDOID key in old)
            {
                digs.Remove(key);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class OnSpawn
        {
            /// <summary>
            /// Loads state for the local player only. If Load fails, the previous state stays in
            /// st, and S() rejects it unless its Owner is the current local player.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }

                try
                {
                    Load(__instance);
                }
                catch (Exception e)
                {
                    Guard.Report("руны: счёт", e);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        private static class OnSave
        {
            /// <summary>
            /// Runs before Player.Save so the latest time and counters are already in m_customData.
            /// Saves of any other player are ignored.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (st is null || st.Owner != __instance)
                {
                    return;
                }

                try
                {
                    Advance();
                    Store(st);
                }
                catch (Exception e)
                {
                    Guard.Report("руны: счёт", e);
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        private static class Pick
        {
            /// <summary>
            /// Remembers the item before Pickup changes it, passing "id:stack" to the postfix
            /// through __state. Only azurite or dust items not yet marked m_pickedUp, picked up by
            /// the local player, qualify.
            /// </summary>
            private static void Prefix(Humanoid __instance, GameObject go, out string __state)
            {
                __state = null;
                if (!Link.Collecting || __instance != Player.m_localPlayer || go == null)
                {
                    return;
                }

                ItemDrop drop = go.GetComponent<ItemDrop>();
                ItemDrop.ItemData item = drop != null ? drop.m_itemData : null;
                if (item is null || item.m_pickedUp)
                {
                    return;
                }

                string id = Utils.GetPrefabName(go);
                if (Runecarver.IsAzurite(id) || Runecarver.IsDust(id))
                {
                    __state = id + ":" + item.m_stack.ToString(CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Counts the remembered stack only when Pickup returned true. Splitting at the last
            /// ':' keeps an id that contains ':' whole.
            /// </summary>
            private static void Postfix(bool __result, string __state)
            {
                if (!__result || __state == null)
                {
                    return;
                }

                int colon = __state.LastIndexOf(':');
                if (int.TryParse(__state.Substring(colon + 1), out int n) && n > 0)
                {
                    Link.Count("res." + Short(__state.Substring(0, colon)), n);
                }
            }
        }

        // Когда материал рецепта рун впервые появился в сумке — от этой минуты считается ожидание крафта.
        [HarmonyPatch(typeof(Inventory), "Changed")]
        private static class Bag
        {
            /// <summary>
            /// Reused buffers. have holds the tracked materials now in the bag, and gone holds the
            /// Held keys to drop; gone is filled first so Held is not changed while its keys are
            /// enumerated.
            /// </summary>
            private static readonly HashSet<string> have = new HashSet<string>(StringComparer.Ordinal);
            private static readonly List<string> gone = new List<string>();

            /// <summary>
            /// Keeps Held in step with the local player's inventory. A tracked material that leaves
            /// the bag loses its time, and one that appears gets the current play minute. Nothing
            /// happens while Crafting.crafting is set.
            /// </summary>
            private static void Postfix(Inventory __instance)
            {
                if (!Link.Collecting || Crafting.crafting)
                {
                    return;
                }

                State s = S();
                if (s is null || __instance != s.Owner.GetInventory())
                {
                    return;
                }

                try
                {
                    HashSet<string> mats = Materials();
                    have.Clear();
                    foreach (ItemDrop.ItemData it in __instance.GetAllItems())
                    {
                        // Items are matched by drop-prefab name against the set of recipe
                        // ingredients.
                        string id = it?.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                        if (id != null && mats.Contains(id))
                        {
                            have.Add(id);
                        }
                    }

                    bool changed = false;
                    gone.Clear();
                    foreach (string id in s.Held.Keys)
                    {
                        if (!have.Contains(id))
                        {
                            gone.Add(id);
                        }
                    }
                    foreach (string id in gone)
                    {
                        s.Held.Remove(id);
                        changed = true;
                    }

                    // Advance runs and PlayMin is read only once, on the first newly seen
                    // material; every material added in this change shares that value.
                    double now = -1;
                    foreach (string id in have)
                    {
                        if (s.Held.ContainsKey(id))
                        {
                            continue;
                        }
                        if (now < 0)
                        {
                            Advance();
                            now = s.PlayMin;
                        }
                        s.Held[id] = now;
                        changed = true;
                    }

                    // Written back only when Held actually changed.
                    if (changed)
                    {
                        Store(s);
                    }
                }
                catch (Exception e)
                {
                    Guard.Report("руны: счёт", e);
                }
            }
        }

        /// <summary>
        /// Snapshot produced by Snap. Kinds holds one character per socket, and Sigil indexes it by
        /// socket number; Band is the item level floored to a multiple of 25.
        /// </summary>
        public struct Before
        {
            public ItemRarity Rarity;
            public int Affixes;
            public int Sockets;
            public bool Corrupt;
            public bool Unid;
            public string Slot;
            public string Kinds;
            public int Band;
        }

        /// <summary>Потолок одного шага времени (пауза, свёрнутое окно, лаг).</summary>
        private const float MAX_STEP = 1800f;
    }
}
