/*
 * Runs one granted-link test step as a hand-built enumerator whose fields carry its working values
 * between yields. GrantedLink1120Step creates it at state 0. Disposing it while the step is
 * running calls Cleanup, so an abandoned run still gets undone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Gems;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // ---------------- main ----------------

        private static IEnumerator GrantedLink1120Step(Player p)
        {
            // The enumerator starts at state 0 and holds the player in its public field p.
            return new GrantedLinkStep(0) { p = (p) };
        }

        private sealed partial class GrantedLinkStep : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// State -2 means disposed and -1 means cleanup has begun; Dispose treats -3 and 2
            /// through 37 as states that hold resources needing cleanup.
            /// </summary>
            private int state;
            private object current;
            public Player p;
            private SummonScope summons;
            private ProbeScope probe;
            private HitScope hits;
            private string savedBoard;
            private Harmony harmony;
            private GemDef gemA;
            private GemDef gemB;
            private GemDef gemC;
            private GemDef gemD;
            private float baseline;
            private ItemDrop.ItemData weapon;
            private float before;
            private float after;
            private string label;
            private float value;
            private string note;
            private float measured;

            public GrantedLinkStep(int state)
            {
                this.state = state;
            }

            void IDisposable.Dispose()
            {
                int s = state;
                // Only those states run Cleanup, so disposing before the step starts or after it
                // ends just clears the fields.
                if (s == -3 || (s >= 2 && s <= 37))
                {
                    Cleanup();
                }
                summons = null;
                probe = null;
                hits = null;
                savedBoard = null;
                harmony = null;
                gemA = null;
                gemB = null;
                gemC = null;
                gemD = null;
                weapon = null;
                label = null;
                note = null;
                state = -2;
            }

            private void Cleanup()
            {
                // Setting -1 first puts the state outside Dispose's cleanup range, so a later
                // Dispose won't repeat this work.
                state = -1;
                harmony?.UnpatchSelf();
                Rows(Array.Empty<Mod>());
                if (summons.wolf != null)
                {
                    ZNetScene.instance.Destroy(summons.wolf.gameObject);
                }
                if (summons.mob != null)
                {
                    ZNetScene.instance.Destroy(summons.mob.gameObject);
                }
                if (summons.boars != null)
                {
                    Gone(summons.boars);
                }
                // With no saved board, the player gets a fresh board rather than keeping the one
                // the test left.
                if (savedBoard != null)
                {
                    GemPlayer.TestSet(BoardState.Parse(savedBoard));
                }
                else
                {
                    GemPlayer.TestSet(BoardState.Fresh());
                }
                // These run after the board is restored, so derived state is rebuilt from the
                // restored board.
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
            }

            object IEnumerator<object>.Current
            {
                get { return current; }
            }

            void IEnumerator.Reset()
            {
                // A run cannot be restarted; call GrantedLink1120Step again for a new one.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get { return current; }
            }
        }
    }
}
