/*
 * Turns damage taken by the local player into spirit beams at nearby hostiles, and strips banned
 * damage types from every hit. The Raw and Gather patches record each hit's damage before
 * reductions into a static pool. The Player.Update patch fires that pool after a short delay: each
 * lantern strikes every hostile in range, plus optional link and chain targets, and each strike is
 * drawn on every client through a routed RPC. The local player publishes its lantern count and ban
 * mask on its ZDO every half second, so other clients can draw its lanterns and strip its hits.
 * Degeneration upkeep runs from the same tick, once a second.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Soul Rot Lantern: lanterns float beside the player and repeat a share of incoming damage
    /// as spirit damage at nearby enemies. Also enforces "cannot deal" damage-type bans and the
    /// Degeneration health upkeep.
    /// </summary>
    public static class Soulrotten
    {
        public const string Key = "asc-soulkeeper";
        /// <summary>
        /// Spirit colour, shared by the point light, the core sphere, the beam glow and the
        /// recoloured lantern textures.
        /// </summary>
        public static readonly Color Spirit = new Color(0.42f, 1.0f, 0.82f, 1.0f);
        public static readonly Color SpiritEdge = new Color(0.25f, 0.85f, 0.75f, 0.8f);
        /// <summary>
        /// Cache of subjects, indexed by position in DamageModel.All. Its eight slots match every
        /// eight-step loop here.
        /// </summary>
        static readonly Subject[] TypeChips = new Subject[8];

        /// <summary>
        /// Count of hits that had at least one banned damage type zeroed by the Ban patch.
        /// </summary>
        public static int Banned;
        /// <summary>
        /// Running total of Degeneration damage applied, counted before the game's own reductions.
        /// </summary>
        public static float SelfTaken;
        /// <summary>
        /// Count of beam hits delivered, chain hops included.
        /// </summary>
        public static int Beams;
        /// <summary>
        /// Count of volleys that found at least one hostile in range.
        /// </summary>
        public static int Fired;
        /// <summary>
        /// Total damage of the most recent beam hit, read before it is delivered.
        /// </summary>
        public static float LastSent;
        /// <summary>
        /// Amount most recently added to the pool.
        /// </summary>
        internal static float LastGathered;
        /// <summary>
        /// Raw amount most recently counted from a hit that arrived through RPC_Damage.
        /// </summary>
        internal static float LastRpcGathered;

        /// <summary>
        /// The hit currently inside RPC_Damage on the local player: target, hit, raw total after
        /// ban stripping, and whether Gather has counted it yet. The Raw finalizer restores the
        /// previous value, so nested calls unwind like a stack.
        /// </summary>
        [ThreadStatic]
        static (Character, HitData, float, bool) incoming;

        /// <summary>
        /// Null when no progress is loaded, so callers check it before use.
        /// </summary>
        static StatSet S { get => Progress.Current?.Stats; }

        static float T(string id)
        {
            return Tunables.Of(id);
        }

        /// <summary>
        /// The placeholders in the description name the same tunables that FireNow and Reach read.
        /// </summary>
        internal static IEnumerable<GemDef> GrantedGems()
        {
            yield return GemCatalog.Grant("granted-soul-rot-lantern", "Soul Rot Lantern", Role.Gift, Stat.SoulLantern, ActionSlot.None, null, Tag.Damage | Tag.Hit | Tag.Retaliation | Tag.Spirit | Tag.Spell | Tag.Link, new Subject[] { Subject.Spirit }, "v2:spirit", "Two dvergr lanterns float beside you by default. Each repeats {soulrot.share} of incoming damage before reductions (50% total at the default values) as spirit damage split among all enemies within {soulrot.radius} m. The farthest enemies take up to {soulrot.falloff} less. Increases to skill limit add lanterns.");
        }

        /// Lazily cached subject of each damage type.
        static Subject ChipOf(int i)
        {
            // Zero marks an empty slot. The first call for each index fills it from DamageModel.
            if (TypeChips[i] == 0)
                TypeChips[i] = DamageModel.SubjectOf(DamageModel.All[i]);
            return TypeChips[i];
        }

        /// A stat naming an ELEMENTAL type is also reached by the "elemental" group and a PHYSICAL
        /// type by "physical".
        /// </summary>
        static float Named(StatSet s, Stat stat, int i)
        {
            // The type's own subject and its group add together. Example: CannotDeal is 0 on a
            // type's own subject and 1 on its group, so the total is 1 and the type counts as
            // banned.
            DmgType t = DamageModel.All[i];
            float v = s.Get(stat, Subjects.Of(ChipOf(i)).Slotted());
            if (DamageModel.IsElemental(t))
                v += s.Get(stat, Subjects.Of(Subject.Elemental).Slotted());
            else if (DamageModel.IsPhysical(t))
                v += s.Get(stat, Subjects.Of(Subject.Physical).Slotted());
            return v;
        }

        public static bool Cannot(StatSet s, DmgType t)
        {
            // The Mentions check comes first, so stats that never mention the ban skip the
            // per-subject lookups.
            return s != null && s.Mentions(Stat.CannotDeal) && Named(s, Stat.CannotDeal, (int)t) > 0f;
        }

        static int MaskOf(StatSet s)
        {
            // Null stats and no bans both give 0, which BanOf and Strip treat as nothing banned.
            if (s == null || !s.Mentions(Stat.CannotDeal))
                return 0;
            int mask = 0;
            for (int i = 0; i < 8; i++)
                if (Named(s, Stat.CannotDeal, i) > 0f)
                    mask |= 1 << (int)DamageModel.All[i];
            return mask;
        }

        /// Banned damage types of whoever landed a hit. Only players ban anything: the local
        /// player's mask comes from its own stats, a remote player's from the mask it publishes
        /// on its ZDO.
        /// </summary>
        public static int BanOf(Character attacker)
        {
            // Non-player attackers never carry a ban.
            if (!(attacker is Player p))
                return 0;
            // The local player's mask comes straight from its stats, so a new ban applies before
            // Tick's next half-second publish.
            if (p == Player.m_localPlayer)
                return MaskOf(S);
            ZNetView nv = ((Character)p).m_nview;
            // Without a valid view, a remote player's hits pass unstripped.
            if (nv == null || !nv.IsValid())
                return 0;
            return nv.GetZDO().GetInt(ZdoBan, 0);
        }

        /// <summary>
        /// Hashed key for the ban mask on the player's ZDO. Tick writes it and BanOf reads it on
        /// every client.
        /// </summary>
        static readonly int ZdoBan = StringExtensionMethods.GetStableHashCode("pt.soulrot.ban");

        static bool Has(int mask, DmgType t)
        {
            return (mask & (1 << (int)t)) != 0;
        }

        public static bool Bans(Character attacker, DmgType t)
        {
            return Has(BanOf(attacker), t);
        }

        /// <summary>
        /// Zeroes, in place, each banned type that holds positive damage. It returns true only when
        /// an amount actually changed. Raw and Gather pass copies, so the hit itself is left
        /// untouched there.
        /// </summary>
        public static bool Strip(Character attacker, ref HitData.DamageTypes d)
        {
            int mask = BanOf(attacker);
            if (mask == 0)
                return false;

            bool changed = false;
            for (int i = 0; i < 8; i++)
            {
                DmgType t = DamageModel.All[i];
                if (!Has(mask, t))
                    continue;
                // A banned type already at zero does not count as a change.
                if (DamageModel.Get(ref d, t) > 0f)
                {
                    DamageModel.Set(ref d, t, 0f);
                    changed = true;
                }
            }
            return changed;
        }

        public static bool DealsAilment(Player from, Subject ailment)
        {
            int mask = BanOf(from);
            // With no bans, every ailment is allowed.
            if (mask == 0)
                return true;
            switch (ailment)
            {
                case Subject.Burning:
                    // An ignite is part fire and part spirit (its spirit share), so it is allowed
                    // when ANY of it would survive the ban.
                    float sp0 = DamagingAilments.IgniteSpiritShare(from);
                    // && binds tighter than ||. Example: spirit share 0.3, Fire banned, Spirit
                    // allowed: the first clause is true, so it is allowed. Share 0 with Fire
                    // banned: both clauses are false, so it is denied.
                    return sp0 > 0f && !Has(mask, DmgType.Spirit)
                        || sp0 < 1f && !Has(mask, DmgType.Fire);
                // Each of the other ailments hinges on a single damage type.
                case Subject.Poisoning:
                    return !Has(mask, DmgType.Poison);
                case Subject.Bleeding:
                    return !Has(mask, DmgType.Slash);
                case Subject.Chill:
                    return !Has(mask, DmgType.Frost);
                case Subject.Shock:
                    return !Has(mask, DmgType.Lightning);
                default:
                    return true;
            }
        }

        /// Degeneration is fractions of MAX health per second, one beat a second, split by type.
        static float selfNext;

        /// <summary>
        /// One beat a second. The timer advances before the other checks, so beats keep their
        /// spacing even while the player is dead or has no Degeneration. Example: max health 200
        /// and Degeneration 0.01 on one type deal 2 damage that beat.
        /// </summary>
        static void SelfDamage(Player p, StatSet s)
        {
            if (UnityEngine.Time.time < selfNext)
                return;
            selfNext = UnityEngine.Time.time + 1f;

            // No upkeep while dead, in a cutscene or teleporting.
            if (!s.Mentions(Stat.Degeneration) || ((Character)p).IsDead() || ((Character)p).InCutscene() || ((Character)p).IsTeleporting())
                return;

            // The hit has no attacker, so the Ban prefix leaves it alone. Because it goes through
            // ApplyDamage, the Gather patch also sees it.
            HitData hit = new HitData { m_point = ((Character)p).GetCenterPoint(), m_hitType = HitData.HitType.Undefined };
            float max = ((Character)p).GetMaxHealth();
            float sum = 0f;
            for (int i = 0; i < 8; i++)
            {
                float frac = s.Get(Stat.Degeneration, Subjects.Of(ChipOf(i)).Slotted());
                if (frac <= 0f)
                    continue;
                // Each type's fraction of max health becomes that type's damage on the single hit.
                DamageModel.Set(ref hit.m_damage, DamageModel.All[i], max * frac);
                sum += max * frac;
            }
            // Nothing is applied when every fraction is zero or negative.
            if (sum <= 0f)
                return;
            SelfTaken += sum;
            ((Character)p).ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        }

        /// 2 by default plus SoulLanterns, capped by the granting gem's skill limit.
        /// </summary>
        public static int Count(StatSet s)
        {
            if (s == null || !GemGrants.Working(Stat.SoulLantern))
                return 0;

            int raw = 2 + Mathf.Max(0, Mathf.RoundToInt(s.Get(Stat.SoulLanterns)));
            Gems.Node grant = GemGrants.NodeOf(Stat.SoulLantern);
            // Without a node, the cap comes from the gem that GemGrants.Of returns.
            return grant != null ? GemCast.Limit(grant, raw) : GemCast.Limit(GemGrants.Of(Stat.SoulLantern), raw);
        }

        /// Damage not yet spent. Visible for the guard.
        public static float Pooled
        {
            // Read-only view of the pool.
            get { return pool; }
        }

        /// <summary>
        /// Damage gathered since the last volley. Gather adds to it. Tick empties it before firing,
        /// and also when the lantern count drops to zero. Shutdown clears it.
        /// </summary>
        static float pool;
        /// <summary>
        /// Set only when the pool goes from empty to non-empty. Example: pulse 0.2 with hits at
        /// t=10.0 and t=10.1 gives fireAt 10.2, and both hits go out in one volley.
        /// </summary>
        static float fireAt;

        /// The lantern radius, widened by the granting gem's beam reach.
        /// </summary>
        public static float Reach(Gems.Node n)
        {
            // The base radius has a 0.5 m floor before the gem's beam reach widens it.
            return SpellGems.BeamReach(n, Mathf.Max(0.5f, T("soulrot.radius")));
        }

        public static void Fire(Player me, float taken)
        {
            // The hit is scoped to the gem that grants the lantern.
            Gems.Node grant = GemGrants.NodeOf(Stat.SoulLantern);
            // The prior scope is restored in finally, even if the volley throws.
            int prior = GemScope.Enter(grant);
            try { FireNow(me, taken, grant); }
            finally { GemScope.Leave(prior); }
        }

        /// <summary>
        /// Reused buffers shared by every volley, so FireNow must not run inside itself.
        /// </summary>
        static readonly List<Character> near = new List<Character>();
        /// <summary>
        /// Targets already hit by the current lantern. Chain hops skip them, and it is cleared for
        /// each lantern.
        /// </summary>
        static readonly HashSet<Character> struck = new HashSet<Character>();

        static void FireNow(Player me, float taken, Gems.Node n)
        {
            int count = Count(S);
            if (me == null || taken <= 0f || count <= 0)
                return;

            // Without a granting node, only the floored base radius applies.
            float radius = n != null ? Reach(n) : Mathf.Max(0.5f, T("soulrot.radius"));
            Vector3 here = me.GetCenterPoint();

            // Who stands in range right now.
            near.Clear();
            foreach (Character c in Character.GetAllCharacters())
                if (HitBuilder.Hostile(me, c) && Vector3.Distance(c.GetCenterPoint(), here) <= radius + 0.3f)
                    near.Add(c);
            if (near.Count == 0)
                return;

            // The divisor is taken before link targets are added, so they get a full share without
            // thinning the others. Example: taken 100, share 0.25, two in range plus one link
            // target gives each = 12.5 for all three.
            int divide = near.Count;

            // Link targets add the nearest hostiles beyond the radius, up to twice it.
            int more = n != null ? SkillReach.LinkTargets(n, true) : 0;
            if (more > 0)
            {
                // Candidates lie beyond the radius but within twice it, with the same slack.
                List<Character> beyond = new List<Character>();
                foreach (Character c in Character.GetAllCharacters())
                    if (HitBuilder.Hostile(me, c) && !near.Contains(c) && Vector3.Distance(c.GetCenterPoint(), here) <= radius * 2f + 0.3f)
                        beyond.Add(c);
                // Sorted nearest first, so the `more` nearest are taken.
                beyond.Sort((x, y) => Vector3.Distance(x.GetCenterPoint(), here).CompareTo(Vector3.Distance(y.GetCenterPoint(), here)));
                for (int k = 0; k < beyond.Count && k < more; k++)
                    near.Add(beyond[k]);
            }

            Fired++;
            Link.Count("asc.soulkeeper.lantern.fire", 1L);

            // Heard once for the whole volley, at the first lantern that strikes.
            float share = Mathf.Max(0f, T("soulrot.share"));
            float falloff = Mathf.Clamp01(T("soulrot.falloff"));
            bool heard = false;
            // Every lantern strikes every target, so the total scales with the lantern count.
            // Example: two lanterns, share 0.25, taken 100 and one enemy at distance 0 give two
            // beams of 25, which is 50 in all.
            for (int k = 0; k < count; k++)
            {
                // Each lantern's beams start from its current orbit position.
                Vector3 at = LanternAt(me.transform, k, count);
                float each = taken * share / divide;
                struck.Clear();

                foreach (Character c in near)
                {
                    // Damage falls off with the target's distance from the player.
                    float toward = Vector3.Distance(c.GetCenterPoint(), here);
                    // Example: falloff 0.4, radius 10, target at 5 m gives 1 - 0.4 * 0.5 = 0.8.
                    // Link targets past the radius clamp to the full falloff.
                    float shave = 1f - falloff * Mathf.Clamp01(toward / Mathf.Max(0.1f, radius));
                    // Only a beam that actually hit can trigger the volley sound, and only once
                    // per volley.
                    if (Beam(n, me, at, c, each * shave) && !heard)
                    {
                        SoundVolley(at, c.GetCenterPoint());
                        heard = true;
                    }

                    // Each hop carries the same amount as the first beam, already shaved by the
                    // first target's distance.
                    int chain = n != null ? GemCast.ChainTargets(n, 0, true) : 0;

                    Character prev = c;
                    for (int j = 0; j < chain; j++)
                    {
                        Character next = null;
                        // The gap starts at the chain range and shrinks to each closer find, so
                        // next ends up the nearest eligible hostile within range.
                        float gap = Mathf.Max(0.5f, T("soulrot.chain-range"));
                        foreach (Character h in Character.GetAllCharacters())
                        {
                            // Targets in range are excluded because every lantern already strikes
                            // them directly.
                            if (h == prev || struck.Contains(h) || near.Contains(h))
                                continue;
                            if (!HitBuilder.Hostile(me, h))
                                continue;
                            float d = Vector3.Distance(h.GetCenterPoint(), prev.GetCenterPoint());
                            if (d < gap)
                            {
                                gap = d;
                                next = h;
                            }
                        }

                        // The chain stops early once no hostile is close enough.
                        if (next == null)
                            break;

                        // The hop starts at the previous target. Beam adds next to struck, so
                        // later hops from this lantern skip it.
                        Beam(n, me, prev.GetCenterPoint(), next, each * shave);
                        prev = next;
                    }
                }
            }
        }

        /// One chain link. False when the hit did nothing, so a heard volley only counts hits.
        static bool Beam(Gems.Node n, Player me, Vector3 from, Character c, float amount)
        {
            // A failed strike is not added to struck and plays no sound.
            if (c == null || c.IsDead() || amount <= 0f)
                return false;

            // Marked before the hit is built, so chain searches skip this target.
            struck.Add(c);

            // Built through the same door the cast skill uses when a granting gem exists.
            HitData.DamageTypes d = new HitData.DamageTypes { m_spirit = amount };
            Vector3 at = c.GetCenterPoint();
            HitData hit;
            if (n != null)
                hit = GemCast.Build(n, me, c, d, at, at - from, 0f, false, false);
            else
            {
                // Without a granting node, a plain spirit hit from the player, aimed from the
                // beam's start to the target.
                hit = new HitData { m_damage = d, m_point = at, m_dir = (at - from).normalized, m_hitType = HitData.HitType.PlayerHit };
                hit.SetAttacker(me);
                HitBuilder.Outgoing(me, c, hit, null, HitTag.Gem);
            }
            LastSent = hit.GetTotalDamage();
            Beams++;

            // With a node, the hit carries the gem's own tags. Otherwise it carries the generic
            // gem tag.
            HitBuilder.Deliver(c, hit, n != null ? GemCast.Tags(n, false) : HitTag.Gem);
            // Every client draws the beam.
            Show(from, at);
            return true;
        }

        /// Where a lantern floats: a slow orbit around the player's body. Stateless on purpose —
        /// the drawing and the beam both compute it. Positive Y is up.
        /// </summary>
        public static Vector3 LanternAt(Transform who, int i, int n)
        {
            // The orbit turns 0.6 rad a second, with lanterns spaced evenly. Example: n=2 puts
            // them π apart, 0.75 m out, at 1.85 m height with a ±0.12 m bob. Max(1, n) keeps n=0
            // from dividing by zero.
            float ang = Time.time * 0.6f + i * Mathf.PI * 2f / Mathf.Max(1, n);
            Vector3 off = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 0.75f;
            return who.position + Vector3.up * (1.85f + Mathf.Sin(Time.time * 1.7f + i) * 0.12f) + off;
        }

        // How many lantern models are shown on this player right now.
        public static int ShownOn(Player p)
        {
            // Zero for a null player or one whose lanterns were never looked at.
            return p != null && shown.TryGetValue(p, out Shown s) ? s.Go.Count : 0;
        }

        /// <summary>
        /// Hashed ZDO key for the lantern count. Tick writes it for the local player, and Look
        /// reads it for every player.
        /// </summary>
        static readonly int ZdoCount = StringExtensionMethods.GetStableHashCode("pt.soulrot.lanterns");
        /// <summary>
        /// Weak keys let an entry go away with its Player object.
        /// </summary>
        static readonly ConditionalWeakTable<Player, Shown> shown = new ConditionalWeakTable<Player, Shown>();
        /// <summary>
        /// Maps each vanilla material to its recoloured copy. Entries are never removed.
        /// </summary>
        static readonly Dictionary<Material, Material> glass = new Dictionary<Material, Material>();
        /// <summary>
        /// Tried in order. The first name that resolves and spawns is the only one played.
        /// </summary>
        static readonly string[] LaunchSound = { "sfx_staffspiritcaller_cast", "sfx_wraith_attack", "sfx_ghost_attack" };
        static readonly string[] ImpactSound = { "sfx_wraith_attack_hit", "sfx_ghost_attack_hit", "sfx_ice_hit" };

        sealed class Shown
        {
            /// <summary>
            /// Number of models wanted at the last rebuild.
            /// </summary>
            public int Count;
            public readonly List<GameObject> Go = new List<GameObject>();
        }

        static void Look(Player p)
        {
            // Graphics only.
            if (Env.Headless || p == null)
                return;

            ZDO z = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            // The count is clamped to 0–6, and a dead player or one without a ZDO shows none.
            int want = z != null && !p.IsDead() ? Mathf.Clamp(z.GetInt(ZdoCount, 0), 0, 6) : 0;

            Shown s = shown.GetOrCreateValue(p);
            // drop models Unity already destroyed
            s.Go.RemoveAll(g => g == null);
            // Rebuilds only on change. Otherwise every model is recreated, so each one gets the
            // new N and even spacing.
            if (s.Count == want && s.Go.Count == want)
                return;

            foreach (GameObject g in s.Go)
                UnityEngine.Object.Destroy(g);
            s.Go.Clear();
            s.Count = want;

            for (int i = 0; i < want; i++)
            {
                GameObject go = Model();
                if (go == null)
                    break;
                Float f = go.AddComponent<Float>();
                f.Who = p.transform;
                f.I = i;
                f.N = want;
                // Placed at once, so the first frame does not show it at the world origin.
                f.LateUpdate();
                s.Go.Add(go);
            }
        }

        /// <summary>
        /// A root holding copied prop meshes, an emissive core sphere and a point light.
        /// </summary>
        static GameObject Model()
        {
            GameObject root = new GameObject("PT_SoulLantern");

            // Copy the vanilla lantern prop's visible meshes, never its components.
            GameObject body = new GameObject("body");
            body.transform.SetParent(root.transform, false);
            GameObject prefab = ObjectDB.instance?.GetItemPrefab("Lantern");
            Bounds full = default;
            bool have = false;
            if (prefab != null)
            {
                foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                    // Skips renderers that are disabled or have no mesh.
                    if (mr == null || mf.sharedMesh == null || !mr.enabled)
                        continue;
                    if (!ShownIn(mf.transform, prefab.transform))
                        continue;
                    string nm = mf.name.ToLowerInvariant();
                    // Keeps only LOD0 and meshes outside any LOD group. For example, a name
                    // containing "lod1" is skipped and one containing "lod0" is kept.
                    if (nm.Contains("lod") && !nm.Contains("lod0"))
                        continue;
                    if (nm.Contains("collider"))
                        continue;

                    GameObject child = new GameObject(mf.name);
                    child.transform.SetParent(body.transform, false);
                    // Position and rotation are taken relative to the prefab root with its
                    // rotation undone, so the copies keep the prop's layout. Scale uses the world
                    // lossy scale.
                    child.transform.localPosition = Quaternion.Inverse(prefab.transform.rotation) * (mf.transform.position - prefab.transform.position);
                    child.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * mf.transform.rotation;
                    child.transform.localScale = mf.transform.lossyScale;
                    child.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;

                    Renderer r = child.AddComponent<MeshRenderer>();
                    r.sharedMaterials = Array.ConvertAll(mr.sharedMaterials, SpiritGlass);
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                    // Bounds of the mesh's min and max corners after the child's transform. The
                    // root still sits at the origin here, so these are root-relative.
                    Bounds child_bounds = GeometryUtility.CalculateBounds(new[] { mf.sharedMesh.bounds.min, mf.sharedMesh.bounds.max }, child.transform.localToWorldMatrix);
                    if (!have) { full = child_bounds; have = true; }
                    else full.Encapsulate(child_bounds);
                }
            }
            if (have)
            {
                // Recentre and scale uniformly to the lantern's size.
                float span = Mathf.Max(0.01f, Mathf.Max(full.size.y, Mathf.Max(full.size.x, full.size.z)));
                foreach (Transform t in body.transform)
                    t.localPosition -= full.center;
                body.transform.localScale = Vector3.one * Mathf.Clamp(0.38f / span, 0.05f, 3f);
            }

            // Its own emissive core; larger when no prop could be copied.
            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            core.name = "core";
            // The decorative sphere's collider is removed, so it adds no physics.
            UnityEngine.Object.Destroy(core.GetComponent<Collider>());
            core.transform.SetParent(root.transform, false);
            core.transform.localScale = Vector3.one * (have ? 0.09f : 0.18f);
            Material soft = BondFx.SoftMaterial;
            if (soft != null)
            {
                Renderer r = core.GetComponent<MeshRenderer>();
                r.sharedMaterial = soft;
                // Reading .material gives this renderer its own instance, so the tint does not
                // change the shared soft material.
                r.material.color = new Color(Spirit.r, Spirit.g, Spirit.b, 0.9f);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            GameObject lo = new GameObject("light");
            lo.transform.SetParent(root.transform, false);
            Light l = lo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = Spirit;
            l.range = 4.5f;
            l.intensity = 1.6f;
            l.shadows = LightShadows.None;

            return root;
        }

        /// A material with an emission map is swapped for a copy whose emission map is recoloured
        /// to spirit, and whose colour map is tinted toward spirit where the emission map glows.
        /// Everything without an emission map is returned unchanged. Results are cached.
        static Material SpiritGlass(Material m)
        {
            // A material without an emission map is not cached and is returned as is.
            if (m == null || !m.HasProperty("_EmissionMap"))
                return m;
            if (glass.TryGetValue(m, out Material ghost))
                return ghost;

            Material made = m;
            Texture emit = m.GetTexture("_EmissionMap");
            int ew = 0, eh = 0, tw = 0, th = 0;
            // A missing or unreadable emission texture leaves `made` as the original, which is
            // still cached.
            Color32[] mask = emit != null ? TextureRecolor.Pixels(emit, out ew, out eh) : null;

            if (mask != null)
            {
                made = new Material(m) { name = m.name + " (soul)" };

                // tint the pane's own colour in proportion to the glow at that spot
                Texture main = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                Color32[] main32 = main != null ? TextureRecolor.Pixels(main, out tw, out th) : null;
                if (main32 != null)
                {
                    for (int y = 0; y < th; y++)
                        for (int x = 0; x < tw; x++)
                        {
                            // Nearest-neighbour sample of the emission map when sizes differ.
                            // Example: main width 512 and emission width 256 map x=300 to 150.
                            Color32 s = mask[(y * eh / th) * ew + (x * ew / tw)];
                            // Weight from the brightest channel, with a 0.08 threshold and a ×4
                            // gain. Example: a channel of 128 gives (0.502 - 0.08) * 4, clamped to
                            // 1. A channel of 20 falls below the threshold and is skipped.
                            float g = Mathf.Clamp01((Mathf.Max(s.r, Mathf.Max(s.g, s.b)) / 255f - 0.08f) * 4f);
                            if (g <= 0f)
                                continue;
                            int ix = y * tw + x;
                            // Blends toward the spirit-coloured version by the glow weight.
                            main32[ix] = Color32.Lerp(main32[ix], TextureRecolor.Glow(main32[ix], Spirit), g);
                        }
                    made.SetTexture("_MainTex", TextureRecolor.Make(main, main32, tw, th, main.name + " (soul)"));
                }

                // Every emission pixel is recoloured, not only the bright ones.
                for (int i = 0; i < mask.Length; i++)
                    mask[i] = TextureRecolor.Glow(mask[i], Spirit);
                made.SetTexture("_EmissionMap", TextureRecolor.Make(emit, mask, ew, eh, emit.name + " (soul)"));
            }

            // Keyed on the original, so later calls reuse the same copy and textures.
            glass[m] = made;
            return made;
        }

        static bool ShownIn(Transform t, Transform root)
        {
            // Any inactive object on the way up hides the mesh, the root itself included. A
            // transform outside the root walks to the scene top.
            for (Transform x = t; x != null; x = x.parent)
            {
                if (!x.gameObject.activeSelf)
                    return false;
                if (x == root)
                    break;
            }
            return true;
        }

        /// <summary>
        /// Also used as the name of each beam's game object.
        /// </summary>
        const string Rpc = "PT_SoulBeam";
        const string SoundRpc = "PT_SoulVolleySound";

        /// <summary>
        /// Registers the handlers once per routed-RPC instance. A new instance, or the reset done
        /// on shutdown, causes a fresh registration.
        /// </summary>
        static void Ensure()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
                return;

            registered = ZRoutedRpc.instance;
            // Counts beam messages that arrived and were drawn through the handler.
            registered.Register<Vector3, Vector3>(Rpc, (sender, a, b) => { Received++; Draw(a, b); });
            registered.Register<Vector3, Vector3>(SoundRpc, (sender, from, to) => PlayVolleySound(from, to));
        }

        static ZRoutedRpc registered;

        public static int Received;
        internal static int LaunchesHeard;
        internal static int ImpactsHeard;
        internal static int Drawn;

        /// <summary>
        /// With routed RPC, every client plays the sound through its handler. Without it, the sound
        /// plays only here.
        /// </summary>
        static void SoundVolley(Vector3 from, Vector3 to)
        {
            Ensure();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, SoundRpc, from, to);
            else
                PlayVolleySound(from, to);
        }

        static void PlayVolleySound(Vector3 from, Vector3 to)
        {
            if (Env.Headless)
                return;
            GameCamera cam = GameCamera.instance;
            float near = T("fx.audible");
            // Skipped when the camera is beyond fx.audible from both ends. With no camera, the
            // sound always plays.
            if (cam != null && (cam.transform.position - from).sqrMagnitude > near * near
                && (cam.transform.position - to).sqrMagnitude > near * near)
                return;
            // Launch and impact sounds are tried separately, so either can play without the other.
            if (PlaySound(from, 0.85f, LaunchSound))
                LaunchesHeard++;
            if (PlaySound(to, 0.65f, ImpactSound))
                ImpactsHeard++;
        }

        static bool PlaySound(Vector3 at, float volume, string[] names)
        {
            foreach (string name in names)
            {
                GameObject prefab = WaveFx.Resolve(name);
                if (prefab == null)
                    continue;
                GameObject o = Fx.Local(prefab, at, Quaternion.identity);
                if (o == null)
                    continue;
                foreach (ZSFX sound in o.GetComponentsInChildren<ZSFX>(true))
                    sound.SetVolumeModifier(sound.GetVolumeModifier() * volume);
                // The spawned object is removed after five seconds.
                UnityEngine.Object.Destroy(o, 5f);
                return true;
            }
            return false;
        }

        static void Show(Vector3 a, Vector3 b)
        {
            // Mirrors SoundVolley: routed to every client when possible, drawn locally otherwise.
            Ensure();

            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, a, b);
            else
                Draw(a, b);
        }

        static void Draw(Vector3 a, Vector3 b)
        {
            if (Env.Headless)
                return;

            Material soft = BondFx.SoftMaterial;
            // Without the soft material nothing is drawn, and Drawn is not counted.
            if (soft == null)
                return;

            GameObject root = new GameObject(Rpc);
            SoulRay ray = root.AddComponent<SoulRay>();
            ray.A = a;
            ray.B = b;
            // A thin core line and a wide glow line share the same points.
            ray.Core = Line(root.transform, soft, 0.06f);
            ray.Glow = Line(root.transform, soft, 0.22f);
            ray.Born = Time.time;
            // Paint(0) positions both lines before the first Update, at zero alpha.
            ray.Paint(0f);
            Drawn++;

            // A backstop. SoulRay normally destroys itself after its 0.35 s life.
            UnityEngine.Object.Destroy(root, 1.5f);
        }

        static LineRenderer Line(Transform parent, Material m, float width)
        {
            LineRenderer l = new GameObject("l").AddComponent<LineRenderer>();
            l.transform.SetParent(parent, false);
            l.sharedMaterial = m;
            l.useWorldSpace = true;
            l.alignment = LineAlignment.View;
            l.numCapVertices = 3;
            // Ten positions, matching the loop in Paint.
            l.positionCount = 10;
            l.widthMultiplier = width;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            return l;
        }

        /// Strips banned damage types from every hit before it lands.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static class Ban
        {
            static bool Prepare()
            {
                return true;
            }

            /// <summary>
            /// Harmony runs higher-priority prefixes first, so this strip (900) lands before Gather
            /// (800) reads the hit.
            /// </summary>
            [HarmonyPriority(900)]
            static void Prefix(HitData hit)
            {
                // Hits without an attacker are left as they are.
                if (hit == null || !hit.HaveAttacker())
                    return;
                if (Strip(hit.GetAttacker(), ref hit.m_damage))
                    Banned++;
            }
        }

        /// Remembers the raw damage of a hit arriving at the local player, before reductions.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Raw
        {
            static bool Prepare()
            {
                return true;
            }

            [HarmonyPriority(1000)]
            static void Prefix(Character __instance, HitData hit, out (Character, HitData, float, bool) __state)
            {
                __state = incoming;
                if (hit == null || __instance == null || __instance != Player.m_localPlayer)
                    return;
                HitData.DamageTypes d = hit.m_damage;
                // Strips a copy, so the recorded total leaves out banned types while the hit
                // itself stays intact for the Ban patch.
                Strip(hit.GetAttacker(), ref d);
                // The false flag means Gather has not counted this hit yet.
                incoming = (__instance, hit, d.GetTotalDamage(), false);
            }

            static void Finalizer((Character, HitData, float, bool) __state)
            {
                // Harmony finalizers run even when the method throws, so incoming never keeps a
                // finished hit.
                incoming = __state;
            }
        }

        /// Adds the damage the local player takes to the lantern pool.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static class Gather
        {
            static bool Prepare()
            {
                return true;
            }

            [HarmonyPriority(800)]
            static void Prefix(Character __instance, HitData hit, out float __state)
            {
                __state = 0f;
                if (__instance == null || __instance != Player.m_localPlayer || hit == null || ShieldOps.IsRam(hit))
                    return;

                // A hit already counted from its raw RPC damage counts once.
                if (incoming.Item1 == __instance && (hit == incoming.Item2 || Ailments.Target == __instance))
                {
                    if (!incoming.Item4 && (hit == incoming.Item2 || hit == Ailments.Hit))
                    {
                        incoming.Item4 = true;
                        __state = LastRpcGathered = incoming.Item3;
                    }
                    return;
                }

                // Other hits use DamageNet's raw applied damage when it has a value, else the
                // hit's own damage, with banned types removed.
                HitData.DamageTypes d = DamageNet.RawAppliedDamage ?? hit.m_damage;
                Strip(hit.GetAttacker(), ref d);
                __state = d.GetTotalDamage();
            }

            [HarmonyPriority(0)]
            static void Postfix(Character __instance, float __state)
            {
                if (__state <= 0f || __instance == null || __instance != Player.m_localPlayer || __instance.IsDead())
                    return;
                if (Count(S) <= 0)
                    return;
                // Only the first addition to an empty pool sets the firing time. Later hits wait
                // for the same volley.
                if (pool <= 0f)
                    fireAt = Time.time + Mathf.Max(0.05f, T("soulrot.pulse"));
                LastGathered = __state;
                pool += __state;
            }
        }

        /// Draws lanterns on every player; for the local player also runs upkeep, fires the pool
        /// and publishes the lantern count and ban mask.
        [HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            /// <summary>
            /// Next time the count and mask may be published, every half second.
            /// </summary>
            static float next;

            static bool Prepare()
            {
                return true;
            }

            static void Postfix(Player __instance)
            {
                try
                {
                    // Runs for every player, so remote players' lanterns are drawn too.
                    Look(__instance);
                    if (__instance != Player.m_localPlayer)
                        return;
                    StatSet s = S;
                    if (s == null)
                        return;

                    SelfDamage(__instance, s);

                    if (pool > 0f && Time.time >= fireAt)
                    {
                        float taken = pool;
                        // Cleared before firing, so damage taken during the volley starts a fresh
                        // pool.
                        pool = 0f;
                        Fire(__instance, taken);
                    }

                    if (Time.time < next)
                        return;
                    next = Time.time + 0.5f;

                    int count = ((Character)__instance).IsDead() ? 0 : Count(s);
                    // A dead player or one without lanterns drops whatever was pooled.
                    if (count == 0)
                        pool = 0f;

                    ZNetView nv = ((Character)__instance).m_nview;
                    // Only the owner writes, and only when the value changed.
                    if (nv != null && nv.IsValid() && nv.IsOwner() && nv.GetZDO().GetInt(ZdoCount, 0) != count)
                        nv.GetZDO().Set(ZdoCount, count, false);

                    int mask = MaskOf(s);
                    if (nv != null && nv.IsValid() && nv.IsOwner() && nv.GetZDO().GetInt(ZdoBan, 0) != mask)
                        nv.GetZDO().Set(ZdoBan, mask, false);
                }
                catch (Exception e)
                {
                    // Exceptions are reported through Guard rather than thrown out of the patch.
                    Guard.Report("soulrotten", e);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class Exit
        {
            static bool Prepare()
            {
                return true;
            }

            static void Prefix()
            {
                // The reset lets Ensure register again on the next routed-RPC instance.
                pool = 0f;
                registered = null;
            }
        }

        /// Keeps a lantern model on its orbit.
        sealed class Float : MonoBehaviour
        {
            public Transform Who;
            public int I;
            public int N;

            internal void LateUpdate()
            {
                // The model removes itself once its player's transform is gone.
                if (Who == null)
                {
                    Destroy(gameObject);
                    return;
                }
                transform.position = LanternAt(Who, I, N);
                // Spins 25° a second, with a ±6° sway offset by index.
                transform.rotation = Quaternion.Euler(0f, Time.time * 25f, Mathf.Sin(Time.time * 1.3f + I) * 6f);
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Spawn
        {
            static bool Prepare()
            {
                return true;
            }

            static void Postfix(Player __instance)
            {
                // Handlers are registered on every player spawn. Sounds are prewarmed only on a
                // graphical client for the local player.
                Ensure();
                if (Env.Headless || __instance != Player.m_localPlayer)
                    return;
                Fx.Prewarm(LaunchSound);
                Fx.Prewarm(ImpactSound);
            }
        }

        /// A short-lived arc between two points, fading in fast and out slowly.
        sealed class SoulRay : MonoBehaviour
        {
            public Vector3 A;
            public Vector3 B;
            public LineRenderer Core;
            public LineRenderer Glow;
            public float Born;

            /// <summary>
            /// Seconds from birth until the ray removes itself.
            /// </summary>
            const float Life = 0.35f;

            void Update()
            {
                float t = (Time.time - Born) / Life;
                if (t >= 1f)
                {
                    Destroy(gameObject);
                    return;
                }
                Paint(t);
            }

            internal void Paint(float t)
            {
                // Ramps in over the first twelfth of the life, then fades linearly. Example:
                // t=0.05 gives 0.6 * 0.95 = 0.57, and t=0.5 gives 0.5.
                float alpha = Mathf.Min(1f, t * 12f) * (1f - t);
                for (int i = 0; i < 10; i++)
                {
                    float u = i / 9f;
                    // A 0.1 m arch peaks midway. Jitter is scaled by the same sine, so the ends
                    // stay fixed while fresh jitter each frame makes it flicker.
                    Vector3 at = Vector3.Lerp(A, B, u) + Vector3.up * Mathf.Sin(u * Mathf.PI) * 0.1f + UnityEngine.Random.insideUnitSphere * 0.03f * Mathf.Sin(u * Mathf.PI);
                    Core.SetPosition(i, at);
                    Glow.SetPosition(i, at);
                }
                // A near-white core, with the glow in spirit colour at 60% of its alpha.
                Core.startColor = Core.endColor = new Color(0.85f, 1f, 0.95f, alpha);
                Glow.startColor = Glow.endColor = new Color(Spirit.r, Spirit.g, Spirit.b, alpha * 0.6f);
            }
        }
    }
}
