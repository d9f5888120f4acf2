/*
 * Wraps one object and invokes its public methods by name with JSON-encoded arguments. StartMethod
 * turns optional type descriptors into a Type array to pick an overload, and _GetMethod falls back
 * to a name-only lookup. _GetArguments then converts each JSON value to the chosen method's
 * parameter type, replacing object references with the instances registered in
 * GlobalScopeOfVariables. _InvokeMethod applies BringToTopAttribute and makes the call.
 * Object-reference arguments therefore work only after the referenced ids have been registered
 * with SetMethodCaller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

using Json;

using Lib;

using Plugin;

namespace Launcher.Core
{
    public class MethodCaller
    {
        /// <summary>
        /// Shape of each parametersType entry. StartMethod reads csName and passes it to
        /// Type.GetType, which needs a namespace-qualified name, plus an assembly name for types
        /// outside mscorlib and the calling assembly.
        /// </summary>
        private class ParamType
        {
            public string jsName = string.Empty;
            public string csName = string.Empty;
            public bool hasDefaultValue;
        }

        /// <summary>
        /// The instance that every lookup and invocation targets; GlobalScopeOfVariables also hands
        /// it back when resolving object references.
        /// </summary>
        public object obj;

        //---------------------------------------------------------------------
        public MethodCaller(
            object obj
        )
        {
            this.obj = obj;
        }

        //-------------------------------------------------------------
        public object StartMethod(
            string name,
            object[] parameters = null,
            object[] parametersType = null
        )
        {
            // получим типы входных параметров, по ним вычислим нужную нам перегрузку
            Type[] types = null;
            // The raw values are kept for _GetArguments, which converts them against the chosen
            // method's parameters, not against types.
            object[] _parameters = parameters;
            // Without descriptors, types stays null and _GetMethod looks the method up by name
            // alone. parametersType[i] is paired with parameters[i], so parameters must be at
            // least as long.
            if (parametersType != null)
            {
                types = new Type[parametersType.Length];
                for (var i = 0; i < parametersType.Length; i++)
                {
                    var pt = Json.JsonConvert.Deserialize<ParamType>((IJsonType)parametersType[i]);
                    // An unknown name yields a null csType, which matches neither branch below and
                    // ends in the else branch as a null entry.
                    Type csType = Type.GetType(pt.csName);

                    // Overload resolution uses the runtime type of the registered object, not the
                    // declared TORVOVIAObject. An empty id or a null object leaves types[i] null.
                    // An unknown id throws from GetMethodCaller.
                    if (csType == typeof(TORVOVIAObject))
                    {
                        // Нам пришла в параметрах ссылка на объект. Важен именно тип объекта
                        string id = ((ISBISObject)Json.JsonConvert.Deserialize<TORVOVIAObject>((IJsonType)parameters[i])).objectID;
                        if (!string.IsNullOrEmpty(id))
                        {
                            object methodCaller = GlobalScopeOfVariables.Instance.GetMethodCaller(id).obj;
                            if (methodCaller != null)
                            {
                                types[i] = methodCaller.GetType();
                            }
                        }
                    }
                    else if (typeof(IEnumerable<TORVOVIAObject>).IsAssignableFrom(csType))
                    {
                        // Only the first element sets the element type. For example, three
                        // references whose first resolves to type Foo give Foo[] for an array
                        // descriptor.
                        TORVOVIAObject[] torvoviaObjects = Json.JsonConvert.Deserialize<TORVOVIAObject[]>((IJsonType)parameters[i]);
                        if (torvoviaObjects != null && torvoviaObjects.Length > 0 && !string.IsNullOrEmpty(((ISBISObject)torvoviaObjects[0]).objectID))
                        {
                            var item = GlobalScopeOfVariables.Instance.GetMethodCaller(((ISBISObject)torvoviaObjects[0]).objectID).obj;
                            if (item != null)
                            {
                                var itemType = item.GetType();
                                if (csType.IsArray)
                                {
                                    types[i] = itemType.MakeArrayType();
                                }
                                else if (csType.IsGenericType)
                                {
                                    // Rebuilds the open definition by name. For example,
                                    // List<TORVOVIAObject> has Name "List`1", so
                                    // "System.Collections.Generic.List`1" becomes List<registered
                                    // type>. Without an assembly name, Type.GetType only finds
                                    // mscorlib or calling-assembly types; otherwise types[i] stays
                                    // null.
                                    Type generic = Type.GetType(csType.Namespace + "." + csType.Name);
                                    if (generic != null && generic.IsGenericTypeDefinition)
                                    {
                                        types[i] = generic.MakeGenericType(itemType);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        types[i] = csType;
                    }
                }
            }
            // types may hold null entries. These make the typed lookup throw, so _GetMethod falls
            // back to the name alone.
            MethodInfo method = _GetMethod(name, types);
            if (method == null)
            {
                throw new TorvoviaException(
                    $"Обращение к несуществующему методу {name} класса {obj.GetType().Name}",
                    "METHOD_NOT_FOUND"
                );
            }

            object[] args = null;
            _GetArguments(method, _parameters, out args);
            return _InvokeMethod(name, method, args);
        }

        //---------------------------------------------------------------------
        public object _InvokeMethod(
            string name,
            MethodInfo method,
            object[] args = null
        )
        {
            // The method is public, so callers can reach it with a null method directly, not only
            // through StartMethod.
            if (method == null)
            {
                throw new TorvoviaException(
                    $"Обращение к несуществующему методу {name} класса {obj.GetType().Name}",
                    "METHOD_NOT_FOUND"
                );
            }

            // The attribute is applied before the call, so its effect happens even if the method
            // throws.
            _BringToTopAttribute(method);

            object returnValue = null;

            try
            {
                Log.WriteDebug("StartMethod " + name);
                returnValue = method.Invoke(obj, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the method's own exception with its stack trace kept, so callers see
                // that exception and not the reflection wrapper.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }

            return returnValue;
        }

        //-----------------------------------------
        private MethodInfo _GetMethod(
            string name,
            Type[] types = null
        )
        {
            MethodInfo method = null;
            // With no types, GetMethod(name) returns null when nothing matches and throws
            // AmbiguousMatchException when several overloads share the name.
            if (types == null)
            {
                method = obj.GetType().GetMethod(name);
            }
            else
            {
                // Any exception from the typed lookup, such as ArgumentNullException for a null
                // entry in types, falls back to the name-only lookup, which ignores parameter
                // types. That lookup's own AmbiguousMatchException is not caught here.
                try
                {
                    method = obj.GetType().GetMethod(name, types);
                }
                catch (Exception)
                {
                    method = obj.GetType().GetMethod(name);
                }
            }

            return method;
        }

        //---------------------------------------------------------------------
        private void _GetArguments(
            MethodInfo method,
            object[] parameters,
            out object[] args
        )
        {
            // Walks the chosen method's declared parameters. Supplied values beyond their count
            // are ignored.
            ParameterInfo[] par = method.GetParameters();
            args = new object[par.Length];

            for (var i = 0; i < par.Length; i++)
            {
                if (parameters != null && i < parameters.Length)
                {
                    // A reference parameter receives the registered instance. An empty id leaves
                    // args[i] null, and an unknown id throws from GetMethodCaller.
                    if (typeof(ISBISObject).IsAssignableFrom(par[i].ParameterType))
                    {
                        string id = ((ISBISObject)Json.JsonConvert.Deserialize<TORVOVIAObject>((IJsonType)parameters[i])).objectID;
                        if (!string.IsNullOrEmpty(id))
                        {
                            args[i] = GlobalScopeOfVariables.Instance.GetMethodCaller(id).obj;
                        }
                    }
                    else if (typeof(IEnumerable<ISBISObject>).IsAssignableFrom(par[i].ParameterType))
                    {
                        // Если можно завести в массиве, значит, IEnumerable<ISBISObject>, поэтому создавать его буду тут
                        TORVOVIAObject[] jsonArray = JsonConvert.Deserialize<TORVOVIAObject[]>((IJsonType)parameters[i]);
                        // For example, ids "a", "", "b" give a three-slot array with null in the
                        // middle, but the list branch below gives two items because it skips empty
                        // ids.
                        if (par[i].ParameterType.IsArray)
                        {
                            // Создаем массив
                            Array array = (Array)(Activator.CreateInstance(par[i].ParameterType, jsonArray.Length));
                            for (var j = 0; j < jsonArray.Length; j++)
                            {
                                if (!string.IsNullOrEmpty(((ISBISObject)jsonArray[j]).objectID))
                                {
                                    array.SetValue(GlobalScopeOfVariables.Instance.GetMethodCaller(((ISBISObject)jsonArray[j]).objectID).obj, j);
                                }
                            }
                            args[i] = array;
                        }
                        else if (par[i].ParameterType.IsGenericType)
                        {
                            // Создаем лист
                            IList list = (IList)(Activator.CreateInstance(par[i].ParameterType));
                            foreach (TORVOVIAObject jsonObj in jsonArray)
                            {
                                if (!string.IsNullOrEmpty(((ISBISObject)jsonObj).objectID))
                                {
                                    list.Add(GlobalScopeOfVariables.Instance.GetMethodCaller(((ISBISObject)jsonObj).objectID).obj);
                                }
                            }

                            args[i] = list;
                        }
                    }
                    else
                    {
                        args[i] = Json.JsonConvert.Deserialize(
                            par[i].ParameterType,
                            (IJsonType)parameters[i]
                        );
                    }
                }
                else
                {
                    // ParameterInfo.DefaultValue is DBNull.Value when the parameter declares no
                    // default, so a missing required argument throws here.
                    if (!DBNull.Value.Equals(par[i].DefaultValue))
                    {
                        args[i] = par[i].DefaultValue;
                    }
                    else
                    {
                        throw new ArgumentException(
                            "Недостаточно предоставляемых аргументов"
                        );
                    }
                }
            }
        }

        private void _BringToTopAttribute(
            MethodInfo method
        )
        {
            // With inherit set to true, the attribute is also found on an overridden base method.
            // Only the first instance's Duration is used.
            object[] atr = method.GetCustomAttributes(
                typeof (BringToTopAttribute),
                true
            );
            if (atr.Length > 0)
            {
                var attr = (BringToTopAttribute)atr[0];
                Helpers.BringToTop(attr.Duration);
            }
        }
    }
}
