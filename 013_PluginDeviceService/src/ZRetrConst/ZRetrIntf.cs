/*
 * Declares three compile-time constants, two integers and one string, in one internal class.
 */
using System;

namespace Plugin.DeviceService.ZRetrConst
{
    internal class ZRetrIntf
    {
        public const Int32 ZRS_MAX_DEV = 8;
        public const Int32 ZRS_SEARCH_PORT = 9000;
        public const string ZRS_SEARCH_REQ = "SEEK Z397IP";
    };
}
