/*
 * Carries one method call's request info, target object id, method name, arguments and argument
 * types as public fields, filled directly or through the full constructor.
 */
using System;
using Plugin;

namespace Launcher.Core
{
    public class MethodParameters
    {
        public RequestInfo Info;        
        public string ObjId;
        public string Method;        
        public Object[] Args;
        public Object[] ArgTypes;
        public MethodParameters() { }
        public MethodParameters(RequestInfo requestInfo, string objId, string method, Object[] args, Object[] argTypes) 
        {
            Info = requestInfo;
            ObjId = objId;
            Method = method;
            Args = args;
            ArgTypes = argTypes;
        }
    }
}
