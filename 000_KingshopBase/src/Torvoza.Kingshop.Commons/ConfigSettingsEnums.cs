namespace Torvoza.Kingshop.Commons
{
    public enum ConfigSettingsEnums
    {
        ToolDownloadSaveRefund,
        XHSRotationInterval,
        openSaveLogTool
    }
}
