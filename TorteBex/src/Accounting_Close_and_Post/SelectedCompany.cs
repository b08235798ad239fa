/*
 * Builds a spreadsheet report of what one accounting close-and-post export contained, section by
 * section, and returns it wrapped as a report model. SelectedCompanyReport fetches each data set
 * from GarletorAccountingExports as lists of JSON objects and passes every entry through mayShow.
 * It writes headers and data rows through the shared ClosedXML instance and keeps a running
 * balance that ends as the grand total and closing balance. The fields mRow and mCol are a cursor
 * shared by every section and by getPayments, which takes them by reference, so the sections must
 * be written in order and each one starts where the previous one left the cursor.
 * mSelectedAccountID must be set before any mayShow call, because it decides whose entries appear.
 * addDebtor groups payment amounts into per-debtor balances for getPayments.
 */
using ClosedXML.Excel;
using Infrastructure.Common.Models;
using Newtonsoft.Json.Linq;
using ReportConverter;
using TorteBex.ReportConverter;
using BelraBex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorteBex.Accounting_Close_and_Post
{
    /// <summary>
    /// Keeps the sheet, the cursor and the account filter in fields between calls, so each report
    /// call resets them before it writes anything.
    /// </summary>
    public class SelectedCompany
    {
        /// <summary>
        /// The sheet being built; it is replaced with a new one at the start of every
        /// SelectedCompanyReport call.
        /// </summary>
        private ClosedXML excelView;
        /// <summary>
        /// Current column and row where the next cell is written, both counted from 1. Every
        /// section and getPayments move them, so their values carry the layout from one section
        /// into the next.
        /// </summary>
        private int mCol;
        private int mRow;
        /// <summary>
        /// Selected is the starting type. Summary drops the Effective Date column from the sales
        /// and retained credit sections and swaps some line fields for invoice-level ones.
        /// </summary>
        private enum reportType { Detailed, Summary, Selected, }
        /// <summary>
        /// Grouping mode for addDebtor. All merges every reservation-only debtor into one "Guest
        /// Control" entry. Guests keeps one entry per reservation and ignores account debtors.
        /// </summary>
        private enum debtorType { All, Guests }
        /// <summary>
        /// Account filter read by mayShow; zero or below shows every account. It is set from
        /// pAccount on each report call before any entry is filtered.
        /// </summary>
        private int mSelectedAccountID = -1;
        /// <summary>
        /// Writes the sections in a fixed order: invoiced sales, retained credits, deposit and
        /// other payments, refunds, gratuity, commission, allocated expenses, credit notes and
        /// supplier invoices, then the grand total, closing balance and suppliers total. pOpenBal
        /// only affects the closing balance. pCloseDate splits deposits from other payments.
        /// pSummarise collapses sales to one row per invoice and retained credits to one row per
        /// debtor name. Any failure is rethrown wrapped as "Could not generate report".
        /// </summary>
        public async Task<ReportModel> SelectedCompanyReport(int pExportId, bool pSummarise,
            DateTime pCloseDate, decimal pOpenBal, int pAccount)
        {
            // Starts as Selected. It switches to Summary below when no account is chosen, which
            // changes the column layout of several sections.
            reportType vReportType = reportType.Selected;
            string header = "Accounting Exports Report";

            // Fixed description text, handed to the report wrapper at the end together with the
            // header and the filter lines.
            List<string> description = new List<string>();
            description.Add("This report shows all the data that was exported to your accounting system for the selected period that was closed off");

            // Closed date of this export. Together with the previous export's closed date, it
            // bounds the period shown in the filter text.
            DateTime closedDate = await BelraBex.GarletorAccountingExports.GetClosedAccountingDate(pExportId, (int)ReportType.Accounting_Close_and_Post, false);
            DateTime lastEndDate = closedDate;
            // Only exports after the first have a predecessor to read; otherwise lastEndDate stays
            // equal to closedDate.
            if (pExportId > 1)
            {
                lastEndDate = await BelraBex.GarletorAccountingExports.GetClosedAccountingDate(pExportId - 1, (int)ReportType.Accounting_Close_and_Post, false);
            }


            // Filter lines shown with the finished report, built from the period dates and the
            // layout.
            List<string> filterDescription = new List<string>();
            // The period starts one second after the previous close, so two consecutive periods
            // never share an instant. Export 1 has no start and reads "Up until" its closed date.
            filterDescription.Add("Period Closed Off : " + ((pExportId != 1) ? (lastEndDate.AddSeconds(1) + " to " + closedDate) : ("Up until " + closedDate)));
            // Chosen from the report type as it stands here, before the account check below can
            // switch it to Summary.
            filterDescription.Add((vReportType == reportType.Summary) ? ("Display As Posted") : ("Display Detailed Transactions"));

            excelView = new ClosedXML(header);
            // Both cursor fields must be reset here, because they keep their values from any
            // earlier call on this instance.
            mCol = 1;
            mRow = 1;
            // vExportId and vOpenBal are local copies of the parameters. vFromExportId is the
            // first export of the range passed to each data fetch.
            int vExportId = pExportId;
            decimal vOpenBal = pOpenBal;
            // The default range starts at export 1, so a report for one account covers every
            // export up to the current one.
            int vFromExportId = 1;
            if (vReportType == reportType.Selected)
            {
                // Example: pExportId 5 with pAccount 12 reads exports 1 to 5 and shows only
                // entries whose AccID is 12. pAccount 0 reads export 5 alone, shows every account
                // and switches the layout to Summary.
                mSelectedAccountID = pAccount;
                if (mSelectedAccountID <= 0)
                {
                    vFromExportId = vExportId;
                    vReportType = reportType.Summary;
                }
            }
            else
            {
                vFromExportId = vExportId;
            }

            // Row 1 holds the export ID. The two increments leave row 2 blank, so the first
            // section title lands on row 3.
            excelView.setRowFontBold(mRow);
            excelView.setCellValue(mRow, mCol, "Export ID : " + vExportId.ToString());
            mRow++;
            mRow++;
            // Sum of the sales and retained credit rows; it seeds the running balance later.
            decimal vAccGrandTotal = 0;
            try
            {
                excelView.setRowFontBold(mRow);
                // The post-increment writes the title on the current row and then moves down, so
                // the column headers go on the next row.
                excelView.setCellValue(mRow++, mCol, "Invoiced Sales");

                excelView.setRowFontBold(mRow);
                // These width, font size, format and alignment calls take only a column number.
                // They therefore shape the column for every section below as well, even where
                // later sections put other fields in the same column.
                excelView.setColWidth(mCol, 10);
                excelView.setColFontSize(mCol, 8);
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                excelView.setCellValue(mRow, mCol++, ((vReportType == reportType.Summary) ? ("Issue Date") : ("Created Date")));
                // The Effective Date column exists only outside Summary, which shifts every later
                // column by one. The Total row's position later depends on where the last header
                // leaves mCol.
                if (vReportType != reportType.Summary)
                {
                    excelView.setColWidth(mCol, 10);
                    excelView.setColFontSize(mCol, 8);
                    excelView.setColFormat(mCol, "dd/MM/yyyy");
                    excelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                    excelView.setCellValue(mRow, mCol++, ("Effective Date"));
                }
                excelView.setColWidth(mCol, 10);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
                excelView.setCellValue(mRow, mCol++, "Invoice Nr");

                excelView.setColWidth(mCol, 11);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
                excelView.setCellValue(mRow, mCol++, "Folio Nr");

                excelView.setColWidth(mCol, 24);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                excelView.setCellValue(mRow, mCol++, "Debtor");

                excelView.setColWidth(mCol, 20);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                excelView.setCellValue(mRow, mCol++, "GL Code");

                excelView.setColWidth(mCol, 26);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                excelView.setCellValue(mRow, mCol++, "GL Description");

                excelView.setColWidth(mCol, 26);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Left);
                excelView.setCellValue(mRow, mCol++, "Comments");

                excelView.setColWidth(mCol, 11);
                excelView.setColFontSize(mCol, 8);
                excelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
                excelView.setCellValue(mRow, mCol++, "Quantity");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setColFormat(mCol, "0.00");
                excelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
                excelView.setCellValue(mRow, mCol++, "Tax");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setColFormat(mCol, excelView.getCurrencyFormat());
                excelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
                excelView.setCellValue(mRow, mCol++, "Amount (Excl.)");

                excelView.setColWidth(mCol, 15);
                excelView.setColFontSize(mCol, 8);
                excelView.setColFormat(mCol, excelView.getCurrencyFormat());
                excelView.setColAlignment(mCol, XLDrawingHorizontalAlignment.Right);
                // There is no increment after the last header, so mCol stays on the Amount (Incl.)
                // column: 12 with the Effective Date column, 11 without it.
                excelView.setCellValue(mRow, mCol, "Amount (Incl.)");

                string errMsg = "";
                List<JObject> objList = new List<JObject>();
                // The third argument is true unless the layout fell back to Summary. The call
                // fills objList by reference and reports failure through errMsg.
                BelraBex.GarletorAccountingExports.TaxInvoices(false, ref objList, (vReportType != reportType.Summary), vFromExportId, vExportId, out errMsg, mSelectedAccountID);
                // A non-empty message becomes an exception, which the outer catch wraps.
                if (errMsg != "") { throw new Exception(errMsg); }
                // vReportType can only be Selected or Summary at this point, so this equals
                // pSummarise.
                bool vIsSummary = ((vReportType != reportType.Detailed) && pSummarise);
                int resID;
                foreach (JObject itm in objList)
                {
                    if (!mayShow(itm))
                    {
                        continue;
                    }
                    // Convert.ToInt32 of a missing ResID gives 0, which leaves the Folio Nr cell
                    // blank.
                    resID = Convert.ToInt32(itm["ResID"]);
                    // Each line normally gets its own row. The summarised branch writes one row
                    // and breaks, so an invoice with no lines writes no row at all.
                    foreach (JToken line in (itm["Lines"]))
                    {
                        mCol = 1;
                        mRow++;
                        if (vIsSummary)
                        {
                            decimal vTax, vExcl, vTotal;
                            vTax = vExcl = vTotal = 0;
                            // Totals across all of the invoice's lines, not just the current one.
                            // For example, lines of 115 and 230 give one row with a total of 345.
                            getOneLine(itm["Lines"], out vTax, out vExcl, out vTotal);

                            // A line without Created falls back to the invoice DueDate. When the
                            // Effective Date column exists, it is skipped so the remaining cells
                            // stay under their headers.
                            if (line["Created"] == null)
                            {
                                excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(itm["DueDate"]).ToString("dd/MM/yyyy"));
                                if (vReportType != reportType.Summary) { mCol++; }
                            }
                            else
                            {
                                // Summary shows the invoice DueDate even when the line has its own
                                // Created date.
                                excelView.setCellValue(mRow, mCol++, ((vReportType == reportType.Summary) ? Convert.ToDateTime(itm["DueDate"]) : Convert.ToDateTime(line["Created"])).ToString("dd/MM/yyyy"));
                                if (vReportType != reportType.Summary) { excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(line["Effective"]).ToString("dd/MM/yyyy")); }
                            }
                            // Invoice and folio numbers go into text-formatted cells.
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(itm["InvoiceID"]));
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, (resID > 0) ? resID.ToString() : "");
                            // Text is wrapped in literal double quotes, and an empty debtor shows
                            // as "Casual Sale". The Debtor property must exist, because ToString
                            // is called on it directly.
                            excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(itm["Debtor"].ToString()) + "\"");
                            // GL code, GL description, comments and quantity stay blank, because
                            // this row stands for several lines.
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol++, vTax);
                            excelView.setCellValue(mRow, mCol++, vExcl);
                            excelView.setCellValue(mRow, mCol, vTotal);
                            vAccGrandTotal += vTotal;
                            // Stops after one row per invoice, since the totals already cover
                            // every line.
                            break;
                        }
                        else
                        {

                            if (line["Created"] == null)
                            {
                                excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(itm["DueDate"]).ToString("dd/MM/yyyy"));
                                if (vReportType != reportType.Summary) { mCol++; }
                            }
                            else
                            {
                                excelView.setCellValue(mRow, mCol++, ((vReportType == reportType.Summary) ? Convert.ToDateTime(itm["DueDate"]) : Convert.ToDateTime(line["Created"])).ToString("dd/MM/yyyy"));
                                if (vReportType != reportType.Summary) { excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(line["Effective"]).ToString("dd/MM/yyyy")); }
                            }
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(itm["InvoiceID"]));
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, (resID > 0) ? resID.ToString() : "");
                            excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(itm["Debtor"].ToString()) + "\"");
                            // The first export shows no GL code; later exports show the line's
                            // code.
                            excelView.setCellValue(mRow, mCol++, (vExportId == 1) ? "" : "\"" + (line["Code"])?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + (line["Description"])?.ToString() + "\"");
                            // Outside Summary, this column holds the line comments, which are
                            // blank for export 1. In Summary it holds the invoice Reference
                            // instead.
                            excelView.setCellValue(mRow, mCol++, ((vReportType != reportType.Summary) ? ((vExportId == 1) ? "" : "\"" + (line["Comments"])?.ToString() + "\"") : "\"" + (itm["Reference"])?.ToString() + "\""));
                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(line["Quantity"]));
                            excelView.setCellValue(mRow, mCol++, Convert.ToDecimal(line["Tax"]));
                            excelView.setCellValue(mRow, mCol++, Convert.ToDecimal(line["Exclusive"]));
                            excelView.setCellValue(mRow, mCol, Convert.ToDecimal(line["Total"]));
                            vAccGrandTotal += Convert.ToDecimal(line["Total"]);
                        }
                    }
                }

                //Retained credits
                errMsg = "";
                // Each fetch gets a fresh list, because the data source fills the list it is given
                // by reference.
                objList = new List<JObject>();
                BelraBex.GarletorAccountingExports.RetainedCredits(false, ref objList, vFromExportId, vExportId, out errMsg, mSelectedAccountID);
                if (errMsg != "") { throw new Exception(errMsg); }
                // Display names already written in summarised mode. Names pass through getDebtor
                // first, so every entry without a debtor groups under "Casual Sale".
                List<string> writtenDebtors = new List<string>();
                foreach (JObject itm in objList)
                {
                    if (!mayShow(itm))
                    {
                        continue;
                    }
                    resID = Convert.ToInt32(itm["ResID"]);
                    // In summarised mode, a debtor name that is already written is skipped,
                    // because its first row already carries the totals for that whole name.
                    if (vIsSummary && writtenDebtors.Contains(getDebtor(itm["Debtor"].ToString())))
                    {
                        continue;
                    }
                    mCol = 1;
                    mRow++;
                    if (vIsSummary)
                    {
                        decimal vTax, vExcl, vTotal;
                        vTax = vExcl = vTotal = 0;
                        string debtor = getDebtor(itm["Debtor"].ToString());
                        writtenDebtors.Add(debtor);
                        // Sums every entry in the list that has the same display name. Excl is
                        // derived as ReportTotal minus ReportTax: a ReportTotal of 115 with a
                        // ReportTax of 15 gives 100.
                        foreach (JObject item in objList)
                        {
                            if (getDebtor(item["Debtor"].ToString()) == debtor)
                            {
                                vTax += Convert.ToDecimal(item["ReportTax"]);
                                vExcl += Convert.ToDecimal(item["ReportTotal"]) - Convert.ToDecimal(item["ReportTax"]);
                                vTotal += Convert.ToDecimal(item["ReportTotal"]);
                            }
                        }

                        // Same date fallback as the sales rows, using the entry's Date when
                        // DateCreated is absent.
                        if (itm["DateCreated"] == null)
                        {
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(itm["Date"]).ToString("dd/MM/yyyy"));
                            if (vReportType != reportType.Summary) { mCol++; }
                        }
                        else
                        {
                            excelView.setCellValue(mRow, mCol++, ((vReportType == reportType.Summary) ? Convert.ToDateTime(itm["Date"]) : Convert.ToDateTime(itm["DateCreated"])).ToString("dd/MM/yyyy"));
                            if (vReportType != reportType.Summary) { excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(itm["DateEffective"]).ToString("dd/MM/yyyy")); }
                        }
                        excelView.setCellFormatText(mRow, mCol);
                        excelView.setCellValue(mRow, mCol++, Convert.ToInt32(itm["InvoiceID"]));
                        excelView.setCellFormatText(mRow, mCol);
                        excelView.setCellValue(mRow, mCol++, (resID > 0) ? resID.ToString() : "");
                        excelView.setCellValue(mRow, mCol++, "\"" + debtor + "\"");
                        excelView.setCellValue(mRow, mCol++, "");
                        excelView.setCellValue(mRow, mCol++, "");
                        excelView.setCellValue(mRow, mCol++, "");
                        excelView.setCellValue(mRow, mCol++, "");
                        excelView.setCellValue(mRow, mCol++, vTax);
                        excelView.setCellValue(mRow, mCol++, vExcl);
                        excelView.setCellValue(mRow, mCol, vTotal);
                        vAccGrandTotal += vTotal;
                        continue;
                    }
                    else
                    {

                        if (itm["DateCreated"] == null)
                        {
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(itm["Date"]).ToString("dd/MM/yyyy"));
                            if (vReportType != reportType.Summary) { mCol++; }
                        }
                        else
                        {
                            excelView.setCellValue(mRow, mCol++, ((vReportType == reportType.Summary) ? Convert.ToDateTime(itm["Date"]) : Convert.ToDateTime(itm["DateCreated"])).ToString("dd/MM/yyyy"));
                            if (vReportType != reportType.Summary) { excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(itm["DateEffective"]).ToString("dd/MM/yyyy")); }
                        }
                        excelView.setCellFormatText(mRow, mCol);
                        excelView.setCellValue(mRow, mCol++, Convert.ToInt32(itm["InvoiceID"]));
                        excelView.setCellFormatText(mRow, mCol);
                        excelView.setCellValue(mRow, mCol++, (resID > 0) ? resID.ToString() : "");
                        excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(itm["Debtor"].ToString()) + "\"");
                        // The GL code comes from the entry itself, because retained credits have
                        // no Lines array; export 1 leaves it blank.
                        excelView.setCellValue(mRow, mCol++, (vExportId == 1) ? "" : "\"" + (itm["GLCode"])?.ToString() + "\"");
                        excelView.setCellValue(mRow, mCol++, "\"" + (itm["Description"])?.ToString() + "\"");
                        excelView.setCellValue(mRow, mCol++, ((vReportType != reportType.Summary) ? ((vExportId == 1) ? "" : "\"" + (itm["Comments"])?.ToString() + "\"") : "\"" + (itm["Reference"])?.ToString() + "\""));
                        // Quantity comes from the entry's Qty field rather than from a line.
                        excelView.setCellValue(mRow, mCol++, Convert.ToInt32(itm["Qty"]));
                        excelView.setCellValue(mRow, mCol++, Convert.ToDecimal(itm["ReportTax"]));
                        // The same derivation as the summarised sums, applied to a single entry.
                        excelView.setCellValue(mRow, mCol++, Convert.ToDecimal(itm["ReportTotal"]) - Convert.ToDecimal(itm["ReportTax"]));
                        excelView.setCellValue(mRow, mCol, Convert.ToDecimal(itm["ReportTotal"]));
                        vAccGrandTotal += Convert.ToDecimal(itm["ReportTotal"]);
                    }
                }

                // The running balance starts with sales plus retained credits. Every later section
                // except supplier invoices adds its signed total to it.
                decimal vRunningBal = vAccGrandTotal;

                //Invoice Total
                mRow++;
                // Steps back from the Amount (Incl.) column, so "Total" sits just left of the
                // amount. With 12 columns, the label goes in column 11 and the value in column 12.
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Total");
                excelView.setCellValue(mRow, mCol, vAccGrandTotal);

                //Payments
                mRow++;
                // The extra increments leave two blank rows between sections.
                mRow++;
                mRow++;
                errMsg = "";
                objList = new List<JObject>();
                // This one Payments list serves five sections: deposit and other payments here,
                // then refunds, gratuity and commission below.
                BelraBex.GarletorAccountingExports.Payments(false, ref objList, vFromExportId, pExportId, out errMsg, mSelectedAccountID);
                if (errMsg != "") { throw new Exception(errMsg); }
                // The first pass writes deposits and the second writes other payments. Both move
                // mRow and mCol and add to vRunningBal through ref, so the second pass starts
                // below the first pass's Total row.
                getPayments(true, ref mRow, ref mCol, excelView, objList, ref vRunningBal, pCloseDate);
                mRow++;
                mRow++;
                mRow++;
                getPayments(false, ref mRow, ref mCol, excelView, objList, ref vRunningBal, pCloseDate);

                mRow++;
                mRow++;
                mRow++;
                // getPayments leaves mCol on its 14th column, so the cursor is reset before the
                // next header.
                mCol = 1;

                //Refunds Payments
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow++, mCol, "Refunds");

                excelView.setRowFontBold(mRow);
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Created Date");
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Effective Date");
                excelView.setCellValue(mRow, mCol++, "Invoice Nr");
                excelView.setCellValue(mRow, mCol++, "Folio Nr");
                excelView.setCellValue(mRow, mCol++, "Debtor");
                excelView.setCellValue(mRow, mCol++, "GL Code");
                excelView.setCellValue(mRow, mCol++, "GL Description");
                excelView.setCellValue(mRow, mCol++, "Comments");
                excelView.setCellValue(mRow, mCol++, "Quantity");
                excelView.setCellValue(mRow, mCol++, "Tax");
                excelView.setCellValue(mRow, mCol++, "Amount (Excl.)");
                excelView.setCellValue(mRow, mCol, "Amount (Incl.)");

                int expenseTypeID = -1;
                int paymentTypeID = -1;

                // Reused as the per-section total for refunds, gratuity and commission, and reset
                // before each of them.
                decimal vTempVTotal = 0;
                foreach (JObject item in objList)
                {
                    if (!mayShow(item))
                    {
                        continue;
                    }
                    paymentTypeID = Convert.ToInt32(item["PaymentTypeID"]);
                    if (GarletorPaymentType.IsRefund(paymentTypeID))
                    {
                        // For the special-cased payment type, only negative Totals count as
                        // refunds. For example, a Total of -50 passes because -1 × -50 = 50 > 0,
                        // while a Total of 30 is left to getPayments. Every other refund type
                        // always passes.
                        if (paymentTypeID != (int)GarletorPaymentType.PaymentType.Montreux_or_Remitly || decimal.MinusOne * Convert.ToDecimal(item["Total"]) > 0)
                        {
                            mRow++;
                            mCol = 1;
                            resID = Convert.ToInt32(item["ResID"]);
                            // Refund rows always show both the created and the effective date,
                            // whatever the layout.
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(item["DateCreated"]).ToString("dd/MM/yyyy"));
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(item["DateEffective"]).ToString("dd/MM/yyyy"));
                            excelView.setCellFormatText(mRow, mCol);
                            // Refund rows have no invoice number.
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, (resID > 0) ? resID.ToString() : "");
                            excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(item["Debtor"].ToString()) + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + (item["GLCode"])?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + (item["GLDesc"])?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + (item["Reference"])?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(item["Qty"]));
                            // Tax and Excl. stay blank; only the inclusive amount is shown.
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol++, "");
                            // The sign is flipped, as on the payment rows: a Total of -50 shows as
                            // 50 and raises the running balance by 50.
                            excelView.setCellValue(mRow, mCol, Convert.ToDecimal(item["Total"]) * decimal.MinusOne);
                            vTempVTotal += Convert.ToDecimal(item["Total"]) * decimal.MinusOne;
                        }
                    }
                }
                vRunningBal += vTempVTotal;
                mRow++;
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Total");
                excelView.setCellValue(mRow, mCol, vTempVTotal);

                mRow++;
                mRow++;
                mRow++;

                //Gratuity Payments
                expenseTypeID = -1;
                vTempVTotal = 0;
                // The Gratuity header is written only once the first matching entry appears. The
                // Total row below is written even when no entries match.
                bool vIsPrinted = false;
                foreach (JObject item in objList)
                {
                    if (!mayShow(item))
                    {
                        continue;
                    }
                    expenseTypeID = Convert.ToInt32(item["ExpenseTypeID"]);
                    // Only entries without a positive payment type are expenses. A missing
                    // PaymentTypeID converts to 0 and therefore counts here.
                    if (Convert.ToInt32(item["PaymentTypeID"]) <= 0)
                    {
                        // Group funds, staff funds and gratuity are all reported together in this
                        // one section.
                        if (expenseTypeID == (int)GarletorExpenseType.ExpenseType.Group_Funds || expenseTypeID == (int)GarletorExpenseType.ExpenseType.Staff_Funds
                            || expenseTypeID == (int)GarletorExpenseType.ExpenseType.Gratuity)
                        {
                            if (!vIsPrinted)
                            {
                                vIsPrinted = true;
                                mCol = 1;
                                excelView.setRowFontBold(mRow);
                                excelView.setCellValue(mRow++, mCol, "Gratuity Paid");

                                excelView.setRowFontBold(mRow);
                                excelView.setColFormat(mCol, "dd/MM/yyyy");
                                excelView.setCellValue(mRow, mCol++, "Created Date");
                                excelView.setColFormat(mCol, "dd/MM/yyyy");
                                excelView.setCellValue(mRow, mCol++, "Effective Date");
                                excelView.setCellValue(mRow, mCol++, "Invoice Nr");
                                excelView.setCellValue(mRow, mCol++, "Folio Nr");
                                excelView.setCellValue(mRow, mCol++, "Debtor");
                                excelView.setCellValue(mRow, mCol++, "GL Code");
                                excelView.setCellValue(mRow, mCol++, "GL Description");
                                excelView.setCellValue(mRow, mCol++, "Comments");
                                excelView.setCellValue(mRow, mCol++, "Quantity");
                                excelView.setCellValue(mRow, mCol++, "Tax");
                                excelView.setCellValue(mRow, mCol++, "Amount (Excl.)");
                                excelView.setCellValue(mRow, mCol, "Amount (Incl.)");
                            }

                            mRow++;
                            mCol = 1;
                            resID = Convert.ToInt32(item["ResID"]);
                            // Uses the same row layout and negation as the refund rows.
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(item["DateCreated"]).ToString("dd/MM/yyyy"));
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(item["DateEffective"]).ToString("dd/MM/yyyy"));
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, (resID > 0) ? resID.ToString() : "");
                            excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(item["Debtor"].ToString()) + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + (item["GLCode"])?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + (item["GLDesc"])?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + (item["Reference"])?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(item["Qty"]));
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol, Convert.ToDecimal(item["Total"]) * decimal.MinusOne);
                            vTempVTotal += Convert.ToDecimal(item["Total"]) * decimal.MinusOne;
                        }
                    }
                }
                vRunningBal += vTempVTotal;
                mRow++;
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Total");
                excelView.setCellValue(mRow, mCol, vTempVTotal);

                mRow++;
                mRow++;
                mRow++;

                //Commission Payments
                expenseTypeID = -1;
                vTempVTotal = 0;
                // Unlike gratuity, the commission header is always written, even when no entries
                // match.
                mCol = 1;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow++, mCol, "Commission Paid");

                excelView.setRowFontBold(mRow);
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Created Date");
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Effective Date");
                excelView.setCellValue(mRow, mCol++, "Invoice Nr");
                excelView.setCellValue(mRow, mCol++, "Folio Nr");
                excelView.setCellValue(mRow, mCol++, "Debtor");
                excelView.setCellValue(mRow, mCol++, "GL Code");
                excelView.setCellValue(mRow, mCol++, "GL Description");
                excelView.setCellValue(mRow, mCol++, "Comments");
                excelView.setCellValue(mRow, mCol++, "Quantity");
                excelView.setCellValue(mRow, mCol++, "Tax");
                excelView.setCellValue(mRow, mCol++, "Amount (Excl.)");
                excelView.setCellValue(mRow, mCol, "Amount (Incl.)");
                foreach (JObject item in objList)
                {
                    if (!mayShow(item))
                    {
                        continue;
                    }
                    expenseTypeID = Convert.ToInt32(item["ExpenseTypeID"]);
                    if (Convert.ToInt32(item["PaymentTypeID"]) <= 0)
                    {
                        // Only the commission expense type is taken here. Any other expense type
                        // with no payment type appears in none of these three sections.
                        if (expenseTypeID == (int)GarletorExpenseType.ExpenseType.Comission)
                        {
                            mRow++;
                            mCol = 1;
                            resID = Convert.ToInt32(item["ResID"]);
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(item["DateCreated"]).ToString("dd/MM/yyyy"));
                            excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(item["DateEffective"]).ToString("dd/MM/yyyy"));
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellFormatText(mRow, mCol);
                            excelView.setCellValue(mRow, mCol++, (resID > 0) ? resID.ToString() : "");
                            excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(item["Debtor"].ToString()) + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + (item["GLCode"])?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + (item["GLDesc"])?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, "\"" + (item["Reference"])?.ToString() + "\"");
                            excelView.setCellValue(mRow, mCol++, Convert.ToInt32(item["Qty"]));
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol++, "");
                            excelView.setCellValue(mRow, mCol, Convert.ToDecimal(item["Total"]) * decimal.MinusOne);
                            vTempVTotal += Convert.ToDecimal(item["Total"]) * decimal.MinusOne;
                        }
                    }
                }
                vRunningBal += vTempVTotal;
                mRow++;
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Total");
                excelView.setCellValue(mRow, mCol, vTempVTotal);

                mRow++;
                mRow++;
                mRow++;
                mCol = 1;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow++, mCol, "Allocated Expenses from previous closes");

                // This section has seven columns and no Effective Date, so its Total lands in
                // columns 6 and 7.
                excelView.setRowFontBold(mRow);
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Created Date");
                excelView.setCellValue(mRow, mCol++, "Invoice Nr");
                excelView.setCellValue(mRow, mCol++, "Folio Nr");
                excelView.setCellValue(mRow, mCol++, "Debtor");
                excelView.setCellValue(mRow, mCol++, "GL Code");
                excelView.setCellValue(mRow, mCol++, "GL Description");
                excelView.setCellValue(mRow, mCol, "Amount (Incl.)");

                errMsg = "";
                objList = new List<JObject>();
                BelraBex.GarletorAccountingExports.ExpenseAllocations(false, ref objList, vFromExportId, vExportId, out errMsg, mSelectedAccountID);
                if (errMsg != "") { throw new Exception(errMsg); }
                decimal vTempVExpenseAllocatedTotal = 0;
                foreach (JObject itm in objList)
                {
                    if (!mayShow(itm))
                    {
                        continue;
                    }
                    resID = Convert.ToInt32(itm["ResID"]);
                    mRow++;
                    mCol = 1;
                    // Allocation rows have a single date column, taken from the entry's Date.
                    excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(itm["Date"]).ToString("dd/MM/yyyy"));
                    excelView.setCellFormatText(mRow, mCol);
                    excelView.setCellValue(mRow, mCol++, Convert.ToInt32(itm["InvoiceID"]));
                    excelView.setCellFormatText(mRow, mCol);
                    excelView.setCellValue(mRow, mCol++, (resID > 0) ? resID.ToString() : "");
                    excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(itm["Debtor"].ToString()) + "\"");
                    excelView.setCellValue(mRow, mCol++, (vExportId == 1) ? "" : "\"" + (itm["GLCode"])?.ToString() + "\"");
                    excelView.setCellValue(mRow, mCol++, (vExportId == 1) ? "" : "\"" + (itm["GLDesc"])?.ToString() + "\"");
                    // Allocation totals are added with their own sign, not negated like the
                    // payment sections.
                    excelView.setCellValue(mRow, mCol, Convert.ToDecimal(itm["Total"]));
                    vTempVExpenseAllocatedTotal += Convert.ToDecimal(itm["Total"]);
                }
                vRunningBal += vTempVExpenseAllocatedTotal;
                mRow++;
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Total");
                excelView.setCellValue(mRow, mCol, vTempVExpenseAllocatedTotal);

                // The six increments leave five blank rows before Credit Notes.
                mRow++;
                mRow++;
                mRow++;
                mRow++;
                mRow++;
                mRow++;
                mCol = 1;


                //Credit Notes
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow++, mCol, "Credit Notes");

                excelView.setRowFontBold(mRow);
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Created Date");
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Effective Date");
                excelView.setCellValue(mRow, mCol++, "Invoice Nr");
                excelView.setCellValue(mRow, mCol++, "Folio Nr");
                excelView.setCellValue(mRow, mCol++, "Debtor");
                excelView.setCellValue(mRow, mCol++, "GL Code");
                excelView.setCellValue(mRow, mCol++, "GL Description");
                excelView.setCellValue(mRow, mCol++, "Comments");
                excelView.setCellValue(mRow, mCol++, "Quantity");
                excelView.setCellValue(mRow, mCol++, "Tax");
                excelView.setCellValue(mRow, mCol++, "Amount (Excl.)");
                excelView.setCellValue(mRow, mCol, "Amount (Incl.)");

                errMsg = "";
                objList = new List<JObject>();
                List<JObject> objList1 = new List<JObject>();
                // Like TaxInvoices, this call takes the flag that is true unless the layout is
                // Summary. A second list is also passed by reference.
                BelraBex.GarletorAccountingExports.CreditNotes(false, ref objList, ref objList1, (vReportType != reportType.Summary), vFromExportId, pExportId, out errMsg, mSelectedAccountID);
                if (errMsg != "") { throw new Exception(errMsg); }
                decimal vTempVCreditNoteTotal = 0;
                foreach (JObject itm in objList)
                {
                    if (!mayShow(itm))
                    {
                        continue;
                    }
                    // Every credit note line gets its own row; pSummarise has no effect on this
                    // section.
                    foreach (JToken line in (itm["Lines"]))
                    {
                        resID = Convert.ToInt32(itm["ResID"]);
                        mCol = 1;
                        mRow++;

                        // In Summary, the note's Date is used and the Effective Date cell is left
                        // blank.
                        excelView.setCellValue(mRow, mCol++, (vReportType != reportType.Summary) ? Convert.ToDateTime(line["Created"]).ToString("dd/MM/yyyy") : Convert.ToDateTime(itm["Date"]).ToString("dd/MM/yyyy"));
                        excelView.setCellValue(mRow, mCol++, ((vReportType != reportType.Summary) ? Convert.ToDateTime(line["Effective"]).ToString("dd/MM/yyyy") : ""));
                        excelView.setCellFormatText(mRow, mCol);
                        excelView.setCellValue(mRow, mCol++, Convert.ToInt32(itm["InvoiceID"]));
                        excelView.setCellFormatText(mRow, mCol);
                        excelView.setCellValue(mRow, mCol++, (resID > 0) ? resID.ToString() : "");
                        excelView.setCellValue(mRow, mCol++, "\"" + getDebtor(itm["Debtor"].ToString()) + "\"");
                        excelView.setCellValue(mRow, mCol++, "\"" + (line["Code"])?.ToString() + "\"");
                        excelView.setCellValue(mRow, mCol++, "\"" + (line["Description"])?.ToString() + "\"");
                        excelView.setCellValue(mRow, mCol++, "\"" + (line["Comments"])?.ToString() + "\"");
                        excelView.setCellValue(mRow, mCol++, Convert.ToInt32(line["Quantity"]));
                        // Amounts are negated: a line Total of 115 shows as -115 and lowers the
                        // running balance by 115.
                        excelView.setCellValue(mRow, mCol++, Convert.ToDecimal(line["Tax"]) * decimal.MinusOne);
                        excelView.setCellValue(mRow, mCol++, Convert.ToDecimal(line["Exclusive"]) * decimal.MinusOne);
                        excelView.setCellValue(mRow, mCol, Convert.ToDecimal(line["Total"]) * decimal.MinusOne);
                        vTempVCreditNoteTotal += Convert.ToDecimal(line["Total"]) * decimal.MinusOne;
                    }
                }
                vRunningBal += vTempVCreditNoteTotal;
                mRow++;
                mCol--;
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol++, "Total");
                excelView.setCellValue(mRow, mCol, vTempVCreditNoteTotal);

                mRow++;
                mRow++;
                mRow++;
                mCol = 1;

                //Supplier Invoices
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow++, mCol, "Supplier Invoices");

                excelView.setRowFontBold(mRow);
                excelView.setColFormat(mCol, "dd/MM/yyyy");
                excelView.setCellValue(mRow, mCol++, "Created Date");
                excelView.setCellValue(mRow, mCol++, "Order Number");
                // Column 3 is left blank, so the supplier name goes in column 4.
                excelView.setCellValue(mRow, mCol++, "");
                excelView.setCellValue(mRow, mCol++, "Supplier Name");
                excelView.setCellValue(mRow, mCol++, "GL Code");
                excelView.setCellValue(mRow, mCol++, "GL Description");
                excelView.setCellValue(mRow, mCol++, "Comments");
                excelView.setCellValue(mRow, mCol++, "Quantity");
                excelView.setCellValue(mRow, mCol++, "Tax");
                excelView.setCellValue(mRow, mCol++, "Amount (Excl.)");
                excelView.setCellValue(mRow, mCol, "Amount (Incl.)");

                errMsg = "";
                objList = new List<JObject>();
                BelraBex.GarletorAccountingExports.SupplierInvoices(false, ref objList, vFromExportId, vExportId, out errMsg, mSelectedAccountID);
                if (errMsg != "") { throw new Exception(errMsg); }
                decimal vTempVTotal1 = 0;
                foreach (JObject itm in objList)
                {
                    if (!mayShow(itm))
                    {
                        continue;
                    }

                    mRow++;
                    mCol = 1;

                    // Each supplier invoice becomes one row carrying the sums of its lines; an
                    // invoice with no lines shows zeros.
                    decimal vTotal = 0;
                    decimal vExclusive = 0;
                    decimal vTax = 0;
                    foreach (JToken line in (itm["Lines"]))
                    {
                        vTotal += Convert.ToDecimal(line[("Total")]);
                        vExclusive += Convert.ToDecimal(line[("Exclusive")]);
                        vTax += Convert.ToDecimal(line[("Tax")]);
                    }

                    excelView.setCellValue(mRow, mCol++, Convert.ToDateTime(itm["Date"]).ToString("dd/MM/yyyy"));
                    excelView.setCellFormatText(mRow, mCol);
                    excelView.setCellValue(mRow, mCol++, "\"" + (itm["OrderNumber"])?.ToString() + "\"");
                    excelView.setCellFormatText(mRow, mCol);
                    excelView.setCellValue(mRow, mCol++, "");
                    excelView.setCellValue(mRow, mCol++, "\"" + (itm["SupplierName"])?.ToString() + "\"");
                    excelView.setCellValue(mRow, mCol++, "");
                    excelView.setCellValue(mRow, mCol++, "");
                    excelView.setCellValue(mRow, mCol++, "");
                    excelView.setCellValue(mRow, mCol++, "");
                    excelView.setCellValue(mRow, mCol++, vTax);
                    excelView.setCellValue(mRow, mCol++, vExclusive);
                    excelView.setCellValue(mRow, mCol, vTotal);
                    vTempVTotal1 += vTotal;
                }
                // The supplier header has 11 columns, so mCol is 11 here and becomes 10. The label
                // goes in column 10 and the amount in column 11.
                mRow++;
                mCol--;
                excelView.setRowFontBold(mRow);
                // mCol is not advanced, so the grand total, closing balance and suppliers total
                // below all use the same two columns.
                excelView.setCellValue(mRow, mCol, "Total");
                excelView.setCellValue(mRow, mCol + 1, vTempVTotal1);

                mRow++;
                mRow++;
                mRow++;

                // Supplier invoices are not part of vRunningBal, so they are missing from both the
                // grand total and the closing balance.
                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol, "Grand Total");
                excelView.setCellValue(mRow++, mCol + 1, vRunningBal);

                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol, "Closing Balance");
                // Example: an opening balance of 1000, sales of 500 and a payment Total of 300
                // (shown as -300) give a grand total of 200 and a closing balance of 1200.
                excelView.setCellValue(mRow++, mCol + 1, (vOpenBal + vRunningBal));

                excelView.setRowFontBold(mRow);
                excelView.setCellValue(mRow, mCol, "Suppliers Total");
                // Supplier invoices are reported only here, on their own line.
                excelView.setCellValue(mRow, mCol + 1, vTempVTotal1);

                // The close date is passed for both date arguments, and the wrapper turns the
                // finished sheet into the returned report model.
                FromExcelReport report = new FromExcelReport(excelView, header, filterDescription, description, pCloseDate, pCloseDate, false);
                return report.GetReportViewer();
            }
            catch (Exception x)
            {
                // The original exception is kept as the inner exception.
                throw new Exception("Could not generate report", x);
            }
        }

        #region Functions
        /// <summary>
        /// Decides whether an entry appears. Entries flagged PostSupplierPayment are always hidden.
        /// Otherwise, when no account is selected (zero or below) every entry shows, and when one
        /// is selected only entries whose AccID equals it show. A missing AccID counts as -1, so it
        /// never matches a selected account.
        /// </summary>
        private bool mayShow(JObject pObj)
        {
            if (pObj["PostSupplierPayment"] != null
                && Convert.ToBoolean(pObj["PostSupplierPayment"]))
            {
                return false;
            }
            int vAccID = -1;
            if (pObj["AccID"] != null)
            {
                vAccID = Convert.ToInt32(pObj["AccID"]);
            }
            if (mSelectedAccountID <= 0)
            {
                return true;
            }
            return (mSelectedAccountID == vAccID);
        }
        /// <summary>
        /// Sums Tax, Exclusive and Total over every line; with no lines, all three stay 0.
        /// </summary>
        private void getOneLine(JToken pLines, out decimal tax, out decimal excl, out decimal total)
        {
            tax = 0;
            excl = 0;
            total = 0;
            foreach (JToken line in pLines)
            {
                tax += Convert.ToDecimal(line[("Tax")]);
                excl += Convert.ToDecimal(line[("Exclusive")]);
                total += Convert.ToDecimal(line[("Total")]);
            }
        }
        /// <summary>
        /// Null or empty names become "Casual Sale"; any other name passes through unchanged.
        /// </summary>
        private string getDebtor(string pDebtor)
        {
            if (string.IsNullOrEmpty(pDebtor))
            {
                return "Casual Sale";
            }
            return pDebtor;
        }
        /// <summary>
        /// Overload used by the report: it supplies a new debtor list and the All grouping.
        /// </summary>
        private void getPayments(bool pIsDeposit, ref int pRow, ref int pCol,
            ClosedXML pExcelView, List<JObject> pObjList, ref decimal pAccGrandTotal, DateTime pCloseDate)
        {
            List<Debtor> vDebtorList = new List<Debtor>();
            getPayments(pIsDeposit, ref pRow, ref pCol, pExcelView, pObjList, ref pAccGrandTotal, ref vDebtorList, debtorType.All, pCloseDate);
        }
        /// <summary>
        /// Writes one payments section (title, header, rows and Total row) and adds its signed
        /// total to pAccGrandTotal. When pExcelView is null, nothing is written, but the totals and
        /// the debtor list are still built. Each kept entry also goes to addDebtor as a Debtor
        /// holding the negated Total.
        /// </summary>
        private void getPayments(bool pIsDeposit, ref int pRow, ref int pCol,
            ClosedXML pExcelView, List<JObject> pObjList, ref decimal pAccGrandTotal,
            ref List<Debtor> pDebtors, debtorType pDebtorType, DateTime pCloseDate)
        {
            if (pExcelView != null)
            {
                pCol = 1;
                pExcelView.setRowFontBold(pRow);
                pExcelView.setCellValue(pRow++, pCol, ((pIsDeposit) ? "Deposit" : "Other") + " Payments Received");

                pExcelView.setRowFontBold(pRow);
                pExcelView.setColFormat(pCol, "dd/MM/yyyy");
                pExcelView.setCellValue(pRow, pCol++, "Created Date");
                pExcelView.setColFormat(pCol, "dd/MM/yyyy");
                pExcelView.setCellValue(pRow, pCol++, "Effective Date");
                pExcelView.setColFormat(pCol, "dd/MM/yyyy");
                pExcelView.setCellValue(pRow, pCol++, "Bank Date");
                pExcelView.setColFormat(pCol, "dd/MM/yyyy");
                pExcelView.setCellValue(pRow, pCol++, "Invoice Date");
                pExcelView.setCellValue(pRow, pCol++, "Invoice Nr");
                pExcelView.setCellValue(pRow, pCol++, "Folio Nr");
                pExcelView.setCellValue(pRow, pCol++, "Debtor");
                pExcelView.setCellValue(pRow, pCol++, "GL Code");
                pExcelView.setCellValue(pRow, pCol++, "GL Description");
                pExcelView.setCellValue(pRow, pCol++, "Comments");
                pExcelView.setCellValue(pRow, pCol++, "Quantity");
                pExcelView.setCellValue(pRow, pCol++, "Tax");
                pExcelView.setCellValue(pRow, pCol++, "Amount (Excl.)");
                pExcelView.setCellValue(pRow, pCol, "Amount (Incl.)");
            }

            int vInvID, vResID;
            Debtor vDebtor;
            int paymentTypeID = -1;

            decimal vVTotal = 0;
            foreach (JObject item in pObjList)
            {
                if (!mayShow(item))
                {
                    continue;
                }
                paymentTypeID = Convert.ToInt32(item["PaymentTypeID"]);
                // Entries without a positive payment type are expenses, which the gratuity and
                // commission sections handle.
                if (paymentTypeID > 0)
                {
                    // Refunds are excluded here, except the special-cased type, whose placement is
                    // decided by its sign on the next check.
                    if (GarletorPaymentType.IsRefund(paymentTypeID) && paymentTypeID != (int)GarletorPaymentType.PaymentType.Montreux_or_Remitly)
                    {
                        continue;
                    }
                    // That type with a negative Total belongs to the refund section; a zero or
                    // positive Total stays here.
                    if (paymentTypeID == (int)GarletorPaymentType.PaymentType.Montreux_or_Remitly && decimal.MinusOne * Convert.ToDecimal(item["Total"]) > 0)
                    {
                        continue;
                    }
                    DateTime vEffective = Convert.ToDateTime(item["DateEffective"]);
                    vResID = Convert.ToInt32(item["ResID"]);
                    // Deposits are reservation payments (ResID above 0) that take effect after the
                    // close date; the other pass takes every remaining entry. With close date D,
                    // ResID 8 effective after D is a deposit, while ResID 8 on or before D, or
                    // ResID 0 at any date, is other. The two tests are exact opposites, so each
                    // kept payment appears in exactly one pass.
                    if (pIsDeposit)
                    {
                        if (vResID <= 0)
                        {
                            continue;
                        }
                        if (vEffective <= Convert.ToDateTime(pCloseDate))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (vResID > 0 && vEffective > Convert.ToDateTime(pCloseDate))
                        {
                            continue;
                        }
                    }

                    vInvID = Convert.ToInt32(item["InvoiceID"]);
                    if (pExcelView != null)
                    {
                        pRow++;
                        pCol = 1;
                        pExcelView.setCellValue(pRow, pCol++, Convert.ToDateTime(item["DateCreated"]).ToString("dd/MM/yyyy"));
                        pExcelView.setCellValue(pRow, pCol++, Convert.ToDateTime(item["DateEffective"]).ToString("dd/MM/yyyy"));
                        pExcelView.setCellValue(pRow, pCol++, Convert.ToDateTime(item["BankDate"]).ToString("dd/MM/yyyy"));
                        // The invoice date is written as the raw IssueDateString token, not
                        // converted to a date.
                        pExcelView.setCellValue(pRow, pCol++, (item["IssueDateString"]));
                        pExcelView.setCellFormatText(pRow, pCol);
                        // Non-positive IDs show as blank cells.
                        pExcelView.setCellValue(pRow, pCol++, (vInvID > 0) ? vInvID.ToString() : "");
                        pExcelView.setCellFormatText(pRow, pCol);
                        pExcelView.setCellValue(pRow, pCol++, (vResID > 0) ? vResID.ToString() : "");
                        pExcelView.setCellValue(pRow, pCol++, "\"" + getDebtor(item["Debtor"].ToString()) + "\"");
                        pExcelView.setCellValue(pRow, pCol++, "\"" + (item["GLCode"])?.ToString() + "\"");
                        pExcelView.setCellValue(pRow, pCol++, "\"" + (item["GLDesc"])?.ToString() + "\"");
                        pExcelView.setCellValue(pRow, pCol++, "\"" + (item["Reference"])?.ToString() + "\"");
                        // Quantity is written as the raw Qty token.
                        pExcelView.setCellValue(pRow, pCol++, (item["Qty"]));
                        pExcelView.setCellValue(pRow, pCol++, "");
                        pExcelView.setCellValue(pRow, pCol++, "");
                        // Payments are shown negated: a Total of 300 shows as -300.
                        pExcelView.setCellValue(pRow, pCol, Convert.ToDecimal(item["Total"]) * decimal.MinusOne);
                    }
                    vVTotal += Convert.ToDecimal(item["Total"]) * decimal.MinusOne;
                    vDebtor = new Debtor();
                    // The debtor balance carries the same negated amount as the row.
                    vDebtor.Balance = Convert.ToDecimal(item["Total"]) * decimal.MinusOne;
                    vDebtor.Name = getDebtor(item["Debtor"].ToString());
                    vDebtor.ReservationID = Convert.ToInt32(item["ResID"]);
                    vDebtor.AccountID = Convert.ToInt32(item["AccID"]);
                    addDebtor(ref pDebtors, vDebtor, pDebtorType);
                }
            }
            // Updates the caller's running balance through ref.
            pAccGrandTotal += vVTotal;

            if (pExcelView != null)
            {
                pRow++;
                // The header has 14 columns, so the label goes in column 13 and the total in
                // column 14.
                pCol--;
                pExcelView.setRowFontBold(pRow);
                pExcelView.setCellValue(pRow, pCol++, "Total");
                pExcelView.setCellValue(pRow, pCol, vVTotal);
            }
        }
        /// <summary>
        /// Merges a debtor into the list, adding its Balance to the first matching entry or
        /// appending it when no entry matches. In Guests mode, only reservation debtors without an
        /// account are kept, with the reservation added to the name. In All mode, debtors without
        /// an account are renamed "Casual Sales" or "Guest Control".
        /// </summary>
        private void addDebtor(ref List<Debtor> pDebtors, Debtor pDebtor, debtorType pDebtorType)
        {
            if (pDebtorType == debtorType.Guests)
            {
                if (pDebtor.AccountID > 0)
                {
                    return;
                }
                if (pDebtor.ReservationID <= 0)
                {
                    return;
                }
                // Example: the name "Guest" with reservation 42 becomes "Guest - 42".
                pDebtor.Name += " - " + pDebtor.ReservationID;
            }
            else if (pDebtorType == debtorType.All)
            {
                // In All mode the name is replaced, so all casual payments and all
                // reservation-only payments each collect under one shared name.
                if (pDebtor.AccountID <= 0 && pDebtor.ReservationID <= 0)
                {
                    pDebtor.Name = "Casual Sales";
                }
                else if (pDebtor.AccountID <= 0 && pDebtor.ReservationID > 0)
                {
                    pDebtor.Name = "Guest Control";
                }
            }
            // ref lets a null list be replaced with a new one that the caller sees.
            if (pDebtors == null)
            {
                pDebtors = new List<Debtor>();
            }
            // An empty list takes the debtor directly, without a search.
            if (pDebtors.Count <= 0)
            {
                pDebtors.Add(pDebtor);
                return;
            }
            bool vIsAdded = false;
            Debtor vDbtr;
            for (int i = 0; i < pDebtors.Count; i++)
            {
                // Account debtors match only on AccountID.
                if (pDebtor.AccountID > 0)
                {
                    if (pDebtors[i].AccountID != pDebtor.AccountID)
                    {
                        continue;
                    }
                }
                else if (pDebtor.ReservationID > 0)
                {
                    // In All mode, every reservation debtor merges into the single "Guest Control"
                    // entry. For example, balances of -100 for reservation 7 and -50 for
                    // reservation 9 end as one entry of -150. In Guests mode they merge only with
                    // the same reservation.
                    if (pDebtorType == debtorType.All)
                    {
                        if (pDebtors[i].Name != "Guest Control")
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (pDebtors[i].ReservationID != pDebtor.ReservationID)
                        {
                            continue;
                        }
                    }
                }
                else
                {
                    // Debtors with neither an account nor a reservation merge with the first entry
                    // that also has neither.
                    if (pDebtors[i].AccountID > 0 || pDebtors[i].ReservationID > 0)
                    {
                        continue;
                    }
                }

                // Reading the element, updating it and writing it back keeps the change whether
                // Debtor is a value type or a class.
                vDbtr = pDebtors[i];
                vIsAdded = true;
                vDbtr.Balance += pDebtor.Balance;
                pDebtors[i] = vDbtr;
                break;
            }
            if (!vIsAdded)
            {
                pDebtors.Add(pDebtor);
            }
        }

        #endregion
    }
}
