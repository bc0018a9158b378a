/*
 * Runs one self-test coroutine against the local player as four checks in a fixed order. Each
 * check builds what it needs (items, stat rows, spawned objects), waits out frames or physics
 * steps with yields, and records a pass or fail through Ac before it tears down. The failure
 * counter acBad and the error capture opened by ErrStart are shared by all four checks, and both
 * are read once at the end for a single summary line. Clear and Rows run between checks, so no
 * check inherits rows or equipment from the one before.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    // In-game self-test steps, each a coroutine run against the local player.
    public static partial class SelfTest
    {
        #region Inbox 1119b: gear effects on the Trinkets

        // A trinket's own duration affix lengthens its activation, and is not held as a
        // live stat row while the activated effect runs.
        static IEnumerator Inbox1119bStep(Player p)
        {
            // Opens the error capture; ErrStop at the end closes it, and its result goes into the
            // summary.
            ErrStart();
            // Zeroed here so the summary reports only this step's failures.
            acBad = 0;
            Clear(p);
            Rows();
            yield return ToArena(p);
            // Captured once and used again in the ballista check to add bolts.
            var inv = p.GetInventory();
            LootCatalog.Ensure();
            var brooch = LootCatalog.Find("trinket.duration");
            var base0 = Give(p, "TrinketBronzeHealth");
            var trinket = Give(p, "TrinketBronzeHealth");
            bool present = brooch != null && base0 != null && trinket != null;
            if (!present)
                Ac(false, $"t2377 set-up: def {brooch != null}, trinkets {base0 != null}/{trinket != null}");
            else
            {
                // Prefers the tier with Id "T3", falling back to the first tier when no tier has
                // that Id.
                var tier = brooch.Tiers.Find(t => t.Id == "T3") ?? brooch.Tiers[0];
                // The fixed seed makes the rolled value repeat from run to run.
                var brDraft = LootRoller.Rematerialize(brooch, tier, ItemTags.Of(trinket), new System.Random(2377));
                // The envelope goes onto the second trinket only, so base0 stays a plain copy to
                // compare against.
                new GearEnvelope { Guid = "t2377", Origin = "selftest", ItemLevel = 100,
                                   Affixes = { brDraft } }.Write(trinket);
                ItemAffixes.Invalidate(trinket);

                // With no current progress, stats is null and duration falls back to 0.
                var stats = Progress.Current?.Stats;
                var se = trinket.m_shared.m_fullAdrenalineSE;
                float own = TrinketEffects.OwnDurationInc(trinket);
                float plain = TrinketEffects.Seconds(base0, se, stats, false);
                float mine = TrinketEffects.Seconds(trinket, se, stats, false);
                float duration = stats != null ? stats.Total(Stat.TrinketDurationPct) : 0f;
                float expected = plain * (EffectDuration.Local(duration + own) /
                                          EffectDuration.Local(duration));
                Ac(own > 0.1f, $"t2377 the brooch's own activation row reads {own:P0} trinket duration (rolled {brDraft.Mods[0].Rolled})");
                Ac(Mathf.Abs(mine - expected) < 0.05f && mine > plain,
                   $"t2377 the activation lasts {plain:0.0} s plain, {mine:0.0} s with the row (expected {expected:0.0})");

                // Only the modified trinket is worn, so the activation below can come only from
                // it.
                p.UnequipAllItems();
                yield return W(0.2f);
                p.EquipItem(trinket, true);
                yield return W(ArenaBumpsMax);
                // A null effect yields hash 0. Any effect left from an earlier run is removed so
                // that the activation starts with a full duration.
                int hash = se != null ? se.NameHash() : 0;
                p.GetSEMan().RemoveStatusEffect(hash, true);
                yield return W(0.2f);
                float base0Duration = Progress.Current?.Stats?.Total(Stat.TrinketDurationPct) ?? 0f;
                bool on = TrinketEffects.Activate(p, Progress.Current?.Stats);
                yield return W(ArenaBumpsMax);
                StatusEffect live = p.GetSEMan().GetStatusEffect(hash);
                // Remaining time is the lifetime minus the time already elapsed; a missing effect
                // counts as 0.
                float left = live != null ? live.m_ttl - live.m_time : 0f;
                // Requires at least 0.5 s beyond the plain duration, so a rounding difference
                // alone cannot pass.
                Ac(on && live != null && left > plain + 0.5f,
                   $"t2377 worn brooch activated: the effect has {left:0.0} s left (plain would be {plain:0.0}, with the row {mine:0.0})");
                float after = Progress.Current?.Stats?.Total(Stat.TrinketDurationPct) ?? 0f;
                Ac(Mathf.Abs(after - base0Duration) < 0.001f,
                   $"t2377 the row is not held as a live row during the activation: trinket duration {base0Duration:P0} -> {after:P0}");
                p.GetSEMan().RemoveStatusEffect(hash, true);
                p.UnequipAllItems();
            }
            // Resets the player and the stat rows before the ballista check.
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);
            #endregion
            #region Inbox 1143 & 1144: sweep a ballista away
            // A placed ballista must not block its builder: the player's body ignores its
            // colliders, and a push along the shot lane carries the player through it.
            {
                // The player's own ballistas from earlier runs are removed first.
                foreach (var stale in BallistaPiece.All.ToArray())
                    if (stale != null && stale.Builder == p.GetPlayerID())
                        ZNetScene.instance.Destroy(stale.gameObject);
                // The crossbow is put on the hotbar and 50 iron bolts are equipped before the
                // ballista is placed.
                var kit = Kit(Give(p, "CrossbowArbalest"));
                OnHotbar(p, kit);
                var ammo = inv.AddItem("BoltIron", 50, 1, 0, 0L, "", false, false);
                p.EquipItem(ammo, true);
                yield return W(ArenaBumpsMax);
                var fwd = Fw(p);
                // The ballista is placed on the ground 3 m ahead, facing along the player's
                // forward direction.
                var at = Ground(p.transform.position + fwd * 3f);
                p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), at,
                             Quaternion.LookRotation(fwd), false, false);
                // Because the player's older ballistas were destroyed above, the last match is the
                // one just placed.
                var ball = BallistaPiece.All.LastOrDefault(x => x.Builder == p.GetPlayerID());
                yield return W(1.6f);
                if (ball == null) Ac(false, "t2372 set-up: no ballista");
                else
                {
                    // Every solid collider pair between the player and the ballista must be ignored.
                    var mineCols = p.GetComponentsInChildren<Collider>(true)
                        .Where(c => c != null && !c.isTrigger).ToArray();
                    var ballCols = ball.GetComponentsInChildren<Collider>(true)
                        .Where(c => c != null && !c.isTrigger).ToArray();
                    // Every solid pair is counted; requiring examined > 0 keeps a case with no
                    // colliders from passing with 0/0.
                    int examined = 0, passed = 0;
                    foreach (var mineCol in mineCols)
                    foreach (var ballCol in ballCols)
                    {
                        examined++;
                        if (Physics.GetIgnoreCollision(mineCol, ballCol)) passed++;
                    }
                    Ac(examined > 0 && passed == examined,
                       $"t2372 the player's body ignores the ballista's colliders: {passed}/{examined}");
                    // Starts 2 m before the ballista's centre on the shot lane, lifted 0.2 m so
                    // the player does not begin inside the ground.
                    Vector3 on = Ground(at - fwd * 2f);
                    Move(p, on + Vector3.up * 0.2f);
                    yield return W(0.4f);
                    var rb = p.GetComponent<Rigidbody>();
                    float moved = 0f;
                    // Moves at 3 m/s over 1.5 s of fixed steps, about 4.5 m in total. Starting 2 m
                    // short, an unblocked player ends about 2.5 m past the centre.
                    while (moved < 1.5f)
                    {
                        if (rb != null) rb.MovePosition(rb.position + fwd * 3f * Time.fixedDeltaTime);
                        yield return new WaitForFixedUpdate();
                        moved += Time.fixedDeltaTime;
                    }
                    // Signed distance past the centre along the lane; it stays small or negative
                    // if the ballista stopped the player.
                    float along = Vector3.Dot(p.transform.position - at, fwd);
                    Ac(along > ArenaBumpsMax, $"t2372 pushed 4.5 m through the ballista: {along:0.0} m past its centre");
                    ZNetScene.instance.Destroy(ball.gameObject);
                }
                // Unequips the bolts only if they are still the equipped ammo.
                if (p.GetAmmoItem() == ammo) p.UnequipItem(ammo, false);
            }
            Clear(p);
            yield return W(ArenaBumpsMax);
            #endregion
            #region Inbox 1119: rage for a real hit, and the loot sweep
            SelfTest.Rows(new Mod(Stat.RageGain, 2f, false)
            {
                Form = Form.Flat,
                Gates = new Gate[] { Gate.On(Trigger.WasHit, 3f, Subject.None) }
            });
            yield return W(0.6f);
            // God mode is turned off so the hit actually deals damage and fires the hit trigger.
            p.SetGodMode(false);
            var creature = ZNetScene.instance.GetPrefab("Greyling");
            // If the prefab is missing, the hit has no attacker and the reported chance is 0.
            Character harasser = creature != null ? UnityEngine.Object.Instantiate(
                creature, p.transform.position + Fw(p) * 3f, Quaternion.identity).GetComponent<Character>() : null;
            yield return W(ArenaBumpsMax);
            float rage0 = Rage.Current;
            float max = Rage.Max;
            var hit = new HitData { m_point = p.GetCenterPoint(), m_dir = Fw(p), m_hitType = HitData.HitType.EnemyHit };
            hit.m_damage.m_blunt = GbClear;
            // Blocking and dodging are turned off, so only evasion could cancel the hit, and
            // evasion is patched out below.
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            if (harasser != null) hit.SetAttacker(harasser);
            var statsOfPlayer = Progress.Current?.Stats;
            float chance = harasser != null && statsOfPlayer != null
                ? Evasion.Chance(Evasion.Rating(p, statsOfPlayer), Evasion.Accuracy(harasser)) : 0f;
            // Snapshots of the counters so the info line can report only this hit's evasions and
            // dodges.
            int evaded0 = IncomingHit.Evaded, dodged0 = IncomingHit.Dodged;
            // Evasion is a roll per hit, so the evasion roll is suppressed for this one hit;
            // the chance is still reported.
            var noRoll = new Harmony("pov.selftest.inbox1119b");
            // The prefix is removed in the finally block, so it never outlives the single Damage
            // call, even if that call throws.
            noRoll.Patch(AccessTools.Method(typeof(Evasion), "TryEvade"),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(NoEvade1119b)));
            float sh0 = EnergyShield.Current;
            float hp0 = p.GetHealth();
            float hitAt = Time.time;
            try { p.Damage(hit); }
            finally { noRoll.UnpatchSelf(); }
            yield return W(0.6f);
            float gain = Rage.Current;
            // Reports WasHit as marked when the time since the trigger is less than the time since
            // the hit plus 0.01 s.
            Line($"  info t2390 health {hp0:0.#} -> {p.GetHealth():0.#}, evasion chance vs the greyling {chance:P0}, evaded/dodged {IncomingHit.Evaded - evaded0}/{IncomingHit.Dodged - dodged0}, WasHit marked {Events.Since(Trigger.WasHit) < Time.time - hitAt + 0.01f}, rune shield {sh0:0.#} -> {EnergyShield.Current:0.#}");
            // A margin of 1.9 leaves slack below the expected +2.
            SelfTest.Ac(max > 0 && gain >= rage0 + 1.9f,
                $"t2390 a creature's hit gives rage: {rage0:0.#} -> {gain:0.#} of {max:0} (+2 expected)");
            // Restores health and removes the greyling before the chest check.
            p.Heal(1000f, false);
            if (harasser != null) ZNetScene.instance.Destroy(harasser.gameObject);
            SelfTest.Rows();
            yield return W(ArenaBumpsMax);

            // An opened world chest that is emptied gets a refill time, and once that time is
            // due the chest refills its content in place.
            {
                // A SecondSweep row is active while the chest is opened, emptied and backdated.
                SelfTest.Rows(new Mod(Stat.SecondSweep, 1f, false));
                yield return W(0.6f);
                var chestPrefab = ZNetScene.instance.GetPrefab("TreasureChest_blackforest");
                GameObject world = chestPrefab != null ? UnityEngine.Object.Instantiate(
                    chestPrefab, Ground(p.transform.position + Fw(p) * 2f), Quaternion.identity) : null;
                yield return W(0.5f);
                var chest = world != null ? world.GetComponent<Container>() : null;
                if (chest == null) { Ac(false, "t2373 set-up: no world chest"); }
                else
                {
                    // Opens the chest as the player would; seen records its starting content.
                    chest.Interact(p, false, false);
                    yield return W(0.8f);
                    int seen = chest.GetInventory().NrOfItems();
                    bool opened = InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == chest;
                    chest.GetInventory().RemoveAll();
                    yield return W(ArenaBumpsMax);
                    var nv = chest.m_nview.GetZDO();
                    float at = nv.GetFloat("pt.sweep.at", 0f);
                    Ac(opened && seen > 0 && at > 0f,
                        $"t2373 a world chest opened ({opened}) with {seen} items, emptied: refill time set {at > 0f} (world chest {WorldChests.IsWorld(chest)})");
                    InventoryGui.instance.Hide();
                    yield return W(0.8f);
                    double tod = ZNet.instance.GetTimeSeconds();
                    // One sweep period in seconds, from the tunable day count times the day
                    // length.
                    double ns = Tunables.Of("sweep.days") * EnvMan.instance.m_dayLengthSec;
                    // Backdates the stored time by a full period plus 10 s so the refill is
                    // already due.
                    nv.Set("pt.sweep.at", (float)(tod - ns - 10.0));
                    // Invoked by reflection; the null-conditional call skips the invoke if the
                    // method cannot be found.
                    AccessTools.Method(typeof(Container), "CheckForChanges")?.Invoke(chest, null);
                    yield return W(ArenaBumpsMax);
                    int kept = chest.GetInventory().NrOfItems();
                    // Passes only if items are back and the stored time has been cleared to 0 or
                    // below.
                    Ac(kept > 0 && nv.GetFloat("pt.sweep.at", 0f) <= 0f,
                        $"t2373 when due the chest refills: {kept} items (in use {chest.IsInUse()})");
                    ZNetScene.instance.Destroy(world);
                }
                Rows();
                yield return W(ArenaBumpsMax);
            }

            // A final reset, then one summary line with the failure count from acBad and the
            // errors from ErrStop.
            Clear(p);
            Rows();
            Line("  inbox1119b: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
            #endregion
        }
    }
}
