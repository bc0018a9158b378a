/*
 * Answers whether a gate condition holds now, mostly for the local player and, through Recipient,
 * for a companion creature. Active(Gate) routes to creature checks, armed next-attack tokens,
 * time-windowed lookups in Events, live flags, or a bitmask of player truths built by Mask. Levels
 * supplies the low and full ratio tests. Mask is cached per frame count and rebuilt after
 * Invalidate, which ActionStart and threshold publishing call. Nearby places are swept on a
 * half-second timer into a separate bitfield. The Harmony patches hold the crafting and building
 * flags for the duration of those calls and record hurt, jump and block events.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class Levels
{
    /// <summary>
    /// Low is a fraction of the maximum: with max 200, IsLow(now, max) holds below 70.
    /// </summary>
    public const float Low = 0.35f;
    /// <summary>
    /// Full allows a 1% shortfall: with max 150, anything from 148.5 up counts as full.
    /// </summary>
    public const float Full = 0.99f;
    private const string HealthThresholdKey = "pt.low-health-threshold";

    /// <summary>
    /// A max of zero or less is never low, so an empty pool cannot trigger the condition.
    /// </summary>
    public static bool IsLow(float now, float max) => max > 0f && now < max * Low;

    /// <summary>
    /// Returns a per-player fraction that replaces Low, with 0 meaning no override. The local
    /// player reads the live stat, other players read the value they published to their ZDO, and
    /// non-players always get 0.
    /// </summary>
    private static float HealthOverride(Character character)
    {
        if (character is not Player player)
            return 0f;
        // Local truth, synced to everyone else.
        if (player == Player.m_localPlayer)
            return Progress.Peek(player)?.Stats?.Flat(Stat.LowHealthThreshold) ?? 0f;
        return player.m_nview != null && player.m_nview.IsValid()
            ? player.m_nview.GetZDO().GetFloat(HealthThresholdKey, 0f)
            : 0f;
    }

    public static bool IsLow(Character character)
    {
        if (character == null)
            return false;
        var max = character.GetMaxHealth();
        var now = character.GetHealth();
        var threshold = HealthOverride(character);
        // With an override of 0.5 and max 100, health 50 counts as low because this path is
        // inclusive, while the default path needs strictly below 35. Clamp01 keeps an override
        // above 1 from exceeding max.
        return threshold > 0f
            ? max > 0f && now <= max * Mathf.Clamp01(threshold)
            : IsLow(now, max);
    }

    // Broadcast the local profile's effective threshold so other clients can
    // evaluate conditions about this player.
    internal static void PublishHealthThreshold(Player player, StatSet stats)
    {
        // Only the owner of the local player's network view writes this key; other peers read it
        // through HealthOverride.
        if (player == null || player != Player.m_localPlayer || player.m_nview == null ||
            !player.m_nview.IsValid() || !player.m_nview.IsOwner())
            return;
        var zdo = player.m_nview.GetZDO();
        var value = Mathf.Clamp01(stats.Flat(Stat.LowHealthThreshold));
        // Writing only when the stored value differs avoids a redundant ZDO update on every call.
        if (zdo.GetFloat(HealthThresholdKey, 0f) != value)
            zdo.Set(HealthThresholdKey, value);
        // Forces the next Mask call to re-evaluate LowHealth against the new threshold.
        Conditions.Invalidate();
    }

    public static bool IsFull(float now, float max) => max > 0f && now >= max * Full;
}

public static class Conditions
{
    /// <summary>
    /// Default look-back in seconds for the combat events that After maps.
    /// </summary>
    public const float Recent = 3f;

    /// <summary>
    /// -1 never equals Time.frameCount, so Invalidate forces the next Mask call to rebuild.
    /// </summary>
    private static int frame = -1;

    private static ulong mask;

    /// <summary>
    /// When set to a character other than the local player, Held evaluates gates against that
    /// creature only. ThreadStatic gives each thread its own value.
    /// </summary>
    [System.ThreadStatic]
    internal static Character Recipient;
    /// <summary>
    /// The receiver condition being read under As. Receiver conditions hold only while it matches.
    /// </summary>
    [System.ThreadStatic]
    private static Condition assumed;
    /// <summary>
    /// NowCrafting and NowBuilding are set only while the patched game calls below are running.
    /// </summary>
    public static bool NowBlocking;
    public static bool NowParrying;
    public static bool NowCrafting;
    public static bool NowBuilding;

    /// <summary>
    /// Maps each time-windowed condition to the event it follows and its default window in seconds.
    /// Every other condition gets Trigger.None, 0 and false, which callers use to tell windowed
    /// conditions apart.
    /// </summary>
    public static bool After(Condition c, out Trigger trigger, out float window)
    {
        switch (c)
        {
            case Condition.HitRecent:
                trigger = Trigger.Hit;
                window = Recent;
                return true;
            case Condition.CritRecent:
                trigger = Trigger.Crit;
                window = Recent;
                return true;
            case Condition.ParriedRecent:
                trigger = Trigger.Parry;
                window = Recent;
                return true;
            case Condition.HurtRecent:
                trigger = Trigger.WasHit;
                window = Recent;
                return true;
            case Condition.KilledRecent:
                trigger = Trigger.Kill;
                window = Recent;
                return true;
            case Condition.BlockedRecent:
                trigger = Trigger.Block;
                window = Recent;
                return true;
            case Condition.Gathered:
                trigger = Trigger.Gather;
                window = 8f;
                return true;
            case Condition.ChoppedRecent:
                trigger = Trigger.Chop;
                window = 2f;
                return true;
            case Condition.MinedRecent:
                trigger = Trigger.Mine;
                window = 2f;
                return true;
            default:
                trigger = Trigger.None;
                window = 0f;
                return false;
        }
    }

    // A companion's state. Deliberately its own evaluator: the player's truths
    // read Player.m_localPlayer and must never be assumed for a creature.
    private static bool CreatureCondition(Condition c)
    {
        // Read once; Held reaches this only with a non-null recipient that is not the local
        // player.
        var recipient = Recipient;
        switch (c)
        {
            case Condition.None: return true;
            case Condition.FullHealth:
                return Levels.IsFull(
                    recipient.GetHealth(),
                    recipient.GetMaxHealth());
            case Condition.LowHealth:
            case Condition.ReceiverLowHealth:
                return Levels.IsLow(recipient);
            case Condition.NotLowHealth: return !Levels.IsLow(recipient);
            case Condition.ReceiverFullDurability:
                return Levels.IsFull(
                    recipient.GetHealth(),
                    recipient.GetMaxHealth());
            case Condition.Airborne:
                return !recipient.IsOnGround() && !recipient.IsSwimming();
            case Condition.InWater: return recipient.IsSwimming();
            // A squared speed of 0.01 is 0.1 units per second; the player path in Mask uses 0.04,
            // which is 0.2.
            case Condition.Moving: return recipient.GetVelocity().sqrMagnitude > 0.01f;
            case Condition.Standing: return recipient.GetVelocity().sqrMagnitude <= 0.01f;
            case Condition.Night:
                return EnvMan.instance != null && EnvMan.IsNight();
            case Condition.Day:
                return EnvMan.instance != null && !EnvMan.IsNight();
            case Condition.Wet: return recipient.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);
            case Condition.OnBurningGround: return GroundEffects.On(recipient, GroundType.Fire);
            case Condition.Burning: return recipient.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);
            case Condition.Recovering: return UniqueOps.Recovering(recipient as Player);
            case Condition.OnChilledGround: return GroundEffects.On(recipient, GroundType.Frost);
            case Condition.OnShockedGround: return GroundEffects.On(recipient, GroundType.Lightning);
            case Condition.OnPoisonedGround: return GroundEffects.On(recipient, GroundType.Poison);
            default:
                // Everything else is a truth about the player only.
                return false;
        }
    }

    /// <summary>
    /// Not inverts Held, so a negated gate is true exactly when Held is false, including for a
    /// player-only condition asked of a creature.
    /// </summary>
    public static bool Active(Gate g) => g.Not ? !Held(g) : Held(g);

    private static bool Held(Gate g)
    {
        // Checks run in order: creature first, then the NextAttackAfter token, then state
        // conditions, then event windows. For a creature, every event gate is false.
        if (Recipient != null && Recipient != Player.m_localPlayer)
            // A creature only ever receives truths about itself.
            return !g.IsEvent && CreatureCondition(g.When);
        if (g.IsEvent && g.When == Condition.NextAttackAfter)
            return NextAttack.Armed(g.After);
        if (!g.IsEvent)
            return Active(g.When, g.Threshold, g.Over);
        // Event gates use Threshold as the window length; a subject narrows the lookup to that
        // subject.
        return g.Over != Subject.None
            ? Events.Recently(g.After, g.Over, g.Threshold)
            : Events.Recently(g.After, g.Threshold);
    }

    /// <summary>
    /// Receiver conditions must sit in the contiguous enum range from ReceiverLowHealth to
    /// ReceiverNotFiring for this test to recognise them.
    /// </summary>
    public static bool Receiver(Condition c) =>
        c >= Condition.ReceiverLowHealth && c <= Condition.ReceiverNotFiring;

    // The condition assumed while reading; bracketed so a throw restores the
    // previous one.
    public static T As<T>(Condition c, System.Func<T> read)
    {
        // Saving the previous value lets calls nest: an inner As restores the outer condition on
        // return or on a throw.
        var was = assumed;
        assumed = c;
        try { return read(); }
        finally { assumed = was; }
    }

    public static bool Active(
        Condition c,
        float threshold,
        Subject over = Subject.None)
    {
        // Special cases run before the window lookups and live flags, and the cached Mask bit
        // comes last. A receiver condition is true only inside As for that exact condition.
        if (c == Condition.None)
            return true;
        if (Receiver(c))
            return c == assumed;
        // The comfort requirement is at least 1, so a gate threshold of 0 or 0.5 still needs
        // comfort 1.
        if (c == Condition.Comfort)
            return Effects.Comfort >= Mathf.Max(1f, threshold);
        if (c == Condition.AmmoSwitched)
            return UniqueOps.AmmoSwitched();
        if (c == Condition.FlightWas)
            return UniqueOps.FlightWas(threshold);
        if (c == Condition.InCombat)
            return !Calm.Ready;
        if (c == Condition.Buffed)
            return Buffs.Has(over);
        // Answers false with no local player, rather than negating a LowHealth check that would
        // also be false.
        if (c == Condition.NotLowHealth)
            return Player.m_localPlayer != null &&
                !Active(Condition.LowHealth, 0f);
        if (c == Condition.Near)
        {
            switch (over)
            {
                case Subject.Companion: return CompanionNear();
                case Subject.None: return false;
                default: return NearPlace(over);
            }
        }

        // With a subject, a threshold of zero or less falls back to the default window:
        // ParriedRecent over a subject with threshold 0 looks back 3 seconds.
        if (over != Subject.None && After(c, out var windowed, out var within))
            return Events.Recently(windowed, over,
                threshold > 0f ? threshold : within);
        // Without a subject, a positive threshold replaces the default window. With threshold 0
        // the condition falls through to the Mask bit, which Mask fills from the default windows
        // for the conditions in its recent-event list.
        if (threshold > 0f && After(c, out var trigger, out var window))
            return Events.Recently(trigger, threshold);

        switch (c)
        {
            case Condition.Blocking: return NowBlocking;
            case Condition.Parrying: return NowParrying;
            case Condition.Crafting: return NowCrafting;
            case Condition.Building: return NowBuilding || Effects.InPlacement;
            case Condition.NextHitAfterParry: return Tokens.ParryArmed();
            case Condition.NextHitOnBrokenTarget: return Tokens.BrokenArmed();
            // Any condition read here needs an enum value from 0 to 63; C# masks the shift count,
            // so a value of 64 would read bit 0.
            default: return (Mask() & (1UL << (int)c)) != 0UL;
        }
    }

    /// <summary>
    /// One static list per place type, handed to Registry.Near on every sweep and reused rather
    /// than allocated each time.
    /// </summary>
    private static readonly System.Collections.Generic.List<Fireplace>
        fireBuf = new();

    private static readonly System.Collections.Generic.List<Bed> bedBuf = new();

    private static readonly
        System.Collections.Generic.List<CraftingStation> stationBuf = new();

    private static readonly System.Collections.Generic.List<WearNTear> pieceBuf = new();

    private static readonly System.Collections.Generic.List<Container> chestBuf = new();

    private static readonly System.Collections.Generic.List<Beehive> hiveBuf = new();

    private static readonly System.Collections.Generic.List<TreeBase> treeBuf = new();

    private static readonly System.Collections.Generic.List<MineRock5> veinBuf = new();

    private static readonly System.Collections.Generic.List<Door> doorBuf = new();

    private static bool OreNear(Vector3 at)
    {
        // Only veins within 8 units count, and only those RuneVein.IsAzurite rejects, so a spot
        // with nothing but azurite veins is not ore.
        foreach (var rock in Registry.Near(Registry.Veins, veinBuf, at, 8f))
        {
            if (!RuneVein.IsAzurite(rock))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Time of the next allowed sweep. -1 lies below any Time.time, so the first call sweeps at
    /// once.
    /// </summary>
    private static float nearAt = -1f;

    /// <summary>
    /// One bit per place subject, stored at bit (subject - 101).
    /// </summary>
    private static long nearBits;
    private const float NearRange = 8f;
    private const float NearEvery = 0.5f;

    /// <summary>
    /// ORed into every rebuilt mask, so a bit set here holds regardless of game state, except while
    /// offline.
    /// </summary>
    internal static ulong TestForced;

    public static bool CompanionNear()
    {
        var p = Player.m_localPlayer;
        var companion = Companions.Mine();
        if (p != null && companion != null && !companion.IsDead())
            return (companion.transform.position - p.transform.position).sqrMagnitude <= 64f;
        return false;
    }

    // Proximity is swept at most once per NearEvery seconds; the snapshot
    // answers every place asked in between.
    public static bool NearPlace(Subject place)
    {
        var p = Player.m_localPlayer;
        if (p == null || place == Subject.None)
            return false;
        if (Time.time >= nearAt)
        {
            // The next sweep time is scheduled first, so every other place asked within half a
            // second reads this snapshot.
            nearAt = Time.time + NearEvery;
            var at = p.transform.position;
            long bits = 0;
            void Mark(Subject subject, bool on)
            {
                // Place subjects are numbered from 101: a subject with value 105 sets bit 4.
                if (on)
                    bits |= 1L << ((int)subject - 101);
            }

            var fire = false;
            foreach (var f in Registry.Near(Registry.Fires, fireBuf, at, NearRange))
            {
                // A fireplace counts only when Effects.Burning reports it lit; the loop stops at
                // the first one.
                if (Effects.Burning(f))
                {
                    fire = true;
                    break;
                }
            }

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
        // Subjects below 101, or at 164 and above, give an out-of-range bit and return false
        // without shifting.
        var bit = (int)place - 101;
		return bit >= 0 && bit < 63 && (nearBits & (1L << bit)) != 0;
    }

    public static bool OffHandFree(Player p)
    {
        // The off hand is free only with an empty left hand and, for the local player, no trinket
        // in it. The right-hand item must also not be two-handed or a bow; an empty right hand or
        // one without shared data counts as free.
        if (p == null || p.m_leftItem != null ||
            p == Player.m_localPlayer && Trinkets.HandOccupied)
            return false;
        var right = p.m_rightItem;
        if (right?.m_shared == null)
            return true;
        switch (right.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                return false;
            default:
                return true;
        }
    }

    private static bool IsSpell(Player p)
    {
        var item = WeaponAffixes.BlowItem(p);
        if (item?.m_shared == null)
            return false;
        // Only elemental and blood magic weapons count as spells for the Casting condition.
        var kind = WeaponAffixes.For(item, false, false, null).Kind;
        return kind == WeaponKind.ElementalMagic || kind == WeaponKind.BloodMagic;
    }

    internal static void Invalidate() => frame = -1;

    // Held truths about the local player, evaluated once per frame.
    public static ulong Mask()
    {
        // While offline the result is an empty mask. It is neither cached nor combined with
        // TestForced.
        if (Progress.Offline)
            return 0UL;
        // Once built, the mask answers for the rest of the frame. A change made mid-frame is seen
        // only after Invalidate.
        if (frame == Time.frameCount)
            return mask;
        frame = Time.frameCount;

        var p = Player.m_localPlayer;
        ulong m = 0UL;
        void Set(Condition condition, bool on)
        {
            if (on)
                m |= 1UL << (int)condition;
        }

        // With no local player, or a dead one, only TestForced bits remain.
        if (p != null && !p.IsDead())
        {
            var swimming = p.IsSwimming();
            Set(Condition.Airborne, !p.IsOnGround() && !swimming);
            // TrackFlight receives the airborne state once per rebuilt mask, not once per Active
            // call.
            UniqueOps.TrackFlight(!p.IsOnGround() && !swimming);
            Set(Condition.InWater, swimming || p.InWater());
            // Standing needs ground contact and a squared speed below 0.04, that is 0.2 units per
            // second. Moving needs a squared speed above 0.04, so exactly 0.04 is neither.
            Set(Condition.Standing, p.IsOnGround() && p.GetVelocity().sqrMagnitude < 0.04f);
            // Fed needs three or more active foods.
            Set(Condition.Fed, p.GetFoods() != null && p.GetFoods().Count >= 3);
            Set(Condition.Night, Effects.Night);

            Set(Condition.Rested, p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested));

            // acting covers the attack start, the swing or bow draw, and one second after it ends.
            // During that span the full-pool conditions also accept the flags ActionStart
            // captured: stamina full at the start of a swing that costs 20 keeps FullStamina until
            // a second after the swing ends.
            var acting = ActionStart.Beginning || p.InAttack() || p.IsDrawingBow() || Time.time - ActionStart.Ended < 1f;
            Set(Condition.FullHealth, Levels.IsFull(p.GetHealth(), p.GetMaxHealth()) || acting && ActionStart.Health);
            Set(Condition.LowHealth, Levels.IsLow(p));
            Set(Condition.LowStamina, Levels.IsLow(p.GetStamina(), p.GetMaxStamina()));
            Set(Condition.FullStamina, Levels.IsFull(p.GetStamina(), p.GetMaxStamina()) || acting && ActionStart.Stamina);
            Set(Condition.LowEitr, Levels.IsLow(p.GetEitr(), p.GetMaxEitr()));
            Set(Condition.FullEitr, Levels.IsFull(p.GetEitr(), p.GetMaxEitr()) || acting && ActionStart.Eitr);
            // With RavensVeil on, the shield conditions count only when the veil is treated as a
            // shield.
            var shield = !RavensVeil.On || RavensVeil.CountsAsShield;
            Set(Condition.LowShield, shield && Levels.IsLow(EnergyShield.Current, EnergyShield.Scale));
            Set(Condition.FullShield, shield && Levels.IsFull(EnergyShield.Current, EnergyShield.Scale));

            Set(Condition.Running, p.IsRunning() && p.IsOnGround());
            var sprinting = p.IsRunning() && p.IsOnGround();
            Set(Condition.Sprinting, sprinting);
            // The Sprint event is marked on every rebuild while sprinting, so at most once per
            // frame.
            if (sprinting) Events.Mark(Trigger.Sprint);
            Set(Condition.Sneaking, p.IsCrouching());
            Set(Condition.Burning, p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning));

            // Each listed condition uses its default window from After: CritRecent looks back 3
            // seconds, Gathered 8, ChoppedRecent and MinedRecent 2.
            foreach (var c in new[] {
                Condition.HitRecent, Condition.CritRecent, Condition.HurtRecent, Condition.KilledRecent,
                Condition.BlockedRecent, Condition.Gathered,
                Condition.ChoppedRecent, Condition.MinedRecent,
                Condition.ParriedRecent })
            {
                After(c, out var trigger, out var within);
                Set(c, Events.Recently(trigger, within));
            }

            Set(Condition.OnTrail, Tracks.OnTrail);
            Set(Condition.ShieldUp, p.IsBlocking());
            Set(Condition.Attacking, p.InAttack());
            Set(Condition.Casting, p.InAttack() && IsSpell(p));
            Set(Condition.Sitting, p.IsSitting());

            var env = EnvMan.instance;
            if (env != null)
            {
                var current = env.GetCurrentEnvironment();
                // Day, Raining, ClearSky and Windy stay unset when no environment manager exists,
                // while Night comes from Effects.Night.
                Set(Condition.Day, !EnvMan.IsNight());
                Set(Condition.Raining, current != null && current.m_isWet);
                Set(Condition.ClearSky,
                    current != null && !current.m_isWet &&
                        !current.m_isFreezing && !current.m_isCold);
                // Windy starts at a wind intensity of 0.6.
                Set(Condition.Windy, env.GetWindIntensity() >= 0.6f);
            }

            Set(Condition.Wet, p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet));
            Set(Condition.TorchLit, Effects.TorchNear(p));
            Set(Condition.Moving, p.GetVelocity().sqrMagnitude > 0.04f);
            Set(Condition.Sheltered, p.InShelter());

            var attack = p.m_currentAttack;
            Set(Condition.ComboFinisher, p.InAttack() && attack != null &&
                Series.IsComboFinisher(attack.m_currentAttackCainLevel,
                    attack.m_attackChainLevels));
            Set(Condition.OnShip, Ship.GetLocalShip() != null);
            Set(Condition.OnRoad, Effects.OnPavedGround);
            Set(Condition.OutOfCombat, Calm.Ready);
            // EmptyShield needs a shield to exist, through a positive max or the veil counting as
            // one, and a current value of 0.01 or less.
            Set(Condition.EmptyShield, (EnergyShield.Max > 0f || RavensVeil.CountsAsShield) && EnergyShield.Current <= 0.01f);
            Set(Condition.Encumbered, p.IsEncumbered());
            Set(Condition.MeadEffectActive, Meads.Active(p));
            // The threshold is a tunable fraction of max adrenaline: at 0.9 with max 100, 90 or
            // more counts as near full.
            Set(Condition.NearFullAdrenaline, p.GetMaxAdrenaline() > 0 &&
                p.GetAdrenaline() >= p.GetMaxAdrenaline() *
                    Tunables.Of("adrenaline.near-full"));
            Set(Condition.OffHandFree, OffHandFree(p));

            // Surface contact of the local player.
            var contact = GroundEffects.ContactMask(p);
            Set(Condition.OnBurningGround, (contact & GroundEffects.Bit(GroundType.Fire)) != 0);
            Set(Condition.OnChilledGround, (contact & GroundEffects.Bit(GroundType.Frost)) != 0);
            Set(Condition.OnShockedGround, (contact & GroundEffects.Bit(GroundType.Lightning)) != 0);
            Set(Condition.OnPoisonedGround, (contact & GroundEffects.Bit(GroundType.Poison)) != 0);
        }

        // Stores the cache and returns it in one step, with TestForced bits added after the player
        // checks.
        return mask = m | TestForced;
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class CraftingWindow
    {
        /// <summary>
        /// The finalizer runs even when DoCrafting throws, so NowCrafting is never left set after
        /// the call.
        /// </summary>
        private static void Prefix() => Conditions.NowCrafting = true;
        private static void Finalizer() => Conditions.NowCrafting = false;
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    private static class BuildingWindow
    {
        /// <summary>
        /// As with crafting, the finalizer clears NowBuilding whether or not PlacePiece throws.
        /// </summary>
        private static void Prefix() => Conditions.NowBuilding = true;
        private static void Finalizer() => Conditions.NowBuilding = false;
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    private static class Hurt
    {
        internal struct HurtState
        {
            public float Incoming, Stock;
        }

        private static void Prefix(
            Character __instance,
            HitData hit,
            out HurtState __state)
        {
            // The default state has Incoming 0, which makes Postfix skip any hit this prefix did
            // not record.
            __state = default;
            if (__instance == null || __instance != Player.m_localPlayer ||
                hit == null)
                return;
            // Incoming hit and pre-hit stock, energy shield included.
            __state.Incoming = hit.GetTotalDamage();
            // Health plus energy shield before the hit, so Postfix can tell how much this hit
            // actually removed from both.
            __state.Stock = __instance.GetHealth() + EnergyShield.Current;
            // Compares against health alone, ignoring the shield: 30 damage against 30 health
            // marks WasMortal even with shield left.
            if (__state.Incoming >= __instance.GetHealth())
                Events.Mark(Trigger.WasMortal);
        }

        private static void Postfix(
            Character __instance,
            HitData hit,
            HurtState __state)
        {
            if (__instance == null || __instance != Player.m_localPlayer ||
                hit == null || __state.Incoming <= 0f)
                return;
            // Runs for every recorded hit, whether direct or not.
            Rage.Hurt();
            // Only direct hits charge the veil and count as being hit.
            if (!HitKinds.IsDirect(hit))
                return;
            // The veil is credited with the smaller of the incoming damage and the real drop in
            // health plus shield: 50 incoming, a stock of 120 before and 90 after gives 30.
            RavensVeil.Defended(Trigger.WasHit, hit,
                Mathf.Min(__state.Incoming,
                    __state.Stock - __instance.GetHealth() -
                        EnergyShield.Current));
            Events.Mark(Trigger.WasHit);
            EventGains.Fire(Trigger.WasHit);
        }
    }

    [HarmonyPatch(typeof(Player), "OnJump")]
    private static class Jumped
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                EventNet.Local(Trigger.Jump, true, Subject.None);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    private static class Blocked
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            // Only a successful block by the local player marks Block.
            if (__result && __instance == Player.m_localPlayer)
                Events.Mark(Trigger.Block);
        }
    }
}
