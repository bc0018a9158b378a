/*
 * Runs multiplayer checks from a joined client against a dedicated server. It drives server-side
 * actions through custom RPCs on the server's ZRpc and judges results from the replies and from
 * local state. Network534Step has the server spawn a Dragon, confirms another process owns it,
 * damages it locally and compares the health the server reports. NetworkReview534Step runs in two
 * passes: the first checks reward idempotence, item pickup and chest-to-kiln feeding across an
 * ownership change, then designates a named wolf and saves; the resume pass looks for that wolf
 * after reconnecting. Both steps reset the shared static bad counter and finish by reporting it
 * alongside ErrStop's result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The kiln fed from the chest, with CraftSmith's feed postfix and its deadline table.
        private sealed class SmithFeed
        {
            public Smelter sm;
            public System.Reflection.MethodInfo feed;
            public ConditionalWeakTable<Smelter, StrongBox<float>> deadlines;
            public long remoteOwner;

            // The host's answer to a refill names the peer that owns the chest now.
            public void Observed(ZRpc rpc, long owner) { remoteOwner = owner; }

            // Drops the kiln's feed deadline and runs the feed at once, as a change to the chest would.
            public void Changed()
            {
                deadlines.Remove(sm);
                feed.Invoke(null, new object[] { sm });
            }
        }

        private static IEnumerator Network534Step(Player p)
        {
            ZRpc server = null;
            ZDOID spawned = ZDOID.None;
            long owner = 0L;
            // remote starts at -2 so that if the server never answers, the final remote >= 0 check
            // fails instead of passing on a default.
            float health = 0f, remote = -2f;
            ErrStart();
            bad = 0;
            Expect(!ZNet.instance.IsServer() && ZNet.instance.IsCurrentServerDedicated(), "real second process connected to no-player ZNet host");
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);
            server = ZNet.instance.GetServerRPC();
            // These callbacks write the captured locals that the polling loops below read; they
            // are registered before the Spawn invoke so its reply has a handler.
            server.Register<ZDOID, long, float>("PT_QA534Spawned", (_, zdo, owned, before) => { spawned = zdo; owner = owned; health = before; });
            server.Register<float>("PT_QA534Health", (_, after) => { remote = after; });
            server.Invoke("PT_QA534Spawn", "Dragon", p.transform.position + p.transform.forward * 6f + Vector3.up * 2f);
            for (int poll = 0; poll < 150 && spawned == ZDOID.None; poll++) yield return W(.1f);
            // The owner must differ from the local session, otherwise the damage below would never
            // have to cross to another process.
            Expect(spawned != ZDOID.None && owner != ZDOMan.GetSessionID(), "server RPC created Moder owned by another process: " + owner + ", local=" + ZDOMan.GetSessionID());
            GameObject instance = null;
            // The object can reach the client scene after the RPC reply, so the lookup is retried
            // up to 100 times.
            for (int poll = 0; poll < 100 && instance == null; poll++)
            {
                instance = ZNetScene.instance.FindInstance(spawned);
                yield return W(.1f);
            }
            if (instance != null)
            {
                Character character = instance.GetComponent<Character>();
                server.Invoke("PT_QA534Inspect", spawned);
                yield return W(1f);
                // The baseline is replaced by a fresh Inspect reply, so the comparison uses health
                // read just before the hit rather than at spawn time.
                health = remote;
                // The hit is unblockable and undodgeable so nothing on the target side can cancel
                // it.
                character.Damage(new HitData
                {
                    m_damage = new HitData.DamageTypes { m_blunt = 100f },
                    m_point = character.GetCenterPoint(), m_blockable = false, m_dodgeable = false
                });
                yield return W(2f);
                server.Invoke("PT_QA534Inspect", spawned);
                yield return W(1f);
                // If no Inspect reply arrived, health and remote both stay -2 and the check fails
                // on remote >= 0.
                Expect(remote >= 0f && remote < health, "t1744 actual damage crosses RPC boundary; server health=" + health + " -> " + remote);
            }
            else Expect(false, "server-owned Moder arrived in client scene");
            Line("  network534: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
            Clear(p);
            Rows();
        }

        private static IEnumerator NetworkReview534Step(Player p, bool resume)
        {
            yield return W(8f);
            // The player is re-read rather than taken from the argument, and the step stops early
            // if there is no local player.
            p = Player.m_localPlayer;
            ErrStart();
            bad = 0;
            Expect(p != null && !ZNet.instance.IsServer() && ZNet.instance.IsCurrentServerDedicated(), "separate client connected to no-player ZNet host");
            if (p == null) yield break;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            Character pet = null;
            if (resume)
            {
                // Polls Companions.Mine() up to 200 times, since the companion may appear some
                // time after the reconnect.
                for (int wait = 0; wait < 200 && pet == null; wait++) { pet = Companions.Mine(); yield return W(.1f); }
                Expect(pet != null && pet.IsTamed() && Companions.OwnerId(pet) == p.GetPlayerID() && Companions.NameOf(pet) == "QA relog 534",
                    "t1773 companion name, taming, owner and character pointer survive actual disconnect/reconnect");
                if (pet != null)
                {
                    Line("  reconnected pet ZDO=" + pet.GetZDOID() + ", world=" + ZNet.instance.GetWorldUID());
                    // The wolf is destroyed once checked, so a later run starts without it.
                    ZNetScene.instance.Destroy(pet.gameObject);
                }
                pet = null;
            }
            else
            {
                var client = new SmithFeed();
                ZRpc server = ZNet.instance.GetServerRPC();
                var progress = Progress.Current;
                int initial = progress.TotalPoints;
                // The key includes the player id, so each character gets its own award marker.
                string key = "pov_mono_drained_918665_" + p.GetPlayerID();
                server.Invoke("PT_QA534Award", key);
                for (int wait = 0; wait < 100 && !WorldKeys.Has(key); wait++) yield return W(.1f);
                // Example: with initial 10 and PerStone 2, the world key must exist and
                // TotalPoints must read 12.
                Expect(WorldKeys.Has(key) && progress.TotalPoints == initial + Monoliths.PerStone,
                    "t1865 real host-to-joined-client reward RPC delivers +" + Monoliths.PerStone +
                    " to a non-acting character: " + initial + " -> " + progress.TotalPoints);
                int settled = progress.TotalPoints;
                // The same key is sent again, and points must stay at the settled value.
                server.Invoke("PT_QA534Award", key);
                yield return W(.6f);
                Expect(progress.TotalPoints == settled, "t1865 duplicate remote award is idempotent");
                // Removing the key lets the award test run again later.
                WorldKeys.Remove(key);
                var item = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"),
                    p.transform.position + p.transform.forward, Quaternion.identity);
                yield return W(.2f);
                int woodBefore = p.GetInventory().CountItems("$item_wood");
                p.Pickup(item, false, false);
                yield return W(.8f);
                // Also requires that the client is neither admin nor host, so the pickup is tested
                // without elevated rights.
                Expect(!ZNet.instance.LocalPlayerIsAdminOrHost() && p.GetInventory().CountItems("$item_wood") == woodBefore + 1,
                    "t1231 non-admin joined client can pick up a real world item");
                Rows(new Mod(Stat.ChestFeed, 1f, false));
                yield return W(ArenaBumpsMax);
                var furnace = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("charcoal_kiln"),
                    p.transform.position + p.transform.forward * 4f, Quaternion.identity);
                var chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                    furnace.transform.position + p.transform.right * 1.5f, Quaternion.identity);
                yield return W(.6f);
                client.sm = furnace.GetComponent<Smelter>();
                var cc = chest.GetComponent<Container>();
                // A very long product time keeps the kiln from working through its queue during
                // the checks, so queue sizes can be compared exactly.
                client.sm.m_secPerProduct = 1000f;
                // Both pieces are marked as built by the local player before feeding is attempted.
                furnace.GetComponent<Piece>().SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                chest.GetComponent<Piece>().SetCreator(p.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
                // Reflection loads CraftSmith's private Smelter_Feed postfix and its nextFeed
                // table into the helper that Changed works through.
                client.feed = AccessTools.Method(AccessTools.Inner(typeof(CraftSmith), "Smelter_Feed"), "Postfix");
                client.deadlines = (ConditionalWeakTable<Smelter, StrongBox<float>>)AccessTools.Field(typeof(CraftSmith), "nextFeed").GetValue(null);
                server.Register<string>("PT_QA534RefillStatus", (_zrpc, status) => { Line("  refill host: " + status); });
                // The waits below treat zero as meaning no Refilled reply has come in yet.
                client.remoteOwner = 0L;
                server.Register<long>("PT_QA534Refilled", client.Observed);
                client.Changed();
                server.Invoke("PT_QA534Refill", cc.m_nview.GetZDO().m_uid, 1);
                for (int wait = 0; wait < 100 && client.remoteOwner == 0L; wait++)
                {
                    // The Refill request is sent again on every tenth poll until a reply sets
                    // remoteOwner.
                    if (wait % 10 == 0) server.Invoke("PT_QA534Refill", cc.m_nview.GetZDO().m_uid, 1);
                    yield return W(.1f);
                }
                // Waits for the chest's ZDO to report s_inUse as 1, meaning the chest is open.
                for (int wait = 0; wait < 50 && cc.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 1; wait++) yield return W(.1f);
                // The queue size is recorded first; Changed must not add to it while the chest is
                // owned elsewhere and in use.
                int before = client.sm.GetQueueSize();
                client.Changed();
                Expect(client.remoteOwner != 0L && client.remoteOwner != ZDOMan.GetSessionID() && cc.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 && client.sm.GetQueueSize() == before,
                    "t1791 native feed leaves a remotely refilled open chest untouched: owner=" + client.remoteOwner +
                    ", local=" + ZDOMan.GetSessionID() + ", inUse=" + cc.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) + ", queue=" + client.sm.GetQueueSize() + ", before=" + before);
                // Reset so the next wait only accepts a reply to the request that follows.
                client.remoteOwner = 0L;
                // Argument 0 here, unlike 1 above, and the wait that follows expects s_inUse to
                // return to 0.
                server.Invoke("PT_QA534Refill", cc.m_nview.GetZDO().m_uid, 0);
                for (int wait = 0; wait < 100 && (client.remoteOwner == 0L || cc.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0); wait++) yield return W(.1f);
                // Changed is called on every poll until the queue has grown by five, giving up
                // after 100 tries.
                for (int wait = 0; wait < 100 && client.sm.GetQueueSize() < before + 5; wait++)
                {
                    client.Changed();
                    yield return W(.1f);
                }
                // Example: with before at 0, the queue must read exactly 5, the chest must hold no
                // wood, and the chest must now be locally owned.
                Expect(cc.m_nview.IsOwner() && client.sm.GetQueueSize() == before + 5 && cc.GetInventory().CountItems("$item_wood") == 0,
                    "t1791 real remote refill and ownership transfer resume feeding exactly five wood: queue=" + client.sm.GetQueueSize());
                ZNetScene.instance.Destroy(furnace);
                ZNetScene.instance.Destroy(chest);
                Rows();
                Clear(p);
                // The netfeed534 argument ends the pass after the feed check; any other argument
                // also sets up the wolf that the resume pass looks for.
                if (Arg != "netfeed534")
                {
                    // The wolf is placed four units ahead and turned to face the player.
                    pet = RcSpawn("Wolf", p.transform.position + p.transform.forward * 4f, -p.transform.forward);
                    pet.SetMaxHealth(5000f);
                    pet.SetHealth(5000f);
                    Companions.MakeCompanion(pet, "QA relog 534");
                    yield return W(1f);
                    Expect(Companions.Mine() == pet && Companions.NameOf(pet) == "QA relog 534", "t1773 designated a real networked wolf before disconnect");
                    Line("  saved pet ZDO=" + pet.GetZDOID() + ", world=" + ZNet.instance.GetWorldUID());
                    // The profile is saved after the wolf is designated, before the disconnect
                    // that the resume pass follows.
                    Game.instance.SavePlayerProfile(true, false);
                    yield return W(2f);
                    pet = null;
                }
            }
            Clear(p);
            Rows();
            Line("  " + (resume ? "netreviewresume534" : "netreview534") + ": " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
