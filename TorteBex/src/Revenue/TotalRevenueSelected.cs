/*
 * Builds a spreadsheet report of uncancelled transactions at the active venue within a date range,
 * split into three disjoint groups: transactions with a reservation, transactions with an account
 * but no reservation, and transactions with neither. TotalRevenueSelectedReport makes the range
 * inclusive, creates the sheet, calls printTransactionListData once per group in that order and
 * passes the finished sheet to the converter. Each group call builds one SQL statement whose
 * correlated subqueries sum every money category for the outer reservation, account or user. It
 * writes a header through printReportHeader when the first row arrives, then one sheet row per
 * result row and a bold total row. The methods share the sheet, the mRow and mCol cursor and the
 * venue totals held in fields. The SQL select order, the header columns and the row writer must
 * stay aligned column for column.
 */
using ClosedXML.Excel;
using DatabaseHandlers.DatabaseInterface;
using Infrastructure.Common.Enums;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;
using Infrastructure.Common.Utilities;
using TorteBex.ReportConverter;
using BelraBex;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;


namespace TorteBex.Revenue
{
    /// <summary>
    /// Holds the sheet, the write cursor and the running venue totals as instance state. Its
    /// methods must therefore run on one instance in the order TotalRevenueSelectedReport calls
    /// them. Two reports running at the same time on one instance would write through the same
    /// cursor and into the same totals.
    /// </summary>
    public class TotalRevenueSelected
    {
        /// <summary>
        /// Venue-wide totals. The package, package extras, accommodation, conference, charge,
        /// payment, expense, refund, levy, commission, bed, room, adult and child totals are
        /// increased by a group's totals only in the step that writes that group's total row. So a
        /// group that returned no rows adds nothing here.
        /// </summary>
        private decimal mTotalPackage = 0;
        private decimal mTotalPackageExtras = 0;
        private decimal mTotalAccom = 0;
        private decimal mTotalConf = 0;
        private decimal mTotalNonTaxCharges = 0;
        private decimal mTotalCharges = 0;
        private decimal mTotalRevenue = 0;
        private decimal mTotalPayments = 0;
        private decimal mTotalTax = 0;
        private decimal mTotalExpenses = 0;
        private decimal mTotalRefund = 0;
        private decimal mTotalLevies = 0;
        private decimal mTotalCommissions = 0;
        private decimal mTotalBeds = 0;
        private decimal mTotalRooms = 0;
        /// <summary>
        /// Adult and child totals add the counts shown on each reservation row. For a group
        /// charge-master row, that count is already the sum over the group's active members.
        /// </summary>
        private int mTotalAdults = 0;
        private int mTotalChildren = 0;

        /// <summary>
        /// The sheet being built. Every helper writes into it, so it must be assigned before
        /// printTransactionListData or printReportHeader runs. It is replaced at the start of each
        /// report call.
        /// </summary>
        private ClosedXML mExcelView;

        /// <summary>
        /// One-based write cursor shared by the header writer and the row writer. Each cell write
        /// uses the post-increment, so mCol always points at the next free cell. mRow only moves
        /// forward during a report, while mCol is reset to 1 at the start of every data row and
        /// after every header.
        /// </summary>
        private int mCol, mRow;

        /// <summary>
        /// Builds the whole report and returns it as a ReportModel. pReservationByStruct only
        /// affects the reservation group, through its status filter and its optional columns. The
        /// other two groups ignore it.
        /// </summary>
        public async Task<ReportModel> TotalRevenueSelectedReport(DateTime pStartDate, DateTime pEndDate, SdlReportModels.ReservationByStruct pReservationByStruct)
        {
            List<string> description = new List<string>();
            // The same header text is passed to the ClosedXML constructor and again to the
            // converter. The three description lines go to the converter unchanged.
            string header = "Total Revenue for a Selected Period";
            description.Add("This report provides a comprehensive overview of all transactions within the selected period.");
            description.Add("The effective date is used for all transactions, refunds, and expenses, while the bank date is applied for payments.");
            description.Add("The report includes all Reservation-related transactions, Conference-related transactions, Point-of-Sale (POS) transactions, Casual Sales, and Company Sales.");         


            // Each call creates a new sheet, but the mTotal fields are not reset here, so they
            // keep adding up across calls on the same instance.
            mExcelView = new ClosedXML(header);
            // Row 1 stays blank. The first group's header step increments mRow before writing, so
            // the group name lands on row 2, the column headers on row 3 and the data from row 4.
            mCol = 1; 
            mRow = 1;

            // Starting the range at midnight and ending it at the end of the end day makes both
            // days fully inclusive. For example, 1st to 3rd covers 1st 00:00 through the last
            // moment of the 3rd.
            pStartDate = pStartDate.Date;
            pEndDate = pEndDate.ToEndOfDay();

            // The groups are printed one after another on the same sheet. mRow carries on from the
            // previous group and the venue-wide totals keep accumulating.
            await printTransactionListData("", "SdReservations.DateArrival", "Reservations", dataType.Reservations, pReservationByStruct, pStartDate, pEndDate);
            await printTransactionListData("", "SdTransactions_1.AccountID", "Accounts", dataType.Accounts, pReservationByStruct, pStartDate, pEndDate);
            await printTransactionListData("", "SdTransactions_1.ReservationID", "Casual Sales", dataType.CasualSale, pReservationByStruct, pStartDate, pEndDate);


            // The converter receives the normalized dates. The report's stated period therefore
            // runs from midnight of the start day to the end of the end day, the same range the
            // queries use.
            return Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
        }
        /// <summary>
        /// Prints one group. pFilterSQL is appended verbatim after every other WHERE condition, so
        /// a non-empty value must begin with " AND". pOrderBy is both added to the select list and
        /// used in ORDER BY. A failure anywhere in building the SQL, reading rows or writing cells
        /// is rethrown from the catch block below. Cells and rows already written to the sheet
        /// before the failure stay there.
        /// </summary>
        private async Task printTransactionListData(string pFilterSQL, string pOrderBy, string pGroupName, dataType pDataType, SdlReportModels.ReservationByStruct pReservationByStruct, DateTime pStartDate, DateTime pEndDate)
        {
            // These per-group running totals start at zero on every call, so each group's total
            // row covers only that group.
            DateTime now = Infrastructure.Common.Utilities.Methods.GetCurrentDate(), dateArrival = now.Date, dateDepart = now.Date, dateCreated = now.Date;
            string confName = "", bookBy = "", payBy = "", intourOp = "", dSQL;
            bool statusActive = false, noShow = false;
            // index is the read position in the current DataRow and is reset to 0 for every row.
            // Every D[index++] must match the select order built below, or every later read shifts
            // by one column.
            int adults = 0, children = 0, totAdults = 0, totChildren = 0, resID = -1, index = 0;
            decimal totBeds = 0, totRooms = 0;
            bool headerAdded = false;
            decimal packages = 0, packagesExtras = 0, charges = 0, conf = 0, otherCharges = 0, payments = 0, expenses = 0, refund = 0, levies = 0, commissions = 0;
            decimal totPackage = 0, totPackageExtras = 0, totAccom = 0, totConf = 0, totCharges = 0, totPayments = 0, totExpenses = 0, totRefund = 0, totLevies = 0, totCommissions = 0;
            // ss collects the SQL text piece by piece. Its select-list order is the contract that
            // the row loop reads by position.
            string ss = "";
            
            // dSQL is computed once and appended to every money subquery. Its content decides
            // whether each sum is tied to the outer row's reservation or account, or, for cash
            // sales, left untied until the UserID match is added.
            dSQL = getTranSQL(pDataType);
            try
            {
                // The contact and account table names come from SdlCache and are spliced into the
                // SQL text. Every subquery that uses them refers to the same looked-up names.
                string SdContacts = SdlCache.GetSharedTableName("SdContacts");
                string SdAccounts = SdlCache.GetSharedTableName("SdAccounts");

                // The select list starts with a group-specific block: five columns for accounts,
                // one for cash sales, and for reservations the reservation fields plus the two
                // package sums. Everything appended after this if/else is common to all three
                // groups, apart from the UserID tests added only for cash sales.
                if (pDataType == dataType.Accounts)
                {
                    // Account rows carry, in order: account ID, account name, the account's work
                    // phone, and the cell and email of a contact of that account. Each contact
                    // value comes from its own TOP 1 without ORDER BY, so with several contacts
                    // the one picked is not fixed.
                    ss = "SELECT DISTINCT(SdTransactions_1.AccountID), (SELECT " + SdAccounts + ".Name FROM " + SdAccounts + " WITH (NOLOCK) WHERE " + SdAccounts + ".AccountID = SdTransactions_1.AccountID), (SELECT TOP 1 " + SdAccounts + ".TelNumberWork FROM " + SdAccounts + " WITH (NOLOCK) WHERE " + SdAccounts + ".AccountID = SdTransactions_1.AccountID), (SELECT TOP 1 " + SdContacts + ".TelNumberCell FROM " + SdContacts + " WITH (NOLOCK) WHERE " + SdContacts + ".AccountID = SdTransactions_1.AccountID), (SELECT TOP 1 " + SdContacts + ".EmailAddress FROM " + SdContacts + " WITH (NOLOCK) WHERE " + SdContacts + ".AccountID = SdTransactions_1.AccountID),";
                }
                else if (pDataType == dataType.CasualSale)
                {
                    // Only the reservation ID is selected, and the WHERE clause forces it to be
                    // null. So a cash-sale row is told apart only by the username and the
                    // UserID-matched sums that follow. DISTINCT then leaves one row per distinct
                    // set of those values, normally one per user.
                    ss = " SELECT DISTINCT(SdTransactions_1.ReservationID),";
                }
                else
                {
                    // Column order here is the order the row loop reads with index++; inserting,
                    // removing or reordering any selected item shifts every later read.
                    // Reservation rows carry, in order: ID, product list, group name, active,
                    // no-show, three account IDs, three dates, guest name, work phone, cell,
                    // email, guest email, adults, children, conference flag, rate name, package
                    // and package extras.
                    ss = "SELECT DISTINCT(SdReservations.ReservationID),ISNULL(CAST(SdReservations.ProductID AS NVARCHAR), (SELECT DISTINCT CAST(ProductID AS NVARCHAR) + ', ' AS[text()] FROM SdReservations WITH (NOLOCK) WHERE IsConfRoom = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " AND Conf_ReservationID = SdTransactions_1.ReservationID FOR XML PATH(''))),SdReservations.GroupName,SdReservations.IsActive,SdReservations.NoShow,SdReservations.Other_AccountID,SdReservations.Agent_AccountID,SdReservations.IntTourOperatorID,SdReservations.DateArrival,SdReservations.DateDepart,SdReservations.DateCreated,(SELECT TOP 1 ( " + SdContacts + ".Lastname + ' ' + " + SdContacts + ".Firstname) FROM " + SdContacts + " WITH (NOLOCK) WHERE " + SdContacts + ".ContactID = SdReservations.ContactID),(SELECT TOP 1 " + SdContacts + ".TelNumberWork FROM " + SdContacts + " WITH (NOLOCK) WHERE ((" + SdContacts + ".ContactID = SdReservations.ContactID) AND (SdReservations.Other_AccountID IS NULL)) OR ((" + SdContacts + ".ContactID = SdReservations.Account_ContactID) AND (SdReservations.Other_AccountID IS NOT NULL))),(SELECT TOP 1 " + SdContacts + ".TelNumberCell FROM " + SdContacts + " WITH (NOLOCK) WHERE ((" + SdContacts + ".ContactID = SdReservations.ContactID) AND (SdReservations.Other_AccountID IS NULL)) OR ((" + SdContacts + ".ContactID = SdReservations.Account_ContactID) AND (SdReservations.Other_AccountID IS NOT NULL))),(SELECT TOP 1 " + SdContacts + ".EmailAddress FROM " + SdContacts + " WITH (NOLOCK) WHERE ((" + SdContacts + ".ContactID = SdReservations.ContactID) AND (SdReservations.Other_AccountID IS NULL)) OR ((" + SdContacts + ".ContactID = SdReservations.Account_ContactID) AND (SdReservations.Other_AccountID IS NOT NULL))),(SELECT TOP 1 " + SdContacts + ".EmailAddress FROM " + SdContacts + " WITH (NOLOCK) WHERE (" + SdContacts + ".ContactID = SdReservations.ContactID)),(CASE WHEN SdReservations.ChargeMaster = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " AND SdReservations.Group_ReservationID IS NOT NULL THEN (SELECT SUM(S1.Adults) FROM SdReservations S1 WITH (NOLOCK) WHERE S1.Group_ReservationID = SdReservations.Group_ReservationID AND S1.IsActive = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + ") ELSE SdReservations.Adults END),(CASE WHEN SdReservations.ChargeMaster = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " AND SdReservations.Group_ReservationID IS NOT NULL THEN (SELECT SUM(S1.Child1 + S1.Child2 + S1.Child3) FROM SdReservations S1 WITH (NOLOCK) WHERE S1.Group_ReservationID = SdReservations.Group_ReservationID AND S1.IsActive = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + ") ELSE (SdReservations.Child1 + SdReservations.Child2 + SdReservations.Child3) END),SdReservations.IsConference,(SELECT SdlRateNames.Name FROM SdlRateNames WITH (NOLOCK) WHERE SdlRateNames.RateNameID = SdReservations.RateNameID AND SdReservations.RateNameID IS NOT NULL),";
                    // Package total includes only lines with a Package_RateNameID, of any product
                    // type.
                    ss = ss + " (SELECT SUM(SdTransactions.Amount) " +
                        " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                        " INNER JOIN SdlProducts WITH (NOLOCK) ON SdTransactions.ProductID=SdlProducts.ProductID" +
                        " INNER JOIN SdlProductTypes WITH (NOLOCK) ON SdlProducts.ProductTypeID=SdlProductTypes.ProductTypeID" +
                        " AND SdTransactions.Package_RateNameID IS NOT NULL" +
                        " AND SdTransactions.Cancel_TransactionID IS NULL" +
                        " AND SdTransactions.ProductID IS NOT NULL" + dSQL + " AND SdTransactions.VenueID = " + SdlCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart),";
                    // Package extras are package lines whose product type is neither accommodation
                    // nor conference.
                    ss = ss + " (SELECT SUM(SdTransactions.Amount) " +
                        " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                        " INNER JOIN SdlProducts WITH (NOLOCK) ON SdTransactions.ProductID=SdlProducts.ProductID" +
                        " INNER JOIN SdlProductTypes WITH (NOLOCK) ON SdlProducts.ProductTypeID=SdlProductTypes.ProductTypeID" +
                        " AND SdTransactions.Package_RateNameID IS NOT NULL" +
                        " AND SdTransactions.Cancel_TransactionID IS NULL" +
                        " AND SdTransactions.ProductID IS NOT NULL" + dSQL + " AND SdTransactions.VenueID = " + SdlCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart" +
                        " AND (SdlProductTypes.ProductTypeType<>" + (int)Infrastructure.Common.Enums.SdlEnums.sdlCategoryType.cTypeAccom +
                        " AND SdlProductTypes.ProductTypeType<>" + (int)Infrastructure.Common.Enums.SdlEnums.sdlCategoryType.cTypeConference + ")),";
                }
                // The charge subqueries use dSQL to tie each sum back to the outer row's
                // reservation or account, and for cash sales to the outer row's user. All of them
                // are limited to the same venue and the same inclusive date range.
                ss = ss + " (SELECT SUM(SdTransactions.Amount) " +
                    " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                    " INNER JOIN SdlProducts WITH (NOLOCK) ON SdTransactions.ProductID=SdlProducts.ProductID" +
                    " INNER JOIN SdlProductTypes WITH (NOLOCK) ON SdlProducts.ProductTypeID=SdlProductTypes.ProductTypeID" +
                    " AND SdTransactions.Cancel_TransactionID IS NULL" +
                    " AND SdTransactions.ProductID IS NOT NULL" + dSQL + (pDataType == dataType.CasualSale ? " AND SdTransactions.UserID = SdTransactions_1.UserID" : "") + " AND SdTransactions.VenueID = " + SdlCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND SdlProductTypes.ProductTypeType=" + (int)Infrastructure.Common.Enums.SdlEnums.sdlCategoryType.cTypeAccom + ") AS 'Accom',";
                // The Conf sum follows the same pattern as the Accom sum before it, keyed on the
                // conference product type. Neither sum tests Package_RateNameID, so a package line
                // of accommodation or conference type is counted in Accom or Conf as well as in
                // the Package Total. Each package line is thus already inside Accom, Conf or
                // Package Extras, and leaving the Package Total out of both revenue figures counts
                // it once.
                ss = ss + " (SELECT SUM(SdTransactions.Amount) " +
                    " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                    " INNER JOIN SdlProducts WITH (NOLOCK) ON SdTransactions.ProductID=SdlProducts.ProductID" +
                    " INNER JOIN SdlProductTypes WITH (NOLOCK) ON SdlProducts.ProductTypeID=SdlProductTypes.ProductTypeID" +
                    " AND SdTransactions.Cancel_TransactionID IS NULL" +
                    " AND SdTransactions.ProductID IS NOT NULL" + dSQL + (pDataType == dataType.CasualSale ? " AND SdTransactions.UserID = SdTransactions_1.UserID" : "") + " AND SdTransactions.VenueID = " + SdlCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND SdlProductTypes.ProductTypeType=" + (int)Infrastructure.Common.Enums.SdlEnums.sdlCategoryType.cTypeConference + ") AS 'Conf'";
                // Other charges exclude package lines, so a package extra is counted only in the
                // package-extras column and not here as well.
                ss = ss + " ,(SELECT SUM(SdTransactions.Amount) " +
                    " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                    " INNER JOIN SdlProducts WITH (NOLOCK) ON SdTransactions.ProductID=SdlProducts.ProductID" +
                    " INNER JOIN SdlProductTypes WITH (NOLOCK) ON SdlProducts.ProductTypeID=SdlProductTypes.ProductTypeID";
                // For cash sales, this subquery also joins the outer row's user in SdUsers.
                if (pDataType == dataType.CasualSale)
                    ss += " INNER JOIN SdUsers WITH (NOLOCK) ON SdTransactions.UserID = SdUsers.UserID AND SdTransactions.UserID = SdTransactions_1.UserID";
                // These conditions continue the ON clause of the last inner join rather than
                // forming a WHERE clause. For inner joins the filtering is the same. For cash
                // sales the last join is SdUsers, so the user match and these filters together
                // limit the sum to the outer row's user.
                ss = ss + " AND SdTransactions.Cancel_TransactionID IS NULL" +
                    " AND SdTransactions.Package_RateNameID IS NULL" +
                    " AND SdTransactions.ProductID IS NOT NULL" + dSQL + " AND SdTransactions.VenueID = " + SdlCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart" +
                    " AND (SdlProductTypes.ProductTypeType<>" + (int)Infrastructure.Common.Enums.SdlEnums.sdlCategoryType.cTypeAccom +
                    " AND SdlProductTypes.ProductTypeType<>" + (int)Infrastructure.Common.Enums.SdlEnums.sdlCategoryType.cTypeConference + ")) AS 'Other',";
                // For cash sales, the join to SdUsers only keeps payment lines whose user exists
                // in SdUsers. The match to the outer row's user is added after dSQL.
                ss = ss + " (SELECT SUM(SdTransactions.Amount) " +
                    " FROM SdTransactions AS SdTransactions WITH (NOLOCK)";
                if (pDataType == dataType.CasualSale)
                    ss += " INNER JOIN SdUsers WITH (NOLOCK) ON SdTransactions.UserID = SdUsers.UserID";
                // Payments include payment types with ShowRefund false, plus negative
                // pay-at-property amounts on reservations. The refund subquery excludes exactly
                // those pay-at-property amounts, so such a line lands in only one of the two
                // columns.
                ss = ss + " WHERE SdTransactions.Cancel_TransactionID IS NULL" +
                " AND SdTransactions.PaymentTypeID IS NOT NULL" +
                " AND ((SdTransactions.PaymentTypeID IN (SELECT P.PaymentTypeID FROM SdlPaymentTypes P WITH (NOLOCK) WHERE P.ShowRefund=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + "))" +
                " OR ((SdTransactions.PaymentTypeID=" + (int)SdlPaymentLib.Enums.GatewayPaymentType.PayAtProp + ")" +
                " AND (SdTransactions.ReservationID IS NOT NULL) AND (SdTransactions.Amount < 0)))" + dSQL;
                if (pDataType == dataType.CasualSale)
                    ss += " AND SdTransactions.UserID = SdTransactions_1.UserID";
                ss = ss + " AND SdTransactions.VenueID = " + SdlCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart) AS 'Payments' ";
                // Expense lines of the levy expense type are left out here and reported in the
                // 'Comms' column instead.
                ss = ss + ", (SELECT SUM(SdTransactions.Amount) " +
                    " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                    " WHERE SdTransactions.Cancel_TransactionID IS NULL" +
                    " AND SdTransactions.ExpenseTypeID IS NOT NULL AND SdTransactions.ExpenseTypeID <> " + (int)SdlEnums.sdlExpenseType.cLevy + dSQL;
                if (pDataType == dataType.CasualSale)
                    ss += " AND SdTransactions.UserID = SdTransactions_1.UserID";
                ss = ss + " AND SdTransactions.VenueID = " + SdlCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart) AS 'Expenses',";
                // Refunds are payment lines whose type is one of the four refund gateway types or
                // any payment type flagged ShowRefund. A refund gateway type counts here whatever
                // its ShowRefund setting.
                ss = ss + " (SELECT SUM(SdTransactions.Amount) " +
                    " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                    " WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.PaymentTypeID IS NOT NULL" +
                    " AND ((SdTransactions.PaymentTypeID<>" + (int)SdlPaymentLib.Enums.GatewayPaymentType.PayAtProp + ") OR (SdTransactions.ReservationID IS NULL) OR (SdTransactions.Amount >= 0))" +
                    " AND (SdTransactions.PaymentTypeID = " + (int)SdlPaymentLib.Enums.GatewayPaymentType.RefundCash +
                    " OR SdTransactions.PaymentTypeID = " + (int)SdlPaymentLib.Enums.GatewayPaymentType.RefundGateway +
                    " OR SdTransactions.PaymentTypeID = " + (int)SdlPaymentLib.Enums.GatewayPaymentType.RefundWire +
                    " OR SdTransactions.PaymentTypeID = " + (int)SdlPaymentLib.Enums.GatewayPaymentType.RefundOnlineBank +
                    " OR SdTransactions.PaymentTypeID IN (SELECT P.PaymentTypeID FROM SdlPaymentTypes P WITH (NOLOCK) WHERE P.ShowRefund=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + "))" + dSQL;
                if (pDataType == dataType.CasualSale)
                    ss += " AND SdTransactions.UserID = SdTransactions_1.UserID";
                ss = ss + " AND SdTransactions.VenueID = " + SdlCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart) AS 'Refunds',";
                // Levies are any uncancelled line with a LevyID, whatever its product or payment
                // type.
                ss = ss + " (SELECT SUM(SdTransactions.Amount) " +
                    " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                    " WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.LevyID IS NOT NULL" + dSQL;
                // Levies are summed separately from the product-type columns, so a levy line that
                // also has a product is counted both here and in its product's charge column.
                if (pDataType == dataType.CasualSale)
                    ss += " AND SdTransactions.UserID = SdTransactions_1.UserID";
                ss = ss + " AND SdTransactions.VenueID = " + SdlCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart) AS 'Levies',";
                ss = ss + " (SELECT SUM(SdTransactions.Amount) " +
                    " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                    " WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ExpenseTypeID IS NOT NULL AND SdTransactions.ExpenseTypeID=" + (int)SdlEnums.sdlExpenseType.cLevy + dSQL;
                if (pDataType == dataType.CasualSale)
                    ss += " AND SdTransactions.UserID = SdTransactions_1.UserID";
                ss = ss + " AND SdTransactions.VenueID = " + SdlCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart) AS 'Comms'";

                // Username is selected for reservations and cash sales but not for accounts. The
                // writer reads it under the same condition.
                if (pDataType == dataType.Reservations)
                    ss = ss + ",(SELECT Username FROM SdUsers WITH (NOLOCK) WHERE SdUsers.UserID = SdReservations.UserID)" + getExtraFiledsSQLStr(pReservationByStruct);
                else if (pDataType != dataType.Accounts)
                    ss = ss + ",(SELECT Username FROM SdUsers WITH (NOLOCK) WHERE SdUsers.UserID = SdTransactions_1.UserID)";

                // With SELECT DISTINCT, SQL Server requires every ORDER BY item to appear in the
                // select list. The sort column is appended last and is never read by the row loop.
                if (pOrderBy != "")
                    ss += ", " + pOrderBy;
                // SdTransactions_1 is the outer alias that the dSQL filters and the correlated
                // subqueries refer back to.
                ss = ss + " FROM SdTransactions AS SdTransactions_1 WITH (NOLOCK)";
                // Only the reservation group joins SdReservations, because only its select list
                // and status filter refer to it. A transaction whose ReservationID has no matching
                // SdReservations row is dropped by this inner join.
                if (pDataType == dataType.Reservations)
                    ss = ss + " INNER JOIN SdReservations WITH (NOLOCK) ON SdTransactions_1.ReservationID=SdReservations.ReservationID";

                // Cancelled outer rows are excluded, the same test every subquery applies. Only
                // the active venue's transactions are considered.
                ss = ss + " WHERE SdTransactions_1.Cancel_TransactionID IS NULL" +
                      " AND SdTransactions_1.VenueID = " + SdlCache.ActiveVenue.VenueID;

                // These three filters split transactions into disjoint groups: reservation lines,
                // account lines without a reservation, and lines with neither.
                if (pDataType == dataType.Reservations)
                    ss += " AND SdTransactions_1.ReservationID IS NOT NULL";
                else if (pDataType == dataType.CasualSale)
                    ss += " AND SdTransactions_1.ReservationID IS NULL AND SdTransactions_1.AccountID IS NULL";
                else if (pDataType == dataType.Accounts)
                    ss += " AND SdTransactions_1.ReservationID IS NULL AND SdTransactions_1.AccountID IS NOT NULL";

                // Both branches apply the same date test, so outer rows are limited to the range
                // whether or not a payment type is set.
                ss += " AND ((SdTransactions_1.PaymentTypeID IS NOT NULL AND SdTransactions_1.DateEffective >= @DateArrival AND SdTransactions_1.DateEffective <= @DateDepart)" +
                    " OR (SdTransactions_1.PaymentTypeID IS NULL AND SdTransactions_1.DateEffective >= @DateArrival AND SdTransactions_1.DateEffective <= @DateDepart))";


                // The status filter applies only to the reservation group. Accounts and cash sales
                // ignore every status flag.
                if (pDataType == dataType.Reservations)
                    ss += getStatusWhereString(pReservationByStruct);

                // pFilterSQL sits after the status filter and before ORDER BY, so it narrows the
                // outer rows but not the subquery sums.
                ss += pFilterSQL;

                if (pOrderBy != "")
                    ss += " ORDER BY " + pOrderBy;

                // The range is sent as two DateTime parameters rather than text, so the date
                // comparisons do not depend on string formatting. The parameter names mention
                // arrival and departure, but they carry the report range. Every subquery and the
                // outer WHERE compare DateEffective against them.
                List<DBParam> l_parameters = new List<DBParam>();

                DBParam param;
                param = new DBParam();
                param.Name = "@DateArrival";
                param.DBType = DbType.DateTime;
                param.Value = pStartDate;
                l_parameters.Add(param);

                param = new DBParam();
                param.Name = "@DateDepart";
                param.DBType = DbType.DateTime;
                param.Value = pEndDate;
                l_parameters.Add(param);

                // The statement runs with the two parameters, and its result is walked one DataRow
                // at a time. Rows arrive sorted by pOrderBy when one is given.
                DataTable dt = HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(ss, l_parameters));
                foreach (DataRow D in dt.Rows)
                {

                    // Each row starts at column 1 and read position 0. All three branches below
                    // end at column 21, so the shared money cells line up under one header.
                    mCol = 1;
                    index = 0;

                    // The header is written only once rows exist, so a group with no transactions
                    // produces no header and no total row. The extra mRow++ leaves a blank row
                    // before each group.
                    if (!headerAdded)
                    {
                        mRow++;
                        headerAdded = true;
                        printReportHeader(pGroupName, pDataType, pReservationByStruct);
                    }

                    // Accounts and cash sales skip the 12 reservation-only columns so that their
                    // contact and money cells line up under the shared headers. Contact details
                    // start at column 13 and money at column 21.
                    if (pDataType == dataType.Accounts)
                    {
                        // The account ID is read only to move index past it and is not written.
                        BelraBex.DBUtils.SQLObjectGetId(D[index++]);
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                    
                        // Account columns 13 to 16 receive name, landline, cell and email,
                        // matching the Guest, Work Phone, Cell and Booked By Email headers.
                        mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim());
                        // The next cell is formatted as text before its phone number is written,
                        // so Excel keeps the digits as entered instead of converting them to a
                        // number.
                        mExcelView.setCellFormatText(mRow, mCol);
                        mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim());
                        mExcelView.setCellFormatText(mRow, mCol);
                        mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim());
                        mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim());
                        // After the email cell mCol is 17. These skips leave the Guest Email,
                        // Adult and Child columns empty for accounts.
                        mCol++;
                        mCol++;
                        mCol++;
                        // Four more skips bring the column to 21, the package column, the same
                        // column the reservation branch reaches after the rate name.
                        mCol++;
                        
                    }
                    else if (pDataType == dataType.CasualSale)
                    {
                        // The value read here is the null reservation ID. It only moves index past
                        // the first column.
                        resID = BelraBex.DBUtils.SQLObjectGetId(D[index++]);
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        // The cash-sale label goes in column 13. The seven skips that follow bring
                        // the column to 21, as in the other branches.
                        mExcelView.setCellValue(mRow, mCol++, "<Cash Sale>");
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                        mCol++;
                    }
                    else
                    {
                        // Reservation cells can hold several product names, so the row wraps text.
                        mExcelView.setRowWrapText(mRow);
                        // The reservation ID is written later as the Folio number in column 8.
                        resID = BelraBex.DBUtils.SQLObjectGetId(D[index++]);
                        string[] productIDs = new string[0];

                        // The product column holds either the reservation's own ProductID or, when
                        // that is null, a list of ProductIDs of conference-room reservations whose
                        // Conf_ReservationID points at this reservation, built with FOR XML PATH.
                        // Either way it is turned into an array of ID strings below.
                        String sProducts = BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim();

                        // An empty product string leaves productIDs empty, and all three product
                        // cells then show "n/a".
                        if (!String.IsNullOrEmpty(sProducts))
                        {
                            // This strips the trailing separator left by FOR XML PATH: "12, 15,"
                            // becomes "12, 15" and splits into "12" and " 15". Convert.ToInt32
                            // accepts the leading space.
                            if (sProducts.EndsWith(","))
                                sProducts = sProducts.Substring(0, sProducts.Length - 1);

                            productIDs = sProducts.Split(',');
                        }

                        // GroupName is written unchanged to the Conf / Group Name column and may
                        // be empty.
                        confName = BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim();
                        statusActive = BelraBex.DBUtils.SQLGetObjectBoolean(D[index++]);
                        noShow = BelraBex.DBUtils.SQLGetObjectBoolean(D[index++]);
                        // Each of the three account IDs is resolved to a name. An empty name is
                        // shown as "<Guest>" or "<Unspecified>" below.
                        bookBy = await SdlAccount.GetName(BelraBex.DBUtils.SQLObjectGetId(D[index++]));
                        // The second and third account IDs are Agent_AccountID, written under
                        // Payment Resp., and IntTourOperatorID. Each name lookup is a separate
                        // awaited call for every row.
                        payBy = await SdlAccount.GetName(BelraBex.DBUtils.SQLObjectGetId(D[index++]));
                        intourOp = await SdlAccount.GetName(BelraBex.DBUtils.SQLObjectGetId(D[index++]));

                        // The three dates are read here but written after the Folio and Status
                        // cells, so the read order and the write order differ at this point.
                        dateArrival = BelraBex.DBUtils.SQLObjectGetDateTime(D[index++]);
                        dateDepart = BelraBex.DBUtils.SQLObjectGetDateTime(D[index++]);
                        dateCreated = BelraBex.DBUtils.SQLObjectGetDateTime(D[index++]);

                        // sProducts is reused as a buffer for the three joined strings, so it is
                        // cleared before each loop.
                        sProducts = "";

                        // Product names are joined with " and "; descriptions and type names below
                        // are joined with ", ".
                        for ( int i = 0; i < productIDs.Length; i++)
                            sProducts = sProducts + (productIDs.Length == 0 || i == 0 ? "" : " and ") + BelraBex.SdhProduct.GetProductName(Convert.ToInt32(productIDs[i]));
                        // For IDs "12" and " 15" this writes the name of product 12, then " and ",
                        // then the name of product 15. If the joined text is empty, the cell shows
                        // "n/a".
                        mExcelView.setCellValue(mRow, mCol++, !String.IsNullOrEmpty(sProducts) ? sProducts : "n/a");

                        sProducts = "";

                        for (int i = 0; i < productIDs.Length; i++)
                            sProducts = sProducts + (productIDs.Length == 0 || i == 0 ? "" : ", ") + BelraBex.SdhProduct.GetProductDescription(Convert.ToInt32(productIDs[i]));
                        // The description and type columns walk the same ID array in the same
                        // order, so the three product cells describe the same products side by
                        // side.
                        mExcelView.setCellValue(mRow, mCol++, !String.IsNullOrEmpty(sProducts) ? sProducts : "n/a");

                        sProducts = "";

                        for (int i = 0; i < productIDs.Length; i++)
                            sProducts = sProducts + (productIDs.Length == 0 || i == 0 ? "" : ", ") + BelraBex.SdhProduct.GetProductTypeName(Convert.ToInt32(productIDs[i]));
                        mExcelView.setCellValue(mRow, mCol++, !String.IsNullOrEmpty(sProducts) ? sProducts : "n/a");

                        mExcelView.setCellValue(mRow, mCol++, confName);
                        mExcelView.setCellValue(mRow, mCol++, bookBy == "" ? "<Guest>" : bookBy);
                        mExcelView.setCellValue(mRow, mCol++, payBy == "" ? "<Guest>" : payBy);
                        mExcelView.setCellValue(mRow, mCol++, intourOp == "" ? "<Unspecified>" : intourOp);
                        // The folio cell is the reservation ID. The header gives that column the
                        // "0" number format.
                        mExcelView.setCellValue(mRow, mCol++, resID);

                        // An inactive reservation shows as Cancelled even if it is flagged
                        // no-show. No-show is checked only for active reservations.
                        if (statusActive)
                        {
                            if (noShow)
                                mExcelView.setCellValue(mRow, mCol++, "No Show");
                            else
                                mExcelView.setCellValue(mRow, mCol++, "Active");
                        }
                        else
                            mExcelView.setCellValue(mRow, mCol++, "Cancelled");

                        // The date format applies to the whole column; the value is written as the
                        // DateTime's string form.
                        mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                        mExcelView.setCellValue(mRow, mCol++, dateArrival.ToString());
                        mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                        mExcelView.setCellValue(mRow, mCol++, dateDepart.ToString());
                        mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                        mExcelView.setCellValue(mRow, mCol++, dateCreated.ToString());

                        // Guest name comes from the reservation contact. Work phone, cell and the
                        // booker email come from the reservation contact when Other_AccountID is
                        // null, and from Account_ContactID when it is set. The phone cells are
                        // formatted as text first, as in the account branch.
                        mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim());
                        mExcelView.setCellFormatText(mRow, mCol);
                        mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim());
                        mExcelView.setCellFormatText(mRow, mCol);
                        mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim());
                        // This first email is the booker's, written under Booked By Email. The
                        // next one is always the reservation contact's, written under Guest Email.
                        mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim());
                        mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim());

                        // Counts go through Int16, so a value outside about ±32767 throws an
                        // overflow exception.
                        adults = Convert.ToInt16(BelraBex.DBUtils.SQLGetDouble(D[index++]));
                        children = Convert.ToInt16(BelraBex.DBUtils.SQLGetDouble(D[index++]));
                        // For a charge-master reservation in a group, the query has already summed
                        // adults and children over the group's active members. For example,
                        // members with 2, 2 and 1 adults give 5 here, and that 5 is what the group
                        // total adds.
                        totAdults += adults; totChildren += children;
                        // The conference flag is read only to move index past it.
                        // Convert.ToBoolean throws on a DBNull value.
                        Convert.ToBoolean(D[index++]);
                        
                        // Adults and children go to columns 18 and 19 as numbers, which the header
                        // formats with "0".
                        mExcelView.setCellValue(mRow, mCol++, adults);
                        mExcelView.setCellValue(mRow, mCol++, children);

                        // The rate name fills column 20 and is empty when the reservation has no
                        // RateNameID.
                        mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim());

                        // Package values exist only in the reservation query. For other groups
                        // they keep their initial zero, so adding them to the totals has no
                        // effect.
                        packages = BelraBex.DBUtils.SQLObjectGetDecimal(D[index++]);
                        packagesExtras = BelraBex.DBUtils.SQLObjectGetDecimal(D[index++]);

                        productIDs = null;
                    }

                    // These eight reads must follow the select order: Accom, Conf, Other,
                    // Payments, Expenses, Refunds, Levies, Comms.
                    charges = BelraBex.DBUtils.SQLObjectGetDecimal(D[index++]);
                    conf = BelraBex.DBUtils.SQLObjectGetDecimal(D[index++]);
                    otherCharges = BelraBex.DBUtils.SQLObjectGetDecimal(D[index++]);

                    payments = BelraBex.DBUtils.SQLObjectGetDecimal(D[index++]);
                    expenses = BelraBex.DBUtils.SQLObjectGetDecimal(D[index++]);
                    refund = BelraBex.DBUtils.SQLObjectGetDecimal(D[index++]);
                    levies = BelraBex.DBUtils.SQLObjectGetDecimal(D[index++]);
                    commissions = BelraBex.DBUtils.SQLObjectGetDecimal(D[index++]);

                    // Totals use decimal, so adding many currency amounts does not pick up binary
                    // rounding error.
                    totPackage += packages;
                    totPackageExtras += packagesExtras;
                    totAccom += charges;
                    totConf += conf;
                    totCharges += otherCharges;
                    totPayments += payments;
                    totExpenses += expenses;
                    totRefund += refund;
                    totLevies += levies;
                    totCommissions += commissions;

                    // Package columns are filled only for reservations; other groups skip the
                    // column to keep alignment.
                    if (pDataType == dataType.Reservations)
                        mExcelView.setCellValue(mRow, mCol++, packages);
                    else
                        mCol++;

                    // Accom is column 22 for every group, and Conf and Other follow in 24 and 25
                    // after the package extras column.
                    mExcelView.setCellValue(mRow, mCol++, charges);

                    if (pDataType == dataType.Reservations)
                        mExcelView.setCellValue(mRow, mCol++, packagesExtras);
                    else
                        mCol++;

                    mExcelView.setCellValue(mRow, mCol++, conf);
                    mExcelView.setCellValue(mRow, mCol++, otherCharges);
                    // The cell order is Levies, Payments, Expenses, Refunds, Commission, matching
                    // the header, not the order the values were read.
                    mExcelView.setCellValue(mRow, mCol++, levies);
                    mExcelView.setCellValue(mRow, mCol++, payments);
                    mExcelView.setCellValue(mRow, mCol++, expenses);
                    mExcelView.setCellValue(mRow, mCol++, refund);
                    // The two figures after commission differ by payments plus refunds: Total adds
                    // them and Nett leaves them out. The Package Total is in neither. For example,
                    // accom 1000, other charges 200, levies 50 and payments P give a Nett of 1250
                    // and a Total of 1250 + P.
                    mExcelView.setCellValue(mRow, mCol++, commissions);
                    //Total Revenue
                    mExcelView.setCellValue(mRow, mCol++, (charges + conf + otherCharges + payments + expenses + levies +commissions  + packagesExtras + refund));
                    //Nett Revenue
                    mExcelView.setCellValue(mRow, mCol++, charges + conf + otherCharges + commissions + packagesExtras + levies + expenses );

                    // This mirrors the username column, which is selected for every group except
                    // accounts.
                    if (pDataType != dataType.Accounts)
                        mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim());
                    
                   // Optional columns are read in the same order getExtraFiledsSQLStr added them,
                   // one index step for each enabled flag.
                   if (pDataType == dataType.Reservations)
                    {
                        if (pReservationByStruct.Nationality) 
                        { 
                            mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim()); 
                        }
                        if (pReservationByStruct.BusSource) 
                        { 
                            mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim()); 
                        }
                        if (pReservationByStruct.Province) 
                        { 
                            mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim()); 
                        }
                        if (pReservationByStruct.CarReg) 
                        { 
                            mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim()); 
                        }
                        // A null name writes "Guest", without the angle brackets used in columns 5
                        // and 6. index is advanced on its own line because the cell expression
                        // reads D[index] twice.
                        if (pReservationByStruct.BookedBy)
                        { 
                            mExcelView.setCellValue(mRow, mCol++, D[index] is DBNull ? "Guest" : BelraBex.DBUtils.SQLObjectGetString(D[index]).Trim());
                            index++;
                        }
                        if (pReservationByStruct.PayResp) 
                        { 
                            mExcelView.setCellValue(mRow, mCol++, D[index] is DBNull ? "Guest" : BelraBex.DBUtils.SQLObjectGetString(D[index]).Trim());
                            index++;
                        }
                        if (pReservationByStruct.ResText1) 
                        { 
                            mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim()); 
                        }
                        if (pReservationByStruct.ResText2) 
                        { 
                            mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim()); 
                        }
                        if (pReservationByStruct.ResType)
                        {
                            mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim()); 
                        }
                        if (pReservationByStruct.ResStatus) 
                        { 
                            mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim()); 
                        }
                        if (pReservationByStruct.Remarks) 
                        { 
                            mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim()); 
                        }
                        if (pReservationByStruct.Discount) 
                        { 
                            mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim()); 
                        }
                        // ETA and ETD land in columns that the header formats as text, so the time
                        // values keep the form the query returns.
                        if (pReservationByStruct.Eta) 
                        { 
                            mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim()); 
                        }
                        if (pReservationByStruct.Etd) 
                        { 
                            mExcelView.setCellValue(mRow, mCol++, BelraBex.DBUtils.SQLObjectGetString(D[index++]).Trim()); 
                        }
                    }

                    // mRow advances once per result row. mCol is not reset here because the next
                    // iteration resets it.
                    mRow++;
                }

                // Group totals are added to the venue totals only when the group printed at least
                // one row. Beds and rooms are always zero here.
                if (headerAdded)
                {
                    // Only groups that printed at least one row reach this block, so an empty
                    // group leaves the venue totals and the sheet unchanged.
                    mTotalPackage += totPackage;
                    mTotalPackageExtras += totPackageExtras;
                    mTotalAccom += totAccom;
                    mTotalConf += totConf;
                    mTotalCharges += totCharges;
                    mTotalPayments += totPayments;
                    mTotalExpenses += totExpenses;
                    mTotalRefund += totRefund;
                    mTotalLevies += totLevies;
                    mTotalCommissions += totCommissions;

                    mTotalBeds += totBeds;
                    mTotalRooms += totRooms;
                    mTotalAdults += totAdults;
                    mTotalChildren += totChildren;

                    // The total row starts at column 17 (see getTotalIndex), so the "Total" label
                    // sits in the guest-email column, with adults and children in columns 18 and
                    // 19.
                    mExcelView.setRowFontBold(mRow); index = getTotalIndex();
                    mExcelView.setCellValue(mRow, index++, "Total");
                    if (pDataType == dataType.Reservations)
                    {
                        // Adult and child totals are written as text through ToString("0"), while
                        // the per-row counts above them are numbers.
                        mExcelView.setCellValue(mRow, index++, totAdults.ToString("0"));
                        mExcelView.setCellValue(mRow, index++, totChildren.ToString("0"));
                        // This skips the rate column so the package total lands in column 21,
                        // under the package header.
                        index++;
                    }
                    else
                    {
                        // Non-reservation groups leave adults, children and rate empty, also
                        // reaching column 21.
                        index++; index++; index++;
                    }

                    // For non-reservation groups the package cells of the total row receive empty
                    // strings, while the data rows skip those cells.
                    if (pDataType == dataType.Reservations)
                        mExcelView.setCellValue(mRow, index++, totPackage);
                    else
                        mExcelView.setCellValue(mRow, index++, "");

                    // Accom total lands in column 22, under the same header as the row values.
                    mExcelView.setCellValue(mRow, index++, totAccom);

                    if (pDataType == dataType.Reservations)
                        mExcelView.setCellValue(mRow, index++, totPackageExtras);
                    else
                        mExcelView.setCellValue(mRow, index++, "");

                    mExcelView.setCellValue(mRow, index++, totConf);
                    mExcelView.setCellValue(mRow, index++, totCharges); 
                    // The order matches the data rows: levies, payments, expenses, refunds,
                    // commission, then Total and Nett in columns 31 and 32.
                    mExcelView.setCellValue(mRow, index++, totLevies);
                    mExcelView.setCellValue(mRow, index++, totPayments);
                    mExcelView.setCellValue(mRow, index++, totExpenses);
                    mExcelView.setCellValue(mRow, index++, totRefund);
                    mExcelView.setCellValue(mRow, index++, totCommissions);
                    // These use the same formulas as the per-row Total and Nett Revenue cells.
                    mExcelView.setCellValue(mRow, index++, (totAccom + totConf + totCharges + totPayments + totExpenses + totLevies + totCommissions + totPackageExtras + totRefund));
                    mExcelView.setCellValue(mRow, index++, totAccom + totConf + totCharges + totCommissions + totPackageExtras + totLevies + totExpenses);

                    // mRow moves past the total row. The next group adds one more row, which
                    // becomes the blank row before its header.
                    mRow++;
                }
            }
            catch (Exception ex)
            {
                // The exception is wrapped with the same message, and the original is kept as the
                // inner exception.
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// Returns the filter shared by the money subqueries. The Reservations and Accounts forms
        /// tie the inner SdTransactions to the outer SdTransactions_1 row, while the cash-sale form
        /// has no such tie, which is why cash-sale subqueries add a UserID match.
        /// </summary>
        private string getTranSQL(dataType pDataType)
        {
            // For an outer account row with AccountID 7, the Accounts form limits each sum to
            // transactions with AccountID 7 and no reservation. The Reservations form does the
            // same with ReservationID.
            string sql = "";

            if (pDataType == dataType.Reservations)
                sql = " AND SdTransactions.ReservationID IS NOT NULL AND SdTransactions.ReservationID=SdTransactions_1.ReservationID";
            else if (pDataType == dataType.CasualSale)
                sql = " AND SdTransactions.ReservationID IS NULL AND SdTransactions.AccountID IS NULL";
            else if (pDataType == dataType.Accounts)
                sql = " AND SdTransactions.ReservationID IS NULL AND SdTransactions.AccountID IS NOT NULL AND SdTransactions.AccountID=SdTransactions_1.AccountID";

            return sql;
        }
        /// <summary>
        /// Builds the optional select items. The order here must match both the header order in
        /// printReportHeader and the read order in the row loop. Each item starts with a comma
        /// because it follows the username column.
        /// </summary>
        private string getExtraFiledsSQLStr(SdlReportModels.ReservationByStruct pReservationByStruct)
        {
            // The table names come from SdlCache as in printTransactionListData. sql starts empty,
            // so with no flags set nothing follows the username column.
            string SdlCountries = SdlCache.GetSharedTableName("SlCountries"),
                        SdContacts = SdlCache.GetSharedTableName("SdContacts"),
                        SdAccounts = SdlCache.GetSharedTableName("SdAccounts"),
                        SdlMarketCategories = SdlCache.GetSharedTableName("SdlMarketCategories"),
                        sql = "";

            // The inner subquery finds the reservation contact's CountryID and the outer one turns
            // it into that country's name.
            if (pReservationByStruct.Nationality) { sql = sql + " , (SELECT " + SdlCountries + ".Name FROM " + SdlCountries + " WITH (NOLOCK) WHERE " + SdlCountries + ".CountryID = (SELECT " + SdContacts + ".CountryID FROM " + SdContacts + " WITH (NOLOCK) WHERE " + SdContacts + ".ContactID = SdReservations.ContactID and " + SdContacts + ".ContactID IS NOT NULL)) "; }
            if (pReservationByStruct.BusSource) { sql = sql + " , (SELECT SdlReferals.Name FROM SdlReferals WITH (NOLOCK) WHERE SdlReferals.ReferalID = SdReservations.ReferalID AND SdReservations.ReferalID IS NOT NULL) "; }
            // Only a non-empty postal province is returned; otherwise the column is null.
            if (pReservationByStruct.Province) { sql = sql + " , (SELECT C.AddressPostalProv FROM " + SdContacts + " C WITH (NOLOCK) WHERE SdReservations.ContactID = C.ContactID AND LEN(C.AddressPostalProv) > 0 AND C.AddressPostalProv IS NOT NULL)"; }
            if (pReservationByStruct.CarReg) { sql = sql + " ,(Select CarRegistration1 FROM " + SdContacts + " C WITH (NOLOCK) WHERE C.ContactID = SdReservations.ContactID AND SdReservations.ContactID IS NOT NULL) "; }
            // BookedBy and PayResp read the same accounts as the Booked By and Payment Resp.
            // columns 5 and 6, Other_AccountID and Agent_AccountID, but return the raw name
            // column.
            if (pReservationByStruct.BookedBy) { sql = sql + " ,(SELECT " + SdAccounts + ".Name FROM " + SdAccounts + " WITH (NOLOCK) WHERE " + SdAccounts + ".AccountID = SdReservations.Other_AccountID) "; }
            if (pReservationByStruct.PayResp) { sql = sql + " , (SELECT " + SdAccounts + ".Name FROM " + SdAccounts + " WITH (NOLOCK) WHERE " + SdAccounts + ".AccountID = SdReservations.Agent_AccountID)"; }
            // ResText1 returns the market category name and ResText2 returns UserField1. Their
            // header labels come from the venue's ReservationText1 and ReservationText2 settings.
            if (pReservationByStruct.ResText1) { sql = sql + " ,(SELECT " + SdlMarketCategories + ".Name FROM " + SdlMarketCategories + " WITH (NOLOCK) WHERE " + SdlMarketCategories + ".MarketCategoryID = SdReservations.MarketCategoryID AND SdReservations.MarketCategoryID IS NOT NULL)"; }
            if (pReservationByStruct.ResText2) { sql += " ,SdReservations.UserField1"; }
            // Reservation type and status are returned as their descriptions, null when the
            // reservation has no type or status ID.
            if (pReservationByStruct.ResType) { sql += " , (SELECT SdlReservationTypes.Description FROM SdlReservationTypes WITH (NOLOCK) WHERE SdlReservationTypes.ReservationTypeID = SdReservations.ReservationTypeID AND SdReservations.ReservationTypeID IS NOT NULL) "; }
            if (pReservationByStruct.ResStatus) { sql += " , (SELECT SdlReservationStatuses.Description FROM SdlReservationStatuses WITH (NOLOCK) WHERE SdlReservationStatuses.ReservationStatusID = SdReservations.ReservationStatusID AND SdReservations.ReservationStatusID IS NOT NULL ) "; }
            if (pReservationByStruct.Remarks) { sql += " , SdReservations.Remarks"; }
            // Discount sums all discount-expense lines for the reservation, with no date or
            // cancellation filter.
            if (pReservationByStruct.Discount) { sql = sql + " , (SELECT SUM (SdTransactions.Amount) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.ExpenseTypeID = " + (int)SdlEnums.sdlExpenseType.cDiscount + " AND SdTransactions.ReservationID = SdReservations.ReservationID)"; }
            // For 24-hour bookings ETA and ETD come from the ETA/ETD fields; otherwise they come
            // from the start and end times.
            if (pReservationByStruct.Eta) { sql = sql + " , CASE WHEN Is24Hours=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " THEN ETA ELSE StartTime END"; }
            // ETD follows the same 24-hour rule as ETA, with EndTime used otherwise.
            if (pReservationByStruct.Etd) { sql = sql + " , CASE WHEN Is24Hours=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " THEN ETD ELSE EndTime END"; }
            return sql;
        }
        /// <summary>
        /// Each unchecked status flag removes that status from the report. Cancelled reservations
        /// are always removed, whatever the flags.
        /// </summary>
        private string getStatusWhereString(SdlReportModels.ReservationByStruct pReservationByStruct)
        {
            // With every flag set except Provisional, the result is " AND
            // SdReservations.ReservationStatusID <> provisional" followed by the cancelled test.
            // Each clause starts with " AND" so the string can be appended straight after the
            // outer WHERE conditions.
            string result = "";
            if (!pReservationByStruct.Provisional)
            { result = result + " AND SdReservations.ReservationStatusID <> " + (int)SdlEnums.sdlReservationStatus.cProvisional; }
            // Tentative is filtered on the IsTentative flag, not on ReservationStatusID.
            if (!pReservationByStruct.Tentative)
            { result = result + " AND (SdReservations.IsTentative = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + ")"; }
            if (!pReservationByStruct.Confirmed)
            { result = result + " AND SdReservations.ReservationStatusID <> " + (int)SdlEnums.sdlReservationStatus.cConfirmed; }
            if (!pReservationByStruct.InHouse)
            { result = result + " AND SdReservations.ReservationStatusID <> " + (int)SdlEnums.sdlReservationStatus.cActiveIn; }
            if (!pReservationByStruct.ActiveOut)
            { result = result + " AND SdReservations.ReservationStatusID <> " + (int)SdlEnums.sdlReservationStatus.cActiveOut; }
            if (!pReservationByStruct.CheckedOut)
            { result = result + " AND SdReservations.ReservationStatusID <> " + (int)SdlEnums.sdlReservationStatus.cCheckedOut; }
            // A NULL ReservationStatusID makes this comparison unknown in SQL, so reservations
            // without a status ID never appear in the report.
            result = result + " AND SdReservations.ReservationStatusID <> " + (int)SdlEnums.sdlReservationStatus.cCancelled;
            return result;
        }
        /// <summary>
        /// Writes the optional bold group-name row, then one header row, and sets the format, font,
        /// alignment and width for each column. Column positions must match the cells written by
        /// the row loop.
        /// </summary>
        private void printReportHeader(string pGroupName, dataType pDataType, SdlReportModels.ReservationByStruct pReservationByStruct)
        {
            // A non-blank group name takes a row of its own, so with mRow at 2 the name goes on
            // row 2, the column headers on row 3, and mRow ends at 4. Every caller in this class
            // passes a non-blank name.
            if (pGroupName.Trim() != "")
            {
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow++, 1, pGroupName.Trim());
            }

            // Each column block below sets format, font size 8, alignment and width before writing
            // its label. These settings apply to the whole column, so they also govern the data
            // cells below. A later group's header reapplies the same settings.
            mCol = 1;

            // Registering the row as a column header lets the converter treat it as a header row.
            mExcelView.addRowToColumnHeadersRange(mRow);
            mExcelView.setRowFontBold(mRow);
            mExcelView.setRowWrapText(mRow);
            mExcelView.setRowHeight(mRow, 24);

            // Columns 1 to 12 hold reservation-only fields and show empty headers for other
            // groups.
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Room Code" : "");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Room Description" : "");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Room Type " : "");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Conf / Group Name" : "");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Booked By" : "");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Payment Resp." : "");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Int. Tour Operator" : "");
            // The Folio column uses the "0" number format so the reservation ID shows as a whole
            // number.
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Folio" : "");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Status" : "");
            // Arrival, Departure and Created use the "dd/MM/yyyy" format, which the row writer
            // sets again for each data row.
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Arrival" : "");
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Departure" : "");
            mExcelView.setColFormat(mCol, "dd/MM/yyyy");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Created" : "");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 14);
            // Column 13 is labelled by group: Guest for reservations, Account for accounts and
            // "<Cash Sale>" for cash sales, matching the value each branch writes there.
            if (pDataType == dataType.Reservations)
                mExcelView.setCellValue(mRow, mCol++, "Guest");
            else if (pDataType == dataType.Accounts)
                mExcelView.setCellValue(mRow, mCol++, "Account");
            else if (pDataType == dataType.CasualSale)
                mExcelView.setCellValue(mRow, mCol++, "<Cash Sale>");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            // Landline is the account group's label for the account work phone. Cash sales leave
            // the contact headers empty because their rows write nothing in columns 14 to 16.
            if (pDataType == dataType.Reservations)
                mExcelView.setCellValue(mRow, mCol++, "Work Phone");
            else if (pDataType == dataType.Accounts)
                mExcelView.setCellValue(mRow, mCol++, "Landline");
            else if (pDataType == dataType.CasualSale)
                mExcelView.setCellValue(mRow, mCol++, "");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            if (pDataType == dataType.Reservations)
                mExcelView.setCellValue(mRow, mCol++, "Cell");
            else if (pDataType == dataType.Accounts)
                mExcelView.setCellValue(mRow, mCol++, "Cell");
            else if (pDataType == dataType.CasualSale)
                mExcelView.setCellValue(mRow, mCol++, "");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 17);
            if (pDataType == dataType.Reservations)
                mExcelView.setCellValue(mRow, mCol++, "Booked By Email");
            else if (pDataType == dataType.Accounts)
                mExcelView.setCellValue(mRow, mCol++, "Booked By Email");
            else if (pDataType == dataType.CasualSale)
                mExcelView.setCellValue(mRow, mCol++, "");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 20);
            // Guest Email, Adult, Child and Rate / Package sold in columns 17 to 20 are labelled
            // only for reservations. Adult and Child are centred with the "0" format.
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Guest Email" : "");
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Center);
            mExcelView.setColWidth(mCol, 6);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Adult" : "");
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Center);
            mExcelView.setColWidth(mCol, 6);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Child" : "");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Rate / Package sold" : "");
            // Money columns start at column 21 and use the sheet's currency format.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 20);
            // The two package headers are blank for non-reservation groups, matching their empty
            // package cells.
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Package Total (Excl. Levies)" : "");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Accom");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Package Extras (Excl. Levies)" : "");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Conference Room Charges");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Other Charges");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Levies");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Payments");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Expenses");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Refunds");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Commission");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            // Total and Nett Revenue in columns 31 and 32 use the currency format like the other
            // money columns.
            mExcelView.setCellValue(mRow, mCol++, "Total");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Nett Revenue");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            // The Username header in column 33 is labelled only for reservations. Cash-sale rows
            // still write their username into this column.
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Username" : "");

            // Optional headers start at column 34 in the same flag order as getExtraFiledsSQLStr
            // and the row loop, so a flag added in one place must be added in all three.
            if (pDataType == dataType.Reservations)
            {
                if (pReservationByStruct.Nationality) { mExcelView.setColFormat(mCol, "@"); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 15); mExcelView.setCellValue(mRow, mCol++, "Nationality"); }
                if (pReservationByStruct.BusSource) { mExcelView.setColFormat(mCol, "@"); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 15); mExcelView.setCellValue(mRow, mCol++, "Business Source"); }
                if (pReservationByStruct.Province) { mExcelView.setColFormat(mCol, "@"); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 15); mExcelView.setCellValue(mRow, mCol++, "Province / State"); }
                if (pReservationByStruct.CarReg) { mExcelView.setColFormat(mCol, "@"); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 11); mExcelView.setCellValue(mRow, mCol++, "Car Registration"); }
                if (pReservationByStruct.BookedBy) { mExcelView.setColFormat(mCol, "@"); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 15); mExcelView.setCellValue(mRow, mCol++, "Booked By"); }
                if (pReservationByStruct.PayResp) { mExcelView.setColFormat(mCol, "@"); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 15); mExcelView.setCellValue(mRow, mCol++, "Payment Resp."); }
                // These two labels are the venue's own ReservationText settings, trimmed, so the
                // header text depends on the active venue.
                if (pReservationByStruct.ResText1) { mExcelView.setColFormat(mCol, "@"); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 15); mExcelView.setCellValue(mRow, mCol++, SdlCache.ActiveVenue.ReservationText1.Trim()); }
                if (pReservationByStruct.ResText2) { mExcelView.setColFormat(mCol, "@"); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 15); mExcelView.setCellValue(mRow, mCol++, SdlCache.ActiveVenue.ReservationText2.Trim()); }
                if (pReservationByStruct.ResType) { mExcelView.setColFormat(mCol, "@"); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 15); mExcelView.setCellValue(mRow, mCol++, "Reser. Type"); }
                if (pReservationByStruct.ResStatus) { mExcelView.setColFormat(mCol, "@"); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 15); mExcelView.setCellValue(mRow, mCol++, "Reser. Status"); }
                if (pReservationByStruct.Remarks) { mExcelView.setColFormat(mCol, "@"); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 30); mExcelView.setCellValue(mRow, mCol++, "Remarks"); }
                // Discount gets the currency format and right alignment, like the fixed money
                // columns.
                if (pReservationByStruct.Discount) { mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat()); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right); mExcelView.setColWidth(mCol, 15); mExcelView.setCellValue(mRow, mCol++, "Discount"); }
                // ETA and ETD columns are formatted as text and given width 8.
                if (pReservationByStruct.Eta) { mExcelView.setColFormatText(mCol); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 8); mExcelView.setCellValue(mRow, mCol++, "ETA"); }
                if (pReservationByStruct.Etd) { mExcelView.setColFormatText(mCol); mExcelView.setColFontSize(mCol, 8); mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left); mExcelView.setColWidth(mCol, 8); mExcelView.setCellValue(mRow, mCol++, "ETD"); }
            }

            // The header leaves mCol at 1 and mRow at the first data row.
            mCol = 1;
            mRow++;
        }
        /// <summary>
        /// 17 is the guest-email column, where the total row places its "Total" label. Changing the
        /// column layout moves this position.
        /// </summary>
        private int getTotalIndex()
        {
            int index = 17;

            return index;
        }
        /// <summary>
        /// Selects which of the three disjoint transaction groups a call prints. The same value
        /// drives the SQL filters, the header labels and the row branch.
        /// </summary>
        private enum dataType { Reservations, Accounts, CasualSale };
    }
}
