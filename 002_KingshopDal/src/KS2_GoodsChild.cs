/*
 * Forwards combination-goods queries to Torvoza.Kingshop.NewDal.KS2_GoodsChild, creating a new
 * instance for each call. GetGoodsChild and GetMainBarCodeList log failures and rethrow, including
 * the SQL text carried by a SqlMsgException. IsGoodsChildValid forwards without any catch, so its
 * errors are not logged here.
 */
using System;
using System.Collections.Generic;
using System.Data;    //引用动态连接所需的类库;
using System.Data.Common;
using DatabaseExtend;
using CommonExtend;
using Torvoza.Kingshop.Commons;
using Kingshop.Entity;

namespace Kingshop.Dal
{
    /// <summary>
    /// 数据访问类:KS2_GoodsChild
    /// </summary>
	public class KS2_GoodsChild
    {
        #region Method

        #region 获取组合商品
        /// <summary>
        /// 根据主商品编码获取组合商品信息
        /// </summary>
        public DataTable GetGoodsChild(string mainBarCode)
        {
            try
            {
                // No state is kept between calls; each call works on a fresh NewDal instance.
                return new Torvoza.Kingshop.NewDal.KS2_GoodsChild().GetGoodsChild(mainBarCode);
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_GoodsChild(GetGoodsChild)", sqlEx, sqlEx.sql);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                // Other exceptions are logged without SQL text, because none is available.
                Log.SaveLog("KS2_GoodsChild(GetGoodsChild)", ex);
                throw ex;
            }
        }
        #endregion

        #region 获取所有组合商品主商品编码
        /// <summary>
        /// 获取所有组合商品主商品编码
        /// </summary>
        public List<string> GetMainBarCodeList()
        {
            try
            {
                // This follows the same pattern as GetGoodsChild; the list comes straight from the
                // NewDal call.
                return new Torvoza.Kingshop.NewDal.KS2_GoodsChild().GetMainBarCodeList();
            }
            catch (SqlMsgException sqlEx)
            {
                Log.SaveLog("KS2_GoodsChild(GetMainBarCodeList)", sqlEx, sqlEx.sql);
                throw sqlEx;
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_GoodsChild(GetMainBarCodeList)", ex);
                throw ex;
            }
        }
        #endregion

        #region 检查指定格式的表的记录是否都存在于ERPPra.dbo.Base_GoodsChild中
        /// <summary>
        /// 检查指定格式的表的记录是否都存在于ERPPra.dbo.Base_GoodsChild中
        /// </summary>
        public bool IsGoodsChildValid(DataTable dtGoodsChild)
        {
            // Without a try/catch here, exceptions reach the caller without being logged at this
            // level.
            Torvoza.Kingshop.NewDal.KS2_GoodsChild dal = new Torvoza.Kingshop.NewDal.KS2_GoodsChild();
            return dal.IsGoodsChildValid(dtGoodsChild);
        }
        #endregion

        #endregion  Method
    }
}
