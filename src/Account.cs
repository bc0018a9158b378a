/*
 * Returns short identity strings for the local player. The platform id is platform and user joined
 * by an underscore and capped at 48 characters, or "" on failure. The character name is capped at
 * 32 characters, or "" with no player.
 */
using Splatform;

namespace PassiveTree {
    /// <summary>The player's platform id and character name.</summary>
    public static class Account {
        public static string Platform() {
            try {
                IUser u = PlatformManager.DistributionPlatform?.LocalUser;
                PlatformUserID id = u != null ? u.PlatformUserID : PlatformUserID.None;
                string s = id.IsValid ? id.m_platform + "_" + id.m_userID : "";
                return s.Length > 48 ? s.Substring(0, 48) : s;
            } catch { return ""; }
        }
        public static string Character() {
            Player p = Player.m_localPlayer;
            string n = p != null ? p.GetPlayerName() : "";
            return string.IsNullOrEmpty(n) ? "" : (n.Length > 32 ? n.Substring(0, 32) : n);
        }
    }
}
