/*
 * Runs three in-world self-test steps as coroutines: combat effects, a brand rune on corrupted
 * uniques, and corrupted dust from disenchanting. Each step follows the same order: ErrStart,
 * reset the shared static acBad, clear the player and rows, build the scenario, wait with W, then
 * record each check through Ac. Cleanup comes next, and the step ends with one summary line that
 * closes error capture with ErrStop. Between cases, the combat step calls Rows with no rows and
 * waits ArenaBumpsMax so one case's mods do not carry into the next. The aura case also swaps the
 * player's gem board out and restores it from a saved raw string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GemPlayer = PassiveTree.Gems.GemPlayer;
using GemAuras = PassiveTree.Gems.GemAuras;
using GemHits = PassiveTree.Gems.GemHits;
using GemNode = PassiveTree.Gems.Node;
using BoardState = PassiveTree.Gems.BoardState;
using GearEnvelope = PassiveTree.Loot.GearEnvelope;
using RuneActions = PassiveTree.Loot.RuneActions;
using Disenchant = PassiveTree.Loot.Disenchant;

namespace PassiveTree
{
    // SelfTest: in-game scenario steps for combat and corrupted items. Each step counts
    // its failed checks in acBad and logs a summary line when it is done.
    public static partial class SelfTest
    {

        /// <summary>
        /// The character's current health, 0 when there is none.
        /// </summary>
        static float CuHp(Character c) { return c != null ? c.GetHealth() : 0f; }
    }
}
