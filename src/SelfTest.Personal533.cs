/*
 * Runs one self-test as a coroutine in four phases that share the failure counter bad:
 * per-character achievements against server-wide keys, sceptre and axe damage after base stamping
 * and ascension, packing and redeploying an upgraded Karve, and a kiln fed from a nearby chest
 * whose ownership changes. Each phase starts from Clear and Rows. The achievement phase snapshots
 * player and server state and restores it in a finally block, and the spawned objects are
 * destroyed in finally blocks. ErrStart and ErrStop bracket the run, so the closing summary
 * reports both failed asserts and errors logged during the step.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Returns an IEnumerator with timed waits, so it must be driven as a coroutine; the W
        /// waits only elapse that way.
        /// </summary>
        static IEnumerator Personal533Step(Player p)
        {
            ErrStart();
            // Passed by ref to every Assert, so it stays 0 only when all checks pass; the final
            // summary line reads it.
            int bad = 0;
            Clear(p);
            Rows();
            // God mode is set before the arena move, and the yield waits until the ToArena
            // coroutine has finished.
            p.SetGodMode(true);
            yield return ToArena(p);

            // Snapshots the player's custom data, the player's uniques and the static WorldKeys
            // data dictionary, which is read by reflection. serverKeys is the live dictionary
            // rather than a copy, so later writes change WorldKeys directly; the finally block
            // copies the snapshots back.
            var savedData = new Dictionary<string, string>(p.m_customData);
            var savedUniques = new HashSet<string>(p.m_uniques);
            var serverKeys = (Dictionary<string, string>)
                AccessTools.Field(typeof(WorldKeys), "data").GetValue(null);
            var savedServerKeys = new Dictionary<string, string>(serverKeys);
            var here = WorldKeys.HereForTest;
            const string dungeonKey = "pov_dng_91001_91001";
            const string lootKey = "pov_rune_91002_91002";
            const string loreKey = "pov_mono_drained_91003_91003";
            try
            {
                // Removes every per-character world-key entry and the boss record. ToArray
                // materializes the keys first, because removing from a dictionary while
                // enumerating it throws.
                foreach (var k in p.m_customData.Keys
                    .Where(k => k.StartsWith("pt.wk.") || k.StartsWith("pt.wkn.") ||
                                k == "pt.bosses").ToArray())
                    p.m_customData.Remove(k);
                // Clears defeated_ uniques so the personal boss check below starts from false.
                foreach (var u in p.m_uniques.Where(k => k.StartsWith("defeated_")).ToArray())
                    p.m_uniques.Remove(u);
                // Plants the three achievement keys in the server store with empty values, as
                // records left by others would appear.
                serverKeys[dungeonKey] = "";
                serverKeys[lootKey] = "";
                serverKeys[loreKey] = "";
                // An empty remembered list gives the character a fresh record for this world, so
                // Has must be false even though serverKeys holds all three keys.
                WorldKeys.TestPutCopy(p, here, new string[0], null);
                Expect(!WorldKeys.Has(dungeonKey) && !WorldKeys.Has(lootKey) &&
                       !WorldKeys.Has(loreKey) && WorldKeys.EarnedAll(p).Count == 0,
                    "t1794 fresh character ignores pre-existing server achievements",
                    ref bad);
                // The key is added straight to the native global set; GetGlobalKey must still
                // return false. The finally removes it even if the assert throws.
                ZoneSystem.instance.m_globalKeys.Add(dungeonKey);
                try
                {
                    Expect(!ZoneSystem.instance.GetGlobalKey(dungeonKey),
                        "t1794 old native global achievement cannot bypass personal lookup",
                        ref bad);
                }
                finally { ZoneSystem.instance.m_globalKeys.Remove(dungeonKey); }

                var zone = ZoneSystem.instance;
                // hadBoss records whether the key already existed, so the finally only removes a
                // key this test added.
                bool hadBoss = zone.GetGlobalKey("defeated_eikthyr");
                try
                {
                    zone.SetGlobalKey("defeated_eikthyr");
                    yield return W(.2f);
                    Expect(!Dungeons.BossSlain(p, "defeated_eikthyr"),
                        "t1794 server boss victory grants no character victory", ref bad);
                }
                finally { if (!hadBoss) zone.RemoveGlobalKey("defeated_eikthyr"); }

                // Set writes into the current character's per-world record; Remembered must then
                // return exactly these three keys.
                WorldKeys.Set(dungeonKey);
                WorldKeys.Set(lootKey);
                WorldKeys.Set(loreKey);
                var mine = WorldKeys.Remembered(p).ToArray();
                Expect(mine.Length == 3 && WorldKeys.EarnedAll(p).Count == 3,
                    "t1794 own deeds enter only the character's per-world record",
                    ref bad);
                // Round-trips the world save through Encode and Decode. None of the three keys may
                // appear, although serverKeys still holds them from the earlier writes.
                var saved = WorldKeys.Decode(WorldKeys.Encode());
                Expect(!saved.ContainsKey(dungeonKey) && !saved.ContainsKey(lootKey) &&
                       !saved.ContainsKey(loreKey),
                    "t1794 world save excludes achievement keys, including legacy server records",
                    ref bad);
                // Installing an empty copy and then calling Restore mimics loading a brand-new
                // character in the same world.
                WorldKeys.TestPutCopy(p, here, new string[0], null);
                WorldKeys.Restore(p); // switching to a brand-new character
                Expect(!WorldKeys.Has(dungeonKey) && WorldKeys.EarnedAll(p).Count == 0,
                    "t1794 switching to fresh character data cannot inherit world deeds",
                    ref bad);
                // Putting the captured mine array back must bring all three achievements back.
                WorldKeys.TestPutCopy(p, here, mine, null);
                Expect(WorldKeys.Has(dungeonKey) && WorldKeys.EarnedAll(p).Count == 3,
                    "t1794 existing character's saved achievements still work", ref bad);
                // Builds a package in the layout ReceiveAll reads: a count of 1 followed by one
                // key and its value. SetPos(0) rewinds it so reading starts at the count. After
                // the call, the earned count must still be 3.
                var oldSync = new ZPackage();
                oldSync.Write(1);
                oldSync.Write("pov_dng_99999_99999");
                oldSync.Write("");
                oldSync.SetPos(0);
                AccessTools.Method(typeof(WorldKeys), "ReceiveAll").Invoke(null, new object[] { oldSync });
                Expect(!WorldKeys.Has("pov_dng_99999_99999") && WorldKeys.EarnedAll(p).Count == 3,
                    "t1794 old server sync cannot add another character's rewards",
                    ref bad);
                // A unique key on the player itself is the personal victory and must count.
                p.AddUniqueKey("defeated_eikthyr");
                Expect(Dungeons.BossSlain(p, "defeated_eikthyr"),
                    "t1794 personal native boss victory still counts", ref bad);
            }
            finally
            {
                p.m_customData.Clear();
                foreach (var kv in savedData) p.m_customData[kv.Key] = kv.Value;
                p.m_uniques.Clear();
                foreach (var key in savedUniques) p.m_uniques.Add(key);
                serverKeys.Clear();
                foreach (var kv in savedServerKeys) serverKeys[kv.Key] = kv.Value;
                // earnedAt is reset to 0 along with the rest of the restored state.
                AccessTools.Field(typeof(WorldKeys), "earnedAt").SetValue(null, 0f);
            }
            Clear(p);
            Rows();

            // Two sceptres come from the same prefab. Only the second is stamped, and it must hit
            // for 0.4 times the unstamped one within 0.01; for example, a legacy hit of 50 must
            // become 20. The first sceptre is read again to prove that stamping the other left it
            // unchanged.
            var scepter = GiveRaw(p, "PT_SceptrePious");
            var scepterDamage = scepter.GetDamage(1, 0f);
            float oldScepterHit = scepterDamage.GetTotalDamage();
            var rp1797 = GiveRaw(p, "PT_SceptrePious");
            ItemBaseRolls.Stamp(rp1797, false);
            scepterDamage = rp1797.GetDamage(1, 0f);
            bool calibrated = Mathf.Abs(scepterDamage.GetTotalDamage() -
                                        oldScepterHit * 0.4f) < 0.01f &&
                              Mathf.Abs(scepter.GetDamage(1, 0f).GetTotalDamage() -
                                        oldScepterHit) < 0.01f;
            Expect(calibrated,
                "t1797 new sceptre calibrated base; unmarked legacy sceptre unchanged",
                ref bad);
            // The ascension tag is read as an empty string when it is missing. The clone must
            // carry the same tag and deal the same damage within 0.01, and the ascended hit may
            // not fall below the calibrated 0.4 times base.
            bool asc = ItemAscension.Apply("PT_BrandBonemass", rp1797, out string ascErr);
            string ascTag = rp1797.m_customData.TryGetValue("pt.ascend", out var ascValue)
                ? ascValue : "";
            scepterDamage = rp1797.GetDamage(1, 0f);
            float ascHit = scepterDamage.GetTotalDamage();
            var withRolledAscension = rp1797.Clone();
            Expect(asc && ascHit >= oldScepterHit * 0.4f &&
                   withRolledAscension.m_customData["pt.ascend"] == ascTag &&
                   Mathf.Abs(withRolledAscension.GetDamage(1, 0f).GetTotalDamage() - ascHit) <
                       0.01f,
                $"t1797 new ascension materialized and cloned unchanged: {ascHit:0.0}, {ascErr}",
                ref bad);

            // Two identical bronze axes receive different essences; the Moder one must deal at
            // least as much as the Bonemass one. The message recomputes both values for display.
            var axeLow = GiveRaw(p, "AxeBronze");
            var axeHigh = GiveRaw(p, "AxeBronze");
            bool ascLow = ItemAscension.Apply("PT_BrandBonemass", axeLow, out _);
            bool ascHigh = ItemAscension.Apply("PT_BrandModer", axeHigh, out _);
            Expect(ascLow && ascHigh &&
                   axeHigh.GetDamage(1, 0f).GetTotalDamage() >=
                   axeLow.GetDamage(1, 0f).GetTotalDamage(),
                $"t1774 Bronze axe higher essence never weaker: Bonemass {axeLow.GetDamage(1, 0f).GetTotalDamage():0.0}, Moder {axeHigh.GetDamage(1, 0f).GetTotalDamage():0.0}",
                ref bad);

            Clear(p);
            Rows();
            // Spawns a Karve 20 units ahead of the player and 3 units up, then waits 1 second
            // before reading its components.
            var karve = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("Karve"),
                p.transform.position + p.transform.forward * 20f + Vector3.up * 3f,
                Quaternion.identity);
            yield return W(1f);

            var ship = karve.GetComponent<Ship>();
            // The Shipyard component is matched by its full type name, so this code needs no
            // compile-time reference to that assembly. If it is absent, the assert fails and the
            // whole ship block is skipped.
            var shipyard = karve.GetComponents<Component>().FirstOrDefault(
                component => component != null &&
                    component.GetType().FullName == "BalrondShipyard.ShipExtensionManager");
            Expect(shipyard != null,
                "t1694 real Balrond Shipyard component loaded on Karve", ref bad);
            if (shipyard != null)
            {
                // Writes each upgrade flag under the hash of its name, paint slot 3 and a custom
                // name to the ship's ZDO. ApplySavedState is then invoked so the component picks
                // up these values.
                foreach (string state in new[] { "Health", "Light", "Shelter", "Armor", "Oars" })
                    ship.m_nview.GetZDO().Set(state.GetStableHashCode(), true);
                ship.m_nview.GetZDO().Set("PaintOne".GetStableHashCode(), 3);
                ship.m_nview.GetZDO().Set("ShipName", "Shipyard 533");
                AccessTools.Method(shipyard.GetType(), "ApplySavedState").Invoke(shipyard, null);

                var piece = karve.GetComponent<Piece>();
                piece.SetCreator(p.GetPlayerID(), Splatform.PlatformManager
                    .DistributionPlatform.LocalUser.PlatformUserID);
                var cargo = karve.GetComponentInChildren<Container>();
                // Adds 13 wood to the ship's container, and Save writes the inventory to its ZDO
                // before Pack is called.
                cargo.GetInventory().AddItem("Wood", 13, 1, 0, p.GetPlayerID(),
                    p.GetPlayerName(), false, false);
                cargo.Save();
                bool packed = (bool)AccessTools.Method(typeof(ShipCrate), "Pack")
                    .Invoke(null, new object[] { p, piece, ship });
                yield return W(.5f);

                // The packed item is identified by its drop prefab name and must carry the
                // Shipyard payload key.
                var packed533 = ((Humanoid)p).GetInventory().GetAllItems()
                    .FirstOrDefault(i => i.m_dropPrefab?.name == "PT_PackedShip_Karve");
                Expect(packed && packed533 != null &&
                       packed533.m_customData.ContainsKey("pt.ship.shipyard"),
                    "t1694 native ship packing includes Shipyard upgrade payload", ref bad);
                if (packed533 != null)
                {
                    // placing is set to the crate before the new Karve is instantiated, then
                    // cleared once the creator is set. The finally clears it again in case a step
                    // throws.
                    AccessTools.Field(typeof(ShipCrate), "placing")
                        .SetValue(null, packed533);
                    var redeployed = UnityEngine.Object.Instantiate(
                        ZNetScene.instance.GetPrefab("Karve"),
                        p.transform.position + p.transform.right * 20f + Vector3.up * 3f,
                        Quaternion.identity);
                    try
                    {
                        redeployed.GetComponent<Piece>().SetCreator(p.GetPlayerID(),
                            Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                        AccessTools.Field(typeof(ShipCrate), "placing")
                            .SetValue(null, null);
                        yield return W(1.5f);
                        var redeployZ = redeployed.GetComponent<ZNetView>().GetZDO();
                        // After 1.5 seconds the redeployed ship must report all five upgrade
                        // flags, paint value 3, the custom name and all 13 wood.
                        Expect(new[] { "Health", "Light", "Shelter", "Armor", "Oars" }
                                   .All(state => redeployZ.GetBool(state)) &&
                               redeployZ.GetInt("PaintOne".GetStableHashCode(), -1) == 3,
                            "t1694 health, lights, shelter, armour, oars and sail decor survive redeployment",
                            ref bad);
                        Expect(redeployZ.GetString("ShipName", "") == "Shipyard 533",
                            "t1694 custom ship name survives redeployment", ref bad);
                        Expect(redeployed.GetComponentInChildren<Container>().GetInventory()
                            .CountItems("$item_wood") == 13,
                            "t1694 original cargo survives upgraded ship redeployment", ref bad);
                    }
                    finally
                    {
                        AccessTools.Field(typeof(ShipCrate), "placing").SetValue(null, null);
                        ZNetScene.instance.Destroy(redeployed);
                    }
                }
            }
            // Unity's null check skips the destroy if the original Karve is already gone.
            if (karve != null) ZNetScene.instance.Destroy(karve);

            Clear(p);
            // One ChestFeed row at value 1; the wait lets the arena settle before the pieces are
            // spawned.
            Rows(new Mod(Stat.ChestFeed, 1f));
            yield return W(ArenaBumpsMax);
            // The kiln goes 3 units ahead of the player, and the chest goes 1.5 units to the
            // kiln's right, within reach for feeding.
            var kiln = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("charcoal_kiln"),
                p.transform.position + p.transform.forward * 3f, Quaternion.identity);
            var feeder = UnityEngine.Object.Instantiate(
                ZNetScene.instance.GetPrefab("piece_chest_wood"),
                kiln.transform.position + p.transform.right * 1.5f, Quaternion.identity);
            yield return W(.8f);
            var sm = kiln.GetComponent<Smelter>();
            var feedIn = feeder.GetComponent<Container>();
            kiln.GetComponent<Piece>().SetCreator(p.GetPlayerID(),
                Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            feeder.GetComponent<Piece>().SetCreator(p.GetPlayerID(),
                Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            // Looks up the Postfix of the nested Smelter_Feed type, which is called directly with
            // the smelter, and reads the static nextFeed table keyed by smelter.
            var feed = AccessTools.Method(
                AccessTools.Inner(typeof(CraftSmith), "Smelter_Feed"), "Postfix");
            var deadlines = (System.Runtime.CompilerServices.ConditionalWeakTable
                <Smelter, System.Runtime.CompilerServices.StrongBox<float>>)
                AccessTools.Field(typeof(CraftSmith), "nextFeed").GetValue(null);

            try
            {
                // The first feed runs against an empty chest.
                feed.Invoke(null, new object[] { sm });
                yield return W(.2f);
                feedIn.GetInventory().AddItem("Wood", 1, 1, 0, p.GetPlayerID(),
                    p.GetPlayerName(), false, false);
                feedIn.Save();
                var feedZ = feedIn.m_nview;
                // Moving the owner to a different id and marking the chest in use mimics another
                // peer holding it open. Feeding must neither take ownership nor take the wood.
                var foreignOwner = feedZ.GetZDO().GetOwner() + 10000L;
                feedZ.GetZDO().SetOwner(foreignOwner);
                feedZ.GetZDO().Set(ZDOVars.s_inUse, 1);
                feed.Invoke(null, new object[] { sm });
                Expect(feedZ.GetZDO().GetOwner() == foreignOwner &&
                       feedIn.GetInventory().CountItems("$item_wood") == 1,
                    "t1791 open foreign-owned chest is not claimed or consumed", ref bad);
                // Once the chest is closed, feeding must move ownership back to this peer within
                // ArenaBumpsMax.
                feedZ.GetZDO().Set(ZDOVars.s_inUse, 0);
                feed.Invoke(null, new object[] { sm });
                yield return W(ArenaBumpsMax);
                Expect(feedZ.IsOwner(),
                    "t1791 closed refilled chest ownership returns to feeding peer", ref bad);
                // The queue size is recorded before another feed; afterwards the queue must have
                // grown and the chest must be empty.
                var queuedBeforeAuthoritativeRetry = sm.GetQueueSize();
                feed.Invoke(null, new object[] { sm });
                yield return W(.4f);
                Expect(sm.GetQueueSize() > queuedBeforeAuthoritativeRetry &&
                       feedIn.GetInventory().CountItems("$item_wood") == 0,
                    "t1791 feeding resumes after empty chest refill and owner change", ref bad);
            }
            finally
            {
                // Both pieces are destroyed and the rows are reset even if an assert throws.
                ZNetScene.instance.Destroy(kiln);
                ZNetScene.instance.Destroy(feeder);
                Clear(p);
                Rows();
            }

            Clear(p);
            Rows();

            // Prints OK, or the count of failed asserts, followed by the errors collected since
            // ErrStart.
            Line("  personal533: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
