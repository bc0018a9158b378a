/*
 * Models shrine offers as bonus/hazard pairs with a text form, tallies the chosen pairs in a
 * Ledger, and builds new offers from that tally. Make filters candidates through BonusAllowed and
 * HazardAllowed against the ledger. It then matches each bonus's Value to a hazard's Risk under a
 * tolerance that widens. Check applies the caps to a finished list and names the first breach.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>One offer: a gift, a tax, and an optional parameter.</summary>
    public sealed class Deal
    {
        public Bonus Bonus;
        public Hazard Hazard;
        public string Param = "";

        /// <summary>
        /// Bonus index, hazard index, then Param if it is non-empty, joined by '.'. For example,
        /// Bonus 2, Hazard 5 and Param "x" give "2.5.x". Param must hold no '.' or ';', since
        /// Decode keeps only the third part and List splits on ';'.
        /// </summary>
        public string Encode() => ((int)Bonus) + "." + ((int)Hazard) + (Param.Length > 0 ? "." + Param : "");

        public static Deal Decode(string s)
        {
            string[] p = s.Split('.');
            if (p.Length < 2) return null;
            if (!int.TryParse(p[0], out int b) || !int.TryParse(p[1], out int h)) return null;
            // Indices outside the definition tables return null, not an undefined enum value.
            if (b < 0 || b >= HallsDefs.Bonuses.Length || h < 0 || h >= HallsDefs.Hazards.Length) return null;
            return new Deal { Bonus = (Bonus)b, Hazard = (Hazard)h, Param = p.Length > 2 ? p[2] : "" };
        }

        public static List<Deal> List(string s)
        {
            var l = new List<Deal>();
            if (string.IsNullOrEmpty(s)) return l;
            // Empty entries and entries that Decode rejects are dropped, so a partly bad string
            // still yields its good deals.
            foreach (string one in s.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Deal d = Decode(one);
                if (d != null) l.Add(d);
            }
            return l;
        }

        public static string Join(IEnumerable<Deal> l) => string.Join(";", l.Select(d => d.Encode()));
    }

    /// <summary>Everything chosen so far, tallied per bonus, hazard and rune.</summary>
    public sealed class Ledger
    {
        public readonly int[] BonusStacks = new int[HallsDefs.Bonuses.Length];
        public readonly int[] HazardStacks = new int[HallsDefs.Hazards.Length];
        public readonly Dictionary<string, int> Runes = new Dictionary<string, int>();

        public Ledger(IEnumerable<Deal> deals)
        {
            foreach (Deal d in deals)
            {
                BonusStacks[(int)d.Bonus]++;
                HazardStacks[(int)d.Hazard]++;
                // Runes are counted only for CarverGift deals that carry a Param, keyed by that
                // text.
                if (d.Bonus == Bonus.CarverGift && d.Param.Length > 0)
                {
                    Runes.TryGetValue(d.Param, out int c);
                    Runes[d.Param] = c + 1;
                }
            }
        }

        public float Get(Bonus b)
        {
            BonusDef d = HallsDefs.Of(b);
            float v = BonusStacks[(int)b] * d.PerNow;
            // Chance bonuses are capped at 1, that is 100%.
            return d.Chance ? Mathf.Min(1f, v) : v;
        }

        public int Count(Bonus b) => BonusStacks[(int)b];
        public int Count(Hazard h) => HazardStacks[(int)h];
        public float Get(Hazard h) => HazardStacks[(int)h] * HallsDefs.Of(h).Per;
        /// <summary>
        /// Tier stops at 2 however many stacks are held.
        /// </summary>
        public int Tier(Hazard h) => Mathf.Min(2, HazardStacks[(int)h]);

        public int FloorKinds => HallsDefs.Hazards.Count(d => d.Floor && HazardStacks[(int)d.Id] > 0);
    }

    /// <summary>What the shrine is allowed to offer: up to three deals, never past the caps, never more
    /// than three kinds of floor hazard, never a chance bonus past 100%.</summary>
    public static class Offers
    {
        public sealed class Ctx
        {
            public Route Route;
            public int Node;
            public Theme Theme;
            public bool Uniques, Maps;
            public string Rune;
            public int Level;
            public bool Gear = true, Ore = true;
            public List<Deal> Chosen = new List<Deal>();
        }

        static List<Trial> RewardRoomsAhead(Ctx c)
        {
            List<Trial> rooms = c.Route.Ahead(c.Node).Select(n => n.Trial).Where(t => HallsDefs.IsRewardRoom(t)).ToList();
            rooms.Add(Trial.Treasury);
            return rooms;
        }

        public static bool BonusAllowed(Bonus b, Ctx c, Ledger led)
        {
            BonusDef d = HallsDefs.Of(b);
            int n = led.Count(b);
            if (n >= d.Max) return false;
            // The 1.0001 margin absorbs float rounding. With PerNow 0.25, a fourth stack totals
            // 1.0 and passes, while a fifth totals 1.25 and fails.
            if (d.Chance && (n + 1) * d.PerNow > 1.0001f) return false;
            if (!d.Promise) return false;
            // These four key bonuses are never offered here, whatever their definitions allow.
            if (b == Bonus.KeyPerRoom || b == Bonus.EliteKeys || b == Bonus.KeyBronzeUp || b == Bonus.KeySilverUp) return false;
            return HallsBoons.Allowed(b, c, led);
        }

        public static bool HazardAllowed(Hazard h, Ledger led)
        {
            HazardDef d = HallsDefs.Of(h);
            int n = led.Count(h);
            if (n >= d.Max) return false;
            // Only a floor hazard not yet held counts as a new kind. Once three kinds are held,
            // new kinds are refused, but held ones may still stack.
            if (d.Floor && n == 0 && led.FloorKinds >= 3) return false;
            foreach (Hazard[] bad in Forbidden)
                if (bad.Contains(h) && bad.All(x => x == h || led.Count(x) > 0)) return false;
            return true;
        }

        static readonly Hazard[][] Forbidden =
        {
            new[] { Hazard.RotGround, Hazard.VaultWrath, Hazard.StormRunes },
            new[] { Hazard.WinterBreath, Hazard.ChasingFire },
        };

        public static int Risk(Hazard h, Ledger led)
        {
            HazardDef d = HallsDefs.Of(h);
            // A floor hazard that is already held counts one point riskier.
            return d.Risk + (d.Floor && led.Count(h) > 0 ? 1 : 0);
        }

        /// <summary>Value and risk may differ by at most slack, and a bonus worth 3 or more never
        /// comes with a risk under 2.</summary>
        static bool Pair(int value, int risk, int slack) => Mathf.Abs(value - risk) <= slack && !(value >= 3 && risk < 2);

        public static List<Deal> Make(Ctx c, System.Random rng)
        {
            var led = new Ledger(c.Chosen);
            // The sort key is stacks * 2 plus a random value under 3. Fresh bonuses tend to come
            // first, yet a bonus with one stack can still outrank an unstacked one.
            var bonuses = HallsDefs.Bonuses.Where(b => BonusAllowed(b.Id, c, led)).Select(b => b.Id).OrderBy(b => led.Count(b) * 2 + rng.NextDouble() * 3).ToList();
            var hazards = HallsDefs.Hazards.Where(h => HazardAllowed(h.Id, led)).Select(h => h.Id).OrderBy(_ => rng.Next()).ToList();
            var offers = new List<Deal>();
            // The tolerance widens from 1 to 3 only while there are fewer than three offers. Each
            // bonus and each hazard is used at most once across these passes.
            for (int slack = 1; slack <= 3 && offers.Count < 3; slack++)
                foreach (Bonus b in bonuses)
                {
                    if (offers.Count >= 3) break;
                    if (offers.Any(o => o.Bonus == b)) continue;
                    int v = HallsDefs.Of(b).Value;
                    var pick = hazards.Where(h => !offers.Any(o => o.Hazard == h) && Pair(v, Risk(h, led), slack)).ToList();
                    if (pick.Count > 0)
                        offers.Add(new Deal { Bonus = b, Hazard = pick[rng.Next(pick.Count)], Param = HallsBoons.ParamFor(b, c, rng) });
                }
            // Fallback pass: any unused bonus gets a random hazard, ignoring Pair and hazard
            // reuse. Fewer than three deals can still result when few bonuses are allowed or no
            // hazard is.
            foreach (Bonus b in bonuses)
            {
                if (offers.Count >= 3) break;
                if (!offers.Any(o => o.Bonus == b) && hazards.Count > 0)
                    offers.Add(new Deal { Bonus = b, Hazard = hazards[rng.Next(hazards.Count)], Param = HallsBoons.ParamFor(b, c, rng) });
            }
            return offers;
        }

        /// <summary>What can go wrong with someone's offering. null if nothing.</summary>
        public static string Check(List<Deal> chosen)
        {
            // Tests caps, the chance limit, the three-floor-kind limit and complete forbidden
            // sets, in that order, and returns the message for the first hit.
            var led = new Ledger(chosen);
            foreach (BonusDef d in HallsDefs.Bonuses)
            {
                if (led.Count(d.Id) > d.Max) return "bonus " + d.Id + " x" + led.Count(d.Id);
                if (d.Chance && led.Count(d.Id) * d.PerNow > 1.0001f) return "chance over 100%: " + d.Id;
            }
            foreach (HazardDef d in HallsDefs.Hazards)
                if (led.Count(d.Id) > d.Max) return "hazard " + d.Id + " x" + led.Count(d.Id);
            if (led.FloorKinds > 3) return "floor hazards " + led.FloorKinds;
            foreach (Hazard[] bad in Forbidden)
                if (bad.All(h => led.Count(h) > 0)) return "forbidden together: " + string.Join("+", bad);
            return null;
        }
    }
}
