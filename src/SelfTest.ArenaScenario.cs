/*
 * Sets up and runs arena self-tests. Reset clears nearby non-player characters, the skill buttons
 * and the gem board, unlocks every cell and restocks arrows and bolts. Run builds on that clean
 * state: it equips a weapon, places the skill and an optional support on the board, binds the
 * skill to a button, spawns a target and bystanders, casts, and records the outcome in an SaObs.
 * The small sealed classes hold captured values for the predicates and probes the scenarios use,
 * and each Check helper counts failures in bad while printing a PASS or FAIL line. Reset must
 * finish before anything is placed, because it wipes the board.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class SupportSite { internal System.Collections.IEnumerator Reset(System.Collections.Generic.List<Mod> extra) {
                SpellGems.TestEndSkin();
                // Clear the dummies left by a previous run or another scenario.
                foreach (var c in Character.GetAllCharacters().ToList())
                    if (c == null || c.IsPlayer() || Vector3.Distance(c.transform.position, run.home) >= 80f) continue; else
                    {
                        var nv = c.GetComponent<ZNetView>();
                        if (nv != null && nv.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
                    }
                SkillButtons.TestClear();
                Clear(run.p);
                // The scenario's base rows are combined with the extra mods from the caller, such
                // as the granting mod that Run adds.
                Rows(run.rows.Concat(extra).ToArray());
                var all = BoardState.Fresh();
                // Every cell is unlocked, so a placement can never be refused because its cell is
                // locked.
                foreach (var c in GemBoard.Cells) all.Unlocked.Add(c.Id);
                // The fresh board is installed and then invalidated before the scheme change is
                // announced, so later reads rebuild from the new state.
                GemPlayer.TestSet(all);
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                ItemGrants.Forget();
                MetaEnergy.Clear();
                // Give spells something to consume.
                foreach (var amo in new[] { "ArrowWood", "BoltBone" })
                {
                    // Each stack holds 100; when AddItem returns null, for example because the
                    // inventory is full, the grid move below is skipped.
                    var it = run.p.GetInventory().AddItem(amo, 100, 1, 0, 0L, "", false, false);
                    if (it != null)
                        it.m_gridPos = new Vector2i(amo == "ArrowWood" ? 2 : 3, 3);
                }
                Reset();
                yield return W(0.2f);
            } internal string KindOf(GemDef t)
            {
                // Staff is tested before cast spell, so a staff spell reports "staff". A technique
                // listed in grants gives "tech+item", and a cast spell absent from grants but with
                // GrantedBy set gives "spell+grant".
                return (t.Role == Role.Technique ? "tech" : StaffSpells.Of(t) != null ? "staff" : t.IsCastSpell ? "spell" : "other")
                    + (grants.ContainsKey(t) ? "+item" : t.GrantedBy != null ? "+grant" : "");
            } internal System.Collections.IEnumerator Run(SaPlan plan, GemDef sup, int k, SaObs r,
            System.Action<Gems.Node, Gems.Node> nodes)
        { 
            var tp = plan.Target;
            var mods = new List<Mod>();
            List<string> renders;
            // free is true only when grants maps the target to a non-empty prefab list; the
            // granting item then supplies the skill, so no grant mod is added.
            var free = grants.TryGetValue(tp, out renders) && renders != null && renders.Count > 0;
            if (!free && tp.GrantedBy != null) mods.Add(new Mod(tp.GrantedBy.Value, 1f, false));
            yield return Reset(mods);
            var wep = GaGive(run.p, plan.Weapon.Prefab, new Vector2i(0, 0));
            // Run stops here, before any board changes, with only r.Said set.
            if (wep == null) { r.Said = "no weapon"; yield break; }
            var roll = SkillButtons.Native(tp, null);
            // A buckler is given only when the skill's native slot is Attack, AltAttack or Block and the
            // weapon is one-handed.
            var pairsWithShield = roll == ActionSlot.Attack || roll == ActionSlot.AltAttack || roll == ActionSlot.Block;
            var shield = pairsWithShield && plan.Weapon.OneHand ? GaGive(run.p, "ShieldBronzeBuckler", new Vector2i(4, 1)) : null;
            // When the chosen weapon is not one of the granting items, the first granting prefab
            // is placed at grid cell (7,0) so the skill is still granted.
            if (free && !renders.Contains(plan.Weapon.Prefab)) GaGive(run.p, renders[0], new Vector2i(7, 0));
            yield return W(ArenaBumpsMax);
            yield return Wield(run.p, wep, 4f);
            if (shield != null) { run.p.EquipItem(shield, true); yield return W(0.2f); }
            yield return W(0.4f);
            // Slot returns the placed id, or null with the reason in why.
            var skill = run.Slot(tp, null, out var why);
            if (skill == null) { r.Said = "the skill never reached the board: " + why; yield break; }
            string suppId = null;
            if (sup != null)
            {
                // The support is placed with the skill's id as the second argument, tying it to
                // that skill.
                suppId = run.Slot(sup, skill, out var why2);
                if (suppId == null) { r.Said = "the support was refused: " + why2; yield break; }
            }
            // Invalidating after both placements makes State.At and NodeAt read the new layout.
            GemPlayer.Invalidate();
            yield return W(ArenaBumpsMax);
            var gi = GemPlayer.State.At(skill);
            SkillButtons.Set(0, k, gi);
            yield return W(ArenaBumpsMax);
            var n = NodeAt(skill);
            var sn = NodeAt(suppId);
            // The callback receives both nodes, even null ones, before the checks run, so a caller
            // such as OwnedNodes.Keep gets them on failure too.
            nodes?.Invoke(n, sn);
            if (n == null || !n.Works)
                { r.Said = "the skill does not work: " + (n != null ? String.Join(AgComma, n.Why) : "no node"); yield break; }
            // With a support, the skill's node must appear in the support node's Supporting list;
            // otherwise the run ends with the support's reasons.
            if (sup != null && (sn == null || !sn.Supporting.Contains(n)))
                { r.Said = "not linked on the board: " + (sn != null ? String.Join(AgComma, sn.Why) : "no node"); yield break; }
            r.Win = SaWindow(run.p, n, run.p.GetCurrentWeapon(), out r.WinText);
            // The cast waits for the player to leave any minor action, up to 6 seconds.
            yield return SpWait(() => !run.p.InMinorAction(), 6f);
            var wd = run.p.GetCurrentWeapon();
            // When the current weapon has no attack data, a reach of 2 is assumed.
            var jr = (wd?.m_shared?.m_attack != null)
                   ? wd.m_shared.m_attack.m_attackRange : 2f;
            var casting = plan.Weapon.Caster || plan.Weapon.Kind == WeaponKind.Bows
                || plan.Weapon.Kind == WeaponKind.Crossbows || plan.Weapon.Kind == WeaponKind.Bombs
                || SkillReach.Shoots(tp) || (tp.Tags & Tag.Link) != 0;
            // Ranged or linked skills aim at 7 units. Melee aims at 70% of reach clamped to
            // ArenaFlat..2.6: a reach of 3 gives 2.1, and a reach of 4 gives 2.8, which is clamped
            // to 2.6.
            var aim = casting ? 7f : Mathf.Clamp(jr * 0.7f, ArenaFlat, 2.6f);
            // A layout such as "reach:4.5" overrides the distance with 4.5; parsing uses the
            // invariant culture, so the dot is always the decimal separator.
            if (plan.Layout.StartsWith("reach:"))
                aim = float.Parse(plan.Layout.Substring(6), System.Globalization.CultureInfo.InvariantCulture);
            var at = run.home + fwd * aim;
            var foe = Target(at);
            // Bystanders stand 2.5 and 5 units past the target and 2.2 units to either side.
            var others = new List<Character>
            {
                Target(at + fwd * 2.5f), Target(at + right * 2.2f),
                Target(at + fwd * 5f), Target(at - right * 2.2f),
            };
            // A layout such as "edge:3" adds one more dummy 3 units to the left of the target.
            if (plan.Layout.StartsWith("edge:"))
                others.Add(Target(at - right * float.Parse(plan.Layout.Substring(5),
                    System.Globalization.CultureInfo.InvariantCulture)));
            yield return W(0.4f);
            var casts = plan.Thrice ? 3 : 1;
            var moving = tp.Chips.Contains(Subject.ChargedAttack);
            for (var i = 0; i < casts; i++)
            {
                // Only the last cast writes into r; earlier casts of a triple use throwaway SaObs
                // instances and are flagged as non-final.
                var obs = i == casts - 1 ? r : new SaObs();
                yield return run.Observe(k, foe, obs, casts > 1 && i < casts - 1, moving);
                if (i < casts - 1) yield return W(0.05f);
            }
            // Dummies are destroyed only when Run reaches its end; null entries from failed spawns
            // are skipped.
            foreach (var o in others)
                if (o != null) ZNetScene.instance.Destroy(o.gameObject);
            if (foe != null) ZNetScene.instance.Destroy(foe.gameObject);
        } }
        private sealed class MineCheck { public List<GaRep> mine;
                internal bool IsNotMine(GaRep r)
                {
                    // Reports are compared by prefab name only.
                    return !mine.Any(m => m.Prefab == r.Prefab);
                } }
        private sealed class SupportPick { public GemDef s; public SupportSite arena;
                internal bool Bindable(GemDef t)
                {
                    // onlySkill may list several ids joined with '+'; when it is null, every
                    // bindable skill the support fits qualifies.
                    return SkillButtons.Bindable(t) && GemBoard.Supports(s, t) &&
                        (arena.run.onlySkill == null || arena.run.onlySkill.Split('+').Contains(t.Id));
                } }
        private sealed class KindMatch { public GemDef t; public SupportPick pick;
                internal bool SameKind(GemDef x)
                {
                    // Two gems match when KindOf returns the same string, including the "+item" or
                    // "+grant" suffix.
                    return pick.arena.KindOf(x) == pick.arena.KindOf(t);
                } }
        private sealed class WeaponScore { public GemDef t; public SupportPick pick;
                    internal bool Fits(GaRep r)
                    {
                        // A fresh clone of the prefab is tested; a null clone never fits.
                        var it = GaClone(r.Prefab);
                        return it != null && SkillButtons.Fits(t, pick.arena.run.p, it);
                    } internal float Score(GaRep r)
                    {
                        var it = GaClone(r.Prefab);
                        if (it == null) return 0f;
                        var d = it.GetDamage();
                        var score = 0f;
                        // Score adds the weapon's damage for each of the eight types whose bit in
                        // saTypeBits is also set in the gem's Takes.
                        for (var i = 0; i < 8; i++)
                            if (((int)t.Takes & (int)saTypeBits[i]) != 0) score += SaType(d, i);
                        return score;
                    } internal int Hits(GaRep r)
                    {
                        // Any matching damage counts as one hit, and none counts as zero.
                        return Score(r) > 0f ? 1 : 0;
                    } }
        private sealed class OwnedNodes { public string[] own; public Gems.Node tgtNode; public Gems.Node supNode;
                internal bool IsOwned(GaRep r)
                {
                    return own.Contains(r.Prefab);
                } internal void Keep(Gems.Node tn, Gems.Node sn) { tgtNode = tn; supNode = sn; } }
        private sealed class TypeFilter { public HitData.DamageType type;
                internal bool Deals(GaRep r)
                {
                    // A null clone never deals the type, as in Fits and Score.
                    var it = GaClone(r.Prefab);
                    return it != null && SaType(it.GetDamage(), SaTypeIndex(type)) > 0f;
                } }
        private sealed class AuraPick { public GemDef s; public StatSet none;
                internal bool IsBuffAura(GemDef a)
                {
                    // A buff aura must carry the BuffAura tag, must be neither Gifts nor Malice,
                    // and must accept the support.
                    return a.IsAura && !a.Gifts && !a.Malice && (a.Tags & Tag.BuffAura) != 0
                        && GemBoard.Supports(s, a);
                } internal (Stat key, float v) Base(Stat x)
                {
                    // The baseline reads 0 when no unsupported stat set was captured.
                    return (x, none != null ? none.Get(x) : 0f);
                } }
        private sealed class StatRead { public StatSet st;
                internal float Read(Mod r)
                {
                    // A mod with Overs reads the stat scoped to those subjects; otherwise the
                    // plain stat is read.
                    return r.Overs != null && r.Overs.Length > 0 ? st.Get(r.Key, Subjects.Of(r.Overs)) : st.Get(r.Key);
                } }
        private sealed class MetaFeed { public GemDef meta; public GemDef s; public Player p;
                internal bool Feeds(GemDef e)
                {
                    // Only cast spells with damage types, no Ext, no staff form, that the meta gem
                    // can feed and the support accepts qualify.
                    return e.IsCastSpell && meta != null && GemBoard.WhyNotFeed(meta, e) == null
                        && GemBoard.Supports(s, e) && e.Ext == null && StaffSpells.Of(e) == null
                        && e.Takes != 0;
                } internal bool Idle()
                {
                    return !p.InAttack();
                } }
        private sealed class NearDrops { public Vector3 at;
                internal bool Near(ItemDrop d)
                {
                    // Comparing squared distance with 10*10 keeps drops within 10 units without
                    // taking a square root.
                    return (d.transform.position - at).sqrMagnitude < 10f * 10f;
                } internal bool StillNear(ItemDrop d)
                {
                    return (d.transform.position - at).sqrMagnitude < 10f * 10f;
                } }
        private sealed class EnchantProbe { public List<RunicCraft.Enchants.Row> rows; public Player p; public Character foe;
                internal bool NotStarter(string id)
                {
                    var r = rows.FirstOrDefault(x => x.Def.Id == id);
                    // This returns true when the row is missing, has no tier 5, or has a tier-5
                    // owner whose id lacks the "enchant.t0." prefix; a null owner also gives true
                    // through != true.
                    return r == null || r.Tiers[5] == null || r.Owners[5]?.Id.StartsWith("enchant.t0.") != true;
                } internal float Hurt(HitData.DamageTypes d,
                    HitData.HitType type = HitData.HitType.EnemyHit, bool ranged = false)
                {
                    // Health is reset to full before every probe, so each measurement starts from
                    // the same value.
                    p.SetHealth(p.GetMaxHealth());
                    var before = p.GetHealth();
                    var hit = new HitData {
                        m_damage = d, m_hitType = type, m_ranged = ranged,
                        m_point = p.GetCenterPoint(),
                    };
                    hit.SetAttacker(foe);
                    p.ApplyDamage(hit, false, false, HitData.DamageModifier.Normal);
                    // The damage taken is the drop in health caused by this single hit.
                    return before - p.GetHealth();
                } internal float Resist(ref avm a)
                {
                    // The liquid depth is forced to 1 before the resist method is invoked with a
                    // boxed 5. If that parameter is passed by reference, Invoke writes the
                    // adjusted value back into args[0], which becomes the result.
                    p.m_cashedInLiquidDepth = 1f;
                    var args = new object[] { 5f };
                    a.resist.Invoke(p, args);
                    return (float)args[0];
                } }
        private sealed class CraftProbe { public string[] ingredients; public Container chest; public string name;
                public string resultName; public CraftingStation station; public string saved;
                internal bool IsIngredient(ItemDrop.ItemData i)
                {
                    return ingredients.Contains(i.m_shared.m_name);
                }
        internal int InChest()
        {
            return chest.GetInventory().CountItems(name);
        } internal int Held(ref CraftGui a)
                { return a.p.GetInventory().CountItems(name); } internal int Made(ref CraftGui a)
                { return a.p.GetInventory().CountItems(resultName); } internal string Press(ref CraftGui a, ref avo b)
                {
                    a.p.SetCraftingStation(station);
                    a.gui.m_selectedRecipe = new InventoryGui.RecipeDataPair(b.recipe, null, null, true);
                    // Setting the timer to -1 first means a value of 0 or more after the press
                    // shows that crafting started.
                    a.gui.m_craftTimer = -1f;
                    try { a.press.Invoke(a.gui, null); }
                    catch (Exception ex) { var inner = ex.InnerException ?? ex; return inner.GetType().Name + ": " + inner.Message; }
                    if (!(a.gui.m_craftTimer >= 0f)) return "craft did not start (timer " + a.gui.m_craftTimer + ")";
                    // A null return means the press succeeded; any string is the failure text.
                    return null;
                } internal void Craft(ref CraftGui a)
                {
                    a.p.SetCraftingStation(station);
                    // Multi-crafting is turned off so one invocation crafts once, and the timer is
                    // reset afterwards so no timed craft follows.
                    a.gui.m_multiCrafting = false;
                    a.craft.Invoke(a.gui, new object[] { a.p });
                    a.gui.m_craftTimer = -1f;
                } internal int Messages(ref avq a)
                {
                    var n = 0;
                    if (a.queue != null)
                        foreach (var e in a.queue)
                            if ((Traverse.Create(e).Field("m_text").GetValue<string>() ?? "").Contains(saved)) n++;
                    return n;
                } internal bool IsIngredientAgain(ItemDrop.ItemData i)
                {
                    return ingredients.Contains(i.m_shared.m_name);
                } }
        private sealed class MonolithRun { public int bad; public List<Character> made; public Vector3 at;
                public string key; public string place; public Player p;
                internal void Check(bool ok, string text)
                {
                    if (!ok) bad++; Line("  " + (ok ? "PASS " : "FAIL ") + text);
                } internal void Sweep()
                {
                    foreach (var c in Character.GetAllCharacters().ToArray())
                    {
                        // The sweep skips players, this run's own spawns, invalid views,
                        // characters beyond 70 units, guards tagged with this run's key and split
                        // halves.
                        if (c == null || c.IsPlayer() || made.Contains(c) || c.m_nview == null || !c.m_nview.IsValid()) continue;
                        if (Vector3.Distance(c.transform.position, at) > 70f) continue;
                        if (c.m_nview.GetZDO().GetString("pt_mono_at", "") == key) continue;
                        if (RarityMods2.IsHalf(c)) continue;
                        // Ownership is claimed before destroying, so the removal is done from this
                        // client.
                        c.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject);
                    }
                } internal void CalmAll()
                {
                    foreach (var c in Character.GetAllCharacters())
                        if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, at) < 70f)
                            Calm(new List<Character> { c });
                } internal bool IsOurs(string k)
                {
                    // A key belongs to this run when it starts with the place-based prefix or with
                    // the position key for at.
                    return k != null && (k.StartsWith("pt.mono." + place)
                        || k.StartsWith(MonolithGuards.KeyAt(at)));
                } internal void Finish()
                {
                    // Finish clears the player, then reports the failure count and the error
                    // summary.
                    Clear(p);
                    Line("  t1027b-c: " + (bad == 0 ? "OK" : bad + " problem(s)"));
                    Line("  errors: " + ErrStop());
                } }
        private sealed class SplitWatch { public Vector3 splitAt; public List<ZDOID> ids; public string parentId;
                    internal bool IsHalf(Character c)
                    {
                        // A half must be alive, marked by RarityMods2 as a half, and within 6
                        // units of the split point.
                        return c != null && !c.IsDead() && RarityMods2.IsHalf(c)
                            && Vector3.Distance(c.transform.position, splitAt) < 6f;
                    } internal bool IsTracked(Character c)
                    {
                        // Tracking needs a valid network view whose ZDOID was recorded in ids.
                        return c != null && c.m_nview != null && c.m_nview.IsValid() && ids.Contains(c.GetZDOID());
                    } internal bool IsSeeker(Character c)
                    {
                        return c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "PT_Runic_Seeker"
                            && Vector3.Distance(c.transform.position, splitAt) < 6f;
                    } internal bool IsBlightedParent(Character c)
                    {
                        // The parent must be alive, have the prefab named by parentId, and be
                        // blighted.
                        return !c.IsDead() && Utils.GetPrefabName(c.gameObject) == parentId
                            && BlightMist.IsBlighted(c);
                    } }
        private sealed class RuneRun { public int bad; public string place; public Vector3 at; public Player p;
                public string runeName; public ZoneSystem.LocationInstance best;
                internal void Check(bool ok, string text)
                {
                    if (!ok) bad++; Line("  " + (ok ? "PASS " : "FAIL ") + text);
                } internal bool IsOurs(string k)
                {
                    return k != null && (k.StartsWith("pt.mono." + place)
                        || k.StartsWith(MonolithGuards.KeyAt(at)));
                } internal int Runes()
                {
                    return p.GetInventory().CountItems(runeName);
                } internal ItemDrop.ItemData GreatRune()
                {
                    return p.GetInventory().GetAllItems().FirstOrDefault(
                        i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_GreatRuneOfAwakening");
                } internal float Distance(Teleport t)
                {
                    // Squared distance is returned, which is enough to rank teleports by how near
                    // they are to the chosen location.
                    return (t.transform.position - best.m_position).sqrMagnitude;
                } }
        private sealed class SendLog { public int bad; public List<string> sent;
                internal void Check(bool ok, string text)
                {
                    if (!ok) bad++; Line("  " + (ok ? "PASS " : "FAIL ") + text);
                } internal void Send(string s)
                {
                    sent.Add(s);
                } }
        private sealed class BossKeys { public int bad; public Player p;
                internal void Check(bool ok, string s)
                {
                    if (!ok) bad++;
                    Line("  " + (ok ? "PASS " : "FAIL ") + s);
                } internal bool Slain((string a, string b) b)
                {
                    return Dungeons.BossSlain(p, b.a);
                } internal string Show((string a, string b) b)
                {
                    return b.a + "=" + Dungeons.BossSlain(p, b.a);
                } internal void Arm()
                {
                    // Arm writes a fixed boss list and a copied set of world keys into the
                    // player's data, so Slain, Show and Keys have records to read.
                    p.m_customData["pt.bosses"] = "defeated_rungard,defeated_morgrim";
                    WorldKeys.TestPutCopy(p, "9102700001", new[] {
                        "pov_dng_91103_-91103",
                        "pov_rune_91104_-91104",
                    }, "pov_rune_91104_-91104=" + 1);
                } internal Dictionary<string, string> Keys()
                {
                    // Only the boss list and keys with the "pt.wk." or "pt.wkn." prefix are copied
                    // into the result.
                    return p.m_customData.Where(kv => kv.Key == "pt.bosses" || kv.Key.StartsWith("pt.wk.") || kv.Key.StartsWith("pt.wkn."))
                        .ToDictionary(kv => kv.Key, kv => kv.Value);
                } }
        private sealed class Allocatable { public Progress cur;
                /// <summary>
                /// A node can be taken only when it is allocatable, needs no two-step allocation
                /// and is not a mastery.
                /// </summary>
                internal bool CanTake(string n)
                { return cur.CanAllocate(n) && !Progress.TwoStep(Tree.Nodes[n]) && !Tree.Nodes[n].IsMastery; } }
        private sealed partial class awl { public int bad; public Player p; public Inventory bag; public List<GameObject> made;
                public MethodInfo save; public MethodInfo load; public ItemDrop.ItemData stale;
                internal void Check(string what, bool ok, string got)
                {
                    if (!ok) bad++;
                    // Results are always printed, with "  ! FAIL" appended only when the check
                    // fails.
                    Line("  t1157b " + what + ": " + got + (ok ? "" : "  ! FAIL"));
                } }
        private struct avm { public MethodInfo resist; }
        private struct CraftGui { public Player p; public InventoryGui gui; public MethodInfo press; public MethodInfo craft; }
        private struct avo { public Recipe recipe; }
        private struct avq { public IEnumerable queue; }
    }
}
