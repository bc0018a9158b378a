using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.Encounters.Halls;

namespace PassiveTree
{
    /// <summary>
    /// The whole living-weapons build as one console command: the last four action-bar slots get a living weapon each
    /// (blade, axe, maul, spear), the Forge-Master subclass is filled to its cap along the Steelskaldr road (host, orders,
    /// shield, rally), and a halls entrance goes down at the character's feet. For smoke-testing that every piece of this
    /// path works together on a throwaway character.
    /// </summary>
    public static class LivingSteelTryBuild
    {
        public static bool Running { get; private set; }

        private static Player runner;

        /// <summary>The Steelskaldr ranks in the order a build takes them.</summary>
        public static readonly string[] Road =
        {
            "forge-host-small", "forge-host", "forge-order-small", "forge-order", "forge-shield-small", "forge-shield", "forge-rally-small", "forge-rally",
        };

        /// <summary>Candidate prefabs for the blade, axe, maul and spear, in action-bar order.</summary>
        private static readonly string[][] Arsenal =
        {
            new[] { "SwordMistwalker", "SwordBlackmetal", "SwordSilver" },
            new[] { "AxeJotunBane", "AxeBlackMetal", "AxeSilver" },
            new[] { "MaceNeedle", "MaceSilver", "MaceIron" },
            new[] { "AtgeirBlackmetal", "AtgeirSilver", "AtgeirIron" },
        };

        public static string Last = "";

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Register
        {
            private static void Postfix()
            {
                // InitTerminal can run more than once; skipping an existing key keeps the command
                // from being registered twice.
                if (Terminal.commands != null && Terminal.commands.ContainsKey("pt_try_living")) return;
                new Terminal.ConsoleCommand("pt_try_living", "[power 1-5 = 5] - a finished living-weapons build, Steelskaldr with 8 points, and a halls entrance with a map's rooms", delegate (Terminal.ConsoleEventArgs args)
                {
                    Player p = Player.m_localPlayer;
                    Terminal t = args.Context;
                    if (p == null) { if (t != null) t.AddString("no character"); return; }
                    // One run at a time; a second call while the coroutine is waiting is refused
                    // rather than queued.
                    if (Running && runner != null) { if (t != null) t.AddString("pt_try_living is already running"); return; }
                    // A missing or non-numeric argument gives 5; numbers outside 1..5 are clamped,
                    // so "9" becomes 5 and "0" becomes 1.
                    int power = args.Length > 1 && int.TryParse(args[1], out int po) ? Mathf.Clamp(po, 1, 5) : 5;
                    p.StartCoroutine(Run(p, power, delegate (string s)
                    {
                        if (t != null) t.AddString(s);
                        UnityEngine.Debug.Log("[PassiveTree] " + s);
                    }));
                }, true, optionsFetcher: null);
            }
        }

        /// <summary>
        /// Coroutine: polls up to 20 s in 0.25 s steps for the class tree, builds synchronously,
        /// waits 0.5 s, then places the entrance. Running is cleared in finally, so a failed build
        /// does not leave the command locked; once the running player is gone the command ignores it.
        /// </summary>
        public static IEnumerator Run(Player p, int power, System.Action<string> say)
        {
            Running = true;
            runner = p;
            Last = "";
            try
            {
                ClassTrees.Def tree = ClassTrees.Of("asc-forge-master");
                for (float t = 0f; t < 20f && tree == null; t += 0.25f)
                {
                    // The fetch is requested only on the first pass; later passes only tick and
                    // re-query.
                    if (t == 0f) ClassTrees.FetchNow();
                    ClassTrees.Tick();
                    yield return new WaitForSeconds(0.25f);
                    tree = ClassTrees.Of("asc-forge-master");
                }
                if (tree == null)
                {
                    say("no Steelskaldr class tree: turn on dev mode or run tools/classes_pull.sh --game, then retry");
                    yield break;
                }
                List<string> sum = new List<string>();
                string fail = null;
                // Build runs outside the yielding code because C# forbids yield inside a try that
                // has a catch; any exception becomes a single failure line and no entrance is
                // placed.
                try { Build(p, power, tree, sum); }
                catch (System.Exception e) { fail = e.Message; Plugin.Log?.LogWarning("[pt_try_living] " + e); }
                if (fail != null) { say("pt_try_living failed: " + fail); yield break; }
                yield return new WaitForSeconds(0.5f);
                sum.Add(HallsEntranceKit.Run(p, new[] { "forest" }));
                sum.Add("E at the entrance, the book in the lobby: lay the rooms, pack the map, go. After the boss, at the altar: RMB gives class nodes back; with none taken the altar offers a class.");
                Last = string.Join("\n", sum);
                say(Last);
            }
            finally
            {
                Running = false;
            }
        }

        private static void Build(Player p, int power, ClassTrees.Def tree, List<string> sum)
        {
            // The build commits to the warden path: every warden subclass is bypassed, so only the page's own ranks and subclass show.
            CharBuilds.Def living = CharBuilds.Find("livingsteel");
            sum.Add(CharBuilds.Apply(p, living, power, "warden"));
            Subclasses.Def subclass = Subclasses.Find("asc-forge-master");
            foreach (Subclasses.Def s in Subclasses.All.Where(s => !s.Legacy && Subclasses.PathOf(s) == "warden"))
                Subclasses.Bypass.Add(s.Key);

            List<string> road = new List<string>();
            // Road is walked in order and each path's non-start nodes are appended once, so shared
            // prerequisites are listed only at their first appearance.
            foreach (string to in Road)
                foreach (ClassTrees.ClassNode n in tree.PathTo(to))
                    if (!n.Start && !road.Contains(n.Local)) road.Add(n.Local);
            // Normalize trims the list to the character's budget; whatever survives is saved
            // sorted with ordinal comparison, so the stored string is the same for the same set.
            HashSet<string> earned = ClassTrees.Normalize(tree, road, ClassTrees.Budget(p, tree));
            p.m_customData[ClassTrees.SaveKey(tree.Key)] = string.Join(",", earned.OrderBy(x => x, System.StringComparer.Ordinal));

            bool active = Subclasses.Activate(p, subclass);
            sum.Add($"class {subclass?.Shown}: {(active ? "active" : "NOT active")}, {earned.Count}/{ClassTrees.Budget(p, tree)} points");

            // The kit: swap bar slots 5..8 to the living weapons (whatever was there goes into the inventory).
            Inventory inv = p.GetInventory();
            int bar = inv.GetWidth();
            List<string> made = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                // Columns width-4 .. width-1 of row 0, so on a width of 8 these are 4,5,6,7 in
                // blade, axe, maul, spear order.
                int col = bar - 4 + i;
                ItemDrop.ItemData old = inv.GetItemAt(col, 0);
                if (old != null)
                {
                    p.UnequipItem(old, false);
                    inv.RemoveItem(old);
                    // The displaced item is unequipped first, then re-added anywhere once the
                    // weapon is placed; if the inventory is full it is dropped one unit above the player.
                }
                ItemDrop.ItemData weapon = CharBuilds.MakeFor(p, living, Arsenal[i], power);
                // A slot stays empty when no candidate yields a weapon or the placement fails;
                // only placed weapons are listed.
                if (weapon != null && inv.AddItem(weapon, new Vector2i(col, 0))) made.Add(weapon.m_dropPrefab.name);
                if (old != null && !inv.AddItem(old)) ItemDrop.DropItem(old, old.m_stack, p.transform.position + Vector3.up, Quaternion.identity);
            }
            sum.Add("living weapons: " + string.Join(", ", made));

            // Refund for the out-of-page points.
            int outside = ClassTrees.RefundCost(ClassTrees.Spent(tree, earned));
            // Refund is twice the cost of points spent outside the page, e.g. a cost of 3 gives 6
            // items.
            int refund = outside * 2;
            int given = refund > 0 ? GiveRefund(p, refund) : 0;
            if (refund > 0) sum.Add($"{given} x {Progress.PayLabel()} for the refund");

            // Stats are recomputed before health is set so the heal uses the new maximum.
            Progress.Current?.RecomputeStats();
            inv.Changed(false, false);
            p.SetHealth(p.GetMaxHealth());
        }

        private static int GiveRefund(Player p, int amount)
        {
            string name = Progress.RefundItem;
            Inventory inv = p.GetInventory();
            int left = amount;
            GameObject prefab = ObjectDB.instance.m_items.FirstOrDefault(i => i != null && i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == name);
            if (prefab == null) return 0;
            // At least 1 per stack so a zero max stack size cannot loop forever.
            int stack = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int n = Mathf.Min(stack, left);
                // Adds stack-sized chunks until done or the inventory refuses one; the return
                // counts only what was actually added.
                if (inv.AddItem(prefab.name, n, 1, 0, 0L, "", false, false) == null) break;
                left -= n;
            }
            return amount - left;
        }
    }
}
