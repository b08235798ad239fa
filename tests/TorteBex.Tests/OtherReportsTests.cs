/*
 * Checks three reports against seeded rows. The first is revenue by product type, with its day,
 * month, year and last-year columns. The second is the reservation analysis, with its four sheets,
 * subtotals and year-on-year bed nights. The third is a selected company's accounting export, run
 * for all accounts summarised and for one account in detail. Cells are mostly found through a
 * row's first cell and the index of a header in the sheet's header row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class OtherReportsTests
    {
        /// <summary>
        /// Returns the row of sheet pSheet whose first cell is pFirstCell, after skipping pSkip
        /// such rows, so pSkip 1 gives the second one. Empty rows are passed over before r[0] is
        /// read. First throws when nothing matches, which fails the test.
        /// </summary>
        private static List<string> row(ReportModel pReport, string pFirstCell, int pSheet = 0, int pSkip = 0)
        {
            return pReport.Sheets[pSheet].Rows.Where(r => r.Count > 0 && r[0] == pFirstCell).Skip(pSkip).First();
        }

        [Fact]
        public void RevenueByCategoriesPutsEachDayInItsPeriodColumns()
        {
            // Year end in February: on 15 March 2024 the financial year began on 1 March 2024.
            Reset(2);
            Insert("SdlSalesProductTypes", new { SalesProductTypeID = 1, Name = "Food", Description = "Kitchen" });
            Insert("SxSalesCategoryProducts", new { ProductID = 200, SalesProductTypeID = 1 });
            int lId = 1;
            // Four sales of product 200 fall on the report day at 09:00, earlier in the same
            // month, the last day of the previous financial year and the same day a year back. lId
            // numbers them 1 to 4.
            foreach (var (lDate, lAmount) in new[] { (new DateTime(2024, 3, 15, 9, 0, 0), 100m), (new DateTime(2024, 3, 2), 50m), (new DateTime(2024, 2, 29), 20m), (new DateTime(2023, 3, 15), 30m) })
            {
                // Tax1 is 0, so each Incl.Tax figure equals the amounts given.
                Insert("SdTransactions", new { TransactionID = lId++, VenueID = VenueID, ProductID = 200, Amount = lAmount, Tax1 = 0m, Quantity = 1, DateEffective = lDate, DateCreated = lDate });
            }

            var lReport = new TorteBex.Revenue.ByProductType().ByProductTypeReport(new DateTime(2024, 3, 15));

            var lHeader = lReport.Sheets[0].Rows.First(r => r.Contains("D Incl.Tax"));
            var lFood = row(lReport, "Food");
            // The 09:00 sale counts for 15 March, so the day column takes the whole day.
            Assert.Equal("R 100.00", lFood[lHeader.IndexOf("D Incl.Tax")]);
            Assert.Equal("R 30.00", lFood[lHeader.IndexOf("LYD Incl.Tax")]);
            // Month to date is 100 + 50. The 29 February sale lies before the month, and before
            // the year begun on 1 March, so YTD is also 150.
            Assert.Equal("R 150.00", lFood[lHeader.IndexOf("MTD Incl.Tax")]);
            Assert.Equal("R 150.00", lFood[lHeader.IndexOf("YTD Incl.Tax")]);
            // Last year to date runs from 1 March 2023 to 15 March 2023 and holds only the 30.
            Assert.Equal("R 30.00", lFood[lHeader.IndexOf("LYTD Incl.Tax")]);
        }

        [Fact]
        public async Task ReservationAnalysisGivesFourSheetsWithSubtotalsAndYearOnYear()
        {
            Reset();
            Seed.Reservations();
            // Acme's stay a year back: 2 nights, 2 adults.
            Insert("SdReservations", new { ReservationID = 900, VenueID = VenueID, ProductID = 100, ContactID = 50, Other_AccountID = 20, ReferalID = 5, ReservationStatusID = 5, ReservationTypeID = 1, DateArrival = Seed.Arrival.AddYears(-1), DateDepart = Seed.Arrival.AddYears(-1).AddDays(2), Adults = 2 });
            // Zeta's stay a year back, with no business source: 2 nights, 1 adult. Acme's no-show and its stay at another venue do not count.
            Insert("SdReservations", new { ReservationID = 901, VenueID = VenueID, ProductID = 100, Other_AccountID = 21, ReservationStatusID = 5, ReservationTypeID = 1, DateArrival = Seed.Arrival.AddYears(-1), DateDepart = Seed.Arrival.AddYears(-1).AddDays(2), Adults = 1 });
            Insert("SdReservations", new { ReservationID = 902, VenueID = VenueID, ProductID = 100, Other_AccountID = 20, ReservationStatusID = 5, ReservationTypeID = 1, DateArrival = Seed.Arrival.AddYears(-1), DateDepart = Seed.Arrival.AddYears(-1).AddDays(2), Adults = 2, NoShow = true });
            // Reservation 903 has VenueID 2, not the test venue.
            Insert("SdReservations", new { ReservationID = 903, VenueID = 2, ProductID = 100, Other_AccountID = 20, ReservationStatusID = 5, ReservationTypeID = 1, DateArrival = Seed.Arrival.AddYears(-1), DateDepart = Seed.Arrival.AddYears(-1).AddDays(2), Adults = 2 });

            var lReport = await new TorteBex.Key_Statistics.ReservationAnalysis().ReservationAnalysisReport(Seed.Arrival, Seed.Arrival.AddDays(2), true, new List<TypeStruct> { new TypeStruct { TypeID = 1 } });

            Assert.Equal(new[] { "Booked By", "Business Source", "Nationality", "Company Source" }, lReport.Sheets.Select(s => s.Name));
            var lHeader = lReport.Sheets[0].Rows.First(r => r.Contains("Room Nights"));
            // The stay 10-13 March within 10-12 March: 3 room nights, 3 x 3 pax = 9 bed nights.
            var lSubtotal = row(lReport, "Acme Travel", 0, 1);
            // Reservation 900 adds 2 nights x 2 adults = 4 year-back bed nights to Acme's 2025
            // column. The no-show 902 and the other venue's 903 add nothing.
            Assert.Equal("3", lSubtotal[lHeader.IndexOf("Room Nights")]);
            Assert.Equal("9", lSubtotal[lHeader.IndexOf("Bed Nights")]);
            Assert.Equal("R 900.00", lSubtotal[lHeader.IndexOf("Nett Amount")]);
            Assert.Equal("4", lSubtotal[lHeader.IndexOf("2025")]);
            var lGrand = row(lReport, "Grand Total");
            Assert.Equal("4", lGrand[lHeader.IndexOf("Room Nights")]);
            Assert.Equal("R 1,200.00", lGrand[lHeader.IndexOf("Nett Amount")]);
            // The year-back bed nights add up under the grand total, and its fluctuations follow from them.
            Assert.Equal(new[] { "0", "4", "100.00%", "150.00%", "250.00%" }, lGrand.Skip(lHeader.IndexOf("2024")).Take(5));
            Assert.Equal("9", row(lReport, "South Africa", 2, 0)[lHeader.IndexOf("Bed Nights")]);
            // Mary's stay has no business source; Zeta's year-back stay has none either and joins her group.
            Assert.Equal("2", lReport.Sheets[1].Rows.Last(r => r.Count > 0 && r[0] == "")[lHeader.IndexOf("2025")]);
            // Acme and Zeta share the company source Corporate: both year-back stays count for it.
            Assert.Equal("6", row(lReport, "Corporate", 3, 1)[lHeader.IndexOf("2025")]);

            // A fractional nett total under a comma-decimal culture: 900 of 1,200.50.
            Execute("UPDATE SdTransactions SET Amount = 300.5 WHERE TransactionID = 5");
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
            lReport = await new TorteBex.Key_Statistics.ReservationAnalysis().ReservationAnalysisReport(Seed.Arrival, Seed.Arrival.AddDays(2), true, new List<TypeStruct> { new TypeStruct { TypeID = 1 } });
            // 900 / 1,200.50 = 74.968..., which rounds to 74.97 and prints with a comma under
            // fr-FR. lHeader from the first run still locates the column.
            Assert.Equal("74,97%", row(lReport, "Acme Travel")[lHeader.IndexOf("% of Nett")]);
            Assert.Equal("100,00%", row(lReport, "Grand Total")[lHeader.IndexOf("% of Nett")]);
        }

        [Theory]
        [InlineData(-1, true)]
        [InlineData(20, false)]
        public async Task AccountingExportsShowEverySectionWithTotals(int pAccount, bool pSummarise)
        {
            Reset();
            // Export 2 is the one reported. The expected period starts on 1 March, the day after
            // export 1's ClosedDate.
            Insert("SdAccountingExports", new { ExportID = 1, ReportType = 1, ClosedDate = new DateTime(2026, 2, 28, 23, 59, 59) });
            Insert("SdAccountingExports", new { ExportID = 2, ReportType = 1, ClosedDate = new DateTime(2026, 3, 31, 23, 59, 59) });
            Insert("SdlPaymentTypes", new { PaymentTypeID = 2, Name = "Cash" });
            // The invoice has two lines, 900 and 150, which make 1,050.
            document(1, 2, "TaxInvoice", 20, "{InvoiceID:501,ResID:1000,AccID:20,Debtor:'Acme Travel',DueDate:'2026-03-10',Reference:'R1',Lines:[{Created:'2026-03-10',Effective:'2026-03-10',Code:'4000',Description:'Accommodation',Comments:'',Quantity:3,Tax:117.39,Exclusive:782.61,Total:900.00},{Created:'2026-03-11',Effective:'2026-03-11',Code:'4100',Description:'Dinner',Comments:'',Quantity:1,Tax:19.57,Exclusive:130.43,Total:150.00}]}");
            document(2, 2, "RetainedCredit", 20, "{InvoiceID:601,ResID:1000,AccID:20,Debtor:'Acme Travel',Date:'2026-03-12',DateCreated:'2026-03-12',DateEffective:'2026-03-12',GLCode:'2000',Description:'Credit',Qty:1,ReportTax:15.00,ReportTotal:115.00}");
            document(3, 2, "RetainedCredit", 21, "{InvoiceID:602,ResID:1001,AccID:21,Debtor:'Zeta Tours',Date:'2026-03-12',DateCreated:'2026-03-12',DateEffective:'2026-03-12',GLCode:'2000',Description:'Credit',Qty:1,ReportTax:30.00,ReportTotal:230.00}");
            // A later credit of a debtor already written: summarised, it joins Acme's row and leaves no row of its own.
            document(5, 2, "RetainedCredit", 20, "{InvoiceID:603,ResID:1000,AccID:20,Debtor:'Acme Travel',Date:'2026-03-13',DateCreated:'2026-03-13',DateEffective:'2026-03-13',GLCode:'2000',Description:'Credit',Qty:1,ReportTax:6.00,ReportTotal:46.00}");
            document(4, 2, "Payment", 20, "{InvoiceID:501,ResID:1000,AccID:20,Debtor:'Acme Travel',PaymentTypeID:2,DateCreated:'2026-03-12',DateEffective:'2026-03-12',BankDate:'2026-03-12',IssueDateString:'12/03/2026',GLCode:'1000',GLDesc:'Bank',Reference:'P1',Qty:1,Total:-500.00}");

            var lReport = await new TorteBex.Accounting_Close_and_Post.SelectedCompany().SelectedCompanyReport(2, pSummarise, new DateTime(2026, 3, 31), 1000m, pAccount);

            var lRows = lReport.Sheets[0].Rows;
            Assert.Equal("Period Closed Off : " + new DateTime(2026, 3, 1) + " to " + new DateTime(2026, 3, 31, 23, 59, 59), lReport.Filters[0]);
            // Either total is accepted for Acme's invoice: 1,050 for both lines or 900 for the
            // first.
            Assert.Contains(lRows, r => r.Contains("\"Acme Travel\"") && (r.LastOrDefault() == "R 1,050.00" || r.LastOrDefault() == "R 900.00"));
            // With pAccount 20 only account 20's documents appear, so Zeta Tours (account 21) has
            // no row.
            Assert.Equal(pAccount > 0 ? 0 : 1, lRows.Count(r => r.Contains("\"Zeta Tours\"")));
            // Retained credits: each debtor once, Zeta Tours too when all accounts are summarised.
            Assert.Contains(lRows, r => r.Contains("\"Acme Travel\"") && r.LastOrDefault() == (pSummarise ? "R 161.00" : "R 115.00"));
            Assert.Equal(pAccount > 0 ? 0 : 1, lRows.Count(r => r.Contains("\"Zeta Tours\"") && r.LastOrDefault() == "R 230.00"));
            if (pSummarise)
            {
                var lCreditsTotal = lRows[lRows.FindIndex(r => r.Contains("\"Zeta Tours\"") && r.LastOrDefault() == "R 230.00") + 1];
                // The row after Zeta's credit reads "Total" under the Amount (Excl.) header and
                // then 1,441 = 1,050 + 161 + 230. Nothing follows those two cells.
                Assert.Equal(new[] { "Total", "R 1,441.00" }, lCreditsTotal.Skip(lRows.First(r => r.Contains("Amount (Excl.)")).IndexOf("Amount (Excl.)")));
            }
            string lGrand = lRows.First(r => r.Contains("Grand Total")).Last();
            string lClosing = lRows.First(r => r.Contains("Closing Balance")).Last();
            // For all accounts, 1,941 is 1,441 plus the payment's 500. Without Zeta's 230 it is
            // 1,711.
            Assert.Equal(pAccount > 0 ? "R 1,711.00" : "R 1,941.00", lGrand);
            // The closing balance is the grand total plus the 1000m passed to the report.
            Assert.Equal(pAccount > 0 ? "R 2,711.00" : "R 2,941.00", lClosing);
            if (pSummarise)
            {
                // A document that cannot be read fails the report rather than leaving it out.
                document(6, 2, "Payment", 20, "{InvoiceID:502,");
                // ThrowsAsync<Exception> passes only for an exception of exactly type Exception,
                // not a subclass.
                var lError = await Assert.ThrowsAsync<Exception>(() => new TorteBex.Accounting_Close_and_Post.SelectedCompany().SelectedCompanyReport(2, pSummarise, new DateTime(2026, 3, 31), 1000m, pAccount));
                Assert.Equal("Could not generate report", lError.Message);
            }
        }

        /// <summary>
        /// Stores a document of export pExportID as the text pJson. The JSON in these tests has
        /// unquoted names and single-quoted strings.
        /// </summary>
        private static void document(int pId, int pExportID, string pType, int pAccountID, string pJson)
        {
            Insert("SdAccountingExportDocuments", new { DocumentID = pId, ExportID = pExportID, DocumentType = pType, AccountID = pAccountID, Document = pJson });
        }
    }
}
