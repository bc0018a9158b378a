/*
 * Runs two coroutine test steps on the local player, each of which yields waits so game state can
 * settle between actions. The eitr-leech step sets stat rows, strikes a greydwarf with a
 * hand-built spell hit and then with a Fireball staff carrying a board gem, and reads the leech
 * counters after each. Its finally block restores the saved gem board and turns the combat lock
 * back on, even when a step throws. The element step checks catalogue rows, map chance arithmetic
 * and a deterministic roll by id, then rolls on live creatures it spawns and removes at the end.
 * Each step resets acBad at its start and reports it in one summary line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree {

    public static partial class SelfTest {

        /// <summary>[STRICT] Eitr leech (1204): a spell blow on a greydwarf
        /// starts eitr leech instances that keep draining with life full, and
        /// the board Fireball's blow on a monster starts them too.</summary>
        private static IEnumerator EitrLeech1204Step(Player p) {
            // acBad is reset here and printed on the last line, so that line counts only this
            // step's failed checks; ErrStart is paired with the ErrStop in that same line.
            ErrStart(); acBad = 0;
            Clear(p);
            // Eitr and stamina get large pools, half of spell damage goes to life steal, and a
            // flat 0.5 resource leech is limited to the eitr subject.
            Rows(new Mod(Stat.MaxEitrFlat, 600), new Mod(Stat.MaxStaminaFlat, 500),
                 new Mod(Stat.SpellLifestealPct, 0.5f), new Mod(Stat.ResourceLeechPct, 0.5f) { Form = Form.Flat, Overs = new[] { Subject.OfEitr } });
            p.SetGodMode(true); yield return ToArena(p); yield return W(0.5f);
            // The raw board is saved before the try so that the finally block can restore it
            // whatever happens in between.
            string saved = GemPlayer.Raw;
            Character foe = null;
            try {
                // Leech state is cleared here, again before the staff part, and in finally, so
                // each phase starts from the same state.
                DamageNet.ForgetLeech();
                foe = GbFoe(p, 4f, 0f);
                yield return W(0.6f);
                Ac(foe != null, "a greydwarf stands in front");
                if (foe != null) {
                    // Life is halved and part of the eitr pool is spent, so both pools have room
                    // for leech to refill.
                    p.SetHealth(p.GetMaxHealth() * 0.5f);
                    p.UseEitr(p.GetMaxEitr() * LumShare);
                    // The drain count is taken as a snapshot, so instances started before the blow
                    // cannot pass the check.
                    int drains = DamageNet.EitrDrains;
                    // The spell's own blow: blunt + fire, no knockback, and a
                    // raise on ElementalMagic.
                    var hit = new HitData { m_point = foe.GetCenterPoint(), m_dir = p.transform.forward,
                        m_hitType = HitData.HitType.PlayerHit, m_skill = Skills.SkillType.ElementalMagic, m_skillRaiseAmount = 1f };
                    // The blow deals 400 in all, of which 300 is fire.
                    hit.m_damage.m_blunt = 100f; hit.m_damage.m_fire = 300f; hit.SetAttacker(p);
                    // With 2000 health the greydwarf outlives the 400-point blow and stays
                    // available for the staff part.
                    foe.SetHealth(2000f);
                    HitBuilder.Deliver(foe, hit);
                    yield return W(0.2f);
                    // Two things must hold: the drain counter rose, and at least one instance is
                    // still waiting.
                    Ac(DamageNet.EitrDrains > drains && DamageNet.EitrWaiting > 0,
                        $"a spell blow started eitr leech: {DamageNet.EitrDrains - drains} instance(s), {DamageNet.EitrWaiting} waiting");
                    p.SetHealth(p.GetMaxHealth()); // life full
                    // Life is full during this wait, so the check below passes only if eitr leech
                    // keeps draining when no life is missing.
                    yield return W(ArenaBumpsMax);
                    Ac(DamageNet.EitrWaiting > 0, $"life full: eitr leech instances still drain ({DamageNet.EitrWaiting} waiting, eitr {p.GetEitr():0}/{p.GetMaxEitr():0})");
                    DamageNet.ForgetLeech();
                    // The test board has every cell unlocked; here and in finally, each board swap
                    // is followed by Invalidate and SchemeChanged.
                    var bs = BoardState.Fresh();
                    foreach (var c in GemBoard.Cells) bs.Unlocked.Add(c.Id);
                    GemPlayer.TestSet(bs); GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
                    // The lock stays off until the finally block sets it back.
                    GemPlayer.CombatLockOff = true;
                    yield return W(ArenaBumpsMax);
                    var other = Give(p, "StaffFireball");
                    yield return W(0.4f);
                    var pl = GemCatalog.Find("spell-fireball");
                    // rA may be null; it is used below only when it is not null, to move the gem
                    // back home.
                    string rA = SpDeploy(other, pl);
                    yield return W(ArenaBumpsMax);
                    yield return Wield(p, other, 4f);
                    yield return SpWait(() => other.m_equipped, 2f);
                    // The monster family stays live: its drain comes back to us.
                    GbKill(foe); foe = GbFoe(p, 8f, 0f);
                    yield return W(0.6f);
                    SpAim(p, foe); // the staff does not rotate itself
                    // Adding 600 eitr and then spending half of the maximum leaves the pool at
                    // most half full, so leech has room.
                    p.AddEitr(600f);
                    p.UseEitr(p.GetMaxEitr() * 0.5f);
                    int d0 = DamageNet.EitrDrains;
                    // The foe's health is taken before the cast; the damage check below compares
                    // against it.
                    float h0 = foe.GetHealth();
                    // StartAttack direct, not an AttackTrigger.
                    p.StartAttack(null, false);
                    // This waits up to 4 seconds for a new drain instance, then another half
                    // second for the damage to land.
                    yield return SpWait(() => DamageNet.EitrDrains > d0, 4f);
                    yield return W(0.5f);
                    Ac(foe.GetHealth() < h0, $"the board Fireball struck the greydwarf: {h0 - foe.GetHealth():0} damage");
                    Ac(DamageNet.EitrDrains > d0,
                        $"the board Fireball's blow on a monster started eitr leech: {DamageNet.EitrDrains - d0} instance(s), last leech from {DamageNet.LastLeechDealt:0} (spell {DamageNet.LastLeechSpell})");
                    // The gem is moved back only after the attack has ended.
                    yield return SpWait(() => !p.InAttack(), 2f);
                    // The gem goes home under a key made from "home:", the gem id, "@" and the
                    // staff's uid.
                    if (rA != null) GemPlayer.Move(rA, "home:" + pl.Id + "@" + ItemGrants.UidOf(other));
                }
            }
            finally {
                // Cleanup runs even if a check or a wait throws; without a saved board the test
                // board is replaced by a fresh one.
                if (foe != null) GbKill(foe);
                DamageNet.ForgetLeech();
                GemPlayer.TestSet(saved != null ? BoardState.Parse(saved) : BoardState.Fresh());
                GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
                GemPlayer.CombatLockOff = false;
            }
            Line("  eitrleech1204: " + acBad + " FAIL(s); errors: " + ErrStop());
        }

        /// <summary>[STRICT] The elements: the live element modifiers, their
        /// map affixes and shard rows, the map's chances and content rows, the
        /// roll by id, and the roll on live greydwarfs, a star greydwarf and
        /// a boss.</summary>
        private static IEnumerator ElementHost1208Step(Player p) {
            ErrStart(); acBad = 0;
            // The catalogue is made ready before its Affixes and Problems are read.
            LootCatalog.Ensure();
            var fams = ElementHost.Elements.Select(l => l.Element.Family).ToList();
            Line("  elements with a modifier in this build: " + string.Join(" ", fams));
            // The first four families must appear in exactly this order; spirit is optional, and
            // the message says which case holds.
            Ac(fams.Count >= 4 && fams.Take(4).SequenceEqual(new[] { "fire", "frost", "lightning", "poison" }),
                "the four elements are live, spirit " + (fams.Contains("spirit") ? "too" : "after the spirit modifier's merge"));
            string[] want = { "fire", "frost", "lightning", "poison", "spirit" };
            // All five families, spirit included, need both a map affix "element-<family>" and a
            // shard row "mirror.element-<family>".
            Ac(want.All(f => MapAffixes.All.Any(d => d.Id == "element-" + f)), "map affixes element-* (5) in the catalogue");
            Ac(want.All(f => LootCatalog.Affixes.Any(d => d.Id == "mirror.element-" + f)), "shard rows mirror.element-* (5) in the catalogue");
            Ac(!LootCatalog.Problems.Any(x => x.Contains("element")), "no catalogue problem about them: " + string.Join("; ", LootCatalog.Problems.Where(x => x.Contains("element"))));
            // The chance line, straight from the roll rule.
            var m = new HallMap { Level = 300 };
            m.Affixes.Add(new MapAffix { Id = "element-fire", Tier = 1, Roll = 0.5f });
            float t1 = HallMapAffixes.Number(m, Stat.ElementModChance, 0.01f, Subject.Fire);
            // Clearing the affixes leaves the second map with only the two affixes added next.
            m.Affixes.Clear();
            m.Affixes.Add(new MapAffix { Id = "element-fire", Tier = 5, Roll = 0.1f });
            m.Affixes.Add(new MapAffix { Id = "element-frost", Tier = 3, Roll = LumShare });
            float t5 = HallMapAffixes.Number(m, Stat.ElementModChance, 0.01f, Subject.Fire);
            float t3 = HallMapAffixes.Number(m, Stat.ElementModChance, 0.01f, Subject.Frost);
            var sums = HallMapAffixes.Content(m);
            // The check expects 2% for fire at tier 1, 6% for fire at tier 5 and 4% for frost at
            // tier 3, each with a different roll.
            Ac(Mathf.Approximately(t1, 2f) && Mathf.Approximately(t5, 6f) && Mathf.Approximately(t3, 4f),
                $"map chances: fire T1 {t1}%, fire T5 {t5}%, frost T3 {t3}%");
            // The content rows must hold the same chances as fractions, 0.06 under "e:fire" and
            // 0.04 under "e:frost", and no other row.
            Ac(Mathf.Abs(sums.Get("e:fire", 0f) - 0.06f) < 1e-4f && Mathf.Abs(sums.Get("e:frost", 0f) - 0.04f) < 1e-4f && sums.V.Count == 2,
                "the map's content rows: " + sums.Pack());
            Line("  " + HallMapAffixes.Line(m.Affixes[0]) + " | " + HallMapAffixes.Line(m.Affixes[1]));
            // At most once per element per map.
            var spirit = MapAffixes.Get("element-spirit");
            var fresh = new HallMap { Level = 300 };
            // A fresh map fits fire, and it fits spirit exactly when spirit's modifier is live.
            Ac(HallMapAffixes.Fits(fresh, MapAffixes.Get("element-fire")) && HallMapAffixes.Fits(fresh, spirit) == fams.Contains("spirit"),
                "fire rolls on a map; spirit only with its modifier: " + HallMapAffixes.Fits(fresh, spirit));
            // Map m already holds element-fire, so another fire affix must not fit, while
            // lightning still does.
            Ac(!HallMapAffixes.Fits(m, MapAffixes.Get("element-fire")) && HallMapAffixes.Fits(m, MapAffixes.Get("element-lightning")),
                "a family once per map, other elements still fit");
            // The roll stream, by id: six in a hundred burning, four chilling.
            int bur = 0, chi = 0, other = 0;
            const int N = 40000;
            for (int i = 0; i < N; i++) {
                // The ids are deterministic: i = 0 gives (1234567890123, 5) and i = 1 gives
                // (1234567898042, 36), so the counts repeat on every run.
                var pick = ElementHost.Pick(sums, new ZDOID(1234567890123L + i * 7919, (uint)(i * 31 + 5)));
                if (pick == RarityMods.Mod.Burning) bur++;
                else if (pick == RarityMods.Mod.Chilling) chi++;
                else if (pick != RarityMods.Mod.None) other++;
            }
            // The tolerances are 0.6 and 0.5 points around 6% and 4%; with only fire and frost
            // rows, any other modifier fails.
            Ac(Mathf.Abs(bur / (float)N - 0.06f) < 0.006f && Mathf.Abs(chi / (float)N - 0.04f) < 0.005f && other == 0,
                $"by id: Burning {100f * bur / N:0.00}% (6), Chilling {100f * chi / N:0.00}% (4), other {other}");
            // A share row reads the same as one that came with the map.
            var stats = new StatSet();
            // A native 0.05 chance over Frost must read back as a single "e:frost" row of 0.05.
            stats.AddAll(new[] { new Mod(Stat.ElementModChance, 0.05f) { Form = Form.Native, Overs = new[] { Subject.Frost } } });
            var shard = ElementHost.FromStats(stats);
            Ac(Mathf.Abs(shard.Get("e:frost", 0f) - 0.05f) < 1e-4f && shard.V.Count == 1,
                "a shard's frost row reads as element-mod frost: " + shard.Pack());
            var row = new ContentRules.Row { Module = "element-mod", Element = "lightning", Value = 0.03f };
            // "mud" is no element, so that row must be rejected while the lightning row passes.
            Ac(ContentRules.Valid(row, out _) && !ContentRules.Valid(new ContentRules.Row { Module = "element-mod", Element = "mud", Value = 0.03f }, out _),
                "content row: " + ContentRules.Describe(row));
            if (!CreatureRarity.Working) {
                Line("  (creature rarity is off in this world: no modifiers) - live part skipped");
                // When rarity is off the step records a failure instead of passing silently.
                Ac(false, "creature rarity must be on for the live part");
            } else {
                // The live roll on ordinary (no star) greydwarfs.
                var me = Player.m_localPlayer;
                var fwd = me.transform.forward; var side = me.transform.right; var at = me.transform.position;
                var made = new List<Character>();
                var rich = new ContentRules.Sums(); rich.Add(new ContentRules.Row { Module = "element-mod", Element = "fire", Value = 0.5f });
                var beasts = new List<Character>();
                for (int i = 0; i < 40; i++) {
                    int col = i % 8, depth = i / 8;
                    // The 40 posts form 8 columns by 5 rows, 2.5 apart: i = 0 stands 10 ahead and
                    // 8.75 left, and i = 39 stands 20 ahead and 8.75 right.
                    var post = at + fwd * (10f + depth * 2.5f) + side * ((col - 3.5f) * 2.5f);
                    // Every spawn is also added to made, which the cleanup at the end walks.
                    var b = SpawnOrdinary(post, 1, fwd, made);
                    if (b != null) beasts.Add(b);
                }
                yield return W(0.5f);
                // The row gives each of the 40 greydwarfs a 50% fire chance.
                foreach (var g in beasts) ContentRules.Give(g, rich);
                yield return W(1.5f);
                int countBur = 0, countNone = 0, single = 0, match = 0;
                foreach (var g in beasts) {
                    var eq = RarityMods.Stored(g);
                    int n = RarityMods.Each(eq).Count();
                    bool burning = (eq & RarityMods.Mod.Burning) != 0;
                    if (burning) { countBur++; if (n == 1) single++; } else if (n == 0) countNone++;
                    if (burning == (ElementHost.Given(g) == RarityMods.Mod.Burning)) match++;
                }
                // At 50% the count must fall between 10 and 30; each burning one must carry
                // exactly one modifier, the rest none, and ElementHost.Given must agree for all
                // 40.
                Ac(beasts.Count == 40 && countBur >= 10 && countBur <= 30 && single == countBur && countNone == beasts.Count - countBur && match == beasts.Count,
                    $"40 ordinary (no star) Greydwarfs at 50%: Burning {countBur}, of them with exactly one modifier {single}; the rest bare {countNone}; the roll agrees {match}/40");
                // One star with Chilling, given fire.
                var one = new ContentRules.Sums(); one.Add(new ContentRules.Row { Module = "element-mod", Element = "fire", Value = 1f });
                var star = SpawnOrdinary(at + fwd * 24f, 2, fwd, made);
                yield return W(0.5f);
                if (star != null) {
                    RarityMods.Set(star, RarityMods.Mod.Chilling);
                    // Chilling is set and synced before the count, so before includes it.
                    RarityRoll.Sync(star);
                    yield return W(ArenaBumpsMax);
                    int before = RarityMods.Each(RarityMods.Stored(star)).Count();
                    ContentRules.Give(star, one);
                    yield return W(0.5f);
                    var now = RarityMods.Stored(star);
                    int after = RarityMods.Each(now).Count();
                    // The check needs Burning present, Chilling gone, and one modifier more than
                    // before.
                    Ac((now & RarityMods.Mod.Burning) != 0 && (now & RarityMods.Mod.Chilling) == 0 && after == before + 1,
                        $"one star, Chilling: given fire -> {RarityMods.Names(now)} ({before} -> {after})");
                    // The roll's loot: fire's essence on a fire greydwarf from
                    // its real kill list.
                    string fam = ElementalEssences.Of(star)?.Family;
                    // The element family is passed into the kill list, and the drops are checked
                    // by parsing each prefab name as an essence.
                    var drops = LootDrops.KillItems("creature", "selftest:host:" + star.GetZDOID(), star.transform.position,
                        CreatureLevels.Of(star), 1, "Greydwarf", 0f, false, true, false, null, fam, out _);
                    Ac(fam == "fire" && drops != null && drops.Any(x => x?.m_dropPrefab != null && ElementalEssences.Parse(x.m_dropPrefab.name, out var e, out _) && e.Family == "fire"),
                        "its kill drops an Essence of Fire: " + string.Join(AgComma, drops?.Select(x => x?.m_dropPrefab?.name) ?? (IEnumerable<string>)new string[0]));
                }
                // Five stars, five slots: given one more, it keeps the stars
                // and adds the element.
                var boss = SpawnOrdinary(at + fwd * 27f, 6, fwd, made);
                yield return W(0.5f);
                if (boss != null) {
                    // Clearing first means Fill sets exactly five modifiers before fire is given.
                    RarityMods.Set(boss, RarityMods.Mod.None);
                    RarityMods.Fill(boss, 5);
                    yield return W(ArenaBumpsMax);
                    ContentRules.Give(boss, one);
                    RarityRoll.Sync(boss);
                    yield return W(0.5f);
                    var now = RarityMods.Stored(boss);
                    // After fire is added, Allows with None must still accept what the boss now
                    // holds.
                    Ac((now & RarityMods.Mod.Burning) != 0 && RarityFusion.Allows(boss, now, RarityMods.Mod.None),
                        $"five stars, five slots: given fire -> {RarityMods.Names(now)}; slots hold {RarityFusion.Allows(boss, now, RarityMods.Mod.None)}");
                }
                // A boss without stars, held still, given fire.
                var ik = RcSpawn("Eikthyr", at + fwd * 34f, -fwd);
                yield return W(0.5f);
                if (ik != null) {
                    made.Add(ik);
                    var ai = ik.GetComponent<BaseAI>();
                    if (ai != null) ai.enabled = false;
                    ContentRules.Give(ik, one);
                    yield return W(0.5f);
                    Ac((RarityMods.Stored(ik) & RarityMods.Mod.Burning) != 0,
                        "a boss without stars gets it too: " + RarityMods.Names(RarityMods.Stored(ik)));
                }
                // Every creature spawned in the live part is removed, whatever the checks found.
                foreach (var g in made) Gone4(g);
                yield return W(ArenaBumpsMax);
            }
            // The line reads OK only when no check failed.
            Line("  elementhost1208: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
