// Stand-in for the host game's platform layer (namespace Splatform): the local user's platform id.
using System;

namespace Splatform
{
    /// <summary>
    /// In this platform stub, the local user is always one fixed identity.
    /// </summary>
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public static readonly PlatformUserID None = default;
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public bool IsValid => !string.IsNullOrEmpty(m_userID);
        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => (m_platform + "_" + m_userID).GetHashCode();
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
        public override string ToString() => m_platform + "_" + m_userID;
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
        string DisplayName { get; }
    }

    public interface IDistributionPlatform
    {
        IUser LocalUser { get; }
    }

    internal class LocalUser : IUser
    {
        /// <summary>
        /// A fixed platform and ID, whereas the game reports the signed-in account.
        /// </summary>
        public PlatformUserID PlatformUserID => new PlatformUserID("Steam", "1");
        public string DisplayName => "Player";
    }

    internal class LocalPlatform : IDistributionPlatform
    {
        public IUser LocalUser { get; } = new LocalUser();
    }

    public static class PlatformManager
    {
        public static IDistributionPlatform DistributionPlatform { get; } = new LocalPlatform();
    }
}
