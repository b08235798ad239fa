using System.Data.Common;
using System.Data.SqlClient;

namespace DatabaseHandlers
{
    /// <summary>
    /// Where the reports' queries go: the provider factory (SQL Server by default) and the
    /// connection string, both set by the caller.
    /// </summary>
    public static class DatabaseHandler
    {
        public static DbProviderFactory ProviderFactory { get; set; } = SqlClientFactory.Instance;

        public static string ConnectionString { get; set; }

        /// <summary>The literal of a bit value in SQL text.</summary>
        public static string SQLBoolean(bool pValue)
        {
            return pValue ? "1" : "0";
        }
    }
}
