using HarmonyLib;
using System.Runtime.CompilerServices;

namespace PassiveTree;

/// <summary>
/// What kind of blow a hit was, carried with it from the machine that makes it.
///
/// The damage a creature takes is resolved where it stands, and that machine is most often not the one
/// that made the blow. Written into the packet as HitData serializes, the flags read the same over there,
/// beside the damage and the direction already travelling with it. A hit with nothing to say writes nothing.
/// </summary>
public static class HitFlags
{
    public const int Primary       = 1 << 0;
    public const int Alternate     = 1 << 1;
    public const int Club          = 1 << 2;
    public const int Reflected     = 1 << 3;
    public const int Ram           = 1 << 4;
    public const int TwoHandedMelee= 1 << 5;
    public const int Slam          = 1 << 6;
    public const int Aftershock    = 1 << 7;
    public const int PinWall       = 1 << 8;
    public const int WeaverFlame   = 1 << 9;
    public const int WeaverStorm   = 1 << 10;
    public const int CruelEye      = 1 << 15;
    public const int PhantomBuild  = 1 << 24;
    public const int PhantomMarkFire  = 1 << 25;
    public const int PhantomMarkCold  = 1 << 26;
    public const int PhantomMarkAny   = 1 << 27;
    public const int StormBolt        = 1 << 28;
    public const int StormFlesh       = 1 << 29;

    // Eight bytes at the end of the packet: this tag, then the flags.
    private const int Tag = 0x50484631;

    private static readonly ConditionalWeakTable<HitData, Box> table = new();

    private sealed class Box { public int V; }

    [HarmonyPatch(typeof(HitData), nameof(HitData.Serialize))]
    private static class Write
    {
        private static void Postfix(HitData __instance, ZPackage pkg)
        {
            // A hit with no flags leaves the packet exactly as it was, so peers without this patch
            // still read it.
            int f = Of(__instance);
            if (f == 0) return;
            // The tag comes first, so a reader can tell the flags apart from whatever else may
            // follow in the packet.
            pkg.Write(Tag);
            pkg.Write(f);
        }
    }

    [HarmonyPatch(typeof(HitData), nameof(HitData.Deserialize))]
    private static class Read
    {
        // Cleared first, so an instance read again carries nothing over from before. Without the tag
        // the position is put back and the hit reads as having no flags.
        private static void Postfix(HitData __instance, ZPackage pkg)
        {
            Set(__instance, 0);
            int at = pkg.GetPos();
            // Fewer than eight bytes left means there is no room for the tag and flags together.
            if (pkg.Size() - at < 8) return;
            if (pkg.ReadInt() != Tag) { pkg.SetPos(at); return; }
            Set(__instance, pkg.ReadInt());
        }
    }

    [HarmonyPatch(typeof(HitData), nameof(HitData.Clone))]
    private static class Clone
    {
        /// <summary>
        /// Without this, a clone would lose its flags, because the table is keyed on the instance
        /// and not on its contents.
        /// </summary>
        private static void Postfix(HitData __instance, HitData __result) => Set(__result, Of(__instance));
    }

    public const int MeadBrew = 1 << 12;
    public const int MeadSlow = 1 << 13;

    public static int Of(HitData h)
    {
        if (h == null || !table.TryGetValue(h, out Box b)) return 0;
        return b.V;
    }

    public static void Set(HitData h, int v)
    {
        if (h == null) return;
        // Removed before adding, because ConditionalWeakTable.Add throws when the key is already
        // present.
        table.Remove(h);
        // A zero is stored as no entry at all, so Of returns 0 either way.
        if (v != 0) table.Add(h, new Box { V = v });
    }

    /// <summary>From the attacker's own machine, where all of this is still at hand: which gear it was,
    /// which attack shape, the context the machine is in while the hit is made. Aftershock reads as itself
    /// rather than as a slam.</summary>
    public static void Mark(HitData hit)
    {
        // Echoes and thorns hits keep whatever flags they were given, and are not re-marked as the
        // attacker's own blow.
        if (hit == null || Combat.Echo.Is(hit) || Combat.Thorns.IsHit(hit)) return;
        // Every marked hit carries exactly one of Primary or Alternate.
        int f = CriticalHits.IsAlternative(hit) ? Alternate : Primary;
        WeaponProfile w = CriticalHits.WeaponOf(hit);
        if (w.Kind == WeaponKind.Clubs) f |= Club;
        if ((w.Groups & WeaponGroup.TwoHanded) != 0 && w.Combat == CombatCategory.Melee
            && !CriticalHits.IsProjectile(hit)) f |= TwoHandedMelee;
        HitTag t = CriticalHits.TagsOf(hit) | HitContext.Current;
        if ((t & HitTag.Aftershock) != 0) f |= Aftershock;
        else if ((t & HitTag.Slam) != 0) f |= Slam;
        // Read now, because everything after runs on the receiver, where the attacker's own stats
        // are not there to be read.
        if (Progress.Current?.Stats?.Has(Stat.PinAgainstWall) == true) f |= PinWall;
        Set(hit, f);
    }
}
