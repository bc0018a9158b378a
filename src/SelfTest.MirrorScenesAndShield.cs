/*
 * Two coroutine self-tests run scripted scenes and record each expectation through Ac, with a
 * readable message that includes the measured numbers. The mirror test runs showcase commands one
 * after another: harvest, swallow, bosses and world horde. Each scene waits on a time-capped loop,
 * counts what is left near the arena spot, and destroys what it made so the next count starts from
 * nothing. The shield test checks the catalogue entry, the rolled rows and the tooltip text. It
 * then works through the health-to-shield arithmetic, the out-of-combat recharge, and how the
 * combat lock behaves when the item is equipped and unequipped. Both tests reset acBad and pair
 * ErrStart with ErrStop, so the final summary line counts only that step's failures and errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator MirrorScenes1203Step(Player p)
        {
            // ErrStart opens the error capture whose result ErrStop returns into the closing
            // summary line, so the two must stay paired on every path.
            ErrStart();
            acBad = 0;
            yield return ToArena(p);
            p.SetGodMode(true);
            // Every "near" check below measures 40 units horizontally from this starting spot, so
            // later teleports into the mirror do not move the search area.
            Vector3 at0 = p.transform.position;

            Line("  " + MirrorShowcase.Run(p, new[] { "harvest", "14" }));
            // Waits at least 2 s, then polls every 0.5 s until the showcase object is gone; the 60
            // s cap from t0 keeps a stuck scene from hanging the whole test.
            float t0 = Time.time;
            yield return W(2.0f);
            while (GameObject.Find("PoV_MirrorShowHarvest") != null && Time.time - t0 < 60f)
                yield return W(0.5f);
            yield return W(4.0f); // the drop lands before it is counted

            // Passing needs both no stand left and at least one filled-totem drop, meaning the
            // totem turned into a Shard rather than just vanishing; on failure the message shows
            // how full the remaining stand got.
            int shards = 0;
            foreach (var d in ItemDrop.s_instances)
                if (d != null && Utils.GetPrefabName(d.gameObject) == "PT_MirrorTotemFull" && Utils.DistanceXZ(d.transform.position, at0) < 40f)
                    shards++;
            var stands = StandsNear(at0, 40f);
            Ac(stands.Count == 0 && shards >= 1, $"harvest: the totem filled and fell as a Shard (stands left {stands.Count}" +
                                                (stands.Count > 0 ? $", holding {stands[0].Filled:0.##} of {stands[0].Room:0}" : "") + $", shards {shards})");
            // Iterates over a copy because destroying items while walking the live list would
            // disturb the enumeration; every filled totem is removed regardless of distance, so no
            // later scene sees one.
            foreach (var d in new List<ItemDrop>(ItemDrop.s_instances))
                if (d != null && Utils.GetPrefabName(d.gameObject) == "PT_MirrorTotemFull")
                {
                    // Ownership is claimed before the network destroy, so the object is removed
                    // through its owner rather than left behind on other peers.
                    d.GetComponent<ZNetView>()?.ClaimOwnership();
                    ZNetScene.instance.Destroy(d.gameObject);
                }

            Line("  " + MirrorShowcase.Run(p, new[] { "swallow", "Eikthyr" }));
            // A fixed 16 s wait, after which exactly one stand must exist and its Record text must
            // name Eikthyr.
            yield return W(16f);
            var filled = StandsNear(at0, 40f);
            Ac(filled.Count == 1 && filled[0].Record.Contains("Eikthyr"), "swallow: the totem drew Eikthyr in (" + (filled.Count > 0 ? filled[0].Record : "no stand") + ")");
            // Stands are removed so the bosses scene starts with no totem near the arena.
            foreach (var s in filled)
            {
                s.GetComponent<ZNetView>()?.ClaimOwnership();
                ZNetScene.instance.Destroy(s.gameObject);
            }
            yield return W(1f);

            Line("  " + MirrorShowcase.Run(p, new[] { "bosses" }));
            yield return IntoMirror(p);
            Ac(MirrorRoom.Active != null, "bosses: stepped through the totem's mirror");
            MirrorEventTotem totem = null;
            // Polls up to 5 s in 0.3 s steps, because the totem inside the mirror may appear only
            // after the room is built.
            float waitT = Time.time;
            while (totem == null && Time.time - waitT < 5f)
            {
                totem = UnityEngine.Object.FindObjectOfType<MirrorEventTotem>();
                yield return W(0.3f);
            }
            Ac(totem != null, "bosses: the totem stands on the far side");

            if (totem != null)
            {
                Vector3 spot = totem.transform.position;
                // The player is placed 2.2 units from the totem on the side they already stand;
                // under 0.1 units horizontally the direction falls back to forward, avoiding a
                // zero vector that cannot be normalized.
                Vector3 dir = p.transform.position - spot;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
                Vector3 stand = spot + dir.normalized * 2.2f;
                if (ZoneSystem.instance.GetGroundHeight(stand, out float ground)) stand.y = ground;
                p.transform.position = stand;
                var rig = p.GetComponent<Rigidbody>();
                // Rigidbody position and velocity are set too, and SyncTransforms follows, so the
                // raycasts below see the new spot at once instead of after the next physics step.
                if (rig != null) { rig.position = stand; rig.velocity = Vector3.zero; }
                Physics.SyncTransforms();
                // Aims from eye height (1.7 above the feet) to 1.4 above the totem's base; at 2.2
                // units away on level ground this looks slightly downward.
                Vector3 toHead = (spot + Vector3.up * 1.4f) - (stand + Vector3.up * 1.7f);
                p.SetLookDir(toHead.normalized);
                yield return W(1.2f);

                // FindHoverObject is private and has out parameters; reflection writes the out
                // values back into this array, and index 0 holds the hovered object.
                object[] hoverOut = new object[2];
                AccessTools.Method(typeof(Player), "FindHoverObject").Invoke(p, hoverOut);
                GameObject hover = hoverOut[0] as GameObject;
                string hoverName = hover != null ? hover.name : "nothing";

                // Diagnostic only: lists every collider on the camera's forward ray within 50
                // units, using the player's interact mask and sorted nearest first, so a failure
                // shows what blocked the cursor.
                string ray = "";
                var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
                if (cam != null)
                {
                    var hits = Physics.RaycastAll(cam.position, cam.forward, 50f, AccessTools.FieldRefAccess<Player, int>("m_interactMask")(p));
                    System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    foreach (var hh in hits)
                    {
                        ray += $"{hh.collider.name}[{LayerMask.LayerToName(hh.collider.gameObject.layer)}] {hh.distance:0.0} m; ";
                    }
                }
                Ac(hover != null && hover.GetComponentInParent<MirrorEventTotem>() != null, $"bosses: the totem is under the cursor (hover {hoverName}; the ray hits: {ray})");
                // Falls back to the totem itself when nothing is hovered, so the wake is still
                // tried and the run check below stays meaningful.
                AccessTools.Method(typeof(Player), "Interact").Invoke(p, new object[] { hover != null ? hover : totem.gameObject, false, false });
                yield return W(1.0f);
                // With no active room, Of receives null, and the check reports "no record" instead
                // of throwing.
                MirrorEncounter openRecord = MirrorEncounter.Of(MirrorRoom.Active != null ? MirrorRoom.Active.Glass : null);
                Ac(openRecord != null && openRecord.Running, "bosses: E wakes it (running " + (openRecord != null ? openRecord.Running.ToString() : "no record") + ")");
                // Samples once a second for 30 s, keeping peaks of all mirror creatures and of
                // bosses separately; passing needs seven bosses standing at the same moment.
                int most = 0, mostBosses = 0;
                float tb = Time.time;
                while (Time.time - tb < 30f)
                {
                    int all = MirrorMobs(out int bosses, out _);
                    most = Mathf.Max(most, all);
                    mostBosses = Mathf.Max(mostBosses, bosses);
                    yield return W(1f);
                }
                Ac(mostBosses >= 7, $"bosses: they pour out ({mostBosses} bosses standing at once, {most} creatures)");
                // Iterates a copy of the list while destroying, and touches only creatures the
                // mirror owns.
                foreach (var c in Character.GetAllCharacters().ToList())
                    if (c != null && PassiveTree.Encounters.Mirror.MirrorRules.OfMirror(c)) { c.m_nview?.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
            }
            // Leaving the mirror and clearing it gives the horde scene a fresh encounter.
            yield return OutOfMirror(p);
            MirrorCommand.Run(p, new[] { "clear" });
            yield return W(1f);

            Line("  " + MirrorShowcase.Run(p, new[] { "world", "horde" }));
            yield return IntoMirror(p);
            // peakBands is the band count at the sample with the most creatures, not its own
            // maximum. Only a strictly higher count updates both values, so ties keep the first
            // peak. Passing needs 18 or more at once in exactly one band.
            int peak = 0, peakBands = 0;
            float th = Time.time;
            while (Time.time - th < 20f)
            {
                int n = MirrorMobs(out _, out int bands);
                if (n > peak) { peak = n; peakBands = bands; }
                yield return W(1.0f);
            }
            Ac(peak >= 18 && peakBands == 1, $"world horde: waves pile up without waiting ({peak} at once), one band ({peakBands} group(s))");
            foreach (var c in new List<Character>(Character.GetAllCharacters()))
                if (c != null && PassiveTree.Encounters.Mirror.MirrorRules.OfMirror(c)) { c.m_nview?.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
            yield return OutOfMirror(p);
            MirrorCommand.Run(p, new[] { "clear" });
            Line("  mirrorscenes1203: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        /// <summary>The unique mirror shield: its rows, its share of maximum health as rune shield, its recharge out of combat and its lock in combat</summary>
        static IEnumerator MirrorShield1205Step(Player p)
        {
            // Clear and an empty Rows call here match the ones at the end, so the step starts and
            // leaves the same state.
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return ToArena(p);
            // The checks below expect out of combat after TestQuiet and in combat after Touch.
            PassiveTree.Calm.TestQuiet();

            UniqueGear.Def def = UniqueGear.Find("PT_Unique_MirrorShield");
            Ac(def != null && def.Kind == "shield" && def.Loot && def.Rows.Count == 5, "catalogue: a unique shield in loot with five rows" + (def != null ? " (" + def.Rows.Count + ")" : ""));
            var shield = GiveRaw(p, "PT_Unique_MirrorShield");
            yield return null;
            // The "pt.unid" key is removed so the rarity, envelope and tooltip checks read the
            // shield without it.
            if (shield != null && shield.m_customData != null) shield.m_customData.Remove("pt.unid");
            Ac(shield != null && Rarity.Of(shield) == ItemRarity.Unique, "the item exists and is unique");
            // Everything after this dereferences shield and def, so a missing item ends the step
            // early with its failure count.
            if (shield == null || def == null) { Line("  mirrorshield1205: " + acBad + " FAIL(s); errors: " + ErrStop()); yield break; }
            var env = GearEnvelope.Of(shield);
            Ac(env != null && env.Affixes.Count == 5 && env.Affixes.All(a => a.Tier == def.TierId), "five rows rolled in the shield's own tier " + def.TierId);
            // Tags are stripped and the text lowercased, so the phrase checks ignore formatting
            // and case.
            string probe = string.Join(" / ", ItemTooltip.AffixProbe(shield, null).Select(ItemTooltip.StripTags).ToArray());
            Line("  rows: " + probe);
            string pl = probe.ToLowerInvariant();
            Ac(pl.Contains("cannot gain or recover rune shield") && pl.Contains("in combat"), "the lock reads «you cannot gain or recover rune shield while in combat»");
            Ac(pl.Contains("of maximum health is added to maximum rune shield"), "the share of maximum health added to maximum rune shield is written");
            Ac(pl.Contains("as rune shield per second") && pl.Contains("out of combat"), "the recharge reads as a share of maximum health per second out of combat");
            Ac(pl.Contains("block power") && pl.Contains("increased maximum health"), "block power and maximum health are written");

            p.UnequipAllItems();
            yield return W(0.2f);
            // Baseline with nothing worn: 100 flat shield and 500 flat health, so bare is the
            // maximum before the shield adds anything.
            Rows(new Mod(Stat.ShieldFlat, 100f, false), new Mod(Stat.MaxHealthFlat, 500f, false));
            yield return W(0.5f);
            float bare = EnergyShield.Max;
            p.EquipItem(shield, true);
            yield return W(0.5f);
            var eff = Progress.Current.Stats;
            var own = GearEvaluator.CharacterRows(shield);
            float share = eff.Get(Stat.ShieldFromHealthPct);
            float hp = p.GetMaxHealth();
            float with = EnergyShield.Max;
            float health = own.Where(m => m.Key == Stat.MaxHealthPct).Sum(m => m.Value);
            float block = own.Where(m => m.Key == Stat.BlockPowerPct).Sum(m => m.Value);
            float pct0 = eff.Get(Stat.ShieldPct);
            Ac(p.IsItemEquiped(shield) && own.Count >= 5, "worn; its rows on the wearer: " + string.Join(AgComma, own.Select(m => m.Key + " " + m.Value.ToString("0.###")).ToArray()));
            // The bounds sit a hair outside the rolled ranges to absorb float rounding, for
            // example 0.349 to 0.601 for 35-60%.
            Ac(share >= 0.349f && share <= 0.601f, $"{share:P0} of maximum health as rune shield (35-60%)");
            Ac(health >= 0.099f && health <= 0.151f, $"{health:P0} increased maximum health (10-15%)");
            Ac(block >= 0.199f && block <= 0.301f, $"{block:P0} increased block power (20-30%)");
            float got = hp * share;
            // Backs out the flat part: if with = 340, hp = 600, share = 0.4 and pct0 = 0, then got
            // = 240 and flat0 = 100.
            float flat0 = (with - got) / Mathf.Max(0.01f, 1f + pct0);
            Ac(Mathf.Abs((with - bare) - got) < 1f, $"maximum rune shield {bare:0} -> {with:0}: +{with - bare:0} = {share:P0} of {hp:0} health ({got:0})");
            // it folds once: an increased-shield row sees the shield it already gave rather than the wearer's own
            Rows(new Mod(Stat.ShieldFlat, 100f, false), new Mod(Stat.MaxHealthFlat, 500f, false), new Mod(Stat.ShieldPct, 1f, false));
            yield return W(0.5f);
            float next = EnergyShield.Max, hp2 = p.GetMaxHealth();
            // A +100% row raises the increase by 1, so only the flat part scales: 100 × 2 + 600 ×
            // 0.4 = 440, with the health share added unscaled.
            float want = flat0 * (2f + pct0) + hp2 * share;
            Ac(Mathf.Abs(next - want) < 1f, $"+100% increased rune shield: {with:0} -> {next:0} (expected {want:0}) - the health share ({hp2 * share:0}) is not increased again");
            // Drops the percentage row again, so the recharge checks use the plain baseline.
            Rows(new Mod(Stat.ShieldFlat, 100f, false), new Mod(Stat.MaxHealthFlat, 500f, false));
            yield return W(0.5f);

            PassiveTree.Calm.TestQuiet();
            yield return null;
            yield return W(ArenaBumpsMax);
            eff = Progress.Current.Stats;
            hp = p.GetMaxHealth();
            float max = EnergyShield.Max;
            float flat = eff.Flat(Stat.ShieldRegenPct);
            float rate = EnergyShield.RechargePerSecond(eff, max);
            Ac(!EnergyShield.Locked && Conditions.Active(Condition.OutOfCombat, 0f, Subject.None) && !Conditions.Active(Condition.InCombat, 0f, Subject.None), "out of combat: no lock, the conditions agree");
            // Regen must be 15-25% of maximum health with 0.5 slack; at 600 health that is 89.5 to
            // 150.5 per second.
            Ac(flat >= hp * 0.15f - 0.5f && flat <= hp * 0.25f + 0.5f, $"+{flat:0.#} rune shield recharge per second = {flat / Mathf.Max(1f, hp):P0} of {hp:0} maximum health (15-25%)");
            EnergyShield.Current = 0f;
            EnergyShield.StartRecharge();
            float t = Time.time;
            yield return W(0.5f);
            float elapsed = Time.time - t;
            float now = EnergyShield.Current;
            // Expected fill is rate × elapsed capped at max; at 120/s over 0.5 s that is 60, with
            // a tolerance of the larger of 3 and 25% (15 here).
            float fill = Mathf.Min(max, rate * elapsed);
            Ac(now > 0f && Mathf.Abs(now - fill) < Mathf.Max(3f, fill * 0.25f), $"recharged {now:0.#} in {elapsed:0.00} s at {rate:0.#}/s (expected {fill:0.#})");
            // Starting 1 below max and waiting must land within 0.01 of max, showing the recharge
            // stops at the cap.
            EnergyShield.Current = max - 1f;
            EnergyShield.StartRecharge();
            yield return W(ArenaBumpsMax);
            Ac(EnergyShield.Current <= max + 0.01f && EnergyShield.Current >= max - 0.01f, $"never past the maximum: {EnergyShield.Current:0.#} / {max:0.#}");

            // ---- in combat the recharge and the gains are frozen ----
            PassiveTree.Calm.Touch();
            yield return null;
            yield return W(ArenaBumpsMax);
            Ac(Conditions.Active(Condition.InCombat, 0f, Subject.None) && Progress.Current.Stats.Has(Stat.ShieldGainLock) && EnergyShield.Locked, "in combat: the lock row holds and the shield is locked");
            // The same empty-pool recharge that worked out of combat must now leave the pool at
            // zero.
            EnergyShield.Current = 0f;
            EnergyShield.StartRecharge();
            yield return W(0.5f);
            Ac(EnergyShield.Current <= 0.001f, $"no recharge in combat ({EnergyShield.Current:0.##})");
            Ac(!EnergyShield.Regenerating, "the bar shows no recharge");
            EnergyShield.Feed(50f);
            // FeedSpill must hand back the whole 50, as nothing of it may enter while locked.
            float spill = EnergyShield.FeedSpill(50f);
            Ac(EnergyShield.Current <= 0.001f && spill >= 49.99f, $"Feed gives nothing, FeedSpill returns all of it ({spill:0.#})");
            // Adds a restore-40-shield-on-kill row, then fires a local kill event to check the
            // lock also blocks triggered gains.
            Rows(new Mod(Stat.ShieldFlat, 100f, false), new Mod(Stat.MaxHealthFlat, 500f, false), Row("{\"stat\":\"Restore\",\"subject\":\"OfShield\",\"after\":\"Kill\",\"value\":40}"));
            yield return W(0.5f);
            EventNet.Local(Trigger.Kill, true);
            yield return null;
            Ac(EnergyShield.Current <= 0.001f, $"«+40 rune shield on kill» gives nothing in combat ({EnergyShield.Current:0.##})");

            // ---- taken off mid-fight: the row is gone, the lock holds until the fight is over ----
            p.UnequipAllItems();
            yield return W(ArenaBumpsMax);
            // After unequipping in combat, the lock row is gone from the stats but
            // EnergyShield.Locked still holds for the rest of the fight.
            Ac(!Progress.Current.Stats.Has(Stat.ShieldGainLock) && EnergyShield.Locked, "shield taken off mid-fight: the row is gone, the lock holds");
            EnergyShield.Feed(50f);
            Ac(EnergyShield.Current <= 0.001f, "still nothing comes in without the item, in the same fight");
            PassiveTree.Calm.TestQuiet();
            yield return null;
            yield return W(ArenaBumpsMax);
            // Only after TestQuiet and a wait does the lock open; Feed must then fill the full 50.
            Ac(!EnergyShield.Locked, "the fight is over: the lock opens");
            EnergyShield.Current = 0f;
            EnergyShield.Feed(50f);
            Ac(EnergyShield.Current >= 49.99f, $"without the item, out of combat, Feed fills as before ({EnergyShield.Current:0.#})");
            p.EquipItem(shield, true);
            yield return W(0.4f);
            EnergyShield.Current = 0f;
            EventNet.Local(Trigger.Kill, true);
            yield return null;
            // With the shield back on out of combat, the same kill event must add its 40.
            Ac(EnergyShield.Current >= 39.99f, $"out of combat the same restore on kill gives its 40 ({EnergyShield.Current:0.#})");

            // ---- put on in a fight: its maximum rises at once, its pool stays empty ----
            p.UnequipAllItems();
            yield return W(0.2f);
            PassiveTree.Calm.Touch();
            yield return null;
            EnergyShield.Current = 0f;
            // Equipped after Touch with an empty pool: the maximum must exceed the 100 flat
            // baseline while the pool stays at zero.
            p.EquipItem(shield, true);
            yield return W(0.5f);
            Ac(EnergyShield.Current <= 0.001f && EnergyShield.Max > 100f, $"put on in a fight: the maximum is up ({EnergyShield.Max:0}), the pool stays {EnergyShield.Current:0.##}");
            PassiveTree.Calm.TestQuiet();
            yield return null;
            yield return W(ArenaBumpsMax);

            // ---- taken off: the maximum falls at once, the pool is cut to it ----
            EnergyShield.Current = EnergyShield.Max;
            // The pool is filled first, so the cut after unequipping shows up as Current falling
            // to the new, lower maximum.
            float full = EnergyShield.Current;
            p.UnequipAllItems();
            yield return W(ArenaBumpsMax);
            Ac(EnergyShield.Max < full - 1f && EnergyShield.Current <= EnergyShield.Max + 0.01f, $"taken off: maximum {full:0} -> {EnergyShield.Max:0}, pool cut to {EnergyShield.Current:0}");

            MirrorBossRoll("PT_Unique_MirrorShield", 7, Ac);
            p.UnequipAllItems();
            // Unequip, Clear, empty Rows and TestQuiet return the player to the state the step
            // began from.
            Clear(p);
            Rows(Array.Empty<Mod>());
            PassiveTree.Calm.TestQuiet();
            yield return W(0.2f);
            Line("  mirrorshield1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
        }
    }
}
