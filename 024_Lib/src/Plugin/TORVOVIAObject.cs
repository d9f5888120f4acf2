/*
 * Data classes that name which object or socket owns a request and how a request is described.
 * RequestInfo wraps an OwnerInfo with a query id, and both are marked serializable.
 */
using System;
using Lib;
using System.Security.Permissions;

namespace Plugin
{
    [Serializable()]
    public class OwnerInfo
    {
        /// <summary> 
        /// Id запрашиваемого плагином объекта. 
        /// </summary>
        public string OwnerID;
        public ExtensionOwnerType Type;

        /// <summary>
        /// The parameterless constructor leaves OwnerID null and Type at its default value.
        /// </summary>
        public OwnerInfo()
        { }

        public OwnerInfo(string objectOrSocketId, ExtensionOwnerType ownerType)
        {
            OwnerID = objectOrSocketId;
            Type = ownerType;
        }
    }

    [Serializable()]
    public class RequestInfo
    {
        /// <summary> 
        /// Id запроса. Плагин может подписываться и посылать сообщения с этим id. 
        /// </summary>
        public string QueryID;
        public OwnerInfo OwnerInfo;
        

        public RequestInfo()
        { }

        /// <summary>
        /// Builds a new OwnerInfo from the owner id and type.
        /// </summary>
        public RequestInfo(string objectOrSocketId, string queryId, ExtensionOwnerType ownerType)
        {
            QueryID = queryId;
            OwnerInfo = new OwnerInfo(objectOrSocketId, ownerType);
        }

        /// <summary>
        /// Keeps the given OwnerInfo instance itself rather than a copy, and QueryID defaults to an
        /// empty string.
        /// </summary>
        public RequestInfo(OwnerInfo ownerInfo, string queryId = "")
        {
            QueryID = queryId;
            OwnerInfo = ownerInfo;
        }
    }

    /// <summary>
    /// Not marked serializable, unlike the two classes above. Only objectID starts as an empty
    /// string; all other fields start null.
    /// </summary>
    public class RequestSchema
    {
        public String method;
        public String type;
        public String queryID;
        public String objectID = "";

        public object[] Params;
        public object[] ParamsType;
    }    
}
