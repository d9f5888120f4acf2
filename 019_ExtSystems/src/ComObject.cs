using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Plugin
{
    /// <summary>
    /// Late binding to an automation object: properties and methods are called by name. An object
    /// that implements IReflect (as a COM object's runtime wrapper does) answers the names itself;
    /// any other object is reached through its type. Names are matched without regard to case.
    /// </summary>
    public class ComObject : IDisposable
    {
        static Dictionary<string, Type> progIdTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase;

        public dynamic Value { get; set; }

        public ComObject()
        {
        }

        /// <summary>
        /// Creates the object that the ProgId names.
        /// </summary>
        public ComObject(string progId)
        {
            Value = Activator.CreateInstance(GetTypeFromProgID(progId));
        }

        ComObject(object value)
        {
            Value = value;
        }

        /// <summary>
        /// A property; with arguments, a method (or an indexed property) whose result is taken.
        /// </summary>
        public ComObject get(string name, params object[] args)
        {
            if (args != null && args.Length > 0)
                return invoke(name, args);
            return new ComObject(Call(name, BindingFlags.GetProperty | BindingFlags.GetField, args));
        }

        public ComObject invoke(string name, params object[] args)
        {
            return new ComObject(Call(name, BindingFlags.InvokeMethod, args));
        }

        public void set(string name, params object[] args)
        {
            Call(name, BindingFlags.SetProperty | BindingFlags.SetField, args);
        }

        object Call(string name, BindingFlags kind, object[] args)
        {
            object target = Value;
            IReflect reflect = target as IReflect ?? target.GetType();
            return reflect.InvokeMember(name, Flags | kind, null, target, args ?? new object[0], null, null, null);
        }

        public void Dispose()
        {
            if (Value != null && Marshal.IsComObject(Value))
                Marshal.ReleaseComObject(Value);
        }

        /// <summary>
        /// The type registered for the ProgId. Mono has no COM activation: there the class is a .NET
        /// class that carries [ProgId(progId)], in an assembly of the program's folder or of the
        /// plug-in's folder.
        /// </summary>
        static Type GetTypeFromProgID(string progId)
        {
            try
            {
                Type type = Type.GetTypeFromProgID(progId, true);
                if (type != null)
                    return type;
            }
            catch (NotImplementedException)
            {
            }
            lock (progIdTypes)
            {
                if (!progIdTypes.ContainsKey(progId))
                    progIdTypes[progId] = FindProgIdType(progId);
                return progIdTypes[progId];
            }
        }

        static Type FindProgIdType(string progId)
        {
            AppDomain domain = AppDomain.CurrentDomain;
            foreach (string dir in new string[] { domain.RelativeSearchPath, Path.GetDirectoryName(typeof(ComObject).Assembly.Location), domain.BaseDirectory })
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    continue;
                foreach (string file in Directory.GetFiles(dir, "*.dll"))
                {
                    try
                    {
                        foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
                        {
                            foreach (ProgIdAttribute attr in type.GetCustomAttributes(typeof(ProgIdAttribute), false))
                            {
                                if (string.Equals(attr.Value, progId, StringComparison.OrdinalIgnoreCase))
                                    return type;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            throw new COMException(string.Format("Класс не зарегистрирован ({0}).", progId), unchecked((int)0x80040154));
        }
    }
}
