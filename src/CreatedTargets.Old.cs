/*
 * Builds, spawns and tears down player-made destructible targets of four kinds (spore, ice
 * crystal, armour shard and mountain bell). After each ZNetScene.Awake, Ensure makes one hidden
 * template per kind in `prefabs`, and Create can only spawn a kind once its template exists.
 * Create evicts the creator's oldest targets past the limit and writes the stats to the ZDO.
 * Damage on the instances goes through the RPC_Damage prefix, and their destruction ends in
 * Destroyed, which runs a burst for each kind. This class only reads and clears `all`, and
 * `fading` marks deliberate removals so that Destroyed skips their burst.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class CreatedTargets
    {
        /// <summary>
        /// Live targets. Entries can be destroyed Unity objects, so every loop checks each one
        /// against null first.
        /// </summary>
        internal static readonly List<CreatedTarget> all = new List<CreatedTarget>();
        /// <summary>
        /// One template per kind, filled by Make. Create returns null for a kind that has no usable
        /// template.
        /// </summary>
        private static readonly Dictionary<CreatedKind, GameObject> prefabs = new Dictionary<CreatedKind, GameObject>();
        /// <summary>
        /// Targets removed on purpose by Fade or Silence. Destroyed takes a target's mark out when
        /// it sees it, so each mark suppresses exactly one burst.
        /// </summary>
        private static readonly HashSet<CreatedTarget> fading = new HashSet<CreatedTarget>();
        /// <summary>
        /// Inactive parent that persists across scene loads. Templates under it stay inactive in
        /// the hierarchy even after their own SetActive(true), so their components do not run.
        /// </summary>
        private static Transform shelf;

        public static IEnumerable<CreatedTarget> All => all;
        /// <summary>
        /// Counts of targets spawned by Create and removed by Expire. Nothing in this class resets
        /// them.
        /// </summary>
        public static int Made;
        public static int Expired;

        /// <summary>
        /// Holds the hit that passed the prefix while the original RPC_Damage runs, so code called
        /// inside it can read the hit. It is kept per thread.
        /// </summary>
        [System.ThreadStatic] internal static HitData lastHit;

        /// <summary>
        /// Target size for a spore model's dominant dimension when spore.scale is 2.2; see the
        /// spore sizing in Make.
        /// </summary>
        private const float SporeFit = 0.9f;

        /// <summary>
        /// Returning false from the prefix skips RPC_Damage, so the target takes no damage.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        private static class Hit
        {
            /// <summary>
            /// Runs ahead of prefixes that have normal priority, so they do not see hits that are
            /// dropped here.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Destructible __instance, HitData hit)
            {
                CreatedTarget made = __instance.GetComponent<CreatedTarget>();
                if (made == null) return true;

                // Bells ignore every hit, whoever owns them.
                if (made.Kind == CreatedKind.Bell)
                {
                    return false;
                }
                // Objects that are not created targets pass through untouched, and so does any
                // target on a client that does not own it. Only the owner filters and reacts.
                if (made.View == null || !made.View.IsOwner()) return true;

                // Only player attackers can damage a target. The spore and crystal hooks run
                // before the damage is applied.
                if (!(hit.GetAttacker() is Player)) return false;
                if (made.Kind == CreatedKind.Spore) Spores.Anchor(made, hit);
                if (made.Kind == CreatedKind.IceCrystal) Crystals.Struck(made, hit);

                lastHit = hit;
                return true;
            }

            /// <summary>
            /// The finalizer runs even when the original throws, so a stale hit never outlives this
            /// call.
            /// </summary>
            private static void Finalizer() => lastHit = null;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene
        {
            /// <summary>
            /// Ensure runs on every scene wake. Make keeps templates that already exist and only
            /// registers them again.
            /// </summary>
            private static void Postfix(ZNetScene __instance) => Ensure(__instance, ObjectDB.instance);
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ExitWorld
        {
            private static void Prefix()
            {
                // Clearing both sets stops stale entries from counting toward limits, or muting
                // bursts, in the next world.
                all.Clear();
                fading.Clear();
            }
        }

        /// <summary>
        /// Maps a kind to its stat subject. An armour shard gets None, so only the general stats
        /// apply to it.
        /// </summary>
        private static Subject ChipOf(CreatedKind k)
        {
            switch (k)
            {
                case CreatedKind.Spore: return Subject.Spore;
                case CreatedKind.IceCrystal: return Subject.IceCrystal;
                case CreatedKind.Bell: return Subject.Bell;
                default: return Subject.None;
            }
        }

        private static string NameOf(CreatedKind k)
        {
            switch (k)
            {
                case CreatedKind.Spore: return "PT_Spore";
                case CreatedKind.IceCrystal: return "PT_IceCrystal";
                case CreatedKind.Bell: return "PT_MountainBell";
                default: return "PT_ArmourShard";
            }
        }

        /// <summary>
        /// Builds the tunable key, for example (IceCrystal, "life") gives "crystal.life". Every
        /// kind other than the first three uses the "shard." prefix.
        /// </summary>
        private static string Knob(CreatedKind k, string what)
        {
            switch (k)
            {
                case CreatedKind.Spore: return "spore." + what;
                case CreatedKind.IceCrystal: return "crystal." + what;
                case CreatedKind.Bell: return "bell." + what;
                default: return "shard." + what;
            }
        }

        private static float Stat_(Player creator, Stat stat, Subject chip)
        {
            return Spores.Read(creator, stat, chip);
        }

        /// <summary>
        /// Adds the general Limit stat to the base limit, plus Constructs.Rows for bells or the
        /// kind's own Limit stat otherwise. For example, a base of 3 with 0.5 general and 0.6 spore
        /// gives 1.1, which floors to 1, so the limit is 4. The 1e-4 keeps a sum like 0.99995 from
        /// flooring to 0. The result is never below 1.
        /// </summary>
        public static int Limit(CreatedKind k, Player creator)
        {
            int compiled = Mathf.RoundToInt(Tunables.Of(Knob(k, "limit")));
            Subject chip = ChipOf(k);
            float more = Stat_(creator, Stat.Limit, Subject.None)
                + (k == CreatedKind.Bell
                    ? Constructs.Rows(creator, Stat.Limit, chip)
                    : chip == Subject.None ? 0f : Stat_(creator, Stat.Limit, chip));
            return Mathf.Max(1, compiled + Mathf.FloorToInt(more + 1e-4f));
        }

        /// <summary>
        /// Passes the base seconds to Constructs.Seconds along with the kind's StatusDurationPct.
        /// Armour shards pass 0 for that percentage.
        /// </summary>
        public static float Life(CreatedKind k, Player creator)
        {
            float seconds = Tunables.Of(Knob(k, "life"));
            Subject chip = ChipOf(k);
            return Constructs.Seconds(seconds, creator, chip,
                chip != Subject.None ? Stat_(creator, Stat.StatusDurationPct, chip) : 0f, 1f);
        }

        /// <summary>
        /// Bells use Bells.RadiusFor. Other kinds scale the base radius by 1 plus the general and
        /// kind AreaPct, and that factor is at least 0.1. For example, base 2 with 0.25 + 0.15
        /// gives 2.8, while an area total of -1.5 gives 0.2.
        /// </summary>
        public static float RadiusOf(CreatedKind k, Player creator)
        {
            float compiled = Tunables.Of(Knob(k, "radius"));
            Subject chip = ChipOf(k);
            if (k == CreatedKind.Bell) return Bells.RadiusFor(compiled, creator);
            float area = Stat_(creator, Stat.AreaPct, Subject.None)
                + (chip == Subject.None ? 0f : Stat_(creator, Stat.AreaPct, chip));
            return compiled * Mathf.Max(.1f, 1f + area);
        }

        /// <summary>
        /// Grows geometrically with the difficulty stage, which is clamped to 0..7. For example, a
        /// base of 10 with growth 1.5 at stage 2 gives 22.5.
        /// </summary>
        public static float BasePower(Vector3 at)
        {
            int step = Mathf.Clamp((int)EnemyDifficulty.StageAt(at), 0, 7);
            return Tunables.Of("created.base") * Mathf.Pow(Tunables.Of("created.stage-growth"), step);
        }

        /// <summary>
        /// Prefers the target's last hit point when it lies within the target's radius plus 2 of
        /// its centre point; otherwise uses the target's transform position. For example, with
        /// radius 1 a hit 2.5 away is used and one 3.5 away is not. A zero point counts as unset.
        /// The chosen point is then passed through Floor.Under.
        /// </summary>
        public static Vector3 AtHit(Character target)
        {
            Vector3 centre = target.transform.position;
            HitData last = target.m_lastHit;
            if (last != null && last.m_point != Vector3.zero)
            {
                Vector3 onModel = last.m_point - target.GetCenterPoint();
                float span = target.GetRadius() + 2f;
                if (onModel.sqrMagnitude <= span * span) centre = last.m_point;
            }
            return Floor.Under(centre, 0.5f, 3f);
        }

        /// <summary>
        /// Defaults the creator to the local player. Returns null when there is no creator or no
        /// template for the kind.
        /// </summary>
        public static CreatedTarget Create(CreatedKind k, Vector3 at, float power, Player creator = null)
        {
            creator = creator ?? Player.m_localPlayer;
            if (creator == null || !prefabs.TryGetValue(k, out GameObject prefab) || prefab == null) return null;

            int limit = Limit(k, creator);
            long by = creator.GetPlayerID();
            var mine = new List<CreatedTarget>();
            foreach (CreatedTarget c in all)
            {
                if (c != null && c.Kind == k && c.Owner == by) mine.Add(c);
            }

            // Fades the creator's oldest targets of this kind so that one slot is free. For
            // example, with limit 3 and 3 existing, index 0 is faded, leaving 2 plus the new one.
            // With limit 2 and 4 existing, 3 are faded.
            if (mine.Count >= limit)
            {
                mine.Sort((a, b) => a.Born.CompareTo(b.Born));
                for (int i = 0; i <= mine.Count - limit; i++) Fade(mine[i]);
            }

            // Gives each spawn a random rotation around the vertical axis.
            CreatedTarget made = Object.Instantiate(prefab, at,
                Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)).GetComponent<CreatedTarget>();
            Made++;

            // The stats go on the ZDO so that they travel with the networked object. The birth
            // time is in milliseconds, taken from network time when ZNet exists and from local
            // time otherwise.
            ZDO z = made.View.GetZDO();
            z.Set("pt.ct.owner", by);
            z.Set("pt.ct.creator", creator.GetZDOID());
            z.Set("pt.ct.born", (long)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds()
                                        : Time.timeAsDouble) * 1000.0));
            z.Set("pt.ct.life", Life(k, creator));
            z.Set("pt.ct.pow", power);
            z.Set("pt.ct.rad", RadiusOf(k, creator));
            // Scales the template health by the creator's durability factor and stores it as both
            // the maximum and the current health.
            if (made.Body != null)
            {
                float health = made.Body.m_health
                    * Constructs.DurabilityFactor(creator, ChipOf(k));
                z.Set("pt.ct.max", health);
                z.Set(ZDOVars.s_health, health);
            }

            // Bells spawn without an effect; each of the other kinds plays its own cue slightly
            // above the spawn point.
            if (k != CreatedKind.Bell)
            {
                WaveFx.Play(k == CreatedKind.Spore ? WaveFx.Cue.SporeBlast
                          : k == CreatedKind.IceCrystal ? WaveFx.Cue.Chill
                          : WaveFx.Cue.ShardBreak, at + Vector3.up * .3f, Vector3.up, .8f);
            }
            return made;
        }

        /// <summary>
        /// Scans every kind and owner. The comparison is strict, so a target exactly at the range
        /// is excluded, and on equal distances the earlier entry in the list wins.
        /// </summary>
        public static CreatedTarget NearestFor(Vector3 at, float range, HashSet<GameObject> skip)
        {
            CreatedTarget best = null;
            float bestSq = range * range;
            foreach (CreatedTarget c in all)
            {
                if (c == null) continue;
                if (skip != null && skip.Contains(c.gameObject)) continue;
                float sq = (c.transform.position - at).sqrMagnitude;
                if (sq >= bestSq) continue;
                bestSq = sq;
                best = c;
            }
            return best;
        }

        /// <summary>
        /// Fades at most one target per call: the first non-bell owned by the local player within
        /// the radius, including the edge. It plays the consumed cue and returns true, or returns
        /// false when nothing matched.
        /// </summary>
        public static bool ConsumeNear(Vector3 at, float radius)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return false;

            foreach (CreatedTarget c in all)
            {
                if (c == null) continue;
                if (c.Owner != me.GetPlayerID()) continue;
                if (c.Kind == CreatedKind.Bell) continue;
                if ((c.transform.position - at).sqrMagnitude > radius * radius) continue;
                Fade(c, true);
                return true;
            }
            return false;
        }

        public static void HitArea(Player from, Vector3 at, float radius, HitTag tags)
        {
            if (from == null) return;

            // Loops over a snapshot, so any change made to `all` while Damage runs does not affect
            // the iteration.
            foreach (CreatedTarget c in all.ToArray())
            {
                if (c == null || c.Body == null) continue;
                if ((c.transform.position - at).sqrMagnitude > radius * radius) continue;

                var hit = new HitData
                {
                    m_point = c.transform.position,
                    m_dir = (c.transform.position - at).normalized,
                    m_hitType = HitData.HitType.PlayerHit,
                };
                // One point of blunt damage from a player, so the prefix lets it through for owned
                // non-bell targets; bells drop it.
                hit.m_damage.m_blunt = 1f;
                hit.SetAttacker(from);
                c.Body.Damage(hit);
            }
        }

        /// <summary>
        /// Only the owner of a valid view can expire a target. Destroyed runs with no hit, so the
        /// burst still happens unless the target is marked in `fading`.
        /// </summary>
        public static void Expire(CreatedTarget c)
        {
            if (c == null || c.View == null || !c.View.IsValid() || !c.View.IsOwner()) return;
            Expired++;
            Destroyed(c, null);
            ZNetScene.instance?.Destroy(c.gameObject);
        }

        /// <summary>
        /// Claims ownership before destroying, and marks the target in `fading` so that Destroyed
        /// skips its burst. The cue depends on whether the target was consumed and on its kind.
        /// </summary>
        public static void Fade(CreatedTarget c, bool consumed = false)
        {
            if (c == null || c.View == null || !c.View.IsValid()) return;
            if (!c.View.IsOwner()) c.View.ClaimOwnership();
            fading.Add(c);
            WaveFx.Play(consumed ? WaveFx.Cue.Consumed
                      : c.Kind == CreatedKind.Bell ? WaveFx.Cue.BellFade
                      : c.Kind == CreatedKind.IceCrystal ? WaveFx.Cue.CrystalMelt
                      : WaveFx.Cue.SporeBlast,
                c.transform.position, Vector3.up, .5f);
            ZNetScene.instance?.Destroy(c.gameObject);
        }

        /// <summary>
        /// Marks a target so that its next Destroyed call skips the burst, without destroying it.
        /// </summary>
        public static void Silence(CreatedTarget c)
        {
            if (c != null) fading.Add(c);
        }

        internal static void Destroyed(CreatedTarget c, HitData hit)
        {
            // fading.Remove both tests for the mark and clears it. Only the owner runs the burst,
            // and bells have no burst case.
            if (c == null || fading.Remove(c) || c.View == null || !c.View.IsOwner()) return;

            try
            {
                switch (c.Kind)
                {
                    case CreatedKind.Spore: Spores.Burst(c, hit, null); break;
                    case CreatedKind.IceCrystal: Crystals.Burst(c, hit); break;
                    case CreatedKind.ArmourShard: Shards.Burst(c, hit); break;
                }
            }
            catch (System.Exception e)
            {
                Guard.Report("созданная цель", e);
            }
        }

        /// <summary>
        /// One exception stops the kinds that follow it from being built in this pass.
        /// </summary>
        private static void Ensure(ZNetScene scene, ObjectDB db)
        {
            try
            {
                Make(CreatedKind.Spore, db, scene, "MushroomSmokePuff", "MushroomJotunPuffs", 1f, .45f);
                Make(CreatedKind.IceCrystal, db, scene, "Crystal", "FreezeGland", Tunables.Of("crystal.durability"), .45f);
                Make(CreatedKind.ArmourShard, db, scene, "IronScrap", "BronzeScrap", 1f, .3f);
                Make(CreatedKind.Bell, db, scene, "Bell", "Bell", Tunables.Of("bell.durability"), 1f);
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogError("Created targets: " + e);
            }
        }

        private static void Make(CreatedKind k, ObjectDB db, ZNetScene scene,
            string look, string fallback, float health, float radius)
        {
            // An existing template skips the build and is only registered again at the end.
            if (!prefabs.TryGetValue(k, out GameObject made) || made == null)
            {
                // Tries the item prefab and then the scene prefab for `look`, then both again for
                // `fallback`. If none of them is found, the kind is left without a template.
                GameObject asset = db?.GetItemPrefab(look) ?? scene?.GetPrefab(look)
                    ?? db?.GetItemPrefab(fallback) ?? scene?.GetPrefab(fallback);
                if (asset == null) return;

                if (shelf == null)
                {
                    shelf = new GameObject("PT_Created_Templates").transform;
                    shelf.gameObject.SetActive(false);
                    Object.DontDestroyOnLoad(shelf.gameObject);
                }

                made = new GameObject(NameOf(k));
                made.transform.SetParent(shelf, false);
                made.SetActive(false);

                // The view is not persistent, so spawned targets are not kept in the saved world.
                var view = made.AddComponent<ZNetView>();
                view.m_persistent = false;
                view.m_type = ZDO.ObjectType.Default;

                // The template gets the given health, accepts every tool tier, makes no hit or
                // destroy noise and has ttl 0.
                var damage = made.AddComponent<Destructible>();
                damage.m_health = health;
                damage.m_minToolTier = 0;
                damage.m_destructibleType = DestructibleType.Default;
                damage.m_hitNoise = 0f;
                damage.m_destroyNoise = 0f;
                damage.m_ttl = 0f;

                made.layer = LayerMask.NameToLayer("hitbox");
                // BellLook builds the bell's model, and the bell returns early without the sphere
                // collider.
                if (k == CreatedKind.Bell)
                {
                    BellLook.Build(made, asset, scene);
                    made.AddComponent<CreatedTarget>().Kind = k;
                    made.SetActive(true);
                    prefabs[k] = made;
                    Content.Prefab(made);
                    return;
                }

                // Raising the centre by the radius puts the sphere's bottom at the object's
                // origin, so it rests on the ground.
                var body = made.AddComponent<SphereCollider>();
                body.radius = radius;
                body.center = Vector3.up * radius;

                Transform model = asset.transform.Find("attach") ?? asset.transform;
                float size = Tunables.Of(k == CreatedKind.IceCrystal ? "crystal.scale" : "spore.scale");
                // Normalises spore models by their height, with the horizontal sizes weighted by
                // 0.6. For example, a raw size of (1, 3, 1) gives 3, and with spore.scale 2.2 the
                // size is 0.9 / 3 × 1 = 0.3, a height of 0.9.
                if (k == CreatedKind.Spore)
                {
                    Vector3 raw = SizeOf(model);
                    float biggest = Mathf.Max(raw.y, raw.x * .6f, raw.z * .6f);
                    if (biggest > .001f) size = SporeFit / biggest * (size / 2.2f);
                }
                GameObject visual = BuildVisual(made.transform, model, size);
                if (k == CreatedKind.Spore) Poisonous(visual);

                made.AddComponent<CreatedTarget>().Kind = k;
                made.SetActive(true);
                prefabs[k] = made;
            }
            Content.Prefab(made);
        }

        /// <summary>
        /// Caches one translucency-raised copy per source material, so repeated builds share the
        /// copies.
        /// </summary>
        private static readonly Dictionary<Material, Material> readable = new Dictionary<Material, Material>();

        /// <summary>
        /// Flattens the model's visible LOD 0 meshes into a "visual" child laid out in the model's
        /// local space and collects their bounds. It then scales the child uniformly, or per axis
        /// to `fit`, and rests its lowest point near `floor`.
        /// </summary>
        internal static GameObject BuildVisual(Transform root, Transform model, float scale,
            Vector3 fit = default, float floor = 0f)
        {
            var visual = new GameObject("visual");
            visual.transform.SetParent(root, false);
            visual.layer = 0;

            Matrix4x4 toRoot = model.worldToLocalMatrix;
            bool any = false;
            Bounds bounds = default;

            // Renderers that only belong to the lower-detail LOD levels are skipped,
            // so only what LOD 0 draws is copied.
            HashSet<Renderer> behind = null;
            LOD[] tiers = model.GetComponentInChildren<LODGroup>(true)?.GetLODs();
            if (tiers != null && tiers.Length > 1)
            {
                behind = new HashSet<Renderer>();
                for (int i = 1; i < tiers.Length; i++)
                    foreach (Renderer renderer in tiers[i].renderers)
                        if (renderer != null) behind.Add(renderer);
                // Renderers that LOD 0 also uses are kept, even if lower levels list them.
                foreach (Renderer kept in tiers[0].renderers) behind.Remove(kept);
            }

            foreach (MeshFilter part in model.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer paint = part.GetComponent<MeshRenderer>();
                // Skips disabled renderers, renderers without a mesh and parts under an inactive
                // parent.
                if (paint == null || !paint.enabled || part.sharedMesh == null) continue;
                if (!Shown(part.transform, model)) continue;
                if (behind != null && behind.Contains(paint)) continue;

                // The part's transform in model space. It is stored as position, rotation and
                // scale, so any shear is lost.
                Matrix4x4 m = toRoot * part.transform.localToWorldMatrix;

                var copy = new GameObject("part");
                copy.transform.SetParent(visual.transform, false);
                copy.layer = 0;
                copy.transform.localPosition = m.GetColumn(3);
                copy.transform.localRotation = m.rotation;
                copy.transform.localScale = m.lossyScale;
                copy.AddComponent<MeshFilter>().sharedMesh = part.sharedMesh;
                var renderer = copy.AddComponent<MeshRenderer>();
                Material[] coloured = paint.sharedMaterials;
                for (int i = 0; i < coloured.Length; i++) coloured[i] = Readable(coloured[i]);
                renderer.sharedMaterials = coloured;

                // Puts the eight corners of the mesh bounds into visual space to grow the combined
                // bounds.
                Bounds local = part.sharedMesh.bounds;
                Matrix4x4 place = Matrix4x4.TRS(copy.transform.localPosition,
                    copy.transform.localRotation, copy.transform.localScale);
                for (int c = 0; c < 8; c++)
                {
                    // The bits of c choose each corner's sign; for example, c = 5 gives (+, −, +).
                    Vector3 corner = place.MultiplyPoint3x4(local.center
                        + Vector3.Scale(local.extents, new Vector3(
                            (c & 1) == 0 ? -1 : 1,
                            (c & 2) == 0 ? -1 : 1,
                            (c & 4) == 0 ? -1 : 1)));
                    if (!any) { bounds = new Bounds(corner, Vector3.zero); any = true; }
                    else bounds.Encapsulate(corner);
                }
            }

            // With no meshes, the empty visual is left unscaled at the origin.
            if (!any) return visual;

            // Without `fit`, the scale is uniform. With it, each axis is scaled to the target
            // size, and sizes are floored at 0.01. For example, fit (1, 2, 1) on bounds (0.5, 4,
            // 2) gives (2, 0.5, 0.5).
            Vector3 scaleBy = fit == default
                ? Vector3.one * scale
                : new Vector3(fit.x / Mathf.Max(bounds.size.x, .01f),
                              fit.y / Mathf.Max(bounds.size.y, .01f),
                              fit.z / Mathf.Max(bounds.size.z, .01f));
            visual.transform.localScale = scaleBy;
            Vector3 scaled = Vector3.Scale(bounds.center, scaleBy);
            // Lowers the visual 0.05 below `floor`, and centres it horizontally only when fitting.
            // For example, bounds.min.y of -0.2 at scale 2 with floor 0 gives y = 0.35.
            visual.transform.localPosition = new Vector3(
                fit == default ? 0f : -scaled.x,
                floor - bounds.min.y * scaleBy.y - .05f,
                fit == default ? 0f : -scaled.z);
            return visual;
        }

        /// <summary>
        /// Builds a throwaway copy at scale 1 under an inactive object and measures its combined
        /// mesh bounds. It returns zero when there are no meshes.
        /// </summary>
        private static Vector3 SizeOf(Transform model)
        {
            var scratch = new GameObject("measure");
            scratch.SetActive(false);
            try
            {
                GameObject v = BuildVisual(scratch.transform, model, 1f);
                bool any = false;
                Bounds all = default;
                foreach (MeshFilter part in v.GetComponentsInChildren<MeshFilter>(true))
                {
                    Bounds local = part.sharedMesh.bounds;
                    Matrix4x4 m = v.transform.worldToLocalMatrix * part.transform.localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                                        (i & 4) == 0 ? -1 : 1)));
                        if (!any) { all = new Bounds(corner, Vector3.zero); any = true; }
                        else all.Encapsulate(corner);
                    }
                }
                return any ? all.size : Vector3.zero;
            }
            finally
            {
                Object.Destroy(scratch);
            }
        }

        private static readonly Color SporeGlow = new Color(.35f, 1f, .12f);
        private static readonly Dictionary<Material, Material> green = new Dictionary<Material, Material>();

        /// <summary>
        /// Swaps each emissive material for a cached copy whose glow is SporeGlow at the original
        /// peak channel. For example, an emission of (0.2, 0.5, 0.1) has strength 0.5 and becomes
        /// (0.175, 0.5, 0.06). An emission of 0.01 or less is copied unchanged.
        /// </summary>
        private static void Poisonous(GameObject visual)
        {
            foreach (MeshRenderer draw in visual.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] paint = draw.sharedMaterials;
                for (int i = 0; i < paint.Length; i++)
                {
                    Material coloured = paint[i];
                    if (coloured == null || !coloured.HasProperty("_EmissionColor")) continue;

                    if (!green.TryGetValue(coloured, out Material recoloured) || recoloured == null)
                    {
                        recoloured = new Material(coloured) { name = coloured.name + " (spore)" };
                        Color was = coloured.GetColor("_EmissionColor");
                        float strength = Mathf.Max(was.r, was.g, was.b);
                        if (strength > .01f) recoloured.SetColor("_EmissionColor", SporeGlow * strength);
                        green[coloured] = recoloured;
                    }
                    paint[i] = recoloured;
                }
                draw.sharedMaterials = paint;
            }
        }

        /// <summary>
        /// Walks up from the part and returns false at the first inactive object, stopping before
        /// `model`, whose own state is not checked.
        /// </summary>
        private static bool Shown(Transform t, Transform model)
        {
            for (; t != null && t != model; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// Raises any alpha below 0.6 to 0.6 on a cached copy; for example, 0.2 becomes 0.6.
        /// Materials at or above 0.6, or without _Color, are returned unchanged.
        /// </summary>
        private static Material Readable(Material m)
        {
            if (m == null || !m.HasProperty("_Color") || m.color.a >= .6f) return m;
            if (!readable.TryGetValue(m, out Material placard) || placard == null)
            {
                placard = new Material(m) { name = m.name + " (readable)" };
                Color kept = placard.color;
                kept.a = .6f;
                placard.color = kept;
                readable[m] = placard;
            }
            return placard;
        }

    }
}
