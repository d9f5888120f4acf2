using System;

namespace DormeTro
{
    public static class SystemCheckHelper
    {
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
