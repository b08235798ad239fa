/*
 * Checks two revenue reports against Seed's rows plus transactions each test adds.
 * TotalRevenueSelected is tested on its reservations, accounts and casual-sales sections.
 * TotalRevCMS is tested in both its normal and alternate layouts. A third test checks that
 * unticked statuses leave bookings out of both reports. Options come from
 * ReservationByTests.AllStatuses, and values are read by row key and heading.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Infrastructure.Common.Models;
using TorteBex.Conference;
using TorteBex.Revenue;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class RevenueTests
    {
        /// <summary>
        /// Uses the first row containing pHeading as the header and the first row containing
        /// pRowKey as the data row. LastIndexOf takes the rightmost column when a heading appears
        /// more than once in the header.
        /// </summary>
        private static string cell(ReportModel pReport, string pRowKey, string pHeading)
        {
            var lRows = pReport.Sheets[0].Rows;
            var lHeader = lRows.First(r => r.Contains(pHeading));
            return lRows.First(r => r.Contains(pRowKey))[lHeader.LastIndexOf(pHeading)];
        }

        [Fact]
        public async Task TotalRevenueListsReservationsAccountsAndCasualSales()
        {
            Reset();
            Seed.Reservations();
            // Charged to an account without a reservation, and a casual sale by Ann with neither.
            Insert("SdTransactions", new { TransactionID = 10, AccountID = 20, VenueID = VenueID, ProductID = 200, Amount = 80m, Tax1 = 10m, Quantity = 1, DateCreated = Seed.Arrival, DateEffective = Seed.Arrival });
            Insert("SdTransactions", new { TransactionID = 11, VenueID = VenueID, UserID = 3, ProductID = 200, Amount = 40m, Tax1 = 5m, Quantity = 1, DateCreated = Seed.Arrival, DateEffective = Seed.Arrival });
            // Bob's casual room sale belongs to his row alone.
            Insert("SdTransactions", new { TransactionID = 12, VenueID = VenueID, UserID = 4, ProductID = 100, Amount = 200m, Tax1 = 26m, Quantity = 1, DateCreated = Seed.Arrival, DateEffective = Seed.Arrival });
            var lOptions = ReservationByTests.AllStatuses(true);

            // Extra columns are on, so Booked By, reservation type and status appear in the
            // reservations section.
            var lReport = await new TotalRevenueSelected().TotalRevenueSelectedReport(Seed.Arrival, Seed.Arrival.AddDays(2), lOptions);

            var lRows = lReport.Sheets[0].Rows;
            Assert.Contains(lRows, r => r.Count == 1 && r[0] == "Reservations");
            Assert.Equal("R 900.00", cell(lReport, "1000", "Accom"));
            Assert.Equal("R 1,000.00", cell(lReport, "1000", "Nett Revenue"));
            // Mary Jones has no Booked By or Payment Resp.: the later columns keep their own fields.
            Assert.Equal("Guest", cell(lReport, "1001", "Booked By"));
            Assert.Equal("Standard", cell(lReport, "1001", "Reser. Type"));
            Assert.Equal("In House", cell(lReport, "1001", "Reser. Status"));

            // Rebuilt without extra columns before the accounts and casual-sales sections are
            // read.
            lRows = (await new TotalRevenueSelected().TotalRevenueSelectedReport(Seed.Arrival, Seed.Arrival.AddDays(2), ReservationByTests.AllStatuses())).Sheets[0].Rows;
            int lAccounts = lRows.FindIndex(r => r.Count == 1 && r[0] == "Accounts");
            // Two rows below the Accounts heading, past its header, is Acme's row, with the 80
            // charge as its last cell.
            Assert.Contains("Acme Travel", lRows[lAccounts + 2]);
            Assert.Equal("R 80.00", lRows[lAccounts + 2].Last());
            int lCasual = lRows.FindIndex(r => r.Count == 1 && r[0] == "Casual Sales");
            var lCasualHeader = lRows[lCasual + 1];
            // Casual-sale rows end with the username, which identifies Ann's and Bob's rows.
            var lAnn = lRows.Skip(lCasual).First(r => r.LastOrDefault() == "ann");
            Assert.Equal("R 40.00", lAnn[lCasualHeader.IndexOf("Nett Revenue")]);
            // Ann's sale is product 200, a dinner, so accommodation is 0 and all 40 is nett
            // revenue.
            Assert.Equal("R 0.00", lAnn[lCasualHeader.IndexOf("Accom")]);
            // Bob's sale is product 100, Room 1, so its 200 counts as accommodation.
            Assert.Equal("R 200.00", lRows.Skip(lCasual).First(r => r.LastOrDefault() == "bob")[lCasualHeader.IndexOf("Accom")]);
            // The casual total accommodation is Bob's 200 alone.
            Assert.Equal("R 200.00", lRows.Skip(lCasual + 2).First(r => r.Contains("Total"))[lCasualHeader.IndexOf("Accom")]);
        }

        /// <summary>
        /// The total 12,300 is each conference's 5,000 hall and 1,000 dinner, twice (12,000), plus
        /// the packaged 300 dinner.
        /// </summary>
        [Theory]
        [InlineData(false, "Conference Room Charges", "R 5,000.00", "Nett Revenue", "R 12,300.00")]
        [InlineData(true, "Conference", "R 5,000.00", "Revenue Incl. Tax", "R 12,300.00")]
        public async Task ConferenceRevenueInBothLayouts(bool pAlternate, string pHeading, string pValue, string pTotalHeading, string pTotal)
        {
            Reset();
            Seed.Lookups();
            Seed.Conferences();
            // A packaged dinner without tax: a package extra, not also a non-taxable charge.
            Insert("SdTransactions", new { TransactionID = 2010, ReservationID = 2000, VenueID = VenueID, ProductID = 200, Package_RateNameID = 2, Amount = 300m, Tax1 = 0m, Quantity = 1, DateCreated = Seed.Arrival, DateEffective = Seed.Arrival });

            var lReport = await new TotalRevCMS().TotalRevCMSReport(Seed.Arrival, Seed.Arrival.AddDays(1), pAlternate, ReservationByTests.AllStatuses(true));

            var lRows = lReport.Sheets[0].Rows;
            var lHeader = lRows.First(r => r.Contains(pHeading));
            // Row of conference 2000, the one without an invoice.
            var lExpo = lRows.First(r => r.Contains("2000"));
            Assert.Equal(pValue, lExpo[lHeader.IndexOf(pHeading)]);
            Assert.Equal(pTotal, lRows.Last(r => r.Contains("Total"))[lHeader.IndexOf(pTotalHeading)]);
            if (pAlternate)
            {
                // The conference without invoices shows n/a; the invoiced one its invoice.
                Assert.Equal("n/a", lExpo[0]);
                // 2002 carries invoice 501 from Seed.Conferences.
                Assert.Equal("501", lRows.First(r => r.Contains("2002"))[0]);
                Assert.Equal("R 300.00", lExpo[lHeader.IndexOf("Package Extras (Excl. Levies)")]);
                Assert.Equal("R 0.00", lExpo[lHeader.IndexOf("Non-Taxable Charges")]);
            }
        }

        [Fact]
        public async Task UntickedStatusesAreLeftOutOfBothRevenueReports()
        {
            Reset();
            Seed.Reservations();
            Seed.Conferences();
            // Moving 2002 to In House leaves each report one confirmed and one in-house booking,
            // so unticking Confirmed drops exactly one from each.
            Execute("UPDATE SdReservations SET ReservationStatusID = 3 WHERE ReservationID = 2002");
            var lOptions = ReservationByTests.AllStatuses();
            lOptions.Confirmed = false;

            var lTotal = await new TotalRevenueSelected().TotalRevenueSelectedReport(Seed.Arrival, Seed.Arrival.AddDays(2), lOptions);
            var lConference = await new TotalRevCMS().TotalRevCMSReport(Seed.Arrival, Seed.Arrival.AddDays(1), false, lOptions);

            Assert.DoesNotContain(lTotal.Sheets[0].Rows, r => r.Contains("1000"));
            Assert.Contains(lTotal.Sheets[0].Rows, r => r.Contains("1001"));
            Assert.DoesNotContain(lConference.Sheets[0].Rows, r => r.Contains("2000"));
            Assert.Contains(lConference.Sheets[0].Rows, r => r.Contains("2002"));
        }
    }
}
