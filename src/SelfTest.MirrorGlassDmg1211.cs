/*
 * Runs one in-game check of the mirror encounter as a coroutine: it clears a patch of the arena,
 * spawns a Looking-Glass in front of the player, walks the player through it, places one creature
 * outside the room and one inside, and drives blows, damage ticks and ground fields between them.
 * Results go through Ac, which counts failures in acBad, and the step's counters are read as
 * MirrorRules.Stopped snapshots around each blow. Everything spawned is collected in one list so
 * the finally block can remove it along with the glass and any open room, before the step prints
 * its pass or fail line.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Needs a live player and must run as a coroutine, since every step waits on spawns, room
        /// transitions and damage settling; acBad and the error capture are shared with other
        /// steps, so both are reset here first.
        /// </summary>
        private static IEnumerator MirrorGlassDmg1211Step(Player p)
        {
            ErrStart();
            acBad = 0;
            yield return ToArena(p);
            p.SetGodMode(true);
            PassiveTree.Encounters.Mirror.MirrorShowcase.ClearAround(p.transform.position, 80f);

            // Square to the player: the glass stands in front of the player,
            // on the ground, facing back at the player.
            var zns = ZNetScene.instance;
            var zs = ZoneSystem.instance;
            var facing = p.transform.forward;
            facing.y = 0f;
            // Looking straight up or down flattens forward to almost zero, so the glass falls back
            // to world +Z instead of normalising a near-zero vector.
            facing = facing.sqrMagnitude < 0.01f ? Vector3.forward : facing.normalized;
            var right = Vector3.Cross(Vector3.up, facing);
            var at = p.transform.position + facing * 8f;
            if (zs != null && zs.GetGroundHeight(at, out var gh)) { at.y = gh; }
            // The yaw of -facing turns the glass back toward the player; facing +Z gives
            // LookRotation(-Z), a yaw of 180 degrees.
            var glass = PassiveTree.Encounters.Mirror.MirrorEncounter.SpawnAt(at, Quaternion.LookRotation(-facing).eulerAngles.y);
            Ac(glass != null, "a Looking-Glass of the world stands 8 m in front");
            // Nothing has been spawned yet, so the step ends here without entering the cleanup
            // block.
            if (glass == null) { Line("FAIL mirrorglass1211"); yield break; }
            var made = new List<Character>();
            GroundPatch field_world = null;
            var field_world_at = Vector3.zero;

            // Every exit from here, including the early yield breaks, runs the finally block, so
            // creatures, the room and the glass are always torn down.
            try
            {
                // From the world into the mirror: a creature outside the room
                // is the world's, shown and no target; a creature born in the
                // room is the far side's and a target.
                yield return IntoMirror(p);
                yield return W(1.0f);
                var room = PassiveTree.Encounters.Mirror.MirrorRoom.Active;
                Ac(room != null && PassiveTree.Encounters.Mirror.MirrorRules.Far(p), "stepped through the Looking-Glass");
                // Ends the step early; the finally block still does the cleanup.
                if (room == null) { yield break; }
                // A good step away from the glass itself, on the player's own
                // side, so the glass is not in the way.
                var near_glass = PassiveTree.Encounters.Mirror.MirrorGlass.Nearest(p.transform.position);
                if (near_glass != null)
                {
                    // Sign is +1 when the player is on the side the normal points to and -1
                    // otherwise (Mathf.Sign returns +1 for zero), so the player is moved 6 m out
                    // on their own side of the glass.
                    var sign = Mathf.Sign(Vector3.Dot(p.transform.position - near_glass.Centre, near_glass.Normal));
                    var on_side = near_glass.Centre + near_glass.Normal * (6f * sign);
                    on_side.y = p.transform.position.y;
                    p.transform.position = on_side;
                    // Pushes the direct transform move into the physics scene so later queries and
                    // hits see the new position.
                    Physics.SyncTransforms();
                    yield return W(0.5f);
                }
                var away = p.transform.position - room.Centre;
                away.y = 0f;
                // If the player stands at the room centre the direction is undefined, so the
                // original facing is used.
                away = away.sqrMagnitude < 0.01f ? facing : away.normalized;
                // Placed Radius + 8 m from the centre, beyond the room, so this creature belongs
                // to the world; the far one is born 5 m beside the centre, inside the room.
                var own = MakeAt("Greyling", room.Centre + away * (PassiveTree.Encounters.Mirror.MirrorRoom.Radius + 8f), made);
                var far = MakeAt("Greyling", room.Centre + right * 5f, made);
                yield return W(1.5f);
                Ac(own != null && own.gameObject.activeSelf && !PassiveTree.Encounters.Mirror.MirrorRules.OnFar(own), "a creature of the world stands outside the room, shown");
                Ac(far != null && PassiveTree.Encounters.Mirror.MirrorRules.OfMirror(far), "a creature born in the room is the far side's");
                if (own == null || far == null) { yield break; }
                // Both creatures are reset before each measurement, so each check reads only the
                // damage from the blow that follows.
                Mirrorglass1211Reset(own);
                Mirrorglass1211Reset(far);
                Ac(!HitBuilder.Hostile(p, own) && HitBuilder.Hostile(p, far), "aim: the world's creature is no target from inside (" + HitBuilder.Hostile(p, own) + "), the far side's is (" + HitBuilder.Hostile(p, far) + ")");
                // Direct damage: the blow on the world's creature is stopped,
                // the one on the far side's creature lands.
                var before = PassiveTree.Encounters.Mirror.MirrorRules.Stopped;
                own.Damage(Mirrorglass1211Hit(p, 10f));
                far.Damage(Mirrorglass1211Hit(p, 10f));
                yield return W(0.5f);
                // The check expects Mirrorglass1211Hp to read zero for the world's creature and
                // above zero for the far side's, and the Stopped counter to have risen past its
                // snapshot.
                Ac(Mirrorglass1211Hp(own) == 0f && Mirrorglass1211Hp(far) > 0f
                    && PassiveTree.Encounters.Mirror.MirrorRules.Stopped > before,
                    "a blow from inside: the world's creature lost " + Mirrorglass1211Hp(own).ToString("0.#")
                    + ", the far side's " + Mirrorglass1211Hp(far).ToString("0.#"));

                // Damage over time: a tick applied from inside also lands only
                // on the far side.
                Mirrorglass1211Reset(far);
                // Calls ApplyDamage directly, skipping Damage, to stand in for a periodic tick
                // rather than a blow.
                own.ApplyDamage(Mirrorglass1211Hit(p, 8f), true, false, HitData.DamageModifier.Normal);
                far.ApplyDamage(Mirrorglass1211Hit(p, 8f), true, false, HitData.DamageModifier.Normal);
                Ac(Mirrorglass1211Hp(own) == 0f && Mirrorglass1211Hp(far) > 0f,
                    "a tick from inside: the world's creature lost " + Mirrorglass1211Hp(own).ToString("0.#")
                    + ", the far side's " + Mirrorglass1211Hp(far).ToString("0.#"));

                // Fields cast from inside carry the far side: only the far
                // side's creature takes their ticks.
                Mirrorglass1211Reset(far);
                var castA = Mirrorglass1211Field(own.transform.position, p);
                // This field's spot is kept so a world creature can be spawned on it after leaving
                // the mirror.
                field_world = Mirrorglass1211Field(far.transform.position, p);
                field_world_at = far.transform.position;
                Ac(castA != null && field_world != null && castA.Far && field_world.Far,
                    "two fields cast from inside carry the far side");
                // Three seconds gives the fields time to apply several ticks.
                yield return W(3.0f);
                Ac(Mirrorglass1211Hp(own) == 0f && Mirrorglass1211Hp(far) > 0f,
                    "a field from inside: the world's creature lost " + Mirrorglass1211Hp(own).ToString("0.#")
                    + " on it, the far side's " + Mirrorglass1211Hp(far).ToString("0.#"));

                // Blows between the creatures and the player, with god mode off.
                Mirrorglass1211Reset(own);
                Mirrorglass1211Reset(far);
                p.SetGodMode(false);
                Mirrorglass1211Reset(far);
                Mirrorglass1211Reset(own);
                // The blows below need the far creature alive after the earlier damage.
                Ac(far != null && !far.IsDead(), "the far side's creature still stands");
                // Each direction has its own blow, taken a wait clear of the
                // one before, and the stopper is read after each.
                var own_hit_at = PassiveTree.Encounters.Mirror.MirrorRules.Stopped;
                // Each Stopped snapshot is taken after the previous wait, so each rise can be
                // charged to the single blow between two snapshots.
                p.Damage(Mirrorglass1211Hit(own, 5f));
                yield return W(ArenaBumpsMax);
                var world_hit_at = PassiveTree.Encounters.Mirror.MirrorRules.Stopped;
                far.Damage(Mirrorglass1211Hit(own, 10f));
                yield return W(ArenaBumpsMax);
                var into_mirror_at = PassiveTree.Encounters.Mirror.MirrorRules.Stopped;
                own.Damage(Mirrorglass1211Hit(far, 10f));
                yield return W(ArenaBumpsMax);
                var out_mirror_at = PassiveTree.Encounters.Mirror.MirrorRules.Stopped;
                p.Damage(Mirrorglass1211Hit(far, 5f));
                yield return W(ArenaBumpsMax);
                var after = PassiveTree.Encounters.Mirror.MirrorRules.Stopped;
                Ac(world_hit_at > own_hit_at && into_mirror_at > world_hit_at && out_mirror_at > into_mirror_at,
                    "from the world in, from the far side out - stopped: world->player " + (world_hit_at - own_hit_at)
                    + ", world->far side " + (into_mirror_at - world_hit_at)
                    + ", far side->world " + (out_mirror_at - into_mirror_at));
                // Equal counters mean the far creature's blow on the player beside it was not
                // stopped.
                Ac(after == out_mirror_at, "the far side's creature still hits the player beside it (stopped " + (after - out_mirror_at) + ")");
                // Health is restored before god mode goes back on, since the creatures' blows
                // landed while it was off.
                p.SetHealth(p.GetMaxHealth());
                p.SetGodMode(true);

                // Back out.
                yield return OutOfMirror(p);
                yield return W(1.0f);
                Ac(PassiveTree.Encounters.Mirror.MirrorRoom.Active == null && !PassiveTree.Encounters.Mirror.MirrorRules.Far(p), "walked back out");
                // A field left on the far side does not burn a creature of the
                // world standing on its spot.
                var abandoned = MakeAt("Greyling", field_world_at, made);
                yield return W(0.5f);
                Mirrorglass1211Reset(abandoned);
                yield return W(2.0f);
                // The field must still be live, so a zero reading comes from the side rule and not
                // from the field having expired.
                Ac(abandoned != null && Mirrorglass1211Hp(abandoned) == 0f
                    && field_world != null && field_world.Live(GroundEffects.Now),
                    "a field left on the far side does not burn the world's creature on its spot (" + Mirrorglass1211Hp(abandoned).ToString("0.#") + ")");
                // And the player can still hit the world's creature again.
                Mirrorglass1211Reset(own);
                own.Damage(Mirrorglass1211Hit(p, 10f));
                yield return W(0.5f);
                // A reading above zero means the blow now lands, as the player is back on the
                // world side.
                Ac(Mirrorglass1211Hp(own) > 0f,
                    "out again: the player hits the world's creature (" + Mirrorglass1211Hp(own).ToString("0.#") + ")");
            }
            finally
            {
                p.SetGodMode(true);
                foreach (var c in made)
                {
                    // Creatures on the far side can be hidden, so each is reactivated and owned by
                    // this client before the networked destroy.
                    if (c != null && c.m_nview != null && c.m_nview.IsValid())
                    {
                        c.gameObject.SetActive(true);
                        c.m_nview.ClaimOwnership();
                        zns.Destroy(c.gameObject);
                    }
                }
                // Covers exits where the player never walked back out.
                if (PassiveTree.Encounters.Mirror.MirrorRoom.Active != null) { PassiveTree.Encounters.Mirror.MirrorRoom.Leave(); }
                if (glass != null)
                {
                    var nview = glass.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid())
                    {
                        nview.ClaimOwnership();
                        zns.Destroy(glass.gameObject);
                    }
                }
                // Clears the area again around wherever the player now stands.
                PassiveTree.Encounters.Mirror.MirrorShowcase.ClearAround(p.transform.position, 80f);
            }

            // ErrStop ends the error capture started at the top and its result is reported beside
            // the failure count.
            Line("  mirrorglass1211: " + acBad + " FAIL(s); errors: " + ErrStop());
            Line(acBad == 0 ? "PASS mirrorglass1211" : "FAIL mirrorglass1211");
        }
    }
}
