/*
 * AffixScope's FittingAffixes, moved out of SelfTest.GemScopes.cs: it counts the catalog affixes that can
 * roll on an item at the given levels, filtered by the predicate itu, which stands in no file.
 */
using System.Linq;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class SelfTest {
        private sealed partial class AffixScope {
            public int bad;
            public int[] levels;
            public AffixScope() {
            }
            /// <summary>
            /// Logs s indented. When ok is false it appends "! FAIL" and increments bad, so bad
            /// totals failures over all calls on this scope.
            /// </summary>
            internal void Check(bool ok, string s) {
                if (!ok) {
                    bad++;
                }
                SelfTest.Line("  " + s + (ok ? "" : "  ! FAIL"));
            }
            internal int FittingAffixes(ItemDrop.ItemData it) {
                ItemTags tags = ItemTags.Of(it);
                // Counts catalog affixes that have positive weight, pass itu, and fit the item's
                // tags at any level in levels; an empty levels array gives 0.
                return LootCatalog.Affixes.Count(d => d.Weight > 0f && SelfTest.itu(d) && levels.Any(l => d.Fits(tags, l)));
            }
        }
    }
}
