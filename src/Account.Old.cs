using UnityEngine;
using Splatform;
namespace PassiveTree {
    // The local player's platform identity and chosen character name, read
    // locally and cut to fixed lengths.
    public static class Account
    {
        // "<platform>_<user id>", cut to 48 characters; empty when unknown.
        public static string Platform()
        {
            // Any failure in the platform layer comes back as empty, not as an exception.
            try {
                PlatformUserID id = PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID
                    ?? PlatformUserID.None;
                // An invalid id gives an empty string, not a "None" text.
                string s = id.IsValid ? id.m_platform + "_" + id.m_userID : "";
                // Longer values are cut, not rejected. A 60-character id keeps only its first 48
                // characters.
                return s.Length > 48 ? s.Substring(0, 48) : s;
            } catch { return ""; }
        }

        // The local player's name, cut to 32 characters. Empty when there is
        // no player.
        public static string Character()
        {
            var p = Player.m_localPlayer;
            var n = p != null ? p.GetPlayerName() : "";
            // A null name and an empty name both come back empty. Longer names keep their first 32
            // characters.
            return string.IsNullOrEmpty(n) ? "" : (n.Length > 32 ? n.Substring(0, 32) : n);
        }
    }
}
