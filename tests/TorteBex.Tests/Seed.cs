/*
 * Writes the fixed rows the report tests read, all through TestDatabase.Insert. Lookups adds
 * reference rows with fixed IDs, and Reservations calls Lookups itself before adding two
 * reservations and their transactions. Conferences adds two conference bookings that point at
 * Lookups' hall, contact and account. Tests therefore call either Lookups or Reservations before
 * Conferences, never both, so no ID is inserted twice.
 */
using System;
using static TorteBex.Tests.TestDatabase;

namespace TorteBex.Tests
{
    /// <summary>Rows shared by the reservation and revenue tests: lookups, two reservations and their transactions.</summary>
    public static class Seed
    {
        /// <summary>
        /// All seeded dates are derived from this date, and tests build their ranges from it.
        /// </summary>
        public static readonly DateTime Arrival = new DateTime(2026, 3, 10);

        public static void Lookups()
        {
            // The users' IDs are referenced as UserID, Responsible_UserID and ReceivingUserID.
            // Reports show them by username or full name, e.g. ann or Ann Lee.
            Insert("SdUsers", new { UserID = 3, Username = "ann", FirstName = "Ann", LastName = "Lee" });
            Insert("SdUsers", new { UserID = 4, Username = "bob", FirstName = "Bob", LastName = "Ray" });
            // Account 20 is Acme Travel and 21 is Zeta Tours. They are used as booking, agent and
            // supplier accounts in the tests.
            Insert("SdAccounts", new { AccountID = 20, AccountTypeID = 1, Name = "Acme Travel", CompanySourceID = 1 });
            Insert("SdAccounts", new { AccountID = 21, AccountTypeID = 3, Name = "Zeta Tours", CompanySourceID = 1 });
            Insert("SdlCompanySources", new { CompanySourceID = 1, Name = "Corporate" });
            Insert("SdlReferals", new { ReferalID = 5, Name = "Website" });
            Insert("SdlMarketCategories", new { MarketCategoryID = 6, Name = "Leisure" });
            Insert("SlCountries", new { CountryID = 27, Name = "South Africa" });
            Insert("SlDivisions", new { DivisionID = 1, CountryID = 27, Name = "Gauteng" });
            Insert("SdlProductTypes", new { ProductTypeID = 1, ProductTypeType = 0, Name = "Rooms", MaxPax = 2 });
            Insert("SdlProductTypes", new { ProductTypeID = 2, ProductTypeType = 1, Name = "Food" });
            Insert("SdlProductTypes", new { ProductTypeID = 3, ProductTypeType = 2, Name = "Venues" });
            // Rooms 1 and 2 are the products of reservations 1000 and 1001; 200 is the dinner and
            // 300 the conference hall.
            Insert("SdlProducts", new { ProductID = 100, ProductTypeID = 1, Name = "Room 1", Description = "Double", Is24HourProduct = true });
            Insert("SdlProducts", new { ProductID = 101, ProductTypeID = 1, Name = "Room 2", Description = "Twin", Is24HourProduct = true });
            Insert("SdlProducts", new { ProductID = 200, ProductTypeID = 2, Name = "Dinner", Description = "Set menu" });
            Insert("SdlProducts", new { ProductID = 300, ProductTypeID = 3, Name = "Hall", Description = "Main hall", IsConferenceRoom = true });
            // Statuses 2 and 3 are the two that tests switch between with the Confirmed flag.
            Insert("SdlReservationStatuses", new { ReservationStatusID = 2, Description = "Confirmed" });
            Insert("SdlReservationStatuses", new { ReservationStatusID = 3, Description = "In House" });
            Insert("SdlReservationTypes", new { ReservationTypeID = 1, Description = "Standard" });
            Insert("SdlReservationTypes", new { ReservationTypeID = 2, Description = "Complimentary", IsComplimentary = true });
            // Rate name 2, Rack, is the rate on every seeded reservation.
            Insert("SdlRateNames", new { RateNameID = 1, Name = "Custom Rate" });
            Insert("SdlRateNames", new { RateNameID = 2, Name = "Rack" });
            Insert("SdlReservationReasons", new { ReservationReasonID = 1, Description = "Holiday" });
            Insert("SdlPaymentTypes", new { PaymentTypeID = 2, Name = "Cash", Description = "Cash" });
            // Payment type 31 is flagged IsDeposit; the deposits test adds 32 as a second deposit
            // type.
            Insert("SdlPaymentTypes", new { PaymentTypeID = 31, Name = "Deposit", Description = "Deposit", IsDeposit = true });
            // John Smith carries the address, car and contact details the extra columns show; Mary
            // Jones has only a country.
            Insert("SdContacts", new { ContactID = 50, Title = "Mr", FirstName = "John", LastName = "Smith", CountryID = 27, AddressPostalCntryID = 27, AddressHomeCntryID = 27, AddressPostalProv = "Gauteng", AddressHomeProv = "Gauteng", AddressPostalCity = "Pretoria", CarRegistration1 = "ABC 1", TelNumberCell = "082", EmailAddress = "j@x" });
            Insert("SdContacts", new { ContactID = 51, Title = "Ms", FirstName = "Mary", LastName = "Jones", CountryID = 27 });
        }

        /// <summary>
        /// Reservation 1000: John Smith in Room 1, 10-13 March, 2 adults, booked by Acme, confirmed;
        /// accommodation 900, dinner 150, payment -500, discount -50. Reservation 1001: Mary Jones
        /// in Room 2, 11-12 March, 1 adult, guest booking, in house; accommodation 300.
        /// </summary>
        public static void Reservations()
        {
            Lookups();
            // 1000 has both an Other and an Agent account (Acme and Zeta) and different capturing
            // and responsible users, so each group-by report has a value to group it under.
            Insert("SdReservations", new
            {
                ReservationID = 1000, VenueID = VenueID, ProductID = 100, ContactID = 50, Other_AccountID = 20, Agent_AccountID = 21, UserID = 3, Responsible_UserID = 4,
                ReservationStatusID = 2, ReservationTypeID = 1, ReservationReasonID = 1, MarketCategoryID = 6, ReferalID = 5, RateNameID = 2,
                DateArrival = Arrival, DateDepart = Arrival.AddDays(3), DateCreated = new DateTime(2026, 2, 1, 9, 0, 0), Adults = 2, Child1 = 1,
                Voucher = "V-77", WebResNumber = "S-123", FromOwnWebsite = true, FromVenueID = VenueID, Remarks = "Late", ETA = "14:00", ETD = "10:00", Is24Hours = true, GroupName = "Smith"
            });
            Insert("SdReservations", new
            {
                ReservationID = 1001, VenueID = VenueID, ProductID = 101, ContactID = 51, UserID = 4, Responsible_UserID = 3,
                ReservationStatusID = 3, ReservationTypeID = 1, RateNameID = 2, DateArrival = Arrival.AddDays(1), DateDepart = Arrival.AddDays(2),
                DateCreated = new DateTime(2026, 2, 2, 9, 0, 0), Adults = 1, Is24Hours = true
            });
            // Each Tax1 is the 15% tax contained in a tax-inclusive amount, e.g. 900 × 15 / 115 =
            // 117.39 and 150 × 15 / 115 = 19.57.
            transaction(1, 1000, 100, 900m, 117.39m);
            transaction(2, 1000, 200, 150m, 19.57m);
            // A -500 payment and a -50 expense-type line, neither with a product; the tests read
            // them as Payments and Discount.
            Insert("SdTransactions", new { TransactionID = 3, ReservationID = 1000, VenueID = VenueID, PaymentTypeID = 2, Amount = -500m, DateCreated = Arrival, DateEffective = Arrival });
            Insert("SdTransactions", new { TransactionID = 4, ReservationID = 1000, VenueID = VenueID, ExpenseTypeID = 1, Amount = -50m, DateCreated = Arrival, DateEffective = Arrival });
            transaction(5, 1001, 101, 300m, 39.13m);
        }

        /// <summary>Conference 2000 (Hall, Acme, no invoice) and 2002 (invoiced as 501), with their charges; needs Seed.Lookups.</summary>
        public static void Conferences()
        {
            // Each conference uses its own ID for the hall transaction and ID + 1 for the dinner.
            // With IDs 2000 and 2002 this gives transactions 2000 to 2003 without a clash.
            foreach (int lId in new[] { 2000, 2002 })
            {
                Insert("SdReservations", new
                {
                    ReservationID = lId, Conf_ReservationID = lId, VenueID = VenueID, ProductID = 300, ContactID = 50, Other_AccountID = 20, UserID = 3, ReservationStatusID = 2,
                    ReservationTypeID = 1, RateNameID = 2, DateArrival = Arrival, DateDepart = Arrival.AddDays(1), DateCreated = Arrival.AddDays(-20), Adults = 10, IsConference = true,
                    GroupName = "Expo " + lId, StartTime = "08:00", EndTime = "17:00"
                });
                Insert("SdTransactions", new { TransactionID = lId, ReservationID = lId, VenueID = VenueID, ProductID = 300, Amount = 5000m, Tax1 = 652.17m, Quantity = 1, DateCreated = Arrival, DateEffective = Arrival });
                // Dinner for 10 at 1,000 in all; with the hall's 5,000, each conference totals
                // 6,000.
                Insert("SdTransactions", new { TransactionID = lId + 1, ReservationID = lId, VenueID = VenueID, ProductID = 200, Amount = 1000m, Tax1 = 130.43m, Quantity = 10, DateCreated = Arrival, DateEffective = Arrival });
            }
            // Only 2002 is invoiced, so 2000 shows n/a in the alternate conference layout.
            Insert("SdInvoices", new { InvoiceID = 501, ReservationID = 2002, IssueDate = Arrival, DateCreated = Arrival, UserID = 3 });
        }

        /// <summary>
        /// Inserts a charge of quantity 1, dated Arrival, for the given reservation and product.
        /// </summary>
        private static void transaction(int pId, int pReservationID, int pProductID, decimal pAmount, decimal pTax)
        {
            Insert("SdTransactions", new
            {
                TransactionID = pId, ReservationID = pReservationID, VenueID = VenueID, ProductID = pProductID, Amount = pAmount, Tax1 = pTax,
                Quantity = 1, DateCreated = Arrival, DateEffective = Arrival
            });
        }
    }
}
