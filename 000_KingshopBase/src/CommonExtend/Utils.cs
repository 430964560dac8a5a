using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Torvoza.Kingshop.Commons;

namespace CommonExtend
{
    public static class Utils
    {
        // The platforms (EPlatform members) that carry a CentralParameterAttribute, by platform ID.
        public static readonly Dictionary<int, CentralParameterAttribute> CentralParameterList = typeof(EPlatform).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.GetCustomAttribute<CentralParameterAttribute>() != null)
            .ToDictionary(f => Convert.ToInt32(f.GetValue(null)), f => f.GetCustomAttribute<CentralParameterAttribute>());

        // The platforms whose orders are never split for lack of stock: [KingshopAutoSyncService] NoSplitByPlatformID,
        // a comma separated list of platform IDs.
        public static readonly List<int> lstNoSplitByPlatformID = Common.GetSettingsValue("NoSplitByPlatformID")
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => ConvertService.ConvertToInt(s)).ToList();

        public static string Version
        {
            get { return (Assembly.GetEntryAssembly() ?? typeof(Utils).Assembly).GetName().Version.ToString(); }
        }

        public static string DateTimeNowString()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string NewGuid()
        {
            return Guid.NewGuid().ToString();
        }

        // The program's folder, ending with a separator.
        public static string GetBaseDirectory()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            return dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
        }

        // Reads key in [section] of the settings file appName.ini in the program's folder; "" when absent.
        public static string ReadFromPrivateProfile(string appName, string section, string key)
        {
            string file = GetBaseDirectory() + appName + ".ini";
            if (!File.Exists(file))
            {
                return string.Empty;
            }
            string current = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int index = line.IndexOf('=');
                if (index > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, index).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(index + 1).Trim();
                }
            }
            return string.Empty;
        }

        public static T GetEnumAttribute<T>(this Enum value) where T : Attribute
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field == null ? null : field.GetCustomAttribute<T>();
        }
    }
}
