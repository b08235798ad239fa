/*
 * Checks the stock, goods-received, deposits and invoice reports over rows each test seeds on top
 * of Seed. The stock helper sets up a recipe, stock balances and point-of-sale sales for the daily
 * prep sheet. The orders helper adds two goods-received orders, one of them foreign. The deposits
 * test adds deposit payments on reservation 1000, and the invoices test adds invoices over its
 * transactions. Tests compare whole rows or single cells with the formatted text the reports
 * produce.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Infrastructure.Common.Models;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class StockAndDepositsTests
    {
        /// <summary>
        /// Returns the first row whose first cell is pFirstCell, after skipping pSkip earlier
        /// matches. This is needed where the same key opens rows in several sections, such as the
        /// applied and received rows for 1000.
        /// </summary>
        private static System.Collections.Generic.List<string> row(ReportModel pReport, string pFirstCell, int pSkip = 0)
        {
            return pReport.Sheets[0].Rows.Where(r => r.Count > 0 && r[0] == pFirstCell).Skip(pSkip).First();
        }

        /// <summary>
        /// Burger is a recipe of two buns each. Three burgers and two colas are sold from the
        /// Kitchen on Arrival, against 40 buns and 3 colas in stock with a re-order level of 5.
        /// </summary>
        private static void stock()
        {
            Seed.Lookups();
            Insert("SdlStorageAreas", new { AreaID = 1, Name = "Kitchen" });
            Insert("SdlProducts", new { ProductID = 400, ProductTypeID = 2, Name = "Burger", IsRecipe = true });
            Insert("SdlProducts", new { ProductID = 401, ProductTypeID = 2, Name = "Bun", StockItem = true, ReOrderLevel = 5m });
            Insert("SdlProducts", new { ProductID = 402, ProductTypeID = 2, Name = "Cola", StockItem = true, ReOrderLevel = 5m });
            Insert("SdlRecipeLines", new { RecipeLineID = 1, MasterProductID = 400, ProductID = 401, Quantity = 2m, DateEffective = new DateTime(2026, 1, 1) });
            Insert("SdStockBalances", new { ProductID = 401, StorageAreaID = 1, Balance = 40m });
            Insert("SdStockBalances", new { ProductID = 402, StorageAreaID = 1, Balance = 3m });
            Insert("SdTransactions", new { TransactionID = 1, PosTabID = 1, StorageAreaID = 1, ProductID = 400, Amount = 240m, Quantity = 3, DateEffective = Seed.Arrival, DateCreated = Seed.Arrival });
            Insert("SdTransactions", new { TransactionID = 2, PosTabID = 1, StorageAreaID = 1, ProductID = 402, Amount = 40m, Quantity = 2, DateEffective = Seed.Arrival, DateCreated = Seed.Arrival });
        }

        [Fact]
        public async Task PrepSheet()
        {
            Reset();
            stock();
            var lReport = await new TorteBex.POS_And_Stock.DailyPrepSheet().DailyPrepSheetReport(Seed.Arrival, Seed.Arrival);

            Assert.Contains(lReport.Sheets[0].Rows, r => r.Count == 1 && r[0] == "Kitchen");
            Assert.Equal(new[] { "Burger", "R 240.00", "3", "Units", "n/a", "n/a", "n/a" }, row(lReport, "Burger"));
            // The recipe takes 2 buns, so 3 burgers took 6; 40 left, above the re-order level.
            Assert.Equal(new[] { "   Bun", "", "6", "Units", "40", "Units", "5" }, row(lReport, "   Bun"));
            // The 3 colas on hand are below the re-order level of 5, which adds the Re-Order cell.
            Assert.Equal(new[] { "Cola", "R 40.00", "2", "Units", "3", "Units", "5", "Re-Order" }, row(lReport, "Cola"));
        }

        /// <summary>
        /// PO1 is from Acme (supplier 20), received by ann on Arrival, with dinner and a case
        /// product. PO2 is from Zeta (21), received by bob a day earlier in currency 840 at rate
        /// 18, with one of its five units returned.
        /// </summary>
        private static void orders()
        {
            Seed.Lookups();
            Insert("SdlStorageAreas", new { AreaID = 1, Name = "Kitchen" });
            Insert("SdlCurrencies", new { CurrencyNumber = 840, Symbol = "$" });
            Insert("SdlGoodsReceivedHeader", new { OrderNumber = "PO1", InvoiceNumber = "INV1", SupplierID = 20, StorageAreaID = 1, ReceivingUserID = 3, DateTimeReceived = Seed.Arrival, DateCreated = Seed.Arrival, InvoiceAmount = 230m, DiscountAmount = 0m, DeliveryCost = 0m });
            Insert("SdlGoodsReceivedDetail", new { GoodsID = 1, OrderNumber = "PO1", ProductID = 200, NumUnitsReceived = 10m, UnitPrice = 20m, TaxPerc = 15m, NumUnitsReturned = 0m });
            // Cases of 12 bottles: 2.5 cases are 2 cases and 6 bottles.
            Insert("SdlProducts", new { ProductID = 410, ProductTypeID = 2, Name = "Wine case", StockItem = true, SalesQuantity = 12m, SmallUnitsProductID = 411 });
            Insert("SdlProducts", new { ProductID = 411, ProductTypeID = 2, Name = "Wine bottle", StockItem = true, SalesQuantity = 1m, IsSmallProduct = true });
            Insert("SdlGoodsReceivedDetail", new { GoodsID = 3, OrderNumber = "PO1", ProductID = 410, NumUnitsReceived = 2.5m, UnitPrice = 120m, TaxPerc = 0m, NumUnitsReturned = 0m });
            Insert("SdlGoodsReceivedHeader", new { OrderNumber = "PO2", InvoiceNumber = "INV2", SupplierID = 21, StorageAreaID = 1, ReceivingUserID = 4, DateTimeReceived = Seed.Arrival.AddDays(-1), DateCreated = Seed.Arrival, InvoiceAmount = 50m, CurrencyNumber = 840, ForeignRate = 18m });
            Insert("SdlGoodsReceivedDetail", new { GoodsID = 2, OrderNumber = "PO2", ProductID = 100, NumUnitsReceived = 5m, UnitPrice = 10m, TaxPerc = 0m, NumUnitsReturned = 1m });
        }

        [Fact]
        public async Task GoodsReceived()
        {
            Reset();
            orders();
            // Lower-case po1 must still find order PO1.
            var lOne = await new TorteBex.POS_And_Stock.GoodsReceived().SelectedGoodsReceivedReport("po1");
            // The order header row starts with the receipt date and time; cell 8 holds the
            // supplier name.
            Assert.Equal("Acme Travel", row(lOne, "10/03/2026 00:00")[8]);
            // Invoice Total (Incl.): dinner 200 with 15% tax and wine 300 without.
            Assert.Equal("R 530.00", row(lOne, "10/03/2026 00:00")[11]);
            // 10 dinners at 20 come to 200, with 15% tax of 30.
            Assert.Equal(new[] { "Dinner", "10.0000 x Units", "", "R 20.00", "15.0000%", "R 30.00", "R 200.00", "0.0000 x Units" }, row(lOne, "Dinner"));
            Assert.Equal(new[] { "Wine case", "2 x Units", "6.0000 x Units" }, row(lOne, "Wine case").Take(3));
            Assert.DoesNotContain(lOne.Sheets[0].Rows, r => r.Contains("PO2"));

            // By supplier Acme's order comes first, by date Zeta's (received a day earlier); the
            // foreign order is also shown in dollars at its rate.
            foreach (bool lByDate in new[] { false, true })
            {
                // lByDate switches the ordering between supplier and received date.
                var lPeriod = await new TorteBex.POS_And_Stock.GoodsReceived().GoodsReceivedReport(Seed.Arrival.AddDays(-1), Seed.Arrival.AddDays(2), lByDate, false, -1, false);
                var lOrders = lPeriod.Sheets[0].Rows.Where(r => r.Contains("PO1") || r.Contains("PO2")).Select(r => r[2]).ToList();
                Assert.Equal(lByDate ? new[] { "PO2", "PO1" } : new[] { "PO1", "PO2" }, lOrders);
                // 720 matches (5 received − 1 returned) × 10 × 18.
                Assert.Equal("$ 720.00", lPeriod.Sheets[0].Rows.First(r => r.Contains("PO2")).Last());
            }

            // User 4, bob, received only PO2.
            var lBob = await new TorteBex.POS_And_Stock.GoodsReceived().GoodsReceivedReport(Seed.Arrival.AddDays(-1), Seed.Arrival.AddDays(2), true, false, 4, false);
            Assert.DoesNotContain(lBob.Sheets[0].Rows, r => r.Contains("PO1"));
            // Room 1 is product 100 from PO2: 5 units at 10 for 50, with 1 returned.
            Assert.Equal(new[] { "Room 1", "5.0000 x Units", "", "R 10.00", "0.0000%", "R 0.00", "R 50.00", "1.0000 x Units" }, row(lBob, "Room 1"));
        }

        [Fact]
        public async Task Deposits()
        {
            Reset();
            Seed.Reservations();
            Insert("SdlPaymentTypes", new { PaymentTypeID = 32, Name = "EFT deposit", IsDeposit = true });
            // A -400 deposit captured and effective 20 days before arrival, and a -300 EFT deposit
            // captured 10 days before but effective on Arrival.
            Insert("SdTransactions", new { TransactionID = 20, ReservationID = 1000, VenueID = VenueID, PaymentTypeID = 31, Amount = -400m, UserID = 3, Comments = "Deposit", DateCreated = Seed.Arrival.AddDays(-20), DateEffective = Seed.Arrival.AddDays(-20), BankDate = Seed.Arrival.AddDays(-20) });
            Insert("SdTransactions", new { TransactionID = 21, ReservationID = 1000, VenueID = VenueID, PaymentTypeID = 32, Amount = -300m, UserID = 3, Comments = "EFT", DateCreated = Seed.Arrival.AddDays(-10), DateEffective = Seed.Arrival, BankDate = Seed.Arrival.AddDays(-10) });
            // A cancellation fee of 100 and a refund of 60, shared over the payments effective after their capture day (the EFT's -300).
            Insert("SdTransactions", new { TransactionID = 22, ReservationID = 1000, VenueID = VenueID, ProductID = 900, Amount = 100m, DateCreated = Seed.Arrival, DateEffective = Seed.Arrival });
            Insert("SdTransactions", new { TransactionID = 23, ReservationID = 1000, VenueID = VenueID, ExpenseTypeID = 4, Amount = 60m, DateCreated = Seed.Arrival, DateEffective = Seed.Arrival });
            // The range starts 30 days back, so both captures fall inside it.
            var lReport = await new TorteBex.Deposits.ReceivedAndApplied().ReceivedAndAppliedReport(Seed.Arrival.AddDays(-30), Seed.Arrival.AddDays(2));

            // Applied: the deposit-type payment whose effective date is in the range.
            Assert.Equal(new[] { "1000", "28/02/2026", "28/02/2026", "10/03/2026", "Guest", "Mr Smith", "10/03/2026", "13/03/2026", "EFT", "-R 300.00", "Ann Lee", "Confirmed", "R 100.00", "R 60.00" }, row(lReport, "1000"));
            // Columns 9, 12 and 13 of the first Total row: the payment, the fee and the refund.
            Assert.Equal(new[] { "-R 300.00", "R 100.00", "R 60.00" }, row(lReport, "Total").Where((c, i) => i == 9 || i >= 12));
            // Received: both deposits taken in the range.
            Assert.Equal("-R 400.00", row(lReport, "1000", 1)[9]);
            // The received total of -700 is -400 plus -300.
            Assert.Equal("-R 700.00", row(lReport, "Total", 1)[9]);
        }

        [Fact]
        public async Task Invoices()
        {
            Reset();
            Seed.Reservations();
            // The currency rate 18.5 appears as the last cell of the invoice row.
            Execute("UPDATE SdReservations SET CurrencyRate = 18.5 WHERE ReservationID = 1000");
            Insert("SdInvoices", new { InvoiceID = 501, ReservationID = 1000, AccountID = 20, UserID = 3, IssueDate = Seed.Arrival.AddDays(3), DateCreated = Seed.Arrival.AddDays(3), ESDInvoiceNumber = "ESD-1" });
            // Invoice 501 covers the 900 accommodation, the 150 dinner and the -500 payment.
            Insert("SxInvoiceTransaction", new { InvoiceID = 501, TransactionID = 1, Amount = 900m });
            Insert("SxInvoiceTransaction", new { InvoiceID = 501, TransactionID = 2, Amount = 150m });
            Insert("SxInvoiceTransaction", new { InvoiceID = 501, TransactionID = 3, Amount = -500m, IsPayment = true });
            // Invoice 502 is cancelled the day after it was issued.
            Insert("SdInvoices", new { InvoiceID = 502, ReservationID = 1001, UserID = 3, IssueDate = Seed.Arrival, DateCreated = Seed.Arrival, IsCancelled = true, CancelDate = Seed.Arrival.AddDays(1) });
            // By effective date (0) and by created date (1), one instance building both.
            var lInvoices = new TorteBex.Invoices.InvoiceDetails();
            for (int lByDate = 0; lByDate < 2; lByDate++)
            {
                var lReport = await lInvoices.GetInvoiceDetailsReport(Seed.Arrival, Seed.Arrival.AddDays(3), lByDate, true);
                // Only row 1 is marked as a column header row.
                Assert.Equal(new[] { 1 }, lReport.Sheets[0].ColumnHeaderRows);
                Assert.DoesNotContain(lReport.Sheets[0].Rows, r => r.Contains("502"));
                // 913.04 is the 1,050 of charges less their 136.96 tax (117.39 + 19.57); 550 is
                // 1,050 less the 500 payment.
                Assert.Equal(new[] { "501", "ESD-1", "13/03/2026", "13/03/2026", "Ann", "1000", "10/03/2026", "13/03/2026", "3", "Smith - John", "Acme Travel",
                    "R 0.00", "R 0.00", "R 913.04", "R 0.00", "R 136.96", "R 1,050.00", "-R 500.00", "R 0.00", "R 0.00", "R 550.00", "18.5" }, row(lReport, "501"));
                Assert.Equal("R 550.00", row(lReport, "Total")[20]);
            }
            // Cancelled invoices (2): those cancelled in the period.
            var lCancelled = await new TorteBex.Invoices.InvoiceDetails().GetInvoiceDetailsReport(Seed.Arrival, Seed.Arrival.AddDays(3), 2, true);
            Assert.Equal("502", Row(lCancelled, 2)[0]);
            Assert.DoesNotContain(lCancelled.Sheets[0].Rows, r => r.Contains("501"));
            // A range with no invoices must give the message No Values were returned.
            var lNone = await new TorteBex.Invoices.InvoiceDetails().GetInvoiceDetailsReport(Seed.Arrival.AddDays(5), Seed.Arrival.AddDays(6), 0, false);
            Assert.Contains(lNone.Sheets[0].Rows, r => r.Contains("No Values were returned."));
        }
    }
}
