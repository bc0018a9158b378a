using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// A drunken jarl (keystone <c>asc-mead-reaver</c>): mead can be held in hand as a bottle
    /// to be thrown, and drunk otherwise.
    ///
    /// The bottle is held in hand the way every other tool is: attack throws it, the
    /// secondary attack drinks it, and using it from the hotbar again puts it away.
    ///
    /// What a drinking jarl takes for it is stamina, and not at once: heavy use grows
    /// <see cref="debt"/> and it is paid back after he stops spending.
    /// </summary>
    public static class MeadJarl
    {
        /// <summary>
        /// The keystone's id string. The slow patch checks it before counting.
        /// </summary>
        public const string Key = "asc-mead-reaver";

        /// <summary>Hit flag for a bottle that slows whoever it strikes.</summary>
        private const int SlowFlag = 8192;

        /// <summary>Hit flag for the brew's poison.</summary>
        private const int BrewFlag = 4096;

        internal static StatSet S => Progress.Current?.Stats;

        internal static bool Flag(Stat st) => S?.Has(st) ?? false;

        /// <summary>Every value for this keystone lives in the balance file, keyed by
        /// <c>meadjarl.*</c>.</summary>
        internal static float T(string id) => Tunables.Of(id);

        /// <summary>The bottle in hand.</summary>
        private static ItemDrop.ItemData held;

        public static ItemDrop.ItemData Held => held;

        /// <summary>Whether the bottle was wielded with the other items hidden.</summary>
        private static bool hidHands;
        private static float readyAt;

        /// <summary>The bottle being thrown, until it leaves the hand.</summary>
        private static ItemDrop.ItemData releasing;
        /// <summary>
        /// A negative value means no pending release. Throwing reads anything above 0.
        /// </summary>
        private static float releaseAt = -1f;

        public static string Last = "";
        public static string LastStruck = "";

        public static int Taken, Thrown, Drunk, Impacts, BrewHits, BottleHits, Prolonged, Gifts;

        public static int Toasts, Deferred;

        /// <summary>Bottles thrown, pierces, chains and ricochets used for the last one, so a
        /// probe can prove each extra happened rather than asserting a result that would also
        /// hold by accident.</summary>
        public static int LastVolley, Pierced, Chained, Bounced, LastPierce, LastChain, LastBounce, SlowsApplied, Returns, Returned, CreatedHits;

        public static int Revels, Aged;

        public static DmgType LastElement;

        /// <summary>Brew damage of the last bottle and the bottle's damage before the affixes,
        /// kept apart so a probe can tell the two systems from each other.</summary>
        public static float LastBrewDamage, LastBottleDamage, LastBottleBase, LastRadius, LastProlong, LastBlendK;

        /// <summary>The stamina the last throw used, its throw speed and its flight speed.</summary>
        public static float LastStamina, LastThrowSpeed, LastFlightSpeed;

        public static float LastToastRadius, LastToastSeconds;

        private static float faceUntil;

        /// <summary>The angle between the jarl's facing and the flat flight direction at the
        /// moment the bottle left, as a way to prove he was turned to throw before he did.</summary>
        public static float LastFaceAngle;

        /// <summary>How quickly the jarl can turn to throw, in degrees a second.</summary>
        private const float TurnSpeed = 1440f;

        /// <summary>Whether the bottle is in the air, so a probe does not have to wait on it.</summary>
        public static bool Throwing => releaseAt > 0f;

        public static bool CanHold(Player p)
        {
            return p != null && !p.IsDead() && !p.InPlaceMode() && !p.IsSwimming()
                && !p.IsAttached() && !p.IsTeleporting() && !p.InCutscene();
        }

        public static bool Take(Player p, ItemDrop.ItemData it)
        {
            if (p == null || !IsMead(it) || !Flag(Stat.BottleInHand) || !CanHold(p) || Throwing) return false;

            // The same prefab as the held one acts as a toggle and puts it away. It works even
            // mid-attack, since that check comes after.
            if (held != null && PrefabOf(held) == PrefabOf(it))
            {
                // The same key, as everywhere else: the held mead goes away.
                PutAway(p);
                return true;
            }

            // Animating or dodging, the hotbar stays dead rather than recalling a bottle.
            if (p.InAttack() || p.InDodge()) return false;

            // The hands are hidden only on the first take. Swapping from one bottle to another
            // keeps the original flag, so PutAway restores the right state.
            if (held == null) hidHands = p.HideHandItems(false, true);
            held = it;
            Taken++;
            Link.Count("asc.mead.bottle.take", 1);
            Last = "took " + PrefabOf(it);

            ShowBottle(p);
            MeadJarlFx.Play(MeadJarlFx.Cue.Take, MeadJarlFx.Hand(p), Vector3.up, 1f, FamilyOf(it));
            Show(p);
            return true;
        }

        /// <summary>Puts the held bottle away and gives the hands back.</summary>
        public static void PutAway(Player p, bool restoreHands = true)
        {
            // Returns only when nothing is held and no throw is pending. A pending release is
            // cancelled by clearing it here.
            if (held == null && releaseAt < 0f) return;
            held = null;
            releasing = null;
            releaseAt = -1f;

            if (p != null)
            {
                p.m_visEquipment?.SetRightItemVisual(0, 0);
                // The hidden items come back only when nothing was equipped in between. Otherwise
                // the visuals are just rebuilt from what is equipped.
                if (restoreHands && hidHands && p.m_rightItem == null && p.m_leftItem == null)
                    p.ShowHandItems(false, true);
                else
                    p.SetupVisEquipment(p.m_visEquipment, false);
            }
            hidHands = false;
            Show(p);
        }

        private static void ShowBottle(Player p)
        {
            var it = held;
            if (p?.m_visEquipment == null || it?.m_dropPrefab == null) return;
            int hash = it.m_dropPrefab.name.GetStableHashCode();
            // SetRightItemVisual rebuilds the hand visual, and this runs every frame the bottle
            // is held, so only do it when the hand is not showing this bottle yet.
            var visZdo = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            // The ZDO holds the stable hash of the current right-hand visual. A match means the
            // hand already shows this prefab.
            if (visZdo != null && visZdo.GetInt(ZDOVars.s_rightItem, 0) == hash) return;
            p.m_visEquipment.SetRightItemVisual(hash, it.m_quality);
        }

        // ... Throwing .............................................................

        public static float ThrowSpeed(StatSet s)
            => s == null ? 1f : Mathf.Clamp(s.Apply(Stat.AttackSpeedPct, 1f, Subjects.Of(Subject.Attack, Subject.Throwing)), 0.3f, 3f);

        public static float ThrowStamina(StatSet s)
        {
            float cost = Mathf.Max(0f, T("meadjarl.throw-stamina"));
            return s == null ? cost : cost * Mathf.Max(0.1f, 1f + s.Get(Stat.CostPct, Subjects.Of(Subject.Attack, Subject.Throwing, Subject.Ranged)));
        }

        public static bool Swing(Player p)
        {
            if (p == null || held == null || Throwing) return false;
            if (Time.time < readyAt) return false;
            if (p.InAttack() || p.InDodge() || !p.CanMove() || p.IsKnockedBack() || p.IsStaggering() || p.InMinorAction()) return false;

            if (!p.GetInventory().ContainsItem(held))
            {
                PutAway(p);
                return false;
            }

            var s = S;
            float cost = ThrowStamina(s);
            // Only checked here. The stamina is spent at release, so a draw in between can leave
            // the throw short of it.
            if (!p.HaveStamina(cost))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                return false;
            }

            float speed = ThrowSpeed(s);
            LastThrowSpeed = speed;
            releasing = held;
            // Release and recover times are divided by throw speed, each at least 0.05 s. A
            // release of 0.3 s at speed 1.5 fires after 0.2 s.
            releaseAt = Time.time + Mathf.Max(0.05f, T("meadjarl.throw-release")) / speed;
            readyAt = releaseAt + Mathf.Max(0.05f, T("meadjarl.throw-recover")) / speed;

            p.m_zanim?.SetTrigger("throw_bomb");
            // The jarl is held facing the aim until the recover time ends, not just until release.
            faceUntil = readyAt;
            Face(p, Time.deltaTime);
            return true;
        }

        public static bool Facing => faceUntil > 0f && Time.time < faceUntil;

        /// <summary>
        /// Holds the jarl square on to the target for the throw: he is turned to the bearing
        /// the flight will actually be launched on, rather than to the camera.
        /// </summary>
        private static Quaternion faceRot = Quaternion.identity;

        private static void Face(Player p, float dt)
        {
            if (p == null) return;
            if (Throwing)
            {
                Vector3 o = p.transform.position + Vector3.up * 1.4f;
                Vector3 d = AimTarget(p, o) - p.transform.position;
                d.y = 0f;
                // Under 0.1 m flat from the target, the facing falls back to the look direction so
                // LookRotation never gets a zero vector.
                if (d.sqrMagnitude > 0.01f) faceRot = Quaternion.LookRotation(d.normalized);
                else
                {
                    Vector3 l = p.GetLookDir();
                    l.y = 0f;
                    if (l.sqrMagnitude > 0.01f) faceRot = Quaternion.LookRotation(l.normalized);
                }
            }

            // Turns at most 1440 degrees a second, so a half-turn takes 0.125 s. A dt of 0 only
            // recomputes the target rotation.
            if (dt > 0f) p.transform.rotation = Quaternion.RotateTowards(p.transform.rotation, faceRot, TurnSpeed * dt);
        }

        private static void Release(Player p)
        {
            var it = releasing;
            releasing = null;
            releaseAt = -1f;
            // A throw whose bottle left the inventory during the wind-up is dropped without
            // spending stamina.
            if (p == null || it == null || p.IsDead() || !p.GetInventory().ContainsItem(it)) return;

            var s = S;
            if (s == null) return;

            float cost = ThrowStamina(s);
            LastStamina = cost;
            p.UseStamina(cost);

            var b = Payload(p, it, s);

            // The throw goes where the jarl is looking, not where he happened to be facing when
            // the swing began.
            Face(p, 0f);
            p.transform.rotation = faceRot;
            Physics.SyncTransforms();
            Aim(p, out var from, out var vel);
            var flat = vel;
            flat.y = 0f;
            float aimError = flat.sqrMagnitude > 0.0001f
                ? Vector3.Angle(p.transform.forward, flat)
                : 0f;
            LastFaceAngle = aimError;

            // When the thrown-ammo save succeeds, the bottle flies but stays in the inventory.
            if (!ThrownAmmo.Saved(Subject.None)) p.GetInventory().RemoveOneItem(it);
            Thrown++;
            LastFlightSpeed = vel.magnitude;
            Link.Count("asc.mead.bottle.throw", 1);
            Last = "threw " + b.Prefab;
            MeadJarlFx.Play(MeadJarlFx.Cue.Throw, from, vel, 1f, b.Fam);

            int volley = ProjectileMods.ThrownShots(s);
            // The stamina the game will really take per shot, since UseStamina scales by the
            // world's stamina rate. At a rate of 0 nothing limits the volley.
            float spent = cost * Mathf.Max(0f, Game.m_staminaRate);
            // The cost above was already paid, so the extra shots are only taken if the pool
            // still holds them.
            if (spent > 0f) volley = Mathf.Min(volley, Mathf.Max(0, Mathf.FloorToInt((p.GetStamina() + 0.00001f) / spent)));
            if (volley > 0 && cost > 0f)
            {
                p.UseStamina(cost * volley);
                // The first shot's cost plus one cost per extra shot, for the probe.
                LastStamina = cost * (1 + volley);
            }
            int shots = 1 + volley;
            LastVolley = shots;
            for (int i = 0; i < shots; i++) Launch(p, from, i == 0 ? vel : Spread(vel, 12f), b, s);

            // Once the stack is used up the bottle is put away. Otherwise the hand visual is
            // refreshed.
            if (!p.GetInventory().ContainsItem(it)) PutAway(p);
            else ShowBottle(p);
            Show(p);
        }

        /// <summary>
        /// Every damage increase that belongs to brewing, gathered across poison, area and
        /// throwing and taken once: what the slotted poison-and-area pair holds beyond its two
        /// parts is taken off again.
        /// </summary>
        public static float BrewIncrease(StatSet s)
        {
            var via = Subjects.Of(Subject.Poison, Subject.Area, Subject.Throwing);
            float gross = s.Get(Stat.DamagePct, via);
            float off = s.Get(Stat.DamagePct, Subjects.Of(Subject.Poison, Subject.Area).Slotted())
                      - s.Get(Stat.DamagePct, Subjects.Of(Subject.Poison).Slotted())
                      - s.Get(Stat.DamagePct, Subjects.Of(Subject.Area).Slotted());
            // Removes the double count when the pair's slotted bonus is also collected under each
            // half. With a gross of 0.6, pair 0.3, poison 0.1 and area 0.1, it returns
            // 0.6-0.1=0.5.
            return gross - off;
        }

        private static readonly Subjects RadiusDoing = Subjects.Of(Subject.Throwing, Subject.Area);

        public static Bottle Payload(Player p, ItemDrop.ItemData it, StatSet s)
        {
            var b = new Bottle
            {
                Prefab = PrefabOf(it),
                Quality = it.m_quality,
                Fam = FamilyOf(it),
                Power = Brewing.Power(it),
                Keep = Brewing.Keep(it),
            };
            // The bottle is worth its mead's tier.
            b.Strength = Strength(b.Prefab);

            var doing = Subjects.Of(Subject.Poison, Subject.Area, Subject.Throwing);
            b.Blend = BlendTake(b.Fam, s);
            b.Venom = s.Has(Stat.ShatterVenom);
            b.Gift = s.Has(Stat.GiftThrow);
            b.Smash = s.Has(Stat.LastDrop);

            // Base times tier strength, times increases (never below zero), times
            // more-multipliers, times cellar and blend. Any factor at 0 gives no brew.
            float potency = Mathf.Max(0f, T("meadjarl.brew-base")) * b.Strength
                * Mathf.Max(0f, 1f + BrewIncrease(s)) * s.MulOf(Stat.DamagePct, doing) * Cellar(s) * b.Blend;
            b.Brew = potency;

            // What the mead itself does decides the element, the slow and the mist's colour.
            var se = it.m_shared.m_consumeStatusEffect;
            b.Element = ElementOf(se);
            b.Slow = Slows(se);
            b.Mist = MeadLook.ColourOf(se);

            // What the bottle itself hurts with when it lands on a person. That is not the brew:
            // the brew is what escapes it.
            b.Hit = HitBase(b.Prefab) * b.Blend;

            // The area stat scales a base of at least 0.3 m, and the result is never below 0.5 m.
            b.Radius = Mathf.Max(0.5f, s.Apply(Stat.AreaPct, Mathf.Max(0.3f, T("meadjarl.brew-radius")), RadiusDoing));

            b.GiftK = EffectK(s, it) * b.Blend;
            b.GiftDur = DurationK(s, it);

            LastBrewDamage = potency;
            LastBottleBase = b.Hit;
            LastRadius = b.Radius;
            LastBlendK = b.Blend;
            return b;
        }

        /// <summary>The bottle's own damage before any scaling, in its element.</summary>
        public static HitData.DamageTypes BaseDamage(ItemDrop.ItemData it, float k = 1f)
        {
            var d = default(HitData.DamageTypes);
            if (it == null) return d;
            DamageModel.Set(ref d, ElementOf(it), HitBase(PrefabOf(it)) * Mathf.Max(0f, k));
            return d;
        }

        /// <summary>What the bottle's hit would come to with the build's thrown-item scaling,
        /// for tooltips.</summary>
        public static HitData.DamageTypes PreviewDamage(StatSet s, ItemDrop.ItemData it, float k = 1f)
        {
            var d = BaseDamage(it, k);
            if (s == null || it == null) return d;

            var saved = WeaponAffixes.ProfileOverride;
            WeaponAffixes.ProfileOverride = WeaponAffixes.ThrownItem;
            try
            {
                var profile = WeaponAffixes.ThrownItem;
                var p = Player.m_localPlayer;
                float mult = Effects.OutgoingMult(Skills.SkillType.None, true, s, false, null, CombatCategory.Ranged)
                    + WeaponAffixes.DamageBonus(profile, s)
                    + ProjectileMods.DamageInc(true, s, WeaponKind.None);
                if (p != null) Effects.AddFlatDamage(ref d, Skills.SkillType.None, true, s, p, profile);

                var converted = new Conversion.Converted();
                Conversion.Hit(ref d, s, HitContext.Building(profile, false, true, false, HitTag.None), converted, false);
                DamageModel.Scale(ref d, s, Mathf.Max(0f, mult) - 1f, converted, Subject.None);

                float more = ProjectileMods.DamageFactor(true, s) * MoreDamage.Of(Skills.SkillType.None, s);
                foreach (var t in DamageModel.All)
                    DamageModel.Set(ref d, t, DamageModel.Get(ref d, t) * more);
            }
            finally { WeaponAffixes.ProfileOverride = saved; }
            return d;
        }

        /// <summary>How strong a gifted mead is: the bottle's brewing power, the build's mead
        /// effect and the cellar.</summary>
        public static float EffectK(StatSet s, ItemDrop.ItemData bottle)
        {
            float power = bottle != null ? Brewing.Power(bottle) : 0f;
            return (1f + Mathf.Max(0f, power)) * Mathf.Max(0f, 1f + Meads.Effect(s)) * Cellar(s);
        }

        /// <summary>How long a gifted mead lasts, relative to the drink's own duration.</summary>
        public static float DurationK(StatSet s, ItemDrop.ItemData bottle)
            => Mathf.Max(0.1f, 1f + Meads.Duration(s) + (bottle != null ? Brewing.Keep(bottle) : 0f));

        /// <summary>The cask aging multiplier, or 1 without it.</summary>
        public static float Cellar(StatSet s)
        {
            if (s == null || !s.Has(Stat.CaskAging)) return 1f;
            return 1f + Mathf.Max(0f, T("meadjarl.cellar-more"));
        }

        /// <summary>
        /// Throwing a mead of another family than the last one builds a blend, and a repeat of
        /// the same family clears it. The bonus is on the effect and the damage of the next
        /// bottle.
        ///
        /// How many stacks have built up, and how long until they go.
        /// </summary>
        public static int BlendStacks => blendUntil > Time.time ? blend : 0;
        public static float BlendLeft => Mathf.Max(0f, blendUntil - Time.time);

        private static int blend;
        private static Family lastFam = Family.None;
        private static float blendUntil;

        private static float BlendTake(Family fam, StatSet s)
        {
            // Without the stat the memory is cleared and the blend has no effect.
            if (s == null || !s.Has(Stat.Coupage)) { lastFam = Family.None; blend = 0; return 1f; }
            // Expired stacks are dropped before use, so a late bottle starts over.
            if (blendUntil <= Time.time) { blend = 0; lastFam = Family.None; }

            // The returned multiplier uses the stacks from before this bottle. What this throw
            // does to the stack only affects the next one. With step 0.1 and 2 stacks it returns
            // 1.2.
            float session = 1f + Mathf.Max(0f, T("meadjarl.blend-step")) * blend;
            int cap = Mathf.Max(1, Mathf.RoundToInt(T("meadjarl.blend-max")));
            int before = blend;
            // A new family adds a stack up to the cap. The same family clears it. The first bottle
            // after a reset only records its family.
            if (lastFam != Family.None && fam != lastFam) blend = Mathf.Min(cap, blend + 1);
            else if (lastFam != Family.None && fam == lastFam) blend = 0;
            lastFam = fam;
            // Every throw refreshes the window, at least 1 s, scaled by the buff-duration factor.
            blendUntil = Time.time + Mathf.Max(1f, T("meadjarl.blend-seconds")) * Effects.LocalBuffFactor();

            var p = Player.m_localPlayer;
            if (p != null && blend > before) MeadJarlFx.Play(blend == cap ? MeadJarlFx.Cue.BlendFull : MeadJarlFx.Cue.Blend, MeadJarlFx.Hand(p), Vector3.up, 1f, fam);
            return session;
        }

        /// <summary>
        /// The launch, from the hand to anywhere the player was looking at.
        ///
        /// Aimed at the point under the camera, then a shot that reaches it. A straight shot down
        /// the look direction makes a bottle not held at exactly the view height land short.
        /// </summary>
        public static void Aim(Player p, out Vector3 from, out Vector3 vel)
        {
            float speed = Mathf.Max(5f, T("meadjarl.throw-speed")) * ProjectileMods.ThrownSpeed(S);
            float g = Mathf.Max(0.1f, T("meadjarl.throw-gravity"));
            var hand = p.m_visEquipment != null && p.m_visEquipment.m_rightHand != null
                ? p.m_visEquipment.m_rightHand.position
                : p.GetCenterPoint();
            var look = p.GetLookDir();
            from = hand + p.transform.forward * 0.35f + Vector3.up * 0.15f;
            vel = Ballistic(from, AimTarget(p, from), speed, g, look);
        }

        private static Vector3 AimTarget(Player p, Vector3 from)
        {
            if (AimAt.HasValue) return AimAt.Value;
            var cam = GameCamera.instance;
            float range = Mathf.Max(5f, T("meadjarl.throw-range"));
            if (cam != null)
            {
                // Points closer than 1 m to the hand are ignored, so the ray hitting the jarl or a
                // wall beside him does not aim into himself.
                if (Physics.Raycast(new Ray(cam.transform.position, cam.transform.forward), out var hit, range + 10f, AimMask, QueryTriggerInteraction.Ignore)
                    && (hit.point - from).sqrMagnitude > 1f)
                    return hit.point;
                // Nothing hit within range: the aim goes to the point a full range along the
                // camera.
                return cam.transform.position + cam.transform.forward * range;
            }
            return from + p.GetLookDir() * 15f;
        }

        /// <summary>Where a throw aims, as a position rather than a direction, when a probe
        /// wants to state the point it meant instead of hoping the trace finds it.</summary>
        public static Vector3? AimAt;

        /// <summary>
        /// The launch velocity that puts a ballistic arc through <paramref name="target"/>.
        ///
        /// The angle is the low, flatter one. With no solution at the available speed it is
        /// thrown at 45 degrees; <paramref name="fallback"/> is used when the target is
        /// straight above or below.
        /// </summary>
        public static Vector3 Ballistic(Vector3 from, Vector3 target, float v, float g, Vector3 fallback)
        {
            var to = target - from;
            var flat = new Vector3(to.x, 0f, to.z);
            float x = flat.magnitude;
            float y = to.y;
            // Under 0.1 m of flat distance the angle formula would divide by almost nothing, so
            // the fallback direction is used at full speed.
            if (x < 0.1f) return fallback.normalized * v;

            float v2 = v * v;
            // Low-angle solution of the launch angle for speed v and gravity g over flat distance
            // x and rise y. A negative discriminant means the target is out of reach at this
            // speed. With v=20, g=10, x=20 and y=0: v2=400, disc=160000-40000=120000, sqrt is
            // about 346.4, and atan((400-346.4)/200) gives about 15 degrees.
            float disc = v2 * v2 - g * (g * x * x + 2f * y * v2);
            float pitch = disc >= 0f ? Mathf.Atan((v2 - Mathf.Sqrt(disc)) / (g * x)) : Mathf.PI / 4f;
            return flat / x * (Mathf.Cos(pitch) * v) + Vector3.up * (Mathf.Sin(pitch) * v);
        }

        private static int AimMask
        {
            get
            {
                // Built lazily on first use. A mask of 0 would mean no layers, so it is rebuilt
                // until the layers resolve.
                if (aimMask == 0) aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox", "character_noenv");
                return aimMask;
            }
        }

        private static int aimMask;
        private static int hitMask;

        private static readonly RaycastHit[] hits = new RaycastHit[16];

        private static int HitMask
        {
            get
            {
                if (hitMask == 0) hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox", "character_noenv");
                return hitMask;
            }
        }

        // ... The flight .........................................................

        public sealed class Bottle
        {
            public string Prefab;
            public int Quality;
            public Family Fam;
            public float Strength;
            public float Brew;
            public float Hit;
            public float Radius;
            public DmgType Element;
            public bool Slow, Venom, Gift, Smash;
            public bool Smashed;
            public float GiftK, GiftDur;
            public float Power, Keep, Blend = 1f;
            public Color Mist = Color.white;
        }

        public sealed class Flight
        {
            public int Id;
            public Vector3 Pos, Vel;
            public float G, Born;
            public bool Mine, Returning;
            public Bottle B;
            public GameObject Model;
            public Player By;
            public int Pierce, Chain, Bounce;
            public float Step = 1f;
            public Character Ignore;
            public readonly HashSet<Character> Passed = new HashSet<Character>();
            public HashSet<Character> Hit;
            public HashSet<GameObject> Created;
            public CreatedTarget Struck;
        }

        public enum Touch
        {
            Solid = 0,
            Water = 1,
            Expired = 2,
        }

        private static readonly List<Flight> flights = new List<Flight>();

        /// <summary>Bottles in the air, so a probe can say so rather than waiting on one.</summary>
        public static int Flying => flights.Count;

        /// <summary>
        /// The top bits come from the low 15 bits of this peer's UID and the low 16 bits from a
        /// counter. Ids from different peers rarely collide, and one peer's ids repeat only after
        /// 65536 throws. The largest prefix, 0x7FFF*65536, still fits a positive int.
        /// </summary>
        private static int NewId() => unchecked((int)(ZNet.GetUID() & 0x7FFF) * 65536 + (++nextId & 0xffff));
        private static int nextId;

        private static void Launch(Player p, Vector3 from, Vector3 vel, Bottle b, StatSet s)
        {
            var f = new Flight
            {
                Id = NewId(),
                Pos = from,
                Vel = vel,
                G = Mathf.Max(0.1f, T("meadjarl.throw-gravity")),
                Born = Time.time,
                Mine = true,
                B = b,
                By = p,
                Hit = new HashSet<Character>(),
                Created = new HashSet<GameObject>(),
                Pierce = ProjectileMods.RolledThrown(s, Stat.ProjectilePierce, Stat.ProjectilePierceChance),
                Chain = ProjectileMods.RolledThrown(s, Stat.ProjectileChain, Stat.ProjectileChainChance),
                Bounce = ProjectileMods.RolledThrown(s, Stat.ProjectileBounce, Stat.ProjectileBounceChance),
            };
            LastPierce = f.Pierce;
            LastChain = f.Chain;
            LastBounce = f.Bounce;
            Start(f);
        }

        private static void Start(Flight f)
        {
            f.Model = MeadJarlFx.FlightModel(f.B.Prefab, f.B.Fam);
            flights.Add(f);
            MeadJarlNet.SendFlight(f.By, f);
        }

        /// <summary>A continuation of a flight: the same bottle, from somewhere else.</summary>
        private static void Copy(Flight src, Vector3 from, Vector3 vel, Character ignore, int pierce, int chain, int bounce, float step, bool returning = false)
        {
            // The payload is the same bottle, so a continuation inherits what the targets were
            // rolled against rather than rolling again mid-air.
            Start(new Flight
            {
                Id = NewId(), Pos = from, Vel = vel, G = src.G, Born = Time.time,
                Mine = true, B = src.B, By = src.By,
                Pierce = Mathf.Max(0, pierce), Chain = Mathf.Max(0, chain), Bounce = Mathf.Max(0, bounce),
                Step = src.Step * step, Ignore = ignore, Hit = src.Hit, Created = src.Created, Returning = returning,
            });
        }

        /// <summary>A cone of random spread around the aim, for the bottles a stat added, so they
        /// do not all arrive on top of one another.</summary>
        private static Vector3 Spread(Vector3 vel, float cone)
        {
            var axis = vel.normalized;
            var side = Vector3.Cross(Vector3.up, axis);
            // A vertical throw has no cross with up, so the right axis is used instead.
            side = side.sqrMagnitude < 0.0001f ? Vector3.right : side.normalized;
            var up = Vector3.Cross(axis, side);
            var r = UnityEngine.Random.insideUnitCircle * cone;
            // Angles are drawn within a disk of the cone's radius in degrees, and the speed varies
            // by up to 6%.
            return (Quaternion.AngleAxis(r.x, up) * Quaternion.AngleAxis(r.y, side) * axis) * (vel.magnitude * (1f + UnityEngine.Random.Range(-0.06f, 0.06f)));
        }

        /// <summary>Another player throwing the same bottle: how their bottles look and sound
        /// for the people watching. The flight here carries no payload, so it hurts and
        /// gifts nothing on anyone's client but the thrower's, which already does both.</summary>
        public static void Remote(int id, Vector3 from, Vector3 vel, float g, string prefab, int fam)
        {
            if (Env.Headless) return;
            // Out of earshot there is nothing to show or hear.
            var cam = GameCamera.instance;
            float audible = Tunables.Of("fx.audible");
            // Skipped beyond twice the audible distance, since the threshold is squared and
            // multiplied by 4.
            if (cam != null && (cam.transform.position - from).sqrMagnitude > audible * audible * 4f) return;

            var f = new Flight
            {
                Id = id, Pos = from, Vel = vel, G = g, Born = Time.time, Mine = false,
                B = new Bottle { Prefab = prefab, Fam = (Family)fam },
            };
            f.Model = MeadJarlFx.FlightModel(prefab, (Family)fam);
            flights.Add(f);
        }

        public static void RemoteLanded(int id)
        {
            // Removes every remote flight with this id. Local flights with a matching id are never
            // touched.
            for (int i = flights.Count - 1; i >= 0; i--)
            {
                if (!flights[i].Mine && flights[i].Id == id)
                {
                    End(flights[i]);
                    flights.RemoveAt(i);
                }
            }
        }

        private static void End(Flight f)
        {
            if (f.Model != null) UnityEngine.Object.Destroy(f.Model);
            f.Model = null;
        }

        private static void Fly(float dt)
        {
            // Substeps of at most 0.02 s keep each sweep short, so a fast bottle cannot step past
            // a thin collider. A 0.1 s frame runs five sweeps.
            const float maxStep = 0.02f;
            // Walked backwards because finished flights are removed in place. New continuations
            // added by Impact land at the end of the list and are first moved next frame.
            for (int i = flights.Count - 1; i >= 0; i--)
            {
                var f = flights[i];
                bool done = false;
                try
                {
                    float left = dt;
                    while (left > 0f && !done)
                    {
                        float step = Mathf.Min(maxStep, left);
                        left -= step;

                        // Exact constant-gravity integration over the substep, so a lower frame
                        // rate does not change the arc.
                        var pos = f.Pos + f.Vel * step + Vector3.down * (0.5f * f.G * step * step);
                        var vel = f.Vel + Vector3.down * (f.G * step);

                        done = Step(f, pos, out var at, out var normal, out var who, out bool water);
                        if (done)
                        {
                            // Only the thrower's client applies damage and gifts. Remote flights
                            // just stop.
                            if (f.Mine) Impact(f, at, normal, who, water ? Touch.Water : Touch.Solid);
                            f.Pos = at;
                            break;
                        }
                        f.Pos = pos;
                        f.Vel = vel;

                        // Coming back to its thrower is the whole of the return.
                        if (f.Mine && f.Returning && f.By != null
                            && (f.By.GetCenterPoint() - f.Pos).sqrMagnitude < 1.4f)
                        {
                            done = true;
                            Returned++;
                            Link.Count("asc.mead.bottle.back", 1);
                            MeadJarlNet.SendLanded(f.Id);
                            break;
                        }

                        // Bouncing off a roof into the sky would make this immortal.
                        if (Time.time - f.Born > 4f)
                        {
                            done = true;
                            if (f.Mine) Impact(f, f.Pos, Vector3.up, null, Touch.Expired);
                        }
                    }

                    if (!done)
                    {
                        if (f.Model != null)
                        {
                            f.Model.transform.position = f.Pos;
                            // End over end rather than nose-first, because the nose is not in the middle of anything.
                            f.Model.transform.rotation = Quaternion.LookRotation(f.Vel.sqrMagnitude > 0.0001f ? f.Vel.normalized : Vector3.forward)
                                * Quaternion.Euler((Time.time - f.Born) * 720f, 0f, 0f);
                        }
                    }
                }
                catch (Exception e) { done = true; Guard.Report("хмельной ярл: полёт", e); }

                if (done)
                {
                    End(f);
                    flights.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Whether a character counts as an ally to a throw: another player unless both have PvP
        /// on, or a tamed, summoned or minion creature that is not hostile.
        /// </summary>
        public static bool Ally(Player me, Character c)
        {
            if (me == null || c == null || c == me || c.IsDead()) return false;
            // Players are allies unless both have PvP on.
            if (c is Player ally) return !me.IsPVPEnabled() || !ally.IsPVPEnabled();
            return (c.IsTamed() || TamingHunting.IsSummoned(c) || CreatureTags.Minion(c)) && !BaseAI.IsEnemy(me, c);
        }

        /// <summary>One step of the flight, swept from where it was to where it went.</summary>
        private static bool Step(Flight f, Vector3 next, out Vector3 at, out Vector3 normal, out Character who, out bool water)
        {
            at = next;
            normal = Vector3.up;
            who = null;
            water = false;

            var delta = next - f.Pos;
            float dist = delta.magnitude;
            if (dist < 0.00001f) return false;

            // A gift is the throw with a friend catching it, so reaching an ally ends the bottle
            // rather than passing through them. Searched by how close the flight passes rather
            // than by a collider.
            if (f.Mine && f.B.Gift)
            {
                float field = Mathf.Max(0.2f, T("meadjarl.ally-catch"));
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c == f.By) continue;
                    if (c.IsDead() || !Ally(f.By, c)) continue;
                    if (f.Passed.Contains(c)) continue;

                    var centre = c.GetCenterPoint();
                    float reach = (centre - f.Pos).sqrMagnitude;
                    // Cheap reject before the closest-point test: an ally more than the step
                    // length plus 3 m away cannot be reached this step.
                    if (reach > (dist + 3f) * (dist + 3f)) continue;

                    float height = Mathf.Max(0.6f, c.GetHeight() * 0.5f);

                    var offset = Closest(f.Pos, next, centre);
                    var along = offset - centre;
                    float drop = Mathf.Abs(along.y);
                    along.y = 0f;
                    // Caught when the flight passes within the catch field plus the ally's radius
                    // sideways, and within half their height (at least 0.6 m) plus the field
                    // vertically.
                    if (along.magnitude > field + c.GetRadius() || drop > height + field) continue;

                    at = offset;
                    normal = -delta / dist;
                    who = c;
                    return true;
                }
            }

            // At most 16 hits are read per step, as the shared buffer holds no more. The buffer is
            // static, so Step must not run reentrantly.
            int count = Physics.SphereCastNonAlloc(f.Pos, 0.12f, delta / dist, hits, dist, HitMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool any = false;
            f.Struck = null;
            for (int i = 0; i < count; i++)
            {
                var h = hits[i];
                if (h.collider == null) continue;

                var wch = h.collider.GetComponentInParent<Character>();
                // A remote flight ignores players for its first 0.25 s so it does not burst on the
                // thrower's own body seen from this client.
                if (wch != null && (wch == f.By || (!f.Mine && wch is Player && Time.time - f.Born < 0.25f))) continue;
                if (wch != null && f.Ignore != null && wch == f.Ignore) continue;
                // Allies in the first 0.15 s of a non-gift flight are passed through, so a bottle
                // thrown past a friend beside the jarl is not wasted on them.
                if (wch != null && f.By != null && Ally(f.By, wch) && !f.B.Gift && Time.time - f.Born < 0.15f) continue;

                // A target the jarl made is something to hit, unless this bottle already struck it.
                var ct = wch == null ? h.collider.GetComponentInParent<CreatedTarget>() : null;
                // A made target already struck by this bottle or one of its continuations is
                // skipped, since they share the Created set.
                if (ct != null && f.Created != null && f.Created.Contains(ct.gameObject)) continue;

                // A cast that starts inside a collider reports distance 0 and a zero point. It
                // counts as the nearest hit, landing at the bottle's current position.
                float d = h.distance <= 0f && h.point == Vector3.zero ? 0f : h.distance;
                if (d >= nearest) continue;

                nearest = d;
                at = h.point == Vector3.zero ? f.Pos : h.point;
                normal = h.normal;
                who = wch;
                f.Struck = ct;
                any = true;
            }
            if (any) return true;

            // Liquid takes a bottle, not the bottom under it.
            float level = Floating.GetLiquidLevel(next, 1f, LiquidType.All);
            // Water ends a bottle only when this step crosses the surface from above, with a 0.05
            // m margin. A bottle already under the surface keeps flying. Levels at or below -10000
            // mean no liquid here.
            if (level > -10000f && next.y < level && f.Pos.y >= level - 0.05f)
            {
                at = new Vector3(next.x, level, next.z);
                normal = Vector3.up;
                water = true;
                return true;
            }

            return false;
        }

        /// <summary>The point an ally caught by the throw receives it on: the nearest point of
        /// the flight to them.</summary>
        private static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(0.000001f, ab.sqrMagnitude));
            return a + ab * t;
        }

        // ... The impact .........................................................

        public static void Impact(Flight f, Vector3 at, Vector3 normal, Character who, Touch touch = Touch.Solid)
        {
            var p = f.By;
            var b = f.B;
            if (p == null || b == null) return;

            Impacts++;
            LastStruck = who != null ? who.m_name : touch == Touch.Water ? "water" : "ground";
            MeadJarlNet.SendLanded(f.Id);

            // Someone the keystone is for gets the bottle, not glass on them.
            if (who != null && Ally(p, who))
            {
                if (b.Gift)
                {
                    Gifts++;
                    Link.Count("asc.mead.gift", 1);
                    Last = "gift " + b.Prefab + " to " + who.m_name;
                    MeadJarlGift.Give(who, MeadJarlGift.Kind.Gift, b.Prefab, b.GiftK, b.GiftDur, p);
                    MeadJarlFx.Play(MeadJarlFx.Cue.Gift, who.GetCenterPoint(), Vector3.up, 1f, b.Fam);
                }
                else MeadJarlFx.Play(MeadJarlFx.Cue.Shatter, at, normal, 0.8f, b.Fam);

                if (!b.Gift) MeadJarlFx.Mist(at, b.Mist, 0.8f);
                return;
            }

            var dir = f.Vel.sqrMagnitude > 0.0001f ? f.Vel.normalized : p.transform.forward;

            bool landed = false;

            // What the bottle itself hurts with, where it landed.
            bool foe = who != null && HitBuilder.Hostile(p, who);
            if (foe && b.Hit > 0f)
            {
                var damage = BottleHit(p, b, f.Step, who, at, dir);
                LastBottleDamage = damage.m_damage.GetTotalDamage();
                LastElement = b.Element;
                var saved = WeaponAffixes.ProfileOverride;
                WeaponAffixes.ProfileOverride = WeaponAffixes.ThrownItem;
                // The slow flag rides on the hit through the Character.Damage prefix while this
                // field is set, and is cleared in finally so no later hit inherits it.
                marking = b.Slow ? SlowFlag : 0;
                CombatMeter.Tag = "asc.mead.bottle";
                try { HitBuilder.Deliver(who, damage); }
                finally { CombatMeter.Tag = null; marking = 0; WeaponAffixes.ProfileOverride = saved; }
                BottleHits++;
                Link.Count("asc.mead.bottle.hit", 1);
                landed = true;
            }

            // The struck person is remembered, so a chain does not pick them again.
            if (foe) f.Hit?.Add(who);

            // A target a jarl made is struck the way a person would be.
            bool created = false;
            // A made target is taken only from a solid touch with no character, since Step cleared
            // Struck on every sweep.
            var struckCt = who == null && touch == Touch.Solid ? f.Struck : null;
            if (struckCt != null && struckCt.Body != null && b.Hit > 0f)
            {
                var hit = new HitData
                {
                    m_point = at, m_dir = dir, m_hitType = HitData.HitType.PlayerHit,
                    m_ranged = true, m_skill = Skills.SkillType.None,
                };
                DamageModel.Set(ref hit.m_damage, b.Element, b.Hit * Mathf.Max(0f, f.Step));
                hit.SetAttacker(p);
                f.Created?.Add(struckCt.gameObject);
                struckCt.Body.Damage(hit);
                CreatedHits++;
                created = true;
            }

            MeadJarlFx.Play(MeadJarlFx.Cue.Shatter, at, normal, 1f, b.Fam);
            MeadJarlFx.Mist(at, b.Mist, b.Venom ? b.Radius : 1.2f);

            // The brew is its own injury, poison on every foe in reach.
            if (b.Venom && b.Brew > 0f)
            {
                near.Clear();
                AreaReach.InRange(at, b.Radius + 0.5f, near);
                int struck = 0;
                for (int i = 0; i < near.Count; i++)
                {
                    var c = near[i];
                    if (!HitBuilder.Hostile(p, c)) continue;

                    var at2 = c.GetCenterPoint();
                    var away = at2 - at;
                    away.y = 0f;
                    // Flat distance only, plus the victim's radius. The 0.5 m extra in the gather
                    // is there so edge-standing bodies make it into the list.
                    if (away.magnitude > b.Radius + c.GetRadius()) continue;

                    var hit = new HitData
                    {
                        m_point = at2,
                        m_dir = away.sqrMagnitude > 0.0001f ? away.normalized : dir,
                        m_hitType = HitData.HitType.PlayerHit,
                        m_pushForce = 0f,
                        m_ranged = true,
                        m_skill = Skills.SkillType.None,
                        m_staggerMultiplier = 0f,
                        m_dodgeable = false,
                        m_blockable = false,
                    };
                    // The brew is pure poison scaled by the flight's step factor, so chained and
                    // bounced bottles also brew weaker.
                    hit.m_damage.m_poison = b.Brew * f.Step;
                    hit.SetAttacker(p);

                    // Marked with the brew flag so the ailment hook below adds its poison chance
                    // to this hit alone.
                    marking = BrewFlag;
                    try { HitBuilder.Deliver(c, hit, HitTag.Area); }
                    finally { marking = 0; }
                    struck++;
                }

                BrewHits += struck;
                if (struck > 0) landed = true;

                MeadJarlFx.Play(MeadJarlFx.Cue.Brew, at, Vector3.up, b.Radius, b.Fam);
            }

            // A landing that hurt something prolongs the drink once per bottle.
            if (landed && b.Smash && !b.Smashed)
            {
                b.Smashed = true;
                LastDropOnce(p);
            }

            // Through people and off the ground, while the stat that buys it is standing. Hitting
            // water is the end of a bottle rather than a bounce off it, and a returning bottle
            // goes no further.
            if (touch == Touch.Solid && !f.Returning) Continue(f, at, normal, who, foe || created);
        }

        /// <summary>
        /// The hit the bottle itself gives, kept apart from the brew, prepared through the mod's
        /// outgoing path as a thrown item.
        /// </summary>
        public static HitData BottleHit(Player p, Bottle b, float step, Character victim, Vector3 at, Vector3 dir)
        {
            var hit = new HitData
            {
                m_point = at,
                m_dir = dir,
                m_hitType = HitData.HitType.PlayerHit,
                m_pushForce = 6f,
                m_ranged = true,
                m_skill = Skills.SkillType.None,
                m_staggerMultiplier = 0.5f,
                m_dodgeable = true,
                m_blockable = true,
            };
            DamageModel.Set(ref hit.m_damage, b.Element, b.Hit * Mathf.Max(0f, step));
            hit.SetAttacker(p);

            var saved = WeaponAffixes.ProfileOverride;
            WeaponAffixes.ProfileOverride = WeaponAffixes.ThrownItem;
            try { HitBuilder.Outgoing(p, victim, hit, null); }
            finally { WeaponAffixes.ProfileOverride = saved; }
            return hit;
        }

        private static void Continue(Flight f, Vector3 at, Vector3 normal, Character who, bool foe)
        {
            var dir = f.Vel.sqrMagnitude > 0.0001f ? f.Vel.normalized : Vector3.forward;
            float speed = f.Vel.magnitude;

            // THROUGH: after a foe, a pierce carries on along the line and a chain hops to the
            // next foe.
            if (foe)
            {
                int chain = f.Chain;
                // A piercing bottle leaves the chain to the hop below when there is one.
                if (f.Pierce > 0)
                {
                    // A pierce keeps the chain count only when this bottle has no hop of its own
                    // below. Otherwise the chain would be spent twice from the same foe.
                    Copy(f, at + dir * 0.3f, f.Vel, who, f.Pierce - 1, chain > 0 ? 0 : f.Chain, f.Bounce, 1f);
                    Pierced++;
                    Link.Count("asc.mead.bottle.pierce", 1);
                }

                if (chain > 0 && NextLink(f, at, out var into))
                {
                    var to = into - at;
                    var start = at + (to.sqrMagnitude > 0.0001f ? to.normalized : dir) * 0.5f;
                    var vel = Ballistic(start, into, Mathf.Max(speed, 12f), f.G, to);
                    // Each hop carries 0.75 of the damage factor, so a second hop deals 0.5625 of
                    // the first bottle. The struck foe is ignored so the hop cannot strike it
                    // again at once.
                    Copy(f, start, vel, who, 0, chain - 1, f.Bounce, 0.75f);
                    Chained++;
                    Link.Count("asc.mead.bottle.chain", 1);
                }
                return;
            }

            // BOUNCE: off the surface, never off a person.
            if (who != null || f.Bounce <= 0 || speed < 1f) return;

            var n = normal.sqrMagnitude > 0.01f ? normal.normalized : -dir;
            // The normal is flipped to face against the flight, so the reflection always turns the
            // bottle back off the surface.
            if (Vector3.Dot(n, dir) > 0f) n = -n;

            // A bounce keeps 55% of the speed, and anything under 7 is dropped. So a bounce needs
            // roughly 12.7 of incoming speed.
            var vel2 = Vector3.Reflect(f.Vel, n) * 0.55f;
            if (vel2.magnitude < 7f) return;
            var outAt = at + n * 0.25f;

            var s = S;
            // The last bounce with the return stat flies back to the thrower.
            if (f.Bounce == 1 && s?.Has(Stat.ProjectileReturn) == true && f.By != null && !f.By.IsDead())
            {
                var to = f.By.GetCenterPoint();
                var bounce = Ballistic(outAt, to, Mathf.Max(vel2.magnitude, 12f), f.G, vel2);
                // A bounce factor of 0.9 applies here and on every bounce below. After two bounces
                // the damage is 0.81 of the original.
                Copy(f, outAt, bounce, null, f.Pierce, f.Chain, 0, 0.9f, returning: true);
                Bounced++;
                Returns++;
                Link.Count("asc.mead.bottle.bounce", 1);
                return;
            }

            // Wall-chain toward the next target in reach.
            if (s?.Has(Stat.ProjectileWallChain) == true && UnityEngine.Random.value < Tunables.Of("projectile.wall-chain-chance")
                && NextLink(f, outAt, out var wallInto))
                vel2 = Ballistic(outAt, wallInto, Mathf.Max(vel2.magnitude, 12f), f.G, vel2);

            // Later bounces start 0.25 m off the surface, so the next sweep does not begin inside
            // the collider just struck.
            Copy(f, outAt, vel2, null, f.Pierce, f.Chain, f.Bounce - 1, 0.9f);
            Bounced++;
            Link.Count("asc.mead.bottle.bounce", 1);
        }

        /// <summary>
        /// The next target for a chain or a deflection: the nearest foe in reach, or a target
        /// the jarl made in sight, whichever is nearer.
        /// </summary>
        private static bool NextLink(Flight f, Vector3 from, out Vector3 point)
        {
            var c = ProjectileMods.NextChainTarget(from, f.By, f.Hit);
            point = c != null ? c.GetCenterPoint() : from;

            if (!(S?.Has(Stat.ProjectileChainCreated) ?? false)) return c != null;

            var createdTarget = CreatedTargets.NearestFor(from, 14f, f.Created);
            if (createdTarget == null) return c != null;

            // The ray stops short of the target, so it does not start or end inside its collider.
            var at = createdTarget.transform.position + Vector3.up * 0.3f;
            var toward = at - from;
            float far = toward.magnitude;

            // Characters are left out of the ray so a person standing in the way does not hide the
            // target. The ray stops 0.4 m short.
            if (far > 0.5f && Physics.Raycast(from, toward / far, far - 0.4f,
                AimMask & ~LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv"),
                QueryTriggerInteraction.Ignore)) return c != null;

            // The made target wins only when it is nearer than the foe or there is no foe. A clear
            // line of sight to it always yields true.
            if (c == null || toward.sqrMagnitude < (c.GetCenterPoint() - from).sqrMagnitude)
            {
                point = at;
                return true;
            }
            return true;
        }

        // ... Taken .............................................................

        private static readonly Dictionary<Character, float> slowedUntil = new Dictionary<Character, float>();

        /// <summary>
        /// How long a bottle's slow will hold on someone, for HUD text.
        /// </summary>
        public static float SlowLeft(Character c)
        {
            // An entry past its time reads 0 even before the speed patch removes it.
            return c != null && slowedUntil.TryGetValue(c, out float until) ? Mathf.Max(0f, until - Time.time) : 0f;
        }

        private static bool hooked;
        private static readonly List<Character> near = new List<Character>();

        /// <summary>Wires the brew into the machinery that already handles poison: brew hits
        /// add their own chance to build up poisoning. Installed once.</summary>
        private static void Hook()
        {
            // Called from both spawn and game start. The flag keeps the handler from being added
            // twice.
            if (hooked) return;
            hooked = true;
            AilmentGauges.ExtraChance.Add((target, kind, from) =>
            {
                // Adds chance only to poison built by hits carrying the brew flag. Any other
                // poison source gets 0 from this hook.
                if (kind != AilmentGauges.Kind.Poison || (HitFlags.Of(Ailments.Hit) & BrewFlag) == 0) return 0f;
                BrewPoisonings++;
                Link.Count("asc.mead.brew.poison", 1);
                return Mathf.Max(0f, T("meadjarl.brew-poison-chance"))
                    * Mathf.Max(0f, 1f + AilmentGauges.Build(Subject.Poisoning))
                    * AilmentGauges.MoreBuild(Subject.Poisoning)
                    * CreatureAilmentTraits.BuildUp(target, kind);
            });
        }

        public static int BrewPoisonings;

        public static float AddedTo(StatusEffect se) => se != null && added.TryGetValue(se, out var a) ? a.Seconds : 0f;

        /// <summary>
        /// Prolongs the drunk mead with the least time left on the player, up to a cap of
        /// added seconds per status.
        /// </summary>
        /// <returns>The seconds added, or 0 when there is no mead to prolong.</returns>
        public static float LastDropOnce(Player p)
        {
            var sem = p?.GetSEMan();
            if (sem == null) return 0f;

            float half = Mathf.Max(0f, T("meadjarl.smash-extend")) * Effects.LocalBuffFactor();
            float cap = Mathf.Max(0f, T("meadjarl.smash-max")) * Effects.LocalBuffFactor();

            StatusEffect best = null;
            float bestLeft = float.MaxValue;
            foreach (var s in sem.GetStatusEffects())
            {
                if (s == null || s.m_ttl <= 0 || !IsDrunkMead(s)) continue;
                float left = s.m_ttl - s.m_time;
                if (left <= 0f) continue;
                // A status already given the cap is skipped. The 0.01 margin keeps float error
                // from leaving it eligible forever.
                if (added.TryGetValue(s, out var a) && a.Seconds >= cap - 0.01f) continue;
                if (left < bestLeft) { bestLeft = left; best = s; }
            }
            if (best == null) return 0f;

            var given = added.GetValue(best, _ => new Added());
            // Each drop adds the step, or what is left under the cap. With a step of 5 and a cap
            // of 12, drops add 5, 5 and then 2.
            float extend = Mathf.Min(half, cap - given.Seconds);
            // Lowering the elapsed time is what extends the status. It never goes below 0.
            best.m_time = Mathf.Max(0, best.m_time - extend);
            given.Seconds += extend;
            Prolonged++;
            Link.Count("asc.mead.lastdrop", 1);
            LastProlong = extend;
            MeadJarlFx.Play(MeadJarlFx.Cue.LastDrop, p.GetCenterPoint() + Vector3.up * 0.3f, Vector3.up, 1f, FamilyOf(best));
            return extend;
        }

        /// <summary>
        /// Keyed weakly on the status object, so the added seconds go away with the status and need
        /// no clearing.
        /// </summary>
        private static readonly ConditionalWeakTable<StatusEffect, Added> added = new ConditionalWeakTable<StatusEffect, Added>();

        private sealed class Added { public float Seconds; }

        /// <summary>How much stamina the keystone owes, published for a HUD rather than inferred
        /// from the bar, because a bar can also fall for an ordinary reason.</summary>
        public static float Debt => debt;

        /// <summary>
        /// Defers part of a stamina draw into the debt, while the keystone is on and the
        /// player has a mead running.
        /// </summary>
        /// <remarks>
        /// A share rather than all of it, up to a cap. The debt is paid back while the player
        /// spends nothing, out of the same pool.
        /// </remarks>
        public static float Defer(Player p, float v)
        {
            // Nothing is deferred while paying back, without the stat, or with no mead running.
            if (p == null || v <= 0f || paying || !Flag(Stat.FeastDebt) || !DrunkMeadOn(p)) return v;

            float cap = Mathf.Max(0f, T("meadjarl.feast-cap"));
            // Defers a share of the draw, never past the cap. With share 0.5, cap 50 and a draw of
            // 20: at debt 40 it defers 10 and charges 10; at debt 45 it defers 5 and charges 15.
            float add = Mathf.Min(v * Mathf.Clamp01(T("meadjarl.feast-share")), cap - debt);
            if (add <= 0f) return v;

            // The cue plays only when the debt starts from near zero, not on every deferral.
            bool start = debt < 0.5f;
            debt += add;
            lastDefer = Time.time;
            Deferred++;
            Link.Count("asc.mead.defer", 1);
            if (start) MeadJarlFx.Play(MeadJarlFx.Cue.Feast, p.transform.position + Vector3.up * 1.1f, Vector3.up, 1f, Family.Stamina);
            // The caller is charged only the part not deferred.
            return v - add;
        }

        private static float debt, lastDefer;

        private static bool paying;

        /// <summary>Pays part of the debt back out of stamina the player is not spending.</summary>
        private static void PayBack(Player p, float dt)
        {
            if (debt <= 0f || p == null) return;
            // A dead player's debt dies with them.
            if (p.IsDead()) { debt = 0f; return; }

            // Repayment waits until no deferral has happened for the delay, so repayment and new
            // deferral never run together.
            if (Time.time - lastDefer < Mathf.Max(0f, T("meadjarl.feast-delay"))) return;

            // A rate of 10 a second over a 0.02 s frame takes 0.2. Never more than is owed or than
            // stamina holds.
            float take = Mathf.Min(debt, Mathf.Max(0f, T("meadjarl.feast-pay")) * dt);
            float have = p.m_stamina;
            if (have <= 0f || take <= 0f) return;

            float used = Mathf.Min(take, have);
            // Set while stamina is taken back so the debt hooks leave this change alone instead of
            // deferring it into new debt.
            paying = true;
            try { p.m_stamina = have - used; }
            finally { paying = false; }
            debt = Mathf.Max(0f, debt - used);
        }

        /// <summary>
        /// Pays the debt for the given seconds at once, so a proof can show that a player who
        /// stopped spending is repaid without waiting out the delay.
        /// </summary>
        public static void PayForTest(Player p, float seconds)
        {
            // An old lastDefer clears the repayment delay, so PayBack runs at once for the given
            // seconds.
            lastDefer = -100f;
            PayBack(p, seconds);
        }

        /// <summary>
        /// Drinks the bottle held in hand, which is what secondary attack does while one is there.
        /// </summary>
        public static bool Drink(Player p)
        {
            var it = held;
            if (p == null || it == null || Throwing) return false;
            if (p.InAttack() || p.InDodge()) return false;
            if (!p.GetInventory().ContainsItem(it)) { PutAway(p); return false; }

            // The game's ConsumeItem also runs the Drank postfix, so AfterDrink fires from this
            // path too.
            bool drank = p.ConsumeItem(p.GetInventory(), it, true);
            if (drank)
            {
                p.m_consumeItemEffects?.Create(p.transform.position, Quaternion.identity, null, 1f, -1, p.GetZDOID());
                p.m_zanim?.SetTrigger("eat");
                Drunk++;
                Link.Count("asc.mead.drink", 1);
            }
            // Put away either way, so a drink the player could not take cannot hide the bottle.
            PutAway(p);
            return drank;
        }

        /// <summary>
        /// What a freshly taken mead does for a jarl who works it: cask aging remembers its
        /// strength, revelry holds fortification, and a toast passes it to nearby allies.
        /// </summary>
        public static void AfterDrink(Player p, ItemDrop.ItemData it)
        {
            var s = S;
            if (s == null || it == null) return;

            var consumed = it.m_shared.m_consumeStatusEffect;
            // Reads the status just set up on the jarl, so the toast and aging use its real ttl
            // and not the item's template.
            var mark = consumed != null ? p.GetSEMan().GetStatusEffect(consumed.NameHash()) as SE_Stats : null;

            if (mark != null && s.Has(Stat.CaskAging))
            {
                // The drink is remembered at the strength it was taken with, times the cellar.
                float wine = (1f + Mathf.Max(0f, Effects.DrankPower)) * Mathf.Max(0f, 1f + Meads.Effect(s))
                    * (1f + Mathf.Max(0f, Effects.DrankCellPower));
                float c = Cellar(s);
                MeadPotency.Remember(mark, wine * c);
                Aged++;
                Link.Count("asc.mead.aged", 1);
                MeadJarlFx.Play(MeadJarlFx.Cue.Aged, MeadJarlFx.Hand(p) + Vector3.up * 0.2f, Vector3.up, 1f, FamilyOf(it));
            }

            if (s.Has(Stat.TipsyCourage) && NewResources.Fortification > 0f)
            {
                NewResources.HoldFortification(Mathf.Max(0f, T("meadjarl.revel-hold")) * Effects.LocalBuffFactor());
                Revels++;
                Link.Count("asc.mead.revel", 1);
                MeadJarlFx.Play(MeadJarlFx.Cue.Revel, p.GetCenterPoint(), Vector3.up, 1f, FamilyOf(it));
            }

            // A toast hands a share of the drink, at its strength on the jarl, to every ally
            // in the radius.
            if (s.Has(Stat.PassingCup) && mark != null && mark.m_ttl > 0)
            {
                // The toast radius is at least 1 m before and after the area stat.
                float radius = Mathf.Max(1f, s.Apply(Stat.AreaPct, Mathf.Max(1f, T("meadjarl.toast-radius")), Subjects.None));
                // Allies get a share of the jarl's remaining duration. A share of 0.5 on a 600 s
                // mead gives 300 s.
                float seconds = mark.m_ttl * Mathf.Clamp01(T("meadjarl.toast-share"));
                float worth = (1f + Mathf.Max(0f, Effects.DrankPower)) * Mathf.Max(0f, 1f + Meads.Effect(s)) * Cellar(s);

                near.Clear();
                Character.GetCharactersInRange(p.transform.position, radius, near);
                int t = 0;
                for (int i = 0; i < near.Count; i++)
                {
                    var c = near[i];
                    if (!Ally(p, c)) continue;
                    MeadJarlGift.Give(c, MeadJarlGift.Kind.Toast, PrefabOf(it), worth, seconds, p);
                    t++;
                }
                Toasts += t;
                LastToastRadius = radius;
                LastToastSeconds = seconds;
                MeadJarlFx.Play(MeadJarlFx.Cue.Toast, p.transform.position + Vector3.up * 0.15f, Vector3.up, radius, FamilyOf(it));
            }
        }

        /// <summary>
        /// The flag added to hits passing through Character.Damage. It is non-zero only inside a
        /// delivery.
        /// </summary>
        private static int marking;

        private static void Show(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;

            if (held != null)
            {
                // Counts every stack of the held item's name in the inventory for the HUD count.
                int n = p.GetInventory().CountItems(held.m_shared.m_name, -1, true);
                TimedStatus.Show("MeadJarlBottle", L.Id("ui.meadjarl.bottle", "Bottle in hand"),
                    L.Id("ui.meadjarl.bottle.tip", "Attack throws the bottle, the secondary attack drinks it. Use it from the hotbar again to put it away."),
                    "v2:throwing", 0f, false, "×" + n, true);
                shownHeld = true;
            }
            else if (shownHeld) { TimedStatus.Hide("MeadJarlBottle"); shownHeld = false; }

            int stacks = BlendStacks;
            if (stacks > 0 && Flag(Stat.Coupage))
            {
                TimedStatus.Show("MeadJarlBlend", L.Id("ui.meadjarl.blend", "Blend"),
                    L.Id("ui.meadjarl.blend.tip", "Your next bottles have more effect and damage. A mead of the same family as the last one resets it."),
                    "v2:mead", blendUntil - Time.time, false, stacks.ToString());
                shownBlend = true;
            }
            else if (shownBlend) { TimedStatus.Hide("MeadJarlBlend"); shownBlend = false; }

            // A debt under 0.5 is not shown, which matches where Defer treats debt as starting
            // fresh.
            if (debt > 0.5f)
            {
                // The count is the stamina still owed.
                TimedStatus.Show("MeadJarlDebt", L.Id("ui.meadjarl.debt", "Feast debt"),
                    L.Id("ui.meadjarl.debt.tip", "Stamina you have not paid yet. It is paid back out of your stamina once you stop spending."),
                    "v2:stamina", 0f, true, Mathf.CeilToInt(debt).ToString(), true);
                shownDebt = true;
            }
            else if (shownDebt) { TimedStatus.Hide("MeadJarlDebt"); shownDebt = false; }
        }

        private static bool shownHeld, shownBlend, shownDebt;

        public static void Reset()
        {
            var p = Player.m_localPlayer;
            // PutAway runs before the fields are cleared, so the hands it hid come back first.
            if (held != null) PutAway(p);
            held = null;
            releasing = null;
            releaseAt = -1f;
            readyAt = 0f;
            hidHands = false;
            faceUntil = 0f;

            foreach (var f in flights) End(f);
            flights.Clear();

            lastFam = Family.None;
            blend = 0;
            blendUntil = 0f;

            debt = 0f;
            paying = false;
            slowedUntil.Clear();
            if (p != null) Show(p);
        }

        // ... Identifying mead ..................................................

        /// <summary>
        /// The tiers already worked out, keyed by the drink's prefab name.
        /// </summary>
        private static readonly Dictionary<string, int> tiers = new Dictionary<string, int>();

        /// <summary>
        /// The tier of a mead: the crafting station level of the recipe for its fermenter base,
        /// never below the vanilla table or, for a mead not in it, a guess from its name.
        /// Cached per prefab.
        /// </summary>
        public static int Tier(string prefab)
        {
            // An empty prefab counts as tier 2 and is not cached.
            if (string.IsNullOrEmpty(prefab)) return 2;
            if (tiers.TryGetValue(prefab, out int cached)) return cached;

            int computed = 0;
            try
            {
                // The base the fermenter turns into this mead.
                string from = null;
                var scene = ZNetScene.instance;
                var fermenter = scene != null ? scene.GetPrefab("fermenter") : null;

                var fer = fermenter != null ? fermenter.GetComponent<Fermenter>() : null;
                if (fer != null)
                    foreach (var conv in fer.m_conversion)
                    {
                        if (conv == null || conv.m_to == null || conv.m_from == null) continue;
                        if (conv.m_to.gameObject.name != prefab) continue;

                        from = conv.m_from.gameObject.name;
                        break;
                    }

                // The live recipe of that base, so a mod's change to it counts.
                if (from != null && ObjectDB.instance != null)
                {
                    foreach (var r in ObjectDB.instance.m_recipes)
                    {
                        if (r == null || r.m_item == null || r.m_item.gameObject.name != from) continue;

                        computed = Mathf.Max(1, r.m_minStationLevel);
                        break;
                    }
                }
            }
            catch { computed = 0; }

            int vanilla = Vanilla.TryGetValue(prefab, out int guess) ? guess
                : prefab.Contains("Minor") ? 1 : prefab.Contains("Medium") ? 3 : prefab.Contains("Lingering") ? 5 : prefab.Contains("Major") ? 4 : 2;

            // The recipe reading can raise a tier above the table or the name guess but never
            // lower it, and the result stays within 1 to 6. Cached until shutdown.
            computed = Mathf.Clamp(Mathf.Max(computed, vanilla), 1, 6);
            tiers[prefab] = computed;
            return computed;
        }

        /// <summary>
        /// The damage a bottle hits with before it is scaled.
        /// </summary>
        /// <remarks>
        /// By tier, from the low tunable at tier one up to the top tunable at tier six.
        /// </remarks>
        public static float HitBase(string prefab)
        {
            float low = Mathf.Max(0f, T("meadjarl.bottle-damage"));
            // At least the floor when the top tunable asks for less.
            float high = Mathf.Max(low, T("meadjarl.bottle-damage-top"));
            // Linear over tiers 1 to 6. With low 10 and top 30, tier 3 gives 10+20*0.4=18.
            return Mathf.Lerp(low, high, (Tier(prefab) - 1) / 5f);
        }

        /// <summary>
        /// How much a mead is worth to the brew, by tier: one step for every tier above the first.
        /// </summary>
        public static float Strength(string prefab)
            => 1f + Mathf.Max(0f, T("meadjarl.strength-step")) * (Tier(prefab) - 1);

        /// <summary>
        /// The families a mead is sorted into by what it mostly does.
        /// </summary>
        public enum Family
        {
            None = -1,
            Health = 0,
            Stamina = 1,
            Eitr = 2,
            Resist = 3,
            Utility = 4,
        }

        /// <summary>The family of the mead an item is.</summary>
        public static Family FamilyOf(ItemDrop.ItemData it) => FamilyOf(it?.m_shared?.m_consumeStatusEffect);

        /// <summary>A drink's family, read off the largest of its health, stamina, eitr and
        /// resistance effects.</summary>
        public static Family FamilyOf(StatusEffect se)
        {
            var st = se as SE_Stats;
            // A non-stat status is Utility, and no status at all is None.
            if (st == null) return se == null ? Family.None : Family.Utility;

            // The components are put on one scale: every 0.5 above a regen multiplier of 1 weighs
            // 100 points, and each point of health per tick weighs 20.
            float hp = st.m_healthUpFront + st.m_healthOverTime
                + Mathf.Max(0f, st.m_healthRegenMultiplier - 1f) * 200f
                + Mathf.Max(0f, st.m_healthPerTick) * 20f;
            float stam = st.m_staminaUpFront + st.m_staminaOverTime
                + Mathf.Max(0f, st.m_staminaRegenMultiplier - 1f) * 200f;
            float eitr = st.m_eitrUpFront + st.m_eitrOverTime
                + Mathf.Max(0f, st.m_eitrRegenMultiplier - 1f) * 200f;
            // Resistances live in the mods list rather than as fields.
            float mods = st.m_mods != null && st.m_mods.Count > 0 ? 100f : 0f;

            float best = Mathf.Max(Mathf.Max(hp, stam), Mathf.Max(eitr, mods));
            if (best <= 0f) return Family.Utility;
            // Exact float equality is safe here because best is one of these very values. Health
            // wins a tie, then stamina, then eitr.
            if (best == hp) return Family.Health;
            if (best == stam) return Family.Stamina;
            if (best == eitr) return Family.Eitr;
            return Family.Resist;
        }

        /// <summary>The element the bottle of a mead item is damaged with.</summary>
        public static DmgType ElementOf(ItemDrop.ItemData it) => ElementOf(it?.m_shared?.m_consumeStatusEffect);

        /// <summary>
        /// The element a mead's bottle is damaged with, read from what the mead does.
        /// </summary>
        /// <remarks>
        /// The strongest resistance it gives first, then its strongest percentage damage
        /// modifier, then what else it asks of the world.
        /// </remarks>
        public static DmgType ElementOf(StatusEffect se)
        {
            if (!(se is SE_Stats st)) return DmgType.Blunt;

            if (st.m_mods != null)
            {
                int floor = 0;
                var exact = DmgType.Blunt;
                foreach (var mod in st.m_mods)
                {
                    int rank = mod.m_modifier == HitData.DamageModifier.Immune ? 4
                        : mod.m_modifier == HitData.DamageModifier.VeryResistant ? 3
                        : mod.m_modifier == HitData.DamageModifier.Resistant ? 2
                        : mod.m_modifier == HitData.DamageModifier.SlightlyResistant ? 1 : 0;
                    // The strongest resistance wins. Among equal ranks the first listed is kept,
                    // and weaknesses or unmapped types never count.
                    if (rank > floor && TypeOf(mod.m_type, out var type)) { floor = rank; exact = type; }
                }
                if (floor > 0) return exact;
            }

            var pct = st.m_percentigeDamageModifiers;
            float top = 0f;
            // Listing order breaks a tie.
            var family = DmgType.Slash;
            foreach (var t in DamageModel.All)
            {
                float v = DamageModel.Get(ref pct, t);
                // A later type must beat the current top by more than 0.0001, so on a tie the
                // earlier type in the list stays.
                if (v > top + 0.0001f) { top = v; family = t; }
            }
            if (top > 0f) return family;

            // No percentage but a boost: a damage mead answers as slash.
            if (st.m_damageModifier > 1.001f) return DmgType.Slash;

            // A mead that leaves damage open is still determined by what it asks of the world.
            if (st.m_pheromoneTarget != null) return DmgType.Poison;
            if (Slows(st)) return DmgType.Blunt;
            if (st.m_swimSpeedModifier > 0.001f || st.m_swimStaminaUseModifier < -0.001f)
                return DmgType.Frost;
            if (st.m_jumpModifier.x > 0.001f || st.m_jumpModifier.y > 0.001f || st.m_jumpModifier.z > 0.001f
                || st.m_fallDamageModifier < -0.001f || st.m_maxMaxFallSpeed > 0f)
                return DmgType.Lightning;

            // An eitr mead answers Lightning.
            if (FamilyOf(st) != Family.Eitr) return DmgType.Blunt;
            return DmgType.Lightning;
        }

        private static bool TypeOf(HitData.DamageType type, out DmgType t)
        {
            switch (type)
            {
                case HitData.DamageType.Blunt: case HitData.DamageType.Chop: case HitData.DamageType.Pickaxe:
                    t = DmgType.Blunt; return true;
                case HitData.DamageType.Slash:
                    t = DmgType.Slash; return true;
                case HitData.DamageType.Pierce:
                    t = DmgType.Pierce; return true;
                case HitData.DamageType.Fire:
                    t = DmgType.Fire; return true;
                case HitData.DamageType.Frost:
                    t = DmgType.Frost; return true;
                case HitData.DamageType.Lightning:
                    t = DmgType.Lightning; return true;
                case HitData.DamageType.Poison:
                    t = DmgType.Poison; return true;
                case HitData.DamageType.Spirit:
                    t = DmgType.Spirit; return true;
                default:
                    t = DmgType.Blunt; return false;
            }
        }

        /// <summary>
        /// Whether a mead changes movement speed, which makes its bottle slow whoever it strikes.
        /// </summary>
        public static bool Slows(StatusEffect se) => se is SE_Stats st && st.m_speedModifier > 0.001f;

        public static bool Slows(ItemDrop.ItemData it) => Slows(it?.m_shared?.m_consumeStatusEffect);

        /// <summary>
        /// Whether this status effect is the one a mead gives when drunk.
        /// </summary>
        /// <remarks>
        /// The set of mead effects is built from the ObjectDB on first use and cleared when the
        /// game shuts down.
        /// </remarks>
        public static bool IsDrunkMead(StatusEffect se)
        {
            if (se == null) return false;
            // Built once, from the first call that finds an ObjectDB. Until then every status
            // reads as not a mead.
            if (drinkHashes == null && ObjectDB.instance != null)
            {
                drinkHashes = new HashSet<int>();
                foreach (var go in ObjectDB.instance.m_items)
                {
                    // An item can arrive without its drop prefab filled in; fill it from the prefab.
                    var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null) continue;
                    // This writes the drop prefab back onto the shared item data as a side effect,
                    // because IsMead and PrefabOf depend on it.
                    drop.m_itemData.m_dropPrefab = drop.m_itemData.m_dropPrefab ?? go;
                    if (!IsMead(drop.m_itemData)) continue;
                    drinkHashes.Add(drop.m_itemData.m_shared.m_consumeStatusEffect.NameHash());
                }
            }
            return drinkHashes != null && drinkHashes.Contains(se.NameHash());
        }

        private static HashSet<int> drinkHashes;

        /// <summary>
        /// Whether any drunk mead is still running on the player.
        /// </summary>
        public static bool DrunkMeadOn(Player p)
        {
            var sem = p?.GetSEMan();
            if (sem == null) return false;

            foreach (var s in sem.GetStatusEffects())
            {
                if (s == null || !IsDrunkMead(s)) continue;
                // A status with no time limit counts as running for as long as it is present.
                if (s.m_ttl <= 0f || s.m_time < s.m_ttl) return true;
            }
            return false;
        }

        public static bool IsMead(ItemDrop.ItemData it)
            => it != null && it.m_shared != null
                && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                && it.m_shared.m_consumeStatusEffect != null
                && Brewing.Kind(it) == BrewKind.Mead;

        public static string PrefabOf(ItemDrop.ItemData it)
            => it?.m_dropPrefab != null ? Utils.GetPrefabName(it.m_dropPrefab) : "";

        /// <summary>Per prefab: vanilla mead tiers, the floor under the recipe reading.</summary>
        private static readonly Dictionary<string, int> Vanilla = new Dictionary<string, int>
        {
            { "MeadTasty", 1 }, { "MeadHealthMinor", 1 }, { "MeadStaminaMinor", 1 },
            { "MeadPoisonResist", 2 }, { "MeadFrostResist", 3 },
            { "MeadHealthMedium", 3 }, { "MeadStaminaMedium", 4 }, { "BarleyWine", 4 },
            { "MeadHealthMajor", 4 }, { "MeadEitrMinor", 5 }, { "MeadHealthLingering", 5 },
            { "MeadStaminaLingering", 5 }, { "MeadBugRepellent", 5 },
            { "MeadEitrLingering", 6 },
            { "MeadBzerker", 6 }, { "MeadHasty", 6 }, { "MeadLightfoot", 6 },
            { "MeadStrength", 6 }, { "MeadSwimmer", 6 }, { "MeadTamer", 6 },
            { "MeadTrollPheromones", 6 },
        };

        // ... Patches ............................................................

        /// <summary>Keeps the game from turning the local player while he is turned to throw.</summary>
        [HarmonyPatch(typeof(Character), "UpdateRotation")]
        private static class HoldFacing
        {
            private static bool Prepare() => true;

            private static bool Prefix(Character __instance, ref float __result)
            {
                // Skipping the game's turn while Facing is what lets Face hold the rotation.
                if (!Facing || __instance != Player.m_localPlayer) return true;
                __result = 0f;
                return false;
            }
        }

        /// <summary>Starts the slow on whoever a slowing bottle struck, on the owner of the body.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class SlowTaken
        {
            private static bool Prepare() => true;

            private static void Postfix(Character __instance, HitData hit)
            {
                try
                {
                    if (hit == null || (HitFlags.Of(hit) & SlowFlag) == 0 || __instance == null || __instance.IsDead()) return;
                    // Only the owner of the body records the slow, because the speed patch runs
                    // where the character is simulated.
                    if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;

                    slowedUntil[__instance] = Time.time + Mathf.Max(0.1f, T("meadjarl.slow-seconds"));
                    SlowsApplied++;
                    if (AscStats.Is(Key)) Link.Count("asc.mead.slow", 1);
                }
                catch (Exception e) { Guard.Report("хмельной ярл: замедление", e); }
            }
        }

        /// <summary>Applies the slow to a slowed character's speed until it runs out.</summary>
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        private static class SlowSpeed
        {
            private static bool Prepare() => true;

            private static void Postfix(SEMan __instance, ref float speed)
            {
                // Checked first so the common case with no slowed character stays cheap.
                if (slowedUntil.Count == 0) return;
                var c = __instance?.m_character;
                if (c == null || !slowedUntil.TryGetValue(c, out float until)) return;
                if (Time.time >= until || c.IsDead())
                {
                    slowedUntil.Remove(c);
                    return;
                }
                // A slow of 0.3 leaves 70% speed. The factor is clamped to 0 to 1, so speed never
                // reverses.
                speed *= 1f - Mathf.Clamp01(T("meadjarl.slow"));
            }
        }

        /// <summary>Marks the hits this keystone delivers, so later handlers can tell them apart.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class BrewMark
        {
            private static bool Prepare() => true;

            [HarmonyPriority(200)]
            private static void Prefix(HitData hit)
            {
                // Flags are added with OR, so marks already on the hit are kept.
                if (marking != 0 && hit != null) HitFlags.Set(hit, HitFlags.Of(hit) | marking);
            }
        }

        /// <summary>Routes the local player's stamina draws through the feast debt.</summary>
        [HarmonyPatch(typeof(Player), "UseStamina")]
        private static class Stamina
        {
            private static bool Prepare() => true;

            [HarmonyPriority(200)]
            private static void Prefix(Player __instance, ref float v)
            {
                // The 1e6 bound leaves draws untouched once the debt is that large.
                if (__instance != Player.m_localPlayer || paying || debt >= 1e6f) return;
                try { v = Defer(__instance, v); }
                catch (Exception e) { Guard.Report("хмельной ярл: долг", e); }
            }
        }

        /// <summary>Using a mead from the hotbar takes it in hand instead of drinking it.</summary>
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class Use
        {
            private static bool Prepare() => true;

            [HarmonyPriority(600)]
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
            {
                // Inventory clicks still drink as normal. Only hotbar use takes the bottle in
                // hand.
                if (fromInventoryGui) return true;
                var p = __instance as Player;
                if (p == null || p != Player.m_localPlayer || !IsMead(item)) return true;
                // Items used from another container, such as a chest, are left to the game.
                if (inventory != null && inventory != p.GetInventory()) return true;

                try
                {
                    if (Flag(Stat.BottleInHand) && Take(p, item)) return false;
                    // Animating or dodging, Take refuses and the hotbar stays dead rather than
                    // drinking the mead.
                    if (Flag(Stat.BottleInHand) && CanHold(p) && !Throwing && (p.InAttack() || p.InDodge())) return false;
                }
                catch (Exception e) { Guard.Report("хмельной ярл: бутыль", e); }
                return true;
            }
        }

        /// <summary>With a bottle in hand, attack throws it and the secondary attack drinks it.</summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Attack
        {
            private static bool Prepare() => true;

            [HarmonyPriority(800)]
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                if (held == null || __instance != Player.m_localPlayer) return true;
                var p = (Player)__instance;
                try
                {
                    if (secondaryAttack)
                    {
                        __result = Drink(p);
                        return false;
                    }
                    __result = Swing(p);
                }
                catch (Exception e)
                {
                    Guard.Report("хмельной ярл: бросок", e);
                    __result = false;
                }
                // The game's attack never runs while a bottle is held, even when the throw is
                // refused.
                return false;
            }
        }

        /// <summary>Equipping a hand item drops the bottle from the hand.</summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class Equip
        {
            private static bool Prepare() => true;

            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (held == null || __instance != Player.m_localPlayer || item?.m_shared == null) return;

                switch (item.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    case ItemDrop.ItemData.ItemType.Bow:
                    case ItemDrop.ItemData.ItemType.Shield:
                    case ItemDrop.ItemData.ItemType.Torch:
                    case ItemDrop.ItemData.ItemType.Tool:
                        break;
                    // Only hand items drop the bottle. Armour and other equipment leave it in
                    // hand.
                    default:
                        return;
                }

                var p = (Player)__instance;
                held = null;
                releasing = null;
                releaseAt = -1f;
                hidHands = false;
                p.m_visEquipment?.SetRightItemVisual(0, 0);
                Show(p);
            }
        }

        /// <summary>Boosts a gifted mead, or a freshly drunk one under cask aging, as it is set up.</summary>
        [HarmonyPatch(typeof(SE_Stats), "Setup")]
        private static class Setup
        {
            private static bool Prepare() => true;

            [HarmonyPriority(800)]
            private static void Prefix(SE_Stats __instance, Character character)
            {
                try
                {
                    if (MeadJarlGift.PendingFor(__instance, character, out float k))
                    {
                        MeadJarlGift.Boost(__instance, k);
                        MeadJarlGift.Quiet(__instance);
                        // A pending gift is boosted and quietened and takes priority over aging.
                        return;
                    }
                    // Aging applies only to the status set up in the same frame the local player
                    // drank a mead, and only when its hash matches that drink.
                    if (character == null || character != Player.m_localPlayer || Time.frameCount != Effects.DrankFrame || Effects.DrankKind != BrewKind.Mead) return;
                    if (__instance.NameHash() != Effects.DrankHash || !Flag(Stat.CaskAging)) return;

                    MeadJarlGift.Boost(__instance, Cellar(S));
                }
                catch (Exception e) { Guard.Report("хмельной ярл: выдержка", e); }
            }
        }

        /// <summary>Runs <see cref="AfterDrink"/> once the local player has drunk a mead.</summary>
        [HarmonyPatch(typeof(Player), "ConsumeItem")]
        private static class Drank
        {
            private static bool Prepare() => true;

            /// <summary>
            /// The consumed item is carried to the postfix through the state parameter.
            /// </summary>
            private static void Prefix(ItemDrop.ItemData item, out ItemDrop.ItemData __state)
            {
                __state = item;
            }

            /// <summary>
            /// Lowest priority, so AfterDrink sees the result after other postfixes have run.
            /// </summary>
            [HarmonyPriority(0)]
            private static void Postfix(Player __instance, bool __result, ItemDrop.ItemData __state)
            {
                if (!__result || __instance != Player.m_localPlayer || !IsMead(__state)) return;
                try { AfterDrink(__instance, __state); }
                catch (Exception e) { Guard.Report("хмельной ярл: питьё", e); }
            }
        }

        /// <summary>The local player's frame: flights, facing, release, repayment, the held
        /// bottle and the status display.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Tick
        {
            private static float nextSlow;

            private static bool Prepare() => true;

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try
                {
                    var p = __instance;
                    // Flights advance before release, so a bottle released this frame first moves
                    // next frame.
                    Fly(Time.deltaTime);

                    // When facing ends, the timer is zeroed so Facing stays false.
                    if (Facing) Face(p, Time.deltaTime);
                    else faceUntil = 0f;

                    // Release fires on the first frame at or past its time.
                    if (releaseAt > 0f && Time.time >= releaseAt) Release(p);

                    PayBack(p, Time.deltaTime);

                    if (held != null)
                    {
                        if (!Flag(Stat.BottleInHand) || !CanHold(p) || !p.GetInventory().ContainsItem(held)
                            || p.m_rightItem != null || p.m_leftItem != null)
                            PutAway(p, p.m_rightItem == null && p.m_leftItem == null);
                        else if (!Throwing)
                            ShowBottle(p);
                    }

                    if (Time.time >= nextSlow)
                    {
                        // The status display refreshes four times a second, not every frame.
                        nextSlow = Time.time + 0.25f;
                        Show(p);
                    }
                }
                catch (Exception e) { Guard.Report("хмельной ярл", e); }
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Spawn
        {
            private static bool Prepare() => true;

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Cleared before Reset, so Reset does not try to put away a bottle from a previous
                // body.
                held = null;
                Reset();
                MeadJarlNet.Register();
                Hook();
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class HookGame
        {
            private static bool Prepare() => true;

            private static void Postfix()
            {
                Hook();
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Death
        {
            private static bool Prepare() => true;

            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Reset();
            }
        }

        /// <summary>Clears everything held across a session when the game shuts down.</summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class Exit
        {
            private static bool Prepare() => true;

            private static void Prefix()
            {
                held = null;
                releasing = null;
                releaseAt = -1f;
                // Models are destroyed before the list is cleared. Tier and mead-hash caches
                // rebuild from the next world's data.
                foreach (var f in flights) End(f);
                flights.Clear();
                debt = 0f;
                tiers.Clear();
                drinkHashes = null;
                slowedUntil.Clear();
            }
        }
    }
}
