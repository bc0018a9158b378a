/*
 * Plain holder pairing a content id with its display name.
 */
namespace Selnotix.Api
{
    /// <summary>A piece of content by id and display name.</summary>
    public sealed class ContentDef
    {
        public string Id;
        public string Name;
    }
}
