/*
 * Three coroutine self-tests check that saved data from older balance rules still reads as it was
 * saved, and that Link rights open and close the gated subclasses. Each test starts error capture,
 * clears the player and stat rows, builds or loads items and player data, then counts failed
 * checks. Each logs every failed check, prints one summary line and then the captured error count.
 * The jewel and Link tests save the player's custom data, allocations, active subclass and flags
 * first and put them back at the end, so they can run on a live character.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree.Loot;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        internal static IEnumerator LegacyItemsAudit(Player p)
        {
            ErrStart();
            int bad = 0;
            // Local checker shared by the audit: a false result adds one to the failure count and
            // logs the message, and the run keeps going so one run reports every failure.
            void Check(bool ok, string what)
            {
                if (!ok)
                {
                    bad++;
                    Debug.LogError((object)("PathOfSelnotix test failed: " + what));
                }
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            LootCatalog.Ensure();
            // One sword is reused for every affix below; each pass overwrites its "pt.gear" entry,
            // so each envelope holds exactly one affix.
            ItemDrop.ItemData sword = GiveRaw(p, "SwordBronze");
            // Removing "pt.unid" makes the item read as already identified, like a stored item,
            // rather than a fresh unidentified drop.
            sword.m_customData.Remove("pt.unid");
            int modCount = 0;
            bool valuesKept = true;
            bool envelopesKept = true;
            foreach (LootCatalog.AffixDef def in LootCatalog.Affixes)
            {
                // The affix is pinned to the definition's current revision and first tier. Every
                // mod gets Value 3.25 and Rolled 325, which are unlikely to match any real table
                // roll, so any capping or rescaling on read would show.
                GearEnvelope.Affix affix = new GearEnvelope.Affix { Def = def.Id, Rev = def.Rev, Tier = def.Tiers[0].Id, Place = def.Place, Target = def.Target };
                foreach (LootCatalog.ModTemplate template in def.Mods)
                {
                    affix.Mods.Add(new GearEnvelope.RawMod { Stat = (int)template.Stat, Form = (int)template.Form, Value = 3.25f, Rolled = 325f, Overs = template.Overs == null ? new int[0] : template.Overs.Select(x => (int)x).ToArray() });
                }
                for (int i = 0; i < affix.Mods.Count; i++)
                {
                    // ModAt(i) and the raw mod's own ToMod must agree on the stored 3.25. If ModAt
                    // applied today's tier limits or multipliers, this flag turns false.
                    valuesKept &= affix.ModAt(i).Value == affix.Mods[i].ToMod().Value;
                    modCount++;
                }
                GearEnvelope envelope = new GearEnvelope { Guid = "legacy-audit", Origin = "saved", ItemLevel = 12, Affixes = { affix } };
                // An extension entry that the current code does not interpret is added so the
                // check can show that unknown data passes through a write and read unchanged.
                envelope.Extensions[0] = "unrecognized-legacy-payload";
                envelope.Write(sword);
                string encoded = sword.m_customData["pt.gear"];
                // A round trip is accepted only if re-encoding the envelope read back from the
                // sword gives exactly the stored string, and the stored string itself is unchanged
                // by the read.
                envelopesKept &= GearEnvelope.Of(sword).Encode() == encoded && sword.m_customData["pt.gear"] == encoded;
            }
            Check(valuesKept, "all " + modCount + " saved modifier values survive reading without current-table caps or multipliers");
            Check(envelopesKept, "every affix envelope keeps target, revision, mods and opaque extension byte-for-byte on read");
            // Selects the ".w" affixes whose mods are all attack or cast speed. The check below
            // expects exactly nine of them.
            LootCatalog.AffixDef[] speed = LootCatalog.Affixes.Where(d => d.Id.EndsWith(".w") && d.Mods.Count > 0 && d.Mods.All(m => m.Stat == Stat.AttackSpeedPct || m.Stat == Stat.CastSpeedPct)).ToArray();
            bool revisionsKept = true;
            foreach (LootCatalog.AffixDef def in speed)
            {
                // Revision 1 of each such recipe must still exist with a Character target, while
                // the current definition targets Local. An affix saved with Rev = 1 must resolve
                // its Definition to that old entry.
                LootCatalog.AffixDef original = LootCatalog.Find(def.Id, 1);
                revisionsKept &= original != null && original.Rev == 1 && original.Target == LootCatalog.Target.Character && def.Target == LootCatalog.Target.Local;
                GearEnvelope.Affix saved = new GearEnvelope.Affix { Def = def.Id, Rev = 1 };
                revisionsKept &= saved.Definition == original;
            }
            Check(revisionsKept && speed.Length == 9, "nine saved speed recipes use their original revision; new generation uses local revision");
            LootCatalog.AffixDef projectiles = LootCatalog.Affixes.First(d => d.Mods.Any(m => m.Stat == Stat.ExtraProjectiles));
            // A raw mod with fixed stat and form numbers and a value of 3 is read through ModAt.
            // The check expects 3 back unchanged, whatever limit today's tiers apply.
            Check(new GearEnvelope.Affix { Def = projectiles.Id, Rev = projectiles.Rev, Tier = projectiles.Tiers[0].Id, Mods = { new GearEnvelope.RawMod { Stat = 64, Form = 1, Value = 3f, Rolled = 3f } } }.ModAt(0).Value == 3f, "legacy +3 projectile roll remains +3 even if today's ordinary tiers cap at +1");
            // Four items go into a separate 8x8 inventory so the game's own Save and Load can be
            // run on them without touching the player's bag.
            Inventory audit = new Inventory("legacy-audit", null, 8, 8);
            Dictionary<string, Dictionary<string, string>> before = new Dictionary<string, Dictionary<string, string>>();
            foreach (string name in new string[] { "SwordBronze", "PT_Ring_Physical", "PT_BeltMeadows", "PT_BeltKvasirsBlood" })
            {
                ItemDrop.ItemData item = GiveRaw(p, name);
                item.m_customData.Remove("pt.unid");
                // A marker key that the mod never writes is added so the check can show that Load
                // leaves keys alone even when no code knows them.
                item.m_customData["legacy.audit"] = "original:" + name;
                if (name == "PT_BeltKvasirsBlood")
                {
                    // The Kvasir belt loses its mead duration and potency rolls, which makes its
                    // saved roll list differ from what the current generator writes.
                    List<LootAffixes.Rolled> rolls = LootAffixes.Of(item);
                    rolls.RemoveAll(r => r.Id == LootAffixes.KvasirMeadDuration.Id || r.Id == LootAffixes.KvasirMeadPotency.Id);
                    item.m_customData["pt.loot"] = LootAffixes.Encode(rolls);
                }
                p.GetInventory().RemoveItem(item);
                audit.AddItem(item);
                // A copy of each item's custom data is taken after all changes, keyed by the
                // prefab name that the loaded items are matched on below.
                before[name] = new Dictionary<string, string>(item.m_customData);
            }
            ZPackage package = new ZPackage();
            audit.Save(package);
            Inventory loaded = new Inventory("legacy-loaded", null, 8, 8);
            // The bytes are read back through a new package, as a real load would read them,
            // rather than reusing the package that was written.
            loaded.Load(new ZPackage(package.GetArray()));
            foreach (ItemDrop.ItemData item in loaded.GetAllItems())
            {
                Dictionary<string, string> keys = before[item.m_dropPrefab.name];
                // A loaded item passes only if it has the same number of keys and every saved key
                // holds the same value, so an added, dropped or changed key all fail.
                Check(keys.Count == item.m_customData.Count && keys.All(k => item.m_customData.TryGetValue(k.Key, out string value) && value == k.Value), "native Inventory.Load leaves all saved keys untouched: " + item.m_dropPrefab.name);
            }
            Check(loaded.GetAllItems().Count == before.Count, "native save/load preserves all audited items");
            // "ring.jump" must still be found with its two mods, but must have Generation off so
            // no new drop rolls it.
            Check(LootCatalog.Find("ring.jump") != null && !LootCatalog.Find("ring.jump").Generation && LootCatalog.Find("ring.jump").Mods.Count == 2, "legacy combined ring jump affix stays readable, excluded only from new generation");
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(0.1f);
            // The summary prints OK, or the number of failed checks.
            Line("  legacyitemsaudit532: " + ((bad == 0) ? "OK" : (bad + " problem(s)")));
            Line("  errors: " + ErrStop());
        }

        internal static IEnumerator LegacyJewels(Player p)
        {
            ErrStart();
            int bad = 0;
            // Same failure counter as in the audit, kept separately for this test.
            void Check(bool ok, string what)
            {
                if (!ok)
                {
                    bad++;
                    Debug.LogError((object)("PathOfSelnotix test failed: " + what));
                }
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            Progress progress = Progress.Current;
            // Uses the six socket nodes with the lowest ids. Later steps index nodes[5], so the
            // tree must have at least six sockets.
            Node[] nodes = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).Take(6).ToArray();
            // Copies of the player's custom data and allocated nodes are kept so the finally block
            // can put them back even if a step throws.
            Dictionary<string, string> data = new Dictionary<string, string>(p.m_customData);
            HashSet<string> allocated = new HashSet<string>(progress.Allocated);
            try
            {
                foreach (Stat stat in new Stat[] { Stat.AttrMight, Stat.AttrFinesse, Stat.AttrSpirit, Stat.MaxHealthFlat, Stat.MaxStaminaFlat, Stat.MaxEitrFlat, Stat.ShieldFlat, Stat.ArmorFlat, Stat.EvasionRating, Stat.SteadfastThresholdFlat })
                {
                    // A legacy flat roll of 4 is written as "<stat>|Flat|". Both ModOf and an
                    // encode/decode round trip must keep the value at 4.
                    LootAffixes.Rolled saved = new LootAffixes.Rolled { Id = LootAffixes.PathStat.Id, Ref = stat + "|Flat|", Value = 4f };
                    Check(LootAffixes.ModOf(saved).Value == 4f && LootAffixes.Decode(LootAffixes.Encode(new List<LootAffixes.Rolled> { saved }))[0].Value == 4f, "legacy saved roll remains 4: " + stat);
                }
                ItemDrop.ItemData oldTrail = GiveRaw(p, "PT_Jewel_TrailOfTheFirstAntler");
                oldTrail.m_customData.Remove("pt.unid");
                // Without the "pt.jewel.balance532" key, this Trail is expected to read as an old
                // item with limit 5; the fresh Trail below keeps the key and expects limit 2.
                oldTrail.m_customData.Remove("pt.jewel.balance532");
                oldTrail.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> { new LootAffixes.Rolled { Id = LootAffixes.PathStat.Id, Ref = "MaxHealthFlat|Flat|", Value = 4f } });
                Jewels.Gem legacy = Jewels.Gem.Of(oldTrail);
                Check(Jewels.LimitFor(legacy) == 5, "legacy Trail limit remains five");
                foreach (Node node in nodes)
                {
                    // All six sockets are allocated and emptied first, so the counts below depend
                    // only on the gems written next.
                    progress.Allocated.Add(node.Id);
                    p.m_customData.Remove("pt.jewel." + node.Id);
                }
                foreach (Node node in nodes.Take(5))
                {
                    // A jewel is socketed by writing its Raw string under "pt.jewel.<node id>" in
                    // the player's custom data.
                    p.m_customData["pt.jewel." + node.Id] = legacy.Raw;
                }
                Check(Jewels.Socketed(progress).Count(s => s.Item2.Kind == legacy.Kind) == 5, "all five legacy Trails remain active");
                string raw = legacy.Raw;
                // The gem is taken out of the first socket and put back, to check that the move
                // neither rewrites its data nor lowers its stored limit.
                ItemDrop.ItemData removed = Jewels.TakeOut(p, nodes[0].Id);
                Check(removed != null && Jewels.Gem.Of(removed).Raw == raw && Jewels.LimitFor(Jewels.Gem.Of(removed)) == 5, "removal to inventory keeps exact legacy data and limit");
                Jewels.Place(p, nodes[0].Id, Jewels.Gem.Of(removed), true);
                Check(Jewels.Socketed(progress).Count(s => s.Item2.Kind == legacy.Kind) == 5, "reinserted legacy Trail still active among five");
                ItemDrop.ItemData newTrail = GiveRaw(p, "PT_Jewel_TrailOfTheFirstAntler");
                newTrail.m_customData.Remove("pt.unid");
                Jewels.Gem fresh = Jewels.Gem.Of(newTrail);
                Check(Jewels.LimitFor(fresh) == 2, "new Trail stores new limit two");
                foreach (Node node in nodes)
                {
                    p.m_customData.Remove("pt.jewel." + node.Id);
                }
                foreach (Node node in nodes.Take(3))
                {
                    p.m_customData["pt.jewel." + node.Id] = fresh.Raw;
                }
                // Three new Trails are socketed and only two may count, since each item carries
                // its own limit.
                Check(Jewels.Socketed(progress).Count(s => s.Item2.Kind == legacy.Kind) == 2, "only two new Trails active");
                p.m_customData["pt.jewel." + nodes[5].Id] = legacy.Raw;
                // The legacy Trail goes into the highest-id socket, after the three new ones. The
                // same-kind count must still be two, because Kind is shared by old and new Trails.
                Check(Jewels.Socketed(progress).Any(s => IsLegacyOccupant(s, nodes)) && Jewels.Socketed(progress).Count(s => s.Item2.Kind == legacy.Kind) == 2, "legacy occupant remains active regardless of socket order");
                ItemDrop.ItemData tear = GiveRaw(p, "PT_Jewel_TearOfTheMistMother");
                // The Tear's data is cleared completely so the only thing that remains is the old
                // roll written on the next line.
                tear.m_customData.Clear();
                tear.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> { new LootAffixes.Rolled { Id = LootAffixes.TearSmall.Id, Ref = "MaxHealthFlat|Flat|", Value = 4f } });
                string loot = tear.m_customData["pt.loot"];
                // EnsureRolled(tear, false) must report no change and leave "pt.loot"
                // byte-identical, and the item must not be corrupted.
                Check(!LootAffixes.EnsureRolled(tear, false) && tear.m_customData["pt.loot"] == loot && !ItemCorruption.Is(tear), "legacy Tear is not automatically rerolled or corrupted on loading");
                bool inRange = true;
                UniqueItems.Def unique = UniqueItems.Find(legacy.Kind.Id);
                for (int i = 0; i < 1000; i++)
                {
                    LootAffixes.Rolled rolled = UniqueItems.Roll(unique)[0];
                    // The stat name is the part before the first '|', as in "MaxHealthFlat|Flat|".
                    // Stats other than the listed flats and the Attr stats are not range-checked.
                    string statName = rolled.Ref.Split('|')[0];
                    if (statName == "MaxHealthFlat" || statName == "MaxEitrFlat" || statName == "ShieldFlat" || statName == "SteadfastThresholdFlat")
                    {
                        // New Trail flat rolls must fall in [1, 2] and attribute rolls in [0.2,
                        // 0.3], both ends included, across 1000 draws.
                        inRange &= rolled.Value >= 1f && rolled.Value <= 2f;
                    }
                    else if (statName.StartsWith("Attr"))
                    {
                        inRange &= rolled.Value >= 0.2f && rolled.Value <= 0.3f;
                    }
                }
                Check(inRange, "1000 newly generated Trail rolls use reduced ranges stored on item");
                foreach (Node node in nodes)
                {
                    p.m_customData.Remove("pt.jewel." + node.Id);
                }
                ItemDrop.ItemData shard = GiveRaw(p, "PT_Jewel_DeadCrownFlesh");
                shard.m_customData.Remove("pt.unid");
                shard.m_customData.Remove("pt.jewel.balance532");
                Jewels.Gem crown = Jewels.Gem.Of(shard);
                foreach (Node node in nodes.Take(5))
                {
                    p.m_customData["pt.jewel." + node.Id] = crown.Raw;
                }
                // A limit of 0 is expected for legacy Crown shards, and all five must count under
                // the "dead-crown" family.
                Check(Jewels.LimitFor(crown) == 0 && Jewels.Socketed(progress).Count(s => s.Item2.Kind.Family == "dead-crown") == 5, "legacy Crown shards keep unlimited family and all five contribute");
                ItemDrop.ItemData breath = GiveRaw(p, "PT_Jewel_DeadCrownBreath");
                Check(Jewels.LimitFor(Jewels.Gem.Of(breath)) == 3, "new Crown family limit three");
                // Only checks that each tooltip contains the digit of its own limit, 5 for the old
                // Trail and 2 for the new one.
                Check(ItemTooltip.KindProbe(oldTrail).Contains("5") && ItemTooltip.KindProbe(newTrail).Contains("2"), "tooltips show each item's own limit");
            }
            finally
            {
                // Custom data is cleared before the saved pairs are copied back, so keys the test
                // added do not survive.
                p.m_customData.Clear();
                foreach (KeyValuePair<string, string> pair in data)
                {
                    p.m_customData[pair.Key] = pair.Value;
                }
                progress.Allocated.Clear();
                foreach (string id in allocated)
                {
                    progress.Allocated.Add(id);
                }
                Clear(p);
                Rows(Array.Empty<Mod>());
                // AfterChange is called once everything is back, so derived state is rebuilt from
                // the restored allocations.
                progress.AfterChange();
            }
            yield return W(0.2f);
            Line("  legacyjewels1025: " + ((bad == 0) ? "OK" : (bad + " problem(s)")));
            Line("  errors: " + ErrStop());
        }

        internal static IEnumerator LinkGate(Player p)
        {
            ErrStart();
            int bad = 0;
            void Check(bool ok, string what)
            {
                if (!ok)
                {
                    bad++;
                    Debug.LogError((object)("PathOfSelnotix test failed: " + what));
                }
            }
            // Trust is turned off and the Link session is ended so the test starts with no rights.
            // The player's active subclass and the AnyPath flag are saved for the cleanup at the
            // end.
            Link.TestTrust = false;
            p.m_customData.TryGetValue("pt.sub.active", out string active);
            bool anyPath = Subclasses.AnyPath;
            Subclasses.AnyPath = true;
            Link.Goodbye();
            yield return W(0.2f);
            // Non-legacy subclasses that have a class tree are split by Public into a Link-gated
            // group and an open group, and six of each are expected.
            List<Subclasses.Def> gated = Subclasses.All.Where(d => !d.Legacy && ClassTrees.Of(d.Key) != null && !Subclasses.Public(d)).ToList();
            List<Subclasses.Def> open = Subclasses.All.Where(d => !d.Legacy && ClassTrees.Of(d.Key) != null && Subclasses.Public(d)).ToList();
            Check(gated.Count == 6 && open.Count == 6, string.Format("{0} through Link: {1}; {2} for all", gated.Count, string.Join(AgComma, gated.Select(d => d.Key)), open.Count));
            Check(gated.All(d => !Subclasses.Usable(d) && !ClassTrees.Playable(d.Key)) && open.All(d => Subclasses.Usable(d)), "without Link: the six are closed, the free six open");
            Subclasses.Def berserker = gated.First(d => d.Key == "asc-berserker");
            Subclasses.Def phantom = gated.First(d => d.Key == "asc-phantom");
            Check(!Subclasses.Activate(p, berserker), "the altar refuses a closed class");
            Link.Hello("selftest", "1");
            // Signing in and granting the berserker gate while trust is off must not be enough: a
            // grant counts only with trust on or with a signed pass.
            Link.Signed("tester", null);
            Link.AllowOnly(new string[] { Subclasses.GateOf(berserker) });
            yield return W(0.1f);
            Check(!Subclasses.Usable(berserker), "the companion's word alone opens nothing: no signed pass");
            // A pass naming this player and the berserker gate is sent with a made-up signature.
            // It must be rejected.
            Link.Pass("pov3|" + p.GetPlayerID() + "|" + Subclasses.GateOf(berserker) + "|9999999999", Convert.ToBase64String(new byte[256]));
            yield return W(0.1f);
            Check(!Subclasses.Usable(berserker), "a forged pass opens nothing");
            Link.TestTrust = true;
            // With trust on and no rights granted, every gated class must stay closed.
            Link.AllowOnly(null);
            yield return W(0.1f);
            Check(gated.All(d => !Subclasses.Usable(d)), "Link present, signed in, no rights: still closed");
            Link.AllowOnly(new string[] { Subclasses.GateOf(berserker) });
            yield return W(0.1f);
            Check(Subclasses.Usable(berserker) && !Subclasses.Usable(phantom), "a key opens its own class, not another");
            Check(Subclasses.Activate(p, berserker), "the altar gives the opened class");
            var classTree = ClassTrees.Of(berserker.Key);
            // Takes the first node that IsTakeableClassNode accepts and reads its first mod, so
            // the node must have at least one mod. It is then saved as taken under the class's
            // save key.
            ClassTrees.ClassNode taken = classTree.Nodes.First(n => IsTakeableClassNode(p, classTree, n));
            _ = taken.Node.Mods[0];
            p.m_customData[ClassTrees.SaveKey(berserker.Key)] = taken.Local;
            Progress.Current.RecomputeStats();
            yield return W(0.2f);
            // The number of class rows is stored so the same count can be compared after the
            // rights come back.
            int rows = ClassRows(p, berserker.Key);
            Check(rows > 0, string.Format("a taken node counts: {0} class row(s) in the stats", rows));
            // Taking the right away must stop the class rows from counting, but the test does not
            // clear the saved node or the active mark; those must survive for the rows to return.
            Link.AllowOnly(null);
            Progress.Current.RecomputeStats();
            yield return W(0.2f);
            int left = ClassRows(p, berserker.Key);
            Check(!Subclasses.Usable(berserker) && !ClassTrees.Playable(berserker.Key) && left == 0, string.Format("the key taken away: closed, class rows {0} (want 0), active mark kept: {1}", left, Subclasses.Active?.Key));
            // Spending points in the first non-start node of the closed tree must come back as
            // NotUsable.
            Check(ClassTrees.Check(p, classTree, classTree.Nodes.First(n => !n.Start), null) == ClassTrees.Can.NotUsable, "its tree cannot be spent");
            Link.AllowOnly(new string[] { Subclasses.GateOf(berserker) });
            Progress.Current.RecomputeStats();
            yield return W(0.2f);
            Check(ClassRows(p, berserker.Key) == rows, "the key back: the same nodes work again");
            Link.TestTrust = false;
            // Cleanup: trust off, Link ended, the test node removed, the active subclass key
            // restored or removed, AnyPath reset, then stats recomputed from the restored data.
            Link.Goodbye();
            p.m_customData.Remove(ClassTrees.SaveKey(berserker.Key));
            if (active != null)
            {
                p.m_customData["pt.sub.active"] = active;
            }
            else
            {
                p.m_customData.Remove("pt.sub.active");
            }
            Subclasses.AnyPath = anyPath;
            Progress.Current.RecomputeStats();
            yield return W(0.1f);
            Line("  linkgate1106: " + ((bad == 0) ? "OK" : (bad + " problem(s)")));
            Line("  errors: " + ErrStop());
        }
    }
}
