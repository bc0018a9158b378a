using System.Collections;
using System.Collections.Generic;
using Mirror = PassiveTree.Encounters.Mirror;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Returns every registered totem stand within r of at on the ground plane, ignoring
        /// height. Destroyed entries are skipped, and a stand exactly r away is left out.
        /// </summary>
        private static List<Mirror.MirrorTotemStand> StandsNear(Vector3 at, float r)
        {
            var list = new List<Mirror.MirrorTotemStand>();
            foreach (Mirror.MirrorTotemStand s in Mirror.MirrorTotemStand.All)
            {
                if (s != null && Utils.DistanceXZ(s.transform.position, at) < r)
                {
                    list.Add(s);
                }
            }
            return list;
        }

        /// <summary>Counts the living creatures of the mirror, and of them the
        /// bosses and the distinct groups.</summary>
        private static int MirrorMobs(out int bosses, out int bands)
        {
            int t = 0;
            bosses = 0;
            var groups = new HashSet<string>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !Mirror.MirrorRules.OfMirror(c))
                {
                    continue;
                }
                t++;
                if (c.IsBoss() || Mirror.MirrorTotem.IsBoss(Utils.GetPrefabName(c.gameObject)))
                {
                    bosses++;
                }
                groups.Add(c.m_group ?? "");
            }
            bands = groups.Count;
            return t;
        }

        /// <summary>
        /// Crosses back through the glass of the active room. With no active room it returns at
        /// once, and with no passage it only waits.
        /// </summary>
        private static IEnumerator OutOfMirror(Player p)
        {
            if (Mirror.MirrorRoom.Active == null)
            {
                yield break;
            }
            Mirror.MirrorGlass glass = Mirror.MirrorRoom.Active.Glass;
            Mirror.MirrorPassage pass = glass != null ? glass.GetComponent<Mirror.MirrorPassage>() : null;
            if (pass != null)
            {
                pass.Cross(p);
            }
            yield return W(2f);
        }

        /// <summary>
        /// After a 7 s wait, finds the glass nearest the player, stands him ArenaFlat out along the
        /// glass normal and crosses. A missing passage ends the coroutine without moving the
        /// player.
        /// </summary>
        private static IEnumerator IntoMirror(Player p)
        {
            yield return W(7f);
            Mirror.MirrorGlass glass = Mirror.MirrorGlass.Nearest(p.transform.position);
            Mirror.MirrorPassage pass = glass != null ? glass.GetComponent<Mirror.MirrorPassage>() : null;
            if (pass == null)
            {
                yield break;
            }
            p.transform.position = glass.transform.position + glass.Normal * ArenaFlat;
            Physics.SyncTransforms();
            yield return W(ArenaBumpsMax);
            pass.Cross(p);
            yield return W(1.5f);
        }
    }
}
