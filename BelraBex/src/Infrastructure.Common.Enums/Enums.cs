/*
 * Names for the stored ids of lookup tables, grouped by table. A member cast to int gives the
 * number a query or record is compared with.
 */
namespace Infrastructure.Common.Enums
{
    // Every value is the id stored in the database, so each twin carries the same numbers:
    // product type types 0 accommodation, 1 extras, 2 conference; reservation statuses 1-7;
    // expense types 1 discount, 2 commission, 3 levy, 4 refund.

    public enum SuReservationAnalysisReportType
    {
        BookedBy = 1,
        BusinessSource = 2,
        Nationality = 3,
        CompanySource = 4
    }

    public enum EnuProductType
    {
        Accommodation = 0,
        Facilities = 2
    }

    public enum EnuReservationStatusType
    {
        Cancelled = 6
    }

    public enum EnuReservationType
    {
        Complimentary = 2
    }

    public enum EnuTransactionExpenseType
    {
        Commission = 2
    }

    public enum eAccountType
    {
        Company = 1,
        Consortium = 2
    }

    public enum eProductType
    {
        Accommodation = 0,
        Conference = 2
    }

    /// <summary>
    /// The values start at 11, so casting an id outside 11 to 14 gives an unnamed value, not an
    /// error.
    /// </summary>
    public enum ePaymentType
    {
        CashDeposit = 11,
        BankDeposit = 12,
        CashReport = 13,
        BankTransfer = 14
    }

    public enum eResStatus
    {
        ProvisionalStage1 = 1,
        Booked = 2,
        CheckedIn = 3,
        ActiveCheckedOut = 4,
        CheckedOut = 5,
        Blocked = 7
    }

    public enum eExpenseType
    {
        Discount = 1,
        Commission = 2
    }

    /// <summary>
    /// DatabaseAPI has no explicit value, so it is 0.
    /// </summary>
    public enum APIs
    {
        DatabaseAPI
    }

    /// <summary>
    /// These enums are nested, so they are reached as SdlEnums.sdlCategoryType and so on. Their
    /// numbers match the top-level enums: cTypeConference and eProductType.Conference are both 2.
    /// </summary>
    public static class SdlEnums
    {
        public enum sdlCategoryType
        {
            cTypeAccom = 0,
            cTypeConference = 2
        }

        public enum sdlExpenseType
        {
            cDiscount = 1,
            cLevy = 3
        }

        /// <summary>
        /// A stored status of 6 casts to cCancelled here and to Cancelled in
        /// EnuReservationStatusType.
        /// </summary>
        public enum sdlReservationStatus
        {
            cProvisional = 1,
            cConfirmed = 2,
            cActiveIn = 3,
            cActiveOut = 4,
            cCheckedOut = 5,
            cCancelled = 6
        }
    }
}
