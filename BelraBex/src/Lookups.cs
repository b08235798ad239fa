using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;

namespace BelraBex
{
    public static class SdlUser
    {
        /// <summary>First and last name of a user, "" for an unknown user.</summary>
        public static string UserDisplayName(int pUserID)
        {
            SdlUserModel lUser = SdlCache.Users.FirstOrDefault(u => u.UserID == pUserID);
            return lUser == null ? "" : (lUser.FirstName + " " + lUser.LastName).Trim();
        }
    }

    public abstract class SdlAccount
    {
        /// <summary>The account's name, "" for NULL (-1) or an unknown id.</summary>
        public static async Task<string> GetName(int pAccountID)
        {
            DataTable lTable = HelperClass.GetDataSetTable(await HelperClass.GetDataSet2("SELECT Name FROM " + SdlCache.GetSharedTableName("SdAccounts") + " WHERE AccountID = @AccountID",
                new List<DBParam> { new DBParam { Name = "@AccountID", DBType = DbType.Int32, Value = pAccountID } }));
            return lTable.Rows.Count > 0 ? lTable.Rows[0][0].SQLObjectGetString() : "";
        }
    }

    /// <summary>The same lookup under the name the Garletor reports use.</summary>
    public abstract class GarletorAccount : SdlAccount
    {
    }

    public static class SdlContact
    {
        /// <summary>"Title Surname" of a contact, without the title when it has none.</summary>
        public static async Task<string> GetTitleSurname(int pContactID)
        {
            DataTable lTable = HelperClass.GetDataSetTable(await HelperClass.GetDataSet2("SELECT Title, LastName FROM " + SdlCache.GetSharedTableName("SdContacts") + " WHERE ContactID = @ContactID",
                new List<DBParam> { new DBParam { Name = "@ContactID", DBType = DbType.Int32, Value = pContactID } }));
            return lTable.Rows.Count > 0 ? (lTable.Rows[0][0].SQLObjectGetString() + " " + lTable.Rows[0][1].SQLObjectGetString()).Trim() : "";
        }
    }

    public static class SdhReservation
    {
        /// <summary>Reads the reservation's record; null when there is none.</summary>
        public static async Task<DataRow> Load(int pReservationID)
        {
            DataTable lTable = HelperClass.GetDataSetTable(await HelperClass.GetDataSet2("SELECT * FROM SdReservations WHERE ReservationID = @ReservationID",
                new List<DBParam> { new DBParam { Name = "@ReservationID", DBType = DbType.Int32, Value = pReservationID } }));
            return lTable.Rows.Count > 0 ? lTable.Rows[0] : null;
        }
    }

    public static class SdhTransaction
    {
        /// <summary>The SQL condition that marks a transaction of the given table alias as a deposit.</summary>
        public static string GetIsDepositString(string pTableAlias)
        {
            return pTableAlias + ".PaymentTypeID IN (SELECT PaymentTypeID FROM SdlPaymentTypes WITH (NOLOCK) WHERE IsDeposit = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + ")";
        }
    }

    public abstract class SdlReservationStatus
    {
        /// <summary>The status with the id, or an empty one for an unknown id.</summary>
        public static SdlReservationStatusModel GetReservationStatus(int pReservationStatusID)
        {
            return SdlCache.ReservationStatuses.Find(s => s.ReservationStatusID == pReservationStatusID)
                ?? new SdlReservationStatusModel { ReservationStatusID = pReservationStatusID, Description = "" };
        }
    }

    /// <summary>The same lookup under the name the Garletor reports use.</summary>
    public abstract class GarletorReservationStatus : SdlReservationStatus
    {
    }

    public static class SdlTransactionRules
    {
        public enum PRODUCT_DEFINITIONS
        {
            /// <summary>The product that cancellation fees are charged on.</summary>
            PRODUCT = 900
        }
    }

    public static class GarletorPaymentType
    {
        public enum PaymentType
        {
            Montreux_or_Remitly = 50
        }

        /// <summary>Whether the payment type is shown as a refund.</summary>
        public static bool IsRefund(int pPaymentTypeID)
        {
            DataTable lTable = HelperClass.GetTable("SELECT ShowRefund FROM SdlPaymentTypes WHERE PaymentTypeID = @PaymentTypeID",
                new DBParam { Name = "@PaymentTypeID", DBType = DbType.Int32, Value = pPaymentTypeID });
            return lTable.Rows.Count > 0 && lTable.Rows[0][0].SQLGetObjectBoolean();
        }
    }

    public static class GarletorExpenseType
    {
        public enum ExpenseType
        {
            Comission = 2,
            Group_Funds = 5,
            Staff_Funds = 6,
            Gratuity = 7
        }
    }
}
