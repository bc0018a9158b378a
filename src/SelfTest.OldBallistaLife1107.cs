/*
 * Runs a coroutine self-test of the ballista's durability and lifetime, then of the halls map
 * points text. It gives the player a crossbow and checks ballista durability against the
 * crossbow's own at quality 1 and 3, then under a Ballista-scoped bonus. It reads the lifetime
 * under several effect-duration modifiers. It then places real ballistas to check drain, hammer
 * repair, collapse, unseen drain stored on the ZDO, and a pack/unpack round trip. Each modifier
 * change through Rows is followed by a short wait before reading, and every check goes through Ac,
 * whose failures are tallied in acBad for the closing line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        public static IEnumerator ballistalife1107(Player p)
        {
            ErrStart();
            // Reset so the closing report counts only this run's failures; ErrStart pairs with
            // ErrStop on the last line.
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);

            p.SetGodMode(true);
            Ballista.TestNoDrain = false;
            ItemDrop.ItemData xbow = Give(p, "CrossbowArbalest");

            yield return W(0.3f);
            if (xbow == null) { Ac(false, "no crossbow"); Ballista.TestNoDrain = true; yield break; }

            float plain = xbow.GetMaxDurability();

            // Quality is raised to 3 and put back to 1, so every later comparison with plain uses
            // quality 1; qb > plain proves quality really changes durability.
            float qa = BallistaDurability(p, xbow);
            xbow.m_quality = 3;
            float qb = xbow.GetMaxDurability();
            float q3 = BallistaDurability(p, xbow);
            xbow.m_quality = 1;
            Ac(Near(qa, plain, 0.5f) && Near(q3, qb, 0.5f) && qb > plain,
                $"durability is the crossbow's: quality 1 {qa:0}/{plain:0}, quality 3 {q3:0}/{qb:0} (plain item {xbow.m_shared.m_maxDurability:0})");

            Rows(new Mod(Stat.CraftDurabilityPct, 0.5f) { Overs = new[] { Subject.Ballista } });

            yield return W(0.2f);

            float half = BallistaDurability(p, xbow);
            Rows();
            yield return W(0.2f);
            // The bonus multiplies the crossbow's durability: a plain value of 200 should give
            // 300.
            Ac(Near(half, plain * 1.5f, 0.5f), $"+50% ballista durability on top of the crossbow's: {half:0} (expected {plain * 1.5f:0})");

            float life1 = BallistaLifetime(p);

            Rows(new Mod(Stat.EffectDurationPct, 0.5f));

            yield return W(0.2f);

            float life1half = BallistaLifetime(p);

            // Only the Ballista-scoped 25% applies: 12 × 1.25 = 15 s.
            Rows(new Mod(Stat.EffectDurationPct, 0.25f) { Overs = new[] { Subject.Ballista } });

            yield return W(0.2f);

            float life1quarterB = BallistaLifetime(p);

            // A Construct-scoped and a general 25% add into one sum: 12 × (1 + 0.25 + 0.25) = 18
            // s, not 12 × 1.25 × 1.25.
            Rows(new Mod(Stat.EffectDurationPct, 0.25f) { Overs = new[] { Subject.Construct } }, new Mod(Stat.EffectDurationPct, 0.25f));

            yield return W(0.2f);

            float life1mixed = BallistaLifetime(p);

            // A Minion-only modifier must not reach the ballista, so 12 s is expected.
            Rows(new Mod(Stat.EffectDurationPct, 0.5f) { Overs = new[] { Subject.Minion } });

            yield return W(0.2f);

            float life1miss = BallistaLifetime(p);

            Rows(new Mod(Stat.EffectDurationPct, 0.5f) { Form = Form.More });

            yield return W(0.2f);

            float life1more = BallistaLifetime(p);

            Rows();
            yield return W(0.2f);

            Ac(Near(life1, 12f, 0.05f), $"lifetime by default {life1:0.##} s (12)");
            Ac(Near(life1half, 18f, 0.05f) && Near(life1quarterB, 15f, 0.05f) && Near(life1mixed, 18f, 0.05f) && Near(life1miss, 12f, 0.05f) && Near(life1more, 18f, 0.05f),
                $"effect duration: +50% general {life1half:0.##} (18), +25% Ballista {life1quarterB:0.##} (15), +25% Construct and +25% general in one sum {life1mixed:0.##} (18), +50% Minion only {life1miss:0.##} (12), 50% more {life1more:0.##} (18)");

            Piece prefab = Ballista.PiecePrefab.GetComponent<Piece>();
            // Iterates a copy made by ToArray, so destroying ballistas can't disturb the loop;
            // only this player's ballistas are removed.
            foreach (BallistaPiece b in BallistaPiece.All.ToArray())
                if (b != null && b.Builder == p.GetPlayerID()) ZNetScene.instance.Destroy(b.gameObject);
            yield return W(0.5f);

            BallistaPiece built = PlaceBallista(p, prefab);
            yield return W(0.1f);
            if (built == null) { Ac(false, "no ballista set up"); Ballista.TestNoDrain = true; yield break; }

            WearNTear wnt = built.GetComponent<WearNTear>();
            ZDOID id = built.Id;
            // Health gets a 3% tolerance, since drain has already started by the time it is read.
            Ac(Near(built.MaxHealth, plain, 0.5f) && Near(built.Health, plain, plain * 0.03f) && Near(built.Lifetime, 12f, 0.05f),
                $"set up full: {built.Health:0}/{built.MaxHealth:0}, lifetime {built.Lifetime:0.##}");

            float t0 = Time.time;
            yield return W(3f);

            float passed = Time.time - t0;
            float left = built.Health / built.MaxHealth;
            // Drain is linear over the lifetime: after 3 s of 12 about 75% should remain.
            Ac(Near(left, 1f - passed / 12f, LumAbsFloor), $"after {passed:0.0} s {left:P0} left (expected {1f - passed / 12f:P0}), {built.SecondsLeft:0.0} s to go");
            string hover = built.Turret.GetHoverText();
            int tl = hover.IndexOf("falls apart");
            // Shows at most 36 characters from the match, with newlines flattened for the log
            // line.
            Ac(tl >= 0, "the hover tells the time: «" + (tl >= 0 ? hover.Substring(tl, Mathf.Min(36, hover.Length - tl)) : hover).Replace('\n', ' ') + "»");

            // Backdates the last repair so Repair isn't refused because of a recent one.
            wnt.m_lastRepair = -10f;
            bool repaired = wnt.Repair();

            yield return W(0.3f);
            Ac(repaired && built.Health / built.MaxHealth > 0.94f, $"the hammer gives it back: repaired {repaired}, {built.Health / built.MaxHealth:P0}");

            float from = Time.time;
            // Polls for up to 16 s; built compares equal to null once Unity has destroyed the
            // object.
            while (built != null && Time.time - from < 16f) { yield return W(0.1f); }

            float fell = Time.time - from;
            // After a full repair a 12 s lifetime should end it between 10 and 13.5 s, and its ZDO
            // must be gone too.
            Ac(built == null && ZDOMan.instance.GetZDO(id) == null && fell > 10f && fell < 13.5f,
                $"at zero it falls: {fell:0.0} s after the repair (about 12), record gone {ZDOMan.instance.GetZDO(id) == null}");

            Rows(new Mod(Stat.EffectDurationPct, 1f));
            yield return W(0.2f);

            built = PlaceBallista(p, prefab);

            yield return W(0.1f);
            // Modifiers are cleared right after placement, so the check below shows the lifetime
            // is fixed when the ballista is set up.
            Rows();
            if (built != null)
            {
                Ac(Near(built.Lifetime, 24f, 0.05f), $"a standing ballista keeps the lifetime it was set up with: {built.Lifetime:0.##} (24)");

                ZDO z = built.GetComponent<ZNetView>().GetZDO();
                float before = built.Health / built.MaxHealth;
                // Moving the stored drain value back by 12000 stands for 12 s of unobserved time;
                // against a 24 s lifetime that should cost half the health.
                z.Set("pt_bal_drain", z.GetLong("pt_bal_drain", 0L) - 12000);

                yield return W(1f);

                Ac(built != null && Near(built.Health / built.MaxHealth, before - 0.5f, 0.1f), $"12 s nobody saw cost half: {before:P0} -> {(built != null ? built.Health / built.MaxHealth : 0f):P0}");

                // Round-trips a snapshot through Encode and Decode and expects lifetime and
                // durability to survive it.
                SiegeMaster.PackedBallista pb = SiegeMaster.PackedBallista.Decode(new SiegeMaster.PackedBallista { Snap = built.Snapshot, Health = 100f }.Encode());
                bool rest = pb != null && Near(pb.Snap.Lifetime, 24f, 0.05f) && Near(pb.Snap.Durability, plain, 0.5f);
                Ac(rest, $"packed and back: lifetime {pb?.Snap.Lifetime:0.##}, durability {pb?.Snap.Durability:0}");
                ZNetScene.instance.Destroy(built.gameObject);
            }
            else { Ac(false, "no second ballista"); }

            Ballista.TestNoDrain = true;

            string saved = p.m_customData.TryGetValue("pt.halls.marks", out string kv) ? kv : null;
            int level = 1;
            while (level < 200 && Encounters.Halls.HallsDefs.TierOf(level) < 1) level++;

            var map = new Encounters.HallMaps.HallMap { Level = level };
            int tier = Encounters.Halls.HallsDefs.TierOf(level);
            // The stored marks are removed, then set to this tier, to compare text without and
            // with the mark; the player's original value is restored afterwards.
            p.m_customData.Remove("pt.halls.marks");
            string notTaken = Encounters.HallMaps.HallMapWindow.PointsMark(p, map);
            p.m_customData["pt.halls.marks"] = tier.ToString();
            string taken = Encounters.HallMaps.HallMapWindow.PointsMark(p, map);
            string levelZero = Encounters.HallMaps.HallMapWindow.PointsMark(p, new Encounters.HallMaps.HallMap { Level = 0 });
            if (saved != null) p.m_customData["pt.halls.marks"] = saved; else p.m_customData.Remove("pt.halls.marks");

            // "+2" must appear only for an unmarked tier and never for level 0.
            Ac(notTaken.Contains("+2") && !taken.Contains("+2") && notTaken != taken && !levelZero.Contains("+2"), $"halls book, tier {tier}: not taken «{notTaken}», taken «{taken}», level 0 «{levelZero}»");

            // The crossbow is removed and modifiers cleared before the summary line reports
            // failures and logged errors.
            if (xbow != null) p.GetInventory().RemoveItem(xbow);
            Clear(p);
            Rows();
            Line("  ballistalife1107: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
