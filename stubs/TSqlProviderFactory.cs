// Stand-in for SQL Server (stub): a provider factory over Npgsql whose commands rewrite the T-SQL
// they are given into PostgreSQL (TSqlRewriter) before running it. A caller points
// DatabaseHandlers.DatabaseHandler at TSqlProviderFactory.Instance and a PostgreSQL connection string.
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace Stubs
{
    public sealed class TSqlProviderFactory : DbProviderFactory
    {
        public static readonly TSqlProviderFactory Instance = new TSqlProviderFactory();

        public override DbConnection CreateConnection() => new TSqlConnection();

        public override DbCommand CreateCommand() => new TSqlCommand();

        public override DbParameter CreateParameter() => new NpgsqlParameter();

        public override DbDataAdapter CreateDataAdapter() => new TSqlDataAdapter();
    }

    public sealed class TSqlDataAdapter : DbDataAdapter
    {
    }

    public sealed class TSqlConnection : DbConnection
    {
        internal readonly NpgsqlConnection Inner = new NpgsqlConnection();

        public override string ConnectionString { get => Inner.ConnectionString; set => Inner.ConnectionString = value; }
        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string pDatabaseName) => Inner.ChangeDatabase(pDatabaseName);
        public override void Open() => Inner.Open();
        public override void Close() => Inner.Close();
        protected override DbTransaction BeginDbTransaction(IsolationLevel pLevel) => Inner.BeginTransaction(pLevel);
        protected override DbCommand CreateDbCommand() => new TSqlCommand { Connection = this };

        protected override void Dispose(bool pDisposing)
        {
            if (pDisposing)
            {
                Inner.Dispose();
            }
            base.Dispose(pDisposing);
        }
    }

    public sealed class TSqlCommand : DbCommand
    {
        private readonly NpgsqlCommand mInner = new NpgsqlCommand();
        private TSqlConnection mConnection;

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get => mInner.CommandTimeout; set => mInner.CommandTimeout = value; }
        public override CommandType CommandType { get => mInner.CommandType; set => mInner.CommandType = value; }
        public override UpdateRowSource UpdatedRowSource { get => mInner.UpdatedRowSource; set => mInner.UpdatedRowSource = value; }
        public override bool DesignTimeVisible { get; set; }

        protected override DbConnection DbConnection
        {
            get => mConnection;
            set
            {
                mConnection = (TSqlConnection)value;
                mInner.Connection = mConnection?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => mInner.Parameters;
        protected override DbTransaction DbTransaction { get => mInner.Transaction; set => mInner.Transaction = (NpgsqlTransaction)value; }

        public override void Cancel() => mInner.Cancel();
        /// <summary>
        /// Prepare does nothing here, unlike SqlCommand.Prepare, which creates a prepared version
        /// of the command on the server.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => mInner.CreateParameter();

        public override int ExecuteNonQuery() => prepared().ExecuteNonQuery();
        public override object ExecuteScalar() => prepared().ExecuteScalar();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior pBehavior) => prepared().ExecuteReader(pBehavior);

        /// <summary>
        /// The Npgsql command with the rewritten text. String parameters go as untyped literals,
        /// so that they compare with citext columns without case, as SQL Server's collation does,
        /// and dates as timestamps without time zone, as SQL Server's datetime.
        /// </summary>
        private NpgsqlCommand prepared()
        {
            mInner.CommandText = TSqlRewriter.Rewrite(CommandText);
            foreach (NpgsqlParameter lParameter in mInner.Parameters)
            {
                if (lParameter.DbType == DbType.String)
                {
                    lParameter.NpgsqlDbType = NpgsqlDbType.Unknown;
                }
                else if (lParameter.DbType == DbType.DateTime)
                {
                    lParameter.NpgsqlDbType = NpgsqlDbType.Timestamp;
                }
            }
            return mInner;
        }

        protected override void Dispose(bool pDisposing)
        {
            if (pDisposing)
            {
                mInner.Dispose();
            }
            base.Dispose(pDisposing);
        }
    }
}
