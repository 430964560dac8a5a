// Stand-in for the VIP open platform SDK (vipapis.common, not served by any registry): only the members this project calls.

namespace vipapis.common
{
    public enum Warehouse
    {
    }
}
