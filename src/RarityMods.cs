/*
 * Keeps a 64-bit set of modifier flags on each rarer creature's ZDO, rolls that set within group,
 * exclusion and location limits, and turns it into names, icons, stat changes and per-hit effects.
 * Fill chooses the set, Set writes it and claims ownership, and Born then has the Worn component
 * apply speeds, sight, attack interval, healing and the Reeking cloud. The Harmony prefixes
 * reshape each incoming hit, stagger damage and attack animation speed. Every effect reads the set
 * through On, which joins the two stored words and strips what local settings silence, so each
 * client applies only what it has not switched off. The faces table fixes the order used to drop
 * extras, build names, match typed words and list mods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// What a rarer creature carries on top of its stars and health.
    ///
    /// Kept in ZDO integers, so it stays with the creature across restarts and
    /// for everyone who sees it. The set is split across two keys so all 64 bits
    /// survive; the low key keeps its original name.
    /// </summary>
    public static partial class RarityMods
    {
        /// <summary>
        /// Holds the low 32 bits of the set; KeyHigh holds bits 32 to 63.
        /// </summary>
        public const string Key = "pt.crmod";

        /// <summary>High word of the set.</summary>
        public const string KeyHigh = "pt.crmod2";

        /// <summary>Bits no creature may carry any more. Nothing has been retired yet.</summary>
        private const Mod Retired = Mod.None;

        /// <summary>Defined for other installed clients. This client leaves it inert.</summary>
        internal const Mod Unbuilt = Mod.None;

        /// <summary>
        /// At most one of these may be rolled onto a creature, because the first group in OneOf
        /// repeats them.
        /// </summary>
        public const Mod Elements = Mod.Burning | Mod.Chilling | Mod.Shocking | Mod.Venomous | Mod.Spectral;

        public const Mod Shots = Mod.Volley | Mod.Ricochet | Mod.Detonating;

        /// <summary>
        /// Bit positions are what is stored on creatures. Renumbering a member changes what saved
        /// creatures carry, so new mods need new bits. Bits 26 to 31 are unassigned.
        /// </summary>
        [Flags]
        public enum Mod : long
        {
            None = 0,
            Swift = 1L << 0,
            Furious = 1L << 1,
            Armored = 1L << 2,
            Warded = 1L << 3,
            Hardy = 1L << 4,
            Burning = 1L << 5,
            Chilling = 1L << 6,
            Shocking = 1L << 7,
            Venomous = 1L << 8,
            Greedy = 1L << 9,
            Keen = 1L << 10,
            Steadfast = 1L << 11,
            Piercing = 1L << 12,
            Unbreakable = 1L << 13,
            Headsman = 1L << 14,
            Blast = 1L << 15,
            Rotten = 1L << 16,
            Reeking = 1L << 17,
            Blink = 1L << 18,
            Mirror = 1L << 19,
            Runecarver = 1L << 20,
            Bound = 1L << 21,
            Heir = 1L << 22,
            Leader = 1L << 23,
            Splitting = 1L << 24,
            Charger = 1L << 25,
            Sparing = 1L << 26,
            Stoneform = 1L << 27,
            Unstoppable = 1L << 28,
            Volley = 1L << 32,
            Ricochet = 1L << 33,
            Detonating = 1L << 34,
            Totemic = 1L << 35,
            Unseen = 1L << 36,
            Backstabber = 1L << 37,
            Critical = 1L << 38,
            Curser = 1L << 39,
            Leaper = 1L << 40,
            Magmatic = 1L << 41,
            Quickened = 1L << 42,
            Deathward = 1L << 43,
            Warcaller = 1L << 44,
            Windcaller = 1L << 45,
            Bloodcaller = 1L << 46,
            Stonecaller = 1L << 47,
            SoulEater = 1L << 48,
            Sunderer = 1L << 49,
            Rootcaller = 1L << 50,
            Glutton = 1L << 51,
            Gravitic = 1L << 52,
            Voidcaller = 1L << 53,
            Tarred = 1L << 54,
            Rimewalker = 1L << 55,
            Shieldwall = 1L << 56,
            Revenant = 1L << 57,
            Huntsman = 1L << 58,
            Warbanner = 1L << 59,
            Spectral = 1L << 60,
        }

        /// <summary>
        /// Common mods have no limits. Shell, Aura and Summon are also indexes into MostOnOne,
        /// MostNear and the array GroupsNear returns, so the order must stay in step with those
        /// arrays.
        /// </summary>
        public enum ModGroup { Common, Shell, Aura, Summon }

        /// <summary>The stored set, both keys joined.</summary>
        public static Mod Read(ZDO zdo)
        {
            // A missing ZDO reads as an empty set rather than throwing.
            if (zdo == null) return Mod.None;
            // The low word goes through uint first so its top bit is not sign-extended into the
            // high half. For example, a stored low value of -1 becomes 0xFFFFFFFF, which is bits 0
            // to 31 only, and then the high word is shifted into place above it.
            return (Mod)((long)(uint)zdo.GetInt(Key, 0) | (long)zdo.GetInt(KeyHigh, 0) << 32);
        }

        /// <summary>
        /// Callers must pass a ZDO they own, because it is written without any check here.
        /// </summary>
        static void Write(ZDO zdo, Mod mods)
        {
            // Casting to int keeps only bits 0 to 31. Bits above 31 reach the ZDO only through the
            // high key.
            zdo.Set(Key, (int)(long)mods);
            // An arithmetic shift moves bits 32 to 63 down. Bit 63 is never used, so the sign bit
            // never carries over.
            int high = (int)((long)mods >> 32);
            // The high key is only written once something needs it.
            if (high != 0 || zdo.GetInt(KeyHigh, 0) != 0) zdo.Set(KeyHigh, high);
        }

        /// <summary>What the creature carries, less what is silenced here.</summary>
        public static Mod On(Character c)
        {
            // With the rarity system not working, every creature reads as carrying nothing. That
            // turns off all effects without touching what is stored.
            if (!CreatureRarity.Working) return Mod.None;
            ZNetView nv = c != null ? c.m_nview : null;
            if (nv == null || !nv.IsValid()) return Mod.None;

            ZDO zdo = nv.GetZDO();
            Mod now = Read(zdo);
            // Drops retired bits. If this client owns the creature, the cleaned set is written
            // back once so the bits stop travelling with it.
            Mod kept = now & ~Retired;

            if (now != kept && nv.IsOwner()) Write(zdo, kept);

            // While a Revenant is down, RarityMods4.Fresh reports it, and the creature acts as
            // carrying only Revenant. Its other mods have no effect until it rises.
            if ((kept & Mod.Revenant) != 0 && RarityMods4.Fresh.Down(zdo)) return Mod.Revenant;
            // Under quiet creatures, Blink and Mirror are hidden here as well as banned in Banned.
            // This covers creatures that rolled them before the setting changed.
            Mod quiet = Permadeath.QuietCreatures ? Mod.Blink | Mod.Mirror : Mod.None;
            // Bosses and ordinary creatures use separate silence lists, so one mod can be off for
            // bosses and still on for the rest.
            return kept & ~(c.IsBoss() ? BossSilencedMask() : SilencedMask()) & ~quiet;
        }

        /// <summary>Mods switched off for bosses. Rebuilt only when the setting's text changes.</summary>
        static Mod BossSilencedMask()
        {
            // Without a boss config entry, a fixed default text is used. Its only role here is as
            // the cache key, because which bits are silenced is decided by BossStars.Silenced for
            // each face.
            string now = BossStars.ModsOff == null ? "bound, deathward, glutton, leaper, magmatic, mirror, revenant, rootcaller, splitting, totemic, unbreakable, unseen, warbanner"
                : BossStars.ModsOff.Value;
            // Rebuilds only when the text differs from the last one seen. A changed setting takes
            // effect on the next call, with no restart.
            if (now != bossMaskFrom)
            {
                bossMaskFrom = now;
                bossMask = Mod.None;
                foreach (Face f in faces) if (BossStars.Silenced(f.Id)) bossMask |= f.Bit;
            }
            return bossMask;
        }

        /// <summary>
        /// Starts null, so the first call always builds the mask.
        /// </summary>
        static string bossMaskFrom;
        static Mod bossMask;

        /// <summary>
        /// Goes through On, so a silenced, retired or dormant mod counts as absent.
        /// </summary>
        public static bool Has(Character c, Mod bit) { return (On(c) & bit) != 0; }

        /// <summary>Every element modifier.</summary>
        public static Mod ElementMask { get { return Mod.Burning | Mod.Chilling | Mod.Shocking | Mod.Venomous | Mod.Spectral; } }

        /// <summary>
        /// Null at first, so the first Silenced call always parses, even when the setting is empty.
        /// </summary>
        static string silencedFrom = null;
        static readonly HashSet<string> silenced = new HashSet<string>();
        static Mod silencedMask = Mod.None;

        /// <summary>Whether a mod is switched off on this install.</summary>
        public static bool Silenced(string id)
        {
            // A missing config entry counts as an empty list, which silences nothing.
            string now = CreatureRarity.ModsOff == null ? "" : CreatureRarity.ModsOff.Value;
            if (now != silencedFrom)
            {
                silencedFrom = now;
                silenced.Clear();
                // Commas, semicolons and spaces all separate words, so "swift,  hardy" gives two
                // words. Empty pieces from repeated separators are dropped at the next step.
                foreach (string s in (now ?? "").Split(',', ';', ' '))
                {
                    string word = s.Trim().ToLowerInvariant();
                    if (word.Length > 0) silenced.Add(word);
                }
                silencedMask = Mod.None;
                // Turns the parsed words into bits by comparing each face's id. A word that
                // matches no id is kept in the set but adds no bit.
                foreach (Face f in faces) if (silenced.Contains(f.Id)) silencedMask |= f.Bit;
            }
            // Both the word set and the cached mask are refreshed first, so this answer and
            // SilencedMask always agree on the same text.
            return silenced.Count > 0 && silenced.Contains(id);
        }
        /// <summary>
        /// Passing the empty string refreshes the cache. Empty words are never added, so the result
        /// of that call is always false and is ignored.
        /// </summary>
        static Mod SilencedMask() { Silenced(""); return silencedMask; }

        /// <summary>What the live command offers: every mod this install can apply.</summary>
        public partial struct Listed { public string Id; public string Name; public string About; public string Icon; public Mod Bit; }

        /// <summary>
        /// Follows faces order, so a listing and its numbering stay stable between calls.
        /// </summary>
        public static List<Listed> All()
        {
            var list = new List<Listed>();
            foreach (Face f in faces)
            {
                if (!Available(f) || (f.Bit & Retired) != 0) continue;
                // Name and About are localised when the list is built, so a later language change
                // needs a fresh call.
                list.Add(new Listed { Id = f.Id, Name = f.Shown, About = f.Hint, Icon = Icon(f.Bit), Bit = f.Bit });
            }
            return list;
        }

        /// <summary>Creatures whose last fill came up short, keyed by what they had and wanted,
        /// so the same fill is not tried again.</summary>
        static readonly ConditionalWeakTable<Character, StrongBox<long>> full = new ConditionalWeakTable<Character, StrongBox<long>>();

        /// <summary>
        /// Keyed weakly by Animator, so an entry goes away with its animator. Holds the speed this
        /// code last set, so the attack speed-up is applied once rather than every frame.
        /// </summary>
        static readonly ConditionalWeakTable<Animator, StrongBox<float>> furiousSet = new ConditionalWeakTable<Animator, StrongBox<float>>();

        /// <summary>Turn one modifier off or on, by its id, in the settings list.</summary>
        public static bool Silence(string id, bool off)
        {
            // Changes only the general list, never the boss list.
            var entry = CreatureRarity.ModsOff;
            if (entry == null || string.IsNullOrEmpty(id)) return false;
            var set = new List<string>();
            // Rebuilds the list without this id and without duplicates, then adds the id back only
            // when turning it off. Calling with off twice leaves a single entry.
            foreach (var part in (entry.Value ?? "").Split(',', ';', ' '))
            {
                var g = part.Trim().ToLowerInvariant();
                if (g.Length == 0 || g == id) continue;
                if (!set.Contains(g)) set.Add(g);
            }
            if (off) set.Add(id);
            // Ordinal sorting gives the same text for the same set, so turning a mod off and back
            // on restores text that compares equal.
            set.Sort(StringComparer.Ordinal);
            // Success is whatever DifficultyAdmin.Set reports. The silenced cache picks up the new
            // text on its next read because the text differs.
            return DifficultyAdmin.Set(entry, string.Join(", ", set.ToArray()));
        }

        /// <summary>The set as written on the creature, before anything is silenced.</summary>
        internal static Mod Stored(Character c)
        {
            // Unlike On, ignores Working, silencing, boss lists and Revenant dormancy. Fill and
            // Grant use it so they never drop a mod only because this client hides it.
            ZNetView nv = c != null ? c.m_nview : null;
            return nv != null && nv.IsValid() ? Read(nv.GetZDO()) & ~Retired : Mod.None;
        }

        /// <summary>
        /// Counts one per face, so a mod's group is whatever its Face row says.
        /// </summary>
        static int InGroup(Mod mods, ModGroup group)
        {
            int n = 0;
            foreach (Face f in faces) if (f.Group == group && (mods & f.Bit) != 0) n++;
            return n;
        }

        /// <summary>Sets of which a creature carries at most one.</summary>
        static readonly Mod[] OneOf = new Mod[]
        {
            Mod.Burning | Mod.Chilling | Mod.Shocking | Mod.Venomous | Mod.Spectral,
            Mod.Splitting | Mod.Revenant,
            Mod.Heir | Mod.Revenant,
        };

        /// <summary>How many of each group the creatures near this one already carry.</summary>
        static int[] GroupsNear(Character c)
        {
            // One counter per ModGroup value, Common included, indexed by the enum.
            var near = new int[(int)ModGroup.Summon + 1];
            // The radius is read on each call, so a tuning change applies to the next roll.
            float r = Tunables.Of("modgroup.radius");
            foreach (var other in Character.GetAllCharacters())
            {
                // Only wild, living creatures count. Players, tamed creatures and this creature
                // itself are skipped.
                if (other == null || other == c || other.IsPlayer() || other.IsTamed() || other.IsDead()) continue;
                if (Vector3.Distance(other.transform.position, c.transform.position) > r) continue;
                // Uses On, so a mod silenced on this client does not count towards the local
                // limit.
                Mod theirs = On(other);
                if (theirs == Mod.None) continue;
                foreach (Face f in faces) if ((theirs & f.Bit) != 0) near[(int)f.Group]++;
            }
            return near;
        }

        /// <summary>Tunable keys for how many of a group one creature, and the creatures near it, may carry.</summary>
        static readonly string[] MostOnOne = new string[] { null, "modgroup.shell.one", "modgroup.aura.one", "modgroup.summon.one" };
        /// <summary>
        /// Index 0 is null because Common has no limit. Fill calls OverLimit only for non-Common
        /// picks, so those null keys are never looked up.
        /// </summary>
        static readonly string[] MostNear = new string[] { null, "modgroup.shell.near", "modgroup.aura.near", "modgroup.summon.near" };

        /// <summary>
        /// A group is full when the creature already holds at least the rounded per-creature limit,
        /// or the creatures nearby hold at least the rounded area limit. For example, if
        /// modgroup.shell.one is 1 and the creature already has Warded, any further Shell pick is
        /// over the limit.
        /// </summary>
        static bool OverLimit(ModGroup group, Mod mine, int[] near)
        {
            return InGroup(mine, group) >= Mathf.RoundToInt(Tunables.Of(MostOnOne[(int)group]))
                || near[(int)group] >= Mathf.RoundToInt(Tunables.Of(MostNear[(int)group]));
        }

        /// <summary>
        /// Null faces and retired bits are unavailable. Every listing, parse and name goes through
        /// this.
        /// </summary>
        static bool Available(Face face)
        {
            return face != null && (face.Bit & Retired) == 0;
        }

        /// <summary>Modifiers this creature may not carry where it is.</summary>
        internal static Mod Banned(Character c)
        {
            // Inside interiors, Blink, Totemic and Leaper are ruled out. The rest of the ban is
            // the union of quiet-creature, per-creature, preview-build and mirror-encounter rules,
            // so any one source is enough to forbid a mod.
            return ((c != null && c.InInterior()) ? Mod.Blink | Mod.Totemic | Mod.Leaper : Mod.None)
                | (Permadeath.QuietCreatures ? Mod.Blink | Mod.Mirror : Mod.None)
                | RarityMods3.NotFor(c)
                | (PreviewBuild.On ? Mod.Gravitic | Mod.Voidcaller : Mod.None)
                | PassiveTree.Encounters.Mirror.MirrorRules.Banned(c);
        }

        /// <summary>
        /// Brings a creature to the wanted number of modifiers. What it already has is
        /// kept where allowed, extras are dropped from the end, and the rest is rolled.
        /// An element given by its host counts on top.
        /// </summary>
        public static void Fill(Character c, int want)
        {
            // A negative target counts as zero, which strips every mod that is not given by a
            // host.
            want = Mathf.Max(0, want);
            Mod had = Stored(c);
            Mod banned = Banned(c);
            // Banned mods the creature already has are dropped here. Because the pool below
            // excludes everything in had, a dropped mod is also never rolled back in.
            Mod keep = had & ~banned;
            // The host element is treated as absent when it is banned here, or when the matching
            // list silences it.
            Mod given = ElementHost.Given(c) & ~banned;
            if (given != Mod.None)
            {
                if (c != null && c.IsBoss() ? BossStars.Silenced(IdOf(given)) : Silenced(IdOf(given))) given = Mod.None;
            }

            if (given != Mod.None)
            {
                // The host's element counts on top of the requested number. With want 2 and a
                // given element, the creature ends with two mods plus that element.
                want++;
                // A creature can hold one element, so any element it rolled is replaced by the
                // given one. For example, Burning and Swift with Chilling given becomes Swift and
                // Chilling.
                if ((keep & given) == 0) keep = (keep & ~Elements) | given;
                // When RarityFusion rejects the mix, the last non-given mod in faces order is
                // dropped, and the mix is checked again. This runs at most eight times, and it
                // also stops when only the given element is left.
                for (int tries = 0; tries < 8 && !RarityFusion.Allows(c, keep & ~given, given); tries++)
                {
                    Face last = null;
                    foreach (Face f in faces) if ((keep & f.Bit) != 0 && f.Bit != given) last = f;
                    if (last == null) break;
                    keep &= ~last.Bit;
                }
            }

            int count = 0;
            foreach (Face f in faces) if ((keep & f.Bit) != 0) count++;
            // Nothing changed and the count already fits, so no write happens and ownership is not
            // claimed.
            if (count == want && keep == had) return;

            StrongBox<long> tried;
            // The recorded key is the set XOR the target shifted left by 60. If the last attempt
            // came up short from this same set and target, rolling again would only repeat it, so
            // this returns early.
            if (c != null && full.TryGetValue(c, out tried) && tried.Value == ((long)had ^ (long)want << 60)) return;

            var kept = new List<Face>();
            // The list is in faces order, so "the end" below means the mods listed latest in the
            // faces table.
            foreach (Face f in faces) if ((keep & f.Bit) != 0) kept.Add(f);

            Mod picked = keep;
            if (kept.Count > want)
            {
                // Removes the surplus from the end of the list. The given element is skipped, so
                // it is never cut. For example, with want 2 and Swift, Hardy and Burning kept,
                // Burning goes and Swift and Hardy stay.
                for (int extra = kept.Count - want, i = kept.Count - 1; i >= 0 && extra > 0; i--)
                {
                    if (kept[i].Bit == given) continue;
                    picked &= ~kept[i].Bit;
                    extra--;
                }
            }
            else
            {
                // This branch also runs when the count already fits but keep differs from had. In
                // that case the loop below does not run, and the cleaned keep is written as it is.
                var pool = new List<Face>(faces);
                bool boss = c != null && c.IsBoss();
                // Bosses are checked against the boss silence list and every other creature
                // against the general one. Mods already held and banned mods are left out.
                pool.RemoveAll(f => !Available(f) || (f.Bit & Retired) != 0
                    || (boss ? BossStars.Silenced(f.Id) : Silenced(f.Id))
                    || (had & f.Bit) != 0 || (banned & f.Bit) != 0);
                // Soul Eater is left out when RarityMods3.HasCompany reports no company around the
                // creature.
                if (!RarityMods3.HasCompany(c)) pool.RemoveAll(f => f.Bit == Mod.SoulEater);
                foreach (Mod group in OneOf)
                {
                    // If the creature already holds one mod of an exclusive set, the rest of that
                    // set leaves the pool. The given element thus blocks every other element.
                    if ((keep & group) != 0) pool.RemoveAll(f => (f.Bit & group) != 0);
                }

                int[] near = null;
                // Keeps rolling until the target is met, the pool empties, or fusion rules allow
                // nothing more. A short result is then remembered in full.
                for (int n = kept.Count; n < want && pool.Count > 0; n++)
                {
                    // Checked against picked, which grows with each pick, so later picks must fit
                    // every earlier one.
                    var allowed = pool.FindAll(f => RarityFusion.Allows(c, picked, f.Bit));
                    if (allowed.Count == 0) break;
                    Face pick = allowed[UnityEngine.Random.Range(0, allowed.Count)];
                    // Bosses skip the group limits entirely.
                    if (!boss && pick.Group != ModGroup.Common)
                    {
                        // Nearby creatures are counted once per fill, and only when a limited
                        // group first comes up. Mods picked during this fill count through picked,
                        // not near.
                        if (near == null) near = GroupsNear(c);
                        if (OverLimit(pick.Group, picked, near))
                        {
                            var plain = allowed.FindAll(f => f.Group == ModGroup.Common);
                            // An over-limit pick is swapped for a random Common mod from the
                            // allowed list. If there is no Common mod, the over-limit pick is
                            // kept.
                            if (plain.Count > 0) pick = plain[UnityEngine.Random.Range(0, plain.Count)];
                        }
                    }
                    picked |= pick.Bit;
                    pool.Remove(pick);
                    foreach (Mod group in OneOf)
                    {
                        // Picking one member of an exclusive set removes the others, for example
                        // Revenant removes Splitting and Heir.
                        if ((pick.Bit & group) != 0) pool.RemoveAll(f => (f.Bit & group) != 0);
                    }
                }
            }

            // Written only when something changed. Set may not succeed if ownership cannot be
            // taken.
            if (picked != had) Set(c, picked);

            if (c != null)
            {
                // Any earlier record is cleared, so a later full fill wipes the short-fill record.
                full.Remove(c);
                int got = 0;
                foreach (Face f in faces) if ((picked & f.Bit) != 0) got++;
                // Stored with picked in place of had. On the next call picked will be what is
                // stored, so the early return at the top matches it.
                if (got < want) full.Add(c, new StrongBox<long>((long)picked ^ (long)want << 60));
            }
        }

        /// <summary>Hands a creature the element its host gives, keeping the number of its other modifiers.</summary>
        public static void Grant(Character c)
        {
            // Halves and minions never receive a host element.
            if (c == null || !CreatureRarity.Working || RarityMods2.IsHalf(c) || RarityMods3.IsMinion(c)) return;
            // Bosses may receive an element even when they are not eligible for rarity.
            if (!c.IsBoss() && !CreatureRarity.Eligible(c)) return;
            Mod given = ElementHost.Given(c);
            if (given == Mod.None) return;
            // The given element is left out of the count so that Fill can add it on top. For
            // example, Swift, Hardy and the given Chilling give n 2, and Fill aims for three.
            Mod rest = Stored(c) & ~given;
            int n = 0;
            foreach (Face f in faces) if ((rest & f.Bit) != 0) n++;
            Fill(c, n);
        }

        /// <summary>Writes a set onto a creature, taking ownership if needed, and applies it.</summary>
        public static void Set(Character c, Mod mods)
        {
            // Retired bits are stripped before anything is stored.
            mods &= ~Retired;
            ZNetView nv = c != null ? c.m_nview : null;
            if (nv == null || !nv.IsValid()) return;
            // Tries to take ownership. If the claim has not taken hold, nothing is written,
            // because only the owner may change the ZDO.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            if (!nv.IsOwner()) return;
            Write(nv.GetZDO(), mods);
            // Runs in this order: fusion state, difficulty, then the applied effects. Born reads
            // the set that was just written.
            RarityFusion.Sync(c, mods);
            EnemyDifficulty.Ensure(c);
            Born(c);
        }

        /// <summary>A mod by its id, or by the start of its id or shown name.</summary>
        public static bool Parse(string word, out Mod bit)
        {
            bit = Mod.None;
            if (string.IsNullOrEmpty(word)) return false;
            // The word is trimmed and lowercased. Ids are lowercase, and shown names are
            // lowercased before comparing.
            string w = word.Trim().ToLowerInvariant();
            foreach (Face f in faces)
            {
                if (!Available(f)) continue;
                // The first face in table order that matches wins, either by exact id or by a
                // prefix of its shown name or id. For example, "s" gives Swift because Swift is
                // listed first. "haunting" is the id for the Spectral bit.
                if (f.Id == w || f.Shown.ToLowerInvariant().StartsWith(w) || f.Id.StartsWith(w))
                {
                    bit = f.Bit;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Every id, comma separated.</summary>
        public static string Words()
        {
            var sb = new StringBuilder();
            foreach (Face f in faces)
            {
                if (!Available(f)) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(f.Id);
            }
            return sb.ToString();
        }

        /// <summary>The creature's name with its mods around it: "A B name the C".</summary>
        public static string Rename(string name, Mod mods)
        {
            // An empty name or an empty set returns the name unchanged.
            if (string.IsNullOrEmpty(name) || mods == Mod.None) return name;
            var shown = new List<Face>();
            foreach (Face f in faces) if (Available(f) && (mods & f.Bit) != 0) shown.Add(f);
            if (shown.Count == 0) return name;
            var sb = new StringBuilder();
            // With two or more mods, every mod but the last goes before the name and the last
            // goes after a localised "the"; a single mod goes before the name. For example, Swift,
            // Armored and Hardy on a Troll give "Swift Armored Troll the Hardy".
            for (int i = 0; i < (shown.Count > 1 ? shown.Count - 1 : 1); i++) sb.Append(shown[i].Shown).Append(' ');
            sb.Append(name);
            if (shown.Count > 1)
                sb.Append(' ').Append(L.Id("mod.name.the", "the")).Append(' ').Append(shown[shown.Count - 1].Shown);
            return sb.ToString();
        }

        /// <summary>Shown names of a set, comma separated.</summary>
        public static string Names(Mod mods)
        {
            var sb = new StringBuilder();
            foreach (Face f in faces)
            {
                if (!Available(f) || (mods & f.Bit) == 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(f.Shown);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Yields single bits in faces order. Bits with no available face are skipped.
        /// </summary>
        public static IEnumerable<Mod> Each(Mod mods)
        {
            foreach (Face f in faces)
            {
                if (Available(f) && (mods & f.Bit) != 0) yield return f.Bit;
            }
        }

        /// <summary>
        /// Uses whichever icon pack the HUD has chosen.
        /// </summary>
        public static string Icon(Mod bit) { return IconIn(bit, RarityHud.ChosenPack); }

        /// <summary>Icon key for a mod in a pack, falling back to its spare's icon.</summary>
        public static string IconIn(Mod bit, RarityHud.IconPack pack)
        {
            // A combined set, or a bit with no face, has no icon and returns null.
            Face f = Of(bit);
            if (f == null) return null;
            // Only the default pack looks at the enemymod2 keys. It prefers the mod's own
            // enemymod2 icon, then the spare's enemymod2 icon, and the spare is used only when the
            // mod also lacks an enemymod icon.
            if (pack == default(RarityHud.IconPack))
            {
                if (PassiveTree.UI.IconRegistry.Has("enemymod2:" + f.Id)) return "enemymod2:" + f.Id;
                if (f.Spare != null && !PassiveTree.UI.IconRegistry.Has("enemymod:" + f.Id) && PassiveTree.UI.IconRegistry.Has("enemymod2:" + f.Spare))
                    return "enemymod2:" + f.Spare;
            }
            string own = "enemymod:" + f.Id;
            // The mod's own enemymod key is returned when it is registered or when there is no
            // spare. Otherwise the spare's key is returned without checking whether it is
            // registered.
            if (f.Spare == null || PassiveTree.UI.IconRegistry.Has(own)) return own;
            return "enemymod:" + f.Spare;
        }

        static Mod ElementOn(Mod mods)
        {
            // Elements are checked in a fixed order, so if several were ever present, Burning
            // would win over Chilling and so on.
            foreach (Mod e in new Mod[] { Mod.Burning, Mod.Chilling, Mod.Shocking, Mod.Venomous, Mod.Spectral })
            {
                if ((mods & e) != 0) return e;
            }
            return Mod.None;
        }

        /// <summary>Applies a creature's mods once it has them.</summary>
        public static void Born(Character c)
        {
            Mod mods = On(c);
            if (mods == Mod.None) return;
            // A Warded creature gets its ward only when it has none yet, so calling Born again
            // does not stack wards.
            if ((mods & Mod.Warded) != 0 && RuneWard.Of(c) == null) RuneWard.Give(c, WardedShare, true);
            // Ensure adds the components if they are missing. Refresh below only updates existing
            // ones.
            Worn.Ensure(c)?.Reapply();
            RarityMods2.Habits.Ensure(c)?.RefreshNow();
        }

        public static void Refresh(Character c)
        {
            // Used after settings change. Components are never added here, so creatures without
            // mods stay untouched.
            if (c == null) return;
            c.GetComponent<Worn>()?.Reapply();
            RarityMods2.Habits.Of(c)?.RefreshNow();
        }

        /// <summary>
        /// Both return zero for creatures without Piercing, so callers can apply them without
        /// checking first.
        /// </summary>
        public static float ArmorPen(Character c) { return Has(c, Mod.Piercing) ? PiercingArmor : 0f; }
        public static float ResistPen(Character c) { return Has(c, Mod.Piercing) ? PiercingResist : 0f; }

        /// <summary>All combat damage in a hit.</summary>
        internal static float Combat(HitData hit)
        {
            HitData.DamageTypes d = hit.m_damage;
            // Adds up only these nine damage kinds, which are the ones Convert, Greedy and
            // Unbreakable work with.
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        /// <summary>Turns a share of a hit into one element.</summary>
        static void Convert(HitData hit, Mod element)
        {
            // A hit with no combat damage is left alone.
            float total = Combat(hit);
            if (total <= 0f) return;
            // The moved amount is measured before scaling, so the total stays the same. With
            // ElementShare 0.3 and 100 slash, slash becomes 70 and, for Burning, fire gains 30.
            float moved = total * ElementShare;
            float left = 1f - ElementShare;
            hit.m_damage.m_damage *= left;
            hit.m_damage.m_blunt *= left;
            hit.m_damage.m_slash *= left;
            hit.m_damage.m_pierce *= left;
            hit.m_damage.m_fire *= left;
            hit.m_damage.m_frost *= left;
            hit.m_damage.m_lightning *= left;
            hit.m_damage.m_poison *= left;
            hit.m_damage.m_spirit *= left;
            if (element == Mod.Burning) hit.m_damage.m_fire += moved;
            else if (element == Mod.Chilling) hit.m_damage.m_frost += moved;
            else if (element == Mod.Shocking) hit.m_damage.m_lightning += moved;
            else if (element == Mod.Venomous) hit.m_damage.m_poison += moved;
            else if (element == Mod.Spectral) hit.m_damage.m_spirit += moved;
        }

        // ---------------------------------------------------------------
        // Config, read every time so changed numbers apply at once.
        // ---------------------------------------------------------------
        static float SwiftSpeed0 { get { return ModifierTuning.SwiftSpeed.Value; } }
        /// <summary>
        /// Each raw value comes straight from ModifierTuning. The public properties below scale it
        /// by Pull and clamp it.
        /// </summary>
        static float FuriousSpeed0 { get { return ModifierTuning.FuriousSpeed.Value; } }
        static float ArmoredTaken0 { get { return ModifierTuning.ArmoredTaken.Value; } }
        static float ArmoredSlow0 { get { return ModifierTuning.ArmoredSlow.Value; } }
        static float WardedShare0 { get { return ModifierTuning.WardedShare.Value; } }
        static float HardyPerSecond0 { get { return ModifierTuning.HardyPerSecond.Value; } }
        static float ElementShare0 { get { return ModifierTuning.ElementShare.Value; } }
        static float ElementGuard0 { get { return ModifierTuning.ElementGuard.Value; } }
        static float GreedyLeech0 { get { return ModifierTuning.GreedyLeech.Value; } }
        static float KeenSight0 { get { return ModifierTuning.KeenSight.Value; } }
        static float SteadfastStagger0 { get { return ModifierTuning.SteadfastStagger.Value; } }
        static float PiercingArmor0 { get { return ModifierTuning.PiercingArmor.Value; } }
        static float PiercingResist0 { get { return ModifierTuning.PiercingResist.Value; } }
        static float UnbreakableCap0 { get { return ModifierTuning.UnbreakableCap.Value; } }

        /// <summary>0 takes the effects away but keeps carrying any modifiers;
        /// 2 doubles how strong each one's own divergence is.</summary>
        static float Pull { get { return CreatureRarity.ModStrength == null ? 1f : CreatureRarity.ModStrength.Value; } }

        // 1 is today's exact values for every mod, so nothing changes by default.
        static float Up(float v) { return 1f + (v - 1f) * Pull; }
        /// <summary>
        /// Pulls a multiplier below 1 further from 1 as Pull grows, and stays within 0.02 to 1. For
        /// example, v 0.67 at Pull 2 gives 0.34, and Pull 0 gives 1.
        /// </summary>
        static float Down(float v) { return Mathf.Clamp(1f - (1f - v) * Pull, 0.02f, 1f); }
        /// <summary>
        /// Scales a share by Pull and clamps it from 0 to the cap. A Pull of 0 always gives 0.
        /// </summary>
        static float Part(float v, float cap = 0.9f) { return Mathf.Clamp(v * Pull, 0f, cap); }

        /// <summary>
        /// Up moves a multiplier above 1 further from 1. For example, 1.5 at Pull 2 gives 2.0, and
        /// Pull 0 gives 1.
        /// </summary>
        public static float SwiftSpeed { get { return Up(SwiftSpeed0); } }
        public static float FuriousSpeed { get { return Up(FuriousSpeed0); } }
        public static float KeenSight { get { return Up(KeenSight0); } }
        /// <summary>Never below half.</summary>
        public static float ArmoredTaken { get { return Mathf.Max(0.5f, Down(ArmoredTaken0)); } }
        public static float ArmoredSlow { get { return Down(ArmoredSlow0); } }
        /// <summary>Never below a quarter.</summary>
        public static float ElementGuard { get { return Mathf.Max(0.25f, Down(ElementGuard0)); } }
        public static float SteadfastStagger { get { return Down(SteadfastStagger0); } }
        /// <summary>A stronger pull lowers the cap.</summary>
        public static float UnbreakableCap { get { return Mathf.Clamp(UnbreakableCap0 / Mathf.Max(0.1f, Pull), 0.1f, 1f); } }
        public static float WardedShare { get { return Part(WardedShare0, 0.9f); } }
        /// <summary>
        /// Capped at 0.2, so Hardy never mends more than a fifth of maximum health per second.
        /// </summary>
        public static float HardyPerSecond { get { return Part(HardyPerSecond0, 0.2f); } }
        public static float ElementShare { get { return Part(ElementShare0, 0.8f); } }
        public static float GreedyLeech { get { return Part(GreedyLeech0, 0.9f); } }
        /// <summary>
        /// Clamped to 0 to 95 rather than to a fraction, so this is a flat armour amount.
        /// </summary>
        public static float PiercingArmor { get { return Mathf.Clamp(PiercingArmor0 * Pull, 0f, 95f); } }
        public static float PiercingResist { get { return Part(PiercingResist0, 0.8f); } }

        /// <summary>
        /// Linear search by exact bit. Combined sets find nothing, so IdOf, NameOf and HintOf
        /// return null for them.
        /// </summary>
        static Face Of(Mod bit) { foreach (Face f in faces) if (f.Bit == bit) return f; return null; }
        public static string IdOf(Mod bit) { Face f = Of(bit); return f == null ? null : f.Id; }
        public static string NameOf(Mod bit) { Face f = Of(bit); return f == null ? null : f.Shown; }
        public static string HintOf(Mod bit) { Face f = Of(bit); return f == null ? null : f.Hint; }

        /// <summary>
        /// Unknown bits count as Common, so they are never limited.
        /// </summary>
        public static ModGroup GroupOf(Mod bit)
        {
            Face f = Of(bit);
            return f != null ? f.Group : ModGroup.Common;
        }

        /// <summary>One mod's id, text, group and the icon to use when it has none of its own.</summary>
        sealed class Face
        {
            /// <summary>
            /// Must be a single Mod bit, since lookups compare it for equality.
            /// </summary>
            public Mod Bit;
            /// <summary>
            /// Lowercase key used for silencing, parsing and localisation keys, and as the icon
            /// suffix. It may differ from the enum name, as haunting does for Spectral.
            /// </summary>
            public string Id;
            /// <summary>
            /// Fallback text when localisation has no entry for the mod.
            /// </summary>
            public string Title;
            public string About;
            public ModGroup Group;
            public string Spare;

            /// <summary>
            /// Looked up on each read, so a change of language shows on the next call.
            /// </summary>
            public string Shown { get { return L.Id("mod." + Id, Title); } }
            public string Hint { get { return Wiki.Live(L.Id("mod." + Id + ".about", About)); } }
        }

        /// <summary>
        /// Order matters: it sets which mods are dropped first as the last rows, which mod comes
        /// last in a name, and which mod a typed prefix matches. Rows without a Group are Common.
        /// </summary>
        static readonly Face[] faces = new Face[]
        {
            new Face{ Bit=Mod.Swift, Id="swift", Title="Swift", About="Moves half again as fast." },
            new Face{ Bit=Mod.Furious, Id="furious", Title="Furious", About="Strikes a third more often." },
            new Face{ Bit=Mod.Armored, Id="armored", Title="Armored", About="Takes a third less physical damage, and moves slower for it." },
            new Face{ Bit=Mod.Warded, Group=ModGroup.Shell, Id="warded", Title="Warded", About="Carries a rune ward over its health." },
            new Face{ Bit=Mod.Hardy, Id="hardy", Title="Hardy", About="Knits itself back together while nobody strikes it." },
            new Face{ Bit=Mod.Burning, Id="burning", Title="Burning", About="Part of its blow is fire, and fire hurts it half as much." },
            new Face{ Bit=Mod.Chilling, Id="chilling", Title="Chilling", About="Part of its blow is frost, and frost hurts it half as much." },
            new Face{ Bit=Mod.Shocking, Id="shocking", Title="Shocking", About="Part of its blow is lightning, and lightning hurts it half as much." },
            new Face{ Bit=Mod.Venomous, Id="venomous", Title="Venomous", About="Part of its blow is poison, and poison hurts it half as much." },
            new Face{ Bit=Mod.Spectral, Id="haunting", Title="Haunting", About="Part of its blow is spirit, and spirit hurts it half as much.", Spare="unseen" },
            new Face{ Bit=Mod.Greedy, Id="greedy", Title="Vampire", About="Drinks a fifth of the harm it deals, whatever the kind of damage." },
            new Face{ Bit=Mod.Keen, Id="keen", Title="Keen", About="Sees twice as far and calls its neighbours." },
            new Face{ Bit=Mod.Steadfast, Id="steadfast", Title="Steadfast", About="Staggers three times slower." },
            new Face{ Bit=Mod.Piercing, Id="piercing", Title="Piercing", About="Ignores half of armour and resistance." },
            new Face{ Bit=Mod.Unbreakable, Id="unbreakable", Title="Unbreakable", About="No single blow takes more than a fifth of its maximum health." },
            new Face{ Bit=Mod.Headsman, Id="headsman", Title="Headsman", About="Strikes the badly wounded far harder." },
            new Face{ Bit=Mod.Blast, Group=ModGroup.Summon, Id="blast", Title="Blast", About="Bursts where it fell. The ground shows where." },
            new Face{ Bit=Mod.Rotten, Group=ModGroup.Summon, Id="rotten", Title="Rotten", About="Leaves a poison pool behind it." },
            new Face{ Bit=Mod.Reeking, Group=ModGroup.Aura, Id="reeking", Title="Reeking", About="Carries a cloud of poison with it." },
            new Face{ Bit=Mod.Blink, Id="blink", Title="Blink", About="Gathers itself for half a breath, then steps behind you." },
            new Face{ Bit=Mod.Mirror, Group=ModGroup.Shell, Id="mirror", Title="Mirror", About="During its rune barrier, reflects {mirror.share} of ranged hit damage without preventing the hit." },
            new Face{ Bit=Mod.Runecarver, Group=ModGroup.Summon, Id="runecarver", Title="Runecarver", About="Carves a rune under your feet. Step off it." },
            new Face{ Bit=Mod.Bound, Group=ModGroup.Aura, Id="bound", Title="Bound", About="Shares its wounds with a neighbour through a rune thread." },
            new Face{ Bit=Mod.Heir, Group=ModGroup.Aura, Id="heir", Title="Heir", About="Its rune outlives it and passes to a neighbour." },
            new Face{ Bit=Mod.Leader, Group=ModGroup.Summon, Id="leader", Title="Leader", About="Keeps lesser minions of its land around it. They are faster near it, lost without it, and worth nothing." },
            new Face{ Bit=Mod.Splitting, Group=ModGroup.Summon, Id="splitting", Title="Splitting", About="Falls apart into two lesser halves." },
            new Face{ Bit=Mod.Charger, Id="charger", Title="Charger", About="Rushes at you twice as fast until it swings.", Spare="swift" },
            new Face{ Bit=Mod.Volley, Id="volley", Title="Volley", About="Looses extra shots in a fan.", Spare="piercing" },
            new Face{ Bit=Mod.Ricochet, Id="ricochet", Title="Ricochet", About="Its shots jump from whatever they strike to the next target.", Spare="piercing" },
            new Face{ Bit=Mod.Detonating, Group=ModGroup.Summon, Id="detonating", Title="Detonating", About="Its shots burst against any surface.", Spare="blast" },
            new Face{ Bit=Mod.Totemic, Group=ModGroup.Shell, Id="totemic", Title="Totemic", About="Raises four totems around it, some near, some far. Its blue shell holds until all four are broken, and while it holds it does not stray far from them.", Spare="warded" },
            new Face{ Bit=Mod.Unseen, Group=ModGroup.Shell, Id="unseen", Title="Unseen", About="Fades to a faint silhouette, again and again.", Spare="blink" },
            new Face{ Bit=Mod.Backstabber, Id="backstabber", Title="Backstabber", About="Strikes twice as hard from behind.", Spare="blink" },
            new Face{ Bit=Mod.Critical, Id="critical", Title="Critical", About="Often lands critical blows, and they cut deep.", Spare="furious" },
            new Face{ Bit=Mod.Curser, Group=ModGroup.Aura, Id="curser", Title="Curser", About="Lays random curses on every foe around it. Its element bends the curses.", Spare="runecarver" },
            new Face{ Bit=Mod.Leaper, Id="leaper", Title="Leaper", About="Leaps high and lands on you. The ground shows where.", Spare="charger" },
            new Face{ Bit=Mod.Magmatic, Group=ModGroup.Shell, Id="magmatic", Title="Magmatic", About="A magma shell swallows most damage, swells, then bursts it back around itself.", Spare="burning" },
            new Face{ Bit=Mod.Quickened, Id="quickened", Title="Quickened", About="All its attacks, effects and modifiers come back sooner.", Spare="furious" },
            new Face{ Bit=Mod.Deathward, Group=ModGroup.Aura, Id="deathward", Title="Deathward", About="Links up to {deathward.links} creatures near it, and new ones in place of the lost only {deathward.relink} s after it last linked. While it lives, they cannot fall more than 15% of health below the healthiest of them.", Spare="bound" },
            new Face{ Bit=Mod.Warcaller, Group=ModGroup.Aura, Id="warcaller", Title="Warcaller", About="Its aura makes it and its allies strike harder.", Spare="leader" },
            new Face{ Bit=Mod.Windcaller, Group=ModGroup.Aura, Id="windcaller", Title="Windcaller", About="Its aura makes it and its allies move and strike faster.", Spare="leader" },
            new Face{ Bit=Mod.Bloodcaller, Group=ModGroup.Aura, Id="bloodcaller", Title="Bloodcaller", About="Its aura gives it and its allies critical blows.", Spare="leader" },
            new Face{ Bit=Mod.Stonecaller, Group=ModGroup.Aura, Id="stonecaller", Title="Stonecaller", About="Its aura makes it and its allies take less damage.", Spare="leader" },
            new Face{ Bit=Mod.SoulEater, Group=ModGroup.Aura, Id="souleater", Title="Soul Eater", About="Devours the creatures that die near it, growing stronger with each one.", Spare="greedy" },
            new Face{ Bit=Mod.Sunderer, Id="sunderer", Title="Sunderer", About="Its blows crush your armour. Keep out of its reach and the armour recovers.", Spare="piercing" },
            new Face{ Bit=Mod.Rootcaller, Group=ModGroup.Summon, Id="rootcaller", Title="Rootcaller", About="Roots stand around it and burst up under its foes. The ground warns you first. They are worth nothing.", Spare="runecarver" },
            new Face{ Bit=Mod.Glutton, Id="glutton", Title="Glutton", About="Its blows take a meal you have eaten, and the meal's strength goes with it. A block or a dodge keeps it.", Spare="greedy" },
            new Face{ Bit=Mod.Gravitic, Id="gravitic", Title="Gravitic", About="Gathers itself, then drags every foe within {gravitic.reach} m towards itself for a moment. The ground warns you first; running against it, a dodge or a dash resist the drag.", Spare="charger" },
            new Face{ Bit=Mod.Voidcaller, Group=ModGroup.Summon, Id="voidcaller", Title="Voidcaller", About="Opens black holes under its foes for {voidcaller.lasts} s. The nearer the centre, the stronger the pull; at the heart only a dodge or a dash gets you out. The ground warns you first.", Spare="runecarver" },
            new Face{ Bit=Mod.Tarred, Group=ModGroup.Summon, Id="tarred", Title="Tarred", About="Leaves tar behind it: in the tar you are slower and cannot run. Fire sets the tar alight, and burning tar burns whoever stands in it - the creature too.", Spare="rotten" },
            new Face{ Bit=Mod.Rimewalker, Group=ModGroup.Summon, Id="rimewalker", Title="Rimewalker", About="The ground under it turns to ice: you slide on it, and turn and dodge worse. Fire melts the ice.", Spare="chilling" },
            new Face{ Bit=Mod.Shieldwall, Id="shieldwall", Title="Shieldwall", About="Holds its shield up and blocks ordinary blows from the front. A blow from the side or from behind goes past the shield; a heavy blow breaks its guard, and then it is {shieldwall.open} s without the shield.", Spare="armored" },
            new Face{ Bit=Mod.Revenant, Group=ModGroup.Summon, Id="revenant", Title="Revenant", About="A gravestone stands where it fell and charges for {revenant.charge} s, then it rises once with {revenant.health} of its health. Break the gravestone and it stays dead. Its reward comes with its last death.", Spare="heir" },
            new Face{ Bit=Mod.Huntsman, Group=ModGroup.Aura, Id="huntsman", Title="Huntsman", About="Marks the nearest of you: it and its allies strike the marked one {huntsman.more} harder, and its allies come for them. A dodge shakes the mark off; the next comes {huntsman.every} s later.", Spare="keen" },
            new Face{ Bit=Mod.Warbanner, Group=ModGroup.Summon, Id="warbanner", Title="Warbanner", About="Plants a banner. While it stands, it and its allies near the banner do not flee and mend their wounds. The banner can be broken.", Spare="leader" },
        };

        /// <summary>Applies the carried mods to the creature's speeds, sight and attack rate,
        /// heals Hardy creatures and shows the Reeking cloud.</summary>
        public partial class Worn : MonoBehaviour
        {
            /// <summary>
            /// Set by Ensure, or found in Awake. Every method here assumes it points to the
            /// creature this component sits on.
            /// </summary>
            Character owner;
            /// <summary>
            /// The set last applied. Reapply compares it with On to skip work when nothing changed.
            /// </summary>
            Mod worn;
            /// <summary>
            /// Time of the next half-second sync.
            /// </summary>
            float nextLook;
            /// <summary>
            /// Time of the last hit, set by Hurt. Hardy healing waits on it.
            /// </summary>
            float hurtAt;
            float baseRun;
            float baseWalk;
            float baseSpeed;
            float baseSight;
            float baseInterval;
            /// <summary>
            /// Becomes true after the first Measure, so base values are captured only once.
            /// </summary>
            bool measured;
            /// <summary>
            /// The Reeking ground aura this component created, or null.
            /// </summary>
            GroundTelegraph cloud;

            public static Worn Ensure(Character c)
            {
                if (c == null) return null;
                // Reuses an existing component, so a creature never carries two.
                Worn w = c.gameObject.GetComponent<Worn>();
                if (w == null)
                {
                    w = c.gameObject.AddComponent<Worn>();
                    // AddComponent runs Awake before this assignment, and Awake has already found
                    // the Character, so this repeats a value Awake already found.
                    w.owner = c;
                }
                return w;
            }

            void Awake()
            {
                if (owner == null) owner = GetComponent<Character>();
            }

            void Update()
            {
                if (Time.time >= nextLook)
                {
                    // The heavier syncing runs twice a second, not every frame.
                    nextLook = Time.time + 0.5f;
                    RarityRoll.Sync(owner);
                    FollowLevel();
                    Reapply();
                    Cloud();
                    // Aura decals are refreshed with the set Reapply has just applied.
                    AuraDecals.Holder.Sync(owner, worn);
                    RarityMods4.Strikes.Look(owner);
                }

                if ((worn & Mod.Hardy) == 0 || owner == null || owner.IsDead()) return;
                // Only mends after four seconds without being hurt.
                if (Time.time - hurtAt < 4f) return;
                ZNetView nv = owner.m_nview;
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                // Heal scales with frame time. For example, max health 1000 with HardyPerSecond
                // 0.02 mends about 20 a second.
                float heal = owner.GetMaxHealth() * HardyPerSecond * Time.deltaTime;
                // When Strikes.Knit returns true, the plain heal is skipped for this frame.
                if (RarityMods4.Strikes.Knit(owner, heal)) return;
                // Only the owner heals, so one client does the mending and the health change does
                // not happen once per client.
                if (owner.GetHealth() < owner.GetMaxHealth()) owner.Heal(heal, false);
            }

            /// <summary>
            /// Called from the damage prefix, and restarts the four-second wait before mending.
            /// </summary>
            public void Hurt() { hurtAt = Time.time; }

            void Cloud()
            {
                // A cloud following some other creature is forgotten, not faded, because it is not
                // this component's to remove.
                if (cloud != null && cloud.Follows != owner) cloud = null;
                // The cloud shows only for a living, wild Reeking creature when aura radii are
                // shown, the creature is not cloaked, and the client is not headless.
                bool show = (worn & Mod.Reeking) != 0 && owner != null && !owner.IsDead() && !owner.IsTamed()
                    && CreatureRarity.Working && !Env.Headless && RarityMods3.ShowAuraRadius && !RarityMods3.Cloaked.Contains(owner);
                if (show && cloud == null)
                {
                    cloud = GroundTelegraph.Aura(owner, RarityMods2.ReekReach, DangerTheme.Poison, GlowKind.Area);
                    return;
                }
                if (!show && cloud != null)
                {
                    cloud.FadeOut();
                    cloud = null;
                    return;
                }
                // When the reach setting changes, the cloud is faded and a new one is made at the
                // new radius, because the radius of an existing one is not changed here.
                if (show && cloud != null && Mathf.Abs(cloud.Radius - RarityMods2.ReekReach) > 0.01f)
                {
                    cloud.FadeOut();
                    cloud = GroundTelegraph.Aura(owner, RarityMods2.ReekReach, DangerTheme.Poison, GlowKind.Area);
                }
            }

            void OnDestroy()
            {
                // Fades the cloud only if it still follows this creature.
                if (cloud != null && cloud.Follows == owner) cloud.FadeOut();
                cloud = null;
            }

            /// <summary>Clients that do not own the creature take its level from the ZDO.</summary>
            void FollowLevel()
            {
                ZNetView nv = owner != null ? owner.m_nview : null;
                // The owner keeps its own level, and players are left alone.
                if (nv == null || !nv.IsValid() || nv.IsOwner() || owner is Player) return;
                int level = nv.GetZDO().GetInt(ZDOVars.s_level, 1);
                // Values below 1 are ignored, so a missing or bad ZDO entry never lowers the
                // level.
                if (level >= 1 && level != owner.m_level) owner.m_level = level;
            }

            public void Reapply()
            {
                if (owner == null) return;
                Mod now = On(owner);
                // Skips the work when the set is unchanged. The first call always runs because
                // measured starts false.
                if (now == worn && measured) return;
                Measure();
                worn = now;

                // Each time, every value is rebuilt from the base numbers rather than from the
                // current ones, so effects never compound. For example, base run 7 with Swift 1.5
                // and Armored 0.8 gives 8.4.
                float speed = 1f;
                if ((worn & Mod.Swift) != 0) speed *= SwiftSpeed;
                if ((worn & Mod.Armored) != 0) speed *= ArmoredSlow;
                owner.m_speed = baseSpeed * speed;
                owner.m_walkSpeed = baseWalk * speed;
                owner.m_runSpeed = baseRun * speed;

                BaseAI ai = owner.GetComponent<BaseAI>();
                // A creature without Keen gets back its base sight, so losing the mod undoes it.
                if (ai != null) ai.m_viewRange = baseSight * ((worn & Mod.Keen) != 0 ? KeenSight : 1f);
                MonsterAI monster = ai as MonsterAI;
                if (monster != null)
                    monster.m_minAttackInterval = baseInterval / ((worn & Mod.Quickened) != 0 ? RarityMods3.QuickRate : 1f);

                // These mods need the Presence component. It is ensured and never removed here.
                if ((worn & (Mod.Leader | Mod.Totemic | Mod.Unseen | Mod.Curser | Mod.Leaper | Mod.Magmatic | Mod.Deathward
                    | Mod.Warcaller | Mod.Windcaller | Mod.Bloodcaller | Mod.Stonecaller | Mod.SoulEater | Mod.Rootcaller
                    | Mod.Gravitic | Mod.Voidcaller)) != 0)
                    RarityMods3.Presence.Ensure(owner);
                // Called on every change, including a change to an empty set.
                RarityMods4.Packs.Wear(owner, worn);
                if ((worn & (Mod.Tarred | Mod.Rimewalker | Mod.Shieldwall | Mod.Revenant | Mod.Huntsman | Mod.Warbanner)) != 0)
                    RarityMods4.Fresh.Bearer.Ensure(owner);
            }

            /// <summary>Remembers the creature's own numbers once, before any mod changes them.</summary>
            void Measure()
            {
                // Runs once. Every later Reapply scales from these first readings.
                if (measured) return;
                measured = true;
                baseSpeed = owner.m_speed;
                baseWalk = owner.m_walkSpeed;
                baseRun = owner.m_runSpeed;
                BaseAI ai = owner.GetComponent<BaseAI>();
                // Zero when there is no AI. Those values are never applied to anything.
                baseSight = ai != null ? ai.m_viewRange : 0f;
                MonsterAI monster = ai as MonsterAI;
                baseInterval = monster != null ? monster.m_minAttackInterval : 0f;
            }
        }

        /// <summary>Element, leech, armour, element guard and the Unbreakable cap on each hit.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Character_RPC_Damage_Mods
        {
            /// <summary>
            /// Low priority makes this run after prefixes of normal priority. This prefix scales
            /// the hit damage that reaches it.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Prefix(Character __instance, HitData hit)
            {
                // A hit that IncomingHit marks as avoided is left alone.
                if (__instance == null || hit == null || IncomingHit.Avoided) return;
                ZNetView nv = __instance.m_nview;
                // Only the owner of the creature being hit changes the hit, so the changes are
                // applied once.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

                Character attacker = hit.GetAttacker();
                // Only creatures' mods change their hits. Players are skipped even when they have
                // a stored set.
                Mod theirs = attacker != null && !(attacker is Player) ? On(attacker) : Mod.None;
                if (theirs != Mod.None)
                {
                    Mod element = ElementOn(theirs);
                    // The attacker's element takes part of the hit first, and the target's element
                    // guard below then applies to the converted part.
                    if (element != Mod.None) Convert(hit, element);
                    if ((theirs & Mod.Greedy) != 0)
                    {
                        // The leech uses the hit after conversion, which keeps the total, and
                        // before the target's armour, guard or cap. It is based on the damage
                        // dealt, not the damage taken.
                        float leech = Combat(hit) * GreedyLeech;
                        if (leech > 0f && !attacker.IsDead()) attacker.Heal(leech, false);
                    }
                }

                Mod mine = On(__instance);
                if (mine == Mod.None) return;

                if ((mine & Mod.Armored) != 0)
                {
                    // Only the physical kinds and generic damage are reduced. Elemental damage
                    // passes through unchanged.
                    hit.m_damage.m_blunt *= ArmoredTaken;
                    hit.m_damage.m_slash *= ArmoredTaken;
                    hit.m_damage.m_pierce *= ArmoredTaken;
                    hit.m_damage.m_damage *= ArmoredTaken;
                }

                Mod own = ElementOn(mine);
                // Cuts only the target's own element, after the attacker's conversion has added to
                // it.
                if (own == Mod.Burning) hit.m_damage.m_fire *= ElementGuard;
                else if (own == Mod.Chilling) hit.m_damage.m_frost *= ElementGuard;
                else if (own == Mod.Shocking) hit.m_damage.m_lightning *= ElementGuard;
                else if (own == Mod.Venomous) hit.m_damage.m_poison *= ElementGuard;
                else if (own == Mod.Spectral) hit.m_damage.m_spirit *= ElementGuard;

                if ((mine & Mod.Unbreakable) != 0)
                {
                    // Checked last, so the cap applies after armour and guard. For example, max
                    // health 500 and cap 0.2 give 100, so a hit of 250 is scaled by 0.4.
                    float cap = __instance.GetMaxHealth() * UnbreakableCap;
                    float total = Combat(hit);
                    if (total > cap && total > 0f)
                    {
                        hit.m_damage.Modify(cap / total);
                        if (RarityFusion.Has(__instance, RarityFusion.Fuse.Colossus)) RarityMods4.Strikes.Rebound(__instance, hit);
                    }
                }

                // Restarts the Hardy wait for creatures carrying any mod, adding Worn if it is
                // missing.
                Worn.Ensure(__instance)?.Hurt();
            }
        }

        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        static class Character_AddStaggerDamage_Mods
        {
            static void Prefix(Character __instance, ref float damage)
            {
                // Scales incoming stagger damage before the game adds it. A value below 1 makes
                // the creature take longer to stagger.
                if (Has(__instance, Mod.Steadfast)) damage = damage * SteadfastStagger;
            }
        }

        /// <summary>Speeds up a creature's attack animation once per attack, remembering the speed it set.</summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        static class CharacterAnimEvent_Speed_Mods
        {
            static void Prefix(Character ___m_character, Animator ___m_animator)
            {
                if (___m_character == null || ___m_animator == null || ___m_character is Player) return;
                // Only during an attack, and only when the animator is running. A paused animator
                // is left paused.
                if (!___m_character.InAttack() || ___m_animator.speed <= 0.001f) return;

                // Furious and the speed-ups from other systems multiply together. If the product
                // is 1 or less, nothing changes, so this never slows an attack.
                float rate = (Has(___m_character, Mod.Furious) ? FuriousSpeed : 1f)
                    * RarityMods3.AttackRate(___m_character)
                    * BlightPacts.AttackRate(___m_character)
                    * RarityMods4.Strikes.FrenzyRate(___m_character);
                if (rate <= 1f) return;

                Animator anim = ___m_animator;
                StrongBox<float> set;
                // If the speed still equals the value set last time, it is already sped up.
                // Multiplying again would compound every frame. For example, speed 1 with a rate
                // of 1.33 becomes 1.33 and then stays there.
                if (furiousSet.TryGetValue(anim, out set) && Mathf.Abs(anim.speed - set.Value) < 0.0001f) return;
                anim.speed *= rate;
                furiousSet.Remove(anim);
                // The new speed is recorded so the next frame finds it. When the game resets the
                // speed, the values no longer match and the next frame applies the rate again.
                furiousSet.Add(anim, new StrongBox<float>(anim.speed));
            }
        }
    }
}
