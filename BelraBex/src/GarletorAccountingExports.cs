using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Threading.Tasks;
using Infrastructure.Common.Structs;
using Newtonsoft.Json.Linq;

namespace BelraBex
{
    /// <summary>
    /// The accounting closes and the documents each one sent to the accounting system. Every
    /// document is stored as the JSON object that was sent, under its export, its kind and the
    /// account it belongs to.
    /// </summary>
    public static class GarletorAccountingExports
    {
        /// <summary>The date up to which an export closed the books; SqlDateTime.MinValue when there is none.</summary>
        public static async Task<DateTime> GetClosedAccountingDate(int pExportID, int pReportType, bool pUseRepServer)
        {
            DataTable lTable = HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(
                "SELECT ClosedDate FROM SdAccountingExports WHERE ExportID = @ExportID AND ReportType = @ReportType",
                new List<DBParam>
                {
                    new DBParam { Name = "@ExportID", DBType = DbType.Int32, Value = pExportID },
                    new DBParam { Name = "@ReportType", DBType = DbType.Int32, Value = pReportType }
                }));
            return lTable.Rows.Count > 0 ? lTable.Rows[0][0].SQLObjectGetDateTime() : SqlDateTime.MinValue.Value;
        }

        public static bool TaxInvoices(bool pUseRepServer, ref List<JObject> pList, bool pWithLines, int pFromExportID, int pToExportID, out string pError, int pAccountID)
        {
            return getDocuments("TaxInvoice", ref pList, pFromExportID, pToExportID, out pError, pAccountID);
        }

        public static bool RetainedCredits(bool pUseRepServer, ref List<JObject> pList, int pFromExportID, int pToExportID, out string pError, int pAccountID)
        {
            return getDocuments("RetainedCredit", ref pList, pFromExportID, pToExportID, out pError, pAccountID);
        }

        public static bool Payments(bool pUseRepServer, ref List<JObject> pList, int pFromExportID, int pToExportID, out string pError, int pAccountID)
        {
            return getDocuments("Payment", ref pList, pFromExportID, pToExportID, out pError, pAccountID);
        }

        public static bool ExpenseAllocations(bool pUseRepServer, ref List<JObject> pList, int pFromExportID, int pToExportID, out string pError, int pAccountID)
        {
            return getDocuments("ExpenseAllocation", ref pList, pFromExportID, pToExportID, out pError, pAccountID);
        }

        public static bool SupplierInvoices(bool pUseRepServer, ref List<JObject> pList, int pFromExportID, int pToExportID, out string pError, int pAccountID)
        {
            return getDocuments("SupplierInvoice", ref pList, pFromExportID, pToExportID, out pError, pAccountID);
        }

        /// <summary>Credit notes go to the first list; refunds paid out on them to the second.</summary>
        public static bool CreditNotes(bool pUseRepServer, ref List<JObject> pList, ref List<JObject> pRefundList, bool pWithLines, int pFromExportID, int pToExportID, out string pError, int pAccountID)
        {
            return getDocuments("CreditNote", ref pList, pFromExportID, pToExportID, out pError, pAccountID)
                && getDocuments("CreditNoteRefund", ref pRefundList, pFromExportID, pToExportID, out pError, pAccountID);
        }

        /// <summary>
        /// Adds the documents of one kind sent by the exports pFromExportID to pToExportID, in the
        /// order they were sent, only the account's where pAccountID is above 0.
        /// </summary>
        private static bool getDocuments(string pDocumentType, ref List<JObject> pList, int pFromExportID, int pToExportID, out string pError, int pAccountID)
        {
            pError = "";
            try
            {
                DataTable lTable = HelperClass.GetTable("SELECT Document FROM SdAccountingExportDocuments WHERE DocumentType = @DocumentType AND ExportID >= @FromExportID AND ExportID <= @ToExportID" +
                    (pAccountID > 0 ? " AND AccountID = @AccountID" : "") + " ORDER BY ExportID, DocumentID",
                    new DBParam { Name = "@DocumentType", DBType = DbType.String, Value = pDocumentType },
                    new DBParam { Name = "@FromExportID", DBType = DbType.Int32, Value = pFromExportID },
                    new DBParam { Name = "@ToExportID", DBType = DbType.Int32, Value = pToExportID },
                    new DBParam { Name = "@AccountID", DBType = DbType.Int32, Value = pAccountID });
                foreach (DataRow lRow in lTable.Rows)
                {
                    pList.Add(JObject.Parse(lRow[0].SQLObjectGetString()));
                }
                return true;
            }
            catch (Exception ex)
            {
                pError = ex.Message;
                return false;
            }
        }
    }
}
