/*
 * Builds a two-section deposit report, first deposits applied in the date range and then deposits
 * received, and converts the sheet into a ReportModel. Both sections move one shared row and
 * column cursor through the same sheet in the same order: a title row, a column header row, one
 * row per transaction and then a totals row. The detail rows come from SQL queries bound to
 * @StartDate and @EndDate parameters. Running totals are kept in fields while rows are written,
 * then written out and reset by printDepositTotals. Because of this shared state,
 * ReceivedAndAppliedReport must create the sheet and reset the cursor before either section runs,
 * and the sections must run one after the other, not at the same time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ClosedXML.Excel;
using Infrastructure.Common.Models;
using BelraBex;
using TorteBex.ReportConverter;

namespace TorteBex.Deposits
{
    /// <summary>
    /// Holds per-report state, so one instance should build only one report at a time; a second
    /// concurrent call would share the cursor and totals.
    /// </summary>
    public class ReceivedAndApplied
    {
		/// <summary>
		/// Section totals returned by printDepositTotals for the applied and received sections;
		/// they are kept here and not written again.
		/// </summary>
		private decimal mTotalReceived = 0;
		private decimal mTotalApplied = 0;

        /// <summary>
        /// Sheet being built; replaced by each call to ReceivedAndAppliedReport.
        /// </summary>
        private ClosedXML mExcelView;
        /// <summary>
        /// Column cursor, 1-based, reset to 1 at the start of each detail row.
        /// </summary>
        private int mCol;
        /// <summary>
        /// Row cursor, 1-based; each writer leaves it on the next empty row.
        /// </summary>
        private int mRow;

		/// <summary>
		/// Running totals for the current section, added to per detail row and cleared by
		/// printDepositTotals.
		/// </summary>
		private decimal mTotalDepAmount = 0;
		private decimal mTotalCanFees = 0;
		private decimal mTotalRefunds = 0;

		/// <summary>
		/// Fixed sheet columns for the totals row; they must match the header order in
		/// printDepositDetailsHeader, where Amount is the 10th column, Cancellation Fee the 13th
		/// and Refund Amount the 14th.
		/// </summary>
		private int mTotalDepAmountCol = 10;
		private int mTotalCanFeesCol = 13;
		private int mTotalRefundsCol = 14;

		/// <summary>
		/// Builds both sections in order and passes the finished sheet, title, description lines
		/// and date range to the converter.
		/// </summary>
		public async System.Threading.Tasks.Task<ReportModel> ReceivedAndAppliedReport(DateTime pStartDate, DateTime pEndDate)
		{
			// Start is trimmed to midnight. The detail queries later trim the end to its date part
			// again and add one day less one second, so a 5 March 14:30 end becomes 5 March
			// 23:59:59.
			pStartDate = pStartDate.Date;
			pEndDate = pEndDate.ToEndOfDay();

			List<string> description = new List<string>();
			string header = "Deposits Applied and Received";

			description.Add("This report generates a list of all applied and received deposits between a user specified time period.");
			description.Add("Deposits are divided into applied and received sections and are listed in order of the deposits capture date.");
			description.Add("The report includes a description of each deposit as well as its amount and the entity who paid the deposit.");

            // A new sheet and a cursor at row 1, column 1 are needed before the section writers
            // run.
            mExcelView = new ClosedXML("Deposits Applied and Received");
			mCol = 1;
			mRow = 1;
			// Applied goes first, and received starts on the row this call leaves the cursor on.
			await getAllDepositsApplied(true, pStartDate, pEndDate);
			await getAllDepositsReceived(true, pStartDate, pEndDate);

            return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
		}

		/// <summary>
		/// Writes the applied section: a bold title, a blank row, the header, the detail rows from
		/// the query and the totals row.
		/// </summary>
		private async System.Threading.Tasks.Task getAllDepositsApplied(bool includeRefunds, DateTime pStartDate, DateTime pEndDate)
        {           
            string whereStr = "";
            // The title cell is merged across columns 1 to 3 of the current row.
            mExcelView.mergeAndAlign(mRow, 1, mRow, 3, XLDrawingHorizontalAlignment.Left, XLDrawingVerticalAlignment.Bottom);
            mExcelView.setRowFontBold(mRow);
            // The post-increment plus the next increment leave one blank row, so the title sits on
            // row R and the header on row R+2.
            mExcelView.setCellValue(mRow++, mCol, "Deposits Applied");
            mRow++;
            printDepositDetailsHeader();

			// Applied means the effective date falls within the range; transactions of payment
			// type 31 are left out here.
			whereStr = " AND SdTransactions.DateEffective >= @StartDate AND SdTransactions.DateEffective <= @EndDate AND SdTransactions.PaymentTypeID<>" + 31;
            
            // Both shown callers pass true, which leads to the detail query that also works out
            // cancellation fees and refunds.
            if (includeRefunds == true)
                await getDepositDetails(pStartDate, pEndDate, "", whereStr);
            else
                await getNoRefundsDetails(pStartDate, pEndDate, whereStr);

            // Writes the totals row and clears the running totals so the next section starts from
            // zero.
            mTotalApplied = printDepositTotals();
            
            // Leaves one blank row after the totals before the next section.
            mRow++;
			mCol = 1;
        }

		/// <summary>
		/// Same layout as the applied section, but rows are chosen by creation date and the title
		/// is not merged.
		/// </summary>
		private async System.Threading.Tasks.Task getAllDepositsReceived(bool includeRefunds, DateTime pStartDate, DateTime pEndDate)
        {           
            string whereStr = "";
            mExcelView.setRowFontBold(mRow);
            mExcelView.setCellValue(mRow++, mCol, "Deposits Received");
            mRow++;
            printDepositDetailsHeader();

			// Received means the transaction was created in the range and its effective date is
			// not before the start.
			whereStr = " AND SdTransactions.DateCreated >= @StartDate AND SdTransactions.DateCreated <= @EndDate AND SdTransactions.DateEffective >= @StartDate";

            if (includeRefunds == true)
                await getDepositDetails(pStartDate, pEndDate, "", whereStr);
            else
                await getNoRefundsDetails(pStartDate, pEndDate, whereStr);

            // Received totals are taken and reset the same way as the applied ones.
            mTotalReceived = printDepositTotals();

			mRow++;
			mCol = 1;
        }

		/// <summary>
		/// Writes the 14 column headings on the current row, sets width, format and alignment for
		/// each whole column, and leaves mRow on the first detail row.
		/// </summary>
		private void printDepositDetailsHeader()
        {
            mExcelView.setPageOrientation(true);
            // The font size is set for columns 1 to 10 only; the three later columns keep their
            // default size.
            for (int i = 1; i <= 10; i++)
                mExcelView.setColFontSize(i, 8);

            // The header always starts in column 1, whatever the cursor held before.
            mCol = 1;
            mExcelView.setRowFontBold(mRow);
            // Marks this row as a column header row of the sheet; each section's header is added,
            // so the sheet gets two.
            mExcelView.addRowToColumnHeadersRange(mRow);
            mExcelView.setColWidth(mCol, 13);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
			// "@" is the text number format, so folio numbers are not shown as numbers.
			mExcelView.setColFormat(mCol, "@");
            mExcelView.setCellValue(mRow, mCol++, "Folio");
            
            mExcelView.setColWidth(mCol, 10);
			mExcelView.setColFormat(mCol, "dd/MM/yyyy");
			mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Created");
            
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
			mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Bank");
            
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
			mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Effective");
            
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
			mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Company");
            
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
			mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Guest");
            
            mExcelView.setColWidth(mCol, 10);
			mExcelView.setColFormat(mCol, "dd/MM/yyyy");
			mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Arrival");
            
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
			mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Departure");
            
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Transaction Desc");
            
            mExcelView.setColWidth(mCol, 16);
            // Amount, Cancellation Fee and Refund Amount use the sheet's currency format and are
            // right-aligned.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
			mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Amount");
            
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "User");
            
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol++, "Reservation Status");

            mExcelView.setColWidth(mCol, 16);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol++, "Cancellation Fee");

            mExcelView.setColWidth(mCol, 16);
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            // Only the last heading advances the row, so detail rows start directly below the
            // header.
            mExcelView.setCellValue(mRow++, mCol++, "Refund Amount");
        }

		private async System.Threading.Tasks.Task getDepositDetails(DateTime pStartDate, DateTime pEndDate, string pJoinStr, string pWhereStr)
        {
			await getDetails(pStartDate, pEndDate, Infrastructure.Common.Utilities.Methods.GetCurrentDate().Date, pJoinStr, pWhereStr, false);
        }

		/// <summary>
		/// Queries deposit transactions with 18 result columns, by position: 0 reservation id, 1 to
		/// 3 created, bank and effective dates, 4 account name, 5 comments, 6 amount, 7 user name,
		/// 8 and 9 arrival and departure, 10 contact id, 11 reservation active flag, 12 cancelling
		/// user, 13 fee ratio, 14 refund ratio, 15 status id, 16 and 17 linked refund and
		/// cancellation sums. It writes one sheet row per result and adds to the totals.
		/// </summary>
		private async System.Threading.Tasks.Task getDetails(DateTime pStartDate, DateTime pEndDate, DateTime pThirdDate, string pJoinStr, string pWhereStr, bool pHasThirdDate)
        {
            // Only the amount total is cleared here; fee and refund totals rely on the reset in
            // printDepositTotals.
            mTotalDepAmount = 0;
            string paymentSumStr = "";

            // End of range becomes the last second of its day: the date part, plus one day, minus
            // one second.
            pEndDate = pEndDate.Date;
            pEndDate = pEndDate.AddDays(1);
            pEndDate = pEndDate.AddSeconds(-1);

            // Divisor for the fee and refund ratios: the sum of uncancelled negative payment
            // amounts on the same reservation whose effective day is later than their created day.
            // The DATEADD/DATEDIFF pair trims both dates to midnight before comparing them.
            paymentSumStr = "(SELECT SUM(t.Amount) " +
                            "FROM SdTransactions as t WITH (NOLOCK) " +
                            "WHERE t.ReservationID=SdTransactions.ReservationID AND Cancel_TransactionID IS NULL AND t.PaymentTypeID IS NOT NULL AND t.Amount < 0 AND DATEADD(dd, DATEDIFF(dd, 0, t.DateEffective), 0)>DATEADD(dd, DATEDIFF(dd, 0, t.DateCreated), 0))";

			Infrastructure.Common.Structs.DBParam param;
			List<Infrastructure.Common.Structs.DBParam> tParams = new List<Infrastructure.Common.Structs.DBParam>();

			// Selection: transactions of payment type 31 or those that GetIsDepositString matches,
			// not cancelled, in the active venue, and either reservation-linked with a payment
			// type whose ShowRefund is false, or type 31 with no reservation and CreditNotePaid
			// false, plus the caller's filter. The fee and refund ratios divide per-reservation
			// sums by paymentSumStr, so their order and positions must match the dataRow indexes
			// used below.
			string str = "SELECT " +
							" SdTransactions.ReservationID, " +
							"SdTransactions.DateCreated, " +
							"SdTransactions.BankDate, " +
							"SdTransactions.DateEffective, " +

							"(SELECT " + SdlCache.GetSharedTableName("SdAccounts") + ".Name FROM " + SdlCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) WHERE " + SdlCache.GetSharedTableName("SdAccounts") + ".AccountID = SdTransactions.AccountID) AS AccountName, " +
							"SdTransactions.Comments, " +
							"SdTransactions.Amount, " +
                            "(SELECT (SdUsers.Firstname   + ' ' + SdUsers.Lastname) FROM SdUsers WITH (NOLOCK) WHERE SdUsers.UserID = SdTransactions.UserID  ) AS UserName, " +
							"(SELECT DateArrival FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID), " +
			                "(SELECT DateDepart FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID), " +
			                "(SELECT ContactID FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID), " +
							"(SELECT IsActive FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID), " +
							"(SELECT Cancel_UserID FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID AND Cancel_UserID IS NOT NULL), " +
							"((SELECT SUM(t.Amount) " + // CANC FEES
							"FROM SdTransactions as t WITH (NOLOCK) " +
							"WHERE " +
							"t.ReservationID=SdTransactions.ReservationID AND Cancel_TransactionID IS NULL AND " +
				            "t.ProductID = " + (int)SdlTransactionRules.PRODUCT_DEFINITIONS.PRODUCT + ")/" + paymentSumStr + ")," +
							" ((SELECT SUM(t.Amount) " + // REFUNDS
							"FROM SdTransactions as t WITH (NOLOCK) " +
							"WHERE " +
							"t.ReservationID=SdTransactions.ReservationID AND Cancel_TransactionID IS NULL AND " +
							"(" +
							"(t.ExpenseTypeID=" + (int)DatabaseHandlers.DatabaseInterface.IDExpenseType.Refund + ")" +
							" OR " +
                            "(" +
                            "(t.PaymentTypeID=" + 31 + ")" +
                            " AND " +
                            "(t.Amount > 0)" +
                            ")" +
                            " OR " +
                            "(" +
                            "(t.PaymentTypeID<>" + 31 + ")" +
                            " AND " +
				            "(t.PaymentTypeID IN (SELECT P.PaymentTypeID FROM SdlPaymentTypes P WITH (NOLOCK) WHERE P.ShowRefund= " +
				            DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + "))" +
                            ")" +
                            ")" +
							")/" + paymentSumStr + ")," +
			                " (SELECT ReservationStatusID FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID)," +
							"(CASE WHEN (SdTransactions.Refunded=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + ") THEN (SELECT 0) ELSE (SELECT SUM(T.Amount) FROM SdTransactions T WITH (NOLOCK) WHERE (T.Amount > 0) AND (T.Cancel_TransactionID IS NULL) AND ((T.Refund_TransactionID IS NOT NULL) AND (T.Refund_TransactionID=SdTransactions.TransactionID))) END) " +
							",(CASE WHEN (SdTransactions.Refunded=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + ") THEN (SELECT 0) ELSE (SELECT SUM(T.Amount) FROM SdTransactions T WITH (NOLOCK) WHERE (T.Amount > 0) AND (T.Cancel_TransactionID IS NULL) AND ((T.Cancellation_TransactionID IS NOT NULL) AND (T.Cancellation_TransactionID=SdTransactions.TransactionID))) END) " +
						" FROM " +
						"SdTransactions WITH (NOLOCK) INNER JOIN SdlPaymentTypes WITH (NOLOCK) ON SdTransactions.PaymentTypeID = SdlPaymentTypes.PaymentTypeID " +
						pJoinStr +
						" WHERE " +
							"((SdTransactions.PaymentTypeID=" + 31 + ")" +
								" OR " +
							"(" + SdhTransaction.GetIsDepositString("SdTransactions") + ")) AND SdTransactions.Cancel_TransactionID IS NULL" +
							" AND SdTransactions.VenueID=" + SdlCache.ActiveVenue.VenueID +
							" AND ((SdlPaymentTypes.ShowRefund= " + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " AND SdTransactions.ReservationID IS NOT NULL)" +
							" OR " + "(SdTransactions.PaymentTypeID=" + 31 + " AND SdTransactions.ReservationID IS NULL AND SdTransactions.CreditNotePaid=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + ")) " +
                            pWhereStr;

            // The dates are bound as parameters, and the where fragments from both sections refer
            // to them by these names.
            param = new Infrastructure.Common.Structs.DBParam();
            param.Name = "@StartDate";
            param.DBType = DbType.DateTime;
            param.Value = pStartDate;
            tParams.Add(param);

            param = new Infrastructure.Common.Structs.DBParam();
            param.Name = "@EndDate";
            param.DBType = DbType.DateTime;
            param.Value = pEndDate;
            tParams.Add(param);
            
            // @ThirdDate is bound only on request, for filters that refer to it.
            if (pHasThirdDate == true)
            {
                param = new Infrastructure.Common.Structs.DBParam();
                param.Name = "@ThirdDate";
                param.DBType = DbType.DateTime;
                param.Value = pThirdDate;
                tParams.Add(param);
            }

			// Rows are handled in the order the query returns them; the query has no ORDER BY.
			DataTable dataTable = HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(str, tParams));
            mCol = 1;
            decimal sum = 0;
			foreach (DataRow dataRow in dataTable.Rows)
            {
				// Rows without a reservation id leave the Folio cell empty but still move the
				// cursor, so later columns stay aligned.
				if (DBUtils.SQLObjectGetId(dataRow[0]) > 0)
                    mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetId(dataRow[0]));
                else
                    mCol++;

				// Row amount, used as the base when fees or refunds have to come from the ratios.
				sum = DBUtils.SQLObjectGetDecimal(dataRow[6]);
				// The linked refund sum is used when it is nonzero; otherwise the refund is the
				// amount times the refund ratio. For example, an amount of -100 with a ratio of
				// -0.25 gives 25.
				decimal refund = DBUtils.SQLObjectGetDecimal(dataRow[16]);
                if (refund == 0)
                    refund = sum * DBUtils.SQLObjectGetDecimal(dataRow[14]);
                // The cancellation fee works the same way: column 17 if nonzero, else the amount
                // times the fee ratio in column 13. A fee sum of 50 over a payment sum of -200
                // gives -0.25, and times -100 that is 25.
                decimal cancellationAmount = DBUtils.SQLObjectGetDecimal(dataRow[17]);
                if (cancellationAmount == 0)
                    cancellationAmount = sum * DBUtils.SQLObjectGetDecimal(dataRow[13]);

				// The three dates are written as text from DateTime.ToString, so they follow the
				// current culture and not the column's date format.
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dataRow[1]).ToString());
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dataRow[2]).ToString());
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dataRow[3]).ToString());
				// An empty account name is shown as "Guest"; any other name is trimmed.
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(dataRow[4]) == "" ? "Guest" : DBUtils.SQLObjectGetString(dataRow[4]).Trim());

				// Guest, arrival and departure are filled only for reservation rows; other rows
				// skip three columns.
				if (DBUtils.SQLObjectGetId(dataRow[0]) > 0)
                {
					// The reservation is loaded and the contact name fetched inside the loop, so
					// every reservation row waits on these calls before the next row is written.
					await SdhReservation.Load(DBUtils.SQLObjectGetId(dataRow[0]));
					mExcelView.setCellValue(mRow, mCol++, await SdlContact.GetTitleSurname(DBUtils.SQLObjectGetId(dataRow[10])));
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dataRow[8]).Date.ToString());
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dataRow[9]).Date.ToString());
                }
                else
                {
                    mCol++;
                    mCol++;
                    mCol++;
                }

				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(dataRow[5]).Trim());
				mTotalDepAmount += DBUtils.SQLObjectGetDecimal(dataRow[6]);
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDecimal(dataRow[6]));
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(dataRow[7]).Trim());

                // An inactive reservation shows "Cancelled"; otherwise the status description is
                // looked up from the id in column 15.
                if (!DBUtils.SQLGetObjectBoolean(dataRow[11]))
                    mExcelView.setCellValue(mRow, mCol++, "Cancelled");
				else
                    mExcelView.setCellValue(mRow, mCol++, SdlReservationStatus.GetReservationStatus(DBUtils.SQLObjectGetId(dataRow[15])).Description);
                    
                // Totals add the derived values, not the raw columns 16 and 17.
                mTotalCanFees += cancellationAmount;
                mTotalRefunds += refund;

                // Fee and refund cells are written as text from decimal.ToString, while the totals
                // row writes decimals.
                mExcelView.setCellValue(mRow, mCol++, cancellationAmount.ToString());
                mExcelView.setCellValue(mRow++, mCol++, refund.ToString());
				// The cursor returns to column 1; mRow was already advanced on the refund cell.
				mCol = 1;
            }
        }

		private async System.Threading.Tasks.Task getNoRefundsDetails(DateTime pStartDate, DateTime pEndDate, string pWhereStr)
        {
			await getNoRefundsDetails(pStartDate, pEndDate, Infrastructure.Common.Utilities.Methods.GetCurrentDate().Date, pWhereStr, false, false);
        }

		/// <summary>
		/// Same selection as getDetails, but only result columns 0 to 10 are returned and written,
		/// and the query leaves out transactions matched by a NOT IN subquery. No fee, refund or
		/// status cells are written, and the fee and refund totals are not added to.
		/// </summary>
		private async System.Threading.Tasks.Task getNoRefundsDetails(DateTime pStartDate, DateTime pEndDate, DateTime pThirdDate, string pWhereStr, bool pHasThirdDate, bool pUseStartDate)
	    {
		    string str = "";

		    // Same end-of-day step as in getDetails: the date part, plus one day, less one second.
		    pEndDate = pEndDate.Date;
		    pEndDate = pEndDate.AddDays(1);
		    pEndDate = pEndDate.AddSeconds(-1);

			Infrastructure.Common.Structs.DBParam param;
			List<Infrastructure.Common.Structs.DBParam> tParams = new List<Infrastructure.Common.Structs.DBParam>();

			// Column positions 0 to 10 match getDetails, so the row-writing code below reads the
			// same indexes.
			str = "SELECT " +
						" SdTransactions.ReservationID, " +
						"SdTransactions.DateCreated, " +
						"SdTransactions.BankDate, " +
						"SdTransactions.DateEffective, " +

						"(SELECT " + SdlCache.GetSharedTableName("SdAccounts") + ".Name FROM " + SdlCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) WHERE " + SdlCache.GetSharedTableName("SdAccounts") + ".AccountID = SdTransactions.AccountID) AS AccountName, " +
						"SdTransactions.Comments, " +
						"SdTransactions.Amount, " +
                        "(SELECT (SdUsers.Firstname   + ' ' + SdUsers.Lastname) FROM SdUsers WITH (NOLOCK) WHERE SdUsers.UserID = SdTransactions.UserID  ) AS UserName, " +
						"(SELECT DateArrival FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID), " +
                        "(SELECT DateDepart FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID), " +
                        "(SELECT ContactID FROM SdReservations WITH (NOLOCK) WHERE SdReservations.ReservationID=SdTransactions.ReservationID) " +
					"FROM " +
                    "SdTransactions WITH (NOLOCK) INNER JOIN SdlPaymentTypes WITH (NOLOCK) ON SdTransactions.PaymentTypeID = SdlPaymentTypes.PaymentTypeID " +
					" WHERE " +
						"((SdTransactions.PaymentTypeID=" + 31 + ")" +
							" OR " +
						"(" + SdhTransaction.GetIsDepositString("SdTransactions") + ")) AND SdTransactions.Cancel_TransactionID IS NULL" +
						" AND SdTransactions.VenueID=" + SdlCache.ActiveVenue.VenueID +
                        " AND ((SdlPaymentTypes.ShowRefund= " + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " AND SdTransactions.ReservationID IS NOT NULL)" +
                        " OR " + "(SdTransactions.PaymentTypeID=" + 31 + " AND SdTransactions.ReservationID IS NULL AND SdTransactions.CreditNotePaid=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + ")) " +
                        pWhereStr;

		    // The subquery picks uncancelled deposit transactions with no Original_AccountID whose
		    // AccountID equals the active venue id; its closing parenthesis is added by the date
		    // clause appended next, so one of the two branches must always run.
		    str += " AND SdTransactions.TransactionID NOT IN (SELECT TR.TransactionID FROM SdTransactions TR WITH (NOLOCK) WHERE TR.Cancel_TransactionID IS NULL AND TR.Original_AccountID IS NULL AND TR.AccountID=" + SdlCache.ActiveVenue.VenueID + " AND " + SdhTransaction.GetIsDepositString("TR");
		    // The exclusion covers deposits created before the start when pUseStartDate is true,
		    // and otherwise those created up to the end.
		    if (pUseStartDate == true)
			    str += " AND TR.DateCreated < @DateCreatedStart)";
		    else
			    str += " AND TR.DateCreated <= @DateCreatedEnd)";

			param = new Infrastructure.Common.Structs.DBParam();
			param.Name = "@StartDate";
			param.DBType = DbType.DateTime;
			param.Value = pStartDate;
			tParams.Add(param);

			param = new Infrastructure.Common.Structs.DBParam();
			param.Name = "@EndDate";
			param.DBType = DbType.DateTime;
			param.Value = pEndDate;
			tParams.Add(param);

			if (pHasThirdDate == true)
            {
				param = new Infrastructure.Common.Structs.DBParam();
				param.Name = "@ThirdDate";
				param.DBType = DbType.DateTime;
				param.Value = pThirdDate;
				tParams.Add(param);
            }

			// Only the parameter that matches the chosen branch is bound, since the query names
			// just one of them.
			if (pUseStartDate == true)
			{
				param = new Infrastructure.Common.Structs.DBParam();
				param.Name = "@DateCreatedStart";
				param.DBType = DbType.DateTime;
				param.Value = pStartDate;
				tParams.Add(param);
			}
			else
			{
				param = new Infrastructure.Common.Structs.DBParam();
				param.Name = "@DateCreatedEnd";
				param.DBType = DbType.DateTime;
				param.Value = pEndDate;
				tParams.Add(param);
			}

		    // The cursor is reset before the loop; rows are written from the current mRow.
		    mCol = 1;
		    DataTable dataTable = HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(str, tParams));
			foreach (DataRow dataRow in dataTable.Rows)
            {
				if (DBUtils.SQLObjectGetId(dataRow[0]) > 0)
                    mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetId(dataRow[0]));
                else
                    mCol++;

				// Created is written as a DateTime value here, while the bank and effective dates
				// are written as text.
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dataRow[1]));
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dataRow[2]).ToString());
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dataRow[3]).ToString());
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(dataRow[4]) == "" ? "Guest" : DBUtils.SQLObjectGetString(dataRow[4]).Trim());

				if (DBUtils.SQLObjectGetId(dataRow[0]) > 0)
                {
					await SdhReservation.Load(DBUtils.SQLObjectGetId(dataRow[0]));
					mExcelView.setCellValue(mRow, mCol++, await SdlContact.GetTitleSurname(DBUtils.SQLObjectGetId(dataRow[10])));
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dataRow[8]).Date.ToString());
					mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDateTime(dataRow[9]).Date.ToString());
                }
                else
                {
                    mCol++;
                    mCol++;
                    mCol++;
                }

				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetString(dataRow[5]).Trim());
				// Only the amount total is updated on this path.
				mTotalDepAmount += DBUtils.SQLObjectGetDecimal(dataRow[6]);
				mExcelView.setCellValue(mRow, mCol++, DBUtils.SQLObjectGetDecimal(dataRow[6]));
				// User is the last cell written here, and the row advances on it.
				mExcelView.setCellValue(mRow++, mCol++, DBUtils.SQLObjectGetString(dataRow[7]).Trim());
				mCol = 1;
			}
	    }

        /// <summary>
        /// Writes the totals row on the current row, resets the three running totals and returns
        /// the amount total taken before the reset.
        /// </summary>
        private decimal printDepositTotals()
        {
			decimal i;

			// The amount total is captured first because it is cleared below.
			i = mTotalDepAmount;
			mExcelView.setRowFontBold(mRow);
			mExcelView.setCellValue(mRow, 1, "Total");
			// Totals go to the fixed columns set in the fields; cells between them stay empty.
			mExcelView.setCellValue(mRow, mTotalDepAmountCol, mTotalDepAmount);
			mExcelView.setCellValue(mRow, mTotalCanFeesCol, mTotalCanFees);
			mExcelView.setCellValue(mRow, mTotalRefundsCol, mTotalRefunds);
			mRow++;

			// Clearing all three totals here keeps the next section's totals from including this
			// section's rows.
			mTotalDepAmount = 0;
			mTotalCanFees = 0;
			mTotalRefunds = 0;
            return i;
        }
    }
}
