using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;
using Xunit;
using Xunit.Abstractions;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class SmokeTests
    {
        private readonly ITestOutputHelper mOutput;
        public SmokeTests(ITestOutputHelper pOutput) { mOutput = pOutput; }

        private void dump(ReportModel pReport)
        {
            foreach (var lSheet in pReport.Sheets) { mOutput.WriteLine("== " + lSheet.Name); foreach (var lRow in lSheet.Rows) mOutput.WriteLine(string.Join(" | ", lRow)); }
        }

        private static ReservationByStruct st(bool x) => new ReservationByStruct
        {
            Provisional = true, Tentative = true, Confirmed = true, InHouse = true, ActiveOut = true, CheckedOut = true, Blocked = true, Arrival = true,
            Nationality = x, BusSource = x, Province = x, CarReg = x, BookedBy = x, PayResp = x, ResText1 = x, ResText2 = x, ResType = x, ResStatus = x, Remarks = x, Discount = x, Eta = x, Etd = x
        };

        [Fact] public async Task Trs() { Reset(); Seed.Reservations(); foreach (bool x in new[] { false, true }) dump(await new TorteBex.Revenue.TotalRevenueSelected().TotalRevenueSelectedReport(Seed.Arrival, Seed.Arrival.AddDays(2), st(x))); }
        [Fact] public async Task Trc() { Reset(); Seed.Reservations(); foreach (bool x in new[] { false, true }) foreach (bool alt in new[] { false, true }) dump(await new TorteBex.Conference.TotalRevCMS().TotalRevCMSReport(Seed.Arrival, Seed.Arrival.AddDays(2), alt, st(x))); }
        [Fact] public async Task Bpt() { Reset(); Seed.Reservations(); dump(new TorteBex.Revenue.ByProductType().ByProductTypeReport(Seed.Arrival)); }
        [Fact] public async Task Raa() { Reset(); Seed.Reservations(); dump(await new TorteBex.Deposits.ReceivedAndApplied().ReceivedAndAppliedReport(Seed.Arrival.AddDays(-30), Seed.Arrival.AddDays(2))); }
        [Fact] public async Task Inv() { Reset(); Seed.Reservations(); for (int b = 0; b < 3; b++) dump(await new TorteBex.Invoices.InvoiceDetails().GetInvoiceDetailsReport(Seed.Arrival, Seed.Arrival.AddDays(2), b, true)); }
        [Fact] public async Task Ra() { Reset(); Seed.Reservations(); dump(await new TorteBex.Key_Statistics.ReservationAnalysis().ReservationAnalysisReport(Seed.Arrival, Seed.Arrival.AddDays(2), true, new List<TypeStruct> { new TypeStruct { TypeID = 1 } })); }
        [Fact] public async Task Dps() { Reset(); Seed.Reservations(); dump(await new TorteBex.POS_And_Stock.DailyPrepSheet().DailyPrepSheetReport(Seed.Arrival, Seed.Arrival.AddDays(2))); }
        [Fact] public async Task Gr() { Reset(); Seed.Reservations(); dump(await new TorteBex.POS_And_Stock.GoodsReceived().SelectedGoodsReceivedReport("PO1")); dump(await new TorteBex.POS_And_Stock.GoodsReceived().GoodsReceivedReport(Seed.Arrival, Seed.Arrival.AddDays(2), true, false, -1, false)); }
        [Fact] public async Task Sc() { Reset(); dump(await new TorteBex.Accounting_Close_and_Post.SelectedCompany().SelectedCompanyReport(2, false, Seed.Arrival, 0, -1)); }
    }
}
namespace TorteBex.Tests
{
    public class Smoke2
    {
        private readonly Xunit.Abstractions.ITestOutputHelper o;
        public Smoke2(Xunit.Abstractions.ITestOutputHelper p) { o = p; }
        [Xunit.Fact] public async System.Threading.Tasks.Task A()
        {
            Reset(); Seed.Reservations();
            var x = ReservationByTests.AllStatuses(true); x.Voucher = true; x.NoCars = true;
            foreach (var r in (await new TorteBex.Reservations.ReservationBy().ReservationListReport(Seed.Arrival, Seed.Arrival.AddDays(2), x)).Sheets[0].Rows) o.WriteLine(string.Join(" | ", r));
            x = ReservationByTests.AllStatuses(); x.BookedByContact = true;
            foreach (var r in (await new TorteBex.Reservations.ReservationBy().ReservationByBookedByReport(Seed.Arrival, Seed.Arrival.AddDays(2), 20, false, false, false, false, false, x)).Sheets[0].Rows) o.WriteLine(string.Join(" | ", r));
        }
    }
}
