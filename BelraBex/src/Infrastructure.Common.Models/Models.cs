/*
 * Plain data holders for venue settings, products, lookups and report rows, with no logic of their
 * own. The lookups and reports fill and read their properties. The list properties start empty, so
 * callers can add to them without a null check.
 */
using System.Collections.Generic;

namespace Infrastructure.Common.Models
{
    /// <summary>Target of SdhMonthRates' using static; the rates service models live elsewhere.</summary>
    public static class RatesManuModel
    {
    }

    public enum ReportType
    {
        Accounting_Close_and_Post = 1
    }

    /// <summary>
    /// This is a value type, so a copy taken from a list is separate: changing its Balance leaves
    /// the list entry as it was.
    /// </summary>
    public struct Debtor
    {
        public int AccountID;
        public int ReservationID;
        public string Name;
        public decimal Balance;
    }

    public class GarletorVenueInfoModel
    {
        public int VenueID { get; set; }
        public string Name { get; set; }
        public int YearEnd { get; set; }
        public string ReservationText1 { get; set; }
        public string ReservationText2 { get; set; }
        public string CurrencySymbol { get; set; }
    }

    public class SdhProductModel
    {
        public int ProductID { get; set; }
        /// <summary>
        /// SdhProduct finds the product's type by matching this against ProductTypeID in
        /// SdlCache.ProductTypes.
        /// </summary>
        public int ProductTypeID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public bool IsHidden { get; set; }
        public bool IsRecipe { get; set; }
        public bool IsSmallProduct { get; set; }
        public bool IsBulkProduct { get; set; }
        public bool IsConferenceRoom { get; set; }
        public bool Is24Hours { get; set; }
        public int MasterProductID { get; set; }
        /// <summary>
        /// Above 0, this names the product that doStockProductFractionUnits counts the leftover
        /// fraction in. At 0 or below, the quantity is left whole.
        /// </summary>
        public int SmallUnitsProductID { get; set; }
        /// <summary>
        /// GetProductMeasurementString reads 1 as Litres and 2 as Kg, and anything else as Units.
        /// When SalesQuantity is not above 0, this value also sets the units per product: 1000,
        /// 1000000 or 1.
        /// </summary>
        public int MeasurementTypeID { get; set; }
        /// <summary>
        /// When above 0, this is how many small units one product holds. With 24, a quantity of 2.5
        /// becomes 2, and the fraction is 0.5 × 24 divided by the small product's SalesQuantity (1
        /// when unset), which gives 12.
        /// </summary>
        public decimal SalesQuantity { get; set; }
        public decimal ReOrderLevel { get; set; }
    }

    public class SdhProductTypeModel
    {
        public int ProductTypeID { get; set; }
        /// <summary>
        /// SdhProduct.IsAccommodation is true for 0 and IsConference is true for 2.
        /// </summary>
        public int ProductTypeType { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// SdhProduct's checks read ProductTypeType, not these flags.
        /// </summary>
        public bool IsAccommodation { get; set; }
        public bool IsConference { get; set; }
        public int MaxPax { get; set; }
    }

    public class SdhCurrencyModel
    {
        public int CurrencyNumber { get; set; }
        public string Symbol { get; set; }
    }

    public class SdhRateNameModel
    {
        public int RateNameID { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
    }

    public class StorageAreaModel
    {
        public int AreaID { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }

    public class SdlUserModel
    {
        public int UserID { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// UserDisplayName joins FirstName and LastName with a space and trims, so a blank first
        /// name gives just the last name.
        /// </summary>
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class SdlReferalModel
    {
        public int ReferalID { get; set; }
        public string Name { get; set; }
    }

    public class SdlMarketCategoryModel
    {
        public int MarketCategoryID { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }

    public class SdlCountryModel
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool HasDivisions { get; set; }
        /// <summary>
        /// This starts as an empty list, so Count is 0 on a new model, whatever HasDivisions holds.
        /// </summary>
        public List<SdlDivisionModel> Divisions { get; set; } = new List<SdlDivisionModel>();
    }

    public class SdlDivisionModel
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// For an id missing from the cache, GetReservationStatus returns a new model that keeps the
    /// id, with a blank Description and IsActive false.
    /// </summary>
    public class SdlReservationStatusModel
    {
        public int ReservationStatusID { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
    }

    public class SdlReservationTypeModel
    {
        public int ReservationTypeID { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public bool IsComplimentary { get; set; }
    }

    public class SdlConferenceTypeModel
    {
        public int ConferenceTypeID { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }

    public class SdlReservationReasonModel
    {
        public int ReservationReasonID { get; set; }
        public string Description { get; set; }
    }

    public class SalesProductTypeModel
    {
        public int SalesProductTypeID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
    }

    public class GarletorPaymentTypeModel
    {
        public int PaymentTypeID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class GarletorExpenseTypeModel
    {
        public int ExpenseTypeID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool ShowAsRefund { get; set; }
    }

    public class ReportDetails
    {
        public int ReservationID { get; set; }
        public int ProductID { get; set; }
        public string Description { get; set; }
        public int BedNights { get; set; }
        public int RoomNights { get; set; }
        public decimal NetAmount { get; set; }
        /// <summary>
        /// This starts empty rather than null, so a new row can be added to at once.
        /// </summary>
        public List<PreviousBedNightDetails> PreviousYearsBedNights { get; set; } = new List<PreviousBedNightDetails>();
    }

    public class PreviousBedNightDetails
    {
        public int Year { get; set; }
        public int BedNights { get; set; }
    }
}
