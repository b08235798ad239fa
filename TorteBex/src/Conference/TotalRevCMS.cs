/*
 * Builds a spreadsheet of revenue for conference reservations over a date range and returns it as
 * a ReportModel. TotalRevCMSReport stores the mode and dates, creates the sheet and hands off to
 * one of two row writers. Each writer builds one SELECT DISTINCT over transactions whose columns
 * are correlated subqueries summing amounts per reservation. It then runs the query with whole-day
 * date parameters and writes cells row by row using a positional column index. Each writer calls
 * its header writer when the first row arrives and writes a bold totals row after the loop. The
 * query, the row reader and the header writer of a layout must agree column for column, including
 * the optional trailing fields chosen by ReservationByStruct, and all of them share the sheet, the
 * row and column cursors and the date fields on the instance.
 */
using ClosedXML.Excel;
using DatabaseHandlers.DatabaseInterface;
using Infrastructure.Common.Models;
using Infrastructure.Common.Models.GarletorReportModels;
using Infrastructure.Common.Services;
using Infrastructure.Common.Services.GarletorServices;
using Infrastructure.Common.Structs;
using BelraBex;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

namespace TorteBex.Conference
{
    /// <summary>
    /// Builds the conference revenue spreadsheet. The public entry point sets the display mode and
    /// the date range, then fills one sheet through either the standard or the alternate row
    /// writer. The m-prefixed totals are running sums across every call to a row writer on this
    /// instance. Use a new instance for each report.
    /// </summary>
    public class TotalRevCMS
    {
        /// <summary>
        /// Instance-wide sums, fed only from a writer's totals block, which runs only when that
        /// writer read at least one row. The two writers touch different subsets: the standard
        /// writer never changes mTotalNonTaxCharges, mTotalTax or mTotalRevenue, and the alternate
        /// writer never changes mTotalPayments, mTotalLevies, mTotalCommissions, mTotalBeds,
        /// mTotalRooms or mTotalChildren.
        /// </summary>
        decimal mTotalPackage = 0;
        decimal mTotalPackageExtras = 0;
        decimal mTotalAccom = 0;
        decimal mTotalConf = 0;
        decimal mTotalNonTaxCharges = 0;
        decimal mTotalCharges = 0;
        decimal mTotalRevenue = 0;
        decimal mTotalPayments = 0;
        decimal mTotalTax = 0;
        decimal mTotalExpenses = 0;
        decimal mTotalRefund = 0;
        decimal mTotalLevies = 0;
        decimal mTotalCommissions = 0;
        decimal mTotalBeds = 0;
        decimal mTotalRooms = 0;
        /// <summary>
        /// In the alternate layout the adults and children are already combined per row, so this
        /// sum then holds the full head count, while the standard writer adds only adults here and
        /// puts children in mTotalChildren.
        /// </summary>
        int mTotalAdults = 0;
        int mTotalChildren = 0;

        /// <summary>
        /// The sheet every writer draws into. It stays null until TotalRevCMSReport creates it, so
        /// neither row writer nor header writer may be called before that assignment.
        /// </summary>
        ClosedXML mExcelView = null;
        /// <summary>
        /// One-based sheet row of the next write. The first data row advances it once before the
        /// header is written, each detail row advances it, and the totals row is written at its
        /// current value and then advances it.
        /// </summary>
        int mRow = 0;
        /// <summary>
        /// Column cursor for header and detail rows. Both reset it to 1 at the start of a row,
        /// while the totals rows use the local index variable as their cursor instead.
        /// </summary>
        int mCol = 0;

        private DateTime mStartDate;
        private DateTime mEndDate;
        /// <summary>
        /// Besides choosing the writer, this flag adds the Date Created, Bed Nights and Room Nights
        /// header columns in printReportHeader, picks the totals start column in
        /// printTransactionListData and adds the per-transaction clause in getTranSQL.
        /// </summary>
        private bool mIsAltDisplay = false;

        /// <summary>
        /// Selects which transaction scope the shared SQL fragments and column layout use. This
        /// class only passes Reservations, but every builder still branches on all three values.
        /// </summary>
        enum dataType { Reservations = 0, Accounts = 1, CasualSale = 2 };

        /// <summary>
        /// pStartDate and pEndDate are widened to whole days before the query runs.
        /// pReservationByStruct drives both the status filter and the optional trailing columns.
        /// </summary>
        public async Task<ReportModel> TotalRevCMSReport(DateTime pStartDate, DateTime pEndDate, bool pIsAltDisplay, ReservationByStruct pReservationByStruct)
        {
            // This must be assigned before either row writer runs. getTranSQL reads it for
            // CasualSale, and the header and totals layout branch on it.
            mIsAltDisplay = pIsAltDisplay;
            mStartDate = pStartDate;
            mEndDate = pEndDate;
            // The three notes go unchanged into ConvertFromExcel as the report description,
            // whichever layout is chosen.
            var description = new List<string>();
            description.Add("This report selects all transactions where the effective date of the transaction falls within the period selected.");
            description.Add("Both dates inclusive.");
            description.Add("For payments bank date is used in the selection.");
            // The sheet is created fresh on each call, so rows never accumulate from an earlier
            // run. mRow and mCol restart at 1 for the same reason.
            mExcelView = new ClosedXML("Functions by Status");
            mRow = 1;
            mCol = 1;
            // Assigned in the branch below, so the title always names the layout that was actually
            // written.
            String header;


            if (!pIsAltDisplay)
            {
                // Both calls pass an empty group name, so no caption row is written. mRow starts
                // at 1 and the first data row moves it to 2 before the header is written, so the
                // header sits on sheet row 2, data starts at row 3 and row 1 stays empty.
                header = "Total Revenue for a Selected Period - CMS";
                // Only transactions on conference bookings are kept, through the
                // Conf_ReservationID filter. Rows are ordered by arrival date, and that column is
                // also appended to the SELECT list.
                await printTransactionListData(pReservationByStruct, " AND SdReservations.Conf_ReservationID IS NOT NULL", "SdReservations.DateArrival", "", dataType.Reservations);



            }
            else
            {
                // The alternate call takes the same filter, order column and scope as the standard
                // one. The difference lies in the writer chosen and in mIsAltDisplay, which
                // getTranSQL and the header writers also read.
                header = "Total Revenue for a Selected Period - CMS Alternate Display";
                await printTransactionListDataCustom(pReservationByStruct, " AND SdReservations.Conf_ReservationID IS NOT NULL", "SdReservations.DateArrival", "", dataType.Reservations);

            }

            // header and description become the report title and notes. The dates passed on are
            // the caller's originals, not the widened ones.
            return TorteBex.ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
        }

        /// <summary>
        /// Writes one spreadsheet row per distinct reservation, and a bold totals row when at least
        /// one row was written. Column reads use a running index, so the order of the SELECT
        /// expressions built here must match the order of the D[index++] reads below exactly.
        /// Adding, removing or reordering one subquery shifts every later column.
        /// </summary>
        private async Task printTransactionListData(ReservationByStruct pReservationByStruct, string pFilterSQL, string pOrderBy, string pGroupName, dataType pDataType)
        {
            // Per-row values reused across loop iterations and overwritten from each DataRow
            // before they are written, so nothing carries over from the previous reservation.
            String confName = "";
            String name = "";

            // Overwritten by each row's arrival and departure columns before being written, so the
            // current date set here never reaches the sheet.
            var lFrom = Infrastructure.Common.Utilities.Methods.GetCurrentDate().Date;
            var lUntil = Infrastructure.Common.Utilities.Methods.GetCurrentDate().Date;

            var adults = 0;
            var children = 0;
            int totAdults = 0;
            int totChildren = 0;
            // Overwritten by column 0 of each row and written under the Folio column.
            int resID = -1;
            // Positional cursor into the current DataRow, reset to 0 for each row. After the loop
            // the same variable is reused as the column cursor for the totals row.
            int index = 0;
            decimal totBeds = 0;
            decimal totRooms = 0;
            // Set on the first row read. It gates both the one-time header and the totals block,
            // so an empty result leaves the sheet with no rows written.
            var headerAdded = false;

            // Per-row amounts. Each has a tot-prefixed partner that sums it across the rows of
            // this call and feeds the totals row and the instance sums.
            decimal package = 0;
            decimal packageExtras = 0;
            decimal accom = 0;
            decimal conf = 0;
            decimal charges = 0;
            decimal payments = 0;
            decimal expenses = 0;
            decimal refund = 0;
            decimal levies = 0;
            decimal commissions = 0;
            decimal totPackage = 0;
            decimal totPackageExtras = 0;
            decimal totAccom = 0;
            decimal totConf = 0;
            decimal totCharges = 0;
            decimal totPayments = 0;
            decimal totExpenses = 0;
            decimal totRefund = 0;
            decimal totLevies = 0;
            decimal totCommissions = 0;

            // Built in select-list order: leading reservation columns, package columns, the shared
            // amount subqueries, Username, optional fields, order column, then FROM, WHERE,
            // status, caller filter and ORDER BY.
            var sql = "";
            // The returned fragment ties every correlated subquery to the outer row
            // SdTransactions_1, by reservation, account or transaction depending on pDataType.
            // Without it each SUM would total the whole venue.
            var tranSQL = this.getTranSQL(pDataType);

            // Contact and account tables are resolved at run time through GetSharedTableName, and
            // the resolved names are spliced into every contact and account lookup in both
            // queries.
            var contactTableName = BelraBex.GarletorCache.GetSharedTableName("SdContacts");
            var accTableName = BelraBex.GarletorCache.GetSharedTableName("SdAccounts");

            // The Accounts list begins with the account id, the account name and three TOP 1
            // contact lookups. CasualSale begins with only the reservation id. Neither adds the
            // package columns, which are built only for Reservations.
            if (pDataType == dataType.Accounts)
                sql = "SELECT DISTINCT(SdTransactions_1.AccountID), (SELECT " + accTableName + ".Name FROM " +
                    accTableName + " WITH (NOLOCK) WHERE " + accTableName + ".AccountID = SdTransactions_1.AccountID), (SELECT TOP 1 " + accTableName + ".TelNumberWork FROM " +
                    accTableName + " WITH (NOLOCK) WHERE " + accTableName + ".AccountID = SdTransactions_1.AccountID), (SELECT TOP 1 " + contactTableName + ".TelNumberCell FROM " + contactTableName + " WITH (NOLOCK) WHERE " + contactTableName + ".AccountID = SdTransactions_1.AccountID), (SELECT TOP 1 " + contactTableName + ".EmailAddress FROM " + contactTableName + " WITH (NOLOCK) WHERE " + contactTableName + ".AccountID = SdTransactions_1.AccountID),";
            else if (pDataType == dataType.CasualSale)
                sql = " SELECT DISTINCT(SdTransactions_1.ReservationID),";
            else if (pDataType == dataType.Reservations)
            {
                // SELECT order for Reservations: id, room product list, group name, active,
                // no-show, three account ids, arrival, departure, guest name, work phone, cell,
                // booked-by email, guest email, adults, children, IsConference, rate name. After
                // these come package and package extras, then the shared amount columns.
                sql = "SELECT DISTINCT(SdReservations.ReservationID)" +
                    ",ISNULL(CAST(SdReservations.ProductID AS NVARCHAR), (SELECT DISTINCT CAST(ProductID AS NVARCHAR) + ', ' AS[text()] FROM SdReservations WITH (NOLOCK) WHERE IsConfRoom = " +
                    DatabaseHandlers.DatabaseHandler.SQLBoolean(true) +
                    " AND Conf_ReservationID = SdTransactions_1.ReservationID FOR XML PATH(''))),SdReservations.GroupName,SdReservations.IsActive,SdReservations.NoShow,SdReservations.Other_AccountID,SdReservations.Agent_AccountID,SdReservations.IntTourOperatorID,SdReservations.DateArrival,SdReservations.DateDepart,(SELECT TOP 1 ( " +
                    contactTableName + ".Lastname + ' ' + " + contactTableName + ".Firstname) FROM " + contactTableName + " WITH (NOLOCK) WHERE " +
                    contactTableName + ".ContactID = SdReservations.ContactID),(SELECT TOP 1 " + contactTableName + ".TelNumberWork FROM " + contactTableName + " WITH (NOLOCK) WHERE ((" + contactTableName + ".ContactID = SdReservations.ContactID) AND (SdReservations.Other_AccountID IS NULL)) OR ((" + contactTableName + ".ContactID = SdReservations.Account_ContactID) AND (SdReservations.Other_AccountID IS NOT NULL))),(SELECT TOP 1 " + contactTableName + ".TelNumberCell FROM " + contactTableName + " WITH (NOLOCK) WHERE ((" + contactTableName + ".ContactID = SdReservations.ContactID) AND (SdReservations.Other_AccountID IS NULL)) OR ((" + contactTableName + ".ContactID = SdReservations.Account_ContactID) AND (SdReservations.Other_AccountID IS NOT NULL))),(SELECT TOP 1 " + contactTableName + ".EmailAddress FROM " + contactTableName + " WITH (NOLOCK) WHERE ((" + contactTableName + ".ContactID = SdReservations.ContactID) AND (SdReservations.Other_AccountID IS NULL)) OR ((" + contactTableName + ".ContactID = SdReservations.Account_ContactID) AND (SdReservations.Other_AccountID IS NOT NULL))),(SELECT TOP 1 " + contactTableName + ".EmailAddress FROM " + contactTableName + " WITH (NOLOCK) WHERE (" + contactTableName + ".ContactID = SdReservations.ContactID)),(CASE WHEN SdReservations.ChargeMaster = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " AND SdReservations.Group_ReservationID IS NOT NULL THEN (SELECT SUM(S1.Adults) FROM SdReservations S1 WITH (NOLOCK) WHERE S1.Group_ReservationID = SdReservations.Group_ReservationID AND S1.IsActive = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + ") ELSE SdReservations.Adults END),(CASE WHEN SdReservations.ChargeMaster = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " AND SdReservations.Group_ReservationID IS NOT NULL THEN (SELECT SUM(S1.Child1 + S1.Child2 + S1.Child3) FROM SdReservations S1 WITH (NOLOCK) WHERE S1.Group_ReservationID = SdReservations.Group_ReservationID AND S1.IsActive = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + ") ELSE (SdReservations.Child1 + SdReservations.Child2 + SdReservations.Child3) END),SdReservations.IsConference,(SELECT GarletorRateNames.Name FROM GarletorRateNames WITH (NOLOCK) WHERE GarletorRateNames.RateNameID = SdReservations.RateNameID AND SdReservations.RateNameID IS NOT NULL),";

                // Package amounts are transactions that carry a Package_RateNameID, excluding
                // cancelled ones, within the widened date range for the active venue.
                sql +=
                " (SELECT SUM(SdTransactions.Amount) " +
                " FROM SdTransactions AS SdTransactions WITH (NOLOCK) " +
                "INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID AND SdTransactions.Package_RateNameID IS NOT NULL AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ProductID IS NOT NULL" + tranSQL + " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart),";

                // Package extras use the same filter as the package total, minus accommodation and
                // conference product types.
                sql +=
                " (SELECT SUM(SdTransactions.Amount) " +
                " FROM SdTransactions AS SdTransactions WITH (NOLOCK) " +
                "INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID AND SdTransactions.Package_RateNameID IS NOT NULL AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ProductID IS NOT NULL" + tranSQL + " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND (GarletorProductTypes.ProductTypeType<>" +
                (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Accom + " AND GarletorProductTypes.ProductTypeType<>" +
                (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Conf + ")),";
            }
            else
                sql = "";

            // Accommodation and conference charges include both package and non-package
            // transactions, because there is no Package_RateNameID test here.
            sql += " (SELECT SUM(SdTransactions.Amount) " +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK) " +
            "INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ProductID IS NOT NULL" + tranSQL + " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND GarletorProductTypes.ProductTypeType=" + (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Accom + ") AS 'Accom',";

            // Conference product lines, packaged or not, filtered like Accom but on the Conf
            // product type. Because the type test differs, a line is counted in at most one of the
            // two columns. The alias has no trailing comma, since the next fragment supplies its
            // own.
            sql +=
            " (SELECT SUM(SdTransactions.Amount) " +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK) " +
            "INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ProductID IS NOT NULL" + tranSQL + " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND GarletorProductTypes.ProductTypeType=" + (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Conf + ") AS 'Conf'";

            // "Other" takes only non-package lines, which carry a null Package_RateNameID, that
            // are neither accommodation nor conference. This keeps it from overlapping the package
            // extras column.
            sql += " ," +
            "(SELECT SUM(SdTransactions.Amount) " +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK) " +
            "INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID" +
            (pDataType == dataType.CasualSale ? " INNER JOIN SdUsers WITH (NOLOCK) ON SdTransactions.UserID = SdUsers.UserID AND SdTransactions.UserID = SdTransactions_1.UserID" : "") +
            " AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.Package_RateNameID IS NULL AND SdTransactions.ProductID IS NOT NULL" +
            tranSQL + " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND (GarletorProductTypes.ProductTypeType<>" +
            (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Accom + " AND GarletorProductTypes.ProductTypeType<>" +
            (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Conf + ")) AS 'Other',";


            // Payments exclude payment types flagged ShowRefund, so those types appear only under
            // Refunds.
            sql +=
            " (SELECT SUM(SdTransactions.Amount)" +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
            (pDataType == dataType.CasualSale ? " INNER JOIN SdUsers WITH (NOLOCK) ON SdTransactions.UserID = SdUsers.UserID" : "") +
            " WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.PaymentTypeID IS NOT NULL AND SdTransactions.PaymentTypeID IN (SELECT P.PaymentTypeID FROM GarletorPaymentTypes P WITH (NOLOCK) WHERE P.ShowRefund=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + ")" +
            tranSQL + (pDataType == dataType.CasualSale ? " AND SdTransactions.UserID = SdTransactions_1.UserID" : "") + " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID +
            " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart) AS 'Payments' ";

            // Expenses leave out the Commissions expense type, which gets its own column further
            // down.
            sql +=
            ", (SELECT SUM(SdTransactions.Amount)" +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK) WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ExpenseTypeID IS NOT NULL AND SdTransactions.ExpenseTypeID <> " +
            (int)Infrastructure.Common.Models.GarletorReportModels.ExpenseType.Commissions +
            tranSQL +
            (pDataType == dataType.CasualSale ? " AND SdTransactions.UserID = SdTransactions_1.UserID" : "") +
            " AND SdTransactions.VenueID = " +
            BelraBex.GarletorCache.ActiveVenue.VenueID +
            " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart) AS 'Expenses',";

            // Refunds cover four fixed payment types plus any type flagged ShowRefund.
            sql +=
            " (SELECT SUM(SdTransactions.Amount)" +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK) WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.PaymentTypeID IS NOT NULL AND (SdTransactions.PaymentTypeID = " +
            (int)Infrastructure.Common.Models.GarletorReportModels.PaymentType.CreditVoucherCreditAccount +
            " OR SdTransactions.PaymentTypeID = " +
            (int)Infrastructure.Common.Models.GarletorReportModels.PaymentType.CreditVoucherVoucherSale +
            " OR SdTransactions.PaymentTypeID = " +
            (int)Infrastructure.Common.Models.GarletorReportModels.PaymentType.CashRefund +
            " OR SdTransactions.PaymentTypeID = " +
            (int)Infrastructure.Common.Models.GarletorReportModels.PaymentType.ExchangeRefund +
            " OR SdTransactions.PaymentTypeID IN (SELECT P.PaymentTypeID FROM GarletorPaymentTypes P WITH (NOLOCK) WHERE P.ShowRefund=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + "))" +
            tranSQL +
            (pDataType == dataType.CasualSale ? " AND SdTransactions.UserID = SdTransactions_1.UserID" : "") +
            " AND SdTransactions.VenueID = " +
            BelraBex.GarletorCache.ActiveVenue.VenueID +
            " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart) AS 'Refunds',";

            // Levies are uncancelled lines with a LevyID. There is no product join or product-type
            // test, so this column does not depend on how the product columns classify a line.
            sql += " (SELECT SUM(SdTransactions.Amount)" +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK) WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.LevyID IS NOT NULL" +
            tranSQL +
            (pDataType == dataType.CasualSale ? " AND SdTransactions.UserID = SdTransactions_1.UserID" : "") +
            " AND SdTransactions.VenueID = " +
            BelraBex.GarletorCache.ActiveVenue.VenueID +
            " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart) AS 'Levies',";

            // Only the Commissions expense type, the exact complement of the Expenses column's
            // ExpenseTypeID test. Each uncancelled expense line in range therefore lands in
            // exactly one of the two columns. No trailing comma, because the Username fragment
            // that follows starts with its own.
            sql +=
            " (SELECT SUM(SdTransactions.Amount)" +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK) WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ExpenseTypeID IS NOT NULL AND SdTransactions.ExpenseTypeID=" +
            (int)Infrastructure.Common.Models.GarletorReportModels.ExpenseType.Commissions +
            tranSQL +
            (pDataType == dataType.CasualSale ? " AND SdTransactions.UserID = SdTransactions_1.UserID" : "") +
            " AND SdTransactions.VenueID = " +
            BelraBex.GarletorCache.ActiveVenue.VenueID +
            " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart) AS 'Comms'";





            // Username comes right after Comms and before the optional extra fields. Both readers
            // rely on that position.
            if (pDataType == dataType.Reservations)
                sql += ",(SELECT Username FROM SdUsers WITH (NOLOCK) WHERE SdUsers.UserID = SdReservations.UserID)" + getExtraFiledsSQLStr(pReservationByStruct);
            else if (pDataType != dataType.Accounts)
                sql += ",(SELECT Username FROM SdUsers WITH (NOLOCK) WHERE SdUsers.UserID = SdTransactions_1.UserID)";


            // The ORDER BY column is added to the select list because SELECT DISTINCT requires
            // ORDER BY items to appear in it. It is never read back.
            if (pOrderBy != "")
                sql += ", " + pOrderBy;

            // SdTransactions_1 is the outer row every correlated subquery refers to. DISTINCT
            // applies to the whole select list, and every column is tied to the reservation, so a
            // reservation's many transaction rows collapse into one result row.
            sql += " FROM SdTransactions AS SdTransactions_1 WITH (NOLOCK)";

            // The inner join drops any transaction whose reservation no longer exists, and it
            // makes the SdReservations columns in the select list available.
            if (pDataType == dataType.Reservations)
                sql += " INNER JOIN SdReservations WITH (NOLOCK) ON SdTransactions_1.ReservationID=SdReservations.ReservationID";

            // This condition becomes part of the join's ON clause, so only reservations flagged
            // IsConference join and produce rows.
            sql += " AND SdReservations.IsConference=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true);
            // The outer rows are limited to uncancelled transactions of the active venue. The
            // subqueries repeat the same venue test on the lines they sum.
            sql += " WHERE SdTransactions_1.Cancel_TransactionID IS NULL AND SdTransactions_1.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID;
            // These null tests on the outer row match the scope that getTranSQL applies to the
            // summed lines, so outer rows and subquery lines cover the same kind of transaction.
            if (pDataType == dataType.Reservations)
                sql += " AND SdTransactions_1.ReservationID IS NOT NULL";
            else if (pDataType == dataType.CasualSale)
                sql += " AND SdTransactions_1.ReservationID IS NULL AND SdTransactions_1.AccountID IS NULL";
            else if (pDataType == dataType.Accounts)
                sql += " AND SdTransactions_1.ReservationID IS NULL AND SdTransactions_1.AccountID IS NOT NULL";

            // Both branches apply the same date window, so the net effect is the window alone,
            // whether or not PaymentTypeID is set.
            sql +=
            " AND ((SdTransactions_1.PaymentTypeID IS NOT NULL AND SdTransactions_1.DateEffective >= @DateArrival AND SdTransactions_1.DateEffective <= @DateDepart) OR (SdTransactions_1.PaymentTypeID IS NULL AND SdTransactions_1.DateEffective >= @DateArrival AND SdTransactions_1.DateEffective <= @DateDepart))";



            // The status filter is applied only in the standard layout from this method. The
            // custom method applies it unconditionally.
            if (!mIsAltDisplay)
            {
                sql += getStatusWhereString(pReservationByStruct);
            }

            // The caller's filter is appended verbatim after the status clauses, so it must begin
            // with its own AND.
            sql += pFilterSQL;

            // The same column that was appended to the select list is used here, which satisfies
            // SELECT DISTINCT's rule for ORDER BY items.
            if (pOrderBy != "")
                sql += " ORDER BY " + pOrderBy;

            // Widens the range to whole days. For an end date of the 10th at 14:00, mEndDate
            // becomes the 10th at 23:59:59, so every transaction on the last day falls inside the
            // range. This rewrites the fields, so running it again keeps them unchanged.
            mStartDate = mStartDate.Date;
            this.mEndDate = mEndDate.Date.AddDays(1).AddSeconds(-1);
            // Every @DateArrival and @DateDepart, in the outer WHERE and in each subquery, binds
            // to these two values. Despite the names, the sums therefore cover the report period,
            // not the reservation's stay.
            List<DBParam> dbParamList = new List<DBParam>();
            DBParam dbParam = new DBParam();

            dbParam.Name = "@DateArrival";
            dbParam.DBType = DbType.DateTime;
            dbParam.Value = mStartDate;
            dbParamList.Add(dbParam);

            dbParam = new DBParam();
            dbParam.Name = "@DateDepart";
            dbParam.DBType = DbType.DateTime;
            dbParam.Value = mEndDate;
            dbParamList.Add(dbParam);


            // Dates go in as parameters. The other values in the SQL are concatenated, so they
            // come from enums, cached venue data, or caller-supplied SQL.
            DataTable table = HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(sql, dbParamList));

            // Each DataRow is one reservation. Columns are read by position through index and
            // never by name, so the query's aliases play no part in reading.
            foreach (DataRow D in table.Rows)
            {
                // Both cursors restart for every row: mCol for the sheet and index for the
                // DataRow.
                mCol = 1;
                index = 0;

                // The header is written lazily on the first data row. An empty result therefore
                // produces neither a header nor a totals row.
                if (!headerAdded)
                {
                    mRow++;
                    headerAdded = true;
                    printReportHeader(pGroupName, pDataType, pReservationByStruct);
                }



                // Wrap text is set on each detail row, so the joined product lists and long names
                // wrap inside their cells.
                mExcelView.setRowWrapText(mRow);

                // Column 0 is the reservation id. It is held in resID and written later under
                // Folio, after the product and name columns.
                resID = D[index++].SQLObjectGetId();

                // Stays empty when the product column is null or blank, which makes all three
                // product cells show "n/a".
                string[] productIDs = new string[0];
                // The FOR XML list arrives as "12, 15, " or, when the reservation has its own
                // ProductID, as a single id. After trimming, the trailing comma is stripped so
                // Split does not produce an empty last item that Convert.ToInt32 would reject.
                // Items keep a leading space, which Convert.ToInt32 accepts.
                String s = D[index++].SQLObjectGetString().Trim();

                if (!String.IsNullOrEmpty(s))
                {
                    if (s.EndsWith(","))
                        s = s.Substring(0, s.Length - 1);

                    // For the text "12, 15, ", trimming gives "12, 15,", cutting the last
                    // character gives "12, 15", and Split yields "12" and " 15". A single own
                    // ProductID such as "7" gives one item.
                    productIDs = s.Split(',');
                }

                // Group name of the reservation, written under Conf / Group Name.
                confName = D[index++].SQLObjectGetString().Trim();

                var isActive = D[index++].SQLGetObjectBoolean();
                var isNoShow = D[index++].SQLGetObjectBoolean();


                // The other-account and agent-account names are read only to advance index past
                // their columns. Removing these reads would misalign every later column.
                await BelraBex.GarletorAccount.GetName(D[index++].SQLObjectGetId());

                await BelraBex.GarletorAccount.GetName(D[index++].SQLObjectGetId());

                // Only the international tour operator name is shown, in the column headed "Int.
                // Tour Operator". An empty result prints "<Unspecified>".
                name = await BelraBex.GarletorAccount.GetName(D[index++].SQLObjectGetId());

                // Arrival and departure of the reservation itself, not of the report range.
                lFrom = D[index++].SQLObjectGetDateTime();

                lUntil = D[index++].SQLObjectGetDateTime();





                s = "";
                // Room codes are joined with " and ", while descriptions and types are joined with
                // ", ". A booking with no products shows "n/a".
                for (int t = 0; t < productIDs.Length; t++)
                    s += (productIDs.Length == 0 || t == 0 ? "" : " and ") + BelraBex.SdhProduct.GetProductName(Convert.ToInt32(productIDs[t]));
                // Two ids give "first and second" and one id gives its name alone. The loop looks
                // the ids up by number through SdhProduct, so the order follows the id list from
                // the query.
                mExcelView.setCellValue(mRow, mCol++, !String.IsNullOrEmpty(s) ? s : "n/a");

                // Descriptions are looked up again from the same id list, so their order lines up
                // with the room codes in the previous cell.
                s = "";
                for (int t = 0; t < productIDs.Length; t++)
                    s += (productIDs.Length == 0 || t == 0 ? "" : ", ") + BelraBex.SdhProduct.GetProductDescription(Convert.ToInt32(productIDs[t]));
                mExcelView.setCellValue(mRow, mCol++, !String.IsNullOrEmpty(s) ? s : "n/a");

                // Product type names follow the same pattern. With two rooms of the same type the
                // type name appears twice, because nothing removes duplicates.
                s = "";
                for (int t = 0; t < productIDs.Length; t++)
                    s += (productIDs.Length == 0 || t == 0 ? "" : ", ") + BelraBex.SdhProduct.GetProductTypeName(Convert.ToInt32(productIDs[t]));
                mExcelView.setCellValue(mRow, mCol++, !String.IsNullOrEmpty(s) ? s : "n/a");

                // Written under Conf / Group Name and Int. Tour Operator, after the three product
                // columns.
                mExcelView.setCellValue(mRow, mCol++, confName);
                mExcelView.setCellValue(mRow, mCol++, name == "" ? "<Unspecified>" : name);
                // resID is written as a number under Folio, a column the header formats with "0".
                mExcelView.setCellValue(mRow, mCol++, resID);

                // The date columns get a display format, but the values are written as
                // DateTime.ToString() text.
                mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                mExcelView.setCellValue(mRow, mCol++, lFrom.ToString());
                mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                mExcelView.setCellValue(mRow, mCol++, lUntil.ToString());
                // Guest name, built in SQL as Lastname, a space, then Firstname from the
                // reservation's main contact.
                mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                // The phone columns get a text cell format. Their values come from the booking
                // account's contact when Other_AccountID is set, and from the reservation's
                // contact otherwise.
                mExcelView.setCellFormatText(mRow, mCol);
                mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                mExcelView.setCellFormatText(mRow, mCol);
                mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                // Booked-by email follows the same account-or-guest rule as the phones. The next
                // cell is always the reservation contact's own email, shown under Guest Email.
                mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());
                mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                // Adults and children are the group sums when this reservation is the charge
                // master of a group. Otherwise they are the reservation's own counts.
                // Convert.ToInt16 throws above 32767.
                totAdults += (adults = Convert.ToInt16(D[index++].SQLGetDouble()));
                totChildren += (children = Convert.ToInt16(D[index++].SQLGetDouble()));

                // IsConference is read only to keep the index aligned. Convert.ToBoolean throws on
                // DBNull.
                var IsConference = Convert.ToBoolean(D[index++]);

                mExcelView.setCellValue(mRow, mCol++, adults);
                mExcelView.setCellValue(mRow, mCol++, children);
                // Rate name of the reservation, empty when no RateNameID is set. It is written
                // under Rate / Package sold.
                mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                package = D[index++].SQLObjectGetDecimal();
                // The amounts are read in SELECT order: package, extras, accom, conf, other,
                // payments, expenses, refunds, levies, commissions. That order differs from the
                // order in which they are written below, so a change to one list does not carry
                // over to the other.
                packageExtras = D[index++].SQLObjectGetDecimal();
                accom = D[index++].SQLObjectGetDecimal();
                conf = D[index++].SQLObjectGetDecimal();
                charges = D[index++].SQLObjectGetDecimal();
                payments = D[index++].SQLObjectGetDecimal();
                expenses = D[index++].SQLObjectGetDecimal();
                refund = D[index++].SQLObjectGetDecimal();
                levies = D[index++].SQLObjectGetDecimal();
                commissions = D[index++].SQLObjectGetDecimal();

                // Totals for this call are summed from the same values written to the row, so the
                // totals row always equals the column sums of the rows above it.
                totPackage += package;
                totPackageExtras += packageExtras;
                totAccom += accom;
                totConf += conf;
                totCharges += charges;
                totPayments += payments;
                totExpenses += expenses;
                totRefund += refund;
                totLevies += levies;
                totCommissions += commissions;



                // Non-reservation rows skip the package and extras cells but still advance mCol,
                // so the amount columns stay under their headers.
                if (pDataType == dataType.Reservations)
                    mExcelView.setCellValue(mRow, mCol++, package);
                else
                    mCol++;
                // The write order follows the header: package, accom, extras, conference, other,
                // levies, payments, expenses, refunds, commission. That places package in column
                // 17 and commission in column 26 when Date Created is absent.
                mExcelView.setCellValue(mRow, mCol++, accom);
                if (pDataType == dataType.Reservations)
                    mExcelView.setCellValue(mRow, mCol++, packageExtras);
                else
                    mCol++;
                mExcelView.setCellValue(mRow, mCol++, conf);
                // charges is the Other subquery, shown under Other Charges.
                mExcelView.setCellValue(mRow, mCol++, charges);
                mExcelView.setCellValue(mRow, mCol++, levies);
                mExcelView.setCellValue(mRow, mCol++, payments);
                mExcelView.setCellValue(mRow, mCol++, expenses);
                mExcelView.setCellValue(mRow, mCol++, refund);
                mExcelView.setCellValue(mRow, mCol++, commissions);


                // "Total" adds every amount column. "Nett Revenue" drops payments and refunds. For
                // example, accom 1000, conf 500, other 200, levies 50, payments -1500 and refunds
                // 100 give a Total of 350 and a Nett Revenue of 1750.
                mExcelView.setCellValue(mRow, mCol++, (accom + conf + charges + payments + expenses + levies + commissions + packageExtras + refund));
                mExcelView.setCellValue(mRow, mCol++, (accom + conf + charges + commissions + packageExtras + levies + expenses));

                // index advances even when the Username cell is skipped. For Accounts no Username
                // column is selected, so the extra fields would then start one column early. This
                // method is only called with Reservations.
                if (pDataType != dataType.Accounts)
                    mExcelView.setCellValue(mRow, mCol++, D[index].SQLObjectGetString().Trim());
                index++;



                // These checks must follow the same flag order as getExtraFiledsSQLStr and
                // printReportHeader. Each enabled flag consumes exactly one selected column and
                // one sheet column.
                if (pDataType == dataType.Reservations)
                {
                    if (pReservationByStruct.Nationality)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.BusSource)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.Province)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.CarReg)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.BookedBy)
                    {
                        // A null or empty booking account shows "< Guest >", meaning no
                        // Other_AccountID is set.
                        mExcelView.setCellValue(mRow, mCol++, D[index] == null ? "< Guest >" : (String.IsNullOrEmpty(D[index].SQLObjectGetString()) ? "< Guest >" : D[index].SQLObjectGetString().Trim()));
                        index++;
                    }


                    if (pReservationByStruct.PayResp)
                    {
                        mExcelView.setCellValue(mRow, mCol++, D[index] == null ? "< Guest >" : (String.IsNullOrEmpty(D[index].SQLObjectGetString()) ? "< Guest >" : D[index].SQLObjectGetString().Trim()));
                        index++;
                    }

                    if (pReservationByStruct.ResText1)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.ResText2)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.ResType)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.ResStatus)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.Remarks)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    // Discount is a summed amount read through the string getter, so the cell is
                    // given the value as text.
                    if (pReservationByStruct.Discount)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    // ETA and ETD come from the CASE columns of getExtraFiledsSQLStr and are
                    // written as trimmed text into columns the header formats as text.
                    if (pReservationByStruct.Eta)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.Etd)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());
                }


                // After the last row, mRow is the row just below the last detail row, which is
                // where the totals block writes.
                mRow++;

                productIDs = null;

            }

            if (headerAdded)
            {

                // Per-call totals are added into the instance totals so that several sections on
                // one instance could be summed. Beds and rooms are never incremented here and stay
                // 0.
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

                // The totals row is made bold before its cells are written.
                mExcelView.setRowFontBold(mRow);

                if (mIsAltDisplay)
                {
                    // Sets the column where "Total" lands. In the standard layout, column 13 is
                    // Guest Email, so the adult and child totals fall under the Adult and Child
                    // headers at 14 and 15. In the alternate layout, column 7 is Status. These
                    // numbers must change if header columns are added before them.
                    index = 7;
                }
                else
                    index = 13;

                // With the standard cursor at 13, the label sits in the Guest Email column, just
                // left of the Adult total.
                mExcelView.setCellValue(mRow, index++, "Total");

                if (pDataType == dataType.Reservations)
                {
                    // The head-count totals are written as strings formatted with "0", while the
                    // amount totals below are written as decimals.
                    mExcelView.setCellValue(mRow, index++, (totAdults).ToString("0"));
                    mExcelView.setCellValue(mRow, index++, totChildren.ToString("0"));
                    // Skips the "Rate / Package sold" column.
                    index++;
                }
                else
                {
                    // Three skips, the same count as the two head counts plus the skipped rate
                    // column for Reservations, so the amount totals start in the same column in
                    // every scope.
                    index++;
                    index++;
                    index++;
                }




                // In the standard layout this is column 17 under Package Total, and the totals run
                // through to Nett Revenue in column 28.
                if (pDataType == dataType.Reservations)
                    mExcelView.setCellValue(mRow, index++, totPackage);
                else
                    mExcelView.setCellValue(mRow, index++, "");

                mExcelView.setCellValue(mRow, index++, totAccom);

                // For non-reservation types this blank fills the package extras position, so the
                // later totals line up with the detail columns.
                if (pDataType == dataType.Accounts || pDataType == dataType.CasualSale)
                    mExcelView.setCellValue(mRow, index++, "");

                if (pDataType == dataType.Reservations)
                    mExcelView.setCellValue(mRow, index++, totPackageExtras);

                // The remaining totals follow the header order from Conference Room Charges to
                // Commission, matching the write order of the detail cells.
                mExcelView.setCellValue(mRow, index++, totConf);
                mExcelView.setCellValue(mRow, index++, totCharges);
                mExcelView.setCellValue(mRow, index++, totLevies);
                mExcelView.setCellValue(mRow, index++, totPayments);
                mExcelView.setCellValue(mRow, index++, totExpenses);
                mExcelView.setCellValue(mRow, index++, totRefund);
                mExcelView.setCellValue(mRow, index++, totCommissions);
                // Uses the same Total and Nett Revenue formulas as the detail rows, so the totals
                // row equals the column sums.
                mExcelView.setCellValue(mRow, index++, (totAccom + totConf + totCharges + totPayments + totExpenses + totLevies + totCommissions + totPackageExtras + totRefund));
                mExcelView.setCellValue(mRow, index++, (totAccom + totConf + totCharges + totCommissions + totPackageExtras + totLevies + totExpenses));
                // Leaves mRow below the totals row, so a later section written on this instance
                // would start after it.
                mRow++;
            }
        }






        /// <summary>
        /// Returns the correlation clause added to every amount subquery. In alternate display
        /// mode, CasualSale is matched per transaction rather than per reservation, so each outer
        /// transaction row gets only its own amounts.
        /// </summary>
        string getTranSQL(dataType pDataType)
        {
            string tranSQL = "";

            // For Reservations, each subquery sums only lines that belong to the outer row's
            // reservation, the same reservation the DISTINCT row represents.
            if (pDataType == dataType.Reservations)
                tranSQL = " AND SdTransactions.ReservationID IS NOT NULL AND SdTransactions.ReservationID=SdTransactions_1.ReservationID";
            else if (pDataType == dataType.CasualSale)
            {
                // Casual sales carry neither a reservation nor an account. In standard mode this
                // is their only test, and the alternate clause below ties them to a single
                // transaction.
                tranSQL = " AND SdTransactions.ReservationID IS NULL AND SdTransactions.AccountID IS NULL";
                if (mIsAltDisplay)
                {
                    tranSQL += " AND SdTransactions.TransactionID=SdTransactions_1.TransactionID";
                }
            }
            else if (pDataType == dataType.Accounts)
                tranSQL = " AND SdTransactions.ReservationID IS NULL AND SdTransactions.AccountID IS NOT NULL AND SdTransactions.AccountID=SdTransactions_1.AccountID";
            // Each of the three scope values gets its own clause, and the string is appended
            // directly after other AND conditions.
            return tranSQL;
        }

        /// <summary>
        /// Builds the optional trailing columns, each with a leading comma. Their order must match
        /// the row readers and both header writers. Every subquery returns at most one value, or
        /// NULL when the lookup key is null.
        /// </summary>
        string getExtraFiledsSQLStr(ReservationByStruct pReservationByStruct)
        {
            // Each flag adds exactly one column. With no flag set, the result is empty and the
            // select list ends at Username.
            String sql = "";
            if (pReservationByStruct.Nationality)
            {
                // Nationality takes the country of the reservation's contact through a nested
                // lookup, so a contact with no CountryID gives NULL and an empty cell.
                sql += " , (SELECT " + BelraBex.GarletorCache.GetSharedTableName("SlCountries") + ".Name FROM " + BelraBex.GarletorCache.GetSharedTableName("SlCountries") + " WITH (NOLOCK) WHERE " +
                    BelraBex.GarletorCache.GetSharedTableName("SlCountries") + ".CountryID = (SELECT " + BelraBex.GarletorCache.GetSharedTableName("SdContacts") + ".CountryID FROM " + BelraBex.GarletorCache.GetSharedTableName("SdContacts") +
                    " WITH (NOLOCK) WHERE " + BelraBex.GarletorCache.GetSharedTableName("SdContacts") + ".ContactID = SdReservations.ContactID and " + BelraBex.GarletorCache.GetSharedTableName("SdContacts") + ".ContactID IS NOT NULL)) ";

            }
            // Business source is the referral name for the reservation's ReferalID.
            if (pReservationByStruct.BusSource)
            {
                sql += " , (SELECT GarletorReferals.Name FROM GarletorReferals WITH (NOLOCK) WHERE GarletorReferals.ReferalID = SdReservations.ReferalID AND SdReservations.ReferalID IS NOT NULL) ";
            }
            if (pReservationByStruct.Province)
            {
                // The length test in the WHERE clause turns an empty province into NULL.
                sql += " , (SELECT C.AddressPostalProv FROM " + BelraBex.GarletorCache.GetSharedTableName("SdContacts") + " C WITH (NOLOCK) WHERE SdReservations.ContactID = C.ContactID AND LEN(C.AddressPostalProv) > 0 AND C.AddressPostalProv IS NOT NULL)";
            }
            // Car registration is the first registration field of the reservation's contact.
            if (pReservationByStruct.CarReg)
            {
                sql += " ,(Select CarRegistration1 FROM " + BelraBex.GarletorCache.GetSharedTableName("SdContacts") + " C WITH (NOLOCK) WHERE C.ContactID = SdReservations.ContactID AND SdReservations.ContactID IS NOT NULL) ";
            }
            // Booked By names the Other_AccountID account, the same id that decides which contact
            // supplies the phone and booked-by email columns.
            if (pReservationByStruct.BookedBy)
            {
                sql += " ,(SELECT " + BelraBex.GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + BelraBex.GarletorCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) WHERE " +
                    BelraBex.GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdReservations.Other_AccountID) ";
            }
            // Payment Resp. names the Agent_AccountID account. A reservation with no agent yields
            // NULL, which the row writers show as "< Guest >".
            if (pReservationByStruct.PayResp)
            {
                sql += " , (SELECT " + BelraBex.GarletorCache.GetSharedTableName("SdAccounts") + ".Name FROM " + BelraBex.GarletorCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) WHERE " +
                    BelraBex.GarletorCache.GetSharedTableName("SdAccounts") + ".AccountID = SdReservations.Agent_AccountID)";
            }

            // The value is the market category name, while the column title comes from the venue's
            // ReservationText1 setting.
            if (pReservationByStruct.ResText1)
            {
                sql += " ,(SELECT " + BelraBex.GarletorCache.GetSharedTableName("GarletorMarketCategories") + ".Name FROM " + BelraBex.GarletorCache.GetSharedTableName("GarletorMarketCategories") + " WITH (NOLOCK) WHERE " +
                    BelraBex.GarletorCache.GetSharedTableName("GarletorMarketCategories") + ".MarketCategoryID = SdReservations.MarketCategoryID AND SdReservations.MarketCategoryID IS NOT NULL)";
            }

            // UserField1 is selected directly from the reservation, under the title from the
            // venue's ReservationText2.
            if (pReservationByStruct.ResText2)
            {
                sql += " ,SdReservations.UserField1";
            }

            // Reservation type and status are shown by description. This status column is separate
            // from the status filter built in getStatusWhereString.
            if (pReservationByStruct.ResType)
            {
                sql += " , (SELECT GarletorReservationTypes.Description FROM GarletorReservationTypes WITH (NOLOCK) WHERE GarletorReservationTypes.ReservationTypeID = SdReservations.ReservationTypeID AND SdReservations.ReservationTypeID IS NOT NULL) ";
            }

            if (pReservationByStruct.ResStatus)
            {
                sql += " , (SELECT GarletorReservationStatuses.Description FROM GarletorReservationStatuses WITH (NOLOCK) WHERE GarletorReservationStatuses.ReservationStatusID = SdReservations.ReservationStatusID AND SdReservations.ReservationStatusID IS NOT NULL ) ";
            }

            // Remarks come straight from the reservation. The header gives the column a width of
            // 30 for them.
            if (pReservationByStruct.Remarks)
            {
                sql += " , SdReservations.Remarks";
            }

            if (pReservationByStruct.Discount)
            {
                // Discount takes every Discount expense on the reservation, with no date or
                // cancellation filter, so it can include amounts outside the reporting period.
                sql += " , (SELECT SUM (SdTransactions.Amount) FROM SdTransactions WITH (NOLOCK) WHERE SdTransactions.ExpenseTypeID = " + (int)Infrastructure.Common.Models.GarletorReportModels.ExpenseType.Discount + " AND SdTransactions.ReservationID = SdReservations.ReservationID)";
            }

            if (pReservationByStruct.Eta)
            {
                // Shows ETA for 24-hour bookings and StartTime otherwise. The ETD column below
                // follows the same rule.
                sql += " , CASE WHEN Is24Hours=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " THEN ETA ELSE StartTime END";

            }

            if (pReservationByStruct.Etd)
            {
                sql += " , CASE WHEN Is24Hours=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " THEN ETD ELSE EndTime END";
            }

            // The caller appends the result right after the Username column.
            return sql;
        }

        /// <summary>
        /// Each status flag that is off excludes that status. Tentative is a separate boolean
        /// rather than a status id. CheckedOutModified is always excluded, whatever the flags say.
        /// </summary>
        string getStatusWhereString(ReservationByStruct pReservationByStruct)
        {
            // Conditions are only ever added, never removed, so each flag that is off narrows the
            // rows.
            string str = "";

            // For example, with only Confirmed and InHouse set, the result excludes Provisional,
            // tentative bookings, ActiveOut, CheckedOut and CheckedOutModified.
            if (!pReservationByStruct.Provisional)
                str += " AND SdReservations.ReservationStatusID <> " + (int)Infrastructure.Common.Models.GarletorReportModels.ReservationStatusType.Provisional;

            // Tentative is tested through IsTentative, independently of the status id. A tentative
            // Confirmed booking is therefore still dropped when Tentative is off.
            if (!pReservationByStruct.Tentative)
                str += " AND (SdReservations.IsTentative = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + ")";

            if (!pReservationByStruct.Confirmed)
                str += " AND SdReservations.ReservationStatusID <> " + (int)Infrastructure.Common.Models.GarletorReportModels.ReservationStatusType.Confirmed;

            if (!pReservationByStruct.InHouse)
                str += " AND SdReservations.ReservationStatusID <> " + (int)Infrastructure.Common.Models.GarletorReportModels.ReservationStatusType.InHouse;

            if (!pReservationByStruct.ActiveOut)
                str += " AND SdReservations.ReservationStatusID <> " + (int)Infrastructure.Common.Models.GarletorReportModels.ReservationStatusType.ActiveOut;

            if (!pReservationByStruct.CheckedOut)
                str += " AND SdReservations.ReservationStatusID <> " + (int)Infrastructure.Common.Models.GarletorReportModels.ReservationStatusType.CheckedOut;

            str += " AND SdReservations.ReservationStatusID <> " + (int)Infrastructure.Common.Models.GarletorReportModels.ReservationStatusType.CheckedOutModified;

            // Every clause begins with AND, so the string follows directly after the outer WHERE
            // conditions.
            return str;
        }

        /// <summary>
        /// Writes the standard header row and sets each column's format, font, alignment and width.
        /// Column order here defines the layout that both the row writer and the hard-coded totals
        /// offset of 13 assume.
        /// </summary>
        private void printReportHeader(string pGroupName, dataType pDataType, ReservationByStruct pReservationByStruct)
        {

            // An optional group caption takes its own row above the header.
            if (pGroupName.Trim() != "")
            {
                // The caption is written on the current row, and the post-increment moves the
                // header one row lower.
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow++, 1, pGroupName.Trim());
            }

            // The header always starts in column 1, whatever a caption row did to mCol.
            mCol = 1;
            // Marks this row as the column header range for the spreadsheet wrapper.
            mExcelView.addRowToColumnHeadersRange(mRow);
            // Bold, wrap and a height of 24 apply only to the header row.
            mExcelView.setRowFontBold(mRow);
            mExcelView.setRowWrapText(mRow);
            mExcelView.setRowHeight(mRow, 24);

            // Each column gets its format, an 8-point font, alignment and width before its title.
            // "@" is the Excel text format and "0" a whole-number format.
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            // For scopes other than Reservations the title is left empty but the column is still
            // set up and counted, so later column positions stay fixed.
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
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Int. Tour Operator" : "");

            // The Folio column uses "0" because the row writer stores the reservation id as a
            // number.
            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Folio" : "");



            // Date Created is added only in alternate mode. This writer is only called in standard
            // mode, so the column never appears, and the offset of 13 assumes it is absent.
            if (mIsAltDisplay)
            {
                mExcelView.setColFormat(mCol, "dd/MM/yyyy");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 10);
                mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Date Created" : "");
            }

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

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 14);

            // Guest is column 9 when Date Created is absent. The title is the only thing that
            // changes with scope.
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
            // Contact column titles vary by scope, and casual sales get blank titles for the phone
            // and email columns.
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
            // Guest Email ends up in column 13, the column the standard totals row uses for its
            // "Total" label.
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




            // Every amount column uses the sheet's currency format and right alignment.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 20);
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
            // The Total and Nett Revenue columns hold values computed in C#, not spreadsheet
            // formulas.
            mExcelView.setCellValue(mRow, mCol++, "Total");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Nett Revenue");

            // Bed Nights and Room Nights are likewise alternate-mode only, and the same reasoning
            // applies.
            if (mIsAltDisplay)
            {
                mExcelView.setColFormat(mCol, "0");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 10);
                mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Bed Nights" : "");

                mExcelView.setColFormat(mCol, "0");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 10);
                mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Room Nights" : "");
            }



            // Username follows Nett Revenue (column 29 when Date Created is absent) and comes
            // before the optional columns, matching the SELECT order.
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Username" : "");

            // Each enabled flag adds one column. With all fourteen flags on, the optional columns
            // take 30 to 43 in this layout.
            if (pDataType == dataType.Reservations)
            {
                if (pReservationByStruct.Nationality)
                {
                    mExcelView.setColFormat(mCol, "@");
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 15);
                    mExcelView.setCellValue(mRow, mCol++, "Nationality");
                }

                if (pReservationByStruct.BusSource)
                {
                    mExcelView.setColFormat(mCol, "@");
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 15);
                    mExcelView.setCellValue(mRow, mCol++, "Business Source");
                }

                if (pReservationByStruct.Province)
                {
                    mExcelView.setColFormat(mCol, "@");
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 15);
                    mExcelView.setCellValue(mRow, mCol++, "Province / State");
                }

                if (pReservationByStruct.CarReg)
                {
                    mExcelView.setColFormat(mCol, "@");
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 11);
                    mExcelView.setCellValue(mRow, mCol++, "Car Registration");
                }

                if (pReservationByStruct.BookedBy)
                {
                    mExcelView.setColFormat(mCol, "@");
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 15);
                    mExcelView.setCellValue(mRow, mCol++, "Booked By");
                }

                if (pReservationByStruct.PayResp)
                {
                    mExcelView.setColFormat(mCol, "@");
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 15);
                    mExcelView.setCellValue(mRow, mCol++, "Payment Resp.");
                }

                if (pReservationByStruct.ResText1)
                {
                    mExcelView.setColFormat(mCol, "@");
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 15);
                    // The title is the active venue's ReservationText1, so it can differ from
                    // venue to venue.
                    mExcelView.setCellValue(mRow, mCol++, BelraBex.GarletorCache.ActiveVenue.ReservationText1.Trim());
                }

                if (pReservationByStruct.ResText2)
                {
                    mExcelView.setColFormat(mCol, "@");
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 15);
                    mExcelView.setCellValue(mRow, mCol++, BelraBex.GarletorCache.ActiveVenue.ReservationText2.Trim());
                }

                if (pReservationByStruct.ResType)
                {
                    mExcelView.setColFormat(mCol, "@");
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 15);
                    mExcelView.setCellValue(mRow, mCol++, "Reser. Type");
                }

                if (pReservationByStruct.ResStatus)
                {
                    mExcelView.setColFormat(mCol, "@");
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 15);
                    mExcelView.setCellValue(mRow, mCol++, "Reser. Status");
                }

                if (pReservationByStruct.Remarks)
                {
                    mExcelView.setColFormat(mCol, "@");
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 30);
                    mExcelView.setCellValue(mRow, mCol++, "Remarks");
                }

                if (pReservationByStruct.Discount)
                {
                    // The Discount column gets currency formatting and right alignment, like the
                    // other amount columns.
                    mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
                    mExcelView.setColWidth(mCol, 15);
                    mExcelView.setCellValue(mRow, mCol++, "Discount");
                }

                if (pReservationByStruct.Eta)
                {
                    // ETA and ETD columns use the text-format helper rather than a format string.
                    mExcelView.setColFormatText(mCol);
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 8);
                    mExcelView.setCellValue(mRow, mCol++, "ETA");
                }

                if (pReservationByStruct.Etd)
                {
                    mExcelView.setColFormatText(mCol);
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    mExcelView.setColWidth(mCol, 8);
                    mExcelView.setCellValue(mRow, mCol++, "ETD");
                }
            }

            // Leaves mRow on the first data row and resets mCol for the row writer.
            mCol = 1;
            mRow++;
        }
        /// <summary>
        /// Alternate layout: one row per reservation, with charges split into non-taxable and
        /// taxable lines and tax shown separately. As in the standard layout, the SELECT order must
        /// match the D[index++] reads one for one.
        /// </summary>
        private async Task printTransactionListDataCustom(ReservationByStruct pReservationByStruct, string pFilterSQL, string pOrderBy, string pGroupName, dataType pDataType)
        {
            // Holds the Other_AccountID account name for each row, written under Company.
            String name = "";

            var lFrom = Infrastructure.Common.Utilities.Methods.GetCurrentDate().Date;
            var lUntil = Infrastructure.Common.Utilities.Methods.GetCurrentDate().Date;

            // Adults and children arrive as one number from SQL, so this layout keeps a single
            // head count and a single total.
            var adultsAndChildren = 0;
            int totAdults = 0;
            int resID = -1;
            int index = 0;
            var headerAdded = false;
            // Per-row amounts in the alternate layout. This layout has no payments, levies or
            // commission columns, and tax is read as a separate amount.
            decimal package = 0;
            decimal accom = 0;
            decimal conf = 0;
            decimal nonTaxCharges = 0;
            decimal otherCharges = 0;
            decimal expenses = 0;
            decimal refund = 0;
            decimal tax = 0;
            decimal packageExtras = 0;
            decimal totPackage = 0;
            decimal totPackageExtras = 0;
            decimal totAccom = 0;
            decimal totConf = 0;
            decimal totNonTaxCharges = 0;
            // Sums the taxable "All Other Charges" column and later feeds mTotalCharges.
            decimal totOherCharges = 0;
            decimal totExpenses = 0;
            decimal totRefund = 0;
            decimal totTax = 0;

            // The select list runs: id, invoice list, arrival, departure, Other_AccountID, guest
            // name, status id, active, no-show, head count, rate name, nine amounts, Username,
            // then the optional fields.
            var sql = "";

            // STUFF removes the leading comma from the ",id,id" list. The list covers uncancelled
            // invoices raised directly on the reservation or against it as a conference booking.
            // Unlike the standard query, these group sums include inactive group members.
            sql =
            " SELECT DISTINCT(SdReservations.ReservationID),(STUFF((SELECT ',' + ltrim(str(SdInvoices.InvoiceID)) FROM SdInvoices WITH (NOLOCK) WHERE SdInvoices.IsCancelled=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) +
            " AND ((SdInvoices.ReservationID IS NOT NULL AND SdInvoices.Conf_ReservationID IS NULL AND SdInvoices.ReservationID=SdTransactions_1.ReservationID) OR (SdInvoices.Conf_ReservationID IS NOT NULL AND SdInvoices.Conf_ReservationID=SdTransactions_1.ReservationID)) FOR XML PATH ('')), 1, 1, '')),SdReservations.DateArrival,SdReservations.DateDepart,SdReservations.Other_AccountID" +

            ",(SELECT TOP 1 ( " +
            BelraBex.GarletorCache.GetSharedTableName("SdContacts") + ".Lastname + ' ' + " + BelraBex.GarletorCache.GetSharedTableName("SdContacts") + ".Firstname) FROM " +
            BelraBex.GarletorCache.GetSharedTableName("SdContacts") + " WITH (NOLOCK) WHERE " +
            BelraBex.GarletorCache.GetSharedTableName("SdContacts") + ".ContactID = SdReservations.ContactID)" +

            ",SdReservations.ReservationStatusID,SdReservations.IsActive,SdReservations.NoShow" +

            ",((CASE WHEN SdReservations.ChargeMaster = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " AND SdReservations.Group_ReservationID IS NOT NULL THEN (SELECT SUM(S1.Adults) FROM SdReservations S1 WITH (NOLOCK) WHERE S1.Group_ReservationID = SdReservations.Group_ReservationID) ELSE SdReservations.Adults END) + (CASE WHEN SdReservations.ChargeMaster = " + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + " AND SdReservations.Group_ReservationID IS NOT NULL THEN (SELECT SUM(S1.Child1 + S1.Child2 + S1.Child3) FROM SdReservations S1 WITH (NOLOCK) WHERE S1.Group_ReservationID = SdReservations.Group_ReservationID) ELSE (SdReservations.Child1 + SdReservations.Child2 + SdReservations.Child3) END))" +
            ",(SELECT GarletorRateNames.Name FROM GarletorRateNames WITH (NOLOCK) WHERE GarletorRateNames.RateNameID = SdReservations.RateNameID AND SdReservations.RateNameID IS NOT NULL),";

            // Package is read first, but package extras are selected last, after tax. The reads
            // below follow that order.
            sql +=
            " (SELECT SUM(SdTransactions.Amount)" +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
            " INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID" +
            " AND SdTransactions.Package_RateNameID IS NOT NULL AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ProductID IS NOT NULL" +
            getTranSQL(pDataType) +
            " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart),";

            // Accom includes packaged and non-packaged lines, as in the standard layout.
            sql +=
            " (SELECT SUM(SdTransactions.Amount)" +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
            " INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID" +
            " AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ProductID IS NOT NULL" +
            getTranSQL(pDataType) +
            " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND GarletorProductTypes.ProductTypeType=" +
            (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Accom + "),";

            // Conference lines are filtered like Accom but on the Conf product type.
            sql +=
            " (SELECT SUM(SdTransactions.Amount)" +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
            " INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID" +
            " AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ProductID IS NOT NULL" +
            getTranSQL(pDataType) +
            " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND GarletorProductTypes.ProductTypeType=" +
            (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Conf + "),";

            // For a taxed casual sale transaction the non-taxable amount is forced to 0. Otherwise
            // it sums that transaction's own Tax1 = 0 lines.
            if (pDataType == dataType.CasualSale)
            {
                // The CASE looks at the outer transaction's own Tax1, and the subquery is also
                // tied to that transaction by TransactionID.
                sql +=
                "(CASE WHEN SdTransactions_1.Tax1 > 0 THEN 0 ELSE (SELECT SUM(SdTransactions.Amount)" +
                " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                " INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID" +
                " AND SdTransactions.Transactionid = sdtransactions_1.transactionid AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ProductID IS NOT NULL AND (SdTransactions.Tax1=0)" +
                getTranSQL(pDataType) +
                " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND (GarletorProductTypes.ProductTypeType<>" +
                (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Accom +
                " AND GarletorProductTypes.ProductTypeType<>" +
                (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Conf + ")) END),";
            }
            else
            {
                // Non-taxable charges are non-package Tax1 = 0 lines that are neither
                // accommodation nor conference; packaged ones count as package extras.
                sql +=
                " (SELECT SUM(SdTransactions.Amount)" +
                " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                " INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID" +
                " AND SdTransactions.Package_RateNameID IS NULL AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ProductID IS NOT NULL AND (SdTransactions.Tax1=0)" +
                getTranSQL(pDataType) +
                " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND (GarletorProductTypes.ProductTypeType<>" +
                (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Accom +
                " AND GarletorProductTypes.ProductTypeType<>" +
                (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Conf + ")),";
            }

            // The taxable column is the mirror case: an outer transaction without tax gets 0, and
            // otherwise only its own non-package taxed lines are summed.
            if (pDataType == dataType.CasualSale)
            {
                sql +=
                " (CASE WHEN SdTransactions_1.Tax1 = 0 THEN 0 ELSE (SELECT SUM(SdTransactions.Amount)" +
                " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                " INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID" +
                " and SdTransactions.Transactionid = sdtransactions_1.transactionid AND SdTransactions.Package_RateNameID IS NULL AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ProductID IS NOT NULL AND (SdTransactions.Tax1<>0)" +
                getTranSQL(pDataType) +
                " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND (GarletorProductTypes.ProductTypeType<>" +
                (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Accom +
                " AND GarletorProductTypes.ProductTypeType<>" +
                (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Conf + ")) END),";
            }
            else
            {
                // Taxable other charges are non-package lines with non-zero Tax1.
                sql +=
                " (SELECT SUM(SdTransactions.Amount)" +
                " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                " INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID" +
                " AND SdTransactions.Package_RateNameID IS NULL AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ProductID IS NOT NULL AND (SdTransactions.Tax1<>0)" +
                getTranSQL(pDataType) +
                " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND (GarletorProductTypes.ProductTypeType<>" +
                (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Accom +
                " AND GarletorProductTypes.ProductTypeType<>" +
                (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Conf + ")),";
            }


            // This layout counts commissions inside expenses, because the Commissions type is not
            // excluded.
            sql +=
            " (SELECT SUM(SdTransactions.Amount)" +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
            " WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ExpenseTypeID IS NOT NULL" +
            getTranSQL(pDataType) +
            " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart),";


            // Refunds use the same four fixed payment types plus ShowRefund types as the standard
            // layout, but with no separate per-user clause.
            sql +=
            " (SELECT SUM(SdTransactions.Amount)" +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK) WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.PaymentTypeID IS NOT NULL AND (SdTransactions.PaymentTypeID = " +
            (int)Infrastructure.Common.Models.GarletorReportModels.PaymentType.CreditVoucherCreditAccount +
            " OR SdTransactions.PaymentTypeID = " +
            (int)Infrastructure.Common.Models.GarletorReportModels.PaymentType.CreditVoucherVoucherSale +
            " OR SdTransactions.PaymentTypeID = " +
            (int)Infrastructure.Common.Models.GarletorReportModels.PaymentType.CashRefund +
            " OR SdTransactions.PaymentTypeID = " +
            (int)Infrastructure.Common.Models.GarletorReportModels.PaymentType.ExchangeRefund +
            " OR SdTransactions.PaymentTypeID IN (SELECT P.PaymentTypeID FROM GarletorPaymentTypes P WITH (NOLOCK) WHERE P.ShowRefund=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(true) + "))" +
            getTranSQL(pDataType) +
            " AND SdTransactions.VenueID = " +
            BelraBex.GarletorCache.ActiveVenue.VenueID +
            " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart),";

            // For casual sales, tax is 0 when the outer transaction is untaxed. Otherwise it is
            // the Tax1 sum of that transaction alone.
            if (pDataType == dataType.CasualSale)
            {
                sql +=
                " (CASE WHEN SdTransactions_1.Tax1 = 0 THEN 0 ELSE (SELECT SUM(SdTransactions.Tax1)" +
                " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                " WHERE SdTransactions.Cancel_TransactionID IS NULL and SdTransactions.Transactionid = sdtransactions_1.transactionid AND SdTransactions.Tax1 IS NOT NULL" +
                getTranSQL(pDataType) +
                " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart) END),";
            }
            else
            {
                // Tax is the sum of Tax1 over all matching transactions in range, not just charge
                // lines.
                sql +=
                " (SELECT SUM(SdTransactions.Tax1)" +
                " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
                " WHERE SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.Tax1 IS NOT NULL" +
                getTranSQL(pDataType) +
                " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart),";
            }

            // Package extras are package lines that are neither accommodation nor conference. As
            // the ninth amount read, this column comes last among the amounts.
            sql +=
            " (SELECT SUM(SdTransactions.Amount)" +
            " FROM SdTransactions AS SdTransactions WITH (NOLOCK)" +
            " INNER JOIN GarletorProducts WITH (NOLOCK) ON SdTransactions.ProductID=GarletorProducts.ProductID INNER JOIN GarletorProductTypes WITH (NOLOCK) ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID" +
            " AND SdTransactions.Package_RateNameID IS NOT NULL AND SdTransactions.Cancel_TransactionID IS NULL AND SdTransactions.ProductID IS NOT NULL" +
            getTranSQL(pDataType) +
            " AND SdTransactions.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID + " AND SdTransactions.DateEffective >= @DateArrival AND SdTransactions.DateEffective <= @DateDepart AND (GarletorProductTypes.ProductTypeType<>" +
            (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Accom +
            " AND GarletorProductTypes.ProductTypeType<>" +
            (int)Infrastructure.Common.Models.GarletorReportModels.ProductTypeType.Conf + ")),";

            // There is no leading comma here, because the package extras fragment already ends
            // with one.
            if (pDataType == dataType.Reservations)
                sql += "(SELECT Username FROM SdUsers WITH (NOLOCK) WHERE SdUsers.UserID = SdReservations.UserID)" + getExtraFiledsSQLStr(pReservationByStruct);
            else if (pDataType != dataType.Accounts)
                sql += "(SELECT Username FROM SdUsers WITH (NOLOCK) WHERE SdUsers.UserID = SdTransactions_1.UserID)";

            // For Accounts no Username column is selected, so the separating comma is omitted
            // before the order column.
            if (pOrderBy != "")
                sql += (pDataType == dataType.Accounts ? "" : ", ") + pOrderBy;

            // As in the standard query, the correlated subqueries all refer to this outer alias.
            sql += " FROM SdTransactions AS SdTransactions_1 WITH (NOLOCK)";

            // This join has no IsConference condition. The caller's Conf_ReservationID filter is
            // what limits the rows to conference-linked reservations.
            if (pDataType == dataType.Reservations)
                sql += " INNER JOIN SdReservations WITH (NOLOCK) ON SdTransactions_1.ReservationID=SdReservations.ReservationID";

            // Outer rows are uncancelled transactions of the active venue, the same base as in the
            // standard writer.
            sql += " WHERE SdTransactions_1.Cancel_TransactionID IS NULL AND SdTransactions_1.VenueID = " + BelraBex.GarletorCache.ActiveVenue.VenueID;
            if (pDataType == dataType.Reservations)
                sql += " AND SdTransactions_1.ReservationID IS NOT NULL";
            else if (pDataType == dataType.CasualSale)
                sql += " AND SdTransactions_1.ReservationID IS NULL AND SdTransactions_1.AccountID IS NULL";
            else if (pDataType == dataType.Accounts)
                sql += " AND SdTransactions_1.ReservationID IS NULL AND SdTransactions_1.AccountID IS NOT NULL";

            // Payment transactions cannot form rows here. A reservation appears only if it has a
            // non-payment transaction in range.
            sql += " AND SdTransactions_1.PaymentTypeID IS NULL AND SdTransactions_1.DateEffective >= @DateArrival AND SdTransactions_1.DateEffective <= @DateDepart";

            sql += getStatusWhereString(pReservationByStruct);

            // The caller's filter follows the status clauses directly and must start with AND.
            sql += pFilterSQL;

            if (pOrderBy != "")
                sql += " ORDER BY " + pOrderBy;

            // Applies the same whole-day widening as the standard writer. See the example there.
            mStartDate = mStartDate.Date;
            this.mEndDate = mEndDate.Date.AddDays(1).AddSeconds(-1);

            // Bound exactly as in the standard writer. Every date test in this query, outer and
            // inner, uses the widened report range.
            List<DBParam> dbParamList = new List<DBParam>();
            DBParam dbParam = new DBParam();

            dbParam.Name = "@DateArrival";
            dbParam.DBType = DbType.DateTime;
            dbParam.Value = mStartDate;
            dbParamList.Add(dbParam);

            dbParam = new DBParam();
            dbParam.Name = "@DateDepart";
            dbParam.DBType = DbType.DateTime;
            dbParam.Value = mEndDate;
            dbParamList.Add(dbParam);

            DataTable table = HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(sql, dbParamList));
            int currentNumberOfInvoice = 0;

            foreach (DataRow D in table.Rows)
            {
                currentNumberOfInvoice++;

                mCol = 1;
                index = 0;

                // Same one-time header as in the standard writer. With an empty group name, the
                // header lands on row 2 and data starts on row 3.
                if (!headerAdded)
                {
                    mRow++;
                    headerAdded = true;
                    printReportHeaderCustom(pReservationByStruct, pGroupName, pDataType);
                }



                mExcelView.setRowWrapText(mRow);

                // Column 0 is the reservation id, written in the second sheet column, under Folio.
                resID = D[index++].SQLObjectGetId();

                // A reservation with no invoices shows "n/a".
                if (D[index] is DBNull)
                    mExcelView.setCellValue(mRow, mCol++, "n/a");
                else
                    mExcelView.setCellValue(mRow, mCol++, D[index].SQLObjectGetString().Trim());
                // index moves past the invoice column whether or not the invoice list was null.
                index++;
                // The order here is invoice, folio, arrival, departure, company, guest, status:
                // the first seven header columns.
                mExcelView.setCellValue(mRow, mCol++, resID);
                // Dates are written as fixed dd/MM/yyyy text rather than date values.
                mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetDateTime().ToString("dd/MM/yyyy"));
                mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetDateTime().ToString("dd/MM/yyyy"));

                // The Company column is the Other_AccountID account name. An empty name shows
                // "<Guest>".
                name = await BelraBex.GarletorAccount.GetName(D[index++].SQLObjectGetId());

                mExcelView.setCellValue(mRow, mCol++, name == "" ? "<Guest>" : name);


                // Guest name, built in SQL as Lastname, a space, then Firstname.
                mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());
                // The status id is shown as its description text.
                mExcelView.setCellValue(mRow, mCol++, BelraBex.GarletorReservationStatus.GetReservationStatus(D[index++].SQLObjectGetId()).Description);

                var isActive = D[index++].SQLGetObjectBoolean();
                var isNoShow = D[index++].SQLGetObjectBoolean();

                // Adults plus children, already combined in SQL. Convert.ToInt16 throws on DBNull
                // or on values above 32767.
                totAdults += adultsAndChildren = Convert.ToInt16(D[index++]);

                // The head count is written under Adults and Children in column 8, where the
                // totals row later puts its sum.
                mExcelView.setCellValue(mRow, mCol++, adultsAndChildren);
                // Rate name, written in column 9 under Rate / Package sold.
                mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());
                // Casual-sale rows read no amounts and add nothing to the totals. Because mRow is
                // not advanced for them (see the end of the loop), their cells are rewritten on
                // the same row.
                if (pDataType != dataType.CasualSale)
                {
                    package = D[index++].SQLObjectGetDecimal();
                    // packageExtras is read last, matching its position in the SELECT list, yet it
                    // is written third among the amounts to match the header.
                    accom = D[index++].SQLObjectGetDecimal();
                    conf = D[index++].SQLObjectGetDecimal();
                    nonTaxCharges = D[index++].SQLObjectGetDecimal();
                    otherCharges = D[index++].SQLObjectGetDecimal();
                    expenses = D[index++].SQLObjectGetDecimal();
                    refund = D[index++].SQLObjectGetDecimal();
                    tax = D[index++].SQLObjectGetDecimal();
                    packageExtras = D[index++].SQLObjectGetDecimal();

                    // Totals are summed from the same values written to the row, so the totals
                    // equal the column sums.
                    totTax += tax;
                    totAccom += accom;
                    totPackage += package;
                    totPackageExtras += packageExtras;
                    totConf += conf;
                    totNonTaxCharges += nonTaxCharges;
                    totOherCharges += otherCharges;
                    totExpenses += expenses;
                    totRefund += refund;


                    // The write order follows the header: package, accom, extras, conference,
                    // non-taxable, all other, expenses, refunds, then the three revenue figures in
                    // columns 18 to 20.
                    if (pDataType == dataType.Reservations)
                        mExcelView.setCellValue(mRow, mCol++, package);
                    else
                        mCol++;
                    mExcelView.setCellValue(mRow, mCol++, accom);
                    if (pDataType == dataType.Reservations)
                        mExcelView.setCellValue(mRow, mCol++, packageExtras);
                    else
                        mCol++;
                    mExcelView.setCellValue(mRow, mCol++, conf);
                    mExcelView.setCellValue(mRow, mCol++, nonTaxCharges);
                    mExcelView.setCellValue(mRow, mCol++, otherCharges);
                    mExcelView.setCellValue(mRow, mCol++, expenses);
                    mExcelView.setCellValue(mRow, mCol++, refund);

                    // dblAmount is revenue including tax. Excluding tax subtracts the summed Tax1
                    // values. For example, 1150 with tax 150 gives 1000. Refunds are shown but are
                    // not part of either revenue figure.
                    var dblAmount = accom + conf + nonTaxCharges + otherCharges + expenses + packageExtras;
                    mExcelView.setCellValue(mRow, mCol++, dblAmount - tax);
                    mExcelView.setCellValue(mRow, mCol++, tax);
                    mExcelView.setCellValue(mRow, mCol++, dblAmount);

                    // Username is the column right after package extras. index moves past it even
                    // when the cell is skipped.
                    if (pDataType != dataType.Accounts)
                        mExcelView.setCellValue(mRow, mCol++, D[index].SQLObjectGetString().Trim());
                    index++;
                }
                //extra column details


                if (pDataType == dataType.Reservations)
                {
                    // The optional values follow directly after Username, in both the query and
                    // the sheet, in the same flag order as getExtraFiledsSQLStr.
                    if (pReservationByStruct.Nationality)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.BusSource)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.Province)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.CarReg)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.BookedBy)
                    {
                        mExcelView.setCellValue(mRow, mCol++, D[index] == null ? "< Guest >" : (String.IsNullOrEmpty(D[index].SQLObjectGetString()) ? "< Guest >" : D[index].SQLObjectGetString().Trim()));
                        index++;
                    }

                    if (pReservationByStruct.PayResp)
                    {
                        mExcelView.setCellValue(mRow, mCol++, D[index] == null ? "< Guest >" : (String.IsNullOrEmpty(D[index].SQLObjectGetString()) ? "< Guest >" : D[index].SQLObjectGetString().Trim()));
                        index++;
                    }

                    if (pReservationByStruct.ResText1)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.ResText2)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.ResType)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.ResStatus)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.Remarks)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.Discount)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.Eta)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());

                    if (pReservationByStruct.Etd)
                        mExcelView.setCellValue(mRow, mCol++, D[index++].SQLObjectGetString().Trim());
                }

                // Only non-casual rows move to the next sheet row.
                if (pDataType != dataType.CasualSale)
                    mRow++;
            }

            if (headerAdded)
            {
                // These sums feed the instance totals only when at least one row was read.
                mTotalPackage += totPackage;
                mTotalPackageExtras += totPackageExtras;
                mTotalAccom += totAccom;
                mTotalConf += totConf;
                mTotalNonTaxCharges += totNonTaxCharges;
                // The alternate layout's "All Other Charges" total is kept in mTotalCharges, the
                // same field the standard layout uses for "Other".
                mTotalCharges += totOherCharges;
                mTotalExpenses += totExpenses;
                mTotalRefund += totRefund;
                mTotalAdults += totAdults;
                mTotalTax += totTax;

                // The totals row is made bold before its cells are written.
                mExcelView.setRowFontBold(mRow);

                // Built from the same six totals as each row's dblAmount, so it equals the sum of
                // the Revenue Incl. Tax column. It is also added to mTotalRevenue.
                var dblAmount = totAccom + totConf + totNonTaxCharges + totOherCharges + totExpenses + totPackageExtras;

                mTotalRevenue += dblAmount;
                // Column 7 is Status, so the combined adults-and-children total falls under column
                // 8 and the package total under column 10.
                index = 7;
                // The label lands in column 7, under Status.
                mExcelView.setCellValue(mRow, index++, "Total");

                if (pDataType == dataType.Reservations)
                {
                    // For Reservations, the head-count total goes in column 8, then column 9
                    // (Rate) is skipped, so the package total lands in column 10.
                    mExcelView.setCellValue(mRow, index++, totAdults.ToString("0"));
                    index++;
                }
                else
                {
                    // Two skips reach column 10 as well, so the amount totals line up in every
                    // scope.
                    index++;
                    index++;
                }


                if (pDataType == dataType.Reservations)
                    mExcelView.setCellValue(mRow, index++, totPackage);
                else
                    mExcelView.setCellValue(mRow, index++, "");

                mExcelView.setCellValue(mRow, index++, totAccom);

                if (pDataType == dataType.Accounts || pDataType == dataType.CasualSale)
                    mExcelView.setCellValue(mRow, index++, "");

                if (pDataType == dataType.Reservations)
                    mExcelView.setCellValue(mRow, index++, totPackageExtras);

                // The remaining totals follow the header from Conference to Refunds, then the
                // revenue split.
                mExcelView.setCellValue(mRow, index++, totConf);
                mExcelView.setCellValue(mRow, index++, totNonTaxCharges);
                mExcelView.setCellValue(mRow, index++, totOherCharges);
                mExcelView.setCellValue(mRow, index++, totExpenses);
                mExcelView.setCellValue(mRow, index++, totRefund);
                // Uses the same split as the detail rows, so the three revenue totals equal their
                // column sums.
                mExcelView.setCellValue(mRow, index++, (dblAmount - totTax));
                // Tax goes in column 19, between Revenue Excl. Tax and Revenue Incl. Tax.
                mExcelView.setCellValue(mRow, index++, totTax);
                mExcelView.setCellValue(mRow, index++, dblAmount);
                // Leaves mRow below the totals row.
                mRow++;
            }
        }

        /// <summary>
        /// Writes the alternate header row. Column order must match
        /// printTransactionListDataCustom's writes and its totals offset of 7. The optional columns
        /// follow the same flag order as getExtraFiledsSQLStr.
        /// </summary>
        private void printReportHeaderCustom(ReservationByStruct pReservationByStruct, string pGroupName, dataType pDataType)
        {

            // An optional caption takes its own row, and the header moves down one row.
            if (pGroupName.Trim() != "")
            {
                mExcelView.setRowFontBold(mRow);
                mExcelView.setCellValue(mRow++, 1, pGroupName.Trim());
            }

            mCol = 1;
            // Registers the header row with the sheet's column-header range, as in the standard
            // header.
            mExcelView.addRowToColumnHeadersRange(mRow);
            mExcelView.setRowFontBold(mRow);
            mExcelView.setRowWrapText(mRow);
            mExcelView.setRowHeight(mRow, 24);

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            // Invoice is column 1 and holds the comma-separated invoice ids built by STUFF in the
            // query.
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Invoice" : "");
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            // Folio is column 2 and receives the reservation id.
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Folio " : "");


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

            // Company, Guest, Status and Adults and Children get their titles in every scope,
            // unlike the reservation-only titles around them.
            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Company");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Guest");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            // Status is column 7, where the totals row places its "Total" label.
            mExcelView.setCellValue(mRow, mCol++, "Status");

            mExcelView.setColFormat(mCol, "0");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Center);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "Adults and Children");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Rate / Package sold" : "");

            // Amount columns use the sheet's currency format with right alignment.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Package Total (Excl. Levies)" : "");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Accom");

            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, pDataType == dataType.Reservations ? "Package Extras (Excl. Levies)" : "");

            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Conference");
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Non-Taxable Charges");

            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "All Other Charges");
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


            // Revenue Excl. Tax, Tax and Revenue Incl. Tax take columns 18, 19 and 20 and receive
            // the split computed by the row writer.
            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Revenue Excl. Tax");

            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Tax");


            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 15);
            mExcelView.setCellValue(mRow, mCol++, "Revenue Incl. Tax");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 15);
            // Username is column 21. The optional columns, when enabled, follow from column 22.
            mExcelView.setCellValue(mRow, mCol++, "Username");

            // The optional headers here have no scope check. With the Reservations scope used in
            // this class, they line up with the values the row writer adds for Reservations.
            if (pReservationByStruct.Nationality)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol++, "Nationality");
            }

            if (pReservationByStruct.BusSource)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol++, "Business Source");
            }

            if (pReservationByStruct.Province)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol++, "Province / State");
            }

            if (pReservationByStruct.CarReg)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 11);
                mExcelView.setCellValue(mRow, mCol++, "Car Registration");
            }

            if (pReservationByStruct.BookedBy)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol++, "Booked By");
            }

            if (pReservationByStruct.PayResp)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol++, "Payment Resp.");
            }

            if (pReservationByStruct.ResText1)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 15);
                // The title comes from the active venue's ReservationText1, as in the standard
                // header.
                mExcelView.setCellValue(mRow, mCol++, BelraBex.GarletorCache.ActiveVenue.ReservationText1.Trim());
            }

            if (pReservationByStruct.ResText2)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol++, BelraBex.GarletorCache.ActiveVenue.ReservationText2.Trim());
            }

            if (pReservationByStruct.ResType)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol++, "Reser. Type");
            }

            if (pReservationByStruct.ResStatus)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol++, "Reser. Status");
            }

            if (pReservationByStruct.Remarks)
            {
                mExcelView.setColFormat(mCol, "@");
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 30);
                mExcelView.setCellValue(mRow, mCol++, "Remarks");
            }

            if (pReservationByStruct.Discount)
            {
                // Discount gets currency formatting and right alignment.
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
                mExcelView.setColWidth(mCol, 15);
                mExcelView.setCellValue(mRow, mCol++, "Discount");
            }

            if (pReservationByStruct.Eta)
            {
                // ETA and ETD columns get the text-format helper and a narrow width of 8.
                mExcelView.setColFormatText(mCol);
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 8);
                mExcelView.setCellValue(mRow, mCol++, "ETA");
            }

            if (pReservationByStruct.Etd)
            {
                mExcelView.setColFormatText(mCol);
                mExcelView.setColFontSize(mCol, 8);
                mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                mExcelView.setColWidth(mCol, 8);
                mExcelView.setCellValue(mRow, mCol++, "ETD");
            }

            // Leaves mRow on the first data row.
            mCol = 1;
            mRow++;
        }
    }
}
