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
        static string RolledLine(ItemDrop.ItemData it)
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

        /// <summary>The point set down on the ground beneath or above it.</summary>
        static Vector3 imf(Vector3 at)
        {
            at.y = GroundAt(at);
            return at;
        }

        /// <summary>Health left in a rock, split rock or destructible; -1 for anything else.</summary>
        static float imh(Component c)
        {
            if (c is MineRock5) return Kill(c);
            if (c is MineRock r) return r.m_nview.GetZDO().GetFloat(ZDOVars.s_health, r.m_health);
            if (c is Destructible d) return d.m_nview.GetZDO().GetFloat(ZDOVars.s_health, d.m_health);
            return -1f;
        }

        /// <summary>Whether the affix's tag rules let it roll on the item; an unknown id never does.</summary>
        static bool imi(string id, ItemDrop.ItemData it)
        {
            var d = LootCatalog.Find(id);
            return d != null && it != null && d.FitsRandomTags(ItemTags.Of(it));
        }

        /// <summary>Whether a point lies on the creature: under 0.6 m from it across the ground, height ignored.</summary>
        static bool ims(Vector3 v, Character c) => c != null && Utils.DistanceXZ(c.transform.position, v) < .6f;

        /// <summary>Waits out the current frame.</summary>
        static IEnumerator Frame()
        {
            yield return null;
        }

        /// <summary>The stamina of the staff's own swing, the base a cast from it is priced on.</summary>
        static float StaffSwing(ItemDrop.ItemData w)
        {
            if (w?.m_shared == null) return 0f;
            Attack primary = AltAttacks.OwnPrimary(w.m_shared) ?? w.m_shared.m_attack;
            Attack swing = StaffMelee.UsesSwing(w) ? StaffMelee.Swing(w, primary) ?? primary : primary;
            return swing != null ? Mathf.Max(0f, swing.m_attackStamina) : 0f;
        }

        /// <summary>Puts rarity mods on a creature, then gives it the fused mind when one is named.</summary>
        static void ApplyRarity(Character c, RarityMods.Mod mods, RarityFusion.Fuse fuse)
        {
            RarityMods.Set(c, mods);
            if (fuse != RarityFusion.Fuse.None) RarityFusion.Give(c, fuse);
        }

        /// <summary>Does the action, then waits until the local player's attack has played out (3 s at most).</summary>
        static IEnumerator Act(System.Action act)
        {
            act();
            yield return W(ArenaBumpsMax);
            var p = Player.m_localPlayer;
            for (float t = 0f; t < 3f && p != null && p.InAttack(); t += 0.1f) yield return W(0.1f);
        }

        /// <summary>Runs one spell on its event, waits the gap, then runs the second on its own.</summary>
        static IEnumerator DupSpell(Player p, PassiveTree.Gems.Node first, PassiveTree.Gems.GemEvent firstEvent, float gap,
            PassiveTree.Gems.Node second, PassiveTree.Gems.GemEvent secondEvent)
        {
            PassiveTree.Gems.SpellGems.Run(first, firstEvent, p, true);
            yield return W(gap);
            PassiveTree.Gems.SpellGems.Run(second, secondEvent, p, true);
        }

        /// <summary>Whether the inner rect lies wholly within the outer one, edges included.</summary>
        static bool ity(Rect outer, Rect inner) =>
            inner.xMin >= outer.xMin && inner.yMin >= outer.yMin && inner.xMax <= outer.xMax && inner.yMax <= outer.yMax;

        /// <summary>Lets a look that was just fired play a moment, then captures it under its id.</summary>
        static IEnumerator CaptureLook(string id)
        {
            yield return W(0.5f);
            ScreenCapture.CaptureScreenshot(ntBase + "-vlooks-" + id + ".png");
            yield return new WaitForSecondsRealtime(0.6f);
        }
    }
}
