/*
 * Turns the FoodPowerPct stat for one resource into a food multiplier of 1 plus that amount, never
 * below zero.
 */
using System;

namespace PassiveTree
{
    public static class FoodNourishment
    {
        public static float Multiplier(StatSet stats, Subject resource)
        {
            float multiplier = 1f + (stats?.Get(Stat.FoodPowerPct, Subjects.Of(resource)) ?? 0f);
            return Math.Max(0f, multiplier);
        }
    }
}
