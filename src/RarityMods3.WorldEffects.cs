/*
 * Holds the effects that rare enemy modifiers put on the world. Bearers in the Bearers list give
 * nearby allies the strongest damage, haste, defence and crit values, cached per victim for half a
 * second. Projectile effects such as fanning, ricochet and burst build their extra shots through
 * Copy, and the ricochet chain shares one Hops record of who was struck. Soul eating, root minions
 * and totem shields keep their state on each character's ZDO under the hashed keys below. Totems
 * link back to their boss by ZDOID, and Totem.All is scanned to count, bound or remove them.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Mirror;
using UnityEngine;

namespace PassiveTree
{
    public static partial class RarityMods3
    {
        // -- the board ----------------------------------------------------

        public static readonly Color Blue = new Color(0.32f, 0.72f, 1f);
        public static readonly Color Beige = new Color(0.94f, 0.84f, 0.64f);
        public static readonly Color Ember = new Color(1f, 0.46f, 0.12f);
        public static readonly Color Hex = new Color(0.62f, 0.36f, 0.86f);
        /// <summary>
        /// Colour of the link drawn from a fallen foe to the ghost when TakeSoul runs.
        /// </summary>
        static readonly Color Soul = new Color(1f, 0.10f, 0.12f);

        /// <summary>
        /// Stable string hashes used as ZDO keys, so every peer reads and writes the same slot for
        /// the same name.
        /// </summary>
        static readonly int ShieldKey = "pt.m3.shield".GetStableHashCode();
        static readonly int HideKey = "pt.m3.hide".GetStableHashCode();
        static readonly int StageKey = "pt.m3.magma".GetStableHashCode();
        static readonly int FillKey = "pt.m3.fill".GetStableHashCode();
        static readonly int MinionKey = "pt.m3.minion".GetStableHashCode();
        static readonly int RootKey = "pt.m3.root".GetStableHashCode();
        static readonly Dictionary<string, bool> shooters = new Dictionary<string, bool>();

        internal static readonly HashSet<Character> Still = new HashSet<Character>();

        static readonly Dictionary<string, List<GameObject>> kin = new Dictionary<string, List<GameObject>>();

        internal static readonly int WardKey = "pt.m3.wards".GetStableHashCode();
        internal static readonly int WardRelinkKey = "pt.m3.relink".GetStableHashCode();

        internal static readonly HashSet<Character> Leaping = new HashSet<Character>();

        internal static readonly HashSet<Character> Cloaked = new HashSet<Character>();

        internal static readonly Dictionary<Character, Vector3> Returning = new Dictionary<Character, Vector3>();

        internal static readonly List<Presence> Bearers = new List<Presence>();

        // -- CURSES OF THE DREAD MIRROR --------------------------------

        static readonly CurseDef[] curses =
        {
            new CurseDef("frailty", "Curse of Frailty", "You take more damage.",
                Bite.Frail, RarityMods2.Element.Physical),
            new CurseDef("feebleness", "Curse of Feebleness", "You deal less damage.",
                Bite.Feeble, RarityMods2.Element.Physical),
            new CurseDef("mire", "Curse of the Mire", "You move slower.",
                Bite.Slow, RarityMods2.Element.Frost),

            new CurseDef("weariness", "Curse of Weariness", "Your stamina comes back slower.",
                Bite.Spent, RarityMods2.Element.Poison),
            new CurseDef("cinders", "Curse of Cinders", "Fire hurts you more.",
                Bite.Fire, RarityMods2.Element.Fire),
            new CurseDef("rime", "Curse of Rime", "Frost hurts you more.",
                Bite.Frost, RarityMods2.Element.Frost),
            new CurseDef("thunder", "Curse of Thunder", "Lightning hurts you more.",
                Bite.Storm, RarityMods2.Element.Lightning),
            new CurseDef("venom", "Curse of Venom", "Poison hurts you more.",
                Bite.Venom, RarityMods2.Element.Poison),
        };

        static readonly Dictionary<string, Hexed> curseTemplates = new Dictionary<string, Hexed>();

        // Per-victim aura sums, refreshed every half second.
        static readonly Dictionary<Character, KeyValuePair<float, Aura>> auraCache =
            new Dictionary<Character, KeyValuePair<float, Aura>>();
        /// <summary>
        /// Neutral aura: the three multipliers at 1 leave damage, attack rate and damage taken
        /// unchanged, and the crit fields keep their default of zero, so CritAura adds nothing.
        /// </summary>
        static readonly Aura noAura = new Aura { Might = 1f, Haste = 1f, Taken = 1f };

        /// <summary>
        /// Players always get the neutral aura. For others, each kind takes the strongest value
        /// among all bearers who are allied and in reach, so values never stack: two Warcaller
        /// bearers both in reach still give just WarPower. Might, Haste and crit take the maximum,
        /// while Taken takes the minimum because a lower share of damage taken is the stronger
        /// defence.
        /// </summary>
        static Aura AuraOf(Character c)
        {
            if (Bearers.Count == 0 || c == null || c is Player)
                return noAura;
            float now = UnityEngine.Time.time;
            if (auraCache.TryGetValue(c, out var held) && now < held.Key)
                return held.Value;
            // Bounds the cache: once it holds more than 256 characters it is emptied and refilled
            // as characters are asked for again.
            if (auraCache.Count > 256)
                auraCache.Clear();

            var a = noAura;
            foreach (var p in Bearers)
            {
                var bearer = p != null ? p.Me : null;
                if (bearer == null || bearer.IsDead())
                    continue;
                // One's own aura when the bearer is the wearer.
                bool one = c == bearer || Ally(bearer, c);
                if (!one)
                    continue;

                var worn = p.Worn;
                // Squared distance, compared with squared reach so that no square root is needed.
                float d = (bearer.transform.position - c.transform.position).sqrMagnitude;

                // Example: a reach of 8 and a bearer 7 m away gives 49 ≤ 64, which is in reach.
                bool In(ModifierTuning.Knob reach) =>
                    d <= reach.Value * reach.Value;

                // Besides distance, the war aura also reaches anyone that RarityMods4.Packs.Horned
                // accepts for this bearer, however far away.
                if ((worn & RarityMods.Mod.Warcaller) != 0
                    && (In(ModifierTuning.WarReach) || RarityMods4.Packs.Horned(bearer, c)))
                    a.Might = Mathf.Max(a.Might, ModifierTuning.WarPower.Value);

                if ((worn & RarityMods.Mod.Windcaller) != 0 && In(ModifierTuning.WindReach))
                    a.Haste = Mathf.Max(a.Haste, ModifierTuning.WindPower.Value);

                // The defence aura can likewise reach through the shield totems via TotemAura, not
                // only by distance.
                if ((worn & RarityMods.Mod.Stonecaller) != 0
                    && (In(ModifierTuning.StoneReach) || RarityMods4.Packs.TotemAura(bearer, c)))
                    a.Taken = Mathf.Min(a.Taken, ModifierTuning.StoneTaken.Value);

                if ((worn & RarityMods.Mod.Bloodcaller) != 0 && In(ModifierTuning.BloodReach))
                {
                    a.Crit = Mathf.Max(a.Crit, ModifierTuning.BloodChance.Value);
                    a.CritBlow = Mathf.Max(a.CritBlow, ModifierTuning.BloodBlow.Value);
                }
            }
            // The neutral result is cached too, so a character with no bearer near still skips the
            // scan for half a second.
            auraCache[c] = new KeyValuePair<float, Aura>(now + 0.5f, a);
            return a;
        }

        internal static float Might(Character c) => AuraOf(c).Might;
        /// <summary>
        /// Share of incoming damage kept after the Stonecaller aura: 1 with no aura, lower when one
        /// applies.
        /// </summary>
        internal static float TakenShare(Character c) => AuraOf(c).Taken;

        /// Raises the chance while a bearer of the Bloodcaller is in reach,
        /// taking the stronger blow when the blow is the wearer's own.
        internal static void CritAura(Character c, ref float chance, ref float blow, bool own)
        {
            // Example: chance 0.05 with an aura Crit of 0.1 becomes 0.15. With blow 2 and CritBlow
            // 1.5, an own hit keeps 2, while any other hit takes 1.5. With no aura crit, the blow
            // is left untouched.
            var a = AuraOf(c);
            chance += a.Crit;
            if (a.Crit > 0f)
                blow = own ? Mathf.Max(blow, a.CritBlow) : a.CritBlow;
        }

        public static float AttackRate(Character c) => AuraOf(c).Haste;

        // -- the root: a held pose ----------------------------------------

        public static bool IsRoot(Character c)
        {
            // False whenever the character has no valid net view, so roots are known only through
            // their ZDO flag.
            var nv = c != null ? c.m_nview : null;
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(RootKey);
        }

        /// A wielder's own roots stamped with it: a pack root is a tally
        /// per wielder, not per boss.
        internal static int RootsOf(Character bearer)
        {
            // Walks every loaded character each call. It counts living roots whose MinionOf link
            // is this bearer, and leaves out grove roots so that they do not count against the
            // bearer's tally.
            var id = bearer.GetZDOID();
            int n = 0;
            foreach (var c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && IsRoot(c)
                    && c.m_nview.GetZDO().GetZDOID(MinionOf) == id
                    && !RarityMods4.Packs.GroveRoot(c))
                    n++;
            return n;
        }

        static Character Raise(Character bearer, Vector3 at, float life)
        {
            // Without a scene or the root prefab, nothing is raised: the missing prefab is logged
            // once and null is returned.
            var prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(RootPrefab)
                : null;
            if (prefab == null)
            {
                LogOnce.Say("[Rarity]", "the game has no root TentaRoot", true);
                return null;
            }

            // Network time in seconds; it falls back to 0 when no ZNet exists, so the expiry then
            // counts from zero.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            var minion = Hire(prefab, at, bearer, ModifierTuning.RootHealth.Value, zdo =>
            {
                zdo.Set(RootKey, true);
                // Expiry is stored as whole milliseconds. Example: now 100 s with a life of 20 s
                // stores 120000.
                zdo.Set(RootUntil, (long)((now + life) * 1000));
            });
            if (minion != null)
                RarityMods2.Visual.Cue(CueRoot, at, 1.6f, 0.5f, RarityMods2.Element.Physical);
            if (minion != null)
                RarityMods4.Packs.RootRaised(bearer, minion);
            return minion;
        }

        // -- the volley ---------------------------------------------------

        static void Fan(Projectile src, int hops)
        {
            // Extra shots come in pairs around the original direction, rotated about world up.
            // With span 10 and three shots, shot 0 goes to -10°, shot 1 to +10° and shot 2 to
            // -20°. The source projectile itself is not among them.
            int n = Mathf.RoundToInt(ModifierTuning.VolleyShots.Value);
            float span = ModifierTuning.VolleySpread.Value;
            float share = ModifierTuning.VolleyShare.Value;
            for (int i = 0; i < n; i++)
            {
                // Even shots go one way, odd ones the other, each pair a
                // further spread out.
                var dir = Quaternion.AngleAxis(
                              span * (i / 2 + 1) * (i % 2 == 0 ? -1f : 1f),
                              Vector3.up)
                          * src.m_vel;
                var shot = Copy(src, src.transform.position, dir, share);
                if (shot == null)
                    continue;
                Fanned++;
                // Fanned shots carry the remaining ricochet count, so each can bounce on its own.
                if (hops > 0)
                    shot.gameObject.AddComponent<Hops>().Left = hops;
            }
        }

        /// <summary>
        /// Builds a fresh projectile from the source's prefab, found by the source object's name.
        /// It returns null with no scene, no prefab, no Projectile component, or a speed under 0.1
        /// (a squared speed under 0.01).
        /// </summary>
        internal static Projectile Copy(Projectile src, Vector3 at, Vector3 vel, float share)
        {
            var scene = ZNetScene.instance;
            if (scene == null || vel.sqrMagnitude < 0.01f)
                return null;
            var prefab = scene.GetPrefab(Utils.GetPrefabName(src.gameObject));
            if (prefab == null)
                return null;

            var go = Object.Instantiate(prefab, at, Quaternion.LookRotation(vel.normalized));
            var p = go.GetComponent<Projectile>();
            if (p == null)
            {
                scene.Destroy(go);
                return null;
            }

            // A copy never spawns or drops an item on hit or timeout, so fanned or ricocheting
            // shots do not multiply ammunition.
            p.m_respawnItemOnHit = false;
            p.m_spawnItem = null;
            p.m_spawnOnTtl = false;
            ThrownWeapons.DropNoItem(p);

            // The damage is cloned from the source, so scaling the copy leaves the source's damage
            // as it was.
            var hit = new HitData
            {
                m_damage = src.m_damage.Clone(),
                m_pushForce = src.m_attackForce,
                m_backstabBonus = src.m_backstabBonus,
                m_statusEffectHash = src.m_statusEffectHash,
                m_skill = src.m_skill,
                m_dodgeable = src.m_dodgeable,
                m_blockable = src.m_blockable,
                m_hitType = src.m_hitType,
                m_ranged = true,
            };
            // Example: 40 damage with a share of 0.5 becomes 20, across every damage type.
            hit.m_damage.Modify(share);
            hit.SetAttacker(src.m_owner);

            // The flag is true only while Setup runs, and finally clears it even if Setup throws.
            copying = true;
            try
            {
                p.Setup(src.m_owner, vel, src.m_hitNoise, hit, src.m_weapon, src.m_ammo);
            }
            finally
            {
                copying = false;
            }

            // Marks the spawn point as the copy's start rather than wherever Setup recorded it.
            p.m_haveStartPoint = false;
            p.m_startPoint = at;
            return p;
        }

        // -- the burst ----------------------------------------------------

        static void Burst(Projectile src, Character owner, Vector3 at, Character struck)
        {
            // Example: 60 source damage with DetonateShare 0.5 deals 30 in the blast, on the side
            // of the owner. The struck character is passed on to Blow, and what Blow returns is
            // kept in LastBurstStruck.
            float reach = ModifierTuning.DetonateReach.Value;
            var hit = src.m_damage.Clone();
            hit.Modify(ModifierTuning.DetonateShare.Value);
            RarityMods2.Visual.Explode(at, reach, RarityMods2.ElementOf(hit));
            Bursts++;
            LastBurstStruck = Blow(at, reach, hit, RarityMods2.Side.Of(owner), struck, 12f);
        }

        // -- the ricochet: flung shots track the next one in reach --------

        static void Hop(Projectile src, Character owner, Vector3 at, Vector3 normal, Character struck)
        {
            // Only shots that carry a Hops with hops left can bounce; the last shot of a chain
            // stops here.
            var left = src.GetComponent<Hops>();
            if (left == null || left.Left <= 0)
                return;
            // The struck character joins a set that the whole chain shares, so a ricochet never
            // returns to anyone already hit.
            if (struck != null)
                left.Hit.Add(struck);
            // Starts the new shot and its sight checks 0.3 m out along the surface normal, off the
            // surface that was hit.
            var vent = at + normal * 0.3f;

            bool arc = RarityFusion.Has(owner, RarityFusion.Fuse.Arcing);
            Character target = null;
            float best = float.MaxValue;
            // Further when the shot is fused with Arcing.
            float reach = ModifierTuning.RicochetReach.Value
                          * (arc ? RarityMods4.Fire.ArcReach : 1f);
            // Picks the nearest living enemy of the owner that has not been hit yet and can be
            // seen from the vent. The distance test comes first, so no linecast is spent on anyone
            // farther than the best found so far.
            foreach (var c in RarityMods2.Around(at, reach))
            {
                if (c == null || c == owner || c.IsDead() || left.Hit.Contains(c)
                    || !BaseAI.IsEnemy(owner, c))
                    continue;
                var eye = c.GetCenterPoint();
                float d = (eye - vent).sqrMagnitude;
                if (d >= best || Physics.Linecast(vent, eye, SolidMask))
                    continue;
                best = d;
                target = c;
            }
            if (target == null)
                return;

            // The ricochet keeps the source speed but never goes below 12.
            float speed = Mathf.Max(12f, src.m_vel.magnitude);
            var delta = target.GetCenterPoint() - vent;
            float t = delta.magnitude / speed;
            // Adds upward speed of half of gravity times flight time, which cancels the drop over
            // that time. Example: 24 m at speed 12 takes 2 s, and with gravity 5 this adds 5
            // upward.
            var vel = delta.normalized * speed
                      + Vector3.up * (0.5f * src.m_gravity * t);

            // Arcing shots carry full damage; otherwise each hop is cut to RicochetShare of the
            // shot it came from.
            var shot = Copy(src, vent, vel, arc ? 1f : ModifierTuning.RicochetShare.Value);
            if (shot == null)
                return;
            var shots = shot.gameObject.AddComponent<Hops>();
            // One hop fewer than the parent, and the same struck set.
            shots.Left = left.Left - 1;
            shots.Hit = left.Hit;
            Hopped++;
            if (arc) RarityMods4.Fire.Arced(shot, vent, target);
            else RarityMods2.Visual.Cue(CueHop, at, 0.7f, 0.3f, RarityMods2.Element.Physical);
        }

        /// <summary>
        /// Solid layers that block a ricochet's line of sight; zero stands for a mask that is not
        /// built yet.
        /// </summary>
        internal static int SolidMask
        {
            get
            {
                // Cached: a value that never changes.
                if (solidMask == 0)
                    solidMask = LayerMask.GetMask("Default", "static_solid",
                        "Default_small", "piece", "terrain", "blocker");
                return solidMask;
            }
        }

        /// Whether the enemy aura shows its radius.
        internal static bool ShowAuraRadius
        {
            get => Plugin.EnemyAuraRadius != null && Plugin.EnemyAuraRadius.Value;
        }

        /// <summary>
        /// The shader is requested at most once. If it is missing or unsupported, every call
        /// returns null from then on without asking again. Otherwise one material is built on first
        /// use and handed to every later caller.
        /// </summary>
        static Material GhostMaterial()
        {
            if (ghostMaterial != null)
                return ghostMaterial;
            if (!ghostAsked)
            {
                ghostAsked = true;
                ghostShader = Bundles.Shader(
                    "Assets/PT/Shaders/RarityShell.shader", "PoV/RarityShell");
            }
            if (ghostShader == null || !ghostShader.isSupported)
                return null;

            ghostMaterial = new Material(ghostShader) { name = "PT_Unseen" };
            ghostMaterial.SetColor("_Color", new Color(0.72f, 0.80f, 0.90f));
            ghostMaterial.SetFloat("_RimPower", 3f);
            ghostMaterial.SetFloat("_Halo", 0f);
            ghostMaterial.SetFloat("_Outline", 0.010f);
            ghostMaterial.SetFloat("_Pulse", 0.15f);
            ghostMaterial.SetFloat("_Speed", 1.4f);
            return ghostMaterial;
        }

        // -- the devourer: what a ghost eats makes it stronger ------------

        static readonly int EatenKey = "pt.m3.eaten".GetStableHashCode();

        /// Souls eaten so far.
        public static int Eaten(Character c)
        {
            // Zero when the character has no valid net view.
            var nv = c != null ? c.m_nview : null;
            return nv != null && nv.IsValid() ? nv.GetZDO().GetInt(EatenKey) : 0;
        }

        /// What the meal has made of it, for health or for blows.
        internal static float SoulFactor(Character c, bool health)
        {
            // Only soul eaters and hydra parts grow. Example: 3 souls with SoulHealth 0.1 gives
            // 1.3 times health, and the same count with SoulDamage sets the blow factor.
            int eaten = Eaten(c);
            if (eaten <= 0
                || (!RarityMods.Has(c, RarityMods.Mod.SoulEater)
                    && !RarityMods4.Packs.IsHydraPart(c)))
                return 1f;
            return 1f + eaten
                * (health ? ModifierTuning.SoulHealth.Value : ModifierTuning.SoulDamage.Value);
        }

        internal static bool Food(Character c)
        {
            // Only ordinary foes count as food: bosses, minions of either kind and halves are
            // excluded.
            return c != null
                && !c.IsBoss() && CreatureTags.Has(c, CreatureTags.Mark.Foe)
                && !IsMinion(c) && !RarityMods2.IsHalf(c) && !MonolithBoss.IsMinion(c);
        }

        public static bool HasCompany(Character c)
        {
            if (c == null) return false;
            // True as soon as one other living food character stands within SoulReach.
            foreach (var n in RarityMods2.Around(c.transform.position, ModifierTuning.SoulReach.Value))
                if (n != c && !n.IsDead() && Food(n))
                    return true;
            return false;
        }

        /// <summary>
        /// Takes the sender and the eater's ZDOID. Every peer with graphics draws the soul link and
        /// plays the sound, but only the ghost's owner raises the count, so one soul is counted
        /// once.
        /// </summary>
        static void TakeSoul(long sender, ZDOID eater, Vector3 from)
        {
            var go = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(eater)
                : null;
            var c = go != null ? go.GetComponent<Character>() : null;
            if (c == null || c.IsDead())
                return;
            if (!Env.Headless)
            {
                RarityMods3.Links.Draw(eater.GetHashCode(), from, c.GetCenterPoint(), Soul, 1f, 0.35f);
                RarityMods2.Vfx.Sound(c.transform.position, "sfx_wraith_attack_hit", "sfx_ghost_attack_hit");
            }
            // Only where the ghost lives, or there are two.
            if (!RarityMods2.Owner(c))
                return;
            var zdo = c.m_nview.GetZDO();
            int eaten = zdo.GetInt(EatenKey);
            // The count is capped at SoulMost rounded to a whole number. With 5, a ghost stops
            // growing after its fifth soul.
            if (eaten >= Mathf.RoundToInt(ModifierTuning.SoulMost.Value))
                return;
            zdo.Set(EatenKey, eaten + 1);
            EnemyDifficulty.Ensure(c);
        }

        // -- the shield: a ring of totems ---------------------------------

        static void EnsureTotemPrefab()
        {
            // The prefab is built only once; each later call just registers it again with
            // Content.Prefab.
            if (totemPrefab != null)
            {
                Content.Prefab(totemPrefab);
                return;
            }
            var scene = ZNetScene.instance;
            if (scene == null)
                return;
            var model = scene.GetPrefab("goblin_totempole");
            if (model == null)
            {
                LogOnce.Say("[Rarity]", "the game has no totem pole: goblin_totempole", true);
                return;
            }

            // The clone copies the object's active state, so it is built
            // on a shelf that is off.
            var shelf = new GameObject("PT_ModTotem_prefabs");
            shelf.SetActive(false);
            Object.DontDestroyOnLoad(shelf);
            totemShelf = shelf.transform;

            // A clone of the goblin totem pole, 1.6 times its size, kept on the inactive shelf.
            var totem = PrefabManager.Instance.CreateClonedPrefab(TotemPrefab, model);
            totem.transform.SetParent(totemShelf, false);
            totem.transform.localScale = Vector3.one * 1.6f;

            var wear = totem.GetComponent<WearNTear>();
            var destructible = totem.GetComponent<Destructible>();
            // Keeps an existing Destructible or adds one. An added one borrows the hit and
            // destroyed effects from WearNTear, which must happen before the loop below removes
            // WearNTear.
            var dest = destructible != null ? destructible : totem.AddComponent<Destructible>();
            if (wear != null && destructible == null)
            {
                dest.m_destroyedEffect = wear.m_destroyedEffect;
                dest.m_hitEffect = wear.m_hitEffect;
            }
            // Strips every behaviour except the net view, the Destructible and the transform sync,
            // so the totem is only a breakable networked object.
            foreach (var mb in totem.GetComponents<MonoBehaviour>())
                if (!(mb is ZNetView) && !(mb is Destructible) && !(mb is ZSyncTransform))
                    Object.DestroyImmediate(mb);
            // Base health only: RaiseTotems writes each totem's real health into its ZDO.
            dest.m_health = 100f;
            dest.m_minToolTier = 0;
            dest.m_spawnWhenDestroyed = null;
            dest.m_autoCreateFragments = false;
            dest.m_destructibleType = DestructibleType.Default;
            dest.m_ttl = 0f;
            // Not persistent, so totems are not saved with the world.
            totem.GetComponent<ZNetView>().m_persistent = false;

            // Shows the intact model and hides the worn, broken and destruction variants.
            foreach (var t in totem.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                if (n == "New")
                    t.gameObject.SetActive(true);
                if (n == "Worn" || n == "Broken" || n == "Totem_Destruction")
                    t.gameObject.SetActive(false);
            }

            foreach (var light in totem.GetComponentsInChildren<Light>(true))
            {
                light.color = Blue;
                light.range = Mathf.Min(light.range, 6f);
            }
            foreach (var fx in totem.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = fx.main;
                main.startColor = Blue;
            }
            // Headless has no renderers to recolour.
            if (!Env.Headless)
                foreach (var r in totem.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null)
                            continue;
                        // Each slot gets its own material copy, so the game's shared totem
                        // material is not recoloured. The colour is moved 45% toward a blue.
                        var m = new Material(mats[i]) { name = "PT_ModTotem_" + mats[i].name };
                        if (m.HasProperty("_Color"))
                            m.SetColor("_Color", Color.Lerp(m.GetColor("_Color"),
                                new Color(0.30f, 0.55f, 0.80f), 0.45f));
                        if (m.HasProperty("_EmissionColor"))
                        {
                            m.EnableKeyword("_EMISSION");
                            m.SetColor("_EmissionColor", Blue * 0.35f);
                        }
                        mats[i] = m;
                    }
                    r.sharedMaterials = mats;
                }

            totem.AddComponent<Totem>();
            totemPrefab = totem;
            Content.Prefab(totem);
        }

        /// <summary>
        /// Removes every totem linked to this character. It iterates an array copy, so Totem.All
        /// may change while the totems are destroyed.
        /// </summary>
        internal static void Unshield(Character c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid())
                return;
            var of = c.GetZDOID();
            foreach (var t in Totem.All.ToArray())
                if (t != null && t.Of == of)
                {
                    var nv = t.GetComponent<ZNetView>();
                    // Destroy is a no-op elsewhere: without the claim the
                    // totem would stay.
                    if (nv != null && nv.IsValid())
                    { nv.ClaimOwnership(); ZNetScene.instance.Destroy(t.gameObject); }
                }
            // Only the owner clears the shield flag, since only the owner writes the boss's ZDO.
            if (c.m_nview.IsOwner())
                c.m_nview.GetZDO().Set(ShieldKey, false);
        }

        /// The shield's totems still standing within reach of a point.
        internal static void TotemsNear(Vector3 at, float reach, List<Totem> into)
        {
            // Horizontal reach gets 0.6 m of slack. The vertical band runs from reach + 0.5 below
            // the base to 4 + reach above it: with reach 2 and a base at y 10, a point at y 7.5 to
            // 16 counts.
            into.Clear();
            foreach (var t in Totem.All)
            {
                if (t == null || !t.isActiveAndEnabled)
                    continue;
                var tp = t.transform.position;
                if (Utils.DistanceXZ(tp, at) > reach + 0.6f)
                    continue;
                if (at.y < tp.y - reach - 0.5f || at.y > tp.y + 4f + reach)
                    continue;
                into.Add(t);
            }
        }

        /// Strikes the totem: hit points, and the fall at zero.
        internal static bool StrikeTotem(Totem t, HitData hit)
        {
            var d = t != null ? t.GetComponent<Destructible>() : null;
            if (d == null || hit == null)
                return false;
            // Aims the hit 1.2 m up the totem, on its body rather than its base.
            hit.m_point = t.transform.position + Vector3.up * 1.2f;
            d.Damage(hit);
            TotemStrikes++;
            return true;
        }

        /// Standing totems of a bearer's own shield.
        internal static int TotemsOf(Character c)
        {
            var of = c.GetZDOID();
            int n = 0;
            foreach (var t in Totem.All)
                if (t != null && t.Of == of)
                    n++;
            return n;
        }

        /// <summary>
        /// Returns how many totems were placed, from 0 to 4. Each one is linked to the boss by its
        /// ZDOID, which is what TotemsOf, Unshield and TotemGround match on.
        /// </summary>
        internal static int RaiseTotems(Character c)
        {
            EnsureTotemPrefab();
            if (totemPrefab == null)
                return 0;
            // One quarter of the compass, then four totems around it.
            float start = Random.Range(0f, 90f);
            int ok = 0;
            // Example: a boss with 1000 health and TotemHealth 0.05 gives 50 per totem. At 200
            // health this would be 10, so the floor of 20 applies.
            float hp = Mathf.Max(20f, c.GetMaxHealth() * ModifierTuning.TotemHealth.Value);
            for (int i = 0; i < 4; i++)
            {
                // The totems sit 90° apart from a random start, each turned by up to 12° either
                // way, at a random distance between TotemNear and TotemFar.
                var dir = Quaternion.AngleAxis(start + i * 90f + UnityEngine.Random.Range(-12f, 12f),
                                               Vector3.up) * UnityEngine.Vector3.forward;
                Vector3 spot;
                if (!TotemSpot(c, dir, TotemDistance(), out spot))
                    continue;

                var totem = UnityEngine.Object.Instantiate(totemPrefab, spot,
                    UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                var nv = totem.GetComponent<ZNetView>();
                // A totem without a valid net view cannot hold the link or its health, so it is
                // destroyed and skipped.
                if (nv == null || !nv.IsValid())
                { UnityEngine.Object.Destroy(totem); continue; }
                nv.GetZDO().Set(TotemOf, c.GetZDOID());
                nv.GetZDO().Set(ZDOVars.s_health, hp);
                RarityMods2.Visual.Cue(CueTotemUp, spot, 2f, 1.4f, RarityMods2.Element.Physical);
                ok++;
            }
            return ok;
        }

        /// <summary>
        /// Never larger than TotemFar, so the distance range cannot invert. With near 12 and far 8,
        /// it is 8 and every totem stands at 8.
        /// </summary>
        internal static float TotemNear => UnityEngine.Mathf.Min(ModifierTuning.TotemNear.Value, ModifierTuning.TotemFar.Value);

        internal static float TotemDistance()
        {
            return UnityEngine.Random.Range(TotemNear, ModifierTuning.TotemFar.Value);
        }

        /// A free spot walked to, snapped to ground above water, with a
        /// path and a line of sight from the boss.
        static bool TotemSpot(Character c, UnityEngine.Vector3 dir, float far, out UnityEngine.Vector3 at)
        {
            // Tries 100%, 80% and 60% of the distance, each raised to at least TotemNear, skipping
            // repeats. With far 10 and near 7, it tries 10, 8 and 7. A point is accepted only if
            // it is on the navmesh within 4 m, inside the mirror bounds, above water, at least 60%
            // of near from the boss, reachable on foot and visible from the boss.
            at = UnityEngine.Vector3.zero;
            var ai = c.GetBaseAI();
            var pf = Pathfinding.instance;
            var zs = ZoneSystem.instance;
            if (ai == null || pf == null || zs == null)
                return false;
            float near = TotemNear;
            float last = -1f;
            foreach (float f in new[] { 1f, 0.8f, 0.6f })
            {
                float d = UnityEngine.Mathf.Max(near, far * f);
                if (UnityEngine.Mathf.Approximately(d, last))
                    continue;
                last = d;
                var home = MirrorRules.Keep(c, c.transform.position + dir * d, TotemInset);
                UnityEngine.Vector3 found;
                if (pf.FindValidPoint(out found, home, 4f, Pathfinding.AgentType.Humanoid)
                    && MirrorRules.Within(c, found, 3.5f)
                    && found.y >= zs.m_waterLevel + 0.1f
                    && UnityEngine.Vector3.Distance(c.transform.position, found) >= near * 0.6f
                    && pf.HavePath(c.transform.position, found, Pathfinding.AgentType.Humanoid)
                    && InSight(c.GetCenterPoint(), found + UnityEngine.Vector3.up))
                {
                    at = found;
                    return true;
                }
            }

            // The fallback: solid ground at the full distance, within sight
            // of the boss.
            var p = MirrorRules.Keep(c, c.transform.position + dir * far, TotemInset);
            float h;
            if (zs.GetSolidHeight(p, out h)
                && h > zs.m_waterLevel + 0.1f
                && h < c.transform.position.y + 3f
                && InSight(c.GetCenterPoint(), new UnityEngine.Vector3(p.x, h + 1f, p.z)))
            {
                p.y = h;
                at = p;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Trigger colliders are ignored, so only solid geometry on the hall map mask blocks sight.
        /// </summary>
        internal static bool InSight(UnityEngine.Vector3 a, UnityEngine.Vector3 b)
        {
            return !UnityEngine.Physics.Linecast(a, b,
                PassiveTree.Encounters.HallMaps.HallMapRun.SolidMask,
                UnityEngine.QueryTriggerInteraction.Ignore);
        }

        /// The footprint of the boss's shield: the middle of its totems and
        /// the farthest of them, plus the stray allowance.
        internal static bool TotemGround(Character c, out Vector3 middle, out float radius)
        {
            // The middle is the mean of the boss's totem positions, and the radius is the farthest
            // of them on the ground plane plus TotemStray. Example: totems at x 0 and x 10 give
            // the middle at x 5 and a radius of 5 plus the stray. Returns false when no totem is
            // linked.
            middle = Vector3.zero;
            radius = 0f;
            if (c == null)
                return false;
            var of = c.GetZDOID();
            int n = 0;
            foreach (var t in Totem.All)
                if (t != null && t.Of == of)
                {
                    middle += t.transform.position;
                    n++;
                }
            if (n == 0)
                return false;
            middle /= n;
            foreach (var t in Totem.All)
                if (t != null && t.Of == of)
                    radius = Mathf.Max(radius, Utils.DistanceXZ(middle, t.transform.position));
            radius += ModifierTuning.TotemStray.Value;
            return true;
        }
    }
}
