/*
 * Handles what happens when a player interacts with or hits a Halls prop, switching on its
 * PropKind. Most branches first make local checks, such as whether the player has fallen or
 * already holds a relic. They then send a request through run.Ask with an action, a node and an
 * index, and only run effects, loot grants, teleports or messages in the callback once it reports
 * ok. The relic is an inventory item tagged in custom data with the run's Id. StripRelic removes
 * it when the player leaves by the back door, the exit or the portal through Leave. Leave also
 * picks the destination, first the run's gate and then a position stored on the player.
 */
using System;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.Halls;

// ===========================================================================
//  The interactions. Every prop carries a PropKind, and Interact and Hit do
//  the work.
// ===========================================================================

public static class HallsUse
{
    /// <summary>
    /// Custom-data key set on the relic item; its value is the run Id, which lets IsRelic match
    /// relics to one run.
    /// </summary>
    public const string RelicKey = "pt.halls.relic";

    static void Tell(Player p, string key) => HallsUI.Say(HallsRun.Mine, key, true);

    /// <summary>
    /// Returns true for every kind it has a case for, even when it only refuses with a message, and
    /// false for any other kind.
    /// </summary>
    public static bool Interact(HallsProp prop, Player p, bool alt)
    {
        var run = prop.Run;
        long me = p.GetPlayerID();
        // Before the run starts (Status 0) everyone counts as in the run; after that, only living
        // members do.
        bool inRun = run.Status == 0 || run.Living.Contains(me);

        switch (prop.Kind)
        {
            case PropKind.Book: HallsUI.Book(run); return true;
            case PropKind.Keeper:
                // Beyond the first hall, while deals are on offer, the Keeper opens
                // the deals window for the living.
                if (!prop.StartHall && run.Offered.Count > 0)
                {
                    if (!inRun) { Tell(p, "fallen"); return true; }
                    HallsUI.DealsWindow(run);
                }
                else Tell(p, prop.StartHall ? "keeper-start"
                                            : run.Phase == 2 ? "keeper-last"
                                                             : "keeper-wait");
                return true;

            case PropKind.Door:
                // Once the run has begun, start-hall doors tell party members who died "fallen"
                // and everyone else "begun".
                if (prop.StartHall && run.Status != 0)
                { Tell(p, run.Party.Contains(me) && !inRun ? "fallen" : "begun"); return true; }
                if (!inRun) { Tell(p, "fallen"); return true; }
                // Votes for the door index. A refusal with "oath-first" is passed through, and
                // every other reason becomes "no-vote".
                run.Ask(HallsRun.Act.Vote, 1, prop.Idx, (ok, why) =>
                {
                    if (ok) HallsRun.Fx("sfx_door_open", prop.transform.position);
                    else Tell(p, why == "oath-first" ? "oath-first" : "no-vote");
                });
                return true;

            case PropKind.Portal:
                Leave(run, p);
                return true;

            case PropKind.Back:
                run.Ask(HallsRun.Act.Back, prop.Node, 0, (ok, _) =>
                {
                    if (!ok) { Tell(p, "no-back"); return; }
                    HallsUse.StripRelic(p);   // you walked away on your own feet.
                    run.TeleportLocal(p, HallsRun.LobbyAt, HallsRooms.Kind.Lobby, "spawn-player");
                    Tell(p, "went-back");
                });
                return true;

            case PropKind.Exit:
                if (!run.ExitOpen) { Tell(p, "sealed"); return true; }
                // In phase 3, exiting from inside a room leads to the treasury entry and keeps the
                // relic. Any other exit strips it and returns to the lobby spawn.
                if (run.Phase == 3 && run.InRoom(p.transform.position))
                    run.TeleportLocal(p, HallsRun.TreasuryAt, HallsRooms.Kind.Treasury, "entry", 1.2f);
                else
                {
                    StripRelic(p);   // you carry nothing out of this one: the relic ends here.
                    run.TeleportLocal(p, HallsRun.LobbyAt, HallsRooms.Kind.Lobby, "spawn-player");
                }
                return true;

            case PropKind.Vault:
                if (!inRun) { Tell(p, "fallen"); return true; }
                HallsVault.Use(run, prop, p);
                return true;

            case PropKind.Chest:
                // The payload is parsed as the grant quantity, falling back to 0 if it is not a
                // number. Loot appears 1.2 units in front of the chest.
                run.Ask(HallsRun.Act.Open, prop.Node, prop.Idx, (ok, pl) =>
                {
                    if (!ok) { Tell(p, "taken"); return; }
                    HallsRun.Fx("sfx_chest_open", prop.transform.position);
                    HallsDelver.ChestOpened(run, prop.transform.position);
                    run.Grant(int.TryParse(pl, out int q) ? q : 0, Source.Chests, prop.Node, prop.Idx,
                              prop.transform.position + prop.transform.forward * 1.2f);
                });
                return true;

            case PropKind.Rack:
                // The rack's payload is parsed the same way, and the gift spawns one unit above
                // the player rather than at the rack.
                run.Ask(HallsRun.Act.Take, prop.Node, prop.Idx, (ok, pl) =>
                {
                    if (!ok) { Tell(p, "taken"); return; }
                    var gift = HallsLoot.RackGift(run, prop.Node, prop.Idx,
                                                  int.TryParse(pl, out int q) ? q : 0);
                    LootDrops.SpawnFresh(p.transform.position + Vector3.up, gift);
                    HallsRun.Fx("sfx_pickup", prop.transform.position);
                });
                return true;

            case PropKind.Lever:
                if (!inRun) { Tell(p, "fallen"); return true; }
                // When the gate named by prop.Ref is already open, the lever sends no request.
                if (run.GateOpen(prop.Ref)) return true;
                run.Ask(HallsRun.Act.Lever, 0, prop.Idx, (ok, _) => { if (!ok) Tell(p, "lever-stuck"); });
                return true;

            case PropKind.Gate:
                // A gate only responds when shut; interacting with an open one does nothing
                // visible.
                if (!run.GateOpen(prop.Idx)) Tell(p, "gate-shut");
                return true;

            case PropKind.Altar:
                run.Ask(HallsRun.Act.Light, 0, prop.Idx, (ok, _) => { if (!ok) Tell(p, "altar-awake"); });
                return true;

            case PropKind.Shrine:
            {
                int floor = prop.Idx;
                // Before any tier, and with no class to offer, there is nothing here.
                if (run.Tier <= 0 && !HallsClassWindow.Offers(p))
                { Tell(p, "altar-training"); return true; }
                // A local function, so the direct path and the class-window callback send the same
                // request with the same feedback.
                void TakeAltar() => run.Ask(HallsRun.Act.Altar, 0, floor, (ok, _) =>
                {
                    Tell(p, ok ? "altar-taken" : "altar-no");
                    if (ok) HallsRun.Fx("vfx_HealthUpgrade", p.transform.position);
                });
                if (HallsClassWindow.Offers(p))
                {
                    // Choosing a class here also takes the altar if it still waits.
                    HallsClassWindow.Open(key =>
                    {
                        // If activation fails, the altar is not touched. Otherwise it is taken
                        // only when the tier is above 0 and AltarWaits for this player on this
                        // floor.
                        if (!Subclasses.Activate(p, Subclasses.Find(key)))
                        { Tell(p, "class-locked"); return; }
                        if (run.Tier > 0 && run.AltarWaits(floor, p.GetPlayerID()))
                            TakeAltar();
                    });
                }
                else TakeAltar();
                return true;
            }

            case PropKind.Brazier:
                run.Ask(HallsRun.Act.Light, 0, prop.Idx, (ok, _) => { if (!ok) Tell(p, "brazier-not-yet"); });
                return true;

            case PropKind.Niche:
                // A player already holding this run's relic is refused locally, and no request is
                // sent.
                if (p.GetInventory().GetAllItems().Any(i => IsRelic(i, run))) { Tell(p, "relic-have"); return true; }
                run.Ask(HallsRun.Act.Relic, 0, 0, (ok, _) =>
                {
                    if (!ok) return;
                    var pf = HallsRelic.Prefab;
                    if (pf == null) return;
                    var it = p.PickupPrefab(pf, 1, false);
                    // The tag is set only after a successful pickup. If PickupPrefab returns null,
                    // the item is left untagged and no message is shown.
                    if (it != null) { it.m_customData[RelicKey] = run.Id; HallsUI.Say(run, "relic-taken", true); }
                });
                return true;

            case PropKind.Pedestal:
            {
                // The relic is found before the request and removed in the callback only once the
                // placement is accepted.
                var relic = p.GetInventory().GetAllItems().FirstOrDefault(i => IsRelic(i, run));
                if (relic == null) { Tell(p, "relic-need"); return true; }
                run.Ask(HallsRun.Act.Place, 0, 0, (ok, _) =>
                {
                    if (!ok) return;
                    p.GetInventory().RemoveItem(relic);
                    HallsRun.Fx("vfx_offering", prop.transform.position + Vector3.up);
                });
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A null run matches a relic from any run. Items without custom data are never relics.
    /// </summary>
    public static bool IsRelic(ItemDrop.ItemData it, HallsRun run)
        => it?.m_customData != null && it.m_customData.TryGetValue(RelicKey, out var v)
           && (run == null || v == run.Id);

    public static void StripRelic(Player p, bool drop = false)
    {
        if (p == null) return;
        // ToList copies the matches first, so removing items does not alter the sequence being
        // iterated. With drop set, each removed relic is dropped one unit above the player.
        foreach (var it in p.GetInventory().GetAllItems().Where(i => IsRelic(i, null)).ToList())
        {
            p.GetInventory().RemoveItem(it);
            if (drop) ItemDrop.DropItem(it, 1, p.transform.position + Vector3.up, Quaternion.identity);
        }
    }

    // -------- break a vein / a breakable -------------------------------
    public static void Hit(HallsProp prop, Player p, HitData hit)
    {
        var run = prop.Run;
        switch (prop.Kind)
        {
            case PropKind.Breakable:
                run.Ask(HallsRun.Act.Break, prop.Node, prop.Idx, (ok, pl) =>
                {
                    if (!ok) return;
                    HallsRun.Fx("sfx_clay_pot_break", prop.transform.position);
                    HallsRun.Fx("vfx_corpse_destruction_small", prop.transform.position + Vector3.up * 0.5f);
                    run.Grant(int.TryParse(pl, out int q) ? q : 0, Source.Breakables,
                              prop.Node, prop.Idx, prop.transform.position);
                });
                return;

            case PropKind.Vein:
                // Veins need pickaxe damage above 0. Hit effects play on every swing before any
                // answer, and a grant follows only when the payload starts with "done:", whose
                // remainder is the quantity, so "done:4" gives 4.
                if (hit.m_damage.m_pickaxe <= 0f) { HallsUI.Say(run, "need-pickaxe", true); return; }
                HallsRun.Fx("vfx_RockHit", hit.m_point);
                HallsRun.Fx("sfx_rock_hit", hit.m_point);
                run.Ask(HallsRun.Act.Hit, prop.Node, prop.Idx, (ok, pl) =>
                {
                    if (!ok || pl == null || !pl.StartsWith("done:")) return;
                    HallsRun.Fx("vfx_RockDestroyed", prop.transform.position);
                    run.Grant(int.TryParse(pl.Substring(5), out int q) ? q : 0, Source.Veins,
                              prop.Node, prop.Idx, prop.transform.position);
                });
                return;

            // Seals and cores share one action. A refused hit shows "seal-guarded", and a
            // successful one plays sparks at the hit point.
            case PropKind.Seal:
            case PropKind.Core:
                run.Ask(HallsRun.Act.Seal, 0, prop.Idx, (ok, _) =>
                {
                    if (!ok) { Tell(p, "seal-guarded"); return; }
                    HallsRun.Fx("vfx_HitSparks", hit.m_point);
                    HallsRun.Fx("sfx_metal_blocked", hit.m_point);
                });
                return;
        }
    }

    // -------- leaving --------------------------------------------------
    /// <summary>The way out: drops the relic and takes the player back to the
    /// gate they came in by, or to the position stored on them.</summary>
    public static void Leave(HallsRun run, Player p)
    {
        HallsAtmosphere.Release();
        StripRelic(p);
        HallsRun.lastRun = null;

        // The run's gate is used first; if it is zero, the position stored under "pt.halls.out" is
        // decoded. If both are zero, the method returns after releasing the atmosphere and
        // stripping the relic, and the player is not moved.
        Vector3 where = run.Gate;
        if (where == Vector3.zero && p.m_customData.TryGetValue("pt.halls.out", out var s))
            Grave.TryDecodePosition(s, out where);
        if (where == Vector3.zero) return;

        HallsGate.ExitTo(p, where);
        HallsRun.Fx("vfx_odin_despawn", p.transform.position);
    }
}
