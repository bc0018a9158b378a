namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The gate key of the hallmaps restart check; fixed, because its session must outlive a game restart.
        private const string RsGate = "hmrestart";
        // The boss sections the halls boss check runs, joined by '+'; empty runs every section.
        internal static string hmBossArg;
    }
}
