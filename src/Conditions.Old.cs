/*
 * Works out passive-tree conditions for the local player, and a smaller set for other characters.
 * Mask builds one bit per condition, caches it by frame count and rebuilds it after Invalidate,
 * which the attack-start patches call. ActionStart records whether health, stamina and eitr were
 * full when an attack began, so the Full conditions stay set during the action and for one second
 * after it even though the attack spends those resources. Active sends each gate to event windows
 * from Events, to receiver conditions set through As, to a proximity bitmask refreshed every half
 * second, or to the cached mask. ConfigManagerWorldSettings uses reflection to patch a
 * configuration manager's setting entries, so they show effective runtime values and client-locked
 * entries can neither be set nor drawn as editable.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class ActionStart
    {
        /// <summary>
        /// Set for each resource at least 99% full when the local player's last attack started.
        /// Mask ORs each flag into its Full condition while an action is active, and Track clears
        /// all three after one idle second.
        /// </summary>
        public static bool Health, Stamina, Eitr;
        /// <summary>
        /// Whether the local player was attacking or drawing a bow on the previous Update, so Track
        /// can spot the frame an action stops.
        /// </summary>
        private static bool was;
        /// <summary>
        /// True only while StartAttack runs for the local player, so Mask counts the attack as
        /// active before InAttack reports it.
        /// </summary>
        internal static bool Beginning;
        /// <summary>
        /// Time.time when the last action stopped or an attack started; -10 keeps the one-second
        /// grace window closed at startup.
        /// </summary>
        public static float Ended = -10f;

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        static class Begin
        {
            /// <summary>
            /// __state holds whether the attacker is the local player and the previous flag values,
            /// so Postfix and Finalizer can put them back. The snapshot is taken before the attack
            /// spends any resource, and Invalidate makes the next Mask call rebuild with Beginning
            /// set.
            /// </summary>
            static void Prefix(Humanoid __instance, out (bool, bool, bool, bool, bool) __state)
            {
                Player p = __instance as Player;
                bool mine = p != null && p == Player.m_localPlayer;
                __state = (mine, Health, Stamina, Eitr, Beginning);
                if (!mine) return;
                Health = Levels.IsFull(p.GetHealth(), p.GetMaxHealth());
                Stamina = Levels.IsFull(p.GetStamina(), p.GetMaxStamina());
                Eitr = Levels.IsFull(p.GetEitr(), p.GetMaxEitr());
                Beginning = true;
                Conditions.Invalidate();
            }

            /// <summary>
            /// When the start fails, the snapshot from before Prefix is restored, so a rejected
            /// attack leaves no fresh Full flags. On success, Ended is stamped so the grace window
            /// counts from now. Beginning goes back to its saved value rather than being forced
            /// false.
            /// </summary>
            static void Postfix(bool __result, (bool, bool, bool, bool, bool) __state)
            {
                if (!__state.Item1) return;
                if (!__result) { Health = __state.Item2; Stamina = __state.Item3; Eitr = __state.Item4; }
                if (__result) Ended = Time.time;
                Beginning = __state.Item5;
                Conditions.Invalidate();
            }

            /// <summary>
            /// Does anything only when StartAttack threw. It undoes the Prefix changes so Beginning
            /// cannot stay true after the exception.
            /// </summary>
            static void Finalizer(Exception __exception, (bool, bool, bool, bool, bool) __state)
            {
                if (__exception == null || !__state.Item1) return;
                Health = __state.Item2; Stamina = __state.Item3; Eitr = __state.Item4;
                Beginning = __state.Item5;
                Conditions.Invalidate();
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        static class Track
        {
            /// <summary>
            /// Sets Ended on the frame activity stops. Once idle for at least a second since Ended,
            /// it clears all three snapshot flags. Example: an attack ends at t=10; at t=10.5 the
            /// flags hold, and at t=11.0 they are cleared.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                bool act = __instance.InAttack() || __instance.IsDrawingBow();
                if (was && !act) Ended = Time.time;
                if (!act && Time.time - Ended >= 1f)
                    Eitr = Stamina = Health = false;
                was = act;
            }
        }
    }

    public static class Levels
    {
        /// <summary>
        /// Example with max 200: IsLow needs now below 70 (200 × 0.35), and IsFull needs now at
        /// least 198 (200 × 0.99).
        /// </summary>
        public const float Low = 0.35f;
        public const float Full = 0.99f;

        /// <summary>
        /// Both tests are false when max is zero or less, so a pool the character lacks is never
        /// low or full.
        /// </summary>
        public static bool IsLow(float now, float max) => max > 0f && now < max * Low;
        public static bool IsFull(float now, float max) => max > 0f && now >= max * Full;
    }

    public static class Conditions
    {
        /// <summary>
        /// Default window in seconds for the Recent conditions that After maps to a trigger.
        /// </summary>
        public const float Recent = 3f;
        /// <summary>
        /// Result of the last Mask build, valid while frame equals Time.frameCount.
        /// </summary>
        static ulong mask;
        /// <summary>
        /// Character being evaluated, per thread. When it is set and is not the local player,
        /// Active answers only through CreatureCondition.
        /// </summary>
        [ThreadStatic] internal static Character Recipient;
        /// <summary>
        /// Receiver condition set by As; a receiver condition is active only when it equals this
        /// value.
        /// </summary>
        [ThreadStatic] static Condition assumed;
        public static bool NowBlocking, NowParrying, NowCrafting, NowBuilding;
        private const float NearRange = 8f;
        private const float NearEvery = 0.5f;
        /// <summary>
        /// Bit i set means the place Subject.AtFire + i was within NearRange at the last refresh.
        /// </summary>
        private static long nearBits;

        /// <summary>
        /// Maps each time-window condition to its trigger and window: Gathered 8 s, chopping and
        /// mining 2 s, the rest Recent. Any other condition returns false with Trigger.None and a
        /// zero window.
        /// </summary>
        public static bool After(Condition c, out Trigger trigger, out float window)
        {
            switch (c)
            {
                case Condition.HitRecent: trigger = Trigger.Hit; window = Recent; return true;
                case Condition.CritRecent: trigger = Trigger.Crit; window = Recent; return true;
                case Condition.ParriedRecent: trigger = Trigger.Parry; window = Recent; return true;
                case Condition.HurtRecent: trigger = Trigger.WasHit; window = Recent; return true;
                case Condition.KilledRecent: trigger = Trigger.Kill; window = Recent; return true;
                case Condition.BlockedRecent: trigger = Trigger.Block; window = Recent; return true;
                case Condition.Gathered: trigger = Trigger.Gather; window = 8f; return true;
                case Condition.ChoppedRecent: trigger = Trigger.Chop; window = 2f; return true;
                case Condition.MinedRecent: trigger = Trigger.Mine; window = 2f; return true;
                default: trigger = Trigger.None; window = 0f; return false;
            }
        }

        /// <summary>
        /// Reads a condition straight from Recipient instead of the cached mask. It is called only
        /// from Active after Recipient was found non-null, and any condition not listed is false.
        /// </summary>
        static bool CreatureCondition(Condition c)
        {
            Character ch = Recipient;
            switch (c)
            {
                case Condition.None: return true;
                case Condition.FullHealth: return Levels.IsFull(ch.GetHealth(), ch.GetMaxHealth());
                case Condition.LowHealth:
                case Condition.ReceiverLowHealth: return Levels.IsLow(ch.GetHealth(), ch.GetMaxHealth());
                case Condition.ReceiverFullDurability: return Levels.IsFull(ch.GetHealth(), ch.GetMaxHealth());
                case Condition.Airborne: return !ch.IsOnGround() && !ch.IsSwimming();
                case Condition.InWater: return ch.IsSwimming();
                // A squared speed of 0.01 means a speed of 0.1; Mask uses 0.04, a speed of 0.2,
                // for the local player.
                case Condition.Moving: return ch.GetVelocity().sqrMagnitude > 0.01f;
                case Condition.Standing: return ch.GetVelocity().sqrMagnitude <= 0.01f;
                case Condition.Night: return EnvMan.instance != null && EnvMan.IsNight();
                case Condition.Day: return EnvMan.instance != null && !EnvMan.IsNight();
                case Condition.Wet: return ch.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
                case Condition.OnBurningGround: return GroundEffects.On(ch, GroundType.Fire);
                case Condition.Burning: return ch.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);
                case Condition.Recovering: return UniqueOps.Recovering(ch as Player);
                case Condition.OnChilledGround: return GroundEffects.On(ch, GroundType.Frost);
                case Condition.OnShockedGround: return GroundEffects.On(ch, GroundType.Lightning);
                case Condition.OnPoisonedGround: return GroundEffects.On(ch, GroundType.Poison);
                default: return false;
            }
        }

        /// <summary>
        /// For a non-local recipient every event gate is false. NextAttackAfter is answered by
        /// NextAttack.Armed, other event gates by Events.Recently (with the subject when Over is
        /// set), and state gates by the other Active overload.
        /// </summary>
        public static bool Active(Gate g)
        {
            if (Recipient != null && Recipient != Player.m_localPlayer)
                return !g.IsEvent && CreatureCondition(g.When);
            if (g.IsEvent && g.When == Condition.NextAttackAfter) return NextAttack.Armed(g.After);
            return g.IsEvent
                ? (g.Over != Subject.None ? Events.Recently(g.After, g.Over, g.Threshold) : Events.Recently(g.After, g.Threshold))
                : Active(g.When, g.Threshold, g.Over);
        }

        /// <summary>
        /// Depends on the receiver conditions being one unbroken run of enum values from
        /// ReceiverLowHealth to ReceiverBroken.
        /// </summary>
        public static bool Receiver(Condition c) => c >= Condition.ReceiverLowHealth && c <= Condition.ReceiverBroken;

        /// <summary>
        /// Sets assumed while read runs and restores the previous value in finally, so a throwing
        /// read or a nested As call leaves it as it was.
        /// </summary>
        public static T As<T>(Condition c, Func<T> read)
        {
            Condition was = assumed;
            assumed = c;
            try { return read(); }
            finally { assumed = was; }
        }

        /// <summary>
        /// Checks run in order. With a subject, a time-window condition uses a positive threshold
        /// as its window, or else the default. Without a subject, only a positive threshold skips
        /// the mask. Example: HitRecent with threshold 5 calls Events.Recently(Hit, 5); with 0 it
        /// reads the mask bit built with the 3 s window. Other conditions read a live flag or bit
        /// (int)c, so condition values must stay below 64.
        /// </summary>
        public static bool Active(Condition c, float threshold, Subject over = Subject.None)
        {
            if (c == Condition.None) return true;
            if (Receiver(c)) return c == assumed;
            // The Comfort threshold is raised to at least 1.
            if (c == Condition.Comfort) return Effects.Comfort >= Mathf.Max(1f, threshold);
            if (c == Condition.AmmoSwitched) return UniqueOps.AmmoSwitched();
            if (c == Condition.FlightWas) return UniqueOps.FlightWas(threshold);

            if (c == Condition.Near)
            {
                if (over == Subject.Companion) return CompanionNear();
                // Near with no subject is false.
                return over != Subject.None && NearPlace(over);
            }

            if (over != Subject.None && After(c, out Trigger t, out float w))
                return Events.Recently(t, over, threshold > 0f ? threshold : w);
            if (threshold > 0f && After(c, out t, out w))
                return Events.Recently(t, threshold);

            switch (c)
            {
                case Condition.Blocking: return NowBlocking;
                case Condition.Parrying: return NowParrying;
                case Condition.Crafting: return NowCrafting;
                case Condition.Building: return NowBuilding || Effects.InPlacement;
                case Condition.NextHitAfterParry: return Tokens.ParryArmed();
                case Condition.NextHitOnBrokenTarget: return Tokens.BrokenArmed();
                default: return (Mask() & (1UL << (int)c)) != 0;
            }
        }

        static readonly List<Fireplace> fireBuf = new List<Fireplace>();
        static readonly List<Bed> bedBuf = new List<Bed>();
        static readonly List<CraftingStation> stationBuf = new List<CraftingStation>();
        static readonly List<WearNTear> pieceBuf = new List<WearNTear>();
        static readonly List<Container> chestBuf = new List<Container>();
        static readonly List<Beehive> hiveBuf = new List<Beehive>();
        static readonly List<TreeBase> treeBuf = new List<TreeBase>();
        static readonly List<MineRock5> veinBuf = new List<MineRock5>();
        static readonly List<Door> doorBuf = new List<Door>();

        /// <summary>
        /// A vein counts unless RuneVein.IsAzurite reports it.
        /// </summary>
        static bool OreNear(Vector3 at)
        {
            foreach (MineRock5 m in Registry.Near(Registry.Veins, veinBuf, at, NearRange))
                if (!RuneVein.IsAzurite(m)) return true;
            return false;
        }

        /// <summary>
        /// Distance is compared squared against 8 × 8 = 64. A dead companion does not count.
        /// </summary>
        public static bool CompanionNear()
        {
            Player p = Player.m_localPlayer;
            Character c = Companions.Mine();
            return p != null && c != null && !c.IsDead()
                && (c.transform.position - p.transform.position).sqrMagnitude <= 8f * 8f;
        }

        /// <summary>
        /// Rebuilds the bits for every place at most once per NearEvery (0.5 s), and all subjects
        /// share that result until the next refresh. The bit index is the subject's offset from
        /// AtFire, so place subjects must follow AtFire in order; an offset outside 0 to 62 returns
        /// false.
        /// </summary>
        public static bool NearPlace(Subject place)
        {
            Player p = Player.m_localPlayer;
            if (p == null || place == Subject.None) return false;
            if (Time.time >= nearAt)
            {
                nearAt = Time.time + NearEvery;
                Vector3 at = p.transform.position;
                long bits = 0;
                void Mark(Subject s, bool on) { if (on) bits |= 1L << ((int)s - (int)Subject.AtFire); }

                // A fireplace counts only when Effects.Burning reports it, and the loop stops at
                // the first match.
                bool fire = false;
                foreach (Fireplace f in Registry.Near(Registry.Fires, fireBuf, at, NearRange))
                    if (Effects.Burning(f)) { fire = true; break; }
                Mark(Subject.AtFire, fire);
                Mark(Subject.AtBed, Registry.Near(Registry.Beds, bedBuf, at, NearRange).Count > 0);
                Mark(Subject.AtStation, Registry.Near(Registry.Stations, stationBuf, at, NearRange).Count > 0);
                Mark(Subject.AtBuilding, Registry.Near(Registry.Pieces, pieceBuf, at, NearRange).Count > 0);
                Mark(Subject.AtChest, Registry.Near(Registry.Chests, chestBuf, at, NearRange).Count > 0);
                Mark(Subject.AtHive, Registry.Near(Registry.Hives, hiveBuf, at, NearRange).Count > 0);
                Mark(Subject.AtTree, Registry.Near(Registry.Trees, treeBuf, at, NearRange).Count > 0);
                Mark(Subject.AtOre, OreNear(at));
                Mark(Subject.AtDoor, Registry.Near(Registry.Doors, doorBuf, at, NearRange).Count > 0);
                nearBits = bits;
            }

            int i = (int)place - (int)Subject.AtFire;
            return i >= 0 && i < 63 && (nearBits & (1L << i)) != 0;
        }

        /// <summary>
        /// The off hand is free only with no left item, no trinket in the hand (checked for the
        /// local player), and a right item that is not two-handed or a bow. No right item, or one
        /// without shared data, leaves the hand free.
        /// </summary>
        public static bool OffHandFree(Player p)
        {
            if (p == null || p.m_leftItem != null) return false;
            if (p == Player.m_localPlayer && Trinkets.HandOccupied) return false;
            ItemDrop.ItemData r = p.m_rightItem;
            if (r?.m_shared == null) return true;
            switch (r.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                    return false;
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return false;
                default: return true;
            }
        }

        /// <summary>
        /// Prefers the weapon of the attack in progress and falls back to the equipped weapon.
        /// </summary>
        static bool IsSpell(Player p)
        {
            ItemDrop.ItemData wn = p.m_currentAttack?.m_weapon ?? p.GetCurrentWeapon();
            if (wn?.m_shared == null) return false;
            WeaponKind k = WeaponAffixes.For(wn).Kind;
            return k == WeaponKind.ElementalMagic || k == WeaponKind.BloodMagic;
        }

        /// <summary>
        /// -1 never equals Time.frameCount, so the first Mask call builds the mask.
        /// </summary>
        static int frame = -1;
        /// <summary>
        /// -1 makes the first NearPlace call refresh the bits at once.
        /// </summary>
        static float nearAt = -1f;

        /// <summary>
        /// NowCrafting is true only while DoCrafting runs; the Finalizer clears it even when
        /// DoCrafting throws.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        static class CraftingWindow
        {
            static void Prefix() { NowCrafting = true; }
            static void Finalizer() { NowCrafting = false; }
        }

        /// <summary>
        /// Same pattern as CraftingWindow: NowBuilding is set only while PlacePiece runs.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        static class BuildingWindow
        {
            static void Prefix() { NowBuilding = true; }
            static void Finalizer() { NowBuilding = false; }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static class Hurt
        {
            /// <summary>
            /// Reads total damage before ApplyDamage lowers health, and marks WasMortal when that
            /// damage equals or exceeds current health. __state stays 0 for other characters or a
            /// null hit.
            /// </summary>
            static void Prefix(Character __instance, HitData hit, out float __state)
            {
                __state = 0f;
                if (__instance == null || __instance != Player.m_localPlayer || hit == null) return;
                __state = hit.GetTotalDamage();
                if (__state >= __instance.GetHealth()) Events.Mark(Trigger.WasMortal);
            }

            /// <summary>
            /// Hits with no recorded damage are skipped. Rage.Hurt runs for any damaging hit, but
            /// WasHit is marked and fired only for hits HitKinds.IsDirect accepts.
            /// </summary>
            static void Postfix(Character __instance, HitData hit, float __state)
            {
                if (__instance == null || __instance != Player.m_localPlayer || hit == null || __state <= 0f) return;
                Rage.Hurt();
                if (!HitKinds.IsDirect(hit)) return;
                Events.Mark(Trigger.WasHit);
                EventGains.Fire(Trigger.WasHit);
            }
        }

        [HarmonyPatch(typeof(Player), "OnJump")]
        static class Jumped
        {
            static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) EventNet.Local(Trigger.Jump, true);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        static class Blocked
        {
            static void Postfix(Humanoid __instance, bool __result)
            {
                // Only blocks that BlockAttack reports as successful are marked.
                if (__result && __instance == Player.m_localPlayer) Events.Mark(Trigger.Block);
            }
        }

        /// <summary>
        /// Makes the next Mask call rebuild even within the same frame.
        /// </summary>
        internal static void Invalidate() => frame = -1;

        /// <summary>
        /// Returns 0 when Progress.Offline, without touching the cache. Otherwise it builds at most
        /// once per frame, and with no local player or a dead one the mask is 0.
        /// </summary>
        public static ulong Mask()
        {
            if (Progress.Offline) return 0;
            if (frame == Time.frameCount) return mask;
            frame = Time.frameCount;

            Player p = Player.m_localPlayer;
            ulong m = 0;
            void Set(Condition o, bool on) { if (on) m |= 1UL << (int)o; }

            if (p != null && !p.IsDead())
            {
                bool swim = p.IsSwimming();
                Set(Condition.Airborne, !p.IsOnGround() && !swim);
                // UniqueOps.TrackFlight gets the airborne state on every rebuild.
                UniqueOps.TrackFlight(!p.IsOnGround() && !swim);
                Set(Condition.InWater, swim || p.InWater());
                Set(Condition.Standing, p.IsOnGround() && p.GetVelocity().sqrMagnitude < 0.04f);
                Set(Condition.Fed, p.GetFoods() != null && p.GetFoods().Count >= 3);
                Set(Condition.Night, Effects.Night);
                Set(Condition.Rested, p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested));

                // act means an action is active or ended less than a second ago; with it, each
                // Full condition also holds if its snapshot flag is set. Example: stamina 100/100
                // at swing start, a 20-point cost leaves 80, and FullStamina stays set until a
                // second after the swing ends.
                bool act = ActionStart.Beginning || p.InAttack() || p.IsDrawingBow() || Time.time - ActionStart.Ended < 1f;
                Set(Condition.FullHealth, Levels.IsFull(p.GetHealth(), p.GetMaxHealth()) || act && ActionStart.Health);
                Set(Condition.LowHealth, Levels.IsLow(p.GetHealth(), p.GetMaxHealth()));
                Set(Condition.LowStamina, Levels.IsLow(p.GetStamina(), p.GetMaxStamina()));
                Set(Condition.FullStamina, Levels.IsFull(p.GetStamina(), p.GetMaxStamina()) || act && ActionStart.Stamina);
                Set(Condition.LowEitr, Levels.IsLow(p.GetEitr(), p.GetMaxEitr()));
                Set(Condition.FullEitr, Levels.IsFull(p.GetEitr(), p.GetMaxEitr()) || act && ActionStart.Eitr);
                Set(Condition.LowShield, Levels.IsLow(EnergyShield.Current, EnergyShield.Max));
                Set(Condition.FullShield, Levels.IsFull(EnergyShield.Current, EnergyShield.Max));
                Set(Condition.Running, p.IsRunning() && p.IsOnGround());
                bool sprint = p.IsRunning() && p.IsOnGround();
                Set(Condition.Sprinting, sprint);
                if (sprint) Events.Mark(Trigger.Sprint);
                Set(Condition.Sneaking, p.IsCrouching());
                Set(Condition.Burning, p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning));
                // Each of these uses the default window from After, not a threshold.
                foreach (Condition c in new[] { Condition.HitRecent, Condition.CritRecent, Condition.HurtRecent, Condition.KilledRecent,
                                                Condition.BlockedRecent, Condition.Gathered, Condition.ChoppedRecent, Condition.MinedRecent, Condition.ParriedRecent })
                {
                    After(c, out Trigger t, out float w);
                    Set(c, Events.Recently(t, w));
                }
                Set(Condition.OnTrail, Tracks.OnTrail);
                Set(Condition.ShieldUp, p.IsBlocking());
                Set(Condition.Attacking, p.InAttack());
                Set(Condition.Casting, p.InAttack() && IsSpell(p));
                Set(Condition.Sitting, p.IsSitting());
                // Day, Raining, ClearSky and Windy stay unset when no EnvMan exists.
                EnvMan env = EnvMan.instance;
                if (env != null)
                {
                    EnvSetup e = env.GetCurrentEnvironment();
                    Set(Condition.Day, !EnvMan.IsNight());
                    Set(Condition.Raining, e != null && e.m_isWet);
                    Set(Condition.ClearSky, e != null && !e.m_isWet && !e.m_isFreezing && !e.m_isCold);
                    // Windy means wind intensity of at least 0.6.
                    Set(Condition.Windy, env.GetWindIntensity() >= 0.6f);
                }
                Set(Condition.Wet, p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
                Set(Condition.TorchLit, Effects.TorchNear(p));
                Set(Condition.Moving, p.GetVelocity().sqrMagnitude > 0.04f);
                Set(Condition.Sheltered, p.InShelter());
                Attack cur = p.m_currentAttack;
                Set(Condition.ComboFinisher, p.InAttack() && cur != null
                    && Series.IsComboFinisher(cur.m_currentAttackCainLevel, cur.m_attackChainLevels));
                Set(Condition.OnShip, Ship.GetLocalShip() != null);
                Set(Condition.OnRoad, Effects.OnPavedGround);
                Set(Condition.OutOfCombat, Calm.Ready);
                Set(Condition.EmptyShield, EnergyShield.Max > 0f && EnergyShield.Current <= 0.01f);
                Set(Condition.Encumbered, p.IsEncumbered());
                Set(Condition.MeadEffectActive, Meads.Active(p));
                // The near-full fraction comes from the tunable named here, and a zero maximum
                // never counts.
                Set(Condition.NearFullAdrenaline, p.GetMaxAdrenaline() > 0f &&
                    p.GetAdrenaline() >= p.GetMaxAdrenaline() * Tunables.Of("adrenaline.near-full"));
                Set(Condition.OffHandFree, OffHandFree(p));
                // ContactMask returns one bit per ground type, tested with GroundEffects.Bit.
                int ground = GroundEffects.ContactMask(p);
                Set(Condition.OnBurningGround, (ground & GroundEffects.Bit(GroundType.Fire)) != 0);
                Set(Condition.OnChilledGround, (ground & GroundEffects.Bit(GroundType.Frost)) != 0);
                Set(Condition.OnShockedGround, (ground & GroundEffects.Bit(GroundType.Lightning)) != 0);
                Set(Condition.OnPoisonedGround, (ground & GroundEffects.Bit(GroundType.Poison)) != 0);
            }

            // Caches the result for this frame and returns it.
            return mask = m;
        }
    }

    public static class ConfigManagerWorldSettings
    {
        /// <summary>
        /// Resolved by name once; null when no configuration manager is loaded, and then each
        /// Prepare returns false so no patch is applied.
        /// </summary>
        private static readonly System.Type EntryType = HarmonyLib.AccessTools.TypeByName("ConfigurationManager.ConfigSettingEntry");
        private static readonly System.Reflection.PropertyInfo EntryProperty =
            EntryType == null ? null : HarmonyLib.AccessTools.Property(EntryType, "Entry");

        /// <summary>
        /// Gives the wrapped config entry only for objects of the entry type, otherwise null.
        /// </summary>
        private static ConfigEntryBase Entry(object setting)
            => setting == null || EntryType == null || !EntryType.IsInstanceOfType(setting)
                ? null : EntryProperty.GetValue(setting, null) as ConfigEntryBase;

        /// <summary>
        /// The difficulty display choice reports the chosen preset's config name, or false when
        /// none is chosen. Every other entry asks RuntimeSettings for its effective value. False
        /// means the caller keeps the stored value.
        /// </summary>
        public static bool TryValue(ConfigEntryBase entry, out object value)
        {
            value = null;
            if (entry == null) return false;
            if (entry == DifficultyPreset.DisplayChoice)
            {
                if (DifficultyPreset.Chosen == null) return false;
                value = DifficultyPreset.ConfigName(DifficultyPreset.Chosen.Value);
                return true;
            }
            return RuntimeSettings.TryEffective(entry, out value);
        }

        /// <summary>
        /// Locks apply only on a client: the difficulty display choice, server-owned entries, and
        /// debug entries unless debugging is allowed.
        /// </summary>
        public static bool Locked(ConfigEntryBase entry, bool client)
            => client && entry != null && (entry == DifficultyPreset.DisplayChoice
                || RuntimeSettings.IsServerEntry(entry) || (DebugOnly(entry) && !Plugin.DebugAllowed));

        static bool DebugOnly(ConfigEntryBase e)
            => e == Plugin.DebugPoints || e == Plugin.DebugCraftPoints || e == LevelButtons.Level
                || e == LevelButtons.CraftLevel || e == LevelButtons.CraftPanel;

        [HarmonyPatch]
        static class Get
        {
            static bool Prepare() => EntryType != null;
            static System.Reflection.MethodBase TargetMethod() => HarmonyLib.AccessTools.Method(EntryType, "Get");

            /// <summary>
            /// With an effective value, the original Get is skipped and that value returned;
            /// otherwise the original runs.
            /// </summary>
            static bool Prefix(object __instance, ref object __result)
            {
                if (!TryValue(Entry(__instance), out object v)) return true;
                __result = v;
                return false;
            }
        }

        [HarmonyPatch]
        static class Set
        {
            static bool Prepare() => EntryType != null;
            static System.Reflection.MethodBase TargetMethod() => HarmonyLib.AccessTools.Method(EntryType, "SetValue");
            /// <summary>
            /// Returning false skips SetValue, so locked entries keep their value.
            /// </summary>
            static bool Prefix(object __instance) => !Locked(Entry(__instance), DifficultyAdmin.IsClient);
        }

        [HarmonyPatch]
        static class Draw
        {
            /// <summary>
            /// Looks for the Updater type first, then the ConfigurationManager type.
            /// </summary>
            static System.Type Manager => HarmonyLib.AccessTools.TypeByName("ConfigurationManager.Updater")
                ?? HarmonyLib.AccessTools.TypeByName("ConfigurationManager.ConfigurationManager");

            static bool Prepare() => EntryType != null
                && HarmonyLib.AccessTools.Method(Manager, "DrawSingleSetting") != null;
            static System.Reflection.MethodBase TargetMethod() => HarmonyLib.AccessTools.Method(Manager, "DrawSingleSetting");

            /// <summary>
            /// Saves GUI.enabled and turns it off for a locked entry, so its control is drawn
            /// disabled; Postfix restores the saved state so later settings draw normally.
            /// </summary>
            static void Prefix(object __0, out bool __state)
            {
                __state = UnityEngine.GUI.enabled;
                if (Locked(Entry(__0), DifficultyAdmin.IsClient)) UnityEngine.GUI.enabled = false;
            }

            static void Postfix(bool __state) => UnityEngine.GUI.enabled = __state;
        }
    }
}
