/*
 * Runs an in-game coroutine self-test on a live player, covering four areas in turn: per-character
 * achievement records versus server-wide keys, sceptre base calibration and ascension, packing and
 * redeploying a Shipyard-upgraded Karve, and a chest-fed charcoal kiln under chest ownership
 * changes. Every check result goes to gbt with one shared tally, and the tally's bad count is
 * printed at the end, between ErrStart and ErrStop. The achievement, ship and kiln sections
 * restore or destroy what they touch in finally blocks, so later sections start from the same
 * player state. Yields between steps let spawned objects and networked data update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.Loot;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        public static IEnumerator Run(Player p)
        {
            jl tally = new();
            ErrStart();
            // Resetting bad here makes the final report count only problems found in this run.
            tally.bad = 0;
            Clear(p); Rows(); p.SetGodMode(true);
            yield return ToArena(p);
            // Snapshots of the player's custom data and unique keys; the outer finally rebuilds
            // both from these copies.
            Dictionary<string, string> customBefore = new(p.m_customData);
            HashSet<string> uniquesBefore = new(p.m_uniques);
            // wk is the live private static dictionary inside WorldKeys, reached by reflection, so
            // writes to wk change WorldKeys state directly; ws is the copy used to put it back.
            Dictionary<string, string> wk = (Dictionary<string, string>)AccessTools.Field(typeof(WorldKeys), "data").GetValue(null);
            Dictionary<string, string> ws = new(wk);
            // okA, okB and okC are made-up achievement keys of three kinds; here is the current
            // world id that TestPutCopy stores the character copy under.
            string here = WorldKeys.HereForTest, okA = "pov_dng_91001_91001", okB = "pov_rune_91002_91002", okC = "pov_mono_drained_91003_91003";
            try
            {
                // Removes every stored world-key and boss entry so the character starts with no
                // personal record; ToArray is needed because removing from a dictionary while
                // enumerating it throws.
                foreach (var k in p.m_customData.Keys.Where(k => k.StartsWith("pt.wk.") || k.StartsWith("pt.wkn.") || k == "pt.bosses").ToArray()) p.m_customData.Remove(k);
                foreach (var k in p.m_uniques.Where(k => k.StartsWith("defeated_")).ToArray()) p.m_uniques.Remove(k);
                // Writing the keys straight into the shared dictionary imitates achievements that
                // already exist on the server before this character arrives.
                wk[okA] = ""; wk[okB] = ""; wk[okC] = "";
                // Loads an empty personal copy for this world, so Has must answer false even
                // though wk holds all three keys.
                WorldKeys.TestPutCopy(p, here, new string[0], null);
                gbt(!WorldKeys.Has(okA) && !WorldKeys.Has(okB) && !WorldKeys.Has(okC)
                    && WorldKeys.EarnedAll(p).Count == 0, "t1794 fresh character ignores pre-existing server achievements", ref tally);
                // The key is added to native global keys only for this one check, and the finally
                // removes it even if the check throws.
                ZoneSystem.instance.m_globalKeys.Add(okA);
                try { gbt(!ZoneSystem.instance.GetGlobalKey(okA), "t1794 old native global achievement cannot bypass personal lookup", ref tally); }
                finally { ZoneSystem.instance.m_globalKeys.Remove(okA); }
                // native records whether the world already had this boss key, so the finally
                // removes it only when this test set it and keeps a real kill.
                ZoneSystem zs = ZoneSystem.instance; bool native = zs.GetGlobalKey("defeated_eikthyr");
                try
                {
                    zs.SetGlobalKey("defeated_eikthyr");
                    yield return W(.2f);
                    gbt(!Dungeons.BossSlain(p, "defeated_eikthyr"), "t1794 server boss victory grants no character victory", ref tally);
                }
                finally
                {
                    if (!native) zs.RemoveGlobalKey("defeated_eikthyr");
                }
                // After these three Set calls, the personal record should hold exactly three keys,
                // which saved then carries into the later reload checks.
                WorldKeys.Set(okA); WorldKeys.Set(okB); WorldKeys.Set(okC);
                string[] saved = WorldKeys.Remembered(p).ToArray();
                gbt(saved.Length == 3 && WorldKeys.EarnedAll(p).Count == 3, "t1794 own deeds enter only the character's per-world record", ref tally);
                // Round-trips the world-save encoding; none of the achievement keys may appear in
                // the decoded result.
                Dictionary<string, string> encoded = WorldKeys.Decode(WorldKeys.Encode());
                gbt(!encoded.ContainsKey(okA) && !encoded.ContainsKey(okB) && !encoded.ContainsKey(okC),
                    "t1794 world save excludes achievement keys, including legacy server records", ref tally);
                // Swapping in an empty copy and calling Restore must leave no earned keys, even
                // though the keys were set moments earlier.
                WorldKeys.TestPutCopy(p, here, new string[0], null);
                WorldKeys.Restore(p);
                gbt(!WorldKeys.Has(okA) && WorldKeys.EarnedAll(p).Count == 0,
                    "t1794 switching to fresh character data cannot inherit world deeds", ref tally);
                // Reloading the saved array must bring back all three keys.
                WorldKeys.TestPutCopy(p, here, saved, null);
                gbt(WorldKeys.Has(okA) && WorldKeys.EarnedAll(p).Count == 3, "t1794 existing character's saved achievements still work", ref tally);
                // Builds a sync packet of one entry, a key and an empty value; SetPos(0) rewinds
                // it so ReceiveAll reads from the start.
                ZPackage with = new(); with.Write(1); with.Write("pov_dng_99999_99999"); with.Write(""); with.SetPos(0);
                // ReceiveAll is private and is invoked by reflection; the check requires the count
                // to stay at 3 and the foreign key to be absent.
                AccessTools.Method(typeof(WorldKeys), "ReceiveAll").Invoke(null, new object[] { with });
                gbt(!WorldKeys.Has("pov_dng_99999_99999") && WorldKeys.EarnedAll(p).Count == 3,
                    "t1794 old server sync cannot add another character's rewards", ref tally);
                // A unique key on the player itself is the personal path that BossSlain must still
                // accept.
                p.AddUniqueKey("defeated_eikthyr");
                gbt(Dungeons.BossSlain(p, "defeated_eikthyr"), "t1794 personal native boss victory still counts", ref tally);
            }
            finally
            {
                // Rebuilds custom data, uniques and the WorldKeys dictionary from the snapshots,
                // then sets the private earnedAt back to 0f.
                p.m_customData.Clear();
                foreach (KeyValuePair<string, string> kv in customBefore) p.m_customData[kv.Key] = kv.Value;
                p.m_uniques.Clear();
                foreach (string k in uniquesBefore) p.m_uniques.Add(k);
                wk.Clear();
                foreach (KeyValuePair<string, string> kv in ws) wk[kv.Key] = kv.Value;
                AccessTools.Field(typeof(WorldKeys), "earnedAt").SetValue(null, 0f);
            }
            Clear(p); Rows();
            // plain is left unstamped to stand for a legacy sceptre; calibrated is stamped with
            // false.
            ItemDrop.ItemData plain = GiveRaw(p, "PT_SceptrePious");
            float oldSceptre = plain.GetDamage(1).GetTotalDamage();
            ItemDrop.ItemData calibrated = GiveRaw(p, "PT_SceptrePious");
            ItemBaseRolls.Stamp(calibrated, false);
            // The stamped sceptre must deal 40% of the unstamped damage within 0.01, e.g. 50
            // becomes 20, while the unstamped one keeps its old value.
            bool sceptreCalibrated = Mathf.Abs(calibrated.GetDamage(1).GetTotalDamage() - oldSceptre*.4f)<.01f
                && Mathf.Abs(plain.GetDamage(1).GetTotalDamage()-oldSceptre)<.01f;
            gbt(sceptreCalibrated,"t1797 new sceptre calibrated base; unmarked legacy sceptre unchanged",ref tally);
            bool asc=ItemAscension.Apply("PT_BrandBonemass",calibrated,out string ascError);
            // marker falls back to an empty string when the pt.ascend entry is missing, so the
            // clone comparison still runs.
            string marked=calibrated.m_customData.TryGetValue("pt.ascend",out string marker)?marker:"";
            float ascendedDamage=calibrated.GetDamage(1).GetTotalDamage();
            ItemDrop.ItemData cloned=calibrated.Clone();
            // Passes only if ascension succeeded, damage did not drop below the calibrated base,
            // and the clone kept the marker and the same damage.
            bool ascClone=asc && ascendedDamage>=oldSceptre*.4f
                && cloned.m_customData["pt.ascend"]==marked
                && Mathf.Abs(cloned.GetDamage(1).GetTotalDamage()-ascendedDamage)<.01f;
            gbt(ascClone,$"t1797 new ascension materialized and cloned unchanged: {ascendedDamage:0.0}, {ascError}",ref tally);
            ItemDrop.ItemData bonemass = GiveRaw(p, "AxeBronze");
            ItemDrop.ItemData moder = GiveRaw(p, "AxeBronze");
            // The single & makes both Apply calls run even when the first fails, so both axes are
            // processed before their damage is compared.
            bool axesAscended = ItemAscension.Apply("PT_BrandBonemass", bonemass, out _)
                & ItemAscension.Apply("PT_BrandModer", moder, out _);
            gbt(axesAscended && moder.GetDamage(1).GetTotalDamage() >= bonemass.GetDamage(1).GetTotalDamage(),
                $"t1774 Bronze axe higher essence never weaker: Bonemass {bonemass.GetDamage(1).GetTotalDamage():0.0}, Moder {moder.GetDamage(1).GetTotalDamage():0.0}", ref tally);
            Clear(p); Rows();
            // Spawned 20 m ahead and 3 m up from the player.
            GameObject karve = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), p.transform.position + p.transform.forward * 20f + Vector3.up * 3f, Quaternion.identity);
            yield return W(1);
            Ship ship = karve.GetComponent<Ship>();
            // The Shipyard component is matched by full type name; when it is absent, shipyard is
            // null and the rest of the ship section is skipped.
            Component shipyard = karve.GetComponents<Component>()
                .FirstOrDefault(c => c != null && c.GetType().FullName == "BalrondShipyard.ShipExtensionManager");
            gbt(shipyard!=null,"t1694 real Balrond Shipyard component loaded on Karve",ref tally);
            if(shipyard!=null)
            {
                // Upgrade flags are stored on the ship's ZDO under stable hashes of plain names,
                // paint under PaintOne, and ApplySavedState then reads them back into the ship.
                foreach(string upgrade in new[]{"Health","Light","Shelter","Armor","Oars"})
                    ship.m_nview.GetZDO().Set(StringExtensionMethods.GetStableHashCode(upgrade),true);
                ship.m_nview.GetZDO().Set(StringExtensionMethods.GetStableHashCode("PaintOne"),3);
                ship.m_nview.GetZDO().Set("ShipName","Shipyard 533");
                AccessTools.Method(shipyard.GetType(),"ApplySavedState").Invoke(shipyard,null);
                Piece piece=karve.GetComponent<Piece>();
                piece.SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                Container cargo=karve.GetComponentInChildren<Container>();
                // Thirteen wood go into the cargo, and Save writes the inventory out before
                // packing.
                cargo.GetInventory().AddItem("Wood",13,1,0,p.GetPlayerID(),p.GetPlayerName(),false,false);
                cargo.Save();
                // Pack is private and called by reflection; it returns whether packing worked, and
                // the crate should then appear in the player inventory.
                bool packed=(bool)AccessTools.Method(typeof(ShipCrate),"Pack").Invoke(null,new object[]{p,piece,ship});
                yield return W(.5f);
                ItemDrop.ItemData crate=p.GetInventory().GetAllItems().FirstOrDefault(i=>i.m_dropPrefab?.name=="PT_PackedShip_Karve");
                gbt(packed && crate!=null && crate.m_customData.ContainsKey("pt.ship.shipyard"),
                    "t1694 native ship packing includes Shipyard upgrade payload",ref tally);
                if(crate!=null)
                {
                    // The crate is set as the one being placed while the second Karve is spawned,
                    // then cleared; the finally clears it again if a step throws.
                    AccessTools.Field(typeof(ShipCrate),"placing").SetValue(null,crate);
                    GameObject deployed=UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"),p.transform.position+p.transform.right*20f+Vector3.up*3f,Quaternion.identity);
                    try
                    {
                        deployed.GetComponent<Piece>().SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                        AccessTools.Field(typeof(ShipCrate),"placing").SetValue(null,null);
                        yield return W(1.5f);
                        ZDO redeployedZdo=deployed.GetComponent<ZNetView>().GetZDO();
                        // On the redeployed ship the upgrade flags are read under PT_Shipyard_
                        // names, while paint is read under the same hashed key as before.
                        gbt(new[]{"Health","Light","Shelter","Armor","Oars"}.All(u=>redeployedZdo.GetBool($"PT_Shipyard_{u}",false))
                            && redeployedZdo.GetInt(StringExtensionMethods.GetStableHashCode("PaintOne"),-1)==3,
                            "t1694 health, lights, shelter, armour, oars and sail decor survive redeployment",ref tally);
                        gbt(redeployedZdo.GetString("ShipName","")=="Shipyard 533",
                            "t1694 custom ship name survives redeployment",ref tally);
                        Container redeployedCargo=deployed.GetComponentInChildren<Container>();
                        gbt(redeployedCargo.GetInventory().CountItems("$item_wood")==13,
                            "t1694 original cargo survives upgraded ship redeployment",ref tally);
                    }
                    finally
                    {
                        AccessTools.Field(typeof(ShipCrate),"placing").SetValue(null,null);
                        ZNetScene.instance.Destroy(deployed);
                    }
                }
            }
            // The original Karve is destroyed only after the redeploy checks, since the payload
            // came from it.
            if (karve != null) ZNetScene.instance.Destroy(karve);
            // Only ChestFeed is granted, so the kiln checks run without other stat effects.
            Clear(p); Rows(new Mod(Stat.ChestFeed, 1f, false));
            yield return W(.3f);
            GameObject kilnObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("charcoal_kiln"), p.transform.position + p.transform.forward * 3f, Quaternion.identity);
            GameObject feedChest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), kilnObject.transform.position + p.transform.right * 1.5f, Quaternion.identity);
            yield return W(.8f);
            tally.sm = kilnObject.GetComponent<Smelter>();
            Container storage = feedChest.GetComponent<Container>();
            kilnObject.GetComponent<Piece>().SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            feedChest.GetComponent<Piece>().SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            // The Postfix method of the nested Smelter_Feed type and the private nextFeed table
            // are stored on the tally for gbu to use.
            tally.feed = AccessTools.Method(AccessTools.Inner(typeof(CraftSmith), "Smelter_Feed"), "Postfix");
            tally.deadlines = (ConditionalWeakTable<Smelter, StrongBox<float>>)AccessTools.Field(typeof(CraftSmith), "nextFeed").GetValue(null);
            try
            {
                gbu(ref tally);
                yield return W(.2f);
                storage.GetInventory().AddItem("Wood",1,1,0,p.GetPlayerID(),p.GetPlayerName(),false,false);
                storage.Save();
                ZNetView chestView = storage.m_nview;
                // Raising the owner id by 10000 gives the chest an owner other than this peer, and
                // s_inUse 1 marks it as open.
                long claimOwner = chestView.GetZDO().GetOwner() + 10000L;
                chestView.GetZDO().SetOwner(claimOwner);
                chestView.GetZDO().Set(ZDOVars.s_inUse, 1);
                // With the chest open and owned by someone else, the one wood must stay put and
                // the owner must not change.
                gbu(ref tally);
                gbt(chestView.GetZDO().GetOwner() == claimOwner && storage.GetInventory().CountItems("$item_wood") == 1,
                    "t1791 open foreign-owned chest is not claimed or consumed", ref tally);
                // Clearing s_inUse marks the chest as closed, after which ownership should come
                // back to this peer.
                chestView.GetZDO().Set(ZDOVars.s_inUse, 0);
                gbu(ref tally);
                yield return W(.3f);
                gbt(chestView.IsOwner(),"t1791 closed refilled chest ownership returns to feeding peer",ref tally);
                // The queue size taken here is the baseline; feeding counts as resumed only if the
                // queue grows and the chest is emptied.
                int queueAfterReturn = tally.sm.GetQueueSize();
                gbu(ref tally);
                yield return W(.4f);
                gbt(tally.sm.GetQueueSize() > queueAfterReturn && storage.GetInventory().CountItems("$item_wood") == 0,
                    "t1791 feeding resumes after empty chest refill and owner change", ref tally);
            }
            finally
            {
                // The kiln and chest are destroyed whether or not a step failed.
                ZNetScene.instance.Destroy(kilnObject); ZNetScene.instance.Destroy(feedChest);
                Clear(p); Rows();
            }
            Clear(p); Rows();
            // Prints OK when no problems were counted; otherwise prints the count.
            Line("  personal533: "+(tally.bad==0? "OK" : tally.bad+" problem(s)"));
            Line("  errors: "+ErrStop());
        }
    }
}
