/*
 * Keeps all inherited behaviour and only swaps the COM class names it creates.
 */
namespace Plugin {
    using Json;

    using Lib;

    public class Com1C_8_3 : Com1C_8_2 {

        public Com1C_8_3(JsonObject Params) : base(Params) {
            comAppName = "V83.Application";
            comConnName = "V83.COMConnector";
        }
        
    }
}
