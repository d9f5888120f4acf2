/*
 * Keeps a process-wide registry that maps object ids to MethodCaller wrappers and records which
 * owner registered each id, so other code can look an object up by id, test for it, and drop all
 * of one owner's objects in a single call. Access goes through the lazily created Instance. Every
 * method that touches the id map locks its SyncRoot, and methods that also touch _Owners take that
 * lock first and _Owners second, an order new code should keep to avoid deadlock. An object must
 * be registered before it is looked up, because GetMethodCaller throws for an unknown id.
 */
using System.Collections.Generic;

using Lib;

using Plugin;
using Exception = System.Exception;

namespace Launcher.Core
{
    public sealed class GlobalScopeOfVariables
    {
        /// <summary>
        /// Created on the first read of Instance and then shared; padlock serializes that creation.
        /// </summary>
        private static GlobalScopeOfVariables instance = null;
        private static readonly object padlock = new object();

        /// <summary>
        /// Maps objectID to its wrapper. Each id appears once, because SetMethodCaller ignores a
        /// repeated id.
        /// </summary>
        private Dictionary<string, MethodCaller> _Enviroments;
        /// <summary>
        /// Owner id to the object ids it registered; read only by RemoveAllReleasedByOwner to find
        /// what to dispose and drop.
        /// </summary>
        private Dictionary<string, List<string>> _Owners;

        //---------------------------------------------------------------------
        public GlobalScopeOfVariables()
        {
            _Enviroments = new Dictionary<string, MethodCaller>();
            _Owners = new Dictionary<string, List<string>>();
        }

        //---------------------------------------------------------------------
        public static GlobalScopeOfVariables Instance
        {
            get
            {
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new GlobalScopeOfVariables();
                    }

                    return instance;
                }
            }
        }

        //---------------------------------------------------------------------
        public MethodCaller GetMethodCaller(string objId)
        {
            // Callers must pass a non-null id: TryGetValue throws ArgumentNullException on null,
            // and unlike ContainsMethodCaller this method has no guard.
            lock (((System.Collections.ICollection)_Enviroments).SyncRoot)
            {
                if (_Enviroments.TryGetValue(objId, out MethodCaller resObj))
                {
                    return resObj;
                }

                throw new PluginException(
                    "Обращение к несуществующему объекту c id = " +
                    objId,
                    ""
                );
            }
        }

        //---------------------------------------------------------------------
        public void SetMethodCaller(
            ISBISObject obj,
            string ownerId = ""
        )
        {
            lock (((System.Collections.ICollection)_Enviroments).SyncRoot)
            {
                // A repeated objectID is ignored entirely: the first wrapper stays and the new
                // ownerId is not recorded.
                bool containsKey = _Enviroments.ContainsKey(obj.objectID);
                if (!containsKey)
                {
                    var methodCaller = new MethodCaller(obj);
                    _Enviroments.Add(obj.objectID, methodCaller);

                    // A null or empty ownerId registers the object with no owner, so only
                    // RemoveAll can drop it.
                    if (!string.IsNullOrEmpty(ownerId))
                    {
                        lock (_Owners)
                        {
                            if (!_Owners.ContainsKey(ownerId))
                            {
                                _Owners.Add(ownerId, new List<string>());
                            }

                            _Owners[ownerId].Add(obj.objectID);
                        }
                    }
                }
            }
        }

        //---------------------------------------------------------------------
        public bool ContainsMethodCaller(string objId)
        {
            if (objId == null)
            {
                return false;
            }

            lock (((System.Collections.ICollection)_Enviroments).SyncRoot)
            {
                return _Enviroments.ContainsKey(objId);
            }
        }

        /// <summary>
        /// Удаление всех объектов, зарегистрированных владельцем.
        /// </summary>
        /// <param name="ownerId"></param>
        public void RemoveAllReleasedByOwner(string ownerId)
        {
            if (string.IsNullOrEmpty(ownerId))
            {
                return;
            }

            // Locks are taken in the same order as SetMethodCaller. The inner re-lock of the same
            // SyncRoot is allowed because Monitor locks are re-entrant.
            lock (((System.Collections.ICollection)_Enviroments).SyncRoot)
            lock (_Owners)
            {
                if (!_Owners.ContainsKey(ownerId))
                {
                    return;
                }

                lock (((System.Collections.ICollection)_Enviroments).SyncRoot)
                {
                    foreach (var objId in _Owners[ownerId])
                    {
                        // An id may already be gone, for example after RemoveAll, so ids not found
                        // are skipped.
                        if (_Enviroments.ContainsKey(objId))
                        {
                            var obj = _Enviroments[objId].obj;
                            // Disposal happens before removal, while the object can still be
                            // reached through the map.
                            if (obj is System.IDisposable)
                            {
                                ((System.IDisposable)obj).Dispose();
                            }

                            _Enviroments.Remove(objId);
                        }
                    }
                }

                _Owners.Remove(ownerId);
            }
        }

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        public void RemoveAll()
        {
            // Drops every registration without disposing the objects and leaves _Owners as it is.
            // Owner lists then name ids that RemoveAllReleasedByOwner will skip.
            lock (((System.Collections.ICollection)_Enviroments).SyncRoot)
            {
                _Enviroments.Clear();
            }
        }
    }
}
