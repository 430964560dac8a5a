using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using CommonExtend;
using DatabaseExtend;

namespace Torvoza.Kingshop.NewDal
{
    public class KS2_Commons
    {
        public static DataSet GetTableBySql(string sql)
        {
            return global::Kingshop.Dal.Tool.GetTableALLData(sql).DataSet;
        }

        // The system value that the platform's value of key maps to (KS2_KeyChange); the value itself when unmapped.
        public static string GetKeyChangeSystemValue(string platformValue, string key, int platformID)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "SELECT TOP 1 SystemValue FROM KS2_KeyChange WHERE PlatformID = @PlatformID AND KeyName = @KeyName AND PlatformValue = @PlatformValue";
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand cmd = db.GetSqlStringCommand(sql))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "PlatformID", DbType.Int32, platformID);
                        db.AddInParameter(cmd, "KeyName", DbType.AnsiString, key);
                        db.AddInParameter(cmd, "PlatformValue", DbType.String, platformValue);
                        object value = cmd.ExecuteScalar();
                        return value == null || value == DBNull.Value ? platformValue : value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Commons(GetKeyChangeSystemValue)", ex, sql);
                throw;
            }
        }

        // One LogData row with the text as its one LogDataDetail row.
        public static void WriteLog(int logTypeID, string userNo, string fileName, string source, string module, string action, string billNo, string content)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "SELECT * FROM LogData WHERE 1 = 2 SELECT * FROM LogDataDetail WHERE 1 = 2";
            DataSet ds;
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    cmd.Connection = conn;
                    ds = db.ExecuteDataSet(cmd);
                }
            }
            DataRow drLog = ds.Tables[0].NewRow();
            drLog["LogTypeID"] = logTypeID;
            drLog["UserNo"] = userNo;
            drLog["FileName"] = fileName;
            drLog["Source"] = source;
            drLog["Module"] = module;
            drLog["Action"] = action;
            drLog["BillNo"] = billNo;
            drLog["Version"] = Utils.Version;
            ds.Tables[0].Rows.Add(drLog);
            DataRow drDetail = ds.Tables[1].NewRow();
            drDetail["BillNo"] = billNo;
            drDetail["ItemName"] = module;
            drDetail["NewValue"] = content;
            ds.Tables[1].Rows.Add(drDetail);
            WriteLogDetail(drLog, ds.Tables[1]);
        }

        // Inserts drLog (a LogData row) and the LogDataDetail rows of dtDetail, which get the new LogData key in
        // the column named as LogData's first (identity) column, where they have it.
        public static void WriteLogDetail(DataRow drLog, DataTable dtDetail)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    DataTable dtLog = drLog.Table.Clone();
                    dtLog.ImportRow(drLog);
                    string keyColumn = dtLog.Columns[0].ColumnName;
                    string columns = string.Join(",", dtLog.Columns.Cast<DataColumn>().Where(c => drLog[c] != DBNull.Value).Select(c => "[" + c.ColumnName + "]"));
                    string tbLog = DatabaseService.DataTableToSqlTmpTable(db, conn, dtLog);
                    sb.AppendLine("INSERT INTO LogData(" + columns + ") SELECT " + columns + " FROM [" + tbLog + "]");
                    sb.AppendLine("SELECT SCOPE_IDENTITY()");
                    object logID;
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        logID = cmd.ExecuteScalar();
                    }
                    if (dtDetail.Rows.Count == 0)
                    {
                        return;
                    }
                    DataTable dt = dtDetail.Copy();
                    if (dt.Columns.Contains(keyColumn) && logID != null && logID != DBNull.Value)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            dr[keyColumn] = Convert.ChangeType(logID, dt.Columns[keyColumn].DataType);
                        }
                    }
                    columns = string.Join(",", dt.Columns.Cast<DataColumn>().Where(c => dt.Rows.Cast<DataRow>().Any(r => r[c] != DBNull.Value)).Select(c => "[" + c.ColumnName + "]"));
                    string tbDetail = DatabaseService.DataTableToSqlTmpTable(db, conn, dt);
                    sb.Clear();
                    sb.AppendLine("INSERT INTO LogDataDetail(" + columns + ") SELECT " + columns + " FROM [" + tbDetail + "]");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Commons(WriteLogDetail)", ex, sb.ToString());
                throw;
            }
        }

        // Sets columns (comma list) to values (comma list, in the same order) in the rows of tableName where
        // keyColumn is keyValue.
        public int UpdateTableColumnValue(string tableName, string keyColumn, string keyValue, string columns, string values)
        {
            string[] names = columns.Split(',');
            string[] data = values.Split(',');
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand cmd = db.GetSqlStringCommand(""))
                    {
                        sb.Append("UPDATE [" + tableName + "] SET ");
                        for (int i = 0; i < names.Length; i++)
                        {
                            sb.Append((i > 0 ? ", [" : "[") + names[i] + "] = @V" + i);
                            db.AddInParameter(cmd, "V" + i, DbType.String, data[i]);
                        }
                        sb.Append(" WHERE [" + keyColumn + "] = @KeyValue");
                        db.AddInParameter(cmd, "KeyValue", DbType.String, keyValue);
                        cmd.CommandText = sb.ToString();
                        cmd.Connection = conn;
                        return cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Commons(UpdateTableColumnValue)", ex, sb.ToString());
                throw;
            }
        }

        // Name and Data of the options keys of a warehouse (isWare) or customer channel (ChannelOptions).
        public static DataTable SelectBatchChannelOptions(string channelId, List<string> keys, bool isWare)
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            try
            {
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    using (DbCommand cmd = db.GetSqlStringCommand(""))
                    {
                        sb.Append("SELECT [Name], [Data] FROM ChannelOptions WHERE ChannelID = @ChannelID AND OptionType = @OptionType AND [Name] IN (''");
                        for (int i = 0; i < keys.Count; i++)
                        {
                            sb.Append(", @K" + i);
                            db.AddInParameter(cmd, "K" + i, DbType.AnsiString, keys[i]);
                        }
                        sb.Append(")");
                        db.AddInParameter(cmd, "ChannelID", DbType.AnsiString, channelId);
                        db.AddInParameter(cmd, "OptionType", DbType.AnsiString, isWare ? "Warehouse" : "Customer");
                        cmd.CommandText = sb.ToString();
                        cmd.Connection = conn;
                        return db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Commons(SelectBatchChannelOptions)", ex, sb.ToString());
                throw;
            }
        }

        // The option Key of the shop that the retail order belongs to.
        public static string GetKSCustomerOptions(string RetailOrderID, string Key)
        {
            Database db = DatabaseService.NewDatabase();
            string sql = "SELECT TOP 1 B.[Data] FROM KS2_RetailOrder A INNER JOIN KS2_Options B ON A.KSCustomer_ID = B.KSCustomer_ID WHERE A.RetailOrderID = @RetailOrderID AND B.[Key] = @Key";
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, RetailOrderID);
                    db.AddInParameter(cmd, "Key", DbType.AnsiString, Key);
                    return ConvertService.ConvertToString(cmd.ExecuteScalar());
                }
            }
        }

        public static bool IsVersion30()
        {
            return global::Kingshop.Tool.Tool.IsVersion30();
        }

        // The system option Name (Options).
        public string GetOptionsData(string name)
        {
            return new global::Kingshop.Dal.KS2_Options().GetOptionsData(name);
        }
    }
}
