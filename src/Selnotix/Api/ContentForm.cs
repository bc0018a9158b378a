/*
 * How a content row's value applies; the values match the rules' own forms, so a cast carries a
 * row across unchanged.
 */
namespace Selnotix.Api
{
    /// <summary>How a content row's value counts: added, increased, more or set.</summary>
    public enum ContentForm
    {
        Added = 0,
        Increased = 1,
        More = 2,
        Set = 3,
    }
}
