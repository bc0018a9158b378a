/*
 * Places short-lived strikeable objects for players from one hidden template per kind, builds
 * those templates when the network scene wakes, and removes the objects again by expiry, fading or
 * hits. Create applies the owner's per-kind limit by fading that owner's oldest targets first,
 * then writes owner, birth time, life, power, radius and durability into the new object's ZDO.
 * Fade and Silence put a target into fading, so a later Destroyed call for it skips its kind's
 * burst. A high-priority prefix on Destructible.RPC_Damage filters hits and keeps the hit in
 * lastHit while the game handles it. Leaving the world clears the shared lists.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Real attackable objects: spores, ice crystals, armour shards, bells, rock spikes and
    // earth walls. Each kind's prefab is built once at load - a game model's look with one
    // ZNetView, a Destructible, and our CreatedTarget script.
    [HarmonyPatch]
    public static class CreatedTargets
    {
        /// <summary>
        /// The live targets read by Create, NearestFor, ConsumeNear and HitArea; each loop skips
        /// entries that compare equal to null, since a destroyed Unity object does.
        /// </summary>
        internal static readonly List<CreatedTarget> all = new List<CreatedTarget>();
        /// <summary>
        /// One template per kind, filled by Make; Create returns null for a kind whose template
        /// could not be built.
        /// </summary>
        private static readonly Dictionary<CreatedKind, GameObject> prefabs = new Dictionary<CreatedKind, GameObject>();
        // faded on purpose - their destruction plays no burst.
        private static readonly HashSet<CreatedTarget> fading = new HashSet<CreatedTarget>();
        /// <summary>
        /// An inactive parent kept across scene loads, so templates parked under it never wake or
        /// show in the world.
        /// </summary>
        private static Transform shelf;
        /// <summary>
        /// Running counts bumped by Create and Expire; nothing here resets them.
        /// </summary>
        public static int Made, Expired;
        /// <summary>
        /// The largest spore extent, before the scale knob is applied (see the spore scaling in
        /// Make).
        /// </summary>
        private const float SporeFit = 0.9f;

        public static IEnumerable<CreatedTarget> All
        {
            get { return all; }
        }

        // The subject each kind's stats are read under.
        internal static Subject ChipOf(CreatedKind k)
        {
            // Armour shards map to Subject.None, so they read only the general stat rows.
            return k == CreatedKind.Spore ? Subject.Spore : k == CreatedKind.IceCrystal ? Subject.IceCrystal
                : k == CreatedKind.Bell ? Subject.Bell : k == CreatedKind.RockSpike ? Subject.RockSpike
                : k == CreatedKind.EarthWall ? Subject.EarthWall : Subject.None;
        }
        /// <summary>
        /// Any kind not listed, armour shards included, gets the shard name.
        /// </summary>
        private static string NameOf(CreatedKind k)
        {
            return k == CreatedKind.Spore ? "PT_Spore" : k == CreatedKind.IceCrystal ? "PT_IceCrystal"
                : k == CreatedKind.RockSpike ? "PT_RockSpike" : k == CreatedKind.Bell ? "PT_MountainBell"
                : k == CreatedKind.EarthWall ? "PT_EarthWall" : "PT_ArmourShard";
        }
        /// <summary>
        /// Builds tunable keys such as "crystal.life" or "wall.limit"; unlisted kinds fall to the
        /// "shard." prefix.
        /// </summary>
        private static string Knob(CreatedKind k, string what)
        {
            return (k == CreatedKind.Spore ? "spore." : k == CreatedKind.IceCrystal ? "crystal."
                : k == CreatedKind.RockSpike ? "spike." : k == CreatedKind.Bell ? "bell."
                : k == CreatedKind.EarthWall ? "wall." : "shard.") + what;
        }
        /// <summary>
        /// Solid kinds are built by Gems.HandConstructs, take hits from any attacker, and play
        /// their effects with no direction.
        /// </summary>
        internal static bool Solid(CreatedKind k) { return k == CreatedKind.RockSpike || k == CreatedKind.EarthWall; }

        // Its life: base x stat x the link. Its count: from the owner's links when it is made.
        private static float Stat_(Player creator, Stat stat, Subject chip) { return Spores.Read(creator, stat, chip); }
        /// <summary>
        /// Base limit plus the general Limit stat plus the kind's own (bells read theirs from
        /// Constructs.Rows), floored. Example: base 3, general 0.5, spore 0.6 gives extra 1.1,
        /// floor 1, limit 4. The 1e-4 nudge keeps a sum such as 0.99999 from losing a whole. The
        /// result is never below 1.
        /// </summary>
        public static int Limit(CreatedKind k, Player creator)
        {
            int baseLimit = Mathf.RoundToInt(Tunables.Of(Knob(k, "limit")));
            Subject s = ChipOf(k);
            float extra = Stat_(creator, Stat.Limit, Subject.None) + (k == CreatedKind.Bell ? Constructs.Rows(creator, Stat.Limit, s) : s != Subject.None ? Stat_(creator, Stat.Limit, s) : 0f);
            return Mathf.Max(1, baseLimit + Mathf.FloorToInt(extra + 1e-4f));
        }
        /// <summary>
        /// The tunable life in seconds goes through Constructs.Seconds with the kind's
        /// StatusDurationPct; armour shards pass 0 as the extra.
        /// </summary>
        public static float Life(CreatedKind k, Player creator)
        {
            float knob = Tunables.Of(Knob(k, "life"));
            Subject s = ChipOf(k);
            return Constructs.Seconds(knob, creator, s, s != Subject.None ? Stat_(creator, Stat.StatusDurationPct, s) : 0f, 1f);
        }
        /// <summary>
        /// Bells defer entirely to Bells.RadiusFor.
        /// </summary>
        public static float RadiusOf(CreatedKind k, Player creator)
        {
            float baseRadius = Tunables.Of(Knob(k, "radius"));
            Subject s = ChipOf(k);
            if (k == CreatedKind.Bell)
            {
                return Bells.RadiusFor(baseRadius, creator);
            }
            float stat = Stat_(creator, Stat.AreaPct, Subject.None) + (s != Subject.None ? Stat_(creator, Stat.AreaPct, s) : 0f);
            // The multiplier is 1 plus the general and kind AreaPct, never below 0.1: base 2 with
            // stats summing to -1.2 gives 2 × 0.1 = 0.2.
            return baseRadius * Mathf.Max(0.1f, 1f + stat);
        }

        // Base power, grown once per stage of the spot.
        public static float BasePower(Vector3 at)
        {
            // The stage is clamped to 0..7, so power grows by at most growth^7. Example: base 10,
            // growth 1.2, stage 3 gives 10 × 1.728 = 17.28.
            int stage = Mathf.Clamp((int)EnemyDifficulty.StageAt(at), 0, 7);
            return Tunables.Of("created.base") * Mathf.Pow(Tunables.Of("created.stage-growth"), stage);
        }

        // Where it lands - where the last hit struck the body (if near it), else the body's
        // position, dropped to the floor.
        public static Vector3 AtHit(Character target)
        {
            Vector3 at = target.transform.position;
            HitData h = target.m_lastHit;
            // A zero point counts as no hit. Otherwise the point must lie within the body's radius
            // plus 2 of its centre: a radius of 1 accepts points up to 3 away.
            if (h != null && h.m_point != Vector3.zero && (h.m_point - target.GetCenterPoint()).sqrMagnitude <= (target.GetRadius() + 2f) * (target.GetRadius() + 2f))
            {
                at = h.m_point;
            }
            return Floor.Under(at, 0.5f, 3f);
        }

        // Place one for its creator. No creator -> nothing. A creator at their limit of this
        // kind fades the oldest first.
        public static CreatedTarget Create(CreatedKind k, Vector3 at, float power, Player creator = null, Quaternion? facing = null, int atLeast = 0)
        {
            // With no creator given, the local player owns it.
            creator = creator ?? Player.m_localPlayer;
            if (creator == null || !prefabs.TryGetValue(k, out GameObject prefab) || prefab == null)
            {
                return null;
            }
            // atLeast can raise the limit but never lower it.
            int limit = Mathf.Max(atLeast, Limit(k, creator));
            long id = creator.GetPlayerID();
            // Making another of this kind takes over for the ones that have been there the longest.
            List<CreatedTarget> older = new List<CreatedTarget>();
            // Counts only this owner's targets of this kind, matched by player ID.
            foreach (CreatedTarget t in all)
            {
                if (t != null && t.Kind == k && t.Owner == id)
                {
                    older.Add(t);
                }
            }
            if (older.Count >= limit)
            {
                older.Sort((a, b) => a.Born.CompareTo(b.Born));
                // Fades count − limit + 1 of the oldest, by Born, so with the new one there are
                // exactly limit. Example: limit 3 and 4 existing gives end = 1, so two fade and 2
                // + 1 = 3 remain.
                for (int i = 0, end = older.Count - limit; i <= end; i++)
                {
                    Fade(older[i]);
                }
            }
            // Without a facing, the target gets a random yaw.
            CreatedTarget target = UnityEngine.Object.Instantiate(prefab, at, facing ?? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).GetComponent<CreatedTarget>();
            Made++;
            var zdo = target.View.GetZDO();
            zdo.Set("pt.ct.owner", id);
            zdo.Set("pt.ct.creator", creator.GetZDOID());
            // Birth time is stored in milliseconds of network time, or local Unity time when there
            // is no ZNet.
            zdo.Set("pt.ct.born", (long)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble) * 1000.0));
            zdo.Set("pt.ct.life", Life(k, creator));
            zdo.Set("pt.ct.pow", power);
            zdo.Set("pt.ct.rad", RadiusOf(k, creator));
            if (target.Body != null)
            {
                // Durability is the template's health times the creator's factor. It is written
                // both as the maximum and as current health, so the target starts full.
                float max = target.Body.m_health * Constructs.DurabilityFactor(creator, ChipOf(k));
                zdo.Set("pt.ct.max", max);
                zdo.Set(ZDOVars.s_health, max);
            }
            // Bells play no creation cue. Solid kinds get a zero direction, the rest point up.
            if (k != CreatedKind.Bell)
            {
                WaveFx.Play(k == CreatedKind.Spore ? WaveFx.Cue.SporePuff : k == CreatedKind.IceCrystal ? WaveFx.Cue.CrystalMade : k == CreatedKind.EarthWall ? WaveFx.Cue.WallMade : k == CreatedKind.RockSpike ? WaveFx.Cue.SpikeMade : WaveFx.Cue.ShardMade, at + Vector3.up * 0.3f, Solid(k) ? Vector3.zero : Vector3.up, 0.8f);
            }
            return target;
        }

        // The nearest target within range that is not in skip.
        public static CreatedTarget NearestFor(Vector3 at, float range, HashSet<GameObject> skip)
        {
            CreatedTarget best = null;
            // Starting from range² means only targets strictly inside range qualify, of any owner
            // or kind; null when none does.
            float bestSq = range * range;
            foreach (CreatedTarget t in all)
            {
                if (t == null || (skip != null && skip.Contains(t.gameObject)))
                {
                    continue;
                }
                float d = (t.transform.position - at).sqrMagnitude;
                if (d < bestSq)
                {
                    bestSq = d;
                    best = t;
                }
            }
            return best;
        }

        // Consumes one of the local player's targets within radius of at. A bell is not
        // consumed - it is the thing that is struck.
        public static bool ConsumeNear(Vector3 at, float radius)
        {
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return false;
            }
            foreach (CreatedTarget t in all)
            {
                // Takes the first match in list order, not the nearest, and stops after one.
                if (t != null && t.Owner == me.GetPlayerID() && t.Kind != CreatedKind.Bell && (t.transform.position - at).sqrMagnitude <= radius * radius)
                {
                    Fade(t, true);
                    return true;           // which kind need not matter
                }
            }
            return false;
        }

        // Every target within radius of at - each through its own hit.
        public static void HitArea(Player from, Vector3 at, float radius, HitTag tags)
        {
            if (from == null)
            {
                return;
            }
            // Walks a snapshot, so any change damage makes to all cannot disturb the loop.
            foreach (CreatedTarget t in all.ToArray())
            {
                if (t == null || t.Body == null || (t.transform.position - at).sqrMagnitude > radius * radius)
                {
                    continue;
                }
                // Every target in range, whoever owns it, takes a 1-blunt player hit from from;
                // bells still refuse it in the Hit prefix.
                HitData h = new HitData { m_point = t.transform.position, m_dir = (t.transform.position - at).normalized, m_hitType = HitData.HitType.PlayerHit };
                h.m_damage.m_blunt = 1f;
                h.SetAttacker(from);
                t.Body.Damage(h);
            }
        }

        // Its limited life ran out - its burst plays, and it is removed.
        public static void Expire(CreatedTarget target)
        {
            // Only the owning client expires it. Destroyed gets a null hit, so the burst plays
            // with no hit data, and then the object is destroyed over the network.
            if (target != null && target.View != null && target.View.IsValid() && target.View.IsOwner())
            {
                Expired++;
                Destroyed(target, null);
                ZNetScene.instance?.Destroy(target.gameObject);
            }
        }

        // Spent, not killed - consumed, or taken by the limit. Its fade effect plays and it is
        // removed without a burst.
        public static void Fade(CreatedTarget target, bool consumed = false)
        {
            if (target == null || target.View == null || !target.View.IsValid())
            {
                return;
            }
            if (!target.View.IsOwner())
            {
                // Ownership is claimed so this client may issue the network destroy.
                target.View.ClaimOwnership();
            }
            // Marked before destruction, so a later Destroyed call for it plays no burst.
            fading.Add(target);
            // A consumed target always plays CrystalUse. Otherwise bells, crystals and solid kinds
            // each have their own end cue, and spores and shards share SporePuff.
            WaveFx.Play(consumed ? WaveFx.Cue.CrystalUse : target.Kind == CreatedKind.Bell ? WaveFx.Cue.BellSilenced : target.Kind == CreatedKind.IceCrystal ? WaveFx.Cue.CrystalEnd : Solid(target.Kind) ? WaveFx.Cue.WallEnd : WaveFx.Cue.SporePuff, target.transform.position, Solid(target.Kind) ? Vector3.zero : Vector3.up, 0.5f);
            ZNetScene.instance?.Destroy(target.gameObject);
        }

        // Its destruction will play no burst.
        public static void Silence(CreatedTarget target)
        {
            if (target != null)
            {
                fading.Add(target);
            }
        }

        // Destroyed by a hit or its life running out - the owner plays its kind's burst,
        // unless it was faded or silenced.
        internal static void Destroyed(CreatedTarget target, HitData hit)
        {
            // fading.Remove both tests and clears the mark, so each mark silences just one
            // destruction. Non-owners play nothing.
            if (target == null || fading.Remove(target) || target.View == null || !target.View.IsOwner())
            {
                return;
            }
            try
            {
                // Bells have no branch here, so their destruction plays no burst.
                if (target.Kind == CreatedKind.Spore)
                {
                    Spores.Burst(target, hit);
                }
                else if (target.Kind == CreatedKind.IceCrystal)
                {
                    Crystals.Burst(target, hit);
                }
                else if (target.Kind == CreatedKind.ArmourShard)
                {
                    Shards.Burst(target, hit);
                }
                else if (Solid(target.Kind))
                {
                    Gems.HandConstructs.Burst(target, hit);
                }
            }
            catch (Exception e)
            {
                // A failing burst is reported and not rethrown.
                Guard.Report("created target", e);
            }
        }

        // Each kind's prefab, built once when the scene wakes.
        private static void Ensure(ZNetScene scene, ObjectDB db)
        {
            // Runs on every ZNetScene wake. Make keeps templates that already exist, and one
            // exception stops the kinds after it.
            try
            {
                // Arguments: model name, fallback name, template health, collider radius.
                Make(CreatedKind.Spore, db, scene, "MushroomSmokePuff", "MushroomJotunPuffs", 1f, 0.45f);
                Make(CreatedKind.IceCrystal, db, scene, "Crystal", "FreezeGland", Tunables.Of("crystal.durability"), 0.45f);
                Make(CreatedKind.ArmourShard, db, scene, "IronScrap", "BronzeScrap", 1f, 0.30f);
                Make(CreatedKind.Bell, db, scene, "Bell", "Bell", Tunables.Of("bell.durability"), 1f);
                Make(CreatedKind.RockSpike, db, scene, "Fissurerock1", "Rock_3", Tunables.Of("spike.durability"), 0.3f);
                Make(CreatedKind.EarthWall, db, scene, "Fissurerock2", "Rock_3", 1f, 0.6f);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("Created targets: " + e);
            }
        }
        private static void Make(CreatedKind k, ObjectDB db, ZNetScene scene, string look, string fallback, float health, float radius)
        {
            if (!prefabs.TryGetValue(k, out GameObject root) || root == null)
            {
                // Lookup order: item by the model name, scene prefab, WaveFx.Resolve for solid
                // kinds, then the fallback from items and scene. With none found the kind stays
                // unbuilt.
                GameObject src = db?.GetItemPrefab(look) ?? scene?.GetPrefab(look)
                    ?? (Solid(k) ? WaveFx.Resolve(look) : null) ?? db?.GetItemPrefab(fallback) ?? scene?.GetPrefab(fallback);
                if (src == null)
                {
                    return;
                }
                if (shelf == null)
                {
                    // The shelf is inactive, so every template under it stays inactive in the
                    // hierarchy.
                    GameObject s = new GameObject("PT_Created_Templates");
                    s.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(s);
                    shelf = s.transform;
                }
                root = new GameObject(NameOf(k));
                root.transform.SetParent(shelf, false);
                // activeSelf is set true at the end, so copies made by Instantiate come out active
                // while the shelf keeps the template itself asleep.
                root.SetActive(false);
                ZNetView view = root.AddComponent<ZNetView>();
                // Non-persistent, so targets are not saved with the world.
                view.m_persistent = false;
                view.m_type = ZDO.ObjectType.Default;
                // Any tool tier can break it, it makes no noise, and ttl is 0.
                Destructible d = root.AddComponent<Destructible>();
                d.m_health = health;
                d.m_minToolTier = 0;
                d.m_destructibleType = DestructibleType.Default;
                d.m_hitNoise = 0f;
                d.m_destroyNoise = 0f;
                d.m_ttl = 0f;
                root.layer = LayerMask.NameToLayer("hitbox");
                // Solid kinds and bells get their looks from other builders and are registered
                // straight away.
                if (Solid(k))
                {
                    Gems.HandConstructs.Build(root, src, k);
                    root.AddComponent<CreatedTarget>().Kind = k;
                    root.SetActive(true);
                    prefabs[k] = root;
                    Content.Prefab(root);
                    return;
                }
                if (k == CreatedKind.Bell)
                {
                    BellLook.Build(root, src, scene);
                    root.AddComponent<CreatedTarget>().Kind = k;
                    root.SetActive(true);
                    prefabs[k] = root;
                    Content.Prefab(root);
                    return;
                }
                // The sphere's centre is lifted by its radius, so its bottom rests at the root.
                SphereCollider col = root.AddComponent<SphereCollider>();
                col.radius = radius;
                col.center = Vector3.up * radius;
                // Items keep their model under "attach"; without one the whole source is copied.
                Transform model = src.transform.Find("attach") ?? src.transform;
                float knob = Tunables.Of(k == CreatedKind.IceCrystal ? "crystal.scale" : "spore.scale");
                float scale = knob;
                if (k == CreatedKind.Spore)
                {
                    // Spore scale is 0.9 / extent × knob / 2.2, where extent is the larger of the
                    // height and 0.6 × width or depth. Example: extent 0.45 and knob 2.2 give
                    // scale 2, so the extent shows at 0.9. A near-zero extent keeps the raw knob.
                    Vector3 sz = SizeOf(model);
                    float extent = Mathf.Max(sz.y, sz.x * 0.6f, sz.z * 0.6f);
                    if (extent > 0.001f)
                    {
                        scale = SporeFit / extent * (knob / 2.2f);
                    }
                }
                GameObject visual = BuildVisual(root.transform, model, scale);
                if (k == CreatedKind.Spore)
                {
                    // Only spores get the green emissive copies.
                    Poisonous(visual);
                }
                // The per-kind fx are played at the target's world position at each
                // life-cycle event; the visual is the visible thing only.
                root.AddComponent<CreatedTarget>().Kind = k;
                root.SetActive(true);
                prefabs[k] = root;
            }
            // Runs even when the template already existed, so registration repeats on each scene
            // wake.
            Content.Prefab(root);
        }

        // The model's shown meshes copied as plain parts under one visual, with nearly clear
        // materials made readable, nothing of its logic - scaled by scale on each axis (or
        // stretched to fit), and set on floor.
        private static readonly Dictionary<Material, Material> readable = new Dictionary<Material, Material>();
        /// <summary>
        /// Used by Make and SizeOf. When no mesh qualifies, the empty visual comes back unscaled at
        /// the root.
        /// </summary>
        internal static GameObject BuildVisual(Transform root, Transform model, float scale, Vector3 fit = default(Vector3), float floor = 0f)
        {
            GameObject visual = new GameObject("visual");
            visual.transform.SetParent(root, false);
            visual.layer = 0;
            // Parts are taken into the model's own space, so the model's world placement is
            // dropped.
            Matrix4x4 toMe = model.worldToLocalMatrix;
            bool any = false;
            Bounds box = new Bounds();
            HashSet<Renderer> lods = null;                       // meshes of the model's further LODs...
            var group = model.GetComponentInChildren<LODGroup>(true);
            LOD[] levels = group?.GetLODs();
            // Renderers of levels past the first are collected to be skipped, minus any also in
            // level 0.
            if (levels != null && levels.Length > 1)
            {
                lods = new HashSet<Renderer>();
                for (int L = 1; L < levels.Length; L++)           // ...are not a second copy of it
                {
                    foreach (Renderer r in levels[L].renderers)
                    {
                        if (r != null)
                        {
                            lods.Add(r);
                        }
                    }
                }
                foreach (Renderer r in levels[0].renderers)       // a mesh shared between levels
                {
                    lods.Remove(r);                               //   is wanted - it is this one's too
                }
            }
            foreach (MeshFilter f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                // Disabled renderers, meshless filters and parts under a switched-off object are
                // left out.
                if (r == null || !r.enabled || f.sharedMesh == null || !Shown(f.transform, model))
                {
                    continue;
                }
                if (lods != null && lods.Contains(r))            // and the further LODs of it
                {
                    continue;
                }
                // Position, rotation and lossyScale are pulled from the combined matrix, so any
                // skew is lost.
                Matrix4x4 part = toMe * f.transform.localToWorldMatrix;
                GameObject mesh = new GameObject("part");       // one child per mesh
                mesh.transform.SetParent(visual.transform, false);
                mesh.layer = 0;
                mesh.transform.localPosition = part.GetColumn(3);
                mesh.transform.localRotation = part.rotation;
                mesh.transform.localScale = part.lossyScale;
                mesh.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // sharedMaterials returns a new array, so swapping entries leaves the source
                    // renderer alone.
                    mats[i] = Readable(mats[i]);
                }
                mesh.AddComponent<MeshRenderer>().sharedMaterials = mats;
                // The box grows by each part's own corners, read from its own bounds.
                Bounds local = f.sharedMesh.bounds;
                Matrix4x4 a = Matrix4x4.TRS(mesh.transform.localPosition, mesh.transform.localRotation, mesh.transform.localScale);
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c pick the sign on x, y and z, which gives the eight
                    // corners.
                    Vector3 pt = a.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f)));
                    if (!any)
                    {
                        box = new Bounds(pt, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        box.Encapsulate(pt);
                    }
                }
            }
            if (!any)
            {
                return visual;
            }
            // A non-default fit scales each axis to fit / size, with sizes clamped to 0.01.
            // Example: fit (1,2,1) on a box of (0.5,1,0.25) gives (2,2,4).
            Vector3 s = fit == default(Vector3) ? Vector3.one * scale : new Vector3(fit.x / Mathf.Max(box.size.x, 0.01f), fit.y / Mathf.Max(box.size.y, 0.01f), fit.z / Mathf.Max(box.size.z, 0.01f));
            visual.transform.localScale = s;                    // each axis may come out at its own scale
            Vector3 weighted = Vector3.Scale(box.center, s);
            // The box bottom is set at floor and sunk 0.05; with fit it is also centred on x and
            // z. Example: min.y -0.3, s.y 2, floor 0 gives y = 0.6 − 0.05 = 0.55.
            visual.transform.localPosition = fit == default(Vector3)
                ? new Vector3(0f, floor - box.min.y * s.y - 0.05f, 0f)
                : new Vector3(-weighted.x, floor - box.min.y * s.y - 0.05f, -weighted.z);
            return visual;
        }
        // One look's size, measured the same way it is placed - through a scratch copy on a
        // hidden shelf, built exactly as on a target - so what is measured is what is seen.
        private static Vector3 SizeOf(Transform model)
        {
            // The probe stays inactive and is always destroyed in finally; the copy is built at
            // scale 1.
            GameObject probe = new GameObject("measure");
            probe.SetActive(false);
            try
            {
                GameObject visual = BuildVisual(probe.transform, model, 1f);
                bool any = false;
                Bounds box = new Bounds();
                foreach (MeshFilter f in visual.GetComponentsInChildren<MeshFilter>(true))
                {
                    Bounds local = f.sharedMesh.bounds;
                    // Corners are measured in the visual's own space, the same space the scale
                    // applies in.
                    Matrix4x4 toView = visual.transform.worldToLocalMatrix * f.transform.localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 p = toView.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
                        if (!any)
                        {
                            box = new Bounds(p, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            box.Encapsulate(p);
                        }
                    }
                }
                // With no meshes the size is zero, and Make then keeps the raw knob.
                return any ? box.size : Vector3.zero;
            }
            finally
            {
                UnityEngine.Object.Destroy(probe);
            }
        }

        // Whether every object from t up to the model is switched on.
        private static bool Shown(Transform t, Transform model)
        {
            // Stops at model, so the model's own active state is not checked.
            for (; t != null && t != model; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        // A nearly clear material, copied once with its alpha raised so the shape can be seen.
        private static Material Readable(Material m)
        {
            // Returns the material unchanged when it is null, has no _Color, or already has alpha
            // of 0.6 or more.
            if (m == null || !m.HasProperty("_Color") || m.color.a >= 0.6f)
            {
                return m;
            }
            // One raised copy per source material, cached; a destroyed copy is rebuilt.
            if (!readable.TryGetValue(m, out Material copy) || copy == null)
            {
                copy = new Material(m) { name = m.name + " (readable)" };
                Color c = copy.color;
                c.a = 0.6f;
                copy.color = c;
                readable[m] = copy;
            }
            return copy;
        }

        private static readonly Color SporeGlow = new Color(0.35f, 1f, 0.12f);
        private static readonly Dictionary<Material, Material> green = new Dictionary<Material, Material>();
        /// <summary>
        /// Swaps every emissive material for a cached copy whose emission takes the spore green at
        /// the original's brightest channel. Example: (0.2,0.5,0.1) gives lum 0.5 and
        /// (0.175,0.5,0.06). Near-black emission is copied unchanged.
        /// </summary>
        private static void Poisonous(GameObject visual)
        {
            foreach (MeshRenderer r in visual.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || !m.HasProperty("_EmissionColor"))
                    {
                        continue;
                    }
                    if (!green.TryGetValue(m, out Material g) || g == null)
                    {
                        g = new Material(m) { name = m.name + " (spore)" };
                        Color c = m.GetColor("_EmissionColor");
                        float lum = Mathf.Max(c.r, c.g, c.b);
                        if (lum > 0.01f)
                        {
                            g.SetColor("_EmissionColor", SporeGlow * lum);
                        }
                        green[m] = g;
                    }
                    mats[i] = g;
                }
                r.sharedMaterials = mats;
            }
        }

        // Hits on created targets: a bell takes none, another client's target is left to it,
        // and a spore, crystal or shard takes only players' hits. The hit is kept in lastHit
        // while the game handles it.
        [ThreadStatic] internal static HitData lastHit;
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        private static class Hit
        {
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(Destructible __instance, HitData hit)
            {
                CreatedTarget t = __instance.GetComponent<CreatedTarget>();
                if (t == null)
                {
                    return true;
                }
                if (t.Kind == CreatedKind.Bell)
                {
                    // Returning false skips the game's damage handling, so a bell never loses
                    // health.
                    return false;
                }
                if (t.View == null || !t.View.IsOwner())
                {
                    return true;                  // another client is the one that counts it
                }
                // Spores, crystals and shards ignore hits from anyone but a player; solid kinds
                // take every attacker.
                if (!(hit.GetAttacker() is Player) && !Solid(t.Kind))
                {
                    return false;
                }
                if (Solid(t.Kind))
                {
                    Gems.HandConstructs.Struck(t, hit);
                }
                if (t.Kind == CreatedKind.Spore)
                {
                    Spores.Anchor(t, hit);
                }
                if (t.Kind == CreatedKind.IceCrystal)
                {
                    Crystals.Struck(t, hit);
                }
                // Set just before the game's handler runs. lastHit is per-thread, and the
                // finalizer clears it even if the handler throws.
                lastHit = hit;
                return true;
            }

            private static void Finalizer()
            {
                lastHit = null;
            }
        }
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene
        {
            private static void Postfix(ZNetScene __instance)
            {
                // ObjectDB.instance may be null here; Make then looks only in the scene.
                Ensure(__instance, ObjectDB.instance);
            }
        }
        // Leaving the world - our own lists must not outlive it.
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ExitWorld
        {
            /// <summary>
            /// Only the live lists are cleared; templates stay on the shelf for the next world.
            /// </summary>
            private static void Prefix()
            {
                all.Clear();
                fading.Clear();
            }
        }
    }
}
