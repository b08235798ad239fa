// Stand-in for SQL Server (stub): sets up a PostgreSQL database to run the reports' T-SQL: the
// functions and operators that PostgreSQL lacks, then the schema through the same rewriting.
using System.IO;
using System.Text.RegularExpressions;
using Npgsql;

namespace Stubs
{
    public static class TSqlDatabase
    {
        /// <summary>
        /// Units other than year, yy, month and mm fall to the ELSE branches, so datediff counts
        /// and dateadd adds days for them. In SQL Server, DATEDIFF and DATEADD with hour, minute or
        /// week work in those units.
        /// </summary>
        private const string cPrelude = @"
CREATE EXTENSION IF NOT EXISTS citext;
CREATE FUNCTION tsql_concat(text, text) RETURNS text LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1 || $2';
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_concat);
CREATE FUNCTION tsql_bool_eq_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1 = ($2 <> 0)';
CREATE FUNCTION tsql_int_eq_bool(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $2 = ($1 <> 0)';
CREATE FUNCTION tsql_bool_ne_int(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1 <> ($2 <> 0)';
CREATE FUNCTION tsql_int_ne_bool(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $2 <> ($1 <> 0)';
CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql_bool_eq_int, COMMUTATOR = =, NEGATOR = <>);
CREATE OPERATOR = (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tsql_int_eq_bool, COMMUTATOR = =, NEGATOR = <>);
CREATE OPERATOR <> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql_bool_ne_int, COMMUTATOR = <>, NEGATOR = =);
CREATE OPERATOR <> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tsql_int_ne_bool, COMMUTATOR = <>, NEGATOR = =);
CREATE FUNCTION datediff(unit text, a timestamp, b timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE lower(unit)
    WHEN 'year' THEN (extract(year FROM b) - extract(year FROM a))::integer
    WHEN 'yy' THEN (extract(year FROM b) - extract(year FROM a))::integer
    WHEN 'month' THEN ((extract(year FROM b) - extract(year FROM a)) * 12 + extract(month FROM b) - extract(month FROM a))::integer
    WHEN 'mm' THEN ((extract(year FROM b) - extract(year FROM a)) * 12 + extract(month FROM b) - extract(month FROM a))::integer
    ELSE b::date - a::date END $$;
CREATE FUNCTION datediff(unit text, a integer, b timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS
  'SELECT datediff(unit, timestamp ''1900-01-01'' + a * interval ''1 day'', b)';
CREATE FUNCTION dateadd(unit text, n integer, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE lower(unit) WHEN 'year' THEN d + n * interval '1 year' WHEN 'yy' THEN d + n * interval '1 year'
    WHEN 'month' THEN d + n * interval '1 month' WHEN 'mm' THEN d + n * interval '1 month' ELSE d + n * interval '1 day' END $$;
CREATE FUNCTION dateadd(unit text, n integer, d integer) RETURNS timestamp LANGUAGE sql IMMUTABLE AS
  'SELECT dateadd(unit, n, timestamp ''1900-01-01'' + d * interval ''1 day'')';
CREATE FUNCTION len(text) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1))';
CREATE FUNCTION str(numeric) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT lpad(round($1)::text, 10)';
CREATE FUNCTION stuff(text, integer, integer, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT overlay($1 placing $4 from $2 for $3)';
";

        /// <summary>
        /// Creates the database pDatabase anew on the server of pServerConnectionString, with the
        /// prelude and the schema file, and returns its connection string.
        /// </summary>
        public static string Create(string pServerConnectionString, string pDatabase, string pSchemaPath)
        {
            using (NpgsqlConnection lServer = new NpgsqlConnection(pServerConnectionString))
            {
                lServer.Open();
                execute(lServer, "DROP DATABASE IF EXISTS \"" + pDatabase + "\" WITH (FORCE)");
                execute(lServer, "CREATE DATABASE \"" + pDatabase + "\" TEMPLATE template0 ENCODING 'UTF8'");
            }
            string lConnectionString = new NpgsqlConnectionStringBuilder(pServerConnectionString) { Database = pDatabase }.ConnectionString;
            using (NpgsqlConnection lConnection = new NpgsqlConnection(lConnectionString))
            {
                lConnection.Open();
                execute(lConnection, cPrelude);
                // Connections opened later must know the citext type, created just now.
                lConnection.ReloadTypes();
                foreach (string lStatement in Regex.Replace(File.ReadAllText(pSchemaPath), "--[^\n]*", "").Split(';'))
                {
                    if (lStatement.Trim().Length > 0)
                    {
                        execute(lConnection, TSqlRewriter.Rewrite(lStatement));
                    }
                }
            }
            return lConnectionString;
        }

        private static void execute(NpgsqlConnection pConnection, string pSql)
        {
            using (NpgsqlCommand lCommand = new NpgsqlCommand(pSql, pConnection))
            {
                lCommand.ExecuteNonQuery();
            }
        }
    }
}
