using System;
using System.Globalization;
using System.IO;
using BelraBex;
using DatabaseHandlers;
using Infrastructure.Common.Models;
using Npgsql;
using Stubs;
using TorteBex.POS_And_Stock;

// Runs the Covers report on the SQL Server stand-in: creates the database "tortebex_example" from
// schema.sql with a few POS tabs, points DatabaseHandler at it, sets the active venue, prints the
// report's rows and saves Covers.xlsx.
// Usage: ReportExample <PostgreSQL connection string> [start yyyy-MM-dd] [end yyyy-MM-dd]
string lServer = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("TORTEBEX_PG");
DateTime lStart = args.Length > 1 ? DateTime.ParseExact(args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture) : new DateTime(2026, 3, 5);
DateTime lEnd = args.Length > 2 ? DateTime.ParseExact(args[2], "yyyy-MM-dd", CultureInfo.InvariantCulture) : lStart.AddDays(1);
string lSchema = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "BelraBex", "database", "schema.sql");

// The reports write dates as dd/MM/yyyy text, so they run under a dd/MM culture (see README).
CultureInfo.CurrentCulture = new CultureInfo("en-GB");
DatabaseHandler.ProviderFactory = TSqlProviderFactory.Instance;
DatabaseHandler.ConnectionString = TSqlDatabase.Create(lServer, "tortebex_example", lSchema);
using (NpgsqlConnection lConnection = new NpgsqlConnection(DatabaseHandler.ConnectionString))
{
    lConnection.Open();
    string lDay1 = lStart.ToString("yyyy-MM-dd"), lDay2 = lEnd.ToString("yyyy-MM-dd");
    new NpgsqlCommand("INSERT INTO SdlPOSRevenueCentres VALUES (1, 'Restaurant');" +
        "INSERT INTO SdPOSTerminals VALUES (7, 1);" +
        "INSERT INTO SdUsers (UserID, FirstName, LastName) VALUES (3, 'Ann', 'Lee');" +
        $"INSERT INTO SdPosTabs (PosTabID, Name, Open_POSTerminalID, UserID, DateCreated, Covers) VALUES (1, 'Table 1', 7, 3, '{lDay1} 12:00', 2), (2, 'Table 2', 7, 3, '{lDay2} 19:00', 3);" +
        "INSERT INTO SdTransactions (TransactionID, PosTabID, ProductID, Amount, Tax1, TerminalID) VALUES (1, 1, 10, 100, 15, 7), (2, 1, 11, 20, 3, 7), (3, 2, 10, 90, 9, 7);" +
        "INSERT INTO SdTransactions (TransactionID, PosTabID, PaymentTypeID, Amount, TerminalID) VALUES (4, 1, 2, -120, 7)", lConnection).ExecuteNonQuery();
}

SdlCache.ActiveVenue = new GarletorVenueInfoModel { VenueID = 1, Name = "Example Lodge", CurrencySymbol = "R", YearEnd = 2 };
ReportModel lReport = await new Covers().CoversReport(lStart, lEnd);

Console.WriteLine(lReport.Header + " " + lStart.ToString("d") + " - " + lEnd.ToString("d"));
foreach (System.Collections.Generic.List<string> lRow in lReport.Sheets[0].Rows)
{
    Console.WriteLine(string.Join(" | ", lRow));
}
File.WriteAllBytes("Covers.xlsx", lReport.Workbook);
Console.WriteLine("Saved Covers.xlsx");
