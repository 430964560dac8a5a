namespace Kingshop.Api.JuMei
{
    /// <summary>
    /// 仓信息
    /// </summary>
    public class WarehouseInfo
    {
        /// <summary>
        /// 仓库ID
        /// </summary>
        public string shipping_system_id { get; set; }
        /// <summary>
        /// 仓库名称
        /// </summary>
        public string shipping_system_name { get; set; }
    }
}
