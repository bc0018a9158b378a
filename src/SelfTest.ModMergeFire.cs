/*
 * Runs the fire, poison, stone, bounce and arc fusions against the live player as a Unity
 * coroutine and records each outcome with Check. It spawns fused Greydwarfs and a ranged Draugr at
 * offsets from the player's starting position, and moves, hurts or kills them. Before and after
 * each action it reads the static counters on RarityMods4.Fire, RarityMods3 and GroundTelegraph,
 * and compares the differences with values from Tunables and ModifierTuning. The sections depend
 * on their order: Rotten pools are destroyed, Blightwalker clouds are waited out, and each burn
 * runs its time before the next section counts zones. Every spawned object is tracked in made and
 * destroyed at the end, and the closing lines report bad and the ErrStop result.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        // --- fire and poison fusions -------------------------------------------
        private static IEnumerator ModMergeFireStep(Player p)
        {
            // ErrStart pairs with the ErrStop in the last summary line. bad is reset here so that
            // the count printed at the end covers only what this step records.
            ErrStart();
            bad = 0;
            // Every spawned mob's GameObject goes into this list, so the closing loop can destroy
            // whatever is still valid, including mobs whose section stopped early.
            var made = new List<GameObject>();
            // God mode is switched off because several checks need the player to take real hits
            // (zone bites, stone strikes, the shock). Health is raised to 50000 so that those hits
            // cannot end the run.
            Clear(p); p.SetGodMode(false); p.SetMaxHealth(50000f, false);
            p.SetHealth(50000f);
            yield return null;

            // The facing is flattened to the ground plane before normalizing, so spawn offsets
            // stay level. A forward of (0.6, -0.8, 0) becomes (1, 0, 0). Cross(up, aim) then gives
            // the horizontal right-angle direction: for aim (0, 0, 1) it gives side (1, 0, 0).
            Vector3 aim = p.transform.forward; aim.y = 0; aim.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, aim);
            Vector3 home = p.transform.position;
            // These are indices into Fire.Heard, the per-kind broadcast counters. Each one picks
            // the counter for stones, arcs, pools, aim glows or bounces, and each section compares
            // that counter's rise with its own count.
            int stoneNote = 1, arcNote = 2, poolNote = 3, aimNote = 4, bounceNote = 5;
            // This is the base time any thrown stone needs before it lands. Later waits add 0.12 s
            // per stone plus slack. For example, with a flight of 1.5 s and 5 stones, the wait is
            // 1.5 + 0.6 + ArenaBumpsMax.
            float flight = Mathf.Max(Tunables.Of("stones.flight"), Tunables.Of("stones.warn"));

            // Each of the seven fusions must resolve to a recipe that is built and whose Hint
            // contains no '{', which would be a format placeholder left unfilled.
            foreach (RarityFusion.Fuse fuse in new[] {
                RarityFusion.Fuse.Cinderburst, RarityFusion.Fuse.Volcanic, RarityFusion.Fuse.Pyreheart,
                RarityFusion.Fuse.Plaguebearer, RarityFusion.Fuse.Blightwalker, RarityFusion.Fuse.Barrage,
                RarityFusion.Fuse.Arcing })
            {
                var recipe = RarityFusion.Of(fuse);
                // A null recipe is tested first, so the Built and Hint reads are skipped for it
                // rather than throwing.
                Check(recipe != null && recipe.Built && !recipe.Hint.Contains("{"),
                    fuse + ": built, the text has no raw placeholder");
            }
            // The hint must contain the stone range formatted as whole numbers joined by a dash. A
            // min of 3 and a max of 6 must appear as "3-6".
            string cinderHint = RarityFusion.Of(RarityFusion.Fuse.Cinderburst).Hint;
            Check(cinderHint.Contains(Tunables.Of("cinderburst.stones.min").ToString("0") + "-" +
                    Tunables.Of("cinderburst.stones.max").ToString("0")),
                "Cinderburst's text carries its stones: " + Tunables.Of("cinderburst.stones.min") + "-" +
                Tunables.Of("cinderburst.stones.max"));
            Check(RarityFusion.Of(RarityFusion.Fuse.Pyreheart).Hint.Contains(Tunables.Of("pyreheart.stones").ToString("0")),
                "Pyreheart's text carries its most stones: " + Tunables.Of("pyreheart.stones"));

            // --- Plaguebearer: a trail of pools ---------------------------------
            Vector3 plagueStart = home + side * 8f - aim * 10f;
            // The Plaguebearer starts 8 m to the side and 10 m behind the player, so the 32 m
            // trail it is moved along passes beside him rather than through him.
            Character plague = Fused(made, "Greydwarf", plagueStart, RarityFusion.Fuse.Plaguebearer);
            if (plague != null)
            {
                yield return W(0.7f);
                // Both mod bits must be set. The mask test (On & both) == both fails if only one
                // of Venomous or Rotten is on.
                var both = RarityMods.Mod.Venomous | RarityMods.Mod.Rotten;
                Check(RarityFusion.Has(plague, RarityFusion.Fuse.Plaguebearer) && (RarityMods.On(plague) & both) == both,
                    "Plaguebearer worn, both parts on: " + RarityMods.On(plague));
                // These are snapshots taken before the walk. Every later check uses the difference
                // from them, so pools left by earlier runs do not count.
                int pools0 = RarityMods4.Fire.PoolsLeft;
                int poolNotes0 = RarityMods4.Fire.Heard[poolNote];
                int painted0 = RarityMods4.Fire.Painted;
                int mostZones = 0;
                int poolCap = Mathf.RoundToInt(Tunables.Of("plaguebearer.pools"));
                // The mob is placed 16 times, 2 m further each time, for 32 m in all. The peak of
                // Fire.Zones is sampled after every placement, so the cap is checked while the
                // pools exist and not only at the end.
                for (int step = 1; step <= 16; step++)
                {
                    RcPut(plague, plagueStart + aim * (2f * step));
                    yield return W(ArenaBumpsMax);
                    mostZones = Mathf.Max(mostZones, RarityMods4.Fire.Zones);
                }
                // The pool count must be at least 3 and at most the rounded cap. The two checks
                // that follow require exactly one broadcast note and one painted puddle per pool.
                int pools = RarityMods4.Fire.PoolsLeft - pools0;
                Check(pools >= 3 && pools <= poolCap,
                    "it left " + pools + " pools along 32 m of trail (a pool every " + Tunables.Of("plaguebearer.step") +
                    " m, no more than " + poolCap + " alive)");
                Check(mostZones <= poolCap, "never more than " + poolCap + " of its pools alive at once: " + mostZones);
                Check(RarityMods4.Fire.Heard[poolNote] - poolNotes0 == pools,
                    "every pool was announced to everybody: " + (RarityMods4.Fire.Heard[poolNote] - poolNotes0));
                Check(RarityMods4.Fire.Painted - painted0 == pools,
                    "and each is painted as a puddle: " + (RarityMods4.Fire.Painted - painted0));
                // The last painted patch is captured before the yield, so the renderer lookup
                // below targets this Plaguebearer's final pool.
                GroundPatch patch = RarityMods4.Fire.LastPainted;
                yield return W(ArenaBumpsMax);
                // Without a patch the lookup is skipped and drawn stays null, which fails the
                // check instead of throwing.
                GroundPatchRenderer drawn = patch != null ? GroundPatchRenderer.Living.FirstOrDefault(r => DrawsPatch(r, patch)) : null;
                // The radius must match plaguebearer.reach within 0.01 m, and the renderer must
                // have at least one emitter.
                Check(patch != null && drawn != null && drawn.Emitters > 0 &&
                      Mathf.Abs(patch.Radius - Tunables.Of("plaguebearer.reach")) < 0.01f,
                    "the puddle is drawn by the ground renderer: radius " + (patch != null ? patch.Radius.ToString("0.0") : "-") +
                    " m, " + (drawn != null ? drawn.Emitters : 0) + " particle layers (bubbles, ripples, haze)");
                // The patch must be absent from GroundEffects.All. The puddle is visual only, and
                // its damage comes from the separate zone checked through ZoneBites.
                Check(patch != null && !GroundEffects.All.Contains(patch), "it is a picture: the ground engine does not know it");
                // A zone telegraph must sit within 0.5 m of the last pool, with Dim at 0.6 (within
                // 0.01).
                Check(GroundTelegraph.All.Any(t => t != null && t.IsZone &&
                        Dist(t.transform.position, RarityMods4.Fire.LastPool) < 0.5f && Mathf.Abs(t.Dim - 0.6f) < 0.01f),
                    "the danger circle stays as its rim, dimmed");
                // The player is moved onto the last pool, and ZoneBites must rise within the wait.
                // The poison status is only printed in the message, not required.
                int bites0 = RarityMods4.Fire.ZoneBites;
                RcPut(p, RarityMods4.Fire.LastPool);
                yield return W(1.6f);
                Check(RarityMods4.Fire.ZoneBites > bites0,
                    "standing in the last pool bites: " + (RarityMods4.Fire.ZoneBites - bites0) + " (poisoned: " +
                    p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison) + ")");
                Refresh(p);
                Kill(plague);
                yield return W(ArenaBumpsMax);
            }

            // --- Blightwalker: a cloud that settles into pools ------------------
            Vector3 blightStart = home - side * 8f - aim * 10f;
            // The Blightwalker mirrors the Plaguebearer on the opposite side, also 10 m behind the
            // player.
            Character blight = Fused(made, "Greydwarf", blightStart, RarityFusion.Fuse.Blightwalker);
            if (blight != null)
            {
                yield return W(0.7f);
                // Blightwalker must be worn without Plaguebearer, so the pools counted below come
                // from the cloud and not from a trail.
                Check(RarityFusion.Has(blight, RarityFusion.Fuse.Blightwalker) && !RarityFusion.Has(blight, RarityFusion.Fuse.Plaguebearer),
                    "Blightwalker worn: " + RarityMods.On(blight));
                int pools0 = RarityMods4.Fire.PoolsLeft;
                // The walk here is 8 placements of 2 m, or 16 m, half the Plaguebearer trail. The
                // pool count must therefore fall between 2 and the blightwalker.pools cap.
                for (int step = 1; step <= 8; step++)
                {
                    RcPut(blight, blightStart + aim * (2f * step));
                    yield return W(ArenaBumpsMax);
                }
                int settled = RarityMods4.Fire.PoolsLeft - pools0;
                Check(settled >= 2 && settled <= Mathf.RoundToInt(Tunables.Of("blightwalker.pools")),
                    "where it walked, its cloud settled into " + settled + " pools");
                // The settled pool's radius must equal blightwalker.reach, which is distinct from
                // the plaguebearer.reach checked earlier.
                Check(RarityMods4.Fire.LastPainted != null &&
                      Mathf.Abs(RarityMods4.Fire.LastPainted.Radius - Tunables.Of("blightwalker.reach")) < 0.01f,
                    "a settled pool has its own size: " +
                    (RarityMods4.Fire.LastPainted != null ? RarityMods4.Fire.LastPainted.Radius.ToString("0.0") : "-") + " m");
                // These snapshots are taken just before the kill. The death must add exactly one
                // painting with radius RarityMods2.PoolReach while Fire.Zones stays unchanged, so
                // that pool is not one of Fire's zones.
                int painted0 = RarityMods4.Fire.Painted;
                int zones0 = RarityMods4.Fire.Zones;
                TgKill(blight, p);
                yield return W(0.6f);
                Check(RarityMods4.Fire.Painted == painted0 + 1 && RarityMods4.Fire.LastPainted != null &&
                      Mathf.Abs(RarityMods4.Fire.LastPainted.Radius - RarityMods2.PoolReach) < 0.01f,
                    "Rotten's own pool at its death is a puddle too: radius " +
                    (RarityMods4.Fire.LastPainted != null ? RarityMods4.Fire.LastPainted.Radius.ToString("0.0") : "-") +
                    " m (reach " + RarityMods2.PoolReach + ")");
                // Exactly one RarityMods2.Pool may exist in the scene, namely the one this death
                // created.
                Check(RarityMods4.Fire.Zones == zones0 &&
                      Object.FindObjectsByType<RarityMods2.Pool>(FindObjectsSortMode.None).Length == 1,
                    "and bites as it always did: Rotten's own pool object, no zone of ours");
                yield return W(ArenaBumpsMax);
            }
            // All Rotten pools are removed here. Unity's Destroy takes effect at the end of the
            // frame, not on this line.
            foreach (var pool in Object.FindObjectsByType<RarityMods2.Pool>(FindObjectsSortMode.None))
                Object.Destroy(pool.gameObject);
            // The loop just before the Pyreheart section yields until this deadline. By then the
            // Blightwalker clouds' lifetime plus one second has passed, before the zone counts
            // there are read.
            float cloudsGone = Time.time + Tunables.Of("blightwalker.life") + 1f;

            // --- Cinderburst: burning stones from the death burst ---------------
            Vector3 cinderAt = home + aim * GbClear;
            // The Cinderburst mob is placed GbClear metres straight ahead of the player.
            Character cinder = Fused(made, "Greydwarf", cinderAt, RarityFusion.Fuse.Cinderburst);
            if (cinder != null)
            {
                yield return W(0.5f);
                // cinderAt is re-read from the spawned mob because the spawn may not land exactly
                // on the requested point. The throw-reach checks are measured from it.
                cinderAt = cinder.transform.position;
                int thrown0 = RarityMods4.Fire.Thrown;
                int heard0 = RarityMods4.Fire.Heard[stoneNote];
                int pictures0 = RarityMods4.Fire.Pictures;
                int landed0 = RarityMods4.Fire.Landed;
                // The count of live telegraphs is snapshotted, so the warnings this burst adds can
                // be counted.
                int warnings0 = GroundTelegraph.Living;
                TgKill(cinder, p);
                yield return W(0.2f);
                // 0.2 s after the kill, the burst element must be Fire and no stone may have been
                // thrown yet. Stones are only expected after BlastDelay.
                Check(RarityMods2.LastCarved == RarityMods2.Element.Fire, "the death burst is fire: " + RarityMods2.LastCarved);
                Check(RarityMods4.Fire.Thrown == thrown0, "no stone before the burst goes off");
                yield return W(RarityMods2.BlastDelay + 0.15f);
                // The number of stones thrown must lie within cinderburst.stones.min..max and
                // equal LastAsked, the count the thrower was asked for.
                int burst = RarityMods4.Fire.Thrown - thrown0;
                Check(burst >= Tunables.Of("cinderburst.stones.min") && burst <= Tunables.Of("cinderburst.stones.max") &&
                      burst == RarityMods4.Fire.LastAsked,
                    "the burst threw " + burst + " stones (asked " + RarityMods4.Fire.LastAsked + ")");
                Check(RarityMods4.Fire.Heard[stoneNote] - heard0 == burst && RarityMods4.Fire.Flying.Count == burst,
                    "each announced to everybody and in the air here: " + RarityMods4.Fire.Flying.Count);
                // The landing spots are copied now, because the air-cap throws below replace
                // LastSpots.
                List<Vector3> spots = RarityMods4.Fire.LastSpots.ToList();
                Check(spots.Count == burst && spots.All(v => InThrowReach(cinderAt, v)),
                    "the landing spots lie " + string.Join(AgComma, spots.Select(v => ThrowReachText(cinderAt, v))) + " m away");
                // Every stone's flight time must be at least stones.warn, with a tolerance of 0.01
                // s. There must also be at least one new telegraph per stone.
                Check(RarityMods4.Fire.Flying.All(s => s.Flight >= Tunables.Of("stones.warn") - 0.01f) &&
                      GroundTelegraph.Living - warnings0 >= burst,
                    "every spot burns on the ground for the whole flight (" +
                    (RarityMods4.Fire.Flying.Count > 0 ? RarityMods4.Fire.Flying.Min(s => s.Flight).ToString("0.00") : "-") +
                    " s at least): " + (GroundTelegraph.Living - warnings0) + " warnings");
                RarityMods4.Fire.Stone stone = RarityMods4.Fire.Flying.FirstOrDefault();
                // The stone's height at mid-flight must exceed the higher of its two ends by more
                // than 1 m. With From.y 30, To.y 31 and At(0.5).y 33, the margin is 2 m and the
                // check passes.
                Check(stone != null && stone.At(0.5f).y - Mathf.Max(stone.From.y, stone.To.y) > 1f,
                    "a stone flies up and falls in an arc: " +
                    (stone == null ? "-" : (stone.At(0.5f).y - Mathf.Max(stone.From.y, stone.To.y)).ToString("0.0")) + " m over its ends");
                yield return W(0.4f);
                // After 0.4 s, one picture per stone must exist, and no picture may hold a
                // Projectile or a Collider, inactive children included.
                Check(RarityMods4.Fire.Pictures - pictures0 == burst && RarityMods4.Fire.Flying.All(s =>
                        s.Pic != null && s.Pic.GetComponentsInChildren<Projectile>(true).Length == 0 &&
                        s.Pic.GetComponentsInChildren<Collider>(true).Length == 0),
                    "every stone is a picture in the air - no Projectile, no collider: " + (RarityMods4.Fire.Pictures - pictures0) +
                    " (" + (stone != null && stone.Pic != null ? stone.Pic.name : AgNone) + ")");
                Check(stone != null && stone.Pic != null && stone.Pic.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled),
                    "with something to see: " +
                    (stone != null && stone.Pic != null ? stone.Pic.GetComponentsInChildren<Renderer>(true).Length : 0) + " renderers");
                int struck0 = RarityMods4.Fire.StoneStruck;
                // LastBlowPower is zeroed, so a positive value after the wait must come from a
                // stone of this burst.
                RarityMods3.LastBlowPower = 0f;
                // The player is moved onto the last landing spot. The wait is flight plus 0.12 s
                // per stone plus slack, so with 4 stones it is flight + 0.48 + ArenaBumpsMax.
                if (spots.Count > 0) RcPut(p, spots[spots.Count - 1]);
                yield return W(flight + burst * 0.12f + ArenaBumpsMax);
                Check(RarityMods4.Fire.StoneStruck - struck0 >= 1 && RarityMods3.LastBlowPower > 0f,
                    "standing on a marked spot the player is struck by its stone (" + (RarityMods4.Fire.StoneStruck - struck0) +
                    " of " + burst + " struck; the rest burst on empty ground)");
                // Once everything has landed, Flying must be empty and Landed must have risen by
                // exactly the burst count.
                Check(RarityMods4.Fire.Flying.Count == 0 && RarityMods4.Fire.Landed - landed0 == burst,
                    "all " + (RarityMods4.Fire.Landed - landed0) + " landed and are gone from the air");
                Refresh(p);
            }

            // --- the cap on stones in the air -----------------------------------
            int airCap = Mathf.RoundToInt(Tunables.Of("stones.air"));
            // The air cap is rounded from stones.air.
            var noDamage = default(HitData.DamageTypes);
            var nobody = RarityMods2.Side.Of(null);
            // Three throws of six are requested back to back, with no damage and a side from
            // Of(null). Each return value is the number of stones that actually flew. With a cap
            // of 12 the result must be 6 + 6 + 0, because the third throw has to get none.
            int first = RarityMods4.Fire.Throw(cinderAt, 6, noDamage, nobody, false, 0f, 0f);
            int second = RarityMods4.Fire.Throw(cinderAt, 6, noDamage, nobody, false, 0f, 0f);
            int third = RarityMods4.Fire.Throw(cinderAt, 6, noDamage, nobody, false, 0f, 0f);
            Check(first + second + third <= airCap && third == 0 && RarityMods4.Fire.Flying.Count <= airCap,
                "three throws of six at once: " + first + " + " + second + " + " + third + " flew, " +
                RarityMods4.Fire.Flying.Count + " in the air (cap " + airCap + ")");
            // The wait is sized for six stones: flight + 0.72 s + 0.4 s.
            yield return W(flight + 6 * 0.12f + 0.4f);
            Check(RarityMods4.Fire.Flying.Count == 0, "and they all land");

            // --- Volcanic: the magma shell --------------------------------------
            Character volcanic = Fused(made, "Greydwarf", home + aim * GbClear + side * 3f, RarityFusion.Fuse.Volcanic);
            // The Volcanic mob stands GbClear ahead and 3 m to the side, clear of the spot where
            // the Cinderburst died.
            if (volcanic != null)
            {
                yield return W(0.5f);
                ZDO zdo = volcanic.m_nview.GetZDO();
                // This ZDO int key is hashed the same way in both magma sections. The checks
                // expect 1 while the shell stands, 2 once it is filled, and 3 after the burst.
                int magma = "pt.m3.magma".GetStableHashCode();
                Check(RarityFusion.Has(volcanic, RarityFusion.Fuse.Volcanic) && zdo.GetInt(magma, 0) == 1,
                    "Volcanic worn, the shell stands");
                int thrown0 = RarityMods4.Fire.Thrown;
                int warnings0 = GroundTelegraph.Living;
                // The damage is max health × MagmaFill × ArenaFlat. A mob with 100 max health, a
                // MagmaFill of 0.3 and an ArenaFlat of 1 takes 30.
                Hurt(volcanic, volcanic.GetMaxHealth() * ModifierTuning.MagmaFill.Value * ArenaFlat);
                yield return W(ArenaBumpsMax);
                // When the shell is full, the state must be 2 and new telegraphs must appear, but
                // no stone may be thrown until MagmaFuse has passed.
                Check(zdo.GetInt(magma, 0) == 2 && GroundTelegraph.Living > warnings0 && RarityMods4.Fire.Thrown == thrown0,
                    "full: the magma swells and glows before the burst, no stone yet");
                yield return W(ModifierTuning.MagmaFuse.Value + ArenaBumpsMax);
                int shellStones = RarityMods4.Fire.Thrown - thrown0;
                // After the fuse, the state must be 3 and the stone count must equal the rounded
                // volcanic.stones.
                Check(zdo.GetInt(magma, 0) == 3 && shellStones == Mathf.RoundToInt(Tunables.Of("volcanic.stones")),
                    "the burst of the shell threw " + shellStones + " burning stones");
                // Each shell stone must carry a warning and a Burn of zero or less, unlike
                // Pyreheart stones, which carry pyreheart.burn.
                Check(RarityMods4.Fire.Flying.Count == shellStones && RarityMods4.Fire.Flying.All(s => s.Warn != null && s.Burn <= 0f),
                    "their landing spots are marked: " + RarityMods4.Fire.Flying.Count(s => s.Warn != null));
                yield return W(flight + shellStones * 0.12f + ArenaBumpsMax);
                Kill(volcanic);
                yield return W(ArenaBumpsMax);
            }
            while (Time.time < cloudsGone) yield return W(0.2f);

            // --- Pyreheart: the magma keeps count -------------------------------
            Vector3 pyreAt = home + aim * GbClear - side * 3f;
            // The Pyreheart mob mirrors the Volcanic one, 3 m to the other side. The same spot is
            // reused for the full-magma Pyreheart below.
            Character pyre = Fused(made, "Greydwarf", pyreAt, RarityFusion.Fuse.Pyreheart);
            if (pyre != null)
            {
                yield return W(0.5f);
                ZDO zdo = pyre.m_nview.GetZDO();
                int magma = "pt.m3.magma".GetStableHashCode();
                var parts = RarityMods.Mod.Burning | RarityMods.Mod.Blast | RarityMods.Mod.Magmatic;
                // The Pyreheart must also count as Cinderburst but not as Volcanic, and Burning,
                // Blast and Magmatic must all be on.
                Check(RarityFusion.Has(pyre, RarityFusion.Fuse.Pyreheart) && RarityFusion.Has(pyre, RarityFusion.Fuse.Cinderburst) &&
                      !RarityFusion.Has(pyre, RarityFusion.Fuse.Volcanic) && (RarityMods.On(pyre) & parts) == parts,
                    "Pyreheart worn: Cinderburst whole inside it, all three parts on");
                // The stored swallow value under PyreKey and the computed Heat must both start at
                // zero or below.
                Check(zdo.GetFloat(RarityMods4.Fire.PyreKey, 0f) <= 0f && RarityMods4.Fire.Heat(pyre) <= 0f, "its magma starts empty");
                // The mob takes 40% of its max health. The stored value must then lie above
                // ArenaBumpsMax and below 0.45, and the shell must still be in state 1.
                Hurt(pyre, pyre.GetMaxHealth() * 0.4f);
                yield return W(0.8f);
                float swallowed = zdo.GetFloat(RarityMods4.Fire.PyreKey, 0f);
                float heat = RarityMods4.Fire.Heat(pyre);
                Check(swallowed > ArenaBumpsMax && swallowed < 0.45f && zdo.GetInt(magma, 0) == 1,
                    "the magma keeps count of what it swallowed: " + swallowed.ToString("0.00") + " of its health (heat " +
                    heat.ToString("0.00") + ")");
                // The magma glow must show a Bright above ArenaBumpsMax with Warns set, and the
                // ember aura must report a Heat above 0.4.
                var bubble = pyre.GetComponentInChildren<RarityMods3.Bubble>();
                var aura = pyre.GetComponentInChildren<RarityMods4.Fire.PyreAura>();
                Check(bubble != null && bubble.Bright > ArenaBumpsMax && bubble.Warns,
                    "a fuller magma glows brighter: +" + (bubble != null ? (bubble.Bright * 100f).ToString("0") : "-") +
                    "% over the common brightness");
                Check(aura != null && aura.Heat > 0.4f, "and embers rise off it: " + (aura != null ? aura.Heat.ToString("0.00") : "no aura"));
                // Another 25% brings the damage to 65% and bursts the shell. After the fuse, the
                // stored value must fall below 60% of its earlier reading: 0.40 swallowed must
                // become less than 0.24.
                Hurt(pyre, pyre.GetMaxHealth() * 0.25f);
                yield return W(ModifierTuning.MagmaFuse.Value + 0.6f);
                float spilled = zdo.GetFloat(RarityMods4.Fire.PyreKey, 0f);
                Check(zdo.GetInt(magma, 0) == 3 && spilled < swallowed * 0.6f,
                    "a burst of the shell spills the count: " + spilled.ToString("0.00"));
                int thrown0 = RarityMods4.Fire.Thrown;
                // Killed after the spill, the mob's LastHeat must be under 0.5. Its stone count
                // must be at least cinderburst.stones.min and below pyreheart.stones.
                TgKill(pyre, p);
                yield return W(RarityMods2.BlastDelay + 0.35f);
                int few = RarityMods4.Fire.Thrown - thrown0;
                Check(RarityMods4.Fire.LastHeat < 0.5f && few >= Tunables.Of("cinderburst.stones.min") && few < Tunables.Of("pyreheart.stones"),
                    "killed after the spill it throws few stones: " + few + " (heat " + RarityMods4.Fire.LastHeat.ToString("0.00") + ")");
                yield return W(flight + few * 0.12f + ArenaBumpsMax);
                // After the stones land, the code also waits out pyreheart.burn plus ArenaFlat, so
                // this kill's burning ground has run its time before the next Pyreheart's zone
                // deltas are taken.
                yield return W(Tunables.Of("pyreheart.burn") + ArenaFlat);
            }

            // A second Pyreheart has its stored value preset to 1.5 × pyreheart.full (0.75 when
            // full is 0.5), so its death must report a LastHeat of at least 1.
            Character fullPyre = Fused(made, "Greydwarf", pyreAt, RarityFusion.Fuse.Pyreheart);
            if (fullPyre != null)
            {
                yield return W(0.5f);
                fullPyre.m_nview.GetZDO().Set(RarityMods4.Fire.PyreKey, Tunables.Of("pyreheart.full") * 1.5f);
                fullPyre.SetHealth(1f);
                int thrown0 = RarityMods4.Fire.Thrown;
                int painted0 = RarityMods4.Fire.Painted;
                int zones0 = RarityMods4.Fire.Zones;
                TgKill(fullPyre, p);
                yield return W(RarityMods2.BlastDelay + 0.35f);
                int most = RarityMods4.Fire.Thrown - thrown0;
                // The stone count must equal the rounded pyreheart.stones, and every stone's Burn
                // must equal pyreheart.burn.
                Check(RarityMods4.Fire.LastHeat >= 1f && most == Mathf.RoundToInt(Tunables.Of("pyreheart.stones")),
                    "killed with full magma it throws the most: " + most + " (heat " + RarityMods4.Fire.LastHeat.ToString("0.00") + ")");
                Check(RarityMods4.Fire.Flying.Count == most &&
                      RarityMods4.Fire.Flying.All(s => Mathf.Abs(s.Burn - Tunables.Of("pyreheart.burn")) < 0.01f),
                    "every stone carries " + Tunables.Of("pyreheart.burn") + " s of burning ground");
                // The first landing spot is kept for the stand-on test. If no spot was recorded,
                // the spawn point is used instead.
                Vector3 burnSpot = RarityMods4.Fire.LastSpots.Count > 0 ? RarityMods4.Fire.LastSpots[0] : pyreAt;
                yield return W(flight + most * 0.12f + 0.4f);
                // Each landed stone must paint one patch and open one zone, so both deltas must
                // equal the stone count.
                Check(RarityMods4.Fire.Painted - painted0 == most && RarityMods4.Fire.Zones - zones0 == most,
                    "the ground burns where they landed: " + (RarityMods4.Fire.Painted - painted0) + " painted, " +
                    (RarityMods4.Fire.Zones - zones0) + " burning");
                GroundPatch burn = RarityMods4.Fire.LastPainted;
                yield return W(0.2f);
                // The last patch must have a default Dominant value and a living renderer that
                // draws it.
                Check(burn != null && burn.Dominant == default && GroundPatchRenderer.Living.Any(r => DrawsPatch(r, burn)),
                    "drawn as burning ground (flames, embers, smoke)");
                // The player is moved onto the first landing spot, and ZoneBites must rise. The
                // burning status is only printed in the message.
                int bites0 = RarityMods4.Fire.ZoneBites;
                RcPut(p, burnSpot);
                yield return W(1.6f);
                Check(RarityMods4.Fire.ZoneBites > bites0,
                    "standing on it burns: " + (RarityMods4.Fire.ZoneBites - bites0) + " (burning: " +
                    p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning) + ")");
                Refresh(p);
                yield return W(Tunables.Of("pyreheart.burn"));
                // After pyreheart.burn, no zone of any kind may remain. This also confirms that
                // the earlier pools and burns are gone.
                Check(RarityMods4.Fire.Zones == 0, "and it goes out: " + RarityMods4.Fire.Zones + " zones left");
            }

            // The list is copied with ToArray before iterating. Entries already destroyed compare
            // equal to null in Unity and are skipped, and only characters still alive are killed.
            foreach (GameObject go in made.ToArray())
            {
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c != null && !c.IsDead()) Kill(c);
            }
            yield return W(0.4f);

            // --- Barrage and Arcing on an archer --------------------------------
            Character archer = TgMob(made, "Draugr_Ranged", home + aim * 14f, -aim, RarityMods.Mod.None);
            // The archer is spawned 14 m ahead, facing back toward the player, with no mods. The
            // fusions are added later with Wear, so Barrage and Arcing are tested on the same mob.
            if (archer != null)
            {
                Humanoid bow = (Humanoid)archer;
                GameObject shot = null;
                // Every random weapon and default item is scanned. The last one whose attack has a
                // projectile wins. The random sets are consulted only if none was found.
                foreach (GameObject item in bow.m_randomWeapon.Concat(bow.m_defaultItems))
                {
                    Attack attack = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                    if (attack?.m_attackProjectile != null) shot = attack.m_attackProjectile;
                }
                if (bow.m_randomSets != null)
                {
                    foreach (Humanoid.ItemSet set in bow.m_randomSets)
                        foreach (GameObject item in set.m_items)
                        {
                            Attack attack = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                            if (shot == null && attack?.m_attackProjectile != null) shot = attack.m_attackProjectile;
                        }
                }
                Check(shot != null, "a projectile of the archer: " + (shot != null ? shot.name : AgNone));
                if (shot != null)
                {
                    Wear(archer, RarityFusion.Fuse.Barrage);
                    yield return W(ArenaBumpsMax);
                    Check(RarityFusion.Has(archer, RarityFusion.Fuse.Barrage), "Barrage worn: " + RarityMods.On(archer));
                    // The volley is one shot plus the rounded VolleyShots: a VolleyShots of 2
                    // gives 3 shots. Each shot must bounce once.
                    int shots = 1 + Mathf.RoundToInt(ModifierTuning.VolleyShots.Value);
                    int bounces0 = RarityMods4.Fire.Bounces;
                    int bursts0 = RarityMods3.Bursts;
                    int bounceNotes0 = RarityMods4.Fire.Heard[bounceNote];
                    // The target is 14 m behind the player at ground height. The shot starts 3 m
                    // up and 6 m short of it, flying down and forward at 25 m/s with 40 pierce, so
                    // it strikes the ground near the target.
                    Vector3 target = home - aim * 14f;
                    target.y = CreatureGround(target);
                    Shoot(target + Vector3.up * 3f - aim * 6f, (Vector3.down + aim * 2f).normalized * 25f, 40f, archer, shot);
                    // The code polls every frame for up to 2 s and stops early once the bounce
                    // count reaches the shot count.
                    float until = Time.time + 2f;
                    while (Time.time < until && RarityMods4.Fire.Bounces - bounces0 < shots) yield return null;
                    Check(RarityMods4.Fire.Bounces - bounces0 == shots && RarityMods3.Bursts - bursts0 >= shots,
                        "each of the " + shots + " shots of the volley burst against the ground and bounced: " +
                        (RarityMods4.Fire.Bounces - bounces0) + " bounces, " + (RarityMods3.Bursts - bursts0) + " bursts");
                    Projectile bounced = RarityMods4.Fire.LastBounce;
                    Vector3 bounceVel = RarityMods4.Fire.LastBounceVel;
                    // The bounced shot must keep either the volley share of the 40 (40 ×
                    // VolleyShare) or the full 40, within 0.5, and its bounce velocity must point
                    // upward.
                    Check(bounced != null &&
                          (Mathf.Abs(bounced.m_damage.m_pierce - 40f * ModifierTuning.VolleyShare.Value) < 0.5f ||
                           Mathf.Abs(bounced.m_damage.m_pierce - 40f) < 0.5f) && bounceVel.y > 0f,
                        "after the first burst the shot still lives, with its force: " +
                        (bounced != null ? bounced.m_damage.m_pierce.ToString("0.0") : "-") + " pierce, off the ground at " +
                        bounceVel.magnitude.ToString("0") + " m/s up and on (" +
                        (bounceVel.sqrMagnitude > 0f ? bounceVel.normalized.y.ToString("0.00") : "-") + ")");
                    Check(RarityMods4.Fire.Heard[bounceNote] - bounceNotes0 == shots, "the bounce is shown to everybody");
                    // The code waits up to 14 s for twice the shot count in bursts. Each shot
                    // bursts once on its first ground contact and once more on its next touch,
                    // while bounces must stay at one per shot.
                    until = Time.time + 14f;
                    while (Time.time < until && RarityMods3.Bursts - bursts0 < shots * 2) yield return W(0.1f);
                    yield return W(0.5f);
                    Check(RarityMods3.Bursts - bursts0 == shots * 2 && RarityMods4.Fire.Bounces - bounces0 == shots,
                        "it bursts again where it touches next and bounces no more: " + (RarityMods3.Bursts - bursts0) +
                        " bursts, " + (RarityMods4.Fire.Bounces - bounces0) + " bounces");

                    int aims0 = RarityMods4.Fire.Aims;
                    int aimNotes0 = RarityMods4.Fire.Heard[aimNote];
                    int fanned0 = RarityMods3.Fanned;
                    int marks0 = Object.FindObjectsByType<RarityMods2.Mark>(FindObjectsSortMode.None).Length;
                    // If the current weapon is missing or is not a projectile weapon, the first
                    // projectile weapon in the inventory is equipped, so StartAttack produces the
                    // aimed volley.
                    if (bow.GetCurrentWeapon() == null ||
                        bow.GetCurrentWeapon().m_shared.m_attack.m_attackType != Attack.AttackType.Projectile)
                    {
                        foreach (ItemDrop.ItemData item in bow.GetInventory().GetAllItems())
                        {
                            if (item.IsWeapon() && item.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile)
                            {
                                bow.EquipItem(item, false);
                                break;
                            }
                        }
                    }
                    yield return W(ArenaBumpsMax);
                    float aimStart = Time.time;
                    // The attack is started at the player. One frame later there must be exactly
                    // one new aim, exactly one aim note, and more Mark objects than before.
                    bool started = bow.StartAttack(p, false);
                    yield return null;
                    Check(started && RarityMods4.Fire.Aims == aims0 + 1 && RarityMods4.Fire.Heard[aimNote] == aimNotes0 + 1 &&
                          Object.FindObjectsByType<RarityMods2.Mark>(FindObjectsSortMode.None).Length > marks0,
                        "its aim glows when the attack starts (attack started " + started + ", aims " +
                        (RarityMods4.Fire.Aims - aims0) + ")");
                    // The code polls for up to 4 s for Fanned to rise. The delay is measured from
                    // just before StartAttack and must be at least 0.5 s.
                    until = Time.time + 4f;
                    while (Time.time < until && RarityMods3.Fanned == fanned0) yield return null;
                    float waited = Time.time - aimStart;
                    Check(RarityMods3.Fanned > fanned0 && waited >= 0.5f,
                        "the volley leaves " + waited.ToString("0.00") + " s after the glow began (half a second at least)");
                    yield return W(1.5f);
                    // Any projectile the archer still owns is removed through ZNetScene, so stray
                    // volley shots cannot burst during the Arcing test.
                    foreach (Projectile left in Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
                        if (left != null && left.m_owner == archer) ZNetScene.instance.Destroy(left.gameObject);
                    yield return W(ArenaBumpsMax);

                    Wear(archer, RarityFusion.Fuse.Arcing);
                    yield return W(ArenaBumpsMax);
                    // After Wear(Arcing), Barrage must no longer be worn, so the arc counts below
                    // cannot come from a volley.
                    Check(RarityFusion.Has(archer, RarityFusion.Fuse.Arcing) && !RarityFusion.Has(archer, RarityFusion.Fuse.Barrage),
                        "Arcing worn: " + RarityMods.On(archer));
                    Refresh(p);
                    RcPut(p, home);
                    yield return W(0.2f);
                    // The landing point lies 1.4 × RicochetReach behind the player. A reach of 10
                    // gives 14 m. The shot falls straight down from 5 m above it with 30 damage.
                    float reach = ModifierTuning.RicochetReach.Value * 1.4f;
                    Vector3 landAt = home - aim * reach;
                    landAt.y = CreatureGround(landAt);
                    int arcs0 = RarityMods4.Fire.Arcs;
                    int hopped0 = RarityMods3.Hopped;
                    int arcNotes0 = RarityMods4.Fire.Heard[arcNote];
                    int shocks0 = RarityMods4.Fire.Shocks;
                    // The health, hit, avoided, evaded and dodged snapshots only feed the final
                    // message. The pass condition uses the shock counter and ShockAilment.
                    float health0 = p.GetHealth();
                    int arcHits0 = RarityMods4.Fire.ArcHits;
                    int arcAvoided0 = RarityMods4.Fire.ArcAvoided;
                    int evaded0 = IncomingHit.Evaded;
                    int dodged0 = IncomingHit.Dodged;
                    Shoot(landAt + Vector3.up * 5f, Vector3.down * 25f, 30f, archer, shot);
                    until = Time.time + 2f;
                    while (Time.time < until && RarityMods4.Fire.Arcs == arcs0) yield return null;
                    Projectile arc = RarityMods4.Fire.LastArc;
                    // Within 2 s there must be exactly one arc and one hop. The drawn bolt's ends
                    // must lie within 1 m of the landing point and of the player.
                    Check(RarityMods4.Fire.Arcs == arcs0 + 1 && RarityMods3.Hopped == hopped0 + 1,
                        "a shot into the ground " + reach.ToString("0.0") + " m away (Ricochet reaches " +
                        ModifierTuning.RicochetReach.Value + ") jumps on to the player: " + (RarityMods4.Fire.Arcs - arcs0));
                    Check(RarityMods4.Fire.Heard[arcNote] == arcNotes0 + 1 &&
                          Dist(RarityMods4.Fire.LastArcTo, p.transform.position) < 1f &&
                          Dist(RarityMods4.Fire.LastArcFrom, landAt) < 1f,
                        "the bolt is drawn between the two ends for everybody: " +
                        Dist(RarityMods4.Fire.LastArcFrom, RarityMods4.Fire.LastArcTo).ToString("0.0") + " m");
                    // The jumped bolt must carry 30 lightning (within 0.5) and no pierce, and its
                    // speed must be at least arcing.speed minus 1.
                    Check(arc != null && Mathf.Abs(arc.m_damage.m_lightning - 30f) < 0.5f && arc.m_damage.m_pierce <= 0f,
                        "the jump is lightning and no weaker: " + (arc != null ? arc.m_damage.m_lightning.ToString("0.0") : "-") +
                        " lightning of 30");
                    Check(arc != null && arc.m_vel.magnitude >= Tunables.Of("arcing.speed") - 1f,
                        "and fast: " + (arc != null ? arc.m_vel.magnitude.ToString("0") : "-") + " m/s");
                    until = Time.time + 3f;
                    // The bolt's position is tracked every frame until a shock lands or 3 s pass,
                    // so the message can state where the bolt was last seen relative to the
                    // player.
                    Vector3 boltSeen = arc != null ? arc.transform.position : Vector3.zero;
                    while (Time.time < until && RarityMods4.Fire.Shocks == shocks0)
                    {
                        if (arc != null) boltSeen = arc.transform.position;
                        yield return null;
                    }
                    // --- a bolt the player avoided gets another try -----------------
                    for (int retry = 0; retry < 4 && RarityMods4.Fire.Shocks == shocks0 &&
                         RarityMods4.Fire.ArcAvoided - arcAvoided0 == RarityMods4.Fire.ArcHits - arcHits0 &&
                         RarityMods4.Fire.ArcHits > arcHits0; retry++)
                    {
                        // A retry runs, at most four times, only while no shock has landed, every
                        // bolt that reached the player was avoided, and at least one did reach
                        // him. Each retry waits up to 3 s for a shock or a new arc hit.
                        Refresh(p);
                        yield return W(ArenaBumpsMax);
                        int arcHitsBefore = RarityMods4.Fire.ArcHits;
                        Shoot(landAt + Vector3.up * 5f, Vector3.down * 25f, 30f, archer, shot);
                        until = Time.time + 3f;
                        while (Time.time < until && RarityMods4.Fire.Shocks == shocks0 && RarityMods4.Fire.ArcHits == arcHitsBefore)
                            yield return null;
                        yield return null;
                    }
                    yield return W(0.2f);
                    // The shock counter must have risen and ShockAilment must report a positive
                    // value on the player. The damage and absorption figures are printed only.
                    Check(RarityMods4.Fire.Shocks > shocks0 && ShockAilment.Current(p) > 0f,
                        "its hit shocks the player: shock " + (ShockAilment.Current(p) * 100f).ToString("0") +
                        "% (the mod's shock, " + (RarityMods4.Fire.Shocks - shocks0) + " applied; the player lost " +
                        (health0 - p.GetHealth()).ToString("0") + " health; it reached him " +
                        (RarityMods4.Fire.ArcHits - arcHits0) + " time(s), avoided " + (RarityMods4.Fire.ArcAvoided - arcAvoided0) +
                        " (last: " + RarityMods4.Fire.ArcVictim + AgComma + RarityMods4.Fire.ArcIn.ToString("0.0") +
                        " damage in, " + RarityMods4.Fire.ArcLanded.ToString("0.0") + " landed, " +
                        RarityMods4.Fire.ArcOut.ToString("0.0") + " left after absorption; evaded " +
                        (IncomingHit.Evaded - evaded0) + ", dodged " + (IncomingHit.Dodged - dodged0) +
                        "); the bolt was last seen " + Dist(boltSeen, p.transform.position).ToString("0.0") + " m from him, " +
                        (boltSeen.y - p.transform.position.y).ToString("0.0") + " m above his feet)");
                    foreach (Projectile left in Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
                        if (left != null && left.m_owner == archer) ZNetScene.instance.Destroy(left.gameObject);
                }
                Kill(archer);
            }

            // Every spawned object still valid is claimed by this client and destroyed through
            // ZNetScene. Entries already destroyed compare equal to null and are skipped.
            foreach (GameObject go in made)
            {
                if (go == null) continue;
                ZNetView view = go.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
            }
            Refresh(p);
            Clear(p);
            // The summary prints OK when bad is zero, and the problem count otherwise.
            Line("  modmergec: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
