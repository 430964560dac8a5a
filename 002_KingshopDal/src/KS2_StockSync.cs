/*
 * Gets stock records for a supplier and a table of barcodes by picking one named table out of the
 * result set that GetKSStockEx builds.
 */
using DatabaseExtend;
using Kingshop.Dal.Interface;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data;
using System.Data.Common;
namespace Kingshop.Dal
{
	/// <summary>
	/// 　　物流平台库存管理接口，提供库存的更改日志等操作
	/// </summary>
	public partial class KS2_StockSync
	{

        /// <summary>
        /// 获取库存信息
        /// </summary>
        /// <param name="ksCustomer_ID">供应商ID</param>
        /// <param name="dtBarCode">商品条码表</param>
        /// <returns>库存信息</returns>
        public DataTable GetKSStock(string ksCustomer_ID, DataTable dtBarCode)
        {
            // Only the table named KS2_Stock is returned and any other tables in the result are
            // dropped; if no table has that name, the indexer returns null.
            return GetKSStockEx(ksCustomer_ID, dtBarCode).Tables["KS2_Stock"];
        }
	}
}
