/*
 * Defines two tuning shares and decides whether a creature is an event mob: a live creature counts
 * if it carries the Mob component, or if its valid network view's ZDO has the MobKey flag set.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class RunicEvent
{
    public const float WardShare = 0.4f;

    internal const string MobKey = "pt.lair.event-mob";

    public sealed class Mob : MonoBehaviour
    {
    }

    public const float KillXpShare = 0.1f;

    public static bool IsMob(Character creature)
    {
        if (creature == null)
        {
            return false;
        }
        if (creature.GetComponent<Mob>() != null)
        {
            return true;
        }
        ZNetView view = creature.m_nview;
        return view != null && view.IsValid() && view.GetZDO().GetBool(MobKey, false);
    }
}
