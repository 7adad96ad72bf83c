// Stand-in for the platform services (Steamworks.NET's SteamUser and the game's Splatform layer);
// neither Steam nor any store is reached. The platform user comes from a setting, read on each call:
//   WH_PLATFORM  the distribution platform's name (default "Steam")
//   WH_USER_ID   the local user's id (default "76561190000000001"); SteamUser.GetSteamID() parses it
//                as a 64-bit Steam id and throws if it is not one, PlatformUserID prints it as set.
using System;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) => m_SteamID = id;
        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(ulong.Parse(Splatform.PlatformManager.UserIdSetting));
    }
}

namespace Splatform
{
    public readonly struct Platform
    {
        private readonly string _name;
        public Platform(string name) => _name = name;
        public override string ToString() => _name ?? "";
    }

    public readonly struct PlatformUserID
    {
        public readonly Platform m_platform;
        public readonly string m_userID;

        public PlatformUserID(Platform platform, string userID) { m_platform = platform; m_userID = userID; }
        public override string ToString() => m_userID ?? "";
    }

    public interface IUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    public interface IDistributionPlatform
    {
        Platform Platform { get; }
        IUser LocalUser { get; }
    }

    public static class PlatformManager
    {
        internal static string PlatformSetting => Setting("WH_PLATFORM", "Steam");
        internal static string UserIdSetting => Setting("WH_USER_ID", "76561190000000001");

        public static IDistributionPlatform DistributionPlatform { get; } = new SettingPlatform();

        private static string Setting(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        private sealed class SettingPlatform : IDistributionPlatform, IUser
        {
            public Platform Platform => new Platform(PlatformSetting);
            public IUser LocalUser => this;
            public PlatformUserID PlatformUserID => new PlatformUserID(Platform, UserIdSetting);
        }
    }
}
