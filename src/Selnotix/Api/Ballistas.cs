using PassiveTree;
using System.Linq;

namespace Selnotix.Api
{
    /// <summary>What ballistas mean for one player.</summary>
    public static class Ballistas
    {
        /// <summary>How many it can keep.</summary>
        public static int Limit => Ballista.Limit(Progress.Current?.Stats);

        /// <summary>How many it has.</summary>
        public static int Count => Player.m_localPlayer != null ? Ballista.Count(Player.m_localPlayer) : 0;
    }
}
