/*
 * A value type, so assignment copies all four fields, and each field starts at zero.
 */
namespace PassiveTree
{
    public struct SourcePart
    {
        public float Native;
        public float Flat;
        public float Inc;
        public float More;
    }
}
