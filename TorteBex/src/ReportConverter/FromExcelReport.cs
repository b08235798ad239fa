using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using ExcelNumberFormat;
using Infrastructure.Common.Models;

namespace ReportConverter
{
    /// <summary>
    /// Builds the ReportModel of a written workbook: header, description and filter lines, the
    /// period (shown when pShowPeriod is set), each sheet's cells as displayed, formula cells by
    /// their computed value, with its column-header rows, and the workbook as .xlsx bytes.
    /// </summary>
    public class FromExcelReport
    {
        private readonly TorteBex.ClosedXML mExcelView;
        private readonly ReportModel mReport;

        public FromExcelReport(TorteBex.ClosedXML pExcelView, string pHeader, List<string> pFilter, List<string> pDescription, DateTime pStartDate, DateTime pEndDate, bool pShowPeriod)
        {
            mExcelView = pExcelView;
            mReport = new ReportModel
            {
                Header = pHeader,
                Filters = new List<string>(pFilter ?? new List<string>()),
                SubHeaders = new List<string>(pDescription ?? new List<string>()),
                StartDate = pStartDate,
                EndDate = pEndDate,
                ShowPeriod = pShowPeriod
            };
        }

        public ReportModel GetReportViewer()
        {
            foreach (IXLWorksheet lSheet in mExcelView.Workbook.Worksheets)
            {
                ReportSheetModel lSheetModel = new ReportSheetModel { Name = lSheet.Name, ColumnHeaderRows = new List<int>(mExcelView.GetColumnHeaderRows(lSheet)) };
                int lLastRow = lSheet.LastRowUsed()?.RowNumber() ?? 0;
                for (int lRow = 1; lRow <= lLastRow; lRow++)
                {
                    List<string> lCells = new List<string>();
                    int lLastCol = lSheet.Row(lRow).LastCellUsed()?.Address.ColumnNumber ?? 0;
                    for (int lCol = 1; lCol <= lLastCol; lCol++)
                    {
                        lCells.Add(displayed(lSheet.Cell(lRow, lCol)));
                    }
                    lSheetModel.Rows.Add(lCells);
                }
                mReport.Sheets.Add(lSheetModel);
            }
            using (MemoryStream lStream = new MemoryStream())
            {
                mExcelView.Workbook.SaveAs(lStream);
                mReport.Workbook = lStream.ToArray();
            }
            return mReport;
        }

        /// <summary>
        /// A cell's text as a viewer shows it: its value, a formula's computed, in the cell's
        /// number format. Dates take their format as .NET reads it, since the reports write
        /// .NET-style date formats ("dd/MM/yyyy HH:mm:ss").
        /// </summary>
        private static string displayed(IXLCell pCell)
        {
            object lValue = pCell.Value;
            string lFormat = pCell.Style.NumberFormat.Format;
            if (lValue is DateTime lDate)
            {
                return string.IsNullOrEmpty(lFormat) ? lDate.ToString() : lDate.ToString(lFormat);
            }
            if (lValue is double lNumber)
            {
                return new NumberFormat(string.IsNullOrEmpty(lFormat) || lFormat == "@" ? "General" : lFormat).Format(lNumber, CultureInfo.CurrentCulture);
            }
            return Convert.ToString(lValue, CultureInfo.CurrentCulture);
        }
    }
}
