/*
 * Serves the venue's lookup tables as lists of models, each read once and then kept in one shared
 * cache keyed by its SQL text. Every list property passes its query and a row mapper to getList.
 * Under a lock, getList either returns the stored list or runs the query through
 * HelperClass.GetTable, maps each DataRow and stores the result. Setting ActiveVenue empties the
 * cache, so the next read of each list queries the database again, while a list a caller fetched
 * earlier stays as it was. GarletorCache adds nothing and shares the same static state.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;

namespace BelraBex
{
    /// <summary>
    /// The active venue, set by the caller, and the lookup lists of the venue's database. Each
    /// list is read from its table on first use and dropped when the active venue is set.
    /// </summary>
    public abstract class SdlCache
    {
        private static GarletorVenueInfoModel mActiveVenue;
        /// <summary>
        /// Maps each query text to the List&lt;T&gt; built from it, and is also the lock object for
        /// every read and every clear. Because the key is the SQL text, two properties with
        /// identical SQL would share one entry, and the cast in getList would throw if their
        /// element types differed.
        /// </summary>
        private static Dictionary<string, object> mLists = new Dictionary<string, object>();

        public static GarletorVenueInfoModel ActiveVenue
        {
            get { return mActiveVenue; }
            // The whole cache is dropped, not only the lists of the old venue, so every list
            // property re-queries on its next read; assigning the same venue again also clears it.
            set
            {
                mActiveVenue = value;
                lock (mLists)
                {
                    mLists.Clear();
                }
            }
        }

        /// <summary>The shared tables sit in the venue's own database, under their own names.</summary>
        public static string GetSharedTableName(string pTableName)
        {
            // Returns the name unchanged, so a table name built through this is the name as
            // written.
            return pTableName;
        }

        /// <summary>
        /// True for null or for a list with no items, e.g. an empty Referals list.
        /// </summary>
        public static bool ListIsNullOrEmpty<T>(List<T> pList)
        {
            return pList == null || pList.Count == 0;
        }

        /// <summary>
        /// Each list property runs its query only on its first read after a clear, and later reads
        /// return the same List instance, even where the property is typed IEnumerable. A caller
        /// that adds to or removes from that list changes what every later reader sees until the
        /// next venue change. Columns are read by position, so each mapper's indexes must follow
        /// its SELECT order.
        /// </summary>
        public static IEnumerable<SdlUserModel> Users => getList("SELECT UserID, Username, FirstName, LastName FROM SdUsers ORDER BY UserID",
            r => new SdlUserModel { UserID = r[0].SQLObjectGetId(), Username = r[1].SQLObjectGetString(), FirstName = r[2].SQLObjectGetString(), LastName = r[3].SQLObjectGetString() });

        public static IEnumerable<AccountsStruct> Accounts => getList("SELECT AccountID, AccountTypeID, Name, IsActive FROM SdAccounts ORDER BY Name, AccountID",
            r => new AccountsStruct { mAccountID = r[0].SQLObjectGetId(), mAccountTypeID = r[1].SQLObjectGetId(), mName = r[2].SQLObjectGetString(), mIsActive = r[3].SQLGetObjectBoolean() });

        public static List<SdlReferalModel> Referals => getList("SELECT ReferalID, Name FROM SdlReferals ORDER BY Name, ReferalID",
            r => new SdlReferalModel { ReferalID = r[0].SQLObjectGetId(), Name = r[1].SQLObjectGetString() });

        public static List<SdlMarketCategoryModel> MarketCategories => getList("SELECT MarketCategoryID, Name, IsActive FROM SdlMarketCategories ORDER BY Name, MarketCategoryID",
            r => new SdlMarketCategoryModel { MarketCategoryID = r[0].SQLObjectGetId(), Name = r[1].SQLObjectGetString(), IsActive = r[2].SQLGetObjectBoolean() });

        /// <summary>
        /// Each country row runs one more query for its divisions while getList still holds the
        /// cache lock, so filling this list costs 1 + N queries for N countries and holds up every
        /// other list read until it is done.
        /// </summary>
        public static List<SdlCountryModel> Countries => getList("SELECT CountryID, Name FROM SlCountries ORDER BY Name, CountryID", r =>
        {
            SdlCountryModel lCountry = new SdlCountryModel { ID = r[0].SQLObjectGetId(), Name = r[1].SQLObjectGetString() };
            lCountry.Divisions = HelperClass.GetTable("SELECT DivisionID, Name FROM SlDivisions WHERE CountryID = @CountryID ORDER BY Name, DivisionID",
                    new DBParam { Name = "@CountryID", DBType = DbType.Int32, Value = lCountry.ID })
                .Rows.Cast<DataRow>().Select(d => new SdlDivisionModel { ID = d[0].SQLObjectGetId(), Name = d[1].SQLObjectGetString() }).ToList();
            // A country whose division query returns no rows gets an empty list, not null, and
            // HasDivisions false.
            lCountry.HasDivisions = lCountry.Divisions.Count > 0;
            return lCountry;
        });

        public static List<SdhProductModel> Products => getList("SELECT ProductID, ProductTypeID, Name, Description, IsActive, IsHidden, IsRecipe, IsSmallProduct, IsBulkProduct, IsConferenceRoom, Is24HourProduct, MasterProductID, SmallUnitsProductID, MeasurementTypeID, SalesQuantity, ReOrderLevel FROM SdlProducts ORDER BY Name, ProductID",
            r => new SdhProductModel
            {
                ProductID = r[0].SQLObjectGetId(), ProductTypeID = r[1].SQLObjectGetId(), Name = r[2].SQLObjectGetString(), Description = r[3].SQLObjectGetString(),
                IsActive = r[4].SQLGetObjectBoolean(), IsHidden = r[5].SQLGetObjectBoolean(), IsRecipe = r[6].SQLGetObjectBoolean(), IsSmallProduct = r[7].SQLGetObjectBoolean(),
                IsBulkProduct = r[8].SQLGetObjectBoolean(), IsConferenceRoom = r[9].SQLGetObjectBoolean(), Is24Hours = r[10].SQLGetObjectBoolean(),
                MasterProductID = r[11].SQLObjectGetId(), SmallUnitsProductID = r[12].SQLObjectGetId(), MeasurementTypeID = r[13].SQLObjectGetId(),
                SalesQuantity = r[14].SQLObjectGetDecimal(), ReOrderLevel = r[15].SQLObjectGetDecimal()
            });

        /// <summary>
        /// MaxPax is read as a decimal and then cast to int, which truncates toward zero: 12.9
        /// becomes 12.
        /// </summary>
        public static List<SdhProductTypeModel> ProductTypes => getList("SELECT ProductTypeID, ProductTypeType, Name, IsActive, MaxPax FROM SdlProductTypes ORDER BY Name, ProductTypeID",
            r => new SdhProductTypeModel
            {
                ProductTypeID = r[0].SQLObjectGetId(), ProductTypeType = r[1].SQLObjectGetId(), Name = r[2].SQLObjectGetString(), IsActive = r[3].SQLGetObjectBoolean(),
                MaxPax = (int)r[4].SQLObjectGetDecimal(),
                IsAccommodation = r[1].SQLObjectGetId() == (int)Infrastructure.Common.Enums.eProductType.Accommodation,
                IsConference = r[1].SQLObjectGetId() == (int)Infrastructure.Common.Enums.eProductType.Conference
            });

        public static List<SdlReservationStatusModel> ReservationStatuses => getList("SELECT ReservationStatusID, Description, IsActive FROM SdlReservationStatuses ORDER BY ReservationStatusID",
            r => new SdlReservationStatusModel { ReservationStatusID = r[0].SQLObjectGetId(), Description = r[1].SQLObjectGetString(), IsActive = r[2].SQLGetObjectBoolean() });

        public static List<SdlReservationTypeModel> ResTypes => getList("SELECT ReservationTypeID, Description, IsActive, IsComplimentary FROM SdlReservationTypes ORDER BY Description, ReservationTypeID",
            r => new SdlReservationTypeModel { ReservationTypeID = r[0].SQLObjectGetId(), Description = r[1].SQLObjectGetString(), IsActive = r[2].SQLGetObjectBoolean(), IsComplimentary = r[3].SQLGetObjectBoolean() });

        public static List<SdlConferenceTypeModel> ConferenceTypes => getList("SELECT ConferenceTypeID, Name, IsActive FROM SdlConferenceTypes ORDER BY Name, ConferenceTypeID",
            r => new SdlConferenceTypeModel { ConferenceTypeID = r[0].SQLObjectGetId(), Name = r[1].SQLObjectGetString(), IsActive = r[2].SQLGetObjectBoolean() });

        public static List<SdhRateNameModel> RateNames => getList("SELECT RateNameID, Name, IsActive FROM SdlRateNames ORDER BY Name, RateNameID",
            r => new SdhRateNameModel { RateNameID = r[0].SQLObjectGetId(), Description = r[1].SQLObjectGetString(), IsActive = r[2].SQLGetObjectBoolean() });

        public static List<SdlReservationReasonModel> ReservationReasons => getList("SELECT ReservationReasonID, Description FROM SdlReservationReasons ORDER BY Description, ReservationReasonID",
            r => new SdlReservationReasonModel { ReservationReasonID = r[0].SQLObjectGetId(), Description = r[1].SQLObjectGetString() });

        public static IEnumerable<StorageAreaModel> StorageAreas => getList("SELECT AreaID, Name, IsActive FROM SdlStorageAreas ORDER BY Name, AreaID",
            r => new StorageAreaModel { AreaID = r[0].SQLObjectGetId(), Name = r[1].SQLObjectGetString(), IsActive = r[2].SQLGetObjectBoolean() });

        public static List<SdhCurrencyModel> Currencies => getList("SELECT CurrencyNumber, Symbol FROM SdlCurrencies ORDER BY CurrencyNumber",
            r => new SdhCurrencyModel { CurrencyNumber = r[0].SQLObjectGetId(), Symbol = r[1].SQLObjectGetString() });

        public static IEnumerable<SalesProductTypeModel> SalesProductTypes => getList("SELECT SalesProductTypeID, Name, Description, IsActive FROM SdlSalesProductTypes ORDER BY SalesProductTypeID",
            r => new SalesProductTypeModel { SalesProductTypeID = r[0].SQLObjectGetId(), Name = r[1].SQLObjectGetString(), Description = r[2].SQLObjectGetString(), IsActive = r[3].SQLGetObjectBoolean() });

        public static IEnumerable<LevyInfo> Levies => getList("SELECT LevyID, Name, Description, IsActive FROM SdlLevies ORDER BY LevyID",
            r => new LevyInfo { mLevyID = r[0].SQLObjectGetId(), mName = r[1].SQLObjectGetString(), mDescription = r[2].SQLObjectGetString(), mIsActive = r[3].SQLGetObjectBoolean() });

        public static IEnumerable<GarletorPaymentTypeModel> PaymentTypes => getList("SELECT PaymentTypeID, Name, Description FROM SdlPaymentTypes ORDER BY PaymentTypeID",
            r => new GarletorPaymentTypeModel { PaymentTypeID = r[0].SQLObjectGetId(), Name = r[1].SQLObjectGetString(), Description = r[2].SQLObjectGetString() });

        public static IEnumerable<GarletorExpenseTypeModel> ExpenseTypes => getList("SELECT ExpenseTypeID, Name, Description, ShowAsRefund FROM SdlExpenseTypes ORDER BY ExpenseTypeID",
            r => new GarletorExpenseTypeModel { ExpenseTypeID = r[0].SQLObjectGetId(), Name = r[1].SQLObjectGetString(), Description = r[2].SQLObjectGetString(), ShowAsRefund = r[3].SQLGetObjectBoolean() });

        /// <summary>The list that pSQL reads, from the cache or else from the database.</summary>
        private static List<T> getList<T>(string pSQL, System.Func<DataRow, T> pRead)
        {
            // The lock covers the check, the database read and the store, so two threads asking
            // for the same list at once run its query only once; a slow query holds up every other
            // list read and the ActiveVenue clear.
            lock (mLists)
            {
                // The lookup misses both on first use and after ActiveVenue has cleared the cache.
                if (!mLists.TryGetValue(pSQL, out object lList))
                {
                    // ToList materialises the rows now, so later enumerations of the stored list
                    // don't re-run pRead; an empty table stores an empty list, which stays cached
                    // like any other.
                    lList = HelperClass.GetTable(pSQL).Rows.Cast<DataRow>().Select(pRead).ToList();
                    mLists[pSQL] = lList;
                }
                // The cast holds because this query's entry was built by a mapper returning T; a
                // different T for the same query text would throw InvalidCastException here.
                return (List<T>)lList;
            }
        }
    }

    /// <summary>The same cache under the name the Garletor reports use.</summary>
    public abstract class GarletorCache : SdlCache
    {
    }
}
