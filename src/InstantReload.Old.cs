namespace PassiveTree;

using HarmonyLib;

// instant_action_chance, reload: roll once per cycle that
// starts the minor-action queue
public static class InstantReload
{
    /// <summary>
    /// Holds the weapon whose reload already rolled; cleared once that weapon reports loaded or the
    /// player respawns.
    /// </summary>
    static ItemDrop.ItemData cycle; // one roll per cycle, not per pass

    static Player.MinorActionData Queued(Player p)
    {
        foreach (Player.MinorActionData a in p.m_actionQueue)
            if (a.m_type == Player.MinorActionData.ActionType.Reload) return a;
        return null;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.QueueReloadAction))]
    static class Queue
    {
        // only the local player's newly queued reload counts
        static void Prefix(Player __instance, out bool __state)
        {
            // A reload already in the queue means this call continues an existing cycle and must
            // not roll again.
            __state = __instance == Player.m_localPlayer
                && Queued(__instance) == null;
        }

        static void Postfix(Player __instance, bool __state)
        {
            if (!__state) return;
            var a = Queued(__instance);
            // Null item, or the same weapon still waiting for its loaded state, gets no second
            // roll.
            if (a?.m_item == null || a.m_item == cycle) return;
            cycle = a.m_item;
            // ReloadStart fires before the progress check, so listeners still get it when no stats
            // are loaded.
            EventNet.Local(Trigger.ReloadStart);
            StatSet s = Progress.Current?.Stats;
            if (s == null) return;
            Subjects ctx = Subjects.Fighting(
                WeaponAffixes.For(a.m_item, true, false, __instance));
            float chance = StatText.Clamp(Stat.InstantActionChance,
                s.Get(Stat.InstantActionChance, ctx.On(Trigger.ReloadStart)));
            // Random.value lies in [0,1], so chance 0.25 succeeds on values below 0.25; at 1 or
            // above it always succeeds.
            if (chance <= 0f || UnityEngine.Random.value >= chance) return;
            s.Spend(Stat.InstantActionChance, Trigger.ReloadStart);
            // the whole cycle's drain is paid up front, then it finishes at once
            if (a.m_staminaDrain > 0f) __instance.UseStamina(a.m_staminaDrain * a.m_duration);
            if (a.m_eitrDrain > 0f) __instance.UseEitr(a.m_eitrDrain * a.m_duration);
            a.m_staminaDrain = 0f;
            a.m_eitrDrain = 0f;
            // Zeroing the drains after paying keeps the zero-length action from charging again.
            a.m_duration = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetWeaponLoaded))]
    static class Loaded
    {
        static void Postfix(Player __instance, ItemDrop.ItemData weapon)
        {
            // loaded weapons may reload again; the guard above is only for
            // the cycle whose loaded state has not arrived yet
            if (__instance == Player.m_localPlayer && weapon != null) cycle = null;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class Fresh
    {
        static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) cycle = null;
        }
    }
}
