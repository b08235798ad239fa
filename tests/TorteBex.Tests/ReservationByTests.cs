using System;
using System.Linq;
using System.Threading.Tasks;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;
using TorteBex.Reservations;
using Xunit;
using Xunit.Abstractions;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public class ReservationByTests
    {
        private readonly ITestOutputHelper mOutput;

        public ReservationByTests(ITestOutputHelper pOutput)
        {
            mOutput = pOutput;
        }

        private static ReservationByStruct allStatuses(bool pExtras = false)
        {
            return new ReservationByStruct
            {
                Provisional = true, Tentative = true, Confirmed = true, InHouse = true, ActiveOut = true, CheckedOut = true, Blocked = true, Arrival = true,
                Nationality = pExtras, BusSource = pExtras, Province = pExtras, CarReg = pExtras, BookedBy = pExtras, PayResp = pExtras, ResText1 = pExtras, ResText2 = pExtras,
                ResType = pExtras, ResStatus = pExtras, Remarks = pExtras, Discount = pExtras, Eta = pExtras, Etd = pExtras, BookedByContact = pExtras, Town = pExtras,
                WebReference = pExtras, ResidentialCountry = pExtras, ResidentialProvince = pExtras, PostalCountry = pExtras, ReservationReason = pExtras,
                NoVisits = pExtras, Voucher = pExtras, NoCars = pExtras
            };
        }

        private void dump(ReportModel pReport)
        {
            foreach (var lRow in pReport.Sheets[0].Rows)
            {
                mOutput.WriteLine(string.Join(" | ", lRow));
            }
        }

        [Fact]
        public async Task Smoke()
        {
            Reset();
            Seed.Reservations();
            DateTime s = Seed.Arrival, e = Seed.Arrival.AddDays(2);
            foreach (bool x in new[] { false, true })
            {
                var st = allStatuses(x);
                dump(await new ReservationBy().ReservationByEmployeeReport(s, e, -1, true, st));
                dump(await new ReservationBy().ReservationByBookedByReport(s, e, -1, false, true, false, false, true, st));
                dump(await new ReservationBy().ReservationByBusinessSourceReport(s, e, -1, false, st));
                dump(await new ReservationBy().ReservationByResText1Report(s, e, -1, false, st));
                dump(await new ReservationBy().ReservationByNationalityReport(s, e, -1, false, st));
                dump(await new ReservationBy().ReservationByPayResponsibilityReport(s, e, -1, false, true, false, false, st));
                dump(await new ReservationBy().ReservationByProvinceReport(s, e, 27, -1, false, st));
                dump(await new ReservationBy().ReservationByRoomReport(s, e, -1, false, st));
                dump(await new ReservationBy().ReservationByRoomTypeReport(s, e, -1, false, st));
                dump(await new ReservationBy().ReservationByStatusReport(s, e, -1, st));
                dump(await new ReservationBy().ReservationByTypeReport(s, e, -1, false, true, st));
                dump(await new ReservationBy().ReservationByVoucherReport(s, e, "v-77", st));
                dump(await new ReservationBy().ReservationByRateReport(s, e, -1, st));
                dump(await new ReservationBy().ReservationByReasonReport(s, e, -1, st));
                dump(await new ReservationBy().ReservationListReport(s, e, st));
            }
        }
    }
}
