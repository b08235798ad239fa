/*
 * Builds a reservation statistics workbook with four sheets (Booked By, Business Source,
 * Nationality, Company Source) for a date range, then converts it into a ReportModel. For each
 * sheet, getData builds one SQL query that returns a row per reservation. Each row carries bed
 * nights, room nights, a net amount and the bed-night totals of the same group in the two previous
 * years, and the rows are ordered by group name. generateReport writes those rows and calls
 * printTotals for a subtotal row whenever the group name changes, and for a grand total at the
 * end. The row and column cursors, the date range, the complimentary flag and the grand totals are
 * instance fields shared by all methods, so ReservationAnalysisReport has to set them before the
 * other methods run.
 */
using ClosedXML.Excel;
using Infrastructure.Common.Enums;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;
using TorteBex.ReportConverter;
using BelraBex;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace TorteBex.Key_Statistics
{
    /// <summary>
    /// Keeps the report's state in fields rather than passing it between methods, so the methods
    /// depend on each other's cursor positions and must run in the order ReservationAnalysisReport
    /// calls them.
    /// </summary>
    public class ReservationAnalysis
    {
        #region Variables
        /// <summary>
        /// Workbook builder shared by all four sheets; it is created in ReservationAnalysisReport,
        /// and every write goes to whichever sheet was made active last.
        /// </summary>
        ClosedXML mExcelView;

        /// <summary>
        /// Column cursor. Each row writer resets it to 1 and advances it after every cell, so a
        /// value's column follows from the order of the writes, not from a fixed constant.
        /// </summary>
        private int mCol;
        /// <summary>
        /// Row cursor. printReportHeader leaves it on row 2, the column heading row, and each data,
        /// subtotal and grand-total row is written after incrementing it.
        /// </summary>
        private int mRow;
        // Global variables
        private DateTime mStartDate;
        private DateTime mEndDate;
        /// <summary>
        /// When false, every query leaves out complimentary reservations and adds ReservationTypeID
        /// to the main GROUP BY.
        /// </summary>
        private bool checkBoxInclCompTypes = false;
        /// <summary>
        /// Accumulated from the first non-empty detail list only; later sheets reuse these values
        /// for their grand-total rows and their % of Nett denominators.
        /// </summary>
        private int mGrandTotalBedNights = 0;
        private int mGrandTotalRoomNights = 0;
        /// <summary>
        /// Divisor of every % of Nett formula; when it is zero or less, the formulas divide by 1
        /// instead.
        /// </summary>
        private decimal mGrandTotalNetAmount = 0;
        /// <summary>
        /// Cleared after the first accumulation, which stops later sheets of the same report from
        /// adding their rows to the grand totals again.
        /// </summary>
        private Boolean mDoGrandTotals = true;
        #endregion

        /// <summary>
        /// Builds the sheets strictly in sequence: each generateReport call writes into the sheet
        /// made active just before it, and each sheet's header resets the row cursor to the top.
        /// The first sheet already exists when the ClosedXML object is constructed, so only sheets
        /// two to four are added here. The grand totals are fixed by the first sheet that has data,
        /// so this order also decides which rows feed every later grand-total row.
        /// </summary>
        public async Task<Infrastructure.Common.Models.ReportModel> ReservationAnalysisReport(DateTime pStartDate, DateTime pEndDate, bool pComplimentary, List<TypeStruct> pProductTypes)
        {
            // Update Global variables
            mStartDate = pStartDate;
            mEndDate = pEndDate;
            checkBoxInclCompTypes = pComplimentary;
            // Report Requirements
            List<string> description = new List<string>();
            // The title and both description lines are handed to the converter together with the
            // finished workbook.
            string header = "Reservation Analysis";
            description.Add("This report produces a summary of reservation statistics for a user specified time period and compares the statistics to 2 previous years.");
            description.Add("Analysis is grouped by Booked By and shows number of bed nights, bed nights %, nett amount and fluctuation per booked by.");

            // ClosedXML setup
            mExcelView = new ClosedXML("Booked By");

            // Generate Booked By Report
            generateReport(await getData(SuReservationAnalysisReportType.BookedBy, pProductTypes), SuReservationAnalysisReportType.BookedBy, pProductTypes);

            // Generate Business Source Report
            mExcelView.addSheet("Business Source");
            // Sheet indexes count from 1 in the order the sheets were created, so Booked By is 1
            // and Business Source is 2.
            mExcelView.setActiveSheet(2);
            generateReport(await getData(SuReservationAnalysisReportType.BusinessSource, pProductTypes), SuReservationAnalysisReportType.BusinessSource, pProductTypes);

            // Generate Nationality Report
            mExcelView.addSheet("Nationality");
            mExcelView.setActiveSheet(3);
            generateReport(await getData(SuReservationAnalysisReportType.Nationality, pProductTypes), SuReservationAnalysisReportType.Nationality, pProductTypes);

            // Generate Company Source Report
            mExcelView.addSheet("Company Source");
            mExcelView.setActiveSheet(4);
            generateReport(await getData(SuReservationAnalysisReportType.CompanySource, pProductTypes), SuReservationAnalysisReportType.CompanySource, pProductTypes);

            // Switching back to sheet 1 before conversion leaves Booked By as the active sheet.
            mExcelView.setActiveSheet(1);
            return Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
        }

        /// <summary>
        /// Writes one sheet: the header, one row per reservation, a bold subtotal row after each
        /// run of equal descriptions, and a grand total at the end. It relies on repInfo being
        /// ordered by description, which getData's ORDER BY provides; unordered input would break
        /// one group into several subtotal rows. A null or empty list produces the header and
        /// nothing else.
        /// </summary>
        private void generateReport(List<ReportDetails> repInfo, SuReservationAnalysisReportType pType, List<TypeStruct> pProductTypes)
        {
            // The header is printed before the empty check, so a sheet without data still shows
            // its column headings, and mRow is left on row 2.
            if (pType == SuReservationAnalysisReportType.BookedBy) { printReportHeader("Booked By"); }
            else if (pType == SuReservationAnalysisReportType.BusinessSource) { printReportHeader("Business Source"); }
            else if (pType == SuReservationAnalysisReportType.Nationality) { printReportHeader("Nationality"); }
            else if (pType == SuReservationAnalysisReportType.CompanySource) { printReportHeader("Company Source"); }

            if (repInfo == null || repInfo.Count <= 0) { return; }

            Boolean firstTime = true;
            // Starting row of the grand total's SUM ranges, just under the heading row; those
            // ranges cover data rows and subtotal rows alike.
            int gtRow = mRow + 1;
            // First data row of the current group. printTotals moves it past each subtotal row
            // through its ref parameter.
            int dataStartRow = 1;
            int compPermMaxPax = 0; // Take the perm distrotion to get a max pax per day
            int inHouseMaxPaxTotal;
            // Capacity is built by walking each active, visible product and adding the MaxPax of
            // its product type when that type is selected, active and accommodation, and the
            // product is a 24-hour room that is not a conference room. A type shared by several
            // products is added once for each of those products.
            foreach (SdhProductModel Prod in SdlCache.Products)
            {
                if (Prod.IsActive && !Prod.IsHidden)
                {
                    foreach (SdhProductTypeModel PT in SdlCache.ProductTypes.Where(PT => Prod.ProductTypeID == PT.ProductTypeID && pProductTypes.Exists(pPT => pPT.TypeID == PT.ProductTypeID)).ToList())
                    {
                        if (PT.IsActive && PT.IsAccommodation && !SdhProduct.IsConferenceRoom(Prod.ProductID) && SdhProduct.Is24Hours(Prod.ProductID)) { compPermMaxPax += PT.MaxPax; }
                    }
                }
            }

            // Example: 12 qualifying products with MaxPax 2 give 24 beds; for 1 to 31 January,
            // (end - start).Days is 30, so capacity is 24 × 31 = 744 bed nights.
            inHouseMaxPaxTotal = compPermMaxPax * ((mEndDate - mStartDate).Days + 1);

            // Stays an empty placeholder until the first row is handled; the loop does not read it
            // while firstTime is true.
            ReportDetails lastRepDetails = new ReportDetails();

            // Only the first sheet that reaches this point with data adds its rows; every later
            // sheet reuses the resulting totals unchanged.
            if (mDoGrandTotals) // only calculate it the first time
            {
                foreach (ReportDetails RepDetail in repInfo)
                {
                    mGrandTotalBedNights += RepDetail.BedNights;
                    mGrandTotalNetAmount += RepDetail.NetAmount;
                    mGrandTotalRoomNights += RepDetail.RoomNights;
                }
                mDoGrandTotals = false;
            }

            // Compares each row's description with the previous row's. On a change, the previous
            // group is closed with a subtotal before the new row is written, so each subtotal sits
            // directly under its own group.
            foreach (ReportDetails repDetail in repInfo)
            {
                if (!firstTime)
                {
                    if (repDetail.Description != lastRepDetails.Description)
                    {
                        // Passes the previous row, not the current one, because the subtotal takes
                        // its label and prior-year figures from the group that has just ended.
                        printTotals(ref dataStartRow, lastRepDetails, false, pProductTypes);
                    }
                }
                else
                {
                    firstTime = false;
                    // mRow still points at the row above at this moment, so the first group starts
                    // on the row about to be written.
                    dataStartRow = mRow + 1;
                }
                // Print Data
                mRow++;
                mCol = 1;
                // Only the Company Source sheet substitutes a label for an empty name here;
                // getData has already replaced empty Booked By names.
                if(pType == SuReservationAnalysisReportType.CompanySource)
                {
                    mExcelView.setCellValue(mRow, mCol++, (String.IsNullOrEmpty(repDetail.Description) ? "< Guest >" : repDetail.Description));
                }
                else
                {
                    mExcelView.setCellValue(mRow, mCol++, (repDetail.Description));
                }
                // Room nights and bed nights get a whole-number format cell by cell.
                mExcelView.setCellFormat(mRow, mCol, "0");
                mExcelView.setCellValue(mRow, mCol++, repDetail.RoomNights);
                mExcelView.setCellFormat(mRow, mCol, "0");
                mExcelView.setCellValue(mRow, mCol++, repDetail.BedNights);
                mExcelView.setColFormat(mCol, "0.00%");
                // Share of capacity is this row's bed nights divided by the range's capacity, with
                // 1 as the divisor when there is no capacity. Example: 62 bed nights over 744
                // gives about 8.33%.
                mExcelView.setCellFormula1(mRow, mCol, "=" + repDetail.BedNights.ToString() + "/" + (inHouseMaxPaxTotal <= 0 ? 1 : inHouseMaxPaxTotal).ToString());              
                mCol++;
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setCellValue(mRow, mCol++, (repDetail.NetAmount));
                mExcelView.setColFormat(mCol, "0.00%");
                // Net share divides this row's net amount by the shared grand total, written with
                // the '.' decimal point formula text needs. A total of zero or less is replaced by 1.
                mExcelView.setCellFormula1(mRow, mCol, "=" + mExcelView.getCellName(mRow, mCol-1) + "/" + (mGrandTotalNetAmount <= 0 ? 1 : mGrandTotalNetAmount).ToString(CultureInfo.InvariantCulture));
                
                // These six steps move past column 6 and leave columns 7 to 11 blank on data rows.
                // Prior-year and fluctuation figures appear only on subtotal rows, which is what
                // lets the grand total sum those columns down the whole sheet.
                mCol++;
                mCol++;
                mCol++;
                mCol++;
                mCol++;
                mCol++;

                // Additinal Hidden Fields
                mExcelView.setCellValue(mRow, mCol++, repDetail.ReservationID);
                // The reservation ID and product name land in columns 12 and 13, under the Folio
                // and Product headings.
                mExcelView.setCellValue(mRow, mCol++, SdhProduct.GetProductName(repDetail.ProductID));

                // Remembered so the next row can tell whether the group has changed, and so the
                // final subtotal can read this group's values.
                lastRepDetails = repDetail;
            }
            // Print Totals on Last Report deatil returned
            printTotals(ref dataStartRow, lastRepDetails, false, pProductTypes);
            // The grand total comes after the last group's subtotal; printTotals does not move
            // gtRow on the grand-total path.
            printTotals(ref gtRow, lastRepDetails, true, pProductTypes);
        }

        /// <summary>
        /// Writes the two heading rows of a sheet and sets each column's format, font size,
        /// alignment and width. It leaves mRow on row 2 and mCol past the last heading. The year
        /// labels come from the start date moved back two years.
        /// </summary>
        private void printReportHeader(String pTypeName)
        {
            int i;
            // Top most header
            int compareDaysInMonth = DateTime.DaysInMonth(mStartDate.Year - 2, mStartDate.Month);
            // The comparison start is the same day two years earlier, clamped to that month's
            // length: 29 February 2024 becomes 28 February 2022.
            DateTime compareStart = new DateTime(mStartDate.Year - 2, mStartDate.Month, (compareDaysInMonth < mStartDate.Day ? compareDaysInMonth : mStartDate.Day));

            mCol = 1;
            // Each sheet starts writing at row 1, whatever row the previous sheet ended on.
            mRow = 1;

            // Set Title Row
            mExcelView.setRowFontBold(mRow);
            mRow++;

            // Set Header Row
            mExcelView.setRowFontBold(mRow);
            // Marks row 2 as the column heading row for the workbook builder.
            mExcelView.addRowToColumnHeadersRange(mRow);

            mExcelView.setColFormat(mCol, "@"); //Label
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 20);
            mExcelView.setCellValue(mRow, mCol++, pTypeName);

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "Room Nights");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "Bed Nights");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "% of BN");

            mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setCellValue(mRow, mCol++, "Nett Amount");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "% of Nett");

            // Group titles go into row 1 above their columns: "BN" over the two prior-year columns
            // and "Fluctuation" over the two year-on-year columns. The cursor steps up a row to
            // write each title and then steps back down.
            mRow--;
            mExcelView.setCellValue(mRow, mCol, "BN");
            mRow++;

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            // Heading of the bed-night column for the first comparison window, two years before
            // the start year.
            mExcelView.setCellValue(mRow, mCol++, compareStart.Year.ToString());

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, (compareStart.Year + 1).ToString());

            mRow--;
            mExcelView.setCellValue(mRow, mCol, "Fluctuation");
            mRow++;

            mExcelView.setColFormatText(mCol);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);

            i = compareStart.Year;
            // Season label. The tail of the next year is cut at the current year's length minus
            // two, so 2022 gives "2022/23".
            mExcelView.setCellValue(mRow, mCol++, i.ToString() + "/" + (i + 1).ToString().Substring(i.ToString().Length - 2));

            mExcelView.setColFormatText(mCol);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);

            i = compareStart.Year + 1;
            mExcelView.setCellValue(mRow, mCol++, i.ToString() + "/" + (i + 1).ToString().Substring(i.ToString().Length - 2));

            mExcelView.setColFormatText(mCol);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            // Label spanning the first comparison year to the start year, such as "2022-2024"; its
            // column holds the sum of the two fluctuations.
            mExcelView.setCellValue(mRow, mCol++, compareStart.Year.ToString() + "-" + mStartDate.Year.ToString());

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "Folio");

            mExcelView.setColFormat(mCol, "@");
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setCellValue(mRow, mCol++, "Product");

            // Merges and centres the row-1 cells over columns 9–10 and 7–8, where "Fluctuation"
            // and "BN" were written.
            mExcelView.mergeAndAlign(1, 9, 1, 10, XLDrawingHorizontalAlignment.Center, XLDrawingVerticalAlignment.Center);
            mExcelView.mergeAndAlign(1, 7, 1, 8, XLDrawingHorizontalAlignment.Center, XLDrawingVerticalAlignment.Center);
        }

        /// <summary>
        /// Builds and runs one SQL query for a sheet type and maps each result row to a
        /// ReportDetails. There is one result row per reservation, split further by reservation
        /// type when complimentary reservations are excluded, and the rows are ordered by group
        /// name so that generateReport can subtotal consecutive rows. A type that matches none of
        /// the four branches returns null before any query is run.
        /// </summary>
        private async Task<List<ReportDetails>> getData(SuReservationAnalysisReportType pType, List<TypeStruct> pProductTypes)
        {
            List<ReportDetails> data = new List<ReportDetails>();
            ReportDetails lD;
            PreviousBedNightDetails pBN;
            DateTime endTempDate = mEndDate;
            DateTime startTempDate = mStartDate;
            // The first comparison window is the range's start and end moved back two years, each
            // day clamped to the length of its month.
            int daysInMonth = DateTime.DaysInMonth(startTempDate.Year - 2, startTempDate.Month);
            DateTime compareStart = new DateTime(startTempDate.Year - 2, startTempDate.Month, (daysInMonth < startTempDate.Day ? daysInMonth : startTempDate.Day));
            daysInMonth = DateTime.DaysInMonth(endTempDate.Year - 2, endTempDate.Month);
            DateTime compareEnd = new DateTime(endTempDate.Year - 2, endTempDate.Month, (daysInMonth < endTempDate.Day ? daysInMonth : endTempDate.Day));
            decimal subTotal;
            decimal rebateTotal;
            decimal mealsTotal;

            // Correlated subqueries that turn the current reservation y into its group name. Each
            // serves as the selected name column, and the same lookups, applied to the comparison
            // alias, match prior-year reservations to the same group.
            string nationalityTable = "(SELECT " + SdlCache.GetSharedTableName("SlCountries") + ".Name FROM " + SdlCache.GetSharedTableName("SlCountries") + " WITH (NOLOCK) WHERE " + SdlCache.GetSharedTableName("SlCountries") + ".CountryID = (SELECT TOP 1 " + SdlCache.GetSharedTableName("SdContacts") + ".CountryID FROM " + SdlCache.GetSharedTableName("SdContacts") + " WITH (NOLOCK) WHERE " + SdlCache.GetSharedTableName("SdContacts") + ".ContactID = y.ContactID and " + SdlCache.GetSharedTableName("SdContacts") + ".ContactID IS NOT NULL))";
            string businessSourceTable = "(SELECT SdlReferals.Name FROM SdlReferals WITH (NOLOCK) WHERE SdlReferals.ReferalID = y.ReferalID AND y.ReferalID IS NOT NULL)";
            string bookedByTable = "(SELECT " + SdlCache.GetSharedTableName("SdAccounts") + ".Name FROM " + SdlCache.GetSharedTableName("SdAccounts") + " WITH (NOLOCK) WHERE " + SdlCache.GetSharedTableName("SdAccounts") + ".AccountID = y.Other_AccountID)";
            // The company source is reached through the reservation's account, so a reservation
            // without a matching account gets no name here.
            string companySourceTable = "(SELECT " + SdlCache.GetSharedTableName("SdlCompanySources") + ".Name FROM " + SdlCache.GetSharedTableName("SdlCompanySources") + " WITH (NOLOCK) WHERE " + SdlCache.GetSharedTableName("SdlCompanySources") + ".CompanySourceID = (SELECT " + SdlCache.GetSharedTableName("SdAccounts") + ".CompanySourceID FROM " + SdlCache.GetSharedTableName("SdAccounts") + " WHERE " + SdlCache.GetSharedTableName("SdAccounts") + ".AccountID= y.Other_AccountID))";

           
            // Select Fields for the SQL Query Section
            string sqlCmd = "SELECT y.ReservationID,y.ProductID";
            // The select list is fixed as ReservationID, ProductID, group name, BedNights, Accom,
            // Conf, Comm, Year1, Year2 and RoomNights, and the reader below indexes these
            // positions 0 to 9.
            if (pType == SuReservationAnalysisReportType.CompanySource) { sqlCmd += "," + companySourceTable + " AS CompanySource"; }
            else if (pType == SuReservationAnalysisReportType.Nationality) { sqlCmd += "," + nationalityTable + " AS Nationality"; }
            else if (pType == SuReservationAnalysisReportType.BusinessSource) { sqlCmd += "," + businessSourceTable + " AS BusinessSource"; }
            else if (pType == SuReservationAnalysisReportType.BookedBy) { sqlCmd += "," + bookedByTable + " AS BookedBy"; }
            else { return null; }
            // Bed nights are the pax (adults plus three child counts) times the nights that fall
            // in the range, with the end date's night included. The cases are: stay wholly inside
            // the range, range wholly inside the stay, arrival inside the range, departure inside
            // it. Example: for 1–10 January, 2 adults staying 8–15 January fall in the third case:
            // 2 × (2 + 1) = 6.
            sqlCmd += ",CASE WHEN ((@startDate <= y.DateArrival) AND (@endDate >= y.DateDepart)) THEN SUM((y.Adults + y.Child1 + y.Child2 + y.Child3) * DATEDIFF(DAY, y.DateArrival, y.DateDepart)) ELSE CASE WHEN ((@startDate > y.DateArrival) AND (@endDate < y.DateDepart)) THEN SUM((y.Adults + y.Child1 + y.Child2 + y.Child3) * (DATEDIFF(DAY, @startDate, @endDate) + 1)) ELSE CASE WHEN (@startDate <= y.DateArrival) THEN SUM((y.Adults + y.Child1 + y.Child2 + y.Child3) * (DATEDIFF(DAY, y.DateArrival, @endDate) + 1)) ELSE CASE WHEN (@endDate >= y.DateArrival) THEN SUM((y.Adults + y.Child1 + y.Child2 + y.Child3) * DATEDIFF(DAY, @startDate, y.DateDepart)) ELSE SUM((y.Adults + y.Child1 + y.Child2 + y.Child3) * DATEDIFF(DAY, y.DateArrival, y.DateDepart)) end end end end AS BedNights";
            // Accommodation revenue is the sum of this reservation's uncancelled transactions on
            // accommodation-type products. The outer WHERE already requires the stay to overlap
            // the range, so the first WHEN holds for every row returned, and these amounts are not
            // limited by their effective date.
            sqlCmd += ",(SELECT SUM(transAmount) FROM (SELECT CASE WHEN((y.DateDepart >= @startDate) AND (y.DateArrival <= @endDate)) " +
                                "\n    THEN SdTrans.Amount " +
                                " WHEN(SdTrans.ReservationID in (SELECT R.Group_ReservationID FROM SdReservations R)) THEN SdTrans.Amount ELSE 0 end " +
                                " AS transAmount FROM SdTransactions AS SdTrans " +
                                "\n\t\tWHERE SdTrans.Cancel_TransactionID IS NULL AND ProductID IS NOT NULL AND ProductID IN(SELECT ProductID FROM SdlProducts WITH (NOLOCK) WHERE ProductTypeID IN (SELECT ProductTypeID FROM SdlProductTypes WITH (NOLOCK) WHERE ProductTypeType = " + ((int)EnuProductType.Accommodation).ToString() + ")) AND SdTrans.ReservationID = y.ReservationID) AS innerTrans) AS Accom";
            // Facilities-type transactions of this reservation, counted only when their effective
            // date falls inside the range.
            sqlCmd += ",(SELECT SUM(transAmount) FROM (SELECT CASE WHEN((SdTrans.DateEffective >= @startDate) AND (SdTrans.DateEffective <= @endDate)) " +
		                        "\n\t\tTHEN SdTrans.Amount" +
		                        "\tELSE 0 end AS transAmount FROM SdTransactions AS SdTrans " +
		                        "\n\t\tWHERE SdTrans.Cancel_TransactionID IS NULL AND ProductID IS NOT NULL AND ProductID IN(SELECT ProductID FROM SdlProducts WITH (NOLOCK) WHERE ProductTypeID IN (SELECT ProductTypeID FROM SdlProductTypes WITH (NOLOCK) WHERE ProductTypeType = " + ((int)EnuProductType.Facilities).ToString() + ")) AND SdTrans.ReservationID = y.ReservationID) AS innerTrans) AS Conf";
            // Commission-expense transactions of this reservation, counted only when effective
            // inside the range; the net amount adds this column to the two sums before it.
            sqlCmd += ",(SELECT SUM(transAmount) FROM (SELECT CASE WHEN((SdTrans.DateEffective >= @startDate) AND (SdTrans.DateEffective <= @endDate)) " +
                                    "\n\t\t\t\t\tTHEN SdTrans.Amount" +
                                    "\tELSE 0 end AS transAmount FROM SdTransactions AS SdTrans WITH (NOLOCK) WHERE SdTrans.Cancel_TransactionID IS NULL AND SdTrans.ExpenseTypeID=" + ((int)EnuTransactionExpenseType.Commission).ToString() + " AND SdTrans.ReservationID = y.ReservationID) AS innerTrans) AS Comm";
            // Prior-year bed nights for the whole group, not only this reservation. The same four
            // bed-night cases are applied to each matching reservation in the first comparison
            // window, and the results are summed. Every reservation with the same group key
            // therefore carries the same Year1 value, which is why printTotals can read it from
            // one row of the group.
            sqlCmd += ",(SELECT SUM(BedNights1) AS TotalBedNights1 FROM " +
                                "\n\t\t\t\t\t  (SELECT CASE WHEN ((@compareYear1Start <= Year1Res.DateArrival) AND (@compareYear1End >= Year1Res.DateDepart))" +
                                "\n\t\t\t\t\t\t\t\t THEN (SUM((Year1Res.Adults + Year1Res.Child1 + Year1Res.Child2 + Year1Res.Child3) * DATEDIFF(DAY, Year1Res.DateArrival, Year1Res.DateDepart)))" +
                                "ELSE CASE WHEN ((@compareYear1Start > Year1Res.DateArrival) AND (@compareYear1End < Year1Res.DateDepart))" +
                                "\n\t\t\t\t\t\t\t\t THEN (SUM((Year1Res.Adults + Year1Res.Child1 + Year1Res.Child2 + Year1Res.Child3) * (DATEDIFF(DAY, @compareYear1Start, @compareYear1End) + 1)))" +
                                "ELSE CASE WHEN (@compareYear1Start <= Year1Res.DateArrival)" +
                                "\n\t\t\t\t\t\t\t\t THEN (SUM((Year1Res.Adults + Year1Res.Child1 + Year1Res.Child2 + Year1Res.Child3) * (DATEDIFF(DAY, Year1Res.DateArrival, @compareYear1End) + 1)))" +
                                "ELSE CASE WHEN (@compareYear1End >= Year1Res.DateArrival)" +
                                "\n\t\t\t\t\t\t\t\t THEN (SUM((Year1Res.Adults + Year1Res.Child1 + Year1Res.Child2 + Year1Res.Child3) * DATEDIFF(DAY, @compareYear1Start, Year1Res.DateDepart)))" +
                                "\n\t\t\t\t\t\t\t\t ELSE (SUM((Year1Res.Adults + Year1Res.Child1 + Year1Res.Child2 + Year1Res.Child3) * DATEDIFF(DAY, Year1Res.DateArrival, Year1Res.DateDepart)))" +
                                "\n\t\t\t\t\t\t\t\t end end end end AS BedNights1" +
                                "\n\t\t\t\t\t\tFROM SdReservations AS Year1Res WITH (NOLOCK)" +
                                "\n\t\t\t\t\t\tWHERE ((Year1Res.DateDepart > @compareYear1Start) AND (Year1Res.DateArrival <= @compareYear1End))" +
                                "\n\t\t\t\t\t\tAND (Year1Res.IsConference = 0)" +
                                "\n\t\t\t\t\t\tAND (Year1Res.IsActive = 1) " +
                                "\n\t\t\t\t\t\tAND (Year1Res.ReservationStatusID <> " +(int)EnuReservationStatusType.Cancelled +") AND (Year1Res.IsConfRoom = 0)" +
                                "\n\t\t\t\t\t\tAND (Year1Res.NoShow = 0) AND (Year1Res.TempStorage = 0) AND (Year1Res.VenueID = @venueID)";
            // The group key is matched per report type, as the sheet groups its rows. Account
            // matches treat NULL as -1 and name matches treat NULL as '', so reservations with no
            // account or no name match each other.
            if (pType == SuReservationAnalysisReportType.CompanySource) { sqlCmd += " AND (ISNULL(" + companySourceTable.Replace("y.Other_AccountID", "Year1Res.Other_AccountID") + ", '') = ISNULL(" + companySourceTable + ", ''))"; }
            else if (pType == SuReservationAnalysisReportType.Nationality) { sqlCmd += " AND ISNULL((SELECT " + SdlCache.GetSharedTableName("SlCountries") + ".Name FROM " + SdlCache.GetSharedTableName("SlCountries") + " WITH (NOLOCK) WHERE " + SdlCache.GetSharedTableName("SlCountries") + ".CountryID = (SELECT TOP 1 " + SdlCache.GetSharedTableName("SdContacts") + ".CountryID FROM " + SdlCache.GetSharedTableName("SdContacts") + " WITH (NOLOCK) WHERE " + SdlCache.GetSharedTableName("SdContacts") + ".ContactID = Year1Res.ContactID and " + SdlCache.GetSharedTableName("SdContacts") + ".ContactID IS NOT NULL)), '') = ISNULL(" + nationalityTable + ", '')" ; }
            else if (pType == SuReservationAnalysisReportType.BusinessSource) { sqlCmd += " AND ISNULL((SELECT SdlReferals.Name FROM SdlReferals WITH (NOLOCK) WHERE SdlReferals.ReferalID = Year1Res.ReferalID AND Year1Res.ReferalID IS NOT NULL), '') = ISNULL(" + businessSourceTable + ", '')"; }
            else if (pType == SuReservationAnalysisReportType.BookedBy) { sqlCmd += "AND (ISNULL(y.Other_AccountID, -1) = ISNULL(Year1Res.Other_AccountID, -1))"; }
            // The product filter and the complimentary filter also apply to the prior years, so
            // both comparisons cover the same selection as the current range.
            sqlCmd += getSelectedParametersString("Year1Res", pProductTypes);
            // The inner rows are per reservation because each CASE needs that stay's own dates;
            // the outer SUM then folds them into one figure for the group.
            sqlCmd += " GROUP BY Year1Res.ReservationID,Year1Res.DateArrival, Year1Res.DateDepart) AS Sub1) AS Year1";
            // The second comparison window lies one year before the range and follows the same
            // rules and group matching as Year1.
            sqlCmd += ",(SELECT SUM(BedNights2) AS TotalBedNights2 FROM " +
                                "\n\t\t\t\t\t\t\t(SELECT CASE WHEN ((@compareYear2Start <= Year2Res.DateArrival) AND (@compareYear2End >= Year2Res.DateDepart))" +
                                "\n\t\t\t\t\t\t\t\t THEN (SUM((Year2Res.Adults + Year2Res.Child1 + Year2Res.Child2 + Year2Res.Child3) * DATEDIFF(DAY, Year2Res.DateArrival, Year2Res.DateDepart)))" +
                                "ELSE CASE WHEN ((@compareYear2Start > Year2Res.DateArrival) AND (@compareYear2End < Year2Res.DateDepart))" +
                                "\n\t\t\t\t\t\t\t\t THEN (SUM((Year2Res.Adults + Year2Res.Child1 + Year2Res.Child2 + Year2Res.Child3) * (DATEDIFF(DAY, @compareYear2Start, @compareYear2End) + 1)))" +
                                "ELSE CASE WHEN (@compareYear2Start <= Year2Res.DateArrival)" +
                                "\n\t\t\t\t\t\t\t\t THEN (SUM((Year2Res.Adults + Year2Res.Child1 + Year2Res.Child2 + Year2Res.Child3) * (DATEDIFF(DAY, Year2Res.DateArrival, @compareYear2End) + 1)))" +
                                "ELSE CASE WHEN (@compareYear2End >= Year2Res.DateArrival)" +
                                "\n\t\t\t\t\t\t\t\t THEN (SUM((Year2Res.Adults + Year2Res.Child1 + Year2Res.Child2 + Year2Res.Child3) * DATEDIFF(DAY, @compareYear2Start, Year2Res.DateDepart)))" +
                                "\n\t\t\t\t\t\t\t\t ELSE (SUM((Year2Res.Adults + Year2Res.Child1 + Year2Res.Child2 + Year2Res.Child3) * DATEDIFF(DAY, Year2Res.DateArrival, Year2Res.DateDepart)))" +
                                "\n\t\t\t\t\t\t\t\t end end end end AS BedNights2" +
                                "\n\t\t\t\t\t\t\tFROM SdReservations AS Year2Res WITH (NOLOCK)" +
                                "\n\t\t\t\t\t\t\tWHERE ((Year2Res.DateDepart > @compareYear2Start) AND (Year2Res.DateArrival <= @compareYear2End))" +
                                "\n\t\t\t\t\t\t\tAND (Year2Res.IsConference = 0)" +
                                "\n\t\t\t\t\t\t\tAND (Year2Res.IsActive = 1) " +
                                "\n\t\t\t\t\t\tAND (Year2Res.ReservationStatusID <> " + (int)EnuReservationStatusType.Cancelled + ") AND (Year2Res.IsConfRoom = 0)" +
                                "\n\t\t\t\t\t\tAND (Year2Res.NoShow = 0) AND (Year2Res.TempStorage = 0) AND (Year2Res.VenueID = @venueID)";
            if (pType == SuReservationAnalysisReportType.CompanySource) { sqlCmd += " AND (ISNULL(" + companySourceTable.Replace("y.Other_AccountID", "Year2Res.Other_AccountID") + ", '') = ISNULL(" + companySourceTable + ", ''))"; }
            else if (pType == SuReservationAnalysisReportType.Nationality) { sqlCmd += " AND ISNULL((SELECT " + SdlCache.GetSharedTableName("SlCountries") + ".Name FROM " + SdlCache.GetSharedTableName("SlCountries") + " WITH (NOLOCK) WHERE " + SdlCache.GetSharedTableName("SlCountries") + ".CountryID = (SELECT TOP 1 " + SdlCache.GetSharedTableName("SdContacts") + ".CountryID FROM " + SdlCache.GetSharedTableName("SdContacts") + " WITH (NOLOCK) WHERE " + SdlCache.GetSharedTableName("SdContacts") + ".ContactID = Year2Res.ContactID and " + SdlCache.GetSharedTableName("SdContacts") + ".ContactID IS NOT NULL)), '') = ISNULL(" + nationalityTable + ", '')"; }
            else if (pType == SuReservationAnalysisReportType.BusinessSource) { sqlCmd += " AND ISNULL((SELECT SdlReferals.Name FROM SdlReferals WITH (NOLOCK) WHERE SdlReferals.ReferalID = Year2Res.ReferalID AND Year2Res.ReferalID IS NOT NULL), '') = ISNULL(" + businessSourceTable + ", '')"; }
            else if (pType == SuReservationAnalysisReportType.BookedBy) { sqlCmd += "AND (ISNULL(y.Other_AccountID, -1) = ISNULL(Year2Res.Other_AccountID, -1))"; }
            sqlCmd += getSelectedParametersString("Year2Res", pProductTypes);
            sqlCmd += " GROUP BY Year2Res.ReservationID,Year2Res.DateArrival, Year2Res.DateDepart) AS Sub1) AS Year2";
            // Room nights use the same four cases without the pax factor. Example: for 1–10
            // January, a stay from 28 December to 4 January falls in the fourth case: DATEDIFF
            // from 1 January to 4 January is 3.
            sqlCmd += ",CASE WHEN ((@startDate <= y.DateArrival) AND (@endDate >= y.DateDepart)) THEN DATEDIFF(DAY, y.DateArrival, y.DateDepart) ELSE CASE WHEN ((@startDate > y.DateArrival) AND (@endDate < y.DateDepart)) THEN (DATEDIFF(DAY, @startDate, @endDate) + 1) ELSE CASE WHEN (@startDate <= y.DateArrival) THEN (DATEDIFF(DAY, y.DateArrival, @endDate) + 1) ELSE CASE WHEN (@endDate >= y.DateArrival) THEN DATEDIFF(DAY, @startDate, y.DateDepart) ELSE DATEDIFF(DAY, y.DateArrival, y.DateDepart) end end end end AS RoomNights";
            
            // Main selection: reservations at the active venue whose stay overlaps the range,
            // meaning they depart after the start and arrive by the end. Inactive, conference,
            // conference-room, linked-conference, no-show, temporary and cancelled reservations
            // are left out.
            sqlCmd += " FROM SdReservations AS y WITH (NOLOCK) WHERE " +
                        "\n\t\t\t\t\t\t((y.DateDepart > @startDate) AND (y.DateArrival <= @endDate)) AND y.IsActive="+ DatabaseHandlers.DatabaseHandler.SQLBoolean(true) 
                        + " AND y.IsConference="+DatabaseHandlers.DatabaseHandler.SQLBoolean(false)
                        + " AND y.IsConfRoom="+ DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " AND y.Conf_ReservationID IS NULL AND y.NoShow=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false) + " AND y.TempStorage=" + DatabaseHandlers.DatabaseHandler.SQLBoolean(false)+" AND y.VenueID="+SdlCache.ActiveVenue.VenueID.ToString()
                        +" AND y.ReservationStatusID <> "+((int)EnuReservationStatusType.Cancelled).ToString()+
                        getSelectedParametersString("y", pProductTypes) + " GROUP BY y.ReservationID, y.ProductID, y.DateArrival, y.DateDepart,";
            // The group key column has to be in GROUP BY because the name subqueries read it from
            // y. Ordering by the name keeps each group's rows together for the subtotals.
            if (pType == SuReservationAnalysisReportType.CompanySource) { sqlCmd += " y.Other_AccountID"+(checkBoxInclCompTypes ? "" : ", y.ReservationTypeID") + " ORDER BY CompanySource"; }
            else if (pType == SuReservationAnalysisReportType.Nationality) { sqlCmd += " y.ContactID" + (checkBoxInclCompTypes ? "" : ", y.ReservationTypeID") + " ORDER BY Nationality"; }
            else if (pType == SuReservationAnalysisReportType.BusinessSource) { sqlCmd += " y.ReferalID" + (checkBoxInclCompTypes ? "" : ", y.ReservationTypeID") + " ORDER BY BusinessSource"; }
            else if (pType == SuReservationAnalysisReportType.BookedBy) { sqlCmd += " y.Other_AccountID" + (checkBoxInclCompTypes ? "" : ", y.ReservationTypeID") + " ORDER BY BookedBy"; }

            // Remove tabs, new lines and return characters
            sqlCmd = sqlCmd.Replace("\n", " ");
            // Flattens the query onto one line; SQL treats line breaks, tabs and spaces alike, so
            // this does not change what the query means.
            sqlCmd = sqlCmd.Replace("\t", " ");
            sqlCmd = sqlCmd.Replace("\r", " ");
            
            try
            {
                
                // Build parameter list
                var parameters = new List<DBParam>();
                // The range dates go in as parameters. The venue appears as a literal in the main
                // WHERE, and @venueID serves the prior-year subqueries.
                parameters.Add(new DBParam { Name = "@startDate", Value = startTempDate, DBType = DbType.DateTime });
                parameters.Add(new DBParam { Name = "@endDate", Value = endTempDate, DBType = DbType.DateTime });
                parameters.Add(new DBParam { Name = "@venueID", Value = SdlCache.ActiveVenue.VenueID, DBType = DbType.Int32 });

                daysInMonth = DateTime.DaysInMonth(compareStart.Year, compareStart.Month);
                int compareDateDay = (daysInMonth < compareStart.Day ? daysInMonth : compareStart.Day);
                parameters.Add(new DBParam { Name = "@compareYear1Start", Value = new DateTime(compareStart.Year, compareStart.Month, compareDateDay), DBType = DbType.DateTime });


                daysInMonth = DateTime.DaysInMonth(compareEnd.Year, compareEnd.Month);
                compareDateDay = (daysInMonth < compareEnd.Day ? daysInMonth : compareEnd.Day);
                parameters.Add(new DBParam { Name = "@compareYear1End", Value = new DateTime(compareEnd.Year, compareEnd.Month, compareDateDay), DBType = DbType.DateTime });

                // The second window adds one year to the first window's dates and clamps the day
                // again. Example: an end of 29 February 2024 gives a first-window end of 28
                // February 2022 and a second-window end of 28 February 2023.
                daysInMonth = DateTime.DaysInMonth(compareStart.Year + 1, compareStart.Month);
                compareDateDay = (daysInMonth < compareStart.Day ? daysInMonth : compareStart.Day);
                parameters.Add(new DBParam { Name = "@compareYear2Start", Value = new DateTime((compareStart.Year + 1), compareStart.Month, compareDateDay), DBType = DbType.DateTime });

                daysInMonth = DateTime.DaysInMonth(compareEnd.Year + 1, compareEnd.Month);
                compareDateDay = (daysInMonth < compareEnd.Day ? daysInMonth : compareEnd.Day);
                parameters.Add(new DBParam { Name = "@compareYear2End", Value = new DateTime((compareEnd.Year + 1), compareEnd.Month, compareDateDay), DBType = DbType.DateTime });

                if (sqlCmd.Length > 0)
                {
                    // Rows are read by position, so the order of the select list above must stay
                    // as it is.
                    foreach (DataRow row in HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(sqlCmd, parameters)).Rows)
                    {
                        lD = new ReportDetails();
                        lD.ReservationID = BelraBex.DBUtils.SQLObjectGetId(row[0]);
                        lD.ProductID = BelraBex.DBUtils.SQLObjectGetId(row[1]);
                        lD.Description = BelraBex.DBUtils.SQLObjectGetString(row[2]);
                        // A Booked By reservation whose account name is blank is listed as
                        // "Guest".
                        if (pType == SuReservationAnalysisReportType.BookedBy && lD.Description.Trim() == "") { lD.Description = "Guest"; }
                        // When SQLObjectGetId yields -1, the count is taken as 0; otherwise the
                        // raw value is converted to an integer.
                        lD.BedNights = BelraBex.DBUtils.SQLObjectGetId(row[3]) == -1 ? 0 : Convert.ToInt32(row[3]);
                        subTotal = BelraBex.DBUtils.SQLObjectGetDecimal(row[4]);
                        rebateTotal = BelraBex.DBUtils.SQLObjectGetDecimal(row[5]);
                        mealsTotal = BelraBex.DBUtils.SQLObjectGetDecimal(row[6]);
                        // The net amount is the sum of columns 4, 5 and 6: accommodation,
                        // facilities and commission.
                        lD.NetAmount = subTotal + rebateTotal + mealsTotal;
                        lD.PreviousYearsBedNights = new List<PreviousBedNightDetails>();

                        // Prior-year figures are stored in window order: index 0 is two years back
                        // and index 1 is one year back, and printTotals reads them by these
                        // indexes.
                        pBN = new PreviousBedNightDetails();
                        pBN.Year = compareStart.Year;
                        pBN.BedNights = BelraBex.DBUtils.SQLObjectGetId(row[7]) == -1 ? 0 : Convert.ToInt32(row[7]);
                        lD.PreviousYearsBedNights.Add(pBN);

                        pBN = new PreviousBedNightDetails();
                        pBN.Year = compareStart.Year + 1;
                        pBN.BedNights = BelraBex.DBUtils.SQLObjectGetId(row[8]) == -1 ? 0 : Convert.ToInt32(row[8]);
                        lD.PreviousYearsBedNights.Add(pBN);

                        lD.RoomNights = BelraBex.DBUtils.SQLObjectGetId(row[9]) == -1 ? 0 : Convert.ToInt32(row[9]);

                        data.Add(lD);
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                // Rethrows with the same message and keeps the original exception as the inner
                // exception.
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// Returns an SQL fragment, beginning with " AND", that limits the given alias to the
        /// selected products. Unless complimentary types are included, it also drops complimentary
        /// reservations. Example: selected products 5 and 9 with alias y give " AND (y.ProductID =
        /// 5 OR y.ProductID = 9)".
        /// </summary>
        private string getSelectedParametersString(string pTableAlias, List<TypeStruct> pProductTypes)
        {
            string stringParams = "";
            if (pProductTypes.Count > 0)
            {
                foreach (SdhProductModel Prod in SdlCache.Products)
                {
                    if (Prod.IsActive) {
                        if (SdhProduct.IsAccommodation(Prod.ProductID) || SdhProduct.IsConference(Prod.ProductID)) {
                            // Adds an active accommodation or conference product only when its
                            // type is found in the selection with a TypeID above zero.
                            if (pProductTypes.Find(PT => PT.TypeID == Prod.ProductTypeID).TypeID > 0) { stringParams += pTableAlias + ".ProductID = " + Prod.ProductID.ToString() + " OR "; }
                        }
                    }
                }
            }

            if (!String.IsNullOrEmpty(stringParams.Trim()))
            {
                // Removes the trailing " OR " that the loop leaves behind, which is four
                // characters.
                stringParams = stringParams.Substring(0, stringParams.Length - 4);
                stringParams = " AND (" + stringParams + ")";
            }
            else
            {
                // When no product qualifies, the filter requires a NULL product, which excludes
                // every reservation that has a product.
                stringParams = " AND " + pTableAlias + ".ProductID IS NULL";
            }

            //Include Complimentary?
            if (!checkBoxInclCompTypes ) { stringParams += " AND " + pTableAlias + ".ReservationTypeID <>" + ((int)EnuReservationType.Complimentary).ToString(); }
            return stringParams;
        }

        /// <summary>
        /// Writes one bold totals row below the current row. For a subtotal, it sums columns 2 to 6
        /// from startRow to the row above and then moves startRow past this row, so the caller's
        /// next group starts below it. For the grand total, it writes the stored totals instead. R
        /// supplies the label and prior-year figures for a subtotal and is not read for the grand
        /// total.
        /// </summary>
        private void printTotals(ref int startRow, ReportDetails R, Boolean pIsGrandTotal, List<TypeStruct> pProductTypes)
        {
            // Capacity is recomputed here with the same rules as in generateReport, so both
            // produce the same divisor for % of BN.
            int compPermMaxPax = 0; // Take the perm distortion to get a max pax per day
            int inHouseMaxPaxTotal;
            string prevCellName;

            foreach (SdhProductModel Prod in SdlCache.Products)
            {
                if (Prod.IsActive && !Prod.IsHidden)
                {
                    foreach (SdhProductTypeModel PT in SdlCache.ProductTypes.Where(PT => Prod.ProductTypeID == PT.ProductTypeID && pProductTypes.Exists(pPT => pPT.TypeID == PT.ProductTypeID)).ToList())
                    {
                        if (PT.IsActive && PT.IsAccommodation && !SdhProduct.IsConferenceRoom(Prod.ProductID) && SdhProduct.Is24Hours(Prod.ProductID)) { compPermMaxPax += PT.MaxPax; }
                    }
                }
            }

            inHouseMaxPaxTotal = compPermMaxPax * ((mEndDate - mStartDate).Days + 1);
            prevCellName = ""; //Reset!
            mRow++;
            mCol = 1;
            mExcelView.setRowFontBold(mRow);

            if (pIsGrandTotal) { mExcelView.setCellValue(mRow, mCol++, "Grand Total"); }
            else { mExcelView.setCellValue(mRow, mCol++, R.Description); }

            if (pIsGrandTotal)
            {
                mExcelView.setCellValue(mRow, mCol++, (mGrandTotalRoomNights));
                mExcelView.setCellValue(mRow, mCol++, (mGrandTotalBedNights));
                mExcelView.setColFormat(mCol, "0.00%");
                // The grand-total share of capacity divides the shared bed-night total by this
                // range's capacity, or by 1 when the capacity is zero.
                mExcelView.setCellFormula1(mRow, mCol, "=" + mGrandTotalBedNights.ToString() + "/" + (inHouseMaxPaxTotal <= 0 ? 1 : inHouseMaxPaxTotal).ToString());
                mCol++;
                mExcelView.setColFormat(mCol, mExcelView.getCurrencyFormat());
                mExcelView.setCellValue(mRow, mCol++, mGrandTotalNetAmount);
                mExcelView.setColFormat(mCol, "0.00%");
                // The grand net amount divided by itself gives 100% whenever that amount is
                // positive.
                mExcelView.setCellFormula1(mRow, mCol, "=" + mExcelView.getCellName(mRow, mCol-1) + "/" + (mGrandTotalNetAmount <= 0 ? 1 : mGrandTotalNetAmount).ToString(CultureInfo.InvariantCulture));
                mCol++;
            }
            else
            {
                // Summing column 4 adds up the rows' capacity shares to give the group's share;
                // column 6 likewise gives the group's share of the net amount.
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol);
                mCol++;
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol);
                mCol++;
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol);
                mCol++;
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol);
                mCol++;
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol);

                mCol++;
                // Moves the caller's group start below this subtotal row, so the next group's SUM
                // ranges exclude it.
                startRow = mRow + 1;
            }
            if (!pIsGrandTotal)
            {

                mExcelView.setCellFormat(mRow, mCol, "0");
                // Prior-year bed nights come from the group's last row; reservations with the same
                // group key carry the same values, as the Year1 and Year2 subqueries produce them.
                mExcelView.setCellValue(mRow, mCol++, R.PreviousYearsBedNights[0].BedNights);
                mExcelView.setCellFormat(mRow, mCol, "0");
                mExcelView.setCellValue(mRow, mCol++, R.PreviousYearsBedNights[1].BedNights);


                mExcelView.setColFormat(mCol, "0.00%");
                prevCellName = mExcelView.getCellName(mRow, mCol - 2);
                // Change from the older prior year to the newer one, relative to the older. When
                // the older is zero or less, the newer becomes the divisor, and 1 is used if both
                // are. Example: 100 then 120 gives 20%.
                mExcelView.setCellFormulaR1C1(mRow, mCol, "=(+" + mExcelView.getCellName(mRow, mCol - 1) + "-" + prevCellName + ")/IF(" + prevCellName + "<=0,IF(" + mExcelView.getCellName(mRow, mCol - 1) + "<=0,1," + mExcelView.getCellName(mRow, mCol - 1) + ")," + prevCellName + ")");
                mCol++;

                mExcelView.setColFormat(mCol, "0.00%");
                prevCellName = mExcelView.getCellName(mRow, mCol - 2);
                // Compares the current bed nights in column 3, seven columns back, with the
                // previous year in column 8. Example: 150 against 120 gives 25%; with the example
                // above, the next column shows 45%.
                mExcelView.setCellFormulaR1C1(mRow, mCol, "=(+" + mExcelView.getCellName(mRow, mCol - 7) + "-" + prevCellName + ")/IF(" + prevCellName + "<=0,IF(" + mExcelView.getCellName(mRow, mCol - 7) + "<=0,1," + mExcelView.getCellName(mRow, mCol - 7) + ")," + prevCellName + ")");
                mCol++;

                mExcelView.setColFormat(mCol, "0.00%");
                // Total is the sum of the first 2 for the year
                mExcelView.setCellFormulaR1C1(mRow, mCol, "=" + mExcelView.getCellName(mRow, mCol - 2) + "+" + mExcelView.getCellName(mRow, mCol - 1));
                mCol++;
            }
            else
            {

                // The grand total sums the prior-year columns from just under the heading to the
                // row above. Data rows leave those columns blank, so only the subtotal rows
                // contribute.
                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol);
                mCol++;

                mExcelView.setCellSumFormula(mRow, mCol, startRow, mCol, mRow - 1, mCol);
                mCol++;

                mExcelView.setColFormat(mCol, "0.00%");
                prevCellName = mExcelView.getCellName(mRow, mCol - 2);
                // These fluctuation formulas match the ones on subtotal rows but refer to the
                // summed cells on this row.
                mExcelView.setCellFormulaR1C1(mRow, mCol, "=(+" + mExcelView.getCellName(mRow, mCol - 1) + "-" + prevCellName + ")/IF(" + prevCellName + "<=0,IF(" + mExcelView.getCellName(mRow, mCol - 1) + "<=0,1," + mExcelView.getCellName(mRow, mCol - 1) + ")," + prevCellName + ")");
                mCol++;

                mExcelView.setColFormat(mCol, "0.00%");
                prevCellName = mExcelView.getCellName(mRow, mCol - 2);
                mExcelView.setCellFormulaR1C1(mRow, mCol, "=(+" + mExcelView.getCellName(mRow, mCol - 7) + "-" + prevCellName + ")/IF(" + prevCellName + "<=0,IF(" + mExcelView.getCellName(mRow, mCol - 7) + "<=0,1," + mExcelView.getCellName(mRow, mCol - 7) + ")," + prevCellName + ")");
                mCol++;

                mExcelView.setColFormat(mCol, "0.00%");
                // Total is the sum of the first 2 for the year
                mExcelView.setCellFormulaR1C1(mRow, mCol, "=" + mExcelView.getCellName(mRow, mCol - 2) + "+" + mExcelView.getCellName(mRow, mCol - 1));
                mCol++;
            }
        }
    }
}
