/*
 * Two coroutine test steps each reset the acBad failure count and bracket their work with ErrStart
 * and ErrStop, then report both in a closing Line. Bugs1204BStep first checks
 * EnemyDifficulty.NativeRow on hand-built spawn rows and the names MirrorDwellers gives for the
 * Meadows. It then moves to the arena and places a ward totem linked to a Greydwarf bearer, and
 * reads the totem's health before and after a shield ram and after thorns contact. It finishes by
 * spawning FrozenKing_p2 beside a Draugr to compare armour, and logs each aspect blast's damage.
 * Bugs1204CStep presses a natural Stone with a full bag, then with room, then presses a stone the
 * player dropped, and compares Gathering.LooseRolls each time. Every spawned object is destroyed
 * and the player cleared in finally blocks, so later steps start from a clean arena.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Encounters.Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs as a coroutine: every yielded W or ToArena lets the game simulate before values are
        /// read, and its three groups of checks share one acBad count.
        /// </summary>
        private static IEnumerator Bugs1204BStep(Player p)
        {
            // Error capture and the failure count are reset here so the summary at the end covers
            // only this step.
            ErrStart();
            acBad = 0;
            ZNetScene scene = ZNetScene.instance;
            // JotunWarrior is preferred and Charred_Melee is the fallback; the home land for the
            // chosen creature is worked out below from its stage.
            GameObject warrior = Ilu("JotunWarrior") ?? Ilu("Charred_Melee");
            GameObject greyling = Ilu("Greyling");
            // The union of every land biome, so a row with this mask allows its creature anywhere.
            Heightmap.Biome lands = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp
                | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains
                | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Mistlands;
            if (warrior != null && greyling != null)
            {
                // The three rows separate the cases: data puts a late creature over all lands,
                // early pins the same creature to the Meadows alone, and wide puts the early
                // Greyling over all lands.
                SpawnSystem.SpawnData data = new SpawnSystem.SpawnData
                    { m_prefab = warrior, m_biome = lands, m_enabled = true };
                SpawnSystem.SpawnData early = new SpawnSystem.SpawnData
                    { m_prefab = warrior, m_biome = Heightmap.Biome.Meadows, m_enabled = true };
                SpawnSystem.SpawnData wide = new SpawnSystem.SpawnData
                    { m_prefab = greyling, m_biome = lands, m_enabled = true };
                Ac(!EnemyDifficulty.NativeRow(data, Heightmap.Biome.Meadows),
                    $"t2519: a row over every land does not bring {warrior.name} to the Meadows");
                // A warrior classified as Stage.DeepNorth is checked in the DeepNorth; any other
                // stage is checked in the AshLands.
                Heightmap.Biome landHome = EnemyDifficulty.Classify(warrior.name)
                    == EnemyDifficulty.Stage.DeepNorth ? Heightmap.Biome.DeepNorth
                    : Heightmap.Biome.AshLands;
                Ac(EnemyDifficulty.NativeRow(data, landHome),
                    $"t2519: the same row brings {warrior.name} to its own land");
                // The test expects a row that names only the Meadows to be left alone even with a
                // late creature, so only wide rows are trimmed.
                Ac(EnemyDifficulty.NativeRow(early, Heightmap.Biome.Meadows),
                    "t2519: a row of the Meadows alone keeps what it holds");
                // An early creature in a wide row must stay allowed in the Plains, so trimming
                // removes late kinds from early lands and never early kinds from late lands.
                Ac(EnemyDifficulty.NativeRow(wide, Heightmap.Biome.Plains),
                    "t2519: an early kind of a wide row stays in a later land");
            }
            else
                Line("  t2519: SKIP rows - no JotunWarrior/Charred_Melee or Greyling prefab");
            string[] meadows = MirrorDwellers.Of(Heightmap.Biome.Meadows);
            // A Meadows mirror name counts as late if it contains any of these fragments; null
            // entries are skipped rather than failing the check.
            List<string> late = meadows.Where(s => s != null && (s.Contains("Fuling")
                || s.Contains("Sturgling") || s.Contains("Morgen") || s.Contains("Fenring")
                || s.Contains("Leech") || s.Contains("Gjall") || s.Contains("Jotun")
                || s.Contains("Launcher") || s.Contains("Dvergr") || s.Contains("Mistlands")))
                .ToList();
            // The whole list is logged before the check, so a failure shows every dweller and not
            // only the late ones.
            Line($"  t2519: the Meadows' far side holds {string.Join(AgComma, meadows)}");
            Ac(late.Count == 0,
                $"t2519: nothing past the Black Forest in a Meadows mirror: [{string.Join(AgComma, late)}]");
            // Bonuses are cleared before the move, and ToArena is yielded so the move finishes
            // before positions are read.
            Clear(p);
            yield return ToArena(p);

            // Forward is flattened and normalized so the offsets below stay level even when the
            // player looks up or down.
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            Character dummy = null;
            GameObject pole = null;
            try
            {
                // The bearer stands 14 units ahead facing the player; the ZDO link set below ties
                // the totem to it.
                dummy = RcSpawn("Greydwarf", p.transform.position + fwd * 14f, -fwd);
                GameObject prefab = scene.GetPrefab("PT_ModTotem");
                Ac(prefab != null && dummy != null, "t2513: the ward totem's prefab and a bearer exist");
                if (prefab != null && dummy != null)
                {
                    // One unit ahead at ground height puts the totem inside the 2-unit search
                    // below and within reach of the player's body.
                    Vector3 spot = p.transform.position + fwd * 1.0f;
                    spot.y = CreatureGround(spot);
                    pole = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
                    ZNetView poleView = pole.GetComponent<ZNetView>();
                    // The "pt.m3.totem" ZDO key links the pole to its bearer, and 5000 health lets
                    // each strike show as a drop without killing it.
                    poleView.GetZDO().Set("pt.m3.totem", dummy.GetZDOID());
                    poleView.GetZDO().Set(ZDOVars.s_health, 5000f);
                    yield return W(ArenaBumpsMax);
                    List<RarityMods3.Totem> near = new List<RarityMods3.Totem>();
                    // The search radius is 2 around the player's centre, and exactly one hit is
                    // expected: the totem placed 1 unit ahead.
                    RarityMods3.TotemsNear(p.GetCenterPoint(), 2f, near);
                    Ac(near.Count == 1, $"t2513: the totem in front is found by a body's reach: {near.Count}");
                    // MasteryBlock1 is granted and a bronze buckler equipped, which sets up the
                    // shield ram that TestRamTotems fires.
                    Rows(new Mod(Stat.MasteryBlock1, 1f));
                    ItemDrop.ItemData buckler = GiveRaw(p, "ShieldBronzeBuckler");
                    if (buckler != null)
                        p.EquipItem(buckler, true);
                    yield return W(0.6f);
                    float before = TotemHealth();
                    int strikes = ShieldOps.TestRamTotems(p);
                    yield return W(0.4f);
                    float after = TotemHealth();
                    // Passing needs exactly one strike and a drop of more than 0.5; for example
                    // 5000 -> 4980 passes, while 5000 -> 4999.8 fails.
                    Ac(strikes == 1 && after < before - 0.5f,
                        $"t2513: the shield ram strikes the totem: strikes {strikes}, health {before:0} -> {after:0}");

                    // Clearing first drops the ram bonus, so only contact thorns, at a flat 20,
                    // can hurt the totem in this second check.
                    Clear(p);
                    Rows(new Mod(Stat.ThornsContact, 1f), new Mod(Stat.Thorns, 20f) { Form = Form.Flat });
                    Vector3 ram = p.transform.position;
                    yield return W(ArenaBumpsMax);
                    // TotemStrikes is snapshotted, then the player is put back at the same spot up
                    // to 12 times, 0.25 seconds apart, until the counter moves, in case contact
                    // pushed the player away.
                    int contact = RarityMods3.TotemStrikes;
                    float hpContact = TotemHealth();
                    for (int i = 0; i < 12 && RarityMods3.TotemStrikes == contact; i++)
                    {
                        p.transform.position = ram;
                        yield return W(0.25f);
                    }
                    yield return W(0.4f);
                    float hpHit = TotemHealth();
                    // Passing needs at least one new strike from contact alone and a health drop
                    // of more than 0.5.
                    Ac(RarityMods3.TotemStrikes > contact && hpHit < hpContact - 0.5f,
                        $"t2513: the thorny carapace pricks the totem it touches: strikes {RarityMods3.TotemStrikes - contact}, health {hpContact:0} -> {hpHit:0}");
                }
            }
            finally
            {
                // A pole whose view is no longer valid is skipped; otherwise ownership is claimed
                // before ZNetScene destroys it.
                if (pole != null)
                {
                    ZNetView view = pole.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(pole);
                    }
                }
                if (dummy != null)
                    ZNetScene.instance.Destroy(dummy.gameObject);
                Clear(p);
            }

            Character fight = null;
            Character fighter = null;
            try
            {
                // The boss phase spawns 30 units ahead; the Draugr spawns GbClear behind the
                // player as a control that ordinary creatures keep armour.
                fight = RcSpawn("FrozenKing_p2", p.transform.position + fwd * 30f, -fwd);
                fighter = RcSpawn("Draugr", p.transform.position - fwd * GbClear, fwd);
                yield return W(1.0f);
                if (fight == null)
                    Line("  t2483: SKIP - no FrozenKing_p2 in this game version");
                else
                {
                    // Both conditions are needed: fixed health and an armour of exactly zero.
                    Ac(EnemyDifficulty.FixedHealth(fight) && CreatureArmour.Of(fight) == 0f,
                        $"t2483: Kall's phase two wears no armour: fixed {EnemyDifficulty.FixedHealth(fight)}, armour {CreatureArmour.Of(fight):0.#}");
                    // A Draugr that failed to spawn does not fail this check, and the log then
                    // shows -1 as its armour.
                    Ac(fighter == null || CreatureArmour.Of(fighter) > 0f,
                        $"t2483: an ordinary creature still wears armour: Draugr {(fighter != null ? CreatureArmour.Of(fighter) : -1f):0.#}");
                    Line($"  t2483: phase two health {fight.GetHealth():0} / {fight.GetMaxHealth():0}");
                }
                string[] aspects = { "Eikthyr", "Elder", "Bonemass", "Moder", "Yagluth", "Queen",
                    "Fader" };
                foreach (string a in aspects)
                {
                    // Each aspect's blast prefab is looked up by name; a missing one is skipped
                    // without a failure.
                    GameObject pre = scene.GetPrefab("FrozenKing_P2_Projectile_" + a);
                    if (pre == null)
                        continue;
                    Projectile pr = pre.GetComponentInChildren<Projectile>(true);
                    Aoe ao = pre.GetComponentInChildren<Aoe>(true);
                    // Damage comes from a Projectile first, then an Aoe, else an all-zero default;
                    // these lines are only logged, never checked.
                    HitData.DamageTypes dt = pr != null ? pr.m_damage
                        : (ao != null ? ao.m_damage : default(HitData.DamageTypes));
                    Line($"  t2483: Aspect blast {a}: blunt {dt.m_blunt:0} slash {dt.m_slash:0} pierce {dt.m_pierce:0} fire {dt.m_fire:0} frost {dt.m_frost:0} lightning {dt.m_lightning:0} spirit {dt.m_spirit:0} poison {dt.m_poison:0} damage {dt.m_damage:0}"
                        + (pr == null && ao == null ? " (no Projectile/Aoe)" : ""));
                }
            }
            finally
            {
                if (fight != null) ZNetScene.instance.Destroy(fight.gameObject);
                if (fighter != null) ZNetScene.instance.Destroy(fighter.gameObject);
            }
            Line($"  bugs1204b: {acBad} FAIL(s); errors: {ErrStop()}");
        }

        private static IEnumerator Bugs1204CStep(Player p)
        {
            ErrStart();
            acBad = 0;
            Clear(p);
            // ExtraChance is limited by Overs to the Pickup subject, so only pickups can trigger
            // the bonus roll.
            Rows(new Mod(Stat.ExtraChance, 1f) { Overs = new[] { Subject.Pickup } });
            Inventory inv = p.GetInventory();
            GameObject stone = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("Stone") : null;
            ItemDrop natural = null;
            // Auto pickup is saved and turned off so a stone is taken only by the explicit
            // Interact calls; the finally block restores it.
            bool auto = Player.m_enableAutoPickup;
            Player.m_enableAutoPickup = false;
            try
            {
                Ac(stone != null, "the Stone prefab exists");
                if (stone != null)
                {
                    // The bag is filled with bronze swords until no slot is empty; the guard of
                    // 200 ends the loop if giving never fills it.
                    for (int guard = 0; guard < 200 && inv.GetEmptySlots() > 0; guard++)
                        Give(p, "SwordBronze");
                    Ac(inv.GetEmptySlots() == 0, $"the bag is full: {inv.GetEmptySlots()} empty slots");
                    // The stone is dropped 1.2 units ahead and has never been carried, which makes
                    // it a natural pickup.
                    natural = Drop(stone, p.transform.position + p.transform.forward * 1.2f);
                    yield return W(0.8f);
                    int rolls0 = Gathering.LooseRolls;
                    int loose0 = LooseCount();
                    // Six presses 0.15 seconds apart check that repeated attempts on a full bag
                    // roll nothing.
                    for (int i = 0; i < 6; i++)
                    {
                        if (natural != null)
                            natural.Interact(p, false, false);
                        yield return W(0.15f);
                    }
                    yield return W(1.5f);
                    Ac(OnGround(natural) && !natural.m_itemData.m_pickedUp,
                        "a full bag: the natural stone is still on the ground, never taken");
                    Ac(Gathering.LooseRolls == rolls0 && LooseCount() == loose0,
                        $"a full bag: six presses roll nothing - rolls {Gathering.LooseRolls - rolls0}, bonus stones {LooseCount() - loose0} (expected 0 and 0)");
                    // The next check expects room in the bag, so it relies on Clear to empty the
                    // swords.
                    Clear(p);
                    yield return W(0.2f);

                    rolls0 = Gathering.LooseRolls;
                    if (natural != null) natural.Interact(p, false, false);
                    yield return W(1.5f);
                    // The carried stone is found by matching the shared item name of the Stone
                    // prefab.
                    ItemDrop.ItemData carried = inv.GetAllItems().FirstOrDefault(d =>
                        d.m_shared.m_name == stone.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                    Ac(!OnGround(natural) && carried != null,
                        "with room the natural stone is taken into the bag");
                    Ac(Gathering.LooseRolls == rolls0 + 1,
                        $"a taken natural stone rolls once: rolls {Gathering.LooseRolls - rolls0} (expected 1)");
                    foreach (ItemDrop.ItemData d in inv.GetAllItems().Where(d =>
                        d.m_shared.m_name == stone.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).ToArray())
                        inv.RemoveItem(d);
                    if (carried != null)
                    {
                        Ac(carried.m_pickedUp, "the bagged stone is marked as carried (m_pickedUp)");
                        p.DropItem(inv, carried, 1);
                        yield return W(0.8f);
                        // The dropped stone is taken to be the Stone-named drop nearest the
                        // player.
                        ItemDrop dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                            .Where(d => d != null
                                && d.m_itemData.m_shared.m_name == stone.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)
                            .OrderBy(d => Vector3.Distance(d.transform.position, p.transform.position))
                            .FirstOrDefault();
                        // A dropped stone keeps m_pickedUp set, which is what tells it apart from
                        // a natural one.
                        Ac(dropped != null && dropped.m_itemData.m_pickedUp,
                            "the dropped stone lies on the ground and is marked as carried");
                        rolls0 = Gathering.LooseRolls;
                        if (dropped != null) dropped.Interact(p, false, false);
                        yield return W(1.5f);
                        // Taking back the player's own stone must leave LooseRolls unchanged.
                        Ac(!OnGround(dropped) && Gathering.LooseRolls == rolls0,
                            $"a stone dropped by the player is taken back and rolls nothing: rolls {Gathering.LooseRolls - rolls0} (expected 0)");
                    }
                }
            }
            finally
            {
                Player.m_enableAutoPickup = auto;
                // Rows with no arguments removes the bonus granted at the start of the step.
                Rows();
                if (natural != null && natural.GetComponent<ZNetView>()?.IsValid() == true)
                    ZNetScene.instance.Destroy(natural.gameObject);
                // Any Stone drop that still has a valid view and a positive Gathering.Stamped
                // value is destroyed, so leftover stones from this step do not linger.
                foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (d != null && d.GetComponent<ZNetView>()?.IsValid() == true
                        && Utils.GetPrefabName(d.gameObject) == "Stone"
                        && Gathering.Stamped(d.m_itemData) > 0f)
                        ZNetScene.instance.Destroy(d.gameObject);
                Clear(p);
            }
            Line($"  bugs1204c: {acBad} FAIL(s); errors: {ErrStop()}");
        }
    }
}
