/*
 * Spawns creatures carrying chosen modifiers around the player, drives them with direct blows,
 * kills and slider changes, and records every failed expectation through the Meter instance b. The
 * Meter carries the player, the failure count, the list of spawned objects to remove and the map
 * of knobs to restore, so all sections share one state. Sections run in a fixed order, each
 * despawning its creatures before the next one spawns, and the routine yields between steps so the
 * modifier logic gets frames to react. At the end every value held in b.knobs is written back into
 * its knob's entry, each tracked object still valid is claimed and destroyed, god mode returns and
 * a summary line prints the failure count and the collected errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Spawns creatures carrying each modifier around the player and checks what the modifier does.
    /// </summary>
    private static IEnumerator EnemyModsStep(Player p)
    {
        // Every check below reports through b.Expect, and the summary line at the end reads its
        // result from b.bad.
        var b = new Meter { p = p };
        // Paired with ErrStop at the end, whose result is printed as the last summary line.
        ErrStart();
        b.bad = 0;
        // Only objects added to b.made are destroyed by the cleanup loop at the end, so spawns
        // that must not outlive the test have to be added here.
        b.made = [];
        Clear(b.p);
        // God mode is off so blows can land on the player, which the Ricochet, Detonating, Leaper
        // and Magmatic checks depend on; 4000 health leaves room for those hits, and god mode is
        // switched back on at the end.
        b.p.SetGodMode(false);
        b.p.SetMaxHealth(4000f, false);
        b.p.SetHealth(4000f);
        // The forward vector is flattened and normalized, and side is the horizontal perpendicular
        // from Cross(up, f): facing +z gives side = +x. Every spawn point is an offset from at
        // along f and side, so the layout turns with the player.
        var f = b.p.transform.forward;
        f.y = 0;
        f.Normalize();
        var side = Vector3.Cross(Vector3.up, f);
        var at = b.p.transform.position;
        // Filled as knobs are changed through b.Set; the loop near the end writes each stored
        // value back into its knob's Entry.
        b.knobs = new Dictionary<ModifierTuning.Knob, float>();

        // — The listed settings: every modifier in the high word has its knobs —
        var listed = RarityMods.All();
        // Expects exactly 48 listed modifiers and no two sharing an id.
        b.Expect(listed.Count == 48, $"modifiers listed: {listed.Count}");
        b.Expect(listed.Select(x => x.Id).Distinct().Count() == listed.Count, "ids are unique");
        // A high-word modifier is one whose bit value is at least 2^32. Each one except Totemic,
        // which is checked on its own below, must have sliders in ModifierTuning or at least one
        // Tunables entry whose id is the modifier id followed by a dot.
        foreach (var m in listed.Where(x => (long)x.Bit >= (1L << 32) && x.Bit != RarityMods.Mod.Totemic))
        {
            if (!ModifierTuning.Any(m.Id) && !Tunables.All.Any(k => k.Id.StartsWith(m.Id + "."))
                && m.Id != "x")
                b.Expect(false, $"{m.Id} has no sliders or Tunables knobs");
        }

        // Slider groups are looked up by the enum name in lower case, so Mod.Leader is looked up
        // as "leader". Totemic must have sliders and Leader at least seven.
        b.Expect(ModifierTuning.Any(RarityMods.Mod.Totemic.ToString().ToLowerInvariant())
                 && ModifierTuning.Of(RarityMods.Mod.Leader.ToString().ToLowerInvariant()).Count >= 7,
                 $"new sliders are bound: leader {ModifierTuning.Of(RarityMods.Mod.Leader.ToString().ToLowerInvariant()).Count}");
        // Every slider of a high-word modifier must be bound to a setting; a null Entry fails the
        // check.
        foreach (var m in listed)
            if ((long)m.Bit >= (1L << 32)) foreach (var x in ModifierTuning.Of(m.Id))
                    if (x.Entry == null) b.Expect(false, $"{m.Id}.{x.Id} has no setting");
        // Boss defaults: Silenced must be true for totemic and magmatic and false for critical.
        b.Expect(BossStars.Silenced(RarityMods.Mod.Totemic.ToString().ToLowerInvariant())
                 && BossStars.Silenced(RarityMods.Mod.Magmatic.ToString().ToLowerInvariant())
                 && !BossStars.Silenced(RarityMods.Mod.Critical.ToString().ToLowerInvariant()),
                 "boss defaults: totem and magma off, critical on");

        // A manual summon keeps its modifier in the placed object and on the creature, both read at boot
        var ws = b.At("Greydwarf", at + f * 14f, RarityMods.Mod.Quickened, 2);
        // Quickened is a high-word modifier: it must appear in "pt.crmod2" while "pt.crmod" stays
        // 0.
        if (ws != null)
        {
            var z = ws.m_nview.GetZDO();
            b.Expect(RarityMods.On(ws) == RarityMods.Mod.Quickened && z.GetInt("pt.crmod", 0) == 0
                     && z.GetInt("pt.crmod2", 0) != 0,
                     "a new modifier lives in the high word, the low word stays as an older client reads it");
            // Writing 1 into the low word and clearing the high word gives the stored form of a
            // creature saved with only the low word, and RarityMods.On must read it as Swift.
            z.Set("pt.crmod", 1);
            z.Set("pt.crmod2", 0);
            b.Expect(RarityMods.On(ws) == RarityMods.Mod.Swift,
                     $"a creature saved before 6.0 keeps its modifier: {RarityMods.On(ws)}");
            b.Expect(RarityMods.Read(z) == RarityMods.Mod.Swift, "read of the stored word");

            // Setting a combination must write both words, and Read must return the union of both
            // modifiers.
            RarityMods.Set(ws, RarityMods.Mod.Swift | RarityMods.Mod.Stonecaller);
            b.Expect(RarityMods.Read(z) == (RarityMods.Mod.Swift | RarityMods.Mod.Stonecaller),
                     "both words written and read back");
            Despawn(ws);
            yield return W(0.2f);
        }

        // Parse must accept the lower-case word and give Mod.Deathward.
        b.Expect(RarityMods.Parse("deathward", out var parsed) && parsed == RarityMods.Mod.Deathward, "the word 'deathward' parses");
        // A null creature yields an empty ban mask.
        b.Expect(RarityMods3.NotFor(null) == RarityMods.Mod.None, "no creature, nothing banned");

        // — Volley, Ricochet and Detonating on an archer —
        b.archer = b.At("Draugr_Ranged", at + f * GbClear, RarityMods.Mod.Volley, 2);
        // The boar is the control creature: no bow, so Volley must be in its ban mask while it is
        // absent from the archer's.
        var boar = b.At("Boar", at - f * GbClear, RarityMods.Mod.Swift, 2);
        if (b.archer != null && boar != null)
        {
            // Shooter is decided by the weapon carried: the ranged draugr counts, the boar does
            // not.
            b.Expect(RarityMods3.Shooter(b.archer) && !RarityMods3.Shooter(boar),
                     "shooters found by their weapon: Draugr_Ranged yes, Boar no");
            b.Expect((RarityMods3.NotFor(boar) & RarityMods.Mod.Volley) != 0
                     && (RarityMods3.NotFor(b.archer) & RarityMods.Mod.Volley) == 0,
                     "shots banned for those without a bow");

            // Looks for a projectile among the archer's weapons. In the first loop a later match
            // overwrites an earlier one; the random sets below only fill b.shot while it is still
            // null.
            var hh = (Humanoid)b.archer;
            b.shot = null;
            foreach (var kit in hh.m_randomWeapon.Concat(hh.m_defaultItems))
            {
                var a = kit != null ? kit.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                if (a?.m_attackProjectile != null) b.shot = a.m_attackProjectile;
            }
            if (hh.m_randomSets != null)
            {
                foreach (var set in hh.m_randomSets)
                {
                    foreach (var kit in set.m_items)
                    {
                        var a = kit != null ? kit.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                        if (b.shot == null) { if (a?.m_attackProjectile != null) b.shot = a.m_attackProjectile; }
                    }
                }
            }
            // AgNone is only the text shown in the message when no projectile was found.
            b.Expect(b.shot != null, $"a projectile of the archer: {(b.shot != null ? b.shot.name : AgNone)}");
            if (b.shot != null)
            {
                // Fanned is a running counter, so only the difference across this one shot is
                // compared; for example, a VolleyShots value of 2.6 rounds to 3 extra shots.
                var fannedBefore = RarityMods3.Fanned;
                // Fired from above the archer, sideways and 45 degrees upward, with 30 as base
                // damage; the extras must each carry 30 times VolleyShare in pierce, so a share of
                // 0.5 gives 15, within 0.5.
                b.first = b.Shoot(b.archer.GetCenterPoint() + Vector3.up, side * 40f + Vector3.up * 40f, 30f);
                yield return W(0.1f);
                b.Expect(RarityMods3.Fanned - fannedBefore == Mathf.RoundToInt(ModifierTuning.VolleyShots.Value), $"Volley adds {RarityMods3.Fanned - fannedBefore} shots to one shot");
                // Extra projectiles are picked out of every projectile in the scene by b.Fresh.
                var extras = UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(b.Fresh).ToList();
                b.Expect(extras.Count > 0 && extras.All(x => Mathf.Abs(x.m_damage.m_pierce - 30f * ModifierTuning.VolleyShare.Value) < 0.5f), $"an extra shot carries {ModifierTuning.VolleyShare.Value} of the damage");
                // The extras and the first shot are destroyed so they cannot land later and move
                // the counters of the Ricochet and Detonating checks.
                foreach (var x in extras.Append(b.first)) { if (x != null) ZNetScene.instance.Destroy(x.gameObject); }
                yield return W(0.2f);

                // After the modifier is swapped, Refresh is called before shooting so the new
                // modifier is the one acting.
                RarityMods.Set(b.archer, RarityMods.Mod.Ricochet);
                RarityMods.Refresh(b.archer);
                var hops0 = RarityMods3.Hopped;
                // The target point is 5 m ahead of the player at ground height; the shot falls
                // straight down from 5 m above it, so any increase in Hopped comes from the ground
                // hit jumping on to the player.
                var onPlayer = at + f * 5f;
                onPlayer.y = CreatureGround(onPlayer);
                b.Shoot(onPlayer + Vector3.up * 5f, Vector3.down * 25f, 30f);
                yield return W(1f);
                b.Expect(RarityMods3.Hopped > hops0, $"Ricochet: a shot into the ground jumps on to the player, so it works alone too: {RarityMods3.Hopped - hops0}");
                RarityMods.Set(b.archer, RarityMods.Mod.Detonating);
                RarityMods.Refresh(b.archer);
                var burst0 = RarityMods3.Bursts;
                // Health is topped up so the Detonating burst meets a full player after the
                // Ricochet hit.
                b.p.SetHealth(b.p.GetMaxHealth());
                // This time the ground point is to the side at ArenaFlat; the 60-damage shot must
                // raise Bursts and strike at least one player.
                var onGround = at + side * ArenaFlat;
                onGround.y = CreatureGround(onGround);
                b.Shoot(onGround + Vector3.up * 5f, Vector3.down * 25f, 60f);
                yield return W(1f);
                b.Expect(RarityMods3.Bursts > burst0 && RarityMods3.LastBurstStruck >= 1, $"Detonating: burst against the ground, players struck {RarityMods3.LastBurstStruck}");
            }
            b.shot = null;
        }
        // Both creatures are despawned even when the archer section was skipped; either may be
        // null here.
        Despawn(b.archer);
        Despawn(boar);
        yield return W(ArenaBumpsMax);

        // — Leader: his escort comes, comes back, pays nothing and leaves with him —
        b.Set(ModifierTuning.LeadRespawn, 3f);
        // LeadRespawn was set to 3 just above, and the check that a fallen minion returns comes
        // after the later W(4f).
        var leader = b.At("Greydwarf", at + f * 10f, RarityMods.Mod.Leader, 2);
        if (leader != null)
        {
            b.Send(leader);
            // Polls up to 16 times and stops early once the escort reaches LeadCount, rounded.
            for (int s = 0; s < 16 && RarityMods3.MinionsOf(leader) < Mathf.RoundToInt(ModifierTuning.LeadCount.Value); s++) yield return W(0.5f);
            int called = RarityMods3.MinionsOf(leader);
            b.Expect(called == Mathf.RoundToInt(ModifierTuning.LeadCount.Value), $"Leader calls his full escort: {called}");
            // Every minion in the scene is added to b.made so the cleanup destroys any that
            // survive.
            var minions = Character.GetAllCharacters().Where(RarityMods3.IsMinion).ToList();
            foreach (var m in minions) b.made.Add(m.gameObject);
            var one = minions.FirstOrDefault();
            if (one != null)
            {
                // The Spot records where the minion died, and corpse.Near counts item drops near
                // that point.
                var corpse = new Spot();
                // A minion must carry a zero modifier word and Common rarity.
                b.Expect((long)RarityMods.On(one) == 0L && CreatureRarity.Of(one) == ItemRarity.Common,
                          "a minion wears no rarity and no modifier");
                b.Expect(one.GetHoverName().Contains(L.Id("mod.tag.minion", "Minion")), $"its name carries the tag: {one.GetHoverName()}");
                b.Expect(one.GetComponent<CharacterDrop>() == null, "no drop table on a minion");
                // The prefab's base health only appears in the message; the check itself just
                // needs positive health.
                var clean = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(one.gameObject)).GetComponent<Character>();
                b.Expect(one.GetMaxHealth() > 0f, $"minion health {one.GetMaxHealth():0.#} (kind's base {clean.m_health:0.#})");
                b.Expect(one.GetFaction() == leader.GetFaction(), "a minion stands on the leader's side");
                // Experience and level are read before the kill so any gain from it shows as a
                // difference.
                float xp = Progress.Current.Xp; int lv = Progress.Current.Level;
                corpse.spot = one.transform.position;
                TgKill(one, b.p);
                yield return W(1.5f);
                int dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(corpse.Near);
                b.Expect(Mathf.Approximately(xp, Progress.Current.Xp) && lv == Progress.Current.Level, $"killing a minion pays no experience: {xp} -> {Progress.Current.Xp}");
                b.Expect(dropped == 0, $"and drops nothing: {dropped} items");
                b.Expect(KillCredit.OfKill(one) == null, "and counts as nobody's kill (quests, monoliths, loot)");
                yield return W(4f);
                // After the wait the escort count must be back at LeadCount.
                b.Expect(RarityMods3.MinionsOf(leader) == Mathf.RoundToInt(ModifierTuning.LeadCount.Value), $"a fallen minion comes back: {RarityMods3.MinionsOf(leader)}");
            }
            TgKill(leader, b.p);
            // Waits for LeadFearFor plus 3.5, then counts the minions still present; the message
            // names at most 8 of them through b.Describe.
            yield return W(ModifierTuning.LeadFearFor.Value + 3.5f);
            var left = Character.GetAllCharacters().Where(b.Minion).ToList();
            int n = left.Count;
            b.Expect(n == 0, $"without its leader the escort dissolves: {n}" + (n == 0 ? "" : $" ({string.Join(AgComma, left.Take(8).Select(b.Describe))})"));
        }

        // — Totemic: the creature is behind its totems until each breaks —
        b.ward = b.At("Greydwarf", at + f * 8f, RarityMods.Mod.Totemic, 2);
        if (b.ward != null)
        {
            // Polls up to 18 times until at least one totem stands.
            b.Send(b.ward);
            for (int s = 0; s < 18 && RarityMods3.TotemsOf(b.ward) == 0; s++) yield return W(0.5f);
            yield return W(ArenaBumpsMax);
            var z = b.ward.m_nview.GetZDO();
            int standing = RarityMods3.TotemsOf(b.ward);
            // Between 2 and 4 totems must stand, and the shell flag must be set in the creature's
            // ZDO under the hashed key "pt.m3.shield".
            b.Expect(standing >= 2 && standing <= 4 && z.GetBool("pt.m3.shield".GetStableHashCode(), false),
                      $"Totemic raises its totems and its shell (for every client, in the ZDO): {standing}");
            // The nearest totem must be at least 0.6 of TotemNear from the creature: with
            // TotemNear at 5 that is 3 m.
            float near = RarityMods3.Totem.All.Any() ? RarityMods3.Totem.All.Min(b.TotemDistance) : 0f;
            b.Expect(near >= RarityMods3.TotemNear * 0.6f, $"a totem stands off the creature: nearest {near:0.0} m");
            var inHall = RarityMods3.Totem.All.Where(b.InHall).ToList();
            // b.meshHere is set from a valid navmesh point near the creature before b.OnGround
            // counts the totems inside the hall.
            b.meshHere = Pathfinding.instance.FindValidPoint(out var _, b.ward.transform.position, 2f, Pathfinding.AgentType.Humanoid);
            int ground = inHall.Count(b.OnGround);
            b.Expect(ground == inHall.Count, $"t2119: totems within walking reach, not up a tree: {ground}/{inHall.Count}");

            // Strike returns the damage taken, so 0.01 or less means the shell took the whole
            // blow.
            b.Expect(Strike(b.ward, 50f, b.p) <= 0.01f, "the shell takes the whole blow");
            yield return Shot("em-totemic", ArenaBumpsMax);

            // A 99999 blunt hit credited to the warded creature itself must leave the totem count
            // unchanged.
            if (RarityMods3.Totem.All.Any())
            {
                var totem = RarityMods3.Totem.All[0];
                var w0 = new HitData { m_point = totem.transform.position, m_dir = Vector3.down };
                w0.m_damage.m_blunt = 99999f;
                w0.SetAttacker(b.ward);
                totem.GetComponent<Destructible>().Damage(w0);
                yield return W(0.2f);
                b.Expect(totem != null && RarityMods3.TotemsOf(b.ward) == standing, "a creature's blow does not break a totem");
            }

            // Iterates over a copy of Totem.All, so breaking totems does not change the sequence
            // being looped over.
            foreach (var w in RarityMods3.Totem.All.ToArray())
            {
                var w2 = new HitData { m_point = w.transform.position, m_dir = Vector3.down };
                w2.m_damage.m_blunt = 99999f;
                w2.SetAttacker(b.p);
                w.GetComponent<Destructible>().Damage(w2);
            }
            yield return W(0.6f);
            // Once all totems break, the count must be 0 and the ZDO shield flag cleared.
            b.Expect(RarityMods3.TotemsOf(b.ward) == 0 && !z.GetBool("pt.m3.shield".GetStableHashCode(), false), "all broken: the shell is gone");
            b.Expect(Strike(b.ward, 10f, b.p) > 0.01f, "and blows land again");
            Despawn(b.ward);
            yield return W(ArenaBumpsMax);
        }

        // — Unseen: out of view for its time, with a faint outline to be hit by —
        b.Set(ModifierTuning.UnseenLasts, 2f);
        // UnseenLasts was set to 2 just above; the check that the creature is visible again
        // follows a wait of 2.5.
        var gone = b.At("Greydwarf", at + f * 6f, RarityMods.Mod.Unseen, 2);
        if (gone != null)
        {
            b.Send(gone);
            yield return W(ArenaFlat);
            // Renderers whose object name starts with "PT_Rarity" are left out; every other
            // renderer must have forceRenderingOff set.
            var parts = gone.GetComponentsInChildren<Renderer>(true).Where(r => !r.gameObject.name.StartsWith("PT_Rarity")).ToList();
            b.Expect(RarityMods3.Cloaked.Contains(gone), "Unseen: cloaked (the health bar hides on this)");
            b.Expect(parts.Count > 0 && parts.All(r => r.forceRenderingOff), $"its body is not drawn: {parts.Count} renderers");
            b.Expect(gone.GetComponentsInChildren<Renderer>(true).Any(r => r.gameObject.name.Contains("Ghost")), "a faint outline stays");
            yield return Shot("em-unseen", 0f);
            yield return W(2.5f);
            // A renderer that no longer exists also counts as no longer hidden.
            b.Expect(!RarityMods3.Cloaked.Contains(gone) && parts.All(r => r == null || !r.forceRenderingOff), "after its time it is back in full view");
            Despawn(gone);
            yield return W(ArenaBumpsMax);
        }

        // — Backstabber, Critical and Headsman on one striker —
        var prey = b.At("Boar", at + side * 7f, RarityMods.Mod.Swift, 2);
        // The striker stands 2 m from the prey so both blows come from the same attacker.
        var striker = b.At("Greydwarf", at + side * 7f + f * 2f, RarityMods.Mod.Backstabber, 2);
        if (prey != null && striker != null)
        {
            Calm(prey);
            var dir = prey.transform.forward; dir.y = 0; dir.Normalize();
            // A hit along the prey's own forward direction comes from behind, and its reverse
            // comes from the front. With BackstabBlow at 1.5, 20 from the front becomes 30 from
            // behind.
            float fromBehind = Strike(prey, 20f, striker, dir);
            // Health is reset before each strike so earlier damage cannot change a later result;
            // Headsman reads the target's health.
            prey.SetHealth(prey.GetMaxHealth());
            float fromFront = Strike(prey, 20f, striker, -dir);
            b.Expect(fromFront > 0f && Mathf.Abs(fromBehind / fromFront - ModifierTuning.BackstabBlow.Value) < 0.05f, $"Backstabber: from behind x{fromBehind / Mathf.Max(0.01f, fromFront):0.00}");
            RarityMods.Set(striker, RarityMods.Mod.Critical);
            RarityMods.Refresh(striker);
            // At chance 1 every blow is a critical, so the ratio must equal CritBlow; at chance 0
            // the ratio must be 1.
            b.Set(ModifierTuning.CritChance, 1f);
            prey.SetHealth(prey.GetMaxHealth());
            float crit = Strike(prey, 20f, striker, -dir);
            b.Expect(Mathf.Abs(crit / fromFront - ModifierTuning.CritBlow.Value) < 0.05f, $"Critical: at chance 1 the blow is x{crit / Mathf.Max(0.01f, fromFront):0.00}");
            b.Set(ModifierTuning.CritChance, 0f);
            prey.SetHealth(prey.GetMaxHealth());
            b.Expect(Mathf.Abs(Strike(prey, 20f, striker, -dir) / fromFront - 1f) < 0.05f, "and at chance 0 it is a plain blow");
            b.Set(ModifierTuning.CritChance, 0.25f);
            RarityMods.Set(striker, RarityMods.Mod.Headsman);
            RarityMods.Refresh(striker);
            // The same blow of 2 is compared at 20 percent and at full health. With HeadsmanBlow
            // at 2, the wounded target takes 4 where the healthy one takes 2; the small blow keeps
            // the wounded prey alive.
            prey.SetHealth(prey.GetMaxHealth() * 0.2f);
            float wounded = Strike(prey, 2f, striker, -dir);
            prey.SetHealth(prey.GetMaxHealth());
            float whole = Strike(prey, 2f, striker, -dir);
            b.Expect(Mathf.Abs(wounded / whole - ModifierTuning.HeadsmanBlow.Value) < 0.05f, $"Headsman: wounded target x{wounded / Mathf.Max(0.01f, whole):0.00}");
        }
        Despawn(striker);

        // — The callers' auras and Deathward, on an ally beside the bearer and an outsider far off —
        if (prey != null)
        {
            // The bearer and the ally stand within a few metres of each other, and the outsider 25
            // m away on the other side.
            var bearer = b.At("Greydwarf", prey.transform.position + side * 3f, RarityMods.Mod.Stonecaller, 2);
            var outsider = b.At("Greydwarf", prey.transform.position - side * 25f, RarityMods.Mod.Swift, 2);
            var ally = b.At("Greydwarf", prey.transform.position + side * 3.5f + f * 1f, RarityMods.Mod.Swift, 2);
            if (bearer != null && ally != null && outsider != null)
            {
                // The ally shares the bearer's faction and the outsider is given Boss faction, so
                // only the ally counts as the bearer's side.
                ally.m_faction = bearer.m_faction;
                outsider.m_faction = Character.Faction.Boss;
                Calm(ally);
                Calm(outsider);
                yield return W(0.8f);
                // Blows with a null attacker; the ratio of ally to outsider damage must equal
                // StoneTaken, so 0.7 gives 14 against 20.
                float outside = Strike(outsider, 20f, null);
                float under = Strike(ally, 20f, null);
                b.Expect(Mathf.Abs(under / outside - ModifierTuning.StoneTaken.Value) < 0.05f, $"Stonecaller: an ally under the aura takes x{under / Mathf.Max(0.01f, outside):0.00}");

                RarityMods.Set(bearer, RarityMods.Mod.Windcaller);
                // Polls up to 12 times until the ally's attack rate rises above 1; the outsider's
                // must stay exactly 1.
                for (int s = 0; s < 12 && RarityMods3.AttackRate(ally) <= 1f; s++) yield return W(0.25f);
                b.Expect(Mathf.Abs(RarityMods3.AttackRate(ally) - ModifierTuning.WindPower.Value) < 0.01f && Mathf.Approximately(RarityMods3.AttackRate(outsider), 1f),
                         $"Windcaller: ally x{RarityMods3.AttackRate(ally):0.00}, outside x{RarityMods3.AttackRate(outsider):0.00}");

                RarityMods.Set(bearer, RarityMods.Mod.Warcaller);
                yield return W(1f);
                b.Expect(Mathf.Abs(RarityMods3.Might(ally) - ModifierTuning.WarPower.Value) < 0.01f, $"Warcaller: ally damage x{RarityMods3.Might(ally):0.00}");

                RarityMods.Set(bearer, RarityMods.Mod.Bloodcaller);
                yield return W(1f);
                // Starting from chance 0 and multiplier 1, the results must equal BloodChance and
                // BloodBlow, which holds whether CritAura adds to or multiplies into them.
                float chance = 0f, blowMul = 1f;
                RarityMods3.CritAura(ally, ref chance, ref blowMul, false);
                b.Expect(Mathf.Abs(chance - ModifierTuning.BloodChance.Value) < 0.01f && Mathf.Abs(blowMul - ModifierTuning.BloodBlow.Value) < 0.01f, $"Bloodcaller: ally chance {chance:0.00}, blow x{blowMul:0.00}");

                // Every other non-player creature within DeathwardReach plus 8 m is moved 45 m
                // ahead, so the warded group holds only the bearer and the ally.
                foreach (var c in RarityMods2.Around(bearer.transform.position, ModifierTuning.DeathwardReach.Value + 8f).ToArray())
                {
                    if (c != bearer && c != ally && !(c is Player)) RcPut(c, at + f * 45f);
                }
                RarityMods.Set(bearer, RarityMods.Mod.Deathward);
                yield return W(1f);
                RcPut(bearer, at + f * 7f + side * 2f);
                RcPut(ally, at + f * 7f - side * 2f);
                yield return Shot("em-deathward", 0.6f);
                // With a gap of 0.2, a huge blow must stop the ally at 0.8 of its health and lock
                // it; a huge blow on the bearer then stops at 0.6 (1 - 2 × gap), which unlocks the
                // ally.
                float gap = ModifierTuning.DeathwardGap.Value;
                // Both start at full share so the stopping points follow from the gap alone.
                SetShare(bearer, 1f);
                SetShare(ally, 1f);
                yield return W(0.2f);
                // The outsider is credited with the blow, so it comes from outside the group.
                Strike(ally, 99999f, outsider);
                yield return W(ArenaBumpsMax);
                b.Expect(!ally.IsDead() && Mathf.Abs(RarityMods3.Share(ally) - (1f - gap)) < 0.01f, $"Deathward: a huge blow stops at the gap, health {RarityMods3.Share(ally):0.00}");
                b.Expect(RarityMods3.WardLocked(ally, false) && !RarityMods3.WardLocked(bearer, false), "Deathward: the one at the limit is locked, the healthiest is not");
                yield return Shot("em-deathward-locked", 0.6f);
                float held = ally.GetHealth();
                Strike(ally, 99999f, outsider);
                yield return W(ArenaBumpsMax);
                b.Expect(Mathf.Abs(ally.GetHealth() - held) < 0.01f, "Deathward: locked, it loses nothing more");
                Strike(bearer, 99999f, outsider);
                yield return W(ArenaBumpsMax);
                b.Expect(!bearer.IsDead() && Mathf.Abs(RarityMods3.Share(bearer) - (1f - 2f * gap)) < 0.01f, $"Deathward: the bearer is in the group too, health {RarityMods3.Share(bearer):0.00}");
                b.Expect(!RarityMods3.WardLocked(ally, false), "Deathward: the other has caught up, the first can be hit again");
                // With both at half the gap, for example 0.1 when the gap is 0.2, WardFloor must
                // be 0 or less, so nothing holds them up.
                SetShare(bearer, gap * 0.5f);
                SetShare(ally, gap * 0.5f);
                yield return W(0.2f);
                b.Expect(RarityMods3.WardFloor(ally) <= 0f, "Deathward: within the gap at the end nothing holds them, they can die");
                SetShare(bearer, 1f);
                SetShare(ally, 1f);
                yield return W(0.2f);
                // With both creatures Deathward, a bearer at 2 health must die to a huge blow, and
                // so must the ally afterwards.
                RarityMods.Set(ally, RarityMods.Mod.Deathward);
                yield return W(0.7f);
                bearer.SetHealth(2f);
                Strike(bearer, 99999f, outsider);
                yield return W(0.4f);
                b.Expect(bearer.IsDead() || bearer.GetHealth() <= 0f, "two Deathward creatures do not hold each other up");
                ally.SetHealth(2f);
                Strike(ally, 99999f, outsider);
                yield return W(0.4f);
                b.Expect(ally.IsDead() || ally.GetHealth() <= 0f, "with the bearer gone the blow kills");
            }
            Despawn(bearer);
            Despawn(outsider);
            Despawn(ally);
        }
        Despawn(prey);
        yield return W(ArenaBumpsMax);

        // — Curser: a curse on the player, and fire pulls the fire curse —
        var curser = b.At("Greydwarf", at + f * 6f, RarityMods.Mod.Curser, 2);
        if (curser != null)
        {
            b.Send(curser);
            yield return W(ArenaFlat);
            // At least one curse must lie on the player after the wait.
            b.Expect(RarityMods3.CursesOnMe() >= 1, $"Curser: a curse lies on the player: {RarityMods3.CursesOnMe()}");
            b.Expect(RarityMods3.KinOf(RarityMods.Mod.Burning | RarityMods.Mod.Curser) == RarityMods2.Element.Fire && RarityMods3.KinOf(RarityMods.Mod.Magmatic) == RarityMods2.Element.Fire, "fire and magma pull fire curses");
            int fiery = 0;
            // 2000 picks each for fire and physical; fire must pick "cinders" more than twice as
            // often. With 300 physical picks, fire needs more than 600.
            for (int i = 0; i < 2000; i++)
                if (RarityMods3.TestPick(RarityMods2.Element.Fire) == "cinders") fiery++;
            int plain = 0;
            for (int i = 0; i < 2000; i++)
                if (RarityMods3.TestPick(RarityMods2.Element.Physical) == "cinders") plain++;
            b.Expect(fiery > plain * 2, $"the Curse of Cinders from a fiery creature: {fiery}/2000, from a plain one: {plain}/2000");
            Despawn(curser);
            yield return W(ArenaBumpsMax);
        }

        // — Leaper: it rises, lands at the player and slams him —
        var leaper = b.At("Greydwarf", at - side * 14f, RarityMods.Mod.Leaper, 2);
        if (leaper != null)
        {
            // The AI is switched on here so the leap can start.
            leaper.GetComponent<BaseAI>().enabled = true;
            b.Send(leaper);
            b.p.SetHealth(b.p.GetMaxHealth());
            // -1 marks that no blow has been recorded, so a value left from an earlier section
            // cannot pass the check.
            RarityMods3.LastBlowStruck = -1;
            float top = leaper.transform.position.y;
            float start = top;
            // Checks every frame for up to 4 s, tracking the highest point; it stops once the
            // creature has entered and then left the Leaping set.
            float until = Time.time + 4f;
            bool rose = false;
            while (Time.time < until)
            {
                if (RarityMods3.Leaping.Contains(leaper)) rose = true;
                top = Mathf.Max(top, leaper.transform.position.y);
                if (rose && !RarityMods3.Leaping.Contains(leaper)) break;
                yield return null;
            }
            // The rise must exceed 0.6 of LeapHeight: with a height of 5 that is 3 m.
            b.Expect(rose && top - start > ModifierTuning.LeapHeight.Value * 0.6f, $"Leaper: rose {top - start:0.0} m (said: {RarityMods3.Presence.Of(leaper)?.LeapSaid})");
            // The landing point must be within LeapReach plus 1 m of the player.
            b.Expect(Vector3.Distance(leaper.transform.position, b.p.transform.position) <= ModifierTuning.LeapReach.Value + 1f,
                     $"and landed at the player: {Vector3.Distance(leaper.transform.position, b.p.transform.position):0.0} m");
            b.Expect(RarityMods3.LastBlowStruck == 1 && RarityMods3.LastBlowPower > 0f, $"the slam struck the player for {RarityMods3.LastBlowPower:0.0} (a rune shield may take it, health alone does not show it)");
            // The leaper must keep its full health, within 0.1, after landing.
            b.Expect(!leaper.IsDead() && leaper.GetHealth() >= leaper.GetMaxHealth() - 0.1f, "no fall damage to itself");
            Despawn(leaper);
            yield return W(ArenaBumpsMax);
        }

        // — Magmatic: a shell that swallows blows, swells when full and bursts —
        b.Set(ModifierTuning.MagmaBare, 1.5f);
        // MagmaBare was set to 1.5 just above and MagmaCap is set to 1 here; the burst check below
        // expects exactly one player struck.
        b.Set(ModifierTuning.MagmaCap, 1f);
        b.p.SetHealth(b.p.GetMaxHealth());
        var magma = b.At("Greydwarf", at + f * 3f, RarityMods.Mod.Magmatic, 2);
        if (magma != null)
        {
            yield return W(0.5f);
            var z = magma.m_nview.GetZDO();
            // The messages read the stored state as 1 shell standing, 2 swollen and 3 bare.
            int shellKey = "pt.m3.magma".GetStableHashCode();
            b.Expect(z.GetInt(shellKey, 0) == 1, "Magmatic: the shell stands");
            float through = Strike(magma, 20f, b.p);
            // A blow of 20 must get partly through the shell: more than 0 and less than 4.
            b.Expect(through > 0f && through < 4f, $"swallows the blow: took {through:0.00} of 20");
            b.p.SetHealth(b.p.GetMaxHealth());
            // The blow is MaxHealth × MagmaFill × ArenaFlat, which must be enough to fill the
            // shell and switch the state to 2.
            Strike(magma, magma.GetMaxHealth() * ModifierTuning.MagmaFill.Value * ArenaFlat, b.p);
            yield return W(ArenaBumpsMax);
            b.Expect(z.GetInt(shellKey, 0) == 2, "full: it swells");
            b.Expect(RarityMods3.Still.Contains(magma), "and stands still");
            yield return Shot("em-magma-swell", ArenaBumpsMax);
            // Waits frame by frame until MagmaFuse plus 0.4 has passed, after clearing the
            // last-blow record to -1.
            float fuseEnd = Time.time + ModifierTuning.MagmaFuse.Value + 0.4f;
            RarityMods3.LastBlowStruck = -1;
            while (Time.time < fuseEnd) yield return null;
            b.Expect(z.GetInt(shellKey, 0) == 3, "then bursts and stands bare");
            b.Expect(RarityMods3.LastBlowStruck == 1 && RarityMods3.LastBlowPower > 0f,
                     $"the burst struck the player for {RarityMods3.LastBlowPower:0.0} fire (capped here at one blow; struck {RarityMods3.LastBlowStruck}{AgComma}{Vector3.Distance(b.p.transform.position, magma.transform.position):0.0} m off)");
            float bare = Strike(magma, 20f, b.p);
            // A bare blow must do more than five times what got through the shell.
            b.Expect(bare > through * 5f, $"while bare a blow lands in full: {bare:0.0} against {through:0.00} through the shell");
            // After MagmaBare plus ArenaBumpsMax the state must be back at 1.
            yield return W(ModifierTuning.MagmaBare.Value + ArenaBumpsMax);
            b.Expect(z.GetInt(shellKey, 0) == 1, "and the shell returns");
            Despawn(magma);
            yield return W(ArenaBumpsMax);
        }

        // — Quickened: shorter cooldowns —
        var quick = b.At("Greydwarf", at + f * 5f, RarityMods.Mod.Quickened, 2);
        if (quick != null)
        {
            // The cooldown is divided by QuickRate, so with a rate of 1.25 a 10 s cooldown becomes
            // 8 s.
            b.Expect(Mathf.Abs(RarityMods3.Cd(quick, 10f) - 10f / ModifierTuning.QuickRate.Value) < 0.01f, $"Quickened: a 10 s cooldown is {RarityMods3.Cd(quick, 10f):0.0} s");
            Despawn(quick);
        }

        // — Blast: it bursts when it dies —
        var blaster = b.At("Greydwarf", at + f * 8f, RarityMods.Mod.Blast, 2);
        if (blaster != null)
        {
            yield return W(ArenaBumpsMax);
            TgKill(blaster, b.p);
            // Waits for BlastDelay plus 0.12 after the kill, then takes the screenshot; this
            // section records no check.
            yield return W(RarityMods2.BlastDelay + 0.12f);
            yield return Shot("em-blast", 0f);
        }

        // — The burst effects, sized to a 4 m blow without light or a flooding layer —
        var effects = new[] { "fx_dynamite_explosion", "vfx_BombBlob_explode_lava", "fx_fireball_staff_explosion" };
        // A missing prefab is only logged and is not counted as a failure.
        for (int i = 0; i < effects.Length; i++)
        {
            var name = effects[i];
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                Line("  ? no " + name);
                continue;
            }
            // Sized is called twice one frame apart; the first instance is destroyed and only the
            // second is checked.
            var warm = RarityMods2.Vfx.Sized(at, 4f, new[] { name });
            yield return null;
            var sized = RarityMods2.Vfx.Sized(at, 4f, new[] { name });
            if (warm != null) UnityEngine.Object.Destroy(warm);
            if (sized == null)
            {
                b.Expect(false, name + " did not start");
            }
            else
            {
                // dark is true when every light is disabled, including when there are none; dry is
                // true when no active particle system has a name that Floods flags.
                bool dark = sized.GetComponentsInChildren<Light>(true).All(l => !l.enabled);
                bool dry = sized.GetComponentsInChildren<ParticleSystem>(true).All(ps => !ps.gameObject.activeSelf || !RarityMods2.Vfx.Floods(ps.gameObject.name));
                b.Expect(dark & dry, $"{name}: natural reach {RarityMods2.Vfx.Natural(prefab):0.0} m, scale {sized.transform.localScale.x:0.00} for a 4 m blow, no light, no flooding layer");
                UnityEngine.Object.Destroy(sized);
            }
        }

        // Writes each value held in b.knobs back into its knob's entry before anything else is
        // cleaned up.
        foreach (var k in b.knobs) k.Key.Entry.Value = k.Value;
        foreach (var go in b.made)
        {
            if (go != null)
            {
                var nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    // Ownership is claimed first, and only objects with a valid network view are
                    // destroyed; the rest of b.made is left as it is.
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
            }
        }
        // God mode is switched back on after the checks that needed the player to be hit.
        b.p.SetGodMode(true);
        Line("  enemymods: " + (b.bad == 0 ? "OK" : b.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
