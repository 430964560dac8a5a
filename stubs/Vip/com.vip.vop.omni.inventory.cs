// Stand-in for the VIP open platform SDK (com.vip.vop.omni.inventory, not served by any registry): only the members this project calls.
using System.Collections.Generic;

namespace com.vip.vop.omni.inventory
{
    public class InventoryUpdateRequest
    {
        private int? vendor_id;
        private int? cooperation_no;
        private string barcode;
        private int? quantity;
        private List<string> area_codes;
        private string batch_no;

        public void SetVendor_id(int? value) => vendor_id = value;
        public void SetCooperation_no(int? value) => cooperation_no = value;
        public void SetBarcode(string value) => barcode = value;
        public void SetQuantity(int? value) => quantity = value;
        public void SetArea_codes(List<string> value) => area_codes = value;
        public void SetBatch_no(string value) => batch_no = value;
    }
}
