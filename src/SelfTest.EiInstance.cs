namespace PassiveTree
{
    public static partial class SelfTest
    {
        sealed partial class ei
        {
            // The one shared instance whose methods the steps hand out as lambdas.
            internal static readonly ei hvp = new ei();
        }
    }
}
