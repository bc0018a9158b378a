/*
 * Small nested scope classes hold the state that the self-test coroutines share, and give them the
 * predicates and sub-coroutines they wait on and check. A test usually fills a scope's public
 * fields first, such as baseline counter readings (hits0, fc0, hc0, sh0) or the player, foe and
 * items. It then passes the scope's methods to wait loops or to pass/fail calls, where a predicate
 * compares a live static counter against its baseline. Coroutines such as Hook, CastGem, Swing and
 * Measure run in order between W pauses: set up, act, wait, then record or judge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest {
    private sealed partial class HookScope {
        public Player p;
        public List<GameObject> made = new List<GameObject>();
        /// <summary>
        /// Returns null when the spawn fails. Health is raised to 20000 so test blows never kill
        /// the dummy, and its AI is switched off so it stays where it was placed. The game object
        /// is added to made, so the scope can reach every creature it spawned.
        /// </summary>
        internal Character SpawnDummy(string prefab, Vector3 at, Vector3 face) { Character c = RcSpawn(prefab, at, face); if (c == null) return null; c.SetMaxHealth(20000f); c.SetHealth(20000f); BaseAI ai = c.GetBaseAI(); if (ai != null) ai.enabled = false; made.Add(c.gameObject); return c; }
        /// <summary>
        /// The vertical part is dropped before normalizing, so the result is a horizontal unit
        /// vector. If the player looks straight up or down, the result is zero.
        /// </summary>
        internal Vector3 Forward() { Vector3 f = p.transform.forward; f.y = 0f; return f.normalized; }
        /// <summary>
        /// The transform rotation and all three look fields are set together, so the body and the
        /// aim agree on the new heading.
        /// </summary>
        internal void Face(Vector3 f) { f.y = 0f; f.Normalize(); p.transform.rotation = Quaternion.LookRotation(f); p.m_lookDir = f; p.SetLookDir(f, 0f); p.m_lookYaw = Quaternion.LookRotation(f); }
        internal bool SwarmUp() { return FirstSwarm.Active(p).Count >= 4; }
        /// <summary>
        /// Measured from the creature's feet (its transform position) to the player's centre point,
        /// not centre to centre.
        /// </summary>
        internal float DistanceTo(Character c) { return Vector3.Distance(c.transform.position, p.GetCenterPoint()); }
        /// <summary>
        /// Waits until the player is idle, aims the hook through Haul.TestAim, fires the secondary
        /// attack, then watches the target for up to 3 s before judging the pull in a single check.
        /// </summary>
        internal IEnumerator Hook(Character target, Vector3 aimAt, string what) {
        while (p.InAttack()) yield return null;
        yield return W(ArenaBumpsMax);
        Vector3 eye0 = p.GetEyePoint();
        // TestAim is a direction from the eye to aimAt, not a point.
        Haul.TestAim = aimAt - eye0;
        // Baseline readings. The check later demands exactly one throw and one bite since these
        // values.
        int thr0 = Haul.Thrown, bit0 = Haul.Bites, arr0 = Haul.Arrived;
        // With no target, every baseline is zero. The hook still fires, but the coroutine ends
        // before judging (see the null check below).
        float d0 = target != null ? Vector3.Distance(target.GetCenterPoint(), p.GetCenterPoint()) : 0;
        float y0 = target != null ? target.transform.position.y : 0, hp0 = target != null ? target.GetHealth() : 0;
        // The true argument selects the secondary attack, which is the hook.
        bool started = p.StartAttack(null, true);
        float t1 = Time.time, minY = float.MaxValue, maxY = float.MinValue;
        while (Time.time - t1 < 3f) {
            // Where the target is while it is drawn in — its own height, not a captor's.
            if (target != null) { minY = Mathf.Min(minY, target.transform.position.y); maxY = Mathf.Max(maxY, target.transform.position.y); }
            // Stops early once an arrival is counted, but only after 0.6 s, so the height samples
            // cover part of the draw.
            if (Haul.Arrived > arr0 && Time.time - t1 > 0.6f) break;
            yield return null;
        }
        yield return W(0.6f);
        // Cleared after the settle, so later attacks aim normally again.
        Haul.TestAim = null;
        if (target == null) yield break;
        float d1 = Vector3.Distance(target.GetCenterPoint(), p.GetCenterPoint());
        float ground = ZoneSystem.instance.GetGroundHeight(target.transform.position);
        // Example: a target starting 10 m away must end under 7 m away. With a start height of 30
        // and the player's feet at 30.2, maxY must stay below 30.8. The target must also end no
        // more than 0.5 m under the ground.
        bool drawn = started
            && Haul.Thrown - thr0 == 1 && Haul.LastTarget == target
            && Haul.Bites - bit0 == 1 && target.GetHealth() < hp0
            && d1 < d0 - 3f && target.transform.position.y > ground - 0.5f
            // Same height or close to it through the draw (an amble's up-and-down cadence
            // over a slab's rim is not a flight above the ground).
            && maxY < Mathf.Max(y0, p.transform.position.y) + 0.6f;
        // Heights are printed relative to the player's feet. The format +0.#;-0.# always shows a
        // sign.
        Ac(drawn, $"{what}: hooked ({Haul.Bites - bit0} bite, {hp0 - target.GetHealth():0} damage), drawn from {d0:0.#} m to {d1:0.#} m (arrived {Haul.Arrived - arr0}); its height {y0 - p.transform.position.y:+0.#;-0.#} -> {target.transform.position.y - p.transform.position.y:+0.#;-0.#} m from the player's feet (lowest {minY - ground:0.#} m over the ground, highest {maxY - p.transform.position.y:+0.#;-0.#} m)");
    }
    }
    private sealed class GemDefScope { public Gems.GemDef d0;
        /// <summary>
        /// Matches the board entries whose gem instance uses the definition d0.
        /// </summary>
        internal bool IsDef(KeyValuePair<string, Gems.GemInstance> kv) { return kv.Value.Def == d0; }
    }
    private sealed class BareHandScope { public ItemDrop.ItemData bare;
        /// <summary>
        /// If bare or its shared data is null, null is passed on to IsHand.
        /// </summary>
        internal bool IsHand() { return Gems.SpellGems.IsHand(bare?.m_shared?.m_secondaryAttack); }
    }
    private sealed class CastScope { public Player p; public Gems.Cell c0; public Character foe;
        /// <summary>
        /// Puts gem id into cell c0 through a test board. Invalidate and SchemeChanged make the
        /// runtime pick up the new layout before the cast.
        /// </summary>
        internal IEnumerator CastGem(string id) {
        Gems.GemPlayer.TestSet(GbBoard((c0.Id, id)));
        Gems.GemPlayer.Invalidate(); Gems.GemRuntime.SchemeChanged();
        yield return W(0.25f);
        // Eitr is topped up so the cost can never block the test cast.
        p.AddEitr(9999f);
        // Aimed at a creature, exactly as the staff's own shapes are: decals ride downstream
        // of it, and `cast` with no foe would aim them at the floor.
        Gems.SpellGems.TestAim = foe;
        if (foe != null) SpAim(p, foe);
        // A failed cast is logged with its reason rather than aborting the coroutine.
        if (!Gems.SpellGems.TestCast(p)) Line($"  ! could not cast {id}: {Gems.SpellGems.WhyNot(p, out _)}");
        yield return W(0.25f);
    }
    }
    private sealed class VortexScope { public int both;
        /// <summary>
        /// True while the live blade count is below the both threshold.
        /// </summary>
        internal bool BelowBoth() { return Gems.SpellGems.VortexBlades < both; }
    }
    private sealed class SceptreScope { public Player p; public Character foe; public Gems.GemDef wide; public ItemDrop.ItemData staff; public ItemDrop.ItemData sceptre;
        internal bool IsWide(Gems.Node s) { return s.Def == wide; }
        /// <summary>
        /// The SpellGem tag is pushed around the dry blow and popped in finally, so an exception
        /// cannot leave it on the stack. Returns -1 when no hit comes back, which keeps that case
        /// apart from zero damage.
        /// </summary>
        internal float StaffBlow() { HitTag saved = HitContext.Push(HitTag.SpellGem); try { HitData h = Effects.DryBlow(p, staff, null, Progress.Current?.Stats, 1f, true); return h != null ? h.m_damage.GetTotalDamage() : -1f; } finally { HitContext.Pop(saved); } }
        internal float SceptreBlow() {
        Skills.SkillType sk = sceptre.m_shared.m_skillType;
        // A synthetic hit 2 m ahead of the player, pointing down, that cannot be blocked or dodged
        // and raises no skill. Only its damage total after modification is read.
        var hit = new HitData { m_damage = Sceptres.ElementalOf(sceptre.GetDamage()), m_hitType = HitData.HitType.PlayerHit, m_skill = sk,
            m_skillRaiseAmount = 0f, m_point = p.transform.position + p.transform.forward * 2f, m_dir = Vector3.down, m_blockable = false, m_dodgeable = false };
        hit.SetAttacker(p);
        // All four tags stay active while status effects and CrossDamage modify the hit. The total
        // is read after the pop.
        HitTag tag = HitContext.Push(HitTag.Strike | HitTag.Area | HitTag.SpellGem | HitTag.Smite);
        try {
            p.GetSEMan().ModifyAttack(sk, ref hit);
            XpSources.CrossDamage(null, hit, Progress.Current?.Stats, Subjects.None);
        } finally { HitContext.Pop(tag); }
        return hit.m_damage.GetTotalDamage();
        }
        /// <summary>
        /// Smites a single-foe list, so only foe can be hit.
        /// </summary>
        internal void CastSmite() { Smite.Cast(p, sceptre, new List<Character> { foe }); }
    }
    private sealed class SoakScope { public HashSet<string> said; public Player p; public HashSet<string> done; public bool deepMine; public Func<Character, float> distance;
        /// <summary>
        /// Each what is reported once: said.Add returns false for a repeat, and repeats stay
        /// silent.
        /// </summary>
        internal void Report(string what, Exception e) { if (said.Add(what)) Line($"  ! {what} threw {e.GetType().Name}: {e.Message}"); }
        /// <summary>
        /// The rigidbody is moved and stopped along with the transform, so physics neither drags
        /// the player back nor carries old momentum.
        /// </summary>
        internal void MoveTo(Vector3 at) { p.transform.position = at; if (p.m_body != null) { p.m_body.position = at; p.m_body.velocity = Vector3.zero; } }
        /// <summary>
        /// True only on the first call for a given key.
        /// </summary>
        internal bool First(string k) { return done.Add(k); }
        internal float DistanceFrom(Character f) { return Vector3.Distance(f.transform.position, p.transform.position); }
        /// <summary>
        /// Always true without deepMine. Otherwise only minutes with i * 60 &lt; 360 pass: i = 5
        /// gives 300 and passes, i = 6 gives 360 and fails.
        /// </summary>
        internal bool InDeepMine(SoakMinute m, int i) { return !deepMine || i * 60f < 360f; }
    }
    private sealed class ClassTreeScope { public int bad; public Subclasses.Def sk; public ClassTrees.Def tree; public Player p;
        /// <summary>
        /// Each failure raises bad and gets a FAIL suffix. Passing lines print plain.
        /// </summary>
        internal void Check(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : " ! FAIL")); }
        /// <summary>
        /// Selects the tree definitions whose key equals the subclass key sk.Key.
        /// </summary>
        internal bool HasKey(ClassTrees.Def d) { return d.Key == sk.Key; }
        internal bool HasKeyB(ClassTrees.Def d) { return d.Key == sk.Key; }
        internal bool HasKeyC(ClassTrees.Def d) { return d.Key == sk.Key; }
        internal bool HasKeyD(ClassTrees.Def d) { return d.Key == sk.Key; }
        /// <summary>
        /// A node counts when it is not a start node, carries at least one mod and touches a start
        /// node.
        /// </summary>
        internal bool Reaches(ClassTrees.ClassNode n) { return !n.Start && n.Node.Mods.Count > 0 && tree.Neighbours(n).Any(o => o.Start); }
        /// <summary>
        /// Gathers the class-tree stats into a fresh StatSet and returns its Version, so two calls
        /// can be compared.
        /// </summary>
        internal int StatVersion() { var z = new StatSet(); ClassTrees.AddStats(z, p, null); return z.Version; }
    }
    private sealed class IdleScope { public Player p; public Func<bool> idle;
        internal bool NotAttacking() { return !p.InAttack(); }
        internal bool NotAttackingAgain() { return !p.InAttack(); }
        internal bool NotAttackingLast() { return !p.InAttack(); }
    }
    private sealed class StaffScope { public Player p; public Gems.Cell c00; public Projectile pr; public ItemDrop.ItemData embers; public ItemDrop.ItemData rime; public ItemDrop.ItemData sceptre; public Func<bool> check;
        internal Gems.Node StartNode() { return Gems.GemPlayer.Scheme.Nodes.TryGetValue(c00.Id, out var n) ? n : null; }
        /// <summary>
        /// If a live projectile has an area, the shot radius is used. Otherwise a recorded blast
        /// radius (above 0) wins, falling back to the shot radius. Example: pr null and blast 0
        /// gives LastShotRadius.
        /// </summary>
        internal float Radius() { return pr != null && pr.m_aoe > 0f ? Gems.StaffSpells.LastShotRadius : (Gems.StaffSpells.LastBlastRadius > 0f ? Gems.StaffSpells.LastBlastRadius : Gems.StaffSpells.LastShotRadius); }
        /// <summary>
        /// Counts only a staff attack that AltAttacks has not borrowed.
        /// </summary>
        internal bool EmbersIsStaff() { return Gems.StaffSpells.Is(embers.m_shared.m_attack) && !AltAttacks.Borrowed(embers.m_shared.m_attack); }
        internal bool RimeIsStaff() { return Gems.StaffSpells.Is(rime.m_shared.m_attack); }
        internal bool SceptreIsStaff() { return Gems.StaffSpells.Is(sceptre.m_shared.m_secondaryAttack); }
    }
    private sealed class BlastScope { public int hits0;
        /// <summary>
        /// Either signal is enough: more hits than the baseline, or any recorded blast radius.
        /// </summary>
        internal bool Landed() { return Gems.StaffSpells.Hits > hits0 || Gems.StaffSpells.LastBlastRadius > 0f; }
    }
    private sealed class ForeignCastScope { public int fc0;
        internal bool Cast() { return Gems.StaffSpells.ForeignCasts > fc0; }
    }
    private sealed class SecondForeignCastScope { public int fc0;
        internal bool Cast() { return Gems.StaffSpells.ForeignCasts > fc0; }
    }
    private sealed class ShatterScope { public int sh0;
        internal bool Shattered() { return ClubSkills.Shatters > sh0; }
    }
    private sealed partial class BoardScope { public Gems.Cell cA; public Player p;
        internal IEnumerator Socket(ItemDrop.ItemData staff, string gem) {
        // Move returns null on success, otherwise a reason. The reason is printed only after the
        // board has been refreshed and the wait is over.
        string why = Gems.GemPlayer.Move(GemCell(staff, gem), cA.Id);
        Gems.GemPlayer.Invalidate(); Gems.GemRuntime.SchemeChanged();
        yield return W(ArenaBumpsMax);
        if (why != null) Line($"  ! {gem} onto the board: {why}");
    }
        internal IEnumerator Unsocket(ItemDrop.ItemData staff, string gem) {
        // The reverse move; its result is not checked.
        Gems.GemPlayer.Move(cA.Id, GemCell(staff, gem));
        Gems.GemPlayer.Invalidate(); Gems.GemRuntime.SchemeChanged();
        yield return W(ArenaBumpsMax);
    }
        /// <summary>
        /// True while any ward time is left on the player.
        /// </summary>
        internal bool Warded() { return AppliedWard.LeftOn(p) > 0f; }
        /// <summary>The home cell of the gem the item grants, as the board names it.</summary>
        string GemCell(ItemDrop.ItemData staff, string gem) { return Gems.GemBoard.HomePrefix + gem + "@" + Gems.ItemGrants.UidOf(staff); }
    }
    private sealed class HitsScope { public int hits0;
        internal bool Hit() { return Gems.StaffSpells.Hits > hits0; }
    }
    private sealed partial class StaminaScope {
        internal bool NotAttacking() { return !p.InAttack(); }
    }
    private sealed class StaminaCastScope { public Character foe; public float expect; public bool started; public float spent; public Dictionary<string, float> prices; public SelfTest.StaminaScope outer;
        /// <summary>
        /// Measures one attack's real stamina cost against the predicted cost. Price and Discounted
        /// both read expect, started and spent afterwards.
        /// </summary>
        internal IEnumerator Swing(ItemDrop.ItemData w, bool alt) {
        yield return SpWait(() => !outer.p.InAttack(), 4f);
        yield return W(0.2f);
        // A dead or missing foe is replaced by a new one 7 m out, which is added to outer.foes and
        // given time to settle.
        if (foe == null || foe.IsDead()) { foe = GbFoe(outer.p, 7f, 0f); outer.foes.Add(foe); yield return W(0.5f); }
        // Both pools are filled, so neither resource limits the swing, and a full bar gives a
        // clear starting value.
        outer.p.AddStamina(9999f);
        outer.p.AddEitr(9999f);
        Gems.SpellGems.TestAim = foe;
        SpAim(outer.p, foe);
        Attack cast = alt ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack;
        // Predicted before the swing, for whichever attack alt selects.
        expect = Gems.SpellGems.StaminaNow(outer.p, w, cast);
        float stam0 = outer.p.GetStamina();
        started = outer.p.StartAttack(foe, alt);
        // The swing pays after its wind-up, and the regen the arena room carries refills it
        // within frames — the spent stamina is the low it reached, while the cast plays out.
        float low = outer.p.GetStamina();
        float t0f = Time.time;
        // Samples the lowest stamina every frame. The wait ends once ArenaFlat has passed and the
        // player is idle, or after 4 s. Example: stam0 100 and a low of 88 give spent 12.
        yield return SpWait(() => { low = Mathf.Min(low, outer.p.GetStamina()); return Time.time - t0f > ArenaFlat && !outer.p.InAttack(); }, 4f);
        spent = stam0 - low;
    }
        internal IEnumerator Price(string name, ItemDrop.ItemData w, bool alt) {
        yield return Swing(w, alt);
        // Stored under name as the base price that Discounted divides by.
        prices[name] = spent;
        // How a staff is paid IS the block's claim: its swing, times the catalogue's share.
        Gems.GemDef tn = Gems.GemPlayer.Scheme != null && Gems.GemPlayer.Scheme.Nodes.TryGetValue(outer.c0.Id, out Gems.Node t0g) ? t0g.Def : null;
        float share = Tunables.Of("spell.stamina.share");
        // Example: a swing of 10 with share 0.5 must give a cast cost of 5 within 0.01.
        Ac(tn != null && StaffSwing(w) > 0f && share > 0f && Mathf.Abs(Gems.SpellGems.CastStamina(w, tn) - StaffSwing(w) * share) < 0.01f,
            $"{name}: the cast's base is the staff's swing x {share:0.##}: {Gems.SpellGems.CastStamina(w, tn):0.##} = {StaffSwing(w):0.##} x {share:0.##} (fists {Gems.SpellGems.UnarmedStamina():0.##})");
        // The measured cost must match the prediction within ArenaBumpsMax, and the attack must
        // have started.
        Ac(started && expect > 0f && Mathf.Abs(spent - expect) < ArenaBumpsMax,
            $"{name} from the button: started {started}, stamina {spent:0.##} = expected {expect:0.##} (the staff's swing {StaffSwing(w):0.##}, fists {Gems.SpellGems.UnarmedStamina():0.##}, cast by {AltAttacks.MadeBy(alt ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack)?.Id ?? "the staff"})");
    }
        internal IEnumerator Discounted(string name, ItemDrop.ItemData w, bool alt) {
        // Two -10% cost rows: one over casts, one over casts with a staff. A staff cast falls
        // under both, so the expected factor is 0.8. Example: a base price of 10 should now cost
        // 8.
        Rows(outer.baseRows.Concat(new[] { new Mod(Stat.CostPct, -0.10f) { Overs = new[] { Subject.Cast } }, new Mod(Stat.CostPct, -0.10f) { Overs = new[] { Subject.Cast, Subject.Staves } } }).ToArray());
        yield return W(0.2f);
        yield return Swing(w, alt);
        // x is 0 when no positive base price exists, which fails the check.
        float x = prices.TryGetValue(name, out float f) && f > 0f ? spent / f : 0f;
        Ac(started && Mathf.Abs(x - 0.8f) < LumClipMax, $"{name} with «-10% stamina and eitr cost of casts» and «-10% ... when casting with a staff»: {spent:0.##} of {f:0.##} = x{x:0.###} (want x0.8)");
        // The base rows are restored so later tests pay full price.
        Rows(outer.baseRows);
        yield return W(0.2f);
    }
    }
    private sealed class HandCastScope { public int hc0; public ItemDrop.ItemData staff;
        internal bool HandCast() { return Gems.SpellGems.HandCasts > hc0; }
        internal bool HandCastAgain() { return Gems.SpellGems.HandCasts > hc0; }
        /// <summary>
        /// True when the gem may not be cast from this staff.
        /// </summary>
        internal bool Forbidden(Gems.GemDef g) { return !Gems.SpellGems.MayCast(g, staff); }
    }
    private sealed class RarityScope { public int bad; public List<GameObject> made; public Vector3 home; public Player p; public Vector3 fwd; public float[] dealt;
        internal void Check(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        /// <summary>
        /// A Greydwarf spawned facing home, with rarity mods and fuse applied afterwards. Null when
        /// the spawn fails.
        /// </summary>
        internal Character Mob(Vector3 pos, RarityMods.Mod mods, RarityFusion.Fuse fuse = RarityFusion.Fuse.None) { Character c = TgMob(made, "Greydwarf", pos, home - pos, RarityMods.Mod.None); if (c != null) ApplyRarity(c, mods, fuse); return c; }
        /// <summary>
        /// An enemy blunt hit on the player from the given creature, which the player can dodge or
        /// block.
        /// </summary>
        internal void Strike(Character from, float blunt) { var h = new HitData { m_point = p.GetCenterPoint(), m_dir = fwd, m_hitType = HitData.HitType.EnemyHit, m_dodgeable = true, m_blockable = true }; h.m_damage.m_blunt = blunt; h.SetAttacker(from); p.Damage(h); }
        /// <summary>
        /// Deals the same damage to both creatures and stores their health loss in dealt. Both
        /// entries stay -1 if either creature disappears. Example: 500 health falling to 430 gives
        /// 70.
        /// </summary>
        internal IEnumerator Measure(Character a, Character b, HitData.DamageTypes d) {
        dealt[0] = dealt[1] = -1f;
        if (a == null || b == null) { Line($"  (a creature is gone: {(a == null ? "haunting " : "")}{(b == null ? "plain" : "")})"); yield break; }
        // Both are healed to full and their spirit and fire modifiers reset to Normal. The
        // modifier set is copied, edited and assigned back, since editing the local alone would
        // not reach the creature.
        foreach (Character c in new[] { a, b }) { c.SetHealth(c.GetMaxHealth()); var dm = c.m_damageModifiers; dm.m_spirit = HitData.DamageModifier.Normal; dm.m_fire = HitData.DamageModifier.Normal; c.m_damageModifiers = dm; }
        yield return W(0.2f);
        if (a == null || b == null) { Line("  (a creature is gone after the wait)"); yield break; }
        float ha = a.GetHealth(), hb = b.GetHealth();
        // Each creature gets its own HitData from the player, built from the same damage set d.
        foreach (Character c in new[] { a, b }) { var h = new HitData { m_point = c.GetCenterPoint(), m_dir = fwd, m_damage = d }; h.SetAttacker(p); Combat.Echo.Mark(h); c.Damage(h); }
        yield return W(0.4f);
        // After the waits a projectile may have killed one of them — measure what happened.
        if (a == null || b == null) { Line("  (a creature is gone after the blow)"); yield break; }
        // Health loss since the readings taken just before the blows.
        dealt[0] = ha - a.GetHealth(); dealt[1] = hb - b.GetHealth();
    }
    }
    private sealed class ArrowScope { public int bad; public GameObject arrowPrefab; public Player p;
        internal void Check(bool ok, string s) { if (!ok) bad++; Line("  " + s + (ok ? "" : "  ! FAIL")); }
        internal bool IsArrow(ItemDrop.ItemData i) { return i.m_dropPrefab == arrowPrefab; }
        /// <summary>
        /// True for items whose grid position is not an equip-row cell.
        /// </summary>
        internal bool OffRows(ItemDrop.ItemData i) { return !Gear.EquipRows.IsCell(p, i.m_gridPos); }
    }
    private sealed class StackScope { public int want; public ItemDrop.ItemData big;
        internal bool SameItem(ItemDrop.ItemData i) { return i.m_dropPrefab == big.m_dropPrefab; }
        /// <summary>
        /// Same prefab and exactly the wanted stack size.
        /// </summary>
        internal bool SameStack(ItemDrop.ItemData i) { return i.m_dropPrefab == big.m_dropPrefab && i.m_stack == want; }
    }
    private sealed class BoundsScope { public Vector3[] axes; public float[] hi; public float[] lo; public List<Vector3> pts; public int ax; public float band;
        internal float Span(int a) { return hi[a] - lo[a]; }
        /// <summary>
        /// Takes the points whose projection on the chosen axis passes inBand. Returns the largest
        /// max-minus-min spread along the other two axes, or 0 when no point passes. The local band
        /// here hides the field of the same name.
        /// </summary>
        internal float Width(Func<float, bool> inBand) { var band = pts.Where(q => inBand(Vector3.Dot(q, axes[ax]))).ToList(); if (band.Count == 0) return 0; float worst = 0; for (int a = 0; a < 3; a++) if (a != ax) worst = Mathf.Max(worst, band.Max(q => Vector3.Dot(q, axes[a])) - band.Min(q => Vector3.Dot(q, axes[a])));  return worst; }
        /// <summary>
        /// Within band below the top bound of the chosen axis.
        /// </summary>
        internal bool NearTop(float t) { return t > hi[ax] - band; }
        internal bool NearBottom(float t) { return t < lo[ax] + band; }
    }
    private sealed class AxisScope { public int a; public SelfTest.BoundsScope bounds;
        internal float Along(Vector3 q) { return Vector3.Dot(q, bounds.axes[a]); }
        internal float AlongAgain(Vector3 q) { return Vector3.Dot(q, bounds.axes[a]); }
    }
    private sealed partial class AffixScope { public Loot.LootCatalog.AffixDef slash; public Loot.LootCatalog.AffixDef pierce;
        public Func<KeyValuePair<string, int>, bool> physicalPairs; public Func<KeyValuePair<string, int>, bool> otherPairs; public Func<Loot.LootCatalog.AffixDef, bool> physicalDefs; public Predicate<Loot.GearEnvelope.Affix> slashAffix;
        /// <summary>
        /// Only the slash and pierce affix ids count as physical.
        /// </summary>
        internal bool IsPhysical(string id) { return id == slash.Id || id == pierce.Id; }
        internal bool PairIsPhysical(KeyValuePair<string, int> kv) { return IsPhysical(kv.Key); }
        internal bool PairIsOther(KeyValuePair<string, int> kv) { return !IsPhysical(kv.Key); }
        internal bool DefIsPhysical(Loot.LootCatalog.AffixDef d) { return IsPhysical(d.Id); }
        internal bool IsSlash(Loot.GearEnvelope.Affix a) { return a.Def == slash.Id; }
    }
    private sealed class TagsScope { public Loot.ItemTags tags;
        /// <summary>
        /// False when no affix with that id exists. Otherwise Fits is checked against tags with 150
        /// passed.
        /// </summary>
        internal bool Fits(string t) { return Loot.LootCatalog.Find("weapon.added-" + t)?.Fits(tags, 150) ?? false; }
    }
    private sealed class NodeAtScope { public string at;
        internal bool IsAt(ClassTrees.ClassNode n) { return n.Local == at; }
    }
    private sealed class AttackIdleScope { public Player p;
        internal bool NotAttacking1() { return !p.InAttack(); }
        internal bool NotAttacking2() { return !p.InAttack(); }
        internal bool NotAttacking3() { return !p.InAttack(); }
        internal bool NotAttacking4() { return !p.InAttack(); }
        internal bool NotAttacking5() { return !p.InAttack(); }
    }
    private sealed partial class PlayerStaffScope { public ItemDrop.ItemData rime; public int fc0; public ItemDrop.ItemData embers; public int hits0; public Character foe; public float h0; public bool secondary; public ItemDrop.ItemData bone; public HashSet<Character> before; public int casts0; public int volleys; public Func<Character, bool> newFoe;
        internal bool RimeIsStaff() { return Gems.StaffSpells.Is(rime.m_shared.m_attack); }
        internal bool ForeignCast() { return Gems.StaffSpells.ForeignCasts > fc0; }
        internal bool EmbersIsStaff() { return Gems.StaffSpells.Is(embers.m_shared.m_attack) && !AltAttacks.Borrowed(embers.m_shared.m_attack); }
        /// <summary>
        /// Requires both a new staff hit and a real health drop on foe.
        /// </summary>
        internal bool Hurt() { return Gems.StaffSpells.Hits > hits0 && foe.GetHealth() < h0; }
        internal bool RimeBorrowed() { return AltAttacks.Borrowed(rime.m_shared.m_attack); }
        /// <summary>
        /// Picks the bone item's secondary or primary attack according to secondary.
        /// </summary>
        internal Attack BoneAttack() { return secondary ? bone.m_shared.m_secondaryAttack : bone.m_shared.m_attack; }
        internal bool BoneBorrowed() { return AltAttacks.Borrowed(BoneAttack()); }
        internal bool ForeignCastAgain() { return Gems.StaffSpells.ForeignCasts > fc0; }
        /// <summary>
        /// A creature counts as new when it is present, absent from the snapshot before and not a
        /// player.
        /// </summary>
        internal bool IsNewFoe(Character c) { return c != null && !before.Contains(c) && !c.IsPlayer(); }
    }
}
