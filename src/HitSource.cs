/*
 * Classifies where a hit comes from; Secondary is 0, so it is the default value.
 */
namespace PassiveTree
{
    public enum HitSource
    {
        Secondary,
        Attack,
        Spell,
        Block,
        Weapon,
        Primary,
        Magic,
    }
}
