using System;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    public static class Seed2
    {
        public static readonly DateTime Day = Seed.Arrival;

        /// <summary>Conference 2000 (Hall, Acme, no invoice) and 2002 (invoiced as 501), with their charges.</summary>
        public static void Conferences()
        {
            Seed.Lookups();
            foreach (int lId in new[] { 2000, 2002 })
            {
                Insert("SdReservations", new
                {
                    ReservationID = lId, Conf_ReservationID = lId, VenueID = VenueID, ProductID = 300, ContactID = 50, Other_AccountID = 20, UserID = 3, ReservationStatusID = 2,
                    ReservationTypeID = 1, RateNameID = 2, DateArrival = Day, DateDepart = Day.AddDays(1), DateCreated = Day.AddDays(-20), Adults = 10, IsConference = true,
                    GroupName = "Expo " + lId, StartTime = "08:00", EndTime = "17:00"
                });
                Insert("SdTransactions", new { TransactionID = lId, ReservationID = lId, VenueID = VenueID, ProductID = 300, Amount = 5000m, Tax1 = 652.17m, Quantity = 1, DateCreated = Day, DateEffective = Day });
                Insert("SdTransactions", new { TransactionID = lId + 1, ReservationID = lId, VenueID = VenueID, ProductID = 200, Amount = 1000m, Tax1 = 130.43m, Quantity = 10, DateCreated = Day, DateEffective = Day });
            }
            Insert("SdInvoices", new { InvoiceID = 501, ReservationID = 2002, IssueDate = Day, DateCreated = Day, UserID = 3 });
        }
    }
}
