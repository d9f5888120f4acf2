// Stand-in for 1C:Enterprise's automation objects, written for this project: the base of every object
// of the stand-in. Late binding reaches it through IReflect, as it reaches a COM object through
// IDispatch; names match without regard to case and in either of 1C's languages.
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace V8
{
    public abstract class Automation : IReflect
    {
        protected static bool Is(string name, params string[] names)
        {
            foreach (string n in names)
                if (string.Equals(name, n, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        protected virtual object GetProperty(string name)
        {
            throw new COMException(string.Format("Поле объекта не обнаружено ({0})", name));
        }

        protected virtual void SetProperty(string name, object value)
        {
            throw new COMException(string.Format("Поле объекта не обнаружено ({0})", name));
        }

        protected virtual object CallMethod(string name, object[] args)
        {
            throw new COMException(string.Format("Метод объекта не обнаружен ({0})", name));
        }

        protected static object Arg(object[] args, int index)
        {
            return args != null && args.Length > index ? args[index] : null;
        }

        /// <summary>
        /// As through IDispatch, an error of the object reaches the caller inside a
        /// TargetInvocationException.
        /// </summary>
        object IReflect.InvokeMember(string name, BindingFlags invokeAttr, Binder binder, object target, object[] args,
            ParameterModifier[] modifiers, CultureInfo culture, string[] namedParameters)
        {
            try
            {
                if ((invokeAttr & (BindingFlags.SetProperty | BindingFlags.SetField)) != 0)
                {
                    SetProperty(name, Arg(args, 0));
                    return null;
                }
                if ((invokeAttr & BindingFlags.InvokeMethod) != 0)
                    return CallMethod(name, args ?? new object[0]);
                return GetProperty(name);
            }
            catch (TargetInvocationException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new TargetInvocationException(e);
            }
        }

        Type IReflect.UnderlyingSystemType { get { return GetType(); } }
        FieldInfo IReflect.GetField(string name, BindingFlags bindingAttr) { return null; }
        FieldInfo[] IReflect.GetFields(BindingFlags bindingAttr) { return new FieldInfo[0]; }
        MemberInfo[] IReflect.GetMember(string name, BindingFlags bindingAttr) { return new MemberInfo[0]; }
        MemberInfo[] IReflect.GetMembers(BindingFlags bindingAttr) { return new MemberInfo[0]; }
        MethodInfo IReflect.GetMethod(string name, BindingFlags bindingAttr) { return null; }
        MethodInfo IReflect.GetMethod(string name, BindingFlags bindingAttr, Binder binder, Type[] types, ParameterModifier[] modifiers) { return null; }
        MethodInfo[] IReflect.GetMethods(BindingFlags bindingAttr) { return new MethodInfo[0]; }
        PropertyInfo[] IReflect.GetProperties(BindingFlags bindingAttr) { return new PropertyInfo[0]; }
        PropertyInfo IReflect.GetProperty(string name, BindingFlags bindingAttr) { return null; }
        PropertyInfo IReflect.GetProperty(string name, BindingFlags bindingAttr, Binder binder, Type returnType, Type[] types, ParameterModifier[] modifiers) { return null; }
    }
}
