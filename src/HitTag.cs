/*
 * Bit flags that tag a hit, so one value can combine several tags.
 */
using System;

namespace PassiveTree
{
    [Flags]
    public enum HitTag : long
    {
        /// <summary>
        /// Zero means no tags are set, and it is the default value.
        /// </summary>
        None = 0,
        Slam = 1 << 0,
        Aftershock = 1 << 1,
        Strike = 1 << 2,
        StrikeCopy = 1 << 3,
        Area = 1 << 4,
        Spore = 1 << 5,
        Created = 1 << 6,
        Transferred = 1 << 7,
        Repeated = 1 << 8,
        Phantom = 1 << 9,
        Blast = 1 << 10,
        FirstLoadedShot = 1 << 11,
        LastLoadedShot = 1 << 12,
        Finisher = 1 << 13,
        Raven = 1 << 14,
        Ethereal = 1 << 15,
        Wave = 1 << 16,
        Smite = 1 << 17,
        Triggered = 1 << 18,
        SpellGem = 1 << 19,
        Spectral = 1 << 20,
        Echo = 1 << 21,
        Mine = 1 << 22,
        ChainSecond = 1 << 23,
        AmmoSwitched = 1 << 24,
        AmmoRepeated = 1 << 25,
        Gem = 1 << 27,
        SpectralArcher = 1 << 28,
        Resonance = 1 << 29,
        Channelled = 1 << 30,
        /// <summary>
        /// Bit 31; the backing type is long, so this value stays positive.
        /// </summary>
        Reflected = 1L << 31,
        /// <summary>
        /// Uses bit 26, between AmmoRepeated and Gem, so all 32 bits of the int are taken.
        /// </summary>
        LivingSteel = 1 << 26,
        SecondAttack = 1L << 32,
        Sourced = 1L << 33,
        Common = 1L << 34,
        Swing = 1L << 35,
        GrassCutter = 1L << 36,
    }
}
