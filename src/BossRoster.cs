/*
 * Defines fixed entries for the modification's own bosses, each with an id, an English fallback
 * name and a Russian name, and looks up map pin sprites from the id.
 */
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    /// <summary>
    /// The roster of the world's own bosses: one id per figure.
    /// </summary>
    public static class BossRoster
    {
        public sealed class Boss
        {
            public string Id;           // the key the rest is filed under
            public string Name;         // in English - the fallback
            public string Ru;           // in Russian
            /// <summary>
            /// The icon key is derived from Id; for example, mist-mother gives
            /// map:boss-mist-mother.
            /// </summary>
            public string Icon => "map:boss-" + Id;
        }

        /// <summary>
        /// A null boss yields no sprite; otherwise the lookup goes through IconRegistry.Maybe.
        /// </summary>
        public static Sprite Pin(Boss b) =>
            b == null ? null : IconRegistry.Maybe(b.Icon);

        const string MistMother_ = "mist-mother";
        public static readonly Boss MistMother = new Boss
        {
            Id = MistMother_, Name = "Mist Mother", Ru = "Матерь мглы",
        };

        public static readonly Boss Rungard = new Boss
        {
            Id = "rungard",
            Name = "Rungard, the Thousand-Faced Warden",
            Ru = "Рунгард, Тысячеликий Страж",
        };

        public static readonly Boss Reflection = new Boss
        {
            Id = "reflection", Name = "The Reflection", Ru = "Отражение",
        };

        public static readonly Boss Morgrim = new Boss
        {
            Id = "morgrim", Name = "Morgrim, the Shattered Lord",
            Ru = "Моргрим, Расколотый Владыка",
        };
    }
}
