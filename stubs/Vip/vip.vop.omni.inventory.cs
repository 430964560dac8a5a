// Stand-in for the VIP open platform SDK (vip.vop.omni.inventory, not served by any registry): only the members this project calls.
using Osp.Sdk.Api;
using com.vip.vop.omni.inventory;

namespace vip.vop.omni.inventory
{
    public class OmniInventoryServiceHelper
    {
        public class OmniInventoryServiceClient : OspServiceClient
        {
            public void updateStoreInventory(InventoryUpdateRequest request)
            {
                Invoke<object>(new { request });
            }
        }
    }
}
