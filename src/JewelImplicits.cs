namespace PassiveTree
{
    // The implicit defs for jewel bases, kept apart from Jewels.cs.
    public static class JewelImplicits
    {
        /// <summary>
        /// Named bounds for the single and hybrid ranges. The static constructor writes its numbers
        /// out rather than using them.
        /// </summary>
        private const int Min = 3, Max = 5;
        private const int HybridMin = 2, HybridMax = 3; // the hybrids' kind ranges, split over two stats

        // Each grants a flat attribute and names it in its line.
        public static readonly Implicits.Def Strength = Attr("jewel-strength", "+{0} Strength", Stat.AttrMight);
        public static readonly Implicits.Def Dexterity = Attr("jewel-dexterity", "+{0} Dexterity", Stat.AttrFinesse);
        public static readonly Implicits.Def Intelligence = Attr("jewel-intelligence", "+{0} Intelligence", Stat.AttrSpirit);

        private static Implicits.Def Attr(string id, string text, Stat stat)
        {
            // The rolled value v becomes a flat mod on the given stat.
            return new Implicits.Def { Id = id, Text = text, Grants = v => new Mod(stat, v) { Form = Form.Flat } };
        }

        static JewelImplicits()
        {
            // Every kind's own range (Jewels.Bases): 3-5 for a single attribute, 2-3 for each of a
            // hybrid's two.
            foreach (var kind in Jewels.Bases)
            {
                // A base name not listed here gets no implicit, and no error is raised.
                switch (kind.Base)
                {
                    case "str": Implicits.Register(kind.Id, Strength, 3, 5); break;
                    case "dex": Implicits.Register(kind.Id, Dexterity, 3, 5); break;
                    case "int": Implicits.Register(kind.Id, Intelligence, 3, 5); break;
                    case "str-dex":
                        Implicits.Register(kind.Id, Strength, 2, 3);
                        Implicits.Register(kind.Id, Dexterity, 2, 3);
                        break;
                    case "dex-int":
                        Implicits.Register(kind.Id, Dexterity, 2, 3);
                        Implicits.Register(kind.Id, Intelligence, 2, 3);
                        break;
                    case "str-int":
                        Implicits.Register(kind.Id, Strength, 2, 3);
                        Implicits.Register(kind.Id, Intelligence, 2, 3);
                        break;
                }
            }
        }

        /// <summary>
        /// An empty method to call. Calling it makes the static constructor run, and that
        /// constructor registers the implicits.
        /// </summary>
        public static void Touch() { }
    }
}
