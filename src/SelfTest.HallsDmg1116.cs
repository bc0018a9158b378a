/*
 * Spawns a ghost with the Mirror mod in front of the player and shoots it with a 1000-fire ranged
 * hit. Meanwhile Received watches what reaches the player. It then checks that the reflection
 * saved in RarityMods2.LastMirror names no attacker, is the mirror share of the hit, and arrives
 * at that size. Next it prints each biome's level and reference values and compares the two top
 * biomes. It walks the regular and boss ladders from level 1 to 300 for the first fall. Last, it
 * sets skeletons, a greydwarf and a wolf to chosen levels, compares their hits and health, and
 * removes what TgMob spawned.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using UnityEngine;
using static PassiveTree.Plugin;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// A hit the Mirror's ghost reflects lands on the shooter as it was made, with no attacker;
    /// and the creature ladders follow the level.
    /// </summary>
    private static IEnumerator HallsDmg1116Step(Player p)
    {
        ErrStart();
        bad = 0;
        var made = new List<GameObject>();
        Clear(p);
        // No God Mode, so what the mirror gives back shows on the player's health.
        p.SetGodMode(false);
        // Flattened so the ghost stands 4 m ahead at the player's height, facing back along -fwd.
        var fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
        var ghost = TgMob(made, "Ghost", p.transform.position + fwd * 4f, -fwd, RarityMods.Mod.Mirror);
        Expect(ghost, "a Mirror ghost stands");
        if (ghost)
        {
            CreatureLevels.Set(ghost, 181, 19);
            EnemyDifficulty.Ensure(ghost);
            yield return W(0.4f);
            // The factor only feeds the log and the message's figure for the hit scaled as the
            // ghost's own blow, 1000 * share * factor * world rate.
            var factor = EnemyDifficulty.DamageFactor(ghost);
            Line($"  the ghost's damage factor at level 181: x{factor:0.0} (world Combat x{Game.m_enemyDamageRate:0.##})");
            // Drive the Mirror window and fire a shot at it, watching what lands on the shooter.
            var h = RarityMods2.Habits.Ensure(ghost);
            // A 10 s Mirror window, and LastMirror cleared so an earlier reflection cannot satisfy
            // the check.
            h.MirrorUntil = Time.time + 10f; RarityMods2.LastMirror = null;
            // Fire at -1 and HadAttacker at true are sentinels: the check passes only once a
            // received hit overwrites both.
            Received.Watch = p; Received.Fire = -1f; Received.HadAttacker = true;
            // Full health first, so the loss measured later comes from this hit alone.
            p.SetHealth(p.GetMaxHealth());
            var before = p.GetHealth();
            var share = RarityMods2.MirrorShare;
            // With a share of 0.3, say, the reflection must be 300 fire, within 0.5.
            var hit = new HitData { m_damage = { m_fire = 1000f }, m_ranged = true, m_point = ghost.GetCenterPoint(), m_dir = fwd };
            hit.SetAttacker(p);
            ghost.Damage(hit);
            yield return W(0.6f);
            Received.Watch = null;
            // The reflection: it names no attacker, and it is the share of the hit.
            var ht = RarityMods2.LastMirror;
            Expect(ht != null, "the barrier reflected the ranged hit");
            if (ht != null)
            {
                Expect(!ht.GetAttacker(), "the reflection carries no attacker, so nothing scales it as the creature's blow");
                Expect(Mathf.Abs(ht.m_damage.m_fire - 1000f * share) < .5f, $"the reflection is {share:P0} of the hit (the mirror.share knob): {ht.m_damage.m_fire:0.#} fire");
            }
            Expect(Received.Fire > 0f && Mathf.Abs(Received.Fire - 1000f * share) < .5f && !Received.HadAttacker,
                $"it lands on the shooter as it was made: {Received.Fire:0.#} fire, no attacker (before the fix: about {1000f * share * factor * Game.m_enemyDamageRate:0})");
            // What the shooter lost is that, through their own resistances.
            var lost = before - p.GetHealth();
            Line($"  the shooter's health went {before:0} -> {p.GetHealth():0} (their armour, resistances and shield take their part)");
            Expect(lost <= 1000f * share + .5f, $"the shooter lost at most the reflection: {lost:0.#} of {1000f * share:0.#}");
            p.SetHealth(p.GetMaxHealth());
        }
        // The reference creature per biome, as the ladder reads it.
        Line("  reference creature per biome (level: health / main hit, as the ladder reads them):");
        foreach (var bm in new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth })
        {
            var lv = BiomeLevels.Of(bm);
            Line($"    {bm} {lv} {RunicKin.AnchorFor(bm)}: {CreatureLevels.Ref(lv, true):0} / {CreatureLevels.Ref(lv, false):0.#}");
        }
        // Index 1 is Deep North and index 0 Ashlands; the hit must be strictly higher, while
        // health below gets 0.5 of slack, so equal health passes.
        var refA = new[] { CreatureLevels.Ref(BiomeLevels.Of(Heightmap.Biome.AshLands), false), CreatureLevels.Ref(BiomeLevels.Of(Heightmap.Biome.DeepNorth), false) };
        Expect(refA[1] > refA[0], $"the Deep North reference hits harder than the Ashlands one: {refA[1]:0} vs {refA[0]:0}");
        var refB = new[] { CreatureLevels.Ref(BiomeLevels.Of(Heightmap.Biome.AshLands), true), CreatureLevels.Ref(BiomeLevels.Of(Heightmap.Biome.DeepNorth), true) };
        Expect(refB[1] >= refB[0] - .5f, $"the Deep North reference holds at least the Ashlands health: {refB[1]:0} vs {refB[0]:0}");
        // The regular and the boss ladders never fall, level to level.
        var dips = 0; var firstDip = "";
        // Four ladders: regular and boss, each for health and for hit.
        foreach (var boss in new[] { false, true }) foreach (var health in new[] { true, false })
        {
            var prev = 0f;
            for (var lv = 1; lv <= 300; lv++)
            {
                var v = CreatureLevels.Ref(lv, health, boss);
                // prev holds the highest value so far, so 120, 130, 125 flags level three against
                // 130; only the first dip across all four ladders is recorded.
                if (v < prev - .01f && dips == 0) { dips = lv; firstDip = $"{(boss ? "boss" : "regular")} {(health ? "health" : "hit")} {prev:0.#} -> {v:0.#} at {lv}"; }
                prev = Mathf.Max(prev, v);
            }
        }
        Expect(dips == 0, "the regular and the boss ladders never fall from level 1 to 300" + (dips == 0 ? "" : ": " + firstDip));
        // A Black Forest skeleton at home, a plain one, a skeleton and a greydwarf lifted to the
        // Mountain's level, and a wolf at its own level.
        var side = Vector3.Cross(Vector3.up, fwd);
        var hom1 = LadderMob("Skeleton", p.transform.position + fwd * 8f + side * 3f);
        var hom2 = LadderMob("Skeleton", p.transform.position + fwd * 8f - side * 3f);
        var lfA = LadderMob("Skeleton", p.transform.position + fwd * 10f + side * 3f);
        var lfB = LadderMob("Greydwarf", p.transform.position + fwd * 10f - side * 3f);
        var lfW = LadderMob("Wolf", p.transform.position + fwd * GbClear);
        if (hom1 && hom2 && lfA && lfB && lfW)
        {
            var blk = BiomeLevels.Of(Heightmap.Biome.BlackForest);
            var mountain = BiomeLevels.Of(Heightmap.Biome.Mountain);
            // hom2 keeps its spawned level, so matching hom1 shows that setting a creature to its
            // own biome's level changes nothing.
            CreatureLevels.Set(hom1, blk, blk);
            CreatureLevels.Set(lfA, mountain, blk);
            CreatureLevels.Set(lfB, mountain, blk);
            // Ensure comes before the refill, so current health matches the scaled maximum the
            // checks read.
            foreach (var c in new[] { hom1, hom2, lfA, lfB, lfW }) { EnemyDifficulty.Ensure(c); c.SetHealth(c.GetMaxHealth()); }
            yield return W(0.5f);
            Line($"  skeleton at home {MainHit(hom1):0.#} hit / {hom1.GetMaxHealth():0} hp; plain skeleton {MainHit(hom2):0.#} / {hom2.GetMaxHealth():0}; " +
                 $"lifted to {mountain}: skeleton {MainHit(lfA):0.#} / {lfA.GetMaxHealth():0}, greydwarf {MainHit(lfB):0.#} / {lfB.GetMaxHealth():0}; wolf {MainHit(lfW):0.#} / {lfW.GetMaxHealth():0}");
            Expect(Near(MainHit(hom1), MainHit(hom2)) && Near(hom1.GetMaxHealth(), hom2.GetMaxHealth()), "a Black Forest skeleton at its own level is the forest's skeleton 1:1");
            Expect(Near(MainHit(lfA), MainHit(lfW)) && Near(lfA.GetMaxHealth(), lfW.GetMaxHealth()), "the skeleton lifted to the Mountain's level hits and holds like the mountain wolf");
            Expect(Near(MainHit(lfB), MainHit(lfW)) && Near(lfB.GetMaxHealth(), lfW.GetMaxHealth()), "so does the greydwarf: what it was at home is not carried over");
            // The wolf's hit must equal the Mountain reference times its global factor.
            Expect(Near(MainHit(lfW), CreatureLevels.Ref(mountain, false) * EnemyDifficulty.GlobalFactor(lfW, false)), $"the wolf at its own level is the Mountain reference: {MainHit(lfW):0.#} vs {CreatureLevels.Ref(mountain, false):0.#}");
        }
        else Expect(false, "the ladder's creatures stand");

        // Destroyed objects test false and are skipped; characters go through Gone4, anything else
        // is destroyed directly.
        foreach (var m in made) if (m)
        {
            var ch = m.GetComponent<Character>();
            if (ch) Gone4(ch); else UnityEngine.Object.Destroy(m);
        }
        Line("  hallsdmg1116: " + (bad == 0 ? "OK" : bad + " FAIL(s)") + "; errors: " + ErrStop());

        // A plain creature of the ladder, standing still and facing the player, removed at the end.
        Character LadderMob(string prefab, Vector3 at)
        {
            var c = RcSpawn(prefab, at, -fwd);
            if (c == null) return null;
            made.Add(c.gameObject);
            var ai = c.GetComponent<BaseAI>();
            if (ai != null) ai.enabled = false;
            return c;
        }
    }

    /// <summary>The strongest default item's total damage, scaled by the creature's damage factor; 0 for
    /// creatures without default items.</summary>
    private static float MainHit(Character c)
    {
        var h = c as Humanoid;
        if (h == null || h.m_defaultItems == null) return 0f;
        var best = 0f;
        foreach (var item in h.m_defaultItems)
        {
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null) best = Mathf.Max(best, drop.m_itemData.m_shared.m_damages.GetTotalDamage());
        }
        return best * EnemyDifficulty.DamageFactor(c);
    }
}
