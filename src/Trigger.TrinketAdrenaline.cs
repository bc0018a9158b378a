/*
 * Handles a player's adrenaline change. Add scales gains by passive stats, discharges the trinket
 * when the bar is full, swaps the tiered adrenaline status effect, then forwards the unscaled gain
 * to linked donors. Forward writes a package per donor and sends it by routed RPC, or for the
 * local donor calls Received directly. Received applies the gain through AddAdrenaline with
 * forwarding set. The activating flag and DeliveredDepth keep nested gains from looping. The
 * Publish patch registers the RPC, prunes seen and publishes the link flag each second, and Exit
 * resets all static state on shutdown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// Adrenaline gained by a linked ally is forwarded through a
    /// routed RPC to each donor linked to that ally. The receiving
    /// client checks the package again and applies it through the
    /// donor's own AddAdrenaline.
    public static partial class TrinketAdrenaline
    {
    }
}
