using System.Reflection;

namespace Kingshop.Api
{
    // The Dal's Tool (tables, data, API call count) seen from the Api, with the Api's own helpers.
    public partial class Tool : Kingshop.Dal.Tool
    {
        public static bool CreatePluginInstance(string typeName, string methodName, out object instance, out MethodInfo method)
        {
            instance = null;
            method = null;
            return Kingshop.Dal.BusinessCommon.CreatePluginInstance(typeName, methodName, ref instance, ref method);
        }
    }
}
