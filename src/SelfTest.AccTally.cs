namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// The failure tally of a step that counts its checks through F.
        struct Acc { public int bad; }

        /// A check line counted into the step's own tally.
        static void F(bool ok, string text, ref Acc a)
        {
            if (!ok) a.bad++;
            Line("  " + text + (ok ? "" : "  ! FAIL"));
        }
    }
}
