/*
 * Declares the operations TreeWindow calls on its tree model: lookups and actions keyed by string
 * id or Node, integer totals, and text for a node's title, kind, shelf and footnote. Option rows
 * come back as two strings plus a RowPick.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        internal interface ITreeModel
        {
            bool IsHeld(string id);

            int ChoiceOf(string id);

            bool IsAnchor(string id);

            int Available { get; }

            int ExtraPendingCost { get; }

            bool CanQueue(Node n);

            void DropOrphanPending();

            bool OptionTaken(Node n, int index, string except);

            List<string> Hanging(ICollection<string> removing);

            bool Commit(List<string> bought);

            IEnumerable<string> Refundable { get; }

            int RefundCost(ICollection<string> ids);

            void Celebrate(List<string> bought);

            void Queued(string id, bool on);

            void Changed();

            bool Choose(string id, int index);

            bool CycleChoice(string id);

            int SwitchCost(Node n);

            bool TakeNow(string id);

            bool CanDropNow(string id);

            bool DropNow(string id);

            string TitleOf(Node n);

            string KindLine(Node n, string kind);

            string ShelfOf(Node n);

            string FootNote(Node n);

            int ChosenFor(Node n);

            (string, string, RowPick) OptionRow(Node n, int index, int chosen);

            string AllTakenNote(Node n, int chosen);
        }
        /// <summary>
        /// RowPick is the third item of the tuple that OptionRow returns. It has no explicit
        /// values, so its five cases number 0 to 4, from Free to Disabled.
        /// </summary>
        internal enum RowPick
        {
            Free,
            Here,
            Elsewhere,
            Broken,
            Disabled
        }
    }
}
