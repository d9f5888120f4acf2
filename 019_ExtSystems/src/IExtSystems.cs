using System;
using Json;

namespace Plugin
{
    /// <summary>
    /// A connection to an outside accounting system (1C over COM, SAP, 1C through its web client),
    /// as the connection plug-ins hand it out and expire it.
    /// </summary>
    public interface IExtSystems : IDisposable
    {
        JsonObject setConnectionInfo(JsonObject param);
        JsonObject login(string login, string password);
        void logout();
        string[] getUserList();
        JsonObject setSystemInfo();
        IJsonType getListDocument(string iniName, JsonObject filter);
        IJsonType getParam(string iniName, string parent, string paramName);
        IJsonType addParam(IJsonType param);
        IJsonType delParam(string iniName, string parent, string paramName);
        bool itsTimeToDispose();
    }
}
