using Json;

namespace Plugin.EGAIS {
    /// <summary>
    /// Serialize() of the JSON values that ConnectToServer calls: Lib names it JsonConvert.Serialize.
    /// </summary>
    internal static class JsonExtensions {
        public static string Serialize(this IJsonType json) {
            return JsonConvert.Serialize(json);
        }
    }
}
