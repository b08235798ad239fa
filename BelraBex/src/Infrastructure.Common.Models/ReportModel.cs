using System;
using System.Collections.Generic;

namespace Infrastructure.Common.Models
{
    /// <summary>
    /// What a report returns: its titles, the period it covers, every sheet as the text a viewer
    /// shows, and the workbook itself.
    /// </summary>
    public class ReportModel
    {
        public string Header { get; set; }
        public List<string> SubHeaders { get; set; } = new List<string>();
        public List<string> Filters { get; set; } = new List<string>();
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool ShowPeriod { get; set; }
        public List<ReportSheetModel> Sheets { get; set; } = new List<ReportSheetModel>();
        public byte[] Workbook { get; set; }
    }

    /// <summary>
    /// One sheet: each row's cells as displayed (formula cells by their computed value), with the
    /// 1-based numbers of the rows that are column headers.
    /// </summary>
    public class ReportSheetModel
    {
        public string Name { get; set; }
        public List<List<string>> Rows { get; set; } = new List<List<string>>();
        public List<int> ColumnHeaderRows { get; set; } = new List<int>();
    }
}
