/*
 * Fills the space behind a MirrorGlass with animated copies of creatures. Of reads the biome's
 * enabled, non-boss, armed humanoid spawner prefabs from the first SpawnSystem instance and caches
 * them per biome for a minute, falling back to a fixed table. Start builds Number stripped copies
 * that are drawn only inside the glass, and Update moves them each frame. Outside ring mode the
 * copies wander to spots in a wedge in front of the glass, and they turn toward the player's
 * mirrored position when the player stands close in front. In ring mode, set by SetRing, they
 * stand on a circle around RingCentre, face the player and fly elsewhere through Fly when
 * approached; Take hides one copy and reports where it stood.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror
{
    // Copies of the land's creatures, living behind the glass.
    //
    // Each copy is taken from one of the world's spawner entries, the same mesh and materials, so what's looked at is the thing that belongs there.
    public sealed class MirrorDwellers : MonoBehaviour
    {
        /// <summary>
        /// Number of copies Start tries to build. Names cycle, so 30 copies over three names gives
        /// ten of each; a prefab without an Animator is skipped, which leaves the crowd smaller.
        /// </summary>
        public static int Number = 30;
        /// <summary>
        /// Near and Far bound how far in front of the glass Spot places wanderers. Far also sets
        /// the sideways spread of ±0.75·Far, which is ±16.5 m at 22.
        /// </summary>
        public static float Near = 3.5f, Far = 22f;
        /// <summary>
        /// StareAt is how close the player must be to the glass centre, on its front side, before
        /// copies stare. StareNear is how close a copy must be to the player to turn.
        /// </summary>
        public static float StareAt = 9f, StareNear = 5f;
        /// <summary>
        /// Running pace in metres per second, scaled by 0.8–1.3 for each leg, so 4.4 to 7.15 at
        /// 5.5.
        /// </summary>
        public static float RunSpeed = 5.5f;

        // the land's creatures, read from its spawn tables and kept for a minute
        private static readonly Dictionary<Heightmap.Biome, string[]> lands = new Dictionary<Heightmap.Biome, string[]>();
        /// <summary>
        /// Time of the last cache clear. Starting far in the past makes the first Of call clear the
        /// cache and fill it.
        /// </summary>
        private static float landsAt = -999f;

        // the ring: the creatures stand around the player, close, all round
        public static float RingNear = 20f, RingFar = 23.5f;
        public static float FleeAt = 7f; // a creature in the ring that the player comes this close to flies off and comes back somewhere else
        /// <summary>
        /// Beyond this distance from the glass centre, Update hides the whole crowd and does
        /// nothing else. It is compared squared, 4900 at 70.
        /// </summary>
        public static float Sleep = 70f;

        /// <summary>
        /// The glass on the same GameObject. Without it Start builds nothing and Update returns at
        /// once.
        /// </summary>
        private MirrorGlass glass;
        /// <summary>
        /// Inactive parent that copies are instantiated into, so nothing on them runs before they
        /// are stripped.
        /// </summary>
        private GameObject shelf;
        /// <summary>
        /// Root of all copies, which is not parented to the mirror. Update toggles it to put the
        /// crowd to sleep, and OnDestroy removes it.
        /// </summary>
        private GameObject crowd;

        internal static string[] Of(Heightmap.Biome b)
        {
            // The whole cache is cleared at most once a minute, so a global key set in the
            // meantime shows up within 60 seconds.
            if (Time.time - landsAt > 60f) { lands.Clear(); landsAt = Time.time; }
            if (lands.TryGetValue(b, out var got)) return got;

            // what the land actually holds: its own spawn tables, on, the host's key, not a boss, with something you can see in it,
            // so every mirror is a different list
            var names = new List<string>();
            try
            {
                // The private static m_instances list is read through Harmony's Traverse. Only the
                // first instance's spawn lists are scanned.
                var lists = Traverse.Create(typeof(SpawnSystem)).Field("m_instances").GetValue<List<SpawnSystem>>();
                if (lists != null && lists.Count > 0 && lists[0] != null)
                {
                    foreach (var l in lists[0].m_spawnLists)
                    {
                        if (l == null) continue;
                        foreach (var s in l.m_spawners)
                        {
                            if (s == null || !s.m_enabled || s.m_prefab == null || (s.m_biome & b) == 0) continue;
                            // A spawner that needs a global key counts only while that key is set.
                            // With no ZoneSystem such a spawner is skipped.
                            if (!string.IsNullOrEmpty(s.m_requiredGlobalKey) && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(s.m_requiredGlobalKey))) continue;
                            var ch = s.m_prefab.GetComponent<Character>();
                            if (ch == null || ch.IsBoss() || s.m_prefab.GetComponent<MonsterAI>() == null) continue;
                            // Only humanoids with default items, random weapons or random sets
                            // pass the scan. Names are de-duplicated by prefab name.
                            bool seen = ch is Humanoid h && (
                                (h.m_defaultItems != null && h.m_defaultItems.Length > 0) ||
                                (h.m_randomWeapon != null && h.m_randomWeapon.Length > 0) ||
                                (h.m_randomSets != null && h.m_randomSets.Length > 0));
                            if (seen && !names.Contains(s.m_prefab.name)) names.Add(s.m_prefab.name);
                        }
                    }
                }
            }
            catch (Exception e) { LogOnce.Say("[Mirror]", "the land's creatures: " + e.Message, true); }
            // An empty scan, or one that threw, returns the fixed Table without storing it, so the
            // next call scans again.
            if (names.Count == 0) return Table(b);
            Plugin.Log?.LogInfo("[Mirror] the land " + b + " holds: " + string.Join(", ", names));
            return lands[b] = names.ToArray();
        }

        // the land's toughest, by health
        internal static string Toughest(Heightmap.Biome b)
        {
            // Keeps the strictly highest health, so ties go to the earlier name. Starting at -1
            // lets any prefab with zero or more health win. Names with no prefab or Character are
            // skipped, and null is returned if none qualifies.
            string best = null; float hp = -1f;
            foreach (var n in Of(b))
            {
                var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(n) : null;
                var ch = pf != null ? pf.GetComponent<Character>() : null;
                if (ch != null && ch.m_health > hp) { hp = ch.m_health; best = n; }
            }
            return best;
        }

        /// <summary>
        /// Fixed names for each biome, used only when the spawn scan finds nothing. Any biome not
        /// listed gets two names.
        /// </summary>
        private static string[] Table(Heightmap.Biome b)
        {
            // only where the animal exists on land, so nothing sits about in the air or swims where it does not survive
            switch (b)
            {
                case Heightmap.Biome.Meadows: return new[] { "Greyling", "Boar", "Neck" };
                case Heightmap.Biome.BlackForest: return new[] { "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman" };
                case Heightmap.Biome.Swamp: return new[] { "Draugr", "Draugr_Elite", "Draugr" };
                case Heightmap.Biome.Mountain: return new[] { "Wolf", "Fenring", "Ulv" };
                case Heightmap.Biome.Plains: return new[] { "Goblin", "GoblinBrute", "Goblin" };
                case Heightmap.Biome.DeepNorth: return new[] { "Seeker", "Dverger", "Seeker" };
                case Heightmap.Biome.AshLands: return new[] { "Charred_Melee", "Charred_Archer", "Charred_Twitcher" };
                default: return new[] { "Greydwarf", "Skeleton" };
            }
        }

        /// <summary>
        /// Per-copy state. Goal is the walk target, Wait the seconds left standing, Speed its own
        /// walking pace, Now the pace of the current leg and Phase the offset of its sway. Taken
        /// copies were hidden by Take and Flying ones are inside Fly; Update skips both.
        /// </summary>
        private sealed class One
        {
            public Transform Body;
            public Animator Anim;
            public bool HasSpeed, HasGround;
            public Vector3 Goal;
            public float Wait;
            public float Speed, Phase;
            public float Now;
            public bool Runner;
            public bool Taken, Flying;
            public string Prefab;
        }

        private readonly List<One> list = new List<One>();
        /// <summary>
        /// Unseeded generator for choices made while running. The seeded one in Start only shapes
        /// the first crowd.
        /// </summary>
        private readonly System.Random wander = new System.Random();

        // takes one of those near a point out of view, and gives where it stood
        public System.Nullable<Vector3> Take(Vector3 near)
        {
            // Each free copy is scored by squared distance times a random 0.6–1.6, so nearer
            // usually wins but not always. A copy at 4 m scoring 16·1.5=24 loses to one at 5 m
            // scoring 25·0.7=17.5.
            One pick = null; float best = float.MaxValue;
            foreach (var d in list)
            {
                if (d.Body == null || d.Taken || d.Flying) continue;
                float s = (d.Body.position - near).sqrMagnitude * (0.6f + (float)wander.NextDouble());
                if (s < best) { best = s; pick = d; }
            }
            // Null when every copy is taken, flying or destroyed.
            if (pick == null) return null;
            // Taken stays set until SetRing(false) clears it. Until then Update skips the copy and
            // Fly's landing leaves it hidden.
            pick.Taken = true;
            pick.Body.gameObject.SetActive(false);
            return pick.Body.position;
        }

        /// <summary>
        /// Ring must be assigned before the loop, because Spot reads it to pick ring or wedge spots
        /// for every copy.
        /// </summary>
        public void SetRing(bool on, Vector3 centre)
        {
            Ring = on;
            RingCentre = centre;
            foreach (var d in list)
            {
                if (d.Body == null) continue;
                // Leaving ring mode brings back every copy that Take hid.
                if (!on && d.Taken) { d.Taken = false; d.Body.gameObject.SetActive(true); }
                // put the ground near the player and let the gait carry the rest
                bool fine;
                var to = Spot(wander, out fine);
                // Setting Goal to the new position makes the copy pick a fresh goal on its next
                // walking frame.
                d.Body.position = to; d.Goal = to;
            }
        }

        // a thing going to a place is a thing seen going: it rises and is gone, then lands at the other end
        private void Fly(One d, Vector3 from, Vector3 to)
        {
            // The copy is hidden and MirrorSink.Play runs from the start toward a point 15 m up.
            // Its callback plays again from 15 m above the target down to it, and that callback is
            // Land.
            MirrorSound.Play(MirrorSound.Shape, from, 1f, 1f, 0.0f);
            d.Flying = true;
            d.Body.gameObject.SetActive(false);
            // Only the flat direction is used, so a height difference does not tilt the arcs. If
            // from equals to, the normalized zero vector adds no offset.
            var dir = to - from; dir.y = 0; dir = dir.normalized * 3f;
            var up = from + Vector3.up * 15f + dir;
            var down = to + Vector3.up * 15f - dir;
            // sent makes sure the first callback starts only one descent, even if it is called
            // twice.
            bool sent = false;
            MirrorSink.Play(d.Prefab, from, () => up, false, () =>
            {
                if (sent) return;
                sent = true;
                // a dream away from the player just lands; the ring holds one until it is gone
                if (this == null || !Ring) { Land(); return; }
                MirrorSink.Play(d.Prefab, to, () => down, false, Land, true, 0.3f);
            }, false, 0.3f);

            // Clears Flying even if the body is gone. The copy is shown only if Take has not
            // claimed it during the flight.
            void Land()
            {
                d.Flying = false;
                if (d.Body == null) return;
                d.Body.position = to; d.Goal = to;
                if (!d.Taken) d.Body.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Builds the crowd once. It needs the MirrorGlass and a loaded ZNetScene; otherwise list
        /// stays empty and Update idles.
        /// </summary>
        private void Start()
        {
            glass = GetComponent<MirrorGlass>();
            if (glass == null || ZNetScene.instance == null) return;
            shelf = new GameObject("PoV_MirrorDwellerShelf");
            shelf.SetActive(false); // the prefabs themselves are never seen, only the copies that are taken out of them
            shelf.transform.SetParent(transform, false);
            crowd = new GameObject("PoV_MirrorDwellers");

            var names = Of(Heightmap.FindBiome(transform.position));
            // The seed comes from the position, so the same mirror location gives the same mix.
            // For example, x=10 and z=20 give round(310+340)=650.
            var rng = new System.Random(Mathf.RoundToInt(transform.position.x * 31f + transform.position.z * 17f));
            for (int i = 0; i < Number; i++)
            {
                // Names are picked by index modulo the list length: with three names the copies go
                // A, B, C, A and so on.
                var one = Make(names[i % names.Length], rng);
                if (one != null) list.Add(one);
            }
            Plugin.Log?.LogInfo($"[Mirror] dwellers behind the glass: {list.Count}");
        }

        // one native, copied out of its prefab: its skin, its bones and its animator. No scripts, colliders or props come with it.
        private One Make(string prefab, System.Random rng)
        {
            // Copies only the Animator's GameObject, not the whole prefab, into the inactive
            // shelf. Then it strips behaviours and physics, hands every renderer to the glass,
            // reads which animator parameters exist and places the copy with Spot.
            var src = ZNetScene.instance.GetPrefab(prefab);
            var srcAnim = src != null ? src.GetComponentInChildren<Animator>(true) : null;
            if (srcAnim == null) return null;           // every one of these has an animator; a prefab without one is something else
            var go = GameObject.Instantiate(srcAnim.gameObject, shelf.transform);
            go.name = "PoV_MirrorDweller_" + prefab;

            // everything that could attack, trigger or emit is taken off; what is left is flesh and an animator
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(mb);
            foreach (var l in go.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(l);
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            // If anything here makes light, it would light the glass.
            foreach (var l in go.GetComponentsInChildren<Light>(true)) UnityEngine.Object.DestroyImmediate(l);
            foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
            foreach (var r in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);

            // hidden, and drawn only inside the glass; effects are switched off
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers are turned off by deactivating their
                // GameObject, which also hides anything below them.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) { r.gameObject.SetActive(false); continue; }
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Renderers are disabled and listed in glass.OnlyInside, and MirrorGlass decides
                // when they draw.
                r.enabled = false;
                glass.OnlyInside.Add(r);
            }
            var torn = new List<Renderer>();
            // MirrorShroud.Wrap fills torn with renderers it adds, and those get the same
            // treatment.
            MirrorShroud.Wrap(go, torn);
            foreach (var r in torn) { r.enabled = false; glass.OnlyInside.Add(r); }

            var d = new One
            {
                Prefab = prefab,
                Body = go.transform,
                Anim = go.GetComponent<Animator>(),
                Speed = 1.3f + (float)rng.NextDouble() * 1.1f,
                Runner = rng.NextDouble() < 0.4,
                Phase = (float)rng.NextDouble() * 10f
            };
            // Root motion is off so that only Update moves the body. AlwaysAnimate keeps the
            // animator running even though its renderers are disabled.
            d.Anim.applyRootMotion = false;
            d.Anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Parameters are checked once, so Update sets only the ones this controller actually
            // has.
            foreach (var p in d.Anim.parameters)
            {
                if (p.name == "forward_speed") d.HasSpeed = true;
                else if (p.name == "onGround") d.HasGround = true;
            }

            // worldPositionStays keeps the world pose. The scale is then reset from the source's
            // lossy scale times 0.95–1.3, since the copy no longer sits under the prefab's
            // parents.
            go.transform.SetParent(crowd.transform, true);
            go.transform.localScale = srcAnim.transform.lossyScale * (0.95f + (float)rng.NextDouble() * 0.35f);
            bool ok;
            { var spot = Spot(rng, out ok);
            go.transform.position = spot;
            go.transform.rotation = Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0);
            d.Goal = go.transform.position; }
            d.Wait = (float)rng.NextDouble() * 1.2f; // de-sync them, so they are not all turning the same way
            return d;
        }

        // inside the wedge in front of the glass, at ground level where there is ground
        public bool Ring;
        /// <summary>
        /// Ring centre, written by SetRing and read by Spot.
        /// </summary>
        public Vector3 RingCentre;

        /// <summary>
        /// In ring mode Spot takes a uniform angle and a radius between RingNear and RingFar around
        /// RingCentre, snapped to ground where there is ground. Otherwise it makes up to eight
        /// tries in the wedge, keeping one with ground within 5 m of the glass height and 0.2 m
        /// above water. If all fail, ok is false and the point Near in front of the glass is
        /// returned.
        /// </summary>
        private Vector3 Spot(System.Random rng, out bool ok)
        {
            if (Ring)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                float r = Mathf.Lerp(RingNear, RingFar, (float)rng.NextDouble());
                var w = RingCentre + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
                float gh;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(w, out gh)) w.y = gh;
                ok = true;
                return w;
            }
            for (int i = 0; i < 8; i++)
            {
                // Raising the draw to the power 1.6 favours short distances. A draw of 0.5 becomes
                // 0.33, so fwd = 3.5+0.33·18.5 ≈ 9.6 m instead of 12.75.
                float side = ((float)rng.NextDouble() - 0.5f) * 2f * (Far * 0.75f), fwd = Mathf.Lerp(Near, Far, Mathf.Pow((float)rng.NextDouble(), 1.6f));
                var w = transform.position + transform.right * side + transform.forward * fwd;
                float gh;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(w, out gh) && Mathf.Abs(gh - transform.position.y) < 5f && gh > ZoneSystem.instance.m_waterLevel + 0.2f)
                { w.y = gh; ok = true; return w; }
            }
            ok = false;
            return transform.position + transform.forward * Near;
        }

        /// <summary>
        /// crowd is not a child of this object, so it is destroyed here or it would outlive the
        /// mirror.
        /// </summary>
        private void OnDestroy()
        {
            if (crowd != null) UnityEngine.Object.Destroy(crowd);
        }

        private void Update()
        {
            if (glass == null || list.Count == 0) return;
            var p = Player.m_localPlayer;
            // Squared distance is compared with Sleep squared.
            bool awake = p != null && (p.transform.position - glass.Centre).sqrMagnitude < Sleep * Sleep;
            if (crowd != null && crowd.activeSelf != awake) crowd.SetActive(awake);
            if (!awake) return;

            // Staring happens only outside ring mode, within StareAt of the centre, with the
            // player on the side the normal points to. behind is glass.Across of the player's
            // position, and the copies turn toward it.
            bool stare = !Ring && p != null && Vector3.Distance(p.transform.position, glass.Centre) < StareAt && Vector3.Dot(p.transform.position - glass.Centre, glass.Normal) > 0f;
            var behind = stare ? glass.Across(p.transform.position) : Vector3.zero;
            float dt = Time.deltaTime;

            foreach (var d in list)
            {
                if (d.Body == null || d.Taken || d.Flying) continue;
                if (Ring)
                {
                    // In the ring it stays put with the others around it, turns to the player, and flies off only when
                    // the player comes too close.
                    Vector3 mine = d.Body.position;
                    if (p != null)
                    {
                        Vector3 to = p.transform.position - mine; to.y = 0f;
                        // Fleeing is measured on the flat distance only, so height does not
                        // matter.
                        if (to.sqrMagnitude < FleeAt * FleeAt)
                        {
                            // what was standing there flies off, and comes back somewhere else away from the player
                            var from = mine;
                            mine = Spot(wander, out _);
                            // A bound of 4·FleeAt² means a distance of 2·FleeAt, 14 m at 7. After
                            // six retries the last spot is used even if it is close.
                            for (int t = 6; t-- > 0 && (mine - p.transform.position).sqrMagnitude < FleeAt * FleeAt * 4f;) mine = Spot(wander, out _);
                            Fly(d, from, mine);
                            continue;
                        }
                        // Turns at 90 degrees a second. The speed parameter is damped to 0, so
                        // standing copies play idle.
                        if (to.sqrMagnitude > 0.01f) d.Body.rotation = Quaternion.RotateTowards(d.Body.rotation, Quaternion.LookRotation(to), 90f * dt);
                    }
                    if (d.HasSpeed) d.Anim.SetFloat("forward_speed", 0f, 0.15f, dt);
                    if (d.HasGround) d.Anim.SetBool("onGround", true);
                    continue;
                }

                var at = d.Body.position;
                float spd = 0f;

                // one that has come within a metre of the glass, or through it, is put back at a new spot
                if (!Ring && Vector3.Dot(at - glass.Centre, glass.Normal) < 1f)
                {
                    // A copy that reaches the glass jumps to a new spot without Fly or sound.
                    at = Spot(wander, out _);
                    d.Body.position = at; d.Goal = at;
                }

                // stare already implies the player exists, so this only adds the StareNear
                // distance check.
                bool turning = stare && (at - p.transform.position).sqrMagnitude < StareNear * StareNear;
                Vector3 wantLook;
                if (turning)
                {
                    wantLook = behind - at;
                    // A Wait of at least 0.6 s keeps the copy still briefly after the player
                    // leaves.
                    d.Wait = Mathf.Max(d.Wait, 0.6f);
                }
                else if (d.Wait > 0f)
                {
                    d.Wait -= dt;
                    // While waiting, spd stays 0, so the animator eases to idle.
                    wantLook = Ring && p != null ? (p.transform.position - at) : d.Body.forward;
                }
                else
                {
                    var heading = d.Goal - at; heading.y = 0f;
                    // Arriving within half a metre on the flat picks a new goal. 55% leave again
                    // at once and the rest pause 0.2–1.3 s; runners and 20% of the others run this
                    // leg.
                    if (heading.magnitude < 0.5f)
                    {
                        d.Goal = Spot(wander, out _);
                        // Some, mostly, stop where they are; some, mostly, move about. It is a mix.
                        d.Wait = Ring ? 4f + (float)wander.NextDouble() * 9f :
                            (wander.NextDouble() < 0.55 ? 0f : 0.2f + (float)wander.NextDouble() * 1.1f);
                        // runners and a few others run at a random pace; the rest walk at their own speed
                        d.Now = Ring ? d.Speed * 0.6f : (d.Runner || wander.NextDouble() < 0.2) ? (RunSpeed * (0.8f + (float)wander.NextDouble() * 0.5f)) : d.Speed;
                        wantLook = d.Body.forward;
                    }
                    else
                    {
                        if (d.Now <= 0f) d.Now = d.Speed;   // a night that started with it on the ring still has a pace when it comes back
                        var ahead = heading.normalized;
                        // not arriving by a ray: a step off to the side first, then onto the spot
                        var side = new Vector3(-heading.z, 0f, heading.x).normalized * Mathf.Sin(Time.time * 1.7f + d.Phase) * 0.45f;
                        wantLook = ahead + side;
                        spd = d.Now;
                        // The direction is normalized, so the sway changes direction but not pace.
                        at += wantLook.normalized * spd * dt;
                    }
                }

                // keep it on the ground
                float gh2;
                // Height eases 10·dt of the way toward the ground each frame, about a sixth at 60
                // fps, rather than snapping.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out gh2)) at.y = Mathf.Lerp(at.y, gh2, dt * 10f);

                wantLook.y = 0f;
                // Near-zero look vectors are skipped because LookRotation needs a direction.
                // Staring turns at up to 260 degrees a second, and everything else at 320.
                if (wantLook.sqrMagnitude > 0.01f)
                    d.Body.rotation = Quaternion.RotateTowards(d.Body.rotation, Quaternion.LookRotation(wantLook), (turning ? 260f : 320f) * dt);
                d.Body.position = at;
                if (d.HasSpeed) d.Anim.SetFloat("forward_speed", spd, 0.15f, dt);
                if (d.HasGround) d.Anim.SetBool("onGround", true);
            }
        }
    }
}
