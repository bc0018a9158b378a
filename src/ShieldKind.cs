/*
 * Lists shield kinds; Round is 0, so it is the default value.
 */
namespace PassiveTree
{
    public enum ShieldKind
    {
        Round,
        Tower,
        Buckler,
        Magic,
    }
}
