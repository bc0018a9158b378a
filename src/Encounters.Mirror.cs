/*
 * Runs the Mirror-Blighted checks in the game and holds the helpers they lean on.
 * MirrorBlight1205Step is a coroutine that puts down a Blight Mist, stands a mirror in it, crosses
 * the player through, and tests each result with Ac. Its finally block always clears what it
 * spawned. MirrorNetState flattens the player's encounter into key=value text, and MirrorNetFloat
 * reads a single number back out of that text. MirrorBossRoll checks a loot table's event, minimum
 * level and odds against draws, and the remaining helpers reach static fields by reflection, count
 * dropped boar loot and force kills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters.Mirror;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// End-to-end checks of the Mirror-Blighted 120/04/05 encounter, carried out
    /// in the game: a Blight Mist is put down around the player, a jewel formed
    /// in it must come out corrupted with two implicits, a mirror is stood up in
    /// the mist and walked through, the far side must wear the blight look and
    /// its red grade, its creatures must be the mist's kin, a unique jewel
    /// dropped there must be corrupted too, and leaving must bring the usual
    /// look back. Everything it put down is cleared again at the end.
    /// </summary>
    public static partial class SelfTest
    {
        /// <summary>Walks the whole thing once and logs each fact as it goes.</summary>
        private static IEnumerator MirrorBlight1205Step(Player p)
        {
            ErrStart();
            // The closing summary reads acBad as the number of failed checks, so it starts at
            // zero; ErrStart pairs with the ErrStop whose result ends that summary.
            acBad = 0;

            // 1 - into the arena, with every corrupt area nearby cleared first.
            yield return ToArena(p);
            // Clearing the arena and every corrupt zone within 2000 m first keeps older mists from
            // deciding the Inside and Blighted checks below.
            Clear(p);
            ZNetScene scene = ZNetScene.instance;
            ZoneSystem zs = ZoneSystem.instance;
            CorruptZones.Clear(p.transform.position, 2000f);
            yield return W(2f);

            // 2 - a Blight Mist around the player; a second try with the flag
            //     off if the first spawn gives nothing.
            string why;
            // The fallback retries with the flag off only when the first spawn returns null; the
            // logged reason comes from whichever call ran last.
            GameObject go = CorruptZones.Spawn(p.transform.position, 0f, true, out why);
            if (go == null)
                go = CorruptZones.Spawn(p.transform.position, 0f, false, out why);
            yield return W(4f);
            Ac(go != null && CorruptZones.Inside(p.transform.position), "a Blight Mist stands around the player (" + why + ")");

            // 3 - the things from it, and the place the mirror is found at.
            MirrorEncounter rec = null;
            // The look is remembered before anything changes, so step 8 can demand exactly this
            // value once the player is back.
            int lookWas = MirrorLooks.Current;
            try
            {
                // Flattening and normalising the facing places the mirror 8 m ahead on level
                // ground however the camera is tilted.
                Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
                Vector3 at = p.transform.position + fwd * 8f;            // ahead of the player
                float a;
                // When no ground height is found, the spot keeps the player's own height.
                if (zs != null && zs.GetGroundHeight(at, out a))
                    at.y = a;
                Ac(MirrorBlight.Blighted(at), "the mirror's place is inside the mist");

                // A non-unique jewel rolled in the mist, at level 40 in the Meadows.
                {
                    // This takes the first non-unique jewel kind whose prefab is registered; when
                    // there is none, no check is logged at all.
                    Jewels.Kind jk = System.Linq.Enumerable.FirstOrDefault(Jewels.All,
                        k => k.Rarity != ItemRarity.Unique && scene.GetPrefab(k.Id) != null);
                    if (jk != null)
                    {
                        // A fixed seed makes the roll repeat from run to run, and FirstOrDefault
                        // yields null when nothing materialises, which the check then reports as
                        // -1 implicits.
                        ItemDrop.ItemData j = System.Linq.Enumerable.FirstOrDefault(LootDrops.Materialize(
                            new LootDrops.Context { Source = "creature", EventId = "mirrorblight1205-mist", Pos = at, Level = 40, Gate = p, Biome = "Meadows" },
                            new List<LootDrops.Reward> { new LootDrops.Reward { Prefab = scene.GetPrefab(jk.Id), Jewel = true, Rarity = ItemRarity.Rare } },
                            new System.Random(1205)));
                        Ac(j != null && ItemCorruption.Is(j) && ItemCorruption.UniqueImplicits(j).Count == 2,
                            "a jewel born in the mist: corrupted "
                                + (j != null && ItemCorruption.Is(j)) + ", implicits "
                                + (j != null ? ItemCorruption.UniqueImplicits(j).Count : -1));
                    }
                }

                // 4 - the mirror, facing the player, then through it.
                rec = MirrorEncounter.SpawnAt(at, Quaternion.LookRotation(-fwd).eulerAngles.y);
                // The yaw given above belongs to -fwd, so the mirror faces back toward the player
                // it stands in front of.
                Ac(rec != null, "a Looking-Glass stands in the mist");
                // A yield break here still leaves through the finally block, so the mist and the
                // player are still cleared.
                if (rec == null) yield break;
                yield return W(2f);

                // When the nearest glass has no MirrorPassage, the crossing is skipped and the
                // wait below runs out.
                MirrorGlass g = MirrorGlass.Nearest(at);
                MirrorPassage pass = g != null ? g.GetComponent<MirrorPassage>() : null;
                if (pass != null)
                {
                    // Step up to it first, two metres in front of it.
                    p.transform.position = at + fwd * -2f;
                    // Physics has to see the teleported position before Cross runs; otherwise
                    // colliders and triggers still act on the old spot.
                    Physics.SyncTransforms();
                    yield return W(0.5f);
                    pass.Cross(p);
                }
                // Until has an 8-second limit, so the room is tested again afterwards because the
                // wait may have ended on time alone.
                yield return Until(() => MirrorRoom.Active != null, 8f);
                Ac(MirrorRoom.Active != null, "stepped through to the far side");
                if (MirrorRoom.Active == null) yield break;
                yield return W(1f);

                // 5 - the far side's marks: the blight's look and its red grade.
                Ac(MirrorLooks.Current == 6, "the far side wears the blight look ("
                    + MirrorLooks.Current + ", was " + lookWas + ")");
                // Red means tint red beats green by more than 0.3 and fog red is over three times
                // fog blue; a fog of (0.6, _, 0.15) passes since 0.6 > 0.45, while (0.6, _, 0.2)
                // fails on equality.
                Ac(MirrorRoom.Tint.r > MirrorRoom.Tint.g + 0.3f && MirrorRoom.FogColor.r > MirrorRoom.FogColor.b * 3f,
                    "its grade is red: tint " + MirrorRoom.Tint + ", fog " + MirrorRoom.FogColor);

                // 6 - its creatures: the mist's own kind, each red and without
                //     the far side's veil.
                yield return Until(() => Character.GetAllCharacters()
                    .Any(c => c != null && !(c is Player) && MirrorRules.OfMirror(c)), 20f);
                // The extra 3 s after the first creature appears lets the rest spawn before the
                // list is taken.
                yield return W(3f);
                // Only the mirror's own creatures, and not its boss.
                List<Character> mine = Character.GetAllCharacters()
                    .Where(c => c != null && !(c is Player) && MirrorRules.OfMirror(c) && !MirrorBoss.Is(c))
                    .ToList();
                Line("  creatures: " + string.Join(", ", mine.Select(c => Utils.GetPrefabName(c.gameObject)).Distinct().ToArray()));
                // The Count guard keeps an empty list from passing, since All is true on no
                // elements.
                bool mistKin = mine.Count > 0 && mine.All(c => Utils.GetPrefabName(c.gameObject).StartsWith("PT_Runic_"));
                // Inactive children count too, and a creature passes when any shared material name
                // on it ends in "_Blight".
                bool mistBlood = mine.Count > 0 && mine.All(c =>
                    c.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
                     .Any(m => m != null && m.name.EndsWith("_Blight")));
                // This has no Count guard and holds for an empty list, but mistBlood is then
                // false, so the check at 123 still fails. A shroud renderer counts even when it is
                // hidden.
                bool veil = mine.All(c =>
                    !c.GetComponentsInChildren<Renderer>(true).Any(r => r.gameObject.name == "PoV_MirrorShroud"));
                Ac(mistKin, "the creatures are the mist's kin (" + mine.Count + ")");
                Ac(mistBlood && veil, "they wear the mist's red, not the far side's veil (red "
                    + mistBlood + ", no veil " + veil + ")");

                // 7 - kill them, then a unique jewel dropped on the far side:
                //     corrupted, with two implicits.
                foreach (Character c in mine) c.SetHealth(0f);
                {
                    // The unique must have both a registered prefab and a UniqueItems entry;
                    // without one the check is skipped.
                    Jewels.Kind uk = System.Linq.Enumerable.FirstOrDefault(Jewels.All,
                        k => k.Rarity == ItemRarity.Unique
                             && scene.GetPrefab(k.Id) != null
                             && UniqueItems.Find(k.Id) != null);
                    if (uk != null)
                    {
                        ItemDrop.ItemData uj = System.Linq.Enumerable.FirstOrDefault(LootDrops.Materialize(
                            new LootDrops.Context { Source = "mirror", EventId = "mirrorblight1205-room",
                                                    Pos = MirrorRoom.Active.Centre, Level = 40, Gate = p, Biome = "Meadows" },
                            new List<LootDrops.Reward> { new LootDrops.Reward { Prefab = scene.GetPrefab(uk.Id), Unique = true, Jewel = true } },
                            new System.Random(1206)));
                        // -1 marks a drop that produced nothing, so the message tells it apart
                        // from a jewel with the wrong implicit count.
                        int imp = uj != null ? ItemCorruption.UniqueImplicits(uj).Count : -1;
                        Ac(uj != null && ItemCorruption.Is(uj) && imp == 2,
                            "a unique jewel dropped on the far side (" + uk.Id + "): corrupted, implicits " + imp);
                    }
                }

                // 8 - out again; the usual look must come back.
                MirrorRoom.Leave();
                // Leave runs once here; the wait plus a second lets the look settle before it is
                // compared with lookWas.
                yield return Until(() => MirrorRoom.Active == null, 8f);
                yield return W(1f);
                Ac(MirrorLooks.Current == lookWas,
                    "out of the mirror the usual look is back (" + MirrorLooks.Current + ")");
            }
            finally
            {
                // This covers an early exit or a stopped coroutine while the player is still on
                // the far side.
                if (MirrorRoom.Active != null) MirrorRoom.Leave();
                if (rec != null)
                {
                    ZNetView nv = rec.GetComponent<ZNetView>();
                    // Only a valid network view is taken over and destroyed; ownership is claimed
                    // first so the destroy runs as its owner.
                    if (nv != null && nv.IsValid())
                    {
                        nv.ClaimOwnership();
                        scene.Destroy(rec.gameObject);
                    }
                }
                // The clear is centred on where the player stands now, which may not be where the
                // mist was first cleared.
                CorruptZones.Clear(p.transform.position, 2000f);
                Clear(p);
            }

            Line("  mirrorblight1205: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)")
                 + "; errors: " + ErrStop());
        }

        /// <summary>
        /// The state of the player's mirror encounter as space-separated
        /// key=value pairs, or "no mirror" when there is none.
        /// </summary>
        private static string MirrorNetState(Player p)
        {
            // Flags print as 1 or 0 so every value in the text stays a number MirrorNetFloat can
            // parse.
            int B(bool v) { return v ? 1 : 0; }
            MirrorEncounter mine = p != null ? GreatNetRecord(p) : null;
            // A null player and a player without a record both give "no mirror", where
            // MirrorNetFloat then finds no key.
            if (mine == null)
                return "no mirror";
            MirrorGlass gl = mine.OwnGlass;
            MirrorFloat fl = gl != null ? gl.GetComponent<MirrorFloat>() : null;
            // The haze list may hold destroyed entries, so both counts skip nulls.
            int hazes = System.Linq.Enumerable.Count(MirrorHaze.All, h => h != null);
            int hazeGone = System.Linq.Enumerable.Count(MirrorHaze.All, h => h != null && h.Seen);
            // Spikes are searched scene-wide, not under the record, so every spike present is
            // counted.
            List<MirrorBoss.Spike> spikes = UnityEngine.Object
                .FindObjectsByType<MirrorBoss.Spike>(FindObjectsSortMode.None)
                .Where(s => s != null)
                .ToList();
            // Only a living boss counts; bossshown and bossmine are 0 when there is none.
            Character boss = Character.GetAllCharacters().FirstOrDefault(c => c != null && !c.IsDead() && MirrorBoss.Is(c));
            // Floats are written with the invariant culture, so the decimal point is always "."
            // whatever the machine's locale. A missing float prints as -1.0 or -1.00.
            return "room=" + B(MirrorRoom.Flipped) + " far=" + B(MirrorRules.Far(p))
                 + " open=" + (fl != null ? fl.Open : -1).ToString("0.0", CultureInfo.InvariantCulture)
                 + " size=" + (fl != null ? fl.Size : -1).ToString("0.00", CultureInfo.InvariantCulture)
                 + " veil=" + MirrorHaze.Fogged.ToString("0.00", CultureInfo.InvariantCulture)
                 + " hold=" + MirrorHaze.Dread.ToString("0.00", CultureInfo.InvariantCulture)
                 + " hazes=" + hazes + " hazesseen=" + hazeGone + " spikes=" + spikes.Count
                 + " spikesseen=" + spikes.Count(s => s.Seen)
                 + " boss=" + B(boss != null) + " bossshown=" + B(boss != null && boss.gameObject.activeInHierarchy)
                 + " bossmine=" + B(boss != null && boss.m_nview.IsOwner())
                 + " veiled=" + MirrorRules.Veiled
                 + " active=" + B(MirrorRoom.Active != null)
                 + " inside=" + mine.InsideCount
                 + " cleared=" + B(mine.Cleared) + " barred=" + B(mine.Barred(p))
                 + " dead=" + B(p.IsDead());
        }

        private static float MirrorNetFloat(string state, string key)
        {
            // A key matches only with its "=" attached, so key "hazes" skips "hazesseen=3". With
            // "open=0.5 size=1.20" and key "size" the result is 1.2.
            foreach (string part in state.Split(' '))
            {
                float v;
                if (part.StartsWith(key + "=") && float.TryParse(part.Substring(key.Length + 1),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    return v;
            }
            // -9 means the key is absent or its value did not parse, which is distinct from the -1
            // that MirrorNetState writes for a missing glass.
            return -9f;
        }

        /// <summary>
        /// The table's answer at the boss event, against the chance counted off
        /// the table itself, and against its behaviour elsewhere: a creature
        /// inside, a boss outside or a boss below the minimum level draws nothing.
        /// </summary>
        private static void MirrorBossRoll(string id, int seed, Action<bool, string> ac)
        {
            // The table is the one holding an entry for the item; either may be null, and the first
            // two checks still log before the early return.
            LootCatalog.TableDef t = LootCatalog.Tables.Find(x => x.Entries.Exists(y => y.Id == id));
            LootCatalog.EntryDef e = t != null ? t.Entries.Find(x => x.Id == id) : null;
            ac(t != null && t.Events.Length == 1 && t.Events[0] == "mirror-boss",
                "the table rolls only at a boss killed behind the glass: ["
                + (t != null ? string.Join(",", t.Events) : "") + "]");
            UniqueGear.Def bd = UniqueGear.Find(id);
            // -1 stands for an item with no unique definition, which no entry's minimum level
            // equals.
            int bc = bd != null ? CraftLevel.OfPrefab(bd.Donor) : -1;
            ac(e != null && e.MinLevel == bc, "its minimum level is its base's (" + (bd != null ? bd.Donor : null) + " " + bc + "): " + (e != null ? (int?)e.MinLevel : null));
            if (t == null || e == null) return;

            // The chance is the table's chance times this entry's share of the weight: chance 0.5,
            // weight 2 of 10 gives 0.1.
            float chance = t.Chance * e.Weight / t.Entries.Sum(x => x.Weight);
            int bl = Mathf.Max(e.MinLevel, 1);
            // At 0.1 the 4000 draws expect 400 hits, and the check accepts 241 to 559 (0.6 to 1.4
            // times). bl is at least 1, so bl - 1 may be 0.
            int inside = Draws("PoV_MirrorBoss", bl, true, 4000);
            int outsideC = Draws("Greydwarf", bl, true, 400);
            int outsideB = Draws("Eikthyr", bl, false, 400);
            int underC = Draws("Eikthyr", bl - 1, true, 400);
            ac(chance > 0f && inside > 4000f * chance * 0.6f && inside < 4000f * chance * 1.4f,
                "the Reflection at level " + bl + ": " + inside + " in " + 4000 + ", the table's " + (chance * 100f).ToString("0.##") + "% a boss");
            ac(outsideC == 0 && outsideB == 0 && underC == 0,
                "a creature inside " + outsideC + ", a boss outside " + outsideB
                + ", a boss of level " + (bl - 1) + " inside " + underC + " (expected 0, 0, 0)");

            // The far side's other events never give it, not even at level 250.
            System.Random r = new System.Random(seed);
            int hit = 0, hit2 = 0;
            LootDrops.Context cx = new LootDrops.Context { Level = 250, Source = "mirror", Creature = "Greydwarf" };
            // One Random, seeded from the table, feeds all 4000 event rolls. Any reward marked
            // Unique counts, not just this item.
            for (int i = 0; i < 2000; i++)
            {
                hit += LootDrops.EventRewards("mirror-kill", cx, r).Count(x => x.Unique);
                hit2 += LootDrops.EventRewards("mirror-reflection", cx, r).Count(x => x.Unique);
            }
            ac(hit == 0 && hit2 == 0, "the far side's other events give none of it: mirror-kill "
                + hit + ", mirror-reflection " + hit2);

            // n simulated boss kills, counting drops of the item; kill i of this seed is
            // i + seed * 100000, so runs of different seeds do not overlap.
            int Draws(string creature, int level, bool inside, int n)
            {
                int count = 0;
                List<ItemDrop.ItemData> drops = new List<ItemDrop.ItemData>();
                for (int i = 0; i < n; i++)
                {
                    drops.Clear();
                    MirrorShard.BossUniques(BossKill(creature, level, i + seed * 100000), drops, inside);
                    count += drops.Count(x => x.m_dropPrefab != null && x.m_dropPrefab.name == id);
                }
                return count;
            }
        }

        private static bool FbAuto
        {
            get
            {
                // A missing field or a value that is not a bool reads as false, and a set with no
                // field does nothing.
                object o = FbAutoField != null ? FbAutoField.GetValue(null) : null;
                return o is bool && (bool)o;
            }
            set { if (FbAutoField != null) FbAutoField.SetValue(null, value); }
        }

        private static uint FbVert
        {
            get
            {
                object o = FbVertField != null ? FbVertField.GetValue(null) : null;
                // A missing field or a value of another type reads as 0.
                return o is uint ? (uint)o : 0u;
            }
            set { if (FbVertField != null) FbVertField.SetValue(null, value); }
        }

        /// <summary>Dropped boar loot near a point.</summary>
        private static int VanillaNear(Vector3 at, float r)
        {
            // A drop counts only when its prefab name is in BoarLoot and it lies strictly within r
            // metres of the point.
            return ItemDrop.s_instances.Count(d =>
                d != null && d.m_itemData != null && d.m_itemData.m_dropPrefab != null
                && BoarLoot.Contains(d.m_itemData.m_dropPrefab.name) && Vector3.Distance(d.transform.position, at) < r);
        }

        private static void Slay(Character c, Player p)
        {
            if (c == null || c.IsDead()) return;
            // Health drops to 1 before the hit, so the huge damage kills whatever resistances
            // remove from it.
            c.SetHealth(1f);
            HitData hit = new HitData { m_point = c.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_damage = 10000000f;
            // Setting the player as attacker with a PlayerHit type makes the death register as the
            // player's kill.
            hit.SetAttacker(p);
            c.Damage(hit);
        }
    }
}
