/*
 * Builds the Daily Prep Sheet spreadsheet: for each active storage area, it lists the stock, small
 * and recipe products sold on a POS tab or as mini bar items in the date range, with amount,
 * quantity sold, balance left in the area, re-order level and a Re-Order flag.
 * DailyPrepSheetReport writes the column header, queries each area in turn and passes every
 * product row to insertValues, which writes one sheet row and advances the shared mRow. For a
 * recipe, addRecipeRows then lists its ingredients beneath it, scaled by the quantity sold,
 * recursing into nested recipes and grouping the rows into an outline. calculateBalance scales raw
 * quantities for both balances and re-order levels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;
using BelraBex;
using System.Linq;
using DatabaseHandlers;

using DatabaseInterface = DatabaseHandlers.DatabaseInterface;

namespace TorteBex.POS_And_Stock
{
    /// <summary>
    /// The workbook and row cursor are fields shared by the report, recipe and row-writing methods;
    /// each report call creates a new workbook.
    /// </summary>
    public class DailyPrepSheet
    {
        #region Private members

        private ClosedXML mExcelView;
        /// <summary>
        /// Next sheet row to write; insertValues advances it through a ref argument, and
        /// addRecipeRows reads it to find where its group starts.
        /// </summary>
        private int mRow;
        private int mCol;
        #endregion

        #region Report generation

        /// <summary>
        /// pStartDate and pEndDate are bound to the queries as given, with no widening to whole
        /// days, so the caller's times set the range.
        /// </summary>
        public async Task<ReportModel> DailyPrepSheetReport(DateTime pStartDate, DateTime pEndDate)
        {
            List<string> description = new List<string>();
            const string header = "Daily Prep Sheet";

            description.Add("This report displays a list of all stock products sold either via the POS system or mini bar in each storage area to determine which products need to be replaced and where.");
            description.Add("Products that have reached their re-order levels will be indicated on the report.");
            description.Add("The following is displayed: Quantities sold and the remaining stock on hand in the specific storage area.");

            // create the document
            mExcelView = new ClosedXML("Daily Prep Sheet");
            mRow = 1; // indicates the row in the Excel spreadsheet
            mCol = 1;  // indicates the column in the Excel spreadsheet

            // Header row of eight columns; the two columns with blank titles hold the unit strings
            // for quantity sold and for stock on hand.
            mExcelView.addRowToColumnHeadersRange(mRow);
            mExcelView.setRowFontBold(mRow);

            // NAME
            mExcelView.setColWidth(mCol, 12);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol, "Product");

            // TOTAL AMOUNT
            mCol++;
            mExcelView.setColWidth(mCol, 16);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Right);
            mExcelView.setCellValue(mRow, mCol, "Transactions Amount");

            // QUANTITY SOLD
            mCol++;
            mExcelView.setColWidth(mCol, 9);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Center);
            mExcelView.setCellValue(mRow, mCol, "Qty Sold");

            // UNIT MEASURE
            mCol++;
            mExcelView.setColWidth(mCol, 9);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol, "");

            // STOCK ON HAND
            mCol++;
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Center);
            mExcelView.setCellValue(mRow, mCol, "Stock on Hand");

            // UNIT MEASURE
            mCol++;
            mExcelView.setColWidth(mCol, 9);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol, "");

            // RE-ORDER LEVEL
            mCol++;
            mExcelView.setColWidth(mCol, 10);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Center);
            mExcelView.setCellValue(mRow, mCol, "Re-Order Level");

            // COMMENT
            mCol++;
            mExcelView.setColWidth(mCol, 8);
            mExcelView.setColFontSize(mCol, 8);
            mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Left);
            mExcelView.setCellValue(mRow, mCol, "Comment");

            // Two row steps leave a blank row under the header before the first area heading.
            mRow++;
            mRow++;
            mCol = 1; // reset column position

            // STORAGE AREAS
            foreach (StorageAreaModel SA in SdlCache.StorageAreas)
            {
                // Inactive areas get no heading, no query and no blank line.
                if (SA.IsActive)
                {
                    // print Storage Area Heading
                    mExcelView.setRowFontBold(mRow);
                    // Column 1 is widened to 17 here for area names, replacing the header's width
                    // of 12.
                    mExcelView.setColWidth(mCol, 17);
                    mExcelView.setColFontSize(mCol, 8);
                    mExcelView.setCellColor(mRow, mCol, System.Drawing.Color.LightGray);
                    mExcelView.setColAlignment(mCol, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Left);
                    mExcelView.setCellValue(mRow, mCol, SA.Name);

                    mRow++;
                    mCol = 1; // reset column position

                    // GET ALL STOCK PRODUCTS SOLD IN THIS STORAGE AREA

                    DataTable lDt;

                    string lSQLCommand;

                    // Sums, per product in this area, the non-cancelled transactions in range for
                    // stock items, small products or recipes sold either on a POS tab or in a
                    // category whose product type is mini bar. UnProcessesQuantity is the tab-only
                    // quantity of the same product whose stock has not been updated yet. The
                    // columns are ProductID, TotalAmount, QuantitySold and UnProcessesQuantity;
                    // insertValues reads TotalAmount by position 1.
                    lSQLCommand = "SELECT SdTransactions.ProductID," +
                                        "SUM(Amount) AS TotalAmount," +
                                        "SUM(Quantity) AS QuantitySold," +
                                        "(SELECT SUM(Quantity) FROM SdTransactions T WITH (NOLOCK) INNER JOIN SdlProducts WITH (NOLOCK) ON T.ProductID=SdlProducts.ProductID WHERE PosTabId IS NOT NULL AND T.StorageAreaID=" + DBUtils.SQLSetIdStr(SA.AreaID) + " AND " +
                                            "(StockItem = " + DatabaseHandler.SQLBoolean(true) + " OR IsSmallProduct = " + DatabaseHandler.SQLBoolean(true) + " OR IsRecipe=" + DatabaseHandler.SQLBoolean(true) + ") AND " +
                                            "T.Cancel_TransactionID IS NULL AND T.DateEffective>=@StartDate AND T.DateEffective<=@EndDate  AND T.ProductID=SdTransactions.ProductID AND " +
                                            "T.StockUpdated=" + DatabaseHandler.SQLBoolean(false) + ") AS UnProcessesQuantity " +
                                 "FROM SdTransactions WITH (NOLOCK) INNER JOIN SdlProducts WITH (NOLOCK) ON SdTransactions.ProductID=SdlProducts.ProductID " +
                                 "WHERE StorageAreaID=" + DBUtils.SQLSetIdStr(SA.AreaID) + " AND " +
                                       "(StockItem = " + DatabaseHandler.SQLBoolean(true) + " OR IsSmallProduct = " + DatabaseHandler.SQLBoolean(true) + " OR IsRecipe = " + DatabaseHandler.SQLBoolean(true) + ") AND " +
                                       "(PosTabID IS NOT NULL OR (SELECT IsMiniBar FROM SdlProductTypes WITH (NOLOCK) WHERE SdlProductTypes.ProductTypeID=SdTransactions.CategoryID) = " + DatabaseHandler.SQLBoolean(true) + ") AND " +
                                       "Cancel_TransactionID IS NULL AND " +
                                       "SdTransactions.DateEffective>=@StartDate AND " +
                                       "SdTransactions.DateEffective<=@EndDate " +
                                 "GROUP BY SdTransactions.ProductID";

                    var lParams = new List<DBParam>();
                    var lDbParam = new DBParam();

                    lDbParam.Name = "@StartDate";
                    lDbParam.DBType = DbType.DateTime;
                    lDbParam.Value = pStartDate;
                    lParams.Add(lDbParam);

                    lDbParam = new DBParam();
                    lDbParam.Name = "@EndDate";
                    lDbParam.DBType = DbType.DateTime;
                    lDbParam.Value = pEndDate;
                    lParams.Add(lDbParam);

                    var lDs = await HelperClass.GetDataSet2(lSQLCommand, lParams);
                    lDt = HelperClass.GetDataSetTable(lDs);

                    // Products with no matching transactions in this area return no row, so they
                    // are not listed.
                    foreach (DataRow lD in lDt.Rows)
                    {
                        SdhProductModel lMainProduct = SdhProduct.GetProduct(DBUtils.SQLObjectGetId(lD["ProductID"]));

                        SdhProductModel product = null;

                        // The printed name stays the sold product's own, but productId chooses
                        // whose storage-area balance is read.
                        int productId = lMainProduct.ProductID;
                        // Quantity sold keeps any fraction; Convert.ToDecimal throws on NULL, so the
                        // summed quantity must be present.
                        decimal lQtySold = Convert.ToDecimal(lD["QuantitySold"]);
                        decimal lCurOnHand = DBUtils.SQLObjectGetDecimal(lD["UnProcessesQuantity"]);

                        // check if small product variant, if so refer to master product when reporting
                        if (lMainProduct.IsSmallProduct && lMainProduct.MasterProductID > 0)
                        {
                            // A small-product variant has its balance read from its master
                            // product; if the master is not found, the variant's own ID is kept.
                            product = SdhProduct.GetProduct(lMainProduct.MasterProductID);
                            if (product != null)
                            {
                                productId = product.ProductID;
                            }
                        }

                        // Both branches write the product's own row; a recipe then gets its
                        // ingredient rows below it, starting at the row insertValues has just
                        // moved to.
                        if (lMainProduct.IsRecipe)
                        {
                            insertValues(ref mRow, lD, lMainProduct, lQtySold, lCurOnHand, productId, SA.AreaID);
                            await addRecipeRows(pStartDate, lMainProduct.ProductID, lQtySold, lCurOnHand, SA.AreaID);
                        }
                        else
                        {
                            insertValues(ref mRow, lD, lMainProduct, lQtySold, lCurOnHand, productId, SA.AreaID);
                        }
                    }

                    mRow++; // add an empty line
                }
            }

            return ReportConverter.Converter.ConvertFromExcel(mExcelView, header, description, pStartDate, pEndDate);
        }

        /// <summary>
        /// Lists a recipe's ingredients, indented, under its row. Ingredient IDs are those in
        /// effect at 23:59:59 on the start date, and each per-recipe quantity is read for
        /// pStartDate. Each quantity is scaled to stock units and multiplied by pQtySold, and a
        /// nested recipe recurses with its own derived quantity, so quantities multiply down the
        /// chain.
        /// </summary>
        private async Task addRecipeRows(DateTime pStartDate, int pMainProductID, decimal pQtySold, decimal pUnprocessedQty, int pSAID)
        {
            // FOR RECIPE ITEMS
            List<int> lRecipeProductIDs;
            // The end of the start day, 23:59:59, is built across the next steps, with lMasterID
            // assigned between them.
            DateTime dateToSub = pStartDate.Date;

            dateToSub = dateToSub.AddHours(23);
            dateToSub = dateToSub.AddMinutes(59);

            int lMasterID = pMainProductID;
            dateToSub = dateToSub.AddSeconds(59);
            lRecipeProductIDs = await Recipes.GetRecipeProductIDs(lMasterID, dateToSub);
            // Rows written from here on, including those written by nested calls, form one outline
            // group.
            int groupStart = mRow;
            foreach (int lRecipeProdID in lRecipeProductIDs)
            {
                // insert this product
                SdhProductModel recProd = SdhProduct.GetProduct(lRecipeProdID);
                if (recProd != null)
                {
                    int recID = recProd.ProductID;
                    // The per-recipe quantity is then scaled: a bulk ingredient of type 1 divides
                    // by 1000 and one of type 2 by 1,000,000, so 250 of a type 1 product becomes
                    // 0.25. Otherwise a positive SalesQuantity divides it, so 3 with a
                    // SalesQuantity of 6 becomes 0.5 per recipe sold.
                    decimal lRecProdQty = await Recipes.GetRecipeProductQty(pMainProductID, recProd.ProductID, pStartDate);

                    // convert bulk units OR not bulk unit then use stock deduction amount from master product
                    if (recProd.IsBulkProduct)
                    {
                        if (recProd.MeasurementTypeID == 1)
                        {
                            lRecProdQty = lRecProdQty / 1000; // litres
                        }
                        else if (recProd.MeasurementTypeID == 2)
                        {
                            lRecProdQty = lRecProdQty / 1000000; // kgs
                        }
                    }
                    else if (recProd.SalesQuantity > 0)
                    {
                        lRecProdQty = lRecProdQty / recProd.SalesQuantity;
                    }

                    // Scaled by the parent's sold quantity: 0.25 per recipe with 8 sold gives 2.
                    decimal quantity = lRecProdQty * pQtySold;
                    decimal unprocessedQty = lRecProdQty * pUnprocessedQty;

                    // As for top-level rows, a small-product ingredient's balance is read from its
                    // master product.
                    if (recProd.IsSmallProduct && recProd.MasterProductID > 0)
                    {
                        SdhProductModel product = SdhProduct.GetProduct(recProd.MasterProductID);
                        if (product != null)
                        {
                            recID = product.ProductID;
                        }
                    }

                    // A null DataRow marks an ingredient row, so insertValues indents the name and
                    // leaves the amount cell empty.
                    insertValues(ref mRow, null, recProd, quantity, unprocessedQty, recID, pSAID);

                    if (recProd.IsRecipe)
                    {
                        // continue recursing
                        await addRecipeRows(pStartDate, recProd.ProductID, quantity, unprocessedQty, pSAID);
                    }
                }
            }

            // A group is added only when rows were written; an inner call's group lies inside its
            // parent's, which gives nested outline levels.
            if (mRow > groupStart)
            {
                mExcelView.group(groupStart, mRow - 1);
            }
        }

        /// <summary>
        /// Writes one product row at pRow and moves it down by one. The balance for product pID in
        /// area SAID is waited on synchronously through Result and scaled with calculateBalance.
        /// Recipes show n/a for stock, and both recipes and small products show n/a for the
        /// re-order level and get no comment.
        /// </summary>
        private void insertValues(ref int pRow, DataRow pD, SdhProductModel pProduct, decimal pQtySold, decimal pUnprocessedQty, int pID, int SAID)
        {
            // CHECK THE BALANCE ON HAND
            decimal lRemainBalance = SdhProduct.GetCurrentBalanceInStorageArea(pID, SAID).Result;

            // CONVERT BULK UNITS TO APPLICABLE STOCK MEASUREMENT IF NECESSARY
            lRemainBalance = calculateBalance(pProduct, lRemainBalance);

            decimal lStockOnHand = lRemainBalance + pQtySold;

            decimal lMeasurementAmount = 0;
            string lMeasurementString = "";
            string lStock = "";

            // COLUMNS
            mExcelView.setCellAlignment(pRow, 3, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Center);
            mExcelView.setCellAlignment(pRow, 5, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Center);
            mExcelView.setCellAlignment(pRow, 7, global::ClosedXML.Excel.XLDrawingHorizontalAlignment.Center);

            // Recipe rows are bold, which sets them apart from the ingredient rows listed beneath
            // them.
            if (pProduct.IsRecipe)
            {
                mExcelView.setRowFontBold(pRow);
            }

            // NAME
            mExcelView.setCellValue(pRow, 1, pD != null ? pProduct.Name : "   " + pProduct.Name);

            // Only top-level rows have a query row, so only they show the transaction amount, in
            // currency format.
            if (pD != null)
            {
                // TOTAL AMOUNT               
                mExcelView.setColFormat(2, mExcelView.getCurrencyFormat());
                mExcelView.setCellValue(pRow, 2, Convert.ToDecimal(pD[1]));
            }

            // QUANTITY SOLD
            SdhProductModel measurementProduct = null;
            lMeasurementString = SdhProduct.GetProductMeasurementString(pProduct);
            // doStockProductFractionUnits works through its ref arguments: it may rewrite the
            // quantity and fill in the measurement amount and product that the comment check uses
            // later.
            SdhProduct.doStockProductFractionUnits(pProduct, ref pQtySold, ref lMeasurementAmount, ref measurementProduct);

            mExcelView.setCellValue(pRow, 3, pQtySold);

            // UNIT MEASURE
            mExcelView.setCellValue(pRow, 4, lMeasurementString);

            SdhProduct.doStockProductFractionUnits(pProduct, ref lStockOnHand, ref lMeasurementAmount, ref measurementProduct);
            SdhProduct.doStockProductFractionUnits(pProduct, ref lRemainBalance, ref lMeasurementAmount, ref measurementProduct);

            // STOCK ON HAND
            lStock = "";
            lStock = lRemainBalance.ToString();

            // When the measure is units, ignoring case and surrounding spaces, the decimals are
            // cut off rather than rounded, so 12.75 shows as 12.
            if (lMeasurementString.Trim().ToUpper() == "UNITS")
            {
                if (lStock.Contains("."))
                {
                    lStock = lStock.Substring(0, lStock.IndexOf("."));
                }
            }

            mExcelView.setCellValue(pRow, 5, !pProduct.IsRecipe ? lStock : "n/a"); // amount in stock

            // UNIT MEASURE
            mExcelView.setCellValue(pRow, 6, !pProduct.IsRecipe ? lMeasurementString : "n/a");

            // RE-ORDER LEVEL
            decimal lReOerderLevel = calculateBalance(pProduct, pProduct.ReOrderLevel);
            // The re-order level goes through the same scaling as the balance, so the two are
            // compared in the same units.
            mExcelView.setCellValue(pRow, 7, !pProduct.IsRecipe && !pProduct.IsSmallProduct ? lReOerderLevel.ToString() : "n/a");

            // COMMENT
            if (!pProduct.IsRecipe && !pProduct.IsSmallProduct)
            {
                decimal totalCalculateQty = 0;

                // When a measurement product was set, its amount is added to the remaining balance
                // before the check. The divisor is the product's SalesQuantity, else 1000 for type
                // 1, 1,000,000 for type 2, or 1: an amount of 2 with a measurement SalesQuantity
                // of 500, on a type 1 product without a SalesQuantity, adds 2 × 500 / 1000 = 1.
                if (measurementProduct != null)
                {
                    totalCalculateQty = totalCalculateQty + (Convert.ToDecimal(lMeasurementAmount) *
                                        measurementProduct.SalesQuantity /
                                        (pProduct.SalesQuantity > 0 ? pProduct.SalesQuantity :
                                        (pProduct.MeasurementTypeID == 1 ? 1000 :
                                         pProduct.MeasurementTypeID == 2 ? 1000000 : 1)));
                }

                // Reaching the level exactly also flags the product: a balance of 5 against a
                // level of 5 shows Re-Order in red.
                if ((lRemainBalance + totalCalculateQty) <= lReOerderLevel)
                {
                    mExcelView.setCellFontColor(pRow, 8, System.Drawing.Color.Red);
                    mExcelView.setCellValue(pRow, 8, "Re-Order");
                }
            }

            // Because pRow is passed by ref from mRow, the caller's cursor moves to the next row.
            pRow = pRow + 1;
        }

        /// <summary>
        /// Scales a raw quantity: for measurement type 1, bulk values divide by 1000, and for type
        /// 2, bulk values divide by 1,000,000; non-bulk values of either type divide by a positive
        /// SalesQuantity. Other types, and non-bulk products without a positive SalesQuantity, come
        /// back unchanged. A bulk type 2 balance of 2,500,000 gives 2.5, and a non-bulk balance of
        /// 1500 with a SalesQuantity of 750 gives 2.
        /// </summary>
        private decimal calculateBalance(SdhProductModel pProduct, decimal pRemainBalance)
        {
            switch (pProduct.MeasurementTypeID)
            {
                case 1: // litres
                    if (pProduct.IsBulkProduct)
                    {
                        pRemainBalance = pRemainBalance / 1000;
                    }
                    else if (pProduct.SalesQuantity > 0)
                    {
                        pRemainBalance = pRemainBalance / pProduct.SalesQuantity;
                    }
                    break;
                case 2: // kilograms
                    if (pProduct.IsBulkProduct)
                    {
                        pRemainBalance = pRemainBalance / 1000000;
                    }
                    else if (pProduct.SalesQuantity > 0)
                    {
                        pRemainBalance = pRemainBalance / pProduct.SalesQuantity;
                    }
                    break;
            }
            return pRemainBalance;
        }
        #endregion
    }
}
