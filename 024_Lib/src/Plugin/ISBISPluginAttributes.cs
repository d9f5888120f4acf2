/*
 * Attribute that sets how a plugin is threaded and instanced.
 */
using System;
using System.Linq;

namespace Plugin
{
    [AttributeUsage(AttributeTargets.All , Inherited = true, AllowMultiple = false)]
    public class ISBISPluginAttributes : System.Attribute
    {
        public ThreadingMode ThreadingMode;
        public InstanceMode InstanceMode;
        /// <summary>
        /// Without arguments the plugin is multi-threaded apartment and multi-instance.
        /// </summary>
        public ISBISPluginAttributes()
        {
            ThreadingMode = ThreadingMode.MultiThreadApartment;
            InstanceMode = InstanceMode.MultiInstance; // Основной режим
        }
        /// <summary>
        /// This overload sets both modes explicitly.
        /// </summary>
        public ISBISPluginAttributes(ThreadingMode threadingMode,InstanceMode instanceMode)
        {
            ThreadingMode = threadingMode;
            InstanceMode = instanceMode;
        }
    }
}
