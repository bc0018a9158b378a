/*
 * Builds the rich-text strings that the halls encounter shows to players: bonus and hazard
 * figures, keeper deal cards, the list of active deals, hover text for each kind of prop, and
 * centre-screen messages. Most sentences come from L.Id with a localization key and an English
 * fallback, and C wraps them in colour tags. BonusText and HazardText multiply a Ledger's stack
 * count by per-stack values from HallsDefs, and DealCard and ActiveDeals put those results
 * together. PropHover reads live run state (gates, seals, votes, vault keys, and altar player ids
 * in the run's Z store) to choose a status line. Message turns short keys, with an optional
 * ":arg", into sentences, and Say shows them and records the last key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    // Interface text. Every sentence goes through the localizer with its own
    // key and an English fallback.
    public static class HallsUI
    {
        /// <summary>
        /// Palette used across the file: Good for favourable lines such as bonuses and opened or
        /// lit states, Bad for hazards and warnings, Muted for notes and hints, Ink for neutral
        /// details, and Gold for titles and vote lists.
        /// </summary>
        static readonly Color Good = new Color32(183, 205, 139, 255), Bad = new Color32(224, 160, 96, 255),
            Ink = new Color32(233, 218, 189, 255), Muted = new Color32(161, 156, 136, 255), Gold = new Color32(229, 197, 129, 255);

        /// <summary>
        /// ToHtmlStringRGB returns six hex digits with no alpha and no leading "#", so the "#" is
        /// added here to make a rich-text colour value.
        /// </summary>
        static string Hex(Color c) { return "#" + ColorUtility.ToHtmlStringRGB(c); }
        /// <summary>
        /// Wraps s in a Unity rich-text colour tag. s is not escaped, so any tags already inside it
        /// pass through and nest.
        /// </summary>
        static string C(Color c, string s) { return "<color=" + Hex(c) + ">" + s + "</color>"; }

        /// <summary>
        /// Resolves an item prefab name to the localized display name of its ItemDrop. If the
        /// lookup returns nothing, or the object has no ItemDrop, the prefab string is returned as
        /// it was given.
        /// </summary>
        public static string RuneName(string prefab)
        {
            var go = Loot.LootDrops.ItemPrefab(prefab);
            var item = go != null ? go.GetComponent<ItemDrop>() : null;
            return item != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : prefab;
        }

        // The rule's text comes from the boons table (HallsBoons) with the
        // amount filled in as a figure.
        public static string BonusText(Bonus b, Ledger led, string param = null, int extraStacks = 0)
        {
            // The effect scales with stacks. extraStacks lets a card preview the total after one
            // more deal: with 2 stacks, extraStacks 1 and PerNow 0.1, raw is 0.3.
            var d = HallsDefs.Of(b);
            float raw = (led.Count(b) + extraStacks) * d.PerNow;
            // Chance bonuses are capped at 1 so the text never passes 100%. Other bonuses keep the
            // raw figure.
            float v = d.Chance ? Mathf.Min(1f, raw) : raw;
            // Currency boons take their amount from HallsBoons.Amount instead of raw. A null param
            // becomes "", so both the amount lookup and RuneName get a string.
            if (HallsBoons.IsCurrency(d.Id))
            {
                string p = param ?? "";
                return string.Format(L.Id("enc.halls.bonus." + d.Key + ".text", d.Text),
                    HallsBoons.Amount(p, d.Id, led.Count(b) + extraStacks), RuneName(p));
            }
            // Shows a percentage for chances and for per-stack values below 1. Otherwise it shows
            // a rounded integer in invariant culture. Example: PerNow 5 with 3 stacks gives "15",
            // and PerNow 0.25 with 2 stacks gives Pct(0.5).
            string val = d.Chance || d.PerNow < 1f ? HallsDefs.Pct(v) : Mathf.RoundToInt(v).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The item named in the text is the explicit param, else the first rune key in the
            // ledger, else "".
            string item = param ?? led.Runes.Keys.FirstOrDefault() ?? "";
            // In the localized template, {0} is the value and {1} is the item's display name.
            return string.Format(L.Id("enc.halls.bonus." + d.Key + ".text", d.Text), val, RuneName(item));
        }

        public static string HazardText(Hazard h, Ledger led, int extraStacks = 0)
        {
            // n counts the existing stacks plus any previewed ones, in the same way as BonusText.
            var d = HallsDefs.Of(h); int n = led.Count(h) + extraStacks;
            // Floor hazards carry no figure. Once two or more stacks apply, a "tier II" tag in the
            // Bad colour is appended.
            if (d.Floor)
                return L.Id("enc.halls.hazard." + d.Key + ".text", d.Text) + (n > 1 ? "  " + C(Bad, L.Id("enc.halls.tier-up", "tier II")) : "");
            // Hazards with a per-stack value of at least 1 show a rounded whole number. Smaller
            // per-stack values show a percentage, for example Per 0.1 with n 3 shows Pct(0.3).
            float v = n * d.Per;
            return string.Format(L.Id("enc.halls.hazard." + d.Key + ".text", d.Text), d.Per >= 1f ? Mathf.RoundToInt(v).ToString() : HallsDefs.Pct(v));
        }

        // A keeper card shows the combined numbers a party would have after
        // taking it; the active list shows them as they currently stand.
        public static string DealCard(Deal d, Ledger led) =>
            C(Good, HallsDefs.BonusName(d.Bonus)) + "\n" + BonusText(d.Bonus, led, d.Param, 1) + "  " + C(Muted, "(" + HallsBoons.When(d.Bonus) + ")") + "\n" +
            C(Bad, HallsDefs.HazardName(d.Hazard)) + "\n" + HazardText(d.Hazard, led, 1);

        /// <summary>
        /// Builds the list in three passes. First come promise bonuses, one line per deal. Then
        /// each non-promise bonus appears once with its stacked total. Last, each hazard appears
        /// once with its stacked total.
        /// </summary>
        public static string ActiveDeals(List<Deal> deals)
        {
            // An empty list returns a single muted placeholder line instead of an empty string.
            if (deals.Count == 0) return C(Muted, L.Id("enc.halls.no-deals", "No deals yet"));
            // This ledger covers every deal and supplies the combined counts used by the second
            // and third passes.
            var led = new Ledger(deals); var b = new StringBuilder();
            foreach (var d in deals)
            {
                var bd = HallsDefs.Of(d.Bonus);
                // Only promise bonuses are listed per deal. The rest wait for the deduplicated
                // pass below.
                if (!bd.Promise) continue;
                // Each promise is measured against a ledger holding only its own deal, with
                // extraStacks 0, so two deals with the same promise show as two separate lines.
                // Promises paid on a room or on death get no note, and every other pay timing is
                // marked "lost on death".
                b.Append(C(Good, "+ " + BonusText(d.Bonus, new Ledger(new[] { d }), d.Param, 0))).Append(C(Muted, " · " + HallsBoons.When(d.Bonus) + (bd.Pay != PayAt.Room && bd.Pay != PayAt.Death ? " · " + L.Id("enc.halls.lost-on-death", "lost on death") : ""))).Append('\n');
            }
            // Distinct collapses a bonus taken several times into one line, and BonusText then
            // reports its total across the whole ledger.
            foreach (var d in deals.Select(x => x.Bonus).Distinct().Where(b2 => !HallsDefs.Of(b2).Promise))
                b.Append(C(Good, "+ " + BonusText(d, led))).Append(C(Muted, " · " + HallsDefs.ScopeName(HallsDefs.Of(d).Scope))).Append('\n');
            // Hazards are deduplicated in the same way, and HazardText uses the combined count.
            foreach (var h in deals.Select(d => d.Hazard).Distinct())
                b.Append(C(Bad, "- " + HallsDefs.HazardName(h) + ": " + HazardText(h, led))).Append('\n');
            // Every line is appended with a trailing newline, so the last one is trimmed off.
            return b.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Maps a prop kind to its localized name. Any kind not listed here falls to the default
        /// and shows as "Storm conductor".
        /// </summary>
        public static string PropName(HallsProp p)
        {
            switch (p.Kind)
            {
                case PropKind.Book: return L.Id("enc.halls.book", "Book of Oaths");
                case PropKind.Keeper: return L.Id("enc.halls.keeper", "Oath Keeper");
                case PropKind.Door: return L.Id("enc.halls.door", "Door");
                case PropKind.Portal: return L.Id("enc.halls.portal", "Way out");
                case PropKind.Exit: return L.Id("enc.halls.way-on", "The way on");
                case PropKind.Chest: return L.Id("enc.halls.chest", "Chest");
                // Vault chests join the key tier name (from p.Ref) with the vault's theme name.
                case PropKind.Vault: return string.Format(L.Id("enc.halls.vault-chest", "{0} vault chest"), HallsKeys.TierName(p.Ref)) + " · " + HallsVault.ThemeName(p.VaultTheme);
                case PropKind.Rack: return L.Id("enc.halls.rack", "Rack");
                case PropKind.Breakable: return L.Id("enc.halls.breakable", "Burial goods");
                case PropKind.Vein: return L.Id("enc.halls.vein", "Ore vein");
                case PropKind.Seal: return L.Id("enc.halls.seal", "Rune seal");
                case PropKind.Bowl: return L.Id("enc.halls.bowl", "Funeral bowl");
                case PropKind.Brazier: return L.Id("enc.halls.brazier", "Brazier");
                case PropKind.Fire: return L.Id("enc.halls.fire", "Funeral fire");
                case PropKind.Niche: return L.Id("enc.halls.niche", "Relic niche");
                case PropKind.Pedestal: return L.Id("enc.halls.pedestal", "Pedestal");
                case PropKind.Plate: return L.Id("enc.halls.plate", "Pressure plate");
                case PropKind.Shrine: return L.Id("enc.halls.shrine", "Altar of the floor");
                case PropKind.Back: return L.Id("enc.halls.back", "Way back");
                case PropKind.Altar: return L.Id("enc.halls.altar", "Ancestral altar");
                case PropKind.Monolith: return L.Id("enc.halls.monolith", "Rune monolith");
                case PropKind.Core: return L.Id("enc.halls.core", "Mist core");
                case PropKind.Mine: return L.Id("enc.halls.mine", "Rune mine");
                case PropKind.Gate: return L.Id("enc.halls.gate", "Gate");
                case PropKind.Lever: return L.Id("enc.halls.lever", "Lever");
                default: return L.Id("enc.halls.conductor", "Storm conductor");
            }
        }

        /// <summary>
        /// From run.Votes(), Item1 is compared when deal is true and Item2 otherwise. It collects
        /// the display names of players whose choice equals idx, and returns "" when nobody voted
        /// for it, so callers can always append the result.
        /// </summary>
        static string Votes(HallsRun run, bool deal, int idx)
        {
            // The door hovers below call this with deal false, so they compare Item2.
            var names = run.Votes().Where(kv => (deal ? kv.Value.Item1 : kv.Value.Item2) == idx).Select(kv => run.NameOf(kv.Key)).ToList();
            return names.Count == 0 ? "" : "\n" + C(Gold, L.Id("enc.halls.votes", "Votes") + ": " + string.Join(", ", names));
        }

        /// <summary>
        /// Starts with the prop's name in Gold and then appends status and prompt lines that depend
        /// on the kind of prop and the current run state.
        /// </summary>
        public static string PropHover(HallsProp p)
        {
            var run = p.Run; var b = new StringBuilder();
            b.Append(C(Gold, PropName(p)));
            switch (p.Kind)
            {
                case PropKind.Book: b.Append(HallsProp.UseLine(L.Id("enc.halls.read", "Read the route"))); break;
                case PropKind.Gate:
                    // An open gate reads "Open". A closed gate's hint depends on p.Ref: a positive
                    // value means clearing the chamber, -2 means the guardian, and any other value
                    // means a lever.
                    b.Append('\n').Append(run.GateOpen(p.Idx) ? C(Good, L.Id("enc.halls.gate-open", "Open")) :
                        C(Muted, p.Ref > 0 ? L.Id("enc.halls.gate-by-clear", "Opens when the chamber is clear") :
                            p.Ref == -2 ? L.Id("enc.halls.gate-by-boss", "Opens when the guardian falls") :
                                L.Id("enc.halls.gate-by-lever", "A lever opens it")));
                    break;
                case PropKind.Lever:
                    // A lever treats p.Ref as the index of the gate it controls, so it shows
                    // "Pulled" as soon as that gate is open, whoever opened it.
                    b.Append(run.GateOpen(p.Ref) ? "\n" + C(Good, L.Id("enc.halls.lever-pulled", "Pulled")) :
                        HallsProp.UseLine(L.Id("enc.halls.pull", "Pull"))); break;
                case PropKind.Keeper:
                    b.Append('\n').Append(C(Muted, L.Id("enc.halls.keeper-line", "A reward, and its price.")));
                    // The prompt to hear deals appears only outside the start hall and only while
                    // the run has deals on offer.
                    if (!p.StartHall && run.Offered.Count > 0) b.Append(HallsProp.UseLine(L.Id("enc.halls.hear", "Hear the deals")));
                    break;
                case PropKind.Door:
                    // Doors in the start hall index the route's start list. Doors elsewhere index
                    // run.Doors(). If the index is past the list, only the name line is shown.
                    var opts = p.StartHall ? run.Route.Start : run.Doors();
                    if (p.Idx < opts.Count)
                    {
                        var tr = run.Route[opts[p.Idx]].Trial;
                        b.Append('\n').Append(C(Ink, HallsDefs.TrialName(tr))).Append('\n').Append(C(Muted, HallsDefs.TrialGoal(tr)));
                        b.Append('\n').Append(C(Good, L.Id("enc.halls.reward", "Reward") + ": " + HallsDefs.RewardName(tr))).Append(Votes(run, false, p.Idx));
                        // Once the run's Status is non-zero, start-hall doors show a note instead
                        // of a prompt.
                        if (p.StartHall && run.Status != 0) b.Append('\n').Append(C(Muted, L.Id("enc.halls.begun", "The path has begun; this hall is not a way back")));
                        else b.Append(HallsProp.UseLine(L.Id("enc.halls.choose", "Choose this way")));
                    }
                    break;
                case PropKind.Portal: b.Append('\n').Append(C(Muted, L.Id("enc.halls.portal-note", "Leaving pauses the run; its members can come back to it"))).Append(HallsProp.UseLine(L.Id("enc.halls.leave", "Leave the halls"))); break;
                // While the exit is sealed, a muted note replaces the prompt. Once it is open, the
                // prompt names the treasury in phase 3 and the Keeper's hall otherwise.
                case PropKind.Exit: b.Append(run.ExitOpen ? HallsProp.UseLine(run.Phase == 3 ? L.Id("enc.halls.to-treasury", "Enter the treasury") : L.Id("enc.halls.to-keeper", "Go on to the Keeper's hall")) : "\n" + C(Muted, L.Id("enc.halls.sealed", "Sealed until the trial is done"))); break;
                case PropKind.Chest: b.Append(HallsProp.UseLine(L.Id("enc.halls.open", "Open"))); break;
                case PropKind.Vault:
                {
                    var me = Player.m_localPlayer;
                    // The opened state is checked first, so an opened chest never asks for a key.
                    bool got = HallsVault.Opened(run, p.Node, p.Idx);
                    // Holding counts when any item in the local player's inventory has a key tier
                    // equal to p.Ref. With no local player the check is false, so the "Needs" line
                    // is shown.
                    bool holds = me != null && me.GetInventory().GetAllItems().Any(i => HallsKeys.TierOf(i) == p.Ref);
                    b.Append(got ? "\n" + C(Good, L.Id("enc.halls.vault-opened", "Opened"))
                        : holds ? HallsProp.UseLine(string.Format(L.Id("enc.halls.vault-open", "Open with a {0} Vault Key"), HallsKeys.TierName(p.Ref)))
                        : "\n" + C(Muted, string.Format(L.Id("enc.halls.vault-needs", "Needs a {0} Vault Key"), HallsKeys.TierName(p.Ref))));
                    break;
                }
                case PropKind.Rack:
                {
                    // Prizes are read from the run's store under a key built from "rk" and the
                    // node. Each entry is a (prefab, count) pair, and the count suffix is shown
                    // only when it is above 1.
                    var prizes = HallsLoot.Racks(run.Z.GetString(run.R("rk", p.Node)));
                    if (p.Idx < prizes.Count) b.Append('\n').Append(C(Ink, RuneName(prizes[p.Idx].Item1) + (prizes[p.Idx].Item2 > 1 ? " x" + prizes[p.Idx].Item2 : "")));
                    b.Append(HallsProp.UseLine(L.Id("enc.halls.take", "Take")));
                    break;
                }
                case PropKind.Breakable: b.Append('\n').Append(C(Muted, L.Id("enc.halls.break", "Break it open"))); break;
                case PropKind.Vein: b.Append('\n').Append(C(Muted, L.Id("enc.halls.mine-it", "Mine it with a pickaxe (not needed to go on)"))); break;
                case PropKind.Seal:
                {
                    // Seal states: 2 is broken, 1 can be struck, 0 is still guarded, and any other
                    // value reads as not yet awake.
                    int ss = run.SealState(p.Idx);
                    b.Append('\n').Append(C(Muted, ss == 2 ? L.Id("enc.halls.seal-broken", "Broken") : ss == 1 ? L.Id("enc.halls.seal-strike", "Strike it to break it") : ss == 0 ? L.Id("enc.halls.seal-guarded", "Guarded: kill its guards first") : L.Id("enc.halls.seal-waiting", "Not yet awake")));
                    break;
                }
                case PropKind.Bowl: b.Append('\n').Append(C(Ink, string.Format(L.Id("enc.halls.bowl-fill", "Light {0}/3"), run.BowlFill(p.Idx)))).Append('\n').Append(C(Muted, L.Id("enc.halls.bowl-note", "Kill marked enemies beside it"))); break;
                case PropKind.Brazier: b.Append(run.BrazierLit(p.Idx) ? "\n" + C(Good, L.Id("enc.halls.lit", "Burning")) : HallsProp.UseLine(L.Id("enc.halls.light", "Light it"))); break;
                case PropKind.Fire: b.Append('\n').Append(C(Ink, string.Format(L.Id("enc.halls.hold", "Hold {0}"), Clock(run.WatchLeft)))); break;
                case PropKind.Altar: b.Append(run.AltarLit(p.Idx) ? "\n" + C(Good, L.Id("enc.halls.awake", "Awake")) : HallsProp.UseLine(L.Id("enc.halls.wake", "Wake the altar"))); break;
                // A monolith charge of 60 is shown as full. The ratio is clamped to 0–1, so 45
                // shows Pct(0.75) and 90 shows Pct(1).
                case PropKind.Monolith: b.Append('\n').Append(C(Ink, string.Format(L.Id("enc.halls.charge", "Charged {0}"), HallsDefs.Pct(Mathf.Clamp01(run.MonolithCharge / 60f))))).Append('\n').Append(C(Muted, L.Id("enc.halls.charge-note", "Stand by it to charge it"))); break;
                // A core reuses the seal state of its index and only tells broken (2) apart from
                // everything else.
                case PropKind.Core: b.Append('\n').Append(C(Muted, run.SealState(p.Idx) == 2 ? L.Id("enc.halls.seal-broken", "Broken") : L.Id("enc.halls.core-note", "Strike it to break it"))); break;
                case PropKind.Shrine:
                {
                    var sme = Player.m_localPlayer;
                    int floor = p.Idx;
                    // A tier of 0 or below is a training floor, so only that notice is shown and
                    // no altar ids are read.
                    if (run.Tier <= 0) b.Append('\n').Append(C(Muted, Message("altar-training")));
                    else
                    {
                        // Attendance and claims are lists of player ids stored per floor. With no
                        // local player both flags are false, and the "only those who stood here"
                        // line is shown.
                        bool att = sme != null && HallsRun.Ids(run.Z.GetString("h.alt" + floor)).Contains(sme.GetPlayerID());
                        bool taken = sme != null && HallsRun.Ids(run.Z.GetString("h.altgot" + floor)).Contains(sme.GetPlayerID());
                        b.Append('\n').Append(C(Gold, string.Format(L.Id("enc.halls.shrine-pair", "Floor {0} of 4: +2 ascension points"), floor)));
                        // The "oath kept" note is added independently of the lines below and can
                        // appear together with them.
                        if (sme != null && HallsPoints.Has(sme, floor)) b.Append('\n').Append(C(Good, L.Id("enc.halls.kept", "Oath kept: no more points from this tier")));
                        // "Taken" is checked before attendance, so a player who has already sworn
                        // never sees the prompt again.
                        if (taken) b.Append('\n').Append(C(Muted, L.Id("enc.halls.shrine-got", "Taken")));
                        else if (!att) b.Append('\n').Append(C(Muted, L.Id("enc.halls.shrine-absent", "Only those who stood here when the boss fell")));
                        else b.Append(HallsProp.UseLine(L.Id("enc.halls.shrine-use", "Swear at the altar")));
                    }
                    break;
                }
                case PropKind.Back: b.Append('\n').Append(C(Bad, L.Id("enc.halls.back-warn", "You cannot come back into this room"))); b.Append(HallsProp.UseLine(L.Id("enc.halls.back-use", "Return to the Keeper's hall"))); break;
                case PropKind.Niche: b.Append(HallsProp.UseLine(L.Id("enc.halls.take-relic", "Take the relic"))); break;
                case PropKind.Pedestal: b.Append(HallsProp.UseLine(L.Id("enc.halls.place-relic", "Place the relic"))); break;
                // Plate, Mine and any kind not handled above all show the floor-marks warning.
                default: b.Append('\n').Append(C(Bad, L.Id("enc.halls.trap-note", "Watch the marks on the floor"))); break;
            }
            return b.ToString();
        }

        /// <summary>
        /// Rounds the seconds up and formats them as m:ss. For example, 61.2 becomes 62 and shows
        /// "1:02", and 0.4 shows "0:01".
        /// </summary>
        static string Clock(float s) { var t = Mathf.CeilToInt(s); return (t / 60) + ":" + (t % 60).ToString("00"); }

        // "key:arg" carries a value into that one sentence.
        public static string Message(string key)
        {
            // Only a colon after the first character splits the key. The argument keeps everything
            // after the first colon, so "cooldown:3:20" gives the key "cooldown" and the argument
            // "3:20".
            string arg = "";
            int split = key.IndexOf(':');
            if (split > 0) { arg = key.Substring(split + 1); key = key.Substring(0, split); }
            switch (key)
            {
                case "resume":         return L.Id("enc.halls.msg.resume", "The fight resumes in 5 seconds");
                case "failed":         return L.Id("enc.halls.msg.failed", "The whole party has fallen. The oath is broken");
                case "vote-changed":   return L.Id("enc.halls.msg.vote-changed", "The choice changed");
                case "cleared":        return L.Id("enc.halls.msg.cleared", "Trial passed. Take the reward, then go on to the Keeper");
                // The fallback text for victory has no {0}, so the argument shows only if a
                // localized string adds one.
                case "victory":        return string.Format(L.Id("enc.halls.msg.victory", "The guardian has fallen. The treasury is open"), arg);
                case "fell":           return string.Format(L.Id("enc.halls.msg.fell", "{0} has fallen and leaves the run"), arg);
                case "cooldown":       return string.Format(L.Id("enc.halls.rest-for", "The halls rest until dawn: {0}"), arg);
                case "gate-reopened":  return L.Id("enc.halls.msg.gate-awake", "The rune burns away: the halls wake");
                case "promise-paid":   return string.Format(L.Id("enc.halls.msg.promise-paid", "The halls keep their promise: {0}"), arg);
                case "vault-key":      return string.Format(L.Id("enc.halls.vault-needs", "Needs a {0} Vault Key"), arg);
                case "vault-opened":   return L.Id("enc.halls.msg.vault-opened", "You have opened this chest already");
                case "gate-lever":     return L.Id("enc.halls.msg.gate-lever", "A gate grinds open");
                case "gate-clear":     return L.Id("enc.halls.msg.gate-clear", "The chamber is clear: a gate opens");
                case "pit":            return L.Id("enc.halls.msg.pit", "You fell. Back to the last checkpoint");
                case "lever-stuck":    return L.Id("enc.halls.msg.lever-stuck", "The lever does not move");
                case "gate-shut":      return L.Id("enc.halls.msg.gate-shut", "The gate is shut");
                case "seal-open":      return L.Id("enc.halls.msg.seal-open", "The seal's guards are dead: break it");
                case "seal-broken":    return L.Id("enc.halls.msg.seal-broken", "A seal is broken. The next one wakes");
                case "seals-done":     return L.Id("enc.halls.msg.seals-done", "All three seals are broken");
                case "hearth-held":    return L.Id("enc.halls.msg.hearth-held", "The fire holds. Light the next brazier");
                case "hearths-done":   return L.Id("enc.halls.msg.hearths-done", "All three braziers burn");
                case "rift-open":      return L.Id("enc.halls.msg.rift-open", "The rift opens: its guard comes out");
                // The argument is a prefab name. If it is empty, if no scene exists, or if the
                // prefab has no Character, the generic guardian line is used. Otherwise the line
                // is the localized name, then " - title" when the title is non-empty, then "wakes"
                // on the next line.
                case "boss":           { var p = arg.Length > 0 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(arg) : null; var ch = p != null ? p.GetComponent<Character>() : null; if (ch == null) return L.Id("enc.halls.msg.boss", "The guardian of the halls wakes"); string t = HallsBosses.Title(ch); return Localization.instance.Localize(ch.m_name) + (t.Length > 0 ? " - " + t : "") + "\n" + L.Id("enc.halls.msg.boss-wakes", "wakes"); }
                case "boss-call":      return L.Id("enc.halls.msg.boss-call", "The guardian calls for help");
                case "blizzard":       return L.Id("enc.halls.msg.blizzard", "A blizzard is coming: shelter by stone or fire");
                case "keeper-start":   return L.Id("enc.halls.msg.keeper-start", "«Choose your door. Deals come after the first trial.»");
                case "keeper-last":    return L.Id("enc.halls.msg.keeper-last", "«No more deals. Only the last oath remains.»");
                case "keeper-wait":    return L.Id("enc.halls.msg.keeper-wait", "«Finish the trial first.»");
                case "fallen":         return L.Id("enc.halls.msg.fallen", "You fell on this path and cannot return to it");
                case "begun":          return L.Id("enc.halls.msg.begun", "This run has begun without you. Start a new one at the gate");
                case "no-vote":        return L.Id("enc.halls.msg.no-vote", "You cannot choose now");
                case "deal-first":     return L.Id("enc.halls.msg.deal-first", "Swear one of the Keeper's oaths as well");
                case "oath-first":     return L.Id("enc.halls.msg.oath-first", "Swear an oath at the Keeper first");
                case "sealed":         return L.Id("enc.halls.msg.sealed", "Sealed until the trial is done");
                case "taken":          return L.Id("enc.halls.msg.taken", "Already taken");
                case "brazier-not-yet":return L.Id("enc.halls.msg.brazier", "Hold the burning brazier first, then light the next");
                case "relic-have":     return L.Id("enc.halls.msg.relic-have", "You already carry the relic");
                case "relic-taken":    return L.Id("enc.halls.msg.relic-taken", "Carry the relic to the pedestal. It falls if you die");
                case "relic-need":     return L.Id("enc.halls.msg.relic-need", "Bring the relic from its niche");
                case "altars-done":    return L.Id("enc.halls.msg.altars-done", "Every altar is awake");
                case "altar-lit":      return L.Id("enc.halls.msg.altar-lit", "An altar wakes");
                case "altar-awake":    return L.Id("enc.halls.msg.altar-awake", "This altar is already awake");
                case "monolith-done":  return L.Id("enc.halls.msg.monolith-done", "The monolith is charged");
                case "blight-done":    return L.Id("enc.halls.msg.blight-done", "The mist lifts");
                case "core-broken":    return L.Id("enc.halls.msg.core-broken", "A mist core breaks");
                case "floor-altar":    return string.Format(L.Id("enc.halls.msg.altar-awake2", "The altar of floor {0} wakes: swear at it for 2 ascension points"), arg);
                case "altar-taken":    return L.Id("enc.halls.msg.altar-taken", "The oath is sworn: +2 ascension points");
                case "altar-no":       return L.Id("enc.halls.msg.altar-no", "This altar has nothing for you");
                case "altar-training": return L.Id("enc.halls.msg.altar-training", "Training floor: no ascension points");
                case "class-locked":   return L.Id("enc.halls.msg.class-locked", "This ascendancy is not open to you yet");
                case "went-back":      return L.Id("enc.halls.msg.went-back", "You left the room. It is closed to you now");
                case "no-back":        return L.Id("enc.halls.msg.no-back", "You cannot leave this way now");
                case "room-abandoned": return L.Id("enc.halls.msg.room-abandoned", "The room was abandoned: no reward. Choose another door");
                case "no-way-on":      return L.Id("enc.halls.msg.no-way-on", "No door leads on. The run ends here: take the portal out");
                case "need-pickaxe":   return L.Id("enc.halls.msg.pickaxe", "This needs a pickaxe");
                case "seal-guarded":   return L.Id("enc.halls.msg.seal-guarded", "Its guards still stand");
                case "rejoin":         return L.Id("enc.halls.msg.rejoin", "Back on your path");
                case "fellows":        return L.Id("enc.halls.msg.fellows", "Your fellows still walk your old run: no new run until it ends");
                case "grave":          return L.Id("enc.halls.msg.grave", "Your grave lies in the first hall");
                case "joined":         return L.Id("enc.halls.msg.joined", "You join the party at the first hall");
                case "new":            return L.Id("enc.halls.msg.new", "A new path opens");
                case "full":           return L.Id("enc.halls.msg.full", "The halls are full. Try again later");
                case "respawned":      return L.Id("enc.halls.msg.respawned", "You wake in the first hall. Your grave is here");
                // Unknown keys are returned as given, so a key with no entry shows on screen as
                // its raw text without the argument.
                default:               return key;
            }
        }

        /// <summary>
        /// Holds the raw key of the most recent tracked Say, including any ":arg", not the
        /// displayed sentence.
        /// </summary>
        public static string lastSaid;
        public static void Say(HallsRun run, string key, bool track = true)
        {
            var me = Player.m_localPlayer;
            // Nothing is shown or recorded without a local player or with a null or empty key.
            if (me == null || string.IsNullOrEmpty(key)) return;
            ((Character)me).Message(MessageHud.MessageType.Center, Message(key));
            // When track is false the message is shown but lastSaid keeps its previous key.
            if (track) lastSaid = key;
        }

        // text is "door:deal"
        public static void Decision(HallsRun run, string text, float time)
        {
            // For "1:0", door index 1 and offered deal index 0 are read. A part that is not
            // numeric makes int.Parse throw.
            var parts = text.Split(':');
            if (parts.Length < 2 || run.Route == null) return;
            int d = int.Parse(parts[0]), k = int.Parse(parts[1]);
            var opts = run.Doors();
            // A negative or out-of-range door index gives an empty trial name instead of failing.
            // The deal index works the same way, so "0:-1" announces the door alone.
            var trial = d >= 0 && d < opts.Count ? HallsDefs.TrialName(run.Route[opts[d]].Trial) : "";
            var offered = run.Offered;
            var deal = k >= 0 && k < offered.Count ? HallsDefs.BonusName(offered[k].Bonus) + " + " + HallsDefs.HazardName(offered[k].Hazard) : "";
            // The deal text is added after " · " only when a deal was chosen, and the countdown
            // seconds are rounded to a whole number.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format(L.Id("enc.halls.msg.decision", "Chosen: {0}{1}. Setting out in {2} s"), trial, deal.Length > 0 ? " · " + deal : "", Mathf.RoundToInt(time))); 
        }

        public static void Points(int gained, int total)
        {
            // The gain is doubled for display while total is shown as passed. For example, gained
            // 1 and total 4 show "+2 ascension points (4 of 8 earned)".
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format(L.Id("enc.halls.msg.points", "+{0} ascension points ({1} of 8 earned)"), gained * 2, total));
            // The sound plays at the local player's position, or at the world origin when there is
            // no local player.
            HallsRun.Fx("sfx_offering", Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
        }

        /// <summary>
        /// Both entry points open the same window, and the flag selects the deals view over the
        /// route book.
        /// </summary>
        public static void Book(HallsRun run) => HallsWindow.Open(run, false);
        public static void DealsWindow(HallsRun run) => HallsWindow.Open(run, true);
    }
}
