using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BelraBex;
using DatabaseHandlers;
using Infrastructure.Common.Models;
using Npgsql;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorteBex.Tests
{
    /// <summary>
    /// The database the tests run the reports on: PostgreSQL started by stubs/postgres.sh, a fresh
    /// database set up from schema.sql, and DatabaseHandler pointed at it through the T-SQL
    /// stand-in. Each test starts from empty tables with an active venue.
    /// </summary>
    public static class TestDatabase
    {
        public const int VenueID = 1;

        private static readonly Lazy<string> mConnectionString = new Lazy<string>(create);

        public static string RepoRoot
        {
            get
            {
                DirectoryInfo lDir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!Directory.Exists(Path.Combine(lDir.FullName, "BelraBex")))
                {
                    lDir = lDir.Parent;
                }
                return lDir.FullName;
            }
        }

        /// <summary>Empties every table and sets a fresh active venue (which drops the cached lists).</summary>
        public static void Reset(int pYearEnd = 2)
        {
            // The hotel's culture: the reports write dates as dd/MM/yyyy text.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
            string lConnectionString = mConnectionString.Value;
            DatabaseHandler.ProviderFactory = TSqlProviderFactory.Instance;
            DatabaseHandler.ConnectionString = lConnectionString;
            Execute("DO $$ DECLARE t text; BEGIN FOR t IN SELECT tablename FROM pg_tables WHERE schemaname = 'public' LOOP EXECUTE 'TRUNCATE ' || quote_ident(t); END LOOP; END $$");
            SdlCache.ActiveVenue = new GarletorVenueInfoModel
            {
                VenueID = VenueID, Name = "Test Lodge", YearEnd = pYearEnd, CurrencySymbol = "R",
                ReservationText1 = "Market", ReservationText2 = "Source"
            };
        }

        /// <summary>Inserts one row: the properties of pValues are the columns.</summary>
        public static void Insert(string pTable, object pValues)
        {
            var lProps = pValues.GetType().GetProperties();
            using (NpgsqlConnection lConnection = new NpgsqlConnection(mConnectionString.Value))
            using (NpgsqlCommand lCommand = new NpgsqlCommand("INSERT INTO " + pTable + " (" + string.Join(", ", lProps.Select(p => p.Name)) +
                ") VALUES (" + string.Join(", ", lProps.Select(p => "@" + p.Name)) + ")", lConnection))
            {
                foreach (var lProp in lProps)
                {
                    lCommand.Parameters.AddWithValue(lProp.Name, lProp.GetValue(pValues) ?? DBNull.Value);
                }
                lConnection.Open();
                lCommand.ExecuteNonQuery();
            }
        }

        public static void Execute(string pSql)
        {
            using (NpgsqlConnection lConnection = new NpgsqlConnection(mConnectionString.Value))
            using (NpgsqlCommand lCommand = new NpgsqlCommand(pSql, lConnection))
            {
                lConnection.Open();
                lCommand.ExecuteNonQuery();
            }
        }

        /// <summary>The sheet's rows as displayed; row numbers are 1-based as in the sheet.</summary>
        public static List<string> Row(ReportModel pReport, int pRow, int pSheet = 0)
        {
            return pReport.Sheets[pSheet].Rows[pRow - 1];
        }

        /// <summary>The first row whose cells include pText.</summary>
        public static List<string> FindRow(ReportModel pReport, string pText, int pSheet = 0)
        {
            return pReport.Sheets[pSheet].Rows.FirstOrDefault(r => r.Contains(pText));
        }

        private static string create()
        {
            string lServer = Environment.GetEnvironmentVariable("TORTEBEX_PG");
            if (string.IsNullOrEmpty(lServer))
            {
                Process lProcess = Process.Start(new ProcessStartInfo("bash", Path.Combine(RepoRoot, "stubs", "postgres.sh")) { RedirectStandardOutput = true });
                lServer = lProcess.StandardOutput.ReadToEnd().Trim();
                lProcess.WaitForExit();
            }
            return TSqlDatabase.Create(lServer, "tortebex_tests", Path.Combine(RepoRoot, "BelraBex", "database", "schema.sql"));
        }
    }
}
