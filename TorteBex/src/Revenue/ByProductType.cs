/*
 * Builds a spreadsheet of revenue totals per active product type, per levy, per payment type and
 * per non-refund expense type, each in five columns groups: the report day, the same day last
 * year, month to date, year to date and last year to date. ByProductTypeReport resets the sheet
 * cursor and calls Revenue, then converts the sheet into the returned report. Revenue works out
 * the five date windows from the venue's year-end month and loads transactions once into two
 * in-memory lists, one ranged on DateEffective and one on BankDate. Each item's five sums come
 * from getTaxAmount filtering those lists with a predicate, and each row written also adds into
 * shared section-total fields. The sheet calls must run in order: header, value rows, then totals,
 * which writes and zeroes those fields; mRow and mCol are the shared cursor.
 */
using ClosedXML.Excel;

namespace TorteBex.Revenue
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using Infrastructure.Common;
  using Infrastructure.Common.Models;
  using Infrastructure.Common.Structs;
  using BelraBex;



  public class ByProductType
  {
    /// <summary>
    /// Read once when the object is built; Revenue takes the year-end month from here.
    /// </summary>
    private GarletorVenueInfoModel mActiveVenue = GarletorCache.ActiveVenue;
    /// <summary>
    /// Sheet being filled; created anew on each ByProductTypeReport call.
    /// </summary>
    private ClosedXML mExcelView;
    /// <summary>
    /// mCol and mRow are the 1-based cell cursor shared by every print method; each row writer
    /// resets mCol to 1 and moves mRow on when done.
    /// </summary>
    private int mCol;
    private int mRow;
    private DateTime mStartDate;

    /// <summary>
    /// One window's figures: InclTax is the summed Amount, Tax the summed tax columns and ExclTax
    /// their difference.
    /// </summary>
    private struct TaxAmountStruct
    {
      public int Quantity;
      public decimal ExclTax;
      public decimal InclTax;
      public decimal Tax;
    }

    /// <summary>
    /// One transaction as loaded by loadCache; each ID is -1 when the row has none.
    /// </summary>
    private struct TransactionCacheRow
    {
      public DateTime DateEffective;
      public DateTime BankDate;
      public int SalesProductTypeID;
      public int LevyID;
      public int PaymentTypeID;
      public int ExpenseTypeID;
      public decimal Amount;
      public decimal Tax;
      public int Quantity;
    }

    /// <summary>
    /// Running section totals, one per date window, filled by addToRevenueTotals and written then
    /// zeroed by printRevenueTotals. As fields they start at zero.
    /// </summary>
    private TaxAmountStruct mCurrent;
    private TaxAmountStruct mCurrentLY;
    private TaxAmountStruct mMonthToDay;
    private TaxAmountStruct mYearToDay;
    private TaxAmountStruct mLYToDay;

    // True when getTaxAmount should filter on BankDate, false for DateEffective.
    private bool mIsByBankDate;

    /// <summary>
    /// Filled once per Revenue call by loadCache; mEffectiveDateCache holds rows whose
    /// DateEffective is in range, mBankDateCache rows whose BankDate is.
    /// </summary>
    private List<TransactionCacheRow> mEffectiveDateCache;
    private List<TransactionCacheRow> mBankDateCache;

    public ReportModel ByProductTypeReport(DateTime pStartDate)
    {
      string rFileName;
      List<string> rReportHeaders = new List<string>();


      rFileName = "Revenue by Categories";
      rReportHeaders.Add("Revenue by Categories");
      rReportHeaders.Add("This report generates a list of all revenue received from products, levies, payments and expenses and gives a comparison of todays date, last month today and last year today.");
      rReportHeaders.Add("Items are grouped by product types.");


      // A fresh sheet each call, with the cursor at the top-left cell, so a second call does not
      // append to the first report.
      mExcelView = new ClosedXML("Revenue by Categories");

      mCol = 1;
      mRow = 1;
      mStartDate = pStartDate;



      Revenue();



      // The same date is passed as both start and end of the report period.
      return ReportConverter.Converter.ConvertFromExcel(mExcelView, rFileName, rReportHeaders, pStartDate, pStartDate);
    }

    private void Revenue()
    {
      // Reused for every item; each getTaxAmount call overwrites all four fields through its out
      // parameters, so nothing carries over from the previous item.
      TaxAmountStruct rCurrent = new TaxAmountStruct();
      TaxAmountStruct rCurrentLY = new TaxAmountStruct();
      TaxAmountStruct rMonthToDay = new TaxAmountStruct();
      TaxAmountStruct rYearToDay = new TaxAmountStruct();
      TaxAmountStruct rLYToDay = new TaxAmountStruct();

      DateTime rYearEndDate;
      // YearEnd is a month number. If it falls on or after the report month, the year ends in the
      // report's year, otherwise in the next. Example: report 15 Mar 2024 with YearEnd 6 gives 30
      // Jun 2024; with YearEnd 2 it gives 28 Feb 2025.
      if (mActiveVenue.YearEnd >= mStartDate.Month)
      {
        rYearEndDate = new DateTime(mStartDate.Year, mActiveVenue.YearEnd, 1);
        // First of the year-end month plus one month minus one day is that month's last day, which
        // handles 28, 29, 30 and 31 day months alike.
        rYearEndDate = rYearEndDate.AddMonths(1);
        rYearEndDate = rYearEndDate.AddDays(-1);
      }
      else
      {
        rYearEndDate = new DateTime(mStartDate.Year + 1, mActiveVenue.YearEnd, 1);
        rYearEndDate = rYearEndDate.AddMonths(1);
        rYearEndDate = rYearEndDate.AddDays(-1);
      }


      DateTime rThisDayStart = mStartDate.Date;
      // One second before the next midnight, so the window runs from 00:00:00 to 23:59:59 of the
      // report day.
      DateTime rThisDayEnd = mStartDate.Date.AddDays(1).AddSeconds(-1);

      DateTime rThisDayStartLY = mStartDate.Date.AddYears(-1);
      // AddYears(-1) on 29 Feb gives 28 Feb, so a leap-day report compares with 28 Feb of the year
      // before.
      DateTime rThisDayEndLY = mStartDate.AddYears(-1).Date.AddDays(1).AddSeconds(-1);

      DateTime rMonthToDateStart = new DateTime(this.mStartDate.Year, this.mStartDate.Month, 1);
      DateTime rMonthToDayEnd = mStartDate.Date.AddDays(1).AddSeconds(-1);

      // Day after the year end, one year back. With YearEnd 6 and report 15 Mar 2024 this is 1 Jul
      // 2023; with YearEnd 2 it is 1 Mar 2024, the same as the month-to-date start.
      DateTime rYearToDateStart = rYearEndDate.AddDays(1).AddYears(-1);
      DateTime rYearToDateEnd = mStartDate.Date.AddDays(1).AddSeconds(-1);

      // Two years back from the day after year end: 1 Jul 2022 and 1 Mar 2023 for the two examples
      // above. This is the earliest start of the five windows, so the caches below begin here.
      DateTime rYearToDateStartLY = rYearEndDate.AddDays(1).AddYears(-2);
      DateTime rYearToDateEndLY = mStartDate.AddYears(-1).Date.AddDays(1).AddSeconds(-1);

      // Preload DateEffective + BankDate caches from the last-year YTD start through the end of the report day.
      // The getTaxAmount / getBankDateTaxAmount calls below filter these caches in memory.
      mEffectiveDateCache = loadCache("DateEffective", rYearToDateStartLY, rThisDayEnd);
      // Both caches must be loaded before any getTaxAmount call, which reads them without
      // checking.
      mBankDateCache = loadCache("BankDate", rYearToDateStartLY, rThisDayEnd);


      // *******************************************************************************6
      if (GarletorCache.SalesProductTypes != null)
      {
        // Each section writes its own header row, so column formats are applied again to the same
        // columns.
        printRevenueHeader("Product Types - By Effective Date");

        foreach (SalesProductTypeModel lSalesProductType in GarletorCache.SalesProductTypes)
        {
          if (lSalesProductType.IsActive == true)
          {
            int rSalesProdTypeId = lSalesProductType.SalesProductTypeID;
            // The filter runs inside getTaxAmount before the loop moves on, so it always sees this
            // item's ID. Inactive product types get no row.
            getTaxAmount(rThisDayStart, rThisDayEnd, r => r.SalesProductTypeID == rSalesProdTypeId, out rCurrent.Quantity, out rCurrent.ExclTax, out rCurrent.Tax, out rCurrent.InclTax);
            getTaxAmount(rThisDayStartLY, rThisDayEndLY, r => r.SalesProductTypeID == rSalesProdTypeId, out rCurrentLY.Quantity, out rCurrentLY.ExclTax, out rCurrentLY.Tax, out rCurrentLY.InclTax);
            getTaxAmount(rMonthToDateStart, rMonthToDayEnd, r => r.SalesProductTypeID == rSalesProdTypeId, out rMonthToDay.Quantity, out rMonthToDay.ExclTax, out rMonthToDay.Tax, out rMonthToDay.InclTax);
            getTaxAmount(rYearToDateStart, rYearToDateEnd, r => r.SalesProductTypeID == rSalesProdTypeId, out rYearToDay.Quantity, out rYearToDay.ExclTax, out rYearToDay.Tax, out rYearToDay.InclTax);
            getTaxAmount(rYearToDateStartLY, rYearToDateEndLY, r => r.SalesProductTypeID == rSalesProdTypeId, out rLYToDay.Quantity, out rLYToDay.ExclTax, out rLYToDay.Tax, out rLYToDay.InclTax);

            printRevenueValues(lSalesProductType.Name, lSalesProductType.Description, rCurrent, rCurrentLY, rMonthToDay, rYearToDay, rLYToDay);
          }
        }
      }

      // Writes the product type totals and zeroes the accumulators so the levy section starts from
      // zero.
      printRevenueTotals();
      // *******************************************************************************7
      if (GarletorCache.Levies != null)
      {
        printRevenueHeader("Levies - By Effective Date");

        foreach (Infrastructure.Common.Structs.LevyInfo lLevy in GarletorCache.Levies)
        {
          // Only active levies get a row.
          if (lLevy.mIsActive == true)
          {
            int rLevyId = lLevy.mLevyID;
            getTaxAmount(rThisDayStart, rThisDayEnd, r => r.LevyID == rLevyId, out rCurrent.Quantity, out rCurrent.ExclTax, out rCurrent.Tax, out rCurrent.InclTax);
            getTaxAmount(rThisDayStartLY, rThisDayEndLY, r => r.LevyID == rLevyId, out rCurrentLY.Quantity, out rCurrentLY.ExclTax, out rCurrentLY.Tax, out rCurrentLY.InclTax);
            getTaxAmount(rMonthToDateStart, rMonthToDayEnd, r => r.LevyID == rLevyId, out rMonthToDay.Quantity, out rMonthToDay.ExclTax, out rMonthToDay.Tax, out rMonthToDay.InclTax);
            getTaxAmount(rYearToDateStart, rYearToDateEnd, r => r.LevyID == rLevyId, out rYearToDay.Quantity, out rYearToDay.ExclTax, out rYearToDay.Tax, out rYearToDay.InclTax);
            getTaxAmount(rYearToDateStartLY, rYearToDateEndLY, r => r.LevyID == rLevyId, out rLYToDay.Quantity, out rLYToDay.ExclTax, out rLYToDay.Tax, out rLYToDay.InclTax);

            printRevenueValues(lLevy.mName, lLevy.mDescription, rCurrent, rCurrentLY, rMonthToDay, rYearToDay, rLYToDay);
          }
        }

        printRevenueTotals();
      }

      // *******************************************************************************8
      if (GarletorCache.PaymentTypes != null)
      {
        // Payments are matched on BankDate, so they use getBankDateTaxAmount; every payment type
        // gets a row, with no active check.
        printRevenueHeader("Payments - By Bank Date");

        foreach (GarletorPaymentTypeModel lPaymentType in GarletorCache.PaymentTypes)
        {
          int rPayTypeId = lPaymentType.PaymentTypeID;
          getBankDateTaxAmount(rThisDayStart, rThisDayEnd, r => r.PaymentTypeID == rPayTypeId, out rCurrent.Quantity, out rCurrent.ExclTax, out rCurrent.Tax, out rCurrent.InclTax);
          getBankDateTaxAmount(rThisDayStartLY, rThisDayEndLY, r => r.PaymentTypeID == rPayTypeId, out rCurrentLY.Quantity, out rCurrentLY.ExclTax, out rCurrentLY.Tax, out rCurrentLY.InclTax);
          getBankDateTaxAmount(rMonthToDateStart, rMonthToDayEnd, r => r.PaymentTypeID == rPayTypeId, out rMonthToDay.Quantity, out rMonthToDay.ExclTax, out rMonthToDay.Tax, out rMonthToDay.InclTax);
          getBankDateTaxAmount(rYearToDateStart, rYearToDateEnd, r => r.PaymentTypeID == rPayTypeId, out rYearToDay.Quantity, out rYearToDay.ExclTax, out rYearToDay.Tax, out rYearToDay.InclTax);
          getBankDateTaxAmount(rYearToDateStartLY, rYearToDateEndLY, r => r.PaymentTypeID == rPayTypeId, out rLYToDay.Quantity, out rLYToDay.ExclTax, out rLYToDay.Tax, out rLYToDay.InclTax);

          printRevenueValues(lPaymentType.Name, lPaymentType.Description, rCurrent, rCurrentLY, rMonthToDay, rYearToDay, rLYToDay);
        }

        printRevenueTotals();
      }

      //******************************************************************************************************    9
      if (GarletorCache.ExpenseTypes != null)
      {
        printRevenueHeader("Expenses - By Effective Date");

        foreach (GarletorExpenseTypeModel lExpenseType in GarletorCache.ExpenseTypes)
        {
          // Expense types flagged ShowAsRefund get no row and add nothing to the section totals.
          if (lExpenseType.ShowAsRefund == false)
          {
            int rExpTypeId = lExpenseType.ExpenseTypeID;
            getTaxAmount(rThisDayStart, rThisDayEnd, r => r.ExpenseTypeID == rExpTypeId, out rCurrent.Quantity, out rCurrent.ExclTax, out rCurrent.Tax, out rCurrent.InclTax);
            getTaxAmount(rThisDayStartLY, rThisDayEndLY, r => r.ExpenseTypeID == rExpTypeId, out rCurrentLY.Quantity, out rCurrentLY.ExclTax, out rCurrentLY.Tax, out rCurrentLY.InclTax);
            getTaxAmount(rMonthToDateStart, rMonthToDayEnd, r => r.ExpenseTypeID == rExpTypeId, out rMonthToDay.Quantity, out rMonthToDay.ExclTax, out rMonthToDay.Tax, out rMonthToDay.InclTax);
            getTaxAmount(rYearToDateStart, rYearToDateEnd, r => r.ExpenseTypeID == rExpTypeId, out rYearToDay.Quantity, out rYearToDay.ExclTax, out rYearToDay.Tax, out rYearToDay.InclTax);
            getTaxAmount(rYearToDateStartLY, rYearToDateEndLY, r => r.ExpenseTypeID == rExpTypeId, out rLYToDay.Quantity, out rLYToDay.ExclTax, out rLYToDay.Tax, out rLYToDay.InclTax);

            printRevenueValues(lExpenseType.Name, lExpenseType.Description, rCurrent, rCurrentLY, rMonthToDay, rYearToDay, rLYToDay);
          }
        }

        printRevenueTotals();
      }
    }

    /// <summary>
    /// Runs one query for the whole reporting span and returns it as a list, so the per-item sums
    /// need no further database calls. pDateColumn is joined into the SQL text, not passed as a
    /// parameter; it is only ever given "DateEffective" or "BankDate" by Revenue.
    /// </summary>
    private List<TransactionCacheRow> loadCache(string pDateColumn, DateTime pStartDate, DateTime pEndDate)
    {
      List<TransactionCacheRow> rRows = new List<TransactionCacheRow>();

      // Column order here must match the ordinals read below. The product type comes from the
      // transaction's CategoryID, else from the product's sales product type, else -1. Missing IDs
      // become -1 so the ID filters match none of them. Rows with a Cancel_TransactionID are left
      // out, and both date bounds are inclusive.
      string rSQL = "SELECT SdTransactions.DateEffective, " +
                           "ISNULL(SdTransactions.BankDate, '19000101'), " +
                           "ISNULL(SdTransactions.CategoryID, ISNULL(P.SalesProductTypeID, -1)), " +
                           "ISNULL(SdTransactions.LevyID, -1), " +
                           "ISNULL(SdTransactions.PaymentTypeID, -1), " +
                           "ISNULL(SdTransactions.ExpenseTypeID, -1), " +
                           "SdTransactions.Amount, " +
                           "ISNULL(SdTransactions.Tax1, 0) + ISNULL(SdTransactions.Tax2, 0) + ISNULL(SdTransactions.Tax3, 0) + ISNULL(SdTransactions.Tax4, 0) + ISNULL(SdTransactions.Tax5, 0), " +
                           "ISNULL(SdTransactions.Quantity, 0) " +
                      "FROM SdTransactions WITH (NOLOCK) " +
                      "LEFT OUTER JOIN SxSalesCategoryProducts P WITH (NOLOCK) ON SdTransactions.ProductID = P.ProductID " +
                      "WHERE SdTransactions.Cancel_TransactionID IS NULL AND " +
                            "SdTransactions.VenueID = @VenueID AND " +
                            "SdTransactions." + pDateColumn + " >= @StartDate AND " +
                            "SdTransactions." + pDateColumn + " <= @EndDate";

      List<DBParam> rParams = new List<DBParam>();

      DBParam rPVenueId = new DBParam();
      rPVenueId.Name = "@VenueID";
      rPVenueId.DBType = System.Data.DbType.Int32;
      rPVenueId.Value = GarletorCache.ActiveVenue.VenueID;
      rParams.Add(rPVenueId);

      DBParam rPStartDate = new DBParam();
      rPStartDate.Name = "@StartDate";
      rPStartDate.DBType = System.Data.DbType.DateTime;
      rPStartDate.Value = pStartDate;
      rParams.Add(rPStartDate);

      DBParam rPEndDate = new DBParam();
      rPEndDate.Name = "@EndDate";
      rPEndDate.DBType = System.Data.DbType.DateTime;
      rPEndDate.Value = pEndDate;
      rParams.Add(rPEndDate);

      // .Result blocks until the query finishes.
      DataSet rDataSet = HelperClass.GetDataSet2(rSQL, rParams).Result;
      DataTable rTable = HelperClass.GetDataSetTable(rDataSet);

      foreach (DataRow rRow in rTable.Rows)
      {
        TransactionCacheRow rCacheRow = new TransactionCacheRow();
        rCacheRow.DateEffective = DBUtils.SQLObjectGetDateTime(rRow[0]);
        rCacheRow.BankDate = DBUtils.SQLObjectGetDateTime(rRow[1]);
        rCacheRow.SalesProductTypeID = DBUtils.SQLObjectGetId(rRow[2]);
        rCacheRow.LevyID = DBUtils.SQLObjectGetId(rRow[3]);
        rCacheRow.PaymentTypeID = DBUtils.SQLObjectGetId(rRow[4]);
        rCacheRow.ExpenseTypeID = DBUtils.SQLObjectGetId(rRow[5]);
        rCacheRow.Amount = DBUtils.SQLObjectGetDecimal(rRow[6]);
        rCacheRow.Tax = DBUtils.SQLObjectGetDecimal(rRow[7]);
        int rRawQty = DBUtils.SQLObjectGetId(rRow[8]);
        // A negative quantity is counted as zero, so refunds with negative quantities do not lower
        // the quantity total.
        rCacheRow.Quantity = rRawQty < 0 ? 0 : rRawQty;
        rRows.Add(rCacheRow);
      }

      return rRows;
    }

    /// <summary>
    /// Sums the cache rows whose date lies within pStartDate to pEndDate, both ends inclusive, and
    /// that pass pFilter. Amount is taken as tax inclusive, so the excluding figure is derived
    /// afterwards. Example: rows of 110 with tax 10 and 55 with tax 5 give InclTax 165, Tax 15,
    /// ExclTax 150. With no matching rows all four outputs stay zero.
    /// </summary>
    private void getTaxAmount(DateTime pStartDate, DateTime pEndDate, Func<TransactionCacheRow, bool> pFilter, out int quantity, out decimal amountExcl, out decimal tax, out decimal amountInc)
    {
      quantity = 0;
      amountExcl = tax = amountInc = 0.0M;

      // The preloaded cache covers every period, so rows outside the range are filtered in memory.
      List<TransactionCacheRow> rSource = mIsByBankDate ? mBankDateCache : mEffectiveDateCache;
      // A full pass over the list for each call; one item costs five passes.
      foreach (TransactionCacheRow rRow in rSource)
      {
        // The date field compared must be the one the chosen cache was ranged on.
        DateTime rDate = mIsByBankDate ? rRow.BankDate : rRow.DateEffective;
        if (rDate < pStartDate) continue;
        if (rDate > pEndDate) continue;
        if (!pFilter(rRow)) continue;
        amountInc += rRow.Amount;
        tax += rRow.Tax;
        quantity += rRow.Quantity;
      }

      amountExcl = amountInc - tax;
    }

    private void printRevenueHeader(string pItemsDescription)
    {
      // Writes the section title on its own row, merged across the first two columns, then a bold
      // column-caption row below it.
      mCol = 1;
      mExcelView.setPageOrientation(true);
      mExcelView.setRowFontBold(mRow);
      mExcelView.mergeAndAlign(mRow, 1, mRow, 2, XLDrawingHorizontalAlignment.Left, XLDrawingVerticalAlignment.Center);
      mExcelView.setCellValue(mRow++, mCol++, pItemsDescription);

      mCol = 1;
      mExcelView.addRowToColumnHeadersRange(mRow);
      mExcelView.setRowFontBold(mRow);

      // Name and Description columns are set to text format.
      mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
      mExcelView.setColWidth(mCol, 15);
      mExcelView.setColFormat(mCol, "@");
      mExcelView.setCellValue(mRow, mCol++, "Name");

      mExcelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
      mExcelView.setColWidth(mCol, 20);
      mExcelView.setColFormat(mCol, "@");
      mExcelView.setCellValue(mRow, mCol++, "Description");

      // The caption order here must match the value order in printRevenueValues and
      // printRevenueTotals: day excl, tax, incl, last year's day incl, month to date excl, tax,
      // incl, year to date incl, last year to date incl.
      mExcelView.setCellValue(mRow, mCol++, "D Excl. Tax");
      mExcelView.setColWidth(3, 16); //Make bigger EXCL. TAX
      mExcelView.setCellValue(mRow, mCol++, "D Tax");
      mExcelView.setCellValue(mRow, mCol++, "D Incl.Tax");
      mExcelView.setCellValue(mRow, mCol++, "LYD Incl.Tax");
      mExcelView.setCellValue(mRow, mCol++, "MTD Excl. Tax");
      mExcelView.setCellValue(mRow, mCol++, "MTD Tax");
      mExcelView.setCellValue(mRow, mCol++, "MTD Incl.Tax");
      mExcelView.setCellValue(mRow, mCol++, "YTD Incl.Tax");
      mExcelView.setCellValue(mRow, mCol++, "LYTD Incl.Tax");

      // mCol is 12 after the eleven captions, so columns 3 to 11 get currency format, right
      // alignment and width 16.
      for (int i = 3; i < mCol; i++)
      {
        mExcelView.setColFormat(i, mExcelView.getCurrencyFormat());
        mExcelView.setColAlignment(i, XLDrawingHorizontalAlignment.Right);
        mExcelView.setColWidth(i, 16);
      }

      // Leaves the cursor on the first value row.
      mRow++;
    }

    /// <summary>
    /// Writes one item's eleven cells on the current row, then adds the item into the section
    /// totals so the totals row is the sum of the rows above it.
    /// </summary>
    private void printRevenueValues(string pName, string pDescription, TaxAmountStruct pCurrent, TaxAmountStruct pCurrentLY, TaxAmountStruct pMonthToDay, TaxAmountStruct pYearToDay, TaxAmountStruct pLYToDay)
    {
      mCol = 1;

      mExcelView.setCellValue(mRow, mCol++, pName);
      mExcelView.setCellValue(mRow, mCol++, pDescription);
      mExcelView.setCellValue(mRow, mCol++, pCurrent.ExclTax);
      mExcelView.setCellValue(mRow, mCol++, pCurrent.Tax);
      mExcelView.setCellValue(mRow, mCol++, pCurrent.InclTax);
      mExcelView.setCellValue(mRow, mCol++, pCurrentLY.InclTax);
      mExcelView.setCellValue(mRow, mCol++, pMonthToDay.ExclTax);
      mExcelView.setCellValue(mRow, mCol++, pMonthToDay.Tax);
      mExcelView.setCellValue(mRow, mCol++, pMonthToDay.InclTax);
      mExcelView.setCellValue(mRow, mCol++, pYearToDay.InclTax);
      mExcelView.setCellValue(mRow, mCol++, pLYToDay.InclTax);

      mRow++;

      addToRevenueTotals(pCurrent, pCurrentLY, pMonthToDay, pYearToDay, pLYToDay);
    }

    /// <summary>
    /// Adds field by field; quantity is summed too, although the sheet prints no quantity column.
    /// </summary>
    private void addToRevenueTotals(TaxAmountStruct pCurrent, TaxAmountStruct pCurrentLY, TaxAmountStruct pMonthToDay, TaxAmountStruct pYearToDay, TaxAmountStruct pLYToDay)
    {
      mCurrent.Quantity += pCurrent.Quantity;
      mCurrent.ExclTax += pCurrent.ExclTax;
      mCurrent.Tax += pCurrent.Tax;
      mCurrent.InclTax += pCurrent.InclTax;

      mCurrentLY.Quantity += pCurrentLY.Quantity;
      mCurrentLY.ExclTax += pCurrentLY.ExclTax;
      mCurrentLY.Tax += pCurrentLY.Tax;
      mCurrentLY.InclTax += pCurrentLY.InclTax;

      mMonthToDay.Quantity += pMonthToDay.Quantity;
      mMonthToDay.ExclTax += pMonthToDay.ExclTax;
      mMonthToDay.Tax += pMonthToDay.Tax;
      mMonthToDay.InclTax += pMonthToDay.InclTax;

      mYearToDay.Quantity += pYearToDay.Quantity;
      mYearToDay.ExclTax += pYearToDay.ExclTax;
      mYearToDay.Tax += pYearToDay.Tax;
      mYearToDay.InclTax += pYearToDay.InclTax;

      mLYToDay.Quantity += pLYToDay.Quantity;
      mLYToDay.ExclTax += pLYToDay.ExclTax;
      mLYToDay.Tax += pLYToDay.Tax;
      mLYToDay.InclTax += pLYToDay.InclTax;
    }

    /// <summary>
    /// Writes the section's totals row in the same column order as the value rows, then zeroes
    /// every accumulator so the next section starts fresh.
    /// </summary>
    private void printRevenueTotals()
    {
      mCol = 1;
      mExcelView.setRowFontBold(mRow);
      mExcelView.setCellValue(mRow, mCol++, "Totals");
      // An empty Description cell keeps the amounts under their captions.
      mExcelView.setCellValue(mRow, mCol++, "");
      mExcelView.setCellValue(mRow, mCol++, mCurrent.ExclTax);
      mExcelView.setCellValue(mRow, mCol++, mCurrent.Tax);
      mExcelView.setCellValue(mRow, mCol++, mCurrent.InclTax);
      mExcelView.setCellValue(mRow, mCol++, mCurrentLY.InclTax);
      mExcelView.setCellValue(mRow, mCol++, mMonthToDay.ExclTax);
      mExcelView.setCellValue(mRow, mCol++, mMonthToDay.Tax);
      mExcelView.setCellValue(mRow, mCol++, mMonthToDay.InclTax);
      mExcelView.setCellValue(mRow, mCol++, mYearToDay.InclTax);
      mExcelView.setCellValue(mRow, mCol++, mLYToDay.InclTax);

      mRow++;

      // The second step leaves one blank row before the next section's header.
      mRow++;

      mCurrent.Quantity = 0;
      mCurrentLY.Quantity = 0;
      mMonthToDay.Quantity = 0;
      mYearToDay.Quantity = 0;
      mLYToDay.Quantity = 0;


      mCurrent.ExclTax = mCurrent.Tax = mCurrent.InclTax = 0.0M;
      mCurrentLY.ExclTax = mCurrentLY.Tax = mCurrentLY.InclTax = 0.0M;
      mMonthToDay.ExclTax = mMonthToDay.Tax = mMonthToDay.InclTax = 0.0M;
      mYearToDay.ExclTax = mYearToDay.Tax = mYearToDay.InclTax = 0.0M;
      mLYToDay.ExclTax = mLYToDay.Tax = mLYToDay.InclTax = 0.0M;
    }

    /// <summary>
    /// Runs getTaxAmount against the bank-date cache and BankDate field, then sets the flag back to
    /// false so later effective-date calls read the other cache.
    /// </summary>
    private void getBankDateTaxAmount(DateTime pStartDate, DateTime pEndDate, Func<TransactionCacheRow, bool> pFilter, out int quantity, out decimal amountExcl, out decimal tax, out decimal amountInc)
    {
      mIsByBankDate = true;
      getTaxAmount(pStartDate, pEndDate, pFilter, out quantity, out amountExcl, out tax, out amountInc);
      mIsByBankDate = false;
    }
  }
}
