using System;
using System.Reflection;

namespace Kingshop.Dal
{
    public class BusinessCommon
    {
        // Finds an optional customer plugin: the type named "Namespace.Class,Assembly" (from the program's folder)
        // and its public method methodName. False, with nothing set, when either is missing.
        public static bool CreatePluginInstance(string typeName, string methodName, ref object instance, ref MethodInfo method)
        {
            Type type = Type.GetType(typeName, false);
            MethodInfo found = type == null ? null : type.GetMethod(methodName);
            if (found == null)
            {
                return false;
            }
            instance = found.IsStatic ? null : Activator.CreateInstance(type);
            method = found;
            return true;
        }
    }
}
