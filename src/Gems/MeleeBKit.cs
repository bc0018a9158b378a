/*
 * Adds a developer console kit, registered as meleeb, that sets up a test of one melee technique.
 * Run finds a spec by kit name or gem id, spawns its weapon and extra items, creates a rank-one
 * gem item and tries to place it on the board, and grants a session-only stamina bonus. It then
 * starts a coroutine that equips the weapon once it shows up in the bag, spawns dummies in a ring
 * or at distances ahead, and returns a report with one line per step, ending with the spec's hint.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>
    /// A one-command proving ground for the ordinary melee half: hit techniques on a loadout.
    ///
    /// pt_kit meleeb quake      the given skill's gem, in a built bag, plus its weapon; equips it
    /// pt_kit meleeb            the parameterless form names the options
    ///
    /// Dummies are placed where the technique wants them: a ring around the player or a line ahead.
    /// </summary>
    public static class MeleeBKit
    {
        /// <summary>
        /// Kits by console key; each gives the gem, the weapon to equip, any extra items and where
        /// the dummies go.
        /// </summary>
        private static readonly Dictionary<string, Spec> specs = new Dictionary<string, Spec>
        {
            // ground techniques want room to show: a ring of dummies
            {
                "quake", new Spec
                {
                    Gem = "tech-quake", Weapon = "SledgeIron", Also = new[] { "MaceIron" }, Ring = true,
                    Hint = "RMB: a slam, a brown ring fills over 1.2 s, then the aftershock erupts over the ring "
                        + "(a mace in the bag slams with its overhead blow)."
                }
            },
            {
                "rending", new Spec
                {
                    Gem = "tech-rending-line", Weapon = "SledgeIron", Also = new[] { "MaceIron", "PickaxeIron" },
                    Ahead = new[] { 3f, 6f, 9f },
                    Hint = "LMB: a slam at your feet, rock teeth run 8 m forward along the look, a burst at the end "
                        + "(a mace and a pickaxe in the bag do it too)."
                }
            },
            {
                "bone", new Spec
                {
                    Gem = "tech-bonebreaker", Weapon = "MaceIron", Also = new[] { "SledgeIron" }, Ahead = new[] { 2.5f },
                    Hint = "LMB: hit until the dummy staggers, then hit it staggered: bone shards burst around it "
                        + "and you take a little of it."
                }
            },
            {
                "vault", new Spec
                {
                    Gem = "tech-polevault", Weapon = "AtgeirIron", Ahead = new[] { 6f, 7f },
                    Hint = "RMB while aiming at the dummies: you vault to the aim (a white ring marks the landing) "
                        + "and sweep on landing."
                }
            },
            {
                "thunder", new Spec
                {
                    Gem = "tech-thunder-thrust", Weapon = "AtgeirIron", Ahead = new[] { 3f, 6f, 9f },
                    Hint = "LMB three times: the third thrust bursts in a 10 m cone along the ground, a grey ripple "
                        + "with dust (lightning atgeirs add thunder)."
                }
            },
            // the unarmed form kicks the same gust
            {
                "gale", new Spec
                {
                    Gem = "tech-gale", Weapon = "AtgeirIron", Also = new[] { "FistFenrirClaw" }, Ahead = new[] { 2.5f, 4f },
                    Hint = "RMB: a gust in a 6 m cone, white streaks and leaves; the dummies fly back. Fists (in the bag) kick the same gust."
                }
            },
            {
                "javelin", new Spec
                {
                    Gem = "tech-javelin-burst", Weapon = "SpearBronze", Ahead = new[] { 8f, 14f },
                    Hint = "RMB: a ghostly copy of the spear flies straight and sticks (the spear stays in hand); "
                        + "a circle fills for 1 s, then it bursts."
                }
            },
            {
                "rapid", new Spec
                {
                    Gem = "tech-rapid-thrusts", Weapon = "SpearBronze", Ahead = new[] { 2.2f },
                    Hint = "Hold LMB on the dummy: five quick thrusts with a rising pitch, the fifth slower, "
                        + "bursting and impaling (a circle under its name)."
                }
            },
            {
                "disengage", new Spec
                {
                    Gem = "tech-disengage", Weapon = "SpearBronze", Also = new[] { "ShieldBronzeBuckler" }, Ahead = new[] { 2f, 2.5f },
                    Hint = "Hold RMB (block) and press MMB (second attack): a shove pushes the dummies and you hop 4 m back; 1 s rest between hops."
                }
            }
        };

        /// <summary>
        /// Gem is a catalog id, and Weapon and Also are item prefab names. Ring asks for five
        /// dummies around the player, Ahead lists distances for dummies in front, and Hint ends the
        /// report.
        /// </summary>
        private sealed class Spec
        {
            public string Gem = "";
            public string Weapon = "";
            public string Hint = "";
            public string[]? Also;
            public bool Ring;
            public float[]? Ahead;
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Register
        {
            private static void Postfix()
            {
                // Registers the kit with its name, usage text and Run as the handler whenever the
                // terminal initialises.
                DevKits.Register("meleeb", "<quake|rending|bone|vault|thunder|gale|javelin|rapid|disengage> - the skill's gem on the board, its weapon in hand, dummies where it wants them", Run);
            }
        }

        public static string Run(Player p, string[] args)
        {
            if (p == null || ObjectDB.instance == null) return "no character";
            // With no argument the key is null and the call falls through to the usage line.
            string key = args != null && args.Length > 0 ? args[0] : null;
            Spec? chosen = null;
            // A key that is not a kit name is matched against gem ids as given or with tech-
            // prefixed, and the last match wins; bonebreaker finds the bone kit.
            if (key != null && !specs.TryGetValue(key, out chosen))
                foreach (KeyValuePair<string, Spec> e in specs)
                    if (e.Value.Gem == key || e.Value.Gem == "tech-" + key) chosen = e.Value;
            // An unknown or missing key returns the usage line with every kit name.
            if (chosen == null)
                return "pt_kit meleeb <" + string.Join("|", new List<string>(specs.Keys).ToArray()) + ">";
            // KitTools.Item adds one report line for each spawned item.
            List<string> lines = new List<string> { KitTools.Item(p, chosen.Weapon, 1, ItemRarity.Common) };
            if (chosen.Also != null)
                foreach (string name in chosen.Also) lines.Add(KitTools.Item(p, name, 1, ItemRarity.Common));
            GemDef? def = GemCatalog.Find(chosen.Gem);
            // A fresh gem item at rank 1 with a new instance id; a missing definition yields no
            // item and a report line saying so.
            ItemDrop.ItemData? src = def == null
                ? null
                : GemItems.ItemOf(new GemInstance { Def = def, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 });
            if (src == null) lines.Add("no gem " + chosen.Gem);
            else if (!DevKits.Put(p, src)) lines.Add(GemCatalog.Name(def) + ": no room in the bag");
            else
            {
                // QuickPlace returns null on success, otherwise the reason the gem stays in the
                // bag.
                string why = GemPlayer.QuickPlace(src);
                lines.Add(GemCatalog.Name(def) + (why == null ? " put on the board" : " stays in the bag: " + why));
            }
            // the demonstration gets a temporary +150 maximum stamina for this session
            Progress.DevAffixes.Clear();
            Progress.DevAffixes.Add(new Mod(Stat.MaxStaminaFlat, 150f, false));
            // Clearing before adding means repeated kits never stack the bonus; the change call
            // lets stats take it up.
            Progress.DevAffixesChanged();
            lines.Add("this session: +150 maximum stamina");
            // equip the kit's weapon once the items have landed in the bag
            p.StartCoroutine(Ready(p, chosen.Weapon));
            // Dummies from an earlier kit are removed first.
            Dummy.Clear();
            // Five dummies at 3 with the last argument stepping by 72 from 36: 36, 108, 180, 252
            // and 324.
            if (chosen.Ring)
                for (int i = 0; i < 5; i++) lines.Add(Dummy.SpawnAround("Draugr", 3f, 36f + 72f * i));
            // One dummy for each Ahead distance, each given a random last argument between -12 and
            // 12.
            if (chosen.Ahead != null)
                foreach (float d in chosen.Ahead)
                    lines.Add(Dummy.SpawnAround("Draugr", d, UnityEngine.Random.Range(-12f, 12f)));
            lines.Add(chosen.Hint + " «pt_dummy clear» removes the dummies; relogging removes the session rows.");
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Waits 0.3 s, then makes up to 15 tries 0.2 s apart to find the weapon by prefab name and
        /// equip it, skipping while an attack runs. Afterwards it adds 1000 stamina and refreshes
        /// AltAttacks.
        /// </summary>
        private static System.Collections.IEnumerator Ready(Player p, string weapon)
        {
            yield return new WaitForSeconds(0.3f);
            for (int i = 0; i < 15 && p != null; i++)
            {
                ItemDrop.ItemData? it = null;
                foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                    if (item.m_dropPrefab != null && item.m_dropPrefab.name == weapon) { it = item; break; }
                // The loop stops both when the weapon is already equipped and when it is not in
                // the inventory at all.
                if (it == null || p.IsItemEquiped(it)) break;
                if (!p.InAttack()) p.EquipItem(it);
                yield return new WaitForSeconds(0.2f);
            }
            if (p == null) yield break;
            p.AddStamina(1000f);
            AltAttacks.Refresh();
        }
    }
}
