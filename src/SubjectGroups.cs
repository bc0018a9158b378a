/*
 * Sorts every passive-effect subject into exactly one family, and turns a family into a lowercase
 * readable label. Of decides a subject's family in a fixed order: first the custom check, then the
 * chip check, then an explicit case for each subject, and last a set of numeric ranges on the enum
 * value for anything without a case. Name looks only at the family it is handed, so Name(Of(s))
 * gives the label for a subject. IsGate is a separate flag that cuts across families, so a gate
 * subject still belongs to an ordinary family such as Action or Target.
 */
namespace PassiveTree
{
    /// <summary>
    /// Holds no state, so every result depends only on the argument and the methods can be called
    /// in any order.
    /// </summary>
    public static class SubjectGroups
    {
        // Subjects that GATE (check existence) rather than COUNT: scaling a price by the count
        // would overcharge.
        public static bool IsGate(Subject s) => s == Subject.FedCompanion || s == Subject.NearKeeper
            || s == Subject.ChargedAttack;

        /// <summary>
        /// Returns one family per subject, and every branch returns at once, so an earlier test is
        /// never overridden by a later one. That is why the order of the two checks before the
        /// switch, and of the range tests in default, decides the result. A subject with its own
        /// case is fixed by that case whatever its numeric value, and only subjects without a case
        /// reach the ranges.
        /// </summary>
        public static SubjectGroup Of(Subject s)
        {
            // Runs first, so a subject that passes CustomKinds.IsCustom is put in Weapon even if
            // the chip test or a switch case would have placed it elsewhere.
            if (CustomKinds.IsCustom(s)) return SubjectGroup.Weapon; // user-defined subject - weapon family
            // Tested before the switch, so a subject accepted here goes to GemNode without needing
            // a case of its own, and any case it had below would never be reached.
            if (Gems.GemScope.IsChip(s)) return SubjectGroup.GemNode;
            // An explicit case outranks the numeric fallback in default, so giving a subject its
            // own case is the way to take it out of whatever range its value falls in.
            switch (s)
            {
                // Evade shares Action with the movement verbs further down (Run, Jump, Dodge and
                // so on) and with the crafting, combat and curse verbs, which makes Action the
                // broadest family here.
                case Subject.Evade: return SubjectGroup.Action;
                // These six are grouped by where a shot or hit sits in a sequence rather than by
                // weapon, and they are labelled "magazine-position".
                case Subject.FirstLoadedShot: return SubjectGroup.MagazinePosition;
                case Subject.LastLoadedShot: return SubjectGroup.MagazinePosition;
                case Subject.ChainSecond: return SubjectGroup.MagazinePosition;
                case Subject.AmmoSwitched: return SubjectGroup.MagazinePosition;
                case Subject.AmmoRepeated: return SubjectGroup.MagazinePosition;
                case Subject.ComboFinisher: return SubjectGroup.MagazinePosition;
                // GroundEffect is filed with the fighting styles under Grip rather than with
                // Entity, so its label reads "how you fight".
                case Subject.GroundEffect: return SubjectGroup.Grip;
                case Subject.Infusion: return SubjectGroup.Entity;
                // ProjectileSpeedBonuses joins the other bonus and recipient subjects further down
                // under Receiver, not the Projectile family.
                case Subject.ProjectileSpeedBonuses: return SubjectGroup.Receiver;
                // InfusedCast shares Generation with Repeated, ChainLightning, EchoStrike and the
                // other generated-hit subjects below.
                case Subject.InfusedCast: return SubjectGroup.Generation;
                // Equipment covers crafted gear from each station plus Item, Trinket and Ring
                // further down. It is separate from ItemType and EquipmentSlot, which are their
                // own families below.
                case Subject.SmithEquipment: return SubjectGroup.Equipment;
                case Subject.TannerEquipment: return SubjectGroup.Equipment;
                case Subject.Item: return SubjectGroup.Equipment;
                case Subject.RunecarverEquipment: return SubjectGroup.Equipment;
                // Gathered materials share Loot with drop sources such as FromKills, FromChests
                // and BossFragment below. Loot also takes any uncased value of 80 or more outside
                // 101 to 109.
                case Subject.Stone: return SubjectGroup.Loot;
                case Subject.Coal: return SubjectGroup.Loot;
                case Subject.Game: return SubjectGroup.Loot;
                case Subject.Ammo: return SubjectGroup.Loot;
                case Subject.Thread: return SubjectGroup.Loot;
                case Subject.Metal: return SubjectGroup.Loot;
                case Subject.Leather: return SubjectGroup.Loot;
                case Subject.Wood: return SubjectGroup.Loot;
                case Subject.MagicMaterial: return SubjectGroup.Loot;
                case Subject.UnusualOre: return SubjectGroup.Loot;
                // Crafting and travel verbs count as actions the same way as combat verbs, so an
                // effect on Fletch and one on Attack get the same family label.
                case Subject.Fletch: return SubjectGroup.Action;
                case Subject.Shipbuild: return SubjectGroup.Action;
                // Monolith is a Target, not an Action, unlike the crafting verbs around it.
                case Subject.Monolith: return SubjectGroup.Target;
                case Subject.Cook: return SubjectGroup.Action;
                case Subject.Spin: return SubjectGroup.Action;
                case Subject.Smelt: return SubjectGroup.Action;
                case Subject.Tame: return SubjectGroup.Action;
                case Subject.Feed: return SubjectGroup.Action;
                case Subject.MassGather: return SubjectGroup.Action;
                // GoldCoins, OreVein and ItemRack are kept in HallMap with the halls enemies
                // rather than under Loot or Place, and they are labelled "halls map".
                // TreasureMaps, just after, stays Loot.
                case Subject.FinalBoss: return SubjectGroup.HallMap;
                case Subject.ItemRack: return SubjectGroup.HallMap;
                case Subject.EliteGuard: return SubjectGroup.HallMap;
                case Subject.OreVein: return SubjectGroup.HallMap;
                case Subject.ExtraBoss: return SubjectGroup.HallMap;
                case Subject.HallsKill: return SubjectGroup.HallMap;
                case Subject.HallsEnemy: return SubjectGroup.HallMap;
                case Subject.GoldCoins: return SubjectGroup.HallMap;
                case Subject.TreasureMaps: return SubjectGroup.Loot;
                case Subject.MapReveal: return SubjectGroup.Action;
                case Subject.Repair: return SubjectGroup.Action;
                case Subject.FromKills: return SubjectGroup.Loot;
                case Subject.FromChests: return SubjectGroup.Loot;
                // TowerShield, Buckler and Thorns sit in Weapon, the same family the custom check
                // and low uncased values fall into.
                case Subject.TowerShield: return SubjectGroup.Weapon;
                case Subject.Slam: return SubjectGroup.Action;
                case Subject.Buckler: return SubjectGroup.Weapon;
                case Subject.BossFragment: return SubjectGroup.Loot;
                case Subject.Spore: return SubjectGroup.Entity;
                case Subject.IceCrystal: return SubjectGroup.Entity;
                case Subject.Aftershock: return SubjectGroup.Action;
                case Subject.Healing: return SubjectGroup.Action;
                case Subject.Aura: return SubjectGroup.Action;
                case Subject.ParryResponse: return SubjectGroup.Action;
                case Subject.PrimaryAttack: return SubjectGroup.Action;
                case Subject.Channeling: return SubjectGroup.Action;
                // Summoned or placed things such as Ballista, Construct, Bell and Raven go to
                // Entity, while the Companion, Pet and Skeleton subjects below go to Creature, and
                // the two get different labels.
                case Subject.Ballista: return SubjectGroup.Entity;
                case Subject.Construct: return SubjectGroup.Entity;
                case Subject.TwoHandedMelee: return SubjectGroup.Action;
                case Subject.TimedBlock: return SubjectGroup.Action;
                case Subject.Ethereal: return SubjectGroup.Action;
                case Subject.Bell: return SubjectGroup.Entity;
                case Subject.SpectralArcher: return SubjectGroup.Entity;
                case Subject.BlockAlt: return SubjectGroup.Action;
                case Subject.Movement: return SubjectGroup.Action;
                case Subject.Transformation: return SubjectGroup.Action;
                // ThreeFacesOfDelusion is the only subject this switch sends to Jewel.
                case Subject.ThreeFacesOfDelusion: return SubjectGroup.Jewel;
                // Repeated and the rest of this run of subjects go to Generation, the same family
                // as InfusedCast above.
                case Subject.Repeated: return SubjectGroup.Generation;
                case Subject.PhantomStrike: return SubjectGroup.Generation;
                case Subject.ChainLightning: return SubjectGroup.Generation;
                case Subject.EchoStrike: return SubjectGroup.Generation;
                case Subject.Mines: return SubjectGroup.Generation;
                case Subject.Transferred: return SubjectGroup.Generation;
                case Subject.ReflectedStrike: return SubjectGroup.Generation;
                case Subject.Raven: return SubjectGroup.Entity;
                case Subject.Spectral: return SubjectGroup.Generation;
                case Subject.Wave: return SubjectGroup.Generation;
                case Subject.SpellGem: return SubjectGroup.Generation;
                case Subject.SmiteBolt: return SubjectGroup.Generation;
                case Subject.TriggeredSkill: return SubjectGroup.Generation;
                case Subject.RockSpike: return SubjectGroup.Entity;
                case Subject.EarthWall: return SubjectGroup.Entity;
                case Subject.Finder: return SubjectGroup.Entity;
                case Subject.Demister: return SubjectGroup.Entity;
                // Immobilize has a family of its own, while VsImmobilized, the condition on the
                // enemy, goes to Target on the next line.
                case Subject.Immobilize: return SubjectGroup.Immobilize;
                case Subject.VsImmobilized: return SubjectGroup.Target;
                case Subject.VsElementalAilment: return SubjectGroup.Target;
                case Subject.VsCursed: return SubjectGroup.Target;
                case Subject.VsRecentAttacker: return SubjectGroup.Target;
                case Subject.VsSeen: return SubjectGroup.Target;
                // FromEquipped goes to Equipped, which is a different family and label from
                // Equipment.
                case Subject.FromEquipped: return SubjectGroup.Equipped;
                // PassiveEffect and ForsakenPower are the only subjects labelled "cooldown".
                case Subject.PassiveEffect: return SubjectGroup.Cooldown;
                case Subject.ForsakenPower: return SubjectGroup.Cooldown;
                case Subject.RuneCraft: return SubjectGroup.Action;
                // ItemType names kinds of item, while EquipHelmet and the other Equip subjects
                // below name worn slots in EquipmentSlot. Keep the two sets apart when adding a
                // subject.
                case Subject.ItemHelmet: return SubjectGroup.ItemType;
                case Subject.ItemBody: return SubjectGroup.ItemType;
                case Subject.ItemLegs: return SubjectGroup.ItemType;
                case Subject.ItemCape: return SubjectGroup.ItemType;
                case Subject.ItemShield: return SubjectGroup.ItemType;
                case Subject.ItemAccessory: return SubjectGroup.ItemType;
                case Subject.ItemQuiver: return SubjectGroup.ItemType;
                case Subject.ItemArmour: return SubjectGroup.ItemType;
                case Subject.ItemWeapon: return SubjectGroup.ItemType;
                // Every Path subject maps to Initiation and is labelled "initiation path"; a new
                // path subject needs its own case here or it falls to the numeric ranges.
                case Subject.PathLinkWarden: return SubjectGroup.Initiation;
                case Subject.PathGiantSlayer: return SubjectGroup.Initiation;
                case Subject.PathSeidman: return SubjectGroup.Initiation;
                case Subject.PathDreng: return SubjectGroup.Initiation;
                case Subject.PathVeidiman: return SubjectGroup.Initiation;
                case Subject.PathArtisan: return SubjectGroup.Initiation;
                case Subject.PathNaverd: return SubjectGroup.Initiation;
                case Subject.PathSurtVidir: return SubjectGroup.Initiation;
                case Subject.PathRunereader: return SubjectGroup.Initiation;
                case Subject.PathGraveRobber: return SubjectGroup.Initiation;
                case Subject.PathTreasureHunter: return SubjectGroup.Initiation;
                case Subject.PathGhostCaller: return SubjectGroup.Initiation;
                case Subject.PathPathfinder: return SubjectGroup.Initiation;
                case Subject.VsArmourBroken: return SubjectGroup.Target;
                case Subject.VsRareOrUnique: return SubjectGroup.Target;
                case Subject.Companion: return SubjectGroup.Creature;
                case Subject.Pet: return SubjectGroup.Creature;
                case Subject.Skeleton: return SubjectGroup.Creature;
                // From and To subjects split into ConversionFrom and ConversionTo, and
                // FromAllDamage joins the From side, so the labels tell a source from a
                // destination.
                case Subject.FromItemArmour: return SubjectGroup.ConversionFrom;
                case Subject.FromItemRuneShield: return SubjectGroup.ConversionFrom;
                case Subject.ToItemArmour: return SubjectGroup.ConversionTo;
                case Subject.ToItemRuneShield: return SubjectGroup.ConversionTo;
                case Subject.FromAllDamage: return SubjectGroup.ConversionFrom;
                case Subject.ReloadSpeedBonuses: return SubjectGroup.Receiver;
                case Subject.CastSpeedBonuses: return SubjectGroup.Receiver;
                case Subject.BlockPowerBonuses: return SubjectGroup.Receiver;
                case Subject.ProjectileBonuses: return SubjectGroup.Receiver;
                // Minion, LinkedAlly, Self and SkillBoard sit in Receiver with the stat-bonus
                // subjects.
                case Subject.Minion: return SubjectGroup.Receiver;
                case Subject.AttackSpeedBonuses: return SubjectGroup.Receiver;
                case Subject.LinkedAlly: return SubjectGroup.Receiver;
                case Subject.DamageBonuses: return SubjectGroup.Receiver;
                case Subject.HealthBonuses: return SubjectGroup.Receiver;
                case Subject.Self: return SubjectGroup.Receiver;
                case Subject.SkillBoard: return SubjectGroup.Receiver;
                // The generic Curse and every specific curse subject are actions, not ailments or
                // targets.
                case Subject.Curse: return SubjectGroup.Action;
                case Subject.CurseElements: return SubjectGroup.Action;
                case Subject.CursePoison: return SubjectGroup.Action;
                case Subject.CurseSpirit: return SubjectGroup.Action;
                case Subject.CurseEnfeeble: return SubjectGroup.Action;
                case Subject.CurseTime: return SubjectGroup.Action;
                case Subject.CurseArmour: return SubjectGroup.Action;
                case Subject.CurseStagger: return SubjectGroup.Action;
                case Subject.CurseBreak: return SubjectGroup.Action;
                case Subject.Haste: return SubjectGroup.Action;
                case Subject.Furor: return SubjectGroup.Action;
                case Subject.Trinket: return SubjectGroup.Equipment;
                case Subject.Ring: return SubjectGroup.Equipment;
                // These Equip subjects are slots, labelled "equipment slot", as opposed to the
                // Item subjects in ItemType above.
                case Subject.EquipHelmet: return SubjectGroup.EquipmentSlot;
                case Subject.EquipBody: return SubjectGroup.EquipmentSlot;
                case Subject.EquipLegs: return SubjectGroup.EquipmentSlot;
                case Subject.EquipShield: return SubjectGroup.EquipmentSlot;
                case Subject.EquipArmourItems: return SubjectGroup.EquipmentSlot;
                case Subject.EquipUtility: return SubjectGroup.EquipmentSlot;
                case Subject.EquipQuiver: return SubjectGroup.EquipmentSlot;
                case Subject.EquipUpperArmour: return SubjectGroup.EquipmentSlot;
                // Offensive, defensive and resource affixes share AffixPool with Prefixes and
                // Suffixes.
                case Subject.EquipmentOffensiveAffixes: return SubjectGroup.AffixPool;
                case Subject.EquipmentDefensiveAffixes: return SubjectGroup.AffixPool;
                case Subject.EquipmentResourceAffixes: return SubjectGroup.AffixPool;
                case Subject.Prefixes: return SubjectGroup.AffixPool;
                case Subject.Suffixes: return SubjectGroup.AffixPool;
                // Falloff is the only subject in its family, and its label is "effective range"
                // rather than the family name.
                case Subject.Falloff: return SubjectGroup.Falloff;
                // Small, affected and notable passives share PassiveNode, while NearKeystone on
                // the line after next goes to PassiveArea instead.
                case Subject.SmallPassive: return SubjectGroup.PassiveNode;
                case Subject.AffectedPassive: return SubjectGroup.PassiveNode;
                case Subject.NotablePassive: return SubjectGroup.PassiveNode;
                case Subject.NearKeystone: return SubjectGroup.PassiveArea;
                // InDungeon and NearShip join the At subjects further down and the uncased values
                // 101 to 109 in Place.
                case Subject.InDungeon: return SubjectGroup.Place;
                case Subject.NearShip: return SubjectGroup.Place;
                case Subject.Brew: return SubjectGroup.Action;
                // ChargedAttack is an Action here, yet IsGate also marks it, so its family alone
                // does not tell whether to scale by count.
                case Subject.ChargedAttack: return SubjectGroup.Action;
                case Subject.Run: return SubjectGroup.Action;
                case Subject.Jump: return SubjectGroup.Action;
                case Subject.Swim: return SubjectGroup.Action;
                case Subject.Sneak: return SubjectGroup.Action;
                case Subject.Block: return SubjectGroup.Action;
                case Subject.Dodge: return SubjectGroup.Action;
                case Subject.Glide: return SubjectGroup.Action;
                case Subject.Fish: return SubjectGroup.Action;
                case Subject.Draw: return SubjectGroup.Action;
                case Subject.Cast: return SubjectGroup.Action;
                case Subject.Attack: return SubjectGroup.Action;
                case Subject.AltAttack: return SubjectGroup.Action;
                case Subject.Chop: return SubjectGroup.Action;
                case Subject.Mine: return SubjectGroup.Action;
                case Subject.Till: return SubjectGroup.Action;
                case Subject.Build: return SubjectGroup.Action;
                case Subject.Tool: return SubjectGroup.Action;
                case Subject.Reap: return SubjectGroup.Action;
                // Grip gathers the styles of fighting, such as grip, range and delivery, which are
                // separate from the ammo subjects that follow under Weapon.
                case Subject.OneHanded: return SubjectGroup.Grip;
                case Subject.TwoHanded: return SubjectGroup.Grip;
                case Subject.Paired: return SubjectGroup.Grip;
                case Subject.Shooting: return SubjectGroup.Grip;
                case Subject.Magical: return SubjectGroup.Grip;
                case Subject.Throwing: return SubjectGroup.Grip;
                case Subject.Melee: return SubjectGroup.Grip;
                case Subject.Ranged: return SubjectGroup.Grip;
                case Subject.Spell: return SubjectGroup.Grip;
                case Subject.Projectile: return SubjectGroup.Grip;
                case Subject.Periodic: return SubjectGroup.Grip;
                case Subject.Area: return SubjectGroup.Grip;
                case Subject.Strike: return SubjectGroup.Grip;
                // Arrow, Bolt, BombShot and ThrownAmmo are Weapon, while the plain Ammo subject
                // above is Loot.
                case Subject.Arrow: return SubjectGroup.Weapon;
                case Subject.Bolt: return SubjectGroup.Weapon;
                case Subject.BombShot: return SubjectGroup.Weapon;
                case Subject.ThrownAmmo: return SubjectGroup.Weapon;
                // DamageType also takes Slashing, Piercing and Blunt further down, so elemental
                // and physical kinds share one label.
                case Subject.Physical: return SubjectGroup.DamageType;
                case Subject.Fire: return SubjectGroup.DamageType;
                case Subject.Frost: return SubjectGroup.DamageType;
                case Subject.Lightning: return SubjectGroup.DamageType;
                case Subject.Poison: return SubjectGroup.DamageType;
                case Subject.Spirit: return SubjectGroup.DamageType;
                case Subject.Elemental: return SubjectGroup.DamageType;
                // The specific ailments and the general Ailment subject share one family, but
                // Staggering goes to its own Stagger family.
                case Subject.Bleeding: return SubjectGroup.Ailment;
                case Subject.Burning: return SubjectGroup.Ailment;
                case Subject.Poisoning: return SubjectGroup.Ailment;
                case Subject.Chill: return SubjectGroup.Ailment;
                case Subject.Shock: return SubjectGroup.Ailment;
                case Subject.Corrosion: return SubjectGroup.Ailment;
                case Subject.Impale: return SubjectGroup.Ailment;
                case Subject.Ailment: return SubjectGroup.Ailment;
                case Subject.Pecked: return SubjectGroup.Ailment;
                case Subject.Staggering: return SubjectGroup.Stagger;
                case Subject.Thorns: return SubjectGroup.Weapon;
                case Subject.VsFullLife: return SubjectGroup.Target;
                case Subject.VsNear: return SubjectGroup.Target;
                case Subject.VsFar: return SubjectGroup.Target;
                case Subject.VsBleeding: return SubjectGroup.Target;
                // FedCompanion and NearKeeper are Target here and are also gates in IsGate, so
                // they check presence rather than count.
                case Subject.FedCompanion: return SubjectGroup.Target;
                case Subject.NearKeeper: return SubjectGroup.Target;
                case Subject.Slashing: return SubjectGroup.DamageType;
                case Subject.Piercing: return SubjectGroup.DamageType;
                case Subject.Blunt: return SubjectGroup.DamageType;
                // Each Of subject names a resource pool and is labelled "resource".
                case Subject.OfHealth: return SubjectGroup.Resource;
                case Subject.OfStamina: return SubjectGroup.Resource;
                case Subject.OfEitr: return SubjectGroup.Resource;
                case Subject.OfShield: return SubjectGroup.Resource;
                case Subject.OfFortification: return SubjectGroup.Resource;
                case Subject.AtFire: return SubjectGroup.Place;
                case Subject.AtBed: return SubjectGroup.Place;
                case Subject.AtStation: return SubjectGroup.Place;
                case Subject.AtBuilding: return SubjectGroup.Place;
                case Subject.AtChest: return SubjectGroup.Place;
                case Subject.AtHive: return SubjectGroup.Place;
                case Subject.AtTree: return SubjectGroup.Place;
                case Subject.AtOre: return SubjectGroup.Place;
                case Subject.AtDoor: return SubjectGroup.Place;
                // Reached only by subjects with no case above. The tests run top to bottom and the
                // first match wins.
                default:
                    // Checked before the broader test below, so uncased values 101 to 109 become
                    // Place instead of Loot. For example, 105 gives Place, while 110 gives Loot.
                    if ((int)s >= 101 && (int)s <= 109) return SubjectGroup.Place;
                    // Every other uncased value of 80 or more stops here, for example 90 gives
                    // Loot.
                    if ((int)s >= 80) return SubjectGroup.Loot;
                    // Only values below 80 get this far. Because this test comes before the split
                    // at 55, these three are Target even if their values are under 55.
                    if (s == Subject.VsMagic || s == Subject.VsRare || s == Subject.VsUnique)
                        return SubjectGroup.Target;
                    // Remaining uncased values under 55 fall into Weapon, for example 30 gives
                    // Weapon.
                    if ((int)s < 55) return SubjectGroup.Weapon;
                    // What is left, uncased values from 55 to 79 other than the three above,
                    // becomes Target, for example 60.
                    return SubjectGroup.Target;
            }
        }

        /// <summary>
        /// Gives a family its readable label. It does not consult Of, so any family value can be
        /// passed, and the result depends on the family alone.
        /// </summary>
        public static string Name(SubjectGroup g)
        {
            // Every case returns directly, so the order of cases has no effect and no label falls
            // through into another.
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
                // Target has no case of its own and reads "target" from here, as does any family
                // without a case. A new family needs a case above or it will be labelled "target".
                default: return "target";
            }
        }
    }
}
