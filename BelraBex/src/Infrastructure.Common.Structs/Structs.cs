using System.Data;

namespace Infrastructure.Common.Structs
{
    /// <summary>One named parameter of a query: @Name, its type and its value.</summary>
    public struct DBParam
    {
        public string Name;
        public DbType DBType;
        public object Value;
    }

    public struct TypeStruct
    {
        public int TypeID;
    }

    public struct AccountsStruct
    {
        public int mAccountID;
        public int mAccountTypeID;
        public string mName;
        public bool mIsActive;
    }

    public struct LevyInfo
    {
        public int mLevyID;
        public string mName;
        public string mDescription;
        public bool mIsActive;
    }

    /// <summary>
    /// The options of the reservation reports: which statuses and dates select the reservations,
    /// and which extra columns are shown. TorteBex also knows it as SdlReportModels.ReservationByStruct.
    /// </summary>
    public struct ReservationByStruct
    {
        public bool Provisional;
        public bool Tentative;
        public bool Confirmed;
        public bool InHouse;
        public bool ActiveOut;
        public bool CheckedOut;
        public bool Blocked;
        public bool Arrival;
        public bool ArrivalAndStayOver;
        public bool Departure;
        public bool Capture;
        public bool Nationality;
        public bool BusSource;
        public bool Province;
        public bool Town;
        public bool CarReg;
        public bool NoCars;
        public bool BookedBy;
        public bool BookedByContact;
        public bool PayResp;
        public bool ResText1;
        public bool ResText2;
        public bool ResType;
        public bool ResStatus;
        public bool ReservationReason;
        public bool Remarks;
        public bool Discount;
        public bool Eta;
        public bool Etd;
        public bool WebReference;
        public bool ResidentialCountry;
        public bool ResidentialProvince;
        public bool PostalCountry;
        public bool NoVisits;
        public bool Voucher;
    }
}
