using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// Party scaling for the Halls of Oaths and the burial ships: how many enemies, how many elites
    /// and how much health grow with the number of players, every factor a tunable knob.
    /// </summary>
    public static class HallsParty
    {
        /// <summary>
        /// Every factor is read from Tunables on each call, so a changed knob takes effect on the
        /// next spawn.
        /// </summary>
        static float K(string id) => Tunables.Of(id);

        /// <summary>
        /// 1 + k·(n-1): one player is ×1.
        /// </summary>
        public static float Grow(int n, float k) => 1f + Mathf.Max(0f, k) * (Mathf.Max(1, n) - 1);

        /// <summary>
        /// How many to put somewhere, for an n-strong company, from how many one is.
        /// At least one.
        /// </summary>
        public static int Count(int baseN, int n, float k) => Mathf.Max(1, Mathf.RoundToInt(baseN * Grow(n, k)));

        /// <summary>
        /// How many still fit: the cap counts what is already standing; at least one.
        /// </summary>
        public static int Fit(int want, int live, int cap) => Mathf.Max(1, Mathf.Min(want, cap - live));

        /// <summary>How many elites are in an n-strong company: none alone, one per <paramref name="per"/> joining (0 = off).</summary>
        public static int Elites(int n, float per) => per <= 0f ? 0 : Mathf.FloorToInt((Mathf.Max(1, n) - 1) / per + 1e-4f);

        /// <summary>ZDO field of the health tag: 0 (not there) = 1x.</summary>
        public const string HpKey = "pt.party.hp";

        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        internal static int? Fake;

        /// <summary>
        /// Bosses use their own knob, e.g. the defaults give a boss ×1.7 at two players while
        /// ordinary creatures get ×1.3.
        /// </summary>
        public static float Hp(int n, bool boss) => Grow(n, K(boss ? "halls.party.boss-hp" : "halls.party.hp"));

        // ---- the burial ships: the company arrives as an argument ----

        /// <summary>
        /// Players nearby: how many of a wave, at least 2 and at most the cap.
        /// </summary>
        public static int ShipWave(int baseN, int players)
            => Mathf.Clamp(Count(baseN, players, K("ship.party.count")), 2, Mathf.Max(2, Mathf.RoundToInt(K("ship.party.cap"))));

        /// <summary>
        /// With the default of 2 per guardian: 1 to 2 players give none, 3 to 4 give one, 5 to 6
        /// give two; the small 1e-4 added in Elites keeps a division that should be exact from
        /// flooring one short.
        /// </summary>
        public static int ShipGuardians(int players) => Elites(players, K("ship.party.elite-per"));

        public static void ShipMark(Character c, int players) => Mark(c, Grow(players, K("ship.party.hp")));

        // ---- the health is a ZDO tag on the creature ----

        /// <summary>Records the health factor of a creature. 1x is the default and the absence of the tag.</summary>
        public static void Mark(Character c, float hp)
        {
            var nv = c != null ? c.m_nview : null;
            if (nv == null || !nv.IsValid())
            {
                return;
            }
            var zdo = nv.GetZDO();
            // Nothing is written at ×1, so untouched creatures carry no tag; but a creature
            // already tagged is rewritten even when the new factor is 1, so lowering it takes
            // effect.
            if (hp > 1.0001f || zdo.GetFloat(HpKey, 0f) > 0f)
            {
                // The stored value never drops below 1, so a knob that yields less cannot weaken a
                // creature.
                zdo.Set(HpKey, Mathf.Max(1f, hp));
            }
        }

        public static float Of(Character c)
        {
            var nv = c != null ? c.m_nview : null;
            if (nv == null || !nv.IsValid())
            {
                return 1f;
            }
            var h = nv.GetZDO().GetFloat(HpKey, 0f);
            // Zero or a missing tag both mean ×1.
            return h > 0f ? h : 1f;
        }

        /// <summary>
        /// Hands the health tag to CreatureLevels, once, after the game starts.
        /// </summary>
        static void Hook()
        {
            if (hooked)
            {
                return;
            }
            hooked = true;
            // The hooked flag makes sure the handler is added only once, even though Game.Start
            // runs again each time a world is loaded.
            CreatureLevels.Extra += (c, hp) => hp ? Of(c) : 1f;
        }

        /// <summary>The author's levers.</summary>
        internal static readonly Tunables.Knob[] Knobs =
        {
            new Tunables.Knob("halls.party.count", Stat.ItemQuantityPct, "Halls of Oaths: more enemies per extra member in the room (2 players = ×1.5, 4 = ×2.5)", 0.5f, true),
            new Tunables.Knob("halls.party.cap", Stat.ItemQuantityPct, "Halls of Oaths: live creatures of a room at most (spawns past it are cut, a wave keeps at least one)", 24f),
            new Tunables.Knob("halls.party.elite-per", Stat.ItemQuantityPct, "Halls of Oaths: one more elite (gatekeeper's guardian, hunted mark) per this many extra members; 0 off", 2f),
            new Tunables.Knob("halls.party.hp", Stat.ItemQuantityPct, "Halls of Oaths: more health of every creature per extra member in the room", 0.3f, true),
            new Tunables.Knob("halls.party.boss-hp", Stat.ItemQuantityPct, "Halls of Oaths: more health of a floor boss per extra member in the arena", 0.7f, true),
            new Tunables.Knob("ship.party.count", Stat.ItemQuantityPct, "Burial ships: more dead in a wave per extra player nearby", 0.5f, true),
            new Tunables.Knob("ship.party.cap", Stat.ItemQuantityPct, "Burial ships: creatures of one wave at most (guardians on top)", 12f),
            new Tunables.Knob("ship.party.elite-per", Stat.ItemQuantityPct, "Burial ships: one more guardian in the last wave per this many extra players; 0 off", 2f),
            new Tunables.Knob("ship.party.hp", Stat.ItemQuantityPct, "Burial ships: more health per extra player on top of the game's own co-op scaling (0 = the game's alone)", 0f, true),
        };

        // ---- the game's own party scaling, taken out of the Halls ----

        [HarmonyPatch(typeof(Game), "Start")]
        static class OnGame
        {
            static void Postfix() => Hook();
        }

        /// <summary>
        /// Inside the Halls the game's own player difficulty is always 1; the party scaling there is this class's.
        /// </summary>
        [HarmonyPatch(typeof(Game), "GetPlayerDifficulty")]
        static class NoVanillaParty
        {
            static bool Prefix(Vector3 pos, ref int __result)
            {
                // The cheap height check comes first so positions below the halls never reach the
                // run lookup.
                if (pos.y < 3000f || HallsRun.At(pos) == null)
                {
                    return true;
                }
                // Reporting a single player here keeps the game's co-op scaling from stacking on
                // top of this class's own.
                __result = 1;
                return false;
            }
        }

        static bool hooked;

    }
}
