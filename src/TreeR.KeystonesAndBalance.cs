/*
 * Builds the keystone catalogue and then rewrites and rebalances passive-tree nodes in place.
 * FirstRing and ApplyHandmade use Set to give gate nodes and handmade nodes fixed names and mods.
 * BalanceWeapons resets each weapon-damage stat to ladder values and trims duplicate menu payouts.
 * It then repaints or strips runs of smalls, found by Runs, until Total for that stat sits near
 * WeaponTarget. BalanceMoveSpeed caps or strips speed in menus, and Spend keeps the fastest
 * remaining speed nodes within near and far budgets. Both balancing passes skip ids in
 * FirstRingIds and HandmadeIds, so those sets must be filled before the passes run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class TreeR
    {
        // ---------------------------------------------------------------- capstones

        static List<Key> Keystones()
        {
            // Each entry gives a name, a Branch, a short key string, a category, search tags,
            // flavour text and its stat mods. Most pair gains with at least one negative mod.
            // Several carry only the negative side in their mod list, such as Thor's Fury,
            // Butcher, Last Breath, Night Folk and Jack of All Trades.
            var k = new List<Key>();
            // Gains in eitr pool and eitr regeneration are paid for with a quarter of maximum
            // health.
            k.Add(new Key("Vessel of Eitr", Branch.Eitr, "eitr", "Magic",
                new[] { "eitr", "vessel", "keystone" },
                "The body thins out to hold more than it was meant to.",
                new[] { (Stat.MaxEitrPct, 0.40f), (Stat.EitrRegenPct, 0.25f), (Stat.MaxHealthPct, -0.25f) }));
            // Shield gets both a percentage and a flat amount, and armour gives up 0.40f in
            // return.
            k.Add(new Key("Glass Edge", Branch.Eitr, "eitr-shield", "Magic",
                new[] { "rune shield", "edge", "keystone" },
                "The shield holds everything the armour does not.",
                new[] { (Stat.ShieldPct, 0.60f), (Stat.ShieldFlat, 20f), (Stat.ArmorPct, -0.40f) }));
            k.Add(new Key("Voice of the Storm", Branch.Eitr, "lightning", "Elements & Ailments",
                new[] { "lightning", "storm", "keystone" },
                "The elements answer readily, but there is no stamina left for a swing.",
                new[] { (Stat.Dmg_ElementalMagic, 0.1633f), (Stat.AreaPct, 0.20f), (Stat.MaxStaminaPct, -0.30f) }));

            // DualShield, and later SafeFall, DualUtility and ExtraProjectiles, are given the
            // whole value 1f rather than a fraction like the other entries.
            k.Add(new Key("Two Shields", Branch.Steel, "block", "Defence",
                new[] { "dual shields", "blocking", "keystone" },
                "A shield in each hand: twice the guard, and nothing left to strike with but fists.",
                new[] { (Stat.DualShield, 1f), (Stat.BlockPowerPct, 0.30f), (Stat.GlancingChance, 0.15f),
                  (Stat.DamagePct, -0.35f) }));
            k.Add(new Key("Wide Swing", Branch.Steel, "area", "Melee",
                new[] { "sweep", "area of effect", "keystone" },
                "The weapon travels a wide arc and comes back slowly.",
                new[] { (Stat.AreaPct, 0.45f), (Stat.KnockbackPct, 0.25f), (Stat.AttackSpeedPct, -0.15f) }));
            // This is the only keystone here that mixes a flat ComfortFlat value with percentage
            // and chance stats.
            k.Add(new Key("Hermit", Branch.Steel, "bee", "Gathering",
                new[] { "hermit", "homestead", "keystone" },
                "An apiary, garden beds and quiet. You have forgotten how to fight.",
                new[] { (Stat.HoneyYieldPct, 0.50f), (Stat.CropYieldChance, 0.30f),
                  (Stat.ComfortFlat, 3f), (Stat.DamagePct, -0.20f) }));

            k.Add(new Key("Stone Skin", Branch.War, "armor-pct", "Defence",
                new[] { "stone", "hide", "keystone" },
                "Hard to pierce and hard to move, yourself included.",
                new[] { (Stat.ArmorPct, 0.40f), (Stat.StaggerResistPct, 0.25f), (Stat.MoveSpeedPct, -0.20f) }));
            k.Add(new Key("Thor's Fury", Branch.War, "berserk", "Melee",
                new[] { "fury", "berserk", "keystone" },
                "The closer to death, the harder the blow and the thinner the guard.",
                new[] { (Stat.ArmorPct, -0.30f) }));
            // The text is built from two concatenated literals. The mod list holds a single
            // positive entry of 2.0f with no negative mod beside it.
            k.Add(new Key("Bare Knuckle", Branch.War, "unarmed", "Melee",
                new[] { "fist", "bare hands", "keystone" },
                "No claw, no haft: the hand itself strikes, and strikes threefold - it is only " +
                    "harder to breathe after.",
                new[] { (Stat.BareHandDamagePct, 2.0f) }));
            k.Add(new Key("Smith's Hammer", Branch.War, "stagger-dmg", "Melee",
                new[] { "hammer", "onslaught", "keystone" },
                "One swing in the time of two, and it puts anything on the floor.",
                new[] { (Stat.KnockbackPct, 0.30f), (Stat.AttackSpeedPct, -0.25f) }));

            k.Add(new Key("Butcher", Branch.Flesh, "bleed", "Elements & Ailments",
                new[] { "butcher", "blood", "keystone" },
                "Wounds that do not close. Yours included.",
                new[] { (Stat.MaxHealthPct, -0.25f) }));
            k.Add(new Key("Blank Wall", Branch.Flesh, "shield-sword", "Defence",
                new[] { "wall", "blocking", "keystone" },
                "You can hold your ground. Moving, not so much.",
                new[] { (Stat.BlockPowerPct, 0.40f), (Stat.AttackSpeedPct, -0.25f) }));
            k.Add(new Key("Last Breath", Branch.Flesh, "execute", "Melee",
                new[] { "last breath", "wounded prey", "keystone" },
                "On your last drops you hit like never before, if you live that long.",
                new[] { (Stat.HealthRegenPct, -0.35f) }));

            k.Add(new Key("Shadow", Branch.Wind, "hunter-shadow", "Stealth",
                new[] { "shadow", "stealth", "keystone" },
                "The first blow settles it, because you will not survive a second.",
                new[] { (Stat.BackstabPct, 0.80f), (Stat.StealthPct, 0.30f), (Stat.MaxHealthPct, -0.30f) }));
            k.Add(new Key("Feather", Branch.Wind, "fall", "Travel",
                new[] { "feather", "falling", "keystone" },
                "The ground no longer hurts you, and you can carry almost nothing.",
                new[] { (Stat.SafeFall, 1f), (Stat.JumpPct, 0.25f), (Stat.MoveSpeedPct, 0.12f),
                  (Stat.CarryWeightFlat, -60f) }));
            k.Add(new Key("Rain of Arrows", Branch.Wind, "proj-extra", "Ranged",
                new[] { "downpour", "arrows", "keystone" },
                "More in the air, longer to draw.",
                new[] { (Stat.ExtraProjectiles, 1f), (Stat.DrawSpeedPct, -0.30f) }));

            // CarryWeightFlat is a flat value, so 150f is added as it stands, next to a 0.25f cart
            // bonus.
            k.Add(new Key("Beast of Burden", Branch.Toil, "carry", "Travel",
                new[] { "load", "pack", "keystone" },
                "You carry it all in one trip and trudge along behind it.",
                new[] { (Stat.CarryWeightFlat, 150f), (Stat.CartPullPct, 0.25f),
                  (Stat.MoveSpeedPct, -0.15f) }));
            k.Add(new Key("Night Folk", Branch.Toil, "night", "Survival",
                new[] { "night", "folk", "keystone" },
                "The night is wholly yours. The day takes its own back.",
                new[] { (Stat.MaxStaminaPct, -0.20f) }));
            k.Add(new Key("Full Harness", Branch.Toil, "carry", "Travel",
                new[] { "harness", "utility", "belt", "gear", "keystone" },
                "The belt and the charm at once, and all of it hangs on you.",
                new[] { (Stat.DualUtility, 1f), (Stat.CarryWeightFlat, 20f), (Stat.MoveSpeedPct, -0.08f) }));
            k.Add(new Key("Jack of All Trades", Branch.Toil, "salvage", "Crafting & Home",
                new[] { "master", "crafting", "keystone" },
                "Nothing goes to waste, except the time that went into something other than fighting.",
                new[] { (Stat.DamagePct, -0.20f) }));

            return k;
        }

        /// <summary>
        /// Returns its params array unchanged, so a list of (Stat, float) pairs can be written
        /// inline wherever an array of them is expected.
        /// </summary>
        static (Stat, float)[] M(params (Stat, float)[] mods) { return mods; }

        // ---------------------------------------------------------------- the first ring

        static HashSet<string> BuildRingIds()
        {
            // Lists every id the first ring can use. Per gate that is m, x0, x1, plus for each of
            // sides a and b two path nodes, four outer nodes and three inner nodes. That makes 21
            // ids per gate and 126 for gates 0 to 5, for example "g2_b_i3".
            var ids = new HashSet<string>();
            // The gate count is fixed at six here, while FirstRing walks the Gates collection. A
            // Gates key outside 0 to 5 produces ids that are not in this set.
            for (int g = 0; g < 6; g++)
            {
                string p = "g" + g + "_";
                ids.Add(p + "m");
                ids.Add(p + "x0");
                ids.Add(p + "x1");
                foreach (string side in new[] { "a", "b" })
                {
                    ids.Add(p + side + "_p1");
                    ids.Add(p + side + "_p2");
                    // Outer nodes run 1 to 4, so the notable b_4 or a_4 that FirstRing writes is
                    // covered along with the three smalls.
                    for (int i = 1; i <= 4; i++) ids.Add(p + side + "_" + i);
                    for (int i = 1; i <= 3; i++) ids.Add(p + side + "_i" + i);
                }
            }
            return ids;
        }

        // Rewrites an existing node in place; an id the tree does not have is ignored.
        static void Set(string id, NodeSize size, string name, string cat, string[] tags,
                        params (Stat, float)[] mods)
        {
            Node n;
            if (!Tree.Nodes.TryGetValue(id, out n)) return;
            // Clearing Options turns a menu node into a fixed node, so the balancing passes no
            // longer see it as a menu.
            n.Options = null;
            n.DefaultChoice = 0;
            n.Size = size;
            n.Mods.Clear();
            foreach (var (stat, value) in mods)
                n.Mods.Add(new Mod(stat, Round(value, stat), false));
            n.Name = name;
            n.Icon = null;
            // The category and tags are handed to Shelve after the name is set, and the icon is
            // cleared first.
            Shelve(n, cat, tags);
        }

        static void FirstRing()
        {
            // Each gate's RingPlan decides the stats, and the gate key forms the id prefix, so
            // gate 3 writes nodes such as "g3_a_p1".
            foreach (var gate in Gates)
            {
                RingPlan plan = gate.Value;
                string p = "g" + gate.Key + "_";
                // Side b's two path smalls give weapon damage 0.05f each, and side a's give weapon
                // speed 0.04f each. The middle notable gives 0.2f and 0.08f of the same two stats.
                Set(p + "b_p1", NodeSize.Small, plan.WeaponName, "Melee", RingTags, (plan.Weapon, 0.05f));
                Set(p + "b_p2", NodeSize.Small, plan.WeaponName, "Melee", RingTags, (plan.Weapon, 0.05f));
                Set(p + "a_p1", NodeSize.Small, plan.WeaponName, "Melee", RingTags, (plan.WeaponSpeed, 0.04f));
                Set(p + "a_p2", NodeSize.Small, plan.WeaponName, "Melee", RingTags, (plan.WeaponSpeed, 0.04f));
                Set(p + "m", NodeSize.Notable, plan.WeaponName, "Melee", RingTags,
                    (plan.Weapon, 0.2f), (plan.WeaponSpeed, 0.08f));
                // Outer and inner smalls on side b take the plan's Outer and OuterIn mod arrays as
                // they stand, with no ladder applied.
                for (int i = 1; i <= 3; i++)
                    Set(p + "b_" + i, NodeSize.Small, plan.OuterName, "Melee", RingTags, plan.Outer);
                for (int i = 1; i <= 3; i++)
                    Set(p + "b_i" + i, NodeSize.Small, plan.OuterName, "Melee", RingTags, plan.OuterIn);
                // Both end notables, b_4 and a_4, are written as Notable. Because they are in
                // FirstRingIds, the weapon ladder later leaves them alone.
                Set(p + "b_4", NodeSize.Notable, plan.UseName, "Travel", RingTags, plan.Use);
                for (int i = 1; i <= 3; i++)
                    Set(p + "a_" + i, NodeSize.Small, plan.CraftName, "Defence", RingTags, plan.Craft);
                for (int i = 1; i <= 3; i++)
                    Set(p + "a_i" + i, NodeSize.Small, plan.CraftInName ?? plan.ProfName, "Crafting & Home",
                        RingTags, plan.CraftIn);
                Set(p + "a_4", NodeSize.Notable, plan.ProfName, "Crafting & Home", RingTags, plan.Prof);
                // x0 and x1 are rewritten only when the plan supplies mods. Otherwise they keep
                // whatever the tree already had.
                if (plan.X0 != null)
                    Set(p + "x0", NodeSize.Small, plan.CraftName, RootCat, RingTags, plan.X0);
                if (plan.X1 != null)
                    Set(p + "x1", NodeSize.Small, plan.OuterName, RootCat, RingTags, plan.X1);
            }
        }

        // ---------------------------------------------------------------- handmade (one mastery earns one)

        static HashSet<string> BuildHandmadeIds()
        {
            var ids = new HashSet<string>();
            // Each Handmade entry's first item is its node id. Names, categories and mods are left
            // out of this set.
            foreach (var h in Handmade) ids.Add(h.Item1);
            return ids;
        }

        /// <summary>
        /// Writes the same small node over ids "b5_e" + from through to, inclusive. An id missing
        /// from the tree is skipped and is not added to HandmadeIds.
        /// </summary>
        static void HandRing(int from, int to, string name, string cat, params (Stat, float)[] mods)
        {
            for (int i = from; i <= to; i++)
            {
                string id = "b5_e" + i;
                if (!Tree.Nodes.ContainsKey(id)) continue;
                Set(id, NodeSize.Small, name, cat, RingTags, mods);
                HandmadeIds.Add(id);
            }
        }

        /// <summary>
        /// The ring is written first, so any Handmade entry that names a b5_e id runs afterwards
        /// and overwrites the ring's value.
        /// </summary>
        static void ApplyHandmade()
        {
            HandRing(1, 36, "Wide Reach", "Melee", (Stat.AreaPct, 0.03f));
            foreach (var (id, name, cat, mods) in Handmade)
            {
                Node n;
                // Mastery and Cross nodes are never rewritten. A notable stays notable, and every
                // other size is written as Small.
                if (Tree.Nodes.TryGetValue(id, out n) && n.Size != NodeSize.Mastery && n.Size != NodeSize.Cross)
                    Set(id, n.Size == NodeSize.Notable ? NodeSize.Notable : NodeSize.Small, name, cat, RingTags, mods);
            }
        }

        // ---------------------------------------------------------------- weapon stats, kept singular

        static float SmallLadder { get { return 0.05f; } }
        /// <summary>
        /// Notables farther out pay more weapon damage. Tier 0 or below pays 0.20f, tier 1 pays
        /// 0.25f, and tier 2 and up pays 0.30f, with the tier coming from TierOf of the distance.
        /// </summary>
        static float NotableLadder(float r)
        {
            int tier = TierOf(r);
            if (tier <= 0) return 0.20f;
            return tier == 1 ? 0.25f : 0.30f;
        }
        /// <summary>
        /// Menu options have only two rungs: 0.25f below tier 2 and 0.30f from tier 2 on.
        /// </summary>
        static float OptionLadder(float r) { return TierOf(r) >= 2 ? 0.30f : 0.25f; }

        /// <summary>
        /// Weapon damage is recognised by the enum member's name, so renaming a Stat member changes
        /// whether it is balanced here.
        /// </summary>
        static bool IsWeaponDamage(Stat s) { return s.ToString().StartsWith("Dmg_"); }

        static void BalanceWeapons(Dictionary<string, Mech> of)
        {
            // First pass: every weapon-damage value outside keystones, the first ring and handmade
            // nodes is reset to its ladder. This throws away whatever value it had before.
            foreach (var node in Tree.Nodes.Values)
            {
                if (node.Size == NodeSize.Keystone || FirstRingIds.Contains(node.Id) ||
                    HandmadeIds.Contains(node.Id))
                    continue;
                // Only Small nodes get SmallLadder. Every other size, not just Notable, goes
                // through NotableLadder by the node's distance from the origin.
                for (int i = 0; i < node.Mods.Count; i++)
                    if (IsWeaponDamage(node.Mods[i].Key))
                        node.Mods[i] = new Mod(node.Mods[i].Key, node.Size == NodeSize.Small
                            ? SmallLadder : NotableLadder(node.Pos.magnitude), false);
                // Options use OptionLadder whatever the node's own size is.
                if (node.Options != null)
                    foreach (var o in node.Options)
                        for (int i = 0; i < o.Mods.Count; i++)
                            if (IsWeaponDamage(o.Mods[i].Key))
                                o.Mods[i] = new Mod(o.Mods[i].Key, OptionLadder(node.Pos.magnitude), false);
            }

            // Runs are grouped once here and reused for every key. Repainting changes the nodes'
            // mods through these same references, but the grouping is not rebuilt.
            var runs = Runs();
            var keys = new List<Stat>();
            // Only weapon-damage stats that the tree pays at all after the reset are balanced.
            foreach (Stat k in System.Enum.GetValues(typeof(Stat)))
                if (IsWeaponDamage(k) && Total(k) > 0) keys.Add(k);
            // Lowest first: an early edit spends sockets that a later kind also needs, so the
            // earlier ones must be the scarce ones.
            keys.Sort((a, b) => Total(a).CompareTo(Total(b)));

            foreach (var key in keys)
            {
              // Spots are every node that grants this stat, through fixed mods or options.
              // Repainting later grows outward from them.
              var spots = new List<Vector2>();
              foreach (var n in Tree.Nodes.Values)
                  if (Grants(n, key)) spots.Add(n.Pos);
              if (spots.Count == 0) continue;

              // A menu pays a stat in one of its options at most.
              var seen = new HashSet<Mech>();
              foreach (var n in Tree.Nodes.Values)
              {
                  // Menus are tracked per Mech, so only the first node met for a given Mech is
                  // trimmed. Later nodes sharing it are skipped.
                  if (n.Options == null || !of.TryGetValue(n.Id, out var mh) || mh == null ||
                      !seen.Add(mh))
                      continue;
                  bool kept = false;
                  foreach (var o in n.Options)
                  {
                      int at = -1;
                      // If an option lists the stat more than once, the last occurrence is the one
                      // removed.
                      for (int i = 0; i < o.Mods.Count; i++) if (o.Mods[i].Key == key) at = i;
                      if (at < 0) continue;
                      // The first option carrying the stat keeps it, and each later option in the
                      // same menu loses it.
                      if (!kept) { kept = true; continue; }
                      o.Mods.RemoveAt(at);
                      // An option must still pay SOMETHING or the menu is a coin flip between
                      // two descriptions of the same reason to bother.
                      if (o.Mods.Count == 0)
                      {
                          // The refill takes the Mech's first small and triples it, so a 0.04f
                          // small becomes about 0.12f after Round. Smalls must therefore hold at
                          // least one entry.
                          var cc = mh.Smalls[0];
                          o.Mods.Add(new Mod(cc.Item1, Round(cc.Item2 * 3f, cc.Item1), false));
                      }
                  }
              }

              // Step the menus' values down a rung at a time while the fixed part is over target.
              for (int i = 0; i < 6 && Fixed(key) > WeaponTarget; i++)
              {
                bool changed = false;
                foreach (var n in Tree.Nodes.Values)
                {
                    if (n.Options == null) continue;
                    foreach (var o in n.Options)
                        for (int k2 = 0; k2 < o.Mods.Count; k2++)
                        {
                            if (o.Mods[k2].Key != key) continue;
                            float v = o.Mods[k2].Value;
                            // Each value drops to the next rung below it: 0.30f goes to 0.25f,
                            // 0.25f to 0.2f, and 0.2f to 0.15f. Below that come Bow and then
                            // 0.05f. A value at or under 0.05f is left unchanged. Every option
                            // carrying the stat is stepped, not only the best one.
                            float t = v > 0.25f ? 0.25f : v > 0.2f ? 0.2f : v > 0.15f ? 0.15f
                                      : v > Bow ? Bow : v > 0.05f ? 0.05f : v;
                            if (t < v) { o.Mods[k2] = new Mod(key, t, false); changed = true; }
                        }
                }
                // Stops early once a round moves nothing, because further rounds could not change
                // Fixed.
                if (!changed) break;
              }

              // Every run of this stat goes back to the filler its mechanism names, then the
              // runs nearest the stat's own spots are repainted until the target is reached.
              foreach (var run in new List<List<Node>>(runs))
              {
                // A run holds only one stat, so checking its first node is enough. Protected
                // first-ring and handmade runs are left as they are.
                if (run.Count == 0 || run[0].Mods.Count == 0 ||
                    run[0].Mods[0].Key != key || FirstRingIds.Contains(run[0].Id) ||
                    HandmadeIds.Contains(run[0].Id)) continue;
                // MoveSpeedPct at 0.05f is the filler when the run has no Mech, or when every
                // small of its Mech is weapon damage. The Mech of the run's first node decides for
                // the whole run.
                Stat fallbackStat = Stat.MoveSpeedPct;
                float fallbackValue = 0.05f;
                Mech fallbackMech;
                if (of.TryGetValue(run[0].Id, out fallbackMech) && fallbackMech != null)
                    foreach (var z in fallbackMech.Smalls)
                        if (!IsWeaponDamage(z.Item1)) { fallbackStat = z.Item1; fallbackValue = z.Item2; break; }
                foreach (var n in run)
                {
                    n.Mods.Clear();
                    n.Mods.Add(new Mod(fallbackStat, Round(fallbackValue, fallbackStat), false));
                }
              }
              // Each step repaints the non-weapon run whose midpoint is nearest any spot. Every
              // node in it gets SmallLadder, so a run of three adds 0.15f to Total. This repeats
              // for up to 300 steps while Total is more than 0.02f under target.
              for (int i = 0; i < 300 && Total(key) < WeaponTarget - 0.02f; i++)
              {
                List<Node> pick = null;
                float best = float.MaxValue;
                foreach (var r in runs)
                {
                    // Runs already painted with any weapon stat are not candidates, so a run taken
                    // by an earlier key is off limits to later ones. Runs just returned to filler
                    // for this key can be taken again.
                    if (r.Count == 0 || r[0].Mods.Count == 0 || IsWeaponDamage(r[0].Mods[0].Key) ||
                        FirstRingIds.Contains(r[0].Id) || HandmadeIds.Contains(r[0].Id)) continue;
                    float d2 = float.MaxValue;
                    var mid = RunMid(r);
                    // Squared distances are compared, which picks the same nearest run as true
                    // distances would.
                    foreach (var s in spots) d2 = Mathf.Min(d2, (mid - s).sqrMagnitude);
                    if (d2 < best) { best = d2; pick = r; }
                }
                if (pick == null) break;
                foreach (var n in pick) { n.Mods.Clear(); n.Mods.Add(new Mod(key, SmallLadder, false)); }
              }
            }

            // Whatever is still over target loses its outermost runs to filler.
            foreach (var key in keys)
            {
                // This trim rebuilds Runs on every step, so runs repainted above are measured as
                // they now stand. It stops once Total is within 0.02f over target or after 300
                // steps.
                for (int i = 0; i < 300 && Total(key) > WeaponTarget + 0.02f; i++)
                {
                    List<Node> far = null;
                    float farthest = -1f;
                    foreach (var r in Runs())
                    {
                        if (r.Count == 0 || r[0].Mods.Count == 0 || r[0].Mods[0].Key != key ||
                            FirstRingIds.Contains(r[0].Id) || HandmadeIds.Contains(r[0].Id)) continue;
                        // Distance is measured from the origin, so the outermost runs go first.
                        float d2 = RunMid(r).sqrMagnitude;
                        if (d2 > farthest) { farthest = d2; far = r; }
                    }
                    if (far == null) break;
                    // Same filler rule as the repaint pass: the first non-weapon small of the
                    // run's Mech, or MoveSpeedPct 0.05f.
                    Stat dest = Stat.MoveSpeedPct;
                    float val = 0.05f;
                    Mech mech;
                    if (of.TryGetValue(far[0].Id, out mech) && mech != null)
                        foreach (var z in mech.Smalls)
                            if (!IsWeaponDamage(z.Item1)) { dest = z.Item1; val = z.Item2; break; }
                    foreach (var n in far)
                    {
                        n.Mods.Clear();
                        n.Mods.Add(new Mod(dest, Round(val, dest), false));
                    }
                }
            }
        }

        // What a stat sums to without the smalls: notables, keystones, and each menu's best option.
        static float Fixed(Stat w)
        {
            float t = 0f;
            foreach (var n in Tree.Nodes.Values)
            {
                // Non-small fixed mods count in full here, keystones included.
                if (n.Size != NodeSize.Small)
                    foreach (Mod m in n.Mods) if (m.Key == w) t += m.Value;
                if (n.Options != null)
                {
                    // Starting the best value at zero means a menu whose options only lower the
                    // stat adds nothing.
                    float best = 0f;
                    foreach (var o in n.Options)
                        foreach (Mod m in o.Mods) if (m.Key == w && m.Value > best) best = m.Value;
                    t += best;
                }
            }
            return t;
        }

        // ---------------------------------------------------------------- movement speed

        static void BalanceMoveSpeed(Dictionary<string, Mech> of)
        {
            // These sets keep an option met again from being capped or stripped a second time. The
            // menu budget below is still counted on every visit.
            var capped = new HashSet<NodeOption>();
            var stripped = new HashSet<NodeOption>();
            float menuNear = 0f, menuFar = 0f;
            foreach (var node in Tree.Nodes.Values)
            {
                if (node.Options == null || FirstRingIds.Contains(node.Id)) continue;
                Mech mech;
                // A node counts as a speed menu only if its Mech key is listed in SpeedMenus.
                bool menu = of.TryGetValue(node.Id, out mech) && mech != null && SpeedMenus.Contains(mech.Key);
                foreach (var o in node.Options)
                {
                    if (menu)
                    {
                        bool fast = false;
                        foreach (Mod m in o.Mods)
                            if (m.Key == Stat.MoveSpeedPct && m.Value > 0f) { fast = true; break; }
                        if (!fast) continue;
                        if (capped.Add(o))
                            for (int i = 0; i < o.Mods.Count; i++)
                                if (o.Mods[i].Key == Stat.MoveSpeedPct && o.Mods[i].Value > MenuSpeedAnswer)
                                    o.Mods[i] = new Mod(Stat.MoveSpeedPct, MenuSpeedAnswer, false);
                        // Each fast option adds MenuSpeedAnswer to the near or far share by its
                        // branch, whatever its value was before capping.
                        if (Array.IndexOf(RunHome, node.Branch) >= 0) menuNear += MenuSpeedAnswer;
                        else menuFar += MenuSpeedAnswer;
                    }
                    else if (stripped.Add(o))
                    {
                        // Going backwards lets RemoveAt drop entries without skipping the one
                        // after.
                        for (int i = o.Mods.Count - 1; i >= 0; i--)
                        {
                            if (o.Mods[i].Key != Stat.MoveSpeedPct || !(o.Mods[i].Value > 0f)) continue;
                            o.Mods.RemoveAt(i);
                            // An emptied option is refilled with its Mech's first non-speed small,
                            // tripled. Without a Mech it stays empty.
                            if (o.Mods.Count == 0 && mech != null)
                                foreach (var z in mech.Smalls)
                                    if (z.Item1 != Stat.MoveSpeedPct)
                                    {
                                        o.Mods.Add(new Mod(z.Item1, Round(z.Item2 * 3f, z.Item1), false));
                                        break;
                                    }
                        }
                    }
                }
            }

            // Candidates are unprotected nodes with positive speed in their fixed mods. They are
            // split by whether their branch is in RunHome.
            var near = new List<Node>();
            var far = new List<Node>();
            foreach (var n in Tree.Nodes.Values)
            {
                if (FirstRingIds.Contains(n.Id) || HandmadeIds.Contains(n.Id) || n.Size == NodeSize.Keystone)
                    continue;
                foreach (Mod m in n.Mods)
                    if (m.Key == Stat.MoveSpeedPct && m.Value > 0f)
                    {
                        (Array.IndexOf(RunHome, n.Branch) >= 0 ? near : far).Add(n);
                        break;
                    }
            }

            // First-ring, handmade and keystone speed is already spent and comes off each side's
            // budget.
            float fixedNear = 0f, fixedFar = 0f;
            foreach (var n in Tree.Nodes.Values)
            {
                if (!FirstRingIds.Contains(n.Id) && !HandmadeIds.Contains(n.Id) && n.Size != NodeSize.Keystone)
                    continue;
                float s = Speed(n);
                if (!(s > 0f)) continue;
                if (Array.IndexOf(RunHome, n.Branch) >= 0) fixedNear += s;
                else fixedFar += s;
            }

            // Example: a budget of 0.5 with 0.1 fixed and 0.15 from menus leaves 0.25 to Spend,
            // and the result is floored at zero.
            Spend(near, Mathf.Max(0f, RunBudgetNear - fixedNear - menuNear), of);
            Spend(far, Mathf.Max(0f, RunBudgetFar - fixedFar - menuFar), of);
        }

        // The fastest nodes are kept while the budget lasts; the rest trade their speed for
        // their mechanism's other stat.
        static void Spend(List<Node> nodes, float budget, Dictionary<string, Mech> of)
        {
            // Sorting is fastest first. The spending is greedy, so a slower node can still fit
            // after a faster one was refused.
            nodes.Sort((a, b) => Speed(b).CompareTo(Speed(a)));
            float spent = 0f;
            foreach (var n in nodes)
            {
                float s = Speed(n);
                if (!(s > 0f)) continue;
                // With a budget of 0.25 and nodes of 0.12, 0.12 and 0.05, the first two are kept,
                // giving 0.24. The third would reach 0.29, so it is converted.
                if (spent + s <= budget) { spent += s; continue; }
                // MaxStaminaPct at 0.04f is the replacement when there is no Mech or the Mech has
                // no non-speed small.
                Stat dest = Stat.MaxStaminaPct;
                float val = 0.04f;
                Mech mech;
                if (of.TryGetValue(n.Id, out mech) && mech != null)
                    foreach (var z in mech.Smalls)
                        if (z.Item1 != Stat.MoveSpeedPct) { dest = z.Item1; val = z.Item2; break; }
                // Every positive speed mod becomes the same replacement, so a node with two of
                // them ends up with two copies.
                for (int i = 0; i < n.Mods.Count; i++)
                    if (n.Mods[i].Key == Stat.MoveSpeedPct && n.Mods[i].Value > 0f)
                        n.Mods[i] = new Mod(dest, Round(val, dest), false);
            }
        }

        static float Speed(Node n)
        {
            float s = 0f;
            // Only fixed mods are summed, and options are ignored. Zero and negative speed are not
            // counted.
            foreach (Mod m in n.Mods) if (m.Key == Stat.MoveSpeedPct && m.Value > 0f) s += m.Value;
            return s;
        }

        // Whether a node claims a stat, including through its options.
        static bool Grants(Node n, Stat w)
        {
            foreach (Mod m in n.Mods) if (m.Key == w) return true;
            if (n.Options != null)
                foreach (var o in n.Options) foreach (Mod m in o.Mods) if (m.Key == w) return true;
            return false;
        }

        // W summed over everything that could be chosen at once, where two menus mean you pick
        // one and the other is alternatives rather than a second ownership.
        static float Total(Stat w)
        {
            // Unlike Fixed, smalls count here too. A menu adds its single highest positive value,
            // so options of 0.25f and 0.30f add 0.30f.
            float t = 0f;
            foreach (var n in Tree.Nodes.Values)
            {
                foreach (Mod m in n.Mods) if (m.Key == w) t += m.Value;
                if (n.Options != null)
                {
                    float best = 0f;
                    foreach (var o in n.Options)
                        foreach (Mod m in o.Mods) if (m.Key == w && m.Value > best) best = m.Value;
                    t += best;
                }
            }
            return t;
        }

        static Vector2 RunMid(List<Node> run)
        {
            Vector2 s = Vector2.zero;
            foreach (var n in run) s += n.Pos;
            // Dividing by at least one keeps an empty run from dividing by zero. It yields the
            // origin instead.
            return s / Mathf.Max(1, run.Count);
        }

        static void Bump(Dictionary<Stat, float> d, Stat s, float v)
        {
            // A missing key leaves old at its default of zero, so the first Bump for a stat stores
            // v.
            float old; d.TryGetValue(s, out old); d[s] = old + v;
        }

        // Connected groups of single-mod smalls that pay the same stat.
        static List<List<Node>> Runs()
        {
            // The seen set is shared across starting nodes, so each node lands in exactly one run.
            // A lone qualifying small forms a run of one.
            var seen = new HashSet<string>();
            var runs = new List<List<Node>>();
            foreach (var start in Tree.Nodes.Values)
            {
                if (start.Size != NodeSize.Small || start.Mods.Count != 1 || seen.Contains(start.Id))
                    continue;
                // Members must match only in their single mod's stat; their values may differ.
                Stat key = start.Mods[0].Key;
                var run = new List<Node>();
                var queue = new Queue<Node>();
                queue.Enqueue(start);
                seen.Add(start.Id);
                while (queue.Count > 0)
                {
                    var n = queue.Dequeue();
                    run.Add(n);
                    // The search follows each node's outgoing Links. Links to ids missing from the
                    // tree are passed over.
                    foreach (string link in n.Links)
                    {
                        Node next;
                        if (!seen.Contains(link) && Tree.Nodes.TryGetValue(link, out next) &&
                            next.Size == NodeSize.Small && next.Mods.Count == 1 && next.Mods[0].Key == key)
                        {
                            seen.Add(link);
                            queue.Enqueue(next);
                        }
                    }
                }
                runs.Add(run);
            }
            return runs;
        }
    }
}
