// Stand-in for Microsoft.Practices.EnterpriseLibrary.Data (not served by any registry): only the members this project calls, over System.Data.SqlClient.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public class Database
    {
        private readonly string _connectionString;

        public Database(string connectionString)
        {
            _connectionString = connectionString;
        }

        public DbConnection CreateConnection()
        {
            return new SqlConnection(_connectionString);
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            return new SqlCommand(query) { CommandType = CommandType.Text };
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            return new SqlCommand(storedProcedureName) { CommandType = CommandType.StoredProcedure };
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            AddParameter(command, name, dbType, 0, ParameterDirection.Input, value ?? DBNull.Value);
        }

        public void AddOutParameter(DbCommand command, string name, DbType dbType, int size)
        {
            AddParameter(command, name, dbType, size, ParameterDirection.Output, DBNull.Value);
        }

        public object GetParameterValue(DbCommand command, string name)
        {
            return command.Parameters[ParameterName(name)].Value;
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return Execute(command, null, c => c.ExecuteNonQuery());
        }

        public object ExecuteScalar(DbCommand command)
        {
            return Execute(command, null, c => c.ExecuteScalar());
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return ExecuteDataSet(command, null);
        }

        public DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction)
        {
            return Execute(command, transaction, c =>
            {
                DataSet ds = new DataSet();
                using (SqlDataAdapter adapter = new SqlDataAdapter((SqlCommand)c))
                {
                    adapter.Fill(ds);
                }
                return ds;
            });
        }

        public IDataReader ExecuteReader(DbCommand command)
        {
            return command.ExecuteReader();
        }

        private static string ParameterName(string name)
        {
            return "@" + name;
        }

        private static void AddParameter(DbCommand command, string name, DbType dbType, int size, ParameterDirection direction, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = ParameterName(name);
            parameter.DbType = dbType;
            parameter.Size = size;
            parameter.Direction = direction;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        // Runs on the transaction's connection, or on the command's connection (opened for the call when closed),
        // or on a new connection that is closed again afterwards.
        private T Execute<T>(DbCommand command, DbTransaction transaction, Func<DbCommand, T> action)
        {
            if (transaction != null)
            {
                command.Connection = transaction.Connection;
                command.Transaction = transaction;
            }
            DbConnection own = null;
            if (command.Connection == null)
            {
                command.Connection = own = CreateConnection();
            }
            bool opened = command.Connection.State != ConnectionState.Open;
            if (opened)
            {
                command.Connection.Open();
            }
            try
            {
                return action(command);
            }
            finally
            {
                if (opened)
                {
                    command.Connection.Close();
                }
                if (own != null)
                {
                    command.Connection = null;
                    own.Dispose();
                }
            }
        }
    }
}
