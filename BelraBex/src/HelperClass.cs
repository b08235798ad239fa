using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using DatabaseHandlers;
using Infrastructure.Common.Structs;

namespace BelraBex
{
    public static class HelperClass
    {
        /// <summary>
        /// Runs the SQL on a connection from DatabaseHandler's factory with the given parameters
        /// and loads every result set into a DataSet, keeping the columns as the SQL names them.
        /// </summary>
        public static async Task<DataSet> GetDataSet2(string pSQL, List<DBParam> pParams)
        {
            DbProviderFactory lFactory = DatabaseHandler.ProviderFactory;
            using (DbConnection lConnection = lFactory.CreateConnection())
            {
                lConnection.ConnectionString = DatabaseHandler.ConnectionString;
                await lConnection.OpenAsync();
                using (DbCommand lCommand = lConnection.CreateCommand())
                {
                    lCommand.CommandText = pSQL;
                    if (pParams != null)
                    {
                        foreach (DBParam lParam in pParams)
                        {
                            DbParameter lDbParameter = lCommand.CreateParameter();
                            lDbParameter.ParameterName = lParam.Name;
                            lDbParameter.DbType = lParam.DBType;
                            lDbParameter.Value = lParam.Value ?? System.DBNull.Value;
                            lCommand.Parameters.Add(lDbParameter);
                        }
                    }
                    DataSet lDataSet = new DataSet();
                    DbDataAdapter lAdapter = lFactory.CreateDataAdapter();
                    lAdapter.SelectCommand = lCommand;
                    lAdapter.Fill(lDataSet);
                    return lDataSet;
                }
            }
        }

        /// <summary>The first table of the set, or an empty table when there is none.</summary>
        public static DataTable GetDataSetTable(DataSet pDataSet)
        {
            if (pDataSet == null || pDataSet.Tables.Count == 0)
            {
                return new DataTable();
            }
            return pDataSet.Tables[0];
        }

        /// <summary>The first table that a parameterised query returns, for the lookups.</summary>
        internal static DataTable GetTable(string pSQL, params DBParam[] pParams)
        {
            return GetDataSetTable(GetDataSet2(pSQL, new List<DBParam>(pParams)).GetAwaiter().GetResult());
        }
    }
}
