/*
 * Lists the damage kinds a ground effect can have, numbered 0 to 4.
 */
namespace PassiveTree
{
    public enum GroundType
    {
        Fire,
        Frost,
        Lightning,
        Poison,
        Physical,
    }
}
