/*
 * Reads and writes option values stored as text. Per-customer values live in KS2_Options, keyed by
 * customer ID and key; system-wide values live in Options, keyed by Name; third-platform values
 * are read from ThirdPlatformOptions through the customer's KS2_Customer row. Each method opens
 * its own connection, builds one parameterized SQL batch and runs it; on failure it logs a label
 * and the SQL text through Log.SaveLog and then rethrows. The enum-typed overloads forward to the
 * object-typed ones, and IsOptionsTrue reads a boolean with a fallback on top of GetOptions. The
 * class holds no state, so a new instance per call is enough.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Common;
using DatabaseExtend;
using CommonExtend;
using Kingshop.Entity;
using Torvoza.Kingshop.NewDal;

namespace Kingshop.Dal
{
    public class KS2_Options
    {
        /// <summary>
        /// 获取参数值
        /// </summary>
        public string GetOptions(string ksCustomer_ID, EOptionsKey key)
        {
            // The enum is passed on as object and later turned into key text with ToString(),
            // which gives the member name. Renaming a member therefore stops it from matching rows
            // saved under the old name.
            return this.GetOptionsData(ksCustomer_ID, key);
        }


        /// <summary>
        /// 获取参数值
        /// </summary>
        public string GetOptionsData(string ksCustomer_ID, object optoinsKey)
        {
            Database db = DatabaseService.NewDatabase();
            // sb is declared outside the try so the catch block can log whatever SQL text had been
            // built when the failure happened.
            StringBuilder sb = new StringBuilder();

            try
            {
                DbConnection conn = null;
                using (conn = db.CreateConnection())
                {
                    conn.Open();
                    #region SQL
                    sb.Length = 0;
                    // TOP(1) returns at most one row even if several rows share this customer and
                    // key. With no ORDER BY, the server decides which of them is read.
                    sb.AppendLine("SELECT TOP(1) A.[Data] ");
                    sb.AppendLine(" FROM KS2_Options A");
                    sb.AppendLine(" WHERE A.KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine(" AND A.[Key] = @Key");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        #region 给参数赋值
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        // ToString() turns both enum and plain-string keys into the stored [Key]
                        // text. A null key throws NullReferenceException, which the catch block
                        // logs and rethrows.
                        db.AddInParameter(cmd, "Key", DbType.AnsiString, optoinsKey.ToString());
                        #endregion

                        object obj = db.ExecuteScalar(cmd);
                        // A missing row gives null and a NULL Data column gives DBNull. Both
                        // become string.Empty, so callers cannot tell an absent option from an
                        // empty one.
                        if (obj != null && obj != DBNull.Value)
                            return obj.ToString();
                        else
                            return string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged together with the SQL text and then rethrown, so callers
                // still receive the failure.
                Log.SaveLog("KS2_Options(GetOptionsData)", ex, sb.ToString());
                throw ex;
            }
        }
        #region 保存参数
        /// <summary>
        /// 保存参数
        /// </summary>
        public int SaveOptions(string ksCustomer_ID, EOptionsKey key, string data)
        {
            return this.SaveOptionsData(ksCustomer_ID, key, data);
        }

        /// <summary>
        /// 保存参数
        /// </summary>
        public int SaveOptionsData(string ksCustomer_ID, object key, string data)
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
                    // The batch is an upsert. IF EXISTS checks for the customer/key pair, then
                    // either updates Data on every matching row or inserts a new row. Saving a new
                    // key twice therefore leaves one row holding the latest value.
                    sb.AppendLine("IF EXISTS(SELECT 1 FROM KS2_Options A WHERE A.KSCustomer_ID = @KSCustomer_ID AND A.[Key] = @Key)");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("  UPDATE KS2_Options");
                    sb.AppendLine("   SET Data = @Data");
                    sb.AppendLine("   WHERE KSCustomer_ID = @KSCustomer_ID");
                    sb.AppendLine("   AND [Key] = @Key");
                    sb.AppendLine("END");
                    sb.AppendLine("ELSE");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("  INSERT INTO KS2_Options(KSCustomer_ID, [Key], Data)");
                    sb.AppendLine("  VALUES(@KSCustomer_ID, @Key, @Data)");
                    sb.AppendLine("END");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        #region 给参数赋值
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                        db.AddInParameter(cmd, "Key", DbType.AnsiString, key.ToString());
                        db.AddInParameter(cmd, "Data", DbType.AnsiString, data);
                        #endregion

                        // Returns the rows affected by the UPDATE or the INSERT: 1 for a first
                        // save, or for an update of a single existing row.
                        return db.ExecuteNonQuery(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Options(SaveOptions(string ksCustomer_ID, Entity.EOptionsKey key, string data))", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion

        #region IsOptionsTrue
        /// <summary>
        /// 获取参数值
        /// </summary>
        public bool IsOptionsTrue(string ksCustomer_ID, EOptionsKey key)
        {
            // Passes false as the fallback, so an unset or empty option reads as false.
            return this.IsOptionsTrue(ksCustomer_ID, key, false);
        }

        /// <summary>
        /// 获取参数值
        /// </summary>
        public bool IsOptionsTrue(string ksCustomer_ID, EOptionsKey key, bool defaultValue)
        {
            bool IsTrue = defaultValue;
            string options = this.GetOptions(ksCustomer_ID, key);

            // A missing row and an empty stored value both come back from GetOptions as empty and
            // return defaultValue. Only non-empty text reaches ConvertService.ConvertToBool, whose
            // rules decide the result.
            if (string.IsNullOrEmpty(options))
            {
                return defaultValue;
            }
            else
            {
                IsTrue = ConvertService.ConvertToBool(options);
                return IsTrue;
            }
        }
        #endregion


        /// <summary>
        /// 获取参数值
        /// </summary>
        public string GetOptionsData(string Name)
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
                    // Unlike the KS2_Options lookup, there is no TOP and no customer filter. The
                    // scalar read takes the first column of the first row returned for this Name.
                    sb.AppendLine("SELECT [Data] FROM Options");
                    sb.AppendLine("WHERE Name=@Name");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "Name", DbType.AnsiString, Name);
                        cmd.Connection = conn;

                        object obj = db.ExecuteScalar(cmd);
                        if (obj == null || obj == DBNull.Value)
                        {
                            return "";
                        }
                        else
                        {
                            return obj.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Options(GetOptionsData)", ex, sb.ToString());
                throw ex;
            }
        }

        public static string GetOptionsDataStatic(string Name)
        {
            // Creating a throwaway instance is enough because the class keeps nothing between
            // calls.
            return new KS2_Options().GetOptionsData(Name);
        }

        #region 保存参数
        /// <summary>
        /// 保存参数
        /// </summary>
        public int SaveSystemOptions(string key, string data)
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
                    // Same upsert shape as SaveOptionsData, but keyed only by [Name] in the
                    // system-wide Options table. The SQL parameter is named @Key and is bound to
                    // the key argument.
                    sb.AppendLine("IF EXISTS(SELECT 1 FROM Options A WHERE A.[Name] = @Key)");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("  UPDATE Options");
                    sb.AppendLine("   SET Data = @Data");
                    sb.AppendLine("   WHERE [Name] = @Key");
                    sb.AppendLine("END");
                    sb.AppendLine("ELSE");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("  INSERT INTO Options( [Name], Data)");
                    sb.AppendLine("  VALUES( @Key, @Data)");
                    sb.AppendLine("END");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;

                        #region 给参数赋值
                        db.AddInParameter(cmd, "Key", DbType.AnsiString, key.ToString());
                        db.AddInParameter(cmd, "Data", DbType.AnsiString, data);
                        #endregion

                        return db.ExecuteNonQuery(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Options(SaveSystemOptions)", ex, sb.ToString());
                throw ex;
            }
        }
        #endregion

        #region 获取平台的店铺配置
        /// <summary>
        /// 获取平台的店铺配置
        /// </summary>        
        public static string GetKSCustomerOptions(string RetailOrderID, string Key)
        {
            try
            {
                // The lookup by retail order ID and key happens in KS2_Commons. This method only
                // adds logging, which records the two inputs joined by ';' instead of SQL text.
                return KS2_Commons.GetKSCustomerOptions(RetailOrderID, Key);
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Options(GetKSCustomerOptions)", ex, RetailOrderID + ";" + Key);
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// 获取第三方平台的配置
        /// </summary>
        /// <param name="KSCustomer_ID">KS店铺配置</param>
        public string GetThirdPlatformOptionsData(string KSCustomer_ID, string optoinsName)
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
                    string tempTable = DatabaseService.NewTempTableName();
                    sb.Length = 0;
                    sb.AppendLine("SELECT A.[Data] ");
                    sb.AppendLine("FROM [ThirdPlatformOptions] A ");
                    // The customer's ThirdPlatformManagementAutoID selects the third-platform
                    // option set, so customers sharing that ID read the same value for a given
                    // Name.
                    sb.AppendLine("INNER JOIN KS2_Customer B ON A.ThirdPlatformManagementAutoID = B.ThirdPlatformManagementAutoID ");
                    sb.AppendLine("WHERE B.KSCustomer_ID = @KSCustomer_ID AND A.[Name] = @Name ");
                    #endregion

                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, KSCustomer_ID);
                        db.AddInParameter(cmd, "Name", DbType.AnsiString, optoinsName);
                        cmd.Connection = conn;

                        object obj = db.ExecuteScalar(cmd);
                        // Only null is tested here. A NULL Data value arrives as DBNull, whose
                        // ToString() is an empty string, so both cases still return empty text.
                        if (obj != null)
                        {
                            return obj.ToString();
                        }
                        else
                        {
                            return "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.SaveLog("KS2_Options(GetThirdPlatformOptionsData)", ex, sb.ToString());

                throw ex;
            }
        }
    }
}
