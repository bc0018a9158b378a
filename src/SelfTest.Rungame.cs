namespace PassiveTree
{
    public static partial class SelfTest
    {
    }
}
