namespace DatabaseExtend
{
    public class Database : Microsoft.Practices.EnterpriseLibrary.Data.Database
    {
        public Database(string connectionString) : base(connectionString)
        {
        }
    }
}
