using System;
using System.Threading.Tasks;
using Infrastructure.Common.Models;
using Xunit;
using Xunit.Abstractions;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class Smoke3
    {
        private readonly ITestOutputHelper o;
        public Smoke3(ITestOutputHelper p) { o = p; }
        private void dump(ReportModel r) { foreach (var s in r.Sheets) { o.WriteLine("== " + s.Name); foreach (var x in s.Rows) o.WriteLine(string.Join(" | ", x)); } }

        [Fact] public async Task Trc()
        {
            Reset(); Seed.Reservations();
            Insert("SdTransactions", new { TransactionID = 10, AccountID = 20, VenueID = VenueID, ProductID = 200, Amount = 80m, Tax1 = 10m, Quantity = 1, DateCreated = Seed.Arrival, DateEffective = Seed.Arrival });
            Insert("SdTransactions", new { TransactionID = 11, VenueID = VenueID, ProductID = 200, Amount = 40m, Tax1 = 5m, Quantity = 1, DateCreated = Seed.Arrival, DateEffective = Seed.Arrival });
            dump(await new TorteBex.Revenue.TotalRevenueSelected().TotalRevenueSelectedReport(Seed.Arrival, Seed.Arrival.AddDays(2), ReservationByTests.AllStatuses(false)));
        }
    }
}
