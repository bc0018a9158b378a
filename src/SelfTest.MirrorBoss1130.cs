/*
 * Checks the mirror boss prefab before and after spawning it, as a coroutine that yields while the
 * world catches up. It first inspects the prefab's boss flags, drops, materials and default items,
 * and stops early if the prefab is absent. It then spawns two copies beside two other bosses,
 * raises them to set levels and compares their maximum health, stars, shroud meshes and scale.
 * Finally it strikes every spawned creature, waits, checks that all of them died, and writes one
 * summary line with the failure count held in acBad and the collected errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
  // Spawns the prefab at the point and keeps it in the list for the final cleanup; null when the prefab is unknown.
  static Character Test_Spawn(string prefab, Vector3 at, List<Character> spawned) {
    Character c = RcSpawn(prefab, at, Vector3.zero);
    if (c != null) spawned.Add(c);
    return c;
  }

  /// <summary>The Reflection's test: its prefab, its glass and its greatsword, its health and stars against the Deep North's bosses, its shroud, its size, and that it falls.</summary>
  private static IEnumerator MirrorBoss1130Step(Player p) { ErrStart(); acBad = 0;
    yield return ToArena(p);
    var zs = ZNetScene.instance;
    var proto = zs != null ? zs.GetPrefab("PoV_MirrorBoss") : null;
    Ac(PassiveTree.Encounters.Mirror.MirrorBoss.Made && proto != null, "the Reflection's prefab is registered: PoV_MirrorBoss");
    // Every later step reads the prefab, so without it the step reports what it has and ends here.
    if (proto == null) { Line("  mirrorboss1130: " + acBad + " FAIL(s); errors: " + ErrStop()); yield break; }
    var ch = proto.GetComponent<Character>();
    var hum = proto.GetComponent<Humanoid>();
    Ac(ch != null && ch.m_boss && ch.m_defeatSetGlobalKey == "" && ch.m_bossEvent == "" && ch.m_name == L.Id("enc.mirror.boss.name", "The Reflection"),
      string.Format("a boss of its own: bar {0}, no world key, no boss event, name «{1}»", ch?.m_boss, ch != null ? Localization.instance.Localize(ch.m_name) : "-"));
    var drop = proto.GetComponent<CharacterDrop>();
    Ac(drop == null || drop.m_drops.Count == 0, "no donor drops (the mirror pays)");
    // Every material its own glass copy, and none the donor's.
    int glassed = 0, donor = 0;
    foreach (var rend in proto.GetComponentsInChildren<Renderer>(true)) {
      // Particle renderers are left out, so their materials never count as either glass or donor.
      if (rend is ParticleSystemRenderer) continue;
      foreach (var m in rend.sharedMaterials) {
        if (m != null) {
          // Only the "(reflection)" suffix marks a glass copy; any other non-null material counts
          // against the prefab.
          if (m.name.EndsWith("(reflection)")) glassed++; else donor++;
        }
      }
    }
    Ac(glassed > 0 && donor == 0, string.Format("every material is its own glass copy ({0} glassed, {1} of the donor)", glassed, donor));
    Ac(hum != null && hum.m_defaultItems != null && hum.m_defaultItems.Any((i) => i != null && i.name.Contains("greatsword")), "the greatsword attacks stay: " +
      (hum != null ? string.Join(AgComma, hum.m_defaultItems.Where((i) => i != null).Select((i) => i.name).ToArray()) : "-"));
    var spawned = new List<Character>();
    // The facing is flattened onto the ground, so the spawn points stay level even when the player
    // looks up or down.
    Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
    // The cross of up with the flat forward points to the player's right, so +side is right and
    // -side is left.
    Vector3 side = Vector3.Cross(Vector3.up, fwd);
    // The creatures stand in a row 8 units ahead, with the lvl-1 copy 6 to the left and the Herald
    // 6 to the right; the Fader stands further out at 14 ahead and 8 to the right. Every spawn is
    // added to spawned for the final cleanup.
    Character bossLvl1 = Test_Spawn("PoV_MirrorBoss", p.transform.position + fwd * 8f - side * 6f, spawned),        // lvl 1 here
      bossBoss = Test_Spawn("PoV_MirrorBoss", p.transform.position + fwd * 8f, spawned),                             // the same Reflection, the boss ladder;
      fader = Test_Spawn("Fader", p.transform.position + fwd * 14f + side * 8f, spawned),                            // beside the Deep North's Fader,
      herald = Test_Spawn("PoV_HallsBoss7", p.transform.position + fwd * 8f + side * 6f, spawned);                    // and beside the halls' Boss7
    Ac(bossLvl1 != null && bossBoss != null, "two Reflections stand in the arena");
    int level = BiomeLevels.Of(Heightmap.Biome.DeepNorth);
    // The two copies differ only in level: 1 here, and the Deep North's level on the next line.
    // This makes their health ratio a measure of the level scaling alone.
    if (bossLvl1 != null) { PassiveTree.Encounters.Mirror.MirrorBoss.Strengthen(bossLvl1, 1, null); EnemyDifficulty.Ensure(bossLvl1); }
    if (bossBoss  != null) { PassiveTree.Encounters.Mirror.MirrorBoss.Strengthen(bossBoss, level, null); EnemyDifficulty.Ensure(bossBoss); }
    if (fader     != null) { CreatureLevels.Set(fader, level, BiomeLevels.Of(Heightmap.Biome.AshLands), true); EnemyDifficulty.Ensure(fader); }
    if (herald    != null) { CreatureLevels.Set(herald, level, PassiveTree.Encounters.Halls.HallsBosses.NativeOf("PoV_HallsBoss7"), true); EnemyDifficulty.Ensure(herald); }
    yield return W(1f);
    // A creature that failed to spawn reads as 0 health, and each check below requires a value
    // above 0, so a missing creature fails its check.
    float lvl1 = bossLvl1 != null ? bossLvl1.GetMaxHealth() : 0f, big = bossBoss != null ? bossBoss.GetMaxHealth() : 0f, fad = fader != null ? fader.GetMaxHealth() : 0f, herm = herald != null ? herald.GetMaxHealth() : 0f;
    Line(string.Format("  health: Reflection lvl 1 {0:0}, lvl {1} {2:0}; Fader lvl {3} {4:0}; Frostbound Herald lvl {5} {6:0}; factors hp {7:0.##} dmg {8:0.##} (north {9})",
      lvl1, level, big, level, fad, level, herm, PassiveTree.Encounters.Mirror.MirrorBoss.HealthFactor(level), PassiveTree.Encounters.Mirror.MirrorBoss.DamageFactor(level), PassiveTree.Encounters.Mirror.MirrorBoss.North(level)));
    // For example, a lvl-1 maximum of 2,000 means the ladder copy needs more than 20,000 to pass.
    Ac(lvl1 > 0f && big > lvl1 * 10f, "the Reflection grows with the mirror's level on the boss ladder");
    Ac(fad > 0f && big > fad * 1.5f, "at the Deep North's level the Reflection outweighs the Fader there");
    Ac(herm > 0f && big > herm, "and the halls' Frostbound Herald");
    Ac(bossBoss != null && bossBoss.GetLevel() >= 3 && PassiveTree.Encounters.Mirror.MirrorBoss.Is(bossBoss) && CreatureLevels.Of(bossBoss) == level,
      string.Format("stars {0} (3 or more), level {1}", bossBoss != null ? bossBoss.GetLevel() - 1 : -1, bossBoss != null ? CreatureLevels.Of(bossBoss) : -1));
    var body = bossBoss != null ? bossBoss.GetComponent<PassiveTree.Encounters.Mirror.MirrorBoss.Body>() : null;
    // A headless run passes with no shroud meshes, since only the Body component itself is
    // required there.
    Ac(body != null && (Env.Headless || body.Covers > 0), string.Format("the far side's shroud lies over the body ({0} meshes)", body != null ? body.Covers : -1));
    // Its size is the prefab's own, and strengthening does not grow it again.
    Ac(bossBoss != null && proto.transform.localScale.x > 1.05f && bossBoss.transform.localScale.x >= proto.transform.localScale.x - 0.01f && bossBoss.transform.localScale.x <= proto.transform.localScale.x * 1.25f,
      string.Format("its own size: prefab {0:0.###}, standing {1:0.###} (the donor {2:0.###}), not doubled by the fight", proto.transform.localScale.x,
        bossBoss != null ? bossBoss.transform.localScale.x : 0f, zs.GetPrefab("Charred_Melee_Dyrnwyn")?.transform.localScale.x ?? 0f));
    // One blow of ten million damage is struck at each living creature's own position, and
    // creatures already dead are skipped.
    foreach (var c in spawned) if (c != null && !c.IsDead()) { var blow = new HitData() { m_damage = { m_damage = 10000000f }, m_point = c.transform.position }; c.Damage(blow); }
    yield return W(1.5f);
    // A destroyed creature reads as null and counts as fallen, just as a dead one does.
    Ac(spawned.All((c) => c == null || c.IsDead()), "they fall to a blow of the test and leave no ragdoll of the world's boss behind");
    Line("  mirrorboss1130: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
  }
}
