using System;
using System.Collections.Generic;
using Infrastructure.Common.Models;

namespace TorteBex.ReportConverter
{
    public static class Converter
    {
        /// <summary>The ReportModel of a report sheet without filter lines, over its period.</summary>
        public static ReportModel ConvertFromExcel(ClosedXML pExcelView, string pHeader, List<string> pDescription, DateTime pStartDate, DateTime pEndDate)
        {
            return new global::ReportConverter.FromExcelReport(pExcelView, pHeader, new List<string>(), pDescription, pStartDate, pEndDate, true).GetReportViewer();
        }
    }
}
