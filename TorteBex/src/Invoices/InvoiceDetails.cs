#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Threading.Tasks;
using ClosedXML.Excel;
using CommunicationWrapper;
using DatabaseHandlers;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;
using TorteBex.ReportConverter;
using BelraBex;

#endregion

namespace TorteBex.Invoices
{
    /// <summary>
    /// Builds the "Invoice Details" spreadsheet report: a header row, one row per invoice in the
    /// date range, then a bold totals row or a single "No Values were returned." line. The ESD flag
    /// adds an ESD invoice number column after the invoice number and an exchange rate column at
    /// the end. The header code, the row writer and the totals row must be changed together when a
    /// column is added or moved. The cursor fields are instance state, so one instance should build
    /// one report at a time.
    /// </summary>
    public class InvoiceDetails
    {
        #region Enums

        /// <summary>
        /// Callers pass the members' integer positions (0, 1 and 2) as pByDate, so reordering them
        /// changes which date column a given number selects.
        /// </summary>
        private enum ByDate
        {
            /// <summary>
            /// Selects on SdInvoices.IssueDate, which the report shows in its Effective column.
            /// </summary>
            EffectiveDate,
            /// <summary>
            /// Selects on SdInvoices.DateCreated, shown in the Created column.
            /// </summary>
            CreatedDate,
            /// <summary>
            /// Selects on SdInvoices.CancelDate. Choosing it also switches the query to invoices
            /// whose own IsCancelled flag is set.
            /// </summary>
            Cancelled
        }

        #endregion

        #region Variables

        /// <summary>
        /// Column cursor, 1-based like the sheet's columns. Each row resets it to 1 and each cell
        /// write post-increments it, so after a row it holds one past the last column written.
        /// </summary>
        private int mCol = 1;
        /// <summary>
        /// Row cursor. It points at the next free row and, once a report has started at row 1, is
        /// only moved forward, by the header, each data row and the closing row.
        /// </summary>
        private int mRow = 1;
        /// <summary>
        /// Spreadsheet builder for the current report. It is replaced at the start of each
        /// GetInvoiceDetailsReport call. getChargeExpensePaymentAmounts writes into whatever
        /// instance is assigned here, so it must be set before that method runs.
        /// </summary>
        private ClosedXML mExcelView;

        #endregion

        /// <summary>
        /// Gets the Invoice Details by date
        /// </summary>
        public async Task<ReportModel> GetInvoiceDetailsReport(DateTime pStartDate, DateTime pEndDate, int pByDate,
            bool pIncludeESD)
        {
            // A new workbook is created on every call, so cells from an earlier report never carry
            // over into this one, and its rows start again from the top.
            mExcelView = new ClosedXML("Invoice Details");
            // Row 1 takes the headers. The reset matters because an earlier report on the same
            // instance leaves the cursor further down.
            mRow = 1;

            // These lines are handed to the converter along with the workbook as the report's
            // description. They are text only and do not affect the query.
            List<string> description = new List<string>
            {
                "This report lists all invoices per  reservation within a selected period.",
                "The effective or creation date can be used as the selection criteria.",
                "The effective date is the date that appears on the invoice. It is set as the creation date unless altered. ",
                "The report displays the invoice number, effective and creation dates, user who created the invoice, folio number, arrival and departure dates, nights, guest name. account, charges, expenses, payments and the total."
            };


            // Holds the WHERE fragment for the chosen date column. Each fragment compares against
            // the @StartDate and @EndDate parameters built in getChargeExpensePaymentAmounts, so
            // the names must match there.
            string DateStr = "";
            // pByDate is compared with the enum's integer values; for example, 1 picks the
            // DateCreated fragment.
            if (pByDate == (int) ByDate.EffectiveDate)
                DateStr = " SdInvoices.IssueDate >=@StartDate AND SdInvoices.IssueDate <=@EndDate ";
            else if (pByDate == (int) ByDate.CreatedDate)
                DateStr = " SdInvoices.DateCreated >=@StartDate AND SdInvoices.DateCreated  <=@EndDate ";
            else if (pByDate == (int) ByDate.Cancelled)
                DateStr = "SdInvoices.CancelDate >=@StartDate  AND SdInvoices.CancelDate <=@EndDate ";

            // Captions are written left to right. Each column gets its format, font size, width
            // and alignment once, before its caption is written and the cursor moves on, rather
            // than per data cell.
            mCol = 1;
            // Registers the current row, row 1, with the view's column header range before any
            // caption is written.
            mExcelView.addRowToColumnHeadersRange(mRow);
            mExcelView.setRowFontBold(mRow);
            mExcelView.setPageOrientation(true);
            // "@" is the spreadsheet text format. It is used for columns whose values are written
            // as plain strings, such as the invoice number.
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Inv. No.");

            // With ESD enabled this column sits second and pushes every later column one place
            // right. The data row writer and the +1 on the totals row's start column rely on this
            // same shift.
            if (pIncludeESD)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColWidth(mCol, 17);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setCellValue(mRow, mCol++, "ESD Invoice No.");
            }

            // Date columns use a day/month/year format, while the data rows write these dates as
            // DateTime.ToString() text.
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Effective");
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Created");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Created By");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 7);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Folio");
            // Arrival, Departure and Nights come from the invoice's reservation. Rows whose
            // reservation dates are missing leave all three blank.
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Arrival");
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Departure");
            // Nights is centred text holding a whole-day count.
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 6);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Center);
            mExcelView.setCellValue(mRow, mCol++, "Nights");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Guest");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Account");
            // From here every column uses the view's currency format. Without ESD the first of
            // them, Accommodation (Excl.), is column 11, which is where the totals row starts
            // writing; with ESD it is column 12.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            // Accommodation sums transactions whose ProductTypeType is 0, and Other Charges those
            // with 1, each as Amount minus Tax1.
            mExcelView.setCellValue(mRow, mCol++, "Accommodation (Excl.)");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Other Charges (Excl.)");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            // This figure comes from its own subquery, not from adding the two columns before it.
            // It leaves out levies, payments, expenses and allocated lines.
            mExcelView.setCellValue(mRow, mCol++, "Total (Excl.)");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Levies (Excl.)");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            // Tax sums Tax1 over every line that is not an expense and not allocated, so levies
            // are included.
            mExcelView.setCellValue(mRow, mCol++, "Tax");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            // Total (Incl.) is the full Amount of every line that is not a payment, expense or
            // allocated line. Levies therefore count here, while Total (Excl.) leaves them out.
            mExcelView.setCellValue(mRow, mCol++, "Total (Incl.)");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Payments");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Expenses");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            // This column holds the invoice lines flagged as allocated, which the Payments,
            // Expenses and total columns exclude.
            mExcelView.setCellValue(mRow, mCol++, "Allocated Payments & Expenses");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColWidth(mCol, 17);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            // Balance is the last money column in both layouts.
            mExcelView.setCellValue(mRow, mCol++, "Balance");

            // The exchange rate column exists only with ESD and comes after Balance, so the totals
            // row has no entry for it.
            if (pIncludeESD)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColWidth(mCol, 17);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
                mExcelView.setCellValue(mRow, mCol++, "Exchange Rate");
            }

            // Moves past the header so the first invoice lands on row 2.
            mRow++;

            // The cancelled-layout flag is passed as false here, so every row keeps the Arrival,
            // Departure and Nights cells that the header lays out. Selecting by cancel date
            // changes only which invoices the query returns.
            await getChargeExpensePaymentAmounts(pStartDate, pEndDate, DateStr, pIncludeESD, false);

            // The filled workbook, title, description lines and requested range go to the
            // converter, whose ReportModel is the method's result.
            return Converter.ConvertFromExcel(mExcelView, "Invoice Details", description, pStartDate, pEndDate);
        }

        /// <summary>
        /// Return the list of all the charges, expenses and payments linked to the invoices
        /// </summary>
        private async Task getChargeExpensePaymentAmounts(DateTime pStartDate, DateTime pEndDate, string pDateStr,
            bool pIncludeESD, bool pIsCancelled)
        {
            // Values for the current invoice row, overwritten on each pass of the loop below.
            decimal ChargeTotal = 0;
            decimal ExpensesTotal = 0;
            decimal PaymentsTotal = 0;
            decimal TotalIncl = 0;
            decimal TotalExcl = 0;
            decimal Tax = 0;
            decimal Levies = 0;
            decimal AccExcl = 0;
            decimal ExtrasExcl = 0;
            decimal AllocatedTotal = 0;
            // Running totals over all rows, written to the totals row after the loop.
            decimal totalChargeSeg = 0;
            decimal totalExpSeg = 0;
            decimal totalPaySeg = 0;
            decimal totalInclSeg = 0;
            decimal totalExclSeg = 0;
            decimal totalTaxSeg = 0;
            decimal totalLevSeg = 0;
            decimal totalAccSeg = 0;
            decimal totalExtSeg = 0;
            decimal totalAllocSeg = 0;
            decimal totalBalanceSeg = 0;
            // Set by the first returned row. It decides between the totals row and the "No Values
            // were returned." line.
            bool IsValues = false;

            try
            {
                // One row per invoice, with every figure from a correlated subquery keyed on
                // SdInvoices.InvoiceID. Rows are later read by position (0 to 23), so the order of
                // the selected columns here and in the two additions below must not change without
                // updating every index. Charges, Expenses and Payments skip invoice lines flagged
                // cancelled and transactions with a Cancel_TransactionID. Expenses, Payments,
                // TotalExcl, Tax and TotalIncl also skip lines flagged allocated. Exclusive
                // amounts are Amount minus Tax1.
                string strQuery = " SELECT "
                                  + " SdInvoices.InvoiceID, "
                                  + " SdInvoices.IssueDate, "
                                  + " SdInvoices.DateCreated, "
                                  +
                                  " (SELECT SdUsers.Firstname FROM SdUsers WITH (NOLOCK) " +
                                  " WHERE SdUsers.UserID = SdInvoices.UserID) AS UserName, "
                                  + " SdInvoices.ReservationID, "
                                  +
                                  " (SELECT SdReservations.DateArrival FROM SdReservations WITH (NOLOCK) " +
                                  " WHERE SdReservations.ReservationID = SdInvoices.ReservationID) AS DateArrival, "
                                  +
                                  " (SELECT SdReservations.DateDepart FROM SdReservations WITH (NOLOCK) " +
                                  " WHERE SdReservations.ReservationID = SdInvoices.ReservationID) AS DateDepart, "
                                  +
                                  " (SELECT (" + GarletorCache.GetSharedTableName("SdContacts") + ".Lastname + ' - ' + " +
                                  GarletorCache.GetSharedTableName("SdContacts") + ".Firstname) " +
                                  "  FROM " + GarletorCache.GetSharedTableName("SdContacts") + " WITH (NOLOCK) " +
                                  "  WHERE " + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID = " +
                                  "       (SELECT SdReservations.ContactID FROM SdReservations WITH (NOLOCK) " +
                                  "        WHERE SdReservations.ReservationID = SdInvoices.ReservationID)) AS Guest, "
                                  +
                                  " (SELECT " + GarletorCache.GetSharedTableName("SdAccounts") + ".Name  " +
                                  "  FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) " +
                                  "  WHERE " + GarletorCache.GetSharedTableName("SdAccounts") +
                                  ".AccountID = SdInvoices.AccountID) AS Account, "
                                  + " SdInvoices.CancelDate, "
                                  +
                                  " (SELECT SdUsers.Firstname FROM SdUsers WITH (NOLOCK) " +
                                  " WHERE SdUsers.UserID = SdInvoices.Cancel_UserID) AS CancUserName, "
                                  + " SdInvoices.CancelReason, "
                                  + " (SELECT SUM(SxInvoiceTransaction.Amount) " +
                                  "  FROM SxInvoiceTransaction WITH (NOLOCK) " +
                                  "  LEFT JOIN SdTransactions WITH (NOLOCK) " +
                                  "       ON SxInvoiceTransaction.TransactionID = SdTransactions.TransactionID " +
                                  "  WHERE SxInvoiceTransaction.InvoiceID = SdInvoices.InvoiceID " +
                                  "    AND SxInvoiceTransaction.IsCancelled = " + DatabaseHandler.SQLBoolean(false) +
                                  "    AND SdTransactions.Cancel_TransactionID IS NULL " +
                                  "    AND (SdTransactions.ProductID IS NOT NULL OR SdTransactions.LevyID IS NOT NULL)) AS Charges, "
                                  + " (SELECT SUM(IT.Amount) " +
                                  "  FROM SxInvoiceTransaction IT WITH (NOLOCK) " +
                                  "  LEFT JOIN SdTransactions T WITH (NOLOCK) " +
                                  "       ON IT.TransactionID = T.TransactionID " +
                                  "  WHERE IT.InvoiceID = SdInvoices.InvoiceID " +
                                  "    AND IT.IsCancelled = " + DatabaseHandler.SQLBoolean(false) +
                                  "    AND T.Cancel_TransactionID IS NULL " +
                                  "		 AND IT.IsAllocated = " + DatabaseHandler.SQLBoolean(false) +
                                  "    AND T.ExpenseTypeID IS NOT NULL) AS Expenses, "
                                  + " (SELECT SUM(IT.Amount) " +
                                  "  FROM SxInvoiceTransaction IT WITH (NOLOCK) " +
                                  "  LEFT JOIN SdTransactions T WITH (NOLOCK) " +
                                  "       ON IT.TransactionID = T.TransactionID " +
                                  "  WHERE IT.InvoiceID = SdInvoices.InvoiceID " +
                                  "    AND IT.IsCancelled = " + DatabaseHandler.SQLBoolean(false) +
                                  "    AND T.Cancel_TransactionID IS NULL " +
                                  "		 AND IT.IsAllocated = " + DatabaseHandler.SQLBoolean(false) +
                                  "    AND T.PaymentTypeID IS NOT NULL) AS Payments, "
                                  + " SdInvoices.ESDInvoiceNumber, "
                                  + " (SELECT SUM(T.Amount - T.Tax1) " +
                                  "  FROM SdTransactions T WITH (NOLOCK) " +
                                  "  INNER JOIN SxInvoiceTransaction IT WITH (NOLOCK) " +
                                  "       ON IT.TransactionID = T.TransactionID " +
                                  "  WHERE IT.InvoiceID = SdInvoices.InvoiceID " +
                                  "    AND T.ProductTypeType = 0 " +
                                  "    AND T.Cancel_TransactionID IS NULL) AS AccommodationExcl, "
                                  + " (SELECT SUM(T.Amount - T.Tax1) " +
                                  "  FROM SdTransactions T WITH (NOLOCK) " +
                                  "  INNER JOIN SxInvoiceTransaction IT WITH (NOLOCK) " +
                                  "       ON IT.TransactionID = T.TransactionID " +
                                  "  WHERE IT.InvoiceID = SdInvoices.InvoiceID " +
                                  "    AND T.ProductTypeType = 1 " +
                                  "    AND T.Cancel_TransactionID IS NULL) AS ExtrasExcl, "
                                  + " (SELECT SUM(T.Amount - T.Tax1) " +
                                  "  FROM SdTransactions T WITH (NOLOCK) " +
                                  "  INNER JOIN SxInvoiceTransaction IT WITH (NOLOCK) " +
                                  "       ON IT.TransactionID = T.TransactionID " +
                                  "  WHERE IT.InvoiceID = SdInvoices.InvoiceID " +
                                  "    AND T.LevyID IS NOT NULL " +
                                  "    AND T.Cancel_TransactionID IS NULL) AS Levies, "
                                  + " (SELECT SUM(T.Amount - T.Tax1) " +
                                  "  FROM SdTransactions T WITH (NOLOCK) " +
                                  "  INNER JOIN SxInvoiceTransaction IT WITH (NOLOCK) " +
                                  "       ON IT.TransactionID = T.TransactionID " +
                                  "  WHERE IT.InvoiceID = SdInvoices.InvoiceID " +
                                  " AND T.LevyID IS NULL AND PaymentTypeID IS NULL AND T.ExpenseTypeID IS NULL AND IT.IsAllocated = " +
                                  DatabaseHandler.SQLBoolean(false) + " AND T.Cancel_TransactionID IS NULL) AS TotalExcl, " +
                                  " (SELECT SUM(T.Tax1) " +
                                  "  FROM SdTransactions T WITH (NOLOCK) " +
                                  "  INNER JOIN SxInvoiceTransaction IT WITH (NOLOCK) " +
                                  "       ON IT.TransactionID = T.TransactionID " +
                                  "  WHERE IT.InvoiceID = SdInvoices.InvoiceID " +
                                  "    AND T.ExpenseTypeID IS NULL " +
                                  "		 AND IT.IsAllocated = " + DatabaseHandler.SQLBoolean(false) +
                                  "    AND T.Cancel_TransactionID IS NULL) AS Tax, "
                                  + " (SELECT SUM(T.Amount) " +
                                  "  FROM SdTransactions T WITH (NOLOCK) " +
                                  "  INNER JOIN SxInvoiceTransaction IT WITH (NOLOCK) " +
                                  "       ON IT.TransactionID = T.TransactionID " +
                                  "  WHERE IT.InvoiceID = SdInvoices.InvoiceID " +
                                  "    AND T.Cancel_TransactionID IS NULL" +
                                  " AND T.PaymentTypeID IS NULL AND T.ExpenseTypeID IS NULL AND IT.IsAllocated = " +
                                  DatabaseHandler.SQLBoolean(false) + ") AS TotalIncl ";

                // ExchangeRate, position 22, is read from the invoice's reservation. It is fetched
                // whether or not ESD is requested, but only the ESD layout shows it.
                strQuery +=
                    " ,(SELECT SdReservations.CurrencyRate FROM SdReservations WITH (NOLOCK) " +
                    " WHERE SdReservations.ReservationID = SdInvoices.ReservationID) AS ExchangeRate, ";
                // AllocatedAmount, position 23, sums the lines flagged allocated. Wrapping the sum
                // in ISNULL makes an invoice with none give 0 instead of NULL.
                strQuery +=
                    "(SELECT ISNULL(SUM(IT.Amount), 0) FROM SxInvoiceTransaction IT WITH(NOLOCK) INNER JOIN SdTransactions T WITH(NOLOCK) ON T.TransactionID = IT.TransactionID WHERE IT.InvoiceID = SdInvoices.InvoiceID AND IT.IsAllocated = " +
                    DatabaseHandler.SQLBoolean(true) + " AND IT.IsCancelled = " + DatabaseHandler.SQLBoolean(false) +
                    " AND T.Cancel_TransactionID IS NULL ) AS AllocatedAmount";
                // The date clause is joined with AND to the filter on the invoice's own
                // IsCancelled flag: the cancel date lists the invoices marked cancelled, the other
                // dates those not marked cancelled.
                strQuery += " FROM SdInvoices WITH (NOLOCK) " +
                            " WHERE " + pDateStr + " AND SdInvoices.IsCancelled = " +
                            DatabaseHandler.SQLBoolean(pDateStr.Contains("SdInvoices.CancelDate"));

                // Both parameters are typed as DateTime and bound by name to the placeholders in
                // the date fragment.
                List<DBParam> dRefParam = new List<DBParam>();
                DBParam param = new DBParam();
                param.Name = "@StartDate";
                param.DBType = DbType.DateTime;
                // The time of day is dropped, so the range begins at midnight of the start day.
                param.Value = pStartDate.Date;
                dRefParam.Add(param);
                param = new DBParam();
                param.Name = "@EndDate";
                param.DBType = DbType.DateTime;
                // The end becomes the last second of the end day, so the <= comparison covers that
                // whole day. For example, an end date given at 15:30 becomes midnight of that day,
                // plus one day, minus one second: 23:59:59 on the same day.
                param.Value = pEndDate.Date.AddDays(1).AddSeconds(-1);
                dRefParam.Add(param);

                // Runs the query with the two parameters. The loop below walks the rows of the
                // table that HelperClass.GetDataSetTable returns from the result.
                DataSet dRefData = await HelperClass.GetDataSet2(strQuery, dRefParam);

                foreach (DataRow dRefRow in HelperClass.GetDataSetTable(dRefData).Rows)
                {
                    IsValues = true;

                    // Indexes follow the select order: 12 Charges, 13 Expenses, 14 Payments, 16
                    // AccommodationExcl, 17 ExtrasExcl, 18 Levies, 19 TotalExcl, 20 Tax, 21
                    // TotalIncl and 23 AllocatedAmount.
                    ChargeTotal = DBUtils.SQLObjectGetDecimal(dRefRow[12]);
                    ExpensesTotal = DBUtils.SQLObjectGetDecimal(dRefRow[13]);
                    PaymentsTotal = DBUtils.SQLObjectGetDecimal(dRefRow[14]);
                    AccExcl = DBUtils.SQLObjectGetDecimal(dRefRow[16]);
                    ExtrasExcl = DBUtils.SQLObjectGetDecimal(dRefRow[17]);
                    Levies = DBUtils.SQLObjectGetDecimal(dRefRow[18]);
                    TotalExcl = DBUtils.SQLObjectGetDecimal(dRefRow[19]);
                    Tax = DBUtils.SQLObjectGetDecimal(dRefRow[20]);
                    TotalIncl = DBUtils.SQLObjectGetDecimal(dRefRow[21]);
                    AllocatedTotal = DBUtils.SQLObjectGetDecimal(dRefRow[23]);
                    // The four figures are added as stored, with no subtraction, so each one's
                    // sign in the data decides whether it raises or lowers the balance. For
                    // example, TotalIncl 1000, Payments -600, Allocated 0 and Expenses 50 give
                    // 450.
                    decimal balance = (TotalIncl + PaymentsTotal + AllocatedTotal + ExpensesTotal);

                    // Each row is rewritten from column 1 in exactly the header order. A skipped
                    // write here would shift every later value under the wrong header.
                    mCol = 1;
                    // Position 0 is the invoice id, 15 (ESD only) the ESD invoice number, 1 the
                    // issue date and 2 the creation date.
                    mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetId(dRefRow[0]));
                    if (pIncludeESD)
                        mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(dRefRow[15]));
                    mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dRefRow[1]).ToString());
                    mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dRefRow[2]).ToString());
                    // Position 3 is the first name of the user who created the invoice.
                    mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(dRefRow[3]));
                    // Position 4 is the reservation id, shown as Folio. An id read as -1 leaves
                    // the cell blank instead of printing -1.
                    mExcelView.setCellValue(mRow, mCol++,
                        DBUtils.SQLObjectGetId(dRefRow[4]) != -1 ? Convert.ToInt32(dRefRow[4]).ToString() : "");

                    if (!pIsCancelled)
                    {
                        // Nights is computed only when both reservation dates differ from
                        // SqlDateTime.MinValue, which is treated as "no date". .Days counts whole
                        // days and drops the remainder: arrival at 14:00 and departure two
                        // calendar days later at 10:00 is 1 day 20 hours, so Nights shows 1.
                        if (DBUtils.SQLObjectGetDateTime(dRefRow[5]) != SqlDateTime.MinValue &&
                            DBUtils.SQLObjectGetDateTime(dRefRow[6]) != SqlDateTime.MinValue)
                        {
                            mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dRefRow[5]).ToString());
                            mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dRefRow[6]).ToString());
                            mExcelView.setCellValue(mRow, mCol++,
                                ((DBUtils.SQLObjectGetDateTime(dRefRow[6]) - DBUtils.SQLObjectGetDateTime(dRefRow[5]))
                                .Days)
                                .ToString());
                        }
                        else
                        {
                            // Three blanks keep Guest and the later cells under their headers when
                            // the dates are missing.
                            mExcelView.setCellValue(mRow, mCol++, "");
                            mExcelView.setCellValue(mRow, mCol++, "");
                            mExcelView.setCellValue(mRow, mCol++, "");
                        }
                    }

                    // Position 7 is the guest as "Lastname - Firstname"; an empty value is shown
                    // as "POS".
                    mExcelView.setCellValue(mRow, mCol++,
                        DBUtils.SQLObjectGetString(dRefRow[7]) != "" ? DBUtils.SQLObjectGetString(dRefRow[7]) : "POS");
                    // Position 8 is the account name; an empty value is shown as "Guest".
                    mExcelView.setCellValue(mRow, mCol++,
                        DBUtils.SQLObjectGetString(dRefRow[8]) != "" ? DBUtils.SQLObjectGetString(dRefRow[8]) : "Guest");
                    // Each money cell gets the currency format again before its value is written
                    // as the decimal's ToString() text.
                    mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellValue(mRow, mCol++, AccExcl.ToString());
                    mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellValue(mRow, mCol++, ExtrasExcl.ToString());
                    mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellValue(mRow, mCol++, TotalExcl.ToString());
                    mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellValue(mRow, mCol++, Levies.ToString());
                    mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellValue(mRow, mCol++, Tax.ToString());
                    mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
                    // Total (Incl.) is bold on every row, as is Balance below.
                    mExcelView.setCellFontBold(mRow, mCol);
                    mExcelView.setCellValue(mRow, mCol++, TotalIncl.ToString());
                    mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellValue(mRow, mCol++, PaymentsTotal.ToString());
                    mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellValue(mRow, mCol++, ExpensesTotal.ToString());
                    mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellValue(mRow, mCol++, AllocatedTotal.ToString());
                    mExcelView.setCellFormat(mRow, mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setCellFontBold(mRow, mCol);
                    mExcelView.setCellValue(mRow, mCol++, balance.ToString());

                    if (pIncludeESD)
                    {
                        // Position 22 is the reservation's exchange rate.
                        decimal exchangeRate = DBUtils.SQLObjectGetDecimal(dRefRow[22]);
                        // A zero rate leaves the cell blank. Otherwise the pattern prints up to
                        // twelve decimals without trailing zeros: 1.2500 becomes "1.25" and 3
                        // stays "3".
                        if (exchangeRate != decimal.Zero)
                            mExcelView.setCellValue(mRow, mCol++, exchangeRate.ToString("0.############"));
                        else
                            mExcelView.setCellValue(mRow, mCol++, "");
                    }

                    // Totals are accumulated as decimals before any text conversion, so the totals
                    // row adds exact values rather than formatted strings.
                    totalChargeSeg += ChargeTotal;
                    totalExpSeg += ExpensesTotal;
                    totalPaySeg += PaymentsTotal;
                    totalInclSeg += TotalIncl;
                    totalExclSeg += TotalExcl;
                    totalTaxSeg += Tax;
                    totalLevSeg += Levies;
                    totalAccSeg += AccExcl;
                    totalExtSeg += ExtrasExcl;
                    totalAllocSeg += AllocatedTotal;
                    totalBalanceSeg += balance;

                    // In the cancelled layout, three cells follow the last written column:
                    // position 9 the cancel date (blank when it reads as SqlDateTime.MinValue), 10
                    // the cancelling user's first name and 11 the cancel reason.
                    if (pIsCancelled)
                    {
                        mExcelView.setCellValue(mRow, mCol++,
                            DBUtils.SQLObjectGetDateTime(dRefRow[9]) != SqlDateTime.MinValue
                                ? DBUtils.SQLObjectGetDateTime(dRefRow[9]).ToString()
                                : "");
                        mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(dRefRow[10]));
                        mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(dRefRow[11]));
                    }

                    // Advances to the next free row, where the next invoice or the totals row
                    // goes.
                    mRow = mRow + 1;
                }

                // The totals row follows directly after the last invoice row.
                if (IsValues)
                {
                    mCol = 1;
                    mExcelView.setRowFontBold(mRow);
                    // "Total" goes in column 1, then the cursor jumps to the first money column so
                    // the sums line up under the data.
                    mExcelView.setCellValue(mRow, mCol++, "Total");
                    // In the header layout, the ten columns from Inv. No. to Account precede
                    // Accommodation (Excl.), which makes it column 11 without ESD.
                    if (pIsCancelled)
                        mCol = 9;
                    else
                        mCol = 11;

                    // The ESD invoice number column moves every money column one place right, for
                    // example from 11 to 12.
                    if (pIncludeESD)
                        mCol += 1;
                    // Sums are written in the same order as the row's money cells, ending with
                    // Balance; nothing is written under Exchange Rate.
                    mExcelView.setCellValue(mRow, mCol++, totalAccSeg.ToString());
                    mExcelView.setCellValue(mRow, mCol++, totalExtSeg.ToString());
                    mExcelView.setCellValue(mRow, mCol++, totalExclSeg.ToString());
                    mExcelView.setCellValue(mRow, mCol++, totalLevSeg.ToString());
                    mExcelView.setCellValue(mRow, mCol++, totalTaxSeg.ToString());
                    mExcelView.setCellValue(mRow, mCol++, totalInclSeg.ToString());
                    mExcelView.setCellValue(mRow, mCol++, totalPaySeg.ToString());
                    mExcelView.setCellValue(mRow, mCol++, totalExpSeg.ToString());
                    mExcelView.setCellValue(mRow, mCol++, totalAllocSeg.ToString());
                    mExcelView.setCellValue(mRow, mCol++, totalBalanceSeg.ToString());
                    mRow = mRow + 1;
                }
                else
                    mExcelView.setCellValue(mRow++, 1, "No Values were returned.");
            }
            catch (Exception e)
            {
                // The exception is rethrown with the same message and the original kept as
                // InnerException, so its type and stack trace stay reachable there. Callers see a
                // plain Exception.
                throw new Exception(e.Message, e);
            }
        }
    }
}
