using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PluginManager
{
    // Finds customer enhancements: classes in the assemblies (*.dll) of PluginPath.
    public class PluginManager
    {
        public string PluginPath { get; set; }

        // A new instance of the first class that implements the interface with this name; null when none does.
        public object GetPluginFunction(string interfaceName)
        {
            string path = PluginPath.Replace('\\', Path.DirectorySeparatorChar);
            if (!Directory.Exists(path))
            {
                return null;
            }
            foreach (string file in Directory.GetFiles(path, "*.dll"))
            {
                Type type = Assembly.LoadFrom(file).GetExportedTypes()
                    .FirstOrDefault(t => t.IsClass && !t.IsAbstract && t.GetInterfaces().Any(i => i.Name == interfaceName));
                if (type != null)
                {
                    return Activator.CreateInstance(type);
                }
            }
            return null;
        }
    }
}
