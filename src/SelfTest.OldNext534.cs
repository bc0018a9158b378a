/*
 * Runs as a coroutine that checks brewing and critical-hit bonuses in a live game session. For
 * each of two mead bases it grants brewing mods, crafts through the inventory GUI and ferments the
 * result in a spawned fermenter. It then ages a copy in a spawned chest, comparing power and keep
 * against fixed targets each time. Next it grants two crit-gated damage mods, fires a crit and
 * checks both stats and one shared status tooltip. Failed checks are counted and summarized after
 * three further sub-steps run under Safe.
 */
namespace PassiveTree;

using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using PassiveTree.UI;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

public static partial class SelfTest
{
    // Brewer bonuses on crafted, fermented and aged mead bases, then both critical-hit damage bonuses together.
    private static System.Collections.IEnumerator Next534Step(Player p)
    {
        // Opens an error-capture window that ErrStop closes at the end, so its result covers the
        // sub-steps too.
        ErrStart();
        int bad = 0;
        // Logs a FAIL line and bumps the shared counter, which decides the OK or problem-count
        // summary.
        void Expect(bool ok, string what)
        {
            if (ok) return;
            bad++;
            Line("  FAIL " + what);
        }
        Clear(p);
        Rows();

        // God mode for the whole run, so the character never dies.
        p.SetGodMode(true);
        yield return ToArena(p);

        SetupWizard.CloseForTest();
        InventoryGui g = InventoryGui.instance;
        // Saved so the finally block can restore it; while set, the craft below goes through
        // without the recipe's materials.
        bool noCost = p.m_noPlacementCost;
        p.m_noPlacementCost = true;
        try
        {
            foreach (string vid in new[] { "MeadBaseFrostResist", "MeadBaseLightFoot" })
            {
                Clear(p);
                // Each base starts from an empty tree with only these two mead-scoped mods, so
                // earlier rows can't leak into the expected values.
                Rows(new Mod(Stat.PotencyPct, .47f) { Overs = [Subject.Mead] }, new Mod(Stat.DurationPct, .36f) { Overs = [Subject.Mead] });
                yield return W(ArenaBumpsMax);

                GameObject prefab = ObjectDB.instance.GetItemPrefab(vid);
                Expect(prefab != null, "mead prefab " + vid);
                if (prefab == null) { Line("  matching lightfoot prefabs: " + string.Join(",", ObjectDB.instance.m_items.Where(prf => prf.name.IndexOf("MeadBase", System.StringComparison.OrdinalIgnoreCase) >= 0).Select(prg => prg.name))); continue; }
                Line("  base maxStack=" + prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);

                // The pre-existing base is a control: it must stay at zero power and keep, proving
                // the bonus reaches only newly crafted items.
                ItemDrop.ItemData old = GiveRaw(p, vid);
                old.m_stack = 1;

                Recipe recipe = ObjectDB.instance.GetRecipe(prefab.GetComponent<ItemDrop>().m_itemData);
                g.m_craftRecipe = recipe;
                g.m_craftUpgradeItem = null;
                // With multi-crafting off, DoCrafting makes a single batch from the recipe set
                // here.
                g.m_multiCrafting = false;
                Line("  mead stats power=" + Progress.Current.Stats.Get(Stat.MeadPowerPct) + " keep=" + Progress.Current.Stats.Get(Stat.MeadKeepPct));
                AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(g, [p]);
                yield return W(ArenaBumpsMax);

                // Anything sharing the old item's drop prefab but not the old instance itself
                // counts as newly made.
                ItemDrop.ItemData[] made = ((Humanoid)p).GetInventory().GetAllItems().Where(prf => prf != old && prf.m_dropPrefab != null && prf.m_dropPrefab == old.m_dropPrefab).ToArray();
                foreach (ItemDrop.ItemData item in made)
                    Line($"  made {vid} kind={Brewing.Kind(item)} power={Brewing.Power(item)} keep={Brewing.Keep(item)} data=" + string.Join(",", item.m_customData.Select(prh => prh.Key + "=" + prh.Value)));
                // Targets differ per base: frost-resist expects power 0.2814 and keep 0,
                // light-foot expects 0.404 and 0.3584, each within 0.001.
                Expect(made.Any(prf => Mathf.Abs(Brewing.Power(prf) - (prf.m_dropPrefab.name == "MeadBaseFrostResist" ? 0.2814f : 0.404f)) < 0.001f && Mathf.Abs(Brewing.Keep(prf) - (prf.m_dropPrefab.name == "MeadBaseFrostResist" ? 0f : 0.3584f)) < 0.001f), "t1821 native new mead base receives brewer power and duration: " + vid);
                Expect(Brewing.Power(old) == 0f && Brewing.Keep(old) == 0f, "t1821 old base unchanged: " + vid);

                ItemDrop.ItemData made2 = made.FirstOrDefault(prf => prf.m_dropPrefab != null);
                if (made2 == null) continue;
                bool pull = Player.m_enableAutoPickup;
                // Off so the tapped drop stays on the ground near the fermenter instead of
                // entering the inventory.
                Player.m_enableAutoPickup = false;
                GameObject fer = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("fermenter"), p.transform.position + p.transform.right * 3f, Quaternion.identity);
                yield return W(0.2f);
                Fermenter f = fer.GetComponent<Fermenter>();
                // Marked roofed and unexposed with 0.1 second timers so fermentation can finish
                // within the short waits.
                f.m_exposed = false;
                f.m_hasRoof = true;
                f.m_fermentationDuration = 0.1f;
                f.m_tapDelay = 0.1f;
                bool start = f.AddItem((Humanoid)p, made2);
                yield return W(ArenaBumpsMax);
                f.RPC_Tap(0L);
                yield return W(0.5f);
                // Tapped items are found by distance to the fermenter, not by inventory; 10 units
                // covers where the tap spawns them.
                ItemDrop[] drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(prf => prf.name.StartsWith("MeadBase") && Vector3.Distance(prf.transform.position, fer.transform.position) < 10f).ToArray();
                Expect(start && drops.Any(prf => Mathf.Abs(Brewing.Power(prf.m_itemData) - (prf.name.StartsWith("MeadBaseFrostResist") ? 0.2814f : 0.404f)) < 0.001f && Mathf.Abs(Brewing.Keep(prf.m_itemData) - (prf.name.StartsWith("MeadBaseFrostResist") ? 0f : 0.3584f)) < 0.001f), "t1821 actual fermentation retains batch bonuses: " + vid);
                if (drops.Length != 0)
                {
                    Container chest = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("piece_chest"), p.transform.position + p.transform.right * 4f, Quaternion.identity).GetComponent<Container>();
                    yield return W(0.2f);
                    // Tags the chest's net view with an aged value of 1 before Age runs on it.
                    Built.Mark(chest.m_nview, ("aged", 1f));
                    ItemDrop.ItemData age = drops[0].m_itemData.Clone();
                    age.m_stack = 1;
                    chest.GetInventory().AddItem(age);
                    // Backdates the age stamp by 86400 seconds, one day, in round-trip invariant
                    // format so it parses back exactly.
                    age.m_customData["pt.age.t"] = (ZNet.instance.GetTimeSeconds() - 86400d).ToString("R", CultureInfo.InvariantCulture);
                    AccessTools.Method(typeof(CraftBrewer), "Age").Invoke(null, [chest]);
                    // Each base has its own brewed targets, so the aged copy is read against the
                    // tapped one: its 0.20 on top (0.19 allows for rounding), and the keep retained.
                    ItemDrop.ItemData tapped = drops[0].m_itemData;
                    Expect(Brewing.Power(age) > Brewing.Power(tapped) + 0.19f && Brewing.Keep(age) >= Brewing.Keep(tapped), "t1821 aging adds its 20% to the brewed 47%, retains duration");
                    // Emptying the chest first keeps the aged copy from dropping when the chest is
                    // destroyed.
                    chest.GetInventory().RemoveAll();
                    ZNetScene.instance.Destroy(chest.gameObject);
                }
                foreach (ItemDrop drop in drops)
                    ZNetScene.instance.Destroy(drop.gameObject);
                ZNetScene.instance.Destroy(fer);
                Player.m_enableAutoPickup = pull;
                old = null;
            }

            Clear(p);
            // Two identical crit-gated damage mods differ only in subject, so the check below
            // fails if one replaces the other.
            Rows(new Mod(Stat.DamagePct, .375f) { Gates = [Gate.On(Trigger.Crit, 3f, Subject.None)], Overs = [Subject.Fire] }, new Mod(Stat.DamagePct, .375f) { Gates = [Gate.On(Trigger.Crit, 3f, Subject.None)], Overs = [Subject.Lightning] });
            yield return W(ArenaBumpsMax);

            Events.Mark(Trigger.Crit);
            yield return W(.4f);
            {
                var stats = Progress.Current.Stats;
                // 0.37 sits just under each mod's 0.375, so both must be fully active at once.
                Expect(stats.Get(Stat.DamagePct, Subjects.Of(Subject.Fire)) > .37f && stats.Get(Stat.DamagePct, Subjects.Of(Subject.Lightning)) > .37f, "t1818 both critical-hit damage bonuses active together");

                StatusEffect[] crits = p.GetSEMan().GetStatusEffects().Where(e => e is Act.CritStatus).ToArray();
                // The tooltip key must name both subjects; Substring(1) drops each path's first
                // character before matching.
                Expect(GateStatus.ShownNow().Any(e => e.Key.Contains(Subject.Fire.Path.Substring(1)) && e.Key.Contains(Subject.Lightning.Path.Substring(1))), "t1818 combined status tooltip contains both properties");
                foreach (StatusEffect e in crits) Line($"  crit status: {e.m_name} tooltip={e.GetTooltipString()}");
                yield return Shot("crit-status");
            }
        }
        finally { g.m_craftRecipe = null; p.m_noPlacementCost = noCost; Clear(p); Rows(); g.Hide(); }

        // Each sub-step is wrapped by Safe under its own label before the summary line is written.
        yield return Safe("vaultnext534", VaultNext534Step(p));
        yield return Safe("bossnext534", BossNext534Step(p));
        yield return Safe("slam533", Slam533Step(p));

        Line("  next534: " + (bad == 0 ? "OK" : $"{bad} problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
