/*
 * Grows ice crystals, records the hits they take, shatters them into frost, and turns them into
 * walls. Grow creates a crystal at a target for a creator with the source stat, at most once per
 * "crystal.birth-every" seconds per target. Struck writes accumulated blunt damage and a
 * pick-weakened flag to the crystal's ZDO, and Burst reads both when it shatters. Wall flags also
 * live on the ZDO: the creating client builds the collider directly, the CreatedTarget.Awake patch
 * builds it on every other client, and the ice-wall flag adds a mesh copied from a donor prefab.
 * The pushback patch staggers characters driven into a wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Ice crystals: blunt hits build up the shatter's stagger, and a master's pick breaks one at once
    /// for a stronger burst.
    /// </summary>
    public static class Crystals
    {
        /// <summary>
        /// ZDO keys read by every client; the strings must stay identical everywhere they are used.
        /// </summary>
        const string BluntKey = "pt.ct.blunt";
        const string WeakKey = "pt.ct.weak";
        const string WallKey = "pt.ct.wall";
        const string IceWallKey = "pt.ct.icewall";

        /// <summary>
        /// Candidate prefabs, tried in order; the first that resolves and has a mesh is used.
        /// </summary>
        static readonly string[] IceDonors = { "caverock_ice_stalagmite", "caverock_ice_pillar_wall", "IceSpike01", "ice_rock1" };
        /// <summary>
        /// Holds the chosen donor name and, after the first build, its materials in brackets, for
        /// the log line.
        /// </summary>
        public static string IceDonor = "";
        /// <summary>
        /// Icy copies keyed by their source material, so each shared material is copied once.
        /// </summary>
        static readonly Dictionary<UnityEngine.Material, UnityEngine.Material> icy = new Dictionary<UnityEngine.Material, UnityEngine.Material>();

        public static void Struck(CreatedTarget c, HitData hit)
        {
            Player p = hit.GetAttacker() as Player;
            if (hit.m_damage.m_blunt > 0)
            {
                ZDO z = c.View.GetZDO();
                // Blunt builds up across hits; for example, 30 and then 20 leave 50 stored for the
                // shatter.
                z.Set(BluntKey, z.GetFloat(BluntKey, 0f) + hit.m_damage.m_blunt);
            }
            // The attacker is null for hits without a player, so only a player's pickaxe with the
            // mastery takes this path.
            if (p != null && hit.m_skill == Skills.SkillType.Pickaxes && Spores.Has(p, Stat.MasteryPickaxes2))
            {
                c.View.GetZDO().Set(WeakKey, true);
                // Adds the body's m_health plus 1000 blunt to the hit itself, so this pick blow
                // breaks the crystal.
                hit.m_damage.m_blunt += c.Body.m_health + 1000f;
            }
        }

        public static void Burst(CreatedTarget c, HitData by)
        {
            Player creator = c.Creator;
            Vector3 pos = c.transform.position;
            ZDO z = c.View.GetZDO();
            float radius = c.Radius;
            // A pick-weakened crystal multiplies its frost by "crystal.pick-burst"; otherwise the
            // factor is 1.
            float frost = c.Power * Tunables.Of("crystal.burst")
                * (z.GetBool(WeakKey, false) ? Tunables.Of("crystal.pick-burst") : 1f);
            bool expanded = creator != null && Spores.Has(creator, Stat.CrystalImpact);
            float blunt = z.GetFloat(BluntKey, 0f);

            WaveFx.Area(WaveFx.Cue.CrystalShatter, pos + Vector3.up * 0.4f, Vector3.up, radius);

            // A fresh list is allocated on each call.
            List<Character> near = new List<Character>();
            AreaReach.InRange(pos, radius, near);
            foreach (Character e in near)
            {
                if (creator != null ? !HitBuilder.Hostile(creator, e) : (e.GetBaseAI() == null || e.IsTamed())) continue;
                HitData hit = new HitData
                {
                    m_point = e.GetCenterPoint(),
                    m_dir = (e.transform.position - pos).normalized,
                    m_hitType = HitData.HitType.PlayerHit,
                    m_dodgeable = false,
                    m_blockable = false,
                    m_pushForce = 0f,
                };
                hit.m_damage.m_frost = frost;
                // The blunt the crystal took feeds the stagger, so a well-struck one staggers while a shallow one chills.
                hit.m_staggerMultiplier = expanded ? Tunables.Of("crystal.impact-stagger")
                                                        * (1f + blunt / Mathf.Max(1f, frost))
                                                    : 0.3f;
                if (creator != null) hit.SetAttacker(creator);
                CriticalHits.NoCrit(hit);
                // The Created tag makes Grow ignore these shatter hits, so a burst cannot grow new
                // crystals.
                HitTag prev = HitContext.Derive(HitTag.Created);
                try { e.Damage(hit); }
                finally { HitContext.Pop(prev); }
            }
        }

        /// <summary>
        /// Last growth time per target, kept only on this client; the static constructor clears it
        /// whenever ZdoSession resets.
        /// </summary>
        static readonly Dictionary<ZDOID, float> grownAt = new Dictionary<ZDOID, float>();
        static Crystals() { ZdoSession.Reset += grownAt.Clear; }

        public static void Grow(Player creator, Character target, Stat source)
        {
            if (creator == null || target == null || !Spores.Has(creator, source)) return;
            if ((HitContext.Current & HitTag.Created) != 0) return;

            // Local per-target dedup, not a ZDO flag.
            ZDOID tid = target.GetZDOID();
            // The timestamp is updated only when growth goes ahead, so repeated hits inside the
            // window do not push it back.
            if (grownAt.TryGetValue(tid, out float t) && Time.time - t < Tunables.Of("crystal.birth-every")) return;
            grownAt[tid] = Time.time;
            // Stale entries are dropped once the map grows large.
            if (grownAt.Count > 256)
            {
                List<ZDOID> due = new List<ZDOID>();
                foreach (var e in grownAt)
                    if (Time.time - e.Value > 30f) due.Add(e.Key);
                foreach (var k in due)
                    grownAt.Remove(k);
            }
            Vector3 gy = CreatedTargets.AtHit(target);
            // Frost damage percent scales the power, clamped at zero like the other created kinds.
            CreatedTarget child = CreatedTargets.Create(CreatedKind.IceCrystal, gy,
                CreatedTargets.BasePower(gy) * Mathf.Max(0f, 1f + Spores.Read(creator, Stat.DamagePct, Subject.Frost)), creator);
            if (child != null && Spores.Has(creator, Stat.CrystalObstacle))
            {
                // The ZDO flag lets other clients rebuild the wall in the Awake patch; this client
                // builds it directly.
                child.View.GetZDO().Set(WallKey, true);
                Wall(child);
            }
        }

        public static void MakeWall(CreatedTarget c, float seconds)
        {
            if (c == null || c.View == null || !c.View.IsValid()) return;
            ZDO z = c.View.GetZDO();
            z.Set(WallKey, true);
            z.Set(IceWallKey, true);
            // This is the same key CreatedTarget.Update reads as the drain lifetime, so the wall
            // lasts the given seconds.
            z.Set("pt.ct.life", seconds);
            Wall(c);
        }

        public static void Wall(CreatedTarget c)
        {
            // An existing "wall" child makes this a no-op, so the local call and the Awake patch
            // never stack two colliders.
            if (c == null || c.transform.Find("wall") != null) return;
            GameObject w = new GameObject("wall");
            w.transform.SetParent(c.transform, false);
            // The static_solid layer makes the capsule block movement like terrain.
            w.layer = LayerMask.NameToLayer("static_solid");
            CapsuleCollider col = w.AddComponent<CapsuleCollider>();
            col.radius = 0.55f;
            col.height = 1.8f;
            // A 1.8 m capsule centred 0.9 m up spans from the crystal's base to 1.8 m.
            col.center = Vector3.up * 0.9f;
            if (c.View != null && c.View.IsValid() && c.View.GetZDO().GetBool(IceWallKey, false))
                IceLook(c);
        }

        // A cached icy copy of a shared material: no emission, at least 0.6 gloss.
        static UnityEngine.Material Icy(UnityEngine.Material m)
        {
            if (m == null) return null;
            // The null test on the cached value also catches a cached material that Unity has
            // destroyed, which is then rebuilt.
            if (icy.TryGetValue(m, out UnityEngine.Material cached) && cached != null) return cached;
            UnityEngine.Material n = new UnityEngine.Material(m);
            if (n.HasProperty("_EmissionColor")) n.SetColor("_EmissionColor", Color.black);
            if (n.HasProperty("_EmissiveTex")) n.SetTexture("_EmissiveTex", Texture2D.blackTexture);
            n.DisableKeyword("_EMISSION");
            if (n.HasProperty("_Glossiness")) n.SetFloat("_Glossiness", Mathf.Max(n.GetFloat("_Glossiness"), 0.6f));
            return icy[m] = n;
        }

        // A main ice spike and a leaning spur built from a donor prefab, replacing the plain visual.
        static void IceLook(CreatedTarget wall)
        {
            // Headless instances build no visuals, so they keep only the collider.
            if (Env.Headless) return;
            GameObject donor = null;
            foreach (string candidate in IceDonors)
            {
                donor = WaveFx.Resolve(candidate);
                // A prefab without any MeshFilter cannot give a shape, so the search moves on to
                // the next name.
                if (donor != null && donor.GetComponentInChildren<MeshFilter>(true) != null) { IceDonor = candidate; break; }
                donor = null;
            }
            if (donor == null) return; // no donor → the wall stays, plain. Never fatal.

            // Seeded from the crystal's ZDO id, so the same wall gets the same random shape each
            // time it is built in a session.
            System.Random rng = new System.Random(wall.View.GetZDO().m_uid.GetHashCode());
            for (int k = 0; k < 2; k++)
            {
                GameObject layer = new GameObject("icewall");
                layer.transform.SetParent(wall.transform, false);
                // The main spike (k = 0) leans between −5° and +5°; the spur leans 18° to 28°.
                float tilt = k == 0 ? ((float)rng.NextDouble() - 0.5f) * 10f : 18f + (float)rng.NextDouble() * 10f;
                // The main spike stays at the origin, and the spur is shifted up to ±0.25 m in x
                // and ±0.2 m in z.
                layer.transform.localPosition = k == 0
                    ? Vector3.zero
                    : new Vector3(((float)rng.NextDouble() - 0.5f) * 0.5f, 0f, ((float)rng.NextDouble() - 0.5f) * 0.4f);
                layer.transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f) * Quaternion.Euler(tilt, 0f, 0f);
                // The main spike is 0.6–0.75 wide and 2.1–2.7 tall; the spur is 0.4 wide and
                // 1.2–1.6 tall.
                float width = k == 0 ? 0.6f + (float)rng.NextDouble() * 0.15f : 0.4f;
                float height = k == 0 ? 2.1f + (float)rng.NextDouble() * 0.6f : 1.2f + (float)rng.NextDouble() * 0.4f;
                foreach (MeshRenderer mr in CreatedTargets.BuildVisual(layer.transform, donor.transform,
                                                                          1f, new Vector3(width, height, width), -0.1f)
                                             .GetComponentsInChildren<MeshRenderer>(true))
                {
                    mr.sharedMaterials = mr.sharedMaterials.Select(Icy).ToArray();
                    // The material list is appended only once, since after that the name contains
                    // '['.
                    if (IceDonor.IndexOf('[') < 0) IceDonor += " [" +
                        string.Join(", ", mr.sharedMaterials.Where(x => x != null)
                                              .Select(x => x.name + "/" + x.shader.name).ToArray()) + "]";
                }
            }

            Transform old = wall.transform.Find("visual");
            // The plain visual is hidden rather than destroyed.
            if (old != null) old.gameObject.SetActive(false);
            LogOnce.Say("[IceWall]", "ice wall look from " + IceDonor);
        }

        // A crystal flagged as a wall elsewhere becomes one here too.
        [HarmonyPatch(typeof(CreatedTarget), "Awake")]
        static class Remote
        {
            static void Postfix(CreatedTarget __instance)
            {
                // Only valid ice crystals are checked; the wall flag is read from the synced ZDO.
                if (__instance.Kind != CreatedKind.IceCrystal || __instance.View == null || !__instance.View.IsValid()) return;
                if (__instance.View.GetZDO().GetBool(WallKey, false)) Crystals.Wall(__instance);
            }
        }

        /// <summary>
        /// A character pushed into an ice wall is staggered against it.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyPushback", new Type[] { typeof(Vector3), typeof(float) })]
        static class Into
        {
            static void Postfix(Character __instance, Vector3 dir, float pushForce)
            {
                // Only pushes with positive force on non-player characters this client owns are
                // handled, so the stagger happens once, on the owner.
                if (__instance == null || __instance.IsPlayer() || pushForce <= 0f
                    || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                // Direction is compared on the ground plane; a nearly vertical push leaves too
                // little to normalise and is ignored.
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.0001f) return;
                dir.Normalize();
                foreach (CreatedTarget o in CreatedTargets.All)
                {
                    if (o == null || o.Kind != CreatedKind.IceCrystal) continue;
                    if (o.transform.Find("wall") == null) continue;
                    Vector3 to = o.transform.position - __instance.transform.position;
                    to.y = 0f;
                    // A wall counts when its centre lies within 1.8 m plus the character's radius,
                    // measured horizontally.
                    if (to.magnitude > 1.8f + __instance.GetRadius()) continue;
                    // A dot product of at least 0.5 means the wall is within 60° of the push
                    // direction.
                    if (Vector3.Dot(to.normalized, dir) < 0.5f) continue;
                    __instance.Stagger(dir);
                    WaveFx.Play(WaveFx.Cue.CrystalShatter, o.transform.position + Vector3.up * 0.6f, -dir, 0.5f);
                    return; // one bounce per hit
                }
            }
        }
    }
}
