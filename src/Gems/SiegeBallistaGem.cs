/*
 * Registers the siege hammer item as granting the siege engine stat and yields one gift gem
 * definition for the ballista. GrantedGems is an iterator, so both the registration and the
 * definition run only when a caller enumerates it, and again on every enumeration.
 */
using System.Collections.Generic;

namespace PassiveTree.Gems
{
    // «Siege Ballista» (granted-siege-ballista), a granted gift gem: with the siege
    // hammer in hand, ballistas that are set up take the supports beside this gem
    // as their own.
    public static class SiegeBallistaGem
    {
        public const string Id = "granted-siege-ballista";

        internal static IEnumerable<GemDef> GrantedGems()
        {
            // This runs as soon as enumeration starts, before the gem definition is built.
            ItemGrants.Register("PT_SiegeHammer", Stat.SiegeEngine, false);
            yield return GemCatalog.Grant(
                id: Id,
                name: "Siege Ballista",
                role: Role.Gift,
                grantedBy: Stat.SiegeEngine,
                slot: ActionSlot.None,
                weapons: null,
                tags: Tag.Damage | Tag.Hit | Tag.Projectile | Tag.Duration | Tag.Construct,
                chips: new[] { Subject.Ballista },
                glyph: "v2:asc-small-ballista",
                text: "With the siege hammer in your hands, every ballista you set up takes the supports beside this gem as its own: their projectiles, pierce, duration, durability and damage count in full. The gem's level makes those ballistas hit harder. A ballista keeps what it was set up with - moving the supports later does not change the ballistas already standing. Ballistas are set up as before without this gem, only without these.");
        }
    }
}
