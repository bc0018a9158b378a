/*
 * Runs a networked self-test on a client joined to a dedicated server that has no player, and
 * records each check through F into the shared accumulator v. A resumed run only checks that the
 * companion named earlier survived the reconnect. A fresh run checks host reward RPCs and that
 * they are idempotent, a native item pickup, and smelter feeding from a chest the host refills and
 * holds open. It then designates a wolf companion and saves the profile for the resumed run.
 * ErrStart and ErrStop bracket the run, and Clear and Rows reset state around each phase.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        static IEnumerator RunVisual(Player p, bool resume)
        {
            yield return W(8f);
            // The passed player is replaced by the current local player after the wait, so the
            // rest of the run uses whoever is loaded now.
            p = Player.m_localPlayer;
            ErrStart(); var v = new Acc();
            // The connection check runs before the null bail-out, so a missing player is still
            // counted as a problem.
            F(p != null && !ZNet.instance.IsServer() && ZNet.instance.IsCurrentServerDedicated(), "separate client connected to no-player ZNet host", ref v);
            if (p == null) yield break;
            Clear(p); Rows();
            p.SetGodMode(true);
            if (resume)
            { // anonymous companion discovery must survive an actual reconnect
                Character pet = null;
                // Polls up to 200 times at 0.1 s, about 20 s, for the reconnect to restore the
                // companion.
                for (int i = 0; i < 200 && pet == null; i++) { pet = Companions.Mine(); yield return W(0.1f); }
                F(pet != null && pet.IsTamed() && Companions.OwnerId(pet) == p.GetPlayerID() && Companions.NameOf(pet) == "QA relog 534", "t1773 companion name, taming, owner and character pointer survive actual disconnect/reconnect", ref v);
                if (pet != null)
                {
                    Line("  reconnected pet ZDO=" + pet.GetZDOID() + ", world=" + ZNet.instance.GetWorldUID());
                    // The reconnected pet is destroyed so it does not carry into later runs.
                    ZNetScene.instance.Destroy(pet.gameObject);
                }
                Clear(p); Rows();
                Line("  " + (resume ? "netreviewresume534" : "netreview534") + ": " + (v.bad == 0 ? "OK" : v.bad + " problem(s)"));
                Line("  errors: " + ErrStop());
                yield break;
            }

            // A remote, non-admin client joins this separate dedicated server.
            // Pickup is native Humanoid.Pickup on an ordinary item.
            var rpc = ZNet.instance.GetServerRPC();
            var before = Progress.Current;
            int visualTree = before.TotalPoints;
            // The key includes the player ID, so each character has its own award marker.
            string award = "pov_mono_drained_918665_" + p.GetPlayerID();
            rpc.Invoke("PT_QA534Award", award);
            // Waits up to about 10 s (100 polls of 0.1 s) for the host to set the world key.
            for (int i = 0; i < 100 && !WorldKeys.Has(award); i++)
            {
                yield return W(0.1f);
            }
            // before is read again after the RPC, so the check needs Progress.Current to be
            // updated in place; e.g. 10 points before must become 10 + PerStone.
            bool remoteReward = WorldKeys.Has(award) && before.TotalPoints == visualTree + Monoliths.PerStone;
            F(remoteReward, "t1865 real host-to-joined-client reward RPC delivers +" + Monoliths.PerStone + " to a non-acting character: " + visualTree + " -> " + before.TotalPoints, ref v);
            visualTree = before.TotalPoints;
            // Sends the same key again; after 0.6 s the total must not have changed.
            rpc.Invoke("PT_QA534Award", award);
            yield return W(0.6f);
            F(before.TotalPoints == visualTree, "t1865 duplicate remote award is idempotent", ref v);
            // Removing the key means a later run starts without the award marked.
            WorldKeys.Remove(award);

            var dropped = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"),
                p.transform.position + p.transform.forward, Quaternion.identity);
            yield return W(0.2f);
            int woodBefore = p.GetInventory().CountItems("$item_wood"); p.Pickup(dropped, false, false);
            yield return W(0.8f);
            // Also asserts the client is neither admin nor host, so the pickup really tests
            // non-admin rights.
            F(!ZNet.instance.LocalPlayerIsAdminOrHost() && p.GetInventory().CountItems("$item_wood") == woodBefore + 1, "t1231 non-admin joined client can pick up a real world item", ref v);
            Rows(new Mod(Stat.ChestFeed, 1f));
            yield return W(0.3f);

            var kiln = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("charcoal_kiln"),
                p.transform.position + p.transform.forward * 4f, Quaternion.identity);
            var box = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                kiln.transform.position + p.transform.right * 1.5f, Quaternion.identity);
            yield return W(0.6f);
            var sm = kiln.GetComponent<Smelter>();
            var chest = box.GetComponent<Container>();
            // A very long production time keeps the kiln from working through its queue, so queue
            // size changes come only from feeding.
            sm.m_secPerProduct = 1000f;
            kiln.GetComponent<Piece>().SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            box.GetComponent<Piece>().SetCreator(p.GetPlayerID(), PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            var feed = AccessTools.Method(AccessTools.Inner(typeof(CraftSmith), "Smelter_Feed"), "Postfix");
            // Reads CraftSmith's private per-smelter deadline table through reflection so the test
            // can clear it.
            var deadlines = (ConditionalWeakTable<Smelter, StrongBox<float>>)AccessTools.Field(typeof(CraftSmith), "nextFeed").GetValue(null);
            rpc.Register("PT_QA534RefillStatus", delegate (ZRpc _, string status) { Line("  refill host: " + status); });
            long remoteOwner = 0;
            rpc.Register("PT_QA534Refilled", delegate (ZRpc _, long uid) { remoteOwner = uid; });
            // Resets the kiln ZDO to no owner, one queued item, no outputs and the long production
            // time, and drops its stored deadline so the next feed is not delayed.
            void SeedDeadline()
            {
                var z = sm.m_nview.GetZDO();
                z.SetOwnerInternal(0L);
                z.Set(ZDOVars.s_queued, 1);
                z.Set(ZDOVars.s_outputs, "");
                z.Set(ZDOVars.s_secpproduct, 1000f);
                deadlines.Remove(sm);
            }
            SeedDeadline();
            rpc.Invoke("PT_QA534Refill", chest.m_nview.GetZDO().m_uid, 1);
            // Resends the refill request every tenth poll, about once a second, until the host
            // reports the chest owner or about 10 s pass.
            for (int i = 0; i < 100 && remoteOwner == 0; i++)
            {
                if (i % 10 == 0) rpc.Invoke("PT_QA534Refill", chest.m_nview.GetZDO().m_uid, 1);
                yield return W(0.1f);
            }
            for (int i = 0; i < 50 && chest.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 1; i++) yield return W(0.1f);
            int queueBefore = sm.GetQueueSize(); SeedDeadline();
            // Passes only if a remote session owns the chest, the chest is still marked in use,
            // and the kiln queue did not grow.
            bool respectedOpenChest = remoteOwner != 0 && remoteOwner != ZDOMan.GetSessionID() &&
                chest.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 && sm.GetQueueSize() == queueBefore;
            F(respectedOpenChest, "t1791 native feed leaves a remotely refilled open chest untouched: owner=" + remoteOwner + ", local=" + ZDOMan.GetSessionID() + ", inUse=" + chest.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) + ", queue=" + sm.GetQueueSize() + ", before=" + queueBefore, ref v);
            remoteOwner = 0;
            // Flag 0 asks the host to refill and then release the chest, so ownership can move
            // back.
            rpc.Invoke("PT_QA534Refill", chest.m_nview.GetZDO().m_uid, 0);
            for (int i = 0; i < 100 && (remoteOwner == 0 || chest.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0); i++) yield return W(0.1f);
            // Reseeds the kiln each tick until the queue has grown by five or about 10 s pass.
            for (int i = 0; i < 100 && sm.GetQueueSize() < queueBefore + 5; i++) { SeedDeadline(); yield return W(0.1f); }
            // Exactly five more items must be queued, the chest must hold no wood, and this client
            // must own the chest.
            bool resumed = chest.m_nview.IsOwner() && sm.GetQueueSize() == queueBefore + 5 && chest.GetInventory().CountItems("$item_wood") == 0;
            F(resumed, "t1791 real remote refill and ownership transfer resume feeding exactly five wood: queue=" + sm.GetQueueSize(), ref v);
            ZNetScene.instance.Destroy(kiln); ZNetScene.instance.Destroy(box);
            Rows();
            Clear(p);
            // The netfeed534 argument stops after the feed checks and skips the companion setup.
            if (Arg != "netfeed534")
            {
                var pet = RcSpawn("Wolf", p.transform.position + p.transform.forward * 4f, -p.transform.forward);
                pet.SetMaxHealth(5000f);
                pet.SetHealth(5000f);
                // This name is the one the resumed branch looks for after reconnecting.
                Companions.MakeCompanion(pet, "QA relog 534");
                yield return W(1f);
                var twin = Companions.Mine();
                F(twin == pet && Companions.NameOf(twin) == "QA relog 534", "t1773 designated a real networked wolf before disconnect", ref v);
                Line("  saved pet ZDO=" + pet.GetZDOID() + ", world=" + ZNet.instance.GetWorldUID());
                // Saves the profile so the companion designation is there when the client
                // reconnects.
                Game.instance.SavePlayerProfile(true, false);
                yield return W(2f);
            }

            Clear(p); Rows();
            Line("  " + (resume ? "netreviewresume534" : "netreview534") + ": " + (v.bad == 0 ? "OK" : v.bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
