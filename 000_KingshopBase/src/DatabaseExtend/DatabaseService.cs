using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using CommonExtend;

namespace DatabaseExtend
{
    public static class DatabaseService
    {
        private static readonly Random random = new Random();

        // The ERP database connection string: [Database] ConnectionString in KingshopAutoSync.ini.
        public static Database NewDatabase()
        {
            return new Database(Utils.ReadFromPrivateProfile("KingshopAutoSync", "Database", "ConnectionString"));
        }

        // A global temporary table name: it outlives the parameterised batch that creates it and is seen by the
        // later commands on the same connection.
        public static string NewTempTableName()
        {
            return "##" + Guid.NewGuid().ToString("N");
        }

        public static string DataTableToSqlTmpTable(this Database db, DbConnection conn, DataTable dt)
        {
            return DataTableToSqlTmpTable(db, conn, null, dt, 0, null);
        }

        public static string DataTableToSqlTmpTable(this Database db, DbConnection conn, DbTransaction trans, DataTable dt)
        {
            return DataTableToSqlTmpTable(db, conn, trans, dt, 0, null);
        }

        // Creates a temporary table with the columns of dt and copies its rows into it. String columns are NVARCHAR(4000),
        // or NVARCHAR(MAX) for longer values, unless columnLengths gives their length (e.g. "max").
        public static string DataTableToSqlTmpTable(this Database db, DbConnection conn, DbTransaction trans, DataTable dt, int batchSize, Dictionary<string, string> columnLengths)
        {
            string tableName = NewTempTableName();
            StringBuilder sql = new StringBuilder("CREATE TABLE [" + tableName + "] (");
            foreach (DataColumn column in dt.Columns)
            {
                string length;
                if (columnLengths == null || !columnLengths.TryGetValue(column.ColumnName, out length))
                {
                    length = dt.Rows.Cast<DataRow>().Any(row => Convert.ToString(row[column]).Length > 4000) ? "max" : "4000";
                }
                sql.Append((column.Ordinal > 0 ? ", [" : "[") + column.ColumnName.Replace("]", "]]") + "] " + SqlType(column.DataType, length) + " NULL");
            }
            sql.Append(")");
            using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
            BulkCopy(conn, trans, dt, tableName, batchSize);
            return tableName;
        }

        // Copies the rows of dt into the table named dt.TableName, column by column name.
        public static void SqlBulkCopyToTable(this DbConnection conn, DataTable dt)
        {
            BulkCopy(conn, null, dt, dt.TableName, 0);
        }

        public static void SqlBulkCopyToTable(this DbConnection conn, DbTransaction trans, DataTable dt)
        {
            BulkCopy(conn, trans, dt, dt.TableName, 0);
        }

        // Drops the table through the database's own p_DropTable, as Tool.DropTable does.
        public static void DropTable(DbConnection conn, DbTransaction trans, string tableName)
        {
            using (SqlCommand cmd = new SqlCommand("p_DropTable", (SqlConnection)conn, (SqlTransaction)trans) { CommandType = CommandType.StoredProcedure })
            {
                cmd.Parameters.Add("@TableName", SqlDbType.VarChar).Value = tableName;
                cmd.ExecuteNonQuery();
            }
        }

        public static DateTime GetServerDate()
        {
            Database db = NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                return GetServerDate(db, conn, null);
            }
        }

        // A new retail order number: the time of day to the millisecond and three random digits.
        public static string NewOrderID()
        {
            return NewOrderID(DateTime.Now);
        }

        public static string NewOrderID(Database db, DbConnection conn, DbTransaction trans)
        {
            return NewOrderID(GetServerDate(db, conn, trans));
        }

        private static string NewOrderID(DateTime time)
        {
            lock (random)
            {
                return time.ToString("yyMMddHHmmssfff") + random.Next(1000).ToString("000");
            }
        }

        private static DateTime GetServerDate(Database db, DbConnection conn, DbTransaction trans)
        {
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT GETDATE()"))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                return (DateTime)cmd.ExecuteScalar();
            }
        }

        private static void BulkCopy(DbConnection conn, DbTransaction trans, DataTable dt, string tableName, int batchSize)
        {
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy((SqlConnection)conn, SqlBulkCopyOptions.Default, (SqlTransaction)trans))
            {
                bulkCopy.DestinationTableName = "[" + tableName.Replace("]", "]]") + "]";
                bulkCopy.BatchSize = batchSize;
                bulkCopy.BulkCopyTimeout = 0;
                foreach (DataColumn column in dt.Columns)
                {
                    bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                }
                bulkCopy.WriteToServer(dt);
            }
        }

        private static string SqlType(Type type, string length)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return "BIT";
                case TypeCode.Byte: return "TINYINT";
                case TypeCode.Int16: return "SMALLINT";
                case TypeCode.Int32: return "INT";
                case TypeCode.Int64: return "BIGINT";
                case TypeCode.Decimal: return "DECIMAL(28, 8)";
                case TypeCode.Double: return "FLOAT";
                case TypeCode.Single: return "REAL";
                case TypeCode.DateTime: return "DATETIME";
            }
            if (type == typeof(Guid))
            {
                return "UNIQUEIDENTIFIER";
            }
            if (type == typeof(byte[]))
            {
                return "VARBINARY(MAX)";
            }
            return "NVARCHAR(" + length + ")";
        }
    }
}
