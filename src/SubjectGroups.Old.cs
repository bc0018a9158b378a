/*
 * Sorts every Subject value into a coarse SubjectGroup category and turns a category into the
 * lowercase label used for display, so Name(Of(s)) yields the label for a single subject. Of
 * checks an explicit case list first and falls back to numeric ranges of the enum's underlying
 * value for anything not listed, so a member with no case label is grouped by the range its number
 * falls in. IsGate is a separate yes/no test over three subjects and does not consult Of. The
 * members are static and share no state, so they can be called in any order.
 */
namespace PassiveTree;

public static class SubjectGroups
{
    /// <summary>
    /// Membership is an exact match on three members and is independent of grouping: Of puts
    /// FedCompanion and NearKeeper in Target but ChargedAttack in Action.
    /// </summary>
    public static bool IsGate(Subject s)
    {
        return s == Subject.FedCompanion || s == Subject.NearKeeper || s == Subject.ChargedAttack;
    }

    /// <summary>
    /// Each case label returns at once, so a listed subject gets its group whatever its number is.
    /// The default block runs only for values with no label, including integers cast to Subject
    /// that name no member.
    /// </summary>
    public static SubjectGroup Of(Subject s)
    {
        switch (s)
        {
            // Several groups, such as Action, Loot, Entity, Receiver and Target, are returned from
            // more than one run of labels spread through the switch. When moving a subject to
            // another group, check every run that returns it, not just the first one found.
            case Subject.Evade: return SubjectGroup.Action;
            case Subject.FirstLoadedShot:
            case Subject.LastLoadedShot:
            case Subject.ChainSecond:
            case Subject.AmmoSwitched:
            case Subject.AmmoRepeated: return SubjectGroup.MagazinePosition;
            case Subject.GroundEffect: return SubjectGroup.Grip;
            case Subject.Infusion: return SubjectGroup.Entity;
            case Subject.ProjectileSpeedBonuses: return SubjectGroup.Receiver;
            case Subject.InfusedCast: return SubjectGroup.Generation;
            case Subject.SmithEquipment:
            case Subject.TannerEquipment:
            case Subject.Item: return SubjectGroup.Equipment;
            case Subject.Stone:
            case Subject.Coal:
            case Subject.Game:
            case Subject.Ammo:
            case Subject.Thread:
            case Subject.UnusualOre: return SubjectGroup.Loot;
            case Subject.Metal:
            case Subject.Leather:
            case Subject.Wood:
            case Subject.MagicMaterial: return SubjectGroup.Loot;
            case Subject.Fletch:
            case Subject.Shipbuild:
            case Subject.Cook:
            case Subject.Spin:
            case Subject.Smelt:
            case Subject.Tame:
            case Subject.Feed:
            case Subject.MapReveal:
            case Subject.Repair:
            case Subject.MassGather: return SubjectGroup.Action;
            case Subject.Monolith: return SubjectGroup.Target;
            case Subject.FinalBoss:
            case Subject.ItemRack:
            case Subject.EliteGuard:
            case Subject.OreVein:
            case Subject.ExtraBoss:
            case Subject.HallsKill:
            case Subject.HallsEnemy:
            case Subject.GoldCoins: return SubjectGroup.HallMap;
            case Subject.TreasureMaps:
            case Subject.FromKills:
            case Subject.FromChests:
            case Subject.BossFragment: return SubjectGroup.Loot;
            case Subject.TowerShield:
            case Subject.Buckler: return SubjectGroup.Weapon;
            case Subject.Slam:
            case Subject.Aftershock:
            case Subject.Healing:
            case Subject.Aura:
            case Subject.ParryResponse:
            case Subject.PrimaryAttack:
            case Subject.Channeling:
            case Subject.TwoHandedMelee:
            case Subject.TimedBlock: return SubjectGroup.Action;
            case Subject.ThreeFacesOfDelusion: return SubjectGroup.Jewel;
            case Subject.Repeated:
            case Subject.PhantomStrike:
            case Subject.ChainLightning:
            case Subject.EchoStrike:
            case Subject.Mines:
            case Subject.Transferred: return SubjectGroup.Generation;
            case Subject.Immobilize: return SubjectGroup.Immobilize;
            case Subject.VsImmobilized:
            case Subject.VsElementalAilment:
            case Subject.VsCursed: return SubjectGroup.Target;
            case Subject.FromEquipped: return SubjectGroup.Equipped;
            case Subject.PassiveEffect:
            case Subject.ForsakenPower: return SubjectGroup.Cooldown;
            case Subject.RuneCraft: return SubjectGroup.Action;
            case Subject.ItemHelmet:
            case Subject.ItemBody:
            case Subject.ItemLegs:
            case Subject.ItemCape:
            case Subject.ItemShield:
            case Subject.ItemAccessory:
            case Subject.ItemQuiver:
            case Subject.ItemArmour:
            // Item-type subjects and the Equip slot subjects further down sit in separate groups,
            // ItemType and EquipmentSlot, so Name gives them different labels.
            case Subject.ItemWeapon: return SubjectGroup.ItemType;
            case Subject.PathLinkWarden:
            case Subject.PathGiantSlayer:
            case Subject.PathSeidman:
            case Subject.PathDreng:
            case Subject.PathVeidiman:
            case Subject.PathArtisan:
            case Subject.PathNaverd:
            case Subject.PathSurtVidir:
            case Subject.PathRunereader:
            case Subject.PathGraveRobber:
            case Subject.PathTreasureHunter:
            case Subject.PathGhostCaller:
            case Subject.PathPathfinder: return SubjectGroup.Initiation;
            case Subject.VsArmourBroken:
            case Subject.VsRareOrUnique: return SubjectGroup.Target;
            case Subject.Companion:
            case Subject.Pet:
            case Subject.Skeleton: return SubjectGroup.Creature;
            case Subject.Spore:
            case Subject.IceCrystal:
            case Subject.Ballista:
            case Subject.Construct:
            case Subject.Bell: return SubjectGroup.Entity;
            case Subject.Finder:
            case Subject.Demister: return SubjectGroup.Entity;
            case Subject.ReloadSpeedBonuses:
            case Subject.CastSpeedBonuses:
            case Subject.BlockPowerBonuses:
            case Subject.ProjectileBonuses: return SubjectGroup.Receiver;
            case Subject.Minion:
            case Subject.AttackSpeedBonuses:
            case Subject.LinkedAlly:
            case Subject.DamageBonuses:
            case Subject.HealthBonuses: return SubjectGroup.Receiver;
            case Subject.Self: return SubjectGroup.Receiver;
            case Subject.SkillBoard: return SubjectGroup.Receiver;
            case Subject.Curse: return SubjectGroup.Action;
            case Subject.CurseElements:
            case Subject.CursePoison:
            case Subject.CurseSpirit:
            case Subject.CurseEnfeeble:
            case Subject.CurseTime:
            case Subject.CurseArmour:
            case Subject.CurseStagger:
            case Subject.CurseBreak: return SubjectGroup.Action;
            case Subject.Trinket:
            case Subject.Ring: return SubjectGroup.Equipment;
            case Subject.EquipBody:
            case Subject.EquipHelmet:
            case Subject.EquipLegs:
            case Subject.EquipShield:
            case Subject.EquipArmourItems:
            case Subject.EquipUtility:
            case Subject.EquipQuiver:
            case Subject.EquipUpperArmour: return SubjectGroup.EquipmentSlot;
            case Subject.EquipmentOffensiveAffixes:
            case Subject.EquipmentDefensiveAffixes:
            case Subject.EquipmentResourceAffixes:
            case Subject.Prefixes:
            case Subject.Suffixes: return SubjectGroup.AffixPool;
            case Subject.Falloff: return SubjectGroup.Falloff;
            case Subject.SmallPassive: return SubjectGroup.PassiveNode;
            case Subject.FromItemArmour:
            case Subject.FromItemRuneShield:
            // Conversion subjects are split by direction: the From sources go to ConversionFrom,
            // and the To items just below go to ConversionTo.
            case Subject.FromAllDamage: return SubjectGroup.ConversionFrom;
            case Subject.ToItemArmour:
            case Subject.ToItemRuneShield: return SubjectGroup.ConversionTo;
            case Subject.InDungeon:
            case Subject.NearShip: return SubjectGroup.Place;
            case Subject.Brew:
            case Subject.ChargedAttack: return SubjectGroup.Action;
            case Subject.Run:
            case Subject.Jump:
            case Subject.Swim:
            case Subject.Sneak:
            case Subject.Block:
            case Subject.Dodge:
            case Subject.Glide:
            case Subject.Fish:
            case Subject.Draw:
            case Subject.Cast:
            case Subject.Attack:
            case Subject.AltAttack:
            case Subject.Chop:
            case Subject.Mine:
            case Subject.Till:
            case Subject.Build:
            case Subject.Tool:
            case Subject.Reap: return SubjectGroup.Action;
            case Subject.OneHanded:
            case Subject.TwoHanded:
            case Subject.Paired:
            case Subject.Shooting:
            case Subject.Magical:
            case Subject.Throwing:
            case Subject.Melee:
            case Subject.Ranged:
            case Subject.Spell:
            case Subject.Periodic:
            case Subject.Area:
            case Subject.Strike: return SubjectGroup.Grip;
            // Projectile is placed in Grip, not in the Projectile group that Name also labels, so
            // Name(Of(Subject.Projectile)) yields "how you fight".
            case Subject.Projectile: return SubjectGroup.Grip;
            case Subject.Arrow:
            case Subject.Bolt: return SubjectGroup.Weapon;
            case Subject.BombShot:
            case Subject.ThrownAmmo: return SubjectGroup.Weapon;
            case Subject.Physical:
            case Subject.Fire:
            case Subject.Frost:
            case Subject.Lightning:
            case Subject.Poison:
            case Subject.Spirit:
            case Subject.Elemental:
            case Subject.Slashing:
            case Subject.Piercing:
            case Subject.Blunt: return SubjectGroup.DamageType;
            case Subject.Bleeding:
            case Subject.Burning:
            case Subject.Poisoning:
            case Subject.Chill:
            case Subject.Shock:
            case Subject.Corrosion:
            case Subject.Impale:
            // The general Ailment member shares its group with the specific ailments listed above
            // it, so the group alone does not tell them apart.
            case Subject.Ailment: return SubjectGroup.Ailment;
            case Subject.Staggering: return SubjectGroup.Stagger;
            case Subject.Thorns: return SubjectGroup.Weapon;
            case Subject.VsFullLife:
            case Subject.VsNear:
            case Subject.VsFar:
            case Subject.VsBleeding: return SubjectGroup.Target;
            case Subject.FedCompanion:
            case Subject.NearKeeper: return SubjectGroup.Target;
            case Subject.OfHealth:
            case Subject.OfStamina:
            case Subject.OfEitr:
            case Subject.OfShield:
            case Subject.OfFortification: return SubjectGroup.Resource;
            case Subject.AtFire:
            case Subject.AtBed:
            case Subject.AtStation:
            case Subject.AtBuilding:
            case Subject.AtChest:
            case Subject.AtHive:
            case Subject.AtTree:
            case Subject.AtOre:
            case Subject.AtDoor: return SubjectGroup.Place;
            // The fallback tests run in order and the first match wins, so the numeric ranges take
            // priority over the named check that follows them.
            default:
                // An unlisted value from 101 through 109 inclusive is a place; for example, an
                // unlisted 105 returns Place and never reaches the next test.
                if ((int)s >= 101 && (int)s <= 109) return SubjectGroup.Place;
                // Any other unlisted value of 80 or more, such as 100 or 150, is loot. Because
                // this test comes before the named check, VsMagic, VsRare and VsUnique reach
                // Target only when their numbers are below 80.
                if ((int)s >= 80) return SubjectGroup.Loot;
                // This catches three target subjects that have no case label above, before the
                // below-55 test could send them to Weapon.
                if (s == Subject.VsMagic || s == Subject.VsRare || s == Subject.VsUnique) return SubjectGroup.Target;
                // Below 55, including negative integers cast to Subject, an unlisted value is a
                // weapon; for example, 20 or -1 returns Weapon.
                if ((int)s < 55) return SubjectGroup.Weapon;
                // What remains is an unlisted value from 55 through 79 that is not one of the
                // three named subjects; for example, 60 returns Target.
                return SubjectGroup.Target;
        }
    }

    /// <summary>
    /// Maps a group to a fixed lowercase English label. Several labels are multi-word phrases with
    /// spaces or hyphens, such as "how you fight" for Grip, "effective range" for Falloff and
    /// "magazine-position" for MagazinePosition, so they are not one-word tokens.
    /// </summary>
    public static string Name(SubjectGroup g)
    {
        switch (g)
        {
            case SubjectGroup.Action: return "action";
            case SubjectGroup.Grip: return "how you fight";
            case SubjectGroup.Weapon: return "weapon";
            case SubjectGroup.Projectile: return "projectile";
            case SubjectGroup.DamageType: return "damage type";
            case SubjectGroup.Ailment: return "ailment";
            case SubjectGroup.Stagger: return "stagger";
            case SubjectGroup.Immobilize: return "immobilize";
            case SubjectGroup.Equipped: return "equipped";
            case SubjectGroup.ItemType: return "item type";
            case SubjectGroup.Cooldown: return "cooldown";
            case SubjectGroup.Falloff: return "effective range";
            case SubjectGroup.MagazinePosition: return "magazine-position";
            case SubjectGroup.Loot: return "loot";
            case SubjectGroup.Place: return "place";
            case SubjectGroup.Resource: return "resource";
            case SubjectGroup.Equipment: return "equipment";
            case SubjectGroup.Creature: return "creature";
            case SubjectGroup.Entity: return "entity";
            case SubjectGroup.Receiver: return "receiver";
            case SubjectGroup.EquipmentSlot: return "equipment slot";
            case SubjectGroup.AffixPool: return "equipment affix pool";
            case SubjectGroup.ConversionFrom: return "equipment conversion from";
            case SubjectGroup.ConversionTo: return "equipment conversion to";
            case SubjectGroup.Generation: return "generation";
            case SubjectGroup.Initiation: return "initiation path";
            case SubjectGroup.PassiveNode: return "passive node";
            case SubjectGroup.HallMap: return "halls map";
            case SubjectGroup.Jewel: return "jewel";
            case SubjectGroup.GemNode: return "gem node";
            case SubjectGroup.PassiveArea: return "passive area";
            // Target has no case of its own and gets its label here. So does any integer cast to
            // SubjectGroup that names no member, so an unknown group reads as "target" rather than
            // throwing.
            default: return "target";
        }
    }
}
