/*
 * Lists where a ground effect comes from, numbered 0 to 3 in declared order.
 */
namespace PassiveTree
{
    public enum GroundSource
    {
        Spell,
        EmberTrail,
        WoundToGround,
        EarthMemory,
    }
}
