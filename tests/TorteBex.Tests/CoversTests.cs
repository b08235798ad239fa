/*
 * Checks the covers report for 5 to 6 March 2026 against tabs seeded at two terminals of revenue
 * centre 1. The report gives a row per tab, a totals row per day and a grand totals row for the
 * period. Each row carries covers, sales, sales less tax, expenses, payments and income per head.
 */
using System;
using System.Threading.Tasks;
using TorteBex.POS_And_Stock;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class CoversTests
    {
        [Fact]
        public async Task TabsOnTwoDaysGiveEachDaysTotalsAndTheGrandTotal()
        {
            Reset();
            Insert("SdlPOSRevenueCentres", new { POSRevenueId = 1, Name = "Restaurant" });
            Insert("SdPOSTerminals", new { TerminalNo = 7, RevGroup = 1 });
            Insert("SdPOSTerminals", new { TerminalNo = 8, RevGroup = 1 });
            Insert("SdUsers", new { UserID = 3, FirstName = "Ann", LastName = "Lee" });
            Insert("SdPosTabs", new { PosTabID = 1, Name = "Table 1", Open_POSTerminalID = 7, UserID = 3, DateCreated = new DateTime(2026, 3, 5, 12, 0, 0), Covers = 2 });
            Insert("SdPosTabs", new { PosTabID = 2, Name = "Table 2", Open_POSTerminalID = 7, UserID = 3, DateCreated = new DateTime(2026, 3, 6, 19, 0, 0), Covers = 3 });
            // Tab 1: sales 100 (tax 15) and 20 (tax 3), a cancelled sale, an expense and a payment.
            Insert("SdTransactions", new { TransactionID = 1, PosTabID = 1, ProductID = 10, Amount = 100m, Tax1 = 15m, TerminalID = 7 });
            Insert("SdTransactions", new { TransactionID = 2, PosTabID = 1, ProductID = 11, Amount = 20m, Tax1 = 3m, TerminalID = 7 });
            // Transaction 3 carries a Cancel_TransactionID, and tab 1's expected sales of R 120.00
            // (100 + 20) show that it is left out.
            Insert("SdTransactions", new { TransactionID = 3, PosTabID = 1, ProductID = 11, Amount = 50m, Tax1 = 5m, Cancel_TransactionID = 99, TerminalID = 7 });
            // The expense and the payment keep their own columns with their negative amounts, and
            // add nothing to sales.
            Insert("SdTransactions", new { TransactionID = 4, PosTabID = 1, ExpenseTypeID = 1, Amount = -10m, TerminalID = 7 });
            Insert("SdTransactions", new { TransactionID = 5, PosTabID = 1, PaymentTypeID = 2, Amount = -110m, TerminalID = 7 });
            Insert("SdTransactions", new { TransactionID = 6, PosTabID = 2, ProductID = 10, Amount = 90m, Tax1 = 9m, TerminalID = 7 });
            // Tab 3 on the first day at the second terminal: it joins that day's rows and totals.
            Insert("SdPosTabs", new { PosTabID = 3, Name = "Table 3", Open_POSTerminalID = 8, UserID = 3, DateCreated = new DateTime(2026, 3, 5, 13, 0, 0), Covers = 3 });
            Insert("SdTransactions", new { TransactionID = 7, PosTabID = 3, ProductID = 10, Amount = 60m, Tax1 = 6m, TerminalID = 8 });

            // The 6 March tab opened at 19:00 is on the report, so the end date takes in that
            // whole day.
            var lReport = await new Covers().CoversReport(new DateTime(2026, 3, 5), new DateTime(2026, 3, 6));

            Assert.Equal("Covers", lReport.Header);
            Assert.Equal(new[] { 1 }, lReport.Sheets[0].ColumnHeaderRows);
            var lTab = Row(lReport, 2);
            // Sales less tax is 120 - (15 + 3) = 102, and income per head is 120 / 2 covers = 60.
            // The date prints day first.
            Assert.Equal(new[] { "Table 1", "7", "05/03/2026 12:00:00", "Ann Lee", "2", "R 120.00", "R 102.00", "-R 10.00", "-R 110.00", "R 60.00" }, lTab);
            // Table 3 follows Table 1 within the first day, and was opened an hour later.
            Assert.Equal("Table 3", Row(lReport, 3)[0]);
            // The income per head of a day and of the period is its sales over its covers: 180 / 5 and 270 / 8.
            Assert.Equal(new[] { "", "", "", "Totals :", "5", "R 180.00", "R 156.00", "-R 10.00", "-R 110.00", "R 36.00" }, Row(lReport, 4));
            Assert.Equal("Table 2", Row(lReport, 6)[0]);
            // The second day has no expense or payment, so those columns show R 0.00. Sales less
            // tax is 90 - 9 = 81.
            Assert.Equal(new[] { "", "", "", "Totals :", "3", "R 90.00", "R 81.00", "R 0.00", "R 0.00", "R 30.00" }, Row(lReport, 7));
            // The grand totals add up both days: covers 5 + 3, sales 180 + 90 and sales less tax
            // 156 + 81.
            Assert.Equal(new[] { "", "", "", "Totals :", "8", "R 270.00", "R 237.00", "-R 10.00", "-R 110.00", "R 33.75" }, Row(lReport, 10));
        }
    }
}
