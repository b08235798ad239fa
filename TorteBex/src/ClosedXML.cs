/*
 * Wraps one ClosedXML workbook behind cell-, row- and column-level setters that all act on the
 * active sheet, which setActiveSheet chooses by 1-based position. Sheets are created through
 * addSheet, which also gives each one an empty list of column-header rows. FromExcelReport later
 * reads the workbook and those lists through Workbook and GetColumnHeaderRows. The constructor
 * makes the first sheet active, so a caller that adds more sheets must switch to them before
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using BelraBex;
using ClosedXML.Excel;

namespace TorteBex
{
    /// <summary>
    /// The reports' sheet writer: one workbook over ClosedXML with an active sheet. Rows and
    /// columns are 1-based. A numeric string is stored as a number unless its cell is
    /// text-formatted ("@"). Formulas take A1 names as getCellName gives them.
    /// </summary>
    public class ClosedXML
    {
        private readonly XLWorkbook mWorkbook = new XLWorkbook();
        /// <summary>
        /// Holds one entry per sheet made by addSheet; a sheet added straight to Workbook has none,
        /// and the header-row methods would throw KeyNotFoundException while it is active.
        /// </summary>
        private readonly Dictionary<IXLWorksheet, List<int>> mColumnHeaderRows = new Dictionary<IXLWorksheet, List<int>>();
        private IXLWorksheet mSheet;

        public ClosedXML(string pSheetName)
        {
            addSheet(pSheetName);
            // Position 1 is the sheet just added, since the workbook starts empty.
            mSheet = mWorkbook.Worksheet(1);
        }

        internal XLWorkbook Workbook => mWorkbook;

        /// <summary>The rows marked as column headers on a sheet.</summary>
        internal List<int> GetColumnHeaderRows(IXLWorksheet pSheet)
        {
            // An unknown sheet gets a fresh empty list that is not stored, so adding to it changes
            // nothing.
            return mColumnHeaderRows.TryGetValue(pSheet, out List<int> lRows) ? lRows : new List<int>();
        }

        #region Sheets

        /// <summary>Adds a sheet under a valid name: at most 31 characters, none of : \ / ? * [ ].</summary>
        public void addSheet(string pName)
        {
            // Forbidden characters are removed and surrounding spaces trimmed before the cut to 31
            // characters, e.g. "Sales: Jan/Feb" becomes "Sales JanFeb". Two names that clean or
            // cut to the same text collide, and ClosedXML rejects a duplicate sheet name.
            string lName = new string(pName.Where(c => ":\\/?*[]".IndexOf(c) < 0).ToArray()).Trim();
            // Adding a sheet leaves the active sheet as it was.
            mColumnHeaderRows[mWorkbook.Worksheets.Add(lName.Length > 31 ? lName.Substring(0, 31) : lName)] = new List<int>();
        }

        public void setActiveSheet(int pSheet)
        {
            mSheet = mWorkbook.Worksheet(pSheet);
        }

        public void setPageOrientation(bool pLandscape)
        {
            mSheet.PageSetup.PageOrientation = pLandscape ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
        }

        public void addRowToColumnHeadersRange(int pRow)
        {
            // A row marked twice is kept once; rows stay in the order they were first marked, not
            // sorted.
            if (!mColumnHeaderRows[mSheet].Contains(pRow))
            {
                mColumnHeaderRows[mSheet].Add(pRow);
            }
        }

        public void group(int pFromRow, int pToRow)
        {
            // Both end rows are included in the outline group.
            mSheet.Rows(pFromRow, pToRow).Group();
        }

        #endregion

        #region Values

        public void setCellValue(int pRow, int pCol, string pValue)
        {
            // Null is written as an empty string. For numeric text such as "007" to stay text,
            // setCellFormatText must be called on the cell before this.
            mSheet.Cell(pRow, pCol).Value = pValue ?? "";
        }

        public void setCellValue(int pRow, int pCol, decimal pValue)
        {
            mSheet.Cell(pRow, pCol).Value = pValue;
        }

        public void setCellValue(int pRow, int pCol, int pValue)
        {
            mSheet.Cell(pRow, pCol).Value = pValue;
        }

        public void setCellValue(int pRow, int pCol, DateTime pValue)
        {
            mSheet.Cell(pRow, pCol).Value = pValue;
        }

        /// <summary>Any other value (a JSON token, say) is written as its text.</summary>
        public void setCellValue(int pRow, int pCol, object pValue)
        {
            // Only values with no closer overload land here: double and float have no implicit
            // conversion to decimal, so 1.5 goes through ToString under the current culture and
            // then the string overload, and null ends as an empty string.
            setCellValue(pRow, pCol, pValue?.ToString());
        }

        public string getCellName(int pRow, int pCol)
        {
            // Gives the relative A1 name, e.g. row 3, column 2 gives "B3", for use in formulas.
            return mSheet.Cell(pRow, pCol).Address.ToString();
        }

        public void setCellFormula1(int pRow, int pCol, string pFormula)
        {
            mSheet.Cell(pRow, pCol).FormulaA1 = pFormula;
        }

        /// <summary>Takes the formula with A1 names, as the callers build it.</summary>
        public void setCellFormulaR1C1(int pRow, int pCol, string pFormula)
        {
            // Same as setCellFormula1: nothing is converted from R1C1 notation.
            mSheet.Cell(pRow, pCol).FormulaA1 = pFormula;
        }

        public void setCellSumFormula(int pRow, int pCol, int pFromRow, int pFromCol, int pToRow, int pToCol)
        {
            // E.g. (10, 4, 2, 4, 9, 4) writes SUM(D2:D9) into D10.
            mSheet.Cell(pRow, pCol).FormulaA1 = "SUM(" + getCellName(pFromRow, pFromCol) + ":" + getCellName(pToRow, pToCol) + ")";
        }

        #endregion

        #region Formats

        /// <summary>The number format of amounts in the active venue's currency.</summary>
        public string getCurrencyFormat()
        {
            // With no active venue, or one without a symbol, the plain format is used.
            return getCurrencyFormat(SdlCache.ActiveVenue?.CurrencySymbol);
        }

        public string getCurrencyFormat(string pCurrencySymbol)
        {
            // Quotes are stripped from the symbol because it sits inside a quoted literal of the
            // format; "R" gives "R" #,##0.00, which shows 1234.5 as R 1,234.50.
            return string.IsNullOrEmpty(pCurrencySymbol) ? "#,##0.00" : "\"" + pCurrencySymbol.Replace("\"", "") + "\" #,##0.00";
        }

        public void setColWidth(int pCol, int pWidth)
        {
            mSheet.Column(pCol).Width = pWidth;
        }

        public void setColFontSize(int pCol, int pSize)
        {
            mSheet.Column(pCol).Style.Font.FontSize = pSize;
        }

        public void setColFormat(int pCol, string pFormat)
        {
            mSheet.Column(pCol).Style.NumberFormat.Format = pFormat;
        }

        public void setColFormatText(int pCol)
        {
            setColFormat(pCol, "@");
        }

        public void setColAlignment(int pCol, XLDrawingHorizontalAlignment pAlignment)
        {
            mSheet.Column(pCol).Style.Alignment.Horizontal = toCellAlignment(pAlignment);
        }

        public void setRowFontBold(int pRow)
        {
            mSheet.Row(pRow).Style.Font.Bold = true;
        }

        public void setRowWrapText(int pRow)
        {
            mSheet.Row(pRow).Style.Alignment.WrapText = true;
        }

        public void setRowHeight(int pRow, int pHeight)
        {
            mSheet.Row(pRow).Height = pHeight;
        }

        public void setCellFormatText(int pRow, int pCol)
        {
            setCellFormat(pRow, pCol, "@");
        }

        public void setCellFormat(int pRow, int pCol, string pFormat)
        {
            mSheet.Cell(pRow, pCol).Style.NumberFormat.Format = pFormat;
        }

        public void setCellAlignment(int pRow, int pCol, XLDrawingHorizontalAlignment pAlignment)
        {
            mSheet.Cell(pRow, pCol).Style.Alignment.Horizontal = toCellAlignment(pAlignment);
        }

        public void setCellColor(int pRow, int pCol, Color pColor)
        {
            mSheet.Cell(pRow, pCol).Style.Fill.BackgroundColor = XLColor.FromColor(pColor);
        }

        public void setCellFontColor(int pRow, int pCol, Color pColor)
        {
            mSheet.Cell(pRow, pCol).Style.Font.FontColor = XLColor.FromColor(pColor);
        }

        public void setCellFontBold(int pRow, int pCol)
        {
            mSheet.Cell(pRow, pCol).Style.Font.Bold = true;
        }

        public void mergeAndAlign(int pFromRow, int pFromCol, int pToRow, int pToCol, XLDrawingHorizontalAlignment pHorizontal, XLDrawingVerticalAlignment pVertical)
        {
            // Styling the merged range sets the alignment on every cell of the block, not only its
            // top-left cell.
            IXLRange lRange = mSheet.Range(pFromRow, pFromCol, pToRow, pToCol).Merge();
            lRange.Style.Alignment.Horizontal = toCellAlignment(pHorizontal);
            // Any vertical value other than Top or Center becomes Bottom.
            lRange.Style.Alignment.Vertical = pVertical == XLDrawingVerticalAlignment.Top ? XLAlignmentVerticalValues.Top
                : pVertical == XLDrawingVerticalAlignment.Center ? XLAlignmentVerticalValues.Center : XLAlignmentVerticalValues.Bottom;
        }

        /// <summary>
        /// Maps the drawing alignment enum onto cell alignment; every value other than Right and
        /// Center falls to Left.
        /// </summary>
        private static XLAlignmentHorizontalValues toCellAlignment(XLDrawingHorizontalAlignment pAlignment)
        {
            switch (pAlignment)
            {
                case XLDrawingHorizontalAlignment.Right:
                    return XLAlignmentHorizontalValues.Right;
                case XLDrawingHorizontalAlignment.Center:
                    return XLAlignmentHorizontalValues.Center;
                default:
                    return XLAlignmentHorizontalValues.Left;
            }
        }

        #endregion
    }
}
