/*
 * Builds a "Goods Received" spreadsheet report and converts it to a ReportModel. One entry point
 * covers a single order number and the other covers a date range, with filters for variance
 * orders, receiving user and which header date column to use. Each entry point runs a header query
 * and a detail query separately and passes both tables to printReport. printReport groups the
 * detail rows by order number and walks the header rows in query order. For each delivery that has
 * detail rows it writes a title band, a summary row and a product table. The spreadsheet and its
 * write cursor live in instance fields that printReport resets, so one instance builds one report
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Drawing;
using ClosedXML.Excel;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;
using Infrastructure.Common.Utilities;
using BelraBex;
using TorteBex.ReportConverter;

namespace TorteBex.POS_And_Stock
{
    public class GoodsReceived
    {
        /// <summary>
        /// Caches a product model with its measurement string, keyed by product id for the length
        /// of one printReport call, so each product is looked up once however many lines or
        /// deliveries use it.
        /// </summary>
        private struct ProductStruct
        {
            public SdhProductModel Product;
            public string MeasurementString;
        }

        /// <summary>
        /// Recreated at the start of every printReport call, so nothing from an earlier report
        /// carries over.
        /// </summary>
        private ClosedXML excelView;
        /// <summary>
        /// Write cursor: row starts at 1 and only moves down as blocks are written; col is reset to
        /// 1 before each title row and advanced by each col++ write.
        /// </summary>
        private int row, col;

        /// <summary>
        /// Fetches the header rows and detail rows for one order number. It passes today as both
        /// report start and end, and asks printReport to drop the description sub-headers.
        /// </summary>
        public async System.Threading.Tasks.Task<ReportModel> SelectedGoodsReceivedReport(string
            pOrderNumber)
        {
            // pOrderNumber must be non-null, because both queries call Trim on it.
            DataTable dtHeader = await getSelectedHeaderData(pOrderNumber);
            // Passing pOrderNumber is what sends getDetailData down its order-number branch; the
            // variance flag is null and that branch does not read it.
            DataTable dtDetails = await getDetailData(null, pOrderNumber: pOrderNumber);

            // No date range applies to a single order, so the current date fills both date slots
            // the converter expects.
            DateTime today = Methods.GetCurrentDate();
            return printReport(dtHeader, dtDetails, today, today, true);
        }

        /// <summary>
        /// Date-range report. pByDate only changes the order of the header rows. Detail rows are
        /// matched to headers by order number, so their own order does not matter.
        /// </summary>
        public async System.Threading.Tasks.Task<ReportModel> GoodsReceivedReport(DateTime pStartDate, DateTime pEndDate, bool pByDate, bool
            pSemperVariance, int pEmployee, bool pFilterByDateCreated)
        {
            // The header and detail queries get the same variance, date-column and employee
            // filters, so both cover the same set of deliveries.
            DataTable dtHeader = await getHeaderData(pSemperVariance, pByDate, pStartDate,
                pEndDate, pFilterByDateCreated, pEmployee);
            DataTable dtDetails = await getDetailData(pSemperVariance, pStartDate: pStartDate, pEndDate: pEndDate, 
                pFilterByDateCreated: pFilterByDateCreated, pEmployee: pEmployee);

            // pRemoveSubHeaders keeps its default of false here, so the report keeps its two
            // description lines.
            return printReport(dtHeader, dtDetails, pStartDate, pEndDate);
        }

        /// <summary>
        /// Selects the header rows whose order number equals the trimmed argument; no ORDER BY is
        /// added.
        /// </summary>
        private async System.Threading.Tasks.Task<DataTable> getSelectedHeaderData(string
            pOrderNumber)
        {
            List<DBParam> parameters = new List<DBParam>();

            string query = getHeaderSelectStr() + " WHERE OrderNumber = @OrderNumber";
            DBParam parameter = new DBParam
            {
                Name = "@OrderNumber",
                DBType = DbType.String,
                Value = pOrderNumber.Trim()
            };
            parameters.Add(parameter);

            return HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(query, parameters));
        }

        /// <summary>
        /// Builds the date-range header query. createHeaderWhereStr already ends the text with
        /// ORDER BY, so no condition may be appended after it.
        /// </summary>
        private async System.Threading.Tasks.Task<DataTable> getHeaderData(bool pSemperVariance, bool pByDate,
            DateTime pStartDate, DateTime pEndDate, bool pFilterByDateCreated, int pEmployee)
        {
            List<DBParam> parameters = new List<DBParam>();

            string headerQuery = getHeaderSelectStr() + " WHERE " + createHeaderWhereStr(pSemperVariance, pByDate,
                pStartDate, pEndDate, pFilterByDateCreated, pEmployee);
            // The start is taken at midnight, so the whole first day is included.
            DBParam parameter = new DBParam
            {
                Name = "@StartDate",
                DBType = DbType.DateTime,
                Value = pStartDate.Date
            };
            parameters.Add(parameter);
            // The end becomes 23:59:59 on the end day: an end date of day D with any time of day
            // gives D 23:59:59, which makes the end day inclusive.
            parameter = new DBParam
            {
                Name = "@EndDate",
                DBType = DbType.DateTime,
                Value = pEndDate.Date.AddDays(1).AddSeconds(-1)
            };
            parameters.Add(parameter);

            return HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(headerQuery, parameters));
        }

        /// <summary>
        /// Both branches return the same six columns in the same order: order number (0), product
        /// id (1), units received (2), unit price (3), tax percentage (4) and summed units returned
        /// (5). printReport reads them by those indexes. GROUP BY merges lines that match on order,
        /// product, units, price, tax and GoodsID, and sums their returned units.
        /// </summary>
        private async System.Threading.Tasks.Task<DataTable> getDetailData(bool? pSemperVariance
            , string pOrderNumber = null, DateTime? pStartDate = null, DateTime? pEndDate = null
            , bool pFilterByDateCreated = false, int pEmployee = 0)
        {
            List<DBParam> parameters = new List<DBParam>();

            string detailQuery;
            // A non-null order number picks the single-order query, and the date parameters are
            // then ignored.
            if (pOrderNumber != null)
            {
                // ISNULL turns missing returned counts into 0 before summing, so a line with no
                // returns shows 0 rather than null.
                detailQuery =
                    "SELECT OrderNumber,ProductID,NumUnitsReceived,UnitPrice,TaxPerc" +
                    ",SUM(ISNULL(NumUnitsReturned,0)) AS NumUnitsReturned" +
                    " FROM SdlGoodsReceivedDetail WITH (NOLOCK) WHERE OrderNumber = @OrderNumber" +
                    " GROUP BY OrderNumber,ProductID,NumUnitsReceived,UnitPrice,TaxPerc,NumUnitsReceived,GoodsID";

                parameters.Add(new DBParam
                {
                    Name = "@OrderNumber",
                    DBType = DbType.String,
                    Value = pOrderNumber.Trim()
                });
            }
            else
            {
                // Filters on the same header date column as createHeaderWhereStr, so details line
                // up with the header rows chosen.
                string dateFilter = pFilterByDateCreated ?
                    "h.DateCreated" :
                    "h.DateTimeReceived";
                detailQuery =
                    "SELECT d.OrderNumber,d.ProductID,d.NumUnitsReceived,d.UnitPrice,d.TaxPerc" +
                    ",SUM(ISNULL(d.NumUnitsReturned,0)) AS NumUnitsReturned" +
                    " FROM SdlGoodsReceivedDetail d WITH (NOLOCK) INNER JOIN SdlGoodsReceivedHeader h WITH (NOLOCK)" +
                    " ON h.OrderNumber = d.OrderNumber" +
                    " WHERE " + dateFilter + " >= @StartDate AND " + dateFilter + " <= @EndDate";

                // Only an explicit false excludes order numbers that start with the variance
                // prefix; true keeps them.
                if (pSemperVariance == false)
                {
                    detailQuery += " AND h.OrderNumber NOT LIKE 'SEMPER VARIANCE%'";
                }
                // An employee of 0 or less means every receiving user.
                if (pEmployee > 0)
                {
                    detailQuery += " AND h.ReceivingUserID = " + DBUtils.SQLSetIdStr(pEmployee);
                }

                detailQuery +=
                    " GROUP BY d.OrderNumber,d.ProductID,d.NumUnitsReceived,d.UnitPrice,d.TaxPerc" +
                    ",d.GoodsID";

                // In this branch both dates must be supplied: .Value on a null DateTime? throws
                // InvalidOperationException.
                parameters.Add(new DBParam
                {
                    Name = "@StartDate",
                    DBType = DbType.DateTime,
                    Value = pStartDate.Value.Date
                });
                parameters.Add(new DBParam
                {
                    Name = "@EndDate",
                    DBType = DbType.DateTime,
                    Value = pEndDate.Value.Date.AddDays(1).AddSeconds(-1)
                });
            }

            return HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(detailQuery, parameters));
        }

        private string createHeaderWhereStr(bool pSemperVariance, bool pByDate,
            DateTime pStartDate, DateTime pEndDate, bool pFilterByDateCreated, int pEmployee)
        {
            string where = string.Empty;

            // Must resolve to the same table name as in getHeaderSelectStr, so that ORDER BY on
            // its Name refers to the joined supplier table.
            string tableName = SdlCache.GetSharedTableName("SdAccounts");

            // Chooses creation time or receipt time as the filtered column, matching the detail
            // query's choice.
            if (pFilterByDateCreated)
            {
                where += " G.DateCreated>=@StartDate AND G.DateCreated<=@EndDate";
            }
            else
            {
                where += " G.DateTimeReceived>=@StartDate AND G.DateTimeReceived<=@EndDate";
            }

            if (!pSemperVariance)
            {
                where += " AND G.OrderNumber NOT LIKE 'SEMPER VARIANCE%'";
            }
            if (pEmployee > 0)
            {
                where += " AND G.ReceivingUserID=" + DBUtils.SQLSetIdStr(pEmployee);
            }

            // This ordering fixes the order of the delivery blocks in the sheet, because
            // printReport writes headers in row order: by receipt time when true, otherwise by
            // supplier name.
            if (pByDate == true)
            {
                where += " ORDER BY G.DateTimeReceived";
            }
            else
            {
                where += " ORDER BY " + tableName + ".Name";
            }

            return where;
        }

        /// <summary>
        /// Column positions matter because printReport reads them by index. 0 is the receipt time,
        /// 1 the order number, 2 the invoice number, 3 the discount, 4 the delivery cost, 5 the
        /// supplier name, 6 the storage area name and 7 the user's full name. 10 and 11 are the
        /// tax-inclusive flags, 13 the currency number, 14 the foreign rate and 15 the creation
        /// time. The inner join drops headers without a matching supplier account, while the left
        /// joins keep headers with no user or area.
        /// </summary>
        private string getHeaderSelectStr()
        {
            string tableName = SdlCache.GetSharedTableName("SdAccounts");
            // ISNULL on both name parts gives a lone space for a missing user, which printReport
            // trims to empty.
            string query = "SELECT G.DateTimeReceived, G.OrderNumber, G.InvoiceNumber, " +
                "G.DiscountAmount, G.DeliveryCost, " + tableName + ".Name," +
                " A.Name, ISNULL(U.FirstName,'') + ' ' + ISNULL(U.LastName,'')," +
                "G.InvoiceAmount,0, G.DiscountIncTax,G.DeliveryCostInclTax" +
                ",G.DeliveryCostInclTax,G.CurrencyNumber,G.ForeignRate" +
                ",G.DateCreated" +
                " FROM SdlGoodsReceivedHeader G WITH (NOLOCK)" +
                " LEFT JOIN SdUsers U WITH (NOLOCK) ON U.UserID=G.ReceivingUserID" +
                " LEFT JOIN SdlStorageAreas A WITH (NOLOCK) ON A.AreaID=G.StorageAreaID" +
                " INNER JOIN " + tableName + " WITH (NOLOCK) ON G.SupplierID=" + tableName + ".AccountID";
            return query;
        }

        /// <summary>
        /// Lays out the whole sheet from the two tables, then hands it to the converter. Header
        /// rows whose order number has no detail rows produce no output at all.
        /// </summary>
        private ReportModel printReport(DataTable pDtHeader, DataTable pDtDetails
            , DateTime pStartDate, DateTime pEndDate, bool pRemoveSubHeaders = false)
        {
            string reportName;
            var SubHeaders = new List<string>();

            // Resets the sheet and the cursor, so each call starts writing at row 1, column 1.
            excelView = new ClosedXML("Goods Received");

            row = 1;
            col = 1;

            string currencyFormat = excelView.getCurrencyFormat();

            reportName = "Goods Received";
            // These two lines travel to the converter as sub-headers and are cleared afterwards
            // when pRemoveSubHeaders is true.
            SubHeaders.Add("This report displays a list of all stock received within the user specified time period.");
            SubHeaders.Add("The report can be sorted according to names of suppliers or receival dates. The option is given to show only goods received entries logged for a certain user or for all users.");

            // Loaded from SdlCache only when the first foreign-currency delivery appears, then
            // reused for later ones.
            List<SdhCurrencyModel> currencies = null;

            // Creation dates not later than this value are written as a blank cell.
            DateTime SqlMinValue = SqlDateTime.MinValue.Value;
            // Groups detail rows by their order number using ordinal comparison. A header matches
            // only when its order number string is identical, so "A1" and "a1" stay separate
            // groups.
            var category = new Dictionary<string, List<DataRow>>(StringComparer.Ordinal);
            foreach (DataRow row in pDtDetails.Rows)
            {
                string category_id = row[0].ToString();
                List<DataRow> list;
                if (!category.TryGetValue(category_id, out list))
                {
                    list = new List<DataRow>();
                    category[category_id] = list;
                }
                list.Add(row);
            }

            // Widths for the twelve fixed columns; column 13 gets its width only when a
            // foreign-currency title is added.
            excelView.setColWidth(1, 15);
            excelView.setColWidth(2, 15);
            excelView.setColWidth(3, 14);
            excelView.setColWidth(4, 14);
            excelView.setColWidth(5, 16);
            excelView.setColWidth(6, 16);
            excelView.setColWidth(7, 16);
            excelView.setColWidth(8, 16);
            excelView.setColWidth(9, 15);
            excelView.setColWidth(10, 12);
            excelView.setColWidth(11, 15);
            excelView.setColWidth(12, 16);

            // set all cols to size 8
            for (int i = 1; i <= 12; i++)
            {
                excelView.setColFontSize(i, 8);
            }

            // Currency format for discount, column 6, delivery and invoice total. Column 6 holds
            // text in summary rows and the tax amount in product rows.
            excelView.setColFormat(5, currencyFormat);
            excelView.setColFormat(6, currencyFormat);
            excelView.setColFormat(7, currencyFormat);
            excelView.setColFormat(12, currencyFormat);

            // Right-aligns column 4, which holds the invoice number in summary rows and the unit
            // price in product rows.
            excelView.setColAlignment(4, XLDrawingHorizontalAlignment.Right);

            // Shared across all deliveries, so a product met in an earlier block is not fetched
            // again.
            var products = new Dictionary<int, ProductStruct>();

            foreach (DataRow headerRow in pDtHeader.Rows)
            {
                // Header column 1 is the order number, the same key used to group the detail rows.
                string orderNum = headerRow[1].ToString();

                List<DataRow> detailsRows;
                // A missing group is treated as empty, and the count check then skips the
                // delivery.
                if (!category.TryGetValue(orderNum, out detailsRows)) detailsRows = new List<DataRow>();
                if (detailsRows.Count > 0)
                {
                    // calculate total columns
                    decimal totalIncl = 0;
                    foreach (DataRow detailsRow in detailsRows)
                    {
                        // Line value is net of returns: units received (col 2) minus units
                        // returned (col 5), times unit price (col 3), plus the line's tax
                        // percentage (col 4). E.g. 10 received, 2 returned at 4.50 and 15% gives
                        // 41.40. This total ignores discount and delivery cost.
                        decimal pnUnitsReceived
                            = DBUtils.SQLObjectGetDecimal(detailsRow[2]) -
                               DBUtils.SQLObjectGetDecimal(detailsRow[5]);
                        decimal lineTaxPerc = DBUtils.SQLObjectGetDecimal(detailsRow[4]);
                        totalIncl += pnUnitsReceived *
                                      DBUtils.SQLObjectGetDecimal(detailsRow[3]) * (1 + (lineTaxPerc > 0 ? lineTaxPerc / 100 : 0));
                    }
                    // grab fields
                    int currencyNumber = headerRow[13] == DBNull.Value ? -1
                        : Convert.ToInt32(headerRow[13]);
                    // The currency number becomes -1 for DBNull. The symbol starts as the venue's
                    // own and changes only if a matching foreign currency is found below.
                    string currencySymbol = SdlCache.ActiveVenue.CurrencySymbol;
                    // Writes the gray, bold title band of twelve columns for this delivery.
                    col = 1;
                    excelView.setRowFontBold(row);
                    excelView.setCellColor(row, col, Color.LightGray);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Left);
                    excelView.setCellValue(row, col++, "Delivery");
                    excelView.setCellColor(row, col, Color.LightGray);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Left);
                    excelView.setCellValue(row, col++, "Date Created");
                    excelView.setCellColor(row, col, Color.LightGray);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Left);
                    excelView.setCellValue(row, col++, "Order Number");
                    excelView.setCellColor(row, col, Color.LightGray);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Left);
                    excelView.setCellValue(row, col++, "Invoice Number");
                    excelView.setCellColor(row, col, Color.LightGray);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellValue(row, col++, "Discount Amount");
                    excelView.setCellColor(row, col, Color.LightGray);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellValue(row, col++, "Discount Tax");
                    excelView.setCellColor(row, col, Color.LightGray);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellValue(row, col++, "Delivery Charges");
                    excelView.setCellColor(row, col, Color.LightGray);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellValue(row, col++, "Delivery Tax");
                    excelView.setCellColor(row, col, Color.LightGray);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Left);
                    excelView.setCellValue(row, col++, "Supplier");
                    excelView.setCellColor(row, col, Color.LightGray);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Left);
                    excelView.setCellValue(row, col++, "Storage Area");
                    excelView.setCellColor(row, col, Color.LightGray);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Left);
                    excelView.setCellValue(row, col++, "Receiving User");
                    excelView.setCellColor(row, col, Color.LightGray);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellValue(row, col++, "Invoice Total (Incl.)");
                    // A positive currency number adds a thirteenth title naming the foreign
                    // symbol, provided the cached list has that number.
                    if (currencyNumber > 0)
                    {
                        if (currencies == null)
                        {
                            currencies = SdlCache.Currencies;
                        }
                        if (!SdlCache.ListIsNullOrEmpty(currencies))
                        {
                            // Linear search; the first currency with the number wins and ends the
                            // loop.
                            for (int z = 0; z < currencies.Count; z++)
                            {
                                if (currencies[z].CurrencyNumber == currencyNumber)
                                {
                                    excelView.setColWidth(col, 16);
                                    excelView.setColFontSize(col, 8);
                                    excelView.setCellColor(row, col, Color.LightGray);
                                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Right);
                                    excelView.setCellValue(row, col, "Invoice Total (Incl.)(" + currencies[z].Symbol + ")");
                                    currencySymbol = currencies[z].Symbol;
                                    col++;
                                    break;
                                }
                            }
                        }
                    }

                    // Moves to the summary row and sets its right-aligned cells.
                    row++;
                    // reset the column to right align

                    excelView.setCellAlignment(row, 4, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellAlignment(row, 5, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellAlignment(row, 6, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellAlignment(row, 7, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellAlignment(row, 11, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellAlignment(row, 12, XLDrawingHorizontalAlignment.Right);

                    // Receipt and creation times are written as text and then given a
                    // day/month/year hour:minute format.
                    DateTime dateReceived = DBUtils.SQLObjectGetDateTime(headerRow[0]);
                    excelView.setCellValue(row, 1, dateReceived.ToString());
                    excelView.setCellFormat(row, 1, "dd/MM/yyyy HH:mm");
                    DateTime dateCreated = DBUtils.SQLObjectGetDateTime(headerRow[15]);
                    // If the creation time is not after SqlDateTime.MinValue, the cell is left
                    // blank.
                    String dateCreatedStr = (DateTime.Compare(dateCreated, SqlMinValue) > 0) ? dateCreated.ToString() : "";
                    excelView.setCellValue(row, 2, dateCreatedStr);
                    excelView.setCellFormat(row, 2, "dd/MM/yyyy HH:mm");
                    excelView.setCellFormatText(row, 3);
                    excelView.setCellValue(row, 3, DBUtils.SQLObjectGetString(headerRow[1]));
                    excelView.setCellFormatText(row, 4);
                    // An invoice number of "?" is shown as an empty cell.
                    excelView.setCellValue(row, 4, DBUtils.SQLObjectGetString(headerRow[2]) == "?" ? "" :
                        DBUtils.SQLObjectGetString(headerRow[2]));
                    // Discount is always shown negative: a stored 5 or -5 both appear as -5.
                    excelView.setCellValue(row, 5, -Math.Abs(DBUtils.SQLObjectGetDecimal(headerRow[3])));
                    // Columns 6 and 8 say whether discount and delivery were entered tax
                    // inclusive, from header columns 10 and 11.
                    excelView.setCellValue(row, 6, DBUtils.SQLGetObjectBoolean(headerRow[10]) ? "Inclusive" : "Exclusive");
                    excelView.setCellValue(row, 7, DBUtils.SQLObjectGetDecimal(headerRow[4]));
                    excelView.setCellValue(row, 8, DBUtils.SQLGetObjectBoolean(headerRow[11]) ? "Inclusive" : "Exclusive");
                    excelView.setCellValue(row, 9, DBUtils.SQLObjectGetString(headerRow[5]));
                    excelView.setCellValue(row, 10, DBUtils.SQLObjectGetString(headerRow[6]));
                    // Trim removes the stray space left when a first or last name is missing.
                    excelView.setCellValue(row, 11, DBUtils.SQLObjectGetString(headerRow[7]).Trim());
                    // Shows the total computed from the detail lines, not the header's stored
                    // invoice amount.
                    excelView.setCellValue(row, 12, totalIncl);
                    if (currencyNumber > 0)
                    {
                        // Formats the foreign cell with the matched currency's symbol.
                        excelView.setCellFormat(row, 13, excelView.getCurrencyFormat(currencySymbol));
                        // Foreign total is the local inclusive total times the stored rate, e.g. 36.00
                        // at a rate of 0.5 gives 18.00.
                        excelView.setCellValue(row, 13, totalIncl *
                                                        DBUtils.SQLObjectGetDecimal(headerRow[14]));
                    }
                    // Leaves one blank row before the product table.
                    row++;
                    row++;
                    col = 1;
                    // Product table titles. Column 3 has no title; it holds any leftover small
                    // units.
                    excelView.setRowFontBold(row);
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Left);
                    excelView.setCellValue(row, col++, "Product");
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Left);
                    excelView.setCellValue(row, col++, "Units Received");
                    excelView.setCellValue(row, col++, "");
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellValue(row, col++, "Unit Price");
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellValue(row, col++, "Tax Percentage");
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellValue(row, col++, "Tax Amount");
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Right);
                    excelView.setCellValue(row, col++, "Total (Excl.)");
                    excelView.setCellAlignment(row, col, XLDrawingHorizontalAlignment.Left);
                    excelView.setCellValue(row, col++, "Units Returned/Short");
                    row++;
                    // Writes one sheet row per grouped detail line.
                    foreach (DataRow detailRow in detailsRows)
                    {
                        // Fetches product and measurement string only on the first use of this
                        // product id.
                        int productId = DBUtils.SQLObjectGetId(detailRow[1]);
                        ProductStruct productStruct;
                        if (!products.TryGetValue(productId, out productStruct))
                        {
                            productStruct = new ProductStruct();
                            productStruct.Product = SdhProduct.GetProduct(productId);
                            productStruct.MeasurementString =
                                SdhProduct.GetProductMeasurementString(productStruct.Product);
                            products.Add(productId, productStruct);
                        }
                        decimal nUnitsReceived = DBUtils.SQLObjectGetDecimal(detailRow[2]);
                        // Gross line value before returns and tax, e.g. 10 units at 4.50 gives
                        // 45.00. The header total subtracts returns and adds tax, so column 7 can
                        // differ from it.
                        decimal result = DBUtils.SQLObjectGetDecimal(detailRow[3]) * nUnitsReceived;
                        excelView.setCellAlignment(row, 5, XLDrawingHorizontalAlignment.Right);
                        excelView.setCellAlignment(row, 6, XLDrawingHorizontalAlignment.Right);
                        excelView.setCellAlignment(row, 7, XLDrawingHorizontalAlignment.Right);
                        excelView.setCellAlignment(row, 8, XLDrawingHorizontalAlignment.Left);
                        excelView.setCellFormatText(row, col);
                        excelView.setCellValue(row, 1, productStruct.Product.Name);
                        decimal fNumberUnits;
                        // Working copy of the received units. It is passed by reference below
                        // together with fNumberUnits, which starts at 0.
                        decimal multUnitsReceived = Convert.ToDecimal(detailRow[2]);
                        ProductStruct productStruct2;
                        productStruct2 = new ProductStruct();
                        fNumberUnits = 0;
                        SdhProductModel smallProduct = null;
                        // The small-units product is fetched and cached only when it is not
                        // already cached. smallProduct is non-null before the call only in that
                        // case, while productStruct2 holds the cached entry otherwise.
                        if (productStruct.Product.SmallUnitsProductID > 0 &&
                            !products.TryGetValue(productStruct.Product.SmallUnitsProductID,
                                out productStruct2))
                        {
                            productStruct2 = new ProductStruct();
                            productStruct2.Product
                                = SdhProduct.GetProduct(productStruct.Product.SmallUnitsProductID);
                            productStruct2.MeasurementString =
                                SdhProduct.GetProductMeasurementString(productStruct2.Product);
                            smallProduct = productStruct2.Product;
                            products.Add(productStruct.Product.SmallUnitsProductID, productStruct2);
                        }
                        // Receives the quantity, the fraction and the small product by reference;
                        // whatever it leaves in them is what columns 2 and 3 display.
                        SdhProduct.doStockProductFractionUnits(productStruct.Product, ref multUnitsReceived,
                            ref fNumberUnits, ref smallProduct);
                        excelView.setCellValue(row, 2,
                            (multUnitsReceived) + " x " + productStruct.MeasurementString);
                        // Column 3 stays blank unless the leftover fraction is positive, and the
                        // small unit's measurement is appended only when smallProduct is set.
                        excelView.setCellValue(row, 3, fNumberUnits > 0 ? fNumberUnits +
                            ((smallProduct != null) ? " x " + productStruct2.MeasurementString : "") : "");
                        decimal taxPerc = DBUtils.SQLObjectGetDecimal(detailRow[4]);
                        excelView.setCellFormat(row, 4, currencyFormat);
                        excelView.setCellValue(row, 4, DBUtils.SQLObjectGetDecimal(detailRow[3]));
                        // Shown as text with a percent sign, e.g. 15 gives "15%".
                        excelView.setCellValue(row, 5, taxPerc + "%");
                        // Tax amount is the gross line times the percentage, e.g. 45.00 at 15
                        // gives 6.75; zero or negative percentages give 0.
                        excelView.setCellValue(row, 6, result * (taxPerc > 0 ? taxPerc / 100 : 0));
                        excelView.setCellValue(row, 7, result);
                        decimal fNumberReturned = DBUtils.SQLObjectGetDecimal(detailRow[5]);
                        // Returned units come summed from the detail query and use the main
                        // product's measurement string.
                        excelView.setCellValue(row, 8, fNumberReturned + " x " + productStruct.MeasurementString);
                        row++;
                    }
                    // Two blank rows separate one delivery block from the next.
                    row++;
                    row++;
                }
            }

            // The converter receives the finished sheet, the report name, the sub-headers and the
            // date range.
            ReportModel report = 
                  ReportConverter.Converter.ConvertFromExcel(excelView, reportName, SubHeaders, pStartDate, pEndDate);

            // The sub-headers are cleared after conversion, so only the single-order report loses
            // its description lines.
            if (pRemoveSubHeaders)
                report.SubHeaders.Clear();

            return report;
        }
    }
}
