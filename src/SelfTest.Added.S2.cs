using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The spot and facing the wave checks post the player to; shared by their steps.
        static Vector3 waveFrom, waveDir;
        // The bomb the gem and weapon audits throw.
        const string AuditBomb = "BombOoze";
        // How far the Hud postfix lifts the eitr bar while a step moves it; 0 leaves it be.
        static float t1630Lift;
        // Affixes on the reserved top tiers seen by the affix-tier rolls.
        static int topSeen;
        // What the last hit inside a character hit totalled, set by VrProbe.
        static float vrPost;

        /// <summary>
        /// An item's rarity, level and properties with their rolled numbers, as one line two
        /// items can be compared by.
        /// </summary>
        static string jro(ItemDrop.ItemData it)
        {
            var env = GearEnvelope.Of(it);
            return Rarity.Of(it) + " L" + (env != null ? env.ItemLevel : 0) + " " + (env == null ? "-"
                : string.Join(", ", env.Affixes.Select(a => a.Def + ":" + a.Tier + "=" + string.Join("/", a.Mods.Select(m => m.Value.ToString("0.##"))).ToArray()).ToArray()));
        }

        /// <summary>The item's name, rarity and properties as they read, for a report line.</summary>
        static string jrp(ItemDrop.ItemData it)
        {
            if (it == null) return "no item";
            return NameOf(it) + " (" + Rarity.Of(it) + "): " + string.Join(" | ", LootAffixes.Of(it).Select(r => r.Def?.Line(r, false) ?? r.Id).ToArray());
        }

        /// <summary>A check line counted into the shared bad tally.</summary>
        static void Expect(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>One check of a step that tallies into the shared bad count.</summary>
        static void It(bool ok, string s)
        {
            if (!ok) bad++;
            Line("  " + s + (ok ? "" : "  ! FAIL"));
        }

        /// <summary>The passive tree's status effect on the player as it stands, null when none is applied.</summary>
        static SE_Stats LiveStats(Player p) => p.GetSEMan()?.GetStatusEffect(SE_PassiveTree.Hash) as SE_Stats;

        /// <summary>Whether a node still has the name, icon and rows it had when the snapshot was taken.</summary>
        static bool Same(Node n, (string name, string icon, Mod[] mods) was) =>
            n.Name == was.name && n.Icon == was.icon && n.Mods.Count == was.mods.Length
            && n.Mods.Zip(was.mods, (a, b) => a.Key == b.Key && a.Value == b.Value && a.Form == b.Form).All(x => x);

        /// <summary>
        /// Whether the local player knows the material with this prefab name, the test the loot's
        /// full-recipe check puts each ingredient to.
        /// </summary>
        static bool LearnableMaterial(string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var p = Player.m_localPlayer;
            return go != null && p != null && p.m_knownMaterial.Contains(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// A stand-in for another mod's item: a copy of the template under the inactive shelf, with
        /// shared data of its own and the given attacks (a null primary keeps the template's, a
        /// null alternate leaves none), registered in ObjectDB and the scene under the name.
        /// </summary>
        static GameObject AddonTestPrefab(ObjectDB db, GameObject shelf, string name, GameObject template, Attack primary, Attack alternate)
        {
            var go = UnityEngine.Object.Instantiate(template, shelf.transform);
            go.name = name;
            var item = go.GetComponent<ItemDrop>().m_itemData;
            item.m_shared = (ItemDrop.ItemData.SharedData)HarmonyLib.AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(item.m_shared, null);
            item.m_dropPrefab = go;
            if (primary != null) item.m_shared.m_attack = primary.Clone();
            item.m_shared.m_secondaryAttack = alternate != null ? alternate.Clone() : new Attack();
            db.m_items.RemoveAll(x => x != null && x.name == name);
            db.m_items.Add(go);
            db.UpdateRegisters();
            var scene = ZNetScene.instance;
            if (scene != null)
            {
                scene.m_prefabs.RemoveAll(x => x != null && x.name == name);
                scene.m_prefabs.Add(go);
                scene.m_namedPrefabs[name.GetStableHashCode()] = go;
            }
            return go;
        }

        /// <summary>The implicit rows a stock prefab's item gets; none for an unknown name.</summary>
        static List<(PassiveTree.Implicits.Def, int, int, int, bool)> ImplicitRowsOfPrefab(ObjectDB db, string name)
        {
            var go = db.GetItemPrefab(name);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? PassiveTree.Implicits.Rows(drop.m_itemData) : new List<(PassiveTree.Implicits.Def, int, int, int, bool)>();
        }

        /// <summary>Whether a gem was imported from another mod's weapon rather than granted by a stat.</summary>
        static bool IsImportedGrant(GemDef g) => g != null && g.ImportedSkill != null;

        /// <summary>Whether the item's two attack slots hold what the current stats and board give them.</summary>
        static bool AddonAttackSettled(ItemDrop.ItemData it)
        {
            var s = Progress.Peek(Player.m_localPlayer)?.Stats;
            return s != null && it?.m_shared != null
                && AltAttacks.MadeBy(it.m_shared.m_attack) == AltAttacks.MadeBy(AltAttacks.EffectivePrimary(it, s))
                && AltAttacks.MadeBy(it.m_shared.m_secondaryAttack) == AltAttacks.MadeBy(AltAttacks.Effective(it, s));
        }

        /// <summary>Whether the player is out of any attack.</summary>
        static bool AttackFinished(Player p) => p != null && !p.InAttack();

        /// <summary>Whether a board node holds this gem.</summary>
        static bool GrantNodeMatches(PassiveTree.Gems.Node n, GemDef g) => n?.Gem != null && g != null && n.Def.Id == g.Id;

        /// <summary>
        /// An item's affix pool over the check levels: every wanted affix must fit it at one of
        /// them, and no affix that fits may be a forbidden one.
        /// </summary>
        static void CheckItem(string prefab, string[] wanted, System.Func<string, bool> forbidden)
        {
            var it = Item(prefab);
            if (it == null) { Check(false, prefab + ": no item"); return; }
            var tags = ItemTags.Of(it);
            var fitting = LootCatalog.Affixes.Where(d => levels.Any(l => d.Fits(tags, l))).Select(d => d.Id).ToList();
            foreach (var id in wanted) Check(fitting.Contains(id), prefab + ": " + id + " does not apply");
            foreach (var id in fitting) Check(!forbidden(id), prefab + ": " + id + " must not apply");
        }

        /// <summary>The loot context of one kill of a boss at a level; n makes each kill's event, and so its rolls, its own.</summary>
        static LootDrops.Context BossKill(string creature, int level, int n) =>
            new LootDrops.Context { Source = "creature", EventId = "selftest-boss-" + creature + "-" + n, Creature = creature, Level = level, Boss = true };

        /// <summary>Lets a look that was just fired play a moment, then captures it under its id.</summary>
        static IEnumerator jtn(string id)
        {
            yield return W(0.5f);
            ScreenCapture.CaptureScreenshot(ntBase + "-vlooks-" + id + ".png");
            yield return new WaitForSecondsRealtime(0.6f);
        }
    }
}
