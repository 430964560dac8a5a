using System.Collections.Generic;
using System.Data;
using System.Text;
using CommonExtend;

namespace Kingshop.Dal
{
    // Builds a WHERE fragment from a find-condition table (first table of the DataSet, columns ID and Data): a
    // condition is added only when its ID has a non-empty Data, which becomes a parameter.
    public class FindHelper
    {
        private readonly DataTable _conditions;
        private readonly StringBuilder _sql = new StringBuilder();

        public List<FindParameter> Parameters { get; } = new List<FindParameter>();

        public FindHelper(DataSet dsFindCondition)
        {
            _conditions = dsFindCondition.Tables[0];
        }

        // The Data of the condition ID, or null when there is none.
        public object GetDataByID(string id)
        {
            foreach (DataRow dr in _conditions.Rows)
            {
                if (ConvertService.ConvertToString(dr["ID"]) == id)
                {
                    return dr["Data"];
                }
            }
            return null;
        }

        // Adds "AND field compare @parameter" when the condition id has data.
        public void AddCondition(string id, string field, DbType dbType, string compare)
        {
            string data = ConvertService.ConvertToString(GetDataByID(id));
            if (data.Length == 0)
            {
                return;
            }
            string name = "Find" + Parameters.Count;
            _sql.Append(" AND " + field + " " + compare + " @" + name);
            Parameters.Add(new FindParameter { Name = name, DbType = dbType, Value = data });
        }

        public string GetConditionSQL()
        {
            return _sql.ToString();
        }
    }
}
