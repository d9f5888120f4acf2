/*
 * Plugin that reports the local machine name from the environment and an install id obtained
 * through the core method getInstallId.
 */
using Json;
using System;

namespace Plugin
{
    public class MachineNameGetter : ISBISPlugin
    {
        /// <summary>
        /// Params is ignored, and the getter keeps no state.
        /// </summary>
        public MachineNameGetter(JsonObject Params) { }

        public string getMachineName()
        {
            return System.Environment.MachineName;
        }

        public string getInstallId()
        {
            return CallCoreMethod<string>("getInstallId");
        }
    }
}
