namespace PassiveTree;

/// <summary>
/// Tool kinds by the trades that make them. A producer's tool (an axe or pickaxe) is one that no
/// trade's materials claim, so CraftEquipment.Of gives it no profession.
/// </summary>
public static class ProfessionKind
{
    public const EquipmentProfessions Producer = EquipmentProfessions.None;
}
