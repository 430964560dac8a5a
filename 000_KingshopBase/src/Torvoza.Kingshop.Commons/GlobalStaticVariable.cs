using System.Collections.Generic;

namespace Torvoza.Kingshop.Commons
{
    public static class GlobalStaticVariable
    {
        // Key and IV of Common.Encode/Decode: [KingshopAutoSyncService] SetKEY and SetVI in KingshopAutoSync.ini.
        public static readonly string SetKEY = Common.GetSettingsValue("SetKEY");
        public static readonly string SetVI = Common.GetSettingsValue("SetVI");

        // Display text of VIP JIT order label codes; a code without an entry is shown as it is.
        public static readonly Dictionary<string, string> VipJitOrderLabel = new Dictionary<string, string>();
    }
}
