using System;
using Json;

namespace Launcher.Utilities
{
    /// <summary>
    /// Сведения о версии ОС для страниц лаунчера.
    /// </summary>
    public static class OSVersionInfoWrap
    {
        public static JsonObject toJson()
        {
            Version version = Environment.OSVersion.Version;
            JsonObject result = new JsonObject();
            result.Add("Name", SelfCheck.GetOSName());
            result.Add("Major", version.Major);
            result.Add("Minor", version.Minor);
            result.Add("Build", version.Build);
            result.Add("ServicePack", Environment.OSVersion.ServicePack);
            result.Add("Is64Bit", Environment.Is64BitOperatingSystem);
            return result;
        }
    }
}
