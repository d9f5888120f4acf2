/*
 * Resolves objects by type from two maps. _typesDict links a service type to an implementation
 * type, or to null when the type builds itself, and _instancesDict holds single shared instances.
 * Every lookup checks _instancesDict first; otherwise Activator creates a new object on each call,
 * using a public parameterless constructor when one exists and else resolving a constructor's
 * parameters from the container in turn. Registering an instance removes any type mapping under
 * the same key, but registering a type leaves an existing instance in place, so the instance still
 * wins. Neither map is locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NormeVio.UI
{
    public class TrivialIOCContainer
    {
        #region Members

        /// <summary>
        /// Словарь типов
        /// </summary>
        private Dictionary<Object, Object> _typesDict = new Dictionary<object, object>();

        /// <summary>
        /// Словарь созданных экземпляров
        /// </summary>
        private Dictionary<Object, Object> _instancesDict = new Dictionary<object, object>();

        #endregion Members

        #region Public methods

        /// <summary>
        /// Регистрация типа по TService и TIplementation
        /// </summary>
        public void Register<TService, TImplementation>() where TImplementation : TService
        {
            // The key is the exact service type; registering it again replaces the implementation.
            if (!_typesDict.ContainsKey(typeof(TService)))
                _typesDict.Add(typeof(TService), typeof(TImplementation));
            else
                _typesDict[typeof(TService)] = typeof(TImplementation);
        }

        public void Register<TService>()
        {
            // A null value means TService itself is constructed.
            if (!_typesDict.ContainsKey(typeof(TService)))
                _typesDict.Add(typeof(TService), null);
            else
                _typesDict[typeof(TService)] = null; 
        }

        /// <summary>
        /// Создание экземпляра
        /// </summary>
        public TService GetInstance<TService>()
        {
            // A type present in neither map throws before any construction is attempted.
            if (!_typesDict.ContainsKey(typeof(TService)) && !_instancesDict.ContainsKey(typeof(TService)))
                throw new Exception("Указанный тип не зарегистрирован в коллекции, создать экземпляр по переданному типу невозможно.");

            // Created objects are not stored, so without a registered instance each call returns a
            // new object.
            if (_instancesDict.ContainsKey(typeof(TService)))
                return (TService)_instancesDict[typeof(TService)];

            // Автоматическое формирование конструктора при создании 
            // Создание экземпляра
            if (_typesDict[typeof(TService)] == null)
            {
                // GetConstructor(Type.EmptyTypes) finds only a public parameterless constructor;
                // without one, the parameters are resolved from the container.
                if (typeof(TService).GetConstructor(Type.EmptyTypes) != null)
                {
                    return (TService)Activator.CreateInstance(typeof(TService));
                }
                else
                {
                    return (TService)Activator.CreateInstance(typeof(TService), GetConstuctorParametersForType(typeof(TService)));
                }
            }
            else
            {
                if (((Type)_typesDict[typeof(TService)]).GetConstructor(Type.EmptyTypes) != null)
                {
                    return (TService)Activator.CreateInstance((Type)_typesDict[typeof(TService)]);
                }
                else
                {
                    return (TService)Activator.CreateInstance((Type)_typesDict[typeof(TService)], GetConstuctorParametersForType((Type)_typesDict[typeof(TService)]));
                }
            }
        }


        /// <summary>
        /// Public constructors are tried in the order reflection returns them, and the first one
        /// whose every parameter type is registered is used. If none qualifies, an exception is
        /// thrown.
        /// </summary>
        private object[] GetConstuctorParametersForType(Type type)
        {
            ConstructorInfo[] nextInfoArray = type.GetConstructors();

            object[] parameters = null;

            foreach (ConstructorInfo nextInfo in nextInfoArray)
            {
                parameters = CreateConstructorParameters(nextInfo);
                if (parameters != null)
                {
                    break;
                }
            }

            if (parameters == null)
            {
                throw new Exception("Не удалось создать объект, т.к. не получилось сконструировать все параметры его конструктора");
            }

            return parameters;
        }

        
        private object[] CreateConstructorParameters(ConstructorInfo nextInfo)
        {
            ParameterInfo[] parameterInfoArray = nextInfo.GetParameters();
            List<Object> constructorParameters = new List<object>();

            foreach (ParameterInfo nextParameterInfo in parameterInfoArray)
            {
                
                // Parameter types are matched by exact type key, so a parameter typed as a
                // concrete class is not satisfied by a registration under its interface.
                if (!CanGetInstance(nextParameterInfo.ParameterType))
                {
                    return null;
                }
                else
                {
                    // Each argument goes through GetInstance(Type) and follows the same rules,
                    // returning a shared instance or building a new object whose own constructor
                    // is resolved in turn.
                    constructorParameters.Add(GetInstance(nextParameterInfo.ParameterType));
                }
            }
            
            return constructorParameters.ToArray();
        }

        /// <summary>
        /// Non-generic form of the parameterless GetInstance, used to resolve constructor
        /// parameters.
        /// </summary>
        public Object GetInstance(Type type)
        {
            if (!_typesDict.ContainsKey(type) && !_instancesDict.ContainsKey(type))
                throw new Exception("Указанный тип не зарегистрирован в коллекции, создать экземпляр по переданному типу невозможно.");

            if (_instancesDict.ContainsKey(type))
                return _instancesDict[type];

            // Автоматическое формирование конструктора при создании 
            if (_typesDict[type] == null)
            {
                if (type.GetConstructor(Type.EmptyTypes) != null)
                    return Activator.CreateInstance(type);
                else
                    return Activator.CreateInstance(type, GetConstuctorParametersForType(type));
            }
            else
            {
                if (((Type)_typesDict[type]).GetConstructor(Type.EmptyTypes) != null)
                    return Activator.CreateInstance((Type)_typesDict[type]);
                else
                    return Activator.CreateInstance((Type)_typesDict[type], GetConstuctorParametersForType((Type)_typesDict[type]));
            }
        }

        /// <summary>
        /// Arguments go straight to Activator.CreateInstance, which picks the constructor that
        /// matches them; when an instance is stored, it is returned and the arguments are ignored.
        /// </summary>
        public TService GetInstance<TService>(params object[] args)
        {
            if (!_typesDict.ContainsKey(typeof(TService)) && !_instancesDict.ContainsKey(typeof(TService)))
                throw new Exception("Указанный тип не зарегистрирован в коллекции, создать экземпляр по переданному типу невозможно.");

            if (_instancesDict.ContainsKey(typeof(TService)))
                return (TService)_instancesDict[typeof(TService)];

            // Проверка для проброса аргументов в конструктор
            if (_typesDict[typeof(TService)] == null)
                return (TService)Activator.CreateInstance(typeof(TService), args);
            else
                return (TService)Activator.CreateInstance((Type)_typesDict[typeof(TService)], args);
        }

        /// <summary>
        /// Проверяет, может ли быть получен экземпляр указанного типа
        /// </summary>
        public bool CanGetInstance(Type type)
        {
            // True means only that a key exists, not that construction will succeed.
            return _typesDict.ContainsKey(type) || _instancesDict.ContainsKey(type);
        }

        /// <summary>
        /// Регистрация типа как одиночки, когда создается единственный экземпляр, который используется для всех запросов создания
        /// </summary>
        public void RegisterInstance<TService>(TService instance)
        {
            // The key is the compile-time TService, not the runtime type of the instance:
            // RegisterInstance<IFoo>(foo) is found when asking for IFoo but not when asking for
            // the concrete class.
            if (!_instancesDict.ContainsKey(typeof(TService)))
                _instancesDict.Add(typeof(TService),instance);
            else
                _instancesDict[typeof(TService)] = instance;

            // новый синглетон, записанный вместо старого, надо удалить из словаря типов
            if(_typesDict.ContainsKey(typeof(TService)))
                _typesDict.Remove(typeof(TService));
        }
        #endregion Public methods
    }
}
