/*
 * Checks the reservation reports of ReservationBy against the rows Seed writes. Each test calls
 * Reset, seeds reservations 1000 and 1001 (or its own rows), builds a report, and reads cells from
 * the first sheet. It finds the header row that contains "Folio" and indexes each value by its
 * heading. The run helper maps a report name to its ReservationBy call over the shared range.
 * AllStatuses supplies the options most tests start from before they switch single flags.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;
using Stubs;
using TorteBex.Reservations;
using Wrapper;
using Xunit;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class ReservationByTests
    {
        /// <summary>
        /// The report range runs from 10 to 12 March 2026. Reservation 1000 arrives on the first
        /// day and 1001 on the second, so both qualify when selection is by arrival date.
        /// </summary>
        private static readonly DateTime mStart = Seed.Arrival, mEnd = Seed.Arrival.AddDays(2);

        /// <summary>
        /// Sets every reservation status flag and the Arrival date option, so each seeded
        /// reservation arriving in the range qualifies. pExtras turns all optional detail columns
        /// on or off together. Flags not named here, such as Departure, Capture, Voucher, NoCars
        /// and BookedByContact, keep their defaults and are set by individual tests.
        /// </summary>
        public static ReservationByStruct AllStatuses(bool pExtras = false)
        {
            return new ReservationByStruct
            {
                Provisional = true, Tentative = true, Confirmed = true, InHouse = true, ActiveOut = true, CheckedOut = true, Blocked = true, Arrival = true,
                Nationality = pExtras, BusSource = pExtras, Province = pExtras, CarReg = pExtras, BookedBy = pExtras, PayResp = pExtras, ResText1 = pExtras,
                ResText2 = pExtras, ResType = pExtras, ResStatus = pExtras, Remarks = pExtras, Discount = pExtras, Eta = pExtras, Etd = pExtras
            };
        }

        /// <summary>
        /// Maps a report name from the theory data to its ReservationBy call, always over mStart to
        /// mEnd. The province report gets 27, the South Africa country ID from Seed. The voucher
        /// report gets "v-77", lower case while the seeded voucher is "V-77". Any other name, such
        /// as "List", falls through to ReservationListReport.
        /// </summary>
        private static Task<ReportModel> run(string pReport, ReservationByStruct pOptions)
        {
            ReservationBy lReport = new ReservationBy();
            switch (pReport)
            {
                case "Employee": return lReport.ReservationByEmployeeReport(mStart, mEnd, -1, true, pOptions);
                case "BookedBy": return lReport.ReservationByBookedByReport(mStart, mEnd, -1, false, true, false, false, true, pOptions);
                case "BusinessSource": return lReport.ReservationByBusinessSourceReport(mStart, mEnd, -1, false, pOptions);
                case "ResText1": return lReport.ReservationByResText1Report(mStart, mEnd, -1, false, pOptions);
                case "Nationality": return lReport.ReservationByNationalityReport(mStart, mEnd, -1, false, pOptions);
                case "PayResponsibility": return lReport.ReservationByPayResponsibilityReport(mStart, mEnd, -1, false, true, false, false, pOptions);
                case "Province": return lReport.ReservationByProvinceReport(mStart, mEnd, 27, -1, false, pOptions);
                case "Room": return lReport.ReservationByRoomReport(mStart, mEnd, -1, false, pOptions);
                case "RoomType": return lReport.ReservationByRoomTypeReport(mStart, mEnd, -1, false, pOptions);
                case "Status": return lReport.ReservationByStatusReport(mStart, mEnd, -1, pOptions);
                case "Type": return lReport.ReservationByTypeReport(mStart, mEnd, -1, false, true, pOptions);
                case "Voucher": return lReport.ReservationByVoucherReport(mStart, mEnd, "v-77", pOptions);
                case "Rate": return lReport.ReservationByRateReport(mStart, mEnd, -1, pOptions);
                case "Reason": return lReport.ReservationByReasonReport(mStart, mEnd, -1, pOptions);
                default: return lReport.ReservationListReport(mStart, mEnd, pOptions);
            }
        }

        /// <summary>
        /// Finds pHeading's position in pHeader and returns the cell at that position in pRow. A
        /// heading missing from the header gives index -1, the list indexer throws, and the test
        /// fails.
        /// </summary>
        private static string cell(System.Collections.Generic.List<string> pRow, System.Collections.Generic.List<string> pHeader, string pHeading)
        {
            return pRow[pHeader.IndexOf(pHeading)];
        }

        /// <summary>
        /// Each line gives the report, its group heading, the group's accommodation total and the
        /// grand total. 900 means only reservation 1000 is counted; 1,200 means 1001's 300 is
        /// added. For example, both seeded contacts have country 27, so the South Africa group
        /// holds 900 + 300 = 1,200.
        /// </summary>
        [Theory]
        [InlineData("Employee", "Ann Lee", "R 900.00", "R 1,200.00")]
        [InlineData("BookedBy", "Acme Travel", "R 900.00", "R 1,200.00")]
        [InlineData("BusinessSource", "Website", "R 900.00", "R 900.00")]
        [InlineData("ResText1", "Leisure", "R 900.00", "R 900.00")]
        [InlineData("Nationality", "South Africa", "R 1,200.00", "R 1,200.00")]
        [InlineData("PayResponsibility", "Zeta Tours", "R 900.00", "R 1,200.00")]
        [InlineData("Province", "Gauteng", "R 900.00", "R 900.00")]
        [InlineData("Room", "Room 1 - Double", "R 900.00", "R 1,200.00")]
        [InlineData("RoomType", "Rooms", "R 1,200.00", "R 1,200.00")]
        [InlineData("Status", "Confirmed", "R 900.00", "R 1,200.00")]
        [InlineData("Type", "Standard", "R 1,200.00", "R 1,200.00")]
        [InlineData("Voucher", null, "R 900.00", "R 900.00")]
        [InlineData("Rate", "Rack", "R 1,200.00", "R 1,200.00")]
        [InlineData("Reason", "Holiday", "R 900.00", "R 900.00")]
        [InlineData("List", null, "R 1,200.00", "R 1,200.00")]
        public async Task EachReportListsTheReservationUnderItsGroupWithTheTotals(string pReport, string pGroup, string pGroupAccom, string pGrandAccom)
        {
            Reset();
            Seed.Reservations();

            ReportModel lReport = await run(pReport, AllStatuses());

            var lRows = lReport.Sheets[0].Rows;
            // A null group means the report has no group heading, so the header search starts at
            // row 0. Otherwise the group heading is a single-cell row holding the group's name.
            int lGroup = pGroup == null ? 0 : lRows.FindIndex(r => r.Count == 1 && r[0] == pGroup);
            Assert.True(lGroup >= 0, pGroup + " group missing");
            // The search starts at the group heading, so the header found is the one under this
            // group.
            int lHeaderRow = lRows.FindIndex(lGroup, r => r.Contains("Folio"));
            var lHeader = lRows[lHeaderRow];
            // Picks reservation 1000's detail row; the width check skips shorter rows that might
            // also contain the text 1000.
            var lSmith = lRows.First(r => r.Count > 10 && r.Contains("1000"));
            Assert.Equal("R 900.00", cell(lSmith, lHeader, "Accom"));
            Assert.Equal("R 150.00", cell(lSmith, lHeader, "Other Charges"));
            Assert.Equal("-R 500.00", cell(lSmith, lHeader, "Payments"));
            // Nett revenue 1,000 is accommodation 900 plus other charges 150 less the -50 discount
            // transaction; the -500 payment is not taken off it.
            Assert.Equal("R 1,000.00", cell(lSmith, lHeader, "Nett Revenue"));
            // The first row containing Total after the header is this group's total row.
            var lTotal = lRows.Skip(lHeaderRow + 1).First(r => r.Contains("Total"));
            // The Total label must sit one column left of Adult, so the total cells line up with
            // the detail columns they sum.
            Assert.Equal("Total", lTotal[lHeader.IndexOf("Adult") - 1]);
            Assert.Equal(pGroupAccom, lTotal[lHeader.IndexOf("Accom")]);
            Assert.Equal(pGrandAccom, lRows.First(r => r.Contains("Grand Total"))[lHeader.IndexOf("Accom")]);
        }

        [Fact]
        public async Task AllGivesAGroupPerCachedEntryWithGuestsFirstAndAChosenIdOnlyItsOwn()
        {
            Reset();
            Seed.Reservations();

            var lAll = await new ReservationBy().ReservationByBookedByReport(mStart, mEnd, -1, false, true, false, false, true, AllStatuses());
            // Group headings are single-cell rows; single-cell rows holding an empty string are
            // excluded.
            var lGroups = lAll.Sheets[0].Rows.Where(r => r.Count == 1 && r[0] != "").Select(r => r[0]).ToList();
            // Guests come first, then Acme Travel, which is reservation 1000's Other_AccountID;
            // 1001 has no account and falls under Guest.
            Assert.Equal(new[] { "Guest", "Acme Travel" }, lGroups);

            // Passing 3 instead of -1 narrows the status report to status 3, In House in Seed.
            // Only 1001 has that status.
            var lOne = await new ReservationBy().ReservationByStatusReport(mStart, mEnd, 3, AllStatuses());
            Assert.Contains(lOne.Sheets[0].Rows, r => r.Contains("1001"));
            Assert.DoesNotContain(lOne.Sheets[0].Rows, r => r.Contains("1000"));
        }

        [Fact]
        public async Task DateOptionsAndStatusFlagsSelectTheReservations()
        {
            Reset();
            Seed.Reservations();
            ReservationByStruct lOptions = AllStatuses();
            // With Arrival off, only the departure date decides. 1001 leaves on 12 March, inside
            // the range; 1000 leaves on 13 March, outside it.
            lOptions.Arrival = false;
            lOptions.Departure = true;
            // Only Mary Jones departs within 10-12 March.
            var lByDeparture = await new ReservationBy().ReservationListReport(mStart, mEnd, lOptions);
            Assert.Contains(lByDeparture.Sheets[0].Rows, r => r.Contains("1001"));
            Assert.DoesNotContain(lByDeparture.Sheets[0].Rows, r => r.Contains("1000"));

            lOptions.Departure = false;
            lOptions.Capture = true;
            // A one-day range on 1 February. Reservation 1000 was captured that day at 09:00 and
            // must be listed, so the range end has to cover the whole day. 1001 was captured on 2
            // February and must not appear.
            var lByCapture = await new ReservationBy().ReservationListReport(new DateTime(2026, 2, 1), new DateTime(2026, 2, 1), lOptions);
            Assert.Contains(lByCapture.Sheets[0].Rows, r => r.Contains("1000"));
            Assert.DoesNotContain(lByCapture.Sheets[0].Rows, r => r.Contains("1001"));

            lOptions = AllStatuses();
            lOptions.Arrival = false;
            // Stay-over selection on 11 March alone, with Confirmed unticked. 1000 is staying that
            // day but is dropped by its confirmed status; 1001, in house and arriving that day,
            // remains.
            lOptions.ArrivalAndStayOver = true;
            lOptions.Confirmed = false;
            var lInHouseOnly = await new ReservationBy().ReservationListReport(mStart.AddDays(1), mStart.AddDays(1), lOptions);
            Assert.Contains(lInHouseOnly.Sheets[0].Rows, r => r.Contains("1001"));
            Assert.DoesNotContain(lInHouseOnly.Sheets[0].Rows, r => r.Contains("1000"));
        }

        [Fact]
        public async Task ASettledPeriodKeepsItsGrandTotalsAndAnEmptyOneHasNone()
        {
            Reset();
            Seed.Lookups();
            // Reservation 1005 has Zeta Tours (21) as its agent and only the three transactions
            // below: accommodation 800, a levy of 20, and a -820 payment that settles both.
            Insert("SdReservations", new { ReservationID = 1005, VenueID = VenueID, ProductID = 100, ContactID = 51, Agent_AccountID = 21, ReservationStatusID = 2, DateArrival = mStart, DateDepart = mEnd, DateCreated = mStart, Adults = 1 });
            Insert("SdTransactions", new { TransactionID = 1, ReservationID = 1005, VenueID = VenueID, ProductID = 100, Amount = 800m, DateCreated = mStart, DateEffective = mStart });
            Insert("SdTransactions", new { TransactionID = 2, ReservationID = 1005, VenueID = VenueID, LevyID = 1, Amount = 20m, DateCreated = mStart, DateEffective = mStart });
            Insert("SdTransactions", new { TransactionID = 3, ReservationID = 1005, VenueID = VenueID, PaymentTypeID = 2, Amount = -820m, DateCreated = mStart, DateEffective = mStart });

            // Builds the pay-responsibility report for account 21 only.
            var lRows = (await new ReservationBy().ReservationByPayResponsibilityReport(mStart, mEnd, 21, false, true, false, false, AllStatuses())).Sheets[0].Rows;

            var lHeader = lRows.First(r => r.Contains("Folio"));
            // Nett revenue 820 is the 800 accommodation plus the 20 levy; the settling payment
            // does not reduce it.
            Assert.Equal("R 820.00", cell(lRows.First(r => r.Contains("Grand Total")), lHeader, "Nett Revenue"));
            // The charges grand total row must hold 800, the accommodation charge.
            Assert.Contains("R 800.00", lRows.First(r => r.Contains("Grand Total Charges")));
            // A range starting five days after mEnd holds no reservation, so no cell may start
            // with Grand Total.
            var lEmpty = await new ReservationBy().ReservationByPayResponsibilityReport(mEnd.AddDays(5), mEnd.AddDays(6), 21, false, true, false, false, AllStatuses());
            Assert.DoesNotContain(lEmpty.Sheets[0].Rows, r => r.Any(c => c.StartsWith("Grand Total")));
        }

        [Fact]
        public async Task ExtraColumnsShowTheReservationsDetails()
        {
            Reset();
            Seed.Reservations();
            // Turns on all extra columns, plus Voucher and NoCars, which AllStatuses leaves unset.
            ReservationByStruct lOptions = AllStatuses(true);
            lOptions.Voucher = true;
            lOptions.NoCars = true;

            var lReport = await new ReservationBy().ReservationListReport(mStart, mEnd, lOptions);

            var lRows = lReport.Sheets[0].Rows;
            var lHeader = lRows.First(r => r.Contains("Folio"));
            var lSmith = lRows.First(r => r.Contains("1000"));
            Assert.Equal("South Africa", cell(lSmith, lHeader, "Nationality"));
            Assert.Equal("Website", cell(lSmith, lHeader, "Business Source"));
            Assert.Equal("V-77", cell(lSmith, lHeader, "Voucher"));
            // John Smith's contact has one car registration, ABC 1, so the column shows 1.
            Assert.Equal("1", cell(lSmith, lHeader, "No.of Cars"));
            // The -50 discount comes from the ExpenseTypeID 1 transaction on 1000.
            Assert.Equal("-R 50.00", cell(lSmith, lHeader, "Discount"));
        }

        [Fact]
        public async Task BookedByContactKeepsTheTotalsUnderTheirHeadings()
        {
            Reset();
            Seed.Reservations();
            ReservationByStruct lOptions = AllStatuses();
            // Adds contact names to the Booked By grouping. The totals must still line up under
            // their headings.
            lOptions.BookedByContact = true;

            var lReport = await new ReservationBy().ReservationByBookedByReport(mStart, mEnd, -1, false, true, false, false, true, lOptions);

            var lRows = lReport.Sheets[0].Rows;
            var lHeader = lRows.First(r => r.Contains("Folio"));
            var lTotal = lRows.Skip(lRows.IndexOf(lHeader) + 1).First(r => r.Contains("Total"));
            // Even with the contact column, the Total label stays just left of Adult.
            Assert.Equal("Total", lTotal[lHeader.IndexOf("Adult") - 1]);
            // The first group is the guests': Mary Jones, one adult, 300 accommodation.
            Assert.Equal("1", lTotal[lHeader.IndexOf("Adult")]);
            Assert.Equal("R 300.00", lTotal[lHeader.IndexOf("Accom")]);
        }

        [Fact]
        public async Task BookingEngineReportGroupsByVenueNameFromTheApiAndKeepsToTheRange()
        {
            Reset();
            Seed.Reservations();
            // The venue name the report is expected to use as its group heading.
            Insert("SdlVenues", new { VenueID = VenueID, Name = "Test Lodge" });
            // Booked on the website for the day after the range: not listed.
            Insert("SdReservations", new
            {
                ReservationID = 1002, VenueID = VenueID, FromVenueID = VenueID, ProductID = 101, ContactID = 51, ReservationStatusID = 2, DateArrival = mEnd.AddDays(1),
                DateDepart = mEnd.AddDays(2), DateCreated = mStart, Adults = 1, FromOwnWebsite = true, WebResNumber = "S-9"
            });
            // Points the DatabaseAPI base address at an in-process server built on the test
            // database's connection string, so the report's API call reads the same seeded rows.
            // The using block disposes the server when the test ends.
            using (DatabaseApiServer lServer = new DatabaseApiServer(DatabaseHandlers.DatabaseHandler.ConnectionString))
            {
                CommunicationWrapper.BaseAddresses[Infrastructure.Common.Enums.APIs.DatabaseAPI] = lServer.BaseAddress;

                var lReport = await new ReservationBy().OwnWebsiteReport(mStart, mEnd, AllStatuses());

                var lRows = lReport.Sheets[0].Rows;
                Assert.Contains(lRows, r => r.Count == 1 && r[0] == "Test Lodge");
                Assert.Contains(lRows, r => r.Contains("1000"));
                // 1001 has no FromOwnWebsite flag, and 1002 arrives the day after the range.
                Assert.DoesNotContain(lRows, r => r.Contains("1001") || r.Contains("1002"));
                // Grand accommodation 900 is reservation 1000's alone.
                Assert.Equal("R 900.00", lRows.First(r => r.Contains("Grand Total"))[lRows.First(r => r.Contains("Folio")).IndexOf("Accom")]);
            }
        }

        [Fact]
        public async Task AFailedQueryIsLoggedWithItsSqlAndRethrown()
        {
            Reset();
            Seed.Reservations();
            // The old log is deleted first, so the text read afterwards comes from this run only.
            string lLog = Path.Combine(AppContext.BaseDirectory, "Logs", "ErrorReport.log");
            if (File.Exists(lLog))
            {
                File.Delete(lLog);
            }
            // Renaming a table the report's query reads makes the query fail. The finally block
            // renames it back whether or not the assertion passes, so the schema is restored.
            Execute("ALTER TABLE SdlRateNames RENAME TO SdlRateNamesGone");
            try
            {
                await Assert.ThrowsAsync<Exception>(() => new ReservationBy().ReservationListReport(mStart, mEnd, AllStatuses()));
            }
            finally
            {
                Execute("ALTER TABLE SdlRateNamesGone RENAME TO SdlRateNames");
            }
            string lEntry = File.ReadAllText(lLog);
            // The log entry must name the venue, the failing step and the SQL text, and the SQL
            // text mentions the renamed table.
            Assert.Contains("venue " + VenueID + ": fetchReservationData failed: SELECT", lEntry);
            Assert.Contains("SdlRateNames", lEntry);
        }
    }
}
