using System;
using Json;
namespace NormeVio.DomainModel.Logic.InvokedMethods
{
    public class BaseInvokeMethod
    {
        /// <summary>
        /// Gets name of method
        /// </summary>
        /// <returns></returns>
        public virtual String GetMethodName()
        {
            // By default the method name is the runtime type name, so a subclass answers with its
            // own class name.
            return this.GetType().Name;
        }          
        
        /// <summary>
        /// Execute invoked method
        /// </summary>
        /// <param name="event_type"></param>
        /// <param name="event_info">Information about event.</param>
        public virtual Object Execute(String event_type, JsonObject event_info)
        {
            // The base has no behaviour and returns null; subclasses override it.
            return null;
        }               
    }
}
