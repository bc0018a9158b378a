namespace PassiveTree
{
    // Blight Blood: the attack effects and projectiles of blighted enemies are redrawn
    // blood-red. The physical damage and poison they land on the local player builds a
    // gauge keyed to max health, and a Wound is given when the gauge fills. Morgrim's
    // hits count for more than the kin's.
}
