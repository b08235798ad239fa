/*
 * Builds the Covers spreadsheet report: one row per POS tab created in a date range, with its
 * table name, terminal, creation time, user, cover count, sales with and without tax, expenses,
 * payments and income per head. CoversReport fixes the date bounds and creates the workbook.
 * printCovers then writes the column header through printCoversHeader and the query rows beneath
 * it, adding a subtotal row after each day. All three methods share the workbook and the row and
 * column cursors held in fields, so the header must be written before any data row, and each
 * method leaves mRow on the next free row. The finished workbook is converted into the returned
 * report model.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Infrastructure.Common.Models;
using System.Threading.Tasks;
using DatabaseHandlers;
using BelraBex;
using Infrastructure.Common.Structs;

namespace TorteBex.POS_And_Stock
{
    /// <summary>
    /// Each call to CoversReport creates a new workbook and resets the cursors, so an instance can
    /// be reused for successive reports.
    /// </summary>
    public class Covers
    {

        #region Private members

        /// <summary>
        /// Workbook being built; CoversReport creates it and both printing methods write into it.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// 1-based sheet row where the next line will be written; the header, each tab row and each
        /// totals row advance it.
        /// </summary>
        private int mRow;
        /// <summary>
        /// 1-based column cursor within the current row; it goes back to 1 at the start of every
        /// row.
        /// </summary>
        private int mCol;

        /// <summary>
        /// Inclusive bounds for the creation-date filter, set by CoversReport and bound as SQL
        /// parameters by printCovers.
        /// </summary>
        private DateTime mStartDate;
        private DateTime mEndDate;

        private decimal mTotalAmount;

        #endregion

        #region Report generation

        public async Task<ReportModel> CoversReport(DateTime pStartDate, DateTime pEndDate)
        {
            // The start is cut to midnight and the end is moved to the last second of its day, so
            // the inclusive <= filter covers the whole final day: an end of 14:30 becomes 23:59:59
            // on that same day.
            mStartDate = pStartDate.Date;
            mEndDate = pEndDate.Date;
            mEndDate = mEndDate.AddDays(1);
            mEndDate = mEndDate.AddSeconds(-1);

            List<string> description = new List<string>();
            const string header = "Covers";

            description.Add("This report generates a list of all recorded covers of POS tables.");
            description.Add("The effective date of the sale must fall between the user specified time period. Included are the dates of the sales, ");
            description.Add("the product sold, the transaction description, amounts and the user.");

            // create the document
            mExcelView = new ClosedXML("Covers");
            mRow = 1; // indicates the row in the Excel spreadsheet
            mCol = 1;  // indicates the column in the Excel spreadsheet

            // Writes the header and every data and totals row; the workbook must be complete
            // before the conversion below.
            await printCovers();

            // The caller's original dates, not the widened bounds, are passed on as the report
            // period.
            return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
        }

        /// <summary>
        /// Writes the header, then every tab row with running subtotals and totals. Subtotal rows
        /// rely on the query returning rows with the same date next to each other, so it orders
        /// them by day first.
        /// </summary>
        private async Task printCovers()
        {
            int countDateRows = 0;

            decimal exclSubTotal = 0;
            decimal inclSubTotal = 0;
            decimal expenseSubTotal = 0;
            decimal paymentSubTotal = 0;
            decimal avePerHeadSubTotal = 0;
            int coversSubTotal = 0;

            decimal exclTotal = 0;
            decimal inclTotal = 0;
            decimal expenseTotal = 0;
            decimal paymentTotal = 0;
            decimal avePerHeadTotal = 0;
            int coversTotal = 0;

            printCoversHeader();

            try
            {
                // Returns one row per tab (grouped by PosTabID) created in the range. Correlated
                // subqueries sum non-cancelled transaction amounts by kind: product lines give
                // Amount and, less Tax1, AmountExcl; expense lines give Expenses; payment lines
                // give Payments. The WHERE keeps tabs whose transaction terminal resolves to a
                // known POS terminal, trying POSTerminalIDs, then TerminalID, then the tab's
                // opening terminal. Ordering by calendar day first keeps each day's tabs together,
                // which the subtotal logic below depends on.
                string lSQLCommand = "SELECT P.Name,(P.Open_POSTerminalID) AS Terminal,P.DateCreated,P.Covers,(SELECT SUM(Amount) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.PosTabID=P.PosTabId AND SdTransactions.ProductID IS NOT NULL AND Cancel_TransactionID IS NULL) AS Amount,(SELECT SUM(Amount - Tax1) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.PosTabID=P.PosTabId AND SdTransactions.ProductID IS NOT NULL AND Cancel_TransactionID IS NULL) AS AmountExcl,(SELECT SUM(Amount) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.PosTabID=P.PosTabId AND SdTransactions.ExpenseTypeID IS NOT NULL AND Cancel_TransactionID IS NULL) AS Expenses,(SELECT SUM(Amount) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.PosTabID=P.PosTabId AND SdTransactions.PaymentTypeID IS NOT NULL AND Cancel_TransactionID IS NULL) AS Payments,(SELECT ISNULL(FirstName,'') + ' ' + ISNULL(LastName,'') FROM " + SdlCache.GetSharedTableName("SdUsers") + " U WITH (NOLOCK) WHERE U.UserID=P.UserID) AS UserName,(SELECT PR.Name FROM SdlPOSRevenueCentres PR WITH (NOLOCK) WHERE PR.POSRevenueId =  (SELECT RevGroup FROM SdPOSTerminals PTS WITH (NOLOCK) WHERE PTS.TerminalNo = P.Open_POSTerminalID)) AS RevenueCentre FROM SdPosTabs P WITH (NOLOCK) LEFT OUTER JOIN SdTransactions T WITH (NOLOCK) ON P.PosTabID = T.PosTabID WHERE (P.DateCreated >= @StartDate AND P.DateCreated <= @EndDate) AND T.Cancel_TransactionID IS NULL AND P.IsDeleted = " + DatabaseHandler.SQLBoolean(false) + " AND (((T.POSTerminalIDs IS NOT NULL) AND (T.POSTerminalIDs IN (SELECT TerminalNo FROM SdPOSTerminals WITH (NOLOCK)))) OR ((T.POSTerminalIDs IS NULL) AND (T.TerminalID IS NOT NULL) AND (T.TerminalID IN(SELECT TerminalNo FROM SdPOSTerminals WITH (NOLOCK)))) OR ((T.POSTerminalIDs IS NULL) AND (T.TerminalID IS NULL) AND (P.Open_POSTerminalID IN(SELECT TerminalNo FROM SdPOSTerminals WITH (NOLOCK))))) GROUP BY P.PosTabID, P.Name, P.Open_POSTerminalID, P.UserID, P.DateCreated, P.Covers ORDER BY CAST(P.DateCreated AS DATE), RevenueCentre, Terminal, UserName";

                // Both parameters carry the widened bounds set by CoversReport.
                List<DBParam> lParams = new List<DBParam>();
                DBParam lDbParam = new DBParam();
                lDbParam.Name = "@StartDate";
                lDbParam.DBType = DbType.DateTime;
                lDbParam.Value = mStartDate;
                lParams.Add(lDbParam);

                lDbParam = new DBParam();
                lDbParam.Name = "@EndDate";
                lDbParam.DBType = DbType.DateTime;
                lDbParam.Value = mEndDate;
                lParams.Add(lDbParam);

                var lDs = await HelperClass.GetDataSet2(lSQLCommand, lParams);
                DataTable lDt = HelperClass.GetDataSetTable(lDs);

                mTotalAmount = 0;
                int lAmtRowCount = 0;

                mCol = 1;
                int lRowCount = 0;
                int lTotalsCount = 0;
                List<string> lTableNames = new List<string>();

                // Columns are read by position: 0 name, 1 terminal, 2 created, 3 covers, 4 to 7
                // the four sums, 8 user. Each row fills sheet columns 1 to 10 and adds its figures
                // to both the day's subtotals and the grand totals. With no rows, only the header
                // is written and no totals appear.
                foreach (DataRow lRow in lDt.Rows)
                {
                    lTableNames.Add(DBUtils.SQLObjectGetString(lRow[0]));
                    mExcelView.setCellValue(mRow, mCol, DBUtils.SQLObjectGetString(lRow[0])); //TableName (Name)
                    mCol++;

                    //Terminal
                    mExcelView.setCellValue(mRow, mCol, DBUtils.SQLObjectGetString(lRow[1]));
                    mCol++;

                    //DateCreated
                    mExcelView.setCellValue(mRow, mCol, DBUtils.SQLObjectGetDateTime(lRow[2]).ToString());
                    mCol++;

                    //UserName
                    mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(lRow[8]));
                    //Covers
                    mExcelView.setCellValue(mRow, mCol, DBUtils.SQLObjectGetId(lRow[3]).ToString());
                    mCol++;
                    //Summing Covers
                    coversSubTotal += DBUtils.SQLObjectGetId(lRow[3]);
                    coversTotal += DBUtils.SQLObjectGetId(lRow[3]);

                    //Amount
                    mExcelView.setCellValue(mRow, mCol, DBUtils.SQLObjectGetDecimal(lRow[4]).ToString());
                    // Amount is sales including tax; the day subtotal and the grand total both add
                    // the same value.
                    inclSubTotal += DBUtils.SQLObjectGetDecimal(lRow[4]);
                    inclTotal += DBUtils.SQLObjectGetDecimal(lRow[4]);

                    // Per-head income is only taken when both sales and covers are positive, so a
                    // day with zero covers never divides by zero. The subtotal divides the day's
                    // sales by its covers: tabs of 100 over 2 and 90 over 3 give 190 / 5 = 38.
                    avePerHeadSubTotal = (inclSubTotal > 0 && coversSubTotal > 0) ? inclSubTotal / coversSubTotal : 0;

                    mCol++;
                    //AmountExcl
                    mExcelView.setCellValue(mRow, mCol, DBUtils.SQLObjectGetDecimal(lRow[5]).ToString());
                    exclSubTotal += DBUtils.SQLObjectGetDecimal(lRow[5]);
                    exclTotal += DBUtils.SQLObjectGetDecimal(lRow[5]);
                    mCol++;
                    //ExpenseAmount
                    mExcelView.setCellValue(mRow, mCol, DBUtils.SQLObjectGetDecimal(lRow[6]).ToString());
                    expenseSubTotal += DBUtils.SQLObjectGetDecimal(lRow[6]);
                    expenseTotal += DBUtils.SQLObjectGetDecimal(lRow[6]);
                    mCol++;
                    //PaymentAmount
                    mExcelView.setCellValue(mRow, mCol, DBUtils.SQLObjectGetDecimal(lRow[7]).ToString());
                    paymentSubTotal += DBUtils.SQLObjectGetDecimal(lRow[7]);
                    paymentTotal += DBUtils.SQLObjectGetDecimal(lRow[7]);
                    mCol++;
                    //Av. Income Head
                    if (DBUtils.SQLObjectGetDecimal(lRow[4]) > 0 && DBUtils.SQLObjectGetId(lRow[3]) > 0)
                    {
                        // The per-tab income per head is written only when sales and covers are
                        // both positive, and the text 0 otherwise; a tab of 120 over 4 covers
                        // shows 30.
                        mExcelView.setCellValue(mRow, mCol++, (DBUtils.SQLObjectGetDecimal(lRow[4]) / DBUtils.SQLObjectGetId(lRow[3])).ToString());
                    }
                    else
                    {
                        mExcelView.setCellValue(mRow, mCol++, "0");
                    }

                    // Column 1 again for the next tab row; totals rows use their own column
                    // counter.
                    mCol = 1;
                    lAmtRowCount++;

                    // Totals start in column 4 so the label sits under User and each figure falls
                    // under its own heading, from covers in column 5 to income per head in column
                    // 10.
                    int lSumCol = 4;

                    // A following row exists, so its date decides whether the current day ends
                    // here; lRowCount is the current row's index in the table.
                    if (lDt.Rows.Count > lRowCount + 1)
                    {
                        // Days are compared as dd/MM/yyyy text, so different times on the same day
                        // never cause a break.
                        if (DBUtils.SQLObjectGetDateTime(lDt.Rows[lRowCount + 1][2].ToString()).ToString("dd/MM/yyyy") != (DBUtils.SQLObjectGetDateTime(lRow[2]).ToString("dd/MM/yyyy")))
                        {
                            // The subtotal row goes directly under the day's last tab; the extra
                            // mRow++ after it and the loop's own increment leave one blank row
                            // before the next day.
                            mRow++;
                            mExcelView.setCellValue(mRow, lSumCol++, "Totals :");
                            mExcelView.setCellValue(mRow, lSumCol++, coversSubTotal.ToString());
                            mExcelView.setCellValue(mRow, lSumCol++, inclSubTotal.ToString());
                            mExcelView.setCellValue(mRow, lSumCol++, exclSubTotal.ToString());
                            mExcelView.setCellValue(mRow, lSumCol++, expenseSubTotal.ToString());
                            mExcelView.setCellValue(mRow, lSumCol++, paymentSubTotal.ToString());
                            mExcelView.setCellValue(mRow, lSumCol++, avePerHeadSubTotal.ToString());

                            mExcelView.setRowFontBold(mRow);
                            mRow++;
                            // Day accumulators are cleared so the next day starts from zero, while
                            // the grand totals keep running.
                            inclSubTotal = 0;
                            exclSubTotal = 0;
                            expenseSubTotal = 0;
                            paymentSubTotal = 0;
                            coversSubTotal = 0;

                            countDateRows = 0;
                            // The grand per-head total is likewise the sales so far over the
                            // covers so far.
                            avePerHeadTotal = (inclTotal > 0 && coversTotal > 0) ? inclTotal / coversTotal : 0;
                            avePerHeadSubTotal = 0;
                            lTotalsCount++;
                        }
                    }
                    else
                    {
                        // This is the last row of the result, and no following row can trigger the
                        // final day's subtotal, so it is always written here.
                        mRow++;
                        mExcelView.setCellValue(mRow, lSumCol++, "Totals :");
                        mExcelView.setCellValue(mRow, lSumCol++, coversSubTotal.ToString());
                        mExcelView.setCellValue(mRow, lSumCol++, inclSubTotal.ToString());
                        mExcelView.setCellValue(mRow, lSumCol++, exclSubTotal.ToString());
                        mExcelView.setCellValue(mRow, lSumCol++, expenseSubTotal.ToString());
                        mExcelView.setCellValue(mRow, lSumCol++, paymentSubTotal.ToString());
                        mExcelView.setCellValue(mRow, lSumCol++, avePerHeadSubTotal.ToString());

                        mExcelView.setRowFontBold(mRow);
                        mRow++;
                        inclSubTotal = 0;
                        exclSubTotal = 0;
                        expenseSubTotal = 0;
                        paymentSubTotal = 0;
                        coversSubTotal = 0;

                        avePerHeadTotal = (inclTotal > 0 && coversTotal > 0) ? inclTotal / coversTotal : 0;
                        avePerHeadSubTotal = 0;
                        lTotalsCount++;
                        countDateRows = 0;

                        if (lTotalsCount > 1) // check if more than one subtotal has been printed
                        {
                            // A grand total is written only when at least two days were listed;
                            // with a single day it would equal that day's subtotal.
                            lSumCol = 4; // reset
                            // Two more row steps leave two blank rows between the last subtotal
                            // and the grand total. For example, days of 190 over 5 covers and 120
                            // over 4 give 9 covers, 310 in sales and 310 / 9 ≈ 34.44 per head.
                            mRow++;
                            mRow++;
                            mExcelView.setCellValue(mRow, lSumCol++, "Totals :");
                            mExcelView.setCellValue(mRow, lSumCol++, coversTotal.ToString());
                            mExcelView.setCellValue(mRow, lSumCol++, inclTotal.ToString());
                            mExcelView.setCellValue(mRow, lSumCol++, exclTotal.ToString());
                            mExcelView.setCellValue(mRow, lSumCol++, expenseTotal.ToString());
                            mExcelView.setCellValue(mRow, lSumCol++, paymentTotal.ToString());
                            mExcelView.setCellValue(mRow, lSumCol++, avePerHeadTotal.ToString());

                            mExcelView.setRowFontBold(mRow);
                        }
                    }
                    countDateRows++;
                    mRow++;
                    // lRowCount must advance in step with the foreach so that the next-row check
                    // reads the row that really follows.
                    lRowCount++;
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a new Exception with the same message and the
                // original exception attached as its inner exception.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Writes the bold header row at mRow and sets each of the ten columns' width, number
        /// format and alignment, in the order printCovers fills them. The format @ is Excel's text
        /// format, and the money columns take the workbook's currency format. It leaves mRow on the
        /// first data row and mCol at 1.
        /// </summary>
        private void printCoversHeader()
        {
            for (int i = 1; i <= 6; i++)
            {
                mExcelView.setColFontSize(i, 8);
            }
            mCol = 1;
            mExcelView.addRowToColumnHeadersRange(mRow);
            mExcelView.setRowFontBold(mRow);

            //Table Name
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Table Name");

            //Terminal
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Terminal");

            //Created Date
            mExcelView.setColWidth(mCol, 20);
            // Shows date and time to the second; printCovers writes the creation DateTime as text
            // via ToString.
            mExcelView.setColFormat(mCol, "dd/MM/yyyy HH:mm:ss");
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Created");

            //User
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "User");

            //Covers Count
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Center);
            mExcelView.setCellValue(mRow, mCol++, "Number of Covers");

            //Total Sales Incl.
            mExcelView.setColWidth(mCol, 18);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Total Sales (Incl.)");

            //Total Sales Excl.
            mExcelView.setColWidth(mCol, 18);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Total Sales (Excl.)");

            //Total Expenses
            mExcelView.setColWidth(mCol, 18);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Total Expenses");

            //Total Payments 
            mExcelView.setColWidth(mCol, 18);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Total Payments");

            //Av. Income/Head
            mExcelView.setColWidth(mCol, 18);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Av. Income / Head");

            mRow++;
            mCol = 1; // reset column position
        }
        #endregion
    }
}
