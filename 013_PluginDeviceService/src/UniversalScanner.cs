/*
 * Declares an abstract scanner base on ISBISObject, whose subclasses add and remove devices, each
 * call taking and returning a JsonObject.
 */
using Json;
using Lib;
using Plugin.DeviceService.DevicesImpl.RS232Scanner;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;


namespace Plugin.DeviceService
{
    abstract class UniversalScanner : ISBISObject
    {
        public abstract JsonObject AddDevice(JsonObject device_info);
        public abstract JsonObject RemoveDevcie(JsonObject device_info);
    }
}
