/*
 * Loads the order-status catalogue for one platform. The two list methods join a base status table
 * to its per-platform mapping table and build one entity per joined row through the entity's
 * IDataReader constructor. SelectByPlatformID returns the same kind of data from the
 * vKS2_OrderStatus view as a named DataSet. Each call opens its own connection, and on failure
 * logs the SQL text with the exception and rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using DatabaseExtend;
using CommonExtend;
using Kingshop.Entity;

namespace Kingshop.Dal
{
    public class KS2_OrderStatus
    {
        #region 获取所有的平台状态
        /// <summary>
        /// 获取所有的平台状态
        /// </summary>
        public List<KS2_OrderStatusEx> GetKS2_OrderStatus(int platformID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            // The list is created before the try and returned after it, so no matches give an
            // empty list, never null.
            List<KS2_OrderStatusEx> orderStatus = new List<KS2_OrderStatusEx>();

            try
            {
                DbConnection conn = null;
                using (conn = db.CreateConnection())
                {
                    conn.Open();

                    #region SQL
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.ID");
                    sb.AppendLine("    , A.Status");
                    sb.AppendLine("    , B.PlatformID");
                    sb.AppendLine("    , B.MappingID");
                    sb.AppendLine("    , B.MappingData");
                    sb.AppendLine(" FROM KS2_OrderStatus A ");
                    // The inner join drops statuses that have no mapping for the platform. A
                    // status with several mapping rows for it yields one model per mapping row.
                    sb.AppendLine(" INNER JOIN KS2_OrderStatusAdd B ON A.ID = B.StatusID");
                    sb.AppendLine(" WHERE B.PlatformID = @PlatformID");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "PlatformID", DbType.Int16, platformID);

                        cmd.Connection = conn;

                        using (IDataReader dr = db.ExecuteReader(cmd))
                        {
                            while (dr.Read())
                            {
                                // The constructor reads the row the reader is currently positioned
                                // on, so every column it needs must be among those selected above.
                                KS2_OrderStatusEx model = new KS2_OrderStatusEx(dr);
                                orderStatus.Add(model);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OrderStatus(GetKS2_OrderStatus)", ex, sb.ToString());
                throw ex;
            }

            return orderStatus;
        }

        /// <summary>
        /// 获取所有的平台状态
        /// </summary>
        public List<KS2_OrderGoodsRefundStatusEx> GetKS2_OrderGoodsRefundStatus(int platformID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            List<KS2_OrderGoodsRefundStatusEx> orderGoodsRefundStatus = new List<KS2_OrderGoodsRefundStatusEx>();

            try
            {
                DbConnection conn = null;
                using (conn = db.CreateConnection())
                {
                    conn.Open();

                    #region SQL
                    sb.Length = 0;
                    // The refund status columns are aliased to ID and Status, giving the same five
                    // column names as the order status query: ID, Status, PlatformID, MappingID
                    // and MappingData.
                    sb.AppendLine("SELECT A.MappingID ID");
                    sb.AppendLine(", A.MappingData Status");
                    sb.AppendLine(", B.PlatformID");
                    sb.AppendLine(", B.MappingID");
                    sb.AppendLine(", B.MappingData");
                    sb.AppendLine("FROM KS2_OrderGoodsRefundStatus A");
                    // Here the join key is A.MappingID rather than A.ID, matching the value that
                    // is exposed as ID.
                    sb.AppendLine("INNER JOIN KS2_OrderGoodsRefundStatusAdd B ON A.MappingID = B.StatusID");
                    sb.AppendLine("WHERE B.PlatformID = @PlatformID");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "PlatformID", DbType.Int16, platformID);

                        cmd.Connection = conn;

                        using (IDataReader dr = db.ExecuteReader(cmd))
                        {
                            while (dr.Read())
                            {
                                KS2_OrderGoodsRefundStatusEx model = new KS2_OrderGoodsRefundStatusEx(dr);
                                orderGoodsRefundStatus.Add(model);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OrderStatus(GetKS2_OrderGoodsRefundStatus)", ex, sb.ToString());
                throw ex;
            }

            return orderGoodsRefundStatus;
        }
        #endregion

        #region（名称、状态、平台）
        /// <summary>
        /// (名称、状态、平台)
        /// </summary>
        public DataSet SelectByPlatformID(int platformID)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                DbConnection conn = null;
                using (conn = db.CreateConnection())
                {
                    conn.Open();

                    #region SQL
                    sb.Length = 0;
                    sb.AppendLine("SELECT *");
                    sb.AppendLine(" FROM vKS2_OrderStatus");
                    sb.AppendLine(" WHERE PlatformID = @PlatformID");
                    // The WHERE clause already fixes a single platform, so in practice the ORDER
                    // BY sorts by ID.
                    sb.AppendLine(" ORDER BY PlatFormID, ID");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "PlatformID", DbType.Int16, platformID);
                        cmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(cmd);
                        // Renaming the first table lets callers find it as vKS2_OrderStatus
                        // instead of the DataSet's default name.
                        ds.Tables[0].TableName = "vKS2_OrderStatus";

                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_OrderStatus(SelectByPlatformID)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion
    }
}
